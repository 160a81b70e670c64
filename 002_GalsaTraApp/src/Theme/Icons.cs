/*
 * Hands out icon bitmaps by short name, loading each from the embedded Assets as name.png. Get
 * decodes each name once and caches the result, including a null for a missing or broken asset.
 * TintedBitmap builds on Get and caches one recolored copy per name and color, and Tinted and
 * Plain wrap those bitmaps in image controls. Both caches share one lock, and ReleaseCaches
 * empties them so the next request loads again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace GalsaTra.App.Theme;

/// <summary>
/// Icon value names plus the raster lane: one PNG per icon in Assets/, decoded once and
/// cached, with tinted copies cached per color.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each value is the file stem that UriOf turns into an asset path, so renaming a value means
    /// renaming its PNG.
    /// </summary>
    public const string Eye = "eye";
    public const string SlashEye = "slasheye";
    public const string Project = "project";
    public const string New = "new";
    public const string Play = "play";
    public const string Pause = "pause";
    public const string Timeline = "timeline";
    public const string Menu = "menu";
    public const string Error = "error";
    public const string Update = "update";
    public const string Report = "report";
    public const string Profile = "profile";
    public const string Alert = "alert";
    public const string Plus = "plus";
    public const string Minus = "minus";
    public const string Coworking = "coworking";

    public static readonly string[] RepairedFromIconsFolder = { Update, Plus };

    /// <summary>
    /// Holds the same sixteen names as the constants above; a new constant needs an entry here as
    /// well.
    /// </summary>
    public static readonly string[] All =
    {
        Eye, SlashEye, Project, New, Play, Pause, Timeline, Menu, Error,
        Update, Report, Profile, Alert, Plus, Minus, Coworking
    };

    /// <summary>
    /// Values may be null because a failed load is remembered, and it is not retried until
    /// ReleaseCaches.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _cache
        = new Dictionary<string, Bitmap?>(StringComparer.Ordinal);
    private static readonly object _lock = new object();

    /// <summary>"avares://GalsaTra.App/Assets/{name}.png" — the logical asset URI.</summary>
    public static Uri UriOf(string name)
        => new Uri("avares://GalsaTra.App/Assets/" + name + ".png");

    /// <summary>Cached Avalonia Bitmap for a name, or null. Decoded once per name.</summary>
    public static Bitmap? Get(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        lock (_lock)
        {
            // Decoding happens while the lock is held, so concurrent callers for any name wait
            // instead of decoding twice.
            if (_cache.TryGetValue(name, out Bitmap? hit)) return hit;
            try
            {
                using (var stream = AssetLoader.Open(UriOf(name)))
                    hit = new Bitmap(stream);
            }
            catch { hit = null; }  // missing or undecodable: cached as null
            _cache[name] = hit;
            return hit;
        }
    }

    /// <summary>
    /// Drop every decoded and tinted bitmap; the next request decodes afresh.
    /// </summary>
    public static void ReleaseCaches()
    {
        lock (_lock) { _cache.Clear(); _tinted.Clear(); }
    }

    /// <summary>Window icon, or null when the asset is absent.</summary>
    public static WindowIcon? WindowIcon()
    {
        // Loaded anew on every call; the window icon is not cached.
        const string uri = "avares://GalsaTra.App/Assets/app-window.png";
        try
        {
            using (var stream = AssetLoader.Open(new Uri(uri))) return new WindowIcon(stream);
        }
        catch { return null; }
    }

    private static readonly Dictionary<string, Bitmap?> _tinted
        = new Dictionary<string, Bitmap?>(StringComparer.Ordinal);  // key: name|"AARRGGBB"

    /// <summary>Bitmap with the icon's ink recolored to <paramref name="c"/>, alpha kept.
    /// null when the asset is absent or the recolor failed.</summary>
    public static Bitmap? TintedBitmap(string name, Color c)
    {
        Bitmap? src = Get(name);
        if (src == null) return null;
        // Key example: play tinted with opaque Primary gives "play|FF05C896". Alpha comes first,
        // so colors differing only in alpha get separate entries.
        string key = name + "|" + c.ToUInt32().ToString("X8");
        lock (_lock)
        {
            if (_tinted.TryGetValue(key, out Bitmap? hit)) return hit;
            // Recolor runs under the lock, and a failed recolor is cached as null just like a
            // missing asset.
            var made = Recolor(src, c);
            _tinted[key] = made;
            return made;
        }
    }

    // Per-pixel recolor through a lock/copy/unlock on the BGRA buffer.
    // Premultiplied output: BGR scaled by the resulting alpha.
    private static Bitmap? Recolor(Bitmap src, Color c)
    {
        try
        {
            PixelSize size = src.PixelSize;
            int w = size.Width, h = size.Height;
            // The target has the source's pixel size at 96 DPI, in premultiplied BGRA, the layout
            // the loop below writes.
            var target = new WriteableBitmap(size, new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (var fb = target.Lock())
            {
                // The target's own BGRA layout (RowBytes may be padded): draw the plain icon,
                // then recolor each pixel in place — alpha scaled by the color's alpha, BGR takes color.
                src.CopyPixels(fb);
                // RowBytes may exceed width times four, so rows are addressed by stride. Padding
                // bytes past each row's last pixel are copied but never changed.
                int stride = fb.RowBytes, total = stride * h;
                var px = new byte[total];
                Marshal.Copy(fb.Address, px, 0, total);
                for (int y = 0; y < h; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        int i = row + x * 4;
                        // Only the source alpha survives, as the shape; the source colors are
                        // discarded. Example: ink Primary (R 5, G 200, B 150, A 255) on an edge
                        // pixel of alpha 128 gives a = 128, B = 150*128/255 = 75, G = 100 and R =
                        // 2, each truncated by integer division.
                        int a = px[i + 3] * c.A / 255;
                        px[i] = (byte)(c.B * a / 255);
                        px[i + 1] = (byte)(c.G * a / 255);
                        px[i + 2] = (byte)(c.R * a / 255);
                        px[i + 3] = (byte)a;
                    }
                }
                // The edited buffer is written back before the framebuffer is disposed, which ends
                // the lock.
                Marshal.Copy(px, 0, fb.Address, total);
            }
            return target;
        }
        catch { return null; }
    }

    /// <summary>Image control for a TINTED icon; not hit-testable.</summary>
    public static Image Tinted(string name, Color color, double size)
    {
        // A null bitmap still yields a sized, empty image, so layout keeps the slot when the asset
        // is missing.
        var img = new Image { Source = TintedBitmap(name, color), Width = size, Height = size,
                Stretch = Stretch.Uniform, IsHitTestVisible = false };
        // High-quality interpolation is set because Uniform stretch scales the raster to the
        // requested size.
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
        return img;
    }

    /// <summary>Image control carrying the cached raster; not hit-testable.</summary>
    public static Image Plain(string name, double size)
    {
        var img = new Image { Source = Get(name), Width = size, Height = size,
                Stretch = Stretch.Uniform, IsHitTestVisible = false };
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
        return img;
    }
}
