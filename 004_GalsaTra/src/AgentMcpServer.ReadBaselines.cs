/*
 * Rewrites and annotates the JSON lines of tool calls for a local tool server, mostly by working
 * on the raw text rather than parsing it. The per-conversation memory of file hashes (_letture)
 * is filled by RecordReadsWrites after successful reads, downloads and writes, and trimmed on
 * deletes and moves. WithReadBaseline reads that memory to add if_match to later writes, so the
 * memory only helps when RecordReadsWrites has run on earlier answers. WithLocalEditTexts
 * inlines sandbox files into edit arrays as base64. OpenKey hands out reusable open keys. Shared
 * dictionaries are each guarded by locking on themselves.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO.Compression;
namespace GalsaTra {
    internal static partial class AgentMcpServer {
        // the raw value of the first "id" field: a quoted string with its quotes, or the bare token
        private static string JRawIdFirst(string j)
        {
            // The text is scanned, not parsed, so the first "id" key found anywhere wins. Example:
            // {"id":7,"method":"x"} gives 7, and {"id":"a1"} gives "a1" with its quotes kept.
            int at = j.IndexOf("\"id\"", StringComparison.Ordinal);
            if (at < 0) return null;
            int colon = j.IndexOf(':', at);
            if (colon < 0) return null;
            // Only spaces and tabs are skipped after the colon. A line break there stops the token
            // loop at once, and null is returned.
            int i = colon + 1;
            while (i < j.Length && (j[i] == ' ' || j[i] == '\t')) i++;
            if (i >= j.Length) return null;
            if (j[i] == '"')
            {
                int end = i + 1;
                while (end < j.Length && (j[end] != '"' || j[end - 1] == '\\')) end++;
                // A string that is never closed yields null rather than a partial value.
                if (end >= j.Length) return null;
                return j.Substring(i, end - i + 1);
            }
            var sb = new StringBuilder();
            // A bare token such as a number, true or null ends at a comma, a closing brace or
            // whitespace. An empty token yields null.
            for (; i < j.Length; i++)
            {
                char ch = j[i];
                if (ch == ',' || ch == '}' || ch == ' ' || ch == '\t' || ch == '\n' || ch == '\r') break;
                sb.Append(ch);
            }
            string raw = sb.ToString();
            return raw.Length > 0 ? raw : null;
        }

        internal static string CompareStatAcrossProjects(string here, string there, string hereName, string thereName, string thereError)
        {
            // This overload passes null as the sixth argument and adds nothing else.
            return CompareStatAcrossProjects(here, there, hereName, thereName, thereError, null);
        }

        /// <summary>
        /// Splices the extra fields in just before the last closing brace of cmpBody. Example:
        /// {"a":1} with name_glob "*.php" becomes {"a":1,"name_glob":…}. When nothing applies,
        /// cmpBody is returned exactly as given.
        /// </summary>
        internal static string CompareProjectExtras(string cmpBody, string hereBody, string args, bool folder)
        {
            var extra = new StringBuilder();
            // This is a literal substring check, so only the compact form "php_ok":true is carried
            // over. A spaced form is not.
            if ((hereBody ?? "").IndexOf("\"php_ok\":true", StringComparison.Ordinal) >= 0) extra.Append(",\"php_ok\":true");
            string glob = AgentControlBridge.TopLevelStr(args, "name_glob") ?? "";
            if (glob != "") extra.Append(",\"name_glob\":").Append(MiniJson.Q(glob));
            if (folder)
            {
                // exclude_globs is copied as raw array text, and only for folder compares.
                string excl = ExtractJsonArray(args, "exclude_globs");
                if (!string.IsNullOrEmpty(excl)) extra.Append(",\"exclude_globs\":").Append(excl);
            }
            // The argument compare_continue_from is trimmed and written under the name
            // continue_from. A value of only whitespace adds nothing.
            string cont = (AgentControlBridge.TopLevelStr(args, "compare_continue_from") ?? "").Trim();
            if (cont != "") extra.Append(",\"continue_from\":").Append(MiniJson.Q(cont));
            if (extra.Length == 0) return cmpBody;
            return cmpBody.Substring(0, cmpBody.LastIndexOf('}')) + extra.ToString() + "}";
        }

        /// <summary>
        /// Returns a fragment that starts with a comma, ready to append inside an object. visto
        /// runs whenever syntax_ok is a bool, and rotto runs only when it is false. A null map or a
        /// missing or non-bool syntax_ok gives "" and runs neither callback.
        /// </summary>
        private static string PhpOkFields(Dictionary<string, object> r, Action rotto, Action visto)
        {
            object ok;
            if (r == null || !r.TryGetValue("syntax_ok", out ok) || !(ok is bool)) return "";
            visto();
            bool parses = (bool)ok;
            var sb = new StringBuilder(",\"syntax_ok\":" + (parses ? "true" : "false"));
            if (!parses)
            {
                rotto();
                string err = MiniJson.Str(r, "syntax_error");
                if (err != "") sb.Append(",\"syntax_error\":").Append(MiniJson.Q(Cap(err, 300)));
            }
            // runtime_ok is written only when it is explicitly false. undefined_functions_total is
            // written only when it is above zero.
            if (r.TryGetValue("runtime_ok", out object rt) && rt is bool runs && !runs) sb.Append(",\"runtime_ok\":false");
            long undef = MiniJson.Num(r, "undefined_functions_total", 0L);
            if (undef > 0L) sb.Append(",\"undefined_functions_total\":").Append(undef);
            return sb.ToString();
        }

        // OPEN IDEMPOTENCY: project + objective + mode repeated within ten minutes
        // return the SAME open key; anything else gets a fresh one.
        internal static string OpenKey(string project, string objective, string mode, DateTime now)
        {
            // The dictionary key ignores case and surrounding spaces in the project. Any mode
            // other than "talk", null included, counts as "work", so "plan" and "work" share a
            // key. A null objective concatenates as empty.
            string pk = (project ?? "").Trim().ToLowerInvariant();
            string tuple = objective + "\n" + ((mode ?? "") == "talk" ? "talk" : "work");
            lock (_openKey)
            {
                OpenKeyRec rec;
                // Example: a key opened at 10:00 comes back at 10:10, since the test is <=, but a
                // call at 10:10:01 gets a new key. A different objective or mode replaces the
                // single record kept per project.
                if (_openKey.TryGetValue(pk, out rec) && rec.Tuple == tuple && (now - rec.At).TotalMinutes <= 10d)
                {
                    // The found record's time is set to this call's time.
                    rec.At = now;
                    return rec.Key;
                }
                byte[] raw = new byte[16];
                // 16 random bytes become 32 lowercase hex characters once the dashes from
                // BitConverter are removed.
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                rec = new OpenKeyRec { Key = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant(), Tuple = tuple, At = now };
                _openKey[pk] = rec;
                return rec.Key;
            }
        }

        internal static void OpenKeyDone(string project)
        {
            // Uses the same key form as OpenKey, so the next open of this project always gets a
            // fresh key.
            lock (_openKey) _openKey.Remove((project ?? "").Trim().ToLowerInvariant());
        }

        internal static void ResetOpenKeyForTest()
        {
            lock (_openKey) _openKey.Clear();
        }

        // When two conversations each keep a session open on the SAME project, a call is
        // routed by grant_id. When exactly one (non-talk) session on this project holds a
        // local grant, that is the session a grantless upload/edit/move means: a second
        // one leaves this null.
        internal static string OwnSingleGrantFor(string project)
        {
            // Talk sessions and sessions with an empty LocalGrant are not counted, and projects
            // match ignoring case. Zero matches or two or more give null.
            if (string.IsNullOrEmpty(project)) return null;
            string g = null; int n = 0;
            lock (_sessLock) { foreach (var s in _sessioni.Values) if (string.Equals(s.Project, project, StringComparison.OrdinalIgnoreCase) && s.LocalGrant != "" && !s.Talk) { n++; g = s.LocalGrant; } }
            return n == 1 ? g : null;
        }

        private static string LetturaKey(string project, string path)
        {
            // Every lookup, removal and prefix match on _letture relies on this
            // "project|normalised path" form.
            return (project ?? "").Trim().ToLowerInvariant() + "|" + PreWriteNormPath(path ?? "");
        }

        internal static void RememberRead(string project, string path, string sha, string grant, string how)
        {
            // The sha must be exactly 64 lowercase hex characters. Uppercase hex or any other form
            // is dropped silently.
            if (string.IsNullOrEmpty(project) || string.IsNullOrEmpty(path) ||
                !Regex.IsMatch(sha ?? "", "^[0-9a-f]{64}$")) return;
            string nk = LetturaKey(project, path);
            if (nk.EndsWith("|", StringComparison.Ordinal)) return;   // empty normalised path: nothing to remember
            lock (_letture)
            {   // past 4000 entries the oldest goes
                // Eviction happens only when a new key is added. Overwriting an existing path
                // never evicts. Finding the oldest entry is a linear scan of all entries.
                if (!_letture.ContainsKey(nk) && _letture.Count >= 4000)
                {
                    string oldKey = null; DateTime oldAt = DateTime.MaxValue;
                    foreach (var kv in _letture) if (kv.Value.At < oldAt) { oldAt = kv.Value.At; oldKey = kv.Key; }
                    if (oldKey != null) _letture.Remove(oldKey);
                }
                // Stamped with UtcNow, not a passed-in time. The same value orders eviction and is
                // shown as HH:mm UTC in the baseline note.
                _letture[nk] = new LetturaConv { Sha = sha, Grant = grant ?? "", At = DateTime.UtcNow, How = how ?? "" };
            }
        }

        // drops the remembered reads of a path and of everything below it
        internal static void ForgetRead(string project, string pathOrFolder)
        {
            string nk = LetturaKey(project, pathOrFolder);
            lock (_letture)
            {
                var drop = new List<string>();
                foreach (var k in _letture.Keys)
                    if (k == nk || k.StartsWith(nk.TrimEnd('/') + "/", StringComparison.Ordinal)) drop.Add(k);
                foreach (var k in drop) _letture.Remove(k);
            }
        }

        internal static void ResetReadsForTest()
        {
            lock (_letture) _letture.Clear();
        }

        internal static string DownloadBaselineText(bool withGrant)
        {
            // Picks the baseline explanation for a download answer, depending on whether the
            // download carried a grant.
            if (!withGrant) return "not recorded on the server (a download without a session records no baseline); since 13.2.49.95 this conversation remembers each sha256 and sends it as if_match when it writes these files in a session, so no stat_many is needed (if a file changed since, the write is refused STALE_CONTEXT).";
            return "recorded: this download is the BASELINE of this session for the files it saved (as a whole read_file is) - edit_file, upload_path or write_file of them need no stat_many and no if_match while they stay as downloaded (sha256 above: the real file, also for a REDACTED copy).";
        }

        private static LetturaConv ReadFor(string project, string path)
        {
            lock (_letture)
            {
                LetturaConv r;
                // Returns null when nothing is remembered for that project and path.
                return _letture.TryGetValue(LetturaKey(project, path), out r) ? r : null;
            }
        }

        // The sha256 a read or download answers is REMEMBERED per conversation (project),
        // per path, with the grant the read carried - and write_file, edit_file and
        // upload_path use it as if_match when the call did not name one themselves and
        // the session does not know the file yet. An explicit if_match always wins; the
        // check on the server is unchanged, so a file that moved since the read still
        // refuses with STALE_CONTEXT.
        internal static string WithReadBaseline(string tool, string line, out string note)
        {
            note = null;
            try
            {
                // Only the tools listed in ReadWriteTools are touched. Every early return hands
                // back the line unchanged.
                if (Array.IndexOf(ReadWriteTools, tool) < 0) return line;
                string p = BalancedAfter(line, "params", '{', '}');
                string aObj = p != null ? BalancedAfter(p, "arguments", '{', '}') : null;
                if (aObj == null) return line;
                string gid = JStr(aObj, "grant_id");
                // Without a grant_id there is no session to look up. The project comes from that
                // session, so reads recorded under project_name still apply.
                if (gid == "") return line;
                string project = ProjectOfSession(gid);
                if (string.IsNullOrEmpty(project)) return line;
                var messi = new List<string>();
                string primo = null;
                Func<string, string, string> withIfMatch = (obj, pathKey) =>
                {
                    // An if_match the caller already gave always wins, and the entry is left as it
                    // is.
                    if (TopLevelRaw(obj, "if_match") != null) return obj;
                    string path = AgentControlBridge.TopLevelStr(obj, pathKey) ?? "";
                    // upload_path entries name their file with remote_path and fall back to path.
                    if (path == "" && pathKey == "remote_path") path = AgentControlBridge.TopLevelStr(obj, "path") ?? "";
                    if (path == "") return obj;
                    LetturaConv r = ReadFor(project, path);
                    // A read recorded under this same grant is skipped, because this session
                    // already holds that file's baseline.
                    if (r == null || r.Grant == gid) return obj;
                    messi.Add("/" + PreWriteNormPath(path));
                    // Only the first matched read describes where the hash came from. The note
                    // adds "and the like" when there are more.
                    if (primo == null)
                        primo = (r.How == "produced" ? "written by this conversation in an earlier session"
                                 : r.Grant == "" ? "read by this conversation WITHOUT a session (project_name)"
                                 : "read by this conversation in an earlier session")
                                + " at " + r.At.ToString("HH:mm", CultureInfo.InvariantCulture) + " UTC";
                    return AppendJsonFields(obj, ",\"if_match\":\"" + r.Sha + "\"");
                };
                string newA = aObj;
                string fArr = ExtractJsonArray(aObj, "files");
                // A files array is rewritten only for tools other than edit_file and write_file.
                // For those two tools, a files array leaves the line unchanged.
                if (!string.IsNullOrEmpty(fArr) && tool != "edit_file" && tool != "write_file")
                {
                    var sb = new StringBuilder("["); int k = 0;
                    foreach (string fObj in SplitTopLevelObjects(fArr))
                    {
                        if (k++ > 0) sb.Append(',');
                        sb.Append(withIfMatch(fObj, tool == "upload_path" ? "remote_path" : "path"));
                    }
                    // If no entry got an if_match, the original line is returned exactly as it
                    // was.
                    if (messi.Count == 0) return line;
                    // The rebuilt array replaces the first place its old text occurs. The same is
                    // done for the arguments object in the whole line.
                    int j = aObj.IndexOf(fArr, StringComparison.Ordinal);
                    if (j < 0) return line;
                    newA = aObj.Substring(0, j) + sb.Append(']').ToString() + aObj.Substring(j + fArr.Length);
                }
                else if (string.IsNullOrEmpty(fArr))
                {
                    newA = withIfMatch(aObj, tool == "upload_path" ? "remote_path" : "path");
                    if (messi.Count == 0) return line;
                }
                else return line;
                int at = line.IndexOf(aObj, StringComparison.Ordinal);
                if (at < 0) return line;
                // Example: seven files are listed as "7 files (a, b, c, d, e, ...) were", since at
                // most five paths are named.
                note = "BASELINE FROM YOUR READ (since 13.2.49.95): "
                    + (messi.Count == 1 ? messi[0] + " was"
                       : messi.Count + " files (" + string.Join(", ", messi.GetRange(0, Math.Min(5, messi.Count))) + (messi.Count > 5 ? ", ..." : "") + ") were")
                    + " not known to this session (" + primo + (messi.Count > 1 ? ", and the like" : "")
                    + "), so GalsaTra sent the sha256 of that whole read or download as if_match for you, instead of letting the server refuse BASELINE_REQUIRED. The server still compares it with the live file: if the file changed since, the answer is STALE_CONTEXT (your if_match = that sha256) and nothing is written - re-read it then. Pass if_match yourself to name another revision.";
                return line.Substring(0, at) + newA + line.Substring(at + aObj.Length);
            }
            catch
            {
                // Any exception gives the original line and no note, so this step never blocks the
                // call.
                note = null;
                return line;
            }
        }

        /// <summary>
        /// LocalEditKeys pairs a local-path key fk[0] with an inline field fk[1]. The file's
        /// bytes are written as fk[1] + "_b64" in base64, with no text decoding. The first failure
        /// returns null with err set, so a partial array is never produced.
        /// </summary>
        internal static string EditsFromLocal(string editsArr, string gid, out string err)
        {
            err = null;
            // Fast path: with no local-path key anywhere in the text, the array is returned as it
            // came.
            if (string.IsNullOrEmpty(editsArr) || editsArr.IndexOf("_from_local_path", StringComparison.Ordinal) < 0) return editsArr;
            var sb = new StringBuilder("["); int n = 0;
            foreach (string edObj in SplitTopLevelObjects(editsArr))
            {
                string eo = edObj;
                foreach (string[] fk in LocalEditKeys)
                {
                    if (TopLevelRaw(eo, fk[0]) == null) continue;
                    string rel = AgentControlBridge.TopLevelStr(eo, fk[0]) ?? "";
                    // A local-path key sent together with its inline field, plain or _b64, is
                    // refused and not merged.
                    if (TopLevelRaw(eo, fk[1]) != null || TopLevelRaw(eo, fk[1] + "_b64") != null)
                    { err = "edit #" + n + ": " + fk[0] + " takes the place of " + fk[1] + " - send one or the other. NOTHING was written."; return null; }
                    // The path is confined to this grant's transfer sandbox. The confinement error
                    // text is passed on to the caller.
                    if (!ConfineAgentIo(rel, false, gid, out string abs, out string naErr)) { err = "edit #" + n + ": " + fk[0] + ": " + naErr + " NOTHING was written."; return null; }
                    if (!File.Exists(abs)) { err = "edit #" + n + ": " + fk[0] + " '" + rel + "' was not found in the transfer sandbox (looked in: " + string.Join(", ", AgentIo.ReadLookup(rel, SandboxGrantId(gid))) + "). NOTHING was written."; return null; }
                    byte[] b;
                    try {
                        FileInfo fi = new FileInfo(abs);
                        // The size is checked before the file is read. Edit numbers in messages
                        // start at zero.
                        if (fi.Length > LocalEditTextMax) { err = "edit #" + n + ": " + fk[0] + " is " + fi.Length + " bytes, over the " + LocalEditTextMax + "-byte limit of one edit text. NOTHING was written."; return null; }
                        b = File.ReadAllBytes(abs);
                    }
                    catch (Exception e) { err = "edit #" + n + ": " + fk[0] + ": cannot read " + rel + " (" + e.Message + "). NOTHING was written."; return null; }
                    // The local key is removed first, so the edit never carries both forms.
                    eo = RemoveTopLevelKey(eo, fk[0]);
                    eo = AppendJsonFields(eo, ",\"" + fk[1] + "_b64\":\"" + Convert.ToBase64String(b) + "\"");
                }
                if (n++ > 0) sb.Append(',');
                sb.Append(eo);
            }
            return sb.Append(']').ToString();
        }
        internal static string RemoveTopLevelKey(string obj, string key)
        {   // ", \"key\":\"v\"" with the comma of the side it keeps - properly spaced or not
            // Matches an optional comma before, the key with a string value, and an optional comma
            // after. A key whose value is not a string is not matched, and obj is returned
            // unchanged.
            Match m = Regex.Match(obj ?? "", "(,\\s*)?\"" + Regex.Escape(key) + "\"\\s*:\\s*\"(?:[^\"\\\\]|\\\\.)*\"(\\s*,)?");
            if (!m.Success) return obj;
            string before = obj.Substring(0, m.Index), after = obj.Substring(m.Index + m.Length);
            bool lead = m.Groups[1].Success, trail = m.Groups[2].Success;
            // One comma is put back only when both sides had one. Example: {"a":1,"k":"v","b":2}
            // gives {"a":1,"b":2}, and {"k":"v","b":2} gives {"b":2}.
            return before + ((lead && trail) ? "," : "") + after;
        }
        internal static string WithLocalEditTexts(string tool, string line, out string err)
        {
            err = null;
            // Only edit_file and edit_files are rewritten, and only when the line contains a
            // local-path key as text.
            if ((tool != "edit_file" && tool != "edit_files") || (line ?? "").IndexOf("_from_local_path", StringComparison.Ordinal) < 0) return line;
            string p = BalancedAfter(line, "params", '{', '}');
            string aObj = p != null ? BalancedAfter(p, "arguments", '{', '}') : null;
            if (aObj == null) return line;
            string gid = JStr(aObj, "grant_id");
            string newA = aObj;
            if (tool == "edit_file")
            {
                string eArr = ExtractJsonArray(aObj, "edits");
                if (string.IsNullOrEmpty(eArr)) return line;
                string newEd = EditsFromLocal(eArr, gid, out err);
                // On error, err is set and the original line is returned, with nothing rewritten.
                if (err != null) return line;
                int i = aObj.IndexOf(eArr, StringComparison.Ordinal);
                if (i < 0) return line;
                newA = aObj.Substring(0, i) + newEd + aObj.Substring(i + eArr.Length);
            }
            else
            {
                string fArr = ExtractJsonArray(aObj, "files");
                if (string.IsNullOrEmpty(fArr)) return line;
                var sb = new StringBuilder("["); int k = 0;
                foreach (string fObj in SplitTopLevelObjects(fArr))
                {
                    string fo = fObj;
                    string eArr = ExtractJsonArray(fObj, "edits");
                    // File entries without edits are passed through unchanged.
                    if (!string.IsNullOrEmpty(eArr))
                    {
                        string newEd = EditsFromLocal(eArr, gid, out err);
                        // The message is prefixed with the zero-based file index, for example
                        // "files[2] edit #0: ...".
                        if (err != null) { err = "files[" + k + "] " + err; return line; }
                        int i = fObj.IndexOf(eArr, StringComparison.Ordinal);
                        if (i >= 0) fo = fObj.Substring(0, i) + newEd + fObj.Substring(i + eArr.Length);
                    }
                    if (k++ > 0) sb.Append(',');
                    sb.Append(fo);
                }
                int j = aObj.IndexOf(fArr, StringComparison.Ordinal);
                if (j < 0) return line;
                newA = aObj.Substring(0, j) + sb.Append(']').ToString() + aObj.Substring(j + fArr.Length);
            }
            int at = line.IndexOf(aObj, StringComparison.Ordinal);
            if (at < 0) return line;
            return line.Substring(0, at) + newA + line.Substring(at + aObj.Length);
        }

        // after a successful call: remembers the sha256 of whole reads, downloads and
        // writes, and forgets the reads of deleted or moved paths
        internal static void RecordReadsWrites(string tool, string line, string fwd, bool ok)
        {
            try
            {
                // Needs both the ok flag and a top-level ok of true in the forwarded answer.
                // GetValueOrDefault treats a missing ok as false.
                if (!ok || string.IsNullOrEmpty(fwd) || !TopLevelOk(fwd).GetValueOrDefault()) return;
                string args = _argOnly(line);
                string gid = JStr(args, "grant_id");
                string named = JStr(args, "project_name");
                // The project comes from the grant's session when there is a grant, and otherwise
                // from project_name.
                string project = gid != "" ? ProjectOfSession(gid) : named;
                if (string.IsNullOrEmpty(project)) project = named;
                if (string.IsNullOrEmpty(project)) return;
                var root = MiniJson.ParseObject(fwd);
                var data = MiniJson.Obj(root, "data") ?? root;
                string observation = MiniJson.Str(data, "session_observation");
                // A read is tied to the grant only when the server reports it as "recorded".
                // Otherwise it is stored with an empty grant, so a later write in a session still
                // receives if_match from it.
                string readGrant = gid != "" && observation.StartsWith("recorded", StringComparison.Ordinal) ? gid : "";
                if (tool == "read_file")
                {
                    // Byte-range reads are never remembered.
                    if (TopLevelRaw(args, "offset") != null || TopLevelRaw(args, "limit") != null) return;
                    bool byLines = TopLevelRaw(args, "start_line") != null || TopLevelRaw(args, "end_line") != null;
                    bool cut = TopLevelRaw(args, "max_line_len") != null || MiniJson.Num(data, "lines_truncated", 0L) > 0L || data.ContainsKey("auto_capped_lines");
                    // A ranged answer counts as a whole read only when it was asked for by lines.
                    if (!byLines && data.TryGetValue("is_range", out object isRange) && isRange is bool ranged && ranged) return;
                    if (data.ContainsKey("content_omitted")) return;
                    if ((byLines || cut) && !data.ContainsKey("content")) return;
                    // Line reads need file_sha256, the whole-file hash. Only full reads fall back
                    // to sha256.
                    if (data.ContainsKey("hash_skipped") || (byLines && MiniJson.Str(data, "file_sha256") == "")) return;
                    string sha = MiniJson.Str(data, "file_sha256");
                    if (sha == "" && !byLines) sha = MiniJson.Str(data, "sha256");
                    // The How tag records the kind of read: read_lines, read_cut or read.
                    RememberRead(project, JStr(args, "path"), sha, readGrant, byLines ? "read_lines" : cut ? "read_cut" : "read");
                    return;
                }
                if (tool == "download_path")
                {
                    List<object> files = MiniJson.Arr(data, "files");
                    if (files == null)
                    {
                        // Downloads always store the grant, whatever session_observation says. A
                        // single download has no files array and is read from the top-level
                        // fields.
                        RememberRead(project, MiniJson.Str(data, "remote_path"), MiniJson.Str(data, "sha256"), gid, "download");
                        return;
                    }
                    foreach (object fo in files)
                    {
                        var f = fo as Dictionary<string, object>;
                        if (f != null) RememberRead(project, MiniJson.Str(f, "remote_path"), MiniJson.Str(f, "sha256"), gid, "download");
                    }
                    return;
                }
                if (tool == "read_many")
                {
                    List<object> results = MiniJson.Arr(data, "results");
                    if (results == null) return;
                    foreach (object ro in results)
                    {
                        var r = ro as Dictionary<string, object>;
                        // From read_many, only ok entries without slice or omission markers are
                        // remembered.
                        if (r != null && r.TryGetValue("ok", out object rok) && rok is bool good && good
                            && !r.ContainsKey("is_slice") && !r.ContainsKey("content_omitted") && !r.ContainsKey("slice_requested"))
                            RememberRead(project, MiniJson.Str(r, "path"), MiniJson.Str(r, "sha256"), readGrant, "read");
                    }
                    return;
                }
                if (Array.IndexOf(ReadWriteTools, tool) >= 0 && gid != "")
                {
                    // dry_run is compared as raw text, so only a literal true skips recording.
                    if (TopLevelRaw(args, "dry_run") == "true") return;
                    if (tool == "edit_file")
                    {
                        // edit_file takes its path from the arguments and its hash from the
                        // answer.
                        RememberRead(project, JStr(args, "path"), MiniJson.Str(data, "sha256"), gid, "produced");
                        return;
                    }
                    // Other write tools take the path and hash from each ok result.
                    List<object> results = MiniJson.Arr(data, "results");
                    if (results == null) return;
                    foreach (object ro in results)
                    {
                        var r = ro as Dictionary<string, object>;
                        if (r != null && r.TryGetValue("ok", out object rok) && rok is bool good && good)
                            RememberRead(project, MiniJson.Str(r, "path"), MiniJson.Str(r, "sha256"), gid, "produced");
                    }
                    return;
                }
                // Deletes and moves only forget reads. A move's destination is not remembered
                // here.
                if (tool == "delete_path" || tool == "move_files")
                {
                    if (gid == "") return;
                    if (TopLevelRaw(args, "dry_run") == "true") return;
                    if (tool == "delete_path")
                    {
                        string path = JStr(args, "path");
                        if (path != "") ForgetRead(project, path);
                        // Non-string entries in paths are ignored.
                        var paths = MiniJson.Parse(ExtractJsonArray(args, "paths") ?? "") as List<object>;
                        if (paths != null)
                            foreach (object po in paths)
                            {
                                string one = po as string;
                                if (one != null) ForgetRead(project, one);
                            }
                    }
                    else
                    {
                        foreach (string mv in SplitTopLevelObjects(ExtractJsonArray(args, "moves") ?? ""))
                        {
                            string from = AgentControlBridge.TopLevelStr(mv, "from") ?? "";
                            if (from != "") ForgetRead(project, from);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception type is logged. Reads recorded before the failure stay in the
                // memory.
                McpDiag.Log("reads95: " + e.GetType().Name);
            }
        }

        internal static void ResetNotAttachedForTest()
        {
            lock (_notAttachedSaid) _notAttachedSaid.Clear();
        }

        internal static string NotAttachedNote(string project, string grant, DateTime opened, string objective)
        {
            // The opened time is left out when it is DateTime.MinValue and is otherwise shown in
            // UTC. The objective is passed through OneLine with a limit of 60.
            return "NO SESSION FOR THIS READ (said once per session): project_name only: WITHOUT a session, not the one open IN THIS CONVERSATION on " + (project ?? "").Trim()
                + " (grant_id " + grant
                + (opened != DateTime.MinValue ? ", opened " + opened.ToUniversalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC" : "")
                + (!string.IsNullOrEmpty(objective) ? ", objective: " + OneLine(objective, 60) : "")
                + "); sub-agents: never attached, not its baseline, does not keep it alive; read in full or by lines, also with cut lines since 13.2.50.2 (never a byte range): if_match of your writes. Use grant_id.";
        }
    }
}
