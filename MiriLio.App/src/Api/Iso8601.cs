using System;
using System.Globalization;

namespace MiriLio.App.Api;

/// <summary>ISO 8601 timestamps as the API sends them ("2026-05-01T12:00:00Z").</summary>
public static class Iso8601
{
    private static readonly string[] Formats = { "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd" };

    /// <summary>Null for a missing or unreadable value. A time without an offset is UTC.</summary>
    public static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParseExact(text?.Trim(), Formats, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var value) ? value : null;
}
