/*
 * Counts repeated sync failures per site and relative path, and after FAIL_THRESHOLD failures
 * inside FailWindow blocks the path for QuarantineDuration. All state is one static two-level
 * dictionary guarded by _lock; a site's entry is created and filled from its .tsv file on first
 * access through Get. RecordFailure records failures and can start a quarantine, IsQuarantined
 * answers whether a path is blocked and releases it early when the local file's time or size has
 * changed, and Release, Sweep and TryPeriodicSweep remove records. Only RecordFailure at the
 * threshold and Sweep write the .tsv back; other removals change memory only until the next save.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Failure memory that stops endless silent retries. A persistent
    /// remote-vs-local content mismatch (e.g. 0-byte residue on remote)
    /// can outlast any short retry cooldown and re-upload every cycle.
    /// After three consecutive failures on the same path within a
    /// 10-minute window, this store marks the path Quarantined for
    /// 5 minutes — GalsaTra stops silently retrying and surfaces the
    /// conflict to the user instead. Records are persisted per site under
    /// .sync/persistent_failure_quarantine.tsv and reloaded on first use,
    /// so quarantines survive a restart.
    /// </summary>
    public static class PersistentFailureQuarantine
    {
        /// <summary>Window over which failures are summed. If the first
        /// failure is older than the window, the count resets and the
        /// record restarts at 1.</summary>
        public static readonly TimeSpan FailWindow = TimeSpan.FromMinutes(10);

        /// <summary>How long the path stays quarantined once the threshold
        /// is crossed. On expiry the file is re-tried from clean state
        /// (failures reset, quarantine cleared).</summary>
        public static readonly TimeSpan QuarantineDuration = TimeSpan.FromMinutes(5);

        /// <summary>Failures-in-window threshold. The 3rd consecutive
        /// failure on a path (within FailWindow) flips it to Quarantined.</summary>
        public const int FAIL_THRESHOLD = 3;

        /// <summary>
        /// Single lock for every site; Get, RecordFailure, IsQuarantined, Release, Sweep, Count and
        /// the snapshot in SaveToDisk all take it.
        /// </summary>
        private static readonly object _lock = new object();

        // siteFolder (case-insensitive) → (relPath (case-insensitive) → Record)
        private static readonly Dictionary<string, Dictionary<string, Record>> _bySite
            = new Dictionary<string, Dictionary<string, Record>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per-path failure state. QuarantineUntilUtc is MinValue while the path is not
        /// quarantined; the two fingerprint fields are set only when a quarantine starts and are
        /// never written to the .tsv.
        /// </summary>
        private class Record
        {
            public int      Count;
            public DateTime FirstFailUtc;
            public DateTime LastFailUtc;
            public DateTime QuarantineUntilUtc;
            public string   LastReason;
            /// <summary>
            /// Ticks of the file's UTC last-write time, or 0 when no time was recorded, which turns
            /// off the time comparison in IsQuarantined.
            /// </summary>
            public long     FingerprintMtime;
            public long     FingerprintSize;
        }

        /// <summary>
        /// Must be called with _lock held. It creates the per-site dictionary on first use and
        /// fills it from disk; a load error leaves it empty or partly filled, and it is not
        /// reloaded later.
        /// </summary>
        private static Dictionary<string, Record> Get(string siteFolder)
        {
            if (string.IsNullOrEmpty(siteFolder)) return null;
            Dictionary<string, Record> d;
            // A null entry is replaced as if it were missing, so callers always get a usable
            // dictionary for a non-empty site.
            if (!_bySite.TryGetValue(siteFolder, out d) || d == null)
            {
                d = new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);
                _bySite[siteFolder] = d;
                // Loading happens inside _lock, so the first caller for a site waits for the file
                // read.
                try { LoadFromDisk(siteFolder, d); } catch { }
            }
            return d;
        }

        /// <summary>Record one failure on a path. If this is the threshold-th
        /// failure inside FailWindow, the path is flipped to Quarantined for
        /// QuarantineDuration. Failures the same file beyond the window
        /// reset the count to 1 (rolling window).</summary>
        public static void RecordFailure(string siteFolder, string relPath, string reason)
        {
            // Empty site or path is ignored without recording anything.
            if (string.IsNullOrEmpty(siteFolder) || string.IsNullOrEmpty(relPath)) return;
            DateTime now = DateTime.UtcNow;
            bool crossedThreshold = false;
            lock (_lock) {
                Dictionary<string, Record> d = Get(siteFolder);
                if (d == null) return;
                Record r;
                // A new record starts at Count 0 and is raised to 1 below, so one code path
                // handles both new and existing records.
                if (!d.TryGetValue(relPath, out r) || r == null) {
                    r = new Record { Count = 0, FirstFailUtc = now, LastFailUtc = now, LastReason = reason ?? "" };
                    d[relPath] = r;
                }
                // Reset window if the first failure is older than FailWindow.
                if ((now - r.FirstFailUtc) > FailWindow) {
                    // The window starts at the first failure, not the last one. For example,
                    // failures at minutes 0 and 4 followed by one at minute 11 give a count of 1,
                    // because 11 minutes is past the 10-minute window.
                    r.Count = 0;
                    r.FirstFailUtc = now;
                }
                // The count keeps rising past the threshold while the record exists; it is only
                // reset by the window check above or by removing the record.
                r.Count++;
                r.LastFailUtc = now;
                r.LastReason = reason ?? "";
                // The quarantine starts only once per record: later failures leave
                // QuarantineUntilUtc alone. For example, failures at minutes 0, 4 and 9 reach 3
                // and set the end to minute 14; the record can start a new quarantine only after
                // it is removed.
                if (r.Count >= FAIL_THRESHOLD && r.QuarantineUntilUtc == DateTime.MinValue) {
                    r.QuarantineUntilUtc = now + QuarantineDuration;
                    crossedThreshold = true;
                    // Record current local file fingerprint so future
                    // IsQuarantined calls can release early when the user
                    // changes the underlying condition.
                    try {
                        // Paths are stored with forward slashes and mapped to the platform
                        // separator to find the local file.
                        string lp = System.IO.Path.Combine(siteFolder, relPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
                        if (System.IO.File.Exists(lp)) {
                            System.IO.FileInfo fi = new System.IO.FileInfo(lp);
                            r.FingerprintMtime = fi.LastWriteTimeUtc.Ticks;
                            r.FingerprintSize  = fi.Length;
                        } else {
                            r.FingerprintMtime = 0L;
                            // Size -1 turns off both fingerprint checks in IsQuarantined, so a
                            // file that was missing when quarantined is held until the timeout
                            // even if it reappears.
                            r.FingerprintSize  = -1L; // marker: was missing when quarantined
                        }
                    } catch { r.FingerprintMtime = 0L; r.FingerprintSize = 0L; }
                }
            }
            // Logging and saving run after the lock is released; SaveToDisk takes the lock again
            // for its snapshot.
            if (crossedThreshold) {
                try { FO.Log("PERSISTENT_FAILURE_QUARANTINE site=" + System.IO.Path.GetFileName(siteFolder) +
                    " path=" + relPath +
                    " count=" + FAIL_THRESHOLD +
                    " window_min=" + ((int)FailWindow.TotalMinutes) +
                    " silenced_until_min=+" + ((int)QuarantineDuration.TotalMinutes) +
                    " reason=" + reason);
                    // Shares one try block with the FO.Log call above, so a failure in that call
                    // also skips this event.
                    SnLog.Emit("safety", "persistent_failure_quarantine",
                    EventClass.Decided, EventLevel.Warn, relPath, null,
                    "file_quarantined", null, 0,
                    new Dictionary<string, object> {
                        { "site_folder", System.IO.Path.GetFileName(siteFolder) ?? "" },
                        { "fail_count", FAIL_THRESHOLD },
                        { "silenced_minutes", (int)QuarantineDuration.TotalMinutes },
                        { "last_reason", reason ?? "" }
                    }); } catch {}
                // Persist quarantine state so the next GalsaTra restart doesn't
                // immediately release every path and retry it again.
                try { SaveToDisk(siteFolder); } catch { }
            }
        }

        /// <summary>True when the path is currently inside its quarantine
        /// window. Re-uploads/re-downloads must consult this BEFORE doing
        /// any work on the path.
        /// Early recovery: the path's fingerprint (file mtime + size) is
        /// recorded at quarantine time, and the quarantine is released as
        /// soon as the live file's fingerprint differs from the recorded one
        /// or the file has disappeared. The 5-minute quarantine timeout is
        /// the fallback rather than the only recovery path.</summary>
        public static bool IsQuarantined(string siteFolder, string relPath)
        {
            // Empty site or path always reads as not quarantined.
            if (string.IsNullOrEmpty(siteFolder) || string.IsNullOrEmpty(relPath)) return false;
            DateTime now = DateTime.UtcNow;
            lock (_lock) {
                Dictionary<string, Record> d = Get(siteFolder);
                if (d == null) return false;
                Record r;
                if (!d.TryGetValue(relPath, out r) || r == null) return false;
                // Records that have failures but never reached the threshold are not blocked.
                if (r.QuarantineUntilUtc == DateTime.MinValue) return false;
                // Expiry removes the whole record, so the failure count restarts from zero; the
                // .tsv still holds the record until the next save, and LoadFromDisk drops it
                // there.
                if (now >= r.QuarantineUntilUtc) {
                    // Quarantine expired — clear the record so the next run
                    // can attempt the path again from a clean state.
                    d.Remove(relPath);
                    return false;
                }
                // Early-recovery probe. If the local file no longer
                // matches the recorded fingerprint (mtime ticks + size),
                // the user has changed the condition; release now.
                try {
                    // Early release compares the live file with the fingerprint taken when the
                    // quarantine started; each check below applies only when its recorded value is
                    // set.
                    string lp = System.IO.Path.Combine(siteFolder, relPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
                    if (System.IO.File.Exists(lp)) {
                        System.IO.FileInfo fi = new System.IO.FileInfo(lp);
                        long curMt = fi.LastWriteTimeUtc.Ticks;
                        long curLen = fi.Length;
                        // Fingerprint changed → release
                        if (r.FingerprintMtime != 0L && curMt != r.FingerprintMtime
                         || r.FingerprintSize >= 0L && curLen != r.FingerprintSize) {
                            // Records loaded from disk have mtime 0 and size -1, so this release
                            // never fires for them and they wait for the timeout.
                            FO.Log("PERSISTENT_FAILURE_AUTO_RELEASE site=" + System.IO.Path.GetFileName(siteFolder) + " path=" + relPath + " reason=local_file_changed_since_quarantine");
                            try { SnLog.Emit("safety", "persistent_failure_auto_release", EventClass.Decided, EventLevel.Info, relPath, null, "local_file_changed", null, 0, null); } catch { }
                            d.Remove(relPath);
                            return false;
                        }
                    } else if (r.FingerprintSize >= 0L) {
                        // File existed when quarantined and is now gone → release
                        FO.Log("PERSISTENT_FAILURE_AUTO_RELEASE site=" + System.IO.Path.GetFileName(siteFolder) + " path=" + relPath + " reason=local_file_deleted_since_quarantine");
                        // A file that existed at quarantine time and is now gone releases the
                        // path; unlike the changed-file release, no SnLog event is emitted here.
                        d.Remove(relPath);
                        return false;
                    }
                } catch { /* best-effort — fall through to time-based check */ }
                // Reached when the fingerprint still matches, when no fingerprint is set, or when
                // the probe threw.
                return true;
            }
        }

        /// <summary>Operator/admin escape hatch: clear a path's record
        /// regardless of state.</summary>
        public static void Release(string siteFolder, string relPath)
        {
            // Empty arguments do nothing.
            if (string.IsNullOrEmpty(siteFolder) || string.IsNullOrEmpty(relPath)) return;
            lock (_lock) {
                Dictionary<string, Record> d = Get(siteFolder);
                if (d == null) return;
                // Only the in-memory record is removed; the .tsv keeps it until the next
                // SaveToDisk for this site, and a log line is written only when a record existed.
                if (d.Remove(relPath)) {
                    try { FO.Log("PERSISTENT_FAILURE_RELEASED site=" + System.IO.Path.GetFileName(siteFolder) + " path=" + relPath); } catch { }
                }
            }
        }

        /// <summary>Cooldown sweep. Walks every per-site dictionary and
        /// removes records that are past their QuarantineUntilUtc AND whose
        /// LastFailUtc is older than SWEEP_MAX_AGE_DAYS, then rewrites the
        /// affected sites' persisted files so they can't grow indefinitely.
        /// Returns the count of records removed across all sites.</summary>
        public const int SWEEP_MAX_AGE_DAYS = 7;
        /// <summary>
        /// Only sites already loaded into _bySite are swept; sites never touched in this process
        /// keep their files unchanged.
        /// </summary>
        public static int Sweep()
        {
            DateTime now = DateTime.UtcNow;
            int removed = 0;
            // Saving to disk happens after the lock is released so the
            // file writes don't hold up other callers.
            List<string> touchedSites = new List<string>();
            lock (_lock) {
                // The keys are copied first so the site loop does not enumerate _bySite directly
                // while records are being removed.
                foreach (string site in new List<string>(_bySite.Keys)) {
                    Dictionary<string, Record> perSite = _bySite[site];
                    if (perSite == null) continue;
                    List<string> stalePaths = new List<string>();
                    foreach (KeyValuePair<string, Record> kv in perSite) {
                        if (kv.Value == null) { stalePaths.Add(kv.Key); continue; }
                        // A record with no quarantine counts as expired, so plain failure records
                        // are pruned once they are old enough.
                        bool quarantineExpired = (kv.Value.QuarantineUntilUtc == DateTime.MinValue)
                                              || (now >= kv.Value.QuarantineUntilUtc);
                        // For example, a record whose last failure was 8 days ago and whose
                        // quarantine has ended is removed, while one from 6 days ago is kept.
                        bool lastFailOld = (now - kv.Value.LastFailUtc).TotalDays > SWEEP_MAX_AGE_DAYS;
                        if (quarantineExpired && lastFailOld) stalePaths.Add(kv.Key);
                    }
                    if (stalePaths.Count > 0) {
                        foreach (string p in stalePaths) perSite.Remove(p);
                        removed += stalePaths.Count;
                        touchedSites.Add(site);
                    }
                }
            }
            // Persist outside the lock.
            foreach (string site in touchedSites) {
                // Each touched site is written separately, and a failed write is skipped without
                // stopping the others.
                try { SaveToDisk(site); } catch { }
            }
            if (removed > 0) {
                try { FO.Log("PFQ_SWEEP removed=" + removed + " sites=" + touchedSites.Count); } catch { }
                try { SnLog.Emit("safety", "pfq_sweep_periodic", EventClass.Observed, EventLevel.Info, null, null,
                    "pfq_aged_records_pruned", null, 0,
                    new Dictionary<string, object> { { "records_removed", removed }, { "sites_affected", touchedSites.Count }, { "max_age_days", SWEEP_MAX_AGE_DAYS } }); } catch { }
            }
            return removed;
        }

        /// <summary>Schedule gate for Sweep. Returns the same count Sweep
        /// returns, but is a no-op returning 0 if less than SweepInterval
        /// has elapsed since the last sweep in this process.</summary>
        public static readonly TimeSpan SweepInterval = TimeSpan.FromMinutes(30);
        private static DateTime _lastSweepUtc = DateTime.MinValue;
        /// <summary>
        /// The interval check and update of _lastSweepUtc happen outside _lock. The first call
        /// always sweeps, because the gap from DateTime.MinValue is far longer than 30 minutes.
        /// </summary>
        public static int TryPeriodicSweep()
        {
            DateTime now = DateTime.UtcNow;
            // Calls within 30 minutes of the last sweep return 0 without reading any records.
            if ((now - _lastSweepUtc) < SweepInterval) return 0;
            _lastSweepUtc = now;
            return Sweep();
        }

        /// <summary>Visibility helper for the upload pass: count how many
        /// paths a site is currently quarantining.</summary>
        public static int Count(string siteFolder)
        {
            // Empty site returns 0 without creating a site entry.
            if (string.IsNullOrEmpty(siteFolder)) return 0;
            lock (_lock) {
                Dictionary<string, Record> d = Get(siteFolder);
                if (d == null) return 0;
                int n = 0;
                DateTime now = DateTime.UtcNow;
                foreach (KeyValuePair<string, Record> kv in d) {
                    // Only quarantines that are still active are counted; expired records not yet
                    // removed by IsQuarantined are left out, and nothing is removed here.
                    if (kv.Value != null && kv.Value.QuarantineUntilUtc > now) n++;
                }
                return n;
            }
        }

        // ─── Disk persistence ───────────────────────────
        // One tab-separated file per site, so quarantines survive a
        // GalsaTra restart instead of letting hopeless paths be retried again.
        private static string DiskPath(string siteFolder)
        {
            // The .tsv sits in the same .sync folder the conflict store uses under the project.
            return System.IO.Path.Combine(siteFolder, ".sync", "persistent_failure_quarantine.tsv");
        }
        /// <summary>
        /// Called from Get with _lock held, so it fills the dictionary it is given directly. A bad
        /// line is skipped on its own, but an error reading the file stops the load at that point.
        /// </summary>
        private static void LoadFromDisk(string siteFolder, Dictionary<string, Record> dict)
        {
            string path = DiskPath(siteFolder);
            if (!System.IO.File.Exists(path)) return;
            DateTime nowUtc = DateTime.UtcNow;
            foreach (string line in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
                // The header line that SaveToDisk writes starts with '#', so it is skipped here.
                if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
                string[] f = line.Split('\t');
                // Lines with fewer than five fields are ignored; the reason column is optional.
                if (f.Length < 5) continue;
                try {
                    string rel = f[0];
                    int count;
                    // A count that fails to parse becomes 0 instead of dropping the line.
                    int.TryParse(f[1], out count);
                    DateTime firstFail = DateTime.Parse(f[2], null, System.Globalization.DateTimeStyles.RoundtripKind);
                    DateTime lastFail  = DateTime.Parse(f[3], null, System.Globalization.DateTimeStyles.RoundtripKind);
                    DateTime quarantineUntil = string.IsNullOrEmpty(f[4]) ? DateTime.MinValue : DateTime.Parse(f[4], null, System.Globalization.DateTimeStyles.RoundtripKind);
                    string reason = f.Length > 5 ? f[5] : "";
                    // Drop already-expired quarantines on load (auto-release)
                    if (quarantineUntil != DateTime.MinValue && nowUtc >= quarantineUntil) continue;
                    // A loaded record gets size -1 and mtime 0, so it is released only by its
                    // timeout, never by a changed file.
                    dict[rel] = new Record {
                        Count = count,
                        FirstFailUtc = firstFail,
                        LastFailUtc = lastFail,
                        QuarantineUntilUtc = quarantineUntil,
                        LastReason = reason,
                        FingerprintSize = -1L
                    };
                } catch { }
            }
        }
        /// <summary>
        /// Rewrites the whole file from the current in-memory records for the site; any error is
        /// swallowed, so the previous file may remain.
        /// </summary>
        private static void SaveToDisk(string siteFolder)
        {
            string path = DiskPath(siteFolder);
            try {
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The header lists the six columns in the order LoadFromDisk reads them.
                sb.AppendLine("# rel\tcount\tfirst_utc\tlast_utc\tquarantine_until_utc\treason");
                // Only building the text happens under the lock; the file write below runs after
                // it is released.
                lock (_lock) {
                    Dictionary<string, Record> d;
                    if (_bySite.TryGetValue(siteFolder, out d) && d != null) {
                        foreach (KeyValuePair<string, Record> kv in d) {
                            if (kv.Value == null) continue;
                            sb.Append(kv.Key).Append('\t')
                              .Append(kv.Value.Count).Append('\t')
                              .Append(kv.Value.FirstFailUtc.ToString("o")).Append('\t')
                              .Append(kv.Value.LastFailUtc.ToString("o")).Append('\t')
                              .Append(kv.Value.QuarantineUntilUtc == DateTime.MinValue ? "" : kv.Value.QuarantineUntilUtc.ToString("o")).Append('\t')
                              .Append((kv.Value.LastReason ?? "").Replace('\t', ' ').Replace('\n', ' '))
                              .Append('\n');
                        }
                    }
                }
                // UTF-8 without a byte-order mark, so the first line starts directly with '#' and
                // LoadFromDisk still skips it.
                System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            } catch { }
        }
    }
}
