/*
 * STAND-IN, not the real service. A project's hosting (FTP) and MySQL connections as
 * ProjectConnectionsClient reads them from /projects/connections.php: GET ?project= gives the
 * state (project_id, site_name, revision, can_edit, hosting, mysql[], removed[]); POST "upsert"
 * (kind hosting or mysql, fields, optional password_b64) and "remove" change it, refused with 409
 * ERR_CONNECTIONS_CHANGED (and the current state under data.state) when expected_revision is not
 * the current one. The hosting connection with its password is what /agent/ftp/exec.php logs in
 * with. Passwords are kept here and never sent back: the state only says password_stored.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ConnectionsEndpoints
    {
        internal static void Map(StandInHost h)
        {
            h.Route("GET", "/projects/connections.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                return Ok(State(h, p, r));
            });

            h.Route("POST", "/projects/connections.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager)
                    return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can change the connections", new JsonObject { ["state"] = State(h, p, r) });
                var conn = Obj(p, "connections");
                if (Num(r.Body, "expected_revision", -1) != Num(conn, "revision"))
                    return Err(409, "ERR_CONNECTIONS_CHANGED", "the connections changed since you read them", new JsonObject { ["state"] = State(h, p, r) });
                string action = r.S("action"), kind = r.S("kind");
                var fields = r.Body["fields"] as JsonObject ?? new JsonObject();
                var who = new JsonObject { ["user_id"] = r.UserId, ["label"] = AuthEndpoints.Label(r.User) };
                bool created = false, pwChanged = false;
                if (action == "upsert" && kind == "hosting")
                {
                    var hs = conn["hosting"] as JsonObject;
                    created = hs == null;
                    hs ??= new JsonObject();
                    foreach (var k in new[] { "protocol", "encryption", "host", "port", "user", "remote_root" })
                        if (fields[k] != null) hs[k] = fields[k]!.DeepClone();
                    Stamp(hs, who);
                    conn["hosting"] = hs;
                    string pw = Password(r);
                    var old = p["ftp_credential"] as JsonObject;
                    if (pw != null) pwChanged = true;
                    if (pw != null || old != null)
                        p["ftp_credential"] = new JsonObject
                        {
                            ["credential_id"] = old != null && pw == null ? Str(old, "credential_id") : "cred_" + RandomHex(8),
                            ["credential_version"] = Num(old, "credential_version") + (pw != null ? 1 : 0),
                            ["host"] = Str(hs, "host"), ["user"] = Str(hs, "user"), ["port"] = Num(hs, "port", 21),
                            ["root"] = Str(hs, "remote_root").Length > 0 ? Str(hs, "remote_root") : "/",
                            ["password"] = pw ?? Str(old, "password"), ["stored_utc"] = Now(),
                        };
                }
                else if (action == "upsert" && kind == "mysql")
                {
                    string id = r.S("connection_id");
                    if (id.Length == 0) return Err(400, "ERR_INVALID_FIELD", "connection_id is required", new JsonObject { ["field"] = "connection_id" });
                    var my = Obj(conn, "mysql");
                    var row = my[id] as JsonObject;
                    created = row == null;
                    row ??= new JsonObject { ["connection_id"] = id };
                    foreach (var k in new[] { "label", "host", "port", "user", "db_names", "db_default" })
                        if (fields[k] != null) row[k] = fields[k]!.DeepClone();
                    string pw = Password(r);
                    if (pw != null) { row["password"] = pw; pwChanged = true; }
                    Stamp(row, who);
                    my[id] = row;
                }
                else if (action == "remove" && (kind == "hosting" || kind == "mysql"))
                {
                    string id = kind == "hosting" ? "" : r.S("connection_id");
                    bool had = kind == "hosting" ? conn.Remove("hosting") : Obj(conn, "mysql").Remove(id);
                    if (!had) return Err(404, "ERR_NOT_FOUND", "no such connection", new JsonObject { ["state"] = State(h, p, r) });
                    if (kind == "hosting") p.Remove("ftp_credential");
                    Arr(conn, "removed").Add(new JsonObject { ["kind"] = kind, ["connection_id"] = id, ["removed_at_utc"] = Now() });
                }
                else return Err(400, "ERR_INVALID_FIELD", "action/kind not known: " + action + "/" + kind, new JsonObject { ["field"] = "action" });

                conn["revision"] = Num(conn, "revision") + 1;
                conn["updated_at_utc"] = Now();
                conn["updated_by"] = who;
                var st = State(h, p, r);
                st["result"] = new JsonObject { ["created"] = created, ["password_changed"] = pwChanged, ["via_gateway"] = false };
                return Ok(st);
            });
        }

        static string Password(Req r)
        {
            string b64 = r.S("password_b64");
            if (b64.Length == 0) return null;
            try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64)); } catch { return null; }
        }

        static void Stamp(JsonObject o, JsonObject who)
        {
            o["revision"] = Num(o, "revision") + 1;
            o["updated_at_utc"] = Now();
            o["updated_by"] = who.DeepClone();
        }

        internal static JsonObject State(StandInHost h, JsonObject p, Req r)
        {
            var conn = Obj(p, "connections");
            string role = ProjectEndpoints.RoleOf(p, r.UserId);
            var st = new JsonObject
            {
                ["project_id"] = Str(p, "project_id"),
                ["site_name"] = Str(p, "site_name"),
                ["revision"] = Num(conn, "revision"),
                ["migrated"] = true,
                ["can_edit"] = role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager,
                ["updated_at_utc"] = Str(conn, "updated_at_utc"),
                ["project"] = new JsonObject { ["display_name"] = Str(p, "display_name") },
                ["mysql"] = new JsonArray(),
                ["removed"] = conn["removed"]?.DeepClone() ?? new JsonArray(),
            };
            if (conn["updated_by"] is JsonObject ub) st["updated_by"] = ub.DeepClone();
            if (conn["hosting"] is JsonObject hs)
            {
                var o = (JsonObject)hs.DeepClone();
                o["password_stored"] = p["ftp_credential"] is JsonObject c && Str(c, "password").Length > 0;
                st["hosting"] = o;
            }
            foreach (var kv in Obj(conn, "mysql"))
            {
                if (kv.Value is not JsonObject row) continue;
                var o = (JsonObject)row.DeepClone();
                o.Remove("password");
                o["password_stored"] = Str(row, "password").Length > 0;
                o["via_gateway"] = false;
                ((JsonArray)st["mysql"]!).Add(o);
            }
            return st;
        }
    }
}
