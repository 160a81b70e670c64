/*
 * Builds a panel for the installed release from two vertical stacks. The left stack holds a
 * heading, the version text with an optional build tooltip, and muted fact lines. The right stack
 * holds a notes heading, the bullet list, and a fallback line when the list is empty. Setting
 * SideBySide invalidates measure, so the same two stacks are laid out either as columns or
 * stacked. Measure and arrange both take the left width from LeftWidthFor, so the columns match in
 * both passes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Updates;

public sealed class InstalledVersionSection : Panel
{
    public const double AsideGap = 48;

    /// <summary>
    /// The left column gets a third of the width left after the gap, clamped to 220..320. For
    /// example, w=1200 gives (1200-48)/3=384, which is capped at 320. w=600 gives 184, which is
    /// raised to 220.
    /// </summary>
    public static double LeftWidthFor(double w) => Math.Max(220, Math.Min(320, (w - AsideGap) / 3.0));
    /// <summary>
    /// Two columns need a width of at least 1000 and room for twice the left width plus the gap.
    /// For example, at 1000 the left width is 317.33, and 2*317.33+48=682.67 fits.
    /// </summary>
    public static bool TwoColumnsFor(double contentWidth) => contentWidth >= 1000 && 2 * LeftWidthFor(contentWidth) + AsideGap <= contentWidth;

    readonly StackPanel _left = new();
    readonly StackPanel _right = new();
    public TextBlock VersionText { get; }
    public BulletList Notes { get; }
    public TextBlock NoNotesText { get; }
    public string VersionTooltip { get; }

    public InstalledVersionSection(InstalledRelease rel)
    {
        // A null release becomes an empty one, so every later read has an object. The version then
        // shows "-" when Version is null or empty.
        rel ??= new InstalledRelease();

        _left.Children.Add(new TextBlock { Text = "Installed version", Classes = { "h5" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        VersionText = new TextBlock { Text = string.IsNullOrEmpty(rel.Version) ? "-" : rel.Version, Classes = { "h3" }, Margin = new Thickness(0, 6, 0, 0), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // VersionTooltip is never null; the tip is attached only when there is build text to show.
        VersionTooltip = rel.BuiltText ?? "";
        if (VersionTooltip.Length > 0) ToolTip.SetTip(VersionText, VersionTooltip);
        _left.Children.Add(VersionText);
        var facts = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var fact in rel.Facts)
            facts.Children.Add(new TextBlock { Text = fact, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // The facts panel is added only when it has lines, so an empty Facts list leaves no stray
        // margin.
        if (facts.Children.Count > 0) _left.Children.Add(facts);

        _right.Children.Add(new TextBlock { Text = "What's new", Classes = { "h5" }, Margin = new Thickness(0, 0, 0, 10) });
        Notes = new BulletList(ReleaseNotes.Bullets(rel.Notes));
        _right.Children.Add(Notes);
        // NoNotesText stays null whenever the list has bullets, so readers of it must allow for
        // null.
        if (Notes.Count == 0)
        {
            NoNotesText = new TextBlock { Text = "This build does not include its release notes.", FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            _right.Children.Add(NoNotesText);
        }

        Children.Add(_left);
        Children.Add(_right);
    }

    bool _side;
    public bool SideBySide
    {
        get => _side;
        // An unchanged value returns early, so no layout pass is requested.
        set { if (_side == value) return; _side = value; InvalidateMeasure(); }
    }

    public Rect LeftColumn => _left.Bounds;
    public Rect RightColumn => _right.Bounds;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width falls back to 800 so both stacks still get a finite width to wrap in.
        var w = double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width;
        if (_side)
        {
            var a = LeftWidthFor(w);
            // The right column takes the rest, never less than 60. For example, w=1200 gives a=320
            // and b=1200-320-48=832.
            var b = Math.Max(60, w - a - AsideGap);
            _left.Measure(new Size(a, double.PositiveInfinity));
            _right.Measure(new Size(b, double.PositiveInfinity));
            return new Size(w, Math.Max(_left.DesiredSize.Height, _right.DesiredSize.Height) + 4);
        }
        _left.Measure(new Size(w, double.PositiveInfinity));
        _right.Measure(new Size(w, double.PositiveInfinity));
        // The stacked height is left + 24 + right + 4. The 24 must match the offset used for the
        // right stack in ArrangeOverride.
        return new Size(w, _left.DesiredSize.Height + 24 + _right.DesiredSize.Height + 4);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var w = finalSize.Width;
        if (_side)
        {
            // Widths are recomputed from the arranged width rather than kept from measure, while
            // heights come from the measured DesiredSize.
            var a = LeftWidthFor(w);
            var rx = a + AsideGap;
            _left.Arrange(new Rect(0, 0, a, _left.DesiredSize.Height));
            _right.Arrange(new Rect(rx, 0, Math.Max(60, w - rx), _right.DesiredSize.Height));
        }
        else
        {
            _left.Arrange(new Rect(0, 0, w, _left.DesiredSize.Height));
            _right.Arrange(new Rect(0, _left.DesiredSize.Height + 24, w, _right.DesiredSize.Height));
        }
        return finalSize;
    }
}
