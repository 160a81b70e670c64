/*
 * Keeps a small on-disk list of relative paths whose upload was denied, one row per path with a
 * timestamp and a cycle count. Enqueue reads the whole file through Load, refreshes or appends the
 * entry, and rewrites everything through WriteAll, so each call is a full read-modify-write with
 * no cross-process locking. Every step catches its own errors, so callers never see an exception
 * and a failed read looks like an empty queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Queue of files that recently had an upload denied. Persisted to a TSV under
    // SyncDir; each entry is enqueued with a single remaining cycle.
    public class IncidentOverrideEntry
    {
        public string RelPath = "";
        public string EnqueuedUtc = "";
        public int CyclesRemaining = 1;
    }

    public static class IncidentOverrideQueue
    {
        // Rows are three columns: relPath, enqueuedUtc, cyclesRemaining.
        private const string HEADER = "#IncidentOverrideQueue v1\trelPath\tenqueuedUtc\tcyclesRemaining";

        /// <summary>
        /// The queue lives directly inside syncDir under a fixed name; Enqueue, Load, Clear and
        /// WriteAll all build the path here.
        /// </summary>
        private static string FilePath(string syncDir)
        {
            return Path.Combine(syncDir, "incident_override_queue.tsv");
        }

        public static void Enqueue(string syncDir, string relPath)
        {
            if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath)) return;
            try
            {
                var list = Load(syncDir);
                string now = DateTime.UtcNow.ToString("o");
                // Same path already denied recently -> refresh.
                bool found = false;
                // Matching ignores case, so "Dir/A.php" and "dir/a.php" share one row; a hit
                // resets its timestamp and sets the count back to 1 rather than adding a
                // duplicate.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].RelPath.Equals(relPath, StringComparison.OrdinalIgnoreCase))
                    { list[i].EnqueuedUtc = now; list[i].CyclesRemaining = 1; found = true; break; }
                }
                if (!found)
                {
                    list.Add(new IncidentOverrideEntry { RelPath = relPath, EnqueuedUtc = now, CyclesRemaining = 1 });
                }
                WriteAll(syncDir, list);
                FO.Log("INCIDENT_OVERRIDE_ENQUEUED path=" + relPath + " ttl=1");
            }
            catch (Exception ex) { FO.Log("INCIDENT_OVERRIDE_ENQUEUE_FAIL path=" + relPath + " ex=" + ex.Message); }
        }

        public static List<IncidentOverrideEntry> Load(string syncDir)
        {
            var list = new List<IncidentOverrideEntry>();
            if (string.IsNullOrEmpty(syncDir)) return list;
            string fp = FilePath(syncDir);
            if (!File.Exists(fp)) return list;
            try
            {
                foreach (var line in File.ReadAllLines(fp, Encoding.UTF8))
                {
                    // Blank lines and the '#' header are skipped, and rows with fewer than three
                    // tab-separated columns are dropped. A count that fails to parse becomes 0
                    // rather than rejecting the row.
                    if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                    var parts = line.Split('\t');
                    if (parts.Length < 3) continue;
                    int cyc; int.TryParse(parts[2], out cyc);
                    list.Add(new IncidentOverrideEntry { RelPath = parts[0], EnqueuedUtc = parts[1], CyclesRemaining = cyc });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Re-reads the file on every call; nothing is cached between calls.
        /// </summary>
        public static int Count(string syncDir) { return Load(syncDir).Count; }

        public static void Clear(string syncDir)
        {
            try { var fp = FilePath(syncDir); if (File.Exists(fp)) File.Delete(fp); } catch { }
        }

        private static void WriteAll(string syncDir, List<IncidentOverrideEntry> list)
        {
            try
            {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string fp = FilePath(syncDir);
                // An empty list deletes the file instead of writing a header-only file, so Load
                // and Count then report zero through the missing-file path.
                if (list.Count == 0) { try { if (File.Exists(fp)) File.Delete(fp); } catch { } return; }
                // Overwrites the whole file as UTF-8 without a byte-order mark, header first, so
                // the '#' line is the one Load skips.
                using (var sw = new StreamWriter(fp, false, new UTF8Encoding(false)))
                {
                    sw.WriteLine(HEADER);
                    foreach (var e in list)
                    {
                        sw.WriteLine(e.RelPath + "\t" + e.EnqueuedUtc + "\t" + e.CyclesRemaining.ToString());
                    }
                }
            }
            catch { }
        }
    }
}
