/*
 * Helpers for the local agent bridge read live-feed and request bodies as raw JSON text with
 * string searches and regular expressions, decide each request through AgentAuthorizationCore and
 * apply violation discipline, get agent capability tokens through AgentCapability, and build the
 * JSON bodies for refusals and for list_projects. Methods that take an HttpListenerContext answer
 * the request themselves on failure and return null or false, so their callers only return. Many
 * outbound calls sit in empty catch blocks, so their failures never reach the caller.
 * TryAdoptServerSession binds a live server session to a new local grant. It keeps the shared
 * _adoptNeg cache under a lock, and a finally block restores the ambient
 * AgentCapability.AmbientAgentOrigin flag.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra {
    internal static partial class AgentControlBridge {

        /// <summary>
        /// Paths named by the live feed items whose type invalidates cached
        /// reads (paths and related_paths), without duplicates.
        /// </summary>
        internal static List<string> LiveChangedPaths(string liveBody) {
            // Paths are kept in order of first appearance, each one once; an absent or empty items
            // array gives an empty list, never null.
            List<string> paths = new List<string>();
            string items = ExtractJsonArray(liveBody, "items");
            if (string.IsNullOrEmpty(items)) return paths;
            // depth counts open braces and brackets outside strings. Objects are sliced only when
            // opened at depth 1: in [{"a":{}}] the '[' raises depth to 1, the outer '{' is seen at
            // depth 1 and sliced whole, and the inner '{' opens at depth 2 and is skipped.
            int depth = 0, itemStart = -1;
            bool inString = false, escaped = false;
            for (int i = 0; i < items.Length; i++) {
                char ch = items[i];
                // Inside a string, braces and brackets are ignored; escaped marks the character
                // after a backslash, so \" inside a value does not end the string.
                if (inString) {
                    if (escaped) escaped = false;
                    else if (ch == '\\') escaped = true;
                    else if (ch == '"') inString = false;
                } else if (ch == '"') {
                    inString = true;
                } else if (ch == '{') {
                    if (depth == 1) itemStart = i;
                    depth++;
                } else if (ch == '}') {
                    depth--;
                    // The itemStart check means a '}' that returns to depth 1 without a recorded
                    // start adds nothing.
                    if (depth == 1 && itemStart >= 0) {
                        AddChangedPaths(items.Substring(itemStart, i - itemStart + 1), paths);
                        itemStart = -1;
                    }
                } else if (ch == '[') {
                    depth++;
                } else if (ch == ']') {
                    depth--;
                }
            }
            return paths;
        }

        /// <summary>
        /// Only items whose type is listed in LiveInvalidatingTypes contribute. Both paths and
        /// related_paths are read, and empty or already listed paths are skipped; Contains is a
        /// linear search, so the cost grows with the square of the path count.
        /// </summary>
        private static void AddChangedPaths(string item, List<string> outp) {
            string type = JStr(item, "type");
            if (Array.IndexOf(LiveInvalidatingTypes, type) < 0) return;
            foreach (string key in new string[] { "paths", "related_paths" }) {
                foreach (string path in JArr(item, key)) {
                    if (!string.IsNullOrEmpty(path) && !outp.Contains(path)) outp.Add(path);
                }
            }
        }

        /// <summary>
        /// True when a read answered not_modified for exactly the cached sha256
        /// and nothing changed under the caller.
        /// </summary>
        internal static bool ReadNotModified(string body, string sha) {
            // "ok":true is found by an exact substring with no whitespace allowed, while
            // not_modified goes through a regex that allows whitespace around the colon; an empty
            // body or empty sha is never a match.
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(sha) ||
                body.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return false;
            if (!Regex.IsMatch(body, "\"not_modified\"\\s*:\\s*true")) return false;
            // Any occurrence of the changed_under_you key refuses the match, whatever its value.
            if (body.IndexOf("\"changed_under_you\"", StringComparison.Ordinal) >= 0) return false;
            // The sha comparison ignores case, so a lower-case and an upper-case hex digest of the
            // same value match.
            return string.Equals(AgentReadCache.FieldStr(body, "sha256"), sha,
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The count returned is the number of paths found, not the number invalidated, because a
        /// failure on one path is swallowed and the loop goes on.
        /// </summary>
        internal static int InvalidateReadCacheFromLive(string proj, string liveBody) {
            List<string> paths = LiveChangedPaths(liveBody);
            foreach (string path in paths) {
                try { AgentReadCache.Invalidate(proj, path); } catch { }
            }
            return paths.Count;
        }

        /// <summary>
        /// A null body is read as empty and gives false; an "exists": false anywhere in the body,
        /// nested objects included, gives true.
        /// </summary>
        internal static bool StatSaysAbsent(string body) {
            return Regex.IsMatch(body ?? "", "\"exists\"\\s*:\\s*false");
        }

        /// <summary>
        /// The optional fetch fields of a request body, re-serialized as a
        /// JSON fragment (each field with a leading comma).
        /// </summary>
        internal static string FetchExtraOf(string body) {
            // Every field goes out with a leading comma, so the caller can splice the text after
            // an existing field of an object. The whole build sits in one try, so an exception
            // midway returns the fields already appended.
            StringBuilder sb = new StringBuilder();
            try {
                string src = body ?? "";
                bool findIsArray = false;
                // find can be a string or an array. The character after the colon decides which,
                // after skipping whitespace. The closing quote in the search keeps
                // find_ignore_case from matching here.
                int findAt = src.IndexOf("\"find\"", StringComparison.Ordinal);
                if (findAt >= 0) {
                    int colon = src.IndexOf(':', findAt);
                    if (colon >= 0) {
                        int m = colon + 1;
                        while (m < src.Length && char.IsWhiteSpace(src[m])) m++;
                        findIsArray = m < src.Length && src[m] == '[';
                    }
                }
                if (findIsArray) {
                    string findArr = ExtractJsonArray(src, "find");
                    if (!string.IsNullOrEmpty(findArr)) sb.Append(",\"find\":").Append(findArr);
                } else {
                    string find = TopLevelStr(src, "find");
                    if (find != "") sb.Append(",\"find\":\"").Append(JEsc(find)).Append("\"");
                }
                if (BodyFlag(body, "find_ignore_case")) sb.Append(",\"find_ignore_case\":true");
                string maxBytesRaw = AgentMcpServer.TopLevelRaw(src, "max_bytes");
                int maxBytes;
                // NumberStyles.None rejects signs, spaces, decimals and exponents, and a value
                // past int range fails TryParse, so "-1", "1e3" or "99999999999" all leave
                // max_bytes out.
                if (maxBytesRaw != null && int.TryParse(maxBytesRaw, NumberStyles.None,
                        CultureInfo.InvariantCulture, out maxBytes) && maxBytes >= 0)
                    sb.Append(",\"max_bytes\":").Append(maxBytes);
                if (BodyFlag(body, "headers_only")) sb.Append(",\"headers_only\":true");
                string userAgent = TopLevelStr(src, "user_agent");
                if (userAgent != "") sb.Append(",\"user_agent\":\"").Append(JEsc(userAgent)).Append("\"");
                string referer = TopLevelStr(src, "referer");
                if (referer != "") sb.Append(",\"referer\":\"").Append(JEsc(referer)).Append("\"");
                // -1 is the default returned for a missing field, so only values of zero or more
                // are passed on.
                int timeout = JIntS(src, "timeout_s", -1);
                if (timeout >= 0) sb.Append(",\"timeout_s\":").Append(timeout);
                // Only the raw literal true passes follow_redirects; a quoted "true" or a 1 is
                // dropped.
                if (AgentMcpServer.TopLevelRaw(src, "follow_redirects") == "true")
                    sb.Append(",\"follow_redirects\":true");
                string urls = ExtractJsonArray(src, "urls");
                if (!string.IsNullOrEmpty(urls)) sb.Append(",\"urls\":").Append(urls);
                string acceptEncoding = TopLevelStr(src, "accept_encoding");
                if (acceptEncoding != "")
                    sb.Append(",\"accept_encoding\":\"").Append(JEsc(acceptEncoding)).Append("\"");
                string extract = TopLevelStr(src, "extract");
                if (extract != "") sb.Append(",\"extract\":\"").Append(JEsc(extract)).Append("\"");
                string extractMaxRaw = AgentMcpServer.TopLevelRaw(src, "extract_max");
                int extractMax;
                // extract_max is kept only between 1 and 200: 0 or 201 are dropped, 200 goes
                // through.
                if (extractMaxRaw != null && int.TryParse(extractMaxRaw, NumberStyles.None,
                        CultureInfo.InvariantCulture, out extractMax) && extractMax >= 1 && extractMax <= 200)
                    sb.Append(",\"extract_max\":").Append(extractMax);
                if (AgentMcpServer.TopLevelRaw(src, "page_meta") == "true")
                    sb.Append(",\"page_meta\":true");
                if (BodyFlag(body, "production_ok")) sb.Append(",\"production_ok\":true");
                string productionReason = TopLevelStr(src, "production_reason");
                if (productionReason != "")
                    sb.Append(",\"production_reason\":\"").Append(JEsc(productionReason)).Append("\"");
                // A null headers result, or one beginning with '!', is left out; any other result
                // is appended unchanged.
                string headers = AgentMcpServer.FetchHeadersJson(src);
                if (headers != null && !headers.StartsWith("!", StringComparison.Ordinal))
                    sb.Append(headers);
            } catch { }
            return sb.ToString();
        }

        /// <summary>
        /// An error from WriteAckJson or an exception both give "", so the caller cannot tell a
        /// malformed ack from a missing one.
        /// </summary>
        internal static string WriteAckOf(string body) {
            try {
                string error;
                string ack = AgentMcpServer.WriteAckJson(body ?? "", out error);
                return error == null ? ack : "";
            } catch {
                return "";
            }
        }

        /// <summary>
        /// The write-safety code carried in "code" or "error", or "" when none.
        /// </summary>
        internal static string WriteSafetyCodeOf(string raw) {
            // code is checked before error, so when both carry a listed write-safety code the one
            // under code is returned.
            if (string.IsNullOrEmpty(raw)) return "";
            string code = JStr(raw, "code");
            if (Array.IndexOf(WriteSafetyCodes, code) >= 0) return code;
            code = JStr(raw, "error");
            if (Array.IndexOf(WriteSafetyCodes, code) >= 0) return code;
            return "";
        }

        /// <summary>
        /// A status of 400 or more is relayed as it is; a lower one becomes 409, so a 200 body
        /// carrying a write-safety code reaches the client as 409.
        /// </summary>
        private static bool RelayWriteSafety(HttpListenerContext ctx, int hs, string raw) {
            if (WriteSafetyCodeOf(raw) == "") return false;
            Respond(ctx, hs >= 400 ? hs : 409, raw);
            return true;
        }

        /// <summary>
        /// The pattern matches every occurrence of the key with a string value at any depth,
        /// escaped characters included. Each value then goes through Regex.Unescape; if that throws
        /// the raw value is kept, and empty values are dropped.
        /// </summary>
        private static List<string> ExtractFieldValues(string blob, string key) {
            List<string> values = new List<string>();
            if (string.IsNullOrEmpty(blob)) return values;
            try {
                string pattern = "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"";
                foreach (Match m in Regex.Matches(blob, pattern)) {
                    string value = m.Groups[1].Value;
                    try { value = Regex.Unescape(value); } catch { }
                    if (value.Length > 0) values.Add(value);
                }
            } catch { }
            return values;
        }

        internal static void HandleAgentViolation(AgentGrant g, string verb, string rel,
                                                    AgentDecision dec) {
            if (g == null || dec == null) return;
            AgentVerdict v;
            // Discipline gets the severity and the number of light violations already counted on
            // this grant, so repeated light violations can lead to a harder verdict.
            try { v = AgentAuthorizationCore.Discipline(dec.Severity,
                    g.LightViolationCount); }
            catch { v = AgentVerdict.Deny; } // decision unavailable: safe
            try {
                FO.Log("AGENT_VIOLATION grant=" + g.GrantId + " project=" + g.ProjectId +
                       " code=" + dec.Code + " sev=" + dec.Severity + " verdict=" + v +
                       " verb=" + verb + " rel=" + rel);
            } catch { }
            // Ban and Revoke run the same four steps in order: local revoke, stop the proxy, close
            // the cloud session, record the event. Each step's failure is contained, so the later
            // ones still run.
            if (v == AgentVerdict.Ban) {
                try { AgentGrantStore.Revoke(g.GrantId, "ban:" + dec.Code); } catch { }
                try { StopProxy(g.GrantId); } catch { }
                CloudCloseSession(g, "ban:" + dec.Code);
                RecordDisciplineEvent(g, "agent_banned", dec, verb);
                return;
            }
            if (v == AgentVerdict.Revoke) {
                try { AgentGrantStore.Revoke(g.GrantId, "violation:" + dec.Code); } catch { }
                try { StopProxy(g.GrantId); } catch { }
                CloudCloseSession(g, "violation:" + dec.Code);
                RecordDisciplineEvent(g, "agent_session_revoked_violation", dec, verb);
                return;
            }
            // Light: the violation is counted and audited.
            g.LightViolationCount++;
            // Any verdict other than Ban or Revoke takes this path, including the Deny set when
            // Discipline throws, so a discipline failure is counted as a light violation.
            RecordDisciplineEvent(g, "agent_protocol_warning", dec, verb);
        }

        /// <summary>
        /// Nothing is sent for a grant without a cloud session. The token comes from AgentTokenFor,
        /// so a session whose capability can no longer be had is not closed remotely.
        /// </summary>
        private static void CloudCloseSession(AgentGrant g, string reason) {
            if (g == null || string.IsNullOrEmpty(g.CloudGrantId)) return;
            try {
                string tok = AgentTokenFor(g, g.ProjectId);
                if (!string.IsNullOrEmpty(tok))
                    AgentExecutorClient.RevokeSession(tok, g.ProjectId, g.CloudGrantId, reason);
            } catch { }
        }

        /// <summary>
        /// Discipline event in the project's coordination memory
        /// (category=discipline). Best-effort (short timeout). No ids or
        /// credentials in the detail: only verb/code/severity.
        /// </summary>
        private static void RecordDisciplineEvent(AgentGrant g, string eventType,
                                                     AgentDecision dec, string verb) {
            // The site falls back to the project id when GetSite gives nothing; with neither, no
            // event is recorded.
            string site = GetSite(g != null ? g.ProjectId : null);
            if (string.IsNullOrEmpty(site)) site = g != null ? g.ProjectId : "";
            if (string.IsNullOrEmpty(site)) return;
            try {
                // EventToken uses the session capability and falls back to the open capability
                // only when the session is no longer active.
                string tok = EventToken(site, g != null ? g.CloudGrantId : null);
                if (string.IsNullOrEmpty(tok)) return;
                StringBuilder ej = new StringBuilder();
                ej.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(site))).Append("\",\"events\":[{");
                // A fresh event id on every call means two calls for the same violation record two
                // separate events.
                ej.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
                ej.Append("\"category\":\"discipline\",\"event_type\":\"").Append(JEsc(eventType)).Append("\",");
                ej.Append("\"actor\":\"").Append(JEsc(GetAuthor())).Append("\",");
                ej.Append("\"agent_id\":\"").Append(JEsc((g != null && !string.IsNullOrEmpty(g.AgentLabel)) ? g.AgentLabel : "agent")).Append("\",");
                ej.Append("\"source\":\"agent_discipline\",\"operation\":\"").Append(JEsc(verb ?? "")).Append("\",");
                // The decision text joins code and severity: code C with severity S reads "C |
                // sev=S", and a null decision gives " | sev=".
                ej.Append("\"decision\":\"").Append(JEsc((dec != null ? dec.Code : "") + " | sev=" + (dec != null ? dec.Severity.ToString() : ""))).Append("\"");
                ej.Append("}]}");
                RemoteApi.PostJson("/coord/events/append.php", ej.ToString(), tok, 8000);
            } catch { }
        }

        /// <summary>
        /// Per-request authorization on the bridge path: the single decision
        /// move (AgentAuthorizationCore) decides every verb and boundary.
        /// State inputs are server-only.
        /// Returns true = proceed; false = refusal already answered.
        /// </summary>
        private static bool BridgeAuthorize(HttpListenerContext ctx, AgentGrant g,
                                               string verb, string pathRel) {
            // If BuildServerOnly throws, st stays null and Authorize still decides, with a null
            // state.
            AgentProjectState st = null;
            try { st = AgentProjectState.BuildServerOnly(g.ProjectId); } catch { }
            AgentDecision dec = AgentAuthorizationCore.Authorize(verb, pathRel ?? "", g, st);
            if (dec.Proceed) return true;
            // The diagnostic is emitted only for refusals; a proceeding request returns above
            // without it.
            try { BridgeDiag.Emit("bridge_authorize_decision",
                    new Dictionary<string, object> {
                        { "decision", "denied" }, { "code", dec.Code ?? "" },
                        { "verb", verb ?? "" }, { "project", g != null ? g.ProjectId ?? "" : "" },
                        { "path", pathRel ?? "" }, { "corr_id", _reqCorr ?? "" } }); } catch { }
            // Violation discipline once per refusal: light = counted and
            // audited; revoke/ban close the session and record a visible
            // coordination event.
            try { HandleAgentViolation(g, verb, pathRel ?? "", dec); } catch { }
            // The refusal carries the decision's code, reason and hint, and is sent after the
            // discipline step, so a revoke or ban is already under way when the client reads it.
            Respond(ctx, 403, "{\"ok\":false,\"error\":\"" + JEsc(dec.Code) +
                    "\",\"reason\":\"" + JEsc(dec.Reason) + "\",\"hint\":\"" +
                    JEsc(dec.Hint) + "\"}");
            return false;
        }


        /// <summary>
        /// Obtains the agent's capability for the grant's project. On
        /// failure it answers the local request and returns null: the
        /// caller simply returns.
        /// </summary>
        private static string AgentToken(HttpListenerContext ctx, AgentGrant g,
                                            string projRef, bool needSession) {
            // A grant with a cloud session always uses the session capability. With no session,
            // needSession answers 403 SESSION_REQUIRED, and otherwise the read capability for
            // projRef is used.
            AgentCapability.Result cr;
            if (g != null && !string.IsNullOrEmpty(g.CloudGrantId)) {
                cr = AgentCapability.ForSession(g.ProjectId, g.CloudGrantId);
            } else if (needSession) {
                Respond(ctx, 403, SessionRequiredJson(g != null ? g.ProjectId : projRef));
                return null;
            } else {
                cr = AgentCapability.ForRead(projRef);
            }
            if (cr.Ok) {
                // The canonical project id is filled only once, from the first successful
                // capability; later results never overwrite it.
                if (g != null && string.IsNullOrEmpty(g.CanonicalProjectId) &&
                    !string.IsNullOrEmpty(cr.ProjectId))
                    g.CanonicalProjectId = cr.ProjectId;
                return cr.Token;
            }
            int code;
            // CapFailJson picks both the body and the status, so every failure is answered exactly
            // once before null is returned.
            string body = CapFailJson(cr, g != null ? g.ProjectId : projRef, out code);
            Respond(ctx, code, body);
            return null;
        }

        /// <summary>
        /// Capability for a grant without answering the request: the session
        /// capability when the grant has a cloud session, the read capability
        /// otherwise. Null on failure.
        /// </summary>
        internal static string AgentTokenFor(AgentGrant g, string projRef) {
            // Unlike AgentToken it never answers and never demands a session: a grant without a
            // cloud session, or a null grant, gets the read capability for projRef.
            AgentCapability.Result cr = g != null && !string.IsNullOrEmpty(g.CloudGrantId)
                ? AgentCapability.ForSession(g.ProjectId, g.CloudGrantId)
                : AgentCapability.ForRead(projRef);
            return cr.Ok ? cr.Token : null;
        }

        /// <summary>
        /// Token for coordination events: the session capability, or the open
        /// capability when the session is no longer active.
        /// </summary>
        private static string EventToken(string projRef, string cloudGrantId) {
            // Any session failure other than SESSION_NOT_ACTIVE gives null with no fallback;
            // without a session id the open capability is asked directly.
            if (!string.IsNullOrEmpty(cloudGrantId)) {
                AgentCapability.Result s = AgentCapability.ForSession(projRef, cloudGrantId);
                if (s.Ok) return s.Token;
                if (s.Error != "SESSION_NOT_ACTIVE") return null;
            }
            AgentCapability.Result r = AgentCapability.ForOpen(projRef);
            return r.Ok ? r.Token : null;
        }

        // Session Token
        private static string SessionTokenOrNull(string projRef, string sid) {
            // An empty session id gives null without asking for a capability.
            if (string.IsNullOrEmpty(sid)) return null;
            AgentCapability.Result r = AgentCapability.ForSession(projRef, sid);
            return r.Ok ? r.Token : null;
        }

        /// <summary>
        /// The wire shape for an operation that changes the project and
        /// therefore needs an agent session.
        /// </summary>
        internal static string SessionRequiredJson(string project) {
            // The project name is passed through JEsc because it sits inside the reason string.
            return "{\"ok\":false,\"error\":\"SESSION_REQUIRED\"," +
                "\"session_ok\":true,\"action\":\"open_project\",\"actor\":\"agent\"," +
                "\"reason\":\"This operation changes the project (hosting or database), and " +
                "GalsaTra performs changes only inside an agent session on the GalsaTra server. " +
                "Call open_project on '" + JEsc(project ?? "") + "' and pass the grant_id it " +
                "returns. Nothing was done.\"}";
        }

        /// <summary>
        /// The wire shape for a project name the account has no access to:
        /// PROJECT_NOT_FOUND under the steady marker.
        /// </summary>
        internal static string ProjectNotFoundJson(string name, string suggestion) {
            // The reason is built unescaped and passed through JEsc once when the body is
            // assembled, so name and suggestion are not escaped twice.
            string reason = "No project named '" + name + "' is available to your GalsaTra " +
                "account. Names are matched exactly: call list_projects for the exact names.";
            if (!string.IsNullOrEmpty(suggestion))
                reason += " One of your projects has a similar name: '" + suggestion + "'.";
            return "{\"ok\":false,\"error\":\"PROJECT_NOT_FOUND\",\"session_ok\":true," +
                "\"action\":\"list_projects\",\"actor\":\"agent\",\"reason\":\"" +
                JEsc(reason) + "\"}";
        }

        /// <summary>
        /// The answer body and HTTP status for a capability that could not be
        /// obtained.
        /// </summary>
        internal static string CapFailJson(AgentCapability.Result r, string project, out int code) {
            // A null result is handled as ERR_CAPABILITY_UNAVAILABLE, which matches none of the
            // named cases and ends in the transient answer.
            string error = r != null ? r.Error : "ERR_CAPABILITY_UNAVAILABLE";
            if (error == "NOT_SIGNED_IN") {
                code = 401;
                return NO_SESSION_JSON;
            }
            if (error == "PROJECT_NOT_FOUND") {
                code = 404;
                string suggestion = "";
                try {
                    List<MembershipEntry> list; string detail;
                    if (ProjectMembership.TryGet(out list, out detail))
                        suggestion = ProjectMembership.Suggest(list, project);
                } catch { }
                // A suggestion that differs from the asked name only by letter case is dropped:
                // asked 'Shop' with suggestion 'shop' gives no suggestion.
                if (!string.IsNullOrEmpty(suggestion) &&
                    string.Equals(suggestion, project, StringComparison.OrdinalIgnoreCase))
                    suggestion = "";
                return ProjectNotFoundJson(project, suggestion);
            }
            // The server's SESSION_NOT_ACTIVE is reported to the agent as SESSION_EXPIRED with
            // status 409, and the server's own code is kept in server_code.
            if (error == "SESSION_NOT_ACTIVE") {
                code = 409;
                return "{\"ok\":false,\"error\":\"SESSION_EXPIRED\",\"server_code\":\"SESSION_NOT_ACTIVE\"," +
                    "\"session_ok\":true,\"action\":\"reopen_project\",\"actor\":\"agent\"," +
                    "\"reason\":\"The GalsaTra server says this agent session is no longer active " +
                    "(it expired after a long time without calls, or it was ended or revoked), so its " +
                    "capability is gone. Nothing was done. Call open_project on '" + JEsc(project ?? "") +
                    "' again for a NEW session (an ended session cannot be resumed: continue_session:true " +
                    "continues only a session that is still alive, so here it opens a new one); reads work " +
                    "with project_name alone. If the session EXPIRED, its transfer folder is kept for 60 " +
                    "minutes and the next open_project on this project in the same conversation moves its " +
                    "files into the new session's folder; a session that was finished or revoked took its " +
                    "folder with it. While you wait without making calls, keep_session_alive keeps a live " +
                    "session from expiring (with minutes and a reason, for a wait of up to 120 minutes, at " +
                    "most twice per session since 13.2.49.91).\"}";
            }
            if (error == "CAPABILITY_DENIED") {
                code = 403;
                return "{\"ok\":false,\"error\":\"CAPABILITY_DENIED\",\"session_ok\":true," +
                    "\"action\":\"ask_owner\",\"actor\":\"human\",\"reason\":\"Your role on '" +
                    JEsc(project ?? "") + "' does not grant this kind of access (the GalsaTra server " +
                    "decides from your membership). Nothing was done. A project OWNER can change your role.\"}";
            }
            // Every other error, including unknown codes, is answered with SleptStatus as a
            // transient failure with a five-second retry hint.
            code = SleptStatus;
            return "{\"ok\":false,\"error\":\"ERR_CAPABILITY_UNAVAILABLE\",\"transient\":true," +
                "\"retry_after_seconds\":5,\"reason\":\"GalsaTra could not obtain this agent's capability for '" +
                JEsc(project ?? "") + "' from the control plane right now. Nothing was sent: GalsaTra never " +
                "falls back to your account session for agent work. Retry the same call shortly.\"}";
        }

        /// <summary>
        /// Deterministic id of a delete walk: project, sorted paths and the
        /// dry-run flag, hashed.
        /// </summary>
        internal static string DeleteWalkId(string projectId, List<string> paths, bool dryRun) {
            // The paths are copied and sorted ordinally, so the same set in any order gives the
            // same id; null paths act as an empty list.
            List<string> sorted = new List<string>(paths ?? new List<string>());
            sorted.Sort(StringComparer.Ordinal);
            // For project "p", paths ["b","a"] and a dry run, the payload is "p|a\nb|1".
            string payload = projectId + "|" + string.Join("\n", sorted.ToArray()) + "|" + (dryRun ? "1" : "0");
            using (SHA256 h = SHA256.Create()) {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(payload));
                StringBuilder sb = new StringBuilder("del_");
                // Only the first 8 digest bytes are used, giving "del_" plus 16 hex digits, 20
                // characters in all.
                for (int i = 0; i < 8; i++) sb.Append(b[i].ToString("x2"));
                return sb.ToString();
            }
        }


        /// <summary>
        /// Membership check by project name. Null when the name is the
        /// account's; otherwise the answer body and its HTTP status.
        /// </summary>
        internal static string MemberCheck(string name, out int httpCode, out MembershipEntry entry) {
            // Null means the name belongs to the account and entry is set. Otherwise entry stays
            // null: not signed in gives 401, any other membership failure gives SleptStatus, and
            // an unknown name gives 404 with a suggestion.
            entry = null; httpCode = 200;
            List<MembershipEntry> list; string detail;
            if (!ProjectMembership.TryGet(out list, out detail)) {
                if (detail == "NOT_SIGNED_IN") { httpCode = 401; return NO_SESSION_JSON; }
                httpCode = AgentControlBridge.SleptStatus; return MEMBERSHIP_UNAVAILABLE_JSON;
            }
            entry = ProjectMembership.Find(list, name);
            if (entry != null) return null;
            httpCode = 404;
            return ProjectNotFoundJson(name, ProjectMembership.Suggest(list, name));
        }

        /// <summary>
        /// MemberCheck wrapper that ANSWERS when the name is not the account's.
        /// </summary>
        private static MembershipEntry ResolveMember(HttpListenerContext ctx, string name) {
            // Returns null only after the refusal has been answered, so the caller just returns.
            int code; MembershipEntry entry;
            string body = MemberCheck(name, out code, out entry);
            if (body != null) { Respond(ctx, code, body); return null; }
            return entry;
        }

        /// <summary>
        /// The list_projects payload built from the account's memberships.
        /// </summary>
        internal static string BuildProjectsJson(List<MembershipEntry> l) {
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"source\":\"membership\",");
            List<string> not_counted = new List<string>();
            // The names of entries whose counts were not counted are collected first, so the
            // partial flag and its list come before projects in the output.
            if (l != null) foreach (MembershipEntry x in l) if (x != null && x.Ref != "" && x.SynState == "not_counted") not_counted.Add(x.Ref);
            if (not_counted.Count > 0) {
                sb.Append("\"syndication_partial\":true,\"syndication_not_counted\":[");
                for (int k = 0; k < not_counted.Count; k++) sb.Append(k > 0 ? "," : "").Append("\"").Append(JEsc(not_counted[k])).Append("\"");
                sb.Append("],");
            }
            sb.Append("\"projects\":[");
            bool first = true;
            if (l != null) foreach (MembershipEntry e in l) {
                // Null entries and entries with an empty Ref are skipped in both passes, so they
                // never show up in either list.
                if (e == null || e.Ref == "") continue;
                if (!first) sb.Append(",");
                first = false;
                sb.Append("{\"name\":\"").Append(JEsc(e.Ref)).Append("\"")
                  .Append(",\"site_name\":\"").Append(JEsc(e.SiteName)).Append("\"")
                  .Append(",\"project_id\":\"").Append(JEsc(e.ProjectId)).Append("\"");
                // Source projects get a fixed kind and note instead of their stored Kind.
                if (e.Kind == "source") sb.Append(",\"kind\":\"source\",\"note\":\"authority is GalsaTra: open_project it, then source_access for the repository\"");
                else sb.Append(",\"kind\":\"").Append(JEsc(e.Kind)).Append("\"");
                sb.Append(",\"role\":\"").Append(JEsc(e.Role)).Append("\"")
                  .Append(",\"authority\":\"").Append(JEsc(e.Authority)).Append("\"")
                  .Append(",\"caps\":[");
                for (int i = 0; i < e.Caps.Count; i++) {
                    if (i > 0) sb.Append(",");
                    sb.Append("\"").Append(JEsc(e.Caps[i])).Append("\"");
                }
                sb.Append("]");
                // SynState "unavailable" gives a null syndication, "not_counted" a flag, and "ok"
                // a full object; any other value leaves syndication out.
                if (e.SynState == "unavailable") sb.Append(",\"syndication\":null");
                else if (e.SynState == "not_counted") sb.Append(",\"syndication_not_counted\":true");
                else if (e.SynState == "ok") {
                    sb.Append(",\"syndication\":{\"needs_reply\":").Append(e.SynNeedsReply)
                      .Append(",\"unread\":").Append(e.SynUnread).Append(",\"waiting\":[");
                    for (int k = 0; k < e.SynWaiting.Count; k++) {
                        if (k > 0) sb.Append(",");
                        // Each waiting entry is read as id, code and title from its first three
                        // elements.
                        sb.Append("{\"id\":\"").Append(JEsc(e.SynWaiting[k][0])).Append("\"")
                          .Append(",\"code\":\"").Append(JEsc(e.SynWaiting[k][1])).Append("\"")
                          .Append(",\"title\":\"").Append(JEsc(e.SynWaiting[k][2])).Append("\"}");
                    }
                    sb.Append("]");
                    // The two topic lists are written only when they are non-empty, each element
                    // read as code and title.
                    foreach (KeyValuePair<string, List<string[]>> kv in new KeyValuePair<string, List<string[]>>[]{new KeyValuePair<string, List<string[]>>("unread_topics", e.SynUnreadTopics), new KeyValuePair<string, List<string[]>>("waiting_on_others_with_news", e.SynWaitingOnOthersNews)}) {
                        if (kv.Value == null || kv.Value.Count == 0) continue;
                        sb.Append(",\"").Append(kv.Key).Append("\":[");
                        for (int k = 0; k < kv.Value.Count; k++) sb.Append(k > 0 ? "," : "").Append("{\"code\":\"").Append(JEsc(kv.Value[k][0])).Append("\",\"title\":\"").Append(JEsc(kv.Value[k][1])).Append("\"}");
                        sb.Append("]");
                    }
                    // unread_more and own_agents_only appear only when their counts are above
                    // zero.
                    if (e.SynUnreadMore > 0) sb.Append(",\"unread_more\":").Append(e.SynUnreadMore);
                    if (e.SynOwnAgentsOnly > 0) {
                        sb.Append(",\"own_agents_only\":{\"count\":").Append(e.SynOwnAgentsOnly).Append(",\"topics\":[");
                        for (int k = 0; k < e.SynOwnAgentsCodes.Count; k++) sb.Append(k > 0 ? "," : "").Append("{\"code\":\"").Append(JEsc(e.SynOwnAgentsCodes[k])).Append("\"}");
                        sb.Append("]}");
                    }
                    sb.Append("}");
                }
                sb.Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Appends the cross-workstation coworking status to a list_projects
        /// payload; a fixed note when it cannot be read just now.
        /// </summary>
        internal static string WithCoworking(string projectsJson) {
            // A payload that is empty or does not end with '}' is returned unchanged, because the
            // note is spliced in before that final brace.
            if (string.IsNullOrEmpty(projectsJson) || !projectsJson.EndsWith("}", StringComparison.Ordinal))
                return projectsJson;
            string body = null;
            int status = 0;
            // With the test hook set, a null from the hook counts as status 0 and leads to the
            // unavailable note.
            Func<string> test = CoworkingFetchForTest;
            if (test != null) {
                body = test();
                status = body == null ? 0 : 200;
            } else {
                body = ProjectMembership.TryGetCoworking(out status);
            }
            // data is read only from a 200 answer that contains "ok":true; anything else goes to
            // the unavailable note.
            string data = status == 200 && body != null &&
                body.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0
                ? AgentMcpServer.TopLevelRaw(body, "data") : null;
            string raw = data != null ? AgentMcpServer.TopLevelRaw(data, "coworking_status") : null;
            string extra;
            // A missing coworking_status and a literal null are treated the same: null status with
            // the fixed note.
            if (raw == null || raw == "null") {
                extra = ",\"coworking_status\":null,\"coworking_note\":\"" +
                    JEsc(CoworkingUnavailable) + "\"";
            } else {
                string note = AgentMcpServer.TopLevelRaw(data, "coworking_note");
                string partial = AgentMcpServer.TopLevelRaw(data, "coworking_not_read");
                // Status, note and not-read values are copied as raw JSON, exactly as the server
                // sent them.
                extra = ",\"coworking_status\":" + raw +
                    (note != null ? ",\"coworking_note\":" + note : "") +
                    (partial != null ? ",\"coworking_not_read\":" + partial : "");
            }
            // The final '}' is cut and the new fields are added before a new one: {"ok":true,...]}
            // becomes {"ok":true,...],"coworking_status":...}.
            return projectsJson.Substring(0, projectsJson.Length - 1) + extra + "}";
        }

        // Notes in a list_projects payload that the syndication counts could
        // not be read; the memberships stay exactly as they are.
        internal static string WithInboxNote(string projectsJson, bool inboxOk) {
            // The "]}" suffix that BuildProjectsJson produces is required; after WithCoworking
            // the payload usually no longer ends that way, and then the note is skipped without
            // notice.
            if (inboxOk || string.IsNullOrEmpty(projectsJson) ||
                !projectsJson.EndsWith("]}", StringComparison.Ordinal))
                return projectsJson;
            // Only the closing brace is removed, so the projects array stays closed before the new
            // fields.
            return projectsJson.Substring(0, projectsJson.Length - 1) +
                ",\"syndication_inbox\":\"unavailable\"," +
                "\"syndication_note\":\"The Syndication counts could not be read " +
                "just now: call list_projects again in a moment, or open_project shows the " +
                "conversations waiting for you on that project.\"}";
        }

        /// <summary>
        /// Adopts a live server session of this user that was opened on
        /// another workstation.
        /// </summary>
        /// <param name="sid">The session id.</param>
        /// <param name="projectHint">Optional project to narrow the search.</param>
        /// <returns>The adopted grant, or null.</returns>
        internal static AgentGrant TryAdoptServerSession(string sid, string projectHint) {
            // Only ids of the form agt_ followed by 32 lower-case hex digits are tried; any other
            // id returns null at once.
            if (string.IsNullOrEmpty(sid) ||
                !Regex.IsMatch(sid, "^agt_[0-9a-f]{32}$")) return null;
            // Recently found not adoptable: stay quiet until that window ends.
            lock (_adoptNeg) {
                // An id refused within the last five minutes returns null without any server call.
                DateTime until;
                if (_adoptNeg.TryGetValue(sid, out until) && DateTime.UtcNow < until) return null;
            }
            AgentGrant existing = AgentGrantStore.Get(sid);
            // A local grant with this id is returned only if it is live; a dead one returns null
            // without a server check and without a negative-cache entry.
            if (existing != null) return existing.IsLive ? existing : null;
            // Another agent's live grant on this PC holds the id: never
            // attach to it.
            if (LiveLocalHolderOf(sid) != null) {
                try { FO.Log("AGENTBRIDGE ADOPT_REFUSED sid=" +
                        sid.Substring(0, 12) + " (held by another agent's live grant on this PC)"); }
                catch { }
                return null;
            }
            List<MembershipEntry> members; string memDetail;
            // A failed membership read returns null without a negative-cache entry, so the next
            // call tries again.
            if (!ProjectMembership.TryGet(out members, out memDetail)) return null;
            List<string> candidates = new List<string>();
            // A hint that matches no membership leaves no candidates, so the loop is skipped and
            // the id is cached as refused.
            if (!string.IsNullOrEmpty(projectHint)) {
                MembershipEntry e = ProjectMembership.Find(members, projectHint);
                if (e != null) candidates.Add(e.Ref);
            } else {
                foreach (MembershipEntry e in members) {
                    // Without a hint, members are taken in list order, empty refs skipped, up to
                    // the OwnIdleCloseMinutes count.
                    if (candidates.Count >= AgentControlBridge.OwnIdleCloseMinutes) break;
                    if (e != null && e.Ref != "") candidates.Add(e.Ref);
                }
            }
            // The ambient flag covers every capability call in the loop and is restored in
            // finally, even on an exception or an early return.
            bool prev = AgentCapability.AmbientAgentOrigin;
            AgentCapability.AmbientAgentOrigin = true;
            try {
                foreach (string project in candidates) {
                    // Projects whose read capability fails are skipped, and the search goes on
                    // with the next one.
                    AgentCapability.Result r = AgentCapability.ForRead(project);
                    if (!r.Ok) continue;
                    // The server's list of this project's sessions.
                    string list = null;
                    try {
                        Func<string, string, string> t = SessionListFetchForTest;
                        if (t != null) list = t(project, r.Token);
                        else {
                            ApiResponse lr = RemoteApi.GetJson(
                                "/agent/sessions/list.php?site_name=" +
                                Uri.EscapeDataString(ProjectRef.Wire(project)), r.Token, 15000);
                            // Only a 200 answer is used; any other status or an exception leaves
                            // list null, and OwnActiveServerSession then receives null.
                            list = (lr != null && lr.HttpStatus == 200) ? lr.RawBody : null;
                        }
                    } catch { list = null; }
                    string agent, subject, sessionMeta;
                    if (OwnActiveServerSession(list, sid, out agent,
                            out subject, out sessionMeta)) {
                        // The session is alive and belongs to this user: bind
                        // it to its session capability. On failure nothing
                        // is adopted.
                        AgentCapability.Result adopt =
                            AgentCapability.ForSession(project, sid);
                        // A refused session capability stops the search over all remaining
                        // projects, and the id gets the negative-cache entry below.
                        if (!adopt.Ok) {
                            try { FO.Log("AGENTBRIDGE ADOPT_REFUSED sid=" + sid.Substring(0, 12) + " project=" + project + " capability=" + adopt.Error); } catch { } break;
                        }
                        // The server session id serves as both grant ids, and the agent name falls
                        // back to "agent" when the listing gives none.
                        AgentGrant g = AgentGrantStore.RecreateFromPersisted(
                            sid, sid, project,
                            string.IsNullOrEmpty(agent) ? "agent" : agent,
                            AgentControlBridge.EndViaSession, subject ?? "", GetUserId() ?? "",
                            true, true, new List<string>(), new List<string>(),
                            1800, 500, 52428800L, sessionMeta);
                        // A null from the store returns at once, without a negative-cache entry.
                        if (g == null) return null; // store cap
                        g.CanonicalProjectId = adopt.ProjectId ?? ""; // wire identity
                        g.Adopted = true;
                        // The grant is recorded as confirmed by the server now, after the server
                        // listed the session as live.
                        NoteSessionConfirmedByServer(g, DateTime.UtcNow);
                        // A failure to persist does not undo the adoption; the grant is still
                        // returned.
                        try { AgentGrantPersistence.Upsert(g); } catch { }
                        try { FO.Log("AGENTBRIDGE SESSION_ADOPTED sid=" +
                            sid.Substring(0, 12) + " project=" + project +
                            " (live server session of this user, opened on another workstation)"); }
                        catch { }
                        // The adoption reaches the coordination trail once.
                        try { RecordAdoption(project, g); } catch { }
                        return g;
                    }
                }
            } finally {
                AgentCapability.AmbientAgentOrigin = prev;
            }
            // Negative cache: no new attempt for this id for five minutes.
            lock (_adoptNeg) _adoptNeg[sid] = DateTime.UtcNow.AddSeconds(300);
            // Every path that reaches here, including a refused session capability, blocks further
            // attempts for this id for 300 seconds.
            return null;
        }
    }
}
