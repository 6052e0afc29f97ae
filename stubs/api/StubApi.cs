// Stands in for the MiriLio API over HTTP: the paths and bodies the app's ApiClient,
// NotificationStream, ProbeRunner and SpeedTestEngine call, served on loopback from StubStore.
// Start it with `dotnet run --project stubs/api -- --urls http://127.0.0.1:5080`, or in process
// with StubApi.StartAsync().
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace MiriLio.Stubs.Api;

/// <summary>A running stand-in: its base URL (ending in "/"), its state and the host to dispose.</summary>
public sealed record StubHost(string BaseUrl, StubStore Store, WebApplication App);

/// <summary>Every request body the app sends, as one bag of optional fields.</summary>
public sealed class Req
{
    public string? Email { get; set; }
    public string? Password { get; set; }
    public string? FullName { get; set; }
    public string? Code { get; set; }
    public string? NewPassword { get; set; }
    public string? CurrentPassword { get; set; }
    public string? Fingerprint { get; set; }
    public string? Platform { get; set; }
    public string? Model { get; set; }
    public string? Language { get; set; }
    public string? Name { get; set; }
    public string? NodeId { get; set; }
    public string? ClientKey { get; set; }
    public bool? ConnectionNotifications { get; set; }
    public string? Category { get; set; }
    public string? Summary { get; set; }
}

public static class StubApi
{
    const string DefaultUrl = "http://127.0.0.1:5080";
    // ConnectionTestCrypto's derivation: the app opens the targets with exactly these.
    static readonly byte[] Salt = Encoding.ASCII.GetBytes("talviria-connection-test-v1");
    static readonly byte[] Info = Encoding.ASCII.GetBytes("targets");

    public static async Task Main(string[] args)
    {
        var app = Build(args, new StubStore(), quiet: false);
        if (app.Configuration["urls"] is null) app.Urls.Add(DefaultUrl);
        await app.RunAsync();
    }

    /// <summary>Starts on 127.0.0.1 (port 0 = any free port) and returns once it listens.</summary>
    public static async Task<StubHost> StartAsync(int port = 0, StubStore? store = null)
    {
        store ??= new StubStore();
        var app = Build([], store, quiet: true);
        app.Urls.Add($"http://127.0.0.1:{port}");
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StubHost(bound.TrimEnd('/') + "/", store, app);
    }

    static WebApplication Build(string[] args, StubStore s, bool quiet)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        if (quiet) builder.Logging.ClearProviders();
        // Speed-test uploads are larger than Kestrel's default body limit.
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        var app = builder.Build();

        // Refusals become {"error":"<code>"} with their status.
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (StubError e) when (!ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = e.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = e.Message });
            }
        });

        string A(HttpRequest r) => s.Authenticate(r.Headers.Authorization.ToString());
        string? Dev(HttpRequest r) => r.Headers["X-Device-Id"].FirstOrDefault();
        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}/";
        var none = Results.NoContent();

        // Auth and account
        app.MapPost("/auth/login", (Req b) => s.Login(b.Email, b.Password));
        app.MapPost("/auth/register", (Req b) => s.Register(b.Email, b.Password, b.FullName));
        app.MapPost("/auth/code-login", (Req b) => s.CodeLogin(b.Code, b.Fingerprint, b.Platform, b.Model));
        app.MapPost("/auth/resend-verification", (Req b) => none);
        app.MapPost("/auth/forgot-password", (Req b) => { s.RequestReset(b.Email); return none; });
        app.MapPost("/auth/reset-password", (Req b) => { s.ResetPassword(b.Email, b.Code, b.NewPassword); return none; });
        app.MapPost("/auth/sso-token", (HttpRequest r) => s.SsoToken(A(r)));
        app.MapGet("/users/me", (HttpRequest r) => s.Me(A(r)));
        app.MapDelete("/users/me", (HttpRequest r) => { s.DeleteAccount(A(r)); return none; });
        app.MapPost("/users/change-password", (HttpRequest r, Req b) => { s.ChangePassword(A(r), b.CurrentPassword, b.NewPassword); return none; });
        app.MapPut("/users/me/language", (HttpRequest r, Req b) => { s.SetLanguage(A(r), b.Language); return none; });
        app.MapGet("/users/me/notification-preferences", (HttpRequest r) => s.NotificationPreferences(A(r)));
        app.MapPut("/users/me/notification-preferences", (HttpRequest r, Req b) => s.NotificationPreferences(A(r), b.ConnectionNotifications ?? true));
        app.MapPost("/users/heartbeat", (HttpRequest r) => { A(r); return none; });
        app.MapPost("/users/vpn-connect", (HttpRequest r) => { s.Seen(A(r), Dev(r)); return none; });

        // Plans and subscription (read only: nothing here grants one)
        app.MapGet("/subscriptions/status", (HttpRequest r) => s.SubscriptionStatus(A(r)));
        app.MapGet("/plans", () => s.PlanList(trialOnly: false));
        app.MapGet("/plans/trial", () => s.PlanList(trialOnly: true));
        app.MapGet("/plans/extras", () => s.PlanExtras());
        app.MapGet("/payments/history/detailed", (HttpRequest r) => { A(r); return new { }; });

        // Nodes, configs, probes, scan targets
        app.MapGet("/nodes", (HttpRequest r) => s.NodeList(A(r)));
        app.MapGet("/vpn-configs", (HttpRequest r) => s.ConfigList(A(r)));
        app.MapPost("/vpn-configs", (HttpRequest r, Req b) => s.CreateConfig(A(r), Dev(r), b.NodeId));
        app.MapGet("/vpn-configs/{id}/routes", (HttpRequest r, string id, string? transport) => s.Routes(A(r), Dev(r), id, transport, Base(r)));
        app.MapGet("/vpn-configs/{id}/uri", (HttpRequest r, string id) => s.ConfigUri(A(r), Dev(r), id));
        app.MapPost("/vpn-configs/{id}/attempt", (HttpRequest r, string id) => { s.Seen(A(r), Dev(r)); return none; });
        app.MapGet("/connection-probes", (HttpRequest r) =>
        {
            A(r);
            return new object[]
            {
                new { url = Base(r) + "__trace", kind = "trace", sortOrder = 0, timeoutMs = 5000, minBytes = (long?)null },
                new { url = Base(r) + "__blocked", kind = "blocked", sortOrder = 1, timeoutMs = 5000, minBytes = (long?)null },
                new { url = Base(r) + "__down?bytes=262144", kind = "throughput", sortOrder = 2, timeoutMs = 10000, minBytes = (long?)262144 },
            };
        });
        app.MapPost("/connection-test/targets", (HttpRequest r, Req b) => Seal(b.ClientKey, s.Targets(A(r))));

        // Devices, slots, codes
        app.MapPost("/devices/register", (HttpRequest r, Req b) => s.RegisterDevice(A(r), b.Fingerprint, b.Platform, b.Model));
        app.MapPost("/devices/transfer", (HttpRequest r, Req b) => s.TransferDevice(A(r), b.Fingerprint, b.Platform, b.Model));
        app.MapGet("/devices", (HttpRequest r, string? fingerprint) => s.ListDevices(A(r), fingerprint));
        app.MapGet("/devices/capacity", (HttpRequest r) => { A(r); return new { }; });
        app.MapMethods("/devices/{id}", ["PATCH"], (HttpRequest r, string id, Req b) => { s.RenameDevice(A(r), id, b.Name); return none; });
        app.MapPost("/devices/{id}/revoke", (HttpRequest r, string id) => { s.RevokeDevice(A(r), id); return none; });
        app.MapPost("/devices/slots/generate", (HttpRequest r) => s.GenerateSlot(A(r)));
        app.MapPost("/devices/slots/{id}/regenerate-code", (HttpRequest r, string id) => { s.RegenerateSlot(A(r), id); return none; });
        app.MapDelete("/devices/slots/{id}", (HttpRequest r, string id) => { s.DeleteSlot(A(r), id); return none; });
        app.MapPost("/codes/redeem", (HttpRequest r, Req b) => { s.Redeem(A(r), b.Code, b.Fingerprint, b.Platform, b.Model); return none; });

        // Notifications and reports
        app.MapGet("/notifications", (HttpRequest r, int? limit) => s.Notifications(A(r), limit ?? 50));
        app.MapPost("/notifications/read", (HttpRequest r) => { s.MarkRead(A(r)); return none; });
        app.MapPost("/client/errors", (Req b) => { s.ClientError(b.Category, b.Code); return none; });
        app.MapPost("/client/diagnostics", (HttpRequest r, Req b) => s.Diagnostics(A(r), b.Summary));

        // Server-sent events: "event: <name>" and an empty data line per event.
        app.MapGet("/user/notifications/stream", async (HttpContext ctx) =>
        {
            var id = A(ctx.Request);
            var ch = s.OpenStream(id);
            try
            {
                ctx.Response.ContentType = "text/event-stream";
                await ctx.Response.Body.FlushAsync();
                await foreach (var name in ch.Reader.ReadAllAsync(ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync($"event: {name}\ndata: {{}}\n\n");
                    await ctx.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException) { }
            finally { s.CloseStream(id, ch); }
        });

        // What ProbeRunner fetches and what SpeedTestEngine measures against.
        app.MapGet("/__trace", (HttpContext ctx) => Results.Text($"ip={ctx.Connection.RemoteIpAddress}\nloc=ZZ\n"));
        app.MapGet("/__blocked", () => none);
        app.MapGet("/__down", async (HttpContext ctx, long bytes) =>
        {
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength = bytes;
            var chunk = new byte[64 * 1024];
            for (long left = bytes; left > 0; left -= chunk.Length)
                await ctx.Response.Body.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, left)), ctx.RequestAborted);
        });
        app.MapPost("/__up", async (HttpContext ctx) =>
        {
            long total = 0;
            var chunk = new byte[64 * 1024];
            for (int n; (n = await ctx.Request.Body.ReadAsync(chunk, ctx.RequestAborted)) > 0;) total += n;
            return Results.Json(new { bytes = total });
        });
        return app;
    }

    /// <summary>
    /// Encrypts the targets for the client's P-256 key: a fresh server key, the raw shared
    /// secret through HKDF-SHA256, AES-256-GCM with the tag after the ciphertext.
    /// </summary>
    static object Seal(string? clientKey, object payload)
    {
        using var client = ECDiffieHellman.Create();
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] secret;
        try
        {
            client.ImportSubjectPublicKeyInfo(Convert.FromBase64String(clientKey ?? ""), out _);
            secret = server.DeriveRawSecretAgreement(client.PublicKey);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            throw new StubError(400, "invalid_client_key");
        }
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, Salt, Info);
        var plain = JsonSerializer.SerializeToUtf8Bytes(payload);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = new byte[plain.Length + 16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length));
        return new
        {
            v = 1,
            serverKey = Convert.ToBase64String(server.ExportSubjectPublicKeyInfo()),
            nonce = Convert.ToBase64String(nonce),
            data = Convert.ToBase64String(data),
        };
    }
}
