/*
 * Keeps a tab-separated table of workstation descriptors in a project's .sync folder and reads it
 * back. UpsertSelf is the usual entry point: it loads the table, merges the caller's descriptor by
 * case-insensitive WorkstationId and calls Save. Save rewrites the whole file through a temporary
 * file, then a replace or a move. Load accepts either header tag and tolerates short rows by
 * filling defaults for the trailing columns. FormatDate, ParseDate and SanitizeField keep each
 * value inside one column and one line, so the layout split on tab and newline stays readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Per-project TSV store of every workstation that has bridged with this
    /// project. Lives at
    /// &lt;project_folder&gt;/.sync/workstation_registry.tsv so cross-workstation
    /// syncing carries the WorkstationId list.
    ///
    /// Atomic write via tmp + rename. Files are written with the
    /// "#WorkstationRegistry v2" header; "v1" headers are still read.
    /// </summary>
    public static class WorkstationRegistryStore
    {
        /// <summary>
        /// Stored at .sync/workstation_registry.tsv under the project folder.
        /// </summary>
        public const string FILE_NAME = "workstation_registry.tsv";
        /// <summary>
        /// The temporary file sits next to the target, so the final replace or move stays within
        /// one directory.
        /// </summary>
        public const string TMP_SUFFIX = ".tmp";
        /// <summary>
        /// Only Load reads this tag, to accept older files; Save always writes the v2 tag.
        /// </summary>
        public const string HEADER_TAG = "#WorkstationRegistry v1";
        public const string HEADER_TAG_V2 = "#WorkstationRegistry v2";

        /// <summary>
        /// v2: registry carries AccountLabel, WorkstationAlias,
        /// AppVersion, MinSafeVersionStatus after the v1 columns and a
        /// reserved column.
        /// </summary>
        public static bool Save(string projectFolder, List<WorkstationIdentity.WorkstationDescriptor> entries)
        {
            if (string.IsNullOrEmpty(projectFolder) || entries == null) return false;
            string syncDir = Path.Combine(projectFolder, ".sync");
            try { if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir); }
            catch { return false; }

            string dst = Path.Combine(syncDir, FILE_NAME);
            string tmp = dst + TMP_SUFFIX;

            // Sizing hint of 250 characters per row; rows can be longer.
            StringBuilder sb = new StringBuilder(entries.Count * 250);
            // The header line is the tag followed by the column names, all tab-separated, so Load
            // finds the tag at the start of the first line.
            sb.Append(HEADER_TAG_V2).Append('\t');
            sb.Append("workstation_id\tworkstation_name\tuser_label\tfirst_seen_utc\tlast_seen_utc\tlast_cycle_id\ttotal_events_emitted\tprivacy_method\treserved\t");
            sb.Append("account_label\tworkstation_alias\tapp_version\tmin_safe_version_status\n");
            // Each row must keep these 13 columns in this exact order, because Load reads fields
            // by index.
            foreach (WorkstationIdentity.WorkstationDescriptor d in entries)
            {
                // Entries that are null or have no id are dropped silently, so the file can hold
                // fewer rows than the list.
                if (d == null || string.IsNullOrEmpty(d.WorkstationId)) continue;
                sb.Append(SanitizeField(d.WorkstationId)).Append('\t');
                sb.Append(SanitizeField(d.WorkstationName ?? "")).Append('\t');
                sb.Append(SanitizeField(d.UserLabel ?? "")).Append('\t');
                sb.Append(FormatDate(d.FirstSeenUtc)).Append('\t');
                sb.Append(FormatDate(d.LastSeenUtc)).Append('\t');
                sb.Append(SanitizeField(d.LastCycleId ?? "")).Append('\t');
                sb.Append(d.TotalEventsEmitted).Append('\t');
                // An empty PrivacyMethod is written as "sha256_v1". An empty MinSafeVersionStatus
                // is written as "unknown", which matches Load's default for short rows.
                sb.Append(SanitizeField(d.PrivacyMethod ?? "sha256_v1")).Append('\t');
                // This empty column is the reserved slot, index 8, which Load skips when reading
                // the v2 fields.
                sb.Append("").Append('\t');
                // v2 trailing columns
                sb.Append(SanitizeField(d.AccountLabel ?? "")).Append('\t');
                sb.Append(SanitizeField(d.WorkstationAlias ?? "")).Append('\t');
                sb.Append(SanitizeField(d.AppVersion ?? "")).Append('\t');
                // The last column ends in a newline instead of a tab, so each row splits into
                // exactly 13 fields.
                sb.Append(SanitizeField(d.MinSafeVersionStatus ?? "unknown")).Append('\n');
            }

            try
            {
                // WriteThrough and Flush(true) push the bytes to disk before the rename, so the
                // rename below only publishes a fully written file.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                                      FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    // Encoding.UTF8.GetBytes adds no byte-order mark, so the header tag is the
                    // first text on the first line.
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
            }
            catch
            {
                // If the write fails, the partial temp file is removed and the existing registry
                // is left as it was.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }

            try
            {
                // File.Replace swaps in the new content when a registry already exists, and
                // File.Move handles the first save. The null argument means no backup copy is
                // kept.
                if (File.Exists(dst)) File.Replace(tmp, dst, null);
                else File.Move(tmp, dst);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            // True only once the new file has taken the registry's name.
            return true;
        }

        /// <summary>
        /// Has three outcomes: null for an empty folder argument, an unknown header or any read
        /// exception; an empty list for a missing or blank file; otherwise the parsed rows. Callers
        /// must tell null apart from empty.
        /// </summary>
        public static List<WorkstationIdentity.WorkstationDescriptor> Load(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string path = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(path)) return new List<WorkstationIdentity.WorkstationDescriptor>();

            try
            {
                string raw = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(raw)) return new List<WorkstationIdentity.WorkstationDescriptor>();
                // Splitting on '\n' matches what Save writes, and blank lines are discarded.
                string[] lines = raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) return new List<WorkstationIdentity.WorkstationDescriptor>();

                // Either tag at the start of the first line is accepted; anything else makes the
                // whole load return null.
                bool v2 = lines[0].StartsWith(HEADER_TAG_V2, StringComparison.Ordinal);
                if (!lines[0].StartsWith(HEADER_TAG, StringComparison.Ordinal) && !v2)
                    return null; // unknown header

                List<WorkstationIdentity.WorkstationDescriptor> result =
                    new List<WorkstationIdentity.WorkstationDescriptor>();
                // Starts at 1 to skip the header row.
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] cols = lines[i].Split('\t');
                    // Rows with fewer than 8 fields are skipped; the first 8 fields are the v1
                    // columns up to privacy_method.
                    if (cols.Length < 8) continue;
                    WorkstationIdentity.WorkstationDescriptor d = new WorkstationIdentity.WorkstationDescriptor();
                    d.WorkstationId = cols[0];
                    d.WorkstationName = cols[1];
                    d.UserLabel = cols[2];
                    d.FirstSeenUtc = ParseDate(cols[3]);
                    d.LastSeenUtc = ParseDate(cols[4]);
                    d.LastCycleId = cols[5];
                    int temp;
                    // A count that can't be parsed leaves TotalEventsEmitted at the new
                    // descriptor's initial value.
                    if (int.TryParse(cols[6], System.Globalization.NumberStyles.Integer,
                                     System.Globalization.CultureInfo.InvariantCulture, out temp))
                        d.TotalEventsEmitted = temp;
                    d.PrivacyMethod = cols[7];
                    // v2 optional trailing columns (older v1 files just won't have these).
                    if (cols.Length >= 13)
                    {
                        // idx 8 = reserved, 9-12 = v2
                        d.AccountLabel = cols[9];
                        d.WorkstationAlias = cols[10];
                        d.AppVersion = cols[11];
                        d.MinSafeVersionStatus = cols[12];
                    }
                    else
                    {
                        // Rows with 8 to 12 fields get the same defaults Save writes for missing
                        // values, so the next Save stores them as full v2 rows.
                        d.AccountLabel = "";
                        d.WorkstationAlias = "";
                        d.AppVersion = "";
                        d.MinSafeVersionStatus = "unknown";
                    }
                    result.Add(d);
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Upsert the local workstation into the project registry. Matching is by
        /// WorkstationId; FirstSeenUtc is preserved, LastSeenUtc is refreshed.
        /// </summary>
        public static bool UpsertSelf(string projectFolder, WorkstationIdentity.WorkstationDescriptor self)
        {
            if (self == null || string.IsNullOrEmpty(self.WorkstationId)) return false;
            // A null from Load, meaning an unreadable file or an unknown header, ends the upsert
            // with false and nothing written, so the stored entries are left as they are.
            List<WorkstationIdentity.WorkstationDescriptor> existing = Load(projectFolder);
            if (existing == null) return false;

            int idx = -1;
            for (int i = 0; i < existing.Count; i++)
            {
                // The id comparison ignores case, and the first match wins.
                if (string.Equals(existing[i].WorkstationId, self.WorkstationId, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
            }
            if (idx >= 0)
            {
                // The stored FirstSeenUtc and PrivacyMethod are kept. Name, label, LastSeenUtc and
                // LastCycleId are overwritten even when the caller's values are empty.
                WorkstationIdentity.WorkstationDescriptor cur = existing[idx];
                cur.WorkstationName = self.WorkstationName;
                cur.UserLabel = self.UserLabel;
                cur.LastSeenUtc = self.LastSeenUtc;
                cur.LastCycleId = self.LastCycleId;
                // The counter never goes down: with 120 stored, supplying 80 keeps 120 and
                // supplying 150 sets 150.
                if (self.TotalEventsEmitted > cur.TotalEventsEmitted) cur.TotalEventsEmitted = self.TotalEventsEmitted;
                // v2 fields are overwritten only when the caller provided a
                // non-empty value.
                if (!string.IsNullOrEmpty(self.AccountLabel)) cur.AccountLabel = self.AccountLabel;
                if (!string.IsNullOrEmpty(self.WorkstationAlias)) cur.WorkstationAlias = self.WorkstationAlias;
                if (!string.IsNullOrEmpty(self.AppVersion)) cur.AppVersion = self.AppVersion;
                if (!string.IsNullOrEmpty(self.MinSafeVersionStatus)) cur.MinSafeVersionStatus = self.MinSafeVersionStatus;
                // Writing cur back keeps the change whether the descriptor is a reference type or
                // a value type.
                existing[idx] = cur;
            }
            else
            {
                // A new workstation is appended exactly as supplied, including its FirstSeenUtc.
                existing.Add(self);
            }
            // The upsert's result is Save's result, which is also false when the project folder is
            // empty.
            return Save(projectFolder, existing);
        }

        public static WorkstationIdentity.WorkstationDescriptor FindById(List<WorkstationIdentity.WorkstationDescriptor> list, string workstationId)
        {
            // Runs a linear, case-insensitive search and returns the first matching entry, or null
            // for a null list, an empty id or no match.
            if (list == null || string.IsNullOrEmpty(workstationId)) return null;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i].WorkstationId, workstationId, StringComparison.OrdinalIgnoreCase))
                    return list[i];
            }
            return null;
        }

        static string FormatDate(DateTime dt)
        {
            // DateTime.MinValue, the unset marker, is written as an empty field, and ParseDate
            // turns an empty field back into MinValue.
            if (dt == DateTime.MinValue) return "";
            // ToUniversalTime treats a value of Unspecified kind as local time. The pattern keeps
            // seven fractional digits and a trailing Z, so no precision is lost on reload.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", System.Globalization.CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            // RoundtripKind reads the trailing Z back as a UTC value. Any text that can't be
            // parsed becomes MinValue, the same as an empty field.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.RoundtripKind, out dt))
                return dt;
            return DateTime.MinValue;
        }

        static string SanitizeField(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            // Tabs and line breaks become spaces, so a value can never add a column or a row;
            // "a\tb" is stored as "a b".
            return v.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
