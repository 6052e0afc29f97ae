/*
 * Builds the WinUI elements that the app's pages are assembled from, using colours, brushes and
 * styles looked up by key in the application resources. A page is usually made by calling Page for
 * its scrolling column, then adding a PageHeader or BackHeader and Group sections whose cards come
 * from Card. The rows inside the cards are HomeRow, ToolRow and ProfileRow instances. ToolRow and
 * ProfileRow are wrapped in RowButton to make them clickable. Nothing here holds state between
 * calls: every method returns fresh elements, and the row classes only keep references to their
 * own parts so callers can update them later.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;

namespace MiriLio.App.Views
{
    // Shared palette resolver + the building blocks of every screen, so the different pages line up.
    internal static class Ui
    {
        public const string GlyphChevron = "\uE76C";
        public const string GlyphExternal = "\uE8A7";
        public const string GlyphBolt = "\uE945";
        public const string GlyphPin = "\uE707";
        public const string GlyphClock = "\uE823";
        public const string GlyphNetwork = "\uE968";
        public const string GlyphLock = "\uE72E";
        public const string GlyphCopy = "\uE8C8";

        // Extra glyphs sourced from Segoe Fluent Icons (so they match the built-in ones).
        public const string GlyphShield = "\uEA18";
        public const string GlyphStar = "\uE735";
        public const string GlyphData = "\uE896";
        public const string GlyphCalendar = "\uE787";
        public const string GlyphDevices = "\uE770";
        public const string GlyphPerson = "\uE77B";
        public const string GlyphGlobe = "\uE774";
        public const string GlyphBell = "\uEA8F";
        public const string GlyphKey = "\uE8D7";
        public const string GlyphSend = "\uE724";
        public const string GlyphMail = "\uE715";
        public const string GlyphDiagnostic = "\uE9D9";
        public const string GlyphHelp = "\uE897";
        public const string GlyphMegaphone = "\uE789";
        public const string GlyphCamera = "\uE722";
        public const string GlyphDocument = "\uE8A5";
        public const string GlyphTicket = "\uE8EC";
        public const string GlyphSpeed = "\uEC4A";
        public const string GlyphWarning = "\uE7BA";

        // The divider on each page alone is inset to start after the icon.
        public const double HomeInset = 62.0;
        /// <summary>
        /// Same sum for ProfileRow: 14 left padding + 30 RowIcon width + 12 column spacing = 56.
        /// </summary>
        public const double ProfileInset = 56.0;

        /// <summary>
        /// Brush, Style and Color cast the resource found under key to the expected type, so a
        /// resource of another type makes the cast throw.
        /// </summary>
        public static Brush Brush(string key)
        {
            return (Brush)Application.Current.Resources[key];
        }

        public static Style Style(string key)
        {
            return (Style)Application.Current.Resources[key];
        }

        public static Windows.UI.Color Color(string key)
        {
            return (Windows.UI.Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Always fully opaque (alpha 255); use Solid's opacity argument for transparency.
        /// </summary>
        public static Windows.UI.Color Hex(byte r, byte g, byte b)
        {
            return ColorHelper.FromArgb(255, r, g, b);
        }

        /// <summary>
        /// Opacity is set on the brush rather than on the colour, so a colour that already has
        /// alpha below 255 is made fainter still. Each call makes a new brush, so changing one
        /// never affects another.
        /// </summary>
        public static SolidColorBrush Solid(Windows.UI.Color color, double opacity = 1.0)
        {
            var brush = new SolidColorBrush(color);
            brush.Opacity = opacity;
            return brush;
        }

        public static Windows.UI.Color Telegram { get { return Hex(34, 158, 217); } }
        public static Windows.UI.Color Instagram { get { return Hex(225, 48, 108); } }

        /// <summary>
        /// Passes every argument on to BestUi.Text unchanged; the brush argument is a resource key,
        /// not a Brush.
        /// </summary>
        public static TextBlock Text(string text, double size = 13, string brush = "TextBrush", bool bold = false, bool wrap = false)
        {
            return BestUi.Text(text, size, brush, bold, wrap);
        }

        /// <summary>
        /// Centred on both axes so the glyph sits in the middle of whatever tile or cell holds it.
        /// With mirror set, the glyph is flipped in right-to-left layouts.
        /// </summary>
        public static FontIcon Icon(string glyph, double size, Brush brush, bool mirror = false)
        {
            var icon = new FontIcon { Glyph = glyph, FontSize = size };
            icon.Foreground = brush;
            icon.MirroredWhenRightToLeft = mirror;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            return icon;
        }

        public static FontIcon Chevron()
        {
            // Mirrored so the arrow turns round in right-to-left layouts, while the External glyph
            // below keeps its direction.
            return Icon(GlyphChevron, 11, Brush("SubtleBrush"), true);
        }

        public static FontIcon External()
        {
            return Icon(GlyphExternal, 11, Brush("SubtleBrush"));
        }

        // The rounded coloured tile on each row of the home screen.
        public static Border HomeIcon(string glyph, Windows.UI.Color tint)
        {
            // The background uses the tint at 12% opacity and the glyph uses it at full strength,
            // so a single colour gives both a pale tile and a strong icon.
            return new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                Background = Solid(tint, 0.12),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icon(glyph, 16, Solid(tint)),
            };
        }

        // The flag in the rounded tile on the home screen.
        public static Border FlagIcon(string flag)
        {
            // Same 36×36 size and radius as HomeIcon, so flag rows and glyph rows line up. The
            // flag text goes on the page background colour, not on a tint.
            return new Border
            {
                Width = 36,
                Height = 36,
                CornerRadius = new CornerRadius(9),
                Background = Brush("BgBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = flag,
                    FontSize = 18,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
        }

        // A small coloured tile used by the profile rows.
        public static Border RowIcon(string glyph, Windows.UI.Color tint)
        {
            // Unlike HomeIcon, the tile is filled with the full tint and the glyph is always
            // white.
            return new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(7),
                Background = Solid(tint),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icon(glyph, 13, new SolidColorBrush(Colors.White)),
            };
        }

        // A card whose rows are separated by dividers.
        public static Border Card(params UIElement[] rows)
        {
            // With no inset given, dividers use HomeInset.
            return Card(HomeInset, rows);
        }

        public static Border Card(double dividerInset, params UIElement[] rows)
        {
            // A divider goes only between rows, never before the first or after the last. Three
            // rows give row, divider, row, divider, row, which is five children; one row gives no
            // divider and an empty array gives an empty card.
            var panel = new StackPanel();
            for (var i = 0; i < rows.Length; i++)
            {
                if (i > 0)
                {
                    panel.Children.Add(Divider(dividerInset));
                }
                panel.Children.Add(rows[i]);
            }
            // panel is a StackPanel, so C# resolves this call to the Card(StackPanel) overload
            // rather than back into this method. For the same reason, a caller passing a single
            // StackPanel gets that overload and no dividers.
            return Card(panel);
        }

        public static Border Card(StackPanel rows)
        {
            // Padding is forced to zero after the style is applied so that rows and dividers reach
            // the card's edges. Each row then supplies its own padding.
            return new Border
            {
                Style = Style("CardStyle"),
                Padding = new Thickness(0),
                Child = rows,
            };
        }

        public static Border Divider(double inset = HomeInset)
        {
            return new Border
            {
                Height = 1,
                Background = Brush("BorderBrush2"),
                Margin = new Thickness(inset, 0, 0, 0),
            };
        }

        public static StackPanel Group(string title, UIElement card)
        {
            // The heading is upper-cased through Loc.Upper and marked as a level-2 heading so
            // screen readers can jump between sections. PageHeader's title is level 1.
            var heading = Text(Loc.Upper(title), 12, "MutedBrush", true);
            heading.Margin = new Thickness(4, 0, 4, 0);
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);

            var group = new StackPanel { Spacing = 8 };
            group.Children.Add(heading);
            group.Children.Add(card);
            return group;
        }

        // A clickable, full-width row (no button chrome).
        public static Button RowButton(UIElement content, RoutedEventHandler click, string automationName = null)
        {
            // The Click handler is attached here, so the caller must not subscribe it again. When
            // automationName is null, no accessible name is set, so it falls back to whatever the
            // content provides.
            var button = BestUi.FlatRowButton();
            button.Padding = new Thickness(0);
            button.CornerRadius = new CornerRadius(10);
            button.Content = content;
            button.Click += click;
            if (automationName != null)
            {
                AutomationProperties.SetName(button, automationName);
            }
            return button;
        }

        // A page title with optional trailing content (e.g. a "+" button).
        public static Grid PageHeader(string title, UIElement trailing = null)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            // Star width lets the title take all space left over after the Auto column sizes
            // itself to the trailing element.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = Text(title, 24, "TextBrush", true);
            label.FontWeight = FontWeights.Bold;
            AutomationProperties.SetHeadingLevel(label, AutomationHeadingLevel.Level1);
            grid.Children.Add(label);

            // Only a FrameworkElement is added, because VerticalAlignment needs that type. A null
            // or plain UIElement argument leaves the header with the title alone.
            if (trailing is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(element, 1);
                grid.Children.Add(element);
            }
            return grid;
        }

        // A detail page's header: a back chevron then a large title.
        public static Grid BackHeader(string title, Action back)
        {
            // The negative left margin moves the header 6 units left of the page column.
            var grid = new Grid { ColumnSpacing = 8, Margin = new Thickness(-6, 0, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var backButton = new Button
            {
                Style = Style("IconButtonStyle"),
                Width = 34,
                Height = 34,
                Content = Icon("\uE72B", 16, Brush("TextBrush"), true),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The back button shows only an icon, so the localized text is given both as its
            // accessible name and as a tooltip.
            AutomationProperties.SetName(backButton, Loc.T("best_back"));
            ToolTipService.SetToolTip(backButton, Loc.T("best_back"));
            // The sender and event arguments are discarded; the caller's Action decides where
            // "back" goes.
            backButton.Click += (_, _) => back();
            grid.Children.Add(backButton);

            var label = Text(title, 24, "TextBrush", true);
            label.FontWeight = FontWeights.Bold;
            Grid.SetColumn(label, 1);
            grid.Children.Add(label);
            return grid;
        }

        // The scrollable column every page uses so everything is the same width.
        public static (Grid Root, StackPanel Panel) Page()
        {
            // MaxWidth caps the column at 860 on wide windows, while the margins keep it off the
            // window edges on narrow ones.
            var panel = new StackPanel
            {
                MaxWidth = 860,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(16, 24, 16, 28),
                Spacing = 22,
            };
            var scroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = panel,
            };
            var root = new Grid { Background = Brush("BgBrush") };
            root.Children.Add(scroller);
            // The caller adds its content to Panel and shows Root; only Root carries the page
            // background.
            return (root, panel);
        }

        /// <summary>
        /// Every exception from building or setting the clipboard content is swallowed and reported
        /// as false, so callers decide whether to show a failure message.
        /// </summary>
        public static bool Copy(string text)
        {
            try
            {
                var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
                package.SetText(text);
                Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // The icon and colour each connection method is known by.
        public static (string Glyph, Windows.UI.Color Color) MethodIcon(string key)
        {
            // Keys are matched exactly and are case-sensitive. The three reality variants share
            // one glyph and differ only in their fixed colour. Some entries use palette resources
            // and others use fixed Hex values. Any unrecognised or null key falls through to the
            // default pair.
            switch (key)
            {
                case "reality":
                    return (GlyphBolt, Hex(196, 18, 48));
                case "reality-ir":
                    return (GlyphBolt, Hex(181, 23, 47));
                case "reality-alt":
                    return (GlyphBolt, Hex(155, 14, 39));
                case "shadowsocks":
                    return ("\uE7B8", Color("IndigoColor"));
                case "trojan":
                    return (GlyphShield, Hex(15, 157, 122));
                case "cloudflare":
                    return ("\uE753", Color("AmberColor"));
                case "azure-relay":
                    return ("\uEC05", Color("BlueColor"));
                case "azure-afd":
                    return (GlyphGlobe, Color("SkyColor"));
                case "azure-appgw":
                    return (GlyphNetwork, Color("MutedColor"));
                case "velberen_ai_ir":
                    return (GlyphStar, Hex(184, 134, 11));
                case "velberen_tunnel":
                    return ("\uE8AB", Hex(124, 58, 237));
                default:
                    return ("\uE895", Color("GreenColor"));
            }
        }

        // A country's flag.
        public static string Flag(string countryCode)
        {
            // A null code is turned into an empty string before lookup. When NodeNaming.FlagEmoji
            // gives back null or empty, the globe emoji is used instead.
            return string.IsNullOrEmpty(MiriLio.App.Api.NodeNaming.FlagEmoji(countryCode ?? "")) ? "🌐" : MiriLio.App.Api.NodeNaming.FlagEmoji(countryCode ?? "");
        }
    }

    // A row on the home screen: a coloured tile, a label and a value.
    internal sealed class HomeRow
    {
        public Grid Root { get; }
        public ContentControl Leading { get; }
        public TextBlock Title { get; }
        public StackPanel ValueLine { get; }
        public TextBlock Value { get; }
        public TextBlock Detail { get; }
        public ContentControl Trailing { get; }

        public HomeRow(string title, bool chevron = true)
        {
            // The transparent background, unlike no background, lets pointer input land anywhere
            // in the row, including the gaps between columns.
            Root = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 12, 14, 12), Background = new SolidColorBrush(Colors.Transparent) };
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left empty here; the caller puts a HomeIcon or FlagIcon into Leading.
            Leading = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
            Root.Children.Add(Leading);

            var middle = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            Title = Ui.Text(title, 12, "MutedBrush");
            middle.Children.Add(Title);
            // The dash is shown until the caller sets real text on Value.
            Value = Ui.Text("—", 14, "TextBrush", true);
            // Value sits inside a horizontal panel so callers can append badges or icons beside it
            // without rebuilding the row.
            ValueLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            ValueLine.Children.Add(Value);
            middle.Children.Add(ValueLine);
            Detail = Ui.Text("", 12, "MutedBrush", wrap: true);
            // Hidden until SetDetail is given non-empty text, so an empty detail line takes no
            // vertical space.
            Detail.Visibility = Visibility.Collapsed;
            middle.Children.Add(Detail);
            Grid.SetColumn(middle, 1);
            Root.Children.Add(middle);

            // With chevron false, Trailing starts empty and the caller may fill it.
            Trailing = new ContentControl { IsTabStop = false, VerticalAlignment = VerticalAlignment.Center, Content = chevron ? Ui.Chevron() : null };
            Grid.SetColumn(Trailing, 2);
            Root.Children.Add(Trailing);
        }

        /// <summary>
        /// A null text is stored as empty, and the row hides the line for both null and empty. The
        /// brush key is resolved on every call, so the detail colour can change between updates.
        /// </summary>
        public void SetDetail(string text, string brush = "MutedBrush")
        {
            Detail.Text = text ?? "";
            Detail.Foreground = Ui.Brush(brush);
            Detail.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // A row with a coloured tile, a title, a description and a chevron.
    internal sealed class ToolRow
    {
        public Button Button { get; }
        public TextBlock Subtitle { get; }

        public ToolRow(string glyph, Windows.UI.Color tint, string title, string subtitle, RoutedEventHandler click)
        {
            // Same padding and column layout as HomeRow, so its tile lines up with HomeInset
            // dividers.
            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 12, 14, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Children.Add(Ui.HomeIcon(glyph, tint));

            var middle = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // Unlike HomeRow's value, the title wraps, so long titles grow the row downwards
            // instead of being clipped.
            middle.Children.Add(Ui.Text(title, 14, "TextBrush", true, true));
            // Kept as a property so callers can change the description after the row has been
            // built.
            Subtitle = Ui.Text(subtitle, 12, "MutedBrush", wrap: true);
            middle.Children.Add(Subtitle);
            Grid.SetColumn(middle, 1);
            grid.Children.Add(middle);

            var chevron = Ui.Chevron();
            Grid.SetColumn(chevron, 2);
            grid.Children.Add(chevron);

            // The title is used as the button's accessible name, so screen readers announce the
            // row by its title instead of reading the whole grid.
            Button = Ui.RowButton(grid, click, title);
        }
    }

    internal sealed class ProfileRow
    {
        public enum Accessory { Chevron, External, None }

        public Grid Root { get; }
        public TextBlock Title { get; }
        public TextBlock Subtitle { get; }
        public TextBlock Value { get; }
        public ContentControl Trailing { get; }

        public ProfileRow(string glyph, Windows.UI.Color tint, string title, string value = null, Accessory accessory = Accessory.Chevron, string subtitle = null)
        {
            // Four columns: tile, title and subtitle, value, and accessory. Auto columns with no
            // content take no width.
            Root = new Grid { ColumnSpacing = 12, Padding = new Thickness(14, 11, 14, 11), Background = new SolidColorBrush(Colors.Transparent) };
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Root.Children.Add(Ui.RowIcon(glyph, tint));

            var middle = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            // The 13.5 size sits between the 12 of secondary text and the 14 of HomeRow values.
            Title = Ui.Text(title, 13.5, "TextBrush", false, true);
            middle.Children.Add(Title);
            Subtitle = Ui.Text(subtitle ?? "", 12, "MutedBrush", wrap: true);
            // Collapsed for null or empty, so a row without a subtitle matches the height of a
            // single-line row.
            Subtitle.Visibility = string.IsNullOrEmpty(subtitle) ? Visibility.Collapsed : Visibility.Visible;
            middle.Children.Add(Subtitle);
            Grid.SetColumn(middle, 1);
            Root.Children.Add(middle);

            Value = Ui.Text(value ?? "", 12, "MutedBrush");
            // Caps the value column at 260 so a long value cannot squeeze the title column to
            // nothing.
            Value.MaxWidth = 260;
            Value.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumn(Value, 2);
            Root.Children.Add(Value);

            // Chevron and External each give their icon and None leaves the slot empty; any other
            // value also leaves it empty.
            Trailing = new ContentControl
            {
                IsTabStop = false,
                VerticalAlignment = VerticalAlignment.Center,
                Content = accessory == Accessory.Chevron ? Ui.Chevron()
                        : accessory == Accessory.External ? Ui.External()
                        : null,
            };
            Grid.SetColumn(Trailing, 3);
            Root.Children.Add(Trailing);
        }

        /// <summary>
        /// Works like HomeRow.SetDetail: null becomes empty and empty collapses the value so it
        /// takes no width.
        /// </summary>
        public void SetValue(string value)
        {
            Value.Text = value ?? "";
            Value.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Root becomes the button's content, so it is the returned button that goes into a card,
        /// not Root. The accessible name is taken from Title.Text at the time of this call.
        /// </summary>
        public Button AsButton(RoutedEventHandler click)
        {
            return Ui.RowButton(Root, click, Title.Text);
        }
    }
}
