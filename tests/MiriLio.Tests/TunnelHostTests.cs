/*
 * Tests that start, stop and replace a tunnel against an engine executable found beside the test
 * project, checking the host's reported state and the JSON config it writes. Each test gets its
 * own temporary directory. The constructor points the service log, the kill switch's WFP state
 * file and MIRILIO_ENGINE into that directory before it builds the host, so those steps must come
 * first. Dispose stops the host before it deletes the directory. Engine processes are counted by
 * process name and then narrowed to the built engine's path.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MiriLio.Service;

namespace MiriLio.Tests;

/// <summary>
/// xUnit does not run tests in one collection in parallel, and these share the static log path and
/// process-wide environment variables.
/// </summary>
[Collection("service")]
public sealed class TunnelHostTests : IDisposable
{
    private const string Reality = "vless://5f0c2e1a-8d7b-4c3e-9a61-0b2d4e6f8a10@edge.example.com:8443"
        + "?type=grpc&serviceName=tun&security=reality&sni=www.example.org&fp=firefox&pbk=PUBLICKEY&sid=ab12"
        + "&flow=xtls-rprx-vision#Frankfurt";

    /// <summary>The stand-in engine, built by the test project into stubs/engine/bin.</summary>
    private static readonly string Engine = FindEngine();

    private readonly string _dir = Directory.CreateTempSubdirectory("mirilio-tunnel").FullName;
    private readonly TunnelHost _host;

    public TunnelHostTests()
    {
        ServiceLog.LogPath = Path.Combine(_dir, "service.log");
        KillSwitchTests.UseWfpState(Path.Combine(_dir, "wfp.state"));
        // The variable is process-wide and is set before TunnelHost is constructed.
        Environment.SetEnvironmentVariable("MIRILIO_ENGINE", Engine);
        _host = new TunnelHost(new KillSwitch([], null));
    }

    public void Dispose()
    {
        _host.StopAsync(default).GetAwaiter().GetResult();
        _host.Dispose();
        Directory.Delete(_dir, true);
    }

    private static string FindEngine()
    {
        var dir = AppContext.BaseDirectory;
        // Walks up from the test binaries until an ancestor holds stubs/engine. The trailing
        // separator must be trimmed: GetDirectoryName("a/b/") returns "a/b", so without trimming
        // the loop would never move. If no ancestor has the folder, the loop reaches the root,
        // GetDirectoryName returns null, and Path.Combine throws.
        while (!Directory.Exists(Path.Combine(dir, "stubs", "engine")))
            dir = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!;
        return Path.Combine(dir, "stubs", "engine", "bin", OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");
    }

    private static List<Process> EngineProcesses() => Process.GetProcessesByName("sing-box").Where(p =>
    {
        // MainModule can throw for processes this test cannot inspect, and those are counted as
        // not the engine.
        try { return p.MainModule?.FileName == Engine; }
        catch (Exception) { return false; }
    }).ToList();

    [Fact]
    public async Task AVlessRealityStartWritesItsConfigAndRuns()
    {
        await _host.StartAsync(Reality, "Frankfurt", "reality", default);

        Assert.Equal((TunnelState.Running, "Frankfurt", "reality"), (_host.State, _host.NodeLabel, _host.Transport));
        // The written config is read back from the temporary directory, and each assertion
        // compares a tuple so that one failure shows all of the fields.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "engine.json")))!;
        var tun = config["inbounds"]![0]!;
        Assert.Equal(("tun", "CyberPort", "172.19.0.1/30", true),
            ((string?)tun["type"], (string?)tun["interface_name"], (string?)tun["address"]![0], (bool?)tun["auto_route"]));
        var proxy = config["outbounds"]![0]!;
        Assert.Equal(("vless", "edge.example.com", 8443, "5f0c2e1a-8d7b-4c3e-9a61-0b2d4e6f8a10", "xtls-rprx-vision"),
            ((string?)proxy["type"], (string?)proxy["server"], (int?)proxy["server_port"], (string?)proxy["uuid"], (string?)proxy["flow"]));
        var tls = proxy["tls"]!;
        Assert.Equal(("www.example.org", "firefox", "PUBLICKEY", "ab12", "grpc", "tun"),
            ((string?)tls["server_name"], (string?)tls["utls"]!["fingerprint"], (string?)tls["reality"]!["public_key"],
                (string?)tls["reality"]!["short_id"], (string?)proxy["transport"]!["type"], (string?)proxy["transport"]!["service_name"]));
    }

    [Fact]
    public async Task AnUnreadableUriThrowsAndStaysStopped()
    {
        var error = await Assert.ThrowsAsync<FormatException>(() => _host.StartAsync("vless://not a share link", "X", "reality", default));

        Assert.Contains("route URI cannot be read", error.Message);
        Assert.Equal(TunnelState.Stopped, _host.State);
    }

    [Fact]
    public async Task StopReturnsToStopped()
    {
        await _host.StartAsync(Reality, "Frankfurt", "reality", default);

        await _host.StopAsync(default);

        Assert.Equal((TunnelState.Stopped, null), (_host.State, _host.NodeLabel));
        Assert.Empty(EngineProcesses());
    }

    [Fact]
    public async Task TheEngineExitingOnItsOwnEndsStopped()
    {
        await _host.StartAsync(Reality, "Frankfurt", "reality", default);

        // The engine is killed from outside, so the host has to notice the exit by itself.
        EngineProcesses().ForEach(p => p.Kill());

        // Polls for up to 50 × 100 ms = 5 s.
        for (var i = 0; i < 50 && _host.State != TunnelState.Stopped; i++)
            await Task.Delay(100);
        Assert.Equal(TunnelState.Stopped, _host.State);
    }

    [Fact]
    public async Task ASecondStartReplacesTheFirst()
    {
        await _host.StartAsync(Reality, "Frankfurt", "reality", default);

        await _host.StartAsync("trojan://secret@relay.example.net:443?sni=relay.example.net#Paris", "Paris", "trojan", default);

        Assert.Equal((TunnelState.Running, "Paris"), (_host.State, _host.NodeLabel));
        // Exactly one engine remains, so the first engine was ended when the second start ran
        // without a stop.
        Assert.Single(EngineProcesses());
    }
}
