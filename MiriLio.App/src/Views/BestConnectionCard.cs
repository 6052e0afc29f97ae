/*
 * Shows the best-connection scan's idle screen: a short explanation, a speed-test toggle, a Start
 * button and a card for the shared scanner's last result. Start passes the toggle's state to the
 * scanner, and the card listens to the scanner's Changed only while loaded. Each change is moved
 * onto the UI thread, and the result card is rebuilt once no scan is running. The result's Connect
 * raises ConnectRequested with that result's node and transport for the parent to act on.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using MiriLio.App.ConnectionTest;

namespace MiriLio.App.Views;

/// <summary>
/// The Best Connection screen while idle: what the scan does, whether to test speeds too, the
/// button that starts it, and the last scan's winner with its own Connect.
/// </summary>
public sealed class BestConnectionCard : UserControl
{
    /// <summary>
    /// Shared scanner state outlives this card; the card only reads it and calls Start.
    /// </summary>
    readonly BestConnectionScanner _scanner = BestConnectionScanner.Shared;
    readonly ToggleSwitch _speed = BestUi.BrandToggle();
    /// <summary>
    /// Holds the last-result card, which ShowLast replaces outright. IsTabStop is off so keyboard
    /// focus goes to the Connect button inside, not to this container.
    /// </summary>
    readonly ContentControl _lastHost = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };

    /// The last result's Connect was clicked. The parent carries it out.
    public event EventHandler<(string NodeId, string Transport)>? ConnectRequested;

    public BestConnectionCard()
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BestUi.Text(Loc.T("Find the connection that works best here"), 16, "TextBrush", bold: true, wrap: true));
        stack.Children.Add(BestUi.Text(Loc.T("Every server is tried with every connection method, straight from this network, and ranked by how quickly it answers."), 13, "MutedBrush", wrap: true));

        // The speed choice; the scanner keeps it for Scan again.
        var speedRow = new Grid { ColumnSpacing = 12 };
        // The star column takes the remaining width, so the auto-width toggle stays at the right
        // edge and the two texts wrap beside it.
        speedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        speedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var speedText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        speedText.Children.Add(BestUi.Text(Loc.T("Also test speed"), 13.5, wrap: true));
        speedText.Children.Add(BestUi.Text(Loc.T("Connects to the fastest few in turn, so the VPN pauses while it runs."), 12, "MutedBrush", wrap: true));
        speedRow.Children.Add(speedText);
        // The toggle starts from the scanner's remembered choice; the new choice reaches the
        // scanner only when Start is clicked.
        _speed.IsOn = _scanner.IncludeSpeed;
        AutomationProperties.SetName(_speed, Loc.T("Also test speed"));
        Grid.SetColumn(_speed, 1);
        speedRow.Children.Add(_speed);
        stack.Children.Add(speedRow);

        var start = new Button
        {
            Style = BestUi.Style("PrimaryButtonStyle"),
            Content = Loc.T("Start scan"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        start.Click += (_, _) => _scanner.Start(_speed.IsOn);
        stack.Children.Add(start);

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(new Border { Style = BestUi.Style("CardStyle"), Child = stack });
        panel.Children.Add(_lastHost);
        Content = panel;

        // The last result changes when a scan ends or the account signs out, so it is redrawn on
        // each entry and after each scan.
        Loaded += (_, _) =>
        {
            // Paired with the Unloaded unsubscribe, so the shared scanner does not keep calling a
            // card that is off screen.
            _scanner.Changed += OnChanged;
            ShowLast();
        };
        Unloaded += (_, _) => _scanner.Changed -= OnChanged;
    }

    /// <summary>
    /// Nothing is redrawn while a scan is busy, so the previous result stays shown until the scan
    /// ends.
    /// </summary>
    void OnChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        if (!_scanner.IsBusy) ShowLast();
    });

    void ShowLast()
    {
        // With no result, the host is emptied and only the scan card shows.
        if (_scanner.LastResult is not { } last)
        {
            _lastHost.Content = null;
            return;
        }

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BestUi.Text(Loc.Upper(Loc.T("Last scan")) + " · " + BestUi.Ago(last.At), 11.5, "MutedBrush", bold: true));

        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Three columns: the flag and the figures take their own width, and the name fills what is
        // left.
        row.Children.Add(BestUi.Text(BestUi.Flag(last.CountryCode), 24));

        var name = new StackPanel { Spacing = 6 };
        name.Children.Add(BestUi.Text(last.NodeName, 15, "TextBrush", bold: true, wrap: true));
        name.Children.Add(BestUi.MethodChip(last.Transport));
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        var figures = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        figures.Children.Add(BestUi.Text(BestUi.Ms(last.TcpMs), 13.5, "TextBrush", bold: true));
        // The download figure appears only when the result carries one.
        if (last.DownMbps is { } down)
            figures.Children.Add(BestUi.Text("↓ " + BestUi.Mbps(down), 12, "MutedBrush"));
        Grid.SetColumn(figures, 2);
        row.Children.Add(figures);
        stack.Children.Add(row);

        // The connection already in use can't be connected again.
        bool current = _scanner.IsCurrentConnection(last.NodeId, last.NodeName, last.Transport);
        // ShowLast also runs from Loaded, which does not check IsBusy. A card that loads mid-scan
        // therefore draws a disabled button, and the redraw after the scan enables it.
        var connect = new Button
        {
            Style = BestUi.Style("PrimaryButtonStyle"),
            Content = Loc.T(current ? "best_connected" : "best_connect"),
            IsEnabled = !current && !_scanner.IsBusy,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 150,
        };
        AutomationProperties.SetName(connect, $"{Loc.T(current ? "best_connected" : "best_connect")}: {last.NodeName}, {BestUi.Method(last.Transport)}");
        // The handler captures this drawn result, so a click reports the row the user saw, even if
        // LastResult has changed since.
        connect.Click += (_, _) => ConnectRequested?.Invoke(this, (last.NodeId, last.Transport));
        stack.Children.Add(connect);

        _lastHost.Content = new Border { Style = BestUi.Style("CardStyle"), Child = stack };
    }
}
