/*
 * Turns each call forwarded to the desktop program into a plain verdict, and keeps conversation
 * state that outlives a restart of this server. ToolCallBounded sets a per-call deadline on the
 * thread. ForwardTimeoutFor trims each forward's budget to what is left of that deadline.
 * WaitForBridge waits in slices and pings between them, so a stalled program is reported as stuck
 * or silent instead of waiting out the budget. Answers are judged by a light scan of top-level
 * JSON members, yielding SUCCESS-like, UNKNOWN, PARTIAL or FAILED verdicts. ConversationStateJson,
 * ConversationFingerprint, RestoreConversation and SaveConversationIfChanged serialize, compare,
 * reload and save the flags and sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        // Rewrites the aliased tool names (get_planning, search_environment, ...) in a text into
        // their project_program form.
        internal static string AliasNamesInText(string s)
        {
            // Fast path: when neither suffix appears, the text is returned untouched without
            // running the regex; null and empty are returned as they are.
            if (string.IsNullOrEmpty(s) || (s.IndexOf("_planning", StringComparison.Ordinal) < 0 &&
                s.IndexOf("_environment", StringComparison.Ordinal) < 0)) return s;
            // The lookbehind rejects a letter, digit, underscore, slash or backslash before the
            // name, so identifiers and path segments are not rewritten. The lookahead also rejects
            // a trailing hyphen. Example: "call get_planning now" becomes "call project_program
            // (action get, section planning) now", while "my_get_planning" and
            // "search_environment-x" stay as they are.
            return System.Text.RegularExpressions.Regex.Replace(s,
                "(?<![A-Za-z0-9_/\\\\])(get|search)_(" + "planning|environment" + ")(?![A-Za-z0-9_\\-])",
                delegate (System.Text.RegularExpressions.Match m)
                { return "project_program (action " + m.Groups[1].Value + ", section " + m.Groups[2].Value + ")"; });
        }

        // A forward succeeded when it got an answer below 400 whose top-level ok is not false.
        internal static bool ForwardSucceeded(int httpStatus, string body)
        {
            // A status of zero or below means no HTTP answer arrived; 400 and above is an error
            // status.
            if (httpStatus <= 0 || httpStatus >= 400) return false;
            // A missing or unreadable ok gives null, which still counts as success; only an
            // explicit false fails. Example: 200 with {"data":1} is true, and 200 with
            // {"ok":false} is false.
            return TopLevelOk(body) != false;
        }

        internal static bool? TopLevelOk(string j)
        {
            return TopLevelBool(j, "ok");
        }

        // Reads a boolean member of the outermost JSON object without parsing the whole text:
        // nested objects, arrays and strings of the other members are skipped.
        internal static bool? TopLevelBool(string j, string wanted)
        {
            // Returns null for empty text, for a non-object, for a missing key, and for a key
            // whose value is not the bare literal true or false.
            if (string.IsNullOrEmpty(j)) return null;
            int i = 0;
            int n = j.Length;
            while (i < n && char.IsWhiteSpace(j[i])) i++;
            // Only an object at the top level is scanned; an array or a scalar yields null.
            if (i >= n || j[i] != '{') return null;
            i++;
            while (i < n)
            {
                while (i < n && (char.IsWhiteSpace(j[i]) || j[i] == ',')) i++;
                // Reaching the closing brace without meeting the key means it is absent.
                if (i >= n || j[i] == '}') return null;
                // Anything other than a quoted key stops the scan as unreadable.
                if (j[i] != '"') return null;
                i++;
                StringBuilder key = new StringBuilder();
                while (i < n && j[i] != '"')
                {
                    if (j[i] == '\\' && i + 1 < n) { key.Append(j[i + 1]); i += 2; }
                    else { key.Append(j[i]); i++; }
                }
                string name = key.ToString();
                // Steps past the key's closing quote; the colon and spaces are skipped next.
                i++;
                while (i < n && (char.IsWhiteSpace(j[i]) || j[i] == ':')) i++;
                // The first occurrence of the key decides; a later duplicate is never reached.
                if (name == wanted)
                {
                    // A quoted "true", a number or null gives null here, not a boolean.
                    if (string.CompareOrdinal(j, i, "true", 0, 4) == 0) return true;
                    if (string.CompareOrdinal(j, i, "false", 0, 5) == 0) return false;
                    return null;
                }
                // Skips a string value; a backslash skips the character after it so an escaped
                // quote does not end the string.
                if (i < n && j[i] == '"')
                {
                    i++;
                    for (; i < n && j[i] != '"'; i++)
                        if (j[i] == '\\') i++;
                    i++;
                }
                else if (i < n && (j[i] == '{' || j[i] == '['))
                {
                    // Depth counts braces and brackets together. Strings inside are skipped whole,
                    // so a bracket inside text does not change the depth. The loop stops just past
                    // the matching closer.
                    int depth = 0;
                    while (i < n)
                    {
                        char c = j[i];
                        if (c == '"')
                        {
                            i++;
                            for (; i < n && j[i] != '"'; i++)
                                if (j[i] == '\\') i++;
                            i++;
                            continue;
                        }
                        if (c == '{' || c == '[') depth++;
                        else if (c == '}' || c == ']')
                        {
                            depth--;
                            if (depth == 0) { i++; break; }
                        }
                        i++;
                    }
                }
                else
                {
                    while (i < n && j[i] != ',' && j[i] != '}') i++;
                }
            }
            // Running off the end of truncated text without finding the key also gives null.
            return null;
        }

        /// <summary>
        /// These tools must answer with GalsaTra's envelope; IsSignificantWrite adds the write
        /// tools.
        /// </summary>
        internal static bool RequiresEnvelope(string tool)
        {
            return IsSignificantWrite(tool) || tool == "fetch_url" || tool == "verify_domain"
                || tool == "db_exec";
        }

        // A write whose answer carries no top-level ok has no result envelope: nothing confirms
        // that it took effect, and nothing proves it did not.
        internal static string WriteToolShortfall(string tool, string body)
        {
            // Null means there is no shortfall to report, either because the tool needs no
            // envelope or because the batch finished.
            if (!RequiresEnvelope(tool)) return null;
            string b = body ?? "";
            // Anything but an explicit ok:true, including ok:false or no ok at all, is reported as
            // UNKNOWN here.
            if (TopLevelOk(b) != true)
                return "{\"galsatra_result\":\"UNKNOWN\",\"code\":\"NO_GALSATRA_ENVELOPE\"," +
                    "\"note\":\"The answer to this " + JEsc(tool) + " does not carry GalsaTra's result envelope" +
                    " (no top-level ok), so nothing confirms that it took effect - and nothing proves it did not." +
                    " Check the state (stat_many / read_file) before repeating it.\"}";

            // An envelope with ok:true also arrives when the batch did not finish: aborted,
            // complete:false, or fewer items applied than the total.
            if (Regex.IsMatch(b, "\"dry_run\"\\s*:\\s*true")) return null;
            // A dry_run:true anywhere in the body has already returned null. These regexes search
            // the whole body, so a nested aborted or complete member also counts.
            bool aborted = Regex.IsMatch(b, "\"aborted\"\\s*:\\s*true");
            bool incomplete = Regex.IsMatch(b, "\"complete\"\\s*:\\s*false");
            // move_files reports its count as "moved"; every other counted tool reports it as
            // "written".
            string doneWord = tool == "move_files" ? "moved" : "written";
            // Only these tools are judged by counts; the other envelope tools are judged only by
            // aborted and complete.
            bool writesByCount = tool == "write_file" || tool == "write_files" || tool == "upload_path"
                || tool == "edit_files" || tool == "move_files";
            // -1 marks a count that the answer did not carry.
            long doneCount = -1, total = -1;
            if (writesByCount)
            {
                // The first matching member anywhere in the body is taken.
                Match m = Regex.Match(b, "\"" + doneWord + "\"\\s*:\\s*(\\d+)");
                Match mt = Regex.Match(b, "\"total\"\\s*:\\s*(\\d+)");
                if (m.Success) long.TryParse(m.Groups[1].Value, out doneCount);
                if (mt.Success) long.TryParse(mt.Groups[1].Value, out total);
            }
            // Example: written 0 makes nothing true; written 3 with total 5 makes partial true.
            // With no total, total stays -1 and partial is false.
            bool nothing = doneCount == 0;
            bool partial = doneCount > 0 && total > doneCount;
            // ok:true with no abort, no complete:false and counts that add up yields null: the
            // write is taken as done.
            if (!aborted && !incomplete && !nothing && !partial) return null;
            // Example traces: aborted with written 2 of 5 gives PARTIAL; aborted with no count
            // gives FAILED; written 0 gives FAILED whatever the flags.
            string res = nothing || (doneCount < 0 && (aborted || incomplete)) ? "FAILED" : "PARTIAL";
            // Only the counts that were found are echoed. Example: ,"written":2,"total":5.
            string counts = (doneCount >= 0 ? ",\"" + doneWord + "\":" + doneCount : "")
                          + (total >= 0 ? ",\"total\":" + total : "");
            // The reason is chosen in this order: aborted, then not complete, then nothing
            // written, then part applied.
            string why = aborted ? "the server ABORTED the batch" : incomplete ? "the server reports the batch as NOT complete"
                       : nothing ? "the server wrote NOTHING (" + doneWord + ": 0)"
                       : "the server applied only part of the batch (" + doneCount + " of " + total + ")";
            // The note is passed through JEsc, so the batch wording cannot break the JSON string.
            return "{\"galsatra_result\":\"" + res + "\",\"code\":\"BATCH_INCOMPLETE\"" + counts + ",\"note\":\""
                 + JEsc("Although the envelope says ok:true, " + why + ". Do NOT treat this call as done:"
                 + " read the per-file results in the other text item (each path has its own ok/error),"
                 + " then re-send ONLY the paths that were not applied.") + "\"}";
        }

        // When the verdict says the batch did not finish, the head of the forwarded answer becomes
        // its honest mirror (FAILED/PARTIAL), so a one-line reader gets the same truth.
        internal static string ShortfallHead(string fwd, string verdict)
        {
            // A null verdict is read as empty; only FAILED or PARTIAL change the forwarded text.
            string vr = AgentControlBridge.TopLevelStr(verdict ?? "", "galsatra_result") ?? "";
            if (vr != "FAILED" && vr != "PARTIAL") return fwd;
            // Only text that is a JSON object can take the extra field; anything else is returned
            // unchanged.
            if (string.IsNullOrEmpty(fwd) || !fwd.TrimStart().StartsWith("{", StringComparison.Ordinal)) return fwd;
            // For FAILED, a leading ok:true is flipped to false, and only when ok is the first
            // member. Example: {"ok":true,"n":1} becomes {"ok":false,"n":1} before galsatra_result
            // is set through WithTopField. For PARTIAL, ok is left as it is.
            string head = WithTopField(vr == "FAILED"
                ? Regex.Replace(fwd, "^(\\s*\\{\\s*\"ok\"\\s*:\\s*)true", "${1}false"): fwd,
                "galsatra_result", MiniJson.Q(vr));
            return head;
        }

        // A connection that could not be made never carried the call; a timeout or a lost
        // connection may have, and otherwise it depends on whether the request was sent.
        internal static bool ForwardOutcomeUnknown(bool sent, WebExceptionStatus st)
        {
            // These failures happen before any connection exists, so the request never reached the
            // program.
            if (st == WebExceptionStatus.ConnectFailure || st == WebExceptionStatus.NameResolutionFailure
                || st == WebExceptionStatus.ProxyNameResolutionFailure) return false;
            // These failures come after the request could have been received, so the program may
            // have acted on it.
            if (st == WebExceptionStatus.Timeout || st == WebExceptionStatus.ReceiveFailure
                || st == WebExceptionStatus.ConnectionClosed || st == WebExceptionStatus.KeepAliveFailure) return true;
            // Any other status, such as a protocol error, is decided by whether the caller had
            // finished sending.
            return sent;
        }

        // A loopback request never goes through a proxy.
        internal static HttpWebRequest LoopbackRequest(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.Proxy = null;
            return r;
        }

        static bool PingBridge(int port, string token)
        {
            try

            {
                // Sent to /mcp/ping with the same bearer token, and with KeepAlive off, so each
                // ping uses a fresh connection rather than one tied up by the waiting call.
                HttpWebRequest r = LoopbackRequest("http://127.0.0.1:" + port.ToString() + "/mcp/ping");
                r.Method = "GET";
                r.Timeout = PingTimeoutMs;
                r.ReadWriteTimeout = PingTimeoutMs;
                r.KeepAlive = false;
                r.Headers["Authorization"] = "Bearer " + token;
                // Only a success status reaches this point; the response is disposed at once
                // because the ping reads nothing from it.
                using (HttpWebResponse pr = (HttpWebResponse)r.GetResponse()) { }
                return true;
            }
            catch (WebException we)
            {
                // A 404, 400 or 401 still answered: the task is listening. Only no answer at all counts.
                if (we.Response != null) { try { we.Response.Close(); } catch { } return true; }
                // A WebException without a response means nothing answered: the connection failed
                // or timed out.
                return false;
            }
            catch { return false; }
        }

        // A call that went without an answer cannot say whether its operation took place:
        // the outcome is unknown, and the agent is told to check before repeating anything.
        internal static string OutcomeUnknownJson(string bridgePath, string detail)
        {
            // Reports the full ForwardTimeoutMs as the time waited.
            return OutcomeUnknownJsonAfter(bridgePath, detail, ForwardTimeoutMs);
        }

        internal static string OutcomeUnknownJsonAfter(string bridgePath, string detail, int waitedMs)
        {
            // The wait is shown in whole seconds by integer division. Example: 90500 ms shows as
            // 90 s. session_ok stays true, because the session itself is not in doubt.
            return "{\"ok\":false,\"error\":\"OUTCOME_UNKNOWN\",\"outcome\":\"UNKNOWN\",\"session_ok\":true," +
                   "\"action\":\"verify_then_retry\",\"actor\":\"agent\"," +
                   "\"reason\":\"" + JEsc("GalsaTra received this call (" + bridgePath +
                      ") but no answer came back within " + (waitedMs / 1000).ToString() + " s (" + detail +
                      "). GalsaTra IS running: the operation may have completed, may still be running, or may have" +
                      " failed. Do NOT treat it as done and do NOT repeat a write blindly: check first (stat_many /" +
                      " read_file on the paths, list_dir for a delete), then repeat only what is missing." +
                      " A delete_path repeated with the SAME paths resumes its walk and reports the real state.") + "\"}";
        }

        // The call's deadline and start live on the thread for the length of one tool call and
        // are reset when it ends.
        static string ToolCallBounded(string line, string id)
        {
            // The call's deadline is one and a quarter times the forward budget, so a forward
            // starting late in the call is trimmed by ForwardTimeoutFor.
            _callDeadlineUtc = DateTime.UtcNow.AddMilliseconds(ForwardTimeoutMs * 1.25);
            _bridgeSilentThisCall = false;
            _callStartUtc = DateTime.UtcNow;
            // The finally block resets the deadline to MaxValue even when the handler throws.
            // MaxValue is what ForwardTimeoutFor reads as "no call deadline".
            try { return HandleToolCall(line, id); }
            finally { _callDeadlineUtc = DateTime.MaxValue; _bridgeSilentThisCall = false; _fwdCapMs = 0; _callStartUtc = default(DateTime); }
        }

        internal static bool IsShortBridgeRoute(string path)
        {
            // The query string is dropped and null is treated as empty.
            string p = (path ?? "").Split('?')[0];
            // /mcp/projects is a listing: the short budget applies.
            if (p == "/mcp/projects") return true;
            // Every path outside /mcp/bridge/ other than the listing keeps the long budget.
            if (!p.StartsWith("/mcp/bridge/", StringComparison.Ordinal)) return false;
            string name = p.Substring("/mcp/bridge/".Length);
            // The ZIP uploads carry a whole tree: they keep the long budget.
            if (name == "syndication_upload" || name == "syndication_file") return false;
            // The two upload names were ruled out before this point because the syndication_
            // prefix below would otherwise give them the short budget.
            return name == "program" || name == "suggestions" || name == "live" || name == "prewrite"
                || name == "detach" || name == "adopt_session" || name == "team_update" || name == "intent"
                || name.StartsWith("syndication_", StringComparison.Ordinal) || name == "request_grant" || name == "activity"
                || name == "close_unused_session" || name == "share_note";
        }

        // Short routes get the read budget, the others the bridge one; both are capped by what is
        // left of the call's deadline, never below 15 s.
        internal static int ForwardTimeoutFor(string path, DateTime nowUtc, DateTime callDeadlineUtc)
        {
            // The deadline only ever shortens the budget.
            int by = IsShortBridgeRoute(path) ? ReadForwardTimeoutMs : ForwardTimeoutMs;
            if (callDeadlineUtc != DateTime.MaxValue)
            {
                // Example: with 40 s left and a larger budget, the forward gets 40000 ms. With 5 s
                // left, or with the deadline already past so that left is negative, it gets the
                // 15000 ms floor.
                double left = (callDeadlineUtc - nowUtc).TotalMilliseconds;
                if (left < by) by = (int)Math.Max(15000, left);
            }
            return by;
        }

        // Waits for the answer of a bridge call in short slices and, between them, checks with a
        // ping on its own connection that the bridge is still alive: a bridge that refuses
        // maxMisses pings in a row is reported as silent instead of waiting out the whole budget.
        internal static BridgeWait WaitForBridge(Func<int, bool> waitDone, Func<bool> ping,
            int timeoutMs, int pingEveryMs, int maxMisses, Func<DateTime> now)
        {
            // Same wait with the count of successful pings discarded.
            int _unused;
            return WaitForBridge(waitDone, ping, timeoutMs, pingEveryMs, maxMisses, now, out _unused);
        }

        internal static BridgeWait WaitForBridge(Func<int, bool> waitDone, Func<bool> ping,
            int timeoutMs, int pingEveryMs, int maxMisses, Func<DateTime> now, out int pingsOk)
        {
            // The clock is injected, so the whole loop can run on controlled time.
            DateTime t0 = now();
            // The first ping is due only after pingEveryMs, so a call that answers at once pays none.
            DateTime nextPing = t0.AddMilliseconds(pingEveryMs);
            int misses = 0;
            pingsOk = 0;
            while (true)
            {
                DateTime t = now();
                double spent = (t - t0).TotalMilliseconds;
                // The overall budget is checked before every slice.
                if (spent >= timeoutMs) return BridgeWait.TimedOut;
                // Each slice lasts at least 1 ms and at most 500 ms, the budget still left, or the
                // time until the next ping, whichever is least. Example: timeout 10000, spent
                // 9800, next ping in 700 gives min(500, 200, 700) = 200 ms.
                int w = (int)Math.Max(1, Math.Min(500.0, Math.Min(timeoutMs - spent, Math.Max(1.0, (nextPing - t).TotalMilliseconds))));
                // waitDone blocks for up to w ms and reports whether the answer has arrived.
                if (waitDone(w)) return BridgeWait.Answered;
                if (now() >= nextPing)
                {
                    // A good ping resets the miss count, so only failures in a row count. Example:
                    // with maxMisses 3, the sequence fail, fail, ok, fail leaves misses at 1.
                    if (ping()) { misses = 0; pingsOk++; }
                    else if (++misses >= maxMisses)
                    {
                        // A call that finished during the last refused ping still counts as answered.
                        if (!waitDone(0)) return BridgeWait.Silent;
                        // The extra zero-wait check lets an answer that landed during the last
                        // refused ping win over Silent.
                        return BridgeWait.Answered;
                    }
                    // The ping's own wait is not counted: the next one is due pingEveryMs after it.
                    nextPing = now().AddMilliseconds(pingEveryMs);
                }
            }
        }

        // A grant request or activity call that waited while the bridge answered its health check
        // at least twice is stuck, not slow.
        internal static bool BridgeStuck(string bridgePath, int pingsOk)
        {
            // pingsOk comes from WaitForBridge; any query string is ignored.
            string p = (bridgePath ?? "").Split('?')[0];
            return pingsOk >= 2 && (p == "/mcp/bridge/request_grant" || p == "/mcp/bridge/activity");
        }

        internal static bool OpensSession(string bridgePath)
        {
            return (bridgePath ?? "").Split('?')[0] == "/mcp/bridge/request_grant";
        }

        internal static string BridgeStuckJson(string bridgePath, int waitedSec, int pingsOk)
        {
            // A grant request may already have opened a session, so its outcome is UNKNOWN; an
            // activity call is simply retryable.
            bool opens = OpensSession(bridgePath);
            return "{\"ok\":false,\"error\":\"BRIDGE_STUCK\",\"code\":\"BRIDGE_STUCK\"" +
                   (opens ? ",\"outcome\":\"UNKNOWN\"" : ",\"retryable\":true") +
                   ",\"session_ok\":true,\"action\":\"restart_galsatra\",\"actor\":\"human\"," +
                   "\"reason\":\"" + JEsc("GalsaTra on this PC answered its health check " + pingsOk.ToString() +
                      " times while this call (" + bridgePath + ") waited " + waitedSec.ToString() +
                      " s without an answer: GalsaTra is running but stuck on this call - typically right after the PC" +
                      " restarted, while GalsaTra is still starting or signing in, or while it is closing." +
                      " This is not a slow operation: this call normally answers within seconds. " +
                      (opens ? "It is NOT known whether a session was opened: call open_project again" +
                               " (with continue_session:true it continues that session if it was opened). "
                             : "Nothing was read; ") +
                      "If it happens again, a person must open GalsaTra, or restart it (tray icon > Exit, then open" +
                      " GalsaTra again). The call was given up on purpose, so it does not hang until your client's timeout.") + "\"}";
        }

        internal static string BridgeNotRespondingJson(string bridgePath, int waitedSec, int pings)
        {
            // Called without letturaDb, the read-only decision rests on the route alone.
            return BridgeNotRespondingJson(bridgePath, waitedSec, pings, false);
        }

        // letturaDb: the call only read, so nothing can have been changed by it.
        internal static string BridgeNotRespondingJson(string bridgePath, int waitedSec, int pings, bool letturaDb)
        {
            // Example: /mcp/bridge/live counts as read-only and is retryable.
            // /mcp/bridge/request_grant and the long-budget uploads get outcome UNKNOWN instead.
            bool readOnly = letturaDb || (IsShortBridgeRoute(bridgePath) && !OpensSession(bridgePath));
            return "{\"ok\":false,\"error\":\"BRIDGE_NOT_RESPONDING\",\"code\":\"BRIDGE_NOT_RESPONDING\"" +
                   (readOnly ? ",\"retryable\":true" : ",\"outcome\":\"UNKNOWN\"") +
                   ",\"session_ok\":true,\"action\":\"retry_then_restart_galsatra\",\"actor\":\"human\"," +
                   "\"reason\":\"" + JEsc("GalsaTra on this PC accepted this call (" + bridgePath +
                      ") but stopped serving requests: no answer after " + waitedSec.ToString() +
                      " s, and it did not answer " + pings.ToString() +
                      " checks in a row (/mcp/ping, a new connection each time). This is NOT a slow operation" +
                      " (a working GalsaTra answers the check at once): GalsaTra is busy shutting down, restarting" +
                      " for an update, or stuck. " +
                      (readOnly ? "Nothing was read. Retry once in a minute; "
                                : "It is NOT known whether this change was applied: check first (stat_many / read_file /" +
                                  " list_dir) and repeat only what is missing. ") +
                      "If it keeps happening, a person must restart GalsaTra (tray icon > Exit, then open GalsaTra again)." +
                      " The call was given up on purpose, so it does not hang until your client's timeout.") + "\"}";
        }

        // The verdict put beside a failed forward: PARTIAL or UNKNOWN when the server says so,
        // otherwise PARTIAL_RETRYABLE for a transient failure and FAILED for the rest.
        internal static string FailureVerdict(int httpStatus, string body)
        {
            string b = body ?? "";
            // Status 0 means no HTTP answer. The transient check needs the exact text with no
            // space after the colon. The retry_after check matches any quoted member name that
            // begins with that text, anywhere in the body.
            bool retryable = httpStatus == 0 || httpStatus == 429 || httpStatus == 502 || httpStatus == 503
                || httpStatus == 504 || b.IndexOf("\"transient\":true", StringComparison.Ordinal) >= 0
                || b.IndexOf("\"retry_after", StringComparison.Ordinal) >= 0
                || TopLevelBool(b, "retryable") == true;
            // JStr is read for code first; when that is empty, error fills in.
            string code = JStr(b, "code");
            if (code == "") code = JStr(b, "error");
            // The server's own outcome, found anywhere in the body, comes before the status-based
            // choice, and PARTIAL is tested before UNKNOWN. Example: a 503 carrying outcome
            // UNKNOWN yields UNKNOWN, not PARTIAL_RETRYABLE.
            if (Regex.IsMatch(b, "\"outcome\"\\s*:\\s*\"PARTIAL\""))
                return "{\"galsatra_result\":\"PARTIAL\",\"http_status\":" + httpStatus.ToString() +
                       ",\"code\":\"" + JEsc(code) + "\",\"note\":\"Only PART of this call is confirmed:" +
                       " read reason and what_to_do in the other text item, unchanged.\"}";
            if (Regex.IsMatch(b, "\"outcome\"\\s*:\\s*\"UNKNOWN\""))
                return "{\"galsatra_result\":\"UNKNOWN\",\"http_status\":" + httpStatus.ToString() +
                       ",\"code\":\"" + JEsc(code) + "\",\"note\":\"It is NOT known whether this call took effect." +
                       " Check the state (stat_many / read_file / list_dir) before repeating anything.\"}";
            // Example: 429 gives PARTIAL_RETRYABLE, and 400 without a retry hint gives FAILED.
            return "{\"galsatra_result\":\"" + (retryable ? "PARTIAL_RETRYABLE" : "FAILED") + "\",\"http_status\":" +
                   httpStatus.ToString() + ",\"code\":\"" + JEsc(code) + "\",\"note\":\"This call did NOT succeed:" +
                   " do not treat it as done. The server's own error is the other text item, unchanged.\"}";
        }

        internal static bool FinishClosedSession(bool ok, string body)
        {
            // A failed finish still counts as a closed session when the server reports outcome
            // SUCCESS or PARTIAL.
            if (ok) return true;
            string outcome = AgentControlBridge.TopLevelStr(body ?? "", "outcome");
            return outcome == "SUCCESS" || outcome == "PARTIAL";
        }

        internal static bool FinishFeedbackDelivered(int httpStatus, string body)
        {
            // No answer or a 4xx status means the feedback was not delivered, and an explicit
            // feedback_forwarded:false means the same at any status.
            if (httpStatus <= 0 || (httpStatus >= 400 && httpStatus < 500)) return false;
            if (TopLevelBool(body, "feedback_forwarded") == false) return false;
            // A success status without the flag counts as delivered. A 5xx status needs an
            // explicit true. Example: 500 with feedback_forwarded:true gives true, and 500 without
            // it gives false.
            if (httpStatus < 400) return true;
            return TopLevelBool(body, "feedback_forwarded") == true;
        }

        static string ProjectOfSession(string gid)
        {
            if (string.IsNullOrEmpty(gid)) return null;
            // Matches the id against either the local grant or the server id. The first match
            // returns, and an empty project becomes null.
            lock (_sessLock)
            {
                foreach (McpSess s in _sessioni.Values)
                {
                    if (s.LocalGrant == gid || s.ServerId == gid)
                        return string.IsNullOrEmpty(s.Project) ? null : s.Project;
                }
            }
            return null;
        }

        // Copies the agent's own memory files of the session's project to GalsaTra.
        static string ShareAgentMemory(string gid)
        {
            if (string.IsNullOrEmpty(gid)) return null;
            string memoryDir;
            string project = ProjectOfSession(gid);
            // When the test hook is set, the memory folder and project come from the test fields
            // instead of the user's environment.
            if (ForwardHookForTest != null)
            {
                memoryDir = AgentMemoryDirForTest;
                if (memoryDir == null) return null;
                if (AgentMemoryProjectForTest != null) project = AgentMemoryProjectForTest;
            }
            else
            {
                string baseDir = null;
                // A failure reading BaseDir leaves it null, and the null is still passed to
                // Disabled.
                try { baseDir = AppPaths.BaseDir; } catch { }
                if (AgentMemoryShare.Disabled(baseDir)) return null;
                string source = AgentMemoryShare.SourceOf(_clientName);
                // The folder is resolved from the client's source, the working directory,
                // CLAUDE_CONFIG_DIR and the user profile.
                memoryDir = AgentMemoryShare.MemoryDir(source, Environment.CurrentDirectory,
                    Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (memoryDir == null)
                {
                    // Only sources other than claude-code get an explanatory line; for claude-code
                    // an unknown folder stays silent.
                    if (source != "claude-code")
                        return AgentMemoryShare.AnswerLine(0, 0, 0, true, "GalsaTra does not know where " +
                            (_clientName == "" ? "this agent" : _clientName) + " keeps its memory");
                    return null;
                }
            }
            // A folder that does not exist returns null with nothing said.
            if (!Directory.Exists(memoryDir)) return null;
            if (string.IsNullOrEmpty(project))
                return AgentMemoryShare.AnswerLine(0, 0, 0, true,
                    "GalsaTra could not tell which project this session belongs to, so it copied nothing");
            int shared, kept, removed;
            string body = AgentMemoryShare.BuildBody(gid, AgentMemoryShare.SourceOf(_clientName), memoryDir,
                _clientName, project, out shared, out kept, out removed);
            // When nothing is to be shared and nothing removed, no forward is sent.
            if (shared == 0 && removed == 0) return null;
            bool ok;
            // The forward's ok flag is what the answer line reports.
            Forward("POST", "/mcp/bridge/agent_memory", body, out ok);
            return AgentMemoryShare.AnswerLine(shared, kept, removed, ok, null);
        }

        internal static bool[] SwapConversationStateForTest(bool policyAcked, bool policyServed, bool briefServed)
        {
            // Returns the previous values in the same order, so a test can put them back.
            bool[] old = new bool[] { _policyAcked, _policyServed, _briefServedAny };
            _policyAcked = policyAcked;
            _policyServed = policyServed;
            _briefServedAny = briefServed;
            return old;
        }

        internal static bool SwapFeedbackGivenForTest(bool v)
        {
            bool old = _feedbackGiven;
            _feedbackGiven = v;
            return old;
        }

        internal static void SetConvTouchedAtForTest(DateTime t)
        {
            _convTouchedAt = t;
        }

        // The conversation state: policy and reminder flags, the open sessions and the previous
        // session of each project.
        internal static string ConversationStateJson(string key, DateTime nowUtc)
        {
            // The key is quoted through MiniJson.Q. The time is written to the second with a
            // literal Z in the invariant culture.
            StringBuilder sb = new StringBuilder("{\"v\":1,\"key\":").Append(MiniJson.Q(key ?? ""))
                .Append(",\"touched_utc\":\"").Append(nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\"");
            sb.Append(",\"policy_acked\":").Append(_policyAcked ? "true" : "false")
              .Append(",\"policy_served\":").Append(_policyServed ? "true" : "false");
            sb.Append(",\"brief_served\":").Append(_briefServedAny ? "true" : "false")
              .Append(",\"feedback_given\":").Append(_feedbackGiven ? "true" : "false");
            sb.Append(",\"sessions\":[");
            // Sessions are copied under the lock, and the JSON is built after it is released.
            List<McpSess> sessions = new List<McpSess>();
            lock (_sessLock)
            {
                sessions.AddRange(_sessioni.Values);
            }
            // Ordering by local grant makes equal session sets give equal text whatever the
            // dictionary order, which the fingerprint comparison relies on.
            sessions.Sort((x, y) => string.CompareOrdinal(x.LocalGrant, y.LocalGrant));
            for (int i = 0; i < sessions.Count; i++)
            {
                if (i > 0) sb.Append(",");
                McpSess s = sessions[i];
                // Opened is converted to UTC before formatting. talk is written only when true,
                // and restore reads a missing talk as false.
                sb.Append("{\"local\":").Append(MiniJson.Q(s.LocalGrant))
                  .Append(",\"server\":").Append(MiniJson.Q(s.ServerId))
                  .Append(",\"project\":").Append(MiniJson.Q(s.Project))
                  .Append(",\"opened_utc\":\"").Append(s.Opened.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append("\"")
                  .Append(s.Talk ? ",\"talk\":true" : "")
                  .Append("}");
            }
            sb.Append("]");
            List<string> previous = new List<string>();
            lock (_sessLock)
            {
                foreach (KeyValuePair<string, string> kv in _prevByProject)
                    previous.Add("{\"project\":" + MiniJson.Q(kv.Key) + ",\"server\":" + MiniJson.Q(kv.Value) + "}");
            }
            // Each entry begins with its project, so sorting the whole strings orders them by
            // project.
            previous.Sort(StringComparer.Ordinal);
            // The previous array is left out entirely when it is empty.
            if (previous.Count > 0)
                sb.Append(",\"previous\":[").Append(string.Join(",", previous.ToArray())).Append("]");
            sb.Append(AgentMcpCtx.StateJsonPart());
            return sb.Append("}").ToString();
        }

        // The state without key and time: equal fingerprints mean nothing worth saving changed.
        static string ConversationFingerprint()
        {
            // key and touched_utc come before policy_acked in the text, so cutting there drops
            // exactly the fields that change on every save.
            string json = ConversationStateJson("", DateTime.MinValue);
            return json.Substring(json.IndexOf("\"policy_acked\"", StringComparison.Ordinal));
        }

        internal static bool RestoreConversation(string json)
        {
            // Text that does not parse as an object gives false, and nothing is changed.
            Dictionary<string, object> state = MiniJson.ParseObject(json ?? "");
            if (state == null) return false;
            object v;
            // Flags are only ever raised: a false or missing value never clears a flag that is
            // already set in memory.
            if (state.TryGetValue("policy_acked", out v) && v is bool && (bool)v) _policyAcked = true;
            if (state.TryGetValue("policy_served", out v) && v is bool && (bool)v) _policyServed = true;
            if (state.TryGetValue("brief_served", out v) && v is bool && (bool)v) _briefServedAny = true;
            if (state.TryGetValue("feedback_given", out v) && v is bool && (bool)v) _feedbackGiven = true;

            List<object> sessions = MiniJson.Arr(state, "sessions");
            if (sessions != null)
            {
                foreach (object item in sessions)
                {
                    Dictionary<string, object> s = item as Dictionary<string, object>;
                    if (s == null) continue;
                    string local = MiniJson.Str(s, "local");
                    string server = MiniJson.Str(s, "server");
                    // The local id must be agt_ followed by 32 lowercase hex digits, or the entry
                    // is skipped. A malformed server id is blanked instead of dropping the
                    // session.
                    if (!Regex.IsMatch(local, "^agt_[0-9a-f]{32}$")) continue;
                    if (server != "" && !Regex.IsMatch(server, "^agt_[0-9a-f]{32}$")) server = "";
                    DateTime opened;
                    // An unreadable opened time falls back to now.
                    if (!DateTime.TryParse(MiniJson.Str(s, "opened_utc"), CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out opened))
                        opened = DateTime.UtcNow;
                    bool talk = s.TryGetValue("talk", out v) && v is bool && (bool)v;
                    lock (_sessLock)
                    {
                        // A session already in memory wins over the saved one with the same local
                        // id.
                        if (!_sessioni.ContainsKey(local))
                            _sessioni[local] = new McpSess
                            {
                                LocalGrant = local,
                                ServerId = server,
                                Project = MiniJson.Str(s, "project"),
                                Opened = opened,
                                LastLive = DateTime.UtcNow,
                                Talk = talk
                            };
                    }
                }
            }

            List<object> previous = MiniJson.Arr(state, "previous");
            if (previous != null)
            {
                foreach (object item in previous)
                {
                    Dictionary<string, object> p = item as Dictionary<string, object>;
                    if (p == null) continue;
                    string project = MiniJson.Str(p, "project");
                    string server = MiniJson.Str(p, "server");
                    // Previous entries need a non-empty project and a well-formed server id. A
                    // project already present in memory keeps its current value.
                    if (project == "" || !Regex.IsMatch(server, "^agt_[0-9a-f]{32}$")) continue;
                    lock (_sessLock)
                    {
                        if (!_prevByProject.ContainsKey(project)) _prevByProject[project] = server;
                    }
                }
            }
            AgentMcpCtx.Restore(state);
            // Records the restored state as saved, so the next save check does not write it back
            // at once.
            _convSaved = ConversationFingerprint();
            WorkloadSessionsChanged();
            return true;
        }

        static void StartConversationPersistence()
        {
            // Persistence is switched on even when no key is found or loading fails. Each later
            // save then recomputes the key and returns while it is empty.
            _convPersist = true;
            try
            {
                McpConversation.PruneOld(DateTime.UtcNow);
                string key = McpConversation.Key();
                // An empty key means no conversation to load from.
                if (key == "")
                {
                    McpDiag.Log("conversation: parent process not identified - policy_ack and sessions are per process (as before)");
                    return;
                }
                string saved = McpConversation.Load(key, DateTime.UtcNow);
                if (saved != null && RestoreConversation(saved))
                    McpDiag.Log("conversation: state restored after an MCP restart in the same conversation (policy_acked=" + _policyAcked.ToString() + ")");
                // The fingerprint is taken whether or not anything was restored, so only later
                // changes trigger a save.
                _convSaved = ConversationFingerprint();
            }
            catch (Exception ex)
            {
                // A failure to restore is logged, and the server starts with in-memory state only.
                McpDiag.Ex("conversation-restore", ex);
            }
        }

        // Saves the conversation when its state changed, or at least once every TouchEvery.
        internal static void SaveConversationIfChanged()
        {
            if (!_convPersist) return;
            // Grants are saved on every call, before the fingerprint check and outside its try
            // block.
            SaveGrants(false);
            try
            {
                string fingerprint = ConversationFingerprint();
                // An unchanged state is skipped until TouchEvery has passed since the last
                // write; after that it is saved again to refresh its time.
                if (fingerprint == _convSaved && DateTime.UtcNow - _convTouchedAt < TouchEvery) return;
                string key = McpConversation.Key();
                if (key == "") return;
                // The fingerprint and touch time move only when Save reports success, so a failed
                // write is tried again on the next call.
                if (McpConversation.Save(key, ConversationStateJson(key, DateTime.UtcNow)))
                {
                    _convSaved = fingerprint;
                    _convTouchedAt = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                McpDiag.Ex("conversation-save", ex);
            }
        }

        internal static bool SwapConversationPersistForTest(bool on)
        {
            bool old = _convPersist;
            _convPersist = on;
            // Clearing the saved fingerprint makes the next save write regardless of state.
            _convSaved = null;
            return old;
        }

        internal static bool PolicyAckedForTest
        {
            get { return _policyAcked; }
        }

        internal static void SimulateChildRestartForTest()
        {
            // Clears every flag and session, then reloads through StartConversationPersistence, as
            // a fresh process in the same conversation would.
            _policyAcked = false;
            _policyServed = false;
            _briefServedAny = false;
            _feedbackGiven = false;
            _convSaved = null;
            lock (_sessLock)
            {
                _sessioni.Clear();
                _prevByProject.Clear();
            }
            AgentMcpCtx.ResetForTest();
            StartConversationPersistence();
        }

        internal static void RememberSessionForTest(string project, string fwd)
        {
            RememberSession(project, fwd);
        }

        internal static string GrantKey(string localGrant)
        {
            // Example: a local grant of agt_x gives the key grant=agt_x.
            return "grant=" + localGrant;
        }

        internal static string GrantStateJson(string localGrant, string serverId, string project, DateTime opened, bool talk, DateTime nowUtc)
        {
            StringBuilder sb = new StringBuilder();
            // Unlike ConversationStateJson, this record uses round-trip "o" times with fractional
            // seconds. policy_acked is always written as true, and null server or project become
            // empty strings.
            sb.Append("{\"key\":\"").Append(JEsc(GrantKey(localGrant)))
              .Append("\",\"touched_utc\":\"").Append(nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
              .Append("\",\"policy_acked\":true,\"local\":\"").Append(JEsc(localGrant))
              .Append("\",\"server\":\"").Append(JEsc(serverId ?? ""))
              .Append("\",\"project\":\"").Append(JEsc(project ?? ""))
              .Append("\",\"opened_utc\":\"").Append(opened.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))
              .Append("\",\"talk\":").Append(talk ? "true" : "false")
              .Append("}");
            return sb.ToString();
        }
    }
}
