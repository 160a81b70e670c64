/*
 * A 24px copy button holds a copy icon that is muted at rest and primary while the pointer is over
 * it. A pointer press, or Space or Enter while it has focus, raises Clicked, and Click() raises
 * the same event from code.
 */
using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>The quiet inline copy affordance on a personal-field row: a 24px hit
/// target with no chrome at rest (icon muted), lifting to primary on hover.</summary>
public sealed class CopyButton : Border
{
    readonly Image _img;

    public CopyButton(string label)
    {
        Width = 24; Height = 24;
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        // The image is kept so the hover handlers can swap its source rather than rebuild the
        // child.
        _img = AccountIcons.Image("copy", Tokens.Muted, 16);
        _img.HorizontalAlignment = HorizontalAlignment.Center;
        _img.VerticalAlignment = VerticalAlignment.Center;
        Child = _img;
        ToolTip.SetTip(this, "Copy to clipboard");
        AutomationProperties.SetName(this, "Copy " + label);
        PointerEntered += (_, _) => _img.Source = AccountIcons.Tinted("copy", Tokens.Primary);
        PointerExited += (_, _) => _img.Source = AccountIcons.Tinted("copy", Tokens.Muted);
        // Marking the press handled keeps it from also reaching the row or other ancestors.
        PointerPressed += (_, e) => { e.Handled = true; Clicked?.Invoke(); };
        KeyDown += (_, e) =>
        {
            // Focusable is set above, so these keys give keyboard users the same action as a
            // press.
            if (e.Key == Key.Space || e.Key == Key.Enter) { e.Handled = true; Clicked?.Invoke(); }
        };
    }

    public event Action Clicked;

    /// <summary>Programmatic press.</summary>
    public void Click()
    {
        Clicked?.Invoke();
    }
}
