/*
 * Turns syndication JSON from the coordination server into plain text for the agent, and decides
 * when to add a reminder about conversations that wait for a reply. ReplyReminderFor takes the
 * one-shot live result left in _liveForReply, locks the per-grant ReplyState and passes it to
 * ReplyReminderDecide. ReplyReminderDecide updates the state's declined set, cached conversation
 * list, total and last-shown key and time, then returns a note, a reminder, both or null. The
 * block builders parse a forwarded response with MiniJson, look for the payload under "server",
 * "data", "grant" or the root, and return null when there is nothing to show. Their output passes
 * through SynScrub before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        /// <summary>
        /// Returns the text to add after a tool call, or null, and updates st as it goes. Declines
        /// come first, then the optional live fetch replaces the cached list, then a write removes
        /// the conversations it touched, and only then are waiting conversations counted. A
        /// reminder is shown at most when its key changes, on first show, or after 30 minutes.
        /// </summary>
        internal static string ReplyReminderDecide(ReplyState st, string tool, bool ok, string args, string fwd, bool isWrite, DateTime now, Func<KeyValuePair<int, string>> fetch)
        {
            // Failed calls and callers with no state get nothing and leave the state untouched.
            if (!ok || st == null)
            {
                return null;
            }
            // Session lifecycle and project listing calls never carry a reminder.
            if (tool == "open_project" || tool == "finish_session" || tool == "list_projects")
            {
                return null;
            }
            // refs holds the conversation codes and ids that this call names. Each conversation is
            // matched on either its Code or its Id.
            HashSet<string> refs = ReplyConvRefs(tool, args, fwd);
            bool hasRefs = refs.Count > 0;
            string declinedNote = null;

            // A syndication_get with a not_replying reason of at least ReplyDeclineMin characters,
            // after trimming, declines the conversations it names. Shorter reasons decline nothing
            // and produce no note.
            if (hasRefs && tool == "syndication_get")
            {
                string reason = (JStr(args ?? "", "not_replying") ?? "").Trim();
                if (reason.Length >= ReplyDeclineMin)
                {
                    foreach (string r in refs)
                    {
                        st.Declined.Add(r);
                    }
                    // The note names the question_id argument in upper case, not the refs, so its
                    // wording follows what the caller typed.
                    declinedNote = ReplyDeclinedText((JStr(args ?? "", "question_id") ?? "").Trim().ToUpperInvariant(), reason);
                }
            }

            // On syndication_list, a long enough not_replying reason declines every conversation
            // waiting now: the cached ones and those in this response's needs_reply array.
            if (tool == "syndication_list")
            {
                string reason = (JStr(args ?? "", "not_replying") ?? "").Trim();
                if (reason.Length >= ReplyDeclineMin)
                {
                    List<string> named = new List<string>();
                    foreach (ReplyConv conv in st.Convs)
                    {
                        // Both Code and Id go into Declined so that later checks match whichever
                        // form a call uses. The note shows the code when IsShortCode accepts it,
                        // and the id otherwise.
                        if (conv.Code != "")
                        {
                            st.Declined.Add(conv.Code);
                            named.Add(IsShortCode(conv.Code) ? conv.Code : conv.Id);
                        }
                        if (conv.Id != "")
                        {
                            st.Declined.Add(conv.Id);
                        }
                    }
                    // The needs_reply array may sit under "data" or at the top level of the
                    // forwarded body, so both places are tried.
                    Dictionary<string, object> data = MiniJson.Obj(MiniJson.ParseObject(fwd ?? ""), "data");
                    if (data == null)
                    {
                        data = MiniJson.ParseObject(fwd ?? "");
                    }
                    List<object> needsReply = MiniJson.Arr(data, "needs_reply");
                    if (needsReply != null)
                    {
                        foreach (object item in needsReply)
                        {
                            Dictionary<string, object> row = item as Dictionary<string, object>;
                            if (row == null)
                            {
                                continue;
                            }
                            // Every identifier field in a row is declined. Only code fields are
                            // added to the names shown, and each name appears once.
                            foreach (string key in new string[] { "short_code", "conversation_id", "code", "id" })
                            {
                                string value = SynS(row, key);
                                if (value == "")
                                {
                                    continue;
                                }
                                st.Declined.Add(value);
                                if ((key == "short_code" || key == "code") && !named.Contains(value))
                                {
                                    named.Add(value);
                                }
                            }
                        }
                    }
                    // With nothing to decline, the reason is still acknowledged. Otherwise the
                    // shared decline text is reworded to say that it covers the conversations
                    // waiting now.
                    declinedNote = named.Count == 0
                        ? SynScrub("GALSATRA REPLY REMINDER: no conversation waits for your reply now, so not_replying declined nothing (one that starts waiting later is named as usual).")
                        : ReplyDeclinedText(string.Join(", ", named.ToArray()), reason).Replace(" (this session will not reply:", " (the conversations waiting now; this session will not reply:");
                }
            }

            // With no fetch, the cached list from an earlier call is reused as is.
            if (fetch != null)
            {
                st.LastFetch = now;
                List<ReplyConv> fetched = new List<ReplyConv>();
                int total;
                int result;
                string fingerprint = "";
                try
                {
                    KeyValuePair<int, string> live = fetch();
                    // ReplyParse fills fetched and returns 1 on success. Any exception from the
                    // fetch or the parse counts as -1, just as a parse result of -1 does.
                    result = ReplyParse(live.Key, live.Value, fetched, out total, out fingerprint);
                }
                catch
                {
                    result = -1;
                    total = -1;
                }
                if (result == 1)
                {
                    // When the first fetch after opening finds the same total, a non-empty
                    // fingerprint and the same listed conversations as the open response, LastKey
                    // is set to the current key. The key then looks unchanged to the due check
                    // below.
                    bool unchangedSinceOpen = st.FromOpen && !string.IsNullOrEmpty(fingerprint) && total == st.Total && ReplySameListed(st.Convs, fetched);
                    st.Total = total;
                    st.Convs = fetched;
                    st.Supported = true;
                    st.Fingerprint = fingerprint ?? "";
                    if (unchangedSinceOpen)
                    {
                        st.LastKey = ReplyKey(st);
                    }
                    // FromOpen only holds until the first successful fetch.
                    st.FromOpen = false;
                }
                else
                {
                    // A failed fetch marks the count as unknown (-1), so the code below returns
                    // without a reminder.
                    st.Total = -1;
                    st.Convs = new List<ReplyConv>();
                    st.Fingerprint = "";
                    // The could-not-check notice is given once per state, and only after an
                    // earlier fetch has succeeded. Result codes other than 1 and -1 stay silent.
                    if (result == -1 && st.Supported && !st.CouldNotCheckSaid)
                    {
                        st.CouldNotCheckSaid = true;
                        if (declinedNote == null)
                        {
                            return ReplyCouldNotCheck;
                        }
                        return declinedNote + "\n" + ReplyCouldNotCheck;
                    }
                    return declinedNote;
                }
            }

            // An unknown total, from a failed fetch or no successful fetch yet, gives no reminder.
            if (st.Total < 0)
            {
                return declinedNote;
            }

            // A post, answer, comment or clarification request that names a conversation takes it
            // off the cached list straight away. The total drops by the number removed and never
            // goes below 0, and the fingerprint is cleared because the list no longer matches the
            // server's.
            if (hasRefs && (tool == "syndication_post" || tool == "syndication_answer" || tool == "syndication_comment" || tool == "syndication_request_clarification"))
            {
                int removed = st.Convs.RemoveAll(c => refs.Contains(c.Code) || refs.Contains(c.Id));
                if (removed > 0)
                {
                    st.Total = Math.Max(0, st.Total - removed);
                    st.Fingerprint = "";
                }
                // FetchNow asks ReplyReminderFor to reset the session's LastLive after this call.
                st.FetchNow = true;
            }

            // After a decline, both the Code and the Id of each cached conversation matching the
            // refs are added. This also covers a conversation that the call named only by one of
            // them.
            if (declinedNote != null)
            {
                foreach (ReplyConv conv in st.Convs)
                {
                    if (refs.Contains(conv.Code) || refs.Contains(conv.Id))
                    {
                        if (conv.Code != "")
                        {
                            st.Declined.Add(conv.Code);
                        }
                        if (conv.Id != "")
                        {
                            st.Declined.Add(conv.Id);
                        }
                    }
                }
            }

            // The key is taken after all the changes above, so it reflects the list as it will be
            // shown.
            string key2 = ReplyKey(st);
            // Nothing waiting: the key is stored so that a later non-empty list counts as a
            // change.
            if (st.Total == 0)
            {
                st.LastKey = key2;
                return declinedNote;
            }

            // The conversation this call is about and every declined conversation are left out of
            // the reminder.
            List<ReplyConv> waiting = new List<ReplyConv>();
            int skipped = 0;
            foreach (ReplyConv conv in st.Convs)
            {
                if (hasRefs && (refs.Contains(conv.Code) || refs.Contains(conv.Id)))
                {
                    skipped++;
                    continue;
                }
                if (st.Declined.Contains(conv.Code) || (conv.Id != "" && st.Declined.Contains(conv.Id)))
                {
                    skipped++;
                }
                else
                {
                    waiting.Add(conv);
                }
            }
            // Total can exceed the number of listed conversations, so count may be larger than
            // waiting.Count. For example, Total 5 with 3 listed and 1 declined gives count 4 but
            // only 2 named.
            int count = st.Total - skipped;
            if (count <= 0)
            {
                return declinedNote;
            }
            // The reminder is due when the key changed, when it has never been shown, or when 30
            // minutes have passed since it was last shown. Otherwise only the decline note, if
            // any, is returned.
            bool due = key2 != st.LastKey || st.LastShown == DateTime.MinValue || (now - st.LastShown).TotalMinutes >= 30d;
            if (!due)
            {
                return declinedNote;
            }
            st.LastShown = now;
            st.LastKey = key2;
            string reminder = ReplyReminderText(waiting, count, now, hasRefs);
            if (declinedNote == null)
            {
                return reminder;
            }
            return declinedNote + "\n" + reminder;
        }

        /// <summary>
        /// Wires ReplyReminderDecide to a live session. It looks up the session from the request
        /// line and the per-grant state, and supplies a fetch only when a live result was left for
        /// it.
        /// </summary>
        private static string ReplyReminderFor(string tool, string line, bool ok, string fwd)
        {
            // The live result is read and cleared before any check. It is used by at most one
            // call, even one that failed.
            KeyValuePair<int, string>? live = _liveForReply;
            _liveForReply = null;
            if (!ok)
            {
                return null;
            }
            McpSess sess = SessFor(line);
            // Sessions without a local grant have no reply state and get no reminder.
            if (sess == null || sess.LocalGrant == "")
            {
                return null;
            }
            ReplyState state = ReplyStateFor(sess.LocalGrant, false);
            // The state is shared by all sessions with the same grant, so the decision and its
            // writes run under the state's lock.
            lock (state)
            {
                Func<KeyValuePair<int, string>> fetch = live.HasValue ? () => live.Value : null;
                string text = ReplyReminderDecide(state, tool, ok, _argOnly(line), fwd, IsSignificantWrite(tool), ReplyNow(), fetch);
                // FetchNow is consumed here by resetting the session's LastLive to
                // DateTime.MinValue after a write that touched a listed conversation.
                if (state.FetchNow)
                {
                    state.FetchNow = false;
                    sess.LastLive = DateTime.MinValue;
                }
                return text;
            }
        }

        /// <summary>
        /// Finds the syndication object. It looks first under grant.coordination when a grant
        /// object exists, then under root-level coordination, and returns null if the body is not a
        /// JSON object.
        /// </summary>
        internal static Dictionary<string, object> OpenSyndication(string fwd)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            if (root == null)
            {
                return null;
            }
            Dictionary<string, object> grant = MiniJson.Obj(root, "grant");
            Dictionary<string, object> coordination = MiniJson.Obj(grant ?? root, "coordination");
            if (coordination == null && grant != null)
            {
                coordination = MiniJson.Obj(root, "coordination");
            }
            return MiniJson.Obj(coordination, "syndication");
        }

        /// <summary>
        /// Default form: includes the needs-reply part and the full item texts.
        /// </summary>
        internal static string SyndicationOpenBlock(string fwd)
        {
            return SyndicationOpenBlock(fwd, false);
        }

        internal static string SyndicationOpenBlock(string fwd, bool omitNeedsReply)
        {
            return SyndicationOpenBlock(fwd, omitNeedsReply, false);
        }

        /// <summary>
        /// One-line form of an unassigned question, used by the compact open block. It points
        /// syndication_get at the short code when there is one, else at the question id.
        /// </summary>
        internal static string SynUnassignedLine(Dictionary<string, object> q)
        {
            string id = SynS(q, "question_id");
            string priority = SynS(q, "priority").ToUpperInvariant();
            string code = SynS(q, "short_code");
            return "SYNDICATION QUESTION " + WithCode(id, code) + (priority != "" ? " [" + priority + "]" : "") + " unassigned - you can claim it: " + SynS(q, "subject") + " (syndication_get " + (code != "" ? code : id) + " for the text)";
        }

        /// <summary>
        /// Builds the syndication summary shown when a project opens. It gives a header of counts,
        /// an optional note, the awaiting line, item texts, relevant open questions and
        /// conversations that need a reply. It returns null when there is nothing to report.
        /// </summary>
        internal static string SyndicationOpenBlock(string fwd, bool omitNeedsReply, bool compactUnassigned)
        {
            Dictionary<string, object> syn = null;
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            if (root != null)
            {
                Dictionary<string, object> grant = MiniJson.Obj(root, "grant");
                Dictionary<string, object> coordination = MiniJson.Obj(grant ?? root, "coordination");
                if (coordination == null && grant != null)
                {
                    coordination = MiniJson.Obj(root, "coordination");
                }
                syn = MiniJson.Obj(coordination, "syndication");
            }
            // If the whole body does not parse, the braced value of "coordination" is cut out as
            // raw text, then its "syndication" value, and only that is parsed.
            if (syn == null)
            {
                string coordinationRaw = SynValueOfKey(fwd ?? "", "coordination", '{', '}');
                string synRaw = coordinationRaw != null ? SynValueOfKey(coordinationRaw, "syndication", '{', '}') : null;
                if (synRaw != null)
                {
                    syn = MiniJson.ParseObject(synRaw);
                }
            }
            if (syn == null)
            {
                return null;
            }

            object solo;
            // A solo project has nobody to ask, so only its note, or the default text, is
            // returned.
            if (syn.TryGetValue("solo_project", out solo) && solo is bool && (bool)solo)
            {
                string soloNote = SynS(syn, "note");
                return SynScrub(soloNote != "" ? soloNote : SyndicationAskSolo);
            }

            int waitingForYou = SynN(syn, "waiting_for_you");
            int recentlyAnswered = SynN(syn, "recently_answered");
            int unassigned = SynN(syn, "unassigned_relevant");
            int askedByYou = SynN(syn, "asked_by_you_awaiting");
            bool compact = AgentMcpCtx.IsCompact(syn);
            // With the compact flag and omitNeedsReply together, the waiting-for-you count is also
            // dropped from the header.
            if (compact && omitNeedsReply)
            {
                waitingForYou = 0;
            }
            int needsReply = omitNeedsReply ? 0 : SynN(syn, "needs_reply");
            string needsReplyLines = omitNeedsReply ? "" : SynNeedsReplyLines(MiniJson.Arr(syn, "needs_reply_topics"));

            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            List<object> rawItems = MiniJson.Arr(syn, "items");
            if (rawItems != null)
            {
                foreach (object raw in rawItems)
                {
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }
            }

            List<string> relevant = new List<string>();
            List<object> rawRelevant = MiniJson.Arr(syn, "relevant_open");
            if (rawRelevant != null)
            {
                foreach (object raw in rawRelevant)
                {
                    Dictionary<string, object> open = raw as Dictionary<string, object>;
                    if (open != null)
                    {
                        string waitingOn = SynS(open, "waiting_on");
                        relevant.Add(WithCode(SynS(open, "question_id"), SynS(open, "short_code")) + " " + SynS(open, "subject") + (waitingOn != "" ? " (waiting on " + waitingOn + ")" : ""));
                    }
                }
            }

            // All counts zero and no items or relevant questions means there is no block at all.
            if (waitingForYou + recentlyAnswered + unassigned + askedByYou + needsReply == 0 && items.Count == 0 && relevant.Count == 0)
            {
                return null;
            }

            List<string> parts = new List<string>();
            if (waitingForYou > 0)
            {
                parts.Add(SynPlural(waitingForYou, "question", "questions") + " waiting for you");
            }
            if (recentlyAnswered > 0)
            {
                parts.Add(SynPlural(recentlyAnswered, "answer", "answers") + " received");
            }
            if (unassigned > 0)
            {
                parts.Add(SynPlural(unassigned, "relevant unassigned question", "relevant unassigned questions"));
            }
            // The awaiting line is only built when the agent has questions awaiting. Without it,
            // the header says how to list them with syndication_list.
            string awaitingLine = askedByYou > 0 ? AgentMcpCtx.AwaitingLine(syn) : null;
            if (askedByYou > 0)
            {
                parts.Add(SynPlural(askedByYou, "of your questions", "of your questions") + " still awaiting an answer" + (awaitingLine == null ? " (asked by your user's agents, also in earlier sessions; syndication_list asked_by \"me\" status \"WAITING\" lists them)" : " (listed below)"));
            }
            if (needsReply > 0)
            {
                parts.Add(SynPlural(needsReply, "conversation", "conversations") + " waiting for a message from your side");
            }

            StringBuilder sb = new StringBuilder("SYNDICATION — ").Append(parts.Count > 0 ? string.Join(", ", parts.ToArray()) : "open questions on this project");
            // Compact payloads drop the server note. With compactUnassigned, only its first
            // sentence is kept and the " [shortened]" marker is removed.
            string note = compact ? "" : SynS(syn, "note");
            if (compactUnassigned && note != "")
            {
                note = FirstSentence(note).Replace(" [shortened]", "");
            }
            sb.Append(note != "" ? ". " + SynEndSentence(note) : ".").Append(StaleGap);
            if (awaitingLine != null)
            {
                sb.Append(awaitingLine).Append(StaleGap);
            }
            foreach (Dictionary<string, object> item in items)
            {
                // With compactUnassigned, a question in the unassigned_relevant box gets the
                // one-line form unless it targets ALL_AGENTS. Items are then separated by single
                // newlines instead of StaleGap.
                bool unassignedLine = compactUnassigned
                    && SynS(item, "type") == "SYNDICATION_QUESTION"
                    && SynS(item, "box") == "unassigned_relevant"
                    && SynS(SynO(item, "target"), "type").ToUpperInvariant() != "ALL_AGENTS";
                sb.Append(unassignedLine ? SynUnassignedLine(item) : SyndicationItemText(item)).Append(compactUnassigned ? "\n" : StaleGap);
            }
            if (relevant.Count > 0)
            {
                sb.Append("Open questions touching your planned paths or workstream: ").Append(string.Join("; ", relevant.ToArray())).Append(".\n\n");
            }
            if (needsReplyLines != "")
            {
                sb.Append(needsReplyLines).Append(StaleGap);
            }
            // When the header counts exceed the items listed, some boxes were not itemised, so the
            // list tool is pointed to. For example, 2 waiting plus 1 answered with 2 items gives 3
            // > 2.
            if (waitingForYou + recentlyAnswered + unassigned > items.Count)
            {
                sb.Append("syndication_list shows every box.\n");
            }
            // Trailing newlines from the last separator are trimmed before scrubbing.
            return SynScrub(sb.ToString().TrimEnd('\n'));
        }

        /// <summary>
        /// Formats the conversations that wait for a message from the agent's side as a bulleted
        /// list. Each row gives the conversation, its subject and, when present, who wrote the
        /// waiting message. Null or empty input gives "".
        /// </summary>
        internal static string SynNeedsReplyLines(List<object> l)
        {
            if (l == null || l.Count == 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder("Conversations waiting for a message from your side (you, your user or your user's other agents):");
            foreach (object raw in l)
            {
                Dictionary<string, object> conv = raw as Dictionary<string, object>;
                if (conv == null)
                {
                    continue;
                }
                string id = SynS(conv, "conversation_id");
                string code = SynS(conv, "short_code");
                Dictionary<string, object> message = SynO(conv, "waiting_message");
                sb.Append("\n- ").Append(WithCode(id, code)).Append(" ").Append(SynS(conv, "subject"));
                if (message != null)
                {
                    sb.Append(" - ").Append(SynWho(message.ContainsKey("by") ? message["by"] : null, false)).Append(" wrote: ").Append(SynEndSentence(SynS(message, "body")));
                }
            }
            sb.Append("\n-> Read each one with syndication_get <code>, then write the next message with syndication_post <code>.");
            return sb.ToString();
        }

        /// <summary>
        /// Reports the server's per-item outcome for contributions sent at session end. It reads
        /// them from "server", then "data", then the root, and returns null when there are neither
        /// outcomes nor a hint.
        /// </summary>
        internal static string EndContributionsText(string fwd)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            if (root == null)
            {
                return null;
            }
            Dictionary<string, object> server = MiniJson.Obj(root, "server") ?? MiniJson.Obj(root, "data") ?? root;
            Dictionary<string, object> contributions = MiniJson.Obj(server, "end_contributions");
            if (contributions == null)
            {
                // With no outcome object, a non-empty hint is shown as "none sent". Without a hint
                // there is nothing to report.
                string hint = MiniJson.Str(server, "end_contributions_hint");
                if (hint.Length <= 0)
                {
                    return null;
                }
                return "END CONTRIBUTIONS - none sent. " + hint;
            }
            StringBuilder sb = new StringBuilder("END CONTRIBUTIONS (one outcome per item):");
            // An ERROR status replaces the whole report with the server's note.
            if (MiniJson.Str(contributions, "status") == "ERROR")
            {
                return "END CONTRIBUTIONS - NOT processed: " + MiniJson.Str(contributions, "note");
            }
            // Fields follow the order of EndContributionFields. A field that is missing or has no
            // object entries adds no line, so the result may be just the header.
            foreach (string field in AgentControlBridge.EndContributionFields)
            {
                List<object> outcomes = MiniJson.Arr(contributions, field);
                if (outcomes == null)
                {
                    continue;
                }
                List<string> lines = new List<string>();
                foreach (object raw in outcomes)
                {
                    Dictionary<string, object> entry = raw as Dictionary<string, object>;
                    if (entry == null)
                    {
                        continue;
                    }
                    string outcome = MiniJson.Str(entry, "outcome");
                    string id = MiniJson.Str(entry, "id");
                    string of = MiniJson.Str(entry, "of");
                    string reason = MiniJson.Str(entry, "reason");
                    // Each entry becomes "#index outcome", then the id, the target with its type
                    // in brackets, and ": reason", each only when present. For example, index 2,
                    // outcome CREATED and reason "late" give "#2 CREATED: late".
                    string line = "#" + ((int)MiniJson.Num(entry, "index", 0L)).ToString() + " " + outcome;
                    if (id.Length > 0)
                    {
                        line = line + " " + id;
                    }
                    if (of.Length > 0)
                    {
                        string ofType = MiniJson.Str(entry, "of_type");
                        line = line + " " + of + (ofType.Length > 0 ? " (" + ofType + ")" : "");
                    }
                    if (reason.Length > 0)
                    {
                        line = line + ": " + reason;
                    }
                    lines.Add(line);
                }
                if (lines.Count > 0)
                {
                    sb.Append("\n- ").Append(field).Append(": ").Append(string.Join("; ", lines.ToArray()));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// At session finish, lists the questions still assigned to the agent. It reads
        /// syndication_open under "server", "data" or the root, and returns null when there are
        /// none.
        /// </summary>
        internal static string SyndicationFinishBlock(string fwd)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
            if (root == null)
            {
                return null;
            }
            Dictionary<string, object> open = MiniJson.Obj(MiniJson.Obj(root, "server"), "syndication_open")
                ?? MiniJson.Obj(MiniJson.Obj(root, "data"), "syndication_open")
                ?? MiniJson.Obj(root, "syndication_open");
            if (open == null)
            {
                return null;
            }
            List<string> assigned = new List<string>();
            List<object> items = MiniJson.Arr(open, "items");
            if (items != null)
            {
                foreach (object raw in items)
                {
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    if (item != null)
                    {
                        assigned.Add(WithCode(SynS(item, "question_id"), SynS(item, "short_code")) + " " + SynS(item, "subject"));
                    }
                }
            }
            // The count is the larger of the server's assigned_to_you and the listed items. For
            // example, assigned_to_you 3 with one item reads "3 questions were" and names that one
            // item.
            int count = Math.Max(SynN(open, "assigned_to_you"), assigned.Count);
            if (count == 0)
            {
                return null;
            }
            string note = SynS(open, "note");
            // A missing note is replaced by the default advice to answer or release.
            if (note == "")
            {
                note = "Answer them or release them (syndication_claim release:true): when this session closes they go back to routing.";
            }
            return SynScrub("SYNDICATION — " + SynPlural(count, "question was", "questions were") + " still assigned to you on this project" + (assigned.Count > 0 ? ": " + string.Join("; ", assigned.ToArray()) : "") + ". " + SynEndSentence(note));
        }

        /// <summary>
        /// Renders the syndication_list response box by box, in SynBoxes order. A body without
        /// "boxes" is treated as a filtered list and handed to SyndicationFilteredBlock.
        /// </summary>
        internal static string SyndicationListBlock(string body)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(body ?? "");
            Dictionary<string, object> boxes = MiniJson.Obj(MiniJson.Obj(root, "data") ?? root, "boxes");
            if (boxes == null)
            {
                return SyndicationFilteredBlock(MiniJson.Obj(root, "data") ?? root);
            }
            StringBuilder sb = new StringBuilder("SYNDICATION BOXES:\n");
            List<string> empty = new List<string>();
            foreach (string box in SynBoxes)
            {
                List<object> entries = MiniJson.Arr(boxes, box);
                List<string> rows = new List<string>();
                if (entries != null)
                {
                    foreach (object raw in entries)
                    {
                        Dictionary<string, object> entry = raw as Dictionary<string, object>;
                        if (entry != null)
                        {
                            rows.Add(SynRow(entry));
                        }
                    }
                }
                // Empty boxes are gathered into one "Empty:" line instead of a heading each.
                if (rows.Count == 0)
                {
                    empty.Add(box);
                }
                else
                {
                    sb.Append(box).Append(" (").Append(rows.Count).Append("):\n");
                    foreach (string row in rows)
                    {
                        sb.Append("- ").Append(row).Append("\n");
                    }
                }
            }
            if (empty.Count > 0)
            {
                sb.Append("Empty: ").Append(string.Join(", ", empty.ToArray())).Append(".\n");
            }
            // The needs_reply list of the response follows the boxes in the same format as the
            // open block.
            string needsReply = SynNeedsReplyLines(MiniJson.Arr(MiniJson.Obj(root, "data") ?? root, "needs_reply"));
            if (needsReply != "")
            {
                sb.Append(needsReply).Append("\n");
            }
            sb.Append("syndication_get <Q-id> opens a question with its project context.");
            return SynScrub(sb.ToString());
        }

        /// <summary>
        /// Formats one list row: the id with its short code, then [priority, status], then the
        /// subject, then sender, target, answer count and freshness in brackets. Each part is left
        /// out when empty, and freshness also when CURRENT.
        /// </summary>
        private static string SynRow(Dictionary<string, object> d)
        {
            string priority = SynS(d, "priority");
            string status = SynS(d, "status");
            string freshness = SynS(d, "freshness");
            List<string> tags = new List<string>();
            if (priority != "")
            {
                tags.Add(priority);
            }
            if (status != "")
            {
                tags.Add(status);
            }
            List<string> details = new List<string>();
            if (d.ContainsKey("created_by"))
            {
                details.Add("from " + SynWho(d["created_by"], false));
            }
            string target = SynTargetLabel(SynO(d, "target"));
            if (target != "")
            {
                details.Add("to " + target);
            }
            int answers = SynN(d, "answers");
            if (answers > 0)
            {
                details.Add(SynPlural(answers, "answer", "answers"));
            }
            if (freshness != "" && freshness != "CURRENT")
            {
                details.Add(freshness);
            }
            return WithCode(SynS(d, "id"), SynS(d, "short_code"))
                + (tags.Count > 0 ? " [" + string.Join(", ", tags.ToArray()) + "]" : "")
                + " " + SynS(d, "subject")
                + (details.Count > 0 ? " (" + string.Join(", ", details.ToArray()) + ")" : "");
        }

        /// <summary>
        /// Turns a question target into words by its type. USER_AGENT and AGENT_SESSION labels get
        /// "'s agent" added unless they already end with it. For example, label "X" gives "X's
        /// agent" or "one session of X's agent". Other types return the label unchanged, which may
        /// be "".
        /// </summary>
        private static string SynTargetLabel(Dictionary<string, object> tg)
        {
            if (tg == null)
            {
                return "";
            }
            string type = SynS(tg, "type").ToUpperInvariant();
            string label = SynS(tg, "label");
            if (type == "USER_AGENT")
            {
                if (label == "")
                {
                    return "a person's agent";
                }
                if (!label.EndsWith("'s agent", StringComparison.Ordinal))
                {
                    return label + "'s agent";
                }
                return label;
            }
            if (type == "AGENT_SESSION")
            {
                if (label == "")
                {
                    return "one agent session";
                }
                return "one session of " + (label.EndsWith("'s agent", StringComparison.Ordinal) ? label : label + "'s agent");
            }
            if (type == "PROJECT")
            {
                if (label == "")
                {
                    return "any relevant agent";
                }
                return label;
            }
            return label;
        }

        /// <summary>
        /// Renders a syndication_get response as text. It gives the conversation header and
        /// numbered messages, who must reply, then each question of the thread with its answers and
        /// comments, and ends with a line announcing the full data. It returns null when the thread
        /// is missing or empty, even if a conversation is present.
        /// </summary>
        internal static string SyndicationGetBlock(string body)
        {
            Dictionary<string, object> root = MiniJson.ParseObject(body ?? "");
            Dictionary<string, object> data = MiniJson.Obj(root, "data") ?? root;
            List<object> thread = MiniJson.Arr(data, "thread");
            if (thread == null || thread.Count == 0)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            Dictionary<string, object> conversation = SynO(data, "conversation");
            if (conversation != null)
            {
                string convId = SynS(conversation, "conversation_id");
                string convCode = SynS(conversation, "short_code");
                // Follow-up commands point to the short code when there is one, else to the
                // conversation id.
                string convRef = convCode != "" ? convCode : convId;
                int totalMessages = SynN(conversation, "total_messages");
                int offset = SynN(conversation, "offset");
                List<object> messages = MiniJson.Arr(conversation, "messages") ?? new List<object>();
                sb.Append("SYNDICATION CONVERSATION ").Append(WithCode(convId, convCode)).Append(" \"").Append(SynS(conversation, "title")).Append("\" - ").Append(SynPlural(totalMessages, "message", "messages"));
                // On a partial page, the shown range is given. For example, offset 20 with 10 of
                // 50 messages gives "these are 21-30".
                if (messages.Count < totalMessages)
                {
                    sb.Append(", these are ").Append(offset + 1).Append("-").Append(offset + messages.Count);
                }
                sb.Append(":\n");
                string pageNote = SynS(conversation, "page_note");
                if (pageNote != "")
                {
                    sb.Append("NOT THE WHOLE CONVERSATION: ").Append(pageNote).Append("\n");
                }
                // Numbering continues from the offset, so message numbers match their place in the
                // whole conversation. Entries that are not objects take no number.
                int number = offset;
                bool hasAttachments = false;
                foreach (object raw in messages)
                {
                    Dictionary<string, object> message = raw as Dictionary<string, object>;
                    if (message == null)
                    {
                        continue;
                    }
                    number++;
                    Dictionary<string, object> by = SynO(message, "by");
                    string runtime = by != null ? SynS(by, "runtime") : "";
                    bool edited = message.ContainsKey("edited_utc");
                    // Continuation lines of a body are indented by three spaces so they stay under
                    // their message.
                    sb.Append(number).Append(". [").Append(SynS(message, "id")).Append("] ")
                        .Append(SynWho(message.ContainsKey("by") ? message["by"] : null, true))
                        .Append(runtime != "" ? " (" + runtime + ")" : "")
                        .Append(", ").Append(SynS(message, "created_utc"))
                        .Append(edited ? " (edited)" : "")
                        .Append(":\n   ").Append(SynS(message, "body").Replace("\n", "\n   ")).Append("\n");
                    string attachments = SynAttachmentsText(message);
                    if (attachments != "")
                    {
                        sb.Append("   ").Append(attachments).Append("\n");
                        hasAttachments = true;
                    }
                }
                // The attachment instruction is given once, after all messages, and only if some
                // message had attachments.
                if (hasAttachments)
                {
                    sb.Append("To save an attachment in your transfer sandbox: syndication_attachment with question_id ").Append(convRef).Append(" and file F-... (its bytes never pass through your context).\n");
                }
                int nextOffset = SynN(conversation, "next_offset");
                // The presence of next_offset decides whether more pages exist, since its read
                // value may be 0.
                if (conversation.ContainsKey("next_offset"))
                {
                    sb.Append("More messages: syndication_get ").Append(convRef).Append(" with offset ").Append(nextOffset).Append(".\n");
                }
                object flag;
                // Only a real boolean true counts as waiting for the agent's side. Otherwise the
                // named waiters are listed, and with none the conversation is reported as not
                // waiting.
                bool yourSide = conversation.TryGetValue("needs_reply_from_your_side", out flag) && flag is bool && (bool)flag;
                List<object> waitingFor = MiniJson.Arr(conversation, "waiting_for");
                List<string> waitingNames = new List<string>();
                if (waitingFor != null)
                {
                    foreach (object name in waitingFor)
                    {
                        if (name is string && (string)name != "")
                        {
                            waitingNames.Add((string)name);
                        }
                    }
                }
                sb.Append(yourSide
                    ? "It waits for a message from YOUR side: write it with syndication_post " + convRef + "."
                    : waitingNames.Count > 0
                        ? "It waits for a message from: " + string.Join(", ", waitingNames.ToArray()) + "."
                        : "Nobody is waiting for a reply.");
                sb.Append(StaleGap);
            }

            sb.Append("SYNDICATION THREAD (the questions of this conversation):\n");
            foreach (object raw in thread)
            {
                Dictionary<string, object> question = raw as Dictionary<string, object>;
                if (question == null)
                {
                    continue;
                }
                string questionId = SynS(question, "id");
                string acceptedId = SynS(question, "accepted_answer_id");
                string duplicateOf = SynS(question, "duplicate_of");
                sb.Append(WithCode(questionId, SynS(question, "short_code"))).Append(" [").Append(SynS(question, "status")).Append("] ").Append(SynS(question, "subject"))
                    .Append(" - asked by ").Append(SynWho(question.ContainsKey("created_by") ? question["created_by"] : null, false)).Append(".\n");
                // A question closed as a duplicate points to the other conversation by its plain
                // id.
                if (duplicateOf != "")
                {
                    sb.Append("  Closed as a DUPLICATE of ").Append(WithCode(duplicateOf, SynS(question, "duplicate_of_code"))).Append(": read that conversation (syndication_get ").Append(duplicateOf).Append(").\n");
                }
                List<object> answers = MiniJson.Arr(question, "answers") ?? new List<object>();
                List<object> comments = MiniJson.Arr(question, "comments") ?? new List<object>();
                // The accepted answer goes first, then the rest in server order. With no accepted
                // id, all answers keep their order.
                List<Dictionary<string, object>> ordered = new List<Dictionary<string, object>>();
                foreach (object rawAnswer in answers)
                {
                    Dictionary<string, object> answer = rawAnswer as Dictionary<string, object>;
                    if (answer != null && SynS(answer, "id") == acceptedId && acceptedId != "")
                    {
                        ordered.Add(answer);
                    }
                }
                foreach (object rawAnswer in answers)
                {
                    Dictionary<string, object> answer = rawAnswer as Dictionary<string, object>;
                    if (answer != null && (SynS(answer, "id") != acceptedId || acceptedId == ""))
                    {
                        ordered.Add(answer);
                    }
                }
                if (acceptedId != "")
                {
                    sb.Append("  Accepted answer: ").Append(acceptedId).Append(" (accepted by ").Append(SynWho(question.ContainsKey("accepted_by") ? question["accepted_by"] : null, false)).Append(", the person who asked).\n");
                }
                foreach (Dictionary<string, object> answer in ordered)
                {
                    string answerId = SynS(answer, "id");
                    string kind = SynS(answer, "kind").ToUpperInvariant();
                    int helpful = SynN(answer, "helpful");
                    sb.Append("  ").Append(answerId == acceptedId && acceptedId != "" ? "[ACCEPTED] " : "").Append(answerId).Append(" ").Append(kind == "" ? "ANSWER" : kind)
                        .Append(" by ").Append(SynWho(answer.ContainsKey("answered_by") ? answer["answered_by"] : null, true))
                        .Append(helpful > 0 ? " (" + SynPlural(helpful, "person", "people") + " found it helpful)" : "")
                        .Append(": ").Append(SynEndSentence(SynS(answer, "body"))).Append(SynAttachmentsSuffix(answer)).Append("\n");
                    // Comments whose "on" matches this answer's id are shown indented under it.
                    foreach (object rawComment in comments)
                    {
                        Dictionary<string, object> comment = rawComment as Dictionary<string, object>;
                        if (comment != null && SynS(comment, "on") == answerId)
                        {
                            sb.Append("    comment by ").Append(SynWho(comment.ContainsKey("by") ? comment["by"] : null, false)).Append(": ").Append(SynEndSentence(SynS(comment, "body"))).Append(SynAttachmentsSuffix(comment)).Append("\n");
                        }
                    }
                }
                // Comments on the question itself have "on" set to "question" or left empty. They
                // follow the answers.
                foreach (object rawComment in comments)
                {
                    Dictionary<string, object> comment = rawComment as Dictionary<string, object>;
                    if (comment != null && (SynS(comment, "on") == "question" || SynS(comment, "on") == ""))
                    {
                        sb.Append("  comment by ").Append(SynWho(comment.ContainsKey("by") ? comment["by"] : null, false)).Append(": ").Append(SynEndSentence(SynS(comment, "body"))).Append(SynAttachmentsSuffix(comment)).Append("\n");
                    }
                }
                if (ordered.Count == 0)
                {
                    sb.Append("  No answer yet.\n");
                }
            }
            // Large responses get a hint about lighter reads. The size is rounded to the nearest
            // KB: 3000 characters gives (3000 + 512) / 1024 = 3.
            if ((body ?? "").Length > SynGetLightHintBytes)
            {
                sb.Append("This answer is about ").Append((body.Length + 512) / 1024).Append(" KB because it carries the question thread and the project context. For a lighter read: messages_only:true (every message, nothing else), compact:true (only what your side has not read), after_id or last:N (only the newest messages); add mark_read:false for a periodic check that marks nothing read.\n");
            }
            sb.Append("The full data (project context included) follows.");
            return SynScrub(sb.ToString());
        }

        /// <summary>
        /// True when the call's arguments set any paging cursor (offset, after_id or last) at their
        /// top level.
        /// </summary>
        internal static bool SynGetCursorGiven(string args)
        {
            foreach (string key in new string[] { "offset", "after_id", "last" })
            {
                if (TopLevelRaw(args ?? "", key) != null)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
