/*
 * STAND-IN, not the real service. The agent plane: capacity heartbeats are stored per account
 * and workstation and read back by the capacity contributors list (WorkloadEndpoints; agent
 * sessions are in SessionEndpoints). The FTP
 * credentials a project's owner stores (/projects/credentials/store.php, password_b64) stay here
 * and are never handed back (fetch answers 404 server_managed, as CredentialVaultClient expects);
 * /agent/ftp/exec.php then does the FTP work itself, with FluentFTP, on the host, port, user and
 * root those credentials name: LIST (entries = names), RETR (content_b64), STOR, STAT, DELE, RMD,
 * MKD, RENAME (dest), RETR_BATCH / STOR_BATCH / STAT_BATCH (one "results" row per path), PATCH /
 * PATCH_BATCH (edits) and MOVE_BATCH; /agent/ftp/delete.php walks whole trees. In an agent session
 * (the capability's sid) the session's baselines go with the work (FtpWork.Unsafe). Each write is kept
 * in the project's change log ("ftp_writes": who, session, op, paths), which ACTIVITY
 * (recent_changes) reads back and /agent/ftp/write-status.php answers from (no pacing here).
 * /agent/team/update.php keeps an agent's team notes (TU-n) per project. Database work
 * (/agent/db-exec.php, credentials db-test, store-db) is in DbWork. /agent/ftp/observe.php is not
 * carried out: 501.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class AgentEndpoints
    {
        internal static void Map(StandInHost h)
        {
            foreach (var path in new[] { "/agent/capacity/heartbeat.php" })
            {
                string pth = path;
                h.Route("POST", pth, r =>
                {
                    string ws = r.S("workstation_id");
                    if (ws.Length == 0) ws = r.Headers["X-GalsaTra-Workstation"].ToString();
                    var row = Obj(Obj(Obj(h.Store.Section("agent_heartbeats"), pth), r.UserId), ws.Length > 0 ? ws : "unknown");
                    foreach (var kv in r.Body) row[kv.Key] = kv.Value?.DeepClone();
                    row["received_utc"] = Now();
                    return Ok(new JsonObject { ["received_utc"] = Str(row, "received_utc") });
                });
            }

            h.Route("POST", "/projects/credentials/store.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                if (ProjectEndpoints.RoleOf(p, r.UserId) != ProjectEndpoints.Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner stores the project's FTP credentials");
                string pw;
                try { pw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(r.S("password_b64"))); }
                catch { return Err(400, "ERR_INVALID_FIELD", "password_b64 is not base64", new JsonObject { ["field"] = "password_b64" }); }
                var old = p["ftp_credential"] as JsonObject;
                var c = new JsonObject
                {
                    ["credential_id"] = "cred_" + RandomHex(8),
                    ["credential_version"] = Num(old, "credential_version") + 1,
                    ["encryption_version"] = 0,
                    ["host"] = r.S("ftp_host"), ["user"] = r.S("ftp_user"), ["port"] = Num(r.Body, "ftp_port", 21),
                    ["root"] = r.S("ftp_root").Length > 0 ? r.S("ftp_root") : "/", ["password"] = pw, ["stored_utc"] = Now(),
                };
                p["ftp_credential"] = c;
                return Ok(new JsonObject { ["credential_id"] = Str(c, "credential_id"), ["credential_version"] = Num(c, "credential_version"), ["encryption_version"] = 0 });
            });

            h.Route("GET", "/projects/credentials/fetch.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("project_id"));
                if (p == null || p["ftp_credential"] == null) return Err(404, "ERR_NOT_FOUND", "no credential stored for this project");
                return Err(404, "ERR_SERVER_MANAGED", "the credential stays on the server", new JsonObject { ["server_managed"] = true });
            });

            h.Route("POST", "/projects/credentials/revoke.php", r =>
            {
                foreach (var kv in h.Store.Projects)
                    if (kv.Value is JsonObject p && p["ftp_credential"] is JsonObject c && Str(c, "credential_id") == r.S("credential_id")
                        && ProjectEndpoints.RoleOf(p, r.UserId) == ProjectEndpoints.Owner)
                    {
                        p.Remove("ftp_credential");
                        return Ok(new JsonObject { ["credential_id"] = Str(c, "credential_id"), ["credential_version"] = Num(c, "credential_version") });
                    }
                return Err(404, "ERR_NOT_FOUND", "no such credential");
            });

            h.Route("POST", "/agent/ftp/exec.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var c = p["ftp_credential"] as JsonObject;
                if (c == null) return Err(409, "ERR_NO_CREDENTIAL", "the project's owner has not stored the FTP credentials yet");
                string op = r.S("op").ToUpperInvariant();
                bool read = op == "LIST" || op == "RETR" || op == "STAT" || op == "RETR_BATCH" || op == "STAT_BATCH" || op == "ACTIVITY" || FtpExecOps.IsRead(op);
                if (!r.Can(read ? "source.read" : "source.write")) return Err(403, "ERR_CAPABILITY", "this capability does not allow " + (read ? "reading" : "writing") + " the site's files");
                if (!read)
                {
                    string role = ProjectEndpoints.RoleOf(p, r.UserId);
                    if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_CAPABILITY", "your role does not allow writing");
                }
                if (op == "ACTIVITY") return Changes(p, r);
                var result = FtpWork.Run(c, op, r.Body, Baselines(h, r));
                if (op is "STOR" or "DELE" or "RMD" or "MKD" or "RENAME" or "STOR_BATCH" or "PATCH" or "PATCH_BATCH" or "MOVE_BATCH")
                {
                    MiscEndpoints.Activity(h, p, r.User, "code", op + " " + (r.S("path").Length > 0 ? r.S("path") : "(batch)"), result.Status == 200 ? "done" : Str(result.Json as JsonObject, "message"), "");
                    Wrote(p, r, op, result);
                }
                return result;
            });

            h.Route("POST", "/agent/ftp/delete.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                if (p["ftp_credential"] is not JsonObject c) return Err(409, "ERR_NO_CREDENTIAL", "the project's owner has not stored the FTP credentials yet");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                if (!r.Can("source.write") || role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_CAPABILITY", "this capability or role does not allow deleting the site's files");
                var result = FtpWork.Run(c, FtpWork.DeleteWalk, r.Body, Baselines(h, r));
                MiscEndpoints.Activity(h, p, r.User, "code", "DELETE " + string.Join(", ", (r.Body["paths"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString())), result.Status == 200 ? "done" : Str(result.Json as JsonObject, "message"), "");
                Wrote(p, r, "DELETE", result);
                return result;
            });

            // Write status: the stand-in keeps no pacing or back-off (each call is one login), so the
            // phase follows the project's last write through the exec plane.
            h.Route("POST", "/agent/ftp/write-status.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var last = Arr(p, "ftp_writes").LastOrDefault() as JsonObject;
                var o = new JsonObject
                {
                    ["project_id"] = Str(p, "project_id"), ["phase"] = last == null || Bool(last, "ok") ? "ok" : "unknown", ["retry_after_seconds"] = 0,
                    ["pacing"] = "none: the stand-in logs in to the FTP server once per call and keeps no back-off",
                };
                if (last != null) o["last_write"] = new JsonObject { ["ts_utc"] = Str(last, "ts_utc"), ["op"] = Str(last, "op"), ["ok"] = Bool(last, "ok"), ["code"] = Str(last, "code") };
                return Ok(o);
            });

            h.Route("POST", "/agent/team/update.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string kind = r.S("kind").ToUpperInvariant();
                if (!new[] { "DISCOVERY", "DECISION", "RISK", "QUESTION", "BLOCKER", "FAILED_APPROACH" }.Contains(kind))
                    return Err(400, "ERR_INVALID_FIELD", "kind must be DISCOVERY, DECISION, RISK, QUESTION, BLOCKER or FAILED_APPROACH", new JsonObject { ["field"] = "kind" });
                if (r.S("text").Trim().Length == 0) return Err(400, "ERR_INVALID_FIELD", "text is required", new JsonObject { ["field"] = "text" });
                var list = Arr(p, "team_updates");
                var mine = list.OfType<JsonObject>().Where(u => Str(u, "user_id") == r.UserId).ToList();
                var same = r.S("client_update_id").Length > 0 ? mine.FirstOrDefault(u => Str(u, "client_update_id") == r.S("client_update_id")) : null;
                if (same != null) return Ok(new JsonObject { ["update_id"] = Str(same, "id"), ["kind"] = Str(same, "kind"), ["created_utc"] = Str(same, "created_utc"), ["repeat"] = true });
                var item = r.S("corrects").Length > 0 ? mine.FirstOrDefault(u => Str(u, "id") == r.S("corrects")) : null;
                if (r.S("corrects").Length > 0 && item == null) return Err(404, "ERR_NOT_FOUND", "no note of yours with this id", new JsonObject { ["field"] = "corrects" });
                if (item == null)
                {
                    item = new JsonObject { ["id"] = "TU-" + (list.Count + 1), ["user_id"] = r.UserId, ["created_utc"] = Now() };
                    list.Add(item);
                }
                else item["corrected_utc"] = Now();
                var session = h.Store.Section("agent_sessions")[r.S("grant_id")] as JsonObject;
                item["kind"] = kind; item["text"] = r.S("text"); item["session_ref"] = r.S("grant_id");
                item["by"] = Str(session, "actor_label").Length > 0 ? Str(session, "actor_label") : "Agent of " + AuthEndpoints.Label(r.User);
                foreach (var k in new[] { "related_paths", "labels", "supersedes", "refutes", "resolves", "client_update_id" })
                    if (r.Body[k] != null) item[k] = r.Body[k]!.DeepClone();
                MiscEndpoints.Activity(h, p, r.User, "collaboration", "Team update " + Str(item, "id") + " (" + kind + "): " + r.S("text"), "", Str(item, "id"));
                return Ok(new JsonObject { ["update_id"] = Str(item, "id"), ["kind"] = kind, ["created_utc"] = Str(item, "created_utc"), ["corrected"] = item["corrected_utc"] != null });
            });

            h.Route("POST", "/projects/credentials/db-test.php", r => DbWork.Test(r.Body));

            h.Route("POST", "/projects/credentials/store-db.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers store database credentials");
                var conn = Obj(p, "connections");
                var my = Obj(conn, "mysql");
                string id = r.S("connection").Length > 0 ? r.S("connection") : "main";
                if (Bool(r.Body, "revoke"))
                {
                    if (my[id] is JsonObject had) { had.Remove("password"); conn["revision"] = Num(conn, "revision") + 1; }
                    return Ok(new JsonObject { ["connection"] = id, ["revoked"] = true });
                }
                var test = DbWork.Test(new JsonObject { ["db_host"] = r.S("db_host"), ["db_user"] = r.S("db_user"), ["db_port"] = Num(r.Body, "db_port", 3306), ["db_name"] = r.S("db_default"), ["password_b64"] = r.S("password_b64") });
                var row = my[id] as JsonObject ?? new JsonObject { ["connection_id"] = id };
                row["label"] = r.S("connection_label").Length > 0 ? r.S("connection_label") : id;
                row["host"] = r.S("db_host"); row["user"] = r.S("db_user"); row["port"] = Num(r.Body, "db_port", 3306);
                row["db_default"] = r.S("db_default"); row["db_names"] = r.Body["db_names"]?.DeepClone() ?? new JsonArray();
                try { row["password"] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(r.S("password_b64"))); } catch { }
                row["revision"] = Num(row, "revision") + 1;
                row["updated_at_utc"] = Now();
                my[id] = row;
                conn["revision"] = Num(conn, "revision") + 1;
                return Ok(new JsonObject
                {
                    ["credential_id"] = "dbcred_" + id, ["credential_version"] = Num(row, "revision"),
                    ["verified"] = test.Status == 200, ["via_gateway"] = false,
                });
            });

            h.Route("POST", "/agent/db-exec.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project_id"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                bool write = r.S("op").ToUpperInvariant() == "EXEC";
                if (!r.Can(write ? "db.write" : "db.read")) return Err(403, "ERR_CAPABILITY", "this capability does not allow " + (write ? "writing to" : "reading") + " the database");
                return DbWork.Exec(p, r.Body, role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager);
            });

            h.Route("POST", "/agent/ftp/observe.php", r => Err(501, "ERR_NOT_IMPLEMENTED_IN_STANDIN", "the local stand-in does not carry out server-side FTP or database work"));
        }

        /// <summary>The baselines (path: sha256) of the agent session the capability carries, null without one.</summary>
        static JsonObject Baselines(StandInHost h, Req r) =>
            r.Capability != null && h.Store.Section("agent_sessions")[Str(r.Capability, "sid")] is JsonObject session ? Obj(session, "baselines") : null;

        /// <summary>A write through the exec plane (or the delete walk) in the project's change
        /// log: who, which session, the op and the paths it changed; dry runs change nothing.</summary>
        static void Wrote(JsonObject p, Req r, string op, Reply result)
        {
            var data = (result.Json as JsonObject)?["data"] as JsonObject;
            if (Bool(data, "dry_run")) return;
            var paths = new JsonArray();
            if (data?["results"] is JsonArray rows)
            {
                foreach (var row in rows.OfType<JsonObject>().Where(x => Bool(x, "ok")))
                    foreach (var k in new[] { "path", "from", "to" }) if (Str(row, k).Length > 0) paths.Add(Str(row, k));
            }
            else if (data?["paths"] is JsonArray gone) foreach (var n in gone) paths.Add(n?.ToString());
            else foreach (var k in new[] { "path", "dest" }) if (r.S(k).Length > 0) paths.Add(r.S(k));
            Arr(p, "ftp_writes").Add(new JsonObject
            {
                ["ts_utc"] = Now(), ["user_id"] = r.UserId, ["actor"] = AuthEndpoints.Label(r.User), ["session_ref"] = Str(r.Capability, "sid"),
                ["op"] = op, ["paths"] = paths, ["ok"] = result.Status == 200, ["code"] = Str(result.Json as JsonObject, "code"),
            });
        }

        /// <summary>ACTIVITY: the project's changes through the exec plane, newest first, in the
        /// window asked (hours, or days up to 14), for one path when given; with the session's
        /// server_session_id its own are marked by_you (and left out with not_mine).</summary>
        static Reply Changes(JsonObject p, Req r)
        {
            string path = r.S("path").Trim('/');
            long hours = Num(r.Body, "hours") > 0 ? Num(r.Body, "hours") : 24 * Math.Min(14, Num(r.Body, "days") > 0 ? Num(r.Body, "days") : 14);
            long limit = Num(r.Body, "limit") > 0 ? Num(r.Body, "limit") : 50;
            string since = DateTime.UtcNow.AddHours(-hours).ToString("yyyy-MM-ddTHH:mm:ssZ"), sid = r.S("server_session_id");
            var rows = new List<JsonObject>();
            foreach (var w in Arr(p, "ftp_writes").OfType<JsonObject>().Reverse())
            {
                if (!Bool(w, "ok") || string.CompareOrdinal(Str(w, "ts_utc"), since) < 0) continue;
                var touched = (w["paths"] as JsonArray ?? new JsonArray()).Select(n => (n?.ToString() ?? "").Trim('/')).ToList();
                if (path.Length > 0 && !touched.Any(t => t == path || t.StartsWith(path + "/"))) continue;
                bool byYou = sid.Length > 0 && Str(w, "session_ref") == sid;
                if (byYou && Bool(r.Body, "not_mine")) continue;
                rows.Add(new JsonObject
                {
                    ["ts_utc"] = Str(w, "ts_utc"), ["actor"] = Str(w, "actor"), ["op"] = Str(w, "op"), ["paths"] = w["paths"]?.DeepClone(),
                    ["session_ref"] = Str(w, "session_ref"), ["by_you"] = byYou,
                });
            }
            var o = new JsonObject { ["project_id"] = Str(p, "project_id"), ["window_hours"] = hours, ["count"] = rows.Count };
            if (path.Length > 0) o["path"] = r.S("path");
            if (!Bool(r.Body, "summary_only")) o["changes"] = new JsonArray(rows.Take((int)limit).Select(x => (JsonNode)x).ToArray());
            if (Bool(r.Body, "by_session"))
                o["by_session"] = new JsonArray(rows.GroupBy(x => Str(x, "session_ref")).Select(g => (JsonNode)new JsonObject
                    { ["session_ref"] = g.Key, ["actor"] = Str(g.First(), "actor"), ["changes"] = g.Count(), ["by_you"] = Bool(g.First(), "by_you") }).ToArray());
            return Ok(o);
        }
    }
}
