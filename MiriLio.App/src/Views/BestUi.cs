using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MiriLio.App.Api;
using MiriLio.App.ConnectionTest;

namespace MiriLio.App.Views;

/// <summary>
/// The small building blocks both Best Servers surfaces share — pill brushes, flag emoji,
/// transport chips, the monthly-quota meter — so the full page and the Motion flyout can't drift.
/// </summary>
internal static class BestUi
{
    /// <summary>
    /// Resources are looked up at call time from the application dictionary, and the cast fails if
    /// the key holds something that isn't a Brush.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.Resources[key];
    public static Style Style(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// This is recomputed on each read, so elements built after a language change pick up the new
    /// direction.
    /// </summary>
    public static FlowDirection Flow => Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    // -- Shared surfaces ------------------------------------------------------------------------

    public static string Flag(string countryCode) => NodeNaming.FlagEmoji(countryCode) is { Length: > 0 } f ? f : "\U0001F310";

    /// <summary>The transport word shown to users — through the one shared table, so this view can't
    /// drift into the dashboard's separator-handling variant again.</summary>
    public static string Method(string transport) => Protocols.ScanDisplayName(transport);

    /// <summary>
    /// Math.Round rounds halves to even, so 12.5 ms shows as 12 and 13.5 ms as 14.
    /// </summary>
    public static string Ms(double ms) => Loc.F("best_ms", (int)Math.Round(ms));

    /// <summary>
    /// From 100 upward the decimal is dropped: 123.4 shows "123" and 45.67 shows "45.7", formatted
    /// with the UI culture's decimal separator.
    /// </summary>
    public static string Mbps(double mbps) => Loc.F("best_mbps", mbps.ToString(mbps >= 100 ? "0" : "0.0", Loc.Culture));

    /// <summary>Ping is always <i>lower</i> is better — a 340 ms speed-test ping reads red, never green.</summary>
    public static Brush PingBrush(double ms) => ScanRanking.Band(ms) switch
    {
        PingBand.Good => Brush("GreenBrush"),
        PingBand.Medium => Brush("AmberBrush"),
        _ => Brush("RedBrush"),
    };

    /// <summary>
    /// Excellent and good share the green pair, and any key other than the three named ones falls
    /// to red.
    /// </summary>
    public static (Brush Fg, Brush Bg) QualityBrushes(double ms) => ScanRanking.QualityKey(ms) switch
    {
        "best_q_excellent" or "best_q_good" => (Brush("GreenBrush"), Brush("GreenLightBrush")),
        "best_q_fair" => (Brush("AmberBrush"), Brush("AmberLightBrush")),
        _ => (Brush("RedBrush"), Brush("RedLightBrush")),
    };

    public static string Ago(DateTimeOffset at)
    {
        // A time in the future gives a negative span and reads as "now". Units are truncated, not
        // rounded: 90 seconds gives 1 minute, 59 minutes 59 seconds gives 59 minutes, and 47 hours
        // gives 1 day.
        TimeSpan elapsed = DateTimeOffset.UtcNow - at;
        if (elapsed.TotalMinutes < 1) return Loc.T("best_ago_now");
        if (elapsed.TotalHours < 1) return Loc.F("best_ago_min", (int)elapsed.TotalMinutes);
        if (elapsed.TotalDays < 1) return Loc.F("best_ago_hour", (int)elapsed.TotalHours);
        return Loc.F("best_ago_day", (int)elapsed.TotalDays);
    }

    // -- Element factories ----------------------------------------------------------------------

    public static Windows.UI.Text.FontWeight SemiBold => FontWeights.SemiBold;

    public static TextBlock Text(string text, double size = 13, string brush = "TextBrush", bool bold = false,
        bool wrap = false)
    {
        // Single-line text ellipsizes instead of clipping, while wrapped text is never trimmed.
        TextBlock block = new()
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(brush),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The weight is left at its default unless semi-bold is asked for.
        if (bold) block.FontWeight = FontWeights.SemiBold;
        return block;
    }

    public static FontIcon Icon(string glyph, double size, string brush, bool mirror = false) => new()
    {
        Glyph = glyph,
        FontSize = size,
        Foreground = Brush(brush),
        MirroredWhenRightToLeft = mirror,   // chevrons/arrows flip for Persian; the glyph set doesn't design a mirrored pair
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Left alignment keeps the chip sized to its word rather than stretching across the row.
    /// </summary>
    public static Border MethodChip(string transport) => new()
    {
        Background = Brush("RedLightBrush"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(8, 3, 8, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = Text(Method(transport), 12, "RedBrush", bold: true),
    };

    public static StackPanel Metric(string label, string value, double valueSize = 17)
    {
        StackPanel panel = new() { Spacing = 2 };
        panel.Children.Add(Text(label, 12, "SubtleBrush"));
        panel.Children.Add(Text(value, valueSize, bold: true));
        // Label and value go into one automation name so a screen reader announces the pair
        // together.
        AutomationProperties.SetName(panel, $"{label} {value}");
        return panel;
    }

    /// <summary>
    /// With no margin given, the divider sits flush with zero margin.
    /// </summary>
    public static Border Divider(Thickness? margin = null) => new()
    {
        Height = 1,
        Background = Brush("BorderBrush2"),
        Margin = margin ?? new Thickness(0),
    };

    /// <summary>A borderless, transparent Button for a whole row (an AcrylicListItem or one pool
    /// entry) that still owns a real hover wash. Every other Button surface in the app — aside from
    /// the one ghost header button and the skin switcher's closed pill — got Studio's outline
    /// treatment (1px BorderColorBrush + neutral wash); a row that kept the stock button's hover too
    /// would read as the one odd one out.</summary>
    public static Button FlatRowButton()
    {
        // Every row button shares the same static Clear, RowHover and RowPressed brush instances
        // rather than getting its own copies.
        Button button = new() { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(0), Background = Clear };
        // Every state the template can reach resolves to the app's own transparent/neutral washes,
        // not WinUI's 3% black/white: the press wash layers over the subtle pool-card tile and would
        // go dark off the high-contrast palette.
        ResourceDictionary resources = button.Resources;
        // The chained assignment points all six keys at one transparent brush, so the resting,
        // disabled and border states of a row never show a fill or outline.
        resources["ButtonBackground"] = resources["ButtonBackgroundDisabled"] = resources["ButtonBorderBrush"] =
            resources["ButtonBorderBrushDisabled"] = resources["ButtonBorderBrushPointerOver"] = resources["ButtonBorderBrushPressed"] = Clear;
        resources["ButtonBackgroundPointerOver"] = RowHover;
        resources["ButtonBackgroundPressed"] = RowPressed;
        // Pinning the foreground in every state keeps the row's text from changing colour on hover
        // or press.
        resources["ButtonForeground"] = resources["ButtonForegroundPointerOver"] = resources["ButtonForegroundPressed"] = Brush("TextBrush");
        return button;
    }

    /// <summary>A ToggleSwitch in the brand colour: the on-state fill and stroke theme resources the
    /// template resolves are overridden per-instance, and its minimum width is dropped to zero.</summary>
    public static ToggleSwitch BrandToggle() => new()
    {
        OnContent = null,
        OffContent = null,
        MinWidth = 0,
        VerticalAlignment = VerticalAlignment.Center,
        Resources =
        {
            ["ToggleSwitchFillOn"] = Brush("RedBrush"),
            ["ToggleSwitchFillOnPointerOver"] = Brush("RedDarkBrush"),
            ["ToggleSwitchFillOnPressed"] = Brush("RedDarkBrush"),
            ["ToggleSwitchStrokeOn"] = Brush("RedBrush"),
            ["ToggleSwitchStrokeOnPointerOver"] = Brush("RedDarkBrush"),
            ["ToggleSwitchStrokeOnPressed"] = Brush("RedDarkBrush"),
            ["ToggleSwitchThemeMinWidth"] = 0d,
        },
    };

    /// <summary>The faint mint a test-suggested card sits on so it stands apart from the ordinary
    /// backup cards around it — shared by the Best Servers page and the Motion flyout's card
    /// carousel, one source of truth rather than the same literal restated in both views. A
    /// hardcoded pair (not a `.ThemeResource`) deliberately: both surfaces are permanently light
    /// regardless of the app-wide Light/Dark switch, so a ThemeResource would only add a jump when
    /// that switch moves while this panel stays put.</summary>
    public static Brush BestCardBackground { get; } = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xF3, 0xFA, 0xF6));
    private static readonly Brush RowHover = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xF5, 0xF7, 0xFA));
    private static readonly Brush RowPressed = new SolidColorBrush(ColorHelper.FromArgb(0xFF, 0xEC, 0xF0, 0xF4));
    private static readonly Brush Clear = new SolidColorBrush(Colors.Transparent);
}
