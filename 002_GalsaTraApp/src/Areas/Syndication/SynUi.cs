/*
 * Shared drawing and layout helpers: cached immutable brushes, width-stepped gutters and columns,
 * text measurement, and bundled icons recoloured per colour. The three caches are static
 * dictionaries, each guarded by a lock on itself, and every entry, including null for an icon that
 * could not be loaded or tinted, is kept for the life of the process. DrawIcon builds on Tinted
 * and Tinted on Icon, so all icon drawing shares both icon caches.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

/// <summary>
/// Shared pieces across the Syndication area.
/// </summary>
internal static class SynUi
{
    /// <summary>
    /// Keyed by the colour's packed 32-bit value, so colours equal in all four channels share one
    /// brush.
    /// </summary>
    private static readonly Dictionary<uint, IBrush> _brushes = new();

    public static readonly FontFamily UiFont = new("Segoe UI, Helvetica Neue, $Default");
    public static readonly FontFamily CodeFont = new("Consolas, Menlo, Courier New, monospace");
    public static readonly FontWeight Medium = Tokens.MediumWeight;

    /// Frozen, shared brushes, keyed by packed ARGB — no allocation after warm-up.
    public static IBrush B(Color c)
    {
        lock (_brushes)
        {
            if (_brushes.TryGetValue(c.ToUInt32(), out var b)) return b;
            var s = new SolidColorBrush(c); s.Opacity = 1;
            b = s.ToImmutable();
            _brushes[c.ToUInt32()] = b;
            return b;
        }
    }

    /// The page's side gutter as a function of its available width, in three
    /// steps rather than a continuous scale.
    public static double Gutter(double available) =>
        available < 640 ? 15 :
        available < 960 ? 30 : 40;

    /// The x and width of a body column that sits inside the gutter. The
    /// right margin is the gutter, but never less than 21 px.
    public static void WideColumn(double width, out double x, out double w)
    {
        // Worked example: a 500 px width gives x = 15, right = max(15, 21) = 21 and w = 464; at
        // 200 px w would be 164 but is raised to 240, so the column then runs past the given
        // width.
        x = Gutter(width);
        double right = System.Math.Max(x, 21);
        w = System.Math.Max(240, width - x - right);
    }

    /// <summary>
    /// Null text becomes an empty string; a maxLines of 0 leaves the line count unlimited.
    /// </summary>
    public static TextBlock Para(string text, double size, Color color,
                                 int maxLines = 0, FontWeight? weight = null, bool wrap = true)
    {
        var t = new TextBlock
        {
            Text = text ?? "", FontSize = size, Foreground = B(color),
            FontWeight = weight ?? FontWeight.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        if (maxLines > 0) t.MaxLines = maxLines;
        // A one-line limit also turns off wrapping, so overlong text is cut with an ellipsis on
        // that single line.
        if (maxLines == 1) t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    public static double TextWidth(string text, double size, FontWeight weight, FontFamily? family = null)
    {
        var f = family ?? UiFont;
        // Culture and direction are fixed and the brush only satisfies the constructor; the width
        // includes trailing spaces and is rounded up to a whole pixel.
        return System.Math.Ceiling(new FormattedText(text ?? "", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(f, weight: weight),
            size, Brushes.Black).WidthIncludingTrailingWhitespace);
    }

    public static double LineHeight(double size, FontWeight weight)
    {
        // Measures a sample with a capital and a descender in UiFont, whatever font the caller
        // draws with, and rounds the height up.
        var f = new FormattedText("Ag", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(UiFont, weight: weight), size, Brushes.Black);
        return System.Math.Ceiling(f.Height);
    }

    public static Control Divider() => new Border
    {
        Height = 1,
        Background = B(Tokens.Border),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
    };

    /// Bundled PNG, falling back to the theme's icon set. Cached per name.
    public static Bitmap? Icon(string name)
    {
        lock (_icons)
        {
            if (_icons.TryGetValue(name, out var b)) return b;
            // Any failure to open or decode the bundled PNG falls back to the theme's icon of the
            // same name.
            try
            {
                using var s = Avalonia.Platform.AssetLoader.Open(
                    new System.Uri("avares://GalsaTra.App/Areas/Syndication/Assets/" + name + ".png"));
                b = new Bitmap(s);
            }
            catch { b = Theme.Icons.Get(name); }
            // The result is cached even when null, so a missing icon is looked up only once.
            _icons[name] = b;
            return b;
        }
    }
    private static readonly Dictionary<string, Bitmap?> _icons = new(System.StringComparer.Ordinal);

    /// Draws the named icon in one colour, scaled into <paramref name="r"/>.
    public static void DrawIcon(DrawingContext ctx, string name, Rect r, Color c)
    {
        var bmp = Tinted(name, c);
        // A missing or untintable icon draws nothing.
        if (bmp == null) return;
        using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
            ctx.DrawImage(bmp, new Rect(bmp.Size), r);
    }

    /// The named icon with every pixel recoloured to <paramref name="c"/>, keeping
    /// its alpha. Cached per name and colour; null when the icon is missing or
    /// cannot be recoloured.
    public static Bitmap? Tinted(string name, Color c)
    {
        var source = Icon(name);
        if (source == null) return null;
        // The colour goes into the key as eight hex digits of packed ARGB, e.g. "name|FF0000FF"
        // for opaque blue.
        string key = name + "|" + c.ToUInt32().ToString("X8");
        lock (_tinted)
        {
            if (_tinted.TryGetValue(key, out var tinted)) return tinted;
            try
            {
                var size = source.PixelSize;
                // The copy is 96 dpi, so its size in device-independent units equals its pixel
                // size, which DrawIcon relies on for its source rect.
                var wb = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                using (var fb = wb.Lock())
                {
                    source.CopyPixels(fb);
                    int length = fb.RowBytes * size.Height;
                    var px = new byte[length];
                    Marshal.Copy(fb.Address, px, 0, length);
                    for (int y = 0; y < size.Height; y++)
                    {
                        for (int x = 0; x < size.Width; x++)
                        {
                            // Rows are addressed by RowBytes rather than width × 4, as a row may
                            // carry padding.
                            int i = y * fb.RowBytes + x * 4;
                            // Only the source alpha survives: it is scaled by the colour's alpha,
                            // then the colour channels are premultiplied by the result, e.g.
                            // source alpha 255 with red at alpha 128 gives alpha 128 and red 128.
                            int alpha = px[i + 3] * c.A / 255;
                            px[i] = (byte)(c.B * alpha / 255);
                            px[i + 1] = (byte)(c.G * alpha / 255);
                            px[i + 2] = (byte)(c.R * alpha / 255);
                            px[i + 3] = (byte)alpha;
                        }
                    }
                    Marshal.Copy(px, 0, fb.Address, length);
                }
                tinted = wb;
            }
            catch { tinted = null; }
            _tinted[key] = tinted;
            return tinted;
        }
    }
    private static readonly Dictionary<string, Bitmap?> _tinted = new(System.StringComparer.Ordinal);

    /// The small down-pointing triangle at the right end of a select box.
    public static void DrawSelectArrow(DrawingContext ctx, Rect r, bool enabled)
    {
        double size = 8;
        // Example: for a 30 px high rect at y 0 the centre is 16 px in from the right, the flat
        // top spans 8 px at y 13 and the tip sits at y 18.
        double cx = r.Right - 16;
        double cy = r.Y + r.Height / 2;
        var g = new StreamGeometry();
        using (var gc = g.Open())
        {
            gc.BeginFigure(new Point(cx - size / 2, cy - size / 4), true);
            gc.LineTo(new Point(cx + size / 2, cy - size / 4));
            gc.LineTo(new Point(cx, cy + size / 4 + 1));
            gc.EndFigure(true);
        }
        // Filled with no outline, in the text colour when enabled and muted otherwise.
        ctx.DrawGeometry(B(enabled ? Tokens.Text : Tokens.Muted), null, g);
    }

    /// The theme colour for a tone name; anything unknown gets the muted background.
    public static Color Tone(string tone) => tone switch
    {
        "primary" => Tokens.Primary,
        "success" => Tokens.Success,
        "warning" => Tokens.Warning,
        "danger" => Tokens.Danger,
        "muted" => Tokens.Muted,
        _ => Tokens.MutedBg,
    };

    /// The bordered, rounded frame an input sits in.
    public static Border InputFrame(Control child) => new Border
    {
        Background = B(Tokens.Bg),
        BorderBrush = B(Tokens.Border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(5),
        Child = child,
    };
}
