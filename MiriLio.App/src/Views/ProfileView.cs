/*
 * Builds a combined account and settings page entirely in code. The constructor appends a header,
 * a service warning and grouped rows for account, settings, support, social links and legal pages
 * to ContentStack, then a footer with sign-out, account deletion and the version. Fields hold the
 * rows and toggles that change after construction, so later handlers can rewrite their text,
 * visibility or state. On each load, LoadAsync checks the tunnel service, refreshes the plan name
 * and reads notification preferences from the server, and a kill-switch change subscription is
 * added on Loaded and removed on Unloaded. Toggles write straight through to VpnManager or the
 * API, and the dialog handlers end by calling the server or raising SignedOut for the host.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// Profile and Settings merged into one page: account, connection settings,
/// support and legal, then Sign Out and Delete Account.
/// </summary>
public sealed partial class ProfileView : UserControl
{
    /// <summary>
    /// True for a shared-device session. The constructor and header then leave out Devices, Manage
    /// account, Change Password and Delete Account, and show an icon and a fixed label instead of
    /// the email.
    /// </summary>
    bool IsCodeSession => _store.IsMemberShadow;

    /// <summary>
    /// Kept so LoadAsync can replace the cached plan name once the server answers.
    /// </summary>
    readonly ProfileRow _planRow;
    /// <summary>
    /// The row and its toggle are held so UpdateKillSwitchRow can swap the subtitle text and
    /// colour, and OnKillSwitchToggled can read the switch state.
    /// </summary>
    readonly ProfileRow _killSwitchRow;
    readonly ToggleSwitch _killSwitchToggle;
    /// <summary>
    /// Enabled only while the kill switch toggle is on; OnKillSwitchToggled keeps the two in step.
    /// </summary>
    readonly ToggleSwitch _lanToggle;
    /// <summary>
    /// The row and toggle are held so the server preference can be applied, or the row hidden after
    /// a 404.
    /// </summary>
    readonly ProfileRow _notificationsRow;
    readonly ToggleSwitch _notificationsToggle;
    /// <summary>
    /// The title and trailing slot of this row are rewritten while a report is sending, and the
    /// button wrapping it is disabled so it can't be pressed again.
    /// </summary>
    readonly ProfileRow _diagnosticsRow;
    readonly Button _diagnosticsButton;
    /// <summary>
    /// Collapsed by default; LoadAsync shows it when the service check fails or returns false.
    /// </summary>
    readonly Border _serviceWarning;
    readonly SessionStore _store = SessionStore.Shared;
    /// <summary>
    /// Set around writes to the notifications toggle from code, so OnNotificationsToggled ignores
    /// the Toggled event they raise.
    /// </summary>
    bool _settingToggle;
    /// <summary>
    /// True while Diagnostics.SendAsync is in flight; a second tap returns early.
    /// </summary>
    bool _diagSending;

    /// <summary>Raised when the user signs out, so the host can return to sign-in.</summary>
    public event EventHandler? SignedOut;

    /// <summary>Raised when the user taps Devices, so the host can show that screen.</summary>
    public event EventHandler? DevicesRequested;

    public ProfileView()
    {
        // InitializeComponent must run first, because everything below appends to ContentStack,
        // which comes from the markup.
        InitializeComponent();
        LocUi.Apply(this);
        ContentStack.Children.Add(BuildHeader());

        // Shown when the tunnel service isn't running (e.g. an incomplete install).
        _serviceWarning = new Border
        {
            Background = Ui.Brush("AmberLightBrush"),
            BorderBrush = Ui.Brush("AmberBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
            Visibility = Visibility.Collapsed,
            Child = Ui.Text(Loc.T("The MiriLio tunnel service is not running. Reinstall MiriLio to repair it."), 13, "TextBrush", wrap: true)
        };
        ContentStack.Children.Add(_serviceWarning);

        // Starts with the cached plan name, or a dash if none is stored, until LoadAsync fetches
        // the current one.
        _planRow = new ProfileRow(Ui.GlyphStar, Ui.Color("AmberColor"), Loc.T("Current Product"), _store.PlanName ?? "—");
        var accountRows = new List<UIElement> { _planRow.Root };
        if (!IsCodeSession)
        {
            // This row only raises DevicesRequested; navigation is left to the host.
            accountRows.Add(new ProfileRow(Ui.GlyphDevices, Ui.Color("BlueColor"), Loc.T("Devices"),
                accessory: ProfileRow.Accessory.Chevron).AsButton((_, _) => DevicesRequested?.Invoke(this, EventArgs.Empty)));
            // Opens the account web portal, signed in when a single-use token can be obtained.
            accountRows.Add(new ProfileRow(Ui.GlyphPerson, Ui.Color("BlueColor"), Loc.T("Manage account"),
                accessory: ProfileRow.Accessory.External).AsButton(async (_, _) => await OpenPortalAsync("/dashboard/plans")));
        }
        // The plan row appears for every session; the two navigation rows are added only for a
        // non-shared session.
        ContentStack.Children.Add(Ui.Group(Loc.T("Account"), Ui.Card(Ui.ProfileInset, accountRows.ToArray())));

        var settingsRows = new List<UIElement>();
        // Shows the current language's native name. The picker opens on this view's XamlRoot.
        settingsRows.Add(new ProfileRow(Ui.GlyphGlobe, Ui.Color("SkyColor"), Loc.T("Language"),
            Loc.NativeName(Loc.Language), ProfileRow.Accessory.Chevron).AsButton(async (_, _) =>
                await LanguagePicker.ShowAsync(XamlRoot)));

        _killSwitchRow = new ProfileRow(Ui.GlyphShield, Ui.Color("GreenColor"), Loc.T("Kill switch"), subtitle: Loc.T("Blocks the internet if the VPN drops, until it reconnects or you disconnect."));
        _killSwitchToggle = BestUi.BrandToggle();
        // IsOn is set before Toggled is attached, so reading the current state here doesn't write
        // it back to VpnManager.
        _killSwitchToggle.IsOn = VpnManager.Shared.KillSwitchEnabled;
        _killSwitchToggle.Toggled += OnKillSwitchToggled;
        AutomationProperties.SetName(_killSwitchToggle, Loc.T("Kill switch"));
        _killSwitchRow.Trailing.Content = _killSwitchToggle;
        settingsRows.Add(_killSwitchRow.Root);

        var lanRow = new ProfileRow(Ui.GlyphNetwork, Ui.Color("BlueColor"), Loc.T("Allow local network"), subtitle: Loc.T("Printers, casting and other devices on your network keep working while the kill switch is on."));
        _lanToggle = BestUi.BrandToggle();
        _lanToggle.IsOn = VpnManager.Shared.AllowLocalNetwork;
        // The local-network exception only matters while the kill switch is on, so this toggle
        // starts enabled or disabled to match it.
        _lanToggle.IsEnabled = _killSwitchToggle.IsOn;
        // Writes straight to VpnManager with no guard flag. Code sets this toggle only here in the
        // constructor, before the handler is attached.
        _lanToggle.Toggled += (_, _) => VpnManager.Shared.AllowLocalNetwork = _lanToggle.IsOn;
        AutomationProperties.SetName(_lanToggle, Loc.T("Allow local network"));
        lanRow.Trailing.Content = _lanToggle;
        settingsRows.Add(lanRow.Root);

        _notificationsRow = new ProfileRow(Ui.GlyphBell, Ui.Color("RedColor"), Loc.T("Connection notifications"), subtitle: Loc.T("A notification when the VPN connects and the internet works."));
        _notificationsToggle = BestUi.BrandToggle();
        // Defaults to on until LoadNotificationPreferencesAsync reads the server value. As with
        // the kill switch, the handler is attached only after this assignment, so the default
        // isn't sent.
        _notificationsToggle.IsOn = true;
        _notificationsToggle.Toggled += OnNotificationsToggled;
        AutomationProperties.SetName(_notificationsToggle, Loc.T("Connection notifications"));
        _notificationsRow.Trailing.Content = _notificationsToggle;
        settingsRows.Add(_notificationsRow.Root);

        if (!IsCodeSession)
        {
            settingsRows.Add(new ProfileRow(Ui.GlyphKey, Ui.Color("MutedColor"), Loc.T("Change Password"), accessory: ProfileRow.Accessory.Chevron).AsButton(OnChangePassword));
        }
        ContentStack.Children.Add(Ui.Group(Loc.T("Settings"), Ui.Card(Ui.ProfileInset, settingsRows.ToArray())));

        _diagnosticsRow = new ProfileRow(Ui.GlyphDiagnostic, Ui.Color("RedColor"), Loc.T("Send diagnostics"), subtitle: Loc.T("Sends the app's recent connection log to MiriLio support, to help fix connection problems. It can include the addresses of sites that failed to load."));
        // The wrapping button is kept, not the row root, because OnSendDiagnostics enables and
        // disables it.
        _diagnosticsButton = _diagnosticsRow.AsButton(OnSendDiagnostics);

        // Each link row opens its URL with the system launcher when tapped.
        ContentStack.Children.Add(Ui.Group(Loc.T("Support"), Ui.Card(Ui.ProfileInset,
            LinkRow(Ui.GlyphSend, Ui.Telegram, Loc.T("Chat with us on Telegram"), "@examplesupportbot", "https://t.me/examplesupportbot"),
            LinkRow(Ui.GlyphMail, Ui.Color("BlueColor"), Loc.T("Contact Us"), "support@vpnservice.example", "mailto:support@vpnservice.example"),
            _diagnosticsButton,
            new ProfileRow(Ui.GlyphHelp, Ui.Color("AmberColor"), Loc.T("FAQ"), accessory: ProfileRow.Accessory.Chevron).AsButton(OnShowFaq))));

        ContentStack.Children.Add(Ui.Group(Loc.T("Follow us"), Ui.Card(Ui.ProfileInset,
            LinkRow(Ui.GlyphMegaphone, Ui.Telegram, Loc.T("Telegram channel"), "@ExampleVPN_News", "https://t.me/ExampleVPN_News"),
            LinkRow(Ui.GlyphCamera, Ui.Instagram, Loc.T("Instagram"), "@examplevpn", "https://www.instagram.com/examplevpn"))));

        ContentStack.Children.Add(Ui.Group(Loc.T("Legal"), Ui.Card(Ui.ProfileInset,
            LinkRow(Ui.GlyphShield, Ui.Color("MutedColor"), Loc.T("Privacy Policy"), null, "https://vpnservice.example/privacy"),
            LinkRow(Ui.GlyphDocument, Ui.Color("MutedColor"), Loc.T("Terms & Conditions"), null, "https://vpnservice.example/terms"))));

        // Sign Out is shown for every session, Delete Account only for a non-shared one, and the
        // version comes last.
        var footer = new StackPanel { Spacing = 10 };

        var signOut = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0, 12, 0, 12), CornerRadius = new CornerRadius(12), Background = Ui.Brush("BgCardBrush"), BorderBrush = Ui.Brush("BorderBrush2"), BorderThickness = new Thickness(1), Content = new TextBlock { Text = Loc.T("Sign Out"), Foreground = Ui.Brush("ErrorBrush"), FontWeight = FontWeights.SemiBold } };
        signOut.Click += OnSignOut;
        footer.Children.Add(signOut);

        if (!IsCodeSession)
        {
            var deleteAccount = new Button { Style = Ui.Style("LinkButtonStyle"), Content = Loc.T("Delete Account"), Foreground = Ui.Brush("ErrorBrush"), HorizontalAlignment = HorizontalAlignment.Center };
            deleteAccount.Click += OnDeleteAccount;
            footer.Children.Add(deleteAccount);
        }

        // Falls back to a dash when the app version is unknown.
        var version = Ui.Text(Loc.F("MiriLio v{0}", DeviceIdentity.AppVersion ?? "—"), 12, "SubtleBrush");
        version.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Children.Add(version);
        ContentStack.Children.Add(footer);

        // LoadAsync runs on every Loaded, so returning to the page refreshes the service warning,
        // plan and notification preference.
        Loaded += async (_, _) => await LoadAsync();
        Loaded += (_, _) =>
        {
            // Paired with the removal on Unloaded, so each load cycle holds one handler.
            // UpdateKillSwitchRow then catches up on any change made while the view was away.
            VpnManager.Shared.KillSwitchChanged += OnKillSwitchChanged;
            UpdateKillSwitchRow();
        };
        Unloaded += (_, _) => VpnManager.Shared.KillSwitchChanged -= OnKillSwitchChanged;
    }

    /// <summary>
    /// Pushes the new state to VpnManager and enables the LAN toggle only when the kill switch is
    /// on. It then refreshes the subtitle, which may now show the failure text.
    /// </summary>
    void OnKillSwitchToggled(object sender, RoutedEventArgs e)
    {
        VpnManager.Shared.KillSwitchEnabled = _killSwitchToggle.IsOn;
        _lanToggle.IsEnabled = _killSwitchToggle.IsOn;
        UpdateKillSwitchRow();
    }

    /// <summary>
    /// The change event may arrive off the UI thread, so the row update is queued on the view's
    /// dispatcher rather than touching controls directly.
    /// </summary>
    void OnKillSwitchChanged(object sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(UpdateKillSwitchRow);

    /// <summary>
    /// A failure counts only while the kill switch is enabled. With KillSwitchEnabled false and
    /// KillSwitchFailed true, the normal subtitle and muted colour are shown.
    /// </summary>
    void UpdateKillSwitchRow()
    {
        bool failed = VpnManager.Shared.KillSwitchEnabled && VpnManager.Shared.KillSwitchFailed;
        _killSwitchRow.Subtitle.Text = failed
            ? Loc.T("The kill switch could not be turned on, so your internet is not blocked if the VPN drops.")
            : Loc.T("Blocks the internet if the VPN drops, until it reconnects or you disconnect.");
        _killSwitchRow.Subtitle.Foreground = Ui.Brush(failed ? "ErrorBrush" : "MutedBrush");
    }

    /// <summary>
    /// The URL is parsed only when the row is tapped; a string that isn't a valid absolute URI does
    /// nothing and throws nothing.
    /// </summary>
    Button LinkRow(string glyph, Windows.UI.Color tint, string title, string? value, string url)
        => new ProfileRow(glyph, tint, title, value, ProfileRow.Accessory.External)
            .AsButton(async (_, _) =>
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    await Windows.System.Launcher.LaunchUriAsync(uri);
                }
            });

    UIElement BuildHeader()
    {
        // A shared session shows an icon here. Otherwise the email's first character is shown
        // upper-cased: an address starting with 'k' gives 'K', and a null or empty email gives
        // '?'.
        var avatar = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            Background = Ui.Brush("RedGradientBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            Child = IsCodeSession
                ? Ui.Icon("\uE716", 22, new SolidColorBrush(Colors.White))
                : new TextBlock
                {
                    Text = string.IsNullOrEmpty(_store.Email) ? "?" : _store.Email.Substring(0, 1).ToUpperInvariant(),
                    FontSize = 24,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
        };
        // Decorative only: screen readers skip it.
        AutomationProperties.SetAccessibilityView(avatar, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);

        // A shared session shows a fixed label instead of an address; a missing email shows a
        // dash.
        var email = Ui.Text(IsCodeSession ? Loc.T("Shared device") : _store.Email ?? "—", 17, "TextBrush", bold: true);
        if (!IsCodeSession)
        {
            email.FlowDirection = FlowDirection.LeftToRight;   // an address isn't mirrored
        }
        email.HorizontalAlignment = HorizontalAlignment.Left;
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The green Active indicator is added unconditionally and isn't tied to any fetched
        // status.
        status.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = Ui.Brush("GreenBrush"), VerticalAlignment = VerticalAlignment.Center });
        status.Children.Add(Ui.Text(Loc.T("Active"), 12, "GreenBrush", bold: true));

        var nameStack = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        nameStack.Children.Add(email);
        nameStack.Children.Add(status);

        // Two columns: the avatar takes its own width and the name stack fills the rest.
        var grid = new Grid { ColumnSpacing = 14, Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(avatar);
        Grid.SetColumn(nameStack, 1);
        grid.Children.Add(nameStack);
        return grid;
    }

    /// <summary>
    /// Runs the service check first, then the server calls that need a token.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            // An exception from the check is treated the same as a service that isn't running.
            bool running = await new TunnelClient().IsServiceAvailableAsync();
            _serviceWarning.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        }
        catch
        {
            _serviceWarning.Visibility = Visibility.Visible;
        }

        // Without an access token, the plan row keeps its cached value and the notification toggle
        // keeps its default of on.
        var token = _store.AccessToken;
        if (token == null)
        {
            return;
        }

        try
        {
            var sub = await ApiClient.Shared.FetchSubscriptionStatusAsync(token);
            // A blank plan name from the server is ignored, so the cached name stays. A non-blank
            // one is stored in the session and shown.
            if (!string.IsNullOrWhiteSpace(sub.PlanName))
            {
                _store.PlanName = sub.PlanName;
                _planRow.SetValue(sub.PlanName);
            }
        }
        catch
        {
            // On failure the row is reset to the stored plan name, or a dash.
            _planRow.SetValue(_store.PlanName ?? "—");
        }

        // Reached even when the subscription call fails, because that failure is caught above.
        await LoadNotificationPreferencesAsync(token);
    }

    /// <summary>
    /// Applies the server preference to the toggle without echoing it back, then makes sure the row
    /// is visible.
    /// </summary>
    async Task LoadNotificationPreferencesAsync(string token)
    {
        try
        {
            var prefs = await ApiClient.Shared.FetchNotificationPreferencesAsync(token);
            _settingToggle = true;
            _notificationsToggle.IsOn = prefs.ConnectionNotifications;
            _settingToggle = false;
            // Made visible on success, so a row hidden by an earlier 404 comes back if the
            // endpoint answers on a later load.
            _notificationsRow.Root.Visibility = Visibility.Visible;
        }
        catch (ApiException e) when (e.StatusCode == 404)
        {
            HideNotificationsRow();    // endpoint not deployed → hide, never show a broken toggle
        }
        catch
        {
            // Transient network failure — keep the row visible with its default so
            // the user can still set the preference, never show a blank row.
        }
    }

    /// <summary>
    /// Collapses the row and, when the element just before it in the same panel is a Border, that
    /// Border too, so no separator is left behind. The index &gt; 0 test keeps the lookup inside
    /// the panel when the row comes first.
    /// </summary>
    void HideNotificationsRow()
    {
        _notificationsRow.Root.Visibility = Visibility.Collapsed;
        if (_notificationsRow.Root.Parent is Panel group)
        {
            int index = group.Children.IndexOf(_notificationsRow.Root);
            if (index > 0 && group.Children[index - 1] is Border divider)
            {
                divider.Visibility = Visibility.Collapsed;
            }
        }
    }

    async void OnNotificationsToggled(object sender, RoutedEventArgs e)
    {
        // Ignore the callback raised while the value is set from the server
        // or reverted — otherwise it is echoed straight back.
        if (_settingToggle)
        {
            return;
        }
        // The new value is captured before the await so the revert below knows which state to
        // restore.
        bool value = _notificationsToggle.IsOn;
        // Without a token the change stays local and nothing is sent.
        var token = _store.AccessToken;
        if (token == null)
        {
            return;
        }
        try
        {
            await ApiClient.Shared.SetNotificationPreferencesAsync(value, token);
        }
        catch (ApiException ex) when (ex.StatusCode == 404)
        {
            // A 404 hides the row instead of reverting it, matching the handling on load.
            HideNotificationsRow();
        }
        catch
        {
            // Revert the toggle on a genuine failure so the UI matches the server.
            _settingToggle = true;
            _notificationsToggle.IsOn = !value;
            _settingToggle = false;
        }
    }

    /// <summary>
    /// Builds the portal URL from path and opens it in the browser, signed in when possible.
    /// </summary>
    async Task OpenPortalAsync(string path)
    {
        // Open the site signed in: hand it a single-use token in the URL
        // fragment (fragments are not sent to the server).
        var url = "https://app.vpnservice.example" + path;
        var token = _store.AccessToken;
        if (token != null)
        {
            try
            {
                var sso = await ApiClient.Shared.CreateSsoTokenAsync(token);
                if (!string.IsNullOrWhiteSpace(sso.SsoToken))
                {
                    // Token and path are escaped as data, so '/dashboard/plans' travels as
                    // '%2Fdashboard%2Fplans' inside next. Loc.Language is appended unescaped.
                    url = $"https://app.vpnservice.example/auth/sso#t={Uri.EscapeDataString(sso.SsoToken)}&next={Uri.EscapeDataString(path)}&lang={Loc.Language}";
                }
            }
            catch
            {
                // Fall back to the plain portal page.
            }
        }
        // Reached in every case. With no token, a failed request or a blank token, url is still
        // the plain portal path.
        await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
    }

    /// <summary>
    /// Shows a busy state on the diagnostics row, sends the report, restores the row, then reports
    /// the outcome in a dialog.
    /// </summary>
    async void OnSendDiagnostics(object sender, RoutedEventArgs e)
    {
        // Guard against a double tap while the report is in flight.
        if (_diagSending)
        {
            return;
        }
        // The flag, the disabled button, the Sending title and the progress ring together mark the
        // busy state; the finally block undoes all four.
        _diagSending = true;
        _diagnosticsButton.IsEnabled = false;
        _diagnosticsRow.Title.Text = Loc.T("Sending…");
        _diagnosticsRow.Trailing.Content = new ProgressRing { IsActive = true, Width = 16, Height = 16 };

        string title;
        string message;
        try
        {
            // The returned reference goes into the success message so support can match the
            // report.
            var reference = await Diagnostics.SendAsync();
            title = Loc.T("Diagnostics sent");
            message = Loc.F("Thanks, we received them. Reference: {0}", reference);
        }
        catch
        {
            title = Loc.T("Couldn't send diagnostics");
            message = Loc.T("Check your connection and try again.");
        }
        finally
        {
            // Restored in finally, before the result dialog opens, so the row is usable again even
            // if the send threw.
            _diagSending = false;
            _diagnosticsButton.IsEnabled = true;
            _diagnosticsRow.Title.Text = Loc.T("Send diagnostics");
            // Clearing Trailing removes the progress ring; the row had no trailing content before.
            _diagnosticsRow.Trailing.Content = null;
        }

        var text = Ui.Text(message, 14, "TextBrush", wrap: true);
        text.IsTextSelectionEnabled = true;   // so the reference can be copied
        await LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = text,
            CloseButtonText = Loc.T("OK")
        }).ShowAsync();
    }

    /// <summary>Frequently asked questions shown in the FAQ dialog.</summary>
    static readonly (string Question, string Answer)[] FaqItems =
    {
        (Loc.N("Why did my VPN disconnect?"),
            Loc.N("The Basic plan pauses your connection at regular intervals — you'll see a cooldown banner with a countdown before you can reconnect. Other plans stay connected until your subscription expires or you disconnect.")),
        (Loc.N("How many devices can I use at once?"),
            Loc.N("Your plan's device limit is shown on the Devices screen. If you're at your limit, disconnect on another device or remove one you no longer use.")),
        (Loc.N("How do I change my server location?"),
            Loc.N("Open the Location card on the VPN screen and pick any server. If you're already connected, MiriLio will disconnect and reconnect you to the new location automatically.")),
        (Loc.N("How do I cancel or change my subscription?"),
            Loc.N("Subscriptions are managed on our website, app.mirilio.com, from any browser. Sign in there to change or cancel your plan, or contact support and we'll take care of it.")),
        (Loc.N("I deleted my account by mistake. Can I get it back?"),
            Loc.N("You can register again with the same email right away. Your subscription and past usage won't carry over, but the email is free to reuse immediately.")),
        (Loc.N("Is my browsing activity logged?"),
            Loc.N("No. MiriLio does not log the sites or services you visit while connected. See our full Privacy Policy for details on what limited account and billing data we do keep.")),
        (Loc.N("The app says my email isn't verified. What do I do?"),
            Loc.N("Check your inbox (and spam folder) for a verification email, or use Resend on the verification screen. Some plans require verification before you can connect.")),
    };

    /// <summary>
    /// Builds a fresh list of expanders from FaqItems each time. The question and answer strings go
    /// through Loc.T here, when the dialog opens, not when the array is initialized.
    /// </summary>
    async void OnShowFaq(object sender, RoutedEventArgs e)
    {
        var list = new StackPanel { Spacing = 4 };
        foreach (var (question, answer) in FaqItems)
        {
            list.Children.Add(new Expander
            {
                Header = Loc.T(question),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Content = new TextBlock
                {
                    Text = Loc.T(answer),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Ui.Brush("MutedBrush"),
                    FontSize = 13
                }
            });
        }

        // The scroll viewer is capped at 460 pixels high and wide, so expanded answers scroll
        // instead of growing the dialog.
        await LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("FAQ"),
            Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460, Width = 460 },
            CloseButtonText = Loc.T("Close")
        }).ShowAsync();
    }

    /// <summary>
    /// Collects the current, new and confirmation passwords in a dialog whose primary button
    /// validates and calls the API before the dialog may close.
    /// </summary>
    async void OnChangePassword(object sender, RoutedEventArgs e)
    {
        var token = _store.AccessToken;
        if (token == null)
        {
            return;
        }
        var current = new PasswordBox { PlaceholderText = Loc.T("Current Password"), Margin = new Thickness(0, 4, 0, 8) };
        var updated = new PasswordBox { PlaceholderText = Loc.T("New Password"), Margin = new Thickness(0, 0, 0, 8) };
        var confirmField = new PasswordBox { PlaceholderText = Loc.T("Confirm New Password") };
        // Hidden until validation or the API call produces a message.
        var error = new TextBlock { Foreground = Ui.Brush("ErrorBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
        var panel = new StackPanel { Width = 320 };
        panel.Children.Add(current);
        panel.Children.Add(updated);
        panel.Children.Add(confirmField);
        panel.Children.Add(error);
        var dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Change Password"),
            Content = panel,
            PrimaryButtonText = Loc.T("Update Password"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary
        });
        // Set inside the click handler and read only after ShowAsync returns, so the success
        // dialog opens after the form has closed.
        var changed = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral holds the dialog open while validation and the API call run. It is
            // completed in finally so the dialog can't stay stuck.
            var deferral = args.GetDeferral();
            try
            {
                string? problem = null;
                // Checks run in order and the first failure wins. Only the current and new fields
                // are checked for emptiness; an empty confirmation is caught by the mismatch test.
                if (string.IsNullOrEmpty(current.Password) || string.IsNullOrEmpty(updated.Password))
                {
                    problem = Loc.T("Fill in every field.");
                }
                else if (updated.Password.Length < 8)
                {
                    // Length counts UTF-16 code units: 'abc12345' (8) passes, and 'abc1234' (7)
                    // fails.
                    problem = Loc.T("Password must be at least 8 characters.");
                }
                else if (updated.Password != confirmField.Password)
                {
                    problem = Loc.T("Passwords do not match.");
                }
                if (problem == null)
                {
                    try
                    {
                        // Called only when every local check has passed.
                        await ApiClient.Shared.ChangePasswordAsync(current.Password, updated.Password, token);
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        // Server errors show the API's own message; any other exception gets a
                        // generic text.
                        problem = ex is ApiException ? ex.Message : Loc.T("Could not change password.");
                    }
                }
                if (problem != null)
                {
                    error.Text = problem;
                    error.Visibility = Visibility.Visible;
                    // Cancelling keeps the dialog open with the error shown, so the user can
                    // correct the fields and try again.
                    args.Cancel = true;
                }
            }
            finally
            {
                deferral.Complete();
            }
        };
        await dialog.ShowAsync();
        if (changed)
        {
            await LocUi.Dialog(new ContentDialog { XamlRoot = XamlRoot, Title = Loc.T("Change Password"), Content = Loc.T("Password changed successfully."), CloseButtonText = Loc.T("OK") }).ShowAsync();
        }
    }

    /// <summary>
    /// Confirms in a dialog that defaults to Cancel, disconnects any tunnel, deletes the account,
    /// then signs out locally.
    /// </summary>
    async void OnDeleteAccount(object sender, RoutedEventArgs e)
    {
        var token = _store.AccessToken;
        if (token == null)
        {
            return;
        }
        var confirmed = await LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Delete your account?"),
            Content = Loc.T("We're sad to see you go. Your account will be deleted and you'll be signed out. You can always come back and register again with the same email."),
            PrimaryButtonText = Loc.T("Delete Account"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Close
        }).ShowAsync();
        // Anything but the primary button, including dismissing the dialog, leaves the account
        // untouched.
        if (confirmed != ContentDialogResult.Primary)
        {
            return;
        }
        try
        {
            // The tunnel is taken down before the delete request. If the request then fails, the
            // user stays signed in but disconnected.
            if (VpnManager.Shared.HasTunnel)
            {
                await VpnManager.Shared.DisconnectAsync();   // so the kill-switch blocker is released afterwards
            }
            await ApiClient.Shared.DeleteAccountAsync(token);
            // Local sign-out and SignedOut happen only after the delete call returns without
            // throwing.
            _store.Logout();
            SignedOut?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // Any failure, from the disconnect or the API, shows its message and keeps the
            // session.
            await LocUi.Dialog(new ContentDialog { XamlRoot = XamlRoot, Title = Loc.T("Could not delete the account"), Content = ex.Message, CloseButtonText = Loc.T("OK") }).ShowAsync();
        }
    }

    /// <summary>
    /// Same order as account deletion, without the server call: confirm, disconnect any tunnel,
    /// clear the session, then raise SignedOut.
    /// </summary>
    async void OnSignOut(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels rather than signing out.
        var confirmed = await LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Sign out of MiriLio?"),
            PrimaryButtonText = Loc.T("Sign Out"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Close
        }).ShowAsync();
        if (confirmed != ContentDialogResult.Primary)
        {
            return;
        }
        if (VpnManager.Shared.HasTunnel)
        {
            await VpnManager.Shared.DisconnectAsync();          // so the kill-switch blocker is released
        }
        _store.Logout();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }
}
