/*
 * Draws a small monitor: a rounded screen and a two-line stand, placed as fractions of the
 * laid-out Bounds and coloured from theme tokens by Active.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>Mini ilustracija računara — u primarnoj boji (aktivna) ili siva (neaktivna).</summary>
internal sealed class PcGlyph : Control
{
    public bool Active;

    public PcGlyph(bool active, double size)
    {
        Active = active;
        Width = size;
        Height = size;
    }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        // Stroke width scales with width but never drops below 1.5; for example, width 42 gives 3
        // and width 14 gives 1.5.
        var stroke = new Pen(new SolidColorBrush(Active ? Tokens.Primary : Tokens.CheckBorder),
                             Math.Max(1.5, w / 14));
        // ekran
        var fill = new SolidColorBrush(Active ? Tokens.PalePrimary : Tokens.BorderXLight);
        // The screen spans 8–92% of the width and 14–70% of the height.
        var screen = new Rect(w * 0.08, h * 0.14, w * 0.84, h * 0.56);
        ctx.DrawRectangle(fill, stroke, screen, radiusX: w * 0.08, radiusY: w * 0.08);
        // postolje
        ctx.DrawLine(stroke, new Point(w * 0.5, h * 0.7), new Point(w * 0.5, h * 0.84));
        // The base sits at 86% of the height, just below the neck's end at 84%, and spans the
        // middle 40% of the width.
        ctx.DrawLine(stroke, new Point(w * 0.30, h * 0.86), new Point(w * 0.70, h * 0.86));
    }
}
