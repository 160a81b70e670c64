/*
 * Keeps, for each project folder, the list of files still waiting to go up or down, both in memory
 * and on disk. PublishMem replaces the in-memory snapshot for a folder as a whole object and
 * stamps it with a process-wide increasing version, so readers can compare versions to spot a
 * newer publish. Persist writes a capped TSV whose header carries the full count, and Load reads
 * it back, so Items may hold fewer rows than Total. The two stores are independent: Load does not
 * publish, and publishing does not write to disk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    // Backlog of items still to transfer, per project.
    //
    // Two surfaces:
    //   1. MEMORIA  -- PublishMem/ReadMem. ConcurrentDictionary keyed by projectFolder so
    //      readers outside the cycle context can find the latest snapshot.
    //   2. DISCO    -- Persist/Load on .sync/items_left.tsv. Survives app restart.
    //      At most MAX_ROWS rows are written; the header carries the real total.
    public static class ItemsLeftQueue
    {
        public const string FILE_NAME = "items_left.tsv";
        public const string HEADER_TAG = "#ItemsLeft v1";
        public const int MAX_ROWS = 200;

        /// <summary>
        /// One counter is shared by every project, so versions increase across all folders, not per
        /// folder.
        /// </summary>
        private static long _memVersionSeq;

        public sealed class QueueItem
        {
            public string Rel;
            public string Direction;  // "up" | "down"
            public long Bytes;
        }

        // Snapshot published as a single reference; Version comes from a monotonic
        // counter assigned on PublishMem.
        public sealed class QueueData
        {
            public List<QueueItem> Items = new List<QueueItem>();
            public int Total;
            public DateTime GeneratedUtc = DateTime.MinValue;
            public long Version; // 0 = unassigned
        }

        /// <summary>
        /// Keys ignore case, so folder paths that differ only in case share one snapshot.
        /// </summary>
        private static readonly ConcurrentDictionary<string, QueueData> _mem =
            new ConcurrentDictionary<string, QueueData>(StringComparer.OrdinalIgnoreCase);

        public static void PublishMem(string projectFolder, QueueData data)
        {
            if (string.IsNullOrEmpty(projectFolder)) return;
            // Null becomes an empty snapshot, which still gets a version and replaces the previous
            // one.
            if (data == null) data = new QueueData();
            // Example: publishing for folder A and then folder B gives versions 1 and 2, and
            // publishing A again gives 3.
            data.Version = Interlocked.Increment(ref _memVersionSeq);
            _mem[projectFolder] = data;
        }

        public static QueueData ReadMem(string projectFolder)
        {
            QueueData data;
            if (!string.IsNullOrEmpty(projectFolder) && _mem.TryGetValue(projectFolder, out data) && data != null)
                return data;
            return null;
        }

        // Writes the backlog to .sync/items_left.tsv via a temp file and an atomic replace.
        public static void Persist(string projectFolder, List<QueueItem> items)
        {
            if (string.IsNullOrEmpty(projectFolder)) return;
            if (items == null) items = new List<QueueItem>();
            string dir = Path.Combine(projectFolder, ".sync");
            // If the .sync folder cannot be created, the call returns without writing.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); }
            catch { return; }
            string fp = Path.Combine(dir, FILE_NAME);
            string tmp = fp + ".tmp";
            // Total counts every item passed in, including null or nameless ones skipped below.
            // With 350 items the header says total=350 and 200 rows follow.
            int total = items.Count;
            var sb = new StringBuilder(256 + Math.Min(total, MAX_ROWS) * 80);
            sb.Append(HEADER_TAG).Append('\t').Append("total=").Append(total).Append('\t')
              .Append("generated_utc=").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("rel\tdirection\tbytes\n");
            int written = 0;
            foreach (var it in items)
            {
                if (it == null || string.IsNullOrEmpty(it.Rel)) continue;
                if (written >= MAX_ROWS) break;
                // Tabs and line breaks inside a path become spaces so each item stays one row of
                // three columns, and an empty direction is written as "up".
                string rel = it.Rel.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                sb.Append(rel).Append('\t').Append(string.IsNullOrEmpty(it.Direction) ? "up" : it.Direction).Append('\t').Append(it.Bytes).Append('\n');
                written++;
            }
            try
            {
                // The full text goes to a .tmp file first, then replaces the existing file or is
                // moved into place rather than being written over the live file. On failure the
                // temp file is removed and the old file stays.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(fp)) File.Replace(tmp, fp, null);
                else File.Move(tmp, fp);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        public static QueueData Load(string projectFolder)
        {
            var data = new QueueData();
            if (string.IsNullOrEmpty(projectFolder)) return data;
            string fp = Path.Combine(projectFolder, ".sync", FILE_NAME);
            try
            {
                if (!File.Exists(fp)) return data;
                // Rows count only after the "rel\t..." column line; other lines before it, apart
                // from the header, are ignored.
                bool inBody = false;
                foreach (var line in File.ReadAllLines(fp, Encoding.UTF8))
                {
                    if (string.IsNullOrEmpty(line)) continue;
                    if (line.StartsWith(HEADER_TAG, StringComparison.Ordinal))
                    {
                        foreach (var tok in line.Split('\t'))
                        {
                            int t;
                            // Only the total= token is read; generated_utc is not parsed, so a
                            // loaded snapshot keeps GeneratedUtc at MinValue and Version at 0.
                            if (tok.StartsWith("total=", StringComparison.Ordinal) && int.TryParse(tok.Substring(6), out t)) data.Total = t;
                        }
                    }
                    else if (line.StartsWith("rel\t", StringComparison.Ordinal))
                    {
                        inBody = true;
                    }
                    else if (inBody)
                    {
                        var parts = line.Split('\t');
                        // A row needs a path and a direction, and a missing or unparsable byte
                        // count becomes 0.
                        if (parts.Length < 2 || string.IsNullOrEmpty(parts[0])) continue;
                        long bytes = 0;
                        if (parts.Length >= 3) long.TryParse(parts[2], out bytes);
                        data.Items.Add(new QueueItem { Rel = parts[0], Direction = parts[1], Bytes = bytes });
                    }
                }
                // Keeps Total at least the number of rows read; for example, a file with no usable
                // total= but 12 rows gives Total 12.
                if (data.Total < data.Items.Count) data.Total = data.Items.Count;
            }
            catch { }
            return data;
        }
    }
}
