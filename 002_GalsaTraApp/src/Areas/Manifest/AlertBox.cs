/*
 * Builds a tone-coloured message box: the tone picks the fill and text colours, and the text wraps
 * inside fixed padding. A warning box also gets a 3px stripe on its left edge. The tone is stored
 * on the returned border's `Tag`, so other code can read it back.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Shapes;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using Tokens = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>
    /// Message <c>color</c> variants (messages/info.html, warning.html): light fill + matching dark text that wraps, optional leading 3px vertical stripe (warning). Pure presentation; the tone's colours come from the toast palette, and the tone travels on the frame's Tag.
    /// </summary>
    internal static class AlertBox
    {
        public static Border Create(string text, Tone tone)
        {
            // The fill and text colours both come from the tone, so the text colour always matches
            // the box's fill.
            Toast.Colors(tone, out var bg, out var fg);

            var msg = new TextBlock
            {
                Text = text ?? "",
                FontSize = 14,
                FontFamily = Mx.Family,
                Foreground = Mx.B(fg),
                TextWrapping = TextWrapping.Wrap,
            };

            var content = new Grid();
            if (tone == Tone.Warning)
                // The stripe joins this layer and reaches out into the frame's padding: it reads as part of the box, not as a trim glued to it.
                content.Children.Add(new Border { Width = 3, Background = Mx.B(Tokens.Warning), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(-15, -10, 0, -10) });
            content.Children.Add(msg);
            // The right padding of 29 is wider than the other sides, so wrapped text stops further
            // from the right edge.
            return new Border { Background = Mx.B(bg), Padding = new Thickness(15, 15, 29, 15), Child = content, Tag = tone };
        }
    }
}
