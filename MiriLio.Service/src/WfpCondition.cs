using System.Net;
using System.Net.Sockets;

namespace MiriLio.Service;

/// <summary>One condition in a filter's match clause.</summary>
internal abstract record WfpCondition;

/// <summary>Matches the originating executable.</summary>
/// <param name="Path">Path of the executable.</param>
internal sealed record AppIdIs(string Path) : WfpCondition;

/// <summary>Matches traffic on a specific interface.</summary>
/// <param name="Luid">The interface LUID.</param>
internal sealed record LocalInterfaceIs(ulong Luid) : WfpCondition;

/// <summary>Matches loopback-interface traffic.</summary>
internal sealed record IsLoopback : WfpCondition;

/// <summary>Matches traffic whose remote address falls in a subnet.</summary>
/// <param name="Network">Network address.</param>
/// <param name="PrefixLength">CIDR prefix length.</param>
internal sealed record RemoteAddressIn(IPAddress Network, int PrefixLength) : WfpCondition
{
    /// <summary>True if <see cref="Network"/> is IPv6.</summary>
    public bool IsV6 => Network.AddressFamily == AddressFamily.InterNetworkV6;
}

/// <summary>Matches a remote port.</summary>
/// <param name="Port">The port.</param>
internal sealed record RemotePortIs(ushort Port) : WfpCondition;

/// <summary>Matches a local port.</summary>
/// <param name="Port">The port.</param>
internal sealed record LocalPortIs(ushort Port) : WfpCondition;

/// <summary>Matches an IP protocol number.</summary>
/// <param name="Protocol">E.g. 17 for UDP.</param>
internal sealed record ProtocolIs(byte Protocol) : WfpCondition;
