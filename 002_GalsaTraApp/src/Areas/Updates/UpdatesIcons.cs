/*
 * Loads named icon bitmaps from the app's assets and caches them, including failed loads as null,
 * so each asset is opened at most once. Tinted recolours only Check and Search and caches each
 * name-and-colour result in the same dictionary. Other names go to Icons.Tinted. One lock guards
 * the dictionary, and Get is called while Tinted holds it, which works because C# locks are
 * reentrant on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Updates;

public static class UpdatesIcons
{
    public const string Check = "check";
    public const string Search = "search";

    /// <summary>
    /// Holds both plain names and "name|AARRGGBB" tint keys; a null value records a failed load or
    /// recolour.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _cache = new(StringComparer.Ordinal);
    private static readonly object _lock = new();

    public static Uri UriOf(string name) => new($"avares://GalsaTra.App/Areas/Updates/Assets/{name}.png");

    public static Bitmap? Get(string name)
    {
        lock (_lock)
        {
            if (_cache.TryGetValue(name, out var hit)) return hit;
            Bitmap? bmp;
            // Any open or decode failure caches null, so later calls return null without retrying.
            try { using var s = AssetLoader.Open(UriOf(name)); bmp = new Bitmap(s); }
            catch { bmp = null; }
            _cache[name] = bmp;
            return bmp;
        }
    }

    public static Image Tinted(string name, Color c, double size)
    {
        if (name != Check && name != Search)
            return Icons.Tinted(name, c, size);
        Bitmap? img;
        // For example, Check in opaque white gives the key "check|FFFFFFFF".
        var key = name + "|" + c.ToUInt32().ToString("X8");
        lock (_lock)
            if (!_cache.TryGetValue(key, out img)) { img = Recolor(Get(name), c); _cache[key] = img; }
        // Each call builds a new Image, but all Images of one name and colour share one cached
        // bitmap.
        var image = new Image { Source = img, Width = size, Height = size, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    private static Bitmap? Recolor(Bitmap? src, Color c)
    {
        if (src is null) return null;
        // Any failure while copying or writing returns null, which Tinted then caches.
        try
        {
            var px = src.PixelSize;
            var wb = new WriteableBitmap(px, new Avalonia.Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var fb = wb.Lock())
            {
                src.CopyPixels(fb);
                // RowBytes is used as the stride, so any padding at the end of each row is left
                // untouched.
                int n = fb.RowBytes * px.Height;
                byte[] buf = new byte[n];
                Marshal.Copy(fb.Address, buf, 0, n);
                for (int y = 0; y < px.Height; y++)
                {
                    int rowStart = y * fb.RowBytes;
                    for (int x = 0; x < px.Width; x++)
                    {
                        int i = rowStart + x * 4;
                        // Only the source alpha is kept, scaled by the colour's alpha, and the
                        // colour channels are premultiplied by it. For example, a source alpha of
                        // 128 with c.A=255 and c.R=200 gives a=128 and R=200*128/255=100.
                        int a = buf[i + 3] * c.A / 255;
                        buf[i + 0] = (byte)(c.B * a / 255);
                        buf[i + 1] = (byte)(c.G * a / 255);
                        buf[i + 2] = (byte)(c.R * a / 255);
                        buf[i + 3] = (byte)a;
                    }
                }
                // The edited pixels must be copied back before the lock is disposed.
                Marshal.Copy(buf, 0, fb.Address, n);
            }
            return wb;
        }
        catch { return null; }
    }
}
