/*
 * Flags files whose local modification time is newer than the last applied oplog entry and is not
 * explained by a recent watcher event. Findings are appended to external_writes.tsv in a sync
 * folder and can be counted back. Check and Record are independent, so callers decide whether to
 * Record after Check returns true.
 */
using System;
using System.IO;
using System.Text;

namespace GalsaTra
{
    public class ExternalWriteRecord
    {
        public string TsUtc;
        public string CycleId;
        public string RelPath;
        public DateTime LocalMtimeUtc;
        public DateTime LastOplogTsUtc;
        public long WatcherGapSeconds;
        public ResolverMode Mode;
        public WatcherState WatcherSt;
        public string Action;
    }

    /// <summary>
    /// 7.5.36: detect external writes (cambia mtime locale senza
    /// passare via GalsaTra). Heuristic: write_ts vs
    /// last_applied_oplog_ts + watcher_gap.
    /// </summary>
    public static class ExternalWriteDetector
    {
        // Tolerance NTFS / time-source drift.
        public static int MtimeToleranceSeconds = 10;

        public static bool Check(string relPath, DateTime localMtimeUtc,
            DateTime lastAppliedOplogTsUtc, DateTime lastWatcherEventUtc)
        {
            // An unknown time on either side gives no verdict, so the answer is false.
            if (localMtimeUtc == DateTime.MinValue || lastAppliedOplogTsUtc == DateTime.MinValue) return false;
            double driftSec = (localMtimeUtc - lastAppliedOplogTsUtc).TotalSeconds;
            // Example with the default 10 s tolerance: mtime T+30 s against last oplog T gives
            // drift 30 and goes on, while mtime T+8 s stops here.
            if (driftSec <= MtimeToleranceSeconds) return false;
            // Se watcher ha ricevuto evento dopo last_applied, è main-loop legit.
            if (lastWatcherEventUtc > lastAppliedOplogTsUtc
                && lastWatcherEventUtc >= localMtimeUtc.AddSeconds(-1.0)) return false;
            // Reached only when no watcher event after the last oplog entry comes within one
            // second of the mtime. Example: oplog T and mtime T+30 s return false with a watcher
            // event at T+29.5 s and true with one at T+20 s.
            return true;
        }

        public static void Record(string syncDir, ExternalWriteRecord rec)
        {
            if (string.IsNullOrEmpty(syncDir) || rec == null) return;
            try
            {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string file = Path.Combine(syncDir, "external_writes.tsv");
                bool isNew = !File.Exists(file);
                using (var sw = new StreamWriter(file, true, new UTF8Encoding(false)))
                {
                    // Columns follow the header order with dates in round-trip format; only
                    // RelPath has its tabs replaced.
                    if (isNew) sw.WriteLine("#ExternalWrites v1\tts_utc\tcycle_id\trel_path\tlocal_mtime\tlast_oplog_ts\twatcher_gap_s\tresolver_mode\twatcher_state\taction");
                    sw.WriteLine(string.Join("\t", new string[]{
                        rec.TsUtc ?? "",
                        rec.CycleId ?? "",
                        (rec.RelPath ?? "").Replace('\t',' '),
                        rec.LocalMtimeUtc.ToString("o"),
                        rec.LastOplogTsUtc.ToString("o"),
                        rec.WatcherGapSeconds.ToString(),
                        rec.Mode.ToString(),
                        rec.WatcherSt.ToString(),
                        rec.Action ?? ""
                    }));
                }
            }
            catch { }
        }

        public static int Count(string syncDir)
        {
            if (string.IsNullOrEmpty(syncDir)) return 0;
            string file = Path.Combine(syncDir, "external_writes.tsv");
            if (!File.Exists(file)) return 0;
            int n = 0;
            try
            {
                // Blank lines and lines starting with #, such as the header, are not counted. A
                // read error returns zero, since ReadAllLines fails before the loop starts.
                foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
                    if (!string.IsNullOrEmpty(line) && line[0] != '#') n++;
            }
            catch { }
            return n;
        }
    }

    public class CyclePhaseSample
    {
        public CyclePhase Phase;
        public long DurationMs;
        public int Items;
        public long Bytes;
    }
}
