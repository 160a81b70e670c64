/*
 * A focusable text control that acts like a link: hover colours and underlines it, and a left
 * release, Enter or Space runs `Activate`. The `danger` variant stays muted until hovered and
 * never takes an underline. `Sync` recomputes the colour and decoration from the flags after every
 * hover change.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls.Shapes;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using Tokens = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>
    /// The unadorned text link: navigation has colour and an underline where a button has a face and a border.
    /// </summary>
    internal sealed class TextLink : TextBlock
    {
        private readonly bool _danger;
        private bool _hot;

        public event Action Clicked;

        public TextLink(string text, Action onClick, bool danger = false)
        {
            _danger = danger;
            Text = text;
            FontSize = 14;                      // link typography: maincolor 14px Medium regardless of enclosing metrics
            FontWeight = Tokens.MediumWeight;
            FontFamily = Mx.Family;
            Focusable = true;                   // a tab stop, not a pointer-only surface
            Cursor = new Cursor(StandardCursorType.Hand);
            VerticalAlignment = VerticalAlignment.Center;   // a bare text block stretches to its parent's height
            // The constructor's action is just the first subscriber; more handlers can still
            // attach to `Clicked`.
            if (onClick is not null) Clicked += onClick;
            Sync();

            PointerEntered += (s, e) => { _hot = true; Sync(); };
            PointerExited += (s, e) => { _hot = false; Sync(); };
            // Press-and-release, the way a button is clicked - never PointerPressed: a click
            // must not start before the pointer lets go of it.
            PointerReleased += (s, e) =>
            {
                // Only a press that began with the left button counts, so a right press released
                // here does nothing.
                if (e.InitialPressMouseButton != MouseButton.Left) return;
                e.Handled = true;
                Activate();
            };
            KeyDown += (s, e) =>
            {
                // Enter and Space match the keys that press a button, and both are marked handled
                // so they do not reach parent controls.
                if (e.Key != Key.Enter && e.Key != Key.Space) return;
                e.Handled = true;
                Activate();
            };
        }

        /// <summary>The same action the pointer path runs, so every caller reaches it from the keyboard too.</summary>
        public void Activate() => Clicked?.Invoke();

        private void Sync()
        {
            // A danger link turns from muted to danger on hover. Any other link turns from primary
            // to primary-hover.
            Foreground = Mx.B(_danger
                ? (_hot ? Tokens.Danger : Tokens.Muted)
                : (_hot ? Tokens.PrimaryHover : Tokens.Primary));
            // Only hovered non-danger links are underlined. Removing the hover clears the
            // underline.
            TextDecorations = _hot && !_danger ? Avalonia.Media.TextDecorations.Underline : null;
        }
    }
}
