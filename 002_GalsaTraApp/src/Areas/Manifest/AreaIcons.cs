/*
 * Loads PNG icon templates from app assets by name and repaints them in a requested colour. `Get`
 * caches each source bitmap, and `Tinted` caches each name-and-colour pair built by `Recolor`.
 * `Draw` and `Image` are the two ways callers put a tinted icon on screen. Each cache has its own
 * lock. A missing or unreadable asset is cached as null, and every caller then draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Automation;
using Avalonia.Media.Imaging;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>
    /// Area icons: template marks shipped as PNG assets and drawn in a colour. Every icon loads
    /// and recolours through one path, and both the source and each tint are cached.
    /// </summary>
    internal static class AreaIcons
    {
        public static Bitmap Get(string name)
        {
            lock (_src)
            {
                // A cached null also returns here, so a missing asset is looked up only once.
                if (_src.TryGetValue(name, out var cached)) return cached;
                try
                {
                    // The icon name maps straight to a PNG under the Manifest Assets folder.
                    using var stream = AssetLoader.Open(new Uri("avares://GalsaTra.App/Areas/Manifest/Assets/" + name + ".png"));
                    return _src[name] = new Bitmap(stream);
                }
                catch { return _src[name] = null; }
            }
        }

        public static Bitmap Tinted(string name, Color c)
        {
            var src = Get(name);
            if (src is null) return null;
            // The key joins the name with the colour as eight hex digits, so one icon in two
            // colours is stored as two entries.
            var key = name + "|" + c.ToUInt32().ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
            lock (_tint)
            {
                if (_tint.TryGetValue(key, out var hit)) return hit;
                // Recoloring happens under the lock, so two threads asking for the same pair build
                // it once. A failed recolor is cached as null.
                return _tint[key] = Recolor(src, c);
            }
        }

        /// <summary>
        /// Fill every inked pixel with the colour, keeping its alpha scaled by the colour's own -
        /// no layer and no composite mode between the icon and whatever is painted under it.
        /// </summary>
        private static Bitmap Recolor(Bitmap src, Color c)
        {
            try
            {
                var px = src.PixelSize;
                // The target is premultiplied BGRA at 96 dpi. The loop below depends on that byte
                // order and alpha format.
                var wb = new WriteableBitmap(px, new Avalonia.Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                using (var fb = wb.Lock())
                {
                    src.CopyPixels(fb);
                    // `RowBytes` may exceed width × 4, so the buffer spans the full stride and
                    // each row starts at `y * RowBytes`.
                    int n = fb.RowBytes * px.Height;
                    byte[] buf = new byte[n];
                    Marshal.Copy(fb.Address, buf, 0, n);
                    for (int y = 0; y < px.Height; y++)
                    {
                        int row = y * fb.RowBytes;
                        for (int x = 0; x < px.Width; x++)
                        {
                            int i = row + x * 4;                              // Bgra8888, premultiplied
                            // The source alpha is scaled by the colour's alpha. For example,
                            // source 255 with colour alpha 128 gives 128, and each channel becomes
                            // `channel * 128 / 255`, stored premultiplied.
                            int a = buf[i + 3] * c.A / 255;
                            buf[i + 0] = (byte)(c.B * a / 255);
                            buf[i + 1] = (byte)(c.G * a / 255);
                            buf[i + 2] = (byte)(c.R * a / 255);
                            buf[i + 3] = (byte)a;
                        }
                    }
                    Marshal.Copy(buf, 0, fb.Address, n);
                }
                return wb;
            }
            catch { return null; }
        }

        /// <summary>Paint the tinted mark into a rect.</summary>
        public static void Draw(DrawingContext ctx, string name, Rect r, Color c)
        {
            var bmp = Tinted(name, c);
            // The whole bitmap is scaled into `r`. A null bitmap draws nothing.
            if (bmp is not null) ctx.DrawImage(bmp, new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height), r);
        }

        public static Image Image(string name, Color c, double size)
        {
            var img = new Image
            {
                Source = Tinted(name, c),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false,
            };
            // High-quality interpolation keeps the mark smooth when its pixel size differs from
            // the requested size.
            RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
            return img;
        }

        private static readonly Dictionary<string, Bitmap> _src = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Bitmap> _tint = new(StringComparer.Ordinal);
    }
}
