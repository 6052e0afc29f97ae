/*
 * Scans every node and transport the server lists. It fetches an encrypted target list and
 * flattens it into one row per node and transport. It then probes each row's endpoint directly
 * over TCP and TLS, up to eight at a time, and can connect exclusively to chosen candidates to
 * measure ping, download and upload. Rows live in one shared list that probes and speed steps
 * replace by key, raising Changed after each update so observers re-read state. The best row is
 * persisted as a JSON setting and reloaded when the singleton is created.
 */
using System.Text.Json;
using MiriLio.App.Api;

namespace MiriLio.App.ConnectionTest;

/// Live end-to-end connection scan across ALL nodes and transports. Probes each
/// candidate's real endpoint TCP+TLS (no tunnel), then optionally speed-tests viable
/// candidates (connect → ping/down/up). UI-independent singleton.
public sealed partial class BestConnectionScanner
{
    /// <summary>
    /// Single process-wide instance; the constructor is private, so all callers share rows, phase
    /// and last result.
    /// </summary>
    public static BestConnectionScanner Shared { get; } = new();

    /// <summary>
    /// Raised after row updates and phase changes, on whichever thread made the change; handlers
    /// read state back from the properties.
    /// </summary>
    public event EventHandler? Changed;
    /// <summary>
    /// Takes the kill-switch hold at most once per hold value and only when the snapshot recorded a
    /// connected session; the ref parameter keeps the Holding flag in the caller's struct.
    /// </summary>
    private void HoldKillSwitchIfConnected(ref SessionHold hold)
    {
        if (hold.Holding || !hold.Snapshot.WasConnected) return;
        hold.Holding = true;
        _vpn.HoldKillSwitch(true);
    }

    const string LastResultKey = "best_connection_last";
    /// <summary>
    /// Upper bound on simultaneous endpoint probes in MeasureAllAsync.
    /// </summary>
    const int Concurrency = 8;
    /// <summary>
    /// How long SpeedTestOneAsync waits for an exclusive connect before disconnecting and marking
    /// the candidate failed.
    /// </summary>
    static readonly TimeSpan VerifiedTunnelTimeout = TimeSpan.FromSeconds(25);
    CancellationTokenSource? _cts;
    readonly VpnManager _vpn = VpnManager.Shared;
    /// <summary>
    /// Replaced whole by Fail and ForgetLastResult, and element by element through key lookups, so
    /// indexes are never carried across an await.
    /// </summary>
    List<ScanRow> _rows = [];

    public ScanPhase Phase { get; private set;  }
    public bool IsBusy { get; private set;  }
    public int Done { get; private set;  }
    public int Total { get; private set;  }
    public int SpeedIndex { get; private set;  }
    public int SpeedTotal { get; private set;  }
    public ScanRow? SpeedRow { get; private set;  }
    public bool VpnInterrupted { get; private set;  }
    public bool IncludeSpeed { get; private set;  }
    public string? ErrorKey { get; private set;  }
    /// <summary>
    /// Loaded once when Shared is created; null if nothing is stored or the stored JSON fails to
    /// parse.
    /// </summary>
    public LastScanResult? LastResult { get; private set; } = LoadLastResult();

    /// <summary>
    /// Sorted on each read, so callers get an ordered list instead of the backing list.
    /// </summary>
    public IReadOnlyList<ScanRow> Rows => ScanRanking.Sort(_rows);
    public ScanRow? Best { get; private set;  }

    private BestConnectionScanner() { }

    public void Start(bool includeSpeed)
    {
        // IsBusy is not set here, so this guard depends on the launched run setting it.
        if (IsBusy) return;
        _cts = new CancellationTokenSource();
        // The task is discarded; the run reports only through properties and Changed.
        _ = RunAsync(includeSpeed, _cts.Token);
    }

    public void Cancel() => _cts?.Cancel();

    /// Account sign-out discards remembered endpoints and scan outcomes; the page keeps
    /// the row only until its next entry.
    public static void ForgetLastResult()
    {
        Settings.Remove(LastResultKey);
        Shared.LastResult = null;
        Shared._rows = [];
        Shared.Best  = null;
        // A running scan keeps its phase while its stored results are cleared.
        if (!Shared.IsBusy) Shared.Phase = ScanPhase.Idle;
    }

    /// <summary>
    /// True only for a normal connected session, not the scanner's exclusive one, on the same
    /// transport, matched to the node by the recent node id or by the connected label equalling the
    /// node name.
    /// </summary>
    public bool IsCurrentConnection(string nodeId, string nodeName, string transport) =>
        _vpn.Status == VpnStatus.Connected
        && !_vpn.IsExclusiveSession
        && string.Equals(_vpn.ActiveTransport, transport, StringComparison.Ordinal)
        && (string.Equals(SessionStore.Shared.RecentNodeId, nodeId, StringComparison.Ordinal)
            || string.Equals(_vpn.ConnectedNodeLabel, nodeName, StringComparison.Ordinal));

    // ------------------------------------------------------------------

    async Task<ConnectionTestTargets?> LoadTargetsAsync(string token, CancellationToken ct)
    {
        try
        {
            // A fresh client key per request: its public half goes to the server, whose envelope
            // is decrypted with it before the key is disposed.
            using var key = ConnectionTestCrypto.CreateClientKey();
            var envelope = await ApiClient.Shared.FetchConnectionTestTargetsAsync(
                ConnectionTestCrypto.PublicKeyBase64(key), token, ct);
            return ConnectionTestTargets.Parse(ConnectionTestCrypto.Decrypt(key, envelope));
        }
        catch (ApiException ex) when (ex.StatusCode == 429)
        {
            // HTTP 429 maps to the rate-limit error key; other failures get the generic one below.
            Fail("best_too_many");
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation from our own token propagates; any other cancellation falls to the
            // generic failure.
            throw;
        }
        catch
        {
            Fail("best_failed");
            return null;
        }
    }

    static List<ScanRow> BuildRows(ConnectionTestTargets targets)
    {
        var rows = new List<ScanRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var nodeIndex = 0; nodeIndex < targets.Nodes.Count; nodeIndex++)
        {
            var node = targets.Nodes[nodeIndex];
            // Nodes without an id yield no rows.
            if (string.IsNullOrWhiteSpace(node.NodeId)) continue;

            for (var methodIndex = 0; methodIndex < node.Methods.Count; methodIndex++)
            {
                var method = node.Methods[methodIndex];
                // A method without its own host falls back to the node address.
                var host = string.IsNullOrWhiteSpace(method.Host) ? node.Address : method.Host;
                // Methods lacking a transport or host, or with a port outside 1–65535, produce no
                // row.
                if (string.IsNullOrWhiteSpace(method.Transport) || string.IsNullOrWhiteSpace(host) ||
                    method.Port is <= 0 or > 65535) continue;
                // Only the first method per node and transport is kept; two "tcp" methods on node
                // "a" give one row.
                if (!seen.Add($"{node.NodeId}|{method.Transport}")) continue;

                // Order is nodeIndex*100+methodIndex, e.g. node 2, method 3 gives 203, keeping
                // server order while a node has under 100 methods. The name falls back to city,
                // then country code, then a dash.
                rows.Add(new ScanRow
                {
                    NodeId    = node.NodeId,
                    NodeName  = string.IsNullOrWhiteSpace(node.Name) ? (node.City ?? node.CountryCode ?? "—") : node.Name,
                    CountryCode = node.CountryCode ?? "",
                    City      = node.City,
                    Transport = method.Transport,
                    Order     = nodeIndex * 100 + methodIndex,
                    Host      = host.Trim(),
                    Port      = method.Port,
                    Tls       = method.Tls,
                    Sni       = string.IsNullOrWhiteSpace(method.Sni) ? null : method.Sni,
                });
            }
        }
        return rows;
    }

    /// Probes all candidates with bounded concurrency through the underlying interface.
    /// Returns true if any probe LEAKED into an active tunnel.
    async Task<bool> MeasureAllAsync(PhysicalInterface via, CancellationToken ct)
    {
        // One DNS cache shared by all probes in this run.
        var dns  = new DnsCache();
        using var gate = new SemaphoreSlim(Concurrency);
        bool leaked = false;

        async Task ProbeOneAsync(string key)
        {
            // Waiting honors the token, so cancellation stops queued probes before they take a
            // slot.
            await gate.WaitAsync(ct);
            try
            {
                // Looked up by key because _rows may be replaced while waiting; a vanished row is
                // skipped.
                var i = _rows.FindIndex(r => r.Key == key);
                if (i < 0) return;
                var r = _rows[i];
                var outcome = await ConnectionProber.ProbeAsync(r.Host, r.Port, r.Tls, r.Sni, via, dns, ct);
                // One probe through the tunnel is enough to make the whole call return true.
                leaked |= outcome.ThroughTunnel;
                // Found again after the await, since the list may have changed during the probe.
                var j = _rows.FindIndex(x => x.Key == key);
                if (j >= 0) _rows[j] = _rows[j] with { Status = outcome.Status, TcpMs = outcome.TcpMs, TlsMs = outcome.TlsMs };

                // Counts finished probes, including ones whose row disappeared mid-probe.
                Done++;
                Changed?.Invoke(this, EventArgs.Empty);
            }
            finally { gate.Release(); }
        }

        // Keys are copied first so enumeration does not walk _rows while probes replace its
        // elements.
        await Task.WhenAll(_rows.Select(r => r.Key).ToList().Select(ProbeOneAsync));
        return leaked;
    }

    /// <summary>
    /// Allowed only in a settled VPN state, with no reconnect running and no trial cooldown left.
    /// </summary>
    bool CanRunSpeedStep() => _vpn.Status is VpnStatus.Disconnected or VpnStatus.Connected or VpnStatus.MethodUnavailable
                              && !_vpn.IsReconnecting
                              && SessionStore.Shared.TrialCooldownRemaining <= 0;

    async Task SpeedTestAllAsync(List<ScanRow> candidates, string token, CancellationToken ct)
    {
        SetPhase(ScanPhase.SpeedTesting);
        // Set before the first candidate, since each step tears down the user's current tunnel.
        VpnInterrupted = true;
        SpeedTotal     = candidates.Count;

        // Device list fetched lazily once; reused across candidates.
        List<VpnConfig>? configs = null;

        for (var i = 0; i < candidates.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // A changed access token ends the run as a cancellation.
            if (!string.Equals(SessionStore.Shared.AccessToken, token, StringComparison.Ordinal))
                throw new OperationCanceledException(ct);

            var candidate = candidates[i];
            SpeedIndex = i + 1;
            SpeedRow   = candidate;
            Update(candidate.Key, r => r with { Speed = SpeedState.Testing });

            (SpeedState State, double? Ping, double? Down, double? Up) result;
            try
            {
                // Configs are fetched for the first candidate only; a list refreshed by
                // ResolveConfigAsync is reused for later ones.
                configs ??= await ApiClient.Shared.FetchConfigsAsync(token, ct);
                var (cfgId, updated) = await ResolveConfigAsync(candidate.NodeId, configs, token, ct);
                configs = updated;

                // No usable config for the node marks the step failed without connecting.
                result = cfgId == null
                    ? (SpeedState.Failed, null, null, null)
                    : await SpeedTestOneAsync(candidate, cfgId, token, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch                                                                 { result = (SpeedState.Failed, null, null, null); }

            // Writes the outcome back by key, which also refreshes SpeedRow and raises Changed.
            Update(candidate.Key, r => r with
            {
                Speed       = result.State,
                TunnelPingMs = result.Ping,
                DownMbps     = result.Down,
                UpMbps       = result.Up,
            });
        }

        // Tear the last scanner tunnel down after the final result.
        await TakeTunnelDownAsync();
    }

    /// Reuses a device config for the node or creates one when the subscription is active.
    static async Task<(string? ConfigId, List<VpnConfig>? Configs)> ResolveConfigAsync(
        string nodeId, List<VpnConfig> configs, string token, CancellationToken ct)
    {
        // An active config for the node is reused with no server calls.
        var existing = configs.FirstOrDefault(c => c.NodeId == nodeId && c.IsActive);
        if (existing != null) return (existing.Id, configs);
        // A non-null registration result ends resolution without a config.
        if (await SessionStore.Shared.EnsureDeviceRegisteredAsync() != null) return (null, configs);

        var status = await ApiClient.Shared.FetchSubscriptionStatusAsync(token, ct);
        if (!status.IsActive) return (null, configs);

        await ApiClient.Shared.CreateVpnConfigAsync(nodeId, status.Id, "My Device", token, ct);
        // Re-fetched because the new config's id is read from the list, not from the create call.
        configs = await ApiClient.Shared.FetchConfigsAsync(token, ct);
        return (configs.FirstOrDefault(c => c.NodeId == nodeId && c.IsActive)?.Id, configs);
    }

    /// Takes any tunnel down, connects exclusively to the candidate, then measures
    /// ping/download/upload through that tunnel.
    async Task<(SpeedState State, double? Ping, double? Down, double? Up)> SpeedTestOneAsync(
        ScanRow candidate, string configId, string token, CancellationToken ct)
    {
        // Clears any existing tunnel, including the previous candidate's, before connecting.
        await TakeTunnelDownAsync();

        var connectTask  = _vpn.ConnectExclusiveAsync(configId, candidate.NodeName, token, candidate.Transport);
        // The delay also completes when ct is cancelled, so cancellation takes the timeout branch.
        var timeoutTask  = Task.Delay(VerifiedTunnelTimeout, ct);
        if (await Task.WhenAny(connectTask, timeoutTask) != connectTask)
        {
            // Timed out or cancelled: disconnect and give the connect call a bounded
            // time to finish.
            await _vpn.DisconnectAsync();
            // Waits at most 45 more seconds for the connect task, then rethrows if cancellation
            // was requested.
            await Task.WhenAny(connectTask, Task.Delay(TimeSpan.FromSeconds(45)));
            ct.ThrowIfCancellationRequested();
            return (SpeedState.Failed, null, null, null);
        }

        await connectTask;
        // Connect finishing is not enough; the manager must report an exclusive connected session.
        if (_vpn.Status != VpnStatus.Connected || !_vpn.IsExclusiveSession)
            return (SpeedState.Failed, null, null, null);

        // Active only while its own scanner tunnel is live; off-tunnel probing would measure
        // the user's own network silently.
        using var engine = new SpeedTestEngine(SpeedTestEngine.Short);
        Uri endpoint;
        try   { endpoint = SpeedTestEngine.ResolveEndpoint(); }
        catch (SpeedTestEngine.NoEndpointException) { return (SpeedState.Failed, null, null, null); }

        double? ping = null, down = null, up = null;
        // A failed measurement leaves its value null unless cancellation caused it.
        try { ping = await engine.MeasurePingAsync(endpoint, ct); } catch when (!ct.IsCancellationRequested) { }
        try { down = await engine.MeasureDownloadAsync(endpoint, ct: ct); } catch when (!ct.IsCancellationRequested) { }
        // Upload runs only after a successful download.
        if (down != null)
            try { up = await engine.MeasureUploadAsync(endpoint, ct: ct); } catch when (!ct.IsCancellationRequested) { }

        ct.ThrowIfCancellationRequested();
        // Download decides the state: without it the step fails but keeps any ping; with it,
        // upload may still be null.
        return down is null ? (SpeedState.Failed, ping, null, null) : (SpeedState.Done, ping, down, up);
    }

    /// Stops an in-flight reconnect first: its superseding Connect would resurrect the
    /// very tunnel this call tears down.
    async Task TakeTunnelDownAsync()
    {
        if (_vpn.IsReconnecting) _vpn.StopReconnecting();
        if (!_vpn.HasTunnel) return;
        await _vpn.DisconnectAsync();
        // Polls up to 50 times at 100 ms, about five seconds, then returns even if the tunnel
        // remains.
        for (var i = 0; i < 50 && _vpn.HasTunnel; i++) await Task.Delay(100);
    }

    // ---- state helpers ----

    void Update(string key, Func<ScanRow, ScanRow> change)
    {
        var i = _rows.FindIndex(r => r.Key == key);
        if (i < 0) return;
        _rows[i] = change(_rows[i]);
        // Keeps SpeedRow on the current row value, since rows are replaced rather than mutated.
        if (SpeedRow?.Key == key) SpeedRow = _rows[i];
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void SetPhase(ScanPhase phase)
    {
        Phase = phase;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    void Fail(string errorKey)
    {
        ErrorKey = errorKey;
        // Clears rows so a failure shows no partial results.
        _rows    = [];
        SetPhase(ScanPhase.Failed);
    }

    void RememberBest()
    {
        // Only a best row with a TCP time is remembered; otherwise LastResult is left unchanged.
        if (Best is not { TcpMs: double tcp } b) return;
        LastResult = new LastScanResult
        {
            NodeId = b.NodeId, NodeName = b.NodeName, CountryCode = b.CountryCode,
            Transport = b.Transport, TcpMs = tcp, DownMbps = b.DownMbps, At = DateTimeOffset.UtcNow,
        };
        // Storage errors are swallowed; the in-memory LastResult is still set.
        try { Settings.SetString(LastResultKey, JsonSerializer.Serialize(LastResult)); } catch { }
    }

    static LastScanResult? LoadLastResult()
    {
        try
        {
            var raw = Settings.GetString(LastResultKey);
            // A missing or empty setting gives null; parse errors are caught below and also give
            // null.
            return raw is { Length: > 0 } ? JsonSerializer.Deserialize<LastScanResult>(raw) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Mutable struct passed by ref so HoldKillSwitchIfConnected can set Holding in the caller's
    /// copy.
    /// </summary>
    private struct SessionHold
    {
        public bool Holding;
        public VpnManager.SessionSnapshot Snapshot;
    }
}
