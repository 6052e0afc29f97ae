namespace MiriLio.Service;

/// <summary>Snapshot of the engine's wanted state.</summary>
/// <param name="Armed">Whether the filter set should be installed at all.</param>
/// <param name="AllowLan">Whether local-LAN access is preserved.</param>
/// <param name="TunnelLuid">Tunnel adapter LUID, or <c>null</c> while no tunnel is up.</param>
/// <param name="TrustedApps">Executable paths exempt from the kill switch.</param>
/// <param name="DnsResolverApp">The OS DNS resolver executable, or <c>null</c> for any program.</param>
internal sealed record KillSwitchState(
    bool Armed,
    bool AllowLan,
    ulong? TunnelLuid,
    IReadOnlyList<string> TrustedApps,
    string? DnsResolverApp);
