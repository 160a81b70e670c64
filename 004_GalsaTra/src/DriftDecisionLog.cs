/*
 * Appends one tab-separated row per classifier verdict to a log in the sync directory. It can
 * later reread that log to count paths whose logged resolver size still matches the loaded
 * resolver state. Append and CountOpenSuspects share one static lock, so within this process a
 * read never overlaps a row being written. The header is written only when the file did not exist
 * beforehand, and the reader skips it by its leading column name. Both methods swallow their
 * exceptions, so a logging or counting failure never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalsaTra
{
    // Per-entry forensic log capturing classifier verdicts: what the
    // resolver's view was, what the watcher saw, what the local size was at
    // classification time, and whether a hash was known.
    //
    // File: <syncDir>/drift_decisions.tsv
    //
    // The file is append-only TSV, guarded by a static lock object. Each
    // entry opens the file in append mode, writes one row and closes it.
    //
    // The "suspect" decision is written alongside "force_upload" so that
    // support diagnostics can read this file directly.
    public static class DriftDecisionLog
    {
        public const string FILE_NAME = "drift_decisions.tsv";
        private static readonly object _lock = new object();

        // Column order is fixed; readers of this file depend on it.
        private const string HEADER =
            "ts_utc\tcycle_id\trel_path\tdecision\treason_code\tlocal_size\tresolver_size" +
            "\tlocal_hash_known\tresolver_hash\tcache_hit\tcache_age_sec" +
            "\twatcher_dirty\tdebounce_pending\trecently_uploaded\toutbound_enqueued";

        /// <summary>
        /// Plain mutable record whose fields map one-to-one, in order, onto the HEADER columns;
        /// Append writes each boolean as 1 or 0.
        /// </summary>
        public sealed class Entry
        {
            public string CycleId = "";
            public string RelPath = "";
            public string Decision = "";         // force_upload | suspect
            public string ReasonCode = "";
            public long   LocalSize;
            public long   ResolverSize;
            public bool   LocalHashKnown;
            public string ResolverHash = "";
            public bool   CacheHit;
            public int    CacheAgeSec;
            public bool   WatcherDirty;
            public bool   DebouncePending;
            public bool   RecentlyUploaded;
            public bool   OutboundEnqueued;
        }

        // Append a classifier-side decision. Caller supplies all fields;
        // we serialize the TSV row.
        public static void Append(string syncDir, Entry e)
        {
            // A missing directory or entry makes the call a silent no-op rather than an exception.
            if (string.IsNullOrEmpty(syncDir) || e == null) return;
            try
            {
                // Creates the sync directory on first use so that opening the file below does not
                // fail for a missing folder.
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string path = Path.Combine(syncDir, FILE_NAME);
                // Header presence depends only on whether the file existed before this write; an
                // existing file, even an empty one, gets no header.
                bool writeHeader = !File.Exists(path);
                lock (_lock)
                {
                    // The file is opened and closed for every row, so no handle is held between
                    // calls; append mode preserves earlier rows.
                    using (var sw = new StreamWriter(path, append: true, Encoding.UTF8))
                    {
                        if (writeHeader) sw.WriteLine(HEADER);
                        // The timestamp uses the round-trip ISO 8601 format. Free-text fields pass
                        // through TsvSafe so that an embedded tab or newline cannot shift columns
                        // or split the row, and the hash is cut to at most 12 characters.
                        sw.WriteLine(string.Join("\t", new[] {
                            DateTime.UtcNow.ToString("o"),
                            TsvSafe(e.CycleId),
                            TsvSafe(e.RelPath),
                            TsvSafe(e.Decision),
                            TsvSafe(e.ReasonCode),
                            e.LocalSize.ToString(),
                            e.ResolverSize.ToString(),
                            e.LocalHashKnown ? "1" : "0",
                            TsvSafe(TruncHash(e.ResolverHash)),
                            e.CacheHit ? "1" : "0",
                            e.CacheAgeSec.ToString(),
                            e.WatcherDirty ? "1" : "0",
                            e.DebouncePending ? "1" : "0",
                            e.RecentlyUploaded ? "1" : "0",
                            e.OutboundEnqueued ? "1" : "0",
                        }));
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only reported through FO.Log, and that call is itself wrapped so it
                // cannot throw out of Append.
                try { FO.Log("DRIFT_DECISION_LOG: append failed ex=" + ex.Message); } catch { }
            }
        }

        // Sync-health predicate. For each unique rel_path with a suspect or
        // force_upload entry in the log, check whether the resolver state
        // has an entry whose size matches the logged resolver_size.
        // Returns the count of confirmed entries. If the resolver state is
        // missing, empty or cannot be loaded, all logged paths are counted.
        //
        // Only checks size, not full hash.
        public static int CountOpenSuspects(string syncDir)
        {
            // Any unexpected error, including the ArgumentNullException that Path.Combine throws
            // for a null syncDir, yields 0.
            try
            {
                string path = Path.Combine(syncDir, FILE_NAME);
                if (!File.Exists(path)) return 0;

                // Keyed by path case-insensitively, so rows for "A/x" and "a/x" collapse into one
                // key; the value is the logged resolver_size, and later rows overwrite earlier
                // ones.
                var suspectLines = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                lock (_lock)
                {
                    foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        if (string.IsNullOrEmpty(line) || line.StartsWith("ts_utc")) continue;  // skip header
                        var parts = line.Split('\t');
                        if (parts.Length < 7) continue;          // defensive: older rows may be short
                        // Columns read here are index 2 rel_path, 3 decision and 6 resolver_size,
                        // matching the HEADER order.
                        string decision = parts[3];
                        if (decision != "suspect" && decision != "force_upload") continue;
                        string rel = parts[2];
                        // When parsing fails, TryParse sets its out value to 0 rather than leaving
                        // -1, so such a row can only match a resolver entry of size 0.
                        long recordedSize = -1; long.TryParse(parts[6], out recordedSize);
                        // Track most recent occurrence per rel_path
                        suspectLines[rel] = recordedSize;
                    }
                }
                if (suspectLines.Count == 0) return 0;

                // Check resolver state to confirm in-sync
                if (!File.Exists(Path.Combine(syncDir, "resolver_state.tsv"))) return suspectLines.Count;

                Dictionary<string, Resolver.Entry> resolver;
                try
                {
                    // Resolver state is loaded from the sync directory's parent, so a syncDir of
                    // "/d/Data/sync" loads from "/d/Data". A syncDir at the root has no parent,
                    // and then every logged path counts.
                    string parentDir = Path.GetDirectoryName(syncDir); // .../<Data>
                    if (string.IsNullOrEmpty(parentDir)) return suspectLines.Count;
                    resolver = Resolver.LoadState(parentDir);
                }
                catch (Exception ex)
                {
                    try { FO.Log("DRIFT_DECISION_LOG: LoadState failed in CountOpenSuspects ex=" + ex.Message + " (counting all " + suspectLines.Count + " as open conservatively)"); } catch { }
                    return suspectLines.Count;
                }
                // With no resolver entries to compare against, every logged path is counted.
                if (resolver == null || resolver.Count == 0) return suspectLines.Count;

                int confirmed = 0;
                foreach (var kv in suspectLines)
                {
                    string rel = kv.Key; long recordedSize = kv.Value;
                    // Example: a row for "a.txt" with resolver_size 100 counts only if the
                    // resolver entry for "a.txt" has Size 100; a missing entry, or one with Size
                    // 120, does not count.
                    if (resolver.TryGetValue(rel, out var r) && r.Size == recordedSize) confirmed++;
                }
                return confirmed;
            }
            catch { return 0; }
        }

        private static string TsvSafe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Each tab, LF and CR becomes one space, so a CRLF becomes two spaces.
            return s.Replace("\t", " ").Replace("\n", " ").Replace("\r", " ");
        }

        private static string TruncHash(string h)
        {
            if (string.IsNullOrEmpty(h)) return "";
            // Hashes shorter than 12 characters are kept whole, and longer ones keep only their
            // first 12.
            if (h.Length < 12) return h;
            return h.Substring(0, 12);
        }
    }
}
