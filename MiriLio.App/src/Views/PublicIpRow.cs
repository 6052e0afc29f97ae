using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// The address the internet sees (PublicIp.Shared) with its country's flag: the VPN's while
/// protected, this network's otherwise. It asks again whenever the VPN status changes, and the
/// recheck button forces a fresh lookup.
/// </summary>
public sealed class PublicIpRow : UserControl
{
    readonly PublicIp _ip = PublicIp.Shared;
    readonly VpnManager _vpn = VpnManager.Shared;
    readonly HomeRow _row = new(Loc.T("VPN IP"), chevron: false);
    readonly Button _recheck;

    public PublicIpRow()
    {
        _recheck = new Button
        {
            Style = Ui.Style("IconButtonStyle"),
            Width = 32,
            Height = 32,
            Content = Ui.Icon("\uE72C", 14, Ui.Brush("MutedBrush")),
        };
        AutomationProperties.SetName(_recheck, Loc.T("Check again"));
        ToolTipService.SetToolTip(_recheck, Loc.T("Check again"));
        _recheck.Click += (_, _) => _ip.Refresh(force: true);
        _row.Trailing.Content = _recheck;
        Content = _row.Root;

        // Both are shared and outlive the row, so the handlers live only while it is loaded.
        Loaded += (_, _) =>
        {
            _ip.Changed += OnIpChanged;
            _vpn.StatusChanged += OnStatusChanged;
            Show();
            _ip.Refresh();
        };
        Unloaded += (_, _) =>
        {
            _ip.Changed -= OnIpChanged;
            _vpn.StatusChanged -= OnStatusChanged;
        };
    }

    void OnIpChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Show);

    // Refresh runs on the UI thread, so its answer and Changed arrive there too.
    void OnStatusChanged(object? sender, VpnStatus status) => DispatcherQueue.TryEnqueue(() =>
    {
        Show();
        _ip.Refresh();
    });

    void Show()
    {
        _row.Title.Text = _vpn.Status == VpnStatus.Connected ? Loc.T("VPN IP") : Loc.T("Your IP");
        _row.Leading.Content = _ip.CountryCode is { Length: > 0 } country
            ? Ui.FlagIcon(Ui.Flag(country))
            : Ui.HomeIcon(Ui.GlyphGlobe, Ui.Color("BlueColor"));
        // An address reads left to right in every language.
        _row.Value.Text = _ip.Ip is { } address ? Loc.Ltr(address)
                        : _ip.Loading ? Loc.T("Checking…")
                        : "—";
        _recheck.IsEnabled = !_ip.Loading;
    }
}
