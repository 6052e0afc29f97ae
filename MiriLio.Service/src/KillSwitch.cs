using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Linq;

namespace MiriLio.Service;

/// <summary>
/// What the kill switch is doing, fed back to the app and shown in the UI.
/// </summary>
internal sealed record KillSwitchStatus(bool Armed, bool AllowLan, bool Active, string? Error);

/// <summary>
/// Blocks internet while armed, exempting our own applications and the tunnel adapter, which is
/// matched by its LUID.
/// </summary>
internal sealed class KillSwitch
{
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(30);

    // The adapter can take a moment to show up among the reported interfaces after the tunnel
    // comes up, so the lookup is retried before giving up on it.
    private const int TunnelLookupAttempts = 12;
    private static readonly TimeSpan TunnelLookupInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// How long an armed kill switch outlives a silent caller while the tunnel is down.
    /// </summary>
    internal static readonly TimeSpan OrphanTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan OrphanCheckInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Every field below is read and written only under this lock; the orphan timer, tunnel
    /// callbacks and Configure all race otherwise.
    /// </summary>
    private readonly object _gate = new();
    private readonly IReadOnlyList<string> _trustedApps;
    private readonly string? _dnsResolverApp;
    private bool _armed;
    private bool _allowLan = true;
    /// <summary>
    /// Null with _tunnelUnidentified false means the tunnel is down; null with it true means up but
    /// its adapter was not found.
    /// </summary>
    private ulong? _tunnelLuid;
    private bool _tunnelUnidentified;
    /// <summary>
    /// Bumped on every tunnel up and down, so a slow adapter lookup can tell it was overtaken and
    /// drop its result.
    /// </summary>
    private int _tunnelGeneration;
    /// <summary>
    /// Null means the installed filter set is unknown and the next apply always runs; an empty
    /// string means none of our filters are installed.
    /// </summary>
    private string? _appliedSignature;
    private string? _failedSignature;
    private DateTimeOffset _failedAt;
    private bool _active;
    private string? _error;
    private DateTimeOffset _lastArmAssert;
    private Timer? _orphanTimer;

    public KillSwitch()
        : this(FindTrustedApps(), FindDnsResolver())
    {
        // Only the public constructor starts the timer, so the internal one leaves orphan checks
        // to explicit ReleaseIfOrphaned calls.
        _orphanTimer = new Timer(_ => ReleaseIfOrphaned(DateTimeOffset.UtcNow),
            null, OrphanCheckInterval, OrphanCheckInterval);
    }

    internal KillSwitch(IReadOnlyList<string> trustedApps, string? dnsResolverApp)
    {
        _trustedApps = trustedApps;
        _dnsResolverApp = dnsResolverApp;
    }

    /// <summary>
    /// Releases the kill switch when nobody has asserted it within the timeout while the
    /// tunnel is down.
    /// </summary>
    /// <remarks>
    /// A caller that died with the block in place would otherwise strand the machine
    /// offline, with the service still running. Returns whether it acted.
    /// </remarks>
    internal bool ReleaseIfOrphaned(DateTimeOffset now)
    {
        try
        {
            lock (_gate)
            {
                // Only a held block can be orphaned: a tunnel that is up, or up but unidentified,
                // keeps the block in place.
                if (!_armed || _tunnelLuid is not null || _tunnelUnidentified)
                    return false;
                // With a 60 s timeout and a 10 s tick, release lands 60 to 70 s after the last
                // assertion.
                if (now - _lastArmAssert < OrphanTimeout)
                    return false;

                ServiceLog.Write(
                    $"kill switch: no word from the app for {(int)(now - _lastArmAssert).TotalSeconds} s "
                    + "while the tunnel is down — releasing, nothing is left to reconnect");
                _armed = false;
                ApplyLocked();
                return true;
            }
        }
        catch (Exception ex)
        {
            // A throw out of a timer callback is the process dying, and the block with it;
            // the normal release paths always remain.
            ServiceLog.Write("kill switch: orphan check failed — " + ex.Message);
            return false;
        }
    }

    public KillSwitchStatus Status
    {
        get
        {
            lock (_gate)
                return new KillSwitchStatus(_armed, _allowLan, _active, _error);
        }
    }

    /// <summary>Removes anything a previous run of the service left installed.</summary>
    /// <remarks>
    /// A crash while armed would otherwise leave a block behind that nothing owns.
    /// </remarks>
    public void RemoveStale()
    {
        lock (_gate)
        {
            // Logged here because this runs once at start, after the trusted list and resolver are
            // settled.
            ServiceLog.Write($"kill switch: trusting {string.Join(", ", _trustedApps.Select(Path.GetFileName))}; "
                + $"DNS while down from {(_dnsResolverApp is null ? "any program" : Path.GetFileName(_dnsResolverApp))}");

            try
            {
                // Counted before Apply, which removes the filters being counted.
                var found = Wfp.CountOurFilters();
                // Apply's first step is removing our filters; an empty set removes them and does
                // nothing else.
                Wfp.Apply(Array.Empty<WfpFilter>());
                _appliedSignature = "";
                ServiceLog.Write(found == 0 ? "kill switch: no filters left from a previous run"
                    : $"kill switch: removed {found} filter(s) left by a previous run");
            }
            catch (Exception ex)
            {
                // Null forces the next ApplyLocked to reapply, even with an empty plan, instead of
                // assuming nothing is left.
                _appliedSignature = null;
                ServiceLog.Write("kill switch: stale cleanup failed — " + ex.Message);
            }
        }
    }

    public KillSwitchStatus Configure(bool armed, bool allowLan)
    {
        lock (_gate)
        {
            // Renewal for an unchanged setting is not news; logging each assertion would bury
            // the lines that matter.
            if (armed != _armed || (armed && allowLan != _allowLan))
                ServiceLog.Write(armed ? $"kill switch: armed (local network {(allowLan ? "allowed" : "blocked")})"
                    : "kill switch: released");

            _armed = armed;
            _allowLan = allowLan;
            if (armed)
                _lastArmAssert = DateTimeOffset.UtcNow;
            ApplyLocked();
            // Status takes _gate again; the lock is re-entrant, so this does not deadlock.
            return Status;
        }
    }

    /// <summary>Called once the tunnel adapter is up; our own traffic is exempted from then on.</summary>
    public async Task OnTunnelUpAsync(Func<bool> stillUp)
    {
        int generation;
        // The lookup below waits without the lock, so the generation is the only way to tell
        // afterwards whether it is still current.
        lock (_gate)
            generation = ++_tunnelGeneration;

        ulong? luid = null;
        for (var attempt = 0; attempt < TunnelLookupAttempts && luid is null; attempt++)
        {
            if (attempt > 0)
                await Task.Delay(TunnelLookupInterval).ConfigureAwait(false);
            luid = FindTunnelLuid();
        }

        lock (_gate)
        {
            // The tunnel went away while the adapter was being found; whatever happens next
            // belongs to the caller that tore it down.
            if (generation != _tunnelGeneration || !stillUp())
                return;

            _tunnelLuid = luid;
            // Up but not found means "could not be identified", which is not "not there".
            _tunnelUnidentified = luid is null;
            if (_tunnelUnidentified && _armed)
                ServiceLog.Write("kill switch: tunnel adapter not found — releasing the block so the working tunnel is not black-holed");
            ApplyLocked();
        }
    }

    public void OnTunnelDown()
    {
        lock (_gate)
        {
            _tunnelGeneration++;
            _tunnelLuid = null;
            _tunnelUnidentified = false;
            ApplyLocked();
        }
    }

    /// <summary>Removes every filter we own. The service stopping releases the block.</summary>
    public void Shutdown()
    {
        // Disposed before taking the lock so no orphan check starts after the final release.
        _orphanTimer?.Dispose();
        _orphanTimer = null;

        lock (_gate)
        {
            _armed = false;
            _tunnelLuid = null;
            _tunnelUnidentified = false;
            ApplyLocked();
        }
    }

    /// <summary>Removes every filter we own from the command line, returning the exit code.</summary>
    public static int ClearFromCommandLine()
    {
        try
        {
            var found = Wfp.CountOurFilters();
            // Apply's first step is removing our filters; an empty set removes them and does
            // nothing else.
            Wfp.Apply(Array.Empty<WfpFilter>());
            Console.WriteLine($"kill switch: removed {found} filter(s)");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("kill switch: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Must be called with _gate held.
    /// </summary>
    private void ApplyLocked()
    {
        string? unblockableReason = _armed && _tunnelUnidentified
            ? "The tunnel adapter could not be identified."
            : null;

        // The whole decision lives in KillSwitchPlanner. What is left here is only the
        // change-detection and the failure bookkeeping around applying it.
        // An unidentified tunnel gets no filters: a block with no tunnel to exempt would
        // black-hole it.
        IReadOnlyList<WfpFilter> plan = unblockableReason is null
            ? KillSwitchPlanner.Plan(
                new KillSwitchState(_armed, _allowLan, _tunnelLuid, _trustedApps, _dnsResolverApp))
            : Array.Empty<WfpFilter>();

        // Re-applying an unchanged policy does nothing.
        var signature = KillSwitchPlanner.Signature(plan);

        // Same policy already installed; only the reported error is refreshed, so an unidentified
        // tunnel shows its reason even when nothing is applied.
        if (signature == _appliedSignature)
        {
            if (plan.Count == 0)
                _error = unblockableReason;
            return;
        }

        // Retried only once the desired policy changes or a backoff elapses.
        if (signature == _failedSignature && DateTimeOffset.UtcNow - _failedAt < RetryAfterFailure)
            return;

        try
        {
            Wfp.Apply(plan);
            _appliedSignature = signature;
            _failedSignature = null;
            // Active only when filters went in; an empty plan means the machine is not blocked.
            _active = plan.Count > 0;
            _error = unblockableReason;
            ServiceLog.Write(plan.Count == 0
                ? "kill switch: off — filters removed"
                : $"kill switch: {plan.Count} filters in place — "
                  + (_tunnelLuid is null ? "tunnel down, internet held" : "tunnel up")
                  + $", local network {(_allowLan ? "allowed" : "blocked")}");
        }
        catch (Exception ex)
        {
            _failedSignature = signature;
            _failedAt = DateTimeOffset.UtcNow;

            // A block that did not go in whole is cleared rather than left half in place.
            ServiceLog.Write($"kill switch: applying {plan.Count} filters failed — {ex.Message}");
            if (plan.Count > 0)
                Clear(ex.Message);
            else
            {
                // Removing failed, so some of our filters may still be in place; calling them
                // cleared would be wrong.
                _appliedSignature = null;
                _active = false;
                _error = ex.Message;
                ServiceLog.Write("kill switch: WARNING — our filters could not be removed; they clear at reboot");
            }
        }
    }

    private void Clear(string reason)
    {
        _active = false;
        _error = reason;
        try
        {
            Wfp.Apply(Array.Empty<WfpFilter>());
            // Empty string records that nothing of ours is installed, so an empty plan next time
            // is a no-op.
            _appliedSignature = "";
            ServiceLog.Write("kill switch: our filters removed — the machine is NOT blocked");
        }
        catch (Exception cleanupEx)
        {
            _appliedSignature = null;
            ServiceLog.Write("kill switch: WARNING — clearing after the failure also failed (" + cleanupEx.Message
                + "); our filters clear at reboot or service stop");
        }
    }

    /// <summary>
    /// Every application involved in our traffic, by the paths WFP will compare — the service
    /// itself, the tunnel engine and the app.
    /// </summary>
    private static IReadOnlyList<string> FindTrustedApps()
    {
        // Entries may repeat or be null; blanks are skipped and duplicates dropped
        // case-insensitively, as Windows paths compare.
        var candidates = new[]
        {
            Environment.ProcessPath,
            TunnelHost.EnginePath,
            Path.Combine(AppContext.BaseDirectory, "MiriLio.exe")
        };

        var found = new List<string>();
        foreach (var candidate in candidates)
        {
            if (string.IsNullOrEmpty(candidate))
                continue;
            var full = Path.GetFullPath(candidate);
            if (found.Contains(full, StringComparer.OrdinalIgnoreCase))
                continue;

            // Trust is a pin on one path; an unresolvable one can never be matched and
            // would turn into a rule that fails to install.
            if (!File.Exists(full) || !Wfp.CanResolveAppId(full))
                ServiceLog.Write($"kill switch: not trusting {Path.GetFileName(full)} — missing or not resolvable");
            else
                found.Add(full);
        }
        return found;
    }

    /// <summary>
    /// The DNS client's host, svchost.exe in the system directory; none for a 32-bit process
    /// on a 64-bit system, whose view of that path is redirected.
    /// </summary>
    private static string? FindDnsResolver()
    {
        // A 32-bit process on 64-bit Windows sees a redirected system directory, so the path would
        // not match the real DNS host.
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            return null;
        var path = Path.Combine(Environment.SystemDirectory, "svchost.exe");
        return File.Exists(path) && Wfp.CanResolveAppId(path) ? path : null;
    }

    /// <summary>The tunnel's adapter LUID, or <c>null</c> — which is NOT the same as "not up".</summary>
    /// <remarks>
    /// Only adapters that are up and hold the tunnel address qualify; one carrying the tunnel
    /// adapter's name wins over the others.
    /// </remarks>
    private static ulong? FindTunnelLuid()
    {
        try
        {
            // Prefer a tunnel-named adapter when more than one is up (ours is named), falling
            // back to any address match.
            ulong? fallback = null;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;

                var properties = nic.GetIPProperties();
                // Only an adapter holding exactly this address counts as the tunnel.
                if (!properties.UnicastAddresses.Any(a => a.Address.ToString() == "172.19.0.1"))
                    continue;

                int index;
                // Adapters without IPv4 yield -1 and are skipped; index 0 is not a valid
                // interface.
                try { index = properties.GetIPv4Properties()?.Index ?? -1; }
                catch (NetworkInformationException) { continue; }
                // A nonzero return from ConvertInterfaceIndexToLuid is a failure, leaving the LUID
                // unusable.
                if (index <= 0 || ConvertInterfaceIndexToLuid((uint)index, out var luid) != 0)
                    continue;

                if (nic.Name.Equals("CyberPort", StringComparison.OrdinalIgnoreCase))
                    return luid;
                // The first address match is kept, so with no named adapter the enumeration order
                // decides.
                fallback ??= luid;
            }
            return fallback;
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            // Null here reads as unidentified; the caller retries and then releases rather than
            // block the tunnel.
            return null;
        }
    }

    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    [DllImport("iphlpapi.dll", ExactSpelling = true)]
    private static extern uint ConvertInterfaceIndexToLuid(uint interfaceIndex, out ulong interfaceLuid);
}
