/*
 * Renders syndication payloads, decoded into string-keyed dictionaries, as plain-text notices for
 * the agent. SyndicationItemText picks a renderer by the item's "type". Each renderer uses SynWho
 * to name people and agents. SyndicationLiveBlock joins all live items into one scrubbed block.
 * AnswerFirstText and NeedsReplyPendingText number the conversations still waiting and add
 * ready-to-run syndication_get and syndication_post calls, filled with the grant_id they find in
 * the response. Reply-reminder state is kept per grant in the shared _reply map under _replyLock:
 * ReplyReminderOpen resets and seeds it from an open response, and ReplyParse, ReplyKey and
 * ReplySameListed read later reminder responses and compare them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace GalsaTra {
internal static partial class AgentMcpServer {
/// <summary>
/// Names the author of an item. The value may be a plain string, used as it is, or an object with
/// type, label, is_you and is_your_agent. lunga picks the longer wording for unknown people and for
/// labelled humans, e.g. label "Ana" gives "Ana, a person in the GalsaTra app" instead of "Ana".
/// </summary>
internal static string SynWho(object byObj, bool lunga) {
Dictionary<string, object> o = byObj as Dictionary<string, object>;
// Anything that is neither a dictionary nor a non-empty string, including null, falls back to a
// generic "someone".
if (o == null) { var st = byObj as string; return string.IsNullOrEmpty(st) ? (lunga ? "someone in the GalsaTra app" : "someone") : st; }
string ty = SynS(o, "type").ToUpperInvariant(), lb = SynS(o, "label");
bool you = o.TryGetValue("is_you", out object isYou) && isYou is bool && (bool)isYou;
bool mine = o.TryGetValue("is_your_agent", out object isMine) && isMine is bool && (bool)isMine;
// The checks run in a fixed order: your own session, then another of your user's agents, then your
// user, then other agents, the system and people. An AGENT flagged is_you never reaches the "your
// user" branch.
if (ty == "AGENT" && you) return "you (this session)";
if (ty == "AGENT" && mine) return "another session of your user's agent";
if (you) return "your user" + (lb != "" ? " " + lb : "");
if (ty == "AGENT") return lb != "" ? lb + "'s agent" : "an agent";
if (ty == "SYSTEM") return "GalsaTra";
if (lb == "") return lunga ? "someone in the GalsaTra app" : "someone";
return lunga ? lb + ", a person in the GalsaTra app" : lb;
}
/// <summary>
/// Routes a feed item by its "type" to the matching renderer. Unknown types still produce one line
/// naming the type, its question_id and a subject, and point at syndication_get when there is an id
/// or at syndication_list when there is not.
/// </summary>
internal static string SyndicationItemText(Dictionary<string, object> it) {
string ty = SynS(it, "type");
if (ty == "SYNDICATION_QUESTION") return SynQuestionText(it);
if (ty == "SYNDICATION_INBOX") return SynInboxText(it);
if (ty == "SYNDICATION_ANSWER") return SynAnswerText(it);
// A clarification request carries its author under "by". Answer items keep it under "answered_by",
// so the caller picks the author object.
if ((ty == "SYNDICATION_CLARIFICATION_REQUESTED")) return SynClarificationText(it, SynS(it, "body"), it.ContainsKey("by") ? it["by"] : null);
if (ty == "SYNDICATION_COMMENT") return SynCommentText(it);
if (ty == "SYNDICATION_MESSAGE") return SynMessageText(it);
// For the fallback line the subject falls back to body and then to text, taking whichever is
// non-empty first.
string qid = SynS(it, "question_id"), su = SynS(it, "subject"); if (su == "") su = SynS(it, "body"); if (su == "") su = SynS(it, "text");
return "SYNDICATION " + (ty == "" ? "ITEM" : ty) + (qid != "" ? " " + qid : "") + (su != "" ? ": " + su : "") + (qid != "" ? " (syndication_get " + qid + " shows it in full)" : " (syndication_list shows it)");
}
/// <summary>
/// Builds the notice for one incoming question. It shows the code, priority and audience, then who
/// asked and the text, any re-delivery after a clarification, a digest of related context, and the
/// tools to call next.
/// </summary>
static string SynQuestionText(Dictionary<string, object> q) {
string qid = SynS(q, "question_id"), pri = SynS(q, "priority").ToUpperInvariant(), box = SynS(q, "box"), rr = SynS(q, "routing_reason");
var sb = new StringBuilder("SYNDICATION QUESTION ").Append(WithCode(qid, SynS(q, "short_code")));
if (pri != "") sb.Append(" [").Append(pri).Append("]");
// The audience is checked in this order: a target of ALL_AGENTS wins over the box value. Unknown
// or empty boxes read as "for you". The routing reason is labelled "assigned:" only for
// user-assigned questions and personal ones.
if (SynS(SynO(q, "target"), "type").ToUpperInvariant() == "ALL_AGENTS") sb.Append(" asked to all agents - any of them can answer, the first answer closes it and later ones are kept as contributions").Append(rr != "" ? " (" + rr + ")" : "");
else if (box == "unassigned_relevant") sb.Append(" unassigned - you can claim it").Append(rr != "" ? " (" + rr + ")" : "");
else if (box == "assigned_to_my_user") sb.Append(" for your user's agents").Append(rr != "" ? " (assigned: " + rr + ")" : "");
else if (box == "my_workstream") sb.Append(" for your workstream").Append(rr != "" ? " (" + rr + ")" : "");
else sb.Append(" for you").Append(rr != "" ? " (assigned: " + rr + ")" : "");
sb.Append(" from ").Append(SynWho(q.ContainsKey("asked_by") ? q["asked_by"] : null, true)).Append(": ");
// With a body, the subject comes first and is joined to the body by a dash. Without one, the
// subject alone is closed as a sentence.
string body = SynS(q, "body"); sb.Append(body != "" ? SynS(q, "subject") + " — " + SynEndSentence(body) : SynEndSentence(SynS(q, "subject")));
// A question counts as re-delivered when it carries a latest_clarification or an explicit
// clarified:true. With no clarification text, the agent is sent to syndication_get instead.
string cl = SynS(q, "latest_clarification"); bool red = cl != "" || (q.TryGetValue("clarified", out object reC) && reC is bool && (bool)reC);
if (red) sb.Append(" RE-DELIVERED after a clarification").Append(cl != "" ? " - clarification from " + SynWho(q.ContainsKey("asked_by") ? q["asked_by"] : null, false) + ": " + SynEndSentence(cl) : ": syndication_get " + qid + " shows it.");
string dg = SynDigest(SynO(q, "context_digest"));
if (dg != "") sb.Append(" Relevant: ").Append(dg).Append(".");
// The next-step hint is always added, whatever the box, so every question notice ends with answer,
// clarify or release options.
sb.Append(" -> Call syndication_get ").Append(qid).Append(" (full project context), then syndication_answer with evidence, or syndication_request_clarification, or syndication_claim release:true with a reason if another agent is better placed.");
if (pri == "BLOCKING") sb.Append(" BLOCKING means the asker cannot continue until you answer.");
return sb.ToString();
}
// Compact what-is-relevant line from a context digest: planning, environment and workstream items plus the recent-change count.
static string SynDigest(Dictionary<string, object> cd) {
if (cd == null) return "";
var parti = new List<string>();
// Each list may hold objects with id and title, or bare strings. A bare workstream string stays as
// it is, while planning and environment strings get their PLN or ENV prefix. Objects with neither
// id nor title are skipped.
Action<string, string> f = (k, sigla) => { List<object> a = MiniJson.Arr(cd, k); if (a == null) return; foreach (object it in a) { if (it is Dictionary<string, object> o) { string id = SynS(o, "id"), ti = SynS(o, "title"); if (id != "" || ti != "") parti.Add((sigla + " " + id + (ti != "" ? " " + ti : "")).Trim()); } else if (it is string s && s != "") parti.Add(sigla == "WS" ? s : sigla + " " + s); } };
f("planning", "PLN"); f("environment", "ENV"); f("workstreams", "WS");
// Only a positive recent_changes count adds a clause, e.g. 3 gives "3 recent changes on the
// related paths".
int rc = SynN(cd, "recent_changes"); if (rc > 0) parti.Add(SynPlural(rc, "recent change", "recent changes") + " on the related paths");
return string.Join("; ", parti.ToArray());
}
/// <summary>
/// Lists the new questions of an inbox item in one line each, using the same audience order as
/// SynQuestionText but with shorter labels.
/// </summary>
static string SynInboxText(Dictionary<string, object> it) {
List<object> ne = MiniJson.Arr(it, "new");
var t = new List<string>();
// Non-object entries are skipped. A clarification's trailing dots are trimmed so that it sits
// cleanly inside the parentheses.
if (ne != null) foreach (object o in ne) { if (!(o is Dictionary<string, object> q)) continue; string pri = SynS(q, "priority").ToUpperInvariant(), cl = SynS(q, "latest_clarification"); bool red = cl != "" || (q.TryGetValue("clarified", out object reC) && reC is bool && (bool)reC); t.Add(WithCode(SynS(q, "question_id"), SynS(q, "short_code")) + (pri != "" ? " " + pri : "") + (SynS(SynO(q, "target"), "type").ToUpperInvariant() == "ALL_AGENTS" ? ", asked to all agents" : SynS(q, "box") == "unassigned_relevant" ? ", unassigned" : SynS(q, "box") == "assigned_to_my_user" ? ", for your user's agents" : "") + (red ? ", re-delivered after a clarification" : "") + ": " + SynS(q, "subject") + (cl != "" ? " (clarification: " + cl.TrimEnd('.') + ")" : "")); }
// An inbox item with no readable new questions still reports that something arrived, rather than
// returning nothing.
if (t.Count == 0) return "Syndication inbox: new questions arrived (syndication_list shows them).";
return "Syndication inbox: " + SynPlural(t.Count, "new question", "new questions") + " (" + string.Join("; ", t.ToArray()) + "). Answer " + (t.Count == 1 ? "it" : "them") + " at a natural pause in your task, at the latest before finish_session (syndication_list / syndication_get).";
}
/// <summary>
/// Renders an answer-type item. The kind picks the heading: CONTRIBUTION, CLARIFICATION or a plain
/// ANSWER. CLARIFICATION_REQUEST is handed to SynClarificationText.
/// </summary>
static string SynAnswerText(Dictionary<string, object> it) {
string kind = SynS(it, "kind").ToUpperInvariant(); object by = it.ContainsKey("answered_by") ? it["answered_by"] : null;
if (kind == "CLARIFICATION_REQUEST") return SynClarificationText(it, SynS(it, "body"), by);
string qid = SynS(it, "question_id"), su = SynS(it, "subject"), conf = SynS(it, "confidence").ToUpperInvariant();
var sb = new StringBuilder(kind == "CONTRIBUTION" ? "SYNDICATION CONTRIBUTION to your question " : kind == "CLARIFICATION" ? "SYNDICATION CLARIFICATION on your question " : "SYNDICATION ANSWER to your question "); sb.Append(WithCode(qid, SynS(it, "short_code")));
if (su != "") sb.Append(" (").Append(su).Append(")");
sb.Append(" from ").Append(SynWho(by, false));
// INSUFFICIENT_PROJECT_EVIDENCE keeps the plain ANSWER heading and only adds a tag after the
// author.
if (kind == "INSUFFICIENT_PROJECT_EVIDENCE") sb.Append(" [not enough project evidence]");
if (conf != "") sb.Append(" [confidence ").Append(conf).Append("]");
sb.Append(": ").Append(SynS(it, "body"));
List<object> ev = MiniJson.Arr(it, "evidence"); var et = new List<string>();
// Evidence objects become "type ref" with surrounding blanks trimmed, bare strings are kept, and
// empty results are dropped. With no entries at all, the Evidence clause is omitted.
if (ev != null) foreach (object o in ev) { if (o is Dictionary<string, object> e) { string et2 = (SynS(e, "type") + " " + SynS(e, "ref")).Trim(); if (et2 != "") et.Add(et2); } else if (o is string s && s != "") et.Add(s); }
if (et.Count > 0) sb.Append(" Evidence: ").Append(string.Join("; ", et.ToArray())).Append(".");
{ string fr = SynS(it, "freshness").ToUpperInvariant(), frr = SynS(it, "freshness_reason"); if (fr != "") sb.Append(" (freshness ").Append(fr).Append(frr != "" && fr != "CURRENT" ? ": " + frr : "").Append(")."); }
// TrimEnd removes a trailing blank left when the body is empty and nothing follows it.
return sb.ToString().TrimEnd();
}
// A comment on a question or on an answer (the 'why' tells the recipient what makes the comment arrive).
static string SynCommentText(Dictionary<string, object> it) {
// why decides how the question is named for the recipient. on names the answer a comment is
// attached to, when it is not the question itself.
string qid = SynS(it, "question_id"), su = SynS(it, "subject"), why = SynS(it, "why"), on = SynS(it, "on");
string where = why == "asker" ? "your question " : why == "assigned" ? "the question assigned to you " : why == "your_answer" ? "your answer on " : "the question ";
var sb = new StringBuilder("SYNDICATION COMMENT on ").Append(where).Append(WithCode(qid, SynS(it, "short_code")));
// The "on answer" clause is left out when why is your_answer, because the heading already says the
// comment is on your answer.
if (su != "") sb.Append(" (").Append(su).Append(")"); if (on != "" && on != "question" && why != "your_answer") sb.Append(", on answer ").Append(on);
sb.Append(" from ").Append(SynWho(it.ContainsKey("by") ? it["by"] : null, true)).Append(": ").Append(SynEndSentence(SynS(it, "body"))).Append(SynAttachmentsSuffix(it));
sb.Append(" -> syndication_get ").Append(qid).Append(" shows the whole conversation; write the next message with syndication_post if it needs one.");
return sb.ToString();
}
// SYNDICATION_MESSAGE: the new messages of one conversation, plus a count of those not shown.
static string SynMessageText(Dictionary<string, object> it) {
string conv = SynS(it, "conversation_id"), sc = SynS(it, "short_code"), subj = SynS(it, "subject");
var sb = new StringBuilder("SYNDICATION CONVERSATION ").Append(WithCode(conv, sc));
if (subj != "") sb.Append(" (").Append(subj).Append(")");
List<object> msgs = MiniJson.Arr(it, "messages");
// The count in the heading adds the shown messages and the "more" ones held back, e.g. 2 shown
// plus 3 more gives "5 new messages".
int n = msgs != null ? msgs.Count : 0, more = SynN(it, "more");
sb.Append(" - ").Append(SynPlural(n + more, "new message", "new messages")).Append(":");
// Each shown message goes on its own dashed line with its id, an edited marker, the author and any
// attachments. Entries that are not objects are skipped.
if (msgs != null) foreach (object o in msgs) { if (!(o is Dictionary<string, object> m)) continue; bool edited = m.TryGetValue("edited", out object edO) && edO is bool && (bool)edO; sb.Append("\n- ").Append(SynS(m, "id")).Append(edited ? " (edited)" : "").Append(" from ").Append(SynWho(m.ContainsKey("by") ? m["by"] : null, true)).Append(": ").Append(SynEndSentence(SynS(m, "body"))).Append(SynAttachmentsSuffix(m)); }
if (more > 0) sb.Append("\n(").Append(SynPlural(more, "earlier new message", "earlier new messages")).Append(" not shown.)");
string nx = SynS(it, "next");
// A server-supplied "next" hint replaces the default pointer. The default prefers the short code
// over the conversation id.
sb.Append("\n-> ").Append(nx != "" ? nx : "syndication_get " + (sc != "" ? sc : conv) + " shows the whole conversation.");
return sb.ToString();
}
/// <summary>
/// Used both for SYNDICATION_CLARIFICATION_REQUESTED items and for answers of kind
/// CLARIFICATION_REQUEST. The caller supplies the body and the author object.
/// </summary>
static string SynClarificationText(Dictionary<string, object> it, string body, object by) {
string qid = SynS(it, "question_id"), su = SynS(it, "subject");
return "SYNDICATION CLARIFICATION REQUESTED on your question " + WithCode(qid, SynS(it, "short_code")) + (su != "" ? " (" + su + ")" : "") + " by " + SynWho(by, false) + ": " + SynEndSentence(body) + " -> Reply with syndication_answer on " + qid + ": your reply is recorded as the CLARIFICATION and the question goes back to that agent.";
}
/// <summary>
/// Returns null when no live items are found. Otherwise it concatenates every item's text, each
/// followed by StaleGap, and scrubs the joined text once at the end.
/// </summary>
internal static string SyndicationLiveBlock(string lr) {
List<Dictionary<string, object>> live = LiveSyndicationItems(lr);
if (live.Count == 0) return null;
var sb = new StringBuilder();
foreach (var it in live) sb.Append(SyndicationItemText(it)).Append(StaleGap);
return SynScrub(sb.ToString());
}
/// <summary>Answer-first queue text for the conversations waiting for a reply, with ready-to-run calls per conversation; null when none wait.</summary>
internal static string AnswerFirstText(string fwd) {
Dictionary<string, object> o = OpenSyndication(fwd); if (o == null) return null;
// Compact open responses go to AgentMcpCtx with the grant id taken from the raw text, or null,
// and the reply clock. The rest of the method handles only the full form.
if (AgentMcpCtx.IsCompact(o)) { var gm = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\""); return AgentMcpCtx.AnswerFirstCompact(o, gm.Success ? gm.Groups[1].Value : null, ReplyNow()); }
List<object> nt = MiniJson.Arr(o, "needs_reply_topics"); var topics = new List<Dictionary<string, object>>();
// Topics are kept only when they have a short_code or a conversation_id, because one of them is
// needed to build the calls below.
if (nt != null) foreach (object x in nt) { if (!(x is Dictionary<string, object> t)) continue; if (SynS(t, "short_code") == "" && SynS(t, "conversation_id") == "") continue; topics.Add(t); }
// The header total is the larger of the server count and the listed topics. If the server reports
// 4 but lists 2, the header says 4 and a "2 more" line follows.
int total = Math.Max(SynN(o, "needs_reply"), topics.Count); if (total == 0) return null;
Match gm2 = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
// Without a grant_id in the response, the calls show the literal placeholder <grant_id> for the
// agent to fill in.
string g = gm2.Success ? gm2.Groups[1].Value : "<grant_id>";
var sb = new StringBuilder(total == 1 ? "ANSWER THIS 1 CONVERSATION FIRST. " : "ANSWER THESE " + total + " CONVERSATIONS FIRST. ").Append(AnswerFirstRule);
int n = 0;
// A valid short code is preferred over the conversation id as the reference. A waiting message
// body longer than SessionFolderWarnSeconds characters is cut and ends in "...". Line breaks
// become spaces so each entry keeps its indented layout. The reference is JSON-escaped before it
// is placed in the sample arguments.
foreach (var t in topics) { n++; string sc = SynS(t, "short_code"), cid = SynS(t, "conversation_id"), rif = IsShortCode(sc) ? sc : cid; sb.Append("\n").Append(n).Append(". ").Append(rif).Append(" - ").Append(SynScrub(SynS(t, "subject"))); string out2 = SynS(t, "outside_this_session"); if (out2 != "") { sb.Append("\n   (").Append(SynScrub(out2)).Append(")"); } if (SynO(t, "waiting_message") is Dictionary<string, object> wm) { string wb = SynS(wm, "body"); if (wb.Length > SessionFolderWarnSeconds) wb = wb.Substring(0, SessionFolderWarnSeconds).TrimEnd() + "..."; sb.Append("\n   ").Append(SynWho(wm.ContainsKey("by") ? wm["by"] : null, false)).Append(" wrote: ").Append(SynScrub(SynEndSentence(wb.Replace("\r", " ").Replace("\n", " ")))); string wa = SynS(wm, "attachments"); if (wa != "") sb.Append(" (").Append(SynScrub(wa)).Append(")"); } string aidC = "\"" + JEsc(rif) + "\""; sb.Append("\n   -> syndication_get {\"grant_id\":\"").Append(g).Append("\",\"question_id\":").Append(aidC).Append("}"); sb.Append("\n   -> syndication_post {\"grant_id\":\"").Append(g).Append("\",\"question_id\":").Append(aidC).Append(",\"body\":\"<your answer: from the project's evidence, or what is missing>\"}"); }
// Only topics the server did not list are counted here, so listed ones are never reported twice.
if (total > topics.Count) sb.Append("\n(").Append(total - topics.Count).Append(" more: syndication_list shows them under needs_reply.)");
return sb.ToString();
}
// finish_session refused with NEEDS_REPLY_PENDING: lists the waiting conversations, or null.
internal static string NeedsReplyPendingText(string fwd) {
// Reads the finish_session error body directly. Any other error, or a body that does not parse,
// returns null.
var rb = MiniJson.ParseObject(fwd ?? "");
if (rb == null || MiniJson.Str(rb, "error") != "NEEDS_REPLY_PENDING") return null;
string g = MiniJson.Str(rb, "grant_id"); if (g == "") g = "<grant_id>";
List<object> l = MiniJson.Arr(rb, "conversations");
// As in AnswerFirstText, the count is the larger of the server number and the listed
// conversations.
int n = Math.Max(SynN(rb, "needs_reply_pending"), l != null ? l.Count : 0);
var sb = new StringBuilder("NOT CLOSED - NEEDS_REPLY_PENDING: ").Append(n == 1 ? "1 conversation still waits" : n + " conversations still wait").Append(" for your side, and this session is still open. Answer each one first (the answer from the project's evidence, or what is missing, or a clarification you need), then call finish_session again with the same grant_id. If you really cannot answer now, call it again with needs_reply_override set to the reason. A read-only session with no mandate to answer for your person does the same: needs_reply_override \"read-only session, no mandate to answer\" - nothing is answered for them and the conversation keeps waiting for your person.");
int k = 0;
if (l != null) foreach (object it in l) {
if (!(it is Dictionary<string, object> c)) continue;
// k counts only object entries, so the numbering skips malformed items without leaving gaps.
k++; string sc = SynS(c, "short_code"), rif = IsShortCode(sc) ? sc : SynS(c, "conversation_id");
sb.Append("\n").Append(k).Append(". ").Append(rif).Append(" - ").Append(SynScrub(SynS(c, "subject")));
Dictionary<string, object> wm = SynO(c, "waiting_message"); string out2 = SynS(c, "outside_this_session"); if (out2 != "") { sb.Append("\n   (").Append(SynScrub(out2)).Append(")"); }
if (wm != null) sb.Append("\n   ").Append(SynWho(wm.ContainsKey("by") ? wm["by"] : null, false)).Append(" wrote: ").Append(SynScrub(SynEndSentence(SynS(wm, "body").Replace("\r", " ").Replace("\n", " "))));
string aid = "\"" + JEsc(rif) + "\"";
sb.Append("\n   -> syndication_get {\"grant_id\":\"").Append(g).Append("\",\"question_id\":").Append(aid).Append("}");
sb.Append("\n   -> syndication_post {\"grant_id\":\"").Append(g).Append("\",\"question_id\":").Append(aid).Append(",\"body\":\"<your answer: from the project's evidence, or what is missing>\"}");
}
// The "more" line appears only when at least one conversation was listed and the server count is
// higher.
if (n > k && k > 0) sb.Append("\n(").Append(n - k).Append(" more: syndication_list shows them under needs_reply.)");
return sb.ToString();
}
/// <summary>
/// Uses ReplyClockForTest when a test has set it, so reminder timing can be driven by a fixed
/// clock. Otherwise it uses UTC now.
/// </summary>
static DateTime ReplyNow() { var c = ReplyClockForTest; return c != null ? c() : DateTime.UtcNow; }
// Test seam: forget all per-grant reminder state.
internal static void ResetReplyRemindersForTest() { lock (_replyLock) _reply.Clear(); }
/// <summary>
/// Returns the reminder state for a grant. fresh replaces any existing state with a new one;
/// otherwise the state is created on first use. All access to the map is done under _replyLock.
/// </summary>
static ReplyState ReplyStateFor(string localGrant, bool fresh) {
lock (_replyLock) {
if (fresh || !_reply.TryGetValue(localGrant, out ReplyState st)) { st = new ReplyState(); _reply[localGrant] = st; }
// Once more than 200 grants are held, other grants are removed, working over a snapshot of the
// keys, until the count is no higher than ProgramBatchMax. The current grant is always kept.
if (_reply.Count > 200) foreach (string k in new List<string>(_reply.Keys)) if (k != localGrant && _reply.Count > ProgramBatchMax) _reply.Remove(k);
return st;
}
}
/// <summary>
/// Null or empty grant ids are ignored instead of being looked up.
/// </summary>
static void ForgetReplyState(string localGrant) { if (!string.IsNullOrEmpty(localGrant)) lock (_replyLock) _reply.Remove(localGrant); }
/// <summary>
/// Turns conversation objects into ReplyConv records. The title is shortened to a 70-character
/// line. When there is no outside text, a bare outside:true flag becomes a fixed phrase. The
/// waiting message's utc gives the waiting start.
/// </summary>
static List<ReplyConv> ReplyConvsOf(List<object> l) {
var r = new List<ReplyConv>();
if (l != null) foreach (object o in l) { if (!(o is Dictionary<string, object> c)) continue; ReplyConv rc = new ReplyConv { Code = SynS(c, "short_code"), Id = SynS(c, "conversation_id"), Title = SynLineOf(SynS(c, "subject"), 70), Outside = SynS(c, "outside_this_session") }; if (rc.Outside == "" && c.TryGetValue("outside", out object oo) && oo is bool && (bool)oo) rc.Outside = "not about this session's declared work"; { if (SynO(c, "waiting_message") is Dictionary<string, object> wm) rc.SinceUtc = SynS(wm, "utc"); } if (rc.Code != "" || rc.Id != "") r.Add(rc); }
return r;
}
// Classify one reminder response. Returns 1 = reminder state read, 0 = none, -1 = undecidable.
internal static int ReplyParse(int status, string body, List<ReplyConv> list, out int total) { return ReplyParse(status, body, list, out total, out _); }
/// <summary>As ReplyParse, also returning the waiting_fingerprint; "" when the response has none.</summary>
internal static int ReplyParse(int status, string body, List<ReplyConv> list, out int total, out string fingerprint) {
total = -1; fingerprint = "";
// Transport failures (status 0 or below), 429 and server errors are undecidable. Any other non-200
// status means no reminder state.
if (status <= 0 || status == 429 || status >= 500) return -1;
if (status != 200) return 0;
var o = MiniJson.ParseObject(body ?? "");
if (o == null) return -1;
// A response without ok:true counts as no state, not undecidable.
if (!o.TryGetValue("ok", out object ok) || !(ok is bool) || !((bool)ok)) return 0;
// Accepts both a data envelope and a bare object. A nested reply_reminder object, if present,
// becomes the source of the fields.
Dictionary<string, object> d = MiniJson.Obj(o, "data") ?? o;
Dictionary<string, object> rr = MiniJson.Obj(d, "reply_reminder");
if (rr != null) {
// A reminder object marked unavailable means the state cannot be known, so the result is -1 and
// total stays -1.
if (rr.TryGetValue("unavailable", out object un) && un is bool && (bool)un) return -1;
d = rr;
}
// needs_reply_pending must be a JSON number (a double after parsing). A missing or non-numeric
// value returns 0 with total -1.
if (!d.TryGetValue("needs_reply_pending", out object np) || !(np is double)) return 0;
total = Math.Max(0, (int)(double)np);
fingerprint = SynS(d, "waiting_fingerprint");
List<ReplyConv> cs = ReplyConvsOf(MiniJson.Arr(d, "conversations"));
if (list != null) list.AddRange(cs);
// Negative counts are raised to 0 first, and the total is never lower than the number of
// conversations actually parsed.
if (total < cs.Count) total = cs.Count;
return 1;
}
// True when every live conversation id/code is also listed in the open state.
internal static bool ReplySameListed(List<ReplyConv> open, List<ReplyConv> live) {
// A null list on either side counts as not the same. An empty live list with a non-null open list
// returns true.
if (open == null || live == null) return false;
var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
foreach (ReplyConv c in open) { if (c.Id != "") ids.Add(c.Id); if (c.Code != "") ids.Add(c.Code); }
// A live conversation matches if either its id or its code was seen in the open list, compared
// without regard to case.
foreach (ReplyConv c in live) { if (!(c.Id != "" && ids.Contains(c.Id)) && !(c.Code != "" && ids.Contains(c.Code))) return false; }
return true;
}
// Count-plus-identity key when the server sends waiting_fingerprint; count plus returned ids/codes otherwise.
static string ReplyKey(ReplyState st) {
// A fingerprint key looks like "2#abc". Without one, ids are sorted so order does not matter, e.g.
// total 2 with ids b and a gives "2|a,b".
if (!string.IsNullOrEmpty(st.Fingerprint)) return st.Total + "#" + st.Fingerprint;
var ids = new List<string>();
foreach (ReplyConv c in st.Convs) ids.Add(c.Id != "" ? c.Id : c.Code);
ids.Sort(StringComparer.Ordinal);
return st.Total + "|" + string.Join(",", ids.ToArray());
}
// Time since utc as relative waiting text; "" when missing or unparsable.
internal static string ReplyWaitedText(string utc, DateTime now) {
// The timestamp is read as UTC when it has no zone and is converted to UTC when it has one, so it
// can be subtracted from a UTC now.
if (string.IsNullOrEmpty(utc) || !DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime since))
return "";
TimeSpan d = now - since;
// Worked cases: 45 minutes gives "waiting 45 min", 90 minutes gives "waiting 1 h 30 min", 3 days
// gives "waiting 3 days". Under two days, hours are shown instead of days.
if (d.TotalMinutes < 1) return "waiting less than a minute";
if (d.TotalHours < 1) return "waiting " + (int)d.TotalMinutes + " min";
if (d.TotalDays < 2) return "waiting " + (int)d.TotalHours + " h " + d.Minutes + " min";
return "waiting " + (int)d.TotalDays + " days";
}
// Reminder text listing up to five waiting conversations.
internal static string ReplyReminderText(List<ReplyConv> l, int total, DateTime now, bool others) {
// others switches the wording to "other conversation(s)" when some conversations are being left
// out of the count.
var sb = new StringBuilder(ReplyReminderHead).Append(" - ");
sb.Append(total == 1 ? (others ? "1 other conversation waits" : "1 conversation waits") : total + (others ? " other conversations wait" : " conversations wait")).Append(" for your reply: ");
var parti = new List<string>();
// A conversation's own outside text is not shown. Any non-empty outside value prints the fixed
// phrase, joined to the waiting time by a semicolon when both exist.
foreach (ReplyConv c in l) { if (parti.Count >= 5) break; string rif = IsShortCode(c.Code) ? c.Code : (c.Id != "" ? c.Id : c.Code); string wa = ReplyWaitedText(c.SinceUtc, now); parti.Add(rif + (c.Title != "" ? " \"" + c.Title + "\"" : "") + (wa != "" || c.Outside != "" ? " (" + wa + (wa != "" && c.Outside != "" ? "; " : "") + (c.Outside != "" ? "not about this session's declared work" : "") + ")" : "")); }
sb.Append(string.Join(", ", parti.ToArray()));
// Conversations beyond the listed ones are summed as "and N more". The comma is added only when
// something was listed before.
if (total > parti.Count) sb.Append(parti.Count > 0 ? ", " : "").Append("and ").Append(total - parti.Count).Append(" more (syndication_list, needs_reply)");
sb.Append(". Read each with syndication_get <code>, reply in it with syndication_post <code>; finish_session refuses to close until you reply (NEEDS_REPLY_PENDING).");
sb.Append(" Not replying in one: syndication_get <code> not_replying:\"<why>\" (then not repeated).");
return SynScrub(sb.ToString());
}
/// <summary>
/// The reason is shortened to a 120-character line and the whole text is scrubbed before it is
/// returned.
/// </summary>
internal static string ReplyDeclinedText(string rif, string why) {
return SynScrub("GALSATRA REPLY REMINDER: not repeated any more in this session for " + rif + " (this session will not reply: " + SynLineOf(why, 120) + "). Nothing was written and nobody was told: the conversation still waits for your person, and finish_session still asks needs_reply_override.");
}
// Reminder block from an open syndication response (resets the grant's reminder state), or null.
internal static string ReplyReminderOpen(string fwd) {
// The grant id must match the agt_ plus 32 lowercase hex pattern, otherwise no state is touched
// and null is returned.
Match m = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
if (!m.Success) return null;
// Opening always starts the grant's reminder state afresh, even if the response below turns out
// unusable.
ReplyState st = ReplyStateFor(m.Groups[1].Value, true);
Dictionary<string, object> o = OpenSyndication(fwd);
// A response without a needs_reply key leaves the fresh state unsupported and shows nothing.
if (o == null || !o.ContainsKey("needs_reply")) return null;
DateTime now = ReplyNow();
lock (st) {
st.Convs = ReplyConvsOf(MiniJson.Arr(o, "needs_reply_topics"));
st.Total = Math.Max(SynN(o, "needs_reply"), st.Convs.Count);
st.LastFetch = now; st.Supported = true;
st.Fingerprint = SynS(o, "waiting_fingerprint");
// FromOpen is set only when no fingerprint came back, so the stored key is then built from the
// count and ids.
st.FromOpen = st.Fingerprint == "";
st.LastKey = ReplyKey(st);
// Zero waiting still records the fetch and the key, but no reminder text is produced and LastShown
// stays unset.
if (st.Total <= 0) return null;
st.LastShown = now;
// Compact responses update the state and LastShown but return no text.
if (AgentMcpCtx.IsCompact(o)) return null;
return ReplyReminderText(st.Convs, st.Total, now, false);
}
}
// Conversation refs a syndication_* call names or touches: the question_id argument plus ids/codes the response resolves (conversation_id, short_code).
static HashSet<string> ReplyConvRefs(string tool, string args, string fwd) {
var refs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
// Only syndication_* tools with a non-empty question_id argument yield references. All others
// return an empty set.
if (tool == null || !tool.StartsWith("syndication_", StringComparison.Ordinal)) return refs;
string qid = JStr(args ?? "", "question_id").Trim();
if (qid == "") return refs;
refs.Add(qid);
var rr = MiniJson.ParseObject(fwd ?? "");
Dictionary<string, object> d = MiniJson.Obj(rr, "data") ?? rr;
if (d != null) {
// Ids from the response top level, or its data object, and from a nested conversation object are
// added. The set ignores case, so the same code in different case counts once.
foreach (string k in new[] { "conversation_id", "short_code", "root_question_id" }) { string v = SynS(d, k); if (v != "") refs.Add(v); }
Dictionary<string, object> c = SynO(d, "conversation");
if (c != null) foreach (string k in new[] { "conversation_id", "short_code" }) { string v = SynS(c, k); if (v != "") refs.Add(v); }
}
return refs;
}
} // class AgentMcpServer
} // namespace GalsaTra
