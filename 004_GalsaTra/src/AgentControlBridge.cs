/*
 * Runs a loopback-only HTTP bridge for agents. Start binds a port, preferring the previous run's
 * port, then starts the request loop thread, writes the discovery file, starts the heartbeat timer
 * and subscribes the session-gone and wake handlers. Stop undoes these steps and removes the
 * discovery file only if it still carries this run's token. Grant status answers combine the local
 * grant with a per-grant record of the server's last answer, which counts only while it is fresh.
 * After a sleep, cloud calls that were in flight are cut, and their failed answers are replaced
 * with sleep answers that say whether resending is safe.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace GalsaTra
{
    // Local HTTP-RPC surface for agents that cannot spawn the bundled binary,
    // such as browser and web-host agents. Listens on 127.0.0.1 only.
    internal static partial class AgentControlBridge
    {
        /// <summary>
        /// Null while stopped. Start clears it before binding and Stop closes it and sets it back
        /// to null, so a later Start never reuses a closed listener.
        /// </summary>
        private static HttpListener _listener;
        private static Thread _thread;
        /// <summary>
        /// Volatile because the loop thread and the TaskChannels.BridgePort lambda read it from
        /// other threads. Start sets it to true only after a bind has succeeded.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// Stays 0 until a bind succeeds. The BridgePort lambda reports 0 whenever the bridge is
        /// not running, so a stale port is never handed out after Stop.
        /// </summary>
        private static int _port;

        // Per-thread request context of the current HTTP request (logs only).
        [ThreadStatic] private static string _reqCorr;
        [ThreadStatic] private static string _reqPath;
        [ThreadStatic] private static string _reqMethod;

        // Providers supplied by the host (MainForm): the platform core cannot see login state.
        internal static Func<string> BearerProvider;     // caller's JWT, or null
        internal static Func<string> UserIdProvider;     // decoded DB user id
        internal static Func<string, string> SiteNameResolver; // project_api_uuid -> site (membership miss)
        internal static Func<string> AuthorProvider;     // profile name for exchange-folder author field
        internal static Func<List<KeyValuePair<string, string>>> ProjectFoldersProvider; // (site -> local folder) from the canonical registry

        // Heartbeat of live local grants (first beat after 60 s, then every 300 s).
        private static System.Threading.Timer _hbTimer;
        // Freshness window of a server check for live:true: two heartbeat
        // periods plus slack.
        internal const int ServerCheckMaxAgeSeconds = 660;

        /// <summary>
        /// When non-empty, McpCtrlPath returns this path instead of the platform discovery path, so
        /// the delete-on-stop rule can be exercised against a test file.
        /// </summary>
        internal static string McpCtrlPathOverrideForTest;

        // The ProcessExit handler is installed once per process.
        private static bool _exitHooked;

        // Re-entrancy guard for the 300 s tick: a slow beat must never start
        // a second one over it.
        private static int _hbRunning;

        // Test seam: when set, the timer callback runs this instead of
        // HeartbeatTick, so the lock can be exercised without timer timing.
        internal static Action HeartbeatTickForTest;

        // Whether the wake handler is subscribed to PowerEventTracker.Resumed.
        private static bool _wakeHooked;

        // Status and texts of the answer to a call cut by a sleep.
        internal const int SleptStatus = 503;
        /// <summary>
        /// Every sleep reason built below begins with this same wording, so an agent can recognise
        /// any of them by the opening sentence.
        /// </summary>
        internal const string SleptLead = "the computer was asleep during this call; nothing was confirmed, retry";
        /// <summary>
        /// Appended to the end of every sleep reason, whether or not the call was safe to resend.
        /// </summary>
        private const string SleptAfter = " After a long sleep the session may have ended: if the next call says so, call open_project again.";
        private const string Q1 = "'";

        // Grant of the current HTTP request (ThreadStatic).
        [ThreadStatic] private static AgentGrant _reqGrant;

        // Body of the current HTTP request (ThreadStatic).
        [ThreadStatic] private static string _reqBody;

        // Seam: answers instead of the cloud GET - tests only.
        internal static Func<string> CoworkingFetchForTest;
        /// <summary>
        /// Returned when the Coworking status read fails. It tells the agent that the project list
        /// it already received is complete and only the status part needs a second call.
        /// </summary>
        internal const string CoworkingUnavailable = "The Coworking status could not be read just now: call list_projects with coworking:true again in a moment (the project list above is complete).";
        // Seam: answers a session listing instead of the cloud call - tests only.
        internal static Func<string, string, string> SessionListFetchForTest;

        internal const int OpenKeyWindowMin = 10;
        internal const string SameGrantNote = "CONTINUED with the SAME grant_id: this PC already held this session, so your grant_id, your exchange folder (agent_io) and your connection did not change.";
        internal const int CloseUnusedQuietSec = 600;
        /// <summary>
        /// 900000 ms is 15 minutes and 139000 ms is 139 s. At most six such segments fit in the
        /// budget (834 s), while a seventh would bring it to 973 s.
        /// </summary>
        internal const int DeleteWallBudgetMs = 900000;
        internal const int DeleteSegmentWorstMs = 139000;
        /// <summary>
        /// A fixed refusal body. Its reason tells the agent that writes take the client_grant_id
        /// from open_project and never a server_session_id.
        /// </summary>
        internal const string SessionHeldJson = "{\"ok\":false,\"error\":\"SESSION_HELD_BY_ANOTHER_AGENT\",\"reason\":\"That id is the server_session_id of a live session opened on this PC by an agent - another agent's, unless you passed your own server_session_id. Writes, deletes and finish_session take the client_grant_id that open_project returned to you, never a server_session_id: a session identity is never borrowed. If the session is yours pass your client_grant_id, otherwise call open_project to get your own.\"}";
        private static int _sweepRunning;
        internal const string SynGetNoSessionOldServerJson = "{\"ok\":false,\"error\":\"ERR_SESSION_REQUIRED_BY_SERVER\",\"retryable\":false,\"reason\":\"This GalsaTra server reads a conversation only from a session (a read without a session, with project_name alone, needs a server of 13.2.49.95 or later). Nothing was read: open_project the conversation's project (mode talk is enough), then syndication_get with that grant_id.\"}";
        internal const string SyndicationUnavailableJson = "{\"ok\":false,\"error\":\"ERR_SYNDICATION_UNAVAILABLE\",\"retryable\":false,\"reason\":\"This GalsaTra server does not offer Syndication yet (the endpoint does not exist). Nothing was sent or saved: do not retry; continue your task without it.\"}";
        /// <summary>
        /// 20971520 bytes is 20 MiB and 2097152 is 2 MiB. For a file at the 20 MiB limit, 20971520
        /// / 1500000 rounds up to 14 pieces of at most 1500000 bytes.
        /// </summary>
        internal const int AttachmentChunkBytes = 1500000;
        internal const long AttachmentMaxBytes = 20971520L;
        internal const int AttachmentMaxFiles = 10;
        internal const long AttachmentTextMaxBytes = 2097152L;
        internal const string AttachmentAsTextUnsupportedJson = "{\"ok\":false,\"error\":\"ERR_AS_TEXT_UNSUPPORTED\",\"retryable\":false,\"reason\":\"This GalsaTra server does not take attachments as text yet (source_as_text needs a server of 13.2.49.95 or later): nothing was uploaded as text and NOTHING was posted. Send the message without source_as_text, and quote the part of the code that matters in the message, or say where it is in the project.\"}";
        internal const string AttachmentsUnavailableJson = "{\"ok\":false,\"error\":\"ERR_ATTACHMENTS_UNAVAILABLE\",\"retryable\":false,\"reason\":\"This GalsaTra server has no attachments yet (the attachment endpoints do not exist). Nothing was uploaded, posted or downloaded: do not retry. Without attachments, say in the message what the file holds, or where it is in the project.\"}";
        internal const string NeedsReplyPath = "/agent/sessions/needs_reply.php";
        internal static Func<string, string, string> NeedsReplyFetchForTest;
        internal const int OwnIdleCloseMinutes = 30;
        internal const string EndViaSession = "session";
        internal const string EndViaOpen = "open";
        internal const string EndViaOpenAfterRefusal = "open_after_refusal";
        internal const string EndResentNote = "The GalsaTra server no longer accepted this session's own credential: the session had already ended on the server (closed by an earlier attempt whose answer did not come back, closed by an earlier finish_session, or expired). This PC sent the END again with the project's opening capability, which can close only your own sessions; the outcome above is the server's answer to that second send.";
        internal static Action<int> EndRetrySleepForTest;
        internal const int FeedbackKeptBytes = 4096;
        internal const int FeedbackSentChars = 8000;
        internal static Func<string, string> ChildToolsHookForTest;
        internal static Func<string> ReconnectVersionHookForTest;
        internal const string GrepSingleFileHint = "A single file: narrowing the search will not help. Most likely a transient error of the GalsaTra server (retry once), or the regex hit an engine limit on a long line (try regex:false with a literal, or a simpler pattern).";
        [ThreadStatic] private static bool _wantsCombined;
        /// <summary>
        /// 2700 s is 45 minutes, 600 s is 10 minutes and 60 s is one minute.
        /// </summary>
        internal const int SessionIdleLimitSeconds = 2700;
        internal const int PromptBeatBelowSeconds = 600;
        internal const int PromptBeatMinGapSeconds = 60;
        internal const int KeepAliveReuseSeconds = 5;
        internal static Func<AgentGrant, AgentExecutorClient.BatchResult> PromptBeatHookForTest;
        internal const string HardCapNote = "Absolute deadline: it cannot be extended; finish_session, then open_project for a new session. (The inactivity window still starts again with every call, but the session ends at hard_expires_at_utc whatever you do.)";
        private static string _buildVersion;
        internal static Func<IPEndPoint, int> CallerPidHookForTest;
        internal static Func<int, bool> PidAliveHookForTest;
        internal static Func<AgentGrant, int, string, AgentExecutorClient.BatchResult> PromptBeatWaitHookForTest;

        /// <summary>
        /// On a child task channel (TaskChannels.Current set), the host provider is not consulted
        /// at all, so a child request never receives the signed-in user's bearer from here. A
        /// missing or throwing provider also yields null.
        /// </summary>
        internal static string GetBearer()
        {
            if (TaskChannels.Current != null) return null;  // child channel: no bearer from the provider
            try { return BearerProvider != null ? BearerProvider() : null; }
            catch { return null; }
        }

        internal static string GetUserId()
        {
            try { return UserIdProvider != null ? UserIdProvider() : null; }
            catch { return null; }
        }

        /// <summary>
        /// The membership cache is checked first. An entry whose Ref is empty counts as a miss, so
        /// the call falls through to SiteNameResolver. A failure at either step yields null, never
        /// an exception.
        /// </summary>
        private static string GetSite(string projectId)
        {
            // The reachable-project registry (ProjectMembership) is the
            // canonical source of the site name; the resolver covers a
            // membership miss.
            try
            {
                var e = ProjectMembership.FindCached(projectId);
                if (e != null && e.Ref != "") return e.Ref;
            }
            catch { /* fall through */ }
            try { return SiteNameResolver != null ? SiteNameResolver(projectId) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Returns "GalsaTra user" whenever the provider is missing, returns null or empty, or
        /// throws, so the author field is never empty.
        /// </summary>
        private static string GetAuthor()
        {
            try
            {
                string a = AuthorProvider != null ? AuthorProvider() : null;
                return string.IsNullOrEmpty(a) ? "GalsaTra user" : a;
            }
            catch { return "GalsaTra user"; }
        }

        private static List<KeyValuePair<string, string>> GetProjectFolders()
        {
            try { return ProjectFoldersProvider != null ? ProjectFoldersProvider() : null; }
            catch { return null; }
        }

        // Which local folder a registered site lives in; null when this
        // machine has no copy.
        internal static string LocalFolderForSite(string site)
        {
            if (string.IsNullOrEmpty(site)) return null;
            try
            {
                var pf = GetProjectFolders();
                if (pf != null) foreach (var kv in pf)
                        if (string.Equals(kv.Key, site, StringComparison.OrdinalIgnoreCase))
                            return kv.Value;
            }
            catch { /* fall through */ }
            return null;
        }

        // Records the server's answer about a grant's session and when it came.
        internal static void NoteServerCheck(string grantId, string state, DateTime utc)
        {
            if (string.IsNullOrEmpty(grantId)) return;
            lock (_srvCheck) _srvCheck[grantId] = new KeyValuePair<string, DateTime>(state, utc);
        }

        // The recorded server state of a grant's session while the check is
        // fresh; "unverified" when there is none or it is older than
        // ServerCheckMaxAgeSeconds.
        internal static string ServerSessionState(string grantId, DateTime nowUtc, out DateTime checkedUtc)
        {
            checkedUtc = DateTime.MinValue;
            KeyValuePair<string, DateTime> e;
            lock (_srvCheck)
            {
                if (string.IsNullOrEmpty(grantId) || !_srvCheck.TryGetValue(grantId, out e))
                    return "unverified";
            }
            checkedUtc = e.Value;
            double age = (nowUtc - e.Value).TotalSeconds;
            if (age < -5 || age > ServerCheckMaxAgeSeconds) return "unverified";
            return e.Key;
        }

        // true iff "verified"; false iff "gone"; null otherwise.
        internal static string LiveValueJson(string serverSession)
        {
            // Returns the JSON literal text (true, false or null, unquoted), so callers splice it
            // directly after "live":.
            if (serverSession == "verified") return "true";
            if (serverSession == "gone") return "false";
            return "null";
        }

        // A capability answer confirms its session for the window - credit only
        // when the answering grant has a cloud session.
        internal static void NoteSessionConfirmedByServer(AgentGrant g, DateTime nowUtc)
        {
            // Grants without a cloud session are never marked verified here, which keeps
            // LiveGrantStatusJson from reporting live:true for a purely local grant.
            if (g != null && !string.IsNullOrEmpty(g.CloudGrantId))
                NoteServerCheck(g.GrantId, "verified", nowUtc);
        }

        // Status of a grant that cannot be used here any more. action/actor
        // carry the one recovery step (session_ok true = reopen_project,
        // false = relogin) - actor human = only the signed-in GalsaTra user
        // can fix it.
        internal static string NotLiveGrantStatusJson(AgentGrant g, bool sessionOk)
        {
            // The note is fixed text. No server record is read, so the answer is the same whatever
            // _srvCheck holds for this grant. session_ok alone picks the action/actor pair: true
            // gives reopen_project/agent, false gives relogin/human.
            return "{\"ok\":true,\"status\":\"" + (g != null ? g.Status : "")
                + "\",\"live\":false,\"live_local\":false"
                + ",\"session_ok\":" + (sessionOk ? "true" : "false")
                + ",\"action\":\"" + (sessionOk ? "reopen_project" : "relogin")
                + "\",\"actor\":\"" + (sessionOk ? "agent" : "human")
                + "\",\"note\":\"live:false is this PC's grant (" + (g != null ? g.Status : "")
                + "): it cannot be used here any more, whatever the server says about the session. It was not checked with the server.\"}";
        }

        // Both notions in one answer: live_local = this PC's grant,
        // server_session = the server's last answer, which live follows.
        internal static string LiveGrantStatusJson(AgentGrant g, DateTime nowUtc)
        {
            // A grant without CloudGrantId is forced to "unverified", so live is null and
            // server_checked_utc is left out even when an old record exists. The action/actor pair
            // appears only for "gone". Example: a record "verified" at 10:00:00 read at 10:05:00
            // on a cloud grant gives live:true with server_checked_utc 10:00:00Z.
            DateTime gout;
            string ss = ServerSessionState(g != null ? g.GrantId : "", nowUtc, out gout);
            bool hasCloud = g != null && !string.IsNullOrEmpty(g.CloudGrantId);
            if (!hasCloud) ss = "unverified";
            return "{\"ok\":true,\"status\":\"" + (g != null ? g.Status : "") + "\""
                + ",\"live\":" + LiveValueJson(ss)
                + ",\"live_local\":true"
                + ",\"server_session\":\"" + ss + "\""
                + (gout != DateTime.MinValue && hasCloud ? ",\"server_checked_utc\":\"" + gout.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"" : "")
                + (ss == "gone" ? ",\"action\":\"reopen_project\",\"actor\":\"agent\"" : "")
                + ",\"note\":\"live_local is this PC's grant; server_session is what the control plane said when it opened, adopted or last heartbeat-checked the session (every 300 s), and live follows it: true = verified, false = gone, null = unverified. 'gone' = the server closed the session: open_project again.\"}";
        }
        internal static bool Running { get { return _running; } }
        internal static int Port { get { return _port; } }
        internal static string ControlToken { get { return _controlToken; } }

        /// <summary>
        /// BridgePort is assigned before the running check, so every call installs it. A second
        /// Start while running returns true without a new token or port.
        /// </summary>
        internal static bool Start()
        {
            // Lets task channels learn the bridge port (0 while stopped).
            TaskChannels.BridgePort = () => _running ? _port : 0;
            if (_running) return true;
            try
            {
                // A fresh token every startup: a cached discovery token is
                // then stale by definition and the client must re-open its
                // session once.
                _controlToken = NewToken();
                _startedUtc = DateTime.UtcNow;
                _listener = null;
                _port = 0;
                // The listener prefers the port of the previous run, else a
                // free loopback port.
                int persisted = ReadPersistedPort();
                // The persisted port is tried first. If it is absent or cannot be bound, one free
                // loopback port is tried. If that also fails, Start returns false with _running
                // still false.
                if (persisted <= 0 || !TryBindListener(persisted))
                {
                    if (!TryBindListener(FreeLoopbackPort()))
                    {
                        FO.Log("AGENTBRIDGE START FAIL: no bindable loopback port");
                        _running = false; return false;
                    }
                }
                // Set before the thread starts, so Loop sees the bridge as running from its first
                // check.
                _running = true;
                _thread = new Thread(Loop) { IsBackground = true, Name = "AgentControlBridge" };
                _thread.Start();
                // Raise the pool floor so concurrent handlers do not wait for
                // thread injection.
                try
                {
                    ThreadPool.GetMinThreads(out int w, out int io);
                    ThreadPool.SetMinThreads(Math.Max(w, 64), Math.Max(io, 64));
                }
                catch { /* pool sizing is an optimization */ }
                FO.Log("AGENTBRIDGE START 127.0.0.1:" + _port);
                // Written only after binding and setting the token, so the file names the port
                // actually bound and this run's token.
                WriteDiscovery();

                // One background sweep of the agent_io exchange dirs at startup.
                try { ThreadPool.QueueUserWorkItem(_ => SweepAgentIo()); }
                catch { /* no pool: stale dirs wait for the next sweep */ }

                // One ProcessExit handler per process, so a restart of the
                // bridge does not stack handlers.
                if (!_exitHooked)
                {
                    _exitHooked = true;
                    try { AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { Stop(); } catch { } }; }
                    catch { /* no domain events on this platform: discovery file stays behind */ }
                }
                // Port file plus a lifecycle event naming the previous port.
                try
                {
                    // The port file is read before it is overwritten, so prev holds the last run's
                    // port. Example: prev 51234 and a new port 51240 give port_churn true. A first
                    // run (prev 0) or the same port gives false.
                    int prev = 0;
                    string pf = PortFile;
                    try { if (System.IO.File.Exists(pf)) int.TryParse((System.IO.File.ReadAllText(pf) ?? "").Trim(), out prev); }
                    catch { /* an unreadable prior line keeps the event with prev=0 */ }
                    try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pf)); System.IO.File.WriteAllText(pf, _port.ToString()); }
                    catch { /* write failure: the start event still carries the prior port */ }
                    BridgeDiag.Emit("bridge_lifecycle", new System.Collections.Generic.Dictionary<string, object>
                    { { "phase", "started" }, { "port", _port }, { "prev_port", prev }, { "port_churn", prev != 0 && prev != _port } });
                }
                catch { /* observability only */ }
                // Every tick goes through HeartbeatTimerTick's guard, so a slow beat makes the
                // next tick skip instead of overlapping.
                try { _hbTimer = new Timer(_ => HeartbeatTimerTick(), null, 60000, 300000); } catch { /* no heartbeat timer */ }
                InstallSessionGoneHandler();
                HookWake();
                return true;
            }
            catch (Exception ex)
            {
                try { FO.Log("AGENTBRIDGE START FAIL: " + ex.Message); }
                catch { /* diagnostics must never flip the start result */ }
                _running = false; return false;
            }
        }

        /// <summary>
        /// _running is cleared first, so the loop and BridgePort see the bridge as stopped before
        /// teardown. Proxies are copied out and the map is cleared under the lock, then each is
        /// stopped outside it, so a slow proxy stop does not hold _proxies. Every step tolerates
        /// being run twice, as happens when ProcessExit follows an explicit Stop.
        /// </summary>
        internal static void Stop()
        {
            _running = false;
            UnhookWake();
            try { if (_hbTimer != null) { _hbTimer.Dispose(); _hbTimer = null; } } catch { /* host shutting down */ }
            try { if (_listener != null) _listener.Stop(); } catch { /* listener already closed: nothing to stop */ }
            try { if (_listener != null) _listener.Close(); } catch { /* best-effort close of the port on exit */ }
            _listener = null;
            List<AgentFtpProxy> proxies = new List<AgentFtpProxy>();
            lock (_proxies) { proxies.AddRange(_proxies.Values); _proxies.Clear(); }
            foreach (var p in proxies) { try { p.Stop(); } catch { /* best-effort proxy shutdown on exit */ } }
            DeleteMcpCtrlIfOurs();
        }

        /// <summary>
        /// The test override takes precedence over the platform path.
        /// </summary>
        private static string McpCtrlPath()
        {
            if (!string.IsNullOrEmpty(McpCtrlPathOverrideForTest)) return McpCtrlPathOverrideForTest;
            return CoreMcpPlatform.McpCtrlFile();
        }

        // Removes the discovery file only when it holds this run's own token.
        private static void DeleteMcpCtrlIfOurs()
        {
            try
            {
                string p = McpCtrlPath();
                if (string.IsNullOrEmpty(_controlToken) || !System.IO.File.Exists(p)) return;
                string body = System.IO.File.ReadAllText(p);
                // An ordinal search for the exact "token":"<token>" text. A file rewritten by
                // another run with a different token does not match and is left in place.
                if (body.IndexOf("\"token\":\"" + _controlToken + "\"", StringComparison.Ordinal) < 0) return;
                System.IO.File.Delete(p);
                try { FO.Log("AGENTBRIDGE .mcp_ctrl.json removed on stop"); }
                catch { /* diagnostics must never fail cleanup */ }
            }
            catch { /* discovery cleanup is best effort */ }
        }

        /// <summary>
        /// Lets tests set the token that DeleteMcpCtrlIfOurs matches against.
        /// </summary>
        internal static void SetControlTokenForTest(string t) { _controlToken = t; }

        // Account sign-out: every live grant ends and the control token
        // rotates, so clients meet a clean 401.
        internal static int OnAccountSignedOut(string why)
        {
            int revoked = 0;
            List<string> ids = null;
            try { ids = AgentGrantStore.RevokeAllLive("account_signed_out"); }
            catch { /* a storage failure must not block sign-out */ }
            if (ids != null)
                foreach (string gid in ids) { revoked++; try { StopProxy(gid); } catch { } }
            try { RotateControlToken(why); }
            catch { /* a sign-out must not block on the port file */ }
            try { FO.Log("AGENTBRIDGE account signed out (" + why + "): revoked_grants=" + revoked + " control_token_rotated=true"); }
            catch { /* trace only */ }
            return revoked;
        }

        // A fresh control token for the same server instance: new identity,
        // new discovery file. While the listener is down only the old
        // discovery file is removed.
        internal static void RotateControlToken(string why)
        {
            if (!_running) { DeleteMcpCtrlIfOurs(); _controlToken = NewToken(); return; }
            _controlToken = NewToken();
            WriteDiscovery();
        }

        /// <summary>
        /// The entry is removed under the lock and stopped outside it. The exchange folder is wiped
        /// even when no proxy was registered for the grant.
        /// </summary>
        private static void StopProxy(string grantId)
        {
            if (string.IsNullOrEmpty(grantId)) return;
            AgentFtpProxy p = null;
            lock (_proxies) { if (_proxies.TryGetValue(grantId, out p)) _proxies.Remove(grantId); }
            if (p != null) { try { p.Stop(); } catch { /* best-effort proxy shutdown */ } FO.Log("AGENTBRIDGE proxy stopped grant=" + grantId); }
            try { AgentIo.WipeSession(grantId); } catch { /* exchange folder cleanup failure is best-effort */ }
        }

        // Cleans up the exchange dirs of grants that are no longer live.
        private static void SweepAgentIo()
        {
            try
            {
                AgentIo.SweepOrphans(gid =>
                {
                    var rg = AgentGrantStore.Get(gid);
                    return rg != null && rg.IsLive;
                }, DateTime.UtcNow);
            }
            catch { /* cleanup failure is benign on this transport */ }
        }

        // Reaps proxies whose grant is gone or no longer live.
        private static void ReapDeadProxies()
        {
            // Dead ids are collected first and acted on after the loop, because StopProxy removes
            // entries from _proxies and changing a Dictionary while it is being enumerated throws.
            // Each grant is read again before acting. Grants for which ExpiredNotEnded holds go
            // to StopProxyParked with their project id, and all others go to StopProxy.
            List<string> dead = new List<string>();
            lock (_proxies) foreach (var kv in _proxies)
                {
                    var g = AgentGrantStore.Get(kv.Key);
                    if (g == null || !g.IsLive) dead.Add(kv.Key);
                }
            foreach (var gid in dead) { var g = AgentGrantStore.Get(gid); if (ExpiredNotEnded(g)) StopProxyParked(gid, g.ProjectId); else StopProxy(gid); }
        }

        // ---- Heartbeat ------------------------------------------------------
        // Timer callback wrapper with the re-entrancy guard; returns whether a
        // beat actually ran (for tests: a second concurrent call must skip).
        internal static bool HeartbeatTimerTick()
        {
            // Only the caller that changes 0 to 1 runs a beat. A second caller arriving while a
            // beat runs sees 1 and returns false. The finally block resets the flag even when the
            // beat throws, so one failure does not block every later tick.
            if (Interlocked.CompareExchange(ref _hbRunning, 1, 0) != 0)
            {
                try { FO.Log("AGENTBRIDGE heartbeat skipped: the previous beat is still running"); }
                catch { /* diagnostics only */ }
                return false;
            }
            try
            {
                var seam = HeartbeatTickForTest;
                if (seam != null) seam(); else HeartbeatTick();
            }
            catch { /* a beat must never throw into the timer thread */ }
            finally { Interlocked.Exchange(ref _hbRunning, 0); }
            return true;
        }
        // Subscribes the control plane's session-gone notice. Called from Start().
        internal static void InstallSessionGoneHandler()
        {
            // Each Start assigns the same handler, so restarting the bridge replaces it rather
            // than adding another.
            AgentCapability.SessionGoneHandler = OnServerSessionGone;
        }

        // The wake tap: subscription to PowerEventTracker.Resumed.
        internal static void HookWake()
        {
            // The flag and the subscription change together under _wakeLock, so repeated Start or
            // Stop calls never subscribe twice or unsubscribe a handler that is not there.
            lock (_wakeLock) { if (_wakeHooked) return; PowerEventTracker.Resumed += _onResumed; _wakeHooked = true; }
        }
        internal static void UnhookWake()
        {
            lock (_wakeLock) { if (!_wakeHooked) return; PowerEventTracker.Resumed -= _onResumed; _wakeHooked = false; }
        }
        internal static bool WakeHooked { get { lock (_wakeLock) return _wakeHooked; } }
        // Only the cloud calls that were already in flight when the computer
        // went to sleep get cut; RemoteApi.MarkCutStartedBefore decides that
        // on their start stamps. A pool that rejects the work aborts the calls
        // directly.
        internal static void OnResumed(DateTime resumedUtc)
        {
            List<RemoteApi.InflightCall> cut;
            try { cut = RemoteApi.MarkCutStartedBefore(resumedUtc); }
            catch { return; }
            if (cut == null || cut.Count == 0) return;
            WaitCallback work = _ =>
            {
                foreach (var c in cut) { try { c.AbortNow(); } catch { /* best effort */ } }
                try { FO.Log("AGENTBRIDGE wake-up " + resumedUtc.ToString("o") + ": " + cut.Count + " call(s) to the cloud (exec.php, db-exec.php, delete.php) in flight since before it were cut"); }
                catch { /* diagnostics only */ }
                try { BridgeDiag.Emit("bridge_calls_cut_at_wake", new System.Collections.Generic.Dictionary<string, object> { { "count", cut.Count }, { "resumed_utc", resumedUtc.ToString("o") } }); }
                catch { /* observability only */ }
            };
            bool queued = false; try { queued = ThreadPool.QueueUserWorkItem(work); } catch { /* no pool */ }
            if (!queued) work(null);
        }

        // The sleep answer for a cut call; null when none applies (the
        // handler answered ok, or already answered ASLEEP_DURING_CALL).
        internal static string SleptAnswer(string handlerJson, RemoteApi.InflightCall cut)
        {
            // TopLevelOk must be exactly true to pass the answer through. An answer it cannot read
            // (null) is replaced as a failure. An answer already coded ASLEEP_DURING_CALL is never
            // wrapped twice.
            if (cut == null || AgentMcpServer.TopLevelOk(handlerJson) == true) return null;
            if (TopLevelStr(handlerJson ?? "", "code") == "ASLEEP_DURING_CALL") return null;
            // db calls and deletes get their own wording. A delete gets no progress record here,
            // so its answer carries no counts. Any other kind is treated as an exec operation.
            if (cut.Kind == "db") return SleptDbJson(cut.Op, cut.StartedUtc, cut.ResumedUtc);
            if (cut.Kind == "delete") return SleptDeleteJson(cut.DryRun, cut.StartedUtc, cut.ResumedUtc, null);
            return SleptJson(cut.Op, cut.StartedUtc, cut.ResumedUtc);
        }

        // When the cut call started and when the computer woke up.
        private static string SleptWhen(DateTime startedUtc, DateTime resumedUtc)
        {
            var inv = CultureInfo.InvariantCulture;
            return ",\"call_started_utc\":\"" + startedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", inv)
                + "\",\"resumed_utc\":\"" + resumedUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", inv) + "\"";
        }

        /// <summary>
        /// The read-only test decides retryable versus UNKNOWN. An unknown or empty op counts as a
        /// change and gets verify_then_retry. The op is escaped before going into the JSON.
        /// </summary>
        internal static string SleptJson(string op, DateTime startedUtc, DateTime resumedUtc)
        {
            string opn = op ?? "";
            string w = SleptWhen(startedUtc, resumedUtc);
            // Reads: nothing was changed, so they are retryable as they are.
            if (RemoteApi.IsReadOnlyExecOp(opn))
                return "{\"ok\":false,\"error\":\"ASLEEP_DURING_CALL\",\"code\":\"ASLEEP_DURING_CALL\",\"op\":\"" + JEsc(opn)
                    + "\",\"transient\":true,\"retryable\":true,\"retry_after_seconds\":5,\"action\":\"retry\",\"actor\":\"agent\""
                    + w + ",\"reason\":\"" + JEsc("the computer was asleep during this call; nothing was confirmed, retry. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud (a network connection does not survive the sleep). This was a read: nothing was changed and nothing was read, so send the same call again." + SleptAfter) + "\"}";
            return "{\"ok\":false,\"error\":\"ASLEEP_DURING_CALL\",\"code\":\"ASLEEP_DURING_CALL\",\"op\":\"" + JEsc(opn)
                + "\",\"outcome\":\"UNKNOWN\",\"action\":\"verify_then_retry\",\"actor\":\"agent\""
                + w + ",\"reason\":\"" + JEsc("the computer was asleep during this call; nothing was confirmed, retry. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud, so it does NOT know whether this operation took effect: it may have been applied completely, in part or not at all. Check first (stat_many or read_file on the paths, list_dir for a move or a delete; for fetch_url, the site itself), then send again only what is missing." + SleptAfter) + "\"}";
        }

        // A database call: a read is safe to resend, any other statement has
        // an UNKNOWN outcome and must be checked first.
        internal static string SleptDbJson(string op, DateTime startedUtc, DateTime resumedUtc)
        {
            // The op is upper-cased for both the read test and the op field, and lower-cased for
            // the tool name. Example: "select" gives op "SELECT" and name "db_select". "EXEC" is
            // described as a write (db_exec), and an empty op appears as "missing".
            string o = (op ?? "").ToUpperInvariant();
            string name = "db_" + o.ToLowerInvariant();
            string head = "{\"ok\":false,\"error\":\"ASLEEP_DURING_CALL\",\"code\":\"ASLEEP_DURING_CALL\",\"op\":\"" + JEsc(o) + "\"";
            if (RemoteApi.IsReadOnlyDbOp(o))
                return head + ",\"transient\":true,\"retryable\":true,\"retry_after_seconds\":5,\"action\":\"retry\",\"actor\":\"agent\",\"delivery\":\"unknown\",\"resend_safe\":true"
                    + SleptWhen(startedUtc, resumedUtc) + ",\"reason\":\"" + JEsc("the computer was asleep during this call; nothing was confirmed, retry. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud (a network connection does not survive the sleep). This was a database read (" + name + "): a read changes nothing and no rows came back, so send the same call again." + SleptAfter) + "\"}";
            return head + ",\"outcome\":\"UNKNOWN\",\"action\":\"verify_then_retry\",\"actor\":\"agent\",\"delivery\":\"unknown\",\"resend_safe\":false"
                + SleptWhen(startedUtc, resumedUtc) + ",\"reason\":\"" + JEsc("the computer was asleep during this call; nothing was confirmed, retry - for this database " + (o == "EXEC" ? "write (db_exec)" : "call (op " + (o == "" ? "missing" : o) + ", not a known read)") + " only after a check. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud, so it does NOT know whether the statement ran: its outcome is UNKNOWN, not failed. GalsaTra commits inside the same worker on the server that then answers you, so the statement may have been committed there and only the answer was lost. Do NOT send it again blind: first check with db_query (the same WHERE as a SELECT, or SELECT COUNT(*)) the rows it would have touched. If the change is there, it succeeded: carry on. If nothing changed, send it again once. If it is half done, finish it with a statement that is safe to run twice (UPDATE ... WHERE on what is still missing, or INSERT ... ON DUPLICATE KEY UPDATE) rather than repeating the original." + SleptAfter) + "\"}";
        }

        internal static string SleptDeleteJson(bool dryRun, DateTime startedUtc, DateTime resumedUtc, DeleteSoFar sofar)
        {
            string head = "{\"ok\":false,\"error\":\"ASLEEP_DURING_CALL\",\"code\":\"ASLEEP_DURING_CALL\",\"op\":\"DELETE\",\"dry_run\":" + (dryRun ? "true" : "false");
            // A dry run is always retryable, and any progress record is ignored for it.
            if (dryRun)
                return head + ",\"transient\":true,\"retryable\":true,\"retry_after_seconds\":5,\"action\":\"retry\",\"actor\":\"agent\"" + SleptWhen(startedUtc, resumedUtc) + ",\"reason\":\"" + JEsc("the computer was asleep during this call; nothing was confirmed, retry. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud (a network connection does not survive the sleep). This was a preview (dry_run): a preview deletes nothing, so send the same call again." + SleptAfter) + "\"}";
            // walk_id appears only when a record carries a non-empty WalkId. The confirmed counts
            // appear whenever a record exists, even with zero segments.
            bool hasRec = sofar != null && !string.IsNullOrEmpty(sofar.WalkId);
            var sb = new StringBuilder(head);
            sb.Append(",\"outcome\":\"UNKNOWN\",\"action\":\"verify_then_retry\",\"actor\":\"agent\"").Append(SleptWhen(startedUtc, resumedUtc));
            if (hasRec) sb.Append(",\"walk_id\":\"").Append(JEsc(sofar.WalkId)).Append("\"");
            string eb = "";
            if (sofar != null)
            {
                sb.Append(",\"segments_confirmed_before_sleep\":").Append(sofar.SegmentsConfirmed)
                  .Append(",\"confirmed_before_sleep\":{\"deleted_files\":").Append(sofar.DeletedFiles)
                  .Append(",\"removed_dirs\":").Append(sofar.RemovedDirs).Append(",\"bytes\":").Append(sofar.Bytes).Append("}");
                // Example: 2 confirmed segments with 40 files and 3 directories produce "2
                // segment(s) ... 40 file(s) and 3 director(ies) deleted".
                eb = sofar.SegmentsConfirmed > 0
                    ? " Before the sleep " + sofar.SegmentsConfirmed + " segment(s) of this call had been confirmed: " + sofar.DeletedFiles + " file(s) and " + sofar.RemovedDirs + " director(ies) deleted (confirmed_before_sleep); the segment that was waiting may have deleted more."
                    : " No segment of this call had been confirmed before the sleep.";
            }
            sb.Append(",\"reason\":\"").Append(JEsc("the computer was asleep during this call; nothing was confirmed, retry. When the computer woke up GalsaTra stopped waiting for the GalsaTra cloud, so it does NOT know what the delete it was waiting for did: it may have deleted everything, part of it or nothing." + eb + " Check first with stat_many or list_dir on the paths you named; then, if something is still there, call delete_path again with the SAME paths: GalsaTra resumes that walk" + (hasRec ? " (walk_id)" : "") + " and tells you the real state." + SleptAfter)).Append("\"}");
            return sb.ToString();
        }

        // The server reported this cloud session closed: live grants holding
        // it are marked "gone" and counted towards their closure confirmation.
        internal static void OnServerSessionGone(string sid)
        {
            // Matching is ordinal on CloudGrantId over a snapshot of live cloud grants. Every
            // grant sharing the id is marked gone and counted, with status 409 and route
            // "capability" recorded.
            if (string.IsNullOrEmpty(sid)) return;
            foreach (var g in AgentGrantStore.SnapshotLiveCloudGrants())
                if (string.Equals(g.CloudGrantId, sid, StringComparison.Ordinal))
                {
                    NoteServerCheck(g.GrantId, "gone", DateTime.UtcNow);
                    ConfirmCloudClose(g, 409, "capability");
                }
        }

        // A cloud closure answer frees this PC's local grant only once two
        // closure answers have come; a single answer keeps the local grant.
        private static int ConfirmCloudClose(AgentGrant g, int http, string via)
        {
            int seen;
            lock (_hbClose)
            {
                _hbClose.TryGetValue(g.GrantId, out seen);
                ++seen;
                _hbClose[g.GrantId] = seen;
            }
            if (seen >= 2)
            {
                // The grant is finished before its proxy stops. A storage failure is swallowed, so
                // the proxy is still stopped.
                try { AgentGrantStore.Finish(g.GrantId, "cloud_session_closed"); }
                catch { /* a storage failure must not keep the proxy */ }
                try { StopProxy(g.GrantId); }
                catch { /* best-effort proxy shutdown */ }
                lock (_hbClose) _hbClose.Remove(g.GrantId);
                try { FO.Log("AGENTBRIDGE cloud session closed (http=" + http + ", via " + via + ", confirmed x" + seen + ") → freed local grant=" + g.GrantId); }
                catch { /* diagnostics */ }
            }
            else
            {
                try { FO.Log("AGENTBRIDGE cloud session reported closed (http=" + http + ", via " + via + ", x" + seen + ") — awaiting a 2nd confirmation before freeing grant=" + g.GrantId); }
                catch { /* diagnostics */ }
            }
            return seen;
        }
    }
}
