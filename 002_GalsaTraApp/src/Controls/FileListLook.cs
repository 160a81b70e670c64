/*
 * Paints the pieces of a file-list row that every list shares: the row background, the name and
 * icon ink, a file outline built from a path, a tinted folder bitmap and the expand toggle. Each
 * icon painter first calls InkRect to fit a glyph of a given width-to-height ratio into the
 * caller's square, then strokes or draws into that rect with Ink for the row's selection state.
 * The functions keep no state, so rows can call them from Render in any order.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Controls
{
    /// <summary>The row look of the file lists, pulled out of the controls so every file list draws alike: one row colour, one ink for names and icons, and the checkbox toggle at its glyph ink.</summary>
    public static class FileListLook
    {
        /// <summary>Width / height of a file icon - a page taller than it is wide, 20 x 25.</summary>
        public const double FileAspect = 0.8;
        /// <summary>Width / height of a stacked glyph.</summary>
        public const double StackAspect = 0.95;

        /// <summary>Row back - muted while the row is selected, the page colour otherwise.</summary>
        public static IBrush RowBack(bool selected) { return new SolidColorBrush(selected ? Tokens.MutedBg : Tokens.Bg); }
        /// <summary>A row's name and icon ink. Selection takes the primary colour here.</summary>
        public static Color Ink(bool selected) { return selected ? Tokens.Primary : Tokens.Text; }
        /// <summary>The toggle's ink: muted by default, primary only while the pointer is on the toggle.</summary>
        public static Color ToggleInk(bool hover) { return hover ? Tokens.Primary : Tokens.Muted; }
        /// <summary>The header's own ink: muted at rest, like the toggle glyph it stands in for; primary only while the pointer is on the row.</summary>
        public static Color HeaderInk(bool hover) { return hover ? Tokens.Primary : Tokens.Muted; }
        /// <summary>A glyph's ink rect, centered in the square it sits in, at most 13 high and never wider than the square.</summary>
        public static Rect InkRect(Rect sq, double aspect)
        {
            // Height is capped at 13 and floored at 1, so a tiny or empty square still gets a
            // one-pixel glyph.
            double h = Math.Max(1, Math.Min(13, sq.Height));
            // Width follows the aspect but never passes the square: a 16x16 square at 0.8 gives h
            // 13 and w Math.Round(10.4) = 10.
            double w = Math.Max(1, Math.Min(sq.Width, Math.Round(h * aspect)));
            // Offsets are floored to whole pixels, and the +1 gives an odd leftover's extra pixel
            // to the top: a 16-high square with a 13-high glyph leaves 3, split 2 above and 1
            // below, and the 10-wide glyph sits 3 in from the left.
            return new Rect(sq.X + Math.Floor((sq.Width - w) / 2), sq.Y + Math.Floor((sq.Height - h + 1) / 2), w, h);
        }
        /// <summary>A file icon - a page with a turned corner, outline only, the corner line meeting the silhouette at 45 degrees.</summary>
        public static void PaintFile(DrawingContext ctx, Rect sq, bool selected)
        {
            Rect r = InkRect(sq, FileAspect);
            // Stroke width is 12% of the ink height, at least 1, so a 13-high glyph gets 1.56.
            double t = Math.Max(1, r.Height * 0.12);
            double w = Math.Min(r.Width, r.Height * FileAspect);
            // The page is inset by half the stroke on each side so the outline's outer edge stays
            // inside the ink rect; the 10x13 rect gives a page of 8.44 by 11.44.
            Rect page = new Rect(r.X + (r.Width - w) / 2 + t / 2, r.Y + t / 2, w - t, r.Height - t);
            double left = page.X, top = page.Y, right = page.Right, bottom = page.Bottom;
            // Corner radius is 14% of the page width, at least 1, and the fold is 38%, about 1.18
            // and 3.2 for that page.
            double rad = Math.Max(1, page.Width * 0.14), fold = page.Width * 0.38;
            var pen = new Pen(new SolidColorBrush(Ink(selected)), t, null, PenLineCap.Round, PenLineJoin.Round, 10);
            var g = new StreamGeometry();
            using (var gc = g.Open())
            {
                // The outline starts just past the rounded top-left corner and runs clockwise. The
                // top edge stops fold short of the right, and the diagonal moves fold in both x
                // and y, which gives the 45 degrees.
                gc.BeginFigure(new Point(left + rad, top), false);
                gc.LineTo(new Point(right - fold, top), true);
                gc.LineTo(new Point(right, top + fold), true);
                gc.LineTo(new Point(right, bottom - rad), true);
                // The three rounded corners are quarter arcs of radius rad; the top-right corner
                // is the cut and gets no arc.
                gc.ArcTo(new Point(right - rad, bottom), new Size(rad, rad), 0, false, SweepDirection.Clockwise, true);
                gc.LineTo(new Point(left + rad, bottom), true);
                gc.ArcTo(new Point(left, bottom - rad), new Size(rad, rad), 0, false, SweepDirection.Clockwise, true);
                gc.LineTo(new Point(left, top + rad), true);
                gc.ArcTo(new Point(left + rad, top), new Size(rad, rad), 0, false, SweepDirection.Clockwise, true);
                gc.EndFigure(true);
                // A second, open figure draws the turned-over corner: down from where the top edge
                // ends, then across to where the diagonal lands.
                gc.BeginFigure(new Point(right - fold, top), false);
                gc.LineTo(new Point(right - fold, top + fold), true);
                gc.LineTo(new Point(right, top + fold), true);
                gc.EndFigure(false);
            }
            // A null fill brush leaves the inside of the page showing the row background.
            ctx.DrawGeometry(null, pen, g);
        }
        /// <summary>A folder icon - the shared `project` glyph from the app's own set, tinted with the row's ink.</summary>
        public static void PaintFolder(DrawingContext ctx, Rect sq, bool selected)
        {
            // With no bitmap for the glyph nothing is drawn, and the row keeps just its name.
            Bitmap g = Icons.TintedBitmap("project", Ink(selected));
            if (g == null)
                return;
            const double vbw = 17, vbh = 13;// The `project` viewBox
            // At height 13 the 17/13 ratio asks for a width of 17, so in a 16x16 square the width
            // clamps to 16.
            Rect dest = InkRect(sq, vbw / vbh);
            // Nearest-neighbour sampling applies to this draw only. The pushed state is disposed
            // in finally, so later drawing gets the previous options back even if DrawImage
            // throws.
            DrawingContext.PushedState state = ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.None });
            try { ctx.DrawImage(g, new Rect(8, 16, 84, 68), dest); }
            finally { state.Dispose(); }
        }
        /// <summary>Paints a folder row's toggle glyph - the shared plus or minus. x is the glyph's own left edge and row the row's own rect.</summary>
        public static void PaintToggle(DrawingContext ctx, double x, Rect row, bool expanded, bool hover)
        {
            const double g = 14;
            // The 14px glyph square is centred vertically on the row; horizontally, x is used as
            // given.
            double left = x, top = row.Y + row.Height / 2 - g / 2;
            SiteRowCard.DrawTinted(ctx, expanded ? "minus" : "plus", new Rect(left, top, g, g), ToggleInk(hover));
        }
    }
}
