// Stands in for the MiriLio API's server side: accounts, bearer tokens, subscriptions, devices,
// device slots and their codes, VPN configs, the node list, notifications and the event stream.
// Everything is in memory behind one lock. Billing stays in force: no HTTP path grants a
// subscription; only Grant, called in process (by a test), does.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace MiriLio.Stubs.Api;

/// <summary>A VPN node the stand-in hands out; its methods become routes and scan targets.</summary>
public sealed record StubNode(string Id, string CountryCode, string City, string Name, string Address,
    IReadOnlyList<StubMethod> Methods, bool IsOnline = true, int Load = 20, double AutoScore = 50);

/// <summary>One way into a node: the transport key the app knows ("reality", "trojan", "shadowsocks").</summary>
public sealed record StubMethod(string Transport, int Port, bool Tls, string? Sni = null);

public sealed record StubPlan(string Id, string Name, bool IsTrial, int? DisconnectIntervalMinutes,
    bool PremiumTransport, int MaxDevices, int? PriceExtraDeviceCents);

/// <summary>An error answer: the HTTP status and the body's "error" string.</summary>
public sealed class StubError(int status, string error) : Exception(error)
{
    public int Status { get; } = status;
}

public sealed class StubStore
{
    /// <summary>Devices an account without a plan may register.</summary>
    const int UnpaidMaxDevices = 1;
    const string ShadowDomain = "@members.mirilio.local";
    static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);
    static readonly TimeSpan ResetCodeLifetime = TimeSpan.FromMinutes(15);

    sealed class Account
    {
        public string Id = "", Email = "";
        public byte[]? Salt, Hash;
        public bool Verified, ConnectionNotifications = true;
        public string? FullName, Language, SlotId, ResetCode;
        public DateTimeOffset ResetExpires;
        public Subscription? Sub;
        public readonly List<(string Title, string Body, bool Read)> Notices = new();
        public readonly List<Channel<string>> Streams = new();
        public readonly Queue<DateTimeOffset> TargetCalls = new();
    }
    sealed record Subscription(string Id, StubPlan Plan, DateTimeOffset ExpiresAt)
    {
        public bool Active => ExpiresAt > DateTimeOffset.UtcNow;
    }
    sealed class Device
    {
        public string Id = "", AccountId = "", Fingerprint = "", Name = "", Platform = "", Status = "active";
        public string? SlotId;
        public DateTimeOffset LastSeen = DateTimeOffset.UtcNow;
    }
    sealed class Slot { public string Id = "", OwnerId = "", Code = ""; }
    sealed class Config { public string Id = "", AccountId = "", NodeId = "", DeviceId = "", Secret = ""; }

    readonly object _lock = new();
    readonly Dictionary<string, Account> _accounts = new();
    readonly Dictionary<string, (string AccountId, DateTimeOffset Expires)> _tokens = new();
    readonly List<Device> _devices = new();
    readonly List<Slot> _slots = new();
    readonly List<Config> _configs = new();
    readonly Dictionary<string, string> _diagnostics = new();
    readonly List<string> _clientErrors = new();

    public IReadOnlyList<StubPlan> Plans { get; } = new List<StubPlan>
    {
        new("trial", "Free trial", true, 60, false, 1, null),
        new("basic", "Basic", false, null, false, 3, 299),
        new("premium", "Premium", false, null, true, 5, 199),
    };

    /// <summary>The node list. Every address is loopback; a test may replace the list with its own.</summary>
    public IReadOnlyList<StubNode> Nodes { get; set; } = new List<StubNode>
    {
        new("de-fra-1", "DE", "Frankfurt", "Frankfurt 1", "127.0.0.1",
            [new("reality", 20443, true, "www.microsoft.com"), new("trojan", 20444, true, "fra1.mirilio.test"), new("shadowsocks", 20445, false)]),
        new("nl-ams-1", "NL", "Amsterdam", "Amsterdam 1", "127.0.0.1",
            [new("reality", 20453, true, "www.microsoft.com"), new("trojan", 20454, true, "ams1.mirilio.test")], Load: 45, AutoScore: 60),
        new("ca-tor-1", "CA", "Toronto", "Toronto 1", "127.0.0.1",
            [new("reality", 20463, true, "www.microsoft.com")], Load: 75, AutoScore: 120),
    };

    /// <summary>connection-test/targets calls allowed per account per minute; one more answers 429.</summary>
    public int TargetsPerMinute { get; set; } = 6;

    // ---------------- In-process calls (tests) ----------------

    /// <summary>The only way to a subscription: a plan for the given number of days (negative = already expired).</summary>
    public void Grant(string email, string planId, int days = 30)
    {
        lock (_lock)
        {
            var plan = Plans.First(p => p.Id == planId);
            Find(email).Sub = new Subscription(NewId("s_"), plan, DateTimeOffset.UtcNow.AddDays(days));
        }
    }

    /// <summary>Stands for the link in the verification email being opened.</summary>
    public void VerifyEmail(string email)
    {
        lock (_lock) { var a = Find(email); a.Verified = true; PushLocked(a, "email_verified"); }
    }

    /// <summary>The code the reset email would carry, or null when none is pending.</summary>
    public string? ResetCode(string email)
    {
        lock (_lock) return Find(email).ResetCode;
    }

    /// <summary>A message from an admin: stored unread and announced on the event stream.</summary>
    public void Notify(string email, string title, string body)
    {
        lock (_lock) { var a = Find(email); a.Notices.Add((title, body, false)); PushLocked(a, "admin_message"); }
    }

    /// <summary>Sends an event ("force_disconnect", "trial_disconnect:30", ...) to the account's streams.</summary>
    public void Push(string email, string eventName)
    {
        lock (_lock) PushLocked(Find(email), eventName);
    }

    public string? DiagnosticSummary(string reference)
    {
        lock (_lock) return _diagnostics.GetValueOrDefault(reference);
    }

    /// <summary>"category/code" of every client error reported so far.</summary>
    public IReadOnlyList<string> ClientErrors
    {
        get { lock (_lock) return _clientErrors.ToList(); }
    }

    // ---------------- Auth ----------------

    public object Register(string? email, string? password, string? fullName)
    {
        lock (_lock)
        {
            email = email?.Trim() ?? "";
            if (!email.Contains('@')) throw new StubError(400, "Enter a valid email address.");
            CheckPassword(password);
            if (_accounts.ContainsKey(Key(email))) throw new StubError(409, "An account with this email already exists.");
            var a = new Account { Id = NewId("u_"), Email = email, FullName = fullName };
            SetPassword(a, password!);
            _accounts[Key(email)] = a;
            return LoginLocked(a);
        }
    }

    public object Login(string? email, string? password)
    {
        lock (_lock)
        {
            var a = _accounts.GetValueOrDefault(Key(email ?? ""));
            // A wrong password is not a 401: the app reads 401 as an expired session.
            if (a?.Hash is null || !PasswordMatches(a, password ?? "")) throw new StubError(400, "Invalid email or password.");
            return LoginLocked(a);
        }
    }

    /// <summary>Signs a device in with a slot code, as the code's member account.</summary>
    public object CodeLogin(string? code, string? fingerprint, string? platform, string? model)
    {
        lock (_lock)
        {
            var slot = UsableSlot(code);
            var email = slot.Id + ShadowDomain;
            if (!_accounts.TryGetValue(Key(email), out var shadow))
                _accounts[Key(email)] = shadow = new Account { Id = NewId("u_"), Email = email, Verified = true };
            Bind(slot, shadow, fingerprint, platform, model);
            return LoginLocked(shadow);
        }
    }

    /// <summary>Puts this device on the plan behind the code, for the signed-in account.</summary>
    public void Redeem(string accountId, string? code, string? fingerprint, string? platform, string? model)
    {
        lock (_lock) Bind(UsableSlot(code), ById(accountId), fingerprint, platform, model);
    }

    /// <summary>The account id for a bearer token; 401 when it is missing, unknown or expired.</summary>
    public string Authenticate(string? authorization)
    {
        lock (_lock)
        {
            var token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..] : "";
            if (_tokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow && _accounts.Values.Any(a => a.Id == t.AccountId))
                return t.AccountId;
            throw new StubError(401, "unauthorized");
        }
    }

    public object Me(string accountId)
    {
        lock (_lock) return new { isVerified = ById(accountId).Verified };
    }

    /// <summary>Always succeeds, so the answer does not tell which emails are registered. No email is sent.</summary>
    public void RequestReset(string? email)
    {
        lock (_lock)
        {
            if (email is null || !_accounts.TryGetValue(Key(email), out var a) || a.Hash is null) return;
            a.ResetCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            a.ResetExpires = DateTimeOffset.UtcNow + ResetCodeLifetime;
        }
    }

    /// <summary>A used code is gone; the account's sessions end with the old password.</summary>
    public void ResetPassword(string? email, string? code, string? newPassword)
    {
        lock (_lock)
        {
            var a = _accounts.GetValueOrDefault(Key(email ?? ""));
            if (a?.ResetCode is null || a.ResetCode != code || a.ResetExpires < DateTimeOffset.UtcNow)
                throw new StubError(400, "That code is not valid or has expired.");
            CheckPassword(newPassword);
            SetPassword(a, newPassword!);
            a.ResetCode = null;
            foreach (var t in _tokens.Where(t => t.Value.AccountId == a.Id).ToList()) _tokens.Remove(t.Key);
        }
    }

    public void ChangePassword(string accountId, string? current, string? updated)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            if (a.Hash is null || !PasswordMatches(a, current ?? "")) throw new StubError(400, "Your current password is not correct.");
            CheckPassword(updated);
            SetPassword(a, updated!);
        }
    }

    /// <summary>Removes the account with its sessions, devices, slots and configs.</summary>
    public void DeleteAccount(string accountId)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            _accounts.Remove(Key(a.Email));
            foreach (var t in _tokens.Where(t => t.Value.AccountId == a.Id).ToList()) _tokens.Remove(t.Key);
            var slots = _slots.Where(s => s.OwnerId == a.Id).Select(s => s.Id).ToHashSet();
            _devices.RemoveAll(d => d.AccountId == a.Id);
            foreach (var d in _devices.Where(d => d.SlotId is { } s && slots.Contains(s))) d.Status = "revoked";
            _slots.RemoveAll(s => s.OwnerId == a.Id);
            _configs.RemoveAll(c => c.AccountId == a.Id);
            foreach (var s in a.Streams) s.Writer.TryComplete();
        }
    }

    public object SsoToken(string accountId)
    {
        lock (_lock) { ById(accountId); return new { ssoToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)) }; }
    }

    public void SetLanguage(string accountId, string? language)
    {
        lock (_lock) ById(accountId).Language = language;
    }

    public object NotificationPreferences(string accountId, bool? connectionNotifications = null)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            if (connectionNotifications is { } on) a.ConnectionNotifications = on;
            return new { connectionNotifications = a.ConnectionNotifications };
        }
    }

    // ---------------- Subscription and plans ----------------

    public object SubscriptionStatus(string accountId)
    {
        lock (_lock)
        {
            var s = EffectiveSub(ById(accountId));
            return new
            {
                id = s?.Id ?? "",
                isActive = s?.Active == true,
                isExpired = s is { Active: false },
                planId = s?.Plan.Id,
                planName = s?.Plan.Name,
                premiumTransport = s?.Plan.PremiumTransport == true,
                expiresAt = s is null ? null : Iso(s.ExpiresAt),
            };
        }
    }

    public object PlanList(bool trialOnly) => Plans.Where(p => !trialOnly || p.IsTrial)
        .Select(p => new { id = p.Id, isTrial = p.IsTrial, disconnectIntervalMinutes = p.DisconnectIntervalMinutes }).ToList();

    public object PlanExtras() => Plans.Select(p => new { planId = p.Id, priceExtraDeviceCents = p.PriceExtraDeviceCents }).ToList();

    // ---------------- Devices and slots ----------------

    /// <summary>
    /// A fingerprint already active on another account is bound elsewhere; one active here is
    /// returned as it is; a new one needs a free device on the plan.
    /// </summary>
    public object RegisterDevice(string accountId, string? fingerprint, string? platform, string? model)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            var d = ActiveDevice(fingerprint);
            if (d is not null && d.AccountId != a.Id) throw new StubError(409, "device_bound_elsewhere");
            if (d is null)
            {
                if (Remaining(a) <= 0) throw new StubError(403, "device_limit_reached");
                d = NewDevice(a, fingerprint, platform, model, null);
            }
            d.LastSeen = DateTimeOffset.UtcNow;
            return new { device = DeviceJson(d, null) };
        }
    }

    /// <summary>Takes this fingerprint away from any other account, then registers it here.</summary>
    public object TransferDevice(string accountId, string? fingerprint, string? platform, string? model)
    {
        lock (_lock)
        {
            foreach (var d in _devices.Where(d => d.Fingerprint == fingerprint && d.Status == "active" && d.AccountId != accountId))
                d.Status = "revoked";
            return RegisterDevice(accountId, fingerprint, platform, model);
        }
    }

    public object ListDevices(string accountId, string? fingerprint)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            return new
            {
                devices = _devices.Where(d => d.AccountId == a.Id).Select(d => DeviceJson(d, fingerprint)).ToList(),
                maxDevices = MaxDevices(a),
                extraSlots = _slots.Where(s => s.OwnerId == a.Id).Select(SlotJson).ToList(),
                remainingCapacity = Remaining(a),
            };
        }
    }

    public void RenameDevice(string accountId, string deviceId, string? name)
    {
        lock (_lock) { var d = OwnDevice(accountId, deviceId); if (!string.IsNullOrWhiteSpace(name)) d.Name = name.Trim(); }
    }

    /// <summary>The account's own device, or one holding a slot it owns. A slot's code becomes free again.</summary>
    public void RevokeDevice(string accountId, string deviceId)
    {
        lock (_lock)
        {
            var d = _devices.FirstOrDefault(d => d.Id == deviceId &&
                (d.AccountId == accountId || _slots.Any(s => s.Id == d.SlotId && s.OwnerId == accountId)))
                ?? throw new StubError(404, "device not found");
            d.Status = "revoked";
            if (d.SlotId is { } slot && ById(d.AccountId).SlotId == slot) ById(d.AccountId).SlotId = null;
        }
    }

    /// <summary>A slot takes one free device of an active plan.</summary>
    public object GenerateSlot(string accountId)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            if (EffectiveSub(a) is not { Active: true }) throw new StubError(402, "subscription_required");
            if (Remaining(a) <= 0) throw new StubError(403, "device_limit_reached");
            var s = new Slot { Id = NewId("sl_"), OwnerId = a.Id, Code = NewCode() };
            _slots.Add(s);
            return new { slot = SlotJson(s) };
        }
    }

    public void RegenerateSlot(string accountId, string slotId)
    {
        lock (_lock) FreeSlot(accountId, slotId).Code = NewCode();
    }

    public void DeleteSlot(string accountId, string slotId)
    {
        lock (_lock) _slots.Remove(FreeSlot(accountId, slotId));
    }

    // ---------------- Nodes and configs ----------------

    public object NodeList(string accountId)
    {
        lock (_lock)
        {
            ById(accountId);
            return Nodes.Select(n => new
            {
                id = n.Id, countryCode = n.CountryCode, city = n.City, displayName = n.Name,
                isOnline = n.IsOnline, load = n.Load, autoScore = n.AutoScore,
            }).ToList();
        }
    }

    public object ConfigList(string accountId)
    {
        lock (_lock) return _configs.Where(c => c.AccountId == accountId).Select(ConfigJson).ToList();
    }

    /// <summary>One config per node and device; the device must be registered and the plan active.</summary>
    public object CreateConfig(string accountId, string? deviceId, string? nodeId)
    {
        lock (_lock)
        {
            var a = ById(accountId);
            var d = CheckAccess(a, deviceId);
            if (!Nodes.Any(n => n.Id == nodeId)) throw new StubError(404, "node not found");
            var c = _configs.FirstOrDefault(c => c.AccountId == a.Id && c.NodeId == nodeId && c.DeviceId == d.Id);
            if (c is null)
                _configs.Add(c = new Config { Id = Guid.NewGuid().ToString(), AccountId = a.Id, NodeId = nodeId!, DeviceId = d.Id, Secret = NewId("") });
            return ConfigJson(c);
        }
    }

    /// <summary>Every method of the config's node as a share link; a preferred transport goes first.</summary>
    public object Routes(string accountId, string? deviceId, string configId, string? prefer, string speedTestHost)
    {
        lock (_lock)
        {
            var (a, c, n) = ConfigFor(accountId, deviceId, configId);
            var methods = n.Methods.OrderBy(m => m.Transport == prefer ? 0 : 1).ToList();
            return new
            {
                label = n.Name,
                protocol = methods.Count == 0 ? "" : ProtocolOf(methods[0]),
                routes = methods.Select((m, i) => new { transport = m.Transport, uri = ShareLink(c, n, m), order = i }).ToList(),
                speedTestHost,
                premiumTransport = EffectiveSub(a)?.Plan.PremiumTransport == true,
            };
        }
    }

    public object ConfigUri(string accountId, string? deviceId, string configId)
    {
        lock (_lock)
        {
            var (_, c, n) = ConfigFor(accountId, deviceId, configId);
            if (n.Methods.Count == 0) throw new StubError(404, "no config route for this node");
            return new { label = n.Name, protocol = ProtocolOf(n.Methods[0]), uri = ShareLink(c, n, n.Methods[0]) };
        }
    }

    /// <summary>The node list as ConnectionTestTargets' plaintext, after the per-minute limit.</summary>
    public object Targets(string accountId)
    {
        lock (_lock)
        {
            var calls = ById(accountId).TargetCalls;
            var now = DateTimeOffset.UtcNow;
            while (calls.Count > 0 && calls.Peek() < now.AddMinutes(-1)) calls.Dequeue();
            if (calls.Count >= TargetsPerMinute) throw new StubError(429, "too_many_requests");
            calls.Enqueue(now);
            return new
            {
                v = 1,
                nodes = Nodes.Where(n => n.IsOnline).Select(n => new
                {
                    nodeId = n.Id, name = n.Name, address = n.Address, countryCode = n.CountryCode, city = n.City,
                    methods = n.Methods.Select(m => new { transport = m.Transport, port = m.Port, tls = m.Tls, sni = m.Sni }).ToList(),
                }).ToList(),
                generatedAt = Iso(now),
            };
        }
    }

    /// <summary>Connecting counts as the device being seen.</summary>
    public void Seen(string accountId, string? deviceId)
    {
        lock (_lock)
        {
            ById(accountId);
            var d = _devices.FirstOrDefault(d => d.Id == deviceId && d.AccountId == accountId);
            if (d is not null) d.LastSeen = DateTimeOffset.UtcNow;
        }
    }

    // ---------------- Notifications and reports ----------------

    public object Notifications(string accountId, int limit)
    {
        lock (_lock)
        {
            var n = ById(accountId).Notices;
            return new
            {
                items = n.AsEnumerable().Reverse().Take(limit).Select(x => new { title = x.Title, body = x.Body }).ToList(),
                unreadCount = n.Count(x => !x.Read),
            };
        }
    }

    public void MarkRead(string accountId)
    {
        lock (_lock)
        {
            var n = ById(accountId).Notices;
            for (var i = 0; i < n.Count; i++) n[i] = n[i] with { Read = true };
        }
    }

    public Channel<string> OpenStream(string accountId)
    {
        lock (_lock) { var ch = Channel.CreateUnbounded<string>(); ById(accountId).Streams.Add(ch); return ch; }
    }

    public void CloseStream(string accountId, Channel<string> ch)
    {
        lock (_lock) _accounts.Values.FirstOrDefault(a => a.Id == accountId)?.Streams.Remove(ch);
    }

    public object Diagnostics(string accountId, string? summary)
    {
        lock (_lock)
        {
            ById(accountId);
            var reference = "MLD-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            _diagnostics[reference] = summary ?? "";
            return new { reference };
        }
    }

    public void ClientError(string? category, string? code)
    {
        lock (_lock) _clientErrors.Add($"{category}/{code}");
    }

    // ---------------- Rules ----------------

    object LoginLocked(Account a)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow + TokenLifetime;
        _tokens[token] = (a.Id, expires);
        return new { tokens = new { accessToken = token, expiresAt = Iso(expires) }, email = a.Email, userId = a.Id, isVerified = a.Verified };
    }

    /// <summary>The account's own plan while it runs, else the plan behind a redeemed slot.</summary>
    Subscription? EffectiveSub(Account a)
    {
        if (a.Sub is { Active: true }) return a.Sub;
        var slot = _slots.FirstOrDefault(s => s.Id == a.SlotId);
        var viaSlot = slot is null ? null : _accounts.Values.FirstOrDefault(o => o.Id == slot.OwnerId)?.Sub;
        return viaSlot is { Active: true } ? viaSlot : a.Sub;
    }

    int MaxDevices(Account a) => EffectiveSub(a) is { Active: true } s ? s.Plan.MaxDevices : UnpaidMaxDevices;

    /// <summary>Own active devices and every slot (used or not) take one device of the plan each.</summary>
    int Remaining(Account a) => MaxDevices(a)
        - _devices.Count(d => d.AccountId == a.Id && d.Status == "active" && d.SlotId is null)
        - _slots.Count(s => s.OwnerId == a.Id);

    Slot UsableSlot(string? code)
    {
        var normalized = new string((code ?? "").Trim().ToUpperInvariant().Where(ch => ch != ' ' && ch != '-').ToArray());
        var slot = _slots.FirstOrDefault(s => s.Code == normalized) ?? throw new StubError(404, "invalid_code");
        if (ById(slot.OwnerId).Sub is not { Active: true }) throw new StubError(403, "subscription_expired");
        return slot;
    }

    /// <summary>The slot's device is this fingerprint's, on this account; one device per slot.</summary>
    void Bind(Slot slot, Account a, string? fingerprint, string? platform, string? model)
    {
        var holder = _devices.FirstOrDefault(d => d.SlotId == slot.Id && d.Status == "active");
        if (holder is not null && holder.Fingerprint != fingerprint) throw new StubError(409, "code_in_use");
        var d = ActiveDevice(fingerprint);
        if (d is not null && d.AccountId != a.Id) throw new StubError(409, "device_bound_elsewhere");
        if (d is null) NewDevice(a, fingerprint, platform, model, slot.Id);
        else d.SlotId = slot.Id;
        a.SlotId = slot.Id;
    }

    /// <summary>The checks before handing out a config: a live device of this account, a verified email, an active plan.</summary>
    Device CheckAccess(Account a, string? deviceId)
    {
        var d = _devices.FirstOrDefault(d => d.Id == deviceId && d.AccountId == a.Id) ?? throw new StubError(403, "device_required");
        if (d.Status != "active") throw new StubError(403, "device_revoked");
        if (!a.Verified) throw new StubError(403, "email_not_verified");
        var s = EffectiveSub(a);
        if (s is not { Active: true }) throw new StubError(402, s is null ? "subscription_required" : "subscription_expired");
        return d;
    }

    (Account, Config, StubNode) ConfigFor(string accountId, string? deviceId, string configId)
    {
        var a = ById(accountId);
        var c = _configs.FirstOrDefault(c => c.Id == configId && c.AccountId == a.Id) ?? throw new StubError(404, "config not found");
        var n = Nodes.FirstOrDefault(n => n.Id == c.NodeId) ?? throw new StubError(404, "config not found");
        CheckAccess(a, deviceId);
        return (a, c, n);
    }

    static string ProtocolOf(StubMethod m) => m.Transport switch
    {
        "trojan" => "trojan",
        "shadowsocks" => "shadowsocks",
        _ => "vless",
    };

    /// <summary>vless (reality), trojan or ss share links, with the config's own credentials.</summary>
    static string ShareLink(Config c, StubNode n, StubMethod m)
    {
        var at = $"{n.Address}:{m.Port}";
        var label = "#" + Uri.EscapeDataString(n.Name);
        var sni = Uri.EscapeDataString(m.Sni ?? "");
        switch (ProtocolOf(m))
        {
            case "trojan":
                return $"trojan://{c.Secret}@{at}?security=tls&sni={sni}&type=tcp{label}";
            case "shadowsocks":
                var user = Convert.ToBase64String(Encoding.UTF8.GetBytes("chacha20-ietf-poly1305:" + c.Secret)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return $"ss://{user}@{at}{label}";
            default:
                var key = SHA256.HashData(Encoding.UTF8.GetBytes(n.Id));
                var pbk = Convert.ToBase64String(key).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var sid = Convert.ToHexString(key, 0, 4).ToLowerInvariant();
                return $"vless://{c.Id}@{at}?encryption=none&flow=xtls-rprx-vision&security=reality&sni={sni}&fp=chrome&pbk={pbk}&sid={sid}&type=tcp{label}";
        }
    }

    object ConfigJson(Config c) => new
    {
        id = c.Id, nodeId = c.NodeId,
        isActive = _devices.Any(d => d.Id == c.DeviceId && d.Status == "active"),
    };

    object DeviceJson(Device d, string? currentFingerprint) => new
    {
        id = d.Id, name = d.Name, status = d.Status,
        isCurrent = currentFingerprint is null ? (bool?)null : d.Fingerprint == currentFingerprint,
        platform = d.Platform,
        viaSlotCode = _slots.FirstOrDefault(s => s.Id == d.SlotId)?.Code,
        lastSeenDate = d.LastSeen,
    };

    object SlotJson(Slot s)
    {
        var holder = _devices.FirstOrDefault(d => d.SlotId == s.Id && d.Status == "active");
        var status = ById(s.OwnerId).Sub is not { Active: true } ? "disabled" : holder is null ? "unbound" : "bound";
        return new { id = s.Id, code = s.Code, codeStatus = status, deviceName = holder?.Name, deviceId = holder?.Id };
    }

    Device NewDevice(Account a, string? fingerprint, string? platform, string? model, string? slotId)
    {
        if (string.IsNullOrWhiteSpace(fingerprint)) throw new StubError(400, "fingerprint is required");
        var d = new Device
        {
            Id = NewId("d_"), AccountId = a.Id, Fingerprint = fingerprint, Platform = platform ?? "",
            Name = string.IsNullOrWhiteSpace(model) ? (platform == "windows" ? "Windows PC" : "Device") : model, SlotId = slotId,
        };
        _devices.Add(d);
        return d;
    }

    Device? ActiveDevice(string? fingerprint) => _devices.FirstOrDefault(d => d.Fingerprint == fingerprint && d.Status == "active");

    Device OwnDevice(string accountId, string deviceId) =>
        _devices.FirstOrDefault(d => d.Id == deviceId && d.AccountId == accountId) ?? throw new StubError(404, "device not found");

    /// <summary>Only an unused code of this account can be changed or thrown away.</summary>
    Slot FreeSlot(string accountId, string slotId)
    {
        var s = _slots.FirstOrDefault(s => s.Id == slotId && s.OwnerId == accountId) ?? throw new StubError(404, "slot not found");
        if (_devices.Any(d => d.SlotId == s.Id && d.Status == "active")) throw new StubError(409, "slot_in_use");
        return s;
    }

    void PushLocked(Account a, string eventName)
    {
        foreach (var s in a.Streams) s.Writer.TryWrite(eventName);
    }

    Account Find(string email) => _accounts.GetValueOrDefault(Key(email)) ?? throw new InvalidOperationException($"No account {email}.");

    Account ById(string id) => _accounts.Values.FirstOrDefault(a => a.Id == id) ?? throw new StubError(401, "unauthorized");

    static string Key(string email) => email.Trim().ToLowerInvariant();

    static void CheckPassword(string? password)
    {
        if (password is null || password.Length < 8) throw new StubError(400, "Password must be at least 8 characters.");
    }

    static void SetPassword(Account a, string password)
    {
        a.Salt = RandomNumberGenerator.GetBytes(16);
        a.Hash = Rfc2898DeriveBytes.Pbkdf2(password, a.Salt, 100_000, HashAlgorithmName.SHA256, 32);
    }

    static bool PasswordMatches(Account a, string password) => CryptographicOperations.FixedTimeEquals(
        a.Hash, Rfc2898DeriveBytes.Pbkdf2(password, a.Salt!, 100_000, HashAlgorithmName.SHA256, 32));

    /// <summary>"ZD" and ten characters that cannot be mistaken for one another.</summary>
    string NewCode()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string code;
        do code = "ZD" + new string(Enumerable.Range(0, 10).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
        while (_slots.Any(s => s.Code == code));
        return code;
    }

    static string NewId(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    static string Iso(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}
