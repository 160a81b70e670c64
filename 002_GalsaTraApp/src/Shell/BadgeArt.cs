/*
 * Draws the menu-bar status item's template glyph: black ink on a transparent ground (macOS
 * recolours a template image for light and dark menu bars), a ring with a dot at its centre, and
 * encodes it as PNG for the tray icon.
 */
using SkiaSharp;

namespace GalsaTra.App.Shell;

internal static class BadgeArt
{
    /// <summary>A square glyph of <paramref name="size"/> pixels; the caller disposes it.</summary>
    internal static SKBitmap TemplateIcon(int size)
    {
        size = Math.Max(16, size);
        var bmp = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);
        float c = size / 2f;
        float stroke = size / 9f;
        using (var ring = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = stroke })
            canvas.DrawCircle(c, c, c - stroke, ring);
        using (var dot = new SKPaint { Color = SKColors.Black, IsAntialias = true, Style = SKPaintStyle.Fill })
            canvas.DrawCircle(c, c, size / 6f, dot);
        canvas.Flush();
        return bmp;
    }

    /// <summary>The bitmap as PNG bytes, or null when there is nothing to encode.</summary>
    internal static byte[]? Png(SKBitmap? bmp)
    {
        if (bmp == null || bmp.Width == 0 || bmp.Height == 0) return null;
        using var image = SKImage.FromBitmap(bmp);
        using var data = image?.Encode(SKEncodedImageFormat.Png, 100);
        return data?.ToArray();
    }
}
