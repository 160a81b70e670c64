/*
 * Builds one timeline row from an activity item as a Canvas of fixed-position parts: background,
 * divider, selection bar, code chip, title, unread dot, who/when line, linked preview, copy icon
 * and focus outline. Positions come from the constants and the row width. Unread, selected and
 * last are fixed at construction; only hover and focus change afterwards, and Paint updates the
 * background and copy icon visibility for them. Keys raise Activate or MoveFocus with a step code.
 * Focus events record how focus arrived so the containing panel can read it once through
 * TakeFocusRequest.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// One fixed-height row as an absolute-positioned Canvas with selected-row and
    /// focus treatments. The text column width is derived from the row's own width.
    /// </summary>
    internal sealed class ActivityRowView : Canvas
    {
        public readonly ActivityFeed.Item Item;
        public readonly bool Unread, Selected, Last;
        public readonly TextBlock TitleLabel, WhoLabel, PreviewLabel;
        public readonly Control? UnreadDot;
        public readonly ActCodeChip Box;
        public readonly ActCopyIcon CopyIcon;
        public readonly CodeLinks PreviewLinks;

        public event Action? Activate;
        public event Action<int>? MoveFocus;

        /// <summary>
        /// The column runs from TextX to 12 before the right edge, at least 120 wide but never past
        /// the edge and never below WhoH. 600 gives 492, 200 gives 104, and 100 gives 20.
        /// </summary>
        public static double TextColW(double w)
            => Math.Max(WhoH, Math.Min(Math.Max(120, w - TextX - 12), w - TextX));
        public const double PadV = 14, BoxX = 12, BoxY = 15, TextX = 96, RightPad = 12,
            TitleH = 27, WhoH = 20, PreviewH = 21, WhoY = 42, PreviewY = 64, DotSize = 8,
            DotGap = 10, ContentH = 102;

        public ActivityRowView(ActivityFeed.Item it, double width, bool unread, bool selected, bool last,
            DateTime nowUtc, TimeZoneInfo zone, Func<ActivityFeed.Item, string> copyText,
            Func<string, CodeTarget>? codeLookup = null, Action<CodeTarget>? openCode = null)
        {
            Item = it; Unread = unread; Selected = selected; Last = last;
            // Non-last rows are one unit taller for the divider, which matches the panel's
            // 103-unit step.
            Width = width; Height = ContentH + (!last ? 1 : 0);
            Focusable = true;
            Cursor = new Cursor(StandardCursorType.Hand);
            Tag = it.Id;
            // A transparent background, unlike none, makes the whole canvas receive pointer
            // events.
            Background = Brushes.Transparent;

            double tcW = TextColW(width);
            // The who/when and preview lines leave 28 units for the copy icon plus an 8-unit gap;
            // 492 gives 456.
            double who = Math.Max(WhoH, tcW - 28 - 8);

            // Decorations are not hit-testable, so pointer events land on the row itself.
            var bg = new Border { Width = width, Height = ContentH, Background = ActUi.B(unread ? Tokens.PalePrimary : Tokens.Bg), IsHitTestVisible = false };
            _bg = bg; Children.Add(_bg);
            if (!last)
            {
                var div = new Border { Width = width, Height = 1, Background = ActUi.B(Tokens.Border), IsHitTestVisible = false };
                Canvas.SetTop(div, ContentH);
                Children.Add(div);
            }
            if (selected)
            {
                var seg = new Border { Width = 3, Height = ContentH, Background = ActUi.B(Tokens.Primary), IsHitTestVisible = false };
                Children.Add(seg);
            }

            var code = ActivityFeed.RowCodeOf(it);
            // The chip shows the item's code when it has one, and otherwise a glyph.
            Box = new ActCodeChip(code, code.Length > 0 ? "" : ActivityText.GlyphOf(it));
            Canvas.SetLeft(Box, BoxX); Canvas.SetTop(Box, BoxY); Children.Add(Box);

            // When unread, the title gives up 18 units for the dot and its gap.
            double dotW = unread ? DotSize + DotGap : 0;
            TitleLabel = new TextBlock
            {
                Text = ActivityFeed.DisplayTitle(it), FontSize = 16, FontFamily = ActUi.UiFont,
                FontWeight = unread ? FontWeight.Bold : ActUi.Medium, Foreground = ActUi.B(Tokens.Heading),
                TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Width = Math.Max(WhoH, tcW - dotW), Height = TitleH, IsHitTestVisible = false,
            };
            AutomationProperties.SetName(TitleLabel, "Title");
            Canvas.SetLeft(TitleLabel, TextX); Canvas.SetTop(TitleLabel, PadV);
            Children.Add(TitleLabel);
            if (unread)
            {
                double ltH = ActUi.LineHeight(16, FontWeight.Bold);
                var dot = new Ellipse { Width = DotSize, Height = DotSize, Fill = ActUi.B(Tokens.Primary), IsHitTestVisible = false };
                AutomationProperties.SetName(dot, "Unread");
                Canvas.SetLeft(dot, Math.Max(0, TextX + tcW - DotSize));   // the text column's last pixel
                // Centres the dot on the bold title line, then moves it down one unit.
                Canvas.SetTop(dot, PadV + Math.Floor((ltH - DotSize) / 2) + 1);
                Children.Add(dot);
                UnreadDot = dot;
            }

            WhoLabel = new TextBlock
            {
                Text = ActivityText.WhoText(it, nowUtc, zone), FontSize = 13, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(Tokens.Muted), TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Width = who, Height = WhoH, IsHitTestVisible = false,
            };
            AutomationProperties.SetName(WhoLabel, "Who and when");
            Canvas.SetLeft(WhoLabel, TextX); Canvas.SetTop(WhoLabel, WhoY);
            Children.Add(WhoLabel);

            PreviewLabel = new TextBlock
            {
                Text = ActivityText.PreviewText(it), FontSize = 14, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(unread ? Tokens.Text : Tokens.Muted),
                TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Width = who, Height = PreviewH, IsHitTestVisible = false,
            };
            AutomationProperties.SetName(PreviewLabel, "Preview");
            PreviewLinks = new CodeLinks(PreviewLabel, PreviewLabel.Text, openCode);
            PreviewLinks.Apply(codeLookup);
            // The preview takes pointer input only when it has links, so other clicks reach the
            // row.
            if (PreviewLinks.Links.Count > 0) PreviewLabel.IsHitTestVisible = true;
            Canvas.SetLeft(PreviewLabel, TextX); Canvas.SetTop(PreviewLabel, PreviewY);
            Children.Add(PreviewLabel);

            // Copy control at right beside the 13px who/when label (8px gap); title has no icon gap.
            CopyIcon = new ActCopyIcon(() => copyText != null ? copyText(it) : "", unread ? Tokens.PalePrimary : Tokens.Bg, "Copy this activity") { IsVisible = false };
            Canvas.SetLeft(CopyIcon, Math.Max(0, TextX + tcW - 28));
            // Floor(7.5) is 7, so the icon's top is 49.
            Canvas.SetTop(CopyIcon, Math.Max(0, WhoY + Math.Floor(7.5)));
            Children.Add(CopyIcon);

            var focus = new Border
            {
                Width = width, Height = ContentH,
                BorderBrush = ActUi.B(Tokens.Primary), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
                IsVisible = false, IsHitTestVisible = false,
            };
            // Added last so the outline draws over every other part.
            _focus = focus; Children.Add(_focus);

            PointerEntered += (_, _) => { _hov = true; Paint(); };
            PointerExited += (_, _) => { _hov = false; Paint(); };
            PointerReleased += (_, e) =>
            {
                // Only left-button releases not already handled by a child, such as a link or the
                // copy icon, activate the row.
                if (!e.Handled && e.InitialPressMouseButton == MouseButton.Left) Activate?.Invoke();
            };
            // The outline shows only for Tab or arrow navigation. The method is stored and marked
            // fresh, and the mark is cleared on the next dispatcher turn so it can answer only a
            // bring-into-view raised during this focus change.
            GotFocus += (_, e) => { _focus.IsVisible = e.NavigationMethod == NavigationMethod.Tab || e.NavigationMethod == NavigationMethod.Directional; Paint(); _focusVia = e.NavigationMethod; _focusFresh = true; Avalonia.Threading.Dispatcher.UIThread.Post(() => _focusFresh = false); };
            LostFocus += (_, _) => { _focus.IsVisible = false; Paint(); };
            KeyDown += (_, e) =>
            {
                // Control or Meta counts as the modifier, so both conventions copy.
                bool mod = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
                if (mod && e.Key == Key.C)
                {
                    e.Handled = true;
                    CopyIcon.Fire();
                    return;
                }
                if (mod) return;                        // branch on key and modifier, never the modifier alone
                switch (e.Key)
                {
                    case Key.Enter:
                    // Down/Right send 1 and Up/Left send -1; End sends 2 and Home -2. The
                    // subscriber decides what they mean.
                    case Key.Space: e.Handled = true; Activate?.Invoke(); break;
                    case Key.Right:
                    case Key.Down: e.Handled = true; MoveFocus?.Invoke(1); break;
                    case Key.Left:
                    case Key.Up: e.Handled = true; MoveFocus?.Invoke(-1); break;
                    case Key.Home: e.Handled = true; MoveFocus?.Invoke(-2); break;
                    case Key.End: e.Handled = true; MoveFocus?.Invoke(2); break;
                }
            };

            // This accessible name can be replaced later through SetLinkedName.
            AutomationProperties.SetName(this, ActivityText.RowDescription(it, ActivityFeed.Local(nowUtc, zone), zone, selected, false));
        }

        /// <summary>How the row last took focus, read by its container; consumed once.</summary>
        internal bool TakeFocusRequest(out NavigationMethod how)
        {
            // Reading clears the flag, so a second call returns false until focus arrives again.
            how = _focusVia; bool f = _focusFresh; _focusFresh = false; return f;
        }

        public bool Hovered => _hov;
        public bool FocusCue => _focus.IsVisible;
        public void SetLinkedName(string name) => AutomationProperties.SetName(this, name);
        private void Paint()
        {
            // Hover shading applies only to rows that are not selected; otherwise the unread or
            // plain shade is restored.
            _bg.Background = ActUi.B(_hov && !Selected ? Tokens.MutedBg : Unread ? Tokens.PalePrimary : Tokens.Bg);
            // The copy icon shows on hover, or on keyboard focus for rows that are not selected.
            CopyIcon.IsVisible = _hov || (IsFocused && !Selected);
        }
        /// <summary>
        /// Raises Activate, just as a click or Enter would.
        /// </summary>
        public void Fire() => Activate?.Invoke();

        private bool _hov;
        private NavigationMethod _focusVia;
        private bool _focusFresh;
        private readonly Border _bg, _focus;
    }
}
