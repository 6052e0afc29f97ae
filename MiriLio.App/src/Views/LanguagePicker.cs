using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using MiriLio.App.Api;

namespace MiriLio.App.Views;

/// <summary>Language chooser: the list of available languages, shown in a dialog.</summary>
internal static class LanguagePicker
{
    /// <summary>Shows the language list in a dialog and applies the language that is picked.</summary>
    public static async Task ShowAsync(XamlRoot root)
    {
        // Declared before the list is built so the pick callback can close this dialog. It is
        // assigned below before the dialog is shown, so it is set by the time any row is clicked.
        ContentDialog? dialog = null;
        var body = new StackPanel { Spacing = 6, MinWidth = 300 };
        body.Children.Add(BuildList(code =>
        {
            // The list's check and border are fixed when it is built and don't follow a new pick,
            // so the dialog closes rather than staying open showing the old choice.
            dialog?.Hide();
            Apply(code);
        }));

        dialog = LocUi.Dialog(new ContentDialog
        {
            XamlRoot = root,
            Title = Loc.T("Language"),
            Content = body,
            CloseButtonText = Loc.T("Done"),
            DefaultButton = ContentDialogButton.Close,
        });
        await dialog.ShowAsync();
    }

    /// <summary>The language list — use this when the caller presents its own surface.</summary>
    /// <param name="picked">Receives the chosen language code.</param>
    public static StackPanel BuildList(Action<string> picked)
    {
        var list = new StackPanel { Spacing = 6 };

        foreach (var choice in Loc.Choices)
        {
            var (code, menu, label) = choice;
            // Computed once per build. A later language change does not update this row until the
            // list is built again.
            var selected = code == Loc.Language;

            var row = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 9, 12, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var pair = new StackPanel { Spacing = 2 };
            pair.Children.Add(Ui.Text(menu, 14, "TextBrush"));
            pair.Children.Add(Ui.Text(label, 12, "MutedBrush"));
            row.Children.Add(pair);

            var check = Ui.Icon("\uE73E", 14, Ui.Brush("RedBrush"));
            check.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
            Grid.SetColumn(check, 1);
            row.Children.Add(check);

            var card = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = Ui.Brush(selected ? "RedBrush" : "BorderBrush2"),
                Background = Ui.Brush("BgCardBrush"),
            };
            var tap = Ui.RowButton(row, (_, _) => picked(code), menu + ", " + label);
            card.Child = tap;
            AutomationProperties.SetName(tap, menu + ", " + label);
            list.Children.Add(card);
        }
        return list;
    }

    /// <summary>Applies the language locally and saves it on the signed-in account.</summary>
    public static void Apply(string code)
    {
        Loc.SetLanguage(code);
        var token = SessionStore.Shared.AccessToken;
        // Not awaited: the choice applies at once and the save runs on its own. SaveOnAccountAsync
        // swallows every failure, so nothing escapes from it. When signed out, the choice is kept
        // locally only.
        if (token != null) SaveOnAccountAsync(code, token);
    }

    private static async Task SaveOnAccountAsync(string code, string token)
    {
        try { await ApiClient.Shared.SetPreferredLanguageAsync(code, token); }
        catch { /* local choice stands even when the account can't be reached */ }
    }
}
