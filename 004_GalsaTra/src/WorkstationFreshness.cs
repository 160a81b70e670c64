/*
 * Keeps a small JSON snapshot per workstation under the project's .sync folder. It records when
 * the last full remote scan and the last full sync finished, the staleness threshold and the last
 * decided freshness state. DetermineFreshness is a pure rule that turns a completion time and a
 * threshold into READY_TO_WORK or PROJECT_STALE. Save builds the JSON by hand and swaps it in
 * through a temporary file, the same way the alignment tracker does. Load reads fields back with
 * plain string searches instead of a JSON parser, so it only understands the exact layout Save
 * produces. Both the pre-task check and the push guard read this snapshot.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Per-workstation freshness snapshot.
    ///
    /// ACTIVE: staleness threshold 10 minutes. IDLE: 30 minutes.
    ///
    /// Before any sync / verify / align / push operation this guard must be
    /// present and must report READY_TO_WORK. If it reports PROJECT_STALE,
    /// the caller must auto-refresh before accepting the decision.
    /// </summary>
    public static class WorkstationFreshness
    {
        public const string FILE_NAME = "workstation_freshness.json";
        public const string TMP_SUFFIX = ".tmp";

        /// <summary>
        /// The active value is the snapshot's default threshold. The pre-task check also falls back
        /// to it whenever the stored threshold is zero or less.
        /// </summary>
        public const int DEFAULT_STALENESS_MINUTES_ACTIVE = 10;
        public const int DEFAULT_STALENESS_MINUTES_IDLE   = 30;

        /// <summary>
        /// Compute the freshness state given the last completed timestamp
        /// and the staleness threshold. DateTime.MinValue means that the
        /// caller has not completed that type of scan.
        /// </summary>
        public static string DetermineFreshness(DateTime nowUtc,
                                                DateTime lastCompleted,
                                                int stalenessMinutes)
        {
            // A scan that has never completed is always stale, whatever the threshold is.
            if (lastCompleted == DateTime.MinValue) return "PROJECT_STALE";
            // The comparison is strict. With a threshold of 10, exactly 10 minutes elapsed is
            // still READY_TO_WORK, while 10.5 minutes is PROJECT_STALE. A completion time later
            // than nowUtc gives a negative span and counts as fresh.
            if ((nowUtc - lastCompleted).TotalMinutes > stalenessMinutes) return "PROJECT_STALE";
            return "READY_TO_WORK";
        }

        /// <summary>Atomically write a bare snapshot (caller owns timestamps).</summary>
        public static bool Save(string projectFolder, FreshnessSnapshot snap)
        {
            // Returns false instead of throwing. The caller supplies every timestamp, and nothing
            // here reads the clock.
            if (string.IsNullOrEmpty(projectFolder) || snap == null) return false;
            string syncFolder = Path.Combine(projectFolder, ".sync");
            try { if (!Directory.Exists(syncFolder)) Directory.CreateDirectory(syncFolder); }
            catch { return false; }

            string filePath = Path.Combine(syncFolder, FILE_NAME);
            string tmpPath  = filePath + TMP_SUFFIX;

            StringBuilder sb = new StringBuilder(512);
            // Keys are written in a fixed order with no whitespace. Ex and ExInt in Load depend on
            // this exact form, with quote, colon and quote directly next to each other.
            sb.Append("{");
            sb.Append("\"schema_version\":\"").Append(snap.SchemaVersion ?? "1").Append("\"");
            sb.Append(",\"site\":\"").Append(EscapeJson(snap.Site ?? "")).Append("\"");
            sb.Append(",\"this_workstation_id\":\"").Append(EscapeJson(snap.ThisWorkstationId ?? "")).Append("\"");
            sb.Append(",\"this_workstation_name\":\"").Append(EscapeJson(snap.ThisWorkstationName ?? "")).Append("\"");
            sb.Append(",\"last_full_remote_scan_completed_utc\":\"").Append(FormatDate(snap.LastFullRemoteScanCompletedUtc)).Append("\"");
            sb.Append(",\"last_full_sync_completed_utc\":\"").Append(FormatDate(snap.LastFullSyncCompletedUtc)).Append("\"");
            // The threshold and the boolean are written as bare JSON values. Load treats the
            // boolean as true only when it finds exactly the text written here.
            sb.Append(",\"staleness_threshold_minutes\":").Append(snap.StalenessThresholdMinutes);
            sb.Append(",\"freshness_state\":\"").Append(EscapeJson(snap.FreshnessState ?? "")).Append("\"");
            sb.Append(",\"freshness_state_decided_at_utc\":\"").Append(FormatDate(snap.FreshnessStateDecidedAtUtc)).Append("\"");
            sb.Append(",\"stale_reason\":\"").Append(EscapeJson(snap.StaleReason ?? "")).Append("\"");
            sb.Append(",\"auto_refresh_in_progress\":").Append(snap.AutoRefreshInProgress ? "true" : "false");
            sb.Append("}");

            try
            {
                // This uses the same temporary-file-then-swap sequence as the alignment tracker.
                // The data is written through to disk, then File.Replace swaps it over an existing
                // file or File.Move places it on the first save, and the temporary file is removed
                // on any failure.
                using (FileStream fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return false;
            }

            try
            {
                if (File.Exists(filePath))
                {
                    File.Replace(tmpPath, filePath, null);
                }
                else
                {
                    File.Move(tmpPath, filePath);
                }
            }
            catch
            {
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return false;
            }
            return true;
        }

        public static FreshnessSnapshot Load(string projectFolder)
        {
            // A missing folder, a missing file or any read error gives null, which callers treat
            // as having no snapshot.
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string filePath = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(filePath)) return null;
            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                // Each missing string key falls back to the same value the constructor uses, and
                // each missing date becomes MinValue. A missing threshold reads as 0, which the
                // pre-task check replaces with the active default.
                return new FreshnessSnapshot
                {
                    SchemaVersion = Ex(json, "schema_version") ?? "1",
                    Site = Ex(json, "site") ?? "",
                    ThisWorkstationId = Ex(json, "this_workstation_id") ?? "",
                    ThisWorkstationName = Ex(json, "this_workstation_name") ?? "",
                    LastFullRemoteScanCompletedUtc = ParseDate(Ex(json, "last_full_remote_scan_completed_utc")),
                    LastFullSyncCompletedUtc = ParseDate(Ex(json, "last_full_sync_completed_utc")),
                    StalenessThresholdMinutes = ExInt(json, "staleness_threshold_minutes"),
                    FreshnessState = Ex(json, "freshness_state") ?? "",
                    FreshnessStateDecidedAtUtc = ParseDate(Ex(json, "freshness_state_decided_at_utc")),
                    StaleReason = Ex(json, "stale_reason") ?? "",
                    AutoRefreshInProgress = json.IndexOf("\"auto_refresh_in_progress\":true", StringComparison.Ordinal) >= 0
                };
            }
            catch { return null; }
        }

        // -- helpers --
        private static string EscapeJson(string s) =>
            s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "");
        /// <summary>
        /// Finds the first occurrence of the key followed by colon and quote, then returns the text
        /// up to the next quote that is not preceded by a backslash, undoing the escapes that
        /// EscapeJson adds. For example, the stored value a\"b comes back as a"b.
        /// </summary>
        private static string Ex(string json, string key)
        {
            string needle = "\"" + key + "\":\"";
            int pos = json.IndexOf(needle, StringComparison.Ordinal);
            if (pos < 0) return null;
            int start = pos + needle.Length;
            int end = start;
            while (end < json.Length)
            {
                if (json[end] == '"' && (end == 0 || json[end - 1] != '\\')) break;
                end++;
            }
            // Reaching the end of the text without a closing quote means the value is cut off, so
            // null is returned instead of a partial value.
            if (end >= json.Length) return null;
            return json.Substring(start, end - start).Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\n", "\n");
        }
        private static int ExInt(string json, string key)
        {
            // Collects the first run of digits and minus signs after the key and skips anything
            // before it. For example, "staleness_threshold_minutes":30, yields 30, stopping at the
            // comma. A missing key or an unparseable run gives 0.
            string needle = "\"" + key + "\":";
            int pos = json.IndexOf(needle, StringComparison.Ordinal);
            if (pos < 0) return 0;
            int start = pos + needle.Length;
            StringBuilder sb = new StringBuilder();
            for (int i = start; i < json.Length; i++)
            {
                char c = json[i];
                if (char.IsDigit(c) || c == '-') sb.Append(c);
                else if (sb.Length > 0) break;
            }
            return int.TryParse(sb.ToString(), out int v) ? v : 0;
        }
        /// <summary>
        /// Uses the same date format and the same MinValue-as-empty rule as the alignment tracker,
        /// so both files store timestamps the same way.
        /// </summary>
        private static string FormatDate(DateTime dt) =>
            dt == DateTime.MinValue ? "" : dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", System.Globalization.CultureInfo.InvariantCulture);
        private static DateTime ParseDate(string s) =>
            string.IsNullOrEmpty(s) ? DateTime.MinValue : DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.MinValue;

        /// <summary>
        /// Maps one to one onto the JSON fields; Save and Load pair each field with its snake_case
        /// key.
        /// </summary>
        public sealed class FreshnessSnapshot
        {
            public string SchemaVersion;
            public string Site;
            public string ThisWorkstationId;
            public string ThisWorkstationName;
            public DateTime LastFullRemoteScanCompletedUtc;
            public DateTime LastFullSyncCompletedUtc;
            public int StalenessThresholdMinutes;
            public string FreshnessState;
            public DateTime FreshnessStateDecidedAtUtc;
            public string StaleReason;
            public bool AutoRefreshInProgress;

            /// <summary>
            /// These defaults describe a workstation that has never scanned. Both completion times
            /// are MinValue, so DetermineFreshness gives PROJECT_STALE on them even though
            /// FreshnessState starts as READY_TO_WORK.
            /// </summary>
            public FreshnessSnapshot()
            {
                SchemaVersion = "1";
                Site = "";
                ThisWorkstationId = "";
                ThisWorkstationName = "";
                LastFullRemoteScanCompletedUtc = DateTime.MinValue;
                LastFullSyncCompletedUtc = DateTime.MinValue;
                StalenessThresholdMinutes = DEFAULT_STALENESS_MINUTES_ACTIVE;
                FreshnessState = "READY_TO_WORK";
                FreshnessStateDecidedAtUtc = DateTime.MinValue;
                StaleReason = "";
                AutoRefreshInProgress = false;
            }
        }
    }
}
