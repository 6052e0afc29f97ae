using System;
using Microsoft.UI.Xaml.Controls;

namespace MiriLio.App.Views;

/// <summary>
/// The Connection page: the tools that look at this network — the best-connection scan and the
/// speed test. Each opens on its own screen; the shell does the navigating.
/// </summary>
public sealed class ConnectionView : UserControl
{
    public event EventHandler? BestConnectionRequested;
    public event EventHandler? SpeedTestRequested;

    public ConnectionView()
    {
        var (root, panel) = Ui.Page();
        panel.Children.Add(Ui.PageHeader(Loc.T("Connection")));

        var best = new ToolRow(Ui.GlyphBolt, Ui.Color("RedColor"), Loc.T("best_screen_title"),
            Loc.T("Tries every server and connection method from this network and ranks what answers."),
            (_, _) => BestConnectionRequested?.Invoke(this, EventArgs.Empty));
        var speed = new ToolRow(Ui.GlyphSpeed, Ui.Color("BlueColor"), Loc.T("Speed Test"),
            Loc.T("Measure this connection's download and upload speed."),
            (_, _) => SpeedTestRequested?.Invoke(this, EventArgs.Empty));
        panel.Children.Add(Ui.Card(best.Button, speed.Button));

        Content = root;
    }
}
