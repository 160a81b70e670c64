/*
 * Builds and runs a modal progress card on a window's overlay host. Show finds the host, builds a
 * fixed-size canvas card inside a veil, pushes it and starts the dot timer. Callers then feed
 * UpdateSecondary and UpdateProgress from any thread, since every change is routed to the UI
 * thread, and finish with Close, which stops the timer and pops the layer. DocsSpinner and
 * DocsProgress are the card's two painted parts: the first redraws itself on a timer from elapsed
 * time, the second draws a clamped fraction.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Controls
{
    /// <summary>The working overlay: a veil dims the window and a card on it carries a spinner, a title whose trailing dots cycle twice a second
    /// (in place, never growing), a secondary line and a progress bar under it.</summary>
    public sealed class LoadingOverlay
    {
        private readonly OverlayHost _host;
        private readonly Control _layer;
        private readonly TextBlock _title;
        private readonly TextBlock _secondary;
        private readonly DocsProgress _bar;
        private readonly DispatcherTimer _dots;
        private readonly string _titleBase;
        private int _n;

        /// <summary>The card the veil shows.</summary>
        public Border Card { get; }

        /// <summary>The card's own width - 30 + 30 spin + 15 + 335 text + 30.</summary>
        private LoadingOverlay(OverlayHost host, string title)
        {
            _host = host;
            _titleBase = title ?? "";
            var canvas = new Canvas { Width = 438, Height = 168 };
            // The text column starts 75 in: the 30 padding, the 30 spinner and a 15 gap. On a 440
            // card that leaves textW = 440 - 75 - 30 = 335.
            const double pad = 30, gap = pad + 30 + 15;
            const double textW = 440 - gap - pad;
            var spin = new DocsSpinner();
            Canvas.SetLeft(spin, pad - 1);
            Canvas.SetTop(spin, pad - 1);

            _title = new TextBlock { Text = _titleBase };
            _title.Classes.Add("h5");
            _title.Width = textW;
            // A fixed width and height with ellipsis trimming keep the card's layout still as the
            // dots come and go.
            _title.Height = 26;
            _title.TextTrimming = TextTrimming.CharacterEllipsis;
            Canvas.SetLeft(_title, gap - 1);
            Canvas.SetTop(_title, 29);

            // The secondary line wraps within 44px and is trimmed with an ellipsis past that.
            _secondary = new TextBlock
            {
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Muted),
                Width = textW,
                Height = 44,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.Wrap
            };
            Canvas.SetLeft(_secondary, gap - 1);
            Canvas.SetTop(_secondary, 59);

            // The bar spans the card's padded width, 440 - 60 = 380, and stays hidden until
            // UpdateProgress gets a positive total.
            _bar = new DocsProgress { Width = 440 - 2 * pad, Height = 15, IsVisible = false };
            Canvas.SetLeft(_bar, pad - 1);
            Canvas.SetTop(_bar, 124);

            void Add(Control c) { canvas.Children.Add(c); }
            Add(spin);
            Add(_title);
            Add(_secondary);
            Add(_bar);
            Card = new Border
            {
                Width = 440,
                Height = 170,
                Background = new SolidColorBrush(Tokens.Bg),
                BorderBrush = new SolidColorBrush(Tokens.Border),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = canvas
            };
            // The veil layer is built once here; Show pushes it and Close pops it.
            _layer = StyledDialog.Veil(Card, null);
            _dots = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _dots.Tick += (s, e) =>
                {
                    // _n runs 0, 1, 2, 3 and wraps, so the title shows zero to three dots and then
                    // restarts from the bare title.
                    _n = (_n + 1) % 4;
                    _title.Text = _titleBase + new string('.', _n);
                };
        }

        /// <summary>Shows the overlay over the given window - owner resolves to that window's overlay host; with no host nothing is shown. Title is the card's own bold line; its trailing dots cycle in place.</summary>
        public static LoadingOverlay Show(Visual owner, string title)
        {
            // Without a host the overlay is still returned, but it is never shown and the dots
            // never start; Close then only stops the idle timer.
            OverlayHost host = OverlayHost.Find(owner);
            var o = new LoadingOverlay(host, title);
            if (host != null)
            {
                host.Push(o._layer, o.Close);
                // With motion frozen, the title stays at the bare text.
                if (!Motion.Frozen)
                    o._dots.Start();
            }
            return o;
        }

        /// <summary>The title line as shown, dots included.</summary>
        public string TitleText { get { return _title.Text; } }
        /// <summary>The secondary line as shown.</summary>
        public string SecondaryText { get { return _secondary.Text; } }

        public void UpdateSecondary(string text)
        {
            // A later UpdateProgress with a positive total overwrites this line with its count.
            Ui(() => _secondary.Text = text ?? "");
        }

        public void UpdateProgress(int done, int total)
        {
            Ui(() =>
                {
                    // A total of 0 or less hides the bar and leaves the secondary text alone.
                    if (total <= 0)
                        _bar.IsVisible = false;
                    else
                    {
                        _bar.IsVisible = true;
                        // The fraction is clamped to 0..1: 3 of 12 gives 0.25 and the line reads
                        // "3 / 12", while 15 of 12 gives 1.
                        _bar.Value = Math.Max(0, Math.Min(1, (double)done / total));
                        _secondary.Text = done + " / " + total;
                    }
                });
        }

        public void Close()
        {
            Ui(() =>
                {
                    _dots.Stop();
                    if (_host != null)
                        _host.Pop(_layer);
                });
        }

        private static void Ui(System.Action a)
        {
            // On the UI thread the action runs at once. From any other thread it is posted and
            // runs later, so reading TitleText or SecondaryText right after an update from a
            // worker thread may not see the change yet.
            if (Dispatcher.UIThread.CheckAccess())
                a();
            else
                Dispatcher.UIThread.Post(a);
        }
    }

    /// <summary>The wait spinner: a 270-degree arc in the primary colour with round ends, rotating one turn every 1.4s. The redraw timer runs while the control is attached.</summary>
    public sealed class DocsSpinner : Control
    {
        private readonly DispatcherTimer _t;
        /// <summary>
        /// The angle comes from time elapsed since construction, not from a tick count, so late or
        /// skipped ticks do not slow the turn.
        /// </summary>
        private readonly DateTime _t0 = DateTime.UtcNow;

        public DocsSpinner()
        {
            Width = 30;
            Height = 30;
            _t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _t.Tick += (s, e) => InvalidateVisual();
            // The timer runs only while the spinner is attached, so a spinner off screen does no
            // redraws; with motion frozen it never starts.
            AttachedToVisualTree += (s, e) =>
                {
                    if (!Motion.Frozen)
                        _t.Start();
                };
            DetachedFromVisualTree += (s, e) => _t.Stop();
        }

        private static readonly IPen ArcPen = new ImmutablePen(new ImmutableSolidColorBrush(Tokens.Primary), 2, null, PenLineCap.Round, PenLineJoin.Miter, 10);

        public override void Render(DrawingContext ctx)
        {
            // One turn per 1400ms, so 350ms in gives 90 degrees; with motion frozen the arc is
            // drawn still at 0 degrees.
            double pen = 2, deg = Motion.Frozen ? 0 : (DateTime.UtcNow - _t0).TotalMilliseconds % 1400 / 1400 * 360;
            // The rect is inset by the 2px pen so the stroke stays within the bounds: a 30 square
            // gives a 25 by 25 rect from (2, 2).
            var r = new Rect(pen, pen, Bounds.Width - 2 * pen - 1, Bounds.Height - 2 * pen - 1);
            Point P(double d)
            {
                double a = d * Math.PI / 180;
                // Angles run clockwise from the right-hand side because the Y axis points down.
                return new Point(r.Center.X + r.Width / 2 * Math.Cos(a), r.Center.Y + r.Height / 2 * Math.Sin(a));
            }

            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure(P(deg), false);
                // isLargeArc is true because the 270-degree sweep is more than half a circle; the
                // 90-degree gap rotates with deg.
                c.ArcTo(P(deg + 270), new Size(r.Width / 2, r.Height / 2), 0, true, SweepDirection.Clockwise, true);
                c.EndFigure(false);
            }

            ctx.DrawGeometry(null, ArcPen, g);
        }
    }

    /// <summary>The progress track: a rounded muted track under a rounded primary fill of the given value, both the control's full height; a fill narrower than
    /// it is tall is not drawn.</summary>
    public sealed class DocsProgress : Control
    {
        private double _v;

        public double Value
        {
            get { return _v; }
            set
            {
                // The value is clamped to 0..1 when set, and every set repaints.
                _v = Math.Max(0, Math.Min(1, value));
                InvalidateVisual();
            }
        }

        private static readonly IImmutableBrush Track = new ImmutableSolidColorBrush(Tokens.MutedBg);
        private static readonly IImmutableBrush Fill = new ImmutableSolidColorBrush(Tokens.Primary);

        public override void Render(DrawingContext ctx)
        {
            // The radius is half the height, so both track and fill have fully round ends.
            double h = Bounds.Height, rdius = h / 2;
            ctx.DrawRectangle(Track, null, new Rect(0, 0, Bounds.Width, h), rdius, rdius);
            double w = Math.Round(Bounds.Width * _v);
            // A fill shorter than its height cannot fit two round ends, so it is skipped: on the
            // 380 by 15 overlay bar, 0.03 gives 11 and draws nothing, while 0.04 gives 15 and
            // draws.
            if (w >= h)
                ctx.DrawRectangle(Fill, null, new Rect(0, 0, w, h), rdius, rdius);
        }
    }
}
