/*
 * Filters each incoming batch of log events through a consent-dependent redaction step, ranks the
 * surviving events by level, component and event name, and stages the batch in one of three
 * priority lanes unless that lane is already full. A single background thread started by Init
 * wakes every 15 seconds and records its health. About once a minute it drains a bounded number of
 * batches in P0, P1, generic, P2 order, building each JSON body by hand and POSTing it. A failed
 * batch goes back to the tail of its lane until its retry budget runs out, after which its events
 * count as dropped. Producers, the worker and status readers share static counters, per-reason
 * dictionaries guarded by _reasonLock, and last-flush timestamps. Shutdown signals the worker,
 * which makes one last drain pass before exiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// All state is static, so the whole process shares one set of lanes, one set of counters and
    /// at most one worker thread.
    /// </summary>
    public static class SnLogCloudQueue
    {
        // Cloud-push is OBSERVATION ONLY: these queues are just delivery staging and have
        // no bearing on the local log. Events dropped here still live in the local JSONL.
        private static readonly ConcurrentQueue<QueuedBatch> _batchQueue = new ConcurrentQueue<QueuedBatch>();

        private const int MAX_QUEUE = 5000;
        private const int BATCH_SIZE = 200;    // server cap per push
        // Drain tick on the single cloud worker.
        private const int WORKER_TICK_MS = 15000;
        /// <summary>
        /// Checked on every 15-second tick, so a push pass happens on about every fourth tick, at
        /// most once per minute in steady state.
        /// </summary>
        private const int PUSH_INTERVAL_MS = 60000;
        /// <summary>
        /// Total attempts per batch: the first and second failures requeue it, and the third
        /// failure drops it.
        /// </summary>
        private const int MAX_RETRIES = 3;

        // Priority lanes: protect operationally critical events from being drowned by debug volume.
        private const int P0_MAX_QUEUE = 4000;  // critical errors/watchdog/blocks
        /// <summary>
        /// Lane limits are stated in events but enforced in batches, by dividing by BATCH_SIZE in
        /// EnqueueBatch.
        /// </summary>
        private const int P1_MAX_QUEUE = 2000;  // operational events
        private const int P2_MAX_QUEUE = 1000;  // success heartbeats, debug, diagnostic

        /// <summary>
        /// Each lane is an independent FIFO; producers enqueue from any thread, and only the worker
        /// thread dequeues.
        /// </summary>
        private static readonly ConcurrentQueue<QueuedBatch> _batchQueueP0 = new ConcurrentQueue<QueuedBatch>();
        private static readonly ConcurrentQueue<QueuedBatch> _batchQueueP1 = new ConcurrentQueue<QueuedBatch>();
        private static readonly ConcurrentQueue<QueuedBatch> _batchQueueP2 = new ConcurrentQueue<QueuedBatch>();

        /// <summary>
        /// The numeric order encodes rank: a lower value means a higher priority, which
        /// ClassifyBatchPriority relies on when it compares with &lt;.
        /// </summary>
        public enum CloudPriority { P0_Critical = 0, P1_Operational = 1, P2_BestEffort = 2 }

        /// <summary>
        /// One staged unit: an already-redacted copy of the events plus retry bookkeeping. The same
        /// instance is requeued on failure, so its fields persist across attempts.
        /// </summary>
        private class QueuedBatch
        {
            public List<SnLogEvent> Events;
            public int Retries;
            /// <summary>
            /// Set once at enqueue and kept across requeues, so OldestPendingAgeSeconds reports
            /// time since first staging, not since the last attempt.
            /// </summary>
            public DateTime FirstEnqueuedUtc;
            /// <summary>
            /// Recorded on the batch; routing and requeueing use the queue reference passed along
            /// rather than this field.
            /// </summary>
            public CloudPriority Priority;
        }

        // Drop counters per priority
        private static long _droppedP0;
        private static long _droppedP1;
        private static long _droppedP2;

        // Number of batches to send per drain tick, per lane
        private const int P0_PER_TICK = 2;
        /// <summary>
        /// With 2 + 1 + 1 lane batches plus one generic batch, a single push pass sends at most
        /// five batches.
        /// </summary>
        private const int P1_PER_TICK = 1;
        private const int P2_PER_TICK = 1;

        // Counters
        private static long _queuedCount;
        /// <summary>
        /// Counts events, not batches, from both full-lane rejections and exhausted retries. Like
        /// _queuedCount, these totals are only ever increased.
        /// </summary>
        private static long _droppedCount;
        /// <summary>
        /// Events acknowledged with a 2xx response.
        /// </summary>
        private static long _pushedCount;
        /// <summary>
        /// Counts batches that used up their retries, unlike the event-based counters around it.
        /// </summary>
        private static long _failedCount;

        // P0 drop detection: volatile flag set when P0 events are dropped in the current cycle.
        private static volatile bool _p0DropSinceLastCheck;

        /// <summary>
        /// Recomputed from RemoteApi.BaseUrl on every access, so a changed base URL applies to the
        /// next push.
        /// </summary>
        private static string PushUrl { get { return RemoteApi.BaseUrl + "/logs/push.php"; } }

        // Consent gate. false (default): only error-class events leave the device, and only
        // numeric context. true: the full stream, pseudonymized.
        private static volatile bool _enabled = false;
        /// <summary>
        /// RedactForCloud reads this at enqueue time, so batches already staged keep the redaction
        /// that applied when they were enqueued.
        /// </summary>
        public static bool Enabled
        {
            get { return _enabled; }
            set
            {
                // Logs only on an actual change, so repeated sets with the same value are silent;
                // logging failures are swallowed.
                if (_enabled != value)
                {
                    try { FO.Log("SNLOG_CLOUD: telemetry consent=" + value + (value ? " (full, pseudonymized)" : " (errors only, no site/path)")); } catch { }
                }
                _enabled = value;
            }
        }

        // Live counters for the UI indicator and Settings telemetry health line.
        public static long QueuedCount  { get { return Interlocked.Read(ref _queuedCount); } }
        public static long DroppedCount { get { return Interlocked.Read(ref _droppedCount); } }
        public static long PushedCount  { get { return Interlocked.Read(ref _pushedCount); } }
        public static long FailedCount  { get { return Interlocked.Read(ref _failedCount); } }

        // ── Drain tracking (observability) ──
        // When the last successful push happened.
        public static DateTime LastSuccessfulFlushUtc { get { return _lastSuccessfulFlushUtc; } }
        // When the last failed attempt happened.
        public static DateTime LastFailedFlushUtc { get { return _lastFailedFlushUtc; } }
        // The last failure reason encountered (for diagnostics).
        public static string   LastFailureReason  { get { return _lastFailureReason ?? ""; } }

        // Why events were lost, so degradation is distinguishable from a non-working path.
        // Written under _reasonLock: a Dictionary is not thread-safe, and these are mutated
        // from the worker thread concurrently with the readers.
        private static readonly Dictionary<string, long> _failedByReason = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, long> _droppedByReason = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _reasonLock = new object();
        /// <summary>
        /// DateTime.MinValue means no push has succeeded, or failed for the sibling field, since
        /// startup.
        /// </summary>
        private static DateTime _lastSuccessfulFlushUtc = DateTime.MinValue;
        private static DateTime _lastFailedFlushUtc = DateTime.MinValue;
        private static string   _lastFailureReason  = "";

        /// <summary>
        /// Copies the counts under _reasonLock, so the caller gets a private dictionary it can
        /// enumerate while the worker keeps updating the live one.
        /// </summary>
        public static Dictionary<string, long> SnapshotFailedByReason()
        {
            Dictionary<string, long> snap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            lock (_reasonLock)
                foreach (KeyValuePair<string, long> kv in _failedByReason) snap[kv.Key] = kv.Value;
            return snap;
        }

        /// <summary>
        /// Same copying pattern as SnapshotFailedByReason, for events lost by reason.
        /// </summary>
        public static Dictionary<string, long> SnapshotDroppedByReason()
        {
            Dictionary<string, long> snap = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            lock (_reasonLock)
                foreach (KeyValuePair<string, long> kv in _droppedByReason) snap[kv.Key] = kv.Value;
            return snap;
        }

        // Number of batches still pending across all queues.
        public static int PendingBatches()
        {
            // Counts batches, not events. The four Count reads are separate, so under concurrent
            // enqueue or drain the sum is a momentary approximation.
            return _batchQueue.Count + _batchQueueP0.Count + _batchQueueP1.Count + _batchQueueP2.Count;
        }

        // Age (in seconds) of the oldest pending batch across all queues; 0 when empty, -1 on error.
        public static int OldestPendingAgeSeconds()
        {
            try
            {
                // MaxValue marks that nothing was found, since any queued batch has an earlier
                // timestamp.
                DateTime oldest = DateTime.MaxValue;
                // Enumerating a ConcurrentQueue walks a moment-in-time snapshot, so concurrent
                // enqueues or dequeues do not throw here.
                ConcurrentQueue<QueuedBatch>[] queues = { _batchQueue, _batchQueueP0, _batchQueueP1, _batchQueueP2 };
                for (int i = 0; i < queues.Length; i++)
                    foreach (QueuedBatch qb in queues[i])
                        if (qb != null && qb.FirstEnqueuedUtc < oldest) oldest = qb.FirstEnqueuedUtc;
                if (oldest == DateTime.MaxValue) return 0;
                // The cast truncates: a batch staged 59.9 seconds ago reports 59.
                return (int)(DateTime.UtcNow - oldest).TotalSeconds;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Records one failed attempt by reason. The retry path passes reasons prefixed with
        /// retry_, so transient and final failures are tallied under different keys.
        /// </summary>
        private static void TrackFailure(string reason)
        {
            string r = string.IsNullOrEmpty(reason) ? "unknown" : reason;
            lock (_reasonLock)
            {
                long cur;
                // A missing key leaves cur at 0, so the first occurrence stores 1.
                _failedByReason.TryGetValue(r, out cur);
                _failedByReason[r] = cur + 1L;
            }
            // These two fields are written outside the lock; readers see them through
            // LastFailedFlushUtc and LastFailureReason.
            _lastFailedFlushUtc = DateTime.UtcNow;
            _lastFailureReason = r;
        }

        // Record events lost because a queue was full or retries were exhausted.
        private static void TrackDrop(string reason, int eventCount)
        {
            // Null or empty reasons are folded into unknown, so every drop is tallied under some
            // key.
            string r = string.IsNullOrEmpty(reason) ? "unknown" : reason;
            lock (_reasonLock)
            {
                long cur;
                _droppedByReason.TryGetValue(r, out cur);
                // Adds the event count rather than 1, so these totals line up with DroppedCount;
                // for example, a full P1 lane rejecting a 150-event batch adds 150 under
                // queue_full_p1_operational.
                _droppedByReason[r] = cur + eventCount;
            }
        }

        private static void TrackSuccess()
        {
            _lastSuccessfulFlushUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Manual reset: once Shutdown sets it, it stays signaled, so every later wait in the
        /// worker returns at once until Init resets it.
        /// </summary>
        private static readonly ManualResetEvent _stopEvt = new ManualResetEvent(false);
        /// <summary>
        /// Serializes Init and Shutdown, so two concurrent Init calls cannot start two workers; it
        /// also guards the read-and-clear of the P0 drop flag.
        /// </summary>
        private static readonly object _lifecycle = new object();
        /// <summary>
        /// Loop condition for WorkerLoop; it is volatile so the worker sees the write from Shutdown
        /// without taking a lock.
        /// </summary>
        private static volatile bool _running;
        private static Thread _worker;

        /// <summary>
        /// Does nothing while a worker is running, so a second call starts no second thread. The
        /// thread is a background thread and does not keep the process alive.
        /// </summary>
        public static void Init()
        {
            lock (_lifecycle)
            {
                if (_running) return;
                // Clears any signal left by an earlier Shutdown; without this, a restarted worker
                // would see the event set on its first wait and exit immediately.
                try { _stopEvt.Reset(); } catch { }
                _running = true;
                _worker = new Thread(WorkerLoop);
                _worker.IsBackground = true;
                _worker.Name = "SnLogCloudQueue";
                _worker.Start();
            }
        }

        /// <summary>
        /// Clears _running and signals the stop event but does not wait for the worker. The worker
        /// notices on its current wait, leaves the loop and runs one final TryPushAll on its own
        /// thread.
        /// </summary>
        public static void Shutdown()
        {
            lock (_lifecycle) _running = false;
            try { _stopEvt.Set(); } catch { }
        }

        // Classifies a single event into a priority level.
        // Uses component + event name patterns; does not rely on log level alone.
        private static CloudPriority ClassifyPriority(SnLogEvent ev)
        {
            // Null events fall into the lowest lane instead of throwing.
            if (ev == null) return CloudPriority.P2_BestEffort;

            // Error/critical level → always P0
            if (ev.Level == EventLevel.Error || ev.Level == EventLevel.Critical)
                return CloudPriority.P0_Critical;

            // Matching is case-insensitive through these lower-cased copies and uses substrings
            // for names, so fail also matches failed or failover. The P0 test runs before the P2
            // test, so component ui with an event name containing blocked still lands in P0.
            string comp = (ev.Component ?? "").ToLowerInvariant();
            string name = (ev.Event ?? "").ToLowerInvariant();

            // P0_Critical: operational safety events that caused an incident/block
            if (comp == "errors" || comp == "safety" || comp == "transport" ||
                comp == "watchdog" || comp == "integrity" || comp == "conflict" ||
                comp == "incident" || comp == "ota" ||
                name.Contains("cloud_worker_fatal") || name.Contains("cloud_worker_restarted") ||
                name.Contains("fail") || name.Contains("blocked") || name.Contains("perimeter") ||
                name.Contains("data_loss") || name.Contains("rollback"))
                return CloudPriority.P0_Critical;

            // P2_BestEffort: UI events, success heartbeats, diagnostics
            if (comp == "ui" || comp == "diagnostic" || comp == "diag" ||
                comp == "hosting_metrics" || comp == "watcher_dirty" ||
                comp == "telemetry" || comp == "heartbeat")
                return CloudPriority.P2_BestEffort;

            // Anything not matched above, for example component sync with event file_uploaded, is
            // operational.
            return CloudPriority.P1_Operational;
        }

        // Determines the dominant priority for a batch by inspecting all events.
        // A batch is as high-priority as its highest-priority event.
        private static CloudPriority ClassifyBatchPriority(List<SnLogEvent> events)
        {
            // Null or empty input counts as best effort; EnqueueBatch never passes an empty list
            // here.
            if (events == null || events.Count == 0) return CloudPriority.P2_BestEffort;
            CloudPriority best = CloudPriority.P2_BestEffort;
            foreach (SnLogEvent ev in events)
            {
                CloudPriority p = ClassifyPriority(ev);
                // Lower enum value means higher priority.
                if (p < best) best = p;
                // Stops early once P0 is seen; for example, one error among 199 debug events sends
                // the whole batch to the P0 lane.
                if (best == CloudPriority.P0_Critical) break; // no need to scan further
            }
            return best;
        }

        /// <summary>
        /// Entry point for producers, callable from any thread. Redaction happens before staging,
        /// so consent is applied at enqueue time and staged batches hold only redacted copies.
        /// </summary>
        public static void EnqueueBatch(List<SnLogEvent> events)
        {
            if (events == null || events.Count == 0) return;

            // A new list of new event objects is built; the caller's list and events are neither
            // stored nor modified.
            List<SnLogEvent> list = new List<SnLogEvent>(events.Count);
            foreach (SnLogEvent e in events)
            {
                if (e == null) continue;
                // Returns null for events removed by the consent gate, the Local level, the
                // watcher rule or noise suppression.
                SnLogEvent red = RedactForCloud(e);
                if (red != null) list.Add(red);
            }
            // If every event was filtered out, nothing is staged and no counter changes.
            if (list.Count == 0) return;

            // Determine priority of this batch
            CloudPriority priority = ClassifyBatchPriority(list);

            // Route to the correct priority lane
            ConcurrentQueue<QueuedBatch> targetQueue;
            int maxSize;
            // The default branch covers P2, so any value other than P0 or P1 is treated as best
            // effort.
            switch (priority)
            {
                case CloudPriority.P0_Critical:
                    targetQueue = _batchQueueP0;
                    maxSize = P0_MAX_QUEUE;
                    break;
                case CloudPriority.P1_Operational:
                    targetQueue = _batchQueueP1;
                    maxSize = P1_MAX_QUEUE;
                    break;
                default:
                    targetQueue = _batchQueueP2;
                    maxSize = P2_MAX_QUEUE;
                    break;
            }

            // Backpressure: if the target lane is full, discard this batch.
            if (targetQueue.Count >= maxSize / BATCH_SIZE)
            {
                // The check counts batches: maxSize / BATCH_SIZE gives 4000/200 = 20 P0 batches,
                // 2000/200 = 10 P1 and 1000/200 = 5 P2, whatever the size of each staged batch. A
                // rejected batch is counted in events.
                Interlocked.Add(ref _droppedCount, list.Count);
                // Only P0 drops raise the flag that CheckAndResetP0DropFlag reports.
                if (priority == CloudPriority.P0_Critical) { Interlocked.Add(ref _droppedP0, list.Count); _p0DropSinceLastCheck = true; }
                else if (priority == CloudPriority.P1_Operational) Interlocked.Add(ref _droppedP1, list.Count);
                else Interlocked.Add(ref _droppedP2, list.Count);
                // Reason keys come from the lower-cased enum name, for example
                // queue_full_p0_critical.
                TrackDrop("queue_full_" + priority.ToString().ToLowerInvariant(), list.Count);
                return;
            }

            targetQueue.Enqueue(new QueuedBatch { Events = list, Retries = 0, FirstEnqueuedUtc = DateTime.UtcNow, Priority = priority });
            // Counted only after a successful enqueue, so QueuedCount is the running total of
            // staged events, including those later pushed or dropped.
            Interlocked.Add(ref _queuedCount, list.Count);
        }

        public static long DroppedP0Count { get { return Interlocked.Read(ref _droppedP0); } }
        public static long DroppedP1Count { get { return Interlocked.Read(ref _droppedP1); } }
        public static long DroppedP2Count { get { return Interlocked.Read(ref _droppedP2); } }
        /// <summary>
        /// Lane depths in batches, read directly from the queues.
        /// </summary>
        public static int  QueuedP0Batches { get { return _batchQueueP0.Count; } }
        public static int  QueuedP1Batches { get { return _batchQueueP1.Count; } }
        public static int  QueuedP2Batches { get { return _batchQueueP2.Count; } }

        /// <summary>
        /// Returns whether any P0 batch was rejected since the previous call and clears the flag,
        /// so a drop episode is reported to the first caller that checks.
        /// </summary>
        public static bool CheckAndResetP0DropFlag()
        {
            lock (_lifecycle)
            {
                bool flag = _p0DropSinceLastCheck;
                _p0DropSinceLastCheck = false;
                return flag;
            }
        }

        // Applies the current consent (Enabled). The two-argument variant takes the
        // consent decision explicitly.
        private static SnLogEvent RedactForCloud(SnLogEvent src) { return RedactForCloud(src, _enabled); }

        /// <summary>
        /// Returns a new event or null. Filters run in this order: non-error levels without
        /// consent, the Local level, the case-sensitive watcher/watcher_dirty pair, then the noise
        /// list for non-error levels. For example, a Warn heartbeat with consent is dropped by the
        /// noise list, while an Error heartbeat passes.
        /// </summary>
        internal static SnLogEvent RedactForCloud(SnLogEvent src, bool consent)
        {
            if (src == null) return null;

            // Without active-consent only error-class events are sent.
            if (!consent && src.Level != EventLevel.Error && src.Level != EventLevel.Critical) return null;

            // Local-only levels never go to the cloud.
            if (src.Level == EventLevel.Local) return null;

            // watcher_dirty never goes to the cloud.
            if (src.Component == "watcher" && src.Event == "watcher_dirty") return null;

            // Noise suppression: for non-error levels only.
            // Errors with these event names remain cloud-visible.
            if (src.Level != EventLevel.Error && src.Level != EventLevel.Critical &&
                !string.IsNullOrEmpty(src.Event) && _cloudDropEvents.Contains(src.Event))
                return null;

            // Copies field by field into a fresh object. Site and PathRel go through
            // TelemetryPseudonym only with consent and are null without it; ids, codes and
            // durations are copied unchanged, and with consent Decision and Result are replaced by
            // their Scrub forms afterwards.
            SnLogEvent dst = new SnLogEvent
            {
                Schema = src.Schema,
                TsUtc = src.TsUtc,
                Level = src.Level,
                Class = src.Class,
                Component = src.Component,
                Event = src.Event,
                // Consent given: full context, but pseudonymized rather than plaintext.
                // Consent revoked: NEITHER field is sent.
                Site       = !consent || string.IsNullOrEmpty(src.Site) ? null : TelemetryPseudonym.Site(src.Site),
                CycleId    = src.CycleId,
                PathRel    = !consent || string.IsNullOrEmpty(src.PathRel) ? null : TelemetryPseudonym.PathRel(src.PathRel),
                EntityKind = src.EntityKind,
                Decision   = consent ? src.Decision : null,
                DecisionId = src.DecisionId,
                ReasonCode = src.ReasonCode,
                Result     = consent ? src.Result : null,
                DurationMs = src.DurationMs,
                PublishAttemptId = src.PublishAttemptId,
                OtaSessionId     = src.OtaSessionId,
                UiSnapshotId     = src.UiSnapshotId,
                IncidentId       = src.IncidentId,
                CorrectionId     = src.CorrectionId,
            };

            // A null source context stays null on the copy; an empty one becomes an empty
            // dictionary, which AppendEventJson then leaves out.
            if (src.Context != null)
            {
                dst.Context = new Dictionary<string, object>(src.Context.Count);
                foreach (KeyValuePair<string, object> kv in src.Context)
                {
                    // The blocked-key match is case-insensitive through this lower-cased copy, but
                    // kept entries are stored under the original key.
                    string k = (kv.Key ?? "").ToLowerInvariant();
                    // These keys are removed whether or not consent is given.
                    if (k == "password" || k == "pa_enc" || k == "dpapi" || k == "secret" || k == "token" || k == "content" || k == "body" || k == "file_content")
                        continue;

                    // Without consent only bool and the listed integer and floating types pass;
                    // strings, decimals, nested collections and nulls are dropped. With consent
                    // every remaining value goes to TelemetryPseudonym.ForKey with the lower-cased
                    // key.
                    if (!consent)
                    {
                        // No active-consent: numeric values only, nothing string-shaped (remote path, file names, etc.)
                        if (kv.Value is bool || kv.Value is int || kv.Value is long || kv.Value is short || kv.Value is byte ||
                            kv.Value is double || kv.Value is float)
                            dst.Context[kv.Key] = kv.Value;
                        continue;
                    }
                    // active-consent: values pseudonymized per key
                    dst.Context[kv.Key] = TelemetryPseudonym.ForKey(k, kv.Value, 0);
                }
            }

            // Only consented events keep their decision/result, scrubbed.
            if (consent) { dst.Decision = TelemetryPseudonym.Scrub(dst.Decision); dst.Result = TelemetryPseudonym.Scrub(dst.Result); }

            return dst;
        }

        // ----- JSON (no external dependencies, like RemoteApi) -----

        internal static string BuildPushJson(List<SnLogEvent> events)
        {
            // Builds an object with gate, app_version, ts_batch_utc and count, followed by the
            // events array; two events give count 2 and an array of two objects.
            StringBuilder sb = new StringBuilder(4096);
            sb.Append('{');
            sb.Append("\"gate\":\""); EscapeJson(sb, GetGateId()); sb.Append("\",");
            sb.Append("\"app_version\":\""); EscapeJson(sb, GetAppVersion()); sb.Append("\",");
            // The round-trip format o gives an ISO 8601 UTC time for when the body was built. A
            // retry rebuilds it, so the value reflects that attempt, not the first enqueue.
            sb.Append("\"ts_batch_utc\":\""); sb.Append(DateTime.UtcNow.ToString("o")); sb.Append("\",");
            // count mirrors the list length; a null list gives 0 and an empty events array.
            sb.Append("\"count\":"); sb.Append(events != null ? events.Count : 0); sb.Append(',');
            sb.Append("\"events\":[");
            if (events != null)
            {
                for (int i = 0; i < events.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    AppendEventJson(sb, events[i]);
                }
            }
            sb.Append("]}");
            return sb.ToString();
        }

        // ----- Workers -----

        // Wire headers sent with every push, without altering the JSON payload.
        internal static Dictionary<string, string> WireHeaders()
        {
            // Sends the same Install-ID that goes into the gate field of the body, as a header as
            // well.
            Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            h["X-GalsaTra-Gate"] = GetGateId();
            return h;
        }

        /// <summary>
        /// Runs on the single worker thread. Each iteration waits up to one tick on the stop event,
        /// records health, and pushes once the interval has elapsed; any exception from that body
        /// is caught so the thread keeps looping.
        /// </summary>
        private static void WorkerLoop()
        {
            // Starting at now delays the first push until a full interval after Init.
            DateTime lastPush = DateTime.UtcNow;

            while (_running)
            {
                try
                {
                    // True means Shutdown signaled; false means the 15-second timeout elapsed and
                    // this is a normal tick.
                    if (_stopEvt.WaitOne(WORKER_TICK_MS)) break;

                    // Liveness heartbeat: updates CloudWorkerHealth on each tick.
                    try { CloudWorkerHealth.RecordHeartbeat("SnLogCloudQueue"); } catch { }
                    // Queue depth and oldest age are reported on every tick, including ticks that
                    // do not push.
                    try { CloudWorkerHealth.UpdateQueueStats(PendingBatches(), OldestPendingAgeSeconds()); } catch { }

                    DateTime now = DateTime.UtcNow;
                    if ((now - lastPush).TotalMilliseconds >= PUSH_INTERVAL_MS)
                    {
                        // Marked before the push, so the interval runs from the start of one pass
                        // to the start of the next.
                        lastPush = now;
                        TryPushAll();
                    }
                }
                catch (Exception ex)
                {
                    // Worker resilience: log + mark fatal + wait before restart
                    try { FO.Log("SNLOG_CLOUD_WORKER_FATAL ex_type=" + ex.GetType().Name + " ex_msg=" + ex.Message); } catch { }
                    try { CloudWorkerHealth.RecordFatal("SnLogCloudQueue", ex); } catch { }

                    // Emit structured operational event for observability
                    try
                    {
                        // After the fatal log and health record, a structured event carries the
                        // worker name and exception details into the regular log stream.
                        Dictionary<string, object> ctx = new Dictionary<string, object>
                        {
                            { "worker_name", "SnLogCloudQueue" },
                            { "ex_type", ex.GetType().Name },
                            { "ex_message", ex.Message ?? "" }
                        };
                        // If this event reaches EnqueueBatch, its Error level places it in P0.
                        SnLog.Emit("telemetry", "cloud_worker_fatal", EventClass.Observed, EventLevel.Error, null, null, "cloud_worker_fatal", null, 0, ctx);
                    }
                    catch { }

                    // Wait before restarting to avoid tight loop on persistent error
                    try { if (_stopEvt.WaitOne(5000)) break; } catch { }

                    // Restart: reset loop state so next iteration is clean
                    long rc = 0L;
                    // rc stays 0 if recording the restart fails; downtime_ms reports the 5000 ms
                    // pause above.
                    try { rc = CloudWorkerHealth.RecordRestart("SnLogCloudQueue"); } catch { }

                    // Emit restart event
                    try
                    {
                        Dictionary<string, object> ctx = new Dictionary<string, object>
                        {
                            { "worker_name", "SnLogCloudQueue" },
                            { "restart_count", rc },
                            { "downtime_ms", 5000 }
                        };
                        // Warn level alone would not be P0, but the event name
                        // cloud_worker_restarted matches a P0 pattern in ClassifyPriority.
                        SnLog.Emit("telemetry", "cloud_worker_restarted", EventClass.Observed, EventLevel.Warn, null, null, "cloud_worker_restarted", null, 0, ctx);
                    }
                    catch { }

                    // Backdating by one interval makes the next tick pass the elapsed check, so
                    // the first push comes one 15-second tick after the pause instead of a minute
                    // later.
                    lastPush = DateTime.UtcNow.AddMilliseconds(-PUSH_INTERVAL_MS); // force immediate push on restart
                }
            }
            // Final drain once the loop ends. It sends at most one pass worth of batches, and
            // anything left stays in the in-memory lanes.
            try { TryPushAll(); } catch { }
        }

        // Drain priority order: P0 first (up to 2 batches/tick), then P1, the generic queue, then P2.
        private static void TryPushAll()
        {
            int drained = 0;

            // P0: up to P0_PER_TICK batches
            drained += DrainPriorityQueue(_batchQueueP0, P0_PER_TICK);

            // P1: up to P1_PER_TICK batch
            drained += DrainPriorityQueue(_batchQueueP1, P1_PER_TICK);

            // The generic queue gets one batch per tick, after P0/P1.
            QueuedBatch b;
            // The generic lane gets one batch per pass, between P1 and P2, and its failures
            // requeue into the same generic lane.
            if (_batchQueue.TryDequeue(out b))
            {
                string reason;
                bool ok = TryPushWithReason(b, out reason);
                HandlePushResult(b, ok, reason, _batchQueue);
                drained++;
            }

            // P2: small leftover after P0+P1
            drained += DrainPriorityQueue(_batchQueueP2, P2_PER_TICK);
        }

        /// <summary>
        /// Sends up to maxBatches and stops early when the lane is empty, returning the number of
        /// attempts, successful or not. A failed batch goes to the tail, so in a lane holding a
        /// single batch the P0 loop can try it twice in one pass.
        /// </summary>
        private static int DrainPriorityQueue(ConcurrentQueue<QueuedBatch> queue, int maxBatches)
        {
            int sent = 0;
            QueuedBatch b;
            while (sent < maxBatches && queue.TryDequeue(out b))
            {
                string reason;
                bool ok = TryPushWithReason(b, out reason);
                HandlePushResult(b, ok, reason, queue);
                sent++;
            }
            return sent;
        }

        /// <summary>
        /// Settles one attempt. Success adds the batch's events to the pushed total; failure either
        /// requeues the same instance or, on the third failure, counts its events as dropped.
        /// </summary>
        private static void HandlePushResult(QueuedBatch b, bool ok, string failReason, ConcurrentQueue<QueuedBatch> requeueTarget)
        {
            if (!ok)
            {
                // Retries counts failed attempts: with MAX_RETRIES = 3, failures 1 and 2 requeue
                // and the third reaches the else branch.
                b.Retries++;
                if (b.Retries < MAX_RETRIES)
                {
                    // Goes to the tail of the lane it came from, behind any batches staged since.
                    requeueTarget.Enqueue(b);
                    TrackFailure("retry_" + (failReason ?? "unknown"));
                }
                else
                {
                    // A final failure is recorded twice: as a drop of its events under
                    // max_retries_exhausted_ plus the reason, and as one failure under the bare
                    // reason.
                    Interlocked.Add(ref _droppedCount, b.Events.Count);
                    Interlocked.Increment(ref _failedCount);
                    TrackDrop("max_retries_exhausted_" + (failReason ?? "unknown"), b.Events.Count);
                    TrackFailure(failReason ?? "unknown");
                }
                // Track transport-level failures for the watchdog.
                try { CloudWorkerHealth.RecordPushFailure(); } catch { }
            }
            else
            {
                // Counts events, not batches.
                Interlocked.Add(ref _pushedCount, b.Events.Count);
                TrackSuccess();
                try { CloudWorkerHealth.RecordPushSuccess(); } catch { }
            }
        }

        // Same as TryPush but reports WHY it failed so the outcome is classifiable
        // downstream (HTTP code vs network error).
        private static bool TryPushWithReason(QueuedBatch b, out string reason)
        {
            // Stays null on success; every failing path sets a reason.
            reason = null;
            try
            {
                bool ok = TryPush(b);
                // Reached only when GetResponse returned a status outside 200–299. HttpWebRequest
                // normally raises error statuses as WebException, so most HTTP errors arrive
                // through the handler below.
                if (!ok) reason = "http_non_2xx_or_empty_response";
                return ok;
            }
            catch (WebException wex)
            {
                // Status names the transport outcome, such as ProtocolError, Timeout or
                // NameResolutionFailure; an HTTP 503 gives webexception_ProtocolError_http_503.
                reason = "webexception_" + wex.Status.ToString();
                try
                {
                    HttpWebResponse hr = wex.Response as HttpWebResponse;
                    if (hr != null) reason += "_http_" + ((int)hr.StatusCode).ToString();
                }
                catch { }
                OTAUtil.CloseQuietly(wex);
                return false;
            }
            catch (Exception ex)
            {
                // Any other exception, including one thrown while building the body, becomes
                // exception_ plus the type name, for example exception_IOException.
                reason = "exception_" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// Builds the body, POSTs it, and returns true only for a 2xx status; network errors and
        /// most HTTP errors surface as exceptions for TryPushWithReason to classify.
        /// </summary>
        private static bool TryPush(QueuedBatch b)
        {
            // Adds TLS 1.2 to the process-wide ServicePointManager setting on every push without
            // removing other enabled protocols; a failure to set it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            // The JSON is rebuilt on each attempt, so retries carry a fresh ts_batch_utc but the
            // same redacted events.
            byte[] body = Encoding.UTF8.GetBytes(BuildPushJson(b.Events));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(PushUrl);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // Uses the UTF-8 byte count, not the string length, so non-ASCII text is sized
            // correctly.
            req.ContentLength = body.Length;
            // Timeout covers GetRequestStream and GetResponse, and ReadWriteTimeout covers stream
            // reads and writes; both are 20 seconds.
            req.Timeout = 20000;
            req.ReadWriteTimeout = 20000;
            req.UserAgent = "GalsaTra/" + GetAppVersion();
            foreach (KeyValuePair<string, string> kv in WireHeaders())
            {
                // A header the framework rejects is skipped rather than failing the push.
                try { req.Headers.Add(kv.Key, kv.Value); } catch { }
            }

            using (Stream rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                bool ok = (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
                resp.Close();
                return ok;
            }
        }

        // ----- Identity / version helpers -----

        // The gate ID is the per-installation Install-ID, not the machine name.
        private static string GetGateId()
        {
            // Any exception yields the literal unknown, so every push still carries a gate value.
            try { return InstallId.GetOrCreate(); } catch { return "unknown"; }
        }

        /// <summary>
        /// Returns the machine name with each character outside A–Z, a–z, 0–9, dot, dash and
        /// underscore replaced by an underscore, so a space becomes an underscore; an empty name or
        /// a failure gives unknown.
        /// </summary>
        private static string GetGateName()
        {
            try
            {
                string raw = Environment.MachineName ?? "";
                if (string.IsNullOrEmpty(raw)) return "unknown";
                StringBuilder sb = new StringBuilder(raw.Length);
                foreach (char c in raw)
                {
                    if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_') sb.Append(c);
                    else sb.Append('_');
                }
                return sb.ToString();
            }
            catch { return "unknown"; }
        }

        private static string GetAppVersion()
        {
            try { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
            catch { return "0.0.0"; }
        }

        // ----- JSON serialization -----

        private static void AppendEventJson(StringBuilder sb, SnLogEvent ev)
        {
            // The six core fields are always written, with null written as an empty string.
            // Optional string fields are left out when null or empty, and duration_ms only when
            // positive; first decides whether a comma is needed.
            sb.Append('{');
            bool first = true;
            Append(sb, ref first, "schema", ev.Schema);
            Append(sb, ref first, "ts_utc", ev.TsUtc);
            // Level is written upper-case and class lower-case, both from their enum names.
            Append(sb, ref first, "level", ev.Level.ToString().ToUpperInvariant());
            Append(sb, ref first, "class", ev.Class.ToString().ToLowerInvariant());
            Append(sb, ref first, "component", ev.Component);
            Append(sb, ref first, "event", ev.Event);
            if (!string.IsNullOrEmpty(ev.Site)) Append(sb, ref first, "site", ev.Site);
            if (!string.IsNullOrEmpty(ev.CycleId)) Append(sb, ref first, "cycle_id", ev.CycleId);
            if (!string.IsNullOrEmpty(ev.PathRel)) Append(sb, ref first, "path_rel", ev.PathRel);
            if (!string.IsNullOrEmpty(ev.EntityKind)) Append(sb, ref first, "entity_kind", ev.EntityKind);
            if (!string.IsNullOrEmpty(ev.Decision)) Append(sb, ref first, "decision", ev.Decision);
            if (!string.IsNullOrEmpty(ev.DecisionId)) Append(sb, ref first, "decision_id", ev.DecisionId);
            if (!string.IsNullOrEmpty(ev.ReasonCode)) Append(sb, ref first, "reason_code", ev.ReasonCode);
            if (!string.IsNullOrEmpty(ev.Result)) Append(sb, ref first, "result", ev.Result);
            if (ev.DurationMs > 0) AppendNum(sb, ref first, "duration_ms", ev.DurationMs);
            if (!string.IsNullOrEmpty(ev.PublishAttemptId)) Append(sb, ref first, "publish_attempt_id", ev.PublishAttemptId);
            if (!string.IsNullOrEmpty(ev.OtaSessionId)) Append(sb, ref first, "ota_session_id", ev.OtaSessionId);
            if (!string.IsNullOrEmpty(ev.IncidentId)) Append(sb, ref first, "incident_id", ev.IncidentId);
            if (!string.IsNullOrEmpty(ev.CorrectionId)) Append(sb, ref first, "correction_id", ev.CorrectionId);
            // An empty context dictionary is left out entirely rather than written as an empty
            // object.
            if (ev.Context != null && ev.Context.Count > 0)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("\"context\":{");
                bool firstCtx = true;
                foreach (KeyValuePair<string, object> kv in ev.Context)
                {
                    if (!firstCtx) sb.Append(',');
                    firstCtx = false;
                    sb.Append('"'); EscapeJson(sb, kv.Key); sb.Append("\":");
                    AppendValue(sb, kv.Value);
                }
                sb.Append('}');
            }
            sb.Append('}');
        }

        /// <summary>
        /// Writes a comma when needed, then the key and a quoted value. The key is appended
        /// unescaped, so callers pass fixed literal names, while the value is escaped and null
        /// becomes an empty string.
        /// </summary>
        private static void Append(StringBuilder sb, ref bool first, string k, string v)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"'); sb.Append(k); sb.Append("\":\"");
            EscapeJson(sb, v ?? "");
            sb.Append('"');
        }

        /// <summary>
        /// Writes the number unquoted, using the same comma handling as Append.
        /// </summary>
        private static void AppendNum(StringBuilder sb, ref bool first, string k, long v)
        {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('"'); sb.Append(k); sb.Append("\":"); sb.Append(v);
        }

        /// <summary>
        /// Recursive value writer. Order matters: dictionaries are tested before IEnumerable
        /// because they are enumerable too, and strings are excluded from the array case so they
        /// are quoted rather than split into characters.
        /// </summary>
        private static void AppendValue(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // Integer types use their default ToString and are written unquoted.
            if (v is int || v is long || v is short || v is byte) { sb.Append(v.ToString()); return; }
            // Floating values are converted through double with the invariant culture, so 1.5 is
            // always written 1.5 and never 1,5.
            if (v is double || v is float) { sb.Append(Convert.ToDouble(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (v is System.Collections.IDictionary)
            {
                System.Collections.IDictionary d = (System.Collections.IDictionary)v;
                sb.Append('{');
                bool first = true;
                foreach (System.Collections.DictionaryEntry kv in d)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append('"'); EscapeJson(sb, kv.Key != null ? kv.Key.ToString() : ""); sb.Append("\":");
                    AppendValue(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            // Lists and arrays become JSON arrays, with each element written recursively.
            if (v is System.Collections.IEnumerable && !(v is string))
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (System.Collections.IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendValue(sb, o);
                }
                sb.Append(']');
                return;
            }
            // Everything else, such as decimal, DateTime or Guid, is written as its ToString text
            // in quotes.
            sb.Append('"'); EscapeJson(sb, v.ToString()); sb.Append('"');
        }

        private static void EscapeJson(StringBuilder sb, string s)
        {
            // Null appends nothing, so the caller's surrounding quotes produce an empty string.
            if (s == null) return;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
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

        // ----- Noise suppression: events we don't want to push to the cloud -----
        // Only applies to non-error levels; errors remain cloud-visible.
        // These events still go to the LOCAL JSONL, but NOT to the cloud.
        private static readonly HashSet<string> _cloudDropEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "uncatalogued_reason_code",
            "load_remote_config_decommission_credentials_only",
            "layout_watchdog_tick_alive",
            "ui_state_derived",
            "ui_summary_aggregated",
            "heartbeat",
            "transport_check",
            "hosting_metrics_aggregate",
            "hosting_metrics_started",
            "network_probe",
            "network_probe_started",
            "ftp_connect_probe",
            "ftp_connect_probe_started",
        };
    }
}
