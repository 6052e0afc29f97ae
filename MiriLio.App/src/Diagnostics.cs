using System;
using System.Threading.Tasks;
using MiriLio.App.Api;

namespace MiriLio.App;

/// <summary>Support report: what the app knows plus its own startup log,
/// sent to the server.</summary>
public static class Diagnostics
{
    public sealed class NotSignedInException : Exception { }

    public static async Task<string> SendAsync()
    {
        // Throws before any probe or log line when signed out.
        var token = SessionStore.Shared.AccessToken
            ?? throw new NotSignedInException();

        var vpn = VpnManager.Shared;
        bool serviceAvailable;
        // A failed probe is reported as a missing service.
        try { serviceAvailable = await new TunnelClient().IsServiceAvailableAsync(); }
        catch { serviceAvailable = false; }
        var snapshot = $"status={vpn.Status} transport={vpn.ActiveTransport ?? "-"} "
                     + $"reconnecting={vpn.IsReconnecting} service={(serviceAvailable ? "running" : "missing")} "
                     + $"method={SessionStore.Shared.SelectedProtocol} lang={Loc.Language}";
        // Logged before the tail is read, so the report carries its own snapshot line.
        App.LogStartup($"diagnostics: sending ({snapshot})");

        // At most 200,000 bytes, starting at a full line.
        var log = App.ReadLogTail(200_000);

        // The tunnel service's own log is not readable here, so the report
        // says so instead.
        return await ApiClient.Shared.SendDiagnosticsAsync(snapshot, log,
            "(not included: the tunnel service log is readable by administrators only)",
            token);
    }
}
