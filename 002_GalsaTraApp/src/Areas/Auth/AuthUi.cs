/*
 * Builds the login's controls in one fixed look. It supplies brushes taken from the theme tokens,
 * a helper that places controls at absolute positions on the card's canvas, and factories for
 * labels, 55-pixel-high text boxes and buttons. The factories set only size, font, style classes
 * and accessibility names; callers attach behaviour. The "sn", "primary" and "secondary" classes
 * leave the rest of the appearance to whatever styles target them.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using MTheme = GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// The login's look, kept apart from its logic the way AppTheme splits VisualStyles.
///
/// Every colour comes from <see cref="MTheme.Tokens"/>; a CHECK scans the whole login folder
/// for Avalonia's own colours, so a branded button cannot be waved through as coincidence.
/// </summary>
internal static class AuthUi
{
    /// <summary>
    /// Each property creates a new brush on every read, so controls never share a brush instance.
    /// </summary>
    internal static IBrush Heading   => new SolidColorBrush(MTheme.Tokens.Heading);
    internal static IBrush Muted     => new SolidColorBrush(MTheme.Tokens.Muted);
    internal static IBrush Text      => new SolidColorBrush(MTheme.Tokens.Text);
    internal static IBrush Primary   => new SolidColorBrush(MTheme.Tokens.Primary);
    internal static IBrush PrimaryHover => new SolidColorBrush(MTheme.Tokens.PrimaryHover);
    internal static IBrush Danger    => new SolidColorBrush(MTheme.Tokens.Danger);
    internal static IBrush Bg        => new SolidColorBrush(MTheme.Tokens.Bg);
    internal static IBrush MutedBg   => new SolidColorBrush(MTheme.Tokens.MutedBg);
    internal static IBrush Border    => new SolidColorBrush(MTheme.Tokens.Border);
    internal static IBrush CheckBorder => new SolidColorBrush(MTheme.Tokens.CheckBorder);
    internal static IBrush PrimaryActive => new SolidColorBrush(MTheme.Tokens.PrimaryActive);

    /// <summary>True when <paramref name="b"/> is exactly this opaque token colour.</summary>
    internal static bool Is(IBrush b, Color c) =>
        b is ISolidColorBrush sb && sb.Color == c;

    /// <summary>
    /// Add <paramref name="child"/> to a 552-or-600-wide canvas at an explicit position.
    ///
    /// A login is the one place in the app where absolute placement is the design: the screen is
    /// a fixed 600x442 card, not a responsive panel, so an area layout would add nothing and
    /// risk changing the width contract the handoff pins. Settings/Projects keep real layout
    /// panels; this is the single exception and it lives here, in one helper instead of a
    /// `Canvas.SetLeft` call per control.
    /// </summary>
    internal static void Place(Canvas c, Control child, double x, double y)
    {
        // The attached positions can be set before the child joins the canvas; the canvas reads
        // them when it lays the child out.
        Canvas.SetLeft(child, x);
        Canvas.SetTop(child, y);
        c.Children.Add(child);
    }

    /// <summary>14px label above a field, exactly as auth.css sets it.</summary>
    internal static TextBlock InlineLabel(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = Heading
    };

    /// <summary>
    /// A 18px text field the way auth.css draws .auth-screen input ("sn" carries the border, the
    /// padding, the focus and the error treatment).
    /// </summary>
    internal static TextBox LargeTextBox(double width, int maxLength)
    {
        var tb = new TextBox
        {
            Width = width,
            Height = 55,
            MinHeight = 55,
            FontSize = 18,
            Padding = new Thickness(12, 0),
            MaxLength = maxLength,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.NoWrap
        };
        tb.Classes.Add("sn");
        tb.Height = 55; // Avalonia adds its own focus ring inside a fixed height; keep it at 55
        return tb;
    }

    /// <summary>
    /// A .btn-auth-style action: 600x55 is the default; Back is 275 beside Continue's 305 with
    /// the same 10 gap. UI is kept local on purpose - it knows nothing about settings - but the
    /// geometry is the same on every app's login because there is one design.
    /// </summary>
    internal static Button LargeButton(string text, string kind, double width)
    {
        var b = new Button
        {
            Content = text,
            Width = width
        };
        b.Classes.Add(kind); // "primary" | "secondary"
        b.Height = 55;
        // 55 / 2.0 is 27.5, below the cap of 30, so the radius is 27.5 and both ends of the
        // 55-high button are full half-circles.
        b.CornerRadius = new CornerRadius(Math.Min(30, 55 / 2.0));
        b.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        // The accessible name is the same as the visible text.
        AutomationName(b, text);
        return b;
    }

    /// <summary>
    /// Say who a control is. A screen reader announces light-DOM copy but never the shadow
    /// subtree, so the login sets the same names the POST add-on and the handoff pin do.
    /// </summary>
    internal static void AutomationName(Control c, string name)
    {
        // A null name is stored as an empty string.
        AutomationProperties.SetName(c, name ?? "");
    }
}
