/*
 * Builds the text an agent sees around writes, tool lists, preflight answers and downloads,
 * working mostly on raw JSON text through string searches and regular expressions rather than a
 * full parse. WriteSafetyNote turns refusal codes found in a write answer into one sentence and
 * hands off to WriteSafetyNoteLater for further remedies. IsSignificantWrite and WritePaths tell
 * which tools write and which paths a write names. ToolsDiffJson reduces two tool lists with
 * ToolSignature and reports what differs. CompactPreflight and PreflightServerOmissions shorten or
 * summarise preflight answers. DownloadSaveOne checks a fetched file's size and hash, using
 * ReadWasRedacted and RedactedDownloadFields, before it writes anything to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;


namespace GalsaTra;

internal static partial class AgentMcpServer
{
    // Turns the write-safety codes found in a write answer into one explanatory sentence, or null
    // when the answer carries none of them.
    internal static string WriteSafetyNote(string body)
    {
        // A null or empty answer carries no codes, so no note is built.
        if (string.IsNullOrEmpty(body)) return null;
        var found = new List<string>();
        // A code counts only as a quoted JSON string, so a code that appears unquoted in prose is
        // ignored, and the ordinal search is case-sensitive. Codes are listed in the order of the
        // first list and then the second; a code present in both lists would be added twice.
        foreach (string code in WriteSafetyCodes)
            if (body.IndexOf("\"" + code + "\"", StringComparison.Ordinal) >= 0) found.Add(code);
        foreach (string code in WriteSafetyCodesLater)
            if (body.IndexOf("\"" + code + "\"", StringComparison.Ordinal) >= 0) found.Add(code);
        // Without any code there is nothing to explain, and the later remedies are skipped too.
        if (found.Count == 0) return null;
        var note = new StringBuilder("GALSATRA WRITE SAFETY: this answer contains ").Append(string.Join(", ", found.ToArray()))
            .Append(". For every path that carries one of these codes NOTHING was written (or deleted/moved).");
        // These remedies depend on the code having been collected from the two lists, so a code
        // that neither list contains gets no sentence here.
        if (found.Contains("BASELINE_REQUIRED"))
            note.Append(" BASELINE_REQUIRED = read that file in this session first (read_file / read_many whole-file, or stat_many with want_sha256, with your grant_id) or pass if_match;");
        if (found.Contains("STALE_CONTEXT"))
            note.Append(" STALE_CONTEXT = the live file is not the one you read: re-read it and redo your change on the live content;");
        if (found.Contains("OUT_OF_BAND_DRIFT"))
            note.Append(" OUT_OF_BAND_DRIFT = the hosting was changed outside GalsaTra: that change must be imported or restored before you overwrite it;");
        if (found.Contains("WRITE_IN_PROGRESS") || found.Contains("LIVE_STATE_UNKNOWN"))
            note.Append(" WRITE_IN_PROGRESS / LIVE_STATE_UNKNOWN = retry shortly;");
        // WriteSafetyNoteLater searches the body itself, not the found list, so its remedies
        // follow from the answer's text alone. It is only reached once at least one listed code
        // was found.
        return note.Append(" Re-send only those paths.").Append(WriteSafetyNoteLater(body)).ToString();
    }

    // The remedies for the later codes (and the ranged-read baseline hint), appended to the note above.
    internal static string WriteSafetyNoteLater(string body)
    {
        // Returns "" rather than null so the Append in WriteSafetyNote adds nothing.
        if (string.IsNullOrEmpty(body)) return "";
        var more = new StringBuilder();
        // Each check is independent, so several remedies can be appended, always in this order.
        if (body.IndexOf("\"CHANGED_UNDER_YOU\"", StringComparison.Ordinal) >= 0)
            more.Append(" CHANGED_UNDER_YOU = someone else changed that file while your session was open (a colleague, another session or the site itself). Since the GalsaTra server of 08/11/2026 the read that FINDS the change tells you in its own answer (changed_under_you, code CHANGED_UNDER_YOU_NOTICE, files [{path, from_sha256, to_sha256}]); that notice, or this refusal, is GalsaTra telling you. What it asks: read what they changed (file_versions on that path; after a stat, read_file of the WHOLE file), re-apply your change on the CURRENT content and KEEP their modifications (merge, do not overwrite them), then write with if_match = the file's CURRENT sha256 (to_sha256 / live_sha256): it passes at the first send, no dry run or extra stat needed. Also accepted: the same call with over_change set to the revision the refusal names (over_change:\"<sha256>\", or {\"path\":\"sha256\"} for several files), or one more look with your grant_id after this refusal (stat_many with want_sha256:true, up to 100 MB, no content; read_file whole or ranged; a read_many slice; download_path). Still refused: an if_match of the OLD revision (STALE_CONTEXT), and a write with neither if_match nor a look after you were told. Only a look whose answer did NOT carry the notice (an older server) does NOT count.");
        if (body.IndexOf("\"PATH_HELD\"", StringComparison.Ordinal) >= 0)
            more.Append(" PATH_HELD = the file is held by a person's decision: wait, or if it truly cannot wait re-send with hold_override set to the reason (recorded with your name).");
        // This ranged-read hint comes on top of any general BASELINE_REQUIRED remedy
        // WriteSafetyNote already added.
        if (body.IndexOf("\"BASELINE_REQUIRED\"", StringComparison.Ordinal) >= 0)
            more.Append(" A byte-range read_file (offset/limit) or a read_many slice is a baseline only through if_match: pass the file_sha256 it returned (the sha256 of the WHOLE file), never slice_sha256. A read_file LINE range with your grant_id counts by itself on GalsaTra server 13.2.49.96 or later.");
        if (body.IndexOf("\"PENDING_DEPLOY\"", StringComparison.Ordinal) >= 0)
            more.Append(" PENDING_DEPLOY = a deploy of that file from the project's canonical source is pending: let it land first.");
        return more.ToString();
    }

    // Tools that can write on the server.
    internal static bool IsSignificantWrite(string tool)
    {
        // Matching is exact and case-sensitive; any name not listed, including an unknown one, is
        // false.
        switch (tool)
        {
            case "write_file": case "edit_files": case "move_files": case "write_files":
            case "upload_path": case "delete_path": case "edit_file": case "copy_file":
            case "restore_version":
                return true;
            case "touch_file": case "append_file": case "bump_number":
                return true;
            default:
                return false;
        }
    }

    // The paths a write names in its request arguments: forward slashes, no leading slash, each once.
    internal static List<string> WritePaths(string tool, string args)
    {
        // Keeps first-seen order; duplicates are caught by an exact, case-sensitive compare, so
        // two spellings of one path differing in case are both kept.
        var o = new List<string>();
        Action<string> add = p =>
        {
            if (string.IsNullOrEmpty(p)) return;
            // First undoes the JSON escapes for a slash and a backslash, then turns every
            // backslash into a forward slash, trims whitespace and strips leading slashes.
            // Example: the raw capture \\dir\\a.txt becomes \dir\a.txt, then /dir/a.txt, then
            // dir/a.txt. A value that is empty after trimming is dropped.
            p = p.Replace("\\/", "/").Replace("\\\\", "\\").Replace('\\', '/').Trim().TrimStart('/');
            if (p != "" && !o.Contains(p)) o.Add(p);
        };
        Action<string, string> fromObjects = (src, key) =>
        {
            // Matches every "key": "string" pair anywhere in the text, at any nesting depth, with
            // escaped characters allowed inside the value. The value is passed on still escaped,
            // and add only undoes slash escapes.
            foreach (Match m in Regex.Matches(src ?? "", "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                add(m.Groups[1].Value);
        };
        switch (tool)
        {
            case "write_file": case "edit_file": case "restore_version":
                // Single-path tools take just the value JStr returns for path.
                add(JStr(args, "path")); break;
            case "touch_file": case "append_file": case "bump_number":
                add(JStr(args, "path")); break;
            case "edit_files": case "write_files":
                fromObjects(args, "path"); break;
            case "upload_path":
                // upload_path collects both remote_path and path values wherever they appear.
                fromObjects(args, "remote_path"); fromObjects(args, "path"); break;
            case "delete_path":
                add(JStr(args, "path"));
                // delete_path takes a single path plus every quoted string inside a paths array,
                // when that array exists.
                string dps = ExtractJsonArray(args, "paths");
                if (!string.IsNullOrEmpty(dps))
                    foreach (Match m in Regex.Matches(dps, "\"((?:[^\"\\\\]|\\\\.)*)\""))
                        add(m.Groups[1].Value);
                break;
            case "move_files":
                // Both sources and destinations are collected, since a move changes both.
                fromObjects(args, "from"); fromObjects(args, "to"); break;
            case "copy_file":
                // Only destinations are collected: the top-level to, plus each files entry's to.
                add(JStr(args, "to"));
                foreach (string fo in SplitTopLevelObjects(ExtractJsonArray(args, "files")))
                    add(AgentControlBridge.TopLevelStr(fo, "to"));
                break;
        }
        // A tool with no case here yields an empty list.
        return o;
    }

    // Compares this process's tool list with the installed build's: the tools, parameters and accepted
    // values the installed one has and this one lacks, and the tools only this one has (aliases
    // excepted). Returns the differences as JSON and a readable summary in text; null when either list
    // cannot be read.
    internal static string ToolsDiffJson(string childTools, string installedTools, out string text)
    {
        // Set first so the out parameter is assigned on the early null return.
        text = null;
        var mine = ToolSignature(childTools);
        var theirs = ToolSignature(installedTools);
        if (mine == null || theirs == null) return null;
        var missTools = new List<string>();
        // Ordinal sorted maps keep the JSON and the text in a stable order from one run to the
        // next.
        var missParams = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        var missValues = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
        var extra = new List<string>();
        // Walks the installed list ("theirs"). A tool absent from this process's list is reported
        // whole, and its parameters are not inspected.
        foreach (var tk in theirs)
        {
            SortedDictionary<string, List<string>> mk;
            if (!mine.TryGetValue(tk.Key, out mk)) { missTools.Add(tk.Key); continue; }
            foreach (var pk in tk.Value)
            {
                List<string> mv;
                // A parameter the installed tool has and this one lacks is grouped under the tool
                // name.
                if (!mk.TryGetValue(pk.Key, out mv))
                {
                    if (!missParams.ContainsKey(tk.Key)) missParams[tk.Key] = new List<string>();
                    missParams[tk.Key].Add(pk.Key);
                }
                else if (mv.Count > 0) // an empty list = we didn't read the schema, claim nothing
                {
                    // Each accepted value missing here is grouped under "tool.param". Example:
                    // installed write_file.mode [a, b] against this process's [a] gives
                    // missing_enum_values {"write_file.mode": ["b"]}.
                    foreach (var v in pk.Value)
                        if (!mv.Contains(v)) { string pp = tk.Key + "." + pk.Key; if (!missValues.ContainsKey(pp)) missValues[pp] = new List<string>(); missValues[pp].Add(v); }
                }
            }
        }
        // Only whole tools are reported in the other direction; parameters or values that only
        // this process has are not, and alias names are never listed as extra.
        foreach (var tk in mine)
            if (!theirs.ContainsKey(tk.Key) && Array.IndexOf(AliasToolNames, tk.Key) < 0) extra.Add(tk.Key);
        Func<IEnumerable<string>, string> arr = xs =>
        {
            var s = new StringBuilder("["); bool first = true;
            foreach (var x in xs) { if (!first) s.Append(","); first = false; s.Append(MiniJson.Q(x)); }
            return s.Append("]").ToString();
        };
        // Builds a JSON object mapping each key to a quoted string array, in the sorted key order.
        Func<SortedDictionary<string, List<string>>, string> obj = m =>
        {
            var s = new StringBuilder("{"); bool first = true;
            foreach (var kv in m) { if (!first) s.Append(","); first = false; s.Append(MiniJson.Q(kv.Key)).Append(":").Append(arr(kv.Value)); }
            return s.Append("}").ToString();
        };
        var t = new StringBuilder();
        if (missTools.Count == 0 && missParams.Count == 0 && missValues.Count == 0)
            t.Append("Missing from your list: nothing - same tools, same parameters and same accepted values as the installed version (descriptions and the behaviour of the MCP process itself may still differ).");
        else
        {
            t.Append("Missing from your list:");
            if (missTools.Count > 0) t.Append(" TOOLS ").Append(string.Join(", ", missTools.ToArray())).Append(";");
            foreach (var kv in missParams) t.Append(" ").Append(kv.Key).Append(" PARAMETERS ").Append(string.Join(", ", kv.Value.ToArray())).Append(";");
            foreach (var kv in missValues) t.Append(" ").Append(kv.Key).Append(" VALUES ").Append(string.Join(", ", kv.Value.ToArray())).Append(";");
            // The else branch guarantees at least one segment, each ending in ';'. Example:
            // "Missing from your list: TOOLS a, b;" ends as "... TOOLS a, b."
            t.Length = t.Length - 1; // drop the trailing ;
            t.Append(".");
        }
        if (extra.Count > 0)
            t.Append(" Tools in your list that the installed version no longer has: ").Append(string.Join(", ", extra.ToArray())).Append(".");
        text = t.ToString();
        // All four keys are always present, with empty arrays or objects when there is nothing to
        // report.
        return "{\"missing_tools\":" + arr(missTools) + ",\"missing_params\":" + obj(missParams)
            + ",\"missing_enum_values\":" + obj(missValues) + ",\"not_in_installed\":" + arr(extra) + "}";
    }

    // Reduces a tools/list (bare array, or {result:{tools:[...]}}) to tool -> its own property names
    // and their accepted values, as listed. null when the text isn't a tool list at all.
    internal static SortedDictionary<string, SortedDictionary<string, List<string>>> ToolSignature(string toolsJson)
    {
        // A null input is parsed as an empty string.
        var root = MiniJson.Parse((toolsJson ?? "").Trim());
        var dict = root as Dictionary<string, object>;
        // For an object root, the result object is used when present and its tools array read, so
        // both {result:{tools}} and {tools} are accepted. An array root is used as it is.
        if (dict != null) { var inner = MiniJson.Obj(dict, "result"); if (inner != null) dict = inner; root = MiniJson.Arr(dict, "tools"); }
        var arr = root as List<object>;
        if (arr == null) return null;
        var sig = new SortedDictionary<string, SortedDictionary<string, List<string>>>(StringComparer.Ordinal);
        foreach (var o in arr)
        {
            // Entries that are not objects, or whose name reads as "", are skipped.
            var t = o as Dictionary<string, object>; if (t == null) continue;
            string name = MiniJson.Str(t, "name"); if (name == "") continue;
            var props = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            var schema = MiniJson.Obj(MiniJson.Obj(t, "inputSchema"), "properties");
            if (schema != null) foreach (var kv in schema)
            {
                var vals = new List<string>();
                var pd = kv.Value as Dictionary<string, object>;
                var en = pd == null ? null : MiniJson.Arr(pd, "enum");
                // Only string enum values are kept. A parameter with no enum gets an empty list,
                // which ToolsDiffJson treats as unknown rather than as accepting nothing.
                if (en != null) foreach (var e in en) if (e is string) vals.Add((string)e);
                props[kv.Key] = vals;
            }
            // A later tool with the same name replaces the earlier one.
            sig[name] = props;
        }
        return sig;
    }

    // The tool list of the build this process runs.
    internal static string ToolsListJsonOfThisBuild()
    {
        return ToolsListJson();
    }

    // compact or only_new given as a JSON boolean: true = 1 (group), false = -1 (never group), absent = 0.
    internal static int PreflightCompactMode(string args)
    {
        // True is checked first, so compact:true together with only_new:false gives 1. The pattern
        // runs on raw text, so either key counts at any depth.
        if (Regex.IsMatch(args ?? "", "\"(compact|only_new)\"\\s*:\\s*true")) return 1;
        if (Regex.IsMatch(args ?? "", "\"(compact|only_new)\"\\s*:\\s*false")) return -1;
        return 0;
    }

    // Moves the findings already shown to this user (new_to_you:false) out of the findings array and
    // reports their counts by class, when asked for or when the answer is over maxChars. An answer that
    // already reports its own compaction or truncation is left as it is.
    internal static string CompactPreflight(string pr, int mode, int maxChars)
    {
        // Mode -1 means never group, so the answer is returned untouched.
        if (string.IsNullOrEmpty(pr) || mode < 0) return pr;
        if (mode == 0 && pr.Length <= maxChars) return pr; // small: verbatim
        // Uses the first occurrence of the findings key text; without it the answer is returned
        // unchanged.
        int key = pr.IndexOf("\"findings\"", StringComparison.Ordinal);          if (key < 0) return pr;
        string arrJson = ExtractJsonArray(pr, "findings"); if (arrJson == null) return pr;
        int arrStart = pr.IndexOf('[', key);
        // Requires the extracted array to be exactly the text from the first '[' after that key.
        // The splice at the end replaces that span, so on a mismatch nothing is changed.
        if (arrStart < 0 || string.CompareOrdinal(pr, arrStart, arrJson, 0, arrJson.Length) != 0) return pr;
        var keep = new List<string>();
        var byClass = new SortedDictionary<string, int>(StringComparer.Ordinal);
        int total = 0, omitted = 0;
        // Every top-level object counts toward the total; those marked new_to_you:false are only
        // counted, by class, and dropped from the list.
        foreach (var fj in SplitTopLevelObjects(arrJson))
        {
            total++;
            if (Regex.IsMatch(fj, "\"new_to_you\"\\s*:\\s*false"))
            {
                // A finding without a class is counted under "?".
                omitted++; string cl = JStr(fj, "class"); if (cl == "") cl = "?";
                // TryGetValue leaves cv at 0 for a class seen for the first time.
                int cv; byClass.TryGetValue(cl, out cv); byClass[cl] = cv + 1;
            }
            else keep.Add(fj);
        }
        // The answer already says it was shortened: by compact/only_new, an omitted_ field or a truncation.
        bool commuted = Regex.IsMatch(pr, "\"(compact|only_new)\"\\s*:\\s*(true|\\{)")
                        || pr.IndexOf("\"omitted_", StringComparison.Ordinal) >= 0
                        || Regex.IsMatch(pr, "\"truncated\"\\s*:\\s*\\{") // the server says it did not fit: nothing here is baggage
            ;
        // Automatic mode never alters an answer that already reports its own shortening.
        if (mode == 0 & commuted) return pr;
        // Read as omitted == 0 && ((mode == 0) | commuted). Together with the check above, work
        // continues when mode is 1 and the answer was not shortened (even with nothing omitted),
        // or when something was omitted and the mode is 1 or the answer was not shortened.
        if (omitted == 0 && mode == 0 | commuted) return pr;
        var info = new StringBuilder();
        // When the answer already reports shortening, the summary goes under client_compact
        // instead of compact.
        info.Append(",\"").Append(commuted ? "client_compact" : "compact").Append("\":{\"mode\":\"").Append(mode > 0 ? "requested" : "automatic").Append("\"");
        info.Append(",\"findings_total\":").Append(total).Append(",\"findings_listed\":").Append(keep.Count).Append(",\"omitted_already_shown\":").Append(omitted);
        info.Append(",\"omitted_by_class\":{");
        bool first = true;
        foreach (var kv in byClass) { if (!first) info.Append(","); first = false; info.Append(MiniJson.Q(kv.Key)).Append(":").Append(kv.Value); }
        info.Append("},\"note\":").Append(MiniJson.Q(
            (mode > 0 ? "Compact answer, as you asked: " : "Compact answer: the full one was " + pr.Length + " characters, over the " + maxChars + " this tool returns in one piece, so ")
            + "only the findings NEW to you are listed. The " + omitted + " left out were already shown to you (new_to_you:false) - counts by class in omitted_by_class. Nothing new is ever left out. Call preflight again with compact:false for every finding, or project_memory PREFLIGHT:<path> for one file's full history."));
        info.Append("}");
        // The kept objects replace the array in place, and the summary, which starts with a comma,
        // is inserted right after the closing bracket as a sibling field. Example: 5 findings with
        // 3 already shown gives findings_total 5, findings_listed 2, omitted_already_shown 3.
        return pr.Substring(0, arrStart) + "[" + string.Join(",", keep.ToArray()) + "]" + info + pr.Substring(arrStart + arrJson.Length);
    }

    // One line on what the server left out of a preflight answer (a truncation, or findings already
    // shown to you when it gives no not_new_line of its own), or null when it left nothing out.
    internal static string PreflightServerOmissions(string pr)
    {
        var env = MiniJson.ParseObject(pr ?? "");
        if (env == null) return null;
        // Fields are read from a data object when there is one, otherwise from the top level.
        var p = MiniJson.Obj(env, "data") ?? env;
        var sb = new StringBuilder();
        var tr = MiniJson.Obj(p, "truncated");
        // A truncated object produces a sentence with its note, plus findings_total when that
        // number is present (not -1).
        if (tr != null) { sb.Append("GalsaTra preflight: the server did not send everything - ").Append(MiniJson.Str(tr, "note")); long tt = MiniJson.Num(p, "findings_total", -1); if (tt >= 0) sb.Append(" (findings_total ").Append(tt).Append(")"); }
        long hidden = MiniJson.Num(p, "not_new_omitted", -1);
        // Reported only when the server left findings out and gave no not_new_line of its own to
        // say so.
        if (hidden > 0 && MiniJson.Str(p, "not_new_line") == "")
        { if (sb.Length > 0) sb.Append(" "); sb.Append("only_new: ").Append(hidden).Append(" finding(s) already shown to you were left out");
          var hcl = MiniJson.Obj(p, "not_new_omitted_by_class");
          // Counts parsed as doubles print as whole numbers; any other value prints as "?".
          if (hcl != null && hcl.Count > 0) { var hp = new List<string>(); foreach (var kv in hcl) hp.Add(kv.Key + " " + (kv.Value is double ? ((long)(double)kv.Value).ToString() : "?")); sb.Append(" (").Append(string.Join(", ", hp.ToArray())).Append(")"); }
          long hy = MiniJson.Num(p, "not_new_omitted_yours", 0L);
          if (hy > 0) sb.Append(" - ").Append(hy).Append(" of them written by you, so never new to you");
          sb.Append("."); }
        // Null when neither a truncation nor an unreported omission was found.
        return sb.Length > 0 ? sb.ToString() : null;
    }

    // A top-level array of a JSON object held as text, returned as it is there (no parse).
    internal static string JRawArray(string j, string key)
    {
        if (string.IsNullOrEmpty(j)) return null;
        // Only two spellings of the key are recognised, with no space or one space after the
        // colon; any other spacing yields null. The first occurrence in the text is used, whatever
        // its depth.
        int key0 = j.IndexOf("\"" + key + "\":[", StringComparison.Ordinal); if (key0 < 0) key0 = j.IndexOf("\"" + key + "\": [", StringComparison.Ordinal);
        if (key0 < 0) return null;
        // The scan tracks bracket depth and skips string contents, including escaped characters,
        // so brackets inside strings do not count.
        int s = j.IndexOf('[', key0), depth = 0; bool inStr = false;
        for (int i = s; i < j.Length; i++)
        {
            char ch = j[i];
            if (inStr) { if (ch == '\\') i++; else if (ch == '"') inStr = false; continue; }
            if (ch == '"') { inStr = true; continue; }
            // Returns from '[' through its matching ']' inclusive. Example: "a":[1,[2],"]"] gives
            // [1,[2],"]"].
            if (ch == '[') depth++; else if (ch == ']') { depth--; if (depth == 0) return j.Substring(s, i - s + 1); }
        }
        // An array that never closes yields null.
        return null;
    }

    // ---- download_path: one file saved as received ---------------------------------------------------

    // TRUE when a read's content is a redacted copy.
    internal static bool ReadWasRedacted(string r, out int count, out string deliveredSha, out int deliveredSize)
    {
        // content_redacted defaults to 0 when absent.
        count = JInt(r ?? "", "content_redacted", 0);
        // sha256_delivered is preferred, with delivered_sha256 as the fallback, and both are
        // lower-cased for the comparison below; size follows the same pattern and is -1 when
        // neither name is present.
        deliveredSha = JStr(r ?? "", "sha256_delivered").ToLowerInvariant();
        if (deliveredSha == "") deliveredSha = JStr(r ?? "", "delivered_sha256").ToLowerInvariant();
        deliveredSize = JInt(r ?? "", "size_delivered", -1); if (deliveredSize < 0) deliveredSize = JInt(r ?? "", "delivered_size", -1);
        bool flag = Regex.IsMatch(r ?? "", "\"redacted\"\\s*:\\s*true");
        string real = JStr(r ?? "", "sha256").ToLowerInvariant();
        return count > 0 || flag || (deliveredSha != "" && real != "" && deliveredSha != real); // counted OR flagged OR a declared sha that does not match the real file
    }

    // Saves one file fetched by a single file read: the declared size and hash are checked before the
    // bytes touch disk, and an existing destination is kept unless the caller allows replacing it.
    // Returns null on success (entry set), otherwise why nothing was saved. Errors never carry the bytes.
    internal static string DownloadSaveOne(string fwdRead, string raw, string rpath, string dest, bool keep,
                                             out string entry, out bool replaced, out bool redacted, ref bool residuo)
    {
        entry = null; replaced = false; redacted = false;
        // Success is recognised only by the literal text "ok":true, so a spaced "ok": true counts
        // as a failure. The error code and reason are then read from raw rather than from the
        // forwarded read.
        if (fwdRead == null || fwdRead.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
        {
            string c = JStr(raw ?? "", "error"); if (c == "") c = JStr(raw ?? "", "code");
            string rsn = JStr(raw ?? "", "reason"); if (rsn == "") rsn = JStr(raw ?? "", "message");
            return "not fetched alone either (GalsaTra tried the one-file form by itself): "
                   + (c != "" ? c : "no answer") + (rsn != "" ? " - " + Cap(rsn, 300) : "") + " - nothing was written locally";
        }
        try
        {
            string ck = JStr(fwdRead, "content_b64");
            // An empty content_b64 gives a zero-byte file. Invalid base64 throws, and the outer
            // catch reports it as not saved.
            byte[] data = ck == "" ? new byte[0] : Convert.FromBase64String(ck);
            int redCount, declared;
            string realSha;
            // Only the redacted flag is used here; RedactedDownloadFields reads the delivered size
            // and hash again itself.
            bool wasRedacted = ReadWasRedacted(fwdRead, out redCount, out realSha, out declared); // a redacted copy's size describes the COPY
            int size2 = JInt(fwdRead, "size", -1);
            // For a plain copy the declared size must equal the bytes received. Example: declared
            // 100 and 98 received gives size_mismatch. A redacted copy is checked against its
            // delivered size instead.
            if (!wasRedacted && size2 >= 0 && size2 != data.Length)
                return "size_mismatch: the server declared " + size2 + " bytes and the response carried " + data.Length + " - nothing was written locally";
            string why;
            string redFields = RedactedDownloadFields(fwdRead, data, out why);
            if (redFields == null) return why + " - nothing was written locally";
            // A non-null refusal from AgentIo.KeepWriteRefusal stops the save before anything is
            // written.
            string blocked = AgentIo.KeepWriteRefusal(dest, keep); if (blocked != null) return blocked;
            // Called before the write, while the old destination is still in place. A non-null
            // result is split below into previous sha256 and size on '|'.
            string prev = SostituzioneLocale(dest, data);
            try { File.WriteAllBytes(dest, data); }
            catch (Exception we) { bool del = true; try { File.Delete(dest); } catch { del = false; } if (!del) residuo = true;
                return "local_write_failed: " + we.Message + (del ? "" : " - and the local file could NOT be removed either, so whatever is at " + dest + " now is NOT this download: read it or delete it before you use it, and never upload it back as if it were the server's file."); }
            McpDiag.Log("download_path[alone]: " + rpath + " -> " + dest + " (" + data.Length + " bytes)");
            // remote_path and path both carry the remote path. size is the number of bytes
            // received, while sha256 is copied from the read answer, so for a redacted copy it
            // describes the server file.
            var e = new StringBuilder("{\"remote_path\":\"").Append(JEsc(rpath)).Append("\",\"path\":\"").Append(JEsc(rpath))
                .Append("\",\"saved_to\":\"").Append(JEsc(dest)).Append("\",\"size\":").Append(data.Length).Append(",\"sha256\":\"").Append(JEsc(JStr(fwdRead, "sha256"))).Append("\"")
                .Append(redFields).Append(",\"fetched_alone\":true");
            // The second part is written unquoted, as a JSON number.
            if (prev != null) { var pp = prev.Split('|'); e.Append(",\"replaced_local\":{\"previous_sha256\":\"").Append(pp[0]).Append("\",\"previous_size\":").Append(pp[1]).Append("}"); replaced = true; }
            entry = e.Append("}").ToString();
            redacted = wasRedacted;
            return null;
        }
        catch (Exception e0) { return "not saved: " + e0.GetType().Name + " " + Cap(e0.Message, 200) + " - nothing was written locally"; }
    }

    // The redacted flag and local_sha256 out of a download entry's fields, or "" when it is not redacted.
    internal static string RedactedEntry(string redF)
    {
        // Returns "" when the fields are not redacted, so the result can be concatenated as it is.
        if (string.IsNullOrEmpty(redF) || !Regex.IsMatch(redF, "\"redacted\"\\s*:\\s*true")) return "";
        // local_sha256 is copied only when it is exactly 64 lowercase hex characters.
        Match ls = Regex.Match(redF, "\"local_sha256\"\\s*:\\s*\"([0-9a-f]{64})\"");
        return ",\"redacted\":true" + (ls.Success ? ",\"local_sha256\":\"" + ls.Groups[1].Value + "\"" : "");
    }

    // The fingerprint and redaction fields of a download entry. null (with why) when a redacted copy's
    // declared size or sha256 does not match the bytes received.
    internal static string RedactedDownloadFields(string r, byte[] data, out string why)
    {
        why = null;
        int redCount, deliveredSize;
        string deliveredSha;
        string localSha = Sha256Hex(data);
        // The leading comma lets the whole result follow an existing field directly.
        string fp = "," + FingerprintFields(r);
        // A plain copy gets only the fingerprint fields and the hash of the bytes received.
        if (!ReadWasRedacted(r, out redCount, out deliveredSha, out deliveredSize))
            return fp + ",\"local_sha256\":\"" + localSha + "\"";
        // Delivered size and hash are checked only when the server declared them; either mismatch
        // makes the caller save nothing.
        if (deliveredSize >= 0 && deliveredSize != data.Length)
        {
            why = "size_mismatch: the server declared " + deliveredSize + " delivered (redacted) bytes and the response carried " + data.Length;
            return null;
        }
        if (deliveredSha != "" && deliveredSha != localSha)
        {
            why = "sha_mismatch: the server declared delivered_sha256 " + deliveredSha + " and the bytes received hash to " + localSha;
            return null;
        }
        int remoteSize = JInt(r, "size", -1);
        string originalSha = JStr(r, "sha256_original").ToLowerInvariant();
        string redactions = JRawArray(r, "redactions");
        // Optional fields appear only when the answer carried them; a positive redaction count is
        // written under two keys.
        return fp + ",\"redacted\":true"
            + (redCount > 0 ? ",\"secrets_redacted\":" + redCount + ",\"redacted_count\":" + redCount : "")
            + (redactions != null ? ",\"redactions\":" + redactions : "")
            + ",\"local_sha256\":\"" + localSha + "\""
            + (remoteSize >= 0 ? ",\"remote_size\":" + remoteSize : "")
            + (deliveredSha != "" ? ",\"sha256_delivered\":\"" + deliveredSha + "\"" : "")
            + (deliveredSize >= 0 ? ",\"size_delivered\":" + deliveredSize : "")
            + (originalSha != "" ? ",\"sha256_original\":\"" + JEsc(originalSha) + "\"" : "")
            + ",\"redacted_note\":" + MiniJson.Q("REDACTED COPY: the file holds secret values and GalsaTra saved it with __GALSATRA_SECRET_...__ placeholders in their place. So the local file is NOT byte-identical to the one on the server: sha256 (and remote_size) identify the REAL server file - since GalsaTra server 13.2.49.97 that sha256 is a keyed fingerprint of it, not its plain SHA-256, so it cannot be used to guess a secret offline - use that sha256 as if_match - while local_sha256 and size describe the bytes on your disk. A hash you compute locally will never match sha256, and that is expected, not a corruption. Writing this copy back to the SAME path through GalsaTra (upload_path, write_files) is safe: the server puts the real values back in place of the placeholders; written to another path, the placeholders are refused. For a byte-for-byte rollback (a minified bundle too: GalsaTra never hands out a file with secrets in clear) use file_versions + restore_version: the server writes back the real bytes.");
    }
}
