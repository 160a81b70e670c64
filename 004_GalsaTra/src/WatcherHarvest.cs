/*
 * WatcherHarvest carries the result of one harvest: the set of changed relative paths, or null
 * meaning the caller must rescan everything, together with a reason code and watcher health
 * counters. DebounceQueue keeps, under its own lock, the last touch time for each relative path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace GalsaTra
{
    // v13.0.17 (2026-07-10) — Watcher diff harvest + debounce primitives.
    // Contengono DebounceQueue (singleton statico) e WatcherHarvest (classe DTO).
    public class WatcherHarvest
    {
        /// <summary>
        /// An empty set means nothing changed since the last harvest; only null demands a full
        /// scan.
        /// </summary>
        public HashSet<string> DirtyPaths;   // null = MUST full-scan
        public WatcherHarvestReason Reason;
        public string ReasonCode = "";
        public int OverflowCount;
        public int EventsLastWindow;
        public bool Degraded;

        /// <summary>
        /// Any reason not listed, including Offline, maps to "offline".
        /// </summary>
        public string Label()
        {
            switch (Reason)
            {
                case WatcherHarvestReason.Clean:          return "clean";
                case WatcherHarvestReason.Dirty:          return "dirty";
                case WatcherHarvestReason.OverflowFallback: return "overflow_fallback";
                case WatcherHarvestReason.FirstInit:      return "first_init";
                case WatcherHarvestReason.PeriodicForce:  return "periodic_force";
                default:                                  return "offline";
            }
        }

        public bool RequiresFullScan()
        {
            return DirtyPaths == null;
        }
    }

    // v13.0.17 (2026-07-10) — DebounceQueue v2.
    // Buffering dei path pending con timestamp del Touch.
    public static class DebounceQueue
    {
        public const int DebounceWindowMs = 800;

        // Paths con touch timestamp (ms). Chiave = rel path.
        private static readonly object _lock = new object();
        private static Dictionary<string, long> _pending = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Repeated touches overwrite the time, and keys ignore case, so "A.txt" and "a.txt" share
        /// one entry. Environment.TickCount counts milliseconds since system start as an int and
        /// wraps; the value is widened into the long as is.
        /// </summary>
        public static void Touch(string relPath)
        {
            lock (_lock) { _pending[relPath] = Environment.TickCount; }
        }

        public static void Clear()
        {
            lock (_lock) { _pending.Clear(); }
        }

        public static int PendingCount
        {
            get { lock (_lock) { return _pending.Count; } }
        }
    }
}
