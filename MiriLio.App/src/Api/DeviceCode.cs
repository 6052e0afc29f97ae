using System;
using System.Linq;

namespace MiriLio.App.Api;

/// <summary>Device codes ("ZD" and ten more characters) as typed, shown and shared.</summary>
public static class DeviceCode
{
    /// <summary>The sign-in screen's rule: trimmed, upper case, without spaces and dashes, so
    /// "zd-1234 5678 90" becomes "ZD1234567890".</summary>
    public static string Normalize(string text) =>
        new(text.Trim().ToUpperInvariant().Where(c => c != ' ' && c != '-').ToArray());

    /// <summary>Grouped for reading: "ZD1234567890" becomes "ZD-1234 5678 90".</summary>
    public static string Display(string code)
    {
        var c = Normalize(code);
        if (c.Length <= 2) return c;
        var groups = c[2..].Chunk(4).Select(g => new string(g));
        return c[..2] + "-" + string.Join(" ", groups);
    }

    /// <summary>What the QR code carries: the app's redeem link for the code.</summary>
    public static string ShareLink(string code) =>
        "mirilio://redeem?code=" + Uri.EscapeDataString(Normalize(code));
}
