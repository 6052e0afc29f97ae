using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;

namespace MiriLio.App;

/// <summary>
/// This device's identity on the wire: platform + a stable random
/// fingerprint + a hardware-ish display name.
/// </summary>
public static class DeviceIdentity
{
    // Kept in the shared Settings store, not in Credentials.
    private const string FingerprintKey = "device_fingerprint";

    public static string Platform => "windows";

    private static string? _fingerprint;

    /// <summary>Stable per-install id — minted once at random, never derived
    /// from hardware, and reused once saved.</summary>
    public static string Fingerprint
    {
        get
        {
            // Cached for the rest of the process after the first read or mint.
            if (_fingerprint is not null) return _fingerprint;
            var saved = Settings.GetString(FingerprintKey);
            // A blank saved value counts as missing and is replaced.
            if (!string.IsNullOrWhiteSpace(saved))
            {
                _fingerprint = saved;
                return _fingerprint;
            }
            // 16 random bytes become 32 lowercase hex characters.
            var fresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            Settings.SetString(FingerprintKey, fresh);
            _fingerprint = fresh;
            return fresh;
        }
    }

    public static string DeviceName
    {
        get
        {
            // Fallback name when the machine name cannot be read.
            try { return Environment.MachineName; }
            catch { return "Windows PC"; }
        }
    }

    /// <summary>Hardware model, "manufacturer model". Best-effort: WMI can
    /// be slow or unavailable, in which case this is null.</summary>
    public static string? Model
    {
        get
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    var makerRaw = obj["Manufacturer"]?.ToString()?.Trim();
                    var maker = string.IsNullOrWhiteSpace(makerRaw) ? null : makerRaw;
                    var model = obj["Model"]?.ToString()?.Trim();
                    // Blank parts are dropped, so a missing maker yields just the model. The first
                    // row with any text wins.
                    var joined = string.Join(" ", new[] { maker, model }.Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (!string.IsNullOrWhiteSpace(joined)) return joined;
                }
            }
            catch { }
            return null;
        }
    }

    public static string? AppVersion
        => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
}
