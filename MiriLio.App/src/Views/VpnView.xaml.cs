using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

public sealed partial class VpnView : UserControl
{
    private readonly VpnManager _vpn = VpnManager.Shared;
    private readonly SessionStore _store = SessionStore.Shared;
    private readonly PowerOrb _orb;
    private bool _orbLive;
    private DispatcherTimer? _cooldownTimer;
    /// <summary>
    /// True while StatusLabel shows pause text written by ApplyCooldown, so lifting the pause
    /// rewrites only that text.
    /// </summary>
    private bool _showingPause;

    /// <summary>
    /// The same node filter the service uses, so the "Fastest now" line names the server
    /// Auto actually connects to. Not every country is offered as automatic — Iran is never
    /// guessed at, since an automatic pick there rarely gets out.
    /// </summary>
    private static readonly HashSet<string> AutoExcludedCountries =
        new(StringComparer.OrdinalIgnoreCase) { "IR" };

    private List<VpnNode> _nodes = new();
    private List<VpnConfig> _configs = new();

    private readonly HomeRow _locationRow = new(Loc.T("Location"), chevron: true);
    private readonly HomeRow _methodRow = new(Loc.T("Connection method"), chevron: true);
    private readonly HomeRow _timeRow = new(Loc.T("Time Protected"), chevron: false);
    private readonly Border _timeDivider = Ui.Divider(Ui.HomeInset);

    public VpnView()
    {
        InitializeComponent();
        LocUi.Apply(this);
        BuildHomeCards();

        // The power orb is the page's focal point.
        _orb = new PowerOrb(OrbLayers, PowerButton, PowerIcon, OrbFrame, 132f);
        // The orb's halo spills to a 300×300 box centred on the button. The window clips
        // its own composition layers, so send the bloom up to the backdrop that lives
        // behind the scroller, and follow the orb as the page scrolls.
        Backdrop.OrbRadius = 66;
        Backdrop.OrbCenter = () =>
        {
            // Before layout the frame has no size, so there is no centre yet. A failed transform
            // also yields null rather than escaping into the backdrop.
            if (OrbFrame.ActualWidth <= 0) return null;
            try
            {
                return OrbFrame.TransformToVisual(Backdrop).TransformPoint(
                    new Windows.Foundation.Point(
                        OrbFrame.ActualWidth / 2, OrbFrame.ActualHeight / 2));
            }
            catch (ArgumentException) { return null; }
        };
        // Scrolling and resizing both move the orb relative to the backdrop.
        ContentScroller.ViewChanged += (_, _) => Backdrop.OrbMoved();
        ContentColumn.SizeChanged += (_, _) => Backdrop.OrbMoved();
        UpdateProtocolLabel();
        BuildNodeTemplate();
        BuildMethodTemplate();
        RefreshMethodList();

        // The managers are shared instances that outlive this view. Subscribing on Loaded and
        // unsubscribing on Unloaded keeps them from holding the view and updating a detached page.
        Loaded += async (_, _) =>
        {
            _vpn.StatusChanged += OnStatusChanged;
            if (App.MainWindow is { } w) w.VisibilityChanged += OnWindowVisibilityChanged;
            _vpn.ErrorChanged += OnErrorChanged;
            _vpn.ReconnectingChanged += OnReconnectingChanged;
            _vpn.KillSwitchChanged += OnKillSwitchChanged;
            _store.TrialCooldownStarted += OnTrialCooldownStarted;
            _store.SubscriptionChanged += OnSubscriptionChanged;
            // A pause already running when the page loads gets its countdown back.
            StartCooldownCountdown();

            ApplyStatus(_vpn.Status);
            // Method Unavailable has its own warning panel from ApplyStatus, so the generic error
            // banner stays hidden for it.
            if (_vpn.Status != VpnStatus.MethodUnavailable && _vpn.LastError is { } notice)
                ShowError(notice);
            else
                HideError();
            // Take keyboard focus off the location link so its focus ring doesn't appear as
            // the page opens. Space/Enter still activates a focused control directly.
            PowerButton.Focus(FocusState.Programmatic);

            await LoadDataAsync();
        };

        Unloaded += (_, _) =>
        {
            _vpn.StatusChanged -= OnStatusChanged;
            if (App.MainWindow is { } w) w.VisibilityChanged -= OnWindowVisibilityChanged;
            _vpn.ErrorChanged -= OnErrorChanged;
            _vpn.ReconnectingChanged -= OnReconnectingChanged;
            _vpn.KillSwitchChanged -= OnKillSwitchChanged;
            _store.TrialCooldownStarted -= OnTrialCooldownStarted;
            _store.SubscriptionChanged -= OnSubscriptionChanged;
            // Clearing the flag makes the next ApplyOrb settle instead of animating from a stopped
            // orb.
            _orb.Stop();
            _orbLive = false;
            StopCooldownCountdown();
        };

        // Escape backs out of whichever picker is open.
        KeyDown += (_, e) =>
        {
            // The method picker is checked first, so Escape closes it before the location picker.
            if (e.Key != Windows.System.VirtualKey.Escape)
                return;
            if (ProtocolPanel.Visibility == Visibility.Visible)
            {
                CloseProtocols();
                e.Handled = true;
            }
            else if (LocationPanel.Visibility == Visibility.Visible)
            {
                CloseLocations();
                e.Handled = true;
            }
        };
    }

    /// <summary>
    /// The three rows under the orb: Location and Connection method (both open a picker)
    /// and Time Protected. Grouped into the two cards of the design — values live at the
    /// card's trailing edge (MarinVPN's pattern), not above them.
    /// </summary>
    private void BuildHomeCards()
    {
        HomeCards.Children.Add(Ui.Card(Ui.RowButton(
            _locationRow.Root, OnChangeLocation, Loc.T("Location"))));

        HomeCards.Children.Add(Ui.Card(Ui.RowButton(
            _methodRow.Root, OnChangeProtocol, Loc.T("Connection method"))));

        // The clock is the row's value line: "Time Protected" reads as the label next to a
        // duration counting up — the MarinVPN "Time Protected" treatment.
        _timeRow.Leading.Content = Ui.HomeIcon(Ui.GlyphClock, Ui.Color("GreenColor"));
        _timeRow.ValueLine.Children.Clear();
        _timeRow.ValueLine.Children.Add(new ElapsedClock());

        var timeCard = new StackPanel();
        timeCard.Children.Add(_timeRow.Root);
        timeCard.Children.Add(_timeDivider);

        // The published egress IP, under the clock — MarinVPN's "VPN IP" row.
        timeCard.Children.Add(new PublicIpRow());

        HomeCards.Children.Add(Ui.Card(timeCard));

        ApplySessionRows();
        UpdateLocationLabels();
    }

    /// <summary>The timer row shows only while protected — its copy names a live
    /// session.</summary>
    private void ApplySessionRows()
    {
        var connected = _vpn.Status == VpnStatus.Connected;
        _timeRow.Root.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
        // The divider follows the timer row so no divider is left hanging above the IP row.
        _timeDivider.Visibility = _timeRow.Root.Visibility;
    }

    private const string NodeTemplate = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Grid Opacity="{Binding Opacity}">
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width="Auto" />
              <ColumnDefinition Width="*" />
            </Grid.ColumnDefinitions>
            <TextBlock Grid.Column="0" Text="{Binding Flag}" FontSize="20"
                       VerticalAlignment="Center" Margin="0,0,12,0" />
            <StackPanel Grid.Column="1" VerticalAlignment="Center">
              <TextBlock Text="{Binding Name}" FontSize="14" Foreground="#1E293B" />
              <TextBlock Text="{Binding Detail}" FontSize="11" Foreground="#64748B" />
            </StackPanel>
          </Grid>
        </DataTemplate>
        """;

    private void BuildNodeTemplate()
    {
        // The template binds by property name to NodeItem. Renaming those properties breaks the
        // row at runtime, not at compile time.
        NodeList.ItemTemplate = (DataTemplate)XamlReader.Load(NodeTemplate);
    }

    /// <summary>
    /// One row per connection method, with a check behind the current pick
    /// (MarinVPN's checkmark).
    /// </summary>
    private const string MethodTemplate = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
          <Grid Opacity="{Binding Opacity}">
            <Grid.ColumnDefinitions>
              <ColumnDefinition Width="*" />
              <ColumnDefinition Width="Auto" />
            </Grid.ColumnDefinitions>
            <StackPanel Grid.Column="0" VerticalAlignment="Center">
              <TextBlock Text="{Binding Label}" FontSize="14" Foreground="#1E293B" />
              <TextBlock Text="{Binding Detail}" FontSize="11" Foreground="#64748B"
                         TextWrapping="Wrap" />
            </StackPanel>
            <TextBlock Grid.Column="1" Text="{Binding CheckGlyph}"
                       FontFamily="Segoe Fluent Icons, Segoe MDL2 Assets" FontSize="14"
                       Foreground="#C41230"
                       VerticalAlignment="Center" Margin="10,0,2,0" />
          </Grid>
        </DataTemplate>
        """;

    private void BuildMethodTemplate()
    {
        // Bound by name to MethodItem's properties, as with the node template.
        ProtocolList.ItemTemplate = (DataTemplate)XamlReader.Load(MethodTemplate);
    }

    /// <summary>
    /// Rebuilds the method picker from current state: Auto's check, and each direct method's
    /// availability. Availability is what the server says this plan and network may use —
    /// while nothing is known yet every method the plan allows is offered as selectable,
    /// since connecting is exactly how availability is learned.
    ///
    /// Methods a direct connection can't route through stay listed but dimmed, with a short
    /// reason under the name — hiding them would leave the list shorter than it was.
    /// </summary>
    private void RefreshMethodList()
    {
        var selected = _store.SelectedProtocol;
        var offered = _vpn.AvailableTransports;
        var entitled = _store.PremiumTransportAvailable;

        AutoProtocolCheck.Visibility = selected == "auto"
            ? Visibility.Visible : Visibility.Collapsed;

        ProtocolList.ItemsSource = Protocols.All
            .Where(m => m.Key != "auto")
            .Select(m =>
            {
                // A non-empty server list decides on its own and overrides the plan entitlement.
                // Only an empty list falls back to the entitlement, so a method that needs no
                // entitlement is always offered then.
                bool available = offered.Count > 0
                    ? offered.Contains(m.Key)
                    : !m.RequiresEntitlement || entitled;

                return new MethodItem
                {
                    Key = m.Key,
                    Label = m.Label,
                    Detail = available ? Loc.T(m.Detail) : $"{Loc.T(m.Detail)} · {Loc.T("Not available")}",
                    Available = available,
                    IsSelected = m.Key == selected,
                };
            })
            .ToList();
    }

    // ---- locations ----------------------------------------------------------------------

    private async Task LoadDataAsync()
    {
        var token = _store.AccessToken;
        if (token == null)
        {
            LoadingRing.IsActive = false;
            return;
        }

        LoadingRing.IsActive = true;
        try
        {
            var nodesTask = ApiClient.Shared.FetchNodesAsync(token);
            var configsTask = ApiClient.Shared.FetchConfigsAsync(token);
            // Both requests run in parallel. If either fails, neither list is assigned, so _nodes
            // and _configs keep their previous contents. .Result cannot block once WhenAll has
            // completed.
            await Task.WhenAll(nodesTask, configsTask);

            _nodes = nodesTask.Result;
            _configs = configsTask.Result;

            // Ready locations first, then alphabetical.
            NodeList.ItemsSource = _nodes
                .OrderByDescending(n => n.IsOnline)
                .ThenBy(NodeName, StringComparer.CurrentCulture)
                .Select(n => new NodeItem
                {
                    Id = n.Id,
                    Flag = NodeNaming.FlagEmoji(n.CountryCode) is { Length: > 0 } f ? f : "🌐",
                    Name = NodeName(n),
                    Detail = n.IsOnline ? LoadLabel(n.Load) : Loc.T("Offline"),
                    IsOnline = n.IsOnline,
                })
                .ToList();

            UpdateLocationLabels();
            await UpdateNoticeAsync(token);
        }
        catch (ApiException ex) when (ex.IsUnauthorized)
        {
            ShowError(Loc.T("Session expired. Please sign in again."));
        }
        catch (Exception ex)
        {
            // A failed refresh isn't worth an error while a connection is up.
            if (_vpn.Status != VpnStatus.Connected)
                ShowError(ex.Message);
        }
        finally
        {
            LoadingRing.IsActive = false;
        }
    }

    /// <summary>
    /// Naming gets the whole list, so a node's display name can depend on the others loaded.
    /// </summary>
    private string NodeName(VpnNode n) => NodeNaming.DisplayName(n, _nodes);

    /// <summary>
    /// The device notice and the renewal warning are mutually exclusive (a device is only
    /// registered while the dashboard still lets it), and the shared banner carries exactly one
    /// of them at a time.
    /// </summary>
    private async Task UpdateNoticeAsync(string token)
    {
        // Register this machine before anything else — the notice below depends on it.
        var issue = await _store.EnsureDeviceRegisteredAsync();
        // A device issue takes the banner and skips the plan fetch, so the plan strip stays hidden
        // from ShowDeviceIssue.
        if (issue != null)
        {
            ShowDeviceIssue(issue);
            return;
        }
        MoveDeviceButton.Visibility = Visibility.Collapsed;

        try
        {
            var status = await ApiClient.Shared.FetchSubscriptionStatusAsync(token);
            // A missing flag counts as not entitled.
            _store.PremiumTransportAvailable = status.PremiumTransport ?? false;
            await _store.ResolveFreePlanAsync(status.PlanId);
            UpdatePlanStrip(status);
            if (status.IsExpired)
            {
                NoticeText.Text = Loc.T("Your subscription has expired. " +
                                        "Use Renew below to renew it on your account page and keep connecting.");
                NoticeBanner.Visibility = Visibility.Visible;
            }
            else if (Iso8601.Parse(status.ExpiresAt) is { } expires &&
                     (expires - DateTimeOffset.UtcNow).TotalDays is var days &&
                     days > 0 && days <= 5)
            {
                var left = (int)Math.Ceiling(days);
                NoticeText.Text = left == 1
                    ? Loc.T("Your plan renews in 1 day.")
                    : Loc.F("Your plan renews in {0} days.", left);
                NoticeBanner.Visibility = Visibility.Visible;
            }
            else
            {
                NoticeBanner.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // Couldn't load the plan — don't surface it as an error on the protect page.
            NoticeBanner.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows a device problem as the notice banner, with the move-device action when this
    /// device can be moved here, and hides the plan strip.
    /// </summary>
    private void ShowDeviceIssue(string issue)
    {
        NoticeText.Text = issue;
        NoticeBanner.Visibility = Visibility.Visible;
        MoveDeviceButton.Visibility = _store.CanMoveDeviceHere ? Visibility.Visible : Visibility.Collapsed;
        PlanStrip.Visibility = Visibility.Collapsed;
    }

    private void UpdateLocationLabels()
    {
        // "Auto" names the node the service would actually pick — the same scoring as the
        // disconnected-Auto connect path — so the chooser shows the real choice, not a
        // placeholder. Null while the node list hasn't loaded.
        var autoNode = PickAutoNode(_nodes);
        var autoName = autoNode == null ? null : NodeNaming.DisplayName(autoNode, _nodes);

        // A direct pick outlives its server ending: it shows as cancelled, rather than as
        // the node that used to hold its id (a silent switch to a different location).
        var recentId = _store.RecentNodeId;
        // With no direct pick this is the Auto node. With a pick that left the list it is null, so
        // the map has no chosen node to glow toward.
        var recent = recentId == null ? autoNode : _nodes.FirstOrDefault(n => n.Id == recentId);

        // The backdrop's world map mirrors the chooser's target — Auto highlights the
        // best server — and glows toward a chosen one instead when that is a direct pick.
        Backdrop.SetLocations(_nodes, recent);

        AutoLocationDetail.Text = autoName == null
            ? Loc.T("No locations available")
            // "Fastest right now — <name>", isolated so a name opposite this UI's direction
            // can't reorder the sentence.
            : Loc.F("Fastest right now — {0}", Loc.Isolate(autoName));

        if (_store.RecentNodeId == null)
        {
            _locationRow.Leading.Content = Ui.HomeIcon(Ui.GlyphBolt, Ui.Color("GreenColor"));
            _locationRow.Value.Text = Loc.T("Auto");
            _locationRow.Value.Foreground = Ui.Brush("TextBrush");
            _locationRow.SetDetail(autoName == null ? null : Loc.F("Fastest now: {0}", Loc.Isolate(autoName)), "MutedBrush");
            return;
        }

        // Looked up again because recent falls back to the Auto node. Here a pick exists, so null
        // means its server is gone.
        var recentNode = _nodes.FirstOrDefault(n => n.Id == _store.RecentNodeId);
        _locationRow.SetDetail(null, "MutedBrush");
        if (recentNode == null)
        {
            // The server left the list: name what happened instead of showing another node
            // under its flag. The next pick re-enables it.
            _locationRow.Leading.Content = Ui.HomeIcon(Ui.GlyphPin, Ui.Color("MutedColor"));
            // An empty list (not loaded or failed) shows a dash rather than asking to choose from
            // nothing.
            _locationRow.Value.Text = _nodes.Count == 0 ? "—" : Loc.T("Choose a location");
            _locationRow.Value.Foreground = Ui.Brush("MutedBrush");
            return;
        }
        _locationRow.Leading.Content = Ui.FlagIcon(Ui.Flag(recentNode.CountryCode));
        _locationRow.Value.Text = NodeNaming.DisplayName(recentNode, _nodes);
        _locationRow.Value.Foreground = Ui.Brush("TextBrush");
    }

    // ---- plan strip -----------------------------------------------------------------------

    /// <summary>
    /// The plan strip's icon color, icon, and badge.
    /// </summary>
    private void SetPlanStripAccent(string foreground, string background, string glyph)
    {
        PlanStripIcon.Foreground = Ui.Brush(foreground);
        PlanStripIconBg.Background = Ui.Brush(background);
        PlanStripBadgeText.Foreground = Ui.Brush(foreground);
        PlanStripBadge.Background = Ui.Brush(background);
        PlanStripIcon.Glyph = glyph;
    }

    /// <summary>
    /// The plan under the cards: its name on a badge coloured by its state — red once expired,
    /// green while active — and the Renew button the expiry notice points to.
    /// </summary>
    private void UpdatePlanStrip(SubscriptionStatus status)
    {
        if (status.IsExpired)
            SetPlanStripAccent("RedBrush", "RedLightBrush", Ui.GlyphWarning);
        else if (status.IsActive)
            SetPlanStripAccent("GreenBrush", "GreenLightBrush", Ui.GlyphShield);
        else
            SetPlanStripAccent("MutedBrush", "BgBrush", Ui.GlyphTicket);
        PlanStripBadgeText.Text = status.IsExpired ? Loc.T("Expired")
                                : status.IsActive ? (string.IsNullOrWhiteSpace(status.PlanName) ? Loc.T("Active") : status.PlanName)
                                : Loc.T("No active plan");
        PlanStrip.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The strip's button opens the plans page of the account dashboard.
    /// </summary>
    private async void OnPlanStripAction(object sender, RoutedEventArgs e)
    {
        // The bare dashboard URL forgets its own session — it lands on sign-in — so mint a
        // one-use SSO token and carry it in the fragment, which is all the dashboard reads.
        // If the request fails the page still opens, just at a sign-in form.
        var target = "https://app.mirilio.com/dashboard/plans";
        if (_store.AccessToken is { } token)
        {
            try
            {
                var sso = await ApiClient.Shared.CreateSsoTokenAsync(token);
                // A blank token keeps the plain plans page. Each value is escaped so a stray & or
                // # cannot split the fragment's parameters.
                if (!string.IsNullOrWhiteSpace(sso.SsoToken))
                    target = $"https://app.mirilio.com/auth/sso#t={Uri.EscapeDataString(sso.SsoToken)}" +
                             $"&next={Uri.EscapeDataString("/dashboard/plans")}" +
                             $"&lang={Loc.Language}";
            }
            catch
            {
                // The page opens either way.
            }
        }
        await Windows.System.Launcher.LaunchUriAsync(new Uri(target));
    }

    // ---- move device ----------------------------------------------------------------------

    private async void OnMoveDeviceHere(object sender, RoutedEventArgs e)
    {
        var choice = await LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Move this device here?"),
            Content = Loc.T("This device will be moved to the account you're signed in with, and " +
                            "signed out of the account that currently holds it. That account's other " +
                            "devices are unaffected."),
            PrimaryButtonText = Loc.T("Move device"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        }).ShowAsync();
        // Anything but the primary button, including Escape, cancels.
        if (choice != ContentDialogResult.Primary)
            return;

        // Disabled for the transfer so a second click can't start another. The finally re-enables
        // it even if it is then hidden.
        MoveDeviceButton.IsEnabled = false;
        try
        {
            if (await _store.TransferDeviceHereAsync() is { } failure)
            {
                // On failure the banner stays up with the new reason and the button remains for
                // another try.
                NoticeText.Text = failure;
                return;
            }
            NoticeBanner.Visibility = Visibility.Collapsed;
            MoveDeviceButton.Visibility = Visibility.Collapsed;
            if (_store.AccessToken is { } token)
                await UpdateNoticeAsync(token);
        }
        finally
        {
            MoveDeviceButton.IsEnabled = true;
        }
    }

    // ---- connect ------------------------------------------------------------------------

    private async void OnPowerClick(object sender, RoutedEventArgs e)
    {
        // While the reconnect loop runs, a click only stops it. It neither connects nor
        // disconnects.
        if (_vpn.IsReconnecting)
        {
            _vpn.StopReconnecting();
            ApplyStatus(_vpn.Status);
            return;
        }

        switch (_vpn.Status)
        {
            case VpnStatus.Connected:
                await _vpn.DisconnectAsync(null);
                break;
            // Clicks during a transition are ignored.
            case VpnStatus.Connecting:
            case VpnStatus.Disconnecting:
                break;
            default:
                // Every other state, including Method Unavailable, connects to the remembered
                // pick. Null means Auto.
                await ConnectAsync(_store.RecentNodeId);
                break;
        }
    }

    /// <summary>
    /// The service's automatic node pick: fastest by fixed-path latency when measured, then
    /// load, then first in list order. Mirrored here for the chooser's "Fastest now" line,
    /// which must agree with what Auto would actually connect to.
    /// </summary>
    private static VpnNode? PickAutoNode(IEnumerable<VpnNode> nodes)
    {
        var online = nodes.Where(n => n.IsOnline && !AutoExcludedCountries.Contains(n.CountryCode)).ToList();
        // Scores count only for nodes that also report a load, so a scored node with a null load
        // never wins on score.
        var withLoad = online.Where(n => n.Load != null).ToList();
        // Fallback order, with nodes taken in the service's list order rather than the sorted
        // picker order. Example: A (Load 30, no score), B (Load 70, score 12), C (no load). B wins
        // on score. Without any score, A wins on load. Without any load, C can still win as the
        // first online node.
        return withLoad.Where(n => n.AutoScore != null).OrderBy(n => n.AutoScore!.Value).FirstOrDefault()
               ?? withLoad.OrderBy(n => n.Load!.Value).FirstOrDefault()
               ?? online.FirstOrDefault();
    }

    private async Task ConnectAsync(string? nodeId)
    {
        var token = _store.AccessToken;
        if (token == null)
        {
            ShowError(Loc.T("Please sign in first."));
            return;
        }

        if (_store.NeedsOnboardingGate)
        {
            ShowError(Loc.T("Please verify your email before connecting."));
            return;
        }

        // Free plan: the server will refuse (trial_cooldown) until the pause
        // lifts, so don't even ask — the countdown already tells the user what happens next.
        if (_store.TrialCooldownRemaining is var coolingDown and > 0)
        {
            ShowError(Loc.F("Your free plan paused the connection. You can reconnect in {0}.",
                FormatCooldown(coolingDown)));
            return;
        }

        // Register this machine first — no-op once the device is already known.
        var issue = await _store.EnsureDeviceRegisteredAsync();
        // EnsureDeviceRegisteredAsync can also end the session if the access token is stale.
        if (!_store.IsSignedIn)
            return;
        if (issue != null)
        {
            ShowDeviceIssue(issue);
            ShowError(issue);
            return;
        }

        // After a "this config is gone" failure the cached config list still names it, and
        // retrying would finger the same gone config. Refresh + retry once on the same node.
        var stale = _vpn.StaleConfigId;
        if (stale != null)
        {
            try
            {
                _configs = await ApiClient.Shared.FetchConfigsAsync(token);
            }
            catch
            {
                // best effort — the second attempt's own failure path covers it
            }

            _configs.RemoveAll(c => c.Id == stale);
            _vpn.ClearStaleConfig();
        }

        // An id that is no longer in the list falls back to the Auto pick, even though the
        // location row shows the vanished pick as "Choose a location".
        var selectedNode = nodeId == null
            ? PickAutoNode(_nodes)
            : _nodes.FirstOrDefault(n => n.Id == nodeId) ?? PickAutoNode(_nodes);

        if (selectedNode == null)
        {
            ShowError(Loc.T("No location is available right now."));
            return;
        }

        // Only an active config for this exact node is reused. Otherwise a new one is provisioned,
        // which also needs an active plan.
        var config = _configs.FirstOrDefault(c => c.NodeId == selectedNode.Id && c.IsActive);
        if (config == null)
        {
            try
            {
                config = await ProvisionConfigAsync(selectedNode.Id, token);
            }
            catch (ApiException ex) when (ex.Code is "device_required" or "device_revoked")
            {
                // The server's answer wins over a stale local record: re-register on the next attempt.
                _store.InvalidateDeviceRegistration();
                ShowError(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                return;
            }
        }

        await _vpn.ConnectAsync(config.Id, NodeNaming.DisplayName(selectedNode, _nodes), token, _store.SelectedProtocol);
    }

    /// <summary>
    /// Connect to a specific server ("Try another server"): replace whatever is running,
    /// remembering the choice Home shows.
    /// </summary>
    public async Task ConnectToAsync(string nodeId, string method)
    {
        CloseLocations();
        CloseProtocols();
        // The loop is stopped before the transition check, so a reconnect attempt in progress
        // still ends the loop even when this call then returns.
        if (_vpn.IsReconnecting)
            _vpn.StopReconnecting();            // connecting now replaces that loop
        if (_vpn.Status is VpnStatus.Connecting or VpnStatus.Disconnecting)
            return;

        // LoadDataAsync handles its own failures, so the node can still be missing afterwards and
        // is reported as offline below.
        if (!_nodes.Any(n => n.Id == nodeId))
            await LoadDataAsync();              // make sure the server is in our list

        var node = _nodes.FirstOrDefault(n => n.Id == nodeId);
        if (node is not { IsOnline: true })
        {
            ShowError(Loc.T("That location is offline right now."));
            return;
        }

        _store.RecentNodeId = nodeId;
        UpdateLocationLabels();
        // A method that is not selectable becomes Auto, and the location pick is stored before
        // connecting so Home shows it.
        _store.SelectedProtocol = Protocols.IsSelectable(method) ? method : "auto";
        RefreshMethodList();
        UpdateProtocolLabel();
        await ConnectAsync(nodeId);
    }

    private async Task<VpnConfig> ProvisionConfigAsync(string nodeId, string token)
    {
        // Both throws carry localized text that ConnectAsync shows as ex.Message. The created
        // config is found again by refetching and matching node and active flag.
        var dashboard = await ApiClient.Shared.FetchSubscriptionStatusAsync(token);
        if (!dashboard.IsActive)
        {
            throw new InvalidOperationException(Loc.T("You don't have an active plan. " +
                                                      "Choose one from your account at app.mirilio.com to connect."));
        }

        // Every config is created under the same fixed device name.
        await ApiClient.Shared.CreateVpnConfigAsync(nodeId, dashboard.Id, "My Device", token);
        _configs = await ApiClient.Shared.FetchConfigsAsync(token);
        return _configs.FirstOrDefault(c => c.NodeId == nodeId && c.IsActive)
               ?? throw new InvalidOperationException(Loc.T("Could not set up this location. " +
                                                           "Please try again, or pick another location."));
    }

    // ---- location picker ----------------------------------------------------------------

    private void OnChangeLocation(object sender, RoutedEventArgs e)
    {
        LocationPanel.Visibility = Visibility.Visible;
        // Focus lands on the panel so keyboard users can move through it (an icon-only ✕ is
        // easy to miss otherwise).
        LocationPanel.Focus(FocusState.Programmatic);
    }

    private void OnDismissLocations(object sender, RoutedEventArgs e) => CloseLocations();
    private void OnScrimTapped(object sender, TappedRoutedEventArgs e) => CloseLocations();

    /// <summary>Swallow taps on the sheet itself so they don't fall through to the scrim.</summary>
    private void OnPanelTapped(object sender, TappedRoutedEventArgs e) => e.Handled = true;

    private void CloseLocations()
    {
        LocationPanel.Visibility = Visibility.Collapsed;
    }

    private void OnChangeProtocol(object sender, RoutedEventArgs e)
    {
        // Rebuilt on open so availability reflects the latest transports and entitlement.
        RefreshMethodList();
        ProtocolPanel.Visibility = Visibility.Visible;
        ProtocolPanel.Focus(FocusState.Programmatic);
    }

    private void OnDismissProtocols(object sender, RoutedEventArgs e) => CloseProtocols();
    private void OnProtocolScrimTapped(object sender, TappedRoutedEventArgs e) => CloseProtocols();

    private void CloseProtocols()
    {
        ProtocolPanel.Visibility = Visibility.Collapsed;
    }

    private async void OnAutoProtocolClick(object sender, RoutedEventArgs e)
    {
        await ChooseMethodAsync("auto");
    }

    private async void OnProtocolClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not MethodItem method)
            return;

        // A method the server won't route this network through would only fail at connect
        // time, reading as "Connection failed". Refusing it here says
        // why — and leaves an active connection untouched.
        if (!method.Available)
        {
            // The picker closes and the stored method is left unchanged.
            CloseProtocols();
            ShowError(Loc.F("{0} is not available for this location or plan. Try another location, or check your plan on your account page (Profile → Manage account).",
                method.Label));
            return;
        }

        await ChooseMethodAsync(method.Key);
    }

    /// <summary>Apply a method choice — and reconnect if a connection is active or the last attempt failed, so the pick takes effect.</summary>
    private async Task ChooseMethodAsync(string key)
    {
        CloseProtocols();

        _store.SelectedProtocol = key;
        RefreshMethodList();
        UpdateProtocolLabel();

        // With no tunnel and no failed method, the choice is only stored and is used on the next
        // connect.
        if (_vpn.HasTunnel || _vpn.Status == VpnStatus.MethodUnavailable)
            await ConnectAsync(_store.RecentNodeId);
    }

    // ---- node picker --------------------------------------------------------------------

    private async void OnSmartLocationClick(object sender, RoutedEventArgs e)
    {
        CloseLocations();
        _store.RecentNodeId = null;
        UpdateLocationLabels();
        // Switching to Auto also resets the method, as a direct node pick does.
        ResetMethodToAuto();
        await ConnectAsync(null);
    }

    private async void OnNodeClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not NodeItem node)
            return;

        // Offline rows stay clickable (only dimmed), so they are refused here.
        if (!node.IsOnline)
        {
            ShowError(Loc.T("That location is offline right now."));
            return;
        }

        CloseLocations();
        _store.RecentNodeId = node.Id;
        UpdateLocationLabels();
        ResetMethodToAuto();
        await ConnectAsync(node.Id);
    }

    /// <summary>
    /// Switching servers starts the method question over: a stored pick is about a route its
    /// stored config was built for, and riding it unchanged is how a server that cannot route
    /// that method still gets chosen. No-op when the method is already Auto.
    /// </summary>
    private void ResetMethodToAuto()
    {
        if (_store.SelectedProtocol == "auto")
            return;

        _store.SelectedProtocol = "auto";
        RefreshMethodList();
        UpdateProtocolLabel();
    }

    // ---- helpers ------------------------------------------------------------------------

    /// <summary>
    /// The transport's display name, usable before any connection: Auto reads "Auto",
    /// not the bare word "auto" it carries internally.
    /// </summary>
    private static string ProtocolDisplayName(string protocol) => Protocols.DisplayName(protocol);

    /// <summary>
    /// The method row's value: the choice, colored by how it's doing; while connected,
    /// Auto also names the transport it landed on below.
    /// </summary>
    private void UpdateProtocolLabel()
    {
        var protocol = _store.SelectedProtocol;
        var (icon, color) = Ui.MethodIcon(protocol);
        _methodRow.Leading.Content = Ui.HomeIcon(icon, color);
        _methodRow.Value.Text = ProtocolDisplayName(protocol);

        bool connected = _vpn.Status == VpnStatus.Connected;
        _methodRow.Value.Foreground = connected ? Ui.Brush("GreenBrush")
                                    : _vpn.Status == VpnStatus.MethodUnavailable ? Ui.Brush("AmberBrush")
                                    : Ui.Brush("TextBrush");
        // Auto names what it landed on, the way MarinVPN names the method
        // below its title; a picked method needs no further praise.
        _methodRow.SetDetail(connected && protocol == "auto" && _vpn.ActiveTransport is { } transport
                             ? Loc.F("via {0}", Loc.Isolate(ProtocolDisplayName(transport))) : null, "MutedBrush");
    }

    private static string FormatCooldown(int seconds) =>
        seconds < 60 ? (seconds == 1 ? Loc.T("1 second") : Loc.F("{0} seconds", seconds))
                     : $"{seconds / 60}:{seconds % 60:00}";

    // ---- free-plan cooldown -------------------------------------------------------------

    private void OnTrialCooldownStarted(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        StartCooldownCountdown();
        // A connection that was up for under a minute may still be live: the lockout takes
        // effect now, and the daemon drops that tunnel when its clock expires.
        ApplyStatus(_vpn.Status);
    });

    private void StartCooldownCountdown()
    {
        if (_store.TrialCooldownRemaining <= 0)
            return;

        if (_cooldownTimer == null)
        {
            // Created once and reused, so the Tick handler is attached only once.
            _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _cooldownTimer.Tick += (_, _) =>
            {
                ApplyCooldown();
                // Stops after the tick that saw zero, which has already run ApplyCooldown to
                // restore the status.
                if (_store.TrialCooldownRemaining <= 0)
                    StopCooldownCountdown();
            };
        }
        _cooldownTimer.Start();
    }

    private void StopCooldownCountdown() => _cooldownTimer?.Stop();

    /// <summary>
    /// While the free plan is paused: the orb is inert and the "Not Protected" status reads as
    /// the pause with a live countdown. When the pause lifts, the status is set back so the page
    /// shows the real state instead of a stale pause message.
    /// </summary>
    private void ApplyCooldown()
    {
        int remaining = _store.TrialCooldownRemaining;
        // A live tunnel or a running reconnect loop keeps the button usable during a pause, so the
        // user can still disconnect or stop the loop.
        bool paused = remaining > 0 && !_vpn.HasTunnel && !_vpn.IsReconnecting;
        PowerButton.IsEnabled = !paused;

        if (paused)
        {
            _showingPause = true;
            StatusLabel.Text = Loc.T("Paused");
            SetStatusDetail(Loc.F("Free plan pause — you can reconnect in {0}", FormatCooldown(remaining)));
        }
        else if (_showingPause && remaining <= 0 && _vpn.Status == VpnStatus.Disconnected && !_vpn.IsReconnecting)
        {
            _showingPause = false;
            StatusLabel.Text = Loc.T("Not Protected");
            SetStatusDetail(null);
        }
    }

    /// <summary>
    /// Registration or entitlement changed: refresh notice/banner + picker lock state.
    /// </summary>
    private void OnSubscriptionChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(async () =>
    {
        if (_store.AccessToken is { } token)
            await UpdateNoticeAsync(token);
        RefreshMethodList();
        UpdateProtocolLabel();
    });

    private static string LoadLabel(int? load)
    {
        // Up to 20 reads quiet, 21 to 60 busy, and above 60 very busy.
        return load switch
        {
            null => Loc.T("Online"),
            <= 20 => Loc.T("Online · Quiet"),
            <= 60 => Loc.T("Online · Busy"),
            _ => Loc.T("Online · Very busy"),
        };
    }

    // ---- service events -----------------------------------------------------------------

    private void OnStatusChanged(object? sender, VpnStatus status) =>
        DispatcherQueue.TryEnqueue(() => ApplyStatus(status));

    private void OnErrorChanged(object? sender, string? message) =>
        DispatcherQueue.TryEnqueue(() =>
        {
            if (message == null)
                HideError();
            // While reconnecting, failed attempts aren't the user's problem — the kill
            // switch keeps traffic blocked and the loop is still trying.
            else if (!_vpn.IsReconnecting)
                ShowError(message);
        });

    private void OnReconnectingChanged(object? sender, bool reconnecting) =>
        DispatcherQueue.TryEnqueue(() => ApplyStatus(_vpn.Status));

    private void OnKillSwitchChanged(object? sender, EventArgs e) =>
        // Status text switches between "reconnecting" wording and kill-switch wording.
        DispatcherQueue.TryEnqueue(() => ApplyStatus(_vpn.Status));

    private void ApplyStatus(VpnStatus status)
    {
        // Re-enabled first because ApplyCooldown at the end may disable it again. Moving this
        // below would undo the pause lock.
        PowerButton.IsEnabled = true;
        ApplySessionRows();

        // Auto-reconnect in progress: not the user's problem. Warm colors,
        // and a hint that a click stops the loop. The kill switch detail tells the truth
        // about why traffic may be blocked.
        if (_vpn.IsReconnecting)
        {
            HideError();
            HideMethodWarning();
            StatusLabel.Text = Loc.T("Reconnecting…");
            StatusLabel.Foreground = Ui.Brush("TextBrush");
            SetStatusDetail(_vpn.KillSwitchHolding
                ? Loc.T("Internet blocked until VPN reconnects — click to stop")
                : Loc.T("Trying to restore your connection — click to stop"));
            SetPowerColour("AmberGradientBrush", "AmberBrush");
            ApplyOrb(PowerOrb.Phase.Working);
            UpdateProtocolLabel();
            return;
        }

        // The method warning survives only in the Method Unavailable state.
        if (status != VpnStatus.MethodUnavailable)
            HideMethodWarning();

        UpdateProtocolLabel();
        RefreshMethodList();
        SetStatusDetail(null);
        StatusLabel.Foreground = Ui.Brush("TextBrush");

        switch (status)
        {
    case VpnStatus.Connected:
        StatusLabel.Text = Loc.T("Protected");
        StatusLabel.Foreground = Ui.Brush("GreenBrush");
        SetPowerColour("GreenGradientBrush", "GreenBrush");
        ApplyOrb(PowerOrb.Phase.Protected);
        HideError();
        break;
    case VpnStatus.Connecting:
        StatusLabel.Text = Loc.T("Connecting…");
        SetPowerColour("AmberGradientBrush", "AmberBrush");
        ApplyOrb(PowerOrb.Phase.Working);
        break;
    case VpnStatus.Disconnecting:
        StatusLabel.Text = Loc.T("Disconnecting…");
        SetPowerColour("AmberGradientBrush", "AmberBrush");
        ApplyOrb(PowerOrb.Phase.Working);
        break;
    case VpnStatus.MethodUnavailable:
        StatusLabel.Text = Loc.T("Method Not Working");
        StatusLabel.Foreground = Ui.Brush("AmberBrush");
        SetPowerColour("AmberGradientBrush", "AmberBrush");
        ApplyOrb(PowerOrb.Phase.Attention, true);
        HideError();
        ShowMethodWarning();
        break;
    default:
        StatusLabel.Text = Loc.T("Not Protected");
        SetPowerColour("GreyGradientBrush", "SubtleBrush");
        ApplyOrb(PowerOrb.Phase.Off);
        break;
        }

        // A free-plan pause overrides the status shown above while it lasts.
        ApplyCooldown();
    }

    private void SetStatusDetail(string? text)
    {
        // Null or empty text collapses the line.
        StatusDetail.Text = text ?? "";
        StatusDetail.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowMethodWarning()
    {
        var tried = _vpn.FailedMethodLabel;
        // Without a label the title falls back to generic wording.
        MethodWarningTitle.Text = string.IsNullOrEmpty(tried)
            ? Loc.T("That method could not connect on this network")
            // The method's own name is foreign text: isolated, so it can't reorder the line.
            : Loc.F("{0} could not connect", Loc.Isolate(tried));
        MethodWarningDetail.Text = Loc.T("Nothing else was tried, because you chose this method yourself. " +
                                         "Try another one to find what works on this network, or switch back to Auto.");
        MethodWarning.Visibility = Visibility.Visible;
    }

    private void HideMethodWarning() => MethodWarning.Visibility = Visibility.Collapsed;

    private void OnWarningTryAnother(object sender, RoutedEventArgs e) => OnChangeProtocol(sender, e);

    private async void OnWarningBackToAuto(object sender, RoutedEventArgs e) =>
        await ChooseMethodAsync("auto");

    /// <summary>
    /// Full-strength button fill (MarinVPN's power-button colouring). The orb rings carry
    /// the same state — driven by PowerOrb from the phase ApplyStatus declares.
    /// </summary>
    private void SetPowerColour(string fillKey, string ringKey)
    {
        PowerButton.Background = Ui.Brush(fillKey);
    }

    private void OnWindowVisibilityChanged(object? sender, WindowVisibilityChangedEventArgs args)
    {
        Backdrop.SetWindowVisible(args.Visible);

        // The orb's animation stops while the window is hidden; it is set up again from the
        // current status as soon as the window shows.
        if (args.Visible)
            ApplyStatus(_vpn.Status);
        else
        {
            _orb.Stop();
            _orbLive = false;
        }
    }

    private void ApplyOrb(PowerOrb.Phase phase, bool failed = false)
    {
        // Working and Attention share the amber accent.
        var accent = phase == PowerOrb.Phase.Off ? Ui.Color("SubtleColor")
                   : phase == PowerOrb.Phase.Protected ? Ui.Color("GreenColor")
                   : Ui.Color("AmberColor");

        Backdrop.SetPhase(phase, accent);

        // The first phase after load or after the window shows snaps into place. Later changes
        // animate from the current phase.
        if (_orbLive)
            _orb.Transition(phase, accent, failed);
        else
            _orb.Settle(phase, accent);
        _orbLive = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorBanner.Visibility = Visibility.Visible;
    }

    private void HideError() => ErrorBanner.Visibility = Visibility.Collapsed;

    private void OnDismissError(object sender, RoutedEventArgs e) => HideError();

    private sealed class NodeItem
    {
        public string Id { get; init; } = "";
        public string Flag { get; init; } = "";
        public string Name { get; init; } = "";
        public string Detail { get; init; } = "";
        public bool IsOnline { get; init; }
        /// <summary>
        /// Offline nodes stay listed but dimmed.
        /// </summary>
        public double Opacity => IsOnline ? 1.0 : 0.45;
    }

    /// <summary>A connection method row in the picker, with its check.</summary>
    private sealed class MethodItem
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string Detail { get; init; } = "";
        public bool Available { get; init; }
        public bool IsSelected { get; init; }
        public double Opacity => Available ? 1.0 : 0.45;
        /// <summary>The check's Segoe glyph: Accept on the current pick, blank elsewhere so the column width holds.</summary>
        public string CheckGlyph => IsSelected ? "\uE73E" : "";
    }
}
