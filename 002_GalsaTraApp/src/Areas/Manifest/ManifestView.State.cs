/*
 * The state half of the manifest page: the fields the other ManifestView files read, the
 * constructor that builds the page's fixed frame (a scrolling content column under a side drawer,
 * with one shared search box), and the loops that keep it current. Reload lists the plan or the
 * rules through IManifestService and hands the pending requests of ManifestRequests to the page;
 * LoadSuggestions keeps the planning suggestions; Render rebuilds the column from scratch for the
 * page's width. _gen moves when the session changes, so an answer to a call started under another
 * session or project is dropped by Stale; _loadSeq does the same for overlapping list reloads.
 * Live signals, unread signals and session changes arrive on any thread and are posted to the UI
 * thread before they touch the page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest;

internal sealed partial class ManifestView : Grid
{
    /// <summary>Widest the Planning chips get, and what the chronicle leaves of the viewport height.</summary>
    internal const double SearchWidth = 240;

    /// <summary>The Context search's widest, and the list column's height in the narrow layout.</summary>
    internal const double SearchWidthNarrow = 400;

    /// <summary>What the loading box leaves of the viewport for the heading above it.</summary>
    internal const double LoadingBoxReserve = 200;

    /// <summary>Above this many items the filter typing is debounced instead of rendered per key.</summary>
    internal const int TypingFrom = 150;

    /// <summary>The content column never grows past this, whatever the window.</summary>
    private const double ColumnMax = 1200;

    private readonly PlanKind _kind;
    private readonly IServiceHub? _hub;
    private readonly IManifestService _svc;
    private readonly ManifestRequests? _requests;
    private readonly IAgentMemoryService? _memorySvc;
    private readonly IMemoryCloudService? _cloudSvc;
    private readonly IChronicleService? _chronicleSvc;
    /// <summary>The "New" dots; live mode only, so null in sample mode.</summary>
    private readonly IManifestUnread? _unread;
    private string _project;

    // The fixed frame: the page layer holds the scrolling column and, above it, the drawer.
    private readonly Grid _pageLayer;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _content;
    private readonly ManifestDrawer _drawer;
    private readonly ManifestSearchBox _searchBox;
    private readonly DispatcherTimer _typing;

    // The list as the last good answer gave it.
    private List<PlanItem> _items = new List<PlanItem>();
    private int _revision;
    private int _retiredTotal;
    private bool _loaded;
    private string _loadError = "";
    /// <summary>Moves when the session changes: every answer started before it is stale.</summary>
    private int _gen;
    /// <summary>Moves with every list reload, so only the latest one applies.</summary>
    private int _loadSeq;
    private string _status = "";
    private Tone _statusTone = Tone.Primary;
    private bool _busy;
    private bool _editing;
    private bool _livePending;
    private bool _inRender;
    private double _laidW, _laidH;
    private int _seq;

    // Planning filters.
    private string _filter = "NOW";
    private string _category = "";
    private string _applies = "";
    private bool _onlyBlocked;
    private bool _segFocus;
    private LazyRows? _planLazy;
    private readonly HashSet<string> _voting = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>The plan rows made so far, in the order their chunks were made.</summary>
    public List<ManifestRow> Rows { get; } = new List<ManifestRow>();

    // The drawer's mode.
    private string? _openItemId;
    private bool _sugOpen, _dismissedOpen, _retiredOpen;

    // Suggestions.
    private SuggestionList? _sugs;
    private bool _sugRefreshing;
    private readonly HashSet<string> _sugWhy = new HashSet<string>(StringComparer.Ordinal);

    // Dismissed suggestions.
    private List<DismissedSuggestion> _disItems = new List<DismissedSuggestion>();
    private bool _disLoaded, _disLoading;
    private string _disError = "", _disNote = "", _disConfirmId = "";
    private int _disDeleted, _disGen;
    private readonly HashSet<string> _disBusy = new HashSet<string>(StringComparer.Ordinal);

    // Removed rules.
    private RetiredRulesList? _retired;
    private bool _retLoading;
    private int _retGen;

    public ManifestView(PlanKind kind, IServiceHub hub, IManifestService svc, string project, ManifestRequests requests,
        IAgentMemoryService? memorySvc, IMemoryCloudService? cloudSvc, IChronicleService? chronicleSvc)
    {
        _kind = kind;
        _hub = hub;
        _svc = svc;
        _project = project ?? "";
        _requests = requests;
        _memorySvc = memorySvc;
        _cloudSvc = cloudSvc;
        _chronicleSvc = chronicleSvc;
        _unread = hub?.TryGet<IManifestUnread>();
        Focusable = true;

        _searchBox = new ManifestSearchBox(ManifestText.SearchPlaceholder(kind));
        _searchBox.QueryChanged += OnFilterChanged;
        // With the drawer open, Escape in the box is the page's: the key reaches KeyDown below.
        _searchBox.EscapeGoesToPage = OnDrawerOpenQuery;
        _typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _typing.Tick += OnTypingDue;

        _content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        _scroll = new ScrollViewer
        {
            Content = _content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        _drawer = new ManifestDrawer();
        // However the drawer closes (button, Escape, outside click), its mode goes with it.
        _drawer.Closed += () => { _openItemId = null; _sugOpen = _dismissedOpen = _retiredOpen = false; };
        _pageLayer = new Grid();
        _pageLayer.Children.Add(_scroll);
        _pageLayer.Children.Add(_drawer);
        Children.Add(_pageLayer);

        _ctxAll = new List<ContextEntry>();
        _ctxShown = new List<ContextEntry>();
        _ctxBarHost = new Border();
        _detailHost = new Border();

        PrimaryButton = new Button { Content = ManifestText.PrimaryText(kind) };
        PrimaryButton.Classes.Add("primary");
        PrimaryButton.Click += (_, _) => OnPrimary();

        AttachedToVisualTree += OnAttach;
        DetachedFromVisualTree += OnDetach;
        SizeChanged += OnGridSizeChanged;
        KeyDown += ManifestView_KeyDown;

        if (!IsPlan) InitContext();
        Render();
        FirstLoad = LoadFirst();
    }

    /// <summary>Planning, as opposed to the rules and memories of Context.</summary>
    private bool IsPlan => _kind == PlanKind.Planning;

    /// <summary>The page's width: the laid-out width, or a desktop default before the first layout.</summary>
    private double PageWidth => Bounds.Width > 0 ? Bounds.Width : 1000;

    /// <summary>The Planning search's width in the room left for it: never below a readable box.</summary>
    private static double SearchFit(double room)
        => Math.Max(ManifestSearchBox.MinReadableWidth, Math.Min(SearchWidthNarrow, room));

    /// <summary>The search is offered once the plan is long enough to need one, or while it holds a query.</summary>
    private static bool PlanSearchOffered(int count, string q) => count > 5 || (q ?? "").Length > 0;

    private static TextBlock MutedLine(string text, double w)
    {
        var t = Mx.Text(text, 14, Tokens.Muted, FontWeight.Normal);
        t.MaxWidth = w;
        t.HorizontalAlignment = HorizontalAlignment.Left;
        return t;
    }

    private static Control Spacer(double h) => new Border { Height = h };

    /// <summary>A call started under generation gen for project is stale once either moved on.</summary>
    private bool Stale(int gen, string project)
        => gen != _gen || !string.Equals(project, _project, StringComparison.OrdinalIgnoreCase);

    /// <summary>The line above the content: a success, a warning or an error. Shown by the next Render.</summary>
    private void SetStatus(string text, Tone tone)
    {
        _status = text ?? "";
        _statusTone = tone;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        PrimaryButton.IsEnabled = !busy;
    }

    private void OnPrimary()
    {
        if (_busy) return;
        if (IsPlan) _ = OpenPlanEditor(null, null, null, null, null);
        else _ = OpenRuleEditor(null, null, null, null);
    }

    // ------------------------------------ loading ------------------------------------

    /// <summary>Paints what the session already holds, then asks the server.</summary>
    private async Task LoadFirst()
    {
        if (_svc.SignedIn)
        {
            PlanListResult? peek = null;
            try { peek = await _svc.PeekListAsync(_project, _kind); } catch { }
            // A reload that answered first wins over the cache.
            if (peek != null && peek.Ok && !_loaded) Apply(peek);
        }
        await Reload(null, Tone.Primary);
        if (IsPlan) await LoadSuggestions(false);
    }

    private void Apply(PlanListResult r)
    {
        _items = r.Items ?? new List<PlanItem>();
        _revision = r.Revision;
        _retiredTotal = r.RetiredTotal;
        _loaded = true;
        _loadError = "";
        Render();
    }

    /// <summary>
    /// Lists the page again. A failure before anything loaded becomes the error card; after, the
    /// list stays and the status says why. message, when given, is the status the reload leaves.
    /// </summary>
    private async Task Reload(string? message, Tone tone)
    {
        var seq = ++_loadSeq;
        var gen = _gen;
        var project = _project;
        if (!_svc.SignedIn)
        {
            _loaded = false;
            _items = new List<PlanItem>();
            _loadError = ManifestText.SignInToRead(_kind);
            Render();
            return;
        }
        PlanListResult r;
        try { r = await _svc.ListAsync(project, _kind); }
        catch (Exception e) { r = new PlanListResult { Error = e.Message }; }
        if (seq != _loadSeq || Stale(gen, project)) return;
        if (r == null || !r.Ok)
        {
            var err = r != null && r.Error.Length > 0 ? r.Error : ManifestProtocol.TransportError;
            if (_loaded) SetStatus(err, Tone.Danger);
            else _loadError = err;
            Render();
            return;
        }
        if (message != null) SetStatus(message, tone);
        Apply(r);
        TakeRequests();
        if (_drawer.IsOpen) RenderDrawer();
    }

    /// <summary>What another part of the app asked this page to show: a filter, an item, a prefilled new one.</summary>
    private void TakeRequests()
    {
        var p = _requests?.Take(_kind, _project);
        if (p == null) return;
        if (!string.IsNullOrEmpty(p.Filter))
        {
            // Blocked is a narrowing of the plans in progress, not a status segment of its own.
            if (p.Filter == "BLOCKED") { _filter = "NOW"; _onlyBlocked = true; }
            else { _filter = p.Filter; _onlyBlocked = false; }
            Render();
        }
        if (!string.IsNullOrEmpty(p.OpenId))
        {
            var it = _items.Find(x => x.Id == p.OpenId || (x.ShortCode.Length > 0 && string.Equals(x.ShortCode, p.OpenId, StringComparison.OrdinalIgnoreCase)));
            if (it != null) OpenItem(it);
        }
        if (p.Prefill)
        {
            if (IsPlan) _ = OpenPlanEditor(null, null, p.Title, p.Description, p.OnSaved);
            else _ = OpenRuleEditor(null, p.Title, p.Description, p.OnSaved);
        }
    }

    /// <summary>
    /// The planning suggestions. The first look at a project in this run asks the server to
    /// refresh them; later looks list what it has, unless refresh asks again.
    /// </summary>
    private async Task LoadSuggestions(bool refresh)
    {
        if (!IsPlan || !_svc.SignedIn || _project.Length == 0) return;
        var project = _project;
        var gen = _gen;
        bool ai = refresh;
        lock (_sugRefreshed) { if (_sugRefreshed.Add(project)) ai = true; }
        SuggestionFetches++;
        if (ai) { SuggestionRefreshes++; _sugRefreshing = true; SuggestionsChanged(); }
        SuggestionList r;
        try { r = await _svc.SuggestionsAsync(project, "planning", ai); }
        catch (Exception e) { r = new SuggestionList { Error = e.Message }; }
        if (Stale(gen, project)) return;
        if (ai) _sugRefreshing = false;
        // A failed answer does not blank suggestions already shown: the status says why instead.
        if (r != null && (r.Ok || _sugs == null || !_sugs.Ok)) _sugs = r;
        else if (r != null) SetStatus(r.Error, Tone.Warning);
        Render();
        SuggestionsChanged();
    }

    /// <summary>Redraws the suggestions level of the drawer, when that is what it shows.</summary>
    private void SuggestionsChanged()
    {
        if (_drawer.IsOpen && _sugOpen && !_dismissedOpen && !_retiredOpen && _openItemId == null) _drawer.Rebuild();
    }

    // ------------------------------------ rendering ------------------------------------

    /// <summary>Rebuilds the column for the page's width: heading, status, then the state or the list.</summary>
    private void Render()
    {
        if (_inRender) return;
        _inRender = true;
        try
        {
            Renders++;
            // Taking the search box out of its panel drops its keyboard focus: a render while the
            // user types in it (each keystroke with few items) gives the focus and caret back below.
            bool typing = _searchBox.Box.IsFocused;
            int caret = _searchBox.Box.CaretIndex;
            _content.Children.Clear();
            // The shared search box and primary button sit in last pass's panels: a control has one parent.
            foreach (var c in new Control[] { _searchBox, PrimaryButton })
                if (c.Parent is Panel old) old.Children.Remove(c);
            Rows.Clear();
            _planLazy = null;
            var pw = PageWidth;
            var gutter = Mx.Gutter(pw);
            var w = Math.Max(120, Math.Min(ColumnMax, pw - 2 * gutter));
            _content.Width = w;
            _content.Margin = new Thickness(gutter, Mx.TopGap, gutter, 40);
            _laidW = Bounds.Width;
            _laidH = Bounds.Height;
            CopyRulesLink = null;
            SuggestionsLink = null;
            if (IsPlan) LayoutPlanHeader(w); else LayoutContextHeader(w);
            _content.Children.Add(Spacer(Mx.HeaderToContent));
            StatusAlert = null;
            if (_status.Length > 0)
            {
                StatusAlert = AlertBox.Create(_status, _statusTone);
                StatusAlert.Margin = new Thickness(0, 0, 0, 20);
                StatusAlert.MaxWidth = w;
                _content.Children.Add(StatusAlert);
            }
            LoadingBox = null;
            if (!_loaded) RenderState(w);
            else if (IsPlan) RenderPlanning(w);
            else RenderContext(w);
            if (typing && _searchBox.Parent != null) { _searchBox.Box.Focus(); _searchBox.Box.CaretIndex = caret; }
        }
        finally { _inRender = false; }
    }

    /// <summary>The loading box while the page waits for its first answer; null otherwise.</summary>
    public Control? LoadingBox { get; private set; }

    /// <summary>Planning's heading: the title, the suggestions link and Add plan, then the subtitle.</summary>
    private void LayoutPlanHeader(double w)
    {
        HeadingBlock = Mx.Text(ManifestText.PlanHeading, 22, Tokens.Heading, FontWeight.Bold);
        HeadingBlock.VerticalAlignment = VerticalAlignment.Center;
        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var sugText = ManifestText.SuggestionsText(_sugs is { Ok: true } ? _sugs.Items.Count : 0);
        if (_loaded)
        {
            SuggestionsLink = new TextLink(sugText, ToggleSuggestions) { VerticalAlignment = VerticalAlignment.Center };
            btns.Children.Add(SuggestionsLink);
        }
        btns.Children.Add(PrimaryButton);
        PrimaryButton.VerticalAlignment = VerticalAlignment.Center;
        double need = Mx.TextWidth(ManifestText.PrimaryText(_kind), 14, Tokens.MediumWeight) + 50
            + (_loaded ? 24 + Mx.TextWidth(sugText, 14, Tokens.MediumWeight) : 0);
        PlaceHeading(btns, Mx.TextWidth(ManifestText.PlanHeading, 22, FontWeight.Bold) + 24 + need <= w);
        SubtitleBlock = null;
        if (!_loaded) return;
        SubtitleBlock = MutedLine(ManifestText.PlanSubtitle, w);
        SubtitleBlock.Margin = new Thickness(0, 16, 0, 0);
        _content.Children.Add(SubtitleBlock);
    }

    /// <summary>One row of the Context list; memories carry their pick box when they can be corrected.</summary>
    private Control BuildContextRow(ContextEntry ce, DateTime now)
    {
        var canPick = _mem != null && _mem.CanCorrect;
        PickBox? box = null;
        if (ce.IsMemory && canPick)
        {
            var name = ce.Memory!.Name;
            box = new PickBox(null, _mem!.IsSelected(name), "Select " + ce.Title);
            var b = box;
            b.CheckedChanged += () =>
            {
                // A pass that syncs the boxes to the selection must not feed back into it.
                if (_syncingBoxes) return;
                _mem!.SetSelected(name, b.IsChecked);
                DrawContextBar();
            };
            _rowBoxes[name] = box;
        }
        // Every row keeps the box column while memories are listed, so the titles line up.
        var reserve = canPick && _ctxShown.Exists(e => e.IsMemory);
        var unread = ce.IsRule && ce.Rule != null && IsUnreadItem(ce.Rule.Id);
        var row = new ContextRow(ce, ce.Key == _ctxSel, unread, box, reserve,
            r => SelectEntry(r.Entry.Key, true), MoveSelection, now);
        ContextRows.Add(row);
        return row;
    }

    // ------------------------------------ filters ------------------------------------

    private void PickFilter(string key)
    {
        if (string.IsNullOrEmpty(key) || key == _filter) return;
        _filter = key;
        Render();
        // The keyboard stays on the strip that moved it.
        if (_segFocus) { try { StateStrip?.Focus(); } catch { } }
    }

    private void PickCategory(string key)
    {
        key ??= "";
        if (key == _category) return;
        _category = key;
        Render();
    }

    private void PickApplies(string key)
    {
        key ??= "";
        if (key == _applies) return;
        _applies = key;
        Render();
    }

    private void ClearBlocked()
    {
        _onlyBlocked = false;
        Render();
    }

    // ------------------------------------ unread and live ------------------------------------

    private bool IsUnreadItem(string id)
    {
        if (_unread == null || string.IsNullOrEmpty(id)) return false;
        try { return _unread.IsUnread(_project, _kind, id); } catch { return false; }
    }

    /// <summary>The dots changed: redraw them where they are, keeping the scroll.</summary>
    private void RefreshUnread()
    {
        UnreadRenders++;
        if (IsPlan) { foreach (var r in Rows) r.SetUnread(IsUnreadItem(r.Item.Id)); return; }
        foreach (var r in ContextRows)
            if (r.Entry.IsRule && r.Entry.Rule != null) r.SetUnread(IsUnreadItem(r.Entry.Rule.Id));
    }

    private void OnUnreadSignal(string site)
    {
        if (!string.Equals(site, _project, StringComparison.OrdinalIgnoreCase)) return;
        Dispatcher.UIThread.Post(RefreshUnread);
    }

    /// <summary>Only this page's section of this project: planning for Planning, environment for Context.</summary>
    private void OnLiveSection(LiveChange c)
    {
        if (c == null || !string.Equals(c.Site, _project, StringComparison.OrdinalIgnoreCase)) return;
        if (c.Section != (IsPlan ? "planning" : "environment")) return;
        Dispatcher.UIThread.Post(LiveRefresh);
    }

    /// <summary>Lists again for a change made elsewhere; while an editor is open it waits for it.</summary>
    private void LiveRefresh()
    {
        if (_editing) { _livePending = true; return; }
        LiveFetches++;
        _ = LiveReload();
    }

    private async Task LiveReload()
    {
        var off = _scroll.Offset;
        await Reload(null, Tone.Primary);
        LiveRenders++;
        _scroll.Offset = off;
    }

    /// <summary>Signing in, out or as someone else: every answer in flight is stale, and the page lists again.</summary>
    private void OnSessionAnyThread(object? s, CoreSessionChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            SessionChanges++;
            _gen++;
            _sugs = null;
            _retired = null;
            ResetDismissed();
            _drawer.Close();
            _ = LoadFirst();
        });
    }

    private void Unhook()
    {
        LiveSignals.SectionChanged -= OnLiveSection;
        LiveSignals.UnreadChanged -= OnUnreadSignal;
        CoreBoot.SessionChanged -= OnSessionAnyThread;
    }
}
