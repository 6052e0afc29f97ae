using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using MiriLio.App.Api;

namespace MiriLio.App;

/// <summary>
/// Holds the WireGuard tunnel connection and its state, and works out which
/// route to use.
/// </summary>
public sealed class VpnManager
{
    public static VpnManager Shared { get; } = new();
    private static readonly System.Diagnostics.ActivitySource Log = new("MiriLio.VpnManager");

    public event EventHandler<VpnStatus>? StatusChanged;
    public event EventHandler<string?>? ErrorChanged;
    public event EventHandler<bool>? ReconnectingChanged;

    public VpnStatus Status => _status;

    /// <summary>
    /// True while Connecting, Connected or Disconnecting.
    /// </summary>
    public bool HasTunnel => _status is not (VpnStatus.Disconnected or VpnStatus.MethodUnavailable);

    public bool IsReconnecting { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>Name of the location that is connected.</summary>
    public string? ConnectedNodeLabel { get; private set; }

    /// <summary>
    /// Speed-test host of the connected location. Null while disconnected,
    /// and when the gateway named none.
    /// </summary>
    public string? SpeedTestHost { get; private set; }

    /// <summary>Transport the connection came up on, for display only.</summary>
    public string? ActiveTransport { get; private set; }

    /// <summary>
    /// The protocol the connect attempt stopped at when a manually picked
    /// method did not connect. Null otherwise. The error is cleared in that
    /// case, so this is the reason the UI shows.
    /// </summary>
    public string? FailedMethodLabel { get; private set; }

    /// <summary>
    /// When this connection reached the connected state, for the session
    /// timer; null while it is not connected.
    /// </summary>
    public DateTimeOffset? ConnectedAt { get; private set; }

    private VpnManager()
    {
        // Field initializers run before the constructor body, so _tunnel already exists here
        // whatever the declaration order.
        _killSwitch = new(_tunnel);
        _killSwitch.Changed += (_, _) => KillSwitchChanged?.Invoke(this, EventArgs.Empty);
        // Dropping mid-session - server gone, peer removed, network change -
        // funnels into the same backoff machine that walks the routes again.
        _tunnel.Disconnected += OnTunnelDisconnected;
        // Brings the driver in line with the stored preference before
        // anything connects.
        SyncKillSwitch();
    }

    // ------------------------------------------------------
    // Connection
    // ------------------------------------------------------

    /// <param name="preferTransport">
    /// A transport code asks the gateway to prefer that protocol; null or
    /// "auto" leaves the order to the gateway.
    /// </param>
    public Task ConnectAsync(string configId, string nodeLabel, string token, string? preferTransport = "auto") =>
        ConnectCoreAsync(configId, nodeLabel, token, preferTransport, exclusiveTransport: null);

    /// <summary>
    /// Connects through one transport and that transport alone, with no
    /// failover to the others, no probes and no automatic reconnect.
    /// </summary>
    public Task ConnectExclusiveAsync(string configId, string nodeLabel, string token, string transport) =>
        ConnectCoreAsync(configId, nodeLabel, token, transport, transport);

    private async Task ConnectCoreAsync(
        string configId, string nodeLabel, string token, string? preferTransport, string? exclusiveTransport)
    {
        // A route walk still under way, a reconnect's or an earlier connect's, stops at its next
        // step, and this connect waits for it, so two walks never drive the tunnel at once.
        _userInitiatedDisconnect = true;
        await _walk;
        // A disconnect from an earlier session would otherwise abort this walk at its first route.
        _userInitiatedDisconnect = false;
        // Set before SetStatus(Connecting), whose kill-switch sync reads it, so a test connect
        // never raises the block.
        _exclusiveAttempt = exclusiveTransport is not null;
        // Drops any pending backoff so it cannot dial in parallel, and resets its counter.
        CancelReconnect();
        SetError(null);
        SetStatus(VpnStatus.Connecting);

        try
        {
            // Every early return sets Disconnected, which releases the block that Connecting
            // raised.
            if (!await _tunnel.IsServiceAvailableAsync())
            {
                SetError(Loc.T("The MiriLio tunnel service is not running. Reinstall MiriLio, or start the service, then try again."));
                SetStatus(VpnStatus.Disconnected);
                return;
            }

            // The gateway only configures a registered device, so this has to
            // succeed before config/routes can return anything usable.
            string? deviceIssue = await SessionStore.Shared.EnsureDeviceRegisteredAsync();
            if (deviceIssue is not null)
            {
                SetError(deviceIssue);
                SetStatus(VpnStatus.Disconnected);
                return;
            }

            // Null and "auto" both reach the gateway as no preference.
            string? prefer = preferTransport == "auto" ? null : preferTransport;
            ConfigRoutesResponse resolved;
            try
            {
                resolved = await ApiClient.Shared.FetchConfigRoutesAsync(configId, token, prefer);
            }
            catch (ApiException ex) when (IsRefusal(ex))
            {
                SetError(RefusalMessage(ex, configId));
                SetStatus(VpnStatus.Disconnected);
                // A stale config is the stored plan outliving the plan itself;
                // refresh so the next attempt does not trust the same rotten
                // entry. A revoked device also shows up in the configs list.
                _ = SessionStore.Shared.RefreshSubscriptionAsync();
                return;
            }

            if (resolved.Routes.Count == 0)
            {
                SetError(Loc.T("No connection route available for this location."));
                SetStatus(VpnStatus.Disconnected);
                return;
            }

            // Every transport the gateway resolved for this config.
            AvailableTransports = resolved.Routes.Select(r => r.Transport).Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.Ordinal).ToList();

            _lastSession = new LastSession(
                Routes: [.. resolved.Routes.OrderBy(r => r.Order)],
                ConfigId: configId,
                NodeLabel: nodeLabel,
                Protocol: resolved.Protocol,
                Token: token,
                SpeedTestHost: resolved.SpeedTestHost,
                PreferTransport: prefer,
                ExclusiveTransport: exclusiveTransport);

            bool connected = await (_walk = ConnectWithFailoverAsync(_lastSession));
            if (!connected)
            {
                // Every tier was refused or timed out: most often the stored
                // config outlived its relay or lost its peer. Refresh in the
                // background so the list and the next attempt reflect the gateway.
                _ = SessionStore.Shared.RefreshSubscriptionAsync();
            }
        }
        catch (Exception ex)
        {
            SetError(ex.Message);
            SetStatus(VpnStatus.Disconnected);
            _ = SessionStore.Shared.RefreshSubscriptionAsync();
        }
    }

    /// <summary>
    /// Whether the tunnel actually carries traffic, not merely that the
    /// handshake landed. Asks a public connectivity check page, once more
    /// after a short pause if the first try fails.
    /// </summary>
    private static async Task<bool> TunnelCarriesTrafficAsync()
    {
        // Each try is capped at 6 s. With the 1 s pause, a tunnel that passes nothing takes about
        // 13 s to fail.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TrafficProbeTimeoutSeconds) };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var body = await http.GetStringAsync("http://captive.apple.com/hotspot-detect.html").ConfigureAwait(false);
                // The page body holds "Success" only when the request reached the real page. A
                // redirect or an intercepting portal leaves it out.
                if (body.Contains("Success", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
                // Counts as no traffic on this try.
            }
            if (attempt == 0)
            {
                await Task.Delay(1000).ConfigureAwait(false);
            }
        }
        return false;
    }

    private async Task<ProbeRunner.Result?> AttemptTierAsync(
        ConfigRoute route, LastSession session, IReadOnlyList<ConnectionProbe> probes, CancellationToken ct)
    {
        // A failed start throws here, and the route is abandoned exactly
        // as a timeout abandons it.
        await _tunnel.StartAsync(route.Uri, session.NodeLabel, route.Transport);
        // The tier token is only checked between steps. StartAsync itself is not given it.
        ct.ThrowIfCancellationRequested();

        // Traffic first as its own broad probe. The probe run below is
        // allowed to come back empty, but a live tunnel that cannot carry a
        // single request is not a connection, whatever the handshake said.
        if (!await TunnelCarriesTrafficAsync().ConfigureAwait(false))
        {
            throw new InvalidOperationException(NoTrafficMessage);
        }
        ct.ThrowIfCancellationRequested();

        // Capped on its own clock. On a network that just flipped the
        // handshake can land before the path has settled, and a probe that is
        // ignored waits out its full timeout rather than failing fast. A probe
        // run that outlives its budget is abandoned, not counted as a failure.
        using var probeBudget = new CancellationTokenSource(TimeSpan.FromSeconds(ProbeBudgetSeconds));
        var probeTask = ProbeRunner.RunAsync(probes);
        var probeExpired = Task.Delay(Timeout.InfiniteTimeSpan, probeBudget.Token);
        // A probe run that outlives its budget returns null, and the route then counts as
        // connected with no probe result.
        if (await Task.WhenAny(probeTask, probeExpired).ConfigureAwait(false) != probeTask)
        {
            // Observes any fault of the abandoned task so it does not surface as unobserved.
            probeTask.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return null;
        }
        probeBudget.Cancel();
        probeExpired.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);

        var probe = await probeTask.ConfigureAwait(false);
        if (!probe.Passed)
        {
            throw new TierProbeFailedException(probe);
        }
        return probe;
    }

    private static string NoTrafficMessage => Loc.T("The tunnel connected but no traffic passed.");

    /// <summary>
    /// Matches the localized text itself, so only the exception thrown with NoTrafficMessage
    /// counts, next to probe failures.
    /// </summary>
    private static bool IsNoTraffic(Exception ex) =>
        ex is TierProbeFailedException ||
        ex is InvalidOperationException && ex.Message == NoTrafficMessage;

    /// <summary>
    /// Walks the session's routes in the gateway's order until one connects.
    /// A manual protocol pick, or an exclusive test, narrows the walk to that
    /// one transport. Every attempt is reported to the gateway.
    /// </summary>
    private async Task<bool> ConnectWithFailoverAsync(LastSession session)
    {
        _failoverInProgress = true;
        _hasAttemptedConnection = true;
        Exception? lastFailure = null;
        // Watching stays off for the whole walk and resumes only after a route connects. Tearing
        // down failed routes therefore raises no drop.
        _tunnel.StopWatching();

        try
        {
            // A test of one transport measures that transport alone.
            List<ConnectionProbe> probes = session.ExclusiveTransport is null
                ? await ApiClient.Shared.GetConnectionProbesAsync(session.Token).ConfigureAwait(false)
                : new List<ConnectionProbe>();
            string networkKey = CurrentNetworkKey();
            // An exclusive test overrides the stored protocol choice.
            string? manualPick = session.ExclusiveTransport ?? SessionStore.Shared.SelectedProtocol;
            bool isManual = !string.IsNullOrWhiteSpace(manualPick) && !string.Equals(manualPick, "auto", StringComparison.Ordinal);

            var routes = session.Routes.OrderBy(r => r.Order).ToList();
            if (isManual)
            {
                // Only the first route (by Order) of the picked transport is tried. When none
                // match, the loop is skipped and the manual or exclusive branch below handles it.
                routes = routes.Where(r => string.Equals(r.Transport, manualPick, StringComparison.Ordinal)).Take(1).ToList();
            }

            foreach (var route in routes)
            {
                if (_userInitiatedDisconnect)
                {
                    if (_status == VpnStatus.Connecting) SetStatus(VpnStatus.Disconnected);
                    return false;
                }

                var sw = Stopwatch.StartNew();
                try
                {
                    SetStatus(VpnStatus.Connecting);
                    App.LogStartup($"connect: trying {route.Transport} (order {route.Order})");

                    // 40 s covers start, the traffic check and the probe run together.
                    var budget = new CancellationTokenSource(TimeSpan.FromSeconds(TierBudgetSeconds));
                    var attempt = AttemptTierAsync(route, session, probes, budget.Token);
                    var expired = Task.Delay(Timeout.InfiniteTimeSpan, budget.Token);
                    if (await Task.WhenAny(attempt, expired).ConfigureAwait(false) != attempt)
                    {
                        // The abandoned attempt keeps running. Its fault is observed here and the
                        // tunnel is stopped in the catch below.
                        attempt.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                        throw new TimeoutException(Loc.F("This connection route did not come up within {0} seconds.", TierBudgetSeconds));
                    }
                    budget.Cancel();
                    expired.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                    budget.Dispose();

                    var probe = await attempt.ConfigureAwait(false);
                    // The user disconnected while this route came up, so the tunnel just started
                    // is taken down again.
                    if (_userInitiatedDisconnect)
                    {
                        try { await _tunnel.StopAsync(); } catch { }
                        if (_status != VpnStatus.Disconnected) SetStatus(VpnStatus.Disconnected);
                        return false;
                    }

                    _lastProbe = probe;
                    sw.Stop();
                    App.LogStartup($"connect: connected on {route.Transport} in {sw.ElapsedMilliseconds} ms"
                        + (probe is null ? " (probe abandoned on its budget)" : ""));
                    ConnectedNodeLabel = session.NodeLabel;
                    SpeedTestHost = session.SpeedTestHost;
                    ActiveTransport = route.Transport;
                    SetError(null);
                    SetStatus(VpnStatus.Connected);
                    CancelReconnect();
                    _tunnel.StartWatching();

                    // Remembered per network, and only when the probes ran.
                    if (probe is not null && session.ExclusiveTransport is null)
                    {
                        Settings.SetString(LastGoodTransportPrefix + networkKey, route.Transport);
                    }

                    _ = ApiClient.Shared.ReportConnectionAttemptAsync(
                        session.ConfigId, route.Transport, route.Order, true, null,
                        (int)sw.ElapsedMilliseconds, session.Token,
                        probe?.Url, probe?.Passed, probe?.ElapsedMs);
                    _ = ApiClient.Shared.LogVpnConnectAsync(session.NodeLabel, session.Protocol, session.Token);
                    return true;
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    lastFailure = ex;
                    try { await _tunnel.StopAsync(); } catch { }

                    // These outcome codes are sent to the gateway with the attempt report.
                    string outcome = IsNoTraffic(ex) ? "connected_no_traffic" : "timeout_or_refused";
                    App.LogStartup($"connect: {route.Transport} failed ({outcome}, {ex.GetType().Name}) after {sw.ElapsedMilliseconds} ms");
                    if (ex is TierProbeFailedException failed)
                    {
                        // Keeps the failing probe so the report below carries its URL, result and
                        // timing.
                        _lastProbe = failed.Probe;
                    }

                    _ = ApiClient.Shared.ReportConnectionAttemptAsync(
                        session.ConfigId, route.Transport, route.Order, false, outcome,
                        (int)sw.ElapsedMilliseconds, session.Token,
                        _lastProbe?.Url, _lastProbe?.Passed, _lastProbe?.ElapsedMs);
                    // Cleared so the next route's report cannot carry this route's probe.
                    _lastProbe = null;
                }
            }

            // A failed test leaves no error, no failed-method state and no backoff.
            if (session.ExclusiveTransport is not null)
            {
                SetError(null);
                CancelReconnect();
                SetStatus(VpnStatus.Disconnected);
                return false;
            }

            if (isManual)
            {
                // Set before SetStatus, which clears the label for every status except
                // MethodUnavailable.
                FailedMethodLabel = Protocols.DisplayName(manualPick!);
                SetError(null);
                CancelReconnect();
                SetStatus(VpnStatus.MethodUnavailable);
                return false;
            }

            App.LogStartup("connect: every route failed");
            // The generic message appears only when no route was tried at all.
            SetError(lastFailure is null ? Loc.T("Could not connect to this location. Please try another.") : lastFailure.Message);
            SetStatus(VpnStatus.Disconnected);
            return false;
        }
        finally
        {
            _failoverInProgress = false;
        }
    }

    /// <summary>
    /// Examples: no code retries, as do 400, 410 and 500; 401, 402, 403, 404 and 409 stop.
    /// </summary>
    internal static bool IsRetryable(TunnelDisconnectReason reason) =>
        // no reason recorded is a drop rather than a refusal; these codes
        // are about the user or the request, and waiting does not change them
        reason.Code is null or not (>= 401 and <= 404 or 409);

    /// <summary>
    /// A 404 without a code is not a refusal. It fails the connect with its own message, and on
    /// reconnect it falls back to the snapshot routes.
    /// </summary>
    internal static bool IsRefusal(ApiException ex) =>
        ex.StatusCode is 401 or 402 or 403 or 409 ||
        ex.StatusCode is 404 && ex.Code is not null;

    /// <summary>
    /// Whether this refusal was about the stored config rather than the
    /// subscription.
    /// </summary>
    private static bool IsStaleConfig(ApiException ex) =>
        ex.StatusCode == 404 &&
        ex.Code is { } code && (code.Contains("not found", StringComparison.OrdinalIgnoreCase) || code.Contains("no config", StringComparison.OrdinalIgnoreCase));

    /// <summary>A healthy subscription is not the whole answer: the entry itself can be gone.</summary>
    private string RefusalMessage(ApiException ex, string configId)
    {
        // A revoked or missing device has to drop its registration too, or
        // it could never be registered again.
        if (ex.Code is "device_required" or "device_revoked")
        {
            // Runs on both the connect and the reconnect path, whichever builds the message.
            SessionStore.Shared.InvalidateDeviceRegistration();
        }

        if (!IsStaleConfig(ex)) return ex.Message;
        // Stays set until ClearStaleConfig or sign-out.
        StaleConfigId = configId;
        return Loc.T("This location needs to be set up again. Click Connect to retry.");
    }

    /// <summary>
    /// The stored config a connect was refused as stale, for the caller to
    /// request a fresh one.
    /// </summary>
    public string? StaleConfigId { get; private set; }

    /// <summary>Drop the stale marker, e.g. once a rebuilt config connects.</summary>
    public void ClearStaleConfig() => StaleConfigId = null;

    /// <summary>The first adapter that is up and is neither loopback nor the tunnel.</summary>
    internal static NetworkInterface? PhysicalAdapter() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                // Never the tunnel itself: connecting must not relabel the
                // network we were on.
                && !n.Description.Contains("Wintun", StringComparison.OrdinalIgnoreCase)
                && !n.Description.Contains("TAP", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The kind of network this machine is on, for remembering per network.
    /// The interface type is what is available; a change that keeps it
    /// looks like the same network.
    /// </summary>
    private static string CurrentNetworkKey()
    {
        try
        {
            var nic = PhysicalAdapter();
            // No matching interface, or any other type such as cellular, maps to "default".
            return nic?.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "wifi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet => "wired",
                _ => "default",
            };
        }
        catch
        {
            return "default";
        }
    }

    /// <summary>
    /// Drops every remembered transport, e.g. after a protocol toggle changes
    /// which routes exist.
    /// </summary>
    public void ForgetCachedTransports() => Settings.RemoveWithPrefix(LastGoodTransportPrefix);

    private static readonly int[] ReconnectDelays = [3, 15, 60, 60, 60, 120, 300];
    private const int MaxReconnectAttempts = 20;

    internal sealed record LastSession(
        List<ConfigRoute> Routes,
        string ConfigId,
        string NodeLabel,
        string Protocol,
        string Token,
        string? SpeedTestHost,
        string? PreferTransport,
        string? ExclusiveTransport = null);
    private bool _exclusiveAttempt;

    private sealed class TierProbeFailedException(ProbeRunner.Result probe)
        : InvalidOperationException($"Connection method failed. {probe.Url}")
    {
        public ProbeRunner.Result Probe { get; } = probe;
    }

    private readonly KillSwitchSync _killSwitch;
    private static readonly TimeSpan KillSwitchFlushTimeout = TimeSpan.FromSeconds(3);
    private bool _killSwitchHold;


    private VpnStatus _status = VpnStatus.Disconnected;
    private bool _userInitiatedDisconnect;
    private bool _failoverInProgress;
    private bool _hasAttemptedConnection;
    private int _reconnectAttempts;
    private CancellationTokenSource? _reconnectCts;
    /// <summary>The latest route walk, which a new connect waits out.</summary>
    private Task<bool> _walk = Task.FromResult(false);

    private LastSession? _lastSession;
    private ProbeRunner.Result? _lastProbe;
    private const string LastGoodTransportPrefix = "last_good_transport_";

    private const int TrafficProbeTimeoutSeconds = 6;
    private const int TierBudgetSeconds = 40;
    /// <summary>
    /// What the tier budget leaves after a start (the service bounds it at 15 s) and the traffic
    /// check (up to 13 s), so a slow probe run is abandoned before the tier times out.
    /// </summary>
    private const int ProbeBudgetSeconds = 10;

    private readonly TunnelClient _tunnel = new();

    /// <summary>
    /// Transports the current config offers, in the gateway's order.
    /// </summary>
    public IReadOnlyCollection<string> AvailableTransports { get; private set; } = [];

    // ------------------------------------------------------
    // Failover
    // ------------------------------------------------------

    /// <summary>Captures the current session so it can be put back after an account detour.</summary>
    public SessionSnapshot CaptureSnapshot() => new()
    {
        Session = _lastSession,
        AvailableTransports = AvailableTransports,
        HadAttemptedConnection = _hasAttemptedConnection,
        WasConnected = _status == VpnStatus.Connected && _lastSession is not null,
    };

    /// <summary>
    /// Whether the open tunnel is the exclusive test one, which a user
    /// toggling the permanent VPN Switch must not be able to tear down.
    /// </summary>
    public bool IsExclusiveSession => _lastSession?.ExclusiveTransport is not null && HasTunnel;

    /// <summary>
    /// Everything needed to put the current session back after a detour
    /// through another account: the connection and the offer behind it.
    /// </summary>
    public sealed class SessionSnapshot
    {
        internal LastSession? Session { get; init; }
        internal IReadOnlyCollection<string> AvailableTransports { get; init; } = [];
        internal bool HadAttemptedConnection { get; init; }
        public bool WasConnected { get; init; }
    }

    /// <summary>Puts the user back where they were after account detours.</summary>
    public async Task RestoreSnapshotAsync(SessionSnapshot snapshot)
    {
        if (snapshot.WasConnected && snapshot.Session is { } wanted)
        {
            // Reconnect with the stored session's token rather than the
            // snapshot's: the detour may have replaced it, and without one
            // there is nothing to reconnect with.
            if (SessionStore.Shared.AccessToken is not { } live) return;
            // Goes through ConnectAsync, so an exclusive session returns as an ordinary connect
            // that only prefers its transport.
            await ConnectAsync(wanted.ConfigId, wanted.NodeLabel, live,
                preferTransport: wanted.PreferTransport ?? "auto");
            return;
        }

        // A session opened during the detour is kept, not overwritten by the snapshot.
        if (HasTunnel) return; // a live tunnel IS the connected state

        _lastSession = snapshot.Session;
        _hasAttemptedConnection = snapshot.HadAttemptedConnection;
        AvailableTransports = snapshot.AvailableTransports;
        SetError(null);
        // Only out of the failed method's resting state.
        if (_status == VpnStatus.MethodUnavailable) SetStatus(VpnStatus.Disconnected);
    }

    /// <summary>
    /// Tears a session down and says why. `reason` replaces whatever error
    /// was showing, so the dialog that follows can state the cause rather
    /// than just that the switch fell back.
    /// </summary>
    public async Task DisconnectAsync(string? reason = null)
    {
        _userInitiatedDisconnect = true;
        CancelReconnect();
        _tunnel.StopWatching();

        SetStatus(VpnStatus.Disconnecting);
        // Disconnecting is not a holding state, so the block release reaches the driver, waited
        // for up to 3 s, before the tunnel stops.
        await _killSwitch.FlushAsync(KillSwitchFlushTimeout);
        try
        {
            await _tunnel.StopAsync();
        }
        catch (Exception)
        {
            // Non-fatal: the session is torn down regardless.
        }

        ConnectedNodeLabel = null;
        SpeedTestHost = null;
        ActiveTransport = null;
        SetStatus(VpnStatus.Disconnected);
        // "" clears the previous reason; null keeps what was there.
        if (reason is not null) SetError(reason);
    }

    /// <summary>
    /// Disconnect and drop the local session, so logging out cannot carry the
    /// tunnel into the next account.
    /// </summary>
    public async Task SignOutAsync()
    {
        if (HasTunnel)
        {
            await DisconnectAsync();
        }
        else
        {
            // Also marks the stop as user-initiated, so a backoff task in flight gives up.
            StopReconnecting();  // sign-out while in the reconnecting banner
        }
        // After DisconnectAsync the status is already Disconnected. This catches
        // MethodUnavailable, which HasTunnel excludes.
        if (_status == VpnStatus.MethodUnavailable) SetStatus(VpnStatus.Disconnected);
        _lastSession = null;
        _hasAttemptedConnection = false;
        AvailableTransports = [];
        StaleConfigId = null;
        SetError(null);
        // A block held against a dead session would keep the network down
        // into the next account's connection if the app closed before that
        // connection ever reached the driver.
        _killSwitchHold = false;
        SyncKillSwitch(urgent: true);
        await _killSwitch.FlushAsync(KillSwitchFlushTimeout);
    }

    /// <summary>The tunnel dropped; clear what described it and consider reconnecting.</summary>
    private void OnTunnelDisconnected(object? sender, TunnelDisconnectReason reason)
    {
        _tunnel.StopWatching();
        ConnectedNodeLabel = null;
        SpeedTestHost = null;
        ActiveTransport = null;
        SetStatus(VpnStatus.Disconnected);
        ConsiderReconnect(reason);
    }

    /// <summary>Reconnects on its own when the link drops, with backoff, and says so.</summary>
    private void ConsiderReconnect(TunnelDisconnectReason reason)
    {
        if (_userInitiatedDisconnect)
        {
            CancelReconnect();
            return;
        }
        // Sign-out clears both, so a drop after it never reconnects.
        if (!_hasAttemptedConnection || _lastSession is not { } session) return;
        // A drop raised while a route walk runs belongs to that walk, which reports its own
        // failure. Starting backoff here would race it.
        if (_failoverInProgress) return;
        if (session.ExclusiveTransport is not null) return; // a test is not a commitment to stay up
        if (!IsRetryable(reason))
        {
            CancelReconnect();
            SetError(reason.Message ?? Loc.T("Disconnected by the server."));
            return;
        }

        // An ordinary drop - a network change, a brief handshake stall, a
        // sleep - recovers quickly, but some failures never do: after this
        // many attempts it stops rather than hammering away indefinitely,
        // and the user is told it has stopped.
        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            // CancelReconnect resets the counter, so a later drop starts the sequence again from
            // the first delay.
            CancelReconnect();
            SetError(string.IsNullOrWhiteSpace(reason.Message) ? Loc.T("Could not reconnect. Please try again.") : Loc.F("Could not reconnect. {0}", reason.Message));
            return;
        }

        if (_reconnectCts is not null) return; // backoff already running
        // Attempt 0 waits 3 s, attempt 1 waits 15 s and attempt 5 waits 120 s. Attempt 6 and every
        // later one wait 300 s. The 20 attempts add up to 618 + 13 × 300 = 4518 s, about 75
        // minutes.
        var delaySeconds = ReconnectDelays[Math.Min(_reconnectAttempts, ReconnectDelays.Length - 1)];
        _reconnectAttempts++;
        App.LogStartup($"reconnect: attempt {_reconnectAttempts} in {delaySeconds} s");

        SetReconnecting(true);
        var cts = new CancellationTokenSource();
        _reconnectCts = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cts.Token); }
            catch (OperationCanceledException) { return; }
            // CancelReconnect may have run during the delay, and a newer backoff may have replaced
            // the source. Only the task whose source is still current may go on.
            if (_reconnectCts != cts) return; // stale: clean up already ran
            // This attempt is under way; a failure may schedule the next.
            _reconnectCts = null;

            // Never reconnect into an active session: the user may have
            // connected somewhere else in the meantime.
            if (_userInitiatedDisconnect || Status != VpnStatus.Disconnected)
            {
                CancelReconnect();
                return;
            }

            // A stored route list is a snapshot from the last successful
            // fetch, and re-dialling it may retry an endpoint the gateway
            // already calls unusable. Ask the gateway for its current routes
            // before each attempt instead; only the config's id, node label
            // and preferences carry over from the session.
            var (fresh, drop) = await RefreshRoutesForReconnectAsync(session);
            if (drop is not null)
            {
                CancelReconnect();
                SetError(drop.Message);
                _ = SessionStore.Shared.RefreshSubscriptionAsync();
                return;
            }
            session = fresh;

            // A user connect or StopReconnecting during the route refresh clears IsReconnecting,
            // and that ends this attempt.
            if (_userInitiatedDisconnect || !IsReconnecting) return;
            var connected = await (_walk = ConnectWithFailoverAsync(session));
            if (!connected &&
                !_userInitiatedDisconnect &&
                Status == VpnStatus.Disconnected)
            {
                // No drop event in between, so ordinary failure funnels into
                // the same backoff rather than stranding behind the banner.
                ConsiderReconnect(new TunnelDisconnectReason(null, LastError));
            }
        });
    }

    /// <summary>
    /// The session's routes as the gateway resolves them now, for the next
    /// reconnect attempt. On success the remembered session adopts the same
    /// routes. On a refusal the drop carrying that refusal comes back so the
    /// retry stops; any other failure (network still down, gateway
    /// unreachable) falls back to the snapshot and lets the ordinary backoff
    /// retry.
    /// </summary>
    private async Task<(LastSession Session, TunnelDisconnectReason? Drop)>
        RefreshRoutesForReconnectAsync(LastSession session)
    {
        // Without a token the fetch cannot succeed.
        var token = SessionStore.Shared.AccessToken;
        if (token is null)
        {
            return (session,
                new TunnelDisconnectReason(401, Loc.T("Session expired. Please sign in again.")));
        }

        try
        {
            // Bounded so a stuck request cannot stall the reconnect itself.
            // Both bounds are used - the wait also ends a request that does
            // not honour the token.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var resolved = await ApiClient.Shared
                .FetchConfigRoutesAsync(
                    session.ConfigId, token,
                    preferTransport: session.PreferTransport, ct: budget.Token)
                .WaitAsync(TimeSpan.FromSeconds(20))
                .ConfigureAwait(false);
            if (resolved.Routes.Count == 0)
            {
                // Routes existed at connect time, so empty here is this
                // account's current entitlement.
                return (session,
                    new TunnelDisconnectReason(403,
                        Loc.T("No connection route is available for this location on your plan.")));
            }

            // A reconnect may have shifted what is offered.
            AvailableTransports = resolved.Routes
                .Select(r => r.Transport)
                .Where(t => !string.IsNullOrEmpty(t))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // ConfigId, NodeLabel, PreferTransport and ExclusiveTransport carry over unchanged.
            var refreshed = session with
            {
                Routes = [.. resolved.Routes.OrderBy(r => r.Order)],
                Protocol = resolved.Protocol,
                Token = token,
                SpeedTestHost = resolved.SpeedTestHost,
            };
            // Kept so a later reconnect or snapshot starts from these routes.
            _lastSession = refreshed;
            return (refreshed, null);
        }
        catch (ApiException ex) when (IsRefusal(ex))
        {
            return (session, new TunnelDisconnectReason(ex.StatusCode, RefusalMessage(ex, session.ConfigId)));
        }
        catch
        {
            // Network down, gateway unreachable, timeout: the snapshot may
            // still work once the network is back, so let it retry on it.
            return (session, null);
        }
    }

    private void CancelReconnect()
    {
        _reconnectCts?.Cancel();
        _reconnectCts = null;
        // Every cancel also resets backoff to its first step.
        _reconnectAttempts = 0;
        SetReconnecting(false);
    }

    /// <summary>
    /// Stops a reconnect the way a user disconnect would - sign-out calls
    /// this while the reconnecting banner is up with no live tunnel to
    /// disconnect.
    /// </summary>
    public void StopReconnecting()
    {
        _userInitiatedDisconnect = true;
        CancelReconnect();
    }

    // ------------------------------------------------------
    // Kill switch preference
    // ------------------------------------------------------

    private const string KillSwitchSetting = "kill_switch";
    private const string KillSwitchLanSetting = "kill_switch_allow_lan";

    public bool KillSwitchEnabled
    {
        // Both preferences default to on when nothing is stored.
        get => Settings.GetBool(KillSwitchSetting, true);
        set { Settings.SetBool(KillSwitchSetting, value); SyncKillSwitch(urgent: true); }
    }

    public bool AllowLocalNetwork
    {
        get => Settings.GetBool(KillSwitchLanSetting, true);
        set { Settings.SetBool(KillSwitchLanSetting, value); SyncKillSwitch(urgent: true); }
    }

    /// <summary>True while the kill switch is holding the line for a lost tunnel.</summary>
    public bool KillSwitchHolding => IsReconnecting && _killSwitch.Active;


    /// <summary>
    /// The driver refused to block, so the kill switch is off and should say
    /// so; this is the one way traffic leaks if it is not on the screen.
    /// </summary>
    public bool KillSwitchFailed => _killSwitch.Problem != null;

    /// <summary>Raised from a background task; marshal before touching UI.</summary>
    public event EventHandler? KillSwitchChanged;

    /// <summary>
    /// Holds the block across work that is still inside the app's own control
    /// after the tunnel has closed.
    /// </summary>
    public void HoldKillSwitch(bool hold)
    {
        _killSwitchHold = hold;
        // Taking a hold is synced as non-urgent. Releasing one is urgent.
        SyncKillSwitch(urgent: !hold);
    }

    /// <summary>
    /// Ends everything MiriLio owns on computer shutdown or logoff: tears the
    /// tunnel down and releases the kill-switch block, so the block does not
    /// survive into the next startup.
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Cleared first, so the status drop in DisconnectAsync can release the block.
        _killSwitchHold = false;
        if (HasTunnel || IsReconnecting)
        {
            // DisconnectAsync releases the block as the status drops.
            await DisconnectAsync();
        }
        else
        {
            SyncKillSwitch(urgent: true);
            await _killSwitch.FlushAsync(KillSwitchFlushTimeout);
        }
    }

    private void SyncKillSwitch(bool urgent = false)
    {
        // && binds tighter than ||, so a hold keeps the block wanted even during an exclusive
        // test. Without a hold, the block is wanted only while Connecting, Connected or
        // reconnecting. Disconnecting and MethodUnavailable count as released unless a reconnect
        // is pending.
        var holding = _exclusiveAttempt is false && Status switch
        {
            VpnStatus.Connecting or VpnStatus.Connected => true,
            _ => IsReconnecting,
        } || _killSwitchHold;
        _killSwitch.Want(KillSwitchEnabled && holding, AllowLocalNetwork, urgent);
    }

    private void SetStatus(VpnStatus status)
    {
        var changed = _status != status;
        _status = status;

        // The timer shows while connected and only then.
        if (status == VpnStatus.Connected)
            ConnectedAt ??= DateTimeOffset.UtcNow;
        else if (status is VpnStatus.Disconnected or VpnStatus.MethodUnavailable)
            ConnectedAt = null;

        // Never shown as though it applied to whatever connects next.
        if (status is not VpnStatus.MethodUnavailable)
            FailedMethodLabel = null;

        // A reconnect that made it through ends itself here rather than
        // relying on ConnectWithFailoverAsync to have seen it.
        if (changed && status == VpnStatus.Connected)
            CancelReconnect();
        SyncKillSwitch();
        StatusChanged?.Invoke(this, status);
    }

    private void SetError(string? message)
    {
        LastError = message;
        ErrorChanged?.Invoke(this, message);
    }

    private void SetReconnecting(bool value)
    {
        // Repeated sets neither resync the kill switch nor raise the event.
        if (IsReconnecting == value) return;
        IsReconnecting = value;
        SyncKillSwitch();
        ReconnectingChanged?.Invoke(this, value);
    }
}
