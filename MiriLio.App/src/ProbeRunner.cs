using System.Net.Http;
using MiriLio.App.Api;

namespace MiriLio.App;

/// <summary>
/// Runs the connection checks the panel lists (<c>connection_probes</c>)
/// locally, after a VPN connect, to tell whether this machine can reach the
/// internet right now.
///
/// The connectivity endpoints are tried in the panel's order and one passing
/// is enough; throughput probes are run afterwards and each one has to pass,
/// carrying the speed floor. Every probe connects directly, without a proxy.
/// </summary>
public static class ProbeRunner
{
    // Speed floor for throughput probes (bytes/sec, not bits).
    private const double MinUsableBytesPerSecond = 32 * 1024;

    /// <summary>
    /// Url is the probe that decided the outcome (the last one tried), or null when there was
    /// nothing to run. ElapsedMs covers the whole run, not a single probe.
    /// </summary>
    public readonly record struct Result(string? Url, bool Passed, int ElapsedMs);

    public static async Task<Result> RunAsync(IReadOnlyList<ConnectionProbe> probes)
    {
        // A null or empty list passes in 0 ms, so a panel sending no probes never blocks the
        // connect.
        if (probes is null || probes.Count == 0)
            return new Result(null, true, 0); // nothing to check — not blocked

        var started = DateTime.UtcNow;
        string? lastUrl = null;

        // Throughput is measured only once connectivity has passed — a dead
        // link shouldn't also need burning MB. Any one connectivity endpoint
        // answering is enough; the throughput probes are listed separately
        // and run last.
        var ordered = probes.OrderBy(p => p.SortOrder).ToList();
        // Kind is compared exactly and case-sensitively. Every other kind, including trace,
        // blocked and unknown ones, counts as connectivity.
        var throughput = ordered.Where(p => p.Kind == "throughput").ToList();
        var connectivity = ordered.Where(p => p.Kind != "throughput").ToList();

        // With no connectivity probes, reachability is assumed and only the throughput probes
        // decide.
        var reachable = connectivity.Count == 0;
        foreach (var probe in connectivity)
        {
            lastUrl = probe.Url;
            try
            {
                if (await RunOneAsync(probe).ConfigureAwait(false))
                {
                    reachable = true;
                    break;
                }
            }
            catch
            {
                // a throw counts as this endpoint failing; the next one
                // still gets its try
            }
        }
        // On failure the result names the last connectivity URL tried.
        if (!reachable)
            return new Result(lastUrl, false, (int)(DateTime.UtcNow - started).TotalMilliseconds);

        foreach (var probe in throughput)
        {
            lastUrl = probe.Url;
            try
            {
                // The first throughput probe that fails ends the run.
                if (!await RunOneAsync(probe).ConfigureAwait(false))
                    return new Result(probe.Url, false,
                        (int)(DateTime.UtcNow - started).TotalMilliseconds);
            }
            catch
            {
                // a transfer that couldn't finish counts as failed
                return new Result(probe.Url, false,
                    (int)(DateTime.UtcNow - started).TotalMilliseconds);
            }
        }
        // Url here is the last throughput probe, or the passing connectivity probe when there were
        // none.
        return new Result(lastUrl, true, (int)(DateTime.UtcNow - started).TotalMilliseconds);
    }

    private static async Task<bool> RunOneAsync(ConnectionProbe probe)
    {
        // A fresh client per probe, because each probe carries its own timeout.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            UseProxy = false,
        };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(probe.TimeoutMs) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Mozilla/5.0");
        // HttpClient.Timeout stops applying once headers arrive under ResponseHeadersRead, so this
        // token is what bounds the body reads below.
        using var cts = new CancellationTokenSource(probe.TimeoutMs);

        // Headers-only completion lets throughput stop after MinBytes instead of buffering the
        // whole body.
        using var response = await http.GetAsync(probe.Url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        int status = (int)response.StatusCode;

        switch (probe.Kind)
        {
            case "trace":
                if (status is < 200 or > 299)
                    return false;
                var body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                // A 2xx status alone doesn't pass; the body must also contain the marker.
                return body.Contains("ip=", StringComparison.Ordinal);

            case "throughput":
                // With MinBytes null or 0 the loop never runs, read stays 0, the rate is 0 and the
                // probe fails.
                long needed = probe.MinBytes ?? 0;
                // The clock starts after the headers, so connection setup and time to first byte
                // are not counted.
                var throughputStarted = DateTime.UtcNow;
                int read = 0;
                await using (var stream = await response.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false))
                {
                    var buffer = new byte[8192];
                    while (read < needed)
                    {
                        int n = await stream.ReadAsync(buffer, cts.Token).ConfigureAwait(false);
                        if (n <= 0) break;
                        read += n;
                    }
                }
                // A body that ends short of MinBytes fails, whatever its speed.
                if (read < needed) return false;
                // The 1 ms floor avoids dividing by zero. Read may overshoot needed by up to one
                // 8192-byte buffer. Example: 262,144 bytes in 4 s is 65,536 B/s and passes; in 10
                // s it is 26,214 B/s and fails against 32,768.
                double seconds = Math.Max((DateTime.UtcNow - throughputStarted).TotalSeconds, 0.001);
                return read / seconds >= MinUsableBytesPerSecond;

            case "blocked":
                // any answer below a server error counts as reached
                return status < 500;

            default:
                return status is >= 200 and <= 399;
        }
    }
}
