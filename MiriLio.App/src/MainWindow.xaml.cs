using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace MiriLio.App;

/// <summary>
/// The app's main window: login until signed in, then the shell.
/// The window is hidden rather than closed so the VPN toggle survives in
/// the tray.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>Window size in logical (96-dpi) pixels; scaled by the
    /// window's DPI so the proportions stay the same.</summary>
    private const int LogicalWidth = 1000;
    private const int LogicalHeight = 720;
    /// <summary>
    /// The minimum and maximum are also logical pixels, scaled by the same factor as the default
    /// size.
    /// </summary>
    private const int MinLogicalWidth = 560;
    private const int MinLogicalHeight = 560;
    private const int MaxLogicalWidth = 1280;
    private const int MaxLogicalHeight = 960;

    private const uint MonitorDefaultToNearest = 2;
    private const int MonitorDpiTypeEffective = 0;

    /// <summary>
    /// Only the tray's Quit sets this. While it is false, closing the window just hides it.
    /// </summary>
    private bool _quitting;

    /// <summary>
    /// Starts at MinValue so the first activation while signed in always refreshes.
    /// </summary>
    private DateTimeOffset _lastForegroundRefresh = DateTimeOffset.MinValue;

    public MainWindow()
    {
        this.InitializeComponent();
        Title = "MiriLio";
        ConfigureWindow();
        ConfigureTray();
        RootGrid.FlowDirection = Views.LocUi.Flow;
        // Queued on the dispatcher because the rebuild replaces UI content.
        Loc.LanguageChanged += (_, _) => DispatcherQueue.TryEnqueue(OnLanguageChanged);

        // Warm up the API client before the first connect.
        Api.ApiClient.Shared.WarmupAsync();
        WireNotificationStream();

        SessionStore.Shared.SessionChanged += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            // Order: the push stream and the cached public IP are dropped and the UI is reset
            // before the tunnel sign-out, which is awaited last.
            if (!SessionStore.Shared.IsSignedIn)
            {
                NotificationStream.Shared.Stop();
                PublicIp.Shared.Reset();
                ShowRoot(); // sign-out wipes the whole navigation stack
                await VpnManager.Shared.SignOutAsync();
            }
            else
            {
                // A renewal/upgrade while sitting on the gate must leave the
                // gate without waiting for a sign-out.
                if (RootContent.Content is Views.OnboardingView && !SessionStore.Shared.NeedsOnboardingGate)
                    ShowRoot();
                else
                    StartNotificationStream();
            }
        });

        // Refresh the subscription when the window regains focus, at most
        // once a minute.
        Activated += (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) return;
            if (!SessionStore.Shared.IsSignedIn) return;
            // UtcNow on both sides keeps the 60-second window unaffected by local clock offset
            // changes.
            if (DateTimeOffset.UtcNow - _lastForegroundRefresh < TimeSpan.FromSeconds(60)) return;
            _lastForegroundRefresh = DateTimeOffset.UtcNow;
            _ = SessionStore.Shared.RefreshSubscriptionAsync();
        };

        ShowRoot();
    }

    /// <summary>Handles the server's push events: forced disconnects,
    /// subscription and verification changes, admin messages and cache
    /// purges.</summary>
    private void WireNotificationStream()
    {
        var stream = NotificationStream.Shared;
        // Every handler goes through the dispatcher queue, so the VPN and session calls below run
        // on the UI thread.
        stream.ForceDisconnect += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            if (VpnManager.Shared.HasTunnel) await VpnManager.Shared.DisconnectAsync();
        });
        stream.TrialDisconnect += (_, seconds) => DispatcherQueue.TryEnqueue(async () =>
        {
            // The cooldown starts even when no tunnel was up.
            if (VpnManager.Shared.HasTunnel) await VpnManager.Shared.DisconnectAsync();
            SessionStore.Shared.StartTrialCooldown(seconds);
        });
        stream.SubscriptionExpired += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            // Unlike a forced disconnect, this also stops a reconnect in progress and passes a
            // reason to show the user.
            if (VpnManager.Shared.HasTunnel || VpnManager.Shared.IsReconnecting)
                await VpnManager.Shared.DisconnectAsync(Api.ApiClient.Humanize("subscription_expired"));
            // Pull the current subscription state from the server.
            await SessionStore.Shared.RefreshSubscriptionAsync();
        });
        stream.EmailVerified += (_, _) => DispatcherQueue.TryEnqueue(() => SessionStore.Shared.MarkVerifiedLocally());
        stream.AdminMessage += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            // Ignored when signed out. A failed fetch leaves the tray and the unread count
            // unchanged.
            var token = SessionStore.Shared.AccessToken;
            if (token is null) return;
            try
            {
                // Only the first returned item is shown in the tray. The unread count comes from
                // the same response.
                var page = await Api.ApiClient.Shared.FetchNotificationsAsync(token, 1);
                if (page.Items.Count > 0)
                    _tray.ShowNotification(page.Items[0].Title, page.Items[0].Body);
                SessionStore.Shared.UnreadNotificationCount = page.UnreadCount;
            }
            catch { }
        });
        stream.CacheCleared += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            // Both caches are dropped together so the next connect resolves and picks transports
            // afresh.
            Api.ApiClient.Shared.Resolver.Invalidate();
            VpnManager.Shared.ForgetCachedTransports();
        });
        StartNotificationStream();
    }

    private static void StartNotificationStream()
    {
        var token = SessionStore.Shared.AccessToken;
        if (token is not null) NotificationStream.Shared.Start(token);
    }

    private void ConfigureTray()
    {
        try
        {
            _tray.Install();
            _tray.OpenRequested += (_, _) => DispatcherQueue.TryEnqueue(ShowFromTray);
            _tray.ToggleRequested += (_, _) => DispatcherQueue.TryEnqueue(async () =>
            {
                var vpn = VpnManager.Shared;
                // The tray can only disconnect. Any other status, including connecting, opens the
                // window instead.
                if (vpn.Status == Api.VpnStatus.Connected)
                    await vpn.DisconnectAsync();
                else
                    ShowFromTray(); // selecting a server needs the UI
            });
            _tray.QuitRequested += (_, _) => DispatcherQueue.TryEnqueue(async () =>
            {
                // Shutdown(), not DisconnectAsync: quit means the tunnel
                // dies with us.
                await VpnManager.Shared.ShutdownAsync();
                // Set after the tunnel is shut down and before Close, so the Closing handler below
                // lets this close through.
                _quitting = true;
                _tray.Dispose();
                Close();
            });
            VpnManager.Shared.StatusChanged += (_, status) =>
                _tray.UpdateStatus(status, VpnManager.Shared.IsReconnecting, VpnManager.Shared.ConnectedNodeLabel);
            VpnManager.Shared.ReconnectingChanged += (_, reconnecting) =>
                _tray.UpdateStatus(VpnManager.Shared.Status, reconnecting, VpnManager.Shared.ConnectedNodeLabel);
            VpnManager.Shared.KillSwitchChanged += (_, _) =>
                _tray.UpdateStatus(VpnManager.Shared.Status, VpnManager.Shared.IsReconnecting,
                    VpnManager.Shared.ConnectedNodeLabel);
            Closed += (_, _) => _tray.Dispose();
            // Closing the window hides it to the tray unless the user quit.
            AppWindow.Closing += (_, e) =>
            {
                if (_quitting) return;
                // Cancelling keeps the window and its handlers alive for ShowFromTray.
                e.Cancel = true;
                AppWindow.Hide();
            };
        }
        catch (Exception ex)
        {
            App.LogStartup("ConfigureTray failed: " + ex.Message);
        }
    }

    /// <summary>Bring the window back from the tray, expressly. Activate()
    /// alone cannot un-hide an AppWindow that was Hide()n.</summary>
    private void ShowFromTray()
    {
        AppWindow.Show();
        // Restore also undoes a minimise.
        if (AppWindow.Presenter is OverlappedPresenter overlapped) overlapped.Restore();
        Activate();
    }

    /// <summary>Surface the window from a redirected activation (a second
    /// launch). Marshals to the dispatcher — the activation callback's
    /// thread is not the UI thread.</summary>
    internal void BringToFront()
        => DispatcherQueue.TryEnqueue(ShowFromTray);

    private void ConfigureWindow()
    {
        // Any failure here is swallowed. The window then keeps whatever size, position and icon it
        // had reached.
        try
        {
            var hwnd = WindowNative.GetWindowHandle(this);
            var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            if (appWindow is null) return;

            var scale = GetScaleFactor(hwnd);
            var display = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest);
            // Example: at 144 dpi (scale 1.5) the default is 1500×1080. On a 1920×1040 work area
            // the 94% cap turns this into 1500×977.
            var width = (int)(LogicalWidth * scale);
            var height = (int)(LogicalHeight * scale);
            if (display is not null)
            {
                width = Math.Min(width, (int)(display.WorkArea.Width * 0.94));
                height = Math.Min(height, (int)(display.WorkArea.Height * 0.94));
            }
            appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            if (display is not null)
            {
                // Centres on the size the window actually took, which can differ from the size
                // requested.
                appWindow.Move(new Windows.Graphics.PointInt32(
                    display.WorkArea.X + (display.WorkArea.Width - appWindow.Size.Width) / 2,
                    display.WorkArea.Y + (display.WorkArea.Height - appWindow.Size.Height) / 2));
            }

            if (appWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.PreferredMinimumWidth = (int)(MinLogicalWidth * scale);
                presenter.PreferredMinimumHeight = (int)(MinLogicalHeight * scale);
                presenter.IsMaximizable = false;
                presenter.PreferredMaximumWidth = (int)(MaxLogicalWidth * scale);
                presenter.PreferredMaximumHeight = (int)(MaxLogicalHeight * scale);
                appWindow.Resize(new Windows.Graphics.SizeInt32(width, height));
            }

            // Taskbar icon.
            var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
            if (File.Exists(ico)) appWindow.SetIcon(ico);
        }
        catch (Exception)
        {
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr monitor, int dpiType, out uint dpiX, out uint dpiY);

    private readonly TrayIcon _tray = new();

    private static double GetScaleFactor(IntPtr hwnd)
    {
        var dpi = GetDpiForWindow(hwnd);
        // 0 means the window's DPI was not available. The monitor's effective DPI is tried next,
        // and 1.0 is the last fallback. Example: 120 dpi gives 1.25.
        if (dpi == 0)
        {
            var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
            if (monitor != IntPtr.Zero && GetDpiForMonitor(monitor, MonitorDpiTypeEffective, out var x, out _) == 0) dpi = x;
        }
        return dpi == 0 ? 1.0 : dpi / 96.0;
    }

    // Rebuild the pages so every string is translated again, keeping the
    // current shell page; the flow direction may change with the language.
    private void OnLanguageChanged()
    {
        RootGrid.FlowDirection = Views.LocUi.Flow;
        // Only the shell keeps its page; login and onboarding are rebuilt from the start.
        var page = (RootContent.Content as Views.ShellView)?.CurrentPage;
        ShowRoot(page);
        // Re-sends the unchanged status so the tray can rebuild its text in the new language.
        _tray.UpdateStatus(VpnManager.Shared.Status, VpnManager.Shared.IsReconnecting, VpnManager.Shared.ConnectedNodeLabel);
    }

    private void ShowRoot(string? page = null)
    {
        try
        {
            // Signed in and gated shows onboarding. Signed in otherwise shows the shell, opening
            // on "vpn" unless a page is passed. Signed out shows login. Each view's event calls
            // back here to choose the next view.
            if (SessionStore.Shared.IsSignedIn && SessionStore.Shared.NeedsOnboardingGate)
            {
                // The subscription step comes first; completing it or
                // signing out leads on from there.
                var onboarding = new Views.OnboardingView();
                onboarding.Completed += (_, _) => ShowRoot();
                onboarding.SignedOut += (_, _) => ShowRoot();
                RootContent.Content = onboarding;
            }
            else
            {
                if (SessionStore.Shared.IsSignedIn)
                {
                    var shell = new Views.ShellView(page ?? "vpn");
                    shell.SignedOut += (_, _) => ShowRoot();
                    RootContent.Content = shell;
                }
                else
                {
                    var login = new Views.LoginView();
                    login.SignedIn += (_, _) => ShowRoot();
                    RootContent.Content = login;
                }
            }
        }
        catch (Exception ex)
        {
            // Better than a silent launch-and-die.
            App.LogStartup($"ShowRoot FAILED: {ex}");
            RootContent.Content = new TextBlock
            {
                Text = Loc.T("MiriLio could not start.") + "\n\n" + ex.Message,
                Margin = new Thickness(32),
                TextWrapping = TextWrapping.Wrap,
            };
        }
    }
}
