/*
 * Accumulates elapsed milliseconds, item counts and byte counts per cycle phase, with a separate
 * set of totals for each site so that concurrent project loops don't mix. Every public call first
 * finds the caller's slot from the ambient current site. It then reads or updates that slot under
 * one shared lock. The expected order per cycle is Reset, then any number of Record calls (direct
 * or through Scope), then Snapshot or GetBytes to read the totals. Totals keep adding up across
 * Record calls until the next Reset for the same site.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra;

/// <summary>
/// Lightweight timer for the cycle phases declared in
/// <see cref="CyclePhase"/>.  Phases are recorded with
/// <see cref="Record"/> after the work has been done; the GuiService
/// snapshot of accumulated phase times is then surfaced via
/// <c>get_project_state</c> (Fase B.4 of
/// PERFORMANCE_TELEMETRY_PLAN.md).
///
/// Why a slot per project (not a single global): the GuiService runs
/// one cycle loop per project, and both WinForms and the `sync.py`
/// attach via RPC to the SAME GuiService process. A single-instance
/// counter would mix `site_a` Upload totals with `site_b` ones, making
/// the per-project breakdown meaningless. Slots are keyed on
/// <see cref="ProjectRuntimeContextRegistry.CurrentSite"/> (the canonical
/// AsyncLocal for the per-cycle site name), with a `_legacySlot` fallback
/// for code paths run outside any cycle (CLI sync.py single-site, tests
/// that don't set up a runtime context).
/// </summary>
public static class CyclePhaseMetrics
{
    /// <summary>Per-site accumulators. Reset() at cycle start; Snapshot() at cycle end.</summary>
    private class SiteSlot
    {
        /// <summary>
        /// The three maps always share the same keys, because Record writes all three for a phase
        /// even when items or bytes are zero.
        /// </summary>
        public Dictionary<CyclePhase, long> TotalMs = new Dictionary<CyclePhase, long>();
        public Dictionary<CyclePhase, int> TotalItems = new Dictionary<CyclePhase, int>();
        public Dictionary<CyclePhase, long> TotalBytes = new Dictionary<CyclePhase, long>();
    }

    /// <summary>
    /// Site names are compared case-insensitively, so 'Site_A' and 'site_a' share one slot; slots
    /// are created on first use and never removed.
    /// </summary>
    private static readonly Dictionary<string, SiteSlot> _bySite =
        new Dictionary<string, SiteSlot>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fallback slot for code paths without a runtime context (CLI single-site
    /// mode, tests). The slot keyed by site is preferred when set.
    /// </summary>
    private static readonly SiteSlot _legacySlot = new SiteSlot();

    /// <summary>
    /// One lock guards both the site map and the contents of every slot, so a slot's three maps are
    /// always updated and read together.
    /// </summary>
    private static readonly object _lock = new object();

    private static SiteSlot Slot()
    {
        string site = ProjectRuntimeContextRegistry.CurrentSite;
        // A null or empty current site goes to the shared fallback slot without taking the lock,
        // since that slot always exists.
        if (string.IsNullOrEmpty(site))
        {
            return _legacySlot;
        }
        lock (_lock)
        {
            if (!_bySite.TryGetValue(site, out SiteSlot s))
            {
                s = new SiteSlot();
                _bySite[site] = s;
            }
            return s;
        }
    }

    /// <summary>Zero all accumulators at the start of a cycle for the current site.</summary>
    public static void Reset()
    {
        // Only the calling site's slot is cleared; other sites' totals and the fallback slot stay
        // as they are.
        SiteSlot s = Slot();
        lock (_lock)
        {
            s.TotalMs.Clear();
            s.TotalItems.Clear();
            s.TotalBytes.Clear();
        }
    }

    /// <summary>
    /// Record one phase observation into the current site slot, adding the
    /// duration, items and bytes to the phase totals.
    /// </summary>
    public static void Record(CyclePhase p, long ms, int items = 0, long bytes = 0)
    {
        SiteSlot s = Slot();
        lock (_lock)
        {
            // TryGetValue leaves cur at 0 for a phase not yet seen, so the first Record stores the
            // values as given; e.g. Record(Upload, 120, 3, 4096) then Record(Upload, 80, 2, 1000)
            // leaves 200 ms, 5 items, 5096 bytes.
            long cur;
            s.TotalMs.TryGetValue(p, out cur);
            s.TotalMs[p] = cur + ms;
            int curI;
            s.TotalItems.TryGetValue(p, out curI);
            s.TotalItems[p] = curI + items;
            long curB;
            s.TotalBytes.TryGetValue(p, out curB);
            s.TotalBytes[p] = curB + bytes;
        }
    }

    /// <summary>Bytes recorded for a phase in the current site slot (0 if none).</summary>
    public static long GetBytes(CyclePhase p)
    {
        SiteSlot s = Slot();
        lock (_lock)
        {
            long b;
            // Returns 0 both for a phase never recorded and after Reset.
            s.TotalBytes.TryGetValue(p, out b);
            return b;
        }
    }

    /// <summary>
    /// Snapshot of the recorded phases in the current site slot.
    /// Suitable for direct JSON serialisation by RpcServer's
    /// get_project_state handler.
    /// </summary>
    public static List<CyclePhaseSample> Snapshot()
    {
        // Samples are built inside the lock, so they are a consistent copy; a slot with nothing
        // recorded yields an empty list, and the samples are not sorted by phase.
        List<CyclePhaseSample> result = new List<CyclePhaseSample>();
        SiteSlot s = Slot();
        lock (_lock)
        {
            foreach (KeyValuePair<CyclePhase, long> kv in s.TotalMs)
            {
                CyclePhaseSample sample = new CyclePhaseSample
                {
                    Phase = kv.Key,
                    DurationMs = kv.Value,
                };
                int itemsCur;
                s.TotalItems.TryGetValue(kv.Key, out itemsCur);
                sample.Items = itemsCur;
                long bytesCur;
                s.TotalBytes.TryGetValue(kv.Key, out bytesCur);
                sample.Bytes = bytesCur;
                result.Add(sample);
            }
        }
        return result;
    }

    /// <summary>
    /// RAII guard for measuring a phase scope.
    /// 
    /// Usage:
    /// <code>
    /// using (new CyclePhaseMetrics.Scope(CyclePhase.ManifestLocal, items))
    /// {
    ///     // ... do work ...
    /// }
    /// </code>
    /// The Record() call happens in Dispose so it's exception-safe.
    /// </summary>
    public class Scope : IDisposable
    {
        private readonly CyclePhase _p;
        private readonly long _start;
        private readonly int _items;
        private readonly long _bytes;
        /// <summary>
        /// Set on the first Dispose so that a second Dispose does not add the duration again.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Items and bytes are fixed when the scope is created, so counts known only after the work
        /// must be passed to Record directly instead.
        /// </summary>
        public Scope(CyclePhase p, int items = 0, long bytes = 0)
        {
            _p = p;
            _items = items;
            _bytes = bytes;
            // DateTime.UtcNow vs Environment.TickCount: TickCount wraps at
            // ~49 days and returns int; UtcNow.Ticks is monotonic enough
            // for sub-second measurement.  We switch to Ticks (long) to
            // avoid the wrap.
            _start = DateTime.UtcNow.Ticks;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Ticks are 100 ns units and integer division truncates, so 15,000 ticks (1.5 ms)
            // record as 1 ms and scopes shorter than 1 ms add 0.
            long ms = (DateTime.UtcNow.Ticks - _start) / TimeSpan.TicksPerMillisecond;
            // The slot is resolved here, at dispose time, so the current site must still be the
            // one in effect when the scope ends.
            Record(_p, ms, _items, _bytes);
        }
    }
}
