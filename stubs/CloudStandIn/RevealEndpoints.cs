/*
 * STAND-IN, not the real service. Showing a stored password again, as CredentialVaultClient asks
 * /projects/credentials/reveal.php: "info" says which passwords the project holds (FTP and each
 * MySQL connection, with their length, never the text); "request" makes a 6-digit code for one
 * of them and prints it on the stand-in's console as the e-mail it stands for; "reveal" with that
 * code (or with the ticket of a reveal made in the last 10 minutes) answers password_b64 and a
 * fresh ticket. Only the project's owner and managers may reveal.
 */
using System.Text;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class RevealEndpoints
    {
        const int WindowMinutes = 10;

        static bool TicketValid(StandInHost h, Req r)
        {
            string t = r.S("ticket");
            var w = h.Store.Section("reveal_tickets")[t] as JsonObject;
            return t.Length > 0 && w != null && Str(w, "user_id") == r.UserId
                && DateTime.TryParse(Str(w, "until_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var u) && u > DateTime.UtcNow;
        }

        static string Secret(JsonObject p, string kind, string connection)
        {
            if (kind == "mysql")
            {
                var my = Obj(Obj(p, "connections"), "mysql");
                var row = (connection.Length > 0 ? my[connection] : (my.Count == 1 ? my.First().Value : null)) as JsonObject;
                return Str(row, "password");
            }
            return Str(p["ftp_credential"] as JsonObject, "password");
        }

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/projects/credentials/reveal.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                bool can = role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager;
                string kind = r.S("kind").Length > 0 ? r.S("kind").ToLowerInvariant() : "ftp", conn = r.S("connection");
                switch (r.S("action"))
                {
                    case "info":
                    {
                        var ftp = p["ftp_credential"] as JsonObject;
                        var mysql = new JsonArray();
                        foreach (var kv in Obj(Obj(p, "connections"), "mysql"))
                            if (kv.Value is JsonObject row)
                                mysql.Add(new JsonObject { ["connection"] = kv.Key, ["stored"] = Str(row, "password").Length > 0, ["unreadable"] = false, ["length"] = Str(row, "password").Length });
                        return Ok(new JsonObject
                        {
                            ["ftp_stored"] = Str(ftp, "password").Length > 0, ["ftp_server_managed"] = ftp != null, ["can_reveal"] = can,
                            ["ftp_length"] = Str(ftp, "password").Length, ["ftp_updated_utc"] = Str(ftp, "stored_utc"), ["ftp_unreadable"] = false,
                            ["mysql"] = mysql,
                        });
                    }
                    case "request":
                    {
                        if (!can) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can show stored passwords");
                        if (Secret(p, kind, conn).Length == 0) return Err(404, "ERR_NOT_STORED", "this password is not stored");
                        if (TicketValid(h, r)) return Ok(new JsonObject { ["sent"] = false, ["window_open"] = true, ["code_active"] = false });
                        string code = SixDigits();
                        h.Store.Section("reveal_codes")[r.UserId] = new JsonObject { ["code"] = code, ["project_id"] = Str(p, "project_id"), ["until_utc"] = DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["tries"] = 0 };
                        h.IssueCode(Str(r.User, "email"), code);
                        return Ok(new JsonObject { ["sent"] = true, ["window_open"] = false, ["code_active"] = true, ["to"] = Str(r.User, "email") });
                    }
                    case "reveal":
                    {
                        if (!can) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can show stored passwords");
                        bool ok = TicketValid(h, r);
                        if (!ok)
                        {
                            var c = h.Store.Section("reveal_codes")[r.UserId] as JsonObject;
                            bool fresh = c != null && Str(c, "project_id") == Str(p, "project_id")
                                && DateTime.TryParse(Str(c, "until_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var u) && u > DateTime.UtcNow;
                            if (!fresh) return Err(400, "ERR_CODE_EXPIRED", "ask for a new code");
                            if (r.S("code").Trim() != Str(c, "code"))
                            {
                                c["tries"] = Num(c, "tries") + 1;
                                if (Num(c, "tries") >= 5) h.Store.Section("reveal_codes").Remove(r.UserId);
                                return Err(400, "ERR_OTP_INVALID", "the code is not right", new JsonObject { ["attempts_left"] = 5 - Num(c, "tries") });
                            }
                            h.Store.Section("reveal_codes").Remove(r.UserId);
                        }
                        string secret = Secret(p, kind, conn);
                        if (secret.Length == 0) return Err(404, "ERR_NOT_STORED", "this password is not stored");
                        string ticket = RandomHex(20);
                        h.Store.Section("reveal_tickets")[ticket] = new JsonObject { ["user_id"] = r.UserId, ["until_utc"] = DateTime.UtcNow.AddMinutes(WindowMinutes).ToString("yyyy-MM-ddTHH:mm:ssZ") };
                        return Ok(new JsonObject { ["password_b64"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(secret)), ["ticket"] = ticket, ["window_expires_in"] = WindowMinutes * 60 });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be info, request or reveal", new JsonObject { ["field"] = "action" });
                }
            });
        }
    }
}
