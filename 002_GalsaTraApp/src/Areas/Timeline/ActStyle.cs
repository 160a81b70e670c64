/*
 * Shared drawing helpers for the timeline views, plus two plain row records. ActUi caches frozen
 * brushes, loaded icons and tinted icon bitmaps in static dictionaries, each behind its own lock,
 * so repeated calls return the same instances. The text helpers measure single lines with
 * FormattedText, and Ellipsize uses those measurements to cut strings to a pixel width. The
 * remaining members build or draw small pieces such as paragraphs, dividers and dropdown chevrons.
 */
namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// Every member is static, and the caches below live for the process because nothing in this
    /// class removes entries.
    /// </summary>
    internal static class ActUi
    {
        /// <summary>
        /// Width threshold used by Gutter: any available width below it gets the 15px gutter.
        /// </summary>
        public const double BpS = 640;
        static readonly System.Collections.Generic.Dictionary<uint, Avalonia.Media.IBrush> _brushes = new();
        /// <summary>
        /// Keyed by the packed ARGB value, so equal colours share one immutable brush; the lock
        /// covers concurrent lookups and inserts.
        /// </summary>
        public static Avalonia.Media.IBrush B(Avalonia.Media.Color c)
        {
            lock (_brushes) return _brushes.TryGetValue(c.ToUInt32(), out var b) ? b : (_brushes[c.ToUInt32()] = new Avalonia.Media.SolidColorBrush(c).ToImmutable());
        }

        // Symmetric gutters: mobile 15px, desktop 30, wide 40. `available`
        // is the content panel width.
        public static double Gutter(double available) => available < BpS ? 15 : available < 960 ? 30 : 40;

        // Two-column page body: the left gutter, then a right column whose right
        // edge keeps at least 21px of breathing room.
        public static void WideColumn(double width, out double x, out double w)
        {
            // With width 800, x is 30, the right margin is 30 and w is 740. With width 300, x is
            // 15, the right margin rises to 21 and w is 264. w is never below 240, even when that
            // exceeds the width.
            x = Gutter(width);
            double right = System.Math.Max(x, 21);
            w = System.Math.Max(240, width - x - right);
        }

        /// <summary>
        /// Comma-separated fallback lists; $Default is Avalonia's built-in default font.
        /// </summary>
        public static readonly Avalonia.Media.FontFamily UiFont = new("Segoe UI, Helvetica Neue, $Default");
        public static readonly Avalonia.Media.FontFamily CodeFont = new("Consolas, Menlo, Courier New, monospace");
        public static readonly Avalonia.Media.FontWeight Medium = GalsaTra.App.Theme.Tokens.MediumWeight;

        public static Avalonia.Controls.TextBlock Para(string text, double size, Avalonia.Media.Color color, int maxLines = 0, Avalonia.Media.FontWeight? weight = null)
        {
            var tb = new Avalonia.Controls.TextBlock
            {
                Text = text ?? "",
                FontSize = size,
                Foreground = B(color),
                FontWeight = weight ?? Avalonia.Media.FontWeight.Normal,
                FontFamily = UiFont,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            };
            // A maxLines of 0 leaves MaxLines at its default; otherwise text wraps and is
            // ellipsis-trimmed once it runs out of lines.
            if (maxLines > 0) tb.MaxLines = maxLines;
            // A one-line paragraph is switched to NoWrap so overflow is trimmed on that single
            // line.
            if (maxLines == 1) tb.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
            return tb;
        }

        // Measured width for a single line — drives the elision shaping below, so a
        // string that already fits stays intact and only real overflow is cut.
        public static double TextWidth(string text, double size, Avalonia.Media.FontWeight weight,
            Avalonia.Media.FontFamily family = null)
            => System.Math.Ceiling(new Avalonia.Media.FormattedText(text ?? "", System.Globalization.CultureInfo.InvariantCulture,
                Avalonia.Media.FlowDirection.LeftToRight, new Avalonia.Media.Typeface(family ?? UiFont,
                    Avalonia.Media.FontStyle.Normal, weight), size, Avalonia.Media.Brushes.Black).WidthIncludingTrailingWhitespace);

        // One line's laid-out height, rounded up to the next pixel.
        public static double LineHeight(double size, Avalonia.Media.FontWeight weight)
            => System.Math.Ceiling(new Avalonia.Media.FormattedText("Ag", System.Globalization.CultureInfo.InvariantCulture,
                Avalonia.Media.FlowDirection.LeftToRight, new Avalonia.Media.Typeface(UiFont,
                    Avalonia.Media.FontStyle.Normal, weight), size, Avalonia.Media.Brushes.Black).Height);

        // Truncated display text with a "…" that actually fits the width. End-elided
        // strings keep the first glyphs and drop the end; `middle` keeps both ends
        // (file paths, task ids).
        public static string Ellipsize(string t, double size, Avalonia.Media.FontWeight weight, double width, bool middle = false,
            Avalonia.Media.FontFamily family = null)
        {
            t = t ?? "";
            // Text that already fits comes back untouched, so the search cost is paid only on real
            // overflow.
            if (TextWidth(t, size, weight, family) <= width) return t;
            // Binary search over how many characters to keep; it relies on a longer kept part
            // never measuring narrower and costs about log2(length) measurements.
            int lo = 0, hi = t.Length;                 // largest kept count that fits
            while (lo < hi)
            {
                // Rounding mid up guarantees progress when lo = mid, e.g. lo 3 and hi 4 tries 4.
                int mid = (lo + hi + 1) / 2;
                if (TextWidth(Cut(t, mid, middle), size, weight, family) <= width) lo = mid; else hi = mid - 1;
            }
            // If even one character plus the ellipsis is too wide, lo stays 0 and a lone "…" is
            // returned, which may itself exceed the width.
            return Cut(t, lo, middle);
        }
        static string Cut(string t, int keep, bool middle)
        {
            // keep counts characters taken from t; the ellipsis is added on top of that count.
            if (keep >= t.Length) return t;
            if (keep <= 0) return "…";
            if (!middle) return t.Substring(0, keep).TrimEnd() + "…";
            // Two fifths of the kept characters go to the front, e.g. keep 10 gives 4 leading and
            // 6 trailing characters.
            int front = keep * 2 / 5, back = keep - front;
            return t.Substring(0, front) + "…" + t.Substring(t.Length - back);
        }

        static readonly System.Collections.Generic.Dictionary<string, Avalonia.Media.Imaging.Bitmap> _icons = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Tries a PNG asset of that name in this area's Assets folder and falls back to
        /// Theme.Icons.Get if loading throws. Whichever result comes back is cached, so neither
        /// source is consulted again for that name.
        /// </summary>
        public static Avalonia.Media.Imaging.Bitmap Icon(string name)
        {
            lock (_icons)
            {
                if (_icons.TryGetValue(name, out var bmp)) return bmp;
                try
                {
                    using var s = Avalonia.Platform.AssetLoader.Open(new System.Uri($"avares://GalsaTra.App/Areas/Timeline/Assets/{name}.png"));
                    bmp = new Avalonia.Media.Imaging.Bitmap(s);
                }
                catch
                {
                    bmp = GalsaTra.App.Theme.Icons.Get(name);
                }
                return _icons[name] = bmp;
            }
        }

        // Color-tinted icon: take each pixel's ALPHA coverage (antialiasing edges stay
        // soft) and recolor it. Cached per (name, color) as a bitmap.
        static readonly System.Collections.Generic.Dictionary<string, Avalonia.Media.Imaging.Bitmap> _tinted = new(System.StringComparer.Ordinal);
        public static Avalonia.Media.Imaging.Bitmap Tinted(string name, Avalonia.Media.Color c)
        {
            var src = Icon(name);
            // A missing source returns null without touching the tint cache.
            if (src == null) return null;
            // The key joins the name and the 8-digit hex ARGB value, e.g. "name|FF3366CC", so each
            // colour of an icon is cached separately.
            string key = name + "|" + c.ToUInt32().ToString("X8");
            lock (_tinted)
            {
                if (_tinted.TryGetValue(key, out var bmp)) return bmp;
                try
                {
                    var ps = src.PixelSize;
                    // The bitmap is created at 96 DPI in premultiplied BGRA, which is the byte
                    // layout the loop below assumes.
                    var wb = new Avalonia.Media.Imaging.WriteableBitmap(ps, new Avalonia.Vector(96, 96),
                        Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                    using (var fb = wb.Lock())
                    {
                        src.CopyPixels(fb);
                        // Rows may be padded, so offsets step by RowBytes rather than Width × 4.
                        int total = fb.RowBytes * ps.Height;
                        var px = new byte[total];
                        System.Runtime.InteropServices.Marshal.Copy(fb.Address, px, 0, total);
                        for (int row = 0; row < ps.Height; row++)
                        for (int col = 0; col < ps.Width; col++)
                        {
                            int i = row * fb.RowBytes + col * 4;
                            // Only the source alpha survives. New alpha is source alpha scaled by
                            // the colour's alpha, and each channel is the colour premultiplied by
                            // it, e.g. source alpha 128 with opaque red gives R 128, G 0, B 0, A
                            // 128.
                            int a = px[i + 3] * c.A / 255;                 // BGRA, premultiplied
                            px[i]     = (byte)(c.B * a / 255);
                            px[i + 1] = (byte)(c.G * a / 255);
                            px[i + 2] = (byte)(c.R * a / 255);
                            px[i + 3] = (byte)a;
                        }
                        System.Runtime.InteropServices.Marshal.Copy(px, 0, fb.Address, total);
                    }
                    bmp = wb;
                }
                catch
                {
                    // A failed conversion is cached as null, so later calls for the same key
                    // return null without retrying.
                    bmp = null;
                }
                return _tinted[key] = bmp;
            }
        }
        /// <summary>
        /// Draws nothing when no tinted bitmap is available; otherwise the whole bitmap is scaled
        /// into r, with high-quality sampling scoped to this one draw.
        /// </summary>
        public static void DrawIcon(Avalonia.Media.DrawingContext ctx, string name, Avalonia.Rect r, Avalonia.Media.Color c)
        {
            var bmp = Tinted(name, c);
            if (bmp == null) return;
            using (ctx.PushRenderOptions(new Avalonia.Media.RenderOptions { BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality }))
                ctx.DrawImage(bmp, new Avalonia.Rect(bmp.Size), r);
        }

        // Control-side icon (context menus, headers).
        public static Avalonia.Controls.Image IconImage(string name, Avalonia.Media.Color c, double size)
        {
            // The image is not hit-testable, so pointer input reaches the control underneath; a
            // null Source leaves an empty image of the given size.
            var img = new Avalonia.Controls.Image
            {
                Source = Tinted(name, c),
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform,
                IsHitTestVisible = false,
            };
            Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(img, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            return img;
        }

        // Dropdown affordance: a small down-chevron inset 16px from the control's
        // right edge, full or muted depending on whether it is enabled.
        public static void DrawSelectArrow(Avalonia.Media.DrawingContext ctx, Avalonia.Rect r, bool enabled)
        {
            // The filled chevron is 8 wide, runs from cy − 2 down to its tip at cy + 3, and is
            // centred 16px left of the right edge, with no outline.
            double s = 8, x = r.Right - 16, cy = r.Y + r.Height / 2;
            var g = new Avalonia.Media.StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(new Avalonia.Point(x - s / 2, cy - s / 4), true);
                c.LineTo(new Avalonia.Point(x + s / 2, cy - s / 4), true);
                c.LineTo(new Avalonia.Point(x, cy + s / 4 + 1), true);
                c.EndFigure(true);
            }
            ctx.DrawGeometry(B(enabled ? GalsaTra.App.Theme.Tokens.Text : GalsaTra.App.Theme.Tokens.Muted), null, g);
        }

        // 1px horizontal divider.
        public static Avalonia.Controls.Control Divider() => new Avalonia.Controls.Border
        {
            Height = 1,
            Background = B(GalsaTra.App.Theme.Tokens.Border),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        };

        // Drop a control from whatever Panel or Decorator holds it so it can be
        // re-added elsewhere.
        public static void Detach(Avalonia.Controls.Control c)
        {
            if (c == null) return;
            // Only Panel and Decorator parents are handled; a control under any other kind of
            // parent stays where it is.
            if (c.Parent is Avalonia.Controls.Panel pnl) pnl.Children.Remove(c);
            else if (c.Parent is Avalonia.Controls.Decorator d) d.Child = null;
        }
    }

    // One "Info" row: label, value, optional note and tooltip text; `Measured=false`
    // marks a placeholder.
    internal sealed class PerformanceRow
    {
        public string Label = "";
        public string Value = "";
        public string Note = "";
        public string Tip = "";
        /// <summary>
        /// Defaults to true, so a row counts as measured unless the caller clears it.
        /// </summary>
        public bool Measured = true;
        /// <summary>
        /// For example, Label "Upload", Value "3 MB/s" and an empty Note give "Upload: 3 MB/s"; a
        /// non-empty note follows after a space.
        /// </summary>
        public override string ToString() => Label + ": " + Value + (Note.Length > 0 ? " " + Note : "");
    }

    // One line for a performance-sample unit: title, meta, tooltip, quality and
    // outcome text, plus the unit it describes.
    internal sealed class PerformanceUnitLine
    {
        public WorkUnit Unit;
        public string Title = "";
        public string Meta = "";
        public string Tip = "";
        public bool AnyMissing;
        public string Quality = "";
        public string Outcome = "";
    }
}
