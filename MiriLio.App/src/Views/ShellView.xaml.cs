using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// The post-login shell: a left sidebar with navigation and a content area.
/// </summary>
public sealed partial class ShellView : UserControl
{
    /// <summary>The shell's pages, created on first visit and kept for reuse.</summary>
    private readonly Dictionary<string, UserControl> _pages = new();
    private string _current = "";
    private bool _isCompact;

    /// <summary>The key of the page currently shown.</summary>
    public string CurrentPage => _current;

    /// <summary>Raised when the account is deleted from Profile, so the app signs out and returns to login.</summary>
    public event EventHandler? SignedOut;

    // VPN is the landing page after login.
    public ShellView() : this("vpn")
    {
    }

    /// <summary>Opens on a specific page — used to return to the profile (e.g. after enabling 2FA).</summary>
    public ShellView(string initialPage)
    {
        InitializeComponent();
        LocUi.Apply(this);
        Navigate(initialPage);
        Loaded += (_, _) =>
        {
            // The manager is shared and outlives this view, so handlers are attached on Loaded and
            // detached on Unloaded to keep them paired if the view is reloaded.
            VpnManager.Shared.StatusChanged += OnVpnStatusChanged;
            VpnManager.Shared.ReconnectingChanged += OnVpnReconnectingChanged;
            // Status changes from before loading were never received, so the pill is painted once
            // from the current state.
            UpdateStatusPill(VpnManager.Shared.Status);
        };
        Unloaded += (_, _) =>
        {
            VpnManager.Shared.StatusChanged -= OnVpnStatusChanged;
            VpnManager.Shared.ReconnectingChanged -= OnVpnReconnectingChanged;
        };
    }

    private void OnNavClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key }) Navigate(key);
    }

    /// <summary>Switches the content area to the requested page (creating it on first visit).</summary>
    private void Navigate(string key)
    {
        // Repeat clicks on the current item do nothing, and the first call always proceeds because
        // _current starts empty.
        if (_current == key) return;
        _current = key;

        if (!_pages.TryGetValue(key, out var page))
        {
            page = key switch
            {
                "vpn" => new VpnView(),
                "connection" => new ConnectionView(),
                "profile" => new ProfileView(),
                "best" => new BestConnectionView(),
                "speedtest" => new SpeedTestPage(),
                "devices" => new DevicesView(),
                _ => new PlaceholderView("MiriLio", ""),
            };
            // Deleting the account returns to the login screen.
            if (page is ProfileView profile)
            {
                profile.SignedOut += (_, _) => SignedOut?.Invoke(this, EventArgs.Empty);
                // The manage-devices screen lives in the content area, not a popup.
                profile.DevicesRequested += (_, _) => Navigate("devices");
            }
            if (page is ConnectionView connection)
            {
                connection.BestConnectionRequested += (_, _) => Navigate("best");
                connection.SpeedTestRequested += (_, _) => Navigate("speedtest");
            }
            if (page is SpeedTestPage speedTest)
                speedTest.BackRequested += (_, _) => Navigate("connection");
            if (page is DevicesView devices)
                devices.BackRequested += (_, _) => Navigate("profile");
            if (page is BestConnectionView best)
            {
                best.BackRequested += (_, _) => Navigate("connection");
                best.ConnectRequested += (_, target) => ConnectTo(target.NodeId, target.Transport);
            }
            // Pages are cached by key, so the handlers above are wired only once per page, and
            // revisiting a page keeps its state.
            _pages[key] = page;
        }

        ContentHost.Content = page;
        // Sub-pages have no sidebar button of their own, so their parent stays highlighted: "best"
        // and "speedtest" light up Connection, and "devices" lights up Profile.
        UpdateNavSelection(key switch { "best" or "speedtest" => "connection", "devices" => "profile", _ => key });
    }

    /// <summary>Switches to the VPN page and asks it to connect with the chosen method's settings.</summary>
    private async void ConnectTo(string nodeId, string transport)
    {
        // Navigating first makes sure the VPN page exists, so the lookup below finds it even if it
        // was never visited.
        Navigate("vpn");
        if (_pages.TryGetValue("vpn", out var page) && page is VpnView vpn)
            await vpn.ConnectToAsync(nodeId, transport);
    }

    /// <summary>Paints the sidebar, highlighting the selected item.</summary>
    private void UpdateNavSelection(string key)
    {
        var items = new[] { ("vpn", VpnNav), ("connection", ConnectionNav), ("profile", ProfileNav) };
        var selected = (Brush)Application.Current.Resources["RedBrush"];
        var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var onSelected = new SolidColorBrush(Microsoft.UI.Colors.White);
        var inactive = (Brush)Application.Current.Resources["SidebarTextBrush"];

        foreach (var (k, button) in items)
        {
            bool isSelected = k == key;
            button.Background = isSelected ? selected : transparent;
            button.Foreground = isSelected ? onSelected : inactive;
        }
    }

    /// <summary>Keeps the sidebar pill in step with the tunnel while it's reconnecting.</summary>
    private void OnVpnReconnectingChanged(object? sender, bool reconnecting) =>
        DispatcherQueue.TryEnqueue(() => UpdateStatusPill(VpnManager.Shared.Status));

    /// <summary>Keeps the sidebar pill in step with the tunnel from anywhere in the app.</summary>
    private void OnVpnStatusChanged(object? sender, VpnStatus status) =>
        DispatcherQueue.TryEnqueue(() => UpdateStatusPill(status));

    /// <summary>Shows whether the VPN is protected — green when connected, slate otherwise, amber while connecting.</summary>
    private void UpdateStatusPill(VpnStatus status)
    {
        (string text, string brushKey) = VpnManager.Shared.IsReconnecting
            ? (Loc.T("Reconnecting…"), "AmberBrush")
            : status switch
            {
                VpnStatus.Connected       => (Loc.T("Protected"),            "GreenBrush"),
                VpnStatus.Connecting      => (Loc.T("Connecting…"),          "AmberBrush"),
                VpnStatus.Disconnecting   => (Loc.T("Disconnecting…"),       "AmberBrush"),
                VpnStatus.MethodUnavailable => (Loc.T("Method Not Working"), "AmberBrush"),
                _                         => (Loc.T("Not Protected"),        "SubtleBrush"),
            };
        // Reconnecting is checked before the status, so it shows amber even while the status still
        // reads Connected.
        StatusText.Text = text;
        var brush = (Brush)Application.Current.Resources[brushKey];
        StatusDot.Fill = brush;
        StatusGlow.Fill = brush;
    }

    /// <summary>As a snapped window narrows, collapse the sidebar to icons only; widen it again when it grows.</summary>
    private void OnRootSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 940 px the sidebar shrinks from 220 px to 60 px and only icons remain.
        bool compact = e.NewSize.Width < 940;
        // Restyling runs only when the width crosses the threshold. For example, going from 1200
        // to 1000 changes nothing, while going from 1000 to 900 collapses the sidebar.
        if (compact == _isCompact) return;
        _isCompact = compact;

        SidebarColumn.Width = new GridLength(compact ? 60 : 220);
        var textVisibility = compact ? Visibility.Collapsed : Visibility.Visible;
        VpnLabel.Visibility = textVisibility;
        ConnectionLabel.Visibility = textVisibility;
        ProfileLabel.Visibility = textVisibility;
        BrandText.Visibility = textVisibility;
        StatusText.Visibility = textVisibility;

        // The compact margins and alignment centre the brand icon and status dot in the 60 px
        // column.
        BrandPanel.Margin = compact ? new Thickness(0, 24, 0, 20) : new Thickness(18, 24, 18, 20);
        BrandPanel.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        StatusPill.Margin = compact ? new Thickness(0, 0, 0, 14) : new Thickness(12, 0, 12, 14);
        StatusPill.Padding = compact ? new Thickness(9) : new Thickness(11, 9, 11, 9);
        StatusPill.HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
    }
}

/// <summary>A centered title over muted subtitle text, filling its area — used where a feature isn't built yet.</summary>
public sealed class PlaceholderView : UserControl
{
    public PlaceholderView(string title, string subtitle)
    {
        var stack = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["TextBrush"],
        });
        stack.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(subtitle) ? Loc.T("Coming soon.") : subtitle + "\n" + Loc.T("Coming soon."),
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = (Brush)Application.Current.Resources["MutedBrush"],
        });
        Content = stack;
    }
}

/// <summary>
/// The speed test as its own page, so the results have the screen to themselves rather than
/// sitting awkwardly under the node list.
/// </summary>
public sealed class SpeedTestPage : UserControl
{
    public event EventHandler? BackRequested;

    public SpeedTestPage()
    {
        var test = new SpeedTestView();
        test.UseEmbeddedChrome();

        var (scroll, stack) = Ui.Page();
        stack.Spacing = 14;
        stack.Children.Add(Ui.BackHeader(Loc.T("Speed Test"), () => BackRequested?.Invoke(this, EventArgs.Empty)));
        stack.Children.Add(Ui.Text(Loc.T("Measure this connection's download and upload speed."), 13, "MutedBrush", false, true));
        stack.Children.Add(test);
        Content = scroll;

        KeyDown += OnKeyDown;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape behaves like the back button while focus is inside this page. Marking it handled
        // stops the key from bubbling further.
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        BackRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }
}
