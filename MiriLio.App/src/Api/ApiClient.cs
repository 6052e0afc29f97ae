/*
 * Wraps a JSON HTTP API behind one shared client. Each public method names a relative path and
 * passes an optional body, query, bearer token and headers to SendAsync. SendAsync gets the base
 * URL from the Resolver, sends the request with a 30-second client, and turns HTTP errors into
 * ApiException, running server error codes through Humanize. Transport failures clear the
 * resolver's cached base, so the next call resolves again. The telemetry methods swallow errors.
 * FetchConfigRoutesAsync falls back to the single-URI endpoint unless the failure is an account or
 * device condition.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MiriLio.App.ConnectionTest;

namespace MiriLio.App.Api;

/// <summary>
/// Keeps no per-request state of its own; the only state requests share is the base URL cached
/// inside Resolver.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Callers that use Shared share one Resolver and so one cached base; a separately constructed
    /// ApiClient would resolve and cache on its own.
    /// </summary>
    public static ApiClient Shared { get; } = new ApiClient();
    public EndpointResolver Resolver { get; } = new EndpointResolver();

    public string DeviceFingerprint => DeviceIdentity.Fingerprint;

    /// <summary>
    /// Calls ResolveAsync unconditionally, whereas BaseAsync reuses ActiveBase when it is already
    /// set.
    /// </summary>
    public async Task WarmupAsync() => await Resolver.ResolveAsync().ConfigureAwait(false);

    private async Task<Uri> BaseAsync()
    {
        // Resolves only when ActiveBase is null, for example on first use or after Invalidate has
        // run in the catch block of SendAsync.
        return Resolver.ActiveBase ?? await Resolver.ResolveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Goes through the same lookup as requests, so calling it can trigger a resolve.
    /// </summary>
    public Task<Uri> CurrentBaseUrlAsync() => BaseAsync();

    /// <summary>
    /// Single request pipeline for every endpoint: method defaults to GET, T is the response type,
    /// and Empty marks calls whose response body is ignored.
    /// </summary>
    private async Task<T> SendAsync<T>(
        string path,
        HttpMethod? method = null,
        object? body = null,
        IDictionary<string, string>? query = null,
        string? token = null,
        IDictionary<string, string>? headers = null,
        CancellationToken ct = default)
    {
        var baseUrl = await BaseAsync().ConfigureAwait(false);
        // The path is relative and is joined to the resolved base by the resolver.
        var url = EndpointResolver.Combine(baseUrl, path);
        if (query != null && query.Count > 0)
        {
            // Keys and values are percent-escaped and joined in dictionary enumeration order, e.g.
            // page=2, pageSize=20 becomes "page=2&pageSize=20".
            var qs = string.Join("&", query.Select(
                kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            // Uses "&" if the combined URL already carries a query and "?" otherwise, e.g.
            // ".../devices" with fingerprint abc becomes ".../devices?fingerprint=abc".
            url = new Uri($"{url}{(url.Query.Length > 0 ? "&" : "?")}{qs}");
        }

        // A new client is created per request and disposed when the method returns; its 30-second
        // timeout ends up in the general catch below.
        using var http = Resolver.CreateClient(TimeSpan.FromSeconds(30));
        using var req = new HttpRequestMessage(method ?? HttpMethod.Get, url);
        // The token is sent as "Bearer <token>"; TryAddWithoutValidation skips the typed header
        // parsing.
        if (token != null) req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        // Extra headers such as X-Device-Id from DeviceIdHeader are added after Authorization.
        if (headers != null) foreach (var kv in headers) req.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
        // Only calls with a body get content; it is serialized with the shared Json.Options as
        // UTF-8 application/json.
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body, Json.Options), Encoding.UTF8, "application/json");

        try
        {
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // The whole body is read before the status is checked, so error bodies are available
            // to TryReadError.
            var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            int code = (int)resp.StatusCode;

            // 401 is handled before the general error branch, so any error code in a 401 body is
            // not read or passed on to the exception.
            if (code == 401) throw new ApiException(Loc.T("Session expired. Please sign in again."), 401);
            if (code >= 400)
            {
                var serverCode = TryReadError(data);
                // E.g. 403 with {"error":"device_revoked"} gives the humanized message, status 403
                // and code "device_revoked"; 500 with a non-JSON body gives "Server error 500" and
                // no code.
                throw new ApiException(serverCode == null ? Loc.F("Server error {0}", code) : Humanize(serverCode), code, serverCode);
            }
            // Reached only for success statuses: a 204 or any zero-length body.
            if (data.Length == 0 || code == 204)
            {
                // Empty is returned directly without touching the serializer.
                if (typeof(T) == typeof(Empty)) return (T)(object)new Empty();
                // For non-Empty types, an empty body is read as "{}", so object responses come
                // back with default property values instead of null, and as "[]" for lists.
                return JsonSerializer.Deserialize<T>(typeof(System.Collections.IEnumerable).IsAssignableFrom(typeof(T))
                    ? "[]"u8.ToArray() : "{}"u8.ToArray(), Json.Options)!;
            }
            // A literal JSON null body deserializes to null despite the null-forgiving operator,
            // which is why GetConnectionProbesAsync applies ??.
            return JsonSerializer.Deserialize<T>(data, Json.Options)!;
        }
        catch (ApiException) { throw; }
        // Only the caller's own cancellation; the client's timeout is a failure like any other.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // Any failure that is not an ApiException or the caller's cancellation drops the
            // cached base, so the next call resolves again. Status 0 marks "no HTTP status".
            Resolver.Invalidate();
            // Status 0 carries only the caught exception's message; its type and inner details are
            // not kept.
            throw new ApiException(e.Message, 0);
        }
    }

    /// <summary>
    /// Marker result for endpoints whose response body the caller does not use.
    /// </summary>
    public sealed class Empty { }

    /// <summary>
    /// Checks "error" first, then "message"; the first one present wins. A non-JSON body, a
    /// non-object root or a non-string value throws inside the try and yields null, as does a
    /// property holding JSON null.
    /// </summary>
    private static string? TryReadError(byte[] raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("error", out var error)) return error.GetString();
            if (doc.RootElement.TryGetProperty("message", out var message)) return message.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Known server codes map to localized text; two throttling codes share one message, and any
    /// unknown code is returned unchanged, so the raw code reaches the user.
    /// </summary>
    public static string Humanize(string code) => code switch
    {
        "device_required" => Loc.T("This device is not registered yet. Sign out and back in to register it."),
        "device_limit_reached" => Loc.T("You have reached the device limit for your plan. Remove a device under Profile → Devices, or add one from your account at app.mirilio.com."),
        "device_bound_elsewhere" => Loc.T("This device is already linked to another account."),
        "device_revoked" => Loc.T("This device has been removed from your account. Sign in again to re-register it."),
        "subscription_expired" => Loc.T("Your subscription has expired. Renew it from your account at app.mirilio.com to keep connecting."),
        "subscription_required" => Loc.T("You need an active plan to connect. Choose one from your account at app.mirilio.com."),
        "data_limit_reached" => Loc.T("You have used all the data on your plan."),
        "trial_expired" => Loc.T("Your free trial has ended. Choose a plan from your account at app.mirilio.com to keep connecting."),
        "email_not_verified" => Loc.T("Please verify your email address before connecting. Check your inbox for the verification link."),
        "account_disabled" => Loc.T("This account has been disabled. Please contact support."),
        "too_many_requests" or "too_many_attempts" => Loc.T("Too many attempts. Wait a few minutes and try again."),
        _ => code,
    };

    /// <summary>
    /// Builds a new dictionary on every read from the stored "device_id" setting; when that is
    /// unset or empty the dictionary is empty and no X-Device-Id header is sent.
    /// </summary>
    private Dictionary<string, string> DeviceIdHeader
    {
        get
        {
            var dev = Settings.GetString("device_id");
            if (!string.IsNullOrEmpty(dev)) return new Dictionary<string, string> { ["X-Device-Id"] = dev };
            return new Dictionary<string, string>();
        }
    }

    // ---------------- Auth ----------------
    public Task<LoginResponse> LoginAsync(string email, string password, CancellationToken ct = default)
        => SendAsync<LoginResponse>("auth/login", HttpMethod.Post, new LoginRequest(email, password), ct: ct);

    /// <summary>
    /// Registration returns the same response type as login.
    /// </summary>
    public Task<LoginResponse> RegisterAsync(string email, string password, string? fullName, CancellationToken ct = default)
        => SendAsync<LoginResponse>("auth/register", HttpMethod.Post, new RegisterRequest(email, password, fullName), ct: ct);

    /// <summary>
    /// Sends no token; the device's fingerprint, platform, model and app version travel with the
    /// code.
    /// </summary>
    public Task<LoginResponse> CodeLoginAsync(string code, CancellationToken ct = default)
        => SendAsync<LoginResponse>("auth/code-login", HttpMethod.Post,
            new { code, fingerprint = DeviceFingerprint, platform = DeviceIdentity.Platform,
                  model = DeviceIdentity.Model, appVersion = DeviceIdentity.AppVersion }, ct: ct);

    public Task<Empty> ResendVerificationAsync(string email, CancellationToken ct = default)
        => SendAsync<Empty>("auth/resend-verification", HttpMethod.Post, new ResendVerificationRequest(email), ct: ct);

    /// <summary>
    /// Plain GET authenticated by the bearer token.
    /// </summary>
    public Task<MeResponse> FetchMeAsync(string token, CancellationToken ct = default)
        => SendAsync<MeResponse>("users/me", token: token, ct: ct);

    public Task<Empty> RequestPasswordResetAsync(string email, CancellationToken ct = default)
        => SendAsync<Empty>("auth/forgot-password", HttpMethod.Post, new { email }, ct: ct);

    public Task<Empty> ResetPasswordAsync(string email, string code, string newPassword, CancellationToken ct = default)
        => SendAsync<Empty>("auth/reset-password", HttpMethod.Post, new { email, code, newPassword }, ct: ct);

    public Task<Empty> ChangePasswordAsync(string currentPassword, string newPassword, string token, CancellationToken ct = default)
        => SendAsync<Empty>("users/change-password", HttpMethod.Post, new { currentPassword, newPassword }, token: token, ct: ct);

    /// <summary>
    /// Same path as FetchMeAsync; only the DELETE method distinguishes the call.
    /// </summary>
    public Task<Empty> DeleteAccountAsync(string token, CancellationToken ct = default)
        => SendAsync<Empty>("users/me", HttpMethod.Delete, token: token, ct: ct);

    /// <summary>
    /// Posts an empty JSON object so the request still carries JSON content.
    /// </summary>
    public Task<SsoTokenResponse> CreateSsoTokenAsync(string token, CancellationToken ct = default)
        => SendAsync<SsoTokenResponse>("auth/sso-token", HttpMethod.Post, new { }, token: token, ct: ct);

    public Task<Empty> SetPreferredLanguageAsync(string language, string token, CancellationToken ct = default)
        => SendAsync<Empty>("users/me/language", HttpMethod.Put, new { language }, token: token, ct: ct);

    public Task<NotificationPreferences> FetchNotificationPreferencesAsync(string token, CancellationToken ct = default)
        => SendAsync<NotificationPreferences>("users/me/notification-preferences", token: token, ct: ct);

    /// <summary>
    /// Returns the server's view of the preferences after the update; a 204 reply yields an object
    /// deserialized from "{}".
    /// </summary>
    public Task<NotificationPreferences> SetNotificationPreferencesAsync(bool connectionNotifications, string token, CancellationToken ct = default)
        => SendAsync<NotificationPreferences>("users/me/notification-preferences", HttpMethod.Put,
            new { connectionNotifications }, token: token, ct: ct);

    // ---------------- Configs / Nodes / Subscription ----------------
    public Task<List<VpnConfig>> FetchConfigsAsync(string token, CancellationToken ct = default)
        => SendAsync<List<VpnConfig>>("vpn-configs", token: token, ct: ct);

    /// <summary>
    /// An empty or 204 reply yields an empty list, because list types are deserialized from "[]".
    /// </summary>
    public Task<List<VpnNode>> FetchNodesAsync(string token, CancellationToken ct = default)
        => SendAsync<List<VpnNode>>("nodes", token: token, ct: ct);

    public Task<SubscriptionStatus> FetchSubscriptionStatusAsync(string token, CancellationToken ct = default)
        => SendAsync<SubscriptionStatus>("subscriptions/status", token: token, ct: ct);

    /// <summary>
    /// Carries the device id header; a null label is serialized according to Json.Options.
    /// </summary>
    public Task<VpnConfig> CreateVpnConfigAsync(string nodeId, string subscriptionId, string? label, string token, CancellationToken ct = default)
        => SendAsync<VpnConfig>("vpn-configs", HttpMethod.Post, new { nodeId, subscriptionId, label }, token: token, headers: DeviceIdHeader, ct: ct);

    /// <summary>
    /// Returns one URI for the config; FetchConfigRoutesAsync uses it as its fallback.
    /// </summary>
    public Task<ConfigUriResponse> FetchConfigUriAsync(string configId, string token, CancellationToken ct = default)
        => SendAsync<ConfigUriResponse>($"vpn-configs/{configId}/uri", token: token, headers: DeviceIdHeader, ct: ct);

    /// <summary>Full ranked route list for retry-across-routes. When /routes
    /// is unavailable the call falls back to a synthesized single-element
    /// list from /uri; 401–403/409 are device-owner conditions and rethrow.</summary>
    public async Task<ConfigRoutesResponse> FetchConfigRoutesAsync(string configId, string token, string? preferTransport = null, CancellationToken ct = default)
    {
        try
        {
            // The transport preference is sent only when given, as ?transport=<value>.
            var query = preferTransport != null
                ? new Dictionary<string, string> { ["transport"] = preferTransport }
                : null;
            return await SendAsync<ConfigRoutesResponse>($"vpn-configs/{configId}/routes", token: token,
                query: query, headers: DeviceIdHeader, ct: ct).ConfigureAwait(false);
        }
        catch (ApiException ex) when (ex.StatusCode is (>= 401 and <= 403) or 409 || (ex.StatusCode == 404 && ex.Code != null))
        {
            // A 404 that carries a parsable server code also rethrows, e.g. 404 with
            // {"error":"device_revoked"}. A bare 404 without a code falls through to the fallback
            // below.
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Fallback for every other failure: 5xx errors, other 4xx statuses and status-0
            // transport errors. Only OperationCanceledException is excluded, and SendAsync lets
            // that through only for the caller's own token. If this call fails too, its exception
            // propagates.
            var single = await FetchConfigUriAsync(configId, token, ct).ConfigureAwait(false);
            // The synthesized answer holds one route with transport "reality" and order 0, no
            // speed test host, and PremiumTransport false.
            return new ConfigRoutesResponse
            {
                Label = single.Label,
                Protocol = single.Protocol,
                Routes = new List<ConfigRoute>
                {
                    new ConfigRoute { Transport = "reality", Uri = single.Uri, Order = 0 },
                },
                SpeedTestHost = null,
                PremiumTransport = false,
            };
        }
    }

    /// <summary>Per-attempt telemetry for one route attempt (best effort;
    /// order = zero-based position).</summary>
    public async Task ReportConnectionAttemptAsync(string configId, string transport, int order,
        bool succeeded, string? failureReason, int durationMs, string token,
        string? probeUrl = null, bool? probePassed = null, int? probeMs = null)
    {
        // No cancellation token is passed, and all errors are swallowed; probe fields left at
        // their defaults are sent as null.
        try
        {
            // A transport failure here still clears the resolver's cached base inside SendAsync,
            // even though the error itself is swallowed.
            await SendAsync<Empty>($"vpn-configs/{configId}/attempt", HttpMethod.Post,
                new { transport, order, succeeded, failureReason, durationMs, probeUrl, probePassed, probeMs },
                token: token, headers: DeviceIdHeader).ConfigureAwait(false);
        }
        catch { /* best effort */ }
    }

    /// <summary>This account's connection probes.</summary>
    public async Task<List<ConnectionProbe>> GetConnectionProbesAsync(string token)
    {
        try
        {
            // ?? covers a JSON null body, and any failure also returns an empty list, so callers
            // cannot tell a failure from an account with no probes.
            return await SendAsync<List<ConnectionProbe>>("connection-probes",
                token: token).ConfigureAwait(false) ?? new List<ConnectionProbe>();
        }
        catch { return new List<ConnectionProbe>(); }
    }

    /// <summary>Encrypted measurement targets for the given client key.</summary>
    public Task<EncryptedEnvelope> FetchConnectionTestTargetsAsync(string clientKey, string token,
        CancellationToken ct = default)
        => SendAsync<EncryptedEnvelope>("connection-test/targets", HttpMethod.Post,
            new { clientKey }, token: token, ct: ct);

    /// <summary>
    /// Client diagnostics, correlated to THIS device. Best
    /// effort — a failed report must never disrupt the path it describes.
    /// </summary>
    public async Task ReportClientErrorAsync(string category, string? code, string message,
        string? nodeId = null, string? transport = null,
        IDictionary<string, string>? context = null, string? token = null)
    {
        try
        {
            // The context dictionary is serialized as a nested JSON object. The token is optional;
            // without one, no Authorization header is added.
            await SendAsync<Empty>("client/errors", HttpMethod.Post,
                new
                {
                    category, code, message, nodeId, transport,
                    platform = DeviceIdentity.Platform,
                    appVersion = DeviceIdentity.AppVersion,
                    context,
                },
                token: token, headers: DeviceIdHeader).ConfigureAwait(false);
        }
        catch { /* diagnostics are best-effort by contract */ }
    }

    /// <summary>Attribute the connection to the device it launched from
    /// (node + protocol, with the device id header). Best effort;
    /// fire-and-forget at the call site.</summary>
    public async Task LogVpnConnectAsync(string nodeName, string protocol, string token)
    {
        try
        {
            // The outcome is written to the startup log either way.
            await SendAsync<Empty>("users/vpn-connect", HttpMethod.Post,
                new { nodeName, protocol }, token: token, headers: DeviceIdHeader).ConfigureAwait(false);
            // Logged only when SendAsync returned without throwing; failures go to the catch
            // below, which logs the exception type and message.
            App.LogStartup("vpn-connect reported OK");
        }
        catch (Exception e)
        { App.LogStartup("vpn-connect FAILED: " + e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>Presence ping while the app is running.
    /// Best effort — never blocks VPN control flows.</summary>
    public async Task HeartbeatAsync(string token)
    {
        // Posts with no body; every error is swallowed.
        try { await SendAsync<Empty>("users/heartbeat", HttpMethod.Post, token: token).ConfigureAwait(false); }
        catch { /* best effort */ }
    }

    // ---------------- Notifications ----------------
    public Task<NotificationsResponse> FetchNotificationsAsync(string token, int limit = 50, CancellationToken ct = default)
        => SendAsync<NotificationsResponse>("notifications", query: new Dictionary<string, string> { ["limit"] = limit.ToString() }, token: token, ct: ct);

    /// <summary>
    /// Posts with no body; the Empty result discards any reply.
    /// </summary>
    public Task<Empty> MarkNotificationsReadAsync(string token, CancellationToken ct = default)
        => SendAsync<Empty>("notifications/read", HttpMethod.Post, token: token, ct: ct);

    // ---------------- Diagnostics ----------------
    public async Task<string> SendDiagnosticsAsync(string summary, string appLog, string tunnelLog, string token, CancellationToken ct = default)
    {
        // The OS version string comes from Environment at call time; the other device fields come
        // from DeviceIdentity.
        var body = new
        {
            platform = DeviceIdentity.Platform,
            appVersion = DeviceIdentity.AppVersion,
            osInfo = Environment.OSVersion.VersionString,
            deviceModel = DeviceIdentity.Model,
            summary, appLog, tunnelLog, slotId = "",
        };
        // Unlike the telemetry calls, failures here propagate to the caller as ApiException.
        var rec = await SendAsync<DiagnosticsReceipt>("client/diagnostics", HttpMethod.Post, body, token: token, headers: DeviceIdHeader, ct: ct).ConfigureAwait(false);
        // A 204 reply would produce a receipt deserialized from "{}".
        return rec.Reference;
    }

    // ---------------- Plans / payments / devices ----------------
    public Task<List<ApiPlan>> FetchPlansAsync(CancellationToken ct = default)
        => SendAsync<List<ApiPlan>>("plans", ct: ct);

    /// <summary>
    /// The plan endpoints send no token.
    /// </summary>
    public Task<List<ApiPlan>> FetchTrialPlansAsync(CancellationToken ct = default)
        => SendAsync<List<ApiPlan>>("plans/trial", ct: ct);

    /// <summary>
    /// Uses the same endpoint and result type as FetchPlanExtrasAsync.
    /// </summary>
    public Task<List<PlanExtra>> PlansExtrasAsync(CancellationToken ct = default)
        => SendAsync<List<PlanExtra>>("plans/extras", ct: ct);

    /// <summary>
    /// Sends both paging values as query parameters, e.g. page 1 and size 20 give
    /// "page=1&amp;pageSize=20".
    /// </summary>
    public Task<PaymentHistoryDetailedResponse> PaymentsHistoryDetailedAsync(int page, int pageSize, string token, CancellationToken ct = default)
        => SendAsync<PaymentHistoryDetailedResponse>("payments/history/detailed", token: token,
            query: new Dictionary<string, string> { ["page"] = page.ToString(), ["pageSize"] = pageSize.ToString() }, ct: ct);

    /// <summary>
    /// Sends the same body as TransferDeviceAsync; only the path differs.
    /// </summary>
    public Task<RegisterDeviceResponse> RegisterDeviceAsync(string fingerprint, string platform, string? model, string? appVersion, string token, CancellationToken ct = default)
        => SendAsync<RegisterDeviceResponse>("devices/register", HttpMethod.Post, new { fingerprint, platform, model, appVersion }, token: token, ct: ct);

    public Task<RegisterDeviceResponse> TransferDeviceAsync(string fingerprint, string platform, string? model, string? appVersion, string token, CancellationToken ct = default)
        => SendAsync<RegisterDeviceResponse>("devices/transfer", HttpMethod.Post, new { fingerprint, platform, model, appVersion }, token: token, ct: ct);

    /// <summary>
    /// Filters by fingerprint only when one is given; otherwise there is no query string.
    /// </summary>
    public Task<DevicesListResponse> ListDevicesAsync(string token, string? fingerprint = null, CancellationToken ct = default)
        => SendAsync<DevicesListResponse>("devices", token: token,
            query: fingerprint is null ? null : new Dictionary<string, string> { ["fingerprint"] = fingerprint }, ct: ct);

    /// <summary>
    /// Renaming uses PATCH with a body that holds only the new name.
    /// </summary>
    public Task<Empty> RenameDeviceAsync(string deviceId, string name, string token, CancellationToken ct = default)
        => SendAsync<Empty>($"devices/{deviceId}", HttpMethod.Patch, new { name }, token: token, ct: ct);

    public Task<Empty> RevokeDeviceAsync(string deviceId, string token, CancellationToken ct = default)
        => SendAsync<Empty>($"devices/{deviceId}/revoke", HttpMethod.Post, token: token, ct: ct);

    public Task<GenerateSlotResponse> GenerateSlotAsync(string token, CancellationToken ct = default)
        => SendAsync<GenerateSlotResponse>("devices/slots/generate", HttpMethod.Post, token: token, ct: ct);

    public Task<DeviceCapacityResponse> FetchDeviceCapacityAsync(string token, CancellationToken ct = default)
        => SendAsync<DeviceCapacityResponse>("devices/capacity", token: token, ct: ct);

    /// <summary>
    /// Sends the same device identity fields as CodeLoginAsync, but authenticated with a token.
    /// </summary>
    public Task<Empty> RedeemCodeAsync(string code, string token, CancellationToken ct = default)
        => SendAsync<Empty>("codes/redeem", HttpMethod.Post,
            new { code, fingerprint = DeviceFingerprint, platform = DeviceIdentity.Platform,
                  model = DeviceIdentity.Model, appVersion = DeviceIdentity.AppVersion }, token: token, ct: ct);

    /// <summary>
    /// Posts with no body; the response is ignored.
    /// </summary>
    public Task<Empty> RegenerateSlotCodeAsync(string slotId, string token, CancellationToken ct = default)
        => SendAsync<Empty>($"devices/slots/{slotId}/regenerate-code", HttpMethod.Post, token: token, ct: ct);

    /// <summary>
    /// Same path style as the regenerate call, with DELETE and no body.
    /// </summary>
    public Task<Empty> DeleteSlotAsync(string slotId, string token, CancellationToken ct = default)
        => SendAsync<Empty>($"devices/slots/{slotId}", HttpMethod.Delete, token: token, ct: ct);

    public Task<List<PlanExtra>> FetchPlanExtrasAsync(CancellationToken ct = default)
        => SendAsync<List<PlanExtra>>("plans/extras", ct: ct);
}
