/*
 * Shows the user's projects and pending invitations. The list comes from IProjectsService and is
 * read again whenever the service raises Changed. That reload is posted to the UI thread, held
 * back while a row menu is open, and merged by a single-flight guard. When a reload has the same
 * rows, they are updated in place and ProjectListReorder moves them; otherwise the list is
 * rebuilt. Typing hides non-matching rows at once and, after a 250 ms pause, asks the service to
 * search; a sequence number drops stale answers and a 15 s timer turns a silent search into a note
 * with Retry. Row menus lead to project pages, the remove and leave flows or a code-map export,
 * and invitation rows accept or decline with follow-up questions.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using GalsaTra.App.Areas.Syndication;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Projects
{
    // The Projects list.
    //
    // Every failure is rendered, and a list read that comes back empty
    // because nothing loaded says so differently from a list that genuinely
    // has no projects.
    public sealed class ProjectsView : UserControl
    {
        /// <summary>
        /// Only the projects service is required (Get); the navigator and status bar come from
        /// TryGet and may be null, so each use of them in this class is guarded.
        /// </summary>
        readonly IProjectsService _svc;
        readonly INavigator _nav;
        readonly IStatusBar _status;
        /// <summary>
        /// _list only ever holds invite rows, project rows, the loading spinner or the empty-list
        /// panel; _col is the whole column inside the scroll viewer.
        /// </summary>
        readonly StackPanel _list, _col;
        readonly Grid _head;
        readonly TextBlock _title;
        readonly TextBlock _sub;
        readonly TextBox _search;
        readonly TextBlock _noMatch;
        readonly TextBlock _searchNote;
        readonly Button _newBtn, _clear, _retry;
        readonly IServiceHub _hub;
        readonly Border _bannerSlot;
        readonly ScrollViewer _scroll;
        /// <summary>
        /// The last list that loaded, or null before the first successful read; the reorder
        /// Fallback rebuilds from it.
        /// </summary>
        ProjectList _data;
        /// <summary>
        /// Text of the banner the user closed. Render hides a banner only while its text is exactly
        /// this, so a changed message appears again.
        /// </summary>
        string _bannerDismissed;
        /// <summary>
        /// _loadedOnce becomes true after the first good read, and from then on a failed awaited
        /// read keeps the old list. _detached is true between leaving and re-entering the visual
        /// tree.
        /// </summary>
        bool _loadedOnce, _detached;
        /// <summary>
        /// The row menu now shown, and whether a reload was put off while it was open; ShowMenu's
        /// Closed handler runs the deferred reload.
        /// </summary>
        ContextMenu _openMenu;
        bool _reloadAfterMenu;

        /// <summary>
        /// _pressed is true while a pointer is held down inside the list. It is set on the
        /// tunnelling press and cleared on release or capture loss, and ReorderMustWait reads it.
        /// </summary>
        readonly ProjectListReorder _reorder; bool _pressed;

        GalsaTra.App.Areas.Syndication.CodeLinks _noteLinks;

        // The local-then-cloud search. _server is the cloud's answer to the
        // query on the box right now; _searchSeq lets a new keystroke stop a
        // slow earlier one from overwriting a later result.
        readonly DispatcherTimer _searchTimer;
        ProjectSearchResult _server;
        /// <summary>
        /// AcceptSearch keeps an answer only if its number is still the latest: with requests 3 and
        /// 4 sent, the answer to 3 arriving after 4 was sent is dropped.
        /// </summary>
        int _searchSeq;
        // A search whose provider never returns would leave "Searching…" up
        // for good. After this window the view renders without the cloud, on
        // both the note and the retry link.
        readonly DispatcherTimer _searchTimeout;
        /// <summary>
        /// Counts reads actually started; calls merged into _readAgain are not counted.
        /// </summary>
        internal int Reads { get; private set; }

        /// <summary>
        /// Loading, Error, Empty or Full. TryRenderInPlace only works from Full.
        /// </summary>
        public ProjectsViewState State { get; private set; }
        /// <summary>
        /// A new list on each call, holding every row in _list, including rows the filter has
        /// hidden.
        /// </summary>
        public IReadOnlyList<ProjectRow> Rows =>
            _list.Children.OfType<ProjectRow>().ToList();
        public IReadOnlyList<InviteRow> Invites =>
            _list.Children.OfType<InviteRow>().ToList();
        // The banner is whatever currently occupies its slot - not a snapshot
        // taken at build time, so a test inspecting it later still sees it.
        public TextBox SearchBox => _search;
        /// <summary>
        /// The cast gives null when the slot is empty or holds something that is not a Border.
        /// </summary>
        public string BannerText
        {
            get
            {
                return ProjectsLook.AlertText(_bannerSlot.Child as Border);
            }
        }
        // Separate from the banner on purpose: that one says the CLOUD is
        // unreachable, this one says "no project is called that".
        public string NoMatchText => _noMatch.IsVisible ? _noMatch.Text : null;
        public Button NewProjectButton => _newBtn;
        /// <summary>
        /// Both are reassigned every time BuildEmpty runs, so they refer to the latest empty panel,
        /// even after rows have replaced it.
        /// </summary>
        internal Button RefreshButton { get; private set; }
        internal TextBlock EmptyTitle { get; private set; }

        // The desired order of the project rows; applied without rebuilding.
        List<string> _wanted = new List<string>();
        // The note's text and a signature of what it was built from.
        string _noteText = "";
        /// <summary>
        /// SetNote rebuilds the note only when this signature changes.
        /// </summary>
        string _noteSig = "";
        // Whether to look past the project's own NAME - is the service there.
        // A search that FAILED stops the "Searching…" promise until one succeeds again.
        bool _svcSearches = true;
        // The search that stopped answering. Cleared the moment the user changes
        // the query or asks again, because "searching" is the truth again then.
        string _timedOutQ = "";
        // The native save dialog for Export code map; tests replace it.
        internal Func<Avalonia.Visual, string, Task<string>> PickCodeMapPath = PickCodeMapPathWithSystemDialog;

        /// <summary>
        /// Reload is called last because, when LoadAsync completes synchronously, it renders
        /// straight away through _reorder, the banner slot and the search controls, so all of them
        /// must already exist.
        /// </summary>
        public ProjectsView(IServiceHub hub)
        {
            _hub = hub;
            _svc = hub.Get<IProjectsService>();
            _nav = hub.TryGet<INavigator>();
            _status = hub.TryGet<IStatusBar>();
            Tag = "projects:list";

            _title = new TextBlock
            {
                Text = "Projects", VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            };
            _title.Classes.Add("h3");

            _newBtn = new Button { Content = "New project" };
            _newBtn.Classes.Add("primary");
            ProjectsLook.AutomationNameOf(_newBtn, "New project");
            // Does nothing when no navigator is available.
            _newBtn.Click += (_, _) => _nav?.Open("Projects", "New project");

            // Head is a grid from the start (not a conditionally-replaced
            // StackPanel), so LayoutColumn mutates children/positions instead of
            // swapping the control. Column "*" holds the title (which shrinks and
            // wraps when short); column "Auto" holds the button, pinned to the
            // right. LayoutColumn keeps this grid when the button fits
            // beside the title and promotes the button when it does not.
            _head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            _head.Children.Add(_title);
            Grid.SetColumn(_newBtn, 1);
            _head.Children.Add(_newBtn);

            _sub = new TextBlock
            {
                Text = "Create your own project, and let GalsaTra do the rest.",
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            };
            _search = new TextBox { PlaceholderText = "Search projects, planning, chats or activity", Margin = new Thickness(0, 24, 0, 0), Padding = new Thickness(0, 0, 10, 0) };
            _search.Classes.Add("sn");
            // The magnifier sits as its own column and the entry claims the rest.
            _search.InnerLeftContent = SearchFieldLook.LeftColumn(1);
            ProjectsLook.AutomationNameOf(_search, "Search projects");
            // ONE timer, started by a keystroke and stopped by the next one, so a
            // slow typist sends one search and a fast typist sends none of the stale ones.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _searchTimer.Tick += (_, _) => SearchTick();
            _search.TextChanged += (_, _) =>
            {
                // Stopping first means each keystroke starts the full 250 ms again.
                _searchTimer.Stop();
                // A query that is not worth searching is only filtered locally and sends nothing
                // to the cloud.
                if (ProjectSearchResult.Worth(_search.Text)) _searchTimer.Start();
                ApplyFilter();                       // local results respond at once
            };
            // Escape on an empty box is left unhandled, so it can bubble on. Enter is handled even
            // on an empty box, where SearchTick just clears the cloud answer.
            _search.KeyDown += (_, e) =>
            {
                // Escape clears the box; Enter searches now instead of waiting
                // for the timer.
                if (e.Key == Key.Escape && !string.IsNullOrEmpty(_search.Text))
                {
                    // Setting the text raises TextChanged, which stops the timer and filters
                    // again.
                    _search.Text = "";
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    e.Handled = true;
                    SearchTick();
                }
            };

            _noMatch = new TextBlock
            {
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 0), IsVisible = false,
            };
            // Emptying the box goes through TextChanged like typing does, then focus returns to
            // the box.
            _clear = ProjectsLook.TextLink("Clear search", () => { _search.Text = ""; _search.Focus(); });
            _clear.Margin = new Thickness(0, 4, 0, 0);
            _clear.IsVisible = false;

            // Plain English about the extra searching.
            _searchNote = new TextBlock
            {
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0), IsVisible = false,
            };
            ProjectsLook.AutomationNameOf(_searchNote, "Search results");
            _retry = ProjectsLook.TextLink("Retry", RetrySearch);
            _retry.Margin = new Thickness(0, 4, 0, 0);
            _retry.IsVisible = false;
            ProjectsLook.AutomationNameOf(_retry, "Retry the search");
            // Long enough that a cloud that is merely slow is still believed.
            _searchTimeout = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _searchTimeout.Tick += (_, _) => SearchTimeoutTick();
            // Starts collapsed; SetBanner shows the slot only when there is something to say.
            _bannerSlot = new Border { Margin = new Thickness(0, 24, 0, 0), IsVisible = false };
            // SetBanner changes this top margin: 24 with no banner, 10 with one.
            _list = new StackPanel { Margin = new Thickness(0, 24, 0, 12) };

            _col = new StackPanel();
            _col.Children.Add(_head);
            _col.Children.Add(_sub);
            _col.Children.Add(_search);
            _col.Children.Add(_searchNote);
            _col.Children.Add(_retry);
            // Between the search box and the banners: a "no project matches"
            // line belongs with what the user just typed, not under a list.
            _col.Children.Add(_noMatch);
            _col.Children.Add(_clear);
            _col.Children.Add(_bannerSlot);
            _col.Children.Add(_list);

            _scroll = new ScrollViewer
            {
                Content = _col,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            };
            // The gutter comes from the width actually available; see LayoutColumn.
            Content = _scroll;
            // Runs on every size change, so the gutter and the place of the New project button
            // follow the window.
            SizeChanged += (_, e) => LayoutColumn(e.NewSize.Width);

            // Present before the first read lands
            ShowLoading();
            _svc.Changed += OnChanged;
            // Stopping both timers means no search or timeout tick fires on a removed view, and
            // any pending reorder is cancelled.
            DetachedFromVisualTree += (_, _) => { _detached = true; _searchTimer.Stop(); _searchTimeout.Stop(); _svc.Changed -= OnChanged; _reorder.Cancel(); };
            AttachedToVisualTree += (_, _) => { var was = _detached; _detached = false; _svc.Changed -= OnChanged; _svc.Changed += OnChanged; if (was) Reload(); };
            // The key selector gives each project row its name ("" for null) and every other child
            // null. Sort ignores its argument and copies _wanted. Fallback rebuilds from _data
            // unless the view is detached or nothing has loaded, and a logging failure is
            // swallowed.
            _reorder = new ProjectListReorder(_list,
                c => c is ProjectRow h ? h.Item.Name ?? "" : null)
            {
                Sort = _ => new List<string>(_wanted),
                MustWait = ReorderMustWait, AnimationsOn = ReorderAnimationsOn, Viewport = ListViewport,
                Fallback = () => { try { FO.Log("PROJECTS_REORDER the rows changed while waiting -> Rebuild"); } catch { }; if (!_detached && _data != null) RenderRows(_data); },
            };
            // handledEventsToo counts presses that buttons inside a row have already handled, and
            // tunnelling sets _pressed before the row itself sees the press.
            _list.AddHandler(InputElement.PointerPressedEvent, (_, _) => _pressed = true, RoutingStrategies.Tunnel, handledEventsToo: true);
            _list.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _pressed = false, RoutingStrategies.Tunnel, handledEventsToo: true);
            _list.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => _pressed = false, RoutingStrategies.Bubble, handledEventsToo: true);
            Reload();
        }

        /// <summary>
        /// Posting means the reload runs on the UI thread, whatever thread raised Changed.
        /// </summary>
        void OnChanged() => Dispatcher.UIThread.Post(ReloadUnlessMenuOpen);
        /// <summary>
        /// A rebuild clears _list and could remove the row a menu belongs to, so while a menu is
        /// open the reload is only flagged and ShowMenu's Closed handler runs it.
        /// </summary>
        void ReloadUnlessMenuOpen()
        {
            if (_detached)
                return;
            var menu = _openMenu;
            if (menu != null && menu.IsOpen)
            {
                _reloadAfterMenu = true;
                return;
            }
            // Drops a reference to a menu that has already closed.
            _openMenu = null;
            Reload();
        }

        /// <summary>
        /// Under 640 gives 15, under 960 gives 30, otherwise 40: for example 800 gives 30, and
        /// exactly 960 gives 40.
        /// </summary>
        public static double GutterFor(double available) =>
            available < 640 ? 15 : available < 960 ? 30 : 40;

        /// <summary>
        /// For example, width 500 gives a gutter of 15 and an inner width of 470; with a title 90
        /// wide and a button 110 wide, 90+30+110 = 230 fits, so the button stays beside the title.
        /// </summary>
        void LayoutColumn(double width)
        {
            if (width <= 0) return;
            double gutter = GutterFor(width);
            _col.Margin = new Thickness(gutter, 0, gutter, 0);

            // The floor of 240 keeps a very narrow or unmeasured width from producing a tiny or
            // negative inner width.
            double inner = Math.Max(240, width - 2 * gutter);
            // Title plus a 30px gap plus the button on one line.
            double titleW = ProjectsLook.TextWidth("Projects",
                new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"),
                    FontStyle.Normal, FontWeight.Bold, FontStretch.Normal), 22);
            // Measuring with infinite space gives the button's natural width, wherever it
            // currently sits.
            _newBtn.Measure(Size.Infinity);
            double buttonW = _newBtn.DesiredSize.Width;

            bool sideBySide = titleW + 30 + buttonW <= inner;
            if (sideBySide)
            {
                // Put it back in the Head, against the right edge.
                if (_newBtn.Parent != _head)
                {
                    _col.Children.Remove(_newBtn);
                    _head.Children.Add(_newBtn);
                    Grid.SetColumn(_newBtn, 1);
                }
                _newBtn.Margin = new Thickness(0);
                _newBtn.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                // Promote the button out of the Head and put it directly below.
                if (_newBtn.Parent == _head)
                {
                    _head.Children.Remove(_newBtn);
                    _newBtn.Margin = new Thickness(0, 14, 0, 0);
                    _newBtn.HorizontalAlignment = HorizontalAlignment.Left;
                    // Inserted right after the subtitle, so the button sits between the subtitle
                    // and the search box.
                    _col.Children.Insert(_col.Children.IndexOf(_sub) + 1, _newBtn);
                }
            }
        }

        /// <summary>
        /// If Changed fires twice during one read, both calls only set _readAgain, and exactly one
        /// more read follows when the current one ends.
        /// </summary>
        async void Reload()
        {
            if (_reading) { _readAgain = true; return; }
            _reading = true; _readAgain = false; Reads++;
            try { await ReloadNow(); }
            finally { _reading = false; }
            // The change that arrived mid-read is not lost - it is asked for now,
            // so a project added during a load appears without another refresh.
            if (_readAgain && !_detached) Reload();
        }
        /// <summary>
        /// A throw from LoadAsync itself always shows the error; a failure of the awaited task
        /// shows it only before the first good load.
        /// </summary>
        async Task ReloadNow()
        {
            Task<ProjectList> task;
            try { task = _svc.LoadAsync(); }
            catch (Exception ex) { ShowError(ex.Message); return; }

            ProjectList data;
            try { data = await task; }
            catch (Exception ex)
            {
                // Unwraps an AggregateException so the banner shows the real message.
                var inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
                if (_loadedOnce) return;   // a failed re-read leaves the last good list up
                ShowError(inner.Message);
                return;
            }
            // The view may have been removed while the read was awaited, and then nothing is
            // drawn.
            if (_detached) return;

            _loadedOnce = true;
            // A null result is treated as an empty list, which RenderRows shows as the Empty
            // state.
            _data = data ?? new ProjectList();
            Render();
        }

        /// <summary>
        /// Shows a spinner in place of the list and clears any banner.
        /// </summary>
        void ShowLoading()
        {
            State = ProjectsViewState.Loading;
            _list.Children.Clear();
            _list.Children.Add(new DocsSpinner { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) });
            SetBanner(null);
        }
        /// <summary>
        /// The banner here cannot be closed. The empty panel still offers Refresh from cloud, and
        /// its heading comes from ProjectsRules.EmptyListTitle given DateTime.MinValue for both
        /// stored times.
        /// </summary>
        void ShowError(string why)
        {
            State = ProjectsViewState.Error;
            _list.Children.Clear();
            _list.Margin = new Thickness(0, 10, 0, 12);
            SetBanner(ProjectsText.CloudUnreachable(why), closable: false);
            _list.Children.Add(BuildEmpty(ProjectsRules.EmptyListTitle(DateTime.MinValue, DateTime.MinValue, DateTime.UtcNow, TimeZoneInfo.Local)));
        }

        /// <summary>
        /// The unverified notice is considered only when no project reports an error and the list
        /// says it has been unverified long enough; with one erroring project, that notice is ""
        /// whatever the times are.
        /// </summary>
        void Render()
        {
            var d = _data;
            var erroring = d.Projects.Where(p => p.HasError).Select(p => p.Name).ToList();
            var banner = erroring.Count == 0 && d.UnverifiedLongEnough
                ? ProjectsRules.UnverifiedBannerText(d.UnverifiedSinceUtc, d.LastVerifiedUtc, d.NowUtc, d.TimeZone)
                : "";
            // Failing projects, the unverified notice and the MCP notice resolve
            // to one banner, said once.
            var systemic = ProjectsRules.SystemicBannerText(erroring, banner, d.McpNotice);
            SetBanner(systemic.Length > 0 && systemic != _bannerDismissed ? systemic : null);
            // The in-place path still filters again, because updated rows may now match the query
            // differently.
            if (TryRenderInPlace(d)) { ApplyFilter(); return; }
            RenderRows(d);
        }

        /// <summary>
        /// The pending reorder is cancelled before the rows it would move are cleared. Invites
        /// always come before projects, and TryRenderInPlace relies on that order.
        /// </summary>
        void RenderRows(ProjectList d)
        {
            _reorder.Cancel();
            _wanted = d.Projects.Select(p => p.Name ?? "").ToList();
            _list.Children.Clear();
            foreach (var i in d.Invites)
            {
                var row = new InviteRow(i);
                row.Accept += OnAccept; row.Decline += OnDecline;
                _list.Children.Add(row);
            }
            foreach (var p in d.Projects)
            {
                // The row reads the reach through this function each time it asks, getting 1 when
                // there is no status bar.
                var row = new ProjectRow(p, () => _status != null ? _status.CloudReach : 1) { HorizontalAlignment = HorizontalAlignment.Stretch };
                row.Open += c => OpenTab(ProjectPages.Overview, ((ProjectRow)c).Item.Name);
                row.ActivityClick += c => OpenTab(ProjectPages.Activity, ((ProjectRow)c).Item.Name);
                row.MoreClick += c => ShowMenu((ProjectRow)c, underMore: true);
                row.MenuKey += r => ShowMenu(r, underMore: true);
                row.RightClick += r => ShowMenu(r);
                row.AlertClick += r => StyledDialog.Warn(this, r.Item.NotConnectedTitle, r.Item.NotConnectedBody);
                _list.Children.Add(row);
            }
            // Empty only when there are neither projects nor invites; a list holding only invites
            // is Full.
            if (d.Projects.Count == 0 && d.Invites.Count == 0)
            {
                State = ProjectsViewState.Empty;
                _list.Children.Add(BuildEmpty(ProjectsRules.EmptyListTitle(
                    d.LastVerifiedUtc, d.UnverifiedSinceUtc, d.NowUtc, d.TimeZone)));
            }
            else State = ProjectsViewState.Full;
            // Applies the current query to the new rows, so a rebuild does not show rows the user
            // filtered out.
            ApplyFilter();
        }

        // Single-flight guard for Reload; a change arriving mid-read asks for one more.
        bool _reading, _readAgain;

        // true = change the list WITHOUT rebuilding it. False = rebuild it (below).
        bool TryRenderInPlace(ProjectList d)
        {
            if (State != ProjectsViewState.Full || d == null || d.Projects.Count == 0) return false;
            var rows = new List<ProjectRow>(); var invs = new List<InviteRow>();
            foreach (var child in _list.Children)
            {
                if (child is InviteRow iv) { if (rows.Count > 0) return false; invs.Add(iv); continue; }
                if (child is ProjectRow pr) { rows.Add(pr); continue; }
                return false;
            }
            if (invs.Count != d.Invites.Count) return false;
            for (int k = 0; k < invs.Count; k++) if (!SameInvite(invs[k].Item, d.Invites[k])) return false;
            var newOrder = d.Projects.Select(p => p.Name ?? "").ToList();
            if (!ProjectReorder.SameSet(rows.Select(r => r.Item.Name ?? "").ToList(), newOrder)) return false;
            // Names are compared ignoring case; if two projects differ only by case, the later one
            // wins.
            var byName = new Dictionary<string, ProjectItem>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in d.Projects) byName[p.Name ?? ""] = p;
            // Rows updated before a refusal are replaced by the rebuild that follows anyway.
            foreach (var r in rows) if (!r.Update(byName[r.Item.Name ?? ""])) return false;
            // Only now may anything else see _wanted: it is the desired order the
            // live reorder and its fallback act on.
            _wanted = newOrder;
            // Request returning false means more than the order changed, so the caller rebuilds.
            if (_reorder.Request()) return true;
            try { FO.Log("PROJECTS_REORDER not an order-only change -> Rebuild"); } catch { }
            return false;
        }

        /// <summary>
        /// A null on either side counts as different, which sends TryRenderInPlace to a rebuild.
        /// </summary>
        static bool SameInvite(InviteItem a, InviteItem b) =>
            a != null && b != null && a.InviteId == b.InviteId && a.SiteName == b.SiteName
            && a.Inviter == b.Inviter && a.ExpiresUtc == b.ExpiresUtc;

        internal ProjectListReorder Reorder => _reorder;

        /// <summary>
        /// Passes ProjectReorder.MustWait three facts: the pointer is over the list, a row menu is
        /// open, and a press is held inside the list.
        /// </summary>
        bool ReorderMustWait() => ProjectReorder.MustWait(
            _list.IsPointerOver,
            OpenMenu != null,
            _pressed && _list.IsPointerOver);

        /// <summary>
        /// Combines the app-wide motion freeze, the system's UI-effects and client-area animation
        /// settings, whether the window is minimized, and whether this view is attached, has a
        /// TopLevel and is effectively visible.
        /// </summary>
        bool ReorderAnimationsOn()
        {
            var t = TopLevel.GetTopLevel(this);
            bool minimized = t is Window w && w.WindowState == WindowState.Minimized;
            return ProjectReorder.AnimateNow(
                Controls.Motion.Frozen, SystemMotion.UiEffects(),
                SystemMotion.ClientAreaAnimation(), minimized, !_detached && t != null && IsEffectivelyVisible);
        }

        /// <summary>
        /// The visible part of the scroll viewport in _list's coordinates: if the list's top is 200
        /// px below the viewport's top, the rectangle starts at y = -200. When the point cannot be
        /// translated, the whole list is used, and Math.Max keeps the size at least 1×1.
        /// </summary>
        Rect ListViewport()
        {
            var origin = _list.TranslatePoint(new Point(0, 0), _scroll);
            if (!origin.HasValue) return new Rect(_list.Bounds.Size);
            var vp = _scroll.Viewport;
            return new Rect(-origin.Value.X, -origin.Value.Y,
                            Math.Max(1, vp.Width), Math.Max(1, vp.Height));
        }

        /// <summary>
        /// An empty text hides the slot and gives back the list's 24 px top margin. Closing a
        /// closable banner stores its exact text in _bannerDismissed, so Render keeps it hidden
        /// until the message changes.
        /// </summary>
        void SetBanner(string text, bool closable = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                _bannerSlot.Child = null;
                _bannerSlot.IsVisible = false;
                _list.Margin = new Thickness(0, 24, 0, 12);
                return;
            }
            var shown = text;
            _bannerSlot.Child = ProjectsLook.Alert(text,
                closable ? () => { _bannerDismissed = shown; SetBanner(null); } : null);
            _bannerSlot.IsVisible = true;
            _list.Margin = new Thickness(0, 10, 0, 12);
        }

        // What the empty list says, with a way to refresh it from the cloud.
        Control BuildEmpty(string title)
        {
            var s = new StackPanel { MaxWidth = 600, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 16) };
            EmptyTitle = new TextBlock { Text = title }; EmptyTitle.Classes.Add("h4"); EmptyTitle.TextWrapping = TextWrapping.Wrap;
            s.Children.Add(EmptyTitle);
            s.Children.Add(new TextBlock
            {
                Text = "Add a project with New project in the sidebar: GalsaTra then coordinates the agents working on it and records what they do in its Activity.",
                FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
            s.Children.Add(new TextBlock
            {
                Text = "Missing a project you created on another PC? Refresh the list from the cloud.",
                FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });

            var btn = new Button { Content = "Refresh from cloud", Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            btn.Classes.Add("primary");
            btn.Click += (_, _) => RefreshFromCloud(btn);
            RefreshButton = btn;
            s.Children.Add(btn);
            return s;
        }

        /// <summary>
        /// The button stays disabled until the call returns, and a throw becomes a Failed outcome.
        /// On success, if there are no cloud projects, no invites and some local projects, no
        /// dialog is shown.
        /// </summary>
        async void RefreshFromCloud(Button b)
        {
            b.IsEnabled = false; b.Content = "Refreshing...";
            RefreshOutcome o;
            try { o = await _svc.RefreshFromCloudAsync(); }
            catch (Exception ex) { o = new RefreshOutcome { Result = RefreshOutcome.Kind.Failed, Why = ex.Message }; }
            b.IsEnabled = true; b.Content = "Refresh from cloud";

            switch (o.Result)
            {
                case RefreshOutcome.Kind.NotSignedIn:
                    await StyledDialog.Warn(this, "Cannot refresh", "You must be signed in to refresh from cloud.");
                    break;
                case RefreshOutcome.Kind.Failed:
                    await StyledDialog.Warn(this, "Error", ProjectsText.RefreshFailed(o.Why));
                    break;
                case RefreshOutcome.Kind.Unreachable:
                    await StyledDialog.Warn(this, "Cloud unreachable", ProjectsText.CloudUnreachable(o.Why));
                    break;
                default:
                    if (o.CloudActiveCount > 0)
                        await StyledDialog.Info(this, "Refreshed", ProjectsText.LoadedFromCloud(o.CloudActiveCount, o.InviteCount));
                    else if (o.InviteCount > 0)
                        await StyledDialog.Info(this, "Refreshed", ProjectsText.OnlyInvites(o.InviteCount));
                    else if (o.LocalCount == 0)
                        await StyledDialog.Info(this, "No projects found",
                            "Your account has no active projects on the cloud. Create a new project from the top-right button.");
                    break;
            }
        }

        /// <summary>
        /// waiting is true once any answer for this exact query is stored, even one that is not Ok;
        /// timedOut needs no stored answer and a match with _timedOutQ. For example, while "api" is
        /// still pending, searching is true, so the note says Searching… and "no project matches"
        /// stays hidden even if no row matches locally.
        /// </summary>
        void ApplyFilter()
        {
            var q = (_search.Text ?? "").Trim();
            // The result counts only once the cloud has answered THIS query.
            var srv = _server != null && _server.Ok && string.Equals(_server.Query, q, StringComparison.Ordinal) ? _server : null;
            var waiting = _server != null && string.Equals(_server.Query, q, StringComparison.Ordinal);
            var timedOut = !waiting && _timedOutQ.Length > 0 && string.Equals(_timedOutQ, q, StringComparison.Ordinal);
            var searching = ProjectSearchResult.Worth(q) && _svcSearches && !waiting && !timedOut;
            int shown = 0, total = 0;
            var why = new List<string>();
            // Every project's own row, so a search that looks INSIDE each of
            // them - planning, conversations, activity - shows the project that
            // actually said the word, and says which of its parts.
            foreach (var row in _list.Children.OfType<ProjectRow>())
            {
                total++;
                bool mine = ProjectsRules.ProjectMatches(q,
                    string.IsNullOrEmpty(row.Item.SearchText) ? row.Item.Name : row.Item.SearchText);
                bool theirs = srv != null && srv.Has(row.Item.Name);
                bool match = mine || theirs;
                row.IsVisible = match;
                if (match) shown++;
                // At most five explanation lines, though every matching row is still shown.
                if (theirs && why.Count < 5) why.Add(ProjectsText.FoundIn(row.Item.Name, srv.Why(row.Item.Name)));
            }
            bool none = q.Length > 0 && total > 0 && shown == 0 && !searching && !timedOut;
            _noMatch.Text = ProjectsText.NoMatch(q);
            _noMatch.IsVisible = none;
            _clear.IsVisible = none;

            // "Searching…" wins while one is running.
            string note = timedOut ? "The search is not answering (no reply after 15 seconds). Check your connection and try again."
                : searching ? "Searching planning, chats and activity…"
                : string.Join("\n", why);
            // Passing no result while searching or timed out means any codes in the note get no
            // link targets.
            SetNote(note, timedOut || searching ? null : srv);
            // Hidden for an empty query, whatever text the note holds.
            _searchNote.IsVisible = q.Length > 0 && note.Length > 0;
            _searchNote.Foreground = new SolidColorBrush(timedOut ? Tokens.Danger : Tokens.Muted);
            // A dead search must not read as "no project matches"; Retry is the
            // one thing that can actually change that answer now.
            _retry.IsVisible = timedOut && q.Length > 0;
        }
        /// <summary>
        /// The signature joins the text, a record-separator character and the identity hash of the
        /// result object. The same text from a new result object still rebuilds the links, because
        /// the links are looked up in that result.
        /// </summary>
        void SetNote(string note, ProjectSearchResult srv)
        {
            note = note ?? "";
            string sig = note + "\u001E" + (srv != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(srv).ToString() : "");
            if (sig == _noteSig) return;
            _noteSig = sig; _noteText = note;
            _searchNote.Inlines?.Clear();
            _searchNote.Text = note;
            // Old inlines are cleared and plain text is set first; then the links are built over
            // the note, clicks go to OpenCode, and each code is resolved through ChatHit.
            _noteLinks = new GalsaTra.App.Areas.Syndication.CodeLinks(_searchNote, note, OpenCode);
            _noteLinks.Apply(code => ChatHit(srv, code));
        }
        // Only a chat this search actually returned, for a site that can be opened.
        // A null result, an empty Id, or an empty Code is plain text; never invent a route.
        static GalsaTra.App.Areas.Syndication.CodeTarget ChatHit(ProjectSearchResult srv, string code)
        {
            if (srv == null || string.IsNullOrEmpty(code)) return null;
            foreach (var kv in srv.Hits)
                foreach (var h in kv.Value)
                    if (h.Section == "chats" && h.Code == code && h.Id.Length > 0
                        && GalsaTra.App.Areas.Syndication.ConversationsDestinations.CanOpen(kv.Key))
                        return new GalsaTra.App.Areas.Syndication.CodeTarget { Site = kv.Key, Id = h.Id, Code = h.Code, Title = h.Title };
            return null;
        }
        // Off the layout pass
        void OpenCode(GalsaTra.App.Areas.Syndication.CodeTarget t)
        {
            if (t == null || t.Id.Length == 0) return;
            CodesOpened++; LastCodeOpened = t;
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { GalsaTra.App.Areas.Syndication.ConversationsDestinations.Open(_hub, t.Site, "", t.Id); } catch { }
            });
        }
        internal GalsaTra.App.Areas.Syndication.CodeLinks NoteLinks => _searchNote.IsVisible ? _noteLinks : null;
        internal int CodesOpened { get; private set; }
        internal GalsaTra.App.Areas.Syndication.CodeTarget LastCodeOpened { get; private set; }
        internal Button RetryLink => _retry.IsVisible ? _retry : null;
        // The note's text WHEN it is showing, else none - so a test asks what a
        // teammate would read, and a hidden stale note cannot answer for it.
        public string SearchNoteText => _searchNote.IsVisible ? _noteText : null;

        // The wait before sending one search per query: see _searchTimer.
        internal bool SearchTimerRunning => _searchTimer.IsEnabled;
        // The search the last SearchTick started, so a test can wait for it to
        // RESOLVE instead of for a fixed sleep.
        internal Task LastSearch { get; private set; }

        /// <summary>
        /// Also runs on Enter and from Retry, which is why it stops the debounce timer itself. A
        /// query not worth searching clears the stored answer and sends nothing, and a query whose
        /// answer is already stored sends nothing again.
        /// </summary>
        internal void SearchTick()
        {
            _searchTimer.Stop();
            var q = (_search.Text ?? "").Trim();
            if (!ProjectSearchResult.Worth(q)) { _server = null; ApplyFilter(); return; }
            if (_server != null && _server.Query == q) return;     // already asked
            var my = ++_searchSeq;
            bool markCleared = _timedOutQ.Length > 0;
            _timedOutQ = "";
            Task<ProjectSearchResult> task;
            // A null task or a synchronous throw becomes a completed null answer, which
            // AcceptSearch treats as a failed search.
            try { task = _svc.SearchAsync(q) ?? Task.FromResult<ProjectSearchResult>(null); }
            catch { task = Task.FromResult<ProjectSearchResult>(null); }
            // Started only while it is not already done: a provider that answers
            // synchronously must not be left racing its own deadline.
            _searchTimeout.Stop();
            if (!task.IsCompleted) _searchTimeout.Start();
            // Faulted or cancelled tasks become a null answer. LastSearch completes once the
            // answer is posted, not once AcceptSearch has run.
            LastSearch = task.ContinueWith(x =>
            {
                Dispatcher.UIThread.Post(() => AcceptSearch(my, q,
                    x.Status == TaskStatus.RanToCompletion ? x.Result : null));
            }, TaskScheduler.Default);
            // A query that had timed out shows "Searching…" again at once.
            if (markCleared) ApplyFilter();
        }

        // Inspected, not waited on, so a test need not spend the real interval.
        internal bool SearchTimeoutRunning => _searchTimeout.IsEnabled;
        internal TimeSpan SearchTimeoutInterval => _searchTimeout.Interval;
        // How many times the search was given up on.
        internal int SearchTimeouts { get; private set; }
        /// <summary>
        /// Does nothing if the view is detached, the box no longer holds a query worth searching,
        /// or an answer for the current query is already stored. Otherwise it marks the query now
        /// in the box as timed out.
        /// </summary>
        internal void SearchTimeoutTick()
        {
            _searchTimeout.Stop();
            var q = (_search.Text ?? "").Trim();
            if (_detached || !ProjectSearchResult.Worth(q) || (_server != null && _server.Query == q)) return;
            SearchTimeouts++;
            _timedOutQ = q;
            ApplyFilter();
        }
        // The query box has not moved on, only the clock did - so ask the same
        // thing again.
        void RetrySearch()
        {
            _timedOutQ = "";
            _server = null;
            ApplyFilter();          // back to "Searching…" at once, not on the next tick
            SearchTick();
        }

        // One search's answer, accepted only while it is still the latest one asked.
        internal void AcceptSearch(int my, string q, ProjectSearchResult r)
        {
            if (_detached || my != _searchSeq) return;
            _searchTimeout.Stop();
            _timedOutQ = "";            // an ANSWER is the thing the timeout stands for
            if (r == null) { _svcSearches = false; _server = null; }
            else { _svcSearches = true; r.Query = q; _server = r; }
            ApplyFilter();
        }
        /// <summary>
        /// Does nothing when no navigator is available.
        /// </summary>
        void OpenTab(ProjectTab tab, string project)
        {
            if (_nav != null) ProjectPages.Open(_nav, tab, project);
        }

        // The one place a row's menu is built, whichever way it is opened.
        internal ContextMenu BuildMenu(ProjectRow r)
        {
            var item = r.Item;
            var menu = new ContextMenu { PlacementTarget = r, Placement = PlacementMode.Pointer };
            var items = ProjectsRules.RowMenu(item.IsCollaborator, item.Exit);
            // Export sits above the divider.
            if (_svc.CanExportCodeMap) { int sep = items.IndexOf("-"); if (sep < 0) items.Add("Export code map (CODEMAP.md)…"); else items.Insert(sep, "Export code map (CODEMAP.md)…"); }
            foreach (var label in items)
            {
                if (label == "-") { menu.Items.Add(new Separator()); continue; }
                var l = label;
                var mi = new MenuItem { Header = label };
                mi.Click += (_, _) => { menu.Close(); OnMenu(l, r); };
                menu.Items.Add(mi);
            }
            return menu;
        }

        // Returns the menu so a test exercises the same opener the user gets.
        internal ContextMenu ShowMenu(ProjectRow r, bool underMore = false)
        {
            var menu = BuildMenu(r);
            if (underMore)
            {
                SiteRowCard.RightZone(new Rect(r.Bounds.Size), out _, out var more, out _);
                menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
                menu.PlacementRect = more;
            }
            _openMenu = menu; r.MenuOpen = true;
            menu.Closed += (_, _) => { r.MenuOpen = false; if (_openMenu != menu) return;
                _openMenu = null; if (_reloadAfterMenu) { _reloadAfterMenu = false; Reload(); }
            };
            menu.Open(r); return menu;
        }
        /// <summary>
        /// Only a menu that is still open counts.
        /// </summary>
        internal ContextMenu OpenMenu => _openMenu is { IsOpen: true } m ? m : null;

        /// <summary>
        /// A label not listed here is ignored.
        /// </summary>
        internal void OnMenu(string label, ProjectRow r)
        {
            var name = r.Item.Name;
            if (label == "Activity") OpenTab(ProjectPages.Activity, name);
            else if (label == "Connections") OpenTab(ProjectPages.Connections, name);
            else if (label == "Project settings") OpenTab(ProjectPages.Settings, name);
            else if (label == "Remove project…") Remove(r);
            else if (label == "Leave project…") Leave(r);
            else if (label == "Export code map (CODEMAP.md)…") ExportCodeMap(r);
        }

        // The export handler is async: a test awaits this rather than sleeping for an
        // unknown number of dispatcher frames.
        internal Task LastCodeMapExport { get; private set; }

        // The platform's save dialog with a Markdown (*.md) type; null when there is none.
        static async Task<string> PickCodeMapPathWithSystemDialog(Avalonia.Visual owner, string site)
        {
            var t = TopLevel.GetTopLevel(owner);
            var sp = t == null ? null : t.StorageProvider;
            if (sp == null || !sp.CanSave) return null;
            var f = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = ProjectsText.ExportCodeMapDialogTitle(site),
                SuggestedFileName = "CODEMAP.md",
                DefaultExtension = "md",
                ShowOverwritePrompt = true,
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("Markdown (*.md)") { Patterns = new[] { "*.md" } },
                    new FilePickerFileType("All files (*.*)") { Patterns = new[] { "*.*" } },
                },
            });
            return f == null ? null : f.TryGetLocalPath();
        }

        /// <summary>
        /// The task is kept so a test can await it.
        /// </summary>
        void ExportCodeMap(ProjectRow r) => LastCodeMapExport = ExportCodeMapAsync(r.Item.Name);
        /// <summary>
        /// Without a TopLevel, the view itself owns the dialogs. A throw from the service becomes a
        /// warning that names only the exception type, and a null outcome shows nothing.
        /// </summary>
        async Task ExportCodeMapAsync(string site)
        {
            var owner = TopLevel.GetTopLevel(this) ?? (Visual)this;
            string path;
            try { path = await PickCodeMapPath(owner, site); }
            catch { path = null; }
            if (string.IsNullOrEmpty(path)) return;                 // the user cancelled: not an error

            CodeMapExportOutcome o;
            try { o = await _svc.ExportCodeMapAsync(site, path); }
            catch (Exception ex)
            {
                o = new CodeMapExportOutcome { Title = "Code map not exported",
                    Body = "Unexpected error (" + ex.GetType().Name + "). Nothing was saved." };
            }
            if (o == null) return;
            if (o.Ok) await StyledDialog.Info(owner, o.Title, o.Body);
            else await StyledDialog.Warn(owner, o.Title, o.Body);
        }

        /// <summary>
        /// The collaborator flag is passed on so ProjectExitFlow can handle a shared project.
        /// </summary>
        async void Remove(ProjectRow r)
        {
            await ProjectExitFlow.RemoveAsync(this, _svc, _status, _nav, r.Item.Name, r.Item.IsCollaborator);
        }

        async void Leave(ProjectRow r)
        {
            await ProjectExitFlow.LeaveAsync(this, _svc, _status, _nav, r.Item.Name);
        }

        /// <summary>
        /// Progress writes are posted and check done when they run, so a write that lands after the
        /// call returned is dropped. On failure the row goes back to idle and a warning shows, with
        /// a default title when none is given.
        /// </summary>
        async void OnAccept(InviteRow r)
        {
            var site = r.Item.SiteName;
            var owner = TopLevel.GetTopLevel(this) ?? (Visual)this;
            OperationResult r2 = null;
            bool done = false;
            // Progress goes to the status bar until the call has returned; a late
            // write after that is dropped.
            Action<string> progress = t => Dispatcher.UIThread.Post(() =>
            {
                if (!done && _status != null) _status.Text = t;
            });
            try { r2 = await _svc.AcceptInviteAsync(r.Item.InviteId, site, progress); }
            catch (Exception ex) { r2 = new OperationResult { Message = ex.Message }; }
            done = true;

            if (r2 == null || !r2.Ok)
            {
                r.SetIdle();
                var title2 = r2 != null && !string.IsNullOrEmpty(r2.Title) ? r2.Title : "Invitation not accepted";
                await StyledDialog.Warn(owner, title2, r2 != null ? r2.Message : "");
                return;
            }
            // Partial failures go to the status bar instead of opening the project.
            if (r2.Failures.Count > 0)
            {
                if (_status != null) _status.Text = string.Join(" ", r2.Failures);
            }
            // The project page opens only when the user is still looking at Projects.
            else if (_nav != null && _nav.CurrentArea == "Projects")
            {
                // Opens only when no page title is set or the Projects list itself is showing, so
                // a page the user opened meanwhile is not replaced.
                if (_nav.CurrentTitle == null || _nav.CurrentTitle == "Projects")
                {
                    OpenTab(ProjectPages.Overview, site);
                    if (_status != null) _status.Text = ProjectsText.InviteOpened(site);
                }
            }
            // Awaits the whole chain of follow-up questions.
            if (r2.FollowUp != null) await FollowUp(owner, r2.FollowUp);
        }

        // Kept so a test can await the follow-up questions.
        internal Task LastFollowUp { get; private set; }
        Task FollowUp(Visual owner, Task<CreateOutcome> first) =>
            LastFollowUp = FollowUpAsync(owner, first);
        /// <summary>
        /// Each round awaits one outcome, shows its warning, runs AfterMessage, then asks its
        /// question. Confirming sets the next step and loops again; declining, or a confirmed
        /// question with no Next, ends the loop. A throw is logged by type name only, a null
        /// outcome ends the chain, and exceptions from callbacks are swallowed.
        /// </summary>
        async Task FollowUpAsync(Visual owner, Task<CreateOutcome> first)
        {
            Func<Task<CreateOutcome>> step = () => first;
            while (step != null)
            {
                var current = step;
                step = null;
                CreateOutcome o;
                try { o = await current(); }
                catch (Exception ex)
                {
                    try { FO.Log("INVITE_FOLLOWUP_EX " + ex.GetType().Name); } catch { }
                    break;
                }
                if (o == null) return;

                // A folder problem is a WARNING, not the outcome.
                if (!string.IsNullOrEmpty(o.ErrorText))
                    await StyledDialog.Warn(owner, string.IsNullOrEmpty(o.ErrorTitle) ? "Warning" : o.ErrorTitle, o.ErrorText);

                if (o.AfterMessage != null)
                    try { o.AfterMessage(); } catch { }

                var q = o.Ask;
                if (q != null)
                {
                    if (await StyledDialog.Confirm(owner, q.Title, q.Text, q.Ok, q.Cancel, q.Danger))
                        step = q.Next;
                    else
                    {
                        // Declining must be said.
                        if (q.Declined != null)
                            try { q.Declined(); } catch { }
                        if (!string.IsNullOrEmpty(q.CancelStatus) && _status != null)
                            _status.Text = q.CancelStatus;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing is changed until the user confirms, and cancelling returns the row to idle. On
        /// success this method does nothing more; on failure the row returns to idle and a warning
        /// shows.
        /// </summary>
        async void OnDecline(InviteRow r)
        {
            bool ok = await StyledDialog.Confirm(this,
                "Decline invitation", "Do you want to permanently decline this invitation?",
                "Decline", "Cancel", false);
            if (!ok) { r.SetIdle(); return; }
            OperationResult r2 = null;
            try { r2 = await _svc.DeclineInviteAsync(r.Item.InviteId); }
            catch (Exception ex) { r2 = new OperationResult { Message = ex.Message }; }
            if (r2 == null || !r2.Ok)
            {
                r.SetIdle();
                await StyledDialog.Warn(this, "Invitation not declined", r2 != null ? r2.Message : "");
            }
        }
    }
}
