using MiriLio.App;
using MiriLio.App.Api;
using MiriLio.Stubs.Api;

namespace MiriLio.Tests;

/// <summary>The app's account, device and plan jobs through ApiClient.Shared and SessionStore.Shared,
/// against the API stand-in started in process on loopback.</summary>
[Collection("AppState")]
public class ApiJobsTests : IAsyncLifetime
{
    /// <summary>
    /// Every account starts with this password; several tests change it to "password2" and then log
    /// in with that.
    /// </summary>
    private const string Password = "password1";
    /// <summary>
    /// Assigned in InitializeAsync, so it is null until xUnit has run that.
    /// </summary>
    private StubHost _host = null!;
    private StubStore Server => _host.Store;
    private static ApiClient Api => ApiClient.Shared;
    private static SessionStore Session => SessionStore.Shared;

    public async Task InitializeAsync()
    {
        _host = await StubApi.StartAsync();
        // The variable is set before the resolver is invalidated, the same order DisposeAsync uses
        // when clearing it.
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", _host.BaseUrl);
        Api.Resolver.Invalidate();
        // The session is static and outlives a test, so a sign-in left by an earlier test is
        // dropped here.
        Session.Logout();
    }

    public async Task DisposeAsync()
    {
        Session.Logout();
        Environment.SetEnvironmentVariable("MIRILIO_API_BASE", null);
        Api.Resolver.Invalidate();
        await _host.App.DisposeAsync();
    }

    /// <summary>What LoginView does on sign-in: the session saved, then this device registered.</summary>
    private async Task<string> SignInAsync(string email)
    {
        // The email is verified straight in the server's store, so the account passes any
        // verification gate without a mail step.
        await Api.RegisterAsync(email, Password, null);
        Server.VerifyEmail(email);
        Session.Save(await Api.LoginAsync(email, Password));
        // A null result means registration left no device issue; other tests show it returns a
        // humanized message when one remains.
        Assert.Null(await Session.EnsureDeviceRegisteredAsync());
        return Session.AccessToken!;
    }

    [Fact]
    public async Task SignInSavesTheSessionAndRegistersThisDevice()
    {
        await Api.RegisterAsync("ann@example.com", Password, "Ann");
        // Logging in with a differently cased email still works, and the test expects the email
        // saved in settings in lower case.
        Session.Save(await Api.LoginAsync("Ann@Example.com", Password));

        Assert.True(Session.IsSignedIn);
        Assert.Equal("ann@example.com", Settings.GetString("user_email"));
        Assert.Null(await Session.EnsureDeviceRegisteredAsync());
        Assert.Equal(Session.DeviceId, Settings.GetString("device_id"));
        var devices = await Api.ListDevicesAsync(Session.AccessToken!, DeviceIdentity.Fingerprint);
        // Listing with this machine's fingerprint marks exactly one device as current, and it must
        // be the one whose id was saved.
        Assert.Equal(Session.DeviceId, devices.Devices.Single(d => d.IsCurrent == true).Id);
    }

    [Fact]
    public async Task AWrongPasswordIsRefusedWithTheServersMessage()
    {
        await Api.RegisterAsync("bob@example.com", Password, null);
        var ex = await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync("bob@example.com", "password2"));
        // A wrong password is not treated as unauthorized; the server's message is passed through
        // unchanged.
        Assert.False(ex.IsUnauthorized);
        Assert.Equal("Invalid email or password.", ex.Message);
        Assert.False(Session.IsSignedIn);
    }

    [Fact]
    public async Task ANewAccountIsGatedUntilItsEmailIsVerified()
    {
        var registered = await Api.RegisterAsync("new@example.com", Password, "New");
        // The registration is marked new before the session is saved, and the test expects the
        // onboarding gate until the server reports the email verified.
        Session.MarkNewRegistration();
        Session.Save(registered);
        await Session.RefreshVerificationAsync();
        Assert.True(Session.NeedsOnboardingGate);

        Server.VerifyEmail("new@example.com");
        await Session.RefreshVerificationAsync();
        Assert.True(Session.IsVerified);
        Assert.False(Session.NeedsOnboardingGate);
    }

    [Fact]
    public async Task ADeviceCodeSignsThisDeviceInOnTheSharersPlan()
    {
        var owner = await Api.RegisterAsync("owner@example.com", Password, null);
        Server.Grant("owner@example.com", "basic");
        var slot = (await Api.GenerateSlotAsync(owner.Tokens.AccessToken)).Slot;

        // The code goes through Display and then Normalize, as if a person typed the shown code
        // back in.
        Session.Save(await Api.CodeLoginAsync(DeviceCode.Normalize(DeviceCode.Display(slot.Code))));
        Assert.True(Session.IsMemberShadow);
        Assert.False(Session.NeedsOnboardingGate);
        Assert.Null(await Session.EnsureDeviceRegisteredAsync());
        await Session.RefreshSubscriptionAsync();
        Assert.Equal("Basic", Session.PlanName);

        var shared = (await Api.ListDevicesAsync(owner.Tokens.AccessToken)).ExtraSlots.Single();
        // Once this device signs in with the code, the owner sees the shared slot as bound to this
        // device's id.
        Assert.Equal(("bound", Session.DeviceId), (shared.CodeStatus, shared.DeviceId));
    }

    [Fact]
    public async Task AResetCodeSetsANewPassword()
    {
        await Api.RegisterAsync("forgot@example.com", Password, null);
        await Api.RequestPasswordResetAsync("forgot@example.com");
        var code = Server.ResetCode("forgot@example.com")!;

        // A code that surely differs from the real one is picked: "111111" if the real code is
        // "000000", else "000000".
        await Assert.ThrowsAsync<ApiException>(() => Api.ResetPasswordAsync("forgot@example.com", code == "000000" ? "111111" : "000000", "password2"));
        await Api.ResetPasswordAsync("forgot@example.com", code, "password2");
        await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync("forgot@example.com", Password));
        Session.Save(await Api.LoginAsync("forgot@example.com", "password2"));
        Assert.True(Session.IsSignedIn);
    }

    [Fact]
    public async Task ChangingThePasswordNeedsTheCurrentOne()
    {
        var token = await SignInAsync("change@example.com");
        var wrong = await Assert.ThrowsAsync<ApiException>(() => Api.ChangePasswordAsync("password9", "password2", token));
        // A wrong current password is expected to come back as status 400, not as unauthorized.
        Assert.Equal(400, wrong.StatusCode);

        await Api.ChangePasswordAsync(Password, "password2", token);
        await Api.LoginAsync("change@example.com", "password2");
    }

    [Fact]
    public async Task DeletingTheAccountSignsOut()
    {
        var token = await SignInAsync("gone@example.com");
        await Api.DeleteAccountAsync(token);
        // Deleting the account does not sign out by itself; Logout does, and it must also clear
        // the stored device id.
        Session.Logout();

        Assert.False(Session.IsSignedIn);
        Assert.Null(Settings.GetString("device_id"));
        await Assert.ThrowsAsync<ApiException>(() => Api.LoginAsync("gone@example.com", Password));
    }

    [Fact]
    public async Task SubscriptionRefreshShowsNoPlanUntilOneIsGranted()
    {
        await SignInAsync("plan@example.com");
        await Session.RefreshSubscriptionAsync();
        // Before any grant, the plan id, plan name and premium transport flag are all empty or
        // false.
        Assert.Equal((null, null, false), (Session.CurrentPlanId, Session.PlanName, Session.PremiumTransportAvailable));

        Server.Grant("plan@example.com", "trial");
        await Session.RefreshSubscriptionAsync();
        // A trial plan brings a 60 minute disconnect interval, and a later premium grant clears it
        // again.
        Assert.Equal(60, Session.TrialDisconnectIntervalMinutes);

        Server.Grant("plan@example.com", "premium");
        await Session.RefreshSubscriptionAsync();
        Assert.Equal(("premium", "Premium", true), (Session.CurrentPlanId, Session.PlanName, Session.PremiumTransportAvailable));
        Assert.Null(Session.TrialDisconnectIntervalMinutes);
    }

    [Fact]
    public async Task ConfigsNeedAnActivePlanAndComeWithRankedRoutes()
    {
        var token = await SignInAsync("routes@example.com");
        // Without a plan, an empty subscription id is refused with the humanized text for
        // subscription_required.
        var unpaid = await Assert.ThrowsAsync<ApiException>(() => Api.CreateVpnConfigAsync("de-fra-1", "", "My Device", token));
        Assert.Equal(ApiClient.Humanize("subscription_required"), unpaid.Message);

        Server.Grant("routes@example.com", "basic");
        var status = await Api.FetchSubscriptionStatusAsync(token);
        await Api.CreateVpnConfigAsync("de-fra-1", status.Id, "My Device", token);
        var config = (await Api.FetchConfigsAsync(token)).Single(c => c.NodeId == "de-fra-1" && c.IsActive);
        // "trojan" is passed as the preferred transport, and the expected order puts it first.
        var routes = await Api.FetchConfigRoutesAsync(config.Id, token, "trojan");

        Assert.Equal(["trojan", "reality", "shadowsocks"], routes.Routes.OrderBy(r => r.Order).Select(r => r.Transport));
        Assert.StartsWith("trojan://", routes.Routes[0].Uri);
        Assert.Equal(_host.BaseUrl, routes.SpeedTestHost);
        // An unknown config id must fail in a way VpnManager.IsRefusal counts as a refusal.
        var stale = await Assert.ThrowsAsync<ApiException>(() => Api.FetchConfigRoutesAsync("gone", token));
        Assert.True(VpnManager.IsRefusal(stale));
    }

    [Fact]
    public async Task SharedCodesAreGeneratedRedeemedAndFreedAgain()
    {
        var owner = (await Api.RegisterAsync("family@example.com", Password, null)).Tokens.AccessToken;
        Server.Grant("family@example.com", "basic");
        var first = (await Api.GenerateSlotAsync(owner)).Slot;
        // Regenerating gives the slot a new code, so first.Code is stale and is expected to be
        // refused as invalid_code.
        await Api.RegenerateSlotCodeAsync(first.Id, owner);
        var slot = (await Api.ListDevicesAsync(owner)).ExtraSlots.Single();
        Assert.Equal("unbound", slot.CodeStatus);

        var mine = await SignInAsync("kid@example.com");
        var old = await Assert.ThrowsAsync<ApiException>(() => Api.RedeemCodeAsync(first.Code, mine));
        Assert.Equal("invalid_code", old.Code);
        await Api.RedeemCodeAsync(DeviceCode.Normalize(DeviceCode.Display(slot.Code)), mine);
        // The registration is invalidated so the device registers again and now counts under the
        // redeemed code's plan.
        Session.InvalidateDeviceRegistration();
        Assert.Null(await Session.EnsureDeviceRegisteredAsync());
        await Session.RefreshSubscriptionAsync();
        Assert.Equal("Basic", Session.PlanName);
        Assert.Equal(slot.Code, (await Api.ListDevicesAsync(mine, DeviceIdentity.Fingerprint)).Devices.Single().ViaSlotCode);

        // A slot with a bound device cannot be deleted; the owner revokes the device first, after
        // which deletion succeeds.
        var inUse = await Assert.ThrowsAsync<ApiException>(() => Api.DeleteSlotAsync(slot.Id, owner));
        Assert.Equal("slot_in_use", inUse.Code);
        await Api.RevokeDeviceAsync(Session.DeviceId!, owner);
        await Api.DeleteSlotAsync(slot.Id, owner);
        var after = await Api.ListDevicesAsync(owner);
        // With the slot gone the test expects no extra slots and a remaining capacity of 3.
        Assert.Equal((0, 3), (after.ExtraSlots.Count, after.RemainingCapacity));
    }

    [Fact]
    public async Task AFullPlanLeavesADeviceIssue()
    {
        var full = await Api.RegisterAsync("full@example.com", Password, null);
        // A device registered beforehand from elsewhere fills the account, so this machine is
        // expected to hit device_limit_reached and may not be moved here.
        await Api.RegisterDeviceAsync("another-pc", "windows", null, null, full.Tokens.AccessToken);

        Session.Save(full);
        Assert.Equal(ApiClient.Humanize("device_limit_reached"), await Session.EnsureDeviceRegisteredAsync());
        Assert.False(Session.CanMoveDeviceHere);
    }

    [Fact]
    public async Task ADeviceOfAnotherAccountCanBeMovedHere()
    {
        await SignInAsync("first@example.com");
        var firstDevice = Session.DeviceId;
        var second = await Api.RegisterAsync("second@example.com", Password, null);

        Session.Save(second);
        // This machine is still registered to the first account, so the second gets
        // device_bound_elsewhere, and transferring it gives a new device id and clears the issue.
        Assert.Equal(ApiClient.Humanize("device_bound_elsewhere"), await Session.EnsureDeviceRegisteredAsync());
        Assert.True(Session.CanMoveDeviceHere);
        Assert.Null(await Session.TransferDeviceHereAsync());
        Assert.NotEqual(firstDevice, Session.DeviceId);
        Assert.Null(Session.DeviceIssue);
    }

    [Fact]
    public async Task AnAdminMessageArrivesOnTheStreamAndCountsAsUnread()
    {
        var token = await SignInAsync("news@example.com");
        var seen = new TaskCompletionSource();
        EventHandler onMessage = (_, _) => seen.TrySetResult();
        NotificationStream.Shared.AdminMessage += onMessage;
        NotificationStream.Shared.Start(token);
        try
        {
            // Pushed until the stream is connected to hear it.
            for (var i = 0; i < 50 && !seen.Task.IsCompleted; i++)
            {
                // Each try waits up to 100 ms, so the push is repeated at most 50 times, about
                // five seconds.
                Server.Push("news@example.com", "admin_message");
                await Task.WhenAny(seen.Task, Task.Delay(100));
            }
            Assert.True(seen.Task.IsCompleted);
        }
        finally
        {
            // Stopping and unsubscribing in finally keeps the shared stream from outliving this
            // test.
            NotificationStream.Shared.Stop();
            NotificationStream.Shared.AdminMessage -= onMessage;
        }

        Server.Notify("news@example.com", "Maintenance", "Frankfurt 1 restarts at 02:00.");
        Server.Notify("news@example.com", "Welcome", "Thanks for joining.");
        await Session.RefreshUnreadCountAsync();
        Assert.Equal(2, Session.UnreadNotificationCount);
        // With 1 as the second argument the test expects only the later notice, Welcome.
        Assert.Equal("Welcome", (await Api.FetchNotificationsAsync(token, 1)).Items.Single().Title);
    }

    [Fact]
    public async Task DiagnosticsComeBackWithTheServersReference()
    {
        await SignInAsync("help@example.com");

        // The reference returned by the app must name a summary the server stored, which starts
        // with "status=".
        var reference = await Diagnostics.SendAsync();

        Assert.StartsWith("status=", Server.DiagnosticSummary(reference));
    }

    [Fact]
    public async Task ATokenTheServerNoLongerKnowsSignsOut()
    {
        await SignInAsync("stale@example.com");
        await Api.RequestPasswordResetAsync("stale@example.com");
        // Resetting the password is expected to make the server forget the old token, so the next
        // refresh signs out and clears the saved email.
        await Api.ResetPasswordAsync("stale@example.com", Server.ResetCode("stale@example.com")!, "password2");

        await Session.RefreshSubscriptionAsync();

        Assert.False(Session.IsSignedIn);
        Assert.Null(Settings.GetString("user_email"));
    }
}
