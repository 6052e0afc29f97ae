using System.Net.Http;
using MiriLio.App.Api;

namespace MiriLio.App;

/// <summary>
/// The IP address the internet sees on this connection, and which country it's
/// registered to — the homepage card's data.
/// </summary>
public sealed class PublicIp
{
    /// <summary>
    /// One shared instance; the constructor is private.
    /// </summary>
    public static PublicIp Shared { get; } = new();

    private PublicIp() { }

    /// <summary>
    /// Renaming this key loses the stored home country.
    /// </summary>
    private const string HomeCountrySetting = "home_country_code";

    /// The country the direct connection was last seen in, kept across runs.
    public string HomeCountryCode { get; private set; } = Settings.GetString(HomeCountrySetting);

    public string? Ip { get; private set; }
    public string? CountryCode { get; private set; }
    public bool Loading { get; private set; }

    public event EventHandler? Changed;

    /// <summary>
    /// The connection key the current Ip belongs to; null means no usable answer yet.
    /// </summary>
    private string? _answeredFor;
    private string? _lastDirectIp;
    private CancellationTokenSource? _cts;

    /// A key that's the same for every representation of the same connection.
    /// While reconnecting, connecting or disconnecting we don't know yet.
    private static string? CurrentKey(VpnManager vpn)
    {
        if (vpn.IsReconnecting || vpn.Status is VpnStatus.Connecting or VpnStatus.Disconnecting)
            return null;
        if (vpn.Status != VpnStatus.Connected)
            return "direct";
        // ConnectedAt makes a reconnect to the same node and transport count as a new connection.
        // A missing time gives "vpn:0:…".
        return $"vpn:{vpn.ConnectedAt?.ToUnixTimeMilliseconds() ?? 0}:{vpn.ConnectedNodeLabel}:{vpn.ActiveTransport}";
    }

    /// Asks again when the connection has changed since the last answer, or
    /// when forced.
    public async void Refresh(bool force = false)
    {
        var vpn = VpnManager.Shared;
        var key = CurrentKey(vpn);
        if (key is null)
        {
            bool dirty = false;
            // Changed fires only if something visible actually changed.
            if (_cts is not null) { _cts.Cancel(); _cts = null; dirty |= Loading; Loading = false; }
            // The direct answer is kept through transitions; a tunnel answer is dropped.
            if (_answeredFor?.StartsWith("vpn:", StringComparison.Ordinal) == true)
            { Ip = null; CountryCode = null; _answeredFor = null; dirty = true; }
            if (dirty) Changed?.Invoke(this, EventArgs.Empty);
            return;
        }
        bool viaTunnel = vpn.Status == VpnStatus.Connected;
        // Cached only while an Ip exists, so a failed lookup is retried next time.
        if (!force && key == _answeredFor && Ip is not null) return;
        // A forced recheck on the same key keeps the old value on the card while loading.
        if (key != _answeredFor) { Ip = null; CountryCode = null; }

        // The newest request wins; an older one sees its cancellation on return and drops out.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        Loading = true;
        Changed?.Invoke(this, EventArgs.Empty);

        PublicIpTrace.Answer? answer;
        try { answer = await PublicIpLookup.FetchAsync(viaTunnel, cts.Token); }
        catch { answer = null; }

        if (cts.IsCancellationRequested) return;
        // The connection changed mid-fetch. Loading is cleared only if no newer request has taken
        // over.
        if (CurrentKey(vpn) != key) { if (ReferenceEquals(_cts, cts)) { _cts = null; Loading = false; Changed?.Invoke(this, EventArgs.Empty); } return; }

        // A tunnel answer equal to the last direct address means traffic did not go through the
        // tunnel.
        if (viaTunnel && answer is { } tunneled && _lastDirectIp is { } known && tunneled.Ip == known)
        {
            App.LogStartup("public IP: the tunnel answer matched the direct address — not shown");
            answer = null;
        }

        // Only direct answers update the last direct IP and the home country.
        if (!viaTunnel && answer is { } fresh)
        {
            _lastDirectIp = fresh.Ip;
            if (fresh.CountryCode is { } country && country != HomeCountryCode)
            {
                HomeCountryCode = country;
                Settings.SetString(HomeCountrySetting, country);
            }
        }

        Ip = answer?.Ip;
        CountryCode = answer?.CountryCode;
        // A failed lookup leaves no key, so the next Refresh asks again.
        _answeredFor = answer is null ? null : key;
        Loading = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// Blanks the card and cancels any request still in flight — used when the
    /// user stops the tunnel, so an answer measured through it can't land
    /// afterwards and stay there until the next recheck.
    public void Reset()
    {
        _cts?.Cancel();
        Ip = null;
        CountryCode = null;
        _answeredFor = null;
        Loading = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
