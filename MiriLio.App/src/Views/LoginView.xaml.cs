/*
 * Drives sign-in through six panels chosen by one mode field, checking input locally before
 * calling the shared API client; on success it saves the returned session and raises SignedIn.
 * SetMode is the single place that shows a panel, styles the two tabs and clears the status
 * banner. Each of the five submit handlers follows the same sequence: validate, call SetBusy(true)
 * and hide status, await the call, then re-enable buttons in finally. Enter in any field is routed
 * by the current mode. Bootstrap mode applies a pasted code to the resolver offline and, if it
 * yields addresses, returns to sign-in.
 */
using System;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>
/// Sign in / register / forgot password / reset password / device code — and a way to paste
/// a bootstrap code that points the app at working server addresses.
/// </summary>
public sealed partial class LoginView : UserControl
{
    /// <summary>
    /// Raised only after SessionStore.Shared.Save returns, so subscribers can rely on a session
    /// having been stored.
    /// </summary>
    public event EventHandler? SignedIn;

    private enum Mode { SignIn, Register, ForgotPassword, ResetCode, DeviceCode, Bootstrap }
    /// <summary>
    /// Read by OnFieldKeyDown to pick the handler for Enter; it changes only through SetMode.
    /// </summary>
    private Mode _mode = Mode.SignIn;

    public LoginView()
    {
        InitializeComponent();
        LocUi.Apply(this);
        // Shows a dash when DeviceIdentity.AppVersion is null.
        VersionText.Text = Loc.F("MiriLio v{0}", DeviceIdentity.AppVersion ?? "—");
        LanguageButtonText.Text = Loc.NativeName(Loc.Language);
        // Applies visibility and tab styling for the starting mode, since the markup's initial
        // state is not relied on.
        SetMode(Mode.SignIn);
    }

    /// <summary>
    /// The cast fails at runtime if the resource under this key is not a Brush.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Because this ends by hiding the status banner, a caller that wants a message after a mode
    /// change must call ShowError or ShowInfo after it, as OnSendReset and OnResetPassword do.
    /// </summary>
    private void SetMode(Mode mode)
    {
        _mode = mode;
        SignInPanel.Visibility = mode == Mode.SignIn ? Visibility.Visible : Visibility.Collapsed;
        RegisterPanel.Visibility = mode == Mode.Register ? Visibility.Visible : Visibility.Collapsed;
        ForgotPanel.Visibility = mode == Mode.ForgotPassword ? Visibility.Visible : Visibility.Collapsed;
        ResetPanel.Visibility = mode == Mode.ResetCode ? Visibility.Visible : Visibility.Collapsed;
        CodePanel.Visibility = mode == Mode.DeviceCode ? Visibility.Visible : Visibility.Collapsed;
        BootstrapPanel.Visibility = mode == Mode.Bootstrap ? Visibility.Visible : Visibility.Collapsed;
        // The tab strip appears only in the two tabbed modes; the other panels offer their own way
        // back to sign-in.
        TabSwitcher.Visibility = mode is Mode.SignIn or Mode.Register ? Visibility.Visible : Visibility.Collapsed;

        var transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var white = new SolidColorBrush(Microsoft.UI.Colors.White);
        SignInTab.Background = mode == Mode.SignIn ? Res("RedBrush") : transparent;
        SignInTab.Foreground = mode == Mode.SignIn ? white : Res("MutedBrush");
        SignInTab.FontWeight = mode == Mode.SignIn ? FontWeights.SemiBold : FontWeights.Normal;
        RegisterTab.Background = mode == Mode.Register ? Res("RedBrush") : transparent;
        RegisterTab.Foreground = mode == Mode.Register ? white : Res("MutedBrush");
        RegisterTab.FontWeight = mode == Mode.Register ? FontWeights.SemiBold : FontWeights.Normal;

        HideStatus();
    }

    private void OnSignInTab(object s, RoutedEventArgs e) => SetMode(Mode.SignIn);
    private void OnRegisterTab(object s, RoutedEventArgs e) => SetMode(Mode.Register);
    private void OnBackToSignIn(object s, RoutedEventArgs e) => SetMode(Mode.SignIn);
    private void OnForgotPassword(object s, RoutedEventArgs e) => SetMode(Mode.ForgotPassword);
    private void OnUseCode(object s, RoutedEventArgs e) => SetMode(Mode.DeviceCode);
    private void OnUseBootstrap(object s, RoutedEventArgs e) => SetMode(Mode.Bootstrap);

    private async void OnLanguage(object s, RoutedEventArgs e) => await LanguagePicker.ShowAsync(XamlRoot);

    /// <summary>
    /// Runs synchronously with no busy state; a null and an empty address list both count as an
    /// invalid code.
    /// </summary>
    private void OnApplyBootstrap(object s, RoutedEventArgs e)
    {
        HideStatus();
        var code = BootstrapBox.Text?.Trim() ?? "";
        if (code.Length == 0) { ShowError(Loc.T("Paste the setup code first.")); return; }
        var endpoints = ApiClient.Shared.Resolver.ApplyOfflineBootstrap(code);
        if (endpoints is null || endpoints.Count == 0)
        {
            ShowError(Loc.T("That code isn't valid. Check it was copied in full, then try again."));
            return;
        }
        ShowInfo(Loc.F("Updated — {0} server addresses applied. Try signing in now.", endpoints.Count));
        BootstrapBox.Text = "";
        SetMode(Mode.SignIn);
    }

    /// <summary>
    /// Marks Enter handled in every mode, but Bootstrap has no case, so Enter does nothing there.
    /// </summary>
    private void OnFieldKeyDown(object s, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        e.Handled = true;
        switch (_mode)
        {
            case Mode.SignIn: OnSignIn(s, e); break;
            case Mode.Register: OnRegister(s, e); break;
            case Mode.ForgotPassword: OnSendReset(s, e); break;
            case Mode.ResetCode: OnResetPassword(s, e); break;
            case Mode.DeviceCode: OnCodeLogin(s, e); break;
        }
    }

    /// <summary>
    /// One flag toggles all six buttons, including those on hidden panels, so no second request can
    /// start from any mode while one is pending.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Busy.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.IsEnabled = RegisterButton.IsEnabled = ForgotButton.IsEnabled =
            ResetButton.IsEnabled = CodeButton.IsEnabled = BootstrapButton.IsEnabled = !busy;
    }

    private void ShowError(string message) => ShowStatus(message, Res("ErrorBrush"));
    private void ShowInfo(string message) => ShowStatus(message, Res("GreenBrush"));

    private void ShowStatus(string message, Brush background)
    {
        StatusText.Text = message;
        StatusBanner.Background = background;
        StatusBanner.Visibility = Visibility.Visible;
    }

    private void HideStatus() => StatusBanner.Visibility = Visibility.Collapsed;

    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        // The email is trimmed but the password is used exactly as typed.
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError(Loc.T("Enter your email and password.")); return;
        }
        SetBusy(true); HideStatus();
        try
        {
            var result = await ApiClient.Shared.LoginAsync(email, password);
            SessionStore.Shared.Save(result);
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex) { ShowError(ex.Message); }
        catch (Exception ex) { ShowError(Loc.F("Could not reach the server. {0}", ex.Message)); }
        finally { SetBusy(false); }
    }

    private async void OnCodeLogin(object sender, RoutedEventArgs e)
    {
        // Strip spaces and dashes before sending.
        var code = new string(CodeBox.Text.Trim().ToUpperInvariant().Where(c => c != ' ' && c != '-').ToArray());
        if (string.IsNullOrEmpty(code))
        {
            ShowError(Loc.T("Enter the device code you were given.")); return;
        }
        // Example: " zd12-3456 7890 " becomes "ZD1234567890", which starts with ZD and has 12
        // characters, so it passes; uppercasing first makes a lowercase prefix acceptable.
        if (!code.StartsWith("ZD", StringComparison.Ordinal) || code.Length != 12)
        {
            ShowError(Loc.T("That doesn't look like a device code. It starts with ZD and has 12 characters."));
            return;
        }
        SetBusy(true); HideStatus();
        try
        {
            var result = await ApiClient.Shared.CodeLoginAsync(code);
            SessionStore.Shared.Save(result);
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex) when (ex.Code == "code_in_use")
        { ShowError(Loc.T("That code is already in use on another device. Ask whoever shared it to free it up.")); }
        catch (ApiException ex) when (ex.Code == "device_bound_elsewhere")
        { ShowError(Loc.T("This computer is already registered to a different account.")); }
        catch (ApiException ex) when (ex.Code == "subscription_expired")
        { ShowError(Loc.T("The subscription behind this code has expired.")); }
        catch (ApiException ex) when (ex.Code == "too_many_attempts")
        { ShowError(Loc.T("Too many attempts. Wait a few minutes and try again.")); }
        catch (ApiException ex) when (ex.Code == "invalid_code")
        { ShowError(Loc.T("That code wasn't recognised. Check it and try again.")); }
        catch (ApiException ex) { ShowError(ex.Message); }
        catch (Exception ex) { ShowError(Loc.F("Could not reach the server. {0}", ex.Message)); }
        finally { SetBusy(false); }
    }

    private async void OnRegister(object sender, RoutedEventArgs e)
    {
        var email = RegEmailBox.Text.Trim();
        var password = RegPasswordBox.Password;
        var confirm = RegConfirmBox.Password;
        var name = RegNameBox.Text.Trim();

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowError(Loc.T("Enter an email and password.")); return;
        }
        // The length counts UTF-16 characters, matching the rule in OnResetPassword.
        if (password.Length < 8) { ShowError(Loc.T("Password must be at least 8 characters.")); return; }
        if (password != confirm) { ShowError(Loc.T("Passwords do not match.")); return; }

        SetBusy(true); HideStatus();
        try
        {
            var result = await ApiClient.Shared.RegisterAsync(email, password,
                string.IsNullOrEmpty(name) ? null : name);
            // Only the registration path marks the session as new.
            SessionStore.Shared.MarkNewRegistration();
            SessionStore.Shared.Save(result);
            SignedIn?.Invoke(this, EventArgs.Empty);
        }
        catch (ApiException ex) { ShowError(ex.Message); }
        catch (Exception ex) { ShowError(Loc.F("Could not reach the server. {0}", ex.Message)); }
        finally { SetBusy(false); }
    }

    private async void OnSendReset(object sender, RoutedEventArgs e)
    {
        var email = ForgotEmailBox.Text.Trim();
        if (string.IsNullOrEmpty(email))
        {
            // Re-entering the mode clears any older banner before the error is shown.
            SetMode(Mode.ForgotPassword);
            ShowError(Loc.T("Enter your email.")); return;
        }
        SetBusy(true); HideStatus();
        try
        {
            await ApiClient.Shared.RequestPasswordResetAsync(email);
            SetMode(Mode.ResetCode);
            // The message is the same whether or not the email exists, since only the request's
            // success is known here.
            ShowInfo(Loc.T("If that email is registered, a reset code is on its way."));
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }

    private async void OnResetPassword(object sender, RoutedEventArgs e)
    {
        // The email comes from the forgot-password field filled in the previous step and is not
        // validated again here.
        var email = ForgotEmailBox.Text.Trim();
        // Only digits are kept, so "123 456" or "12-34-56" both become "123456" and pass the
        // six-digit check.
        var code = new string((ResetCodeBox.Text ?? "").Where(char.IsDigit).ToArray());
        var password = ResetPasswordBox.Password;
        if (code.Length != 6) { ShowError(Loc.T("Check your email for the 6-digit code.")); return; }
        if (password.Length < 8) { ShowError(Loc.T("Password must be at least 8 characters.")); return; }
        if (password != ResetConfirmBox.Password) { ShowError(Loc.T("Passwords do not match.")); return; }

        SetBusy(true); HideStatus();
        try
        {
            await ApiClient.Shared.ResetPasswordAsync(email, code, password);
            // Clears the code and both password fields so a later reset starts empty.
            ResetCodeBox.Text = ""; ResetPasswordBox.Password = ""; ResetConfirmBox.Password = "";
            EmailBox.Text = email;                  // hand back to sign-in with the email prefilled
            SetMode(Mode.SignIn);
            ShowInfo(Loc.T("Password reset!") + " " + Loc.T("You can now sign in with your new password."));
        }
        catch (ApiException ex) { ShowError(ex.Message); }
        catch (Exception ex) { ShowError(Loc.F("Could not reach the server. {0}", ex.Message)); }
        finally { SetBusy(false); }
    }
}
