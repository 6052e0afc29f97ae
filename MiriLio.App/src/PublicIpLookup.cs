/*
 * Finds the node's public address by fetching a trace page over HTTPS and passing the body to
 * PublicIpTrace.Parse. FetchAsync first settles the route: through the tunnel it needs
 * FindTunAdapter to return an adapter, and directly it waits for any such adapter to go away. The
 * adapter, or null, is captured into the handler's ConnectCallback, so each connection is made by
 * ConnectAsync, which pins the socket to the adapter and checks where it left from. Route problems
 * return null, while network errors and cancellation reach the caller.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MiriLio.App;

/// <summary>
/// The node's public IPv4 and country, read from a CDN's <c>/cdn-cgi/trace</c> reflector. Asked either through the tunnel adapter,
/// with the socket bound to the adapter's index and address and the local end point checked after connecting, or directly once the adapter is gone.
/// </summary>
internal static class PublicIpLookup
{
    private const string TraceUrl = "https://www.cloudflare.com/cdn-cgi/trace";

    public static async Task<PublicIpTrace.Answer?> FetchAsync(bool viaTunnel, CancellationToken ct)
    {
        // The adapter is looked up once, and this record is used for every connection the call
        // makes.
        TunAdapter? tun = viaTunnel ? FindTunAdapter() : null;
        if (viaTunnel && tun is null)
        {
            App.LogStartup("public IP: tunnel adapter not found — not asking");
            return null;
        }

        if (!viaTunnel)
        {
            // The adapter may still be going down: give it up to five seconds before asking directly.
            for (int i = 0; i < 10 && FindTunAdapter() is not null; i++)
                await Task.Delay(500, ct).ConfigureAwait(false);
            // After the ten waits, one last check is made: while an adapter is still up, a direct
            // request could leave through it, so nothing is asked.
            if (FindTunAdapter() is not null)
            {
                App.LogStartup("public IP: tunnel adapter still up — not asking directly");
                return null;
            }
        }

        // With no proxy, no redirects and no kept connections, each request opens its own
        // connection through ConnectAsync. The 8-second Timeout bounds both the connect and the
        // whole request.
        using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false, ConnectTimeout = Timeout, PooledConnectionLifetime = TimeSpan.Zero, ConnectCallback = (context, token) => ConnectAsync(context.DnsEndPoint, tun, token) };
        using var http = new HttpClient(handler) { Timeout = Timeout };
        http.DefaultRequestHeaders.ConnectionClose = true;
        return PublicIpTrace.Parse(await http.GetStringAsync(TraceUrl, ct).ConfigureAwait(false));
    }

    private static async ValueTask<Stream> ConnectAsync(DnsEndPoint endpoint, TunAdapter? tun, CancellationToken ct)
    {
        // Through the tunnel only IPv4 addresses are tried, matching the IPv4 address the socket
        // is bound to. Directly, every address DNS returns is tried. An empty list ends in the
        // IOException below.
        IPAddress[] addresses = tun is null
            ? await Dns.GetHostAddressesAsync(endpoint.Host, ct).ConfigureAwait(false)
            : (await Dns.GetHostAddressesAsync(endpoint.Host, AddressFamily.InterNetwork, ct).ConfigureAwait(false)).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
        // Addresses are tried in order, and only the last failure is kept to be rethrown if none
        // connects.
        Exception? last = null;
        foreach (var address in addresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                if (tun is not null)
                {
                    // IP_UNICAST_IF takes the interface index in network byte order. Binding to
                    // the adapter's address then fixes the source address.
                    socket.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)UnicastInterfaceOption, IPAddress.HostToNetworkOrder(tun.Index));
                    socket.Bind(new IPEndPoint(tun.Address, 0));
                }
                await socket.ConnectAsync(new IPEndPoint(address, endpoint.Port), ct).ConfigureAwait(false);
                if (tun is not null)
                {
                    // The local address the connection got is compared with the adapter's, after
                    // unmapping an IPv4-mapped IPv6 form. A mismatch counts as this address
                    // failing.
                    var local = (socket.LocalEndPoint as IPEndPoint)?.Address;
                    if (local is null || !(local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local).Equals(tun.Address))
                        throw new IOException("the request did not leave through the tunnel");
                }
                // The stream owns the socket, so disposing it closes the socket.
                return new NetworkStream(socket, true);
            }
            catch (Exception e) when (e is not OperationCanceledException) { socket.Dispose(); last = e; }
            catch { socket.Dispose(); throw; }
        }
        throw last ?? new IOException($"no address for {endpoint.Host}");
    }

    internal const int UnicastInterfaceOption = 31; // IPPROTO_IP / IP_UNICAST_IF
    private const string TunInterfaceName = "CyberPort";

    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>The tunnel adapter's interface index and its IPv4 address.</summary>
    private sealed record TunAdapter(int Index, IPAddress Address);

    private static TunAdapter? FindTunAdapter()
    {
        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                // An adapter matches by exact name, or by either name appearing in its
                // description, compared without case.
                if (!adapter.Name.Equals(TunInterfaceName, StringComparison.OrdinalIgnoreCase) && !(adapter.Description ?? "").Contains(TunInterfaceName, StringComparison.OrdinalIgnoreCase) && !(adapter.Description ?? "").Contains("Wintun", StringComparison.OrdinalIgnoreCase)) continue;
                var properties = adapter.GetIPProperties();
                var address = properties.UnicastAddresses.Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && IsTunNetwork(a));
                if (address is null) continue;
                // An adapter that vanished between the enumeration and this query is gone, not an error: keep enumerating.
                int index;
                try { index = properties.GetIPv4Properties()?.Index ?? -1; }
                catch (NetworkInformationException) { continue; }
                // -1 stands for missing IPv4 properties.
                if (index < 0) continue;
                return new TunAdapter(index, address);
            }
        }
        catch { }
        // Any failure while enumerating is swallowed and reads as no adapter.
        return null;
    }

    // The tunnel's network, 172.19.0.0/30.
    internal static bool IsTunNetwork(IPAddress a)
    {
        var bytes = a.GetAddressBytes();
        return bytes.Length == 4 && bytes[0] == 172 && bytes[1] == 19 && bytes[2] == 0 && bytes[3] < 4;
    }
}
