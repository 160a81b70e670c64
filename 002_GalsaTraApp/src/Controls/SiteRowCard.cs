/*
 * Draws a 60-high clickable site row entirely in Render, with no child controls, and turns pointer
 * and key input into Open, ActivityClick and MoreClick events. The static helpers BoxRect,
 * BoxInner, TitleX and RightZone give the layout, and Render and HitAt both use them so drawing
 * and hit-testing agree. Pointer handlers keep _hover and _hot, the hovered action, and redraw
 * whenever either changes; focus changes redraw too, because focus reveals the actions and a
 * border. The left badge shows a warning icon, the favicon or initials from ComputeInitials, in
 * that order of priority.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Controls
{
    public class SiteRowCard : Control
    {
        public static readonly StyledProperty<string> SiteNameProperty =
            AvaloniaProperty.Register<SiteRowCard, string>(nameof(SiteName), "");
        public static readonly StyledProperty<Bitmap?> FaviconProperty =
            AvaloniaProperty.Register<SiteRowCard, Bitmap?>(nameof(Favicon));
        public static readonly StyledProperty<bool> NotConnectedProperty =
            AvaloniaProperty.Register<SiteRowCard, bool>(nameof(NotConnected));

        public string SiteName { get => GetValue(SiteNameProperty)!; set => SetValue(SiteNameProperty, value); }
        public Bitmap? Favicon { get => GetValue(FaviconProperty); set => SetValue(FaviconProperty, value); }
        public bool NotConnected { get => GetValue(NotConnectedProperty); set => SetValue(NotConnectedProperty, value); }

        public event Action<SiteRowCard>? Open;
        public event Action<SiteRowCard>? ActivityClick;
        public event Action<SiteRowCard>? MoreClick;

        public SiteRowCard()
        {
            Height = 60;
            Focusable = true;
            // Without the default adorner, Render draws its own 1px focus border.
            FocusAdorner = null;
            Cursor = new Cursor(StandardCursorType.Hand);
        }

        /// <summary>
        /// The badge is 44 square, 12 from the left and centered vertically, so in a 60-high row it
        /// spans y 8 to 52.
        /// </summary>
        public static Rect BoxRect(Rect card)
        {
            double size = 44;
            return new Rect(card.X + 12, card.Y + (card.Height - size) / 2, size, size);
        }

        /// <summary>
        /// The image or avatar area is 28 square and centered in the badge, which puts it at x 20,
        /// y 16 in a 60-high row.
        /// </summary>
        public static Rect BoxInner(Rect box)
        {
            double size = 28;
            return new Rect(box.X + (box.Width - size) / 2, box.Y + (box.Height - size) / 2, size, size);
        }

        /// <summary>
        /// The title starts after the badge and a 14 gap: 12 + 44 + 14 = 70.
        /// </summary>
        public static double TitleX => 12 + 44 + 14;

        /// <summary>
        /// Lays out right to left from 12 inside the edge: in a 400-wide, 60-high row the chevron
        /// is 16 square at x 368, more is 28 square at 332 and activity at 300, all centered on y
        /// 30.
        /// </summary>
        public static void RightZone(Rect card, out Rect activity, out Rect more, out Rect chevron)
        {
            double s = 28, cy = card.Y + card.Height / 2, x = card.Right - 12;
            chevron = new Rect(x - 4 - 16, cy - 8, 16, 16);
            more = new Rect(chevron.X - 8 - s, cy - s / 2, s, s);
            activity = new Rect(more.X - 4 - s, cy - s / 2, s, s);
        }

        public static string ComputeInitials(string? siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return "??";
            var lower = siteName!.Trim().ToLowerInvariant();
            if (lower.StartsWith("www.", StringComparison.Ordinal)) lower = lower.Substring(4);
            int dot = lower.IndexOf('.');
            if (dot > 0) lower = lower.Substring(0, dot);
            if (lower.Length == 0) return "??";
            return lower.Length == 1 ? lower.ToUpperInvariant() : lower.Substring(0, 2).ToUpperInvariant();
        }

        private static readonly IImmutableBrush LineBrush =
            new ImmutableSolidColorBrush(Tokens.Border);
        private static readonly IImmutableBrush HeadingBrush =
            new ImmutableSolidColorBrush(Tokens.Heading);
        private static readonly IImmutableBrush AvatarFill =
            new ImmutableSolidColorBrush(Tokens.PalePrimary);
        private static readonly IImmutableBrush AvatarInk =
            new ImmutableSolidColorBrush(Tokens.Primary);
        private static readonly IPen AvatarRing = new ImmutablePen(
            new ImmutableSolidColorBrush(Tokens.BorderXLight), 1);
        private static readonly IImmutableBrush WarnFill =
            new ImmutableSolidColorBrush(Tokens.Warning);
        private static readonly IPen FocusPen = new ImmutablePen(
            new ImmutableSolidColorBrush(Tokens.Primary), 1);

        /// <summary>
        /// Built on each access; the family list tries each name in turn before the default font.
        /// </summary>
        private static Typeface Medium => new Typeface(
            new FontFamily("Segoe UI, Helvetica Neue, $Default"), FontStyle.Normal, Tokens.MediumWeight);

        private bool _hover;
        /// <summary>
        /// Which action the pointer is over: activity, more, or null for the rest of the row.
        /// </summary>
        private string _hot;

        static SiteRowCard()
        {
            // A change to any of these properties schedules a redraw; hover and focus redraw
            // through the handlers below instead.
            AffectsRender<SiteRowCard>(SiteNameProperty, FaviconProperty, NotConnectedProperty);
        }

        public override void Render(DrawingContext ctx)
        {
            var card = new Rect(0, 0, Bounds.Width, Bounds.Height);
            ctx.FillRectangle(Brushes.Transparent, card); // whole row is clickable
            // A 1px divider along the bottom edge.
            ctx.FillRectangle(LineBrush, new Rect(0, card.Height - 1, card.Width, 1));
            // The half-pixel inset centers the 1px stroke on pixel rows, so it stays crisp and
            // inside the bounds.
            if (IsFocused)
                ctx.DrawRectangle(null, FocusPen, new Rect(0.5, 0.5, card.Width - 1, card.Height - 1));

            // Left box with the site favicon (or its two-letter icon)
            var box = BoxRect(card);
            var inner = BoxInner(box);
            // NotConnected takes priority over a favicon, and a favicon takes priority over
            // initials.
            if (NotConnected)
            {
                ctx.DrawEllipse(WarnFill, null, inner);
                // A 20 square alert icon centered in the 28 circle.
                DrawTinted(ctx, "alert", new Rect(inner.X + (inner.Width - 20) / 2, inner.Y + (inner.Height - 20) / 2, 20, 20), Tokens.Text);
            }
            else if (Favicon != null)
            {
                ctx.DrawImage(Favicon, new Rect(Favicon.Size), inner);
            }
            else
            {
                // The ring is inset half a pixel so its 1px stroke stays inside the 28 square.
                ctx.DrawEllipse(AvatarFill, AvatarRing,
                    new Rect(inner.X + 0.5, inner.Y + 0.5, inner.Width - 1, inner.Height - 1));
                var initials = new FormattedText(ComputeInitials(SiteName),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Medium, 13, AvatarInk);
                ctx.DrawText(initials, new Point(
                    inner.X + (inner.Width - initials.Width) / 2,
                    inner.Y + (inner.Height - initials.Height) / 2));
            }

            // Single-line title, then the three actions at the right: Activity, more, and the
            // click-through chevron.
            RightZone(card, out var activity, out var more, out var chevron);
            double titleX = TitleX;
            // Title space ends 16 before the activity zone even when the actions are hidden; with
            // activity at 300 that is 214 wide, and it is never less than 1, so trimming still
            // applies.
            var maxW = Math.Max(0, activity.X - 16 - titleX);
            var title = new FormattedText(SiteName ?? "", CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Medium, 16, HeadingBrush)
            { MaxTextWidth = Math.Max(1, maxW), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            ctx.DrawText(title, new Point(titleX, (card.Height - title.Height) / 2));

            // The chevron is always drawn and turns primary on hover; the other two actions appear
            // only on hover or focus.
            DrawChevron(ctx, chevron, _hover ? Tokens.Primary : Tokens.Muted);

            if (_hover || IsFocused)
            {
                DrawTinted(ctx, "timeline", Center(activity, 18),
                    _hot == "activity" ? Tokens.Primary : Tokens.Muted);
                DrawTinted(ctx, "menu", Center(more, 18),
                    _hot == "more" ? Tokens.Primary : Tokens.Muted);
            }
        }

        private static Rect Center(Rect r, double s) => new Rect(
            r.X + (r.Width - s) / 2, r.Y + (r.Height - s) / 2, s, s);

        private static void DrawChevron(DrawingContext ctx, Rect r, Color c)
        {
            // Flooring the center to whole units keeps the stroke aligned; the three points form a
            // right-pointing arrow 4 wide and 10 tall.
            double cx = Math.Floor(r.X + r.Width / 2);
            double cy = Math.Floor(r.Y + r.Height / 2);
            double arm = 5, reach = 2;
            var pen = new Pen(new SolidColorBrush(c), 1.6,
                lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
            var geo = new StreamGeometry();
            using (var sg = geo.Open())
            {
                sg.BeginFigure(new Point(cx - reach, cy - arm), false);
                sg.LineTo(new Point(cx + reach, cy));
                sg.LineTo(new Point(cx - reach, cy + arm));
                sg.EndFigure(false);
            }
            ctx.DrawGeometry(null, pen, geo);
        }

        /// <summary>A fontless icon tinted to one color and drawn centered in the rect.</summary>
        public static void DrawTinted(DrawingContext ctx, string icon, Rect r, Color c)
        {
            // Nothing is drawn when no tinted bitmap comes back.
            var bmp = Icons.TintedBitmap(icon, c);
            if (bmp == null) return;
            // High-quality filtering is used because the bitmap is stretched to r whatever its own
            // size.
            using (ctx.PushRenderOptions(new RenderOptions
            {
                BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality,
            }))
                ctx.DrawImage(bmp, new Rect(bmp.Size), r);
        }

        /// <summary>
        /// The zones are tested regardless of hover state, and the chevron and everything else
        /// count as row.
        /// </summary>
        private string HitAt(Point p)
        {
            RightZone(new Rect(Bounds.Size), out var activity, out var more, out _);
            if (activity.Contains(p)) return "activity";
            if (more.Contains(p)) return "more";
            return "row";
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            _hover = true;
            InvalidateVisual();
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            _hover = false;
            _hot = null;
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            string hit = HitAt(e.GetPosition(this));
            // Maps row to null so that moves within the plain row cause no redraw.
            if (hit == "row") hit = null;
            if (hit != _hot) { _hot = hit; InvalidateVisual(); }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Only releases of a press that began with the left button count, so right and middle
            // clicks do nothing.
            if (e.InitialPressMouseButton != MouseButton.Left) return;
            string hit = HitAt(e.GetPosition(this));
            if (hit == "activity") ActivityClick?.Invoke(this);
            else if (hit == "more") MoreClick?.Invoke(this);
            else Open?.Invoke(this);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter and Space act like a row click and are marked handled so they do not bubble;
            // other keys go to the base handler.
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true;
                Open?.Invoke(this);
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Focus shows the border and the actions, so gaining or losing it redraws.
        /// </summary>
        protected override void OnGotFocus(FocusChangedEventArgs e)
        {
            base.OnGotFocus(e);
            InvalidateVisual();
        }

        protected override void OnLostFocus(FocusChangedEventArgs e)
        {
            base.OnLostFocus(e);
            InvalidateVisual();
        }
    }
}
