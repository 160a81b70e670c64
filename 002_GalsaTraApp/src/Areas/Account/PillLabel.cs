/*
 * Builds a fixed-height capsule holding muted, medium-weight text whose value is set once at
 * construction.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// A small recessed count/value label — a capsule on a muted fill.
/// </summary>
public sealed class PillLabel : Border
{
    public PillLabel(string text)
    {
        Height = 22;
        // A radius of 11, half the height of 22, makes both ends fully round.
        CornerRadius = new Avalonia.CornerRadius(11);
        Background = new SolidColorBrush(GalsaTra.App.Theme.Tokens.MutedBg);
        Padding = new Avalonia.Thickness(7, 0);
        VerticalAlignment = VerticalAlignment.Top;
        var t = new TextBlock
        {
            Text = text ?? "",
            FontSize = 13,
            FontWeight = GalsaTra.App.Theme.Tokens.MediumWeight,
            Foreground = new SolidColorBrush(GalsaTra.App.Theme.Tokens.Muted),
        };
        t.VerticalAlignment = VerticalAlignment.Center;
        Child = t;
    }

    /// <summary>
    /// The cast relies on Child still being the constructor's TextBlock, and a null input reads
    /// back as an empty string.
    /// </summary>
    public string Text => ((TextBlock)Child!).Text!;
}
