using System.Linq;

namespace MiriLio.App;

/// <summary>
/// Reads the <c>ip=</c> and <c>loc=</c> lines of a <c>/cdn-cgi/trace</c> reply. A reply without a valid address gives no answer.
/// </summary>
public static class PublicIpTrace
{
    public readonly record struct Answer(string Ip, string? CountryCode);

    public static Answer? Parse(string body)
    {
        string? ip = null, loc = null;
        foreach (var line in body.Split('\n'))
        {
            // Trim strips the '\r' left by CRLF replies. When a key repeats, its last line wins.
            var trimmed = line.Trim();
            if (trimmed.StartsWith("ip=", StringComparison.Ordinal)) ip = trimmed[3..].Trim();
            else if (trimmed.StartsWith("loc=", StringComparison.Ordinal)) loc = trimmed[4..].Trim();
        }
        if (ip is null || !IsAddress(ip)) return null;
        // The country must be exactly two ASCII letters. For example, "de" becomes "DE".
        var cc = loc is { Length: 2 } && loc.All(char.IsAsciiLetter) ? loc.ToUpperInvariant() : null;
        return new Answer(ip, cc);
    }

    // IPv4 or IPv6; an IPv4 address must be written in full dotted form.
    public static bool IsAddress(string s) => System.Net.IPAddress.TryParse(s, out var a) && a.AddressFamily is System.Net.Sockets.AddressFamily.InterNetwork or System.Net.Sockets.AddressFamily.InterNetworkV6 && (s.Contains(':') || s.Count(c => c == '.') == 3);
}
