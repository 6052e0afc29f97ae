/*
 * Tests that drive VpnManager.Shared through a FakeService, whose Reply callback chooses the
 * answer to each pipe command, while an in-process API supplies the account, the device and a
 * config. InitializeAsync must run in order: start the API, point MIRILIO_API_BASE at it, register
 * a fresh account, verify it, grant the "basic" plan, register the device, and only then create a
 * config for "de-fra-1". Because the manager and the session are shared singletons, the class sits
 * in the AppState collection. A connect is kept in flight by answering "start" with an uncompleted
 * TaskCompletionSource task, which each test completes in finally so that the connect can finish.
 */
using System.Text.Json;
using MiriLio.App;
using MiriLio.App.Api;
using MiriLio.Stubs.Api;

namespace MiriLio.Tests;

/// <summary>VpnManager driving the service's pipe (a FakeService here), with the API stand-in
/// serving the account, the device and the routes. Every start is refused or held, so no test
/// reaches the traffic check, which would leave this machine.</summary>
[Collection("AppState")]
public sealed class VpnManagerTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync. The config id and token are reused by every test.
    /// </summary>
    StubHost _api = null!;
    string _configId = "", _token = "";

    public async Task InitializeAsync()
    {
        _api = await StubApi.StartAsync();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", _api.BaseUrl);
        ApiClient.Shared.Resolver.Invalidate();
        // The "N" format gives 32 hex digits without dashes, so each run registers an address the
        // store has not seen.
        var email = $"vpn-{Guid.NewGuid():N}@example.com";
        SessionStore.Shared.Save(await ApiClient.Shared.RegisterAsync(email, "vpn-pass-1", null));
        _token = SessionStore.Shared.AccessToken!;
        _api.Store.VerifyEmail(email);
        _api.Store.Grant(email, "basic");
        // Device registration must return null before the subscription and config calls.
        Assert.Null(await SessionStore.Shared.EnsureDeviceRegisteredAsync());
        var sub = await ApiClient.Shared.FetchSubscriptionStatusAsync(_token);
        _configId = (await ApiClient.Shared.CreateVpnConfigAsync("de-fra-1", sub.Id, null, _token)).Id;
    }

    public async Task DisposeAsync()
    {
        SessionStore.Shared.Logout();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
        ApiClient.Shared.Resolver.Invalidate();
        await _api.App.DisposeAsync();
    }

    /// <summary>
    /// GetProperty throws if a request has no "command" property.
    /// </summary>
    static string Command(JsonElement r) => r.GetProperty("command").GetString()!;

    [Fact]
    public async Task ConnectWithoutTheServiceEndsDisconnectedAndSaysSo()
    {
        // No FakeService is created here, so nothing answers on the pipe.
        var vpn = VpnManager.Shared;
        await vpn.ConnectAsync(_configId, "Frankfurt 1", _token);
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
        Assert.Contains("service is not running", vpn.LastError);
    }

    [Fact]
    public async Task ARefusedStartAbandonsTheRouteAndTriesTheNext()
    {
        await using var service = new FakeService
        {
            Reply = r => FakeService.Answer(Command(r) == "start"
                ? new { ok = false, error = "engine refused the config" }
                : new { ok = true, state = "disconnected" }),
        };
        var vpn = VpnManager.Shared;
        await vpn.ConnectAsync(_configId, "Frankfurt 1", _token);

        // The walk must try the routes in their Order. Comparing the start transports with the
        // route transports shows that each route was tried once, in that order, and a route count
        // above 1 shows that the walk moved past a refusal.
        var routes = (await ApiClient.Shared.FetchConfigRoutesAsync(_configId, _token)).Routes.OrderBy(r => r.Order).ToList();
        var starts = service.Requests.Where(r => Command(r) == "start").ToList();
        Assert.True(routes.Count > 1);
        Assert.Equal(routes.Select(r => r.Transport), starts.Select(r => r.GetProperty("transport").GetString()));
        Assert.Equal(routes[0].Uri, starts[0].GetProperty("uri").GetString());
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
    }

    [Fact]
    public async Task AConnectDuringAnotherWalkStartsOnlyOnceThatWalkHasStopped()
    {
        var startHeld = new TaskCompletionSource<object>();
        await using var service = new FakeService
        {
            Reply = r => Command(r) == "start" ? startHeld.Task : FakeService.Answer(new { ok = true, state = "connecting" }),
        };
        var vpn = VpnManager.Shared;
        var first = vpn.ConnectAsync(_configId, "Frankfurt 1", _token);
        var second = Task.CompletedTask;
        try
        {
            // Waits up to 10 s for the first start to reach the service.
            for (var i = 0; i < 100 && !service.Commands.Contains("start"); i++)
                await Task.Delay(100);
            second = vpn.ConnectAsync(_configId, "Frankfurt 1", _token);
            // Gives a second start up to 3 s to appear; it must not appear while the first is
            // held.
            for (var i = 0; i < 30 && service.Commands.Count(c => c == "start") < 2; i++)
                await Task.Delay(100);
            Assert.Single(service.Commands, c => c == "start");
        }
        finally
        {
            // The release is in finally so that both connects finish even when an assertion fails.
            startHeld.TrySetResult(new { ok = false, error = "engine refused the config" });
            await Task.WhenAll(first, second);
        }

        var log = service.Commands.ToList();
        // The first stop must fall strictly between the first and the last start. For a log of
        // start, stop, start, the indices 0, 1, 2 give the range 1..1. With only one start the
        // range is empty and the check fails, so this also proves that the second connect did
        // start.
        Assert.InRange(log.IndexOf("stop"), log.IndexOf("start") + 1, log.LastIndexOf("start") - 1);
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
    }

    [Fact]
    public async Task AConnectArmsTheKillSwitchAndDisconnectReleasesItBeforeStopping()
    {
        var startHeld = new TaskCompletionSource<object>();
        await using var service = new FakeService
        {
            Reply = r => Command(r) switch
            {
                "start" => startHeld.Task,
                "killswitch" => FakeService.Answer(new
                {
                    ok = true, armed = r.GetProperty("armed").GetBoolean(),
                    allowLan = r.GetProperty("allowLan").GetBoolean(), active = true, error = (string?)null,
                }),
                _ => FakeService.Answer(new { ok = true, state = "connecting" }),
            },
        };
        var vpn = VpnManager.Shared;
        vpn.KillSwitchEnabled = true;
        var connecting = vpn.ConnectAsync(_configId, "Frankfurt 1", _token);
        try
        {
            // Matches only killswitch requests that arm it.
            bool Armed(JsonElement r) => Command(r) == "killswitch" && r.GetProperty("armed").GetBoolean();
            // Polls up to 10 s until both an arming request and a start have been sent.
            for (var i = 0; i < 100 && !(service.Requests.Any(Armed) && service.Requests.Any(r => Command(r) == "start")); i++)
                await Task.Delay(100);
            Assert.Contains(service.Requests, Armed);
            // The status stays Connecting because the start reply is still held.
            Assert.Equal(VpnStatus.Connecting, vpn.Status);
            await vpn.DisconnectAsync();
        }
        finally
        {
            startHeld.TrySetResult(new { ok = false, error = "stopped" });
            await connecting;
        }

        var log = service.Requests.ToList();
        var stop = log.FindIndex(r => Command(r) == "stop");
        // FindIndex gives -1 when no stop was sent, which makes the range 0..-2 empty. The check
        // therefore requires both a releasing killswitch request and a stop, with the release sent
        // before the stop.
        var release = log.FindLastIndex(r => Command(r) == "killswitch" && !r.GetProperty("armed").GetBoolean());
        Assert.InRange(release, 0, stop - 1);
        Assert.Equal(VpnStatus.Disconnected, vpn.Status);
    }
}
