/*
 * Tracks, per sync folder, whether the initial download of missing files is moving. It compares
 * each reported missing set with the previous one, kept as one row in a tab-separated file, and
 * classifies progress as healthy, recovering, stalled or blocked. Record is the entry point: it
 * loads the prior row, derives the counters and the state, then saves the new row, so each call
 * advances one cycle. TimelineEventTaxonomy holds the fixed event-class and source-type strings,
 * their families, default sources and display labels. ScheduleStateStore writes the scheduler plan
 * as hand-built JSON through a temporary file and a swap, reads it back field by field, and judges
 * from it whether the scheduler still runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    public static class BootstrapTracker
    {
        /// <summary>
        /// Stable-cycle count at which the state turns Stalled: identical reports go 1, 2, 3, so
        /// the third identical report is the first stalled one.
        /// </summary>
        public const int StableCyclesForStalled = 3;
        /// <summary>
        /// Stable-cycle count at which Stalled becomes Blocked; Record checks it before the stalled
        /// thresholds, so reaching 6 always wins over Stalled.
        /// </summary>
        public const int StableCyclesForBlocked = 6;
        /// <summary>
        /// Seconds since LastProgressUtc that mark Stalled even while StableCycles is low, for
        /// example when the set keeps changing without shrinking.
        /// </summary>
        public const int NoProgressSecondsForStalled = 90;

        /// <summary>
        /// Holds the single tracker row; Save rewrites it whole and Clear deletes it.
        /// </summary>
        private static string StateFilePath(string syncDir)
        {
            return Path.Combine(syncDir, "bootstrap_tracker.tsv");
        }

        /// <summary>
        /// Only deleted by Clear here; nothing in this class writes it.
        /// </summary>
        private static string ReasonsFilePath(string syncDir)
        {
            return Path.Combine(syncDir, "bootstrap_reasons.tsv");
        }

        /// <summary>
        /// Builds an order-insensitive fingerprint of the missing set. Paths are sorted and each is
        /// followed by '|', so ["b","A"] and ["A","b"] both hash the text "A|b|".
        /// </summary>
        public static string ComputeMissingSetHash(IList<string> missingPaths)
        {
            // An empty hash never counts as a match in Record, so an empty set can never extend a
            // stable run.
            if (missingPaths == null || missingPaths.Count == 0) return "";
            // Sorting a copy leaves the caller's list untouched.
            var sorted = new List<string>(missingPaths);
            sorted.Sort(StringComparer.OrdinalIgnoreCase);
            var sb = new StringBuilder();
            foreach (var p in sorted)
            {
                // A null entry contributes an empty segment but still adds its '|' separator.
                sb.Append(p ?? "").Append('|');
            }
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    var bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    var hex = new StringBuilder(20);
                    // Only the first 10 of the 20 digest bytes are kept, each written as two
                    // lowercase hex digits, giving a 20-character result.
                    for (int i = 0; i < 10; i++) hex.Append(bytes[i].ToString("x2"));
                    return hex.ToString();
                }
            }
            catch
            {
                // A failed hash yields an empty string, which Record treats as never matching the
                // previous set.
                return "";
            }
        }

        /// <summary>
        /// Advances the tracker by one cycle: loads the previous row, compares count and
        /// fingerprint, derives StableCycles, RetryCount, LastProgressUtc and the state, then saves
        /// and returns the new snapshot. A smaller count counts as progress, an identical set as a
        /// stable cycle, and any other change restarts the cycle count but keeps the old progress
        /// time.
        /// </summary>
        public static BootstrapSnapshot Record(string syncDir, string site, IList<string> missingPaths, BootstrapPhaseOrigin origin = BootstrapPhaseOrigin.Unknown)
        {
            // Without a folder nothing is read or written; the returned snapshot carries only the
            // site.
            if (string.IsNullOrEmpty(syncDir)) return new BootstrapSnapshot { Site = site };
            try
            {
                var prev = Load(syncDir);
                var snap = new BootstrapSnapshot
                {
                    Site = site ?? "",
                    MissingCount = missingPaths != null ? missingPaths.Count : 0,
                    MissingSetHash = ComputeMissingSetHash(missingPaths),
                    PhaseOrigin = origin,
                };
                // Uses the round-trip "o" format so Load and the no-progress check can parse it
                // back with its UTC kind.
                string now = DateTime.UtcNow.ToString("o");

                // The first report, or one with no readable row, starts at one cycle in the
                // Healthy state.
                if (prev == null)
                {
                    snap.StableCycles = 1;
                    snap.RetryCount = 0;
                    snap.LastProgressUtc = now;
                    snap.State = BootstrapState.Healthy;
                    snap.FirstStallUtc = "";
                }
                else
                {
                    // Equality needs a non-empty hash, so null or empty sets and failed hashes
                    // never extend a stable run.
                    bool same = !string.IsNullOrEmpty(snap.MissingSetHash) && snap.MissingSetHash == prev.MissingSetHash;
                    // Progress case. Example: previous 10 missing and now 8 resets the run and
                    // stamps progress now, even if the set also changed.
                    if (snap.MissingCount < prev.MissingCount)
                    {
                        snap.StableCycles = 1;
                        snap.RetryCount = 0;
                        snap.LastProgressUtc = now;
                        snap.FirstStallUtc = "";
                    }
                    else if (same)
                    {
                        // Same set without a smaller count. Example: previous StableCycles 2
                        // becomes 3, which reaches the stalled threshold below. The progress and
                        // first-stall stamps carry over.
                        snap.StableCycles = prev.StableCycles + 1;
                        snap.RetryCount = prev.RetryCount + 1;
                        snap.LastProgressUtc = prev.LastProgressUtc;
                        snap.FirstStallUtc = prev.FirstStallUtc;
                    }
                    else
                    {
                        // A different set without a smaller count (files swapped or added)
                        // restarts the run but keeps the old progress time, so the 90-second rule
                        // can still report Stalled.
                        snap.StableCycles = 1;
                        snap.RetryCount = 0;
                        snap.LastProgressUtc = prev.LastProgressUtc;
                        snap.FirstStallUtc = "";
                    }

                    // Stays 0 when LastProgressUtc is empty or unparsable, so only the cycle count
                    // can then trigger Stalled.
                    int noProgressSec = 0;
                    DateTime lastProg;
                    if (!string.IsNullOrEmpty(snap.LastProgressUtc)
                        && DateTime.TryParse(snap.LastProgressUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out lastProg))
                    {
                        // Whole seconds since the last progress, truncated toward zero.
                        noProgressSec = (int)(DateTime.UtcNow - lastProg).TotalSeconds;
                    }

                    // The order of these checks sets priority: nothing missing beats everything,
                    // Blocked beats Stalled, and Stalled beats Recovering.
                    if (snap.MissingCount == 0)
                    {
                        snap.State = BootstrapState.Healthy;
                        snap.FirstStallUtc = "";
                        snap.FirstBlockedUtc = "";
                    }
                    else if (snap.StableCycles >= StableCyclesForBlocked)
                    {
                        snap.State = BootstrapState.Blocked;
                        // A run that reaches Blocked also gets a first-stall stamp, so
                        // FirstStallUtc is never empty while Blocked.
                        if (string.IsNullOrEmpty(snap.FirstStallUtc)) snap.FirstStallUtc = now;
                        snap.FirstBlockedUtc = prev.FirstBlockedUtc;
                        if (string.IsNullOrEmpty(snap.FirstBlockedUtc)) snap.FirstBlockedUtc = now;
                    }
                    else if (snap.StableCycles >= StableCyclesForStalled || noProgressSec >= NoProgressSecondsForStalled)
                    {
                        // Reached at 3 to 5 stable cycles, or at fewer once 90 seconds pass with
                        // no progress. Example: StableCycles 1 with LastProgressUtc 120 seconds
                        // ago gives Stalled.
                        snap.State = BootstrapState.Stalled;
                        if (string.IsNullOrEmpty(snap.FirstStallUtc)) snap.FirstStallUtc = now;
                        // Keep FirstBlockedUtc from prev — stalled is not a blocked regression
                        snap.FirstBlockedUtc = prev != null ? prev.FirstBlockedUtc : "";
                    }
                    else if (snap.StableCycles >= 2)
                    {
                        // Exactly 2 stable cycles with recent progress, meaning the same set was
                        // seen twice in a row.
                        snap.State = BootstrapState.Recovering;
                    }
                    else
                    {
                        // One stable cycle with recent progress, for example right after the count
                        // dropped.
                        snap.State = BootstrapState.Healthy;
                    }
                }

                // Saving every cycle is what lets the next Record compare against this one.
                Save(syncDir, snap);
                return snap;
            }
            catch (Exception ex)
            {
                FO.Log("BOOTSTRAP_TRACKER_RECORD_FAIL site=" + site + " ex=" + ex.Message);
                // On any exception the caller gets a snapshot with only the site set, rather than
                // an error.
                return new BootstrapSnapshot { Site = site };
            }
        }

        /// <summary>
        /// Returns the first data row of the tracker file. Returns null when the folder is empty,
        /// the file is missing, no row has at least 8 tab-separated columns, or reading throws.
        /// </summary>
        public static BootstrapSnapshot Load(string syncDir)
        {
            if (string.IsNullOrEmpty(syncDir)) return null;
            string p = StateFilePath(syncDir);
            if (!File.Exists(p)) return null;
            try
            {
                foreach (var line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    // Skips blank lines and the '#' header that Save writes first.
                    if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                    var cols = line.Split('\t');
                    if (cols.Length < 8) continue;
                    int mc, sc, rc, st;
                    // Unparsable numbers become 0 because TryParse sets its out value to 0 on
                    // failure; a bad state column therefore maps to state value 0.
                    int.TryParse(cols[2], out mc);
                    int.TryParse(cols[3], out sc);
                    int.TryParse(cols[4], out rc);
                    int.TryParse(cols[6], out st);
                    int pv = 0;
                    // A row with 9 or fewer columns gets phase origin value 0; a row with exactly
                    // 8 columns also gets an empty first-blocked stamp.
                    if (cols.Length > 9) int.TryParse(cols[9], out pv);
                    return new BootstrapSnapshot
                    {
                        Site = cols[0],
                        MissingSetHash = cols[1],
                        MissingCount = mc,
                        StableCycles = sc,
                        RetryCount = rc,
                        LastProgressUtc = cols[5],
                        State = (BootstrapState)st,
                        FirstStallUtc = cols.Length > 7 ? cols[7] : "",
                        FirstBlockedUtc = cols.Length > 8 ? cols[8] : "",
                        PhaseOrigin = (BootstrapPhaseOrigin)pv,
                    };
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Rewrites the file as a header plus one row whose column order is exactly what Load
        /// indexes by. Any failure is swallowed, so callers cannot tell that a write failed.
        /// </summary>
        public static void Save(string syncDir, BootstrapSnapshot snap)
        {
            if (string.IsNullOrEmpty(syncDir) || snap == null) return;
            try
            {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string p = StateFilePath(syncDir);
                var sb = new StringBuilder();
                // The leading '#' lets Load skip this line; the header names document the ten data
                // columns in order.
                sb.AppendLine("#BootstrapTracker v2\tsite\tmissing_set_hash\tmissing_count\tstable_cycles\tretry_count\tlast_progress_utc\tstate\tfirst_stall_utc\tfirst_blocked_utc\tphase_origin");
                sb.Append(snap.Site ?? "").Append('\t');
                sb.Append(snap.MissingSetHash ?? "").Append('\t');
                sb.Append(snap.MissingCount).Append('\t');
                sb.Append(snap.StableCycles).Append('\t');
                sb.Append(snap.RetryCount).Append('\t');
                sb.Append(snap.LastProgressUtc ?? "").Append('\t');
                // Enums are stored as their integer values, so reordering the members of
                // BootstrapState or BootstrapPhaseOrigin would change how saved rows read back.
                sb.Append((int)snap.State).Append('\t');
                sb.Append(snap.FirstStallUtc ?? "").Append('\t');
                sb.Append(snap.FirstBlockedUtc ?? "").Append('\t');
                sb.Append((int)snap.PhaseOrigin).AppendLine();
                // Overwrites the file in place, with no temporary file.
                File.WriteAllText(p, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Deletes both the tracker row and the reasons file; each delete has its own try, so a
        /// failure on the first does not skip the second. The next Record then starts again at
        /// Healthy with one cycle.
        /// </summary>
        public static void Clear(string syncDir)
        {
            try
            {
                string p = StateFilePath(syncDir);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
            try
            {
                string p = ReasonsFilePath(syncDir);
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }
    }

    /// <summary>
    /// Taxonomy of timeline events.
    /// </summary>
    public static class TimelineEventTaxonomy
    {
        // --- Event classes -------------------------------------------------
        public const string FILE_CREATED                    = "file_created";
        public const string FILE_MODIFIED                   = "file_modified";
        public const string FILE_DELETED                    = "file_deleted";
        public const string FILE_RENAMED                    = "file_renamed";
        public const string FILE_MOVED                      = "file_moved";
        public const string FILE_UPLOAD_STARTED             = "file_upload_started";
        public const string FILE_UPLOAD_COMPLETED           = "file_upload_completed";
        public const string FILE_UPLOAD_VERIFIED            = "file_upload_verified";
        public const string FILE_EXTERNAL_CHANGE_DETECTED   = "file_external_change_detected";
        public const string FILE_INVENTORY_MATCH_SKIPPED    = "file_inventory_match_skipped";
        public const string FILE_CONFLICT_DETECTED          = "file_conflict_detected";
        public const string FILE_PUSH_BLOCKED_STALE         = "file_push_blocked_stale";
        public const string FILE_MERGE_REQUESTED            = "file_merge_requested";
        public const string FILE_MERGE_COMPLETED            = "file_merge_completed";
        public const string FILE_MERGE_REJECTED             = "file_merge_rejected";

        // --- Source types --------------------------------------------------
        public const string SOURCE_GATE_LOCAL                  = "gate_local";
        public const string SOURCE_GATE_REMOTE_PEER            = "gate_remote_peer";
        public const string SOURCE_FTP_DIRECT_OR_EXTERNAL      = "ftp_direct_or_external";
        public const string SOURCE_SNAPSHOT_DIFF               = "snapshot_diff";
        public const string SOURCE_JOURNAL_DIFF                = "journal_diff";
        public const string SOURCE_UNKNOWN                     = "unknown";

        /// <summary>
        /// All valid event classes.
        /// </summary>
        public static readonly string[] AllEventClasses = new string[]
        {
            FILE_CREATED, FILE_MODIFIED, FILE_DELETED, FILE_RENAMED, FILE_MOVED,
            FILE_UPLOAD_STARTED, FILE_UPLOAD_COMPLETED, FILE_UPLOAD_VERIFIED,
            FILE_EXTERNAL_CHANGE_DETECTED, FILE_INVENTORY_MATCH_SKIPPED,
            FILE_CONFLICT_DETECTED, FILE_PUSH_BLOCKED_STALE,
            FILE_MERGE_REQUESTED, FILE_MERGE_COMPLETED, FILE_MERGE_REJECTED,
        };

        /// <summary>
        /// Lookup list for IsKnownSourceType; the order has no effect.
        /// </summary>
        public static readonly string[] AllSourceTypes = new string[]
        {
            SOURCE_GATE_LOCAL, SOURCE_GATE_REMOTE_PEER,
            SOURCE_FTP_DIRECT_OR_EXTERNAL,
            SOURCE_SNAPSHOT_DIFF, SOURCE_JOURNAL_DIFF, SOURCE_UNKNOWN,
        };

        // --- Family sets ---------------------------------------------------
        public static readonly string[] StructuralMutations = new string[]
        {
            FILE_CREATED, FILE_MODIFIED, FILE_DELETED, FILE_RENAMED, FILE_MOVED,
        };

        /// <summary>
        /// With StructuralMutations and the three sets below, each of the fifteen event classes
        /// sits in exactly one family, so at most one family check is true for any class.
        /// </summary>
        public static readonly string[] UploadLifecycle = new string[]
        {
            FILE_UPLOAD_STARTED, FILE_UPLOAD_COMPLETED, FILE_UPLOAD_VERIFIED,
        };

        public static readonly string[] ObservationEvents = new string[]
        {
            FILE_EXTERNAL_CHANGE_DETECTED, FILE_INVENTORY_MATCH_SKIPPED,
        };

        public static readonly string[] SafetyEvents = new string[]
        {
            FILE_CONFLICT_DETECTED, FILE_PUSH_BLOCKED_STALE,
        };

        public static readonly string[] MergeEvents = new string[]
        {
            FILE_MERGE_REQUESTED, FILE_MERGE_COMPLETED, FILE_MERGE_REJECTED,
        };

        // --- Helpers -------------------------------------------------------
        public static bool IsKnownEventClass(string eventClass)
        {
            // The match is ordinal and case-sensitive: "File_Created" is not known, and neither
            // are legacy names such as "file_add", even though DisplayLabelIt labels them.
            if (string.IsNullOrEmpty(eventClass)) return false;
            for (int i = 0; i < AllEventClasses.Length; i++)
                if (string.Equals(AllEventClasses[i], eventClass, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool IsKnownSourceType(string sourceType)
        {
            // The same ordinal, case-sensitive membership test as IsKnownEventClass, run over
            // AllSourceTypes.
            if (string.IsNullOrEmpty(sourceType)) return false;
            for (int i = 0; i < AllSourceTypes.Length; i++)
                if (string.Equals(AllSourceTypes[i], sourceType, StringComparison.Ordinal)) return true;
            return false;
        }

        public static bool IsStructuralMutation(string eventClass)
        {
            return ContainsString(StructuralMutations, eventClass);
        }

        public static bool IsUploadLifecycle(string eventClass)
        {
            return ContainsString(UploadLifecycle, eventClass);
        }

        public static bool IsObservation(string eventClass)
        {
            return ContainsString(ObservationEvents, eventClass);
        }

        public static bool IsSafety(string eventClass)
        {
            return ContainsString(SafetyEvents, eventClass);
        }

        public static bool IsMerge(string eventClass)
        {
            return ContainsString(MergeEvents, eventClass);
        }

        public static bool IsExternalAnonymousSource(string sourceType)
        {
            // True for the direct-FTP/external source and for unknown; false for any other value,
            // including null or empty.
            return string.Equals(sourceType, SOURCE_FTP_DIRECT_OR_EXTERNAL, StringComparison.Ordinal)
                || string.Equals(sourceType, SOURCE_UNKNOWN, StringComparison.Ordinal);
        }

        /// <summary>
        /// Derive the default source_type for a given event class when no
        /// explicit source is supplied.
        /// </summary>
        public static string DefaultSourceTypeFor(string eventClass)
        {
            // Every known class except external-change detection defaults to the local source, and
            // unrecognised or empty classes get unknown. Example: file_upload_verified gives
            // gate_local, while file_external_change_detected gives ftp_direct_or_external.
            if (string.IsNullOrEmpty(eventClass)) return SOURCE_UNKNOWN;
            if (IsStructuralMutation(eventClass)) return SOURCE_GATE_LOCAL;
            if (IsUploadLifecycle(eventClass))    return SOURCE_GATE_LOCAL;
            if (string.Equals(eventClass, FILE_EXTERNAL_CHANGE_DETECTED, StringComparison.Ordinal))
                return SOURCE_FTP_DIRECT_OR_EXTERNAL;
            if (string.Equals(eventClass, FILE_INVENTORY_MATCH_SKIPPED, StringComparison.Ordinal))
                return SOURCE_GATE_LOCAL;
            if (IsSafety(eventClass))             return SOURCE_GATE_LOCAL;
            if (IsMerge(eventClass))              return SOURCE_GATE_LOCAL;
            return SOURCE_UNKNOWN;
        }

        /// <summary>
        /// User-facing label for a given event class.
        /// </summary>
        public static string DisplayLabelIt(string eventClass)
        {
            if (string.IsNullOrEmpty(eventClass)) return "Unknown event";
            string mapped = eventClass;
            // Map legacy generic classes onto the granular taxonomy where the
            // legacy class is unambiguous.
            if (mapped == "file_add")     mapped = FILE_CREATED;
            if (mapped == "file_modify")  mapped = FILE_MODIFIED;
            if (mapped == "file_delete")  mapped = FILE_DELETED;
            if (mapped == "file_rename")  mapped = FILE_RENAMED;
            if (mapped == "file_move")    mapped = FILE_MOVED;
            // file_cycle and the two staged-conflict names have no granular class, so they return
            // their label directly instead of going through the switch.
            if (mapped == "file_cycle")   return "Cycle complete";
            if (mapped == "file_conflict_staged" || mapped == "conflict_staged")
                return "Difference awaiting review";

            // Case-sensitive; anything not listed, such as "file_sync", falls through to "Event:
            // file_sync".
            switch (mapped)
            {
                case FILE_CREATED:                  return "File created";
                case FILE_MODIFIED:                 return "File modified";
                case FILE_DELETED:                  return "File deleted";
                case FILE_RENAMED:                  return "File renamed";
                case FILE_MOVED:                    return "File moved";
                case FILE_UPLOAD_STARTED:           return "Upload started";
                case FILE_UPLOAD_COMPLETED:         return "Upload completed";
                case FILE_UPLOAD_VERIFIED:          return "Verified online";
                case FILE_EXTERNAL_CHANGE_DETECTED: return "External change detected";
                case FILE_INVENTORY_MATCH_SKIPPED:  return "Skipped (already aligned)";
                case FILE_CONFLICT_DETECTED:        return "Difference detected";
                case FILE_PUSH_BLOCKED_STALE:       return "Upload held (local version out of date)";
                case FILE_MERGE_REQUESTED:          return "Merge requested";
                case FILE_MERGE_COMPLETED:          return "Merge completed";
                case FILE_MERGE_REJECTED:           return "Merge rejected";
            }
            // Uses the caller's original string; a mapped legacy name never reaches here because
            // every mapping target has a case.
            return "Event: " + eventClass;
        }

        /// <summary>
        /// User-facing label for a given source_type.
        /// </summary>
        public static string SourceLabelIt(string sourceType)
        {
            // Unlike DisplayLabelIt there is no legacy mapping; unlisted values come back as
            // "Source: " followed by the raw value.
            if (string.IsNullOrEmpty(sourceType)) return "Unknown source";
            switch (sourceType)
            {
                case SOURCE_GATE_LOCAL:                  return "Local (this PC)";
                case SOURCE_GATE_REMOTE_PEER:            return "Teammate workstation";
                case SOURCE_FTP_DIRECT_OR_EXTERNAL:      return "Direct FTP or anonymous workstation";
                case SOURCE_SNAPSHOT_DIFF:               return "Remote snapshot difference";
                case SOURCE_JOURNAL_DIFF:                return "Journal difference";
                case SOURCE_UNKNOWN:                     return "Unidentified source";
            }
            return "Source: " + sourceType;
        }

        private static bool ContainsString(string[] arr, string needle)
        {
            // A null array or an empty needle means no match, so every family check is false for
            // null or empty classes.
            if (arr == null || string.IsNullOrEmpty(needle)) return false;
            for (int i = 0; i < arr.Length; i++)
                if (string.Equals(arr[i], needle, StringComparison.Ordinal)) return true;
            return false;
        }
    }

    /// <summary>
    /// On-disk durable state for the schedule plan.
    ///
    /// Design goals:
    ///   - Hand-rolled JSON emit/parse.
    ///   - Tmp-rename atomic write. Never partial.
    ///   - Any process can Load the file.
    /// </summary>
    public static class ScheduleStateStore
    {
        /// <summary>
        /// Mutable record of one scheduler plan. Save stamps WrittenAtUtc and WrittenByPid on the
        /// passed instance itself, and Load builds a new instance from the file.
        /// </summary>
        public sealed class SchedulePlan
        {
            public int    SchemaVersion;
            public string Site;
            public bool   SchedulerAlive;
            public DateTime NextDueUtc;
            public int    IntervalSeconds;
            public DateTime LastScheduleRequestedUtc;
            public DateTime LastScheduleAppliedUtc;
            public string LastScheduleReasonCode;
            public DateTime RetryBackoffUntilUtc;
            public string LastCorrectionId;
            public string LastCorrectionActionCode;
            public DateTime WrittenAtUtc;
            public int    WrittenByPid;

            /// <summary>
            /// DateTime.MinValue marks a time as unset: AppendDate writes it as an empty string,
            /// and ParseD turns an empty or missing value back into MinValue. IsAlive treats an
            /// unset applied time as not alive.
            /// </summary>
            public SchedulePlan()
            {
                SchemaVersion = 1;
                Site = "";
                SchedulerAlive = false;
                NextDueUtc = DateTime.MinValue;
                IntervalSeconds = 0;
                LastScheduleRequestedUtc = DateTime.MinValue;
                LastScheduleAppliedUtc = DateTime.MinValue;
                LastScheduleReasonCode = "";
                RetryBackoffUntilUtc = DateTime.MinValue;
                LastCorrectionId = "";
                LastCorrectionActionCode = "";
                WrittenAtUtc = DateTime.MinValue;
                WrittenByPid = 0;
            }
        }

        public const int    SCHEMA_VERSION = 1;
        public const string FILE_NAME      = "schedule_state.json";
        public const string TMP_SUFFIX     = ".tmp";

        public static readonly TimeSpan DUPLICATE_TOLERANCE = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Writes .sync/schedule_state.json under the project folder and returns false on any
        /// failure instead of throwing. A failure before the swap leaves the previous file
        /// untouched.
        /// </summary>
        public static bool Save(string projectFolder, SchedulePlan plan)
        {
            if (string.IsNullOrEmpty(projectFolder) || plan == null) return false;

            string syncDir = System.IO.Path.Combine(projectFolder, ".sync");
            try { if (!System.IO.Directory.Exists(syncDir)) System.IO.Directory.CreateDirectory(syncDir); }
            catch { return false; }

            string target = System.IO.Path.Combine(syncDir, FILE_NAME);
            string tmp    = target + TMP_SUFFIX;

            // The caller's plan object is stamped before serialising, so it keeps these values
            // even if the write later fails.
            plan.WrittenAtUtc = DateTime.UtcNow;
            try { plan.WrittenByPid = System.Diagnostics.Process.GetCurrentProcess().Id; }
            catch { plan.WrittenByPid = 0; }

            string body;
            try { body = SerializeJson(plan); }
            catch { return false; }

            // 1) Write to tmp with WriteThrough and flush to disk.
            try
            {
                // FileShare.None keeps other processes from opening the temporary file while it is
                // written. WriteThrough plus Flush(true) asks the OS to push the bytes to disk
                // before the swap.
                using (var stream = new System.IO.FileStream(
                    tmp,
                    System.IO.FileMode.Create,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None,
                    bufferSize: 4096,
                    options: System.IO.FileOptions.WriteThrough))
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(body);
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
            }
            catch
            {
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                return false;
            }

            // 2) Atomic swap.
            try
            {
                // File.Replace needs an existing destination, so the first save uses Move instead;
                // passing null as the backup name skips a backup copy.
                if (System.IO.File.Exists(target))
                    System.IO.File.Replace(tmp, target, null);
                else
                    System.IO.File.Move(tmp, target);
            }
            catch
            {
                // A failed swap removes the temporary file; Load only ever reads the final name,
                // never the .tmp one.
                try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the same path Save writes. Returns null for an empty folder argument, a missing or
        /// empty file, or any read failure. Missing keys fall back to the SchedulePlan defaults.
        /// </summary>
        public static SchedulePlan Load(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string p = System.IO.Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!System.IO.File.Exists(p)) return null;
            try
            {
                string body = System.IO.File.ReadAllText(p, System.Text.Encoding.UTF8);
                return DeserializeJson(body);
            }
            catch { return null; }
        }

        /// <summary>
        /// Liveness without suspend time: true only while now is before the last applied time plus
        /// the interval plus 30 seconds.
        /// </summary>
        public static bool IsAlive(SchedulePlan plan, DateTime nowUtc)
        {
            return IsAlive(plan, nowUtc, 0);
        }

        /// <summary>
        /// Suspend-aware variant. The caller passes the time the process was
        /// not awake (in seconds) as <paramref name="notAwakeSeconds"/>; it
        /// extends the liveness threshold.
        /// </summary>
        public static bool IsAlive(SchedulePlan plan, DateTime nowUtc, double notAwakeSeconds)
        {
            // A plan that was never applied, or that has no positive interval, cannot show the
            // scheduler running, so it counts as dead.
            if (plan == null) return false;
            if (plan.LastScheduleAppliedUtc == DateTime.MinValue) return false;
            if (plan.IntervalSeconds <= 0) return false;

            // Allows a 30-second grace past one interval. Example: applied at 12:00:00 with a
            // 300-second interval gives a threshold of 12:05:30.
            DateTime threshold = plan.LastScheduleAppliedUtc
                .AddSeconds(plan.IntervalSeconds)
                .AddSeconds(30);

            if (notAwakeSeconds > 0)
            {
                // Suspend time extends the window: the same plan with 120 seconds asleep stays
                // alive until 12:07:30. If the sum overflows the DateTime range, the plan is
                // reported alive.
                try { threshold = threshold.AddSeconds(notAwakeSeconds); }
                catch (System.ArgumentOutOfRangeException) { return true; }
            }
            // The comparison is strict, so exactly at the threshold the scheduler counts as dead.
            return nowUtc < threshold;
        }

        // --- Hand-rolled JSON

        private static string SerializeJson(SchedulePlan p)
        {
            // Fields are written in a fixed order, but the parser does not depend on it, since it
            // looks up each key by name.
            var sb = new System.Text.StringBuilder(512);
            sb.Append('{');
            // Only this first field omits the leading comma; every other appender always writes
            // one, so this field must stay first.
            AppendF(sb, "schema_version",                p.SchemaVersion.ToString(), first: true);
            AppendF(sb, "site",                          p.Site ?? "");
            AppendBool(sb, "scheduler_alive",            p.SchedulerAlive);
            AppendDate(sb, "next_due_utc",               p.NextDueUtc);
            AppendInt(sb, "interval_seconds",            p.IntervalSeconds);
            AppendDate(sb, "last_schedule_requested_utc",p.LastScheduleRequestedUtc);
            AppendDate(sb, "last_schedule_applied_utc",  p.LastScheduleAppliedUtc);
            AppendF(sb, "last_schedule_reason_code",     p.LastScheduleReasonCode ?? "");
            AppendDate(sb, "retry_backoff_until_utc",    p.RetryBackoffUntilUtc);
            AppendF(sb, "last_correction_id",            p.LastCorrectionId ?? "");
            AppendF(sb, "last_correction_action_code",   p.LastCorrectionActionCode ?? "");
            AppendDate(sb, "written_at_utc",             p.WrittenAtUtc);
            AppendInt(sb, "written_by_pid",              p.WrittenByPid);
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Finds each field by searching the whole text for its quoted key followed by a colon,
        /// whatever the order. A missing key yields the same default the SchedulePlan constructor
        /// sets.
        /// </summary>
        private static SchedulePlan DeserializeJson(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            var p = new SchedulePlan();
            p.SchemaVersion                 = ParseI(raw, "schema_version", 1);
            p.Site                          = ParseS(raw, "site");
            p.SchedulerAlive                = ParseB(raw, "scheduler_alive", false);
            p.NextDueUtc                    = ParseD(raw, "next_due_utc");
            p.IntervalSeconds               = ParseI(raw, "interval_seconds", 0);
            p.LastScheduleRequestedUtc      = ParseD(raw, "last_schedule_requested_utc");
            p.LastScheduleAppliedUtc        = ParseD(raw, "last_schedule_applied_utc");
            p.LastScheduleReasonCode        = ParseS(raw, "last_schedule_reason_code");
            p.RetryBackoffUntilUtc          = ParseD(raw, "retry_backoff_until_utc");
            p.LastCorrectionId              = ParseS(raw, "last_correction_id");
            p.LastCorrectionActionCode      = ParseS(raw, "last_correction_action_code");
            p.WrittenAtUtc                  = ParseD(raw, "written_at_utc");
            p.WrittenByPid                  = ParseI(raw, "written_by_pid", 0);
            return p;
        }

        /// <summary>
        /// Writes a quoted string field; the first flag suppresses the comma separator for the
        /// opening field.
        /// </summary>
        private static void AppendF(System.Text.StringBuilder sb, string k, string v, bool first = false)
        {
            if (!first) sb.Append(',');
            sb.Append('\"').Append(k).Append("\":\"");
            EscapeS(sb, v ?? "");
            sb.Append('\"');
        }
        private static void AppendInt(System.Text.StringBuilder sb, string k, int v)
        {
            sb.Append(',');
            sb.Append('\"').Append(k).Append("\":").Append(v);
        }
        private static void AppendBool(System.Text.StringBuilder sb, string k, bool v)
        {
            sb.Append(',');
            sb.Append('\"').Append(k).Append("\":").Append(v ? "true" : "false");
        }
        /// <summary>
        /// Dates use the round-trip "o" format, and an unset MinValue is written as an empty
        /// string.
        /// </summary>
        private static void AppendDate(System.Text.StringBuilder sb, string k, DateTime v)
        {
            sb.Append(',');
            sb.Append('\"').Append(k).Append("\":\"").Append(v == DateTime.MinValue ? "" : v.ToString("o")).Append('\"');
        }

        private static void EscapeS(System.Text.StringBuilder sb, string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\"')      sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 0x20)  sb.Append("\\u").Append(((int)c).ToString("x4"));
                else                sb.Append(c);
            }
        }

        /// <summary>
        /// Returns the text between the opening quote after the key and the next quote, then
        /// unescapes quote, backslash, newline, carriage return and tab. A missing key or an
        /// unterminated value gives an empty string.
        /// </summary>
        private static string ParseS(string raw, string k)
        {
            string tok = "\"" + k + "\":\"";
            int s = raw.IndexOf(tok, System.StringComparison.Ordinal);
            if (s < 0) return "";
            s += tok.Length;
            int e = raw.IndexOf('\"', s);
            if (e < 0) return "";
            return raw.Substring(s, e - s).Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t");
        }

        /// <summary>
        /// Reads the run of digits and minus signs right after the key and colon, so
        /// "interval_seconds":300 gives 300. No digits, an unparsable run such as "3-0", or an int
        /// overflow returns the default.
        /// </summary>
        private static int ParseI(string raw, string k, int def)
        {
            string tok = "\"" + k + "\":";
            int s = raw.IndexOf(tok, System.StringComparison.Ordinal);
            if (s < 0) return def;
            s += tok.Length;
            int e = s;
            while (e < raw.Length && ((raw[e] >= '0' && raw[e] <= '9') || raw[e] == '-')) e++;
            if (e == s) return def;
            int v;
            return int.TryParse(raw.Substring(s, e - s), out v) ? v : def;
        }

        /// <summary>
        /// Skips spaces and tabs after the colon, then accepts only the literal true or false;
        /// anything else, including a quoted value, gives the default.
        /// </summary>
        private static bool ParseB(string raw, string k, bool def)
        {
            string tok = "\"" + k + "\":";
            int s = raw.IndexOf(tok, System.StringComparison.Ordinal);
            if (s < 0) return def;
            s += tok.Length;
            while (s < raw.Length && (raw[s] == ' ' || raw[s] == '\t')) s++;
            if (s + 4 <= raw.Length && raw.Substring(s, 4) == "true")  return true;
            if (s + 5 <= raw.Length && raw.Substring(s, 5) == "false") return false;
            return def;
        }

        /// <summary>
        /// Dates are stored as strings, so ParseS extracts them first. RoundtripKind keeps the UTC
        /// kind from the "o" suffix, and empty or unparsable text becomes MinValue.
        /// </summary>
        private static DateTime ParseD(string raw, string k)
        {
            string s = ParseS(raw, k);
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime d;
            return DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out d)
                ? d : DateTime.MinValue;
        }
    }
}
