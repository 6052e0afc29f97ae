/*
 * Checks the app's parsing, naming, crypto and endpoint rules with fixed inputs, then the parts
 * that keep state across the process: the settings file, the chosen language, the endpoint
 * resolver and the shared API client. AppStateTests runs in the AppState collection because each
 * of its tests changes the settings, the environment or a singleton. Tests that change settings or
 * MIRILIO_API_BASE restore them in finally blocks, since later tests read the same values.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MiriLio.App;
using MiriLio.App.Api;
using MiriLio.App.ConnectionTest;

namespace MiriLio.Tests;

/// <summary>
/// Has no collection attribute, so xUnit gives it its own collection and may run it alongside other
/// classes.
/// </summary>
public class AppRulesTests
{
    [Fact]
    public void PublicIpTraceReadsAddressAndCountry()
    {
        // Keys may sit among other lines and end in CRLF, and the country is upper-cased, so
        // loc=de comes back as DE.
        Assert.Equal(new PublicIpTrace.Answer("203.0.113.7", "DE"), PublicIpTrace.Parse("h=x\r\nip=203.0.113.7\r\nloc=de\r\n"));
        // An address with only three parts rejects the whole trace with null, not an answer
        // without an IP.
        Assert.Null(PublicIpTrace.Parse("ip=1.2.3\nloc=DE"));
        // A three-letter country keeps the answer but leaves CountryCode null.
        Assert.Null(PublicIpTrace.Parse("ip=203.0.113.7\nloc=DEU")!.Value.CountryCode);
    }

    [Fact]
    public void MapPlacesProjectsAndNamesNodes()
    {
        // For 43.65, -79.38 the projected point is about (279.5, 140.1), compared to one decimal
        // place.
        var p = MapPlaces.Project(43.65, -79.38);
        Assert.Equal(279.5, p.X, 1);
        Assert.Equal(140.1, p.Y, 1);
        // A city name in the label wins over the country: the unknown code XX with "Toronto East"
        // still lands on Toronto's point.
        Assert.Equal(p, MapPlaces.ForNode("XX", "Toronto East"));
        // With no label the country code decides, ignoring case: "de" maps to the point for 50.11,
        // 8.68.
        Assert.Equal(MapPlaces.Project(50.11, 8.68), MapPlaces.ForNode("de", null));
        // An unknown country with an unknown city gives no point.
        Assert.Null(MapPlaces.ForNode("XX", "Atlantis"));
        // With no first argument the label's trailing number is dropped, so "Toronto 12" becomes
        // "Toronto".
        Assert.Equal("Toronto", MapPlaces.PlaceName(null, "Toronto 12"));
        // A whitespace-only first argument counts as absent, and a label without a separate number
        // comes back whole.
        Assert.Equal("Node7", MapPlaces.PlaceName(" ", "Node7"));
        Assert.Null(MapPlaces.PlaceName(null, null));
    }

    [Fact]
    public void ConnectionTestCryptoOpensTheServersEnvelopeAndRejectsATamperedOne()
    {
        using var client = ConnectionTestCrypto.CreateClientKey();
        using var server = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // The server side is built by hand: its private key and the client's public key give the
        // same raw secret the client will derive.
        var secret = server.DeriveRawSecretAgreement(client.PublicKey);
        // HKDF-SHA256 stretches the secret to a 32-byte AES key; since decryption below succeeds,
        // these salt and info strings are the ones ConnectionTestCrypto uses.
        var key = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
            Encoding.ASCII.GetBytes("talviria-connection-test-v1"), Encoding.ASCII.GetBytes("targets"));
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes("{\"targets\":[]}");
        // One buffer holds the ciphertext in its first plain.Length bytes and the 16-byte GCM tag
        // after it, the layout the envelope's Data carries.
        var data = new byte[plain.Length + 16];
        using (var aes = new AesGcm(key, 16))
            aes.Encrypt(nonce, plain, data.AsSpan(0, plain.Length), data.AsSpan(plain.Length));
        // Version 1, with the server key as SubjectPublicKeyInfo DER and nonce and data in Base64.
        var envelope = new EncryptedEnvelope
        {
            V = 1,
            ServerKey = Convert.ToBase64String(server.ExportSubjectPublicKeyInfo()),
            Nonce = Convert.ToBase64String(nonce),
            Data = Convert.ToBase64String(data),
        };

        Assert.Equal("{\"targets\":[]}", ConnectionTestCrypto.DecryptToString(client, envelope));

        // Flipping one ciphertext bit breaks the GCM tag, so Decrypt throws instead of returning
        // altered text.
        data[0] ^= 1;
        envelope.Data = Convert.ToBase64String(data);
        Assert.ThrowsAny<CryptographicException>(() => ConnectionTestCrypto.Decrypt(client, envelope));
    }

    [Fact]
    public void Iso8601ReadsTimestampsAndRejectsGarbage()
    {
        // Both a Z suffix and an explicit offset with fractional seconds are read, and the +02:00
        // offset is kept rather than turned into UTC.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero), Iso8601.Parse("2026-05-01T12:00:00Z"));
        Assert.Equal(TimeSpan.FromHours(2), Iso8601.Parse("2026-05-01T12:00:00.123+02:00")!.Value.Offset);
        // Free text and null both give null instead of throwing.
        Assert.Null(Iso8601.Parse("next tuesday"));
        Assert.Null(Iso8601.Parse(null));
    }

    [Fact]
    public void DeviceCodeNormalizesGroupsAndLinks()
    {
        // Spaces and dashes are dropped and letters upper-cased, leaving 12 characters.
        Assert.Equal("ZD1234567890", DeviceCode.Normalize(" zd-1234 5678 90 "));
        // For this 12-character code the display form is the two letters, a dash, then groups of
        // 4, 4 and 2 digits.
        Assert.Equal("ZD-1234 5678 90", DeviceCode.Display("zd1234567890"));
        // The grouped form is normalized first, so the link's query carries the bare code.
        Assert.Equal("mirilio://redeem?code=ZD1234567890", DeviceCode.ShareLink("ZD-1234 5678 90"));
    }

    [Fact]
    public void NodeNamingKeepsTwoNodesOfOneCityApart()
    {
        // Two nodes in one city are numbered in list order; Frankfurt, alone in the list, keeps
        // its bare name.
        var a = new VpnNode { Id = "a", CountryCode = "CA", City = "Toronto" };
        var b = new VpnNode { Id = "b", CountryCode = "CA", City = "Toronto" };
        var c = new VpnNode { Id = "c", CountryCode = "DE", City = "Frankfurt" };
        var all = new List<VpnNode> { a, b, c };
        Assert.Equal("Toronto 1", NodeNaming.DisplayName(a, all));
        Assert.Equal("Toronto 2", NodeNaming.DisplayName(b, all));
        Assert.Equal("Frankfurt", NodeNaming.DisplayName(c, all));
        // The flag is built from the letters regardless of case; a code holding a digit gives an
        // empty string.
        Assert.Equal("🇨🇦", NodeNaming.FlagEmoji("ca"));
        Assert.Equal("", NodeNaming.FlagEmoji("C1"));
    }
}

[Collection("AppState")]
public class AppStateTests
{
    [Fact]
    public void SettingsSurviveAReloadAndDefaultWhenMissing()
    {
        Settings.SetString("test_key", "value");
        Settings.SetBool("test_flag", false);
        Settings.SetString("test_prefix_a", "1");
        // Every key starting with test_prefix_ is removed, so test_prefix_a reads back null below.
        Settings.RemoveWithPrefix("test_prefix_");

        // LocalApplicationData resolves under the temporary profile the module initializer set up;
        // reading the file proves the value was written out, not only held in memory.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriLio", "settings.json");
        Assert.Contains("\"test_key\":\"value\"", File.ReadAllText(file));
        Assert.Equal("value", Settings.GetString("test_key"));
        // A stored false beats the true default; the default applies only to a missing key, as
        // never_set shows.
        Assert.False(Settings.GetBool("test_flag", true));
        Assert.Null(Settings.GetString("test_prefix_a"));
        Assert.Null(Settings.GetString("never_set"));
        Assert.True(Settings.GetBool("never_set", true));
        // Setting null removes the value.
        Settings.SetString("test_key", null);
        Assert.Null(Settings.GetString("test_key"));
    }

    [Fact]
    public void LanguagePickIsInForceAndSaved()
    {
        try
        {
            // Persian is right-to-left, and by default the choice is saved under app_language.
            Loc.SetLanguage("fa");
            Assert.Equal(("fa", true, "fa"), (Loc.Language, Loc.IsRightToLeft, Settings.GetString("app_language")));
            Assert.Equal("fa", Loc.Culture.TwoLetterISOLanguageName);
            // Case and a region part are accepted; this saves "ar", as the later check shows.
            Loc.SetLanguage("AR-sa");
            Assert.True(Loc.IsRightToLeft);
            // With persist false the language changes in memory only, so the saved value stays
            // "ar".
            Loc.SetLanguage("zh", persist: false);
            Assert.Equal(("zh", false, "ar"), (Loc.Language, Loc.IsRightToLeft, Settings.GetString("app_language")));
        }
        finally
        {
            // Restores English and the unsaved state so later tests start from the default.
            Loc.SetLanguage("en");
            Settings.Remove("app_language");
        }
    }

    [Fact]
    public async Task EndpointResolverPrefersTheSettingThenTheSetupCode()
    {
        var resolver = new EndpointResolver();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
        try
        {
            // A list with no usable http or https URL is rejected with null; ftp does not count.
            Assert.Null(resolver.ApplyOfflineBootstrap("not a url, ftp://x.example/"));
            // Comma-separated URLs are all accepted, yet nothing is active until ResolveAsync
            // runs.
            var applied = resolver.ApplyOfflineBootstrap("https://a.example/api, http://b.example:8080/");
            Assert.Equal(2, applied!.Count);
            Assert.Null(resolver.ActiveBase);
            // The first URL wins and gains a trailing slash, so relative paths append below /api/.
            Assert.Equal(new Uri("https://a.example/api/"), await resolver.ResolveAsync());
            // A fresh resolver finds the same base, so the list lives in settings, not in one
            // instance.
            Assert.Equal(new Uri("https://a.example/api/"), new EndpointResolver().ActiveBase ?? await new EndpointResolver().ResolveAsync());

            // The environment variable overrides the saved list on the next resolve, even for a
            // resolver that already had an answer.
            Environment.SetEnvironmentVariable("MIRILIO_API_BASE", "http://127.0.0.1:5080");
            Assert.Equal(new Uri("http://127.0.0.1:5080/"), await resolver.ResolveAsync());
            Assert.Equal(new Uri("http://127.0.0.1:5080/"), resolver.ActiveBase);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
            Settings.Remove("api_bootstrap_endpoints");
        }
        // Thanks to the trailing slash, the relative path and its query land under /api/.
        Assert.Equal("https://a.example/api/vpn-configs/7/routes?transport=x",
            EndpointResolver.Combine(new Uri("https://a.example/api/"), "vpn-configs/7/routes?transport=x").ToString());
    }

    [Fact]
    public async Task ApiClientMapsStatusesToApiExceptions()
    {
        // Port 0 lets the system choose a free port; the task below answers one connection per
        // queued reply with raw HTTP.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var replies = new Queue<(string Status, string Body)>(new[]
        {
            ("401 Unauthorized", "{\"error\":\"account_disabled\"}"),
            ("409 Conflict", "{\"error\":\"device_limit_reached\"}"),
            ("500 Oops", "no"),
        });
        var serving = Task.Run(async () =>
        {
            while (replies.TryDequeue(out var reply))
            {
                using var c = await listener.AcceptTcpClientAsync();
                var s = c.GetStream();
                var buf = new byte[8192];
                var read = 0;
                // Reads until the blank line that ends the request headers; anything after it is
                // ignored.
                while (!Encoding.ASCII.GetString(buf, 0, read).Contains("\r\n\r\n"))
                    read += await s.ReadAsync(buf.AsMemory(read));
                // An exact Content-Length plus Connection: close makes each request open a new
                // connection, matching one accept per reply.
                await s.WriteAsync(Encoding.ASCII.GetBytes(
                    $"HTTP/1.1 {reply.Status}\r\nContent-Length: {reply.Body.Length}\r\nConnection: close\r\n\r\n{reply.Body}"));
            }
        });

        // Points the shared client here and drops its cached base so it resolves again.
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", $"http://127.0.0.1:{port}/");
        var api = ApiClient.Shared;
        api.Resolver.Invalidate();
        try
        {
            // A 401 gets a fixed session-expired message and no Code, whatever error the body
            // names.
            var expired = await Assert.ThrowsAsync<ApiException>(() => api.FetchMeAsync("t"));
            Assert.Equal(401, expired.StatusCode);
            Assert.Null(expired.Code);
            Assert.Equal("Session expired. Please sign in again.", expired.Message);

            // Other statuses keep the body's error code and take their message from Humanize.
            var limit = await Assert.ThrowsAsync<ApiException>(() => api.FetchMeAsync("t"));
            Assert.Equal((409, "device_limit_reached"), (limit.StatusCode, limit.Code));
            Assert.Equal(ApiClient.Humanize("device_limit_reached"), limit.Message);
            Assert.StartsWith("You have reached the device limit", limit.Message);

            // A body that is not JSON still yields the status with no code.
            var plain = await Assert.ThrowsAsync<ApiException>(() => api.FetchMeAsync("t"));
            Assert.Equal((500, null), (plain.StatusCode, plain.Code));
            // The three replies are used up, so the accept loop has ended while the listener stays
            // open.
            await serving;

            // The connection is taken but never answered: the client's own timeout is a failure
            // like any other.
            var silent = await Assert.ThrowsAsync<ApiException>(() => api.FetchMeAsync("t"));
            // A failure without any HTTP answer reports status 0 and clears the resolver's active
            // base, so the next call resolves again.
            Assert.Equal(0, silent.StatusCode);
            Assert.Null(api.Resolver.ActiveBase);

            // With the listener stopped the connect itself fails, which also gives 0 and leaves no
            // active base.
            listener.Stop();
            var down = await Assert.ThrowsAsync<ApiException>(() => api.FetchMeAsync("t"));
            Assert.Equal(0, down.StatusCode);
            Assert.Null(api.Resolver.ActiveBase);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
            api.Resolver.Invalidate();
        }
    }
}
