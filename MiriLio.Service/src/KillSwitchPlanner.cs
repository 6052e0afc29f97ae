namespace MiriLio.Service;

using System.Linq;
using System.Net;

/// <summary>
/// Turns the kill switch state into the WFP filters to install, and describes those filters
/// for the log and for change detection.
/// </summary>
internal static class KillSwitchPlanner
{
    // The weights are the policy; every rung stays below `WeightLoopback`.
    internal const byte WeightLoopback = 15;
    /// <summary>
    /// Higher weight wins in WFP arbitration: permits sit above the block-DNS rule, which sits
    /// above LAN and DNS-while-down permits, all above the block-all at 0.
    /// </summary>
    internal const byte WeightTrustedApp = 14;
    internal const byte WeightTunnel = 13;
    /// <summary>
    /// Above the LAN permit, so DNS to a local-network server outside the tunnel is still blocked.
    /// </summary>
    internal const byte WeightBlockDnsOutsideTunnel = 12;
    internal const byte WeightLinkPlumbing = 11;
    internal const byte WeightLan = 10;
    /// <summary>
    /// Lowest permit, so any block of a higher weight overrides DNS while the tunnel is down.
    /// </summary>
    internal const byte WeightDnsWhileDown = 9;
    internal const byte WeightBlockAll = 0;

    /// <summary>
    /// IANA protocol numbers, matched against WFP's protocol field.
    /// </summary>
    internal const byte ProtocolTcp = 6;
    internal const byte ProtocolUdp = 17;
    internal const byte ProtocolIcmpV6 = 58;

    /// <summary>
    /// Local-network ranges: private, link-local, multicast and broadcast for IPv4;
    /// link-local, multicast and unique-local for IPv6.
    /// </summary>
    internal static readonly IReadOnlyList<(IPAddress Network, int Prefix)> LanV4 =
    [
        (IPAddress.Parse("10.0.0.0"), 8),
        (IPAddress.Parse("172.16.0.0"), 12),
        (IPAddress.Parse("192.168.0.0"), 16),
        (IPAddress.Parse("169.254.0.0"), 16),
        (IPAddress.Parse("224.0.0.0"), 4),
        (IPAddress.Parse("255.255.255.255"), 32)
    ];

    /// <summary>
    /// fc00::/7 covers unique-local fc00:: through fdff::.
    /// </summary>
    internal static readonly IReadOnlyList<(IPAddress Network, int Prefix)> LanV6 =
    [
        (IPAddress.Parse("fe80::"), 10),
        (IPAddress.Parse("ff00::"), 8),
        (IPAddress.Parse("fc00::"), 7)
    ];

    /// <summary>
    /// Link-local addresses and link-scope multicast, which neighbour discovery needs.
    /// </summary>
    internal static readonly IReadOnlyList<(IPAddress Network, int Prefix)> NdpV6 = [(IPAddress.Parse("fe80::"), 10), (IPAddress.Parse("ff02::"), 16)];

    private static void Permit(string name, byte weight, WfpCondition[] conditions, List<WfpFilter> filters, WfpLayer layer) => filters.Add(new WfpFilter(name, layer, WfpAction.Permit, weight, conditions));

    /// <summary>
    /// The filters for a state, layer by layer and highest weight first, so the same state always
    /// gives the same names in the same order. Unarmed plans nothing.
    /// </summary>
    internal static IReadOnlyList<WfpFilter> Plan(KillSwitchState state)
    {
        var filters = new List<WfpFilter>();
        if (!state.Armed)
            return filters;

        foreach (var layer in new[] { WfpLayer.ConnectV4, WfpLayer.AcceptV4, WfpLayer.ConnectV6, WfpLayer.AcceptV6 })
        {
            var v6 = layer is WfpLayer.ConnectV6 or WfpLayer.AcceptV6;
            var connect = layer is WfpLayer.ConnectV4 or WfpLayer.ConnectV6;

            Permit("loopback", WeightLoopback, [new IsLoopback()], filters, layer);
            foreach (var app in state.TrustedApps)
                Permit("trusted " + Path.GetFileName(app), WeightTrustedApp, [new AppIdIs(app)], filters, layer);
            if (state.TunnelLuid is { } luid)
            {
                Permit("tunnel", WeightTunnel, [new LocalInterfaceIs(luid)], filters, layer);
                // DNS leaves only through the tunnel while it is up; connect layers only.
                if (connect)
                    foreach (var protocol in new[] { ProtocolUdp, ProtocolTcp })
                        filters.Add(new WfpFilter("block DNS outside tunnel", layer, WfpAction.Block,
                            WeightBlockDnsOutsideTunnel, [new RemotePortIs(53), new ProtocolIs(protocol)]));
            }

            // DHCP (v4 client 68, server 67; v6 client 546, server 547) and, on v6, neighbour discovery.
            Permit("DHCP", WeightLinkPlumbing,
                [new ProtocolIs(ProtocolUdp), new LocalPortIs((ushort)(v6 ? 546 : 68)), new RemotePortIs((ushort)(v6 ? 547 : 67))],
                filters, layer);
            if (v6)
                foreach (var (network, prefix) in NdpV6)
                    Permit("NDP", WeightLinkPlumbing, [new ProtocolIs(ProtocolIcmpV6), new RemoteAddressIn(network, prefix)],
                        filters, layer);

            if (state.AllowLan)
                foreach (var (network, prefix) in v6 ? LanV6 : LanV4)
                    Permit("LAN", WeightLan, [new RemoteAddressIn(network, prefix)], filters, layer);

            // With no resolver known, DNS while down is allowed from any program.
            if (state.TunnelLuid is null && connect)
                foreach (var protocol in new[] { ProtocolUdp, ProtocolTcp })
                    Permit("DNS while down", WeightDnsWhileDown, state.DnsResolverApp is null
                            ? [new RemotePortIs(53), new ProtocolIs(protocol)]
                            : [new AppIdIs(state.DnsResolverApp), new RemotePortIs(53), new ProtocolIs(protocol)],
                        filters, layer);

            filters.Add(new WfpFilter("block all", layer, WfpAction.Block, WeightBlockAll, []));
        }
        return filters;
    }

    /// <summary>
    /// This text doubles as the change-detection signature, so any field it leaves out is invisible
    /// to reapply decisions.
    /// </summary>
    public static string Describe(WfpFilter f) => $"{f.Layer} {f.Action.ToString().ToLowerInvariant()} w{f.Weight} {f.Name}" + (f.Conditions.Count == 0 ? "" : " [" + string.Join(" & ", f.Conditions.Select(Describe)) + "]");

    private static string Describe(WfpCondition c) => c switch
    {
        AppIdIs a => "app=" + a.Path,
        LocalInterfaceIs l => $"if=0x{l.Luid:X}",
        IsLoopback => "loopback",
        RemoteAddressIn r => $"remote={r.Network}/{r.PrefixLength}",

        RemotePortIs r => $"rport={r.Port}",
        LocalPortIs l => $"lport={l.Port}",
        ProtocolIs p => "proto=" + ProtocolName(p.Protocol),
        _ => c.GetType().Name
    };

    private static string ProtocolName(byte protocol) => protocol switch
    {
        ProtocolTcp => "tcp",
        ProtocolUdp => "udp",
        ProtocolIcmpV6 => "icmpv6",
        _ => protocol.ToString()
    };

    /// <summary>
    /// Order-sensitive: the same filters in another order give a different signature and cause a
    /// reapply.
    /// </summary>
    public static string Signature(IReadOnlyList<WfpFilter> plan) => string.Join("\n",
        plan.Select(Describe));
}
