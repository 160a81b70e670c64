/*
 * Shows a project's knowledge base in two columns: the left holds the list of source files or one
 * open source, the right holds the generated manual. Load reads the document and then, only when
 * that document is visible, the sources, and redraws both sides. The selection, update and
 * AI-switch actions call the service and then either redraw with a note or reload. Two counters
 * guard every await: _gen drops the results of loads and actions once a newer load or Reset has
 * happened, and _readGen does the same for opening sources. Every draw rebuilds its controls and
 * refills the lists of interactive parts, so a reference kept from an earlier draw goes stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>Chronicle inside the project: the original sources on the left and the maintained manual on the right.</summary>
/// <remarks>
/// A 3/7 splitter shares the width (remembered while the view stays open) and
/// each side scrolls on its own.
/// </remarks>
internal sealed class ChronicleView : Border
{
    /// <summary>Below this width the two columns stack: the document goes under the sources.</summary>
    /// <remarks>
    /// Below this width they share one column instead, each side keeping its own scroll.
    /// </remarks>
    public const double NarrowBelow = 760;

    /// <summary>
    /// Every read and write goes through this service. When a call throws, its exception message
    /// becomes the error that is displayed.
    /// </summary>
    private readonly IChronicleService _svc;
    /// <summary>
    /// The project that every service call uses. It is never null, because both the constructor and
    /// SetProject turn null into empty.
    /// </summary>
    private string _project;
    /// <summary>
    /// Load generation. LoadCore and Reset raise it, and each async step compares it with the value
    /// captured before its await, dropping its result if it has changed. Example: a Select started
    /// at 4 whose reply arrives after a Load has raised the counter to 5 is ignored, note included.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Read generation, kept apart from _gen so that opening a source never cancels a load. Read
    /// raises it per call, and CloseDocument and Reset raise it so that a pending read lands
    /// nowhere.
    /// </summary>
    private int _readGen;
    /// <summary>
    /// Whether the last width given to Place was below NarrowBelow. Build runs again only when this
    /// flips.
    /// </summary>
    private bool _narrow;
    /// <summary>
    /// The trimmed search text. Empty means no filter.
    /// </summary>
    private string _query = "";

    // The reader open now, and the citation point it was opened on.
    private ChronicleText _open;
    /// <summary>
    /// The citation range of the open reader, or null when the file was opened without one.
    /// DrawOpen highlights it, and Read compares its document to skip a refetch.
    /// </summary>
    private ChronicleRef _openRef;
    /// <summary>
    /// True while a source read is pending. The list is not redrawn then, so neither search typing
    /// nor a finished load can replace the loading panel.
    /// </summary>
    private bool _reading;

    /// <summary>
    /// The two column hosts live as long as the view. Build moves them into each new grid, and the
    /// draw methods only swap their Child.
    /// </summary>
    private readonly Border _left = new() { Tag = "chronicle-left" };
    private readonly Border _right = new() { Tag = "chronicle-right" };
    /// <summary>
    /// Star weights of the two columns, 3 to 7 by default. Build reads the dragged values back
    /// before it replaces the grid.
    /// </summary>
    private double _leftShare = 3;
    private double _rightShare = 7;

    /// <summary>Loaded when both the manual and the sources were read.</summary>
    public Task Loaded { get; private set; } = Task.CompletedTask;
    /// <summary>Loaded when a source was read.</summary>
    public Task LastRead { get; private set; } = Task.CompletedTask;
    /// <summary>Loaded when the entries of the expanded file are read.</summary>
    internal Task EntriesLoaded { get; private set; } = Task.CompletedTask;

    /// <summary>What the document is, read from the server.</summary>
    public ChronicleDoc Doc { get; private set; }
    /// <summary>
    /// Sources read together with the document. This stays null when the document is not Visible,
    /// and DrawList then draws an empty list.
    /// </summary>
    public ChronicleSources Sources { get; private set; }

    /// <summary>A message for the owner, set after an action. Reset clears it.</summary>
    public string Note { get; private set; } = "";

    // Interactive parts the acceptance tests reach for.
    // When set, opening a source uses the app drawer instead of the left column.
    internal System.Action<string,System.Func<double,Avalonia.Controls.Control>,System.Func<string>,string> OpenDrawer;
    /// <summary>
    /// The highlighted range in the reader or the drawer, or null when there is none. Each draw
    /// resets it before building.
    /// </summary>
    internal Border Highlight { get; private set; }
    internal ChronicleText OpenSource => _open;
    internal TextLink BackLink { get; private set; }
    internal TextLink UpdateLink { get; private set; }
    internal TextLink AiLink { get; private set; }
    internal LazyRows Body { get; private set; }
    internal Grid Columns { get; private set; }
    internal Control DrawerContent { get; private set; }
    /// <summary>
    /// Citation links of the manual, each paired with its number. DrawRight clears the list and
    /// Block refills it.
    /// </summary>
    internal readonly List<KeyValuePair<int, TextLink>> Citations = new();
    internal readonly List<TextLink> RegistryLinks = new();
    /// <summary>
    /// These lists are cleared and refilled on every list draw. Row adds to them when LazyRows
    /// builds it, so they hold only the rows built so far.
    /// </summary>
    internal readonly List<Border> SourceRows = new();
    internal readonly List<PickBox> SourceBoxes = new();
    internal readonly List<PickBox> EntryBoxes = new();
    /// <summary>TextBox behind the search field: its text is the rows filter.</summary>
    private readonly TextBox _search;
    /// <summary>
    /// Id of the file whose entries are expanded, or null. Only one file is expanded at a time.
    /// </summary>
    private string _entriesOf;
    /// <summary>
    /// The entries of that file. This is null while they are being read, which draws the reading
    /// placeholder.
    /// </summary>
    internal ChronicleEntries Entries { get; private set; }
    internal TextLink SelectAllLink { get; private set; }
    internal TextLink DeselectAllLink { get; private set; }

    public ChronicleView(IChronicleService svc, string project)
    {
        _svc = svc;
        _project = project ?? "";
        Tag = "chronicle";
        _search = new TextBox
        {
            Watermark = "Search sources",
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 8),
        };
        AutomationProperties.SetName(_search, "Search sources");
        // Typing redraws the list only when no reader is open or loading. Otherwise the filter is
        // kept and applied at the next list draw.
        _search.TextChanged += (s, e) =>
        {
            _query = (_search.Text ?? "").Trim();
            if (_open == null && !_reading) DrawList();
        };
        // Builds the wide layout, because _narrow starts false. Both columns stay empty until the
        // first Load finishes.
        Build();
    }

    /// <summary>
    /// False before the first load, after Reset, and when the server reports that the document is
    /// not visible.
    /// </summary>
    public bool Available => Doc is { Visible: true };

    public void SetProject(string p)
    {
        // A null project counts as empty, so switching between null and empty does nothing.
        if ((p ?? "") == _project) return;
        _project = p ?? "";
        // Reset runs before Load so that results still in flight for the old project are dropped
        // by their generation checks.
        Reset();
        Load();
    }

    /// <summary>
    /// Forget the loaded document, the open source and the note: the next Load
    /// starts clean.
    /// </summary>
    public void Reset()
    {
        // Raising both counters makes every load, action or read already awaiting give up. The
        // controls already drawn stay as they are until the next draw.
        _gen++;
        _readGen++;
        Doc = null;
        Sources = null;
        _open = null;
        _openRef = null;
        _reading = false;
        Note = "";
        _entriesOf = null;
        Entries = null;
    }

    /// <summary>Event fired when the document or sources are loaded.</summary>
    public event Action Changed;

    /// <summary>
    /// The task is kept in Loaded so callers can await the whole load, including a load that an
    /// action started.
    /// </summary>
    public void Load() => Loaded = LoadCore();

    private async Task LoadCore()
    {
        // Raised before the first await, so a later Load or Reset makes this one give up at either
        // check below.
        int gen = ++_gen;
        // The project is captured so that both calls ask for the same one even if SetProject runs
        // between them.
        string p = _project;
        ChronicleSources s = null;
        ChronicleDoc d;
        // A thrown call becomes a document carrying its message as Error, so the failure goes
        // through the same checks as a failed reply.
        try { d = await _svc.ViewAsync(p); }
        catch (Exception ex) { d = new ChronicleDoc { Error = ex.Message }; }
        if (gen != _gen) return;
        // Sources are read only for a visible document. Otherwise s stays null and the list draws
        // empty.
        if (d != null && d.Visible)
        {
            try { s = await _svc.SourcesAsync(p); }
            catch (Exception ex) { s = new ChronicleSources { Error = ex.Message }; }
            if (gen != _gen) return;
        }
        // A transient failure on a refresh must not destroy a document that is
        // already on screen, drawer included: keep it and say nothing.
        if (d != null && !d.Ok && Doc != null && Doc.Ok && d.Code != "ERR_OWNER_ONLY") return;
        // Execution reaches here with a good reply, with no good document on screen, or with the
        // owner-only code, which replaces even a good document. Example: a refresh that fails with
        // a network error while a good document is shown changes nothing and raises no Changed. A
        // failure with ERR_OWNER_ONLY stores the failed document, and DrawRight then empties the
        // right column.
        Doc = d;
        Sources = s;
        // When the load finishes, an open reader or the loading panel is not replaced by the list.
        DrawRight();
        if (_open == null && !_reading) DrawList();
        // Raised only after both sides have been redrawn.
        Changed?.Invoke();
    }

    // The width decides the layout: split at 3/7 on desktop, one stacked column below 760 points.
    public void Place(double width, double height)
    {
        // Example: a width of 700 is narrow and 760 is wide. Build runs only when the mode
        // changes, so repeated resizes within one mode just update the heights.
        bool narrow = width < NarrowBelow;
        if (narrow != _narrow) { _narrow = narrow; Build(); }
        // In wide mode the heights follow the host, so each column scrolls inside it. In narrow
        // mode NaN leaves the height to the content, and the list is capped at 360.
        _left.Height = narrow ? double.NaN : height;
        _left.MaxHeight = narrow ? 360 : double.PositiveInfinity;
        _right.Height = narrow ? double.NaN : height;
    }

    private void Build()
    {
        // A control can sit in only one panel at a time, so the hosts are detached from the old
        // grid before the new one takes them.
        foreach (Border b in new[] { _left, _right })
            if (b.Parent is Panel p) p.Children.Remove(b);
        // Keep the split the user dragged when the layout rebuilds (narrow toggle).
        if (Columns is { ColumnDefinitions.Count: 3 })
            if (Columns.ColumnDefinitions[0].Width.IsStar)
            {
                // Only a wide layout with star widths has shares to save. In narrow mode the last
                // wide shares are kept, so going narrow and then wide again restores the dragged
                // split.
                _leftShare = Columns.ColumnDefinitions[0].Width.Value;
                _rightShare = Columns.ColumnDefinitions[2].Width.Value;
            }
        var g = new Grid { Tag = "chronicle-columns" };
        Columns = g;
        if (_narrow)
        {
            // Narrow: one column, with the sources in row 0 and the manual below in row 1, given
            // top padding.
            g.RowDefinitions = new RowDefinitions("Auto,Auto");
            Grid.SetColumn(_right, 0);
            Grid.SetRow(_right, 1);
            _right.Padding = new Thickness(0, 20, 0, 0);
            _left.Padding = new Thickness(0);
        }
        else
        {
            // Wide: the sources, a 9-pixel splitter column, then the manual, with minimum widths
            // of 200 and 320.
            g.ColumnDefinitions.Add(new ColumnDefinition(_leftShare, GridUnitType.Star) { MinWidth = 200 });
            g.ColumnDefinitions.Add(new ColumnDefinition(9, GridUnitType.Pixel));
            g.ColumnDefinitions.Add(new ColumnDefinition(_rightShare, GridUnitType.Star) { MinWidth = 320 });
            // The splitter is transparent and resizes the columns on either side of it. A separate
            // 1-pixel rule in the same column draws the line and ignores hits, so the drag reaches
            // the splitter.
            var split = new GridSplitter { ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Width = 9, Background = Brushes.Transparent, Tag = "chronicle-splitter", HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(split, "Resize the columns");
            var rule = new Border { Width = 1, Background = Mx.B(Tokens.BorderLight), HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false };
            Grid.SetColumn(rule, 1);
            Grid.SetColumn(split, 1);
            g.Children.Add(rule);
            g.Children.Add(split);
            // The row is reset to 0 because a narrow build put the manual in row 1.
            Grid.SetRow(_right, 0);
            Grid.SetColumn(_right, 2);
            _left.Padding = new Thickness(0, 0, 12, 0);
            _right.Padding = new Thickness(20, 0, 0, 0);
        }
        g.Children.Add(_left);
        g.Children.Add(_right);
        Child = g;
    }

    /// <summary>
    /// Horizontal scrolling is off so that content wraps to the column width.
    /// </summary>
    private static Control Scroll(Control c) => new ScrollViewer { Content = c, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };

    /// <summary>
    /// Pins the header at the top and lets the body fill the rest of the column and scroll below
    /// it.
    /// </summary>
    private void SetLeft(Control top, Control body)
    {
        var outer = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        outer.Children.Add(top);
        outer.Children.Add(body); // The last child fills the rest of the column.
        _left.Child = outer;
    }

    // Left column: the list of sources, filtered by the search box.
    private void DrawList()
    {
        // Every list draw starts with empty lists and cleared reader links, because all the
        // controls are rebuilt.
        SourceRows.Clear();
        SourceBoxes.Clear();
        EntryBoxes.Clear();
        Highlight = null;
        BackLink = null;
        SelectAllLink = null;
        DeselectAllLink = null;
        // Focus is read before the search box leaves the tree, because removing it loses the
        // focus. The focus is given back by a post to the UI thread, so it happens once the
        // rebuilt header is attached.
        bool focused = _search.IsKeyboardFocusWithin;
        // The search box moves between the top of the list and above an open reader.
        if (_search.Parent is Panel p) p.Children.Remove(_search);
        List<ChronicleSource> all = Sources != null ? Sources.Items : new List<ChronicleSource>();
        // The filter matches the query as a case-insensitive substring of "name author". A query
        // that spans the end of the name and the start of the author, across the space, also
        // matches.
        List<ChronicleSource> items = _query.Length == 0 ? all : all.Where(x => (x.Name + " " + x.Author).IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        var header = new StackPanel();
        var title = Mx.Text("Sources", 18, Tokens.Heading, FontWeight.Bold);
        title.Margin = new Thickness(0, 0, 0, 2);
        header.Children.Add(title);
        int selected = all.Count(x => x.Included);
        // Example: 12 files, of which 3 match the search and 10 are included, give "Original
        // Markdown files · 3 of 12 · 10 used in the manual". The used count is taken over all
        // files, not only the filtered ones.
        var count = Mx.Text("Original Markdown files · " + (items.Count == all.Count ? all.Count.ToString() : items.Count + " of " + all.Count) + (selected < all.Count ? " · " + selected + " used in the manual" : ""), 13, Tokens.Muted);
        count.Margin = new Thickness(0, 0, 0, 6);
        header.Children.Add(count);
        List<string> allIds = items.Select(x => x.Id).ToList();
        // Choosing needs a good reply with the select right and at least one file. The help text
        // shows whenever there are files, worded according to that right.
        bool canSel = Sources != null && Sources.Ok && Sources.CanSelect && all.Count > 0;
        if (Sources is { Ok: true } && all.Count > 0)
        {
            var help = Mx.Text(canSel ? "Tick the files the technical manual is written from. The choice is the same for everyone in the project." : "Reviewers, managers and the owner choose the files the manual is written from.", 13, Tokens.Muted);
            help.Margin = new Thickness(0, 0, 0, 6);
            help.Tag = "chronicle-select-help";
            header.Children.Add(help);
        }
        // Select all takes the FILTERED rows: with a search in place "All" means
        // those, not every file in the project.
        if (canSel)
        {
            // Both links send one request covering every filtered id. An empty filtered list makes
            // Select return without calling the service.
            SelectAllLink = new TextLink("Select all", () => _ = Select(allIds, true)) { Tag = "chronicle-select-all" };
            DeselectAllLink = new TextLink("Deselect all", () => _ = Select(allIds, false)) { Tag = "chronicle-deselect-all" };
            header.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, Margin = new Thickness(0, 0, 0, 10), Children = { SelectAllLink, DeselectAllLink } });
        }
        header.Children.Add(_search);
        // A failed sources reply shows its error under the search box, above an empty list.
        if (Sources is { Ok: false }) header.Children.Add(Mx.Text(Sources.Error, 14, Tokens.Text));
        // Each source row may expand an Entries drawer that resolves on its own.
        var rows = new List<Func<Control>>();
        foreach (ChronicleSource x in items)
        {
            var s = x;
            rows.Add(() => Row(s, canSel));
        }
        SetLeft(header, Scroll(new LazyRows(rows, 58) { Spacing = 2 }));
        // Give the focus back to the search box when it had it.
        if (focused) Avalonia.Threading.Dispatcher.UIThread.Post(() => _search.Focus());
    }

    // A source row: clicking it opens the file; the Entries link expands the
    // file's entries; with the right to choose, a box includes the file in the manual.
    private Control Row(ChronicleSource x, bool canSel)
    {
        // Name on the first line, then one meta line of author, date and at most one status.
        var text = new StackPanel { Spacing = 3 };
        text.Children.Add(Mx.Text(x.Name, 14, Tokens.Heading, Tokens.MediumWeight, 2));
        var bits = new List<string>();
        if (x.Author.Length > 0) bits.Add(x.Author);
        string d = Date(x.DocumentDate);
        if (d.Length > 0) bits.Add(d);
        // Only one status shows. Being left out of the manual comes first, then excluded entries,
        // then a state text other than DONE. Example: an included file with 1 excluded entry reads
        // "1 entry left out", and one with 3 reads "3 entries left out".
        if (!x.Included) bits.Add("Not used in the manual");
        else if (x.EntriesExcluded > 0) bits.Add(x.EntriesExcluded + (x.EntriesExcluded == 1 ? " entry" : " entries") + " left out");
        else if (x.State != "DONE" && ChronicleProtocol.StateText(x.State).Length > 0) bits.Add(ChronicleProtocol.StateText(x.State));
        string meta = string.Join(" · ", bits);
        text.Children.Add(Mx.Text(meta, 13, Tokens.Muted, maxLines: 2));
        var cell = new Border
        {
            Child = text,
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(0),
            Background = Brushes.Transparent,
            Focusable = true,
            Cursor = new Cursor(StandardCursorType.Hand),
            Tag = "chronicle-source",
        };
        // The accessible name repeats the meta line, so a screen reader also hears the status.
        AutomationProperties.SetName(cell, x.Name + ", " + meta);
        // Hover and focus tint the row; otherwise it stays transparent.
        Action style = () => cell.Background = (cell.IsPointerOver || cell.IsFocused) ? Mx.B(Tokens.MutedBg) : Brushes.Transparent;
        // One style action serves all four events, so the tint always reflects hover and focus
        // together.
        cell.PointerEntered += (s, e) => style();
        cell.PointerExited += (s, e) => style();
        cell.GotFocus += (s, e) => style();
        cell.LostFocus += (s, e) => style();
        // Only a release that began with a left press opens the file. Keyboard users open it with
        // Enter or Space.
        cell.PointerReleased += (s, e) => { if (e.InitialPressMouseButton == MouseButton.Left) { e.Handled = true; OpenDocument(x); } };
        cell.KeyDown += (s, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; OpenDocument(x); } };
        SourceRows.Add(cell);
        // The toggle label and the entries list both follow _entriesOf, so ToggleEntries only has
        // to redraw the list.
        bool open = _entriesOf == x.Id;
        var toggle = new TextLink(open ? "Hide entries" : "Entries", () => ToggleEntries(x.Id), false)
        {
            Tag = "chronicle-entries-toggle:" + x.Id,
            Margin = new Thickness(10, 0, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        var wrap = new StackPanel { Spacing = 0 };
        wrap.Children.Add(cell);
        wrap.Children.Add(toggle);
        if (open) wrap.Children.Add(EntryList(x));
        // Without the select right the row has no box column.
        if (!canSel) return wrap;
        var box = new PickBox("", x.Included, "Use " + x.Name + " in the manual") { Tag = "chronicle-source-box:" + x.Id, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 10, 0, 0) };
        // A request goes out only when the box differs from the loaded Included value. After a
        // failure, DrawList rebuilds the box from that unchanged value, which puts it back.
        box.CheckedChanged += () => { if (box.IsChecked != x.Included) _ = Select(new[] { x.Id }, box.IsChecked); };
        SourceBoxes.Add(box);
        var r = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*") };
        r.Children.Add(box);
        Grid.SetColumn(wrap, 1);
        r.Children.Add(wrap);
        return r;
    }

    // One file's entries open at a time; the same link closes them.
    internal void ToggleEntries(string did)
    {
        // Same file: collapse it and redraw, without a request.
        if (_entriesOf == did)
        {
            _entriesOf = null;
            Entries = null;
            DrawList();
            return;
        }
        _entriesOf = did;
        // Cleared first, so the new row shows "Reading the entries" until the reply arrives.
        Entries = null;
        DrawList();
        // EntriesLoaded lets callers await the expansion.
        EntriesLoaded = LoadEntries(did);
    }

    private async Task LoadEntries(string did)
    {
        // The generation is only read here, not raised. A Load or Reset during the call, or a
        // different file being expanded or collapsed, discards this reply.
        int gen = _gen;
        ChronicleEntries r;
        try { r = await _svc.EntriesAsync(_project, did); }
        catch (Exception ex) { r = new ChronicleEntries { Error = ex.Message }; }
        if (gen != _gen || _entriesOf != did) return;
        Entries = r;
        // The entries are drawn inside the list, so with a reader open the result is kept and
        // shown at the next list draw.
        if (_open == null && !_reading) DrawList();
    }

    // The file's entries, each with its lines. Clicking one opens the file at
    // those lines; with the right to choose, a box includes the entry in the manual.
    private Control EntryList(ChronicleSource x)
    {
        var body = new StackPanel { Spacing = 2, Margin = new Thickness(10, 0, 0, 8), Tag = "chronicle-entries:" + x.Id };
        // Three states come before the items: still reading, failed, and empty.
        ChronicleEntries r = Entries;
        if (r == null) { body.Children.Add(Mx.Text("Reading the entries", 13, Tokens.Muted)); return body; }
        if (!r.Ok) { body.Children.Add(Mx.Text(r.Error, 13, Tokens.Text)); return body; }
        if (r.Items.Count == 0) { body.Children.Add(Mx.Text("No entries in this file.", 13, Tokens.Muted)); return body; }
        // Entries of a file that is left out get no boxes, so entries can be chosen one by one
        // only in included files.
        bool canSel = r.CanSelect && x.Included;
        foreach (var e in r.Items)
        {
            var en = e;
            var label = new StackPanel { Spacing = 1 };
            label.Children.Add(Mx.Text(en.Title, 13, en.Included ? Tokens.Text : Tokens.Muted, maxLines: 2));
            var bits = new List<string>();
            if (en.Heading.Length > 0) bits.Add(en.Heading);
            bits.Add(en.From == en.To ? "line " + en.From : "lines " + en.From + "-" + en.To);
            if (!en.Included) bits.Add("Not used in the manual");
            label.Children.Add(Mx.Text(string.Join(" · ", bits), 13, Tokens.Muted, maxLines: 1));
            var cell = new Border
            {
                Child = label,
                Padding = new Thickness(6, 4),
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Focusable = true,
                Tag = "chronicle-entry:" + en.Id,
            };
            AutomationProperties.SetName(cell, en.Title);
            // The entry becomes a citation point, so opening it highlights its lines just as a
            // citation would.
            var pin = new ChronicleRef { From = en.From, To = en.To, Heading = en.Heading, Name = x.Name, DocumentId = x.Id };
            cell.PointerReleased += (s, a) =>
            {
                // Uses the same empty version argument as OpenDocument, with the entry's range as
                // the citation point.
                if (a.InitialPressMouseButton == MouseButton.Left) { a.Handled = true; LastRead = Read(x.Id, "", pin); }
            };
            cell.KeyDown += (s, a) => { if (a.Key == Key.Enter || a.Key == Key.Space) { a.Handled = true; LastRead = Read(x.Id, "", pin); } };
            if (!canSel) body.Children.Add(cell);
            else
            {
                var box = new PickBox("", en.Included, "Use this entry in the manual: " + en.Title) { Tag = "chronicle-entry-box:" + en.Id, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) };
                // As with the file boxes, only a box that differs from the loaded Included value
                // sends a request.
                box.CheckedChanged += () => { if (box.IsChecked != en.Included) _ = SelectEntries(x.Id, new[] { en.Id }, box.IsChecked); };
                EntryBoxes.Add(box);
                var line = new Grid { ColumnDefinitions = new ColumnDefinitions("24,*") };
                line.Children.Add(box);
                Grid.SetColumn(cell, 1);
                line.Children.Add(cell);
                body.Children.Add(line);
            }
        }
        return body;
    }

    // A failed choice keeps what is drawn and shows the error; otherwise the
    // entries and the document are read again.
    internal async Task SelectEntries(string did, IList<string> ids, bool include)
    {
        // A failure redraws both columns to show the error as the note and to put the boxes back.
        // Success starts a new entries read and a full Load.
        int gen = _gen;
        string err;
        try { err = await _svc.SelectEntriesAsync(_project, did, ids, include); }
        catch (Exception ex) { err = ex.Message; }
        if (gen != _gen) return;
        // Note holds the error when there is one, otherwise a message that depends on the
        // direction. Head shows it in place of the update link until Reset.
        Note = err ?? (include ? "Entry included in the manual. It is used from the next update." : "Entry left out of the manual. Its sentences are no longer shown and it is not sent to the AI.");
        if (err != null) { DrawRight(); DrawList(); return; }
        Load();
        EntriesLoaded = LoadEntries(did);
    }

    internal async Task Select(IList<string> ids, bool include)
    {
        // Nothing to send, for example Select all on a search that matches nothing.
        if (ids == null || ids.Count == 0) return;
        int gen = _gen;
        string err;
        try { err = await _svc.SelectAsync(_project, ids, include); }
        catch (Exception ex) { err = ex.Message; }
        if (gen != _gen) return;
        // On failure nothing is reloaded: DrawRight shows the error and DrawList rebuilds the
        // boxes from the unchanged loaded values. On success Load refreshes both sides and keeps
        // the note, since Load does not clear it.
        Note = err ?? (include ? "Included in the manual. It is used from the next update." : "Left out of the manual. Its sentences are no longer shown and it is not sent to the AI; you can still open it here.");
        if (err != null) { DrawRight(); DrawList(); return; }
        Load();
    }

    /// <summary>
    /// A null date is passed as empty.
    /// </summary>
    private static string Date(string utc) => ManifestText.DateLabel(utc ?? "");

    // Clicking a file opens its own text, read from the server.
    internal void OpenDocument(ChronicleSource x)
    {
        // Opens without a citation point, so Read always fetches and the reader shows the whole
        // file with no highlight.
        if (x == null) return;
        LastRead = Read(x.Id, "");
    }

    // A citation opens the cited version with the range highlighted.
    internal void OpenCitation(int n)
    {
        // An unknown number does nothing. The ref carries both document and version, so the cited
        // version is read, which can differ from the current file.
        if (Doc != null && Doc.Refs.TryGetValue(n, out var q)) LastRead = Read(q.DocumentId, q.VersionId, q);
    }

    // With a drawer wired, the source opens there; otherwise in the left column,
    // where a new range of the version already open only moves the highlight.
    private async Task Read(string doc, string ver, ChronicleRef q = null)
    {
        // Raised on every call, so only the latest Read applies its result, and an older reply
        // that arrives later is dropped.
        int gen = ++_readGen;
        // In drawer mode the left column is never touched. The text is fetched each time and
        // handed to OpenDrawer with a title, a body factory, a content getter only for a good
        // reply, and a key. Example: document d1, version v2 and citation 3 give the key
        // "chronicle:d1|v2|3"; without a citation the last part is 0.
        if (OpenDrawer != null)
        {
            ChronicleText t;
            try { t = await _svc.SourceAsync(_project, doc, ver); }
            catch (Exception ex) { t = new ChronicleText { Error = ex.Message }; }
            if (gen != _readGen) return;
            OpenDrawer(t.Ok ? t.Name : "Source", w => DrawerBody(t, q), t.Ok ? () => t.Content ?? "" : null,
                "chronicle:" + doc + "|" + ver + "|" + (q != null ? q.N : 0));
            return;
        }
        // Shortcut: a citation into the document and version already open only moves the
        // highlight. A file opened without a citation has no _openRef, so the first citation into
        // it still fetches.
        if (q != null && _open != null && _open.Ok && _openRef != null && _openRef.DocumentId == doc && _open.VersionId == ver)
        {
            _openRef = q;
            DrawOpen();
            return;
        }
        // The loading panel is shown before the await, so the previous reader does not linger
        // while the new source is read.
        _reading = true;
        _open = null;
        _openRef = q;
        DrawOpen();
        ChronicleText t2;
        try { t2 = await _svc.SourceAsync(_project, doc, ver); }
        catch (Exception ex) { t2 = new ChronicleText { Error = ex.Message }; }
        // Stale if a newer Read, CloseDocument or Reset happened during the call. Each of those
        // resets _reading itself, or will once its own read completes.
        if (gen != _readGen) return;
        _reading = false;
        _open = t2;
        DrawOpen();
    }

    // The drawer: who and when (date only), the cited range, updated-vs-cited notice,
    // the cited passage and then the whole content.
    internal Control DrawerBody(ChronicleText t, ChronicleRef q)
    {
        // Also records the drawer content and the highlight for callers. A failed reply stops
        // after the alert.
        var col = new StackPanel { Spacing = 6, Tag = "chronicle-drawer" };
        DrawerContent = col;
        Highlight = null;
        if (!t.Ok) { col.Children.Add(AlertBox.Create(t.Error, Controls.Tone.Danger)); return col; }
        var bits = new List<string>();
        if (t.Author.Length > 0) bits.Add(t.Author);
        if (Date(t.DocumentDate).Length > 0) bits.Add(Date(t.DocumentDate));
        if (q != null) bits.Add(q.From == q.To ? "line " + q.From : "lines " + q.From + "-" + q.To);
        if (bits.Count > 0) col.Children.Add(Mx.Text(string.Join(" · ", bits), 13, Tokens.Muted));
        if (q != null && q.Heading.Length > 0) col.Children.Add(Mx.Text(q.Heading, 13, Tokens.Muted));
        if (q != null && !t.Current) col.Children.Add(Mx.Text("This is the version that was cited; the document has changed since.", 13, Tokens.Text));
        // Line endings are normalized, so CRLF, CR and LF files split into lines alike.
        string[] lines = (t.Content ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        if (q != null && q.From >= 1 && q.To >= q.From && q.To <= lines.Length)
        {
            var cited = Mx.Text("Cited passage", 13, Tokens.Heading, Tokens.MediumWeight);
            cited.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(cited);
            // In the drawer the passage is shown on its own, above a full copy of the file, not
            // inside it.
            Highlight = new Border { Background = Mx.B(Tokens.PalePrimary), BorderBrush = Mx.B(Tokens.Primary), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(8, 4), Tag = "chronicle-highlight", Child = Code(lines.Skip(q.From - 1).Take(q.To - q.From + 1)) };
            col.Children.Add(Highlight);
            var whole = Mx.Text("The whole file", 13, Tokens.Heading, Tokens.MediumWeight);
            whole.Margin = new Thickness(0, 10, 0, 0);
            col.Children.Add(whole);
        }
        col.Children.Add(Code(lines));
        return col;
    }

    // Back to the list of sources.
    private void CloseDocument() { _readGen++; _open = null; _openRef = null; _reading = false; DrawList(); }

    /// <summary>
    /// Monospace, wrapping and selectable. The lines are joined with LF, so copied text keeps its
    /// line breaks.
    /// </summary>
    private SelectableTextBlock Code(IEnumerable<string> lines) => new()
    {
        Text = string.Join("\n", lines),
        FontFamily = Mx.Mono,
        FontSize = 13,
        Foreground = Mx.B(Tokens.Text),
        TextWrapping = TextWrapping.Wrap,
    };

    // Open document: a 3-pixel stripe marks the cited range; the document opens scrolled there.
    private void DrawOpen()
    {
        // Cleared up front so that a loading or error draw leaves no stale highlight.
        Highlight = null;
        SourceRows.Clear();
        // Detached so the list header being replaced does not keep it, which lets DrawList add it
        // again later.
        if (_search.Parent is Panel p) p.Children.Remove(_search);
        var head = new StackPanel { Margin = new Thickness(0, 0, 0, 10), Spacing = 4 };
        BackLink = new TextLink("All sources", CloseDocument) { HorizontalAlignment = HorizontalAlignment.Left };
        head.Children.Add(BackLink);
        // While reading, only the back link and a loading panel show, since _open is null then.
        if (_reading) { var load = SectionLoading.Create("Reading the source", "state:loading"); load.MinHeight = 160; SetLeft(head, load); return; }
        if (!_open.Ok) { SetLeft(head, new StackPanel { Children = { AlertBox.Create(_open.Error, Controls.Tone.Danger) } }); return; }
        var title = Mx.Selectable(_open.Name, 14, Tokens.Heading, FontWeight.Bold);
        title.Tag = "chronicle-open-title";
        head.Children.Add(title);
        var bits = new List<string>();
        if (_open.Author.Length > 0) bits.Add(_open.Author);
        if (Date(_open.DocumentDate).Length > 0) bits.Add(Date(_open.DocumentDate));
        if (_openRef != null) bits.Add(_openRef.From == _openRef.To ? "line " + _openRef.From : "lines " + _openRef.From + "-" + _openRef.To);
        head.Children.Add(Mx.Text(string.Join(" · ", bits), 13, Tokens.Muted));
        if (_openRef != null && _openRef.Heading.Length > 0) head.Children.Add(Mx.Text(_openRef.Heading, 13, Tokens.Muted));
        if (_openRef != null && !_open.Current) head.Children.Add(Mx.Text("This is the version that was cited; the document has changed since.", 13, Tokens.Text));
        string[] lines = (_open.Content ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var body = new StackPanel();
        if (_openRef != null && _openRef.From >= 1 && _openRef.To >= _openRef.From && _openRef.To <= lines.Length)
        {
            if (_openRef.From > 1) body.Children.Add(Code(lines.Take(_openRef.From - 1))); // Lines before the range.
            Highlight = new Border { Background = Mx.B(Tokens.PalePrimary), BorderBrush = Mx.B(Tokens.Primary), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(8, 4), Tag = "chronicle-highlight", Child = Code(lines.Skip(_openRef.From - 1).Take(_openRef.To - _openRef.From + 1)) };
            body.Children.Add(Highlight);
            if (_openRef.To < lines.Length) body.Children.Add(Code(lines.Skip(_openRef.To))); // Lines after the range.
        }
        else body.Children.Add(Code(lines));
        var sv = (ScrollViewer)Scroll(body);
        SetLeft(head, sv);
        var hl = Highlight;
        // The scroll is posted at background priority so that layout has already placed the
        // highlight. If another draw has replaced Highlight in the meantime, the callback does
        // nothing.
        if (hl != null) Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!ReferenceEquals(Highlight, hl)) return;
            var at = hl.TranslatePoint(new Point(0, 0), body);
            // The highlight is placed 60 below the top of the view, clamped at 0. Example: a
            // highlight at 400 scrolls to 340, and one at 30 leaves the offset at 0.
            if (at.HasValue) sv.Offset = new Vector(0, Math.Max(0, at.Value.Y - 60));
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    // Right: the synthesized document. While an update is in progress the previous
    // version stays on screen, with a banner above it, never a blank pane.
    private void DrawRight()
    {
        // Lists and links are cleared first, because the whole column is rebuilt.
        Citations.Clear();
        RegistryLinks.Clear();
        UpdateLink = null;
        AiLink = null;
        Body = null;
        ChronicleDoc d = Doc;
        // A missing or failed document leaves the right column empty; its error is not shown here.
        if (d == null || !d.Ok) { _right.Child = null; return; }
        var items = new List<Func<Control>>();
        items.Add(() => Head(d));
        // A document with no sections shows the reason from EmptyText under the head.
        if (d.Sections.Count == 0) items.Add(() => { Control empty = Mx.Text(EmptyText(d), 14, Tokens.Muted); empty.Tag = "chronicle-empty"; return empty; });
        foreach (var sec in d.Sections)
        {
            var s = sec;
            // Each section title and each block is a separate row, so the rows are built one by
            // one as the column scrolls.
            items.Add(() => { var h = Mx.Selectable(s.Title, 18, Tokens.Heading, FontWeight.Bold); h.Margin = new Thickness(0, 24, 0, 6); h.Tag = "chronicle-section"; return h; });
            foreach (var b in s.Blocks) { var block = b; items.Add(() => Block(block)); }
        }
        // Rows are built as the column scrolls.
        Body = new LazyRows(items, 60) { MaxWidth = 800, HorizontalAlignment = HorizontalAlignment.Left };
        _right.Child = Scroll(Body);
    }

    // The empty document says why it is empty.
    internal static string EmptyText(ChronicleDoc d)
    {
        // Checked in order, and the first match wins. Example: an UPDATING document in consult
        // mode with the AI off gets the AI-off text, not the reading one.
        if (d.State == "NO_SOURCES" || (d.Consult && d.SourcesAvailable == 0)) return "This project has no Markdown sources yet.";
        if (d.Consult && !d.AiOn) return "No AI synthesis of this project yet. The sources on the left are the project's memories, read from the GalsaTra server: open one to read it.";
        if (d.State == "UPDATING") return "GalsaTra is reading the sources. The context appears here when it is ready.";
        return "The context has not been written yet. It appears here after the next update.";
    }

    private Control Head(ChronicleDoc d)
    {
        var col = new StackPanel { Spacing = 4 };
        col.Children.Add(Mx.Text("Technical manual", 18, Tokens.Heading, FontWeight.Bold));
        string date = Date(d.UpdatedUtc);
        // Off means consult mode with the AI disabled. It decides which notes show below.
        bool off = d.Consult && !d.AiOn;
        // The "written by an AI" line is hidden only when the AI is off and nothing has been
        // written yet.
        if (!off || d.Sections.Count > 0)
            col.Children.Add(Mx.Text((date.Length > 0 ? "Updated " + date + " · " : "") + "Written by an AI from the sources", 13, Tokens.Muted));
        if (off)
        {
            Control switchOff = Mx.Text(d.Sections.Count > 0 ? "AI synthesis off for this project: this is the last version written, and it is not updated." : "AI synthesis: off for this project.", 13, Tokens.Text, Tokens.MediumWeight);
            switchOff.Tag = "chronicle-ai-off";
            col.Children.Add(switchOff);
        }
        // With the synthesis off, the coverage note is left out.
        if (!off)
        {
            Control coverage = Mx.Text(ChronicleProtocol.CoverageText(d), 13, d.Complete ? Tokens.Muted : Tokens.Text);
            coverage.Tag = "chronicle-coverage";
            col.Children.Add(coverage);
        }
        // The partial warning shows only when there is content for it to qualify.
        if (!d.Complete && d.Sections.Count > 0)
        {
            Control partial = Mx.Text("Partial: this context is written from part of the project's sources. Something missing here may be in the others.", 13, Tokens.Text, Tokens.MediumWeight);
            partial.Tag = "chronicle-partial";
            col.Children.Add(partial);
        }
        if (d.State == "UPDATING" && d.Sections.Count > 0)
            col.Children.Add(Mx.Text("An update is in progress. This is the previous version.", 13, Tokens.Muted));
        if (d.WhyNot == "BUDGET")
            col.Children.Add(Mx.Text("The update is waiting: the monthly AI budget of the project has been reached.", 13, Tokens.Text));
        // Only one of these three shows. A note from the last action comes first, then a pending
        // request, then the update link, which also needs automatic mode, no update running and
        // the refresh right. Because Note lasts until Reset, the link does not come back for this
        // project after an action.
        if (Note.Length > 0)
            col.Children.Add(Mx.Text(Note, 13, Tokens.Text));
        else if (d.RequestedUtc.Length > 0)
            col.Children.Add(Mx.Text("An update has been requested.", 13, Tokens.Muted));
        else if (d.Automatic && d.State != "UPDATING" && d.CanRefresh)
        {
            UpdateLink = new TextLink("Update now", () => _ = AskUpdate()) { HorizontalAlignment = HorizontalAlignment.Left };
            col.Children.Add(UpdateLink);
        }
        // The owner turns the synthesis on or off; others only see its state.
        if (d.CanSwitch && (d.AiOn || d.ServerReady))
        {
            // This block runs for a user who may switch, when the AI is on or the server is ready.
            // The privacy text comes before the turn-on link only.
            if (!d.AiOn)
            {
                Control help = Mx.Text("The AI synthesis sends to OpenAI, through the API, the memories of this project whose authors accepted it with the GalsaTra privacy notice; the memories of people who withdrew it are never sent. Contact details and other known personal forms are masked first. OpenAI does not train on them. You can turn it off at any time; reading the sources here never needs it.", 13, Tokens.Muted);
                help.Tag = "chronicle-ai-help";
                col.Children.Add(help);
            }
            // The link captures the AiOn value it was drawn with, so it always asks for the
            // opposite of what is shown.
            AiLink = new TextLink(d.AiOn ? "Turn off the AI synthesis" : "Turn on the AI synthesis", () => _ = SwitchAi(!d.AiOn)) { HorizontalAlignment = HorizontalAlignment.Left, Tag = "chronicle-ai-switch" };
            col.Children.Add(AiLink);
        }
        else if (off && d.CanSwitch && !d.ServerReady) // Off and the server route is absent: no link, say why.
            col.Children.Add(Mx.Text("The AI synthesis is not available on this server yet.", 13, Tokens.Muted));
        else if (d.Consult && !d.CanSwitch && (d.AiOn || d.ServerReady))
        {
            // The reviewer may see the state but not change it. Off with no
            // server route stays silent.
            Control own = Mx.Text("Only the project owner turns the AI synthesis on or off.", 13, Tokens.Muted);
            own.Tag = "chronicle-owner-switches";
            col.Children.Add(own);
        }
        return col;
    }

    // The owner turns the AI synthesis of the project on or off.
    internal async Task SwitchAi(bool on)
    {
        // An error only shows in the head and nothing reloads. Success sets the note and reloads,
        // so the new state and the switch label come from the server.
        int gen = _gen;
        string err;
        try { err = await _svc.SwitchAiAsync(_project, on); }
        catch (Exception ex) { err = ex.Message; }
        if (gen != _gen) return;
        if (err != null) { Note = err; DrawRight(); return; }
        Note = on ? "AI synthesis turned on. The first version is written at the next run on the server." : "AI synthesis turned off. Nothing more is sent; the sources stay here.";
        Load();
    }

    /// <summary>
    /// No reload follows. The head is redrawn so that the note replaces the update link.
    /// </summary>
    internal async Task AskUpdate()
    {
        int gen = _gen;
        string err;
        try { err = await _svc.RefreshAsync(_project); }
        catch (Exception ex) { err = ex.Message; }
        if (gen != _gen) return;
        Note = err ?? "Update requested. The new version appears after the next run on the server.";
        DrawRight();
    }

    // A block is a chapter, a label, a heading, a plain line or a list item.
    // Each sentence's [1] [2] references are small clickable links into Sources.
    private Control Block(ChronicleBlock b)
    {
        // Chapter and label blocks are plain headings without citations. All other types carry
        // sentences.
        if (b.Type == "chapter") { var ch = Mx.Selectable(b.Text, 14, Tokens.Heading, FontWeight.Bold); ch.Margin = new Thickness(0, 16, 0, 4); ch.Tag = "chronicle-chapter"; return ch; }
        if (b.Type == "label") { var lb = Mx.Text(b.Text, 13, Tokens.Muted, Tokens.MediumWeight); lb.Margin = new Thickness(0, 10, 0, 2); return lb; }
        bool h = b.Type == "h";
        var block = new SelectableTextBlock { FontSize = 14, Foreground = Mx.B(h ? Tokens.Heading : Tokens.Text), FontWeight = h ? Tokens.MediumWeight : FontWeight.Normal, TextWrapping = TextWrapping.Wrap, Tag = "chronicle-text" };
        foreach (var s in b.Sentences)
        {
            // Each sentence becomes its text, an "(interpretation)" tag when flagged, and a
            // bracketed list of citation links, for example "Text [1, 3]".
            block.Inlines.Add(new Avalonia.Controls.Documents.Run(s.Text + (s.Interpretation ? " (interpretation)" : "") + " ["));
            for (int k = 0; k < s.Refs.Count; k++)
            {
                int n = s.Refs[k];
                // Each number is looked up in Doc.Refs for the tooltip and the accessible name. A
                // click goes through OpenCitation.
                var q = Doc != null && Doc.Refs.TryGetValue(n, out var found) ? found : new ChronicleRef();
                if (k > 0) block.Inlines.Add(new Avalonia.Controls.Documents.Run(", "));
                // Invariant culture keeps the digits the same in every locale.
                var link = new TextLink(n.ToString(System.Globalization.CultureInfo.InvariantCulture), () => OpenCitation(n)) { Tag = "chronicle-citation" };
                AutomationProperties.SetName(link, "Source " + n + ": " + q.Name + ", line " + q.From);
                ToolTip.SetTip(link, q.Name + " · " + (q.From == q.To ? "line " + q.From : "lines " + q.From + "-" + q.To));
                link.PointerPressed += (o, e) => e.Handled = true; // Do not start a text selection on the block.
                Citations.Add(new System.Collections.Generic.KeyValuePair<int, TextLink>(n, link));
                // The link sits inline in the text, aligned to the text bottom.
                block.Inlines.Add(new Avalonia.Controls.Documents.InlineUIContainer(link) { BaselineAlignment = Avalonia.Media.BaselineAlignment.TextBottom });
            }
            block.Inlines.Add(new Avalonia.Controls.Documents.Run("]"));
            if (s.RegistryLabel.Length > 0)
            {
                // A line that cites a register still shows its label;
                // when the reference is known the label is a link to it.
                if (s.RegistryRef > 0)
                {
                    // The register label opens its reference through OpenCitation, as a numbered
                    // citation does, but it is listed in RegistryLinks rather than Citations.
                    int rn = s.RegistryRef;
                    block.Inlines.Add(new Avalonia.Controls.Documents.Run(" ("));
                    var rl = new TextLink(s.RegistryLabel, () => OpenCitation(rn)) { Tag = "chronicle-registry" };
                    AutomationProperties.SetName(rl, s.RegistryLabel);
                    rl.PointerPressed += (o, e) => e.Handled = true;
                    RegistryLinks.Add(rl);
                    block.Inlines.Add(new Avalonia.Controls.Documents.InlineUIContainer(rl) { BaselineAlignment = Avalonia.Media.BaselineAlignment.TextBottom });
                    block.Inlines.Add(new Avalonia.Controls.Documents.Run(")"));
                }
                else
                    block.Inlines.Add(new Avalonia.Controls.Documents.Run(" (" + s.RegistryLabel + ")") { Foreground = Mx.B(Tokens.Muted), FontStyle = FontStyle.Italic });
            }
            // A trailing space separates the sentences within one block.
            block.Inlines.Add(new Avalonia.Controls.Documents.Run(" "));
        }
        // Blocks other than list items get vertical spacing, larger above headings. List items get
        // a bullet column instead.
        if (b.Type != "li") { block.Margin = new Thickness(0, h ? 10 : 4, 0, 6); return block; }
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("18,*"), Margin = new Thickness(0, 2, 0, 4) };
        row.Children.Add(Mx.Text("•", 14, Tokens.Text, FontWeight.Normal));
        Grid.SetColumn(block, 1);
        row.Children.Add(block);
        return row;
    }
}
