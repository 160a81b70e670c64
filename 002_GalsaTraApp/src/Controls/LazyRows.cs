/*
 * Virtualizes a vertical list whose rows come from one factory per index. The constructor builds
 * and lays out the first First rows. After that, each change of the effective viewport runs Fill,
 * which cuts laid-out rows far outside a kept band, builds the rows within Near of the view at
 * once, and posts Step3 to fill the rest of the band a Batch at a time at background priority.
 * Heights start as a guess and are replaced as rows are measured; row tops are cached, and the
 * scroll is nudged so rows above the view can change height without moving what is shown. A weak
 * table maps each built control back to its owner and index for Attach, IndexOf and Sort.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalsaTra.App.Controls
{
    /// <summary>A vertical list that builds each row only when it is about to be seen, and takes a built row out of the layout once it is well off the screen - the shared loading of the hand-painted file lists. Only the laid-out rows are in <see cref="Children"/>, so
    /// scrolling cost stays flat however long the list is.</summary>
    public sealed class LazyRows : Panel
    {
        /// <summary>How many rows are built and laid out up front.</summary>
        public const int First = 60;
        /// <summary>A page of rows.</summary>
        public const int Step = 40;

        /// <summary>
        /// One factory per row; every per-row array below is sized from its count at construction.
        /// </summary>
        private readonly IList<Func<Control>> _makers;
        /// <summary>
        /// Built controls by index, null until built. A built row stays here even after it is cut
        /// from the layout.
        /// </summary>
        private readonly Control[] _rows;
        /// <summary>
        /// Measured heights, valid only where _known is set.
        /// </summary>
        private readonly double[] _h;
        private readonly bool[] _known;
        /// <summary>
        /// Height assumed for unmeasured rows: the constructor's rowHeight until the first measure
        /// replaces it with an average.
        /// </summary>
        private double _guess;
        private bool _guessed;
        /// <summary>
        /// _prefix counts the rows built from index 0 with no gap; _count counts all built rows.
        /// </summary>
        private int _prefix, _count;
        /// <summary>
        /// The last effective viewport, in this panel's own coordinates; empty until the first
        /// viewport change.
        /// </summary>
        private Rect _view;
        /// <summary>
        /// Scroll correction gathered by Shift until its posted callback applies it.
        /// </summary>
        private double _fix;
        private bool _fixPosted;
        /// <summary>
        /// Cumulative row tops plus the total height in the last slot, rebuilt by Tops whenever
        /// _topsOk is cleared.
        /// </summary>
        private double[] _tops;
        private bool _topsOk;

        /// <summary>How far past the view rows are built at once.</summary>
        private const double Near = 200;
        /// <summary>How many rows a single background step is allowed to build, so every frame stays flat.</summary>
        internal const int Batch = 3;
        /// <summary>
        /// True while a Step3 is posted, so Later never queues a second one.
        /// </summary>
        private bool _later;
        /// <summary>
        /// _farA and _farB bound the kept band that Step3 fills. Starting them at 1 and 0 makes the
        /// band empty, so Step3 does nothing before the first Fill.
        /// </summary>
        private int _farB;
        /// <summary>
        /// A row that Attach put back. Fill will not cut it until it falls inside the kept band,
        /// and then Fill clears it.
        /// </summary>
        private int _pinned = -1;
        private int _farA = 1;

        public LazyRows(IList<Func<Control>> makers, double rowHeight)
        {
            _makers = makers ?? new List<Func<Control>>();
            // The guess is kept at least 1, so an unmeasured row never takes zero height.
            _guess = Math.Max(1, rowHeight);
            int n = _makers.Count;
            _rows = new Control[n];
            _h = new double[n];
            _known = new bool[n];
            _tops = new double[n + 1];
            // Every change of the effective viewport, from scrolling or resizing, goes through
            // Viewport into Fill.
            EffectiveViewportChanged += (s, e) => Viewport(e.EffectiveViewport);
            // Lists of First rows or fewer are fully built here, and Viewport ignores them
            // afterwards.
            for (int i = 0; i < Math.Min(First, n); i++)
            {
                Make(i);
                Join(i);
            }
        }

        public double Spacing { get; set; }
        /// <summary>How many rows the set has in all - built or not.</summary>
        public int Total { get { return _makers.Count; } }
        /// <summary>How many rows are built.</summary>
        public int Made { get { return _count; } }
        /// <summary>How many rows are laid out - built rows that are cut from the layout are not counted.</summary>
        public int Live { get { return _live.Count; } }

        /// <summary>
        /// Indexes whose controls are in Children right now; Join and Leave keep the two in step.
        /// </summary>
        private readonly SortedSet<int> _live = new SortedSet<int>();

        /// <summary>A built row's owner and index, attached to the control.</summary>
        private sealed class Place { public LazyRows Owner; public int Index; }
        /// <summary>
        /// Weak keys let an entry go once nothing else holds its control.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Control, Place> Places = new System.Runtime.CompilerServices.ConditionalWeakTable<Control, Place>();

        /// <summary>Raised after rows are built.</summary>
        public event Action Added;

        /// <summary>How far past the view rows stay laid out before they are cut.</summary>
        private static double Keep(double view) { return Math.Max(1200, 2 * view); }

        /// <summary>Builds row <paramref name="i"/> if it is not built yet; true when it was built now.</summary>
        private bool Make(int i)
        {
            if (_rows[i] != null)
                return false;
            // Each factory runs only once per index. Later calls find the row in _rows and return
            // false, so callers raise Added only for real builds.
            Control row = _makers[i]();
            _rows[i] = row;
            _count++;
            Places.AddOrUpdate(row, new Place { Owner = this, Index = i });
            // The prefix jumps over rows built out of order: with rows 0 to 59 built, building 61
            // leaves it at 60, and building 60 then moves it to 62.
            while (_prefix < _rows.Length && _rows[_prefix] != null)
                _prefix++;
            return true;
        }

        /// <summary>Lays a built row out.</summary>
        private void Join(int i)
        {
            // SortedSet.Add returns false for a row already live, so no row is added to Children
            // twice; a newly joined row needs a measure before it can be arranged.
            if (_live.Add(i))
            {
                Children.Add(_rows[i]);
                InvalidateMeasure();
            }
        }

        /// <summary>Cuts a row from the layout; it stays built.</summary>
        private void Leave(int i)
        {
            // The control leaves Children but keeps its _rows entry, measured height and Places
            // entry, so rejoining it costs no rebuild.
            if (_live.Remove(i))
                Children.Remove(_rows[i]);
        }

        private void Raise()
        {
            Added?.Invoke();
        }

        /// <summary>Builds the first <paramref name="n"/> rows now, synchronously.</summary>
        public void EnsureMade(int n)
        {
            // Builds from the prefix up, skipping leading rows already made. These rows are built
            // but not laid out; they appear only when Fill or Step3 joins them.
            n = Math.Min(n, _rows.Length);
            bool any = false;
            for (int i = _prefix; i < n; i++)
                any |= Make(i);
            if (any)
                Raise();
        }

        /// <summary>Builds <paramref name="i"/> on demand.</summary>
        public void EnsureRow(int i)
        {
            // Out-of-range indexes are ignored.
            if (i >= 0 && i < _rows.Length && Make(i))
                Raise();
        }

        /// <summary>How many from the start are built.</summary>
        public int Prefix { get { return _prefix; } }

        /// <summary>Puts a built row that was cut from the layout back into it, and keeps it there until the view reaches it. Ignored for a control that is not a built row or is already laid out.</summary>
        public static void Attach(Control row)
        {
            Place p;
            // Returns without effect for null, for a control no list built, or for a row already
            // laid out.
            if (row == null || !Places.TryGetValue(row, out p) || p.Owner._live.Contains(p.Index))
                return;
            p.Owner.Join(p.Index);
            // Pinning keeps the next Fill from cutting the row straight away while it is outside
            // the kept band.
            p.Owner._pinned = p.Index;
            // The layout pass runs at once, so the row has a position by the time Attach returns.
            try { p.Owner.UpdateLayout(); } catch { }
        }

        public static int IndexOf(Control row)
        {
            // Walks up the parents, so any element inside a row resolves to that row's index.
            for (StyledElement e = row; e != null; e = e.Parent)
            {
                Place p;
                if (e is Control c && Places.TryGetValue(c, out p))
                    return p.Index;
            }
            // A control outside any built row gets int.MaxValue, which sorts it last.
            return int.MaxValue;
        }

        /// <summary>Orders rows by their own index in their list; controls that are not in a list go last.</summary>
        public static void Sort<T>(List<T> rows) where T : Control
        {
            // Indexes from different lists are compared as plain numbers.
            rows.Sort((a, b) => IndexOf(a).CompareTo(IndexOf(b)));
        }

        /// <summary>A row's height - unmeasured rows take the guess.</summary>
        private double HeightOf(int i) { return _known[i] ? _h[i] : _guess; }

        /// <summary>Row tops - one entry longer than <see cref="_h"/>, the last entry holds the total.</summary>
        private double[] Tops()
        {
            // The cache holds until a measure changes a height or the guess.
            if (_topsOk)
                return _tops;
            double y = 0;
            for (int i = 0; i < _h.Length; i++)
            {
                _tops[i] = y;
                // Spacing goes between rows, not after the last: three rows of 28 with Spacing 2
                // give tops 0, 30 and 60 and a total of 88.
                y += HeightOf(i) + (i < _h.Length - 1 ? Spacing : 0);
            }
            _tops[_h.Length] = y;
            _topsOk = true;
            return _tops;
        }

        /// <summary>Which row's band holds the content Y (top inclusive, bottom exclusive).</summary>
        private int At(double y)
        {
            double[] tops = Tops();
            int lo = 0, hi = _h.Length - 1;
            while (lo < hi)
            {
                // Finds the largest index whose top is <= y. Rounding mid up keeps the loop moving
                // when lo and hi are adjacent.
                int mid = (lo + hi + 1) / 2;
                if (tops[mid] <= y)
                    lo = mid;
                else
                    hi = mid - 1;
            }
            // A y above the first top gives row 0, and one past the total gives the last row, so
            // callers can pass band edges beyond the content.
            return Math.Max(0, lo);
        }

        private void Viewport(Rect v)
        {
            // A collapsed viewport, or a list the constructor already built in full, leaves the
            // layout as it is.
            if (v.Height <= 0 || v.Width <= 0 || _h.Length <= First)
                return;
            _view = v;
            Fill();
        }

        /// <summary>The most rows any one visit built.</summary>
        internal int WorstBatch { get; private set; }

        /// <summary>Schedules the rest of the band at background priority, so the first paint wins.</summary>
        private void Later()
        {
            if (_later)
                return;
            _later = true;
            // Background priority lets rendering and input go first, so off-screen rows do not
            // hold up a paint.
            Dispatcher.UIThread.Post(Step3, DispatcherPriority.Background);
        }

        /// <summary>One step of the remainder: up to <see cref="Batch"/> rows, from the view outward, within the kept band; schedules itself again while rows are left.</summary>
        private void Step3()
        {
            // Cleared first so that Later, below, can post the next step.
            _later = false;
            // Nothing to do before the first Fill or while the view is collapsed.
            if (_farA > _farB || _view.Height <= 0)
                return;
            int vi = At(_view.Top);
            int done = 0;
            bool made = false;
            bool more = false;
            // Visits rows outward from the row at the view's top, alternating below and above: vi,
            // vi-1, vi+1, vi-2 and so on. The bound on k covers the whole band from any starting
            // row.
            for (int k = 0; k <= _farB - _farA + 1 && !more; k++)
                for (int s = 0; s < 2; s++)
                {
                    int i = s == 0 ? vi + k : vi - k - 1;
                    // Rows outside the band or already laid out cost nothing and do not count
                    // toward the batch.
                    if (i < _farA || i > _farB || _live.Contains(i))
                        continue;
                    // A candidate found after Batch builds means rows remain, so the step stops
                    // and posts another.
                    if (done >= Batch)
                    {
                        more = true;
                        break;
                    }
                    // A row that was built before and then cut is only rejoined; Make returns
                    // false, so Added is not raised for it.
                    made |= Make(i);
                    Join(i);
                    done++;
                }
            WorstBatch = Math.Max(WorstBatch, done);
            if (made)
                Raise();
            if (more)
                Later();
        }

        /// <summary>Lays out rows near the view, cuts rows well away from it and schedules the rest of the kept band. Raises <see cref="Added"/> whenever anything is built.</summary>
        private void Fill()
        {
            if (_view.Height <= 0)
                return;
            double keep = Keep(_view.Height);
            // The kept band covers rows within Keep of the view: max(1200, 2 x 500) = 1200 past
            // each edge of a 500-high view.
            int kt = At(_view.Top - keep), kb = At(_view.Bottom + keep);
            bool any = false;
            // Once the pinned row is inside the band, the normal rules cover it.
            if (_pinned >= kt && _pinned <= kb)
                _pinned = -1;
            List<int> cut = null;
            // Indexes to cut are collected first because _live cannot change while it is being
            // enumerated; rows up to two indexes past the band are kept as well.
            foreach (int i in _live)
                if (i < kt - 2 || i > kb + 2)
                {
                    int idx = i;
                    // The pinned row and any row holding keyboard focus stay laid out, so focus is
                    // not lost when its row scrolls far away.
                    if (idx != _pinned && !_rows[idx].IsKeyboardFocusWithin)
                        (cut ?? (cut = new List<int>())).Add(i);
                }
            if (cut != null)
                foreach (int i in cut)
                    Leave(i);
            // The near band reaches Near past the view, clamped to the kept band.
            int a = Math.Max(kt, At(_view.Top - Near));
            int b = Math.Min(kb, At(_view.Bottom + Near));
            int done = 0;
            for (int i = a; i <= b; i++)// Synchronously - the first paint already has a row at every point of the view
                if (!_live.Contains(i))
                {
                    any |= Make(i);
                    Join(i);
                    done++;
                }
            WorstBatch = Math.Max(WorstBatch, done);
            if (any)
                Raise();
            // Records the band for Step3 and posts a step only when some row in the band is still
            // not laid out.
            _farA = kt;
            _farB = kb;// What Step3 works outward from
            for (int i = kt; i <= kb; i++)
                if (!_live.Contains(i))
                {
                    Later();
                    break;
                }
        }

        protected override Size MeasureOverride(Size available)
        {
            // bottom is the view's top edge: rows ending at or above it are the ones whose growth
            // would push the shown content down.
            double width = 0, adj = 0, bottom = _view.Top;
            double[] tops = Tops();
            bool changed = false;
            foreach (int i in _live)
            {
                Control c = _rows[i];
                // Rows are measured at the available width with unlimited height, so each row
                // chooses its own height.
                c.Measure(new Size(available.Width, double.PositiveInfinity));
                double h = c.DesiredSize.Height;
                width = Math.Max(width, c.DesiredSize.Width);
                if (!_known[i] || Math.Abs(h - _h[i]) > 0.01)
                {
                    // Before the guess is set, height changes shift nothing. Afterwards, a row
                    // ending at or above the view's top adds its change to adj, using its old top
                    // and its old height.
                    if (_guessed && _view.Height > 0 && tops[i] + HeightOf(i) <= bottom)
                        adj += h - HeightOf(i);
                    _h[i] = h;
                    _known[i] = true;
                    changed = true;
                }
            }
            // The guess: unbuilt rows take the average height of the first rows measured.
            if (!_guessed && _live.Count > 0 && _h.Length > First)
            {
                // Runs once, on the first measure with live rows, and only for lists longer than
                // First: 60 measured rows summing to 1800 set the guess to 30.
                double s = 0;
                foreach (int i in _live)
                    s += _h[i];
                _guess = Math.Max(1, s / _live.Count);
                _guessed = true;
                changed = true;
            }
            // Any height or guess change drops the cached tops, so the next Tops call rebuilds
            // them with the new values.
            if (changed)
                _topsOk = false;
            // Drift under half a pixel is ignored.
            if (Math.Abs(adj) > 0.5)
                Shift(adj);
            // The height is the whole list at its mix of measured and guessed heights, so the
            // scroll range covers unbuilt rows too.
            return new Size(double.IsInfinity(available.Width) ? width : Math.Max(width, 0), Tops()[_h.Length]);
        }

        protected override Size ArrangeOverride(Size final)
        {
            double[] tops = Tops();
            foreach (int i in _live)
                _rows[i].Arrange(new Rect(0, tops[i], final.Width, _h[i]));
            return final;
        }

        /// <summary>Nudges the scroll so a height change of rows above the view does not move what is shown - one run per dispatcher turn rather than per measure pass.</summary>
        private void Shift(double d)
        {
            // Corrections from several measure passes add up, and one post at Loaded priority
            // applies their sum: two rows above the view growing from 28 to 40 move the offset
            // down by 24.
            _fix += d;
            if (_fixPosted)
                return;
            _fixPosted = true;
            Dispatcher.UIThread.Post(() =>
                {
                    _fixPosted = false;
                    double apply = _fix;
                    _fix = 0;
                    var scroll = this.FindAncestorOfType<ScrollViewer>();
                    // The offset never goes below 0, and the correction is dropped when the panel
                    // has no ScrollViewer ancestor.
                    if (scroll != null && Math.Abs(apply) > 0.5)
                        scroll.Offset = new Vector(scroll.Offset.X, Math.Max(0, scroll.Offset.Y + apply));
                }, DispatcherPriority.Loaded);
        }
    }
}
