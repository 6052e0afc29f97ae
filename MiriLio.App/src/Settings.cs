using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MiriLio.App;

/// <summary>
/// The app's plain preferences, one JSON file (%LocalAppData%\MiriLio\settings.json), kept
/// across runs. Secrets go to Credentials instead. Thread-safe; never throws: a file that cannot
/// be read counts as empty and a failed write is dropped.
/// </summary>
public static class Settings
{
    private static readonly object Lock = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MiriLio", "settings.json");

    /// <summary>Null when the key is missing.</summary>
    public static string? GetString(string key)
    {
        lock (Lock) return Read().GetValueOrDefault(key);
    }

    /// <summary>A null value removes the key.</summary>
    public static void SetString(string key, string? value) => Update(all =>
    {
        if (value is null) all.Remove(key);
        else all[key] = value;
    });

    public static bool GetBool(string key, bool defaultValue) =>
        bool.TryParse(GetString(key), out var value) ? value : defaultValue;

    public static void SetBool(string key, bool value) => SetString(key, value ? "true" : "false");

    public static void Remove(string key) => Update(all => all.Remove(key));

    public static void RemoveWithPrefix(string prefix) => Update(all =>
    {
        foreach (var key in all.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
            all.Remove(key);
    });

    private static Dictionary<string, string> Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(FilePath)) ?? new();
        }
        catch { return new(); }
    }

    private static void Update(Action<Dictionary<string, string>> change)
    {
        lock (Lock)
        {
            try
            {
                var all = Read();
                change(all);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // Written beside the file and moved over it, so a crash never leaves half a file.
                var temp = FilePath + ".tmp";
                File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(all));
                File.Move(temp, FilePath, overwrite: true);
            }
            catch { }
        }
    }
}
