/*
 * Builds toolbar controls that recreate their children from plain item lists instead of binding.
 * Segmented and SecondaryTabs each keep a list of items and a selected key. Every SetItems or Pick
 * call clears and rebuilds the cells, and Changed is raised only when Pick moves the selection to
 * a different key. Segmented also measures its items against FitWidth to choose tighter padding
 * and count how many rows the cells would need. FilterDropdown and MenuButton ask their Menu
 * delegate for a fresh option list on each open, pass it to MenuPopup and keep the resulting
 * ContextMenu as LastMenu. IconButton draws its own glyph and, for the copy icon, swaps glyph and
 * tooltip when Done is set.
 */
using GalsaTra.App.Theme;
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>
    /// Pill-shaped switcher whose selected cell gets a background and a one-pixel border, coloured
    /// by whether the control has focus.
    /// </summary>
    internal sealed class Segmented : Border
    {
        /// <summary>
        /// Pad frames the row on both sides. CellPad applies per side normally and TightCellPad
        /// once the natural width exceeds FitWidth. CountGap is used for both the width maths and
        /// the label/count spacing, so the two stay equal.
        /// </summary>
        public const double Pad = 3, CellPad = 12, TightCellPad = 8, CountGap = 6;
        public sealed class Item { public string Key = "", Label = "", Count = ""; }
        private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
        private readonly List<Item> _items = new();
        private string _sel;
        /// <summary>
        /// Zero means no width limit: Measure then neither tightens nor wraps.
        /// </summary>
        private double _fit;
        private bool _tight;
        /// <summary>
        /// Kept so focus changes can recolour the selected border without a rebuild.
        /// </summary>
        private Border _selCell;
        private int _rows = 1;

        public event Action<string> Changed;

        public Segmented()
        {
            Background = Mx.B(Tokens.MutedBg);
            CornerRadius = new CornerRadius(8);
            Height = 40;
            Padding = new Thickness(Pad);
            Child = _row;
            Focusable = true;
            HorizontalAlignment = HorizontalAlignment.Left;
            KeyDown += (s, e) =>
            {
                // FindIndex gives -1 when the selected key is not among the items. Right then
                // picks the first item, Left does nothing, and an empty list ignores both keys.
                int i = _items.FindIndex(x => x.Key == _sel);
                if (e.Key == Key.Right && i < _items.Count - 1) { e.Handled = true; Pick(_items[i + 1].Key); }
                else if (e.Key == Key.Left && i > 0) { e.Handled = true; Pick(_items[i - 1].Key); }
            };
            GotFocus += (s, e) => SyncCue();
            LostFocus += (s, e) => SyncCue();
            AutomationProperties.SetName(this, "Planning status");
        }

        public string Selected => _sel;
        public IReadOnlyList<Item> Items => _items;
        /// <summary>
        /// A negative value is clamped to 0, meaning no limit. Every set rebuilds, even when the
        /// value is unchanged.
        /// </summary>
        public double FitWidth { get => _fit; set { _fit = Math.Max(0, value); Rebuild(); } }
        public bool Tight => _tight;
        public int Rows => _rows;
        public double NaturalWidth => RowWidth(false);
        /// <summary>
        /// Reflects the padding mode chosen by the last Measure, whereas NaturalWidth always uses
        /// normal padding.
        /// </summary>
        public double StripWidth => RowWidth(_tight);
        /// <summary>
        /// Example: a label 40 wide with count text 14 wide gives 40+6+14=60, plus 24 normally or
        /// 16 when tight, so 84 or 76. Rebuild sets cell widths from this, so it must agree with
        /// the drawn text.
        /// </summary>
        public static double ItemWidth(Item it, bool tight)
        {
            double w = Mx.TextWidth(it.Label, 14, Tokens.MediumWeight);
            if (!string.IsNullOrEmpty(it.Count)) w += CountGap + Mx.TextWidth(it.Count, 13, Tokens.MediumWeight);
            return w + 2 * (tight ? TightCellPad : CellPad);
        }
        /// <summary>
        /// Example: three 84-wide items give 3+252+3=258.
        /// </summary>
        private double RowWidth(bool tight) { double w = Pad; foreach (var it in _items) w += ItemWidth(it, tight); return w + Pad; }

        public void SetItems(IEnumerable<Item> items, string selected)
        {
            // Raises no Changed event, and the selected key is not checked against the new items.
            _items.Clear(); _items.AddRange(items); _sel = selected; Rebuild();
        }
        public void Pick(string key)
        {
            // Picking the current key returns early with no rebuild and no event. Otherwise
            // Changed fires after Rebuild, so handlers already see the new cells.
            if (key == _sel) return; _sel = key; Rebuild(); Changed?.Invoke(key);
        }
        private void Measure()
        {
            // Tightening is decided on the whole natural width. For example, 258 against a fit of
            // 240 switches every cell to tight padding.
            _tight = _fit > 0 && RowWidth(false) > _fit;
            double x = Pad; int rows = 1;
            for (int i = 0; i < _items.Count; i++)
            {
                double w = ItemWidth(_items[i], _tight);
                // The first item never wraps; a later item starts a new row when its right edge
                // plus the trailing Pad passes the fit. Example: fit 200 with tight widths of 76.
                // Item 0 ends at 79, item 1 ends at 155 (158≤200), and item 2 would need 234, so
                // rows becomes 2 and x restarts at 79.
                if (i > 0 && _fit > 0 && x + w + Pad > _fit) { x = Pad; rows++; }
                x += w;
            }
            _rows = rows;
        }
        private void SyncCue()
        {
            // Only the selected cell has a border, so there is nothing else to restyle.
            if (_selCell != null) _selCell.BorderBrush = Mx.B(IsFocused ? Tokens.Primary : Tokens.BorderLight);
        }
        private void Rebuild()
        {
            Measure();
            // The old cells are discarded, so the reference is cleared. If _sel matches no item it
            // stays null and SyncCue does nothing.
            _row.Children.Clear(); _selCell = null;
            bool f = IsFocused;
            foreach (var it in _items)
            {
                bool sel = it.Key == _sel;
                var t = new StackPanel { Orientation = Orientation.Horizontal, Spacing = CountGap, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
                t.Children.Add(new TextBlock { Text = it.Label, FontSize = 14, FontFamily = Mx.Family,
                    FontWeight = sel ? Tokens.MediumWeight : FontWeight.Normal,
                    Foreground = Mx.B(sel ? Tokens.Heading : Tokens.Text), VerticalAlignment = VerticalAlignment.Center });
                if (!string.IsNullOrEmpty(it.Count))
                    t.Children.Add(new TextBlock { Text = it.Count, FontSize = 13, FontFamily = Mx.Family,
                        FontWeight = Tokens.MediumWeight, Foreground = Mx.B(Tokens.Muted), VerticalAlignment = VerticalAlignment.Center });
                // A fixed Width from ItemWidth makes the drawn strip match RowWidth. Tag carries
                // the key that CellOf searches for.
                var cell = new Border { Width = ItemWidth(it, _tight), Child = t, CornerRadius = new CornerRadius(6),
                    Background = sel ? Mx.B(Tokens.Bg) : Brushes.Transparent,
                    BorderBrush = sel ? Mx.B(f ? Tokens.Primary : Tokens.BorderLight) : null,
                    BorderThickness = new Thickness(sel ? 1 : 0), Cursor = new Cursor(StandardCursorType.Hand), Tag = it.Key };
                string key = it.Key;
                // Marking the release handled keeps it from bubbling to parent handlers.
                cell.PointerReleased += (s, e) => { e.Handled = true; Pick(key); };
                AutomationProperties.SetName(cell, it.Label);
                if (sel) _selCell = cell;
                _row.Children.Add(cell);
            }
        }
        /// <summary>
        /// Returns null when no cell has the key. Cells are replaced on every Rebuild, so a
        /// returned control is only current until the next SetItems, Pick or FitWidth change.
        /// </summary>
        public Control CellOf(string key)
        {
            foreach (var c in _row.Children)
                if (c is Border b && b.Tag as string == key) return b;
            return null;
        }
    }

    /// <summary>
    /// The border and text turn primary-coloured when the filter is active. A click, Enter, Space
    /// or Down opens the option menu.
    /// </summary>
    internal sealed class FilterDropdown : Border
    {
        private readonly TextBlock _text;
        public bool Active { get; }
        public sealed class Option { public string Label = ""; public bool Checked; public System.Action Pick; public bool Separator; }
        /// <summary>
        /// Called on every open, so the menu reflects current state. When it is null the empty list
        /// makes MenuPopup open nothing.
        /// </summary>
        public Func<List<Option>> Menu;

        public FilterDropdown(string text, bool active, string accessibleName)
        {
            Height = 40; CornerRadius = new CornerRadius(5); BorderThickness = new Thickness(1);
            Padding = new Thickness(12, 0, 10, 0);
            Background = Mx.B(Tokens.Bg); BorderBrush = Mx.B(active ? Tokens.Primary : Tokens.Border);
            Cursor = new Cursor(StandardCursorType.Hand); Focusable = true;
            // Text is capped at TextMax and trimmed with an ellipsis. NaturalWidthFor relies on
            // the same cap.
            var t = new TextBlock { Text = text ?? "", FontSize = 14, FontFamily = Mx.Family,
                Foreground = Mx.B(active ? Tokens.Primary : Tokens.Text), VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = TextMax, TextTrimming = TextTrimming.CharacterEllipsis };
            _text = t;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(_text);
            row.Children.Add(AreaIcons.Image("down", active ? Tokens.Primary : Tokens.Muted, 12));
            Child = row;
            Active = active;
            // Falls back to the visible text when no accessible name is given.
            AutomationProperties.SetName(this, accessibleName ?? text);
            PointerReleased += (s, e) => { e.Handled = true; Open(); };
            KeyDown += (s, e) => { if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down) { e.Handled = true; Open(); } };
        }

        public string Text => _text.Text;
        public List<Option> Options() => Menu == null ? new List<Option>() : Menu();
        public ContextMenu LastMenu { get; private set; }
        public void Open() { LastMenu = MenuPopup.Show(this, Options()); }

        public const double TextMax = 220;
        /// <summary>
        /// The constants are the left padding 12, row spacing 10, right padding 10, icon 12 and
        /// both border sides 2, totalling 46. Example: text 100 wide gives 146, and text 300 wide
        /// is capped to 220+46=266.
        /// </summary>
        public static double NaturalWidthFor(string text) => Math.Min(TextMax, Mx.TextWidth(text, 14, FontWeight.Normal)) + 12 + 10 + 10 + 12 + 2;
    }

    internal static class MenuPopup
    {
        /// <summary>
        /// Separator options become plain separators and Checked options get a check icon. Pick is
        /// copied per item so each entry calls its own delegate, and a null Pick makes the click do
        /// nothing.
        /// </summary>
        public static ContextMenu Build(List<FilterDropdown.Option> opts)
        {
            var m = new ContextMenu { Placement = PlacementMode.BottomEdgeAlignedLeft };
            foreach (var o in opts)
            {
                if (o.Separator) { m.Items.Add(new Separator()); continue; }
                var mi = new MenuItem { Header = o.Label, FontSize = 14,
                    Icon = o.Checked ? AreaIcons.Image("check", Tokens.Primary, 14) : null };
                var pick = o.Pick;
                mi.Click += (s, e) => pick?.Invoke();
                m.Items.Add(mi);
            }
            return m;
        }
        public static ContextMenu Show(Control anchor, List<FilterDropdown.Option> opts)
        {
            // Returns null with no anchor, no options, or when opening throws. Callers then store
            // null in LastMenu.
            if (anchor == null || opts == null || opts.Count == 0) return null;
            var m = Build(opts);
            try { m.Open(anchor); } catch { return null; }
            return m;
        }
    }

    /// <summary>
    /// Uses the same selection model as Segmented but has no width fitting or arrow-key handling.
    /// The selected tab is marked by a two-pixel primary underline.
    /// </summary>
    internal sealed class SecondaryTabs : StackPanel
    {
        private readonly List<Item> _items = new();
        private string _sel;
        public sealed class Item { public string Key = "", Label = "", Status = ""; }

        public event Action<string> Changed;

        public SecondaryTabs()
        {
            Orientation = Orientation.Horizontal;
            Spacing = 32;
            Height = 34;
            AutomationProperties.SetName(this, "Environments");
        }

        public string Selected => _sel;
        public IReadOnlyList<Item> Items => _items;

        public void SetItems(IEnumerable<Item> items, string selected)
        {
            _items.Clear(); _items.AddRange(items); _sel = selected; Rebuild();
        }
        public void Pick(string key)
        {
            // Same rules as Segmented.Pick: no event on the current key, and Changed is raised
            // only after the tabs are rebuilt.
            if (key == _sel) return; _sel = key; Rebuild(); Changed?.Invoke(key);
        }
        private void Rebuild()
        {
            Children.Clear();
            foreach (Item it in _items)
            {
                bool sel = it.Key == _sel;
                var t = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
                t.Children.Add(new TextBlock { Text = it.Label, FontSize = 14, FontFamily = Mx.Family,
                    FontWeight = sel ? Tokens.MediumWeight : FontWeight.Normal,
                    Foreground = Mx.B(sel ? Tokens.Heading : Tokens.Text), VerticalAlignment = VerticalAlignment.Center });
                if (!string.IsNullOrEmpty(it.Status))
                    t.Children.Add(new TextBlock { Text = it.Status, FontSize = 13, FontFamily = Mx.Family,
                        Foreground = Mx.B(Tokens.Muted), VerticalAlignment = VerticalAlignment.Center });
                // The transparent background makes the whole cell hit-testable, not just the text.
                // Unselected tabs get zero border thickness, so they take no underline space.
                var cell = new Border { Child = t, Padding = new Thickness(2, 0, 2, 2),
                    BorderBrush = sel ? Mx.B(Tokens.Primary) : null,
                    BorderThickness = new Thickness(0, 0, 0, sel ? 2 : 0),
                    Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Tag = it.Key };
                string key = it.Key;
                cell.PointerReleased += (s, e) => { e.Handled = true; Pick(key); };
                AutomationProperties.SetName(cell, it.Label + ": " + it.Status);
                Children.Add(cell);
            }
        }
    }

    /// <summary>
    /// Draws itself rather than hosting child controls. Hover or focus switches the glyph to the
    /// primary colour.
    /// </summary>
    internal sealed class MenuButton : Control
    {
        public const double ButtonW = 32, ButtonH = 28;
        private bool _hot;
        public Func<List<FilterDropdown.Option>> Menu;
        public ContextMenu LastMenu { get; private set; }

        public MenuButton(string accessibleName)
        {
            Width = ButtonW; Height = ButtonH; Focusable = true;
            Cursor = new Cursor(StandardCursorType.Hand);
            VerticalAlignment = VerticalAlignment.Center;
            string name = string.IsNullOrEmpty(accessibleName) ? "More actions" : accessibleName;
            AutomationProperties.SetName(this, name);
            ToolTip.SetTip(this, name);
            PointerEntered += (s, e) => { _hot = true; InvalidateVisual(); };
            PointerExited += (s, e) => { _hot = false; InvalidateVisual(); };
            GotFocus += (s, e) => InvalidateVisual();
            LostFocus += (s, e) => InvalidateVisual();
            // Only a left-button release opens the menu; other buttons pass through unhandled.
            PointerReleased += (s, e) => { if (e.InitialPressMouseButton == MouseButton.Left) { e.Handled = true; Open(); } };
            KeyDown += (s, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Open(); } };
        }

        public List<FilterDropdown.Option> Options() => Menu == null ? new List<FilterDropdown.Option>() : Menu();
        public string Tip => ToolTip.GetTip(this) as string ?? "";
        public void Open() { LastMenu = MenuPopup.Show(this, Options()); }

        public override void Render(DrawingContext ctx)
        {
            // The transparent fill makes the whole bounds receive pointer events.
            ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            double side = 20;
            var bmp = Icons.TintedBitmap("menu", _hot || IsFocused ? Tokens.Primary : Tokens.Muted);
            if (bmp != null)
            {
                // The full bitmap is scaled into a centred 20×20 square. For the 32×28 button it
                // lands at (6,4).
                ctx.DrawImage(bmp, new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height),
                    new Rect((Bounds.Width - side) / 2, (Bounds.Height - side) / 2, side, side));
                return;
            }
            // When no tinted bitmap is available, three dots of radius 2 are drawn six pixels
            // apart around the centre instead.
            var br = Mx.B(_hot || IsFocused ? Tokens.Primary : Tokens.Muted);
            for (int i = -1; i <= 1; i++)
                ctx.DrawEllipse(br, null, new Point(Bounds.Width / 2 + i * 6, Bounds.Height / 2), 2, 2);
        }
    }

    /// <summary>
    /// Draws a single icon and raises Clicked. For the copy icon, Done switches the glyph to a
    /// check and the tooltip to the copied text.
    /// </summary>
    internal sealed class IconButton : Control
    {
        private string _icon;
        private bool _hot, _done;
        public event Action Clicked;

        public const string CopyTip = "Copy";
        public const string CopiedTip = "Copied";

        public IconButton(string icon, string accessibleName, double side, double iconSize = 16)
        {
            _icon = icon; _iconSize = iconSize;
            Width = side; Height = side; Focusable = true;
            Cursor = new Cursor(StandardCursorType.Hand);
            AutomationProperties.SetName(this, accessibleName ?? "");
            // Only the copy icon gets a tooltip here; Done keeps it in sync later.
            if (_icon == "copy") ToolTip.SetTip(this, CopyTip);
            PointerEntered += (s, e) => { _hot = true; InvalidateVisual(); };
            PointerExited += (s, e) => { _hot = false; InvalidateVisual(); };
            // Any mouse button's release raises Clicked, unlike MenuButton, which accepts only the
            // left button.
            PointerReleased += (s, e) => { e.Handled = true; Clicked?.Invoke(); };
            KeyDown += (s, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Clicked?.Invoke(); } };
        }

        private readonly double _iconSize;

        public bool Done
        {
            get => _done;
            set
            {
                // Any icon redraws on change, but the tooltip handling below applies only to the
                // copy icon.
                _done = value; InvalidateVisual();
                if (_icon != "copy") return;
                ToolTip.SetTip(this, value ? CopiedTip : CopyTip);
                // The tooltip is opened only while the control is attached to a visual root.
                // Exceptions from opening it are swallowed.
                try { ToolTip.SetIsOpen(this, value && VisualRoot != null); } catch { }
            }
        }
        public string Tip => ToolTip.GetTip(this) as string;

        public override void Render(DrawingContext ctx)
        {
            ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
            double s = _iconSize;
            // Done replaces only the copy glyph with a check, but it turns any icon
            // primary-coloured, as hover does.
            string name = (_done && _icon == "copy") ? "check" : _icon;
            AreaIcons.Draw(ctx, name, new Rect((Bounds.Width - s) / 2, (Bounds.Height - s) / 2, s, s),
                _done || _hot ? Tokens.Primary : Tokens.Muted);
        }
    }
}
