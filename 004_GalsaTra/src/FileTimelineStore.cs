/*
 * Appends file sync events as tab-separated rows to a ledger under the project's .sync folder and
 * reads them back. Append first checks the size and, when the ledger is full, has RotateCurrent
 * rename it to the next free numbered segment. It then has EnsureHeader write a header when the
 * file is missing or empty, and writes the row with write-through. The read side (Iterate,
 * LoadCurrent, QueryByPath) goes through ParseFile, which relies on the header being the first
 * line and on the 21-column order that Append writes. SanitizeField, FormatDate and ParseDate keep
 * values round-trippable. IO failures are swallowed and come back as false, zero or an empty
 * result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// File timeline log store.
    /// Writes a TSV ledger at &lt;project&gt;/.sync/file_timeline.tsv recording every
    /// file event end-to-end: detected → queued → uploaded → verified.
    ///
    /// The log lives in .sync/ and no code in this class writes anywhere else.
    /// The header is written when the file is created or empty; rows are appended
    /// with write-through. Files over the size threshold are rotated into numbered
    /// segments (file_timeline.NNN.tsv).
    /// </summary>
    public static class FileTimelineStore
    {
        /// <summary>
        /// Name of the current ledger. Rotated segments share its stem with a three-digit number
        /// before the extension, which is what the file_timeline.*.tsv search patterns match.
        /// </summary>
        public const string FILE_NAME = "file_timeline.tsv";
        /// <summary>
        /// Written as the first field of the header line. ParseFile skips that line by its
        /// position, not by checking for this tag.
        /// </summary>
        public const string HEADER_TAG = "#FileTimeline v1";
        /// <summary>
        /// 100 × 1024 × 1024 = 104,857,600 bytes. The size is checked before each append, so the
        /// current file can end slightly above this by the last row written.
        /// </summary>
        public const long ROTATION_THRESHOLD_BYTES = 100L * 1024 * 1024; // 100 MB

        /// <summary>One row of the timeline. Strings are stored as-is; the
        /// store sanitises TAB/CR/LF to prevent row corruption.</summary>
        public sealed class TimelineEvent
        {
            /// <summary>
            /// Must be non-empty or Append refuses the event; GenerateEventId yields the
            /// 32-character form. Unlike the other strings it is written without SanitizeField.
            /// </summary>
            public string EventId = "";          // GUID hex 32
            public string Site = "";
            public string RelativePath = "";
            public string Operation = "";
            public string WorkstationId = "";
            public string WorkstationName = "";
            public string UserLabel = "";
            public string CycleId = "";
            public string TrancheId = "";
            public string ArchiveId = "";
            public string Strategy = "";
            public string LocalHash = "";
            public string RemoteHash = "";
            /// <summary>
            /// Written with default long formatting and parsed back with invariant culture; a
            /// column that fails to parse reads back as 0.
            /// </summary>
            public long Bytes = 0;
            /// <summary>
            /// DateTime.MinValue marks a stage not reached yet. FormatDate writes it as an empty
            /// column, and ParseDate turns an empty column back into MinValue.
            /// </summary>
            public DateTime DetectedUtc = DateTime.MinValue;
            public DateTime QueuedUtc = DateTime.MinValue;
            public DateTime UploadedUtc = DateTime.MinValue;
            public DateTime VerifiedUtc = DateTime.MinValue;
            public string Status = "";
            public string Result = "";
            public string Reserved = "";
        }

        /// <summary>
        /// Append one event to &lt;projectFolder&gt;/.sync/file_timeline.tsv.
        /// Creates the .sync/ subdirectory and the file (with header) if missing.
        /// Returns true on success, false on any IO error (caller logs and continues).
        /// </summary>
        public static bool Append(string projectFolder, TimelineEvent ev)
        {
            // Events without a project folder or an id are rejected before anything touches the
            // disk, so no directory or file is created for them.
            if (string.IsNullOrEmpty(projectFolder) || ev == null || string.IsNullOrEmpty(ev.EventId))
                return false;

            string syncDir = Path.Combine(projectFolder, ".sync");
            try
            {
                // Directory.CreateDirectory creates the whole chain, so a missing project folder
                // is created too. A failure here ends the call with false.
                if (!Directory.Exists(syncDir))
                    Directory.CreateDirectory(syncDir);
            }
            catch
            {
                return false;
            }

            string finalPath = Path.Combine(syncDir, FILE_NAME);

            // Rotate if the existing file is over the size threshold
            try
            {
                // Rotation happens before writing, so the row that meets the threshold goes into a
                // fresh file. Example: a ledger of exactly 104,857,600 bytes is renamed to the
                // lowest free segment, such as file_timeline.001.tsv, and this row becomes the
                // first after the new header.
                if (File.Exists(finalPath))
                {
                    var fi = new FileInfo(finalPath);
                    if (fi.Length >= ROTATION_THRESHOLD_BYTES)
                        RotateCurrent(syncDir);
                }
            }
            catch { /* proceed with current file */ }

            // Write header if the file doesn't exist or is empty
            EnsureHeader(finalPath);

            // Serialise the event into a TSV row
            var sb = new StringBuilder(512);
            // The column order here must match the header in EnsureHeader and the fixed indices
            // 0–20 in ParseFile. Adding or reordering a field means changing all three places.
            sb.Append(ev.EventId).Append('\t');
            sb.Append(SanitizeField(ev.Site)).Append('\t');
            sb.Append(SanitizeField(ev.RelativePath)).Append('\t');
            sb.Append(SanitizeField(ev.Operation)).Append('\t');
            sb.Append(SanitizeField(ev.WorkstationId)).Append('\t');
            sb.Append(SanitizeField(ev.WorkstationName)).Append('\t');
            sb.Append(SanitizeField(ev.UserLabel)).Append('\t');
            sb.Append(SanitizeField(ev.CycleId)).Append('\t');
            sb.Append(SanitizeField(ev.TrancheId)).Append('\t');
            sb.Append(SanitizeField(ev.ArchiveId)).Append('\t');
            sb.Append(SanitizeField(ev.Strategy)).Append('\t');
            sb.Append(SanitizeField(ev.LocalHash)).Append('\t');
            sb.Append(SanitizeField(ev.RemoteHash)).Append('\t');
            sb.Append(ev.Bytes).Append('\t');
            // Unset stages become an empty column; set stages get a fixed UTC ISO-8601 form with
            // seven fractional digits.
            sb.Append(FormatDate(ev.DetectedUtc)).Append('\t');
            sb.Append(FormatDate(ev.QueuedUtc)).Append('\t');
            sb.Append(FormatDate(ev.UploadedUtc)).Append('\t');
            sb.Append(FormatDate(ev.VerifiedUtc)).Append('\t');
            sb.Append(SanitizeField(ev.Status)).Append('\t');
            sb.Append(SanitizeField(ev.Result)).Append('\t');
            // The row ends in a bare LF, and ParseFile splits on LF only.
            sb.Append(SanitizeField(ev.Reserved)).Append('\n');

            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());

            try
            {
                // FileMode.Append seeks to the end and creates the file if EnsureHeader could not.
                // FileShare.Read lets readers such as Iterate open the ledger during the write.
                // WriteThrough plus Flush(true) push the row to the device before the call
                // returns.
                using (var fs = new FileStream(finalPath, FileMode.Append,
                    FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(flushToDisk: true);
                }
                return true;
            }
            catch
            {
                // Any write failure, including a file locked by another process, is returned as
                // false rather than thrown.
                return false;
            }
        }

        /// <summary>
        /// Iterate every event in the ledger (current file plus rotated segments).
        /// Yield-returns one TimelineEvent per data row; skips header rows and
        /// malformed lines silently. Callers apply their own filters.
        /// </summary>
        public static IEnumerable<TimelineEvent> Iterate(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder))
                yield break;

            string syncDir = Path.Combine(projectFolder, ".sync");
            if (!Directory.Exists(syncDir))
                yield break;

            // Build the list of files in oldest→newest order:
            // rotated segments first, then the current file.
            var files = new List<string>();
            try
            {
                // The pattern needs text between two dots, so the current file_timeline.tsv is not
                // listed here; it is read last, below.
                string[] rotated = Directory.GetFiles(syncDir, "file_timeline.*.tsv");
                // Ordinal sort of full paths. With three-digit padding this follows numeric order
                // (002 before 010), so the oldest segments come first.
                Array.Sort(rotated);
                files.AddRange(rotated);
            }
            catch { /* directory may have been removed */ }

            // Because this is an iterator, nothing is read until the caller enumerates. Each file
            // is read in full by ParseFile only when the enumeration reaches it.
            foreach (string path in files)
            {
                foreach (TimelineEvent ev in ParseFile(path))
                    yield return ev;
            }

            string current = Path.Combine(syncDir, FILE_NAME);
            // The current file is read after the segments, so events come out in write order
            // across rotations.
            if (File.Exists(current))
            {
                foreach (TimelineEvent ev in ParseFile(current))
                    yield return ev;
            }
        }

        /// <summary>Events of the current ledger file (without rotated segments) as a materialised list.</summary>
        public static List<TimelineEvent> LoadCurrent(string projectFolder)
        {
            // Only the live file is read, so events already rotated into segments are left out. A
            // missing folder or file gives an empty list.
            var list = new List<TimelineEvent>();
            if (string.IsNullOrEmpty(projectFolder)) return list;
            string current = Path.Combine(projectFolder, ".sync", FILE_NAME);
            if (!File.Exists(current)) return list;
            foreach (TimelineEvent ev in ParseFile(current))
                list.Add(ev);
            return list;
        }

        /// <summary>Number of rotated segment files currently present.</summary>
        public static int CountSegments(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return 0;
            string syncDir = Path.Combine(projectFolder, ".sync");
            if (!Directory.Exists(syncDir)) return 0;
            try
            {
                // Counts the segments RotateCurrent has produced; a listing failure counts as
                // zero.
                return Directory.GetFiles(syncDir, "file_timeline.*.tsv").Length;
            }
            catch { return 0; }
        }

        /// <summary>Byte size of the current ledger + rotated segments combined.</summary>
        public static long TotalSizeBytes(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return 0;
            string syncDir = Path.Combine(projectFolder, ".sync");
            if (!Directory.Exists(syncDir)) return 0;
            long total = 0;
            try
            {
                string current = Path.Combine(syncDir, FILE_NAME);
                if (File.Exists(current)) total += new FileInfo(current).Length;
                foreach (string seg in Directory.GetFiles(syncDir, "file_timeline.*.tsv"))
                    total += new FileInfo(seg).Length;
            }
            catch { /* directory removed during scan */ }
            return total;
        }

        /// <summary>All events for a specific relative path across the full ledger.
        /// Caller decides ordering; the store returns events in write order.</summary>
        public static List<TimelineEvent> QueryByPath(string projectFolder, string relativePath)
        {
            var result = new List<TimelineEvent>();
            // Paths are matched case-insensitively, and every segment plus the current file is
            // scanned, so the cost grows with the whole ledger.
            if (string.IsNullOrEmpty(relativePath)) return result;
            foreach (TimelineEvent ev in Iterate(projectFolder))
            {
                if (string.Equals(ev.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase))
                    result.Add(ev);
            }
            return result;
        }

        // ---- Private helpers -------------------------------------------------

        private static void EnsureHeader(string finalPath)
        {
            try
            {
                // The header is written only for a missing or zero-length file, so an existing
                // ledger is left untouched and never gets a second header.
                if (!File.Exists(finalPath) || new FileInfo(finalPath).Length == 0)
                {
                    string header = HEADER_TAG + "\t"
                        + "event_id\tsite\trelative_path\toperation\t"
                        + "workstation_id\tworkstation_name\tuser_label\t"
                        + "cycle_id\ttranche_id\tarchive_id\tstrategy\t"
                        + "local_hash\tremote_hash\tbytes\t"
                        + "detected_utc\tqueued_utc\tuploaded_utc\tverified_utc\t"
                        + "status\tresult\treserved\n";
                    File.WriteAllText(finalPath, header, Encoding.UTF8);
                }
            }
            catch { /* swallow — append will fail explicitly afterward if needed */ }
        }

        private static void RotateCurrent(string syncDir)
        {
            string current = Path.Combine(syncDir, FILE_NAME);
            // If the file vanished between the size check and this point, there is nothing to
            // rotate.
            if (!File.Exists(current)) return;

            // Find the next sequential rotation number not already in use.
            int seq = 1;
            // Takes the lowest number from 001 upward whose segment file does not yet exist.
            for (int n = 1; n < 10000; n++)
            {
                string candidate = Path.Combine(syncDir, "file_timeline." + n.ToString("D3") + ".tsv");
                if (!File.Exists(candidate)) { seq = n; break; }
            }

            string rotatedPath = Path.Combine(syncDir, "file_timeline." + seq.ToString("D3") + ".tsv");
            try
            {
                // After the rename the current path is empty, so EnsureHeader starts the new file
                // with a header, and Append then writes its row after it.
                File.Move(current, rotatedPath);
                EnsureHeader(current);
            }
            catch
            {
                /* if rename fails, continue appending to the existing file
                   rather than blocking event capture */
            }
        }

        private static IEnumerable<TimelineEvent> ParseFile(string path)
        {
            string content;
            try
            {
                // The whole file is loaded into memory. An unreadable file yields no events rather
                // than an error.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    content = sr.ReadToEnd();
            }
            catch
            {
                yield break;
            }

            if (string.IsNullOrEmpty(content)) yield break;

            // RemoveEmptyEntries drops the empty piece after the final LF and any blank lines.
            string[] lines = content.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Index 0 is taken to be the header that EnsureHeader writes, so it is skipped without
            // inspection.
            for (int i = 1; i < lines.Length; i++) // skip header at index 0
            {
                string[] cols = lines[i].Split('\t');
                // A row needs all 21 columns. Shorter lines are skipped, and columns beyond the
                // 21st are ignored.
                if (cols.Length < 21) continue; // malformed row — skip

                TimelineEvent ev = new TimelineEvent();
                ev.EventId = cols[0];
                ev.Site = cols[1];
                ev.RelativePath = cols[2];
                ev.Operation = cols[3];
                ev.WorkstationId = cols[4];
                ev.WorkstationName = cols[5];
                ev.UserLabel = cols[6];
                ev.CycleId = cols[7];
                ev.TrancheId = cols[8];
                ev.ArchiveId = cols[9];
                ev.Strategy = cols[10];
                ev.LocalHash = cols[11];
                ev.RemoteHash = cols[12];
                // When parsing fails, TryParse sets Bytes to 0.
                long.TryParse(cols[13], NumberStyles.Integer, CultureInfo.InvariantCulture, out ev.Bytes);
                ev.DetectedUtc = ParseDate(cols[14]);
                ev.QueuedUtc = ParseDate(cols[15]);
                ev.UploadedUtc = ParseDate(cols[16]);
                ev.VerifiedUtc = ParseDate(cols[17]);
                ev.Status = cols[18];
                ev.Result = cols[19];
                ev.Reserved = cols[20];

                yield return ev;
            }
        }

        private static string SanitizeField(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Replacing TAB, LF and CR with spaces keeps each value in one column and each event
            // on one line; null becomes an empty string.
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        private static string FormatDate(DateTime dt)
        {
            if (dt == DateTime.MinValue) return "";
            // ToUniversalTime converts a Local value and treats an Unspecified value as local
            // time. The trailing Z makes ParseDate return a Utc-kind value.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        private static DateTime ParseDate(string s)
        {
            // Empty and unparseable text both come back as MinValue, the same marker FormatDate
            // uses for an unset stage.
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                return dt;
            return DateTime.MinValue;
        }

        /// <summary>Generate a 32-character hex GUID for use as an event_id.</summary>
        public static string GenerateEventId()
        {
            // The N format gives 32 hex digits without hyphens, which passes the non-empty id
            // check in Append.
            return Guid.NewGuid().ToString("N");
        }
    }
}
