/*
 * Keeps a per-project inventory of local files as a tab-separated file at
 * .sync/local_inventory.tsv under the project folder. Load returns the previous list. Refresh
 * rebuilds it from a fresh scan of modification times and sizes, and EnsureHash fills in missing
 * hashes one entry at a time. Save persists the result through a write-through temp file that is
 * swapped in. Refresh carries a hash forward only while the modification time is unchanged within
 * a second, so hashing is needed only for new or touched files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    // §1.4 local-truth foundation (docs/superpowers/specs/2026-06-18-local-truth-foundation-design.md §5).
    // Materialized local inventory: one record per local file (path, mtime, size, lazy sha256).
    // A persisted file path is a release API - never rename LocalInventoryStore/FILE_NAME/TMP_SUFFIX.
    public static class LocalInventoryStore
    {
        public const string FILE_NAME = "local_inventory.tsv";
        public const string TMP_SUFFIX = ".tmp";
        /// <summary>
        /// Load treats the file as corrupt unless its first line starts with this tag, so the tag
        /// must stay identical across saves.
        /// </summary>
        public const string HEADER_TAG = "#LocalInventory v1";

        public static bool Save(string projectFolder, List<Entry> entries)
        {
            // Null or empty inputs fail before any directory is created.
            if (string.IsNullOrEmpty(projectFolder) || entries == null) return false;
            string syncDir = Path.Combine(projectFolder, ".sync");
            try
            {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
            }
            catch { return false; }

            string path = Path.Combine(syncDir, FILE_NAME);
            string tmp = path + TMP_SUFFIX;

            StringBuilder sb = new StringBuilder(entries.Count * 128);
            // The header line is the tag, a tab, then the column names. Load checks only the tag
            // prefix.
            sb.Append(HEADER_TAG).Append('\t');
            sb.Append("path\tmtime_utc\tsize_bytes\tsha256_lazy\tlast_verified_utc\n");

            foreach (Entry e in entries)
            {
                // Entries without a path are skipped, so the saved file can hold fewer rows than
                // the list.
                if (e == null || string.IsNullOrEmpty(e.Path)) continue;
                sb.Append(e.Path).Append('\t');
                sb.Append(FormatDate(e.MtimeUtc)).Append('\t');
                sb.Append(e.SizeBytes).Append('\t');
                sb.Append(e.Sha256Lazy ?? "").Append('\t');
                sb.Append(FormatDate(e.LastVerifiedUtc)).Append('\n');
            }

            try
            {
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write,
                                                      FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(flushToDisk: true);
                }
            }
            catch
            {
                // On a write failure the partial temp file is removed and the existing inventory
                // is left untouched.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }

            try
            {
                // File.Replace requires the destination to exist, so the first save moves the temp
                // file into place.
                if (File.Exists(path))
                    File.Replace(tmp, path, null);
                else
                    File.Move(tmp, path);
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                return false;
            }

            return true;
        }

        // Returns an empty list if missing, null if corrupt (so callers can decide to compute cold).
        public static List<Entry> Load(string projectFolder)
        {
            if (string.IsNullOrEmpty(projectFolder)) return null;
            string path = Path.Combine(projectFolder, ".sync", FILE_NAME);
            // A missing or empty file yields an empty list. A bad header or a read error yields
            // null.
            if (!File.Exists(path)) return new List<Entry>();

            try
            {
                string raw = File.ReadAllText(path, Encoding.UTF8);
                if (string.IsNullOrEmpty(raw)) return new List<Entry>();

                // Empty lines are discarded, so a trailing newline adds no row.
                string[] lines = raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length == 0) return new List<Entry>();

                // First line is the header sentinel; corrupt header ⇒ return null.
                if (!lines[0].StartsWith(HEADER_TAG, StringComparison.Ordinal))
                    return null;

                List<Entry> list = new List<Entry>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    string[] cols = line.Split('\t');
                    // Extra columns are ignored. An unparsable size becomes 0 and an unparsable
                    // date becomes MinValue.
                    if (cols.Length < 5) continue; // skip malformed lines
                    Entry e = new Entry();
                    e.Path = cols[0];
                    e.MtimeUtc = ParseDate(cols[1]);
                    long.TryParse(cols[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out e.SizeBytes);
                    e.Sha256Lazy = cols[3] ?? "";
                    e.LastVerifiedUtc = ParseDate(cols[4]);
                    list.Add(e);
                }
                return list;
            }
            catch { return null; }
        }

        // currentMap: rel path → LastWriteTimeUtc. currentSizes: optional Dictionary<rel, bytes>.
        // prevInventory: previous load (null-safe).
        // HASH INHERIT RULE: inherit sha256_lazy ONLY IF prev exists, Math.Abs(prev.MtimeUtc - cur) < 1s,
        // AND prev.Sha256Lazy != "".
        public static List<Entry> Refresh(Dictionary<string, DateTime> currentMap,
                                          Dictionary<string, long> currentSizes,
                                          List<Entry> prevInventory,
                                          DateTime nowUtc)
        {
            List<Entry> result = new List<Entry>();
            if (currentMap == null) return result;

            // Previous entries are keyed case-insensitively, so a current 'A.txt' finds a previous
            // 'a.txt'. Previous paths differing only in case collapse, and the later entry wins.
            Dictionary<string, Entry> prevByPath = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            if (prevInventory != null)
                foreach (Entry e in prevInventory)
                    if (e != null && !string.IsNullOrEmpty(e.Path))
                        prevByPath[e.Path] = e;

            // The output holds exactly the paths in currentMap. Previous entries absent from it
            // are dropped.
            foreach (KeyValuePair<string, DateTime> kv in currentMap)
            {
                string rel = kv.Key;
                DateTime mtime = kv.Value;
                long size = 0;
                // When a size map is given but lacks the path, the size stays 0.
                if (currentSizes != null) currentSizes.TryGetValue(rel, out size);

                Entry prev;
                bool hasPrev = prevByPath.TryGetValue(rel, out prev);

                Entry fresh = new Entry();
                fresh.Path = rel;
                fresh.MtimeUtc = mtime;
                fresh.SizeBytes = size;
                // Every row is stamped with the caller's nowUtc, whether or not its hash was
                // inherited.
                fresh.LastVerifiedUtc = nowUtc;

                if (hasPrev && prev != null)
                {
                    // Example: previous mtime 10:00:00.4 and current 10:00:01.2 differ by 0.8 s,
                    // so the hash is kept, while times exactly 1.0 s apart clear it. A size change
                    // alone never clears a hash.
                    if (Math.Abs((prev.MtimeUtc - mtime).TotalSeconds) < 1.0
                        && !string.IsNullOrEmpty(prev.Sha256Lazy))
                        fresh.Sha256Lazy = prev.Sha256Lazy;
                    else
                        fresh.Sha256Lazy = ""; // mtime changed - hash is invalid/lazy
                    // Without a size map the previous size is carried over. With one, the new size
                    // wins even when the hash is inherited.
                    if (currentSizes == null) fresh.SizeBytes = prev.SizeBytes;
                }
                else
                {
                    fresh.Sha256Lazy = ""; // first time - hash is lazy
                }

                result.Add(fresh);
            }
            return result;
        }

        // Data layer for the dashboard (no UI, no threads). Computes sha256 if not yet present.
        public static bool EnsureHash(string projectFolder, Entry e)
        {
            if (e == null || string.IsNullOrEmpty(projectFolder)) return false;
            // An existing hash also returns false, so true means a hash was computed on this call.
            if (!string.IsNullOrEmpty(e.Sha256Lazy)) return false;

            // Stored paths use '/', which is converted to the platform separator before joining
            // under the project folder.
            string full = Path.Combine(projectFolder, e.Path.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                if (!File.Exists(full)) return false;
                using (SHA256 sha = SHA256.Create())
                using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The whole file is streamed through SHA-256 and stored as 64 lowercase hex
                    // characters. The entry is changed in place, so a Save is needed to persist
                    // it.
                    byte[] bytes = sha.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                    e.Sha256Lazy = sb.ToString();
                    // The real clock is used here, not a caller-supplied time as in Refresh.
                    e.LastVerifiedUtc = DateTime.UtcNow;
                    return true;
                }
            }
            catch { return false; }
        }

        // --- Local helpers (mirroring RecentLocalChangeJournal roundtrip style) ---
        static string FormatDate(DateTime t)
        {
            if (t == DateTime.MinValue) return "";
            // The round-trip 'o' format keeps full precision and kind, so Refresh's one-second
            // comparison still works on reloaded times.
            return t.ToString("o", CultureInfo.InvariantCulture);
        }

        static DateTime ParseDate(string s)
        {
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out dt))
                return dt.ToUniversalTime();
            return DateTime.MinValue;
        }

        /// <summary>
        /// Path is project-relative with '/' separators. A new Entry has empty strings and MinValue
        /// dates, the same values Load produces for empty columns.
        /// </summary>
        public sealed class Entry
        {
            public string Path;
            public DateTime MtimeUtc;
            public long SizeBytes;
            public string Sha256Lazy;   // empty = hash not yet computed (lazy)
            public DateTime LastVerifiedUtc;

            public Entry()
            {
                Path = "";
                MtimeUtc = DateTime.MinValue;
                SizeBytes = 0;
                Sha256Lazy = "";
                LastVerifiedUtc = DateTime.MinValue;
            }
        }
    }
}
