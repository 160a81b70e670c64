using System;
using System.Collections.Generic;
using System.IO;
namespace GalsaTra
{
    // Files handed between the project and the agent. Everything lives in the transfer
    // sandbox next to GalsaTra's own files, never in the project. A relative LocalPath
    // is resolved to the session's own folder under the sandbox, so two simultaneous
    // sessions cannot overwrite each other. When a read finds no file there, the name is
    // also looked up in the sandbox root and in the folder of downloads made without a
    // session. An absolute path is taken as-is but still confined: it must resolve INSIDE
    // the sandbox and not into another session's folder.
    // The session's own folder is deleted when the session ends.
    internal static class AgentIo
    {
        /// <summary>
        /// SafeName maps a null or empty grant id to this name, so SessionDir(null) is this folder;
        /// SweepOrphans never asks whether it is live, and OtherSessionFolder never treats it as
        /// foreign.
        /// </summary>
        public const string NoSessionDir = "_senza_sessione"; // downloads made without a session

        // How long one of our folders may sit without new writes, once its session is
        // gone, before the sweep removes it.
        public static readonly TimeSpan IdleLimit = TimeSpan.FromMinutes(60);

        // Error code of a keep:true download whose target already exists.
        public const string KeepExistsCode = "LOCAL_FILE_EXISTS";

        // When set, the sandbox lives here instead (tests).
        internal static string RootOverrideForTest;

        static char Sep => Path.DirectorySeparatorChar;
        /// <summary>
        /// Backslash platforms compare paths ignoring case and all others compare them exactly;
        /// every path equality and prefix test below goes through this choice.
        /// </summary>
        static StringComparison Cmp => CmpFor(Path.DirectorySeparatorChar);
        // Pure overloads over an explicit separator so the tests drive both platforms.
        internal static StringComparison CmpFor(char sep) =>
            sep == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        /// <summary>
        /// On a backslash platform both separator kinds are trimmed from the end, while elsewhere
        /// only '/' is, because a backslash can be part of a file name there.
        /// </summary>
        internal static string TrimSepFor(string p, char sep) =>
            sep == '\\' ? p.TrimEnd('\\', '/') : p.TrimEnd('/');
        /// <summary>
        /// Trimming first makes "C:\x\" and "C:\x" both yield "C:\x\"; the trailing separator is
        /// what stops UnderFor from accepting a sibling such as "C:\xy".
        /// </summary>
        internal static string RootSepFor(string root, char sep) =>
            TrimSepFor(root, sep) + sep;
        /// <summary>
        /// The path must already be absolute and normalised. With rootSep "/d/agent_io/",
        /// "/d/agent_io/a.txt" is under it, but "/d/agent_io" itself and "/d/agent_io2/x" are not.
        /// </summary>
        internal static bool UnderFor(string full, string rootSep, char sep) =>
            !string.IsNullOrEmpty(full) && full.StartsWith(rootSep, CmpFor(sep));
        /// <summary>
        /// Returns -1 when the path holds no separator, which callers read as "no folder part".
        /// </summary>
        internal static int SepIndexFor(string rel, char sep) =>
            sep == '\\' ? rel.IndexOfAny(new[] { '\\', '/' }) : rel.IndexOf('/');
        /// <summary>
        /// For "a/b\c", sep '\\' gives "a\b\c" and sep '/' gives "a/b/c".
        /// </summary>
        internal static string NormRelFor(string rel, char sep) =>
            sep == '\\' ? rel.Replace('/', '\\') : rel.Replace('\\', '/');

        static string RootSep(string root) => RootSepFor(root, Sep);
        static bool Under(string full, string rootSep) => UnderFor(full, rootSep, Sep);

        // A relative path written with the other platform's separators is normalised
        // (Windows already accepts both).
        static string RelForOs(string localPath)
        {
            // Rooted paths and the empty path are returned unchanged; on a slash platform
            // "sub\file.txt" becomes "sub/file.txt" and so lands in subfolder sub.
            if (Sep == '\\' || string.IsNullOrEmpty(localPath) || Path.IsPathRooted(localPath))
                return localPath;
            return NormRelFor(localPath, Sep);
        }

        // Root of the transfer sandbox. A platform that reports no per-user data
        // directory has no sandbox: null, and every public entry point below treats
        // that as "unavailable".
        // WHERE the sandbox lives: next to GalsaTra's own files in the per-user data root;
        // in legacy mode under %LocalAppData%\GalsaTra instead.
        // AppPaths.UsesLegacyLocalAppData may throw when no user data directory can be
        // found: an accessor below never lets that escape.
        public static string Root()
        {
            // GetFullPath makes a relative override resolve against the current directory, so
            // every later prefix test compares absolute paths.
            if (!string.IsNullOrEmpty(RootOverrideForTest))
                return System.IO.Path.GetFullPath(RootOverrideForTest);
            return RootUnlessOverridden();
        }

        // Root() without the test override, so tests can remember the REAL sandbox.
        internal static string RootUnlessOverridden()
        {
            bool legacy;
            // Any exception here means no sandbox at all: null propagates to every public entry
            // point.
            try { legacy = AppPaths.UsesLegacyLocalAppData; }
            catch { return null; }   // no user data directory: no sandbox (callers treat it as off)
            if (!legacy)
                return RootFor(false, null, AppPaths.BaseDir);
            // When the environment variable is unset, RootFor receives null and returns null.
            return RootFor(true, Environment.GetEnvironmentVariable("LOCALAPPDATA"), null);
        }

        // Pure: where the sandbox lives for a given layout. Legacy -> <LocalAppData>\GalsaTra\agent_io;
        // otherwise <data root>\agent_io. Internal for tests.
        internal static string RootFor(bool legacy, string localAppData, string baseDir)
        {
            // An empty baseDir yields null rather than a path relative to the current directory.
            if (!legacy)
                return string.IsNullOrEmpty(baseDir)
                    ? null
                    : System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, "agent_io"));
            // A null localAppData is treated like an unset one, so both give null.
            string lad = localAppData ?? "";
            return lad == ""
                ? null
                : System.IO.Path.GetFullPath(System.IO.Path.Combine(lad, "GalsaTra", "agent_io"));
        }

        // Session folder name: keep only letters, digits, '-' and '_' (the grant id is a
        // guid, so nothing relevant is lost), never '.' or '..'. Empty id = NoSessionDir.
        static string SafeName(string gid)
        {
            // An empty id never produces an empty folder name, which would make SessionDir return
            // the sandbox root itself.
            if (string.IsNullOrEmpty(gid)) return NoSessionDir;
            var sb = new System.Text.StringBuilder();
            foreach (char c in gid)
                sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            string s = sb.ToString();
            return (s.Length == 0 || s == "." || s == "..") ? NoSessionDir : s;
        }

        // The AGENT's folder for a session: <agent_io>\<grant id>. Downloads write here
        // and the session's paths are confined here (see Confine), so two simultaneous
        // sessions cannot overwrite or list each other's files.
        public static string SessionDir(string grantId)
        {
            string r = Root();
            // A null root gives a null folder; every caller checks for null before using it.
            return r == null ? null : System.IO.Path.Combine(r, SafeName(grantId));
        }

        // Has a GalsaTra session touched this folder? The session directory and the
        // download fallback both carry this marker.
        public const string SessionMarker = ".galsatra_session";
        // Marker of a folder whose session expired but whose downloaded files are kept:
        // a new session of the same project can take the folder over
        // (RecoverSessionFolder); otherwise the sweep removes it like any orphan.
        public const string ExpiredMarker = ".galsatra_expired";

        // May this path be wiped? Only folders WE created (marker present).
        static bool IsOurSessionDir(string d)
        {
            // Any failure to check counts as "not ours", so an unreadable folder is never deleted.
            try { return File.Exists(System.IO.Path.Combine(d, SessionMarker)); }
            catch { return false; }
        }

        // Idempotent teardown of one session's sandbox folder.
        public static bool WipeSession(string grantId)
        {
            // An empty id is refused here, because SafeName would otherwise point the wipe at the
            // no-session folder.
            if (string.IsNullOrEmpty(grantId)) return false;
            try
            {
                // Never delete someone else's disk: only our own pieces get removed.
                string dir = SessionDir(grantId);
                // A missing folder returns false, so calling this again after a wipe does nothing.
                if (dir == null || !Directory.Exists(dir) || !IsOurSessionDir(dir)) return false;
                Directory.Delete(dir, recursive: true);
                try { FO.Log($"AGENT_IO session sandbox removed grant={grantId}"); } catch { }
                return true;
            }
            catch (Exception ex)
            {
                try { FO.Log($"AGENT_IO wipe failed grant={grantId} ex={ex.Message}"); } catch { }
                return false;
            }
        }

        // Whole-app teardown at sign-out: removes every subfolder of the sandbox that
        // carries our marker - the session ones AND _senza_sessione. The sandbox root
        // itself stays: the files in it belong to the person, not to GalsaTra. Returns the
        // number of folders removed. Never throws.
        public static int WipeAll()
        {
            int removed = 0;
            try
            {
                string r = Root();
                if (r == null || !Directory.Exists(r)) return 0;
                // Only subfolders are visited, so files lying directly in the sandbox root are
                // never removed here.
                foreach (string sub in Directory.GetDirectories(r))
                {
                    // Each folder has its own try, so one folder that cannot be deleted does not
                    // stop the others.
                    try
                    {
                        // OUR folders only (session folders and _senza_sessione - all carry
                        // the marker the transfer path drops): anything else a person put
                        // in the sandbox root is never touched.
                        if (!IsOurSessionDir(sub)) continue;
                        Directory.Delete(sub, recursive: true);
                        removed++;
                    }
                    catch { }
                }
                try { FO.Log($"AGENT_IO session sandboxes wiped at sign-out: {removed}"); }
                catch { }
            }
            catch { }
            return removed;
        }

        // Most recent write/create time anywhere under a folder (folder time included).
        static DateTime LastWriteUtc(string dir)
        {
            // If the folder cannot be read, MinValue is returned, and SweepOrphans then sees an
            // idle time far above IdleLimit.
            DateTime last = DateTime.MinValue;
            try
            {
                // Starts from the folder's own time; any later file time found anywhere below it
                // raises the result.
                last = Directory.GetLastWriteTimeUtc(dir);
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        DateTime t = File.GetLastWriteTimeUtc(f);
                        if (t > last) last = t;
                    }
                    catch { }
                }
            }
            catch { }
            return last;
        }

        // Background sweep: removes our folders whose grant is not live (the folder of
        // downloads without a session never counts as live) and that sat idle for
        // IdleLimit. Returns folders removed. Never throws.
        public static int SweepOrphans(Func<string, bool> isLiveGrant, DateTime nowUtc)
        {
            // nowUtc comes from the caller rather than the clock, so the idle test is repeatable.
            int removed = 0;
            try
            {
                string r = Root();
                if (r == null || !Directory.Exists(r)) return 0;
                foreach (string dir in Directory.GetDirectories(r))
                {
                    try
                    {
                        // Ours only (carries the transfer path's marker); a person's own
                        // folder dropped into the sandbox is never considered.
                        if (!IsOurSessionDir(dir)) continue;
                        string name = System.IO.Path.GetFileName(dir);
                        bool live = false;
                        // The callback receives the folder name (the SafeName form of the grant
                        // id), not the raw id; a null callback means no folder is live.
                        if (name != NoSessionDir && isLiveGrant != null)
                        {
                            // A throwing callback counts as "not live", so the folder falls to the
                            // idle test alone.
                            try { live = isLiveGrant(name); }
                            catch { live = false; }
                        }
                        if (live) continue;
                        // Last write at 10:00 and now 10:45 gives 45 minutes, below 60, so the
                        // folder is kept; at 11:00 the difference is exactly 60, not below the
                        // limit, and the folder is removed.
                        if (nowUtc - LastWriteUtc(dir) < IdleLimit) continue;
                        Directory.Delete(dir, recursive: true);
                        removed++;
                    }
                    catch { }
                }
                if (removed > 0)
                {
                    try { FO.Log($"AGENT_IO orphan sweep removed={removed}"); }
                    catch { }
                }
            }
            catch { }
            return removed;
        }

        // Mark an expired session's sandbox folder as parked: <root>\<gid>\.galsatra_expired
        // with the project and the expiry time; the downloaded files are kept so that
        // RecoverSessionFolder can move them to a new session of the same project.
        // Never throws.
        public static void ParkExpiredSession(string grantId, string projectId, DateTime nowUtc)
        {
            try
            {
                // The folder keeps its SessionMarker, so a parked folder stays subject to the
                // sweep and to WipeAll.
                if (string.IsNullOrEmpty(grantId)) return;
                string dir = SessionDir(grantId);
                // Ours only: a missing folder (nothing downloaded) or a folder somebody
                // else put there is left strictly alone.
                if (dir == null || !Directory.Exists(dir) || !IsOurSessionDir(dir)) return;
                // Writing this file counts as a write for LastWriteUtc, so the sweep's idle clock
                // restarts from the moment of parking.
                File.WriteAllText(
                    System.IO.Path.Combine(dir, ExpiredMarker),
                    "project=" + (projectId ?? "").Replace("\n", " ") +
                    "\nexpired_utc=" + nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + "\n");
                try { FO.Log($"AGENT_IO session sandbox kept after expiry ({(int)IdleLimit.TotalMinutes} min) grant={grantId}"); }
                catch { }
            }
            catch (Exception ex)
            {
                try { FO.Log($"AGENT_IO park failed grant={grantId} ex={ex.Message}"); }
                catch { }
            }
        }

        // Is this path a link (symlink / junction)? Unknown counts as a link.
        static bool IsReparse(string p)
        {
            // If the attributes cannot be read, the entry is treated as a link and skipped, never
            // followed.
            try { return (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0; }
            catch { return true; }
        }

        // Every file under dir without following links; skipped links set saltati.
        // Bounded to 10000 folders.
        internal static List<string> FilesNoLinks(string dir, ref bool saltati)
        {
            // The walk uses an explicit stack (depth first) rather than recursion; dir itself is
            // not checked for being a link, so callers test it first.
            var result = new List<string>();
            var pending = new Stack<string>();
            pending.Push(dir);
            int visited = 0;
            // The post-increment admits at most 10000 popped folders; folders still pending at
            // that point are not listed and do not set saltati.
            while (pending.Count > 0 && visited++ < 10000)
            {
                string current = pending.Pop();
                // An unreadable folder makes GetFiles throw out of this method;
                // RecoverSessionFolder catches that as an error.
                foreach (string f in Directory.GetFiles(current))
                {
                    if (IsReparse(f)) saltati = true;
                    else result.Add(f);
                }
                foreach (string d in Directory.GetDirectories(current))
                {
                    if (IsReparse(d)) saltati = true;
                    else pending.Push(d);
                }
            }
            return result;
        }

        // Project recorded in a parked folder's ExpiredMarker, or null.
        static string ParkedProject(string dir)
        {
            try
            {
                string marker = Path.Combine(dir, ExpiredMarker);
                if (!File.Exists(marker)) return null;
                // Only the first "project=" line counts; 8 is the length of that prefix, and Trim
                // also drops a trailing "\r".
                foreach (string line in File.ReadAllLines(marker))
                {
                    if (line.StartsWith("project=", StringComparison.Ordinal))
                        return line.Substring(8).Trim();
                }
            }
            catch { }
            return null;
        }

        // Moves the files an old session left behind into the new session's folder.
        // Unless knownOk, the old folder must be parked for this same project. When the
        // new folder does not exist yet (and no link was skipped) the old one is simply
        // renamed; otherwise only names absent from the new folder are moved, and the old
        // folder is removed only when everything went. Returns true when files were moved.
        public static bool RecoverSessionFolder(string oldGid, string newGid, string projectId, bool knownOk,
            out int files, out List<string> examples, out string newDir, out string why)
        {
            files = 0;
            examples = new List<string>();
            newDir = null;
            why = null;
            try
            {
                string oldDir = SessionDir(oldGid);
                string target = SessionDir(newGid);
                // An unavailable sandbox, or old and new ids mapping to the same folder, means
                // there is nothing to move.
                if (oldDir == null || target == null || string.Equals(oldDir, target, Cmp))
                {
                    why = "no folder";
                    return false;
                }
                if (!Directory.Exists(oldDir) || !IsOurSessionDir(oldDir))
                {
                    why = "no session folder";
                    return false;
                }
                // With knownOk the caller vouches for the folder and the parked-project test is
                // skipped.
                if (!knownOk)
                {
                    string parked = ParkedProject(oldDir);
                    // The project comparison ignores case, and a null projectId is compared as "".
                    if (parked == null || !string.Equals(parked, projectId ?? "", StringComparison.OrdinalIgnoreCase))
                    {
                        why = "not a kept folder of this project";
                        return false;
                    }
                }
                // FilesNoLinks only checks entries below the folder, so a folder that is itself
                // a link is refused here.
                if (IsReparse(oldDir))
                {
                    why = "the session folder is a link";
                    return false;
                }
                // oldSep is the old folder plus one separator; cutting its length off a full path
                // gives the file's relative name.
                string oldSep = RootSep(oldDir);
                var moving = new List<string>();
                bool skipped = false;
                foreach (string f in FilesNoLinks(oldDir, ref skipped))
                {
                    // Our own markers at the top of the folder are not files of the session.
                    string name = Path.GetFileName(f);
                    // Any file in a subfolder moves; a top-level file moves unless it is one of
                    // the two markers, so "<old>/sub/.galsatra_session" would still move.
                    if (f.Substring(oldSep.Length).IndexOf(Sep) >= 0 || (name != SessionMarker && name != ExpiredMarker))
                        moving.Add(f);
                }
                if (moving.Count == 0)
                {
                    // A folder in which links were skipped is left in place rather than deleted
                    // recursively.
                    if (!skipped)
                    {
                        try { Directory.Delete(oldDir, recursive: true); } catch { }
                    }
                    why = "empty";
                    return false;
                }
                // Ordinal sorting makes the order of moves and the first five examples the same on
                // every run.
                moving.Sort(StringComparer.Ordinal);
                // When links were skipped the old folder can never count as fully emptied, so it
                // is not deleted.
                bool allMoved = !skipped;
                // Fast path: a rename moves everything at once, the markers included; the
                // ExpiredMarker that comes along is removed below.
                if (!Directory.Exists(target) && !skipped)
                {
                    Directory.Move(oldDir, target);
                    foreach (string f in moving)
                    {
                        files++;
                        if (examples.Count < 5) examples.Add(f.Substring(oldSep.Length));
                    }
                }
                else
                {
                    // Merge path: the target already exists or links were skipped, so files move
                    // one by one.
                    if (!Directory.Exists(target)) Directory.CreateDirectory(target);
                    foreach (string f in moving)
                    {
                        string rel = f.Substring(oldSep.Length);
                        string dest = Path.Combine(target, rel);
                        // The old copy stays behind, and the old folder, still marked, is left for
                        // WipeSession or the sweep.
                        if (File.Exists(dest))
                        {
                            // A same-named file already there is the fresher copy: it stays.
                            allMoved = false;
                            continue;
                        }
                        string destDir = Path.GetDirectoryName(dest);
                        if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);
                        // File.Move does not overwrite, so a file appearing at dest between the
                        // test and the move throws; files moved before it stay moved and the catch
                        // reports an error.
                        File.Move(f, dest);
                        files++;
                        if (examples.Count < 5) examples.Add(rel);
                    }
                    if (allMoved)
                    {
                        try { Directory.Delete(oldDir, recursive: true); } catch { }
                    }
                }
                // Removing ExpiredMarker from the target makes it read as a live session folder
                // again, whichever path was taken.
                try { File.Delete(Path.Combine(target, ExpiredMarker)); } catch { }
                try
                {
                    // A target created at the merge step has no SessionMarker yet; without one,
                    // wipe and sweep would never recognise it.
                    string marker = Path.Combine(target, SessionMarker);
                    if (!File.Exists(marker))
                        File.WriteAllText(marker, "GalsaTra agent session sandbox: deleted when the session ends.");
                }
                catch { }
                newDir = target;
                // newDir is set even when every file was already present in the target, but the
                // result is true only when at least one file moved.
                return files > 0;
            }
            catch (Exception ex)
            {
                // Only the exception's type name is reported, never its message.
                why = "error: " + ex.GetType().Name;
                return false;
            }
        }

        // Candidate places for a read of localPath, in order: the session's own folder,
        // the sandbox root, the folder of downloads without a session. Never a place in
        // another session's folder. Never throws.
        public static string[] ReadLookup(string localPath, string grantId)
        {
            var found = new List<string>();
            try
            {
                string r = Root();
                // With no sandbox or an empty name the lookup is empty, and Confine then keeps its
                // primary path.
                if (r == null || string.IsNullOrEmpty(localPath)) return found.ToArray();
                string rootSep = RootSep(r);
                if (Path.IsPathRooted(localPath))
                {
                    // A rooted path yields at most one candidate, itself, and only when it lies
                    // inside the root and outside other sessions' folders.
                    string full = Path.GetFullPath(localPath);
                    if (Under(full, rootSep) && OtherSessionFolder(full, rootSep, grantId) == null)
                        found.Add(full);
                    return found.ToArray();
                }
                string rel = RelForOs(localPath);
                // The session-prefix strip applies only to the own-folder candidate. With grant
                // "g1" and "g1/a.txt", the candidates are "<root>/g1/a.txt" from the own folder,
                // the same path again from the root (dropped as a duplicate), and
                // "<root>/_senza_sessione/g1/a.txt".
                string ownRel = StripOwnSessionPrefix(rel, grantId);
                string own = SessionDir(grantId);
                // With an empty grant id, own and SessionDir(null) are the same folder; the
                // duplicate test below keeps only one of them.
                foreach (string baseDir in new[] { own, r, SessionDir(null) })
                {
                    string cand = Path.GetFullPath(Path.Combine(baseDir, baseDir == own ? ownRel : rel));
                    // GetFullPath has already collapsed "..", so a name that climbs out of the
                    // root fails Under here.
                    if (!Under(cand, rootSep) || OtherSessionFolder(cand, rootSep, grantId) != null) continue;
                    if (!found.Exists(p => string.Equals(p, cand, Cmp)))
                        found.Add(cand);
                }
            }
            catch { }
            return found.ToArray();
        }

        // Name of the other session's folder the path points into, or null when it is
        // ours, the no-session folder, the root or not a session folder at all.
        static string OtherSessionFolder(string full, string rootSep, string grantId)
        {
            try
            {
                if (!Under(full, rootSep)) return null;
                string rel = full.Substring(rootSep.Length);
                int i = SepIndexFor(rel, Sep);
                // i <= 0 covers a file lying directly in the root and a rel that starts with a
                // separator; neither names a session folder.
                if (i <= 0) return null;
                string top = rel.Substring(0, i);
                // With an empty grant id, SafeName gives the no-session name, which the next line
                // accepts anyway.
                if (string.Equals(top, SafeName(grantId), Cmp)) return null;
                if (string.Equals(top, NoSessionDir, Cmp)) return null;
                // Only a folder carrying SessionMarker counts as another session, so an unmarked
                // folder someone put in the root stays reachable. With grant g1,
                // "<root>/abc/x.txt" gives "abc" when abc holds the marker.
                return File.Exists(Path.Combine(rootSep + top, SessionMarker)) ? top : null;
            }
            catch { return null; }
        }

        // A relative path that already names the session folder ("<gid>\x" or
        // "agent_io\<gid>\x") is made relative to that folder.
        internal static string StripOwnSessionPrefix(string localPath, string grantId)
        {
            // Rooted paths pass through untouched; the prefixes only make sense for relative
            // names.
            if (string.IsNullOrEmpty(localPath) || Path.IsPathRooted(localPath)) return localPath;
            return StripOwnSessionPrefixFor(localPath, SafeName(grantId), Sep);
        }

        internal static string StripOwnSessionPrefixFor(string localPath, string own, char sep)
        {
            string rel = NormRelFor(localPath, sep);
            string dotSep = "." + sep;
            // Every leading "./" is removed, even when repeated, before the prefixes are compared.
            while (rel.StartsWith(dotSep, StringComparison.Ordinal))
                rel = rel.Substring(2);
            // The longer "agent_io/<own>/" form is tried first, so "agent_io/g1/a.txt" loses both
            // folder names and not just one.
            foreach (string prefix in new[] { "agent_io" + sep + own + sep, own + sep })
            {
                // The length test keeps at least one character after the prefix, so "g1/" alone is
                // never reduced to "". Example with own "g1" and sep '/':
                // "./agent_io/g1/sub/a.txt" gives "sub/a.txt".
                if (rel.Length > prefix.Length && rel.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return rel.Substring(prefix.Length);
            }
            // When no prefix matched, a backslash platform gets the caller's original text,
            // leading "./" included, and a slash platform gets the normalised, dot-stripped form.
            return sep == '\\' ? localPath : rel;
        }

        // Human note on how long a file at absPath lives in the sandbox, or null when it
        // is outside. Never throws.
        public static string LifetimeNote(string absPath, string grantId)
        {
            try
            {
                string r = Root();
                if (r == null || string.IsNullOrEmpty(absPath)) return null;
                string full = Path.GetFullPath(absPath);
                string rootSep = RootSep(r);
                string redacted = " A file that holds secrets is saved REDACTED (placeholders instead of the values), as a read shows it.";
                string rootNote = "In the root of the transfer sandbox: GalsaTra does not delete files here by itself; remove them when you are done." + redacted;
                // The root itself is recognised with trailing separators ignored on both sides.
                if (string.Equals(TrimSepFor(full, Sep), TrimSepFor(r, Sep), Cmp))
                    return rootNote;
                if (!Under(full, rootSep)) return null;
                string rel = full.Substring(rootSep.Length);
                int i = SepIndexFor(rel, Sep);
                // A name with no separator is a folder only if it exists as one: "<root>/g1" (an
                // existing folder) gives top "g1", while "<root>/a.txt" gives "" and so counts as
                // a file in the root.
                string top = i > 0 ? rel.Substring(0, i) : Directory.Exists(full) ? rel : "";
                // The minutes in the texts come from IdleLimit, 60 at present, so changing
                // IdleLimit changes the wording too.
                int minutes = (int)IdleLimit.TotalMinutes;
                if (top != "" && string.Equals(top, NoSessionDir, Cmp))
                    return "In the folder of downloads made without a session (_senza_sessione): GalsaTra empties it after " + minutes + " minutes without new files, and at sign-out." + redacted;
                // Without a grant id no folder is the session's own, so a session folder then
                // falls to the neutral note below.
                if (top != "" && !string.IsNullOrEmpty(grantId) && string.Equals(top, SafeName(grantId), Cmp))
                    return "In this session's own folder of the transfer sandbox: GalsaTra DELETES it when the session ends (finish_session or revoked: at once; expired: after " + minutes + " minutes, unless this conversation opens the project again first, which moves the files into its new session) and at sign-out - copy out what must outlive the session." + redacted;
                if (top == "")
                    return rootNote;
                // Reached for other sessions' folders and for any unmarked folder in the root; the
                // note then names the folder and promises no deletion.
                return "In the transfer sandbox (" + top + ")." + redacted;
            }
            catch { return null; }
        }

        // Resolves localPath to an absolute path inside the sandbox, or explains why not.
        // A write also creates the folders and, in the session's own folder, its marker.
        public static bool Confine(string localPath, bool forWrite, string grantId, out string abs, out string err)
        {
            abs = null;
            err = null;
            try
            {
                string r = Root();
                if (r == null)
                {
                    err = "LOCALAPPDATA is not set on this machine";
                    return false;
                }
                if (string.IsNullOrEmpty(localPath))
                {
                    err = "empty local_path";
                    return false;
                }
                // A leading double separator is refused before any resolution, whichever platform
                // runs.
                if (localPath.StartsWith("\\\\") || localPath.StartsWith("//"))
                {
                    err = "UNC paths are not allowed";
                    return false;
                }
                string rootSep = RootSep(r);
                string full;
                if (Path.IsPathRooted(localPath))
                {
                    // GetFullPath collapses ".." segments, so the later Under test sees the real
                    // target.
                    full = Path.GetFullPath(localPath);
                }
                else
                {
                    // Relative names always start in the session's own folder; Root is non-null
                    // here, so SessionDir is too.
                    full = Path.GetFullPath(Path.Combine(SessionDir(grantId), StripOwnSessionPrefix(RelForOs(localPath), grantId)));
                    // Only reads fall back to other places; a write always lands where the primary
                    // path points.
                    if (!forWrite && !File.Exists(full))
                    {
                        // Not in the session's folder: look elsewhere, but never guess.
                        var elsewhere = new List<string>();
                        // ReadLookup's own-folder candidate equals full and is skipped; only other
                        // existing candidates count as alternatives.
                        foreach (string cand in ReadLookup(localPath, grantId))
                        {
                            if (!string.Equals(cand, full, Cmp) && File.Exists(cand))
                                elsewhere.Add(cand);
                        }
                        if (elsewhere.Count > 1)
                        {
                            err = "local_path '" + localPath + "' is ambiguous: it is not in this session's folder, and a file with that name exists in more than one place of the transfer sandbox (" + string.Join(", ", elsewhere.ToArray()) + "). GalsaTra does not pick one for you: pass the absolute path of the file you mean (download_path returns it as saved_to).";
                            return false;
                        }
                        // Exactly one alternative is taken: "a.txt" missing from the session
                        // folder but present only in the root resolves to "<root>/a.txt". With
                        // none, full stays the missing own-folder path.
                        if (elsewhere.Count == 1)
                            full = elsewhere[0];
                    }
                }
                // This test also covers a path chosen by the fallback and an absolute path given
                // by the caller.
                if (!Under(full, rootSep))
                {
                    err = "local_path must be INSIDE GalsaTra's transfer sandbox (" + r + "): pass a relative name (resolved in this session's folder) or an absolute path under it. Arbitrary local paths are refused so a mis-instructed agent cannot read/write files outside the sandbox.";
                    return false;
                }
                string other = OtherSessionFolder(full, rootSep, grantId);
                if (other != null)
                {
                    err = "local_path points into the folder of another GalsaTra session (" + other + "): a session reads and writes only its own folder, the sandbox root and the folder of downloads made without a session.";
                    return false;
                }
                if (forWrite)
                {
                    try
                    {
                        // Failures creating folders are ignored here; the write that follows
                        // surfaces them.
                        Directory.CreateDirectory(r);
                        string parent = Path.GetDirectoryName(full);
                        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    }
                    catch { }
                    try
                    {
                        string sessionDir = SessionDir(grantId);
                        // Only writes into the session's own folder drop the marker; with an empty
                        // grant id that folder is the no-session folder, which is how it gets its
                        // marker.
                        if (Under(full, RootSep(sessionDir)))
                        {
                            Directory.CreateDirectory(sessionDir);
                            string marker = Path.Combine(sessionDir, SessionMarker);
                            if (!File.Exists(marker))
                                File.WriteAllText(marker, "GalsaTra agent session sandbox: deleted when the session ends.");
                        }
                    }
                    catch { }
                }
                abs = full;
                return true;
            }
            catch (Exception ex)
            {
                err = "path error: " + ex.Message;
                return false;
            }
        }

        static string TopDirOf(string full, string rootSep) => TopDirFor(full, rootSep, Sep);

        // First folder under the root ("" for a file in the root itself), null outside.
        internal static string TopDirFor(string full, string rootSep, char sep)
        {
            // "<root>/g1/a/b.txt" gives "g1", "<root>/a.txt" gives "", and a path outside the root
            // gives null; unlike LifetimeNote, a path naming a root-level folder gives "".
            if (!UnderFor(full, rootSep, sep)) return null;
            string rel = full.Substring(rootSep.Length);
            int i = SepIndexFor(rel, sep);
            return i > 0 ? rel.Substring(0, i) : "";
        }

        // Is this path in a folder GalsaTra deletes as a whole (a session folder or the
        // folder of downloads without a session)?
        public static bool InSessionArea(string abs)
        {
            try
            {
                string r = Root();
                if (r == null || string.IsNullOrEmpty(abs)) return false;
                string rootSep = RootSep(r);
                string top = TopDirOf(Path.GetFullPath(abs), rootSep);
                // Paths in the root itself, or outside it, belong to no deletable folder.
                if (string.IsNullOrEmpty(top)) return false;
                // The no-session folder counts even before it holds a marker.
                if (string.Equals(top, NoSessionDir, Cmp)) return true;
                return File.Exists(Path.Combine(rootSep + top, SessionMarker));
            }
            catch { return false; }
        }

        /// <summary>
        /// One text is shared by ConfineDownload and KeepWriteRefusal, so both refusals read the
        /// same.
        /// </summary>
        static string KeepExistsText(string abs) =>
            "keep:true never replaces a file: " + abs + " already exists in the transfer sandbox. Nothing was written over it. Pick another local_path, or remove that file yourself first if you no longer need it.";

        // Like Confine for a write; with keep the file goes to the sandbox root (outside
        // every session folder) and an existing file is never replaced.
        public static bool ConfineDownload(string localPath, string grantId, bool keep, out string abs, out string err)
        {
            abs = null;
            err = null;
            // Without keep a download is an ordinary write into the session's own folder.
            if (!keep)
                return Confine(localPath, true, grantId, out abs, out err);
            string r = Root();
            if (r == null)
            {
                err = "LOCALAPPDATA is not set on this machine";
                return false;
            }
            if (string.IsNullOrEmpty(localPath))
            {
                err = "empty local_path";
                return false;
            }
            if (localPath.StartsWith("\\\\") || localPath.StartsWith("//"))
            {
                err = "UNC paths are not allowed";
                return false;
            }
            string path = localPath;
            try
            {
                // A keep name resolves against the root, not the session folder:
                // "./agent_io/report.txt" gives "<root>/report.txt".
                if (!Path.IsPathRooted(path))
                    path = Path.GetFullPath(Path.Combine(r, KeepRelFor(path, Sep)));
            }
            catch (Exception ex)
            {
                err = "path error: " + ex.Message;
                return false;
            }
            try
            {
                string rootSep = RootSep(r);
                string full = Path.GetFullPath(path);
                // A null top means the path lies outside the sandbox; it skips the keep tests and
                // is refused by Confine at the end.
                string top = TopDirOf(full, rootSep);
                if (top != null && top != "")
                {
                    // These names are compared ignoring case on every platform; InSessionArea also
                    // catches any other marked session folder.
                    if (string.Equals(top, NoSessionDir, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(top, SafeName(grantId), StringComparison.OrdinalIgnoreCase)
                        || InSessionArea(full))
                    {
                        err = "keep:true cannot keep '" + localPath + "': it is inside a session's folder (or the folder of downloads made without a session), which GalsaTra deletes as a whole. Use a relative local_path (resolved in the root of the transfer sandbox) or an absolute path in the root outside those folders.";
                        return false;
                    }
                }
                // An existing folder with that name is refused, so keep never targets a directory.
                if (top != null && Directory.Exists(full))
                {
                    err = "keep:true: " + full + " is an existing folder, not a file name.";
                    return false;
                }
                if (top != null && File.Exists(full))
                {
                    // The KeepExistsCode prefix lets a caller recognise this refusal by its code.
                    err = KeepExistsCode + ": " + KeepExistsText(full);
                    return false;
                }
            }
            catch (Exception ex)
            {
                err = "path error: " + ex.Message;
                return false;
            }
            // The path is absolute by now, so Confine performs no read fallback; it adds the
            // outside-root and other-session checks and creates the parent folders, and writes no
            // session marker for a file in the root.
            return Confine(path, true, grantId, out abs, out err);
        }

        // Relative path for a keep:true download: "./" and a leading "agent_io/" dropped.
        internal static string KeepRelFor(string rel, char sep)
        {
            string result = NormRelFor(rel, sep);
            string dotSep = "." + sep;
            while (result.StartsWith(dotSep, StringComparison.Ordinal))
                result = result.Substring(2);
            // Only "agent_io/" is dropped, not a session name, because keep targets the root.
            string prefix = "agent_io" + sep;
            // The length test keeps "agent_io/" alone from becoming an empty name.
            if (result.Length > prefix.Length && result.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                result = result.Substring(prefix.Length);
            return result;
        }

        // Refusal text when a keep:true write would replace an existing file, else null.
        public static string KeepWriteRefusal(string abs, bool keep)
        {
            try
            {
                // keep false always gives null, and a failing existence check gives null as well.
                return keep && File.Exists(abs) ? KeepExistsCode + ": " + KeepExistsText(abs) : null;
            }
            catch { return null; }
        }

        // A file in the sandbox root with the same relative name as this one in a
        // session folder, or null.
        static string SameNameInRoot(string abs)
        {
            try
            {
                string r = Root();
                if (r == null || string.IsNullOrEmpty(abs)) return null;
                string rootSep = RootSep(r);
                string full = Path.GetFullPath(abs);
                string top = TopDirOf(full, rootSep);
                if (string.IsNullOrEmpty(top)) return null;
                // rest is the part after the top folder: "<root>/g1/sub/a.txt" leads to checking
                // "<root>/sub/a.txt".
                string rest = full.Substring(rootSep.Length + top.Length);
                rest = Sep == '\\' ? rest.TrimStart('\\', '/') : rest.TrimStart('/');
                // A path naming only the top folder has no file part to look up.
                if (rest == "") return null;
                string inRoot = Path.Combine(r, rest);
                return File.Exists(inRoot) ? inRoot : null;
            }
            catch { return null; }
        }

        // Lifetime note for a downloaded file; deletedAtSessionEnd tells whether it sits
        // in a folder removed with the session.
        public static string DownloadLifetime(string abs, string grantId, bool keep, out bool deletedAtSessionEnd)
        {
            // The flag comes from the folder the file sits in, not from keep, so a keep download
            // that landed in a session area is still reported as deleted.
            deletedAtSessionEnd = InSessionArea(abs);
            if (keep && !deletedAtSessionEnd)
                return "keep:true - in the root of the transfer sandbox: GalsaTra will NOT delete this, it stays until you or the person remove it. A file that holds secrets is saved REDACTED (placeholders instead of the values), as a read shows it.";
            string note = LifetimeNote(abs, grantId);
            string inRoot = deletedAtSessionEnd ? SameNameInRoot(abs) : null;
            // The extra sentence is added only for a file in a deletable folder whose relative
            // name also exists in the root.
            if (inRoot != null)
                note = note + " A file with the same name exists in the ROOT of the transfer sandbox (" + inRoot + ") and was NOT replaced: without keep a relative local_path goes to this session's folder. To refresh that file, pass its absolute path as local_path.";
            return note;
        }
    }
}
