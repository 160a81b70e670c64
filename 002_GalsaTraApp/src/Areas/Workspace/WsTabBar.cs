/*
 * Lays out a project's pages as one row of tabs and moves the ones that do not fit into a menu
 * opened from a trailing More control. TabStrip owns one WsTabItem per label, plus the More item
 * and a full-width hairline. SetTabs stores labels, badges and tips and invalidates measure.
 * MeasureOverride measures every tab at its natural width and uses FitTabs to decide how many stay
 * in the row, and ArrangeOverride places exactly those. Activating a tab or a menu item passes its
 * label to the callback given to the constructor, and the strip learns of the new page only
 * through the next SetTabs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Tk = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Workspace
{
    // One tab: the label in the ordinary type. The active one is marked by a two-pixel accent bar sitting on the
    // hairline, in the same place whichever tab it belongs to.
    internal sealed class WsTabItem : Border
    {
        /// <summary>
        /// _pill is replaced on every Badge assignment, so it is not readonly, and it stays null
        /// while the tab carries no badge.
        /// </summary>
        private readonly TextBlock _t; private readonly StackPanel _row; private Border _pill;
        /// <summary>
        /// _down exists only for a dropdown tab and stays null otherwise, which Apply checks before
        /// recolouring.
        /// </summary>
        private readonly Border _down, _line, _mark;
        private bool _sel, _hot;

        // The label the owner and the tests identify the tab by.
        internal string Label { get; }
        // The "More" control wears a chevron, the fixed indicator that a menu of the rest opens from it.
        internal bool Dropdown { get; }

        public WsTabItem(string label, bool dropdown)
        {
            Label = label; Dropdown = dropdown;
            // The two-pixel bottom margin lifts the label by the height of the accent bar drawn at
            // the foot of the tab.
            _row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 10, 2), VerticalAlignment = VerticalAlignment.Center };
            _t = new TextBlock { Text = label, FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            _row.Children.Add(_t);
            if (dropdown)
            {
                _down = WsUi.AreaIcon("down", Tk.Muted, 14);
                _down.Margin = new Thickness(4, 1, 0, 0); _down.VerticalAlignment = VerticalAlignment.Center;
                _row.Children.Add(_down);
            }
            // Both bars skip hit testing, so pointer input over them still reaches the tab.
            _line = new Border { Height = 1, Background = WsUi.B(Tk.Border), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
            _mark = new Border { Height = 2, Background = WsUi.B(Tk.Primary), VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false, IsVisible = false };
            // The selection accent is drawn over the strip's hairline.
            Child = new Panel { Children = { _row, _line, _mark } };
            Background = Brushes.Transparent; Focusable = true; Cursor = new global::Avalonia.Input.Cursor(StandardCursorType.Hand);
            // The tag is derived from the label, so a tab labelled Board carries "tab:Board".
            Height = 31; Tag = "tab:" + label;
            WsUi.AutomationName(this, label);
            // Apply runs before any handler is attached, so the first paint already uses the
            // unselected, not-hovered colour.
            Apply();
            // Hover and keyboard focus share the single _hot flag, so the pointer leaving clears
            // the highlight even while the tab still has focus.
            PointerEntered += (_, _) => { _hot = true; Apply(); };
            PointerExited += (_, _) => { _hot = false; Apply(); };
            GotFocus += (_, _) => { _hot = true; Apply(); };
            LostFocus += (_, _) => { _hot = false; Apply(); };
            // Only a release of the left button activates the tab, so right and middle clicks do
            // nothing.
            PointerReleased += (_, e) => { if (e.InitialPressMouseButton == MouseButton.Left) Activated?.Invoke(); };
            // Down activates only the More control, and marking the key handled keeps it from
            // bubbling further.
            KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space || (e.Key == Key.Down && Dropdown)) { e.Handled = true; Activated?.Invoke(); } };
        }

        internal event Action Activated;

        internal bool Selected
        {
            get => _sel;
            // The accent bar follows the flag directly and Apply recolours the label, so setting
            // the same value on every measure is harmless.
            set { _sel = value; _mark.IsVisible = value; Apply(); }
        }

        // Whether the tab has a place in the strip. One that has not is hidden and takes no input.
        private bool _in = true;
        internal bool InStrip
        {
            get => _in;
            // The tab is hidden through opacity rather than IsVisible, so it is still measured at
            // its real width for the next fit, while hit testing and focus are turned off so it
            // can be neither clicked nor tabbed to.
            set { _in = value; Opacity = value ? 1 : 0; IsHitTestVisible = value; Focusable = value; }
        }

        // The number beside the name, as a pill.
        internal string Badge
        {
            // The text is read back from the pill's child, which relies on WsUi.Pill giving a
            // Decorator whose child is a TextBlock.
            get => _pill == null ? "" : ((TextBlock)_pill.Child).Text;
            set
            {
                var v = value ?? "";
                // The old pill is always removed first, so repeated assignments never stack pills,
                // and a null or empty value leaves the tab with none.
                if (_pill != null) { _row.Children.Remove(_pill); _pill = null; }
                // Index 1 places the pill right after the label and before any chevron: label,
                // then "3", then chevron.
                if (v.Length > 0) { _pill = WsUi.Pill(v); _pill.Margin = new Thickness(6, 1, 0, 0); _row.Children.Insert(1, _pill); }
            }
        }

        private void Apply()
        {
            // One colour comes from the selected and hot flags, and the chevron takes the same
            // colour as the text.
            var c = WsUi.TabColor(_sel, _hot);
            _t.Foreground = WsUi.B(c);
            if (_down != null) WsUi.Recolor(_down, c);
        }
    }

    // The strip: every page on one line, and when the window is narrower than that line, the ones that do not fit
    // behind the More control instead of behind a horizontal scrollbar. The split is decided in MEASURE, from the
    // widths the tabs say they want, so the More control is already where it will finish when the line is drawn.
    internal sealed class TabStrip : Panel
    {
        internal const double Gap = 20;                                            // the design's row gap, between tabs
        private readonly List<WsTabItem> _tabs = new List<WsTabItem>();
        /// <summary>
        /// Tips and badges are keyed by label and replaced as a whole by SetTabs, and MoreMenuItems
        /// reads them for the pages that sit in the menu.
        /// </summary>
        private readonly Dictionary<string, string> _tips = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _badges = new Dictionary<string, string>();
        private readonly Action<string> _open;
        private readonly WsTabItem _more;
        private readonly Border _line;
        /// <summary>
        /// The label of the open page, which may match no tab, in which case More stands in for it.
        /// </summary>
        private string _sel = "";
        private int _shown;                                                         // how many of the tabs the last measure fitted

        public TabStrip(Action<string> open)
        {
            _open = open;
            // More starts outside the strip, and every measure decides again whether it shows.
            _more = new WsTabItem("More", dropdown: true) { InStrip = false };
            _more.Activated += OpenMore;
            _line = new Border { Height = 1, Background = WsUi.B(Tk.Border), IsHitTestVisible = false };
            // The hairline goes in first and More last, and SetTabs inserts tabs just before More,
            // so More is always the final child.
            Children.Add(_line);
            Children.Add(_more);
            Height = 31;
        }

        // How many of the tabs the last measure put in the strip.
        internal int Shown => _shown;

        internal bool MoreVisible => _more.InStrip;

        // The one held by the page being shown, painted the same way a tab inside the line is painted, so choosing a
        // page never leaves two of them in two different colours.
        internal bool MoreSelected => _more.Selected;

        /// <summary>
        /// A fresh list on every read, so callers hold a snapshot rather than the live tabs.
        /// </summary>
        internal IReadOnlyList<string> Labels => _tabs.Select(t => t.Label).ToList();

        // The labels, in order, of the tabs that did not fit.
        internal List<string> Overflow
        {
            // Everything from index _shown onward, so the result is only current after a measure;
            // with five tabs and _shown 3 it gives the fourth and fifth labels.
            get { var o = new List<string>(); for (int i = _shown; i < _tabs.Count; i++) o.Add(_tabs[i].Label); return o; }
        }

        internal string BadgeOf(string label)
        {
            // A label that matches no tab gives "" rather than null.
            var t = _tabs.FirstOrDefault(x => x.Label == label);
            return t == null ? "" : t.Badge;
        }
        internal string TipOf(string label) => _tips.TryGetValue(label, out var t) ? t : "";

        internal WsTabItem MoreItem => _more;

        internal void SetTabs(List<string> labels, string selected, Dictionary<string, string> badges, Dictionary<string, string> tips)
        {
            _sel = selected ?? "";
            // Both dictionaries are copied rather than kept, so later changes by the caller do not
            // reach the strip, and both must be non-null.
            _tips.Clear(); foreach (var kv in tips) _tips[kv.Key] = kv.Value;
            _badges.Clear(); foreach (var kv in badges) _badges[kv.Key] = kv.Value;
            // Tab controls are rebuilt only when the labels change in content or order, so the
            // same labels keep their existing tabs along with their hover and focus state.
            if (!_tabs.Select(t => t.Label).SequenceEqual(labels))
            {
                foreach (var t in _tabs) Children.Remove(t);
                _tabs.Clear();
                foreach (var l in labels)
                {
                    var tab = new WsTabItem(l, false);
                    // name is captured per tab, so each tab opens its own label.
                    string name = l; tab.Activated += () => _open?.Invoke(name);
                    // Inserting at Count - 1 keeps every new tab ahead of More.
                    _tabs.Add(tab); Children.Insert(Children.Count - 1, tab);
                }
            }
            // Badges and tips are refreshed on every call, including when the tabs were reused.
            foreach (var t in _tabs)
            {
                t.Badge = _badges.TryGetValue(t.Label, out var b) ? b : "";
                WsUi.Tip(t, _tips.TryGetValue(t.Label, out var tt) ? tt : null);
            }
            // The split depends on the badge widths and on the selection, so measure must run
            // again to recompute it.
            InvalidateMeasure();
        }

        // The split. The whole row first, then the widest run that still holds in what is left of the line once the
        // More control is counted, taken whole from the front so reading order stays reading order.
        internal static int FitTabs(double[] widths, Func<int, double> moreWidth, double gap, double avail, bool forceMore)
        {
            int n = widths.Length;
            if (!forceMore)
            {
                // The whole row is tried first, with a gap only between tabs: widths 60, 80 and 70
                // with a gap of 20 need 250.
                double whole = 0;
                for (int i = 0; i < n; i++) whole += widths[i] + (i > 0 ? gap : 0);
                if (whole <= avail) return n;
            }
            // Once the whole row has failed, all n tabs plus More cannot fit either, so the search
            // starts at n-1; forceMore starts at n because More must show even when every tab
            // fits.
            int k = forceMore ? n : n - 1;
            for (; k > 0; k--)
            {
                // Each candidate pays for More at the width it would have with k tabs shown, plus
                // a gap after every shown tab: with avail 200 and More at 50, k=2 needs
                // 50+80+100=230 and fails, while k=1 needs 130 and fits.
                double w = moreWidth(k);
                for (int i = 0; i < k; i++) w += widths[i] + gap;
                if (w <= avail) break;
            }
            // If not even one tab fits beside More, the loop ends at 0 and only More is shown; an
            // empty widths array gives 0 on either path.
            return Math.Max(0, k);
        }

        // More's own number and label, which is what the widths are measured WITH, so the split never settles behind
        // a label that is shortly to be replaced by a longer or a shorter one.
        private string MoreBadge(int shown)
        {
            // The numeric badges of every tab from shown onward are added up, with a trailing +
            // stripped before parsing and remembered: "3" and "99+" give 102 with the flag set,
            // and a badge that does not parse adds nothing.
            int n = 0; bool plus = false;
            for (int i = shown; i < _tabs.Count; i++)
            {
                string b = _tabs[i].Badge; if (b.Length == 0) continue;
                if (int.TryParse(b.TrimEnd('+'), out int v)) n += v;
                if (b.EndsWith("+")) plus = true;
            }
            // WsText.Badge turns the total and the flag into the text that More displays.
            return WsText.Badge(n, plus);
        }

        protected override Size MeasureOverride(Size available)
        {
            // An unbounded width is treated as 2000, so the fit always has a finite line to fill.
            double avail = double.IsInfinity(available.Width) ? 2000 : available.Width;
            // Tabs are measured without a limit, so each DesiredSize is the natural width that
            // FitTabs compares against the line.
            foreach (var t in _tabs) t.Measure(Size.Infinity);
            _line.Measure(new Size(avail, 1));
            var widths = _tabs.Select(t => t.DesiredSize.Width).ToArray();
            int sel = _tabs.FindIndex(t => t.Label == _sel);
            // The width callback sets More's badge for the candidate count and measures it, so
            // More is priced with the number it would really carry, and forceMore is set when the
            // open page is no tab because More must then appear to hold it.
            _shown = FitTabs(widths, n => { _more.Badge = MoreBadge(n); _more.Measure(Size.Infinity); return _more.DesiredSize.Width; }, Gap, avail, forceMore: sel < 0);
            // The badge is set again for the final count because the last candidate priced can
            // differ: when the loop falls to 0 it last priced k=1, and when the whole row fits the
            // callback is never called.
            _more.Badge = MoreBadge(_shown);
            _more.Measure(Size.Infinity);
            // More carries the selection whenever the open page is not visible as a tab, either
            // because it overflowed or because it is no tab at all.
            bool selPicked = sel < 0 || sel >= _shown;
            // A tab is marked selected only while it sits in the strip, so the selection never
            // shows on two controls at once.
            for (int i = 0; i < _tabs.Count; i++) { _tabs[i].InStrip = i < _shown; _tabs[i].Selected = i < _shown && _tabs[i].Label == _sel; }
            // More shows when something overflowed or when the open page is not a tab.
            _more.InStrip = _shown < _tabs.Count || sel < 0;
            _more.Selected = selPicked;
            WsUi.AutomationName(_more, selPicked ? "More: " + _sel : "More");
            WsUi.Tip(_more, selPicked ? _sel + " is open" : null);
            // The strip claims the whole width it was offered and a fixed height of 31.
            return new Size(avail, 31);
        }

        protected override Size ArrangeOverride(Size final)
        {
            // The hairline runs along the bottom pixel row across the full width.
            _line.Arrange(new Rect(0, final.Height - 1, final.Width, 1));
            double x = 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                // Tabs that overflowed are given a zero rectangle and take no space.
                if (i >= _shown) { _tabs[i].Arrange(new Rect(0, 0, 0, 0)); continue; }
                _tabs[i].Arrange(new Rect(x, 0, _tabs[i].DesiredSize.Width, 31));
                // x moves forward by width plus Gap, so after the last shown tab it already
                // includes the gap before More.
                x += _tabs[i].DesiredSize.Width + Gap;
            }
            _more.Arrange(_more.InStrip ? new Rect(x, 0, _more.DesiredSize.Width, 31) : new Rect(0, 0, 0, 0));
            return final;
        }

        // The rest of the tabs as menu items, in strip order, plus the open page when it is not a tab at all. The
        // item of the open page is ticked.
        internal List<MenuItem> MoreMenuItems()
        {
            var items = new List<MenuItem>();
            var rest = Overflow;
            // The open page is added last when it is no tab and its label is not empty.
            if (_tabs.FindIndex(t => t.Label == _sel) < 0 && _sel.Length > 0) rest.Add(_sel);
            foreach (var page in rest)
            {
                string v = page;
                var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                body.Children.Add(new TextBlock { Text = page, FontWeight = page == _sel ? Tk.MediumWeight : FontWeight.Normal });
                // The badge comes from the stored dictionary, which holds the same values SetTabs
                // gave the tabs.
                if (_badges.TryGetValue(page, out var badge) && badge.Length > 0) body.Children.Add(WsUi.Pill(badge));
                // A radio toggle ticks only the open page, so at most one item shows as checked.
                var it = new MenuItem { Header = body, ToggleType = MenuItemToggleType.Radio, IsChecked = page == _sel, Tag = page };
                if (_tips.TryGetValue(page, out var tip) && tip.Length > 0) WsUi.Tip(it, tip);
                // v is captured per item, so each item opens its own page.
                it.Click += (_, _) => _open?.Invoke(v);
                items.Add(it);
            }
            return items;
        }

        // The menu opens from the More control itself, below its left edge.
        private void OpenMore()
        {
            var items = MoreMenuItems();
            // With nothing overflowed and an empty open page there are no items, so no menu opens.
            if (items.Count == 0) return;
            // A new menu is built on every activation, so it always reflects the current split.
            var menu = new ContextMenu { ItemsSource = items, Placement = PlacementMode.BottomEdgeAlignedLeft };
            menu.Open(_more);
        }
    }
}
