using System.Text;

namespace MiriLio.Service;

/// <summary>
/// The service's log: <c>MiriLio\service.log</c> under the service account's local application data
/// (admin-only when the service runs as LocalSystem), echoed to the console under --console.
/// Never throws: any I/O failure drops the message.
/// </summary>
internal static class ServiceLog
{
    private static readonly object LogLock = new();

    /// <summary>Size cap of the log; above it the oldest half is dropped.</summary>
    private const long MaxLogBytes = 2_000_000;

    internal static string LogPath { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "MiriLio", "service.log");

    private static readonly bool Echo =
        Environment.GetCommandLineArgs().Contains("--console", StringComparer.OrdinalIgnoreCase);

    public static void Write(string message)
    {
        var line = $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}";
        try
        {
            if (Echo) Console.Write(line);
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                // Opened per write and shared, so a second process (--clear-kill-switch, a second
                // instance) can append beside the running service.
                using var stream = new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.ReadWrite | FileShare.Delete);
                if (stream.Length > MaxLogBytes)
                {
                    // Keep the newest half, from the first full line on.
                    var keep = new byte[MaxLogBytes / 2];
                    stream.Seek(-keep.Length, SeekOrigin.End);
                    stream.ReadExactly(keep);
                    var cut = Array.IndexOf(keep, (byte)'\n') + 1;
                    stream.SetLength(0);
                    stream.Write(keep, cut, keep.Length - cut);
                }
                stream.Seek(0, SeekOrigin.End);
                stream.Write(Encoding.UTF8.GetBytes(line));
            }
        }
        catch { }
    }
}
