/*
 * Shows a shared connection scanner on a full screen of its own, built entirely in code. The
 * screen has a title row, an idle explainer, a progress card, an error card, a winner card, an
 * empty card, a list of rows that answered and a collapsible list of rows that did not. The
 * constructor builds the control tree once. After that, Render re-reads the scanner's phase,
 * counters and rows, decides which parts are visible, and rebuilds the row lists from scratch.
 * Scanner and tunnel events only schedule a render through a one-shot timer, and the view listens
 * to them only between Loaded and Unloaded. The view never connects or navigates itself: back and
 * connect clicks are raised as events for the parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using MiriLio.App.ConnectionTest;
using Windows.System;

namespace MiriLio.App.Views;

/// The connection scanner, on its own screen.
public sealed class BestConnectionView : UserControl
{
    /// <summary>
    /// Shared instances taken in the constructor. The view keeps no copy of scan results; every
    /// render reads them fresh from _scanner.
    /// </summary>
    readonly BestConnectionScanner _scanner;
    /// <summary>
    /// Only its StatusChanged event is used, to trigger a re-render.
    /// </summary>
    readonly VpnManager _vpn;

    /// <summary>
    /// Built once in the constructor and never replaced. Render only shows, hides, relabels or
    /// refills these controls.
    /// </summary>
    readonly Button _backButton;
    readonly Button _actionButton;
    readonly Border _progressCard;
    readonly ProgressRing _ring;
    readonly TextBlock _statusTitle;
    readonly TextBlock _statusDetail;
    readonly TextBlock _reconnectNote;
    readonly StackPanel _steps;
    readonly BestConnectionCard _intro;
    readonly Border _errorCard;
    readonly TextBlock _errorText;
    /// <summary>
    /// Receives a newly built winner card on each render, or null when there is no winner to show.
    /// </summary>
    readonly ContentControl _bestHost;
    readonly Border _emptyCard;
    readonly TextBlock _resultsHeader;
    readonly Border _resultsCard;
    readonly StackPanel _resultsList;
    readonly Button _unreachableToggle;
    readonly TextBlock _unreachableLabel;
    readonly FontIcon _unreachableChevron;
    readonly Border _unreachableCard;
    readonly StackPanel _unreachableList;

    /// <summary>
    /// Keys of reachable rows the user has expanded. The set outlives each rebuild of the row
    /// controls, so an open row stays open after a re-render. OnAction clears it when a new scan
    /// starts.
    /// </summary>
    readonly HashSet<string> _expanded = new(StringComparer.Ordinal);
    /// <summary>
    /// The user's choice for the unreachable list. It only takes effect while that list is
    /// available; see ApplyUnreachableOpen.
    /// </summary>
    bool _unreachableOpen;

    /// <summary>
    /// Set in the constructor. The null checks are only guards.
    /// </summary>
    Microsoft.UI.Dispatching.DispatcherQueueTimer? _renderTimer;

    /// Back to the server list. The parent decides where "back" goes.
    public event EventHandler? BackRequested;

    /// A result row's Connect was clicked. The parent carries it out.
    public event EventHandler<(string NodeId, string Transport)>? ConnectRequested;

    /// <summary>
    /// Builds the tree top to bottom into one StackPanel inside a ScrollViewer. The order in which
    /// children are added is the order they appear on screen.
    /// </summary>
    public BestConnectionView()
    {
        _scanner = BestConnectionScanner.Shared;
        _vpn = VpnManager.Shared;
        _intro = new BestConnectionCard();
        FlowDirection = BestUi.Flow;

        // Coalesce scan updates into one render.
        _renderTimer = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        // Non-repeating: the first change starts the timer, and changes during the 120 ms wait
        // find it running and add nothing. For example, ten scanner updates within 100 ms produce
        // a single Render.
        _renderTimer.Interval = TimeSpan.FromMilliseconds(120);
        _renderTimer.IsRepeating = false;
        // The timer comes from this thread's DispatcherQueue, so Tick runs on the UI thread and
        // Render may touch controls directly.
        _renderTimer.Tick += (_, _) => Render();

        var content = new StackPanel
        {
            MaxWidth = 860,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(16, 24, 16, 28),
            Spacing = 12,
        };

        // Title: back · heading · scan again / cancel.
        var titleRow = new Grid { ColumnSpacing = 8, Margin = new Thickness(-6, 0, 0, 4) };
        // Three columns: the back button at its natural width, the title taking all remaining
        // width, and the action button at its natural width.
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _backButton = new Button
        {
            Style = BestUi.Style("IconButtonStyle"),
            Width = 34,
            Height = 34,
            Content = BestUi.Icon("\uE72B", 16, "TextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The button shows only an icon, so the name and tooltip give it text for screen readers
        // and pointer users.
        AutomationProperties.SetName(_backButton, Loc.T("best_back"));
        ToolTipService.SetToolTip(_backButton, Loc.T("best_back"));
        // GoBack also cancels a running scan before leaving.
        _backButton.Click += (_, _) => GoBack();
        titleRow.Children.Add(_backButton);

        var title = BestUi.Text(Loc.T("best_screen_title"), 24, "TextBrush", true);
        title.FontWeight = FontWeights.Bold;
        // Marks the title as a level-one heading so screen readers can jump to it.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        Grid.SetColumn(title, 1);
        titleRow.Children.Add(title);

        // Render sets the label and automation name, because they depend on whether a scan is
        // running.
        _actionButton = new Button { Style = BestUi.Style("SecondaryButtonStyle"), VerticalAlignment = VerticalAlignment.Center };
        _actionButton.Click += OnAction;
        Grid.SetColumn(_actionButton, 2);
        titleRow.Children.Add(_actionButton);

        content.Children.Add(titleRow);

        // The explainer: shown while idle. Once something runs it steps aside so
        // the results own the screen.
        _intro.ConnectRequested += (_, target) => ConnectRequested?.Invoke(this, target);
        // The intro card raises its own connect requests. The handler above re-raises them with
        // this view as sender, so the parent handles a single event.
        content.Children.Add(_intro);

        // While running: step chips + a progress ring.
        _ring = new ProgressRing
        {
            Width = 56, Height = 56,
            IsActive = true,
            IsIndeterminate = true,
            Foreground = BestUi.Brush("RedBrush"),
            Background = BestUi.Brush("BorderBrush2"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetAccessibilityView(_ring, AccessibilityView.Raw); // decorative; status says the same

        // Start empty; RenderProgress fills them on every render while a scan runs.
        _statusTitle = BestUi.Text("", 16, "TextBrush", bold: true, wrap: true);
        _statusDetail = BestUi.Text("", 13, "MutedBrush", wrap: true);
        _reconnectNote = BestUi.Text(Loc.T("best_reconnect_note"), 12, "AmberBrush", wrap: true);
        // Hidden until the scanner reports VpnInterrupted; RenderProgress toggles it.
        _reconnectNote.Visibility = Visibility.Collapsed;

        var statusText = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        statusText.Children.Add(_statusTitle);
        statusText.Children.Add(_statusDetail);
        statusText.Children.Add(_reconnectNote);
        AutomationProperties.SetLiveSetting(statusText, AutomationLiveSetting.Polite);

        // Ring in the auto-width column, status texts filling the rest.
        var live = new Grid { ColumnSpacing = 16 };
        live.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        live.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        live.Children.Add(_ring);
        Grid.SetColumn(statusText, 1);
        live.Children.Add(statusText);

        // Step chips, cleared and rebuilt by RenderProgress on each render.
        _steps = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18 };

        var progressStack = new StackPanel { Spacing = 16 };
        progressStack.Children.Add(live);
        progressStack.Children.Add(BestUi.Divider());
        progressStack.Children.Add(_steps);
        // Render shows this card only while IsRunning is true.
        _progressCard = new Border { Style = BestUi.Style("CardStyle"), Child = progressStack };
        content.Children.Add(_progressCard);

        // A failed scan.
        _errorText = BestUi.Text("", 13, "TextBrush", wrap: true);
        var errorRow = new Grid { ColumnSpacing = 10 };
        errorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        errorRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        errorRow.Children.Add(BestUi.Icon("\uE7BA", 16, "RedBrush", mirror: false));
        Grid.SetColumn(_errorText, 1);
        errorRow.Children.Add(_errorText);
        // Stays collapsed until Render sees the Failed phase.
        _errorCard = new Border
        {
            Background = BestUi.Brush("RedLightBrush"),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12, 14, 12),
            Child = errorRow,
            Visibility = Visibility.Collapsed,
        };
        content.Children.Add(_errorCard);

        // The winner.
        _bestHost = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        // The host is not a tab stop, so keyboard focus goes straight to the card's Connect
        // button.
        content.Children.Add(_bestHost);

        // Nothing answered.
        _emptyCard = BuildEmptyCard();
        // Starts collapsed. Its retry button uses the same OnAction handler as the title button.
        content.Children.Add(_emptyCard);

        // Everything else that answered.
        _resultsHeader = BestUi.Text(Loc.T("best_all_results"), 13, "MutedBrush", bold: true);
        _resultsHeader.Margin = new Thickness(4, 6, 4, 0);
        // A level-two heading, so the results list can be reached by heading navigation.
        AutomationProperties.SetHeadingLevel(_resultsHeader, AutomationHeadingLevel.Level2);
        content.Children.Add(_resultsHeader);

        _resultsList = new StackPanel();
        _resultsCard = new Border { Style = BestUi.Style("CardStyle"), Padding = new Thickness(6), Child = _resultsList };
        content.Children.Add(_resultsCard);

        // The rows that did not answer are reported, not discarded, so the list does
        // not quietly shrink. They stay out of the way until asked for.
        _unreachableChevron = BestUi.Icon("\uE76C", 10, "MutedBrush");
        _unreachableLabel = BestUi.Text("", 13, "MutedBrush", bold: true);
        var toggleContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        toggleContent.Children.Add(_unreachableChevron);
        toggleContent.Children.Add(_unreachableLabel);

        // Toggles only the view's flag. ApplyUnreachableOpen is called with its default
        // available=true, which is consistent because Render shows this button only when the list
        // is available.
        _unreachableToggle = BestUi.FlatRowButton();
        _unreachableToggle.Content = toggleContent;
        _unreachableToggle.Click += (_, _) =>
        {
            _unreachableOpen = !_unreachableOpen;
            ApplyUnreachableOpen();
        };
        content.Children.Add(_unreachableToggle);

        _unreachableList = new StackPanel();
        // Starts collapsed; it opens only through the toggle after a finished scan.
        _unreachableCard = new Border
        {
            Style = BestUi.Style("CardStyle"),
            Padding = new Thickness(6),
            Child = _unreachableList,
            Visibility = Visibility.Collapsed,
        };
        content.Children.Add(_unreachableCard);

        // Horizontal scrolling is disabled, so the content is measured to the viewport width and
        // wrapped text wraps instead of overflowing.
        var host = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = content,
        };

        // The background grid sits behind the scroller, so the page brush fills the whole screen
        // even where content stops at its 860 maximum width.
        var wash = new Grid();
        wash.Background = BestUi.Brush("BgBrush");
        wash.Children.Add(host);
        Content = wash;

        // Key events from focused children bubble up to this control; OnKeyDown only handles
        // Escape.
        KeyDown += OnKeyDown;

        // Hear about scans and tunnel changes for as long as this screen is on screen.
        Loaded += (_, _) =>
        {
            // Subscribes and renders at once. A view shown mid-scan, or after a finished scan,
            // draws the current state without waiting for the next event.
            _scanner.Changed += OnChanged;
            _vpn.StatusChanged += OnVpnStatusChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Unsubscribes so the shared singletons stop holding a reference to this view through
            // the handlers. Stopping the timer drops any render still pending.
            _scanner.Changed -= OnChanged;
            _vpn.StatusChanged -= OnVpnStatusChanged;
            _renderTimer?.Stop();
        };
    }

    /// <summary>
    /// Any scanner change only schedules a render; nothing is read here.
    /// </summary>
    void OnChanged(object? sender, EventArgs e) => ScheduleRender();

    /// <summary>
    /// The status value is ignored. A tunnel change re-renders so that each Connect button re-asks
    /// IsCurrentConnection.
    /// </summary>
    void OnVpnStatusChanged(object? sender, Api.VpnStatus status) => ScheduleRender();

    /// <summary>
    /// Posts the check-and-start to this view's dispatcher queue, so the timer is touched only on
    /// the UI thread whatever thread raised the event. A running timer means a render is already
    /// pending. If TryEnqueue returns false, that update is dropped.
    /// </summary>
    void ScheduleRender()
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (_renderTimer is not null && !_renderTimer.IsRunning)
            {
                _renderTimer.Start();
            }
        });
    }

    void OnKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Escape is handled. Other keys pass through unmarked.
        if (e.Key != VirtualKey.Escape)
        {
            return;
        }
        GoBack();
        // Marks the key handled so it does not bubble further once the view has asked to go back.
        e.Handled = true;
    }

    // Leaving mid-scan stops the scanner.
    void GoBack()
    {
        // Only a scan in a working phase is cancelled. A scanner that is finished, or busy in
        // another phase, is left alone, and its results are still there when the view is loaded
        // again.
        if (IsRunning)
        {
            _scanner.Cancel();
        }
        BackRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Busy is not enough on its own. For example, IsBusy true with Phase Done gives running false,
    /// and done is also false because done needs !IsBusy. That combination hides progress, results
    /// and winner, and disables the action button.
    /// </summary>
    bool IsRunning => _scanner.IsBusy && _scanner.Phase is ScanPhase.Preparing or ScanPhase.Checking or ScanPhase.SpeedTesting;

    /// <summary>
    /// Handles three cases, and is shared by the title button and the empty card's retry. If a scan
    /// is running, it cancels and leaves the screen, not just the scan. If the scanner is busy but
    /// not running, it does nothing. Otherwise it starts a new scan.
    /// </summary>
    void OnAction(object sender, RoutedEventArgs e)
    {
        if (IsRunning)
        {
            _scanner.Cancel();
            BackRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        if (_scanner.IsBusy)
        {
            return;
        }
        // A new scan forgets which rows were open and closes the unreachable list. It reuses the
        // scanner's current IncludeSpeed setting.
        _expanded.Clear();
        _unreachableOpen = false;
        _scanner.Start(_scanner.IncludeSpeed);
    }

    // ===== render =====

    void Render()
    {
        // Derives mutually exclusive modes. Running means a working phase. Done means finished and
        // no longer busy. Intro means idle and not busy. A Failed phase, or busy in any other
        // phase, matches none of them.
        var phase = _scanner.Phase;
        bool running = IsRunning;
        bool done = !_scanner.IsBusy && phase == ScanPhase.Done;
        bool intro = !_scanner.IsBusy && phase == ScanPhase.Idle;

        // The explainer appears only when idle. Once any scan has left the Idle phase it stays
        // hidden.
        _intro.Visibility = intro ? Visibility.Visible : Visibility.Collapsed;

        // Cancel while running, Scan again otherwise. The button is enabled unless the scanner is
        // busy outside a working phase. The cast below relies on Content always being a string set
        // on this line.
        _actionButton.Content = Loc.T(running ? "best_cancel" : "best_scan_again");
        _actionButton.IsEnabled = running || !_scanner.IsBusy;
        _actionButton.Visibility = intro ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetName(_actionButton, (string)_actionButton.Content!);

        // RenderProgress is skipped when not running, so the hidden chips and ring are not rebuilt
        // for nothing.
        _progressCard.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        if (running)
        {
            RenderProgress(phase);
        }

        // Shown from the phase alone, whatever IsBusy says. The message key comes from the
        // scanner, with a generic key when ErrorKey is null.
        _errorCard.Visibility = phase == ScanPhase.Failed ? Visibility.Visible : Visibility.Collapsed;
        if (phase == ScanPhase.Failed)
        {
            _errorText.Text = Loc.T(_scanner.ErrorKey ?? "best_failed");
        }

        // The winner, and where to go when nothing answered.
        var best = done ? _scanner.Best : null;
        // On a finished scan the winner card appears if there is a winner, and the empty card
        // otherwise. Both stay hidden while running, failed or idle.
        _bestHost.Content = best is null ? null : BuildBestCard(best);
        _bestHost.Visibility = best is null ? Visibility.Collapsed : Visibility.Visible;
        _emptyCard.Visibility = done && best is null ? Visibility.Visible : Visibility.Collapsed;

        // The rest: everything that answered goes under the winner.
        var rows = _scanner.Rows;
        // Reachable means exactly Ok, and unreachable means any other non-null status. Rows with a
        // null Status are in neither list. Where keeps the scanner's row order in both lists.
        var reachable = rows.Where(r => r.Status == ProbeStatus.Ok).ToList();
        var unreachable = rows.Where(r => r.Status is { } status && status != ProbeStatus.Ok).ToList();

        // Answering rows appear live as a scan progresses and remain afterwards. They become
        // expandable only when done is true.
        bool showReachable = (running || done) && reachable.Count > 0;
        _resultsHeader.Visibility = showReachable ? Visibility.Visible : Visibility.Collapsed;
        _resultsCard.Visibility = showReachable ? Visibility.Visible : Visibility.Collapsed;

        // Rebuilt from scratch each render. Expansion survives through _expanded, which is keyed
        // by row, not by control.
        _resultsList.Children.Clear();
        if (showReachable)
        {
            for (int i = 0; i < reachable.Count; i++)
            {
                // A divider goes before every row except the first, so n rows give 2n−1 children;
                // for example, 3 rows give 5.
                if (i > 0)
                {
                    _resultsList.Children.Add(BestUi.Divider(new Thickness(12, 0, 12, 0)));
                }
                _resultsList.Children.Add(BuildReachableRow(reachable[i], done));
            }
        }

        // Reported, not discarded, so the result list does not quietly shrink. Kept
        // out of the way until asked for.
        bool showUnreachable = done && unreachable.Count > 0;
        // Listed only after the scan is done and only when at least one row failed. The label is
        // still set when hidden, so its count stays current.
        _unreachableToggle.Visibility = showUnreachable ? Visibility.Visible : Visibility.Collapsed;
        _unreachableLabel.Text = Loc.F("best_unreachable", unreachable.Count);
        AutomationProperties.SetName(_unreachableToggle, _unreachableLabel.Text);

        _unreachableList.Children.Clear();
        if (showUnreachable)
        {
            for (int i = 0; i < unreachable.Count; i++)
            {
                if (i > 0)
                {
                    _unreachableList.Children.Add(BestUi.Divider(new Thickness(12, 0, 12, 0)));
                }
                _unreachableList.Children.Add(BuildUnreachableRow(unreachable[i]));
            }
        }
        // Passing the availability keeps the card closed whenever the list is unavailable, while
        // _unreachableOpen keeps the user's choice for when the list returns.
        ApplyUnreachableOpen(showUnreachable);
    }

    void RenderProgress(ScanPhase phase)
    {
        // The step indexes are fixed at 0 for check, 1 for speed and 2 for done, even when the
        // speed step is left out. Only the displayed number follows position. Without speed, the
        // steps shown are (0, check) as 1 and (2, done) as 2. Since current is only ever 0 or 1
        // here, the done step always draws as pending.
        int current = phase == ScanPhase.SpeedTesting ? 1 : 0;

        var steps = new List<(int Index, string Key)>
        {
            (0, "best_step_check"),
        };
        if (_scanner.IncludeSpeed)
        {
            steps.Add((1, "best_step_speed"));
        }
        steps.Add((2, "best_step_done"));

        // Rebuilt on every render, like the result lists.
        _steps.Children.Clear();
        for (int i = 0; i < steps.Count; i++)
        {
            _steps.Children.Add(BuildStep(i + 1, Loc.T(steps[i].Key), steps[i].Index, current));
        }

        if (phase == ScanPhase.SpeedTesting)
        {
            // Determinate while speed is running; the 0.5 counts the current
            // download as half done.
            _ring.IsIndeterminate = false;
            // Maximum is at least 1, so a SpeedTotal of 0 never gives an empty range. For example,
            // SpeedIndex 3 of 5 gives value 2.5 out of 5, half way; SpeedIndex 0 clamps to 0.
            _ring.Maximum = Math.Max(1, _scanner.SpeedTotal);
            _ring.Value = Math.Max(0, _scanner.SpeedIndex - 0.5);
            var speedRow = _scanner.SpeedRow;
            // Until the scanner exposes a SpeedRow, the generic step label is shown. After that,
            // the label includes index, total, the row's short name and its method.
            _statusTitle.Text = speedRow is null
                ? Loc.T("best_step_speed")
                : Loc.F("best_speed_progress", _scanner.SpeedIndex, _scanner.SpeedTotal, speedRow.ShortName, BestUi.Method(speedRow.Transport));
            _statusDetail.Visibility = Visibility.Collapsed;
        }
        else if (phase == ScanPhase.Checking && _scanner.Total > 0)
        {
            // Reached only once Total is known. For example, Done 12 of Total 40 fills the ring to
            // 30% and the detail shows both counts. A Total of 0 falls to the indeterminate branch
            // instead of setting Maximum to 0.
            _ring.IsIndeterminate = false;
            _ring.Maximum = _scanner.Total;
            _ring.Value = _scanner.Done;
            _statusTitle.Text = Loc.T("best_step_check");
            _statusDetail.Text = Loc.F("best_progress", _scanner.Done, _scanner.Total);
            _statusDetail.Visibility = Visibility.Visible;
        }
        else
        {
            // Preparing, or Checking before a total is known: the ring spins with no value and no
            // detail line.
            _ring.IsIndeterminate = true;
            _statusTitle.Text = Loc.T("best_step_check");
            _statusDetail.Visibility = Visibility.Collapsed;
        }

        // Follows the scanner's VpnInterrupted flag on every render, so the note can appear or
        // disappear mid-scan.
        _reconnectNote.Visibility = _scanner.VpnInterrupted ? Visibility.Visible : Visibility.Collapsed;
    }

    // One step: a disc with a check or its number, and the label.
    static FrameworkElement BuildStep(int number, string label, int index, int current)
    {
        // Compares the fixed index with current. Lower means complete: green with a check. Equal
        // means active: red fill with a white number. Higher means pending: an outlined subtle
        // number. For example, during speed testing (current 1), check is complete, speed is
        // active and done is pending.
        bool complete = index < current;
        bool active = index == current;
        string brushKey = complete ? "GreenBrush" : (active ? "RedBrush" : "SubtleBrush");

        var disc = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            Background = active || complete ? BestUi.Brush(brushKey) : null,
            BorderBrush = BestUi.Brush(brushKey),
            BorderThickness = new Thickness(active || complete ? 0 : 1.2),
            Child = complete
                ? new FontIcon { Glyph = "\uE73E", FontSize = 10, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                : new TextBlock
                {
                    Text = number.ToString(Loc.Culture),
                    FontSize = 11,
                    FontWeight = BestUi.SemiBold,
                    Foreground = active ? new SolidColorBrush(Colors.White) : BestUi.Brush(brushKey),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
        };

        // Only the active label is bold. Completed labels are muted and pending labels subtle.
        var text = BestUi.Text(label, 12.5, active ? "TextBrush" : (complete ? "MutedBrush" : "SubtleBrush"), bold: active);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        row.Children.Add(disc);
        row.Children.Add(text);
        // The automation name is the label alone; the complete or active state is shown only
        // visually.
        AutomationProperties.SetName(row, label);
        return row;
    }

    // ===== the winning card =====

    FrameworkElement BuildBestCard(ScanRow best)
    {
        // Built fresh for each render from the winner row, in this order: badge header, server,
        // metrics, then a full-width Connect button.
        var stack = new StackPanel { Spacing = 14 };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The badge text is upper-cased through Loc.Upper and given wider letter spacing.
        var badge = BestUi.Text(Loc.Upper(Loc.T("best_for_you")), 11.5, "GreenBrush", bold: true);
        badge.CharacterSpacing = 60;
        header.Children.Add(badge);

        // The quality pill appears only when a TCP ping exists. Its colours and its label both
        // come from the same ping value.
        if (best.TcpMs is { } bestPing)
        {
            // The ping quality band.
            var (foreground, background) = BestUi.QualityBrushes(bestPing);
            var quality = new Border
            {
                Background = background,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = Loc.T(ScanRanking.QualityKey(bestPing)),
                    FontSize = 12,
                    FontWeight = BestUi.SemiBold,
                    Foreground = foreground,
                },
            };
            Grid.SetColumn(quality, 1);
            header.Children.Add(quality);
        }
        stack.Children.Add(header);

        var serverRow = new Grid { ColumnSpacing = 12 };
        serverRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        serverRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var flag = BestUi.Text(BestUi.Flag(best.CountryCode), 28);
        flag.VerticalAlignment = VerticalAlignment.Top;
        AutomationProperties.SetAccessibilityView(flag, AccessibilityView.Raw); // the node name carries the meaning
        serverRow.Children.Add(flag);

        var info = new StackPanel { Spacing = 6 };
        info.Children.Add(BestUi.Text(best.NodeName, 18, "TextBrush", bold: true, wrap: true));
        info.Children.Add(BestUi.MethodChip(best.Transport));
        Grid.SetColumn(info, 1);
        serverRow.Children.Add(info);

        stack.Children.Add(serverRow);

        // Ping and TLS always; download and upload only when speed ran.
        var metrics = new List<(string Label, string Value)>();
        // A missing ping or TLS value shows a dash, so these two columns always exist.
        metrics.Add((Loc.T("best_ping"), best.TcpMs is { } ping ? BestUi.Ms(ping) : "—"));
        metrics.Add((Loc.T("best_tls"), best.TlsMs is { } tls ? BestUi.Ms(tls) : "—"));
        // Download and upload columns are added only when speed testing was enabled and this row
        // has a speed state other than None. A Failed or Testing winner still gets both columns,
        // shown as dashes.
        if (_scanner.IncludeSpeed && best.Speed != SpeedState.None)
        {
            metrics.Add((Loc.T("best_download"), best.DownMbps is { } down ? BestUi.Mbps(down) : "—"));
            metrics.Add((Loc.T("best_upload"), best.UpMbps is { } up ? BestUi.Mbps(up) : "—"));
        }
        var metricRow = new Grid { ColumnSpacing = 12 };
        for (int i = 0; i < metrics.Count; i++)
        {
            // One equal star column per metric, so the two or four cells share the card width
            // evenly.
            metricRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var cell = BestUi.Metric(metrics[i].Label, metrics[i].Value, 17);
            Grid.SetColumn(cell, i);
            metricRow.Children.Add(cell);
        }
        stack.Children.Add(metricRow);

        stack.Children.Add(BuildConnectButton(best, compact: false));

        var card = new Border
        {
            Background = BestUi.BestCardBackground,
            BorderBrush = BestUi.Brush("GreenBrush"),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(18),
            Child = stack,
        };
        // One automation name for the whole card: the badge, node name and method.
        AutomationProperties.SetName(card, $"{Loc.T("best_for_you")}: {best.NodeName}, {BestUi.Method(best.Transport)}");
        return card;
    }

    // Connect on a result row.
    Button BuildConnectButton(ScanRow row, bool compact)
    {
        // A row matching the current connection shows the connected label and is disabled. Every
        // Connect button is also disabled while the scanner is busy. The check runs only when the
        // button is built, which is why tunnel changes re-render.
        bool current = _scanner.IsCurrentConnection(row.NodeId, row.NodeName, row.Transport);

        var button = new Button
        {
            Style = BestUi.Style("PrimaryButtonStyle"),
            Content = Loc.T(current ? "best_connected" : "best_connect"),
            IsEnabled = !current && !_scanner.IsBusy,
        };
        if (compact)
        {
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.MinWidth = 150;
            button.MinHeight = 38;
        }
        AutomationProperties.SetName(button, $"{Loc.T(current ? "best_connected" : "best_connect")}: {row.NodeName}, {BestUi.Method(row.Transport)}");
        // Raises the row's NodeId and Transport, captured when the button was built. The parent
        // decides what connecting means.
        button.Click += (_, _) => ConnectRequested?.Invoke(this, (row.NodeId, row.Transport));
        return button;
    }

    // One reachable row. On a finished scan it expands where tapped, showing the
    // numbers and its own Connect button.
    FrameworkElement BuildReachableRow(ScanRow row, bool interactive)
    {
        // Four columns: flag, name with method (taking the remaining width), stats, and a chevron
        // that is added only in interactive mode.
        var content = new Grid { ColumnSpacing = 12 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flag = BestUi.Text(BestUi.Flag(row.CountryCode), 20);
        content.Children.Add(flag);

        var name = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(BestUi.Text(row.ShortName, 14, "TextBrush", bold: true));
        name.Children.Add(BestUi.Text(BestUi.Method(row.Transport), 12.5, "MutedBrush"));
        Grid.SetColumn(name, 1);
        content.Children.Add(name);

        var stats = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var ping = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        // With no TCP value the ping line stays empty, but it is still added so the stats column
        // keeps its layout.
        if (row.TcpMs is { } ms)
        {
            ping.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = BestUi.PingBrush(ms), VerticalAlignment = VerticalAlignment.Center });
            ping.Children.Add(BestUi.Text(BestUi.Ms(ms), 13.5, "TextBrush", bold: true));
        }
        stats.Children.Add(ping);

        // May be null; then the row shows no speed line and the automation name leaves speed out.
        var speed = SpeedSummary(row);
        if (speed is not null)
        {
            speed.HorizontalAlignment = HorizontalAlignment.Right;
            stats.Children.Add(speed);
        }
        Grid.SetColumn(stats, 2);
        content.Children.Add(stats);

        // The spoken name joins short name and method, then adds ping and the speed summary text
        // only when each exists.
        var clause = $"{row.ShortName}, {BestUi.Method(row.Transport)}" +
                     (row.TcpMs is { } tcpMs ? ", " + Loc.T("best_ping") + " " + BestUi.Ms(tcpMs) : "") +
                     (speed is not null ? ", " + speed.Text : "");

        // While a scan runs, rows are plain padded grids with no chevron, no expansion and no
        // Connect button, so nothing can start mid-scan.
        if (!interactive)
        {
            content.Padding = new Thickness(12, 10, 12, 10);
            AutomationProperties.SetName(content, clause);
            return content;
        }

        // Open state comes from _expanded by row Key, so a row rebuilt by a render reopens as it
        // was.
        bool open = _expanded.Contains(row.Key);
        var chevron = BestUi.Icon(open ? "\uE70E" : "\uE70D", 10, "SubtleBrush", mirror: false);
        Grid.SetColumn(chevron, 3);
        content.Children.Add(chevron);

        var header = BestUi.FlatRowButton();
        header.Content = content;
        AutomationProperties.SetName(header, clause);

        var details = BuildRowDetails(row);
        details.Visibility = open ? Visibility.Visible : Visibility.Collapsed;

        header.Click += (_, _) =>
        {
            // Remove returns true when the key was present, so expand is true exactly when the row
            // was closed. The click toggles its own details and chevron without waiting for a
            // render.
            bool expand = !_expanded.Remove(row.Key);
            if (expand)
            {
                _expanded.Add(row.Key);
            }
            details.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
            chevron.Glyph = expand ? "\uE70E" : "\uE70D";
        };

        // The header button sits above the details panel. The details are built even when closed,
        // so opening needs no rebuild.
        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(details);
        return stack;
    }

    // The line under a result's server: its speed, or why there is none.
    static TextBlock? SpeedSummary(ScanRow row)
    {
        // Done with a download rate shows the rate. Done without one falls through to the default
        // and returns null, as None does. Failed gives an amber note, and Testing gives an
        // ellipsis.
        switch (row.Speed)
        {
            case SpeedState.Done when row.DownMbps is { } down:
                return BestUi.Text("↓ " + BestUi.Mbps(down), 12, "MutedBrush");
            case SpeedState.Failed:
                return BestUi.Text(Loc.T("best_couldnt_connect"), 12, "AmberBrush");
            case SpeedState.Testing:
                return BestUi.Text("…", 12, "SubtleBrush");
            default:
                return null;
        }
    }

    // Ping and TLS, download and upload when they ran, and Connect.
    FrameworkElement BuildRowDetails(ScanRow row)
    {
        // Ping always appears, with a dash if missing. TLS appears only when present, unlike the
        // winner card, which shows a dash. Download and upload appear only for a Done speed state.
        var metrics = new List<(string Label, string Value)>
        {
            (Loc.T("best_ping"), row.TcpMs is { } ping ? BestUi.Ms(ping) : "—"),
        };
        if (row.TlsMs is { } tls)
        {
            metrics.Add((Loc.T("best_tls"), BestUi.Ms(tls)));
        }
        if (row.Speed == SpeedState.Done)
        {
            metrics.Add((Loc.T("best_download"), row.DownMbps is { } down ? BestUi.Mbps(down) : "—"));
            metrics.Add((Loc.T("best_upload"), row.UpMbps is { } up ? BestUi.Mbps(up) : "—"));
        }

        // Auto-width columns aligned left, unlike the winner card's equal columns.
        var metricRow = new Grid { ColumnSpacing = 18, HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < metrics.Count; i++)
        {
            metricRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var cell = BestUi.Metric(metrics[i].Label, metrics[i].Value, 14);
            Grid.SetColumn(cell, i);
            metricRow.Children.Add(cell);
        }

        // The large left padding indents the details beneath the row's text rather than under its
        // flag.
        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(48, 0, 12, 14) };
        // A failed speed test gets its note above the numbers, which still show ping and TLS.
        if (row.Speed == SpeedState.Failed)
        {
            panel.Children.Add(BestUi.Text(Loc.T("best_couldnt_connect"), 12.5, "AmberBrush"));
        }
        panel.Children.Add(metricRow);
        // The compact Connect button is left-aligned with a minimum size, not stretched.
        panel.Children.Add(BuildConnectButton(row, compact: true));
        return panel;
    }

    // A row that did not answer, with the reason.
    static FrameworkElement BuildUnreachableRow(ScanRow row)
    {
        var content = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 10, 12, 10) };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flag = BestUi.Text(BestUi.Flag(row.CountryCode), 20);
        flag.Opacity = 0.6;
        content.Children.Add(flag);

        var name = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(BestUi.Text(row.ShortName, 14, "MutedBrush", bold: true));
        name.Children.Add(BestUi.Text(BestUi.Method(row.Transport), 12.5, "SubtleBrush"));
        Grid.SetColumn(name, 1);
        content.Children.Add(name);

        // A null Status falls back to Timeout. Render passes only rows with a non-null, non-Ok
        // status, so this is a guard.
        var status = row.Status ?? ProbeStatus.Timeout;
        // NotMatching and DpiBlocked reasons are drawn amber; every other reason is muted.
        var reason = BestUi.Text(Loc.T(ScanRanking.ReasonKey(status)), 12.5,
            (status == ProbeStatus.NotMatching || status == ProbeStatus.DpiBlocked) ? "AmberBrush" : "MutedBrush");
        reason.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(reason, 2);
        content.Children.Add(reason);

        // The spoken name carries the reason text, since the row is not focusable and has no
        // button.
        AutomationProperties.SetName(content, $"{row.ShortName}, {BestUi.Method(row.Transport)}, {reason.Text}");
        return content;
    }

    void ApplyUnreachableOpen(bool available = true)
    {
        // The card opens only when the list is available and the user has opened it.
        bool open = available && _unreachableOpen;
        _unreachableCard.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        _unreachableChevron.Glyph = open ? "\uE70D" : "\uE76C";
        // The closed glyph is mirrored in right-to-left layouts; the open glyph is not.
        _unreachableChevron.MirroredWhenRightToLeft = !open;
    }

    // Nothing answered: says so and offers another scan.
    Border BuildEmptyCard()
    {
        var medallion = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(26),
            Background = BestUi.Brush("RedLightBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = "\uE774",
                FontSize = 22,
                Foreground = BestUi.Brush("RedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        AutomationProperties.SetAccessibilityView(medallion, AccessibilityView.Raw);

        var title = BestUi.Text(Loc.T("best_empty_title"), 16, "TextBrush", bold: true, wrap: true);
        title.TextAlignment = TextAlignment.Center;
        title.HorizontalAlignment = HorizontalAlignment.Center;
        var body = BestUi.Text(Loc.T("best_empty_body"), 13, "MutedBrush", wrap: true);
        body.TextAlignment = TextAlignment.Center;
        body.HorizontalAlignment = HorizontalAlignment.Center;

        var retry = new Button
        {
            Style = BestUi.Style("PrimaryButtonStyle"),
            Content = Loc.T("best_scan_again"),
            HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 200,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Shares OnAction: after a finished scan this clears expansion and starts a new scan with
        // the same speed setting.
        retry.Click += OnAction;

        var stack = new StackPanel { Spacing = 8, Padding = new Thickness(8, 14, 8, 10) };
        stack.Children.Add(medallion);
        stack.Children.Add(title);
        stack.Children.Add(body);
        stack.Children.Add(retry);

        // Returned collapsed; Render shows it only for a finished scan with no winner.
        return new Border { Style = BestUi.Style("CardStyle"), Child = stack, Visibility = Visibility.Collapsed };
    }
}
