/*
 * The relay routes of the loopback bridge: each /mcp/bridge/<name> a tool posts its arguments to,
 * done through the core's own clients. request_grant (open_project) opens a cloud session with the
 * project's open capability and binds it to a new local grant; finish_session closes it with its
 * handoff; keep_session_alive beats it. The changes (write_file, write_files, edit_file,
 * edit_files, append_file, copy_file, move_files, delete_path, team_update) need the live grant of
 * a session, pass every path through the bridge's authorization and go to the FTP exec plane (or
 * the delete walk) with the session's capability; the single reads (read_file, stat) ride the
 * batch reads, recent_changes and write_status read with the project name alone. syndication_* go
 * to the agent plane's Syndication endpoints, program (project_program) to the project's program,
 * suggestions to the suggestion lists, project_memory to the context memory, agent_memory (the
 * agent's memory files, at finish_session) to the memory cloud, coworking_* to the
 * signed order exchange and the assignments boundary, db to the database plane; the scans and
 * code_map are in AgentControlBridge.Scan.cs. A name no route here serves answers false, and the
 * dispatcher gives its 404.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace GalsaTra
{
    internal static partial class AgentControlBridge
    {
        /// <summary>Serves one /mcp/bridge/ route; false when no route here has that name.</summary>
        static bool HandleRelayRoute(HttpListenerContext ctx, string name, string body)
        {
            switch (name)
            {
                case "request_grant": RequestGrantRoute(ctx, body); return true;
                case "finish_session": FinishSessionRoute(ctx, body); return true;
                case "keep_session_alive": KeepAliveRoute(ctx, body); return true;
                case "read_file":
                case "stat":
                    {
                        // One path as the batch read it stands for; the line slice rides in the path object.
                        string p = JStr(body, "path");
                        var item = new StringBuilder("{\"path\":").Append(MiniJson.Q(p));
                        foreach (string k in new[] { "start_line", "end_line", "max_line_len" })
                        {
                            string raw = AgentMcpServer.TopLevelRaw(body, k);
                            if (raw != null && name == "read_file") item.Append(",\"").Append(k).Append("\":").Append(raw);
                        }
                        string one = name == "read_file" ? "[" + item.Append("}") + "]" : "[" + MiniJson.Q(p) + "]";
                        ReadRelay(ctx, name == "read_file" ? "read_batch" : "stat_batch", WithRawLast(WithoutTopKeys(body, "paths"), "paths", one));
                        return true;
                    }
                case "write_file":
                case "write_files":
                case "write_batch":
                    WriteRoute(ctx, name, body); return true;
                case "edit_file":
                case "edit_files":
                case "patch":
                case "patch_batch":
                    PatchRoute(ctx, name, body); return true;
                case "append_file": AppendRoute(ctx, body); return true;
                case "copy_file": CopyRoute(ctx, body); return true;
                case "move_files":
                case "move_batch":
                    MoveRoute(ctx, body); return true;
                case "delete_path": DeleteRoute(ctx, body); return true;
                case "recent_changes": RecentChangesRoute(ctx, body); return true;
                case "program": ProgramRoute(ctx, body); return true;
                case "planning_preflight": ProgramRoute(ctx, WithKeyLast(WithoutTopKeys(body, "action"), "action", "planning_preflight")); return true;
                case "suggestions": SuggestionsRoute(ctx, body); return true;
                case "team_update": TeamUpdateRoute(ctx, body); return true;
                case "project_memory": ProjectMemoryRoute(ctx, body); return true;
                case "agent_memory": AgentMemoryRoute(ctx, body); return true;
                case "coworking_propose_task": CoworkingProposeRoute(ctx, body); return true;
                case "coworking_task_status":
                case "coworking_task_update":
                    CoworkingAssignmentRoute(ctx, name, body); return true;
                case "write_status": WriteStatusRoute(ctx, body); return true;
                case "db": DbRoute(ctx, body); return true;
                case "code_map": CodeMapRoute(ctx, body); return true;
            }
            if (_scanOpOf.TryGetValue(name, out string scanOp)) { ScanRoute(ctx, scanOp, body); return true; }
            if (name.StartsWith("syndication_", StringComparison.Ordinal) && SyndicationCloudPath("/" + name) != null)
            {
                SyndicationRoute(ctx, name, body);
                return true;
            }
            return false;
        }

        // ---- sessions -----------------------------------------------------------------------

        /// <summary>open_project: a cloud session on the named project, bound to a new local grant.
        /// The answer is the cloud's, with the grant (local grant_id, expiry, server_session_id)
        /// first; a cloud answer without a grant (the operating policy) passes through.</summary>
        static void RequestGrantRoute(HttpListenerContext ctx, string body)
        {
            string project = HintFromBody(body);
            if (project == "")
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PROJECT\",\"reason\":\"open_project needs project_name (list_projects names them)\"}");
                return;
            }
            MembershipEntry m = ResolveMember(ctx, project);
            if (m == null) return;
            string objective = JStr(body, "changelog");
            if (objective == "") objective = JStr(body, "objective");
            string label = JStr(body, "agent_label");
            string runtime = JStr(body, "agent_runtime");
            string mode = JStr(body, "mode");

            // continue_session continues the caller's own live session of this project.
            string continueId = null;
            AgentGrant held = null;
            if (JTrue(body, "continue_session"))
            {
                held = ResolveSessionGrant(JStr(body, "grant_id"));
                if (held != null && held.IsLive && ProjectContextMatches(m.Ref, held)) continueId = held.CloudGrantId;
                else held = null;
            }

            AgentCapability.Result cap = AgentCapability.ForOpen(m.Ref);
            if (cap == null || !cap.Ok)
            {
                int cc;
                string refused = CapFailJson(cap, m.Ref, out cc);
                Respond(ctx, cc, refused);
                return;
            }
            string key = OpenKeyFor(JStr(body, "open_key"), m.Ref, label, runtime, objective, mode, DateTime.UtcNow);
            AgentExecutorClient.SessionMode = mode;
            AgentExecutorClient.SessionContextMinimal = JStr(body, "context") == "minimal";
            AgentExecutorClient.SessionTasksJson = TopLevelArray(body, "tasks");
            AgentExecutorClient.SessionOpenKey = key;
            AgentExecutorClient.SessionResult r = AgentExecutorClient.RequestSession(cap.Token, m.Ref, objective, label, 0,
                JTrue(body, "policy_ack"), TopLevelArray(body, "planned_paths"), continueId, JStr(body, "context") == "full",
                runtime, JStr(body, "environment"));
            if (!r.Ok)
            {
                // A 2xx answer without a grant (the operating policy) is the cloud's own answer.
                if (r.Error == "no_grant_id") { OpenKeyDone(key); Respond(ctx, 200, r.RawData); return; }
                if (r.Error == "transport" || r.HttpStatus == 429 || r.HttpStatus == SleptStatus)
                {
                    Respond(ctx, SleptStatus, TransientOpenJson(r.HttpStatus, true));
                    return;
                }
                OpenKeyDone(key);
                Respond(ctx, r.HttpStatus >= 400 ? r.HttpStatus : 502, BuildReserveFailed(r.Error, r.HttpStatus, m.Ref, r.ServerMessage, r.ServerField));
                return;
            }
            OpenKeyDone(key);

            // The cloud continued the session this PC already holds: the same local grant carries on.
            if (held != null && held.IsLive && string.Equals(held.CloudGrantId, r.GrantId, StringComparison.Ordinal))
            {
                DateTime exp;
                if (DateTime.TryParse(r.ExpiresAtUtc, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out exp))
                    held.ExpiresUtc = DateTime.SpecifyKind(exp, DateTimeKind.Utc);
                NoteSessionConfirmedByServer(held, DateTime.UtcNow);
                NoteHardDeadline(held.GrantId, r.RawData);
                try { AgentGrantPersistence.Upsert(held); } catch { }
                SegnaTraffico(held);
                string same = "{\"grant\":" + held.ToClientJson(null) + ",\"server_session_id\":\"" + JEsc(r.GrantId) + "\",\"project\":\"" + JEsc(m.Ref) + "\",\"note\":\"" + JEsc(SameGrantNote) + "\"}";
                Respond(ctx, 200, WithRawFirst(LooksJson(r.RawData) ? r.RawData : "{\"ok\":true}", "grant", same));
                return;
            }

            string localId = "agt_" + Guid.NewGuid().ToString("N");
            AgentGrant g = AgentGrantStore.RecreateFromPersisted(localId, r.GrantId, m.Ref, string.IsNullOrEmpty(label) ? "agent" : label,
                "write", objective, GetUserId() ?? "", true, true, new List<string>(), new List<string>(),
                SessionIdleLimitSeconds, 500, 50L * 1024 * 1024, r.ExpiresAtUtc);
            if (g == null)
            {
                // The cloud session is open but this PC holds no room for it: close it again.
                try { AgentExecutorClient.RevokeSession(cap.Token, m.Ref, r.GrantId, "local_grant_limit"); } catch { }
                Respond(ctx, 429, "{\"ok\":false,\"error\":\"TOO_MANY_LIVE_SESSIONS\",\"reason\":\"" + JEsc("this PC already holds " + AgentGrantStore.MaxLiveGrants + " live agent sessions: finish one, then open_project again") + "\"}");
                return;
            }
            g.CanonicalProjectId = cap.ProjectId ?? "";
            DateTime now = DateTime.UtcNow;
            NoteSessionConfirmedByServer(g, now);
            NoteHardDeadline(g.GrantId, r.RawData);
            try { AgentGrantPersistence.Upsert(g); } catch { }
            try { FO.Log("AGENTBRIDGE SESSION_OPENED grant=" + g.GrantId + " project=" + m.Ref); } catch { }
            RecordSessionStart(m.Ref, g.AgentLabel, objective, r.GrantId);
            SegnaTraffico(g);

            string grant = "{\"grant\":" + g.ToClientJson(null) + ",\"server_session_id\":\"" + JEsc(r.GrantId) + "\",\"project\":\"" + JEsc(m.Ref) + "\"}";
            string raw = LooksJson(r.RawData) ? r.RawData : "{\"ok\":true}";
            Respond(ctx, 200, WithRawFirst(raw, "grant", grant));
        }

        /// <summary>finish_session: the cloud close with the handoff; the local grant ends whatever
        /// the cloud said (EndTruth words the outcome). A grant this PC already ended by an
        /// earlier finish_session sends the END again (repeat), so an END whose answer was lost or
        /// left the close unconfirmed is completed that way; an expired one still gets its END.</summary>
        static void FinishSessionRoute(HttpListenerContext ctx, string body)
        {
            string gid = JStr(body, "grant_id");
            if (gid == "") { Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_GRANT_ID\",\"reason\":\"finish_session needs the grant_id open_project returned\"}"); return; }
            AgentGrant g = AgentGrantStore.Get(gid);
            bool repeat = g != null && !g.IsLive && g.Status == "completed";
            // An expired session still gets its END (SendEnd falls back to the opening capability).
            bool ended = repeat || ExpiredNotEnded(g);
            if (g == null)
            {
                string fc, fp, fl; DateTime fat;
                if (AgentGrantPersistence.TryGetFinished(gid, out fc, out fp, out fl, out fat) && fc != "" && fp != "")
                {
                    g = new AgentGrant { GrantId = gid, CloudGrantId = fc, ProjectId = fp, AgentLabel = fl, Status = "completed" };
                    repeat = ended = true;
                }
            }
            if (!ended)
            {
                g = ResolveLiveGrant(ctx, gid, g, "Nothing is left to close.");
                if (g == null) return;
            }
            string field, marker;
            if (AgentCallMarkup(body, out field, out marker)) { Respond(ctx, 400, AgentCallMarkupJson(field, marker)); return; }
            string overrideReason = JStr(body, "needs_reply_override");
            if (!ended && overrideReason.Trim() == "")
            {
                string waiting = NeedsReplyRefusal(g.GrantId, g.ProjectId, g.CloudGrantId);
                if (waiting != null) { Respond(ctx, 409, waiting); return; }
            }
            string changelog = JStr(body, "changelog");
            string changed = TopLevelArray(body, "changed_paths");
            string risks = TopLevelArray(body, "risks_noted");
            string feedback = JStr(body, "feedback");
            string extra = EndContributionsJson(body) + FeedbackForEndJson(feedback) + NeedsReplyFinishJson(true, overrideReason)
                + RawMembers(body, "token_usage", "token_usage_status");
            string via; AgentCapability.Result capFail;
            AgentExecutorClient.BatchResult cloud = SendEnd(g.ProjectId, g.CloudGrantId,
                tok => AgentExecutorClient.FinishSession(tok, g.ProjectId, g.CloudGrantId, changelog, changed, risks,
                    JStr(body, "no_durable_knowledge"), JStr(body, "next_action"), extra),
                out via, out capFail);
            if (cloud == null)
            {
                int cc;
                string refused = CapFailJson(capFail, g.ProjectId, out cc);
                Respond(ctx, cc, refused);
                return;
            }
            EndLocally(g, changelog);
            if (NotYourSessionEnd(cloud.RawData, false))
            {
                int nc;
                string nj = NotYourSessionJson(cloud.HttpStatus, cloud.RawData, false, changelog, changed, risks,
                    JStr(body, "next_action"), JStr(body, "no_durable_knowledge"), feedback, out nc);
                Respond(ctx, nc, nj);
                return;
            }
            if (cloud.Ok && !repeat) RecordSessionEnd(g.ProjectId, g.AgentLabel, changelog, g.CloudGrantId);
            int http;
            string truth = EndTruth(repeat, cloud.HttpStatus, cloud.RawData, cloud.Ok ? "" : cloud.Error, false,
                !string.IsNullOrEmpty(changed) || !string.IsNullOrEmpty(risks), feedback.Trim() != "", out http);
            string cut = FeedbackTruncatedJson(feedback, cloud.RawData, true) + FeedbackRepeatJson(feedback, cloud.RawData, repeat);
            if (cut.Length > 0 && truth.StartsWith("{", StringComparison.Ordinal)) truth = "{" + cut + truth.Substring(1);
            if (via != EndViaSession && truth.EndsWith("}", StringComparison.Ordinal))
                truth = truth.Substring(0, truth.Length - 1) + ",\"end_via\":\"" + JEsc(via) + "\",\"end_note\":\"" + JEsc(EndResentNote) + "\"}";
            Respond(ctx, http, truth);
        }

        /// <summary>Ends a grant on this PC: finished, recorded, its proxy and capability dropped.</summary>
        static void EndLocally(AgentGrant g, string summary)
        {
            try { AgentGrantStore.Finish(g.GrantId, summary ?? ""); } catch { }
            try { AgentGrantPersistence.RecordFinished(g.GrantId, g.CloudGrantId, g.ProjectId, g.AgentLabel, DateTime.UtcNow); } catch { }
            try { AgentGrantPersistence.Remove(g.GrantId); } catch { }
            try { StopProxy(g.GrantId); } catch { }
            try { AgentCapability.DropSession(g.CloudGrantId); } catch { }
        }

        /// <summary>keep_session_alive: one heartbeat, with a declared long wait when minutes are given.</summary>
        static void KeepAliveRoute(HttpListenerContext ctx, string body)
        {
            string gid = JStr(body, "grant_id");
            AgentGrant g = ResolveLiveGrant(ctx, gid, AgentGrantStore.Get(gid));
            if (g == null) return;
            int kmin = JIntS(body, "minutes", 0);
            string kwhy = JStr(body, "reason");
            string bad = KeepAliveWaitError(body, kmin, kwhy);
            if (bad != null) { Respond(ctx, 400, "{\"ok\":false,\"error\":\"BAD_WAIT\",\"reason\":\"" + JEsc(bad) + "\"}"); return; }
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            AgentExecutorClient.BatchResult r = AgentExecutorClient.HeartbeatSession(tok, g.ProjectId, g.CloudGrantId, 0, kmin, kwhy);
            string beat = r.Ok ? ((r.RawData ?? "").IndexOf("\"extended\":false", StringComparison.Ordinal) >= 0 ? "not_extended" : "extended") : (r.Error ?? "refused");
            if (beat == "extended")
            {
                g.ExpiresUtc = SlidExpiry(r.RawData, g.TtlSeconds, DateTime.UtcNow);
                if (HardDeadlineOf(g.GrantId) != DateTime.MinValue && g.ExpiresUtc > HardDeadlineOf(g.GrantId)) g.ExpiresUtc = HardDeadlineOf(g.GrantId);
                NoteHardDeadline(g.GrantId, r.RawData);
                NoteServerCheck(g.GrantId, "verified", DateTime.UtcNow);
                try { AgentGrantPersistence.Upsert(g); } catch { }
            }
            else if (!r.Ok && kmin <= 0)
            {
                Respond(ctx, r.Error == "transport" ? SleptStatus : (r.HttpStatus >= 400 ? r.HttpStatus : 502),
                    LooksJson(r.RawData) ? r.RawData : "{\"ok\":false,\"error\":\"" + JEsc(r.Error) + "\"}");
                return;
            }
            string json = "{\"ok\":true,\"beat\":\"" + beat + "\",\"grant\":" + g.ToClientJson(null)
                + (AtHardCap(g.ExpiresUtc, HardDeadlineOf(g.GrantId)) ? ",\"hard_cap_note\":\"" + JEsc(HardCapNote) + "\"" : "") + "}";
            Respond(ctx, 200, KeepAliveWaitAnswer(json, kmin, beat, r.RawData));
        }

        // ---- writes ---------------------------------------------------------------------------

        /// <summary>The live grant a change runs under, after the project check; answers and
        /// returns null when there is none.</summary>
        static AgentGrant ChangeGrant(HttpListenerContext ctx, string body)
        {
            string gid = JStr(body, "grant_id");
            if (gid == "") { Respond(ctx, 403, SessionRequiredJson(HintFromBody(body))); return null; }
            AgentGrant g = ResolveLiveGrant(ctx, gid, AgentGrantStore.Get(gid), "Writes need a live session: open_project, then send the change again with the new grant_id.");
            if (g == null) return null;
            if (!ProjectContextOk(ctx, body)) return null;
            return g;
        }

        /// <summary>The top-level flags of a change call that travel to the exec plane as they are,
        /// then its acknowledgements (over_change, hold_override) as WriteAckOf shapes them.</summary>
        static string ChangeFlags(string body, params string[] keys)
        {
            return RawMembers(body, keys) + WriteAckOf(body);
        }

        /// <summary>The named top-level members of the body as they are, each with a leading comma.</summary>
        static string RawMembers(string body, params string[] keys)
        {
            var sb = new StringBuilder();
            foreach (string k in keys)
            {
                string raw = AgentMcpServer.TopLevelRaw(body, k);
                if (raw != null) sb.Append(",\"").Append(k).Append("\":").Append(raw);
            }
            return sb.ToString();
        }

        /// <summary>A change the exec plane carried out, in the grant audit (local ledger and project event).</summary>
        static void AuditChange(AgentGrant g, string operation, List<string> paths, AgentExecutorClient.BatchResult r)
        {
            if (r == null || !r.Ok || JTrue(r.RawData, "dry_run")) return;
            try { RecordDecision(g.ProjectId, g.AgentLabel, operation, paths, "authorized", null, g.CloudGrantId); } catch { }
        }

        static readonly string[] WriteFlags = { "dry_run", "lint", "keep_all_versions", "ack_findings", "summary_only" };

        /// <summary>write_file / write_files: STOR_BATCH of the files, text sent as content_b64.</summary>
        static void WriteRoute(HttpListenerContext ctx, string name, string body)
        {
            var items = new List<Dictionary<string, object>>();
            if (name == "write_file")
            {
                var one = MiniJson.ParseObject(body);
                if (one != null) items.Add(one);
            }
            else if (MiniJson.Parse(TopLevelArray(body, "files") ?? "") is List<object> arr)
                foreach (object o in arr) if (o is Dictionary<string, object> d) items.Add(d);
            if (items.Count == 0 || items.Exists(d => MiniJson.Str(d, "path") == ""))
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_FILES\",\"reason\":\"every file needs a path (write_files: files:[{path, content | content_b64}]): nothing was written\"}");
                return;
            }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            foreach (var d in items) if (!BridgeAuthorize(ctx, g, "STOR", MiniJson.Str(d, "path"))) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;

            var files = new StringBuilder("[");
            for (int i = 0; i < items.Count; i++)
            {
                var d = items[i];
                string b64 = MiniJson.Str(d, "content_b64");
                if (b64 == "" && !(name == "write_file" && JTrue(body, "truncate"))) b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(MiniJson.Str(d, "content")));
                files.Append(i > 0 ? "," : "").Append("{\"path\":").Append(MiniJson.Q(MiniJson.Str(d, "path")))
                     .Append(",\"content_b64\":").Append(MiniJson.Q(b64));
                string ifMatch = MiniJson.Str(d, "if_match");
                if (ifMatch != "") files.Append(",\"if_match\":").Append(MiniJson.Q(ifMatch));
                files.Append("}");
            }
            files.Append("]");
            AgentExecutorClient.BatchResult r = AgentExecutorClient.StorBatch(tok, g.ProjectId, files.ToString(), ChangeFlags(body, WriteFlags));
            AuditChange(g, "STOR", items.ConvertAll(d => MiniJson.Str(d, "path")), r);
            RelayExec(ctx, r, "WRITE_FAILED", true);
        }

        /// <summary>edit_file / edit_files: server-side edits (PATCH, or PATCH_BATCH for files[]).</summary>
        static void PatchRoute(HttpListenerContext ctx, string name, string body)
        {
            bool batch = name == "edit_files" || name == "patch_batch";
            var paths = new List<string>();
            string files = null, edits = null;
            if (batch)
            {
                files = TopLevelArray(body, "files");
                if (MiniJson.Parse(files ?? "") is List<object> arr)
                    foreach (object o in arr) if (o is Dictionary<string, object> d) paths.Add(MiniJson.Str(d, "path"));
            }
            else
            {
                edits = TopLevelArray(body, "edits");
                if (!string.IsNullOrEmpty(edits)) paths.Add(JStr(body, "path"));
            }
            if (paths.Count == 0 || paths.Contains(""))
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_EDITS\",\"reason\":\"" + (batch ? "files:[{path, edits}]" : "path and edits[]") + " are required: nothing was written\"}");
                return;
            }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            foreach (string p in paths) if (!BridgeAuthorize(ctx, g, "STOR", p)) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            string flags = ChangeFlags(body, "if_match", "expect_final_sha256", "dry_run", "all_findings", "echo_context", "ack_findings", "lint");
            AgentExecutorClient.BatchResult r = batch
                ? AgentExecutorClient.PatchBatch(tok, g.ProjectId, files, flags)
                : AgentExecutorClient.Patch(tok, g.ProjectId, paths[0], edits, flags);
            AuditChange(g, "PATCH", paths, r);
            RelayExec(ctx, r, "EDIT_FAILED", true);
        }

        /// <summary>append_file: the text added at the end of the file, as a server-side edit.</summary>
        static void AppendRoute(HttpListenerContext ctx, string body)
        {
            string path = JStr(body, "path");
            if (path == "") { Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PATH\",\"reason\":\"append_file needs path and text: nothing was written\"}"); return; }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            if (!BridgeAuthorize(ctx, g, "STOR", path)) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            string edits = "[{\"insert_at\":\"end\",\"text\":" + MiniJson.Q(JStr(body, "text")) + "}]";
            RelayExec(ctx, AgentExecutorClient.Patch(tok, g.ProjectId, path, edits, ChangeFlags(body, "ack_findings")), "EDIT_FAILED", true);
        }

        /// <summary>copy_file: each source read from the hosting (RETR) and written to its
        /// destination in one STOR_BATCH.</summary>
        static void CopyRoute(HttpListenerContext ctx, string body)
        {
            var pairs = new List<string[]>();
            if (JStr(body, "from") != "") pairs.Add(new[] { JStr(body, "from"), JStr(body, "to"), JStr(body, "if_match") });
            if (MiniJson.Parse(TopLevelArray(body, "files") ?? "") is List<object> arr)
                foreach (object o in arr) if (o is Dictionary<string, object> d) pairs.Add(new[] { MiniJson.Str(d, "from"), MiniJson.Str(d, "to"), MiniJson.Str(d, "if_match") });
            if (pairs.Count == 0 || pairs.Exists(x => x[0] == "" || x[1] == ""))
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_FILES\",\"reason\":\"copy_file needs from and to (or files:[{from, to}]): nothing was copied\"}");
                return;
            }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            foreach (var x in pairs)
            {
                if (!BridgeAuthorize(ctx, g, "RETR", x[0])) return;
                if (!BridgeAuthorize(ctx, g, "STOR", x[1])) return;
            }
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            var files = new StringBuilder("[");
            for (int i = 0; i < pairs.Count; i++)
            {
                AgentExecutorClient.RetrResult rr = AgentExecutorClient.Retr(tok, g.ProjectId, pairs[i][0]);
                if (!rr.Ok)
                {
                    Respond(ctx, rr.Error == "transport" ? SleptStatus : (rr.HttpStatus >= 400 ? rr.HttpStatus : 502),
                        "{\"ok\":false,\"error\":\"" + JEsc(rr.Error) + "\",\"path\":\"" + JEsc(pairs[i][0]) + "\",\"reason\":\"the source could not be read: nothing was copied\"}");
                    return;
                }
                files.Append(i > 0 ? "," : "").Append("{\"path\":").Append(MiniJson.Q(pairs[i][1]))
                     .Append(",\"content_b64\":").Append(MiniJson.Q(Convert.ToBase64String(rr.Content ?? new byte[0])));
                if (pairs[i][2] != "") files.Append(",\"if_match\":").Append(MiniJson.Q(pairs[i][2]));
                files.Append("}");
            }
            files.Append("]");
            RelayExec(ctx, AgentExecutorClient.StorBatch(tok, g.ProjectId, files.ToString(), ChangeFlags(body, "lint", "ack_findings")), "WRITE_FAILED", true);
        }

        /// <summary>move_files: MOVE_BATCH of moves [{from, to, if_match?}] in one login.</summary>
        static void MoveRoute(HttpListenerContext ctx, string body)
        {
            string moves = TopLevelArray(body, "moves");
            var list = MiniJson.Parse(moves ?? "") as List<object>;
            if (list == null || list.Count == 0 || list.Exists(o => !(o is Dictionary<string, object> d) || MiniJson.Str(d, "from") == "" || MiniJson.Str(d, "to") == ""))
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_MOVES\",\"reason\":\"moves:[{from, to}] is required: nothing was moved\"}");
                return;
            }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            foreach (Dictionary<string, object> d in list)
            {
                if (!BridgeAuthorize(ctx, g, "RNFR", MiniJson.Str(d, "from"))) return;
                if (!BridgeAuthorize(ctx, g, "RNTO", MiniJson.Str(d, "to"))) return;
            }
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            RelayExec(ctx, AgentExecutorClient.MoveBatch(tok, g.ProjectId, moves, ChangeFlags(body, "ack_findings")), "MOVE_FAILED", true);
        }

        /// <summary>delete_path: the whole trees in one walk of the delete endpoint; the walk id
        /// is the same for the same paths, so a repeated call resumes the walk.</summary>
        static void DeleteRoute(HttpListenerContext ctx, string body)
        {
            var paths = JArr(body, "paths");
            string single = JStr(body, "path");
            if (single != "") paths.Insert(0, single);
            if (paths.Count == 0) { Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PATHS\",\"reason\":\"delete_path needs path or paths[]: nothing was deleted\"}"); return; }
            string ifMatch = AgentMcpServer.DeleteIfMatchJson(body, single, paths.Count > 1 ? ExtractJsonArray(body, "paths") : null);
            if (ifMatch == "!") { Respond(ctx, 400, "{\"ok\":false,\"error\":\"BAD_IF_MATCH\",\"reason\":\"with several paths if_match is an object {path: sha256}: nothing was deleted\"}"); return; }
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            bool dryRun = JTrue(body, "dry_run");
            AgentDecision bulk = AgentAuthorizationCore.AuthorizeBulk("delete", paths.Count, dryRun, false, g, AgentProjectState.BuildServerOnly(g.ProjectId));
            if (!bulk.Proceed)
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"" + JEsc(bulk.Code) + "\",\"reason\":\"" + JEsc(bulk.Reason) + "\",\"hint\":\"" + JEsc(bulk.Hint) + "\"}");
                return;
            }
            foreach (string p in paths) if (!BridgeAuthorize(ctx, g, "DELE", p)) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            AgentExecutorClient.DeleteResult r = AgentExecutorClient.DeleteTree(tok, g.ProjectId, paths, dryRun,
                DeleteWalkId(g.ProjectId, paths, dryRun), ifMatch == "" ? null : ifMatch, ChangeFlags(body, "keep_version", "if_match_own_writes"));
            if (r.Ok) { Respond(ctx, 200, r.RawBody); return; }
            if (r.Error == "transport")
            {
                Respond(ctx, SleptStatus, "{\"ok\":false,\"error\":\"DELETE_FAILED\",\"outcome\":\"UNKNOWN\",\"transient\":true,\"reason\":\"no answer from the GalsaTra cloud: it is NOT known what was deleted. Check with stat_many or list_dir, then call delete_path again with the SAME paths (the walk resumes).\"}");
                return;
            }
            Respond(ctx, r.HttpStatus >= 400 ? r.HttpStatus : 502, LooksJson(r.RawBody) ? r.RawBody : "{\"ok\":false,\"error\":\"" + JEsc(r.Error) + "\"}");
        }

        /// <summary>recent_changes: the project's change log (ACTIVITY) through the exec plane;
        /// with grant_id the session's own changes are marked.</summary>
        static void RecentChangesRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string path = JStr(body, "path");
            if (path != "" && AgentAuthorizationCore.ReadPathAllowedRel(path) == null)
            {
                Respond(ctx, 403, "{\"ok\":false,\"error\":\"PATH_DENIED\",\"reason\":\"path escapes the project root, or is a .sync / .galsatra control file\"}");
                return;
            }
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            AgentExecutorClient.BatchResult r = AgentExecutorClient.Activity(tok, project, path, Math.Min(14, JInt(body, "days", 0)), JInt(body, "limit", 0),
                JInt(body, "hours", 0), JTrue(body, "summary_only"), g != null ? g.CloudGrantId : "", JTrue(body, "by_session"), g != null && JTrue(body, "not_mine"));
            RelayExec(ctx, r, "ACTIVITY_FAILED", false);
        }

        /// <summary>list_suggestions: the project's suggestions per section (suggest.php list).</summary>
        static void SuggestionsRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            string section = JStr(body, "section");
            string[] sections = section == "" || section == "all" ? new[] { "planning", "environment" } : new[] { section };
            var sb = new StringBuilder("{\"ok\":true,\"project\":").Append(MiniJson.Q(project)).Append(",\"sections\":{");
            for (int i = 0; i < sections.Length; i++)
            {
                string req = "{\"project\":" + MiniJson.Q(ProjectRef.Wire(project)) + ",\"section\":" + MiniJson.Q(sections[i]) + ",\"action\":\"list\"}";
                AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/coord/suggest.php", ContentLanguage.WithLang(req), 60000);
                if (!r.Ok)
                {
                    int code = r.Error == "transport" ? SleptStatus : (r.HttpStatus >= 400 ? r.HttpStatus : 502);
                    Respond(ctx, code, LooksJson(r.RawData) ? r.RawData : "{\"ok\":false,\"error\":\"" + JEsc(r.Error) + "\"}");
                    return;
                }
                sb.Append(i > 0 ? "," : "").Append(MiniJson.Q(sections[i])).Append(":").Append(AgentExecutorClient.JsonObjAfter(r.RawData, "data") ?? "{}");
            }
            Respond(ctx, 200, sb.Append("}}").ToString());
        }

        /// <summary>project_memory: the project's memory entries, listed (with q) or one read in
        /// full by name, through the context memory boundary.</summary>
        static void ProjectMemoryRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            string name = JStr(body, "name");
            string req = "{\"site_name\":" + MiniJson.Q(ProjectRef.Wire(project))
                + (name == "" ? ",\"action\":\"list\"" + (JStr(body, "q") != "" ? ",\"q\":" + MiniJson.Q(JStr(body, "q")) : "")
                              : ",\"action\":\"get\",\"name\":" + MiniJson.Q(name) + RawMembers(body, "q", "section", "offset", "limit"))
                + "}";
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/coord/context/agent-memory.php", req, 30000);
            RelayCoord(ctx, r, "project_memory");
        }

        /// <summary>agent_memory (at finish_session): the agent's memory files about the session's
        /// project, copied to the project's memory cloud in the session.</summary>
        static void AgentMemoryRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            string req = "{\"site_name\":" + MiniJson.Q(ProjectRef.Wire(g.ProjectId)) + ",\"action\":\"share\"" + RawMembers(body, "source", "scope", "runtime", "files") + "}";
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/coord/context/memory-cloud.php", req, 30000);
            RelayCoord(ctx, r, "agent_memory");
        }

        /// <summary>team_update: a note for the team, recorded in the session.</summary>
        static void TeamUpdateRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            string cloudBody = MergeSessionBody(WithoutTopKeys(body, "grant_id", "project_name", "site_name"), ProjectRef.Wire(g.ProjectId), g.CloudGrantId);
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/agent/team/update.php", cloudBody, 30000);
            RelayCoord(ctx, r, "team_update");
        }

        /// <summary>coworking_propose_task: the signed order exchange (prepare, check, sign,
        /// commit) in the session; without this computer's signing hooks nothing is sent.</summary>
        static void CoworkingProposeRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g = ChangeGrant(ctx, body);
            if (g == null) return;
            string tok = AgentToken(ctx, g, g.ProjectId, true);
            if (tok == null) return;
            string installation = null;
            try { installation = InstallId.GetOrCreate(); } catch { installation = null; }
            var poster = new CoordPoster { Bearer = tok };
            string raw;
            int code = DispatchSigning.ProposeSigned(poster.Post, ProjectRef.Wire(g.ProjectId), g.CloudGrantId,
                WithoutTopKeys(body, "grant_id", "project_name"), installation, BuildVersion(), out raw);
            Respond(ctx, code, raw);
        }

        /// <summary>coworking_task_status (the board, or one assignment) and coworking_task_update
        /// (a step of an assignment, in the session) through the assignments boundary.</summary>
        static void CoworkingAssignmentRoute(HttpListenerContext ctx, string name, string body)
        {
            bool update = name == "coworking_task_update";
            AgentGrant g;
            string project;
            if (update)
            {
                g = ChangeGrant(ctx, body);
                project = g != null ? g.ProjectId : null;
            }
            else project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, update);
            if (tok == null) return;
            var sb = new StringBuilder("{\"site_name\":").Append(MiniJson.Q(ProjectRef.Wire(project)));
            if (update)
            {
                sb.Append(",\"action\":\"update\",\"id\":").Append(MiniJson.Q(JStr(body, "assignment_id")))
                  .Append(",\"step\":").Append(MiniJson.Q(JStr(body, "action")));
                if (JStr(body, "note") != "") sb.Append(",\"note\":").Append(MiniJson.Q(JStr(body, "note")));
                string result = AgentMcpServer.TopLevelRaw(body, "result");
                if (result != null && JStr(body, "action") == "deliver") sb.Append(",\"result\":").Append(result);
            }
            else
            {
                sb.Append(",\"action\":\"board\"");
                string installation = null;
                try { installation = InstallId.GetOrCreate(); } catch { installation = null; }
                if (!string.IsNullOrEmpty(installation)) sb.Append(",\"installation_id\":").Append(MiniJson.Q(installation));
                if (JStr(body, "task_id") != "") sb.Append(",\"id\":").Append(MiniJson.Q(JStr(body, "task_id")));
            }
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/coord/coworking/assignments.php", sb.Append("}").ToString(), 30000);
            RelayCoord(ctx, r, name);
        }

        /// <summary>write_status: the project's write pacing as the exec plane keeps it.</summary>
        static void WriteStatusRoute(HttpListenerContext ctx, string body)
        {
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, false);
            if (tok == null) return;
            RelayExec(ctx, AgentExecutorClient.CoordPost(tok, "/agent/ftp/write-status.php", "{\"project_id\":" + MiniJson.Q(ProjectRef.Wire(project)) + "}", 15000), "WRITE_STATUS_FAILED", false);
        }

        /// <summary>A coordination answer relayed: the cloud's own JSON with its status, a page
        /// that is not the control plane's turned into a structured error.</summary>
        static void RelayCoord(HttpListenerContext ctx, AgentExecutorClient.BatchResult r, string where)
        {
            if (r.Ok) { Respond(ctx, 200, r.RawData); return; }
            int code = r.Error == "transport" ? SleptStatus : (r.HttpStatus >= 400 ? r.HttpStatus : 502);
            string json = LooksJson(r.RawData) ? r.RawData : "{\"ok\":false,\"error\":\"" + JEsc(r.Error) + "\"}";
            Respond(ctx, code, GuardServerPage(code, json, where) ?? json);
        }

        /// <summary>An exec-plane answer relayed: the write-safety refusals as they are, the rest
        /// through ExecRelay (the control plane's verdict verbatim, else one fail-closed shape).</summary>
        static void RelayExec(HttpListenerContext ctx, AgentExecutorClient.BatchResult r, string failCode, bool writes)
        {
            if (r.Ok) { Respond(ctx, 200, r.RawData); return; }
            if (RelayWriteSafety(ctx, r.HttpStatus, r.RawData)) return;
            var resp = new ApiResponse
            {
                HttpStatus = r.HttpStatus, RawBody = r.RawData ?? "", TransportError = r.Error == "transport",
                TransportKind = r.TransportKind ?? "", HostHttpStatus = r.HostHttpStatus, HostServer = r.HostServer ?? "",
            };
            int code;
            string json = ExecRelay(resp, failCode, writes, out code);
            Respond(ctx, code, json);
        }

        // ---- project, conversations, database ----------------------------------------------------

        /// <summary>The project of a call that may run in a session or name its project: the
        /// live grant's when grant_id is given (else its refusal), or the named membership.
        /// g is the grant, null without one. Null after answering.</summary>
        static string CallProject(HttpListenerContext ctx, string body, out AgentGrant g)
        {
            g = null;
            string gid = JStr(body, "grant_id");
            if (gid != "")
            {
                g = ResolveLiveGrant(ctx, gid, AgentGrantStore.Get(gid));
                if (g == null) return null;
                if (!ProjectContextOk(ctx, body)) return null;
                return g.ProjectId;
            }
            string name = HintFromBody(body);
            if (name == "")
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"NO_PROJECT\",\"reason\":\"pass grant_id, or project_name for a read\"}");
                return null;
            }
            MembershipEntry m = ResolveMember(ctx, name);
            return m == null ? null : m.Ref;
        }

        /// <summary>syndication_*: the agent plane's Syndication endpoint of the action. Changes
        /// run in a session; reads also with project_name alone.</summary>
        static void SyndicationRoute(HttpListenerContext ctx, string name, string body)
        {
            string bridgePath = "/" + name;
            bool changes = SyndicationRouteChanges(bridgePath);
            if (changes && JStr(body, "grant_id") == "") { Respond(ctx, 403, SessionRequiredJson(HintFromBody(body))); return; }
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, changes);
            if (tok == null) return;
            string payload = WithoutTopKeys(body, "grant_id", "project_name", "site_name", "out_file");
            string requestId = JStr(body, "request_id");
            if (changes && requestId == "") { requestId = SyndicationClient.NewRequestId(); payload = WithKeyLast(payload, "request_id", requestId); }
            string wire = ProjectRef.Wire(project);
            string cloudBody = g != null && !string.IsNullOrEmpty(g.CloudGrantId)
                ? MergeSessionBody(payload, wire, g.CloudGrantId)
                : WithKeyLast(payload, "site_name", wire);
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, SyndicationCloudPath(bridgePath), cloudBody, 60000);
            int code;
            string answer = SyndicationCloudAnswer(r.Error == "transport" ? 0 : r.HttpStatus, r.RawData, r.Error, bridgePath, requestId,
                r.TransportKind, r.HostHttpStatus, r.HostServer, out code);
            if (!changes && code == 404 && g == null && answer == SyndicationUnavailableJson && r.Error != "transport" && name == "syndication_get")
                answer = SynGetNoSessionOldServerJson;
            Respond(ctx, code, answer);
        }

        /// <summary>project_program: the project's program (planning, environment, journal) through
        /// the cloud's program handler; the changing actions need a session.</summary>
        static void ProgramRoute(HttpListenerContext ctx, string body)
        {
            string action = JStr(body, "action");
            if (action == "") action = "get";
            if (!ProgramActionAllowed(action))
            {
                Respond(ctx, 400, "{\"ok\":false,\"error\":\"UNKNOWN_ACTION\",\"reason\":\"" + JEsc("project_program has no action '" + action + "' (brief, get, search, impact, resolve, journal_append, amend, copy)") + "\"}");
                return;
            }
            bool needsSession = ProgramActionNeedsSession(action);
            if (needsSession && JStr(body, "grant_id") == "") { Respond(ctx, 403, SessionRequiredJson(HintFromBody(body))); return; }
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, needsSession);
            if (tok == null) return;
            string payload = WithKeyLast(WithoutTopKeys(body, "project_name", "site_name", "environment", "out_file", "action"), "action", action);
            string cloudBody = ProgramCloudBody(payload, ProjectRef.Wire(project), g != null ? g.CloudGrantId : null);
            string env = EnvRelay(body);
            if (env.Length > 0) cloudBody = cloudBody.Substring(0, cloudBody.Length - 1) + env + "}";
            AgentExecutorClient.BatchResult r = AgentExecutorClient.CoordPost(tok, "/coord/program.php", cloudBody, 60000);
            RelayCoord(ctx, r, "project_program");
        }

        /// <summary>db_*: the database plane; exec needs a session, the reads the project's read
        /// capability. A call without a clean answer becomes the resend verdict.</summary>
        static void DbRoute(HttpListenerContext ctx, string body)
        {
            string op = TopLevelStr(body, "op").ToUpperInvariant();
            bool writes = !RemoteApi.IsReadOnlyDbOp(op);
            if (writes && JStr(body, "grant_id") == "") { Respond(ctx, 403, SessionRequiredJson(HintFromBody(body))); return; }
            AgentGrant g;
            string project = CallProject(ctx, body, out g);
            if (project == null) return;
            string tok = AgentToken(ctx, g, project, writes);
            if (tok == null) return;
            string payload = WithoutTopKeys(body, "grant_id", "project_name", "site_name", "out_file");
            string cloudBody = "{\"project_id\":\"" + JEsc(ProjectRef.Wire(project)) + "\"" + (payload.Trim().Length > 2 ? "," + payload.Trim().Substring(1) : "}");
            AgentExecutorClient.BatchResult r = AgentExecutorClient.DbExec(tok, cloudBody);
            if (r.Ok) { Respond(ctx, 200, r.RawData); return; }
            if (r.Error == "transport" || !LooksJson(r.RawData))
            {
                Respond(ctx, r.Error == "transport" ? SleptStatus : 502, DbNoAnswerJson(op, r.TransportKind, r.HttpStatus, r.RawData, r.Error));
                return;
            }
            Respond(ctx, r.HttpStatus >= 400 ? r.HttpStatus : 502, r.RawData);
        }

        // ---- JSON ----------------------------------------------------------------------------

        /// <summary>The object with one raw member put first.</summary>
        static string WithRawFirst(string obj, string key, string rawValue)
        {
            string o = (obj ?? "").Trim();
            string inner = o.Length >= 2 && o[0] == '{' && o[o.Length - 1] == '}' ? o.Substring(1, o.Length - 2).Trim() : "";
            return "{\"" + JEsc(key) + "\":" + rawValue + (inner.Length > 0 ? "," + inner : "") + "}";
        }

        /// <summary>The object with one raw member put last.</summary>
        static string WithRawLast(string obj, string key, string rawValue)
        {
            string o = (obj ?? "").Trim();
            string inner = o.Length >= 2 && o[0] == '{' && o[o.Length - 1] == '}' ? o.Substring(1, o.Length - 2).Trim() : "";
            return "{" + (inner.Length > 0 ? inner + "," : "") + "\"" + JEsc(key) + "\":" + rawValue + "}";
        }
    }
}
