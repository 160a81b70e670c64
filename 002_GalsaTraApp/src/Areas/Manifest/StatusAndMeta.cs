/*
 * Two builders for small, read-only display pieces, both 22px high so they line up in one row.
 * `StatusDot` sets an 8px tone-coloured dot beside label text. `MetaLabel` wraps 13px text in a
 * rounded, bordered pill. Each returns a plain control whose accessible name is set here, so
 * screen readers get a label without extra wiring by the caller.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.Media.Immutable;
using Avalonia.Automation;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using Tokens = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>Compact status line: an 8px coloured dot beside a 14px label by default. The master's recurring "verified · 7 min ago"; pure presentation, no logic.</summary>
    internal static class StatusDot
    {
        public static Control Create(string text, Color tone, double fontSize = 14)
        {
            // The 22px height matches `MetaLabel`, so a status and a pill sit on one line at the
            // same height.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = 22, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Mx.B(tone), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock
            {
                Text = text ?? "",
                FontSize = fontSize,
                FontFamily = Mx.Family,
                Foreground = Mx.B(Tokens.Text),
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The name is prefixed with "Status: ". With null text the name is the prefix alone.
            AutomationProperties.SetName(row, "Status: " + text);
            return row;
        }
    }

    /// <summary>Compact metadata/source pill: muted fill, hairline border, small text. Pure presentation.</summary>
    internal static class MetaLabel
    {
        public static Control Create(string text, string accessibleName = null)
        {
            var pill = new Border
            {
                Background = Mx.B(Tokens.MutedBg),
                BorderBrush = Mx.B(Tokens.BorderLight),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(11),
                Height = 22,
                Padding = new Thickness(8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var inner = new TextBlock
            {
                Text = text ?? "",
                FontSize = 13,
                FontFamily = Mx.Family,
                Foreground = Mx.B(Tokens.Text),
                VerticalAlignment = VerticalAlignment.Center,
            };
            pill.Child = inner;
            // An explicit accessible name wins. Otherwise the visible text is used, or "" when
            // both are null.
            AutomationProperties.SetName(pill, accessibleName ?? text ?? "");
            return pill;
        }
    }
}
