/*
 * Collects per-endpoint request samples from any thread and, on one background thread, turns them
 * into periodic log events with percentiles, throughput and error rate. Record appends under a
 * shared lock into a bounded list per bucket; EmitAggregate takes the same lock to compute stats
 * and prune old samples, then logs outside it. Start must be called once to begin emitting, and
 * the loop ends by itself when Cutover.Enabled becomes true or after Stop, at its next wake-up.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// HostingMetricsCollector — raccoglie i campioni (latenza, byte, esito) di ogni
    /// request HTTP per bucket (endpoint) ed emette ogni EMIT_INTERVAL_MS un evento
    /// SnLog "hosting_metrics_aggregate" con p50/p95/p99, throughput ed error rate.
    ///
    /// Comportamento:
    /// • thread in background, primo invio dopo FIRST_EMIT_DELAY_MS, poi ogni 120s
    /// • ring buffer di al piu' MAX_SAMPLES_PER_BUCKET campioni per bucket
    /// • il thread si ferma da solo quando il Cutover e' attivo
    /// </summary>
    public static class HostingMetricsCollector
    {
        /// <summary>
        /// Per-bucket cap; once it is reached each new sample evicts the oldest.
        /// </summary>
        private const int MAX_SAMPLES_PER_BUCKET = 500;
        private const int EMIT_INTERVAL_MS      = 120000;
        private const int FIRST_EMIT_DELAY_MS   = 30000;
        private static readonly object _lock = new object();
        private static readonly Dictionary<string, List<Sample>> _buckets = new();
        /// <summary>
        /// Set once by Start; the thread is never joined.
        /// </summary>
        private static Thread? _emitThread;
        /// <summary>
        /// volatile so the loop thread sees a Stop or self-termination written by another thread.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Guards against a second Start; it stays true after the loop ends, so Start does not
        /// relaunch the thread.
        /// </summary>
        private static bool _started;

        /// <summary>Un campione misurato su una request.</summary>
        public sealed class Sample
        {
            public long LatencyMs;
            public long Bytes;
            public bool Ok;
            public string? ErrCode;
            public long TsUnix;
        }

        // ────────────────────── avvio/spegnimento ──────────────────────

        public static void Start()
        {
            if (_started) return;
            _started = true;
            try { SnLog.Emit("hosting", "hosting_metrics_started", EventClass.Observed, EventLevel.Info,
                null, null, null, null, 0L,
                new Dictionary<string, object>
                {
                    { "first_emit_delay_ms", FIRST_EMIT_DELAY_MS },
                    { "period_ms",           EMIT_INTERVAL_MS },
                    { "max_samples_per_bucket", MAX_SAMPLES_PER_BUCKET },
                    { "driver",              "thread_loop" },
                }); } catch { }
            // _running is set before the thread starts, so the loop's first check sees true.
            _running = true;
            _emitThread = new Thread(EmitLoop) {
                IsBackground = true,
                Name = "HostingMetricsEmitLoop",
                Priority = ThreadPriority.AboveNormal,
            };
            _emitThread.Start();
        }

        private static void EmitLoop()
        {
            // The first aggregate comes 30 seconds after Start; a bucket still empty then is
            // skipped.
            try { Thread.Sleep(FIRST_EMIT_DELAY_MS); } catch { }
            int tick = 0;
            while (_running)
            {
                // Con il Cutover attivo il collector e' vestigiale: si termina.
                if (Cutover.Enabled)
                {
                    try { SnLog.Emit("hosting", "hosting_metrics_self_terminated", EventClass.Observed, EventLevel.Info,
                        null, null, "cutover_vestigial", null, 0L,
                        new Dictionary<string, object> { { "ticks", tick } }); } catch { }
                    _running = false;
                    return;
                }
                try
                {
                    // A failed aggregation is logged with the tick count and the loop continues;
                    // tick counts only successful emits.
                    EmitAggregate();
                    tick++;
                }
                catch (Exception ex)
                {
                    try { SnLog.Emit("hosting", "hosting_metrics_emit_error", EventClass.Observed, EventLevel.Warn,
                        null, null, null, null, 0L,
                        new Dictionary<string, object> { { "ex", ex.Message ?? "" }, { "tick", tick } }); } catch { }
                }
                // Stop takes effect only after this sleep ends, so up to 120 seconds can pass
                // before the thread exits.
                try { Thread.Sleep(EMIT_INTERVAL_MS); } catch { }
            }
        }

        public static void Stop()
        {
            // Only clears the flag; it does not wake or wait for the thread.
            _running = false;
        }

        // ────────────────────── API publica ──────────────────────

        /// <summary>
        /// Record one measurement for a bucket.
        /// </summary>
        public static void Record(string bucket, long latencyMs, long bytes, bool ok, string? errCode = null)
        {
            // Null or empty bucket names are dropped silently.
            if (string.IsNullOrEmpty(bucket)) return;
            var s = new Sample
            {
                LatencyMs = latencyMs,
                Bytes     = bytes,
                Ok        = ok,
                ErrCode   = errCode ?? "",
                TsUnix    = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds,
            };
            lock (_lock)
            {
                if (!_buckets.TryGetValue(bucket, out var l))
                {
                    l = new List<Sample>(MAX_SAMPLES_PER_BUCKET);
                    _buckets[bucket] = l;
                }
                l.Add(s);
                // ring buffer: oltre il limite si scarta il campione piu' vecchio
                if (l.Count > MAX_SAMPLES_PER_BUCKET) l.RemoveAt(0);
            }
        }

        // ────────────────────── SnLog aggregator ──────────────────────

        /// <summary>
        /// Aggregates the present buffer by bucket and emits a single
        /// "hosting_metrics_aggregate" event to SnLog. Samples older than 30 seconds
        /// are then dropped from the buffer.
        /// </summary>
        private static void EmitAggregate()
        {
            // Also checked here so a call that begins after Cutover is enabled logs nothing.
            if (Cutover.Enabled) return;
            Dictionary<string, Dictionary<string, object>> aggregated;
            lock (_lock)
            {
                aggregated = new Dictionary<string, Dictionary<string, object>>();
                foreach (var kv in _buckets)
                {
                    // Buckets emptied by earlier pruning stay in the dictionary but are skipped,
                    // which also keeps ComputeStats from ever seeing an empty list.
                    if (kv.Value.Count == 0) continue;
                    aggregated[kv.Key] = ComputeStats(kv.Value);
                }
                // Pruning runs after the stats, under the same lock, so only samples newer than 30
                // seconds carry over into the next aggregate.
                long cutoff = (long)(DateTime.UtcNow.AddSeconds(-30) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                foreach (var k in new List<string>(_buckets.Keys))
                    _buckets[k].RemoveAll(s => s.TsUnix < cutoff);
            }
            try { SnLog.Emit("hosting", "hosting_metrics_aggregate", EventClass.Observed, EventLevel.Info,
                null, null, null, null, 0L,
                new Dictionary<string, object>
                {
                    { "buckets", aggregated },
                    { "bucket_count", aggregated.Count },
                    { "window_sec", EMIT_INTERVAL_MS / 1000 },
                    { "keep_alive", aggregated.Count == 0 },
                }); } catch { }
        }

        /// <summary>Calcola p50/p95/p99/throughput/error_rate dei campioni di un bucket.</summary>
        private static Dictionary<string, object> ComputeStats(List<Sample> samples)
        {
            // Needs at least one sample: the percentile lookups index into lats.
            int n = samples.Count;
            int ok = 0, fail = 0;
            long totalBytes = 0, totalLat = 0;
            var lats = new List<long>(n);
            var errCodeCounts = new Dictionary<string, int>();

            foreach (var s in samples)
            {
                if (s.Ok) ok++; else fail++;
                totalBytes += s.Bytes;
                totalLat   += s.LatencyMs;
                lats.Add(s.LatencyMs);
                if (!s.Ok && !string.IsNullOrEmpty(s.ErrCode))
                {
                    // TryGetValue leaves c at 0 for a new code, so the first failure stores 1.
                    errCodeCounts.TryGetValue(s.ErrCode!, out int c);
                    errCodeCounts[s.ErrCode!] = c + 1;
                }
            }

            lats.Sort();
            // Indexes into the sorted latencies. Example: n = 10 gives p50 at index 5 and p95 and
            // p99 both at index 9; n = 500 gives indexes 250, 475 and 495.
            long p50 = lats[n / 2];
            long p95 = lats[Math.Min(n - 1, (int)(n * 0.95))];
            long p99 = lats[Math.Min(n - 1, (int)(n * 0.99))];
            // Total bytes over total latency in seconds. Example: two 1000-byte samples taking 100
            // and 300 ms give 2000 * 1000 / 400 = 5000 bytes per second.
            double avgThroughputBps = totalLat > 0 ? (totalBytes * 1000.0 / totalLat) : 0;

            return new Dictionary<string, object>
            {
                { "samples",         n },
                { "ok",              ok },
                { "fail",            fail },
                { "error_rate",      Math.Round(n > 0 ? (double)fail / n : 0, 4) },
                { "p50_ms",          p50 },
                { "p95_ms",          p95 },
                { "p99_ms",          p99 },
                { "total_bytes",     totalBytes },
                { "throughput_bps_avg", Math.Round(avgThroughputBps, 0) },
                { "error_codes",     errCodeCounts },
            };
        }
    }
}
