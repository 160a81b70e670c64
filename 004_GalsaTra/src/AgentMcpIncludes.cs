/*
 * Compares the files that a PHP include graph reaches against a local folder and renders the
 * outcome as one JSON envelope. Report parses the forwarded answer and walks the include_graph
 * nodes, calling LocalState for each one. LocalState confines the relative path under local_dir
 * and compares the SHA-256 of the local file with the hash the server delivered, and Report sorts
 * the results into missing, different, identical and not compared. Row and ServerRows rebuild node
 * and server-list entries as compact JSON, while the graph's totals, truncation flags and warnings
 * go into a summary sentence so that a partial walk is never read as complete. Files are only read
 * and hashed; nothing is written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// The local side of php_symbols include_graph: the compare and the
    /// rendering, cut out of AgentMcpServer.cs. The server parses the file
    /// and recurses the static includes; only here is there a local_dir to
    /// compare against.
    /// </summary>
    internal static class AgentMcpIncludes
    {
        /// <summary>
        /// A 64 MiB cap; a larger local file is reported not_compared instead of being hashed.
        /// </summary>
        internal const long LocalMaxBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Returned when the answer has no include_graph; it states that nothing was compared, so
        /// the absence of missing files cannot be read as proof that none are missing.
        /// </summary>
        internal const string UnavailableText = "LOCAL INCLUDE CHECK UNAVAILABLE: the answer carries no include_graph, so the GalsaTra app on this PC or the GalsaTra server is older than 13.2.49.98 (php_symbols local_dir needs both). NOTHING was compared: no file is reported missing because nothing was checked. Without it: read the include lines with php_symbols (includes[] of each file) and stat the local copies yourself.";

        /// <summary>missing_local / different / identical / not_compared /
        /// outside_local_dir for ONE project-relative include path, given the
        /// answer's include_graph node fields. Nothing is written;
        /// a file over the local cap says so instead of hashing.</summary>
        internal static string LocalState(string localDirFull, string rel, string sha, out string why)
        {
            // why stays null for missing_local, identical and different, and is set on every
            // outside_local_dir path and on most not_compared paths.
            why = null;
            // Backslashes are normalised and edge slashes trimmed, so "\\inc\\a.php" becomes
            // "inc/a.php" before any check.
            string p = (rel ?? "").Replace('\\', '/').Trim('/');
            // An empty path or any colon, as in a drive letter, is rejected before resolving.
            if (p == "" || p.IndexOf(':') >= 0) { why = "not a project-relative path"; return "outside_local_dir"; }
            // Any "." or ".." segment is rejected outright rather than resolved, so no path can
            // climb out through a dot segment.
            foreach (string seg in p.Split('/')) if (seg == ".." || seg == ".") { why = "dot segment in the path"; return "outside_local_dir"; }
            string root, full;
            try
            {
                // Trailing separators are trimmed from root so that the prefix check below appends
                // exactly one separator.
                root = Path.GetFullPath(localDirFull).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                full = Path.GetFullPath(Path.Combine(root, p.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (Exception ex) { why = "path error: " + ex.GetType().Name; return "not_compared"; }
            // Appending a separator to root stops a sibling folder such as C:\site2 from passing
            // as being under C:\site; the comparison ignores case only where the separator is a
            // backslash.
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            { why = "resolves outside local_dir"; return "outside_local_dir"; }
            // A directory at that path yields not_compared with why left null, and Report then
            // supplies its own reason.
            if (!File.Exists(full)) return Directory.Exists(full) ? "not_compared" : "missing_local";
            // This check comes after the existence test, so a local file that is absent is still
            // reported missing even when the server sent no hash.
            if (string.IsNullOrEmpty(sha)) { why = "the server could not read its copy"; return "not_compared"; }
            try
            {
                FileInfo fi = new FileInfo(full);
                // The cap is shown in megabytes, giving "local file over 64 MB".
                if (fi.Length > LocalMaxBytes) { why = "local file over " + (LocalMaxBytes / (1024 * 1024)) + " MB"; return "not_compared"; }
                string local;
                using (SHA256 sh = SHA256.Create())
                using (FileStream fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    byte[] h = sh.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder(64);
                    // Lower-case hex gives 64 characters for the 32-byte hash; the server value is
                    // trimmed and compared case-insensitively.
                    for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                    local = sb.ToString();
                }
                return string.Equals(local, sha.Trim(), StringComparison.OrdinalIgnoreCase) ? "identical" : "different";
            }
            catch (Exception ex) { why = "local read failed: " + ex.GetType().Name; return "not_compared"; }
        }

        private static string S(Dictionary<string, object> d, string k) { return MiniJson.Str(d, k); }
        private static long N(Dictionary<string, object> d, string k) { return MiniJson.Num(d, k, 0); }
        /// <summary>
        /// True only for a real boolean true; a null dictionary, a missing key or a non-boolean all
        /// give false.
        /// </summary>
        private static bool B(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

        /// <summary>One node/edge as a compact JSON object; extraKey/extraVal
        /// appends a caller-supplied string field (e.g. the local state).</summary>
        private static string Row(Dictionary<string, object> n, string extraKey, string extraVal)
        {
            // path is always written, and every other field only when non-empty or positive, so a
            // line or depth of 0 is left out.
            StringBuilder sb = new StringBuilder("{");
            sb.Append("\"path\":").Append(MiniJson.Q(S(n, "path")));
            if (S(n, "included_by") != "") sb.Append(",\"included_by\":").Append(MiniJson.Q(S(n, "included_by")));
            if (S(n, "from") != "") sb.Append(",\"from\":").Append(MiniJson.Q(S(n, "from")));
            if (N(n, "line") > 0) sb.Append(",\"line\":").Append(N(n, "line"));
            if (S(n, "statement") != "") sb.Append(",\"statement\":").Append(MiniJson.Q(S(n, "statement")));
            if (N(n, "depth") > 0) sb.Append(",\"depth\":").Append(N(n, "depth"));
            if (B(n, "redacted")) sb.Append(",\"redacted\":true");
            if (S(n, "relative_to") != "") sb.Append(",\"relative_to\":").Append(MiniJson.Q(S(n, "relative_to")));
            // The extra field is appended only when both the key and the value are non-null, so
            // callers pass null to skip it; the key is written without escaping.
            if (extraKey != null && extraVal != null) sb.Append(",\"").Append(extraKey).Append("\":").Append(MiniJson.Q(extraVal));
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>A server-side list (unresolved/unverified/outside_root/
        /// missing_remote) as compact rows.</summary>
        private static string ServerRows(List<object> rows)
        {
            StringBuilder sb = new StringBuilder("[");
            int n = 0;
            // A null list yields "[]".
            foreach (object x in rows ?? new List<object>())
            {
                Dictionary<string, object> d = x as Dictionary<string, object>;
                if (d == null) continue;
                // The post-increment places commas only between emitted rows, so skipped
                // non-object entries leave no stray comma.
                if (n++ > 0) sb.Append(",");
                // from, line and statement are always present, with line written as 0 when it is
                // absent.
                sb.Append("{\"from\":").Append(MiniJson.Q(S(d, "from"))).Append(",\"line\":").Append(N(d, "line"))
                    .Append(",\"statement\":").Append(MiniJson.Q(S(d, "statement")));
                if (S(d, "reason") != "") sb.Append(",\"reason\":").Append(MiniJson.Q(S(d, "reason")));
                List<object> chk = MiniJson.Arr(d, "checked");
                if (chk != null)
                {
                    sb.Append(",\"checked\":[");
                    int k = 0;
                    // Non-string entries in checked are dropped.
                    foreach (object c in chk) if (c is string) { if (k++ > 0) sb.Append(","); sb.Append(MiniJson.Q((string)c)); }
                    sb.Append("]");
                }
                sb.Append("}");
            }
            return sb.Append("]").ToString();
        }

        private static int Count(List<object> l) { return l == null ? 0 : l.Count; }

        /// <summary>php_symbols local=include_local=true, done here: every
        /// include/require reached from the read files is compared by relative
        /// path under local_dir. The server parses; the compare never leaves
        /// this PC. Returns the op envelope; ok=false carries a one-line error.</summary>
        internal static string Report(string fwd, string localDirFull, out bool ok)
        {
            // ok stays false on every early return, including when the server's own error is
            // passed through.
            ok = false;
            Dictionary<string, object> rb = MiniJson.ParseObject(fwd ?? "");
            if (rb == null) return "{\"ok\":false,\"error\":\"LOCAL_INCLUDES_UNREADABLE\",\"message\":" + MiniJson.Q("The php_symbols answer could not be read, so nothing was compared.") + "}";
            object er;
            // An explicit ok:false answer is returned as it stands, so the caller sees the
            // server's own error and code.
            if (rb.TryGetValue("ok", out er) && er is bool && !(bool)er) return fwd;   // the symbol error, unchanged
            Dictionary<string, object> data = MiniJson.Obj(rb, "data") ?? rb;
            Dictionary<string, object> g = MiniJson.Obj(data, "include_graph");
            if (g == null)
                return "{\"ok\":false,\"error\":\"LOCAL_INCLUDES_UNAVAILABLE\",\"message\":" + MiniJson.Q(UnavailableText) + "}";
            // A graph that carries an error field is reported as a failure rather than as an empty
            // comparison.
            if (S(g, "error") != "")
                return "{\"ok\":false,\"error\":\"LOCAL_INCLUDES_FAILED\",\"message\":" + MiniJson.Q("The server could not build the include graph (" + S(g, "error") + "), so NOTHING was compared: no file is reported missing because nothing was checked. Retry, or narrow paths.") + "}";

            List<string> missingL = new List<string>(), diffL = new List<string>(), uncmpL = new List<string>();
            int same = 0, total = 0;
            foreach (object nx in MiniJson.Arr(g, "nodes") ?? new List<object>())
            {
                Dictionary<string, object> n = nx as Dictionary<string, object>;
                if (n == null || S(n, "path") == "") continue;
                total++;
                string why;
                // The server hash is passed only when the node's state is "ok". Otherwise the
                // empty hash makes LocalState report not_compared for an existing local file,
                // while a local file that is absent is still reported missing.
                string state = LocalState(localDirFull, S(n, "path"), S(n, "state") == "ok" ? S(n, "sha256_delivered") : "", out why);
                string node = S(n, "state");
                // missing_local rows gain remote_state, the node's state plus its reason in
                // parentheses, only when the server's state was not "ok". The not_compared reason
                // is chosen in this order: outside_local_dir with its cause, then LocalState's
                // why, then the server's state, and finally "not a file" for a directory.
                if (state == "missing_local") missingL.Add(Row(n, node != "ok" ? "remote_state" : null, node != "ok" ? node + (S(n, "reason") != "" ? " (" + S(n, "reason") + ")" : "") : null));
                else if (state == "different") diffL.Add(Row(n, null, null));
                else if (state == "identical") same++;
                else uncmpL.Add(Row(n, "reason", state == "outside_local_dir" ? "outside_local_dir: " + why : (why ?? (node != "ok" ? "the server could not read its copy: " + node : "not a file"))));
            }
            List<object> unres = MiniJson.Arr(g, "unresolved"), outs = MiniJson.Arr(g, "outside_root"),
                      miss = MiniJson.Arr(g, "missing_remote"), unver = MiniJson.Arr(g, "unverified");
            // Each total is the larger of the list length and the server's total, so a capped list
            // still reports the full count: 20 rows with unresolved_total 57 gives 57, and
            // unresolved_total is then emitted below.
            long unresT = Math.Max(Count(unres), N(g, "unresolved_total"));
            long outsT = Math.Max(Count(outs), N(g, "outside_root_total"));
            long missT = Math.Max(Count(miss), N(g, "missing_remote_total"));
            // Any truncation flag or a positive not_followed marks the whole result partial, which
            // adds the PARTIAL sentence to the summary and a truncated field.
            bool incomplete = B(g, "truncated") || B(g, "walk_truncated") || N(g, "not_followed") > 0;
            StringBuilder sb = new StringBuilder("{\"ok\":true,\"op\":\"LOCAL_INCLUDES\"");
            // Example: 12 nodes with 1 missing, 2 different and 9 identical give "12 file(s)
            // reached ... 1 missing from local_dir, 2 different, 9 identical; 0 include(s) built
            // at runtime ..."; the not-compared count appears only when it is positive.
            sb.Append(",\"summary\":").Append(MiniJson.Q(total + " file(s) reached by include/require from the files read: " + missingL.Count + " missing from local_dir, " + diffL.Count + " different, " + same + " identical" + (uncmpL.Count > 0 ? ", " + uncmpL.Count + " not compared" : "") + "; " + unresT + " include(s) built at runtime (unresolved, not followed), " + outsT + " outside the project root (never followed)" + (missT > 0 ? ", " + missT + " pointing at a file the SERVER does not have" : "") + "." + (incomplete ? " PARTIAL: the graph stopped early (see truncated): a file not listed here was not looked at, it is not proven absent." : "")));
            sb.Append(",\"local_dir\":").Append(MiniJson.Q(localDirFull));
            sb.Append(",\"missing_local\":[").Append(string.Join(",", missingL.ToArray())).Append("]");
            sb.Append(",\"different\":[").Append(string.Join(",", diffL.ToArray())).Append("]");
            sb.Append(",\"identical\":").Append(same);
            if (uncmpL.Count > 0) sb.Append(",\"not_compared\":[").Append(string.Join(",", uncmpL.ToArray())).Append("]");
            // missing_remote is written only when its total is positive, while unresolved and
            // outside_root are always written, possibly as [].
            if (missT > 0) sb.Append(",\"missing_remote\":").Append(ServerRows(miss));
            sb.Append(",\"unresolved\":").Append(ServerRows(unres));
            if (unresT > Count(unres)) sb.Append(",\"unresolved_total\":").Append(unresT);
            sb.Append(",\"outside_root\":").Append(ServerRows(outs));
            if (outsT > Count(outs)) sb.Append(",\"outside_root_total\":").Append(outsT);
            if (Count(unver) > 0) sb.Append(",\"unverified\":").Append(ServerRows(unver));
            if (incomplete)
            {
                sb.Append(",\"truncated\":true");
                if (N(g, "not_followed") > 0) sb.Append(",\"not_followed\":").Append(N(g, "not_followed"));
            }
            // files_scanned and warnings are read from the data object rather than from the graph.
            sb.Append(",\"files_scanned\":").Append(N(data, "files_scanned"));
            List<object> warns = MiniJson.Arr(data, "warnings");
            if (warns != null && warns.Count > 0)
            {
                sb.Append(",\"warnings\":[");
                int w = 0;
                // Non-string warnings are dropped.
                foreach (object x in warns) if (x is string) { if (w++ > 0) sb.Append(","); sb.Append(MiniJson.Q((string)x)); }
                sb.Append("]");
            }
            sb.Append(",\"note\":").Append(MiniJson.Q("missing_local / different / identical compare each file reached by include/require (nested) with the same relative path under local_dir: different = its SHA-256 differs from the copy a read or download_path would give you (with placeholders when the server file holds secrets, redacted:true). To fetch them: download_path with files:[{remote_path, local_path}] (local_path under local_dir). unresolved lists includes whose path is built at runtime (file and line): read those lines yourself; they were never guessed. outside_root lists includes that climb above the project root or use an absolute path: never followed. Autoloading (Composer/PSR-4) leaves no line to follow."));
            sb.Append("}");
            // ok becomes true only once the whole envelope has been built.
            ok = true;
            return sb.ToString();
        }
    }
}
