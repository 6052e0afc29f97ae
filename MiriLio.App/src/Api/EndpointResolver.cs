using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace MiriLio.App.Api;

/// <summary>
/// Where the API lives. The base comes from the MIRILIO_API_BASE setting, else from the server
/// addresses an offline setup code applied, else the built-in address. Bases end with "/", so
/// relative paths land under them.
/// </summary>
public sealed class EndpointResolver
{
    private const string DefaultBase = "https://api.mirilio.com/";
    private const string BootstrapKey = "api_bootstrap_endpoints";

    private readonly object _lock = new();
    private Uri? _active;

    public Uri? ActiveBase { get { lock (_lock) return _active; } }

    /// <summary>Makes the first candidate the active base.</summary>
    public Task<Uri> ResolveAsync()
    {
        var chosen = Candidates().First();
        lock (_lock) _active = chosen;
        return Task.FromResult(chosen);
    }

    /// <summary>Drops the active base, so the next request resolves again.</summary>
    public void Invalidate()
    {
        lock (_lock) _active = null;
    }

    public HttpClient CreateClient(TimeSpan timeout) => new() { Timeout = timeout };

    /// <summary>The path under the base, with any query it carries.</summary>
    public static Uri Combine(Uri baseUri, string path) => new(baseUri, path);

    /// <summary>
    /// A setup code is the server addresses themselves: absolute http(s) URLs separated by
    /// whitespace or commas. The valid ones are saved and used from the next request on. Null
    /// when the code holds none.
    /// </summary>
    public List<Uri>? ApplyOfflineBootstrap(string code)
    {
        var found = Parse(code);
        if (found.Count == 0) return null;
        Settings.SetString(BootstrapKey, string.Join(" ", found));
        Invalidate();
        return found;
    }

    private static IEnumerable<Uri> Candidates()
    {
        foreach (var b in Parse(Environment.GetEnvironmentVariable("MIRILIO_API_BASE"))) yield return b;
        foreach (var b in Parse(Settings.GetString(BootstrapKey))) yield return b;
        yield return new Uri(DefaultBase);
    }

    private static List<Uri> Parse(string? text) =>
        (text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => Uri.TryCreate(s.EndsWith('/') ? s : s + "/", UriKind.Absolute, out var u) ? u : null)
            .Where(u => u is not null && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
            .Distinct()
            .ToList()!;
}
