/*
 * Reduces a stream of timeline events to the files that still have an unfinished change, and
 * writes that list to a tab-separated file under the project's .sync folder. Materialize keeps
 * only the newest event for each path, filters it through IsPendingStatus, computes each entry's
 * age against the caller's clock and sorts the result newest first. Save then serializes that
 * result. It writes a temporary file and swaps it in, so readers see either the previous list or
 * the new one. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    public static class PendingChangesView
    {
        public const string FILE_NAME = "pending_changes.tsv";
        public const string TMP_SUFFIX = ".tmp";
        /// <summary>
        /// Written as the first cell of the header row, before the column names, so a reader can
        /// check that the row begins with this tag.
        /// </summary>
        public const string HEADER_TAG = "#PendingChanges v1";

        public sealed class PendingEntry
        {
            public string EventId;
            public string RelativePath;
            public string WorkstationId;
            public string WorkstationName;
            public DateTime DetectedUtc;
            public string Status;
            public long AgeSeconds;
            public string Strategy;
            public long Bytes;
        }

        public static List<PendingEntry> Materialize(
            IEnumerable<FileTimelineStore.TimelineEvent> events,
            DateTime nowUtc)
        {
            List<PendingEntry> outList = new List<PendingEntry>();
            if (events == null) return outList;

            // Path keys ignore case, so "Docs/a.txt" and "docs/A.TXT" count as one file. When two
            // events have the same DetectedUtc, the later one in enumeration order wins because of
            // the >= below.
            Dictionary<string, FileTimelineStore.TimelineEvent> latest =
                new Dictionary<string, FileTimelineStore.TimelineEvent>(StringComparer.OrdinalIgnoreCase);
            foreach (FileTimelineStore.TimelineEvent ev in events)
            {
                if (ev == null || string.IsNullOrEmpty(ev.RelativePath)) continue;
                FileTimelineStore.TimelineEvent prev;
                if (!latest.TryGetValue(ev.RelativePath, out prev))
                {
                    latest[ev.RelativePath] = ev;
                    continue;
                }
                if (ev.DetectedUtc >= prev.DetectedUtc)
                    latest[ev.RelativePath] = ev;
            }

            foreach (KeyValuePair<string, FileTimelineStore.TimelineEvent> kv in latest)
            {
                FileTimelineStore.TimelineEvent ev = kv.Value;
                // The pending test applies only to the newest event. A path whose last event is
                // "verified" is dropped even if older events for it were still queued.
                if (!IsPendingStatus(ev.Status)) continue;
                long ageSec = 0L;
                // A missing timestamp on either side leaves the age at 0. Example: detected at
                // 10:00:00 and now at 10:02:30.9 gives 150 seconds, because the cast truncates. A
                // detection later than nowUtc is clamped to 0.
                if (ev.DetectedUtc != DateTime.MinValue && nowUtc != DateTime.MinValue)
                {
                    ageSec = (long)(nowUtc - ev.DetectedUtc).TotalSeconds;
                    if (ageSec < 0) ageSec = 0;
                }
                PendingEntry p = new PendingEntry();
                p.EventId       = ev.EventId;
                p.RelativePath  = ev.RelativePath;
                p.WorkstationId = ev.WorkstationId;
                p.WorkstationName = ev.WorkstationName;
                p.DetectedUtc   = ev.DetectedUtc;
                p.Status        = ev.Status;
                p.AgeSeconds    = ageSec;
                p.Strategy      = ev.Strategy;
                p.Bytes         = ev.Bytes;
                outList.Add(p);
            }

            // Newest detection first. Entries with the same DetectedUtc have no defined order
            // among themselves.
            outList.Sort(delegate(PendingEntry a, PendingEntry b)
            {
                return b.DetectedUtc.CompareTo(a.DetectedUtc);
            });
            return outList;
        }

        /// <summary>
        /// Exact, case-sensitive match on five in-flight statuses. "Queued", null and empty strings
        /// are not pending.
        /// </summary>
        public static bool IsPendingStatus(string status)
        {
            if (string.IsNullOrEmpty(status)) return false;
            return string.Equals(status, "detected", StringComparison.Ordinal)
                || string.Equals(status, "queued", StringComparison.Ordinal)
                || string.Equals(status, "uploading", StringComparison.Ordinal)
                || string.Equals(status, "uploaded", StringComparison.Ordinal)
                || string.Equals(status, "verifying", StringComparison.Ordinal);
        }

        public static bool Save(string projectFolder, List<PendingEntry> entries)
        {
            if (string.IsNullOrEmpty(projectFolder) || entries == null) return false;
            string dir = Path.Combine(projectFolder, ".sync");
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { return false; }
            string path = Path.Combine(dir, FILE_NAME);
            string tmp  = path + TMP_SUFFIX;

            StringBuilder sb = new StringBuilder(entries.Count * 200);
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("event_id\trelative_path\tworkstation_id\tworkstation_name\t");
            sb.Append("detected_utc\tstatus\tage_seconds\tstrategy\tbytes\n");
            foreach (PendingEntry p in entries)
            {
                if (p == null) continue;
                sb.Append(p.EventId ?? "").Append('\t');
                sb.Append(p.RelativePath ?? "").Append('\t');
                sb.Append(p.WorkstationId ?? "").Append('\t');
                sb.Append(p.WorkstationName ?? "").Append('\t');
                sb.Append(FormatDate(p.DetectedUtc)).Append('\t');
                sb.Append(p.Status ?? "").Append('\t');
                sb.Append(p.AgeSeconds).Append('\t');
                sb.Append(p.Strategy ?? "").Append('\t');
                sb.Append(p.Bytes).Append('\n');
            }

            try
            {
                // Write-through and Flush(true) put the bytes on disk before the swap below makes
                // the new content visible.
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
                // A failed write leaves the previous pending_changes.tsv untouched. The stray temp
                // file is removed if possible and the caller only sees false.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            try
            {
                // File.Replace swaps the temp file over an existing list without keeping a backup.
                // On the first save there is nothing to replace, so the temp file is renamed.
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

        private static string FormatDate(DateTime dt)
        {
            // MinValue means no timestamp and becomes an empty cell. Other values are converted to
            // UTC and written with seven fractional digits and a literal Z.
            if (dt == DateTime.MinValue) return "";
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }
    }
}
