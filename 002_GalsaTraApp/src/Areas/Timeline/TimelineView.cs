/*
 * Builds the activity page: a top-docked header with the title, the model's subtitle and two
 * action buttons, and a body that fills the remaining space. Model Changed events are posted to
 * the UI thread and all go through UpdateUi, which re-reads the subtitle, toggles the buttons and
 * reloads the body. A dispatcher timer asks the model to refresh every 7 seconds, but only between
 * attach and detach, and it also stops when the shell lifecycle reports exit. The retry and copy
 * handlers leave the real work to the model and only give short-lived button feedback.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>
/// The Timeline tab. Header: "Activity", subtitle, Retry now, Copy diagnostics. Body: <see cref="TimelineBody"/>,
/// reloaded on every <see cref="TimelineModel.Changed"/>.
/// </summary>
public sealed class TimelineView : DockPanel
{
    private readonly TimelineModel _model;
    private readonly TimelineBody _body;
    private readonly TextBlock _title, _subtitle;
    private readonly Button _retry, _copy;
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// Set only while a real retry is in flight, so a second click during that time returns at
    /// once.
    /// </summary>
    private bool _retryBusy;
    private readonly IShellLifecycle? _life;
    /// <summary>
    /// Kept in a field so the very same delegate instance can later be removed from Exiting; a new
    /// lambda would not match.
    /// </summary>
    private readonly Action _onExiting;

    /// <summary><paramref name="projectHeader"/> (the project settings bar, when the window is
    /// project-scoped) is docked at the top, above the page header.</summary>
    public TimelineView(TimelineModel model, Control? projectHeader = null,
                        IShellLifecycle? lifecycle = null)
    {
        _model = model;
        Background = new SolidColorBrush(Tokens.Bg);
        LastChildFill = true;

        // Added before the header, so with both docked Top the project bar ends up above the page
        // header.
        if (projectHeader is not null)
        {
            DockPanel.SetDock(projectHeader, Dock.Top);
            Children.Add(projectHeader);
        }

        // Header (64) with actions.
        var headerRow = new Grid();
        _title = new TextBlock { Text = "Activity", Margin = new Thickness(20, 10, 0, 0), FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Tokens.Heading), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
        _subtitle = new TextBlock { Text = model.Subtitle, Margin = new Thickness(20, 36, 230, 0), FontSize = 13,
            Foreground = new SolidColorBrush(Tokens.Muted), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis };
        _retry = new Button { Content = "Retry now", Classes = { "primary" }, Width = 120, Padding = new Thickness(0), IsVisible = false };
        _copy = new Button { Content = "Copy diagnostics", Classes = { "default" }, Width = 150, Padding = new Thickness(0), IsVisible = false };

        var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 70, 0) };
        actions.Children.Add(_retry);
        actions.Children.Add(_copy);

        headerRow.Children.Add(_title);
        headerRow.Children.Add(_subtitle);
        headerRow.Children.Add(actions);

        var header = new Border { Height = 64, Background = new SolidColorBrush(Tokens.Bg),
            BorderBrush = new SolidColorBrush(Tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1), Child = headerRow };
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        // Added last and LastChildFill is on, so the body takes all the space the top-docked rows
        // leave.
        _body = new TimelineBody(model);
        Children.Add(_body);

        _retry.Click += async (_, _) => await RetryAsync();
        _copy.Click += async (_, _) => await CopyDiagnosticsAsync();
        // Posting keeps UpdateUi on the UI thread whichever thread raises Changed.
        _model.Changed += () => Dispatcher.UIThread.Post(UpdateUi);

        // Step 9: auto-refresh each 7s while the tab is attached.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(7000) };
        // The refresh task is discarded; the tick does not wait for it to finish.
        _refresh.Tick += (_, _) => _ = _model.RefreshAsync();
        _life = lifecycle;
        _onExiting = () => _refresh.Stop();
        // Attaching starts the timer and subscribes to exit, and detaching undoes both, so a page
        // taken out of the window stops polling.
        AttachedToVisualTree += (_, _) => { _refresh.Start(); FollowExit(subscribe: true); };
        DetachedFromVisualTree += (_, _) => { _refresh.Stop(); FollowExit(subscribe: false); };
        // Initial sync, so the buttons and body match the model before the first Changed arrives.
        UpdateUi();
    }

    /// <summary>Stop cleanly when the window starts its exit.</summary>
    private void FollowExit(bool subscribe)
    {
        if (_life is null) return;
        // Always removes first, so repeated attach events never leave the handler subscribed
        // twice.
        _life.Exiting -= _onExiting;
        if (subscribe) _life.Exiting += _onExiting;
    }

    public TimelineModel Model => _model;
    public TimelineBody Body => _body;
    public Button RetryButton => _retry;
    public Button CopyButton => _copy;
    public string SubtitleText => _subtitle.Text;
    public string LastCopiedText { get; private set; }

    public void UpdateUi()
    {
        _subtitle.Text = _model.Subtitle;
        // Both buttons share the single visibility flag from the model.
        bool busy = _model.ShowActionButtons;
        _retry.IsVisible = busy;
        _copy.IsVisible = busy;
        _body.Reload();
    }

    public async Task RetryAsync()
    {
        // Drops clicks only while a real retry runs; throttled presses never set this flag.
        if (_retryBusy) return;
        // Step 10/11: inside the throttle window, the press only refreshes the data and the button
        // shows the seconds left.
        long left = _model.RetryBackoffSecondsLeft();
        // Example: with 12 seconds of backoff left, the press still calls the model's RetryAsync,
        // shows TimelineText.Throttled(12) for 1.5s, and leaves the button enabled.
        if (left > 0)
        {
            await _model.RetryAsync();
            _retry.Content = TimelineText.Throttled(left);
            DispatcherTimer.RunOnce(() => _retry.Content = "Retry now", TimeSpan.FromMilliseconds(1500));
            return;
        }
        _retryBusy = true; _retry.IsEnabled = false; _retry.Content = "Retrying...";
        // The finally block restores the button and resyncs the UI even if the model's retry
        // throws; the exception still reaches the caller.
        try { await _model.RetryAsync(); }
        finally { _retryBusy = false; _retry.IsEnabled = true; _retry.Content = "Retry now"; UpdateUi(); }
    }

    public async Task CopyDiagnosticsAsync()
    {
        string text = _model.BuildDiagnostic();
        // Recorded before the clipboard write, so it holds the text even when there is no
        // clipboard or the write fails.
        LastCopiedText = text;
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clip is not null) await clip.SetTextAsync(text);
        }
        catch (Exception ex) { _model.Service.Trace("ui.timeline", "TIMELINE_COPY_DIAG_CLIPBOARD_ERR", "ex=" + ex.Message); }
        // Logged whether or not the clipboard write succeeded; the count is the string's character
        // length.
        _model.Service.Trace("ui.timeline", "timeline_diagnostic_copied", "site=" + _model.Site + " bytes_copied=" + text.Length);
        // The confirmation shows even when no clipboard was found or the write failed.
        _copy.Content = "Copied!";
        DispatcherTimer.RunOnce(() => _copy.Content = "Copy diagnostics", TimeSpan.FromMilliseconds(1500));
    }
}
