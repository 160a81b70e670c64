/*
 * Sizes and paints label chips and unread-count pills straight onto a DrawingContext, and builds
 * ready-made Avalonia controls: a warning banner with an optional close button, dot-and-text
 * status rows, monospaced code chips, borderless text links and icon buttons. Painting callers get
 * a rect from LabelSize or UnreadPillSize and pass it to the matching Paint method. Text links and
 * icon buttons share one style set keyed on the "snlink" class. Icons come from the theme first,
 * or else from a PNG asset recolored to the requested color; the loaded and recolored bitmaps stay
 * in two locked dictionaries until ReleaseCaches empties them.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace GalsaTra.App.Areas.Projects;

public static class ProjectsLook
{
    /// <summary>
    /// Sizes shared by the measure and paint helpers; LabelHeight also fixes the height of Status
    /// rows, so rows and label chips line up.
    /// </summary>
    public const double LabelHeight = 22, LabelPadX = 7, UnreadPillHeight = 18, UnreadPillPadX = 6, WorkingDot = 7;

    /// <summary>
    /// A new Typeface is built on every access; the family string falls back from Segoe UI to
    /// Helvetica Neue to Avalonia's default font.
    /// </summary>
    public static Typeface Medium => new(new FontFamily("Segoe UI, Helvetica Neue, $Default"), weight: Theme.Tokens.MediumWeight);
    public static Typeface Regular => new(new FontFamily("Segoe UI, Helvetica Neue, $Default"));

    public static FormattedText Text(string s, Typeface tf, double size, Color c)
    {
        // Null text becomes empty, and the invariant culture keeps measurement independent of the
        // user's locale.
        return new FormattedText(s ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size, new SolidColorBrush(c));
    }

    public static double TextWidth(string s, Typeface tf, double size)
    {
        // The color only matters for drawing, not width; trailing spaces are counted so a label
        // ending in a space still reserves room for it.
        return Text(s, tf, size, Theme.Tokens.Text).WidthIncludingTrailingWhitespace;
    }

    public static Color ToneColor(BadgeTone t)
    {
        // Neutral and any unlisted tone fall through to MutedBg, the light fill that PaintLabel
        // pairs with Muted text.
        return t switch
        {
            BadgeTone.Primary => Theme.Tokens.Primary,
            BadgeTone.Success => Theme.Tokens.Success,
            BadgeTone.Warning => Theme.Tokens.Warning,
            BadgeTone.Danger => Theme.Tokens.Danger,
            BadgeTone.Muted => Theme.Tokens.Muted,
            _ => Theme.Tokens.MutedBg
        };
    }

    public static Size LabelSize(string text)
    {
        // Example: text measuring 40.3 wide rounds up to 41, plus 7 padding on each side, giving a
        // 55 by 22 chip.
        return new Size(Math.Ceiling(TextWidth(text, Medium, 13)) + LabelPadX * 2, LabelHeight);
    }

    public static void PaintLabel(DrawingContext ctx, Rect r, string text, BadgeTone tone)
    {
        // Neutral labels are a light gray chip, so they get Muted text, not white.
        var radius = Math.Min(20, r.Height / 2);
        ctx.DrawRectangle(new SolidColorBrush(ToneColor(tone)), null, r, radius, radius);
        var t = Text(text, Medium, 13, tone == BadgeTone.Neutral ? Theme.Tokens.Muted : Colors.White);
        // Centers the text on both axes from its measured size; if the rect is narrower than the
        // text, the x offset goes negative and the text spills past both edges.
        ctx.DrawText(t, new Point(r.X + (r.Width - t.Width) / 2, r.Y + (r.Height - t.Height) / 2));
    }

    public static Size UnreadPillSize(string text)
    {
        // Null or empty text yields a zero size, so callers reserve no space and PaintUnreadPill
        // draws nothing.
        if (string.IsNullOrEmpty(text)) return new Size(0, 0);
        // Width never drops below the height, so short counts become a circle: text 5 wide plus 12
        // padding is 17, raised to 18; "128" at about 21 wide becomes 33.
        return new Size(Math.Max(UnreadPillHeight, Math.Ceiling(TextWidth(text, Medium, 12)) + UnreadPillPadX * 2), UnreadPillHeight);
    }

    public static readonly Color UnreadPillBg = Color.FromRgb(236, 237, 240);

    public static void PaintUnreadPill(DrawingContext ctx, Rect r, string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Radius is half the rect height, which rounds the ends into a pill.
        ctx.DrawRectangle(new SolidColorBrush(UnreadPillBg), null, r, r.Height / 2, r.Height / 2);
        var t = Text(text, Medium, 12, Theme.Tokens.Lead);
        ctx.DrawText(t, new Point(r.X + (r.Width - t.Width) / 2, r.Y + (r.Height - t.Height) / 2));
    }

    public static Border Alert(string text, Action? onClose)
    {
        // The message block is also stored in the outer Border's Tag, which is how AlertText reads
        // the text back.
        var message = new TextBlock { Text = text ?? "", FontSize = 14, Foreground = new SolidColorBrush(Theme.Tokens.Text), TextWrapping = TextWrapping.Wrap };
        var grid = new Grid();
        // A 3-wide warning stripe shares the grid cell with the padded message and overlays its
        // left edge.
        grid.Children.Add(new Border { Width = 3, Background = new SolidColorBrush(Theme.Tokens.Warning), HorizontalAlignment = HorizontalAlignment.Left });
        // Right padding of 29 keeps wrapped text clear of the close button, which is 24 wide with
        // a 4 right margin.
        grid.Children.Add(new Border { Padding = new Thickness(15, 15, 29, 15), Child = message });
        if (onClose != null)
        {
            var close = IconButton("remove", 24, 16, Theme.Tokens.Text, Theme.Tokens.Primary);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(0, 12, 4, 0);
            close.Click += (_, _) => onClose();
            // The button shows only an icon, so it gets an automation name for screen readers.
            AutomationNameOf(close, "Close");
            grid.Children.Add(close);
        }
        return new Border { Background = new SolidColorBrush(Theme.Tokens.AlertWarningBg), CornerRadius = new CornerRadius(0), Child = grid, Tag = message };
    }

    /// <summary>
    /// Returns null when the alert is null or when its Tag is not a TextBlock, as happens for any
    /// Border not built by Alert.
    /// </summary>
    public static string? AlertText(Border? alert) => (alert?.Tag as TextBlock)?.Text;

    public static Control Status(string text, BadgeTone tone)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Height = LabelHeight };
        row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = new SolidColorBrush(ToneColor(tone)), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = text ?? "", FontSize = 13, Foreground = new SolidColorBrush(Theme.Tokens.Text), VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    public static Button TextLink(string text, Action? onClick)
    {
        var b = new Button
        {
            Content = text,
            Padding = new Thickness(0),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 14,
            FontWeight = Theme.Tokens.MediumWeight,
            Foreground = new SolidColorBrush(Theme.Tokens.Primary),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        b.Cursor = new Cursor(StandardCursorType.Hand);
        b.Classes.Add("snlink");
        // Each link gets its own copy of the styles in its Styles collection, so they apply only
        // to that button and what it contains.
        b.Styles.Add(LinkStyles());
        // With a null onClick, clicking does nothing.
        b.Click += (_, _) => onClick?.Invoke();
        return b;
    }

    /// <summary>
    /// Builds a selector for a Button with the "snlink" class, optionally narrowed by a
    /// pseudo-class, then the ContentPresenter in its template; an empty state gives the
    /// resting-state selector.
    /// </summary>
    internal static System.Func<Selector, Selector> LinkSelector(string? state)
    {
        return x =>
        {
            var s = x.OfType<Button>().Class("snlink");
            if (!string.IsNullOrEmpty(state))
            {
                s = s.Class(state);
            }
            return s.Template().OfType<ContentPresenter>();
        };
    }

    private static Styles LinkStyles()
    {
        var styles = new Styles();
        foreach (var state in new[] { "", ":pointerover", ":pressed" })
        {
            // Maps resting to Primary, pointerover to PrimaryHover and pressed to PrimaryActive;
            // every state keeps the presenter's background and border transparent.
            var fg = state == ":pointerover" ? Theme.Tokens.PrimaryHover : state == ":pressed" ? Theme.Tokens.PrimaryActive : Theme.Tokens.Primary;
            var style = new Style(LinkSelector(state));
            style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(fg)));
            styles.Add(style);
        }
        // Disabled links keep a transparent background and turn Muted.
        var disabled = new Style(LinkSelector(":disabled"));
        disabled.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        disabled.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(Theme.Tokens.Muted)));
        styles.Add(disabled);
        return styles;
    }

    public static Border Code(string text)
    {
        var badge = new Border
        {
            Background = new SolidColorBrush(Theme.Tokens.MutedBg),
            BorderBrush = new SolidColorBrush(Theme.Tokens.Border),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text ?? "",
                FontFamily = new FontFamily("Consolas, Menlo, monospace"),
                FontSize = 13,
                Foreground = new SolidColorBrush(Theme.Tokens.CodeText),
            },
        };
        return badge;
    }

    /// <summary>
    /// A null name is stored as an empty string.
    /// </summary>
    public static void AutomationNameOf(Control c, string name) => AutomationProperties.SetName(c, name ?? "");

    public static void ReleaseCaches()
    {
        // Takes each lock on its own, never both at once; the next Tinted call reloads and
        // recolors from the asset.
        lock (_tinted) _tinted.Clear();
        lock (_raw) _raw.Clear();
    }

    /// <summary>
    /// Keys are "name|AARRGGBB"; null results are cached too, so a missing asset or failed recolor
    /// is not retried until ReleaseCaches.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Bitmap?> _tinted = new(StringComparer.Ordinal);
    private static readonly System.Collections.Generic.Dictionary<string, Bitmap?> _raw = new(StringComparer.Ordinal);

    public static Bitmap? Tinted(string name, Color c)
    {
        var icon = Theme.Icons.TintedBitmap(name, c);
        if (icon != null) return icon;
        // Example: "remove" in opaque white gives the key "remove|FFFFFFFF", since ToUInt32 packs
        // ARGB and X8 pads to eight hex digits.
        var key = name + "|" + c.ToUInt32().ToString("X8");
        lock (_tinted)
        {
            if (_tinted.TryGetValue(key, out var b)) return b;
            // Raw takes the _raw lock while _tinted is held; that nesting order is the only one
            // the code uses.
            b = Recolor(Raw(name), c);
            _tinted[key] = b;
            return b;
        }
    }

    private static Bitmap? Raw(string name)
    {
        lock (_raw)
        {
            if (_raw.TryGetValue(name, out var b)) return b;
            try
            {
                // Any exception while opening or decoding the asset leaves a null entry.
                using var stream = Avalonia.Platform.AssetLoader.Open(new Uri($"avares://GalsaTra.App/Areas/Projects/Assets/{name}.png"));
                b = new Bitmap(stream);
            }
            catch { b = null; }
            _raw[name] = b;
            return b;
        }
    }

    // Keeps the mask's alpha, paints every pixel with the given color.
    private static Bitmap? Recolor(Bitmap? src, Color c)
    {
        if (src == null) return null;
        try
        {
            var size = src.PixelSize;
            // The target has the same pixel size at 96 DPI in premultiplied BGRA, which is why the
            // loop steps 4 bytes per pixel.
            var wb = new WriteableBitmap(size, new Vector(96, 96), Avalonia.Platform.PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Premul);
            using (var fb = wb.Lock())
            {
                src.CopyPixels(fb);
                var bytes = fb.RowBytes * size.Height;
                var buf = new byte[bytes];
                // Copies RowBytes × Height bytes, so any row padding comes along and the writes
                // land at the right offsets.
                System.Runtime.InteropServices.Marshal.Copy(fb.Address, buf, 0, bytes);
                for (var y = 0; y < size.Height; y++)
                    for (var x = 0; x < size.Width; x++)
                    {
                        int i = y * fb.RowBytes + x * 4;
                        // The source color is ignored; only its alpha survives, scaled by the
                        // tint's alpha. Example: mask alpha 128 with an opaque tint of blue 212
                        // gives a = 128 and B = 212 × 128 / 255 = 106, keeping the channels
                        // premultiplied.
                        int a = buf[i + 3] * c.A / 255;
                        buf[i] = (byte)(c.B * a / 255); // B
                        buf[i + 1] = (byte)(c.G * a / 255);// G
                        buf[i + 2] = (byte)(c.R * a / 255);// R
                        buf[i + 3] = (byte)a;
                    }
                System.Runtime.InteropServices.Marshal.Copy(buf, 0, fb.Address, bytes);
            }
            return wb;
        }
        catch { return null; }
    }

    public static Button IconButton(string icon, double box, double size, Color rest, Color hover)
    {
        // The image ignores hit testing so the button receives all pointer events; it starts with
        // the resting tint.
        var img = new Image { Width = size, Height = size, Source = Tinted(icon, rest), IsHitTestVisible = false };
        // High-quality interpolation smooths the bitmap as it is scaled to the requested size.
        RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
        var b = new Button
        {
            Width = box,
            Height = box,
            Padding = new Thickness(0),
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Content = img,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        b.Cursor = new Cursor(StandardCursorType.Hand);
        b.Classes.Add("snlink");
        // The shared link styles keep the presenter background transparent when hovered or
        // pressed, so only the icon tint changes.
        b.Styles.Add(LinkStyles());
        // Each hover change calls Tinted again; for recolored PNGs both tints are cached after the
        // first round.
        b.PointerEntered += (_, _) => img.Source = Tinted(icon, hover);
        b.PointerExited += (_, _) => img.Source = Tinted(icon, rest);

        return b;
    }
}
