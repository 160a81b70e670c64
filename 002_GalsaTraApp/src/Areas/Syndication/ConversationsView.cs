using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Styling;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>The Chats screen between a project's team and its agents: the chats, the
/// drawer with one chat, and the manager's question. Purely presentational: the calls
/// it makes are run wherever the app asks (<see cref="RunInline"/> in tests).</summary>
public sealed class ConversationsView : DockPanel
{
    /// <summary>
    /// Size of one page of messages: a chat with more than 80 messages opens at its last 60, and
    /// each `ShowEarlier` adds 60 more on top. For example, 200 messages open at index 140, then at
    /// 80, then at 20, then at 0.
    /// </summary>
    public const int ChatPage = 60;

    /// <summary>
    /// The chat service; the code checks it for null before the list, detail and suggestion loads,
    /// and a null service leaves the list on its loading state.
    /// </summary>
    readonly ISyndicationService _svc;
    /// <summary>
    /// The suggestions service; when it is null, suggestions are never fetched and dismissing does
    /// nothing.
    /// </summary>
    readonly ISuggestionsService _sug;
    /// <summary>
    /// File picker, save dialog and file access; when it is null, attaching and downloading return
    /// at once.
    /// </summary>
    readonly ISyndicationFiles _files;
    /// <summary>
    /// The stage stacks the scrolling list and the drawer in one `Panel`, so the drawer overlays or
    /// sits beside the list.
    /// </summary>
    readonly Panel _stage;
    readonly ScrollViewer _scroll;
    /// <summary>
    /// Vertical panel holding the header, search, tab bar and list; `RenderNow` empties and refills
    /// it, and resets its margin and width to the computed column.
    /// </summary>
    readonly StackPanel _content;
    /// <summary>
    /// One `SearchBox` instance survives every render; `RenderNow` moves it into the new content
    /// and restores its focus and caret.
    /// </summary>
    readonly SearchBox _search;
    /// <summary>
    /// Debounce timer for typing; each change restarts it, and its tick applies the box text as the
    /// query.
    /// </summary>
    readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Fires only when a list request has not answered within 15 seconds; `Fetch` starts it and the
    /// answer stops it.
    /// </summary>
    readonly DispatcherTimer _listTimeout;
    /// <summary>
    /// Increases with each list request and on timeout or account change; an answer whose number is
    /// no longer current is still shown but no longer clears `_fetching` or triggers the pending
    /// refetch.
    /// </summary>
    int _fetchSeq;
    /// <summary>
    /// The single composer moves between the chat drawer and the new-question drawer; `_mode`
    /// decides where its text and files go.
    /// </summary>
    readonly ChatComposer _composer;
    readonly ChatDrawer _drawer;
    /// <summary>
    /// Store shared with the app, holding per-person drafts, picks, send state and the ask form, so
    /// they outlive this view.
    /// </summary>
    readonly ConversationDrafts _store;
    /// <summary>
    /// Same dictionary as the store's drafts, keyed by `DK` (lowercase project, "|", chat id).
    /// </summary>
    readonly Dictionary<string, string> _drafts;
    /// <summary>
    /// Same dictionary as the store's picked files, keyed by `DK`; entries are removed when their
    /// list becomes empty.
    /// </summary>
    readonly Dictionary<string, List<ChatModel.Pick>> _picks;
    /// <summary>
    /// Id under which a new chat's files are kept before the chat exists; with `DK` the key
    /// becomes, for example, "proj|+new".
    /// </summary>
    public const string NewFilesKey = "+new";

    /// <summary>The screen holds what it cannot send yet in this store, under the project.
    /// View state (query, cached lists, rows, detail, retry counters): life-of-the-page,
    /// rebuilt as it searches.</summary>
    // Life of the page: the composer's in-flight send, and the answerer item the drawer
    // shows as its subject. The drafts, their files, and the ask form's subject / target
    // / body / attached suggestion live in the store, under the project.
    bool _sending { get => _store.Sending; set => _store.Sending = value; }
    /// <summary>
    /// These properties forward to the store and turn null into an empty string, so comparisons
    /// such as `_sendReqFor != key` never meet null.
    /// </summary>
    string _sendReq { get => _store.SendReq ?? ""; set => _store.SendReq = value ?? ""; }
    string _sendReqFor { get => _store.SendReqFor ?? ""; set => _store.SendReqFor = value ?? ""; }
    /// <summary>
    /// Upload limits from the last list or chat answer; while it is null, attaching is refused and
    /// replies go out without files.
    /// </summary>
    ChatModel.Limits _limits;
    /// <summary>
    /// The chosen receiver of a new question; null means none is chosen yet, and `SendNew` then
    /// refuses with an error.
    /// </summary>
    ChatModel.Target _askTo { get => _store.AskTo; set => _store.AskTo = value; }
    string _askSubject { get => _store.AskSubject ?? ""; set => _store.AskSubject = value ?? ""; }
    string _askBody { get => _store.AskBody ?? ""; set => _store.AskBody = value ?? ""; }
    /// <summary>
    /// Id of the suggestion the ask form was filled from; after a successful send it is accepted on
    /// the suggestions service.
    /// </summary>
    string _askFromSuggestion { get => _store.AskFromSuggestion ?? ""; set => _store.AskFromSuggestion = value ?? ""; }

    /// <summary>Runs the calls where they stand (tests), so no assertion depends on a
    /// timer.</summary>
    public bool RunInline { get; set; }

    /// <summary>Turns a project and a number into the object it stands for, if the app can
    /// open it. Null leaves codes unresolved.</summary>
    public IConversationCodes Codes { get; set; }

    /// <summary>Asked to open an object this screen cannot show — another project's —
    /// with its project and id (empty id: open that project). The app wires it to the
    /// project's own screen: that is where a second project opens.</summary>
    public Action<string, string> OpenElsewhere { get; set; }
    /// <summary>
    /// Download status lines keyed by `NoteKey` (project, chat, message, attachment), shown under
    /// the attachment by its bubble.
    /// </summary>
    readonly Dictionary<string, ChatModel.AttachNote> _notes = new(StringComparer.Ordinal);
    /// <summary>
    /// Topic id mapped to the topic's `LastUtc` when this session marked it read; `RowUnread` uses
    /// it so a row turns read even before the server's list says so.
    /// </summary>
    readonly Dictionary<string, DateTime> _readAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of messages toggled to show their original text; cleared when another project opens.
    /// </summary>
    readonly HashSet<string> _showOriginal = new(StringComparer.Ordinal);

    /// <summary>
    /// The open project; empty until `Open` and after an account change, and many methods return
    /// early on empty.
    /// </summary>
    string _site = "";
    /// <summary>
    /// Replaced with a copy on every change, never mutated, so a running fetch keeps the query it
    /// captured.
    /// </summary>
    ChatModel.Query _query = new();
    /// <summary>
    /// The last successful list, possibly from the cache; null shows the loading or error state.
    /// </summary>
    ChatModel.ListResult _last;
    /// <summary>
    /// Changed only on account change; `Run` drops any answer started under an older value.
    /// </summary>
    int _gen;
    /// <summary>
    /// Signature of what the list last rendered; `AcceptList` skips `Render` when a new answer
    /// produces the same one.
    /// </summary>
    string _shownSig = "";
    /// <summary>
    /// List error text; null means no error, which `BuildList` relies on to show loading.
    /// </summary>
    string _listErr;
    /// <summary>
    /// True when the failure says the server is too old; the error page then shows without a title.
    /// </summary>
    bool _listOld;
    /// <summary>
    /// Name of the list's current state (loading, error, empty, content, timeout), set by
    /// `BuildList` and read through `StateName`.
    /// </summary>
    string _state = "loading";
    /// <summary>
    /// What the drawer shows: "", "chat", "new", "suggestions", "dismissed" or "deleted".
    /// </summary>
    string _mode = "";
    /// <summary>
    /// The chat in the drawer; it may briefly hold a topic code until `AcceptDetail` swaps in the
    /// chat's id.
    /// </summary>
    string _openId = "";
    ChatModel.Detail _detail;
    string _detailErr = "";
    /// <summary>
    /// Signature of the detail last shown; `AcceptDetail` skips the drawer rebuild when a new
    /// answer matches it.
    /// </summary>
    string _detailSig = "";
    /// <summary>
    /// Id of the message whose delete confirmation is showing; empty when none is.
    /// </summary>
    string _confirmMsg = "";
    /// <summary>
    /// The search text when the chat was opened, used to find and highlight the matching message.
    /// </summary>
    string _hitQuery = "";
    /// <summary>
    /// Id of the message that search resolved to; empty when no search was active or nothing
    /// matched.
    /// </summary>
    string _hitId = "";
    string _askErr = "";
    /// <summary>
    /// Id of the deleted chat whose permanent-delete confirmation is showing.
    /// </summary>
    string _purgeAsk = "";
    string _deletedMsg = "";
    /// <summary>
    /// The deleted-chats answer; null shows loading in that drawer.
    /// </summary>
    ChatModel.DeletedResult _deleted;
    List<ChatModel.Suggestion> _sugItems = new();
    string _sugError = "";
    /// <summary>
    /// Count of dismissed suggestions as reported by the server, changed locally on dismiss and on
    /// a failed dismiss.
    /// </summary>
    int _sugDismissed;
    bool _sugLoaded;
    /// <summary>
    /// Suggestion ids currently shown in full; toggled by clicking the subject or the question.
    /// </summary>
    readonly HashSet<string> _sugExpanded = new(StringComparer.Ordinal);
    List<ChatModel.DismissedItem> _disItems = new();
    bool _disLoaded;
    bool _disLoading;
    string _disError = "";
    string _disNote = "";
    string _disConfirm = "";
    /// <summary>
    /// Count of permanently deleted dismissed suggestions, raised before the server confirms and
    /// lowered again on failure.
    /// </summary>
    int _disDeleted;
    /// <summary>
    /// Stage width from the last `SizeChanged`; 0 until the first layout, and sizing code then uses
    /// 904 in its place.
    /// </summary>
    double _pageW;
    readonly List<ChatRowView> _rows = new();
    readonly List<ChatBubbleView> _bubbles = new();
    /// <summary>
    /// Column position and width as last computed by `Column`; `OnStageSize` compares against them
    /// to decide whether to re-render.
    /// </summary>
    double _colX = 30;
    double _colW = 600;
    TextBlock _titleLabel;
    TextBox _askSubjectBox;
    FilterDropdown _askToBox;
    FilterDropdown _filtersBox;
    ChoiceTabs _tabs;
    Control _sugLink;
    Control _askBtn;
    IconButtonSn _pageMenu;
    /// <summary>
    /// Set when a chat opens while a search is active; the first good detail scrolls to the match
    /// once and clears it.
    /// </summary>
    bool _hitScroll;
    /// <summary>
    /// True while a list request is outstanding; `_refetch` records that another was asked for in
    /// the meantime.
    /// </summary>
    bool _fetching;
    bool _refetch;
    /// <summary>
    /// The same single-flight pair for the chat detail, bound to `_detailFor`.
    /// </summary>
    bool _detailFetching;
    bool _detailRefetch;
    /// <summary>
    /// Whether the drawer shows the delete-chat warning at its top.
    /// </summary>
    bool _confirmDelete;
    /// <summary>
    /// Query key whose request timed out; the timeout page shows only while the current query has
    /// this key.
    /// </summary>
    string _timedOutKey = "";
    /// <summary>
    /// Key of the last query that got any answer; `UpdateBusy` shows the spinner until the current
    /// key appears here or times out.
    /// </summary>
    string _answeredKey = "";
    string _detailFor = "";
    /// <summary>
    /// True while `_last` came from the cache rather than the server; `CachedGone` rechecks only in
    /// that case.
    /// </summary>
    bool _lastCached;
    /// <summary>
    /// Increases with each detail request; an answer with an older number is dropped.
    /// </summary>
    int _detailSeq;
    /// <summary>
    /// Code resolutions from the resolve service; a null value means the code was answered as
    /// unknown.
    /// </summary>
    readonly Dictionary<string, CodeTarget> _codeHits = new(StringComparer.Ordinal);
    /// <summary>
    /// Codes already sent for resolution, so each unknown code is asked at most once unless the
    /// call failed.
    /// </summary>
    readonly HashSet<string> _codeAsked = new(StringComparer.Ordinal);

    /// <summary>Whether a code's project may be opened from outside this screen.</summary>
    public Func<string, bool> CanOpenSite { get; set; } = ConversationsDestinations.CanOpen;

    // Read-only observer for maintainers and tests: how far this screen has been told.
    public int Fetches { get; private set; }
    /// <summary>
    /// Counters of list fetches, detail fetches, renders, live notices and session changes, read by
    /// tests.
    /// </summary>
    public int DetailFetches { get; private set; }
    public int Rebuilds { get; private set; }
    public int LiveChanges { get; private set; }
    public int SessionChanges { get; private set; }
    /// <summary>
    /// The last context menu built, kept so tests can inspect it without opening it.
    /// </summary>
    public ContextMenu LastMenu { get; private set; }

    /// <summary>
    /// The header, when given, is docked on top before the stage; a `DockPanel`'s last child fills
    /// the rest by default, so the stage takes the remaining space.
    /// </summary>
    public ConversationsView(ISyndicationService svc, ISuggestionsService sug,
        ISyndicationFiles files, Control header, ConversationDrafts drafts = null)
    {
        _svc = svc;
        _sug = sug;
        _files = files;
        // The app's store survives the screen; a view built for a test keeps a
        // life-of-the-view one.
        _store = drafts ?? new ConversationDrafts();
        // The dictionaries are taken from the store after this call, and the view keeps using
        // these same objects afterwards.
        _store.ForCurrentPerson();
        _drafts = _store.Drafts;
        _picks = _store.Picks;
        Background = SynUi.B(Tokens.AppBg);
        // Adds the style that strips the border of text boxes carrying the "synbare" class.
        Styles.Add(BareTextBoxStyle());
        if (header != null)
        {
            DockPanel.SetDock(header, Dock.Top);
            Children.Add(header);
        }
        _stage = new Panel();
        _content = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(30, 24, 0, 40) };
        _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _content };
        _stage.Children.Add(_scroll);
        _drawer = new ChatDrawer();
        // Closing the drawer clears the mode, so `OpenTopicId` becomes empty and the re-render
        // drops the open row's highlight.
        _drawer.Closed += () => { _mode = ""; _confirmDelete = false; _composer.EndEdit(); Render(); };
        _stage.Children.Add(_drawer);
        Children.Add(_stage);
        _search = new SearchBox("Search chats...");
        AutomationProperties.SetName(_search, "Search chats");
        // Each typed letter waits a quarter of a second before the list reconsults:
        // one consultation for a whole word, not one for each letter.
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The tick stops the timer first, so one pause in typing applies the query exactly once.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); SetSearch(_search.Query); };
        // The list's timeout clock: it fires only if the answer never comes.
        _listTimeout = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(15000) };
        _listTimeout.Tick += (_, _) => ListTimeoutTick();
        // Each keystroke restarts the delay; `UpdateBusy` then shows busy because the box text
        // differs from the query.
        _search.QueryChanged += q => { _searchTimer.Stop(); _searchTimer.Start(); UpdateBusy(); };
        // Enter applies the query at once, without waiting for the delay.
        _search.Submitted += q => SetSearch(q);
        _composer = new ChatComposer("Write a message...");
        // A fresh view may land while this project still sends: it shows that send.
        SyncSend();
        _composer.SendRequested += t => SendFromComposer(t);
        _composer.TextEdited += t =>
        {
            // Typing while editing an existing message is not stored as the chat's draft; in the
            // new-question form the text becomes the ask body.
            if (_mode == "chat" && !_composer.Editing && _openId.Length > 0) _drafts[DK(_openId)] = t;
            else if (_mode == "new") _askBody = t;
        };
        // Cancelling an edit puts the chat's saved draft back into the box, or empties it.
        _composer.EditCancelled += () => _composer.SetDraft(_drafts.TryGetValue(DK(_openId), out var d) ? d : "");
        _composer.AttachRequested += () => PickFiles();
        _composer.RemoveRequested += p => RemoveFile(p);
        // Escape in the drawer first cancels a message edit before closing anything.
        _drawer.BeforeEscape = () => _composer.CancelEdit();
        _stage.SizeChanged += (_, e) => OnStageSize(e.NewSize.Width);
        // Reconnect the live view when attached again.
        AttachedToVisualTree += (_, _) => Hook();
        // Leaving the visual tree stops both timers and unsubscribes, so a detached view neither
        // fetches nor receives live notices; attaching again resubscribes through `Hook`.
        DetachedFromVisualTree += (_, _) => { _searchTimer.Stop(); _listTimeout.Stop(); Unhook(); };
        // Tunnel routing sees Escape before the focused child does, so the open drawer can consume
        // it.
        AddHandler(InputElement.KeyDownEvent, (s, e) =>
        {
            if (e.Key == Key.Escape && _drawer.IsOpen && _drawer.HandleEscape()) e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // The first render runs with no list and no error, so it shows the loading state.
        RenderNow();
    }

    // Session event: an identity change means another person: the loaded view still
    // shows the last one's chats, and a view that stays blank is worse than one that
    // reads again. Subscribed here to the platform event directly, and moved onto the
    // UI thread.
    void OnSessionAnyThread(object sender, CoreSessionChangedEventArgs e)
    {
        // The account flag is read on the event's thread and only the bool crosses to the UI
        // thread.
        if (e == null) return;
        var accountChange = e.AccountChanged;
        Ui(() => OnSessionChange(accountChange));
    }

    public void OnSessionChange(bool accountChanged)
    {
        // Nothing to refresh until a project has been opened.
        if (_site.Length == 0) return;
        SessionChanges++;
        // Same person: only reload the list, the open chat or deleted list, and the suggestions.
        if (!accountChanged) { OnLiveChange(""); FetchSuggestions(); return; }
        // Another person, or no sign-in at all (a sign-out is answered, not ignored).
        var site = _site;
        // Bumping the generation makes `Run` drop every answer started for the previous person.
        _gen++;
        // Codes resolved for the last person are not the new one's.
        _codeHits.Clear(); _codeAsked.Clear();
        // Clears the single-flight flags, since the answers that would have cleared them are now
        // dropped.
        _fetching = false; _refetch = false; _detailFetching = false; _detailRefetch = false;
        // Releases any running list request and hides a timeout that belonged to the previous
        // person.
        _listTimeout.Stop(); _fetchSeq++; _timedOutKey = "";
        // Two people's dismissed suggestions never join.
        _disLoading = false; _disLoaded = false; _disItems = new(); _disError = ""; _disNote = "";
        // Resets the dismissed-suggestions state together with the line before it.
        _disConfirm = ""; _disDeleted = 0;
        // The drafts, attached files and ask form belong to the person: the store lets
        // them go.
        _store.AccountChanged();
        // Pending confirmations and status lines are cleared before the store drops the previous
        // person's drafts.
        _confirmMsg = ""; _purgeAsk = ""; _deletedMsg = "";
        if (_composer.Editing) _composer.EndEdit();
        // The composer is emptied by hand because `_store.AccountChanged` does not touch controls.
        _composer.Busy = false; _composer.SetProgress(""); _composer.SetDraft("");
        _composer.SetFiles(null); _composer.SetError("");
        // Clearing the project makes `OpenAt` treat the same project as new, resetting lists,
        // filters and drawer, then refetching everything.
        _site = "";
        OpenAt(site, null);
    }

    /// <summary>
    /// Targets the `Border` named `PART_BorderElement` inside the template of text boxes with class
    /// "synbare", and gives it a transparent background and no border.
    /// </summary>
    static Style BareTextBoxStyle()
    {
        var s = new Style(x => x.OfType<TextBox>().Class("synbare").Template()
            .OfType<Border>().Name("PART_BorderElement"));
        s.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
        s.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        return s;
    }

    /// <summary>
    /// Unhooks first, so repeated attaches never subscribe twice, then marks this view as the one
    /// async completions write to.
    /// </summary>
    void Hook()
    {
        Unhook();
        _store.Live = this;
        // A send started by an earlier view may still run; the composer shows its busy state and
        // progress.
        SyncSend();
        if (_svc != null) _svc.LiveChanged += OnLive;
        CoreBoot.SessionChanged += OnSessionAnyThread;
    }

    /// <summary>
    /// Clears the store's live view only when it is this one, so a newer view stays live when an
    /// older one detaches.
    /// </summary>
    void Unhook()
    {
        if (ReferenceEquals(_store.Live, this)) _store.Live = null;
        if (_svc != null) { try { _svc.LiveChanged -= OnLive; } catch { } }
        CoreBoot.SessionChanged -= OnSessionAnyThread;
    }

    // The sending flag, the box's busy, and the progress line never travel with the
    // view: the composer of a screen born now shows what its project has going.
    void SyncSend()
    {
        // The composer's busy state and progress come from the store.
        _composer.Busy = _store.Busy;
        _composer.SetProgress(_store.Busy ? _store.Progress : "");
    }

    // The async completions and the timers outlive the view they started from:
    // every visible write goes through the live view.
    ConversationsView Page => _store.Live ?? this;
    // A completion writes to the screen only while its project is the one shown.
    bool Here(string site) => _site.Length > 0 && string.Equals(site, _site, StringComparison.OrdinalIgnoreCase);
    // The ask form's busy and its in-flight send live in the store too, under the
    // project. The screen's own flag mirrors the project's.
    void SetBusy(bool busy)
    {
        // Busy is written to both the store and the composer, so a view created during the send
        // picks it up through `SyncSend`.
        _store.Busy = busy;
        _composer.Busy = busy;
    }

    void SetProgress(string t)
    {
        // The store keeps an empty string rather than null.
        _store.Progress = t ?? "";
        _composer.SetProgress(t);
    }

    /// <summary>
    /// Records the width, repositions the drawer, and re-renders only when the column moved or
    /// resized by more than half a pixel, so small layout passes do not rebuild the list.
    /// </summary>
    void OnStageSize(double w)
    {
        _pageW = w;
        // Keep the open chat visible when the window opens wide: the narrow column
        // sets aside the strip at its right side; the list keeps its columns.
        _drawer.Place(w);
        var x0 = _colX; var w0 = _colW;
        Column(out _colX, out _colW);
        var widened = Math.Abs(x0 - _colX) > .5 || Math.Abs(w0 - _colW) > .5;
        if (widened) RenderNow();
        // An open drawer rebuilds its content at its new width.
        if (_drawer.IsOpen) _drawer.Rebuild();
    }

    // Two columns when the window allows it: the 640 reading measure alone wastes
    // everything a wide window has; the whole rectangle measures by that instead,
    // and a side-by-side chat yields its strip.
    void Column(out double x, out double w)
    {
        // `WideColumn` gives the column for the page width, using 904 before the first layout; the
        // side-by-side case then narrows it.
        SynUi.WideColumn(_pageW > 0 ? _pageW : 904, out x, out w);
        if (!SideBySide) return;
        // With the chat beside the list, the column must end 24 before the drawer. For example,
        // page 1400 and a drawer 480 wide leave 896 as the right edge.
        var reserve = _pageW - ChatDrawer.WidthFor(_pageW) - 24;
        // The right edge is never less than x + 240, so the column keeps at least 240 of width
        // even on a tight page.
        var right = Math.Max(x + 240, reserve);
        // Continuing the example with x 30 and `WideColumn` width 900: w = min(900, 896 - 30) =
        // 866.
        w = Math.Min(w, right - x);
    }

    // ---- opening and the list fetch ---------------------------------------

    public void Open(string site) { OpenAt(site, null); }

    /// <summary>
    /// A null question id becomes "", which opens the project without opening a chat.
    /// </summary>
    public void OpenQuestion(string site, string questionId) { OpenAt(site, questionId ?? ""); }

    /// <summary>
    /// Opens a project and optionally a chat. A different project (compared case-insensitively)
    /// resets every project-bound field and shows the cached list first; the same project only
    /// refetches. Either way the list and suggestions are fetched, and the chat is opened or its
    /// detail refetched.
    /// </summary>
    void OpenAt(string site, string topic)
    {
        // The project is trimmed, so " proj " and "proj" are the same project.
        site = (site ?? "").Trim();
        if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase))
        {
            // Another project: nothing of the last one's list, filters or drawer carries over.
            _site = site;
            _last = null; _listErr = null; _listOld = false; _shownSig = ""; _detailSig = "";
            _query = new ChatModel.Query();
            _search.Query = ""; _searchTimer.Stop(); _timedOutKey = "";
            _readAt.Clear(); _showOriginal.Clear();
            _deleted = null; _confirmDelete = false; _limits = null; _notes.Clear(); _askErr = "";
            // The ask form survives a switch only when the store already holds it for this
            // project, for example when returning to the project it was typed for.
            if (!string.Equals(_store.AskSite, site, StringComparison.OrdinalIgnoreCase))
            {
                _store.AskSite = site;
                _askTo = null; _askSubject = ""; _askBody = ""; _askFromSuggestion = "";
            }
            _sugItems = new(); _sugLoaded = false; _sugDismissed = 0; _sugError = ""; _sugExpanded.Clear();
            if (_drawer.IsOpen) _drawer.Close();
            _mode = ""; _openId = ""; _detail = null; _lastCached = false;
            // The last known list first; the fetch below settles it.
            if (_svc != null && _svc.SignedIn && site.Length > 0)
            {
                ChatModel.ListResult cached = null;
                // A peek that throws is treated as no cache.
                try { cached = _svc.PeekList(site, _query); } catch { }
                if (cached != null && cached.Ok)
                {
                    // A cached list is marked as such, so a later failed fetch can check whether
                    // its cache entry still exists.
                    _last = cached; _limits = cached.Limits; _lastCached = true;
                    CacheShows++;
                }
            }
            // Renders before the fetch, so the reset state (or the cached list) shows at once.
            Render();
        }
        Fetch();
        // A requested chat opens after the list fetch starts; `OpenTopic` itself starts the detail
        // fetch.
        if (!string.IsNullOrEmpty(topic)) OpenTopic(topic);
        else if (_mode == "chat" && _drawer.IsOpen) FetchDetail();
        // Suggestions are refetched on every open, including a reopen of the same project.
        FetchSuggestions();
    }

    /// <summary>Loads the first page for the current query; a second Fetch that finds
    /// one already running promises one more (never two consultations in parallel).</summary>
    void Fetch()
    {
        // The project and query are captured, so the answer is matched against what was asked, not
        // against whatever is current when it arrives.
        var site = _site; var q = _query;
        if (site.Length == 0 || _svc == null) return;
        if (!_svc.SignedIn)
        {
            // Signed out: the sign-in message goes through `AcceptList`, so it shows like any
            // other failure.
            AcceptList(site, q.Key, new ChatModel.ListResult { Error = "Sign in to GalsaTra to see the chats of this project." });
            return;
        }
        // Single flight: a second request only promises one more fetch after the running one
        // answers.
        if (_fetching) { _refetch = true; return; }
        _fetching = true; _refetch = false;
        Fetches++;
        int my = ++_fetchSeq;
        // The 15-second timeout clock starts only outside inline mode, so inline tests never
        // depend on it.
        if (!RunInline) { _listTimeout.Stop(); _listTimeout.Start(); }
        Run(() => _svc.List(site, q), r =>
        {
            // An answer after its timeout is still accepted, but no longer owns the fetch.
            if (my != _fetchSeq) { AcceptList(site, q.Key, r); return; }
            _listTimeout.Stop();
            _fetching = false;
            AcceptList(site, q.Key, r);
            // A query that changed while this fetch ran is fetched now, with the query current at
            // this moment.
            if (_refetch) { _refetch = false; Fetch(); }
        });
    }

    internal void ListTimeoutTick()
    {
        // A tick that comes after the fetch has finished does nothing.
        _listTimeout.Stop();
        if (!_fetching) return;
        // The answer never came: the fetch is released.
        _fetchSeq++;
        // Releasing `_fetching` lets the next `Fetch` start at once instead of only queuing.
        _fetching = false;
        ListTimeouts++;
        // When a newer query is already waiting, it is fetched instead of showing the timeout
        // page.
        if (_refetch) { _refetch = false; Fetch(); UpdateBusy(); return; }
        // The timeout page is tied to this query's key, so changing the search hides it.
        _timedOutKey = _query.Key;
        UpdateBusy();
        Render();
    }

    void RetryAfterTimeout()
    {
        // Clears the timeout and the error before refetching, so the list shows loading instead of
        // the timeout page.
        _timedOutKey = ""; _listErr = null;
        Render();
        Fetch();
        UpdateBusy();
    }

    internal bool ListTimeoutRunning => _listTimeout.IsEnabled;
    internal TimeSpan ListTimeoutInterval => _listTimeout.Interval;
    public int ListTimeouts { get; private set; }
    /// <summary>
    /// True only while the current query is the one that timed out.
    /// </summary>
    public bool TimedOut => _timedOutKey.Length > 0 && _timedOutKey == _query.Key;

    /// <summary>Takes a list answer for a project and query; answers for another one are
    /// ignored. A failure keeps the list already shown unless there is none, the server
    /// is too old, or the cached list is gone.</summary>
    public void AcceptList(string site, string key, ChatModel.ListResult r)
    {
        // Drops answers for another project or an older query; for example, an answer for "ab" is
        // ignored once the query is "abc".
        if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase) || key != _query.Key) return;
        // Any answer, good or failed, stops the busy spinner for this key.
        _answeredKey = key;
        _timedOutKey = "";
        if (r != null && r.Ok)
        {
            _last = r; _listErr = null; _listOld = false; _lastCached = false;
            _limits = r.Limits;
            // New limits may allow or forbid attaching in the open drawer.
            UpdateAttachAllowed();
            // The needs-reply count is passed to the service; a failure there does not stop the
            // list from showing.
            try { _svc.SetNeedsReply(site, r.NeedsReply); } catch { }
        }
        else if (_last == null || (r != null && r.OldServer) || CachedGone(site))
        {
            // A failure replaces the shown list only when there is none, the server is too old, or
            // the cached list it came from is gone; otherwise the old list stays visible.
            _listErr = r != null ? r.Error : ChatText.Unavailable;
            _listOld = r != null && r.OldServer;
            // A too-old server also drops the list, so the error page shows instead of stale rows.
            if (_listOld) _last = null;
        }
        // The same signature `RenderNow` records; an answer that changes nothing visible ends here
        // without a rebuild.
        var sig = ChatSignature.SafeOf(_last) + "|" + _listErr + "|" + LocalSig();
        UpdateBusy();
        if (sig == _shownSig) return;
        Render();
    }

    public int CacheShows { get; private set; }

    // A list shown from the cache whose cache entry has gone: the list leaves with it.
    bool CachedGone(string site)
    {
        // Only a list that came from the cache can lose its cache entry.
        if (!_lastCached) return false;
        ChatModel.ListResult cached = null;
        try { cached = _svc.PeekList(site, _query); } catch { }
        // The entry still exists: the shown list stays.
        if (cached != null) return false;
        _last = null; _lastCached = false;
        // The open chat belonged to the dropped list, so the drawer closes.
        if (_drawer.IsOpen) _drawer.Close();
        return true;
    }

    void UpdateBusy()
    {
        // `&&` binds tighter than `||`: busy while the typed text differs from the applied query,
        // or while the current key has neither answered nor timed out. For example, after query
        // "x" is answered, the spinner shows only while the box holds something else.
        var typed = (_search.Query ?? "").Trim() != (_query.Q ?? "");
        _search.Busy = _site.Length > 0 && (typed || _answeredKey != _query.Key && _timedOutKey != _query.Key);
    }

    internal bool SearchBusy => _search.Busy;
    internal bool SearchTimerRunning => _searchTimer.IsEnabled;

    /// <summary>
    /// Lets tests fire the debounce without waiting for the timer.
    /// </summary>
    internal void SearchTick()
    {
        _searchTimer.Stop();
        SetSearch(_search.Query);
    }

    // What the list shows beyond the server's answer: reads, the open chat, the timeout.
    string LocalSig()
    {
        // Built from read marks, the open chat and the timeout key, so marking a chat read,
        // opening one or timing out forces a re-render even when the server's list is unchanged.
        var sb = new System.Text.StringBuilder();
        foreach (var kv in _readAt) sb.Append(kv.Key).Append(kv.Value.Ticks);
        sb.Append('|').Append(OpenTopicId).Append('|').Append(_timedOutKey);
        return sb.ToString();
    }

    void FetchDetail()
    {
        // Needs a project, an open chat, a service and a sign-in; otherwise nothing is fetched.
        var site = _site; var id = _openId;
        if (site.Length == 0 || id.Length == 0 || _svc == null || !_svc.SignedIn) return;
        // A second request for the same chat only promises one more; a request for another chat
        // starts at once.
        if (_detailFetching && _detailFor == id) { _detailRefetch = true; return; }
        _detailFetching = true; _detailRefetch = false; _detailFor = id;
        DetailFetches++;
        // Opening another chat raises the sequence, so the first chat's answer is dropped on
        // arrival.
        int my = ++_detailSeq;
        Run(() => _svc.Get(site, id), r =>
        {
            if (my != _detailSeq) return;
            _detailFetching = false;
            AcceptDetail(site, id, r);
            // The promised refetch runs with the chat open now.
            if (_detailRefetch) { _detailRefetch = false; FetchDetail(); }
        });
    }

    public void AcceptDetail(string site, string id, ChatModel.Detail r)
    {
        // Drops answers for another project, for a drawer no longer showing a chat, or for a chat
        // no longer open.
        if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase) || _mode != "chat" || id != _openId) return;
        if (r != null && r.Ok)
        {
            _detail = r; _detailErr = "";
            // Limits are replaced only when the answer carries them.
            if (r.Limits != null) _limits = r.Limits;
            // Opened by its code: the drafts and files follow the chat's own id.
            if (r.Topic.Id.Length > 0 && r.Topic.Id != _openId)
            {
                // A chat opened by its code stored its draft and files under the code; they move
                // to the chat's real id before `_openId` changes, so they are not lost.
                if (_drafts.TryGetValue(DK(_openId), out var d))
                {
                    _drafts.Remove(DK(_openId));
                    _drafts[DK(r.Topic.Id)] = d;
                }
                if (_picks.TryGetValue(DK(_openId), out var p))
                {
                    _picks.Remove(DK(_openId));
                    _picks[DK(r.Topic.Id)] = p;
                }
                _openId = r.Topic.Id;
            }
            // Marks the chat read at its newest message, so the list row turns read.
            MarkRead(r.Topic);
        }
        else if (_detail == null || (r != null && (r.Code == "ERR_QUESTION_REMOVED" || r.Code == "ERR_QUESTION_NOT_FOUND")))
        {
            _detailErr = r != null ? r.Error : ChatText.Unavailable;
            // With a failed answer, the old detail is kept unless the chat is gone, that is,
            // unless the error code starts with "ERR_QUESTION"; then the error page replaces the
            // messages.
            if (r != null && r.Code.StartsWith("ERR_QUESTION", StringComparison.Ordinal)) _detail = null;
        }
        // The search match is chosen once, from the first good answer after opening.
        if (r != null && r.Ok && _hitScroll && _hitId.Length == 0) _hitId = FirstHit(r.Messages, _hitQuery);
        // Same detail and error as shown: no rebuild.
        if (ChatSignature.SafeOf(_detail) + "|" + _detailErr == _detailSig) return;
        ShowChat();
        if (_hitScroll && _detail != null && _detail.Ok)
        {
            // Scrolls to the match once per opening, then clears the flag.
            _hitScroll = false;
            foreach (var b in _bubbles)
            {
                // Brings the matching bubble into view, passing 16 to `ScrollToShow`.
                if (b.Message.Id == _hitId && _hitId.Length > 0) { _drawer.ScrollToShow(b, 16); break; }
            }
        }
        // The list re-renders so the row's read state and the open-row highlight follow the chat.
        if (_last != null) Render();
    }

    ChatModel.Topic FindTopic(string id)
    {
        if (_last == null) return null;
        // A topic matches by id or by its code, so a code opens the chat it names.
        foreach (var t in _last.Topics) if (t.Id == id || t.Code == id) return t;
        return null;
    }

    // ---- search and filters -----------------------------------------------

    public void SetSearch(string q)
    {
        _searchTimer.Stop();
        // Keeps the box text as passed (a programmatic search also shows in the box), but compares
        // and stores the trimmed text.
        _search.Query = q ?? "";
        q = (q ?? "").Trim();
        // The same query after trimming does not fetch; only the spinner is updated.
        if (q == _query.Q) { UpdateBusy(); return; }
        // A copy with the new text, so a fetch still running keeps its own query and key.
        var nq = _query.Copy(); nq.Q = q; _query = nq;
        Render(); Fetch(); UpdateBusy();
    }

    public void SetFilter(string f)
    {
        // An unknown filter falls back to "all".
        f = Array.IndexOf(ChatModel.Filters, f ?? "") >= 0 ? f : "all";
        if (f == _query.Filter) return;
        var q = _query.Copy(); q.Filter = f; _query = q;
        Render(); Fetch();
    }

    public void SetAgent(string personRef, string label)
    {
        // A value that is not a valid person reference clears the agent filter.
        personRef = IsPersonRef(personRef) ? personRef : "";
        if (personRef == _query.Agent) return;
        // The label is kept only together with a reference, so an empty reference never leaves a
        // stale label.
        var q = _query.Copy(); q.Agent = personRef; q.AgentLabel = personRef.Length > 0 ? label ?? "" : ""; _query = q;
        Render(); Fetch();
    }

    public void SetSince(int i)
    {
        // An out-of-range index means no date filter (0 days).
        int days = i >= 0 && i < ChatModel.SinceDays.Length ? ChatModel.SinceDays[i] : 0;
        if (days == _query.SinceDays) return;
        var q = _query.Copy(); q.SinceDays = days; _query = q;
        Render(); Fetch();
    }

    public void ClearFilters()
    {
        // Stops a pending debounce, so it cannot reapply the old text after the clear.
        _searchTimer.Stop();
        _search.Query = "";
        _query = new ChatModel.Query();
        Render(); Fetch(); UpdateBusy();
    }

    /// <summary>A person reference: "usr_" and sixteen digits or lowercase letters.</summary>
    public static bool IsPersonRef(string s)
    {
        s = s ?? "";
        // Exactly 20 characters starting with "usr_"; for example, "usr_" followed by 16
        // characters passes only if each is 0-9 or a-z, so an uppercase letter fails.
        if (s.Length != 20 || !s.StartsWith("usr_", StringComparison.Ordinal)) return false;
        for (int i = 4; i < 20; i++)
        {
            char c = s[i];
            if ((c < '0' || c > '9') && (c < 'a' || c > 'z')) return false;
        }
        return true;
    }

    static MenuItem Item(string header, Action click, bool? check = null)
    {
        var mi = new MenuItem { Header = header, FontSize = 14 };
        if (check.HasValue) { mi.ToggleType = MenuItemToggleType.CheckBox; mi.IsChecked = check.Value; }
        // The click action is posted, so it runs after the menu's click event has finished rather
        // than inside it.
        if (click != null) mi.Click += (_, _) => Dispatcher.UIThread.Post(click);
        return mi;
    }

    ContextMenu NewMenu()
    {
        var m = new ContextMenu { Background = SynUi.B(Tokens.Bg), BorderBrush = SynUi.B(Tokens.Border), BorderThickness = new Thickness(1) };
        // Keeps the last menu built for tests.
        LastMenu = m;
        return m;
    }

    /// <summary>The Filters menu: agent and date; choosing an item loads the first page
    /// with the condition.</summary>
    public ContextMenu BuildFilterMenu()
    {
        var m = NewMenu();
        // Agent: Anyone, then the people the server lists for this project.
        var agent = Item("Agent" + (_query.Agent.Length > 0 ? ": " + _query.AgentLabel : ""), null);
        // "Anyone" is checked when no agent is set.
        agent.Items.Add(Item("Anyone", () => SetAgent("", ""), _query.Agent.Length == 0));
        if (_last != null)
        {
            foreach (var p in _last.People)
            {
                // Copies the loop variable for the closure, so each item sets its own person.
                var pp = p;
                var item = Item(p.Label, () => SetAgent(pp.Ref, pp.Label), _query.Agent == p.Ref);
                // The full name as a tooltip tells apart people with the same label.
                if (p.FullName.Length > 0) ToolTip.SetTip(item, p.FullName);
                agent.Items.Add(item);
            }
        }
        m.Items.Add(agent);
        // The date label is found by the current day count's index in `ChatModel.SinceDays`, which
        // `ChatText.DateLabels` parallels.
        var date = Item("Date" + (_query.SinceDays > 0
            ? ": " + ChatText.DateLabels[Array.IndexOf(ChatModel.SinceDays, _query.SinceDays)] : ""), null);
        for (int i = 0; i < ChatText.DateLabels.Length; i++)
        {
            int k = i;
            // Each item maps its index to a day count through `SetSince`.
            date.Items.Add(Item(ChatText.DateLabels[i], () => SetSince(k), ChatModel.SinceDays[i] == _query.SinceDays));
        }
        m.Items.Add(date);
        // Clearing is a menu choice, shown only when a filter is set.
        if (_query.FilterCount > 0)
        {
            m.Items.Add(new Separator());
            m.Items.Add(Item("Clear filters", () =>
            {
                // Clears only agent and date; the search text and the tab filter stay.
                var q = _query.Copy(); q.Agent = ""; q.AgentLabel = ""; q.SinceDays = 0; _query = q;
                Render(); Fetch();
            }));
        }
        return m;
    }

    /// <summary>The page-level menu: the deleted chats.</summary>
    public ContextMenu BuildPageMenu()
    {
        var m = NewMenu();
        // The count comes from the last list, or 0 before one arrives.
        m.Items.Add(Item(ChatText.DeletedMenu(_last?.Deleted ?? 0), OpenDeleted));
        return m;
    }

    void ShowMenu(Control anchor, ContextMenu m)
    {
        m.PlacementTarget = anchor;
        m.Placement = PlacementMode.BottomEdgeAlignedRight;
        // Errors from opening the menu are swallowed.
        try { m.Open(anchor); } catch { /* presentation only: a failed open shows nothing */ }
    }

    // ---- rendering --------------------------------------------------------

    void Render() { RenderNow(); }

    void RenderNow()
    {
        // Counts renders for tests.
        Rebuilds++;
        // Rebuilding detaches the search box: remember its focus, caret and selection
        // to restore them afterwards.
        var box = _search.Box;
        // The search box is about to leave the tree; its focus, caret and selection are saved so
        // they can be restored after.
        var wasFocused = box.IsFocused || _search.IsKeyboardFocusWithin;
        var car = box.CaretIndex; var sel0 = box.SelectionStart; var sel1 = box.SelectionEnd;
        // Recorded before building, so `AcceptList` can compare later answers against what is on
        // screen.
        _shownSig = ChatSignature.SafeOf(_last) + "|" + _listErr + "|" + LocalSig();
        Column(out _colX, out _colW);
        var w = _colW;
        _content.Margin = new Thickness(_colX, 24, 0, 40);
        _content.Width = w;
        _content.Children.Clear();
        _content.Children.Add(BuildHead(w));
        // Search and tabs appear only once a successful list exists; before that, only the head
        // and the state message show.
        var okList = _last != null && _last.Ok;
        if (okList)
        {
            // A control can have only one parent; `Detach` removes the reused box from wherever it
            // still sits before adding it again.
            Detach(_search);
            _search.Width = w;
            _search.Margin = new Thickness(0, 24, 0, 0);
            _content.Children.Add(_search);
            var bar = BuildBar(w);
            bar.Margin = new Thickness(0, 16, 0, 0);
            _content.Children.Add(bar);
        }
        var list = BuildList(w);
        list.Margin = new Thickness(0, 8, 0, 0);
        _content.Children.Add(list);
        // The unknown codes of the previews and bubbles are looked up in one call.
        ResolveCodes();
        // Focus comes back only if the box had it and is back in the tree.
        if (wasFocused && okList) KeepSearchKeys(box, car, sel0, sel1);
    }

    // The keys again in the remade box, without letting it take the view: the caret
    // and the selection are restored, and the page's own scroll is suppressed for
    // the moment so the click on the search does not scroll the list.
    void KeepSearchKeys(TextBox box, int caret, int selStart, int selEnd)
    {
        // The scroll viewer's own bring-into-view is turned off while focusing and restored in
        // `finally`, so focusing does not jump the list.
        var bring = _scroll.BringIntoViewOnFocusChange;
        _scroll.BringIntoViewOnFocusChange = false;
        try
        {
            box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
            // Indexes are clamped to the new text length; for example, a caret at 7 in a box now
            // holding 5 characters moves to 5.
            var n = (box.Text ?? "").Length;
            if (selStart != selEnd)
            {
                box.SelectionStart = Math.Min(selStart, n);
                box.SelectionEnd = Math.Min(selEnd, n);
            }
            else
            {
                // With no selection, both selection ends and the caret go to the clamped caret
                // position.
                box.SelectionStart = box.SelectionEnd = Math.Min(caret, n);
                box.CaretIndex = Math.Min(caret, n);
            }
        }
        catch { /* presentation only */ }
        finally { _scroll.BringIntoViewOnFocusChange = bring; }
    }

    /// <summary>
    /// Only a `Panel` parent is handled.
    /// </summary>
    static void Detach(Control c)
    { if (c.Parent is Panel p) p.Children.Remove(c); }

    // ---- header and agents ------------------------------------------------

    Control BuildHead(double w)
    {
        var head = new StackPanel { Orientation = Orientation.Vertical };
        var title = new TextBlock
        {
            Text = "Chats", FontSize = 22, FontWeight = FontWeight.Bold, Foreground = SynUi.B(Tokens.Heading),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(title, "Chats between the project's team and its agents");
        AutomationProperties.SetHelpText(title, "Chats between the project's team and its agents");
        _titleLabel = title;
        // Before any list, asking is allowed; afterwards the server's `CanAsk` decides.
        var canAsk = _last == null || _last.CanAsk;
        // The suggestions link shows only when there are some and the person may ask.
        var link = canAsk && _sugItems.Count > 0 ? ChatText.SuggestionsText(_sugItems.Count) : null;
        var ask = new Button { Content = "Add question" };
        ask.Classes.Add("primary");
        AutomationProperties.SetName(ask, "Start a new chat with the project's agents");
        ask.Click += (_, _) => OpenNew();
        // Without the right to ask, no ask button is kept for the header.
        _askBtn = canAsk ? (Control)ask : null;
        TextLink sugLink = null;
        if (link != null)
        {
            sugLink = new TextLink(link, ToggleSuggestions, LinkKind.Normal);
            AutomationProperties.SetName(sugLink, "Suggested questions");
        }
        _sugLink = sugLink;
        // `More` keeps the header single-row at 904px without clipping Add question.
        var menu = IconButtonSn.Menu("More", "Deleted chats");
        menu.Click += () => ShowMenu(menu, BuildPageMenu());
        _pageMenu = menu;
        const double gap = 24;
        // Width estimates decide whether the buttons fit beside the title: the ask button is its
        // text plus 48.
        var askW = SynUi.TextWidth("Add question", 14, SynUi.Medium) + 48;
        // Extra width is the link (if any) plus a 24 gap, the ask button plus a 24 gap when
        // allowed, and 32 for the More icon.
        var extraW = (link != null ? SynUi.TextWidth(link, 14, SynUi.Medium) + gap : 0)
            + (canAsk ? askW + gap : 0) + 32;
        // The title's text width plus 6 plus 24.
        var h = SynUi.TextWidth("Chats", 22, FontWeight.Bold) + 6 + 24;
        // For example, in a 600 column, a 70 title, a 140 link and a 150 ask button: 70 + 6 + 24 +
        // 140 + 24 + 150 + 24 + 32 = 470 fits, so everything stays on one row.
        bool inline = h + extraW <= w;

        // The row is taller only when the ask button sits in it.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), MinHeight = canAsk && inline ? 40 : 28 };
        top.Children.Add(title);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, VerticalAlignment = VerticalAlignment.Center };
        if (inline)
        {
            if (link != null) buttons.Children.Add(sugLink);
            if (canAsk) buttons.Children.Add(ask);
        }
        buttons.Children.Add(menu); // the More icon: whether suggestions exist does not decide it
        Grid.SetColumn(buttons, 1);
        top.Children.Add(buttons);
        head.Children.Add(top);

        var sub = SynUi.Para("Messages between the team and this project's agents.", 14, Tokens.Muted);
        sub.Margin = new Thickness(0, 8, 0, 0);
        head.Children.Add(sub);
        var agents = ChatText.AgentsLine(_last, Now, Zone);
        if (agents.Length > 0)
        {
            var dot = new StatusDot(agents, "primary", 14, false) { Margin = new Thickness(0, 12, 0, 0) };
            AutomationProperties.SetName(dot, "Agents working now");
            head.Children.Add(dot);
        }
        // When they do not fit, the link and the ask button move to a wrapping row under the
        // agents line.
        if (!inline && (link != null || canAsk))
        {
            var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0), ItemSpacing = gap, LineSpacing = 10 };
            if (link != null) { sugLink.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(sugLink); }
            if (canAsk) row.Children.Add(ask);
            head.Children.Add(row);
        }
        return head;
    }

    // ---- list: tabs and rows ----------------------------------------------

    Control BuildBar(double w)
    {
        // Unread chats count on the second tab, chats waiting for a reply on the third.
        var items = new List<ChoiceTabs.Item>();
        for (int i = 0; i < ChatModel.Filters.Length; i++)
        {
            // Only the second and third tabs show counts: unread and needs-reply.
            var count = i switch { 1 => _last.Unread, 2 => _last.NeedsReply, _ => 0 };
            items.Add(new ChoiceTabs.Item
            {
                Key = ChatModel.Filters[i], Label = ChatText.FilterLabels[i],
                Count = ChatText.FilterCount(count), Tooltip = i == 2 ? "Chats waiting for a reply from you or your agent" : "",
            });
        }
        var tabs = new ChoiceTabs();
        AutomationProperties.SetName(tabs, "Chats");
        // Marks the tab of the current filter as selected.
        tabs.SetItems(items, _query.Filter);
        // Deferred past the tabs' own notification: the strip is rebuilt afterwards.
        tabs.Changed += key => Dispatcher.UIThread.Post(() => SetFilter(key));
        _tabs = tabs;

        // Agent and Date share one Filters menu; the search itself is the box.
        var count2 = _query.FilterCount;
        // The label shows how many filters are set, and the box is marked active when there are
        // any.
        var filters = new FilterDropdown(ChatText.FiltersLabel(count2))
        {
            Active = count2 > 0,
            MaxWidth = Math.Min(220, w),
            MenuFactory = BuildFilterMenu,
        };
        AutomationProperties.SetName(filters, "Filters");
        _filtersBox = filters;

        // One line when the row fits beside it: the estimate is the same deterministic one
        // the chips' widths use, and the dropdown's natural width is what it reserves.
        double needed = 0;
        // Estimated width of the tab strip: each label, plus 6 and the count's width when a count
        // shows, plus 4.
        foreach (var it in items)
            needed += SynUi.TextWidth(it.Label, 14, SynUi.Medium) + (it.Count.Length > 0 ? 6 + SynUi.TextWidth(it.Count, 13, SynUi.Medium) : 0) + 4;
        // Plus 24 between neighbouring tabs: three tabs add 48.
        needed += 24 * (items.Count - 1);
        const double gap = 20;
        // Tabs and filters share one line only when both fit, with a gap of 20.
        if (needed + gap + filters.NaturalWidth <= w)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            tabs.VerticalAlignment = VerticalAlignment.Center;
            filters.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(tabs);
            Grid.SetColumn(filters, 1);
            row.Children.Add(filters);
            return row;
        }
        // Tabs on a line of their own, the menus together under them.
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        // When they do not fit, the filters are left-aligned on a line under the tabs.
        filters.HorizontalAlignment = HorizontalAlignment.Left;
        stack.Children.Add(tabs);
        stack.Children.Add(filters);
        return stack;
    }

    Control BuildList(double w)
    {
        // Row references are rebuilt with the list, so code lookups and tests see only current
        // rows.
        _rows.Clear();
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        // The completion's copy, as an honest semantic state: a timed-out search does
        // not keep saying "Loading chats…", and "No chats match." means a search that
        // answered, not one that gave nothing.
        if (TimedOut)
        {
            // A timeout has priority over everything else, even over a list already shown.
            _state = "timeout";
            var to = PageStateView.Build("error", null,
                "The search is not answering (no reply after 15 seconds). " +
                "Check your connection and try again.", "Retry", RetryAfterTimeout);
            to.Tag = "state:timeout";
            stack.Children.Add(to);
        }
        else if (_last == null)
        {
            if (_listErr != null)
            {
                // No list and an error: the error page with a retry that clears the error and
                // fetches again.
                _state = "error";
                // A server that predates chats is not an error to apologise for.
                stack.Children.Add(PageStateView.Build("error", _listOld ? null : "Couldn't load chats",
                    _listErr, "Try again", () => { _listErr = null; Render(); Fetch(); }));
            }
            else
            {
                _state = "loading";
                stack.Children.Add(PageStateView.Build("loading", null, "Loading chats…"));
            }
        }
        else if (_last.Topics.Count == 0)
        {
            // An empty list under a search or filter is a no-match line with a link that clears
            // both, not the empty-project message.
            if (_query.Narrowed)
            {
                _state = "content";
                var line = SynUi.Para("No chats match.", 14, Tokens.Muted, wrap: true);
                line.MaxWidth = 640; line.HorizontalAlignment = HorizontalAlignment.Left;
                line.Margin = new Thickness(0, 12, 0, 0);
                line.Tag = "state:nomatch";
                stack.Children.Add(line);
                var clear = new TextLink("Clear search and filters", () => ClearFilters(), LinkKind.Normal);
                clear.Margin = new Thickness(0, 10, 0, 0);
                stack.Children.Add(clear);
            }
            else
            {
                _state = "empty";
                stack.Children.Add(PageStateView.Build("empty", "No chats yet.",
                    "Ask one of the project's agents something with Add question: the chat stays with the project."));
            }
        }
        else
        {
            _state = "content";
            // One `now` for every row, so all rows format time against the same instant.
            var now = Now;
            // Rows are built lazily: each builder makes its row (with a divider above all
            // but the first) when it is needed.
            var builders = new List<Func<Control>>();
            for (int i = 0; i < _last.Topics.Count; i++)
            {
                var t = _last.Topics[i];
                // The index is copied, so each builder knows whether it is the first row.
                int at = i;
                builders.Add(() =>
                {
                    // The row is highlighted when it is the open chat, and shows as unread per
                    // `RowUnread`.
                    var row = new ChatRowView(t, now, Zone, RowUnread(t), t.Id == OpenTopicId, LookupCode,
                        code => OpenCodeTarget(code)) { Width = w };
                    var id = t.Id;
                    // The row's activation is posted, so the list is rebuilt after the row's event
                    // has finished.
                    row.Activate += () => Dispatcher.UIThread.Post(() => OpenTopic(id));
                    _rows.Add(row);
                    if (at == 0) return row;
                    var wrap = new StackPanel { Orientation = Orientation.Vertical };
                    wrap.Children.Add(SynUi.Divider());
                    wrap.Children.Add(row);
                    return wrap;
                });
            }
            // Builders run only as rows are needed; 96 is passed to `LazyRows` as it stands.
            var lazy = new GalsaTra.App.Controls.LazyRows(builders, 96);
            // Each batch of rows added: keep them in order, then resolve their codes.
            lazy.Added += () => GalsaTra.App.Controls.LazyRows.Sort(_rows);
            // Codes in new rows are resolved at background priority, after the rows are laid out.
            lazy.Added += () => Dispatcher.UIThread.Post(ResolveCodes, DispatcherPriority.Background);
            stack.Children.Add(lazy);
            // The search's answer said there were more than the page: without the hint the
            // short list read as the complete one.
            if (_last.Total > _last.Topics.Count)
            {
                // Shown when the server says more chats exist than it sent, so the page is not
                // read as the complete list.
                var hint = SynUi.Para(ChatText.ShowingMostRecent(_last.Topics.Count), 13, Tokens.Muted, wrap: true);
                hint.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(hint);
            }
        }
        return stack;
    }

    // ---- chat drawer ------------------------------------------------------

    public void CloseDrawer() { if (_drawer.IsOpen) _drawer.Close(); }

    public void OpenTopic(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        // A code is turned into the chat's id when the list knows it; otherwise `AcceptDetail`
        // corrects the id later.
        var founds = FindTopic(id);
        if (founds != null) id = founds.Id; // a code opens the chat it names
        if (_composer.Editing) _composer.EndEdit();
        // Reopening the chat already open keeps its loaded detail, highlight and scroll state.
        bool switching = !(_mode == "chat" && _openId == id && _drawer.IsOpen);
        _mode = "chat"; _openId = id; _confirmDelete = false;
        if (switching)
        {
            // Resets the detail and how far back it was shown, so the new chat opens at its recent
            // page.
            _detail = null; _detailErr = ""; _detailSig = ""; _firstShownId = "";
            // Marks the chat read at its list entry's last message before the detail arrives.
            if (_last != null) foreach (var t in _last.Topics) if (t.Id == id) MarkRead(t);
            // A search active at opening is remembered, and its match is scrolled to once loaded.
            _hitQuery = (_query.Q ?? "").Trim(); _hitId = ""; _hitScroll = _hitQuery.Length > 0;
        }
        // The last known state first: a chat this session has read opens with its
        // messages; the fetch that starts below settles them again.
        if (_detail == null && _svc != null && _svc.SignedIn)
        {
            ChatModel.Detail cached = null;
            // A cached detail shows at once; a peek that throws counts as no cache.
            try { cached = _svc.PeekGet(_site, id); } catch { cached = null; }
            if (cached != null && cached.Ok) _detail = cached;
        }
        // The composer takes this chat's draft and files, and its error from another chat is
        // cleared.
        _composer.SetDraft(_drafts.TryGetValue(DK(id), out var d) ? d : "");
        _composer.SetError("");
        _composer.SetCue("Write a message...");
        _composer.SetFiles(ChosenFiles(id));
        // Opening the drawer may change whether it sits beside the list: the column follows.
        var ow = SideBySide;
        // The drawer opens here; when that changes whether it sits beside the list, the column is
        // recomputed before the render below.
        ShowChat();
        if (SideBySide != ow)
        {
            Column(out _colX, out _colW);
        }
        FetchDetail();
        Render();
    }

    void ShowChat()
    {
        var t = _detail != null ? _detail.Topic : null;
        // Falls back to the list's topic until the detail arrives or when the detail has no id.
        if (t == null || t.Id.Length == 0) t = FindTopic(_openId);
        var title = t != null ? ChatText.DrawerTitle(t) : _openId;
        var code = t != null ? t.Code : "";
        ChatModel.Detail dd2 = _detail;
        // The composer shows only for a loaded chat the person may post in.
        bool canWrite = dd2 != null && dd2.Ok && dd2.CanPost;
        _composer.IsVisible = canWrite;
        _composer.TextRequired = false;
        UpdateAttachAllowed();
        // Records what the drawer shows, for `AcceptDetail`'s comparison.
        _detailSig = ChatSignature.SafeOf(_detail) + "|" + _detailErr;
        var menu = IconButtonSn.Menu("Chat actions", "More");
        menu.Click += () => ShowMenu(menu, BuildChatMenu());
        _drawer.Place(_pageW > 0 ? _pageW : 904);
        // The drawer gets the composer only when writing is allowed, and the key "chat|" plus the
        // id.
        _drawer.Open(title, BuildChat, menu, canWrite ? _composer
            : null, "chat|" + _openId, true, code);
    }

    // The first message containing every word typed (any place in the list's order),
    // or — when none holds them all — the first one containing any of them: what
    // matched is what is shown, and word order in the box never decides which is.
    public static string FirstHit(List<ChatModel.Message> msgs, string q)
    {
        var words = new List<string>();
        // Words are split on spaces and tabs and lowercased; an empty query returns "".
        foreach (var w in (q ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            { var k = w.Trim().ToLowerInvariant(); if (k.Length > 0) words.Add(k); }
        if (msgs == null || words.Count == 0) return "";
        string anyway = "";
        foreach (var m in msgs)
        {
            // Body, author, and the name a message is signed with: a search for a
            // person's name finds the bubble that carries it.
            var hay = (m.Body + "\n" + ChatText.Sender(m.By) + "\n" + m.By.FullName).ToLowerInvariant();
            int found = 0;
            foreach (var k in words) if (hay.IndexOf(k, StringComparison.Ordinal) >= 0) found++;
            // For example, for "build failed" with messages "build ok" then "failed build", the
            // second holds both words and wins, even though the first matched earlier.
            if (found == words.Count) return m.Id;
            // Only the first partial match is kept as the fallback.
            if (found > 0 && anyway.Length == 0) anyway = m.Id;
        }
        return anyway;
    }

    /// <summary>Read per topic, at the chat's own last message: the table turns
    /// when a message the reader has not seen arrives, not on every opening. The
    /// reader's reads are remembered in this list's session, so the tie between the two
    /// does not depend on the server having caught up.</summary>
    void MarkRead(ChatModel.Topic t)
    {
        if (t == null || t.Id.Length == 0) return;
        bool had = _readAt.TryGetValue(t.Id, out var at);
        // The read mark moves to the chat's last message time even if the server call fails.
        _readAt[t.Id] = t.LastUtc;
        // Marked before being shown as read; a refused mark is a later refresh's problem.
        if (t.Unread || !had || at < t.LastUtc)
        {
            // A failing mark is ignored; the next list shows the server's view.
            try { _svc.MarkRead(_site, t.Id); } catch { }
        }
    }

    bool RowUnread(ChatModel.Topic t)
    {
        // A row is unread only when the server says so and this session has not marked it at or
        // after its last message. For example, unread at 10:00 with a mark at 10:00 shows read; a
        // new message at 10:05 shows unread again.
        if (t == null || !t.Unread) return false;
        return !(_readAt.TryGetValue(t.Id, out var at) && at >= t.LastUtc);
    }

    /// <summary>The chat's menu: copy its code, and delete it where allowed.</summary>
    public ContextMenu BuildChatMenu()
    {
        var m = NewMenu();
        var t = _detail != null ? _detail.Topic : FindTopic(_openId);
        // Uses the chat's code, or its id when it has none.
        var code = t != null && t.Code.Length > 0 ? t.Code : _openId;
        m.Items.Add(Item("Copy topic code", () => Copy(code)));
        // Delete is offered only when the loaded detail allows it.
        if (_detail != null && _detail.CanDelete)
            m.Items.Add(Item("Delete chat", AskDelete));
        return m;
    }

    /// <summary>Observer: the last text handed to the clipboard (copy actions record here,
    /// tests read it).</summary>
    public string LastCopied { get; private set; }

    void Copy(string text)
    {
        // Recorded even when no clipboard is available.
        LastCopied = text ?? "";
        // The clipboard write is not awaited, and errors are swallowed.
        try { TopLevel.GetTopLevel(this)?.Clipboard?.SetTextAsync(LastCopied); } catch { }
    }

    Control BuildChat(double w)
    {
        // Bubble references are rebuilt with the chat, for scrolling to the match and for code
        // refresh.
        _bubbles.Clear();
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        // The delete warning sits at the top of the drawer, above the messages.
        if (_confirmDelete)
        {
            var warn = SynUi.Para("Delete this chat? You can restore it from Deleted chats for 30 days.", 14, Tokens.Text);
            warn.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(warn);
            var del = new Button { Content = "Delete" }; del.Classes.Add("danger");
            AutomationProperties.SetName(del, "Yes, delete this chat");
            del.Click += (_, _) => ConfirmDelete();
            var keep = new TextLink("Keep", () => { _confirmDelete = false; _drawer.Rebuild(); }, LinkKind.Normal);
            var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 15, LineSpacing = 10 };
            row.Margin = new Thickness(0, 0, 0, 16);
            row.Children.Add(del); row.Children.Add(keep);
            stack.Children.Add(row);
        }
        if (_detail == null)
        {
            // No detail yet: an error with retry, or a loading line.
            if (_detailErr.Length > 0) stack.Children.Add(PageStateView.Build("error", "Couldn't load this chat", _detailErr, "Try again", () => { _detailErr = ""; FetchDetail(); }));
            else stack.Children.Add(PageStateView.Build("loading", null, "Loading the chat…"));
            return stack;
        }
        if (_detail.IsDeleted)
        {
            var note = SynUi.Para("This chat was deleted. " + ChatText.DeletedByLine(_detail.DeletedBy, "", _detail.DeletedUtc, Zone), 13, Tokens.Muted);
            note.Margin = new Thickness(0, 0, 0, 12); stack.Children.Add(note);
        }
        var now = Now;
        // Starts before any real date, so the first dated message always gets a day line.
        DateTime lastDay = DateTime.MinValue;
        // Only the recent part of the conversation is built; earlier messages wait
        // behind "Earlier messages".
        int first = FirstShownMessage();
        if (first > 0)
        {
            var earlier = new TextLink(ChatText.EarlierMessages(first),
                ShowEarlier, LinkKind.Normal)
                { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) };
            AutomationProperties.SetName(earlier, "Show earlier messages");
            stack.Children.Add(earlier);
        }
        // Only messages from the first shown index onward are built.
        for (int i = first; i < _detail.Messages.Count; i++)
        {
            var msg = _detail.Messages[i];
            var day = ChatText.Local(msg.CreatedUtc, Zone).Date;
            // A new day line appears when the local date changes; messages with no timestamp never
            // start one.
            if (msg.CreatedUtc != default && day != lastDay)
            {
                lastDay = day;
                // The day, as a date line: not a message, so no quick actions.
                var dayLbl = SynUi.Para(ChatText.Day(msg.CreatedUtc, now, Zone), 13, Tokens.Muted, 1, SynUi.Medium);
                dayLbl.HorizontalAlignment = HorizontalAlignment.Center;
                // The first day line gets no space above.
                dayLbl.Margin = new Thickness(0, i > 0 ? 8 : 0, 0, 8);
                AutomationProperties.SetName(dayLbl, "Day");
                stack.Children.Add(dayLbl);
            }
            // Copy for the toggle closure, so each bubble toggles its own message.
            var mm = msg;
            var bubble = new ChatBubbleView(msg, w, now, Zone,
                new BubbleActions
                {
                    Edit = x => BeginEdit(x),
                    AskDelete = x => { _confirmMsg = x.Id; _drawer.Rebuild(); },
                    ConfirmDelete = x => DeleteMessage(x),
                    CancelDelete = x => { _confirmMsg = ""; _drawer.Rebuild(); },
                    ToggleOriginal = () => { if (!_showOriginal.Remove(mm.Id)) _showOriginal.Add(mm.Id); _drawer.Rebuild(); },
                    ShowOriginal = _showOriginal.Contains(msg.Id),
                    ConfirmingDelete = _confirmMsg == msg.Id,
                    Highlight = _hitId.Length > 0 && msg.Id == _hitId,
                    Download = (x, a) => DownloadAttachment(x, a),
                    Note = NoteFor,
                    Copy = text => Copy(text),
                    CodeLookup = LookupCode,
                    OpenCode = OpenCodeTarget,
                });
            stack.Children.Add(bubble);
            _bubbles.Add(bubble);
            // Delivery is shown under the first message, to the one who started the chat.
            if (i == 0 && _detail.DeliveryState.Length > 0 && _detail.Topic.StartedByYou)
            {
                var dl = SynUi.Para(_detail.DeliveryState == "delivered" ? "Delivered"
                    : ChatText.Waiting(_detail.DeliveryToType, _detail.DeliveryTo), 13, Tokens.Muted, 1);
                dl.Margin = new Thickness(0, 4, 0, 0);
                // Aligned right under the person's own message.
                if (msg.Mine) { dl.HorizontalAlignment = HorizontalAlignment.Right; dl.TextAlignment = TextAlignment.Right; }
                AutomationProperties.SetName(dl, "Delivery");
                stack.Children.Add(dl);
            }
            stack.Children.Add(new Border { Height = 10 });
        }
        // A loaded, live chat the person cannot post in explains why there is no composer.
        if (!_detail.CanPost && !_detail.IsDeleted && _detail.Ok)
        {
            var n = SynUi.Para("Your role on this project can read these chats, not write in them.", 13, Tokens.Muted);
            n.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(n);
        }
        // Resolves codes found in the bubbles just built.
        ResolveCodes(); // lookups of the loaded parts, one round trip
        return stack;
    }

    // The chat opens with the newest part of the conversation (all of it up to 80
    // messages, otherwise the last page); earlier messages wait behind "Earlier
    // messages". _firstShownId remembers how far back this chat has been opened.
    string _firstShownId = "";

    int FirstShownMessage()
    {
        // The first message index to build. For example, 200 messages give 140; 81 give 21; 80 or
        // fewer give 0.
        var msgs = _detail.Messages;
        int n = msgs.Count;
        int first = n <= 80 ? 0 : n - ChatPage;
        if (_firstShownId.Length > 0)
        {
            int asked = msgs.FindIndex(x => x.Id == _firstShownId);
            // Once the reader has gone further back, later rebuilds keep starting there.
            if (asked >= 0) first = Math.Min(first, asked);
        }
        // The match a search resolved to is always built; its lead-in precedes it.
        if (_hitId.Length > 0)
        {
            int hit = msgs.FindIndex(x => x.Id == _hitId);
            // A search match before the page is built with five messages before it: a match at
            // index 100 with first 140 gives 95.
            if (hit >= 0 && hit < first) first = Math.Max(0, hit - 5);
        }
        // Recording the id, rather than the index, keeps the same start when new messages arrive
        // at the end.
        if (n > 0) _firstShownId = msgs[first].Id;
        return first;
    }

    /// <summary>Pull the next page of earlier messages into the view in place: the
    /// scroll keeps the reader where they were — the content gains a page on top.</summary>
    internal void ShowEarlier()
    {
        if (_detail == null || !_drawer.IsOpen) return;
        // Finds where the shown part starts now; at the start already, there is nothing to add.
        int cur = _detail.Messages.FindIndex(x => x.Id == _firstShownId);
        if (cur <= 0) return;
        // Moves the start back one page; for example, from 140 to 80, and from 40 to 0.
        _firstShownId = _detail.Messages[Math.Max(0, cur - ChatPage)].Id;
        double oldExtent = _drawer.Body.Extent.Height;
        double oldOffset = _drawer.Body.Offset.Y;
        _drawer.Rebuild();
        // After layout, the offset grows by what the content gained, so the same message stays in
        // view: extent 3000 to 4800 moves offset 2500 to 4300.
        Dispatcher.UIThread.Post(() =>
        {
            try { _drawer.Body.Offset = new Vector(0, Math.Max(0, oldOffset + _drawer.Body.Extent.Height - oldExtent)); } catch { }
        }, DispatcherPriority.Background);
    }

    // The code index: codes of chats this session has read (the lists and the open chats),
    // plus the answers of the resolve calls. A miss sends one consultation for the codes
    // not yet asked: a code that does not match opens nothing and is not asked again.
    public int CodeLookups { get; private set; }

    CodeTarget LookupCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        // A resolved code is returned only when it is in this project or its project may be
        // opened; a code answered as unknown returns null.
        if (_codeHits.TryGetValue(code, out var hit))
            return hit != null && (hit.Site.Equals(_site, StringComparison.OrdinalIgnoreCase) || CanOpenSite(hit.Site)) ? hit : null;
        // Then the codes of the listed chats, and then the open chat's code.
        if (_last != null)
            foreach (var t in _last.Topics) if (t.Code == code) return new CodeTarget { Site = _site, Id = t.Id, Code = t.Code, Title = t.Title };
        var cur = _detail != null ? _detail.Topic : null;
        if (cur != null && cur.Code == code && cur.Id.Length > 0)
            return new CodeTarget { Site = _site, Id = cur.Id, Code = cur.Code, Title = cur.Title };
        return null;
    }

    // Each view asks for its own unknown codes (preview or chat): the same code
    // asked twice, or an unknown code asked from two places, is not sent twice.
    void ResolveCodes()
    {
        // With no resolver set, codes stay unresolved.
        var svc = Codes;
        if (svc == null || _site.Length == 0) return;
        var ask = new List<string>();
        var seen = new List<string>();
        foreach (var b in _bubbles) seen.AddRange(b.CandidateCodes);
        foreach (var row in _rows) if (row.PreviewLinks != null) seen.AddRange(row.PreviewLinks.Candidates);
        // A code is asked when it is unknown and not already asked, and only once per call even if
        // several views carry it.
        foreach (var c in seen)
            if (!_codeAsked.Contains(c) && LookupCode(c) == null && !ask.Contains(c)) ask.Add(c);
        if (ask.Count == 0) return;
        // Marked as asked before the call, so a render during the call does not ask again.
        foreach (var c in ask) _codeAsked.Add(c);
        CodeLookups++;
        Run(() => svc.Resolve(ask), r =>
        {
            // A failed call unmarks its codes, so the next render asks again; codes the answer
            // leaves out stay marked and are not asked again.
            if (r == null) { foreach (var c in ask) _codeAsked.Remove(c); return; } // unavailable: ask again next time
            foreach (var kv in r) _codeHits[kv.Key] = kv.Value;
            // Bubbles and previews refresh their links in place without a rebuild.
            foreach (var b in _bubbles) b.RefreshCodes(LookupCode);
            foreach (var row in _rows) row.PreviewLinks?.Apply(LookupCode);
        });
    }

    /// <summary>Open the object a code names: this project's chat in this drawer, or,
    /// for another project, hand it to <see cref="OpenElsewhere"/>.</summary>
    public void OpenCodeTarget(CodeTarget t)
    {
        if (t == null || t.Id.Length == 0) return;
        if (t.Site.Equals(_site, StringComparison.OrdinalIgnoreCase))
        {
            // A chat of this project opens in this drawer; the open is posted so it runs after the
            // click.
            Dispatcher.UIThread.Post(() => OpenTopic(t.Id));
            return;
        }
        var go = OpenElsewhere;
        // Another project's object goes to `OpenElsewhere`; with no handler, nothing happens.
        if (go != null) Dispatcher.UIThread.Post(() => go(t.Site, t.Id));
    }

    // ---- chat actions -----------------------------------------------------

    public void AskDelete()
    {
        if (_detail == null || !_detail.CanDelete) return;
        _confirmDelete = true; _drawer.Rebuild();
        // Scrolled to the top, because that is where the warning is.
        _drawer.Body.Offset = new Vector(0, 0); // the warning is seen
    }

    public void ConfirmDelete()
    {
        var site = _site; var id = _openId;
        if (id.Length == 0 || !_svc.SignedIn) return;
        // Each confirmation gets a new request id.
        var req = _svc.NewRequestId();
        Run(() => _svc.Manage(site, "delete", id, req), r =>
        {
            if (r != null && r.Ok)
            {
                _confirmDelete = false;
                // A deleted chat's draft and files are dropped, so they do not come back.
                _drafts.Remove(DK(id)); // a chat that no longer exists carries no pending text
                _picks.Remove(DK(id));
                CloseDrawer();
                // Refetches so the deleted chat leaves the list.
                Fetch();
            }
            else
            {
                // A failure closes the warning and shows the error in the composer when the drawer
                // is open.
                _confirmDelete = false; _detailErr = "";
                // The failure shows in the drawer, while it is open.
                if (_drawer.IsOpen)
                {
                    _composer.SetError(r != null ? r.Error : ChatText.Unavailable);
                    _drawer.Rebuild();
                }
            }
        });
    }

    void BeginEdit(ChatModel.Message m)
    {
        if (m == null || !m.CanEdit || _mode != "chat") return;
        _confirmMsg = ""; _composer.BeginEdit(m.Id, m.Body);
    }

    public void DeleteMessage(ChatModel.Message m)
    {
        // `_sending` is shared with sends, so a delete never runs while a send is in flight.
        if (m == null || !m.CanDelete || _mode != "chat" || _sending) return;
        var site = _site; var id = _openId;
        if (id.Length == 0 || !_svc.SignedIn) return;
        _sending = true;
        // The completion goes through `Page`, so it reaches the live view even if this one was
        // replaced.
        Run(() => _svc.DeleteMessage(site, id, m.Id), r => Page.AfterDeleteMessage(site, id, m, r));
    }

    void AfterDeleteMessage(string site, string id, ChatModel.Message m, ChatModel.Detail r)
    {
        // Cleared before the project check, so the flag never stays set.
        _sending = false;
        if (!Here(site)) return;
        _confirmMsg = "";
        if (r != null && r.Ok)
        {
            // Deleting the message being edited ends the edit and restores the chat's draft.
            if (_composer.EditingId == m.Id)
            {
                _composer.EndEdit(); _composer.SetDraft(_drafts.TryGetValue(DK(id), out var d) ? d : "");
            }
            if (_mode == "chat" && _openId == id)
            {
                // The answer is the updated chat, shown directly.
                _detail = r; _detailErr = "";
                ShowChat();
            }
            Fetch();
        }
        else
        {
            _composer.SetError(r != null ? r.Error : ChatText.Unavailable);
            // On failure, the chat is reloaded so it shows the server's state.
            FetchDetail();
            if (_drawer.IsOpen) _drawer.Rebuild();
        }
    }

    void SendFromComposer(string text)
    {
        // In the new-question form, Send opens a new chat instead.
        if (_mode == "new") { SendNew(); return; }
        if (_mode != "chat" || _sending) return;
        var site = _site; var id = _openId;
        if (id.Length == 0 || !_svc.SignedIn) return;
        // A message being edited is sent as an edit, not as a new reply.
        var editId = _composer.EditingId;
        Func<ChatModel.Detail> work;
        if (editId.Length > 0)
        {
            work = () => _svc.Edit(site, id, editId, text);
        }
        else
        {
            // With a file picked, the reply goes out as upload + send.
            if (_limits != null && ChosenFiles(id).Count > 0) { SendWithFiles(site, id, text); return; }
            // One message, one request id: a retry of the same text reuses it.
            var rkey = id + "|" + text.Trim();
            // One request id per chat and trimmed text: a failed "hi" resent as "hi " reuses the
            // id, so the server can treat it as the same message, while changed text gets a new
            // id.
            if (_sendReqFor != rkey) { _sendReqFor = rkey; _sendReq = _svc.NewRequestId(); }
            var req = _sendReq;
            work = () => _svc.Post(site, id, text, req);
        }
        // `SetBusy` stores busy in the store, so a view created during the send shows it.
        _sending = true; SetBusy(true); _composer.SetError("");
        // The completion goes through `Page`, the view live at that time.
        Run(work, r => Page.AfterSend(site, id, editId, r));
    }

    void AfterSend(string site, string id, string editId, ChatModel.Detail r)
    {
        // Busy is cleared before any project check, so it never stays on.
        _sending = false; SetBusy(false);
        // A sent reply's draft goes, even when the project changed meanwhile.
        if (r != null && r.Ok && editId.Length == 0) { _drafts.Remove(DK(site, id)); _sendReqFor = ""; }
        // A send from another project changes nothing on this screen.
        if (!Here(site)) return; // the project changed on top: its result stays with it
        if (r != null && r.Ok)
        {
            if (editId.Length > 0)
            {
                // After an edit, the box goes back to the chat's saved draft; after a reply, it is
                // emptied.
                _composer.EndEdit(); _composer.SetDraft(_drafts.TryGetValue(DK(id), out var d) ? d : "");
            }
            else _composer.SetDraft("");
            if (_mode == "chat" && _openId == id)
            {
                _detail = r; _detailErr = ""; MarkRead(r.Topic);
                ShowChat();
                // Only a new reply scrolls to the bottom; an edit keeps the reader's place.
                if (editId.Length == 0) _drawer.ScrollToBottom();
            }
            // Refetches so the list's order and previews follow the send.
            Fetch();
        }
        else _composer.SetError(r != null ? r.Error : ChatText.Unavailable);
    }

    /// <summary>A new chat's files belong to the drawer they were chosen in; the
    /// reply's to its chat.</summary>
    string FilesKey => _mode == "new" ? NewFilesKey : _openId;

    /// <summary>
    /// The new form accepts files only when the limits allow them for a new topic.
    /// </summary>
    bool NewAttachAllowed => _mode == "new" && _limits != null && _limits.NewTopic;

    /// <summary>Files may be attached to a chat the person can write in once the limits
    /// are known, or to a new chat when the limits allow it.</summary>
    void UpdateAttachAllowed()
    {
        // Attaching is enabled in a loaded, writable, not-deleted chat once the limits are known,
        // or in the new form when it allows files.
        _composer.AttachAllowed = (_mode == "chat" && _limits != null && _detail != null && _detail.Ok && _detail.CanPost
            && !_detail.IsDeleted) || NewAttachAllowed;
    }

    List<ChatModel.Pick> FilesOf(string id)
    {
        // Creates and stores an empty list on first use.
        if (!_picks.TryGetValue(DK(id), out var l)) _picks[DK(id)] = l = new List<ChatModel.Pick>();
        return l;
    }

    /// <summary>The OS picker: one call, several files; a failed pick is a quiet
    /// decline.</summary>
    public async void PickFiles()
    {
        // No picking while sending, editing, without limits, or without file access.
        if (_sending || _limits == null || _composer.Editing || _files == null) return;
        if (_mode == "chat" ? _openId.Length == 0 : !NewAttachAllowed) return;
        // The key is captured before the picker opens, so files chosen after switching drawers are
        // not added to the wrong place.
        var key = FilesKey;
        IReadOnlyList<string> paths;
        // A picker that throws is treated as a decline.
        try { paths = await _files.PickFiles(this, "Attach files"); }
        catch { paths = null; }
        AddFiles(key, paths);
    }

    /// <summary>Adds the picked files to the chat's list, counted against what it
    /// already holds (ChatAttach.Add); the verdict shows as the box's error.</summary>
    public void AddFiles(string key, IReadOnlyList<string> paths)
    {
        // Ignores an empty pick and a pick whose drawer is no longer the current one.
        if (paths == null || paths.Count == 0 || key != FilesKey) return;
        var files = FilesOf(key);
        // `ChatAttach.Add` adds what fits to the list and returns its verdict, which is shown as
        // the composer's error.
        var verdict = ChatAttach.Add(files, new List<string>(paths), p => _files.SizeOf(p), _limits);
        // Leaves no empty list stored.
        if (files.Count == 0) _picks.Remove(DK(key));
        _composer.SetFiles(files);
        _composer.SetError(verdict);
        _composer.FocusBox();
    }

    public void RemoveFile(ChatModel.Pick p)
    {
        // `&&` binds first: removal is allowed only in a chat or the new form, not while sending,
        // and with a file given.
        if (_mode != "chat" && _mode != "new" || _sending || p == null) return;
        var key = FilesKey;
        if (_picks.TryGetValue(DK(key), out var l))
        {
            l.Remove(p);
            if (l.Count == 0) _picks.Remove(DK(key));
        }
        // The composer gets a copy of what remains.
        _composer.SetFiles(ChosenFiles(key));
        _composer.SetError("");
    }

    /// <summary>A reply with files: the limits are checked first, then the upload,
    /// then the reply is posted with the returned ids. On any failure the reply text and
    /// the files stay, so the next attempt repeats exactly the same send.</summary>
    void SendWithFiles(string site, string id, string text)
    {
        var picks = ChosenFiles(id);
        var pre = ChatAttach.Check(picks, _limits);
        // A failed limits check stops before any upload.
        if (pre.Length > 0) { _composer.SetError(pre); return; }
        // The request id identifies the combination of the chosen files and the
        // same reply text: a retry repeats it.
        var fkey = id + "|" + text.Trim();
        // The key includes each file's path, so the same text with other files gets a new request
        // id.
        foreach (var p in picks) fkey += "|" + p.Path;
        if (_sendReqFor != fkey) { _sendReqFor = fkey; _sendReq = _svc.NewRequestId(); }
        var requestId = _sendReq;
        var lim = _limits;
        int total = picks.Count;
        _sending = true; SetBusy(true); _composer.SetError("");
        SetProgress(ChatText.Uploading(total, 0));
        // Captured so progress callbacks go quiet once the store's generation changes.
        int sgen = _store.Gen; // a screen closed mid-send goes quiet (life of the view)
        Run(() =>
        {
            // Upload progress arrives on a worker thread and is moved to the UI thread; it is
            // shown only while this send is still running.
            var err = _svc.Upload(site, id, picks, lim, pct => Ui(() =>
            {
                if (_sending && sgen == _store.Gen) Page.SetProgress(ChatText.Uploading(total, pct));
            }), out var ids);
            // An upload error ends the work without posting.
            if (err.Length > 0) return new SendOutcome { UploadError = err };
            // The reply is posted with the uploaded ids under the same request id.
            return new SendOutcome { Detail = _svc.Post(site, id, text, requestId, ids) };
        }, o => Page.AfterSendWithFiles(site, id, picks, o));
    }

    // One completion bundles the upload's ids and the answer of the request they
    // travel with, so the completion applies as one step.
    sealed class SendOutcome
    {
        /// <summary>
        /// Set when the upload failed; the reply was then never posted.
        /// </summary>
        public string UploadError;
        public ChatModel.Detail Detail;
    }

    void AfterSendWithFiles(string site, string id, List<ChatModel.Pick> picks, SendOutcome o)
    {
        _sending = false;
        SetBusy(false);
        SetProgress("");
        bool here = Here(site);
        // No outcome means the work threw; nothing was sent and the files stay attached.
        if (o == null) { if (here) _composer.SetError(ChatText.Unavailable + " Nothing was sent; your files are still attached."); return; }
        if (o.UploadError != null) { if (here) _composer.SetError(o.UploadError); return; }
        var r = o.Detail;
        if (r != null && r.Ok)
        {
            // A sent reply's files and draft go even when another project is shown now.
            _picks.Remove(DK(site, id));
            _drafts.Remove(DK(site, id));
            _sendReqFor = "";
            if (!here) return;
            if (_mode == "chat" && _openId == id)
            {
                _composer.SetDraft(""); _composer.SetFiles(null);
                _detail = r; _detailErr = ""; MarkRead(r.Topic);
                ShowChat();
                _drawer.ScrollToBottom();
            }
            Fetch();
        }
        else
        {
            // Nothing was sent: the files stay for a retry.
            if (r != null && r.Code == "ERR_NOT_FOUND") foreach (var p in picks) p.UploadedId = ""; // the chat vanished: repeat the uploads
            var err = r != null ? r.Error : ChatText.Unavailable;
            // Adds a full stop only when the error lacks one.
            if (here) _composer.SetError(err + (err.EndsWith(".") ? "" : ".") + " Nothing was sent; your files are still attached.");
        }
    }

    // ---- files ------------------------------------------------------------

    string NoteKey(ChatModel.Message m, ChatModel.Attachment a) => DK(_openId) + "|" + m.Id + "|" + a.Id;

    /// <summary>
    /// Returns the download note of this attachment, or null when there is none.
    /// </summary>
    ChatModel.AttachNote NoteFor(ChatModel.Message m, ChatModel.Attachment a)
        => m != null && a != null && _notes.TryGetValue(NoteKey(m, a), out var n) ? n : null;

    // The native save picker: the person chooses the folder and name (the app never
    // writes in silence). The bytes are checked against the SHA the server declared:
    // a difference keeps the file from being written; a declined or failed choice
    // quietly changes nothing.
    public async void DownloadAttachment(ChatModel.Message m, ChatModel.Attachment a)
    {
        // Downloads happen only from an open chat.
        if (m == null || a == null || _mode != "chat" || _files == null) return;
        var site = _site; var topic = _openId;
        if (topic.Length == 0 || !_svc.SignedIn) return;
        // Fixed while the save picker is open: a switch during it must not move the
        // note of the attachment the person clicked onto another chat.
        var key = NoteKey(m, a);
        string path;
        try { path = await _files.SaveAs(this, "Save attachment", ChatAttach.SafeFileName(a.Name)); }
        catch { path = null; }
        // A cancelled save dialog changes nothing.
        if (string.IsNullOrEmpty(path)) return;
        // The note shows progress while the download runs.
        _notes[key] = new ChatModel.AttachNote { Text = "Downloading…" };
        if (_drawer.IsOpen) _drawer.Rebuild();
        Run(() =>
        {
            var dl = _svc.Download(site, topic, a.Id);
            // A failed or empty download returns the server's error, or the generic one.
            if (dl == null || !dl.Ok || dl.Bytes == null)
                return new ChatModel.AttachNote { Text = dl != null && dl.Error.Length > 0 ? dl.Error : ChatText.Unavailable, Error = true };
            // Bytes that do not match the declared SHA-256 are never written.
            if (!ChatAttach.ShaMatches(a, dl.Bytes, dl.Sha256))
                return new ChatModel.AttachNote { Text = ChatText.ShaDiffers(a.Name), Error = true };
            // A failing write becomes a "could not save" note.
            try { _files.Write(path, dl.Bytes); }
            catch { return new ChatModel.AttachNote { Text = ChatText.CouldNotSave(a.Name), Error = true }; }
            return new ChatModel.AttachNote { Text = ChatText.Saved(path) };
        }, note =>
        {
            // The note is stored under the key captured before the dialog, so it lands on the
            // clicked attachment even after the chat changes.
            _notes[key] = note ?? new ChatModel.AttachNote { Text = ChatText.Unavailable, Error = true };
            if (_mode == "chat" && _drawer.IsOpen) _drawer.Rebuild();
        });
    }

    // ---- new chat (manager) -----------------------------------------------

    public void OpenNew() { OpenNewWith(null, "", "", "", false); }

    /// <summary>Opens the ask form, optionally filled from a suggestion. A subject or
    /// body replaces the kept one only when it has text or comes from a suggestion, so
    /// what the person typed survives a plain reopen.</summary>
    public void OpenNewWith(ChatModel.Target to, string subject, string body,
        string fromSuggestion, bool focusSend)
    {
        // Opening the form ends any message edit in progress.
        if (_composer.Editing) _composer.EndEdit();
        fromSuggestion = fromSuggestion ?? "";
        if (to != null) _askTo = to;
        // Only text, or any value coming from a suggestion, replaces the kept subject; `OpenNew`
        // passes "", so what was typed survives.
        if (subject != null && (subject.Length > 0 || fromSuggestion.Length > 0)) _askSubject = subject;
        // The same rule for the body.
        if (body != null && (body.Length > 0 || fromSuggestion.Length > 0)) _askBody = body;
        _askFromSuggestion = fromSuggestion; _askErr = "";
        _mode = "new"; _composer.SetCue("Write your question...");
        _composer.SetDraft(_askBody);
        _composer.SetError("");
        // A new question requires text in the composer.
        _composer.IsVisible = true; _composer.TextRequired = true;
        UpdateAttachAllowed();
        // The form's kept files show only when new chats accept files.
        _composer.SetFiles(NewAttachAllowed ? ChosenFiles(NewFilesKey) : null);
        // Going through _drawer.Place keeps the width and the side-by-side state in
        // step: the column narrows to close the open chat's strip, and Open alone
        // would not touch it.
        bool ow = SideBySide;
        // Placing the drawer first keeps width and side-by-side state in step before opening.
        _drawer.Place(_pageW > 0 ? _pageW : 904);
        _drawer.Open("New chat", BuildNew, null, _composer, "new");
        // Recomputes the column when opening changed whether the drawer sits beside the list.
        if (SideBySide != ow) Column(out _colX, out _colW);
        // A suggestion already says who and what: the send is the next decision.
        if (focusSend && _askTo != null && _composer.Draft.Trim().Length > 0) _composer.FocusSend();
        else _composer.FocusBox();
        Render();
    }

    /// <summary>The choices of the receiver: the server's answerers except yourself,
    /// then "All agents".</summary>
    public List<KeyValuePair<string, ChatModel.Target>> AskChoices()
    {
        // Built from the last list's answerers; with no list, only "All agents" is offered.
        var outL = new List<KeyValuePair<string, ChatModel.Target>>();
        if (_last != null)
            foreach (var p in _last.Answerers)
            {
                // The person asking is never offered as a receiver.
                if (p.IsYou) continue; // you do not answer yourself again
                // Answerers with neither label nor reference are skipped; a reference without a
                // label is named "A team member".
                if (p.Label.Length == 0 && p.UserRef.Length == 0) continue;
                outL.Add(new KeyValuePair<string, ChatModel.Target>(p.Label.Length > 0 ? p.Label : "A team member",
                    new ChatModel.Target { Type = "USER_AGENT", UserRef = p.UserRef, UserLabel = p.Label, Label = p.Label, FullName = p.FullName }));
            }
        // "All agents" is always the last choice.
        outL.Add(new KeyValuePair<string, ChatModel.Target>("All agents", new ChatModel.Target { Type = "ALL_AGENTS", Label = "All agents" }));
        return outL;
    }

    Control BuildNew(double w)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var who = SynUi.Para("Ask", 13, Tokens.Heading, 1, SynUi.Medium);
        who.Margin = new Thickness(0, 0, 0, 6);
        stack.Children.Add(who);
        var choices = AskChoices();
        var label = "Choose who should answer";
        // The dropdown shows the label of the choice matching the kept receiver; with no match, it
        // keeps the prompt.
        for (int i = 0; i < choices.Count; i++) if (_askTo != null && SameTarget(_askTo, choices[i].Value)) label = choices[i].Key;
        var target = new FilterDropdown(label)
        {
            MaxWidth = Math.Min(w, 360),
            HorizontalAlignment = HorizontalAlignment.Left,
            MenuFactory = () =>
            {
                var m = NewMenu();
                // The first item clears the receiver.
                m.Items.Add(Item("Choose who should answer", () => { _askTo = null; _askErr = ""; _drawer.Rebuild(); }, _askTo == null));
                foreach (var c in choices)
                {
                    var c2 = c;
                    // Choosing a receiver clears the "choose who" error and rebuilds the form.
                    var item = Item(c.Key, () => { _askTo = c2.Value; _askErr = ""; _drawer.Rebuild(); }, _askTo != null && SameTarget(_askTo, c.Value));
                    // The full name tells apart people with the same label.
                    if ((c.Value.FullName ?? "").Length > 0) ToolTip.SetTip(item, c.Value.FullName);
                    m.Items.Add(item);
                }
                return m;
            },
        };
        AutomationProperties.SetName(target, "Ask");
        _askToBox = target;
        stack.Children.Add(target);
        var sj = SynUi.Para("Subject (optional)", 13, Tokens.Heading, 1, SynUi.Medium);
        sj.Margin = new Thickness(0, 16, 0, 6);
        stack.Children.Add(sj);
        // The subject is limited to 120 characters.
        var subj = new TextBox { Text = _askSubject, MaxLength = 120, FontSize = 14, Padding = new Thickness(12, 0) };
        subj.Classes.Add("sn");
        AutomationProperties.SetName(subj, "Subject");
        // Each edit goes straight to the store, so the subject survives a drawer rebuild.
        subj.TextChanged += (_, _) => _askSubject = subj.Text ?? "";
        _askSubjectBox = subj;
        stack.Children.Add(subj);
        var warn0 = SynUi.Para("Never type passwords or keys.", 13, Tokens.Muted);
        warn0.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(warn0);
        // The ask error shows under the form, for example "Choose who should answer."
        if (_askErr.Length > 0)
        {
            var err = SynUi.Para(_askErr, 13, Tokens.Danger);
            err.Margin = new Thickness(0, 10, 0, 0);
            AutomationProperties.SetName(err, "Error");
            stack.Children.Add(err);
        }
        return stack;
    }

    static bool SameTarget(ChatModel.Target a, ChatModel.Target b)
    {
        // Different types never match; two "All agents" targets always do.
        if (a == null || b == null || a.Type != b.Type) return false;
        // A person matches by reference when the first target has one, otherwise by label ignoring
        // case.
        return a.Type != "USER_AGENT" || (a.UserRef.Length > 0 && a.UserRef == b.UserRef)
            || (a.UserRef.Length == 0 && string.Equals(a.UserLabel, b.UserLabel, StringComparison.OrdinalIgnoreCase));
    }

    void SendNew()
    {
        if (_sending || !_svc.SignedIn) return;
        var site = _site;
        // Without a receiver, the send stops with an error in the form.
        if (_askTo == null) { _askErr = "Choose who should answer."; _drawer.Rebuild(); return; }
        var text = _composer.Draft;
        var withFiles = NewAttachAllowed && ChosenFiles(NewFilesKey).Count > 0;
        // Files are taken from the new form's list only when new chats accept them.
        List<ChatModel.Pick> picks = withFiles ? ChosenFiles(NewFilesKey) : null;
        if (withFiles)
        {
            var pre = ChatAttach.Check(picks, _limits);
            if (pre.Length > 0) { _composer.SetError(pre); return; }
        }
        // The request id key is "new", the trimmed subject, the trimmed text and each file path;
        // for example "new|Deploy|When?" plus paths. A retry of the same question reuses the id.
        var sb = new System.Text.StringBuilder("new|" + _askSubject.Trim() + "|" + text.Trim());
        if (picks != null) foreach (var p in picks) sb.Append('|').Append(p.Path);
        var key = sb.ToString();
        if (_sendReqFor != key) { _sendReqFor = key; _sendReq = _svc.NewRequestId(); }
        var req = _sendReq; var sug = _askFromSuggestion;
        // Everything the work needs is captured, so later edits in the form do not change this
        // send.
        var subject = _askSubject; var to = _askTo; var lim = _limits;
        int total = picks?.Count ?? 0;
        _sending = true; SetBusy(true); _composer.SetError("");
        // An upload shows its progress at 0 and clears the form's error.
        if (withFiles) { SetProgress(ChatText.Uploading(total, 0)); _askErr = ""; if (_drawer.IsOpen && _mode == "new") _drawer.Rebuild(); }
        int sgen = _store.Gen; // a screen closed mid-send goes quiet (life of the view)
        Run(() =>
        {
            List<string> ups = null;
            if (withFiles)
            {
                // Files for a chat that does not exist yet are uploaded with an empty chat id.
                var err = _svc.Upload(site, "", picks, lim, pct => Ui(() =>
                {
                    if (_sending && sgen == _store.Gen) Page.SetProgress(ChatText.Uploading(total, pct));
                }), out ups);
                if (err.Length > 0) return new SendOutcome { UploadError = err };
            }
            // The chat is created with the uploaded ids, or with none when there are no files.
            return new SendOutcome { Detail = _svc.OpenTopic(site, to, subject, text, req, ups) };
        }, o => Page.AfterSendNew(site, withFiles, picks, sug, o));
    }

    void AfterSendNew(string site, bool withFiles, List<ChatModel.Pick> picks, string sug, SendOutcome o)
    {
        _sending = false; SetBusy(false);
        SetProgress("");
        bool here = Here(site);
        // No outcome means the work threw; the files note is added only when files were chosen.
        if (o == null) { if (here) _composer.SetError(ChatText.Unavailable + (withFiles ? " Nothing was sent; your files are still attached." : "")); return; }
        if (o.UploadError != null) { if (here) _composer.SetError(o.UploadError); return; }
        var r = o.Detail;
        // Success requires the answer to carry the new chat's id.
        if (r != null && r.Ok && r.Topic.Id.Length > 0)
        {
            if (withFiles) _picks.Remove(DK(site, NewFilesKey));
            // The ask form is cleared only when the store still holds it for this project.
            if (string.Equals(_store.AskSite, site, StringComparison.OrdinalIgnoreCase))
            {
                _askSubject = ""; _askBody = ""; _askFromSuggestion = "";
            }
            _sendReqFor = "";
            // A question from a suggestion marks that suggestion accepted, then refreshes the list
            // if the project is still shown.
            if (sug.Length > 0 && _sug != null)
            {
                var qid = r.Topic.Id;
                Run(() => _sug.Accept(site, sug, qid), x => { if (Here(site)) FetchSuggestions(); });
            }
            // If the person left the project, the new chat is not opened here.
            if (!here) return; // the new chat stays with its project
            _askErr = "";
            // The drawer switches to the new chat with its returned detail, at its recent page,
            // without a search highlight.
            _mode = "chat"; _openId = r.Topic.Id; _detail = r; _firstShownId = ""; _detailErr = "";
            _hitQuery = ""; _hitId = ""; _hitScroll = false;
            _composer.SetCue("Write a message...");
            _composer.SetDraft(""); _composer.SetFiles(null);
            MarkRead(r.Topic);
            ShowChat();
            Fetch();
        }
        else
        {
            if (withFiles)
            {
                // The server lost the upload's target: uploaded ids are cleared, so a retry
                // uploads again.
                if (r != null && r.Code == "ERR_NOT_FOUND")
                    foreach (var p in picks) p.UploadedId = "";
                var err = r != null ? r.Error : ChatText.Unavailable;
                if (here) _composer.SetError(err + (err.EndsWith(".") ? "" : ".") + " Nothing was sent; your files are still attached.");
            }
            else if (here)
            {
                // Without files, the error shows in the form, not in the composer.
                _askErr = r != null ? r.Error : ChatText.Unavailable; _composer.SetError("");
                if (_drawer.IsOpen) _drawer.Rebuild();
            }
        }
    }

    // ---- suggestions ------------------------------------------------------

    // The project's suggested questions: fetched on opening, on session changes, after
    // an accepted one and on request. No background refresh behind the person's back.
    void FetchSuggestions()
    {
        var site = _site;
        // Needs a project, both services and a sign-in.
        if (site.Length == 0 || _sug == null || _svc == null || !_svc.SignedIn) return;
        Run(() => _sug.List(site), r =>
        {
            if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)) return;
            // A failure keeps the shown suggestions, except when the server is too old; then they
            // are cleared.
            if (r == null || !r.Ok) { if (r != null && r.OldServer && (_sugItems.Count > 0 || _sugLoaded)) { _sugItems = new(); _sugLoaded = false; SugChanged(); } return; }
            var items = new List<ChatModel.Suggestion>(r.Items);
            var idx = new Dictionary<ChatModel.Suggestion, int>();
            // Each item's original index is recorded, because `List.Sort` is not stable.
            for (int k = 0; k < items.Count; k++) idx[items[k]] = k;
            // Ranked by kind; each rank keeps the server's order within itself.
            items.Sort((x, y) =>
            {
                int c = SuggestText.Rank(x).CompareTo(SuggestText.Rank(y));
                // Same rank: the server's order decides.
                return c != 0 ? c : idx[x].CompareTo(idx[y]);
            });
            _sugItems = items; _sugLoaded = true; _sugDismissed = r.DismissedCount;
            SugChanged();
        });
    }

    void SugChanged()
    {
        // The suggestions drawer rebuilds when open, and the header's link count follows through
        // the render.
        if (_mode == "suggestions" && _drawer.IsOpen) _drawer.Rebuild();
        Render(); // the entry's copy and its wide/narrow placement
    }

    /// <summary>Opens the suggestions list; a second action closes the drawer.</summary>
    public void ToggleSuggestions()
    {
        // A second toggle while open closes the drawer.
        if (_mode == "suggestions" && _drawer.IsOpen) { CloseDrawer(); return; }
        _mode = "suggestions";
        var menu = IconButtonSn.Menu("Suggestions menu", "More");
        menu.Click += () =>
        {
            var m = NewMenu();
            m.Items.Add(Item("Refresh suggestions", FetchSuggestions));
            // The dismissed item shows the current dismissed count.
            m.Items.Add(Item(SuggestText.DismissedMenu(_sugDismissed), OpenDismissed));
            ShowMenu(menu, m);
        };
        // Going through _drawer.Place keeps the column in step with the drawer.
        bool ow = SideBySide;
        _drawer.Place(_pageW > 0 ? _pageW : 904);
        _drawer.Open("Suggestions", BuildSuggestions, menu, null, "suggestions");
        // Recomputes the column when opening changed the side-by-side state.
        if (SideBySide != ow) Column(out _colX, out _colW);
        // Suggestions are refetched each time the drawer opens.
        FetchSuggestions();
        Render();
    }

    Control BuildSuggestions(double w)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var lead = SynUi.Para("Questions you could ask the people of this project, each one ready to send. Nothing is asked until you send it.", 14, Tokens.Muted, 3);
        lead.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(lead);
        if (_sugError.Length > 0)
        {
            var err = SynUi.Para(_sugError, 13, Tokens.Danger, 3);
            err.Margin = new Thickness(0, 4, 0, 4);
            AutomationProperties.SetName(err, "Error");
            stack.Children.Add(err);
        }
        // An empty list shows a note but still shows the dismissed footer below.
        if (_sugItems.Count == 0)
        {
            var none = SynUi.Para("No suggested questions right now. GalsaTra looks again when the project changes.", 14, Tokens.Text, 3);
            none.Margin = new Thickness(0, 8, 0, 0);
            AutomationProperties.SetName(none, "No suggestions");
            stack.Children.Add(none);
        }
        for (int i = 0; i < _sugItems.Count; i++)
        {
            if (i > 0) stack.Children.Add(SynUi.Divider());
            stack.Children.Add(SuggestionRow(_sugItems[i], w));
        }
        if (_sugDismissed > 0)
        {
            var dismissed = SynUi.Para(SuggestText.DismissedFooter(_sugDismissed), 13, Tokens.Muted, 3);
            dismissed.Margin = new Thickness(0, 12, 0, 0);
            AutomationProperties.SetName(dismissed, "Dismissed");
            stack.Children.Add(dismissed);
        }
        return stack;
    }

    Control SuggestionRow(ChatModel.Suggestion s, double w)
    {
        // One suggestion: its subject first, then the question and why; a click on the
        // subject shows it in full.
        var row = new StackPanel { Orientation = Orientation.Vertical };
        row.Margin = new Thickness(0, 14, 0, 14);
        row.Tag = s.Id;
        AutomationProperties.SetName(row, "Suggested question: " + s.Subject);
        // Expanded rows lift the line limits and show the evidence.
        bool expanded = _sugExpanded.Contains(s.Id);
        var subj = SynUi.Para(s.Subject, 14, Tokens.Heading, expanded ? 0 : 2, SynUi.Medium);
        subj.Margin = new Thickness(0, 0, 0, 2);
        // The subject reveals the full questions below it, as a tappable summary.
        subj.Cursor = new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(subj, expanded ? "Click to close" : "Click to read it in full");
        // Clicking the subject toggles the full view.
        subj.PointerReleased += (_, _) => ToggleExpanded(s);
        AutomationProperties.SetName(subj, "Subject");
        row.Children.Add(subj);
        // A suggestion with a named receiver shows who, the question to ask and why; the other
        // kind shows who suggested it and its kind, with the question only when expanded.
        if (s.HasAsk)
        {
            var to = SynUi.Para(SuggestText.AskToLine(s), 13, Tokens.Text, 1);
            to.Margin = new Thickness(0, 2, 0, 4);
            AutomationProperties.SetName(to, "To");
            row.Children.Add(to);
            var q = SynUi.Para(s.AskQuestion, 14, Tokens.Text, expanded ? 0 : 3);
            q.Cursor = new Cursor(StandardCursorType.Hand);
            q.PointerReleased += (_, _) => ToggleExpanded(s);
            AutomationProperties.SetName(q, "Question");
            row.Children.Add(q);
            if (s.Why.Length > 0)
            {
                var why = SynUi.Para(s.Why, 13, Tokens.Muted, expanded ? 0 : 2);
                why.Margin = new Thickness(0, 4, 0, 0);
                AutomationProperties.SetName(why, "Why");
                row.Children.Add(why);
            }
            // Proposer and kind on one line.
            var meta = new List<string>();
            var who = SuggestText.ByLine(s, Zone);
            if (who.Length > 0) meta.Add(who);
            var kind = SuggestText.KindLine(s);
            if (kind.Length > 0) meta.Add(kind);
            if (meta.Count > 0)
            {
                var mt = SynUi.Para(string.Join(" · ", meta), 13, Tokens.Muted, expanded ? 0 : 1);
                mt.Margin = new Thickness(0, 4, 0, 0);
                AutomationProperties.SetName(mt, "Kind");
                // The tooltip gives the proposer in full, with the suggestion time.
                if (who.Length > 0) ToolTip.SetTip(mt, SuggestText.ByLineTip(s.ProposerLabel, s.ProposerType, s.SuggestedUtc, Zone));
                row.Children.Add(mt);
            }
        }
        else
        {
            var who = SuggestText.ByLine(s, Zone);
            if (who.Length > 0)
            {
                // Who suggested it, above the question.
                var by = SynUi.Para(who, 13, Tokens.Muted, 1);
                by.Margin = new Thickness(0, 0, 0, 2);
                AutomationProperties.SetName(by, "Suggested by");
                ToolTip.SetTip(by, SuggestText.ByLineTip(s.ProposerLabel, s.ProposerType, s.SuggestedUtc, Zone));
                row.Children.Add(by);
            }
            var kind = SuggestText.KindLine(s);
            if (kind.Length > 0)
            {
                var kt = SynUi.Para(kind, 13, Tokens.Muted, 1);
                kt.Margin = new Thickness(0, 0, 0, 2);
                AutomationProperties.SetName(kt, "Kind");
                row.Children.Add(kt);
            }
            if (expanded)
            {
                var q = SynUi.Para(s.Question, 14, Tokens.Text);
                q.Margin = new Thickness(0, 6, 0, 0);
                AutomationProperties.SetName(q, "Question");
                row.Children.Add(q);
                if (s.Why.Length > 0)
                {
                    var why = SynUi.Para(s.Why, 13, Tokens.Muted);
                    why.Margin = new Thickness(0, 6, 0, 0);
                    AutomationProperties.SetName(why, "Why");
                    row.Children.Add(why);
                }
            }
        }
        if (expanded)
        {
            // Evidence lines appear only in the expanded view.
            foreach (var ev in s.Evidence)
            {
                var e = SynUi.Para(SuggestText.EvidenceLine(ev), 13, Tokens.Muted);
                e.Margin = new Thickness(0, 4, 0, 0);
                AutomationProperties.SetName(e, "Evidence");
                row.Children.Add(e);
            }
        }
        var askBtn = SuggestText.AskLinkText(s);
        var ask = new TextLink(askBtn, () => AskFromSuggestion(s), LinkKind.Normal);
        AutomationProperties.SetName(ask, askBtn + ": " + s.Subject);
        // The tooltip names the person for a directed suggestion; otherwise it says the question
        // can still be changed before sending.
        ToolTip.SetTip(ask, s.HasAsk ? SuggestText.AskPersonTip(s)
            : "Start a new chat with this question: you can change it before you send it.");
        var dismiss = new TextLink("Dismiss", () => DismissSuggestion(s), LinkKind.Muted);
        AutomationProperties.SetName(dismiss, "Dismiss: " + s.Subject);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 6 };
        actions.Margin = new Thickness(0, 8, 0, 0);
        actions.Children.Add(ask);
        actions.Children.Add(dismiss);
        row.Children.Add(actions);
        return row;
    }

    void ToggleExpanded(ChatModel.Suggestion s)
    {
        // `Remove` returning false means it was not expanded, so it is added.
        if (!_sugExpanded.Remove(s.Id)) _sugExpanded.Add(s.Id);
        if (_drawer.IsOpen) _drawer.Rebuild();
    }

    public void DismissSuggestion(ChatModel.Suggestion s)
    {
        if (s == null || _sug == null) return;
        var site = _site;
        // The index is kept to put the suggestion back on failure.
        int at = _sugItems.FindIndex(x => x.Id == s.Id); // kept to put it back on failure
        if (at < 0) return;
        // Removed and counted at once, before the server answers.
        _sugItems.RemoveAt(at);
        _sugError = ""; _sugDismissed++;
        SugChanged();
        Run(() => _sug.Dismiss(site, s.Id, ""), r =>
        {
            // Success needs nothing more.
            if (r != null && r.Ok) return;
            // After a project change, the local list is not touched.
            if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)) return; // left the project: local state is gone with the list
            // Put back at its index, clamped to the list's length; for example, a suggestion from
            // index 3 goes back at 2 when only 2 remain. The count drops but never below 0.
            if (!_sugItems.Exists(x => x.Id == s.Id)) { _sugItems.Insert(Math.Min(at, _sugItems.Count), s); _sugDismissed = Math.Max(0, _sugDismissed - 1); }
            _sugError = "The suggestion was not dismissed: " + (r != null && r.Error.Length > 0 ? r.Error : ChatText.Unavailable);
            SugChanged();
        });
    }

    /// <summary>Fills the ask form with the suggestion: the person it names or all
    /// agents, subject and question text. No request until Send.</summary>
    public void AskFromSuggestion(ChatModel.Suggestion s)
    {
        if (s == null) return;
        ChatModel.Target to = null;
        // A directed suggestion takes the matching answerer by reference and focuses Send.
        if (s.HasAsk)
            foreach (var c in AskChoices())
                if (c.Value.Type == "USER_AGENT" && c.Value.UserRef == s.AskToRef) to = c.Value;
        // `focusSend` is true: the form only waits for confirmation.
        if (to != null) { OpenNewWith(to, s.Subject, s.AskQuestion, s.Id, true); return; }
        // Otherwise the person it was meant for, if the project still lists them; else
        // all agents.
        if (s.ToUserRef.Length > 0 || s.ToLabel.Length > 0)
            foreach (var c in AskChoices())
                if (c.Value.Type == "USER_AGENT" && ((s.ToUserRef.Length > 0 && c.Value.UserRef == s.ToUserRef)
                    || string.Equals(c.Value.UserLabel, s.ToLabel, StringComparison.OrdinalIgnoreCase)))
                    to = c.Value;
        // With no matching person, the question goes to all agents.
        if (to == null) to = new ChatModel.Target { Type = "ALL_AGENTS", Label = "All agents" };
        // An undirected suggestion uses its general question and leaves focus in the box.
        OpenNewWith(to, s.Subject, s.Question, s.Id, false);
    }

    // ---- dismissed lists --------------------------------------------------

    public void OpenDismissed()
    {
        // Clears the note and any pending confirmation for a fresh view.
        _mode = "dismissed"; _disNote = ""; _disConfirm = "";
        var menu = IconButtonSn.Menu("Dismissed suggestions menu", "More");
        menu.Click += () =>
        {
            var m = NewMenu();
            m.Items.Add(Item("Back to suggestions", ToggleSuggestionsFromDismissed));
            m.Items.Add(Item("Refresh", FetchDismissed));
            ShowMenu(menu, m);
        };
        _drawer.Place(_pageW > 0 ? _pageW : 904);
        _drawer.Open("Dismissed suggestions", BuildDismissed, menu, null, "dismissed");
        // Starts the load; the drawer shows loading until the first answer.
        FetchDismissed();
        Render();
    }

    void ToggleSuggestionsFromDismissed()
    {
        if (_mode != "dismissed") return;
        // The mode is cleared before `ToggleSuggestions` opens the suggestions drawer.
        _mode = "";
        ToggleSuggestions();
    }

    void FetchDismissed()
    {
        var site = _site;
        // Needs a project, the suggestions service and a sign-in.
        if (site.Length == 0 || _sug == null || !_svc.SignedIn) return;
        // The drawer is rebuilt right away, so the loading state shows.
        _disLoading = true;
        if (_mode == "dismissed" && _drawer.IsOpen) _drawer.Rebuild();
        Run(() => _sug.Dismissed(site, "syndication"), r =>
        {
            // Answers for another project are dropped.
            if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)) return;
            _disLoading = false;
            // A failed refresh keeps the items already loaded and shows the error.
            if (r == null || !r.Ok) { _disError = r != null && r.Error.Length > 0 ? r.Error : ChatText.Unavailable; }
            else { _disItems = new List<ChatModel.DismissedItem>(r.Items); _disDeleted = r.DeletedCount; _disLoaded = true; _disError = ""; }
            if (_mode == "dismissed" && _drawer.IsOpen) _drawer.Rebuild();
        });
    }

    Control BuildDismissed(double w)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var back = new TextLink("← Back to suggestions", ToggleSuggestionsFromDismissed, LinkKind.Normal);
        back.Margin = new Thickness(0, 0, 0, 12);
        AutomationProperties.SetName(back, "Back to suggestions");
        stack.Children.Add(back);
        var note = SynUi.Para("Suggestions dismissed on this project. They never come back by themselves, neither from GalsaTra nor from the agents. " +
            "Restore puts one back among the suggestions. Each one is removed for good 30 days after it was dismissed: only its fingerprint is kept.", 14, Tokens.Muted, 8);
        note.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(note);
        // An error takes precedence over a note.
        if (_disError.Length > 0) stack.Children.Add(new AlertBox(_disError, "danger") { Margin = new Thickness(0, 4, 0, 4) });
        else if (_disNote.Length > 0) stack.Children.Add(new AlertBox(_disNote, "neutral") { Margin = new Thickness(0, 4, 0, 4) });
        // The loading page shows only before the first load; a refresh keeps the rows visible.
        if (_disLoading && !_disLoaded)
        {
            var ld = PageStateView.Build("loading", null, "Loading dismissed suggestions...", null, null, true);
            ld.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(ld);
            return stack;
        }
        // The empty message waits for a load, so it is not shown during the first fetch.
        if (_disItems.Count == 0 && _disLoaded)
        {
            var empty = SynUi.Para("No dismissed suggestions.", 14, Tokens.Text, 2);
            empty.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(empty);
        }
        for (int i = 0; i < _disItems.Count; i++)
        {
            if (i > 0) stack.Children.Add(SynUi.Divider());
            var it = _disItems[i];
            var row = new StackPanel { Orientation = Orientation.Vertical };
            row.Margin = new Thickness(0, 14, 0, 14);
            row.Tag = it.Id;
            AutomationProperties.SetName(row, "Dismissed suggestion: " + it.Title);
            if (it.KindLabel.Length > 0)
            {
                var kl = SynUi.Para(it.KindLabel, 13, Tokens.Muted, 1);
                kl.Margin = new Thickness(0, 0, 0, 2);
                row.Children.Add(kl);
            }
            var title = SynUi.Para(it.Title, 14, Tokens.Heading, 2, SynUi.Medium);
            title.Margin = new Thickness(0, 0, 0, 2);
            row.Children.Add(title);
            row.Children.Add(SynUi.Para(SuggestText.MetaLine(it, Zone), 13, Tokens.Muted, 2));
            var removes = ChatText.RemovesLine(it.RemovesUtc, Zone);
            if (removes.Length > 0) row.Children.Add(SynUi.Para(removes, 13, Tokens.Muted, 1));
            var item = it;
            // The row being confirmed shows the warning and a delete button instead of the links.
            if (_disConfirm == it.Id)
            {
                row.Children.Add(new AlertBox("Delete this suggestion permanently? Its text is removed for good. GalsaTra keeps only its fingerprint, so neither GalsaTra nor the agents will suggest it again.", "warning") { Margin = new Thickness(0, 10, 0, 0) });
                var del = new Button { Content = "Delete permanently" }; del.Classes.Add("danger");
                AutomationProperties.SetName(del, "Delete permanently: " + it.Title);
                del.Click += (_, _) => ConfirmDeleteDismissed(item);
                var keep = new TextLink("Cancel", () => { _disConfirm = ""; _drawer.Rebuild(); }, LinkKind.Normal);
                AutomationProperties.SetName(keep, "Cancel delete");
                var conf = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 8 };
                conf.Margin = new Thickness(0, 10, 0, 0);
                conf.Children.Add(del);
                conf.Children.Add(keep);
                row.Children.Add(conf);
            }
            else
            {
                var restore = new TextLink("Restore", () => RestoreDismissed(item), LinkKind.Normal);
                AutomationProperties.SetName(restore, "Restore: " + it.Title);
                ToolTip.SetTip(restore, "Put it back among the suggestions.");
                // Asking to delete permanently opens the confirmation in this row only and clears
                // messages.
                var del = new TextLink("Delete permanently", () => { _disConfirm = item.Id; _disError = ""; _disNote = ""; _drawer.Rebuild(); }, LinkKind.Danger);
                AutomationProperties.SetName(del, "Delete permanently: " + it.Title);
                ToolTip.SetTip(del, "Remove its text for good; only its fingerprint is kept.");
                var row2 = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 6 };
                row2.Margin = new Thickness(0, 8, 0, 0);
                row2.Children.Add(restore);
                row2.Children.Add(del);
                row.Children.Add(row2);
            }
            stack.Children.Add(row);
        }
        if (_disDeleted > 0)
        {
            var deleted = SynUi.Para(SuggestText.DeletedCountText(_disDeleted), 13, Tokens.Muted, 3);
            deleted.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(deleted);
        }
        return stack;
    }

    void RestoreDismissed(ChatModel.DismissedItem it)
    {
        var site = _site;
        // The index is kept to put the item back on failure.
        int at = _disItems.FindIndex(x => x.Id == it.Id);
        if (at < 0) return;
        // Removed before the server answers.
        _disItems.RemoveAt(at);
        _disConfirm = ""; _disError = ""; _disNote = "";
        _drawer.Rebuild();
        Run(() => _sug.Restore(site, "syndication", it.Id), r =>
        {
            if (r != null && r.Ok)
            {
                // Restored but not visible: a note says why it is missing from the suggestions.
                if (!r.Visible && r.Error.Length == 0 && r.Code != "ERR_NO_SUGGESTION")
                    _disNote = "Restored. It is not among the suggestions right now: what it was about no longer holds.";
                // Suggestions are refetched so a restored one reappears.
                FetchSuggestions();
            }
            else
            {
                // A failure puts it back at its old index, clamped to the list's length.
                if (!_disItems.Exists(x => x.Id == it.Id)) _disItems.Insert(Math.Min(at, _disItems.Count), it);
                _disError = "The suggestion was not restored: " + (r != null && r.Error.Length > 0 ? r.Error : ChatText.Unavailable);
            }
            if (_mode == "dismissed" && _drawer.IsOpen) _drawer.Rebuild();
        });
    }

    void ConfirmDeleteDismissed(ChatModel.DismissedItem it)
    {
        var site = _site;
        int at = _disItems.FindIndex(x => x.Id == it.Id);
        // Runs only for the item whose confirmation is showing.
        if (at < 0 || _disConfirm != it.Id) return;
        _disItems.RemoveAt(at);
        // The permanent count rises at once.
        _disConfirm = ""; _disDeleted++;
        _drawer.Rebuild();
        Run(() => _sug.DeleteDismissed(site, "syndication", it.Id), r =>
        {
            // Success needs nothing more.
            if (r != null && r.Ok) return;
            // On failure, the item comes back, and the count drops but never below 0.
            if (!_disItems.Exists(x => x.Id == it.Id)) { _disItems.Insert(Math.Min(at, _disItems.Count), it); _disDeleted = Math.Max(0, _disDeleted - 1); }
            _disError = "The suggestion was not deleted: " + (r != null && r.Error.Length > 0 ? r.Error : ChatText.Unavailable);
            if (_mode == "dismissed" && _drawer.IsOpen) _drawer.Rebuild();
        });
    }

    // ---- deleted chats ----------------------------------------------------

    public void OpenDeleted()
    {
        // A new drawer clears the pending purge and the last message.
        _mode = "deleted"; _purgeAsk = ""; _deletedMsg = "";
        bool ow = SideBySide;
        _drawer.Place(_pageW > 0 ? _pageW : 904);
        _drawer.Open("Deleted chats", BuildDeleted, null, null, "deleted");
        if (SideBySide != ow) Column(out _colX, out _colW);
        FetchDeleted();
        Render();
    }

    void FetchDeleted()
    {
        var site = _site;
        if (site.Length == 0 || !_svc.SignedIn) return;
        Run(() => _svc.Deleted(site), r =>
        {
            // The answer is dropped if the drawer shows something else now.
            if (_mode != "deleted") return;
            _deleted = r;
            if (_drawer.IsOpen) _drawer.Rebuild();
        });
    }

    Control BuildDeleted(double w)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };
        var lead = SynUi.Para("Deleted chats are no longer listed or sent to the agents. Each one is removed permanently 30 days after it was deleted; until then, who started it can restore it.", 14, Tokens.Muted);
        lead.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(lead);
        if (_deletedMsg.Length > 0)
        {
            var msg = SynUi.Para(_deletedMsg, 13, Tokens.Muted);
            msg.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(msg);
        }
        // Null means not yet loaded.
        if (_deleted == null) { stack.Children.Add(PageStateView.Build("loading", null, "Loading chats…")); return stack; }
        if (!_deleted.Ok) { stack.Children.Add(SynUi.Para(_deleted.Error, 14, Tokens.Danger)); return stack; }
        if (_deleted.Items.Count == 0)
        {
            var none = SynUi.Para("No deleted chats.", 14, Tokens.Text);
            none.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(none);
            return stack;
        }
        foreach (var it in _deleted.Items)
        {
            var sep = SynUi.Divider();
            sep.Margin = new Thickness(0, 6, 0, 10);
            stack.Children.Add(sep);
            var title = SynUi.Para((it.Code.Length > 0 ? it.Code + " · " : "") + (it.Title.Length > 0 ? it.Title : "(no title)"), 14, Tokens.Heading, 2, SynUi.Medium);
            title.Margin = new Thickness(0, 0, 0, 2);
            stack.Children.Add(title);
            stack.Children.Add(SynUi.Para(ChatText.DeletedByLine(it.DeletedBy, it.DeletedByType, it.DeletedUtc, Zone), 13, Tokens.Muted, 1));
            var removes = ChatText.RemovesLine(it.RemovesUtc, Zone);
            if (removes.Length > 0) stack.Children.Add(SynUi.Para(removes, 13, Tokens.Muted, 1));
            // Restore and purge show only for chats the person may restore.
            if (it.CanRestore)
            {
                var item = it;
                // The item being confirmed shows the permanent-delete question instead of the
                // links.
                if (_purgeAsk == it.Id)
                {
                    var sure = SynUi.Para("Delete this chat permanently? Its messages are removed for good.", 14, Tokens.Text);
                    sure.Margin = new Thickness(0, 8, 0, 6);
                    stack.Children.Add(sure);
                    var yes = new Button { Content = "Delete permanently" }; yes.Classes.Add("danger");
                    yes.Click += (_, _) => Manage("purge", item);
                    var no = new TextLink("Keep", () => { _purgeAsk = ""; _drawer.Rebuild(); }, LinkKind.Normal);
                    var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 15, LineSpacing = 10 };
                    row.Children.Add(yes); row.Children.Add(no);
                    stack.Children.Add(row);
                }
                else
                {
                    var restore = new TextLink("Restore", () => Manage("restore", item), LinkKind.Normal);
                    AutomationProperties.SetName(restore, "Restore " + it.Code);
                    var purge = new TextLink("Delete permanently", () => { _purgeAsk = item.Id; _drawer.Rebuild(); }, LinkKind.Danger);
                    AutomationProperties.SetName(purge, "Delete permanently " + it.Code);
                    var row = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 20, LineSpacing = 8 };
                    row.Margin = new Thickness(0, 8, 0, 0);
                    row.Children.Add(restore); row.Children.Add(purge);
                    stack.Children.Add(row);
                }
            }
        }
        return stack;
    }

    void Manage(string action, ChatModel.DeletedTopic it)
    {
        var site = _site;
        if (it == null || !_svc.SignedIn) return;
        // Each action gets a new request id.
        var req = _svc.NewRequestId();
        Run(() => _svc.Manage(site, action, it.Id, req), r =>
        {
            _purgeAsk = "";
            // The outcome is written as a message at the top of the drawer.
            _deletedMsg = r != null && r.Ok
                ? (action == "restore" ? "Restored: the chat is back in the list." : "Removed permanently.")
                : (r != null ? r.Error : ChatText.Unavailable);
            FetchDeleted();
            // The main list is refetched too: restored chats come back and purged ones leave.
            Fetch(); // restored chats come back; purged ones leave the list
            if (_drawer.IsOpen) _drawer.Rebuild();
        });
    }

    // ---- asynchrony helpers ----------------------------------------------

    /// <summary>A live notice that a project's chats changed: the view reloads what it
    /// shows when the notice is for its own project.</summary>
    void OnLive(string site, string rev)
    {
        // Live notices may arrive on any thread; they are moved to the UI thread and acted on only
        // for the open project.
        Ui(() => { if (string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)) OnLiveChange(rev); });
    }

    public void OnLiveChange(string revision)
    {
        // Nothing to refresh before a project is open.
        if (_site.Length == 0) return;
        LiveChanges++;
        Fetch();
        // Only the visible drawer content is reloaded.
        if (_mode == "chat" && _drawer.IsOpen) FetchDetail();
        if (_mode == "deleted" && _drawer.IsOpen) FetchDeleted();
    }

    // Drafts and picked files: per project and person, in the store,
    // and the navigation does not empty them.
    string DK(string id) => DK(_site, id);
    /// <summary>
    /// For example, "Proj" and "abc" give "proj|abc", so drafts ignore the project's case.
    /// </summary>
    static string DK(string site, string id) => (site ?? "").ToLowerInvariant() + "|" + id;

    /// <summary>
    /// Runs `work` and then `done` with its result; an exception in `work` gives `done` the default
    /// value, which completions treat as unavailable.
    /// </summary>
    void Run<T>(Func<T> work, Action<T> done)
    {
        if (RunInline)
        {
            T r = default;
            // Inline mode runs both steps at once on the caller's thread, for tests.
            try { r = work(); } catch { }
            done(r);
        }
        else
        {
            // Both generations are captured at the start and compared on return.
            int gen = _gen;
            int sgen = _store.Gen;
            // The work runs on the thread pool, away from the UI.
            System.Threading.Tasks.Task.Run(() =>
            {
                T r = default;
                try { r = work(); } catch { }
                Dispatcher.UIThread.Post(() =>
                {
                    // `done` runs on the UI thread, only when neither generation changed.
                    if (gen == _gen && sgen == _store.Gen) done(r); // ignore answers for a project left behind, or an account switched away
                });
            });
        }
    }

    // Runs on the UI thread: at once when already there, posted otherwise.
    static void Ui(Action a)
    {
        // Already on the UI thread: runs at once; otherwise it is posted.
        if (Dispatcher.UIThread.CheckAccess()) { a(); return; }
        Dispatcher.UIThread.Post(a);
    }

    /// <summary>
    /// Time and zone come from the service when there is one, so tests can set them.
    /// </summary>
    DateTime Now => _svc != null ? _svc.NowUtc : DateTime.UtcNow;
    TimeZoneInfo Zone => _svc != null ? _svc.Zone : TimeZoneInfo.Local;

    // ---- test/introspection hooks ----------------------------------------

    /// <summary>The project consulted; empty before the first <see cref="Open"/>.</summary>
    public string Site => _site;
    /// <summary>
    /// Test hooks: these read the view's state without changing it.
    /// </summary>
    public string StateName => _state;
    public string DrawerMode => _drawer.IsOpen ? _mode : "";
    /// <summary>
    /// Empty unless a chat drawer is open.
    /// </summary>
    public string OpenTopicId => _drawer.IsOpen && _mode == "chat" ? _openId : "";
    public ChatModel.ListResult Shown => _last;
    public ChatModel.Detail ShownDetail => _detail;
    public ChatModel.Query CurrentQuery => _query;
    internal ChatDrawer Drawer => _drawer;
    internal ChatComposer Composer => _composer;
    internal SearchBox SearchControl => _search;
    internal ChoiceTabs FilterTabs => _tabs;
    internal FilterDropdown FiltersBox => _filtersBox;
    /// <summary>
    /// The row and bubble lists are returned as copies.
    /// </summary>
    internal List<ChatRowView> Rows => new(_rows);
    internal List<ChatBubbleView> Bubbles => new(_bubbles);
    internal TextBox AskSubjectBox => _askSubjectBox;
    internal FilterDropdown AskToBox => _askToBox;
    /// <summary>The reply text kept for the chat (empty when none).</summary>
    public string Draft(string topicId) => _drafts.TryGetValue(DK(topicId), out var d) ? d : "";
    /// <summary>The files chosen for the chat (in the picking order: same list as the box).</summary>
    public List<ChatModel.Pick> ChosenFiles(string topicId) =>
        _picks.TryGetValue(DK(topicId), out var l) ? new List<ChatModel.Pick>(l) : new List<ChatModel.Pick>();
    public string AskError => _askErr;
    public string HighlightedMessage => _hitId;
    public string ConfirmingMessage => _confirmMsg;
    internal TextBlock TitleLabel => _titleLabel;
    /// <summary>The chat sits beside the list: otherwise it is a full drawer.</summary>
    public bool SideBySide => _drawer.IsOpen && !ChatDrawer.IsFull(_pageW);
    /// <summary>
    /// Counts the suggestions currently listed, after local dismissals.
    /// </summary>
    public int SuggestionCount => _sugItems.Count;
}
