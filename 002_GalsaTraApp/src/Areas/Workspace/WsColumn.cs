/*
 * A decorator that insets its one child by the gutter on the left and by the larger of the gutter
 * and the scrollbar lane on the right, and never lets the child be narrower than 240px.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>Proportional gutters (15/30/40 against the 640/960px breakpoints) around the child, with at least the scrollbar lane reserved on the right and a 240px minimum child width.</summary>
internal sealed class WsColumn : Decorator
{
    internal static Thickness MarginFor(double width)
    {
        double g = WsUi.Gutter(width);
        // Width 500 gives 15 on the left and 21 on the right; width 800 gives 30 on both sides.
        return new Thickness(g, 0, Math.Max(g, WsUi.ScrollBarRoom), 0);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var m = MarginFor(availableSize.Width);
        bool unbounded = double.IsInfinity(availableSize.Width);
        // For width 1000 the child gets 1000 − 40 − 40 = 920. For width 200 the result is 200 − 15
        // − 21 = 164, which is raised to 240, so the child extends past the column.
        double inner = unbounded ? double.PositiveInfinity : Math.Max(240, availableSize.Width - m.Left - m.Right);
        if (Child == null) return new Size(0, 0);
        Child.Measure(new Size(inner, availableSize.Height));
        // With an unbounded width the column reports the child's width plus the insets; otherwise
        // it takes the whole available width.
        double width = unbounded ? Child.DesiredSize.Width + m.Left + m.Right : availableSize.Width;
        return new Size(width, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var m = MarginFor(finalSize.Width);
        if (Child != null)
            Child.Arrange(new Rect(m.Left, 0, Math.Max(240, finalSize.Width - m.Left - m.Right), finalSize.Height));
        return finalSize;
    }
}
