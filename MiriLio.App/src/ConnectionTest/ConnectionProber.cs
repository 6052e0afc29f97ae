using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace MiriLio.App.ConnectionTest;

/// <summary>
/// One TCP (+TLS) probe of a candidate's real endpoint, bound to the physical interface the way
/// PublicIpLookup binds to the tunnel: IP_UNICAST_IF with the interface index (Windows' option, so
/// only there), a bind to the interface's address, and the local end point checked after
/// connecting. Ok = connected (and handshake done); Dns = no address; Refused = connection refused;
/// Blocked = host or network unreachable; Timeout = no answer within the budget; DpiBlocked = TCP up
/// but the handshake reset or cut; NotMatching = handshake done but the certificate is not for the
/// SNI. Network failures are outcomes, never exceptions; only cancellation throws.
/// </summary>
public static class ConnectionProber
{
    // TCP connect and TLS handshake together.
    static readonly TimeSpan Budget = TimeSpan.FromSeconds(5);

    public static async Task<ProbeOutcome> ProbeAsync(string host, int port, bool tls, string? sni,
        PhysicalInterface via, DnsCache dns, CancellationToken ct)
    {
        // Only addresses of a family the interface has an address for can go out through it.
        var addresses = (await dns.ResolveAsync(host, ct)).Where(a => LocalFor(via, a) is not null).ToList();
        if (addresses.Count == 0) return new(ProbeStatus.Dns, null, null, false);

        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(Budget);
        var clock = new Stopwatch();
        Socket? socket = null;
        var failure = ProbeStatus.Timeout;
        // The next address is tried after a failure; the budget running out ends the walk.
        foreach (var address in addresses)
        {
            var s = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // IP_UNICAST_IF takes the IPv4 index in network byte order, IPV6_UNICAST_IF the IPv6
                // index as it is.
                if (OperatingSystem.IsWindows())
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                        s.SetSocketOption(SocketOptionLevel.IP, (SocketOptionName)PublicIpLookup.UnicastInterfaceOption, IPAddress.HostToNetworkOrder(via.IPv4Index));
                    else
                        s.SetSocketOption(SocketOptionLevel.IPv6, (SocketOptionName)PublicIpLookup.UnicastInterfaceOption, via.IPv6Index);
                }
                s.Bind(new IPEndPoint(LocalFor(via, address)!, 0));
                clock.Restart();
                await s.ConnectAsync(new IPEndPoint(address, port), budget.Token);
                socket = s;
                break;
            }
            catch (SocketException e)
            {
                s.Dispose();
                failure = e.SocketErrorCode switch
                {
                    SocketError.ConnectionRefused => ProbeStatus.Refused,
                    SocketError.HostUnreachable or SocketError.NetworkUnreachable => ProbeStatus.Blocked,
                    _ => ProbeStatus.Timeout,
                };
            }
            catch
            {
                s.Dispose();
                ct.ThrowIfCancellationRequested();
                // The budget ran out.
                return new(ProbeStatus.Timeout, null, null, false);
            }
        }
        if (socket is null) return new(failure, null, null, false);

        var tcpMs = clock.Elapsed.TotalMilliseconds;
        var local = (socket.LocalEndPoint as IPEndPoint)?.Address;
        // A local end on the tunnel's network means the probe did not take the physical path.
        var throughTunnel = local is not null && PublicIpLookup.IsTunNetwork(local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local);
        if (!tls)
        {
            socket.Dispose();
            return new(ProbeStatus.Ok, tcpMs, null, throughTunnel);
        }

        // Any certificate is taken; only whether it names the SNI counts.
        var nameMatches = true;
        using var ssl = new SslStream(new NetworkStream(socket, true), false, (_, _, _, errors) =>
        {
            nameMatches = (errors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0;
            return true;
        });
        try
        {
            clock.Restart();
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = sni ?? host }, budget.Token);
        }
        catch (Exception e)
        {
            ct.ThrowIfCancellationRequested();
            // No answer within the budget is a timeout; a reset or a cut handshake is taken for DPI.
            return new(e is OperationCanceledException ? ProbeStatus.Timeout : ProbeStatus.DpiBlocked, tcpMs, null, throughTunnel);
        }
        return new(nameMatches ? ProbeStatus.Ok : ProbeStatus.NotMatching, tcpMs, clock.Elapsed.TotalMilliseconds, throughTunnel);
    }

    static IPAddress? LocalFor(PhysicalInterface via, IPAddress remote) =>
        remote.AddressFamily == AddressFamily.InterNetwork ? via.IPv4 : via.IPv6;
}

/// <summary>
/// Resolves each host once per scan: probes of the same host share the first lookup. A host that
/// does not resolve gives no addresses.
/// </summary>
public sealed class DnsCache
{
    readonly ConcurrentDictionary<string, Task<IPAddress[]>> _lookups = new(StringComparer.OrdinalIgnoreCase);

    // The shared lookup is not tied to one probe's token; each caller stops waiting on its own.
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct) =>
        _lookups.GetOrAdd(host, LookupAsync).WaitAsync(ct);

    static async Task<IPAddress[]> LookupAsync(string host)
    {
        try { return await Dns.GetHostAddressesAsync(host); }
        catch { return []; }
    }
}
