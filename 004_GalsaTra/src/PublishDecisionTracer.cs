/*
 * Appends one tab-separated row per file decision to publish_trace.tsv in the sync directory and
 * reads the rows back, filtered by path or by cycle. Trace is the only writer. It creates the file
 * with a header on first use, appends under a lock shared by the whole process, and never throws
 * to its caller. Load parses every data row, and LoadForPath, LoadForCycle and Count are filters
 * over it, so each query rereads the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra {

    // ==================================================================
    // Per-file publish-decision trace
    //
    // Every cycle that touches a file emits one row, covering both
    // attempted and skipped work, so the admin's "why is this file not
    // appearing on the cloud?" question is answerable from a single
    // log scan rather than reverse-engineering intent.
    //
    // Format:
    //   one row per event:
    //     ts_utc \t cycle_id \t rel_path \t event_type \t step \t
    //     decision \t reason \t details
    //   plus a 1-line header that readers skip.
    //
    // step values:
    //     detected   - a candidate was found (move/edit/new/delete)
    //     push       - file successfully uploaded
    //     pull       - file successfully downloaded
    //     skip       - file deliberately not synced (lock list, exclusion, advisory)
    //     conflict   - file flagged as conflict
    //     noop       - file was identical on both sides; nothing to do
    // ==================================================================
    public class PublishTraceEntry {
        /// <summary>
        /// Written by Trace in round-trip ("o") UTC format and kept as text, never parsed.
        /// </summary>
        public string TsUtc = "";
        public string CycleId = "";
        public string RelPath = "";
        public string EventType = "";   // modified/new/delete/same
        public string Step = "";        // detected/push/pull/skip/conflict/noop
        public string Decision = "";    // direction label: PUSH=upload, PULL=download
        public string Reason = "";      // why this decision was made
        public string Details = "";     // free-form extra, e.g. exception message
    }

    public static class PublishDecisionTracer {
        const string HEADER = "#PublishTrace v1\tts_utc\tcycle_id\trel_path\tevent_type\tstep\tdecision\treason\tdetails";

        /// <summary>
        /// Serializes writers within this process so the header is written once and rows never
        /// interleave; another process writing the same file is outside this lock.
        /// </summary>
        static readonly object _lock = new object();

        static string FilePath(string syncDir) {
            return Path.Combine(syncDir, "publish_trace.tsv");
        }

        // Append one row. Cheap: open/append/close per call, so buffering
        // would buy us nothing measurable and complicate crash resilience.
        public static void Trace(string syncDir, string cycleId, string relPath,
                                 string eventType, string step, string decision,
                                 string reason, string details = "") {
            // A row without a sync directory or a path is dropped silently, with no log line.
            if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath)) return;
            try {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string f = FilePath(syncDir);
                lock (_lock) {
                    // Checked inside the lock, so two threads racing on a new file cannot both
                    // write the header.
                    bool fresh = !File.Exists(f);
                    // Opened in append mode with UTF-8 and no byte-order mark, so the header is
                    // the file's first bytes and appended rows never carry a BOM.
                    using (var sw = new StreamWriter(f, true, new System.Text.UTF8Encoding(false))) {
                        if (fresh) sw.WriteLine(HEADER);
                        // Every text field goes through Esc, so each row is one line of exactly
                        // eight tab-separated columns, which is what Load requires.
                        sw.WriteLine(
                            DateTime.UtcNow.ToString("o") + "\t"
                            + Esc(cycleId ?? "") + "\t"
                            + Esc(relPath) + "\t"
                            + Esc(eventType ?? "") + "\t"
                            + Esc(step ?? "") + "\t"
                            + Esc(decision ?? "") + "\t"
                            + Esc(reason ?? "") + "\t"
                            + Esc(details ?? "")
                        );
                    }
                }
            } catch (Exception ex) {
                // Tracer failures must NEVER bring down the sync path.
                try { FO.Log("PUBLISH_TRACE_WRITE_FAIL ex=" + ex.Message); } catch { }
            }
        }

        // ============================================================
        // Read API
        // ============================================================

        public static List<PublishTraceEntry> Load(string syncDir) {
            // Never returns null: an empty directory name, a missing file or a read error all give
            // an empty list.
            var list = new List<PublishTraceEntry>();
            if (string.IsNullOrEmpty(syncDir)) return list;
            string f = FilePath(syncDir);
            if (!File.Exists(f)) return list;
            try {
                string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                foreach (string l in lines) {
                    if (string.IsNullOrEmpty(l)) continue;
                    if (l[0] == '#') continue;
                    string[] c = l.Split('\t');
                    // Lines with fewer than eight columns, such as a partly written last line, are
                    // skipped rather than failing the whole load.
                    if (c.Length < 8) continue;
                    list.Add(new PublishTraceEntry {
                        TsUtc      = Unesc(c[0]),
                        CycleId    = Unesc(c[1]),
                        RelPath    = Unesc(c[2]),
                        EventType  = Unesc(c[3]),
                        Step       = Unesc(c[4]),
                        Decision   = Unesc(c[5]),
                        Reason     = Unesc(c[6]),
                        Details    = c.Length > 7 ? Unesc(c[7]) : ""
                    });
                }
            } catch { }
            return list;
        }

        /// <summary>
        /// Paths are compared ignoring case. A null relPath matches nothing, because loaded paths
        /// are never null.
        /// </summary>
        public static List<PublishTraceEntry> LoadForPath(string syncDir, string relPath) {
            var all = Load(syncDir);
            var filtered = new List<PublishTraceEntry>();
            if (all == null) return filtered;
            foreach (var e in all) {
                if (e == null) continue;
                if (string.Equals(e.RelPath, relPath, StringComparison.OrdinalIgnoreCase)) {
                    filtered.Add(e);
                }
            }
            return filtered;
        }

        /// <summary>
        /// Cycle ids must match exactly, including case.
        /// </summary>
        public static List<PublishTraceEntry> LoadForCycle(string syncDir, string cycleId) {
            var all = Load(syncDir);
            var filtered = new List<PublishTraceEntry>();
            if (all == null) return filtered;
            foreach (var e in all) {
                if (e == null) continue;
                if (string.Equals(e.CycleId, cycleId, StringComparison.Ordinal)) {
                    filtered.Add(e);
                }
            }
            return filtered;
        }

        // For tests / log rotation. Removes the file entirely.
        public static void Clear(string syncDir) {
            try {
                string f = FilePath(syncDir);
                if (File.Exists(f)) File.Delete(f);
            } catch { }
        }

        /// <summary>
        /// Parses the whole file just to count data rows; header and short lines are not counted.
        /// </summary>
        public static int Count(string syncDir) {
            try { return Load(syncDir).Count; }
            catch { return 0; }
        }

        /// <summary>
        /// Flattening is one-way: Unesc returns the stored text unchanged, so tabs and line breaks
        /// passed to Trace come back as spaces.
        /// </summary>
        static string Esc(string s) {
            if (s == null) return "";
            return s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }
        static string Unesc(string s) { return s ?? ""; }
    }
}
