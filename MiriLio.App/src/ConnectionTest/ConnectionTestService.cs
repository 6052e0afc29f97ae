using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MiriLio.App.ConnectionTest;

/// <summary>
/// Classification of one probe attempt: its status, the TCP and TLS phase timings, and
/// whether it went through the tunnel.
/// </summary>
public readonly record struct ProbeOutcome(
    ProbeStatus Status,
    double? TcpMs,
    double? TlsMs,
    bool ThroughTunnel);

/// <summary>
/// A physical network adapter with its IPv4 and IPv6 interface indexes and addresses.
/// <see cref="IsCellular"/> is decided by the adapter's reported interface type
/// (<c>Wwanpp</c>/<c>Wwanpp2</c>).
/// </summary>
public sealed record PhysicalInterface(
    string Name,
    NetworkInterfaceType Type,
    int IPv4Index,
    IPAddress? IPv4,
    int IPv6Index,
    IPAddress? IPv6)
{
    /// <summary>
    /// Computed from Type on every read, so it has no backing field and takes no part in record
    /// equality; every other adapter type counts as non-cellular.
    /// </summary>
    public bool IsCellular => Type is NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2;
}

/// <summary>Finds the adapter the connection test probes go out through.</summary>
public static class ConnectionTestService
{
    /// <summary>
    /// The adapter VpnManager names the network by (VpnManager.PhysicalAdapter). Null when there
    /// is none. An index the adapter does not have for a family is -1.
    /// </summary>
    public static PhysicalInterface? FindPhysicalInterface()
    {
        try
        {
            var nic = VpnManager.PhysicalAdapter();
            if (nic is null) return null;
            var p = nic.GetIPProperties();
            var addresses = p.UnicastAddresses.Select(u => u.Address).ToList();
            return new PhysicalInterface(
                nic.Name,
                nic.NetworkInterfaceType,
                Index(() => p.GetIPv4Properties()?.Index),
                addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork),
                Index(() => p.GetIPv6Properties()?.Index),
                // A link-local address needs a scope to bind, so only a routable one is used.
                addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal));
        }
        catch
        {
            return null;
        }
    }

    // A family the adapter is not configured for throws rather than returning null.
    static int Index(Func<int?> read)
    {
        try { return read() ?? -1; }
        catch (NetworkInformationException) { return -1; }
    }
}
