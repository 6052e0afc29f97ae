/*
 * Keeps the signed-in user's session in one observable singleton that UI code can bind to.
 * Construction loads a stored token, or drops it if its saved expiry has passed, and then restores
 * the account, device and protocol state. Save and Load start device registration in the
 * background. Registration, EnsureDeviceRegisteredAsync and TransferDeviceHereAsync share a
 * lock-guarded in-flight task and a per-session flag, so concurrent callers reuse one request per
 * token. Several refreshes compare the token captured before an await with the current one and
 * drop late results. Logout clears memory, stored credentials and settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MiriLio.App.Api;
using MiriLio.App.ConnectionTest;

namespace MiriLio.App;

public sealed partial class SessionStore : ObservableObject
{
    /// <summary>
    /// Created eagerly with the private constructor, so this is the only instance and Load runs
    /// once on first access.
    /// </summary>
    public static SessionStore Shared { get; } = new();

    public DateTimeOffset? TrialCooldownEndsAt { get; private set; }
    /// <summary>
    /// Rounds the remaining time up and clamps it at zero. For example, an end 2.3 s away gives
    /// Ceiling(2.3) = 3, an end already passed gives 0, and no cooldown gives 0.
    /// </summary>
    public int TrialCooldownRemaining =>
        TrialCooldownEndsAt is { } end ? Math.Max(0, (int)Math.Ceiling((end - DateTimeOffset.UtcNow).TotalSeconds)) : 0;
    public void StartTrialCooldown(int seconds)
    {
        // Clamps the duration to at least one second, so 0 or a negative input still starts a
        // 1-second cooldown.
        var s = Math.Max(seconds, 1);
        TrialCooldownEndsAt = DateTimeOffset.UtcNow.AddSeconds(s);
        // Stores the starting length as a snapshot; TrialCooldownRemaining is the value that
        // counts down live.
        TrialCooldownSecondsLeft = s;
        TrialCooldownStarted?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? TrialCooldownStarted;
    public event EventHandler? SubscriptionChanged;
    private const string TokenKey = "access_token";

    [ObservableProperty]
    private string? _accessToken;

    [ObservableProperty]
    private string? _email;

    [ObservableProperty]
    private string? _userId;

    [ObservableProperty]
    private bool _isVerified;

    public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);

    public bool IsMemberShadow => Email?.EndsWith("@members.mirilio.local", StringComparison.OrdinalIgnoreCase) == true;

    public bool OnboardingComplete
    {
        // An unset key reads as true, so only accounts marked by MarkNewRegistration on this
        // install start out gated.
        get => Settings.GetBool("onboarding_complete", true);
        set => Settings.SetBool("onboarding_complete", value);
    }

    public void MarkNewRegistration() => OnboardingComplete = false;

    /// <summary>
    /// Shadow member accounts are never gated. Other signed-in users are gated until onboarding is
    /// complete and they are verified.
    /// </summary>
    public bool NeedsOnboardingGate => IsSignedIn && !IsMemberShadow && (!OnboardingComplete || !IsVerified);

    public async Task RefreshVerificationAsync()
    {
        var token = AccessToken; if (token is null) return;
        try
        {
            var me = await ApiClient.Shared.FetchMeAsync(token).ConfigureAwait(false);
            // Only upgrades from unverified to verified; a server answer of unverified never
            // clears the local flag. Any failure is swallowed and leaves the state unchanged.
            if (me.IsVerified && !IsVerified)
            {
                IsVerified = true;
                Settings.SetBool("is_verified", true);
                if (!OnboardingComplete) OnboardingComplete = true;
                SessionChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        catch { /* offline-tolerant */ }
    }

    public void MarkVerifiedLocally()
    {
        // Returns early when nothing would change, so SessionChanged is not raised needlessly.
        if (IsVerified && OnboardingComplete) return;
        IsVerified = true;
        Settings.SetBool("is_verified", true);
        OnboardingComplete = true;
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler? SessionChanged;

    [ObservableProperty]
    private string? _recentNodeId;

    [ObservableProperty]
    private string? _deviceId;

    [ObservableProperty]
    private string? _deviceIssue;

    [ObservableProperty]
    private bool _premiumTransportAvailable;

    [ObservableProperty]
    private string? _planName;

    [ObservableProperty]
    private string? _currentPlanId;

    [ObservableProperty]
    private int _unreadNotificationCount;

    [ObservableProperty]
    private bool _subscriptionExpiredBanner;

    [ObservableProperty]
    private int _trialCooldownSecondsLeft;

    [ObservableProperty]
    private int? _trialDisconnectIntervalMinutes;

    [ObservableProperty]
    private string _selectedProtocol = "auto";

    /// <summary>
    /// Guards _registration, _registrationToken and _registeredThisSession. _registeredThisSession
    /// becomes true only after a successful register or transfer.
    /// </summary>
    private readonly object _registrationLock = new();
    private Task? _registration; private string? _registrationToken; private bool _registeredThisSession;

    private SessionStore() => Load();

    public void Save(LoginResponse response)
    {
        AccessToken = response.Tokens.AccessToken;
        Email = response.Email;
        UserId = response.UserId;
        IsVerified = response.IsVerified;
        Credentials.Set(TokenKey, response.Tokens.AccessToken);
        Settings.SetString("user_email", response.Email);
        Settings.SetString("user_id", response.UserId);
        Settings.SetString("token_expiry", response.Tokens.ExpiresAt);
        Settings.SetBool("is_verified", response.IsVerified);
        // AccessToken is assigned above because RegisterDeviceAsync reads it. Clearing the flag
        // forces the new token to register, and the registration runs fire-and-forget.
        DeviceIssue = null; CanMoveDeviceHere = false; lock (_registrationLock) _registeredThisSession = false; _ = RegisterDeviceAsync();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public Task RegisterDeviceAsync()
    {
        var token = AccessToken; if (token == null) return Task.CompletedTask;
        lock (_registrationLock)
        {
            // Callers using the same token join the running request. A different token starts a
            // new one, and the older request then discards its result at the token check below.
            if (_registration is { IsCompleted: false } && _registrationToken == token) return _registration;
            _registrationToken = token; return _registration = RegisterDeviceCoreAsync(token);
        }
    }

    public async Task<string?> EnsureDeviceRegisteredAsync()
    {

        if (!IsSignedIn) return null;

        // Chooses one of three paths: join a running request for the current token, skip when
        // already registered this session with a device id, or start a new request through the
        // locked helper.
        Task work; lock (_registrationLock) { var running = _registration; work = running is { IsCompleted: false } && _registrationToken == AccessToken ? running : _registeredThisSession && !string.IsNullOrEmpty(DeviceId) ? Task.CompletedTask : RegisterDeviceAsyncLocked(); }
        // If the awaited work ended without registering and recorded no issue, for example after a
        // swallowed failure, registration is tried once more. The method returns null when no
        // device issue was recorded.
        await work.ConfigureAwait(false); if (IsSignedIn && !_registeredThisSession && DeviceIssue is null) await RegisterDeviceAsync().ConfigureAwait(false);
        return DeviceIssue;
    }

    public void InvalidateDeviceRegistration() { lock (_registrationLock) _registeredThisSession = false; }
    /// <summary>
    /// Meant to be called while _registrationLock is already held, which is why it does not take
    /// the lock itself.
    /// </summary>
    private Task RegisterDeviceAsyncLocked()
    {
        var token = AccessToken; if (token == null) return Task.CompletedTask;
        _registrationToken = token; return _registration = RegisterDeviceCoreAsync(token);
    }
    private async Task RegisterDeviceCoreAsync(string token)
    {

        try
        {
            var reg = await ApiClient.Shared.RegisterDeviceAsync(DeviceIdentity.Fingerprint, DeviceIdentity.Platform, DeviceIdentity.Model, DeviceIdentity.AppVersion, token).ConfigureAwait(false);
            // The token changed during the await because of a logout or another login, so this
            // result must not be written into the other session.
            if (AccessToken != token) return;
            Settings.SetString("device_id", reg.Device.Id);
            DeviceId = reg.Device.Id;

            DeviceIssue = null;
            CanMoveDeviceHere = false; lock (_registrationLock) _registeredThisSession = true;
        }
        catch (ApiException ex) when (ex.Code == "device_limit_reached")
        {
            // A device limit only records the message; CanMoveDeviceHere is left as it was.
            if (AccessToken == token) DeviceIssue = ex.Message;
        }
        catch (ApiException ex) when (ex.Code == "device_bound_elsewhere")
        {

            if (AccessToken != token) return;
            // Only this error offers the user the choice to move the device here.
            DeviceIssue = ex.Message; CanMoveDeviceHere = true;
        }
        catch (ApiException ex) when (ex.StatusCode == 401) { if (AccessToken == token) Logout(); }
        catch { }
    }

    /// <summary>
    /// Set true only by the device_bound_elsewhere case. Successful registration or transfer, Save
    /// and Logout clear it.
    /// </summary>
    public bool CanMoveDeviceHere { get; private set; }

    public async Task<string?> TransferDeviceHereAsync()
    {
        // Returns a message to show, or null on success, including any exception message from the
        // transfer call.
        var token = AccessToken; if (token is null) return Loc.T("Please sign in first.");
        try
        {
            var reg = await ApiClient.Shared.TransferDeviceAsync(DeviceIdentity.Fingerprint, DeviceIdentity.Platform, DeviceIdentity.Model, DeviceIdentity.AppVersion, token).ConfigureAwait(false);
            Settings.SetString("device_id", reg.Device.Id);
            DeviceId = reg.Device.Id;
            DeviceIssue = null; CanMoveDeviceHere = false; lock (_registrationLock) _registeredThisSession = true; return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    public void Logout()
    {
        AccessToken = null;
        Email = null;
        UserId = null;
        IsVerified = false;
        UnreadNotificationCount = 0;
        SubscriptionExpiredBanner = false;
        TrialDisconnectIntervalMinutes = null;
        // Clearing the cached plan id makes the next sign-in resolve the plan cadence again.
        _freePlanResolvedFor = null;
        PlanName = null;
        CurrentPlanId = null;
        PremiumTransportAvailable = false;
        // Removing the stored token makes the next launch's Load start signed out.
        Credentials.Remove(TokenKey);
        Settings.Remove("user_email");
        Settings.Remove("user_id");
        Settings.Remove("token_expiry");
        Settings.Remove("is_verified");
        DeviceId = null; DeviceIssue = null;
        CanMoveDeviceHere = false; Settings.Remove("device_id");
        lock (_registrationLock) _registeredThisSession = false;
        TrialCooldownEndsAt = null;
        TrialCooldownSecondsLeft = 0;
        BestConnectionScanner.ForgetLastResult();
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        var token = Credentials.Get(TokenKey);
        // With no stored token, nothing else is restored, so the protocol and recent node keep
        // their defaults.
        if (string.IsNullOrEmpty(token)) return;

        var expiryRaw = Settings.GetString("token_expiry");
        var expiresAt = Iso8601.Parse(expiryRaw);
        // Only a parsed expiry that has already passed discards the token. A missing or unparsable
        // expiry keeps it.
        if (expiresAt is { } exp && exp < DateTimeOffset.UtcNow)
        {
            Credentials.Remove(TokenKey);
            return;
        }

        AccessToken = token;
        Email = Settings.GetString("user_email");
        UserId = Settings.GetString("user_id");
        IsVerified = Settings.GetBool("is_verified", false);
        RecentNodeId = Settings.GetString("recent_node_id");
        var proto = Settings.GetString("selected_protocol") ?? "auto";
        // An unknown or no-longer-selectable stored protocol is replaced with auto and written
        // back.
        if (!Protocols.IsSelectable(proto)) { proto = "auto"; Settings.SetString("selected_protocol", proto); }
        SelectedProtocol = proto;
        // Restores the cached device id, then re-registers in the background because
        // _registeredThisSession starts false.
        DeviceId = Settings.GetString("device_id"); _ = RegisterDeviceAsync();
    }

    /// <summary>
    /// Downgrade an entitlement-locked method to Auto when the entitlement is
    /// missing.
    /// </summary>
    private void DropUnentitledProtocol()
    {
        // With the entitlement present, any selection stays. An unknown key matches no method and
        // is also left alone.
        if (PremiumTransportAvailable) return;
        var method = Protocols.All.FirstOrDefault(m => m.Key == SelectedProtocol);
        if (method is { RequiresEntitlement: true }) SelectedProtocol = "auto";
    }

    /// <summary>
    /// Pull the plan state and surface its names.
    /// </summary>
    public async Task RefreshSubscriptionAsync()
    {
        var token = AccessToken; if (token == null) return;
        try
        {
            var status = await ApiClient.Shared.FetchSubscriptionStatusAsync(token).ConfigureAwait(false);
            // The user signed out or switched accounts during the fetch, so the status is ignored.
            if (AccessToken != token) return;
            CurrentPlanId = status.PlanId;
            // A blank plan name keeps the previously shown name.
            if (!string.IsNullOrWhiteSpace(status.PlanName)) PlanName = status.PlanName;

            // Resolved before SubscriptionChanged is raised, so subscribers see an up-to-date
            // TrialDisconnectIntervalMinutes. A null PremiumTransport counts as not entitled.
            await ResolveFreePlanAsync(status.PlanId).ConfigureAwait(false);
            PremiumTransportAvailable = status.PremiumTransport ?? false;
            DropUnentitledProtocol();
            SubscriptionExpiredBanner = status.IsExpired;
            SubscriptionChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex) when (ex.IsUnauthorized) { Logout(); }
        catch { }
    }

    /// <summary>
    /// Resolve the plan's disconnect cadence by plan, not just by IsTrial.
    /// </summary>
    public async Task ResolveFreePlanAsync(string? planId)
    {
        // A missing plan id clears both the interval and the cache. A plan already resolved is
        // skipped without a network call.
        if (string.IsNullOrEmpty(planId)) { TrialDisconnectIntervalMinutes = null; _freePlanResolvedFor = null; return; }
        if (planId == _freePlanResolvedFor) return;
        try
        {
            var plans = await ApiClient.Shared.FetchTrialPlansAsync().ConfigureAwait(false);
            var plan = plans.FirstOrDefault(p => p.Id == planId);
            // A non-trial or unlisted plan gets no disconnect interval. On failure the cache stays
            // unset, so the next call retries and the old interval remains.
            TrialDisconnectIntervalMinutes =
                plan is { IsTrial: true } ? plan.DisconnectIntervalMinutes : null;
            _freePlanResolvedFor = planId;
        }
        catch { }
    }

    /// <summary>
    /// The plan id last resolved successfully by ResolveFreePlanAsync. Logout and an empty plan id
    /// clear it.
    /// </summary>
    private string? _freePlanResolvedFor;

    public async Task RefreshUnreadCountAsync()
    {
        var token = AccessToken; if (token == null) return;
        try
        {
            var response = await ApiClient.Shared.FetchNotificationsAsync(token, 50).ConfigureAwait(false);
            // Only the count from the response is used. Failures leave the previous count in
            // place.
            UnreadNotificationCount = response.UnreadCount;
        }
        catch { }
    }

    partial void OnRecentNodeIdChanged(string? value)
    {
        // A null value removes the key instead of storing an empty entry.
        if (value is null) Settings.Remove("recent_node_id");
        else Settings.SetString("recent_node_id", value);
    }

    /// <summary>
    /// Persists every change, including the one made during Load.
    /// </summary>
    partial void OnSelectedProtocolChanged(string value)
        => Settings.SetString("selected_protocol", value);
}
