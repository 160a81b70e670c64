/*
 * Builds a centered heading and message as a StackPanel: either the fixed coming-soon text in a
 * muted colour, or an error text with the exception type and message in a danger colour. Tag tells
 * the two apart, for example "placeholder:Projects/" for a null title or "error:Account/Report".
 */
using Avalonia.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Shell;

/// <summary>Pagina segnaposto delle aree non ancora portate, e pagina d'errore quando una
/// pagina non si costruisce.</summary>
public static class PlaceholderPage
{
    public const string ComingText = "Coming in the Avalonia port";

    /// <summary>Titolo vuoto = nome dell'area come intestazione.</summary>
    public static Control Create(string area, string? title)
        => Panel(string.IsNullOrEmpty(title) ? area : title, ComingText, Tokens.Muted, "placeholder:" + area + "/" + title);

    /// <summary>Distinguibili negli snapshot e visibili anche senza guardare il log.</summary>
    internal static Control Error(string area, string? title, Exception ex)
        => Panel(title ?? area, $"This page could not be opened: {ex.GetType().Name}: {ex.Message}", Tokens.Danger, "error:" + area + "/" + title);

    /// <summary>
    /// Both texts are centered and the body wraps within 520; a null heading or body shows as
    /// empty. Error falls back to the area only for a null title, while Create also replaces an
    /// empty one.
    /// </summary>
    private static Control Panel(string heading, string body, Avalonia.Media.Color bodyColor, string tag)
        => new StackPanel
        {
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Spacing = 10, Tag = tag,
            Children =
            {
                new TextBlock { Text = heading ?? "", Classes = { "h3" }, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
                new TextBlock { Text = body ?? "", FontSize = 16, Foreground = new Avalonia.Media.SolidColorBrush(bodyColor),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    MaxWidth = 520, TextAlignment = Avalonia.Media.TextAlignment.Center }
            }
        };
}
