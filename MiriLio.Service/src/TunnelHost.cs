using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Web;

namespace MiriLio.Service;

/// <summary>
/// Runs the tunnel engine (sing-box) for one route at a time and tells the kill switch when the
/// tunnel comes up and goes away.
/// </summary>
internal sealed class TunnelHost(KillSwitch killSwitch) : IDisposable
{
    /// <summary>
    /// Bounds a start: well under the app's 40 s budget for start, traffic check and probes.
    /// </summary>
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The engine executable: MIRILIO_ENGINE when set, else sing-box beside the service. The kill
    /// switch trusts this one path, so the engine is started from exactly here.
    /// </summary>
    public static string? EnginePath =>
        Environment.GetEnvironmentVariable("MIRILIO_ENGINE") is { Length: > 0 } path ? path
            : Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "sing-box.exe" : "sing-box");

    /// <summary>
    /// Guards _engine and the state together; never held while calling into the kill switch.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The live engine. Read without the lock by the kill switch's stillUp check.
    /// </summary>
    private volatile Process? _engine;
    private volatile TunnelState _state;
    private Task _cleanup = Task.CompletedTask;
    private bool _disposed;

    public TunnelState State => _state;
    public string? NodeLabel { get; private set; }
    public string? Transport { get; private set; }

    /// <summary>Ends engine processes an earlier run left behind; a start waits for it.</summary>
    public void BeginStartupCleanup() => _cleanup = Task.Run(() =>
    {
        try
        {
            var path = Path.GetFullPath(EnginePath!);
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(path)))
            {
                using (process)
                {
                    // Processes of other users or already gone cannot be read; they are not ours.
                    try
                    {
                        if (!string.Equals(process.MainModule?.FileName, path, StringComparison.OrdinalIgnoreCase))
                            continue;
                        process.Kill();
                        ServiceLog.Write($"tunnel: ended engine process {process.Id} left by an earlier run");
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception ex)
        {
            ServiceLog.Write("tunnel: startup cleanup failed — " + ex.Message);
        }
    });

    /// <summary>
    /// Starts the engine for a route, replacing any tunnel already up, and returns once it is
    /// running. Throws, ending Stopped, when the route or the engine fails.
    /// </summary>
    public async Task StartAsync(string uri, string nodeLabel, string transport, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _cleanup.ConfigureAwait(false);
        await StopAsync(ct).ConfigureAwait(false);
        var config = EngineConfig(uri);

        // Beside the service log: the config carries the route's credentials.
        var configPath = Path.Combine(Path.GetDirectoryName(ServiceLog.LogPath)!, "engine.json");
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        await File.WriteAllTextAsync(configPath, config.ToJsonString(), ct).ConfigureAwait(false);

        var engine = new Process
        {
            StartInfo = new ProcessStartInfo(EnginePath!, ["run", "-c", configPath])
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            },
            EnableRaisingEvents = true
        };
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        string? lastLine = null;
        DataReceivedEventHandler output = (_, e) =>
        {
            if (e.Data is null)
                return;
            lastLine = e.Data;
            if (e.Data.Contains("sing-box started"))
                started.TrySetResult();
        };
        engine.OutputDataReceived += output;
        engine.ErrorDataReceived += output;
        engine.Exited += (_, _) =>
        {
            // Waits for the last output lines, so the engine's own reason is not lost.
            try { engine.WaitForExit(); } catch (Exception) { }
            started.TrySetException(new InvalidOperationException("The tunnel engine exited: " + lastLine));
            if (_engine == engine)
                ServiceLog.Write("tunnel: the engine exited on its own — " + lastLine);
            End(engine);
        };

        lock (_gate)
        {
            _engine = engine;
            _state = TunnelState.Starting;
            NodeLabel = nodeLabel;
            Transport = transport;
        }
        try
        {
            engine.Start();
            engine.BeginOutputReadLine();
            engine.BeginErrorReadLine();
            try { await started.Task.WaitAsync(StartTimeout, ct).ConfigureAwait(false); }
            catch (TimeoutException)
            {
                throw new TimeoutException($"The tunnel engine did not start within {StartTimeout.TotalSeconds:0} s.");
            }

            // Cheap and lock-free: the kill switch calls it under its own lock.
            try { await killSwitch.OnTunnelUpAsync(() => _engine == engine).ConfigureAwait(false); }
            catch (Exception ex) { ServiceLog.Write("tunnel: kill switch update failed — " + ex.Message); }

            lock (_gate)
            {
                if (_engine != engine)
                    throw new OperationCanceledException("The tunnel was stopped while it was starting.");
                _state = TunnelState.Running;
            }
            ServiceLog.Write($"tunnel: running ({nodeLabel} via {transport})");
        }
        catch
        {
            End(engine);
            throw;
        }
    }

    /// <summary>Stops the tunnel, if any; a start under way is aborted.</summary>
    public async Task StopAsync(CancellationToken ct)
    {
        Process? engine;
        lock (_gate)
        {
            if ((engine = _engine) is null)
                return;
            _engine = null;
            _state = TunnelState.Stopping;
        }
        try
        {
            engine.Kill();
            await engine.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException)
        {
            // Never started, already gone, or the host gave up waiting after the kill.
        }
        lock (_gate)
        {
            // A start that came in meanwhile owns the state now.
            if (_engine is null)
                Stopped();
        }
        ServiceLog.Write("tunnel: stopped");
        killSwitch.OnTunnelDown();
    }

    public void Dispose()
    {
        Process? engine;
        lock (_gate)
        {
            _disposed = true;
            engine = _engine;
            _engine = null;
            Stopped();
        }
        try { engine?.Kill(); }
        catch (InvalidOperationException) { /* already gone */ }
    }

    /// <summary>Ends this engine if it is still the live one: Stopped, and the kill switch told.</summary>
    private void End(Process engine)
    {
        bool live;
        lock (_gate)
        {
            live = _engine == engine;
            if (live)
            {
                _engine = null;
                Stopped();
            }
        }
        // Killed either way: a stop that came before the engine started could not kill it.
        try { engine.Kill(); }
        catch (InvalidOperationException) { /* never started or already gone */ }
        if (live)
            killSwitch.OnTunnelDown();
    }

    /// <summary>Must be called with _gate held.</summary>
    private void Stopped()
    {
        _state = TunnelState.Stopped;
        NodeLabel = null;
        Transport = null;
    }

    /// <summary>
    /// The engine's config for a share link: the CyberPort tun inbound the kill switch and the app
    /// look for, all traffic and DNS through the one outbound the link describes.
    /// </summary>
    private static JsonObject EngineConfig(string uri)
    {
        JsonObject outbound;
        try
        {
            outbound = Outbound(new Uri(uri));
        }
        catch (Exception ex) when (ex is UriFormatException or FormatException or ArgumentException)
        {
            throw new FormatException("The route URI cannot be read: " + ex.Message);
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "info" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(
                    new JsonObject { ["type"] = "tls", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
                    new JsonObject { ["type"] = "local", ["tag"] = "local" }),
                ["final"] = "remote"
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["interface_name"] = "CyberPort",
                ["address"] = new JsonArray("172.19.0.1/30"),
                ["auto_route"] = true
            }),
            ["outbounds"] = new JsonArray(outbound),
            ["route"] = new JsonObject
            {
                ["rules"] = new JsonArray(new JsonObject { ["port"] = 53, ["action"] = "hijack-dns" }),
                ["final"] = "proxy",
                ["auto_detect_interface"] = true,
                // Only the server's own name is looked up outside the tunnel.
                ["default_domain_resolver"] = "local"
            }
        };
    }

    private static JsonObject Outbound(Uri uri)
    {
        if (uri.Port <= 0 || uri.UserInfo.Length == 0)
            throw new FormatException("no server port or credentials");
        var query = HttpUtility.ParseQueryString(uri.Query);
        var user = Uri.UnescapeDataString(uri.UserInfo);
        var outbound = new JsonObject { ["tag"] = "proxy", ["server"] = uri.DnsSafeHost, ["server_port"] = uri.Port };
        switch (uri.Scheme)
        {
            case "vless":
                outbound["type"] = "vless";
                outbound["uuid"] = Guid.Parse(user).ToString();
                if (query["flow"] is { Length: > 0 } flow)
                    outbound["flow"] = flow;
                if (query["security"] is "tls" or "reality")
                    outbound["tls"] = Tls(query, uri.DnsSafeHost);
                break;
            case "trojan":
                outbound["type"] = "trojan";
                outbound["password"] = user;
                if (query["security"] is not "none")
                    outbound["tls"] = Tls(query, uri.DnsSafeHost);
                break;
            case "ss":
                // SIP002: method:password, plain or in URL-safe base64.
                if (!user.Contains(':'))
                    user = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(
                        user.Replace('-', '+').Replace('_', '/').PadRight((user.Length + 3) / 4 * 4, '=')));
                var colon = user.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException("no shadowsocks method");
                outbound["type"] = "shadowsocks";
                outbound["method"] = user[..colon];
                outbound["password"] = user[(colon + 1)..];
                return outbound;
            default:
                throw new FormatException($"unsupported scheme '{uri.Scheme}'");
        }

        switch (query["type"] ?? "tcp")
        {
            case "tcp":
                break;
            case "ws":
                outbound["transport"] = new JsonObject
                {
                    ["type"] = "ws",
                    ["path"] = query["path"] ?? "/",
                    ["headers"] = new JsonObject { ["Host"] = query["host"] ?? uri.DnsSafeHost }
                };
                break;
            case "grpc":
                outbound["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = query["serviceName"] ?? "" };
                break;
            default:
                throw new FormatException($"unsupported transport '{query["type"]}'");
        }
        return outbound;
    }

    private static JsonObject Tls(System.Collections.Specialized.NameValueCollection query, string host)
    {
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = query["sni"] ?? host,
            // The link's client fingerprint; REALITY needs uTLS.
            ["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = query["fp"] ?? "chrome" }
        };
        if (query["alpn"] is { Length: > 0 } alpn)
            tls["alpn"] = new JsonArray(alpn.Split(',').Select(a => (JsonNode?)a).ToArray());
        if (query["security"] == "reality")
            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = query["pbk"] ?? throw new FormatException("no REALITY public key"),
                ["short_id"] = query["sid"] ?? ""
            };
        return tls;
    }
}
