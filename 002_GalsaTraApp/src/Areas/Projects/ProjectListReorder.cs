/*
 * Reorders a panel's child cards in place to match a sort and animates the change. Request reads
 * the current keys, asks Sort for the new order, and applies it through ApplyNow, or marks it
 * pending while MustWait reports a card under the pointer. ApplyNow records each visible card's
 * drawn Y, moves the children, runs one layout pass, and starts each moved card shifted by its old
 * Y minus its new Y. Tick shrinks those shifts over 280 ms, fades the arrival glow over 2 s and
 * retries pending requests. One DispatcherTimer drives this, ticking every 15 ms while something
 * animates and every 250 ms while only waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Projects;

/// <summary>§10 sorting without a jump — see <see cref="ProjectReorder"/> for the rules.
/// The new order is applied to the panel's children with <c>Move</c>, one
/// <c>UpdateLayout</c> pass finds the new positions, and each moved card then slides from
/// its old position to its new one while the card that arrived glows. Cards that were
/// off-screen both before and after the move just take their new place.</summary>
internal sealed class ProjectListReorder : IDisposable
{
    readonly Panel _list;
    readonly Func<Control, string> _keyOf;
    DispatcherTimer _timer;
    /// <summary>
    /// A value of -1 means no flight (_start) or no glow (_glowStart). Animating tests _start
    /// alone.
    /// </summary>
    long _start = -1, _glowStart = -1;
    /// <summary>
    /// The starting shift of each flying card, keyed by control. It is set and cleared together
    /// with _start.
    /// </summary>
    Dictionary<Control, double> _from;
    /// <summary>
    /// Every shift currently applied to a control is kept here; SetOffsets is the only writer, so
    /// the map and the drawn controls stay in step.
    /// </summary>
    readonly Dictionary<Control, double> _offsets = new();   // current y shift per card
    Control _glow;
    bool _pending;

    /// <summary>
    /// Receives the current keys, top first. It must return the same set of keys, otherwise Request
    /// returns false and nothing moves.
    /// </summary>
    internal Func<IList<string>, List<string>> Sort;
    /// <summary>The scroll viewport's rect in the panel's coordinates, or null when
    /// nothing scrolls.</summary>
    internal Func<Rect> Viewport;
    /// <summary>Called when a deferred request can no longer be applied by moves, so the
    /// caller redraws the list instead.</summary>
    internal Action Fallback;
    /// <summary>Reports the order that reached the panel.</summary>
    internal Action<List<string>> OrderApplied;
    /// <summary>
    /// Deferred counts once per wait, not once per poll.
    /// </summary>
    internal int Applied, Deferred, Animated;
    internal Func<bool> MustWait = () => false;          // the card under the pointer right now
    internal Func<bool> AnimationsOn = () => true;
    /// <summary>
    /// Read in milliseconds. Only differences are used, for the 280 ms flight and the 2000 ms glow.
    /// </summary>
    internal Func<long> Clock = () => Environment.TickCount64;
    /// <summary>
    /// When false, EnsureTimer creates no timer, and Tick has to be called directly to advance
    /// anything.
    /// </summary>
    internal bool UseTimer = true;

    internal ProjectListReorder(Panel list, Func<Control, string> keyOf)
    {
        _list = list;
        // A null key function makes every key null, so no card is counted, moved or animated.
        _keyOf = keyOf ?? (_ => null);
    }

    internal bool Animating => _start >= 0;
    internal bool Pending => _pending;
    internal Control Glowing => _glow;
    internal bool TimerRunning => _timer is { IsEnabled: true };
    internal TimeSpan TimerInterval => _timer?.Interval ?? TimeSpan.Zero;
    internal double OffsetOf(Control c) => c != null && _offsets.TryGetValue(c, out double y) ? y : 0;
    internal int OffsetCount => _offsets.Count;

    /// <summary>A snapshot of the panel's controls, TOP card first.</summary>
    internal List<Control> TopToBottom()
        => _list == null ? new List<Control>() : _list.Children.ToList();

    /// <summary>
    /// Cards whose key is null are left out of the order handed to Sort.
    /// </summary>
    internal List<string> CurrentKeys()
    {
        var keys = new List<string>();
        foreach (Control c in TopToBottom())
        {
            string k = _keyOf(c);
            if (k != null) keys.Add(k);
        }
        return keys;
    }

    /// <summary>The single call a sort CLICK makes. False means "the service should still
    /// redraw the way it always did, with no animation" — no panel or sort, a sort that
    /// throws, or a sort reporting a different SET of cards.</summary>
    internal bool Request()
    {
        if (_list == null || Sort == null) return false;
        List<string> before = CurrentKeys(), want;
        try { want = Sort(before); } catch { return false; }
        if (want == null || !ProjectReorder.SameSet(before, want)) return false;

        // An unchanged order also drops any pending request and reports success without touching
        // the panel.
        if (ProjectReorder.SameOrder(before, want)) { _pending = false; return true; }
        bool busy = false;
        // Here a MustWait that throws counts as not busy, so the order is applied now. In Tick the
        // same failure keeps the request waiting.
        try { busy = MustWait(); } catch { }
        if (busy)
        {
            if (!_pending) Deferred++;
            _pending = true;
            EnsureTimer();   // the wait is BOUNDED by polling — no "card left without firing" path
            return true;
        }
        _pending = false;
        ApplyNow(want);
        return true;
    }

    void ApplyNow(List<string> want)
    {
        List<Control> before = TopToBottom();
        // Who is about to move, and from where — read off them as they actually look NOW.
        var oldY = new Dictionary<Control, double>();
        foreach (Control c in before)
            if (_keyOf(c) != null && c.IsVisible) oldY[c] = c.Bounds.Y + OffsetOf(c);

        bool anim = false;
        try { anim = AnimationsOn(); } catch { }

        // Worked out over visible cards only, before any child moves.
        string arrived = ProjectReorder.Arrived(VisibleKeys(before), VisibleOrder(want, before));

        SetOffsets(null);                                  // visual frame → real positions
        List<Control> dst = ProjectReorder.ChildOrder(before, _keyOf, want);
        for (int i = 0; i < dst.Count; i++)
        {
            // A card missing from the panel (index -1) is skipped. Every other card in dst is
            // moved to index i in turn.
            int cur = _list.Children.IndexOf(dst[i]);
            if (cur >= 0 && cur != i) _list.Children.Move(cur, i);
        }
        // Any earlier flight ends here. With animations off the cards simply stay at their new
        // places.
        _from = null; _start = -1;

        if (anim)
        {
            // One measure/arrange pass gives the new place of every card.
            try { _list.UpdateLayout(); } catch { }
            Rect view = ViewRect();
            var anchors = new Dictionary<Control, double>();
            foreach (var kv in oldY)
            {
                // Old Y minus new Y. A card going from y = 300 to y = 100 gets 200, so it starts
                // drawn 200 px lower, at its old place.
                double move = kv.Value - kv.Key.Bounds.Y;
                if (Math.Abs(move) < 0.5) continue;            // it did not go anywhere
                // Only cards visible before or after the move slide; the rest just take their place.
                if (!view.Intersects(new Rect(0, kv.Value,
                        Math.Max(1, kv.Key.Bounds.Width), Math.Max(1, kv.Key.Bounds.Height)))
                    && !view.Intersects(kv.Key.Bounds)) continue;
                anchors[kv.Key] = move;
            }
            if (anchors.Count > 0)
            {
                // The whole shift is applied at once, in the same pass as the moves, so no frame
                // shows the cards at their new places.
                _from = anchors; _start = Clock();
                SetOffsets(anchors);
                Animated++;
            }
        }

        Applied++;
        if (OrderApplied != null)
            try { OrderApplied(new List<string>(want)); } catch { }

        // Any earlier highlight is switched off before a new one can start, so only one card
        // glows.
        if (_glow != null) { SetGlow(_glow, 0); _glow = null; }
        // The glowing card is the one whose key matches Arrived, case-insensitively. It only glows
        // while animations are on.
        if (anim && arrived != null)
            foreach (Control c in before)
                if (string.Equals(_keyOf(c), arrived, StringComparison.OrdinalIgnoreCase))
                {
                    _glow = c; _glowStart = Clock();
                    SetGlow(c, 1);
                    break;
                }
        if (_start >= 0 || _glow != null) EnsureTimer();
    }

    /// <summary>
    /// Without a Viewport, or when it throws, the whole panel counts as visible, so every moved
    /// card slides.
    /// </summary>
    Rect ViewRect()
    {
        var r = new Rect(_list.Bounds.Size);
        if (Viewport == null) return r;
        try { r = Viewport(); } catch { r = new Rect(_list.Bounds.Size); }
        return r;
    }

    List<string> VisibleKeys(List<Control> all)
    {
        var keys = new List<string>();
        foreach (Control c in all)
        {
            string k = _keyOf(c);
            if (k != null && c.IsVisible) keys.Add(k);
        }
        return keys;
    }

    /// <summary>
    /// Keeps the order of want but drops keys whose cards are hidden, so Arrived compares like with
    /// like.
    /// </summary>
    List<string> VisibleOrder(List<string> want, List<Control> all)
    {
        var vis = new HashSet<string>(VisibleKeys(all), StringComparer.OrdinalIgnoreCase);
        var o = new List<string>();
        foreach (string k in want) if (vis.Contains(k)) o.Add(k);
        return o;
    }

    /// <summary>
    /// Only ProjectRow cards show the highlight; other controls are left as they are.
    /// </summary>
    static void SetGlow(Control c, double v) { if (c is ProjectRow r) r.ArrivalGlow = v; }

    void SetOffsets(Dictionary<Control, double> m)
    {
        // The map is replaced as a whole. Zero shifts are dropped, and any control that loses its
        // entry is reset to 0, so no card stays shifted.
        var old = new List<Control>(_offsets.Keys);
        _offsets.Clear();
        if (m != null)
            foreach (var kv in m)
                if (kv.Key != null && kv.Value != 0) _offsets[kv.Key] = kv.Value;
        foreach (Control c in old)
            if (!_offsets.ContainsKey(c)) ApplyOffset(c, 0);
        foreach (var kv in _offsets) ApplyOffset(kv.Key, kv.Value);
    }

    /// <summary>Rows carry the shift themselves through their slide offset.</summary>
    static void ApplyOffset(Control c, double y)
    {
        if (c is ProjectRow row) { row.SlideOffset = y; return; }
        // A card without the receiver falls back to plain movement — visibly cheaper, still not a jump.
        c.RenderTransform = y == 0 ? null : new TranslateTransform(0, y);
    }

    void EnsureTimer()
    {
        // With the timer off, Request and ApplyNow still work, but nothing advances until Tick is
        // called directly.
        if (!UseTimer) return;
        if (_timer == null)
        {
            _timer = new DispatcherTimer();
            // Exceptions inside Tick are swallowed, so the timer keeps running.
            _timer.Tick += (_, _) => { try { Tick(); } catch { } };
        }
        // Runs at 15 ms while a flight or a glow is running, and at 250 ms when only a deferred
        // request is being polled.
        _timer.Interval = TimeSpan.FromMilliseconds(_start >= 0 || _glow != null ? 15 : 250);
        if (!_timer.IsEnabled) _timer.Start();
    }

    /// <summary>Advance the flight and the highlight by the clock. It also RETRIES a
    /// deferred request once the wait is over.</summary>
    internal void Tick()
    {
        if (_list == null) { Cancel(); return; }
        long now = Clock();
        if (_start >= 0 && _from != null)
        {
            // The fraction of the 280 ms flight: 140 ms elapsed gives t = 0.5.
            double t = (now - _start) / 280d;
            // At the end all shifts are cleared, so the cards rest at their layout positions.
            if (t >= 1) { _start = -1; _from = null; SetOffsets(null); }
            else
            {
                var m = new Dictionary<Control, double>();
                foreach (var kv in _from)
                    if (ReferenceEquals(kv.Key.Parent, _list)) m[kv.Key] = ProjectReorder.Offset(kv.Value, t);
                SetOffsets(m);
            }
        }
        if (_glow != null)
        {
            long gAge = now - _glowStart;
            // The glow ends after 2000 ms, or as soon as the card leaves the panel.
            if (!ReferenceEquals(_glow.Parent, _list) || gAge >= 2000)
            { SetGlow(_glow, 0); _glow = null; }
            else SetGlow(_glow, ProjectReorder.Highlight(gAge));
        }
        if (_pending)
        {
            // Starting true means a MustWait that throws keeps the request waiting.
            bool busy = true;
            try { busy = MustWait(); } catch { }
            if (!busy)
            {
                _pending = false;
                // Request reads the panel and calls Sort again, so the order applied is the
                // current one. Fallback runs only when that fresh request fails.
                if (!Request())
                    // The request can no longer be applied by moves — the old behaviour's answer, once.
                    try { Fallback?.Invoke(); } catch { }
            }
        }
        // The timer stops only when nothing is flying, glowing or waiting, and the next Request or
        // ApplyNow restarts it.
        if (_start >= 0 || _glow != null || _pending)
        {
            if (_timer != null && _timer.IsEnabled) _timer.Interval = TimeSpan.FromMilliseconds(
                _start >= 0 || _glow != null ? 15 : 250);
        }
        else _timer?.Stop();
    }

    /// <summary>Nothing in motion, nothing held back — pointer gone, user moved on.</summary>
    internal void Cancel()
    {
        // All shifts and the glow are reset at once, so cards snap to their layout places.
        _start = -1; _from = null; _pending = false;
        if (_offsets.Count > 0) SetOffsets(null);
        if (_glow != null) { SetGlow(_glow, 0); _glow = null; }
        _timer?.Stop();
    }

    /// <summary>
    /// After Dispose, a new request would create a fresh timer.
    /// </summary>
    public void Dispose() { Cancel(); _timer = null; }
}
