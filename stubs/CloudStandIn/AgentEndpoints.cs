/*
 * STAND-IN, not the real service. The agent plane: capacity heartbeats are stored per account
 * and workstation and read back by the capacity contributors list (agent sessions are in
 * SessionEndpoints). The FTP
 * credentials a project's owner stores (/projects/credentials/store.php, password_b64) stay here
 * and are never handed back (fetch answers 404 server_managed, as CredentialVaultClient expects);
 * /agent/ftp/exec.php then does the FTP work itself, with FluentFTP, on the host, port, user and
 * root those credentials name: LIST (entries = names), RETR (content_b64), STOR, STAT, DELE, RMD,
 * MKD, RENAME (dest), and RETR_BATCH / STOR_BATCH / STAT_BATCH (one "results" row per path).
 * Database work (/agent/db-exec.php, credentials db-test, store-db) is in DbWork. The other
 * /agent/ftp/* calls (delete, observe, write-status) are not carried out: 501.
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

            h.Route("GET", "/coord/capacity/contributors.php", r =>
            {
                var list = new JsonArray();
                var byUser = Obj(h.Store.Section("agent_heartbeats"), "/agent/capacity/heartbeat.php");
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                foreach (var u in byUser)
                {
                    if (p != null && ProjectEndpoints.Member(p, u.Key) == null) continue;
                    if (p == null && u.Key != r.UserId) continue;
                    foreach (var ws in u.Value as JsonObject ?? new JsonObject())
                    {
                        var c = (JsonObject)ws.Value!.DeepClone();
                        c["user_id"] = u.Key;
                        c["workstation_id"] = ws.Key;
                        list.Add(c);
                    }
                }
                return Ok(new JsonObject { ["contributors"] = list });
            });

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
                bool read = op == "LIST" || op == "RETR" || op == "STAT" || op == "RETR_BATCH" || op == "STAT_BATCH" || FtpExecOps.IsRead(op);
                if (!r.Can(read ? "source.read" : "source.write")) return Err(403, "ERR_CAPABILITY", "this capability does not allow " + (read ? "reading" : "writing") + " the site's files");
                if (!read)
                {
                    string role = ProjectEndpoints.RoleOf(p, r.UserId);
                    if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_CAPABILITY", "your role does not allow writing");
                }
                var result = FtpWork.Run(c, op, r.Body);
                if (op is "STOR" or "DELE" or "RMD" or "MKD" or "RENAME" or "STOR_BATCH")
                    MiscEndpoints.Activity(h, p, r.User, "code", op + " " + (r.S("path").Length > 0 ? r.S("path") : "(batch)"), result.Status == 200 ? "done" : Str(result.Json as JsonObject, "message"), "");
                return result;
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

            foreach (var path in new[] { "/agent/ftp/delete.php", "/agent/ftp/observe.php", "/agent/ftp/write-status.php" })
                h.Route("POST", path, r => Err(501, "ERR_NOT_IMPLEMENTED_IN_STANDIN", "the local stand-in does not carry out server-side FTP or database work"));
        }
    }
}
