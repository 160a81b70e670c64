/*
 * Draws one pending invitation as a fixed-height row. A non-interactive Face control paints the
 * bottom rule, an initials circle and three ellipsized text lines, and a right-aligned stack on
 * top of it holds the Accept and Decline buttons. Pressing either button disables both and then
 * raises Accept or Decline with the row; SetIdle re-enables them. RowHeight is derived from the
 * three line heights and their gaps, and Face reads the same constants to centre the text block
 * vertically.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// One pending invitation: a row with an initials circle and a three-line header,
    /// with Accept / Decline at the right. The face takes no hits, so the buttons
    /// receive the press themselves.
    /// </summary>
    public sealed class InviteRow : Panel
    {
        /// <summary>Block line heights that make up the info header, with 1px and 2px gaps.</summary>
        public const double TitleLineH = 22;   // 16px
        public const double WhoLineH = 18;     // 13px
        public const double PreviewLineH = 19; // 14px

        /// <summary>Natural block height of the three lines: 62.</summary>
        public static double TextH { get { return TitleLineH + 1 + WhoLineH + 2 + PreviewLineH; } }

        /// <summary>The text block plus 16 of padding, at least 60px.</summary>
        public static double RowHeight { get { return System.Math.Max(60, TextH + 16); } }

        /// <summary>
        /// Both are raised after SetBusy, so the buttons are already disabled when a handler runs;
        /// with no subscriber they stay disabled until SetIdle is called.
        /// </summary>
        public event Action<InviteRow> Accept;   // the view runs the call, then restores the buttons
        public event Action<InviteRow> Decline;

        /// <summary>
        /// Never null: a null argument is replaced by a new InviteItem, so Face always has an
        /// object to read.
        /// </summary>
        public InviteItem Item { get; }
        public Button AcceptButton { get; }
        public Button DeclineButton { get; }

        public InviteRow(InviteItem item)
        {
            Item = item ?? new InviteItem();
            // With the current constants this is max(60, 62 + 16) = 78.
            Height = RowHeight;

            // The face is added before the button stack, so the buttons are drawn above it.
            Children.Add(new Face(Item));     // the styled face, non-interactive

            // The buttons, right-aligned, Accept first.
            AcceptButton = new Button
            {
                Content = "Accept",
                Width = 100
            };
            AcceptButton.Classes.Add("primary");
            DeclineButton = new Button
            {
                Content = "Decline",
                Width = 100
            };
            DeclineButton.Classes.Add("default");

            StackPanel buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            buttons.Children.Add(AcceptButton);
            buttons.Children.Add(DeclineButton);
            Children.Add(buttons);

            // Disabling both buttons before raising the event means a repeat click during the
            // handler cannot raise it a second time.
            AcceptButton.Click += delegate (object s, RoutedEventArgs e) { SetBusy(); if (Accept != null) Accept(this); };
            DeclineButton.Click += delegate (object s, RoutedEventArgs e) { SetBusy(); if (Decline != null) Decline(this); };
        }

        // Both buttons go inert while the call is in flight.
        private void SetBusy()
        {
            AcceptButton.IsEnabled = false;
            DeclineButton.IsEnabled = false;
        }

        /// <summary>A failed call puts a kept row back in play for another try.</summary>
        internal void SetIdle()
        {
            // The only place the buttons are enabled again after a press.
            AcceptButton.IsEnabled = true;
            DeclineButton.IsEnabled = true;
        }

        /// <summary>The face: bottom rule, initials circle and the three-line header.</summary>
        private sealed class Face : Control
        {
            private readonly InviteItem _i;

            public Face(InviteItem i)
            {
                _i = i;
                IsHitTestVisible = false;     // hits pass through to the buttons
            }

            // A token at half opacity.
            private static Color Half(Color c)
            {
                // The token's own alpha is dropped, so a partly transparent token also comes out
                // at 128.
                return Color.FromArgb(128, c.R, c.G, c.B);
            }

            public override void Render(DrawingContext ctx)
            {
                Rect bounds = new Rect(Bounds.Size);
                // A 1px rule along the bottom edge of the row.
                ctx.FillRectangle(new SolidColorBrush(Tokens.Border), new Rect(0, bounds.Height - 1, bounds.Width, 1));

                // The circle box comes from the SiteRowCard helpers, so it uses the same geometry
                // as those rows.
                Rect box = Controls.SiteRowCard.BoxInner(Controls.SiteRowCard.BoxRect(bounds));

                // Fill and 1px edge on a half-pixel inset, the initials, then a
                // half-white wash over the whole circle.
                ctx.DrawEllipse(new SolidColorBrush(Tokens.PalePrimary),
                    new Pen(new SolidColorBrush(Tokens.BorderXLight), 1),
                    new Rect(box.X + 0.5, box.Y + 0.5, box.Width - 1, box.Height - 1));            // member fill and edge
                FormattedText initials = ProjectsLook.Text(ProjectsRules.InviteInitials(_i.SiteName),
                    ProjectsLook.Medium, 13, Tokens.Primary);
                ctx.DrawText(initials, new Point(box.X + (box.Width - initials.Width) / 2,
                    box.Y + (box.Height - initials.Height) / 2));
                // The wash is drawn after the initials, so the initials are lightened along with
                // the fill.
                ctx.DrawEllipse(new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)), null,
                    box);                                                                          // half-white wash

                // The header: three lines, vertically centred in the row, leaving
                // room at the right for the buttons.
                double tx = Controls.SiteRowCard.TitleX;
                // For example, a width of 800 with tx at 70 gives 800 - 12 - 70 - 224 = 494;
                // narrow rows are held at 120.
                double maxW = System.Math.Max(120, bounds.Width - 12 - tx - 224);
                // At the 78px row height this gives a top of (78 - 62) / 2 = 8.
                double y = (bounds.Height - InviteRow.TextH) / 2;

                Line(ctx, _i.SiteName, ProjectsLook.Medium, 16, Half(Tokens.Heading), tx, y, maxW, InviteRow.TitleLineH);
                // Each step adds the line height plus its gap, which keeps the total equal to
                // TextH.
                y += InviteRow.TitleLineH + 1;
                Line(ctx, ProjectsText.InvitationFrom(_i.Inviter, _i.ExpiresShort), ProjectsLook.Regular, 13, Half(Tokens.Muted), tx, y, maxW, InviteRow.WhoLineH);
                y += InviteRow.WhoLineH + 2;
                Line(ctx, "Pending invitation - accept to start syncing this project.", ProjectsLook.Regular, 14, Half(Tokens.Muted), tx, y, maxW, InviteRow.PreviewLineH);
            }

            // One text line, vertically centered on its line height and cut with an
            // ellipsis at w.
            private static void Line(DrawingContext ctx, string s, Typeface tf, double size, Color c,
                double x, double y, double w, double h)
            {
                FormattedText ft = ProjectsLook.Text(s, tf, size, c);
                // Held at 1 or more, so a zero or negative width never reaches the text layout.
                ft.MaxTextWidth = System.Math.Max(1, w);
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
                // The text is centred inside its fixed line slot, whatever its measured height.
                ctx.DrawText(ft, new Point(x, y + (h - ft.Height) / 2));
            }
        }
    }
}
