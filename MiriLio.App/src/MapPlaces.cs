/*
 * Turns a node's city or country code, or the viewer's home country or device time zone, into a
 * point on the 1000×500 map canvas. Every lookup goes through fixed coordinate tables: city
 * substrings first, then two-letter country codes, and for the viewer, time-zone ids, with Windows
 * ids converted to IANA before lookup. Each hit is passed through Project, and a miss returns null
 * so the caller decides whether to draw anything. PlaceName picks a label for a node separately.
 * MapPoint.Key rounds a point to whole canvas units so that points in almost the same place share
 * one key.
 */
using System;
using System.Text.RegularExpressions;

namespace MiriLio.App
{
    // ═══════════════════════════════════════════════════════════════════════
    //  MapPlaces — project a latitude/longitude onto the same rounded
    //  rectangle the connection map draws into.
    //
    //  An equirectangular projection onto a 1000×500 canvas: longitude spans
    //  the full width, latitude 84°N to 60°S the height.
    // ═══════════════════════════════════════════════════════════════════════
    public static partial class MapPlaces
    {
        /// <summary>
        /// Linear in both axes, with no clamping. Toronto (43.65, -79.38) gives x = 100.62/360×1000
        /// ≈ 279.5 and y = 40.35/144×500 ≈ 140.1. Latitude 84 maps to y 0 and -60 to y 500, so
        /// places farther north or south land outside 0..500.
        /// </summary>
        public static MapPoint Project(double lat, double lon) =>
            new((lon + 180.0) / 360.0 * 1000.0,
                (84.0 - lat) / 144.0 * 500.0);

        /// <summary>
        /// A recognised city takes priority over the country, so a node in Montreal is placed at
        /// Montreal rather than at the CA entry.
        /// </summary>
        public static MapPoint? ForNode(string countryCode, string? city)
        {
            var c = Coordinate(countryCode, city);
            // Null when neither the city nor the country code is in a table.
            return c is null ? null
                             : Project(c.Value.lat, c.Value.lon);
        }

        /// <summary>
        /// With no city, only the Countries table can match.
        /// </summary>
        public static MapPoint? ForCountry(string countryCode) =>
            ForNode(countryCode, null);

        /// <summary>A spot for the viewer when the device reports no
        /// coordinates. IANA zone ids ("America/New_York", "Europe/Berlin")
        /// resolve directly; Windows ids are converted to IANA, first
        /// narrowed through the current region, then by the default
        /// mapping.</summary>
        public static MapPoint? ForTimeZone(string zoneId, string? region = null)
        {
            // Candidates are tried in order and the first one found in Zones wins. The lookup is
            // ordinal, so the case must match exactly.
            foreach (var candidate in IanaCandidates(zoneId, region))
                if (Zones.TryGetValue(candidate, out var p))
                    return Project(p.lat, p.lon);
            // Reached for any zone not listed in Zones, even after conversion.
            return null;
        }

        /// <summary>
        /// A lazy iterator, so the Windows-to-IANA conversions run only if the earlier candidates
        /// missed. The same id can be yielded twice, which only repeats a lookup.
        /// </summary>
        private static IEnumerable<string>
            IanaCandidates(string zoneId, string? region)
        {
            // A Windows id such as "Eastern Standard Time" is not a Zones key, so it falls through
            // to the conversions below.
            yield return zoneId;                      // already IANA
            // The region-specific mapping can give a different city than the default, e.g.
            // "Eastern Standard Time" with region "CA" gives America/Toronto instead of
            // America/New_York.
            if (!string.IsNullOrEmpty(region) &&
                TimeZoneInfo.TryConvertWindowsIdToIanaId(zoneId, region,
                    out var tight))
                yield return tight;
            // This is the default mapping with no region. It is also the only conversion tried
            // when the region is null or empty.
            if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zoneId, out var loose))
                yield return loose;
        }

        /// <summary>The node's city when it has one; otherwise its display
        /// name with the trailing ordinal removed ("Toronto 1" → "Toronto").</summary>
        public static string? PlaceName(string? city, string? displayName)
        {
            // A non-blank city wins and is trimmed, so the display name is ignored.
            if (!string.IsNullOrWhiteSpace(city)) return city.Trim();
            // A null display name is treated as empty. Only the final whitespace-and-digits run is
            // removed, so "Node 2 3" becomes "Node 2".
            var name = TrailingNumber().Replace(displayName ?? "", "").Trim();
            // Null rather than an empty string when nothing is left.
            return name.Length > 0 ? name : null;
        }

        /// <summary>
        /// The pattern needs whitespace before the digits, so "Node2" keeps its number.
        /// </summary>
        [GeneratedRegex(@"\s+\d+$")]
        private static partial Regex TrailingNumber();

        /// <summary>(latitude, longitude), or null when neither the city
        /// nor the country is recognised.</summary>
        private static (double lat, double lon)? Coordinate(
            string countryCode, string? city)
        {
            // Lowercased to match the lowercase keys. The match is an ordinal substring test taken
            // in array order, so "New York City" matches "new york". Where two keys could match,
            // the earlier entry wins.
            var name = (city ?? "").ToLowerInvariant();
            if (name.Length > 0)
                foreach (var (key, point) in Cities)
                    if (name.Contains(key, StringComparison.Ordinal))
                        return point;

            // The country fallback also covers an unmatched city, e.g. city "Helsinki" with code
            // "fi" uses the FI entry.
            return Countries.TryGetValue(countryCode.ToUpperInvariant(), out var c)
                ? c : null;
        }

        /// <summary>A spot for the viewer themselves: the home country when
        /// it is known, the device's own time zone otherwise.</summary>
        public static MapPoint? UserPlace(string? homeCountryCode)
        {
            // An empty code, or one missing from Countries, falls through to the time zone.
            if (!string.IsNullOrEmpty(homeCountryCode))
            {
                if (ForCountry(homeCountryCode) is { } home) return home;
            }
            // CurrentRegion can throw. In that case region stays null and only the default zone
            // mapping is tried.
            string? region = null;
            try { region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
            catch { }
            // The local zone id can be either an IANA or a Windows id, and IanaCandidates handles
            // both forms.
            return ForTimeZone(TimeZoneInfo.Local.Id, region);
        }

        /// <summary>City centres, keyed on lowercase substrings of a node's
        /// city name; the first match wins.</summary>
        private static readonly (string key, (double lat, double lon) point)[] Cities =
        {
            ("toronto",   (43.65,   -79.38)),
            ("montreal",  (45.50,   -73.57)),
            ("vancouver", (49.28,  -123.12)),
            ("frankfurt", (50.11,     8.68)),
            ("berlin",    (52.52,    13.40)),
            ("paris",     (48.86,     2.35)),
            ("london",    (51.51,    -0.13)),
            ("milan",     (45.46,     9.19)),
            ("osaka",     (34.69,   135.50)),
            ("tokyo",     (35.68,   139.69)),
            ("vienna",    (48.21,    16.37)),
            ("copenhagen",(55.68,    12.57)),
            ("tehran",    (35.69,    51.39)),
            ("amsterdam", (52.37,     4.90)),
            ("zurich",    (47.37,     8.54)),
            ("dubai",     (25.20,    55.27)),
            ("istanbul",  (41.01,    28.98)),
            ("stockholm", (59.33,    18.07)),
            ("new york",  (40.71,   -74.01)),
            ("virginia",  (38.90,   -77.04)),
            ("ashburn",   (39.04,   -77.49)),
            ("los angeles",(34.05,  -118.24)),
            ("chicago",   (41.88,   -87.63)),
            ("singapore", (1.35,     103.82)),
        };

        /// <summary>
        /// Keys are uppercase and the comparer is the default case-sensitive one, so lookups rely
        /// on Coordinate uppercasing the code. Several entries reuse a Cities point, e.g. CA is
        /// Toronto and US is the Virginia point.
        /// </summary>
        private static readonly Dictionary<string, (double lat, double lon)> Countries = new()
        {
            ["CA"] = (43.65, -79.38),
            ["DE"] = (50.11, 8.68),
            ["FR"] = (48.86, 2.35),
            ["GB"] = (51.51, -0.13),
            ["IT"] = (45.46, 9.19),
            ["JP"] = (34.69, 135.50),
            ["AT"] = (48.21, 16.37),
            ["DK"] = (55.68, 12.57),
            ["IR"] = (35.69, 51.39),
            ["US"] = (38.90, -77.04),
            ["NL"] = (52.37, 4.90),
            ["CH"] = (47.37, 8.54),
            ["AE"] = (25.20, 55.27),
            ["TR"] = (41.01, 28.98),
            ["SE"] = (59.33, 18.07),
            ["FI"] = (60.17, 24.94),
            ["NO"] = (59.91, 10.75),
            ["PL"] = (52.23, 21.01),
            ["ES"] = (40.42, -3.70),
            ["SG"] = (1.35, 103.82),
            ["HK"] = (22.32, 114.17),
            ["AU"] = (-33.87, 151.21),
            ["IN"] = (19.08, 72.88),
            ["KR"] = (37.57, 126.98),
            ["BR"] = (-23.55, -46.63),
            ["HU"] = (47.50, 19.04),
            ["BE"] = (50.85, 4.35),
            ["IQ"] = (33.31, 44.37),
            ["AF"] = (34.53, 69.17),
            ["PK"] = (33.68, 73.05),
            ["CN"] = (39.90, 116.40),
            ["RU"] = (55.76, 37.62),
            ["SA"] = (24.71, 46.68),
            ["EG"] = (30.04, 31.24),
            ["AZ"] = (40.41, 49.87),
            ["AM"] = (40.18, 44.51),
            ["GE"] = (41.72, 44.79),
            ["KZ"] = (51.17, 71.45),
            ["UZ"] = (41.30, 69.24),
            ["MX"] = (19.43, -99.13),
            ["AR"] = (-34.60, -58.38),
            ["UA"] = (50.45, 30.52),
            ["PT"] = (38.72, -9.14),
            ["IE"] = (53.35, -6.26),
            ["GR"] = (37.98, 23.73),
            ["QA"] = (25.29, 51.53),
            ["KW"] = (29.38, 47.98),
            ["OM"] = (23.59, 58.41),
            ["BH"] = (26.23, 50.59),
            ["LB"] = (33.89, 35.50),
            ["JO"] = (31.95, 35.93),
            ["TJ"] = (38.56, 68.79),
            ["TM"] = (37.96, 58.33),
            ["MY"] = (3.14, 101.69),
            ["ID"] = (-6.21, 106.85),
            ["TH"] = (13.76, 100.50),
            ["VN"] = (21.03, 105.85),
            ["NZ"] = (-36.85, 174.76),
            ["ZA"] = (-26.20, 28.05),
        };

        // IANA zone id → a city in that zone.
        private static readonly Dictionary<string, (double lat, double lon)>
            Zones = new(StringComparer.Ordinal)
        {
            ["Asia/Tehran"] = (35.69, 51.39),
            ["America/Toronto"] = (43.65, -79.38),
            ["America/Vancouver"] = (49.28, -123.12),
            ["America/Montreal"] = (45.50, -73.57),
            ["America/New_York"] = (40.71, -74.01),
            ["America/Chicago"] = (41.88, -87.63),
            ["America/Los_Angeles"] = (34.05, -118.24),
            ["America/Denver"] = (39.74, -104.99),
            ["Europe/London"] = (51.51, -0.13),
            ["Europe/Paris"] = (48.86, 2.35),
            ["Europe/Berlin"] = (52.52, 13.40),
            ["Europe/Istanbul"] = (41.01, 28.98),
            ["Europe/Amsterdam"] = (52.37, 4.90),
            ["Europe/Rome"] = (41.90, 12.50),
            ["Europe/Madrid"] = (40.42, -3.70),
            ["Europe/Vienna"] = (48.21, 16.37),
            ["Europe/Stockholm"] = (59.33, 18.07),
            ["Europe/Moscow"] = (55.76, 37.62),
            ["Asia/Dubai"] = (25.20, 55.27),
            ["Asia/Baghdad"] = (33.31, 44.37),
            ["Asia/Kabul"] = (34.53, 69.17),
            ["Asia/Karachi"] = (24.86, 67.01),
            ["Asia/Kolkata"] = (19.08, 72.88),
            ["Asia/Calcutta"] = (19.08, 72.88),
            ["Asia/Shanghai"] = (31.23, 121.47),
            ["Asia/Tokyo"] = (35.68, 139.69),
            ["Asia/Singapore"] = (1.35, 103.82),
            ["Australia/Sydney"] = (-33.87, 151.21),
            ["Europe/Kiev"] = (50.45, 30.52),
            ["Europe/Kyiv"] = (50.45, 30.52),
        };

        /// <summary>
        /// A record struct, so two points are equal when both X and Y are equal.
        /// </summary>
        public readonly record struct MapPoint(double X, double Y)
        {
            /// <summary>
            /// Rounds each coordinate to a whole unit with Math.Round's default rounding to even,
            /// so (279.5, 140.1) gives "280,140". Points within about half a unit of each other
            /// share a key.
            /// </summary>
            public string Key => $"{Math.Round(X):0},{Math.Round(Y):0}";
        }
    }
}
