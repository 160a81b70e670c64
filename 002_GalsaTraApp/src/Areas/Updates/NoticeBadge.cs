/*
 * Draws a round badge: a filled disc, a ring in Edge, and optional white text centred inside. The
 * text is turned into geometry and scaled down to fit the disc. The Text setter redraws; Side sets
 * both dimensions at once. The static Render lays out a fresh badge at a given pixel size and
 * draws it into a square bitmap at 96 DPI.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Updates;

public sealed class NoticeBadge : Control
{
    public static readonly Color Edge = Color.FromRgb(0x03, 0x9A, 0x73);

    private string _text = "";
    public string Text { get => _text; set { _text = value ?? ""; InvalidateVisual(); } }
    public double Side { get => Width; set { Width = value; Height = value; } }

    public NoticeBadge(string text, double side) { _text = text ?? ""; Width = side; Height = side; }

    public override void Render(DrawingContext ctx)
    {
        // The shorter side, at least 8, keeps the shape a circle anchored at the top-left.
        var size = Math.Max(8, Math.Min(Bounds.Width, Bounds.Height));
        ctx.DrawEllipse(new SolidColorBrush(Tokens.Primary), null, new Rect(0, 0, size, size));
        // The ring is 1/16 of the size, at least 1, and is inset by half its width so the stroke
        // stays inside. For example, size 32 gives a ring width of 2 drawn in a 30x30 rect at
        // (1,1).
        var ringWidth = Math.Max(1, size / 16);
        ctx.DrawEllipse(null, new Pen(new SolidColorBrush(Edge), ringWidth), new Rect(ringWidth / 2, ringWidth / 2, size - ringWidth, size - ringWidth));
        if (_text.Length == 0) return;

        // A single character starts at 0.8 of the size; longer text starts at 0.62.
        var glyphSize = size * (_text.Length == 1 ? 0.8 : 0.62);
        var textRaw = new FormattedText(
            _text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), weight: FontWeight.Bold),
            glyphSize, Brushes.White);
        var textGeom = textRaw.BuildGeometry(new Point(0, 0));
        if (textGeom is null) return;
        var textBounds = textGeom.Bounds;
        if (textBounds.Width <= 0 || textBounds.Height <= 0) return;
        // The scale only shrinks, never enlarges, so the ink fits 72% of the width and 62% of the
        // height. For example, size 32 with text bounds 30 wide gives s=min(1, 23.04/30)=0.768.
        var s = Math.Min(1.0, Math.Min(size * 0.72 / textBounds.Width, size * 0.62 / textBounds.Height));
        // The centre of the ink bounds, after scaling, lands at the disc centre; rounding snaps it
        // to whole pixels.
        var tx = Math.Round(size / 2 - (textBounds.X + textBounds.Width / 2) * s);
        var ty = Math.Round(size / 2 - (textBounds.Y + textBounds.Height / 2) * s);
        // The scale is applied first and then the translation, matching how tx and ty were
        // computed.
        using (ctx.PushTransform(Matrix.CreateScale(s, s) * Matrix.CreateTranslation(tx, ty)))
            ctx.DrawGeometry(Brushes.White, null, textGeom);
    }

    public static RenderTargetBitmap Render(string text, int size)
    {
        size = Math.Max(8, size);
        var badge = new NoticeBadge(text, size);
        // Measure and arrange must run first because the instance Render reads Bounds.
        badge.Measure(new Size(size, size));
        badge.Arrange(new Rect(0, 0, size, size));
        var target = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        target.Render(badge);
        return target;
    }
}
