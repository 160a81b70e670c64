/*
 * STAND-IN, not the real service. Agent work sessions and capability tokens, as
 * AgentExecutorClient and AgentCapability call them: /agent/sessions/request.php opens a session
 * on a project for the signed-in user (grant_id agt_ + 32 hex, expires_at_utc, coordination with
 * the other live sessions, previous_work from finished ones), heartbeat.php extends it, finish.php
 * closes it with its summary (and records it in the project's activity) and answers the close as
 * stored (cloud_session_closed, status, handoff_recorded / handoff_durably_stored; a finish sent
 * again answers the same), revoke.php ends it,
 * list.php shows a project's live sessions; the activity feed shows a session's entry as the
 * session's row (FeedRow). /iam/capability.php mints a capability token
 * ("snc1." + base64url payload naming sid, project and caps + "." + random) for one project, used
 * as a bearer by the agent bridge; StandInHost accepts it for the project and caps it names.
 */
using System.Text;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class SessionEndpoints
    {
        static bool Live(JsonObject s) =>
            Str(s, "ended_utc").Length == 0
            && DateTime.TryParse(Str(s, "expires_at_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var e) && e > DateTime.UtcNow;

        /// <summary>The close as the bridge's EndTruth reads it, from the stored session: closed
        /// once ended_utc is set; the handoff recorded when a summary, changed paths or risks were
        /// left, and stored where the next session reads it (previous_work) when a summary was.</summary>
        static JsonObject Closed(string id, JsonObject s)
        {
            bool recorded = Str(s, "summary").Length > 0 || s["changed_paths"] != null || s["risks_noted"] != null;
            var o = new JsonObject
            {
                ["grant_id"] = id, ["ended_utc"] = Str(s, "ended_utc"), ["cloud_session_closed"] = !Live(s),
                ["status"] = Str(s, "end") == "revoked" ? "revoked" : "completed",
                ["handoff_recorded"] = recorded, ["handoff_durably_stored"] = Str(s, "summary").Length > 0,
            };
            if (Str(s, "no_durable_knowledge").Length > 0) o["handoff_status"] = "EXPLICIT_NO_KNOWLEDGE";
            return o;
        }

        static string Until(int seconds) => DateTime.UtcNow.AddSeconds(seconds).ToString("yyyy-MM-ddTHH:mm:ssZ");

        /// <summary>
        /// A copy of one activity entry for the feed. An entry about an agent session (its ref is
        /// the session's grant id) becomes that session's row: kind "session", the session's id and
        /// state, its objective, agent, start and end, and the paths it said it changed.
        /// </summary>
        internal static JsonObject FeedRow(StandInHost h, JsonObject entry)
        {
            var row = (JsonObject)entry.DeepClone();
            if (h.Store.Section("agent_sessions")[Str(entry, "ref")] is not JsonObject s) return row;
            string status = Str(s, "ended_utc").Length > 0 ? (Str(s, "end") == "revoked" ? "revoked" : "closed") : Live(s) ? "open" : "abandoned";
            row["kind"] = "session";
            row["session"] = new JsonObject { ["id"] = Str(entry, "ref"), ["status"] = status };
            row["objective"] = Str(s, "objective");
            row["agent"] = Str(s, "actor_label");
            row["ts_start"] = Str(s, "started_utc");
            row["ts_end"] = Str(s, "ended_utc");
            row["files"] = s["changed_paths"]?.DeepClone() ?? new JsonArray();
            return row;
        }

        internal static void Map(StandInHost h)
        {
            var sessions = h.Store.Section("agent_sessions");

            h.Route("POST", "/agent/sessions/request.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                if (r.S("objective").Trim().Length == 0) return Err(400, "ERR_INVALID_FIELD", "objective is required", new JsonObject { ["field"] = "objective" });
                int ttl = (int)Math.Max(60, Math.Min(4 * 3600, Num(r.Body, "ttl_seconds", 3600)));
                var others = new JsonArray();
                var previous = new JsonArray();
                foreach (var kv in sessions)
                {
                    if (kv.Value is not JsonObject s || Str(s, "project_id") != Str(p, "project_id")) continue;
                    if (Live(s)) others.Add(new JsonObject { ["grant_id"] = kv.Key, ["actor_label"] = Str(s, "actor_label"), ["objective"] = Str(s, "objective"), ["since_utc"] = Str(s, "started_utc") });
                    else if (Str(s, "summary").Length > 0) previous.Add(new JsonObject { ["grant_id"] = kv.Key, ["summary"] = Str(s, "summary"), ["ended_utc"] = Str(s, "ended_utc"), ["changed_paths"] = s["changed_paths"]?.DeepClone() });
                }
                string id = "agt_" + RandomHex(16);
                sessions[id] = new JsonObject
                {
                    ["project_id"] = Str(p, "project_id"), ["site_name"] = Str(p, "site_name"), ["user_id"] = r.UserId,
                    ["objective"] = r.S("objective"), ["actor_label"] = r.S("actor_label"), ["agent_runtime"] = r.S("agent_runtime"),
                    ["planned_paths"] = r.Body["planned_paths"]?.DeepClone(), ["started_utc"] = Now(), ["last_beat_utc"] = Now(),
                    ["ttl_seconds"] = ttl, ["expires_at_utc"] = Until(ttl),
                };
                return Ok(new JsonObject
                {
                    ["grant_id"] = id, ["expires_at_utc"] = Until(ttl),
                    ["coordination"] = new JsonObject { ["live_sessions"] = others },
                    ["previous_work"] = previous,
                    ["previous_work_note"] = previous.Count == 0 ? "no earlier finished session on this project" : "",
                });
            });

            h.Route("POST", "/agent/sessions/heartbeat.php", r =>
            {
                var s = sessions[r.S("grant_id")] as JsonObject;
                if (s == null || Str(s, "user_id") != r.UserId) return Err(404, "ERR_SESSION_ID", "no such session");
                if (!Live(s)) return Err(409, "ERR_SESSION_NOT_ACTIVE", "the session has ended");
                s["last_beat_utc"] = Now();
                s["expires_at_utc"] = Until((int)Num(s, "ttl_seconds", 3600));
                if (Num(r.Body, "declare_wait_minutes") > 0) { s["waiting_minutes"] = Num(r.Body, "declare_wait_minutes"); s["waiting_reason"] = r.S("declare_wait_reason"); }
                return Ok(new JsonObject { ["grant_id"] = r.S("grant_id"), ["expires_at_utc"] = Str(s, "expires_at_utc") });
            });

            foreach (var path in new[] { "/agent/sessions/finish.php", "/agent/sessions/revoke.php" })
            {
                bool finish = path.EndsWith("finish.php");
                h.Route("POST", path, r =>
                {
                    var s = sessions[r.S("grant_id")] as JsonObject;
                    if (s == null || Str(s, "user_id") != r.UserId) return Err(404, "ERR_SESSION_ID", "no such session");
                    // A finish sent again for a finished session answers its stored close.
                    if (!Live(s) && finish && Str(s, "end") == "finished") return Ok(Closed(r.S("grant_id"), s));
                    if (!Live(s)) return Err(409, "ERR_SESSION_NOT_ACTIVE", "the session has already ended");
                    s["ended_utc"] = Now();
                    s["end"] = finish ? "finished" : "revoked";
                    if (finish)
                    {
                        foreach (var k in new[] { "summary", "changed_paths", "next_action", "risks_noted", "no_durable_knowledge" })
                            if (r.Body[k] != null) s[k] = r.Body[k]!.DeepClone();
                        if (h.Store.Projects[Str(s, "project_id")] is JsonObject p)
                            MiscEndpoints.Activity(h, p, r.User, "code", "Agent session finished: " + Str(s, "objective"), Str(s, "summary"), r.S("grant_id"));
                    }
                    // Capability tokens of the session end with it.
                    foreach (var kv in h.Store.Section("capabilities"))
                        if (kv.Value is JsonObject c && Str(c, "sid") == r.S("grant_id")) c["revoked_utc"] = Now();
                    return Ok(Closed(r.S("grant_id"), s));
                });
            }

            h.Route("GET", "/agent/sessions/list.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var list = new JsonArray();
                foreach (var kv in sessions)
                    if (kv.Value is JsonObject s && Str(s, "project_id") == Str(p, "project_id") && Live(s))
                        list.Add(new JsonObject
                        {
                            ["grant_id"] = kv.Key, ["actor_label"] = Str(s, "actor_label"), ["objective"] = Str(s, "objective"),
                            ["started_utc"] = Str(s, "started_utc"), ["last_beat_utc"] = Str(s, "last_beat_utc"), ["mine"] = Str(s, "user_id") == r.UserId,
                            ["user_label"] = AuthEndpoints.Label(h.Store.Users[Str(s, "user_id")] as JsonObject),
                        });
                return Ok(new JsonObject { ["sessions"] = list });
            });

            h.Route("POST", "/iam/capability.php", r =>
            {
                if (r.Capability != null) return Err(403, "ERR_CAPABILITY", "a capability cannot mint another");
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string sid = r.S("server_session_id");
                if (sid.Length > 0)
                {
                    var s = sessions[sid] as JsonObject;
                    if (s == null || Str(s, "user_id") != r.UserId || Str(s, "project_id") != Str(p, "project_id")) return Err(409, "ERR_SESSION_ID", "no such session on this project");
                    if (!Live(s)) return Err(409, "ERR_SESSION_NOT_ACTIVE", "the session has ended");
                }
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                bool writer = role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager;
                var caps = new JsonArray();
                foreach (var c in (r.Body["caps"] as JsonArray ?? new JsonArray()).Select(n => n?.GetValue<string>() ?? ""))
                {
                    bool write = c.EndsWith(".write") || c == "deploy.run";
                    if (write && !writer) return Err(403, "ERR_CAPABILITY", "your role does not allow " + c);
                    if ((c == "source.write" || c == "db.write" || c == "deploy.run") && sid.Length == 0) return Err(409, "ERR_SESSION_NOT_ACTIVE", c + " needs a live agent session");
                    caps.Add(c);
                }
                int ttl = (int)Math.Max(60, Math.Min(3600, Num(r.Body, "ttl_seconds", 3600)));
                var payload = new JsonObject { ["sid"] = sid, ["prj"] = Str(p, "project_id"), ["caps"] = caps.DeepClone(), ["exp"] = DateTimeOffset.UtcNow.AddSeconds(ttl).ToUnixTimeSeconds() };
                string token = "snc1." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "." + RandomHex(16);
                h.Store.Section("capabilities")[token] = new JsonObject
                {
                    ["user_id"] = r.UserId, ["project_id"] = Str(p, "project_id"), ["sid"] = sid, ["caps"] = caps,
                    ["purpose"] = r.S("purpose"), ["expires_utc"] = Until(ttl),
                };
                return Ok(new JsonObject { ["token"] = token, ["project_id"] = Str(p, "project_id"), ["caps"] = caps.DeepClone(), ["expires_utc"] = Until(ttl) });
            });
        }
    }
}
