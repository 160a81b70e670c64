/*
 * Keeps one site's pending-file trend for a large project in a single-row tab-separated file under
 * the project's .sync folder, so the counts survive a restart. Save stamps the observation time,
 * writes a temporary file and swaps it in. Load reads the file back and returns null whenever it
 * is absent or does not match this layout. Dates are written in round-trip form and read back as
 * UTC, and an empty cell maps to DateTime.MinValue.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// v13 Piano A+ — Large project progress persistence.
    ///
    /// Problem: il bug "Project completed when incomplete" non distingueva
    /// "il daemon ha PROCESSATO piccoli file" da "il daemon ha CONVERGED
    /// pendingFiles a 0". QuickProcess/optimizer aggiornava
    /// LargeProjectProgressState in-memory ma non persisteva al disk, quindi
    /// restart daemon = stato perso = Project Completed prematuro.
    ///
    /// Questo store persiste queste metriche in
    /// &lt;project&gt;/.sync/large_project_progress.tsv:
    ///   - site
    ///   - last_files_pending
    ///   - cycles_same_pending
    ///   - cycles_growing_pending
    ///   - last_pending_decrease_utc
    ///   - last_observed_utc
    ///
    /// Atomic tmp+Replace identico agli altri store.
    /// </summary>
    public static class LargeProjectProgressStore
    {
        public const string FILE_NAME = "large_project_progress.tsv";
        public const string TMP_SUFFIX = ".tmp";
        public const string HEADER_TAG = "#LargeProjectProgress v1";

        /// <summary>
        /// In-memory form of the single data row. The counters are plain ints that Save and Load
        /// copy unchanged, with no rule enforced between them.
        /// </summary>
        public sealed class Progress
        {
            public string Site;
            public int    LastFilesPending;
            public int    CyclesSamePending;
            public int    CyclesGrowingPending;
            public DateTime LastPendingDecreaseUtc;
            public DateTime LastObservedUtc;

            /// <summary>
            /// These defaults match what Load yields for cells that do not parse: zero counters and
            /// MinValue for both dates.
            /// </summary>
            public Progress()
            {
                this.Site = "";
                this.LastFilesPending = 0;
                this.CyclesSamePending = 0;
                this.CyclesGrowingPending = 0;
                this.LastPendingDecreaseUtc = DateTime.MinValue;
                this.LastObservedUtc = DateTime.MinValue;
            }
        }

        public static bool Save(string projectFolder, Progress p)
        {
            if (string.IsNullOrEmpty(projectFolder) || p == null) return false;
            string dir = Path.Combine(projectFolder, ".sync");
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { return false; }

            string path = Path.Combine(dir, FILE_NAME);
            string tmp = path + TMP_SUFFIX;

            // Stamped on the caller's object before serializing, so it changes even if the write
            // below fails.
            p.LastObservedUtc = DateTime.UtcNow;

            // Exactly one data row follows the header, and Load reads only that second line.
            StringBuilder sb = new StringBuilder(256);
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("site\tlast_files_pending\tcycles_same_pending\t");
            sb.Append("cycles_growing_pending\tlast_pending_decrease_utc\tlast_observed_utc\n");

            sb.Append(p.Site ?? "").Append('\t');
            sb.Append(p.LastFilesPending).Append('\t');
            sb.Append(p.CyclesSamePending).Append('\t');
            sb.Append(p.CyclesGrowingPending).Append('\t');
            sb.Append(FormatDate(p.LastPendingDecreaseUtc)).Append('\t');
            sb.Append(FormatDate(p.LastObservedUtc)).Append('\n');

            try
            {
                // Write-through and Flush(true) get the bytes on disk before File.Replace or
                // File.Move makes them visible. Any failure removes the temp file and returns
                // false.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                    4096, FileOptions.WriteThrough))
                {
                    byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(data, 0, data.Length);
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
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            return true;
        }

        public static Progress Load(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string path = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(path)) return null;
            try
            {
                string text = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(text)) return null;
                // Blank lines are dropped, so a trailing newline is not counted as a row. Null is
                // returned for fewer than two remaining lines, a header without HEADER_TAG, or a
                // row with fewer than six cells.
                string[] lines = text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2) return null;
                if (!lines[0].StartsWith(HEADER_TAG, StringComparison.Ordinal)) return null;
                string[] cols = lines[1].Split('\t');
                if (cols.Length < 6) return null;

                Progress p = new Progress();
                p.Site = cols[0];
                // A cell that does not parse leaves the counter at 0, because TryParse assigns 0
                // on failure. The row is still returned.
                int.TryParse(cols[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.LastFilesPending);
                int.TryParse(cols[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.CyclesSamePending);
                int.TryParse(cols[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out p.CyclesGrowingPending);
                p.LastPendingDecreaseUtc = ParseDate(cols[4]);
                p.LastObservedUtc = ParseDate(cols[5]);
                return p;
            }
            catch { return null; }
        }

        private static string FormatDate(DateTime t)
        {
            if (t == DateTime.MinValue) return "";
            // The "o" format keeps the value's kind: a UTC value ends in Z and a local one carries
            // its offset, so ParseDate can recover the instant.
            return t.ToString("o", CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            // RoundtripKind keeps the Z or offset from the text, and ToUniversalTime then
            // normalizes the value to UTC. Text that does not parse becomes MinValue instead of an
            // error.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                return dt.ToUniversalTime();
            return DateTime.MinValue;
        }
    }
}
