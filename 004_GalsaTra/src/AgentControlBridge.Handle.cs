/*
 * The request dispatcher of the loopback bridge and the small pieces the other parts of the bridge
 * call and no part held. Handle answers only loopback callers that present this run's control
 * token (Authorization: Bearer <control_token>, the scheme the discovery file announces), reads the
 * body once, then routes: /mcp/ping, /mcp/projects (the account's memberships), /mcp/workload/session
 * (the work-session channel) and /mcp/bridge/<name>: adopt_session, detach, activity, project_check and
 * the session-free reads (list_dir, read_batch, stat_batch), then the relay routes of
 * AgentControlBridge.Routes.cs; a name no handler serves is a 404.
 * The listener helpers bind 127.0.0.1 on the previous run's port or a free one; the grant helpers
 * keep the cloud's hard deadline per grant and slide a grant's expiry from a heartbeat answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    internal static partial class AgentControlBridge
    {
        // ---- JSON text helpers shared with the agent server -----------------------------
        static string JStr(string j, string key) { return AgentMcpServer.JStr(j, key); }
        static int JInt(string j, string key, int def) { return AgentMcpServer.JInt(j, key, def); }
        static int JIntS(string j, string key, int def) { return AgentMcpServer.JIntS(j, key, def); }
        static string ExtractJsonArray(string j, string key) { return AgentMcpServer.ExtractJsonArrayForWr(j, key); }

        /// <summary>The string items of the array under key (non-strings skipped).</summary>
        static List<string> JArr(string j, string key)
        {
            var list = new List<string>();
            var arr = MiniJson.Parse(ExtractJsonArray(j ?? "", key) ?? "") as List<object>;
            if (arr != null) foreach (object o in arr) if (o is string s) list.Add(s);
            return list;
        }

        // ---- listener ----------------------------------------------------------------------

        /// <summary>A fresh control token: 32 random bytes as lowercase hex.</summary>
        static string NewToken()
        {
            byte[] b = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>The file that keeps the bridge's last port, beside the discovery file.</summary>
        static string PortFile
        {
            get
            {
                string ctrl = McpCtrlPath();
                string dir = Path.GetDirectoryName(ctrl);
                return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, ".mcp_ctrl.port");
            }
        }

        /// <summary>The previous run's port, or 0.</summary>
        static int ReadPersistedPort()
        {
            try
            {
                string pf = PortFile;
                if (!File.Exists(pf)) return 0;
                int p;
                return int.TryParse((File.ReadAllText(pf) ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out p) && p > 0 && p < 65536 ? p : 0;
            }
            catch { return 0; }
        }

        /// <summary>A loopback port nobody listens on right now.</summary>
        static int FreeLoopbackPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            try { l.Start(); return ((IPEndPoint)l.LocalEndpoint).Port; }
            finally { try { l.Stop(); } catch { } }
        }

        /// <summary>Starts the listener on 127.0.0.1:port; false when the port cannot be bound.</summary>
        static bool TryBindListener(int port)
        {
            if (port <= 0) return false;
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            try { l.Start(); }
            catch (Exception e)
            {
                try { l.Close(); } catch { }
                try { FO.Log("AGENTBRIDGE bind " + port + " failed: " + e.Message); } catch { }
                return false;
            }
            _listener = l;
            _port = port;
            return true;
        }

        // ---- request dispatcher ------------------------------------------------------------

        const string UnauthorizedJson = "{\"ok\":false,\"error\":\"UNAUTHORIZED\",\"reason\":\"missing or invalid control token: send 'Authorization: Bearer <control_token>' from .mcp_ctrl.json (it changes at every GalsaTra start).\"}";

        /// <summary>One HTTP request of the bridge.</summary>
        static void Handle(HttpListenerContext ctx)
        {
            HttpListenerRequest rq = ctx.Request;
            _reqCorr = Guid.NewGuid().ToString("N").Substring(0, 12);
            _reqMethod = rq.HttpMethod;
            _reqPath = rq.Url != null ? rq.Url.AbsolutePath : "";
            _reqGrant = null;
            _reqBody = null;
            _wantsCombined = false;

            // Loopback only, whatever the listener prefix: nothing else may reach the bridge.
            if (rq.RemoteEndPoint == null || !IPAddress.IsLoopback(rq.RemoteEndPoint.Address))
            {
                Respond(ctx, 403, "{\"ok\":false,\"error\":\"FORBIDDEN\",\"reason\":\"loopback only\"}");
                return;
            }
            string auth = rq.Headers["Authorization"] ?? "";
            string tok = _controlToken ?? "";
            if (tok.Length == 0 || !FixedEquals(auth.Trim(), "Bearer " + tok))
            {
                Respond(ctx, 401, UnauthorizedJson);
                return;
            }

            string body = "";
            if (rq.HasEntityBody)
            {
                using (var rd = new StreamReader(rq.InputStream, rq.ContentEncoding ?? Encoding.UTF8)) body = rd.ReadToEnd();
            }
            _reqBody = body;
            try { NoteOldToolsRequest(rq); } catch { }

            string path = _reqPath ?? "";
            string query = rq.Url != null ? rq.Url.Query ?? "" : "";

            if (path == "/mcp/ping")
            {
                Respond(ctx, 200, "{\"ok\":true,\"pong\":true,\"port\":" + _port + ",\"version\":\"" + JEsc(BuildVersion()) + "\"}");
                return;
            }
            if (path == "/mcp/projects")
            {
                List<MembershipEntry> list; string detail;
                if (!ProjectMembership.TryGet(out list, out detail))
                {
                    if (detail == "NOT_SIGNED_IN") Respond(ctx, 401, NO_SESSION_JSON);
                    else Respond(ctx, SleptStatus, MEMBERSHIP_UNAVAILABLE_JSON);
                    return;
                }
                bool inboxOk = true;
                if (list != null) foreach (MembershipEntry e in list) if (e != null && e.SynState == "unavailable") { inboxOk = false; break; }
                string json = WithInboxNote(BuildProjectsJson(list), inboxOk);
                if (QueryFlag(query, "coworking")) json = WithCoworking(json);
                Respond(ctx, 200, json);
                return;
            }
            if (path == CoreWorkloadChannel.BridgePath)
            {
                int pid = -1;
                try { pid = CallerPidOf(rq); } catch { }
                Respond2(ctx, CoreWorkloadChannel.HandleBridgeRequest(rq.HttpMethod, body, pid));
                return;
            }
            if (path.StartsWith("/mcp/bridge/", StringComparison.Ordinal))
            {
                string name = path.Substring("/mcp/bridge/".Length);
                if (name == "adopt_session")
                {
                    int code;
                    string ans = AdoptForMcp(JStr(body, "grant_id"), HintFromBody(body), out code);
                    Respond(ctx, code, ans);
                    return;
                }
                if (name == "detach")
                {
                    // The MCP process of the conversation that opened the grant is ending: the grant
                    // is released, so the conversation's next process may take it again (adopt_session).
                    AgentGrant g = AgentGrantStore.Get(JStr(body, "grant_id"));
                    if (g != null) g.Adopted = true;
                    Respond(ctx, 200, "{\"ok\":true,\"detached\":" + (g != null ? "true" : "false") + "}");
                    return;
                }
                if (name == "activity")
                {
                    string site = HintFromBody(body);
                    MembershipEntry m = ResolveMember(ctx, site);
                    if (m == null) return;
                    string bearer = GetBearer();
                    if (string.IsNullOrEmpty(bearer)) { Respond(ctx, 401, NO_SESSION_JSON); return; }
                    Respond2(ctx, ProjectActivityRelay(bearer, m.Ref, body));
                    return;
                }
                if (name == "project_check")
                {
                    int code; MembershipEntry m;
                    string refused = MemberCheck(QueryValue(query, "name"), out code, out m);
                    Respond(ctx, code, refused ?? "{\"ok\":true,\"name\":\"" + JEsc(m.Ref) + "\",\"project_id\":\"" + JEsc(m.ProjectId) + "\"}");
                    return;
                }
                if (name == "list_dir" || name == "read_batch" || name == "stat_batch")
                {
                    ReadRelay(ctx, name, body);
                    return;
                }
                if (HandleRelayRoute(ctx, name, body)) return;
                Respond(ctx, 404, "{\"ok\":false,\"error\":\"UNKNOWN_ROUTE\",\"reason\":\"" + JEsc("this GalsaTra has no bridge route '" + name + "'") + "\"}");
                return;
            }
            Respond(ctx, 404, "{\"ok\":false,\"error\":\"UNKNOWN_PATH\",\"reason\":\"" + JEsc("unknown path " + path) + "\"}");
        }

        /// <summary>The reads a project answers without a session: list_dir (LIST), read_many
        /// (RETR_BATCH) and stat_many (STAT_BATCH). The project is the live grant's, else the one
        /// the body names; every path must stay inside the project; the capability is the
        /// session's when the grant has one, else the read capability.</summary>
        static void ReadRelay(HttpListenerContext ctx, string name, string body)
        {
            var paths = new List<string>();
            if (name == "list_dir") paths.Add(JStr(body, "path") == "" ? "/" : JStr(body, "path"));
            else
            {
                var arr = MiniJson.Parse(ExtractJsonArray(body, "paths") ?? "") as List<object>;
                if (arr != null)
                    foreach (object o in arr)
                    {
                        if (o is string s) paths.Add(s);
                        else if (o is Dictionary<string, object> d) paths.Add(MiniJson.Str(d, "path"));
                    }
                if (paths.Count == 0)
                {
                    Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PATHS\",\"reason\":\"paths[] names no file: nothing was read\"}");
                    return;
                }
            }
            string proj = ResolveReadProject(ctx, body, "read", paths[0]);
            if (proj == null) return;
            foreach (string p in paths)
                if (AgentAuthorizationCore.ReadPathAllowedRel(p) == null)
                {
                    Respond(ctx, 403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"path\":\"" + JEsc(p) + "\",\"reason\":\"path escapes the project root, or is a .sync / .galsatra control file: nothing was read\"}");
                    return;
                }
            AgentGrant g = ResolveSessionGrant(JStr(body, "grant_id"));
            AgentCapability.Result cap = g != null && g.IsLive && !string.IsNullOrEmpty(g.CloudGrantId)
                ? AgentCapability.ForSession(g.ProjectId, g.CloudGrantId)
                : AgentCapability.ForRead(proj);
            if (cap == null || !cap.Ok)
            {
                int cc;
                string refused = CapFailJson(cap, proj, out cc);
                Respond(ctx, cc, refused);
                return;
            }
            if (name == "list_dir")
            {
                AgentExecutorClient.ListResult lr = AgentExecutorClient.List(cap.Token, proj, paths[0]);
                if (!lr.Ok)
                {
                    Respond(ctx, lr.Error == "transport" ? SleptStatus : (lr.HttpStatus >= 400 ? lr.HttpStatus : 502), "{\"ok\":false,\"error\":\"" + JEsc(lr.Error) + "\",\"path\":\"" + JEsc(paths[0]) + "\"}");
                    return;
                }
                var sb = new StringBuilder("{\"ok\":true,\"project\":\"" + JEsc(proj) + "\",\"path\":\"" + JEsc(paths[0]) + "\",\"entries\":[");
                for (int i = 0; i < lr.Entries.Count; i++) sb.Append(i > 0 ? "," : "").Append(MiniJson.Q(lr.Entries[i]));
                Respond(ctx, 200, sb.Append("]}").ToString());
                return;
            }
            string pathsArr = ExtractJsonArray(body, "paths");
            AgentExecutorClient.BatchResult r = name == "read_batch"
                ? AgentExecutorClient.ReadBatch(cap.Token, proj, pathsArr, JStr(body, "encoding"), JInt(body, "max_inline_bytes", 0), 0, JInt(body, "max_line_len", 0))
                : AgentExecutorClient.StatBatch(cap.Token, proj, pathsArr, JTrue(body, "want_sha256"));
            if (r.Ok) { Respond(ctx, 200, r.RawData); return; }
            int code = r.Error == "transport" ? SleptStatus : (r.HttpStatus >= 400 ? r.HttpStatus : 502);
            Respond(ctx, code, LooksJson(r.RawData) ? r.RawData : "{\"ok\":false,\"error\":\"" + JEsc(r.Error) + "\"}");
        }

        /// <summary>Constant-time comparison of two header values.</summary>
        static bool FixedEquals(string a, string b)
        {
            byte[] x = Encoding.UTF8.GetBytes(a ?? ""), y = Encoding.UTF8.GetBytes(b ?? "");
            return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
        }

        static string QueryValue(string query, string key)
        {
            string q = (query ?? "").TrimStart('?');
            foreach (string part in q.Split('&'))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                if (Uri.UnescapeDataString(k) == key) return eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
            }
            return "";
        }

        static bool QueryFlag(string query, string key)
        {
            string v = QueryValue(query, key);
            return v == "1" || v == "true";
        }

        // ---- grants and deadlines ----------------------------------------------------------

        /// <summary>The expiry after a heartbeat: the cloud's expires_at_utc when it sends one,
        /// else now plus the grant's ttl; never past the grant's hard deadline.</summary>
        static DateTime SlidExpiry(string raw, int ttlSeconds, DateTime nowUtc)
        {
            DateTime exp;
            string s = JStr(raw ?? "", "expires_at_utc");
            if (s == "" || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp))
                exp = nowUtc.AddSeconds(ttlSeconds > 0 ? ttlSeconds : SessionIdleLimitSeconds);
            return exp;
        }

        /// <summary>Records the cloud's hard deadline of a grant from an answer (hard_expires_at_utc).</summary>
        static void NoteHardDeadline(string grantId, string raw)
        {
            if (string.IsNullOrEmpty(grantId)) return;
            string s = JStr(raw ?? "", "hard_expires_at_utc");
            DateTime hd;
            if (s == "" || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out hd)) return;
            lock (_hardDeadline) { if (_hardDeadline.Count > 2000) _hardDeadline.Clear(); _hardDeadline[grantId] = hd; }
        }

        /// <summary>The recorded hard deadline of a grant, or MinValue.</summary>
        static DateTime HardDeadlineOf(string grantId)
        {
            if (string.IsNullOrEmpty(grantId)) return DateTime.MinValue;
            lock (_hardDeadline) { DateTime d; return _hardDeadline.TryGetValue(grantId, out d) ? d : DateTime.MinValue; }
        }

        /// <summary>True when the expiry is the hard deadline itself (it can no longer slide).</summary>
        static bool AtHardCap(DateTime expiresUtc, DateTime hardDeadlineUtc)
        {
            return hardDeadlineUtc != DateTime.MinValue && expiresUtc >= hardDeadlineUtc.AddSeconds(-1);
        }

        /// <summary>A prompt heartbeat for a grant whose expiry is near: at most one per
        /// PromptBeatMinGapSeconds, so an agent that keeps calling keeps its session.</summary>
        static void PromptBeatIfNear(AgentGrant g)
        {
            if (g == null || !g.IsLive || string.IsNullOrEmpty(g.CloudGrantId)) return;
            DateTime now = DateTime.UtcNow;
            if ((g.ExpiresUtc - now).TotalSeconds > PromptBeatBelowSeconds) return;
            PromptBeatState st;
            lock (_promptBeat)
            {
                if (_promptBeat.TryGetValue(g.GrantId, out st) && (now - st.At).TotalSeconds < PromptBeatMinGapSeconds) return;
                st = new PromptBeatState { At = now };
                _promptBeat[g.GrantId] = st;
            }
            AgentExecutorClient.BatchResult r;
            var hook = PromptBeatHookForTest;
            if (hook != null) r = hook(g);
            else
            {
                var cap = AgentCapability.ForSession(g.ProjectId, g.CloudGrantId);
                if (!cap.Ok) { st.Outcome = cap.Error ?? "no_capability"; return; }
                r = AgentExecutorClient.HeartbeatSession(cap.Token, g.ProjectId, g.CloudGrantId, 0);
            }
            st.Raw = r != null ? r.RawData ?? "" : "";
            if (r != null && r.Ok && (st.Raw.IndexOf("\"extended\":false", StringComparison.Ordinal) < 0))
            {
                st.Outcome = "extended";
                try { g.ExpiresUtc = SlidExpiry(r.RawData, g.TtlSeconds, now); AgentGrantPersistence.Upsert(g); } catch { }
                NoteHardDeadline(g.GrantId, r.RawData);
                NoteServerCheck(g.GrantId, "verified", now);
            }
            else st.Outcome = r == null ? "no_answer" : (r.Error ?? "refused");
        }

        /// <summary>An error answer with grant_state added as its last member.</summary>
        static string WithGrantState(string state, string json)
        {
            string j = (json ?? "").TrimEnd();
            if (!j.EndsWith("}", StringComparison.Ordinal)) return json;
            return j.Substring(0, j.Length - 1) + ",\"grant_state\":\"" + JEsc(state) + "\"}";
        }

        /// <summary>Why a read named only a grant that cannot be used now.</summary>
        static string StaleGrantReadReason(string grantState)
        {
            if (grantState == "transient")
                return "re-validating your session with the cloud after a GalsaTra restart; the cloud is momentarily unreachable - retry the SAME call in a few seconds. Reads also work with project_name alone.";
            return "this grant_id matches no live session on this PC, so GalsaTra cannot tell which project to read. Reads need no session: pass project_name (or site_name) plus path.";
        }

        /// <summary>The answer to a read that named only an ended session.</summary>
        static string ReadGrantEndedJson()
        {
            return WithGrantState("ended", "{\"ok\":false,\"error\":\"NO_LIVE_GRANT\",\"reason\":\"" + JEsc("the session of this grant_id has ended. Reads need no session: pass project_name (or site_name) plus path; open_project again to write.") + "\"}");
        }

        // ---- old tools callers ---------------------------------------------------------------

        /// <summary>This build's version, cached.</summary>
        static string BuildVersion()
        {
            string v = _buildVersion;
            if (v != null) return v;
            try { v = Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { v = "0"; }
            _buildVersion = v;
            return v;
        }

        /// <summary>The pid of the process that made a request (the owner of its TCP endpoint), or -1.</summary>
        static int CallerPidOf(HttpListenerRequest rq)
        {
            IPEndPoint ep = null;
            try { ep = rq != null ? rq.RemoteEndPoint : null; } catch { }
            if (ep == null) return -1;
            var hook = CallerPidHookForTest;
            if (hook != null) return hook(ep);
            try { int pid = Platform.Ports.OwnerPidOfLocalEndpoint(ep); return pid > 0 ? pid : -1; }
            catch { return -1; }
        }

        /// <summary>Records (under _oldTools's lock) a caller running an older tools build.</summary>
        static void OldToolsEntry(int pid, string ver, DateTime now)
        {
            string key = pid.ToString(CultureInfo.InvariantCulture) + "|" + ver;
            OldToolsCaller c;
            if (!_oldTools.TryGetValue(key, out c))
            {
                if (_oldTools.Count > 500) _oldTools.Clear();
                c = new OldToolsCaller { Pid = pid, Version = ver, FirstUtc = now, ToldUtc = DateTime.MinValue };
                _oldTools[key] = c;
            }
            c.LastUtc = now;
        }

        /// <summary>An open_project from an old-tools caller: true when it was already told the full
        /// notice (so the short one is enough); the first time records that it is told now.</summary>
        static bool NoteOldToolsOpen(int pid, string ver, string runtime, string project, DateTime nowUtc)
        {
            lock (_oldTools)
            {
                OldToolsEntry(pid, ver, nowUtc);
                OldToolsCaller c = _oldTools[pid.ToString(CultureInfo.InvariantCulture) + "|" + ver];
                c.Opens++;
                if (!string.IsNullOrEmpty(runtime)) c.Runtime = runtime;
                if (!string.IsNullOrEmpty(project)) c.Project = project;
                if (c.ToldFull) return true;
                c.ToldFull = true;
                c.ToldUtc = nowUtc;
                return false;
            }
        }

        /// <summary>When an old-tools caller was told the full notice (MinValue if never).</summary>
        static DateTime OldToolsToldUtc(int pid, string ver)
        {
            lock (_oldTools)
            {
                OldToolsCaller c;
                return _oldTools.TryGetValue(pid.ToString(CultureInfo.InvariantCulture) + "|" + ver, out c) ? c.ToldUtc : DateTime.MinValue;
            }
        }

        /// <summary>The denied entries as result objects, comma-joined, for the front of results[].</summary>
        static string DeniedResultsFragment(List<string> denied)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < denied.Count; i++)
            {
                if (i > 0) sb.Append(",");
                string d = denied[i] ?? "";
                if (d.StartsWith("{", StringComparison.Ordinal)) sb.Append(d);
                else sb.Append("{\"path\":\"").Append(JEsc(d)).Append("\",\"ok\":false,\"error\":\"DENIED\"}");
            }
            return sb.ToString();
        }
    }
}
