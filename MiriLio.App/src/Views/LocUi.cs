using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace MiriLio.App.Views;

/// <summary>
/// Applies the chosen language to already-built UI: walk a loaded element tree and swap
/// every plain-string text property through the catalogue.
/// </summary>
internal static class LocUi
{
    /// <summary>The flow direction every root and dialog should be created with.</summary>
    public static FlowDirection Flow => Loc.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    /// <summary>Localise every string on the page, recursing through the whole visual tree.</summary>
    public static void Apply(DependencyObject? node)
    {
        if (node is null) return;

        // Cases match in order. Expander derives from ContentControl, so it must stay ahead of
        // that case, or its header would never be handled.
        switch (node)
        {
            case TextBlock t:
                if (Loc.TryT(t.Text, out var ts)) t.Text = ts;
                break;
            case TextBox b:
                // PlaceholderText can be null. The empty string is looked up instead, and the
                // value is only replaced when a translation exists.
                if (Loc.TryT(b.PlaceholderText ?? "", out var bp)) b.PlaceholderText = bp;
                if (b.Header is string bh && Loc.TryT(bh, out var bhs)) b.Header = bhs;
                break;
            case PasswordBox p:
                if (Loc.TryT(p.PlaceholderText ?? "", out var pp)) p.PlaceholderText = pp;
                break;
            case ToggleSwitch s:
                if (s.Header is string sh && Loc.TryT(sh, out var shs)) s.Header = shs;
                break;
            case Expander e:
                if (e.Header is string eh && Loc.TryT(eh, out var ehs)) e.Header = ehs;
                Apply(e.Content as DependencyObject);
                break;
            case ContentControl c:
                // Content="Sign in" on a button; a button may also carry a menu flyout.
                if (c.Content is string cs)
                {
                    if (Loc.TryT(cs, out var cts)) c.Content = cts;
                }
                else
                {
                    Apply(c.Content as DependencyObject);
                }
                // A button's flyout is not reached through its Content, so its menu items are
                // walked here. Only plain MenuFlyoutItem text is translated.
                if (c is Button { Flyout: MenuFlyout flyout })
                    foreach (var item in flyout.Items) ApplyMenuItem(item);
                break;
            case UserControl u:
                Apply(u.Content);
                break;
            case Panel panel:
                foreach (UIElement child in panel.Children) Apply(child);
                break;
            case Border b:
                Apply(b.Child);
                break;
            case ContentPresenter p:
                Apply(p.Content as DependencyObject);
                break;
            case Viewbox v:
                Apply(v.Child);
                break;
        }

        // Runs for every node after the switch, containers included, so tooltips and accessible
        // names on panels and borders are translated too.
        if (node is FrameworkElement fe)
        {
            // Only string tooltips are swapped. A ToolTip object set as the tip is left as it is.
            if (ToolTipService.GetToolTip(fe) is string tip && Loc.TryT(tip, out var tipS))
                ToolTipService.SetToolTip(fe, tipS);
            // Icon-only buttons carry their only label here — a screen reader without it
            // announces nothing and the control is unusable.
            var name = AutomationProperties.GetName(fe);
            if (!string.IsNullOrEmpty(name) && Loc.TryT(name, out var nameS))
                AutomationProperties.SetName(fe, nameS);
        }
    }

    private static void ApplyMenuItem(MenuFlyoutItemBase item)
    {
        if (item is MenuFlyoutItem row && Loc.TryT(row.Text ?? "", out var s)) row.Text = s;
    }

    /// <summary>Mirrors a dialog for right-to-left languages.</summary>
    public static ContentDialog Dialog(ContentDialog dialog)
    {
        // Flow is read when this is called. A dialog created before a language switch keeps the
        // direction it was given.
        dialog.FlowDirection = Flow;
        return dialog;
    }
}
