/*
 * STAND-IN, not the real service. The project registry as AuthClient, CloudProjectRegistryHydrator,
 * ProjectRegistryPoller and MembersClient read it: projects/list ("projects" keyed by site name,
 * each row with status, project_id, display_name, host, protocol, remote_root, owner_user_id,
 * role, iam_role, access; registry_version, active_count, current_user_id; a member the owner
 * removed keeps the project's row with access "revoked", uncounted), projects/add (410 for a
 * deleted site, which the app turns into a restore question), delete, restore, remove-for-everyone
 * and events (project_added / project_deleted / project_restored since a version), invitations
 * (send, list incoming and outgoing, accept, decline, revoke), member removal and leaving, and the
 * IAM member and project lists. Projects are keyed by project id (prj_...); members keep a role.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ProjectEndpoints
    {
        internal const string Owner = "OWNER", Manager = "MAINTAINER";

        /// <summary>The project this user knows under this site name (or project id), or null.</summary>
        internal static JsonObject Find(StandInHost h, string userId, string siteOrId, bool includeDeleted = false)
        {
            if (string.IsNullOrEmpty(siteOrId)) return null;
            if (h.Store.Projects[siteOrId] is JsonObject byId && Member(byId, userId) != null) return byId;
            foreach (var kv in h.Store.Projects)
            {
                var p = kv.Value as JsonObject;
                if (p == null || Member(p, userId) == null) continue;
                if (!includeDeleted && Str(p, "status") != "active") continue;
                if (string.Equals(Str(p, "site_name"), siteOrId, StringComparison.OrdinalIgnoreCase)) return p;
            }
            return null;
        }

        internal static JsonObject Member(JsonObject p, string userId)
        {
            return string.IsNullOrEmpty(userId) ? null : Obj(p, "members")[userId] as JsonObject;
        }

        internal static string RoleOf(JsonObject p, string userId) => Str(Member(p, userId), "role");

        static int Event(StandInHost h, string type, JsonObject p, Req r, string wsKey, string only = null)
        {
            int v = h.Store.NextCounter("registry_version");
            Arr(h.Store.Root, "project_events").Add(new JsonObject
            {
                ["version"] = v,
                ["type"] = type,
                ["project_id"] = Str(p, "project_id"),
                ["site_name"] = Str(p, "site_name"),
                ["timestamp"] = Now(),
                ["workstation"] = r.S(wsKey),
                ["members"] = only != null ? new JsonArray(only) : new JsonArray(Obj(p, "members").Select(m => (JsonNode)JsonValue.Create(m.Key)).ToArray()),
            });
            return v;
        }

        static JsonObject Row(JsonObject p, string userId)
        {
            string role = RoleOf(p, userId);
            return new JsonObject
            {
                ["status"] = Str(p, "status"),
                ["project_id"] = Str(p, "project_id"),
                ["display_name"] = Str(p, "display_name"),
                ["host"] = Str(p, "host"),
                ["protocol"] = Str(p, "protocol"),
                ["remote_root"] = Str(p, "remote_root"),
                // The row is the caller's own registry entry: CloudProjectRegistryHydrator drops a
                // row another user holds, so a member's row names the member; role says who owns it.
                ["owner_user_id"] = userId,
                ["role"] = role == Owner ? "owner" : "collaborator",
                ["iam_role"] = role,
                ["access"] = "member",
                ["created_utc"] = Str(p, "created_utc"),
            };
        }

        internal static void Map(StandInHost h)
        {
            h.Route("GET", "/projects/list.php", r =>
            {
                var rows = new JsonObject();
                int active = 0;
                foreach (var kv in h.Store.Projects)
                {
                    var p = kv.Value as JsonObject;
                    if (p == null) continue;
                    // A member the owner removed still gets the project's row, with access
                    // "revoked": the hydrator's membership filter then drops it from the active set.
                    bool removed = Member(p, r.UserId) == null;
                    if (removed && !(p["removed_members"] is JsonObject gone && gone[r.UserId] != null)) continue;
                    string site = Str(p, "site_name");
                    // An active row wins over a deleted one of the same name, and a member's row
                    // over a removed member's.
                    if (rows[site] is JsonObject prev && (removed || (Str(prev, "status") == "active" && Str(prev, "access") == "member"))) continue;
                    rows[site] = Row(p, r.UserId);
                    if (removed) { rows[site]["access"] = "revoked"; continue; }
                    if (Str(p, "status") == "active") active++;
                }
                return Ok(new JsonObject
                {
                    ["current_user_id"] = r.UserId,
                    ["registry_version"] = h.Store.Counter("registry_version"),
                    ["active_count"] = active,
                    ["projects"] = rows,
                });
            });

            h.Route("POST", "/projects/add.php", r =>
            {
                string site = r.S("site_name").Trim();
                if (site.Length == 0) return Err(400, "ERR_INVALID_FIELD", "site_name is required", new JsonObject { ["field"] = "site_name" });
                var existing = Find(h, r.UserId, site, true);
                if (existing != null && Str(existing, "status") == "active")
                    return Ok(new JsonObject { ["project_id"] = Str(existing, "project_id"), ["registry_version"] = h.Store.Counter("registry_version"), ["already_active"] = true }, "PROJECT_ALREADY_ACTIVE");
                if (existing != null)
                    return Err(410, "ERR_PROJECT_DELETED", "this project was deleted: restore it to use it again", new JsonObject { ["project_id"] = Str(existing, "project_id") });
                string pid = r.S("project_id");
                if (!pid.StartsWith("prj_", StringComparison.Ordinal) || h.Store.Projects[pid] != null) pid = "prj_" + RandomHex(8);
                var p = new JsonObject
                {
                    ["project_id"] = pid,
                    ["site_name"] = site,
                    ["display_name"] = r.S("display_name").Length > 0 ? r.S("display_name") : site,
                    ["host"] = r.S("host"),
                    ["protocol"] = r.S("protocol").Length > 0 ? r.S("protocol") : "FTP",
                    ["remote_root"] = r.S("remote_root").Length > 0 ? r.S("remote_root") : "/",
                    ["owner_user_id"] = r.UserId,
                    ["status"] = "active",
                    ["created_utc"] = Now(),
                    ["created_by_workstation"] = r.S("created_by_workstation"),
                    ["members"] = new JsonObject { [r.UserId] = new JsonObject { ["role"] = Owner, ["joined_utc"] = Now() } },
                };
                h.Store.Projects[pid] = p;
                int v = Event(h, "project_added", p, r, "created_by_workstation");
                MiscEndpoints.Activity(h, p, r.User, "system", "Created the project " + site, "", pid);
                h.Say("project added: " + site + " (" + pid + ")");
                return Ok(new JsonObject { ["project_id"] = pid, ["server_project_id"] = pid, ["site_name"] = site, ["registry_version"] = v }, "PROJECT_ADDED");
            });

            h.Route("POST", "/projects/delete.php", r =>
            {
                var p = Find(h, r.UserId, r.S("project_id")) ?? Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                if (Str(p, "status") != "active")
                    return Ok(new JsonObject { ["registry_version"] = h.Store.Counter("registry_version") }, "PROJECT_ALREADY_DELETED");
                if (RoleOf(p, r.UserId) != Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner can delete the project");
                p["status"] = "deleted";
                p["deleted_utc"] = Now();
                int v = Event(h, "project_deleted", p, r, "deleted_by_workstation");
                return Ok(new JsonObject { ["project_id"] = Str(p, "project_id"), ["registry_version"] = v }, "PROJECT_DELETED");
            });

            h.Route("POST", "/projects/restore.php", r =>
            {
                if (!Bool(r.Body, "restore_confirmed")) return Err(400, "ERR_CONFIRM_REQUIRED", "restore_confirmed must be true");
                var p = (h.Store.Projects[r.S("project_id")] as JsonObject) ?? Find(h, r.UserId, r.S("site_name"), true);
                if (p == null || Member(p, r.UserId) == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                if (RoleOf(p, r.UserId) != Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner can restore the project");
                p["status"] = "active";
                p.Remove("deleted_utc");
                int v = Event(h, "project_restored", p, r, "restored_by_workstation");
                return Ok(new JsonObject { ["project_id"] = Str(p, "project_id"), ["registry_version"] = v }, "PROJECT_RESTORED");
            });

            h.Route("POST", "/projects/remove-for-everyone.php", r =>
            {
                var p = Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                if (RoleOf(p, r.UserId) != Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner can remove the project for everyone");
                if (r.S("confirm").Length == 0) return Err(400, "ERR_CONFIRM_REQUIRED", "confirm is required");
                p["status"] = "deleted";
                p["deleted_utc"] = Now();
                int v = Event(h, "project_deleted", p, r, "workstation");
                return Ok(new JsonObject { ["project_id"] = Str(p, "project_id"), ["registry_version"] = v });
            });

            h.Route("GET", "/projects/events.php", r =>
            {
                long since = long.TryParse(r.Q("since_version"), out var s) ? s : 0;
                var evs = new JsonArray();
                foreach (var n in Arr(h.Store.Root, "project_events"))
                {
                    var e = n as JsonObject;
                    if (e == null || Num(e, "version") <= since) continue;
                    bool mine = e["members"] is JsonArray ms && ms.Any(x => x?.GetValue<string>() == r.UserId);
                    if (!mine) continue;
                    var c = (JsonObject)e.DeepClone();
                    c.Remove("members");
                    evs.Add(c);
                }
                return Ok(new JsonObject { ["registry_version"] = h.Store.Counter("registry_version"), ["events"] = evs, ["truncated_history"] = false });
            });

            // ---- invitations ----

            h.Route("POST", "/project-invite.php", r =>
            {
                var p = Find(h, r.UserId, r.S("project_id")) ?? Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                string role = RoleOf(p, r.UserId);
                if (role != Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner can invite managers");
                string email = r.S("email").Trim().ToLowerInvariant();
                if (email.IndexOf('@') < 1) return Err(400, "ERR_INVALID_FIELD", "a valid email is required", new JsonObject { ["field"] = "email" });
                if (string.Equals(email, Str(r.User, "email"), StringComparison.OrdinalIgnoreCase)) return Err(400, "ERR_SELF_INVITE", "you cannot invite yourself");
                var invitee = h.Store.UserByEmail(email);
                if (invitee != null && Member(p, Str(invitee, "user_id")) != null) return Err(409, "ERR_ALREADY_MEMBER", "this person is already a member");
                string id = NewId("inv");
                var inv = new JsonObject
                {
                    ["invite_id"] = id,
                    ["project_id"] = Str(p, "project_id"),
                    ["site_name"] = Str(p, "site_name"),
                    ["email"] = email,
                    // MANAGER is the manager role's name; its code here is MAINTAINER.
                    ["role"] = r.S("role").Length == 0 || r.S("role").ToUpperInvariant() == "MANAGER" ? Manager : r.S("role").ToUpperInvariant(),
                    ["inviter_user_id"] = r.UserId,
                    ["inviter_email"] = Str(r.User, "email"),
                    ["inviter_name"] = AuthEndpoints.Label(r.User),
                    ["protocol"] = r.S("protocol"), ["encryption"] = r.S("encryption"), ["host"] = r.S("host"),
                    ["port"] = Num(r.Body, "port", 21), ["username"] = r.S("username"), ["remote_root"] = r.S("remote_root"),
                    ["status"] = "pending",
                    ["sent_utc"] = Now(),
                    ["expires_utc"] = DateTime.UtcNow.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                };
                h.Store.Section("invites")[id] = inv;
                h.Say("invitation " + id + " to " + email + " for " + Str(p, "site_name"));
                return Ok(new JsonObject { ["invite_id"] = id, ["invited_email"] = email, ["role"] = Str(inv, "role"), ["expires_utc"] = Str(inv, "expires_utc") }, "INVITE_SENT");
            });

            h.Route("GET", "/project-invite-list.php", r =>
            {
                var incoming = new JsonArray();
                var outgoing = new JsonArray();
                string me = Str(r.User, "email");
                foreach (var inv in Pending(h))
                {
                    var row = (JsonObject)inv.DeepClone();
                    if (string.Equals(Str(inv, "email"), me, StringComparison.OrdinalIgnoreCase)) incoming.Add(row);
                    else if (h.Store.Projects[Str(inv, "project_id")] is JsonObject p && Member(p, r.UserId) != null) outgoing.Add(row);
                }
                return Ok(new JsonObject { ["incoming"] = incoming, ["outgoing"] = outgoing });
            });

            h.Route("POST", "/project-invite-accept-api.php", r =>
            {
                var inv = Incoming(h, r);
                if (inv == null) return Err(404, "ERR_INVITE_NOT_FOUND", "this invitation is no longer open");
                var p = h.Store.Projects[Str(inv, "project_id")] as JsonObject;
                if (p == null || Str(p, "status") != "active") { inv["status"] = "expired"; return Err(410, "ERR_PROJECT_DELETED", "the project no longer exists"); }
                Obj(p, "members")[r.UserId] = new JsonObject { ["role"] = Str(inv, "role"), ["joined_utc"] = Now(), ["invited_by"] = Str(inv, "inviter_user_id") };
                (p["removed_members"] as JsonObject)?.Remove(r.UserId);
                inv["status"] = "accepted";
                MiscEndpoints.Activity(h, p, r.User, "collaboration", "Joined the project", "invited by " + Str(inv, "inviter_name"), Str(inv, "invite_id"));
                inv["answered_utc"] = Now();
                int v = Event(h, "project_added", p, r, "workstation");
                return Ok(new JsonObject
                {
                    ["project_id"] = Str(p, "project_id"),
                    ["site_name"] = Str(p, "site_name"),
                    ["role"] = Str(inv, "role"),
                    ["registry_version"] = v,
                    ["hosting"] = new JsonObject
                    {
                        ["protocol"] = Str(inv, "protocol"), ["encryption"] = Str(inv, "encryption"), ["host"] = Str(inv, "host"),
                        ["port"] = Num(inv, "port", 21), ["username"] = Str(inv, "username"), ["remote_root"] = Str(inv, "remote_root"),
                    },
                }, "INVITE_ACCEPTED");
            });

            h.Route("POST", "/project-invite-decline.php", r =>
            {
                var inv = Incoming(h, r);
                if (inv == null) return Err(404, "ERR_INVITE_NOT_FOUND", "this invitation is no longer open");
                inv["status"] = "declined";
                inv["answered_utc"] = Now();
                return Ok(new JsonObject { ["invite_id"] = Str(inv, "invite_id") }, "INVITE_DECLINED");
            });

            h.Route("POST", "/project-invite-revoke.php", r =>
            {
                var inv = h.Store.Section("invites")[r.S("invite_id")] as JsonObject;
                var p = inv == null ? null : h.Store.Projects[Str(inv, "project_id")] as JsonObject;
                if (inv == null || Str(inv, "status") != "pending" || p == null || Member(p, r.UserId) == null)
                    return Err(404, "ERR_INVITE_NOT_FOUND", "this invitation is no longer open");
                string role = RoleOf(p, r.UserId);
                if (role != Owner && role != Manager) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can revoke invitations");
                inv["status"] = "revoked";
                return Ok(new JsonObject { ["invite_id"] = Str(inv, "invite_id") }, "INVITE_REVOKED");
            });

            h.Route("POST", "/project-revoke.php", r =>
            {
                var p = Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                if (RoleOf(p, r.UserId) != Owner) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner can remove a member");
                var who = h.Store.UserByEmail(r.S("email"));
                string uid = who == null ? "" : Str(who, "user_id");
                if (uid.Length == 0 || Member(p, uid) == null) return Err(404, "ERR_NOT_MEMBER", "this person is not a member");
                if (uid == r.UserId) return Err(400, "ERR_OWNER_CANNOT_LEAVE", "the owner cannot remove themselves");
                Event(h, "project_deleted", p, r, "workstation", uid);
                Obj(p, "members").Remove(uid);
                Obj(p, "removed_members")[uid] = new JsonObject { ["removed_utc"] = Now() };
                return Ok(new JsonObject { ["removed_user_id"] = uid });
            });

            h.Route("POST", "/project-self-revoke.php", r =>
            {
                var p = Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project");
                if (RoleOf(p, r.UserId) == Owner) return Err(400, "ERR_OWNER_CANNOT_LEAVE", "the owner cannot leave their own project");
                Event(h, "project_deleted", p, r, "workstation", r.UserId);
                Obj(p, "members").Remove(r.UserId);
                return Ok(new JsonObject { ["left"] = Str(p, "site_name") });
            });

            // ---- IAM ----

            h.Route("GET", "/iam/members.php", r =>
            {
                var p = Find(h, r.UserId, r.Q("project"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var members = new JsonArray();
                foreach (var kv in Obj(p, "members"))
                {
                    var u = h.Store.Users[kv.Key] as JsonObject;
                    var m = kv.Value as JsonObject;
                    var hb = h.Store.Section("heartbeats")[kv.Key] as JsonObject;
                    var last = Arr(p, "activity").OfType<JsonObject>().LastOrDefault(a => Str(a, "actor_id") == kv.Key);
                    members.Add(new JsonObject
                    {
                        ["user_id"] = kv.Key,
                        ["role"] = Str(m, "role"),
                        ["status"] = "active",
                        ["display_name"] = AuthEndpoints.Label(u),
                        ["email"] = Str(u, "email"),
                        ["joined_utc"] = Str(m, "joined_utc"),
                        ["label"] = AuthEndpoints.Label(u),
                        ["person_ref"] = Str(u, "person_ref"),
                        ["last_seen_utc"] = Str(hb, "received_utc"),
                        ["last_activity_utc"] = Str(last, "ts"),
                    });
                }
                var pending = new JsonArray();
                foreach (var inv in Pending(h))
                    if (Str(inv, "project_id") == Str(p, "project_id"))
                        pending.Add(new JsonObject
                        {
                            ["invite_id"] = Str(inv, "invite_id"), ["email"] = Str(inv, "email"), ["role"] = Str(inv, "role"),
                            ["sent_utc"] = Str(inv, "sent_utc"), ["expires_utc"] = Str(inv, "expires_utc"), ["invited_by"] = Str(inv, "inviter_name"),
                        });
                return Ok(new JsonObject { ["project_id"] = Str(p, "project_id"), ["members"] = members, ["pending_invites"] = pending, ["activity_complete"] = false });
            });

            h.Route("GET", "/iam/projects.php", r =>
            {
                // The membership list ProjectMembership.Parse reads: one row per active project
                // with its role and capabilities, plus the caller's chat counters when asked for.
                bool syn = r.Q("syndication") == "1";
                var list = new JsonArray();
                foreach (var kv in h.Store.Projects)
                {
                    var p = kv.Value as JsonObject;
                    if (p == null || Str(p, "status") != "active" || Member(p, r.UserId) == null) continue;
                    string role = RoleOf(p, r.UserId);
                    var caps = new JsonArray("project.view", "source.read", "knowledge.read", "knowledge.write", "session.open", "syndication.read", "db.read");
                    if (role == Owner || role == Manager) { caps.Add("source.write"); caps.Add("deploy.run"); caps.Add("db.write"); }
                    var row = new JsonObject
                    {
                        ["project_id"] = Str(p, "project_id"),
                        ["name"] = Str(p, "site_name"),
                        ["site_name"] = Str(p, "site_name"),
                        ["kind"] = "site",
                        ["authority"] = "galsatra",
                        ["role"] = role,
                        ["caps"] = caps,
                    };
                    if (syn)
                    {
                        int unread = 0, needs = 0;
                        foreach (var t in Obj(Obj(p, "chat"), "topics").Select(x => x.Value as JsonObject))
                        {
                            if (t == null || Str(t, "deleted_utc").Length > 0) continue;
                            var msgs = Arr(t, "messages");
                            if (Num(Obj(t, "read"), r.UserId) < msgs.Count) unread++;
                            if (msgs.LastOrDefault() is JsonObject last && Str(last, "by") != r.UserId) needs++;
                        }
                        row["syndication"] = new JsonObject { ["needs_reply"] = needs, ["unread"] = unread };
                    }
                    list.Add(row);
                }
                return Ok(new JsonObject { ["projects"] = list });
            });
        }

        static IEnumerable<JsonObject> Pending(StandInHost h)
        {
            foreach (var kv in h.Store.Section("invites"))
            {
                var inv = kv.Value as JsonObject;
                if (inv == null || Str(inv, "status") != "pending") continue;
                if (DateTime.TryParse(Str(inv, "expires_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var exp) && exp < DateTime.UtcNow) { inv["status"] = "expired"; continue; }
                yield return inv;
            }
        }

        static JsonObject Incoming(StandInHost h, Req r)
        {
            var inv = h.Store.Section("invites")[r.S("invite_id")] as JsonObject;
            if (inv == null || Str(inv, "status") != "pending") return null;
            return string.Equals(Str(inv, "email"), Str(r.User, "email"), StringComparison.OrdinalIgnoreCase) ? inv : null;
        }
    }
}
