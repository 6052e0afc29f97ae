using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace MiriLio.Service;

/// <summary>
/// Named-pipe IPC between the unprivileged GUI and this service. Protocol: one JSON request per
/// connection, one JSON response.
///
/// ACL: interactive users (GUI) RW, SYSTEM/Administrators full — anyone already local and
/// elevated could reach this service through other means anyway.
/// </summary>
public sealed class PipeServer : IAsyncDisposable
{
    public const string PipeName = "MiriLio.Tunnel";
    private const int MaxRequestBytes = 64 * 1024;
    /// <summary>How many clients may be served at once. A client connecting beyond that is
    /// dropped.</summary>
    private const int MaxConcurrentClients = 8;
    /// <summary>How long a connected client may take to send its request.</summary>
    private static readonly TimeSpan RequestReadTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Bounds the time to write a reply and the time for the client to read it, so a
    /// client that stalls cannot hold its pipe instance indefinitely.</summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Number of pipe instances currently open, the listening one included.</summary>
    private int _openInstances;

    private readonly TunnelHost _tunnel;
    private readonly KillSwitch _killSwitch;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _clientSlots = new(MaxConcurrentClients, MaxConcurrentClients);
    private Task? _loop;
    private readonly SemaphoreSlim _commandLock = new(1, 1);

    internal PipeServer(TunnelHost tunnel, KillSwitch killSwitch)
    {
        _tunnel = tunnel;
        _killSwitch = killSwitch;
    }

    public void Start() => _loop = Task.Run(() => AcceptLoopAsync(_cts.Token));

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        NamedPipeServerStream? listening = null;
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A listening instance survives only a cancelled or failed wait; after a
                // connection it is handed off and a fresh one is made on the next pass.
                listening ??= CreateServer();
                await listening.WaitForConnectionAsync(ct).ConfigureAwait(false);
                failures = 0;
                // Ownership moves to the client path here, so clearing listening keeps the catch
                // and the final cleanup from releasing an instance that ServeAsync now owns.
                var server = listening;
                listening = null;

                // Bound how many clients are in flight, otherwise a local user could spawn any
                // number of tasks by opening connections and sitting on them.
                if (!_clientSlots.Wait(0))
                {
                    ServiceLog.Write("pipe: too many concurrent clients — dropping one");
                    // Release also lowers _openInstances, which must track every disposed instance
                    // or FirstPipeInstance would never be requested again.
                    Release(server);
                    continue;
                }
                _ = ServeAsync(server, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                ServiceLog.Write("pipe: " + e.Message);
                if (listening != null) { Release(listening); listening = null; }
                // This loop has nothing else to do, so a persistent failure (pipe security
                // rejected, I/O error) must not turn it into a hot spin. Start the delay at
                // 500 ms and back off to 30 s; a success resets it.
                failures++;
                // With failures = 1, 2, 3 the delay is 500, 1000, 2000 ms; the shift is capped at
                // 6 (32 s), so from the seventh failure on it sits at the 30 000 ms ceiling.
                var delay = Math.Min(500 << Math.Min(failures - 1, 6), 30_000);
                try { await Task.Delay(delay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        if (listening != null) Release(listening);
    }

    private NamedPipeServerStream CreateServer()
    {
        var security = new PipeSecurity();
        // Control the tunnel, and nothing of the machine: no pipe DACL we set may grant
        // FullControl to a non-elevated user.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));

        // When running as SYSTEM, make LocalSystem the pipe's owner.
        using (var me = WindowsIdentity.GetCurrent())
        {
            if (me.IsSystem)
                security.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        }

        // Every simultaneous client needs a pipe instance of its own on top of the one listening.
        // FirstPipeInstance claims the name only while no instance of ours is open yet.
        var server = NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous
                | (Volatile.Read(ref _openInstances) == 0 ? PipeOptions.FirstPipeInstance : PipeOptions.None),
            inBufferSize: 8192,
            outBufferSize: 8192,
            pipeSecurity: security);
        // Counted only after Create succeeds; a thrown Create leaves the count unchanged, matching
        // Release, which is called only for instances that exist.
        Interlocked.Increment(ref _openInstances);
        return server;
    }

    private void Release(NamedPipeServerStream server)
    {
        // Dispose errors are swallowed so the count is always decremented.
        try { server.Dispose(); } catch { }
        Interlocked.Decrement(ref _openInstances);
    }

    private async Task ServeAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            await HandleClientAsync(server, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception e) { ServiceLog.Write("pipe client: " + e.Message); }
        finally
        {
            // Runs for every exit path, including timeouts and bad requests, so each accepted
            // client returns exactly one slot and one instance.
            Release(server);
            _clientSlots.Release();
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        // The request read is cut off after RequestReadTimeout; the reply write after ReplyTimeout.
        string? request;
        using (var readBudget = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            readBudget.CancelAfter(RequestReadTimeout);
            try
            {
                request = await ReadRequestAsync(server, readBudget.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                ServiceLog.Write("pipe: client sent no request in time — dropped");
                return;
            }
        }
        // Null means the peer closed without sending a byte; nothing is dispatched or written.
        if (request == null) return;

        // Dispatch runs without a deadline of its own; only shutdown cancels a slow start or stop.
        var response = await DispatchAsync(request, server, ct).ConfigureAwait(false);

        using var replyBudget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        replyBudget.CancelAfter(ReplyTimeout);
        await server.WriteAsync(Encoding.UTF8.GetBytes(response), replyBudget.Token).ConfigureAwait(false);
        await server.FlushAsync(replyBudget.Token).ConfigureAwait(false);

        // FlushAsync only confirms the bytes reached the pipe. WaitForPipeDrain blocks until the
        // client has actually taken them, which keeps the subsequent Disconnect from truncating
        // the reply. If the client stalls, give it one more ReplyTimeout and then drop it rather
        // than holding this instance in an unbounded wait.
        var drain = Task.Run(server.WaitForPipeDrain);
        // The delay follows ct, so on shutdown this returns early and the client is disconnected.
        var done  = await Task.WhenAny(drain, Task.Delay(ReplyTimeout, ct)).ConfigureAwait(false);
        if (done != drain)
        {
            ServiceLog.Write("pipe: client did not read its reply — disconnecting it");
            try { server.Disconnect(); } catch { /* already disconnected or pipe broken */ }
        }

        // Observe any fault on the drain task so a broken pipe doesn't log "unobserved exception".
        _ = drain.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Reads one complete request. Bytes arrive in arbitrary chunks, so keep reading until the
    /// buffered bytes are syntactically complete JSON or the peer closes.
    /// </summary>
    private static async Task<string?> ReadRequestAsync(NamedPipeServerStream server, CancellationToken ct)
    {
        var chunk = new byte[8192];
        using var buffer = new MemoryStream();
        do
        {
            var n = await server.ReadAsync(chunk, ct).ConfigureAwait(false);
            // A peer that closes mid-message still yields its partial bytes; DispatchAsync then
            // rejects them as invalid JSON.
            if (n <= 0) return buffer.Length == 0 ? null : Encoding.UTF8.GetString(buffer.ToArray());
            buffer.Write(chunk, 0, n);
            // Checked after each chunk, so the buffer can exceed the limit by up to one chunk
            // before the request is refused.
            if (buffer.Length > MaxRequestBytes) throw new InvalidDataException("request too large");
        }
        while (!IsCompleteJson(buffer.GetBuffer().AsMemory(0, (int)buffer.Length)));
        return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static bool IsCompleteJson(ReadOnlyMemory<byte> bytes)
    {
        // Also returns false for invalid UTF-8 or malformed input, not only truncated input, so a
        // bad request keeps reading until EOF, the size cap or the read timeout.
        try { using var _ = JsonDocument.Parse(bytes); return true; }
        catch (JsonException) { return false; }
    }

    private async Task<string> DispatchAsync(string request, NamedPipeServerStream server, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(request);
            var root = doc.RootElement;
            var command = root.TryGetProperty("command", out var c) ? c.GetString() : null;

            // Commands that change the tunnel or the kill switch need the caller's session to be
            // able to drive the tunnel (see CallerMayControlTunnel).
            if ((command is "start" or "stop" or "killswitch") && !CallerMayControlTunnel(server, out var refusal))
            {
                ServiceLog.Write((command == "killswitch" ? "kill switch" : command) + " refused: " + refusal);
                return Error("Another Windows user is signed in at this computer. Only the person "
                           + "using it can connect or disconnect MiriLio.");
            }
            switch (command)
            {
                case "start":
                    var uri = root.GetProperty("uri").GetString() ?? throw new ArgumentException("missing uri");
                    var label = root.TryGetProperty("nodeLabel", out var l) ? l.GetString() ?? "" : "";
                    var transport = root.TryGetProperty("transport", out var t) ? t.GetString() ?? "" : "";
                    ServiceLog.Write("start: " + label + " via " + transport);
                    // Start and stop are serialised against each other; killswitch and status do
                    // not take this lock.
                    await _commandLock.WaitAsync(ct).ConfigureAwait(false);
                    try { await _tunnel.StartAsync(uri, label, transport, ct).ConfigureAwait(false); }
                    finally { _commandLock.Release(); }
                    return Ok();

                case "stop":
                    ServiceLog.Write("stop requested");
                    await _commandLock.WaitAsync(ct).ConfigureAwait(false);
                    try { await _tunnel.StopAsync(ct).ConfigureAwait(false); }
                    finally { _commandLock.Release(); }
                    return Ok();

                case "killswitch":
                {
                    // Only a literal JSON true arms; a missing, string or numeric value disarms.
                    var armed    = root.TryGetProperty("armed", out var a) && a.ValueKind == JsonValueKind.True;
                    // Defaults to true: only a literal JSON false turns LAN access off.
                    var allowLan = !root.TryGetProperty("allowLan", out var lan) || lan.ValueKind != JsonValueKind.False;
                    var status   = _killSwitch.Configure(armed, allowLan);
                    return JsonSerializer.Serialize(new
                    {
                        ok        = true,
                        armed     = status.Armed,
                        allowLan  = status.AllowLan,
                        active    = status.Active,
                        error     = status.Error,
                    });
                }

                case "status":
                    var killSwitchStatus = _killSwitch.Status;
                    var state = _tunnel.State switch
                    {
                        TunnelState.Starting => "connecting",
                        TunnelState.Running => "connected",
                        TunnelState.Stopping => "disconnecting",
                        _ => "disconnected",
                    };
                    return JsonSerializer.Serialize(new
                    {
                        ok = true,
                        state,
                        nodeLabel = _tunnel.NodeLabel,
                        transport = _tunnel.Transport,
                        killSwitchArmed = killSwitchStatus.Armed,
                        killSwitchActive = killSwitchStatus.Active,
                        killSwitchError = killSwitchStatus.Error,
                    });

                default:
                    return Error($"Unknown command '{command}'.");
            }
        }
        catch (Exception e)
        {
            ServiceLog.Write("command failed: " + e.Message);
            // The exception text goes back to the client as the error message.
            return Error(e.Message);
        }
    }

    /// <summary>
    /// Whether the caller may control the tunnel: the client sits in the active console session
    /// or in another active session, or it runs elevated / as SYSTEM. If the client's session
    /// cannot be determined, only an elevated / SYSTEM caller is allowed; if the check itself
    /// fails, the caller is refused.
    /// </summary>
    private static bool CallerMayControlTunnel(NamedPipeServerStream server, out string refusal)
    {
        refusal = "";
        try
        {
            if (!GetNamedPipeClientSessionId(server.SafePipeHandle, out var session))
            {
                // Read at once, before ClientIsPrivileged makes further calls that could overwrite
                // the last error.
                var lookupError = Marshal.GetLastWin32Error();
                if (ClientIsPrivileged(server)) return true;
                refusal = $"client session lookup failed ({lookupError}) and the client is not elevated";
                return false;
            }
            // The console session is accepted even if its connect state is not active.
            if (session == WTSGetActiveConsoleSessionId()) return true;
            if (IsSessionActive(session)) return true;
            // Reached for sessions that are neither the console nor active, such as disconnected
            // ones.
            if (ClientIsPrivileged(server)) return true;

            refusal = $"client is in session {session}, which is neither the console nor an active session";
            return false;
        }
        catch (Exception e)
        {
            refusal = "caller check failed (" + e.Message + ")";
            return false;
        }
    }

    /// <summary>True when the caller is SYSTEM or sits in the Administrators role.</summary>
    private static bool ClientIsPrivileged(NamedPipeServerStream server)
    {
        var privileged = false;
        try
        {
            // Impersonates the client for the duration of the callback, so GetCurrent reads the
            // client's token, not the service's.
            server.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                using var who = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
                // IsInRole looks at the token as given; a non-elevated admin's filtered token does
                // not count here.
                privileged = who.IsSystem || new WindowsPrincipal(who).IsInRole(WindowsBuiltInRole.Administrator);
            }));
        }
        catch { privileged = false; }   // no token to inspect means the check could not be met
        return privileged;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(SafePipeHandle pipe, out uint clientSessionId);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint server, uint sessionId, int infoClass, out nint buffer, out uint bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    /// <summary>
    /// Whether the session's connect state is active. Anything unexpected reports false.
    /// </summary>
    private static bool IsSessionActive(uint session)
    {
        const int WtsConnectState = 8;
        const int WtsActive = 0;

        if (!WTSQuerySessionInformation(nint.Zero, session, WtsConnectState, out var buffer, out var bytes))
            return false;
        // The size check keeps ReadInt32 from reading past a short buffer; the buffer is freed
        // whether or not the check passes.
        try { return bytes >= sizeof(int) && Marshal.ReadInt32(buffer) == WtsActive; }
        finally { WTSFreeMemory(buffer); }
    }

    private static string Ok() => JsonSerializer.Serialize(new { ok = true });
    private static string Error(string message) => JsonSerializer.Serialize(new { ok = false, error = message });

    public async ValueTask DisposeAsync()
    {
        // Cancelling stops the accept loop; clients still being served see the same token, but
        // DisposeAsync does not wait for them.
        _cts.Cancel();
        if (_loop is { } loop)
        {
            try { await loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }
}
