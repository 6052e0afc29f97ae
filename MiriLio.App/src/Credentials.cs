using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiriLio.App;

/// <summary>
/// At-rest encryption for secrets (the access/refresh tokens).
///
/// DPAPI — ProtectedData with CurrentUser scope: each value is encrypted under
/// the signed-in Windows account's key and stored as one file per key under
/// %LocalAppData%\MiriLio.
/// </summary>
public static class Credentials
{
    /// <summary>
    /// Must stay byte-for-byte the same. Files written under other entropy no longer decrypt, and
    /// Get then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MiriLio.v1");

    private static string DirectoryPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MiriLio");

    /// <summary>
    /// The key is used as the file name as is.
    /// </summary>
    private static string PathFor(string key) => Path.Combine(DirectoryPath, key + ".bin");

    /// <summary>
    /// Failures are swallowed, so callers cannot tell that a value was not stored.
    /// </summary>
    public static void Set(string key, string value)
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PathFor(key), data);
        }
        catch
        {
            // no secure storage available — don't crash over it
        }
    }

    /// <summary>
    /// Null for a missing file, and also for one that cannot be read or decrypted, such as one
    /// written by another Windows account.
    /// </summary>
    public static string? Get(string key)
    {
        try
        {
            var path = PathFor(key);
            if (!File.Exists(path)) return null;
            var data = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return null;
        }
    }

    public static void Remove(string key)
    {
        try
        {
            var path = PathFor(key);
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // no secure storage available
        }
    }
}
