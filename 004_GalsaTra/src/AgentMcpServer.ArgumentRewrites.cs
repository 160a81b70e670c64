/*
 * The helpers rewrite tool-call arguments before they are forwarded: they rename alias keys, wrap
 * a single path into a list, and collect per-path hash preconditions and acknowledgement fields.
 * They also reshape a folder listing into counts only. Other helpers judge relayed answers:
 * whether a failed read may be sent again and after how long, and which notes to add for login
 * spacing, expired sessions, carried-over transfer folders and unknown project names. Session
 * state in _sessioni and _prevByProject is shared under _sessLock. Most helpers scan raw JSON text
 * by hand, and on failure they return the input unchanged, null or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra;

internal static partial class AgentMcpServer
{
    /// <summary>
    /// Rebuilds a forwarded LIST answer as one that carries counts and no names. Text that cannot
    /// be parsed gives ListDirCountOnlyUnreadable, and an answer whose ok is not literally true
    /// is passed through untouched, so errors reach the caller as they were.
    /// </summary>
    internal static string ListDirCountOnly(string fwd)
    {
        var d = MiniJson.ParseObject(fwd ?? "");
        if (d == null) return ListDirCountOnlyUnreadable;
        if (!(d.TryGetValue("ok", out var ok0) && ok0 is bool b0 && b0)) return fwd;
        var data = MiniJson.Obj(d, "data");
        if (data == null) return ListDirCountOnlyUnreadable;
        // An answer that is already count_only and carries neither files nor entries is returned
        // as is, so running the same text through twice changes nothing.
        if (data.TryGetValue("count_only", out var cov) && cov is bool cb && cb
            && !data.ContainsKey("files") && !data.ContainsKey("entries")) return fwd;
        var f = MiniJson.Arr(data, "files");
        // A total_entries sent by the server wins; -1 marks it missing, and only then is the
        // length of files used, or 0 when there is no files array either.
        var total = MiniJson.Num(data, "total_entries", -1);
        if (total < 0) total = f == null ? 0 : f.Count;
        var c = MiniJson.Obj(data, "counts");
        long d_ = 0, fi = 0, li = 0;
        // A counts object from the server is preferred. Otherwise each listed entry is classified
        // by its type, and a non-object entry or any type other than dir or link counts as a file:
        // the types dir, link, file and x give dir 1, link 1, file 2.
        if (c != null) { d_ = MiniJson.Num(c, "dir", 0); fi = MiniJson.Num(c, "file", 0); li = MiniJson.Num(c, "link", 0); }
        else if (f != null) { foreach (var e in f) { var en = e as Dictionary<string, object>; var ty = en == null ? "file" : MiniJson.Str(en, "type");
            if (ty == "dir") d_++; else if (ty == "link") li++; else fi++; } }
        var b = new System.Text.StringBuilder("{\"ok\":true,\"data\":{\"op\":\"LIST\",\"path\":").Append(MiniJson.Q(MiniJson.Str(data, "path"))).Append(",\"count_only\":true");
        b.Append(",\"total_entries\":").Append(total).Append(",\"counts\":{\"dir\":").Append(d_).Append(",\"file\":").Append(fi).Append(",\"link\":").Append(li).Append("}");
        // With total_entries 500 and only 200 entries counted, 200 < 500 sets counts_partial and
        // adds the PARTIAL sentence to the note; a counts object that sums below the total
        // triggers it the same way.
        var counted = d_ + fi + li; var partial = counted < total;
        if (partial) b.Append(",\"counts_partial\":true");
        // matched is copied only when the answer carries name_glob, and it defaults to 0.
        if (data.ContainsKey("name_glob")) b.Append(",\"name_glob\":").Append(MiniJson.Q(MiniJson.Str(data, "name_glob"))).Append(",\"matched\":").Append(MiniJson.Num(data, "matched", 0));
        // -1 marks changed_recently and sidecars as absent, so a real 0 is still written.
        var cr = MiniJson.Num(data, "changed_recently", -1);
        if (cr >= 0) b.Append(",\"changed_recently\":").Append(cr);
        var sc = MiniJson.Num(data, "sidecars", -1); if (sc >= 0) b.Append(",\"sidecars\":").Append(sc);
        var warn = MiniJson.Str(data, "warning"); if (warn != "") b.Append(",\"warning\":").Append(MiniJson.Q(warn));
        b.Append(",\"count_only_note\":").Append(MiniJson.Q("count_only: the counts of this folder and no name at all (no files, no entries, no sidecar_of). total_entries counts every entry" + (data.ContainsKey("name_glob") ? "; matched counts those whose name matches name_glob" : "") + ". Without count_only the same call lists the names." + (partial ? " PARTIAL: counts by type cover only the entries the listing returned, not all " + total + " (counts_partial:true); total_entries is the whole folder." : "")));
        return b.Append("}}").ToString();
    }

    /// <summary>
    /// Renames the first top-level key equal to from and keeps the value text byte for byte. It
    /// returns null on empty input or when no such key is found. Strings and escapes are tracked by
    /// hand, so braces, commas and colons inside strings never change the depth or end a key.
    /// </summary>
    internal static string RenameTopLevelKey(string obj, string from, string to)
    {
        if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(from)) return null;
        int depth = 0, start = 0; bool inStr = false, esc = false;
        var sb = new System.Text.StringBuilder();
        string key = null; int keyStart = -1, valEnd = -1; // key = last string whose closing quote we just passed
        for (int i = 0; i < obj.Length; i++) {
            char ch = obj[i];
            // Inside a string an escaped character is kept without its backslash, so key holds the
            // unescaped name that is compared with from. keyStart and valEnd are the indexes of
            // the opening and closing quotes of the span that gets replaced.
            if (inStr) { if (esc) { sb.Append(ch); esc = false; continue; } if (ch == '\\') { esc = true; continue; } if (ch == '"') { inStr = false; key = sb.ToString(); keyStart = start; valEnd = i; } else sb.Append(ch); continue; }
            if (ch == '"') { inStr = true; sb.Length = 0; start = i; continue; }
            if (ch == '[' || ch == '{') { depth++; key = null; continue; }
            if (ch == ']' || ch == '}') { depth--; key = null; continue; }
            if (ch == ':') {
                // A string counts as a key only when a colon follows it at depth 1. Any other
                // character after the string clears key first, so a string value such as
                // "x":"file" is never renamed.
                if (depth == 1 && key == from && keyStart >= 0)
                    return obj.Substring(0, keyStart) + "\"" + JEsc(to) + "\"" + obj.Substring(valEnd + 1);
                key = null; continue;
            }
            if (ch == ',') { key = null; continue; }
            if (!char.IsWhiteSpace(ch)) key = null; // a value follows: the key is no longer the next string
        }
        return null;
    }

    /// <summary>
    /// Rewrites a tool-call line so that alias argument names become the names the tool's schema
    /// allows, and sets note to a sentence listing the renames, or leaves it null. Any exception
    /// returns the original line with no note.
    /// </summary>
    internal static string ApplyParamAliases(string line, HashSet<string> allow, out string note)
    {
        note = null;
        try {
            if (allow == null || allow.Count == 0) return line; // schema not known yet: do not touch anything
            var pRaw = BalancedAfter(line, "params", '{', '}');
            var argsRaw = pRaw == null ? null : BalancedAfter(pRaw, "arguments", '{', '}');
            if (argsRaw == null) return line;
            var present = new HashSet<string>(TopLevelKeys(argsRaw), StringComparer.Ordinal);
            var args = argsRaw; var renames = new List<string>();
            foreach (var pr in ParamAliasPairs) {
                // A pair applies only when the alias is present and the real name is not, the
                // alias is not itself allowed and the real name is. So an argument the schema
                // knows is never renamed, and an existing value is never overwritten.
                if (present.Contains(pr[0]) && !present.Contains(pr[1]) && !allow.Contains(pr[0]) && allow.Contains(pr[1])) {
                    var na = RenameTopLevelKey(args, pr[0], pr[1]);
                    if (na != null) {
                        // A paths or slices value must also pass ParamAliasValue. When that
                        // refuses it, this pair is skipped and the next pair works on the text as
                        // it was before.
                        if (pr[1] == "paths" || pr[1] == "slices") { na = ParamAliasValue(na, pr[1]); if (na == null) continue; }
                        args = na; present.Remove(pr[0]); present.Add(pr[1]); renames.Add("'" + pr[0] + "' as '" + pr[1] + "'");
                    }
                }
            }
            if (renames.Count == 0) return line;
            // The rewritten arguments replace the first exact occurrence of the original arguments
            // text in the line; if that text is not found, the line is kept and note stays null.
            var oldRaw = argsRaw; var idx = line.IndexOf(oldRaw, StringComparison.Ordinal);
            if (idx < 0) return line;
            note = "GalsaTra read " + string.Join(" and ", renames.ToArray()) + " - the name this tool uses. Same meaning, nothing else changed.";
            return line.Substring(0, idx) + args + line.Substring(idx + oldRaw.Length);
        } catch { note = null; return line; }
    }

    /// <summary>
    /// Checks and reshapes the value of a key that has just been renamed; null tells the caller to
    /// drop the rename.
    /// </summary>
    internal static string ParamAliasValue(string args, string key)
    {
        try {
            var d = MiniJson.ParseObject(args);
            if (d == null || !d.ContainsKey(key)) return null;
            var v = d[key]; var list = v as List<object>;
            if (key == "paths" || key == "slices")
            {
                // A paths or slices value sent as JSON text inside a string is decoded first, and
                // the object is parsed again from the decoded arguments.
                bool wasString; var decoded = AgentMcpFolderDownload.DecodeJsonTextArg(args, key, out wasString);
                if (wasString)
                {
                    args = decoded; d = MiniJson.ParseObject(args);
                    if (d == null || !d.ContainsKey(key)) return null;
                    v = d[key]; list = v as List<object>;
                }
            }
            if (key == "paths")
            {
                // A single string path is wrapped into a one-element array by replacing its raw
                // text, so "paths":"a.txt" becomes "paths":["a.txt"].
                if (v is string) { var raw0 = TopLevelRaw(args, key); if (raw0 == null) return null; return ReplaceTopLevelValue(args, key, raw0, "[" + raw0 + "]"); }
                // A paths list must be non-empty and hold only strings; a slices list below must
                // be non-empty and hold only objects.
                if (list == null || list.Count == 0) return null;
                foreach (var x in list) if (!(x is string)) return null;
                return args;
            }
            if (key == "slices")
            {
                if (list == null || list.Count == 0) return null;
                foreach (var x in list) { if (!(x is Dictionary<string, object>)) return null; }
                return args;
            }
            // Any other key is returned without checks.
            return args;
        } catch { return null; }
    }
    /// <summary>
    /// Replaces the first raw value text that follows the first occurrence of the quoted key. Only
    /// whitespace and a colon may stand between them, otherwise null, so an equal text further on
    /// in the arguments is not replaced.
    /// </summary>
    static string ReplaceTopLevelValue(string args, string key, string raw, string nuovo)
    {
        var k = "\"" + key + "\""; var i = args.IndexOf(k, StringComparison.Ordinal); if (i < 0) return null;
        var j = args.IndexOf(raw, i + k.Length, StringComparison.Ordinal); if (j < 0) return null;
        if (args.Substring(i + k.Length, j - i - k.Length).Trim() != ":") return null;
        return args.Substring(0, j) + nuovo + args.Substring(j + raw.Length);
    }

    /// <summary>
    /// Gives the project of the session that SessFor finds for the line, or an empty string when
    /// there is no session or no project.
    /// </summary>
    internal static string DbProjectFromGrant(string line) { var s = SessFor(line); return s == null ? "" : s.Project ?? ""; }

    /// <summary>
    /// Normalises a path used as a precondition key: JSON-escaped slashes are undone, backslashes
    /// become forward slashes, and leading slashes are stripped, so /site/a.php and \site\a.php
    /// both become site/a.php.
    /// </summary>
    internal static string PreWriteNormPath(string p)
    {
        if (string.IsNullOrEmpty(p)) return "";
        var s = p.Replace("\\/", "/").Replace("\\\\", "\\").Replace('\\', '/').Trim();
        while (s.Length > 0 && s[0] == '/') s = s.Substring(1);
        return s;
    }

    /// <summary>
    /// Collects the if_match hash that the agent sent for each target path a write tool will touch.
    /// The result is one JSON object from path to hash in first-seen order, or an empty string when
    /// nothing applies or the arguments cannot be read.
    /// </summary>
    internal static string PreWriteIfMatchJson(string tool, string args)
    {
        var order = new List<string>(); var map = new Dictionary<string, string>(StringComparer.Ordinal);
        Action<string, string> add = (p, sha) => {
            var np = PreWriteNormPath(p); var s = (sha ?? "").Trim();
            // Only a value that _sha256Lower matches, or the word absent, is kept; blank paths and
            // other values are dropped without error. A repeated path keeps its first position,
            // but the last hash wins.
            if (np == "" || (!_sha256Lower.IsMatch(s) && s != "absent")) return;
            if (!map.ContainsKey(np)) order.Add(np); map[np] = s;
        };
        try {
            var a = args ?? "";
            Func<string, string, string> S = (o, k) => AgentControlBridge.TopLevelStr(o, k) ?? "";
            switch (tool) {
                // Single-file tools are checked on their path; copy_file and move_files are
                // checked on the destination, to.
                case "write_file": case "edit_file": case "restore_version":
                    add(S(a, "path"), S(a, "if_match")); break;
                case "copy_file":
                    add(S(a, "to"), S(a, "if_match"));
                    foreach (var o in SplitTopLevelObjects(ExtractJsonArray(a, "files"))) add(S(o, "to"), S(o, "if_match")); break;
                case "edit_files": case "write_files":
                    foreach (var o in SplitTopLevelObjects(ExtractJsonArray(a, "files"))) add(S(o, "path"), S(o, "if_match")); break;
                case "move_files":
                    foreach (var o in SplitTopLevelObjects(ExtractJsonArray(a, "moves"))) add(S(o, "to"), S(o, "if_match")); break;
                case "upload_path": {
                    var arr = ExtractJsonArray(a, "files");
                    // With a files array, each entry's remote_path is used, falling back to path;
                    // without the array, the top-level fields are read the same way.
                    if (!string.IsNullOrEmpty(arr)) foreach (var o in SplitTopLevelObjects(arr)) { var tp = S(o, "remote_path"); if (tp == "") tp = S(o, "path"); add(tp, S(o, "if_match")); }
                    else { var tp = S(a, "remote_path"); if (tp == "") tp = S(a, "path"); add(tp, S(a, "if_match")); } break; }
                case "delete_path": {
                    var m = DeleteIfMatchJson(a, S(a, "path"), ExtractJsonArray(a, "paths"));
                    // DeleteIfMatchJson already returns a path-to-hash object; its results empty
                    // and ! add nothing, and every other pair goes through the same filter as the
                    // other tools.
                    if (m != "" && m != "!") { var d = MiniJson.ParseObject(m); if (d != null) foreach (var kv in d) add(kv.Key, kv.Value as string); } break; }
            }
        } catch { return ""; }
        if (order.Count == 0) return "";
        var sb = new System.Text.StringBuilder("{");
        // Two kept paths give for example {"a.php":"absent","b/c.php":"<hash>"}.
        for (int i = 0; i < order.Count; i++) { if (i > 0) sb.Append(","); sb.Append(MiniJson.Q(order[i])).Append(":").Append(MiniJson.Q(map[order[i]])); }
        return sb.Append("}").ToString();
    }

    /// <summary>
    /// Turns each key of WriteAckKeys found at the top level into a comma-led JSON field fragment,
    /// meant for appending to a forwarded request. A missing key or a null value is skipped; a
    /// malformed value sets err to the key's hint and returns an empty string.
    /// </summary>
    internal static string WriteAckJson(string args, out string err)
    {
        err = null;
        var sb = new System.Text.StringBuilder();
        foreach (var key in WriteAckKeys) {
            var raw = TopLevelRaw(args ?? "", key);
            if (raw == null) continue;
            raw = raw.Trim();
            if (raw == "null") continue;
            var hint = key == "over_change"
                ? "over_change is the sha256 that the CHANGED_UNDER_YOU refusal names (a string), or an object {\"path\":\"sha256\"} when the call writes several files."
                : "hold_override is the reason why the change cannot wait (a string), or an object {\"path\":\"reason\"} when the call writes several files.";
            if (raw.Length > 0 && raw[0] == '"') {
                var s = MiniJson.Parse(raw) as string;
                if (s == null) { err = hint + " Nothing was sent."; return ""; }
                // The string form is trimmed, and a blank string adds no field.
                if (s.Trim() != "") sb.Append(",\"").Append(key).Append("\":").Append(MiniJson.Q(s.Trim()));
            } else if (raw.Length > 0 && raw[0] == '{') {
                var o = MiniJson.ParseObject(raw);
                if (o == null) { err = hint + " Nothing was sent."; return ""; }
                var ob = new System.Text.StringBuilder("{"); int n = 0;
                foreach (var kv in o) {
                    var v = kv.Value as string;
                    // The object form maps a path to a string. One non-string value rejects the
                    // whole call, and an empty object adds no field.
                    if (v == null) { err = hint + " The value for '" + kv.Key + "' is not a string. Nothing was sent."; return ""; }
                    if (n++ > 0) ob.Append(",");
                    ob.Append(MiniJson.Q(kv.Key)).Append(":").Append(MiniJson.Q(v.Trim()));
                }
                if (n > 0) sb.Append(",\"").Append(key).Append("\":").Append(ob.Append("}").ToString());
            } else { err = hint + " Nothing was sent."; return ""; }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inserts a comma-led field fragment before the closing brace of an object text. On an empty
    /// object the leading comma is dropped, so {} plus ,"a":1 gives {"a":1}. Text that does not end
    /// in } after trimming is returned unchanged.
    /// </summary>
    internal static string AppendJsonFields(string obj, string fields)
    {
        if (string.IsNullOrEmpty(fields)) return obj;
        var t = (obj ?? "").TrimEnd();
        if (t.Length < 2 || t[t.Length - 1] != '}') return obj;
        var head = t.Substring(0, t.Length - 1);
        var emptyObj = head.TrimEnd().EndsWith("{", StringComparison.Ordinal);
        return head + (emptyObj && fields.StartsWith(",", StringComparison.Ordinal) ? fields.Substring(1) : fields) + "}";
    }

    /// <summary>
    /// Builds the note for a call that was stopped by login spacing: the who note from
    /// PacerWhoLine, plus, when galsatra_resent is above 0, how often the call was resent and how
    /// long it waited in all.
    /// </summary>
    internal static string PacerWhoNote(string fwd)
    {
        var who = PacerWhoLine(fwd);
        var rm = System.Text.RegularExpressions.Regex.Match(fwd ?? "", "\"galsatra_resent\"\\s*:\\s*([0-9]{1,3})");
        if (!rm.Success || rm.Groups[1].Value == "0") return who;
        var wm = System.Text.RegularExpressions.Regex.Match(fwd ?? "", "\"galsatra_waited_ms\"\\s*:\\s*([0-9]{1,7})");
        // Waited milliseconds round up to whole seconds: 2500 gives 3 and 1 gives 1, while 0 or a
        // missing field leaves the wait phrase out.
        var secs = wm.Success ? (int.Parse(wm.Groups[1].Value, CultureInfo.InvariantCulture) + 999) / 1000 : 0;
        var msg = "GalsaTra ALREADY sent this call again " + rm.Groups[1].Value + (rm.Groups[1].Value == "1" ? " time" : " times") + (secs > 0 ? ", waiting " + secs + " s in all," : "")
            + " and the login spacing was still in the way: nothing was written (the call never connected). Send it once more in a few seconds; if it keeps coming back, the FTP account is busy with a long series of other logins: wait a minute before the next try.";
        // Without a who note, the message gets its own heading instead.
        return who != null ? who + " " + msg : "FTP LOGIN SPACING: " + msg;
    }

    /// <summary>
    /// Only an answer marked ERR_FTP_BUSY or ftp_login_pace_backoff, with an other_login value made
    /// of lowercase letters and underscores, gets a note; an unknown value returns null.
    /// </summary>
    internal static string PacerWhoLine(string fwd)
    {
        var a = fwd ?? "";
        if (a.IndexOf("ERR_FTP_BUSY", StringComparison.Ordinal) < 0 && a.IndexOf("ftp_login_pace_backoff", StringComparison.Ordinal) < 0) return null;
        var m = System.Text.RegularExpressions.Regex.Match(a, "\"other_login\"\\s*:\\s*\"([a-z_]+)\"");
        if (!m.Success) return null;
        switch (m.Groups[1].Value) {
            case "other_person":
                return "WHO MADE THE OTHER LOGIN: another PERSON's session on this project (the FTP account of this hosting is shared). This spacing is NOT caused by your calls, and batching yours will not prevent it: wait retry_after_seconds and send the same call again. GalsaTra already waited and retried for you where it was safe.";
            case "other_session_same_person":
                return "WHO MADE THE OTHER LOGIN: another session of the SAME person (another agent or conversation of your user on this project). Not this session's own burst: wait retry_after_seconds and send the same call again; if those sessions are yours to coordinate, have them read with read_many and write with one write_batch.";
            case "same_session":
                return "WHO MADE THE OTHER LOGIN: THIS session's own previous call, less than 3 s earlier. You are bursting: do the reads first in ONE read_many, then ONE write_batch, never a read and a write at the same time.";
            default:
                return null;
        }
    }

    /// <summary>
    /// A read may be resent only when the tool is in IdempotentReadTools and the status is 502 or
    /// 503. Bodies that report OUTCOME_UNKNOWN, BRIDGE_NOT_RESPONDING or SESSION_EXPIRED are never
    /// resent.
    /// </summary>
    internal static bool TransientReadRetryable(string tool, int status, string body)
    {
        if (Array.IndexOf(IdempotentReadTools, tool ?? "") < 0) return false;
        if (status != 502 && status != 503) return false;
        var a = body ?? "";
        if (a.IndexOf("OUTCOME_UNKNOWN", StringComparison.Ordinal) >= 0 || a.IndexOf("BRIDGE_NOT_RESPONDING", StringComparison.Ordinal) >= 0 || a.IndexOf("SESSION_EXPIRED", StringComparison.Ordinal) >= 0) return false;
        // A body that is not JSON counts as retryable. A JSON body needs a transient or relay
        // transport marker, or an upstream_status of exactly 0, 502, 503 or 504; the word boundary
        // keeps 5030 from matching.
        if (!AgentControlBridge.LooksJson(a)) return true;
        if (a.IndexOf("\"transient\":true", StringComparison.Ordinal) >= 0 || a.IndexOf("\"relay\":\"transport\"", StringComparison.Ordinal) >= 0 || a.IndexOf("relay_transport", StringComparison.Ordinal) >= 0) return true;
        return System.Text.RegularExpressions.Regex.IsMatch(a, "\"upstream_status\"\\s*:\\s*(0|502|503|504)\\b");
    }

    /// <summary>
    /// retry_after_seconds is used only from 1 to 5: 4 gives 4000 ms, while a missing value, 0 or
    /// 30 all give 3000.
    /// </summary>
    internal static int ReadRetryWaitMs(string body)
    {
        var s = JInt(body ?? "", "retry_after_seconds", -1);
        if (s < 1 || s > 5) return 3000;
        return s * 1000;
    }

    /// <summary>
    /// Adds extra properties to two tool schemas already written into sb, so it has to run after
    /// those tool entries are present.
    /// </summary>
    static void SchemaExtras(System.Text.StringBuilder sb)
    {
        AddSchemaProp(sb, "open_project", "\"mode\":{\"type\":\"string\",\"enum\":[\"work\",\"talk\"],\"description\":\"" + JEsc(OpenModeDescription) + "\"}");
        AddSchemaProp(sb, "keep_session_alive", "\"minutes\":{\"type\":\"integer\",\"minimum\":1,\"maximum\":120,\"description\":\"" + JEsc(KeepAliveMinutesDescription) + "\"},\"reason\":{\"type\":\"string\",\"description\":\"" + JEsc(KeepAliveReasonDescription) + "\"}");
    }

    /// <summary>
    /// Finds the last tool entry with this name, then its properties object, and inserts props just
    /// before that object's closing brace, with a comma unless the object is empty. The brace scan
    /// skips strings and escapes, so braces inside descriptions do not end it early. If either
    /// anchor is missing, sb is left unchanged.
    /// </summary>
    internal static void AddSchemaProp(System.Text.StringBuilder sb, string tool, string props)
    {
        var s = sb.ToString(); var ti = s.LastIndexOf("{\"name\":\"" + tool + "\"", StringComparison.Ordinal);
        if (ti < 0) return;
        var pi = s.IndexOf("\"properties\":{", ti, StringComparison.Ordinal);
        if (pi < 0) return;
        var start = pi + "\"properties\":".Length;
        int depth = 0, end = -1; bool inStr = false, esc = false;
        for (int i = start; i < s.Length; i++) { char c = s[i];
            if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
            if (c == '"') { inStr = true; continue; }
            if (c == '{') { depth++; continue; }
            if (c == '}') { depth--; if (depth == 0) { end = i; break; } continue; } }
        if (end < 0) return;
        var empty = s.Substring(start + 1, end - start - 1).Trim().Length == 0;
        sb.Insert(end, (empty ? "" : ",") + props);
    }

    /// <summary>
    /// Reads the open_project mode. It gives an empty string when mode is absent, null or an empty
    /// string, and work or talk after trimming and ignoring case. It gives null for a non-string
    /// value or any other word.
    /// </summary>
    internal static string OpenMode(string args)
    {
        var raw = TopLevelRaw(args ?? "", "mode");
        if (raw == null || raw == "null") return "";
        var s = (AgentControlBridge.TopLevelStr(args ?? "", "mode") ?? "").Trim().ToLowerInvariant();
        if (!raw.StartsWith("\"", StringComparison.Ordinal)) return null; // wrong type: not a string
        if (s == "" || s == "work") return s;
        return s == "talk" ? "talk" : null;
    }

    /// <summary>
    /// A line counts as a talk session only if it carries a grant_id and the session SessFor finds
    /// has Talk set; any exception counts as not talk.
    /// </summary>
    static bool IsTalkSession(string line)
    {
        try { if (JStr(_argOnly(line), "grant_id") == "") return false;
              var s = SessFor(line); return s != null && s.Talk; } catch { return false; }
    }

    /// <summary>
    /// The grant_id must be agt_ followed by 32 lowercase hex digits, and an id that is not in
    /// _sessioni changes nothing.
    /// </summary>
    static void MarkTalkSession(string fwd)
    {
        var m = System.Text.RegularExpressions.Regex.Match(fwd ?? "", @"""grant_id""\s*:\s*""(agt_[0-9a-f]{32})""");
        if (!m.Success) return;
        lock (_sessLock) { if (_sessioni.TryGetValue(m.Groups[1].Value, out var s)) s.Talk = true; }
    }

    internal static void MarkTalkSessionForTest(string fwd) { MarkTalkSession(fwd); }

    /// <summary>
    /// Among sessions that are not talk sessions, picks the most recently opened one whose project
    /// matches ignoring case, or null when there is none; the whole scan runs under _sessLock.
    /// </summary>
    static McpSess SessForProjectWork(string project)
    {
        McpSess best = null;
        lock (_sessLock) foreach (var kv in _sessioni.Values) { if (kv.Talk) continue;
            if (string.Equals(kv.Project, project ?? "", StringComparison.OrdinalIgnoreCase) && (best == null || kv.Opened > best.Opened)) best = kv; }
        return best;
    }

    /// <summary>
    /// Stores prima for the project under its trimmed lowercase name, or removes that entry when
    /// prima is empty.
    /// </summary>
    static void KeepPreviousAfterTalk(string project, string prima)
    {
        if (string.IsNullOrEmpty(project)) return;
        var k = project.Trim().ToLowerInvariant();
        lock (_sessLock) { if (string.IsNullOrEmpty(prima)) _prevByProject.Remove(k); else _prevByProject[k] = prima; }
    }

    /// <summary>
    /// fetch_url counts as sending a body for any method other than GET or HEAD, even with no body.
    /// For GET, HEAD or no method, it counts only when body is non-empty.
    /// </summary>
    internal static bool FetchWithBody(string tool, string line)
    {
        if (tool != "fetch_url") return false;
        var a = _argOnly(line) ?? "";
        var m = (AgentControlBridge.TopLevelStr(a, "method") ?? "").Trim().ToUpperInvariant();
        if (m == "" || m == "GET" || m == "HEAD") return (AgentControlBridge.TopLevelStr(a, "body") ?? "") != "";
        return true;
    }

    /// <summary>
    /// Validates the optional long wait for keep_session_alive and returns it as a comma-led
    /// fragment. An empty result with err still null means no long wait was asked for.
    /// </summary>
    internal static string KeepAliveWaitJson(string args, out string err)
    {
        err = null;
        var minRaw = TopLevelRaw(args ?? "", "minutes");
        var reason = (AgentControlBridge.TopLevelStr(args ?? "", "reason") ?? "").Trim();
        if (minRaw == null || minRaw == "null") {
            // A reason without minutes is an error; with both left out, there is no error.
            if (reason != "") err = "reason goes with minutes: pass minutes (1 to 120) for one long wait, or leave both out.";
            return "";
        }
        int m;
        // NumberStyles.None accepts only plain digits, so -5, +5, 5.0 and the quoted string "5"
        // are all refused, as is any number outside 1 to 120.
        if (!int.TryParse(minRaw, NumberStyles.None, CultureInfo.InvariantCulture, out m) || m < 1 || m > 120) {
            err = "minutes must be a whole number from 1 to 120 (a long wait, at most twice per session).";
            return "";
        }
        // The trimmed reason must be 10 to 300 characters long, and it is escaped with JEsc before
        // it goes into the fragment.
        if (reason.Length < 10 || reason.Length > 300) {
            err = "a long wait needs reason: what you are waiting for (10 to 300 characters). It is recorded with the session.";
            return "";
        }
        return ",\"minutes\":" + m + ",\"reason\":\"" + JEsc(reason) + "\"";
    }

    /// <summary>
    /// Words the agent_io_recovered object of a forwarded answer as a note about files moved over
    /// from an earlier session's transfer folder. It returns null when the object is absent,
    /// reports no files or cannot be read.
    /// </summary>
    internal static string AgentIoRecoveredText(string fwd)
    {
        try {
            var o = BalancedAfter(fwd ?? "", "agent_io_recovered", '{', '}');
            if (o == null) return null;
            var files = JInt(o, "files", 0);
            if (files <= 0) return null;
            var fromGrant = JStr(o, "from_grant_id");
            var folder = JStr(o, "folder");
            var how = JStr(o, "how");
            var ex = new List<string>();
            // At most five example names are taken, each a JSON string of 1 to 200 characters, and
            // only doubled backslashes are unescaped. With files 8 and three examples, the list
            // ends in "and 5 more".
            foreach (System.Text.RegularExpressions.Match em in System.Text.RegularExpressions.Regex.Matches(ExtractJsonArray(o, "examples") ?? "", "\"((?:[^\"\\\\]|\\\\.){1,200})\"")) {
                if (ex.Count >= 5) break;
                ex.Add(em.Groups[1].Value.Replace("\\\\", "\\"));
            }
            return "TRANSFER FOLDER CARRIED OVER: " + files + " file(s) that your previous session on this project" + (fromGrant != "" ? " (" + fromGrant + ")" : "") + (how == "continued" ? " (the one this session continues)" : " (expired)")
                + " had in its transfer folder are now in this session's folder" + (folder != "" ? " (" + folder + ")" : "") + (ex.Count > 0 ? ": " + string.Join(", ", ex.ToArray()) + (files > ex.Count ? " and " + (files - ex.Count) + " more" : "") : "")
                + ". Relative local_path names work as before; " + (o.IndexOf("\"old_folder_left\":true", StringComparison.Ordinal) >= 0 ? "some files could not be moved (a file with the same name was already in the new folder, or a link) and stayed in the old folder." : "the old folder is gone.");
        } catch { return null; }
    }

    /// <summary>
    /// Asks the server about a project name and words a hint when the name is unknown. A test hook
    /// can answer instead of the server; when only ForwardHookForTest is set, the method gives
    /// null. _fwdCapMs is set to 15000 for this one request and restored in finally, even if
    /// Forward throws.
    /// </summary>
    static string PolicyNameNote(string pn)
    {
        try {
            var hk = ProjectCheckHookForTest;
            string body;
            if (hk != null) body = hk(pn).Value;
            else {
                if (ForwardHookForTest != null) return null;
                var popA = _fwdCapMs; _fwdCapMs = 15000;
                try { bool b; body = Forward("GET", "/mcp/bridge/project_check?name=" + Uri.EscapeDataString(pn ?? ""), null, out b); }
                finally { _fwdCapMs = popA; }
            }
            return PolicyNameNoteFrom(pn, body);
        } catch { return null; }
    }

    /// <summary>
    /// A hint comes only for a PROJECT_NOT_FOUND error. A similar name of up to 256 characters
    /// between single quotes in the reason text is quoted back.
    /// </summary>
    internal static string PolicyNameNoteFrom(string pn, string body)
    {
        if (string.IsNullOrEmpty(body) || (AgentControlBridge.TopLevelStr(body, "error") ?? "") != "PROJECT_NOT_FOUND") return null;
        var mm = System.Text.RegularExpressions.Regex.Match(JStr(body, "reason") ?? "", "similar name: '([^']{1,256})'");
        return "with the RIGHT project_name: '" + pn + "' is not a project your GalsaTra account can open" + (mm.Success ? " (one of your projects has a similar name: '" + mm.Groups[1].Value + "')" : "")
            + "; names are matched exactly and list_projects gives them. Send open_project again with the right project_name, the same changelog and policy_ack:true.";
    }

    /// <summary>
    /// Puts the name hint into the policy gate text right after its fixed first sentence. If
    /// PolicyGateText does not start with that sentence, StaleGap goes between the hint and the
    /// whole text.
    /// </summary>
    internal static string PolicyGateTextWith(string nameNote)
    {
        var fr = PolicyGateText;
        var anchor = "Not an error: read the policy below, then call open_project again with policy_ack:true (same project_name and changelog).";
        if (!fr.StartsWith(anchor, StringComparison.Ordinal))
            return "Not an error: read the policy below, then call open_project again with policy_ack:true - " + nameNote + StaleGap + fr;
        return "Not an error: read the policy below, then call open_project again with policy_ack:true - " + nameNote + fr.Substring(anchor.Length);
    }

    /// <summary>
    /// Replaces the answer of any tool except open_project, finish_session and list_projects with a
    /// fixed explanation when one of the four expired-session codes appears. Any other code gives
    /// null, and fetch_url gets its own text.
    /// </summary>
    internal static string SessionExpiredText(string tool, string fwd)
    {
        if (tool == "open_project" || tool == "finish_session" || tool == "list_projects") return null;
        var a = fwd ?? "";
        // The error field is read first, and the code field is used only when error is empty.
        var code = JStr(a, "error"); if (code == "") code = JStr(a, "code");
        bool expired = code == "SESSION_EXPIRED" || code == "SESSION_NOT_ACTIVE" || code == "ERR_CAPABILITY_INVALID" || code == "ERR_SESSION_NOT_ACTIVE";
        if (!expired) return null; // any other reason: keep whatever the tool returned
        if (tool == "fetch_url") return FetchSessionExpired;
        return "SESSION_EXPIRED - this agent session is no longer active on the GalsaTra server (it expired after a long time without calls, or it was ended or revoked), so it can no longer write. Nothing was done by this call. An ended session cannot be resumed: call open_project again on the same project for a NEW session and use its new grant_id (continue_session:true only continues a session that is still alive; on this one it is refused and a new session is opened). Your earlier session's work stays recorded, and the new open_project shows it. Reads work with project_name alone, no session. If it EXPIRED, GalsaTra keeps its transfer folder for 60 minutes, and the next open_project on the same project in this conversation moves its files into the new session's folder (the answer says how many); a session that was finished or revoked took its folder with it: download again what you still need. Next time, while you wait without making calls (sub-agents, a person), call keep_session_alive at least every 30 minutes, or once with minutes and a reason for a wait of up to 120 minutes.";
    }

    /// <summary>
    /// The two-argument form passes false as the third argument of the overload.
    /// </summary>
    internal static string SessionTimeNote(int secondsLeft, string folder)
    {
        return SessionTimeNote(secondsLeft, folder, false);
    }
}
