/*
 * Builds and drives the Context area: a heading with copy and primary actions, a toolbar with a
 * search box, Agents and Filters dropdowns and removable filter chips, and the entry list and
 * detail beneath them. Up to three feeds are wired once in InitContext: a cloud memory panel, a
 * change chronicle and the agent-memory service. Their change events all lead back to Render. The
 * agent, type, period and search fields are the shared state; each Pick method stores one value
 * and re-renders, and ContextFilter combines them over the full list. Two 250 ms dispatcher timers
 * debounce the cloud and memory searches, and their tick methods can also be called directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using System.Linq;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView : Grid
{
    /// <summary>The width below which the Context layout takes its narrow treatment.</summary>
    public const double ContextNarrowBelow = 760;

    /// <summary>
    /// Created only when a chronicle service is found in InitContext; while it is null, ContextTab
    /// always answers Rules.
    /// </summary>
    private ChronicleView? _chron;

    // The Context/Plan switch's saved choice; null until the user picks one.
    private string? _ctxTab;

    /// <summary>
    /// The two values ContextTab can return; PickContextTab stores whatever string it is given.
    /// </summary>
    internal const string TabContext = "context";

    internal const string TabRules = "rules";

    /// <summary>
    /// Null until InitContext finds an agent-memory service; every use here null-checks it, so the
    /// view still builds without that service.
    /// </summary>
    private ContextMemory? _mem;

    /// <summary>
    /// Null when no cloud service is injected or registered; the cloud members then do nothing, or
    /// return a completed task.
    /// </summary>
    private ContextCloud? _cloud;

    /// <summary>
    /// Cloud search debounce, created together with the panel; the tick and FlushCloudQuery stop
    /// it, and CloudQueryPending reads its enabled state.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer? _cloudTimer;

    /// <summary>The chronicle on this view's desk, reachable to both trees of a test.</summary>
    internal ChronicleView? Chronicle { get { return _chron; } }

    /// <summary>The Context/Plan switch's desk. Null only on the load screens.</summary>
    internal Segmented? ContextTabs { get; private set; }

    /// <summary>The Context area's current home: the saved choice, else an empty
    /// changelog opening on Rules, a chronicle with entries on Context.</summary>
    internal string ContextTab
    {
        get
        {
            // Example: with a chronicle loaded, no choice saved and OpensFirst true, the answer is
            // Context; once the user picks, _ctxTab wins whatever the chronicle says.
            if (_chron != null && _chron.Available) return _ctxTab ?? (_chron.Doc.OpensFirst ? TabContext : TabRules);
            // No chronicle -> nothing to switch to: the rules/memories layout as always.
            return TabRules;
        }
    }

    /// <summary>The switch's arrow: remember the choice, show the area.</summary>
    internal void PickContextTab(string t)
    {
        // The choice only takes effect while a chronicle is available; otherwise ContextTab
        // ignores it.
        _ctxTab = t;
        Render();
    }

    /// <summary>The cloud panel's desk, reachable to both trees of a test.</summary>
    internal ContextCloud? Cloud { get { return _cloud; } }

    /// <summary>Stops the debounce and runs the current query now, so a test can
    /// await the panel's answer instead of waiting out the timer.</summary>
    internal System.Threading.Tasks.Task FlushCloudQuery()
    {
        _cloudTimer?.Stop();
        // Unlike CloudQueryTick, this fetches even when the panel already lists this query and
        // kind, and it hands back the fetch's task to await.
        return _cloud is null ? System.Threading.Tasks.Task.CompletedTask : _cloud.Fetch(CloudQuery, CloudKind);
    }

    /// <summary>The panel's debounce tick: search what is asked for NOW, when it
    /// differs from what the panel already lists. Test-reachable the way
    /// <see cref="MemoryQueryTick"/> is: the timer may not run in a headless test.</summary>
    internal void CloudQueryTick()
    {
        _cloudTimer?.Stop();
        // NeedsList prevents a refetch of the query and kind the panel already shows; the fetch's
        // task is not awaited here.
        if (_cloud != null && _cloud.NeedsList(CloudQuery, CloudKind)) _cloud.Fetch(CloudQuery, CloudKind);
    }

    /// <summary>Pending, or sitting: a stopped timer is not pending.</summary>
    internal bool CloudQueryPending { get { return _cloudTimer != null && _cloudTimer.IsEnabled; } }

    /// <summary>
    /// Trimmed, so adding only leading or trailing spaces never changes the cloud query; the memory
    /// search passes the query untrimmed.
    /// </summary>
    private string CloudQuery { get { return _searchBox.Query.Trim(); } }

    /// <summary>Empty on the ALL surface ("mixed entry kinds refuse to search remotely").</summary>
    private string CloudKind { get { return ContextModel.IsCloudType(_ctxType) ? _ctxType : ""; } }

    /// <summary>The panel "As stored"-level desk: searching + its section, or null.</summary>
    internal Avalonia.Controls.StackPanel? CloudSection { get; private set; }

    /// <summary>Its empty-list line, a desk of its own.</summary>
    internal Avalonia.Controls.TextBlock? CloudEmptyText { get; private set; }

    /// <summary>The dashboard's desk, reachable to both trees of a test. Null before the load.</summary>
    internal ContextMemory? Memory { get { return _mem; } }

    /// <summary>The assembled rows, header first: what the two trees draw from.</summary>
    internal System.Collections.Generic.IReadOnlyList<ContextEntry> ContextEntries { get { return _ctxAll; } }

    /// <summary>The current view. Equals <see cref="ContextEntries"/> while no filter is on.</summary>
    internal System.Collections.Generic.IReadOnlyList<ContextEntry> ContextShown { get { return _ctxShown; } }

    /// <summary>The row the detail panel shows; null when the chosen row left the view.</summary>
    internal ContextEntry? SelectedEntry
    {
        get
        {
            // Matches by key only inside the filtered list, so a filter that hides the chosen row
            // makes this null while SelectedKey keeps the key.
            return _ctxShown.FirstOrDefault(e => e.Key == _ctxSel);
        }
    }

    /// <summary>The selection's key, whether or not the row is in view.</summary>
    internal string SelectedKey { get { return _ctxSel; } }

    /// <summary>This area's narrow treatment happened: main lost its cards and the
    /// row model drew; the detail is in Areas/Specifics (<see cref="ContextDetail"/>).</summary>
    internal bool ContextNarrow { get; private set; }

    /// <summary>The list column. Null on the load and empty screens.</summary>
    internal Avalonia.Controls.Border? ContextLeft { get; private set; }

    /// <summary>The detail column.</summary>
    internal Avalonia.Controls.Border? ContextRight { get; private set; }

    /// <summary>The detail's desk: the two trees, each reachable on its own.</summary>
    internal Avalonia.Controls.StackPanel? ContextDetail { get; private set; }

    /// <summary>The Agents picker's desk, reachable to both trees of a test.</summary>
    internal GalsaTra.App.Areas.Timeline.ActDropdown? AgentsDropdown { get { return _agentsDd; } }

    /// <summary>The Filters picker's desk, reachable to both trees of a test.</summary>
    internal GalsaTra.App.Areas.Timeline.ActDropdown? FiltersDropdown { get { return _filtersDd; } }

    /// <summary>The active filter chips under the toolbar; null when no filter is on.</summary>
    internal Avalonia.Controls.WrapPanel? ContextChips { get; private set; }

    // What this surface holds right now. Defaults are "": All agents, All types,
    // no selection.
    private string _ctxAgent = "";

    /// <summary>The agent filter; empty means All agents.</summary>
    internal string ContextAgent { get { return _ctxAgent; } }

    /// <summary>The type filter; empty means All types.</summary>
    internal string ContextType { get { return _ctxType; } }

    /// <summary>
    /// Empty means All types, and it also leaves CloudKind empty.
    /// </summary>
    private string _ctxType = "";

    /// <summary>
    /// Compared with ContextEntry.Key; it survives filters that hide its row.
    /// </summary>
    private string _ctxSel = "";

    /// <summary>The period filter's index; 0 means no period filter.</summary>
    internal int ContextPeriod { get { return _ctxPeriod; } }

    /// <summary>
    /// Index into ContextModel.PeriodLabels; PickContextPeriod keeps it inside that array's bounds.
    /// </summary>
    private int _ctxPeriod;

    private GalsaTra.App.Areas.Timeline.ActDropdown? _agentsDd;

    private GalsaTra.App.Areas.Timeline.ActDropdown? _filtersDd;

    internal PickBox? SelectAllBox { get; private set; }

    internal TextLink? HideSelectedLink { get; private set; }

    internal TextLink? RestoreSelectedLink { get; private set; }

    internal TextLink? ClearSelectionLink { get; private set; }

    internal TextLink? HiddenToggleLink { get; private set; }

    internal TextLink? ClearFiltersLink { get; private set; }

    /// <summary>The host of the detail column.</summary>
    private Avalonia.Controls.Border _detailHost;

    private readonly Avalonia.Controls.Border _ctxBarHost;

    private Avalonia.Controls.ScrollViewer _leftScroll;

    /// <summary>The list column's last vertical scroll offset.</summary>
    private double _leftOffsetY;

    /// <summary>The list's lazy row frame.</summary>
    private GalsaTra.App.Controls.LazyRows? _ctxLazy;

    // The memory under editing, whose re-render the changed event must not paint over.
    private string? _memEditing;

    private Avalonia.Controls.TextBox? _memEditBox;

    // The whole assembled list, header first (tests and the detail panel read it),
    // and what is shown of it (ContextFilter fills it; nothing filtered = the same
    // list, so no filter artifact exists).
    private System.Collections.Generic.List<ContextEntry> _ctxAll;

    private System.Collections.Generic.List<ContextEntry> _ctxShown;

    /// <summary>The rows the lazy frame has settled, filled by the rows' own build.</summary>
    public readonly System.Collections.Generic.List<ContextRow> ContextRows = new System.Collections.Generic.List<ContextRow>();

    /// <summary>Every row's box by memory name. Kept by <see cref="ContextRows"/>.</summary>
    private readonly System.Collections.Generic.Dictionary<string, PickBox> _rowBoxes = new System.Collections.Generic.Dictionary<string, PickBox>();

    /// <summary>
    /// Created only when a memory service exists; MemoryQueryTick and MemoryQueryPending both allow
    /// for it being null.
    /// </summary>
    private Avalonia.Threading.DispatcherTimer _memTimer;

    /// <summary>Set while a pass syncs the row boxes.</summary>
    private bool _syncingBoxes;

    /// <summary>The row's box, MATERIALIZING the row when it is dormant.
    /// Null on a memory the list doesn't hold.</summary>
    internal PickBox? RowBox(string name)
    {
        PickBox? b;
        // Fast path: the row is already built and its box is registered.
        if (_rowBoxes.TryGetValue(name ?? "", out b)) return b;
        // Otherwise the memory is looked up among the shown rows only, so a memory hidden by a
        // filter is never materialized and gives null.
        int i = _ctxShown.FindIndex(e => e.IsMemory && e.Memory.Name == name);
        // The lazy frame's positions run two ahead of the shown list's indices; the second lookup
        // below finds the box if building the row registered it.
        if (i >= 0) _ctxLazy?.EnsureMade(i + 2);
        return _rowBoxes.TryGetValue(name ?? "", out b) ? b : null;
    }

    /// <summary>The detail panel's link with this text (test lookup).</summary>
    internal TextLink? DetailLink(string text)
    {
        var d = ContextDetail;
        // Walks the detail's whole logical subtree and returns the first link whose text matches
        // exactly; null when no detail panel exists.
        return d == null ? null : d.GetLogicalDescendants().OfType<TextLink>().FirstOrDefault(l => l.Text == text);
    }

    /// <summary>
    /// Each feed is looked up on its own, and a missing one leaves its fields null. Within a feed,
    /// handlers are attached before Fetch, Load or Start, so the feed's first events are handled.
    /// </summary>
    private void InitContext()
    {
        _searchBox.Collapsible = false; // the length of this search a user long ago cleared is not news
        // The dropdowns are made once and reused; ContextToolbar relabels them and re-parents them
        // on every pass.
        _agentsDd = new GalsaTra.App.Areas.Timeline.ActDropdown("All agents") { MaxWidth = 220 };
        Avalonia.Automation.AutomationProperties.SetName(_agentsDd, "Agent filter");
        // Menus are supplied as methods rather than as built menus, so each one can be built from
        // the filter state at the time it is requested.
        _agentsDd.MenuFactory = BuildContextAgentsMenu;
        _filtersDd = new GalsaTra.App.Areas.Timeline.ActDropdown("Filters");
        Avalonia.Automation.AutomationProperties.SetName(_filtersDd, "Filters");
        _filtersDd.MenuFactory = BuildContextFiltersMenu;
        // An injected service takes precedence over the hub here, while the memory feed below
        // checks the hub first.
        var cloud = _cloudSvc ?? _hub?.TryGet<IMemoryCloudService>();
        if (cloud != null)
        {
            _cloud = new ContextCloud(cloud, _project);
            // Cloud results re-render through the same handler as memory changes, which keeps the
            // scroll position.
            _cloud.Changed += OnMemoryChanged;
            _cloud.Reported += (t, err) => SetStatus(t, err ? GalsaTra.App.Controls.Tone.Danger : GalsaTra.App.Controls.Tone.Success);
            // The panel's own debounce: 250 ms after the last keystroke.
            _cloudTimer = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
            // The timer is created and wired here but not started; each tick stops it again, so
            // one burst of keystrokes leads to at most one search.
            _cloudTimer.Tick += (s, a) => CloudQueryTick();
            _cloud.Fetch("", ""); // the panel above its local results at start
        }
        var chronicle = _chronicleSvc ?? _hub?.TryGet<IChronicleService>();
        if (chronicle != null)
        {
            _chron = new ChronicleView(chronicle, _project);
            // Redraws only after the first build and while neither _editing nor a memory edit is
            // active, so an open editor is not rebuilt under the user.
            _chron.Changed += () => { if (_loaded && !_editing && _memEditing == null) Render(); };
            // The view, not the backing, opens the drawer this tab's brief link asked for.
            _chron.OpenDrawer = (title, build, copy, key) => { PlaceDrawer(); _drawer.Open(title, build, copy, "Copy the file", key); };
            // Load runs after the Changed handler is attached, so any change it raises triggers
            // the redraw rule above.
            _chron.Load();
        }
        // One agent-memory feed behind all of this surface's hosts (the manage sheets,
        // the Plan rows) and the dashboard: an injected fake shows exactly once, where
        // a second construction path used to double every message.
        var mem = _hub?.TryGet<IAgentMemoryService>() ?? _memorySvc;
        if (mem == null) return; // standalone preview without the memory service
        _mem = new ContextMemory(mem, _project);
        // Settled changes re-render the whole surface, while text arrivals only patch rows and, at
        // most, the detail panel.
        _mem.Changed += OnMemoryChanged;
        _mem.TextArrived += OnMemoryText;
        // Created only on this path, so without a memory service MemoryQueryPending stays false.
        _memTimer = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(250) };
        _memTimer.Tick += (s, a) => MemoryQueryTick();
        _mem.Reported += (t, err) =>
        {
            if (!err) _memEditing = null; // success: the mode ends, the listing says the rest
            SetStatus(t, err ? GalsaTra.App.Controls.Tone.Danger : GalsaTra.App.Controls.Tone.Success);
        };
        // Called last, after every handler above is attached.
        _mem.Start(); // entries, and Deferred when every chat is off
    }

    /// <summary>Searches the memory service when the debounce window ended with a
    /// change since the last search (the same rule the sync path used: text while
    /// typing, entry-level on commit).</summary>
    internal void MemoryQueryTick()
    {
        // Stopping first makes each debounce window fire at most once; NeedsSearch skips the
        // search when nothing changed since the last one.
        _memTimer?.Stop();
        if (_mem != null && _mem.NeedsSearch(_searchBox.Query)) _mem.Search(_searchBox.Query);
    }

    /// <summary>A search waiting on its debounce window (test-reachable state the
    /// headless runs cannot derive from the field contents).</summary>
    internal bool MemoryQueryPending { get { return _memTimer != null && _memTimer.IsEnabled; } }

    /// <summary>All four orthogonal filters, in the contract's one order.</summary>
    private System.Collections.Generic.List<ContextEntry> ContextFilter(string agent)
    {
        // The agent is a parameter rather than _ctxAgent, so the Agents menu can count entries
        // with every filter applied except the agent. Memory search hits for the query are passed
        // along, and are null without a memory service.
        return ContextModel.Filter(_ctxAll, _searchBox.Query, agent, _ctxType, _ctxPeriod,
            ContextNow(), _mem?.HitsFor(_searchBox.Query));
    }

    /// <summary>A memory's full text arrived: the resolved rows already on screen (the
    /// detail panel holds them without waiting for a search) are updated in place.</summary>
    private void OnMemoryText(AgentMemoryEntry m)
    {
        // Matches by reference rather than by name: only rows built from this exact entry object
        // get the new text, and every such row is updated.
        foreach (var e in _ctxAll) if (object.ReferenceEquals(e.Memory, m)) e.Text = m.Content;
        // Redraws the detail only when the selected row shows this very memory and the detail
        // panel exists.
        if (_loaded && SelectedEntry is not null && object.ReferenceEquals(SelectedEntry.Memory, m) && ContextDetail != null) RenderContextDetail();
    }

    /// <summary>The feed's settled picture changed (store reload, search result, or an
    /// answered command): re-render, keeping the scroll.</summary>
    private void OnMemoryChanged()
    {
        if (!_loaded) return; // the queues arrived before the first build: its Render makes the picture
        // The offset is captured before Render and restored after it, so a redraw caused by the
        // feed does not move the user's place.
        var scroll = _scroll.Offset;
        Render();
        _scroll.Offset = scroll;
    }

    /// <summary>Holds the agent (empty = All agents) and re-lists.</summary>
    public void PickContextAgent(string a)
    {
        // Null is treated as All agents. An unchanged value skips the render, and this comparison
        // is ordinal and case-sensitive, unlike the menu's checkmark test.
        a = a ?? "";
        if (_ctxAgent == a) return;
        _ctxAgent = a;
        Render();
    }

    /// <summary>
    /// Same rules as PickContextAgent: null becomes All types, and an unchanged value does nothing;
    /// a new type can also change CloudKind.
    /// </summary>
    public void PickContextType(string t)
    {
        t = t ?? "";
        if (_ctxType == t) return;
        _ctxType = t;
        Render();
    }

    public void PickContextPeriod(int p)
    {
        // Out-of-range indices and re-picking the current period are both ignored; 0 is the
        // no-filter value that the period chip's close sends.
        if (p < 0 || p >= ContextModel.PeriodLabels.Length || _ctxPeriod == p) return;
        _ctxPeriod = p;
        Render();
    }

    /// <summary>Clears every filter and, when the search holds text, the search too,
    /// then re-lists. Chips go away, Filters shows no count.</summary>
    public void ClearContextFilters()
    {
        _ctxAgent = "";
        _ctxType = "";
        _ctxPeriod = 0;
        // Written only when text exists; the chips' Clear all leaves the search alone, so only
        // this path empties it.
        if (_searchBox.Query.Length > 0) _searchBox.Query = "";
        Render();
    }

    /// <summary>
    /// Counts only what the Filters dropdown owns. Example: a type set with period 2 gives 2, while
    /// an agent alone gives 0 because it has its own dropdown.
    /// </summary>
    private int ContextFilterCount { get { return (_ctxType.Length > 0 ? 1 : 0) + (_ctxPeriod > 0 ? 1 : 0); } }

    /// <summary>
    /// Includes the agent, so it is true in the agent-only case where ContextFilterCount is 0.
    /// </summary>
    private bool ContextFiltered { get { return _ctxAgent.Length > 0 || _ctxType.Length > 0 || _ctxPeriod > 0; } }

    /// <summary>One item of a Context dropdown's menu: the picker's pick-later
    /// idiom (menu commands run after it closes).</summary>
    private static Avalonia.Controls.MenuItem CtxItem(string header, System.Action? click, bool? check = null)
    {
        var mi = new Avalonia.Controls.MenuItem
        {
            Header = header,
            FontSize = 14,
        };
        // A radio toggle is set only when a check state is passed; header items such as Type and
        // Period get none.
        if (check.HasValue) { mi.ToggleType = Avalonia.Controls.MenuItemToggleType.Radio; mi.IsChecked = check.Value; }
        // Posting queues the action on the UI thread instead of running it inside the click
        // handler, so it runs after the menu's own click handling ends.
        if (click != null) mi.Click += (s, e) => Dispatcher.UIThread.Post(click);
        return mi;
    }

    private static Avalonia.Controls.ContextMenu CtxMenu()
    {
        return new Avalonia.Controls.ContextMenu
        {
            Background = Mx.B(Tokens.Bg),
            BorderBrush = Mx.B(Tokens.Border),
            BorderThickness = new Thickness(1),
        };
    }

    /// <summary>The Agents menu: All agents first, then every present entry agent
    /// with its count, plus the selected name with a zero count when the filters
    /// have emptied its list.</summary>
    internal Avalonia.Controls.ContextMenu BuildContextAgentsMenu()
    {
        var m = CtxMenu();
        // Counts come from the list filtered by search, type and period with no agent applied, so
        // each agent's number is the row count picking that agent would show.
        var forAll = ContextFilter("");
        m.Items.Add(CtxItem("All agents  (" + forAll.Count + ")", () => PickContextAgent(""), _ctxAgent.Length == 0));
        var rows = ContextModel.Agents(forAll);
        // Example: agent X is picked, then a type filter removes all of X's entries; X is appended
        // with 0 so the checked item stays in the menu. The match is case-insensitive.
        if (_ctxAgent.Length > 0 && !rows.Any(a => string.Equals(a.Key, _ctxAgent, System.StringComparison.OrdinalIgnoreCase)))
            rows.Add(new System.Collections.Generic.KeyValuePair<string, int>(_ctxAgent, 0));
        // The separator appears only when at least one agent row follows All agents.
        if (rows.Count > 0) m.Items.Add(new Avalonia.Controls.Separator());
        foreach (var a in rows)
        {
            var name = a.Key;
            m.Items.Add(CtxItem(name + "  (" + a.Value + ")", () => PickContextAgent(name), string.Equals(_ctxAgent, name, System.StringComparison.OrdinalIgnoreCase)));
        }
        return m;
    }

    /// <summary>The Filters menu: Type submenu (radio: All types + the kinds),
    /// Period submenu (radio: every period label). Checkmarks show the committed
    /// values; each pick re-lists.</summary>
    internal Avalonia.Controls.ContextMenu BuildContextFiltersMenu()
    {
        var m = CtxMenu();
        // Has no action; it only heads the submenu of type items.
        var type = CtxItem("Type", null);
        type.Items.Add(CtxItem("All types", () => PickContextType(""), _ctxType.Length == 0));
        type.Items.Add(new Avalonia.Controls.Separator());
        foreach (var t in ContextModel.Types)
        {
            var tt = t;
            type.Items.Add(CtxItem(ContextModel.TypeMenuLabel(tt), () => PickContextType(tt), _ctxType == tt));
        }
        var period = CtxItem("Period", null);
        for (int i = 0; i < ContextModel.PeriodLabels.Length; i++)
        {
            // A per-iteration copy: a for loop's index is one shared variable, so capturing i
            // directly would give every item the final index.
            int ii = i;
            // the checkmark shows the COMMITTED value, as sorting did (BT-CTX-BUILD-002)
            period.Items.Add(CtxItem(ContextModel.PeriodLabels[i], () => PickContextPeriod(ii), _ctxPeriod == ii));
        }
        m.Items.Add(type);
        m.Items.Add(period);
        return m;
    }

    /// <summary>Puts the heading and its buttons on one row when wide, else on two lines.</summary>
    private void PlaceHeading(StackPanel btns, bool wide)
    {
        if (wide)
        {
            // Wide: heading and buttons split the row the way the window did
            // (star and auto columns size in layout, not in a measure-time form).
            var hg = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            hg.Children.Add(HeadingBlock);
            Grid.SetColumn(btns, 1);
            hg.Children.Add(btns);
            _content.Children.Add(hg);
        }
        else
        {
            // Narrow: heading first, then the actions on a line of their own at
            // the left. Rebuilt per width: once this surface is wide enough the
            // heading and buttons split the row again.
            _content.Children.Add(HeadingBlock);
            btns.Margin = new Thickness(0, 16, 0, 0);
            btns.HorizontalAlignment = HorizontalAlignment.Left;
            _content.Children.Add(btns);
        }
    }

    private void LayoutContextHeader(double w)
    {
        // A new heading block is made on every call and replaces the public reference.
        HeadingBlock = Mx.Text(ManifestText.ContextHeading, 22, Tokens.Heading, FontWeight.Bold);
        HeadingBlock.VerticalAlignment = VerticalAlignment.Center;
        // Rules count only after load, so before load this call creates no Copy rules link.
        bool rulesShown = _loaded && ManifestProtocol.RuleCount(_items) > 0;
        if (rulesShown) CopyRulesLink = new TextLink("Copy rules", () => CopyAllRules()); // EXACTLY the rule lines
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        btns.VerticalAlignment = VerticalAlignment.Center;
        btns.HorizontalAlignment = HorizontalAlignment.Right;
        if (CopyRulesLink != null) btns.Children.Add(CopyRulesLink);
        btns.Children.Add(PrimaryButton);
        PrimaryButton.VerticalAlignment = VerticalAlignment.Center;
        // Fit test: heading + 24 + buttons, where buttons are primary label + 50, plus 24 + Copy
        // rules label when rules exist. Example: 180, 90 and 80 give 180 + 24 + 140 + 104 = 448,
        // so the row splits only when w is at least 448.
        double h1 = Mx.TextWidth(ManifestText.ContextHeading, 22, FontWeight.Bold);
        double need = Mx.TextWidth(ManifestText.PrimaryText(_kind), 14, Tokens.MediumWeight) + 50
            + (rulesShown ? 24 + Mx.TextWidth("Copy rules", 14, Tokens.MediumWeight) : 0);
        PlaceHeading(btns, h1 + 24 + need <= w);
        // Reset before the loaded check, so the load screen never keeps a subtitle from an earlier
        // pass.
        SubtitleBlock = null;
        if (!_loaded) return;
        SubtitleBlock = MutedLine(
            "What every agent receives when it opens this project: the rules people write, which always apply in every environment, and what the agents learned while working, which is experience, not a rule.", w);
        SubtitleBlock.Margin = new Thickness(0, 16, 0, 0);
        _content.Children.Add(SubtitleBlock);
    }

    /// <summary>Above the rows: search, Agents, Filters (16 gaps) on one line when the
    /// search keeps at least 200 of width; otherwise the search on its own line and
    /// the two dropdowns wrapped below it. Then the active filter chips.</summary>
    private void ContextToolbar(double w)
    {
        double gap = 16;
        // The shared dropdowns are relabelled from the filter fields on each pass, and Active
        // marks those holding a filter.
        _agentsDd.Text = _ctxAgent.Length > 0 ? _ctxAgent : "All agents";
        _agentsDd.Active = _ctxAgent.Length > 0;
        _filtersDd.Text = ContextModel.FiltersLabel(ContextFilterCount);
        _filtersDd.Active = ContextFilterCount > 0;
        // Detached from last pass's panel because a control can sit in only one panel at a time,
        // and both are added to a new one below.
        foreach (Avalonia.Controls.Control host in new Avalonia.Controls.Control[] { _agentsDd, _filtersDd })
        {
            var hp = host.Parent as Avalonia.Controls.Panel;
            if (hp != null) hp.Children.Remove(host);
        }
        // Agents is capped at 220 or the available width, whichever is smaller.
        _agentsDd.MaxWidth = System.Math.Min(220, w);
        _filtersDd.MaxWidth = w; // each dropdown clips itself to what its line can hold (BT-CTX4-004)
        // Natural widths are read after the caps and pinned, so the sum below matches what is
        // drawn.
        double drW = _agentsDd.NaturalWidth, ddW = _filtersDd.NaturalWidth;
        _agentsDd.Width = drW; _filtersDd.Width = ddW;
        _searchBox.Margin = new Thickness(0);
        _searchBox.HorizontalAlignment = HorizontalAlignment.Left;
        _searchBox.VerticalAlignment = VerticalAlignment.Center;
        // Example: w 700 with dropdowns 150 and 100 leaves 700 - 150 - 100 - 32 = 418, enough for
        // one line; w 400 leaves 118, so the stacked form is used.
        double searchSpace = w - drW - ddW - 2 * gap;
        if (searchSpace >= 200)
        {
            // The search never grows past SearchWidthNarrow, even when more room is free.
            _searchBox.ExpandedWidth = System.Math.Min(SearchWidthNarrow, searchSpace);
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap };
            line.Tag = "context-toolbar";
            line.Children.Add(_searchBox);
            line.Children.Add(_agentsDd);
            line.Children.Add(_filtersDd);
            _content.Children.Add(line);
        }
        else
        {
            // Stacked: below 640 the search spans the full width; at 640 and above it takes
            // SearchWidthNarrow, still capped by w.
            _searchBox.ExpandedWidth = w < 640 ? w : System.Math.Min(SearchWidthNarrow, w);
            var stack = new StackPanel { Spacing = 12 };
            stack.Tag = "context-toolbar";
            stack.Children.Add(_searchBox);
            var dds = new Avalonia.Controls.WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = gap, LineSpacing = 12 };
            dds.Children.Add(_agentsDd);
            dds.Children.Add(_filtersDd);
            stack.Children.Add(dds);
            _content.Children.Add(stack);
        }
        // Cleared first, so the property is null whenever no chip is drawn.
        ContextChips = null;
        var chips = new System.Collections.Generic.List<GalsaTra.App.Areas.Timeline.ActChip>();
        // Each chip removes only its own filter through the matching Pick method; the agent chip
        // shows the agent name as stored.
        if (_ctxAgent.Length > 0) chips.Add(new GalsaTra.App.Areas.Timeline.ActChip(_ctxAgent, _ctxAgent, () => PickContextAgent("")) { Tag = "chip:agent" });
        if (_ctxType.Length > 0) { var lbl = ContextModel.TypeMenuLabel(_ctxType); chips.Add(new GalsaTra.App.Areas.Timeline.ActChip(lbl, lbl, () => PickContextType("")) { Tag = "chip:type" }); }
        // A period chip appears only for a nonzero index, because 0 is the no-filter label.
        if (_ctxPeriod > 0) { var lbl = ContextModel.PeriodLabels[_ctxPeriod]; chips.Add(new GalsaTra.App.Areas.Timeline.ActChip(lbl, lbl, () => PickContextPeriod(0)) { Tag = "chip:period" }); }
        if (chips.Count > 0)
        {
            ContextChips = new Avalonia.Controls.WrapPanel { Orientation = Orientation.Horizontal };
            ContextChips.Margin = new Thickness(0, 12, 0, 0);
            ContextChips.MaxWidth = w;
            foreach (var c in chips) ContextChips.Children.Add(c);
            // Clear all appears only with two or more chips; with a single chip, its own close
            // does the same.
            if (chips.Count > 1)
            {
                ContextChips.Children.Add(new GalsaTra.App.Areas.Timeline.ActLink("Clear all", () =>
                {
                    // Resets the three filters directly and renders once, keeping the search text,
                    // unlike ClearContextFilters.
                    _ctxAgent = ""; _ctxType = ""; _ctxPeriod = 0; Render();
                }, 14) { Margin = new Thickness(4, 3, 0, 0) });
            }
            Avalonia.Automation.AutomationProperties.SetName(ContextChips, "Active filters");
            _content.Children.Add(ContextChips);
        }
    }
}
