/*
 * Builds the small interactive pieces used on the activity timeline: an icon button, a copy
 * control, a removable filter chip and a note with an accent bar. The two controls paint
 * themselves in Render and keep hover in private flags. Each change calls InvalidateVisual, so the
 * next frame picks up the new colour. Both act on a left-button release or on Enter and Space, and
 * mark the event handled so it goes no further. The chip and note are composed panels that build
 * ActLink children and take their automation names from their text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>
/// A square button that draws its icon at an exact pixel size.
/// A real <see cref="Control"/>, so it is keyboard-focusable and carries a name for assistive
/// software.
/// </summary>
internal sealed class ActIconButton : Control
{
    private readonly string _icon;
    /// <summary>
    /// The side of the square the icon is drawn into, centred within the control's bounds.
    /// </summary>
    private readonly double _ink;
    private bool _hov;

    /// <summary>
    /// Raised by a pointer release, by Enter or Space, or by Fire.
    /// </summary>
    public event System.Action Click;

    public ActIconButton(string icon, string tip, double width, double height, double ink)
    {
        _icon = icon;
        _ink = ink;
        Width = width;
        Height = height;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        // The tip serves as both the tooltip and the accessible name, so an empty tip leaves the
        // button with neither.
        if (!string.IsNullOrEmpty(tip))
        {
            ToolTip.SetTip(this, tip);
            AutomationProperties.SetName(this, tip);
        }
        PointerEntered += (s, e) => { _hov = true; InvalidateVisual(); };
        PointerExited += (s, e) => { _hov = false; InvalidateVisual(); };
        // Focus handlers only repaint, because Render reads IsFocused itself.
        GotFocus += (s, e) => InvalidateVisual();
        LostFocus += (s, e) => InvalidateVisual();
        PointerReleased += (s, e) =>
        {
            // The check uses the button that started the press, so right and middle clicks never
            // fire, and a disabled button leaves the event unhandled.
            if (e.InitialPressMouseButton == MouseButton.Left && IsEnabled)
            {
                e.Handled = true;
                Click?.Invoke();
            }
        };
        KeyDown += (s, e) =>
        {
            // Enter and Space are consumed even when the button is disabled, but Click is only
            // raised when it is enabled.
            if (e.Key is Key.Enter or Key.Space)
            {
                e.Handled = true;
                if (IsEnabled) Click?.Invoke();
            }
        };
    }

    /// <summary>
    /// Calls Click directly, without the IsEnabled check that the pointer and key paths apply.
    /// </summary>
    public void Fire() => Click?.Invoke();

    public override void Render(DrawingContext ctx)
    {
        // Transparent so the hit target is the whole cell, not just the glyph.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // For example, a 28×28 cell with ink 16 places the icon at (6,6) with size 16.
        var r = new Rect((Bounds.Width - _ink) / 2, (Bounds.Height - _ink) / 2, _ink, _ink);
        // Disabled wins over hover or focus, which in turn wins over the resting muted colour.
        ActUi.DrawIcon(ctx, _icon,
            r, !IsEnabled ? Tokens.BorderLight : _hov || IsFocused ? Tokens.Primary : Tokens.Muted);
    }
}

/// <summary>
/// A square copy control. It publishes the text to copy through a <see cref="Copied"/>
/// event synchronously from <see cref="Fire"/>, and Render flips to a "copied" check
/// after a copy so the state lands on the screen.
/// </summary>
internal sealed class ActCopyIcon : Control
{
    public const double Side = 28;
    /// <summary>
    /// Invoked at each copy, so the copied text follows the current content rather than the content
    /// at construction.
    /// </summary>
    private readonly System.Func<string> _text;
    private readonly Color _bg;
    /// <summary>
    /// _done is cleared only when the pointer exits, so after a keyboard copy the check stays until
    /// a pointer leaves the control.
    /// </summary>
    private bool _hov, _done;

    public event System.Action<string> Copied;

    /// <summary>
    /// Counts only copies that produced text.
    /// </summary>
    public int Copies { get; private set; }

    public ActCopyIcon(System.Func<string> text, Color bg, string name)
    {
        _text = text;
        _bg = bg;
        Width = Side;
        Height = Side;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(this, name ?? "Copy");
        PointerEntered += (s, e) => { _hov = true; InvalidateVisual(); };
        // Leaving the control also turns the check back into the copy icon.
        PointerExited += (s, e) => { _hov = false; _done = false; InvalidateVisual(); };
        GotFocus += (s, e) => InvalidateVisual();
        LostFocus += (s, e) => InvalidateVisual();
        PointerReleased += (s, e) =>
        {
            // Unlike ActIconButton, this path has no IsEnabled check.
            if (e.InitialPressMouseButton == MouseButton.Left) { e.Handled = true; Fire(); }
        };
        KeyDown += (s, e) =>
        {
            if (e.Key is Key.Enter or Key.Space) { e.Handled = true; Fire(); }
        };
    }

    public bool ShowsCopied => _done;

    public void Fire()
    {
        // A null delegate or a null result both become empty, which returns before the counter,
        // the check or the event.
        string t = _text?.Invoke() ?? "";
        if (string.IsNullOrEmpty(t)) return;
        // State is updated before Copied is raised, so a handler already sees Copies and
        // ShowsCopied set.
        Copies++;
        _done = true;
        InvalidateVisual();
        Copied?.Invoke(t);
    }

    public override void Render(DrawingContext ctx)
    {
        bool hot = _hov || IsFocused;
        // When hot, the well uses MutedBg if the base colour is Tokens.Bg and BorderXLight
        // otherwise, so the hover well always differs from the base colour.
        var wellBg = hot ? (_bg == Tokens.Bg ? Tokens.MutedBg : Tokens.BorderXLight) : _bg;
        ctx.DrawRectangle(ActUi.B(wellBg), null,
            new Rect(0, 0, Bounds.Width - 1, Bounds.Height - 1), 5, 5);
        const double ink = 16;
        ActUi.DrawIcon(ctx, _done ? "check" : "copy",
            new Rect((Bounds.Width - ink) / 2, (Bounds.Height - ink) / 2, ink, ink),
            hot || _done ? Tokens.Primary : Tokens.Muted);
    }
}

/// <summary>The active-filter chip: its label plus its own dismiss control.</summary>
internal sealed class ActChip : StackPanel
{
    public readonly TextBlock TextLabel;
    public readonly ActLink RemoveLink;
    public readonly string FullText;

    public ActChip(string shown, string full, System.Action onRemove)
    {
        // Falls back from full to shown to empty, and it names both the chip and its remove link.
        FullText = full ?? shown ?? "";
        Orientation = Orientation.Horizontal;
        Spacing = 6;
        Margin = new Thickness(0, 2, 10, 0);

        TextLabel = new TextBlock
        {
            Text = shown ?? "",
            FontSize = 13,
            FontWeight = ActUi.Medium,
            FontFamily = ActUi.UiFont,
            Foreground = ActUi.B(Tokens.Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var pill = new Border
        {
            Background = ActUi.B(Tokens.MutedBg),
            CornerRadius = new CornerRadius(11),
            Height = 22,
            Padding = new Thickness(7, 0, 7, 0),
            Child = TextLabel,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (shown != full) ToolTip.SetTip(pill, full);

        RemoveLink = new ActLink("×", onRemove, 14) { VerticalAlignment = VerticalAlignment.Center };
        // Including the full text gives each chip's remove control a distinct name.
        AutomationProperties.SetName(RemoveLink, "Remove filter " + FullText);
        Children.Add(pill);
        Children.Add(RemoveLink);
        AutomationProperties.SetName(this, FullText);
    }
}

/// <summary>The note with the left accent bar.</summary>
internal sealed class ActNote : Panel
{
    public readonly TextBlock Body;
    public readonly ActLink Link;

    public ActNote(string text, string linkText, System.Action onLink)
    {
        var copy = new StackPanel { Orientation = Orientation.Vertical, Spacing = 5 };
        Body = ActUi.Para(text, 14, Tokens.Text);
        copy.Children.Add(Body);
        Link = new ActLink(linkText, onLink, 14);
        copy.Children.Add(Link);

        Children.Add(new Border
        {
            Background = ActUi.B(Tokens.PalePrimary),
            Padding = new Thickness(15),
            Child = copy,
        });
        // Added after the padded border, so the Panel draws the bar on top of its left edge, inset
        // 5 at the top and bottom; it ignores hits so clicks reach the content.
        Children.Add(new Border
        {
            Width = 3, HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 5), Background = ActUi.B(Tokens.Primary),
            IsHitTestVisible = false,
        });
        // Only the body text names the note; the link text is not included.
        AutomationProperties.SetName(this, text ?? "");
    }
}
