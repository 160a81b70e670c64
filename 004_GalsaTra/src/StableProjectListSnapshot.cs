/*
 * Keeps one lock-guarded copy of the last non-empty site list for the whole process, so a renderer
 * can keep showing projects while the live dictionary is briefly empty. Capture rebuilds the copy
 * from the site and timer dictionaries but ignores null or empty input, so only Reset can clear
 * the copy. GetSnapshot returns a new list on every call, but the Entry objects in it are the
 * cached ones. DecideRenderSource combines the live count, an explicit-empty flag and the cached
 * copy to choose what to draw. Two counters record how often empty reads and snapshot fallbacks
 * occur.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    // Stable last-known-good project-list snapshot used by the GUI
    // renderer to prevent flicker when cfg.sites writes produce short
    // windows where Project entries blank out.
    //
    // This module captures a stable copy the GUI renderer can fall back
    // to when cfg.sites is empty at render time.
    //
    // Entry mirrors the existing Site fields (Ho/Ro/Fo/LS/LT/SL/SS/FS)
    // so the renderer can show the same data — only the underlying
    // source changes.
    public static class StableProjectListSnapshot
    {
        // 500 sites generous headroom over realistic workflow.
        private const int MAX_SNAPSHOT_ENTRIES = 500;

        private static readonly object _lock = new object();
        /// <summary>
        /// Replaced as a whole by Capture and Reset rather than edited in place.
        /// </summary>
        private static List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// MinValue means nothing has been captured since start or since the last Reset.
        /// </summary>
        private static DateTime _lastUpdateUtc = DateTime.MinValue;
        private static int _consecutiveEmptyRebuilds = 0;
        private static int _flickerPreventionInvocations = 0;

        /// <summary>
        /// Per-site values flattened at capture time, with nulls already replaced by defaults, plus
        /// a running flag taken from the timers.
        /// </summary>
        public sealed class Entry
        {
            public string SiteName;
            public string Host;
            public string RemoteRoot;
            public string Folder;
            public string LastSyncDisplay;
            public string LastStatusText;
            public string Frequency;
            public int FrequencySeconds;
            public bool ForceSync;
            public bool Running;
            public DateTime CapturedAtUtc;
        }

        // Capture the current sites+tmrs as a stable snapshot. Called
        // after any cfg.sites or tmrs mutation.
        public static void Capture(IDictionary<string, SC> sites,
                                   IDictionary<string, SchedulerTimer> tmrs)
        {
            if (sites == null || sites.Count == 0)
            {
                // Don't blow the cached snapshot on empty captures —
                // that's exactly the flicker case we're fixing.
                return;
            }
            // The new list is built inside the lock, so concurrent captures run one after another
            // and readers see either the old list or the new one in full.
            lock (_lock)
            {
                var fresh = new List<Entry>();
                foreach (var kvp in sites)
                {
                    // Entries with an empty name or a null value are skipped and do not count
                    // toward the cap.
                    if (string.IsNullOrEmpty(kvp.Key) || kvp.Value == null) continue;
                    // Capture stops at 500 entries; which sites are kept then depends on the
                    // dictionary's enumeration order.
                    if (fresh.Count >= MAX_SNAPSHOT_ENTRIES) break;
                    // A site counts as running only when it has a non-null timer whose Enabled is
                    // true; a null tmrs marks every site as stopped.
                    bool isRunning = (tmrs != null && tmrs.ContainsKey(kvp.Key) && tmrs[kvp.Key] != null && tmrs[kvp.Key].Enabled);
                    // A missing remote root defaults to "/", while the other text fields default
                    // to an empty string.
                    fresh.Add(new Entry
                    {
                        SiteName = kvp.Key,
                        Host = kvp.Value.Ho ?? "",
                        RemoteRoot = kvp.Value.Ro ?? "/",
                        Folder = kvp.Value.Fo ?? "",
                        LastSyncDisplay = kvp.Value.LS ?? "",
                        LastStatusText = kvp.Value.LT ?? "",
                        Frequency = kvp.Value.SL ?? "",
                        FrequencySeconds = kvp.Value.SS,
                        ForceSync = kvp.Value.FS,
                        Running = isRunning,
                        CapturedAtUtc = DateTime.UtcNow,
                    });
                }
                // Swapping in fresh data also ends the streak of empty rebuilds.
                _entries = fresh;
                _lastUpdateUtc = DateTime.UtcNow;
                _consecutiveEmptyRebuilds = 0;
            }
        }

        // Read a copy of the current snapshot. Returns an empty list if
        // no snapshot has been captured yet (cold start).
        public static List<Entry> GetSnapshot()
        {
            lock (_lock)
            {
                if (_entries == null) return new List<Entry>();
                // Copies the list but not the entries, so callers can add or remove items freely,
                // yet changes to an Entry's fields show up in the cached snapshot.
                return new List<Entry>(_entries);
            }
        }

        public static bool HasSnapshot()
        {
            lock (_lock) { return (_entries != null && _entries.Count > 0); }
        }

        public static int SnapshotCount()
        {
            lock (_lock) { return _entries == null ? 0 : _entries.Count; }
        }

        public static DateTime LastUpdateUtc()
        {
            lock (_lock) { return _lastUpdateUtc; }
        }

        // Called by renderer when cfg.sites was empty — bumps the
        // consecutive-empty counter so the rate of empty reads can be
        // characterized.
        public static int IncrementConsecutiveEmptyRebuilds()
        {
            // Returns the value after the increment, so the third empty render in a row returns 3;
            // only Capture or Reset brings it back to 0.
            lock (_lock) { _consecutiveEmptyRebuilds++; return _consecutiveEmptyRebuilds; }
        }

        public static int ConsecutiveEmptyRebuilds()
        {
            lock (_lock) { return _consecutiveEmptyRebuilds; }
        }

        // Increments the cumulative count of renders where the snapshot
        // was used instead of cfg.sites.
        public static int IncrementFlickerPreventionCount()
        {
            // Unlike the empty streak, this running total is not cleared by Capture, only by
            // Reset.
            lock (_lock) { _flickerPreventionInvocations++; return _flickerPreventionInvocations; }
        }

        public static int FlickerPreventionCount()
        {
            lock (_lock) { return _flickerPreventionInvocations; }
        }

        public static void Reset(string reason)
        {
            lock (_lock)
            {
                // After this, an empty live list shows the placeholder until a non-empty Capture
                // runs.
                _entries = new List<Entry>();
                _lastUpdateUtc = DateTime.MinValue;
                _consecutiveEmptyRebuilds = 0;
                _flickerPreventionInvocations = 0;
            }
        }

        // Pure decision helper — given cfg.sites state and snapshot
        // state, return which source the renderer should read from:
        //   currentCfgSitesCount > 0 → UseCurrentCfgSites (normal path)
        //   currentCfgSitesCount == 0 && explicitEmptyState
        //     → ShowEmptyStatePlaceholder
        //   currentCfgSitesCount == 0 && snapshot non-empty
        //     → UseSnapshotPreventFlicker
        //   currentCfgSitesCount == 0 && snapshot empty
        //     → ShowEmptyStatePlaceholder
        public enum RenderSource
        {
            UseCurrentCfgSites = 0,
            UseSnapshotPreventFlicker = 1,
            ShowEmptyStatePlaceholder = 2,
        }

        public static RenderSource DecideRenderSource(int currentCfgSitesCount, bool explicitEmptyState)
        {
            lock (_lock)
            {
                // A positive live count wins even when explicitEmptyState is set; a zero or
                // negative count with the flag set shows the placeholder whatever is cached.
                if (currentCfgSitesCount > 0)
                    return RenderSource.UseCurrentCfgSites;
                if (explicitEmptyState)
                    return RenderSource.ShowEmptyStatePlaceholder;
                // Example: a count of 0 with the flag false and 12 cached entries gives
                // UseSnapshotPreventFlicker; with nothing cached it gives the placeholder.
                if (_entries != null && _entries.Count > 0)
                    return RenderSource.UseSnapshotPreventFlicker;
                return RenderSource.ShowEmptyStatePlaceholder;
            }
        }
    }
}
