/*
 * Lays out a search field's leading magnifier and renders that glyph sharply at any screen scale.
 * On first use LoadSource reads the alpha channel of the zoom icon and finds a square around its
 * visible pixels. Build then area-averages that alpha down to a px-by-px bitmap and tints it.
 * Reduced caches each result by size and color under one lock, which also guards the shared source
 * fields. SearchIcon picks px from its bounds and the window scale and draws the cached bitmap
 * without resampling, while SectionLoading builds a centered spinner placeholder.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Controls
{
    public static class SearchFieldLook
    {
        public const string IconName = "zoom";
        public const double IconX = 16;
        public const double IconSize = 16;
        public const double IconTextGap = 10;
        /// <summary>
        /// Text starts after the icon and the gap: 16 + 16 + 10 = 42.
        /// </summary>
        public const double TextX = IconX + IconSize + IconTextGap;
        public const int DebounceMs = 250;
        public const int TimeoutMs = 15000;
        /// <summary>
        /// The message quotes 15 seconds, so it has to change together with TimeoutMs.
        /// </summary>
        public const string TimeoutText =
            "The search is not answering (no reply after 15 seconds). Check your connection and try again.";
        public const string TimeoutRetry = "Retry";

        /// <summary>
        /// Inset is how far the caller's content already sits from the field's left edge, and
        /// subtracting it keeps the icon at IconX overall, clamped at zero.
        /// </summary>
        public static SearchIcon PlaceIcon(double inset)
        {
            return new SearchIcon
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(Math.Max(0, IconX - inset), 0, 0, 0),
            };
        }

        /// <summary>
        /// Reserves space up to TextX: with inset 12 the column is 30 wide and the icon sits at 4.
        /// </summary>
        public static Control LeftColumn(double inset)
        {
            var col = new Panel { Width = Math.Max(0, TextX - inset) };
            col.Children.Add(PlaceIcon(inset));
            return col;
        }

        /// <summary>
        /// Guards the cache and the lazily loaded source fields below, all static and shared by
        /// every SearchIcon.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly System.Collections.Generic.Dictionary<long, Bitmap> _reduced = new();
        /// <summary>
        /// Alpha of the full source image, row-major, _w by _h; _ox, _oy and _side describe the
        /// square crop that Cover samples, and _loaded makes loading run once even when it fails.
        /// </summary>
        private static byte[] _alpha;
        private static int _w, _h;
        private static double _ox, _oy, _side;
        private static bool _loaded;

        internal static Bitmap Reduced(int px, Color c)
        {
            if (px <= 0) return null;
            // Size goes in the high 32 bits and the packed color in the low 32, so 24 px in two
            // different colors gives two separate entries.
            long key = ((long)px << 32) | c.ToUInt32();
            lock (_lock)
            {
                if (_reduced.TryGetValue(key, out var hit)) return hit;
                var built = Build(px, c);
                // A failed build is not cached, so a later request calls Build again, but
                // LoadSource will not rerun.
                if (built != null) _reduced[key] = built;
                return built;
            }
        }

        /// <summary>
        /// Returns the coverage of output pixel (i, j), from 0 to 1, by averaging source alpha over
        /// an f-by-f square from the crop origin, weighting each source pixel by its overlap area.
        /// With _side 64 and px 16, f is 4 and pixel (0,0) averages the 4x4 block at (_ox, _oy);
        /// with f 2.5, edge pixels count in proportion.
        /// </summary>
        private static double Cover(double f, int i, int j)
        {
            double x0 = _ox + i * f, x1 = x0 + f, y0 = _oy + j * f, y1 = y0 + f;
            double sum = 0;
            for (int y = (int)Math.Floor(y0); y < (int)Math.Ceiling(y1); y++)
            {
                // Rows and columns outside the image count as transparent, which matters when the
                // squared crop extends past the source edge.
                if (y < 0 || y >= _h) continue;
                double overY = Math.Min(y1, y + 1) - Math.Max(y0, y);
                if (overY <= 0) continue;
                for (int x = (int)Math.Floor(x0); x < (int)Math.Ceiling(x1); x++)
                {
                    if (x < 0 || x >= _w) continue;
                    double overX = Math.Min(x1, x + 1) - Math.Max(x0, x);
                    if (overX > 0) sum += _alpha[y * _w + x] * overX * overY;
                }
            }
            // Dividing by the square's area gives the mean alpha, and dividing by 255 scales it to
            // 0..1.
            return sum / (f * f) / 255.0;
        }

        private static bool LoadSource()
        {
            // Only the first call loads; later calls just report whether that load produced data.
            if (_loaded) return _alpha != null;
            _loaded = true;
            var src = GalsaTra.App.Theme.Icons.Get(IconName);
            if (src == null) return false;
            try
            {
                var sz = src.PixelSize;
                var raw = new byte[sz.Width * sz.Height];
                // Copies the source into a Bgra8888 buffer so each pixel is four bytes with alpha
                // in the fourth.
                using (var wb = new WriteableBitmap(sz, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul))
                {
                    using (var fb = wb.Lock())
                    {
                        src.CopyPixels(fb);
                        var row = new byte[sz.Width * 4];
                        for (int y = 0; y < sz.Height; y++)
                        {
                            // Copies row by row because RowBytes can be larger than width times 4.
                            Marshal.Copy(fb.Address + y * fb.RowBytes, row, 0, row.Length);
                            for (int x = 0; x < sz.Width; x++)
                                raw[y * sz.Width + x] = row[x * 4 + 3];
                        }
                    }
                }
                // Bounding box of every pixel with any alpha; an all-transparent icon leaves maxX
                // at -1 and loading fails.
                int minX = sz.Width, maxX = -1, minY = sz.Height, maxY = -1;
                for (int y = 0; y < sz.Height; y++)
                    for (int x = 0; x < sz.Width; x++)
                        if (raw[y * sz.Width + x] > 0)
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                if (maxX < minX) return false;
                int w = maxX - minX + 1, h = maxY - minY + 1;
                // Extends the shorter side to a square centered on the glyph so it is not
                // stretched: a 30 by 20 box gives side 30 and moves _oy up by 5.
                _side = Math.Max(w, h);
                _ox = minX - (_side - w) / 2.0;
                _oy = minY - (_side - h) / 2.0;
                _w = sz.Width;
                _h = sz.Height;
                _alpha = raw;
                return true;
            }
            catch
            {
                _alpha = null;
                return false;
            }
        }

        private static Bitmap Build(int px, Color c)
        {
            if (!LoadSource()) return null;
            try
            {
                var wb = new WriteableBitmap(new PixelSize(px, px), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (var fb = wb.Lock())
                {
                    var pix = new byte[fb.RowBytes * px];
                    // f is source pixels per output pixel; a px larger than _side makes f less
                    // than 1 and enlarges the glyph.
                    double f = _side / px;
                    for (int j = 0; j < px; j++)
                        for (int i = 0; i < px; i++)
                        {
                            // Coverage times the color's own alpha gives the output alpha, and the
                            // clamp keeps it in byte range.
                            int a = (int)Math.Round(Cover(f, i, j) * c.A);
                            a = Math.Max(0, Math.Min(255, a));
                            int p = j * fb.RowBytes + i * 4;
                            // Stores premultiplied channels with rounding: for R 200 and a 128,
                            // (200 * 128 + 127) / 255 gives 100.
                            pix[p + 0] = (byte)((c.B * a + 127) / 255);
                            pix[p + 1] = (byte)((c.G * a + 127) / 255);
                            pix[p + 2] = (byte)((c.R * a + 127) / 255);
                            pix[p + 3] = (byte)a;
                        }
                    // The buffer was sized with RowBytes per row, so it matches the locked layout
                    // and goes across in one copy.
                    Marshal.Copy(pix, 0, fb.Address, pix.Length);
                }
                return wb;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// The search glyph, reduced once per pixel size from its alpha coverage and tinted exactly,
    /// cached per color. Hit-test transparent, so it never intercepts a click.
    /// </summary>
    public sealed class SearchIcon : Control
    {
        private Color _ink = Tokens.Muted;

        public SearchIcon()
        {
            Width = SearchFieldLook.IconSize;
            Height = SearchFieldLook.IconSize;
            IsHitTestVisible = false;
        }

        /// <summary>The stroke color. Redraws when it changes.</summary>
        public Color Ink
        {
            get => _ink;
            set
            {
                if (_ink == value) return;
                _ink = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Falls back to 1 when the control has no top level or the reported scale is zero,
        /// negative, NaN or infinite.
        /// </summary>
        public double RenderScale
        {
            get
            {
                var tl = TopLevel.GetTopLevel(this);
                double s = tl?.RenderScaling ?? 1;
                return s > 0 && !double.IsNaN(s) && !double.IsInfinity(s) ? s : 1;
            }
        }

        public override void Render(DrawingContext ctx)
        {
            double w = Bounds.Width, h = Bounds.Height;
            if (w <= 0 || h <= 0) return;
            double scale = RenderScale;
            // Size in device pixels: a 16 by 16 icon at scale 1.5 asks for a 24 px bitmap, and at
            // 1.25 a 20 px one.
            int px = Math.Max(1, (int)Math.Round(Math.Min(w, h) * scale));
            var bmp = SearchFieldLook.Reduced(px, _ink);
            if (bmp == null) return;
            // Converting back to layout units makes the 24 px bitmap fill 16 units at 1.5, so it
            // is not scaled again, and None interpolation keeps its edges from being blurred.
            double size = px / scale;
            var rect = new Rect((w - size) / 2.0, (h - size) / 2.0, size, size);
            using (ctx.PushRenderOptions(new RenderOptions
            {
                BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.None,
            }))
                ctx.DrawImage(bmp, new Rect(0, 0, px, px), rect);
        }
    }

    /// <summary>
    /// A centered loading box: a spinner above an optional message, with a 320px minimum height.
    /// </summary>
    public static class SectionLoading
    {
        public const double MinBoxHeight = 320;

        /// <summary>
        /// The tag is set on the returned grid; null or empty text gives the spinner alone.
        /// </summary>
        public static Control Create(string text, string tag = "state:loading")
        {
            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 15,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            stack.Children.Add(new DocsSpinner { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center });
            if (!string.IsNullOrEmpty(text))
                stack.Children.Add(new TextBlock
                {
                    Text = text,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Tokens.Muted),
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                });
            // The stretching grid with a minimum height keeps the box at least 320 tall and
            // centers the stack inside it.
            return new Grid
            {
                Tag = tag,
                MinHeight = MinBoxHeight,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Children = { stack },
            };
        }
    }
}
