/*
 * Defines a structured log event and a background writer that batches events into SnLogCloudQueue.
 * Emit only stamps and enqueues an event, so callers never wait on I/O. A single worker thread,
 * started by Init, drains the queue and hands off a batch when it reaches 64 events or when 500 ms
 * have passed since the last hand-off. Shutdown stops the worker, waits briefly, then flushes
 * whatever is left on the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    /// <summary>v11: strukturēts žurnāla notikums.</summary>
    public class SnLogEvent
    {
        /// <summary>
        /// The schema tag defaults here, and Emit fills TsUtc when it is empty.
        /// </summary>
        public string Schema = "snlog.v1";
        public string TsUtc;                 // ISO-8601 UTC, "o"
        public EventLevel Level;
        public EventClass Class;
        public string Component;
        public string Event;
        public string Site;
        public string CycleId;
        public string PathRel;
        public string EntityKind;
        public string Decision, DecisionId;
        public string ReasonCode;
        public string Result;
        public long DurationMs;
        public string PublishAttemptId;
        public string OtaSessionId;
        public string UiSnapshotId;
        public string IncidentId;
        public string CorrectionId;
        public Dictionary<string, object> Context;
    }

    /// <summary>
    /// Fona rinda: notikumi tiek krāti partijās un nodoti mākoņa rindai.
    /// </summary>
    public static class SnLogWriter
    {
        private static readonly ConcurrentQueue<SnLogEvent> _queue = new ConcurrentQueue<SnLogEvent>();
        private static readonly object _lifecycle = new object();
        /// <summary>
        /// Events beyond the queue cap are discarded. A batch is handed off at 64 events, or after
        /// 500 ms for a partial batch.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 20000;
        private const int BATCH_FLUSH_SIZE = 64;
        private const int BATCH_FLUSH_MS = 500;

        /// <summary>
        /// Volatile so the worker sees the stop flag promptly without taking a lock.
        /// </summary>
        private static volatile bool _running;
        private static Thread _worker;
        private static long _droppedCount = 0;
        private static long _writtenCount = 0;
        private static string _logRoot;

        public static void Init(string rootLogsDir)
        {
            lock (_lifecycle)
            {
                // Has no effect while the worker is running, so a second call with a different
                // directory is ignored.
                if (_running) return;
                _logRoot = rootLogsDir ?? "";
                _running = true;
                _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "SnLogWriter" };
                _worker.Start();
            }
        }

        public static void Shutdown()
        {
            // The flag is cleared under the lock so it cannot interleave with Init starting the
            // worker. Join waits at most 2 s; if the worker is still draining, both threads may
            // dequeue, and ConcurrentQueue gives each event to only one of them.
            lock (_lifecycle) { _running = false; }
            try { if (_worker != null) _worker.Join(2000); } catch { }
            FlushRemaining();
        }

        public static void Emit(SnLogEvent ev)
        {
            if (ev == null) return;
            // The time is stamped at emit time, not flush time, in round-trip "o" format, and a
            // TsUtc set by the caller is kept. The event object passed in is modified.
            if (string.IsNullOrEmpty(ev.TsUtc)) ev.TsUtc = DateTime.UtcNow.ToString("o");

            // The count check and Enqueue are separate steps, so concurrent emitters can slightly
            // exceed 20000. Events over the cap are discarded and counted in DroppedCount, so the
            // newest events are lost rather than the oldest.
            if (_queue.Count >= MAX_QUEUE_SIZE)
            {
                Interlocked.Increment(ref _droppedCount);
                return;
            }
            _queue.Enqueue(ev);
        }

        public static long DroppedCount => Interlocked.Read(ref _droppedCount);
        public static long WrittenCount => Interlocked.Read(ref _writtenCount);
        public static int QueueDepth => _queue.Count;

        private static void WorkerLoop()
        {
            var batch = new List<SnLogEvent>(BATCH_FLUSH_SIZE);
            var lastFlush = DateTime.UtcNow;
            int iter = 0;
            // After Shutdown clears _running, the loop keeps going until the queue is empty, so
            // already queued events are still handed off by the worker.
            while (_running || !_queue.IsEmpty)
            {
                try
                {
                    bool got = _queue.TryDequeue(out var ev);
                    // One event is taken per iteration. For example, with 130 events queued, two
                    // batches of 64 go out at once, and the last 2 go out once 500 ms have passed
                    // since the second hand-off.
                    if (got) batch.Add(ev);
                    if (batch.Count >= BATCH_FLUSH_SIZE || (batch.Count > 0 && (DateTime.UtcNow - lastFlush).TotalMilliseconds >= BATCH_FLUSH_MS))
                    {
                        FlushBatch(batch);
                        batch.Clear();
                        lastFlush = DateTime.UtcNow;
                    }
                    // The worker sleeps only when the queue is empty, so a backlog drains without
                    // pauses. When idle, an iteration takes about 50 ms, so the 50-iteration
                    // heartbeat fires roughly every 2.5 s.
                    if (!got) System.Threading.Thread.Sleep(50);

                    // Heartbeat ik pēc 50 iterācijām.
                    if (++iter >= 50) { iter = 0; try { CloudWorkerHealth.RecordHeartbeat("SnLogWriter"); } catch { } }
                }
                catch (Exception sweepEx)
                {
                    // Kļūda ciklā: žurnāls, fatal ieraksts, pauze un restarts.
                    try { FO.Log("SNLOG_WRITER_WORKER_FATAL ex_type=" + sweepEx.GetType().Name + " ex_msg=" + sweepEx.Message); } catch { }
                    try { CloudWorkerHealth.RecordFatal("SnLogWriter", sweepEx); } catch { }
                    try { Thread.Sleep(5000); } catch { }
                    try { CloudWorkerHealth.RecordRestart("SnLogWriter"); } catch { }
                    // After an error, the worker pauses 5 s and drops the current batch rather
                    // than retrying it. Those events are counted neither as written nor as
                    // dropped.
                    batch.Clear();
                    lastFlush = DateTime.UtcNow;
                }
            }
            FlushBatch(batch);
        }

        private static void FlushRemaining()
        {
            // Runs on the caller's thread and uses the same 64-event batching as the worker.
            var batch = new List<SnLogEvent>(BATCH_FLUSH_SIZE);
            while (_queue.TryDequeue(out var ev))
            {
                batch.Add(ev);
                if (batch.Count >= BATCH_FLUSH_SIZE) { FlushBatch(batch); batch.Clear(); }
            }
            if (batch.Count > 0) FlushBatch(batch);
        }

        private static void FlushBatch(List<SnLogEvent> batch)
        {
            if (batch.Count == 0) return;
            try
            {
                // WrittenCount grows only when EnqueueBatch returns normally. A batch that throws
                // is lost without being counted as dropped.
                SnLogCloudQueue.EnqueueBatch(batch);
                Interlocked.Add(ref _writtenCount, batch.Count);
            }
            catch { }
        }

        // ── JSON serializācija RFC 8259 bez bibliotēkām ─

        private static string SafeSite(string s)
        {
            // Every character other than a letter, digit, '-', '_' or '.' becomes '_', so "my
            // site/1" becomes "my_site_1".
            var c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
                if (!(char.IsLetterOrDigit(c[i]) || c[i] == '-' || c[i] == '_' || c[i] == '.')) c[i] = '_';
            return new string(c);
        }

        private static void AppendValue(StringBuilder sb, object v)
        {
            // Null, bools and the listed integer types are written bare. Double and float use the
            // invariant culture, so the decimal separator is always '.'. Other numeric types, such
            // as decimal or ulong, reach the last branch and are quoted as strings.
            if (v == null) { sb.Append("null"); return; }
            if (v is bool b) { sb.Append(b ? "true" : "false"); return; }
            if (v is int || v is long || v is short || v is byte) { sb.Append(v.ToString()); return; }
            if (v is double || v is float) { sb.Append(Convert.ToDouble(v).ToString(CultureInfo.InvariantCulture)); return; }
            // Keys are stringified and escaped, and values are written recursively through
            // AppendValue.
            if (v is IDictionary d)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"');
                    EscapeString(sb, e.Key?.ToString() ?? "");
                    sb.Append("\":");
                    AppendValue(sb, e.Value);
                }
                sb.Append('}');
                return;
            }
            // Strings are IEnumerable, so they are excluded here and reach the quoted branch
            // instead.
            if (v is IEnumerable en && !(v is string))
            {
                sb.Append('[');
                bool first = true;
                foreach (var x in en)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendValue(sb, x);
                }
                sb.Append(']');
                return;
            }
            // Everything else, including strings, is written as its ToString() inside quotes.
            sb.Append('"');
            EscapeString(sb, v.ToString());
            sb.Append('"');
        }

        private static void EscapeString(StringBuilder sb, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
        }
    }
}
