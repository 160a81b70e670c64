/*
 * The telemetry transport's health probe. Track counts every event SnLog emits, per component.
 * Init starts a timer that, every CheckEveryMs, takes the counts gathered since the last check
 * together with the counters of SnLogWriter and SnLogCloudQueue, emits them as one
 * transport_check event (emit_*, snlog_writer_*, cloud_queue_* keys) and keeps the same snapshot
 * as JSON in CloudWorkerHealth.TransportCheckLastFile, so a support bundle shows whether events
 * were produced but never left the machine.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    internal static class TelemetryTransportCheck
    {
        internal const int CheckEveryMs = 15 * 60 * 1000;

        private static readonly object _lk = new object();
        private static Dictionary<string, long> _emitted = new Dictionary<string, long>(StringComparer.Ordinal);
        private static Timer _timer;

        /// <summary>Counts one emitted event for its component ("" for none).</summary>
        internal static void Track(string component)
        {
            string k = string.IsNullOrEmpty(component) ? "unknown" : component;
            lock (_lk)
            {
                long n;
                _emitted.TryGetValue(k, out n);
                _emitted[k] = n + 1;
            }
        }

        /// <summary>Starts the periodic check once; later calls do nothing.</summary>
        internal static void Init()
        {
            lock (_lk)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => { try { RunCheck(); } catch { } }, null, CheckEveryMs, CheckEveryMs);
            }
        }

        /// <summary>
        /// Takes the counts since the previous check (and starts a new window), emits them and
        /// writes them to the last-check file. Returns the snapshot.
        /// </summary>
        internal static Dictionary<string, object> RunCheck()
        {
            Dictionary<string, long> window;
            lock (_lk) { window = _emitted; _emitted = new Dictionary<string, long>(StringComparer.Ordinal); }
            var ctx = new Dictionary<string, object>(StringComparer.Ordinal);
            long total = 0;
            foreach (var kv in window) { ctx["emit_" + kv.Key] = kv.Value; total += kv.Value; }
            ctx["emit_total"] = total;
            ctx["snlog_writer_written"] = SnLogWriter.WrittenCount;
            ctx["snlog_writer_dropped"] = SnLogWriter.DroppedCount;
            ctx["snlog_writer_queue_depth"] = SnLogWriter.QueueDepth;
            ctx["cloud_queue_queued"] = SnLogCloudQueue.QueuedCount;
            ctx["cloud_queue_pushed"] = SnLogCloudQueue.PushedCount;
            ctx["cloud_queue_failed"] = SnLogCloudQueue.FailedCount;
            ctx["cloud_queue_dropped"] = SnLogCloudQueue.DroppedCount;
            ctx["cloud_queue_pending_batches"] = SnLogCloudQueue.PendingBatches();
            ctx["cloud_queue_oldest_pending_s"] = SnLogCloudQueue.OldestPendingAgeSeconds();
            ctx["cloud_queue_last_failure"] = SnLogCloudQueue.LastFailureReason;
            try
            {
                SnLog.Emit("telemetry", "transport_check", EventClass.Observed, EventLevel.Info,
                    reasonCode: "transport_check", context: new Dictionary<string, object>(ctx));
            }
            catch { }
            try
            {
                var sb = new StringBuilder("{\"at_utc\":").Append(MiniJson.Q(DateTime.UtcNow.ToString("o")));
                foreach (var kv in ctx)
                {
                    sb.Append(',').Append(MiniJson.Q(kv.Key)).Append(':');
                    if (kv.Value is string s) sb.Append(MiniJson.Q(s));
                    else sb.Append(Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture));
                }
                sb.Append('}');
                string file = CloudWorkerHealth.TransportCheckLastFile;
                AppPaths.EnsureDir(System.IO.Path.GetDirectoryName(file));
                AppPaths.WriteAtomic(file, sb.ToString());
            }
            catch { }
            return ctx;
        }
    }
}
