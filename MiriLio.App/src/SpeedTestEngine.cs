using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace MiriLio.App;

/// <summary>
/// Round trip, download and upload against the connected location's speed-test host, through
/// whatever route the system takes (the tunnel while connected). Ping is the time of small GETs to
/// <c>__down?bytes=0</c>, download a GET of <c>__down?bytes=N</c>, upload a POST of N bytes to
/// <c>__up</c>.
/// </summary>
public sealed class SpeedTestEngine : IDisposable
{
    /// <summary>How many timed pings and how many bytes each way one run takes.</summary>
    public sealed record Profile(int PingRounds, long DownloadBytes, long UploadBytes);

    /// <summary>The scanner's profile: less data and fewer rounds, as it tests several locations.</summary>
    public static Profile Short { get; } = new(3, 4_000_000, 2_000_000);
    static readonly Profile Standard = new(5, 25_000_000, 10_000_000);

    /// <summary>Mbps so far and the share of the transfer done (0..1).</summary>
    public sealed record Progress(double Mbps, double Fraction);

    /// <summary>No speed-test host is known: not connected, or the location named none.</summary>
    public sealed class NoEndpointException()
        : Exception(Loc.T("Connect to a location to run the speed test."));

    const int ChunkBytes = 64 * 1024;
    readonly Profile _profile;
    readonly HttpClient _http;

    public SpeedTestEngine(Profile? profile = null)
    {
        _profile = profile ?? Standard;
        _http = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// The connected location's host as <c>https://{host}/</c>; a host that is already an absolute
    /// http(s) URL is used as it is.
    /// </summary>
    public static Uri ResolveEndpoint()
    {
        if (VpnManager.Shared.SpeedTestHost is not { Length: > 0 } host) throw new NoEndpointException();
        return Uri.TryCreate(host, UriKind.Absolute, out var url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
            ? url
            : new Uri($"https://{host}/");
    }

    /// <summary>The lowest of the timed round trips, in ms. The first request opens the connection and is not timed.</summary>
    public async Task<double> MeasurePingAsync(Uri endpoint, CancellationToken ct)
    {
        var url = new Uri(endpoint, "__down?bytes=0");
        var best = double.MaxValue;
        for (var i = 0; i <= _profile.PingRounds; i++)
        {
            var clock = Stopwatch.StartNew();
            using (var response = await _http.GetAsync(url, ct))
            {
                response.EnsureSuccessStatusCode();
                await response.Content.ReadAsByteArrayAsync(ct);
            }
            if (i > 0) best = Math.Min(best, clock.Elapsed.TotalMilliseconds);
        }
        return best;
    }

    /// <summary>Mbps of one download of the profile's size, timed from the request.</summary>
    public async Task<double> MeasureDownloadAsync(Uri endpoint, IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        var total = _profile.DownloadBytes;
        var clock = Stopwatch.StartNew();
        using var response = await _http.GetAsync(new Uri(endpoint, $"__down?bytes={total}"), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[ChunkBytes];
        long received = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            received += read;
            progress?.Report(new Progress(Mbps(received, clock), (double)received / total));
        }
        return Mbps(received, clock);
    }

    /// <summary>Mbps of one upload of the profile's size, timed until the server's reply.</summary>
    public async Task<double> MeasureUploadAsync(Uri endpoint, IProgress<Progress>? progress = null, CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        using var content = new UploadContent(_profile.UploadBytes, clock, progress);
        using var response = await _http.PostAsync(new Uri(endpoint, "__up"), content, ct);
        response.EnsureSuccessStatusCode();
        return Mbps(_profile.UploadBytes, clock);
    }

    public void Dispose() => _http.Dispose();

    static double Mbps(long bytes, Stopwatch clock) => bytes * 8 / Math.Max(clock.Elapsed.TotalSeconds, 1e-6) / 1_000_000;

    /// <summary>A body of zeros written in chunks, reporting progress as it goes.</summary>
    sealed class UploadContent(long length, Stopwatch clock, IProgress<Progress>? progress) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            var chunk = new byte[ChunkBytes];
            for (long sent = 0; sent < length;)
            {
                var n = (int)Math.Min(chunk.Length, length - sent);
                await stream.WriteAsync(chunk.AsMemory(0, n), ct);
                sent += n;
                progress?.Report(new Progress(Mbps(sent, clock), (double)sent / length));
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override bool TryComputeLength(out long size)
        {
            size = length;
            return true;
        }
    }
}
