/*
 * Keeps one FileSystemWatcher per folder and, under one shared lock, collects changed relative
 * paths into a per-folder set. A periodic caller then harvests through CheckAndClearEx, which
 * hands over that set or returns null to demand a full scan: on the first harvest, after a watcher
 * error, when an external flag file exists, or when the clean-cycle or mandatory-tick counters run
 * out. Start must come before harvests, and after Stop a harvest reports the folder as offline.
 * Each accepted event also touches DebounceQueue, updates watcher health and calls the optional
 * OnFolderDirty observer.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GalsaTra
{
    // v13.0.17 (2026-07-10) — Local FileSystemWatcher management.
    // Content: LocalWatch class (Start/Stop/CheckAndClear + WatchState inner).
    public static class LocalWatch
    {
        /// <summary>
        /// Guards the dictionary and every field of each WatchState, since watcher events arrive on
        /// other threads than harvests.
        /// </summary>
        private static readonly object _lock = new object();
        private static Dictionary<string, WatchState> _watchers = new Dictionary<string, WatchState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Number of consecutive harvests with no dirty paths after which a full scan is forced.
        /// </summary>
        private const int FORCE_SCAN_EVERY = 10;
        // Full scan obbligatorio ogni MANDATORY_FULLSCAN_EVERY tick,
        // indipendentemente dai path Dirty.
        private const int MANDATORY_FULLSCAN_EVERY = 20;
        // force_resync sentinel — external flag file in .sync/.
        private const string FORCE_RESYNC_FLAG = "force_resync";

        // Observer callback for map-dirty notifications (policy v3).
        // LocalWatch does not depend on its subscribers — callback optional.
        public static System.Action<string> OnFolderDirty;

        /// <summary>
        /// Per-folder state. Dirty is replaced, not cleared, when handed to a caller, so the caller
        /// owns the returned set.
        /// </summary>
        private sealed class WatchState
        {
            public FileSystemWatcher Watcher;
            public HashSet<string> Dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public bool Overflow;
            public bool Initialized;
            public string Folder;
            public int CleanCycles;
            public int TicksSinceMandatoryScan;
        }

        // Filtro condiviso: delega a SyncExclusion.SkipRelPath, poi
        // classificazione unificata del rumore esterno (Ignore -> skip).
        private static bool ShouldSkip(string rel)
        {
            // A path skipped here never reaches Dirty, DebounceQueue or the observer; noise
            // classified as Ignore is logged with its pattern code before skipping.
            if (SyncExclusion.SkipRelPath(rel)) return true;
            var nc = ExternalWriteNoise.Classify(rel);
            if (nc.Action == NoiseAction.Ignore)
            {
                try { FO.Log("WATCH_NOISE_IGNORED path=" + rel + " pattern=" + nc.PatternCode); } catch { }
                return true;
            }
            return false;
        }

        private static void OnEvt(string folder, FileSystemEventArgs e)
        {
            try
            {
                // Strips the watched folder prefix and normalizes separators, e.g. folder "C:\P"
                // and event path "C:\P\a\b.txt" give "a/b.txt".
                string rel = e.FullPath.Substring(folder.Length).TrimStart('\\','/').Replace('\\','/');
                if (ShouldSkip(rel)) return;
                lock (_lock)
                {
                    WatchState s;
                    // Start holds this lock while it creates the watcher, so an early event waits
                    // here until the state is stored; when no state exists, as after Stop, the
                    // path is not recorded in Dirty but DebounceQueue is still touched.
                    if (_watchers.TryGetValue(folder, out s))
                        s.Dirty.Add(rel);
                }
                // DebounceQueue is one static map keyed by relative path only, so the same
                // relative path under two watched folders shares one entry.
                DebounceQueue.Touch(rel);
                try { WatcherHealth.RecordEvent(folder); } catch { }
                // Policy v3: signal map-dirty subscribers — callback optional.
                try { var _od = OnFolderDirty; if (_od != null) _od(folder); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Both old and new names are recorded, so a rename reads as a delete of the old path plus
        /// a create of the new one; a side is dropped only when its own name is filtered.
        /// </summary>
        private static void OnRen(string folder, RenamedEventArgs e)
        {
            try
            {
                string rel = e.OldFullPath.Substring(folder.Length).TrimStart('\\','/').Replace('\\','/');
                string rel2 = e.FullPath.Substring(folder.Length).TrimStart('\\','/').Replace('\\','/');
                bool skipOld = ShouldSkip(rel);
                bool skipNew = ShouldSkip(rel2);
                // The event is ignored entirely only when both names are filtered; then health and
                // the observer are not notified.
                if (skipOld && skipNew) return;
                lock (_lock)
                {
                    WatchState s;
                    if (_watchers.TryGetValue(folder, out s))
                    {
                        if (!skipOld) s.Dirty.Add(rel);
                        if (!skipNew) s.Dirty.Add(rel2);
                    }
                }
                if (!skipOld) DebounceQueue.Touch(rel);
                if (!skipNew) DebounceQueue.Touch(rel2);
                try { WatcherHealth.RecordEvent(folder); } catch { }
                if (!skipOld || !skipNew)
                    try { var _od = OnFolderDirty; if (_od != null) _od(folder); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// A folder that already has a live watcher is not watched twice, only counted in health. A
        /// stored state whose watcher failed to start has a null Watcher and is rebuilt here.
        /// </summary>
        public static void Start(string folder)
        {
            lock (_lock)
            {
                WatchState existing;
                if (_watchers.TryGetValue(folder, out existing) && existing.Watcher != null)
                {
                    WatcherHealth.RecordStartStop(folder);
                    return;
                }

                WatchState state = new WatchState { Folder = folder };
                try
                {
                    // Size and LastWrite in the filter make content edits raise Changed, not just
                    // name changes; the 64 KB buffer lowers the chance of overflow during bursts.
                    var w = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                        InternalBufferSize = 65536,
                    };
                    // The handlers capture the folder string as passed to Start, which is also the
                    // dictionary key, so their lookups hit this entry.
                    string captured = folder;
                    w.Changed += (s, e) => OnEvt(captured, e);
                    w.Created += (s, e) => OnEvt(captured, e);
                    w.Deleted += (s, e) => OnEvt(captured, e);
                    w.Renamed += (s, e) => OnRen(captured, e);
                    // Any watcher error sets Overflow, so the next harvest returns null and forces
                    // a full scan; the exception type only changes the log entry.
                    w.Error += (s, e) =>
                    {
                        // Discrimina InternalBufferOverflowException nel log;
                        // qualunque errore forza full scan al prossimo harvest.
                        Exception exCaught;
                        bool isBufOvf;
                        lock (_lock)
                        {
                            WatchState st;
                            if (_watchers.TryGetValue(captured, out st))
                            {
                                st.Overflow = true;
                                st.CleanCycles = FORCE_SCAN_EVERY;
                            }
                        }
                        exCaught = e != null ? e.GetException() : null;
                        isBufOvf = exCaught is InternalBufferOverflowException;
                        try { WatcherHealth.RecordOverflow(captured); } catch { }
                        try
                        {
                            FO.Log("WATCH_OVERFLOW site=" + captured
                                + " buffer_overflow=" + (isBufOvf ? "y" : "n")
                                + " ex=" + (exCaught != null ? exCaught.GetType().Name + ":" + exCaught.Message : "(none)")
                                + " → next harvest will force full scan");
                        }
                        catch { }
                    };
                    // Events may fire as soon as this is set; their handlers block on _lock until
                    // the state is stored below.
                    w.EnableRaisingEvents = true;
                    state.Watcher = w;
                    FO.Log("WATCH: avviato su " + folder + " (buffer=64KB)");
                    try { WatcherHealth.RecordInitialized(captured); } catch { }
                    try { CloudDriveDetector.LogIfDetected(folder, folder); } catch { }
                }
                catch (Exception ex)
                {
                    // A failed start still stores a state, with a null Watcher and Overflow set,
                    // so harvests keep answering: the first returns FirstInit, the second
                    // OverflowFallback, and later ones report clean until a forced scan.
                    state.Overflow = true;
                    FO.Log("WATCH: avvio fallito su " + folder + ": " + ex.Message);
                    try { WatcherHealth.RecordOverflow(folder); } catch { }
                }
                // Stored unconditionally, replacing any earlier entry whose watcher had failed.
                _watchers[folder] = state;
            }
        }

        /// <summary>v13.0.17 — Restituisce i path dirty e logga
        /// WATCH_FULL_SCAN quando serve. Null = MUST full scan.</summary>
        public static HashSet<string> CheckAndClear(string folder)
        {
            // Same result as CheckAndClearEx but returns only the path set; a null return is
            // logged with its reason and health counters before being passed on.
            WatcherHarvest h = CheckAndClearEx(folder);
            try
            {
                if (h.RequiresFullScan())
                    FO.Log("WATCH_FULL_SCAN site=" + folder + " reason=" + h.ReasonCode
                        + " overflow_count=" + h.OverflowCount
                        + " degraded=" + h.Degraded);
            }
            catch { }
            return h.DirtyPaths;
        }

        /// <summary>
        /// Decides in a fixed order, and the first match wins: unknown folder gives Offline; first
        /// harvest gives FirstInit; a watcher error or the flag file gives OverflowFallback; the
        /// 20th tick since the last reset gives PeriodicForce; 10 consecutive clean harvests give
        /// PeriodicForce; otherwise the collected set or an empty set is returned. Every case
        /// except the last two returns null.
        /// </summary>
        public static WatcherHarvest CheckAndClearEx(string folder)
        {
            WatcherHarvest h = new WatcherHarvest();
            WatcherHealthSnapshot snap = null;
            // If the snapshot fails or is null, the counters stay 0 and Degraded stays false.
            try { snap = WatcherHealth.GetSnapshot(folder); } catch { }
            if (snap != null)
            {
                h.OverflowCount = snap.OverflowCount;
                h.EventsLastWindow = snap.EventsLastWindow;
                h.Degraded = snap.State == WatcherState.Degraded
                          || snap.State == WatcherState.Overflow;
            }
            bool forceResyncFlag = false;
            try
            {
                // The flag file is deleted as soon as it is seen, so it forces exactly one full
                // scan; it is consumed even when the folder is not watched or is on its first
                // harvest, which already return null.
                string frPath = System.IO.Path.Combine(folder, ".sync", FORCE_RESYNC_FLAG);
                if (System.IO.File.Exists(frPath))
                {
                    try { System.IO.File.Delete(frPath); } catch { }
                    forceResyncFlag = true;
                    FO.Log("WATCH [" + folder + "]: external force_resync flag detected → forcing full scan");
                }
            }
            catch { }

            lock (_lock)
            {
                WatchState s;
                if (!_watchers.TryGetValue(folder, out s))
                {
                    h.DirtyPaths = null;
                    h.Reason = WatcherHarvestReason.Offline;
                    h.ReasonCode = "watcher_offline";
                    return h;
                }
                // The first harvest after Start always demands a full scan, since the watcher
                // cannot report changes made before it started.
                if (!s.Initialized)
                {
                    s.Initialized = true;
                    h.DirtyPaths = null;
                    h.Reason = WatcherHarvestReason.FirstInit;
                    h.ReasonCode = "watcher_first_init";
                    return h;
                }
                // Dirty is discarded because the full scan the caller now runs covers those paths,
                // and both counters restart from zero.
                if (s.Overflow || forceResyncFlag)
                {
                    s.Overflow = false;
                    s.Dirty.Clear();
                    s.CleanCycles = 0;
                    s.TicksSinceMandatoryScan = 0;
                    h.DirtyPaths = null;
                    h.Reason = WatcherHarvestReason.OverflowFallback;
                    h.ReasonCode = "watcher_overflow_fallback";
                    h.Degraded = true;
                    return h;
                }
                // While events keep arriving, CleanCycles resets on every dirty harvest, so this
                // counter forces a full scan every 20 harvests; e.g. after reset, harvests 1
                // through 19 return sets and harvest 20 returns null.
                s.TicksSinceMandatoryScan++;
                if (s.TicksSinceMandatoryScan >= MANDATORY_FULLSCAN_EVERY)
                {
                    s.TicksSinceMandatoryScan = 0;
                    s.Dirty.Clear();
                    s.CleanCycles = 0;
                    FO.Log("WATCH [" + folder + "]: MANDATORY full scan (every " + MANDATORY_FULLSCAN_EVERY + " ticks regardless of Dirty)");
                    h.DirtyPaths = null;
                    h.Reason = WatcherHarvestReason.PeriodicForce;
                    h.ReasonCode = "watcher_periodic_force";
                    return h;
                }
                // In a quiet folder the 10th consecutive clean harvest forces a scan and also
                // resets the tick counter, so quiet folders rescan every 10 harvests and never
                // reach the 20-tick rule.
                if (s.Dirty.Count == 0)
                {
                    s.CleanCycles++;
                    if (s.CleanCycles >= FORCE_SCAN_EVERY)
                    {
                        s.CleanCycles = 0;
                        s.TicksSinceMandatoryScan = 0;
                        FO.Log("WATCH [" + folder + "]: scan periodico forzato");
                        h.DirtyPaths = null;
                        h.Reason = WatcherHarvestReason.PeriodicForce;
                        h.ReasonCode = "watcher_periodic_force";
                        return h;
                    }
                    h.DirtyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    h.Reason = WatcherHarvestReason.Clean;
                    h.ReasonCode = "watcher_clean";
                    return h;
                }
                // Hands over the live set and installs a new one under the lock, so events
                // arriving after this point go into the next harvest.
                h.DirtyPaths = s.Dirty;
                s.Dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                s.CleanCycles = 0;
                h.Reason = WatcherHarvestReason.Dirty;
                h.ReasonCode = "watcher_dirty";
                return h;
            }
        }

        /// <summary>
        /// Harvests whichever folder the dictionary enumerates first, or returns null, meaning a
        /// full scan, when nothing is watched.
        /// </summary>
        public static HashSet<string> CheckAndClear()
        {
            string firstFolder = null;
            lock (_lock)
            {
                if (_watchers.Count == 0) return null;
                foreach (string k in _watchers.Keys) { firstFolder = k; break; }
            }
            if (firstFolder == null) return null;
            return CheckAndClear(firstFolder);
        }

        /// <summary>
        /// Events are disabled before disposal so no new handler calls start; removing the state
        /// makes later harvests for this folder report Offline until Start is called again.
        /// </summary>
        public static void Stop(string folder)
        {
            lock (_lock)
            {
                WatchState s;
                if (_watchers.TryGetValue(folder, out s))
                {
                    if (s.Watcher != null)
                    {
                        try { s.Watcher.EnableRaisingEvents = false; s.Watcher.Dispose(); } catch { }
                    }
                    _watchers.Remove(folder);
                }
            }
        }

        /// <summary>
        /// Stops and removes every watcher under one lock hold, so no harvest sees a half-cleared
        /// dictionary.
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                foreach (WatchState s in _watchers.Values)
                {
                    if (s.Watcher != null)
                    {
                        try { s.Watcher.EnableRaisingEvents = false; s.Watcher.Dispose(); } catch { }
                    }
                }
                _watchers.Clear();
            }
        }
    }
}
