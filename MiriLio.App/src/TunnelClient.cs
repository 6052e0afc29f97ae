using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MiriLio.App;

/// <summary>Why the live tunnel went away. Code is an HTTP-style status where one is known.</summary>
public sealed record TunnelDisconnectReason(int? Code, string? Message);

/// <summary>
/// The app's end of the tunnel service's pipe "MiriLio.Tunnel": one JSON request per
/// connection, the reply read to the end. A reply with ok:false throws with the service's own
/// error text, and so does a service that cannot be reached.
/// </summary>
public sealed class TunnelClient
{
    private const string PipeName = "MiriLio.Tunnel";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>Every command but start; start waits for the service, which bounds it itself.</summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(2);

    private readonly object _gate = new();
    private CancellationTokenSource? _watch;

    /// <summary>Raised once per watch when the live tunnel goes away; may fire off the UI thread.</summary>
    public event EventHandler<TunnelDisconnectReason>? Disconnected;

    /// <summary>The service's kill switch state, as its "killswitch" reply carries it.</summary>
    public sealed record KillSwitchReply(bool Armed, bool AllowLan, bool Active, string? Error);

    public async Task<bool> IsServiceAvailableAsync()
    {
        try { await SendAsync(new { command = "status" }, ReplyTimeout).ConfigureAwait(false); return true; }
        catch { return false; }
    }

    public Task StartAsync(string uri, string nodeLabel, string transport) =>
        SendAsync(new { command = "start", uri, nodeLabel, transport }, Timeout.InfiniteTimeSpan);

    public Task StopAsync() => SendAsync(new { command = "stop" }, ReplyTimeout);

    public async Task<KillSwitchReply> SetKillSwitchAsync(bool armed, bool allowLan)
    {
        var reply = await SendAsync(new { command = "killswitch", armed, allowLan }, ReplyTimeout).ConfigureAwait(false);
        return new KillSwitchReply(
            reply.TryGetProperty("armed", out var a) && a.ValueKind == JsonValueKind.True,
            reply.TryGetProperty("allowLan", out var l) && l.ValueKind == JsonValueKind.True,
            reply.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.True,
            reply.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null);
    }

    /// <summary>Polls the service's status every 2 s until the tunnel is no longer connected.</summary>
    public void StartWatching()
    {
        var watch = new CancellationTokenSource();
        lock (_gate)
        {
            _watch?.Cancel();
            _watch = watch;
        }
        _ = WatchAsync(watch);
    }

    /// <summary>A poll already in flight raises nothing afterwards.</summary>
    public void StopWatching()
    {
        lock (_gate)
        {
            _watch?.Cancel();
            _watch = null;
        }
    }

    private async Task WatchAsync(CancellationTokenSource watch)
    {
        string message;
        while (true)
        {
            try
            {
                await Task.Delay(WatchInterval, watch.Token).ConfigureAwait(false);
                var reply = await SendAsync(new { command = "status" }, ReplyTimeout).ConfigureAwait(false);
                if (reply.TryGetProperty("state", out var s) && s.GetString() == "connected") continue;
                message = Loc.T("The connection to the server was lost.");
            }
            catch (OperationCanceledException) when (watch.IsCancellationRequested) { return; }
            catch (Exception x) { message = x.Message; }

            lock (_gate)
            {
                if (_watch != watch) return;
                _watch = null;
            }
            Disconnected?.Invoke(this, new TunnelDisconnectReason(null, message));
            return;
        }
    }

    private static async Task<JsonElement> SendAsync(object request, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, cts.Token).ConfigureAwait(false);
        }
        catch (Exception x) when (x is TimeoutException or IOException)
        {
            throw new IOException(Loc.T("The MiriLio tunnel service is not running."), x);
        }
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(request), cts.Token).ConfigureAwait(false);
        await pipe.FlushAsync(cts.Token).ConfigureAwait(false);

        using var buffer = new MemoryStream();
        await pipe.CopyToAsync(buffer, cts.Token).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(buffer.ToArray());
        var reply = doc.RootElement.Clone();
        if (!reply.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException(
                reply.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString() : Loc.T("The tunnel service refused the request."));
        return reply;
    }
}
