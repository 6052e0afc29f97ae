using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MiriLio.App.Views;

/// <summary>
/// The Time Protected value: how long the tunnel has been up (VpnManager.ConnectedAt), counting
/// up once a second while it is on screen.
/// </summary>
public sealed class ElapsedClock : UserControl
{
    readonly TextBlock _text = Ui.Text("—", 14, "TextBrush", true);
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public ElapsedClock()
    {
        Content = _text;
        _timer.Tick += (_, _) => Show();
        Loaded += (_, _) => { Show(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    void Show()
    {
        // No start time while the tunnel is down; the row is hidden then.
        if (VpnManager.Shared.ConnectedAt is not { } since)
        {
            _text.Text = "—";
            return;
        }
        // Hours keep counting past a day: 27:05:09.
        var up = DateTimeOffset.UtcNow - since;
        _text.Text = ((int)up.TotalHours).ToString(Loc.Culture) + up.ToString(@"\:mm\:ss", Loc.Culture);
    }
}
