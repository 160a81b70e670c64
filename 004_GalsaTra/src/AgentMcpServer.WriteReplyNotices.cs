/*
 * Turns the JSON replies of the pre-write, notes-check, stat and write bridge calls into short
 * notices for the agent, and checks write arguments before anything is sent. Most replies are read
 * as text with regular expressions and small helpers, not fully parsed. The pre-write reply drives
 * the first half: its findings feed the acknowledgement, the brief and the context-only hold test.
 * Its deferred_to_write_paths list makes NotesCheck pair those paths with the content of the
 * write just sent and post it once to notes_check. After a write, ScrFirstLine scans the
 * forwarded reply for fatal runtime warnings, size drops and previous versions not kept. Argument
 * checks return an error text, or null when the arguments pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra;

internal static partial class AgentMcpServer
{
    /// <summary>
    /// Finds the balanced {...} block after server_supports and tests whether it holds "what":
    /// true. The key is regex-escaped so dots or brackets in it match literally. When BalancedAfter
    /// gives null, the feature counts as unsupported.
    /// </summary>
    internal static bool ServerSupports(string pr, string what)
    {
        var sup = BalancedAfter(pr ?? "", "server_supports", '{', '}');
        return sup != null && Regex.IsMatch(sup, "\"" + Regex.Escape(what) + "\"\\s*:\\s*true");
    }

    /// <summary>
    /// Paths are normalised by PreWriteNormPath and lower-cased, so every later lookup must apply
    /// the same two steps before asking the ordinal set. A missing or empty array gives an empty
    /// set, never null.
    /// </summary>
    internal static HashSet<string> DeferredPaths(string pr)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var arr = ExtractJsonArray(pr ?? "", "deferred_to_write_paths");
        if (string.IsNullOrEmpty(arr)) return set;
        // The pattern matches a quoted JSON string with backslash escapes, so an escaped quote
        // inside a path does not end it; escaped slashes are then turned back into '/'.
        foreach (Match sm in Regex.Matches(arr, "\"((?:[^\"\\\\]|\\\\.)*)\""))
            set.Add(PreWriteNormPath(sm.Groups[1].Value.Replace("\\/", "/")).ToLowerInvariant());
        return set;
    }

    internal static string? AckNote(string pr)
    {
        var m = Regex.Match(pr ?? "", "\"acknowledged\"\\s*:\\s*(\\d+)");
        // No acknowledged count, or a count of 0, means nothing was acknowledged and no text is
        // returned.
        if (!m.Success || m.Groups[1].Value == "0") return null;
        var sb = new StringBuilder("ACKNOWLEDGED (ack_findings): " + m.Groups[1].Value
            + " project note(s) new to you would have held this write - delivered here, recorded as shown to you, and the write went ahead. Read them before you rely on your change:\n");
        var objs = SplitTopLevelObjects(ExtractJsonArray(pr, "findings"));
        int n = 0;
        foreach (var o in objs)
        {
            // Only findings whose acknowledged field is a string are listed; a numeric or boolean
            // value is skipped.
            if (!Regex.IsMatch(o, "\"acknowledged\"\\s*:\\s*\"")) continue;
            // n keeps counting past 40 so the tail can give the overflow: with 45 acknowledged
            // findings, 40 lines are written and the last line reads "+5 more".
            if (++n > 40) continue;
            var kid = Regex.Match(o, "\"knowledge_id\"\\s*:\\s*\"([^\"]+)\"");
            sb.Append("- ").Append(JStr(o, "class"));
            if (kid.Success) sb.Append(" ").Append(kid.Groups[1].Value);
            sb.Append(": ").Append(OneLine(JStr(o, "text"), SessionFolderWarnSeconds)).Append("\n");
        }
        if (n > 40) sb.Append("- (+").Append(n - 40).Append(" more: project_memory PREFLIGHT:<path>)\n");
        return sb.ToString().TrimEnd('\n');
    }

    // ---------- NOTES CHECK: does your content really hold what the project notes say ----------
    // When the pre-write reply names deferred_to_write_paths, the files of the write that was just sent
    // are paired with those paths and their real content goes to notes_check once: a note that names what
    // the change really changes is delivered here and recorded as shown to you. The write is not re-sent
    // from here. Fail-open: anything unexpected is silent or says plainly what GalsaTra could not check.
    private static string? NotesCheck(string tool, string line, string pr, bool dry)
    {
        // An empty deferred set means nothing waits for the real write, so no notes_check call is
        // made and null lets the caller print nothing.
        var want = DeferredPaths(pr);
        if (want.Count == 0) return null;
        var argBody = _argOnly(line);
        // The grant id confines local reads for upload_path and is sent with the notes_check
        // request.
        var grant = JStr(argBody, "grant_id");
        var files = new StringBuilder();
        int nf = 0;
        long total = 0;
        string? trop = null;
        // Keeps only files whose normalised, lower-cased path is in the deferred set, the same key
        // DeferredPaths builds. A null byte array, from an unreadable file or conflicting
        // content, is skipped silently. total grows before the size test, so once the sum passes
        // NotesCheckMaxBytes trop is set, and this file and every later one are dropped without
        // touching nf or files.
        void Add(string path, byte[]? bytes)
        {
            if (string.IsNullOrEmpty(path) || bytes == null) return;
            if (!want.Contains(PreWriteNormPath(path).ToLowerInvariant())) return;
            total += bytes.Length;
            // The limit is shown in whole megabytes by integer division, so any fraction of a
            // megabyte is left out of the text.
            if (total > NotesCheckMaxBytes) { trop = "over " + (NotesCheckMaxBytes / (1024 * 1024)) + " MB"; return; }
            // A comma goes before every entry but the first, so the files array stays valid JSON.
            if (nf++ > 0) files.Append(",");
            files.Append("{\"path\":").Append(MiniJson.Q(path)).Append(",\"content_b64\":\"").Append(Convert.ToBase64String(bytes)).Append("\"}");
        }
        // The conflict flag is ignored here: conflicting content comes back null and Add drops
        // that file.
        byte[]? Content(string o) { bool c; return ContentBytes(o, out c); }
        if (tool == "write_file")
            Add(AgentControlBridge.TopLevelStr(argBody, "path") ?? "", TopLevelRaw(argBody, "truncate") == "true" ? Array.Empty<byte>() : Content(argBody));
        else if (tool == "write_files")
            foreach (var o in SplitTopLevelObjects(ExtractJsonArray(argBody, "files"))) Add(AgentControlBridge.TopLevelStr(o, "path") ?? "", Content(o));
        else // upload_path
        {
            var arr = ExtractJsonArray(argBody, "files");
            // Without a files array, the argument body itself is treated as the single upload.
            var objs = !string.IsNullOrEmpty(arr) ? SplitTopLevelObjects(arr) : new List<string> { argBody };
            foreach (var uo in objs)
            {
                var rp = AgentControlBridge.TopLevelStr(uo, "remote_path") ?? "";
                // remote_path is preferred; path is only the fallback.
                if (rp == "") rp = AgentControlBridge.TopLevelStr(uo, "path") ?? "";
                // Paths outside the deferred set are skipped before any local read.
                if (rp == "" || !want.Contains(PreWriteNormPath(rp).ToLowerInvariant())) continue; // skip the read for the rest
                string? full, why;
                byte[]? lb = null;
                // The file is read only when ConfineAgentIo accepts it for this grant, it exists
                // and it is no larger than the limit. Any exception leaves lb null, so the file is
                // skipped rather than failing the call.
                try { if (ConfineAgentIo(AgentControlBridge.TopLevelStr(uo, "local_path") ?? "", false, grant, out full, out why) && File.Exists(full) && new FileInfo(full).Length <= NotesCheckMaxBytes) lb = File.ReadAllBytes(full); }
                catch { lb = null; }
                Add(rp, lb);
            }
        }
        // Over the limit no request goes out at all, even for files already added, and the text
        // says the real write still runs the comparison.
        if (trop != null)
            return "NOTES CHECK NOT RUN (" + trop + " of files with project notes waiting): the real write compares them when it lands and answers NOTES_TOUCH_YOUR_CHANGE once if one names what really changes. preflight with the same paths shows them now.";
        if (nf == 0) return null; // nothing readable here: the held response speaks for itself
        // The reply body and Forward's ok flag both go to NotesCheckText, which chooses between
        // the hold, clear and no-answer texts.
        var respBody = Forward("POST", "/mcp/bridge/notes_check", "{\"grant_id\":\"" + JEsc(grant) + "\",\"files\":[" + files + "]}", out bool ok);
        return NotesCheckText(respBody, ok, dry);
    }

    // The body really carries the holding answer: code/error == NOTES_TOUCH_YOUR_CHANGE, or a body naming it
    // that is NOT an ack (ok:true) and reports notes_total above zero.
    internal static bool NotesCheckIsStop(string body)
    {
        body ??= "";
        // An exact code or error field is enough on its own.
        if (Regex.IsMatch(body, "\"(code|error)\"\\s*:\\s*\"NOTES_TOUCH_YOUR_CHANGE\"")) return true;
        // An ordinal search rejects bodies that never name the code before the remaining regexes
        // run.
        if (body.IndexOf("NOTES_TOUCH_YOUR_CHANGE", StringComparison.Ordinal) < 0) return false;
        // Anchored at the start, so only a leading "ok": true counts as an ack. For example,
        // {"ok":true,"note":"NOTES_TOUCH_YOUR_CHANGE"} gives false.
        if (Regex.IsMatch(body, "^\\s*\\{\\s*\"ok\"\\s*:\\s*true")) return false;
        // A missing notes_total reads as 0 through the JInt default, so a body that merely names
        // the code is not a stop.
        return JInt(body, "notes_total", 0) > 0;
    }

    /// <summary>
    /// Gives one of three texts. A stop lists the notes. An ok reply flagged notes_check_only says
    /// none applies. Anything else, including a failed call, says the check did not answer and
    /// quotes a capped excerpt of the reply. A null reply falls into the last case.
    /// </summary>
    internal static string NotesCheckText(string? r, bool ok, bool dry)
    {
        r ??= "";
        if (NotesCheckIsStop(r))
        {
            int total = JInt(r, "notes_total", 0);
            // In a dry run nothing was written, but the notes are now recorded as shown, so the
            // text says the real write will not stop for them.
            var sb = new StringBuilder((dry ? "NOTES_TOUCH_YOUR_CHANGE (DRY RUN, nothing written): the real write would stop ONCE here - " : "ACKNOWLEDGED (ack_findings) NOTES_TOUCH_YOUR_CHANGE: ")
                + total + " project note(s) name what your content really changes (GalsaTra compared the live files with it). They are now recorded as shown to you, so the real write " + (dry ? "will NOT stop for them" : "went ahead") + ":\n");
            int n = 0;
            // n is shared by both loops. Full notes stop at 40, and pointers continue the count up
            // to 80. With 50 notes, n is 41 at the break, so pointers take 42 to 80, which is 39
            // lines. With 10 notes, 70 pointers fit.
            foreach (var no in SplitTopLevelObjects(ExtractJsonArray(r, "notes")))
            {
                if (++n > 40) break;
                sb.Append("- ").Append(JStr(no, "class")).Append(" ").Append(JStr(no, "id")).Append(" on ").Append(JStr(no, "path"))
                    .Append(" (touches ").Append(JStr(no, "touches_change")).Append("): ").Append(AgentMcpUpload.NoteText(OneLine(JStr(no, "text"), SessionFolderWarnSeconds), JStr(no, "touches_excerpt"), JStr(no, "id"))).Append("\n");
            }
            foreach (var no in SplitTopLevelObjects(ExtractJsonArray(r, "notes_by_reference")))
            {
                if (++n > 80) break; // pointers are one line each; a few more fit
                sb.Append("- ").Append(JStr(no, "class")).Append(" ").Append(JStr(no, "id")).Append(" on ").Append(JStr(no, "path"))
                    .Append(" (touches ").Append(JStr(no, "touches_change")).Append("): ").Append(OneLine(JStr(no, "title"), 120)).Append("\n");
            }
            return sb.ToString().TrimEnd('\n');
        }
        // Needs both the ok flag and notes_check_only; an ok reply without that flag gets the
        // no-answer text.
        if (ok && Regex.IsMatch(r, "\"notes_check_only\"\\s*:\\s*true"))
            return "NOTES CHECKED " + (dry ? "(DRY RUN, nothing written)" : "before the write") + ": the project notes waiting for these files were compared with your real content and none names what it changes - the real write will not stop for NOTES_TOUCH_YOUR_CHANGE.";
        return "NOTES CHECK did not answer just now (" + Cap(r, 200) + "): the real write still compares the project notes when it lands and answers NOTES_TOUCH_YOUR_CHANGE once if one names what really changes.";
    }

    /// <summary>
    /// Lists findings new to the agent that do not hold the write. If any finding is marked inline,
    /// only inline ones are considered. Findings listed before, not new, or carrying warn are
    /// dropped, and the four context classes below are never listed. A null or empty reply gives
    /// null.
    /// </summary>
    internal static string? PreWriteBriefNew(string pr)
    {
        var sb = new StringBuilder();
        int n = 0;
        var objs = SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings"));
        bool anyInline = false;
        foreach (var o in objs)
            if (Regex.IsMatch(o, "\"inline\"\\s*:\\s*true")) { anyInline = true; break; }
        foreach (var o in objs)
        {
            if (anyInline && !Regex.IsMatch(o, "\"inline\"\\s*:\\s*true")) continue;
            if (Regex.IsMatch(o, "\"listed_before\"\\s*:\\s*true") || !Regex.IsMatch(o, "\"new_to_you\"\\s*:\\s*true") || Regex.IsMatch(o, "\"warn\"\\s*:\\s*true")) continue;
            var cls = JStr(o, "class");
            if (cls == "BASELINE_NOTE" || cls == "ENVIRONMENT_CONTEXT" || cls == "KNOWLEDGE_IN_PASSING" || cls == "PLANNING_OTHER_ENVIRONMENT") continue;
            // n keeps counting past ContinueMaxRounds so the tail line can report how many more
            // there are; only the first ContinueMaxRounds get a line.
            if (++n > ContinueMaxRounds) continue;
            var kid = Regex.Match(o, "\"knowledge_id\"\\s*:\\s*\"([^\"]+)\"");
            sb.Append("- ").Append(cls);
            if (kid.Success) sb.Append(" ").Append(kid.Groups[1].Value);
            sb.Append(": ").Append(OneLine(JStr(o, "text"), LIVE_LINE_PATHS));
            // FirstField looks through these four reason keys; an empty result adds no bracketed
            // reason.
            var why = FirstField(o, new[] { "off_change", "does_not_hold", "needs_revalidation", "covered" });
            if (why != "") sb.Append(" (").Append(OneLine(why, 110)).Append(")");
            sb.Append("\n");
        }
        // Null when nothing qualifies; ScrNoStopNote depends on this to tell whether a brief
        // exists.
        if (n == 0) return null;
        if (n > ContinueMaxRounds) sb.Append("- (+").Append(n - ContinueMaxRounds).Append(" more: preflight with only_new:false)\n");
        return "New for you, NOT holding this write (shown once, one line each):\n" + sb.ToString().TrimEnd('\n');
    }

    internal static string? PlanEnvOneLine(string pr)
    {
        try
        {
            // planning_environment is read under data when that object exists, else at the root.
            // Any parse exception returns null through the catch.
            var root = MiniJson.ParseObject(pr ?? "");
            var env = MiniJson.Obj(MiniJson.Obj(root, "data") ?? root, "planning_environment");
            if (env == null) return null;
            var ids = new List<string>();
            var planning = MiniJson.Arr(env, "planning");
            if (planning != null)
                foreach (var x in planning)
                {
                    // Entries that are not objects, or that have an empty id, are left out of the
                    // id list. Missing revision and total numbers print as 0.
                    var id = x is Dictionary<string, object> item ? MiniJson.Str(item, "id") : "";
                    if (id != "") ids.Add(id);
                }
            return "RULES & PLANNING for this file, in one line for a bump: rules revision " + MiniJson.Num(env, "environment_revision", 0L)
                + " (" + MiniJson.Num(env, "rules_total", 0L) + " rule(s), they always apply), planning revision " + MiniJson.Num(env, "planning_revision", 0L)
                + (ids.Count > 0 ? ", planning items " + string.Join(", ", ids) : ", no open plan on this file")
                + " - get_environment / get_planning for the text.";
        }
        catch { return null; }
    }

    /// <summary>
    /// True only when at least one finding is both new_to_you and warn and every such finding is a
    /// BASELINE_NOTE. The first other class returns false. No warned finding also gives false, so
    /// empty findings never count as a context-only hold.
    /// </summary>
    internal static bool HoldOnlyForContext(string pr)
    {
        int warned = 0;
        foreach (var o in SplitTopLevelObjects(ExtractJsonArray(pr ?? "", "findings")))
        {
            if (!Regex.IsMatch(o, "\"new_to_you\"\\s*:\\s*true") || !Regex.IsMatch(o, "\"warn\"\\s*:\\s*true")) continue;
            warned++;
            if (JStr(o, "class") != "BASELINE_NOTE") return false;
        }
        return warned > 0;
    }

    private static bool AllPathsAbsent(string tool, string line, List<string> paths)
    {
        // Only creating tools with 1 to 60 paths are checked; anything else answers false without
        // a call.
        if (Array.IndexOf(ScrCreatingTools, tool) < 0 || paths == null || paths.Count == 0 || paths.Count > 60) return false;
        var unknown = new List<string>();
        var ifMatch = PreWriteIfMatchJson(tool, _argOnly(line));
        // An empty if-match string is parsed as an empty object, which makes every path unknown.
        var known = MiniJson.ParseObject(ifMatch == "" ? "{}" : ifMatch);
        foreach (var p in paths)
        {
            // Paths the if-match JSON already describes are settled here. absent is skipped, and
            // any other known state returns false at once; only paths with no state are asked of
            // the host. The key is normalised but not lower-cased, unlike the deferred set.
            var state = known != null ? MiniJson.Str(known, PreWriteNormPath(p)) : "";
            if (state == "absent") continue;
            if (state != "") return false;
            unknown.Add(p);
        }
        if (unknown.Count == 0) return true;
        var project = DbProjectFromGrant(line);
        // Without a project from the grant the host cannot be asked, so the paths are not treated
        // as new.
        if (project == "") return false;
        var body = new StringBuilder("{\"project_id\":\"").Append(JEsc(project)).Append("\",\"paths\":[");
        for (int i = 0; i < unknown.Count; i++)
        {
            if (i > 0) body.Append(",");
            body.Append("\"").Append(JEsc(unknown[i])).Append("\"");
        }
        var stat = Forward("POST", "/mcp/bridge/stat_batch", body.Append("]}").ToString(), out bool ok);
        // A failed stat call gives false, so doubt counts as existing.
        return ok && StatSaysAllAbsent(stat, unknown);
    }

    /// <summary>
    /// Every requested path must appear in the reply with exists:false after normalisation. A path
    /// missing from the reply or reported as existing gives false. An empty request list gives
    /// false, not a vacuous true.
    /// </summary>
    internal static bool StatSaysAllAbsent(string statBody, List<string> paths)
    {
        var absent = new HashSet<string>(StringComparer.Ordinal);
        foreach (var o in SplitTopLevelObjects(ExtractJsonArray(statBody ?? "", "results")))
            if (Regex.IsMatch(o, "\"exists\"\\s*:\\s*false")) absent.Add(PreWriteNormPath(JStr(o, "path")));
        foreach (var p in paths)
            if (!absent.Contains(PreWriteNormPath(p))) return false;
        return paths.Count > 0;
    }

    internal static string ScrPreWriteFields(string tool, string args)
    {
        // Returns extra members that begin with a comma, to be appended inside the pre-write
        // request object. For example, write_file with no change JSON and no ack yields
        // ,"inline_notes":true,"whole_file_check":true,"history":"grouped".
        var change = ChangeJsonForPreWrite(tool, args);
        bool wholeFile = tool == "write_file" || tool == "write_files" || tool == "upload_path";
        return (change != "" ? ",\"change\":" + change : "") + ",\"inline_notes\":true" + (wholeFile ? ",\"whole_file_check\":true" : "")
            + ",\"history\":\"grouped\"" + (AckFindings(args) ? ",\"ack_findings\":true" : "");
    }

    internal static string? ScrNoStopNote(string tool, string pr)
    {
        var brief = PreWriteBriefNew(pr);
        // bump_number always gets a note, built from the one-line planning summary. Other tools
        // need a brief and use PlanEnvDigestForWrite.
        if (tool != "bump_number" && brief == null) return null;
        var note = PreWriteNoStopNote(pr, tool == "bump_number" ? PlanEnvOneLine(pr) : PlanEnvDigestForWrite(pr));
        if (brief != null) note = note == null ? brief : note + "\n" + brief;
        // When bump_number has neither a note nor a brief, the result is an empty string rather
        // than null.
        return note ?? "";
    }

    private static string? ScrNewFilesNote(string tool, string line, List<string> paths, string pr)
    {
        // Only real runs whose hold is context-only qualify. An exception in the absence check
        // leaves allNew false, so no note is given.
        if (_preWriteDry || !HoldOnlyForContext(pr)) return null;
        bool allNew = false;
        try { allNew = AllPathsAbsent(tool, line, paths); }
        catch { }
        return allNew ? NewFilesDeliveryText(pr) : null;
    }

    internal static string NewFilesDeliveryText(string pr)
    {
        return "GalsaTra pre-write: every file of this write is NEW (it does not exist on the hosting yet), so what the project knows about these paths is delivered here and the write went ahead WITHOUT a stop ("
            + PreWriteHeadline(pr) + ")\n" + SummarizePreWrite(pr);
    }

    internal static string? ScrFirstLine(string tool, string fwd)
    {
        // Nothing forwarded means no notice.
        if (string.IsNullOrEmpty(fwd)) return null;
        // dry_run:true anywhere in the reply changes the wording of every notice and skips the
        // not-kept count below.
        bool dry = Regex.IsMatch(fwd, "\"dry_run\"\\s*:\\s*true");
        var lines = new List<string>();
        var fatals = new List<string>();
        // Captures the body of each php_runtime_warnings array, allowing escaped strings but no
        // nested brackets outside strings. Each string is then unescaped for quotes, backslashes
        // and slashes.
        foreach (Match wm in Regex.Matches(fwd, "\"php_runtime_warnings\"\\s*:\\s*\\[((?:[^\\[\\]\"]|\"(?:[^\"\\\\]|\\\\.)*\")*)\\]"))
            foreach (Match sm in Regex.Matches(wm.Groups[1].Value, "\"((?:[^\"\\\\]|\\\\.)*)\""))
            {
                var w = sm.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\").Replace("\\/", "/");
                // Only warnings containing "dies" count as fatal. Repeats are dropped by Contains,
                // which keeps first-seen order.
                if (w.IndexOf("dies", StringComparison.Ordinal) >= 0 && !fatals.Contains(w)) fatals.Add(w);
            }
        if (fatals.Count > 0)
            lines.Add("PHP FATAL ERROR AT RUNTIME "
                + (dry ? "in the result of this change (DRY RUN: nothing was written; the real write is NOT refused for it)" : "in the file just written (the write was NOT refused: it is live now)")
                + " - " + fatals.Count + " line(s) the syntax check cannot see: " + OneLine(string.Join(" | ", fatals), 600)
                + (dry ? "" : " Fix it now (edit_file), or put the previous version back (restore_version)."));

        var checks = new List<string>();
        // Matches two fixed message shapes inside JSON strings, taking at most 80 or 60 more
        // characters, so only the start of each message is kept.
        foreach (Match cm in Regex.Matches(fwd, "\"(line \\d+: [a-z0-9_]+\\(\\) is called \\(new in this change\\)[^\"]{0,80}|this \\.php file has NO [^\"]{0,60})"))
        {
            var c = cm.Groups[1].Value.Replace("\\\"", "\"");
            if (!checks.Contains(c)) checks.Add(c);
        }
        if (checks.Count > 0)
            lines.Add("PHP CHECK " + (dry ? "(DRY RUN)" : "(the write went through)") + " - " + OneLine(string.Join(" | ", checks), 500) + " ... (php_runtime_warnings has the whole text).");

        var drops = new List<string>();
        foreach (Match dm in Regex.Matches(fwd, "\"size_drop_warning\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
        {
            var d = dm.Groups[1].Value.Replace("\\\"", "\"");
            if (!drops.Contains(d)) drops.Add(d);
        }
        if (drops.Count > 0) lines.Add("SIZE DROP: " + OneLine(string.Join(" | ", drops), 500));

        // This flag describes a dry run's forecast, so it is reported whether or not dry is set.
        if (Regex.IsMatch(fwd, "\"previous_versions_would_be_kept\"\\s*:\\s*false"))
            lines.Add("PREVIOUS VERSIONS: the real call would NOT keep the previous content of these files (see previous_versions_note).");

        if (!dry)
        {
            // Per-file false flags are added to any aggregate previous_version_not_kept number;
            // two false flags and previous_version_not_kept:3 give 5.
            int notKept = Regex.Matches(fwd, "\"previous_version_kept\"\\s*:\\s*false").Count;
            var nk = Regex.Match(fwd, "\"previous_version_not_kept\"\\s*:\\s*(\\d+)");
            if (nk.Success && int.TryParse(nk.Groups[1].Value, out int more)) notKept += more;
            if (notKept > 0)
            {
                var why = Regex.Match(fwd, "\"previous_version_note\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                // The reason comes from previous_version_note first, otherwise from the first
                // string of the reasons array.
                if (!why.Success) why = Regex.Match(fwd, "\"previous_version_not_kept_reasons\"\\s*:\\s*\\[\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                lines.Add("PREVIOUS VERSION NOT KEPT for " + notKept + " file(s) just written (the write itself went through): GalsaTra has NO copy of what was there before"
                    + (why.Success ? " - " + OneLine(why.Groups[1].Value.Replace("\\\"", "\"").Replace("\\/", "/"), SessionFolderWarnSeconds) : "")
                    + ". The dry run (dry_run:true) says it BEFORE writing (previous_version_would_be_kept, binaries included since 13.2.49.95); keep_all_versions:true (upload_path, write_files, write_file) keeps a copy of every file it overwrites, binaries up to 2 MB too, or does not write that file.");
            }
        }
        return lines.Count != 0 ? string.Join("\n", lines) : null;
    }

    internal static string? SizeDropText(string path, long before, long after)
    {
        // Warns only when before reaches SCR81_DROP_MIN_BYTES, after is not negative and after is
        // under 30% of before, using integer math. Before 10000 and after 2000 gives 200000 <
        // 300000, so it warns with 20%. After 3000 makes the products equal, so there is no
        // warning.
        if (before < SCR81_DROP_MIN_BYTES || after < 0L || after * 100L >= before * 30L) return null;
        return path + " would go from " + before + " to " + after + " bytes (" + (after * 100L / before) + "% of before): check that this is the whole file and not a fragment";
    }

    internal static bool LintOff(string args)
    {
        // True only when the trimmed raw top-level value is exactly false; a missing key keeps
        // linting on.
        var raw = TopLevelRaw(args ?? "", "lint");
        return raw != null && raw.Trim() == "false";
    }

    internal static string? KeepAllVersionsError(string args, out bool keep)
    {
        // A missing key, false or null leaves keep false with no error. Exact true sets keep. Any
        // other raw value returns the error and the caller writes nothing.
        keep = false;
        var raw = TopLevelRaw(args ?? "", "keep_all_versions");
        if (raw == null || raw.Trim() == "false" || raw.Trim() == "null") return null;
        if (raw.Trim() != "true")
            return "'keep_all_versions' must be true or false (true = keep a copy of the previous content of every file this call overwrites, or do not write that file). NOTHING was written.";
        keep = true;
        return null;
    }

    internal static string? KeepAllVersionsNotApplied(string fwd)
    {
        // Any mention of keep_all_versions in the reply counts as confirmation. An empty reply
        // also gives null, so the warning only appears for a non-empty reply that never names the
        // key.
        if (string.IsNullOrEmpty(fwd) || fwd.IndexOf("\"keep_all_versions\"", StringComparison.Ordinal) >= 0) return null;
        return "KEEP_ALL_VERSIONS NOT APPLIED: the GalsaTra server did not confirm keep_all_versions (it is older than 13.2.49.95, or the write did not reach it), so this call kept previous versions only as usual - not for binaries, and not past the first 12 s of a request (previous_version_kept:false on those files). If you need every copy, take your own (download_path) before writing again.";
    }

    internal static string? WriteTruncateError(string args)
    {
        var raw = TopLevelRaw(args ?? "", "truncate");
        // Unlike keep_all_versions, the raw value is compared untrimmed.
        if (raw == null || raw == "false") return null;
        if (raw != "true")
            return "write_file: 'truncate' must be true or false (true = empty the file to 0 bytes). NOTHING was written.";
        var text = AgentControlBridge.TopLevelStr(args, "content");
        var b64 = AgentControlBridge.TopLevelStr(args, "content_b64");
        // Empty content strings pass; only non-empty content or content_b64 conflicts with
        // truncate.
        if (!string.IsNullOrEmpty(text) || !string.IsNullOrEmpty(b64))
            return "write_file: truncate:true empties the file to 0 bytes, so it goes WITHOUT content / content_b64 - send one or the other. NOTHING was written.";
        return null;
    }

    internal static byte[]? ContentBytes(string o, out bool conflict)
    {
        // content_b64 wins over content. Whitespace is stripped before decoding, and bad base64
        // yields null.
        conflict = false;
        var text = AgentControlBridge.TopLevelStr(o ?? "", "content");
        var b64 = AgentControlBridge.TopLevelStr(o ?? "", "content_b64");
        if (!string.IsNullOrEmpty(b64))
        {
            byte[]? bytes;
            try { bytes = Convert.FromBase64String(Regex.Replace(b64, "\\s+", "")); }
            catch { bytes = null; }
            if (!string.IsNullOrEmpty(text))
            {
                var fromText = Encoding.UTF8.GetBytes(text);
                // When both are present, conflict is set unless the decoded bytes equal the UTF-8
                // bytes of the text exactly. Bad base64 alongside non-empty text is therefore a
                // conflict.
                if (bytes == null || !bytes.AsSpan().SequenceEqual(fromText)) { conflict = true; return null; }
            }
            return bytes;
        }
        // Without content_b64, a missing content gives null and an empty content gives an empty
        // array.
        return text == null ? null : Encoding.UTF8.GetBytes(text);
    }

    internal static string? ContentConflict(string tool, string args)
    {
        var bad = new List<string>();
        bool conflict;
        // Only write_file and write_files are checked; other tools always return null.
        if (tool == "write_file")
        {
            ContentBytes(args, out conflict);
            if (conflict) bad.Add(AgentControlBridge.TopLevelStr(args ?? "", "path") ?? "");
        }
        else if (tool == "write_files")
        {
            foreach (var o in SplitTopLevelObjects(ExtractJsonArray(args ?? "", "files")))
            {
                ContentBytes(o, out conflict);
                if (conflict) bad.Add(AgentControlBridge.TopLevelStr(o, "path") ?? "");
            }
        }
        if (bad.Count == 0) return null;
        // At most five paths are named, followed by ", ..."; a file without a path shows as an
        // empty name.
        return tool + ": " + bad.Count + " file(s) carry BOTH a non-empty content and a content_b64 that say different things ("
            + string.Join(", ", bad.GetRange(0, Math.Min(5, bad.Count))) + (bad.Count > 5 ? ", ..." : "")
            + "): GalsaTra cannot tell which one you meant, so NOTHING was checked or written (code ERR_CONTENT_CONFLICT). Send ONE of the two per file: content for text, content_b64 for binary.";
    }

    internal static string AtRiskPaths(string corpo, int risk)
    {
        // Keeps the paths of entries with exists:true in their order and marks the last risk of
        // them, capped at 50. With 8 existing files and risk 3, from is 5, so the last three paths
        // are marked. A risk above the count marks every existing file. Zero risk or no existing
        // files gives an empty string; otherwise the result is a comma-led fragment for an object.
        if (risk <= 0) return "";
        var existing = new List<string>();
        foreach (var o in SplitTopLevelObjects(ExtractJsonArray(corpo ?? "", "files")))
            if (Regex.IsMatch(o, "\"exists\"\\s*:\\s*true")) existing.Add(JStr(o, "path"));
        if (existing.Count == 0) return "";
        int from = Math.Max(0, existing.Count - risk);
        var atRisk = existing.GetRange(from, existing.Count - from);
        if (atRisk.Count > 50) atRisk = atRisk.GetRange(0, 50);
        return ",\"previous_versions_at_risk_paths\":[" + string.Join(",", atRisk.ConvertAll(x => MiniJson.Q(x)))
            + "],\"previous_versions_at_risk_paths_note\":"
            + MiniJson.Q("The existing files are written in the order of your call and their previous versions are kept only in the first seconds of the request: these, the LAST " + atRisk.Count + " existing ones, are the ones at risk. Put them first, send them in a separate call, or pass keep_all_versions:true.");
    }

    internal static string? DryPreNota(string preNota)
    {
        // Null or empty notes pass through unchanged; otherwise every occurrence of the
        // NoStopHead header gets the dry-run wording.
        if (string.IsNullOrEmpty(preNota)) return preNota;
        return preNota.Replace(NoStopHead, NoStopDryHead);
    }
}
