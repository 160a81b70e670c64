/// ══════════════════════════════════════════════════════════════════════════
/// AgentMcpServer - syndication as MCP tools. Partial.
///
/// Checks the arguments of the syndication tools, builds the payload the
/// bridge forwards and, for the ops that change state, mints the request_id
/// here, before anything is sent.
/// ══════════════════════════════════════════════════════════════════════════
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra;

internal static partial class AgentMcpServer
{
    /// Top-level raw token for key k on a minified object, or null. A string
    /// value comes back with its quotes, so the caller can tell a string from
    /// any other kind of value.
    internal static string TopLevelRaw(string obj, string key)
    {
        // Either guard returns null at once, so a missing object or key reads the same as a key
        // that is not in the object.
        if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return null;
        // found keeps the last match because the scan goes on after a hit: with duplicate keys
        // such as {"a":1,"a":2}, the value returned for "a" is 2.
        string found = null;
        // depth counts braces and brackets together. The object's own members sit at depth 1, so a
        // key inside a nested object or array never matches.
        int depth = 0;
        bool inStr = false, esc = false;
        var sb = new StringBuilder();
        // pendingKey holds the text of the string that just closed. It survives only until the
        // next non-whitespace character, so it names a key only when a colon follows it with
        // nothing but spaces in between.
        string pendingKey = null;
        for (int i = 0; i < obj.Length; i++)
        {
            char c = obj[i];
            if (inStr)
            {
                if (esc) { sb.Append(c); esc = false; continue; }
                if (c == '\\') { esc = true; continue; }
                // Every closing quote sets pendingKey, including the quotes of string values. Only
                // the colon test below treats that text as a key.
                if (c == '"') { inStr = false; pendingKey = sb.ToString(); continue; }
                sb.Append(c); continue;
            }
            switch (c)
            {
                case '"': inStr = true; sb.Clear(); continue;
                case '{': case '[': depth++; pendingKey = null; continue;
                case '}': case ']': depth--; pendingKey = null; continue;
                case ':':
                    // On a match the value is read raw, and i jumps to its last character. The
                    // contents of that value are therefore never re-scanned for quotes or braces.
                    if (depth == 1 && pendingKey == key)
                    {
                        int vend;
                        string raw = SynRawValueAt(obj, i + 1, out vend);
                        // When the value is cut short, SynRawValueAt returns null. found then
                        // keeps any earlier hit, and the scan goes on from the colon.
                        if (raw != null) { found = raw; i = vend - 1; }
                    }
                    pendingKey = null; continue;
                case ',': pendingKey = null; continue;
            }
            // Any other character ends the chance for the last string to be a key. An example is
            // the first digit of a number value.
            if (!char.IsWhiteSpace(c)) pendingKey = null;
        }
        return found;
    }

    /// One JSON value starting at or after start, raw: a string (quotes
    /// included), an object, an array, or a scalar up to the next delimiter.
    private static string SynRawValueAt(string s, int start, out int fine)
    {
        // Whitespace after the colon is skipped. fine is set to the first non-space position even
        // when null is returned.
        int i = start;
        while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        fine = i; if (i >= s.Length) return null;
        int begin = i;
        // For a string, the scan runs to the first unescaped quote, and a backslash skips the
        // character after it. The result keeps both quotes. An unterminated string gives null.
        if (s[i] == '"')
        {
            i++;
            bool esc = false;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (esc) { esc = false; continue; }
                if (c == '\\') { esc = true; continue; }
                if (c == '"') { fine = i + 1; return s.Substring(begin, fine - begin); }
            }
            return null;
        }
        if (s[i] == '{' || s[i] == '[')
        {
            // depth starts at 0, and the opening character raises it to 1. The value ends where
            // depth is back to 0, and braces and brackets are not matched by kind. Brackets inside
            // strings don't count: `{"a":[1,"]"]}` comes back whole.
            int depth = 0;
            bool inStr = false, esc = false;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (inStr)
                {
                    if (esc) { esc = false; continue; }
                    if (c == '\\') { esc = true; continue; }
                    if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{' || c == '[') { depth++; continue; }
                if (c == '}' || c == ']')
                {
                    depth--;
                    if (depth == 0) { fine = i + 1; return s.Substring(begin, fine - begin); }
                }
            }
            return null;
        }
        while (i < s.Length && s[i] != ',' && s[i] != '}' && s[i] != ']' && !char.IsWhiteSpace(s[i])) i++;
        fine = i;
        return i > begin ? s.Substring(begin, i - begin) : null;
    }

    /// Checks the arguments of a syndication tool, has the request_id minted
    /// when the op changes state, and returns the payload for the bridge -
    /// without the session_ref, which it adds after the routing decision.
    /// null plus the error when nothing may be sent.
    internal static string SyndicationPayload(string tool, string args, out string err, out string requestId)
    {
        // Both outs are cleared first, so every return path leaves them defined.
        err = null; requestId = null;
        // Arguments that are empty or don't start with '{' are read as "{}". Every parameter then
        // counts as absent, so each required one is refused with its own message.
        string raw = (args ?? "").Trim(); if (raw.Length < 2 || raw[0] != '{') raw = "{}";
        // parts holds the payload and stays open until the end of the method. raw2 puts a comma
        // before a member only once something is already in it, that is when Length > 1.
        var parts = new StringBuilder("{");
        var errs = new List<string>();
        // raw2 writes the value verbatim, for numbers, booleans, arrays and objects that were
        // checked first. The key is written unescaped and is only ever one of the literal names
        // below.
        Action<string, string> raw2 = (k, v) => { if (parts.Length > 1) parts.Append(","); parts.Append('"').Append(k).Append("\":").Append(v); };
        Action<string, string> str = (k, v) => raw2(k, "\"" + JEsc(v) + "\"");
        // A parameter that is not a string is refused, not trimmed.
        Func<string, string> s = k =>
        {
            // An absent key gives "", so later Trim calls never meet null. The raw token starts
            // with a quote only for a string, so {"subject":12} is refused. The decoded text comes
            // from AgentControlBridge.TopLevelStr.
            string t = TopLevelRaw(raw, k); if (t == null) return "";
            if (t.Length == 0 || t[0] != '"') { errs.Add("'" + k + "' must be a string"); return ""; }
            return AgentControlBridge.TopLevelStr(raw, k);
        };
        // A closed-set word, refused with the list of the accepted ones.
        Func<string, string[], string, string> en = (k, vals, what) => { string v = s(k).Trim().ToUpperInvariant(); if (v != "" && Array.IndexOf(vals, v) < 0) errs.Add("'" + k + "' must be one of " + string.Join(", ", vals) + " (" + what + ")"); return v; };
        // An array is forwarded as its raw text, once MiniJson.Parse shows every element is a
        // string. An empty array passes. An absent key gives null, so callers write nothing.
        Func<string, string> strArr = k =>
        {
            string t = TopLevelRaw(raw, k); if (t == null) return null;
            var arr = MiniJson.Parse(t) as List<object>;
            bool ok = arr != null; if (arr != null) foreach (var x in arr) if (!(x is string)) ok = false;
            if (!ok) { errs.Add("'" + k + "' must be an array of strings"); return null; }
            return t;
        };
        // A top-level true/false, raw; any other value is refused, named, before anything is sent.
        Func<string, string> need = k =>
        {
            string t = TopLevelRaw(raw, k); if (t == null) return null;
            // The raw token is compared, so the string "true" is refused: its token keeps the
            // quotes.
            if (t != "true" && t != "false") { errs.Add("'" + k + "' must be true or false"); return null; }
            return t;
        };
        // A whole number, forwarded RAW and unchanged; a value that is not a whole number is refused before anything is sent.
        Func<string, string> num = k =>
        {
            string t = TopLevelRaw(raw, k); if (t == null) return null;
            // The pattern takes 1 to 9 digits, so the value always fits an int. "-1", "1.5", "1e3"
            // and the string "12" are refused. Leading zeros, as in 007, pass unchanged.
            if (!Regex.IsMatch(t, @"^[0-9]{1,9}$")) { errs.Add("'" + k + "' must be a whole number"); return null; }
            return t;
        };
        // The read and the search filters.
        Action<bool> filters = withWaiting =>
        {
            // Filter values are forwarded only when they are non-empty after trimming. withWaiting
            // picks which key list is read: SynFilterKeysList or SynFilterKeysSearch.
            foreach (var fk in withWaiting ? SynFilterKeysList : SynFilterKeysSearch) { var fv = s(fk).Trim(); if (fv != "") str(fk, fv); }
            foreach (var ek in new[] { "offset", "max_bytes" }) { var ev = num(ek); if (ev != null) raw2(ek, ev); }
        };
        // Any tool that is not list, search or ask falls into the last branch, which requires
        // question_id.
        bool read = tool == "syndication_list", search = tool == "syndication_search",
             ask = tool == "syndication_ask";
        if (read)
        {
            // box is lowercased before the check, so its case doesn't matter. A refused value is
            // still appended, but the error list stops the send at the end.
            string box = s("box").Trim().ToLowerInvariant();
            if (box != "" && Array.IndexOf(SynBoxes, box) < 0) errs.Add("'box' must be one of " + string.Join(", ", SynBoxes));
            if (box != "") str("box", box);
            var lim = num("limit"); if (lim != null) raw2("limit", lim);
            filters(true);
            // not_replying is checked only when the key is present, and this branch checks only
            // its length without adding it to parts. A non-string value has already been refused
            // by s, which then returns "".
            string nr = s("not_replying").Trim();
            if (TopLevelRaw(raw, "not_replying") != null && (SynChars(nr) < ReplyDeclineMin || SynChars(nr) > 300))
                errs.Add("'not_replying' takes " + ReplyDeclineMin + " to 300 characters: why this session will not reply in the conversations waiting now (e.g. \"read-only session, no mandate to answer\")");
        }
        else if (search)
        {
            // An empty q gets one error. The length is counted by SynChars, so three emoji count
            // as 3 characters even though each takes two UTF-16 units.
            string q = s("q").Trim();
            if (q == "") errs.Add("syndication_search requires 'q': the words to look for");
            else if (SynChars(q) < 3 || SynChars(q) > 500) errs.Add("'q' takes 3 to 500 characters");
            else str("q", q);
            var lim = num("limit"); if (lim != null) raw2("limit", lim);
            filters(false);
        }
        else if (ask)
        {
            string subject = s("subject").Trim(), body = s("body").Trim();
            // Both are required, and one error names both.
            if (subject == "" || body == "") errs.Add("syndication_ask requires 'subject' (the question in one line) and 'body' (the question in full)");
            // A question takes at most 4000 bytes: the count in, where the rest
            // goes, and that an attachment still applies.
            int qBytes = Encoding.UTF8.GetByteCount(body);
            // The limit is in UTF-8 bytes, not characters. 2000 "é" characters take 2 bytes each,
            // make 4000 bytes and pass; 2001 make 4002 and are refused.
            if (qBytes > 4000) errs.Add("ERR_BODY_TOO_LONG - 'body' is " + qBytes + " bytes and a question takes at most " + 4000 + ": shorten it, or ask the core in " + 4000 + " bytes and add the rest as the next message (syndication_post on the same code), or put the long text in a .md file of your transfer sandbox and attach it (attachments)");
            // The subject length is checked only when the subject is non-empty, so an empty one
            // gets only the earlier error.
            if (subject != "" && (SynChars(subject) < 3 || SynChars(subject) > 120)) errs.Add("'subject' takes 3 to 120 characters (it is " + SynChars(subject) + "): the question in one line, the detail goes in 'body'");
            // ttype is "" when absent. An unknown value stays in ttype, uppercased, with an error.
            // It then matches none of the type checks below.
            string ttype = en("target_type", new[] { "PROJECT", "USER_AGENT", "AGENT_SESSION", "WORKSTREAM", "ALL_AGENTS" }, "who should answer");
            string tuser0 = s("target_user").Trim(), tref0 = s("target_session_ref").Trim(), twf0 = s("target_workstream_id").Trim();
            // tnSet counts how many of the three target fields were given.
            int tnSet = (tuser0 != "" ? 1 : 0) + (tref0 != "" ? 1 : 0) + (twf0 != "" ? 1 : 0);
            if (tnSet > 1) errs.Add("give only ONE of target_user, target_session_ref, target_workstream_id");
            // With no type given, it is inferred from the first non-empty field, in the order
            // target_user, target_session_ref, target_workstream_id, and otherwise PROJECT. With
            // only target_session_ref, ttype becomes AGENT_SESSION. With two fields the first
            // wins, but the error above already blocks the send.
            if (ttype == "")
                ttype = tuser0 != "" ? "USER_AGENT" : (tref0 != "" ? "AGENT_SESSION" : (twf0 != "" ? "WORKSTREAM" : "PROJECT"));
            // From here, an explicit type must match its fields. Each targeted type requires its
            // own field and refuses the other two. PROJECT and ALL_AGENTS take none.
            if (ttype == "PROJECT" && tnSet > 0) errs.Add("target_type PROJECT goes to any relevant agent: it takes no target_user, target_session_ref or target_workstream_id");
            if (ttype == "USER_AGENT" && tuser0 == "") errs.Add("target_type USER_AGENT requires 'target_user': the person whose agents should answer");
            if (ttype == "AGENT_SESSION" && tref0 == "") errs.Add("target_type AGENT_SESSION requires 'target_session_ref': the session_ref of that agent session");
            if (ttype == "WORKSTREAM" && twf0 == "") errs.Add("target_type WORKSTREAM requires 'target_workstream_id' (WS-...)");
            if (ttype == "USER_AGENT")
            {
                if (tref0 != "" || twf0 != "") errs.Add("target_type USER_AGENT takes only target_user");
            }
            else if (ttype == "AGENT_SESSION") { if (tuser0 != "" || twf0 != "") errs.Add("target_type AGENT_SESSION takes only target_session_ref"); }
            else if (ttype == "WORKSTREAM") { if (tuser0 != "" || tref0 != "") errs.Add("target_type WORKSTREAM takes only target_workstream_id"); }
            if (ttype == "ALL_AGENTS" && tnSet > 0) errs.Add("target_type ALL_AGENTS asks every other Owner/Manager's agent: it takes no target_user, target_session_ref or target_workstream_id");
            // A bare server session id is not a session_ref: it is refused here,
            // with where to find the right ref.
            if (tref0 != "" && _synServerSid.IsMatch(tref0)) errs.Add("target_session_ref takes the session_ref shown in agents_now, in the other sessions or in a routing - never a server session id or a grant_id");
            // priority is optional. When given it is uppercased, so "high" is accepted as HIGH.
            string priority = en("priority", new[] { "NORMAL", "HIGH", "BLOCKING" }, "how urgent");
            string parentq = s("parent_question_id").Trim();
            // A forced new question that carries no reason is refused BEFORE it goes out.
            string fn0 = need("force_new"), frn0 = s("force_reason").Trim();
            // force_new:true needs a reason. A reason without force_new is still accepted but must
            // have at least 3 characters. A force_new that is not true or false has already been
            // refused by need.
            if (fn0 == "true" && frn0 == "") errs.Add("force_new:true requires 'force_reason': why the existing matches do not answer your question");
            else if (frn0 != "" && SynChars(frn0) < 3) errs.Add("'force_reason' takes at least 3 characters: say why the existing matches do not answer you");
            // Over MCP these go as typed arrays; they are put under "related"
            // with their native names.
            string rp = strArr("related_paths"), ri = strArr("related_planning_items"), re = strArr("related_environment_items");
            // The payload is assembled even when errors exist, since they are only acted on at the
            // end. The keys go out in the order subject, body, target, related, then the optional
            // fields.
            str("subject", subject); str("body", body);
            // target always carries type, followed only by the non-empty fields, escaped. With
            // only target_user "ops" it is {"type":"USER_AGENT","user_label":"ops"}.
            var sb = new StringBuilder("{\"type\":\"").Append(ttype).Append("\"");
            if (tuser0 != "") sb.Append(",\"user_label\":\"").Append(JEsc(tuser0)).Append("\"");
            if (tref0 != "") sb.Append(",\"session_ref\":\"").Append(JEsc(tref0)).Append("\"");
            if (twf0 != "") sb.Append(",\"workstream_id\":\"").Append(JEsc(twf0)).Append("\"");
            raw2("target", sb.Append("}").ToString());
            // related is written only when at least one of the three arrays was given. Each array
            // goes in raw, as strArr checked it.
            if (rp != null || ri != null || re != null)
            {
                var rb = new StringBuilder("{");
                if (rp != null) rb.Append("\"paths\":").Append(rp);
                if (ri != null) rb.Append(rb.Length > 1 ? "," : "").Append("\"planning_items\":").Append(ri);
                if (re != null) rb.Append(rb.Length > 1 ? "," : "").Append("\"environment_items\":").Append(re);
                raw2("related", rb.Append("}").ToString());
            }
            if (priority != "") str("priority", priority);
            if (parentq != "") str("parent_question_id", parentq);
            string relq = s("related_to").Trim();
            if (relq != "") str("related_to", relq);
            // force_new is forwarded raw as true or false whenever given, including false.
            if (fn0 != null) raw2("force_new", fn0);
            if (frn0 != "") str("force_reason", frn0);
            // A question always waits for a reply: needs_reply:false is refused.
            var nr0 = need("needs_reply"); if (nr0 != null) raw2("needs_reply", nr0);
            // needs_reply has already been appended by this point. A false value adds this error,
            // so nothing is sent.
            if (nr0 == "false")
                errs.Add(SynAskNeedsReplyFalse);
        }
        else
        {
            // question_id is forwarded as given, after trimming. No format check is made on it
            // here.
            string qid = s("question_id").Trim();
            if (qid == "") errs.Add(tool + " requires 'question_id': the Q-... id of the question, or its 6-character code (e.g. K7P2XY; an older 4-character code still works)");
            else str("question_id", qid);
            if (tool == "syndication_claim")
            {
                // release:true needs a reason. A reason given without release is forwarded as
                // well.
                string rel = need("release"), why = s("reason").Trim();
                if (rel == "true" && why == "") errs.Add("release:true requires 'reason': why another agent is better placed");
                if (rel != null) raw2("release", rel);
                if (why != "") str("reason", why);
            }
            else if (tool == "syndication_answer")
            {
                // An answer body is trimmed and required; it has no byte limit in this method.
                string body = s("body").Trim();
                if (body == "") errs.Add("syndication_answer requires 'body': the answer (or, with outcome INSUFFICIENT_PROJECT_EVIDENCE, what is missing)");
                else str("body", body);
                string outc = en("outcome", new[] { "ANSWERED", "INSUFFICIENT_PROJECT_EVIDENCE" }, "the kind of answer");
                if (outc != "") str("outcome", outc);
                // SynEvidence gets the raw token, or null when the key is absent, and adds its own
                // errors. It returns a rebuilt array or null.
                string evs = SynEvidence(TopLevelRaw(raw, "evidence"), errs);
                if (evs != null) raw2("evidence", evs);
                string rp = strArr("related_paths");
                // Only related_paths is read for an answer, and it is wrapped as {"paths":[...]}
                // under related.
                if (rp != null) raw2("related", "{\"paths\":" + rp + "}");
                string conf = en("confidence", new[] { "HIGH", "MEDIUM", "LOW" }, "how sure the answer is");
                if (conf != "") str("confidence", conf);
                string lim = s("limitations").Trim();
                if (lim != "") str("limitations", lim);
                string pp = en("propose_promotion", new[] { "PLANNING", "ENVIRONMENT" }, "what the people could add it to");
                if (pp != "") str("propose_promotion", pp);
            }
            else if (tool == "syndication_request_clarification")
            {
                string body = s("body").Trim();
                if (body == "") errs.Add("syndication_request_clarification requires 'body': what you need the asker to clarify");
                else str("body", body);
            }
            else if (tool == "syndication_comment")
            {
                string body = s("body").Trim();
                // A comment body takes at most 1500 UTF-8 bytes. The error reports the actual byte
                // count.
                if (body == "") errs.Add("syndication_comment requires 'body': the comment (a short note, not an answer)");
                else if (Encoding.UTF8.GetByteCount(body) > 1500) errs.Add("'body' takes at most 1500 bytes for a comment (it is " + Encoding.UTF8.GetByteCount(body) + "): for a full answer use syndication_answer");
                else str("body", body);
                // One optional answer id; without it the comment goes on the question.
                string aid = s("answer_id").Trim().ToUpperInvariant();
                // The id is uppercased before the check, so "a-7" is accepted as A-7. A number
                // with a leading zero, such as A-07, is refused.
                if (aid != "" && !Regex.IsMatch(aid, @"^A-[1-9][0-9]{0,8}$")) errs.Add("'answer_id' takes the A-... id of an answer of that question (or omit it to comment on the question)");
                else if (aid != "") str("answer_id", aid);
            }
            // Posting, editing and deleting a message: the message itself may be
            // up to 4000 bytes.
            else if (tool == "syndication_post")
            {
                // The attachments are checked here for their errors, but only their count is used:
                // it allows an empty body when files are attached.
                int nAtt = SynAttachmentPaths(TopLevelRaw(raw, "attachments"), errs).Count;
                string body = s("body").Trim();
                // With attachments and an empty body, the else branch still writes "body":"".
                if (body == "" && nAtt == 0) errs.Add("syndication_post requires 'body': your message (it may be empty only when you send attachments)");
                else if (Encoding.UTF8.GetByteCount(body) > 4000) errs.Add("'body' takes at most 4000 bytes (it is " + Encoding.UTF8.GetByteCount(body) + "): shorten it, send it again with split:true (GalsaTra posts it as up to " + 5 + " numbered messages), or put the long text in a .md file of your transfer sandbox and attach it (attachments)");
                else str("body", body);
                // needs_reply is forwarded raw whenever it is a boolean.
                var nr = need("needs_reply"); if (nr != null) raw2("needs_reply", nr);
            }
            else if (tool == "syndication_edit_message")
            {
                string mid = s("message_id").Trim().ToUpperInvariant();
                string body = s("body").Trim();
                // Three id forms are accepted: Q-12, Q-12:C-3 and A-7. The numbers may not start
                // with zero, and lowercase input has already been uppercased.
                if (!Regex.IsMatch(mid, @"^(Q-[1-9][0-9]{0,8}(:C-[1-9][0-9]{0,6})?|A-[1-9][0-9]{0,8})$")) errs.Add("syndication_edit_message requires 'message_id': the id of your message as syndication_get shows it (Q-12, A-7 or Q-12:C-3)"); else str("message_id", mid);
                if (body == "") errs.Add("syndication_edit_message requires 'body': the whole corrected text");
                else if (Encoding.UTF8.GetByteCount(body) > 4000) errs.Add("'body' takes at most 4000 bytes (it is " + Encoding.UTF8.GetByteCount(body) + ")");
                else str("body", body);
                var nr = need("needs_reply"); if (nr != null) raw2("needs_reply", nr);
            }
            else if (tool == "syndication_delete_message")
            {
                string mid = s("message_id").Trim().ToUpperInvariant();
                // This pattern refuses a bare question id such as Q-12. Only a comment (Q-12:C-3)
                // or an answer (A-7) matches.
                if (!Regex.IsMatch(mid, @"^(Q-[1-9][0-9]{0,8}:C-[1-9][0-9]{0,6}|A-[1-9][0-9]{0,8})$")) errs.Add("syndication_delete_message requires 'message_id': the id of your message as syndication_get shows it (A-7 or Q-12:C-3)"); else str("message_id", mid);
            }
            else if (tool == "syndication_get")
            {
                // "offset" and "limit" walk a conversation a page at a time.
                // Forwarded raw like the other numbers.
                foreach (var gk in new[] { "offset", "limit" }) { var go = num(gk); if (go != null) raw2(gk, go); }
                { var gc = need("compact"); if (gc != null) raw2("compact", gc); }
                {
                    // An explicit messages_only wins. Otherwise the presence of after_id or last
                    // turns it on, unless compact is the raw true. {"last":5} adds
                    // messages_only:true, while {"last":5,"compact":true} does not. Only the
                    // presence of the keys is tested, even when their values are refused.
                    var gm = need("messages_only"); if (gm != null) raw2("messages_only", gm);
                    else if (TopLevelRaw(raw, "after_id") != null || TopLevelRaw(raw, "last") != null) { if (TopLevelRaw(raw, "compact") != "true") raw2("messages_only", "true"); }
                }
                { var gr = need("mark_read"); if (gr != null) raw2("mark_read", gr); }
                {
                    string amid = s("after_id").Trim().ToUpperInvariant();
                    // after_id accepts the same three id forms as message_id and is uppercased
                    // first.
                    if (amid != "" && !Regex.IsMatch(amid, @"^(Q-[1-9][0-9]{0,8}(:C-[1-9][0-9]{0,6})?|A-[1-9][0-9]{0,8})$")) errs.Add("'after_id' takes the id of a message of this conversation as syndication_get shows it (Q-12, A-7 or Q-12:C-3)");
                    else if (amid != "") str("after_id", amid);
                    string la = num("last");
                    // num accepts "0" and "000". Stripping the zeros leaves "", so both are
                    // refused. "05" passes and is forwarded raw.
                    if (la != null) { if (la.TrimStart('0') == "") errs.Add("'last' takes a whole number from 1 to 500 (the last N messages)"); else raw2("last", la); }
                    // Giving both keys is refused whatever their values.
                    if (TopLevelRaw(raw, "after_id") != null && TopLevelRaw(raw, "last") != null) errs.Add("give only one of 'after_id' and 'last'");
                    {
                        // not_replying is checked only by length here and is not added to parts in
                        // this branch.
                        string nnr = s("not_replying").Trim();
                        if (TopLevelRaw(raw, "not_replying") != null && (SynChars(nnr) < ReplyDeclineMin || SynChars(nnr) > 300))
                            errs.Add("'not_replying' takes " + ReplyDeclineMin + " to 300 characters: why this session will not reply in this conversation (e.g. \"read-only session, no mandate to answer\")");
                    }
                    // out_file is checked as true/false and not forwarded.
                    need("out_file");
                }
            }
            else if (tool == "syndication_attachment")
            {
                // An absent file gives "", which SynAttachmentId turns into null. A valid id is
                // forwarded with its prefix normalised to F-.
                var aid = SynAttachmentId(s("file"));
                if (aid == null) errs.Add("syndication_attachment requires 'file': the attachment id as syndication_get shows it (F-...)");
                else str("file", aid);
                // local_path is read only so that a non-string value is refused. It is not added
                // to the payload.
                s("local_path");
            }
            // The cancel, with the reason the question owner will see.
            else if (tool == "syndication_cancel")
            {
                // The reason is required and must have at least 3 characters, counted by SynChars.
                string why = s("reason").Trim();
                if (why == "") errs.Add("syndication_cancel requires 'reason': why the question is no longer needed (the project sees it)");
                else if (SynChars(why) < 3) errs.Add("'reason' takes at least 3 characters: why the question is no longer needed");
                else str("reason", why);
            }
        }
        // A request_id rides every call whose op changes state: the given one
        // when it is well formed, a freshly minted one otherwise.
        if (SyndicationToolChanges(tool))
        {
            // For tools where SyndicationToolChanges is false, request_id is never read, so a
            // value given to those tools is ignored.
            string arg = s("request_id").Trim();
            if (arg != "" && !_synReqId.IsMatch(arg)) errs.Add("'request_id' takes up to 64 letters, digits, - or _");
            // A malformed id is still assigned here. The error exit clears requestId again, so the
            // caller never gets an id for a call that was not sent.
            requestId = arg != "" ? arg : NewSyndicationRequestId();
            str("request_id", requestId);
        }
        // All errors are reported in one message, prefixed with the tool name and joined with ";
        // ".
        if (errs.Count > 0) { err = tool + ": " + string.Join("; ", errs.ToArray()) + ". Nothing was sent."; requestId = null; return null; }
        // The object is closed without session_ref, which the caller adds.
        return parts.Append("}").ToString();
    }

    // The evidence check: an array of at most 12 items, carrying exactly
    // type, ref and note - any other field is refused.
    private static string SynEvidence(string raw, List<string> errs)
    {
        // Absent evidence gives null, and nothing is forwarded.
        if (raw == null) return null;
        if (!(MiniJson.Parse(raw) is List<object> items)) { errs.Add("'evidence' must be an array of {type, ref, note}"); return null; }
        // The item count is checked before any single item is.
        if (items.Count > ContinueMaxRounds) { errs.Add("'evidence' takes at most 12 items"); return null; }
        var b = new StringBuilder("[");
        foreach (var it in items)
        {
            // The first bad item ends the check with one error. The whole evidence then comes back
            // null, never partly built.
            if (!(it is Dictionary<string, object> d)) { errs.Add("each 'evidence' item must be an object {type, ref, note}"); return null; }
            // An item may carry only type, ref and note, and a missing note is allowed.
            foreach (var key in d.Keys) if (key != "type" && key != "ref" && key != "note") { errs.Add("evidence item: unknown field '" + key + "' (it takes type, ref, note)"); return null; }
            // type is uppercased, so it is matched against SynEvidenceTypes without regard to
            // case.
            string type = MiniJson.Str(d, "type").Trim().ToUpperInvariant(), r = MiniJson.Str(d, "ref").Trim(), note = MiniJson.Str(d, "note").Trim();
            if (Array.IndexOf(SynEvidenceTypes, type) < 0) { errs.Add("evidence type must be one of " + string.Join(", ", SynEvidenceTypes)); return null; }
            if (r == "") { errs.Add("each evidence item needs 'ref' (an id, a path, a commit...)"); return null; }
            // The output is rebuilt from the parsed values, not copied from the raw text. An empty
            // note is left out, and an empty array comes back as "[]".
            if (b.Length > 1) b.Append(",");
            b.Append("{\"type\":\"").Append(type).Append("\",\"ref\":\"").Append(JEsc(r)).Append("\"");
            if (note != "") b.Append(",\"note\":\"").Append(JEsc(note)).Append("\"");
            b.Append("}");
        }
        return b.Append("]").ToString();
    }

    /// The local files an agent attaches to a message, as an array of strings.
    /// A path, not content. When the argument is there and not a list of
    /// paths, the problem goes into errs and the list comes back empty.
    internal static List<string> SynAttachmentPaths(string raw, List<string> errs)
    {
        // The list is always non-null. An absent argument gives an empty list with no error.
        var list = new List<string>();
        if (raw == null) return list;
        if (!(MiniJson.Parse(raw) is List<object> items)) { errs.Add("'attachments' must be an array of local file paths (in GalsaTra's transfer sandbox)"); return list; }
        foreach (var it in items)
        {
            // The first non-string or blank item returns a new empty list. Any paths gathered
            // before it are dropped.
            if (!(it is string s) || s.Trim() == "") { errs.Add("each item of 'attachments' must be a non-empty local file path"); return new List<string>(); }
            list.Add(s.Trim());
        }
        // An empty array is refused. More than 10 paths are refused too, but the full list still
        // comes back, so the count the caller sees includes them all.
        if (list.Count == 0) errs.Add("'attachments' is empty: omit it, or name the files to attach");
        else if (list.Count > 10) errs.Add("a message takes at most " + 10 + " attachments (you gave " + list.Count + ")");
        return list;
    }

    /// One attachment id, F-..., out of the string a reader left. null when it
    /// is not one. Only letters and digits are accepted after the prefix.
    internal static string SynAttachmentId(string v)
    {
        string s = (v ?? "").Trim();
        // The prefix may be either case, followed by 6 to 64 letters or digits. "f-abc123" gives
        // "F-abc123": only the prefix is changed, and the rest keeps its case.
        if (!Regex.IsMatch(s, @"^[Ff]-[0-9A-Za-z]{6,64}$")) return null;
        return "F-" + s.Substring(2);
    }

    /// The syndication entries of an agents_now body: the objects of its
    /// "syndication" array, under "data" or at the top level.
    internal static List<Dictionary<string, object>> LiveSyndicationItems(string lr)
    {
        // The result is never null. Any exception leaves it as collected so far, which is empty
        // unless the failure comes after the copy loop.
        var items = new List<Dictionary<string, object>>();
        try
        {
            List<object> arr = null;
            var doc = MiniJson.ParseObject(lr ?? "");
            if (doc != null)
            {
                var data = MiniJson.Obj(doc, "data");
                // data.syndication is tried first. The top-level syndication array is used only
                // when that is missing.
                if (data != null) arr = MiniJson.Arr(data, "syndication");
                if (arr == null) arr = MiniJson.Arr(doc, "syndication");
            }
            else
            {
                // Not an object: dig out the value of the field - `"syndication": [...]` -
                // with a bracket-balanced, quote-aware reach.
                string v = SynValueOfKey(lr ?? "", "syndication", '[', ']');
                if (!string.IsNullOrEmpty(v)) arr = MiniJson.Parse(v) as List<object>;
            }
            // Elements that are not objects are skipped.
            if (arr != null) foreach (var o in arr) if (o is Dictionary<string, object> d) items.Add(d);
        }
        catch { }
        return items;
    }

    /// The value of `"key": [...]` out of whatever text, or null.
    private static string SynValueOfKey(string s, string key, char open, char close)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // The first "key": followed by the open character matches anywhere in the text, with
        // whitespace allowed around the colon. The key is escaped with Regex.Escape, and the "\\"
        // before open makes a bracket literal.
        var seek = Regex.Match(s, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\" + open);
        if (!seek.Success) return null;
        // BalancedAfter receives the text starting at the key's opening quote.
        return BalancedAfter(s.Substring(seek.Index), key, open, close);
    }

    /// Characters, which is what "takes 3 to 500 characters" means to an agent.
    internal static int SynChars(string t)
    {
        if (string.IsNullOrEmpty(t)) return 0;
        int n = 0;
        // A surrogate pair counts once: "a😀" has Length 3 and gives 2. A lone surrogate counts as
        // one character, and combining marks count separately.
        for (int i = 0; i < t.Length; i++) { n++; if (char.IsHighSurrogate(t[i]) && i + 1 < t.Length && char.IsLowSurrogate(t[i + 1])) i++; }
        return n;
    }

    /// <summary>
    /// The string read from the dictionary comes back trimmed.
    /// </summary>
    internal static string SynS(Dictionary<string, object> d, string k) => MiniJson.Str(d, k).Trim();
    internal static int SynN(Dictionary<string, object> d, string k)
    {
        // The TYPE before the value: a number is taken as it is, anything else is parsed, 0 when it is not a number.
        if (d == null || !d.TryGetValue(k, out var raw) || raw == null) return 0;
        // A double is truncated toward zero, so 3.9 gives 3.
        if (raw is double dd) return (int)dd;
        // Any other type goes through its invariant string form and int.TryParse. "12" gives 12,
        // while "1.5" and true give 0.
        return int.TryParse(Convert.ToString(raw, System.Globalization.CultureInfo.InvariantCulture), out var n) ? n : 0;
    }
    internal static Dictionary<string, object> SynO(Dictionary<string, object> d, string k) => MiniJson.Obj(d, k);
    /// <summary>
    /// SynPlural(1, "item", "items") gives "1 item", and 0 gives "0 items".
    /// </summary>
    private static string SynPlural(int n, string one, string many) => n + " " + (n == 1 ? one : many);

    /// A server session id has no business in an agent's hands: each one in the text is replaced.
    internal static string SynScrub(string t) => t == null ? null : _synServerSid.Replace(t, "(a session)");

    /// A sentence that already ends well is left as it is.
    internal static string SynEndSentence(string t)
    {
        // null becomes "", and trailing whitespace is removed before the last character is looked
        // at.
        t = (t ?? "").TrimEnd();
        // Text ending in ?, ., ! or : is kept as it is. Otherwise a period is added, so "Done"
        // becomes "Done.", and empty text stays empty.
        return t == "" || "?.!:".IndexOf(t[t.Length - 1]) >= 0 ? t : t + ".";
    }
}
