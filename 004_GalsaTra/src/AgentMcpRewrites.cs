/*
 * Rewrites outgoing tool calls and incoming server answers for the bridge between an assistant and
 * the sync server. Going out, ExpandFilesFrom uses ArgsOf and Balanced to find the raw arguments
 * object. It then has ListFromText validate a confined JSON list and splices that list in place of
 * files_from; ExcludeGlobsError, TeamUpdateSupersedesRefusal and the all_or_nothing helpers refuse
 * calls before anything is sent. Coming back, several methods build a lead sentence or splice new
 * fields ahead of a results or files array by string surgery, so the rest of the answer text stays
 * as the server wrote it. MoveTransportFollowup and CompareFilesReport join an earlier request
 * with a stat or read answer to build fresh JSON. No mutable state is shared, only constants and
 * two compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace GalsaTra
{
    /// <summary>
    /// Helpers layered on the MCP bridge: files_from expansion for upload_path, download_path and
    /// move_files, reshaping of download and batch answers, all_or_nothing guards for upload_path,
    /// move reconciliation after a lost answer, and the local compare_files report.
    /// </summary>
    internal static class AgentMcpRewrites
    {
        /// <summary>
        /// Largest files_from list accepted: 4 * 1024 * 1024 = 4,194,304 bytes. The refusal divides
        /// by 1048576 and so reports it as 4 MB.
        /// </summary>
        internal const int FILES_FROM_MAX_BYTES = 4 * 1024 * 1024;
        /// <summary>
        /// How many redacted files the lead sentence names one by one; any beyond this are only
        /// counted as "and N more".
        /// </summary>
        internal const int RedactedFirstMax = 10;
        /// <summary>
        /// Cap on sha256_by_path entries in a download summary when the full sha listing is asked
        /// for.
        /// </summary>
        internal const int SummaryShaListMax = 200;
        /// <summary>
        /// Cap on the entries kept in files[] and on the paths listed in redacted_paths of a
        /// download summary; the counts still cover every file.
        /// </summary>
        internal const int SummaryKeepMax = 20;
        /// <summary>
        /// Size of sha256_sample when the full sha listing is not asked for.
        /// </summary>
        internal const int SummarySampleMax = 5;
        internal const string CmpFolderMarker = "\u0001folder";
        /// <summary>
        /// JSON fragment that starts with a comma, so it can only be appended after an existing
        /// field inside an object.
        /// </summary>
        internal const string GlobSemanticsField = ",\"glob_semantics\":\"segments\"";

        // --------------------------------------------- files_from preflight, one shared layer

        internal static string ExpandFilesFrom(string tool, string line, out string err)
        {
            // Returns the line unchanged for other tools or when files_from is absent. Returns
            // null with err set when it refuses. Otherwise it returns the line with its arguments
            // object rebuilt. Callers must tell a refusal from a pass-through by the null, not by
            // comparing strings.
            err = null;
            if (tool != "download_path" && tool != "upload_path" && tool != "move_files") return line;
            // For move_files "moves" is both the argument that conflicts with files_from and the
            // key the expanded list is written under.
            string key = tool == "move_files" ? "moves" : "files";
            string argsRaw = ArgsOf(line);
            if (argsRaw == null) return line;
            string ff = AgentMcpServer.TopLevelRaw(argsRaw, "files_from");
            // A JSON null for files_from counts as absent, so such a call passes through
            // untouched.
            if (ff == null || ff.Trim() == "null") return line;
            // Only a JSON string is accepted; a number, array or object parses to something that
            // is not a string and falls into the refusal below.
            string name = MiniJson.Parse(ff.Trim()) as string;
            if (name == null || name.Trim() == "")
            {
                err = tool + ": files_from is the path (a string) of a .json file in your transfer folder that holds the list of files. Nothing was sent.";
                return null;
            }
            // Passing both the list and files_from is refused, so a file list is never silently
            // replaced.
            if (AgentMcpServer.TopLevelRaw(argsRaw, key) != null)
            {
                err = tool + ": pass " + key + " OR files_from, not both. Nothing was sent.";
                return null;
            }
            // The arguments are parsed here only to read grant_id for confinement; the rebuild
            // below copies raw text instead.
            var args = MiniJson.ParseObject(argsRaw) ?? new Dictionary<string, object>();
            string abs, why;
            // The list file must resolve inside the transfer folder of the session's grant. A
            // success that still yields no absolute path is treated as a refusal too.
            if (!AgentIo.Confine(name.Trim(), false, AgentMcpServer.SandboxGrantId(MiniJson.Str(args, "grant_id")), out abs, out why) || abs == null)
            {
                err = tool + ": files_from '" + name + "': " + (why ?? "not inside the transfer folder") + " Nothing was sent.";
                return null;
            }
            string text;
            try
            {
                var f = new FileInfo(abs);
                // Every failure in this block sets err and returns null before any byte of the
                // list is used.
                if (!f.Exists) { err = tool + ": files_from '" + name + "' does not exist (looked for " + abs + "). Write the list there first (a .json array of objects). Nothing was sent."; return null; }
                // Example: a 5,000,000-byte list is over 4,194,304, so it is refused with "over
                // the 4 MB a list may be".
                if (f.Length > FILES_FROM_MAX_BYTES) { err = tool + ": files_from '" + name + "' is " + f.Length + " bytes, over the " + (FILES_FROM_MAX_BYTES / 1048576) + " MB a list may be. Nothing was sent."; return null; }
                // A leading byte-order mark is dropped so the parser sees the opening bracket or
                // brace first.
                text = File.ReadAllText(abs, Encoding.UTF8).TrimStart('\uFEFF');
            }
            catch (Exception e) { err = tool + ": files_from '" + name + "' could not be read (" + e.Message + "). Nothing was sent."; return null; }
            string arr;
            // A non-null answer from ListFromText is the refusal text itself.
            err = ListFromText(tool, name, text, out arr);
            if (err != null) return null;
            // The other top-level arguments are copied as raw text in their original order,
            // files_from is dropped, and the list goes last. Example:
            // {"grant_id":"g","files_from":"l.json"} becomes {"grant_id":"g","files":[...]}.
            var o = new StringBuilder("{");
            int n = 0;
            foreach (string k in AgentMcpServer.TopLevelKeys(argsRaw))
            {
                if (k == "files_from") continue;
                string raw = AgentMcpServer.TopLevelRaw(argsRaw, k);
                if (raw == null) continue;
                // The comma goes before every field but the first, so the object never starts with
                // a comma.
                if (n++ > 0) o.Append(",");
                o.Append(MiniJson.Q(k)).Append(":").Append(raw.Trim());
            }
            // The list key needs a leading comma only if some other argument was copied.
            if (n > 0) o.Append(",");
            o.Append(MiniJson.Q(key)).Append(":").Append(arr).Append("}");
            // The rebuilt object replaces the first ordinal occurrence of the arguments text.
            // Everything around it, such as the request id and method, is kept byte for byte.
            int at = line.IndexOf(argsRaw, StringComparison.Ordinal);
            if (at < 0) { err = tool + ": files_from could not be applied to this call. Nothing was sent."; return null; }
            return line.Substring(0, at) + o.ToString() + line.Substring(at + argsRaw.Length);
        }

        internal static string ListFromText(string tool, string name, string text, out string arr)
        {
            // Returns null on success with arr holding a compact JSON array, or returns the
            // refusal text with arr null. Every value is re-serialized through MiniJson.Q, so
            // nothing from the file is copied raw.
            arr = null;
            object o = MiniJson.Parse((text ?? "").Trim());
            var d = o as Dictionary<string, object>;
            // Accepts a bare array or a wrapper object. "files" is checked first, so a move_files
            // list holding both "files" and "moves" uses "files".
            if (d != null && d.ContainsKey("files")) o = d["files"];
            else if (d != null && tool == "move_files" && d.ContainsKey("moves")) o = d["moves"];
            var list = o as List<object>;
            if (list == null) return tool + ": files_from '" + name + "' is not a JSON array of objects (nor {\"files\":[...]}). Nothing was sent.";
            if (list.Count == 0) return tool + ": files_from '" + name + "' holds an empty list. Nothing was sent.";
            // Per-call caps: 256 for download_path, 300 for move_files, 1000 for upload_path.
            // Exactly the cap passes; one more is refused.
            int max = tool == "download_path" ? 256 : tool == "move_files" ? 300 : 1000;
            if (list.Count > max) return tool + ": files_from '" + name + "' lists " + list.Count + " files; one call takes at most " + max + ". Split the list. Nothing was sent.";
            // Allowed keys per tool. An entry may leave keys out; only unknown keys and non-string
            // values are refused here.
            string[] allowed = tool == "download_path"
                ? new[] { "remote_path", "local_path", "path" }
                : tool == "move_files"
                    ? new[] { "from", "to", "if_match", "over_change", "hold_override" }
                    : new[] { "local_path", "remote_path", "path", "if_match", "over_change", "hold_override" };
            var arr2 = new StringBuilder("[");
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i] as Dictionary<string, object>;
                // Entry numbers in messages count from 1, so the first element is "entry #1".
                if (e == null) return tool + ": files_from '" + name + "' entry #" + (i + 1) + " is not an object {" + (tool == "download_path" ? "remote_path, local_path" : tool == "move_files" ? "from, to" : "local_path, remote_path") + "}. Nothing was sent.";
                if (i > 0) arr2.Append(",");
                arr2.Append("{");
                int n = 0;
                foreach (var kv in e)
                {
                    // Example: a move_files entry {"from":"a","to":"b","force":"x"} is refused at
                    // key 'force', and the message lists the five allowed keys.
                    if (Array.IndexOf(allowed, kv.Key) < 0) return tool + ": files_from '" + name + "' entry #" + (i + 1) + " has an unknown key '" + kv.Key + "' (allowed: " + string.Join(", ", allowed) + "). Nothing was sent.";
                    string s = kv.Value as string;
                    // Every allowed value must be a JSON string. A boolean or number is refused
                    // even for keys like over_change.
                    if (s == null) return tool + ": files_from '" + name + "' entry #" + (i + 1) + ": '" + kv.Key + "' must be a string. Nothing was sent.";
                    if (n++ > 0) arr2.Append(",");
                    arr2.Append(MiniJson.Q(kv.Key)).Append(":").Append(MiniJson.Q(s));
                }
                arr2.Append("}");
            }
            arr = arr2.Append("]").ToString();
            return null;
        }

        // --------------------------------------------- REDACTED COPIES, said once ----------------
        // A download of a file that holds secrets saves a redacted copy: secret values become
        // __GALSATRA_SECRET_ placeholders, so a sha256 of the saved bytes differs from the one the
        // server sent (the hash of the real file).

        /// <summary>Returns null unless the answer is a DOWNLOAD_PATH success that contains at
        /// least one REDACTED copy: then a sentence naming the file(s) and their hashes. summaryOnly
        /// changes the closing remark to point at files_summary when more files are redacted than
        /// the sentence lists.</summary>
        internal static string RedactedDownloadFirstLine(string fwd)
        {
            // Same as the two-argument form with summaryOnly false, so the tail points at files[]
            // rather than files_summary.
            return RedactedDownloadFirstLine(fwd, false);
        }

        internal static string RedactedDownloadFirstLine(string fwd, bool summaryOnly)
        {
            try
            {
                // Any failure while reading the answer yields null, so a malformed answer never
                // produces a redaction sentence.
                var o = MiniJson.ParseObject(fwd ?? "");
                if (o == null || MiniJson.Str(o, "op") != "DOWNLOAD_PATH") return null;
                var named = new List<string[]>();
                var files = MiniJson.Arr(o, "files");
                // A multi-file answer is judged by its files[] entries only. A top-level redacted
                // flag counts only when there is no files[] at all.
                if (files != null)
                {
                    foreach (object x in files)
                    {
                        var f = x as Dictionary<string, object>;
                        object r;
                        // Only a JSON boolean true marks an entry; a string "true" does not.
                        if (f != null && f.TryGetValue("redacted", out r) && r is bool && (bool)r)
                        {
                            // An empty remote_path falls back to path. The server hash and the
                            // local hash are kept side by side for the sentence.
                            string p = MiniJson.Str(f, "remote_path"); if (p == "") p = MiniJson.Str(f, "path");
                            named.Add(new[] { p, MiniJson.Str(f, "sha256"), MiniJson.Str(f, "local_sha256") });
                        }
                    }
                }
                else if (o.TryGetValue("redacted", out object r0) && r0 is bool && (bool)r0)
                {
                    string p = MiniJson.Str(o, "remote_path"); if (p == "") p = MiniJson.Str(o, "path");
                    named.Add(new[] { p, MiniJson.Str(o, "sha256"), MiniJson.Str(o, "local_sha256") });
                }
                // No redacted entry means no sentence at all.
                if (named.Count == 0) return null;
                var b = new StringBuilder();
                // Wording switches between singular and plural on the count. Example: one entry
                // gives "1 saved file holds ... saved it".
                b.Append("REDACTED COPY: ").Append(named.Count).Append(named.Count == 1 ? " saved file holds" : " saved files hold").Append(" secret values, so GalsaTra saved ").Append(named.Count == 1 ? "it" : "them").Append(" with __GALSATRA_SECRET_ placeholders in their place (the real values never reach you). ");
                b.Append("A sha256 you compute on the local copy will NOT match the server's, and that is expected, not a corruption. The REAL file on the server (use its sha256 as if_match) and your local copy:");
                // At most RedactedFirstMax files are named, and an empty hash prints as "(not
                // given)". Example: 13 redacted files name the first 10, and the next step adds
                // "and 3 more".
                for (int k = 0; k < named.Count && k < RedactedFirstMax; k++)
                    b.Append(" ").Append(named[k][0]).Append(" server sha256 ").Append(named[k][1] == "" ? "(not given)" : named[k][1]).Append(", local copy sha256 ").Append(named[k][2] == "" ? "(not given)" : named[k][2]).Append(";");
                // With summaryOnly the remainder is pointed at files_summary and out_file;
                // otherwise it is pointed at the redacted flags in files[].
                if (named.Count > RedactedFirstMax) b.Append(" and ").Append(named.Count - RedactedFirstMax).Append(summaryOnly ? " more (with summary_only files[] keeps at most " + SummaryKeepMax + " whole entries, redacted:true on each: the others are counted in files_summary - redacted, redacted_paths, listed_more - and out_file:true saves every entry with both sha256 in a file);" : " more (redacted:true in files[]);");
                b.Append(" Written back to the SAME path through GalsaTra the copy gets its real values again; to know BEFORE a download which files come redacted, stat_many says secrets_on_read.");
                return b.ToString();
            }
            catch { return null; }
        }

        // --------------------------------------------- batch answers, whole
        // These lift information ahead of the results array; they chop nothing.

        /// <summary>Adds target_folder (the deepest folder shared by every result that is ok) to a
        /// batch answer when folder is set, and, when some results say outside_planned_paths, lists
        /// their paths (and the first note) ahead of the results array, removing those two keys from
        /// the echoed results. Returns the answer unchanged when there is nothing to add.</summary>
        internal static string BatchHead(string fwd, bool folder)
        {
            try
            {
                // Only the raw text of the results array is located. If none is found, the answer
                // is returned as it came.
                string arr = AgentMcpServer.ExtractJsonArrayForWr(fwd ?? "", "results");
                if (string.IsNullOrEmpty(arr)) return fwd;
                // The array text is found again in the answer to get its offset. The backward
                // search from there finds the "results" key that introduces it, which is where new
                // fields are inserted.
                int at = fwd.IndexOf(arr, StringComparison.Ordinal);
                if (at < 0) return fwd;
                int k = fwd.LastIndexOf("\"results\"", at, StringComparison.Ordinal);
                if (k < 0) return fwd;
                var paths = new List<string>(); var renamed = new List<string>(); string note = null;
                var objs = AgentMcpServer.SplitTopLevelObjectsForBridge(arr);
                var echoRenamed = new List<string>();
                foreach (string r in objs)
                {
                    // Paths of results whose raw ok value is exactly true feed the target-folder
                    // calculation.
                    string p = AgentControlBridge.TopLevelStr(r, "path") ?? "";
                    if (p != "" && AgentMcpServer.TopLevelRaw(r, "ok") == "true") paths.Add(p);
                    // Results without a path, or not flagged outside_planned_paths, are echoed as
                    // they are.
                    if (p == "" || AgentMcpServer.TopLevelRaw(r, "outside_planned_paths") != "true") { echoRenamed.Add(r); continue; }
                    renamed.Add(p);
                    // Only the first note found is kept; later results' notes are dropped from the
                    // head.
                    if (note == null) note = AgentControlBridge.TopLevelStr(r, "outside_planned_paths_note");
                    // The flag and its note are stripped from the echoed object. Both patterns
                    // need a leading comma, so they match a key only when it follows another
                    // field, and only the first match is removed.
                    echoRenamed.Add(_oppNote.Replace(_opp.Replace(r, "", 1), "", 1));
                }
                var b = new StringBuilder();
                // target_folder is computed only when the caller asks for it; with no ok paths it
                // stays null.
                string tf = folder ? CommonFolder(paths) : null;
                // Every added field ends in a comma, so the text can sit directly in front of the
                // "results" key.
                if (tf != null) b.Append("\"target_folder\":").Append(MiniJson.Q(tf)).Append(",");
                if (renamed.Count > 0)
                {
                    b.Append("\"outside_planned_paths_files\":[").Append(string.Join(",", renamed.ConvertAll(x => MiniJson.Q(x)).ToArray())).Append("],");
                    if (!string.IsNullOrEmpty(note)) b.Append("\"outside_planned_paths_note\":").Append(MiniJson.Q(note)).Append(",");
                }
                // Nothing to add means the original string comes back untouched.
                if (b.Length == 0) return fwd;
                string head = renamed.Count > 0 ? "[" + string.Join(",", echoRenamed.ToArray()) + "]" : arr;
                return fwd.Substring(0, k) + b.ToString() + fwd.Substring(k, at - k) + head + fwd.Substring(at + arr.Length);
            }
            catch { return fwd; }
        }

        internal static string CommonFolder(List<string> paths)
        {
            // Returns null for no paths; otherwise returns the deepest folder shared by all of
            // them, with a slash at each end.
            if (paths == null || paths.Count == 0) return null;
            string[] cur = null; int depth = 0;
            foreach (string p in paths)
            {
                // Backslashes become slashes and outer slashes are trimmed. The last segment is
                // taken as the file name and left out of the depth.
                string[] seg = (p ?? "").Replace('\\', '/').Trim('/').Split('/'); int d = seg.Length - 1;
                if (cur == null) { cur = seg; depth = d; continue; }
                // Depth shrinks to the length of the prefix still shared; the comparison is
                // ordinal, so case matters.
                int i = 0; for (; i < depth && i < d && string.Equals(cur[i], seg[i], StringComparison.Ordinal); i++) { }
                depth = i;
            }
            // Examples: "/a/b/x.txt" and "/a/c/y.txt" give "/a/". A single "/a/b/x.txt" gives
            // "/a/b/". A file in the root, or paths sharing nothing, give "/".
            return depth > 0 ? "/" + string.Join("/", cur, 0, depth) + "/" : "/";
        }

        /// <summary>Puts a files_summary object ahead of the files[] array of a download answer
        /// and keeps in files[] only the entries replaced locally or saved REDACTED (at most
        /// <see cref="SummaryKeepMax"/>). With listSha the summary lists sha256 by path for up
        /// to <see cref="SummaryShaListMax"/> files, otherwise a small sample. Anything that is not
        /// such an answer is returned unchanged.</summary>
        internal static string DownloadSummaryOnly(string fwd)
        {
            // Same as the two-argument form without the full sha listing, so the summary carries a
            // sample of SummarySampleMax hashes.
            return DownloadSummaryOnly(fwd, false);
        }

        internal static string DownloadSummaryOnly(string fwd, bool listSha)
        {
            try
            {
                // An answer without a files array is returned unchanged.
                string files = AgentMcpServer.ExtractJsonArrayForWr(fwd ?? "", "files"); if (files == null) return fwd;
                var objs = AgentMcpServer.SplitTopLevelObjectsForBridge(files);
                var kept = new List<string>(); long bytes = 0; int saved = 0;
                var redacted = new List<string>(); int redactedN = 0; int redactedMore = 0;
                // Files whose sha256 is a keyed fingerprint, not the plain hash of the saved bytes.
                var keyed = new List<string>(); int keyedN = 0; int keyedClear = 0;
                var sha = new List<string>();
                foreach (string r in objs)
                {
                    // saved counts every object in files[], whatever its content.
                    saved++;
                    var o = MiniJson.ParseObject(r);
                    // Sizes are summed as 64-bit integers. A size that cannot be converted is
                    // skipped, not counted as zero.
                    if (o != null && o.TryGetValue("size", out object sz)) { try { bytes += Convert.ToInt64(sz, CultureInfo.InvariantCulture); } catch { } }
                    // Redaction is detected by a pattern on the entry's raw text, so whitespace
                    // around the colon does not matter.
                    bool red = Regex.IsMatch(r, "\"redacted\"\\s*:\\s*true");
                    // redactedN counts every redacted entry, while redacted_paths stops at
                    // SummaryKeepMax paths.
                    if (red) { redactedN++; if (redacted.Count < SummaryKeepMax) redacted.Add(MiniJson.Q(MiniJson.Str(o, "remote_path"))); }
                    // Entries carrying a replaced_local key, whatever its value, or redacted ones
                    // are kept in files[] up to the cap. Any further such entries are counted in
                    // listed_more.
                    if (r.IndexOf("\"replaced_local\"", StringComparison.Ordinal) >= 0 || red) { if (kept.Count < SummaryKeepMax) kept.Add(r); else redactedMore++; }
                    string rp = o != null ? MiniJson.Str(o, "remote_path") : "";
                    if (rp == "" && o != null) rp = MiniJson.Str(o, "path");
                    // keyedClear counts keyed entries saved without redaction; at most 50 keyed
                    // paths are listed.
                    if (AgentMcpServer.IsKeyed(r))
                    {
                        keyedN++; if (!red) keyedClear++;
                        if (rp != "" && keyed.Count < 50) keyed.Add(MiniJson.Q(rp));
                    }
                    // The sha listing stops at 200 or 5 entries. An entry with no path is left
                    // out, so it only shows up in the not-listed difference.
                    if (rp != "" && sha.Count < (listSha ? SummaryShaListMax : SummarySampleMax)) sha.Add(MiniJson.Q(rp) + ":" + MiniJson.Q(o != null ? MiniJson.Str(o, "sha256") : ""));
                }
                // The insertion point is found as in BatchHead: the files array's offset, then
                // the "files" key before it.
                int a = fwd.IndexOf(files, StringComparison.Ordinal); if (a < 0) return fwd;
                int k = fwd.LastIndexOf("\"files\"", a, StringComparison.Ordinal); if (k < 0) return fwd;
                // Example: 30 saved files, 2 redacted, no full listing give saved 30, listed 2,
                // redacted 2, a 5-entry sha256_sample, sha256_listed 5 and sha256_not_listed 25.
                // The note then suggests out_file or list_sha256.
                string sum =
                    "\"files_summary\":{\"summary_only\":true,\"saved\":" + saved + ",\"bytes\":" + bytes +
                    ",\"listed\":" + kept.Count + (redactedMore > 0 ? ",\"listed_more\":" + redactedMore : "") +
                    ",\"redacted\":" + redactedN + (redactedN > 0 ? ",\"redacted_paths\":[" + string.Join(",", redacted.ToArray()) + "]" : "") +
                    (keyedN > 0 ? ",\"fingerprint_keyed\":" + keyedN + ",\"fingerprint_keyed_paths\":[" + string.Join(",", keyed.ToArray()) + "],\"fingerprint_keyed_note\":" + MiniJson.Q(keyedN + " file(s) have a KEYED fingerprint as sha256 (fingerprint.alg hmac-sha256), not the plain SHA-256 of the bytes you saved: use it as if_match, do not compare it with a local hash." + (keyedClear > 0 ? " " + keyedClear + " of them were saved IN CLEAR (not redacted): their path held secret values at some point in its history, so its fingerprint stays keyed, but THIS copy has no masked value - it is the whole file." : "")) : "") +
                    (listSha ? ",\"sha256_by_path\":{" + string.Join(",", sha.ToArray()) + "}" + (saved > sha.Count ? ",\"sha256_by_path_more\":" + (saved - sha.Count) : "")
                             : ",\"sha256_sample\":{" + string.Join(",", sha.ToArray()) + "},\"sha256_listed\":" + sha.Count + (saved > sha.Count ? ",\"sha256_not_listed\":" + (saved - sha.Count) : "")) +
                    ",\"note\":" + MiniJson.Q("summary_only: the " + saved + " saved file(s) are not listed one by one; " + (listSha ? "sha256_by_path names " + (saved > sha.Count ? "the first " + sha.Count + "" : "each of them") + " with its server sha256 (your next if_match; for a REDACTED copy it is the real file's, not your local bytes')" : "their sha256 are NOT listed here (sha256_sample shows " + (saved > sha.Count ? "the first " + sha.Count + " of them" : "them") + " with the server sha256: your next if_match; for a REDACTED copy it is the real file's, not your local bytes')") + ", files[] keeps only those replaced in your local folder or saved REDACTED" + (redactedMore > 0 ? " (the first " + SummaryKeepMax + ": " + redactedMore + " more are counted in listed_more)" : "") + ", and not_saved[] every file that was not saved." + (!listSha && saved > sha.Count ? " Every file with its sha256: pass out_file:true together with summary_only (the whole answer goes in a .json file of your transfer folder, this summary stays here), or list_sha256:true for sha256_by_path of up to " + SummaryShaListMax + " files here; stat_many want_sha256 gives them for files already saved." : listSha && (saved > sha.Count || redactedMore > 0) ? " The rest: download_path again with out_file:true for the whole list in a file." : redactedMore > 0 ? " The rest: out_file:true with summary_only saves the whole list in a file." : "")) +
                    ",\"redacted_note\":" + MiniJson.Q((redactedN > 0 ? redactedN + " of the saved files are REDACTED copies (redacted_paths" + (redactedN > SummaryKeepMax ? ", the first 20" : "") + "): their LIVE content holds secret values." : "None of the saved files is a REDACTED copy: their live content holds no secret value GalsaTra recognises.") + " previous_version_redacted in an upload_path answer is about the KEPT COPY of the content before a write, not about the live file: a download is redacted only when the live file itself holds secrets.") + "},";
                // Result: the text before the key, the summary ending in a comma, the key text up
                // to the array, the kept entries as the new array, and the rest of the answer.
                return fwd.Substring(0, k) + sum + fwd.Substring(k, a - k) + "[" + string.Join(",", kept.ToArray()) + "]" + fwd.Substring(a + files.Length);
            }
            catch { return fwd; }
        }

        // --------------------------------------------- upload_path all_or_nothing, client guards

        /// <summary>Refusal text for all_or_nothing when the batch would be cut into more than one
        /// server request: nothing was sent.</summary>
        internal static string AonSplitRefusal(int parts)
        {
            // parts is only printed; the caller decides the batch does not fit before calling
            // this.
            return "upload_path all_or_nothing: these files do not fit in ONE request to the GalsaTra server (about 32 MB, ~23.9 MB of files once encoded): they would go in " + parts + " requests, and all-or-nothing cannot hold across requests. NOTHING was sent. Send fewer or smaller files per call, or leave out all_or_nothing.";
        }

        /// <summary>True only when the pre-write answer says stor_batch_all_or_nothing:true.</summary>
        internal static bool ServerSupportsAon(string prewrite)
        {
            // Only a literal boolean true counts, with any whitespace around the colon; an empty
            // or missing answer means no support.
            return !string.IsNullOrEmpty(prewrite) && Regex.IsMatch(prewrite, "\"stor_batch_all_or_nothing\"\\s*:\\s*true");
        }
        internal static string AonUnsupportedRefusal()
        {
            return "upload_path all_or_nothing: NOTHING was sent. This GalsaTra server did not say (in its pre-write answer) that it can write a batch all-or-nothing - a server older than 13.2.49.83 would write the files one by one, a refused or failed file not undoing the others. Send without all_or_nothing (each file says what happened), or wait for the server to be updated.";
        }

        /// <summary>Pre-write error codes that mean the session itself was refused: the same call
        /// would be refused again, so it is not retryable.</summary>
        private static readonly string[] AonSessioneRifiutata = { "NO_SESSION_FOR_GRANT", "SESSION_NOT_ACTIVE", "ERR_SESSION_NOT_ACTIVE", "ERR_NOT_THIS_WORKSTATION", "SESSION_HELD_BY_ANOTHER_AGENT" };

        internal static string AonNoAnswerRefusal(string failed)
        {
            // The failed pre-write answer is parsed if present. Its code field is preferred, with
            // error used when code is empty.
            var o = string.IsNullOrEmpty(failed) ? null : MiniJson.ParseObject(failed);
            string err = o == null ? "" : MiniJson.Str(o, "code"); if (err == "" && o != null) err = MiniJson.Str(o, "error");
            // A session refusal is reported as not retryable, because the same grant would be
            // refused again.
            if (err != "" && Array.IndexOf(AonSessioneRifiutata, err) >= 0)
                return "{\"ok\":false,\"error\":\"PREWRITE_NO_ANSWER\",\"retryable\":false,\"sent\":false,\"prewrite_error\":" + MiniJson.Q(err) +
                    ",\"reason\":" + MiniJson.Q("upload_path all_or_nothing: NOTHING was sent. The check GalsaTra runs before every write (the pre-write) refused this session (" + err + "): this is not an old server, and the same call would be refused again. Use a live session of your own (open_project, or continue_session), then send it with that grant_id.") + "}";
            // Any other error, or no answer at all, is reported as retryable. prewrite_error is
            // included only when an error text is known.
            string reason = err != "" ? "error " + err : "no answer reached GalsaTra in time, or the call failed";
            return "{\"ok\":false,\"error\":\"PREWRITE_NO_ANSWER\",\"retryable\":true,\"sent\":false" + (err != "" ? ",\"prewrite_error\":" + MiniJson.Q(err) : "") +
                ",\"reason\":" + MiniJson.Q("upload_path all_or_nothing: NOTHING was sent. The check GalsaTra runs before every write (the pre-write) did not answer this time (" + reason + "), so this call could not confirm that the server writes the batch all-or-nothing. This is NOT an old server: send the SAME call again.") + "}";
        }

        /// <summary>A note when a successful upload answer does not say all_or_nothing:true, i.e.
        /// the server wrote the batch file by file; null otherwise.</summary>
        internal static string AonServerNote(string fwd)
        {
            // Same as the two-argument form with ok true.
            return AonServerNote(fwd, true);
        }

        internal static string AonServerNote(string fwd, bool ok)
        {
            // No note for a call the caller already knows failed, or for an empty answer.
            if (!ok || string.IsNullOrEmpty(fwd)) return null;
            bool? k = AgentMcpServer.TopLevelOk(fwd);
            // A top-level ok:false or a non-empty top-level code marks a failed answer, and a
            // failed answer gets no note.
            if (k == false || !string.IsNullOrEmpty(AgentControlBridge.TopLevelStr(fwd, "code"))) return null;
            // The note appears only when the answer lacks all_or_nothing:true anywhere in its
            // text.
            if (Regex.IsMatch(fwd, "\"all_or_nothing\"\\s*:\\s*true")) return null;
            return "all_or_nothing was NOT applied: this GalsaTra server is older than 13.2.49.83 and wrote the batch file by file, as before (a file refused or failed does not undo the others). Check results[] and fix what is missing.";
        }

        // --------------------------------------------- stat_many folder ability, said once ------
        /// <summary>Builds the extra JSON fields of a stat_many body for the folder mode: empty
        /// when no folder is given.</summary>
        internal static string StatFolderExtra(string folder, bool recursive)
        {
            // Returns a fragment that starts with a comma, for appending inside the body object.
            // Example: " src " with recursive gives ,"folder":"src","recursive":true.
            if (folder == null || folder.Trim() == "") return "";
            return ",\"folder\":" + MiniJson.Q(folder.Trim()) + (recursive ? ",\"recursive\":true" : "");
        }

        /// <summary>Says, in one sentence and only when the server's answer does not mention the
        /// folder, that the server does not know the folder mode.</summary>
        internal static string StatFolderServerNote(string fwd)
        {
            // The note is given only when the answer contains "paths[] required" and nowhere
            // contains the word "folder".
            return string.IsNullOrEmpty(fwd) || fwd.IndexOf("paths[] required", StringComparison.Ordinal) < 0 || fwd.IndexOf("folder", StringComparison.Ordinal) >= 0
                ? null
                : "stat_many folder needs GalsaTra server 13.2.49.83 or later: this server does not know it. List the folder with list_dir and pass its files in paths.";
        }

        /// <summary>What a re-sent write will also need, from the CHANGED_UNDER_YOU_NOTE and
        /// BASELINE_NOTE findings of a pre-write answer. Null when there are none.</summary>
        internal static string PreWriteAlsoNeeded(string pr)
        {
            // Builds one clause per recognised finding of the pre-write answer; findings of other
            // classes are ignored.
            var parts = new List<string>();
            foreach (string x in AgentMcpServer.SplitTopLevelObjectsForBridge(AgentMcpServer.ExtractJsonArrayForWr(pr ?? "", "findings") ?? ""))
            {
                var f = MiniJson.ParseObject(x); if (f == null) continue;
                string c = MiniJson.Str(f, "class");
                var paths = new List<string>();
                // Up to four string paths per finding are shown, and non-string entries are
                // skipped.
                if (f.TryGetValue("paths", out object ps) && ps is List<object>)
                    foreach (object p in (List<object>)ps){ if (p is string && paths.Count<4) paths.Add((string)p);}
                string pp = paths.Count>0?" ("+string.Join(", ",paths.ToArray())+")":"";
                if (c=="CHANGED_UNDER_YOU_NOTE") parts.Add("CHANGED_UNDER_YOU"+pp+": a file changed under your session - pass if_match = its current_sha256 (once your content is built on it), or look at it once more with your grant_id in a separate call, or pass over_change");
                else if (c=="BASELINE_NOTE") parts.Add("ONLY IF IT ALREADY EXISTS on the hosting (the pre-write did not look: a NEW file needs nothing), BASELINE_REQUIRED"+pp+": this session has no baseline for it - pass if_match = its sha256 (file_sha256 of your read, or stat_many want_sha256)");
            }
            // Clauses are joined with semicolons; no recognised finding gives null.
            return parts.Count==0?null:"The re-sent call will ALSO need: "+string.Join("; ",parts.ToArray())+". Without that the re-send is refused (see the lines below).";
        }

        // --------------------------------------------- history and moves

        internal const int VersionsBudgetS96 = 12; // seconds of a request in which previous versions are kept

        /// <summary>Estimates how many existing files of a batch will not fit in the first
        /// <see cref="VersionsBudgetS96"/> s of one request, from the time a dry run needed to
        /// read them. Returns null with no basis or when none is at risk.</summary>
        internal static string VersionsAtRiskLine(int existing, double statS, bool keepAll, out int atRisk)
        {
            // Assumes each existing file costs twice its share of the dry-run read time, with a
            // floor of 0.05 s per file. Example: 100 files read in 10 s give 0.1 * 2 = 0.2 s each,
            // floor(12 / 0.2) = 60 fit, so atRisk is 40.
            atRisk = 0;
            // With one existing file or fewer, or a negative time, there is no basis for an
            // estimate.
            if (existing <= 1 || statS < 0) return null;
            double costPer = Math.Max(0.05, statS / existing) * 2.0;
            int fit = (int)Math.Floor(VersionsBudgetS96 / costPer);
            atRisk = Math.Max(0, existing - fit);
            // Example with no risk: 10 files read in 0.2 s hit the 0.05 floor, so the cost is 0.1
            // s, 120 fit and null comes back.
            if (atRisk == 0) return null;
            // The time is printed with one decimal and invariant culture, so it always shows a dot
            // as the separator.
            string ss = statS.ToString("0.0", CultureInfo.InvariantCulture);
            // With keep_all_versions the line warns about deferred requests; otherwise it warns
            // that copies will be lost.
            if (keepAll)
                return "PREVIOUS VERSIONS: keep_all_versions:true is set, so no file is written without a copy of its previous content - but about " + atRisk + " of the " + existing + " existing file(s) will not fit in the first " + VersionsBudgetS96 + " s of one request (this dry run needed " + ss + " s just to read them): GalsaTra writes those in further requests by itself (deferred). With all_or_nothing that cannot happen: split the batch. DRY RUN, nothing written.";
            return "PREVIOUS VERSIONS AT RISK: about " + atRisk + " of the " + existing + " existing file(s) would be overwritten WITHOUT a copy of their previous content - GalsaTra keeps copies only in the first " + VersionsBudgetS96 + " s of a request, and on this hosting this dry run needed " + ss + " s just to read them. Pass keep_all_versions:true (every overwritten file keeps its copy; the ones past " + VersionsBudgetS96 + " s go in a new request by themselves), or split the batch. An estimate from this dry run, not a promise. DRY RUN, nothing written.";
        }

        /// <summary>move_files whose answer did not arrive: each pair of moves[] is checked at both
        /// ends against a stat_many answer and returned as JSON fields in three lists - moved,
        /// resume_moves (source still there, destination not) and unclear_moves. Empty when there
        /// is nothing to check.</summary>
        internal static string MoveTransportFollowup(string movesArr, string statRaw)
        {
            // Both inputs are needed; if either is empty nothing can be checked and "" comes back.
            if (string.IsNullOrEmpty(movesArr) || string.IsNullOrEmpty(statRaw)) return "";
            // Maps each stat path, outer slashes trimmed and case ignored, to whether it exists.
            // Signals are taken in this order: directory means present, then an exists boolean,
            // then ok true, then a not_found error. A path with none of these stays unknown.
            var f = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            foreach (string x in AgentMcpServer.SplitTopLevelObjectsForBridge(AgentMcpServer.ExtractJsonArrayForWr(statRaw, "results") ?? ""))
            {
                var o = MiniJson.ParseObject(x); if (o == null) continue;
                string p = (MiniJson.Str(o, "path") ?? "").Trim('/'); if (p == "") continue;
                string er = MiniJson.Str(o, "error") ?? "";
                if (o.TryGetValue("is_directory", out object isd) && isd is bool && (bool)isd) f[p] = true;
                else if (o.TryGetValue("exists", out object ex) && ex is bool) f[p] = (bool)ex;
                else if (o.TryGetValue("ok", out object ok) && ok is bool && (bool)ok) f[p] = true;
                else if (er == "not_found") f[p] = false;
            }
            int seen = 0, done = 0;
            var movedL = new List<string>(); var resumeL = new List<string>(); var unclearL = new List<string>();
            foreach (string x in AgentMcpServer.SplitTopLevelObjectsForBridge(movesArr))
            {
                var o = MiniJson.ParseObject(x); if (o == null) continue;
                // Outer slashes are trimmed so "/a/b" and "a/b/" match the stat keys. A pair
                // missing either end is skipped and not counted.
                string fr = (MiniJson.Str(o, "from") ?? "").Trim('/'), to = (MiniJson.Str(o, "to") ?? "").Trim('/');
                if (fr == "" || to == "") continue;
                seen++;
                bool rf; bool hf = f.TryGetValue(fr, out rf); bool rt; bool ht = f.TryGetValue(to, out rt);
                string pair = "{\"from\":" + MiniJson.Q("/" + fr) + ",\"to\":" + MiniJson.Q("/" + to) + "}";
                // Source gone and destination present means the move is done. Example: stat says
                // "a" does not exist and "b" exists, so {"from":"/a","to":"/b"} is listed in
                // moved.
                if (hf && ht && !rf && rt) { done++; if (movedL.Count < 300) movedL.Add(pair); continue; }
                // Source still present and destination absent means the move never happened, so it
                // goes in resume_moves.
                if (hf && ht && rf && !rt) { if (resumeL.Count < 300) resumeL.Add(pair); continue; }
                // Everything else is unclear: both ends present, both absent, or either end
                // unknown. The lists stop at 300, 300 and 100 entries.
                if (unclearL.Count < 100) unclearL.Add(pair);
            }
            if (seen == 0) return "";
            // unclear is derived from the counts, not from the capped list, so it can exceed the
            // entries unclear_moves shows.
            int resume = resumeL.Count, unclear = seen - done - resume;
            // The fragment starts with a comma, for appending inside an existing answer object.
            return ",\"moves_checked_after_failure\":true,\"moved_ok\":" + done + ",\"moved_count\":" + seen +
                ",\"moved\":[" + string.Join(",", movedL.ToArray()) + "],\"resume_moves\":[" + string.Join(",", resumeL.ToArray()) + "]" +
                (unclear > 0 ? ",\"unclear_moves\":[" + string.Join(",", unclearL.ToArray()) + "]" : "") +
                ",\"transport_note\":" + MiniJson.Q("The answer of the server did not arrive (transport), but the moves it had done stay done. GalsaTra looked at both ends of each move just after: " + done + " of " + seen + " are DONE (moved), " + resume + " were NOT done (resume_moves: send only those again, in the same order)" + (unclear > 0 ? ", " + unclear + " are unclear (both ends, or neither, exist: unclear_moves - look at them with stat_many before re-sending)" : "") + ".");
        }

        /// <summary>The raw '{...}' object under "params" then "arguments".</summary>
        private static string ArgsOf(string line)
        {
            // The "arguments" object is looked for only inside the "params" object; if either is
            // missing the result is null.
            string p = Balanced(line, "params");
            return Balanced(p, "arguments");
        }

        /// <summary>First balanced '{...}' that follows "key", respecting JSON strings.</summary>
        private static string Balanced(string s, string key)
        {
            // Finds the first occurrence of the quoted key anywhere in s, and requires an object
            // to follow its colon and any whitespace.
            if (string.IsNullOrEmpty(s)) return null;
            int k = s.IndexOf("\"" + key + "\"", StringComparison.Ordinal); if (k < 0) return null;
            int colon = s.IndexOf(':', k); if (colon < 0) return null;
            int i = colon + 1; while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || s[i] != '{') return null;
            // Depth counts braces outside JSON strings only, and escaped characters inside strings
            // are skipped. Example: {"a":"}"} returns the whole object, not a cut at the quoted
            // brace.
            int depth = 0; bool inS = false, esc = false; int start = i;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (inS)
                {
                    if (esc) esc = false;
                    else if (c == '\\') esc = true;
                    else if (c == '"') inS = false;
                    continue;
                }
                if (c == '"') inS = true;
                else if (c == '{') depth++;
                else if (c == '}') { depth--; if (depth == 0) return s.Substring(start, i - start + 1); }
            }
            // An object still open at the end of s yields null.
            return null;
        }

        // --------------------------------------------- pre-write, all_or_nothing, session-only

        /// <summary>True when the pre-write answer parses and says ok:true.</summary>
        internal static bool PreWriteAnswered(string prewrite)
        {
            // Returns true only for a parsable object whose ok is the boolean true; an empty,
            // malformed or failed answer counts as no answer.
            if (string.IsNullOrEmpty(prewrite)) return false;
            var o = MiniJson.ParseObject(prewrite);
            return o != null && o.TryGetValue("ok", out object b) && b is bool && (bool)b;
        }

        // --------------------------------------------- preflight outcome, explicit

        /// <summary>The one-sentence outcome of a preflight, built from its own answer: how many
        /// findings are new to the caller and whether a write would have paused. Null when the
        /// answer cannot be read.</summary>
        internal static string PreflightOutcome(string fwd)
        {
            // Returns null unless the answer is an object with ok true and a boolean
            // hold_suggested.
            var o = MiniJson.ParseObject(fwd ?? "");
            if (o == null) return null;
            object ok; if (!o.TryGetValue("ok", out ok) || !(ok is bool) || !(bool)ok) return null;
            // Fields are read from the data object when present, otherwise from the top level.
            var d = MiniJson.Obj(o, "data") ?? o;
            object hs; if (!d.TryGetValue("hold_suggested", out hs) || !(hs is bool)) return null;
            int newCnt = 0; var warned = new SortedDictionary<string, int>(StringComparer.Ordinal);
            var list = MiniJson.Arr(d, "findings");
            if (list != null) foreach (object x in list)
            {
                var f = x as Dictionary<string, object>;
                // Only findings flagged new_to_you are counted. Those also flagged warn are
                // tallied by class, and classes come out in ordinal order.
                object nw; if (f == null || !f.TryGetValue("new_to_you", out nw) || !(nw is bool) || !(bool)nw) continue;
                newCnt++;
                object wn; if (f.TryGetValue("warn", out wn) && wn is bool && (bool)wn)
                {
                    // Example: two new warned CHANGED_UNDER_YOU_NOTE findings and one
                    // BASELINE_NOTE give "BASELINE_NOTE 1, CHANGED_UNDER_YOU_NOTE 2".
                    string c = MiniJson.Str(f, "class"); int n; warned.TryGetValue(c, out n); warned[c] = n + 1;
                }
            }
            var b = new StringBuilder("PREFLIGHT RESULT: ");
            if ((bool)hs)
            {
                var bits = new List<string>();
                foreach (KeyValuePair<string, int> kv in warned) bits.Add(kv.Key + " " + kv.Value);
                // The warning count comes from the answer's new_warnings. When that is absent, it
                // falls back to the number of distinct warned classes, not findings.
                b.Append(MiniJson.Num(d, "new_warnings", warned.Count)).Append(" new warning(s) for these files").Append(bits.Count > 0 ? " (" + string.Join(", ", bits.ToArray()) + ")" : "").Append(": a write would have paused to show them. They are shown below, so the write that follows does not pause again for them - read them, then write (nothing is locked).");
            }
            else b.Append("nothing new to you would pause a write of these files (the write itself still checks its baseline and any workstream hold).");
            b.Append(" ").Append(newCnt).Append(" finding(s) new to you are listed below.");
            string nn = MiniJson.Str(d, "not_new_line");
            if (nn != "") b.Append(" ").Append(nn);
            long pnc = MiniJson.Num(d, "paths_not_checked", 0);
            // The per-call cap is taken from paths_cap, defaulting to 12 when the answer leaves it
            // out.
            if (pnc > 0) b.Append(" ").Append(pnc).Append(" path(s) were NOT checked (at most ").Append(MiniJson.Num(d, "paths_cap", 12)).Append(" per call): call preflight again with the rest.");
            return b.ToString();
        }

        /// <summary>For a successful download saved in the no-session folder under the agent_io
        /// root: a line naming that folder and when it is emptied. Null in any other case.</summary>
        internal static string NoSessionDownloadLine(string fwd)
        {
            // A plain text check for "ok":true with no spaces runs before any parsing; an answer
            // written with spaces gets no line.
            if (string.IsNullOrEmpty(fwd) || fwd.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return null;
            var o = MiniJson.ParseObject(fwd); if (o == null) return null;
            // The count defaults to 1, so an answer without "saved" is worded as a single file.
            long saved = MiniJson.Num(o, "saved", 1);
            string d = MiniJson.Str(o, "saved_to_folder");
            if (d == "") d = MiniJson.Str(o, "saved_to");
            // The folder comes from saved_to_folder, else saved_to, else the first files entry's
            // saved_to.
            if (d == "") { var fs = MiniJson.Arr(o, "files"); var f0 = fs != null && fs.Count > 0 ? fs[0] as Dictionary<string, object> : null; if (f0 != null) d = MiniJson.Str(f0, "saved_to"); }
            // If the agent_io root cannot be determined, no line is given.
            string root = null; try { root = AgentIo.Root(); } catch { }
            if (d == "" || string.IsNullOrEmpty(root)) return null;
            string noSess = Path.Combine(root, "_senza_sessione");
            string full; try { full = Path.GetFullPath(d); } catch { return null; }
            // A separator is appended so that only paths inside the folder match,
            // case-insensitively. A sibling such as "_senza_sessione2" does not match, while the
            // folder itself does.
            string lim = noSess.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            if (!full.StartsWith(lim, StringComparison.OrdinalIgnoreCase) && !string.Equals(full.TrimEnd('\\', '/'), noSess.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;
            // The idle limit is shown in whole minutes, truncated.
            return "SAVED WITHOUT A SESSION: " + (saved > 1 ? saved + " files are" : "the file is") + " in " + noSess + ", the folder of downloads made with project_name only. GalsaTra EMPTIES it after " + (int)AgentIo.IdleLimit.TotalMinutes + " minutes without new files, and at sign-out. To keep them: download_path again with keep:true (saved in the root of agent_io, never deleted by GalsaTra), or copy them out now.";
        }

        internal static string ExcludeGlobsError(string arrRaw)
        {
            // An empty or missing argument means there is nothing to check, so it passes.
            if (string.IsNullOrEmpty(arrRaw)) return null;
            var l = MiniJson.Parse(arrRaw) as List<object>;
            if (l == null) return "download_path: exclude_globs must be a list of strings (folder names like \"cache\", globs like \"*.log\", or paths like \"assets/old\"). NOTHING was downloaded.";
            // At most 64 entries; 65 are refused.
            if (l.Count>64) return "download_path: exclude_globs takes at most 64 entries. NOTHING was downloaded.";
            // Each entry must be a non-blank string of at most 200 characters.
            foreach (object x in l) { string v=x as string; if (v==null || v.Trim()=="" || v.Length>200) return "download_path: every exclude_globs entry must be a non-empty string of at most 200 characters. NOTHING was downloaded."; }
            return null;
        }

        internal static string TeamUpdateSupersedesRefusal(string args)
        {
            // Counts non-blank entries of a supersedes array. With no array, a non-blank
            // supersedes string counts as one.
            string raw = AgentMcpServer.ExtractJsonArrayForWr(args ?? "", "supersedes");
            var list = string.IsNullOrEmpty(raw) ? null : MiniJson.Parse(raw) as List<object>;
            int n = 0;
            if (list != null) { foreach (object x in list) if (x != null && !(x is string && ((string)x).Trim() == "")) n++; }
            else if (string.IsNullOrWhiteSpace(AgentControlBridge.TopLevelStr(args ?? "", "supersedes")) == false) n = 1;
            // Nothing to supersede means no refusal, whatever the kind.
            if (n == 0) return null;
            // The kind is trimmed and upper-cased, so "decision" is accepted like "DECISION".
            string kind = (AgentControlBridge.TopLevelStr(args ?? "", "kind") ?? "").Trim().ToUpperInvariant();
            if (kind == "DECISION") return null;
            return "team_update: supersedes is only for kind DECISION (a decision that replaces earlier DECISIONs or architectural facts; they become SUPERSEDED), and this update is " + (kind == "" ? "without a kind" : kind) + ". Nothing was sent. To mark earlier knowledge as wrong use refutes (it becomes REFUTED); to close a QUESTION, BLOCKER or RISK use resolves; or publish it as kind DECISION.";
        }

        internal static string CompareFilesReport(string fwd, List<string[]> pairs)
        {
            // Indexes the server results by exact path, with the first result kept when a path
            // repeats. Each pair is read as remote path then local path.
            string results = AgentMcpServer.ExtractJsonArrayForWr(fwd ?? "", "results");
            var byPath = new Dictionary<string, string>(StringComparer.Ordinal);
            if (results != null) foreach (string r in AgentMcpServer.SplitTopLevelObjectsForBridge(results))
            {
                var o = MiniJson.ParseObject(r);
                string p = o == null ? "" : MiniJson.Str(o, "path");
                if (p != "" && !byPath.ContainsKey(p)) byPath[p] = r;
            }
            int identical = 0, changed = 0, missingR = 0, missingL = 0, notComp = 0;
            var sb = new StringBuilder();
            foreach (string[] pair in pairs)
            {
                var one = new StringBuilder("{\"path\":").Append(MiniJson.Q(pair[0])).Append(",\"remote_path\":").Append(MiniJson.Q(pair[0])).Append(",\"local_path\":").Append(MiniJson.Q(pair[1]));
                // A local file that is missing or cannot be read is treated the same way: as no
                // local bytes.
                byte[] local = null; try { if (File.Exists(pair[1])) local = File.ReadAllBytes(pair[1]); } catch { }
                string res; byPath.TryGetValue(pair[0], out res);
                var obj = res == null ? null : MiniJson.ParseObject(res);
                bool ok = obj != null && obj.TryGetValue("ok", out object okv) && okv is bool && (bool)okv;
                string er = obj == null ? "" : MiniJson.Str(obj, "error");
                // an answer that omitted the content counts as not read
                if (ok && res.IndexOf("\"content_omitted\":true", StringComparison.Ordinal) >= 0) { ok = false; er = "content_omitted"; }
                string status;
                bool folderHit = false;
                // With no result for the exact path, a result under it marks it as a folder.
                // Example: "/src" is a folder when a result for "/src/a.cs" exists.
                if (res == null) { string pref = pair[0].TrimEnd('/') + "/"; foreach (string k in byPath.Keys) if (k.StartsWith(pref, StringComparison.Ordinal)) { folderHit = true; break; } }
                string remoteSha = "", localSha = "";
                // Cases are checked in order: folder, local missing, remote not read, then the
                // byte comparison.
                if (folderHit) { status = "not_compared"; notComp++; one.Append(",\"reason\":").Append(MiniJson.Q("this path is a FOLDER on the server, not a file: files[] names files (list_dir the folder, then name the files you want to compare)")); }
                else if (local == null) { status = "missing_local"; missingL++; if (ok) one.Append(",\"sha256\":").Append(MiniJson.Q(MiniJson.Str(obj, "sha256"))).Append(",\"remote_size\":").Append(MiniJson.Num(obj, "size", -1)); else if (er == "not_found") one.Append(",\"remote_missing\":true"); else one.Append(",\"remote_not_read\":").Append(MiniJson.Q(res == null ? "the server returned no result for this path" : er != "" ? er : "not read")); }
                else if (!ok) { localSha = Sha256Hex86(local); if (er == "not_found") { status = "missing_remote"; missingR++; } else { status = "not_compared"; notComp++; one.Append(",\"reason\":").Append(MiniJson.Q(res == null ? "the server returned no result for this path: compare it again" : (er == "content_omitted" || er.IndexOf("budget", StringComparison.Ordinal) >= 0 ? "not read: " + (er.StartsWith("skipped_time_budget", StringComparison.Ordinal) ? "the GalsaTra server's ~24 s TIME budget of the request ran out (not a size limit)" : er == "content_omitted" ? "the cap on the bytes ONE answer of the GalsaTra server may carry was reached (not the size of this file; a GalsaTra server older than 13.2.49.95 applied the 2 MB cap of read_many here)" : "the byte budget of one request was reached (about 9 MB of file content since 13.2.49.95)") + " - compare it again in a smaller call" : er))); } one.Append(",\"local_sha256\":").Append(MiniJson.Q(localSha)).Append(",\"local_size\":").Append(local.Length); }
                else { byte[] content; try { string b = MiniJson.Str(obj, "content_b64"); content = b == "" ? new byte[0] : Convert.FromBase64String(b); } catch { content = null; } if (content == null) { status = "not_compared"; notComp++; one.Append(",\"reason\":\"the remote bytes could not be decoded: compare it again\""); }
                  else { int rs; string rm; int ro; bool red = AgentMcpServer.ReadWasRedacted(res, out rs, out rm, out ro); string contentSha = Sha256Hex86(content); localSha = Sha256Hex86(local); remoteSha = red ? MiniJson.Str(obj, "sha256").ToLowerInvariant() : contentSha; if (remoteSha == "") remoteSha = contentSha; bool same = string.Equals(remoteSha, localSha, StringComparison.Ordinal); status = same ? "identical" : "changed"; if (same) identical++; else changed++; one.Append(",\"sha256\":").Append(MiniJson.Q(remoteSha)).Append(",\"local_sha256\":").Append(MiniJson.Q(localSha)).Append(",\"remote_size\":").Append(red ? MiniJson.Num(obj,"size",content.Length) : content.Length).Append(",\"local_size\":").Append(local.Length); if (red) one.Append(",\"redacted\":true,\"identical_to_redacted_copy\":").Append(contentSha == localSha ? "true" : "false"); }
                }
                one.Append(",\"status\":").Append(MiniJson.Q(status)).Append("}");
                // Entries are joined with commas as built, in the order of pairs.
                sb.Append(sb.Length > 0 ? "," : "").Append(one.ToString());
            }
            // compared is the number of pairs asked for, so it equals the sum of the five status
            // counts.
            return "{\"ok\":true,\"op\":\"COMPARE_FILES\",\"compared\":" + pairs.Count + ",\"identical\":" + identical + ",\"changed\":" + changed + ",\"missing_remote\":" + missingR + ",\"missing_local\":" + missingL + ",\"not_compared\":" + notComp + ",\"note\":" + MiniJson.Q("One line per file: status identical | changed | missing_remote | missing_local (remote_missing:true = the server has no such file either) | not_compared, with sha256 (the server file, the same value stat_many gives) and local_sha256. No content and no diff here: compare_file with ONE remote_path and local_path gives the line diff of a changed file. A file the server holds with secret values is compared on its REAL sha256 (redacted:true; identical_to_redacted_copy compares your copy with the redacted bytes a download saves).") + ",\"files\":[" + sb.ToString() + "]}";
        }

        private static string Sha256Hex86(byte[] b)
        {
            using (var sha = SHA256.Create())
            {
                // A null array is hashed as empty input; the hex digits come out in lowercase, two
                // per byte.
                var h = sha.ComputeHash(b ?? new byte[0]);
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte x in h) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Both patterns include the comma before the key, so removing a match leaves the object
        /// well formed when the key is not the first field.
        /// </summary>
        private static readonly Regex _opp = new Regex(",\\s*\"outside_planned_paths\"\\s*:\\s*true");
        private static readonly Regex _oppNote = new Regex(",\\s*\"outside_planned_paths_note\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"");
    }
}
