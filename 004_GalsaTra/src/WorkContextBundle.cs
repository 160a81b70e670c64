/*
 * Keeps per-project helper files in the project's local folder or, while Cutover.Enabled is set,
 * replaces them once with a slim online-mode CLAUDE.md and removes the managed .galsatra directory.
 * Refresh throttles per site name with Environment.TickCount before rewriting the onboarding
 * files; EnsureAgentGuidance writes them without a throttle; both hand off to WipeLocalContextOnce
 * under cutover. Every write goes through WriteIfChanged, and CLAUDE.md first passes an ownership
 * check that only replaces a missing file or one whose first 200 characters carry ClaudeMdMarker.
 * Refresh, EnsureAgentGuidance and WipeLocalContextOnce catch file errors and at most log them.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// The per-project helper files kept in the project's LOCAL folder:
    ///   CLAUDE.md          — slim online-mode rule for AI agents (only written when it is ours)
    ///   .galsatra/README.md — short description of the machine-managed helper directory
    ///   .gitignore         — keeps .galsatra/ out of version control
    ///
    /// Once cutover is enabled the local .galsatra/ directory is wiped once per site
    /// instead. The bundle is refreshed at most every ~90 s per site.
    /// </summary>
    internal static class WorkContextBundle
    {
        /// <summary>
        /// Compared against differences of Environment.TickCount; 90000 means a second Refresh for
        /// the same site within 90 s returns without writing.
        /// </summary>
        private const int MIN_INTERVAL_MS = 90000;   // refresh at most once per site per ~90 s
        private const string DIR = ".galsatra";

        private static readonly object _lock = new object();
        /// <summary>
        /// Last refresh tick per site name, compared case-insensitively so "Shop" and "shop" share
        /// one throttle; guarded by _lock.
        /// </summary>
        private static readonly Dictionary<string, int> _lastTick = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _wipeLock = new object();
        /// <summary>
        /// Site names already wiped in this process, case-insensitive and guarded by _wipeLock; it
        /// is never cleared, so each site is wiped at most once per process run.
        /// </summary>
        private static readonly HashSet<string> _wiped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal static void Refresh(string siteName, SC sc, string bearer)
        {
            // Without a site name, a settings object or its local folder path Fo there is nothing
            // to write, so the call does nothing.
            if (string.IsNullOrEmpty(siteName) || sc == null || string.IsNullOrEmpty(sc.Fo)) return;
            if (Cutover.Enabled) { WipeLocalContextOnce(siteName, sc); return; }
            lock (_lock)
            {
                int last;
                // The throttle applies only while elapsed ticks are between 0 and 89999; a
                // negative difference, as after Environment.TickCount wraps, lets the refresh run.
                // Example: last 1000 and now 50000 give 49000 and return; now 95000 gives 94000
                // and refreshes.
                if (_lastTick.TryGetValue(siteName, out last) && Environment.TickCount - last < MIN_INTERVAL_MS && Environment.TickCount - last >= 0) return;
                // The tick is recorded before the work, so a refresh that fails still blocks
                // retries for the next 90 s.
                _lastTick[siteName] = Environment.TickCount;
            }
            // Refresh errors are logged with the site name; the nested try keeps a failing logger
            // from throwing out of Refresh.
            try { RefreshInner(siteName, sc); } catch (Exception ex) { try { FO.Log("CTXBUNDLE err " + siteName + ": " + ex.Message); } catch { } }
        }

        /// <summary>
        /// Makes the LOCAL folder self-explanatory right after project materialize.
        /// Idempotent: files are only rewritten when their content changes.
        /// </summary>
        public static void EnsureAgentGuidance(string siteName, SC sc)
        {
            // Same preconditions as Refresh, but with no throttle: every call rewrites whatever
            // changed.
            if (sc == null || string.IsNullOrEmpty(sc.Fo) || string.IsNullOrEmpty(siteName)) return;
            if (Cutover.Enabled) { WipeLocalContextOnce(siteName, sc); return; }
            try
            {
                // Because WriteIfChanged leaves unchanged files untouched, repeat calls are cheap.
                WriteOnboarding(siteName, sc.Fo);
            }
            catch (Exception ex) { try { FO.Log("CTXBUNDLE EnsureAgentGuidance err " + siteName + ": " + ex.Message); } catch { } }
        }

        // One-time wipe of a project's LOCAL context (guarded by _wiped). It:
        // 1) overwrites the root CLAUDE.md with a slim online-mode-only block;
        // 2) deletes the local .galsatra/ directory when it is demonstrably ours.
        // CLAUDE.md is only overwritten when it is demonstrably ours (marker present or
        // file missing) — a customized root CLAUDE.md is never destroyed.
        internal static void WipeLocalContextOnce(string siteName, SC sc)
        {
            if (sc == null || string.IsNullOrEmpty(sc.Fo) || string.IsNullOrEmpty(siteName)) return;
            // The site is marked as wiped before any work, so a second call returns at once even
            // if this wipe throws; checking and adding under one lock stops concurrent callers
            // from both proceeding.
            lock (_wipeLock) { if (_wiped.Contains(siteName)) return; _wiped.Add(siteName); }
            try
            {
                string root = sc.Fo;
                // Each step has its own try, so a failure in one, such as a locked CLAUDE.md, does
                // not stop the .galsatra deletion or the log line.
                try { if (!System.IO.Directory.Exists(root)) System.IO.Directory.CreateDirectory(root); } catch { }
                try { WriteClaudeMdIfOurs(System.IO.Path.Combine(root, "CLAUDE.md"), BuildCutoverClaudeMd(siteName)); } catch { }
                // The directory is deleted recursively only when IsGalsaTraDir finds one of its
                // managed files or its README header; an unrelated folder with the same name is
                // kept.
                try { string sd = System.IO.Path.Combine(root, DIR); if (System.IO.Directory.Exists(sd) && IsGalsaTraDir(sd)) System.IO.Directory.Delete(sd, true); } catch { }
                try { FO.Log("CTXBUNDLE cutover: wiped local .galsatra + wrote slim online-mode CLAUDE.md for " + siteName); } catch { }
            }
            catch { }
        }

        // Online-mode project rule: both read AND write go through GalsaTra's MCP tools (or
        // the local bridge). It tells the agent the non-negotiable rules: baseline-gated
        // writes (if_match), no direct FTP, sessions that reserve nothing.
        internal static string BuildCutoverClaudeMd(string siteName)
        {
            var c = new StringBuilder();
            // The heading must keep ClaudeMdMarker within the first 200 characters; otherwise
            // IsGalsaTraClaudeMd would treat the file as customized on the next run and stop
            // updating it.
            c.Append("# GalsaTra-managed project: ").Append(siteName).Append(" - ONLINE mode\n\n");
            c.Append("This folder is managed by **GalsaTra** and is INTENTIONALLY almost empty. It is NOT the project's source\n");
            c.Append("and it is NOT a copy of it. That is BY DESIGN - not a bug, and you did nothing wrong.\n\n");
            c.Append("## The rules that matter\n\n");
            c.Append("1. **The canonical source lives on the GalsaTra control plane; the hosting is a deploy target.** Nothing in\n");
            c.Append("   this folder is authoritative - it may be empty. To change a file: READ the live file through GalsaTra FIRST,\n");
            c.Append("   edit that, then write it back. NEVER build a write from a local file (a stale/empty local copy once wrote\n");
            c.Append("   a 0-byte config.php over a live site). A change made on the hosting outside GalsaTra is reported as\n");
            c.Append("   OUT_OF_BAND_DRIFT and must be imported or restored before it is overwritten.\n");
            c.Append("2. **Reach files ONLY through GalsaTra's MCP tools** - open_project, read_file/read_many, list_dir,\n");
            c.Append("   stat, write_file, edit_file, move_files, delete_path, finish_session (+ db_* if the project has\n");
            c.Append("   MySQL). These ARE your dedicated tools - use them INSTEAD of an FTP client. If for some reason the\n");
            c.Append("   MCP tools are not available, you may POST directly to the local bridge at the `bridge_url` in\n");
            c.Append("   `.galsatra/agent_bridge.json` - but NEVER direct FTP / curl / WinSCP / HTTPS scraping against the\n");
            c.Append("   project host (that gets the machine IP-banned). You never hold or need credentials: agents receive\n");
            c.Append("   capabilities, never passwords. An empty/credential-free local folder is the NORMAL state.\n");
            c.Append("3. **Open a session before writing**: open_project (a short objective in ANY language). Reads need no\n");
            c.Append("   session and never block. Opening a session RESERVES NOTHING: there is no project lock, other agents and\n");
            c.Append("   people may be working on the same project at the same time, and the tools tell you what they are doing.\n");
            c.Append("   A 429/503 means the shared host is throttling: wait `retry_after_seconds` and re-send the SAME call.\n");
            c.Append("   End with finish_session when done.\n");
            c.Append("4. **Every write that replaces or removes an existing file needs a baseline.** Reading the file in the SAME\n");
            c.Append("   session is the baseline (read_file / read_many whole-file, or stat_many with want_sha256, passing your\n");
            c.Append("   grant_id). Otherwise pass `if_match` = the sha256 you expect the live file to have. Without one the\n");
            c.Append("   write is refused with BASELINE_REQUIRED; if the file changed since you read it, STALE_CONTEXT. Those\n");
            c.Append("   are answers, not failures: re-read, then decide.\n");
            c.Append("5. **Writes: prefer the `content` field (PLAIN TEXT - no base64 token tax)** over `content_b64` (base64,\n");
            c.Append("   for binary); content must be NON-EMPTY. To CHANGE an existing file PREFER `edit_file`\n");
            c.Append("   (`{path, edits:[{old,new}]}`) - it sends ONLY the diff and applies it atomically server-side.\n");
            c.Append("   For many files use ONE write_files call (one login) instead of a loop.\n\n");
            c.Append("`open_project` returns the full protocol + this project's current context (brief, changelog, timeline,\n");
            c.Append("memory). Read it at the start of every session. The live file INVENTORY is NOT part of it by default:\n");
            c.Append("pass `include_snapshot:true` for that. The snapshot is a BOUNDED walk (about 1500 entries, 4 levels\n");
            c.Append("deep); when it could not see everything it says so - `complete:false` plus `dirs_not_listed`.\n");
            c.Append("To reach what it did not open, prefer `read_many` or `grep_files`: both take a DIRECTORY or a glob and\n");
            c.Append("expand it inside ONE login, with `project_name` alone. Do NOT loop `list_dir` over directories: it lists\n");
            c.Append("ONE per call and does not recurse, and every call here is a paced login on the shared host.\n");
            // Lines end with a bare \n on every platform; WriteIfChanged compares this exact text,
            // so a copy an editor resaved with \r\n endings is replaced on the next write if it
            // still carries the marker.
            return c.ToString();
        }

        private static void WriteOnboarding(string siteName, string root)
        {
            // Unlike on the wipe path, exceptions here propagate: EnsureAgentGuidance logs them
            // and RefreshInner stops.
            if (!System.IO.Directory.Exists(root)) System.IO.Directory.CreateDirectory(root);
            string sd = System.IO.Path.Combine(root, DIR);
            if (!System.IO.Directory.Exists(sd)) System.IO.Directory.CreateDirectory(sd);

            // .gitignore: keep the machine-managed directory out of version control.
            EnsureGitignore(root);

            // Root CLAUDE.md = the slim online-mode rule.
            WriteClaudeMdIfOurs(System.IO.Path.Combine(root, "CLAUDE.md"), BuildCutoverClaudeMd(siteName));

            // .galsatra/README.md = concise notes on the helper files.
            WriteIfChanged(System.IO.Path.Combine(sd, "README.md"), BundleReadme(siteName));
        }

        /// <summary>
        /// This two-argument form is the one Refresh calls; the three-argument overload at the end
        /// of the class only records a legacy call.
        /// </summary>
        private static void RefreshInner(string siteName, SC sc)
        {
            string root = sc.Fo;
            // If onboarding fails, the leftover ftp.json is not deleted on this call.
            try { WriteOnboarding(siteName, root); }
            catch { return; }

            // The legacy .galsatra/ftp.json is no longer used: delete any leftover copy.
            try
            {
                // Only this one file is removed; the rest of .galsatra stays.
                string fpath = System.IO.Path.Combine(System.IO.Path.Combine(root, DIR), "ftp.json");
                if (System.IO.File.Exists(fpath)) System.IO.File.Delete(fpath);
            }
            catch { }
        }

        private static string BundleReadme(string siteName)
        {
            // The first line must start with "# .galsatra/" and the text must contain "GalsaTra",
            // because IsGalsaTraDir uses exactly that to recognize the directory as managed.
            return "# .galsatra/ — GalsaTra local helper files (" + siteName + ")\n\n"
                 + "Machine-managed by GalsaTra. It holds NO credentials and NO project source: agents work through the\n"
                 + "GalsaTra MCP tools (or the local bridge), and the project's context comes from open_project.\n\n"
                 + "- `agent_bridge.json` — how to reach the local GalsaTra bridge (URL + control token for this PC).\n"
                 + "- `status.json` — the last local observation attempt (for humans and blocked agents).\n"
                 + "- `files.tsv` — inventory of the HOSTING as last observed (`rel_path<TAB>mtime_utc`). The hosting is a\n"
                 + "  deploy target, not the source of truth; this list is not a copy of any file.\n"
                 + "- `timeline.md`, `changelog.md`, `memory/` — if present, left over from an older GalsaTra and NO LONGER\n"
                 + "  updated (since 13.2.49.33). Do not rely on them: open_project serves the current context.\n";
        }

        /// <summary>
        /// Ensures a managed ignore rule for the .galsatra/ directory; never edits other
        /// lines of the file. Implemented with AppendAllText.
        ///
        /// Behavior:
        ///   - If .gitignore already covers .galsatra -> no change.
        ///   - Otherwise appends a commented section after a clean newline, leaving the
        ///     rest intact (creating the file if it is missing).
        /// </summary>
        private static void EnsureGitignore(string root)
        {
            try
            {
                string gi = System.IO.Path.Combine(root, ".gitignore");
                string existing = System.IO.File.Exists(gi) ? System.IO.File.ReadAllText(gi) : "";
                bool coversSync = false;
                foreach (string line in existing.Split('\n'))
                {
                    if (line.Trim().TrimEnd('/') == DIR) { coversSync = true; break; }
                }
                if (!coversSync)
                {
                    // A missing final newline is added first so the rule does not join the last
                    // existing line. Example: existing "bin" becomes "bin", a blank line, the
                    // comment and ".galsatra/"; an empty or missing file gets the block starting
                    // with a blank line.
                    string add = (existing.Length > 0 && !existing.EndsWith("\n") ? "\n" : "")
                               + "\n# GalsaTra work context (machine-managed; not for version control)\n.galsatra/\n";
                    // AppendAllText creates the file when it is missing; failures are swallowed
                    // without a log.
                    System.IO.File.AppendAllText(gi, add);
                }
            }
            catch { }
        }

        private static void WriteIfChanged(string path, string content)
        {
            try
            {
                // Reading before writing keeps the modification time unchanged when nothing
                // differs; an unreadable file reads as null, never equals the content, and is
                // rewritten.
                if (System.IO.File.Exists(path) && SafeRead(path) == content) return;
                string dir = System.IO.Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                // UTF-8 without a byte order mark, so the first characters of CLAUDE.md and
                // README.md are the text itself, as the marker checks expect.
                System.IO.File.WriteAllText(path, content, new UTF8Encoding(false));
            }
            catch (Exception ex) { try { FO.Log("CTXBUNDLE write err " + path + ": " + ex.Message); } catch { } }
        }

        /// <summary>
        /// Returns null on any read error; callers treat null as differing or empty.
        /// </summary>
        private static string SafeRead(string path)
        { try { return System.IO.File.ReadAllText(path); } catch { return null; } }

        // ---------------------------------------------------------------
        //  Non-destructive CLAUDE.md ownership guard
        //
        //  The write path only replaces files that GalsaTra can prove it wrote;
        //  customized project CLAUDE.md files are left alone.
        // ---------------------------------------------------------------
        internal const string ClaudeMdMarker = "GalsaTra-managed project:";

        // True when a CLAUDE.md is ours: it is missing (we will create it) OR its
        // first 200 characters carry the "GalsaTra-managed project:" marker.
        // Anything customized or unreadable is left alone.
        internal static bool IsGalsaTraClaudeMd(string path)
        {
            // A missing file counts as ours so the first write can create it.
            if (!System.IO.File.Exists(path)) return true;
            string head = "";
            try
            {
                using (var sr = new System.IO.StreamReader(path))
                {
                    char[] buf = new char[200];
                    int r = sr.Read(buf, 0, 200);
                    // At most 200 characters are read; an empty file reads 0 characters, gives an
                    // empty head and is treated as not ours.
                    head = new string(buf, 0, Math.Max(0, r));
                }
            }
            catch
            {
                // An unreadable file is treated as customized and left alone.
                return false;
            }
            // Ordinal, case-sensitive search: a heading that capitalizes the marker differently is
            // not recognized.
            return head.IndexOf(ClaudeMdMarker, StringComparison.Ordinal) >= 0;
        }

        // Writes the file only if the on-disk file is missing or carries the
        // GalsaTra marker.
        internal static bool WriteClaudeMdIfOurs(string path, string content)
        {
            // Returns false and logs when the file is kept, and true once it is handed to
            // WriteIfChanged; true does not mean the write succeeded, since WriteIfChanged only
            // logs its errors.
            if (!IsGalsaTraClaudeMd(path))
            {
                try { FO.Log("CTXBUNDLE CLAUDE.md left alone (not written by GalsaTra): " + path); } catch { }
                return false;
            }
            WriteIfChanged(path, content);
            return true;
        }

        // True when the folder looks like a GalsaTra managed directory. Presence of
        // any managed file, or our README header, is enough.
        internal static bool IsGalsaTraDir(string sd)
        {
            try
            {
                // Any one of these names is enough; ftp.json is included so a folder holding only
                // that leftover file still counts as managed.
                string[] managed = { "agent_bridge.json", "status.json", "files.tsv", "ftp.json" };
                foreach (string name in managed)
                    if (System.IO.File.Exists(System.IO.Path.Combine(sd, name))) return true;
                string readme = System.IO.Path.Combine(sd, "README.md");
                if (System.IO.File.Exists(readme))
                {
                    string head = SafeRead(readme) ?? "";
                    // A README counts only when it starts with "# .galsatra/" and mentions GalsaTra,
                    // as BundleReadme's text does.
                    if (head.StartsWith("# .galsatra/", StringComparison.Ordinal)
                        && head.IndexOf("GalsaTra", StringComparison.Ordinal) >= 0)
                        return true;
                }
            }
            catch { }
            // Errors while probing give false, so a folder that cannot be inspected is never
            // deleted.
            return false;
        }

        // Retired legacy context helpers: each only records the legacy call and
        // returns no content.

        internal static string Base(string rel)
        {
            // Each retired helper reports its own qualified name to
            // LegacyRetired.CountLegacyContextRead and returns null, 0 or nothing, so any caller
            // must handle a null result.
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.Base");
            return null;
        }

        internal static string BuildClaudeMd(string siteName, SC sc)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.BuildClaudeMd");
            return null;
        }

        internal static string BuildTimelineMd(string siteName, string rawBody)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.BuildTimelineMd");
            return null;
        }

        internal static string ExtractFirstArrayString(string j, string field)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.ExtractFirstArrayString");
            return null;
        }

        internal static string ExtractArrayInner(string j, string field)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.ExtractArrayInner");
            return null;
        }

        internal static int FindArrayStart(string j, string field)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.FindArrayStart");
            // The only int-returning helper; it returns 0.
            return 0;
        }

        internal static List<string> SplitTopLevelObjects(string arr)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.SplitTopLevelObjects");
            return null;
        }

        internal static string ReadStringToken(string j, int openQuote, out int endIdx)
        {
            // The out parameter is assigned before the call is recorded, as C# requires an out
            // value on every return.
            endIdx = 0;
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.ReadStringToken");
            return null;
        }

        internal static string VerbFor(string type)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.VerbFor");
            return null;
        }

        internal static string ExtractStringField(string j, string field)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.ExtractStringField");
            return null;
        }

        internal static string FmtTs(string iso)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.FmtTs");
            return null;
        }

        internal static string JEsc(string s)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.JEsc");
            return null;
        }

        internal static string SeedChangelog(string siteName)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.SeedChangelog");
            return null;
        }

        internal static string SeedMemory(string siteName)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.SeedMemory");
            return null;
        }

        internal static void SyncContext(string siteName, string sd, string memDir, string bearer)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.SyncContext");
        }

        internal static void WriteRaw(string path, string content)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.WriteRaw");
        }

        internal static Dictionary<string, string> LoadState(string sd)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.LoadState");
            return null;
        }

        internal static void SaveState(string sd, Dictionary<string, string> st)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.SaveState");
        }

        internal static string Sha(string s)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.Sha");
            return null;
        }

        internal static Dictionary<string, string> ExtractMemory(string j)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.ExtractMemory");
            return null;
        }

        internal static string MergeFile(string key, string localPath, string cloudContent,
                                         Dictionary<string, string> oldState,
                                         Dictionary<string, string> newState)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.MergeFile");
            return null;
        }

        /// <summary>
        /// Shares its name with the working RefreshInner but adds a bearer argument; this overload
        /// only records the call, and Refresh uses the two-argument form.
        /// </summary>
        internal static void RefreshInner(string siteName, SC sc, string bearer)
        {
            LegacyRetired.CountLegacyContextRead("WorkContextBundle.RefreshInner");
        }
    }
}
