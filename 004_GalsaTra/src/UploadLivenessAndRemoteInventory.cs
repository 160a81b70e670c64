/*
 * Tracks, per site name, how many sync cycles pass without an upload and turns that count into a
 * severity and, at most twice per stall, a request for recovery. Recovery itself is carried out by
 * writing a force_resync flag file under the project's .sync folder. Callers report each upload
 * with RecordUploadEmission and each finished cycle with RecordCycleEnd, then read Check or
 * GetUserFacingBadge. Check itself spends a recovery attempt whenever it reports RecoveryNeeded.
 * All per-site state lives in one static dictionary behind a single lock, and the remote file
 * inventory is saved and loaded as a tab-separated sidecar written through a temporary file that
 * is then swapped into place.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Globalization;
using System.Linq;

namespace GalsaTra
{
    // Per-site liveness tracking for the upload path: cycles since the last
    // upload, last upload time, pending local changes and the last error.
    // Recovery is requested only when BOTH:
    //   (a) pending_local > 0 (a real upload backlog), AND
    //   (b) cycles_since_last_upload >= RECOVERY_TRIGGER_CYCLES,
    // limited to MAX_RECOVERY_ATTEMPTS with RECOVERY_BACKOFF_MINUTES between them.
    public static class UploadLivenessTracker
    {
        /// <summary>
        /// Mutable per-site record, read and written only while holding _lock; its DateTime fields
        /// stay at default(DateTime) until first set, and Check reads a default LastRecoveryUtc as
        /// 'no recovery requested yet'.
        /// </summary>
        public sealed class State
        {
            /// <summary>
            /// Reset to zero by any upload and incremented by each cycle that reports zero uploads.
            /// </summary>
            public int CyclesSinceLastUpload;
            /// <summary>
            /// Backlog size from the latest RecordCycleEnd; zero or negative makes Check report ok
            /// whatever the idle count is.
            /// </summary>
            public int PendingLocalLastSeen;
            public DateTime LastUploadUtc;
            public DateTime LastCheckUtc;
            public string LastErrorReason;
            /// <summary>
            /// Cleared by RecordUploadEmission or Reset, so a stall that never sees an upload gets
            /// at most MAX_RECOVERY_ATTEMPTS requests.
            /// </summary>
            public int RecoveryAttempts;
            public DateTime LastRecoveryUtc;
        }

        /// <summary>
        /// The thresholds are tested from the highest down: with a backlog, 0 to 2 idle cycles is
        /// ok, 3 to 4 warn, 5 to 7 stall, and 8 or more needs_review.
        /// </summary>
        public const int WARN_THRESHOLD_CYCLES = 3;
        public const int STALL_THRESHOLD_CYCLES = 5;
        public const int RECOVERY_TRIGGER_CYCLES = 8;
        /// <summary>
        /// With 2 attempts and a 15-minute gap, a lasting stall gets a recovery request at its
        /// first check at 8 or more cycles, a second one no sooner than 15 minutes later, and then
        /// none until an upload resets the budget.
        /// </summary>
        public const int MAX_RECOVERY_ATTEMPTS = 2;
        public const int RECOVERY_BACKOFF_MINUTES = 15;

        /// <summary>
        /// Keyed ignoring case, so "Site" and "site" share one state.
        /// </summary>
        private static readonly Dictionary<string, State> _states = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock for all sites; every read and write of _states and of a State's fields happens
        /// inside it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Creates the state on first sight, then clears both the idle count and the recovery
        /// budget, so a later stall starts with a full MAX_RECOVERY_ATTEMPTS. LastRecoveryUtc is
        /// left as it is, so the backoff still runs from the last request.
        /// </summary>
        public static void RecordUploadEmission(string site)
        {
            if (string.IsNullOrEmpty(site)) return;
            lock (_lock)
            {
                State s;
                if (!_states.TryGetValue(site, out s))
                {
                    s = new State();
                    _states[site] = s;
                }
                s.CyclesSinceLastUpload = 0;
                s.LastUploadUtc = DateTime.UtcNow;
                s.RecoveryAttempts = 0;
            }
        }

        /// <summary>
        /// Only uploadCount drives the idle count: zero increments it, any other value, negative
        /// included, sets it back to 0. Example: three cycles with count 0 after an upload leave
        /// CyclesSinceLastUpload at 3, which Check reports as warn when pendingLocal is positive.
        /// </summary>
        public static void RecordCycleEnd(string site, int pendingLocal, int uploadCount, string lastErrorReason)
        {
            if (string.IsNullOrEmpty(site)) return;
            lock (_lock)
            {
                State s;
                if (!_states.TryGetValue(site, out s))
                {
                    s = new State();
                    _states[site] = s;
                }
                // Overwritten each cycle, so only the latest backlog size matters to Check.
                s.PendingLocalLastSeen = pendingLocal;
                s.LastCheckUtc = DateTime.UtcNow;
                // A cycle without an error keeps the earlier reason, so LastErrorReason holds the
                // most recent reported error, not necessarily one from this cycle.
                if (!string.IsNullOrEmpty(lastErrorReason))
                    s.LastErrorReason = lastErrorReason;

                if (uploadCount == 0)
                {
                    s.CyclesSinceLastUpload++;
                }
                else
                {
                    // Unlike RecordUploadEmission, this reset leaves LastUploadUtc and
                    // RecoveryAttempts untouched.
                    s.CyclesSinceLastUpload = 0;
                }
            }
        }

        /// <summary>
        /// Copied out under the lock so callers read it without holding _lock; Severity is one of
        /// ok, warn, stall or needs_review.
        /// </summary>
        public sealed class StallInfo
        {
            public bool IsStalled;
            public bool RecoveryNeeded;
            public int CyclesSinceLastUpload;
            public int PendingLocalCount;
            public DateTime LastUploadUtc;
            public string LastErrorReason;
            public string Severity;
        }

        /// <summary>
        /// Not a pure read: when it reports RecoveryNeeded it also spends one attempt and stamps
        /// LastRecoveryUtc, so two calls in a row never both return RecoveryNeeded. Every caller
        /// shares that effect; GetUserFacingBadge reads the severity without it.
        /// </summary>
        public static StallInfo Check(string site)
        {
            StallInfo si = new StallInfo { Severity = "ok" };
            // An empty site or one never reported returns ok with all counts at zero and IsStalled
            // false.
            if (string.IsNullOrEmpty(site)) return si;
            lock (_lock)
            {
                State s;
                if (!_states.TryGetValue(site, out s)) return si;
                si.CyclesSinceLastUpload = s.CyclesSinceLastUpload;
                si.PendingLocalCount = s.PendingLocalLastSeen;
                si.LastUploadUtc = s.LastUploadUtc;
                si.LastErrorReason = s.LastErrorReason;

                // Without a backlog the site is ok even after many idle cycles, since there is
                // nothing waiting to upload.
                if (s.PendingLocalLastSeen <= 0)
                {
                    si.Severity = "ok";
                    return si;
                }
                // Example: pending 4, 9 idle cycles, no attempts yet: needs_review with
                // RecoveryNeeded true and attempts becomes 1; a check 10 minutes later is
                // needs_review without RecoveryNeeded; one at 15 minutes or later sets it again
                // and attempts becomes 2, the last allowed.
                if (s.CyclesSinceLastUpload >= RECOVERY_TRIGGER_CYCLES)
                {
                    si.IsStalled = true;
                    si.Severity = "needs_review";
                    if (s.RecoveryAttempts < MAX_RECOVERY_ATTEMPTS
                        && (s.LastRecoveryUtc == default(DateTime)
                            || (DateTime.UtcNow - s.LastRecoveryUtc).TotalMinutes >= RECOVERY_BACKOFF_MINUTES))
                    {
                        si.RecoveryNeeded = true;
                        s.RecoveryAttempts++;
                        s.LastRecoveryUtc = DateTime.UtcNow;
                    }
                }
                else if (s.CyclesSinceLastUpload >= STALL_THRESHOLD_CYCLES)
                {
                    si.IsStalled = true;
                    si.Severity = "stall";
                }
                else if (s.CyclesSinceLastUpload >= WARN_THRESHOLD_CYCLES)
                {
                    si.Severity = "warn";
                }
                return si;
            }
        }

        /// <summary>
        /// Returns null for ok so a caller can hide the badge; the cycle count shown is the idle
        /// count at the moment of this check.
        /// </summary>
        public static string GetUserFacingBadge(string site)
        {
            StallInfo si = PeekSeverity(site);
            if (si.Severity == "warn")
                return "Upload slow (" + si.CyclesSinceLastUpload + " cycles)";
            if (si.Severity == "stall")
                return "Upload stalled (" + si.CyclesSinceLastUpload + " cycles)";
            if (si.Severity == "needs_review")
                return "Upload blocked — needs review";
            return null;
        }

        /// <summary>
        /// Same severity as Check, but leaves the recovery budget and its timestamp untouched.
        /// </summary>
        private static StallInfo PeekSeverity(string site)
        {
            StallInfo si = new StallInfo { Severity = "ok" };
            if (string.IsNullOrEmpty(site)) return si;
            lock (_lock)
            {
                State s;
                if (!_states.TryGetValue(site, out s) || s.PendingLocalLastSeen <= 0) return si;
                si.CyclesSinceLastUpload = s.CyclesSinceLastUpload;
                if (s.CyclesSinceLastUpload >= RECOVERY_TRIGGER_CYCLES) si.Severity = "needs_review";
                else if (s.CyclesSinceLastUpload >= STALL_THRESHOLD_CYCLES) si.Severity = "stall";
                else if (s.CyclesSinceLastUpload >= WARN_THRESHOLD_CYCLES) si.Severity = "warn";
            }
            return si;
        }

        /// <summary>
        /// Works apart from the tracker state: it touches neither _states nor the lock, and only
        /// writes key=value lines into localFolder/.sync/force_resync, overwriting any earlier
        /// flag. Returns false for an empty folder or any IO failure and true once the file is
        /// written.
        /// </summary>
        public static bool TriggerRecovery(string localFolder, string site, string reason)
        {
            if (string.IsNullOrEmpty(localFolder)) return false;
            try
            {
                string galsaTraDir = Path.Combine(localFolder, ".sync");
                if (!Directory.Exists(galsaTraDir))
                {
                    // A failed directory creation returns false here instead of reaching the outer
                    // catch, so no failure line is logged for it.
                    try { Directory.CreateDirectory(galsaTraDir); } catch { return false; }
                }
                string forcePath = Path.Combine(galsaTraDir, "force_resync");
                // A null site or reason is written as an empty value, since string concatenation
                // treats null as empty.
                File.WriteAllText(forcePath,
                    "triggered_by=UploadLivenessTracker\n" +
                    "ts=" + DateTime.UtcNow.ToString("o") + "\n" +
                    "site=" + site + "\n" +
                    "reason=" + reason + "\n");
                // The FO call sits in its own try so an exception from it cannot turn a written
                // flag into a false return.
                try { FO.Log("UPLOAD_LIVENESS_RECOVERY site=" + site + " flag_written=" + forcePath + " reason=" + reason); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { FO.Log("UPLOAD_LIVENESS_RECOVERY_FAIL site=" + site + " ex=" + ex.Message); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Drops everything for the site, recovery budget and backoff stamp included; the next
        /// report recreates the state from zero.
        /// </summary>
        public static void Reset(string site)
        {
            if (string.IsNullOrEmpty(site)) return;
            lock (_lock)
            {
                _states.Remove(site);
            }
        }
    }

    // Persists the remote inventory (path, mtime, size, sha256, last fetch)
    // to the project folder's .sync/remote_inventory.tsv sidecar.
    //
    // Format: the first line holds the schema tag followed by a tab and the
    // column headers; each further line is one tab-separated entry.
    // Atomic write via .tmp + FileStream.Flush(true) + File.Replace.
    public static class RemoteInventoryStore
    {
        /// <summary>
        /// Unset dates are DateTime.MinValue and are written as empty columns; Load turns empty or
        /// unparsable dates back into MinValue.
        /// </summary>
        public sealed class Entry
        {
            public string Path;
            public DateTime RemoteMtimeUtc;
            public long SizeBytes;
            public string RemoteSha256;
            public DateTime LastFetchedUtc;
            public Entry() { Path = ""; RemoteMtimeUtc = DateTime.MinValue; SizeBytes = 0; RemoteSha256 = ""; LastFetchedUtc = DateTime.MinValue; }
        }

        /// <summary>
        /// Carries no data; it appears only as a parameter and return type of the members at the
        /// end of this class.
        /// </summary>
        public sealed class SnapshotPhpResponse
        {
            public SnapshotPhpResponse() { }
        }

        public const string FILE_NAME = "remote_inventory.tsv";
        public const string TMP_SUFFIX = ".tmp";
        public const string HEADER_TAG = "#RemoteInventory v1";

        public const int REFRESH_CYCLES_LARGE = 5;
        public const int REFRESH_CYCLES_MASSIVE = 30;
        public const double REFRESH_TTL_MAX_HOURS = 24.0;

        /// <summary>
        /// Rewrites the whole inventory each time, never appending: the text is built in memory,
        /// written to remote_inventory.tsv.tmp and then swapped over the target. Returns false
        /// without throwing for an empty folder, a null list or any IO failure, deleting the
        /// temporary file if one was left.
        /// </summary>
        public static bool Save(string projectFolder, List<Entry> entries)
        {
            if (string.IsNullOrEmpty(projectFolder) || entries == null) return false;
            string galsaTraDir = Path.Combine(projectFolder, ".sync");
            try { if (!Directory.Exists(galsaTraDir)) Directory.CreateDirectory(galsaTraDir); }
            catch { return false; }

            string target = Path.Combine(galsaTraDir, FILE_NAME);
            string tmp = target + TMP_SUFFIX;

            // Only an initial capacity guess of 128 characters per entry; the builder grows as
            // needed.
            StringBuilder sb = new StringBuilder(entries.Count * 128);
            // Load checks only that the first line starts with HEADER_TAG; the column names after
            // the tab are for readers of the file.
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("path\tremote_mtime_utc\tsize_bytes\tremote_sha256\tlast_fetched_utc\n");
            foreach (Entry en in entries)
            {
                // Null entries and entries without a path are skipped, so rows written here always
                // have a non-empty first column.
                if (en == null || string.IsNullOrEmpty(en.Path)) continue;
                sb.Append(en.Path).Append('\t');
                sb.Append(FormatDate(en.RemoteMtimeUtc)).Append('\t');
                sb.Append(en.SizeBytes).Append('\t');
                sb.Append(en.RemoteSha256 ?? "").Append('\t');
                sb.Append(FormatDate(en.LastFetchedUtc)).Append('\n');
            }

            try
            {
                // FileMode.Create truncates a .tmp left over from an earlier failed save, and
                // FileShare.None keeps other openers out while it is written.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so the file that
                    // replaces the target is complete.
                    fs.Flush(true);
                }
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }

            try
            {
                // File.Replace needs an existing target, so File.Move handles the first save; with
                // a null backup name no backup copy is kept.
                if (File.Exists(target))
                    File.Replace(tmp, target, null);
                else
                    File.Move(tmp, target);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Three outcomes: null for an empty folder, a wrong header or a read failure; an empty
        /// list when the file is missing or blank; otherwise the entries in file order. Rows with
        /// fewer than five tab-separated columns are skipped and extra columns are ignored.
        /// </summary>
        public static List<Entry> Load(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string target = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(target)) return new List<Entry>();

            try
            {
                // Empty lines are dropped, including the one after the final newline that Save
                // writes.
                string[] lines = File.ReadAllText(target, Encoding.UTF8).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) return new List<Entry>();

                // A wrong header returns null rather than an empty list, so a caller can tell an
                // unreadable file from an empty inventory.
                if (!lines[0].StartsWith(HEADER_TAG, StringComparison.Ordinal)) return null;

                List<Entry> result = new List<Entry>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] cols = lines[i].Split('\t');
                    if (cols.Length < 5) continue;
                    Entry e = new Entry();
                    e.Path = cols[0];
                    e.RemoteMtimeUtc = ParseDate(cols[1]);
                    // A size that does not parse leaves SizeBytes at 0, since TryParse writes 0 on
                    // failure.
                    long.TryParse(cols[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.SizeBytes);
                    e.RemoteSha256 = cols[3] ?? "";
                    e.LastFetchedUtc = ParseDate(cols[4]);
                    result.Add(e);
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// MinValue becomes an empty column; any other value is written in round-trip "o" form,
        /// which keeps the Kind marker for ParseDate.
        /// </summary>
        private static string FormatDate(DateTime t)
        {
            if (t == DateTime.MinValue) return "";
            return t.ToString("o", CultureInfo.InvariantCulture);
        }
        private static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime d;
            // RoundtripKind keeps the zone information from the "o" text; ToUniversalTime then
            // converts Local values, keeps Utc ones and treats Unspecified as local time.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)) return d.ToUniversalTime();
            return DateTime.MinValue;
        }

        /// <summary>
        /// Returns the index of the brace that closes the one at openIdx, or -1 if it never closes;
        /// braces inside double quotes are skipped, and a quote right after a backslash does not
        /// toggle the string state. Example: for {"a":"}"} from index 0 the quoted brace is skipped
        /// and 8 is returned.
        /// </summary>
        private static int FindMatchingBrace(string s, int openIdx)
        {
            int depth = 0; bool inStr = false;
            for (int i = openIdx; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' && (i == 0 || s[i-1] != '\\')) inStr = !inStr;
                if (!inStr)
                {
                    if (c == '{') depth++;
                    else if (c == '}')
                    {
                        depth--;
                        if (depth == 0) return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Same scan as FindMatchingBrace, counting square brackets instead of braces.
        /// </summary>
        private static int FindMatchingBracket(string s, int openIdx)
        {
            int depth = 0; bool inStr = false;
            for (int i = openIdx; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' && (i == 0 || s[i-1] != '\\')) inStr = !inStr;
                if (!inStr)
                {
                    if (c == '[') depth++;
                    else if (c == ']')
                    {
                        depth--;
                        if (depth == 0) return i;
                    }
                }
            }
            return -1;
        }

        // Retired: only counts the call and returns nothing.
        internal static Entry ParseEntryFromJsonObject(string objStr, DateTime nowUtc)
        {
            LegacyRetired.CountSnapshotPhpCall("RemoteInventoryStore.ParseEntryFromJsonObject");
            return null;
        }

        // Retired: only counts the call and returns nothing.
        internal static SnapshotPhpResponse ParseSnapshotPhpResponse(string body, DateTime nowUtc)
        {
            LegacyRetired.CountSnapshotPhpCall("RemoteInventoryStore.ParseSnapshotPhpResponse");
            return null;
        }

        // Retired: only counts the call.
        internal static void ParseV1Array(string body, int startIdx, DateTime nowUtc, SnapshotPhpResponse resp)
        {
            LegacyRetired.CountSnapshotPhpCall("RemoteInventoryStore.ParseV1Array");
        }

        // Retired: only counts the call.
        internal static void ParseV2Object(string body, DateTime nowUtc, SnapshotPhpResponse resp)
        {
            LegacyRetired.CountSnapshotPhpCall("RemoteInventoryStore.ParseV2Object");
        }
    }
}
