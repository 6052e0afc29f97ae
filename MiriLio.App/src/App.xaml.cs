/*
 * Lets only one copy run per computer, then opens the main window. OnLaunched first tries to take
 * a machine-wide mutex, then registers with AppInstance under a fixed key. A launch that finds the
 * key owned by another process passes its activation to that process and exits. A launch that
 * finds the mutex held elsewhere shows a message and exits. Only after these checks does it create
 * and activate the window kept in the static MainWindow property.
 */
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

    public App()
    {
        this.InitializeComponent();
        // Every unhandled exception is logged and marked handled, so the app keeps running instead
        // of terminating.
        this.UnhandledException += (_, e) =>
        {
            LogStartup($"Unhandled: {e.Exception}");
            e.Handled = true;
        };
    }

    // A named machine-wide mutex next to AppInstance.FindOrRegisterForKey:
    // the tunnel is system-wide, so a copy running under another Windows
    // account must also keep this one from starting.
    private static Mutex? _running;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var heldElsewhere = false;
        try
        {
            _running = new Mutex(true, RunningMutexName, out var createdNew);
            // When the name already exists, createdNew is false and this thread does not own the
            // mutex.
            heldElsewhere = !createdNew;
        }
        catch (UnauthorizedAccessException)
        {
            heldElsewhere = true; // held by another account — same outcome
        }
        catch (Exception ex)
        {
            // Any other failure leaves heldElsewhere false, so startup goes on without the
            // machine-wide check.
            LogStartup($"instance lock failed: {ex.Message}");
        }

        try
        {
            var instance = AppInstance.FindOrRegisterForKey(InstanceKey);
            // This check runs before heldElsewhere, so a same-key launch redirects to the running
            // window rather than showing the message box.
            if (!instance.IsCurrent)
            {
                LogStartup($"OnLaunched: already running (pid {instance.ProcessId}) — handing over");
                // Transfer foreground rights so the running copy can bring
                // its window to the front.
                AllowSetForegroundWindow(instance.ProcessId);
                await instance.RedirectActivationToAsync(AppInstance.GetCurrent().GetActivatedEventArgs());
                Environment.Exit(0);
                return;
            }

            if (heldElsewhere)
            {
                LogStartup("OnLaunched: another MiriLio copy holds the machine-wide lock — exiting");
                MessageBoxW(IntPtr.Zero,
                    Loc.T("MiriLio is already running on this computer. Look for its icon next to the clock — it may be hidden under the ^ arrow."),
                    "MiriLio", MB_ICONINFORMATION_OK);
                Environment.Exit(0);
                return;
            }

            // This fires in the running copy when a later launch redirects its activation here.
            instance.Activated += (_, _) =>
            {
                LogStartup("activation redirected from a second launch — showing the window");
                (MainWindow as MainWindow)?.BringToFront();
            };
        }
        catch (Exception ex)
        {
            // A failure here skips both exits and still creates the window.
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
    /// <summary>
    /// MB_OK is zero, so this value is just the information icon with a single OK button.
    /// </summary>
    private const uint MB_ICONINFORMATION_OK = 0x00000040u;
}
