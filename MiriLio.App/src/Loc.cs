namespace MiriLio.App;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

/// <summary>
/// The app's language: English, Farsi, Arabic and Chinese, switchable at runtime. Text without a
/// translation falls back to the key itself — English — so a missing string never shows as a
/// raw key.
/// </summary>
public static class Loc
{
    // Order = column order of the translation rows.
    private static readonly string[] Languages = ["en", "fa", "ar", "zh"];

    public static string Language { get; private set; } = ResolveLanguage();
    public static bool IsRightToLeft => Language is "fa" or "ar";
    public static CultureInfo Culture { get; private set; } = ResolveCulture(Language);

    /// <summary>How dates are displayed — the UI culture for the language, with the Persian
    /// calendar for Farsi and the Gregorian calendar for Arabic where the culture offers them.</summary>
    private static CultureInfo DateCulture { get; set; } = ResolveDateCulture(Language);

    /// <summary>
    /// What the picker offers, in its order, labelled in each language itself.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Menu, string Label)> Choices =
        new (string Code, string Menu, string Label)[]
        {
            ("en", "EN", "English"),
            ("fa", "فا", "فارسی"),
            ("ar", "ع",  "العربية"),
            ("zh", "中", "中文"),
        };

    private static readonly string[] CountryNames = [];
    private static readonly Dictionary<string, string[]> Table = new()
    {
        // Keys that are not English sentences themselves: the Best connection screen's.
        ["best_back"] = ["Back"],
        ["best_screen_title"] = ["Best connection"],
        ["best_cancel"] = ["Cancel"],
        ["best_scan_again"] = ["Scan again"],
        ["best_failed"] = ["The scan could not run. Check your internet connection and try again."],
        ["best_too_many"] = ["Too many scans in a short time. Wait a few minutes, then try again."],
        ["best_reconnect_note"] = ["Your VPN pauses while speeds are tested and comes back when the scan ends."],
        ["best_all_results"] = ["All results"],
        ["best_unreachable"] = ["Did not answer ({0})"],
        ["best_step_check"] = ["Checking servers"],
        ["best_step_speed"] = ["Testing speed"],
        ["best_step_done"] = ["Done"],
        ["best_speed_progress"] = ["Testing speed {0} of {1}: {2} · {3}"],
        ["best_progress"] = ["{0} of {1} checked"],
        ["best_for_you"] = ["Best for you"],
        ["best_ping"] = ["Ping"],
        ["best_tls"] = ["Handshake"],
        ["best_download"] = ["Download"],
        ["best_upload"] = ["Upload"],
        ["best_connect"] = ["Connect"],
        ["best_connected"] = ["Connected"],
        ["best_couldnt_connect"] = ["Couldn't connect"],
        ["best_empty_title"] = ["Nothing answered"],
        ["best_empty_body"] = ["No server could be reached from this network. Check your internet connection, then scan again."],
        ["best_q_excellent"] = ["Excellent"],
        ["best_q_good"] = ["Good"],
        ["best_q_fair"] = ["Fair"],
        ["best_q_poor"] = ["Poor"],
        ["best_reason_refused"] = ["Refused"],
        ["best_reason_blocked"] = ["Blocked"],
        ["best_reason_dns"] = ["Name not found"],
        ["best_reason_timeout"] = ["No answer"],
        ["best_ms"] = ["{0} ms"],
        ["best_mbps"] = ["{0} Mbps"],
        ["best_ago_now"] = ["just now"],
        ["best_ago_min"] = ["{0} min ago"],
        ["best_ago_hour"] = ["{0} h ago"],
        ["best_ago_day"] = ["{0} d ago"],
    };
    private static readonly Dictionary<string, string[]> Generated = new();

    public static event EventHandler? LanguageChanged;

    private const string SettingKey = "app_language";

    private static string ResolveLanguage()
    {
        // A per-process override (screenshots, QA) wins over the saved choice.
        var byEnv = Normalize(Environment.GetEnvironmentVariable("MIRILIO_LANG"));
        if (byEnv is not null) return byEnv;
        var saved = Normalize(Settings.GetString(SettingKey));
        if (saved is not null) return saved;
        return Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? "en";
    }

    private static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        code = code.Trim().ToLowerInvariant();
        // " ZH-CN " becomes "zh" and "fa-IR" becomes "fa". Anything outside the four languages
        // yields null.
        if (code.Length > 2) code = code[..2];
        return Languages.Contains(code) ? code : null;
    }

    private static CultureInfo ResolveCulture(string language)
    {
        // When the language matches, the user's regional formats are kept over the neutral
        // culture.
        var system = CultureInfo.CurrentCulture; // the user's own formats, when they match the language
        if (system.TwoLetterISOLanguageName.Equals(language, StringComparison.OrdinalIgnoreCase))
            return system;
        // Neutral culture such as "fa". An unknown name falls back to invariant.
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    /// <summary>Culture for dates: like the UI culture, with the Persian calendar for Farsi and
    /// the Gregorian calendar for Arabic when the culture offers them.</summary>
    private static CultureInfo ResolveDateCulture(string language)
    {
        try
        {
            // Cloned because cached and current cultures are read-only, and setting the calendar
            // would throw.
            var culture = (CultureInfo)ResolveCulture(language).Clone();
            Calendar? calendar = language switch
            {
                "fa" => culture.OptionalCalendars.OfType<PersianCalendar>().FirstOrDefault(),
                "ar" => culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault(),
                _ => null,
            };
            // Applied only when the culture lists that calendar. Otherwise its default calendar
            // stays.
            if (calendar is not null) culture.DateTimeFormat.Calendar = calendar;
            return culture;
        }
        catch { return CultureInfo.InvariantCulture; }
    }

    /// <summary>Switches the language and, by default, remembers it. No-op when unchanged.</summary>
    public static void SetLanguage(string code, bool persist = true)
    {
        // An unsupported code becomes "en".
        var next = Normalize(code) ?? "en";
        // The choice is saved even when unchanged, so an explicit pick of the current language is
        // still remembered.
        if (persist) Settings.SetString(SettingKey, next);
        if (next == Language) return;
        Language = next;
        Culture = ResolveCulture(next);
        DateCulture = ResolveDateCulture(next);
        // Raised after both cultures are set, so handlers see a consistent state.
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The language's name in that language — what the picker shows.</summary>
    public static string NativeName(string code) =>
        Choices.FirstOrDefault(c => c.Code == code).Label ?? "English";

    /// <summary>The translation for a key in the current language. A key without one resolves
    /// to its first translation — English.</summary>
    public static string T(string key)
    {
        // The language's position in Languages is its column in every row.
        var index = Array.IndexOf(Languages, Language);
        if (!Table.TryGetValue(key, out var row) &&
            !Generated.TryGetValue(key, out row)) return key;
        var text = index >= 0 && index < row.Length ? row[index] : null;
        // A short row or empty cell falls back to column 0. A row must therefore hold at least
        // that entry.
        return string.IsNullOrEmpty(text) ? row[0] : text;
    }

    /// <summary>True when a translation row exists for the key. Lets presentation code keep
    /// sensible key-derived defaults for keys that are displayed but not in this table.</summary>
    public static bool TryT(string key, out string text)
    {
        // True even if the current column is empty. The text is then the English entry.
        if (Table.ContainsKey(key) || Generated.ContainsKey(key))
        {
            text = T(key);
            return true;
        }
        text = key;
        return false;
    }

    /// <summary>Formats a key's translation with arguments, culture-aware.</summary>
    public static string F(string key, params object?[] args)
    {
        // A translation with broken placeholders retries with the key as the format, in invariant
        // culture. Failing that, the bare key is returned.
        try { return string.Format(Culture, T(key), args); }
        catch (FormatException)
        {
            try { return string.Format(CultureInfo.InvariantCulture, key, args); }
            catch (FormatException) { return key; }
        }
    }

    /// <summary>Every translation row, from both tables.</summary>
    internal static IEnumerable<(string Key, string[] Row)> AllRows() =>
        Table.Select(kv => (kv.Key, kv.Value)).Concat(Generated.Select(kv => (kv.Key, kv.Value)));

    /// <summary>The key as it stands, untranslated.</summary>
    public static string N(string key) => key;

    /// <summary>Wraps text in left-to-right isolation marks (LRI–PDI).</summary>
    public static string Ltr(string text) => '\u2066' + text + '\u2069';

    /// <summary>Wraps a value embedded in a sentence in bidi-isolation marks (FSI–PDI), so text
    /// from elsewhere (error text, exception messages) keeps its own direction in an RTL line.</summary>
    public static string Isolate(string text) => '\u2068' + text + '\u2069';

    public static string Upper(string text) => text.ToUpper(Culture);

    /// <summary>A date for display, in the UI culture's own conventions.</summary>
    public static string Date(DateTimeOffset when)
    {
        // Farsi and Arabic use full month names and others the abbreviation. Chinese writes its
        // own year, month and day markers.
        var pattern = Language switch
        {
            "zh" => "yyyy年M月d日",
            "fa" or "ar" => "d MMMM yyyy",
            _ => "d MMM yyyy",
        };
        // Converted to the machine's time zone first. If formatting fails, a fixed ISO-style date
        // is used.
        try { return when.ToLocalTime().ToString(pattern, DateCulture); }
        catch { return when.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    /// <summary>A short date for display, in the UI culture's own conventions.</summary>
    public static string ShortDate(DateTimeOffset when)
    {
        var pattern = Language switch
        {
            "zh" => "M月d日",
            "fa" or "ar" => "d MMMM",
            _ => "d MMM",
        };
        // Same rules as Date, without the year.
        try { return when.ToLocalTime().ToString(pattern, DateCulture); }
        catch { return when.ToLocalTime().ToString("MM-dd", CultureInfo.InvariantCulture); }
    }

    /// <summary>A country name for display, in the active language. Names without a
    /// translation stay in English.</summary>
    public static string Country(string countryCode)
    {
        try
        {
            // A code RegionInfo rejects, such as "xx", throws ArgumentException and is shown
            // upper-cased as "XX".
            var name = new RegionInfo(countryCode).EnglishName;
            return CountryNames.Contains(name) ? T(name) : name;
        }
        catch (ArgumentException) { return countryCode.ToUpperInvariant(); }
    }
}
