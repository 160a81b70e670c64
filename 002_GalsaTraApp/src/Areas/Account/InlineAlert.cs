/*
 * Shows a wrapped message inside a bordered panel whose fill, text colour and optional left rule
 * come from its tone. The constructor and the Tone setter both go through Apply, which rebuilds
 * every brush, and only the Text setter changes visibility.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// An in-form notice that reads as a message, not a toast. Its colours follow its tone,
/// and it stays hidden while its text is empty.
/// </summary>
public sealed class InlineAlert : Border
{
    private readonly TextBlock _text;
    private Controls.Tone _tone;

    public InlineAlert(Controls.Tone tone)
    {
        _tone = tone;
        _text = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
        Child = _text;
        Padding = new Avalonia.Thickness(15, 15, 29, 15);
        CornerRadius = new Avalonia.CornerRadius(0);
        Apply();
        // The notice starts hidden because no text has been set yet, and only the Text setter
        // shows it.
        IsVisible = false;
    }

    public string Text
    {
        get => _text.Text ?? "";
        set
        {
            _text.Text = value ?? "";
            // Null and empty text both hide the notice, so clearing the message removes it from
            // layout.
            IsVisible = (value ?? "").Length > 0;
        }
    }

    public Controls.Tone Tone
    {
        get => _tone;
        set
        {
            _tone = value;
            Apply();
        }
    }

    /// <summary>The text colour of the current tone.</summary>
    public Color TextColor { get; private set; }

    private void Apply()
    {
        Controls.Toast.Colors(_tone, out var fill, out var textColor);
        Background = new SolidColorBrush(fill);
        _text.Foreground = new SolidColorBrush(textColor);
        TextColor = textColor;
        // A Warning notice carries a left rule, which marks it as a caution at a glance.
        BorderBrush = _tone == Controls.Tone.Warning ? new SolidColorBrush(GalsaTra.App.Theme.Tokens.Warning) : null;
        // Other tones set the thickness back to zero, so switching away from Warning drops the
        // rule.
        BorderThickness = _tone == Controls.Tone.Warning ? new Avalonia.Thickness(3, 0, 0, 0) : new Avalonia.Thickness(0);
    }
}
