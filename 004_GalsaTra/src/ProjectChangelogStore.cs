/*
 * Projects the timeline into a per-file change history and saves it as a tab-separated file beside
 * the pending list. Materialize takes the newest event for each path, with no status filter, and
 * copies its fields into a ChangeEntry. It asks SourceTypeClassifier for the source type, passing
 * the caller's workstation id. Save writes all entries to a temporary file, which is then swapped
 * in. TimelineUiBuilder reads SourceType and WorkstationId from these entries to choose each row's
 * badge.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// v13.2.1 Fix A: project_changelog.tsv differenziato da pending_changes.tsv.
    ///
    /// Bug storico fixato: la "Cronologia Modifiche" della UI riusava lo stesso
    /// status uncolored di pending_changes (solo event_id/path/ws/timestamp/status/age).
    /// Per peer-perspective senza categorization "local" vs "peer" le righe erano
    /// leggibili come pending e confondevano l'utente quando il PEER riceveva il
    /// file.
    ///
    /// Schema TSV changelog (header `#ProjectChangelog v1`):
    ///   change_id | site | relative_path | operation | source_type | workstation_id |
    ///   workstation_name | user_label | strategy | local_hash | remote_hash |
    ///   previous_remote_hash | bytes | interacted_utc | detected_utc | queued_utc |
    ///   uploaded_utc | verified_utc | status | result | origin_note
    ///
    /// source_type valori: local_interaction | local_filewatcher | local_validation |
    ///   peer_visible | peer_processed | external_visible | external_processed |
    ///   ftp_direct_or_external | heartbeat_or_system
    ///
    /// LASCIA `pending_changes.tsv` invariato per backward-compat con i test
    /// harness consumer (test_sync_matrix.py legge pending_*.tsv). Changelog
    /// è una PROIEZIONE arricchita del TimelineRecord aggiungendo SourceType +
    /// running WorkstationId-based categorization.
    /// </summary>
    public static class ProjectChangelogStore
    {
        public const string FILE_NAME = "project_changelog.tsv";
        public const string TMP_SUFFIX = ".tmp";
        public const string HEADER_TAG = "#ProjectChangelog v1";

        /// <summary>
        /// One changelog row, with fields in the same order as the columns Save writes.
        /// DateTime.MinValue marks a stage with no time and is written as an empty cell.
        /// </summary>
        public sealed class ChangeEntry
        {
            public string ChangeId;
            public string Site;
            public string RelativePath;
            public string Operation;
            public string SourceType;
            public string WorkstationId;
            public string WorkstationName;
            public string UserLabel;
            public string Strategy;
            public string LocalHash;
            public string RemoteHash;
            public string PreviousRemoteHash;
            public long Bytes;
            public DateTime InteractedUtc;
            public DateTime DetectedUtc;
            public DateTime QueuedUtc;
            public DateTime UploadedUtc;
            public DateTime VerifiedUtc;
            public string Status;
            public string Result;
            public string OriginNote;
        }

        /// <summary>
        /// Materializza changelog entries da eventi del TimelineRecord.
        /// SourceType viene CLASSIFICATO dal caller (che conosce il proprio
        /// WorkstationId e il pattern di rottura). Qui passiamo each ev -
        /// non arricchiamo opinionatamente.
        /// </summary>
        public static List<ChangeEntry> Materialize(
            IEnumerable<FileTimelineStore.TimelineEvent> events,
            List<WorkstationIdentity.WorkstationDescriptor> registry,
            string myWorkstationId,
            DateTime nowUtc)
        {
            // Same newest-per-path rule as the pending list: path keys ignore case, and an event
            // with an equal DetectedUtc replaces the one seen before it. Null input, or only null
            // events, gives an empty result.
            Dictionary<string, FileTimelineStore.TimelineEvent> latest =
                new Dictionary<string, FileTimelineStore.TimelineEvent>(StringComparer.OrdinalIgnoreCase);
            if (events != null)
            {
                foreach (FileTimelineStore.TimelineEvent ev in events)
                {
                    if (ev == null || string.IsNullOrEmpty(ev.RelativePath)) continue;
                    FileTimelineStore.TimelineEvent prev;
                    if (!latest.TryGetValue(ev.RelativePath, out prev)) { latest[ev.RelativePath] = ev; continue; }
                    if (ev.DetectedUtc >= prev.DetectedUtc) latest[ev.RelativePath] = ev;
                }
            }

            List<ChangeEntry> outList = new List<ChangeEntry>();
            // Unlike the pending list, every path is kept whatever its status, and the output is
            // not sorted.
            foreach (KeyValuePair<string, FileTimelineStore.TimelineEvent> kv in latest)
            {
                FileTimelineStore.TimelineEvent ev = kv.Value;
                ChangeEntry c = new ChangeEntry();
                // A new random id is made on every call from the first 16 hex digits of a GUID.
                // The same file therefore gets a different ChangeId each time the changelog is
                // rebuilt, and the id cannot link rows across saves.
                c.ChangeId            = "ch_" + Guid.NewGuid().ToString("N").Substring(0, 16);
                c.Site                = ev.Site ?? "";
                c.RelativePath        = ev.RelativePath ?? "";
                c.Operation           = ev.Operation ?? "";
                // The result depends on the caller's id, so the same timeline materialized on two
                // workstations can carry different source types.
                c.SourceType          = SourceTypeClassifier.ClassifyFromEvent(ev, myWorkstationId);
                c.WorkstationId       = ev.WorkstationId ?? "";
                c.WorkstationName     = ev.WorkstationName ?? "";
                c.UserLabel           = ev.UserLabel ?? "";
                c.Strategy            = ev.Strategy ?? "";
                c.LocalHash           = ev.LocalHash ?? "";
                c.RemoteHash          = ev.RemoteHash ?? "";
                c.PreviousRemoteHash  = ""; // v13.2.1: TimelineRecord non lo traccia
                c.Bytes               = ev.Bytes;
                c.InteractedUtc       = DateTime.MinValue;  // v13.2.1: nessuna origin-detect da interaction
                c.DetectedUtc         = ev.DetectedUtc;
                c.QueuedUtc           = ev.QueuedUtc;
                c.UploadedUtc         = ev.UploadedUtc;
                c.VerifiedUtc         = ev.VerifiedUtc;
                c.Status              = ev.Status ?? "";
                c.Result              = ev.Result ?? "";
                // Left empty here. Save still passes it through SanitizeField, so text a caller
                // sets later cannot split the row.
                c.OriginNote          = "";
                outList.Add(c);
            }
            return outList;
        }

        public static bool Save(string projectFolder, List<ChangeEntry> entries)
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

            // The capacity is only a sizing hint. The header row again starts with HEADER_TAG as
            // an extra first cell, followed by the 21 column names.
            StringBuilder sb = new StringBuilder(entries.Count * 300);
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("change_id\tsite\trelative_path\toperation\tsource_type\t");
            sb.Append("workstation_id\tworkstation_name\tuser_label\tstrategy\t");
            sb.Append("local_hash\tremote_hash\tprevious_remote_hash\tbytes\t");
            sb.Append("interacted_utc\tdetected_utc\tqueued_utc\tuploaded_utc\t");
            sb.Append("verified_utc\tstatus\tresult\torigin_note\n");
            foreach (ChangeEntry c in entries)
            {
                if (c == null) continue;
                sb.Append(c.ChangeId ?? "").Append('\t');
                sb.Append(c.Site ?? "").Append('\t');
                sb.Append(c.RelativePath ?? "").Append('\t');
                sb.Append(c.Operation ?? "").Append('\t');
                sb.Append(c.SourceType ?? "").Append('\t');
                sb.Append(c.WorkstationId ?? "").Append('\t');
                sb.Append(c.WorkstationName ?? "").Append('\t');
                sb.Append(c.UserLabel ?? "").Append('\t');
                sb.Append(c.Strategy ?? "").Append('\t');
                sb.Append(c.LocalHash ?? "").Append('\t');
                sb.Append(c.RemoteHash ?? "").Append('\t');
                sb.Append(c.PreviousRemoteHash ?? "").Append('\t');
                sb.Append(c.Bytes).Append('\t');
                sb.Append(FormatDate(c.InteractedUtc)).Append('\t');
                sb.Append(FormatDate(c.DetectedUtc)).Append('\t');
                sb.Append(FormatDate(c.QueuedUtc)).Append('\t');
                sb.Append(FormatDate(c.UploadedUtc)).Append('\t');
                sb.Append(FormatDate(c.VerifiedUtc)).Append('\t');
                sb.Append(c.Status ?? "").Append('\t');
                sb.Append(c.Result ?? "").Append('\t');
                // Only this field is sanitized; every other field is written as it is.
                sb.Append(SanitizeField(c.OriginNote)).Append('\n');
            }

            try
            {
                // Write-through and Flush(true) put the full text on disk before the swap, so a
                // reader sees either the old changelog or the new one.
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(data, 0, data.Length);
                    fs.Flush(true);
                }
            }
            catch
            {
                // On failure the earlier changelog stays in place. The temp file is removed if
                // possible, and false tells the caller nothing was saved.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }
            try
            {
                // Replaces the existing changelog without a backup, or renames the temp file on
                // the first save.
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
            // MinValue becomes an empty cell. Other values are converted to UTC, with an
            // unspecified kind treated as local time, and written with seven fractional digits and
            // a Z.
            if (dt == DateTime.MinValue) return "";
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        private static string SanitizeField(string s)
        {
            // Null or empty gives an empty cell. Each replacement is one character for one, so
            // "a", tab, "b", CR, LF becomes "a b" followed by two spaces, and the cell count stays
            // fixed.
            if (string.IsNullOrEmpty(s)) return "";
            // Tab/CR/LF → space per preservare la riga TSV
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
    }
}
