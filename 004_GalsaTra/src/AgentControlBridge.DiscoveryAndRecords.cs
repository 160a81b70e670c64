/*
 * Runs the bridge's periodic maintenance tick, publishes the discovery descriptors that agents
 * read to find the local bridge, and builds the JSON bodies and audit events the bridge sends to
 * the cloud. HeartbeatTick first runs the local sweeps. Then, when a bearer exists, it beats every
 * live cloud grant and turns each reply into a verified or gone verdict, a slid expiry, or a
 * close. WriteDiscovery embeds the current port and control token in agent_bridge.json and
 * .mcp_ctrl.json, and Cutover.Enabled decides whether per-project descriptors are written or
 * deleted. The Record* methods write a local ledger where they have one, get an event capability
 * through EventToken, and post one event to /coord/events/append.php, swallowing every failure.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra
{
    // The bridge server lives in GalsaTra.Core so the console and headless
    // tray/portable hosts run the same agent IO endpoints.
    internal static partial class AgentControlBridge
    {
        /// <summary>
        /// Each maintenance step sits in its own try, so one failing sweep does not stop the
        /// others. The sweeps run on every tick, even when no bearer is configured.
        /// </summary>
        private static void HeartbeatTick()
        {
            // Liveness evidence for a local diagnosis of the listener thread.
            try
            {
                BridgeDiag.Emit("bridge_listener_heartbeat", new Dictionary<string, object> { { "port", _port }, { "running", _running }, { "bridge_session", BridgeSession.Id } });
            }
            catch { }
            try { AgentGrantStore.SweepExpired(); }
            catch { }
            try { ReapDeadProxies(); }
            catch { }
            try { SweepAgentIo(); }
            catch { }
            try { AgentReadCache.SweepExpired(); }
            catch { }

            // Without a bearer no cloud beat is attempted, so the tick ends after the local
            // sweeps. AmbientAgentOrigin has not been set yet at this point, so nothing needs
            // resetting.
            if (string.IsNullOrEmpty(GetBearer())) return;

            // Snapshot every live cloud grant for this tick.
            var grants = AgentGrantStore.SnapshotLiveCloudGrants();

            // Prune _hbClose and _srvCheck entries for grants that are no longer live.
            try
            {
                // Both maps are keyed by GrantId. A key whose grant is absent from this tick's
                // snapshot is dropped, so neither map keeps entries for grants that are no longer
                // live.
                var liveIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var g in grants) liveIds.Add(g.GrantId);
                lock (_hbClose)
                {
                    // Keys are collected first and removed afterwards, because removing entries
                    // while enumerating the same Keys collection would break the enumeration.
                    var stale = new List<string>();
                    foreach (var k in _hbClose.Keys) if (!liveIds.Contains(k)) stale.Add(k);
                    foreach (var k in stale) _hbClose.Remove(k);
                }
                lock (_srvCheck)
                {
                    var staleSrv = new List<string>();
                    foreach (var k in _srvCheck.Keys) if (!liveIds.Contains(k)) staleSrv.Add(k);
                    foreach (var k in staleSrv) _srvCheck.Remove(k);
                }
            }
            catch { }

            // Heartbeat runs as ambient bridge context; mark it for the duration of the tick.
            try { AgentCapability.AmbientAgentOrigin = true; }
            catch { }
            // The try/finally clears the ambient flag on every exit from the loop, including the
            // return below and any exception that escapes it.
            try
            {
                foreach (var g in grants)
                {
                    try
                    {
                        // Only a 404/409 answer means the grant is gone;
                        // any other failure keeps it.
                        int inactiveSeconds = 0;
                        try
                        {
                            // The beat reports the seconds since the agent last touched this
                            // grant. A LastAgentTouchUtc in the future would give a negative span,
                            // which is clamped to 0.
                            inactiveSeconds = (int)(DateTime.UtcNow - g.LastAgentTouchUtc).TotalSeconds;
                            if (inactiveSeconds < 0) inactiveSeconds = 0;
                        }
                        catch { inactiveSeconds = 0; }
                        AgentExecutorClient.BatchResult hbr;
                        {
                            // A session capability is fetched for each grant separately. A grant
                            // whose capability cannot be obtained is not beaten on this tick.
                            var heartbeatCap = AgentCapability.ForSession(g.ProjectId, g.CloudGrantId);
                            if (heartbeatCap.Ok)
                            {
                                hbr = AgentExecutorClient.HeartbeatSession(heartbeatCap.Token, g.ProjectId, g.CloudGrantId, inactiveSeconds);
                            }
                            else
                            {
                                // SESSION_NOT_ACTIVE with a registered SessionGoneHandler skips
                                // the grant. Without a handler it becomes a synthetic 409 reply,
                                // so the code below treats the grant as gone and closes it. Any
                                // other capability error skips the grant until the next tick.
                                if (heartbeatCap.Error == "SESSION_NOT_ACTIVE" && AgentCapability.SessionGoneHandler != null) continue;
                                if (heartbeatCap.Error == "SESSION_NOT_ACTIVE")
                                    hbr = new AgentExecutorClient.BatchResult { HttpStatus = 409, Error = "ERR_SESSION_NOT_ACTIVE" };
                                else
                                    continue;
                            }
                        }
                        // Only a failed reply with status 404 or 409 counts as gone. For example,
                        // a 500 reply neither closes the grant nor marks it verified, and a null
                        // reply does neither.
                        bool sessionGone = hbr != null && !hbr.Ok &&
                            (hbr.HttpStatus == 404 || hbr.HttpStatus == 409);
                        if (sessionGone)
                            NoteServerCheck(g.GrantId, "gone", DateTime.UtcNow);
                        else if (hbr != null && hbr.Ok)
                            NoteServerCheck(g.GrantId, "verified", DateTime.UtcNow);
                        if (sessionGone)
                        {
                            // ConfirmCloudClose gets the reply status and the "heartbeat" source
                            // label. In the synthetic case above the status is 409.
                            ConfirmCloudClose(g, hbr.HttpStatus, "heartbeat");
                        }
                        else
                        {
                            // Not gone: clear the close-attempt counter.
                            lock (_hbClose)
                            {
                                if (_hbClose.ContainsKey(g.GrantId)) _hbClose.Remove(g.GrantId);
                            }
                            // Slide the local expiry unless the cloud reports that the
                            // lease was not extended (agent idle past the grace window).
                            bool inactiveGrace = hbr != null && hbr.RawData != null
                                && hbr.RawData.IndexOf("\"extended\":false", StringComparison.Ordinal) >= 0;
                            // inactiveGrace is found by an exact text match on the raw reply, so
                            // the body must contain "extended":false with no space. When the beat
                            // succeeds and the lease was extended, SlidExpiry derives the new
                            // local expiry from the reply, the grant TTL and now, and it is
                            // written through AgentGrantPersistence.Upsert.
                            if (hbr != null && hbr.Ok && !inactiveGrace)
                            {
                                try
                                {
                                    g.ExpiresUtc = SlidExpiry(hbr.RawData, g.TtlSeconds, DateTime.UtcNow);
                                    AgentGrantPersistence.Upsert(g);
                                }
                                catch { }
                            }
                            // Re-sync the cloud-side hard deadline from the beat response.
                            if (hbr != null && hbr.Ok) NoteHardDeadline(g.GrantId, hbr.RawData);
                            else if (inactiveGrace)
                            {
                                // Idle past the grace window: the lease was NOT extended.
                                try { FO.Log("AGENTBRIDGE beat recorded but NOT extended (agent idle " + inactiveSeconds.ToString() + "s) grant=" + g.GrantId); }
                                catch { }
                            }
                        }
                    }
                    catch { /* one grant's failure must not skip the others */ }
                }
                return;
            }
            finally
            {
                // Cleared in finally so that code running after the tick does not see the ambient
                // agent origin still set.
                try { AgentCapability.AmbientAgentOrigin = false; }
                catch { }
            }
        }

        // Re-write the discovery files while the bridge is running.
        internal static void RefreshDiscovery() { if (_running) WriteDiscovery(); }

        /// <summary>
        /// Every descriptor is built from the current _port and _controlToken. Any throw lands in
        /// the outer catch and skips the remaining steps of this call. That includes an IOException
        /// from the first WriteDescriptorTo, which also skips the control descriptor.
        /// </summary>
        private static void WriteDiscovery()
        {
            try
            {
                // The endpoint list, FTP guidance, coordination text and auth block are fixed JSON
                // fragments shared by the base and per-project descriptors, so an edit here
                // reaches both.
                string endpointsBlock = "\"endpoints\":[\"request_grant\",\"finish_session\",\"revoke_grant\",\"grant_status\"," +
                    "\"read\",\"read_batch\",\"list\",\"stat\",\"stat_batch\",\"grep_batch\",\"php_symbols\",\"code_map\"," +
                    "\"write_batch\",\"patch\",\"patch_batch\",\"move_batch\",\"copy_file\",\"verify_domain\",\"fetch\"," +
                    "\"touch\",\"append\",\"bump\",\"delete_path\",\"inspect_data\",\"error_log\",\"db\",\"why_paced\",\"write_status\"," +
                    "\"leftovers\"]";
                string ftpBlock = "\"ftp_capabilities\":{\"model\":\"session: request_grant={project_id} = START, finish_session={grant_id} = END; no project lock (concurrent sessions allowed), no per-change authorization; destructive writes need a baseline (a read in the session, or if_match)\"," +
                    "\"read\":[\"LIST\",\"RETR\"]," +
                    "\"write_rule\":\"To WRITE files ALWAYS use write_batch (N files in ONE login). NEVER loop per-file STOR and NEVER retry a failed per-file STOR: a burst of per-file logins trips the host connection-governor and STOR returns 550 (http_429); reads/RETR are unaffected. For a surgical change use patch (reads the live file, applies {old,new} edits server-side, atomic, .php-linted).\"," +
                    "\"bulk_write\":\"write_batch bridge action - write N files in ONE login ({files:[{path,content_b64}]})\"," +
                    "\"bulk_delete\":\"delete_path bridge action (whole tree in one FTP session)\"," +
                    "\"bulk_move\":\"move_batch bridge action (rename/move N files in one FTP session; {moves:[{from,to}]})\"," +
                    "\"per_file_caution\":\"STOR/MKD/DELE/RMD/RNFR/RNTO work but are PACED and one-login-each - use the bulk_* actions instead, and never burst or retry them\"," +
                    "\"not_supported\":[\"STOU\",\"APPE\"]," +
                    "\"max_file_bytes\":314572800,\"grant_ttl_seconds_default\":1800}";
                string coordinationBlock = "\"coordination_stage\":\"CROSS_GATE_COORDINATION_VISIBLE / DEV-AUDIT\"," +
                    "\"coordination_note\":\"Cloud coordination active. Project busy state is cloud-authoritative. Command-level enforcement arrives in Step 2/3 (not yet non-bypassable).\"";
                string authBlock = "\"auth\":{\"header\":\"Authorization\",\"scheme\":\"Bearer\",\"token_field\":\"control_token\",\"note\":\"send 'Authorization: Bearer <control_token>'. 401 = missing/invalid token; 404 = authenticated but unknown grant_id/path. Reads (read/list/stat/grep) need only the bearer, no grant; writes need a grant_id from request_grant.\"}";
                // The base descriptor carries no site or project fields. started_utc is stamped at
                // each write, so every RefreshDiscovery call moves it forward.
                string baseContent = "{\"bridge_url\":\"http://127.0.0.1:" + _port + "\",\"control_token\":\"" + _controlToken + "\","
                    + authBlock + "," + endpointsBlock + "," + ftpBlock + "," + coordinationBlock
                    + ",\"started_utc\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}";

                // Before cutover the base descriptor goes to BaseDir/.sync. After cutover this
                // method writes no agent_bridge.json anywhere, and only .mcp_ctrl.json is written.
                if (!Cutover.Enabled)
                    WriteDescriptorTo(System.IO.Path.Combine(AppPaths.BaseDir, ".sync"), baseContent);

                // Local-only control descriptor used by agents to discover the bridge.
                try
                {
                    // The control descriptor is written in both modes. Its directory is created on
                    // demand, and a failed atomic write is only logged, so the per-project steps
                    // still run.
                    string ctrlDir = System.IO.Path.GetDirectoryName(McpCtrlPath());
                    if (!System.IO.Directory.Exists(ctrlDir)) System.IO.Directory.CreateDirectory(ctrlDir);
                    string ctrlJson = "{\"port\":" + _port + ",\"token\":\"" + _controlToken + "\"" +
                        ",\"bridge_url\":\"http://127.0.0.1:" + _port + "\"" +
                        ",\"started_utc\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}";
                    if (!AppPaths.WriteAtomic(McpCtrlPath(), ctrlJson))
                        try { FO.Log("AGENTBRIDGE .mcp_ctrl.json atomic write failed port=" + _port); } catch { }
                }
                catch { }

                // After cutover project folders carry no descriptor: remove any left behind.
                var folders = GetProjectFolders();
                // GetProjectFolders maps each site name to a local folder path. A null result
                // skips both per-project branches.
                if (folders != null && Cutover.Enabled)
                {
                    try
                    {
                        var folderPaths = new List<string>();
                        foreach (var kv in folders) folderPaths.Add(kv.Value);
                        // Both the .galsatra and .sync copies are removed from every mapped
                        // folder.
                        RemoveStaleProjectDescriptors(folderPaths);
                    }
                    catch { }
                }

                if (folders != null && !Cutover.Enabled)
                {
                    foreach (var kv in folders)
                    {
                        string siteFolder = kv.Key;     // site NAME
                        string folderPath = kv.Value;
                        // Folders with no local path are skipped. The site name fills both
                        // site_name and project_id in the per-project descriptor.
                        if (string.IsNullOrEmpty(folderPath)) continue;

                        string jsonContentFull = "{\"bridge_url\":\"http://127.0.0.1:" + _port + "\",\"control_token\":\"" + _controlToken + "\"" +
                            ",\"site_name\":\"" + JEsc(siteFolder) + "\",\"project_id\":\"" + JEsc(siteFolder) + "\"," +
                            authBlock + "," + endpointsBlock + "," + ftpBlock + "," + coordinationBlock + ",\"started_utc\":\"" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}";

                        bool syncOk = false;
                        bool galsatraOk = false;
                        // Remove the legacy per-project .sync copy; the descriptor lives in .galsatra.
                        try
                        {
                            // A failed delete is ignored, so the .galsatra write below still runs
                            // for this site.
                            string staleSyncBridge = System.IO.Path.Combine(System.IO.Path.Combine(folderPath, ".sync"), "agent_bridge.json");
                            if (System.IO.File.Exists(staleSyncBridge)) System.IO.File.Delete(staleSyncBridge);
                        }
                        catch { }
                        // A WriteDescriptorTo failure for one site is logged and emitted with a
                        // fail outcome, and the loop moves on to the next site.
                        try { WriteDescriptorTo(System.IO.Path.Combine(folderPath, ".galsatra"), jsonContentFull); galsatraOk = true; try { BridgeDiag.Emit("descriptor_write", new Dictionary<string, object> { { "site", siteFolder }, { "folder", ".galsatra" }, { "outcome", "ok" }, { "port", _port } }); } catch { } }
                        catch (Exception e)
                        {
                            try { FO.Log("AGENTBRIDGE descriptor write FAIL (.galsatra) site=" + siteFolder + " folder=" + folderPath + " ex=" + e.GetType().Name + ": " + e.Message); }
                            catch { }
                            try { BridgeDiag.Emit("descriptor_write", new Dictionary<string, object> { { "site", siteFolder }, { "folder", ".galsatra" }, { "outcome", "fail" }, { "port", _port }, { "error", e.GetType().Name } }); } catch { }
                        }
                        syncOk = galsatraOk;
                        if (syncOk != galsatraOk)
                        {
                            try { BridgeDiag.Emit("descriptor_divergence", new Dictionary<string, object> { { "site", siteFolder }, { "port", _port }, { "sync_ok", syncOk }, { "galsatra_ok", galsatraOk }, { "classify", "one_location_stale — .sync and .galsatra now disagree; an agent reading the stale one targets a dead port" } }); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged here. Per-site write failures are logged above,
                // together with their site and folder.
                try { FO.Log("AGENTBRIDGE discovery write err: " + ex.Message); }
                catch { }
            }
        }

        /// <summary>Deletes agent_bridge.json from the .galsatra and .sync folders of each
        /// project folder; returns how many files were removed.</summary>
        internal static int RemoveStaleProjectDescriptors(IEnumerable<string> folders)
        {
            // A null sequence returns 0, and empty entries are skipped. A file that cannot be
            // deleted is not counted, so the result is the number actually removed: between 0 and
            // twice the number of folders.
            int removed = 0;
            if (folders == null) return 0;
            foreach (string folder in folders)
            {
                if (string.IsNullOrEmpty(folder)) continue;
                foreach (string sub in new string[] { ".galsatra", ".sync" })
                {
                    try
                    {
                        string p = System.IO.Path.Combine(System.IO.Path.Combine(folder, sub), "agent_bridge.json");
                        if (System.IO.File.Exists(p))
                        {
                            System.IO.File.Delete(p);
                            removed++;
                        }
                    }
                    catch { }
                }
            }
            // Nothing is logged when no file was removed.
            if (removed > 0)
            {
                try { FO.Log("AGENTBRIDGE cutover: removed " + removed.ToString() + " stale per-project agent_bridge.json"); }
                catch { }
            }
            return removed;
        }

        // Writes agent_bridge.json into the given folder, retrying the atomic write up to three times.
        private static void WriteDescriptorTo(string syncDir, string json)
        {
            // A null or empty folder makes this a no-op with no error. Otherwise the folder is
            // created if it does not exist.
            if (string.IsNullOrEmpty(syncDir)) return;
            if (!System.IO.Directory.Exists(syncDir)) System.IO.Directory.CreateDirectory(syncDir);
            string p = System.IO.Path.Combine(syncDir, "agent_bridge.json");
            Exception last = null;
            // Each failed attempt is followed by a 120 ms pause, the last one included. Three
            // failures therefore cost 360 ms of sleep before an IOException naming the file is
            // thrown.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (AppPaths.WriteAtomic(p, json)) return;
                last = new System.IO.IOException("WriteAtomic failed for " + p);
                try { System.Threading.Thread.Sleep(120); } catch { }
            }
            // last is set on every failed attempt, so reaching this point always throws.
            if (last != null) throw last;
        }

        // ---- Agent grant FTP audit -----------------------------------
        /// <summary>Best-effort: ledger a decision and (for a real project) post a project event.</summary>
        private static void RecordDecision(string projectId, string agentLabel, string operation,
                                           List<string> paths, string outcome, string reason, string cloudGrantId = null)
        {
            // who joins the paths with commas, for example a.php and b.php give "a.php,b.php".
            // Null or empty paths give "(project)".
            string site = GetSite(projectId);
            string who = (paths == null || paths.Count == 0) ? "(project)" : string.Join(",", paths.ToArray());
            string actor = GetAuthor();
            // Local ledger is offline-safe and always works.
            if (!string.IsNullOrEmpty(site)) { try { GrantActivityStore.Record(site, actor, operation, who, outcome, reason); } catch { } }
            // Cloud project event.
            try
            {
                // When no site resolves, no token is requested and no cloud event is sent. The
                // local ledger was skipped as well, so the decision is recorded nowhere.
                string cap = string.IsNullOrEmpty(site) ? null : EventToken(site, cloudGrantId);
                if (!string.IsNullOrEmpty(cap) && !string.IsNullOrEmpty(site))
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(site))).Append("\",\"events\":[{");
                    sb.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
                    // The outcome text is appended to "grant_", so it becomes part of the cloud
                    // event type.
                    sb.Append("\"category\":\"grant\",\"event_type\":\"grant_").Append(outcome).Append("\",");
                    sb.Append("\"rel_path\":[\"").Append(JEsc(who)).Append("\"],");
                    sb.Append("\"actor\":\"").Append(JEsc(actor)).Append("\",");
                    sb.Append("\"agent_id\":\"").Append(JEsc(string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel)).Append("\",");
                    sb.Append("\"source\":\"agent_grant\",\"operation\":\"").Append(JEsc(operation ?? "")).Append("\"");
                    if (!string.IsNullOrEmpty(reason)) sb.Append(",\"reason\":\"").Append(JEsc(reason)).Append("\"");
                    sb.Append("}]}");
                    // The response is not inspected, so callers cannot tell a refused append from
                    // an accepted one.
                    RemoteApi.PostJson("/coord/events/append.php", sb.ToString(), cap, FeedbackSentChars);
                }
            }
            catch { /* a rejected cloud append must never leak as a stack trace */ }
        }

        /// <summary>True when the text looks Italian: an accented vowel, or at least
        /// two distinct known Italian words.</summary>
        private static bool LooksNonEnglish(string s)
        {
            // Lower-casing first lets upper-case accented vowels match the character check below.
            if (string.IsNullOrEmpty(s)) return false;
            string x = s.ToLowerInvariant();
            // A single accented vowel is enough: for example, "città" returns true at once.
            foreach (char c in x)
                if (c == 'à' || c == 'è' || c == 'é' || c == 'ì' || c == 'ò' || c == 'ù') return true;
            int hit = 0; var seen = new System.Collections.Generic.HashSet<string>();
            // Words are runs of a–z plus the same accented vowels. seen.Add fails on a repeat, so
            // a listed word written twice counts once, and two different listed words are needed
            // for true.
            foreach (System.Text.RegularExpressions.Match mm in System.Text.RegularExpressions.Regex.Matches(x, "[a-zàèéìòù]+"))
            {
                string w = mm.Value;
                if (_itWords.Contains(w) && seen.Add(w) && ++hit >= 2) return true;
            }
            return false;
        }

        /// <summary>Records the start of an agent session in the local coordination
        /// ledger and as an agent_session_started cloud project event.</summary>
        private static void RecordSessionStart(string projectId, string agentLabel, string changelog, string cloudGrantId = null)
        {
            // Without a resolved site nothing is recorded, neither locally nor in the cloud.
            string site = GetSite(projectId);
            if (string.IsNullOrEmpty(site)) return;
            string actor = GetAuthor();
            // The local line uses NiceName of the author and falls back to "GalsaTra user". The
            // cloud event carries the raw author string.
            string who = string.IsNullOrEmpty(actor) ? "GalsaTra user" : CoordActivityStore.NiceName(actor);
            string doing = string.IsNullOrEmpty(changelog) ? "(no objective provided)" : changelog.Trim();
            // The objective is trimmed and then cut to 600 characters; a 750-character changelog
            // keeps its first 600. The same text fills both decision and payload_json.objective.
            if (doing.Length > 600) doing = doing.Substring(0, 600);
            // Local coordination ledger.
            try { CoordActivityStore.SetEvent(site, DateTime.UtcNow, who + " asks to: " + doing, CoordActivityStore.NextSeq(), DateTime.UtcNow); } catch { }
            // Cloud per-project event ledger.
            try
            {
                // A missing token skips only the cloud event, because the local entry has already
                // been written.
                string cap = EventToken(site, cloudGrantId);
                if (!string.IsNullOrEmpty(cap))
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(site))).Append("\",\"events\":[{");
                    sb.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
                    sb.Append("\"category\":\"grant\",\"event_type\":\"agent_session_started\",");
                    sb.Append("\"actor\":\"").Append(JEsc(actor)).Append("\",");
                    sb.Append("\"agent_id\":\"").Append(JEsc(string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel)).Append("\",");
                    sb.Append("\"source\":\"agent_grant\",\"operation\":\"session\",");
                    sb.Append("\"decision\":\"").Append(JEsc(doing)).Append("\",");
                    sb.Append("\"payload_json\":{\"objective\":\"").Append(JEsc(doing)).Append("\"}");
                    sb.Append("}]}");
                    RemoteApi.PostJson("/coord/events/append.php", sb.ToString(), cap, FeedbackSentChars);
                }
            }
            catch { }
        }

        /// <summary>Records a session-end dev feedback line locally and as a cloud
        /// project event; true only when the cloud accepted the event.</summary>
        private static bool RecordDevFeedback(string projectId, string agentLabel, string feedback, string cloudGrantId = null)
        {
            string site = GetSite(projectId);
            string fb = (feedback ?? "").Trim();
            // Oversized feedback is cut so the result, marker included, is exactly
            // FeedbackSentChars long. With a limit L and a marker of m characters, the first L−m
            // characters are kept, and the marker states the original length and L.
            if (fb.Length > FeedbackSentChars)
            {
                string tail = "\n[...troncato dal client: " + fb.Length + " caratteri, limite " + FeedbackSentChars + "]";
                fb = fb.Substring(0, FeedbackSentChars - tail.Length) + tail;
            }
            try
            {
                // The local SnLog entry is emitted before the site check, so it is written even
                // when no cloud event can follow.
                SnLog.Emit("feedback", "agent_dev_feedback", EventClass.Observed, EventLevel.Info,
                    decision: "agent_session_end_dev_feedback",
                    context: new Dictionary<string, object> { { "site", site ?? "" }, { "agent", agentLabel ?? "" }, { "feedback", fb } });
            }
            catch { }

            // The cloud event requires a known site.
            if (string.IsNullOrEmpty(site)) return false;

            try
            {
                string cap = EventToken(site, cloudGrantId);
                if (!string.IsNullOrEmpty(cap))
                {
                    // The body is built once, so the resend below carries the same event_id and
                    // text as the first send.
                    var body = DevFeedbackEventBody(ProjectRef.Wire(site), GetAuthor(), agentLabel, fb, cloudGrantId, "evt_" + Guid.NewGuid().ToString("N"));
                    var r = RemoteApi.PostJson("/coord/events/append.php", body, cap, FeedbackSentChars);
                    // A session token refused for its own session: renew with an open
                    // capability once and resend.
                    if (OpenAfterSessionRefusal(cap, r, cloudGrantId))
                    {
                        // Only one resend is made, using an open capability for the site. If that
                        // capability cannot be obtained, the first response stands and decides the
                        // result.
                        var capReopen = AgentCapability.ForOpen(site);
                        if (capReopen.Ok) r = RemoteApi.PostJson("/coord/events/append.php", body, capReopen.Token, FeedbackSentChars);
                    }
                    // Only FeedbackAccepted decides success. A missing token or any exception ends
                    // in false.
                    return FeedbackAccepted(r);
                }
            }
            catch { }
            return false;
        }

        /// <summary>The agent_dev_feedback event's JSON body: one grant event that
        /// carries the agent's session-end feedback. session_id is only included
        /// when the cloud grant id is well formed.</summary>
        internal static string DevFeedbackEventBody(string siteWire, string author, string agentLabel, string feedback, string cloudGrantId, string eventId)
        {
            // Builds the string only, with no I/O, so the same inputs always give the same body.
            var sb = new StringBuilder();
            sb.Append("{\"site_name\":\"").Append(JEsc(siteWire)).Append("\",\"events\":[{");
            sb.Append("\"event_id\":\"").Append(JEsc(eventId)).Append("\",");
            sb.Append("\"category\":\"grant\",\"event_type\":\"agent_dev_feedback\",");
            sb.Append("\"actor\":\"").Append(JEsc(author)).Append("\",");
            sb.Append("\"agent_id\":\"").Append(JEsc(string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel)).Append("\",");
            sb.Append("\"source\":\"agent_grant\",\"operation\":\"feedback\",");
            // session_id skips JEsc because it is emitted only when it matches agt_ plus 32
            // lower-case hex digits, none of which need escaping. An id with upper-case hex or any
            // other shape is omitted.
            if (!string.IsNullOrEmpty(cloudGrantId) && System.Text.RegularExpressions.Regex.IsMatch(cloudGrantId, "^agt_[0-9a-f]{32}$"))
                sb.Append("\"session_id\":\"").Append(cloudGrantId).Append("\",");
            sb.Append("\"decision\":\"").Append(JEsc(feedback)).Append("\"");
            sb.Append("}]}");
            return sb.ToString();
        }

        /// <summary>True when a session-end event sent with a capability token was
        /// refused as an invalid capability and that token belongs to the named
        /// cloud grant: one open renewal is then owed.</summary>
        internal static bool OpenAfterSessionRefusal(string bearerUsed, ApiResponse r, string cloudGrantId)
        {
            // All three must hold: a non-empty cloud grant id, a bearer recognised as a capability
            // token, and a response judged a capability-invalid refusal. If any one fails, no
            // renewal is owed.
            if (string.IsNullOrEmpty(cloudGrantId) || !AgentCapability.IsCapabilityToken(bearerUsed) || !AgentCapability.IsCapabilityInvalid(r)) return false;
            // The token's session must equal the grant id exactly, by ordinal comparison, so a
            // token from another session never triggers the reopen.
            return string.Equals(AgentCapability.SessionOfToken(bearerUsed), cloudGrantId, StringComparison.Ordinal);
        }

        /// <summary>A session-end diary counts as sent only when its HTTP read
        /// cleanly AND the cloud accepted the body: ok:false is a refusal by
        /// the cloud, the agent's own feedback_sent must then answer false.</summary>
        internal static bool FeedbackAccepted(ApiResponse r)
        {
            // A null response, a transport error or a non-2xx status fails first. A 2xx reply also
            // fails unless TopLevelOk reports exactly true, for example a body with ok:false.
            if (r == null || r.TransportError || r.HttpStatus < 200 || r.HttpStatus >= 300) return false;
            return AgentMcpServer.TopLevelOk(r.RawBody) == true;
        }

        /// <summary>Relay a remote-execution result, or fail CLOSED to one spelled shape.
        /// A control-plane answer passes through with its own status; otherwise a 429
        /// is relayed as retry-later, and every other failure becomes a 503 (transport)
        /// or 502 refusal. `writes` marks calls whose outcome is then unknown.</summary>
        internal static string ExecRelay(ApiResponse r, string failCode, bool writes, out int code)
        {
            // A reply carrying the control-plane envelope and a real status is returned untouched,
            // whatever that status is; a 403 envelope stays 403.
            if (r != null && RemoteApi.IsControlPlaneAnswer(r.RawBody) && r.HttpStatus > 0)
                { code = r.HttpStatus; return r.RawBody; }   // remote answered: pass its verdict through verbatim

            // reached prefers the API status, falls back to the host status, and is 0 when there
            // is no response at all.
            int reached = r != null ? (r.HttpStatus > 0 ? r.HttpStatus : r.HostHttpStatus) : 0;
            // Transport means one of three cases: no response, a transport error of any kind other
            // than not_control_plane, or nothing reached together with an empty body. For example,
            // HttpStatus 0 with HostHttpStatus 429 and no transport error gives reached 429 and
            // the retry-later reply below.
            bool transport = (r == null) || (r.TransportError && r.TransportKind != "not_control_plane") || (reached == 0 && string.IsNullOrEmpty(r.RawBody));
            if (!transport && reached == 429)
            {
                // Upstream says "try later": relay that.
                code = 429;
                return "{\"ok\":false,\"error\":\"" + JEsc(failCode)
                    + "\",\"upstream_status\":429,\"reason\":\"" + JEsc(RemoteApi.NotControlPlaneWhy(429, r.HostServer) + ". The call was NOT executed: wait retry_after_seconds, then send it once.") + "\""
                    + ",\"retry_after_seconds\":60,\"transient\":true}";
            }
            // A non-transport failure becomes 502, with upstream_status naming what answered: a
            // plain 500 page gives code 502 and upstream_status 500. Transport failures use
            // SleptStatus instead.
            code = transport ? SleptStatus : 502;
            string why = transport
                ? "no answer from the GalsaTra cloud (transport)"
                : ("the address answered HTTP " + reached
                   + " without GalsaTra's envelope: it is not the GalsaTra control plane speaking (hosting down or misrouted)");
            // For writes, the reply says the outcome is unknown and adds outcome UNKNOWN, so the
            // agent checks the file before repeating the call. For reads, the reply tells the
            // agent to repeat the call shortly.
            string sentence = why + "." + (writes
                ? " It is NOT known whether the change was applied: read or stat the file before repeating it."
                : " Nothing was read; repeat the call shortly.");
            return "{\"ok\":false,\"error\":\"" + JEsc(failCode)
                + "\",\"upstream_status\":" + reached + ",\"reason\":\"" + JEsc(sentence) + "\""
                // transient:true asserts "repeat as-is" - only ever for transport failures
                + (transport ? ",\"retry_after_seconds\":5,\"transient\":true" : "")
                + (writes ? ",\"outcome\":\"UNKNOWN\"" : "") + "}";
        }

        /// <summary>Posts an agent_session_wait cloud project event. Best-effort: never throws.</summary>
        private static void RecordSessionWait(string projectId, string agentLabel)
        {
            // No grant id is passed to EventToken, and the decision text is fixed.
            string site = GetSite(projectId);
            if (string.IsNullOrEmpty(site)) return;
            try
            {
                string cap = EventToken(site, null);
                if (string.IsNullOrEmpty(cap)) return;
                var sb = new StringBuilder();
                sb.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(site))).Append("\",\"events\":[{");
                sb.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
                sb.Append("\"category\":\"grant\",\"event_type\":\"agent_session_wait\",");
                sb.Append("\"actor\":\"").Append(JEsc(GetAuthor())).Append("\",");
                sb.Append("\"agent_id\":\"").Append(JEsc(string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel)).Append("\",");
                sb.Append("\"source\":\"agent_grant\",\"operation\":\"wait\",");
                sb.Append("\"decision\":\"waiting for the project to free up\"");
                sb.Append("}]}");
                RemoteApi.PostJson("/coord/events/append.php", sb.ToString(), cap, FeedbackSentChars);
            }
            catch { }
        }

        /// <summary>Persist a session-end summary as an agent_session_ended
        /// project event. Best-effort: never throws.</summary>
        private static void RecordSessionEnd(string projectId, string agentLabel, string changelog, string cloudGrantId = null)
        {
            // Applies the same 600-character cut as the start event, but unlike RecordSessionStart
            // it writes no local coordination entry.
            string site = GetSite(projectId);
            if (string.IsNullOrEmpty(site)) return;
            string actor = GetAuthor();
            string doing = string.IsNullOrEmpty(changelog) ? "(no summary provided)" : changelog.Trim();
            if (doing.Length > 600) doing = doing.Substring(0, 600);
            try
            {
                string cap = EventToken(site, cloudGrantId);
                if (!string.IsNullOrEmpty(cap))
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"site_name\":\"").Append(JEsc(ProjectRef.Wire(site))).Append("\",\"events\":[{");
                    sb.Append("\"event_id\":\"evt_").Append(Guid.NewGuid().ToString("N")).Append("\",");
                    sb.Append("\"category\":\"grant\",\"event_type\":\"agent_session_ended\",");
                    sb.Append("\"actor\":\"").Append(JEsc(actor)).Append("\",");
                    sb.Append("\"agent_id\":\"").Append(JEsc(string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel)).Append("\",");
                    sb.Append("\"source\":\"agent_grant\",\"operation\":\"session\",");
                    sb.Append("\"decision\":\"").Append(JEsc(doing)).Append("\"");
                    sb.Append("}]}");
                    RemoteApi.PostJson("/coord/events/append.php", sb.ToString(), cap, FeedbackSentChars);
                }
            }
            catch { }
        }

        /// <summary>Build csr_reserve_failed body without server details.</summary>
        private static string BuildReserveFailed(string csrError, int hs, string projectId)
        {
            // Passes no server message or field, so the reply is the short refusal unless the code
            // names FORBIDDEN or CAPABILITY.
            return BuildReserveFailed(csrError, hs, projectId, null, null);
        }

        /// <summary>Build csr_reserve_failed body, carrying the server's message and field
        /// when present; a FORBIDDEN/CAPABILITY code becomes SESSION_NOT_ALLOWED.</summary>
        internal static string BuildReserveFailed(string csrError, int hs, string projectId, string serverMessage, string serverField)
        {
            // With no error code, the HTTP status stands in as http_<status>; for example, 500
            // gives http_500.
            string csr = !string.IsNullOrEmpty(csrError) ? csrError : ("http_" + hs);
            // FORBIDDEN or CAPABILITY anywhere in the code, in any letter case (for example
            // ERR_FORBIDDEN), replaces the whole reply with SESSION_NOT_ALLOWED and drops the
            // server's message and field.
            if (csr.IndexOf("FORBIDDEN", StringComparison.OrdinalIgnoreCase) >= 0
                || csr.IndexOf("CAPABILITY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "{\"ok\":false,\"error\":\"SESSION_NOT_ALLOWED\",\"reason\":\"Your role on this project does not allow opening an agent session (the GalsaTra server requires session.open: REVIEWER or above). Reads keep working with project_name alone. A project OWNER can change your role. Do NOT use direct FTP.\"}";
            }
            string sm = (serverMessage ?? "").Trim();
            string sf = (serverField ?? "").Trim();
            // The server message is trimmed and capped at 1200 characters and the field at 120, so
            // the reply has a bounded length.
            if (sm.Length > 1200) sm = sm.Substring(0, 1200);
            if (sf.Length > 120) sf = sf.Substring(0, 120);
            bool none = sm.Length == 0 && sf.Length == 0;
            // With neither a message nor a field, the short reply omits server_code. Otherwise
            // server_code, the field if present and the message are added.
            if (none)
                return "{\"ok\":false,\"error\":\"CLOUD_SESSION_RESERVE_FAILED\",\"reason\":\"GalsaTra cloud refused to open a session on this project (" + JEsc(csr) + ") - this is NOT transient. Do NOT use direct FTP.\"}";
            return "{\"ok\":false,\"error\":\"CLOUD_SESSION_RESERVE_FAILED\",\"server_code\":\"" + JEsc(csr) + "\""
                + (sf.Length > 0 ? ",\"field\":\"" + JEsc(sf) + "\"" : "")
                + ",\"reason\":\"GalsaTra cloud refused to open a session on this project ("
                + JEsc(csr) + (sf.Length > 0 ? ", field " + JEsc(sf) : "") + ")"
                + (sm.Length > 0 ? ": " + JEsc(sm) : "")
                + " - this is NOT transient: fix what the server names and call open_project again. Do NOT use direct FTP.\"}";
        }

        /// <summary>Minimal JSON string escaper: quote, backslash and control
        /// characters are escaped per RFC 8259.</summary>
        private static string JEsc(string s)
        {
            // Null and empty input both give an empty string, so callers write "" for a missing
            // value.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    case '\b': sb.Append("\\b");  break;
                    case '\f': sb.Append("\\f");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
