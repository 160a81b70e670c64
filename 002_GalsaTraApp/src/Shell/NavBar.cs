/*
 * Draws the whole sidebar as one control: the background, a right edge line, then one tile per
 * item with selection, hover and keyboard-focus outlines, an icon and an optional update dot.
 * ItemRect is the single geometry source, used both by Render and by HitAt for pointer hits. A
 * mouse release and Enter/Space both go through Activate, which sets the selection, repaints and
 * raises ItemActivated. Arrow, Home and End keys only move a focus item inside the control's
 * single tab stop. Setting Selected or UpdateAvailable from outside only repaints and never raises
 * the event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using GalsaTra.App.Theme;
using Avalonia.Automation;

namespace GalsaTra.App.Shell;

/// <summary>NavBar nativa: controllo custom con disegno per-tile. Non è un TemplatedControl: niente
/// state machine di pseudo-classi, hit test proprio, disegno per-item.</summary>
public sealed class NavBar : Control
{
    // ---- Voci ----
    public static readonly NavItem Projects = new("projects", "Projects", "project", "Projects", null, false);
    /// <summary>
    /// Shares area Projects with the Projects item and differs from it only by PageTitle.
    /// </summary>
    public static readonly NavItem NewProject = new("new_project", "New project", "new", "Projects", "New project", false);
    public static readonly NavItem Updates = new("updates", "Updates", "update", "Updates", null, true);
    public static readonly NavItem Report = new("report", "Report", "report", "Account", "Report", true);
    public static readonly NavItem Account = new("account", "Account", "profile", "Account", "Account", true);

    /// <summary>
    /// Bottom items are laid out from the bottom edge upward in reverse order, so on screen they
    /// still read Updates, Report, Account from top to bottom, matching AllItems.
    /// </summary>
    public static readonly NavItem[] TopItems = [Projects, NewProject];
    public static readonly NavItem[] BottomItems = [Updates, Report, Account];

    /// <summary>Tutte le voci in tab order.</summary>
    public static IEnumerable<NavItem> AllItems { get { foreach (var i in TopItems) yield return i; foreach (var i in BottomItems) yield return i; } }

    // ---- Stato ----
    private NavItem? _selected = Projects;
    /// <summary>
    /// Assigning here only repaints; ItemActivated fires only through Activate.
    /// </summary>
    public NavItem? Selected { get => _selected; set { _selected = value; InvalidateVisual(); } }
    private NavItem? _hover;
    /// <summary>
    /// Null until the first focus or click; OnGotFocus fills it in.
    /// </summary>
    private NavItem? _focus;           // roving tabindex: una sola voce nel tab order
    public NavItem? FocusedItem => _focus;
    /// <summary>
    /// True only when focus arrived by Tab or arrow navigation, or after a handled navigation key.
    /// A click clears it, so the focus ring stays hidden during mouse use.
    /// </summary>
    private bool _keyboardFocus;

    private bool _updateAvailable;
    public bool UpdateAvailable { get => _updateAvailable; set { _updateAvailable = value; InvalidateVisual(); } }

    // ---- Misure ----
    // 56 di larghezza, tile 40 con passo 46 a partire da 14: lo stesso ItemRect per
    // Render e HitAt, niente doppia matematica.
    public NavBar() { Width = 56; Focusable = true; IsTabStop = true; FocusAdorner = null; AutomationProperties.SetName(this, "Navigation"); }

    // ---- Colori ----
    // Spessori: 1.0 per selezione, hover e focus.
    private static readonly IImmutableBrush BgBrush = new ImmutableSolidColorBrush(Tokens.SidebarBg);
    private static readonly IImmutableBrush EdgeBrush = new ImmutableSolidColorBrush(Tokens.NavEdgeLine);
    private static readonly IImmutableBrush SelFill = new ImmutableSolidColorBrush(Tokens.NavTileSelFill);
    private static readonly IImmutableBrush HovFill = new ImmutableSolidColorBrush(Tokens.NavTileHovFill);
    private static readonly IPen SelPen = new ImmutablePen(new ImmutableSolidColorBrush(Tokens.NavTileSelBorder));
    private static readonly IPen HovPen = new ImmutablePen(new ImmutableSolidColorBrush(Tokens.NavTileHovBorder));
    private static readonly IPen FocusPen = new ImmutablePen(new ImmutableSolidColorBrush(Tokens.Primary));
    private static readonly IImmutableBrush DotFill = new ImmutableSolidColorBrush(Tokens.Primary);
    private static readonly IPen DotPen = new ImmutablePen(Brushes.White, 1.5);
    /// <summary>
    /// Snapshot of AllItems used for keyboard navigation, in the order Projects, NewProject,
    /// Updates, Report, Account.
    /// </summary>
    private static readonly List<NavItem> Order = new(AllItems);

    /// <summary>
    /// Top items start at y 14 and step 46 down; bottom items start at height − 56 and step 46 up
    /// from the last one. With height 600 that gives Projects 14, NewProject 60, Account 544,
    /// Report 498, Updates 452. An item in neither array gets an empty Rect.
    /// </summary>
    public static Rect ItemRect(NavItem item, double height)
    {
        const double x = 8, w = 40, h = 40;
        double y = 14;
        foreach (var i in TopItems) { if (ReferenceEquals(i, item)) return new Rect(x, y, w, h); y += w + 6; }
        y = height - 56;
        for (int i = BottomItems.Length - 1; i >= 0; i--) { if (ReferenceEquals(BottomItems[i], item)) return new Rect(x, y, w, h); y -= w + 6; }
        return default;
    }

    // ---- Disegno: una tile per voce, hover solo se non è la selezionata ----
    private static Rect IconRect(Rect tile, bool hover)
    {
        // A 40-wide tile holds a 22-wide icon inset by 9, or a 26-wide icon inset by 7 while
        // hovered.
        double d = 22 + (hover ? 4 : 0);
        return new Rect(tile.X + (tile.Width - d) / 2, tile.Y + (tile.Height - d) / 2, d, d);
    }

    private NavItem? HitAt(Point p)
    {
        // Returns the first tile containing the point, so if tiles overlap on a very short bar,
        // the item earlier in AllItems wins.
        foreach (var it in AllItems)
        {
            var r = ItemRect(it, Bounds.Height);
            if (r.Contains(p)) return it;
        }
        return null;
    }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        ctx.FillRectangle(BgBrush, new Rect(0, 0, b.Width, b.Height));
        ctx.FillRectangle(EdgeBrush, new Rect(b.Width - 1, 0, 1, b.Height));
        foreach (var it in AllItems) DrawItem(ctx, it, ItemRect(it, b.Height));
    }

    private void DrawItem(DrawingContext ctx, NavItem it, Rect r)
    {
        bool selected = ReferenceEquals(it, _selected), hover = ReferenceEquals(it, _hover);
        // Shifts the rect by half a unit so the 1-wide outline falls on whole pixels.
        var pen = new Rect(r.X + 0.5, r.Y + 0.5, r.Width, r.Height);
        // Selection wins over hover, so a hovered selected tile keeps the selection look, although
        // its icon still grows.
        if (selected) ctx.DrawRectangle(SelFill, SelPen, pen, 8, 8);
        else if (hover) ctx.DrawRectangle(HovFill, HovPen, pen, 8, 8);
        // The focus outline is drawn over the fill, and only while the control itself holds focus.
        if (_keyboardFocus && IsFocused && ReferenceEquals(it, _focus)) ctx.DrawRectangle(null, FocusPen, pen, 8, 8);

        var bmp = Icons.Get(it.Icon);
        // A missing icon leaves the tile with just its fill and outline.
        if (bmp is not null)
        {
            using var _ = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality });
            ctx.DrawImage(bmp, new Rect(bmp.Size), IconRect(r, hover));
        }
        if (ReferenceEquals(it, Updates) && _updateAvailable)
        {
            const double dot = 8;
        // With the tile at x 8 and width 40, the 8-wide dot sits at x 36, inset 4 from the tile's
        // top right.
        double x = r.Right - dot - 4, y = r.Y + 4;
            ctx.DrawEllipse(DotFill, DotPen, new Rect(x, y, dot, dot));
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var hit = HitAt(e.GetPosition(this));
        // Repaints only when the hovered tile changes, not on every move.
        if (!ReferenceEquals(hit, _hover)) { _hover = hit; InvalidateVisual(); }
        Cursor = hit is null ? Cursor.Default : new(StandardCursorType.Hand);
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        if (_hover is not null) { _hover = null; InvalidateVisual(); }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a left-button press and release activates, and the release position decides the
        // tile.
        if (e.InitialPressMouseButton != MouseButton.Left) return;
        var hit = HitAt(e.GetPosition(this));
        if (hit is null) return;
        // A mouse activation hides the focus ring but still moves the roving focus to the clicked
        // tile.
        _keyboardFocus = false;
        _focus = hit;
        Activate(hit);
    }

    // ---- Roving tabindex: arrow keys nella NavBar ----
    internal static NavItem NextFocus(NavItem current, int dir)
    {
        int i = Order.IndexOf(current);
        // An unknown or null current item enters at the first item going down, or at the last
        // going up.
        if (i < 0) return dir < 0 ? Order[^1] : Order[0];
        // Clamped with no wrap-around, so Down on Account stays on Account.
        i = Math.Max(0, Math.Min(Order.Count - 1, i + (dir >= 0 ? 1 : -1)));
        return Order[i];
    }

    protected override void OnGotFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        _keyboardFocus = e.NavigationMethod is Avalonia.Input.NavigationMethod.Tab or Avalonia.Input.NavigationMethod.Directional;
        // Focus keeps its previous item. The first time, it starts on the selection, or on
        // Projects if nothing is selected.
        _focus ??= Order.Contains(_selected!) ? _selected : Order[0];
        MoveFocus(_focus!);
    }

    protected override void OnLostFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        // Repaints so the focus outline disappears.
        InvalidateVisual();
    }

    private void MoveFocus(NavItem it)
    {
        _focus = it;
        // The control exposes a single accessible name, the focused label, for example "Account
        // (current page)" when that tile is also selected.
        AutomationProperties.SetName(this, it.Label + (ReferenceEquals(it, _selected) ? " (current page)" : ""));
        InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Keys not handled here go to base, so Tab and other keys can still move focus out of the
        // bar.
        if (e.Key is Key.Down or Key.Up)
        {
            _keyboardFocus = true;
            e.Handled = true;
            // With no focus item yet, NextFocus picks the first item for Down and the last for Up.
            MoveFocus(NextFocus(_focus!, e.Key == Key.Down ? 1 : -1));
        }
        else if (e.Key == Key.Home) { _keyboardFocus = true; e.Handled = true; MoveFocus(Order[0]); }
        else if (e.Key == Key.End) { _keyboardFocus = true; e.Handled = true; MoveFocus(Order[^1]); }
        else if (e.Key is Key.Enter or Key.Space) { if (_focus is not null) { e.Handled = true; Activate(_focus); } }
        else base.OnKeyDown(e);
    }

    // Attivazione = selezione + evento.
    public event Action<NavItem>? ItemActivated;
    public void Activate(NavItem it)
    {
        // A null item is ignored, so nothing is selected and no event is raised.
        if (it is null) return;
        _selected = it;
        InvalidateVisual();
        // Raised after the selection is updated and a repaint is requested.
        ItemActivated?.Invoke(it);
    }
}
