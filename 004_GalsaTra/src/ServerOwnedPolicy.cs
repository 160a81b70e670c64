/*
 * Decides whether a project-relative path is server-owned, from built-in lock-file rules and the
 * globs in the project's server_owned.tsv. The glob list is loaded once per folder and cached
 * together with the file's last write time, so it is reread only when that time changes; Add and
 * Remove edit the file and then drop the cache entry. Paths and globs are compared with forward
 * slashes and no leading slash. A missing file means no extra globs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Server-owned-paths policy for a project.
    /// Lock files are always server-owned; further globs are read from
    /// server_owned.tsv in the project folder (one glob per line, # for comments).
    /// </summary>
    public static class ServerOwnedPolicy
    {
        // ────────────────────── read/cache ──────────────────────

        private sealed class Cache
        {
            /// <summary>
            /// Last write time in ticks; 0 means the file was missing or could not be read.
            /// </summary>
            public long          Mtime;
            public List<string>  Patterns = new List<string>();
        }
        /// <summary>
        /// Keyed by the sync folder path without regard to case; the lock covers every read and
        /// change of the map and of its lists.
        /// </summary>
        private static readonly Dictionary<string, Cache> _caches = new Dictionary<string, Cache>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _cacheLock = new object();

        private static string FilePath(string syncDir) => Path.Combine(syncDir, "server_owned.tsv");

        /// <summary>
        /// Returns the cached list itself, shared by later callers; List hands out a copy instead.
        /// </summary>
        private static List<string> LoadPatterns(string syncDir)
        {
            string f = FilePath(syncDir);
            long mtime = 0;
            // A failed stat leaves mtime at 0, so the file is treated as missing.
            try { if (File.Exists(f)) mtime = new FileInfo(f).LastWriteTimeUtc.Ticks; } catch { }

            lock (_cacheLock)
            {
                if (!_caches.TryGetValue(syncDir, out Cache? c))
                { c = new Cache(); _caches[syncDir] = c; }

                // Reused only when the stored time matches and a file exists; a missing file is
                // rechecked on every call.
                if (c.Mtime == mtime && mtime != 0)
                    return c.Patterns;

                // File cambiato o assente: si rilegge da zero.
                c.Patterns = new List<string>();
                c.Mtime = mtime;
                if (mtime == 0) return c.Patterns;

                try
                {
                    foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        // Righe vuote e commenti (#) si saltano.
                        string line = (raw ?? "").Trim();
                        if (string.IsNullOrEmpty(line) || line[0] == '#') continue;
                        // Example: "\build\out\" is stored as "build/out/".
                        string eff = line.Replace('\\', '/').TrimStart('/');
                        c.Patterns.Add(eff);
                    }
                }
                catch { }
                return c.Patterns;
            }
        }

        // ────────────────────── API publica ──────────────────────

        /// <summary>
        /// true if relPath in syncDir is server-owned: a global lock-file default or
        /// a match of one of the globs in server_owned.tsv.
        /// </summary>
        public static bool IsServerOwned(string syncDir, string relPath)
        {
            if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(relPath)) return false;
            string norm = relPath.Replace('\\', '/').TrimStart('/');
            // Lock-file defaults are checked first, so no line in the file can make them not
            // server-owned.
            if (IsGlobalServerOwnedDefault(norm)) return true;
            List<string> patterns = LoadPatterns(syncDir);
            // Example: "src\a.lock" is normalized to "src/a.lock" and is already owned through the
            // defaults before the globs are read.
            if (patterns.Count == 0) return false;
            foreach (string pat in patterns)
            {
                if (Match(pat, norm)) return true;
            }
            return false;
        }

        // Lock file: server-owned in ogni progetto.
        private static bool IsGlobalServerOwnedDefault(string? normPath)
        {
            if (string.IsNullOrEmpty(normPath)) return false;
            string lower = normPath!.ToLowerInvariant();
            if (lower.EndsWith(".cron.lock", StringComparison.Ordinal)) return true;
            if (lower == "cron.lock") return true;
            if (lower.EndsWith("/cron.lock", StringComparison.Ordinal)) return true;
            if (lower.EndsWith(".cronlock", StringComparison.Ordinal)) return true;
            // Any name ending in .lock is owned, which covers cron.lock files as well.
            if (lower.EndsWith(".lock", StringComparison.Ordinal)) return true;
            if (lower.EndsWith(".htaccess.lock", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Supported globs:
        ///   "path"     = exact path
        ///   "dir/**"   = dir itself and anything under dir/
        ///   "dir/"     = anything under dir/
        ///   "**/name"  = a file with that name in any folder
        ///   "*.ext"    = any file with that extension
        ///   "prefix*"  = anything starting with prefix
        /// </summary>
        private static bool Match(string pat, string path)
        {
            // Forms are tested in this order, and the first matching form decides. An exact match
            // is case-sensitive here, while every later form ignores case.
            if (string.IsNullOrEmpty(pat)) return false;
            if (pat == path) return true;

            if (pat.EndsWith("/**"))
            {
                string baseStr = pat.Substring(0, pat.Length - 3);
                return path.Equals(baseStr, StringComparison.OrdinalIgnoreCase) || path.StartsWith(baseStr + "/", StringComparison.OrdinalIgnoreCase);
            }
            if (pat.EndsWith("/"))
            {
                return path.StartsWith(pat, StringComparison.OrdinalIgnoreCase);
            }
            if (pat.StartsWith("**/"))
            {
                string fileName = pat.Substring(3);
                return path.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith("/" + fileName, StringComparison.OrdinalIgnoreCase);
            }
            if (pat.StartsWith("*."))
            {
                // Keeps the dot: "*.log" becomes ".log", which "x/app.LOG" ends with.
                string ext = pat.Substring(1);
                return path.EndsWith(ext, StringComparison.OrdinalIgnoreCase);
            }
            if (pat.EndsWith("*"))
            {
                string prefix = pat.Substring(0, pat.Length - 1);
                return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            // Any other pattern must equal the path, ignoring case.
            return string.Equals(pat, path, StringComparison.OrdinalIgnoreCase);
        }

        // ────────────────────── write API ──────────────────────

        /// <summary>
        /// Adds a glob to the server_owned.tsv of the project, unless it is already
        /// there. A new file starts with the header line.
        /// </summary>
        /// <param name="syncDir">cartella project GalsaTra</param>
        /// <param name="pattern">pattern glob da aggiungere (es. "**/*.md", "scratch/")</param>
        public static void Add(string syncDir, string pattern)
        {
            if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(pattern)) return;
            // Normalized the same way as lines read from the file. Example: "\scratch\" becomes
            // "scratch/".
            pattern = pattern.Replace('\\', '/').TrimStart('/').Trim();
            if (pattern == "") return;

            try
            {
                // Creates the project folder first so the append cannot fail for a missing folder.
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                List<string> existing = LoadPatterns(syncDir);
                // Compared without regard to case against the globs already stored, so "Scratch/"
                // is not added next to "scratch/".
                if (existing.Contains(pattern, StringComparer.OrdinalIgnoreCase)) return;   // dedup
                string f = FilePath(syncDir);
                // The header goes only into a new file; appending never changes existing lines.
                string header = File.Exists(f) ? "" : "#ServerOwnedPolicy v1 — 1 glob per riga, # per commento" + Environment.NewLine;
                File.AppendAllText(f, header + pattern + Environment.NewLine, Encoding.UTF8);
                // Drops the cache entry so the next read rebuilds it even if the file's write time
                // did not visibly change.
                InvalidateCache(syncDir);
                FO.Log("SERVER_OWNED_ADD syncDir=" + syncDir + " pattern=" + pattern);
            }
            catch (Exception ex) { FO.Log("SERVER_OWNED_ADD_ERR ex=" + ex.Message); }
        }

        /// <summary>
        /// Removes the glob from the server_owned.tsv of the project (exact match,
        /// case-insensitive). Inert if the file does not exist. The file is rewritten
        /// with the header and without comment lines.
        /// </summary>
        public static void Remove(string syncDir, string pattern)
        {
            if (string.IsNullOrEmpty(syncDir) || string.IsNullOrEmpty(pattern)) return;
            // Normalized like Add, so the stored form is what gets compared.
            pattern = pattern.Replace('\\', '/').TrimStart('/').Trim();
            try
            {
                string f = FilePath(syncDir);
                if (!File.Exists(f)) return;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("#ServerOwnedPolicy v1 — 1 glob per riga, # per commento");
                foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
                {
                    string line = (raw ?? "").Trim();
                    // Every line equal to the pattern, ignoring case, is dropped, duplicates
                    // included; blank lines and comments are dropped too.
                    if (!string.IsNullOrEmpty(line) && line[0] != '#' && !string.Equals(line, pattern, StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine(line);
                    }
                }
                File.WriteAllText(f, sb.ToString(), Encoding.UTF8);
                InvalidateCache(syncDir);
                FO.Log("SERVER_OWNED_REMOVE syncDir=" + syncDir + " pattern=" + pattern);
            }
            catch (Exception ex) { FO.Log("SERVER_OWNED_REMOVE_ERR ex=" + ex.Message); }
        }

        /// <summary>
        /// Globs of the server_owned.tsv of the project.
        /// </summary>
        public static List<string> List(string syncDir)
        {
            // Returns a copy so that callers changing the list cannot alter the cached globs.
            return new List<string>(LoadPatterns(syncDir));
        }

        private static void InvalidateCache(string syncDir)
        {
            lock (_cacheLock) _caches.Remove(syncDir);
        }

        // Solo per i test: svuota la cache.
        public static void ResetForTests()
        {
            // Empties every folder's cache, so each project's file is reread on its next lookup.
            lock (_cacheLock) _caches.Clear();
        }
    }
}
