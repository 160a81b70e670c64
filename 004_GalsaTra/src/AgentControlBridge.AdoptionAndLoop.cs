/*
 * Decides whether a local agent may continue a server work session, builds the JSON replies the
 * bridge returns, and runs the request loop of the local HTTP listener. AdoptForMcp validates the
 * session id and looks for a local grant holding it. It refuses a live grant that was not adopted,
 * and otherwise reuses or fetches an adopted grant; LocalHolderByPeerRef and LiveLocalHolderOf
 * scan the same live-grant snapshot. OpenKeyFor and OpenKeyDone share the locked _openKeys
 * table: a key is handed out before an open attempt and dropped once the attempt is done. Loop
 * hands each request to the thread pool, clears per-request ambient flags afterwards, and lets at
 * most one background sweep run at a time through _sweepRunning.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;

namespace GalsaTra
{
    internal static partial class AgentControlBridge
    {
        /// <summary>
        /// Returns a JSON body and sets code to 200 on success, 400 for a malformed id, 409 when
        /// another local agent holds the session, and 404 when no live session results.
        /// </summary>
        internal static string AdoptForMcp(string sid, string projectHint, out int code)
        {
            code = 200;
            // The id must be exactly "agt_" followed by 32 lowercase hex digits, so uppercase hex
            // or surrounding spaces fail with 400 before any store lookup.
            if (string.IsNullOrEmpty(sid) || !Regex.IsMatch(sid, "^agt_[0-9a-f]{32}$")) { code = 400; return "{\"ok\":false,\"error\":\"BAD_SESSION_ID\",\"reason\":\"grant_id must be a server session id (agt_ + 32 hex).\"}"; }
            AgentGrant g = AgentGrantStore.Get(sid);
            // No local grant under that id: a live local grant may still carry it as its server session id.
            if (g == null)
            {
                try { foreach (AgentGrant d in AgentGrantStore.SnapshotLiveCloudGrants()) if (string.Equals(d.CloudGrantId, sid, StringComparison.Ordinal)) { g = d; break; } } catch { }
            }
            // A live grant this PC opened itself, not by adoption, belongs to another agent and is
            // never handed out; only grants marked Adopted may be returned again.
            if (g != null && g.IsLive && !g.Adopted) { code = 409; return "{\"ok\":false,\"error\":\"SESSION_HELD_BY_ANOTHER_AGENT\",\"reason\":\"That session was opened on this PC by another agent. A session identity is never borrowed: call open_project to get your own grant_id.\"}"; }
            // An already adopted live grant is reused without asking the server again; a missing
            // or dead local grant falls through to TryAdoptServerSession with the project hint.
            AgentGrant ns = g != null && g.IsLive && g.Adopted ? g : TryAdoptServerSession(sid, projectHint);
            if (ns == null || !ns.IsLive) { code = 404; return "{\"ok\":false,\"error\":\"NO_SESSION_FOR_GRANT\",\"reason\":\"The GalsaTra server has no ACTIVE session of yours with that id (checked on the server). Call open_project for a new session.\"}"; }
            // grant_id and server_session_id can differ when the grant was found through its
            // CloudGrantId rather than its own id.
            return "{\"ok\":true,\"adopted\":true,\"grant_id\":\"" + JEsc(ns.GrantId) + "\",\"server_session_id\":\"" + JEsc(ns.CloudGrantId) + "\",\"project\":\"" + JEsc(ns.ProjectId) + "\"}";
        }
        /// <summary>
        /// Test hook: empties _adoptNeg under its own lock and drops any injected session-list
        /// fetch.
        /// </summary>
        internal static void ResetAdoptionForTest()
        {
            lock (_adoptNeg) _adoptNeg.Clear();
            SessionListFetchForTest = null;
        }
        internal static string OpenKeyFor(string fromChild, string project, string label, string runtime, string objective, string mode, DateTime now)
        {
            // A key that is already 32 lowercase hex characters is returned unchanged, so an
            // attempt that already holds a key keeps it across retries.
            if (Regex.IsMatch(fromChild ?? "", "^[0-9a-f]{32}$")) return fromChild;
            // The same project, label, runtime, objective and mode reuse one key for 10 minutes.
            string id = (project ?? "").Trim().ToLowerInvariant() + "\n" + label + "\n" + runtime + "\n" + objective + "\n" + ((mode ?? "").Trim().ToLowerInvariant() == "talk" ? "talk" : "work");
            lock (_openKeys)
            {
                OpenKey e;
                // A hit within 10 minutes, 10.0 included, moves At to now, so steady retries keep
                // the same key alive indefinitely.
                if (_openKeys.TryGetValue(id, out e) && (now - e.At).TotalMinutes <= 10.0) { e.At = now; return e.Key; }
                // Once the table holds more than 200 entries it is emptied entirely, so every
                // pending attempt loses its key rather than only the oldest.
                if (_openKeys.Count > 200) _openKeys.Clear();
                byte[] b = new byte[16]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(b); }
                // 16 random bytes become 32 lowercase hex characters, the same form that the first
                // check passes straight through.
                e = new OpenKey { Key = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(), At = now };
                _openKeys[id] = e;
                return e.Key;
            }
        }
        /// <summary>
        /// Removes the entry that holds this key value; a null, empty or unknown key changes
        /// nothing.
        /// </summary>
        internal static void OpenKeyDone(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_openKeys)
            {
                string rm = null;
                foreach (KeyValuePair<string, OpenKey> kv in _openKeys) if (kv.Value.Key == key) { rm = kv.Key; break; }
                if (rm != null) _openKeys.Remove(rm);
            }
        }
        internal static void ResetOpenKeysForTest() { lock (_openKeys) _openKeys.Clear(); }
        /// <summary>
        /// hs == 0 means the server gave no answer in time; withKey says whether re-sending with
        /// the same open key will be recognised as the same attempt.
        /// </summary>
        internal static string TransientOpenJson(int hs, bool withKey)
        {
            string msg = "GalsaTra cloud was momentarily throttled/contended reserving this project's turn — TRANSIENT. WAIT retry_after_seconds, THEN re-send the SAME request_grant (do NOT tight-loop, do NOT use direct FTP). Reads stay available.";
            if (hs == 0) msg += " The server did not answer in time: it may have opened the session anyway.";
            msg += withKey ? " Re-sending the SAME open_project from this conversation gets you that same session if it was opened (GalsaTra recognises the attempt), never a second one." : " If a session of yours with this objective then shows up as opened_only with 0 operations, it is the one this attempt opened: close it with finish_session close_unused_session (its session_ref), or leave it - it ends by itself.";
            // retry_after_seconds is always 15, and same_attempt_recognised appears only when
            // withKey is true.
            return "{\"ok\":false,\"error\":\"DENY_CLOUD_UNREACHABLE_FOR_WRITE\",\"reason\":\"" + JEsc(msg) + "\",\"retry_after_seconds\":15,\"transient\":true" + (withKey ? ",\"same_attempt_recognised\":true" : "") + "}";
        }
        // First 16 hex of a sha256 over the server session id.
        internal static string PeerRef(string serverSessionId)
        {
            // An empty id gives an empty ref, which LocalHolderByPeerRef never matches.
            if (string.IsNullOrEmpty(serverSessionId)) return "";
            // The fixed prefix makes the ref differ from a plain sha256 of the id; the result is
            // "peer_" plus 16 hex characters, 21 in all.
            using (SHA256 h = SHA256.Create()) return "peer_" + BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes("galsatra-peer-session|" + serverSessionId))).Replace("-", "").ToLowerInvariant().Substring(0, 16);
        }
        /// <summary>
        /// Only non-adopted live grants count; a failing snapshot gives null, the same as no match.
        /// </summary>
        internal static AgentGrant LocalHolderByPeerRef(string peerRef)
        {
            if (string.IsNullOrEmpty(peerRef)) return null;
            try { foreach (AgentGrant g in AgentGrantStore.SnapshotLiveCloudGrants()) if (!g.Adopted && PeerRef(g.CloudGrantId) == peerRef) return g; } catch { }
            return null;
        }
        /// <summary>
        /// minutesAgo is placed into the escaped reason text exactly as given.
        /// </summary>
        internal static string CloseUnusedInUseJson(int minutesAgo)
        {
            return "{\"ok\":false,\"error\":\"ERR_SESSION_IN_USE\",\"code\":\"ERR_SESSION_IN_USE\",\"reason\":\"" + JEsc("An agent on this PC made a call through that session " + minutesAgo + " minute(s) ago: it may be another conversation of yours that is working. Nothing was closed. Try again later, or leave it: it ends by itself.") + "\"}";
        }
        /// <summary>
        /// Finds a non-adopted live grant that carries sid as its server session id, skipping a
        /// grant whose own local id equals sid; a failing snapshot gives null.
        /// </summary>
        internal static AgentGrant LiveLocalHolderOf(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return null;
            try
            {
                foreach (AgentGrant g in AgentGrantStore.SnapshotLiveCloudGrants())
                    if (!g.Adopted && string.Equals(g.CloudGrantId, sid, StringComparison.Ordinal) && !string.Equals(g.GrantId, sid, StringComparison.Ordinal)) return g;
            }
            catch { }
            return null;
        }
        internal static bool OwnActiveServerSession(string raw, string sid, out string label, out string objective, out string expires)
        {
            // The outputs are always assigned, so on a false result the caller reads empty
            // strings.
            label = ""; objective = ""; expires = "";
            if (string.IsNullOrEmpty(raw) || string.IsNullOrEmpty(sid) || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0) return false;
            // AllObjects lists inner objects before the outer ones that close after them, so the
            // innermost object carrying this grant_id is checked first.
            foreach (string o in AllObjects(raw))
            {
                if (JStr(o, "grant_id") != sid) continue;
                // Only mine:true and status active counts.
                if (!JTrue(o, "mine")) return false;
                if (JStr(o, "status") != "active") return false;
                label = JStr(o, "actor_label"); objective = JStr(o, "objective"); expires = JStr(o, "expires_at_utc");
                return true;
            }
            return false;
        }
        // JSON objects in raw, nested ones included, found by a depth-aware scanner.
        static List<string> AllObjects(string raw)
        {
            List<string> list = new List<string>(); Stack<int> stack = new Stack<int>();
            bool inStr = false, esc = false;
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                // Braces inside string values are skipped, and a backslash consumes the next
                // character, so \" does not end the string.
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                // A '}' with no open '{' is ignored and an unclosed '{' is never added, so
                // truncated input yields only its complete objects.
                if (c == '{') stack.Push(i);
                else if (c == '}' && stack.Count > 0) { int s = stack.Pop(); list.Add(raw.Substring(s, i - s + 1)); }
            }
            return list;
        }
        static void RecordAdoption(string proj, AgentGrant g)
        {
            // Nothing is sent when offline for tests or when no event token exists for this
            // project and server session.
            if (OfflineForTest) return;
            string tok = EventToken(proj, g.CloudGrantId);
            if (string.IsNullOrEmpty(tok)) return;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(proj, g))).Append("\",\"events\":[{");
            // Each call creates a new event id, so repeated adoptions post separate events.
            sb.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
            sb.Append("\"category\":\"grant\",\"event_type\":\"agent_session_adopted\",");
            sb.Append("\"actor\":\"").Append(JEsc(GetAuthor())).Append("\",");
            sb.Append("\"agent_id\":\"").Append(JEsc(g.AgentLabel ?? "agent")).Append("\",");
            sb.Append("\"source\":\"agent_grant\",\"operation\":\"session\",");
            sb.Append("\"decision\":\"session continued on another workstation of the same user\"");
            sb.Append("}]}");
            RemoteApi.PostJson("/coord/events/append.php", sb.ToString(), tok, 8000);
        }
        static string HintFromBody(string body)
        {
            // Takes the first non-empty field of project_name, project_id and site_name, and
            // yields "" when none is set.
            string hint = JStr(body, "project_name");
            if (hint == "") hint = JStr(body, "project_id");
            if (hint == "") hint = JStr(body, "site_name");
            return hint;
        }
        static void Loop()
        {
            while (_running && _listener != null)
            {
                HttpListenerContext ctx = null;
                // A failed accept after stopping ends the loop; while running, it just waits for
                // the next request.
                try { ctx = _listener.GetContext(); } catch { if (!_running) break; continue; }
                // The lambda captures its own copy of the context for this request.
                HttpListenerContext c = ctx;
                bool queued = false;
                // The finally clears AmbientAgentOrigin and the cut-at-wake state, so they cannot
                // carry over to the next request run on the same pool thread.
                try { queued = ThreadPool.QueueUserWorkItem((object o) => { try { Handle(c); } catch (Exception e) { try { FO.Log("AGENTBRIDGE handler err: " + e.Message); } catch { } } finally { try { AgentCapability.AmbientAgentOrigin = false; } catch { } try { RemoteApi.AmbientCutAtWake = false; RemoteApi.LastCutAtWake = null; } catch { } } }); }
                catch (Exception e) { try { FO.Log("AGENTBRIDGE queue err: " + e.Message); } catch { } }
                // If queuing failed, the request runs inline on the listener thread, and no
                // further requests are accepted until it finishes.
                if (!queued)
                {
                    try { Handle(c); } catch (Exception e) { try { FO.Log("AGENTBRIDGE handler err(inline): " + e.Message); } catch { } } finally { try { AgentCapability.AmbientAgentOrigin = false; } catch { } try { RemoteApi.AmbientCutAtWake = false; RemoteApi.LastCutAtWake = null; } catch { } }
                }
                // The 0→1 exchange lets only one sweep run at a time; if queuing fails the flag
                // goes back to 0, so a later request can start one.
                if (Interlocked.CompareExchange(ref _sweepRunning, 1, 0) == 0)
                {
                    bool started = false;
                    try { started = ThreadPool.QueueUserWorkItem((object o) => SweepOnce()); } catch { }
                    if (!started) Interlocked.Exchange(ref _sweepRunning, 0);
                }
            }
        }
        static void SweepOnce()
        {
            // Each step has its own try, so a failing expiry sweep still lets proxy reaping run,
            // and the finally always releases the sweep flag.
            try { AgentGrantStore.SweepExpired(); } catch { }
            try { ReapDeadProxies(); } catch { }
            finally { Interlocked.Exchange(ref _sweepRunning, 0); }
        }
    }
}
