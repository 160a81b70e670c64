/*
 * Keeps process-wide running totals of hash-cache hits, misses, warm and cold starts, and
 * load/save timings, shared by callers on any thread. Each Record method bumps one counter under a
 * single lock, and Reset zeroes them all. GetSnapshot copies every counter under the same lock, so
 * the values it returns agree with each other. The Snapshot copy then derives ratios and averages
 * without touching the live counters.
 */
namespace GalsaTra;

/// <summary>
/// Process-level counters for the hash cache (Fase B.3 of
/// PERFORMANCE_TELEMETRY_PLAN.md).
///
/// Why a static counter (vs. one per HashCacheService instance): the
/// `hashme` CLI / `GalsaTra.SingleFileTest` utilities create many
/// short-lived HashCacheService instances, each one accumulating its
/// own counters in isolation.  GuiService surfaces a single JSON
/// shape via the `get_observability` RPC, so we fold them all into
/// one process-global accumulator.
///
/// Thread-safety: HashCacheService callers can be on any thread
/// (sync_rpc handler thread, hashme single-shot, etc.).  We guard
/// with a single lock — the operations are O(1) and so fast that
/// contention is negligible.
/// </summary>
public static class HashCacheObservability
{
    private static readonly object _lock = new object();

    /// <summary>
    /// Counters only grow between Reset calls; nothing here decrements them.
    /// </summary>
    private static long _hits;
    private static long _misses;
    private static long _warms;
    private static long _colds;

    private static long _loadMsTotal;
    private static long _saveMsTotal;
    private static long _loadOps;
    private static long _saveOps;

    /// <summary>Hit: cached entry's timestamp + size already matched the file → reuse hash.</summary>
    public static void RecordHit() { lock (_lock) { _hits++; } }

    /// <summary>Miss: cached entry produced a different hash for the file → recompute.</summary>
    public static void RecordMiss() { lock (_lock) { _misses++; } }

    /// <summary>Warm start: HashCacheService loaded an existing cache file from disk.</summary>
    public static void RecordWarm() { lock (_lock) { _warms++; } }

    /// <summary>Cold start: HashCacheService found no cache file on disk.</summary>
    public static void RecordCold() { lock (_lock) { _colds++; } }

    /// <summary>Zero everything (called at the start of a cycle by GuiService).</summary>
    public static void Reset()
    {
        // All eight fields are zeroed under one lock, so a concurrent GetSnapshot sees either the
        // old totals or all zeros, never a mix.
        lock (_lock)
        {
            _hits = _misses = _warms = _colds = 0;
            _loadMsTotal = _saveMsTotal = 0;
            _loadOps = _saveOps = 0;
        }
    }

    /// <summary>Snapshot of the current counters; thread-safe copy under lock.</summary>
    public static Snapshot GetSnapshot()
    {
        lock (_lock)
        {
            return new Snapshot
            {
                Hits = _hits,
                Misses = _misses,
                Warms = _warms,
                Colds = _colds,
                LoadMsTotal = _loadMsTotal,
                SaveMsTotal = _saveMsTotal,
                LoadOps = _loadOps,
                SaveOps = _saveOps,
            };
        }
    }

    /// <summary>Copy of the counters returned by <see cref="GetSnapshot"/>.</summary>
    public class Snapshot
    {
        /// <summary>
        /// Plain mutable fields: changing a snapshot never affects the live counters.
        /// </summary>
        public long Hits;
        public long Misses;
        public long Warms;
        public long Colds;
        public long LoadMsTotal;
        public long SaveMsTotal;
        public long LoadOps;
        public long SaveOps;

        /// <summary>Hit ratio over all observed operations (0..1). Useful for dashboards.</summary>
        public double HitRatio
        {
            get
            {
                // With 30 hits and 10 misses the ratio is 30 / 40 = 0.75; when both are 0 it
                // returns 0.0 instead of dividing by zero.
                long total = Hits + Misses;
                return total == 0 ? 0.0 : (double)Hits / total;
            }
        }

        /// <summary>Average load time in ms across observed operations.</summary>
        public double AvgLoadMs => LoadOps == 0 ? 0.0 : (double)LoadMsTotal / LoadOps;

        /// <summary>Average save time in ms across observed operations.</summary>
        public double AvgSaveMs => SaveOps == 0 ? 0.0 : (double)SaveMsTotal / SaveOps;
    }
}
