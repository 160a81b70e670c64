/*
 * Tracks, per project, which waiting-conversation keys and which long note texts the agent has
 * already been given, and uses that to shrink the JSON that tool calls forward. The seen-keys list
 * moves in three ways: RequestFields puts it into outgoing requests, StateJsonPart saves it, and
 * Restore loads it back through Remember. AnswerFirstCompact builds a text block that opens the
 * answer with the conversations waiting for a reply and ready-made calls. StripRenderedTexts,
 * DedupeNotes and RulesTextPointer then cut from the forwarded JSON whatever that block or an
 * earlier answer already carried. Both shared dictionaries are static and guarded by one lock. A
 * last group reduces large file reads to a key layout and drops raw directory lines when parsed
 * entries are present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>
    /// How much the MCP spends per tool call. "Show everything, every time" is a lot
    /// per open_project, and most of that is the same for a whole session: the rules, the
    /// orientation, and the conversations already read. Everything here could always be
    /// recovered with one more call; withholding repeated text from calls that can repeat
    /// it changes nothing about what your person wrote, and the work gets better, not
    /// worse, for it - what decides a reply is the substance, not the number of bytes.
    /// (13.2.50.8)
    /// </summary>
    internal static class AgentMcpCtx
    {
        // ------------------------------------------------------------------
        // 1. WHAT THIS SESSION HAS ALREADY READ.
        //    By project (a connection can hold several, and what one of them
        //    read says nothing about another).
        // ------------------------------------------------------------------
        internal const int ShownMax = 200;       // keys kept per project
        /// <summary>
        /// This cap also applies to _note, but there reaching it clears every project at once
        /// instead of dropping only the oldest.
        /// </summary>
        internal const int ShownProjectsMax = 30; // projects kept, oldest forgotten first
        /// <summary>
        /// Maps a normalised project key to its seen keys, oldest first; Remember treats the first
        /// key this dictionary enumerates as the oldest project.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _shown
            = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// One lock guards both _shown and _note, so the reset helpers and every reader and writer
        /// of either map use it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// A key is exactly 16 lowercase hex characters; uppercase or shorter values are rejected
        /// everywhere IsKey is used.
        /// </summary>
        private static readonly Regex _key = new Regex("^[0-9a-f]{16}$");

        /// <summary>The ready calls that close the answer-first block: read each
        /// conversation, then write the next message IN it. The argument order of
        /// syndication_post is (grant_id, question_id, body).</summary>
        internal const string CallsPattern =
            "-> For each one: syndication_get {\"grant_id\":\"{G}\",\"question_id\":\"<code>\"} reads the whole conversation, " +
            "then syndication_post {\"grant_id\":\"{G}\",\"question_id\":\"<code>\",\"body\":\"<your answer: from the project's evidence, " +
            "or what is missing>\"} writes the next message IN it.";

        private static string PKey(string project)
        {
            // Null and surrounding whitespace become "", and case is ignored, so " Alpha" and
            // "alpha" share one entry; Remember and SeenBefore refuse the empty key.
            return (project ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Null-tolerant, so callers can pass a value straight from an "as string" cast.
        /// </summary>
        internal static bool IsKey(string k) { return k != null && _key.IsMatch(k); }

        /// <summary>The keys this connection's project has read, oldest first.</summary>
        internal static List<string> ShownFor(string project)
        {
            // The list is copied while the lock is held, so callers can iterate it while Remember
            // keeps changing the stored list.
            lock (_lock)
            {
                List<string> l;
                // An unknown project gives a new empty list, never null.
                return _shown.TryGetValue(PKey(project), out l) ? new List<string>(l) : new List<string>();
            }
        }

        /// <summary>Remember what a call has returned, so the next one can leave it out.
        /// Newest keys stay; the list is kept short because it is travelling inside
        /// every request. (13.2.50.8)</summary>
        internal static int Remember(string project, IEnumerable<string> keys)
        {
            string p = PKey(project);
            // An empty project key or a null sequence records nothing and reports 0 added.
            if (p == "" || keys == null) return 0;
            int added = 0;
            lock (_lock)
            {
                List<string> l;
                if (!_shown.TryGetValue(p, out l))
                {
                    // Making room for a new project evicts one existing project with all of its
                    // keys, so that project's conversations count as unseen again.
                    if (_shown.Count >= ShownProjectsMax)
                    {   // forget the oldest project first (insertion order is enough)
                        string oldest = null;
                        foreach (var k in _shown.Keys) { oldest = k; break; }
                        if (oldest != null) _shown.Remove(oldest);
                    }
                    l = new List<string>();
                    _shown[p] = l;
                }
                foreach (var k in keys)
                {
                    // Malformed keys and keys already present are skipped, so the return value
                    // counts only keys that are really new.
                    if (!IsKey(k) || l.Contains(k)) continue;
                    l.Add(k);
                    added++;
                }
                // Trims from the front so the newest 200 survive: 195 stored plus 10 new gives
                // 205, and the first 5 are dropped and would count as new if they came back.
                if (l.Count > ShownMax) l.RemoveRange(0, l.Count - ShownMax);
            }
            return added;
        }

        /// <summary>
        /// Clears both the seen keys and the note fingerprints, unlike ResetNotesForTest, which
        /// clears only the notes.
        /// </summary>
        internal static void ResetForTest() { lock (_lock) { _shown.Clear(); _note.Clear(); } }

        /// <summary>Next to generation and load in the _sn block: it is what tells the
        /// model these conversations have been read already, with the same call
        /// available for one it wants to see again. (13.2.50.8)</summary>
        internal static string StateJsonPart()
        {
            lock (_lock)
            {
                // Returns "" rather than an empty array; the leading comma in the non-empty result
                // shows it is meant to be appended inside an existing JSON object.
                if (_shown.Count == 0) return "";
                var projects = new List<string>(_shown.Keys);
                // Sorting by ordinal order makes the saved text the same whatever order the
                // projects were first seen in.
                projects.Sort(StringComparer.Ordinal);
                var sb = new StringBuilder(",\"conversations_shown\":[");
                for (int i = 0; i < projects.Count; i++)
                {
                    if (i > 0) sb.Append(",");
                    // The project name goes through MiniJson.Q, while keys below are written
                    // between bare quotes: Remember stores only 16-hex keys, which contain no
                    // characters that JSON needs to escape.
                    sb.Append("{\"project\":").Append(MiniJson.Q(projects[i])).Append(",\"keys\":[");
                    var keys = _shown[projects[i]];
                    for (int k = 0; k < keys.Count; k++)
                    {
                        if (k > 0) sb.Append(",");
                        sb.Append("\"").Append(keys[k]).Append("\"");
                    }
                    sb.Append("]}");
                }
                return sb.Append("]").ToString();
            }
        }

        /// <summary>On load: what a previous session of this connection had read, so
        /// the first open_project here already knows it.</summary>
        internal static void Restore(Dictionary<string, object> state)
        {
            // Reads the "conversations_shown" array in the shape StateJsonPart writes; when the
            // array is absent, nothing changes.
            var list = MiniJson.Arr(state, "conversations_shown");
            if (list == null) return;
            foreach (var item in list)
            {
                var o = item as Dictionary<string, object>;
                // Items that are not objects, or that have no keys array, are skipped one by one
                // instead of aborting the whole restore.
                if (o == null) continue;
                var keys = MiniJson.Arr(o, "keys");
                if (keys == null) continue;
                var kl = new List<string>();
                foreach (var k in keys)
                {
                    string s = k as string;
                    if (IsKey(s)) kl.Add(s);
                }
                // Going through Remember applies the same caps, project eviction and key
                // normalisation as live calls; an empty project name is dropped there.
                Remember(MiniJson.Str(o, "project"), kl);
            }
        }

        /// <summary>
        /// Produces fields to append to an outgoing request: it always asks for the compact context
        /// and lists this project's seen keys. With none, it still sends an empty array.
        /// </summary>
        internal static string RequestFields(string project)
        {
            var sb = new StringBuilder(",\"syndication_compact\":true,\"conversations_shown\":[");
            var keys = ShownFor(project);
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("\"").Append(keys[i]).Append("\"");
            }
            return sb.Append("]").ToString();
        }

        /// <summary>Did the server answer in the compact context?</summary>
        internal static bool IsCompact(Dictionary<string, object> syn)
        {
            // Compact means only that a "compact" object is present; its contents are not checked
            // here.
            return syn != null && MiniJson.Obj(syn, "compact") != null;
        }

        // ------------------------------------------------------------------
        // 2. ANSWER FIRST: pull the message that waits to the TOP of the answer.
        //    Today it is found at syndication.needs_reply_topics[i].latest_message,
        //    after "grant", "coordination", "rules", "continuity" and "text"
        //    (the whole project): the model answers the PROJECT
        //    and that message is a footnote. One line in the language that
        //    already leads the orientation, written by the server because only
        //    the server knows. (13.2.50.8)
        // ------------------------------------------------------------------
        internal static string ListedOnlyLead(Dictionary<string, object> syn, int n)
        {
            // Picks the lead for topics listed by header only: with no "texts_left_out" in
            // compact, n=3 gives "3 more, beyond the text this answer carries: ", otherwise the
            // minimal-context wording.
            var cs = syn == null ? null : MiniJson.Obj(syn, "compact");
            if (cs == null || AgentMcpServer.SynS(cs, "texts_left_out") == "")
                return n + " more, beyond the text this answer carries: ";
            return n + " listed WITHOUT their text (context \"minimal\"; they all still wait for your side: " +
                "syndication_get reads each one whole): ";
        }

        /// <summary>The seen keys of the conversations in needs_reply_topics, each once.</summary>
        internal static List<string> KeysOf(Dictionary<string, object> syn)
        {
            var keys = new List<string>();
            // Collects seen_key values in topic order, keeping only valid 16-hex keys and each one
            // once, which is the form Remember accepts.
            var topics = MiniJson.Arr(syn, "needs_reply_topics");
            if (topics != null) foreach (var o in topics)
            {
                string k = MiniJson.Str(o as Dictionary<string, object>, "seen_key");
                if (IsKey(k) && !keys.Contains(k)) keys.Add(k);
            }
            return keys;
        }

        // All key helpers through SynS, which returns MiniJson.Str escaped ("\n" as
        // two characters): keys must be matched against the REAL code and index
        // back into the same messages.
        private static string Ref(Dictionary<string, object> d)
        {
            // Prefers a short_code that passes IsShortCode and otherwise falls back to
            // conversation_id; "" means the topic has no usable code, and AnswerFirstCompact drops
            // it.
            string sc = AgentMcpServer.SynS(d, "short_code");
            return AgentMcpServer.IsShortCode(sc) ? sc : AgentMcpServer.SynS(d, "conversation_id");
        }

        private static bool Outside(Dictionary<string, object> d)
        {
            object b;
            // Outside when "outside" is a real boolean true, or when an outside_this_session text
            // is non-empty; a string "true" does not count.
            return (d.TryGetValue("outside", out b) && b is bool && (bool)b)
                || AgentMcpServer.SynS(d, "outside_this_session") != "";
        }

        /// <summary>The point of WHY it is outside, without the boilerplate that follows:
        /// the first sentence of the full line.</summary>
        private static string OutsideShort(Dictionary<string, object> d)
        {
            string full = AgentMcpServer.SynS(d, "outside_this_session");
            // A flag without explanatory text gives the generic phrase; a topic with neither gives
            // "", which callers read as not outside.
            if (full == "") return Outside(d) ? "not about this session's declared work" : "";
            int dot = full.IndexOf(". ", StringComparison.Ordinal);
            // Keeps up to the first ". ": "Not in scope. Declared work is X." gives "Not in
            // scope", and a one-sentence text loses only its final dots; a ". " at index 0 is
            // ignored.
            return dot > 0 ? full.Substring(0, dot) : full.TrimEnd('.');
        }

        /// <summary>The compact reading of a waiting conversation, written BEFORE that
        /// project's text: code, subject, who is waiting and why, the waiting message
        /// word for word when it travelled, the latest message, and the exact calls.
        /// (13.2.50.9)</summary>
        internal static string AnswerFirstCompact(Dictionary<string, object> syn, string gid, DateTime now)
        {
            // Null means there is no block to put in front of the answer; the same happens below
            // when nothing waits.
            if (syn == null) return null;
            var topics = MiniJson.Arr(syn, "needs_reply_topics");
            var withCode = new List<Dictionary<string, object>>();
            if (topics != null) foreach (var i in topics)
            {
                var t = i as Dictionary<string, object>;
                // Only topics with a usable code are listed, because every listed topic must be
                // reachable through the ready calls.
                if (t != null && Ref(t) != "") withCode.Add(t);
            }
            // The count can run ahead of the items (beyond the travel cap, or a
            // connection that dropped one): say what still waits, then say where the
            // rest is, rather than counting what could not be shown.
            int waiting = Math.Max(AgentMcpServer.SynN(syn, "needs_reply"), withCode.Count);
            // The larger of the server's count and the coded topics is used: needs_reply 7 with 5
            // coded topics gives a header of 7 and a closing "(2 more: ...)"; 0 and none gives
            // null.
            if (waiting == 0) return null;
            // Without a grant id, the calls still render with a visible placeholder instead of an
            // empty grant_id.
            if (string.IsNullOrEmpty(gid)) gid = "<grant_id>";

            var sb = new StringBuilder(waiting == 1
                ? "ANSWER THIS 1 CONVERSATION FIRST. "
                : "ANSWER THESE " + waiting + " CONVERSATIONS FIRST. ")
                .Append("They wait for your side (you, your user or your user's other agents). " +
                "Do this BEFORE any other work: read each conversation, then write the next message " +
                "IN it - the answer from the project's evidence, or what is missing " +
                "(INSUFFICIENT_PROJECT_EVIDENCE), or a clarification you need; never a new question. " +
                "A message takes at most 4000 bytes: say the rest in the next message, or attach a file. " +
                "finish_session refuses to close (NEEDS_REPLY_PENDING) while one still waits, " +
                "unless you give needs_reply_override with the reason.");
            // Topics fall into three groups by their text state: full numbered entries, headers
            // marked shown_before, and other headers; "shown" numbers only the full entries.
            var shownBefore = new List<string>();
            var headers = new List<string>();
            bool anyOutside = false;
            int shown = 0;
            foreach (var t in withCode)
            {
                // The "text" field decides the group: "included" together with a waiting body is
                // written out in full, and anything else becomes a one-line header.
                string text = AgentMcpServer.SynS(t, "text");
                string code = Ref(t);
                string sub = AgentMcpServer.SynLineOf(AgentMcpServer.SynS(t, "subject"), 90);
                var wm = AgentMcpServer.SynO(t, "waiting_message");
                string pri = AgentMcpServer.SynS(t, "priority");
                if (Outside(t)) anyOutside = true;
                // How long the reply has waited is measured from the waiting message's utc against
                // the caller's "now", so the block can be tested with a fixed clock.
                string waitTail = AgentMcpServer.ReplyWaitedText(wm == null ? "" : AgentMcpServer.SynS(wm, "utc"), now);

                // The compact context refuses the repetition: a conversation whose saw
                // fingerprint was already read travels WITHOUT its message. Say WHERE
                // that message is rather than still naming it here as something you hold
                // (it is already in your hands). (13.2.50.8)
                if (text == "included" && wm != null && wm.ContainsKey("body"))
                {
                    // Numbering counts only full entries, so header-only topics never break the 1,
                    // 2, 3 sequence.
                    shown++;
                    sb.Append("\n").Append(shown).Append(". ").Append(code).Append(" - ").Append(sub);
                    if (pri != "") sb.Append(" [").Append(pri).Append("]");
                    string outsideShort = OutsideShort(t);
                    if (outsideShort != "") sb.Append(" (").Append(outsideShort).Append(")");
                    // Line breaks inside the body become spaces so each message stays on one
                    // indented line under its numbered heading.
                    sb.Append("\n   ")
                      .Append(AgentMcpServer.SynWho(wm.ContainsKey("by") ? wm["by"] : null, false)).Append(" wrote")
                      .Append(waitTail != "" ? " (" + waitTail + ")" : "")
                      .Append(": ").Append(AgentMcpServer.SynEndSentence(AgentMcpServer.SynS(wm, "body")
                            .Replace("\r", " ").Replace("\n", " ")));
                    // The same answer as needs_reply_topics[i].waiting_message.body, and
                    // it carries attachments, which that body does not. (13.2.50.8)
                    string atts = AgentMcpServer.SynS(wm, "attachments");
                    // Attachments are shown in brackets after the waiting message's text.
                    if (atts != "") sb.Append(" (").Append(atts).Append(")");
                    // The last message of the conversation when it is someone else's,
                    // which for a conversation people are speaking in is often closer
                    // to what has to be answered than the one that waits. (13.2.50.8)
                    var lm = AgentMcpServer.SynO(t, "latest_message");
                    // The latest message is added only when it has a body, as a second indented
                    // "Then ..." line.
                    if (lm != null && AgentMcpServer.SynS(lm, "body") != "")
                    {
                        // "waiting " is removed and " ago" added because this line says when the
                        // latest message arrived, not how long a reply has been waiting.
                        string lmTail = AgentMcpServer.ReplyWaitedText(AgentMcpServer.SynS(lm, "utc"), now).Replace("waiting ", "");
                        sb.Append("\n   Then ")
                          .Append(AgentMcpServer.SynWho(lm.ContainsKey("by") ? lm["by"] : null, false))
                          .Append(lmTail != "" ? " (" + lmTail + " ago)" : "")
                          .Append(": ")
                          .Append(AgentMcpServer.SynEndSentence(AgentMcpServer.SynS(lm, "body")
                                .Replace("\r", " ").Replace("\n", " ")));
                    }
                }
                else
                {
                    // Header form: code, subject in quotes, and priority in brackets when present,
                    // for example AB12 "Budget" [high] (Ann; 2 days), where the values are made
                    // up.
                    string head = code + " \"" + sub + "\"" + (pri != "" ? " [" + pri + "]" : "");
                    var parts = new List<string>();
                    // Topics marked shown_before leave out the writer's name, which an earlier
                    // answer already gave.
                    if (text != "shown_before" && wm != null && wm.ContainsKey("by"))
                        parts.Add(AgentMcpServer.SynWho(wm["by"], false));
                    if (waitTail != "") parts.Add(waitTail);
                    // Headers use the fixed outside phrase; only full entries carry the reason's
                    // first sentence from OutsideShort.
                    if (Outside(t)) parts.Add("not about this session's declared work");
                    if (parts.Count > 0) head += " (" + string.Join("; ", parts.ToArray()) + ")";
                    // Headers for topics the agent already saw are kept apart from the others, so
                    // each group gets its own lead sentence below.
                    if (text == "shown_before") shownBefore.Add(head); else headers.Add(head);
                }
            }
            // "And" is prefixed only when numbered full entries come before this sentence.
            if (shownBefore.Count > 0)
                sb.Append("\n").Append(shown > 0 ? "And " : "").Append(shownBefore.Count)
                  .Append(" already listed earlier in this conversation, unchanged since (they still wait): ")
                  .Append(string.Join(", ", shownBefore.ToArray())).Append(".");
            if (headers.Count > 0)
                sb.Append("\n").Append(ListedOnlyLead(syn, headers.Count))
                  .Append(string.Join(", ", headers.ToArray())).Append(".");
            // Points to syndication_list for the topics counted but not listed, instead of
            // numbering items that cannot be shown.
            if (waiting > withCode.Count)
                sb.Append("\n(").Append(waiting - withCode.Count)
                  .Append(" more: syndication_list shows them under needs_reply.)");
            // Only the listing passes through SynScrub; the ready calls and hints are appended
            // after it, so they are never scrubbed.
            string blockText = AgentMcpServer.SynScrub(sb.ToString());

            // The grant id replaces every {G} in CallsPattern, which appears in both the get call
            // and the post call.
            return blockText + "\n"
                + CallsPattern.Replace("{G}", gid)
                + " " + NotReplyingHint
                + (anyOutside ? " " + OutsideFooter : "");
        }

        // The finishing instructions of the answer-first block.
        internal const string NotReplyingHint =
            "If this session will not reply in one, say why once with syndication_get <code> " +
            "not_replying:\"<why>\" (then GALSATRA REPLY REMINDER stops naming it here); " +
            "finish_session still asks needs_reply_override.";
        internal const string OutsideFooter =
            "Those marked \"not about this session's declared work\" still wait for your side " +
            "(your person): answer them, or say why not with needs_reply_override at finish_session.";

        // ------------------------------------------------------------------
        // 3. WHAT THIS CALL LEAVES WHERE A SMALLER ONE ALREADY TOLD IT:
        //    the conversation text, in every answer of the
        //    session (13.2.50.8): in minimal the conversations keep only
        //    what the ANSWER FIRST block does not already carry.
        // ------------------------------------------------------------------
        internal const string TextsAboveNote =
            "Every conversation of needs_reply_topics is written out in the ANSWER FIRST block " +
            "at the top of this answer (the message that waits and latest_message word for word, " +
            "who and since when, the ready calls): " +
            "here only its code, title and text state. syndication_get reads each conversation whole.";

        /// <summary>The raw coordination object of the forwarded text, under grant when
        /// there is one.</summary>
        private static string CoordRaw(string fwd)
        {
            string grant = AgentMcpServer.TopLevelRaw(fwd ?? "", "grant");
            // Looks for coordination under a top-level grant when there is one, and otherwise at
            // the top level of the forwarded text; callers treat a null result as no coordination.
            return AgentMcpServer.TopLevelRaw(grant ?? fwd ?? "", "coordination");
        }

        /// <summary>Replace one raw value's exact text in the forwarded string; never
        /// re-serialise the whole call (keys and order of everything else stay).</summary>
        private static string Splice(string fwd, string vecchio, string nuovo)
        {
            // Replaces only the first ordinal occurrence of the old text, and returns the input
            // unchanged when it is not found.
            int i = fwd.IndexOf(vecchio, StringComparison.Ordinal);
            return i < 0 ? fwd : fwd.Substring(0, i) + nuovo + fwd.Substring(i + vecchio.Length);
        }

        /// <summary>Compact context: every conversation of needs_reply_topics keeps only
        /// its identity, subject, text state and priority, leaving out what repeats the
        /// ANSWER FIRST block at the top of the answer; compact's note is removed, the
        /// waiting_fingerprint is dropped, and texts_above names the block. Any other
        /// shape returns unchanged. (13.2.50.8)</summary>
        internal static string StripRenderedTexts(string fwd)
        {
            // Any failure while parsing or rewriting falls back to the original forwarded text.
            try
            {
                string coord = CoordRaw(fwd);
                string syn = coord == null ? null : AgentMcpServer.TopLevelRaw(coord, "syndication");
                if (syn == null) return fwd;
                var d = MiniJson.ParseObject(syn);
                // Outside the compact context the topics keep all their fields, because there is
                // no ANSWER FIRST block that repeats them.
                if (!IsCompact(d)) return fwd;
                var topics = MiniJson.Arr(d, "needs_reply_topics");
                if (topics == null || topics.Count == 0) return fwd;
                var newTopics = new List<object>();
                foreach (var o in topics)
                {
                    var obj = o as Dictionary<string, object>;
                    // Items that are not objects are dropped from the rewritten list instead of
                    // being copied.
                    if (obj == null) continue;
                    var keep = new Dictionary<string, object>(StringComparer.Ordinal);
                    // This whitelist removes everything else, such as waiting_message and
                    // latest_message, because the block at the top already carries those.
                    foreach (string k in new[] { "conversation_id", "short_code", "subject", "text", "priority" })
                        if (obj.ContainsKey(k)) keep[k] = obj[k];
                    newTopics.Add(keep);
                }
                d["needs_reply_topics"] = newTopics;
                d.Remove("waiting_fingerprint");
                var c = MiniJson.Obj(d, "compact");
                if (c != null) c.Remove("note");
                d["texts_above"] = TextsAboveNote;
                // The new syndication text is spliced into the coordination text first, and then
                // that into the whole call, so bytes outside this object keep their original
                // layout.
                return Splice(fwd, coord, Splice(coord, syn, AgentMcpServer.JsonText(d)));
            }
            catch { return fwd; }
        }

        // ------------------------------------------------------------------
        // 4. NOTE in a repeated RESPONSE: the RULES in full, and the long
        //    "note" everywhere (orientation: what the server cannot verify).
        //    Both re-emitted in every open_project of a session, both text
        //    the model has already read. (13.2.50.8)
        // ------------------------------------------------------------------
        private static readonly Dictionary<string, HashSet<string>> _note
            = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);

        /// <summary>
        /// Fingerprint of 24 hex characters taken from the first 12 bytes of SHA-256 over the UTF-8
        /// text; null hashes the same as "".
        /// </summary>
        private static string Sha(string s)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                var sb = new StringBuilder();
                for (int i = 0; i < 12; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Has this project already had this note/text in an answer?
        /// Fingerprint per (kind, text): the same words under another project
        /// are shown again (the rule there may differ). (13.2.50.8)</summary>
        internal static bool SeenBefore(string project, string kind, string text)
        {
            string p = PKey(project);
            // An empty project or empty text counts as unseen and is not recorded, so it is shown
            // every time.
            if (p == "" || string.IsNullOrEmpty(text)) return false;
            // The kind prefix keeps identical words apart when they arrive under different kinds,
            // for example "note:" followed by 24 hex characters.
            string fp = kind + ":" + Sha(text);
            lock (_lock)
            {
                HashSet<string> h;
                if (!_note.TryGetValue(p, out h))
                {
                    // Once 30 projects hold fingerprints, the whole map is cleared, so every
                    // project sees its notes once more.
                    if (_note.Count >= ShownProjectsMax) _note.Clear();
                    h = new HashSet<string>(StringComparer.Ordinal);
                    _note[p] = h;
                }
                // The first call with a given text records it and returns false; only later calls
                // return true, so the first answer keeps the full note.
                if (h.Contains(fp)) return true;
                // A set that has grown past 500 fingerprints is emptied before the new one is
                // added, which starts the repetition check over for that project.
                if (h.Count > 500) h.Clear();
                h.Add(fp);
                return false;
            }
        }

        internal static void ResetNotesForTest() { lock (_lock) { _note.Clear(); } }

        /// <summary>The content-language header in one line (13.2.50.8).</summary>
        internal static string LangShort(string line)
        {
            // Matches only a header that starts with "CONTENT LANGUAGE" and a code of 2 or 3
            // lowercase letters, such as "CONTENT LANGUAGE it ...", which keeps "CONTENT LANGUAGE
            // it" and appends the reminder; any other line, null included, comes back unchanged.
            var m = System.Text.RegularExpressions.Regex.Match(line ?? "", @"^CONTENT LANGUAGE ([a-z]{2,3})");
            return m.Success
                ? "CONTENT LANGUAGE " + m.Groups[1].Value
                    + " (the same as in your previous open_project of this conversation: write what people read in this language)"
                : line;
        }

        /// <summary>Walk the response (two levels: grant and child objects; messages
        /// deeper are readings, not names) and leave, of each repeated long note,
        /// the marker in its place. "note" and keys ending in "_note": the keys that
        /// carry orientation the model can read once. (13.2.50.8)</summary>
        private static int DedupeIn(Dictionary<string, object> o, string project, int livello)
        {
            int changed = 0;
            // The keys are copied first because values are overwritten inside the loop.
            foreach (var key in new List<string>(o.Keys))
            {
                object val = o[key];
                string s = val as string;
                // Only string values under "note" or a key ending in "_note", at least NoteMin
                // characters long, are fingerprinted; shorter notes are never recorded.
                if (s != null && (key == "note" || key.EndsWith("_note", StringComparison.Ordinal))
                    && s.Length >= NoteMin)
                {
                    // The first appearance is kept and recorded; only a repeat is swapped for the
                    // marker, and each swap is counted.
                    if (SeenBefore(project, "note", s)) { o[key] = SameNoteMarker; changed++; }
                    continue;
                }
                // Called with level 1, this recursion goes one step deeper, so objects at levels 1
                // and 2 are scanned and nothing below them.
                if (livello < 2)
                {
                    var child = val as Dictionary<string, object>;
                    if (child != null) changed += DedupeIn(child, project, livello + 1);
                }
            }
            return changed;
        }

        /// <summary>In the compact context, the coordination object with every repeated
        /// long note replaced by its marker; any other shape returns unchanged.</summary>
        internal static string DedupeNotes(string fwd, string project)
        {
            try
            {
                string coord = CoordRaw(fwd);
                var d = MiniJson.ParseObject(coord ?? "");
                // The compact test looks at the syndication object inside coordination; with no
                // coordination, or outside compact, the text is returned untouched.
                if (d == null || !IsCompact(MiniJson.Obj(d, "syndication"))) return fwd;
                // When no note was replaced, the original text is returned instead of a
                // re-serialised copy.
                if (DedupeIn(d, project, 1) == 0) return fwd;
                // Only the coordination text is replaced; the rest of the call keeps its exact
                // original form.
                return Splice(fwd, coord, AgentMcpServer.JsonText(d));
            }
            catch { return fwd; }
        }

        /// <summary>The rules NEXT TO the ANSWER FIRST block (13.2.50.8): when the rules
        /// are already shown above, a long RULES text further down shrinks to a pointer
        /// to that block.</summary>
        internal static string RulesTextPointer(string fwd, bool rulesShownAbove)
        {
            // Does nothing unless the caller states the rules already appear above and there is
            // text to search.
            if (!rulesShownAbove || string.IsNullOrEmpty(fwd)) return fwd;
            // Group 1 is the whole quoted JSON string, quotes and escape sequences included, under
            // "text" or "rules_text" and starting "RULES (always apply"; only the first match is
            // used.
            var m = Regex.Match(fwd, @"""(?:text|rules_text)""\s*:\s*(""RULES \(always apply(?:[^""\\]|\\.)*"")");
            // A string of 300 characters or fewer, quotes counted, is left as it is, since a
            // pointer would save little.
            if (!m.Success || m.Groups[1].Length <= 300) return fwd;
            // The quoted pointer takes the exact place of the old string, so the surrounding JSON
            // stays valid.
            return fwd.Substring(0, m.Groups[1].Index) + MiniJson.Q(RulesPointer)
                 + fwd.Substring(m.Groups[1].Index + m.Groups[1].Length);
        }
        /// <summary>
        /// Stands in for a long note that DedupeNotes found repeated for the same project.
        /// </summary>
        internal const string SameNoteMarker =
            "[the same note as in your previous open_project of this conversation: not repeated]";

        /// <summary>Where the answer already carries the rules text, a repeat of it points
        /// at that place instead of carrying all its words again. (13.2.50.8)</summary>
        internal const string RulesPointer =
            "[the RULES text is the RULES block above, word for word: not repeated in this JSON " +
            "(context \"minimal\"). project_program (action get, section environment) returns every rule]";
        /// <summary>
        /// Notes shorter than this stay in every answer; DedupeIn never fingerprints them.
        /// </summary>
        internal const int NoteMin = 200;

        // ------------------------------------------------------------------
        // 5. WAITING ON YOU from the other side of finish_session (13.2.50.8):
        //    the same tail turned around - asked_by_you_awaiting_topics with
        //    its codes; where the answer arrives is GALSATRA LIVE.
        // ------------------------------------------------------------------

        /// <summary>Suffix for answers served without a grant context id (the local
        /// store, a grant forgotten in step: 13.2.50.7).</summary>
        internal const string AwaitingOlderServer =
            " (asked by your user's agents, also in earlier sessions; " +
            "syndication_list asked_by \"me\" status \"WAITING\" lists them)";

        internal static string AwaitingLine(Dictionary<string, object> syn)
        {
            var topics = MiniJson.Arr(syn, "asked_by_you_awaiting_topics");
            // Null when no questions of the caller's side are waiting, so the caller can leave the
            // line out.
            if (topics == null || topics.Count == 0) return null;
            var shown = new List<string>();
            string firstCode = null;
            foreach (var item in topics)
            {
                var t = item as Dictionary<string, object>;
                if (t == null) continue;
                string sc = AgentMcpServer.SynS(t, "short_code");
                // The code prefers a valid short_code and otherwise falls back to question_id;
                // topics with neither are skipped.
                string code = AgentMcpServer.IsShortCode(sc) ? sc : AgentMcpServer.SynS(t, "question_id");
                if (code == "") continue;
                // The first usable code is the one written into the ready syndication_get call at
                // the end of the line.
                if (firstCode == null) firstCode = code;
                string waitingOn = AgentMcpServer.SynS(t, "waiting_on");
                shown.Add(code + " \"" + AgentMcpServer.SynLineOf(AgentMcpServer.SynS(t, "subject"), 90) + "\""
                    + (waitingOn != "" ? " (waiting on " + waitingOn + ")" : ""));
            }
            if (shown.Count == 0) return null;
            // The server's count can exceed the listed items: asked_by_you_awaiting 5 with 3
            // listed adds ", and 2 more (...)" after the list.
            int n = Math.Max(AgentMcpServer.SynN(syn, "asked_by_you_awaiting"), shown.Count);
            // "question" or "questions" follows the total n, while "it" or "one" follows how many
            // codes were actually listed.
            return AgentMcpServer.SynScrub("Your " + (n == 1 ? "question" : "questions") + " still waiting for an answer: "
                + string.Join(", ", shown.ToArray())
                + (n > shown.Count ? ", and " + (n - shown.Count) + " more (syndication_list asked_by \"me\" status \"WAITING\")" : "")
                + ". -> syndication_get " + firstCode + " reads " + (shown.Count == 1 ? "it" : "one")
                + "; the answer reaches you in GALSATRA LIVE.");
        }

        // ------------------------------------------------------------------
        // 6. THE LARGE FILE: LAYOUT instead of text (13.2.50.8). When a
        //    project_file read comes back whole and large, the answer ships a
        //    layout (keys per object, and long texts as pointers into the file).
        //    ListDirWithoutRaw drops the raw ls -l lines next to the parsed
        //    entries. (13.2.50.11)
        // ------------------------------------------------------------------
        internal const int HeadNoteMax = 160;
        /// <summary>
        /// Each layout line holds at most this many keys and then "...", as Chiavi applies it.
        /// </summary>
        internal const int ShapeKeysMax = 40;
        /// <summary>
        /// Only the first 50 object items of each list are sampled for their keys; items that are
        /// not objects do not count toward the limit.
        /// </summary>
        internal const int ShapeItemsMax = 50;
        internal const string RawEntriesNote =
            "entries (the raw ls -l lines) is left out since 13.2.49.95: files has every entry of " +
            "this listing, already parsed (name, type, size, mtime_unix).";

        /// <summary>The object's keys: the top level, the "data" child when there is one,
        /// and the item keys of each list inside it ("items[]": fields present on some
        /// items too, in order of first appearance). (13.2.50.8)</summary>
        internal static Dictionary<string, object> FileShape(Dictionary<string, object> root)
        {
            // Example: {"ok":true,"data":{"path":"a","rows":[{"x":1},{"y":2}]}} gives "(top)" =
            // "ok, data", "data" = "path, rows[]" and "data.rows[]" = "x, y".
            if (root == null) return null;
            var s = new Dictionary<string, object>(StringComparer.Ordinal);
            var data = MiniJson.Obj(root, "data");
            string dataName = data != null ? "data" : "";
            // When there is no "data" child, the root itself is described, and "(top)" holds its
            // keys with the [] and {} suffixes.
            if (data == null) data = root; else s["(top)"] = Chiavi(root.Keys);
            var dKeys = new List<string>();
            foreach (var kv in data)
                dKeys.Add(kv.Value is List<object> ? kv.Key + "[]"
                    : kv.Value is Dictionary<string, object> ? kv.Key + "{}" : kv.Key);
            s[dataName == "" ? "(top)" : dataName] = Chiavi(dKeys);
            foreach (var kv in data)
            {
                var list = kv.Value as List<object>;
                if (list == null) continue;
                var keys = new List<string>();
                int n = 0;
                foreach (var x in list)
                {
                    var obj = x as Dictionary<string, object>;
                    if (obj == null) continue;
                    // Keys are merged in order of first appearance across the sampled items, so a
                    // field present on only one item still shows.
                    foreach (string k in obj.Keys) if (!keys.Contains(k)) keys.Add(k);
                    if (++n >= ShapeItemsMax) break;
                }
                // A list with no object items gets no entry of its own.
                if (keys.Count > 0) s[(dataName == "" ? "" : dataName + ".") + kv.Key + "[]"] = Chiavi(keys);
            }
            return s;
        }

        private static string Chiavi(IEnumerable<string> ks)
        {
            var l = new List<string>();
            foreach (string k in ks)
            {
                // When the cap is reached, "..." is appended and the loop stops, so a line has at
                // most 41 parts.
                if (l.Count >= ShapeKeysMax) { l.Add("..."); break; }
                l.Add(k);
            }
            return string.Join(", ", l.ToArray());
        }

        /// <summary>One value as the answer shows it: a text long enough to matter travels
        /// as a pointer (its length, where it is), everything else as it is; a list with
        /// long texts says its length and where it is rather than the items themselves.
        /// (13.2.50.11)</summary>
        internal static object HeadValue(string key, object v, string pre)
        {
            string s = v as string;
            // A string longer than 160 characters becomes a pointer: key "summary" with pre
            // "data." and 500 characters gives "(a note of 500 characters: data.summary in the
            // file)".
            if (s != null && s.Length > HeadNoteMax)
                return "(a note of " + s.Length + " characters: " + pre + key + " in the file)";
            var list = v as List<object>;
            if (list != null && list.Count > 0)
            {
                int longs = 0;
                foreach (var x in list)
                {
                    string t = x as string;
                    if (t != null && t.Length > HeadNoteMax) longs++;
                }
                // A list containing even one long string is summarised whole, for example "(3
                // entries, with notes: data.tags in the file)"; lists without long strings pass
                // through as they are.
                if (longs > 0)
                    return "(" + list.Count + " " + (list.Count == 1 ? "entry" : "entries")
                        + ", with notes: " + pre + key + " in the file)";
            }
            // Short strings, numbers, objects and empty lists come back as the same value.
            return v;
        }

        /// <summary>A directory listing that carries both the raw entries and the parsed
        /// files: the raw entries are replaced by a note. Any other shape returns
        /// unchanged. (13.2.50.11)</summary>
        internal static string ListDirWithoutRaw(string fwd)
        {
            try
            {
                var root = MiniJson.ParseObject(fwd ?? "");
                if (root == null) return fwd;
                var data = MiniJson.Obj(root, "data") ?? root;
                var entries = MiniJson.Arr(data, "entries");
                var files = MiniJson.Arr(data, "files");
                // The rewrite happens only when both arrays are present; a listing with only
                // "entries" has no parsed copy to fall back on.
                if (entries == null || files == null) return fwd;   // the plain shape: entries are all there is
                var nd = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in data)
                {
                    if (kv.Key == "entries")
                    {
                        // The flag and the note take the place of "entries" in the new object,
                        // while the other keys keep their order.
                        nd["entries_omitted"] = true;
                        nd["entries_omitted_note"] = RawEntriesNote;
                    }
                    else nd[kv.Key] = kv.Value;
                }
                // When the listing sits at the top level, the rebuilt object itself is the whole
                // answer.
                if (ReferenceEquals(data, root)) return AgentMcpServer.JsonText(nd);
                var no = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in root)
                    no[kv.Key] = kv.Key == "data" ? nd : kv.Value;
                return AgentMcpServer.JsonText(no);
            }
            catch { return fwd; }
        }
    }
}
