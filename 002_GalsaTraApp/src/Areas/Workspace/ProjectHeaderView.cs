/*
 * Builds the project workspace header as a vertical stack of three rows: a back breadcrumb, a
 * TitleRow carrying the name, connection status and ⋯ menu, and a TabStrip. The header paints at
 * once from the owner's last-known summary, then starts an async fetch whose task is exposed as
 * Ready. Each later fetch, triggered by registry or unread signals while attached, replaces Ready.
 * Apply is the single repaint path: it stores the summary, sets the status, rebuilds the
 * role-filtered tabs with badges and tips, and may redirect away from Context. The menu is rebuilt
 * from the stored summary on every open, and marking read edits that summary locally before
 * repainting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Services.Observation;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// The Project workspace header: ◀ Projects breadcrumb, the awaited site name with
/// its ⋯ settings menu, the connection state, and the tab strip -- specs/project-view.md
/// section 4. The breadcrumb returns to the Projects list (§14). The strip is
/// role-filtered: Connections only for the owner, Chats hidden solo (§5).
/// Synchronous first paint from Projects' last-known record.
/// </summary>
internal sealed class ProjectHeaderView : StackPanel
{
    /// <summary>Tab display order.</summary>
    internal static readonly string[] StripOrder =
    {
        "Overview", "Coworking", "Planning", "Context", "Chats",
        "Activity", "Insights", "Connections", "Settings",
    };

    /// <summary>The unread section a badge rides on -- "" for tabs without one.</summary>
    internal static string SectionOf(string tab) => tab switch
    {
        "Planning" => "planning",
        "Context" => "environment",
        "Chats" => "syndication",
        "Activity" => "activity",
        _ => "",
    };

    /// <summary>The tabs the strip shows for a project (section 5). Connections is
    /// owner-only, Chats needs a conversation, and Context follows the rules' visibility.</summary>
    internal static List<string> StripTabs(bool owner, bool conversations)
    {
        var tabs = new List<string>();
        foreach (var t in StripOrder)
        {
            // Filtering keeps StripOrder's sequence. For example, a non-owner on a solo project
            // gets the list without Connections and Chats, and gets Context only if ProjectPages
            // allows the rules page for that role.
            if (t == "Connections" && !owner) continue;
            if (t == "Chats" && !conversations) continue;
            if (t == "Context" && !ProjectPages.TabVisibleTo(ProjectPages.Rules, owner)) continue;
            tabs.Add(t);
        }
        return tabs;
    }

    private readonly IServiceHub _hub;
    /// <summary>
    /// _owner, _svc and _nav may each be null; every use checks first, so the header still paints
    /// without them.
    /// </summary>
    private readonly ProjectHeader? _owner;
    private readonly IWorkspaceService? _svc;
    private readonly INavigator? _nav;
    private readonly string _project;
    private readonly string _active;
    private readonly Border _crumbIcon;
    private readonly TextBlock _crumbSep;
    private readonly TextBlock _crumb;
    private readonly TitleRow _title;
    private readonly TabStrip _strip;
    /// <summary>
    /// The summary last passed to Apply, which may be a failed reading or null; the menu and the
    /// MarkAll methods read it instead of fetching.
    /// </summary>
    private ProjectSummary? _info;

    public ProjectHeaderView(IServiceHub hub, ProjectHeader? owner, string project, string activeTab)
    {
        _hub = hub;
        _owner = owner;
        // Null arguments fall back to an empty project and the Overview tab, so the string
        // comparisons below never see null.
        _project = project ?? "";
        _active = activeTab ?? "Overview";
        _svc = hub.TryGet<IWorkspaceService>();
        _nav = hub.TryGet<INavigator>();
        Tag = "project-header:" + _project;

        // ◀ Projects breadcrumb (§4): the back icon rests muted and takes the
        // primary colour on hover; the project's name follows after a slash.
        var crumbRow = new StackPanel { Orientation = Orientation.Horizontal,
            Height = 28, VerticalAlignment = VerticalAlignment.Top };
        Border back = new Border { Background = Brushes.Transparent,
            Padding = new Thickness(2),
            Margin = new Thickness(-2, 0, 0, 0),
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = true,
            VerticalAlignment = VerticalAlignment.Top, Tag = "crumb-icon" };
        _crumbIcon = WsUi.AreaIcon("project", Tokens.Muted, 18);
        _crumbIcon.Height = 15;
        // The crop applies only when the icon's mask is an ImageBrush. For a 100×100 bitmap
        // CrumbInkRect yields (0.08, 0.16, 0.84, 0.68) relative; it yields the whole image when
        // the pixel size is unknown.
        if (_crumbIcon.OpacityMask is ImageBrush arrowInk)
            arrowInk.SourceRect = CrumbInkRect(WsUi.AreaBitmap("project"));
        back.Child = _crumbIcon;
        WsUi.AutomationName(back, "Back to Projects");
        WsUi.Tip(back, "Back to Projects");
        back.PointerEntered += (_, _) => WsUi.Recolor(_crumbIcon, Tokens.Primary);
        back.PointerExited += (_, _) => WsUi.Recolor(_crumbIcon, Tokens.Muted);
        back.PointerReleased += (_, _) => BackToProjects();
        back.KeyDown += (_, e) =>
        {
            // Marking the key handled keeps Enter or Space from also reaching ancestors after the
            // navigation.
            if (e.Key is Key.Enter or Key.Space) { e.Handled = true; BackToProjects(); }
        };
        crumbRow.Children.Add(back);
        _crumbSep = new TextBlock { Text = "/", FontSize = 14, Foreground = WsUi.B(Tokens.Muted),
            Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Top };
        _crumb = new TextBlock { Text = _project, FontSize = 14, Foreground = WsUi.B(Tokens.Muted),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Top };
        crumbRow.Children.Add(_crumbSep);
        crumbRow.Children.Add(_crumb);
        Children.Add(crumbRow);

        // ⋯ menu + the awaited site name with its live connection state (§4).
        _title = new TitleRow(_project, BuildMenu);
        Children.Add(_title);

        _strip = new TabStrip(OpenTab) { Margin = new Thickness(0, 14, 0, 0) };
        Children.Add(_strip);

        // Paints before fetching. With no owner or no remembered record, Apply(null) shows the
        // unknown state and computes the tabs as if the viewer owned a non-solo project.
        Apply(_owner?.Last(_project));
        // Assigned after the first paint. Without a service, Load returns at once and Ready is
        // already complete.
        Ready = Load();

        // Registry changes (pairing/unpairing from this site or elsewhere) re-paint the
        // Connections tab and its status (section 5a, 10). Subscribed while attached;
        // the detach/attach pair keeps a single handler.
        AttachedToVisualTree += (_, _) =>
        {
            ShellBackgroundSignals.RegistryChanged -= OnRegistryChanged;
            ShellBackgroundSignals.RegistryChanged += OnRegistryChanged;
        };
        DetachedFromVisualTree += (_, _) => ShellBackgroundSignals.RegistryChanged -= OnRegistryChanged;

        // This project's unread counters changed -- re-fetch so the badges and the
        // ⋯ menu's mark-all row move without a navigation (design 07). The overview round
        // brings every project's fresh counts. Same attach hygiene as RegistryChanged.
        AttachedToVisualTree += (_, _) =>
        {
            LiveSignals.UnreadChanged -= OnUnreadChanged;
            LiveSignals.UnreadChanged += OnUnreadChanged;
            ObservationSignals.OverviewApplied -= OnOverviewApplied;
            ObservationSignals.OverviewApplied += OnOverviewApplied;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            LiveSignals.UnreadChanged -= OnUnreadChanged;
            ObservationSignals.OverviewApplied -= OnOverviewApplied;
        };
    }

    /// <summary>
    /// The breadcrumb's crop view -- the rect of the arrow's ink relative to the
    /// bitmap, so the mask clip covers just the ink and the button's padding is
    /// geometric for any site's bitmap (design 02).
    /// Whole-extent fill when the asset can't be measured yet.
    /// </summary>
    internal static Avalonia.RelativeRect CrumbInkRect(Bitmap? bmp) =>
        bmp is { PixelSize: { Width: > 0, Height: > 0 } } pix
            ? new Avalonia.RelativeRect(8.0 / pix.PixelSize.Width, 16.0 / pix.PixelSize.Height,
                84.0 / pix.PixelSize.Width, 68.0 / pix.PixelSize.Height, Avalonia.RelativeUnit.Relative)
            : Avalonia.RelativeRect.Fill;

    /// <summary>The breadcrumb's arrow glyph.</summary>
    internal Border CrumbIcon => _crumbIcon;

    /// <summary>The breadcrumb's padded hit slot (ink mask clips inside it).</summary>
    internal Border? CrumbHost => _crumbIcon.Parent as Border;

    /// <summary>
    /// Not filtered by project: any registry change reloads. Posting keeps Load and Apply on the UI
    /// thread whatever thread raises the signal, and the new fetch replaces Ready.
    /// </summary>
    private void OnRegistryChanged() => Dispatcher.UIThread.Post(() => Ready = Load());

    private void OnUnreadChanged(string? site)
    {
        // Case-insensitive match on the site; a null site never equals the non-null _project, so
        // it is ignored.
        if (!string.Equals(site, _project, StringComparison.OrdinalIgnoreCase)) return;
        // Counted on the raising thread, before the posted reload runs.
        UnreadReloads++;
        Dispatcher.UIThread.Post(() => Ready = Load());
    }

    private void OnOverviewApplied() => OnUnreadChanged(_project);

    /// <summary>Re-fetches for a changed unread counter (diagnostics).</summary>
    internal int UnreadReloads { get; private set; }

    /// <summary>The project column, so the header's ◀ and ⋯ sit over the rows and
    /// the body alike (section 4).</summary>
    internal static Thickness ColumnFor(double width) => WsColumn.MarginFor(width);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Children are measured in the column between the margins; for example, width 800 with
        // margins 100 and 100 gives 600.
        var m = ColumnFor(availableSize.Width);
        var unbounded = double.IsInfinity(availableSize.Width);
        var inner = unbounded ? double.PositiveInfinity : Math.Max(0, availableSize.Width - m.Left - m.Right);
        var d = base.MeasureOverride(new Size(inner, availableSize.Height));
        // With unbounded width the margins are added back to the children's width; otherwise the
        // full available width is claimed.
        return new Size(unbounded ? d.Width + m.Left + m.Right : availableSize.Width, d.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var m = ColumnFor(finalSize.Width);
        var cw = Math.Max(0, finalSize.Width - m.Left - m.Right);
        double y = 0;
        // Stacks visible children top to bottom at their desired heights, each spanning the column
        // width, so hidden children take no space.
        foreach (var child in Children)
        {
            if (!child.IsVisible) continue;
            var h = child.DesiredSize.Height;
            child.Arrange(new Rect(m.Left, y, cw, h));
            y += h;
        }
        return finalSize;
    }

    // -- model ---------------------------------------------------------------

    private async Task Load()
    {
        if (_svc is null) return;
        ProjectSummary info;
        // Any exception becomes a failed summary carrying the message, so Ready never faults and
        // Apply still runs.
        try { info = await _svc.GetProjectAsync(_project); }
        catch (Exception e) { info = new ProjectSummary { Ok = false, Error = e.Message, Site = _project }; }
        // A null result leaves the header exactly as it was.
        if (info is null) return;
        if (info.Ok) _owner?.Remember(info);              // a failed refresh never clobbers a good reading
        // A failed reading falls back to the remembered summary; the failed summary itself paints
        // only when nothing was remembered.
        Apply(info.Ok ? info : (_owner?.Last(_project) ?? info));
    }

    private void Apply(ProjectSummary? s)
    {
        _info = s;
        // Without a summary the state is Unknown. The tabs are then computed as for an owner of a
        // non-solo project, so nothing is hidden for lack of data.
        var state = s is not null ? s.Conn : ConnState.Unknown;
        _title.SetStatus(WsText.ConnLabel(state), WsUi.ConnColor(state));
        var tabs = StripTabs(s is null || s.IsOwner, s is null || !s.Solo);
        var badges = new Dictionary<string, string>();
        var tips = new Dictionary<string, string>();
        foreach (var t in tabs)
        {
            var sec = SectionOf(t);
            int count = 0;
            bool capped = false;
            // Only tabs with an unread section get a badge entry, and only once a summary exists.
            if (sec.Length > 0 && s is not null)
            {
                // The active tab keeps count 0 and capped false; every other sectioned tab reads
                // BadgeOf for its section.
                if (!string.Equals(t, _active, StringComparison.Ordinal))
                    count = s.BadgeOf(sec, out capped);     // own tab: its designed attention summary
                badges[t] = WsText.Badge(count, capped);
            }
            // Tips are computed for every tab, but only non-empty ones are passed to the strip.
            var tip = WsText.TabTip(t, count, capped);
            if (tip.Length > 0) tips[t] = tip;
        }
        _strip.SetTabs(tabs, _active, badges, tips);
        // Defense in depth: a stale pair can persist for a moment after its role
        // changed elsewhere. Only while Context is ON SCREEN -- a deferred restore
        // of an older context must not evict the header of whatever is showing now.
        if (s is { Ok: true } && string.Equals(_active, "Context", StringComparison.Ordinal)
            && !ProjectPages.TabVisibleTo(ProjectPages.Rules, s.IsOwner)
            && _nav is not null)
        {
            ContextRedirects++;
            // The project name is captured for the posted callback.
            var p = _project;
            Dispatcher.UIThread.Post(() =>
            {
                if (string.Equals(_nav.CurrentTitle, "Context", StringComparison.Ordinal))
                    ProjectPages.Open(_nav, ProjectPages.Overview, p);
            });
        }
    }

    /// <summary>Corrections to a just-restored Context the role says is not this pair's.</summary>
    internal int ContextRedirects { get; private set; }

    /// <summary>The awaited site name -- plain text (§4).</summary>
    internal string Project => _project;

    /// <summary>
    /// Does nothing when no navigator was registered.
    /// </summary>
    private void BackToProjects() => _nav?.Open("Projects", null, null);

    /// <summary>The tab this header was opened on.</summary>
    internal string ActiveTab => _active;
    internal string StatusText => _title.StatusText;
    internal TabStrip Strip => _strip;
    internal TitleRow Title => _title;

    /// <summary>The last reading, for the harness and the menu's actions (no fetch).</summary>
    internal ProjectSummary? Info => _info;

    /// <summary>The latest header fetch.</summary>
    internal Task Ready { get; private set; }

    private void OpenTab(string label)
    {
        if (_nav is null) return;
        // Matches ProjectPages.Tabs by label; an unknown label, or no navigator, does nothing.
        var to = ProjectPages.Tabs.FirstOrDefault(t => t.Label == label);
        if (to is not null) ProjectPages.Open(_nav, to, _project);
    }

    /// <summary>
    /// The unread the active tab's ⋯ menu row would claim (design 08 "Affects") and
    /// whether any of it is larger than the number shown. Same scope as the marking
    /// itself: the overview claims every section (the conversation section only when
    /// the project isn't solo), an own tab exactly its section.
    /// </summary>
    internal int MarkAllCount(out bool capped)
    {
        capped = false;
        if (_info is null) return 0;
        bool conv = !_info.Solo;
        // Overview scopes to every section in UnreadSections.All, dropping syndication for solo
        // projects. Any other tab scopes to its own section, or to nothing when it has none.
        var scope = _active == "Overview"
            ? UnreadSections.All.Where(x => conv || x != "syndication")
            : new[] { SectionOf(_active) }.Where(x => x.Length > 0);
        int n = 0;
        foreach (var sec in scope)
        {
            // Missing, zero or negative counts are skipped and cannot set capped. Example:
            // Overview on a non-solo project with planning 3, activity 0 and a capped syndication
            // 2 returns 5 with capped true.
            if (!_info.Unread.TryGetValue(sec, out int c) || c <= 0) continue;
            n += c;
            if (_info.Capped.Contains(sec)) capped = true;
        }
        return n;
    }

    /// <summary>Sections the menu item claims (diagnostics; same scoping as MarkAllCount).</summary>
    internal string[] MarkAllSections()
    {
        // Unlike MarkAllCount, a missing summary counts as non-solo here, so Overview claims
        // syndication too.
        bool conv = _info is null || !_info.Solo;
        if (_active == "Overview")
            return UnreadSections.All.Where(x => conv || x != "syndication").ToArray();
        var sec = SectionOf(_active);
        // A tab without a section claims an empty array.
        return sec.Length > 0 ? new[] { sec } : new string[0];
    }

    internal List<MenuItem> BuildMenu()
    {
        var items = new List<MenuItem>();
        var settings = new MenuItem { Header = "Project settings" };
        settings.Click += (_, _) => OpenTab("Settings");
        items.Add(settings);
        var copy = new MenuItem { Header = "Copy project information" };
        copy.Click += async (_, _) => await CopyInfo();
        items.Add(copy);
        // Offered only while the active scope has unread (design 08).
        int count = MarkAllCount(out var capped);
        if (count > 0)
        {
            var mark = new MenuItem { Header = "Mark all as read" };
            WsUi.Tip(mark, WsText.MarkAllTip(count, capped, _active, _active == "Overview",
                _info is null || !_info.Solo));
            mark.Click += async (_, _) => await MarkAllRead();
            items.Add(mark);
        }
        return items;
    }

    /// <summary>
    /// Marks this project's attention as read (design 08): the active tab's
    /// section, or every claimed one from the overview, then repaints the badges.
    /// </summary>
    internal async Task MarkAllRead()
    {
        if (_svc is null) return;
        var secs = MarkAllSections();
        // Sends exactly the sections MarkAllSections reports, even when no summary has arrived
        // yet.
        var res = await _svc.MarkAllReadAsync(_project, secs);
        // Only on success are the sections dropped from the stored summary's Unread, Capped and
        // the tab badges BadgeOf reads first. Apply then repaints from that edited summary without
        // refetching; a failed result leaves the badges as they were.
        if (res is { Ok: true } && _info is not null)
        {
            foreach (var s in secs) { _info.Unread.Remove(s); _info.Capped.Remove(s); _info.Badges.Remove(s); _info.BadgeCapped.Remove(s); }
            Apply(_info);
        }
    }

    /// <summary>The text last put on the clipboard; null when the copy failed.</summary>
    internal string? LastCopied { get; private set; }

    internal async Task CopyInfo()
    {
        // Without a service the bare project name is copied instead of the fetched text.
        var text = _svc is not null ? await _svc.GetProjectInfoTextAsync(_project) : _project;
        bool ok = false;
        try
        {
            // A missing top level or clipboard counts as a failure, as does any exception from the
            // write.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } cb)
            {
                await cb.SetTextAsync(text ?? "");
                ok = true;
            }
        }
        catch { ok = false; }
        // Holds the copied text only after a successful write; a failure resets it to null.
        LastCopied = ok ? text : null;
        // A failed copy names the cause and the retry (design 11).
        Toast.Show(this, ok ? "Project information copied"
            : "Couldn't copy: the clipboard is busy. Try again.",
            ok ? Tone.Success : Tone.Warning, TimeSpan.FromMilliseconds(1800));
    }
}

/// <summary>
/// The ⋯ / name / status row laid out as a horizontal stack and its vertical
/// recovery (section 15): one line while everything fits; when it cannot, the
/// name takes one ellipsized line and the status drops beneath it with the ⋯ at
/// the row's right edge.
/// </summary>
internal sealed class TitleRow : Panel
{
    private readonly TextBlock _name;
    private readonly ContentControl _statusHost;
    private readonly Border _menu;
    private readonly Border _menuIcon;
    /// <summary>
    /// Called on every menu open rather than once, so the items track the owning header's state.
    /// </summary>
    private readonly Func<List<MenuItem>> _menuItems;
    private Control? _status;

    internal bool Stacked { get; private set; }
    internal double NameSize => _name.FontSize;
    internal string StatusText => _statusText;
    internal Border MenuButton => _menu;
    private string _statusText = "";
    public TitleRow(string name, Func<List<MenuItem>> menuItems)
    {
        _menuItems = menuItems;
        // The starting font size is provisional; MeasureOverride sets the final size on every
        // pass.
        _name = new TextBlock { Text = name ?? "", FontSize = 27,
            FontWeight = FontWeight.Bold, Foreground = WsUi.B(Tokens.Heading),
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        Children.Add(_name);
        _statusHost = new ContentControl();
        Children.Add(_statusHost);
        _menu = new Border { Width = 32, Height = 28, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = true, Tag = "project-menu" };
        _menuIcon = WsUi.AreaIcon("menu", Tokens.Muted, 20);
        // A square glyph in the fixed box stays square however wide the tap target
        // stretches the host.
        _menuIcon.HorizontalAlignment = HorizontalAlignment.Center;
        _menuIcon.VerticalAlignment = VerticalAlignment.Center;
        _menu.Child = _menuIcon;
        WsUi.AutomationName(_menu, "Project settings");
        WsUi.Tip(_menu, "Project settings");
        _menu.PointerEntered += (_, _) => WsUi.Recolor(_menuIcon, Tokens.Primary);
        _menu.PointerExited += (_, _) => WsUi.Recolor(_menuIcon, Tokens.Muted);
        _menu.PointerReleased += (_, _) => OpenMenu();
        _menu.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space) { e.Handled = true; OpenMenu(); }
        };
        Children.Add(_menu);
    }

    internal void SetStatus(string text, Color dot)
    {
        _statusText = text ?? "";
        // An empty label shows no status at all, and its leading gap goes with it.
        _status = _statusText.Length > 0
            ? WsUi.Status(_statusText, dot, 14, false) : null;
        // Replacing the content and invalidating measure lets the one-line or stacked choice be
        // re-evaluated with the new status width.
        _statusHost.Content = _status;
        InvalidateMeasure();
    }

    internal void OpenMenu()
    {
        // A new ContextMenu is built for each open from the callback's items, and it opens under
        // the ⋯ box, aligned to its right edge.
        var cm = new ContextMenu { ItemsSource = _menuItems() };
        cm.Placement = PlacementMode.BottomEdgeAlignedRight;
        cm.Open(_menu);
    }

    private double NameWidth(double size)
    {
        // Changes the name's font size as a side effect and measures without a width limit;
        // MeasureOverride always sets the final size afterwards.
        _name.FontSize = size;
        _name.Measure(Size.Infinity);
        return _name.DesiredSize.Width;
    }

    protected override Size MeasureOverride(Size available)
    {
        // An unbounded width is treated as 1200, and that width is also what the row reports.
        double w = double.IsInfinity(available.Width) ? 1200 : available.Width;
        bool wide = w >= 640;
        _statusHost.Measure(Size.Infinity);
        _menu.Measure(Size.Infinity);
        bool haveStatus = _statusText.Length > 0;
        // Status costs its measured width plus a 15 px gap; an empty status costs nothing.
        double statusW = haveStatus ? 15 + _statusHost.DesiredSize.Width : 0;
        // The name's one-line budget: the width less the ⋯ slot, its gap and the status.
        double budget = w - 26 - 16 - statusW;
        // Rows narrower than 640 only ever try size 22; wide rows try 27 first.
        double fit = wide ? 27 : 22;
        // Example: width 800 with a status 85 wide gives statusW 100 and budget 658. A name 700
        // wide at 27 fails; if it measures at most 658 at 22, the row stays on one line at 22.
        bool single = NameWidth(fit) <= budget;
        if (!single && wide && NameWidth(22) <= budget)
        {
            fit = 22;
            single = true;
        }
        Stacked = !single;
        // A stacked name may overhang the row by 2 px, and keeps at least 60 px.
        double stackedW = Math.Max(60, w + 2);
        // A stacked wide row also drops to 22 when the name at 27 exceeds the stacked width; past
        // that the name ellipsizes.
        if (Stacked && NameWidth(fit) > stackedW && wide) fit = 22;
        _name.FontSize = fit;
        _name.Measure(new Size(Stacked ? stackedW : budget, double.PositiveInfinity));
        double nameH = _name.DesiredSize.Height;
        double statusH = haveStatus ? _statusHost.DesiredSize.Height : 0;
        // Stacked height is the name, a 4 px gap and a line at least 28 high; a single line is at
        // least 28 high.
        double h = Stacked ? nameH + 4
            + Math.Max(statusH, 28) : Math.Max(nameH, 28);
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double w = final.Width;
        // The 32-wide menu box starts 26 from the right edge, so it overhangs that edge by 6 px.
        double menuLeft = w - 26;
        double nameH = _name.DesiredSize.Height;
        // The name sits 2 px left of the column; the ⋯ keeps its right-edge slot.
        double nameW = Math.Min(_name.DesiredSize.Width, Stacked ? w + 2
            : menuLeft - 16);
        _name.Arrange(new Rect(-2, 0, nameW, nameH));
        if (Stacked)
        {
            // Second line at the row's left edge, vertically centered with
            // the ⋯ on the line's height.
            double rowH = Math.Max(_statusHost.DesiredSize.Height, 28);
            double rowY = nameH + 4;
            _statusHost.Arrange(new Rect(0, rowY
                + (rowH - _statusHost.DesiredSize.Height) / 2, _statusHost.DesiredSize.Width, _statusHost.DesiredSize.Height));
            _menu.Arrange(new Rect(menuLeft, rowY + (rowH - 28) / 2, 32, 28));
        }
        else
        {
            // Status after a fixed leading space; status and ⋯ sit 2 px below the name's center.
            _statusHost.Arrange(new Rect(-2 + nameW + 15, (nameH - _statusHost.DesiredSize.Height) / 2 + 2,
                _statusHost.DesiredSize.Width, _statusHost.DesiredSize.Height));
            _menu.Arrange(new Rect(menuLeft, (nameH - 28) / 2 + 2, 32, 28));
        }
        return final;
    }
}
