/*
 * Builds the insights screen as a vertical stack that Render recomposes from the resident
 * InsightsModel, which holds the answer, the chosen tab and the saved scroll. The constructor
 * opens the model for the project, renders once (the loading state or the data already held), then
 * starts Load. Load asks for the quick answer when nothing is held and then the full one, and
 * passes each through the model's numbered Accept so that only a newer answer for this project is
 * painted. Attaching hooks the unread signal and restores the page scroll, and detaching saves it.
 * Clicks on map cells, facts and contributor rows become an ActivityRequest or a planning filter,
 * recorded in LastActivityRequest and LastLink before they go to the navigator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Areas.Timeline;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace
{
    // Project ▸ Insights: read-only answers computed by the server, shown in two tabs -
    // "Overview" and "Contributors". Switching tabs is a view change with no request.
    // There is no client aggregation and no percentage anywhere on this screen.
    //
    // The page model is kept per account (InsightsModels), so an account change never
    // shows the previous account's answer.
    internal sealed class InsightsView : StackPanel
    {
        private readonly IWorkspaceService _svc;
        private readonly INavigator _nav;    // null off the desktop shell
        private readonly string _project;
        /// <summary>
        /// May be null; then the view keeps a private model, has no workload section, and planning
        /// is opened only through the navigator.
        /// </summary>
        private readonly IServiceHub _hub;

        // The resident page model. It survives the view being rebuilt, so a view built
        // later continues the same selection, data and scroll as the one it replaced.
        private readonly InsightsModel _m;

        // One server check for the Chats row at a time.
        private bool _gateCheck;

        // The fixed region above the body - tabs, period and freshness - kept across tab
        // switches so switching tabs does not change the scroll.
        private InsightsTopRow _top;
        // The tab row, kept so Render can re-select it instead of rebuilding it.
        private InsightsTabs _tabs;

        // The page scroll this view lives in, found once attached and dropped on detach.
        private ScrollViewer _sv;
        /// <summary>
        /// True once a restore has run or found nothing to restore; OnDetached saves the offset
        /// only while this is set.
        /// </summary>
        private bool _scrollReady;

        // The request the activity page was last opened with - null for none.
        internal ActivityRequest LastActivityRequest { get; private set; }

        // The in-flight load, awaitable so a test can drive it without timing.
        internal Task Ready { get; private set; }

        // The view in use: 0 Overview, 1 Contributors. A change is one re-render - no fetch.
        internal int View
        {
            get => _m.View;
            // Any value other than 1 is stored as 0, so 5 becomes Overview; the setter re-renders
            // even when the value is unchanged.
            set { _m.View = value == 1 ? 1 : 0; Render(); }
        }

        // The answers the server computed, once the request returns. Read-only.
        internal InsightsData Data { get => _m.Data; }

        // The resident model itself.
        internal InsightsModel Model { get => _m; }

        // How many times the page scroll was put back after a rebuild.
        internal int ScrollRestores { get; private set; }

        // The render counters. Renders counts every composition; QuickShows counts only the
        // quick answers this view received.
        internal int Renders { get; private set; }
        internal int QuickShows { get; private set; }

        // What Render last composed - "loading", "empty", "updating", "error", "overview" or
        // "contributors" - and the last link opened, for tests and diagnosis.
        internal string Shown { get; private set; } = "";
        internal string LastLink { get; private set; } = "";

        /// <summary>
        /// These handles point at the controls of the latest Render; each render clears them first,
        /// and they stay null for parts it did not build.
        /// </summary>
        internal InsightsTabs Tabs { get; private set; }
        internal TextBlock Period { get; private set; }
        internal TextBlock Fresh { get; private set; }
        internal InsightsTopRow TopRow { get; private set; }
        internal MetricLine Metrics { get; private set; }
        internal DayHeatmap Map { get; private set; }
        internal FactsPanel FactsRow { get; private set; }
        internal ContributorsTable Table { get; private set; }
        internal MetricLine ConversationsLine { get; private set; }

        // "When does the team work?" - shown at the end of the Overview when the hub offers
        // the workload census.
        internal WorkloadStudySection WorkloadStudy { get; private set; }

        public InsightsView(IWorkspaceService svc, INavigator nav, string project)
            : this(svc, nav, project, null)
        {
        }

        public InsightsView(IWorkspaceService svc, INavigator nav, string project, IServiceHub hub)
        {
            _svc = svc;
            _nav = nav;
            _project = project ?? "";
            _hub = hub;
            Tag = "insights";

            // The resident model for this account; without a hub the view gets its own.
            var models = InsightsModels.Of(hub);
            // Without a hub the model is new on every construction, so nothing carries over to a
            // rebuilt view.
            _m = models != null ? models.Model : new InsightsModel();
            // For the same project (compared case-insensitively) this keeps data, tab and scroll;
            // for another project it clears the data and scroll, so the first Render shows
            // loading.
            _m.Open(_project);
            AttachedToVisualTree += (s, e) => OnAttached();
            DetachedFromVisualTree += (s, e) => OnDetached();

            IWorkloadCensusService census = hub != null ? hub.TryGet<IWorkloadCensusService>() : null;
            if (census != null)
            {
                // Built once per view, so every Overview render appends this same instance; the
                // clock and zone fall back to system values when svc is null.
                WorkloadStudy = new WorkloadStudySection(census, _project, svc?.UtcNow ?? DateTime.UtcNow, svc?.Zone ?? TimeZoneInfo.Local);
            }

            // The remembered tab must be a known one - a stale value falls back to Overview.
            if (_m.View > 1)
                _m.View = 0;

            Render();
            // Render has already painted the loading state or the held data, so the page is never
            // blank while Load runs.
            Ready = Load();
        }

        // The freshness line: empty unless the numbers are being updated or could not be.
        internal static string FreshText(InsightsData s, TimeZoneInfo zone)
        {
            // Returns empty when there is nothing to say. Example: GeneratedUtc 14:05 UTC, zone
            // UTC+2 and Refreshing gives "Numbers as of 16:05, updating…"; with Refreshing false
            // but StaleSince set, the same time is followed by the could-not-update wording.
            if (s == null || (!s.Refreshing && s.StaleSince == DateTime.MinValue) || s.GeneratedUtc == DateTime.MinValue)
                return "";
            // Marking the value as UTC stops ConvertTimeFromUtc from rejecting a value whose Kind
            // is Local.
            DateTime t = TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(s.GeneratedUtc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local);
            string basis = "Numbers as of " + t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            return s.Refreshing ? basis + ", updating…" : basis + ": GalsaTra could not update them";
        }

        // With nothing resident, the quick answer is asked first so the page can paint at
        // once; the full answer follows only while the server is still refreshing.
        internal async Task Load()
        {
            // Captured once, so every answer is checked against the project this load was started
            // for.
            string site = _project;

            if (_m.Data == null)
            {
                // The request number is taken before the await. If a Retry starts a second load
                // that applies number 4 while this one holds 3, this answer is refused when it
                // arrives.
                int first = _m.BeginRead();
                InsightsData lite = null;
                // A failed or missing quick answer is not shown; control falls through to the full
                // request.
                try { lite = await _svc.GetInsightsQuickAsync(site); }
                catch { /* the overview request is the source of the error state */ }
                if (lite != null && lite.Ok)
                {
                    QuickShows++;
                    // The model refuses an older answer (and one for another project) by
                    // its own request number - never by raw arrival order.
                    if (_m.Accept(site, first, lite))
                        Render();
                    // `lite` is already current: nothing more to ask.
                    if (!lite.Refreshing)
                        return;
                }
            }

            // A fresh number, higher than the quick one, so the full answer can replace the quick
            // answer.
            int read = _m.BeginRead();
            InsightsData overview;
            try
            {
                overview = await _svc.GetInsightsAsync(site);
            }
            catch (Exception ex)
            {
                // An exception becomes an error answer, so it goes through the same stale and
                // acceptance checks as a failed reply.
                overview = new InsightsData { Ok = false, Error = ex.Message };
            }

            // A failed update keeps what it painted and marks it stale.
            if (overview != null && !overview.Ok && _m.Data != null && _m.Data.Ok
                && _m.Data.Refreshing && string.Equals(site, _m.Site, StringComparison.OrdinalIgnoreCase))
            {
                // This branch skips Accept and edits the held answer in place, discarding the
                // error text. Setting StaleSince to GeneratedUtc makes FreshText report that the
                // numbers could not be updated.
                _m.Data.Refreshing = false;
                _m.Data.StaleSince = _m.Data.GeneratedUtc;
                Render();
                return;
            }

            // A null answer is shown as the error state with a fixed message.
            overview = overview ?? new InsightsData { Ok = false, Error = "No answer from GalsaTra." };
            // A refused answer (an older number or another project) is dropped without a render.
            if (_m.Accept(site, read, overview))
                Render();
        }

        // Retry from scratch: drop the answer, show the loading state and load again.
        private void Retry()
        {
            // With Data cleared, Load asks for the quick answer again; the model's read numbers
            // keep rising, so this load's answers still count as newer.
            _m.Data = null;
            Render();
            _ = Load();
        }

        // An empty project is not an error: the server had a definitive answer and found
        // nothing. Rendered as an empty state, never as a red box or a wall of zeroes.
        private static bool IsEmpty(InsightsData s)
        {
            // Requires HasUsage, so an answer without the usage part shows the "updating" state
            // rather than the empty state.
            return s != null && s.Ok && s.HasUsage && s.Activity == 0;
        }

        // The owner's UnreadChanged re-derives the Chats row.
        private void OnAttached()
        {
            // Removing first keeps repeated attaches from subscribing twice; the handler is
            // static-held until OnDetached removes it.
            LiveSignals.UnreadChanged -= OnUnreadChanged;
            LiveSignals.UnreadChanged += OnUnreadChanged;
            // Find the page scroll once attached - a freshly built view has no parent yet.
            _sv = PageScroll();
            // Cleared so a detach that comes before the restore finishes does not save the offset.
            _scrollReady = false;
            // Every rebuild starts at the top; put the page scroll back once it has arranged.
            RestoreScroll();
        }

        private void OnDetached()
        {
            LiveSignals.UnreadChanged -= OnUnreadChanged;
            // Remember where the page was, but only once the restore has actually run - a
            // view torn down mid-setup must not record a position it never reached.
            if (_sv != null && _scrollReady && string.Equals(_m.Site, _project, StringComparison.OrdinalIgnoreCase))
                _m.ScrollY = _sv.Offset.Y;
            _sv = null;
        }

        // The <ScrollViewer> this view sits inside, found by walking the parent chain.
        private ScrollViewer PageScroll()
        {
            // Returns the nearest ancestor ScrollViewer, or null when there is none; then
            // RestoreScroll only marks the view ready.
            for (var p = Parent; p != null; p = p.Parent)
                if (p is ScrollViewer sv)
                    return sv;
            return null;
        }

        // Put the page scroll back after the rebuild has arranged, never before the first
        // layout - an early offset is clamped to zero.
        //
        // The viewport must have a real height and a valid arrangement; the seek is then
        // posted at Background so it lands in a later pass. The guard rechecks that this is
        // still the attached scroll, so a rebuild that raced the dispatch is left alone.
        private void RestoreScroll()
        {
            var sv = _sv;
            double target = _m.ScrollY;
            // A target of zero means the top, which is where a rebuilt view already starts.
            if (sv == null || target <= 0)
            {
                // Nothing to restore still leaves the marker usable, so a later new position
                // is recorded.
                _scrollReady = true;
                return;
            }

            // Hooked once, on the first pass able to restore.
            EventHandler h = null;
            h = (s, e) =>
            {
                // A different _sv means this view was detached or attached again, so this handler
                // is no longer wanted.
                if (_sv != sv)
                {
                    sv.LayoutUpdated -= h;
                    return;
                }
                // Keeps waiting until a pass has arranged a viewport with real height.
                if (sv.Viewport.Height <= 0 || !sv.IsArrangeValid)
                    return;
                sv.LayoutUpdated -= h;
                Dispatcher.UIThread.Post(() =>
                {
                    if (_sv != sv) return; // the view went away between passes
                    // Clamped to the scrollable range: a saved 900 with extent 1200 and viewport
                    // 500 lands at 700; when the extent is shorter than the viewport it lands at
                    // 0.
                    sv.Offset = new Avalonia.Vector(sv.Offset.X, Math.Max(0, Math.Min(target, sv.Extent.Height - sv.Viewport.Height)));
                    _scrollReady = true;
                    ScrollRestores++;
                }, DispatcherPriority.Background);
            };
            sv.LayoutUpdated += h;
        }

        private void OnUnreadChanged(string site)
        {
            // Signals for other projects are ignored; the check is posted so it and any render run
            // on the UI thread, whatever thread raised the signal.
            if (!string.Equals(site, _project, StringComparison.OrdinalIgnoreCase))
                return;
            Dispatcher.UIThread.Post(() => RecheckConversations());
        }

        // One server read at a time: whether the project has conversations may change while
        // the page is open. Only a change re-renders.
        internal async Task RecheckConversations()
        {
            var s = _m.Data;
            // Runs only when the server counts conversations; while one check is running, further
            // signals are dropped rather than queued.
            if (s == null || !s.Ok || !s.ServerConversations || _gateCheck)
                return;
            _gateCheck = true;
            try
            {
                ProjectSummary p;
                try { p = await _svc.GetProjectAsync(_project); }
                catch { return; }

                // The answer may have been replaced while the read ran.
                if (p == null || !p.Ok || !ReferenceEquals(s, _m.Data))
                    return;
                // A project that is not Solo counts as having conversations.
                bool has = !p.Solo;
                if (has == s.HasConversations)
                    return;
                s.HasConversations = has;
                Render();
            }
            finally
            {
                // Cleared in finally, so every early return or failed read lets the next signal
                // check again.
                _gateCheck = false;
            }
        }

        private void Render()
        {
            Renders++;
            var s = _m.Data;
            // Loaded means an Ok answer with the usage part and some activity; every other case
            // renders one page state and returns.
            bool loaded = s != null && s.Ok && s.HasUsage && !IsEmpty(s);

            // The fixed region above the body is kept when it is already showing, so
            // switching tabs never changes the scroll. Only its period and freshness words
            // are rebuilt.
            var keep = loaded && _top != null && Children.Contains(_top) ? _top : null;
            // Removing from the end keeps the remaining indexes valid; the kept top row is skipped
            // so its tabs and scroll do not move.
            for (int i = Children.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(Children[i], keep))
                    Children.RemoveAt(i);

            // The page-level handles forget the old controls, so a test never reads stale text.
            Tabs = null;
            Period = null;
            Fresh = null;
            TopRow = null;
            Metrics = null;
            Map = null;
            FactsRow = null;
            Table = null;
            ConversationsLine = null;

            if (!loaded)
            {
                // Dropping the top row here means the next loaded render builds new tabs.
                _top = null;
                _tabs = null;
                if (s == null)
                {
                    Shown = "loading";
                    Children.Add(WsUi.PageState(StateKind.Loading, null, "Loading insights...", null, null, null));
                }
                else if (!s.Ok)
                {
                    Shown = "error";
                    Children.Add(WsUi.PageState(StateKind.Error, "Couldn't load insights", s.Error, "Retry", Retry, null));
                }
                else if (!s.HasUsage)
                {
                    // The server answered without the usage part.
                    Shown = "updating";
                    Children.Add(WsUi.PageState(StateKind.Info, "Insights are being updated", "The GalsaTra server does not send these insights yet. Try again in a few minutes.", "Retry", Retry, null));
                }
                else
                {
                    Shown = "empty";
                    Children.Add(WsUi.PageState(StateKind.Empty, "Not enough activity yet", "Insights will appear as the project accumulates activity.", null, null, "speed"));
                    // The empty state still shows Chats when there are replies needed or resolved.
                    if (s.HasConversations && s.NeedReply + s.Resolved > 0)
                        ConversationsSection(s);
                }
                return;
            }

            Shown = _m.View == 0 ? "overview" : "contributors";

            if (keep == null)
            {
                _tabs = new InsightsTabs(WsText.InsightsViews, _m.View);
                // A tab click goes through the View setter, which stores the choice and
                // re-renders; that render finds the top row kept and only reselects the tab.
                _tabs.Changed += k => View = k;
                _top = new InsightsTopRow { Margin = new Avalonia.Thickness(0, 0, 0, 28) };
                _top.Children.Add(_tabs);
                Children.Add(_top);
            }
            else
            {
                _tabs.Select(_m.View);
            }
            Tabs = _tabs;
            TopRow = _top;

            // Drop the previous words and add the current ones.
            while (_top.Children.Count > 1)
                _top.Children.RemoveAt(_top.Children.Count - 1);
            // Render only reaches this point when loaded is true; an empty period text leaves out
            // both the period and the freshness line.
            string since = loaded ? WsText.PeriodText(s.SinceDay) : "";
            if (since.Length > 0)
            {
                var period = WsUi.Line(since, 14, Tokens.Muted);
                period.Tag = "insights-period";
                string period_help = "Insights count the whole project history, from its first recorded activity to today.";
                WsUi.Tip(period, period_help);
                WsUi.AutomationName(period, "Period: " + since);
                AutomationProperties.SetHelpText(period, period_help);
                _top.Children.Add(period);
                Period = period;
                // The freshness line appears only alongside a period.
                string fresh = FreshText(s, _svc?.Zone ?? TimeZoneInfo.Local);
                if (fresh.Length > 0)
                {
                    var fr = WsUi.Line(fresh, 14, Tokens.Muted);
                    fr.Tag = "insights-fresh";
                    WsUi.AutomationName(fr, fresh);
                    _top.Children.Add(fr);
                    Fresh = fr;
                }
            }

            if (_m.View == 0)
                OverviewBody(s);
            else
                ContributorsBody(s);
        }

        // Overview: the row of totals, the day map, the facts, then the notes on what the
        // numbers count.
        private void OverviewBody(InsightsData s)
        {
            // A fixed grid once the totals stop fitting one line.
            var m = new MetricLine(WsText.Metrics(s), false) { GridWhenCompact = true, Margin = new Avalonia.Thickness(0, 0, 0, 36), Tag = "insights-metrics" };
            Children.Add(m);
            Metrics = m;
            // Map clicks go to OpenDay and OpenMonth, which turn a local day or month into a UTC
            // activity request.
            var map = new DayHeatmap(s.Days, s.Today, WsText.PeriodStart(s)) { Margin = new Avalonia.Thickness(0, 0, 0, 36) };
            map.DayClicked += OpenDay;
            map.MonthClicked += OpenMonth;
            Children.Add(map);
            Map = map;
            // Facts are computed only when there is activity, so an idle period never asks for
            // them.
            var facts = s.Activity > 0 ? WsText.Facts(s, _svc.UtcNow, _svc.Zone) : new List<WsText.Fact>();

            // An empty period is labelled, never shown as a run of zeros.
            if (facts.Count == 0 && s.Activity <= 0)
            {
                string idle = WsText.NoActivityText(s.SinceDay);
                Children.Add(WsUi.Para(idle, 14, Tokens.Muted));
            }
            else if (facts.Count > 0)
            {
                var col = new FactsPanel { Tag = "insights-facts" };
                foreach (var f in facts)
                    col.Children.Add(new StatNote(f, l => FactAction(l)));
                Children.Add(col);
                FactsRow = col;
            }
            // The map's basis, when it differs from the counted range.
            string map_since = WsText.MapSince(s);
            if (map_since.Length > 0)
            {
                var ms = WsUi.Para(map_since, 13, Tokens.Muted, FontWeight.Normal, 2);
                ms.Margin = new Avalonia.Thickness(0, 16, 0, 0);
                ms.Tag = "insights-mapsince";
                Children.Add(ms);
            }

            // The date the counting starts from. Silent when the server supplied no date.
            string counted = WsText.CountedSince(s.CompleteSinceUtc, _svc.Zone);
            if (counted.Length > 0)
            {
                var cn = WsUi.Para(counted, 13, Tokens.Muted, FontWeight.Normal, 2);
                cn.Margin = new Avalonia.Thickness(0, 16, 0, 0);
                cn.Tag = "insights-counted";
                Children.Add(cn);
            }

            // The workload section is appended only on the Overview; Render removed it at the top
            // of this pass, so it is added back here.
            if (s.HasConversations)
                ConversationsSection(s);
            if (WorkloadStudy != null)
                Children.Add(WorkloadStudy);
        }

        // Chats - what the chat tool did on this project.
        private void ConversationsSection(InsightsData s)
        {
            var head = WsUi.SectionHeader("Chats");
            head.Margin = new Avalonia.Thickness(0, 48, 0, 16);
            Children.Add(head);
            var step = WsUi.Para("Your chats on this project with the team and agents.", 14, Tokens.Muted);
            step.Margin = new Avalonia.Thickness(0, 0, 0, 12);
            Children.Add(step);
            var metrics = new MetricLine(WsText.ConversationMetrics(s), true) { Tag = "insights-conversations" };
            Children.Add(metrics);
            ConversationsLine = metrics;
        }

        // Contributors: only people with activity in the period, sorted by name.
        private void ContributorsBody(InsightsData s)
        {
            // Null entries and rows with zero or negative activity are dropped before sorting with
            // WsText.ByName.
            var people = s.People.Where(p => p != null && p.Activity > 0).ToList();
            people.Sort((a, b) => WsText.ByName(a.Name, b.Name));

            string lead = WsText.ContributorsLead(people.Count, WsText.PeriodPhrase(s.SinceDay));
            var meta = WsUi.Para(lead, 14, Tokens.Muted);
            meta.Margin = new Avalonia.Thickness(0, 0, 0, 16);
            meta.Tag = "contributors-lead";
            Children.Add(meta);

            // With nobody active only the lead sentence is shown, with no table.
            if (people.Count == 0)
                return;

            // Table rows call OpenPerson with the row's name.
            var table = new ContributorsTable(people, _svc.UtcNow, _svc.Zone, OpenPerson) { Tag = "contributors" };
            Children.Add(table);
            Table = table;
        }

        // The body width for a column: the column plus the page gutters, which narrow as
        // the column does.
        internal static double BodyWidthOf(double column)
        {
            // The widest gutters apply first. Column 900 gives 980 (at least 960); column 600
            // fails that, then gives 660 (at least 640); column 500 fails both and gives 536.
            if (column + 40.0 * 2 >= 960) return column + 40.0 * 2;
            if (column + 30.0 * 2 >= 640) return column + 30.0 * 2;
            return column + 15 + 21;
        }

        internal static bool IsCompactColumn(double column)
        {
            // Compact below a body of 1000: column 920 gives 1000 and is not compact, while 919
            // gives 999 and is.
            return BodyWidthOf(column) < 1000;
        }


        // ---------------------------------------------------------------------
        // NAVIGATION TO WORK
        // ---------------------------------------------------------------------
        // LastActivityRequest / LastLink record what was opened; the live opener then
        // follows that exact request.

        // The server's offset for the answer's days, in minutes.
        private int? Tz
        {
            // Null when no answer is held; the day ranges are then worked out from the zone alone.
            get { return _m.Data?.TzOffsetMin; }
        }

        // A whole day (the map cell), as its half-open UTC range.
        internal void OpenDay(System.DateTime localDay)
        {
            System.DateTime since, before;
            // The day becomes a half-open UTC range, since inclusive and before exclusive.
            ActivityFeed.DayRangeUtc(localDay, Tz, _svc.Zone, out since, out before);
            OpenActivity(new ActivityRequest { SinceUtc = since, BeforeUtc = before });
        }

        // A whole month (a month-head cell) - the calendar month, start inclusive, end exclusive.
        internal void OpenMonth(System.DateTime month)
        {
            // Only the year and month are used; the range runs from the start of this month's
            // first day to the start of the next month's first day, and AddMonths carries December
            // into the next year's January.
            var first = new System.DateTime(month.Year, month.Month, 1);
            System.DateTime since, unused, nextSince;
            ActivityFeed.DayRangeUtc(first, Tz, _svc.Zone, out since, out unused);
            ActivityFeed.DayRangeUtc(first.AddMonths(1), Tz, _svc.Zone, out nextSince, out unused);
            OpenActivity(new ActivityRequest { SinceUtc = since, BeforeUtc = nextSince });
        }

        // A contributor row opens that person's activity, with no window.
        internal void OpenPerson(string name)
        {
            // The "Others" row stands for more than one person, so it opens nothing.
            if (string.IsNullOrEmpty(name) || name == "Others")
                return;
            OpenActivity(new ActivityRequest { Actor = name });
        }

        internal void OpenFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            OpenActivity(new ActivityRequest { Path = path });
        }

        internal void OpenSearch(string q)
        {
            if (string.IsNullOrEmpty(q)) return;
            OpenActivity(new ActivityRequest { Query = q });
        }

        // The planning page, filtered when the fact names a filter. An open planning lane is
        // used first; otherwise the project's planning page opens.
        internal void OpenPlanning(string filter)
        {
            // A null filter becomes empty, so the link reads as the plain planning page.
            filter = filter ?? "";

            bool opened = false;
            try
            {
                // A throw or a false result from the planning lane both fall through to the
                // navigator.
                opened = _hub != null && ManifestDestinations.OpenPlanning(_hub, _project, filter, "");
            }
            catch { }
            if (!opened && _nav != null)
                ProjectPages.Open(_nav, ProjectPages.Planning, _project);
            // LastLink is recorded even when nothing could be opened.
            LastLink = ProjectPages.Planning.Label + (filter.Length > 0 ? "|filter=" + filter : "");
        }

        private void OpenActivity(ActivityRequest r)
        {
            // Recorded before navigating and even without a navigator, so tests can read the
            // request.
            LastActivityRequest = r;
            LastLink = ProjectPages.Activity.Label + Describe(r);
            // The same opener the menus use - an already-open lane is reused.
            if (_nav != null)
                ProjectPages.OpenActivity(_hub, _nav, _project, r);
        }

        // The request in link form: each part that is set, in a fixed order.
        private static string Describe(ActivityRequest r)
        {
            // Unset parts (MinValue dates, empty strings) are left out. A request with only Actor
            // "ana" gives "|actor=ana", appended to the activity page label.
            var sb = new System.Text.StringBuilder();
            if (r.SinceUtc != System.DateTime.MinValue)
                sb.Append("|since=").Append(r.SinceUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            if (r.BeforeUtc != System.DateTime.MinValue)
                sb.Append("|before=").Append(r.BeforeUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(r.Actor))
                sb.Append("|actor=").Append(r.Actor);
            if (!string.IsNullOrEmpty(r.Path))
                sb.Append("|path=").Append(r.Path);
            if (!string.IsNullOrEmpty(r.Query))
                sb.Append("|query=").Append(r.Query);
            return sb.ToString();
        }

        // The action behind a fact's link: a file, a search, a planning filter, or the
        // plain planning page. A fact without a link has no action.
        internal Action FactAction(WsText.FactLine l)
        {
            // Without a link the caller gets a null action.
            if (l == null || !l.Link)
                return null;
            string path = l.Path;
            string query = l.Query;
            string planFilter = l.PlanFilter;
            // Precedence is path, then query, then planning filter, then the plain planning page;
            // the values are captured so the action keeps them.
            if (path.Length > 0)
                return () => OpenFile(path);
            if (query.Length > 0)
                return () => OpenSearch(query);
            if (planFilter.Length > 0)
                return () => OpenPlanning(planFilter);
            return () => OpenPlanning("");
        }
    }
}
