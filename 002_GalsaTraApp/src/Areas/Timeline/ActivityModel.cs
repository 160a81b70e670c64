/*
 * Holds the activity screen's state and turns user actions and server answers into what the screen
 * draws. It keeps two item stores. _items is the newest-first history, paged by a "before"
 * boundary. _qItems is the server's answer for the current narrowed filters, tagged with the
 * FilterKey it was asked for, so an answer for an outdated filter set never shows. Every request
 * goes through RunFeed, which runs the work through Run and applies the answer on the UI thread;
 * answers are held while a Batch is open. Each state change ends in Apply, which recomputes Shown,
 * chips, the last-change summary, the drawer and the state card, then raises Changed. Counters
 * come from a separate totals request, cached per TotKey.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>
/// The state behind the activity screen: which filters are applied, which page of
/// the newest-first activity is loaded, what can still be loaded older, and which
/// item is open in the drawer.
///
/// History pages: the loaded newest items stay visible while an older page is fetched
/// and merged on the client, without a second request for the same page.
///
/// Filtering: when filters are applied, one server request queries the narrowed
/// activity (first page of <see cref="FirstPage"/> items) and the screen shows that
/// server-ordered page. Load older asks for the next page of the same request.
/// Results of an older request never take over the screen; a request that does not
/// answer in time shows a retry card. Clearing the filters restores the newest-first
/// history and its Load older paging.
///
/// This type is UI-agnostic state; the screen only renders Shown, State, Chips and
/// the older-page control, and tells the model about interactions.
///
/// Background work: feed requests run off the UI thread through <see cref="Run"/>, so
/// the window stays responsive; the answer returns on the UI thread. During a batch of
/// state changes (for example a filter reset used to open a requested entry), answers
/// are held back until the batch ends, so no temporary in-between state is shown.
/// When the service works inline, the work runs synchronously.
/// </summary>
internal sealed class ActivityModel
{
    /// <summary>Newest-first items in page order, exactly as the server returned them.</summary>
    private List<ActivityFeed.Item> _items = new();
    /// <summary>
    /// Becomes true when the first Ok history page is accepted and stays true across live
    /// refreshes; only ResetData sets it back to false.
    /// </summary>
    private bool _loaded;
    private bool _hasMore;
    /// <summary>
    /// True while a newest or older history page is in flight. LiveRefresh sees it and queues a
    /// forced refresh through _liveAgain instead of starting a second request.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Text of the last failed history page. UpdateState shows it as the error card only while
    /// nothing is loaded.
    /// </summary>
    private string _error = "";
    /// <summary>Boundary for the next older page. Empty = none.</summary>
    private string _next = "";
    /// <summary>0 = anytime, above 0 = a preset period, -1 = a custom time range.</summary>
    private int _period;
    /// <summary>
    /// Read only when _period is -1; DateTime.MinValue stands for an open bound.
    /// </summary>
    private DateTime _since = DateTime.MinValue, _before = DateTime.MinValue;
    private string _actor = "";          // "" = all agents
    private string _type = "";           // "" = all kinds
    private string _path = "";
    private string _search = "";
    private string _view = "meaningful";
    /// <summary>
    /// Compared case-insensitively everywhere a stale answer is detected, so "Site" and "site"
    /// count as one project.
    /// </summary>
    private string _site = "";
    /// <summary>
    /// The View reported by the last Ok history page. It stays empty when the server sent none,
    /// which makes LegacyServer true.
    /// </summary>
    private string _serverView = "";

    /// <summary>The Agents filter's chosen agent kind. "" = no agent.</summary>
    private string _actorKind = "";

    /// <summary>The chosen agent's display name.</summary>
    private string _actorLabel = "";

    // ---- server query state ------------------------------------------------
    private List<ActivityFeed.Item> _qItems = new();
    /// <summary>
    /// Ids of _qItems. Apply uses them to tell which shown items came from the server's narrowed
    /// answer.
    /// </summary>
    private readonly HashSet<string> _qIds = new(StringComparer.Ordinal);
    /// <summary>
    /// FilterKey that _qItems answers. The narrowed list is used only while this equals the current
    /// FilterKey and the filter is narrowed.
    /// </summary>
    private string _qFor = "";
    /// <summary>
    /// FilterKey of the narrowed request in flight or last answered. QueryServer will not ask the
    /// same key twice. It is cleared on a failed answer, a timeout or a retry, so the same filters
    /// can be asked again.
    /// </summary>
    private string _qAsked = "";
    private string _qNext = "";
    private bool _qBusy;
    /// <summary>
    /// Set when the narrowed answer carried a View. Apply passes it to ActivityFeed.Matches for
    /// items that came from that answer.
    /// </summary>
    private bool _qHonored;
    private bool _qHasMore;
    /// <summary>
    /// True while an older page of the narrowed result is in flight. It is separate from _loading,
    /// so history paging and query paging do not block each other.
    /// </summary>
    private bool _qLoading;
    /// <summary>
    /// Older pages loaded automatically since the last first-page answer. AcceptQuery resets it,
    /// and AutoOlderIfEmpty stops at AutoOlderPages.
    /// </summary>
    private int _qAuto;
    /// <summary>
    /// FilterKey of the request that hit the timeout. It lets QueryTimedOut show the card, and lets
    /// a late answer for those same filters still be taken.
    /// </summary>
    private string _qTimedOut = "";
    /// <summary>
    /// Created on the first non-inline query and reused afterwards, with its Tick handler attached
    /// once.
    /// </summary>
    private DispatcherTimer? _qTimeout;

    /// <summary>
    /// Drives the "Loading..." text for both the history and the narrowed older request.
    /// </summary>
    private bool _olderBusy;
    /// <summary>
    /// The loaded items came from PeekFeed, so the next Ok newest page replaces them instead of
    /// merging into them.
    /// </summary>
    private bool _fromCache;
    private bool _liveAgain;
    /// <summary>
    /// -1 means no live refresh has run yet, so the first one is never throttled.
    /// </summary>
    private long _liveLastMs = -1L;
    /// <summary>
    /// The FileQuery for which the last-change item was last opened automatically. It keeps Apply
    /// from reopening that item every time after the user closes the drawer.
    /// </summary>
    private string _autoOpened = "";

    // ---- totals ------------------------------------------------------------
    private readonly Dictionary<string, ActivityFeed.Totals> _tot = new(StringComparer.Ordinal);
    /// <summary>
    /// Key of the totals request in flight; empty when none. Only one totals request runs at a
    /// time.
    /// </summary>
    private string _totAsked = "";
    /// <summary>
    /// null until an Ok answer tells whether the server sends counters. Once false, RefreshTotals
    /// stops asking; ResetData does not reset it.
    /// </summary>
    private bool? _totOk;
    /// <summary>
    /// Set when the filters changed while a totals request was in flight, so its answer asks once
    /// more for the new key.
    /// </summary>
    private bool _totAgain;

    /// <summary>Minimum time between two non-forced live refreshes.</summary>
    public const int LiveFilesMinMs = 15000;
    /// <summary>
    /// Size of the newest history page, of the cache peek and of a narrowed query's first page.
    /// </summary>
    public const int FirstPage = 50;
    /// <summary>
    /// Size of every older page, for both the history and the narrowed result.
    /// </summary>
    public const int OlderPage = 60;
    /// <summary>How many loaded items a requested entry is searched through by paging.</summary>
    public const int RevealDepth = 200;
    /// <summary>How many older pages a narrowed query loads by itself while nothing is shown.</summary>
    public const int AutoOlderPages = 4;

    /// <summary>How long a narrowed query may go unanswered before the timeout card shows.</summary>
    public int QueryTimeoutMs = 15000;

    /// <summary>Raised whenever the model's content or state changes; screens redraw on it.</summary>
    public event Action? Changed;

    /// <summary>
    /// Raised just before the shown list's content changes by a live refresh, so the
    /// screen can keep its scroll position across it. Distinct from Changed (which only redraws).
    /// </summary>
    public event Action? LiveChanging;

    /// <summary>Clock for live-refresh throttling; injectable for deterministic tests.</summary>
    public Func<long> NowMs = () => Environment.TickCount64;

    /// <summary>
    /// Run defaults to DefaultRun. Run is a public field, so it can be replaced to control when
    /// answers arrive.
    /// </summary>
    public ActivityModel(IActivityService svc)
    {
        _svc = svc;
        Run = DefaultRun;
    }

    /// <summary>
    /// Runs a request's server work through <see cref="Run"/> and applies its answer.
    /// An answer that lands inside a batch of state changes is held until the batch ends.
    /// </summary>
    private void RunFeed(Func<ActivityFeed.Page> work, Action<ActivityFeed.Page> done)
    {
        // The wrapper decides only when done runs; whether work ran inline or on a worker is up to
        // Run.
        Run(work, p =>
        {
            // An answer that lands inside a batch of state changes is held until the
            // batch ends, so an in-between state is never drawn. Outside a batch every
            // answer is applied immediately.
            if (_batch > 0) _deferred.Add(() => done(p));
            else done(p);
        });
    }

    /// <summary>Runs work with answers deferred until it (and any nested work) is done,
    /// then applies the held answers in order.</summary>
    private void Batch(Action a)
    {
        // A counter rather than a flag, so nested batches (OpenEntry calling OpenInList or
        // SetViewKeeping) flush only when the outermost one ends.
        _batch++;
        try { a(); }
        finally
        {
            _batch--;
            if (_batch == 0)
            {
                // Taking from the front keeps the answers in arrival order. An answer produced
                // while flushing sees _batch at 0 and applies at once instead of joining the
                // queue.
                while (_deferred.Count > 0)
                {
                    var d = _deferred[0];
                    _deferred.RemoveAt(0);
                    // A failing held answer is swallowed, so the answers queued after it still
                    // apply.
                    try { d(); } catch { }
                }
            }
        }
    }

    /// <summary>
    /// When there is no service or the service works inline, the work and its answer run
    /// synchronously on the caller's thread. An exception from work becomes a null page, and every
    /// done handler checks for null before using it.
    /// </summary>
    private void DefaultRun(Func<ActivityFeed.Page> work, Action<ActivityFeed.Page> done)
    {
        if (_svc == null || _svc.RunInline)
        {
            ActivityFeed.Page? p = null; try { p = work(); } catch { }
            done(p!);
            return;
        }
        // The work runs on the thread pool. The answer is posted back to the UI thread, so every
        // state change happens on the UI thread.
        _ = Task.Run(() =>
        {
            ActivityFeed.Page? p = null; try { p = work(); } catch { }
            Dispatcher.UIThread.Post(() => { try { done(p!); } catch { } });
        });
    }

    internal IActivityService Service => _svc;

    /// <summary>Now, for period buckets: the service's clock, else the device clock.</summary>
    public DateTime UtcNow => _svc?.UtcNow ?? DateTime.UtcNow;

    public System.TimeZoneInfo Zone => _svc?.LocalZone ?? System.TimeZoneInfo.Local;
    /// <summary>
    /// Local "now" in the service's zone, built from the same clock as UtcNow.
    /// </summary>
    public DateTime NowLocal => ActivityFeed.Local(UtcNow, Zone);
    public string Site => _site;
    public string ViewKey => _view;
    public string SearchText => _search;
    public bool Loaded => _loaded;
    public bool Loading => _loading;
    public bool OlderBusy => _olderBusy;
    public string Error => _error;
    public bool HasMore => _hasMore;
    /// <summary>
    /// True when the loaded page came back without the server's view metadata, so the
    /// page is the unclassified newest-first history.
    /// </summary>
    public bool LegacyServer => _loaded && _serverView.Length == 0;
    /// <summary>Loaded baseline items.</summary>
    public int ItemCount => _items.Count;
    /// <summary>Items of the last server-side query answer.</summary>
    public int QueryItemCount => _qItems.Count;
    public bool QueryBusy => _qBusy;
    public string Path => _path;
    public string Type => _type;
    public int Period => _period;
    public string ActorKind => _actorKind;

    /// <summary>How many times the feed was asked for (tests observe these; reading
    /// them causes no request).</summary>
    public int Fetches { get; private set; }
    public int QueryFetches { get; private set; }
    public int OlderFetches { get; private set; }
    public int AutoOlderRequests { get; private set; }
    public int LiveFetches { get; private set; }
    public int LiveApplied { get; private set; }
    public int MarkedRead { get; private set; }
    public int TotalsFetches { get; private set; }
    public int CacheShows { get; private set; }
    public int Holes { get; private set; }
    public int QueryTimeouts { get; private set; }

    /// <summary>Clear-all shows only when more than one filter is applied.</summary>
    public bool ShowClearAll => Chips.Count > 1;

    /// <summary>True while the Agents list names a specific agent (not "All agents").</summary>
    public bool AgentsActive { get; private set; }
    /// <summary>True while a type or period filter is applied.</summary>
    public bool FiltersActive { get; private set; }

    /// <summary>
    /// The newest shown item whose file matches the search text (or the file filter).
    /// Drives the "Last changed" summary above the list. Null when there is no such
    /// query or no shown item matches it.
    /// </summary>
    public ActivityFeed.Item? LastChangeItem { get; private set; }

    /// <summary>True when an older page can still be retrieved — its control is visible.</summary>
    public bool ShowOlder { get; private set; }

    /// <summary>The older-page control's text.</summary>
    public string OlderLinkText => _olderBusy ? "Loading..." : "Load older activity";

    /// <summary>How many times the shown content was recomputed.</summary>
    public int Applies { get; private set; }

    public string SelectedId => _selected;

    /// <summary>A feed item's unread marker, from the service's read state for the site.</summary>
    public bool IsUnread(string id)
    {
        if (_svc == null || string.IsNullOrEmpty(id)) return false;
        try { return _svc.IsUnread(_site, id); } catch { return false; }
    }

    /// <summary>
    /// Opens the activity screen for a project: loads the newest page and, for a
    /// different project, resets filters, search, view and selection (a different
    /// project never inherits the previous one's filters).
    /// </summary>
    public void Open(string site)
    {
        // Reopening the same project, even with different letter case, keeps filters, page and
        // selection and only fetches the newest page again.
        if (!string.Equals(site ?? "", _site, StringComparison.OrdinalIgnoreCase))
        {
            _site = site ?? "";
            ResetData();
            ResetFilters();
            _search = "";
            // A new project starts in the default view.
            _view = ActivityText.ViewKeys[0];
            Collapse();
            ClearReveal();
            EntryDone();
            _serverView = "";
        }
        // Opening the screen marks the project's activity as seen.
        if (_svc != null) { try { _svc.MarkSeen(_site); } catch { /* best-effort */ } }
        // Apply runs before the request, so the loading card, or the unchanged page, is drawn at
        // once.
        Apply();
        // On a project that is already loaded, this fetches the newest page and merges it into the
        // open page.
        LoadNewest();
    }

    /// <summary>Filters the activity by an exact time period.</summary>
    public void ShowPeriod(DateTime sinceUtc, DateTime beforeUtc) => ShowFiltered(sinceUtc, beforeUtc, "");

    /// <summary>
    /// Filters the activity by an exact time period and, optionally, one actor, in the
    /// default view. Empty period bounds mean the period filter is off.
    /// </summary>
    public void ShowFiltered(DateTime sinceUtc, DateTime beforeUtc, string actor)
        => Show(sinceUtc, beforeUtc, actor, "", "");

    /// <summary>Filters the activity by a file path and search text in the default view.</summary>
    public void ShowSearch(string path, string query)
        => Show(DateTime.MinValue, DateTime.MinValue, "", path, query);

    /// <summary>
    /// Replaces every filter at once: all filters are reset first, then only the ones given are
    /// set.
    /// </summary>
    private void Show(DateTime sinceUtc, DateTime beforeUtc, string actor, string path, string query)
    {
        // Computed before anything is reset, because the view is always forced back to the default
        // below.
        bool viewChanged = _view != ActivityText.ViewKeys[0];
        ResetFilters();
        _search = query ?? "";
        _path = (path ?? "").Trim();
        _actor = actor ?? "";
        _actorKind = "";
        // The label is built from the actor alone, since a request carries no agent kind.
        _actorLabel = ActivityFeed.ActorLabel(_actor, "", "");
        // Either bound being set turns on the custom range (-1). Both bounds at DateTime.MinValue
        // leave the period off (0).
        if (sinceUtc != DateTime.MinValue || beforeUtc != DateTime.MinValue)
        {
            _period = -1;
            _since = sinceUtc;
            _before = beforeUtc;
        }
        _view = ActivityText.ViewKeys[0];
        Collapse();
        // A different view's page does not belong to the default view, so it is dropped and the
        // newest page is fetched again.
        if (viewChanged) { ResetData(); LoadNewest(); }   // otherwise keep the open page
        Apply();
        QueryServer();   // the server's narrowed result decides what is shown
    }

    /// <summary>Applies a queued activity request: its filter first, then the entry
    /// it names, if any.</summary>
    public void ApplyRequest(Shell.ActivityRequest r)
    {
        // The filter is applied first, so the entry is then looked for inside the newly narrowed
        // list.
        if (r == null) return;
        if (r.HasFilter)
            Show(r.SinceUtc, r.BeforeUtc, r.Actor, r.Path, r.Query);
        if (r.HasEntry)
            OpenEntry(r.EntryId, r.SystemView);
    }

    /// <summary>
    /// The view the pending entry is searched in. ResolveReveal may switch it to the system view
    /// once.
    /// </summary>
    private string _entryView = "meaningful";
    /// <summary>
    /// Whether the entry may still fall back to the system view after the default view has been
    /// searched up to RevealDepth.
    /// </summary>
    private bool _entryFallback = true;

    /// <summary>The view the open entry is looked for in.</summary>
    public string EntryView => _entryView;

    /// <summary>
    /// Opens one feed item by id. An entry already in the shown page is selected in
    /// place (no reload); one further back is revealed through older pages; one that
    /// has not arrived yet is remembered and resolved when the page next changes.
    /// </summary>
    /// <param name="systemView">the entry belongs to the system view.</param>
    public void OpenEntry(string id) => OpenEntry(id, false);

    public void OpenEntry(string id, bool systemView)
    {
        // With an inline service, the answers to any reload started while opening are held until
        // the whole open finishes.
        if (string.IsNullOrEmpty(id)) return;
        Batch(() =>
        {
            // An explicit system class wins; else the default view is tried first and
            // the system view is the fallback.
            _entryView = systemView ? ActivityText.ViewKeys[1] : ActivityText.ViewKeys[0];
            _entryFallback = !systemView;
            OpenInList(id);
            // When a page is still loading, ResolveReveal runs later from Accept instead of here.
            if (_loaded && !_loading) ResolveReveal();
        });
    }

    /// <summary>Back to the defaults for the next entry request.</summary>
    private void EntryDone()
    {
        _entryView = ActivityText.ViewKeys[0];
        _entryFallback = true;
    }

    /// <summary>
    /// Only Shown is checked, so an item that is loaded but filtered out does not count as present.
    /// </summary>
    private bool ListContains(string id) =>
        !string.IsNullOrEmpty(id) && Shown.Exists(x => x.Id == id);

    private void OpenInList(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        Batch(() =>
        {
            // The reveal is stored before OnEntryRequested, so a view switch or filter reset it
            // starts keeps resolving the same id as pages arrive.
            _reveal = id;
            try { OnEntryRequested(id); } catch { }
            // Selecting before the item is loaded empties the drawer, unless it already shows this
            // id. SyncDrawer fills it once the item arrives.
            Select(id);
            RaiseChanged();
        });
    }

    /// <summary>An entry requested by id can live outside what is currently shown:
    /// switch to the entry's view, or clear the filters when the entry is loaded but
    /// filtered out; otherwise it is reached through older pages.</summary>
    private void OnEntryRequested(string id)
    {
        // Nothing to do when the entry is already visible.
        if (string.IsNullOrEmpty(id) || ListContains(id)) return;
        if (_view != _entryView)
        {
            // SetViewKeeping drops the loaded data and loads the entry's view; the selection
            // survives the switch.
            SetViewKeeping(_entryView, id);
            return;
        }
        // Filters are cleared only when the entry is loaded in one of the stores but hidden by a
        // narrowed filter. Otherwise ResolveReveal pages older to reach it.
        if ((_items.Exists(x => x.Id == id) || _qItems.Exists(x => x.Id == id))
            && CurrentFilter(UtcNow).Narrowed)
        {
            // the entry exists, merely outside the narrowed result: clear every
            // filter; the screen clears its own search box copy
            ResetFilters();
            _search = "";
            SearchCleared?.Invoke();
            Apply();
            QueryServer();
        }
    }

    /// <summary>Screen notification: the search text was cleared by the model.</summary>
    public event Action? SearchCleared;

    /// <summary>
    /// Clears the pending reveal and the entry-view defaults; the selection and drawer stay as they
    /// are.
    /// </summary>
    public void RevealDone()
    {
        _reveal = "";
        EntryDone();
    }

    /// <summary>Clears a pending reveal request without touching the selection.</summary>
    private void ClearReveal() { _reveal = ""; }

    /// <summary>Keeps an entry selected across a view change.</summary>
    private void KeepOpen(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        _selected = id;                              // same id: the drawer stays
        SyncDrawer();
    }

    /// <summary>A view change plus the keep in one state change.</summary>
    private void SetViewKeeping(string view, string id)
    {
        // SetView's Collapse clears the selection. The Batch holds any answers until KeepOpen has
        // restored it, so no frame is drawn with the drawer closed.
        Batch(() => { SetView(view); KeepOpen(id); });
    }

    /// <summary>The item open in the detail drawer, or null.</summary>
    public ActivityFeed.Item? DrawerItem { get; private set; }

    private void Select(string id)
    {
        // Selecting the id already open does nothing: the detail settings are not reset and
        // MarkRead is not called again.
        string want = id ?? "";
        if (want == _selected) return;
        _selected = want;
        SyncDrawer();
    }

    /// <summary>Select without raising Changed: callers inside Apply run mid-redraw and
    /// let the surrounding state change publish the new drawer.</summary>
    private void OpenQuiet(string id)
    {
        // Empty ids are ignored, so an empty id never closes the drawer from here.
        if (!string.IsNullOrEmpty(id)) Select(id);
    }
    /// <summary>
    /// Exposes FilterKey, which includes the view, search, actor, type, path and period.
    /// </summary>
    public string CurrentKey => FilterKey();

    /// <summary>Closes an open selection and drawer.</summary>
    public void ClearSelection()
    {
        // Nothing is raised when nothing was selected.
        if (_selected.Length == 0) return;
        Select("");
        RaiseChanged();
    }
    /// <summary>
    /// Closes the drawer without raising Changed; the caller publishes the change.
    /// </summary>
    private void Collapse() => Select("");

    /// <summary>Activates an item. A syndication notice first tries to open its
    /// conversation thread; when that does not open, the item is selected.</summary>
    public bool Activate(string id, Func<ActivityFeed.Item, bool>? openThread)
    {
        // A thread is tried only for a syndication notice that is not already selected, so a
        // second activation of the same notice selects it.
        if (string.IsNullOrEmpty(id)) return false;
        var hit = Shown.Find(x => x.Id == id);
        // openThread answers whether the thread opened; when it does not,
        // the notice selects as always.
        if (hit != null && hit.IsSyndication && _selected != id && openThread != null)
        {
            // A failing thread callback counts as "not opened" and falls through to selection.
            bool opened; try { opened = openThread(hit); } catch { opened = false; }
            if (opened) return true;
        }
        // Returns false both when an item was selected and when the thread did not open.
        Select(id);
        RaiseChanged();
        return false;
    }

    /// <summary>Opens the "last changed" item in the drawer.</summary>
    public void OpenLastChange()
    {
        // Opens through OpenInList, so it follows the same reveal path as a requested entry.
        var hit = LastChange();
        if (hit != null) OpenInList(hit.Id);
    }

    private ActivityFeed.Item? FindItem(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Searches Shown, then the history, then the narrowed answer. The drawer can therefore
        // keep showing an item the filters now hide.
        return Shown.Find(x => x.Id == id) ?? _items.Find(x => x.Id == id)
               ?? _qItems.Find(x => x.Id == id);
    }

    /// <summary>
    /// Drawer detail state: technical details collapsed by default, grouped files by
    /// default, and the file sort (0 none, 1 file, 2 time).
    /// </summary>
    public bool DetailTechnical { get; private set; }
    /// <summary>
    /// Show every file instead of the grouped list; reset whenever the open item changes.
    /// </summary>
    public bool DetailAllFiles { get; private set; }
    public int DetailSort { get; private set; }              // 0 none, 1 file, 2 time
    /// <summary>
    /// Sort direction for DetailSort; false means ascending.
    /// </summary>
    public bool DetailSortDesc { get; private set; }
    /// <summary>
    /// Id whose detail settings are current. A different id resets them.
    /// </summary>
    private string _detailId = "";
    private string _reveal = "";

    /// <summary>The entry requested for opening that is not yet shown.</summary>
    public string PendingReveal => _reveal;
    private string _selected = "";     // open drawer item id, "" = none

    /// <summary>Re-anchors the drawer on the (possibly refreshed) open item and marks
    /// it read. Detail defaults reset when the open item changes.</summary>
    private void SyncDrawer()
    {
        var id = _selected;
        // No selection: empty drawer and forgotten detail id.
        if (id.Length == 0) { DrawerItem = null; _detailId = ""; return; }
        var hit = FindItem(id);
        // The item is in no store, for example during a reload after ResetData. The drawer keeps
        // showing it only if it already shows this same id.
        if (hit == null) { if (DrawerItem != null && DrawerItem.Id != id) DrawerItem = null; return; }
        if (_detailId != id)
        {
            _detailId = id;
            DetailTechnical = false; DetailAllFiles = false; DetailSort = 0; DetailSortDesc = false;
        }
        // MarkRead runs on every sync of the open item; MarkedRead counts only calls that return
        // true.
        if (_svc != null) { try { if (_svc.MarkRead(_site, id)) MarkedRead++; } catch { } }
        DrawerItem = hit;
    }

    /// <summary>
    /// Each detail setter raises Changed directly, without a full Apply.
    /// </summary>
    public void SetTechnical(bool show) { DetailTechnical = show; RaiseChanged(); }
    public void ShowAllFiles(bool all) { DetailAllFiles = all; RaiseChanged(); }
    public void SortBy(int column)
    {
        // Column 1 sorts by file, 2 by time, anything else clears the sort. Example: SortBy(2)
        // from no sort gives time ascending; SortBy(2) again gives time descending; SortBy(1)
        // gives file ascending; SortBy(0) clears it.
        if (column != 1 && column != 2) { DetailSort = 0; DetailSortDesc = false; RaiseChanged(); return; }
        if (DetailSort == column) DetailSortDesc = !DetailSortDesc;
        else { DetailSort = column; DetailSortDesc = false; }
        RaiseChanged();
    }
    /// <summary>
    /// Clears every filter and the search, tells the screen to empty its search box, then asks the
    /// server (which forgets any narrowed result).
    /// </summary>
    public void ClearAll() { ResetFilters(); _search = ""; SearchCleared?.Invoke(); Apply(); QueryServer(); }
    public void TypeSearch(string q) { _search = q ?? ""; }                // no auto-search
    /// <summary>
    /// Stores the text and filters the loaded items locally, without asking the server.
    /// </summary>
    public void SetSearch(string q) { TypeSearch(q); Apply(); }
    /// <summary>
    /// Clearing the timed-out key and _qAsked lets QueryServer send the same filters again.
    /// </summary>
    public void RetryQuery() { _qTimedOut = ""; _qAsked = ""; Apply(); QueryServer(); }

    // ---- internals ---------------------------------------------------------
    private readonly IActivityService _svc;
    /// <summary>
    /// Receives the work and the callback for its answer. DefaultRun is used unless this field is
    /// replaced.
    /// </summary>
    public System.Action<System.Func<ActivityFeed.Page>, System.Action<ActivityFeed.Page>> Run;
    /// <summary>
    /// Nesting depth of Batch; answers are held while it is above 0.
    /// </summary>
    private int _batch;
    /// <summary>
    /// Answers held during a batch, applied in arrival order when the outermost batch ends.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Action> _deferred = new();

    // ---- states -----------------------------------------------------------
    public StateInfo State { get; private set; } = new();

    /// <summary>
    /// Key of the last state card. "" means items are shown, and a "nomatch" prefix keeps the
    /// older-page control visible.
    /// </summary>
    private string _stateKey = "";
    public string StateKey => _stateKey;
    public List<Chip> Chips { get; private set; } = new();
    public string AgentsText { get; private set; } = "All agents";
    public string FiltersText { get; private set; } = "Filters";
    public string LastChangeText { get; private set; } = "";
    public string Highlight { get; private set; } = "";
    /// <summary>The items the screen shows, after filtering.</summary>
    public List<ActivityFeed.Item> Shown { get; private set; } = new();

    /// <summary>
    /// Title, Action and Icon stay null unless the card needs them. OnAction is what the card's
    /// button calls.
    /// </summary>
    public sealed class StateInfo
    {
        public string Key = "";
        public string Title, Text = "", Action, Kind = "info", Icon;
        public Action? OnAction;
    }
    /// <summary>
    /// Remove clears the chip's filter and reapplies it, usually with a new server query.
    /// </summary>
    public sealed class Chip
    {
        public string Key = "", Text = "";
        public Action? Remove;
    }
    /// <summary>
    /// Count stays null when the counters are unknown or capped without an entry for this agent;
    /// CountText is then empty.
    /// </summary>
    public sealed class AgentItem
    {
        public ActivityFeed.ActorChoice Choice;
        public bool Checked;
        public int? Count;
        public string CountText = "";
    }

    /// <summary>
    /// Drops the history, the narrowed result and the counters, but keeps filters, search, view,
    /// selection and whether the server sends totals.
    /// </summary>
    private void ResetData()
    {
        _items = new List<ActivityFeed.Item>();
        _loaded = false;
        _hasMore = false;
        _error = "";
        _next = "";
        ClearQuery();
        _fromCache = false;
        _tot.Clear();
        _totAsked = "";
        _totAgain = false;
    }

    /// <summary>
    /// Leaves the search text and view alone; callers clear those separately when needed.
    /// </summary>
    private void ResetFilters()
    {
        _actor = "";
        _actorKind = "";
        _actorLabel = "";
        _type = "";
        _path = "";
        _period = 0;
        _since = DateTime.MinValue;
        _before = DateTime.MinValue;
    }

    // ---- totals ------------------------------------------------------------

    private static string TotKeyOf(string view, string search, string type, string path, int period, DateTime since, DateTime before)
        => string.Join("|", new[]
        {
            view, (search ?? "").Trim().ToLowerInvariant(), type ?? "", (path ?? "").ToLowerInvariant(),
            period.ToString(CultureInfo.InvariantCulture),
            since.Ticks.ToString(CultureInfo.InvariantCulture),
            before.Ticks.ToString(CultureInfo.InvariantCulture)
        });

    /// <summary>
    /// Search is trimmed and lowercased, and path lowercased, so case alone never fetches new
    /// counters. Example: view "meaningful", search " Foo " and no other filter give
    /// "meaningful|foo|||0|0|0".
    /// </summary>
    private string TotKey() => TotKeyOf(_view, _search, _type, _path, _period, _since, _before);

    private string BaseTotKey() => TotKeyOf(_view, "", "", "", 0, DateTime.MinValue, DateTime.MinValue);

    /// <summary>The server's counters for the current filters, or null when not known.</summary>
    public ActivityFeed.Totals? Totals => _tot.TryGetValue(TotKey(), out var t) ? t : null;

    /// <summary>Whether the server answers counters: null = not known yet.</summary>
    public bool? ServerHasTotals => _totOk;

    /// <summary>
    /// The in-flight slot is freed only if it is this key. A null or failed page leaves _totOk as
    /// it was, so a later call asks again. An Ok page without counters marks the server as having
    /// none.
    /// </summary>
    private void TakeTotals(string tk, ActivityFeed.Page? p)
    {
        if (_totAsked == tk) _totAsked = "";
        if (p == null || !p.Ok) return;
        if (p.Totals == null) { _totOk = false; return; }
        _totOk = true;
        _tot[tk] = p.Totals;
    }

    /// <summary>Counters are stale once a page brings an item not known before.</summary>
    private void NewItemsArrived(ActivityFeed.Page? p, ICollection<string> known)
    {
        // The check runs only once the server is known to send counters.
        if (p == null || !p.Ok || _totOk != true) return;
        bool fresh = false;
        foreach (var it in p.Items)
        {
            // One unseen id is enough: every cached key is stale, not just the current one.
            if (!known.Contains(it.Id)) { fresh = true; break; }
        }
        if (!fresh) return;
        _tot.Clear();
        RefreshTotals();
    }

    /// <summary>Asks the server for the current filters' counters (one request at a
    /// time; a filter change while asking asks again afterwards).</summary>
    public void RefreshTotals()
    {
        // Stops when the server has no counters, when there is no project or service, or when the
        // user is signed out.
        if (_totOk == false || string.IsNullOrEmpty(_site) || _svc == null || !_svc.SignedIn) return;
        string tk = TotKey();
        // Counters for this exact filter set are already cached.
        if (_tot.ContainsKey(tk)) return;
        if (_totAsked.Length > 0)
        {
            // Only one request at a time. A different key asked meanwhile is marked so the running
            // answer triggers one more request.
            if (_totAsked != tk) _totAgain = true;
            return;
        }
        _totAsked = tk;
        TotalsFetches++;
        var f = CurrentFilter(UtcNow);
        // The actor is cleared so the answer counts every agent; AgentChoices needs counts for all
        // of them.
        f.Actor = "";
        f.ActorKind = "";
        // Page size 1, since only the counters matter.
        var q = f.ToQuery(1, null);
        q.Totals = true;
        // Captured so the answer can be matched against the project and view that are current when
        // it lands.
        string site = _site;
        string view0 = _view;
        RunFeed(work: () => _svc.Feed(site, q),
                done: p =>
                {
                    // An answer for another project or view is dropped, but it still frees the
                    // slot.
                    if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase) || view0 != _view)
                    {
                        if (_totAsked == tk) _totAsked = "";
                        return;
                    }
                    TakeTotals(tk, p);
                    RaiseChanged();
                    // Fetches the filter set that changed while this request was running.
                    if (_totAgain)
                    {
                        _totAgain = false;
                        RefreshTotals();
                    }
                });
    }

    // ---- query timeout -----------------------------------------------------

    private void ClearQuery()
    {
        // A fresh list instead of Clear, since the old list may still be referenced by Source
        // copies.
        _qItems = new List<ActivityFeed.Item>();
        _qIds.Clear();
        _qFor = "";
        _qAsked = "";
        _qBusy = false;
        _qHasMore = false;
        _qNext = "";
        _qHonored = false;
        _qTimedOut = "";
        StopQueryTimeout();
    }

    /// <summary>
    /// True only while a timer exists and is counting; with an inline service it never starts.
    /// </summary>
    public bool QueryTimeoutRunning => _qTimeout != null && _qTimeout.IsEnabled;

    /// <summary>
    /// Compared with the current FilterKey, so changing the filters hides the timeout card at once.
    /// </summary>
    public bool QueryTimedOut => _qTimedOut.Length > 0 && _qTimedOut == FilterKey();

    private void StartQueryTimeout()
    {
        // An inline service has already answered by the time a timer could start, so none is used.
        if (_svc == null || _svc.RunInline) return;
        if (_qTimeout == null)
        {
            _qTimeout = new DispatcherTimer();
            _qTimeout.Tick += (s, e) => QueryTimeoutTick();
        }
        // Stopping first makes each query wait a full new interval. Math.Max keeps a zero or
        // negative QueryTimeoutMs from giving an empty interval.
        _qTimeout.Stop();
        _qTimeout.Interval = TimeSpan.FromMilliseconds(Math.Max(1, QueryTimeoutMs));
        _qTimeout.Start();
    }

    private void StopQueryTimeout()
    {
        _qTimeout?.Stop();
    }

    /// <summary>The narrowed query did not answer in time: stop waiting and show the retry card.</summary>
    public void QueryTimeoutTick()
    {
        StopQueryTimeout();
        // A tick after the answer arrived, or after the query was cleared, does nothing.
        if (!_qBusy || _qAsked.Length == 0) return;
        QueryTimeouts++;
        // Remembering the timed-out key lets the card show and a late answer still be taken.
        // Clearing _qAsked lets the same filters be asked again.
        _qTimedOut = _qAsked;
        _qBusy = false;
        _qAsked = "";
        Apply();
    }

    // ---- loading -----------------------------------------------------------

    public void SetView(string v)
    {
        // Unknown view keys and the current view are ignored, so no reload happens.
        if (Array.IndexOf(ActivityText.ViewKeys, v) < 0 || v == _view) return;
        _view = v;
        // The selection is closed and the data dropped, since neither belongs to the new view.
        Collapse();
        ResetData();
        Apply();
        LoadNewest();
        // Filters stay applied across a view change, so a narrowed view also asks the server for
        // its own result.
        QueryServer();
    }

    public void LoadNewest() => LoadNewest(false);

    /// <summary>Loads the newest page. A first load shows the cached page at once (if
    /// any) and replaces it with the server's answer.</summary>
    private void LoadNewest(bool live)
    {
        // Captured so the answer can be checked against the project and view that are current when
        // it lands.
        string site = _site, view = _view;
        if (string.IsNullOrEmpty(site) || _svc == null || !_svc.SignedIn)
        {
            // A live refresh fails silently; only a user load shows the sign-in message.
            if (!live)
            {
                _error = "Sign in to GalsaTra to see the activity.";
                Apply();
            }
            return;
        }
        _loading = true;
        Fetches++;
        var q = new ActivityFeed.Query { View = view, Limit = FirstPage };
        // The cache is shown only on a first, non-live load. Accept merges it into the empty list
        // and marks the list loaded; _fromCache is set afterwards, so the server's answer replaces
        // it.
        if (!_loaded && !live)
        {
            ActivityFeed.Page? cached = null;
            try { cached = _svc.PeekFeed(site, q); } catch { }
            if (cached != null && cached.Ok)
            {
                CacheShows++;
                Accept(cached, false);
                _fromCache = true;
            }
        }
        RunFeed(work: () => _svc.Feed(site, q),
                done: p =>
                {
                    _loading = false;
                    // An answer for a different project or view is dropped.
                    if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase) || view != _view) return;
                    if (live) LiveAccept(p);
                    else Accept(p, false);
                    // A live refresh asked while this request ran now runs, forced so the throttle
                    // cannot drop it.
                    if (_liveAgain)
                    {
                        _liveAgain = false;
                        LiveRefresh(true);
                    }
                    // Counters follow only an Ok page, so a failed page does not start a totals
                    // request.
                    if (p != null && p.Ok) RefreshTotals();
                });
    }

    /// <summary>Refreshes the newest page in the background; a non-forced refresh runs
    /// at most once per <see cref="LiveFilesMinMs"/>.</summary>
    public void LiveRefresh(bool meaningful)
    {
        // Live refreshes start only after the first successful load.
        if (string.IsNullOrEmpty(_site) || !_loaded) return;
        long now = NowMs();
        // Example: last refresh at 100000 ms and now 110000 ms gives 10000, under 15000, so a
        // non-forced refresh is skipped. A forced one always runs and resets the clock.
        if (!meaningful && _liveLastMs >= 0L && now - _liveLastMs < LiveFilesMinMs) return;
        // While a page loads, the refresh is queued; LoadNewest's answer runs it forced.
        if (_loading) { _liveAgain = true; return; }
        _liveLastMs = now;
        LiveFetches++;
        LoadNewest(true);
        // A shown narrowed result is also asked again, but only when no narrowed request is
        // already running. Clearing _qAsked allows the same key.
        if (meaningful && CurrentFilter(UtcNow).Narrowed && _qFor.Length > 0 && !_qBusy)
        {
            _qAsked = "";
            QueryServer();
        }
    }

    /// <summary>Applies a live page only when it changes what is loaded.</summary>
    public void LiveAccept(ActivityFeed.Page? p)
    {
        if (p == null || !p.Ok) return;
        // The merge goes into a copy, so the loaded items stay untouched when the page brings
        // nothing new.
        string before = ActivityText.PageSig(_items);
        var merged = new List<ActivityFeed.Item>(_items);
        ActivityFeed.Merge(merged, p.Items);
        // An unchanged signature without a gap means no redraw; a gap is applied even if the
        // signature matches.
        if (ActivityText.PageSig(merged) == before && !Hole(p)) return;
        LiveApplied++;
        // Raised before Accept changes the list, so the screen can record its scroll anchor first.
        LiveChanging?.Invoke();
        Accept(p, false);
    }

    /// <summary>True when a newest page is entirely newer than everything loaded and
    /// has more behind it, so it cannot be joined to the loaded items.</summary>
    private bool Hole(ActivityFeed.Page? p)
    {
        // Only a newest page with more behind it can leave a gap; an empty page or an empty loaded
        // list never does.
        if (!_loaded || p == null || !p.Ok || !p.HasMore || p.Items.Count == 0 || _items.Count == 0) return false;
        var newestLoaded = _items.Max(x => x.TsUtc);
        var oldestNew = p.Items.Min(x => x.TsUtc);
        // Example: loaded items reach up to 10:00 and the page's oldest item is 10:05 with more
        // available. The items between are unknown, so Accept replaces instead of joining.
        return newestLoaded != DateTime.MinValue && oldestNew > newestLoaded;
    }

    /// <summary>Merges a newest (or, with older, an older) page into the loaded items.</summary>
    public void Accept(ActivityFeed.Page? p, bool older)
    {
        if (p == null) return;
        if (p.Ok)
        {
            // The view metadata is taken from every Ok page, live ones included.
            _serverView = p.View ?? "";
            // The ids are captured only for a newest page on a list that is already loaded, before
            // merging, to detect new items afterwards.
            HashSet<string>? known = !older && _loaded
                ? new HashSet<string>(_items.Select(x => x.Id), StringComparer.Ordinal)
                : null;
            bool hole = !older && Hole(p);
            if (hole) Holes++;
            // A cached page or a gap is replaced outright instead of merged into.
            bool replace = !older && (_fromCache || hole);
            if (replace)
            {
                _items = new List<ActivityFeed.Item>();
                _fromCache = false;
            }
            ActivityFeed.Merge(_items, p.Items);
            // The older boundary comes only from an older page, a first load or a replacement. A
            // live newest page merged on top keeps the boundary already reached.
            if (older || !_loaded || replace)
            {
                _hasMore = p.HasMore;
                _next = p.NextBefore;
            }
            _loaded = true;
            _error = "";
            NoteLatest(p);
            Apply();
            // Runs after Apply, so it sees the new Shown when deciding whether the pending entry
            // arrived.
            ResolveReveal();
            if (known != null) NewItemsArrived(p, known);
        }
        else
        {
            // A failed page keeps what is loaded and only records the error.
            _error = p.Error ?? "";
            // If the failed answer replaced a cached view, the cache is checked again. When it is
            // gone, everything is dropped except the error, so the error card shows.
            if (_fromCache)
            {
                _fromCache = false;
                ActivityFeed.Page? cached = null;
                try { cached = _svc.PeekFeed(_site, new ActivityFeed.Query { View = _view, Limit = FirstPage }); } catch { }
                if (cached == null)
                {
                    string err = _error;
                    ResetData();
                    _error = err;
                }
            }
            // With items already loaded, a failed refresh leaves the screen unchanged.
            if (!_loaded) Apply();
        }
    }

    /// <summary>Moves a pending entry request on: pages older, falls back to the
    /// system view, or gives up and closes the selection.</summary>
    private void ResolveReveal()
    {
        string id = _reveal;
        if (id.Length > 0 && !ListContains(id))
        {
            OnEntryRequested(id);
            // Paging happens only in the history mode, in the entry's view and below RevealDepth.
            // Each LoadOlder answer comes back here through Accept. Example: 50, then 110, 170 and
            // 230 items; paging stops at 230.
            if (!ListContains(id) && _view == _entryView && _hasMore && !_loading
                && _items.Count < RevealDepth && !UsingQuery())
            {
                LoadOlder();
                return;
            }
            if (!ListContains(id) && _view == _entryView)
            {
                // The default view is searched once; then the entry is looked for in the system
                // view, keeping the selection.
                if (_entryFallback && _view == ActivityText.ViewKeys[0])
                {
                    _entryFallback = false;
                    _entryView = ActivityText.ViewKeys[1];
                    SetViewKeeping(ActivityText.ViewKeys[1], id);
                    return;
                }
                // Searched everywhere allowed: the reveal ends and the drawer closes if it still
                // shows that id.
                ClearReveal();
                EntryDone();
                if (_selected == id) ClearSelection();
            }
        }
        else if (id.Length > 0)
        {
            // The entry is shown. The view defaults reset, but PendingReveal stays until
            // RevealDone.
            EntryDone();
        }
    }

    /// <summary>Tells the service the newest timestamp a page brought.</summary>
    private void NoteLatest(ActivityFeed.Page? p)
    {
        // Empty pages report nothing; the latest timestamp is the largest TsUtc on the page, not
        // the first item's.
        if (_svc == null || p == null || p.Items.Count == 0) return;
        var latest = DateTime.MinValue;
        foreach (var it in p.Items)
        {
            if (it.TsUtc > latest) latest = it.TsUtc;
        }
        if (latest != DateTime.MinValue)
        {
            try { _svc.NoteLatest(_site, latest); } catch { }
        }
    }

    /// <summary>Loads the next older page: of the narrowed server result while it is
    /// shown, else of the newest-first history. While loading, repeated calls are
    /// no-ops; the loaded items stay visible.</summary>
    public void LoadOlder()
    {
        // The key is captured so an answer for filters that changed meanwhile is dropped.
        string site = _site, view = _view, key = FilterKey();
        if (UsingQuery())
        {
            // Paging stops while a page loads, when there are no more pages or when the boundary
            // is empty.
            if (_qLoading || !_qHasMore || string.IsNullOrEmpty(_qNext)) return;
            // The next page of the same narrowed request, from the boundary of the last answer.
            var q = CurrentFilter(UtcNow).ToQuery(OlderPage, _qNext);
            if (_svc == null || !_svc.SignedIn) return;
            _qLoading = true;
            _olderBusy = true;
            OlderFetches++;
            RaiseChanged();
            RunFeed(work: () => _svc.Feed(site, q),
                    done: p =>
                    {
                        _qLoading = false;
                        _olderBusy = false;
                        // A dropped answer still raises Changed, so "Loading..." clears.
                        if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)
                            || key != _qFor) { RaiseChanged(); return; }
                        AcceptOlderQuery(p);
                    });
            return;
        }
        // The history branch is guarded by _loading, so it never runs alongside a newest-page
        // load.
        if (_loading || !_hasMore || string.IsNullOrEmpty(_next) || _svc == null) return;
        string before = _next;
        _loading = true;
        _olderBusy = true;
        OlderFetches++;
        RaiseChanged();
        var oq = new ActivityFeed.Query { View = view, BeforeUtc = before, Limit = OlderPage };
        RunFeed(work: () => _svc.Feed(site, oq),
                done: p =>
                {
                    _loading = false;
                    _olderBusy = false;
                    if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)
                        || view != _view) { RaiseChanged(); return; }
                    // Accept only merges and takes the new boundary; the trailing RaiseChanged
                    // covers the _olderBusy reset.
                    Accept(p, true);
                    RaiseChanged();
                });
    }

    // ---- filters -----------------------------------------------------------

    internal ActivityFeed.Filter CurrentFilter(DateTime nowUtc)
    {
        var f = new ActivityFeed.Filter
        {
            View = _view,
            Search = (_search ?? "").Trim(),
            Actor = _actor,
            ActorKind = _actorKind,
            Type = _type,
            Path = _path
        };
        // -1 uses the stored custom bounds. A preset is recomputed from now on every call, so its
        // start moves with time. 0 sets no bounds.
        if (_period == -1)
        {
            f.SinceUtc = _since;
            f.BeforeUtc = _before;
        }
        else if (_period > 0)
        {
            f.SinceUtc = ActivityFeed.PeriodStart(_period, nowUtc, Zone);
        }
        return f;
    }

    /// <summary>
    /// Unlike TotKey, the key includes the actor and its kind. Example: default view, search "Foo",
    /// actor "Bot" of kind "k", nothing else gives "meaningful|foo|bot/k||||0|0|0", with the view
    /// as its actual key.
    /// </summary>
    private string FilterKey() => string.Join("|", new[]
    {
        _view, (_search ?? "").Trim().ToLowerInvariant(), _actor.ToLowerInvariant() + "/" + _actorKind,
        _type, _path.ToLowerInvariant(),
        _period.ToString(CultureInfo.InvariantCulture),
        _since.Ticks.ToString(CultureInfo.InvariantCulture),
        _before.Ticks.ToString(CultureInfo.InvariantCulture)
    });

    /// <summary>True while the shown list comes from the server's answer for the current filters.</summary>
    private bool UsingQuery() => CurrentFilter(UtcNow).Narrowed && _qFor == FilterKey();

    /// <summary>
    /// Out-of-range presets are clamped to the label list, so any _period above 0 gets a label.
    /// </summary>
    public string PeriodText => _period != -1
        ? ActivityFeed.PeriodLabels[Math.Max(0, Math.Min(ActivityFeed.PeriodLabels.Length - 1, _period))]
        : ActivityFeed.PeriodLabelFor(_since, _before, Zone);

    /// <summary>Asks the server for the current narrowed filters' first page; with
    /// no filters, forgets any earlier filtered result.</summary>
    public void QueryServer()
    {
        var f = CurrentFilter(UtcNow);
        string key = FilterKey();
        string site = _site;
        // A filter that is not narrowed needs no server query: any earlier narrowed result is
        // dropped, and counters are asked for the plain view.
        if (!f.Narrowed)
        {
            // Filters off: forget any earlier filtered result and show
            // the newest-first history again (with its Load older paging).
            if (_qFor.Length > 0 || _qBusy || _qAsked.Length > 0) { ClearQuery(); Apply(); }
            RefreshTotals();
            return;
        }
        // The same key is never asked twice in a row; a signed-out user or a missing project asks
        // nothing.
        if (key == _qAsked || _svc == null || !_svc.SignedIn || string.IsNullOrEmpty(site)) return;
        _qAsked = key;
        _qBusy = true;
        _qTimedOut = "";
        QueryFetches++;
        StartQueryTimeout();
        // With nothing matching locally, the searching card shows until the answer lands.
        Apply();                       // back to the searching card until the answer lands
        var q = f.ToQuery(FirstPage, null);
        RunFeed(work: () => _svc.Feed(site, q),
                done: p =>
                {
                    // Answers for another project are dropped.
                    if (!string.Equals(site, _site, StringComparison.OrdinalIgnoreCase)) return;
                    // An answer for a query that hit the timeout still counts while its
                    // filters are the current ones.
                    bool retried = _qTimedOut == key && key == FilterKey() && !_qBusy;
                    // Only the latest asked key is taken, except a timed-out answer whose filters
                    // are still current. That one is accepted and re-registered as asked.
                    if (key != _qAsked && !retried) return;   // a newer filter set already asked
                    if (retried)
                    {
                        _qTimedOut = "";
                        _qAsked = key;
                    }
                    // A real answer cancels the timeout, so the card never shows after it.
                    StopQueryTimeout();
                    AcceptQuery(key, p);
                    RefreshTotals();
                });
    }

    /// <summary>Takes the server's answer to a narrowed request; a failed answer lets
    /// the same filters be asked again.</summary>
    public void AcceptQuery(string key, ActivityFeed.Page? p)
    {
        _qBusy = false;
        if (p != null && p.Ok)
        {
            // The page's list becomes the store; older pages later merge into it.
            _qItems = p.Items;
            _qIds.Clear();
            foreach (var it in p.Items) _qIds.Add(it.Id);
            // A null key falls back to the current filters.
            _qFor = key ?? FilterKey();
            _qHonored = (p.View ?? "").Length > 0;
            _qHasMore = p.HasMore;
            _qNext = p.NextBefore;
            _qAuto = 0;
            NoteLatest(p);
        }
        else
        {
            // A failed answer keeps the previous narrowed result, if any, and frees the key.
            _qAsked = "";               // the same filter set may be asked again
        }
        Apply();
        // After an answer, an empty result may start the automatic older paging.
        AutoOlderIfEmpty();
    }

    /// <summary>Merges an older page of the narrowed server result.</summary>
    public void AcceptOlderQuery(ActivityFeed.Page? p)
    {
        if (p != null && p.Ok)
        {
            // The page goes into the existing store, and its ids into _qIds, so Apply treats them
            // as server-matched.
            ActivityFeed.Merge(_qItems, p.Items);
            foreach (var it in p.Items) _qIds.Add(it.Id);
            _qHasMore = p.HasMore;
            _qNext = p.NextBefore;
        }
        Apply();
        AutoOlderIfEmpty();
    }

    /// <summary>While a narrowed result shows nothing, loads up to
    /// <see cref="AutoOlderPages"/> older pages by itself.</summary>
    private void AutoOlderIfEmpty()
    {
        // Runs only while the narrowed result is in use and shows nothing. Example: an answer with
        // no visible match and more pages loads up to 4 older pages, each re-entering here through
        // AcceptOlderQuery.
        if (!UsingQuery() || Shown.Count > 0 || !_qHasMore || _qLoading
            || string.IsNullOrEmpty(_qNext) || _qAuto >= AutoOlderPages) return;
        _qAuto++;
        AutoOlderRequests++;
        LoadOlder();
    }

    private List<ActivityFeed.Item> Source(bool useQ)
    {
        // Without a narrowed answer, the history list is returned itself. Callers only filter it
        // into new lists.
        if (!useQ || _qItems.Count == 0) return _items;
        // A copy, so merging the query answer never changes the history list.
        var all = new List<ActivityFeed.Item>(_items);
        ActivityFeed.Merge(all, _qItems);
        return all;
    }

    /// <summary>The search text, else the file filter.</summary>
    private string FileQuery()
    {
        // A non-empty search wins over the file filter, and the search text is trimmed.
        string q = (_search ?? "").Trim();
        return q.Length > 0 ? q : _path.Trim();
    }

    private ActivityFeed.Item? LastChange()
    {
        string q = FileQuery();
        if (q.Length == 0) return null;
        // The first item in Shown order whose file matches counts as the last change.
        foreach (var it in Shown)
        {
            if (ActivityFeed.MatchedFile(it, q).Length > 0) return it;
        }
        return null;
    }

    // ---- agents ------------------------------------------------------------

    /// <summary>The Agents list: agents seen in the loaded activity and in the server's
    /// counters, with the chosen agent always present, each with its count when known.</summary>
    public List<AgentItem> AgentChoices()
    {
        // Only the view filters this list, so the agents menu lists agents beyond the current
        // narrowing.
        var vf = new ActivityFeed.Filter { View = _view };
        var items = Source(_qFor.Length > 0).FindAll(x => ActivityFeed.Matches(x, vf, true, true));
        var tot = Totals;
        if (tot != null)
        {
            // The server's per-agent counters join as items, so agents missing from the loaded
            // pages still appear.
            foreach (var t in tot.ByActor) items.Add(t.AsItem());
        }
        var choices = ActivityFeed.ActorChoices(items);
        // The chosen agent is added at the top when nothing in the list matches it, so the current
        // choice is always visible.
        if (_actor.Length > 0 && !choices.Exists(IsChosen))
            choices.Insert(0, new ActivityFeed.ActorChoice { Actor = _actor, Kind = _actorKind, Label = ActorText });
        return choices.Select(c =>
        {
            var item = new AgentItem { Choice = c, Checked = IsChosen(c) };
            if (tot != null)
            {
                int? count = tot.CountFor(c);
                // An agent without a count counts 0 when the totals are complete. When they are
                // capped, its count stays unknown.
                if (!count.HasValue && !tot.Capped) count = 0;
                item.Count = count;
                if (count.HasValue) item.CountText = ActivityFeed.CountText(count.Value, tot.Capped);
            }
            return item;
        }).ToList();
    }

    public string AllAgentsCountText
    {
        get
        {
            var t = Totals;
            // Empty until the counters for the current filters arrive.
            return t != null ? ActivityFeed.CountText(t.All, t.Capped) : "";
        }
    }

    public bool AllAgentsChecked => _actor.Length == 0;

    private bool IsChosen(ActivityFeed.ActorChoice c)
    {
        // The kind must match exactly. The actor matches ignoring case; for a choice with a Ref,
        // its label may also match.
        if (c == null || _actor.Length == 0 || c.Kind != _actorKind) return false;
        return string.Equals(c.Actor, _actor, StringComparison.OrdinalIgnoreCase)
               || (c.Ref.Length > 0 && string.Equals(c.Label, _actor, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null clears the actor, its kind and its label together.
    /// </summary>
    private void SetActorCore(ActivityFeed.ActorChoice? c)
    {
        if (c == null)
        {
            _actor = "";
            _actorKind = "";
            _actorLabel = "";
            return;
        }
        _actor = c.Actor ?? "";
        _actorKind = c.Kind ?? "";
        _actorLabel = c.Label ?? "";
    }

    public void SetActor(ActivityFeed.ActorChoice c)
    {
        SetActorCore(c);
        FiltersChanged();
    }

    public string ActorText
    {
        get
        {
            if (_actor.Length == 0) return "";
            // The stored display label wins; without it a label is built from the actor and its
            // kind.
            return _actorLabel.Length > 0 ? _actorLabel : ActivityFeed.ActorLabel(_actor, _actorKind, "");
        }
    }

    public void SetType(string t)
    {
        _type = t ?? "";
        FiltersChanged();
    }

    public void SetPeriod(int k)
    {
        // Choosing a preset drops any custom range bounds.
        _period = k;
        _since = DateTime.MinValue;
        _before = DateTime.MinValue;
        FiltersChanged();
    }

    private void FiltersChanged()
    {
        // Apply first, so the local filter shows at once; the server's narrowed answer follows.
        Apply();
        QueryServer();
    }

    // ---- shown content -----------------------------------------------------

    /// <summary>Recomputes everything the screen renders from the current state.</summary>
    public void Apply()
    {
        Applies++;
        var now = UtcNow;
        var f = CurrentFilter(now);
        // The narrowed answer is used only when it matches the current filters exactly.
        bool useQ = f.Narrowed && _qFor == FilterKey();
        Shown = Source(useQ).FindAll(x =>
        {
            // Items from the narrowed answer are flagged for Matches; history items merged
            // alongside are matched without the flag.
            bool fromQuery = useQ && _qIds.Contains(x.Id);
            return ActivityFeed.Matches(x, f, fromQuery, fromQuery && _qHonored);
        });
        AgentsText = _actor.Length > 0 ? ActorText : "All agents";
        AgentsActive = _actor.Length > 0;
        // Only type and period count toward the Filters label; actor, search and path have their
        // own controls.
        int count = (_type.Length > 0 ? 1 : 0) + (_period != 0 ? 1 : 0);
        FiltersText = ActivityText.FiltersLabel(count);
        FiltersActive = count > 0;
        Chips = BuildActive();
        Highlight = FileQuery();
        var last = LastChange();
        string file = FileQuery();
        if (last != null)
        {
            string matched = ActivityFeed.MatchedFile(last, file);
            LastChangeText = ActivityText.LastChangeText(last, matched, now, Zone);
            LastChangeItem = last;
            // Opened automatically once per file query; after that the user's drawer choice stands
            // until the query text changes.
            if (_autoOpened != file)
            {
                _autoOpened = file;
                OpenQuiet(last.Id);
            }
        }
        else
        {
            LastChangeItem = null;
            LastChangeText = "";
        }
        // Runs after Shown is rebuilt, so the drawer points at the refreshed copy of the open
        // item.
        SyncDrawer();
        UpdateState(Shown.Count, f);
        // The older control also shows on an empty "nomatch" or "nomatch+" card, so more pages can
        // still be searched.
        bool visible = Shown.Count > 0 || _stateKey.StartsWith("nomatch", StringComparison.Ordinal);
        ShowOlder = UsingQuery() ? _qHasMore && visible : _loaded && _hasMore && visible;
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        // A failing handler is swallowed, so state changes never fail because of the screen.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>The screen's state card (loading, error, timeout, searching, no match, empty).</summary>
    private void UpdateState(int shown, ActivityFeed.Filter f)
    {
        // The cards take precedence in this order: loading, load error, timeout, items shown,
        // searching, no match with more pages, no match, and the empty cards.
        var s = new StateInfo();
        if (!_loaded && _error.Length == 0)
        {
            s.Key = "loading";
            s.Text = "Loading activity...";
            s.Kind = "loading";
        }
        else if (!_loaded)
        {
            s.Key = "error|" + _error;
            s.Title = "Couldn't load activity";
            s.Text = _error;
            s.Action = "Retry";
            s.OnAction = Retry;
            s.Kind = "error";
        }
        else if (f.Narrowed && QueryTimedOut)
        {
            s.Key = "timeout";
            s.Text = "The search is not answering (no reply after 15 seconds). Check your connection and try again.";
            s.Action = "Retry";
            s.OnAction = RetryQuery;
            s.Kind = "error";
        }
        else if (shown > 0)
        {
            s.Key = "";
        }
        else if (f.Narrowed && (_qBusy || (_qLoading && _qAuto > 0)))
        {
            s.Key = "searching";
            s.Text = "Searching all the activity of this project...";
            s.Kind = "loading";
        }
        else if (f.Narrowed && UsingQuery() && _qHasMore)
        {
            s.Key = "nomatch+";
            s.Text = "No activity matches these filters in the activity loaded so far.";
            s.Action = "Clear filters";
            s.OnAction = ClearAll;
        }
        else if (f.Narrowed)
        {
            s.Key = "nomatch";
            s.Text = "No activity matches these filters.";
            s.Action = "Clear filters";
            s.OnAction = ClearAll;
        }
        else if (_view == "system")
        {
            s.Key = "empty-system";
            s.Title = "No system activity";
            s.Text = "Session starts and ends, imported knowledge and other housekeeping recorded by GalsaTra appear here.";
            s.Kind = "empty";
            s.Icon = "timeline";
        }
        else
        {
            s.Key = "empty";
            s.Title = "No activity yet";
            s.Text = "Changes to code, planning and rules, deployments and team updates appear here as the team and its agents work on this project.";
            s.Kind = "empty";
            s.Icon = "timeline";
        }
        _stateKey = s.Key;
        State = s;
    }

    public void Retry()
    {
        // Clearing the error brings back the loading card until the page answers.
        _error = "";
        Apply();
        LoadNewest();
    }

    /// <summary>The applied-filter chips, each with its own remove action.</summary>
    private List<Chip> BuildActive()
    {
        // Chips follow a fixed order: search, agent, type, period, file. ShowClearAll counts them.
        var chips = new List<Chip>();
        string q = (_search ?? "").Trim();
        if (q.Length > 0)
        {
            chips.Add(new Chip
            {
                Key = "search",
                Text = "“" + q + "”",
                Remove = () =>
                {
                    // Removing the search also clears the screen's search box and asks the server
                    // again.
                    _search = "";
                    SearchCleared?.Invoke();
                    Apply();
                    QueryServer();
                }
            });
        }
        if (_actor.Length > 0)
        {
            chips.Add(new Chip
            {
                Key = "actor",
                Text = ActorText,
                Remove = () =>
                {
                    SetActorCore(null);
                    FiltersChanged();
                }
            });
        }
        if (_type.Length > 0)
        {
            chips.Add(new Chip
            {
                Key = "type",
                Text = ActivityFeed.TypeLabel(_type),
                Remove = () =>
                {
                    _type = "";
                    FiltersChanged();
                }
            });
        }
        if (_period != 0)
        {
            chips.Add(new Chip
            {
                Key = "period",
                Text = PeriodText,
                Remove = () =>
                {
                    // Removing the period clears both the preset and any custom range.
                    _period = 0;
                    _since = DateTime.MinValue;
                    _before = DateTime.MinValue;
                    FiltersChanged();
                }
            });
        }
        if (_path.Length > 0)
        {
            chips.Add(new Chip
            {
                Key = "path",
                Text = "File: " + _path,
                Remove = () =>
                {
                    _path = "";
                    FiltersChanged();
                }
            });
        }
        return chips;
    }
}
