/*
 * Shows modal dialogs and corner toasts as layers pushed onto the overlay host found for the owner
 * visual. Info, Warn, Confirm and Choice3 build button texts and kinds, call Show, and turn the
 * returned button index into their own result. Show builds the dialog with Build, wraps it in a
 * scrim with Veil and completes a task when a button, key, scrim click or back action closes it.
 * FooterPanel lays out the fixed-width buttons in one right-aligned row or stacks them. Toast.Show
 * pushes a styled border that closes on a timer, on click or when the returned action is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Controls
{
    /// <summary>Styled modal dialog. Returns the clicked button's index, or -1 when the scrim is clicked.</summary>
    public static class StyledDialog
    {
        /// <summary>
        /// Also used by FooterPanel as the 10px gap between buttons, both across a row and between
        /// stacked rows.
        /// </summary>
        public const double MacModalRadius = 10;

        /// <summary>
        /// The returned index is dropped, so the task only signals that the dialog closed, by
        /// whatever route.
        /// </summary>
        public static Task Info(Visual owner, string title, string body)
            => Show(owner, title, body, new[] { "OK" }, new[] { DialogButtonKind.Primary }, veilCloses: true);

        public static Task Warn(Visual owner, string title, string body)
            => Show(owner, title, body, new[] { "OK" }, new[] { DialogButtonKind.Primary }, veilCloses: true);

        /// <summary>
        /// Maps the danger flag onto the OK button's kind and defers to the kind-based overload.
        /// </summary>
        public static async Task<bool> Confirm(Visual owner, string title, string body,
            string okText, string? cancelText, bool danger)
            => await Confirm(owner, title, body, okText, cancelText, danger ? DialogButtonKind.Danger : DialogButtonKind.Primary);

        public static async Task<bool> Confirm(Visual owner, string title, string body,
            string okText, string? cancelText, DialogButtonKind okKind)
        {
            var has = !string.IsNullOrEmpty(cancelText);
            // Null or empty cancel text gives one button; then Escape and Enter both yield index 0
            // and true, and only a scrim click or back action yields -1 and false.
            var texts = has ? new[] { okText ?? "OK", cancelText! } : new[] { okText ?? "OK" };
            var kinds = has ? new[] { okKind, DialogButtonKind.Default } : new[] { okKind };
            var i = await Show(owner, title, body, texts, kinds, veilCloses: false);
            // Only index 0 counts as confirmation; the cancel button, scrim and back action all
            // return false.
            return i == 0;
        }

        public static async Task<Choice3Result> Choice3(Visual owner, string title, string body, string primaryText,
            string? secondaryText, string? cancelText, bool danger)
        {
            // Buttons are added in order primary, secondary, cancel, skipping absent ones, so an
            // index does not always mean the same button.
            var texts = new List<string> { primaryText ?? "OK" };
            var kinds = new List<DialogButtonKind> { danger ? DialogButtonKind.Danger : DialogButtonKind.Primary };
            var hasSec = !string.IsNullOrEmpty(secondaryText);
            var hasCancel = !string.IsNullOrEmpty(cancelText);
            if (hasSec) { texts.Add(secondaryText!); kinds.Add(DialogButtonKind.Default); }
            if (hasCancel) { texts.Add(cancelText!); kinds.Add(DialogButtonKind.Default); }
            var i = await Show(owner, title, body, texts.ToArray(), kinds.ToArray(), veilCloses: false);
            if (i == 0) return Choice3Result.Primary;
            // Index 1 is the secondary button only when one exists; otherwise it is the cancel
            // button. With all three buttons, index 2 maps to Cancel, and -1 from the scrim or
            // back does too.
            if (i == 1 && hasSec) return Choice3Result.Secondary;
            return Choice3Result.Cancel;
        }

        /// <summary>The modal proper; buttons get fixed pixel widths.</summary>
        public static Task<int> Show(Visual owner, string title, string body,
            string[] texts, DialogButtonKind[]? kinds, bool veilCloses)
        {
            var host = OverlayHost.Find(owner);
            var tcs = new TaskCompletionSource<int>();
            // With no overlay host nothing is shown and the task completes at once with -1, which
            // Confirm reads as false and Choice3 as Cancel.
            if (host is null) { tcs.SetResult(-1); return tcs.Task; }

            Control? layer = null;
            // Every close route funnels through here. TrySetResult keeps the first result, so a
            // later close cannot overwrite it. Layer is null-checked because this closure exists
            // before Veil assigns it.
            Action<int> done = i =>
            {
                if (layer is not null) host.Pop(layer);
                tcs.TrySetResult(i);
            };
            var parts = Build(title, body, texts, kinds, done);
            // The scrim click reports -1, matching the documented result for closing via the
            // scrim.
            layer = Veil(parts.Dialog, () => done(-1));
            layer.KeyDown += (_, e) =>
            {
                // Escape picks the last button, the cancel slot in Confirm and Choice3, or index 0
                // when there is only one button; Enter always picks the first.
                if (e.Key == Key.Escape) { e.Handled = true; done(texts.Length > 1 ? texts.Length - 1 : 0); }
                else if (e.Key == Key.Enter) { e.Handled = true; done(0); }
            };
            host.Push(layer, () => done(-1));  // OS back dismisses as cancel
            if (parts.Buttons.Length > 0) parts.Buttons[0].Focus(); // focus first button
            return tcs.Task;
        }

        public static double ButtonWidth(string text)
        {
            // Measures the label as laid out at 14px in the theme's medium weight, so the button
            // can be sized before it is shown.
            var ft = new FormattedText(
                text ?? "", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default"), weight: Theme.Tokens.MediumWeight),
                14, Brushes.Black);
            // Adds 60px of padding and clamps to 120 to 240. A label measuring 40.3px gives 41 +
            // 60 = 101, which rises to 120; a 200px label gives 260, which is cut to 240.
            return Math.Max(120, Math.Min(240, Math.Ceiling(ft.Width) + 60));
        }

        public static Button MakeButton(string text, DialogButtonKind kind)
        {
            var b = new Button { Content = text ?? "", Width = ButtonWidth(text) };
            // Maps the kind to a style class; Primary and any other value fall through to the
            // default arm and get "primary".
            b.Classes.Add(kind switch
            {
                DialogButtonKind.Default => "default",
                DialogButtonKind.Danger => "danger",
                DialogButtonKind.Secondary => "secondary",
                _ => "primary"
            });
            return b;
        }

        /// <summary>Modal corner radius: 10 on Mac, none elsewhere.</summary>
        public static double ModalRadius(bool mac) => mac ? MacModalRadius : 0;

        /// <summary>
        /// Holds references to the controls Build creates, so callers can reach the title, body,
        /// scroll viewer and buttons after construction; Build fills every field.
        /// </summary>
        public sealed class DialogParts
        {
            public Border Dialog = null!;
            public TextBlock Title = null!;
            public TextBlock Body = null!;
            public ScrollViewer Scroll = null!;
            public Button[] Buttons = null!;
        }

        public static DialogParts Build(string title, string body, string[] texts,
            DialogButtonKind[]? kinds, Action<int> onClick)
        {
            var border = new SolidColorBrush(Theme.Tokens.Border);
            var parts = new DialogParts();
            parts.Title = new TextBlock
            {
                Text = title ?? "",
                Classes = { "h3" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(30, 15),
            };
            parts.Body = new TextBlock
            {
                Text = body ?? "",
                FontSize = 16,
                Foreground = new SolidColorBrush(Theme.Tokens.Text),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(30),
            };
            parts.Scroll = new ScrollViewer
            {
                Content = parts.Body,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            };
            var buttons = new List<Button>();
            for (var i = 0; i < texts.Length; i++)
            {
                // A null or short kinds array leaves the remaining buttons as Default.
                var kind = kinds is not null && i < kinds.Length ? kinds[i] : DialogButtonKind.Default;
                var b = MakeButton(texts[i], kind);
                // Copies the loop variable so each click handler reports its own index rather than
                // the final value of i.
                var idx = i;
                b.Click += (_, _) => onClick?.Invoke(idx);
                buttons.Add(b);
            }
            parts.Buttons = buttons.ToArray();
            var footer = new FooterPanel(parts.Buttons) { Margin = new Thickness(30, 15) };

            // An underline under the title, an overline above the footer.
            var dock = new DockPanel { LastChildFill = true };
            // The bottom border draws the title's underline, and the top border of sepBottom draws
            // the footer's overline.
            var sepTop = new Border { BorderBrush = border, BorderThickness = new Thickness(0, 0, 0, 1), Child = parts.Title };
            var sepBottom = new Border { BorderBrush = border, BorderThickness = new Thickness(0, 1, 0, 0), Child = footer };
            DockPanel.SetDock(sepTop, Dock.Top);
            DockPanel.SetDock(sepBottom, Dock.Bottom);
            dock.Children.Add(sepTop);
            dock.Children.Add(sepBottom);
            // The scroll viewer is added last, so LastChildFill gives it the height left between
            // title and footer, and a long body scrolls instead of pushing the buttons off screen.
            dock.Children.Add(parts.Scroll);

            // ClipToBounds trims the children to the rounded corners on Mac. MaxWidth with a 16px
            // margin keeps the dialog centred and clear of the window edges.
            parts.Dialog = new Border
            {
                Background = new SolidColorBrush(Theme.Tokens.Bg),
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(ModalRadius(OperatingSystem.IsMacOS())),
                ClipToBounds = true,
                MaxWidth = 600,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16),
                Child = dock,
            };
            return parts;
        }

        /// <summary>The full-window scrim. The dialog itself stops PointerPressed
        /// (a click on dialog background must not fire veil), buttons still receive their click.</summary>
        internal static Control Veil(Control dialog, Action? onVeil)
        {
            // Black at 60% opacity; the dialog is added after it, so it draws on top.
            var scrim = new Border { Background = new SolidColorBrush(Colors.Black, 0.6) };
            var veil = new Panel { Focusable = true }; // focusable so it can take keyboard focus
            veil.Children.Add(scrim);
            veil.Children.Add(dialog);
            // Marks the press handled before invoking onVeil, so it does not reach controls
            // beneath the overlay.
            scrim.PointerPressed += (_, e) => { e.Handled = true; onVeil?.Invoke(); };
            dialog.PointerPressed += (_, e) => e.Handled = true;
            return veil;
        }

        /// <summary>Buttons side by side, right-aligned, with 10px gaps.
        /// When they don't fit the row, they stack one per row instead.</summary>
        private sealed class FooterPanel : Panel
        {
            private readonly Button[] _buttons;
            public FooterPanel(Button[] buttons)
            {
                _buttons = buttons;
                foreach (var b in buttons) Children.Add(b);
            }

            /// <summary>
            /// Sums the fixed button widths plus a 10px gap between neighbours. Buttons of 120 and
            /// 150 total 280, so any width under 280 stacks them.
            /// </summary>
            private bool Stacked(double width)
            {
                var total = 0.0;
                for (var i = 0; i < _buttons.Length; i++)
                    total += _buttons[i].Width + (i > 0 ? MacModalRadius : 0);
                return total > width;
            }

            protected override Size MeasureOverride(Size available)
            {
                foreach (var b in _buttons) b.Measure(new Size(double.PositiveInfinity, 40));
                // Under unbounded width the panel asks for no width and a single 40px row, since
                // fit cannot be judged.
                var width = double.IsInfinity(available.Width) ? 0 : available.Width;
                if (_buttons.Length == 0) return new Size(width, 0);
                if (double.IsInfinity(available.Width)) return new Size(width, 40);
                // Stacked height is n rows of 40 plus n-1 gaps of 10; three buttons need 140.
                return Stacked(available.Width)
                    ? new Size(width, _buttons.Length * 40 + (_buttons.Length - 1) * MacModalRadius)
                    : new Size(width, 40);
            }

            protected override Size ArrangeOverride(Size final)
            {
                if (Stacked(final.Width))
                {
                    // One per row, full width.
                    var y = 0.0;
                    foreach (var b in _buttons)
                    {
                        b.Arrange(new Rect(0, y, final.Width, 40));
                        // Each row advances by 40 plus the 10px gap, matching the height
                        // MeasureOverride reported.
                        y += 40 + MacModalRadius;
                    }
                    return final;
                }
                // Places buttons from the right edge leftward, so the first button (primary) sits
                // rightmost. At width 400 with two 120px buttons, button 0 spans 280 to 400 and
                // button 1 spans 150 to 270.
                var x = final.Width;
                foreach (var b in _buttons)
                {
                    x -= b.Width;
                    b.Arrange(new Rect(x, 0, b.Width, 40));
                    x -= MacModalRadius;
                }
                return final;
            }
        }
    }

    /// <summary>Toast notification. Returns a close action.</summary>
    public static class Toast
    {
        public static readonly TimeSpan DefaultDuration = TimeSpan.FromSeconds(4);
        public const double MaxWidth = 360;
        public const double Margin = 16;

        /// <summary>Background and foreground per tone.</summary>
        public static void Colors(Tone t, out Color bg, out Color fg)
        {
            // Neutral and any value not listed get the muted background with normal text.
            switch (t)
            {
                case Tone.Primary:
                    bg = Theme.Tokens.AlertPrimaryBg; fg = Theme.Tokens.Primary; break;
                case Tone.Success:
                    bg = Theme.Tokens.AlertSuccessBg; fg = Theme.Tokens.Success; break;
                case Tone.Warning:
                    bg = Theme.Tokens.AlertWarningBg; fg = Theme.Tokens.Text; break;
                case Tone.Danger:
                    bg = Theme.Tokens.AlertDangerBg; fg = Theme.Tokens.Danger; break;
                default:
                    bg = Theme.Tokens.MutedBg; fg = Theme.Tokens.Text; break;
            }
        }

        public static Border Build(string text, Tone tone)
        {
            Colors(tone, out var bg, out var fg);
            Control body = new TextBlock
            {
                Text = text ?? "",
                FontSize = 14,
                Foreground = new SolidColorBrush(fg),
                TextWrapping = TextWrapping.Wrap,
            };
            if (tone == Tone.Warning)
            {
                // The negative left margin cancels the 15px left padding so the 3px stripe sits on
                // the toast's edge. The -10 top and bottom margins stretch it into the vertical
                // padding.
                var stripe = new Border
                {
                    Width = 3,
                    Background = new SolidColorBrush(Theme.Tokens.Warning),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(-15, -10, 0, -10),
                };
                // A single-cell grid layers the stripe and the text in the same space.
                var grid = new Grid();
                grid.Children.Add(stripe);
                grid.Children.Add(body);
                body = grid;
            }
            return new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(0),
                Padding = new Thickness(15, 15, 29, 15),
                MaxWidth = MaxWidth,
                BoxShadow = Theme.Tokens.ShadowMedium,
                Child = body,
            };
        }

        /// <summary>Show in the bottom-right corner. Returns a close function so the
        /// caller can dismiss the toast early.</summary>
        public static Action Show(Visual owner, string text, Tone tone = Tone.Neutral, TimeSpan? duration = null)
        {
            var host = OverlayHost.Find(owner);
            // Without a host nothing is shown, and the returned no-op lets callers invoke the
            // close action unconditionally.
            if (host is null) return () => { };
            var alert = Build(text, tone);
            alert.HorizontalAlignment = HorizontalAlignment.Right;
            alert.VerticalAlignment = VerticalAlignment.Bottom;
            alert.Margin = new Thickness(Margin);
            // A null background leaves the layer's empty area transparent to hit tests, so only
            // the toast itself catches the pointer.
            var layer = new Panel { IsHitTestVisible = true, Background = null };
            layer.Children.Add(alert);
            host.Push(layer);
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = duration ?? DefaultDuration };
            // Closing stops the timer first so it does not tick again for a toast that is already
            // gone; the timer tick, a click on the toast and the returned action all share this
            // path.
            void Close() { timer.Stop(); host.Pop(layer); }
            timer.Tick += (_, _) => Close();
            alert.PointerPressed += (_, _) => Close();
            // Started only after both close handlers are wired; the default lifetime is four
            // seconds.
            timer.Start();
            return Close;
        }
    }
}
