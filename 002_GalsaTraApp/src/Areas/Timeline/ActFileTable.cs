/*
 * Builds a bordered table of changed files: a header band of column titles, one canvas row per
 * entry, and an optional "Show fewer" link. The table never sorts or filters itself. Header clicks
 * raise SortRequested with the column's sort key, and the more row and fewer link raise
 * AllFilesRequested with true or false, so the owner must rebuild it from new data. Every header
 * cell and row cell is placed on a canvas at the column's X and W, so all rows share one grid. Two
 * private controls draw the header titles with a sort triangle and the file, stacked-sheet or
 * folder glyphs.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using System;
using System.Collections.Generic;
using System.Globalization;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using T = GalsaTra.App.Areas.Timeline.ActivityText;
using Tt = GalsaTra.App.Theme.Tokens;
using static GalsaTra.App.Areas.Timeline.ActUi;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>The in-expand file table. One table per path set, so the columns line up.</summary>
internal sealed class ActFileTable : StackPanel
{
    public readonly T.FileTable Table;
    /// <summary>
    /// Set to the last row built with Role 1, and stays null when no such row exists.
    /// </summary>
    public Control? MoreRow { get; private set; }
    public ActLink? FewerLink { get; private set; }
    public event Action<int>? SortRequested;
    public event Action<bool>? AllFilesRequested;
    /// <summary>
    /// Maps each sortable column's sort key to its header cell. It is filled only in Header, so it
    /// stays empty when the table is not sortable, and a later column with the same key overwrites
    /// an earlier one.
    /// </summary>
    public readonly Dictionary<int, Control> SortCells = new();

    /// <summary>
    /// RowH is the height of the header and of every row. LeftPad and TextRight pad only the
    /// table's outer edges, while CellPad pads the inner edges between columns.
    /// </summary>
    public const double RowH = 28;
    public const double Inset = 5;
    public const double LeftPad = 4, TextRight = 4;
    public const double CellPad = 6, Glyph = 16;

    private static double L(int ci) => ci == 0 ? LeftPad : CellPad;
    private static double R(int ci, int last) => ci == last ? TextRight : CellPad;

    /// <summary>
    /// sort is matched against each column's Sort value to mark the active column, and desc picks
    /// the arrow direction and the spoken order.
    /// </summary>
    public ActFileTable(T.FileTable t, double width, int sort, bool desc)
    {
        Table = t;
        Orientation = Orientation.Vertical;
        Width = width;
        // The 1px border and 4px padding sit inside the given width, so column X values are
        // measured from inside that padding.
        var card = new Border { BorderBrush = B(Tt.Border), BorderThickness = new Thickness(1),
            Background = B(Tt.Bg), Padding = new Thickness(4) };
        var body = new StackPanel { Orientation = Orientation.Vertical };
        body.Children.Add(Header(t, sort, desc));
        for (var i = 0; i < t.Rows.Count; i++) body.Children.Add(Row(t, t.Rows[i]));
        card.Child = body;
        Children.Add(card);

        if (t.ShowFewer)
        {
            // Passing false asks the owner to collapse the list again.
            var link = new ActLink("Show fewer", () => AllFilesRequested?.Invoke(false), 14) {
                                                                                            Margin = new Thickness(0, 8, 0, 0) };
            Children.Add(link);
            FewerLink = link;
        }

        AutomationProperties.SetName(this, "Files changed");
    }

    private sealed class HeaderCell : Control
    {
        private readonly string _title;
        private readonly bool _right, _sortable, _sorted, _desc;
        private bool _hov;
        public event Action? Click;

        /// <summary>
        /// Only sortable cells get a hand cursor, focus, hover and click handling; the others are
        /// inert labels.
        /// </summary>
        public HeaderCell(string title, bool right, bool sortable, bool sorted, bool desc)
        {
            _title = title; _right = right; _sortable = sortable; _sorted = sorted; _desc = desc;
            if (sortable)
            {
                Cursor = new Cursor(StandardCursorType.Hand);
                Focusable = true;
                PointerEntered += (_, _) => { _hov = true; InvalidateVisual(); };
                PointerExited += (_, _) => { _hov = false; InvalidateVisual(); };
                PointerReleased += (_, e) =>
                {
                    // Only a left-button release counts, and marking it handled keeps the click
                    // from reaching parent controls.
                    if (e.InitialPressMouseButton != MouseButton.Left) return;
                    e.Handled = true; Click?.Invoke();
                };
                KeyDown += (_, e) =>
                {
                    // Enter and Space make a focused header act the same as a click.
                    if (e.Key is not (Key.Enter or Key.Space)) return;
                    e.Handled = true; Click?.Invoke();
                };
                GotFocus += (_, _) => InvalidateVisual();
                LostFocus += (_, _) => InvalidateVisual();
            }
        }

        public override void Render(DrawingContext ctx)
        {
            // The transparent fill makes the whole cell hit-testable rather than just the drawn
            // text.
            ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            // Hover or focus highlights the title and arrow only on sortable cells.
            var color = (_hov || IsFocused) && _sortable ? Tt.Primary : Tt.Muted;
            var ft = new FormattedText(_title, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(UiFont, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), 13, B(color));
            var tw = ft.WidthIncludingTrailingWhitespace;
            var pad = 4.0;
            // Right-aligned titles end 4 from the right edge: with a width of 80 and a text width
            // of 30, x is 46.
            var x = _right ? Bounds.Width - pad - tw : pad;
            ctx.DrawText(ft, new Point(x, (Bounds.Height - ft.Height) / 2));

            if (_sorted)
            {
                // The triangle, 6 wide because s is 3, sits 12 left of right-aligned text or 5
                // past left-aligned text.
                var cx = _right ? x - 12 : x + tw + 5;
                var cy = Bounds.Height / 2;
                const double s = 3;
                var tri = new StreamGeometry();
                using (var g = tri.Open())
                {
                    // Descending puts the flat side on top at cy - 1.5 with the tip at cy + 3
                    // pointing down; ascending mirrors this.
                    if (_desc) { g.BeginFigure(new Point(cx, cy - s / 2), true);
                                 g.LineTo(new Point(cx + s * 2, cy - s / 2)); g.LineTo(new Point(cx + s, cy + s)); }
                    else { g.BeginFigure(new Point(cx, cy + s / 2), true);
                           g.LineTo(new Point(cx + s * 2, cy + s / 2)); g.LineTo(new Point(cx + s, cy - s)); }
                    g.EndFigure(true);
                }
                ctx.DrawGeometry(B(color), null, tri);
            }
        }
    }

    private sealed class SheetGlyph : Control
    {
        private readonly int _kind; // 0 File, 1 Files (back), 2 Folder
        private readonly bool _active;

        public SheetGlyph(int kind, bool active)
        {
            _kind = kind;
            _active = active;
            IsHitTestVisible = false;
        }

        public override void Render(DrawingContext ctx)
        {
            var holder = new Rect(Bounds.Size);
            // Kind 2 paints an inactive folder, kind 0 a file using the active flag, and any other
            // kind two overlapping sheets.
            if (_kind == 2) FileListLook.PaintFolder(ctx, holder, false);
            else if (_kind == 0) FileListLook.PaintFile(ctx, holder, _active);
            else
            {
                var g = FileListLook.InkRect(holder, 0.95);
                var c = Tt.Muted;
                // Offset is 22% of the ink height and at least 2; a height of 15.2 gives 3.344,
                // which rounds to 3.
                var off = Math.Max(2, Math.Round(g.Height * 0.22));
                Sheet(ctx, new Rect(g.X + off, g.Y, Math.Max(1, g.Width - off), Math.Max(1, g.Height - off)), c, null);
                // The front sheet is drawn second and filled with the background, so it covers the
                // part of the back sheet it overlaps.
                Sheet(ctx, new Rect(g.X, g.Y + off, Math.Max(1, g.Width - off), Math.Max(1, g.Height - off)), c,
                    B(Tt.Bg));
            }
        }

        /// <summary>
        /// Outlines a page with a folded top-right corner and the other three corners rounded. The
        /// rectangle shrinks by half the stroke width on each side, so the stroke stays within r.
        /// </summary>
        private static void Sheet(DrawingContext ctx, Rect r, Color c, IBrush? fill)
        {
            var inset = Math.Max(1, r.Height * 0.12);
            var ink = new Rect(r.X + inset / 2, r.Y + inset / 2, Math.Max(1, r.Width - inset), Math.Max(1, r.Height - inset));
            var x = ink.X; var y = ink.Y; var right = ink.Right; var bottom = ink.Bottom;
            var radius = Math.Max(1, ink.Width * 0.14);
            var fold = ink.Width * 0.38;
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                // The outline is filled only when a fill brush is passed.
                g.BeginFigure(new Point(x + radius, y), fill is not null);
                g.LineTo(new Point(right - fold, y));
                g.LineTo(new Point(right, y + fold));
                g.LineTo(new Point(right, bottom - radius));
                g.ArcTo(new Point(right - radius, bottom), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
                g.LineTo(new Point(x + radius, bottom));
                g.ArcTo(new Point(x, bottom - radius), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
                g.LineTo(new Point(x, y + radius));
                g.ArcTo(new Point(x + radius, y), new Size(radius, radius), 0, false, SweepDirection.Clockwise);
                g.EndFigure(true);
                // A second, open figure draws the crease of the folded corner.
                g.BeginFigure(new Point(right - fold, y), false);
                g.LineTo(new Point(right - fold, y + fold));
                g.LineTo(new Point(right, y + fold));
                g.EndFigure(false);
            }
            ctx.DrawGeometry(fill, new Pen(B(c), inset, null, PenLineCap.Round, PenLineJoin.Round, 10), geo);
        }
    }

    private Control Header(T.FileTable t, int sort, bool desc)
    {
        var band = new Canvas { Height = RowH };
        for (var i = 0; i < t.Columns.Count; i++)
        {
            var c = t.Columns[i];
            // A column is clickable only when its Sort is positive and the table is sortable, but
            // the arrow shows whenever its key matches sort.
            var sortable = c.Sort > 0 && t.Sortable;
            var sorted = c.Sort > 0 && c.Sort == sort;
            var cell = new HeaderCell(c.Title, c.Right, sortable, sorted, desc)
            {
                Width = c.W, Height = RowH,
            };
            if (sortable)
            {
                // Copying the key into a local gives each handler its own column value.
                var column = c.Sort;
                cell.Click += () => SortRequested?.Invoke(column);
                AutomationProperties.SetName(cell, "Sort files by " + c.Title + (sorted ? (desc ? ", sorted Z to A" : ", sorted A to Z") : ""));
                SortCells[column] = cell;
            }
            Canvas.SetLeft(cell, c.X);
            band.Children.Add(cell);
        }
        var rule = new Border { Height = 1, Background = B(Tt.Border), IsHitTestVisible = false };
        // The Panel stacks the 1px rule over the bottom edge of the cell band.
        var grid = new Panel { Height = RowH };
        grid.Children.Add(band);
        rule.VerticalAlignment = VerticalAlignment.Bottom;
        grid.Children.Add(rule);
        return grid;
    }

    private Control Row(T.FileTable t, T.FileRow fr)
    {
        // A hit file row gets the muted background and a primary-colored name.
        var bg = fr.Role == 0 && fr.Hit ? Tt.MutedBg : Tt.Bg;
        var band = new Canvas { Height = RowH, Background = B(bg) };
        var last = t.Columns.Count - 1;

        var nameCell = t.Columns[0];
        var nameX = nameCell.X + L(0);
        var nameY = 6.0;
        var hot = fr.Role == 0 && fr.Hit;
        // File rows get a single file glyph, active when hit; every other role gets the
        // stacked-sheets glyph.
        var g = new SheetGlyph(fr.Role != 0 ? 1 : 0, hot || fr.Role == 1) { Width = 16, Height = 16 };
        Canvas.SetLeft(g, nameX);
        Canvas.SetTop(g, nameY);
        band.Children.Add(g);
        // Text starts after the 16px glyph and a 6px gap. With column X 0 and W 200 in a
        // multi-column table, the glyph sits at 4, the text at 26, and the text width is 200 - 6 -
        // 26 = 168.
        var nameTextX = nameX + 16 + 6;
        var nameW = Math.Max(1, nameCell.X + nameCell.W - R(0, last) - nameTextX);
        var nameColor = fr.Role == 1 ? Tt.Primary : (fr.Role == 2 ? Tt.Muted : (hot ? Tt.Primary : Tt.Text));
        // The name is pre-trimmed to fit at size 14, and the text block's own ellipsis trimming
        // stays as a fallback.
        var name = Text(ActUi.Ellipsize(fr.Name, 14, FontWeight.Normal, nameW), nameColor, nameW);
        Canvas.SetLeft(name, nameTextX);
        band.Children.Add(name);

        // Only file rows fill the other columns; other roles show just the name cell across the
        // row.
        if (fr.Role == 0)
        {
            for (var i = 1; i < t.Columns.Count; i++)
            {
                var c = t.Columns[i];
                var x = c.X + L(i);
                var w = Math.Max(1, c.W - L(i) - R(i, last));
                // The folder column repeats the name column's layout of glyph, gap and trimmed
                // text.
                if (c.Key == "folder")
                {
                    var fg = new SheetGlyph(2, false) { Width = 16, Height = 16 };
                    Canvas.SetLeft(fg, x);
                    Canvas.SetTop(fg, 6);
                    band.Children.Add(fg);
                    var tx = x + 16 + 6;
                    var tw = Math.Max(1, c.X + c.W - R(i, last) - tx);
                    var t2 = Text(ActUi.Ellipsize(fr.Folder, 14, FontWeight.Normal, tw), Tt.Text, tw);
                    Canvas.SetLeft(t2, tx);
                    band.Children.Add(t2);
                    continue;
                }
                // Unknown column keys yield an empty string, and empty values are skipped, so no
                // text block is added for them.
                var s = c.Key == "change" ? fr.Change : c.Key == "size" ? fr.Size : c.Key == "time" ? fr.Time : "";
                if (s.Length == 0) continue;
                var tb = Text(s, Tt.Text, w, c.Right);
                Canvas.SetLeft(tb, x);
                band.Children.Add(tb);
            }
        }

        if (fr.Tip.Length > 0) ToolTip.SetTip(band, fr.Tip);
        // File rows are announced by base name followed by the full path; other rows by their name
        // and tip.
        AutomationProperties.SetName(band, fr.Role == 0 ? DocsFileGlyph.BaseName(fr.Path) + ", " + fr.Path : fr.Name + ": " + fr.Tip);
        // The tag marks file rows by path and other rows by their role number.
        band.Tag = fr.Role == 0 ? "file:" + fr.Path : "role:" + fr.Role;

        // A Role 1 row acts as a link that asks for the full list, by mouse or keyboard.
        if (fr.Role == 1)
        {
            band.Cursor = new Cursor(StandardCursorType.Hand);
            band.Focusable = true;
            band.PointerEntered += (_, _) => name.Foreground = B(Tt.PrimaryHover);
            band.PointerExited += (_, _) => name.Foreground = B(Tt.Primary);
            band.PointerReleased += (_, e) =>
            {
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true; AllFilesRequested?.Invoke(true);
            };
            band.KeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Enter or Key.Space)) return;
                e.Handled = true; AllFilesRequested?.Invoke(true);
            };
            MoreRow = band;
        }
        return band;
    }

    /// <summary>
    /// The top padding centers one line of 14px text within RowH using its line height. The block
    /// ignores hit tests, so hover and clicks fall through to the row.
    /// </summary>
    private static TextBlock Text(string text, Color c, double w, bool right = false) => new()
    {
        Text = text ?? "", FontSize = 14, FontFamily = UiFont, Foreground = B(c),
        Width = w, Height = RowH, TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextAlignment = right ? TextAlignment.Right : TextAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Padding = new Thickness(0, (RowH - LineHeight(14, FontWeight.Normal)) / 2, 0, 0),
        IsHitTestVisible = false,
    };
}
