using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MiriLio.App;

/// <summary>Application entry point.</summary>
public partial class App : Application
{
    public static Window? MainWindow { get; private set; }

    private static readonly object LogLock = new();

    /// <summary>Size cap of the startup log; above it the oldest half is
    /// dropped.</summary>
    private const long MaxLogBytes = 2_000_000;

    private static string LogPath => System.IO.Path.Combine(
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
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                var size = new System.IO.FileInfo(LogPath);
                // The size is checked before appending, so the file can pass the cap by one
                // message before it is cut back.
                if (size.Exists && size.Length > MaxLogBytes)
                {
                    // Rotate in place: drop the oldest half, keep what's
                    // recent. One file, bounded, always the latest lines.
                    System.IO.File.WriteAllText(LogPath, ReadTail(MaxLogBytes / 2));
                }
                System.IO.File.AppendAllText(LogPath,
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
        if (!System.IO.File.Exists(LogPath)) return "";
        using var stream = new System.IO.FileStream(
            LogPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
        // Example: a 2,100,000-byte log read with maxBytes 1,000,000 starts at byte 1,100,000.
        var start = Math.Max(0, stream.Length - maxBytes);
        stream.Seek(start, System.IO.SeekOrigin.Begin);
        using var reader = new System.IO.StreamReader(stream);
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

    public App()
    {
        this.InitializeComponent();
        this.UnhandledException += (_, e) =>
        {
            LogStartup($"Unhandled: {e.Exception}");
            // Every unhandled UI exception is marked handled, so it is logged and the process
            // keeps running.
            e.Handled = true;
        };
    }

    // A named machine-wide mutex next to AppInstance.FindOrRegisterForKey:
    // the tunnel is system-wide, so a copy running under another Windows
    // account must also keep this one from starting.
    private static Mutex? _running;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // True when another process had already created the mutex. If creating it fails for any
        // other reason, launch goes on without the machine-wide check.
        var owner = false;
        try
        {
            _running = new Mutex(true, RunningMutexName, out var createdNew);
            owner = !createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            owner = true; // held by another account — same outcome
        }
        catch (Exception ex)
        {
            LogStartup($"instance lock failed: {ex.Message}");
        }

        try
        {
            var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
            if (!instance.IsCurrent)
            {
                LogStartup($"OnLaunched: already running (pid {instance.ProcessId}) — handing over");
                // Transfer foreground rights so the running copy can bring
                // its window to the front.
                AllowSetForegroundWindow(instance.ProcessId);
                await instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
                // Exit right after the handover so no second window is created.
                Environment.Exit(0);
                return;
            }

            // This is checked after the redirect, so a second launch by the same user hands over
            // to the running window instead of getting this message box.
            if (owner)
            {
                LogStartup("OnLaunched: another MiriLio copy holds the machine-wide lock — exiting");
                MessageBoxW(IntPtr.Zero,
                    Loc.T("MiriLio is already running on this computer. Look for its icon next to the clock — it may be hidden under the ^ arrow."),
                    "MiriLio", MB_ICONINFORMATION_OK);
                Environment.Exit(0);
                return;
            }

            // Only the first instance subscribes. Later launches reach it through this event.
            instance.Activated += (_, _) =>
            {
                LogStartup("activation redirected from a second launch — showing the window");
                (MainWindow as MainWindow)?.BringToFront();
            };
        }
        catch (Exception ex)
        {
            // A failed check is only logged; the window is still created below.
            LogStartup($"single-instance check failed: {ex.Message}");
        }

        try
        {
            LogStartup("OnLaunched: creating window");
            MainWindow = new MainWindow();
            MainWindow.Activate();
            LogStartup("OnLaunched: window activated");
        }
        catch (Exception ex)
        {
            LogStartup($"OnLaunched FAILED: {ex}");
            throw;
        }
    }

    private const string InstanceKey = "MiriLio.Main";
    // Machine-wide name: one copy per computer, not per Windows user.
    private const string RunningMutexName = @"Global\MiriLio.App.Running";

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
    private const uint MB_ICONINFORMATION_OK = 0x00000040u;
}
