/*
 * Tests TunnelClient and KillSwitchSync against FakeService, which listens on the service's named
 * pipe and answers each connection with a reply from a swappable delegate. FakeService records
 * every request, so tests can check both what the client sent and how it read the answer. Each
 * test disposes its service, which stops the accept loop and waits for replies still in flight.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using MiriLio.App;
using MiriLio.App.Api;

namespace MiriLio.Tests;

/// <summary>Answers on the service's pipe the way PipeServer does: one JSON request per
/// connection, one reply, then the connection closes.</summary>
internal sealed class FakeService : IAsyncDisposable
{
    /// <summary>
    /// Cancelled by DisposeAsync to end the accept loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    /// <summary>
    /// Holds requests in arrival order, cloned so they outlive their JsonDocument.
    /// </summary>
    public ConcurrentQueue<JsonElement> Requests { get; } = new();
    /// <summary>By default a start is refused, so no tunnel ever comes up and nothing runs the
    /// app's traffic check, which would leave this machine.</summary>
    public Func<JsonElement, Task<object>> Reply { get; set; } = r => Answer(r.GetProperty("command").GetString() == "start"
        ? new { ok = false, error = "no engine in this test" }
        : new { ok = true, state = "connected" });

    public static Task<object> Answer(object reply) => Task.FromResult(reply);

    public FakeService() => _loop = Task.Run(ServeAsync);

    public IEnumerable<string> Commands => Requests.Select(r => r.GetProperty("command").GetString()!);

    private async Task ServeAsync()
    {
        var serving = new List<Task>();
        // A new server instance is made per connection and answered on its own task, so a slow
        // reply does not hold up the next accept.
        while (!_stop.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream("MiriLio.Tunnel", PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // On cancellation the pipe no client reached is disposed, the loop ends, and every
            // pending answer is awaited.
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); break; }
            serving.Add(Task.Run(() => AnswerAsync(pipe)));
        }
        await Task.WhenAll(serving);
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        await using var _ = pipe;
        try
        {
            var buf = new byte[65536];
            var read = 0;
            JsonElement request;
            // A partial document throws JsonException and the loop reads more, so a request split
            // across reads is still whole when parsed.
            while (true)
            {
                read += await pipe.ReadAsync(buf.AsMemory(read));
                try { request = JsonDocument.Parse(buf.AsMemory(0, read)).RootElement.Clone(); break; }
                catch (JsonException) { }
            }
            Requests.Enqueue(request);
            // Reply is read per request, so a test may swap it while the service runs.
            await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(await Reply(request)));
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Returns only after every answer in flight is done, so no pipe instance outlives the test.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
    }
}

[Collection("AppState")]
public class TunnelClientTests
{
    [Fact]
    public async Task KillSwitchReplyIsReadAndARefusalThrowsTheServicesText()
    {
        // killswitch gets a full reply, while every other command is refused with a message.
        await using var service = new FakeService
        {
            Reply = r => FakeService.Answer(r.GetProperty("command").GetString() == "killswitch"
                ? new { ok = true, armed = true, allowLan = false, active = false, error = "no filters" }
                : new { ok = false, error = "Another Windows user is signed in at this computer." }),
        };
        var client = new TunnelClient();

        // The reply's flags and error come back as a KillSwitchReply record.
        var reply = await client.SetKillSwitchAsync(true, false);
        Assert.Equal(new TunnelClient.KillSwitchReply(true, false, false, "no filters"), reply);
        // A refused start throws with the service's own error text, and the start request still
        // carried uri, nodeLabel and transport.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => client.StartAsync("vless://x", "Toronto", "reality"));
        Assert.Equal("Another Windows user is signed in at this computer.", refused.Message);
        var start = service.Requests.Single(r => r.GetProperty("command").GetString() == "start");
        Assert.Equal(("vless://x", "Toronto", "reality"),
            (start.GetProperty("uri").GetString(), start.GetProperty("nodeLabel").GetString(), start.GetProperty("transport").GetString()));
    }

    [Fact]
    public async Task AReleaseTheServiceAnswersWithAnotherLanFlagIsNotResentAtOnce()
    {
        // Counts only killswitch requests asking for allowLan false, the ones Want sends here.
        static bool Ours(JsonElement r) => r.GetProperty("command").GetString() == "killswitch" && !r.GetProperty("allowLan").GetBoolean();
        await using var service = new FakeService
        {
            Reply = r => FakeService.Answer(new { ok = true, armed = false, allowLan = true, active = false }),
        };
        var sync = new KillSwitchSync(new TunnelClient());

        sync.Want(false, false, urgent: true);
        await Task.Delay(1000);
        // Want's own wake may let it go twice; after that the re-assert pause holds it.
        Assert.InRange(service.Requests.Count(Ours), 1, 2);

        // Confirmed at last, so the loop rests and sends nothing into later tests.
        service.Reply = r => FakeService.Answer(new { ok = true, armed = false, allowLan = false, active = false });
        // Now confirmed, FlushAsync has up to five seconds to settle.
        await sync.FlushAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task WatchRaisesDisconnectedOnceAndAStoppedWatchRaisesNothing()
    {
        await using var service = new FakeService();
        var client = new TunnelClient();
        var drops = new ConcurrentQueue<TunnelDisconnectReason>();
        client.Disconnected += (_, r) => drops.Enqueue(r);

        // While status says connected, 2.5 seconds of watching raises nothing.
        client.StartWatching();
        await Task.Delay(2500);
        Assert.Empty(drops);
        // Once status says disconnected, five more seconds give exactly one event, with no code
        // and a non-blank message.
        service.Reply = _ => FakeService.Answer(new { ok = true, state = "disconnected" });
        await Task.Delay(2500);
        await Task.Delay(2500);
        var drop = Assert.Single(drops);
        Assert.Null(drop.Code);
        Assert.False(string.IsNullOrWhiteSpace(drop.Message));

        // Stopping at once after starting must cancel that watch, so no second event arrives.
        client.StartWatching();
        client.StopWatching();
        await Task.Delay(2500);
        Assert.Single(drops);
    }

    [Fact]
    public void ReconnectRulesTellDropsFromRefusals()
    {
        // Drops with no code, 500 and 410 are retried; 402 and 409 are not.
        Assert.True(VpnManager.IsRetryable(new TunnelDisconnectReason(null, null)));
        Assert.True(VpnManager.IsRetryable(new TunnelDisconnectReason(500, "x")));
        Assert.True(VpnManager.IsRetryable(new TunnelDisconnectReason(410, "x")));
        Assert.False(VpnManager.IsRetryable(new TunnelDisconnectReason(402, "x")));
        Assert.False(VpnManager.IsRetryable(new TunnelDisconnectReason(409, "x")));

        // 403 is a refusal on status alone; a 404 counts only with config_not_found, and a 500
        // with a code does not.
        Assert.True(VpnManager.IsRefusal(new ApiException("x", 403)));
        Assert.True(VpnManager.IsRefusal(new ApiException("x", 404, "config_not_found")));
        Assert.False(VpnManager.IsRefusal(new ApiException("x", 404)));
        Assert.False(VpnManager.IsRefusal(new ApiException("x", 500, "oops")));
    }
}
