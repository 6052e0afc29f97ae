using System;
using System.IO;
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using MiriLio.App.Api;
using NotifyIcon = H.NotifyIcon.Core.TrayIcon;

namespace MiriLio.App;

/// <summary>
/// MainWindow's icon in the notification area, next to the clock: a left click opens the
/// window; its menu opens the window, disconnects, or quits; its tooltip names the VPN's state.
/// Made on the window's thread, whose message loop then serves the icon and its menu.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    readonly PopupMenu _menu = new();
    readonly PopupMenuItem _open = new();
    readonly PopupMenuItem _toggle = new();
    readonly PopupMenuItem _quit = new();
    // Made by Install, so a failure there stays inside MainWindow's tray setup.
    NotifyIcon? _icon;

    public event EventHandler? OpenRequested;
    public event EventHandler? ToggleRequested;
    public event EventHandler? QuitRequested;

    public void Install()
    {
        _open.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        _toggle.Click += (_, _) => ToggleRequested?.Invoke(this, EventArgs.Empty);
        _quit.Click += (_, _) => QuitRequested?.Invoke(this, EventArgs.Empty);
        _menu.Items.Add(_open);
        _menu.Items.Add(_toggle);
        _menu.Items.Add(new PopupMenuSeparator());
        _menu.Items.Add(_quit);

        var icon = _icon = new NotifyIcon
        {
            Icon = LoadAppIcon(),
            // Version 4 icons hide the plain tooltip unless asked for it.
            UseStandardTooltip = true,
        };
        icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                OpenRequested?.Invoke(this, EventArgs.Empty);
            else if (e.MouseEvent == MouseEvent.IconRightMouseUp)
            {
                // The menu closes on a click elsewhere only when its owner is in front.
                WindowUtilities.SetForegroundWindow(icon.WindowHandle);
                _menu.Show(icon.WindowHandle, e.Point.X, e.Point.Y);
            }
        };
        var vpn = VpnManager.Shared;
        UpdateStatus(vpn.Status, vpn.IsReconnecting, vpn.ConnectedNodeLabel);
        icon.Create();
    }

    /// <summary>The tooltip and the menu's texts, in the current language. Called from the
    /// VPN's events, on any thread.</summary>
    public void UpdateStatus(VpnStatus status, bool reconnecting, string? nodeLabel)
    {
        var state = reconnecting
            ? (VpnManager.Shared.KillSwitchHolding ? Loc.T("Internet blocked until VPN reconnects") : Loc.T("Reconnecting…"))
            : status switch
            {
                VpnStatus.Connected => Loc.T("Protected"),
                VpnStatus.Connecting => Loc.T("Connecting…"),
                VpnStatus.Disconnecting => Loc.T("Disconnecting…"),
                VpnStatus.MethodUnavailable => Loc.T("Method Not Working"),
                _ => Loc.T("Not Protected"),
            };
        // The menu is built from these each time it opens. Only a connection can be ended from
        // here; anything else opens the window.
        _open.Text = Loc.T("Open MiriLio");
        _toggle.Text = status == VpnStatus.Connected ? Loc.T("Disconnect") : Loc.T("Connect…");
        _quit.Text = Loc.T("Quit MiriLio");
        _menu.RightToLeft = Loc.IsRightToLeft;

        var tip = status == VpnStatus.Connected && !string.IsNullOrEmpty(nodeLabel)
            ? $"MiriLio — {state}: {nodeLabel}"
            : $"MiriLio — {state}";
        // The notification area takes at most 127 characters.
        if (tip.Length > 127) tip = tip[..127];
        try
        {
            _icon?.UpdateToolTip(tip);
        }
        catch (InvalidOperationException)
        {
            // The shell refused (restarting, or the icon already disposed on quit): the old text
            // stays, and the VPN event that called this goes on.
        }
    }

    public void ShowNotification(string title, string body) => _icon?.ShowNotification(title, body);

    /// <summary>Removes the icon. Quit calls it before the window's Closed does again.</summary>
    public void Dispose() => _icon?.Dispose();

    /// <summary>The app's icon beside the executable, as the taskbar uses; the stock application
    /// icon when it is missing.</summary>
    static IntPtr LoadAppIcon()
    {
        var ico = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        return File.Exists(ico)
            ? LoadImage(IntPtr.Zero, ico, ImageIcon, 0, 0, LoadFromFile | DefaultSize)
            : LoadIcon(IntPtr.Zero, (IntPtr)ApplicationIcon);
    }

    private const uint ImageIcon = 1;
    private const uint LoadFromFile = 0x10;
    private const uint DefaultSize = 0x40;
    private const int ApplicationIcon = 32512;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr instance, string name, uint type, int width, int height, uint load);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);
}
