/*
 * Builds and keeps current the account page. The page is one scrollable column whose width and
 * arrangement come from AccountLayout, and Build rebuilds it from scratch whenever the layout key
 * changes or new data needs it. Account data comes from IAccountService through three independent
 * async loads: the member-since date, the other sessions and the content language. RefreshData
 * starts all three at construction and on a timer that runs only while the view is in the visual
 * tree and signed in. Each load records the generation counter and the user id when it starts, and
 * drops its answer if a sign-out or account switch happened meanwhile. Every sign-out goes through
 * SignOutHere, and dialogs report back through continuations on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// Fields survive rebuilds, while every control exposed by the public properties is created again
/// on each Build.
/// </summary>
public sealed class AccountView : UserControl
{
    /// <summary>
    /// Interval of the refresh timer in seconds; each tick calls RefreshData, which re-reads the
    /// member-since date, the sessions and the language.
    /// </summary>
    public const double RefreshSeconds = 60;

    /// <summary>
    /// Can be null: the constructor then leaves the profile null, so the page builds empty and
    /// RefreshData returns at once.
    /// </summary>
    private readonly IAccountService _svc;
    private readonly ScrollViewer _scroll;
    readonly Border _root;
    readonly DispatcherTimer _refresh;

    /// <summary>
    /// The signed-in profile; null means signed out, which empties the page on the next build,
    /// keeps the timer stopped and makes the dialog openers return null.
    /// </summary>
    private AccountProfile? _profile;
    private string? _memberSince;
    private SessionsResult? _sessions;
    /// <summary>
    /// Set while a language read is running, so overlapping refresh ticks start no second read.
    /// </summary>
    private bool _langBusy;

    /// <summary>
    /// Generation number: SignOutHere increments it, and a load whose recorded value no longer
    /// matches discards its answer.
    /// </summary>
    private int _gen;
    private bool _memberBusy;
    private bool _sessBusy;
    /// <summary>
    /// Set when a sessions reload is asked for while one is still running, so that exactly one more
    /// load follows it.
    /// </summary>
    private bool _sessAgain;

    internal const string MarkdownHarvestText =
        "Whether GalsaTra reads the Markdown files of this computer " +
        "to build the shared memory of your projects.";

    /// <summary>
    /// Layout key of the last build; Relayout compares against it to skip rebuilding when only the
    /// width changed within the same arrangement.
    /// </summary>
    private string? _layoutKey;

    /// <summary>
    /// These controls are replaced on every Build and are null until a signed-in build has made
    /// them.
    /// </summary>
    public TextBlock? TitleBlock { get; private set; }
    public TextBlock? NameBlock { get; private set; }
    public TextBlock? EmailBlock { get; private set; }
    public TextLink? EditProfileLink { get; private set; }
    public TextBlock? MemberSinceBlock { get; private set; }
    public TextBlock? SupportIdBlock { get; private set; }
    public CopyButton? SupportCopy { get; private set; }
    public TextBlock? SessionsValue { get; private set; }
    public TextLink? ManageSessionsLink { get; private set; }
    public FilterDropdown? LanguageDropdown { get; private set; }
    public TextBlock? LanguageNote { get; private set; }
    public Button? LogoutButton { get; private set; }
    public Button? DeleteButton { get; private set; }
    public Avatar? AvatarControl { get; private set; }
    public OpenAtLoginControl? OpenAtLoginSection { get; private set; }
    public Control? DockIconRow { get; private set; }
    public PerformanceDiagnosticsRow? PerformanceDiagnostics { get; private set; }
    public MarkdownHarvestRow? MarkdownHarvest { get; private set; }
    public HarvestSharingRow? HarvestSharing { get; private set; }
    public MyMemoriesRow? MyMemories { get; private set; }
    /// <summary>
    /// SideColumns, StackedRows and ColumnW record the arrangement and width used by the last
    /// signed-in build.
    /// </summary>
    public bool SideColumns { get; private set; }
    public bool StackedRows { get; private set; }
    public double ColumnW { get; private set; }
    /// <summary>
    /// Builds counts every Build and DataReads every RefreshData that got past its checks.
    /// </summary>
    public int Builds { get; private set; }
    public int DataReads { get; private set; }
    /// <summary>
    /// Both lists are cleared at the start of each Build and refilled by Row and Section in page
    /// order.
    /// </summary>
    public List<string> RowCaptions { get; } = new();
    public List<string> SectionTitles { get; } = new();
    /// <summary>
    /// _langOld marks a server without language support; _langSaving is true while a chosen
    /// language is being saved; both keep the dropdown disabled.
    /// </summary>
    private bool _langOld;
    private bool _langSaving;
    private Control? _languageSection;

    public AccountView(IAccountService svc, IShellLifecycle life, AccountOptions? options = null)
    {
        _svc = svc;
        // With no options given, every optional section (open at login, dock, diagnostics,
        // Markdown, sharing) stays off the page.
        _options = options ?? new AccountOptions();
        _profile = svc?.Profile;
        Background = new SolidColorBrush(Tokens.AppBg);

        _root = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        _scroll = new ScrollViewer
        {
            Content = _root,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        Content = _scroll;
        // Width changes go through Relayout without forcing, so the page is rebuilt only when the
        // layout key changes.
        _scroll.SizeChanged += (_, _) => Relayout(false);

        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(RefreshSeconds) };
        _refresh.Tick += (_, _) => RefreshData();

        _life = life;
        // One delegate instance is kept so FollowExit can unsubscribe the same handler it
        // subscribed.
        _onExiting = () => _refresh.Stop();
        AttachedToVisualTree += (_, _) =>
        {
            // The timer starts only for a signed-in view; after a sign-out, re-attaching the view
            // does not resume refreshes.
            if (_profile != null) _refresh.Start();
            FollowExit(true);
        };
        // Leaving the visual tree stops refreshes and drops the shell's exit subscription, so a
        // detached view holds no timer work.
        DetachedFromVisualTree += (_, _) => { _refresh.Stop(); FollowExit(false); };

        // The first build runs before any data arrives, so the date shows "..." and the sessions
        // row is hidden until answers come in.
        Relayout(true);
        if (_profile != null) RefreshData();
    }

    private readonly AccountOptions _options;
    private readonly IShellLifecycle? _life;
    private readonly Action _onExiting;

    private void FollowExit(bool inTree)
    {
        if (_life == null) return;
        // Removing before adding keeps at most one subscription, even when the view is attached
        // several times.
        _life.Exiting -= _onExiting;
        if (inTree) _life.Exiting += _onExiting;
    }

    public void RefreshData()
    {
        // Signed out or without a service, no loads start and DataReads stays unchanged.
        if (_svc == null || _profile == null) return;
        DataReads++;
        LoadMemberSince();
        LoadSessions();
        LoadLanguage();
    }

    /// <summary>Whose account is on screen: the transport's user id.</summary>
    private string? Who => _svc?.Profile is { } p ? p.UserId ?? "" : null;

    /// <summary>True while the answer belongs to the request that
    /// asked it, to that account, and the account still signs in.</summary>
    private bool Current(int gen, string? who) =>
        gen == _gen && _profile != null && who != null && who == Who;

    private async void LoadMemberSince()
    {
        // A member-since read already in flight makes this call a no-op instead of queuing another
        // one.
        if (_memberBusy) return;
        _memberBusy = true;
        var gen = _gen;
        var who = Who;
        string value;
        // A null answer or a failure both show "-", so the field never stays at "..." once a read
        // completes.
        try { value = await _svc!.MemberSinceAsync() ?? "-"; }
        catch { value = "-"; }
        // A stale answer returns without clearing the busy flag: SignOutHere already cleared it,
        // and a newer load may have set it since.
        if (gen != _gen) return;
        _memberBusy = false;
        // The answer is also dropped if the service now reports a different user than at the
        // start, even within the same generation.
        if (!Current(gen, who)) return;
        _memberSince = value;
        ShowMemberSince();
    }

    private void LoadSessions()
    {
        // Requests during a running load are folded into one follow-up load instead of running in
        // parallel.
        if (_sessBusy) { _sessAgain = true; return; }
        LoadSessionsNow();
    }

    private async void LoadSessionsNow()
    {
        _sessBusy = true;
        // Cleared here, so only requests made during this await trigger the follow-up at the end.
        _sessAgain = false;
        var gen = _gen;
        var who = Who;
        SessionsResult result;
        try { result = await _svc!.OtherSessionsAsync(); }
        catch { result = new SessionsResult { FailureText = AccountTexts.OtherSessionsFailureText(null) }; }
        // After a sign-out the answer is dropped, and the busy flag is left to SignOutHere and any
        // newer load.
        if (gen != _gen) return;
        _sessBusy = false;
        // An awaited null result is treated like a failure, so SessionsControl always gets failure
        // text to show.
        result ??= new SessionsResult { FailureText = AccountTexts.OtherSessionsFailureText(null) };
        // A deleted-account answer is acted on before the user-id check, as long as someone is
        // still signed in on this page.
        if (result.AccountDeletedText != null && _profile != null)
        {
            _sessions = result;
            // The rebuild must run while _profile is still set, so the page shows the
            // deleted-account text; SignOutHere then only disables it instead of clearing it.
            Relayout(true);
            SignOutHere(clearPage: false);
            return;
        }
        if (!Current(gen, who)) return;
        // Rebuilds only when the signature differs; identical answers on later ticks leave the
        // page and its controls untouched.
        var changed = _sessions == null || SessionsSig(_sessions) != SessionsSig(result);
        _sessions = result;
        if (changed) { SessionBuilds++; Relayout(true); }
        // Runs the queued reload, for example after the sessions dialog reported a change while
        // this load was running.
        if (_sessAgain) LoadSessions();
    }

    internal int SessionBuilds { get; private set; }

    /// <summary>Everything the sessions page is made of.</summary>
    private static string SessionsSig(SessionsResult r)
    {
        // Failure text and deleted text are joined with a control character, so moving text from
        // one field to the other changes the string.
        var s = new System.Text.StringBuilder();
        s.Append(r.FailureText ?? "").Append('\u0001').Append(r.AccountDeletedText ?? "");
        foreach (var p in r.Peers)
        {
            // Each peer starts with its own separator, so two peers differ from one peer with the
            // same values joined.
            s.Append('\u0002');
            // Every public field and property value of each peer, read by reflection, joins the
            // signature, so a change to any of them counts as a change.
            foreach (var f in typeof(SessionPeer).GetFields()) s.Append(f.GetValue(p)).Append('|');
            foreach (var f in typeof(SessionPeer).GetProperties()) s.Append(f.GetValue(p)).Append('|');
        }
        return s.ToString();
    }

    private async void LoadLanguage()
    {
        // Like the member-since read, a second language read is refused rather than queued.
        if (_langBusy) return;
        _langBusy = true;
        var gen = _gen;
        var who = Who;
        LanguageState? state;
        try { state = await _svc!.GetLanguageAsync(); }
        catch { state = null; }
        if (gen != _gen) return;
        _langBusy = false;
        if (!Current(gen, who)) return;
        // A failed or null read becomes LanguageState.Failed(null), so ApplyLanguage always gets a
        // state to show.
        ApplyLanguage(state ?? LanguageState.Failed(null));
    }

    /// <summary>
    /// Signs out on this page: drops the pending answers, stops the clock,
    /// rebuilds the page (or only disables it) and raises the sign-out.
    /// </summary>
    private void SignOutHere(bool clearPage = true)
    {
        // Bumping the generation first makes every load still in flight discard its answer.
        _gen++;
        // The busy flags are cleared because those stale loads return early without clearing them.
        _memberBusy = _sessBusy = _sessAgain = _langBusy = false;
        _profile = null;
        _refresh.Stop();
        // clearPage false keeps the current page visible but disabled, as the deleted-account path
        // needs.
        if (clearPage) Relayout(true); else IsEnabled = false;
        _svc!.RaiseSignedOut();
    }

    private string _langShown = "";
    private string _langNote = "";

    private void ApplyLanguage(LanguageState s)
    {
        // Only a successful state changes the shown language; the old-server and error branches
        // keep the previous value and only change the note.
        if (s.Ok)
        {
            _langShown = s.Language;
            _langNote = "";
        }
        else if (s.OldServer)
        {
            _langNote =
                "This GalsaTra server does not support a language yet: suggestions stay in English.";
        }
        else
        {
            _langNote = AccountTexts.LanguageReadError(s.Error);
        }
        // Passing OldServer also clears that mark after a successful read or a plain error.
        UpdateLanguage(s.OldServer);
    }

    private void UpdateLanguage(bool oldServer)
    {
        _langOld = oldServer;
        var drop = LanguageDropdown;
        // Before the first signed-in Build there is no dropdown, and the state is only stored for
        // the next build.
        if (drop == null) return;
        // With no language known yet, "en" is preselected, while the dropdown stays disabled by
        // the next line.
        drop.SetOptions(LangOptions(), _langShown.Length > 0 ? _langShown : "en");
        // Enabled only on a server with language support, with a known language and while no save
        // is running.
        drop.IsEnabled = !_langOld && _langShown.Length > 0 && !_langSaving;
        // The note and the dropdown are created together in Build, so a dropdown implies a note;
        // an empty note shows the standard explanation.
        LanguageNote!.Text = _langNote.Length > 0
            ? _langNote
            : "The language of your content: GalsaTra writes its suggestions " +
              "for you in it, and asks your agents to write plans, facts, " +
              "questions and answers in it. The app itself stays in English.";
    }

    /// <summary>One option per supported language, in a fixed order.</summary>
    private static IEnumerable<KeyValuePair<string, string>> LangOptions()
    {
        // Codes and labels are paired by index, so LanguageLabels must hold at least as many
        // entries as LanguageCodes.
        for (var i = 0; i < AccountTexts.LanguageCodes.Length; i++)
        {
            yield return new KeyValuePair<string, string>(
                AccountTexts.LanguageCodes[i], AccountTexts.LanguageLabels[i]);
        }
    }

    private async void OnLanguageChosen(string code)
    {
        // The language shown before the change, restored if the save fails.
        var prima = _langShown;
        _langSaving = true;
        // Disabled during the save so a second choice cannot start a parallel save.
        LanguageDropdown!.IsEnabled = false;
        LanguageState? state;
        try { state = await _svc!.SetLanguageAsync(code); }
        catch { state = null; }
        // A failure and a null answer are both turned into a failed state, so the code below
        // always has a state to read.
        state ??= LanguageState.Failed(null);
        _langSaving = false;
        if (state.Ok)
        {
            _langShown = state.Language;
            _langNote = "";
            // A save answer also clears the old-server mark, because UpdateLanguage is called with
            // false.
            UpdateLanguage(false);
            return;
        }
        // On failure the dropdown returns to the previous language and the note shows the save
        // error.
        _langShown = prima;
        _langNote = AccountTexts.LanguageSaveError(state);
        UpdateLanguage(false);
        if (prima.Length == 0) LanguageDropdown.IsEnabled = false;
    }

    private void ShowMemberSince()
    {
        var mb = MemberSinceBlock;
        if (mb == null) return;
        // While the date is unknown it shows "..." in the muted colour; once known, in the normal
        // text colour.
        mb.Text = _memberSince ?? "...";
        mb.Foreground = new SolidColorBrush(_memberSince == null ? Tokens.Muted : Tokens.Text);
    }

    private bool SessionsRowShown
    {
        get
        {
            var r = _sessions;
            // Shown once an answer exists and it has something to say: a successful answer with
            // zero peers hides the row.
            return r != null &&
                   (r.AccountDeletedText != null || r.FailureText != null || r.Peers.Count > 0);
        }
    }

    private void Relayout(bool force)
    {
        // Before the scroll viewer has a width, a fixed fallback width is used so the first build
        // has a column size.
        var w = _scroll.Bounds.Width > 0 ? _scroll.Bounds.Width : 904.0;
        var colW = AccountLayout.ColumnWidth(w, 1200);
        _root.Margin = new Thickness(AccountLayout.Gutter(w), 0, 0, 24);
        _root.Width = colW;
        var key = Key(colW);
        // Only the width is updated when the arrangement key is unchanged, so resizing within one
        // arrangement rebuilds nothing.
        if (!force && key == _layoutKey) { _laidW = colW; return; }
        _layoutKey = key;
        _laidW = colW;
        Build(colW);
    }

    /// <summary>
    /// Five characters: uppercase A or S when the aside columns or stacked rows apply, then 1 or 0
    /// for whether a section sentence stacks above the Logout button width, the delete button width
    /// and 160, the same widths Section checks.
    /// </summary>
    private string Key(double colW) =>
        (AccountLayout.Aside(colW) ? "A" : "a") +
        (AccountLayout.Stacked(colW) ? "S" : "s") +
        (AccountLayout.SentenceStacks(colW, BtnW("Logout", 96)) ? "1" : "0") +
        (AccountLayout.SentenceStacks(colW, BtnW("Permanently delete account", 0)) ? "1" : "0") +
        (AccountLayout.SentenceStacks(colW, 160) ? "1" : "0");

    private double _laidW = -1;

    private static double TextW(string t, double size, FontWeight w)
    {
        // Measured with the invariant culture and the given weight; the result is rounded up so
        // buttons never clip their text.
        var ft = new FormattedText(t ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), FontStyle.Normal, w, FontStretch.Normal),
            size, Brushes.Black);
        return Math.Ceiling(ft.Width);
    }

    /// <summary>
    /// Button width is the label width at size 14 plus 52, but never below min; a label measuring
    /// 50 gives max(96, 102) = 102 for Logout.
    /// </summary>
    private static double BtnW(string t, double min) => Math.Max(min, TextW(t, 14, Tokens.MediumWeight) + 52);

    private void Build(double colW)
    {
        // Every call starts a new page: the captions and titles lists are cleared and the optional
        // section references are reset before building.
        Builds++;
        ColumnW = colW;
        RowCaptions.Clear();
        SectionTitles.Clear();
        OpenAtLoginSection = null;
        DockIconRow = null;
        PerformanceDiagnostics = null;
        var page = new StackPanel();
        _root.Child = page;
        // Signed out, the page is left as an empty panel and TitleBlock is null.
        if (_profile == null)
        {
            TitleBlock = null;
            return;
        }

        var aside = AccountLayout.Aside(colW);
        var stacked = AccountLayout.Stacked(colW);
        SideColumns = aside;
        StackedRows = stacked;
        var asideW = AccountLayout.AsideW(colW);
        AccountLayout.ContentX(colW);

        TitleBlock = new TextBlock
        {
            Text = "Account",
            FontSize = AccountLayout.TitleSize(colW),
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Tokens.Heading),
            TextWrapping = TextWrapping.Wrap,
        };
        page.Children.Add(TitleBlock);

        var profileGrid = new Grid { Margin = new Thickness(0, 36, 0, 0) };
        // With aside columns, the profile grid gets a fixed side column, a 48-wide gap and the
        // rest, with the main content in the third column.
        if (aside)
        {
            profileGrid.ColumnDefinitions = new ColumnDefinitions(
                asideW.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",48,*");
        }
        if (aside)
        {
            var side = new StackPanel();
            side.Children.Add(H4("Profile"));
            side.Children.Add(new TextBlock
            {
                Text = "Your GalsaTra account and the PCs signed in to it.",
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Muted),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
            profileGrid.Children.Add(side);
        }

        var main = new StackPanel();
        if (aside) Grid.SetColumn(main, 2);
        profileGrid.Children.Add(main);
        page.Children.Add(profileGrid);

        var name = AccountTexts.FullName(_profile);
        // The full name is preferred; an empty name falls back to the email, and the avatar is
        // built from the same text.
        var display = name.Length > 0 ? name : _profile.Email ?? "";
        // Avatar of 52, a 16 gap, the names filling the rest, and the edit link sized to its
        // content.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("52,16,*,Auto") };
        AvatarControl = new Avatar(display, 52) { VerticalAlignment = VerticalAlignment.Top };
        header.Children.Add(AvatarControl);

        var names = new StackPanel { Margin = new Thickness(0, 3, 16, 0) };
        NameBlock = new TextBlock
        {
            Text = display,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Tokens.Heading),
            TextWrapping = TextWrapping.Wrap,
        };
        EmailBlock = new TextBlock
        {
            Text = _profile.Email ?? "",
            FontSize = 14,
            Foreground = new SolidColorBrush(Tokens.Muted),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 1, 0, 0),
        };
        // The email is trimmed with an ellipsis, so the tooltip carries the full address.
        ToolTip.SetTip(EmailBlock, _profile.Email ?? "");
        names.Children.Add(NameBlock);
        names.Children.Add(EmailBlock);
        Grid.SetColumn(names, 2);
        header.Children.Add(names);

        EditProfileLink = new TextLink("Edit profile")
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        EditProfileLink.Clicked += () => OpenProfileDialog();
        Grid.SetColumn(EditProfileLink, 3);
        header.Children.Add(EditProfileLink);
        main.Children.Add(header);

        main.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Tokens.Border),
            Margin = new Thickness(0, 22, 0, 20),
        });

        var rowsPanel = new StackPanel();
        main.Children.Add(rowsPanel);

        var rows = new List<Control>();
        rows.Add(Row("Current device", ValueBlock(_profile.MachineLabel), stacked));
        SessionsValue = null;
        ManageSessionsLink = null;
        // The row exists only when SessionsRowShown, so the two session controls are null on other
        // builds.
        if (SessionsRowShown)
        {
            rows.Add(Row("Other sessions", SessionsControl(), stacked));
        }
        if (AccountTexts.HasPhone(_profile))
        {
            rows.Add(Row("Phone", ValueBlock(_profile.Phone), stacked));
        }
        // Built from the last known date, so a rebuild keeps the loaded value instead of going
        // back to "...".
        MemberSinceBlock = ValueBlock(_memberSince ?? "...");
        ShowMemberSince();
        rows.Add(Row("Member since", MemberSinceBlock, stacked));

        // An empty or missing user id shows a dash, and the copy button then copies nothing.
        SupportIdBlock = ValueBlock(string.IsNullOrEmpty(_profile.UserId) ? "—" : _profile.UserId);
        SupportCopy = new CopyButton("Support ID")
        {
            Margin = new Thickness(6, -3, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        SupportCopy.Clicked += () => CopySupportId();
        var supportLine = new StackPanel { Orientation = Orientation.Horizontal };
        supportLine.Children.Add(SupportIdBlock);
        supportLine.Children.Add(SupportCopy);
        rows.Add(Row("Support ID", supportLine, stacked));

        for (var u = 0; u < rows.Count; u++)
        {
            // Every row but the last gets 12 below it; with four rows the first three get 12 and
            // the last gets 0.
            rows[u].Margin = new Thickness(0, 0, 0, u < rows.Count - 1 ? 12 : 0);
            rowsPanel.Children.Add(rows[u]);
        }

        // Gap above each following section: 40 in the aside arrangement, 44 otherwise.
        double gap = aside ? 40 : 44;

        LanguageDropdown = new FilterDropdown("Language");
        LanguageDropdown.Changed += code => OnLanguageChosen(code);
        LanguageNote = new TextBlock();
        _languageSection = Section(colW, "Language",
            "The language of your content: GalsaTra writes its suggestions " +
            "for you in it, and asks your agents to write plans, facts, " +
            "questions and answers in it. The app itself stays in English.",
            LanguageDropdown, LanguageNote, gap, false);
        page.Children.Add(_languageSection);
        // Reapplies the stored language state to the new dropdown and note, keeping the old-server
        // mark from before the rebuild.
        UpdateLanguage(_langOld);

        var openAtLogin = _options.OpenAtLogin;
        // The open-at-login section appears only when its option exists and reports itself
        // visible.
        if (openAtLogin != null && openAtLogin.Visible)
        {
            var control = new OpenAtLoginControl(openAtLogin);
            OpenAtLoginSection = control;
            page.Children.Add(Section(colW, "Open at login", control.SectionText, control, control.Note, gap, false));
        }
        if (_options.DockIcon != null)
        {
            DockIconRow = DockIconOption.CreateRow(_options.DockIcon);
            page.Children.Add(Section(colW, "Dock",
                "Whether GalsaTra keeps its icon in the Dock while its window is closed.",
                DockIconRow, new TextBlock(), gap, true));
        }
        if (_options.WorkloadDiagnostics != null)
        {
            PerformanceDiagnostics = new PerformanceDiagnosticsRow(_options.WorkloadDiagnostics, WorkloadDiagnosticsOption.Supported);
            page.Children.Add(Section(colW, "Performance diagnostics",
                "How GalsaTra measures the work that agents run on this computer.",
                PerformanceDiagnostics, new TextBlock(), gap, true));
        }
        if (_options.MarkdownHarvest != null)
        {
            MarkdownHarvest = new MarkdownHarvestRow(_options.MarkdownHarvest, _options.MarkdownHarvestStatus);
            page.Children.Add(Section(colW, "Markdown files", MarkdownHarvestText,
                MarkdownHarvest, new TextBlock(), gap, true));
        }
        if (_options.HarvestSharing != null)
        {
            // Both sharing sections depend on the same option and appear together, "Your files in
            // the projects" first.
            MyMemories = new MyMemoriesRow(_options.HarvestSharing);
            page.Children.Add(Section(colW, "Your files in the projects",
                "The files collected from your computers that are in a project's memory, " +
                "also in projects you are no longer in. Only yours.",
                MyMemories, new TextBlock(), gap, true));
        }
        if (_options.HarvestSharing != null)
        {
            HarvestSharing = new HarvestSharingRow(_options.HarvestSharing, null);
            page.Children.Add(Section(colW, "Sharing your notes",
                "What your agents propose from your Markdown files, and who can read those files.",
                HarvestSharing, new TextBlock(), gap, true));
        }

        LogoutButton = new Button { Content = "Logout", Width = BtnW("Logout", 96) };
        LogoutButton.Classes.Add("default");
        // The handler awaits AskLogout, so the whole confirm-and-sign-out sequence runs on the UI
        // thread.
        LogoutButton.Click += async (_, _) => await AskLogout();
        page.Children.Add(Section(colW, "Session", "Sign out of GalsaTra on this PC.",
            LogoutButton, new TextBlock(), gap, false));

        DeleteButton = new Button
        {
            Content = "Permanently delete account",
            Width = BtnW("Permanently delete account", 0),
        };
        DeleteButton.Classes.Add("danger");
        DeleteButton.Click += (_, _) => OpenDeleteDialog();
        page.Children.Add(Section(colW, "Delete account",
            "Delete your GalsaTra account and sign out everywhere. This cannot be undone.",
            DeleteButton, new TextBlock(), gap, false));
    }

    internal void ScrollToTheOptionsForTests()
    {
        // Nothing happens before a signed-in build has created the language section.
        var section = _languageSection;
        if (section == null) return;
        var at = section.TranslatePoint(new Point(0, 0), _root);
        if (at.HasValue)
        {
            // Scrolls so the language section sits at the top, clamped at 0 so the offset is never
            // negative.
            _scroll.Offset = new Vector(0, Math.Max(0, at.Value.Y));
        }
    }

    private static TextBlock H4(string t) => new TextBlock
    {
        Text = t,
        FontSize = 18,
        FontWeight = FontWeight.Bold,
        Foreground = new SolidColorBrush(Tokens.Heading),
        TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock ValueBlock(string? v) => new TextBlock
    {
        Text = AccountTexts.ValueOrDash(v),
        FontSize = 14,
        FontWeight = Tokens.MediumWeight,
        Foreground = new SolidColorBrush(Tokens.Text),
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Top,
    };

    private Control Row(string caption, Control value, bool stacked)
    {
        // Captions are recorded in build order, matching the order the rows appear on the page.
        RowCaptions.Add(caption);
        var label = new TextBlock
        {
            Text = caption,
            FontSize = 14,
            Foreground = new SolidColorBrush(Tokens.Muted),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, stacked ? 0 : 12, 0),
        };
        var row = new Grid { MinHeight = 22 };
        // Stacked rows put the caption above the value with 5 below it; otherwise the caption
        // takes a fixed 170 column and the value the rest.
        if (stacked)
        {
            row.RowDefinitions = new RowDefinitions("Auto,Auto");
            label.Margin = new Thickness(0, 0, 0, 5);
            Grid.SetRow(value, 1);
        }
        else
        {
            row.ColumnDefinitions = new ColumnDefinitions("170,*");
            Grid.SetColumn(value, 1);
        }
        row.Children.Add(label);
        row.Children.Add(value);
        return row;
    }

    private Control SessionsControl()
    {
        // Only called when SessionsRowShown is true, so an answer exists here.
        var r = _sessions!;
        // Deleted-account text wins over failure text, which wins over the peer list; only the
        // peer list gets the manage link.
        if (r.AccountDeletedText != null)
        {
            SessionsValue = new TextBlock
            {
                Text = r.AccountDeletedText,
                FontSize = 14,
                FontWeight = Tokens.MediumWeight,
                Foreground = new SolidColorBrush(Tokens.Danger),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            return SessionsValue;
        }
        if (r.FailureText != null)
        {
            SessionsValue = new TextBlock
            {
                Text = r.FailureText,
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Muted),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The failure text can be trimmed, so the tooltip shows it in full.
            ToolTip.SetTip(SessionsValue, r.FailureText);
            return SessionsValue;
        }

        var line = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        SessionsValue = new TextBlock
        {
            Text = AccountTexts.OtherSessionsSummary(r.Peers),
            FontSize = 14,
            FontWeight = Tokens.MediumWeight,
            Foreground = new SolidColorBrush(Tokens.Text),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        ToolTip.SetTip(SessionsValue, AccountTexts.SessionsTooltip(r.Peers));
        ManageSessionsLink = new TextLink("Manage sessions") { Margin = new Thickness(14, 0, 0, 0) };
        ManageSessionsLink.Clicked += () => OpenSessionsDialog();
        Grid.SetColumn(ManageSessionsLink, 1);
        line.Children.Add(SessionsValue);
        line.Children.Add(ManageSessionsLink);
        return line;
    }

    private Control Section(double colW, string title, string text, Control action, TextBlock textBlock,
        double gapBefore, bool actionBelow = false)
    {
        // The given text block is filled in place, so the caller keeps its reference (for example
        // LanguageNote) to the block shown on the page.
        SectionTitles.Add(title);
        textBlock.Text = text;
        textBlock.FontSize = 14;
        textBlock.Foreground = new SolidColorBrush(Tokens.Text);
        textBlock.TextWrapping = TextWrapping.Wrap;
        var heading = H4(title);

        // The aside arrangement draws the rule above the section, the heading and text on the left
        // and the action in the third column, whatever the action's width.
        if (AccountLayout.Aside(colW))
        {
            var block = new StackPanel { Margin = new Thickness(0, gapBefore, 0, 0) };
            block.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(Tokens.Border),
            });
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions(
                    AccountLayout.AsideW(colW).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",48,*"),
                Margin = new Thickness(0, 32, 0, 0),
            };
            var left = new StackPanel();
            left.Children.Add(heading);
            textBlock.Margin = new Thickness(0, 8, 0, 0);
            left.Children.Add(textBlock);
            grid.Children.Add(left);
            action.HorizontalAlignment = HorizontalAlignment.Left;
            action.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(action, 2);
            grid.Children.Add(action);
            block.Children.Add(grid);
            return block;
        }

        var panel = new StackPanel { Margin = new Thickness(0, gapBefore, 0, 0) };
        panel.Children.Add(heading);
        panel.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush(Tokens.Border),
            Margin = new Thickness(0, 10, 0, 18),
        });
        // Width used to decide stacking: a button's own width, else an explicit control width,
        // else 160, which matches the last width in Key.
        var actionW = action is Button button
            ? button.Width
            : action.Width > 0 && !double.IsNaN(action.Width) ? action.Width : 160;
        // Below-placed actions always stack; others stack only when the sentence cannot share a
        // line with the action at this column width.
        if (actionBelow || AccountLayout.SentenceStacks(colW, actionW))
        {
            panel.Children.Add(textBlock);
            action.HorizontalAlignment = HorizontalAlignment.Left;
            action.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(action);
        }
        else
        {
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            textBlock.VerticalAlignment = VerticalAlignment.Center;
            textBlock.Margin = new Thickness(0, 0, 30, 0);
            action.VerticalAlignment = VerticalAlignment.Center;
            action.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(action, 1);
            line.Children.Add(textBlock);
            line.Children.Add(action);
            panel.Children.Add(line);
        }
        return panel;
    }

    private async void CopySupportId()
    {
        var value = _profile?.UserId;
        // Without a user id or a built block there is nothing to copy or to confirm.
        if (string.IsNullOrEmpty(value) || SupportIdBlock == null) return;
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            // Clipboard errors are swallowed, and the "Copied" feedback below is shown even when
            // no clipboard was found.
            if (clipboard != null) await clipboard.SetTextAsync(value);
        }
        catch
        {
        }
        var block = SupportIdBlock;
        block.Text = "Copied ✓";
        block.Foreground = new SolidColorBrush(Tokens.Primary);
        // After 1.5 seconds the block that was changed gets back the copied value and the normal
        // colour; the timer stops itself after one tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            block.Text = value;
            block.Foreground = new SolidColorBrush(Tokens.Text);
        };
        timer.Start();
    }

    public async Task AskLogout()
    {
        var ok = await StyledDialog.Confirm(this, "Logout",
            "Do you want to logout from GalsaTra on this PC? Your projects, chats and activity stay online " +
            "in your account. On this PC the open sessions of the AI agents are closed (revoked), the agents " +
            "lose access until you sign in again, and their session folders are deleted. What stays here is " +
            "only GalsaTra's settings and diagnostics, the list of your projects, GalsaTra's registration in " +
            "your AI clients (Claude, Codex), and any file an agent left in the exchange folder (agent_io).",
            "Logout", "Cancel", DialogButtonKind.Secondary);
        // Cancelling leaves everything as it was.
        if (!ok) return;
        // The page is disabled while the logout call runs; a failing call is ignored and the
        // sign-out still happens locally.
        IsEnabled = false;
        try { await _svc.LogoutAsync(); }
        catch { }
        // Re-enabled before SignOutHere, which then clears the page and raises the sign-out.
        IsEnabled = true;
        SignOutHere(true);
    }

    public SessionsDialog? OpenSessionsDialog()
    {
        if (_profile == null) return null;
        // The dialog gets the last known peers, which may be null before the first sessions
        // answer.
        var dlg = new SessionsDialog(_svc, _profile.MachineLabel, _sessions?.Peers);
        dlg.ShowOver(this).ContinueWith(_ =>
        {
            // Runs on the UI thread after the dialog closes; a change reloads the sessions, or
            // queues a reload if one is already running.
            if (dlg.Changed) LoadSessions();
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return dlg;
    }

    public EditProfileDialog? OpenProfileDialog(Func<double>? clock = null)
    {
        if (_profile == null) return null;
        var dlg = new EditProfileDialog(_svc, clock);
        dlg.ShowOver(this).ContinueWith(_ =>
        {
            // When nothing changed, the page and the profile are left as they are.
            if (!dlg.ProfileChanged) return;
            // The profile is read again from the service before the forced rebuild, so the header
            // shows the edited values.
            _profile = _svc.Profile;
            Relayout(true);
            _svc.RaiseProfileChanged();
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return dlg;
    }

    public DeleteAccountDialog? OpenDeleteDialog()
    {
        if (_profile == null) return null;
        var dlg = new DeleteAccountDialog(_svc, _profile.Email);
        dlg.ShowOver(this).ContinueWith(async _ =>
        {
            var final = dlg.Final;
            // A null Final means the dialog closed without a delete attempt, and nothing happens.
            if (final == null) return;
            // A plain failure is explained in a warning first; an answer saying the account is
            // already deleted goes straight to sign-out.
            if (!final.Ok && !_svc.IsAccountDeletedResponse(final))
            {
                await StyledDialog.Warn(this, "Account not deleted",
                    AccountTexts.AccountNotDeletedBody(final.Describe()));
            }
            // Reached for success and for every failure with a result, so any completed attempt
            // signs this page out.
            SignOutHere(true);
        }, TaskScheduler.FromCurrentSynchronizationContext());
        return dlg;
    }
}
