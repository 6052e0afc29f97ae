using System.Net;
using IPNetworkInterfaceType = System.Net.NetworkInformation.NetworkInterfaceType;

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
    IPNetworkInterfaceType Type,
    int IPv4Index,
    IPAddress? IPv4,
    int IPv6Index,
    IPAddress? IPv6)
{
    /// <summary>
    /// Computed from Type on every read, so it has no backing field and takes no part in record
    /// equality; every other adapter type counts as non-cellular.
    /// </summary>
    public bool IsCellular => Type is IPNetworkInterfaceType.Wwanpp or IPNetworkInterfaceType.Wwanpp2;
}
