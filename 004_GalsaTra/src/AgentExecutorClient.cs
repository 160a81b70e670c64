/*
 * Wraps every remote call an agent makes against a hosted site: file operations, database
 * requests, and the open, heartbeat, revoke and finish steps of a work session. Each call builds
 * its JSON body by string concatenation, escaping caller text with Esc, and posts it through
 * RemoteApi.PostJson with the bearer token and a per-call timeout. Each call then folds the reply
 * into a small result object and never lets an exception escape. Session opening also reads
 * per-thread one-shot fields that callers set just before RequestSession; it clears them so they
 * cannot reach a later request. Replies are read with light text scanners (ExtractStr, NumField,
 * Balanced) rather than a full JSON parser.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;

namespace GalsaTra
{
    /// <summary>
    /// Every public call follows one error convention: Error is "missing_inputs" when required
    /// arguments are empty, "transport" when no usable response arrived, "ex:" plus the exception
    /// message when something threw, and otherwise the server's "code" string or "http_" plus the
    /// status.
    /// </summary>
    internal static class AgentExecutorClient
    {
        /// <summary>
        /// Each ThreadStatic field has its own copy per thread and starts at its default (0, null
        /// or false). A caller must set it on the same thread that then calls RequestSession. This
        /// one is sent only when positive and is clamped to 20000.
        /// </summary>
        [ThreadStatic] internal static int ClientReserveBytes;
        /// <summary>
        /// Forwarded only when it matches "agt_" followed by exactly 32 lowercase hex characters;
        /// anything else is dropped silently.
        /// </summary>
        [ThreadStatic] internal static string PreviousSessionId;
        /// <summary>
        /// Only the value "talk", trimmed and compared case-insensitively, changes the request; any
        /// other value is ignored.
        /// </summary>
        [ThreadStatic] internal static string SessionMode;
        /// <summary>
        /// Has no effect when the request already asks for full context.
        /// </summary>
        [ThreadStatic] internal static bool   SessionContextMinimal;
        /// <summary>
        /// Must be JSON array text after trimming, starting with '[' and ending with ']', or it is
        /// dropped.
        /// </summary>
        [ThreadStatic] internal static string SessionTasksJson;
        /// <summary>
        /// Expected to hold the fragment built by SyndicationFields; it is spliced into the
        /// session request verbatim.
        /// </summary>
        [ThreadStatic] internal static string SessionSyndication;
        /// <summary>
        /// Sent only when it is exactly 32 lowercase hex characters and the request is not
        /// continuing an earlier session.
        /// </summary>
        [ThreadStatic] internal static string SessionOpenKey;

        /// <summary>
        /// Both values are milliseconds and are handed to RemoteApi.PostJson. The other calls pass
        /// literal timeouts between 15000 and 600000.
        /// </summary>
        internal const int RequestSessionTimeoutMs = 60000;
        internal const int FinishTimeoutMs         = 60000;

        /// <summary>
        /// Ok becomes true only for a 2xx status whose body contains the literal text "ok":true.
        /// HttpStatus stays 0 when no response object came back at all.
        /// </summary>
        internal sealed class ListResult { public bool Ok; public List<string> Entries = new List<string>(); public string Error = ""; public int HttpStatus; }
        /// <summary>
        /// Size is the length of the decoded Content, not a value read from the reply.
        /// </summary>
        internal sealed class RetrResult { public bool Ok; public byte[] Content; public string Error = ""; public int HttpStatus; public long Size; }
        /// <summary>
        /// Size is the number of bytes that were sent, recorded only after the server accepts them.
        /// </summary>
        internal sealed class StorResult { public bool Ok; public string Error = ""; public int HttpStatus; public long Size; }
        /// <summary>
        /// Filled from the delete endpoint's reply. Numeric fields stay 0 when absent or not
        /// parseable, and RawBody keeps the reply on both success and server-side failure.
        /// </summary>
        internal sealed class DeleteResult
        {
            public bool Ok;
            public bool DryRun;
            public int DeletedFiles;
            public int RemovedDirs;
            public bool Complete;
            public int Remaining;
            public string Error = "";
            public int HttpStatus;
            public string WalkId = "";
            public long Bytes;
            public int SizeUnknown;
            public string LeftEmptyCheck = "";
            public string RawBody = "";
        }
        /// <summary>
        /// RawData keeps the reply body for the caller to parse further. TransportKind,
        /// HostHttpStatus and HostServer are set only on transport failures in SessionOp; DbExec
        /// also sets TransportKind.
        /// </summary>
        internal sealed class BatchResult
        {
            public bool Ok;
            public int HttpStatus;
            public int HostHttpStatus;
            public string Error = "";
            public string RawData = "";
            public string TransportKind = "";
            public string HostServer = "";
        }
        /// <summary>
        /// On success RequestSession fills GrantId, ExpiresAtUtc and the coordination and
        /// previous-work fields. On a refused request it fills Error, ServerMessage and ServerField
        /// instead.
        /// </summary>
        internal sealed class SessionResult
        {
            public bool Ok;
            public int HttpStatus;
            public bool Busy;
            public string Error = "";
            public string RawData = "";
            public string GrantId = "";
            public string ExpiresAtUtc = "";
            public string Holder = "";
            public string BusyObjective = "";
            public string BusyExpiresAt = "";
            public string CoordinationJson = "";
            public string PreviousWorkJson = "";
            public string PreviousWorkNote = "";
            public string ServerMessage = "";
            public string ServerField = "";
        }
        /// <summary>
        /// Shared by Mkd, Delete, Rmdir and Rename, which report only success, status and error.
        /// </summary>
        internal sealed class MkdResult { public bool Ok; public int HttpStatus; public string Error = ""; }

        /// <summary>
        /// Sends a LIST op with a 30-second timeout; a null path becomes "/". On success the names
        /// come from the reply's "entries" array via ParseEntries.
        /// </summary>
        internal static ListResult List(string bearer, string projectId, string path)
        {
            var res = new ListResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"LIST\",\"path\":\"" + Esc(path ?? "/") + "\"}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 30000);
                // A null response and a transport error are treated alike; the status is copied
                // only when a response object exists.
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                // Both tests must pass. For example, a 200 reply carrying "ok":false still fails,
                // and it is reported as "http_200".
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) { res.Error = "http_" + resp.HttpStatus; return res; }
                res.Entries = ParseEntries(raw);
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Fetches one file with a 600000 ms (ten-minute) timeout. The bytes come back
        /// base64-encoded in "content_b64".
        /// </summary>
        internal static RetrResult Retr(string bearer, string projectId, string path)
        {
            var res = new RetrResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"RETR\",\"path\":\"" + Esc(path ?? "") + "\"}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) { res.Error = "http_" + resp.HttpStatus; return res; }
                string b64 = ExtractStr(raw, "content_b64");
                // A missing or empty content_b64 yields a zero-length array and still counts as
                // success. Malformed base64 throws and ends up as an "ex:" error.
                res.Content = string.IsNullOrEmpty(b64) ? new byte[0] : Convert.FromBase64String(b64);
                res.Size = res.Content.Length;
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Uploads a whole file as base64 inside a single JSON body with a ten-minute timeout.
        /// </summary>
        internal static StorResult Stor(string bearer, string projectId, string path, byte[] content)
        {
            var res = new StorResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || content == null) { res.Error = "missing_inputs"; return res; }
            // The limit is 300 × 1048576 = 314572800 bytes, checked before encoding. Oversized
            // content is refused locally with status 413 and no request is sent. Base64 grows data
            // by about a third, so a file at the limit produces a body near 400 MiB.
            if (content.Length > 300L * 1048576L) { res.Error = "too_large_300mb"; res.HttpStatus = 413; return res; }
            try
            {
                // Base64 text uses only letters, digits, '+', '/' and '=', so it is inserted
                // without Esc.
                string b64 = Convert.ToBase64String(content);
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"STOR\",\"path\":\"" + Esc(path ?? "") + "\",\"content_b64\":\"" + b64 + "\"}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) { res.Error = "http_" + resp.HttpStatus; return res; }
                res.Size = content.Length;
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// All With* helpers splice one field in front of the body's final '}' and return the body
        /// untouched when it does not end in '}'. This keeps them chainable. Example: {"a":1} with
        /// mode " Talk " becomes {"a":1,"mode":"talk"}.
        /// </summary>
        internal static string WithSessionMode(string reqBody, string mode)
        {
            if (!string.Equals((mode ?? "").Trim(), "talk", StringComparison.OrdinalIgnoreCase)) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"mode\":\"talk\"}";
        }

        /// <summary>
        /// Adds "context":"minimal" only when asked. It leaves the body alone when
        /// SessionRequestBody already wrote "context":"full", so the two values never appear
        /// together.
        /// </summary>
        internal static string WithSessionContextMinimal(string reqBody, bool minimal)
        {
            if (!minimal) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            if (reqBody.IndexOf("\"context\":\"full\"", StringComparison.Ordinal) >= 0) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"context\":\"minimal\"}";
        }

        /// <summary>
        /// Any exception from InstallId.GetOrCreate is swallowed and the body goes out without the
        /// field. The hash from DispatchSigning.InstallationHash is inserted without escaping.
        /// </summary>
        internal static string WithInstallation(string reqBody)
        {
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            string id = null;
            try { id = InstallId.GetOrCreate(); } catch { id = null; }
            if (string.IsNullOrEmpty(id)) return reqBody;
            string h = DispatchSigning.InstallationHash(id);
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"installation_hash\":\"" + h + "\"}";
        }

        internal static string WithOpenKey(string reqBody, string key)
        {
            // The anchored pattern rejects uppercase hex and any length other than 32.
            if (string.IsNullOrEmpty(key) || !Regex.IsMatch(key, "^[0-9a-f]{32}$")) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            // The key is withheld when the body continues an existing session, so a continued
            // session never carries open_key.
            if (reqBody.IndexOf("\"continue_session_id\"", StringComparison.Ordinal) >= 0) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"open_key\":\"" + key + "\"}";
        }

        /// <summary>
        /// Returns null unless the body contains "syndication_compact" set to true, with whitespace
        /// allowed around the colon. Otherwise it returns a comma-less fragment for
        /// WithSyndication. If conversations_shown is missing or is not an array, the list is
        /// empty and the result is "syndication_compact":true,"conversations_shown":[].
        /// </summary>
        internal static string SyndicationFields(string body)
        {
            if (!Regex.IsMatch(body ?? "", "\"syndication_compact\"\\s*:\\s*true")) return null;
            var sb = new StringBuilder("\"syndication_compact\":true,\"conversations_shown\":[");
            var arr = MiniJson.Parse(AgentMcpServer.TopLevelRaw(body ?? "", "conversations_shown") ?? "[]") as List<object>;
            int n = 0;
            if (arr != null) foreach (object o in arr)
            {
                string s = o as string;
                // Non-strings and strings that are not exactly 16 lowercase hex characters are
                // skipped. They do not count toward the cap, because the cap check comes after
                // this filter.
                if (s == null || !Regex.IsMatch(s, "^[0-9a-f]{16}$")) continue;
                // At most 200 ids are kept. With 250 valid ids, the loop breaks on the 201st.
                if (n >= 200) break;
                if (n > 0) sb.Append(",");
                sb.Append("\"").Append(s).Append("\"");
                n++;
            }
            sb.Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Adds the leading comma itself, because the fragment from SyndicationFields starts
        /// directly with a key.
        /// </summary>
        internal static string WithSyndication(string reqBody, string fields)
        {
            if (string.IsNullOrEmpty(fields)) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + "," + fields + "}";
        }

        /// <summary>
        /// Only the outer brackets are checked, not the content. For example, "  [1,2] " is trimmed
        /// and sent as "tasks":[1,2].
        /// </summary>
        internal static string WithSessionTasks(string reqBody, string tasksJson)
        {
            if (string.IsNullOrEmpty(tasksJson)) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            string t = tasksJson.Trim();
            if (!t.StartsWith("[", StringComparison.Ordinal) || !t.EndsWith("]", StringComparison.Ordinal)) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"tasks\":" + t + "}";
        }
        /// <summary>
        /// Uses the same splice as its siblings but rejects any id that does not have the
        /// session-id shape.
        /// </summary>
        internal static string WithPreviousSession(string reqBody, string prevId)
        {
            if (string.IsNullOrEmpty(prevId)) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            if (!Regex.IsMatch(prevId, "^agt_[0-9a-f]{32}$")) return reqBody;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"previous_session_id\":\"" + prevId + "\"}";
        }
        /// <summary>
        /// Zero or negative values send nothing. Values above 20000 are clamped, so 35000 goes out
        /// as 20000.
        /// </summary>
        internal static string WithClientReserve(string reqBody, int reserve)
        {
            if (reserve <= 0) return reqBody;
            if (string.IsNullOrEmpty(reqBody) || !reqBody.EndsWith("}", StringComparison.Ordinal)) return reqBody;
            if (reserve > 20000) reserve = 20000;
            return reqBody.Substring(0, reqBody.Length - 1) + ",\"client_reserve_bytes\":" + reserve + "}";
        }

        /// <summary>
        /// Always writes site_name and objective; a null objective becomes "". Optional fields are
        /// written only when set. plannedPathsJsonArray is inserted raw, so it must already be
        /// valid JSON. The result always ends with '}', so the With* helpers can extend it.
        /// </summary>
        internal static string SessionRequestBody(string siteName, string objective, string actorLabel, int ttlSeconds, bool policyAck, string plannedPathsJsonArray, string continueSessionId, bool contextFull, string agentRuntime, string targetEnvironment = null)
        {
            var sb = new StringBuilder();
            sb.Append("{\"site_name\":\"").Append(Esc(ProjectRef.Wire(siteName))).Append("\",\"objective\":\"").Append(Esc(objective ?? "")).Append("\"");
            if (!string.IsNullOrEmpty(actorLabel)) sb.Append(",\"actor_label\":\"").Append(Esc(actorLabel)).Append("\"");
            if (ttlSeconds > 0) sb.Append(",\"ttl_seconds\":").Append(ttlSeconds);
            if (policyAck) sb.Append(",\"policy_ack\":true");
            if (!string.IsNullOrEmpty(plannedPathsJsonArray)) sb.Append(",\"planned_paths\":").Append(plannedPathsJsonArray);
            if (!string.IsNullOrEmpty(continueSessionId)) sb.Append(",\"continue_session_id\":\"").Append(Esc(continueSessionId)).Append("\"");
            if (contextFull) sb.Append(",\"context\":\"full\"");
            if (!string.IsNullOrEmpty(agentRuntime))
            {
                // identifica o runtime/modelo ANTES da sessão abrir (antes o servidor só
                // capturava o cliente MCP, que aqui não existe — o runtime saía vazio).
                string rt = AgentMcpServer.CleanClientName(agentRuntime);
                if (rt.Length > 0) sb.Append(",\"agent_runtime\":\"").Append(Esc(rt)).Append("\"");
            }
            // RulesTarget is called even for a null argument, and only a non-empty result is
            // written. That value is inserted without Esc.
            string target = AgentMcpServer.RulesTarget(targetEnvironment);
            if (target.Length > 0) sb.Append(",\"environment\":\"").Append(target).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Builds the session body, applies the one-shot per-thread options through the With*
        /// helpers, and posts to the request endpoint. A grant counts as obtained only when the
        /// reply carries a non-empty grant_id.
        /// </summary>
        internal static SessionResult RequestSession(string bearer, string siteName, string objective, string actorLabel, int ttlSeconds, bool policyAck = false, string plannedPathsJsonArray = null, string continueSessionId = null, bool contextFull = false, string agentRuntime = null, string targetEnvironment = null)
        {
            var res = new SessionResult();
            string reqMode = SessionMode; SessionMode = null; // one-shot: never leak to a later request
            bool reqMin = SessionContextMinimal; SessionContextMinimal = false; // one-shot
            string reqTasks = SessionTasksJson; SessionTasksJson = null; // one-shot
            string reqSyn = SessionSyndication; SessionSyndication = null; // one-shot
            string reqOpenKey = SessionOpenKey; SessionOpenKey = null; // one-shot
            // The five values above are already cleared when this check fails. ClientReserveBytes
            // and PreviousSessionId are cleared only inside the try, so a "missing_inputs" return
            // leaves those two set for the next call on this thread.
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(siteName)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = SessionRequestBody(siteName, objective, actorLabel, ttlSeconds, policyAck, plannedPathsJsonArray, continueSessionId, contextFull, agentRuntime, targetEnvironment);
                body = WithClientReserve(body, ClientReserveBytes); ClientReserveBytes = 0; // one-shot: aplica e zera
                body = WithPreviousSession(body, PreviousSessionId); PreviousSessionId = null; // one-shot: aplica e zera
                // Each helper appends at the end of the body. The order matters only where a
                // helper looks at fields written earlier: minimal context checks for
                // "context":"full", and the open key checks for continue_session_id.
                body = WithSessionMode(body, reqMode);
                body = WithSessionContextMinimal(body, reqMin);
                body = WithSessionTasks(body, reqTasks);
                body = WithSyndication(body, reqSyn);
                body = WithInstallation(body);
                body = WithOpenKey(body, reqOpenKey);
                var resp = RemoteApi.PostJson("/agent/sessions/request.php", body, bearer, RequestSessionTimeoutMs);
                if (resp == null || resp.TransportError) { res.Error = "transport"; res.HttpStatus = resp != null ? resp.HttpStatus : 0; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                // Success needs a 2xx status and "ok":true; the raw body is kept in RawData either
                // way.
                if (resp.HttpStatus >= 200 && resp.HttpStatus < 300 && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
                {
                    res.GrantId = ExtractStr(raw, "grant_id");
                    res.ExpiresAtUtc = ExtractStr(raw, "expires_at_utc");
                    // Each optional section is read inside its own try, so a malformed section
                    // leaves that field empty instead of losing the grant. A missing key or a
                    // non-object value gives null, which becomes "".
                    try { res.CoordinationJson = ObjAfter(raw, "coordination") ?? ""; } catch { }
                    try { res.PreviousWorkJson = ArrAfter(raw, "previous_work") ?? ""; } catch { }
                    try { res.PreviousWorkNote = ExtractStr(raw, "previous_work_note"); } catch { }
                    // A 200 reply with "ok":true but no grant_id returns Ok false with Error
                    // "no_grant_id" and HttpStatus 200.
                    res.Ok = !string.IsNullOrEmpty(res.GrantId);
                    if (!res.Ok) res.Error = "no_grant_id";
                    return res;
                }
                // The server's "code" string wins. For example, a 503 with no code becomes
                // "http_503".
                string errCode = ExtractStr(raw, "code");
                res.Error = string.IsNullOrEmpty(errCode) ? "http_" + resp.HttpStatus : errCode;
                // Message and field are captured only for refused requests, so callers can show
                // the server's explanation.
                try { res.ServerMessage = ExtractStr(raw, "message"); res.ServerField = ExtractStr(raw, "field"); } catch { }
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// The default of -1 leaves agent_idle_seconds out and declares no wait.
        /// </summary>
        internal static BatchResult HeartbeatSession(string bearer, string siteName, string cloudGrantId, int agentIdleSeconds = -1)
        {
            return HeartbeatSession(bearer, siteName, cloudGrantId, agentIdleSeconds, 0, null);
        }
        internal static BatchResult HeartbeatSession(string bearer, string siteName, string cloudGrantId, int agentIdleSeconds, int waitMinutes, string waitReason)
        {
            // Zero is a real idle value and is sent. Only negative values omit the field.
            string idle = agentIdleSeconds >= 0 ? ",\"agent_idle_seconds\":" + agentIdleSeconds : "";
            // A positive waitMinutes sends both wait fields; a null reason is sent as an empty
            // string.
            if (waitMinutes > 0)
            {
                idle += ",\"declare_wait_minutes\":" + waitMinutes
                      + ",\"declare_wait_reason\":\"" + Esc(waitReason ?? "") + "\"";
            }
            // Heartbeats use a 15-second timeout and report through SessionOp's error convention.
            return SessionOp(bearer, "/agent/sessions/heartbeat.php",
                "{\"site_name\":\"" + Esc(ProjectRef.Wire(siteName)) + "\",\"grant_id\":\"" + Esc(cloudGrantId) + "\"" + idle + "}", 15000);
        }

        /// <summary>
        /// Ends a session early with a 15-second timeout; a null reason is sent as "".
        /// </summary>
        internal static BatchResult RevokeSession(string bearer, string siteName, string cloudGrantId, string reason)
        {
            return SessionOp(bearer, "/agent/sessions/revoke.php",
                "{\"site_name\":\"" + Esc(ProjectRef.Wire(siteName)) + "\",\"grant_id\":\"" + Esc(cloudGrantId) + "\",\"reason\":\"" + Esc(reason ?? "") + "\"}", 15000);
        }

        /// <summary>
        /// Closes a session with its report. A null summary leaves the field out, while an empty
        /// string still sends "summary":"". The JSON arrays are inserted raw, and
        /// endContributionsJson is appended verbatim, so it must start with a comma and hold
        /// key/value pairs.
        /// </summary>
        internal static BatchResult FinishSession(string bearer, string siteName, string cloudGrantId, string summary, string changedPathsJsonArray, string risksJsonArray, string noDurableKnowledge = null, string nextAction = null, string endContributionsJson = null)
        {
            var sb = new StringBuilder();
            sb.Append("{\"site_name\":\"").Append(Esc(ProjectRef.Wire(siteName))).Append("\",\"grant_id\":\"").Append(Esc(cloudGrantId)).Append("\"");
            if (summary != null) sb.Append(",\"summary\":\"").Append(Esc(summary)).Append("\"");
            if (!string.IsNullOrEmpty(changedPathsJsonArray)) sb.Append(",\"changed_paths\":").Append(changedPathsJsonArray);
            if (!string.IsNullOrEmpty(risksJsonArray)) sb.Append(",\"risks_noted\":").Append(risksJsonArray);
            if (!string.IsNullOrEmpty(noDurableKnowledge)) sb.Append(",\"no_durable_knowledge\":\"").Append(Esc(noDurableKnowledge)).Append("\"");
            if (!string.IsNullOrEmpty(nextAction)) sb.Append(",\"next_action\":\"").Append(Esc(nextAction)).Append("\"");
            if (!string.IsNullOrEmpty(endContributionsJson)) sb.Append(endContributionsJson);
            sb.Append("}");
            return SessionOp(bearer, "/agent/sessions/finish.php", sb.ToString(), FinishTimeoutMs);
        }

        // Fase 3 — passthrough generico de endpoints de coordenacao (claims/contributions/inbox/
        // topic/presence). Devolve o envelope server-ok; o chamador le rawData/error/httpStatus.
        internal static BatchResult CoordPost(string bearer, string pathPhp, string body, int timeoutMs)
            { return SessionOp(bearer, pathPhp, body, timeoutMs); }

        /// <summary>
        /// Lets other classes extract a raw object by key. It turns any exception into null, just
        /// as Balanced does for a missing key, a wrong type or an unbalanced value.
        /// </summary>
        internal static string JsonObjAfter(string s, string key)
        {
            try { return ObjAfter(s, key); } catch { return null; }
        }

        /// <summary>
        /// Shared poster for session and coordination endpoints. Only the bearer is required and
        /// the body is sent as given. On success RawData holds the full reply for the caller.
        /// </summary>
        private static BatchResult SessionOp(string bearer, string pathPhp, string body, int timeoutMs)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer)) { res.Error = "missing_inputs"; return res; }
            try
            {
                var resp = RemoteApi.PostJson(pathPhp, body, bearer, timeoutMs);
                if (resp == null || resp.TransportError)
                {
                    res.Error = "transport"; res.HttpStatus = resp != null ? resp.HttpStatus : 0;
                    // The extra transport details are copied only when a response object exists,
                    // so a null response leaves them empty.
                    if (resp != null)
                    {
                        res.TransportKind = resp.TransportKind ?? "";
                        res.HostHttpStatus = resp.HostHttpStatus;
                        res.HostServer = resp.HostServer ?? "";
                    }
                    return res;
                }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                // Failure keeps RawData, so callers can still inspect the server's reply.
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string errCode = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(errCode) ? "http_" + resp.HttpStatus : errCode;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Uploads many files in one STOR_BATCH op with a ten-minute timeout. filesJsonArray is
        /// inserted raw, and extra must begin with a comma because it is appended right after the
        /// array.
        /// </summary>
        internal static BatchResult StorBatch(string bearer, string projectId, string filesJsonArray, string extra = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(filesJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"STOR_BATCH\",\"files\":" + filesJsonArray + (string.IsNullOrEmpty(extra) ? "" : extra) + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                // Even on a transport failure the body may carry a server "code". That code is
                // preferred over the plain "transport" label.
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.RawData = resp != null && resp.RawBody != null ? resp.RawBody : ""; string ec0 = ExtractStr(res.RawData, "code"); res.Error = !string.IsNullOrEmpty(ec0) ? ec0 : "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Same request and error handling as StorBatch, but it sends PATCH_BATCH edits.
        /// </summary>
        internal static BatchResult PatchBatch(string bearer, string projectId, string filesJsonArray, string extra = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(filesJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"PATCH_BATCH\",\"files\":" + filesJsonArray + (string.IsNullOrEmpty(extra) ? "" : extra) + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.RawData = resp != null && resp.RawBody != null ? resp.RawBody : ""; string ec0 = ExtractStr(res.RawData, "code"); res.Error = !string.IsNullOrEmpty(ec0) ? ec0 : "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Sends a caller-built JSON body unchanged to the database endpoint with a 60-second
        /// timeout.
        /// </summary>
        internal static BatchResult DbExec(string bearer, string bodyJson)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(bodyJson)) { res.Error = "missing_inputs"; return res; }
            try
            {
                var resp = RemoteApi.PostJson("/agent/db-exec.php", bodyJson, bearer, 60000);
                // On transport failure TransportKind falls back to "unknown", and a server "code"
                // in the body takes precedence over "transport".
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.RawData = resp != null && resp.RawBody != null ? resp.RawBody : ""; res.TransportKind = resp != null && !string.IsNullOrEmpty(resp.TransportKind) ? resp.TransportKind : "unknown"; string ec0 = ExtractStr(res.RawData, "code"); res.Error = !string.IsNullOrEmpty(ec0) ? ec0 : "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Reads many files in one RETR_BATCH op. Each size limit is sent only when positive. A
        /// null extraJson concatenates as empty text; otherwise it must begin with a comma.
        /// </summary>
        internal static BatchResult ReadBatch(string bearer, string projectId, string pathsJsonArray, string encoding = null, int maxInlineBytes = 0, int maxTotalInlineBytes = 0, int maxLineLen = 0, string extraJson = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(pathsJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string enc = string.IsNullOrEmpty(encoding) ? "" : ",\"encoding\":\"" + Esc(encoding) + "\"";
                string mib = maxInlineBytes > 0 ? ",\"max_inline_bytes\":" + maxInlineBytes : "";
                string mtib = maxTotalInlineBytes > 0 ? ",\"max_total_inline_bytes\":" + maxTotalInlineBytes : "";
                string mll = maxLineLen > 0 ? ",\"max_line_len\":" + maxLineLen : "";
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"RETR_BATCH\",\"paths\":" + pathsJsonArray + enc + mib + mtib + mll + extraJson + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Stats many paths in one STAT_BATCH op. Hashing and php_ok are sent only when true, and
        /// the glob only when non-empty. extraJson follows the same leading-comma rule as
        /// ReadBatch.
        /// </summary>
        internal static BatchResult StatBatch(string bearer, string projectId, string pathsJsonArray, bool wantSha256 = false, bool phpOk = false, string nameGlob = null, string extraJson = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(pathsJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string sha = wantSha256 ? ",\"want_sha256\":true" : "";
                string po = phpOk ? ",\"php_ok\":true" : "";
                string ng = string.IsNullOrEmpty(nameGlob) ? "" : ",\"name_glob\":\"" + Esc(nameGlob) + "\"";
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"STAT_BATCH\",\"paths\":" + pathsJsonArray + sha + po + ng + extraJson + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Moves many entries in one MOVE_BATCH op. The moves array is inserted raw, and extra must
        /// start with a comma.
        /// </summary>
        internal static BatchResult MoveBatch(string bearer, string projectId, string movesJsonArray, string extra = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(movesJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"MOVE_BATCH\",\"moves\":" + movesJsonArray + (string.IsNullOrEmpty(extra) ? "" : extra) + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 600000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Queries activity with a 60-second timeout; every filter is left out at its default. For
        /// example, days 7, limit 0 and hours 0 add only ,"days":7.
        /// </summary>
        internal static BatchResult Activity(string bearer, string projectId, string path, int days, int limit, int hours = 0, bool summaryOnly = false, string serverSessionId = "", bool bySession = false, bool notMine = false)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string p = string.IsNullOrEmpty(path) ? "" : ",\"path\":\"" + Esc(path) + "\"";
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"ACTIVITY\"" + p + (days > 0 ? ",\"days\":" + days : "") + (limit > 0 ? ",\"limit\":" + limit : "") + (hours > 0 ? ",\"hours\":" + hours : "") + (summaryOnly ? ",\"summary_only\":true" : "") + (string.IsNullOrEmpty(serverSessionId) ? "" : ",\"server_session_id\":\"" + Esc(serverSessionId) + "\"") + (bySession ? ",\"by_session\":true" : "") + (notMine ? ",\"not_mine\":true" : "") + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 60000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Single-path STAT with a 60-second timeout; a null path is sent as "".
        /// </summary>
        internal static BatchResult Stat(string bearer, string projectId, string path)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"STAT\",\"path\":\"" + Esc(path ?? "") + "\"}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 60000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Applies an edits array to one file with a 120-second timeout. The edits array is
        /// required and inserted raw, and extra must start with a comma.
        /// </summary>
        internal static BatchResult Patch(string bearer, string projectId, string path, string editsJsonArray, string extra = null)
        {
            var res = new BatchResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(editsJsonArray)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"PATCH\",\"path\":\"" + Esc(path ?? "") + "\",\"edits\":" + editsJsonArray + (string.IsNullOrEmpty(extra) ? "" : extra) + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 120000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                res.RawData = raw;
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Each of these three wrappers only picks the op name passed to SimpleOp.
        /// </summary>
        internal static MkdResult Delete(string bearer, string projectId, string path)
        {
            return SimpleOp(bearer, projectId, "DELE", path, null);
        }

        internal static MkdResult Rmdir(string bearer, string projectId, string path)
        {
            return SimpleOp(bearer, projectId, "RMD", path, null);
        }

        /// <summary>
        /// The destination goes into a "dest" field, which only this wrapper supplies.
        /// </summary>
        internal static MkdResult Rename(string bearer, string projectId, string fromPath, string toPath)
        {
            return SimpleOp(bearer, projectId, "RENAME", fromPath, toPath);
        }

        /// <summary>
        /// Posts a one-path op with a 45-second timeout. "dest" is written whenever dest is
        /// non-null, so an empty string is still sent. Failures prefer the server code.
        /// </summary>
        private static MkdResult SimpleOp(string bearer, string projectId, string op, string path, string dest)
        {
            var res = new MkdResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"" + op + "\",\"path\":\"" + Esc(path ?? "") + "\"" + (dest != null ? ",\"dest\":\"" + Esc(dest) + "\"" : "") + "}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 45000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    return res;
                }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Creates a directory with a 45-second timeout. Unlike SimpleOp, failures are always
        /// reported as "http_" plus the status, even when the body has a code.
        /// </summary>
        internal static MkdResult Mkd(string bearer, string projectId, string path)
        {
            var res = new MkdResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                string body = "{\"project_id\":\"" + Esc(ProjectRef.Wire(projectId)) + "\",\"op\":\"MKD\",\"path\":\"" + Esc(path ?? "") + "\"}";
                var resp = RemoteApi.PostJson("/agent/ftp/exec.php", body, bearer, 45000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) { res.Error = "http_" + resp.HttpStatus; return res; }
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Deletes through a dedicated endpoint. dry_run is always sent, and a null paths list
        /// becomes an empty array. A returned walk_id can be passed back in a later call, and
        /// ifMatchJson and extra are appended raw.
        /// </summary>
        internal static DeleteResult DeleteTree(string bearer, string projectId, List<string> paths, bool dryRun, string walkId, string ifMatchJson = null, string extra = null)
        {
            var res = new DeleteResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { res.Error = "missing_inputs"; return res; }
            try
            {
                var sb = new StringBuilder();
                sb.Append("{\"project_id\":\"").Append(Esc(ProjectRef.Wire(projectId))).Append("\",\"dry_run\":").Append(dryRun ? "true" : "false");
                if (!string.IsNullOrEmpty(walkId)) sb.Append(",\"walk_id\":\"").Append(Esc(walkId)).Append("\"");
                sb.Append(",\"paths\":[");
                if (paths != null) for (int i = 0; i < paths.Count; i++) { if (i > 0) sb.Append(','); sb.Append('"').Append(Esc(paths[i])).Append('"'); }
                sb.Append("]");
                if (!string.IsNullOrEmpty(ifMatchJson)) sb.Append(",\"if_match\":").Append(ifMatchJson);
                if (!string.IsNullOrEmpty(extra)) sb.Append(extra);
                sb.Append("}");
                var resp = RemoteApi.PostJson("/agent/ftp/delete.php", sb.ToString(), bearer, 45000);
                if (resp == null || resp.TransportError) { res.HttpStatus = resp != null ? resp.HttpStatus : 0; res.Error = "transport"; return res; }
                res.HttpStatus = resp.HttpStatus;
                string raw = resp.RawBody ?? "";
                // A 404 maps to this fixed code before the generic check, even when the body names
                // another code.
                if (resp.HttpStatus == 404) { res.Error = "ERR_CREDENTIAL_NOT_FOUND"; return res; }
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    string ec = ExtractStr(raw, "code");
                    res.Error = string.IsNullOrEmpty(ec) ? "http_" + resp.HttpStatus : ec;
                    res.RawBody = raw;
                    return res;
                }
                // These fields are found by literal text search. "dry_run":true and
                // "complete":true must appear with no space after the colon, and absent counts
                // read as 0.
                res.WalkId = ExtractStr(raw, "walk_id");
                res.DryRun = raw.IndexOf("\"dry_run\":true", StringComparison.Ordinal) >= 0;
                res.Complete = raw.IndexOf("\"complete\":true", StringComparison.Ordinal) >= 0;
                res.DeletedFiles = NumField(raw, "deleted_files");
                res.RemovedDirs = NumField(raw, "removed_dirs");
                res.Remaining = NumField(raw, "remaining");
                res.Bytes = NumFieldLong(raw, "bytes");
                res.SizeUnknown = NumField(raw, "files_size_unknown");
                res.LeftEmptyCheck = ExtractStr(raw, "left_empty_check");
                res.RawBody = raw;
                res.Ok = true;
            }
            catch (Exception ex) { res.Error = "ex:" + ex.Message; }
            return res;
        }

        /// <summary>
        /// Takes the first occurrence of the key anywhere in the text, including nested objects. It
        /// skips spaces and tabs, then reads digits and '-'. For example, "bytes": 2048 gives 2048.
        /// A quoted value like "bytes":"12" stops the scan at once and gives 0, as does overflow.
        /// </summary>
        private static long NumFieldLong(string json, string key)
        {
            string needle = "\"" + key + "\":";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return 0;
            int p = i + needle.Length;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            int s = p;
            while (p < json.Length && (char.IsDigit(json[p]) || json[p] == '-')) p++;
            long v;
            if (p <= s || !long.TryParse(json.Substring(s, p - s), out v)) return 0;
            return v;
        }

        /// <summary>
        /// Works like NumFieldLong but parses as int. A count such as 3000000000 fails to parse and
        /// returns 0.
        /// </summary>
        private static int NumField(string json, string key)
        {
            string needle = "\"" + key + "\":";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return 0;
            int p = i + needle.Length;
            while (p < json.Length && (json[p] == ' ' || json[p] == '\t')) p++;
            int s = p;
            while (p < json.Length && (char.IsDigit(json[p]) || json[p] == '-')) p++;
            int v;
            if (p <= s || !int.TryParse(json.Substring(s, p - s), out v)) return 0;
            return v;
        }

        /// <summary>
        /// Reads the first "entries" key and takes the text between the next '[' and the next ']'
        /// that lies outside a quoted string.
        /// Each quoted string in it is decoded. Non-string items are skipped, because the scan
        /// jumps from quote to quote.
        /// </summary>
        private static List<string> ParseEntries(string json)
        {
            var list = new List<string>();
            if (string.IsNullOrEmpty(json)) return list;
            int k = json.IndexOf("\"entries\"", StringComparison.Ordinal);
            if (k < 0) return list;
            int lb = json.IndexOf('[', k);
            if (lb < 0) return list;
            int rb = -1; bool inQ = false;
            for (int j = lb + 1; j < json.Length; j++)
            {
                char ch = json[j];
                if (inQ) { if (ch == '\\') j++; else if (ch == '"') inQ = false; }
                else if (ch == '"') inQ = true;
                else if (ch == ']') { rb = j; break; }
            }
            if (rb < 0) return list;
            string arr = json.Substring(lb + 1, rb - lb - 1);
            int p = 0;
            while (p < arr.Length)
            {
                int s = arr.IndexOf('"', p);
                if (s < 0) break;
                var sb = new StringBuilder();
                int i = s + 1;
                for (; i < arr.Length; i++)
                {
                    char c = arr[i];
                    // Handles \n, \r, \t, \" , \\, \/ and \uXXXX explicitly. Any other escaped
                    // character is kept as the character after the backslash. For example, "b\"c"
                    // yields b"c.
                    if (c == '\\' && i + 1 < arr.Length)
                    {
                        char n = arr[i + 1];
                        if (n == 'u' && MiniJson.Hex4(arr, i + 2, out char hex)) { sb.Append(hex); i += 4; }
                        else if (n == 'n') sb.Append('\n');
                        else if (n == 'r') sb.Append('\r');
                        else if (n == 't') sb.Append('\t');
                        else if (n == '"') sb.Append('"');
                        else if (n == '\\') sb.Append('\\');
                        else if (n == '/') sb.Append('/');
                        else sb.Append(n);
                        i++;
                    }
                    else
                    {
                        if (c == '"') break;
                        sb.Append(c);
                    }
                }
                list.Add(sb.ToString());
                // Resumes after the closing quote so the next search finds the next item.
                p = i + 1;
            }
            return list;
        }

        /// <summary>
        /// Matches the first "key":" with no whitespace after the colon and returns "" when absent.
        /// A \uXXXX escape becomes its character; any other backslash keeps only the character
        /// that follows it, and a missing closing quote returns the rest of the text.
        /// </summary>
        private static string ExtractStr(string json, string key)
        {
            string needle = "\"" + key + "\":\"";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            int s = i + needle.Length;
            var sb = new StringBuilder();
            for (int p = s; p < json.Length; p++)
            {
                char c = json[p];
                if (c == '\\' && MiniJson.Hex4(json, p + 2, out char hex) && json[p + 1] == 'u') { sb.Append(hex); p += 5; continue; }
                if (c == '\\' && p + 1 < json.Length) { sb.Append(json[p + 1]); p++; continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // substring crua (balanceada) do objeto/array em "key". Cru e exato — não altera o JSON.
        private static string ObjAfter(string s, string key) { return Balanced(s, key, '{', '}'); }
        /// <summary>
        /// Array counterpart of ObjAfter, used for previous_work.
        /// </summary>
        private static string ArrAfter(string s, string key) { return Balanced(s, key, '[', ']'); }

        /// <summary>
        /// Finds the first quoted key, the first colon after it, and skips whitespace. It requires
        /// the open character there and counts depth until the matching close. For example,
        /// "coordination":{"a":"}"} returns {"a":"}"}, because braces inside strings are ignored.
        /// Text that ends unbalanced gives null.
        /// </summary>
        private static string Balanced(string s, string key, char open, char close)
        {
            if (string.IsNullOrEmpty(s)) return null;
            int ki = s.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (ki < 0) return null;
            int colon = s.IndexOf(':', ki);
            if (colon < 0) return null;
            int i = colon + 1;
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length || s[i] != open) return null;
            int depth = 0; bool inStr = false, esc = false; int start = i;
            for (; i < s.Length; i++)
            {
                char ch = s[i];
                // Inside a string, a backslash consumes the next character, so an escaped quote
                // does not end the string.
                if (inStr) { if (esc) esc = false; else if (ch == '\\') esc = true; else if (ch == '"') inStr = false; continue; }
                if (ch == '"') { inStr = true; continue; }
                if (ch == open) depth++;
                else if (ch == close) { depth--; if (depth == 0) return s.Substring(start, i - start + 1); }
            }
            return null;
        }
    }
}
