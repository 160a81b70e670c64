/*
 * A fixed-height, focusable Border that acts as a button on the home screen, with two
 * ellipsis-trimmed text lines at fixed Canvas offsets. Pointer and keyboard handlers set three
 * flags (hover, keyboard focus, pressed). Each handler calls Paint after changing a flag, so the
 * background and title colour follow. Every activation path goes through Raise, which fires Click
 * only while the row is enabled.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Auth
{
    /// <summary>
    /// One destination on the home screen: a single clickable row.
    /// </summary>
    public sealed class WelcomeRow : Border
    {
        /// <summary>The mockup's 80 px row, two text lines.</summary>
        public const double RowHeight = 80;

        readonly TextBlock _title;
        readonly TextBlock _sub;

        /// <summary>
        /// Click carries no sender or arguments, so a handler that serves several rows must capture
        /// the row itself.
        /// </summary>
        public event Action Click;

        /// <summary>The row's name, as a screen-reader client announces it.</summary>
        public string Title => _title.Text;

        public WelcomeRow(string title, string subtitle, bool first, double width)
        {
            Width = width;
            Height = RowHeight;
            Focusable = true;
            IsTabStop = true;
            Cursor = new Cursor(StandardCursorType.Hand);
            Background = AuthUi.Bg;
            BorderBrush = AuthUi.Border;
            // Bottom border between rows; the first one also closes the list up top.
            BorderThickness = new Thickness(0, first ? 1 : 0, 0, 1);

            _title = new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.Bold,
                                     Foreground = AuthUi.Heading, TextTrimming = TextTrimming.CharacterEllipsis, Height = 26 };
            _sub = new TextBlock { Text = subtitle, FontSize = 14, Foreground = AuthUi.Muted,
                                   TextTrimming = TextTrimming.CharacterEllipsis, Height = 20 };

            // Text at fixed offsets, not stacked in a panel: the title at 16,15 on the first row (16,16 otherwise), the subtitle at 16,43 (16,44).
            var stack = new Canvas();
            Canvas.SetLeft(_title, 16);
            Canvas.SetTop(_title, first ? 15 : 16);
            // Each text line leaves 16 px on either side: a width of 320 gives 288 px of text, and
            // anything longer ends in an ellipsis.
            _title.Width = width - 32;
            Canvas.SetLeft(_sub, 16);
            Canvas.SetTop(_sub, first ? 43 : 44);
            _sub.Width = width - 32;
            stack.Children.Add(_title);
            stack.Children.Add(_sub);
            Child = stack;

            // A screen reader names the row by its text and says which kind of destination it is: both ride along.
            AuthUi.AutomationName(this, title);
            AutomationProperties.SetHelpText(this, subtitle);

            PointerEntered += (_, _) => { _hover = true; Paint(); };
            // Leaving the row clears _pressed, so a press that leaves and comes back does not
            // raise Click on release.
            PointerExited += (_, _) => { _hover = false; _pressed = false; Paint(); };
            // A click that begins on the row commits on release; the row keeps the keyboard focus it takes.
            PointerPressed += (_, e) =>
            {
                // Right-button and middle-button presses are ignored and left unhandled, so they
                // pass on to other handlers.
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
                _pressed = true;
                Focus(NavigationMethod.Pointer);
                e.Handled = true;
            };
            PointerReleased += (_, e) =>
            {
                // A release with no press on this row does nothing.
                if (!_pressed) return;
                _pressed = false;
                e.Handled = true;
                Raise();
            };
            // Only Tab or arrow-key navigation counts as keyboard focus, so the pointer focus set
            // on press does not leave the row highlighted.
            GotFocus += (_, e) => { _keyFocus = e.NavigationMethod == NavigationMethod.Tab || e.NavigationMethod == NavigationMethod.Directional; Paint(); };
            LostFocus += (_, _) => { _keyFocus = false; Paint(); };
            KeyDown += (_, e) =>
            {
                // Only Enter and Space activate the row; other keys go on unhandled.
                if (e.Key != Key.Enter && e.Key != Key.Space) return;
                e.Handled = true;
                Raise();
            };
        }

        bool _hover;
        bool _keyFocus;
        bool _pressed;

        /// <summary>True while the pointer is over the row or the keyboard has landed on it.</summary>
        public bool Highlighted => _hover || _keyFocus;

        /// <summary>
        /// Test hook: sets the hover flag directly and repaints, with no pointer involved.
        /// </summary>
        internal void SetHoverForTest(bool on) { _hover = on; Paint(); }

        void Paint()
        {
            // A disabled row never paints highlighted, even while the hover or focus flags are
            // set.
            bool hot = Highlighted && IsEnabled;
            Background = hot ? AuthUi.MutedBg : AuthUi.Bg;
            // The title takes the accent colour on the highlighted row only.
            _title.Foreground = hot ? AuthUi.Primary : AuthUi.Heading;
        }

        /// <summary>
        /// Raise is the single gate on IsEnabled for the pointer, keys and PerformClick alike. It
        /// does nothing when Click has no subscribers.
        /// </summary>
        void Raise() { if (IsEnabled) Click?.Invoke(); }

        /// <summary>Activates the row without a pointer.</summary>
        public void PerformClick() { Raise(); }
    }
}
