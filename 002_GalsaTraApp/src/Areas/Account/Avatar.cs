/*
 * Draws a circular letter avatar: the constructor works out the initials once from the given name
 * and fixes the control to a square size, and each render paints the filled, ringed circle and
 * centres the initials inside it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// The profile-card avatar: pale-primary fill with the initials centered in
/// primary, a letter avatar used where no profile photo is shown. The control
/// draws pale + ring + text in one render, so initials never sit on an empty
/// circle.
/// </summary>
public sealed class Avatar : Control
{
    /// <summary>The name the initials derive from.</summary>
    public string Name0 { get; private set; }
    public string Initials { get; private set; }

    public Avatar(string name, double size)
    {
        Name0 = name ?? "";
        Initials = AccountTexts.Initials(Name0);
        Width = size;
        Height = size;
    }

    public override void Render(DrawingContext ctx)
    {
        // The shorter side is used as the diameter, so the circle stays round even if layout
        // stretches the bounds.
        double d = Math.Min(Bounds.Width, Bounds.Height);
        var center = new Point(d / 2f, d / 2f);
        double r = d / 2f;
        // The radius is shrunk by half the 1px ring width so the stroke stays inside the bounds
        // instead of being clipped.
        ctx.DrawEllipse(new SolidColorBrush(Tokens.PalePrimary),
            new Pen(new SolidColorBrush(Tokens.BorderXLight), 1.0), center, r - 0.5, r - 0.5);
        // The font is 40% of the diameter, rounded down, and never below 13; for example, d=48
        // gives 19, while d=24 gives 9.6, floored to 9 and raised to 13.
        double fontSize = Math.Max(13.0, Math.Floor(d * 0.4));
        var ft = new FormattedText(Initials, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), FontStyle.Normal, Tokens.MediumWeight, FontStretch.Normal), fontSize,
            new SolidColorBrush(Tokens.Primary));
        // Offsetting by half the leftover width and height centres the measured text box in the
        // square.
        ctx.DrawText(ft, new Point((d - ft.Width) / 2f, (d - ft.Height) / 2f));
    }
}
