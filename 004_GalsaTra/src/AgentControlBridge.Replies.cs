/*
 * Builds the JSON bodies that the loopback bridge sends back to the agent, and writes them to the
 * HTTP response. EndTruth reduces the cloud's answer to a session close to a single outcome, with
 * a reason, a next step and a status. TriageError and GrantGoneError shape refusals. The
 * AvvisoStrumentiVecchi family compares the caller's MCP build header with this assembly's
 * version; when they differ, it runs that build's executable over stdio to diff tool lists,
 * caching the result per version. ServerPageJson and GuardServerPage turn non-JSON error pages
 * into a structured error. Respond reads static per-request state set earlier (_wantsCombined, _reqGrant,
 * _reqPath, _reqBody, _reqCorr and the ambient values), rewrites the body, logs, clears that
 * state, then writes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace GalsaTra
{
    /// <summary>
    /// Loopback HTTP bridge through which a local agent reaches the GalsaTra cloud.
    /// This part builds the JSON answers the bridge sends back and writes them to the response.
    /// </summary>
    internal static partial class AgentControlBridge
    {
        /// <summary>Turns the cloud's answer to a session close into the outcome the agent reads:
        /// SUCCESS, PARTIAL_RETRYABLE, PARTIAL or FAILED, with the reason, what to do next and the
        /// HTTP status to send back.</summary>
        internal static string EndTruth(bool repeat, int cloudStatus, string cloudRaw, string cloudErr,
                                        bool changelogDropped, bool hadDelivery, bool feedbackForwarded,
                                        out int httpOut) {
            // The branches below each set outcome, reason and, usually, what. Their order is a
            // priority: local transport errors, then a body without a usable summary, then
            // revoked, unconfirmed close, missing handoff, failed promotion and durable storage.
            // The first match wins.
            string outcome, reason;
            string what = "";
            // Stays false unless a branch sets it, so FAILED and SUCCESS always report retryable
            // false. The one exception is the promotion branch, where the server's own retryable
            // flag decides.
            bool retryable = false; // call END again with the same grant_id?
            // The summary is taken only when the raw body contains the literal text "ok":true with
            // no spaces. Any other body, including an empty one, leaves sSummary null and sends
            // the logic to the error branches.
            string sSummary = (!string.IsNullOrEmpty(cloudRaw) && cloudRaw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                ? AgentExecutorClient.JsonObjAfter(cloudRaw, "data") : null;
            // The three flags start as the text "null", so they are written as JSON null when
            // there is no summary. For example, a cloud that did not answer gives
            // cloud_session_closed:null, not false.
            string cclosed = "null", cright = "null", cdwell = "null", cstatus = "", chandoff = "", cpromo = null;
            if (sSummary != null) {
                cclosed = JTrue(sSummary, "cloud_session_closed") ? "true" : "false";
                cright  = JTrue(sSummary, "handoff_recorded") ? "true" : "false";
                cdwell  = JTrue(sSummary, "handoff_durably_stored") ? "true" : "false";
                cstatus = JStr(sSummary, "status");
                chandoff= JStr(sSummary, "handoff_status");
                cpromo  = AgentExecutorClient.JsonObjAfter(sSummary, "memory_promotion");
            }

            // cloudErr is checked before the body, because these two local conditions mean the
            // cloud was never reached for this session, whatever cloudRaw holds.
            if (cloudErr == "never_registered") {
                // The session was opened while the cloud was unreachable, so there is nothing on the server to close.
                outcome = "FAILED";
                reason = "This session was never registered on the GalsaTra cloud (it was opened while the cloud was unreachable): the server has nothing to close and your handoff was NOT stored.";
                what   = "Write what the next agent must know where it will be read: open_project again and publish it with team_update, or in your next session's END.";
            } else if (cloudErr == "not_signed_in") {
                // Closed here, but the cloud was never told.
                outcome = "PARTIAL_RETRYABLE"; retryable = true;
                reason  = "Closed on this PC, but GalsaTra is not signed in, so the server was not told: the session is still open there and your handoff is not stored.";
                what    = "A person must sign in to GalsaTra; then call finish_session again with the same grant_id.";
            } else if (sSummary == null) {
                // code and message come from the raw error body, if there is one. An empty string
                // means the field was absent and keeps it out of the reason text.
                string code = JStr(cloudRaw ?? "", "code"), msg = JStr(cloudRaw ?? "", "message");
                bool ret = JTrue(cloudRaw, "retryable");
                if (code == "NEEDS_REPLY_PENDING") {
                    // The server refused to close the session while a conversation waits for an
                    // answer. Repeating the END names the reason (needs_reply_override).
                    outcome = "PARTIAL_RETRYABLE"; retryable = true;
                    reason  = "Closed on this PC, but the GalsaTra cloud did not close the session: " + (msg != "" ? msg : "a conversation is waiting for your side.");
                    what    = "This session can no longer write in the conversation. Call finish_session again with the same grant_id and needs_reply_override set to the reason (the conversation keeps waiting: your user's next session is told first).";
                } else if (cloudStatus == 0 || cloudStatus == 429 || cloudStatus == 503 || cloudStatus >= 500 || ret) {
                    outcome = "PARTIAL_RETRYABLE"; retryable = true;
                    reason  = "Closed on this PC, but the GalsaTra cloud " + (cloudStatus == 0 ? "did not answer" : "answered " + cloudStatus + (code != "" ? " " + code : "")) + (msg != "" ? ": " + msg : "") + ". The server may still show the session open, and your handoff may not be stored.";
                    what    = "Call finish_session again with the same grant_id (it is safe to repeat).";
                } else {
                    // A 4xx that is not a transport wait carries the server's own reason.
                    outcome = "FAILED";
                    reason  = "The GalsaTra cloud refused the close (" + cloudStatus + (code != "" ? " " + code : "") + ")" + (msg != "" ? ": " + msg : "") + ".";
                    what    = "Read the reason: it is the server's own. Repeating the same call will get the same answer.";
                }
            } else if (cstatus == "revoked") {
                // The summary is kept for the record but is NOT handed to the next agent.
                outcome = "FAILED";
                reason  = "This session had been REVOKED before it was closed: it stays revoked, and its summary is kept for the record but NOT handed to the next agent.";
                what    = "Nothing to repeat. If what you learned matters, publish it with team_update from a new session.";
            } else if (cclosed != "true" || cstatus == "uncertain") {
                outcome = "PARTIAL_RETRYABLE"; retryable = true;
                reason  = "The server did not confirm the session as closed when it re-read it.";
                what    = "Call finish_session again with the same grant_id.";
            } else if (JTrue(sSummary, "handoff_missing")) {
                // The session changed files and left no changelog, no risks, and no declaration
                // that there was nothing to leave.
                outcome = "PARTIAL_RETRYABLE"; retryable = true;
                reason  = "Closed, but with NOTHING for the project: this session changed files and left no changelog, no risks and no explicit declaration that there was nothing to leave. The WHAT is recorded; the WHY is lost unless you write it now.";
                what    = "Call finish_session again with the same grant_id and a changelog (what you did and why) - or, if there truly was nothing durable to leave, no_durable_knowledge set to the reason.";
            } else if (cpromo != null && JStr(cpromo, "status") == "failed") {
                // The promotion object's own retryable flag decides between PARTIAL_RETRYABLE and
                // FAILED. An absent flag means FAILED.
                retryable = JTrue(cpromo, "retryable");
                outcome = retryable ? "PARTIAL_RETRYABLE" : "FAILED";
                reason  = "Closed and your handoff is recorded on the session, but it was NOT stored in the project memory (" + JStr(cpromo, "reason") + ").";
                what    = retryable ? "Call finish_session again with the same grant_id." : "The server says a retry will not help; the handoff stays on the session record only.";
            } else if (cdwell == "true") {
                outcome = "SUCCESS";
                reason = "Closed on the server, and what you left is stored where the next agent reads it.";
            } else if (chandoff == "EXPLICIT_NO_KNOWLEDGE" || chandoff == "NO_WORK_NO_HANDOFF") {
                // SUCCESS, not PARTIAL: declaring that nothing was left for the next agent is an
                // explicit product action, not an incomplete handoff.
                outcome = "SUCCESS";
                reason  = chandoff == "EXPLICIT_NO_KNOWLEDGE"
                    ? "Closed on the server. You declared there was nothing durable to leave, and that declaration is recorded."
                    : "Closed on the server. No work and nothing to hand off was recorded for this session.";
            } else {
                // This is the fallback: closed, but storage not confirmed. It is retryable only
                // when a memory_promotion object exists and says retryable; with no promotion
                // object it is plain PARTIAL.
                retryable = cpromo != null && JTrue(cpromo, "retryable");
                outcome = retryable ? "PARTIAL_RETRYABLE" : "PARTIAL";
                string cpromoWhy = cpromo != null ? JStr(cpromo, "reason") : "";
                if (chandoff == "RISKS_ONLY") {
                    reason = "Closed on the server. Your risks are recorded on the session record (and in the project's knowledge store once the server promotes them), NOT in changelog.md: the server did not confirm them as durably stored"
                        + (cpromoWhy != "" ? " (" + cpromoWhy + ")" : "") + ".";
                } else {
                    reason = "Closed on the server, but what you left was NOT confirmed as stored in the project memory"
                        + (cpromoWhy != "" ? " (" + cpromoWhy + ")" : (cpromo == null ? " (the server did not report a memory promotion)" : ""))
                        + ". It is on the session record only.";
                }
                what   = retryable ? "Call finish_session again with the same grant_id." : "Nothing to repeat. If the next agent must know it, publish it with team_update from a new session.";
            }

            // Status mapping: SUCCESS gives 200 and both PARTIAL kinds give 409. FAILED echoes a
            // 4xx from the cloud and otherwise gives 502. For example, never_registered with
            // status 0 gives 502, and a refused close with 403 gives 403.
            httpOut = outcome == "SUCCESS" ? 200
                    : outcome == "PARTIAL_RETRYABLE" || outcome == "PARTIAL" ? 409
                    : (cloudStatus >= 400 && cloudStatus < 500 ? cloudStatus : 502);
            // The body is built by hand. Every free text goes through JEsc, while sSummary and
            // cpromo are spliced in raw as JSON objects.
            var sb = new StringBuilder();
            sb.Append("{\"ok\":").Append(outcome == "SUCCESS" ? "true" : "false")
              .Append(",\"outcome\":\"").Append(outcome).Append("\"");
            sb.Append(",\"retryable\":").Append(retryable ? "true" : "false");
            // local_session_closed is always true here: every outcome this method builds treats
            // the local session as closed.
            sb.Append(",\"local_session_closed\":true,\"cloud_session_closed\":").Append(cclosed);
            sb.Append(",\"handoff_recorded\":").Append(cright).Append(",\"handoff_durably_stored\":").Append(cdwell);
            // handoff_status and memory_promotion are written only when the summary supplied them,
            // so consumers must treat them as optional.
            if (chandoff != "") sb.Append(",\"handoff_status\":\"").Append(JEsc(chandoff)).Append("\"");
            if (cpromo != null) sb.Append(",\"memory_promotion\":").Append(cpromo);
            // The note's own acceptance, SEPARATE from the close: the member must be able to tell
            // "your handoff is stored and the session is closed" APART from "the server did not
            // keep your comment". A missing or unreadable answer is shown as not confirmed, NOT as true.
            bool? cfb = sSummary != null ? AgentMcpServer.TopLevelBool(sSummary, "feedback_recorded") : null;
            // This detects an explicit "feedback_recorded": null in the summary, which
            // TopLevelBool does not turn into true or false. It lets the answer repeat that null
            // instead of dropping the field.
            bool cfbAbsent = sSummary != null && System.Text.RegularExpressions.Regex.IsMatch(sSummary, "\"feedback_recorded\"\\s*:\\s*null");
            // feedback_forwarded is true when the server confirmed the feedback, or when this PC
            // sent it and the server gave no verdict. An explicit server false always yields
            // false. For example, forwarded with cfb null gives true, forwarded with cfb false
            // gives false, and not forwarded with cfb true gives true.
            sb.Append(",\"feedback_forwarded\":").Append((feedbackForwarded || (cfb ?? false)) && cfb != false ? "true" : "false");
            // The feedback fields appear only when the server mentioned feedback_recorded at all,
            // either as a boolean or as an explicit null.
            if (cfb != null || cfbAbsent) {
                sb.Append(",\"feedback_recorded\":").Append(cfb == true ? "true" : cfb == false ? "false" : "null");
                // JInt's default of -1 marks an absent sequence number, so feedback_event_seq is
                // written only for values of 0 or more.
                string fbNote = JStr(sSummary, "feedback_note"); int fbEvent = JInt(sSummary, "feedback_event_seq", -1);
                // This is the one contradiction worth spelling out: this PC forwarded feedback but
                // the server says it is not recorded. The server's own note, if any, is kept in
                // parentheses.
                if (cfb == false && feedbackForwarded) {
                    fbNote = "This PC sent your feedback, but the server did NOT find it recorded for this session" + (fbNote != "" ? " (" + fbNote + ")" : "") + ": it is NOT confirmed. Repeat finish_session with the same grant_id and the feedback.";
                }
                if (fbNote != "") sb.Append(",\"feedback_note\":\"").Append(JEsc(fbNote)).Append("\"");
                if (fbEvent >= 0) sb.Append(",\"feedback_event_seq\":").Append(fbEvent);
            }
            if (repeat) sb.Append(",\"repeat\":true");
            sb.Append(",\"reason\":\"").Append(JEsc(reason)).Append("\"");
            if (what != "") sb.Append(",\"what_to_do\":\"").Append(JEsc(what)).Append("\"");
            // changelog_dropped_from_timeline only adds a note. It does not change the outcome,
            // which is decided above.
            if (changelogDropped) sb.Append(",\"changelog_dropped_from_timeline\":true,\"changelog_note\":\"Kept OFF the timeline (English only there). It was still sent to the server as your handoff for the next agent: see outcome.\"");
            // The delivery note is added only for outcomes that are not SUCCESS, tying the passed
            // paths and risks to the same uncertain END.
            if (hadDelivery && outcome != "SUCCESS") sb.Append(",\"delivery_note\":\"The changed_paths and risks_noted you passed are only as safe as this END: see outcome.\"");
            // The handoff itself passes through: a caller that needs the provenance fields does not have to call a second tool.
            if (sSummary != null) {
                // The raw server summary is embedded whole, so its provenance fields reach the
                // caller unchanged.
                sb.Append(",\"server\":").Append(sSummary);
            } else if (!string.IsNullOrEmpty(cloudRaw)) {
                // With no summary, up to 1500 characters of the raw error body are passed back
                // escaped as a string. The transport error is used only when there was no body at
                // all.
                sb.Append(",\"server_error\":{\"http\":").Append(cloudStatus).Append(",\"body\":\"").Append(JEsc(cloudRaw.Length > 1500 ? cloudRaw.Substring(0, 1500) : cloudRaw)).Append("\"}");
            } else if (cloudErr != "") {
                sb.Append(",\"server_error\":{\"http\":").Append(cloudStatus).Append(",\"transport\":\"").Append(JEsc(cloudErr)).Append("\"}");
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// A declined request, with the information the agent needs to tell whether it can repair
        /// something itself or has to call a person: the action to take and who takes it.
        /// </summary>
        private static string TriageError(string code, string reason, bool sessionOk,
                                          string action, string actor, string hint) {
            // Shapes a refusal as ok:false with a code, a reason, whether the session is still
            // usable, and who must act. Every value is escaped with JSON rules.
            var sb = new StringBuilder();
            sb.Append("{\"ok\":false,\"error\":\"").Append(JEsc(code)).Append("\",\"reason\":\"").Append(JEsc(reason)).Append("\"");
            sb.Append(",\"session_ok\":").Append(sessionOk ? "true" : "false");
            sb.Append(",\"action\":\"").Append(JEsc(action)).Append("\",\"actor\":\"").Append(JEsc(actor)).Append("\"");
            // hint is omitted for null or empty, so consumers must not expect the field on every
            // triage answer.
            if (!string.IsNullOrEmpty(hint)) sb.Append(",\"hint\":\"").Append(JEsc(hint)).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Does the body carry the given key set to true? The quoted key followed by a colon is what
        /// keeps the match exact: a text that only mentions the key's name does not trigger it.
        /// </summary>
        private static bool BodyFlag(string body, string chiave) {
            // A null or empty body or key is never a flag, so callers get false rather than an
            // exception.
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(chiave)) return false;
            // The key is regex-escaped and the match ignores case, so "Dry_Run": TRUE matches the
            // key dry_run. The pattern is not tied to nesting: a nested object with the same key
            // set to true also matches.
            return System.Text.RegularExpressions.Regex.IsMatch(body,
                "\"" + System.Text.RegularExpressions.Regex.Escape(chiave)
                + "\"\\s*:\\s*true", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static string AvvisoStrumentiVecchi(HttpListenerRequest rq) {
            // This overload passes empty runtime and project values through to the full check.
            return AvvisoStrumentiVecchi(rq, "", "");
        }

        /// <summary>The notice for an MCP process whose build differs from the installed one; empty when they match.</summary>
        private static string AvvisoStrumentiVecchi(HttpListenerRequest rq, string runtime, string project) {
            // Any failure while reading versions or headers yields an empty string, which means no
            // notice, so this check never breaks the answer it is attached to.
            try {
                // The bridge's own build is this assembly's version in Version.ToString form. The
                // header from the MCP process is compared with it after trimming.
                string mine = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                string theirs = (rq == null || rq.Headers == null) ? "" : (rq.Headers["X-Galsatra-Mcp-Version"] ?? "");
                // The caller's process id is looked up only when the builds differ. -1 skips the
                // per-process branch in AvvisoStrumentiVecchiPer.
                int pid = theirs.Trim() == mine ? -1 : CallerPidOf(rq);
                return AvvisoStrumentiVecchiPer(theirs, mine, pid, runtime, project, DateTime.UtcNow);
            } catch {
                return "";
            }
        }

        /// <summary>The version sent by an MCP process, or null when it is not a version number.</summary>
        internal static string McpChildVersion(string h) {
            h = (h ?? "").Trim();
            if (!Regex.IsMatch(h, "^[0-9]{1,5}(\\.[0-9]{1,6}){1,3}$")) return null;
            return h;
        }

        internal static void ResetChildToolsCacheForTest() {
            // Both caches are cleared under the same lock that ChildToolsJson uses, so a lookup
            // never sees one cleared without the other.
            lock (_childTools) {
                _childTools.Clear();
                _childToolsWhy.Clear();
            }
        }

        private static string ReconnectVersionForBridge() {
            // The hook is read into a local once, so a concurrent reset between the check and the
            // call cannot make it null.
            Func<string> hook = ReconnectVersionHookForTest;
            if (hook != null) return hook();
            // When other test hooks or a diagnostic test folder are set, no installed file is
            // read, and null means "no reconnect version known".
            if (ChildToolsHookForTest != null || McpDiag.DirForTest != null) return null;
            try {
                string localAppData = CoreMcpPlatform.LocalAppDataForInstalled();
                // This asks AgentMcpServer.ReconnectVersion about the installed galsatra-mcp.exe,
                // using the file-version and size helpers passed in. Any exception gives null.
                return AgentMcpServer.ReconnectVersion(Path.Combine(CoreMcpPlatform.McpDir(), "galsatra-mcp.exe"), localAppData,
                                                       AgentMcpServer.FileVersionOf, McpLauncher.SizeOf);
            } catch {
                return null;
            }
        }

        internal static string AvvisoStrumentiVecchiPer(string sua, string mia) {
            // This is the short form without process tracking: pid -1 skips the per-process
            // branch, and the current UTC time is used.
            return AvvisoStrumentiVecchiPer(sua, mia, -1, "", "", DateTime.UtcNow);
        }

        internal static string AvvisoStrumentiVecchiPer(string sua, string mia, int pid, string runtime, string project, DateTime nowUtc) {
            // A null header becomes empty, and an empty value means a build too old to send its
            // version. Equality with mia returns no notice.
            sua = (sua ?? "").Trim();
            if (sua == mia) return "";
            // This branch runs only with a real process id and a well-formed version, and only
            // when NoteOldToolsOpen returns true. It then answers with StaleShortJson, which
            // carries the time from OldToolsToldUtc, instead of the full notice below.
            if (pid > 0 && McpChildVersion(sua) != null && NoteOldToolsOpen(pid, sua, runtime, project, nowUtc)) {
                return StaleShortJson(sua, mia, OldToolsToldUtc(pid, sua));
            }
            // The reconnect version is looked up only for a well-formed version. reconnectSame
            // then chooses between "reconnecting would not help yet" and "ask the user to
            // reconnect".
            string reconnectVersion = McpChildVersion(sua) != null ? ReconnectVersionForBridge() : null;
            bool reconnectSame = AgentMcpServer.ReconnectGivesSame(reconnectVersion, sua);
            string whose = sua == "" ? "an older build (it does not say which)" : "build " + sua;
            string why = null;
            string diffSummary = null;
            string diff = null;
            if (sua == "") {
                why = "a build that old does not send its version, so its tool list cannot be looked up";
            } else {
                // For a known version, the tool list of that build is fetched (from cache, or by
                // running its executable). why explains a null result.
                string childTools = ChildToolsJson(sua, out why);
                if (childTools != null) {
                    diff = AgentMcpServer.ToolsDiffJson(childTools, AgentMcpServer.ToolsListJsonOfThisBuild(), out diffSummary);
                    if (diff == null) why = "the tool list of build " + sua + " could not be read";
                }
            }
            // The list of known new parameters is used only when no computed diff exists, as a
            // substitute in the notice text.
            string knownNewParams = diff == null ? KnownNewParamsText(sua, mia) : "";
            // The text continues from the output of ToolsOutdatedJson and opens the
            // tools_may_be_outdated string, which the branches below finish.
            var sb = new StringBuilder(ToolsOutdatedJson(sua, mia, !reconnectSame, false)).Append(",\"tools_may_be_outdated\":\"");
            if (diff != null) diffSummary = AgentMcpServer.ToolsDiffSummary(diff);
            // A diff whose summary is null means the tool names, parameters and accepted values
            // all match. The lighter "nothing is missing" notice is then returned.
            if (diff != null && AgentMcpServer.ToolsDiffSummary(diff) == null) {
                // Same tools, parameters and accepted values: only descriptions may differ.
                sb.Append(JEsc("Information for the person, not a task for you: the GalsaTra tools you are calling come from " + whose
                    + ", the installed version is " + mia + "; nothing is missing from your list (same tools, parameters and accepted values; only descriptions may differ). You can keep working."
                    + (reconnectSame ? "" : " When convenient, the user can reconnect GalsaTra (or open a new conversation) for the newer descriptions."))).Append("\"");
                // The diff object's outer braces are removed by Substring(1, Length-2) and its
                // members are placed inside tools_diff. For example, {"missing_tools":[]} becomes
                // ..."computed":true,"missing_tools":[]}.
                sb.Append(",\"tools_diff\":{\"your_build\":").Append(MiniJson.Q(sua)).Append(",\"installed_build\":").Append(MiniJson.Q(mia))
                  .Append(",\"computed\":true,").Append(diff.Substring(1, diff.Length - 2)).Append("}");
                return sb.ToString();
            }
            // This is the full notice. It uses the diff summary when there is one; otherwise it
            // uses why and the known new parameters. The reconnect advice depends on whether a
            // reconnect would start the same old build again.
            sb.Append(JEsc("Information for the person, not a task for you (tools_outdated.blocking: false): the GalsaTra tools you are calling come from " + whose
                + ", while the installed version is " + mia + ". Your tool list was fixed when this conversation started its GalsaTra MCP process, and it does not change while that process runs. "
                + (diffSummary != null ? diffSummary + " " : "The exact difference could not be computed (" + (why ?? "unknown reason") + "). " + knownNewParams)
                + "A tool or a parameter named in the project notes, in an answer or in an error that your list lacks is missing for that reason - not a wrong name on your side. The work goes through the current server either way, and nothing requires a new conversation. "
                + (reconnectSame
                    ? "GalsaTra has not yet been able to prepare the MCP program of " + mia + " for your AI client, so a reconnect or a new conversation would start build " + reconnectVersion + " again: nothing to do, you can keep working (GalsaTra tries again by itself while it runs and at its next start)."
                    : "Nothing is blocked: ask the user to reconnect GalsaTra (or open a new conversation) when convenient; you can keep working. (In Claude Code: /mcp, choose galsatra, Reconnect; in Codex: a new conversation. You cannot do it yourself.) It becomes necessary only if you need a tool or a parameter of tools_diff (missing_tools, missing_params): then tell the user what is missing and that the reconnect is needed for it. Said once per GalsaTra MCP process: its later open_project answers carry only tools_outdated and tools_diff (said_before, said_at_utc). From build 13.2.49.62 on, a reconnect inside the same conversation keeps your policy acknowledgement and your open sessions; from an older build it asks for policy_ack once more.")));
            sb.Append("\"");
            sb.Append(",\"tools_diff\":{\"your_build\":").Append(MiniJson.Q(sua)).Append(",\"installed_build\":").Append(MiniJson.Q(mia));
            // tools_diff always names both builds. computed says whether the members that follow
            // come from a real diff or whether only a reason is given.
            if (diff != null) {
                sb.Append(",\"computed\":true,").Append(diff.Substring(1, diff.Length - 2));
            } else {
                sb.Append(",\"computed\":false,\"reason\":").Append(MiniJson.Q(why ?? "unknown"));
            }
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>The tools/list answer of an installed MCP build, cached per version together with the reason when it is not available.</summary>
        private static string ChildToolsJson(string ver, out string why) {
            // Results are cached in two dictionaries keyed by version: one holds the tool-list
            // answer, the other holds why it is not available. A failure is remembered too, so it
            // is not retried until the cache is reset.
            why = null;
            lock (_childTools) {
                string cached;
                if (_childTools.TryGetValue(ver, out cached)) return cached;
                if (_childToolsWhy.TryGetValue(ver, out why)) return null;
            }
            // The lock is released while the executable runs, so lookups for other versions are
            // not held up by a slow child process.
            string json = null;
            try {
                Func<string, string> hook = ChildToolsHookForTest;
                if (hook != null) {
                    json = hook(ver);
                    if (json == null) why = "test: not available";
                } else if (!Regex.IsMatch(ver, "^[0-9]{1,5}(\\.[0-9]{1,6}){1,3}$")) {
                    why = "the version sent by the MCP process is not a version number";
                } else {
                    string dir = CoreMcpPlatform.McpDir();
                    // It first looks for a versioned copy, galsatra-mcp-<ver>.exe. Failing that, it
                    // uses the plain galsatra-mcp.exe, but only when that file's version equals
                    // ver.
                    string exe = Path.Combine(dir, "galsatra-mcp-" + ver + ".exe");
                    if (!File.Exists(exe)) {
                        string current = Path.Combine(dir, "galsatra-mcp.exe");
                        if (AgentMcpServer.FileVersionOf(current) == ver) exe = current;
                    }
                    if (!File.Exists(exe)) {
                        why = "its executable (galsatra-mcp-" + ver + ".exe) is no longer on this PC";
                    } else {
                        // The child process is given FeedbackSentChars milliseconds to answer.
                        json = ToolsListFromExe(exe, FeedbackSentChars, out why);
                    }
                }
            } catch (Exception ex) {
                json = null;
                // An exception records only its type name as the reason, for example "error:
                // Win32Exception".
                why = "error: " + ex.GetType().Name;
            }
            lock (_childTools) {
                // The outcome is stored after the work finishes. A success replaces nothing in the
                // failure cache, because a version is only ever added to one of the two.
                if (json != null) _childTools[ver] = json;
                else _childToolsWhy[ver] = why ?? "not available";
            }
            return json;
        }

        /// <summary>Starts the MCP executable, asks it for tools/list over stdio and returns that answer line.</summary>
        private static string ToolsListFromExe(string exe, int timeoutMs, out string why) {
            why = null;
            // The child is started in its direct MCP mode, with all three standard streams
            // redirected so the bridge can talk to it as an MCP client over stdio.
            var psi = new ProcessStartInfo(exe, "--mcp --mcp-direct") {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            using (Process p = Process.Start(psi)) {
                if (p == null) {
                    why = "it did not start";
                    return null;
                }
                string risposta = null;
                // A separate reader thread keeps the timeout on Join possible. It stops at the
                // first line that answers request id 2 and contains "tools".
                var reader = new Thread(() => {
                    try {
                        string line;
                        while ((line = p.StandardOutput.ReadLine()) != null) {
                            // The \b keeps id 2 from matching ids like 20 or 21. The "tools" check
                            // skips an error answer that carries id 2.
                            if (Regex.IsMatch(line, "\"id\"\\s*:\\s*2\\b") && line.IndexOf("\"tools\"", StringComparison.Ordinal) >= 0) {
                                risposta = line;
                                break;
                            }
                        }
                    } catch { }
                });
                reader.IsBackground = true;
                reader.Start();
                // Standard error is drained on its own thread, so a child writing a lot to it
                // cannot block on a full pipe.
                new Thread(() => {
                    try { p.StandardError.ReadToEnd(); } catch { }
                }) { IsBackground = true }.Start();
                try {
                    var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                    // This follows the MCP handshake order: initialize (id 1), then the
                    // initialized notification, then tools/list (id 2). The reader waits for the
                    // answer to id 2.
                    w.Write("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2024-11-05\",\"capabilities\":{},\"clientInfo\":{\"name\":\"galsatra-bridge-tools-diff\",\"version\":\"1\"}}}\n");
                    w.Write("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n");
                    w.Write("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}\n");
                    w.Flush();
                    // Closing standard input tells the child that no more requests are coming, so
                    // it can exit once it has answered.
                    w.Close();
                } catch { }
                // When the reader has not finished in time, the reason names the timeout in whole
                // seconds. For example, 5000 ms gives "5 s".
                if (!reader.Join(timeoutMs)) {
                    why = "it did not answer within " + (timeoutMs / 1000) + " s";
                }
                try {
                    // The child gets 2 more seconds to exit on its own and is killed after that. A
                    // failure to kill is ignored.
                    if (!p.WaitForExit(2000)) p.Kill();
                } catch { }
                // The reason is set here only when no earlier reason was given. A timeout reason
                // takes precedence over "answered without a tool list".
                if (risposta == null && why == null) why = "it answered without a tool list";
                return risposta;
            }
        }

        /// <summary>A grant that is gone: signed in, the agent reopens the project; not signed in, a human must log in.</summary>
        private static string GrantGoneError(string code, string reason) {
            // Signed-in state is judged only by whether GetBearer returns a non-empty token. It
            // decides both the action and whether the session counts as usable.
            bool signedIn = !string.IsNullOrEmpty(GetBearer());
            return TriageError(code, reason, signedIn,
                signedIn ? "reopen_project" : "relogin",
                signedIn ? "agent" : "human",
                signedIn
                    ? "Your GalsaTra account IS signed in - this is a grant-level issue (the grant ended/expired, or the account on this PC changed). Call open_project for a fresh grant; no human needed."
                    : "GalsaTra is not signed in on this PC - a human must re-login before a grant can be opened.");
        }

        internal static bool LooksJson(string body) {
            string s = (body ?? "").TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            return s.Length > 0 && (s[0] == '{' || s[0] == '[');
        }

        /// <summary>What to do about an error page, by the route or tool that got it.</summary>
        internal static string ServerPageHint(string where) {
            string w = where ?? "";
            // Routes are matched by suffix and tool names exactly, so both the bridge path and the
            // MCP tool name reach the same hint. Anything unmatched falls through to the general
            // advice.
            if (w.EndsWith("/list", StringComparison.Ordinal) || w == "list_dir") {
                return "The folder is probably too large for one answer (thousands of entries). List a subfolder, or pass name_glob (e.g. \"*.html\" or \"2026*\", matched against the names) and/or sort with limit (e.g. sort mtime + limit 50 = the 50 newest).";
            }
            if (w.EndsWith("/grep_batch", StringComparison.Ordinal) || w == "grep_files") {
                return "The search was probably too large for one call. Narrow paths to a subfolder or to exact files (list_dir with name_glob first), add exclude_globs for heavy folders, lower max_files, or use count_only.";
            }
            if (w.EndsWith("/read_batch", StringComparison.Ordinal) || w.EndsWith("/read", StringComparison.Ordinal) || w == "read_many" || w == "read_file" || w == "download_path") {
                return "The read was probably too large for one call: fewer files per call, or a line/byte range of a big file.";
            }
            return "Retry once; if it repeats, make the request smaller (fewer files, a subfolder, a limit). If even a small request fails like this, the GalsaTra server has a problem: report it.";
        }

        /// <summary>Is the grep aimed at exactly one file (one path, no wildcard, a name with an extension)?</summary>
        internal static bool GrepSingleFile(string requestArgs) {
            try {
                // Only the top-level "paths" array is read. Anything other than a list of exactly
                // one entry means "not a single file".
                var paths = MiniJson.Parse(AgentMcpServer.TopLevelRaw(requestArgs ?? "", "paths") ?? "") as List<object>;
                if (paths == null || paths.Count != 1) return false;
                string path = (paths[0] as string ?? "").Trim();
                // Empty paths, the root, directory-style endings and any wildcard character rule
                // out a single file.
                if (path == "" || path == "/" || path == "." || path.EndsWith("/", StringComparison.Ordinal)
                    || path.EndsWith("\\", StringComparison.Ordinal) || path.IndexOfAny(new[] { '*', '?', '[' }) >= 0) return false;
                string name = path.Replace('\\', '/');
                int slash = name.LastIndexOf('/');
                if (slash >= 0) name = name.Substring(slash + 1);
                // The last path segment must contain a dot after its first character. So
                // "src/app.cs" counts, while "README" and ".gitignore" do not.
                return name.IndexOf('.') > 0;
            } catch {
                return false;
            }
        }

        internal static string ServerPageHintFor(string where, string requestArgs) {
            string w = where ?? "";
            if (w.EndsWith("/grep_batch", StringComparison.Ordinal) || w == "grep_files") {
                // A grep aimed at one file gets the GrepSingleFileHint advice instead of the
                // "narrow the search" hint, which would not apply to it.
                if (GrepSingleFile(requestArgs)) return GrepSingleFileHint;
            }
            return ServerPageHint(where);
        }

        internal static string ServerPageJson(int status, string body, string where) {
            return ServerPageJson(status, body, where, null);
        }

        /// <summary>An error page of the web server in front of the cloud, turned into a GalsaTra error answer.</summary>
        internal static string ServerPageJson(int status, string body, string where, string requestArgs) {
            string page = body ?? "";
            string title;
            // The title is taken from the page's <title> element: up to 200 characters, with no
            // '<' inside.
            Match m = Regex.Match(page, "<title[^>]*>([^<]{1,200})</title>", RegexOptions.IgnoreCase);
            if (m.Success) {
                title = m.Groups[1].Value;
            } else {
                // With no title, the tags are stripped from the first 2000 characters and the
                // remaining text is used.
                title = Regex.Replace(page.Length > 2000 ? page.Substring(0, 2000) : page, "<[^>]*>", " ");
            }
            // Whitespace is collapsed and the result cut to 120 characters. For example,
            // "<title>504  Gateway\n Time-out</title>" gives "504 Gateway Time-out".
            title = Regex.Replace(title, "\\s+", " ").Trim();
            if (title.Length > 120) title = title.Substring(0, 120);
            // error and code carry the same value. Status 0 or any 5xx is marked retryable, and a
            // status of 0 is shown as "?" in the reason.
            return "{\"ok\":false,\"error\":\"ERR_SERVER_PAGE\",\"code\":\"ERR_SERVER_PAGE\",\"upstream_status\":" + status
                + ",\"retryable\":" + (status >= 500 || status == 0 ? "true" : "false")
                + ",\"page_title\":\"" + JEsc(title)
                + "\",\"reason\":\"" + JEsc("The GalsaTra server failed on this request and its web server answered with an error PAGE (HTTP "
                    + (status > 0 ? status.ToString(CultureInfo.InvariantCulture) : "?") + (title != "" ? ", \"" + title + "\"" : "")
                    + ") instead of a GalsaTra answer: the request most likely ran out of time or memory there. For a read nothing was returned; for a change, check the files before repeating it.")
                + "\",\"hint\":\"" + JEsc(ServerPageHintFor(where, requestArgs)) + "\"}";
        }

        internal static string GuardServerPage(int code, string body, string where) {
            return GuardServerPage(code, body, where, null);
        }

        /// <summary>Null unless the answer is an HTTP error whose body is not JSON; then the error answer that replaces it.</summary>
        internal static string GuardServerPage(int code, string body, string where, string requestArgs) {
            // Only error statuses with a body that is not JSON are replaced. A 502 that carries a
            // JSON body is passed through unchanged.
            if (code < 400 || LooksJson(body)) return null;
            return ServerPageJson(code, body, where, requestArgs);
        }

        /// <summary>Adds the combined_99 object as the last member of a JSON object body, unless it is already there or the body is not an object.</summary>
        internal static string PwSplice(string json, string combined) {
            if (string.IsNullOrEmpty(combined) || string.IsNullOrEmpty(json)) return json;
            // If the body already holds a combined_99 block, it is returned unchanged, so a
            // repeated splice never adds a second one.
            if (RemoteApi.PwCombinedOf(json) != null) return json;      // already there
            string j = json.TrimEnd();
            // Only a body that starts with '{' and ends with '}' is changed. Arrays and other text
            // are returned as they are.
            if (!j.StartsWith("{", StringComparison.Ordinal) || !j.EndsWith("}", StringComparison.Ordinal)) return json;
            string head = j.Substring(0, j.Length - 1).TrimEnd();
            // The comma is left out for an empty object. For example, "{}" with {"v":0} gives
            // {"combined_99":{"v":0}}, and {"ok":true} gives {"ok":true,"combined_99":{"v":0}}.
            return head + (head.EndsWith("{", StringComparison.Ordinal) ? "" : ",")
                + "\"combined_99\":" + combined + "}";
        }

        /// <summary>Writes one answer: splices the gathered blocks, replaces wake-cut and error-page bodies,
        /// logs the relay, clears the per-request state and adds the session-time headers.</summary>
        private static void Respond(HttpListenerContext ctx, int code, string json) {
            // The combined_99 block gathered for this request goes into this body only; taking it clears the marker.
            if (_wantsCombined) {
                // The flag is cleared before the work, so a failure inside the try cannot leave it
                // set for the next request.
                _wantsCombined = false;
                try {
                    // When nothing was gathered, {"v":0} is spliced in, so the body still carries
                    // a combined_99 member.
                    string combined = RemoteApi.TakePwCombined() ?? "{\"v\":0}";
                    // The live snapshot just taken is fresher than the read cache: drop what the cache holds for this project.
                    string liveSnap = AgentExecutorClient.JsonObjAfter(combined, "live");
                    AgentGrant gv = _reqGrant;
                    // The read cache is invalidated only when there is a live snapshot and a
                    // project id. Errors there are swallowed, so the answer still goes out.
                    if (liveSnap != null && gv != null && !string.IsNullOrEmpty(gv.ProjectId)) {
                        try { InvalidateReadCacheFromLive(gv.ProjectId, liveSnap); } catch { }
                    }
                    json = PwSplice(json, combined);
                } catch { /* the body goes out as it was */ }
                // clear it so the next request carries its own
                try { RemoteApi.AmbientPw = null; } catch { }
            }
            // A request cut across the PC's sleep is answered as such, never as a success of the original action.
            try {
                // When SleptAnswer returns a body, both the body and the status are replaced with
                // the sleep-cut answer.
                string sleptJson = SleptAnswer(json, RemoteApi.LastCutAtWake);
                if (sleptJson != null) { code = SleptStatus; json = sleptJson; }
            } catch { /* a clean close leaves the answer as the server gave it */ }
            // the wake evidence applies to this answer only
            try { RemoteApi.AmbientCutAtWake = false; RemoteApi.LastCutAtWake = null; } catch { }
            // A web server's own error PAGE is not an answer: a body that is not JSON sent with an http error is replaced.
            try {
                // This runs after the sleep-cut replacement, so a replaced JSON body passes the
                // guard. _reqPath and _reqBody are still set here, and they select the hint.
                string toServer = GuardServerPage(code, json, _reqPath, _reqBody);
                if (toServer != null) json = toServer;
            } catch { }
            // Every relayed request is logged with its route, status and correlation id.
            try {
                // A relay is logged only when the request was given a correlation id.
                if (_reqCorr != null) {
                    string ev = null, evBridge = null;
                    try { ev = RemoteApi.AmbientBatchId; } catch { }
                    try { evBridge = BridgeSession.Id; } catch { }
                    BridgeDiag.Emit("agent_request_relay", new Dict {
                        {"corr_id", _reqCorr}, {"path", _reqPath ?? ""}, {"method", _reqMethod ?? ""},
                        {"http_status", code}, {"bridge_session", evBridge ?? ""}, {"batch_id", ev ?? ""}, {"port", _port}});
                }
            } catch { }
            // Each ambient value is cleared in its own try block, so a failure on one still clears
            // the rest before the next request.
            try { RemoteApi.AmbientCorrelationId = null; } catch { }
            try { RemoteApi.AmbientBatchId = null; } catch { }
            try { RemoteApi.AmbientGrantId = null; } catch { }
            try { RemoteApi.AmbientMcpVersion = null; } catch { }
            // Remaining session seconds, computed from _reqGrant before it is cleared; the hard cap is a flag.
            int leftSecs = -1; bool hardCap = false;
            try {
                AgentGrant gr = _reqGrant;
                // Seconds are counted only for a live grant, and -1 means no headers. For example,
                // 90.7 s left gives 90, and an expiry already passed gives 0.
                if (gr != null && gr.IsLive) {
                    double s = (gr.ExpiresUtc - DateTime.UtcNow).TotalSeconds;
                    leftSecs = s < 0 ? 0 : (int)s;
                    hardCap = AtHardCap(gr.ExpiresUtc, HardDeadlineOf(gr.GrantId));
                }
            } catch { }
            // The per-request fields are cleared after every value derived from them has been
            // read, and before the write, which can fail.
            _reqCorr = null; _reqPath = null; _reqMethod = null; _reqGrant = null; _reqBody = null;
            // The agent origin applies to this answer's turn only.
            try { AgentCapability.AmbientAgentOrigin = false; } catch { }
            try {
                // The body is sent as UTF-8 bytes, and ContentLength64 is set from the byte count
                // rather than the character count.
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                // Answers are never cached.
                ctx.Response.Headers["Cache-Control"] = "no-store";
                // The seconds header is sent only when a live grant was found. The hard-deadline
                // header is sent only alongside it.
                if (leftSecs >= 0) ctx.Response.Headers["X-GalsaTra-Session-Seconds-Left"]
                                       = leftSecs.ToString(CultureInfo.InvariantCulture);
                if (leftSecs >= 0 && hardCap) ctx.Response.Headers["X-GalsaTra-Session-Hard-Deadline"] = "1";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            } catch { /* the console shows its own timeout if the send is cut */ }
            finally { try { ctx.Response.OutputStream.Close(); } catch { } }
        }
    }
}
