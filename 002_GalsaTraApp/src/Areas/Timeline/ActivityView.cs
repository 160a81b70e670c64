/*
 * Builds and drives the activity page, rebuilding the toolbar, the filter chips, the note, the
 * state line, the rows and the Older link each time the model raises Changed. Each section is
 * replaced only when its signature string differs from the last one. Search keystrokes go to the
 * model at once and restart two timers: one applies the filter locally after 150 ms and the other
 * queries the server after 250 ms. While the page is attached and its window is visible, a
 * 30-second timer and live signals for this site ask the model for newer entries. A scroll anchor
 * taken before a live rebuild puts the same row back at the same distance afterwards. Model,
 * live-signal and window subscriptions are made on attach and dropped on detach, and detach also
 * stops every timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Areas.Dispatch;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    // The activity page: the toolbar (search, agents, filters, and the view tabs at the
    // right), the active filter chips, then the note, the state line, the rows and the
    // Older link, with the detail drawer over the list. The toolbar is a Canvas whose
    // children are placed at fixed heights; only the rows go through ActivityRowsPanel.
    internal sealed class ActivityView : DockPanel
    {
        /// <summary>
        /// Widths are in device-independent units. The search box is sized between SearchMinW and
        /// SearchMaxW, and the agents dropdown is capped at ChipMaxW. On the three-line layout the
        /// search keeps at least MinReadableSearch even if the column is narrower. TopGap is the
        /// content's top margin.
        /// </summary>
        public const double TopGap = 36, SearchMaxW = 400, SearchMinW = 280, ChipMaxW = 220, Gap = 10, RowGap = 10, MinReadableSearch = 200;

        /// <summary>
        /// The model every Render reads from. Its Changed, LiveChanging and SearchCleared events
        /// are the only way model state reaches this view.
        /// </summary>
        private readonly ActivityModel _m;
        /// <summary>
        /// May be null; every use checks it, and without it codes, threads, code targets and the
        /// side panels stay off.
        /// </summary>
        private readonly IServiceHub _hub;
        private readonly Canvas _bar = new Canvas();
        /// <summary>
        /// Each of these hosts holds one section, and Render swaps its child only when that
        /// section's signature changes.
        /// </summary>
        private readonly Decorator _activeHost = new Decorator();
        private readonly Decorator _noteHost = new Decorator();
        private readonly Decorator _stateHost = new Decorator();
        private readonly Decorator _listHost = new Decorator();
        private readonly Decorator _olderHost = new Decorator();
        // The list is a panel that realizes only the rows that are asked of it.
        private readonly ActivityRowsPanel _rowsPanel = new ActivityRowsPanel();
        /// <summary>
        /// Holds the scroller and the drawer in one Panel, so the drawer lies over the list.
        /// </summary>
        private readonly Panel _stage;
        private readonly ScrollViewer _scroll;
        private readonly StackPanel _content;
        private readonly ActSearchBox _search;
        private readonly ActDropdown _agents, _filters;
        private readonly ActTabs _views;
        private readonly ActivityDrawer _drawer;
        /// <summary>
        /// Set by LayToolbar to 1, 2 or 3 lines.
        /// </summary>
        internal int ToolbarRows { get; private set; } = 1;
        private readonly DispatcherTimer _debounce, _qTimer, _refresh;
        private ActLink _older;
        private ActNote _note;
        private Control _state;
        private WrapPanel _active;
        /// <summary>
        /// The column's left edge and width come from ActUi.WideColumn; _pageW is the last stage
        /// width handled, so repeated sizes are ignored.
        /// </summary>
        private double _colX = 30, _colW = 600, _pageW;
        /// <summary>
        /// The section signatures start null, so the first Render builds every section. An empty
        /// _drawerId means no drawer content is held.
        /// </summary>
        private string _activeSig, _noteSig, _stateSig, _olderSig, _drawerSig = "", _drawerId = "";
        private bool _attached;
        private Window _win;
        /// <summary>
        /// _rowNow, _rowZone, _rowDay and _rowLinked are captured once per BuildList, so every row
        /// made or keyed in that build uses the same clock, zone, local day and link flag.
        /// </summary>
        private DateTime _rowNow;
        private TimeZoneInfo _rowZone;
        private string _rowDay = "";
        private bool _rowLinked;
        internal string LastCopied { get; private set; } = "";

        private readonly CodeLinkResolver _codes;
        private bool _hooked;
        // the row at the content's top, held so a live rebuild keeps it where it was
        private string _anchorId;
        /// <summary>
        /// The anchored row's top relative to the viewport's top at the moment it was measured;
        /// negative when the row starts above the viewport.
        /// </summary>
        private double _anchorTop;
        /// <summary>
        /// Set only by a successful RememberAnchor and consumed by the next RestoreAnchor.
        /// </summary>
        private bool _anchorPending;
        /// <summary>
        /// Keeps RevealPending from queuing more than one wait for layout.
        /// </summary>
        private bool _revealWaiting;
        /// <summary>
        /// Lets scroll-driven loading of older pages be switched off; the Older link still works.
        /// </summary>
        internal bool AutoOlderOn = true;

        public ActivityView(ActivityModel model, IServiceHub hub, Control header)
        {
            _m = model; _hub = hub;
            // Code links exist only when the hub offers IConversationCodes. With _codes null,
            // LookupCode returns null and NeedCodes does nothing.
            var conv = hub != null ? hub.TryGet<IConversationCodes>() : null;
            if (conv != null) _codes = new CodeLinkResolver(conv);
            Background = ActUi.B(Tokens.AppBg);
            Styles.Add(BareTextBoxStyle());

            // The header must be added before _stage: a DockPanel fills its last child with the
            // remaining space, and that has to be the stage.
            if (header != null)
            {
                DockPanel.SetDock(header, Dock.Top);
                Children.Add(header);
            }

            _stage = new Panel();

            _content = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Left };
            // Horizontal scrolling is off, so the content's width is the column width Render sets
            // on _content.
            _scroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _content };
            _stage.Children.Add(_scroll);

            _drawer = new ActivityDrawer();
            _drawer.Closed += OnDrawerClosedByUser;
            // The drawer is added after the scroller in the same Panel, so it is drawn on top of
            // the list.
            _stage.Children.Add(_drawer);

            Children.Add(_stage);

            AutomationProperties.SetName(this, "Activity");
            _search = new ActSearchBox("Search activity"); AutomationProperties.SetName(_search, "Search activity");
            _agents = new ActDropdown("All agents") { MaxWidth = ChipMaxW };
            AutomationProperties.SetName(_agents, "Agent filter");
            _agents.MenuFactory = BuildAgentsMenu;
            _filters = new ActDropdown("Filters");
            AutomationProperties.SetName(_filters, "Filters");
            _filters.MenuFactory = BuildFiltersMenu;
            _views = new ActTabs();
            AutomationProperties.SetName(_views, "Activity view");
            var tabs = new List<ActTabs.Item>();
            // ViewKeys and ViewLabels are parallel arrays read at the same index.
            for (var i = 0; i < ActivityText.ViewKeys.Length; i++)
                tabs.Add(new ActTabs.Item { Key = ActivityText.ViewKeys[i], Label = ActivityText.ViewLabels[i] });
            _views.SetItems(tabs, _m.ViewKey);
            // The view switch is posted, so the model changes after the tab's own event handling
            // has finished.
            _views.Changed += k => Dispatcher.UIThread.Post(() => _m.SetView(k));

            _bar.Children.Add(_search);
            _bar.Children.Add(_agents);
            _bar.Children.Add(_filters);
            _bar.Children.Add(_views);
            AutomationProperties.SetName(_bar, "Activity toolbar");

            var body = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 24, 0, 0) };
            body.Children.Add(_noteHost);
            body.Children.Add(_stateHost);
            body.Children.Add(_listHost);
            body.Children.Add(_olderHost);

            _content.Children.Add(_bar);
            _content.Children.Add(_activeHost);
            _content.Children.Add(body);

            AutomationProperties.SetName(_rowsPanel, "Activity");
            _rowsPanel.KeyOf = RowKey;
            _rowsPanel.Create = CreateRow;
            // Focus goes to the row itself when onBox is false or the row's box cannot take focus.
            // The cue flag picks directional rather than pointer navigation.
            _rowsPanel.Refocus = (row, cue, onBox) =>
                FocusQuiet(!onBox || !row.Box.Focusable ? row : row.Box,
                    cue ? NavigationMethod.Directional : NavigationMethod.Pointer);
            _rowsPanel.KeyboardReveal = EnsureIndexVisible;

            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _debounce.Tick += (s, e) => DebounceTick();
            _qTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _qTimer.Tick += (s, e) => QueryTick();
            // Every keystroke restarts both timers. For three letters typed 100 ms apart, Apply
            // runs 150 ms after the last letter and QueryServer runs 250 ms after it.
            _search.QueryChanged += q => { _m.TypeSearch(q); _debounce.Stop(); _debounce.Start(); _qTimer.Stop(); _qTimer.Start(); };

            _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _refresh.Tick += (s, e) => RefreshTick();

            // Subscribing here lets the first Render reflect the model. OnAttached subscribes
            // again only after a detach has unsubscribed.
            Hook();

            // placed and measured at the stage's width, never the window's
            _stage.SizeChanged += (s, e) => OnStageSize(e.NewSize.Width);
            // Only downward scrolling (a positive Y delta) can trigger an automatic older-page
            // load.
            _scroll.ScrollChanged += (s, e) => { if (e.OffsetDelta.Y > 0) AutoOlder(); };

            AttachedToVisualTree += (s, e) => OnAttached();
            DetachedFromVisualTree += (s, e) => OnDetached();
            // Tunnel routing gives this view the Escape before its children see it. The key is
            // consumed only when the drawer is open and its HandleEscape reports it handled.
            AddHandler(KeyDownEvent, (s, e) =>
            {
                if (e.Key == Key.Escape && _drawer.IsOpen && _drawer.HandleEscape())
                    e.Handled = true;
            }, RoutingStrategies.Tunnel, handledEventsToo: false);
            // Registers the rows panel as an opener with LightDismiss, and
            // ActivityDrawer.OpensFromRow judges each pressed element.
            LightDismiss.SetOpener(_rowsPanel, (pressed, p) =>
                ActivityDrawer.OpensFromRow(pressed));
            // Seeds the search box from the model's text before the first Render.
            _search.SetQuiet(_m.SearchText);
            Render();
        }

        /// <summary>
        /// Matches the Border named PART_BorderElement inside the template of any TextBox with the
        /// class actbare, and clears its background and border thickness.
        /// </summary>
        private static Style BareTextBoxStyle()
        {
            var s = new Style(x =>
                x.OfType<TextBox>().Class("actbare").Template().OfType<Border>().Name("PART_BorderElement"));
            s.Setters.Add(new Setter(Border.BackgroundProperty, Brushes.Transparent));
            s.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
            return s;
        }

        // test access
        internal ActivityModel Model => _m;
        internal ActSearchBox SearchBox => _search;
        internal ActDropdown AgentsDropdown => _agents;
        internal ActDropdown FiltersDropdown => _filters;
        internal ActTabs ViewTabs => _views;
        internal ActivityDrawer Drawer => _drawer;
        internal ActivityArticle Article => _drawer.IsOpen ? _drawer.Content as ActivityArticle : null;
        internal List<ActivityRowView> Rows => _rowsPanel.Realized;
        internal int ShownCount => _rowsPanel.Count;
        internal int RowsCreated => _rowsPanel.Created;
        internal ActivityRowsPanel RowsPanel => _rowsPanel;
        /// <summary>
        /// Returns null for an unknown id; otherwise realizes the row and scrolls it into view
        /// before returning it.
        /// </summary>
        internal ActivityRowView RowOf(string id)
        {
            var i = _rowsPanel.IndexOf(id);
            if (i < 0) return null;
            var r = _rowsPanel.Realize(i);
            EnsureIndexVisible(i);
            return r;
        }
        internal ActLink OlderLink => _older;
        internal ActNote LastNote => _note;
        internal WrapPanel ActiveFilters => _active;
        internal Control StateControl => _state;
        internal ScrollViewer Scroll => _scroll;
        internal ContextMenu LastMenu { get; private set; }
        internal int Copies { get; private set; }
        internal int Renders { get; private set; }
        internal int ListBuilds { get; private set; }
        internal int RefreshTicks { get; private set; }
        internal bool RefreshRunning => _refresh.IsEnabled;
        /// <summary>
        /// True only while both search timers are still pending.
        /// </summary>
        internal bool SearchTimersRunning => _debounce.IsEnabled && _qTimer.IsEnabled;
        /// <summary>
        /// Each tick stops its own timer, so a pause in typing runs Apply once and QueryServer
        /// once.
        /// </summary>
        internal void DebounceTick() { _debounce.Stop(); _m.Apply(); }
        internal void QueryTick() { _qTimer.Stop(); _m.QueryServer(); }
        internal int LiveSignalsSeen { get; private set; }
        internal int ThreadsOpened { get; private set; }
        internal CodeLinkResolver Codes => _codes;
        internal int CodesOpened { get; private set; }
        internal CodeTarget LastCodeOpened { get; private set; }
        internal int AutoOlders { get; private set; }

        // scrolled to within two viewports of the end: load the next older page
        private void AutoOlder()
        {
            if (!AutoOlderOn || !_attached || !_m.ShowOlder || _m.Loading || _m.OlderBusy) return;
            // Loads once the viewport's top is within two viewport heights of the extent's end.
            // With an offset of 1000 and a viewport of 400, an extent of 1900 gives 1800 < 1900,
            // so nothing loads; an extent of 1800 loads.
            if (_scroll.Offset.Y + 2 * _scroll.Viewport.Height < _scroll.Extent.Height) return;
            AutoOlders++;
            _m.LoadOlder();
        }

        // only a real change re-measures the column
        private void OnStageSize(double w)
        {
            // Changes under half a unit are treated as no change.
            if (Math.Abs(w - _pageW) < 0.5) return;
            _pageW = w;
            // The drawer is placed for every real width change, even when the column itself does
            // not move.
            _drawer.Place(w);
            var oldX = _colX; var oldW = _colW;
            ActUi.WideColumn(w, out _colX, out _colW);
            // Re-renders only if the column's left edge or width moved by more than half a unit.
            if (Math.Abs(oldX - _colX) > 0.5 || Math.Abs(oldW - _colW) > 0.5) Render();
            // Clearing the signature forces the drawer to rebuild even when its content width
            // rounds to the same value.
            if (_drawer.IsOpen) { _drawerSig = ""; SyncDrawer(); }
        }

        /// <summary>
        /// _hooked keeps the model handlers from being added twice.
        /// </summary>
        private void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            _m.Changed += OnModelChanged;
            _m.LiveChanging += RememberAnchor;
            _m.SearchCleared += OnSearchCleared;
        }

        /// <summary>
        /// Mirrors Hook and does nothing when not hooked.
        /// </summary>
        private void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            _m.Changed -= OnModelChanged;
            _m.LiveChanging -= RememberAnchor;
            _m.SearchCleared -= OnSearchCleared;
        }

        // Clear all and any other path that clears the query at once: the keystroke held
        // by the debounce has nothing left to filter, and letting it land afterwards
        // restores what was just abandoned.
        private void OnSearchCleared()
        {
            _debounce.Stop(); _qTimer.Stop();
            _search.SetQuiet(_m.SearchText);
        }

        /// <summary>
        /// Rehooks and re-renders only when a detach had unhooked, so model changes made while
        /// detached appear at once.
        /// </summary>
        private void OnAttached()
        {
            if (_attached) return;
            _attached = true;
            if (!_hooked)
            {
                Hook();
                Render();
            }
            LiveSignals.SectionChanged += OnLiveSection;
            LiveSignals.UnreadChanged += OnUnreadSignal;
            // The window is remembered so its visibility changes can start and stop polling, and
            // so the handler can be removed on detach.
            _win = TopLevel.GetTopLevel(this) as Window;
            if (_win != null) _win.PropertyChanged += OnWindowProperty;
            SyncRefresh();
        }

        /// <summary>
        /// Drops every subscription OnAttached made and stops all three timers, so a detached page
        /// neither polls nor applies pending searches.
        /// </summary>
        private void OnDetached()
        {
            if (!_attached) return;
            _attached = false;
            LiveSignals.SectionChanged -= OnLiveSection;
            LiveSignals.UnreadChanged -= OnUnreadSignal;
            if (_win != null) { _win.PropertyChanged -= OnWindowProperty; _win = null; }
            _refresh.Stop();
            _debounce.Stop();
            _qTimer.Stop();
            Unhook();
        }

        /// <summary>
        /// Only IsVisible changes matter here.
        /// </summary>
        private void OnWindowProperty(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e != null && e.Property == Visual.IsVisibleProperty) SyncRefresh();
        }

        // poll only while attached and shown: a page in the background is the same as one
        // that is gone
        private bool WindowShown { get { var w = _win; return w == null || w.IsVisible; } }

        /// <summary>
        /// Starts the timer only if it is stopped, so a repeated call does not push back the next
        /// tick.
        /// </summary>
        private void SyncRefresh()
        {
            if (_attached && WindowShown)
            {
                if (!_refresh.IsEnabled) _refresh.Start();
            }
            else _refresh.Stop();
        }

        // newest only
        internal void RefreshTick()
        {
            // Counted before the guards, so skipped ticks count too.
            RefreshTicks++;
            // Skips while the model is loading, so polling never overlaps a load in progress.
            if (!_attached || !WindowShown || _m.Loading) return;
            _m.LoadNewest();
        }

        /// <summary>
        /// Acts only on "activity" section changes for this view's site, with the site compared
        /// case-insensitively. The change's Meaningful flag is passed on to the model.
        /// </summary>
        private void OnLiveSection(LiveChange c)
        {
            if (c == null || c.Section != "activity") return;
            if (!string.Equals(c.Site, _m.Site, StringComparison.OrdinalIgnoreCase)) return;
            LiveSignalsSeen++;
            _m.LiveRefresh(c.Meaningful);
        }

        // a reply arriving while this site's page is open
        private void OnUnreadSignal(string site)
        {
            // Site names are compared case-insensitively, as in OnLiveSection.
            if (!string.Equals(site, _m.Site, StringComparison.OrdinalIgnoreCase)) return;
            RefreshUnread();
        }
        /// <summary>
        /// RowKey carries each row's unread flag, so this re-render gives a new key to every row
        /// whose unread state changed.
        /// </summary>
        internal void RefreshUnread() { Render(); }

        private void OnModelChanged() { Render(); }

        // Arm the anchor from the row at the content's top, before the rows are
        // replaced: the same row then settles the same distance under the toolbar.
        private void RememberAnchor()
        {
            // Cleared first, so a failed measurement leaves no stale anchor behind.
            _anchorId = null;
            _anchorPending = false;
            var off = _scroll.Offset.Y;
            double top;
            // At offset 0 nothing is anchored: the list's top is already in view.
            if (off <= 0 || !TryListTop(out top)) return;
            var count = _rowsPanel.Count;
            // only a hint to start the walk
            var i = Math.Max(0, (int)Math.Floor((off - top) / 103.0));
            while (i < count && RowTopIn(top, i) + RowH(i) - off <= 0) i++;
            if (i >= count) return;
            _anchorId = _rowsPanel.ItemAt(i).Id;
            _anchorTop = RowTopIn(top, i) - off;
            _anchorPending = true;
        }

        // Once the rebuild has laid out, put the anchored row where it was measured;
        // without an anchor the offset passes through untouched.
        private void RestoreAnchor()
        {
            if (!_anchorPending) return;
            _anchorPending = false;
            // Copied before deferring, so the closure restores this anchor even if another
            // RememberAnchor runs first.
            var id = _anchorId; var want = _anchorTop;
            AfterLayout(() =>
            {
                var i = _rowsPanel.IndexOf(id);
                double top;
                // If the anchored row is gone after the rebuild, the offset is left as it is.
                if (i < 0 || !TryListTop(out top)) return;
                // With want -94 and the row now starting at 600 under offset 500, the miss is 600
                // - 500 + 94 = 194, so the offset moves to 694.
                var miss = RowTopIn(top, i) - _scroll.Offset.Y - want;
                if (Math.Abs(miss) > 0.5) SetScrollY(_scroll.Offset.Y + miss);
            });
        }

        // The list's top in the content's coordinates, measured from the row panel.
        private bool TryListTop(out double y)
        {
            y = 0;
            if (_listHost.Child == null || _rowsPanel.Count == 0) return false;
            // Measured from the rows panel's origin and moved into the content's coordinates. A
            // null result, when the panel cannot be related to the content, reports failure.
            var p = _rowsPanel.TranslatePoint(default, _content);
            if (p == null) return false;
            // Adding the content's top margin turns the point into a position in the scroll
            // extent, which is where offsets are measured.
            y = p.Value.Y + _content.Margin.Top;
            return true;
        }

        // The scroll range and the rows are measured against one extent, so an offset is
        // only honest once the pass that set it has been arranged.
        private bool LayoutValid
        {
            get { return _scroll.Viewport.Height > 0 && _scroll.IsMeasureValid && _scroll.IsArrangeValid
                && _content.IsMeasureValid && _content.IsArrangeValid
                && (_listHost.Child == null || (_rowsPanel.IsMeasureValid && _rowsPanel.IsArrangeValid)); }
        }

        // Run once the current pass has arranged: immediately when it already has,
        // otherwise after the first LayoutUpdated that does.
        private void AfterLayout(Action a)
        {
            // Exceptions from the action are swallowed both here and in the deferred run.
            if (LayoutValid) { try { a(); } catch { } return; }
            EventHandler h = null;
            // The handler removes itself on the first layout pass that is valid, then posts the
            // action at Background priority. If layout was invalidated again by then, it waits
            // anew.
            h = (s, e) =>
            {
                if (!LayoutValid) return;
                _scroll.LayoutUpdated -= h;
                Dispatcher.UIThread.Post(() =>
                {
                    if (LayoutValid) { try { a(); } catch { } }
                    else AfterLayout(a);
                }, DispatcherPriority.Background);
            };
            _scroll.LayoutUpdated += h;
        }

        /// <summary>
        /// Rows are placed on a fixed 103-unit pitch, so row 3 starts at listTop + 309.
        /// </summary>
        private static double RowTopIn(double listTop, int i) { return listTop + i * 103.0; }
        private double RowH(int i) { return ActivityRowsPanel.HeightOf(i, _rowsPanel.Count); }
        /// <summary>
        /// Negative offsets are clamped to 0.
        /// </summary>
        private void SetScrollY(double y) { _scroll.Offset = new Vector(_scroll.Offset.X, Math.Max(0, y)); }

        // Keyboard moves scroll by the row's computed bounds, with a small pad.
        private void EnsureIndexVisible(int i)
        {
            double top;
            if (i < 0 || !TryListTop(out top)) return;
            var off = _scroll.Offset.Y;
            var rt = RowTopIn(top, i) - off;
            var rb = rt + RowH(i);
            var vp = _scroll.Viewport.Height;
            const double pad = 16;
            // A row above the viewport is brought to 16 below its top.
            if (rt - pad < 0) SetScrollY(off + rt - pad);
            else if (rb + pad > vp) SetScrollY(off + Math.Max(0, Math.Min(rt - pad, rb + pad - vp)));
        }

        // focus with the rows panel kept quiet while it moves
        private void FocusQuiet(Control c, NavigationMethod how)
        {
            if (c == null) return;
            // The Quiet count is raised around the focus call and lowered in finally, so a
            // throwing focus call cannot leave the panel quiet.
            _rowsPanel.Quiet++;
            try { c.Focus(how, KeyModifiers.None); }
            catch { }
            finally { _rowsPanel.Quiet--; }
        }

        private void Render()
        {
            // Every section below is compared with its last signature, so a Render with nothing
            // changed rebuilds nothing except the list update.
            Renders++;
            double w = _colW;
            // The content's left margin and width put the whole page in the measured column.
            _content.Margin = new Thickness(_colX, TopGap, 0, 24);
            _content.Width = w;

            _agents.Text = _m.AgentsText;
            _agents.Active = _m.AgentsActive;
            _filters.Text = _m.FiltersText;
            _filters.Active = _m.FiltersActive;

            if (_views.SelectedKey != _m.ViewKey) _views.SelectedKey = _m.ViewKey;
            // The model's text is written back only when no keystroke is pending and the box is
            // unfocused, so typing is never overwritten.
            if (_search.Query != _m.SearchText && !_debounce.IsEnabled && !_search.Box.IsFocused)
                _search.SetQuiet(_m.SearchText);

            LayToolbar(w);

            // Chips are joined with a record-separator character and followed by the Clear all
            // flag and the rounded width, so a change in any of them rebuilds the chip row.
            var af = string.Join("\u001E", _m.Chips.Select(c => c.Key + "=" + c.Text))
                + "|" + _m.ShowClearAll + "|" + w.ToString("0");
            if (af != _activeSig)
            {
                _activeSig = af;
                _active = null;
                if (_m.Chips.Count > 0)
                {
                    var row = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0), MaxWidth = w };
                    _active = row;
                    // Labels may use the column minus the gap and a 20-unit allowance, but never
                    // less than 60.
                    var maxLabelW = Math.Max(60, w - Gap - 20);
                    foreach (var c in _m.Chips)
                    {
                        // Chips whose text starts with "File: " or contains a slash are measured
                        // in the monospaced variant.
                        var mono = c.Text.StartsWith("File: ", StringComparison.Ordinal) || c.Text.IndexOf('/') >= 0;
                        var chip = new ActChip(ActUi.Ellipsize(c.Text, 13, ActUi.Medium, maxLabelW - 14, mono), c.Text, c.Remove);
                        chip.Tag = "chip:" + c.Key;
                        row.Children.Add(chip);
                    }
                    if (_m.ShowClearAll)
                    {
                        var cl = new ActLink("Clear all", () => _m.ClearAll(), 14) { Margin = new Thickness(4, 3, 0, 0) };
                        row.Children.Add(cl);
                    }
                    AutomationProperties.SetName(row, "Active filters");
                }
                _activeHost.Child = _active;
            }

            // Without a last-change item the note's signature carries only the width, and the host
            // is emptied.
            var nn = (_m.LastChangeItem != null ? _m.LastChangeText : "") + "|" + w.ToString("0");
            if (nn != _noteSig)
            {
                _noteSig = nn;
                _note = null;
                if (_m.LastChangeItem != null)
                {
                    _note = new ActNote(_m.LastChangeText, "Open this change", () => _m.OpenLastChange()) { Width = w, Margin = new Thickness(0, 0, 0, 16) };
                }
                _noteHost.Child = _note;
            }

            var ss = _m.State.Key + "|" + w.ToString("0");
            if (ss != _stateSig)
            {
                _stateSig = ss;
                _state = null;
                // An empty state key means no state line.
                if (_m.State.Key.Length > 0)
                {
                    _state = ActState.Build(_m.State);
                    _state.Margin = new Thickness(0, 0, 0, 8);
                }
                _stateHost.Child = _state;
            }

            BuildList(w);

            // The Older link ignores width; only its visibility and text rebuild it.
            var os = _m.ShowOlder.ToString() + "|" + _m.OlderLinkText;
            if (os != _olderSig)
            {
                _olderSig = os;
                _older = null;
                if (_m.ShowOlder)
                {
                    _older = new ActLink(_m.OlderLinkText, () => _m.LoadOlder(), 14) { Margin = new Thickness(0, 16, 0, 0) };
                    AutomationProperties.SetName(_older, "Load older activity");
                }
                _olderHost.Child = _older;
            }

            // Runs after the list update so that the drawer, the anchor restore and the posted
            // reveal all see the new rows.
            SyncDrawer();
            RestoreAnchor();
            if (_m.PendingReveal.Length > 0)
                Dispatcher.UIThread.Post(RevealPending, DispatcherPriority.Background);
        }

        // Toolbar layout: search gets whatever the two dropdowns and the tabs leave, up to
        // SearchMaxW; below SearchMinW the tabs move to a line of their own, and when even
        // the dropdowns leave too little the search takes the first line alone, the
        // dropdowns the second and the tabs the last.
        private void LayToolbar(double w)
        {
            _agents.MaxWidth = Math.Min(ChipMaxW, w);
            _filters.MaxWidth = w;
            double aw = _agents.NaturalWidth, fw = _filters.NaturalWidth, tw = _views.NaturalWidth;
            double dd = aw + Gap + fw;
            double sw = Math.Min(SearchMaxW, w - dd - Gap - 30 - tw);
            // Three lines when the search could not keep SearchMinW beside the dropdowns alone. At
            // w = 480, 480 - 230 = 250 < 280, and the search becomes max(200, 480) = 480 wide.
            var narrow = w - dd - Gap < SearchMinW;
            ToolbarRows = narrow ? 3 : (sw >= SearchMinW ? 1 : 2);
            double sizedSearch = Math.Max(MinReadableSearch, w);
            double sw2 = narrow ? sizedSearch
                : ToolbarRows == 1 ? sw : Math.Min(SearchMaxW, w - dd - Gap);

            _bar.Width = w;
            _search.Width = sw2;
            _agents.Width = aw; _filters.Width = fw;

            double nextY;
            if (!narrow)
            {
                Canvas.SetLeft(_search, 0); Canvas.SetTop(_search, 0);
                Canvas.SetLeft(_agents, sw2 + Gap); Canvas.SetTop(_agents, 0);
                Canvas.SetLeft(_filters, sw2 + Gap + aw + Gap); Canvas.SetTop(_filters, 0);
                nextY = 40;
            }
            else
            {
                Canvas.SetLeft(_search, 0); Canvas.SetTop(_search, 0);
                double y2 = 40 + Gap;
                Canvas.SetLeft(_agents, 0); Canvas.SetTop(_agents, y2);
                // The filters dropdown sits beside agents on the second line when both fit;
                // otherwise it drops to a line of its own.
                if (aw + Gap + fw <= w) { Canvas.SetLeft(_filters, aw + Gap); Canvas.SetTop(_filters, y2); nextY = y2 + 40; }
                else { Canvas.SetLeft(_filters, 0); Canvas.SetTop(_filters, y2 + 40 + Gap); nextY = y2 + 40 + Gap + 40; }
            }
            if (ToolbarRows == 1)
            {
                Canvas.SetLeft(_views, w - tw);
                // On the one-line layout the tabs are right-aligned and centred in the 40-unit
                // first line.
                Canvas.SetTop(_views, (40 - _views.Height) / 2);
            }
            else
            {
                Canvas.SetLeft(_views, 0);
                Canvas.SetTop(_views, nextY + 12);
                nextY += 12 + _views.Height;
            }
            // The canvas does not size itself from its children, so its height is set to the
            // lowest placed line.
            _bar.Height = nextY;
        }

        private void BuildList(double w)
        {
            _rowNow = _m.UtcNow;
            _rowZone = _m.Zone;
            // The local day is formatted with the invariant culture and goes into every row key,
            // so rows rebuild when the local day rolls over.
            _rowDay = ActivityFeed.Local(_rowNow, _rowZone).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // Syndication rows are shown linked only with a hub and only while conversations are
            // not hidden for this site.
            _rowLinked = _hub != null && !ConversationsHidden();
            var shown = _m.Shown;
            _rowsPanel.Update(shown, w);
            ListBuilds++;
            // With no rows the host is emptied, leaving the state line alone.
            _listHost.Child = shown.Count > 0 ? _rowsPanel : null;
            NeedCodes(shown, null);
        }

        private CodeTarget LookupCode(string code)
        {
            if (_codes == null) return null;
            return _codes.Lookup(code);
        }

        /// <summary>
        /// Ignores a null target, an empty id or a missing hub. Opening is posted, so it runs after
        /// the current input handling, and any failure is swallowed.
        /// </summary>
        private void OpenCode(CodeTarget t)
        {
            if (t == null || t.Id.Length == 0 || _hub == null) return;
            CodesOpened++;
            LastCodeOpened = t;
            Dispatcher.UIThread.Post(() =>
            {
                try { ConversationsDestinations.Open(_hub, t.Site, "", t.Id); }
                catch { }
            });
        }

        // collects the conversation codes in the shown rows' previews and in the open
        // item's sections, and asks the resolver for them
        private void NeedCodes(List<ActivityFeed.Item> shown, ActivityFeed.Item open)
        {
            if (_codes == null) return;
            var codes = new List<string>();
            if (shown != null)
            {
                foreach (var it in shown)
                    foreach (var span in ConversationCodeText.Find(ActivityText.PreviewText(it)))
                        codes.Add(span.Code);
            }
            if (open != null)
            {
                foreach (var section in ActivityText.Sections(open))
                    foreach (var line in section.Lines)
                        foreach (var span in ConversationCodeText.Find(line))
                            codes.Add(span.Code);
                if (_m.DetailTechnical)
                {
                    foreach (var section in ActivityText.TechnicalSections(open, _m.Zone))
                        foreach (var line in section.Lines)
                            foreach (var span in ConversationCodeText.Find(line))
                                codes.Add(span.Code);
                }
            }
            // When no codes are found the resolver is not called at all.
            if (codes.Count == 0) return;
            // Resolution runs inline when there is no service or the service asks for it.
            _codes.Inline = _m.Service == null || _m.Service.RunInline;
            _codes.Need(codes, OnCodesResolved);
        }

        private void OnCodesResolved()
        {
            // Posted to the UI thread and ignored once detached. The drawer's signature is cleared
            // so it rebuilds with the newly resolved links.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_attached) return;
                Render();
                if (_drawer.IsOpen) { _drawerSig = ""; SyncDrawer(); }
            });
        }

        // the resolved targets of the codes in a text, so a row rebuilds when they resolve
        private string LinkSig(string text)
        {
            if (_codes == null) return "";
            var sb = new StringBuilder();
            foreach (var span in ConversationCodeText.Find(text))
            {
                var t = LookupCode(span.Code);
                if (t != null) sb.Append(span.Code).Append('>').Append(t.Site).Append('/').Append(t.Id).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The item's signature is followed by flags for unread (U/R), selected (S), last row (L)
        /// and linked syndication (T), then the row width, the local day and the link signature. A
        /// change in any of them gives a new key.
        /// </summary>
        private string RowKey(ActivityFeed.Item it, int i)
        {
            var sb = new StringBuilder(ActivityText.Signature(it));
            sb.Append('\u001E')
                .Append(_m.IsUnread(it.Id) ? 'U' : 'R')
                .Append(it.Id == _m.SelectedId ? 'S' : '-')
                .Append(i == _rowsPanel.Count - 1 ? 'L' : '-')
                .Append(_rowLinked && it.IsSyndication ? 'T' : '-')
                .Append('|').Append(_rowsPanel.RowWidth.ToString("0", CultureInfo.InvariantCulture))
                .Append('|').Append(_rowDay)
                .Append('|').Append(LinkSig(ActivityText.PreviewText(it)));
            return sb.ToString();
        }

        private ActivityRowView CreateRow(ActivityFeed.Item it, int i)
        {
            // Falls back to the model's zone and clock when no BuildList has set the row context
            // yet.
            var zone = _rowZone ?? _m.Zone;
            var now = _rowZone != null ? _rowNow : _m.UtcNow;
            var selected = it.Id == _m.SelectedId;
            var row = new ActivityRowView(it, _rowsPanel.RowWidth, _m.IsUnread(it.Id), selected, i == _rowsPanel.Count - 1, now, zone,
                x => ActivityText.CopyText(x, zone), LookupCode, OpenCode);
            var id = it.Id;
            // Activation is posted and hands OpenThread to the model for the item's thread.
            row.Activate += () => Dispatcher.UIThread.Post(() => _m.Activate(id, OpenThread));
            row.CopyIcon.Copied += t => Copy(t);
            row.Box.Copied += t => Copy(t);
            row.MoveFocus += d => MoveFocusFrom(id, d);
            if (it.IsSyndication && _rowLinked)
                row.SetLinkedName(ActivityText.RowDescription(it, ActivityFeed.Local(now, zone), zone, selected, true));
            return row;
        }

        // -2 is the first row, 2 the last, anything else a step from the given row
        private void MoveFocusFrom(string id, int d)
        {
            var count = _rowsPanel.Count;
            if (count == 0) return;
            var from = Math.Max(0, _rowsPanel.IndexOf(id));
            // With 10 rows, d = -2 goes to 0 and d = 2 to 9; from row 9, d = 1 clamps to 9. An
            // unknown id starts from row 0.
            var to = d == -2 ? 0 : d == 2 ? count - 1 : Math.Max(0, Math.Min(count - 1, from + d));
            var row = _rowsPanel.Realize(to);
            if (row == null) return;
            EnsureIndexVisible(to);
            FocusQuiet(row, NavigationMethod.Directional);
        }

        private void RevealPending()
        {
            var id = _m.PendingReveal;
            if (id.Length == 0) return;
            var i = _rowsPanel.IndexOf(id);
            if (i < 0) return;
            double top;
            // Waits for one valid layout when the measurements are not yet reliable;
            // _revealWaiting keeps a single wait queued.
            if (!LayoutValid || !TryListTop(out top))
            {
                if (!_revealWaiting)
                {
                    _revealWaiting = true;
                    AfterLayout(() => { _revealWaiting = false; RevealPending(); });
                }
                return;
            }
            // Marked done before scrolling, so later renders do not post the reveal again.
            _m.RevealDone();
            var rt = RowTopIn(top, i) - _scroll.Offset.Y;
            var vp = _scroll.Viewport.Height;
            // A row counts as visible when its top is in view and its first min(height, 120) units
            // fit. Otherwise it is scrolled to 16 below the viewport's top.
            if (rt >= 0 && rt + Math.Min(RowH(i), 120) <= vp) return;
            SetScrollY(_scroll.Offset.Y + rt - 16);
        }

        private void SyncDrawer()
        {
            var id = _m.SelectedId;
            var it = _m.DrawerItem;
            // The drawer closes when the selection is cleared or moves to another id. A mismatched
            // item for the same id leaves an open drawer alone.
            if (id.Length == 0 || it == null || it.Id != id)
            {
                if (_drawer.IsOpen && (id.Length == 0 || _drawerId != id))
                {
                    _drawer.Close(false);
                    _drawerId = "";
                    _drawerSig = "";
                }
                return;
            }
            // The signature covers the item, the highlight, the four detail options and the
            // content width, so any of them rebuilds the article.
            var sig = ActivityText.Signature(it) + "\u001E" + _m.Highlight + "\u001E"
                + _m.DetailTechnical.ToString() + _m.DetailAllFiles.ToString() + _m.DetailSort.ToString() + _m.DetailSortDesc.ToString()
                + "\u001E" + _drawer.ContentWidth.ToString("0");
            if (_drawer.IsOpen && _drawerId == id && sig == _drawerSig) return;

            // the search keeps its focus and caret across the drawer's rebuild
            var searchFocused = _search.Box.IsFocused;
            var caret = searchFocused ? _search.Box.CaretIndex : 0;
            var article = Article;
            // A focused element's key is carried over only when the same item is rebuilt.
            var focusKey = article != null && _drawerId == id ? article.FocusedKey() : null;
            _drawerId = id;
            _drawerSig = sig;
            var title = ActivityFeed.DisplayTitle(it);
            // The title is ellipsized to the drawer's title room, and the article is told whether
            // it was cut (shown != title).
            var shown = ActUi.TextWidth(title, 18, FontWeight.Bold) <= _drawer.TitleRoom
                ? title : ActUi.Ellipsize(title, 18, FontWeight.Bold, _drawer.TitleRoom, false);
            _drawer.Open(shown, cw =>
            {
                // A session's performance panel takes precedence; otherwise an agent-task panel,
                // if any.
                var a = new ActivityArticle(_m, it, cw, shown != title, PerformanceFor(it) ?? AgentTaskFor(it), LookupCode, OpenCode);
                a.CopyRequested += t => Copy(t);
                return a;
            }, "activity:" + id);
            AutomationProperties.SetName(_drawer, title);
            NeedCodes(null, it);
            // Restores the search box's focus and caret if opening the drawer took them.
            if (searchFocused && !_search.Box.IsFocused)
            {
                try
                {
                    _search.Box.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                    _search.Box.CaretIndex = caret;
                }
                catch { }
            }
            if (focusKey != null)
            {
                var again = Article;
                if (again != null) again.FocusKey(focusKey);
            }
        }

        private Control PerformanceFor(ActivityFeed.Item it)
        {
            // Only session items with a hub and a PerformanceStore get a panel.
            if (it == null || !it.IsSession || _hub == null) return null;
            var store = _hub.TryGet<PerformanceStore>();
            if (store == null) return null;
            // Reads the measuring option at each call. Returns null when there is no account
            // options object or no diagnostics, or when reading throws.
            Func<bool?> measure = () =>
            {
                try
                {
                    var options = _hub.TryGet<AccountOptions>();
                    var diagnostics = options != null ? options.WorkloadDiagnostics : null;
                    if (diagnostics == null) return null;
                    return diagnostics.MeasureWorkUnits;
                }
                catch { return null; }
            };
            return new PerformancePanel(store, _m.Site, it.SessionId, WorkloadDiagnosticsOption.Supported, measure, _m.Zone);
        }

        private Control AgentTaskFor(ActivityFeed.Item it)
        {
            // Only items whose Ref is a task reference and whose hub has an AgentTaskStore get a
            // panel.
            if (it == null || _hub == null || !AgentTaskStore.IsTaskRef(it.Ref)) return null;
            var store = _hub.TryGet<AgentTaskStore>();
            if (store != null) return new AgentTaskPanel(store, _m.Site, it.Ref);
            return null;
        }

        // closed by the user: clear the selection and, unless the close came from a click
        // outside, put focus back on the row it was opened from
        private void OnDrawerClosedByUser()
        {
            _drawerId = "";
            _drawerSig = "";
            var id = _m.SelectedId;
            _m.ClearSelection();
            // After a click outside, focus is left where the click put it.
            if (_drawer.LastCloseReason == DrawerCloseReason.Outside) return;
            var i = _rowsPanel.IndexOf(id);
            // If the selected row is no longer listed, focus falls back to the first row.
            if (i < 0 && _rowsPanel.Count > 0) i = 0;
            var row = i >= 0 ? _rowsPanel.Realize(i) : null;
            if (row != null)
            {
                EnsureIndexVisible(i);
                FocusQuiet(row, NavigationMethod.Tab);
            }
        }

        private bool ConversationsHidden()
        {
            // A throwing service counts as not hidden.
            try { return _m.Service != null && _m.Service.ConversationsHidden(_m.Site); } catch { return false; }
        }

        // Opens one row's question thread on the Conversations page
        private bool OpenThread(ActivityFeed.Item it)
        {
            // Needs a hub, a question id that passes LooksLikeQuestionId and conversations that
            // are not hidden. Returns true only after the question request is made and the page is
            // opened, and false on any failure.
            if (it == null || _hub == null || !ActivityFeed.LooksLikeQuestionId(it.SyndicationQuestionId) || ConversationsHidden()) return false;

            var nav = _hub.TryGet<INavigator>();
            if (nav == null) return false;

            try
            {
                var req = _hub.TryGet<IConversationsRequests>();
                if (req == null) return false;
                req.OpenQuestion(_m.Site, it.SyndicationQuestionId);
                ProjectPages.Open(nav, ProjectPages.Conversations, _m.Site);

                ThreadsOpened++;
                return true;
            }
            catch { return false; }
        }

        private void Copy(string t)
        {
            // Empty text is ignored. The clipboard write is started but not awaited, and its
            // failures are swallowed.
            if (string.IsNullOrEmpty(t)) return;
            Copies++;
            LastCopied = t;
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null) _ = clipboard.SetTextAsync(t);
            }
            catch { }
        }

        private static MenuItem Item(string header, Action click, bool? check = null)
        {
            // Without a check value the item is a plain entry, not a checkbox; clicks are posted
            // to run after the menu's own handling.
            var mi = new MenuItem { Header = header, FontSize = 14 };
            if (check != null) { mi.ToggleType = MenuItemToggleType.CheckBox; mi.IsChecked = check.Value; }
            if (click != null) mi.Click += (s, e) => Dispatcher.UIThread.Post(click);
            return mi;
        }

        private ContextMenu NewMenu()
        {
            var cm = new ContextMenu { Background = ActUi.B(Tokens.Bg), BorderBrush = ActUi.B(Tokens.Border), BorderThickness = new Thickness(1) };
            // LastMenu always holds the most recently built menu.
            LastMenu = cm;
            return cm;
        }

        // Labels with their counts beside them: label left, the count in muted text in a
        // right-aligned column after it. Rows without a count show the label alone. The
        // widths are measured once per open so the counts line up in one column.
        internal ContextMenu BuildAgentsMenu()
        {
            var cm = NewMenu();
            var rows = _m.AgentChoices();
            var allCount = _m.AllAgentsCountText;
            double labelW = 0, countW = 0;
            // The "All agents" row is measured only when it has a count.
            if (allCount.Length > 0)
            {
                labelW = ActUi.TextWidth("All agents", 14, FontWeight.Normal);
                countW = CountWidth(allCount);
            }
            foreach (var r in rows)
            {
                // Rows without a count do not widen the shared columns.
                if (r.CountText.Length == 0) continue;
                labelW = Math.Max(labelW, ActUi.TextWidth(r.Choice.Label, 14, FontWeight.Normal));
                countW = Math.Max(countW, CountWidth(r.CountText));
            }
            cm.Items.Add(WithCount(Item("All agents", () => _m.SetActor(null),
                _m.AllAgentsChecked), "All agents", allCount, labelW, countW));
            if (rows.Count > 0) cm.Items.Add(new Separator());
            foreach (var r in rows)
            {
                var c = r.Choice;
                var mi = Item(c.Label, () => _m.SetActor(c), r.Checked);
                if (c.Tip.Length > 0) ToolTip.SetTip(mi, c.Tip);
                cm.Items.Add(WithCount(mi, c.Label, r.CountText, labelW, countW));
            }
            return cm;
        }

        // Measured at the same font the header template renders the count in.
        private static double CountWidth(string t) { return ActUi.TextWidth(t, 13, ActUi.Medium); }

        /// <summary>
        /// Items without a count keep their plain header.
        /// </summary>
        private static MenuItem WithCount(MenuItem mi, string label, string count, double labelW, double countW)
        {
            if (string.IsNullOrEmpty(count)) return mi;
            mi.HeaderTemplate = new FuncDataTemplate<object>((o, ns) => CountHeader(label, count, labelW, countW));
            // the automation name carries the count too
            AutomationProperties.SetName(mi, label + " " + count);
            return mi;
        }

        // A label at the shared label width, then the count right-aligned at the shared
        // count width, 20 pt after it.
        internal static Control CountHeader(string label, string count, double labelW, double countW)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = label, MinWidth = labelW, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock
            {
                Text = count, FontSize = 13, FontWeight = ActUi.Medium, Foreground = ActUi.B(Tokens.Muted),
                MinWidth = countW, TextAlignment = TextAlignment.Right, Margin = new Thickness(20, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Tag = "count"
            });
            return row;
        }

        /// <summary>
        /// An empty type means all types, and each preset period's index is the Period value it
        /// sets.
        /// </summary>
        internal ContextMenu BuildFiltersMenu()
        {
            var cm = NewMenu();
            var type = Item("Type", null);
            type.Items.Add(Item("All types", () => _m.SetType(""), _m.Type.Length == 0));
            type.Items.Add(new Separator());
            foreach (var t in ActivityFeed.Types)
            {
                var tt = t;
                type.Items.Add(Item(ActivityFeed.TypeLabel(tt), () => _m.SetType(tt), _m.Type == tt));
            }
            var period = Item("Period", null);
            if (_m.Period == -1) // a custom period shows checked above the presets
            {
                period.Items.Add(Item(_m.PeriodText, null, true));
                period.Items.Add(new Separator());
            }
            for (var i = 0; i < ActivityFeed.PeriodLabels.Length; i++)
            {
                var p = i;
                // The index is copied so each click handler keeps its own value rather than the
                // loop's last one.
                period.Items.Add(Item(ActivityFeed.PeriodLabels[i], () => _m.SetPeriod(p), p == _m.Period));
            }
            cm.Items.Add(type);
            cm.Items.Add(period);
            return cm;
        }
    }
}
