/*
 * Runs a two-step onboarding flow: a language step, shown only while SessionStore reports
 * onboarding incomplete, then an email-verification step. Verification is detected three ways: a
 * 4-second timer that refreshes status, the store's SessionChanged event, and the manual check
 * button. Each of them ends in DismissIfVerified, which raises Completed once NeedsOnboardingGate
 * is false. Polling and the event subscription are torn down on Unloaded, and sign-out stops them
 * before logging out.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// Shown to a signed-in account that still needs onboarding: pick a language once,
/// then verify the email. A sign-out link is offered while verifying. Polls
/// verification every 4 s and dismisses the moment the onboarding gate is no
/// longer needed.
public sealed partial class OnboardingView : UserControl
{
    public event EventHandler? Completed;
    public event EventHandler? SignedOut;

    private readonly DispatcherTimer _poll;

    public OnboardingView()
    {
        this.InitializeComponent();
        LocUi.Apply(this);
        EmailText.Text = SessionStore.Shared.Email ?? string.Empty;
        // The starting step depends only on OnboardingComplete, so an account that already picked
        // a language goes straight to verification.
        var showLanguageStep = !SessionStore.Shared.OnboardingComplete;
        LanguageStep.Visibility = showLanguageStep ? Visibility.Visible : Visibility.Collapsed;
        VerifyStep.Visibility = showLanguageStep ? Visibility.Collapsed : Visibility.Visible;
        if (showLanguageStep)
        {
            // Apply the language pick directly.
            LanguageListHost.Content = LanguagePicker.BuildList(LanguagePicker.Apply);
        }

        _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // Each tick awaits a server refresh before rechecking the gate.
        _poll.Tick += async (_, _) =>
        {
            await SessionStore.Shared.RefreshVerificationAsync();
            DismissIfVerified();
        };
        SessionStore.Shared.SessionChanged += OnSessionChanged;
        Loaded += (_, _) => _poll.Start();
        Unloaded += (_, _) =>
        {
            _poll.Stop();
            // Detaching here stops the shared store from calling back into a view that has left
            // the tree.
            SessionStore.Shared.SessionChanged -= OnSessionChanged;
        };
    }

    /// <summary>
    /// The check is routed through this control's DispatcherQueue so that stopping the timer and
    /// raising Completed happen on its UI thread.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(DismissIfVerified);

    private void DismissIfVerified()
    {
        if (!SessionStore.Shared.NeedsOnboardingGate)
        {
            // Stopping the timer first prevents any later tick from re-raising Completed.
            _poll.Stop();
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnLanguageContinue(object sender, RoutedEventArgs e)
    {
        // The language is marked done before checking the gate, so an account whose email is
        // already verified is dismissed instead of being shown the verify step.
        SessionStore.Shared.OnboardingComplete = true;
        if (!SessionStore.Shared.NeedsOnboardingGate)
        {
            DismissIfVerified();
            return;
        }
        LanguageStep.Visibility = Visibility.Collapsed;
        VerifyStep.Visibility = Visibility.Visible;
    }

    private async void OnIveVerified(object sender, RoutedEventArgs e)
    {
        // The button is disabled during the refresh and re-enabled only when the check fails; on
        // success the view is dismissed instead.
        VerifiedButton.IsEnabled = false;
        VerifiedText.Text = Loc.T("Checking…");
        await SessionStore.Shared.RefreshVerificationAsync();
        if (!SessionStore.Shared.NeedsOnboardingGate)
        {
            DismissIfVerified();
            return;
        }

        VerifiedButton.IsEnabled = true;
        VerifiedText.Text = Loc.T("I've verified — check now");
        ShowStatus(Loc.T("Not verified yet. Click the link in your email, then try again."), isError: true);
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        var email = SessionStore.Shared.Email;
        // Without a stored email there is nothing to resend, so the click is ignored.
        if (string.IsNullOrEmpty(email)) return;

        ResendButton.IsEnabled = false;
        try
        {
            await ApiClient.Shared.ResendVerificationAsync(email);
            ShowStatus(Loc.T("Verification email sent."), isError: false);
        }
        catch
        {
            // Any failure from the API shows the same generic message, and the button is
            // re-enabled after either outcome.
            ShowStatus(Loc.T("Could not send the email. Please try again."), isError: true);
        }
        ResendButton.IsEnabled = true;
    }

    private void OnSignOut(object sender, RoutedEventArgs e)
    {
        _poll.Stop();
        NotificationStream.Shared.Stop();
        SessionStore.Shared.Logout();
        SignedOut?.Invoke(this, EventArgs.Empty);
    }

    private void ShowStatus(string message, bool isError)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(isError ? Microsoft.UI.Colors.Firebrick : Microsoft.UI.Colors.SeaGreen);
        StatusText.Visibility = Visibility.Visible;
    }
}
