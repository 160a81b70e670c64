/*
 * ProjectRow shows one project snapshot as a clickable site row and keeps it current in place. The
 * constructor and Update copy a ProjectItem into the base row's name, alert and icon. Relayout
 * measures the title against the space left of the right zone, lets ProjectsRules.TitleLine decide
 * which of the unread pill and state badge fit, cuts the title with an ellipsis when needed, and
 * stores a rect for each shown element. Render paints from those rects, and TipAt hit-tests the
 * same rects to raise tooltips, so every rect stays empty until Relayout has run. Key and
 * pointer-release handlers only raise MenuKey, AlertClick and RightClick for the host to act on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using System;
using System.IO;

namespace GalsaTra.App.Areas.Projects;

/// <summary>
/// One project row. Title, unread badge, state badge and working dot share the
/// title line. The project state is the same pill the folder rows use
/// (<see cref="ProjectsRules.RowBadgeText"/>), not the working dot, which stays
/// the "someone is working on this" signal.
///
/// The whole row is the click target, like a site row. A name too long for its
/// line is cut with a tooltip.
/// </summary>
public sealed class ProjectRow : SiteRowCard
{
    /// <summary>The title's line box in logical px.</summary>
    public const double TitleLineH = 24;

    /// <summary>Padding around the working dot that still raises the dot's tooltip.</summary>
    public const double DotTipMargin = 5;

    /// <summary>Cloud reachability, read each time the badge text is computed.</summary>
    private readonly Func<int> _cloudReach;

    /// <summary>
    /// A null item becomes an empty ProjectItem, and a null reachability source becomes one that
    /// always returns 1, so later reads of Item and _cloudReach never need null checks.
    /// </summary>
    public ProjectRow(ProjectItem item, Func<int> cloudReach)
    {
        Item = item ?? new ProjectItem();
        _cloudReach = cloudReach ?? (() => 1);
        SiteName = Item.Name;
        NotConnected = Item.NotConnected;
        Favicon = Decode(Item.FaviconPng);
        ProjectsLook.AutomationNameOf(this, Item.Name);
    }

    public ProjectItem Item { get; private set; }

    /// <summary>
    /// Null or zero-length bytes give no icon, and any exception while decoding also yields null,
    /// so a bad image leaves the row without a favicon instead of failing construction or Update.
    /// </summary>
    private static Bitmap? Decode(byte[]? png)
    {
        if (png == null || png.Length == 0) return null;
        try { using var s = new MemoryStream(png); return new Bitmap(s); }
        catch { return null; }
    }

    /// <summary>
    /// Adopts a fresh snapshot for this row in place, so a later render changes
    /// the row's contents, not its identity. Returns false when the snapshot
    /// belongs to another project.
    /// </summary>
    internal bool Update(ProjectItem? item)
    {
        // Identity is the name, compared ordinally ignoring case with null treated as empty. A
        // snapshot named "Alpha" updates the row for "alpha", while any other name returns false
        // and leaves the row untouched.
        if (item == null || !string.Equals(item.Name ?? "", Item.Name ?? "", StringComparison.OrdinalIgnoreCase))
            return false;
        // The bytes are compared before Item is replaced, because the old icon is only reachable
        // through the old Item. The icon is decoded again only when its bytes changed.
        bool iconSame = SameBytes(item.FaviconPng, Item.FaviconPng);
        Item = item;
        NotConnected = item.NotConnected;
        if (!iconSame) Favicon = Decode(item.FaviconPng);
        ProjectsLook.AutomationNameOf(this, item.Name);
        // Relayout runs here only once the row has a width; before the first arrange,
        // ArrangeOverride lays it out instead.
        if (Bounds.Width > 0) Relayout(Bounds.Width);
        InvalidateArrange();
        InvalidateVisual();
        return true;
    }

    private static bool SameBytes(byte[]? a, byte[]? b)
    {
        if (ReferenceEquals(a, b)) return true;
        // When either array is null or the lengths differ, the two count as the same only if both
        // are null or empty. So null and a zero-length array match, but null and 3 bytes, or 4
        // bytes and 5 bytes, differ.
        if (a == null || b == null || a.Length != b.Length) return (a == null || a.Length == 0) && (b == null || b.Length == 0);
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    // ----- connected arrival glow -----

    /// <summary>
    /// 0-1 progress of the connected-arrival glow, written by the host. The
    /// glow rides <see cref="RowFill"/>.
    /// </summary>
    internal double ArrivalGlow
    {
        get => _glow;
        set
        {
            // Writing the value the row already holds skips the repaint.
            if (_glow == value) return;
            _glow = value;
            InvalidateVisual();
        }
    }
    private double _glow;

    /// <summary>
    /// Offset, in logical px, of the row's slide. While it is non-zero the row
    /// paints <see cref="RowFill"/> with the page background.
    /// </summary>
    internal double SlideOffset
    {
        get => _slide;
        set
        {
            if (_slide == value) return;
            _slide = value;
            // An offset of zero removes the transform entirely rather than keeping a zero
            // translation.
            RenderTransform = value == 0 ? null : new TranslateTransform(0, value);
            InvalidateVisual();
        }
    }
    private double _slide;

    /// <summary>
    /// The row's wholly painted fill: the arrival glow's tint, or the page
    /// background while the row slides; null when neither applies, so a
    /// resting row never paints here.
    /// </summary>
    internal IImmutableBrush? RowFill
    {
        get
        {
            // The glow takes precedence over the slide. Each read builds a new brush from
            // ProjectReorder.GlowColor for the page background and the current progress.
            if (_glow > 0) return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(ProjectReorder.GlowColor(Tokens.AppBg, _glow));
            if (_slide == 0) return null;
            return PageBg;
        }
    }

    /// <summary>The badge text the rule yields for the project's state.</summary>
    public string? BadgeText => ProjectsRules.RowBadgeText(Item.StateLabel, 0, _cloudReach());

    // ----- title measure and truncation -----

    /// <summary>The shown title, set on layout: the measured title or its ellipsized cut.</summary>
    public string ShownTitle { get; private set; } = "";

    /// <summary>The title's rect inside the row, content coordinates (for tooltip hit testing).</summary>
    internal Rect TitleZone { get; private set; }
    /// <summary>The state badge's rect inside the row, content coordinates.</summary>
    internal Rect BadgeZone => _badgeRect;
    /// <summary>The working dot's rect inside the row, content coordinates.</summary>
    internal Rect DotZone { get; private set; }

    // Geometry of the current element set, laid out in Relayout.
    private bool[] _on = new bool[2];   // unread, badge
    /// <summary>
    /// A rect with zero width means that element is hidden. Render and TipAt both test Width &gt; 0
    /// before using one.
    /// </summary>
    private Rect _unreadRect, _badgeRect, _dotRect;
    /// <summary>
    /// Width of the title as shown, cut or not; the pills and dot are placed after it.
    /// </summary>
    private double _titleInk;
    /// <summary>
    /// Holds the full name only when the title was cut, so TipAt offers the title tip just for
    /// truncated names.
    /// </summary>
    private string? _fullName;

    // ----- width, tips, click -----

    private double Avail(double width)
    {
        // RightZone gives the left edge of the row's right-hand zone. The title may run from
        // TitleX up to 16 px short of that edge, clamped at zero. For example, an edge at 300 and
        // a TitleX of 56 leave 228.
        RightZone(new Rect(0, 0, width, Height), out var leftEdge, out _, out _);
        return Math.Max(0, leftEdge.X - 16 - TitleX);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var s = base.ArrangeOverride(finalSize);
        // The row relays out after the base arrange, with the final size, so its rects match the
        // size it was actually given.
        Relayout(finalSize.Width, finalSize.Height);
        return s;
    }

    /// <summary>
    /// Until the row has been arranged, the height falls back to the Height property.
    /// </summary>
    internal void Relayout(double width) => Relayout(width, Bounds.Height > 0 ? Bounds.Height : Height);

    internal void Relayout(double width, double height)
    {
        string title = Item.Name ?? "";
        var tf = ProjectsLook.Medium;
        // Size 16 is the title size used for every measure, here and in Ellipsis.
        double titleW = ProjectsLook.TextWidth(title, tf, 16);
        string? badgeText = BadgeText;
        // Widths claimed by the unread pill and the state badge, zero when absent. The order
        // matches _on: unread first, then badge.
        double[] claims =
        {
            string.IsNullOrEmpty(Item.UnreadBadge) ? 0 : ProjectsLook.UnreadPillSize(Item.UnreadBadge).Width,
            badgeText == null ? 0 : ProjectsLook.LabelSize(badgeText).Width,
        };
        double avail = Avail(width);
        // TitleLine gets the available width, the natural title width, the claims and 9 px for the
        // dot when someone is working. It returns the width the title may take and fills _on with
        // which claims are shown.
        double titleW2 = ProjectsRules.TitleLine(avail, titleW, claims, Item.SomeoneWorking ? 9 : 0, _on);
        // A half-pixel tolerance keeps rounding from cutting a title. With a natural width of 200
        // and 199.7 allowed, the title is shown whole.
        bool cut = titleW2 + 0.5 < titleW;
        string shown = cut ? Ellipsis(title, tf, titleW2) : title;
        _titleInk = cut ? ProjectsLook.TextWidth(shown, tf, 16) : titleW;
        _fullName = cut ? title : null;
        // SiteName is assigned only when the shown text changes, so an arrange that keeps the same
        // cut does not touch the base row.
        if (shown != ShownTitle)
        {
            ShownTitle = shown;
            // The site row lays out from SiteName, so the cut title rides through it.
            SiteName = shown;
        }

        // With no height the row assumes 60, and the title line is centred vertically: (60 − 24) /
        // 2 puts its top at 18.
        double h = height > 0 ? height : 60;
        double line = (h - TitleLineH) / 2;
        TitleZone = new Rect(TitleX, line, _titleInk, TitleLineH);

        // Elements start 10 px after the title ink, and each shown pill adds its width plus a 6 px
        // gap.
        double x = TitleX + _titleInk + 10;
        // Everything is reset first, so an element dropped since the last layout disappears
        // instead of keeping a stale rect.
        _unreadRect = _badgeRect = _dotRect = default;
        DotZone = default;
        if (!string.IsNullOrEmpty(Item.UnreadBadge) && _on[0])
        {
            var ps = ProjectsLook.UnreadPillSize(Item.UnreadBadge);
            // The pill is centred in the title line and nudged 1 px down.
            _unreadRect = new Rect(x, line + (TitleLineH - ps.Height) / 2 + 1, ps.Width, ps.Height);
            x += ps.Width + 6;
        }
        if (badgeText != null && _on[1])
        {
            var ls = ProjectsLook.LabelSize(badgeText);
            _badgeRect = new Rect(x, line + (TitleLineH - ls.Height) / 2, ls.Width, ls.Height);
            x += ls.Width + 6;
        }
        if (Item.SomeoneWorking)
        {
            const double DotSize = 7;
            // The dot sits 2 px after the last element but is clamped so it ends inside the
            // available width. With x at 250 and TitleX + avail at 240, it lands at 233.
            double dx = Math.Min(x + 2, TitleX + avail - DotSize);
            _dotRect = new Rect(dx, line + (TitleLineH - DotSize) / 2 + 1, DotSize, DotSize);
            // The hover target grows by DotTipMargin on each side, so the 7 px dot answers tips
            // over a 17 px square.
            DotZone = _dotRect.Inflate(DotTipMargin);
        }
        InvalidateVisual();
    }

    /// <summary>Longest prefix plus an ellipsis that fits maxW.</summary>
    private static string Ellipsis(string text, Typeface tf, double maxW)
    {
        // Text that already fits is returned unchanged.
        if (ProjectsLook.TextWidth(text, tf, 16) <= maxW) return text;
        // Binary search over prefix length. lo is the longest prefix known to fit with an
        // ellipsis, starting at 0, and the midpoint rounds up so the loop always narrows. For ten
        // characters, the first probe tries five.
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (ProjectsLook.TextWidth(text[..mid] + "…", tf, 16) <= maxW) lo = mid;
            else hi = mid - 1;
        }
        // When no prefix fits, a lone ellipsis is returned even if it is wider than maxW.
        return lo > 0 ? text[..lo] + "…" : "\u2026";
    }

    /// <summary>
    /// One shared brush for the page background, built once for all rows.
    /// </summary>
    private static readonly IImmutableBrush PageBg = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Tokens.AppBg);

    public override void Render(DrawingContext ctx)
    {
        // The fill goes under the base content, so the glow or slide background sits behind the
        // row's own drawing.
        if (RowFill is { } fill)
            ctx.FillRectangle(fill, new Rect(Bounds.Size));
        base.Render(ctx);
        if (_unreadRect.Width > 0) ProjectsLook.PaintUnreadPill(ctx, _unreadRect, Item.UnreadBadge);
        string? text = BadgeText;
        // The tone comes from the state label, while the text comes from BadgeText read again at
        // paint time.
        if (text != null && _badgeRect.Width > 0) ProjectsLook.PaintLabel(ctx, _badgeRect, text, ProjectsRules.RowBadgeTone(Item.StateLabel));
        if (_dotRect.Width > 0)
            ctx.DrawEllipse(new SolidColorBrush(Tokens.Primary), null, _dotRect);
        if (MenuOpen)
        {
            // The menu trigger the host opened the menu from.
            RightZone(new Rect(Bounds.Size), out var lead, out var lane, out _);
            // An 18 px square centred in the lane marks where the menu trigger is drawn.
            var at = Center(lane, 18);
            // Without hover or keyboard focus the lead zone shows the timeline
            // glyph; otherwise the trigger gets the row's fill behind it.
            if (!_pointerIn && !IsFocused)
                DrawTinted(ctx, "timeline", Center(lead, 18), Tokens.Muted);
            else
                ctx.FillRectangle(RowFill ?? PageBg, at.Inflate(1));
            DrawTinted(ctx, "menu", at, Tokens.Primary);
        }
    }

    /// <summary>
    /// Returns an s-by-s square centred in r. For r at x 100 and 40 wide with s 18, the square
    /// starts at x 111.
    /// </summary>
    private static Rect Center(Rect r, double s) => new(r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);

    /// <summary>
    /// True while the host's menu is open over this row; the row then paints
    /// its menu trigger.
    /// </summary>
    public bool MenuOpen
    {
        get => _menuOpen;
        set
        {
            if (_menuOpen == value) return;
            _menuOpen = value;
            InvalidateVisual();
        }
    }
    private bool _menuOpen;

    /// <summary>
    /// The hover text for the point, or null where nothing is cut or stated:
    /// the state badge's full wording takes precedence, then the cut title, then the dot.
    /// </summary>
    internal string? TipAt(Point p)
    {
        // A badge hit wins only when the current state tip is non-empty; otherwise the point falls
        // through to the title and then to the enlarged dot zone.
        if (_badgeRect.Width > 0 && _badgeRect.Contains(p))
            if (StateTipNow() is { Length: > 0 } st) return st;
        if (_fullName != null && TitleZone.Width > 0 && TitleZone.Contains(p)) return _fullName;
        if (DotZone.Width > 0 && DotZone.Contains(p)) return "Someone is working on this project";
        return null;
    }

    /// <summary>The state badge's full wording, read current, falling back to the item's stored tip.</summary>
    private string StateTipNow()
    {
        // The live tip function is preferred. If it throws, the stored StateTip is used, and if it
        // returns null the result is empty, which TipAt treats as no badge tip.
        if (Item.StateTipNow is { } f)
            try { return f() ?? ""; } catch { }
        return Item.StateTip ?? "";
    }

    /// <summary>The tooltip currently raised over this row, null when none.</summary>
    public string? HoverTip => _tip;

    /// <summary>How many times a tip has been raised on this control.</summary>
    internal int TipShows { get; private set; }

    private string? _tip;
    private bool _pointerIn;

    private void ShowTip(string? t)
    {
        // The same text as the current tip is a no-op, so moving within one zone neither resets
        // the tooltip nor adds to TipShows.
        if (string.Equals(t, _tip, StringComparison.Ordinal)) return;
        _tip = t;
        // Count a raise, not the setter: a clear repeated is not a show.
        if (t != null) TipShows++;
        ToolTip.SetTip(this, t);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // _pointerIn decides whether an open menu paints the timeline glyph or the highlighted
        // trigger.
        _pointerIn = true;
        ShowTip(TipAt(e.GetPosition(this)));
    }
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        ShowTip(TipAt(e.GetPosition(this)));
    }
    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _pointerIn = false;
        ShowTip(null);
    }

    public event Action<ProjectRow>? AlertClick;
    public event Action<ProjectRow>? RightClick;

    /// <summary>Keyboard request for this row's actions (Menu key or Shift+F10).</summary>
    public event Action<ProjectRow>? MenuKey;

    /// <summary>True for the gestures that ask to open the row's menu: the dedicated Menu key and Shift+F10.</summary>
    internal static bool IsMenuKey(Key key, KeyModifiers mods)
        => key == Key.Apps
        || (key == Key.F10 && (mods & KeyModifiers.Shift) != 0);

    /// <summary>
    /// True when the request opens on key release rather than the key-down
    /// event: always for the Menu key, and for any gesture the platform
    /// registers as its context-menu hotkey.
    /// </summary>
    internal static bool OpensOnRelease(KeyEventArgs? e)
    {
        // With no event, the request opens on key-down.
        if (e is null) return false;
        if (e.Key == Key.Apps) return true;
        // Any failure reading the platform's hotkey settings falls through to false, so the
        // request opens on key-down.
        try
        {
            var hotkeys = Application.Current?.PlatformSettings?.HotkeyConfiguration;
            if (hotkeys?.OpenContextMenu is { } gestures)
                foreach (var gesture in gestures)
                    if (gesture is { } g && g.Matches(e)) return true;
        }
        catch { }
        return false;
    }

    /// <summary>The gesture whose release must reach us; cleared on delivery.</summary>
    internal Key MenuKeyPending => _menuKeyDown;
    private Key _menuKeyDown;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The gesture is taken only when a MenuKey listener exists; otherwise the key goes to the
        // base row.
        if (IsMenuKey(e.Key, e.KeyModifiers) && MenuKey != null)
        {
            e.Handled = true;
            // A release-style gesture is remembered and fired from OnKeyUp; any other fires now
            // and clears a pending one.
            if (OpensOnRelease(e)) _menuKeyDown = e.Key;
            else { _menuKeyDown = Key.None; MenuKey(this); }
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        // Only the release of the remembered key fires. The pending key is cleared before
        // invoking, so the listener runs once per press.
        if (_menuKeyDown != Key.None && e.Key == _menuKeyDown)
        {
            _menuKeyDown = Key.None;
            e.Handled = true;
            MenuKey?.Invoke(this);
            return;
        }
        base.OnKeyUp(e);
    }

    protected override void OnLostFocus(Avalonia.Input.FocusChangedEventArgs e)
    {
        // Dropping the pending key means a press made before focus left cannot open the menu on a
        // later release.
        _menuKeyDown = Key.None;
        base.OnLostFocus(e);
    }

    private bool InAlert(Point p)
    {
        // The alert hit area exists only while the project is not connected and is the inner part
        // of the base row's box.
        if (!Item.NotConnected) return false;
        var r = BoxInner(BoxRect(new Rect(Bounds.Size)));
        return r.Contains(p);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        // A left release over the alert raises AlertClick and skips the base row's release
        // handling.
        if (e.InitialPressMouseButton == MouseButton.Left && InAlert(e.GetPosition(this)))
        {
            e.Handled = true;
            AlertClick?.Invoke(this);
            return;
        }
        // A right release raises RightClick wherever it lands on the row.
        if (e.InitialPressMouseButton == MouseButton.Right)
        {
            e.Handled = true;
            RightClick?.Invoke(this);
            return;
        }
        base.OnPointerReleased(e);
    }
}
