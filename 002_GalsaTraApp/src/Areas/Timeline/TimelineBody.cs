/*
 * Draws the timeline as a custom-painted control: a 74-pixel header of author tabs with counts,
 * then fixed 26-pixel rows, each with a rail dot, time label, author and action label. Reload
 * copies rows and tabs from the TimelineModel, and it must run again after the model changes. The
 * control itself keeps only scroll offsets, hover state and the tab hit rectangles recorded while
 * painting. Pointer input is split at y 74. Above that line the wheel scrolls the tabs sideways
 * and clicks choose a filter. Below it the wheel scrolls the rows and, near the end, asks the
 * model for older entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

public sealed class TimelineBody : Control
{
    /// <summary>
    /// RailX is the x of the vertical rail and its dots, ContentX is where row text starts, and
    /// DotD is the horizontal padding at each end of a tab.
    /// </summary>
    private const double RailX = 34, ContentX = 56, DotD = 10;
    private static readonly Typeface Regular = new Typeface("Segoe UI, Helvetica Neue, $Default");
    private static readonly Typeface Medium = new Typeface("Segoe UI, Helvetica Neue, $Default", FontStyle.Normal, Tokens.MediumWeight);
    private static readonly IImmutableBrush BgBrush = new ImmutableSolidColorBrush(Tokens.Bg);
    private static readonly IImmutableBrush HoverBrush = new ImmutableSolidColorBrush(Tokens.MutedBg);
    private static readonly IImmutableBrush MutedBrush = new ImmutableSolidColorBrush(Tokens.Muted);
    private static readonly IImmutableBrush TextBrush = new ImmutableSolidColorBrush(Tokens.Text);
    private static readonly IImmutableBrush HeadingBrush = new ImmutableSolidColorBrush(Tokens.Heading);
    private static readonly IImmutableBrush PrimaryBrush = new ImmutableSolidColorBrush(Tokens.Primary);
    private static readonly IPen BorderPen = new ImmutablePen(new ImmutableSolidColorBrush(Tokens.Border), 1);
    private static readonly IPen RailPen = new ImmutablePen(PrimaryBrush, 2);

    /// <summary>
    /// The model supplies rows, tabs, read state, filter, clock and texts; this control changes it
    /// only through SetAuthorFilter and TryLoadOlder.
    /// </summary>
    private readonly TimelineModel _model;
    /// <summary>
    /// Snapshots taken by Reload, left as they are until the next Reload. Each tab pairs an author
    /// key with its count, and the empty key stands for All.
    /// </summary>
    private List<TimelineItem> _rows = new List<TimelineItem>();
    private List<KeyValuePair<string, int>> _tabs = new List<KeyValuePair<string, int>>();
    /// <summary>
    /// Rebuilt on every paint, so TabAt tests the rectangles of the last painted frame, already
    /// shifted by the tab scroll.
    /// </summary>
    private readonly List<KeyValuePair<string, Rect>> _tabHits = new List<KeyValuePair<string, Rect>>();
    /// <summary>
    /// Vertical offset of the row list, kept between 0 and the maximum derived from TotalHeight.
    /// </summary>
    private double _scrollY;
    /// <summary>
    /// Horizontal tab offset; _tabsTotalWidth is the unscrolled width of all tabs plus the 6-pixel
    /// lead, measured during painting and 0 before the first paint.
    /// </summary>
    private double _tabScrollX;
    private double _tabsTotalWidth;
    /// <summary>
    /// Last pointer y, or -1 when the pointer is outside. Rows are resolved from it at render time,
    /// so after a scroll the highlight moves to whichever row now sits under that y.
    /// </summary>
    private double _hoverY = -1;
    private string _hoverTabKey;

    public TimelineBody(TimelineModel model)
    {
        _model = model;
        ClipToBounds = true;
        Focusable = false;
        // Runs at once so the first frame has data; Bounds is still empty then, and OnSizeChanged
        // clamps again once a size is known.
        Reload();
    }

    public double ScrollY { get { return _scrollY; } }
    public IReadOnlyList<TimelineItem> Rows { get { return _rows; } }
    public IReadOnlyList<KeyValuePair<string, Rect>> TabHits { get { return _tabHits; } }

    public void Reload()
    {
        _rows = _model.RenderList();
        _tabs = _model.Tabs();
        // Clamping after the swap keeps the offset valid when the new list is shorter.
        ClampScroll();
        InvalidateVisual();
    }

    /// <summary>
    /// Header 74, plus 26 per row, plus 12 of bottom padding; 10 rows give 346.
    /// </summary>
    public double TotalHeight { get { return 74 + _rows.Count * 26 + 12; } }

    private void ClampScroll()
    {
        // The extra 16 lets the end scroll 16 pixels further. A 346-high content in a 300-high
        // control gives a maximum of 62, and content shorter than the control gives 0.
        double max = Math.Max(0, TotalHeight - Bounds.Height + 16);
        if (_scrollY > max) _scrollY = max;
        if (_scrollY < 0) _scrollY = 0;
    }

    private int RowIndexAt(double y)
    {
        // Any y at or above 74 is header, including the -1 no-hover value, so it never maps to a
        // row.
        if (y < 0 || y <= 74) return -1;
        double top = -_scrollY + 74;
        // The index is the offset below the first row's scrolled top: with _scrollY 30 the top is
        // 44, and y 120 gives floor(76 / 26) = 2.
        int i = (int)Math.Floor((y - top) / 26);
        return i < 0 || i >= _rows.Count ? -1 : i;
    }

    private string TabAt(Point p)
    {
        // Only header points are tested against the tab rectangles, which themselves start at y
        // 28.
        if (p.Y > 74) return null;
        foreach (KeyValuePair<string, Rect> h in _tabHits)
            if (h.Value.Contains(p)) return h.Key;
        return null;
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        Point p = e.GetPosition(this);
        // Delta.Y is in wheel notches, so one notch is 120 here: rows move 40 pixels and tabs 60
        // pixels.
        double delta = e.Delta.Y * 120;
        // The tab strip scrolls only when the pointer is in the header and the tabs are wider than
        // the control; otherwise, even over the header, the rows scroll.
        if (p.Y <= 74 && _tabsTotalWidth > Bounds.Width)
        {
            // Wheel down (negative Delta.Y) raises the offset and reveals tabs further right; the
            // clamp below uses the same 16-pixel slack as the rows.
            _tabScrollX -= delta / 2;
            double max = Math.Max(0, _tabsTotalWidth - Bounds.Width + 16);
            if (_tabScrollX < 0) _tabScrollX = 0;
            if (_tabScrollX > max) _tabScrollX = max;
            InvalidateVisual();
        }
        else ScrollBy(-delta / 3);
        // Marked handled so the wheel event does not bubble on to enclosing controls.
        e.Handled = true;
    }

    public void ScrollBy(double dy)
    {
        _scrollY += dy;
        double max = Math.Max(0, TotalHeight - Bounds.Height + 16);
        if (_scrollY < 0) _scrollY = 0;
        if (_scrollY > max) _scrollY = max;
        // After clamping, older entries are requested once the offset is within 78 pixels (three
        // rows) of the end. This fires on every call that ends in that zone, so repeated notches
        // call TryLoadOlder again. When the content barely overflows, say with a maximum of 62,
        // every call qualifies because 62 - 78 is negative. With nothing to scroll (maximum 0) it
        // never fires.
        if (max > 0 && _scrollY >= max - 78) _model.TryLoadOlder();
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only left presses on a tab are handled; presses on rows pass through untouched.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        string key = TabAt(e.GetPosition(this));
        if (key != null)
        {
            ClickTab(key);
            e.Handled = true;
        }
    }

    public void ClickTab(string key)
    {
        // Clicking the current filter does nothing; the comparison ignores case, as the selected
        // check in PaintTabStrip does.
        if (!string.Equals(_model.AuthorFilter, key, StringComparison.OrdinalIgnoreCase))
        {
            // The offset returns to the top before the model switches filter; the new rows appear
            // here only after Reload.
            _scrollY = 0;
            _model.SetAuthorFilter(key);
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        Point p = e.GetPosition(this);
        string tab = TabAt(p);
        // Rows before and after the move are compared, so moving inside one row or one tab
        // triggers no repaint.
        int prev = RowIndexAt(_hoverY), cur = RowIndexAt(p.Y);
        bool tabChanged = !string.Equals(tab, _hoverTabKey, StringComparison.Ordinal);
        _hoverY = p.Y;
        _hoverTabKey = tab;
        Cursor = tab != null ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        if (tabChanged || prev != cur) InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Repaints only if a row or a tab was highlighted.
        bool changed = _hoverY >= 0 || _hoverTabKey != null;
        _hoverY = -1;
        _hoverTabKey = null;
        Cursor = Cursor.Default;
        if (changed) InvalidateVisual();
    }

    /// <summary>
    /// Places the hover one pixel below row i's top under the current scroll, so RowIndexAt maps it
    /// back to i; with _scrollY 0, row 2 gives y 127. A row scrolled up under the header lands at
    /// or above 74, and nothing is highlighted.
    /// </summary>
    public void HoverRow(int i) { _hoverY = 74 - _scrollY + i * 26 + 1; InvalidateVisual(); }

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // A resize changes the maximum offset, so the offset is clamped again.
        ClampScroll();
    }

    private static FormattedText Text(string s, Typeface tf, double size, IBrush brush)
    {
        return new FormattedText(s ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, brush);
    }

    public override void Render(DrawingContext g)
    {
        double w = Bounds.Width, h = Bounds.Height;
        g.FillRectangle(BgBrush, new Rect(0, 0, w, h));
        PaintTabStrip(g, w);
        // The banner text is cut to one line with an ellipsis, and its MaxTextWidth never drops
        // below 1.
        if (_model.ShowLocalFallbackBanner)
        {
            Rect banner = new Rect(0, 0, w, 28);
            g.FillRectangle(new SolidColorBrush(Tokens.AlertWarningBg), banner);
            g.FillRectangle(new SolidColorBrush(Tokens.Warning), new Rect(0, 0, 3, 28));
            FormattedText bt = Text(_model.BannerText, Regular, 14, TextBrush);
            bt.MaxTextWidth = Math.Max(1, w - 30); bt.MaxLineCount = 1; bt.Trimming = TextTrimming.CharacterEllipsis;
            g.DrawText(bt, new Point(15, (28 - bt.Height) / 2));
        }
        // With no rows, a centred message fills the area below the header; that area is at least
        // 40 pixels tall even when the control is shorter than the header.
        if (_rows.Count == 0)
        {
            FormattedText empty = Text(_model.EmptyMessage, Regular, 14, MutedBrush);
            empty.TextAlignment = TextAlignment.Center; empty.MaxTextWidth = Math.Max(1, w);
            double area = Math.Max(40, h - 74);
            g.DrawText(empty, new Point(0, 74 + (area - empty.Height) / 2));
            return;
        }

        // Every row in one frame measures its time label against the same now and zone.
        DateTime now = _model.Service.UtcNow;
        TimeZoneInfo zone = _model.Service.LocalZone;
        // Hover is resolved from the stored y under the current scroll.
        int hover = RowIndexAt(_hoverY);
        double top = -_scrollY + 74;
        double rowH = 26;
        // The clip keeps rows scrolled upward from painting over the tab strip.
        using (g.PushClip(new Rect(0, 74, w, Math.Max(0, h - 74))))
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                // Rows wholly above the view are skipped but still advance top, and the loop stops
                // at the first row that starts below the bottom edge.
                if (top + rowH >= 0)
                {
                    if (top > h) break;
                    TimelineItem it = _rows[i];
                    bool isRead = _model.IsRead(it);
                    Color color = TimelineText.ActionColor(it.EventName, it.EventClass);
                    bool isHover = i == hover;
                    IBrush rowBg = isHover ? HoverBrush : BgBrush;
                    if (isHover) g.FillRectangle(HoverBrush, new Rect(0, top, w, rowH));

                    // Each row draws its own rail segment, so the rail runs unbroken through the
                    // visible rows.
                    g.DrawLine(RailPen, new Point(RailX, top), new Point(RailX, top + rowH));
                    double dx = RailX, dy = top + rowH / 2;
                    // A disc of radius 8 in the row's background colour, hover-coloured when
                    // hovered, cuts the rail around the dot.
                    g.DrawEllipse(rowBg, null, new Point(dx, dy), 8, 8);
                    // Unread rows get a solid dot in the action colour with a faint halo at alpha
                    // 60; read rows get a hollow ring drawn with the rail pen.
                    if (!isRead)
                    {
                        Pen halo = new Pen(new SolidColorBrush(Color.FromArgb(60, color.R, color.G, color.B)), 3);
                        g.DrawEllipse(null, halo, new Point(dx, dy), 7, 7);
                        g.DrawEllipse(new SolidColorBrush(color), null, new Point(dx, dy), 5, 5);
                    }
                    else
                    {
                        g.DrawEllipse(BgBrush, null, new Point(dx, dy), 5, 5);
                        g.DrawEllipse(null, RailPen, new Point(dx, dy), 4, 4);
                    }

                    double x = ContentX;
                    FormattedText time = Text(TimelineText.RowTimeLabel(it.TsUtc, now, zone), Regular, 13, MutedBrush);
                    g.DrawText(time, new Point(x, top + (rowH - time.Height) / 2));
                    // Time, author and label run left to right, each starting where the previous
                    // text's width ends.
                    x += time.WidthIncludingTrailingWhitespace;
                    FormattedText comp = Text("  ·  " + TimelineText.NiceName(_model.AuthorOf(it)), Regular, 13, MutedBrush);
                    g.DrawText(comp, new Point(x, top + (rowH - comp.Height) / 2));
                    x += comp.WidthIncludingTrailingWhitespace;
                    double avail = w - x - 16;
                    // The label is drawn only if more than 24 pixels remain after a 16-pixel right
                    // margin. It is trimmed to one line, and unread rows use the medium weight and
                    // heading brush.
                    if (avail > 24)
                    {
                        FormattedText hl = Text("  ·  " + TimelineText.HumanLabel(it),
                            isRead ? Regular : Medium, 14, isRead ? TextBrush : HeadingBrush);
                        hl.MaxTextWidth = avail; hl.MaxLineCount = 1; hl.Trimming = TextTrimming.CharacterEllipsis;
                        g.DrawText(hl, new Point(x, top + (rowH - hl.Height) / 2));
                    }
                }
                // top advances for every row, drawn or not, keeping positions in step with
                // RowIndexAt.
                top += rowH;
            }
        }
    }

    private void PaintTabStrip(DrawingContext g, double w)
    {
        // Hit rectangles are rebuilt in tab order on every paint.
        _tabHits.Clear();
        double height = 74;
        g.FillRectangle(BgBrush, new Rect(0, 0, w, height));
        g.DrawLine(BorderPen, new Point(0, height - 0.5), new Point(w, height - 0.5));
        g.DrawText(Text("Filter by author", Regular, 13, MutedBrush), new Point(16, 6));
        // Tabs are clipped to the band from y 26 to the header's bottom, below the caption.
        using (g.PushClip(new Rect(0, 26, w, height - 26)))
        {
            // Tabs start 6 pixels in, shifted left by the tab scroll.
            double x = 6 - _tabScrollX;
            double tabTop = 28;
            double tabHeight = height - 28;
            foreach (KeyValuePair<string, int> tab in _tabs)
            {
                // The empty key is the All tab, drawn with the label All and no avatar.
                bool all = tab.Key.Length == 0;
                string label = all ? "All" : tab.Key;
                // Selection ignores case like ClickTab; hover compares ordinally because
                // _hoverTabKey comes from these same keys.
                bool selected = string.Equals(tab.Key, _model.AuthorFilter, StringComparison.OrdinalIgnoreCase);
                bool hovered = !selected && _hoverTabKey != null && string.Equals(tab.Key, _hoverTabKey, StringComparison.Ordinal);
                FormattedText name = Text(label, Regular, 14, selected ? HeadingBrush : hovered ? TextBrush : MutedBrush);
                double nameW = Math.Ceiling(name.WidthIncludingTrailingWhitespace);
                string cnt = tab.Value.ToString(CultureInfo.InvariantCulture);
                FormattedText count = Text(cnt, Medium, 13, selected ? Brushes.White : MutedBrush);
                // The count capsule is the count text width plus 14 pixels of padding.
                double capW = Math.Ceiling(count.WidthIncludingTrailingWhitespace) + 20 - 6;
                const double capH = 22;
                double avatarSize = all ? 0 : 22;
                // For a name 40 wide and a capsule 22 wide, an author tab is 10+22+7+40+5+22+10 =
                // 116 and the All tab is 87. The rectangle spans y 28 to 74 and doubles as the hit
                // rectangle.
                double tabWidth = DotD + avatarSize + (all ? 0 : 7) + nameW + 5 + capW + DotD;
                Rect tabRect = new Rect(x, tabTop, tabWidth, tabHeight);
                double cx = tabRect.X + DotD;
                if (!all)
                {
                    Rect avatarRect = new Rect(cx, tabRect.Y + (tabHeight - avatarSize) / 2, avatarSize, avatarSize);
                    g.DrawEllipse(new SolidColorBrush(Tokens.PalePrimary), new Pen(new SolidColorBrush(Tokens.BorderXLight), 1),
                        avatarRect.Center, avatarSize / 2 - 0.5, avatarSize / 2 - 0.5);
                    FormattedText initials = Text(TimelineText.Initials(tab.Key), Medium, 13, PrimaryBrush);
                    g.DrawText(initials, new Point(avatarRect.X + (avatarSize - initials.Width) / 2, avatarRect.Y + (avatarSize - initials.Height) / 2));
                    cx += avatarSize + 7;
                }
                g.DrawText(name, new Point(cx, tabRect.Y + (tabHeight - name.Height) / 2));
                Rect cap = new Rect(cx + nameW + 5, tabRect.Y + (tabHeight - capH) / 2, capW, capH);
                // The corner radius is min(20, 11) = 11, half the capsule height, which gives a
                // full pill.
                g.DrawRectangle(selected ? PrimaryBrush : HoverBrush, null, cap, Math.Min(20, capH / 2), Math.Min(20, capH / 2));
                g.DrawText(count, new Point(cap.X + (cap.Width - count.Width) / 2, cap.Y + (cap.Height - count.Height) / 2));
                // The selected tab gets a 2-pixel underline on the header's bottom edge.
                if (selected) g.FillRectangle(PrimaryBrush, new Rect(tabRect.X, height - 2, tabRect.Width, 2));

                _tabHits.Add(new KeyValuePair<string, Rect>(tab.Key, tabRect));
                x += tabWidth;
            }
            // Adding the scroll back gives the unscrolled width, 6 plus all tab widths, which
            // OnPointerWheelChanged compares with Bounds.Width.
            _tabsTotalWidth = x + _tabScrollX;
        }
    }
}
