/*
 * Sizes buttons from their labels. The label is measured in a fixed font stack at a given size and
 * weight, rounded up, then padded on both sides with a minimum width.
 */
using System;
using System.Globalization;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Updates;

public static class UpdatesMetrics
{
    public const double ButtonH = 40;
    public const double ButtonMinW = 96;
    public const double ButtonTextPad = 26;

    public static double TextWidth(string? text, double size, FontWeight weight)
    {
        var f = new FormattedText(text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), weight: weight), size, Brushes.Black);
        return Math.Ceiling(f.Width);
    }

    /// <summary>
    /// For example, a 50-wide label gives 50+52=102, while a 30-wide label gives 82, raised to 96.
    /// </summary>
    public static double ButtonWidthFor(string text) => Math.Max(ButtonMinW, TextWidth(text, 14, Tokens.MediumWeight) + 2 * ButtonTextPad);
}
