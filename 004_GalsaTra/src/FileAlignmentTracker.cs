/*
 * Stores one row per synced file in a tab-separated file under the project's .sync folder, keeping
 * the last known remote hash and the local base hash in separate columns. Nothing stays in memory
 * between calls. Every change goes through Load, edits the returned list and then calls Save,
 * which rewrites the whole file, as UpsertOnVerify does. Save writes a temporary sibling file and
 * swaps it in, so readers find either the old content or the new content. GetEntry is the lookup
 * used by callers that only read, such as the push guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Persistent per-file alignment record stored at
    /// &lt;project&gt;/.sync/file_alignment.tsv
    ///
    /// Purpose: remember, for each file GalsaTra has ever synced, the last
    /// known remote hash and the last known local base hash as two DISTINCT
    /// values. The alignment decision engine compares base / local / remote
    /// independently, so these two hashes must never be collapsed.
    ///
    /// The tracker is not held in memory; it is loaded on demand and the
    /// full record is persisted again after each update.
    ///
    /// Format (tab separated, UTF-8 no BOM):
    ///   #FileAlignment v1 \t relative_path \t last_known_remote_hash \t last_known_remote_event_id \t
    ///   last_local_base_hash \t current_local_hash \t last_writer_workstation_id \t
    ///   last_writer_workstation_name \t last_verified_utc \t last_seen_by_this_workstation_utc
    ///   followed by one row per file in the same column order.
    /// </summary>
    public static class FileAlignmentTracker
    {
        public const string FILE_NAME = "file_alignment.tsv";
        /// <summary>
        /// Together with FILE_NAME this names the temporary file that Save writes next to the real
        /// one, file_alignment.tsv.tmp.
        /// </summary>
        public const string TMP_SUFFIX = ".tmp";
        /// <summary>
        /// Save writes this tag at the start of the first line, and Load returns null for any file
        /// whose first line does not start with it, so changing the text makes existing files
        /// unreadable.
        /// </summary>
        public const string HEADER_TAG = "#FileAlignment v1";

        /// <summary>Load every row in the tracker file.</summary>
        public static List<Entry> Load(string projectFolder)
        {
            return Load(projectFolder, out _);
        }

        private static List<Entry> Load(string projectFolder, out bool readFailed)
        {
            readFailed = false;
            // A missing folder argument and a tracker file that does not exist yet both give an
            // empty list, so a first run looks like a project with no recorded files.
            List<Entry> result = new List<Entry>();
            if (string.IsNullOrEmpty(projectFolder)) return result;
            string filePath = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(filePath)) return result;
            // If reading or parsing fails part way, the rows added so far are kept and the list is
            // still returned, never null.
            try
            {
                string text = File.ReadAllText(filePath, Encoding.UTF8);
                // Rows are split on newline only, and blank lines are dropped, so a trailing
                // newline after the last row adds no entry.
                string[] lines = text.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Unlike the empty-list cases above, a file without the header returns null, which
                // lets callers tell a foreign file from an absent one. UpsertOnVerify turns that
                // null into an empty list.
                if (lines.Length == 0 || !lines[0].StartsWith(HEADER_TAG, StringComparison.Ordinal)) return null;
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] f = lines[i].Split('\t');
                    // Indexes 0 through 8 are read, so nine columns are required; any extra
                    // columns are ignored.
                    if (f.Length < 9) continue; // corrupt row — skip, do not blow up
                    Entry e = new Entry();
                    e.RelativePath             = f[0];
                    e.LastKnownRemoteHash      = f[1];
                    e.LastKnownRemoteEventId   = f[2];
                    e.LastLocalBaseHash        = f[3];
                    e.CurrentLocalHash         = f[4];
                    e.LastWriterWorkstationId  = f[5];
                    e.LastWriterWorkstationName= f[6];
                    // An empty or unparseable date becomes DateTime.MinValue, which is the same
                    // sentinel that FormatDate writes back as an empty field.
                    e.LastVerifiedUtc          = ParseDate(f[7]);
                    e.LastSeenByThisWorkstationUtc = ParseDate(f[8]);
                    result.Add(e);
                }
            }
            catch { readFailed = true; /* Fall through with whatever we parsed so far. */ }
            return result;
        }

        /// <summary>Atomically persist the full entry list.</summary>
        public static bool Save(string projectFolder, List<Entry> entries)
        {
            // Every failure path returns false instead of throwing, so callers only see success or
            // failure.
            if (string.IsNullOrEmpty(projectFolder) || entries == null) return false;

            string syncFolder = Path.Combine(projectFolder, ".sync");
            try
            {
                // The .sync folder is created on the first save, and if that fails nothing is
                // written.
                if (!Directory.Exists(syncFolder)) Directory.CreateDirectory(syncFolder);
            }
            catch { return false; }

            string filePath = Path.Combine(syncFolder, FILE_NAME);
            string tmpPath  = filePath + TMP_SUFFIX;

            // The capacity is a rough estimate of 200 characters per row and only avoids regrowth.
            StringBuilder sb = new StringBuilder(entries.Count * 200);
            // The header line holds the tag and then the column names, in the same order as the
            // row fields below and the indexes Load reads.
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("relative_path\tlast_known_remote_hash\tlast_known_remote_event_id\t");
            sb.Append("last_local_base_hash\tcurrent_local_hash\tlast_writer_workstation_id\t");
            sb.Append("last_writer_workstation_name\tlast_verified_utc\tlast_seen_by_this_workstation_utc\n");
            foreach (Entry e in entries)
            {
                // Null entries are skipped, and null strings are written as empty fields, so a
                // save followed by a load turns null strings into empty strings.
                if (e == null) continue;
                sb.Append(e.RelativePath ?? "").Append('\t');
                sb.Append(e.LastKnownRemoteHash ?? "").Append('\t');
                sb.Append(e.LastKnownRemoteEventId ?? "").Append('\t');
                sb.Append(e.LastLocalBaseHash ?? "").Append('\t');
                sb.Append(e.CurrentLocalHash ?? "").Append('\t');
                sb.Append(e.LastWriterWorkstationId ?? "").Append('\t');
                sb.Append(e.LastWriterWorkstationName ?? "").Append('\t');
                sb.Append(FormatDate(e.LastVerifiedUtc)).Append('\t');
                sb.Append(FormatDate(e.LastSeenByThisWorkstationUtc)).Append('\n');
            }

            try
            {
                // WriteThrough together with Flush(true) asks the OS to commit the bytes to disk
                // before the swap below.
                using (FileStream fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch
            {
                // If the write fails, the partial temporary file is removed and the existing
                // tracker file is left as it was.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return false;
            }

            try
            {
                // File.Replace needs an existing destination, so the first save uses File.Move
                // instead. The null argument means no backup copy is kept.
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
                // If the swap fails, the leftover temporary file is removed and false is returned.
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                return false;
            }
            return true;
        }

        /// <summary>Return the entry for a path, or null if none recorded.</summary>
        public static Entry GetEntry(List<Entry> entries, string relativePath)
        {
            // Matching ignores case, so paths that differ only in letter case share one entry, and
            // if there are duplicates the first row wins. A null list, which Load returns for a
            // bad header, gives null.
            if (entries == null || string.IsNullOrEmpty(relativePath)) return null;
            for (int i = 0; i < entries.Count; i++)
                if (string.Equals(entries[i].RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
                    return entries[i];
            return null;
        }

        /// <summary>Record a successful verify / align action.</summary>
        public static bool UpsertOnVerify(string projectFolder, string relativePath,
                                          string verifiedRemoteHash, string writerId, string writerName,
                                          DateTime nowUtc)
        {
            // This is a full read-modify-write: the whole file is loaded, one entry is changed or
            // added, and everything is saved again. If the header was missing, the new file holds
            // only this entry.
            List<Entry> entries = Load(projectFolder, out bool readFailed) ?? new List<Entry>();
            if (readFailed) return false;
            Entry target = GetEntry(entries, relativePath);
            if (target != null)
            {
                // After a verify, the local base and the remote are known to match, so both hashes
                // get the verified remote hash. LastSeenByThisWorkstationUtc, CurrentLocalHash and
                // LastKnownRemoteEventId keep their old values.
                target.LastKnownRemoteHash = verifiedRemoteHash;
                target.LastLocalBaseHash = verifiedRemoteHash;
                target.LastWriterWorkstationId = writerId;
                target.LastWriterWorkstationName = writerName;
                target.LastVerifiedUtc = nowUtc;
            }
            else
            {
                Entry e = new Entry();
                e.RelativePath = relativePath;
                e.LastKnownRemoteHash = verifiedRemoteHash;
                e.LastLocalBaseHash = verifiedRemoteHash;
                e.LastWriterWorkstationId = writerId;
                e.LastWriterWorkstationName = writerName;
                e.LastVerifiedUtc = nowUtc;
                // Only a new entry gets its first-seen time set. Its event id and current local
                // hash stay null and are saved as empty fields.
                e.LastSeenByThisWorkstationUtc = nowUtc;
                entries.Add(e);
            }
            return Save(projectFolder, entries);
        }

        /// <summary>
        /// MinValue is written as an empty field. Any other value is converted to UTC and written
        /// with seven fractional digits and a Z, which ParseDate reads back as UTC through
        /// RoundtripKind. A value whose Kind is Unspecified is treated as local time by
        /// ToUniversalTime.
        /// </summary>
        private static string FormatDate(DateTime dt) =>
            dt == DateTime.MinValue ? "" : dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", System.Globalization.CultureInfo.InvariantCulture);
        private static DateTime ParseDate(string s) =>
            string.IsNullOrEmpty(s) ? DateTime.MinValue : DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : DateTime.MinValue;

        /// <summary>
        /// Holds one tracker row, with its fields in the same order as the file's columns.
        /// </summary>
        public sealed class Entry
        {
            public string RelativePath;
            public string LastKnownRemoteHash;
            public string LastKnownRemoteEventId;
            public string LastLocalBaseHash;
            public string CurrentLocalHash;
            public string LastWriterWorkstationId;
            public string LastWriterWorkstationName;
            public DateTime LastVerifiedUtc;
            public DateTime LastSeenByThisWorkstationUtc;
        }
    }
}
