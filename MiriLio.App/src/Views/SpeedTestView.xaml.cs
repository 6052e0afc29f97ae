using System;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// Speed test through the VPN tunnel: the round-trip through it, and the tunnel's
/// download and upload throughput.
/// </summary>
public sealed partial class SpeedTestView : UserControl
{
    /// <summary>Phase of the run — drives the label and unit beside the live figure.</summary>
    private enum Phase { Ready, Ping, Download, Upload, Done, Stopped }

    private readonly VpnManager _vpn = VpnManager.Shared;
    private CancellationTokenSource? _cts;
    private bool _running;

    public SpeedTestView()
    {
        InitializeComponent();
        LocUi.Apply(this);

        PingLabel.Text = Loc.Upper(Loc.T("Ping"));
        DownLabel.Text = Loc.Upper(Loc.T("Download"));
        UpLabel.Text = Loc.Upper(Loc.T("Upload"));
        SetPhase(Phase.Ready, "");

        Loaded += (_, _) =>
        {
            _vpn.StatusChanged += OnStatusChanged;
            UpdateAvailability();
        };
        Unloaded += (_, _) =>
        {
            _vpn.StatusChanged -= OnStatusChanged;
            // Cancels any run in flight; that run still completes its finally block even though
            // the view is gone.
            _cts?.Cancel();
        };
    }

    /// <summary>
    /// Lay the view out inside the window's own chrome. The header, the background and the
    /// scroller's padding are removed, and the content no longer scrolls.
    /// </summary>
    public void UseEmbeddedChrome()
    {
        TitleBlock.Visibility = Visibility.Collapsed;
        RootGrid.Background = null;
        RootScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        RootScroller.VerticalScrollMode = ScrollMode.Disabled;
        RootScroller.Padding = new Thickness(0);
        RootStack.Margin = new Thickness(0);
    }

    // ------------------------------------------------------------------
    // Availability

    private void OnStatusChanged(object? sender, VpnStatus status) =>
        DispatcherQueue.TryEnqueue(UpdateAvailability);

    /// <summary>
    /// The test needs a live tunnel and an address to reach the test server through. A run in
    /// flight keeps the button, which then cancels it.
    /// </summary>
    private void UpdateAvailability()
    {
        // No speed-test host counts as not connected, even with the tunnel up.
        var connected = _vpn.Status == VpnStatus.Connected && _vpn.SpeedTestHost is not null;
        NotConnectedBanner.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        RunButton.IsEnabled = connected || _running;

        FooterText.Text = connected
            ? _vpn.ConnectedNodeLabel is { } name
                ? Loc.F("Measured {0}.", Loc.Isolate(name))
                : Loc.T("Measured through the VPN tunnel.")
            : "";
    }

    // ------------------------------------------------------------------
    // Run

    /// <summary>Start a run — or, if one is already going, stop it and keep what was measured.</summary>
    private async void OnRun(object sender, RoutedEventArgs e)
    {
        // A second click while running only cancels; the pending awaits end in the cancel path,
        // and finally restores the button and state.
        if (_running) { _cts?.Cancel(); return; } // Start → Cancel.

        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _running = true;
        RunButton.Content = Loc.T("Cancel");
        HideError();
        DownValue.Text = UpValue.Text = PingValue.Text = "—";

        // Disposed when OnRun returns, after finally.
        using var engine = new SpeedTestEngine();
        try
        {
            var endpoint = SpeedTestEngine.ResolveEndpoint();

            SetPhase(Phase.Ping, "ms");
            var pingMs = await engine.MeasurePingAsync(endpoint, ct);
            PingValue.Text = pingMs.ToString("0", Loc.Culture);
            LiveValue.Text = pingMs.ToString("0", Loc.Culture);

            SetPhase(Phase.Download, "Mbps");
            var down = await engine.MeasureDownloadAsync(endpoint, ProgressReporter(), ct);
            DownValue.Text = down.ToString("0.0", Loc.Culture);

            SetPhase(Phase.Upload, "Mbps");
            var up = await engine.MeasureUploadAsync(endpoint, ProgressReporter(), ct);
            UpValue.Text = up.ToString("0.0", Loc.Culture);

            SetPhase(Phase.Done, "Mbps");
            // The finished run leaves the download figure as the headline, matching the Mbps unit.
            LiveValue.Text = down.ToString("0.0", Loc.Culture);
            PhaseProgress.Value = 1;
        }
        catch (OperationCanceledException)
        {
            // Figures already written to the ping, download and upload cells stay shown.
            SetPhase(Phase.Stopped, "");
            LiveValue.Text = "—";
            PhaseProgress.Value = 0;
        }
        catch (SpeedTestEngine.NoEndpointException ex)
        {
            ShowError(ex.Message);
            SetPhase(Phase.Ready, "");
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            SetPhase(Phase.Ready, "");
            LiveValue.Text = "—";
            PhaseProgress.Value = 0;
            // Reported only when signed in, and not awaited, so the run finishes without waiting
            // on the service.
            if (SessionStore.Shared.AccessToken is { } token)
                _ = ApiClient.Shared.ReportClientErrorAsync(
                    "speedtest", null, ex.Message,
                    transport: _vpn.ActiveTransport, token: token);
        }
        finally
        {
            _running = false;
            RunButton.Content = Loc.T("Start Speed Test");
            UpdateAvailability();
            // Nulling after disposal means a later Unloaded or click never cancels a disposed
            // source.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// A new Progress per phase; Progress&lt;T&gt; captures the UI synchronization context when
    /// built, so handlers can touch controls.
    /// </summary>
    private IProgress<SpeedTestEngine.Progress> ProgressReporter() =>
        new Progress<SpeedTestEngine.Progress>(p =>
        {
            // Sequential phases — one fraction is enough for the bar.
            LiveValue.Text = p.Mbps.ToString("0.0", Loc.Culture);
            // The bar's range is 0 to 1, so out-of-range fractions are pinned to an end.
            PhaseProgress.Value = Math.Clamp(p.Fraction, 0, 1);
        });

    // ------------------------------------------------------------------
    // Status line

    private void SetPhase(Phase phase, string unit)
    {
        PhaseLabel.Text = Loc.Upper(phase switch
        {
            Phase.Ping => Loc.T("Ping"),
            Phase.Download => Loc.T("Download"),
            Phase.Upload => Loc.T("Upload"),
            Phase.Done => Loc.T("Done"),
            Phase.Stopped => Loc.T("Stopped"),
            _ => Loc.T("Ready"),
        });
        LiveUnit.Text = unit;
        // Done and Stopped leave the bar for the caller to set.
        if (phase is Phase.Ping or Phase.Download or Phase.Upload)
            PhaseProgress.Value = 0; // a fresh bar for the new phase
    }

    // ------------------------------------------------------------------
    // Error banner

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBanner.Visibility = Visibility.Collapsed;
}
