/*
 * Runs the shared best-connection scanner and the speed test engine against an API started
 * in-process for each test, plus a listener that accepts TCP but never speaks. Each test registers
 * a new account into SessionStore.Shared; DisposeAsync logs out, clears MIRILIO_API_BASE and stops
 * both servers. Tests set nodes or the rate limit in the API's store before scanning, and
 * ScanAsync polls until the scanner is no longer busy.
 */
using System.Net;
using System.Net.Sockets;
using MiriLio.App;
using MiriLio.App.Api;
using MiriLio.App.ConnectionTest;
using MiriLio.Stubs.Api;

namespace MiriLio.Tests;

/// <summary>The best connection scan and the speed test against the API stand-in, all on 127.0.0.1.</summary>
[Collection("AppState")]
public sealed class ScannerTests : IAsyncLifetime
{
    StubHost _api = null!;
    // Listening but never accepting: TCP connects, nothing is ever said.
    readonly TcpListener _silent = new(IPAddress.Loopback, 0);

    public async Task InitializeAsync()
    {
        _silent.Start();
        _api = await StubApi.StartAsync();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", _api.BaseUrl);
        // Invalidated after the variable is set, so registration goes to this test's API.
        ApiClient.Shared.Resolver.Invalidate();
        SessionStore.Shared.Save(await ApiClient.Shared.RegisterAsync($"scan-{Guid.NewGuid():N}@example.com", "scan-pass-1", null));
    }

    public async Task DisposeAsync()
    {
        SessionStore.Shared.Logout();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
        ApiClient.Shared.Resolver.Invalidate();
        _silent.Stop();
        await _api.App.DisposeAsync();
    }

    int SilentPort => ((IPEndPoint)_silent.LocalEndpoint).Port;

    static StubNode Node(string id, string address, StubMethod method) => new(id, "DE", "Berlin", id, address, [method]);

    /// <summary>
    /// Polls every 50 ms for at most 400 rounds, about 20 seconds, cancelling each time the
    /// predicate holds; a scan still busy after that fails the assert.
    /// </summary>
    static async Task<BestConnectionScanner> ScanAsync(Func<BestConnectionScanner, bool>? cancelWhen = null)
    {
        var scanner = BestConnectionScanner.Shared;
        // includeSpeed false keeps the speed stage out of these scans.
        scanner.Start(includeSpeed: false);
        for (var i = 0; i < 400 && scanner.IsBusy; i++)
        {
            if (cancelWhen?.Invoke(scanner) == true) scanner.Cancel();
            await Task.Delay(50);
        }
        Assert.False(scanner.IsBusy);
        return scanner;
    }

    [Fact]
    public async Task ScanClassifiesEachTargetRanksOkFirstAndRemembersTheBest()
    {
        // Starting and then stopping a listener yields a port that is very likely closed, so a
        // connect there is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        // The silent port gives Ok for the plain shadowsocks entry but Timeout for the trojan
        // entry with a server name, so the result depends on the method, not only on the TCP
        // connect.
        _api.Store.Nodes =
        [
            Node("refused", "127.0.0.1", new("shadowsocks", closedPort, false)),
            // A label over 63 characters fails in the resolver itself, so no DNS server is asked.
            Node("dns", new string('a', 64) + ".invalid", new("shadowsocks", 443, false)),
            Node("silent", "127.0.0.1", new("trojan", SilentPort, true, "silent.mirilio.test")),
            Node("ok", "127.0.0.1", new("shadowsocks", SilentPort, false)),
        ];

        var scanner = await ScanAsync();

        Assert.Equal(ScanPhase.Done, scanner.Phase);
        Assert.Equal(4, scanner.Total);
        var status = scanner.Rows.ToDictionary(r => r.NodeId, r => r.Status);
        Assert.Equal(ProbeStatus.Refused, status["refused"]);
        Assert.Equal(ProbeStatus.Dns, status["dns"]);
        Assert.Equal(ProbeStatus.Timeout, status["silent"]);
        Assert.Equal(ProbeStatus.Ok, status["ok"]);
        // Ok rows sort first and carry a TCP time; the best node is saved as JSON under
        // best_connection_last.
        Assert.Equal("ok", scanner.Rows[0].NodeId);
        Assert.NotNull(scanner.Rows[0].TcpMs);
        Assert.Equal("ok", scanner.Best?.NodeId);
        Assert.Contains("\"NodeId\":\"ok\"", Settings.GetString("best_connection_last"));
    }

    [Fact]
    public async Task TooManyTargetRequestsFailTheScan()
    {
        // With zero requests allowed per minute, fetching targets fails and the scan ends Failed
        // with this key.
        _api.Store.TargetsPerMinute = 0;

        var scanner = await ScanAsync();

        Assert.Equal(ScanPhase.Failed, scanner.Phase);
        Assert.Equal("best_too_many", scanner.ErrorKey);
    }

    [Fact]
    public async Task CancelledScanEndsIdle()
    {
        _api.Store.Nodes = [Node("silent", "127.0.0.1", new("trojan", SilentPort, true, "silent.mirilio.test"))];

        // Cancels once probing of the silent node has begun; a cancelled scan returns to Idle with
        // no error key.
        var scanner = await ScanAsync(cancelWhen: s => s.Phase == ScanPhase.Checking);

        Assert.Equal(ScanPhase.Idle, scanner.Phase);
        Assert.Null(scanner.ErrorKey);
    }

    [Fact]
    public async Task SpeedTestEngineMeasuresPingDownloadAndUpload()
    {
        using var engine = new SpeedTestEngine(SpeedTestEngine.Short);
        var endpoint = new Uri(_api.BaseUrl);

        // Ping must fall between 0.001 and 5000; download and upload only need to be above zero.
        Assert.InRange(await engine.MeasurePingAsync(endpoint, CancellationToken.None), 0.001, 5000);
        Assert.True(await engine.MeasureDownloadAsync(endpoint) > 0);
        Assert.True(await engine.MeasureUploadAsync(endpoint) > 0);
    }

    [Fact]
    public void SpeedTestNeedsTheConnectedLocationsHost()
    {
        // With no connected location there is no host, so ResolveEndpoint throws rather than
        // choosing one.
        Assert.Null(VpnManager.Shared.SpeedTestHost);
        Assert.Throws<SpeedTestEngine.NoEndpointException>(() => SpeedTestEngine.ResolveEndpoint());
    }
}
