/*
 * Virtualizes a long timeline of fixed-height rows inside one panel. The owner calls Update with
 * the item list and width; the panel rebuilds an id-to-index map, reconciles the mounted rows
 * against it, and then mounts only rows near the effective viewport. Rows come from the owner's
 * Create and KeyOf delegates and are tracked in slots keyed by item id, and Create must be set
 * before any row is mounted. Layout places each slot at Index times Step, and Children are kept in
 * index order. Focus-driven bring-into-view requests from rows are intercepted and routed to
 * KeyboardReveal instead of the scroll viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>Fixed-height rows in a single panel that owns geometry. Rows are realized only near the viewport.</summary>
    internal sealed class ActivityRowsPanel : Panel
    {
        /// <summary>
        /// Each row takes 103 units: 102 of content plus a 1-unit divider; the last row has no
        /// divider.
        /// </summary>
        public const double Step = 103;
        /// <summary>
        /// Before any viewport is reported, rows 0 to 11 (floor of 1200 / 103) are mounted.
        /// </summary>
        public const double FirstWindow = 1200;
        public const double MinOverscan = 400;

        public ActivityRowsPanel()
        {
            Focusable = false;
            // Every viewport change records the rectangle and reruns realization, so scrolling
            // mounts and drops rows.
            EffectiveViewportChanged += (_, e) =>
            {
                _view = e.EffectiveViewport;
                _hasView = true;
                Realize();
            };
            AddHandler(RequestBringIntoViewEvent, OnBringIntoView, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        public int Count => _items.Count;
        public double RowWidth => _w;
        /// <summary>
        /// With three items this is 3 * 103 - 1 = 308, because the last row drops its divider.
        /// </summary>
        public double TotalHeight => _items.Count <= 0 ? 0 : _items.Count * Step - 1;
        public static double HeightOf(int i, int n) => i == n - 1 ? Step - 1 : Step;
        /// <summary>
        /// If ids repeat, the loop in Update keeps only the first occurrence in this map.
        /// </summary>
        public int IndexOf(string? id) => id == null || !_index.TryGetValue(id, out int i) ? -1 : i;
        public ActivityFeed.Item? ItemAt(int i) => i < 0 || i >= _items.Count ? null : _items[i];
        public int Created { get; private set; }

        public List<ActivityRowView> Realized
            => _slots.Values.OrderBy(s => s.Index).Select(s => s.Row).ToList();

        /// <summary>The realized row for an item, if it is mounted.</summary>
        public ActivityRowView? RowFor(string? id)
            => id != null && _slots.TryGetValue(id, out var s) ? s.Row : null;

        /// <summary>Mirrors the owner, then brings only the window in view.</summary>
        public void Update(List<ActivityFeed.Item> items, double width)
        {
            // A null list counts as empty, and Realize then drops every mounted row.
            _items = items ?? new List<ActivityFeed.Item>();
            _index.Clear();
            for (int i = 0; i < _items.Count; i++)
                if (!_index.ContainsKey(_items[i].Id)) _index[_items[i].Id] = i;
            _w = width; Width = width; Height = TotalHeight;
            // The loop runs over a snapshot because Drop removes entries from _slots.
            foreach (var s in _slots.Values.ToList())
            {
                int at = IndexOf(s.Row.Item.Id);
                if (at < 0) { Drop(s); continue; }
                s.Index = at;
                // The same key keeps the existing control even if its index moved; any other key
                // rebuilds the row.
                string k = KeyOf?.Invoke(_items[at], at) ?? "";
                if (k != s.Key) Replace(s, at, k);
            }
            // Index shifts can leave children out of order, and InsertPos in Add depends on that
            // order.
            SortChildren();
            Realize();
            InvalidateMeasure();
            InvalidateArrange();
        }

        public Func<ActivityFeed.Item, int, string>? KeyOf;
        public Func<ActivityFeed.Item, int, ActivityRowView>? Create;
        /// <summary>(row, focus cue shown, code chip focused) - restores what was last shown.</summary>
        public Action<ActivityRowView, bool, bool>? Refocus;
        /// <summary>The owner's reveal entry point for keyboard focus.</summary>
        public Action<int>? KeyboardReveal;
        /// <summary>
        /// While this is above zero, keyboard focus requests are handled but KeyboardReveal is not
        /// called.
        /// </summary>
        public int Quiet;

        /// <summary>The row for a position, mounting it if it is not realized yet.</summary>
        public ActivityRowView? Realize(int i)
        {
            var it = ItemAt(i);
            if (it == null) return null;
            // This can mount a row outside the window; the next pass drops it unless it holds
            // keyboard focus.
            return _slots.TryGetValue(it.Id, out var s) ? s.Row : Add(i).Row;
        }

        private void Realize()
        {
            int n = _items.Count;
            if (n == 0) { foreach (var s in _slots.Values.ToList()) Drop(s); return; }
            double top, bot;
            if (!_hasView) { top = 0; bot = FirstWindow; }
            else
            {
                // A zero-size viewport leaves the current rows as they are.
                if (_view.Width <= 0 || _view.Height <= 0) return;
                // Overscan is one viewport height per side, but at least 400. Viewport Y=1000,
                // height 300: margin 400, range 600..1700, rows 5 to 16.
                double margin = Math.Max(MinOverscan, _view.Height);
                top = _view.Y - margin; bot = _view.Bottom + margin;
            }
            int start = Math.Max(0, (int)Math.Floor(top / Step));
            int end = Math.Min(n - 1, (int)Math.Floor(bot / Step));
            foreach (var s in _slots.Values.ToList())
                if ((s.Index < start || s.Index > end) && !s.Row.IsKeyboardFocusWithin) Drop(s);
            for (int i = start; i <= end; i++)
                if (!_slots.ContainsKey(_items[i].Id)) Add(i);
        }

        private Slot Add(int i)
        {
            var it = _items[i];
            // Create is dereferenced without a check, so it must be assigned first.
            var s = new Slot { Index = i, Key = KeyOf?.Invoke(it, i) ?? "", Row = Create!(it, i) };
            Created++;
            _slots[it.Id] = s;
            Children.Insert(InsertPos(i), s.Row);
            return s;
        }

        private void Replace(Slot s, int i, string k)
        {
            var old = s.Row;
            // The state is read before the old row leaves the tree; the third value is whether the
            // code chip had focus.
            bool focused = old.IsKeyboardFocusWithin, cue = old.FocusCue, hov = old.Box.IsFocused;
            var row = Create!(_items[i], i);
            Created++;
            int at = Children.IndexOf(old);
            // The new row enters at the old one's position and is refocused before the old one is
            // removed. Refocus errors are swallowed so removal always happens.
            Children.Insert(at < 0 ? Children.Count : at, row);
            s.Row = row; s.Key = k;
            if (focused) { try { Refocus?.Invoke(row, cue, hov); } catch { } }
            Children.Remove(old);
        }

        private void Drop(Slot s)
        {
            _slots.Remove(s.Row.Item.Id);
            Children.Remove(s.Row);
        }

        private void SortChildren()
        {
            var l = _slots.Values.OrderBy(s => s.Index).Select(s => s.Row).ToList<Control>();
            // Order is compared by reference; if nothing is out of place, Children is not touched.
            bool ordered = l.Count == Children.Count;
            for (int i = 0; ordered && i < l.Count; i++) if (!ReferenceEquals(Children[i], l[i])) ordered = false;
            if (ordered) return;
            // Move is in place; Avalonia's Clear would detach and re-style every survivor.
            for (int i = 0; i < l.Count; i++)
            {
                int at = Children.IndexOf(l[i]);
                if (at >= 0 && at != i) Children.Move(at, i);
            }
        }

        /// <summary>
        /// Counts the leading rows whose item index is at most i. Rows at 3, 4 and 7 give position
        /// 2 for i = 5.
        /// </summary>
        private int InsertPos(int i)
        {
            int at = 0;
            foreach (var c in Children)
            {
                if (c is not ActivityRowView r) break;
                if (IndexOf(r.Item.Id) > i) break;
                at++;
            }
            return at;
        }

        private void OnBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            var row = RowOf(e.TargetObject);
            // TakeFocusRequest consumes the row's flag, so only the first request after a focus
            // change is handled here; others reach the scroll viewer.
            if (row == null || !row.TakeFocusRequest(out var how)) return;
            e.Handled = true;              // keep the ScrollViewer from jumping to 0,0 itself
            // Pointer or programmatic focus is absorbed without a reveal.
            if (Quiet > 0 || how != NavigationMethod.Tab && how != NavigationMethod.Directional) return;
            int i = IndexOf(row.Item.Id);
            if (i >= 0) { try { KeyboardReveal?.Invoke(i); } catch { } }
        }

        private ActivityRowView? RowOf(Visual? v)
        {
            // Walks visual parents from the target up to this panel.
            for (; v != null && !ReferenceEquals(v, this); v = v.GetVisualParent())
                if (v is ActivityRowView r) return r;
            return null;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (var c in Children) c.Measure(new Size(_w, Step));
            return new Size(_w, TotalHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var s in _slots.Values)
                s.Row.Arrange(new Rect(0, s.Index * Step, _w, s.Row.Height));
            return new Size(_w, TotalHeight);
        }

        private double _w = 600;
        private Rect _view;
        private bool _hasView;
        private List<ActivityFeed.Item> _items = new();
        private readonly Dictionary<string, int> _index = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Slot> _slots = new(StringComparer.Ordinal);

        private sealed class Slot { public ActivityRowView Row = null!; public int Index; public string Key = ""; }
    }
}
