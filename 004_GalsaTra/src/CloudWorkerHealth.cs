/*
 * Holds the cloud log worker's health in static fields guarded by one lock and mirrors them to a
 * JSON file in the base directory's .sync folder. Each Record method updates state and calls
 * WriteIfDueLocked. That method writes at most once per coalescing interval, unless the call
 * forces a write or a critical change is pending. Init should run first: it restores the restart
 * and stall counters from the previous file and writes an initial snapshot. Stall detection and
 * recovery also create and delete a marker file, and they emit telemetry events after the lock is
 * released.
 */
using System.Text;

namespace GalsaTra;

public static class CloudWorkerHealth
{
    const int SCHEMA_VERSION = 1;
    public const string CloudWorkerName = "SnLogCloudQueue";
    public const string WriterWorkerName = "SnLogWriter";
    /// <summary>
    /// Minimum gap in milliseconds between routine health writes. After a write, non-critical
    /// updates within the next 60 seconds are held in memory only.
    /// </summary>
    public const int COALESCE_MS = 60_000;

    public static string HealthFile
    {
        get { return Path.Combine(Path.Combine(AppPaths.BaseDir, ".sync"), "cloud_worker_health.json"); }
    }
    public static string StallMarkerFile
    {
        get { return Path.Combine(Path.Combine(AppPaths.BaseDir, ".sync"), "cloud_stall_marker.txt"); }
    }
    public static string TransportCheckLastFile
    {
        get { return Path.Combine(Path.Combine(AppPaths.BaseDir, ".sync"), "transport_check_last.json"); }
    }

    /// <summary>
    /// Guards every static field below, and all writes to the health file happen while it is held.
    /// </summary>
    static readonly object _lock = new object();
    static string _installId = "";
    static string _workerName = CloudWorkerName;
    /// <summary>
    /// DateTime.MinValue means the event never happened, and it is serialized as an empty string.
    /// </summary>
    static DateTime _lastHeartbeatUtc = DateTime.MinValue;
    static DateTime _lastWriterHeartbeatUtc = DateTime.MinValue;
    static DateTime _lastSuccessfulPushUtc = DateTime.MinValue;
    static DateTime _lastFailedPushUtc = DateTime.MinValue;
    static DateTime _lastFatalUtc = DateTime.MinValue;
    static string _lastFatalMessage = "";
    static string _lastFatalExType = "";
    static long _restartCount = 0;
    static int _queueDepth = 0;
    static int _oldestPendingAgeSeconds = 0;
    static bool _isStalled = false;
    static DateTime _stallEnteredUtc = DateTime.MinValue;
    static long _stallEventsTotal = 0;
    static DateTime _lastWriteUtc = DateTime.MinValue;
    /// <summary>
    /// Set by any change that must reach disk promptly. It stays true after a failed write, so the
    /// next update retries regardless of the interval.
    /// </summary>
    static volatile bool _criticalUpdatePending = false;

    /// <summary>
    /// Sets the install id, makes sure the .sync folder exists and restores persisted counters. It
    /// then forces a first write so the file reflects this run.
    /// </summary>
    public static void Init(string installId)
    {
        lock (_lock)
        {
            _installId = installId ?? "";
            try { AppPaths.EnsureDir(Path.Combine(AppPaths.BaseDir, ".sync")); } catch { }
            LoadFromDisk();
            _criticalUpdatePending = true;
            WriteIfDueLocked(force: true);
        }
    }

    /// <summary>
    /// Writer heartbeats only update their own timestamp and never end a stall. Any other heartbeat
    /// records the worker name. If the worker was stalled, it clears the stall and deletes the
    /// marker file. Once the lock is released it emits a recovery event with the stall length in
    /// whole seconds: 90.7 seconds reports 90.
    /// </summary>
    public static void RecordHeartbeat(string workerName)
    {
        var now = DateTime.UtcNow;
        bool wasStalled = false;
        TimeSpan stallDuration = TimeSpan.Zero;
        lock (_lock)
        {
            if (string.Equals(workerName, WriterWorkerName, StringComparison.Ordinal))
            {
                _lastWriterHeartbeatUtc = now;
                WriteIfDueLocked(force: false);
                return;
            }
            if (!string.IsNullOrEmpty(workerName)) _workerName = workerName;
            _lastHeartbeatUtc = now;
            if (_isStalled)
            {
                wasStalled = true;
                stallDuration = now - _stallEnteredUtc;
                _isStalled = false;
                _criticalUpdatePending = true;
                try
                {
                    if (File.Exists(StallMarkerFile))
                        File.Delete(StallMarkerFile);
                }
                catch { }
            }
            WriteIfDueLocked(force: false);
        }
        if (wasStalled)
        {
            EmitSafe("cloud_worker_stall_recovered", workerName ?? _workerName,
                     new KeyValuePair<string, object>("stall_duration_seconds", (long)stallDuration.TotalSeconds));
        }
    }

    /// <summary>
    /// Routine update, written only when the coalescing interval has passed or a critical change is
    /// pending.
    /// </summary>
    public static void RecordPushSuccess()
    {
        lock (_lock)
        {
            _lastSuccessfulPushUtc = DateTime.UtcNow;
            WriteIfDueLocked(force: false);
        }
    }

    public static void RecordPushFailure()
    {
        lock (_lock)
        {
            _lastFailedPushUtc = DateTime.UtcNow;
            WriteIfDueLocked(force: false);
        }
    }

    /// <summary>
    /// A null exception is recorded as (null) for both message and type. The write is forced so the
    /// failure reaches disk immediately.
    /// </summary>
    public static void RecordFatal(string workerName, Exception ex)
    {
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(workerName)) _workerName = workerName;
            _lastFatalUtc = DateTime.UtcNow;
            _lastFatalMessage = ex == null ? "(null)" : (ex.Message ?? "");
            _lastFatalExType = ex == null ? "(null)" : ex.GetType().Name;
            _criticalUpdatePending = true;
            WriteIfDueLocked(force: true);
        }
    }

    /// <summary>
    /// Increments the restart counter, which LoadFromDisk carries over between runs, forces a write
    /// and returns the new value. For example, it returns 3 when the stored count was 2.
    /// </summary>
    public static long RecordRestart(string workerName)
    {
        long n;
        lock (_lock)
        {
            if (!string.IsNullOrEmpty(workerName)) _workerName = workerName;
            _restartCount++;
            n = _restartCount;
            _criticalUpdatePending = true;
            WriteIfDueLocked(force: true);
        }
        return n;
    }

    /// <summary>
    /// Only the first call in a stall enters it: it timestamps the stall, bumps the total and
    /// writes the marker as key=value lines. Later calls before a heartbeat change no state. The
    /// detection event is emitted on every call, outside the lock.
    /// </summary>
    public static void RecordStall(int gapSeconds)
    {
        lock (_lock)
        {
            if (!_isStalled)
            {
                _isStalled = true;
                _stallEnteredUtc = DateTime.UtcNow;
                _stallEventsTotal++;
                _criticalUpdatePending = true;
                try
                {
                    string body = "stalled_at_utc=" + DateTime.UtcNow.ToString("o") + "\n"
                                  + "gap_seconds=" + gapSeconds + "\n"
                                  + "worker=" + _workerName + "\n"
                                  + "install_id=" + _installId + "\n";
                    AppPaths.WriteAtomic(StallMarkerFile, body);
                }
                catch { }
                WriteIfDueLocked(force: true);
            }
        }
        EmitSafe("cloud_worker_stall_detected", _workerName,
                 new KeyValuePair<string, object>("gap_seconds", (long)gapSeconds),
                 new KeyValuePair<string, object>("last_heartbeat_utc",
                    _lastHeartbeatUtc == DateTime.MinValue ? "" : _lastHeartbeatUtc.ToString("o")));
    }

    /// <summary>
    /// Stores the latest queue figures as given, which reach disk on the next due write.
    /// </summary>
    public static void UpdateQueueStats(int depth, int oldestPendingAgeSeconds)
    {
        lock (_lock)
        {
            _queueDepth = depth;
            _oldestPendingAgeSeconds = oldestPendingAgeSeconds;
            WriteIfDueLocked(force: false);
        }
    }

    /// <summary>
    /// Forces an immediate write of the current state, regardless of the interval.
    /// </summary>
    public static void FlushNow()
    {
        lock (_lock)
        {
            _criticalUpdatePending = true;
            WriteIfDueLocked(force: true);
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock. UpdatedAtUtc is the time of this call, not the time of
    /// the last file write.
    /// </summary>
    public static HealthSnapshot Snapshot()
    {
        lock (_lock)
        {
            return new HealthSnapshot
            {
                SchemaVersion = SCHEMA_VERSION,
                InstallId = _installId,
                WorkerName = _workerName,
                LastHeartbeatUtc = _lastHeartbeatUtc,
                LastWriterHeartbeatUtc = _lastWriterHeartbeatUtc,
                LastSuccessfulPushUtc = _lastSuccessfulPushUtc,
                LastFailedPushUtc = _lastFailedPushUtc,
                LastFatalUtc = _lastFatalUtc,
                LastFatalMessage = _lastFatalMessage ?? "",
                LastFatalExType = _lastFatalExType ?? "",
                RestartCount = _restartCount,
                QueueDepth = _queueDepth,
                OldestPendingAgeSeconds = _oldestPendingAgeSeconds,
                IsStalled = _isStalled,
                StallEnteredUtc = _stallEnteredUtc,
                StallEventsTotal = _stallEventsTotal,
                UpdatedAtUtc = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Must be called with _lock held. With the 60-second interval, a routine write at t=0 means an
    /// update at t=30s is skipped, and the next routine update at t=60s or later writes.
    /// _lastWriteUtc and the pending flag change only after a successful write.
    /// </summary>
    static void WriteIfDueLocked(bool force)
    {
        var now = DateTime.UtcNow;
        bool due = force
                    || _criticalUpdatePending
                    || (now - _lastWriteUtc).TotalMilliseconds >= COALESCE_MS;
        if (!due) return;
        try
        {
            string json = SerializeSnapshot(now);
            AppPaths.WriteAtomic(HealthFile, json);
            _lastWriteUtc = now;
            _criticalUpdatePending = false;
        }
        catch { }
    }

    /// <summary>
    /// Builds the JSON by hand in a fixed field order. Strings go through EscJ, and unset
    /// timestamps become empty strings, not null.
    /// </summary>
    static string SerializeSnapshot(DateTime updatedAtUtc)
    {
        var sb = new StringBuilder(800);
        sb.Append('{');
        sb.Append("\"schema_version\":").Append(SCHEMA_VERSION).Append(',');
        sb.Append("\"install_id\":\"").Append(EscJ(_installId)).Append("\",");
        sb.Append("\"worker_name\":\"").Append(EscJ(_workerName)).Append("\",");
        sb.Append("\"last_heartbeat_utc\":\"").Append(IsoOrEmpty(_lastHeartbeatUtc)).Append("\",");
        sb.Append("\"last_writer_heartbeat_utc\":\"").Append(IsoOrEmpty(_lastWriterHeartbeatUtc)).Append("\",");
        sb.Append("\"last_successful_push_utc\":\"").Append(IsoOrEmpty(_lastSuccessfulPushUtc)).Append("\",");
        sb.Append("\"last_failed_push_utc\":\"").Append(IsoOrEmpty(_lastFailedPushUtc)).Append("\",");
        sb.Append("\"last_fatal_utc\":\"").Append(IsoOrEmpty(_lastFatalUtc)).Append("\",");
        sb.Append("\"last_fatal_message\":\"").Append(EscJ(_lastFatalMessage)).Append("\",");
        sb.Append("\"last_fatal_ex_type\":\"").Append(EscJ(_lastFatalExType)).Append("\",");
        sb.Append("\"restart_count\":").Append(_restartCount).Append(',');
        sb.Append("\"queue_depth\":").Append(_queueDepth).Append(',');
        sb.Append("\"oldest_pending_age_seconds\":").Append(_oldestPendingAgeSeconds).Append(',');
        sb.Append("\"is_stalled\":").Append(_isStalled ? "true" : "false").Append(',');
        sb.Append("\"stall_entered_utc\":\"").Append(IsoOrEmpty(_stallEnteredUtc)).Append("\",");
        sb.Append("\"stall_events_total\":").Append(_stallEventsTotal).Append(',');
        sb.Append("\"updated_at_utc\":\"").Append(updatedAtUtc.ToString("o")).Append('"');
        sb.Append('}');
        return sb.ToString();
    }

    static string IsoOrEmpty(DateTime t)
    {
        return t == DateTime.MinValue ? "" : t.ToString("o");
    }

    static string EscJ(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only the restart and stall totals survive across runs; timestamps, queue figures and stall
    /// state start fresh. A missing or unreadable file leaves the defaults, and a negative or
    /// absent value is ignored.
    /// </summary>
    static void LoadFromDisk()
    {
        try
        {
            string json = AppPaths.ReadOrNull(HealthFile);
            if (string.IsNullOrEmpty(json)) return;
            long rc = ExtractLongField(json, "restart_count");
            if (rc >= 0) _restartCount = rc;
            long se = ExtractLongField(json, "stall_events_total");
            if (se >= 0) _stallEventsTotal = se;
        }
        catch { }
    }

    /// <summary>
    /// Finds the first occurrence of the quoted key followed by a colon, skips spaces and tabs,
    /// then reads digits and minus signs. For "restart_count": 7 it returns 7. A quoted or missing
    /// value returns -1, which callers treat as absent.
    /// </summary>
    static long ExtractLongField(string json, string key)
    {
        try
        {
            string needle = "\"" + key + "\":";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return -1;
            int s = i + needle.Length;
            while (s < json.Length && (json[s] == ' ' || json[s] == '\t')) s++;
            int e = s;
            while (e < json.Length && (char.IsDigit(json[e]) || json[e] == '-')) e++;
            if (e <= s) return -1;
            long v;
            if (long.TryParse(json.Substring(s, e - s), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v))
                return v;
        }
        catch { }
        return -1;
    }

    /// <summary>
    /// Gathers the worker name and the extra pairs into one dictionary, where later pairs overwrite
    /// earlier keys. It maps the reason code to a level: fatal is Error, restart and stall
    /// detection are Warn, and everything else, including recovery, is Info. Logging failures are
    /// swallowed.
    /// </summary>
    static void EmitSafe(string reasonCode, string? workerName, params KeyValuePair<string, object>[]? kvs)
    {
        try
        {
            var dict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(workerName)) dict["worker_name"] = workerName;
            if (kvs != null)
            {
                foreach (var kv in kvs) dict[kv.Key] = kv.Value;
            }
            EventLevel lvl = EventLevel.Info;
            if (reasonCode == "cloud_worker_fatal") lvl = EventLevel.Error;
            else if (reasonCode == "cloud_worker_restarted" || reasonCode == "cloud_worker_stall_detected") lvl = EventLevel.Warn;
            SnLog.Emit("telemetry", reasonCode, EventClass.Observed, lvl, null, null, reasonCode, null, 0, dict);
        }
        catch { }
    }

    /// <summary>
    /// Plain copy of the health state returned by Snapshot. Timestamps equal to DateTime.MinValue
    /// mean the event never occurred.
    /// </summary>
    public class HealthSnapshot
    {
        public int SchemaVersion;
        public string InstallId;
        public string WorkerName;
        public DateTime LastHeartbeatUtc;
        public DateTime LastWriterHeartbeatUtc;
        public DateTime LastSuccessfulPushUtc;
        public DateTime LastFailedPushUtc;
        public DateTime LastFatalUtc;
        public string LastFatalMessage;
        public string LastFatalExType;
        public long RestartCount;
        public int QueueDepth;
        public int OldestPendingAgeSeconds;
        public bool IsStalled;
        public DateTime StallEnteredUtc;
        public long StallEventsTotal;
        public DateTime UpdatedAtUtc;
    }
}
