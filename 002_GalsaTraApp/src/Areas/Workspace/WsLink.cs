/*
 * A focusable text link built on a Border, whose transparent background widens the area that takes
 * clicks. A left-button release, Enter and Space all go through Perform, which counts the
 * activation and calls the handler. Hovering and keyboard focus set the same hot flag. Apply
 * recolors the text from that flag, the muted option and the enabled state. Disabling the link
 * clears the hot flag and switches to the default cursor.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>Medium-weight text link: hand cursor, hover/focus highlight, disabled muted grey; invokes once on left-button release or Enter/Space.</summary>
internal sealed class WsLink : Border
{
    private readonly TextBlock _t;
    private readonly bool _muted;
    private bool _hot;
    /// <summary>
    /// A field, so the handler can be replaced after construction; Perform reads it at the moment
    /// of activation.
    /// </summary>
    internal System.Action OnClick;
    /// <summary>
    /// Counts every activation that passed the enabled check, including those whose handler threw.
    /// </summary>
    internal int Clicks { get; private set; }

    public WsLink(string text, System.Action onClick, bool muted = false, double size = 14)
    {
        _muted = muted;
        OnClick = onClick;
        _t = new TextBlock
        {
            Text = text ?? "",
            FontSize = size,
            FontWeight = Tokens.MediumWeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        Child = _t;
        Background = Brushes.Transparent; // reserves the hit area around the text
        Focusable = true;
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
        Tag = "link:" + text;
        WsUi.AutomationName(this, text);
        // Sets the initial color before any pointer or focus event can change the hot flag.
        Apply();

        PointerEntered += (_, _) => { _hot = true; Apply(); };
        PointerExited += (_, _) => { _hot = false; Apply(); };
        GotFocus += (_, _) => { _hot = true; Apply(); };
        LostFocus += (_, _) => { _hot = false; Apply(); };
        // Checks the button that began the press, so a right-button press never activates the
        // link.
        PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Perform(); };
        KeyDown += (_, e) =>
        {
            // Marking the key handled keeps Enter and Space from also reaching parent controls.
            if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Perform(); }
        };
    }

    internal string Text { get => _t.Text; set => _t.Text = value ?? ""; }

    /// <summary>Activation path shared by click and Enter/Space.</summary>
    internal void Perform()
    {
        // When the link or any ancestor is disabled, nothing is counted and the handler is not
        // called.
        if (!IsEffectivelyEnabled) return;
        Clicks++;
        // Exceptions from the handler are swallowed, so a failing action does not propagate out of
        // the input event.
        try { OnClick?.Invoke(); } catch { }
    }

    private void Apply()
    {
        if (_t == null) return;
        // Disabled always wins. A muted link goes from muted to primary when hot; a normal link
        // goes from primary to primary-hover.
        _t.Foreground = WsUi.B(!IsEnabled ? Tokens.Muted
            : _muted ? (_hot ? Tokens.Primary : Tokens.Muted)
            : (_hot ? Tokens.PrimaryHover : Tokens.Primary));
    }

    protected override void OnPropertyChanged(Avalonia.AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        // Only changes to the enabled state affect the cursor and color here.
        if (change.Property != InputElement.IsEnabledProperty) return;
        if (!IsEnabled) _hot = false;
        // A disabled link is muted text with the default cursor, not a clickable link.
        Cursor = IsEnabled ? new Avalonia.Input.Cursor(StandardCursorType.Hand) : Avalonia.Input.Cursor.Default;
        Apply();
    }
}
