/*
 * Turns an agent's tool calls into requests to a remote service and shapes the JSON answers the
 * agent reads back. Attachments arrive in parts through a caller-supplied post function and are
 * joined in a memory buffer. Each part's offset is checked against the bytes already received.
 * Activity queries become a query string that is relayed with its status. Small hand-written
 * scanners read and edit only the top level of raw JSON text, so the members the agent sent pass
 * through unchanged. The remaining helpers serve session closing: they catch tool-call syntax
 * leaking into fields, refuse a close while conversations await replies, send the close with a
 * fallback token and one retry, and build JSON fragments about cut or ignored feedback that the
 * caller splices into its answer.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    // The bridge between a scoped agent's tools and the raw primitives: it runs what
    // the agent asked for and answers with the cloud-shaped JSON.
    internal static partial class AgentControlBridge
    {
        // Download an attachment of a conversation part by part until the whole
        // file has arrived.
        internal static string SyndicationAttachmentFetch(Func<string, AgentExecutorClient.BatchResult> post,
                                                          string payload, out int httpOut)
        {
            // proj is null when no conversation is named. Otherwise it is member text that each
            // part request inserts as-is right after the opening brace, so it must already be
            // valid JSON members.
            string proj = AttachmentTarget(payload);
            string file = TopLevelStr(payload, "file").Trim();
            if (proj == null || file == "")
            {
                httpOut = 400;
                return AttachmentErr("ERR_BAD_REQUEST",
                    "An attachment download needs the conversation (question_id or topic) and the attachment id (file: F-...). Nothing was downloaded.");
            }
            // The buffer's length serves as both the offset of the next request and the running
            // total checked against the size limit.
            System.IO.MemoryStream buf = new System.IO.MemoryStream();
            string name = "", mime = "", sha = "";
            // -1 means the server declared no total. The size, like name, mime and sha, is read
            // only from the first part.
            long size = -1;
            // At most 200 requests. If all 200 rounds run without reaching a stop condition, the
            // download is refused as incomplete and none of the bytes held so far are returned.
            bool complete = false;
            for (int round = 0; round < 200; round++)
            {
                long offset = buf.Length;
                int status;
                // The first request carries no offset. After, say, 65536 bytes have arrived, the
                // next one carries "offset":65536 so the server resumes exactly where the buffer
                // ends.
                AgentExecutorClient.BatchResult fetched = post("{" + proj + ",\"file\":\"" + JEsc(file) + "\"" + (offset > 0 ? ",\"offset\":" + offset : "") + "}");
                string perr = AttachmentStepError(fetched, "downloading " + file, out status);
                // The step error's wording is rewritten so that a failed download says nothing was
                // saved rather than posted. The HTTP status comes from AttachmentStepError.
                if (perr != null) { httpOut = status; return perr.Replace("Nothing was posted: repeat the call later.", "Nothing was saved: repeat the call later."); }
                Dictionary<string, object> data = AttachmentData(fetched.RawData);
                // Metadata from later parts is ignored, so the first answer alone decides the
                // name, mime, hash and declared size that are reported.
                if (round == 0)
                {
                    name = MiniJson.Str(data, "name");
                    mime = MiniJson.Str(data, "mime");
                    sha = MiniJson.Str(data, "sha256");
                    size = MiniJson.Num(data, "size", -1);
                }
                byte[] bytes;
                // Any failure to decode the part's data_b64 is answered with 502 and nothing from
                // the buffer is returned.
                try { bytes = Convert.FromBase64String(MiniJson.Str(data, "data_b64")); }
                catch
                {
                    httpOut = 502;
                    return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER",
                        "The server sent " + file + " with content that is not valid base64. Nothing was saved: repeat the call later.");
                }
                // A part without an offset field defaults to the expected offset, so it passes
                // this check. Only a stated, different offset is refused.
                long asked = MiniJson.Num(data, "offset", offset);
                if (asked != offset)
                {
                    httpOut = 502;
                    return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER",
                        "The server sent the part of " + file + " that starts at byte " + asked + ", but " + offset + " bytes had arrived. Nothing was saved: repeat the call later.");
                }
                buf.Write(bytes, 0, bytes.Length);
                // The limit is checked after the part is written, so one oversized part is
                // detected only once it sits in the buffer.
                if (buf.Length > AttachmentMaxBytes)
                {
                    httpOut = 502;
                    return AttachmentErr("ERR_ATTACHMENT_TOO_LARGE",
                        "The server sent more than 20 MB for " + file + ". Nothing was saved.");
                }
                object eofv;
                // Only a real JSON boolean counts as an eof marker. A string or number under "eof"
                // is treated as no marker, which switches to the size-based stop rule.
                bool haveMarker = data != null && data.TryGetValue("eof", out eofv) && eofv is bool;
                // With a marker, true ends the download. Otherwise the part must be non-empty and
                // next_offset, which defaults to the buffer length when absent, must equal the
                // bytes held. Without these checks the same request would simply repeat. Without a
                // marker, the loop stops when no size was declared, the declared size is reached,
                // or an empty part arrives.
                if (haveMarker)
                {
                    if ((bool)data["eof"]) { complete = true; break; }
                    long nextOff = MiniJson.Num(data, "next_offset", buf.Length);
                    if (nextOff != buf.Length || bytes.Length == 0)
                    {
                        httpOut = 502;
                        return AttachmentErr("ERR_ATTACHMENT_BAD_ANSWER",
                            "The server says the next part of " + file + " starts at byte " + nextOff + ", but " + buf.Length + " bytes have arrived. Nothing was saved: repeat the call later.");
                    }
                }
                else if (size < 0 || buf.Length >= size || bytes.Length == 0) { complete = true; break; }
            }
            if (!complete)
            {
                httpOut = 502;
                return AttachmentErr("ERR_ATTACHMENT_TOO_LARGE",
                    "The server did not finish sending " + file + " within 200 parts. Nothing was saved.");
            }
            byte[] whole = buf.ToArray();
            httpOut = 200;
            // The reported size is the declared one when known, otherwise the received count. For
            // example, declared 1000 with 1000 received gives size 1000 and received_bytes 1000,
            // and a mismatch shows up as two different numbers.
            return "{\"ok\":true,\"data\":{\"file\":\"" + JEsc(file) + "\",\"name\":\"" + JEsc(name) + "\",\"size\":"
                + (size >= 0 ? size : whole.Length) + ",\"mime\":\"" + JEsc(mime) + "\",\"sha256\":\"" + JEsc(sha)
                + "\",\"received_bytes\":" + whole.Length + ",\"data_b64\":\"" + Convert.ToBase64String(whole) + "\"}}";
        }

        // project_activity property: the scoped agent's own window of the project's
        // content history. It may ask for NARROWING - the time window, `since` for
        // incremental polling - and for whole-project search (`content_query`).
        // A set `compact` flag asks for the compact shape; otherwise none is asked for.
        internal static string ProjectActivityQuery(string site, string body)
        {
            // A null site becomes an empty site_name value rather than failing.
            StringBuilder q = new StringBuilder("/coord/activity/agent.php?site_name=").Append(Uri.EscapeDataString(site ?? ""));
            foreach (string key in ProjectActivityStringKeys)
            {
                string val = JStr(body, key);
                // Empty values and values longer than 300 characters are skipped silently rather
                // than refused, so the request still goes out without that narrowing.
                if (val == "" || val.Length > 300)
                    continue;
                q.Append("&").Append(key).Append("=").Append(Uri.EscapeDataString(val));
            }
            // A limit or max_bytes of zero or less, including an absent one read as the default 0,
            // is left out so the server applies its own default.
            int limit = JInt(body, "limit", 0);
            if (limit > 0) q.Append("&limit=").Append(limit);
            int maxBytes = JInt(body, "max_bytes", 0);
            if (maxBytes > 0) q.Append("&max_bytes=").Append(maxBytes);
            if (BodyFlag(body, "compact")) q.Append("&compact=1");
            return q.ToString();
        }

        private static KeyValuePair<int, string> ProjectActivityRelay(string bearer, string site, string body)
        {
            ApiResponse r = RemoteApi.GetJson(ProjectActivityQuery(site, body), bearer, 60000);
            // The status is the server's own when it gave one. Otherwise it is 200 if the response
            // reports success, and 502 when there is no response at all.
            int httpStatus = r != null && r.HttpStatus > 0 ? r.HttpStatus : (r != null && r.Ok ? 200 : 502);
            // Without a body, the agent gets a retryable ACTIVITY_FETCH_FAILED object instead of
            // empty text.
            string json = r != null && !string.IsNullOrEmpty(r.RawBody) ? r.RawBody : "{\"ok\":false,\"error\":\"ACTIVITY_FETCH_FAILED\",\"retryable\":true,\"reason\":\"The GalsaTra cloud did not answer: repeat the call.\"}";
            return new KeyValuePair<int, string>(httpStatus, json);
        }

        private static void Respond2(HttpListenerContext ctx, KeyValuePair<int, string> r)
        {
            Respond(ctx, r.Key, r.Value);
        }

        // program_* actions relayed with the same managed-project resolution file_* uses.
        internal static bool ProgramActionForProjectProgram(string action)
        {
            // The eight actions that resolve their project the same way as file_* actions.
            // ProgramActionAllowed extends this list, so an action added here becomes relayable
            // there too.
            return action == "brief" || action == "get" || action == "search"
                || action == "impact" || action == "journal_append" || action == "amend"
                || action == "resolve" || action == "copy";
        }

        // ALL relayable program_* actions: the project-program ones plus planning_preflight.
        internal static bool ProgramActionAllowed(string action)
        {
            return ProgramActionForProjectProgram(action) || action == "planning_preflight";
        }
        internal static bool ProgramActionNeedsSession(string action)
        {
            // The four actions that change state or need a live session. The read actions brief,
            // get, search, impact and resolve are absent, so they need none.
            return action == "journal_append" || action == "amend"
                || action == "planning_preflight" || action == "copy";
        }

        // Forward non-default environments so the remote knows which GalsaTra to talk to.
        internal static string EnvRelay(string body)
        {
            // An empty target means the default environment, and the body gets nothing. Otherwise
            // the fragment starts with a comma so it can be appended after existing members.
            string envToken = AgentMcpServer.RulesTarget(TopLevelStr(body ?? "", "environment"));
            return envToken.Length == 0 ? "" : ",\"environment\":\"" + envToken + "\"";
        }

        // A string field of the object's top level only; the last occurrence wins.
        internal static string TopLevelStr(string obj, string key)
        {
            // Walks the text tracking string and nesting state. When a colon follows a string
            // equal to key at depth 1, JStr reads from that key's opening quote, so it sees that
            // member first. Scanning continues, so a later duplicate overwrites result. For
            // {"file":"x","o":{"file":"y"}}, the inner file sits at depth 2 and "x" is returned.
            if (string.IsNullOrEmpty(obj) || string.IsNullOrEmpty(key)) return "";
            string result = "";
            // pendingKey is the index of the most recent opening quote. pendingValue takes that
            // index once the string closes, marking where a possible key begins.
            int depth = 0, pendingValue = -1, pendingKey = -1;
            bool inStr = false, esc = false;
            string lastKey = null;
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < obj.Length; i++)
            {
                char c = obj[i];
                if (inStr)
                {
                    if (esc) { str.Append(c); esc = false; }
                    else if (c == '\\') esc = true;
                    else if (c == '"') { inStr = false; lastKey = str.ToString(); pendingValue = pendingKey; }
                    else str.Append(c);
                    continue;
                }
                switch (c)
                {
                    // Every string, key or value, restarts the captured text. Only its role before
                    // a colon decides whether it counts as a key.
                    case '"': inStr = true; str.Length = 0; pendingKey = i; continue;
                    case '{':
                    case '[': depth++; lastKey = null; continue;
                    case '}':
                    case ']': depth--; lastKey = null; continue;
                    case ':':
                        // lastKey survives only whitespace after the closing quote, so "key" :
                        // works, while a value string followed by a comma or brace never counts as
                        // a key.
                        if (depth == 1 && lastKey == key && pendingValue >= 0)
                            result = JStr(obj.Substring(pendingValue), key);
                        lastKey = null; continue;
                    case ',': lastKey = null; continue;
                }
                // Any other token, such as a number or literal, cancels the pending key.
                if (!char.IsWhiteSpace(c)) lastKey = null;
            }
            return result;
        }

        // Append a string field at the very end of a JSON object, so whatever of
        // the object is already emitted stays, unchanged, before it.
        internal static string WithKeyLast(string obj, string key, string value)
        {
            string inner = "";
            string o = (obj ?? "").Trim();
            // Input that is null, empty or not brace-wrapped yields an object holding only the new
            // member. "{}" yields an empty inner, so no stray comma is written.
            if (o.Length >= 2 && o[0] == '{' && o[o.Length - 1] == '}') inner = o.Substring(1, o.Length - 2).Trim();
            StringBuilder s = new StringBuilder("{");
            if (inner.Length > 0) s.Append(inner).Append(",");
            // An existing member with the same key is not removed. The new one comes last, so
            // TopLevelStr, where the last occurrence wins, reads back the new value.
            s.Append("\"").Append(JEsc(key)).Append("\":\"").Append(JEsc(value ?? "")).Append("\"}");
            return s.ToString();
        }

        // The body relayed to the cloud's program handlers: the project goes last, and
        // the payload's own grant_id and server_session_id are dropped (with a server
        // session MergeSessionBody adds the session's grant_id).
        internal static string ProgramCloudBody(string payloadObj, string projectRef, string serverSessionId)
        {
            payloadObj = WithoutTopKeys(payloadObj, "grant_id", "server_session_id");
            string body = WithKeyLast(payloadObj, "project", projectRef ?? "");
            // With a session id, the body with project last is passed on to MergeSessionBody.
            return string.IsNullOrEmpty(serverSessionId) ? body : MergeSessionBody(body, projectRef, serverSessionId);
        }

        // Every top-level key except the named ones. The kept members stay
        // byte-for-byte as the agent sent them.
        internal static string WithoutTopKeys(string obj, params string[] keys)
        {
            string o = (obj ?? "").Trim();
            // Anything that is not brace-wrapped is returned untouched, as the original untrimmed
            // argument.
            if (o.Length < 2 || o[0] != '{' || o[o.Length - 1] != '}') return obj;
            List<string> members = new List<string>();
            int depth = 0, start = 1;
            bool inStr = false, esc = false;
            // Depth counts from just inside the outer braces, so depth 0 is the top level, and
            // only commas there, outside strings, split members.
            for (int i = 1; i < o.Length - 1; i++)
            {
                char c = o[i];
                if (inStr)
                {
                    if (esc) esc = false;
                    else if (c == '\\') esc = true;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{' || c == '[') { depth++; continue; }
                if (c == '}' || c == ']') { depth--; continue; }
                if (c == ',' && depth == 0) { members.Add(o.Substring(start, i - start)); start = i + 1; }
            }
            // The text after the last top-level comma is the final member.
            members.Add(o.Substring(start, o.Length - 1 - start));
            List<string> kept = new List<string>();
            foreach (string member in members)
            {
                string m = member.Trim();
                // Empty pieces, from "{}" or a trailing comma, are dropped. Whitespace around
                // every kept member is trimmed away.
                if (m.Length == 0) continue;
                string key = null;
                // The key is read with escapes resolved, so an escaped key still matches. A member
                // not starting with a quote has no key and is always kept.
                if (m[0] == '"')
                {
                    StringBuilder k = new StringBuilder();
                    bool esc2 = false;
                    for (int i = 1; i < m.Length; i++)
                    {
                        char c = m[i];
                        if (esc2) { k.Append(c); esc2 = false; }
                        else if (c == '\\') esc2 = true;
                        else if (c == '"') break;
                        else k.Append(c);
                    }
                    key = k.ToString();
                }
                if (key != null && Array.IndexOf(keys, key) >= 0) continue;
                kept.Add(m);
            }
            // Example: {"a":1,"grant_id":"g","b":[1,2]} without grant_id gives {"a":1,"b":[1,2]}.
            return "{" + string.Join(",", kept.ToArray()) + "}";
        }

        internal static string DescribeLocalGrantState(AgentGrant g)
        {
            if (g == null) return "unknown";
            string s = g.Status ?? "";
            // An active grant past its ExpiresUtc reports as expired even though its stored status
            // still reads active.
            if (s == "active" && DateTime.UtcNow >= g.ExpiresUtc) s = "expired";
            switch (s)
            {
                case "expired":
                    // The expiry is written with a literal Z suffix, for instance
                    // 2030-01-01T10:00:00Z.
                    return "expired (its local time-to-live ended at " + g.ExpiresUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + " without an END)";
                case "revoked":
                    return "revoked on this PC" + (string.IsNullOrEmpty(g.RevokeReason) ? "" : " (" + g.RevokeReason + ")");
                case "completed":
                    return "closed on this PC without your END (the server session was reported closed, or the session ended locally)";
                case "active":
                    return "live";
                default:
                    // Unknown statuses are returned as they are, and a null status yields an empty
                    // string.
                    return s;
            }
        }

        /// <summary>
        /// Matches "key": true at any depth, with whitespace allowed around the colon. Only the
        /// literal true matches. The key is placed into the pattern without regex escaping.
        /// </summary>
        private static bool JTrue(string j, string key) { return j != null && Regex.IsMatch(j, "\"" + key + "\"\\s*:\\s*true"); }

        // Whether the key appears at all.
        private static bool JPresent(string j, string key) { return j != null && j.IndexOf("\"" + key + "\"", StringComparison.Ordinal) >= 0; }

        /// <summary>
        /// The six string fields are checked in this fixed order and then each risks_noted item.
        /// The first match fills field and marker for AgentCallMarkupJson.
        /// </summary>
        internal static bool AgentCallMarkup(string body, out string field, out string marker)
        {
            field = ""; marker = "";
            if (string.IsNullOrEmpty(body)) return false;
            foreach (string f in new string[] { "changelog", "summary", "feedback", "dev_feedback", "next_action", "no_durable_knowledge" })
            {
                Match m = AgentCallMarkupRx.Match(JStr(body, f));
                if (m.Success) { field = f; marker = m.Value; return true; }
            }
            foreach (string item in JsonStringArrayItems(ExtractJsonArray(body, "risks_noted")))
            {
                Match m = AgentCallMarkupRx.Match(item);
                if (m.Success) { field = "risks_noted"; marker = m.Value; return true; }
            }
            return false;
        }

        /// <summary>
        /// Collects every quoted string in the array text, nested ones and object keys included.
        /// Each is wrapped as {"v":...} so JStr can resolve its escapes. Backslashes skip the next
        /// character, so ["a\"b","c"] gives two items. An unterminated string ends the scan.
        /// </summary>
        private static List<string> JsonStringArrayItems(string arr)
        {
            List<string> list = new List<string>();
            if (string.IsNullOrEmpty(arr)) return list;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != '"') continue;
                int e = i + 1;
                while (e < arr.Length && arr[e] != '"') e += arr[e] == '\\' ? 2 : 1;
                if (e >= arr.Length) break;
                list.Add(JStr("{\"v\":" + arr.Substring(i, e - i + 1) + "}", "v"));
                i = e;
            }
            return list;
        }

        internal static string AgentCallMarkupJson(string field, string marker)
        {
            // The explanation depends on the field: a feedback field usually swallowed the
            // changelog, a changelog or summary usually swallowed feedback, and any other field
            // gets the generic sentence.
            string consequence = field == "feedback" || field == "dev_feedback"
                ? "Typically your changelog (and whatever came after it) ended up INSIDE feedback: the handoff the next agent reads would have been lost."
                : field == "changelog" || field == "summary"
                    ? "Typically your feedback (or another parameter) ended up INSIDE the changelog, so the handoff would have carried the tool-call syntax and the other parameter would have been lost."
                    : "Typically the parameter that follows ended up INSIDE this one.";
            string reason = "MALFORMED CALL: the " + field + " you sent contains \"" + marker + "\", which is a piece of the tool-call syntax, not text. "
                + "This happens when a parameter is closed with the wrong tag (for example </feedback> instead of </parameter>): the parameter that follows ends up INSIDE the previous one. "
                + consequence + " "
                + "This call closed nothing and forwarded nothing: whatever was open before it is still open. "
                + "Call finish_session again with the same grant_id, with feedback and changelog as two SEPARATE parameters, each closed by </parameter>. "
                + "If your text really has to mention such a tag, write it without the angle brackets.";
            // retryable is true and closed_by_this_call is false, which tells the agent the
            // session is still open and the same call can be repeated once it is corrected.
            return "{\"ok\":false,\"outcome\":\"FAILED\",\"error\":\"ERR_MALFORMED_CALL\",\"retryable\":true,\"field\":\"" + JEsc(field) + "\",\"marker\":\"" + JEsc(marker)
                + "\",\"closed_by_this_call\":false,\"reason\":\"" + JEsc(reason) + "\"}";
        }

        internal static string NeedsReplyFinishJson(bool gate, string overrideReason)
        {
            // Returns a comma-led fragment to append to a request body, or an empty string when
            // there is neither a gate nor a reason.
            StringBuilder extra = new StringBuilder();
            if (gate) extra.Append(",\"needs_reply_gate\":true");
            // A reason of only whitespace is treated as absent. A real reason is sent trimmed.
            if (!string.IsNullOrEmpty(overrideReason) && overrideReason.Trim() != "")
                extra.Append(",\"needs_reply_override\":\"").Append(JEsc(overrideReason.Trim())).Append("\"");
            return extra.ToString();
        }

        internal static string NeedsReplyRefusal(string localGid, string projectId, string cloudId)
        {
            // Null means no refusal. Capability failure, a status other than 200 and any exception
            // all return null, so a failed check never blocks the close.
            try
            {
                string body;
                if (NeedsReplyFetchForTest != null)
                {
                    // The test hook replaces the whole network fetch, so no capability or request
                    // is used.
                    body = NeedsReplyFetchForTest(projectId, cloudId);
                }
                else
                {
                    AgentCapability.Result cap = AgentCapability.ForSession(projectId, cloudId);
                    if (!cap.Ok) return null;
                    AgentExecutorClient.BatchResult br = AgentExecutorClient.CoordPost(cap.Token, NeedsReplyPath,
                        "{\"site_name\":\"" + JEsc(ProjectRef.Wire(projectId, null)) + "\",\"grant_id\":\"" + JEsc(cloudId) + "\"}", 15000);
                    if (br == null || br.HttpStatus != 200) return null;
                    body = br.RawData;
                }
                return NeedsReplyRefusalJson(body, localGid);
            }
            catch { return null; }
        }

        internal static string NeedsReplyRefusalJson(string raw, string localGid)
        {
            // Requires the exact text "ok":true with no space. Anything else, such as "ok": true,
            // returns null and lets the close proceed.
            if (string.IsNullOrEmpty(raw) || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return null;
            string data = AgentExecutorClient.JsonObjAfter(raw, "data");
            if (data == null) return null;
            int pending = JInt(data, "needs_reply_pending", 0);
            // Zero or a missing needs_reply_pending means nothing is waiting, so no refusal is
            // built.
            if (pending <= 0) return null;
            // The conversations array is inserted raw, and [] is used when it is missing.
            string convs = TopLevelArray(data, "conversations") ?? "[]";
            string note = JStr(data, "note");
            // Without a server note, a count-based reason is built, for example "2 conversation(s)
            // still waiting...".
            if (note == "") note = pending + " conversation(s) still waiting for your side: the session was NOT closed.";
            return "{\"ok\":false,\"outcome\":\"FAILED\",\"error\":\"NEEDS_REPLY_PENDING\",\"retryable\":true"
                + ",\"local_session_closed\":false,\"cloud_session_closed\":false,\"grant_id\":\"" + JEsc(localGid ?? "") + "\""
                + ",\"needs_reply_pending\":" + pending + ",\"conversations\":" + convs
                + ",\"reason\":\"" + JEsc(note) + "\""
                + ",\"what_to_do\":\"Answer each conversation (syndication_get, then syndication_post on the same code), then call finish_session again with the same grant_id. If you really cannot answer now, call it again with needs_reply_override set to the reason. " + JEsc("A read-only session with no mandate to answer for your person does the same: needs_reply_override \"read-only session, no mandate to answer\" - nothing is answered for them and the conversation keeps waiting for your person.")
                + "\"}";
        }

        internal static string EndContributionsJson(string args)
        {
            StringBuilder extra = new StringBuilder();
            if (string.IsNullOrEmpty(args)) return "";
            HashSet<string> present = new HashSet<string>(StringComparer.Ordinal);
            // A failure while listing keys is swallowed, leaving the set empty, so no field is
            // echoed.
            try { foreach (string k in AgentMcpServer.TopLevelKeys(args)) present.Add(k); } catch { }
            foreach (string field in EndContributionFields)
            {
                // Only fields the agent actually sent are echoed, in EndContributionFields order.
                // A field present but not holding an array is sent as null, so the server can tell
                // it apart from an absent field.
                if (!present.Contains(field)) continue;
                string arr = TopLevelArray(args, field);
                extra.Append(",\"").Append(field).Append("\":").Append(string.IsNullOrEmpty(arr) ? "null" : arr);
            }
            return extra.ToString();
        }

        internal static string TopLevelArray(string obj, string key)
        {
            if (string.IsNullOrEmpty(obj)) return null;
            int depth = 0, i = 0, n = obj.Length;
            // Strings are skipped as whole units so braces inside them don't change depth. Unlike
            // TopLevelStr, the first matching key at depth 1 wins.
            while (i < n)
            {
                char c = obj[i];
                if (c == '"')
                {
                    int e = i + 1;
                    StringBuilder nm = new StringBuilder();
                    while (e < n && obj[e] != '"')
                    {
                        if (obj[e] == '\\' && e + 1 < n) { nm.Append(obj[e + 1]); e += 2; }
                        else { nm.Append(obj[e]); e++; }
                    }
                    int after = e + 1;
                    if (depth == 1)
                    {
                        int s = after;
                        while (s < n && char.IsWhiteSpace(obj[s])) s++;
                        if (s < n && obj[s] == ':' && nm.ToString() == key)
                        {
                            s++;
                            while (s < n && char.IsWhiteSpace(obj[s])) s++;
                            // A key whose value is not an array returns null at once, without
                            // looking further for a later duplicate.
                            if (s >= n || obj[s] != '[') return null;
                            int d = 0; bool inS = false, esc = false, opened = false;
                            int start = s;
                            // Brackets and braces of both kinds are counted alike, skipping string
                            // contents. Example: {"x":{"a":[1]},"a":[2,[3]]} returns [2,[3]]. Text
                            // that never balances returns null.
                            for (int j = s; j < n; j++)
                            {
                                char ch = obj[j];
                                if (inS)
                                {
                                    if (esc) esc = false;
                                    else if (ch == '\\') esc = true;
                                    else if (ch == '"') inS = false;
                                    continue;
                                }
                                if (ch == '"') { inS = true; continue; }
                                if (ch == '[' || ch == '{') { d++; opened = true; }
                                else if (ch == ']' || ch == '}')
                                {
                                    d--;
                                    if (opened && d == 0) return obj.Substring(start, j - start + 1);
                                }
                            }
                            return null;
                        }
                    }
                    i = after;
                }
                else
                {
                    if (c == '{' || c == '[') depth++;
                    else if (c == '}' || c == ']') depth--;
                    i++;
                }
            }
            return null;
        }

        internal static bool OwnIdleSessionClosable(AgentGrant h, string uid, DateTime nowUtc)
        {
            // Both the owner and the caller must be non-empty and equal under ordinal comparison.
            // Idle time exactly at OwnIdleCloseMinutes already counts.
            if (h == null || string.IsNullOrEmpty(h.OwnerUserId) || string.IsNullOrEmpty(uid)) return false;
            if (!string.Equals(h.OwnerUserId, uid, StringComparison.Ordinal)) return false;
            return (nowUtc - h.LastAgentTouchUtc).TotalMinutes >= OwnIdleCloseMinutes;
        }

        internal static string OwnSessionNotIdleJson(AgentGrant h, DateTime nowUtc)
        {
            // Minutes are rounded down and never negative: 12.9 minutes reads as 12, and a last
            // touch later than now reads as 0. A null grant also reads as 0.
            int idleMin = h == null ? 0 : (int)Math.Max(0, (nowUtc - h.LastAgentTouchUtc).TotalMinutes);
            return "{\"ok\":false,\"outcome\":\"FAILED\",\"error\":\"SESSION_HELD_BY_ANOTHER_AGENT\",\"retryable\":false,\"idle_minutes\":" + idleMin
                + ",\"reason\":\"" + JEsc("That session is held on this PC by another agent (another conversation), and it was used " + idleMin + " minute(s) ago: it is not yours to close while it may still be working. A session of your own account left open by a finished conversation can be closed this way once it has had no call for " + OwnIdleCloseMinutes + " minutes; otherwise it ends by itself. Nothing was closed.")
                + "\"}";
        }

        internal static bool NotYourSessionEnd(string cloudRaw, bool otherAccount)
        {
            // Either the account switch seen on this machine or the server's ERR_NOT_YOUR_SESSION,
            // under code or error, counts.
            return otherAccount || JStr(cloudRaw ?? "", "code") == "ERR_NOT_YOUR_SESSION" || JStr(cloudRaw ?? "", "error") == "ERR_NOT_YOUR_SESSION";
        }

        internal static string NotYourSessionJson(int cloudStatus, string cloudRaw, bool otherAccount, string changelog, string changedArr, string risksArr, string nextAction, string noDurable, string feedbackNotForwarded, out int httpOut)
        {
            // Always 409. The local session is reported closed and the cloud session open, so the
            // agent knows only the server side remains.
            httpOut = 409;
            StringBuilder j = new StringBuilder("{\"ok\":false,\"outcome\":\"FAILED\",\"error\":\"ERR_NOT_YOUR_SESSION\",\"retryable\":false,\"local_session_closed\":true,\"cloud_session_closed\":false,\"handoff_recorded\":false");
            j.Append(",\"reason\":\"").Append(JEsc((otherAccount
                    ? "GalsaTra on this PC is now signed in with a DIFFERENT account from the one that opened this session"
                    : "The GalsaTra server says this session was opened by another account than the one now signed in on this PC")
                + ", and only the person who opened a session can close it. The session was NOT closed on the server and your handoff was NOT saved."))
              .Append("\"");
            j.Append(",\"what_to_do\":\"").Append(JEsc("Sign GalsaTra in again with the account that opened the session and call finish_session again with the same grant_id - or leave it: it expires on its own. Keep your handoff (it is repeated below in your_handoff, exactly as you sent it) for your next session's END or a team_update (server_message, when present, says how to attach it to this session)."))
              .Append("\"");
            j.Append(",\"your_handoff\":{");
            // items decides whether a comma precedes the next handoff member. Empty strings and
            // arrays equal to [] are left out, and arrays are inserted raw.
            int items = 0;
            if (!string.IsNullOrEmpty(changelog)) { j.Append("\"changelog\":\"").Append(JEsc(changelog)).Append("\""); items++; }
            if (!string.IsNullOrEmpty(changedArr) && changedArr.Trim() != "[]") { j.Append(items++ > 0 ? "," : "").Append("\"changed_paths\":").Append(changedArr); }
            if (!string.IsNullOrEmpty(risksArr) && risksArr.Trim() != "[]") { j.Append(items++ > 0 ? "," : "").Append("\"risks_noted\":").Append(risksArr); }
            if (!string.IsNullOrEmpty(nextAction)) { j.Append(items++ > 0 ? "," : "").Append("\"next_action\":\"").Append(JEsc(nextAction)).Append("\""); }
            if (!string.IsNullOrEmpty(noDurable)) { j.Append(items++ > 0 ? "," : "").Append("\"no_durable_knowledge\":\"").Append(JEsc(noDurable)).Append("\""); }
            if (!string.IsNullOrEmpty(feedbackNotForwarded)) { j.Append(items++ > 0 ? "," : "").Append("\"feedback\":\"").Append(JEsc(feedbackNotForwarded)).Append("\""); }
            j.Append("}");
            // The server's status and message are added only when they are present: a positive
            // status, a non-empty message.
            if (cloudStatus > 0) j.Append(",\"server_http\":").Append(cloudStatus);
            string msg = JStr(cloudRaw ?? "", "message");
            if (msg != "") j.Append(",\"server_message\":\"").Append(JEsc(msg)).Append("\"");
            return j.Append("}").ToString();
        }

        internal static AgentExecutorClient.BatchResult SendEnd(string projectId, string cloudId, Func<string, AgentExecutorClient.BatchResult> send,
                                                                out string via, out AgentCapability.Result capFail)
        {
            via = "";
            capFail = null;
            // The session's own capability is tried first. Only SESSION_NOT_ACTIVE falls back to
            // the project-open capability, and any other failure returns null with capFail set.
            AgentCapability.Result cap = AgentCapability.ForSession(projectId, cloudId);
            via = EndViaSession;
            if (!cap.Ok && cap.Error == "SESSION_NOT_ACTIVE")
            {
                cap = AgentCapability.ForOpen(projectId);
                via = EndViaOpen;
            }
            if (!cap.Ok) { capFail = cap; via = ""; return null; }
            string endTok = cap.Token;
            AgentExecutorClient.BatchResult cloud = send.Invoke(endTok);
            // Status 0, 429 or SleptStatus gets exactly one retry with the same token after 1500
            // ms. The test hook replaces the sleep, and any exception from sleeping is swallowed.
            if (cloud != null && !cloud.Ok && (cloud.HttpStatus == 0 || cloud.HttpStatus == 429 || cloud.HttpStatus == SleptStatus))
            {
                try { var s = EndRetrySleepForTest; if (s != null) s(1500); else System.Threading.Thread.Sleep(1500); } catch { }
                cloud = send.Invoke(endTok);
            }
            // A session token refused with 401 ERR_CAPABILITY_INVALID is retried once with the
            // open capability. That answer replaces the first only when it is non-null, and via
            // records which token produced the final result.
            if (via == EndViaSession && cloud != null && !cloud.Ok && cloud.HttpStatus == 401
                    && (cloud.RawData ?? "").IndexOf("ERR_CAPABILITY_INVALID", StringComparison.Ordinal) >= 0)
            {
                AgentCapability.Result open = AgentCapability.ForOpen(projectId);
                if (open.Ok)
                {
                    AgentExecutorClient.BatchResult retry = send.Invoke(open.Token);
                    if (retry != null) { cloud = retry; via = EndViaOpenAfterRefusal; }
                }
            }
            return cloud;
        }

        internal static string FeedbackForEndJson(string feedback)
        {
            string fb = (feedback ?? "").Trim();
            if (fb == "") return "";
            // Trimmed feedback is cut to FeedbackSentChars UTF-16 units before sending. Blank
            // feedback adds nothing.
            if (fb.Length > FeedbackSentChars) fb = fb.Substring(0, FeedbackSentChars);
            return ",\"feedback\":\"" + JEsc(fb) + "\"";
        }

        internal static string FeedbackTruncatedJson(string feedback, string cloudRaw, bool sentNow)
        {
            string fb = (feedback ?? "").Trim();
            // Server figures are used only when the answer contains "ok":true and a data object.
            string dataJson = !string.IsNullOrEmpty(cloudRaw) && cloudRaw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0
                ? AgentExecutorClient.JsonObjAfter(cloudRaw, "data") : null;
            Dictionary<string, object> data = dataJson != null ? MiniJson.ParseObject(dataJson) : null;
            // extra counts the characters this side cut before sending. It applies only when the
            // feedback was sent in this call.
            int extra = sentNow ? Math.Max(0, fb.Length - FeedbackSentChars) : 0;
            int kept, lost;
            if (data != null && data.ContainsKey("feedback_truncated"))
            {
                Dictionary<string, object> t = MiniJson.Obj(data, "feedback_truncated");
                // feedback_truncated present but not an object yields no fragment.
                if (t == null) return "";
                kept = (int)MiniJson.Num(t, "kept_chars", 0);
                lost = (int)MiniJson.Num(t, "lost_chars", 0) + extra;
            }
            else
            {
                if (!sentNow) return "";
                int bytes = 0;
                kept = 0;
                lost = 0;
                int k = 0;
                // Estimates what a byte limit keeps by counting UTF-8 bytes per character: 1 below
                // 0x80, 2 below 0x800, 3 otherwise, and 4 for a surrogate pair, which counts as
                // one character. With a 5-byte limit, "aé€b" keeps a (1) and é (3 bytes), € would
                // need 6, and from then on everything is lost, so b is lost too: kept 2, lost 2.
                while (k < fb.Length)
                {
                    bool pair = char.IsHighSurrogate(fb[k]) && k + 1 < fb.Length && char.IsLowSurrogate(fb[k + 1]);
                    int units = pair ? 2 : 1;
                    int need = pair ? 4 : (fb[k] < 0x80 ? 1 : (fb[k] < 0x800 ? 2 : 3));
                    if (lost == 0 && bytes + need <= FeedbackKeptBytes) { bytes += need; kept++; }
                    else lost++;
                    k += units;
                }
            }
            if (lost <= 0) return "";
            // The fragment ends with a comma and has none in front, so the caller must place it
            // before another member.
            return "\"feedback_truncated\":{\"kept_chars\":" + kept + ",\"lost_chars\":" + lost + ",\"note\":\""
                + JEsc("Your feedback was longer than the server keeps: the GalsaTra team receives only its first " + kept + " characters, the last " + lost + " were NOT stored. Repeating this finish_session does not add them: put what is missing in the feedback of a next session, most important first.") + "\"},";
        }

        internal static string FeedbackRepeatJson(string feedback, string cloudRaw, bool repeat)
        {
            string dataJson = !string.IsNullOrEmpty(cloudRaw) && cloudRaw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0
                ? AgentExecutorClient.JsonObjAfter(cloudRaw, "data") : null;
            // Without a successful answer carrying a parseable data object, nothing is reported.
            if ((dataJson != null ? MiniJson.ParseObject(dataJson) : null) == null) return "";
            string rep = AgentMcpServer.TopLevelRaw(dataJson, "feedback_repeat");
            // A feedback_repeat object from the server is passed through unchanged and takes
            // precedence.
            if (!string.IsNullOrEmpty(rep) && rep.StartsWith("{")) return "\"feedback_repeat\":" + rep + ",";
            // Otherwise a repeated close with non-blank feedback, where the server recorded
            // feedback on another basis than finish_body, is reported as ignored.
            if (repeat && (feedback ?? "").Trim() != "" && AgentMcpServer.TopLevelBool(dataJson, "feedback_recorded").GetValueOrDefault()
                    && JStr(dataJson, "feedback_basis") != "finish_body")
                return "\"feedback_repeat\":{\"status\":\"ignored\",\"note\":\""
                    + JEsc("This server keeps the feedback already recorded for this session: the text of this repeated close was NOT recorded, unless it is the same. Put what is missing in the feedback of your next session.") + "\"},";
            return "";
        }
    }
}
