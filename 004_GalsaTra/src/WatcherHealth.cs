/*
 * Keeps per-site counters of file-watcher overflows, events and restarts in one shared dictionary
 * and turns them into a health state on demand. Event and restart counts live in a 60-second
 * tumbling window that rolls only when something is recorded or a snapshot is taken, while
 * overflows are cleared only by ResetForTests. Overflow and restart records are also appended to
 * watcher_events.tsv in the current runtime context's sync folder. Sites are created on first
 * mention, so GetSnapshot for an unknown site registers it and reports it Offline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    public class WatcherHealthSnapshot
    {
        public WatcherState State;
        public int OverflowCount;
        public int EventsLastWindow;
        public int StartStopCount;
        public DateTime LastEventUtc;
        public string Reason;
    }

    /// <summary>
    /// 7.5.36: Aggrega signal FileSystemWatcher per site: overflow events,
    /// event density, watcher restarts. Threshold pubblici per test override.
    /// 7.5.37: overflow e restart scritti anche su watcher_events.tsv.
    /// </summary>
    public static class WatcherHealth
    {
        // Threshold defaults — test override pubblici.
        public static int DegradedEventThreshold = 500;     // eventi/60s → Degraded
        /// <summary>
        /// Event density must exceed DegradedEventThreshold, while restarts need only reach this
        /// value.
        /// </summary>
        public static int DegradedStartStopThreshold = 3;   // restart/60s → Degraded

        private class SiteCounters
        {
            public int Overflow;
            public int Events;
            public int StartStop;
            public long WindowStartTick;
            public DateTime LastEventUtc;
            public bool Initialized;
        }

        /// <summary>
        /// Null site names share the empty-string key, and keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, SiteCounters> _sites =
            new Dictionary<string, SiteCounters>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _lock = new object();

        /// <summary>
        /// GetOrCreate takes _lock on its own, and callers take it again to change counters, always
        /// on the same lock object.
        /// </summary>
        private static SiteCounters GetOrCreate(string site)
        {
            lock (_lock)
            {
                SiteCounters c;
                if (!_sites.TryGetValue(site ?? "", out c))
                {
                    c = new SiteCounters { WindowStartTick = Environment.TickCount64 };
                    _sites[site ?? ""] = c;
                }
                return c;
            }
        }

        public static void RecordInitialized(string site)
        {
            var c = GetOrCreate(site);
            lock (_lock)
            {
                // Only this call lets the site leave Offline; it also stamps LastEventUtc.
                c.Initialized = true;
                c.LastEventUtc = DateTime.UtcNow;
            }
        }

        public static void RecordOverflow(string site)
        {
            var c = GetOrCreate(site);
            lock (_lock)
            {
                // Overflow is not windowed, so one overflow keeps the site in Overflow state until
                // ResetForTests.
                c.Overflow++;
            }
            try { AppendWatcherEvent(site, "overflow", "InternalBufferOverflow"); } catch { }
        }

        public static void RecordEvent(string site)
        {
            var c = GetOrCreate(site);
            lock (_lock)
            {
                RollWindowIfNeeded(c);
                c.Events++;
                c.LastEventUtc = DateTime.UtcNow;
            }
        }

        public static void RecordStartStop(string site)
        {
            var c = GetOrCreate(site);
            lock (_lock)
            {
                RollWindowIfNeeded(c);
                c.StartStop++;
            }
            try { AppendWatcherEvent(site, "start_stop", "watcher recycled"); } catch { }
        }

        /// <summary>
        /// Caller must hold _lock. The window is tumbling, not sliding: with the window starting at
        /// 0 s, 400 events before 59 s and 400 at 61 s leave 400, never 800. A roll resets Events
        /// and StartStop but not Overflow.
        /// </summary>
        private static void RollWindowIfNeeded(SiteCounters c)
        {
            long now = Environment.TickCount64;
            if (now - c.WindowStartTick >= 60000)
            {
                c.Events = 0;
                c.StartStop = 0;
                c.WindowStartTick = now;
            }
        }

        public static WatcherHealthSnapshot GetSnapshot(string site)
        {
            var c = GetOrCreate(site);
            var snap = new WatcherHealthSnapshot();
            lock (_lock)
            {
                RollWindowIfNeeded(c);
                snap.OverflowCount = c.Overflow;
                snap.EventsLastWindow = c.Events;
                snap.StartStopCount = c.StartStop;
                snap.LastEventUtc = c.LastEventUtc;

                // States are chosen in a fixed priority: Offline, then Overflow, then event
                // density, then restarts, then Clean. Example with the defaults: 501 events gives
                // Degraded and 500 does not; 3 restarts gives Degraded.
                if (!c.Initialized)
                {
                    snap.State = WatcherState.Offline;
                    snap.Reason = "watcher_not_initialized";
                    return snap;
                }
                if (c.Overflow > 0)
                {
                    snap.State = WatcherState.Overflow;
                    snap.Reason = "buffer_overflow_count=" + c.Overflow;
                    return snap;
                }
                if (c.Events > DegradedEventThreshold)
                {
                    snap.State = WatcherState.Degraded;
                    snap.Reason = "event_density_too_high=" + c.Events + "/60s";
                    return snap;
                }
                if (c.StartStop >= DegradedStartStopThreshold)
                {
                    snap.State = WatcherState.Degraded;
                    snap.Reason = "watcher_restarted_too_often=" + c.StartStop + "/60s";
                    return snap;
                }
                snap.State = WatcherState.Clean;
                snap.Reason = "";
            }
            return snap;
        }

        public static void ResetForTests()
        {
            lock (_lock)
            {
                _sites.Clear();
            }
        }

        // 7.5.37 canonical writer: AppendWatcherEvent v1.
        // Persiste watcher events per audit timeline. Path:
        // <SyncDir>/watcher_events.tsv (via ProjectRuntimeContextRegistry.Current).
        // Best-effort: silent return se runtime context non configurato.
        private static void AppendWatcherEvent(string site, string eventType, string detail)
        {
            // Writes go to whichever runtime context is current, not one tied to the site, which
            // is only a column. With no context or an empty SyncDir nothing is written.
            var runtimeCtx = ProjectRuntimeContextRegistry.Current;
            if (runtimeCtx == null || string.IsNullOrEmpty(runtimeCtx.SyncDir)) return;
            try
            {
                if (!Directory.Exists(runtimeCtx.SyncDir)) Directory.CreateDirectory(runtimeCtx.SyncDir);
                string file = Path.Combine(runtimeCtx.SyncDir, "watcher_events.tsv");
                bool isNew = !File.Exists(file);
                using (var sw = new StreamWriter(file, true, new UTF8Encoding(false)))
                {
                    // The header row starts with # and is written only when the file did not
                    // exist; tabs and newlines in detail become spaces so each event stays on one
                    // row.
                    if (isNew) sw.WriteLine("#WatcherEvents v1\tts_utc\tsite\tevent_type\tdetail");
                    sw.WriteLine(DateTime.UtcNow.ToString("o")
                        + "\t" + site
                        + "\t" + eventType
                        + "\t" + (detail ?? "").Replace('\t', ' ').Replace('\n', ' '));
                }
            }
            catch { }
        }
    }
}
