using System;

namespace MiriLio.App;

// The startup log, apart from App.xaml.cs so that the app's logic can use it where the XAML
// pages are not built.
public partial class App
{
    private static readonly object LogLock = new();

    /// <summary>Size cap of the startup log; above it the oldest half is
    /// dropped.</summary>
    private const long MaxLogBytes = 2_000_000;

    private static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLio", "startup.log");

    /// <summary>
    /// Never throws: any I/O failure drops the message. The lock only orders writers inside this
    /// process.
    /// </summary>
    internal static void LogStartup(string message)
    {
        try
        {
            lock (LogLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                var logFile = new FileInfo(LogPath);
                // The size is checked before appending, so the file can pass the cap by one
                // message before it is cut back.
                if (logFile.Exists && logFile.Length > MaxLogBytes)
                {
                    // Rotate in place: drop the oldest half, keep what's
                    // recent. One file, bounded, always the latest lines.
                    File.WriteAllText(LogPath, ReadTail(MaxLogBytes / 2));
                }
                File.AppendAllText(LogPath,
                    $"{DateTimeOffset.Now:O}  {message}{Environment.NewLine}");
            }
        }
        catch { }
    }

    /// <summary>Last <paramref name="maxBytes"/> bytes of the startup log, for
    /// the diagnostics report. Aligned to the next full line so the report
    /// never starts with a torn line.</summary>
    internal static string ReadLogTail(long maxBytes)
    {
        try { lock (LogLock) { return ReadTail(maxBytes); } } catch { return ""; }
    }

    private static string ReadTail(long maxBytes)
    {
        if (!File.Exists(LogPath)) return "";
        using var stream = new FileStream(
            LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Example: a 2,100,000-byte log read with maxBytes 1,000,000 starts at byte 1,100,000.
        var start = Math.Max(0, stream.Length - maxBytes);
        stream.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd();
        // Starting mid-file can land inside a line or a multi-byte UTF-8 character. Dropping
        // everything up to the first newline removes both. A tail with no newline is returned
        // whole.
        if (start > 0)
        {
            var firstNewline = text.IndexOf('\n');
            if (firstNewline >= 0) text = text[(firstNewline + 1)..];
        }
        return text;
    }
}
