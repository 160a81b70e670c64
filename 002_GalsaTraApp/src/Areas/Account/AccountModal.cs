/*
 * Builds a framed modal sheet that a page opens over itself: the constructor makes the title and
 * body, subclasses add footer buttons through FooterButton, and ShowOver assembles the frame and
 * pushes it onto the nearest OverlayHost. The returned Closed task completes when Close runs, or
 * at once when no host is found, so a caller can await the sheet's outcome. While the sheet is
 * shown, the host's size changes keep its width inside the window. Busy blocks Esc and veil
 * dismissal but not a direct Close call. The static helpers build the text, field and divider
 * widgets the subclasses place in Body.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;

namespace GalsaTra.App.Areas.Account
{
    // A framed sheet: the title on top, the body in a scroller and the
    // footer buttons at the bottom right.
    //
    // A CHILD SHEET OF ACCOUNT, NOT ANOTHER SCREEN: it opens over the
    // Account page through the host's OverlayHost, so the page behind stays
    // the Account page and the sheet does not cover the whole window. When
    // the sheet closes the page is the same page it always was.
    //
    // Esc and the veil's dismiss close it unless an action is running.
    // Closing calls the virtual OnClosed hook so subclasses unsubscribe
    // their model events exactly once.
    public abstract class AccountModal
    {
        private readonly TextBlock _title;
        private GalsaTra.App.Controls.OverlayHost _host;
        private Control _layer;          // the control pushed to the host
        protected readonly StackPanel Body;
        private readonly List<Button> _footer = new List<Button>();
        /// <summary>
        /// Completed by Close, or by ShowOver when no host exists. TrySetResult is used so that a
        /// second completion is ignored instead of throwing.
        /// </summary>
        private readonly TaskCompletionSource<bool> _closed = new TaskCompletionSource<bool>();

        public Border Dialog { get; private set; }
        public bool Busy { get; protected set; }     // true while an action runs: no close

        /// <summary>
        /// _layer is set only while the sheet is on the host and is cleared by Close, so this
        /// follows the real open state.
        /// </summary>
        public bool IsOpen { get { return _layer != null; } }

        public string TitleText { get { return _title.Text; } }
        public IReadOnlyList<Button> FooterButtons { get { return _footer; } }

        // The task ends when the sheet closes; pages awaiting what it decided.
        public Task Closed { get { return _closed.Task; } }

        protected AccountModal(string title)
        {
            _title = new TextBlock { Text = title ?? "" };
            _title.Classes.Add("h3");
            _title.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            _title.Margin = new Thickness(30, 15, 30, 15);
            Body = new StackPanel { Margin = new Thickness(30) };
        }

        /// <summary>
        /// Buttons show in reverse order of these calls: the first button added ends up rightmost
        /// in the bar.
        /// </summary>
        protected Button FooterButton(string text, DialogButtonKind kind)
        {
            Button b = StyledDialog.MakeButton(text, kind);
            _footer.Add(b);
            return b;
        }

        // Changing the text of a footer button recomputes the width like
        // every other styled dialog rather than leaving the construction width.
        protected static void SetButtonText(Button b, string text)
        {
            b.Content = text;
            b.Width = StyledDialog.ButtonWidth(text);
        }

        // Opens the sheet over the given visual (normally the Account page).
        // Without an OverlayHost above it the sheet counts as closed at once.
        public Task ShowOver(Visual owner)
        {
            // When no host is found, neither OnShown nor OnClosed runs; only the Closed task
            // completes.
            _host = OverlayHost.Find(owner);
            if (_host == null)
            {
                _closed.TrySetResult(true);
                return _closed.Task;
            }

            var border = new SolidColorBrush(Theme.Tokens.Border);
            var bar = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 10,
                Margin = new Thickness(30, 15),
            };
            // The bar is right-aligned and fills left to right, so adding in reverse puts the
            // first-declared button at the far right.
            for (int i = _footer.Count - 1; i >= 0; i--)
            {
                bar.Children.Add(_footer[i]);
            }
            var top = new Border { BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1), Child = _title };
            var bottom = new Border { BorderBrush = border, BorderThickness = new Thickness(0, 1, 0, 0), Child = bar };
            var scroller = new ScrollViewer { Content = Body, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
            var column = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            // Top and bottom are added before the scroller so LastChildFill gives the scroller
            // only the height left between them, and a long body scrolls instead of pushing the
            // footer off the sheet.
            column.Children.Add(top);
            column.Children.Add(bottom);
            column.Children.Add(scroller);

            Dialog = new Border
            {
                Background = new SolidColorBrush(Theme.Tokens.Bg),
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                MaxWidth = 600,
                Width = 600,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16),
                Child = column,
            };

            // Never wider than the window when the window is narrow.
            _host.SizeChanged += OnHostSize;
            // Applies the width once at open time instead of waiting for the first resize.
            OnHostSize(null, null);

            _layer = StyledDialog.Veil(Dialog, () => { if (!Busy) Close(); });
            // Esc is marked handled even while Busy, so it doesn't reach the page behind; the
            // sheet simply stays open.
            _layer.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; if (!Busy) Close(); }
            };
            _host.Push(_layer);
            OnShown();
            return _closed.Task;
        }

        private void OnHostSize(object s, Avalonia.Controls.SizeChangedEventArgs e)
        {
            if (Dialog == null || _host == null) return;
            double w = _host.Bounds.Width;
            // Keeps a 16-pixel margin on each side, capped at 600 and never below 200. A 400-wide
            // host gives min(600, 368) = 368. A 150-wide host gives 118, which is raised to 200. A
            // width of 0 means not yet laid out and keeps 600.
            Dialog.Width = w > 0 ? Math.Max(200, Math.Min(600, w - 32)) : 600;
        }

        protected virtual void OnShown()
        {
        }

        // Removes the sheet. OnClosed lets subclasses release their
        // resources (model events).
        public void Close()
        {
            // The host is popped and the resize handler detached only when the sheet was actually
            // pushed; OnClosed and the completion still run either way.
            if (_layer != null && _host != null)
            {
                _host.Pop(_layer);
                _host.SizeChanged -= OnHostSize;
            }
            _layer = null;
            OnClosed();
            _closed.TrySetResult(true);
        }

        protected virtual void OnClosed()
        {
        }

        // ---- shared widgets --------------------------------------------------

        protected static TextBlock Text(string t, double size, Color c, FontWeight w = FontWeight.Normal)
        {
            return new TextBlock
            {
                Text = t ?? "", FontSize = size, Foreground = new SolidColorBrush(c),
                FontWeight = w, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            };
        }

        protected static TextBox Field(int maxLength)
        {
            var t = new TextBox { MaxLength = maxLength };
            // Adds the "sn" style class, so these fields look like the other styled inputs.
            t.Classes.Add("sn");
            return t;
        }

        protected static Border Divider()
        {
            var d = new Border { Height = 1 };
            d.Background = new SolidColorBrush(Theme.Tokens.Border);
            return d;
        }
    }
}
