using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace MiriLio.App.Views;

/// <summary>
/// The devices and shared codes this account has. It answers a question
/// about the plan ("why can't my friend connect?") and not about VPN
/// state — it never touches the tunnel.
///
/// The concepts come in pairs, which is what the page is organised around:
/// a <b>slot</b> is a place on the plan, a <b>code</b> is how someone claims
/// it, and a <b>device</b> is the computer that claimed one.
/// </summary>
public sealed class DevicesView : UserControl
{
    private readonly TextBlock _countText;
    private readonly StackPanel _slotsSection;
    private readonly Button _shareButton;
    private readonly TextBlock _shareHint;
    private readonly Button _buyButton;
    private readonly Border _statusBanner;
    private readonly TextBlock _statusText;

    public event EventHandler? BackRequested;

    private readonly SessionStore _store = SessionStore.Shared;
    private readonly StackPanel _devicesList = new StackPanel();
    private readonly StackPanel _slotsList = new StackPanel { Spacing = 8 };
    private readonly ProgressRing _loading = new ProgressRing { IsActive = true, Width = 24, Height = 24 };

    public DevicesView()
    {
        // Ui.Page hands back the outer element and the panel that sections are added to; only root
        // becomes Content, and everything else goes into content.
        var (root, content) = Ui.Page();

        var header = Ui.BackHeader(Loc.T("Devices"), () => BackRequested?.Invoke(this, EventArgs.Empty));
        // The count text is put in column index 2, so the header is given one more Auto-width
        // column for it to sit in.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _countText = Ui.Text("", 13, "MutedBrush");
        Grid.SetColumn(_countText, 2);
        header.Children.Add(_countText);
        content.Children.Add(header);

        _statusText = Ui.Text("", 12.5, "TextBrush", wrap: true);
        // Forced white because the banner's background is always a coloured status brush (green or
        // error), whatever the theme.
        _statusText.Foreground = new SolidColorBrush(Colors.White);
        _statusBanner = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(13, 10, 13, 10),
            Visibility = Visibility.Collapsed,
            Child = _statusText,
        };
        content.Children.Add(_statusBanner);

        content.Children.Add(Ui.Group(Loc.T("Registered devices"), Ui.Card(_devicesList)));
        // This ring stays until LoadAsync reaches the list and clears it. With no token or an
        // unauthorized response it is never replaced.
        _devicesList.Children.Add(new Grid { Padding = new Thickness(16), Children = { _loading } });

        _slotsSection = Ui.Group(Loc.T("Shared codes"), _slotsList);
        _slotsSection.Visibility = Visibility.Collapsed;
        content.Children.Add(_slotsSection);

        var shareStack = new StackPanel { Spacing = 8 };
        _shareButton = new Button
        {
            Style = Ui.Style("SecondaryButtonStyle"),
            Content = Loc.T("Share a device"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false,
        };
        _shareButton.Click += OnShareDevice;
        shareStack.Children.Add(_shareButton);

        _shareHint = Ui.Text("", 12, "SubtleBrush", wrap: true);
        shareStack.Children.Add(_shareHint);

        _buyButton = new Button
        {
            Style = Ui.Style("SecondaryButtonStyle"),
            Content = Loc.T("Buy an extra device"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Visibility = Visibility.Collapsed,
        };
        _buyButton.Click += OnBuyDevice;
        shareStack.Children.Add(_buyButton);

        content.Children.Add(shareStack);

        var redeemRow = new ProfileRow(Ui.GlyphTicket, Ui.Color("RedColor"), Loc.T("Redeem a Device Code"),
            accessory: ProfileRow.Accessory.Chevron,
            subtitle: Loc.T("Add this device to a plan someone is already sharing with you."));
        content.Children.Add(
            Ui.Group(Loc.T("Redeem a Device Code"), Ui.Card(new[] { redeemRow.AsButton(OnRedeem) })));

        Content = root;
        KeyDown += OnKeyDown;
        // Loaded can fire again when the view is put back into the tree, and each time it reloads
        // from the server.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Escape does the same as the header's back button. Handled stops the key from also
        // reaching parent elements.
        if (e.Key == VirtualKey.Escape)
        {
            BackRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    private async Task LoadAsync()
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        // An unauthorized response is swallowed. The page keeps whatever it showed before and adds
        // no failure text.
        try
        {
            var response = await Api.ApiClient.Shared.ListDevicesAsync(token, DeviceIdentity.Fingerprint);
            // Only devices with status "active" are listed and counted. Example: 3 devices of
            // which 1 is revoked, on a plan of 5, gives "2 of 5 used".
            var active = response.Devices.Where(d => d.Status == "active").ToList();

            _countText.Text = Loc.F("{0} of {1} used", active.Count, response.MaxDevices);

            _devicesList.Children.Clear();
            if (active.Count == 0)
            {
                var empty = Ui.Text(Loc.T("No devices registered yet."), 13, "MutedBrush", wrap: true);
                empty.Margin = new Thickness(16, 14, 16, 14);
                _devicesList.Children.Add(empty);
            }
            // With no active devices the loop runs zero times, so only the empty message is shown.
            for (var i = 0; i < active.Count; i++)
            {
                // A divider goes between rows only, never above the first row.
                if (i > 0)
                    _devicesList.Children.Add(Ui.Divider(inset: 16));
                _devicesList.Children.Add(BuildDeviceRow(active[i]));
            }

            _slotsList.Children.Clear();
            // Unused slots are shown too: the whole point of slots is sharing
            // a spare device, and a code has to be visible before anyone has
            // used it.
            foreach (var slot in response.ExtraSlots)
                _slotsList.Children.Add(BuildSlotRow(slot));
            // With no extra slots the whole "Shared codes" group is hidden rather than shown
            // empty.
            _slotsSection.Visibility = response.ExtraSlots.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // Free capacity comes from the server, not from the counts above.
            ApplyCapacity(response.RemainingCapacity);
        }
        catch (Api.ApiException ex) when (ex.IsUnauthorized) { }
        catch
        {
            // A dash replaces the count so no stale numbers stay next to the error.
            _countText.Text = "—";
            _devicesList.Children.Clear();
            var failure = Ui.Text(
                Loc.T("Couldn't load your devices. Check your connection and try again."),
                13, "MutedBrush", wrap: true);
            failure.Margin = new Thickness(16, 14, 16, 14);
            _devicesList.Children.Add(failure);
        }
    }

    private UIElement BuildDeviceRow(Api.DeviceDto device)
    {
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(16, 12, 16, 12),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(Ui.Text(device.Name, 14, "TextBrush", wrap: true));
        var detail = Ui.Text(Describe(device), 12, "MutedBrush", wrap: true);
        // The detail can mix translated text with a left-to-right code, so its reading order
        // follows the flow direction rather than the content.
        detail.TextReadingOrder = TextReadingOrder.UseFlowDirection;
        text.Children.Add(detail);
        grid.Children.Add(text);

        // The current device cannot remove itself: revoking this one would
        // sign the app out.
        if (device.IsCurrent != true)
        {
            // Only IsCurrent == true hides Remove, so a device with IsCurrent unknown (null) can
            // still be removed.
            var remove = new Button
            {
                Style = Ui.Style("LinkButtonStyle"),
                Content = Loc.T("Remove"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            remove.Click += async (_, _) => await RevokeDeviceAsync(device.Id);
            Grid.SetColumn(remove, 1);
            grid.Children.Add(remove);
        }

        return grid;
    }

    private static string Describe(Api.DeviceDto d)
    {
        var parts = new List<string>();
        // IsCurrent is nullable. Only an explicit true counts as this computer.
        if (d.IsCurrent == true)
            parts.Add(Loc.T("This computer"));
        if (!string.IsNullOrWhiteSpace(d.Platform))
            parts.Add(PlatformName(d.Platform!));
        // The code is wrapped by Loc.Ltr so its characters keep left-to-right order inside a
        // right-to-left sentence.
        if (d.ViaSlotCode is not null)
            parts.Add(Loc.F("via {0}", Loc.Ltr(d.ViaSlotCode)));
        // The current device gets no "Last seen", since it is the one in use now.
        if (d.LastSeenDate is { } seen && d.IsCurrent != true)
            parts.Add(Loc.F("Last seen {0}", Loc.ShortDate(seen)));
        // Parts are joined with a middle dot, e.g. "This computer · Windows". If no part applies
        // the detail is an empty string.
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Matched case-insensitively. An unknown platform is shown exactly as received, e.g. "MacOS"
    /// becomes "macOS" but "ChromeOS" stays "ChromeOS".
    /// </summary>
    private static string PlatformName(string platform) => platform.ToLowerInvariant() switch
    {
        "windows" => "Windows",
        "ios" => "iOS",
        "ipados" => "iPadOS",
        "mac" or "macos" => "macOS",
        "android" => "Android",
        "androidtv" or "android_tv" or "tv" => "Android TV",
        "linux" => "Linux",
        _ => platform,
    };

    private UIElement BuildSlotRow(Api.SlotDto slot)
    {
        // The display form is what is shown and copied. The raw slot.Code is what goes to the QR
        // code.
        var display = Api.DeviceCode.Display(slot.Code);

        var grid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };

        var text = new StackPanel { Spacing = 2 };
        var codeText = Ui.Text(display, 17, "TextBrush", bold: true);
        codeText.FontFamily = new FontFamily("Consolas");
        codeText.IsTextSelectionEnabled = true;
        // Forced left-to-right so a right-to-left UI does not reverse the code's characters.
        codeText.FlowDirection = FlowDirection.LeftToRight;
        codeText.HorizontalAlignment = HorizontalAlignment.Left;
        text.Children.Add(codeText);
        // The guarded "bound" arm has to come before the plain one. Any status other than bound or
        // disabled reads as unused.
        text.Children.Add(Ui.Text(slot.CodeStatus switch
        {
            "bound" when slot.DeviceName is not null =>
                Loc.F("Used by {0}", Loc.Isolate(slot.DeviceName)),
            "bound" => Loc.T("In use"),
            "disabled" => Loc.T("Disabled"),
            // Calling this "in use" before anyone has the code would be wrong.
            _ => Loc.T("Not used yet — share it"),
        }, 12, "MutedBrush", wrap: true));
        grid.Children.Add(text);

        // QR before the overflow menu, because "click me" beats "click the
        // dot next to me" when the other customer is in the room.
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var qr = new Button
        {
            Style = Ui.Style("LinkButtonStyle"),
            Content = Ui.Icon("\uED14", 15, Ui.Brush("RedBrush")),
        };
        // The button shows only an icon, so screen readers need this name to announce it.
        AutomationProperties.SetName(qr, Loc.T("Show QR code"));
        ToolTipService.SetToolTip(qr, Loc.T("Show QR code"));
        // The QR dialog takes the raw code and derives both the share link and the display form
        // itself.
        qr.Click += async (_, _) => await ShowQrAsync(slot.Code);
        actions.Children.Add(qr);

        var copy = new Button
        {
            Style = Ui.Style("LinkButtonStyle"),
            Content = Loc.T("Copy"),
            FontSize = 12,
        };
        copy.Click += (_, _) => CopyCode(display);
        actions.Children.Add(copy);

        // Destructive actions live in a flyout rather than as always-visible
        // buttons, so a narrow pane keeps room for the code. The common
        // actions stay visible because they are safe and reversible; these
        // are not.
        var menu = new MenuFlyout();

        // Only an unused code can be thrown away. A live one is still
        // someone's only way on, and a used device is removed instead.
        if (slot.CodeStatus == "unbound")
        {
            var regenerate = new MenuFlyoutItem { Text = Loc.T("Generate new code") };
            regenerate.Click += async (_, _) => await RegenerateAsync(slot.Id);
            menu.Items.Add(regenerate);

            menu.Items.Add(new MenuFlyoutSeparator());

            var delete = new MenuFlyoutItem { Text = Loc.T("Delete code") };
            delete.Click += async (_, _) => await DeleteCodeAsync(slot.Id);
            menu.Items.Add(delete);
        }

        // A bound slot without a DeviceId gets no remove item. A disabled slot gets no items at
        // all.
        if (slot.CodeStatus == "bound" && slot.DeviceId is { } boundDevice)
        {
            var revoke = new MenuFlyoutItem { Text = Loc.T("Remove device") };
            revoke.Click += async (_, _) => await RevokeSlotDeviceAsync(boundDevice);
            menu.Items.Add(revoke);
        }

        // With an empty menu no overflow button is added, so disabled codes show only QR and Copy.
        if (menu.Items.Count > 0)
        {
            var overflow = new Button
            {
                Style = Ui.Style("LinkButtonStyle"),
                Content = Ui.Icon("\uE10C", 12, Ui.Brush("RedBrush")),
                Padding = new Thickness(8, 4, 8, 4),
                Flyout = menu,
            };
            AutomationProperties.SetName(overflow, Loc.T("More actions"));
            actions.Children.Add(overflow);
        }

        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        return new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            Background = Ui.Brush("BgCardBrush"),
            BorderThickness = new Thickness(1),
            BorderBrush = Ui.Brush("BorderBrush2"),
            Child = grid,
        };
    }

    /// <summary>
    /// Zero or negative remaining both count as full: sharing is disabled and buying is offered
    /// instead. Example: remaining 3 gives "3 devices on your plan are free…".
    /// </summary>
    private void ApplyCapacity(int remaining)
    {
        var available = remaining > 0;
        _shareButton.IsEnabled = available;
        _shareHint.Text = available
            ? (remaining == 1
                ? Loc.T("1 device on your plan is free. Sharing gives someone a code to use it.")
                : Loc.F("{0} devices on your plan are free. Sharing gives someone a code to use one.", remaining))
            : Loc.T("Every device on your plan is in use.");
        _buyButton.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Creates a code, copies it and shows it to the person who is about to
    /// send it on. The whole value the member is paying for is that someone
    /// else connects with it, and a code nobody can see or copy is useless —
    /// so this is the first thing the page offers, not something hidden
    /// behind a row's menu.
    /// </summary>
    private async void OnShareDevice(object sender, RoutedEventArgs e)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        // Disabled so a double click cannot create two codes while the request runs. The reload's
        // ApplyCapacity turns it back on.
        _shareButton.IsEnabled = false;
        // Clears the previous action's banner so an old message cannot be read as this one's
        // outcome.
        HideStatus();

        try
        {
            var response = await Api.ApiClient.Shared.GenerateSlotAsync(token);
            var display = Api.DeviceCode.Display(response.Slot.Code);
            Ui.Copy(display);

            ShowInfo(Loc.F(
                "Code {0} copied. Send it to whoever is using the device — they choose \"Use a device code instead\" when signing in.",
                Loc.Ltr(display)));
            // Reloads so the new slot appears and the free count drops. LoadAsync never touches
            // the banner, so the message just shown stays.
            await LoadAsync();
        }
        catch (Api.ApiException ex)
        {
            // The server refused because the plan is full. The reload below brings the count and
            // buttons up to date with that.
            ShowError(ex.Code == "device_limit_reached"
                ? Loc.T("Every device on your plan is in use. Remove one, or buy an extra device.")
                : ex.Message);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("Could not create a code. {0}", ex.Message));
            await LoadAsync();
        }
    }

    /// <summary>
    /// Offers an extra device through the customer portal, naming the price
    /// when it is known. The portal is opened only once the member agrees.
    /// </summary>
    private async void OnBuyDevice(object sender, RoutedEventArgs e)
    {
        // The price is fetched before the dialog opens, so the dialog waits on two requests. A
        // null price only changes the wording.
        var price = await FetchExtraDevicePriceAsync();
        var dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Buy an extra device"),
            Content = price is null
                ? Loc.T("Add another device to your plan from your account. We'll sign you in automatically.")
                : Loc.F("An extra device is {0}. We'll sign you in automatically, and once it's added you can share its code from here.", price),
            PrimaryButtonText = Loc.T("Add a device"),
            CloseButtonText = Loc.T("Not now"),
            DefaultButton = ContentDialogButton.Primary,
        });
        if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            return;

        await OpenPortalAsync("/dashboard/devices");
    }

    /// <summary>
    /// The per-device line item for the member's current plan, or
    /// <c>null</c> when it cannot be had. The offer still goes ahead without
    /// it — the dialog just is not specific about the amount.
    /// </summary>
    private async Task<string?> FetchExtraDevicePriceAsync()
    {
        var token = _store.AccessToken;
        if (token is null)
            return null;
        try
        {
            var status = await Api.ApiClient.Shared.FetchSubscriptionStatusAsync(token);
            var extras = await Api.ApiClient.Shared.FetchPlanExtrasAsync();
            // The extra-device price is looked up by the member's plan id. No matching plan, or no
            // price on it, gives null.
            var cents = extras.FirstOrDefault(x => x.PlanId == status.PlanId)?.PriceExtraDeviceCents;
            // Cents become dollars with invariant formatting, e.g. 499 becomes "$4.99 per month"
            // and 1250 becomes "$12.50 per month".
            return cents is null ? null : Loc.F("{0} per month", (cents.Value / 100.0).ToString("$0.00", CultureInfo.InvariantCulture));
        }
        catch
        {
            // Any failure, network or parsing, only drops the amount from the offer.
            return null;
        }
    }

    // Confirmed deliberately before a destructive operation: a stray tap on a
    // row's overflow menu must never be able to throw away a customer's code
    // or silently sign one of their devices out.
    private async Task<bool> ConfirmAsync(string title, string body, string primary)
    {
        // Close is the default button, so Enter cancels rather than confirms.
        var dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = body,
            PrimaryButtonText = primary,
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Close,
        });

        // Cancel, Escape or any dismissal other than the primary button returns false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private async Task RevokeDeviceAsync(string deviceId)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        if (!await ConfirmAsync(
            Loc.T("Remove this device?"),
            Loc.T("It stops connecting immediately. If it was using a shared code, that code becomes free to use again."),
            Loc.T("Remove")))
            return;

        try
        {
            await Api.ApiClient.Shared.RevokeDeviceAsync(deviceId, token);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("Could not remove the device. {0}", ex.Message));
        }
    }

    private async Task RegenerateAsync(string slotId)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        if (!await ConfirmAsync(
            Loc.T("Generate a new code?"),
            Loc.T("The current code stops working. If you already sent it to someone, you'll need to send them the new one."),
            Loc.T("Generate new code")))
            return;

        try
        {
            // On success LoadAsync runs before the banner is set. It never throws, since it
            // catches every failure itself.
            await Api.ApiClient.Shared.RegenerateSlotCodeAsync(slotId, token);
            await LoadAsync();
            ShowInfo(Loc.T("New code generated. Share it with whoever is using the device."));
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("Could not generate a new code. {0}", ex.Message));
        }
    }

    private async Task DeleteCodeAsync(string slotId)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        if (!await ConfirmAsync(
            Loc.T("Delete this code?"),
            Loc.T("The code stops working and the device it was holding goes back to your plan."),
            Loc.T("Delete")))
            return;

        try
        {
            await Api.ApiClient.Shared.DeleteSlotAsync(slotId, token);
            await LoadAsync();
            ShowInfo(Loc.T("Code deleted. That device is free to use again."));
        }
        catch (Api.ApiException ex)
        {
            // "slot_in_use" means the code got bound after this list was loaded. Its device has to
            // be removed first.
            ShowError(ex.Code == "slot_in_use"
                ? Loc.T("Someone is using this code. Remove their device first, then delete the code.")
                : ex.Message);
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("Could not delete the code. {0}", ex.Message));
        }
    }

    private async Task RevokeSlotDeviceAsync(string deviceId)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        if (!await ConfirmAsync(
            Loc.T("Remove this device?"),
            Loc.T("Whoever is using this code loses access immediately. The code stays yours and can be shared with someone else."),
            Loc.T("Remove device")))
            return;

        try
        {
            await Api.ApiClient.Shared.RevokeDeviceAsync(deviceId, token);
            await LoadAsync();
            ShowInfo(Loc.T("Device removed. The code can be shared with someone else."));
        }
        catch (Exception ex)
        {
            ShowError(Loc.F("Could not remove the device. {0}", ex.Message));
        }
    }

    private void CopyCode(string display)
    {
        // The confirmation is shown only when the copy succeeded.
        if (Ui.Copy(display))
            ShowInfo(Loc.F("Code {0} copied.", Loc.Ltr(display)));
    }

    /// <summary>
    /// The code as a scannable image, for handing it to someone across a room
    /// rather than reciting it at them. A medium error-correction level is
    /// used, and the encoded content is the code's share link.
    /// </summary>
    private async Task ShowQrAsync(string code)
    {
        var stack = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        try
        {
            using var generator = new QRCoder.QRCodeGenerator();
            using var data = generator.CreateQrCode(
                Api.DeviceCode.ShareLink(code),
                QRCoder.QRCodeGenerator.ECCLevel.M);
            var png = new QRCoder.PngByteQRCode(data);

            // 10 pixels per module. The image is then scaled to 240×240 for display.
            var bytes = png.GetGraphic(10);
            var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
            using (var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(bytes.AsBuffer());
                // Writing leaves the stream positioned at its end, so it is rewound before the
                // bitmap reads it.
                stream.Seek(0);
                // This is awaited inside the using block, so the stream is not disposed until the
                // bitmap has read it.
                await bitmap.SetSourceAsync(stream);
            }

            stack.Children.Add(new Border
            {
                // Always white: the quiet zone is white, and on a dark theme
                // a card-coloured border would read as part of the image.
                Background = new SolidColorBrush(Colors.White),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Image
                {
                    Source = bitmap,
                    Width = 240,
                    Height = 240,
                },
            });
        }
        catch
        {
            // A failed drawing still leaves the code text and hint below, so the dialog stays
            // useful.
            stack.Children.Add(Ui.Text(
                Loc.T("Could not draw the QR code."), 13, "MutedBrush", wrap: false));
        }

        var pretty = Api.DeviceCode.Display(code);
        var codeText = Ui.Text(pretty, 20, "TextBrush", bold: true);
        codeText.FontFamily = new FontFamily("Consolas");
        codeText.FontWeight = FontWeights.Bold;
        codeText.IsTextSelectionEnabled = true;
        codeText.FlowDirection = FlowDirection.LeftToRight;
        codeText.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(codeText);

        var hint = Ui.Text(
            Loc.T("Scan this with the other device's camera, or send the code."),
            12, "MutedBrush", wrap: true);
        hint.TextAlignment = TextAlignment.Center;
        hint.MaxWidth = 280;
        stack.Children.Add(hint);

        var dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Share this device code"),
            Content = stack,
            PrimaryButtonText = Loc.T("Copy code"),
            CloseButtonText = Loc.T("Done"),
            DefaultButton = ContentDialogButton.Close,
        });

        // Copy goes through CopyCode, so the banner confirms it only when the clipboard write
        // worked.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
            CopyCode(pretty);
    }

    private async void OnRedeem(object sender, RoutedEventArgs e)
    {
        var token = _store.AccessToken;
        if (token is null)
            return;

        // A code shared by another member. Redeeming it puts THIS device on
        // that member's plan. It cannot extend or buy a plan, so a refused
        // redemption is explained rather than blamed on payment.
        var box = new TextBox
        {
            PlaceholderText = Loc.T("Device code"),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 20,
            FontFamily = new FontFamily("Consolas"),
            FlowDirection = FlowDirection.LeftToRight,
        };
        var error = Ui.Text("", 12, "ErrorBrush", wrap: true);
        error.Visibility = Visibility.Collapsed;

        var panel = new StackPanel { Spacing = 10, Width = 360 };
        panel.Children.Add(Ui.Text(
            Loc.T("Add this device to a plan someone is already sharing with you."), 14, "TextBrush", wrap: true));
        panel.Children.Add(Ui.Text(Loc.T(
            "A family member or friend who already pays for MiriLio can share a device code from their account. Entering it here uses one of the device slots on THEIR plan, so everyone in the household can connect from their own phone, computer or TV.\n\nNothing is purchased on this screen, and this does not start or extend a subscription."),
            12, "MutedBrush", wrap: true));
        panel.Children.Add(Ui.Text(
            Loc.T("Enter the device code (ZD…) that was shared with you."),
            12, "MutedBrush", wrap: true));
        panel.Children.Add(box);
        panel.Children.Add(error);

        var dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Loc.T("Redeem a Device Code"),
            Content = panel,
            PrimaryButtonText = Loc.T("Redeem"),
            CloseButtonText = Loc.T("Cancel"),
            DefaultButton = ContentDialogButton.Primary,
        });

        var redeemed = false;
        // The handler is async, so the deferral keeps the dialog waiting for the request. Setting
        // Cancel keeps it open to show the error.
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                // A null Text becomes an empty string before normalising. Anything under 6
                // characters is rejected here without a request.
                var code = Api.DeviceCode.Normalize(box.Text ?? "");

                string? problem = null;
                if (code.Length < 6)
                    problem = Loc.T("Enter the device code (ZD…) that was shared with you.");
                else
                    try
                    {
                        await Api.ApiClient.Shared.RedeemCodeAsync(code, token);
                        // Read only after ShowAsync returns, which happens on success or when the
                        // member cancels.
                        redeemed = true;
                    }
                    catch (Api.ApiException ex)
                    {
                        // Known server codes get a specific message. Any other code falls back to
                        // the server's own message.
                        problem = ex.Code switch
                        {
                            "code_in_use" => Loc.T("That code is already in use on another device. Ask whoever shared it to free it up."),
                            "invalid_code" => Loc.T("That code wasn't recognised. Check it and try again."),
                            "device_bound_elsewhere" => Loc.T("This computer is already registered to a different account."),
                            "subscription_expired" => Loc.T("The subscription behind this code has expired."),
                            _ => ex.Message,
                        };
                    }
                    catch (Exception ex)
                    {
                        problem = Loc.F("Could not reach the server. {0}", ex.Message);
                    }

                if (problem is not null)
                {
                    error.Text = problem;
                    error.Visibility = Visibility.Visible;
                    args.Cancel = true;
                }
            }
            finally
            {
                // Completed in finally so the dialog can never be left waiting, whatever threw.
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();

        if (redeemed)
        {
            // This device is now registered against an account that owns
            // it, so the record of its existence has to be recreated
            // against THAT account - otherwise every future session would
            // fail registration against the one it was created under.
            _store.InvalidateDeviceRegistration();
            // Invalidate must come before Ensure, or Ensure could treat the old registration as
            // still current.
            await _store.EnsureDeviceRegisteredAsync();

            // Plan limits belong to the subscription, not the device, so the
            // extra capacity has to be picked up too: without this the app
            // keeps showing the old plan until it is restarted.
            await _store.RefreshSubscriptionAsync();

            ShowInfo(Loc.T("Code redeemed!"));
            // Reloads last, once registration and plan are refreshed, so the counts reflect the
            // new plan.
            await LoadAsync();
        }
    }

    /// <summary>
    /// Opens a page of the customer portal. Where a single-use token can be
    /// had it is handed over — the portal establishes its own short session
    /// from it — and otherwise the portal opens on its sign-in screen.
    /// </summary>
    private async Task OpenPortalAsync(string path)
    {
        // path must start with "/", as it is appended straight after the host.
        var url = "https://app.vpnportal.example" + path;
        var token = _store.AccessToken;
        if (token is not null)
        {
            try
            {
                var sso = await Api.ApiClient.Shared.CreateSsoTokenAsync(token);
                if (!string.IsNullOrWhiteSpace(sso.SsoToken))
                {
                    // The fragment never reaches the server. The portal swaps
                    // the token for a session cookie on its own domain and
                    // removes it from the address bar - a plain query string
                    // would otherwise reach its request logs.
                    url = $"https://app.vpnportal.example/auth/sso#t={Uri.EscapeDataString(sso.SsoToken)}&next={Uri.EscapeDataString(path)}&lang={Loc.Language}";
                }
            }
            catch
            {
                // Sign-in is offered, not required: a screen is better than
                // an error when the handoff alone fails.
            }
        }
        // Without a usable token the plain URL opens the portal on its sign-in screen.
        await Launcher.LaunchUriAsync(new Uri(url));
    }

    private void ShowInfo(string message) => ShowStatus(message, "GreenBrush");
    private void ShowError(string message) => ShowStatus(message, "ErrorBrush");

    /// <summary>
    /// The banner stays until the next message replaces it or sharing hides it. Only the colour
    /// tells info from error.
    /// </summary>
    private void ShowStatus(string message, string brush)
    {
        _statusText.Text = message;
        _statusBanner.Background = Ui.Brush(brush);
        _statusBanner.Visibility = Visibility.Visible;
    }

    private void HideStatus() => _statusBanner.Visibility = Visibility.Collapsed;
}
