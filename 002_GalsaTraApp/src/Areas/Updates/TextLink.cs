/*
 * Shows clickable text whose colour follows state in this priority: disabled, pressed, hovered or
 * focused, then normal. Every pointer and focus handler updates its flag and calls Apply, and so
 * does an IsEnabled change. A pointer click fires on release only if the press happened on the
 * link and the pointer has not left since. Enter and Space also fire it, and PerformClick does
 * nothing while disabled.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Updates;

public sealed class TextLink : Border
{
    private readonly TextBlock _tb;
    private readonly Action? _click;
    private bool _hover, _pressed;

    public TextLink(string text, Action? onClick)
    {
        _click = onClick;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        // A transparent background makes the whole border area hit-testable, not only the glyphs.
        Background = Brushes.Transparent;
        _tb = new TextBlock { Text = text ?? "", FontSize = 14, FontWeight = Tokens.MediumWeight, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        Child = _tb;
        Apply();
    }

    public string Text => _tb.Text ?? "";
    /// <summary>
    /// The cast holds because Apply, called from the constructor on, always sets a SolidColorBrush.
    /// </summary>
    public Color CurrentColor => ((SolidColorBrush)_tb.Foreground!).Color;

    public void PerformClick() { if (IsEnabled) _click?.Invoke(); }

    void Apply()
    {
        var c = !IsEnabled ? Tokens.Muted
            : _pressed ? Tokens.PrimaryActive
            : (_hover || IsFocused) ? Tokens.PrimaryHover
            : Tokens.Primary;
        _tb.Foreground = new SolidColorBrush(c);
    }

    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); _hover = true; Apply(); }
    /// <summary>
    /// Leaving clears the pressed flag, so releasing after dragging out does not click.
    /// </summary>
    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); _hover = false; _pressed = false; Apply(); }
    protected override void OnPointerPressed(PointerPressedEventArgs e) { base.OnPointerPressed(e); _pressed = true; Apply(); }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // The flag is read before it is reset, and the colour is restored before the click handler
        // runs.
        var fire = _pressed;
        _pressed = false;
        Apply();
        if (fire) { e.Handled = true; PerformClick(); }
    }
    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change) { base.OnPropertyChanged(change); if (change.Property == IsEnabledProperty) Apply(); }
    protected override void OnGotFocus(FocusChangedEventArgs e) { base.OnGotFocus(e); Apply(); }
    protected override void OnLostFocus(FocusChangedEventArgs e) { base.OnLostFocus(e); Apply(); }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter and Space are handled before base, so they are not passed on.
        if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; PerformClick(); return; }
        base.OnKeyDown(e);
    }
}
