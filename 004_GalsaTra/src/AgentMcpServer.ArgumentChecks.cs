/*
 * Checks the JSON arguments an AI client passes to tools and writes the text lines the server
 * shows back. Argument checkers look up top-level keys with TopLevelRaw or TopLevelStr and return
 * one of two things: a JSON fragment beginning with a comma, for splicing into the forwarded
 * request, or a refusal. Most refusals start with '!'; ReadManySlices reports through its out
 * parameter instead, and the read_many path and program-copy checks return a plain line, with null
 * meaning accepted. Answer helpers take the server's reply text (fwd) and build a session heading,
 * note a grant change, or splice fields in front of a JSON object. The refused-continuation path
 * records retired grants in the shared _replaced map under _sessLock, and ReplacedBy reads that
 * map later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra {
internal static partial class AgentMcpServer {
    /// <summary>
    /// Turns 'slices' into comma-joined slice objects. Null with err unset means there were no
    /// slices (key absent, null or an empty array). Null with err set refuses the whole call.
    /// Example: [{"path":" a.cs ","start_line":3}] gives one object with the trimmed, requoted path
    /// and start_line 3.
    /// </summary>
    internal static string ReadManySlices(string args, out string err) {
        err = null;
        string raw = TopLevelRaw(args ?? "", "slices");
        // A literal null is treated like an absent key, not as an error.
        if (raw == null || raw.Trim() == "null") return null;
        var list = MiniJson.Parse(raw) as List<object>;
        if (list == null) {
            err = "read_many: 'slices' is an array of objects {path, start_line, end_line, max_line_len} "
                + "(it was not an array). Nothing was read.";
            return null;
        }
        // An empty array returns null with err still null, the same result as giving no slices at
        // all.
        if (list.Count == 0) return null;
        // The cap is checked before any slice is looked at, so 51 slices are refused as a whole
        // even when every one is well formed.
        if (list.Count > 50) {
            err = "read_many: at most " + 50 + " slices in one call (" + list.Count + " given). "
                + "Nothing was read.";
            return null;
        }
        var slices = new List<string>();
        for (int i = 0; i < list.Count; i++) {
            var s = list[i] as Dictionary<string, object>;
            string at = "read_many: slices[" + i + "] ";
            if (s == null) {
                err = at + "is not an object: each slice is "
                    + "{path, start_line, end_line, max_line_len}. Nothing was read.";
                return null;
            }
            // Any key outside the four slice keys refuses the call. offset and limit get an extra
            // hint because they count bytes, not lines.
            foreach (string key in s.Keys)
                if (key != "path" && key != "start_line" && key != "end_line"
                    && key != "max_line_len") {
                    err = at + "has '" + key + "', which a slice does not take: a slice is "
                        + "{path, start_line, end_line, max_line_len} with LINES (1-based, "
                        + "inclusive)."
                        + (key == "offset" || key == "limit"
                            ? " offset/limit are BYTES and only read_file takes them; here use "
                              + "start_line/end_line."
                            : "")
                        + " Nothing was read.";
                    return null;
                }
            string sp = MiniJson.Str(s, "path").Trim();
            if (sp.Length == 0) { err = at + "has no 'path'. Nothing was read."; return null; }
            // Missing numbers read as 0, which the checks and the output below treat as not given.
            long sa = MiniJson.Num(s, "start_line", 0);
            long se = MiniJson.Num(s, "end_line", 0);
            long sm = MiniJson.Num(s, "max_line_len", 0);
            if (sa < 0 || se < 0 || sm < 0) {
                err = at + "has a negative number: start_line and end_line are 1-based lines "
                    + "(end_line 0 or absent = to the end of the file), max_line_len a positive "
                    + "cap. Nothing was read.";
                return null;
            }
            if (se > 0 && sa > se) {
                err = at + "has start_line " + sa + " after end_line " + se + ". Nothing was read.";
                return null;
            }
            // Only positive numbers are written out, so a 0 that was given explicitly disappears
            // and the slice falls back to the server's default for that field.
            var o = new StringBuilder("{\"path\":").Append(MiniJson.Q(sp));
            if (sa > 0) o.Append(",\"start_line\":").Append(sa);
            if (se > 0) o.Append(",\"end_line\":").Append(se);
            if (sm > 0) o.Append(",\"max_line_len\":").Append(sm);
            slices.Add(o.Append("}").ToString());
        }
        // The objects are joined with commas but not wrapped in [ ], so the result is the inside
        // of an array.
        return string.Join(",", slices.ToArray());
    }
    // THE PROOF VERSION HEADLINE: the server's ready-made sentence naming which version is
    // proven here, if it gave one - printed in the open_session block. null when the answer
    // carries none - then the headline just does not print. Pure.
    internal static string DomainProofHeadline(string fwd) {
        // Takes the first "domain_proof_headline" string anywhere in the answer. A backslash and
        // the character after it match as a unit, so an escaped quote does not end the match.
        Match m = Regex.Match(fwd ?? "",
            "\"domain_proof_headline\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!m.Success) return null;
        // the string was escaped by the server (MiniJson.Q): unescape it THROUGH the parser
        string h = null;
        // Wrapping the captured text in quotes and parsing it as a JSON string turns escapes back
        // into characters. A parse failure leaves h null, which then counts as no headline.
        try { h = MiniJson.Parse("\"" + m.Groups[1].Value + "\"") as string; } catch { h = null; }
        h = (h ?? "").Trim();
        if (h == "") return null;
        // Longer headlines are cut: 1000 characters come back as the first 900 plus '...', 903 in
        // all.
        return h.Length <= 900 ? h : h.Substring(0, 900) + "...";
    }

    // THE SESSION OPEN BLOCK: the grant_id foremost, which the AI passes to every later tool,
    // then the time left on it, then the server_session_id, the proof headline, the read order
    // and the UTC line. Pure: string in, string out.
    internal static string OpenSessionHeadText(string fwd, bool answersAbove, bool rulesBelow,
                                               string fitInfo) {
        // The grant is nested twice: the answer's top-level 'grant' holds a bridge object, which
        // holds its own 'grant'. grant_id and the expiry come from the inner object,
        // server_session_id from the outer.
        string bridge = TopLevelRaw(fwd ?? "", "grant");
        string grantJ = bridge == null ? null : TopLevelRaw(bridge, "grant");
        var g = MiniJson.ParseObject(grantJ ?? "");
        string gid = MiniJson.Str(g, "grant_id");
        // Without a grant_id there is no heading at all: the caller gets null, never a heading
        // without a grant.
        if (gid == "") return null;
        // -1 marks an absent expiry, so a real 0 seconds left is still printed.
        long expIn = MiniJson.Num(g, "expires_in_seconds", -1);
        string srvId = "";
        // server_session_id is optional. If parsing the bridge object throws, it stays empty and
        // that part of the heading is left out.
        try {
            var a = MiniJson.ParseObject(bridge);
            srvId = MiniJson.Str(a, "server_session_id");
        } catch { }
        var sb = new StringBuilder("SESSION OPEN - grant_id ").Append(gid)
                 .Append(" (pass it as grant_id to every tool of this session)");
        if (expIn >= 0) sb.Append(", ").Append(expIn).Append(" s left now (every call keeps it alive)");
        if (srvId != "") sb.Append(", server_session_id ").Append(srvId);
        sb.Append(".");
        string domProof = DomainProofHeadline(fwd);
        if (domProof != null) sb.Append("\n").Append(domProof);  // the proof version, ready-made
        // The read order names the waiting conversations only when answersAbove is set. It points
        // at the next block or at coordination.rules, depending on rulesBelow.
        sb.Append("\nREAD IN THIS ORDER: ");
        if (answersAbove) sb.Append("the conversations waiting for you (above), ");
        sb.Append(rulesBelow ? "the RULES (next block, always binding), " : "the RULES (coordination.rules), ")
          .Append("then the context and the JSON below.");
        if (!string.IsNullOrEmpty(fitInfo)) sb.Append("\n").Append(fitInfo);
        // The UTC line always comes last, after any fitInfo line.
        sb.Append("\n").Append(TimesUtcLine);
        return sb.ToString();
    }

    // CONTINUED ON A NEW GRANT: the server answered 'session_continued':true - the same session
    // carries on - but under a NEW grant_id. One line naming BOTH, and where the exchange folder
    // now is.
    private static string ContinuedNewGrantNote(McpSess old, string fwd) {
        // Only an answer with session_continued true, for a known old session, qualifies; every
        // other case yields null.
        if (old == null || !System.Text.RegularExpressions.Regex.IsMatch(fwd ?? "",
                "\"session_continued\"\\s*:\\s*true")) return null;
        // the grant_id of the fresh answer
        Match m = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
        // A continued session that kept the same grant needs no note.
        if (!m.Success || m.Groups[1].Value == old.LocalGrant) return null;
        string neu = m.Groups[1].Value;
        string newDir = "", oldDir = "";
        // Either lookup may throw. Then both folders stay empty and the note ends after the new
        // grant, saying nothing about folders.
        try { newDir = AgentIo.SessionDir(neu); oldDir = AgentIo.SessionDir(old.LocalGrant); }
        catch { }
        // The presence of an agent_io_recovered key alone counts as moved, whatever its value.
        bool moved = (fwd ?? "").IndexOf("\"agent_io_recovered\"", StringComparison.Ordinal) >= 0;
        return "CONTINUED: the same session on the server"
             + (old.ServerId != "" ? " (" + old.ServerId + ")" : "")
             + ", your operations keep adding up on it - but this PC gave it a NEW grant_id " + neu
             + " (it was " + old.LocalGrant + "): pass the new one from now on."
             + (newDir != ""
                 ? " Your exchange folder is now " + newDir
                   + (moved ? "; the files you saved in " + oldDir
                         + " were moved into it (see TRANSFER FOLDER CARRIED OVER)."
                              : "; files you saved in " + oldDir
                         + " are NOT in it (copy them over if you still need them).") : "");
    }
    // TEST HOOK.
    internal static string ContinuedNewGrantNoteForTest(string oldLocal, string oldServer,
                                                        string fwd) {
        // Builds a throwaway McpSess from the two ids, so the note can be checked without a live
        // session.
        return ContinuedNewGrantNote(new McpSess { LocalGrant = oldLocal, ServerId = oldServer }, fwd);
    }

    // the answering grant a request's grant belongs to, if it was retired by a continuation
    internal static string ReplacedBy(string gid) {
        // Looks up ids recorded by ContinueRefusedNote, which stores both the old local grant and
        // the old server id. A null or empty id returns null without taking the lock.
        if (string.IsNullOrEmpty(gid)) return null;
        // _replaced is written by ContinueRefusedNote under the same _sessLock, so the read takes
        // it too.
        lock (_sessLock) {
            string r;
            return _replaced.TryGetValue(gid, out r) ? r : null;
        }
    }

    // TEST HOOK.
    internal static void ResetReplacedForTest() {
        // Clears every recorded replacement so each test starts from an empty map.
        lock (_sessLock) _replaced.Clear();
    }

    // CONTINUATION REFUSED: the server refused the continuation (continue_refused) but answered
    // under a NEW grant. One actionable line: the new grant, and that the old one is gone; the
    // replacement is recorded and the old session forgotten. null = nothing to do.
    private static string ContinueRefusedNote(McpSess old, string fwd) {
        // The refusal reason is the first continue_refused string value. It is put into the note
        // exactly as written in the answer, escapes included.
        Match m = Regex.Match(fwd ?? "",
            "\"continue_refused\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        if (!m.Success) return null;
        Match g = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
        // If there is no well-formed grant_id, or it equals the old local grant, nothing is
        // recorded and no note is given.
        if (!g.Success || g.Groups[1].Value == old.LocalGrant) return null;
        string neu = g.Groups[1].Value;
        lock (_sessLock) {
            // The map is bounded by wiping it whole once it holds more than 500 entries, so
            // earlier retired grants are no longer recognised after that.
            if (_replaced.Count > 500) _replaced.Clear();
            _replaced[old.LocalGrant] = neu;               // the old LOCAL grant is retired
            // The server id is recorded as well, so a call naming either id of the old session
            // finds the new grant.
            if (old.ServerId != "") _replaced[old.ServerId] = neu;   // ...and its server half
        }
        // The old session is dropped only after its replacement has been written to the map.
        ForgetSession(old.LocalGrant);   // the old session is NOT that session
        return "CONTINUATION REFUSED (" + m.Groups[1].Value + "): this is a NEW session, not the old"
             + " one. From now on use the NEW grant_id " + neu + "; the old grant_id " + old.LocalGrant
             + " no longer works (calls with it are answered SESSION_REPLACED). The old session's"
             + " transfer folder is not this one.";
    }

    // THE PROGRAM PROJECT COPY pre-check: from_project + item_ids are required, the batch is
    // 1-100, every item a non-empty string; all_or_nothing, if given, is true or false.
    // null or an error line.
    internal static string ProgramCopyArgsError(string args) {
        // from_project must be a non-blank string; a null from TopLevelStr counts as blank.
        string from = AgentControlBridge.TopLevelStr(args ?? "", "from_project");
        if ((from ?? "").Trim() == "")
            return "project_program copy requires 'from_project': the project to copy the "
                 + "planning items FROM (its site name); the destination is the project of your "
                 + "session. Nothing was sent.";
        string raw = TopLevelRaw(args ?? "", "item_ids");
        var lst = raw != null ? MiniJson.Parse(raw) as List<object> : null;
        // item_ids must be an array of 1 to ProgramBatchMax entries. An absent key, a non-array or
        // an empty array all give the same refusal.
        bool shaped = lst != null && lst.Count >= 1 && lst.Count <= ProgramBatchMax;
        if (shaped)
            foreach (object o in lst) {
                string sv = o as string;
                // One blank id, or an entry that is not a string, such as a number, refuses the
                // whole batch.
                if (sv == null || sv.Trim() == "") { shaped = false; break; }
            }
        if (!shaped)
            return "project_program copy requires 'item_ids': 1 to " + ProgramBatchMax
                 + " planning item ids of the SOURCE project (RDM-... or their short codes). "
                 + "Nothing was sent.";
        string aon = TopLevelRaw(args ?? "", "all_or_nothing");
        // The value is compared as raw JSON text, so a bare true or false passes, while a quoted
        // "true" or a literal null is refused.
        if (aon != null && aon != "true" && aon != "false")
            return "project_program copy: 'all_or_nothing' must be true or false. Nothing was sent.";
        return null;
    }

    // GREP EXTRAS: an unwritten 'regex' turns to auto_regex, and code_only / every_match /
    // files_without_match are passed on when true. Pure.
    internal static string GrepExtra(string args) {
        // Returns comma-led fragments, or an empty string when nothing applies. A regex key given
        // in any form, even false, counts as written and stops auto_regex. The three flags are
        // copied only for a bare true.
        string a = args ?? "";
        var sb = new StringBuilder();
        if (TopLevelRaw(a, "regex") == null) sb.Append(",\"auto_regex\":true");
        foreach (string k in new[] { "code_only", "every_match", "files_without_match" })
            if (TopLevelRaw(a, k) == "true") sb.Append(",\"").Append(k).Append("\":true");
        return sb.ToString();
    }

    // THE ERROR LOG EXTRAS: error_logs / error_log_scan / error_log_index are the server's
    // tools: the server runs them, this menu only checks and sends the optional arguments.
    // Absent keys are the server's own defaults. Pure.
    internal static string ErrorLogExtra(string args) {
        // Returns the fragments to forward, or a '!' message at the first malformed argument; one
        // bad key discards everything gathered. A JSON null counts as absent for most keys.
        // list_only, extract_with_source and group_messages refuse null, because they take only
        // true or false.
        var sb = new StringBuilder();
        string a = args ?? "";
        foreach (string k in new[] { "since_utc", "extract" }) {
            string raw = TopLevelRaw(a, k);
            if (raw != null && raw != "null") {
                // The first character of the raw value decides the type, so a number or boolean is
                // refused rather than turned into text.
                if (raw.Length == 0 || raw[0] != '"')
                    return "!'" + k + "' must be a string"
                        + (k == "since_utc" ? " such as 2026-11-10T08:00:00Z." : " (a regular expression).");
                string s = AgentControlBridge.TopLevelStr(a, k) ?? "";
                // A string that reads as empty is dropped rather than sent.
                if (s != "") sb.Append(",\"").Append(k).Append("\":").Append(MiniJson.Q(s));
            }
        }
        foreach (string k in new[] { "contains_any", "exclude", "levels" }) {
            string raw = TopLevelRaw(a, k);
            if (raw != null && raw != "null") {
                if (raw.Length == 0 || raw[0] != '[')
                    return "!'" + k + "' must be a list of strings, "
                        + "e.g. " + (k == "levels" ? "[\"fatal\",\"error\"]." : "[\"checkout.php\",\"Stripe\"].");
                // The array text from ExtractJsonArray is passed on as written; an empty result
                // adds nothing.
                string s = ExtractJsonArray(a, k);
                if (!string.IsNullOrEmpty(s)) sb.Append(",\"").Append(k).Append("\":").Append(s);
            }
        }
        string ml = TopLevelRaw(a, "max_line_len");
        if (ml != null && ml != "null") {
            int mlv;
            // A leading sign is allowed, so -1 passes. The value is written back from the parsed
            // int, so +5 goes out as 5. Values outside the int range are refused.
            if (!int.TryParse(ml, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out mlv))
                return "!'max_line_len' must be an integer (characters per line; 0 = the default 1200, "
                    + "-1 = no cut).";
            sb.Append(",\"max_line_len\":").Append(mlv);
        }
        string lo = TopLevelRaw(a, "list_only");
        if (lo != null) {
            if (lo != "true" && lo != "false") return "!'list_only' must be true or false.";
            if (lo == "true") sb.Append(",\"list_only\":true");
        }
        string art = TopLevelRaw(a, "artifact_ref");
        if (art != null && art != "null") {
            if (art.Length == 0 || art[0] != '"')
                return "!'artifact_ref' must be a string such as art_0123456789abcdef.";
            string s = AgentControlBridge.TopLevelStr(a, "artifact_ref") ?? "";
            if (s != "") sb.Append(",\"artifact_ref\":").Append(MiniJson.Q(s));
        }
        foreach (string k in new[] { "tail_bytes", "offset", "limit_bytes" }) {
            string raw = TopLevelRaw(a, k);
            if (raw != null && raw != "null") {
                // Byte counts are checked as text: an optional minus and 1 to 15 digits, so -20
                // passes. The raw text is sent unchanged.
                if (!System.Text.RegularExpressions.Regex.IsMatch(raw, @"^-?[0-9]{1,15}$"))
                    return "!'" + k + "' must be a whole number of bytes.";
                sb.Append(",\"").Append(k).Append("\":").Append(raw);
            }
        }
        string lt = TopLevelRaw(a, "log_timezone");
        if (lt != null && lt != "null") {
            if (lt.Length == 0 || lt[0] != '"')
                return "!'log_timezone' must be a string such as \"+01:00\" or \"Europe/Rome\".";
            // The timezone is trimmed before sending, and a blank one is dropped.
            string s = (AgentControlBridge.TopLevelStr(a, "log_timezone") ?? "").Trim();
            if (s != "") sb.Append(",\"log_timezone\":").Append(MiniJson.Q(s));
        }
        string wo = TopLevelRaw(a, "extract_with_source");
        if (wo != null) {
            if (wo != "true" && wo != "false") return "!'extract_with_source' must be true or false.";
            if (wo == "true") sb.Append(",\"extract_with_source\":true");
        }
        string wp = TopLevelRaw(a, "walk_project");
        // Unlike the other flags, walk_project forwards false as well, so the server sees an
        // explicit false.
        if (wp != null && wp != "null") {
            if (wp != "true" && wp != "false") return "!'walk_project' must be true or false.";
            sb.Append(",\"walk_project\":").Append(wp);
        }
        string gm = TopLevelRaw(a, "group_messages");
        if (gm != null) {
            if (gm != "true" && gm != "false") return "!'group_messages' must be true or false.";
            if (gm == "true") sb.Append(",\"group_messages\":true");
        }
        return sb.ToString();
    }
    // THE FETCH OPTIONS: fetch_url's optional arguments, checked and passed on as JSON
    // fragments; '!' and a message when one is malformed. 'find' takes a text or a list.
    // Pure; the server validates strictly.
    internal static string FetchOptionsJson(string args) {
        // Checks each option in a fixed order and returns a '!' message at the first malformed
        // one, dropping the fragments gathered so far. Flags are forwarded only when true, and
        // strings left empty are not sent.
        var sb = new StringBuilder();
        string a = args ?? "";
        string f = TopLevelRaw(a, "find");
        if (f != null) {
            // find is told apart by its first character: an array is passed through
            // ExtractJsonArray, a string is requoted, and a number or boolean is refused.
            if (f.Length > 0 && f[0] == '[') {
                string arr = ExtractJsonArray(a, "find");
                if (!string.IsNullOrEmpty(arr)) sb.Append(",\"find\":").Append(arr);
            } else if (f.Length > 0 && f[0] == '"') {
                string s = AgentControlBridge.TopLevelStr(a, "find");
                if (s != "") sb.Append(",\"find\":").Append(MiniJson.Q(s));
            } else return "!'find' must be a text, or an array of up to 5 texts.";
        }
        foreach (string k in new[] { "find_ignore_case", "headers_only" }) {
            f = TopLevelRaw(a, k);
            if (f != null) {
                if (f != "true" && f != "false") return "!'" + k + "' must be true or false.";
                if (f == "true") sb.Append(",\"").Append(k).Append("\":true");
            }
        }
        f = TopLevelRaw(a, "max_bytes");
        if (f != null) {
            // max_bytes must be 1 to 9 digits with no sign, so both 0 and 999999999 pass this
            // check; the raw text is forwarded.
            if (!System.Text.RegularExpressions.Regex.IsMatch(f, @"^[0-9]{1,9}$"))
                return "!'max_bytes' must be a whole number of bytes (at most 262144 come back).";
            sb.Append(",\"max_bytes\":").Append(f);
        }
        f = TopLevelRaw(a, "referer");
        if (f != null) {
            // A referer that is not a string sets r to null and is refused. An empty string is
            // accepted but not forwarded.
            string r = f.Length > 0 && f[0] == '"'
                ? (AgentControlBridge.TopLevelStr(a, "referer") ?? "").Trim() : null;
            System.Uri ru;
            // A non-empty referer must be absolute and http or https, at most 2048 characters,
            // free of line breaks, and without user info in the URL.
            if (r == null || (r != "" && (r.Length > 2048 || r.IndexOf('\r') >= 0 || r.IndexOf('\n') >= 0
                || !System.Uri.TryCreate(r, System.UriKind.Absolute, out ru)
                || (ru.Scheme != "http" && ru.Scheme != "https") || ru.UserInfo != "")))
                return "!'referer' must be an absolute http(s) URL (at most 2048 characters) on "
                    + "this project's proven domain; other headers cannot be set.";
            if (r != "") sb.Append(",\"referer\":").Append(MiniJson.Q(r));
        }
        f = TopLevelRaw(a, "user_agent");
        if (f != null) {
            // Lowercased before the lookup, so case is ignored; the lowercase form is what gets
            // forwarded.
            string ua = f.Length > 0 && f[0] == '"'
                ? (AgentControlBridge.TopLevelStr(a, "user_agent") ?? "").Trim().ToLowerInvariant() : null;
            if (ua == null || (ua != "" && Array.IndexOf(FetchUserAgents, ua) < 0))
                return "!'user_agent' is one of " + string.Join(", ", FetchUserAgents)
                    + " (a fixed list: a free User-Agent string is not accepted).";
            if (ua != "") sb.Append(",\"user_agent\":").Append(MiniJson.Q(ua));
        }
        f = TopLevelRaw(a, "timeout_s");
        if (f != null) {
            int ts;
            // NumberStyles.None allows no sign or spaces, so the value must be a bare 5 to 25. For
            // example, 30 is refused, and so is a quoted "10".
            if (!int.TryParse(f, NumberStyles.None, CultureInfo.InvariantCulture, out ts)
                || ts < 5 || ts > 25)
                return "!'timeout_s' must be a whole number of seconds from 5 to 25 (the "
                    + "GalsaTra server ends a request that stays silent for about 30 s).";
            sb.Append(",\"timeout_s\":").Append(ts);
        }
        f = TopLevelRaw(a, "follow_redirects");
        if (f != null) {
            if (f != "true" && f != "false") return "!'follow_redirects' must be true or false.";
            if (f == "true") sb.Append(",\"follow_redirects\":true");
        }
        // 'urls': an array of up to 8 URLs on the proven domain, passed on as written.
        f = TopLevelRaw(a, "urls");
        if (f != null) {
            // Only the opening bracket is checked here; the array text is forwarded as
            // ExtractJsonArray returns it.
            if (f.Length == 0 || f[0] != '[')
                return "!'urls' must be an array of up to 8 URLs (strings or "
                    + "{url, find, expect_status}) on the proven domain.";
            string arr = ExtractJsonArray(a, "urls");
            if (!string.IsNullOrEmpty(arr)) sb.Append(",\"urls\":").Append(arr);
        }
        // 'accept_encoding': one of a closed list.
        f = TopLevelRaw(a, "accept_encoding");
        if (f != null) {
            // Lowercased and trimmed like user_agent, so "GZIP" goes out as gzip.
            string ae = f.Length > 0 && f[0] == '"'
                ? (AgentControlBridge.TopLevelStr(a, "accept_encoding") ?? "").Trim().ToLowerInvariant()
                : null;
            if (ae == null || (ae != "" && Array.IndexOf(new[] {
                    "gzip", "deflate", "br", "identity" }, ae) < 0))
                return "!'accept_encoding' is one of gzip, deflate, br, identity (a closed list).";
            if (ae != "") sb.Append(",\"accept_encoding\":").Append(MiniJson.Q(ae));
        }
        // 'extract': a regular expression with one capture group; 'extract_max' caps the
        // captures (1 to 200).
        f = TopLevelRaw(a, "extract");
        if (f != null) {
            if (f.Length == 0 || f[0] != '"')
                return "!'extract' must be a regular expression string with one capture group.";
            string ex = AgentControlBridge.TopLevelStr(a, "extract");
            if (ex != "") sb.Append(",\"extract\":").Append(MiniJson.Q(ex));
        }
        f = TopLevelRaw(a, "extract_max");
        // A literal null counts as absent, and 0 is refused because the range starts at 1.
        if (f != null && f != "null") {
            int exm;
            if (!int.TryParse(f, NumberStyles.None, CultureInfo.InvariantCulture, out exm)
                || exm < 1 || exm > 200)
                return "!'extract_max' must be a whole number from 1 to 200.";
            sb.Append(",\"extract_max\":").Append(exm);
        }
        f = TopLevelRaw(a, "page_meta");
        if (f != null) {
            if (f != "true" && f != "false") return "!'page_meta' must be true or false.";
            if (f == "true") sb.Append(",\"page_meta\":true");
        }
        // 'production_ok' and 'production_reason': a POST to a production site.
        f = TopLevelRaw(a, "production_ok");
        if (f != null) {
            if (f != "true" && f != "false") return "!'production_ok' must be true or false.";
            if (f == "true") sb.Append(",\"production_ok\":true");
        }
        f = TopLevelRaw(a, "production_reason");
        if (f != null) {
            if (f.Length == 0 || f[0] != '"')
                return "!'production_reason' must be a string (why this POST to a production site "
                    + "is needed).";
            string pr = AgentControlBridge.TopLevelStr(a, "production_reason");
            if (pr != "") sb.Append(",\"production_reason\":").Append(MiniJson.Q(pr));
        }
        // THE REQUEST HEADERS: only the listed header names can be set; a malformed header set
        // answers with a '!' line, absent keeps the server's default set.
        string hj = FetchHeadersJson(a);
        if (hj != null && hj.StartsWith("!", StringComparison.Ordinal)) return hj;
        if (hj != null) sb.Append(hj);
        return sb.ToString();
    }
    internal static string FetchHeadersJson(string args) {
        // Returns null when there is nothing to send, a '!' message at the first bad entry, or a
        // headers fragment with names in their listed spelling and values trimmed.
        string raw = TopLevelRaw(args ?? "", "headers");
        if (raw == null || raw == "null") return null;
        var o = MiniJson.ParseObject(raw);
        if (o == null)
            return "!'headers' must be an object such as {\"Content-Type\": \"application/json\", "
                + "\"Accept\": \"application/json\", \"Origin\": \"https://www.example.com\"}: "
                + "only " + string.Join(", ", FetchHeaderNames) + " can be set.";
        if (o.Count == 0) return null;   // an empty object keeps the server's own default set
        var sb = new StringBuilder(",\"headers\":{");
        int n = 0;
        foreach (var kv in o) {
            string name = null;
            // Matching ignores case and surrounding spaces, and the name sent is the spelling from
            // FetchHeaderNames, so 'content-type' goes out in its listed form.
            foreach (string allowed in FetchHeaderNames)
                if (string.Equals(allowed, (kv.Key ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    name = allowed;                   // canonical case, on the way out
            if (name == null) {
                string lc = (kv.Key ?? "").Trim().ToLowerInvariant();
                // a cookie, a login or an identity header: the refusal says why
                string say = lc == "cookie" || lc == "authorization" || lc == "proxy-authorization"
                    ? " GalsaTra NEVER sends a cookie, a password or a login token to a site for you: a "
                      + "page behind a login is checked by a person in their own browser."
                    : lc == "user-agent" || lc == "referer" ? " Use the user_agent (fixed list) or "
                      + "referer (same domain) parameter instead." : "";
                // The echoed key is cut to 60 characters, so a long key does not flood the
                // message.
                return "!'headers': \"" + (kv.Key.Length > 60 ? kv.Key.Substring(0, 60) : kv.Key)
                    + "\" cannot be set; fetch_url accepts only " + string.Join(", ", FetchHeaderNames) + "." + say;
            }
            // Duplicates are found by searching the fragment built so far for the quoted listed
            // name plus a colon, so 'Accept' and 'accept' in one object are refused.
            if (sb.ToString().IndexOf(MiniJson.Q(name) + ":", StringComparison.Ordinal) >= 0)
                return "!'headers': " + name + " is listed twice (header names ignore case).";
            string v = kv.Value as string;
            // Values must be non-blank strings on one line, with at most 512 characters counted
            // before trimming. A CR or LF inside a value would start a new header line in the
            // request.
            if (v == null || v.Trim().Length == 0 || v.Length > 512
                || v.IndexOf('\r') >= 0 || v.IndexOf('\n') >= 0)
                return "!'headers': the value of " + name + " must be a non-empty string on one "
                    + "line (at most 512 characters).";
            // A comma goes before every entry except the first.
            if (n++ > 0) sb.Append(",");
            sb.Append(MiniJson.Q(name)).Append(":").Append(MiniJson.Q(v.Trim()));
        }
        return sb.Append("}").ToString();
    }

    // THE SHAPE CHECK on the way back: an answer that carries "request_headers" passes through;
    // an "ok":true answer without one came from a server that ignored the 'headers' argument -
    // say SO in one line INSIDE the JSON. Pure.
    internal static string FetchHeadersApplied(string fwd) {
        // Only a trimmed answer that starts with '{', contains the exact text "ok":true and has no
        // request_headers key is changed. Everything else, including "ok": true written with a
        // space, comes back untouched.
        string f = (fwd ?? "").Trim();
        if (f.Length < 2 || f[0] != '{' || f.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0
            || f.IndexOf("\"request_headers\"", StringComparison.Ordinal) >= 0) return fwd;
        // The note fields become the first members by dropping the answer's opening brace, so the
        // rest of the object stays as the server wrote it.
        return "{\"headers_not_applied\":true,\"headers_note\":" + MiniJson.Q("The GalsaTra server "
            + "answering this call predates 13.2.49.82 and does not know 'headers': the request "
            + "went out WITHOUT the Content-Type / Accept / Origin you asked for, so this answer "
            + "is what the site returns to a request without them.")
            + "," + f.Substring(1).TrimStart();
    }

    // THE CLEAR NAMING: the file a download SAVED is named IN FRONT of the server's answer under
    // 'key' (null: not named), next to whether it is deleted when the session ends and its
    // lifetime note; the rest of the answer is not edited. An answer that is not one JSON object
    // passes through.
    internal static string DownloadSavedToFirst(string json, string savedTo, string grantId,
                                                   bool keep, string key) {
        string j = (json ?? "").Trim();
        // Without a saved path, or without an object to extend, the answer returns exactly as
        // given.
        if (j.Length < 2 || j[0] != '{' || string.IsNullOrEmpty(savedTo)) return json;
        bool deleted;
        // DownloadLifetime gives the lifetime note and sets deleted. deleted_at_session_end is
        // always written; the path is written only when key is given.
        string note = AgentIo.DownloadLifetime(savedTo, grantId, keep, out deleted);
        var sb = new StringBuilder("{");
        if (key != null) sb.Append(MiniJson.Q(key)).Append(":").Append(MiniJson.Q(savedTo)).Append(",");
        sb.Append("\"deleted_at_session_end\":").Append(deleted ? "true" : "false");
        if (note != null)
            sb.Append(",").Append(MiniJson.Q((key ?? "saved_to") + "_note")).Append(":")
              .Append(MiniJson.Q(note));
        string rest = j.Substring(1).TrimStart();
        // For an empty answer {}, rest is just '}', so no comma is added. Otherwise a comma joins
        // the new fields to the server's first member.
        return sb.ToString() + (rest.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + rest;
    }

    // THE OPEN-SESSION GRANT MOVED TO THE FRONT: the 'grant_id' of the open, as a JSON fragment
    // to put in front. Pure; '' when there is no grant to name.
    internal static string OpenProjectGrantIdTop(string bridgeAnswer) {
        // Prefers grant_id inside the answer's grant object, then a top-level grant_id. Any
        // exception while parsing gives '' rather than failing the open.
        try {
            string b = TopLevelRaw(bridgeAnswer ?? "", "grant");
            string grantJ = b != null ? MiniJson.Str(MiniJson.ParseObject(b), "grant_id") : "";
            if (grantJ == "") grantJ = AgentControlBridge.TopLevelStr(bridgeAnswer ?? "", "grant_id") ?? "";
            // The fragment starts with a comma so it can follow existing members.
            return grantJ == "" ? "" : ",\"grant_id\":" + MiniJson.Q(grantJ);
        } catch { return ""; }
    }

    // READ_MANY PATH OBJECTS: in an array of paths, an object entry is {path, start_line,
    // end_line, max_line_len}; a malformed entry (a key it does not take, no path, or a bad
    // number) is refused in one line. null = nothing to refuse. Pure.
    internal static string ReadManyPathObjects(string pathsRaw) {
        // Only object entries are checked. Paths that do not parse as an array, and string entries
        // inside one, are left to the bridge.
        if (string.IsNullOrEmpty(pathsRaw)) return null;
        var l = MiniJson.Parse(pathsRaw) as List<object>;
        if (l == null) return null;   // a plain string path: the bridge's own flat path
        for (int i = 0; i < l.Count; i++) {
            var o = l[i] as Dictionary<string, object>;
            if (o == null) continue;   // plain strings among objects pass
            string at = "read_many: paths[" + i + "] ";
            foreach (string key in o.Keys)
                if (key != "path" && key != "start_line" && key != "end_line"
                    && key != "max_line_len")
                    return at + "has '" + key + "', which an entry of paths does not take: an "
                        + "object in paths is {path, start_line, end_line, max_line_len} with "
                        + "LINES (1-based, inclusive)"
                        + (key == "file" || key == "name" ? " - the file goes in 'path'" : "")
                        + (key == "offset" || key == "limit" ? "; offset/limit are BYTES and only "
                            + "read_file takes them" : "") + ". Nothing was read.";
            // pe stays null when there is no path key, which the check below refuses.
            object pe; o.TryGetValue("path", out pe);
            if (!(pe is string) || ((string)pe).Trim() == "")
                return at + "has no 'path' (a non-empty string): without it the entry would name "
                    + "no file. Nothing was read.";
            foreach (string nk in new[] { "start_line", "end_line", "max_line_len" }) {
                object nv;
                // Each number key may be absent or null. Otherwise it must be a double holding a
                // whole value of 0 or more, so 2.5, -1 and "3" are refused, while 0 passes.
                if (o.TryGetValue(nk, out nv) && nv != null
                    && (!(nv is double) || (double)nv < 0 || Math.Floor((double)nv) != (double)nv))
                    return at + "has " + nk + " that is not a whole number >= 0. Nothing was read.";
            }
        }
        return null;
    }

    // THE SAFE-USE HINT: the file name with every refused source extension turned to '_' plus
    // that part, and '.txt' added when the last part was one. Pure.
    internal static string SourceTextNameHint(string name) {
        // Keeps only the last path part, then walks the dot-separated parts after the first,
        // joining each refused one with '_' instead of '.'. Only the last part decides whether
        // '.txt' is added. Example, if 'php' is in the refused list: 'dir/a.php' gives a_php.txt,
        // while 'a.php.md' gives a_php.md.
        string n = name ?? "";
        int slash = Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
        if (slash >= 0) n = n.Substring(slash + 1);
        string[] seg = n.Split('.');
        // A name without a dot comes back as its last path part, unchanged.
        if (seg.Length < 2) return n;
        var sb = new StringBuilder(seg[0]);
        bool src = false;
        for (int k = 1; k < seg.Length; k++) {
            // The lookup trims and lowercases each part, but the output keeps the part as written.
            src = Array.IndexOf(AgentControlBridge.AttachmentRefusedExt,
                                seg[k].Trim().ToLowerInvariant()) >= 0;
            sb.Append(src ? '_' : '.').Append(seg[k]);
        }
        if (!src) return sb.ToString();   // the last extension is not refused
        return sb.Append(".txt").ToString();
    }

    // THE NO-GRANT ANSWER of the syndication tools.
    internal static string SyndicationNoGrantText(string tool, string projectName) {
        // Chooses among three refusals: one for syndication_get, one for tools where
        // SyndicationToolChanges is true, and one for the rest. Only the middle one mentions a
        // project_name that was passed.
        string pn = string.IsNullOrEmpty(projectName) ? "" : " (project_name '" + projectName + "' is not taken here)";
        if (tool == "syndication_get")
            return "syndication_get needs 'grant_id' (a session you opened on the conversation's "
                + "project) or, since 13.2.49.95, 'project_name' alone (a read without a session: nothing is marked read). Nothing was sent.";
        return SyndicationToolChanges(tool)
            ? tool + " requires the 'grant_id' of YOUR open session ON THE PROJECT of the "
              + "conversation" + pn + ": a message is written from a session, and it is attributed "
              + "to that session and its person. To write in a conversation of ANOTHER project: "
              + "open_project on THAT project (a one-line objective such as 'answer conversation "
              + "K7P2XY' is enough), syndication_get the conversation, " + tool + " with that "
              + "grant_id, then finish_session. Writing with project_name alone, or with a session "
              + "of a different project, is not available. Nothing was sent."
            : tool + " requires 'grant_id': the grant_id open_project returned to you "
              + "(Syndication questions and answers belong to your session on the project). "
              + "Nothing was sent.";
    }

}
}
