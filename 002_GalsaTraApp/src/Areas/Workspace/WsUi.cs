/*
 * Builds the shared Avalonia pieces that the workspace pages put together: one-line and wrapping
 * text, section strips, status rows, count pills, page states, tinted icons, links and buttons. It
 * also holds the spacing constants and a rule that turns a width into a gutter. Every brush comes
 * from B, so each control gets its own new SolidColorBrush made from a theme color. Strips, pills,
 * page states and loading rows carry string tags such as section:, pill: and state: so other code
 * can find them. Area icon bitmaps are cached in one dictionary, guarded by a lock. An icon is
 * tinted by using its bitmap as an opacity mask over a colored background.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace
{
    // Shared chrome for the workspace pages: the section strip, the Status/Pill
    // building blocks, page states, links and buttons.
    internal static class WsUi
    {
        /// <summary>
        /// Width breakpoints in pixels used by Gutter: below BpS counts as narrow, from BpS up to
        /// below BpM as medium, and BpM or more as wide.
        /// </summary>
        internal const double BpS = 640;
        internal const double BpM = 960;
        /// <summary>
        /// Gap between a page header and its content; the empty page state also uses it as the size
        /// of its icon.
        /// </summary>
        internal const double HeaderToContent = 36;
        // One section boundary → the next section's header.
        internal const double SectionGap = 48;
        internal const double HeadingToContent = 16;
        // Between items in a section body.
        internal const double RowGap = 16;
        internal const double TeamTop = 24;
        // Minimum right inset reserved for the scrollbar lane.
        internal const double ScrollBarRoom = 21;

        /// <summary>
        /// Both comparisons are strict, so a width equal to a breakpoint falls into the larger
        /// band: 500 gives 15, 640 gives 30, 800 gives 30, 960 gives 40. An infinite width also
        /// gives 40.
        /// </summary>
        internal static double Gutter(double width) => width < BpS ? 15 : width < BpM ? 30 : 40;

        /// <summary>
        /// Creates a new brush on every call, so no two controls share a brush instance.
        /// </summary>
        internal static IBrush B(Color c) => new SolidColorBrush(c);

        /// <summary>
        /// An active tab always takes the heading color, whether or not it is hovered; an inactive
        /// tab goes from muted to the text color on hover.
        /// </summary>
        internal static Avalonia.Media.Color TabColor(bool active, bool hover)
        {
            if (active) return Tokens.Heading;
            return hover ? Tokens.Text : Tokens.Muted;
        }

        /// <summary>
        /// Offline and AccessRevoked share the danger color, and any state not listed here falls
        /// through to muted.
        /// </summary>
        internal static Avalonia.Media.Color ConnColor(ConnState c)
        {
            switch (c)
            {
                case ConnState.Connected: return Tokens.Primary;
                case ConnState.Offline:
                case ConnState.AccessRevoked: return Tokens.Danger;
                case ConnState.AuthRequired: return Tokens.Warning;
                default: return Tokens.Muted;
            }
        }

        /// <summary>Pill badge background: #ecedf0.</summary>
        internal static readonly Avalonia.Media.Color UnreadPillBg = Avalonia.Media.Color.FromRgb(0xec, 0xed, 0xf0);

        // Text paragraph. maxLines bounds wrapping with ellipsis; 0 leaves it unbounded.
        internal static TextBlock Para(string text, double size, Avalonia.Media.Color color, FontWeight weight = FontWeight.Normal, int maxLines = 0)
        {
            // Null text shows as empty, and wrapping is always on, so maxLines only limits how
            // many lines appear.
            var t = new TextBlock { Text = text ?? "", FontSize = size, Foreground = B(color), FontWeight = weight, TextWrapping = TextWrapping.Wrap };
            // Ellipsis trimming is set only when a limit is given; with maxLines 0 the block grows
            // to fit all of its text.
            if (maxLines > 0) { t.MaxLines = maxLines; t.TextTrimming = TextTrimming.CharacterEllipsis; }
            return t;
        }

        // Sets the margin and hands the control back, so a built control can be added in one line.
        internal static T M<T>(this T c, double left, double top, double right, double bottom) where T : Control
        {
            c.Margin = new Thickness(left, top, right, bottom);
            return c;
        }

        // Single non-wrapping line with ellipsis.
        internal static TextBlock Line(string text, double size, Avalonia.Media.Color color, FontWeight weight = FontWeight.Normal)
            => new TextBlock { Text = text ?? "", FontSize = size, Foreground = B(color), FontWeight = weight, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };

        /// <summary>The section strip (34px caption, 40px heading): optional action at the right, a bottom border separating it from the section below. Tagged <c>section:{title}</c>.</summary>
        internal static Control SectionHeader(string title, bool caption = false, string action = null, Action onAction = null)
        {
            // Fixed strip height
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Height = caption ? 34 : 40 };
            // A caption uses 13px muted normal text and a heading uses 16px bold heading color;
            // Line keeps either one to a single line with an ellipsis.
            var head = Line(title, caption ? 13 : 16, caption ? Tokens.Muted : Tokens.Heading, caption ? FontWeight.Normal : FontWeight.Bold);
            head.VerticalAlignment = VerticalAlignment.Center;
            // The 10px bottom margin keeps the text off the border rule that closes the strip.
            head.Margin = new Thickness(0, 0, 0, 10);
            grid.Children.Add(head);
            // The link appears whenever the label is non-empty; with a null onAction the link
            // still shows, and Perform's null-conditional call makes a click do nothing.
            if (!string.IsNullOrEmpty(action))
            {
                var link = new WsLink(action, onAction, false) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 10) };
                Grid.SetColumn(link, 1);
                grid.Children.Add(link);
            }
            // Only the bottom edge is drawn, so the strip and the content below it are divided by
            // one 1px rule.
            var b = new Border { Child = grid, BorderBrush = B(Tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1), Tag = "section:" + title };
            AutomationName(b, title);
            return b;
        }

        /// <summary>8px status dot + text in one row; <paramref name="dot"/> carries the meaning.</summary>
        internal static Control Status(string text, Avalonia.Media.Color dot, double size = 14, bool mutedText = false)
        {
            // MinHeight 22 keeps status rows at least that tall whatever font size is passed.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center, MinHeight = 22 };
            row.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = B(dot), VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(new TextBlock { Text = text ?? "", FontSize = size, Foreground = B(mutedText ? Tokens.Muted : Tokens.Text), VerticalAlignment = VerticalAlignment.Center });
            AutomationName(row, text);
            return row;
        }

        /// <summary>Count badge: pill #ecedf0, 12px medium, height 18.</summary>
        internal static Border Pill(string text)
        {
            // A corner radius of 9 is half the 18px height, so the ends are fully round and the
            // badge is a circle at its minimum width.
            var b = new Border { Height = 18, MinWidth = 18, CornerRadius = new CornerRadius(9), Background = B(UnreadPillBg), Padding = new Thickness(6, 0), Child = new TextBlock { Text = text ?? "", FontSize = 12, FontWeight = Tokens.MediumWeight, Foreground = B(Tokens.Lead), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
            b.VerticalAlignment = VerticalAlignment.Center;
            // The tag is built from the raw text, so null text gives the tag "pill:".
            b.Tag = "pill:" + text;
            return b;
        }

        /// <summary>Page state: a title plus Empty/Error/Offline text and optional action.</summary>
        /// <remarks>Loading renders through the shared section-loading control.</remarks>
        internal static Control PageState(StateKind kind, string title, string text, string action, Action onAction, string icon = null)
        {
            // Loading ignores the title, action and icon and hands only the text and the
            // state:loading tag to SectionLoading.
            if (kind == StateKind.Loading)
                return GalsaTra.App.Controls.SectionLoading.Create(text, "state:loading");
            return PageStateCore(kind, title, text, action, onAction, icon);
        }

        /// <summary>The shared inline loading state: the project spinner beside a two-line message, left-aligned.</summary>
        internal static Control InlineLoading(string text)
        {
            // Uses the same state:loading tag as the loading page state, so one tag lookup finds
            // either form.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 15, Tag = "state:loading" };
            row.Children.Add(new GalsaTra.App.Controls.DocsSpinner());
            var msg = Para(text, 14, Tokens.Muted, maxLines: 2);
            msg.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(msg);
            return row;
        }

        static Control PageStateCore(StateKind kind, string title, string text, string action, Action onAction, string icon)
        {
            bool empty = kind == StateKind.Empty;
            // Empty states are narrower (560) than error and offline states (770). The tag is the
            // kind name in lowercase, for example StateKind.Error gives state:error.
            var panel = new StackPanel { MaxWidth = empty ? 560.0 : 770.0, HorizontalAlignment = HorizontalAlignment.Left, Tag = "state:" + kind.ToString().ToLowerInvariant() };
            if (empty) panel.Margin = new Thickness(0, 10, 0, 0); // small top offset for the empty state
            // The icon is shown only for Empty; for every other kind the icon argument is ignored.
            if (empty && !string.IsNullOrEmpty(icon))
            {
                var vignette = AreaIcon(icon, Tokens.Muted, HeaderToContent);
                vignette.HorizontalAlignment = HorizontalAlignment.Left;
                vignette.Margin = new Thickness(0, 0, 0, 15);
                panel.Children.Add(vignette);
            }
            if (!string.IsNullOrEmpty(title))
            {
                var t = Para(title, 16, Tokens.Heading, FontWeight.Bold, 2);
                t.Margin = new Thickness(0, 0, 0, 4);
                panel.Children.Add(t);
            }
            // The message is always added, as empty text when null, and is capped at four lines;
            // only Error uses the danger color.
            panel.Children.Add(Para(text, 14, kind == StateKind.Error ? Tokens.Danger : Tokens.Muted, maxLines: 4));
            // The action link needs both a label and a handler, whereas SectionHeader shows its
            // link from the label alone.
            if (!string.IsNullOrEmpty(action) && onAction != null)
                panel.Children.Add(new WsLink(action, onAction) { Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
            return panel;
        }

        // Area icons, loaded once per name (an opacity mask over a brush-colored panel).
        static readonly Dictionary<string, Bitmap> _icons = new Dictionary<string, Bitmap>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the cached bitmap for a name. On the first request it loads name.png from the
        /// app's Workspace assets, and if opening or decoding throws it falls back to Icons.Get.
        /// Whatever that fallback returns is cached as well, so a name is loaded only once.
        /// </summary>
        internal static Bitmap AreaBitmap(string name)
        {
            // Holding the lock across both lookup and insert means concurrent first requests for
            // the same name load it only once.
            lock (_icons)
            {
                if (_icons.TryGetValue(name, out var b)) return b;
                try
                {
                    using (var src = AssetLoader.Open(new Uri("avares://GalsaTra.App/Areas/Workspace/Assets/" + name + ".png")))
                        b = new Bitmap(src);
                }
                catch { b = Icons.Get(name); }
                _icons[name] = b;
                return b;
            }
        }

        /// <summary>
        /// The size sets both width and height, and the color is the tint painted through the
        /// bitmap's mask.
        /// </summary>
        internal static Border AreaIcon(string name, Avalonia.Media.Color color, double size)
            => AreaIconWith(AreaBitmap(name), color, size);

        // A bitmap is tinted by an opacity mask; without one the icon stays transparent.
        static Border AreaIconWith(Bitmap bmp, Avalonia.Media.Color color, double size)
        {
            // Not hit-testable, so pointer input passes through the icon to the control
            // underneath.
            var b = new Border { Width = size, Height = size, Background = B(color), IsHitTestVisible = false };
            if (bmp != null) b.OpacityMask = new ImageBrush(bmp) { Stretch = Stretch.Uniform };
            else b.Background = Brushes.Transparent;
            return b;
        }

        /// <summary>Repaint an area icon built by <see cref="AreaIcon"/>.</summary>
        internal static void Recolor(Border icon, Avalonia.Media.Color c) { if (icon != null && icon.OpacityMask != null) icon.Background = B(c); }

        // Accessibility name.
        internal static void AutomationName(Control c, string name) { try { Avalonia.Automation.AutomationProperties.SetName(c, name ?? ""); } catch { } }
        /// <summary>
        /// A null or empty tip clears the tooltip instead of showing an empty one.
        /// </summary>
        internal static void Tip(Control c, string tip) => ToolTip.SetTip(c, string.IsNullOrEmpty(tip) ? null : (object)tip);

        /// <summary>
        /// The danger flag swaps the primary class for danger instead of adding both, and a null
        /// onClick leaves the button with no click handler.
        /// </summary>
        internal static Button PrimaryButton(string text, Action onClick, bool danger = false)
        {
            var b = new Button { Content = text };
            b.Classes.Add(danger ? "danger" : "primary");
            if (onClick != null) b.Click += (_, _) => onClick();
            AutomationName(b, text);
            return b;
        }

        /// <summary>
        /// Works like PrimaryButton but with the default class and no danger variant.
        /// </summary>
        internal static Button DefaultButton(string text, Action onClick)
        {
            var b = new Button { Content = text };
            b.Classes.Add("default");
            if (onClick != null) b.Click += (_, _) => onClick();
            AutomationName(b, text);
            return b;
        }
    }

}
