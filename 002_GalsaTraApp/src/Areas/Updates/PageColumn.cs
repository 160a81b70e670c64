/*
 * Lays children out in one column whose width depends on the available width. A gutter is stepped
 * by width and the column is capped at MaxColumn. Every child is placed at the same origin, offset
 * left by the gutter, and the panel's height is the tallest child plus BottomPad. Measure stores
 * the column geometry, raises ColumnChanged when it changes, and arrange reuses the stored values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Updates;

public sealed class PageColumn : Panel
{
    public double MaxColumn { get; set; } = 1200;
    public double BottomPad { get; set; } = 24;

    /// <summary>
    /// Gutters step by width: 15 below 640, 30 below 960, and 40 otherwise.
    /// </summary>
    public static double Gutter(double available) => available < 640 ? 15 : available < 960 ? 30 : 40;

    /// <summary>
    /// For example, 1400 gives 1400-80=1320, capped at 1200. 200 gives 170, raised to the 240
    /// floor.
    /// </summary>
    public static double ColumnFor(double available, double max) => Math.Max(240, Math.Min(max, available - 2 * Gutter(available)));

    /// <summary>
    /// Starting at -1 means the first measure always counts as a change and raises ColumnChanged.
    /// </summary>
    public double AvailableWidth { get; private set; } = -1;
    public double ColumnWidth { get; private set; } = -1;
    public double ColumnLeft { get; private set; }

    public event Action? ColumnChanged;

    protected override Size MeasureOverride(Size availableSize)
    {
        var avail = double.IsInfinity(availableSize.Width) ? 960 : availableSize.Width;
        var col = ColumnFor(avail, MaxColumn);
        // Handlers run during the measure pass, and only when the width or the column actually
        // changed.
        if (avail != AvailableWidth || col != ColumnWidth)
        {
            AvailableWidth = avail;
            ColumnWidth = col;
            ColumnLeft = Gutter(avail);
            ColumnChanged?.Invoke();
        }
        var h = 0.0;
        foreach (var child in Children)
        {
            child.Measure(new Size(col, double.PositiveInfinity));
            h = Math.Max(h, child.DesiredSize.Height);
        }
        return new Size(avail, h + BottomPad);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var child in Children)
            child.Arrange(new Rect(ColumnLeft, 0, ColumnWidth, child.DesiredSize.Height));
        return finalSize;
    }
}
