/*
 * Loads the account area's PNG icons from the application assets and makes copies recoloured to a
 * given colour, caching both under one lock. Get loads a bitmap by name. Tinted builds on Get,
 * keying each colour variant as name plus the hex colour. Image wraps a tinted bitmap in a
 * fixed-size Image control. A failed load or recolour is cached as null, so the same failure is
 * not retried and callers receive a null bitmap.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Account
{
    public static class AccountIcons
    {
        public const string Copy = "copy";
        public const string Remove = "remove";

        private static readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap> _cache =
            new Dictionary<string, Avalonia.Media.Imaging.Bitmap>(StringComparer.Ordinal);
        private static readonly object _lock = new object();

        public static Uri UriOf(string name)
        {
            return new Uri("avares://GalsaTra.App/Areas/Account/Assets/" + name + ".png");
        }

        public static Avalonia.Media.Imaging.Bitmap Get(string name)
        {
            lock (_lock)
            {
                Avalonia.Media.Imaging.Bitmap b;
                if (_cache.TryGetValue(name, out b)) return b;
                try
                {
                    using (var s = Avalonia.Platform.AssetLoader.Open(UriOf(name)))
                        b = new Avalonia.Media.Imaging.Bitmap(s);
                }
                catch
                {
                    b = null;
                }
                // Caches the null from a failed load too, so a missing asset is looked up only
                // once.
                _cache[name] = b;
                return b;
            }
        }

        // A recoloured copy of the icon: the file is a SHAPE (drawn in
        // black), shown in the colour the lists draw their text in, so the
        // glyph follows the application's one colour scheme. The source's
        // anti-aliased edges become partial alpha of the colour, which is
        // what a tint is.
        public static Avalonia.Media.Imaging.Bitmap Tinted(string name, Avalonia.Media.Color c)
        {
            Avalonia.Media.Imaging.Bitmap src = Get(name);
            if (src == null) return null;
            // ToUInt32 packs the colour as ARGB; opaque black gives the key "copy|FF000000", so
            // each colour keeps its own copy.
            string key = name + "|" + c.ToUInt32().ToString("X8");
            lock (_lock)
            {
                Avalonia.Media.Imaging.Bitmap b;
                if (_cache.TryGetValue(key, out b)) return b;
                b = Recolor(src, c);
                _cache[key] = b;
                return b;
            }
        }

        // Every pixel keeps the source's alpha (scaled by the colour's) and
        // takes the colour, premultiplied, at 96 DPI.
        private static Avalonia.Media.Imaging.Bitmap Recolor(
            Avalonia.Media.Imaging.Bitmap src, Avalonia.Media.Color c)
        {
            try
            {
                var size = src.PixelSize;
                var dpi = new Avalonia.Vector(96, 96);
                var wb = new Avalonia.Media.Imaging.WriteableBitmap(size, dpi,
                    Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
                using (var fb = wb.Lock())
                {
                    // Copies the source pixels straight into the writable buffer, which is laid
                    // out as Bgra8888 premultiplied.
                    src.CopyPixels(fb);
                    int n = fb.RowBytes * size.Height;
                    var px = new byte[n];
                    System.Runtime.InteropServices.Marshal.Copy(fb.Address, px, 0, n);
                    for (int y = 0; y < size.Height; y++)
                    {
                        int row = y * fb.RowBytes;
                        for (int x = 0; x < size.Width; x++)
                        {
                            // Four bytes per pixel in B, G, R, A order; the row offset uses
                            // RowBytes because a row can be padded past Width × 4.
                            int i = row + x * 4;
                            // With integer maths, a source alpha of 128, a colour alpha of 255 and
                            // a colour red of 200 give a = 128 and red = 200 × 128 / 255 = 100.
                            // The source's own colour channels are thrown away and only its alpha
                            // shapes the result.
                            int a = px[i + 3] * c.A / 255;
                            px[i] = (byte)(c.B * a / 255);
                            px[i + 1] = (byte)(c.G * a / 255);
                            px[i + 2] = (byte)(c.R * a / 255);
                            px[i + 3] = (byte)a;
                        }
                    }
                    System.Runtime.InteropServices.Marshal.Copy(px, 0, fb.Address, n);
                }
                return wb;
            }
            catch
            {
                return null;
            }
        }

        // The drawing a surface paints: a square of the given size.
        public static Avalonia.Controls.Image Image(string name, Avalonia.Media.Color c, double size)
        {
            var img = new Avalonia.Controls.Image
            {
                Source = Tinted(name, c),
                Width = size,
                Height = size,
                Stretch = Avalonia.Media.Stretch.Uniform,
                IsHitTestVisible = false,
            };
            Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(img,
                Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            return img;
        }
    }
}
