/*
 * Rebuilds the whole Updates page on every change of state. StartPageCheck paints a Checking
 * placeholder, awaits the service check, and passes the result to LoadInfo, which stores it in
 * _info and calls BuildUI. BuildUI calls Reset, which clears the column and every public handle,
 * then builds one of three panels (available, up to date or held, error) and always adds the
 * footer below it. After an available build, the release notes are fetched in the background and
 * applied only if _info still holds the same object. The re-check button runs the same BuildUI
 * path with _justChecked set, so the new page shows that check's result.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using GalsaTra.App.Controls;
using DocsTokens = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Updates;

/// <summary>The full Updates page.</summary>
public sealed class UpdatesView : UserControl
{
    /// <summary>Gap between the title and the content below it.</summary>
    public const double HeaderToContent = 36;

    /// <summary>
    /// Only the service is required; the constructor throws on null. The navigator, indicator and
    /// status bar may be null and are checked at each use.
    /// </summary>
    private readonly IUpdatesService _svc;
    private readonly GalsaTra.App.Shell.INavigator? _nav;
    private readonly IUpdateIndicator? _dot;
    private readonly GalsaTra.App.Shell.IStatusBar? _status;
    private readonly ScrollViewer _scroll;
    private readonly PageColumn _col;
    /// <summary>
    /// Points at the title made by the latest build, so OnColumnChanged resizes only the visible
    /// one; it stays null until the first build.
    /// </summary>
    private TextBlock _title;
    /// <summary>
    /// Null while Checking is shown. StartNotesFetch compares it by reference to spot a result that
    /// was replaced.
    /// </summary>
    private UpdateCheck _info;
    private string? _notes;     // section text; "" = looked but not found; null = not fetched
    /// <summary>
    /// True only while Recheck's BuildUI runs, so the "just checked" line appears once and not on
    /// later rebuilds.
    /// </summary>
    private bool _justChecked;

    // Test seams.
    internal Action<string>? CopyOverride;
    internal Action<string>? OpenUrlOverride;

    /// <summary>
    /// Incremented by every Reset. State is one of "checking", "available", "uptodate", "held",
    /// "paused" or "error", and BuildUpToDate can overwrite what Reset set.
    /// </summary>
    public int Builds { get; private set; }
    public string State { get; private set; } = "";
    /// <summary>
    /// These handles point at controls of the current build and are null when the current state has
    /// no such control.
    /// </summary>
    public Button? CheckButton { get; private set; }
    public DocsSpinner? CheckSpinner { get; private set; }
    public TextBlock? CheckResult { get; private set; }
    public Button? UpdateButton { get; private set; }
    public TextBlock? StatusTitle { get; private set; }
    public TextBlock? NotesStatus { get; private set; }
    public BulletList? UpdateNotes { get; private set; }
    public BulletList? UpdateSummary { get; private set; }
    public DocsCheckBox? AutomaticChecksBox { get; private set; }
    public InstalledVersionSection? Installed { get; private set; }
    public Border? ErrorBox { get; private set; }
    public List<Control> ErrorActions { get; } = new();
    public TextBlock? PageTitle => _title;
    public PageColumn Column => _col;

    /// <summary>
    /// startCheck false leaves the page empty until LoadInfo, ShowInfo or StartPageCheck is called.
    /// </summary>
    public UpdatesView(IUpdatesService svc, GalsaTra.App.Shell.INavigator? nav, IUpdateIndicator? dot,
        GalsaTra.App.Shell.IStatusBar? status, bool startCheck = true)
    {
        _svc = svc ?? throw new ArgumentNullException(nameof(svc));
        _nav = nav;
        _dot = dot;
        _status = status;
        Tag = "updates";
        Background = new SolidColorBrush(DocsTokens.AppBg);
        _col = new PageColumn();
        // Column width changes resize the title and switch the installed-version section between
        // one and two columns.
        _col.ColumnChanged += OnColumnChanged;
        _scroll = new ScrollViewer
        {
            Content = _col,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        Content = _scroll;
        if (startCheck) StartPageCheck();
    }

    private void OnColumnChanged()
    {
        // Both the title and the section may still be null if the column changes before the first
        // build.
        if (_title != null) _title.FontSize = TitlePx(_col.ColumnWidth);
        if (Installed != null) Installed.SideBySide = InstalledVersionSection.TwoColumnsFor(_col.AvailableWidth);
    }

    /// <summary>27 at full width, 22 when the column is narrower than 640.</summary>
    public static double TitlePx(double colW) => colW >= 0 && colW < 640 ? 22 : 27;

    // ---------- check lifecycle ----------

    /// <summary>Paint Checking, then check now.</summary>
    public async void StartPageCheck()
    {
        // The placeholder is painted before the await, so it shows while the request runs.
        ShowChecking();
        UpdateCheck r;
        // Passes true here; Recheck passes false.
        try { r = await _svc.CheckAsync(true); }
        catch (Exception ex) { r = new UpdateCheck { Outcome = UpdateOutcome.Error, ErrorMessage = ex.Message, LocalVersion = _svc.RunningVersion }; }
        // A null result is treated as an error with no message.
        if (r == null) r = new UpdateCheck { Outcome = UpdateOutcome.Error, LocalVersion = _svc.RunningVersion };
        // The indicator changes only on a successful check, so a failed check keeps the previous
        // dot state.
        if (_dot != null && r.Outcome != UpdateOutcome.Error) _dot.UpdateAvailable = r.HasUpdate;
        LoadInfo(r);
    }

    /// <summary>Install `info`, build the page and fetch the notes in the background.</summary>
    public void LoadInfo(UpdateCheck info)
    {
        // A null result becomes a default UpdateCheck.
        _info = info ?? new UpdateCheck();
        // Null here means "not fetched", so ApplyNotes shows the loading line until
        // StartNotesFetch finishes.
        _notes = null;
        _justChecked = false;
        BuildUI();
        // This must run after BuildUI, because the fetch only proceeds when that build set State
        // to "available".
        StartNotesFetch();
    }

    /// <summary>Install a result that already came with notes.</summary>
    public void ShowInfo(UpdateCheck info, string? notesSection)
    {
        // Unlike LoadInfo, this starts no fetch. notesSection has the same meaning as _notes: null
        // for loading, "" for none found, otherwise the text.
        _info = info ?? new UpdateCheck();
        _notes = notesSection;
        _justChecked = false;
        BuildUI();
    }

    public void ShowChecking()
    {
        // Clearing _info makes any notes fetch still in flight drop its result, because its
        // reference check fails.
        _info = null;
        _notes = null;
        _justChecked = false;
        // The Checking placeholder uses a narrower 880 column; the built states use 1200.
        Reset("checking", 880);
        var body = new StackPanel();
        body.Children.Add(MakeTitle());
        var space = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
            Margin = new Thickness(0, HeaderToContent, 0, 0) };
        var glyph = UpdatesIcons.Tinted("search", DocsTokens.Muted, 18);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Margin = new Thickness(0, 0, 8, 0);
        space.Children.Add(glyph);
        space.Children.Add(new TextBlock { Text = "Checking for updates…", FontSize = 16,
            Foreground = Brush(DocsTokens.Muted), VerticalAlignment = VerticalAlignment.Center });
        body.Children.Add(space);
        _col.Children.Add(body);
    }

    private void Reset(string state, double maxCol)
    {
        State = state;
        Builds++;
        // Old controls are removed before the handles are cleared, so nothing from a discarded
        // build remains reachable through the public properties.
        _col.Children.Clear();
        _col.MaxColumn = maxCol;
        // Changing MaxColumn alone does not trigger a new layout pass, so the column is asked to
        // measure again.
        _col.InvalidateMeasure();
        CheckButton = null;
        CheckSpinner = null;
        CheckResult = null;
        UpdateButton = null;
        StatusTitle = null;
        NotesStatus = null;
        UpdateNotes = null;
        UpdateSummary = null;
        AutomaticChecksBox = null;
        Installed = null;
        ErrorBox = null;
        // ErrorActions is cleared in place, so a caller's reference to the list stays valid.
        ErrorActions.Clear();
    }

    private TextBlock MakeTitle()
    {
        // A fresh title is created on every build, sized for the current column width.
        _title = new TextBlock
        {
            Text = "Updates",
            FontSize = TitlePx(_col.ColumnWidth),
            FontWeight = FontWeight.Bold,
            Foreground = Brush(DocsTokens.Heading),
            TextWrapping = TextWrapping.Wrap,
        };
        return _title;
    }

    // ---------- build ----------

    private void BuildUI()
    {
        // _info is non-null here, because LoadInfo and ShowInfo substitute a default and Recheck
        // sets it only when it has a result.
        var r = _info;
        var hasUpdate = r.HasUpdate;
        var outcome = r.Outcome;
        var upToDate = outcome == UpdateOutcome.UpToDate;
        // ForcedUpToDate overrides both the outcome and HasUpdate, so even an Error result renders
        // as up to date when it returns true.
        if (UpdateVersions.ForcedUpToDate(r.AvailableVersion, _svc.RunningVersion)) { upToDate = true; hasUpdate = false; }
        // An available update wins over up to date, and anything else becomes the error state.
        Reset(hasUpdate ? "available" : upToDate ? "uptodate" : "error", 1200);

        var body = new StackPanel();
        body.Children.Add(MakeTitle());

        Control state = hasUpdate ? BuildAvailable(r) : upToDate ? BuildUpToDate(r) : BuildError(r);
        state.Margin = new Thickness(0, HeaderToContent, 0, 0);
        body.Children.Add(state);

        // The footer stays under every state.
        Control footer = BuildFooter();
        footer.Margin = new Thickness(0, 24, 0, 0);
        body.Children.Add(footer);
        _col.Children.Add(body);
        // AvailableWidth is 0 before the first layout. In that case the layout is left alone and
        // OnColumnChanged sets it once the width is known.
        if (Installed != null && _col.AvailableWidth > 0)
            Installed.SideBySide = InstalledVersionSection.TwoColumnsFor(_col.AvailableWidth);
    }

    private Control BuildAvailable(UpdateCheck info)
    {
        var s = new StackPanel();
        StatusTitle = new TextBlock { Text = UpdatesText.AvailableTitle(info.AvailableVersion),
            MinHeight = 30, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6) };
        StatusTitle.Classes.Add("h3");
        s.Children.Add(StatusTitle);
        s.Children.Add(new TextBlock { Text = "Installing restarts GalsaTra when it finishes.", FontSize = 14,
            Foreground = Brush(DocsTokens.Muted), TextWrapping = TextWrapping.Wrap });
        s.Children.Add(new Border { Height = 1, Background = Brush(DocsTokens.Border),
            Margin = new Thickness(0, 24, 0, 22) });
        s.Children.Add(new TextBlock { Text = "What's new in this update", Height = 32,
            Classes = { "h5" } });
        // Fed synchronously from `info`, so it always matches the title.
        UpdateSummary = new BulletList(string.IsNullOrEmpty(info.ReleaseNotes)
            ? null : ReleaseNotes.Bullets(info.ReleaseNotes))
        { Margin = new Thickness(0, 0, 0, 14) };
        s.Children.Add(UpdateSummary);
        NotesStatus = new TextBlock { FontSize = 14, Foreground = Brush(DocsTokens.Muted),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        s.Children.Add(NotesStatus);
        // Starts empty; ApplyNotes fills it from _notes.
        UpdateNotes = new BulletList(null);
        s.Children.Add(UpdateNotes);
        // Must run after both NotesStatus and UpdateNotes exist, because ApplyNotes returns early
        // if either is null.
        ApplyNotes();
        // The click captures this build's result, so it installs the version named on the button
        // even if _info is replaced later.
        var availableInfo = info;
        UpdateButton = MakeButton(UpdatesText.UpdateButton(info.AvailableVersion), "primary");
        UpdateButton.Margin = new Thickness(0, 24, 0, 0);
        UpdateButton.Click += (_, _) =>
        {
            // The page navigates back and sets the status text before the install starts.
            _nav?.Back();
            if (_status != null) _status.Text = UpdatesText.UpdatingStatus(availableInfo.AvailableVersion);
            _svc.InstallUpdate(availableInfo);
        };
        s.Children.Add(UpdateButton);
        return s;
    }

    /// <summary>Show `_notes` on the bullet list. An empty section means no notes were found
    /// for this build or the fetch failed; say so unless the summary already carries notes.
    /// No status text once the notes themselves have rendered.</summary>
    private void ApplyNotes()
    {
        // Only the available build creates these controls, so a notes result that arrives for any
        // other state does nothing.
        if (NotesStatus == null || UpdateNotes == null) return;
        if (_notes == null) { SetNotesStatus("Loading release notes…"); UpdateNotes.SetBullets(null); return; }
        if (_notes.Length == 0)
        {
            var localInfo = _info;
            // For example, if the fetched section is empty and info.ReleaseNotes is also empty,
            // the "No release notes" line shows. If the summary has text, the status line is
            // hidden instead.
            SetNotesStatus(localInfo == null || string.IsNullOrEmpty(localInfo.ReleaseNotes)
                ? "No release notes were published for this version." : "");
            UpdateNotes.SetBullets(null);
        }
        else { SetNotesStatus(""); UpdateNotes.SetBullets(ReleaseNotes.Bullets(_notes)); }
    }
    /// <summary>
    /// Empty text also hides the line, so it takes no space.
    /// </summary>
    private void SetNotesStatus(string t) { NotesStatus!.Text = t; NotesStatus.IsVisible = t.Length > 0; }

    /// <summary>Fetch the changelog without blocking the page; a result that arrives after
    /// another check replaced `_info` is dropped. A failed fetch becomes an empty section,
    /// which ApplyNotes turns into the copy above, never into a retry.</summary>
    private async void StartNotesFetch()
    {
        var info = _info;
        // The result is captured before the await so it can be compared afterwards. Non-available
        // states skip the fetch.
        if (info == null || !info.HasUpdate || State != "available") return;
        string content;
        try { content = await _svc.FetchChangelogAsync(); }
        catch { content = ""; }
        var section = ReleaseNotes.Section(content, info.AvailableVersion);
        // The section is computed for the captured version, then dropped if a newer check or the
        // Checking placeholder replaced _info meanwhile.
        if (!ReferenceEquals(_info, info)) return;
        _notes = section;
        ApplyNotes();
    }

    private Control BuildUpToDate(UpdateCheck info)
    {
        // Missing versions count as empty strings.
        var held = info.HeldBackVersion ?? "";
        var local = info.LocalVersion ?? "";
        // The held state shows only for a non-empty held version that UpdateVersions.Compare ranks
        // above the local one. A held version equal to the local one shows the plain up-to-date
        // title.
        bool showHeld = held.Length > 0 && UpdateVersions.Compare(held, local) > 0;
        if (showHeld) State = "held";
        var s = new StackPanel();
        var glyph = showHeld
            ? UpdatesIcons.Tinted("alert", DocsTokens.Muted, 22)
            : UpdatesIcons.Tinted("check", DocsTokens.Primary, 22);
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        glyph.Margin = new Thickness(0, 4, 0, 0);
        // The 32-pixel first column holds the glyph; the title wraps in the second.
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("32,*"),
            MinHeight = 30, Margin = new Thickness(0, 0, 0, 6) };
        titleRow.Children.Add(glyph);
        StatusTitle = new TextBlock { Text = showHeld ? UpdatesText.HeldTitle(held) : "GalsaTra is up to date",
            Classes = { "h3" }, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(StatusTitle, 1);
        titleRow.Children.Add(StatusTitle);
        s.Children.Add(titleRow);
        if (showHeld)
            s.Children.Add(new TextBlock { Text = UpdatesText.HeldBackText(info.HeldBackReason), FontSize = 14,
                Foreground = Brush(DocsTokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6) });
        s.Children.Add(new TextBlock { Text = UpdatesText.UpToDateMetaText(_svc.LastCheckLocal, _svc.NowLocal),
            FontSize = 14, Foreground = Brush(DocsTokens.Muted), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20) });
        CheckButton = MakeButton("Check for updates", "default");
        CheckSpinner = new DocsSpinner { Width = 20, Height = 20, IsVisible = false };
        CheckResult = new TextBlock { FontSize = 14, FontWeight = DocsTokens.MediumWeight,
            Foreground = Brush(DocsTokens.Muted), TextWrapping = TextWrapping.Wrap };
        var row = new CheckRow(CheckButton, CheckSpinner, CheckResult);
        s.Children.Add(row);
        // The back-off is checked at build time too. While it runs, the button is disabled, the
        // pause text shows, and State becomes "paused", even over "held".
        var backoff = _svc.BackoffRemaining();
        if (backoff > TimeSpan.Zero)
        {
            CheckButton.IsEnabled = false;
            CheckResult.Text = UpdatesText.PausedText(backoff);   // no new network call
            State = "paused";
        }
        else if (_justChecked)
        {
            CheckResult.Text = UpdatesText.CheckResultText(showHeld);
            CheckResult.Foreground = Brush(showHeld ? DocsTokens.Muted : DocsTokens.Primary);
        }
        // The handler receives this build's row, which SetBusy and Recheck re-measure after
        // changing its contents.
        CheckButton.Click += (_, _) => Recheck(row);
        return s;
    }

    private void SetBusy(bool busy, CheckRow row)
    {
        // Assumes the up-to-date build created the button, spinner and result; only Recheck calls
        // this.
        CheckButton!.IsEnabled = !busy;
        SetButtonText(CheckButton, busy ? "Checking…" : "Check for updates");
        CheckSpinner!.IsVisible = busy;
        // The old result text is cleared on entering busy; leaving busy keeps whatever text the
        // caller then sets.
        if (busy) CheckResult!.Text = "";
        row.InvalidateMeasure();
    }

    /// <summary>A manual re-check. While the service's back-off runs, the button stays
    /// disabled and no request goes out. `_justChecked` is set only around the rebuild,
    /// so the new page shows the result of this check.</summary>
    private async void Recheck(CheckRow row)
    {
        // The back-off is read again at click time, since it may have started after the page was
        // built.
        var wait = _svc.BackoffRemaining();
        if (wait > TimeSpan.Zero)
        {
            CheckButton!.IsEnabled = false;
            CheckResult!.Text = UpdatesText.PausedText(wait);
            CheckResult.Foreground = Brush(DocsTokens.Muted);
            row.InvalidateMeasure();
            return;
        }
        SetBusy(true, row);
        UpdateCheck? r = null;
        // An exception is handled the same as a null result.
        try { r = await _svc.CheckAsync(false); } catch { r = null; }
        if (r != null)
        {
            _info = r;
            _notes = null;
            // The order matters: the flag is set before BuildUI so the new page shows the result,
            // and cleared after so later rebuilds do not. The notes fetch runs last so it sees the
            // State the new build set.
            _justChecked = true;
            BuildUI();
            _justChecked = false;
            StartNotesFetch();
        }
        else if (CheckButton != null)
        {
            SetBusy(false, row);
            CheckResult!.Text = "Could not check for updates. Try again.";
            CheckResult.Foreground = Brush(DocsTokens.Danger);
            row.InvalidateMeasure();
        }
    }

    private Control BuildError(UpdateCheck info)
    {
        // When the service gives no title or body, generic text is used, and the body points at
        // the Download page URL.
        var title = string.IsNullOrEmpty(info.ErrorTitle) ? "Cannot reach the update server" : info.ErrorTitle;
        var body = string.IsNullOrEmpty(info.ErrorBody)
            ? "The Download page says whether there is a newer version: " + _svc.DownloadPageUrl
            : info.ErrorBody;
        var s = new StackPanel();
        var box = new StackPanel();
        box.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeight.Bold,
            Foreground = Brush(DocsTokens.Danger), TextWrapping = TextWrapping.Wrap,
            MinHeight = 23, Margin = new Thickness(0, 0, 0, 8) });
        box.Children.Add(new TextBlock { Text = body, FontSize = 14, Foreground = Brush(DocsTokens.Danger),
            TextWrapping = TextWrapping.Wrap });
        ErrorBox = new Border
        {
            Background = Brush(DocsTokens.AlertDangerBg),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(15, 15, 29, 15),
            MinHeight = 80,
            Child = box,
        };
        s.Children.Add(ErrorBox);

        var actions = new WrapPanel { Margin = new Thickness(0, 16, 0, 0) };
        // PrimaryUnavailable chooses the offline-package actions; otherwise the Download page
        // actions show. Both sets add the mirror link only when a mirror URL exists, and copy
        // diagnostics with a fallback line when none was captured.
        if (info.PrimaryUnavailable)
        {
            AddPrimary(actions, "Install offline package", () => _svc.OpenOfflinePackage());
            if (!string.IsNullOrEmpty(info.MirrorUrl))
                AddLink(actions, "Download from alternate mirror", () => OpenUrl(info.MirrorUrl!));
            AddLink(actions, "Copy diagnostics",
                () => Copy(info.DiagnosticLine ?? "OTA_DIAG class=UNKNOWN"));
            AddLink(actions, "Retry later", () => _nav?.Back());
        }
        else
        {
            AddPrimary(actions, "Open the Download page", () => OpenUrl(_svc.DownloadPageUrl));
            if (!string.IsNullOrEmpty(info.MirrorUrl))
                AddLink(actions, "Download from secondary mirror", () => OpenUrl(info.MirrorUrl!));
            AddLink(actions, "Copy diagnostics",
                () => Copy(info.DiagnosticLine ?? "OTA_DIAG class=UNKNOWN (no diagnostic data captured)"));
        }
        s.Children.Add(actions);
        return s;
    }

    /// <summary>
    /// ErrorActions records buttons and links in the order they are added, which is also their
    /// order in the panel.
    /// </summary>
    private void AddPrimary(WrapPanel p, string text, Action click)
    {
        var b = MakeButton(text, "primary");
        b.Margin = new Thickness(0, 0, 10, 10);
        b.Click += (_, _) => click();
        p.Children.Add(b);
        ErrorActions.Add(b);
    }
    private void AddLink(WrapPanel p, string text, Action click)
    {
        var l = new TextLink(text, click) { Height = 40,
            Margin = new Thickness(0, 0, 24, 10) };
        p.Children.Add(l);
        ErrorActions.Add(l);
    }

    /// <summary>Copy to the clipboard; a failure is ignored.</summary>
    private void Copy(string text)
    {
        // When the test hook is set, the clipboard is never touched.
        if (CopyOverride != null) { CopyOverride(text); return; }
        try
        {
            var clip = TopLevel.GetTopLevel(this)?.Clipboard;
            // The returned task is not awaited, so the catch covers only errors thrown before it
            // starts.
            if (clip != null) _ = clip.SetTextAsync(text);   // fire and forget
        }
        catch { }
    }

    /// <summary>Open a URL with the platform launcher.</summary>
    private void OpenUrl(string url)
    {
        // When the test hook is set, the launcher is never called.
        if (OpenUrlOverride != null) { OpenUrlOverride(url); return; }
        try
        {
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            // new Uri throws on a malformed string; that throw lands in the catch below.
            if (launcher != null) _ = launcher.LaunchUriAsync(new Uri(url));   // fire and forget
        }
        catch { /* the system refused it */ }
    }

    // footer
    private Control BuildFooter()
    {
        var s = new StackPanel();
        s.Children.Add(new Border { Height = 1, Background = Brush(DocsTokens.Border),
            Margin = new Thickness(0, 0, 0, 18) });
        // Checked only when the cadence reads "On" and the setting is on.
        var auto = UpdatesText.AutomaticChecksState(_svc.AutomaticCadenceMs) == "On" && _svc.AutomaticChecks;
        AutomaticChecksBox = new DocsCheckBox("Automatic checks", auto);
        // A failing setter is swallowed, and the box keeps the value the user clicked.
        AutomaticChecksBox.CheckedChanged += v => { try { _svc.AutomaticChecks = v; } catch { } };
        s.Children.Add(AutomaticChecksBox);
        s.Children.Add(new TextBlock { Text = "Checks for new versions while GalsaTra is open. When off, GalsaTra still checks at start and twice a day for required updates.",
            FontSize = 14, Foreground = Brush(DocsTokens.Muted), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(26, 2, 0, 0) });
        s.Children.Add(new Border { Height = 1, Background = Brush(DocsTokens.Border),
            Margin = new Thickness(0, 32, 0, 32) });
        // The footer is rebuilt with each state, so the installed details are read from the
        // service on every build.
        Installed = new InstalledVersionSection(_svc.Installed());
        s.Children.Add(Installed);
        return s;
    }

    // ---------- plumbing ----------

    private static IBrush Brush(Color c) => new SolidColorBrush(c);
    private static Button MakeButton(string text, string cls)
    {
        var b = new Button();
        b.Classes.Add(cls);
        SetButtonText(b, text);
        return b;
    }
    private static void SetButtonText(Button b, string text)
    {
        b.Content = text;
        // The width is derived from the label, so the width changes whenever SetButtonText
        // switches the text, for example to "Checking…".
        b.Width = UpdatesMetrics.ButtonWidthFor(text);   // fit-to-text, never stretched
        b.Padding = new Thickness(0);                    // a centred label needs no padding inside its width
        b.HorizontalAlignment = HorizontalAlignment.Left;
        // The accessible name follows the visible label, including the busy text.
        Avalonia.Automation.AutomationProperties.SetName(b, text);
    }
}
