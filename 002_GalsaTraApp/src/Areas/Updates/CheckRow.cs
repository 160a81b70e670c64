/*
 * Lays out the check button, its spinner and the result text, and decides whether the text fits
 * beside the button or drops below it. MeasureOverride makes that choice and stores it in
 * ResultBeside. ArrangeOverride reads it, so it depends on measure running before arrange. The
 * button row is a fixed 40 units tall.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Updates;

/// <summary>The Updates page's check row: the <c>Check for updates</c> button, its
/// spinner and the result line.
///
/// The button and its spinner keep their slot, the result text wraps at the width
/// that is left:
///   * when the width left beside the button and <see cref="Gap"/> is at least
///     <see cref="MinRoom"/>, the text rides beside the button on its own line;
///   * otherwise the text takes its own line at full width, <see cref="Below"/>
///     under the button.
/// <see cref="ResultBeside"/> exposes the decision.</summary>
public sealed class CheckRow : Panel
{
    public const double Gap = 14;

    /// <summary>The verdict stays beside the button this wide or wider...</summary>
    public const double MinRoom = 180;

    /// <summary>...and falls to its own line this far below it when it cannot.</summary>
    public const double Below = 10;

    private readonly Button _button;
    private readonly Control _spinner;
    private readonly TextBlock _result;

    public CheckRow(Button button, Control spinner, TextBlock result)
    {
        _button = button;
        _spinner = spinner;
        _result = result;
        Children.Add(button);
        Children.Add(spinner);
        Children.Add(result);
    }

    /// <summary>True when the result text is on the button's own line.</summary>
    public bool ResultBeside { get; private set; }

    private bool HasResult => !string.IsNullOrEmpty(_result.Text);

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width is measured as 400, so the beside-or-below test still has a number to
        // compare.
        var width = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;
        _button.Measure(new Size(width, availableSize.Height));
        _spinner.Measure(new Size(20, 20));
        // An explicit button Width wins over its measured size. ArrangeOverride repeats the same
        // rule so that both passes agree.
        var buttonWidth = _button.Width > 0 ? _button.Width : _button.DesiredSize.Width;
        const double rowHeight = 40;
        var spinnerRight = buttonWidth + Gap;
        var height = rowHeight;
        // Visibility follows the text on every measure, so clearing the text hides the line.
        _result.IsVisible = HasResult;
        if (HasResult)
        {
            // Room is the width left after the button and the gap. Width 500 with a 140-wide
            // button leaves 346, so the text goes beside; width 300 leaves 146, under 180, so it
            // goes below.
            var room = width - spinnerRight;
            ResultBeside = room >= MinRoom;
            if (ResultBeside)
            {
                _result.Measure(new Size(room, double.PositiveInfinity));
                height = Math.Max(rowHeight, _result.DesiredSize.Height);
            }
            else
            {
                _result.Measure(new Size(width, double.PositiveInfinity));
                // In the below case the height is the row, the 10 gap and the text measured at
                // full width.
                height = rowHeight + Below + _result.DesiredSize.Height;
            }
        }
        return new Size(width, height + 4);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = finalSize.Width;
        var buttonWidth = _button.Width > 0 ? _button.Width : _button.DesiredSize.Width;
        const double rowHeight = 40;
        _button.Arrange(new Rect(0, 0, buttonWidth, rowHeight));
        var spinnerLeft = buttonWidth + Gap;
        // The 20-square spinner is centred in the row: (40 - 20) / 2 puts its top at 10.
        _spinner.Arrange(new Rect(spinnerLeft, (rowHeight - 20) / 2, 20, 20));
        if (HasResult)
        {
            if (ResultBeside)
            {
                var size = _result.DesiredSize;
                // Text placed beside starts at the spinner's left edge and is centred in the row;
                // its top is clamped to 0 when it is taller than 40.
                _result.Arrange(new Rect(
                    spinnerLeft,
                    Math.Max(0, (rowHeight - size.Height) / 2),
                    width - spinnerLeft,
                    size.Height));
            }
            else
            {
                // Text placed below spans the full width and starts at 50, the row height plus
                // Below.
                _result.Arrange(new Rect(0, rowHeight + Below, width, _result.DesiredSize.Height));
            }
        }
        else
        {
            // The hidden result collapses to zero size.
            _result.Arrange(new Rect(spinnerLeft, 0, 0, 0));
        }
        return finalSize;
    }
}
