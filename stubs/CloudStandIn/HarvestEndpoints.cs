/*
 * STAND-IN, not the real service. The harvest as HarvestService and HarvestSharingService call it:
 * /harvest/snapshot.php takes a PC's inventory (open -> snapshot_id and the batch numbers already
 * held, inventory batches by seq, close with the declared totals); /harvest/presence.php is the
 * e-mailed code that proves the owner is at the PC (request prints the code on the stand-in's
 * console, verify gives a presence token for 900 s, sent back in X-GalsaTra-Harvest-Presence,
 * revoke ends it); /harvest/consent.php lists, grants (presence needed) and revokes a reader's
 * access; /harvest/share.php lists, approves (presence needed) and rejects proposals; and
 * /harvest/mine.php lists, per project, the inventoried files that name the project in their
 * hints, from the caller's own PCs and from owners who granted the caller. The stand-in holds the
 * inventory only (names, paths, sizes, times), never file contents: "get" says so.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class HarvestEndpoints
    {
        const int PresenceSeconds = 900;

        static bool HasPresence(StandInHost h, Req r)
        {
            string tok = r.Headers["X-GalsaTra-Harvest-Presence"].ToString();
            var p = Obj(h.Store.Section("harvest_presence"), r.UserId);
            return tok.Length > 0 && tok == Str(p, "token")
                && DateTime.TryParse(Str(p, "until_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var until) && until > DateTime.UtcNow;
        }

        static Reply NeedPresence() => Err(403, "ERR_PRESENCE_REQUIRED", "this needs a code from your email first");

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/harvest/snapshot.php", r =>
            {
                var snaps = Obj(Obj(h.Store.Section("harvest_snapshots"), r.UserId), "by_id");
                string action = r.S("action");
                if (action == "open")
                {
                    string id = "snap_" + RandomHex(8);
                    snaps[id] = new JsonObject { ["opened_utc"] = Now(), ["client_version"] = r.S("client_version"), ["volumes"] = r.Body["volumes"]?.DeepClone(), ["batches"] = new JsonObject() };
                    return Ok(new JsonObject { ["snapshot_id"] = id, ["batches"] = new JsonArray() });
                }
                var snap = snaps[r.S("snapshot_id")] as JsonObject;
                if (snap == null) return Err(404, "ERR_NOT_FOUND", "no such snapshot");
                if (action == "inventory")
                {
                    long seq = Num(r.Body, "seq", -1);
                    if (seq < 1) return Err(400, "ERR_INVALID_FIELD", "seq must be 1 or more", new JsonObject { ["field"] = "seq" });
                    Obj(snap, "batches")[seq.ToString()] = r.Body["items"]?.DeepClone() ?? new JsonArray();
                    return Ok(new JsonObject { ["seq"] = seq, ["held"] = Obj(snap, "batches").Count });
                }
                if (action == "close")
                {
                    snap["declared"] = r.Body["declared"]?.DeepClone();
                    snap["closed_utc"] = Now();
                    h.Store.Section("harvest_latest")[r.UserId] = r.S("snapshot_id");
                    // COMPLETE when the batches held carry what declared counts (files, their
                    // states, directory errors, links); otherwise INCOMPLETE, naming the counts.
                    var declared = r.Body["declared"] as JsonObject ?? new JsonObject();
                    var items = Obj(snap, "batches").SelectMany(b => (b.Value as JsonArray ?? new JsonArray()).OfType<JsonObject>()).ToList();
                    long Held(string kind, string state = null) => items.Count(i => Str(i, "kind") == kind && (state == null || Str(i, "state") == state));
                    var problems = new JsonArray();
                    if (Num(declared, "occurrences") != Held("FILE")) problems.Add("occurrences");
                    if (Num(declared, "dir_errors") != Held("DIR_ERROR")) problems.Add("dir_errors");
                    if (Num(declared, "links_not_followed") != Held("LINK_NOT_FOLLOWED")) problems.Add("links_not_followed");
                    var byState = Obj(declared, "by_state");
                    foreach (var kv in byState)
                        if (Num(byState, kv.Key) != Held("FILE", kv.Key)) problems.Add("by_state." + kv.Key);
                    return Ok(new JsonObject { ["snapshot_id"] = r.S("snapshot_id"), ["batches"] = Obj(snap, "batches").Count,
                                               ["result"] = problems.Count == 0 ? "COMPLETE" : "INCOMPLETE", ["problems"] = problems });
                }
                return Err(400, "ERR_INVALID_FIELD", "action must be open, inventory or close", new JsonObject { ["field"] = "action" });
            });

            h.Route("POST", "/harvest/presence.php", r =>
            {
                var p = Obj(h.Store.Section("harvest_presence"), r.UserId);
                switch (r.S("action"))
                {
                    case "request":
                    {
                        string code = SixDigits();
                        p["code"] = code;
                        p["code_until_utc"] = DateTime.UtcNow.AddMinutes(10).ToString("yyyy-MM-ddTHH:mm:ssZ");
                        h.IssueCode(Str(r.User, "email"), code);
                        return Ok(new JsonObject { ["sent"] = true });
                    }
                    case "verify":
                    {
                        bool fresh = DateTime.TryParse(Str(p, "code_until_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var cu) && cu > DateTime.UtcNow;
                        if (!fresh || Str(p, "code").Length == 0 || r.S("code") != Str(p, "code")) return Err(400, "ERR_CODE", "the code is not right or has expired");
                        p.Remove("code");
                        p["token"] = RandomHex(24);
                        p["until_utc"] = DateTime.UtcNow.AddSeconds(PresenceSeconds).ToString("yyyy-MM-ddTHH:mm:ssZ");
                        return Ok(new JsonObject { ["presence"] = Str(p, "token"), ["expires_in"] = PresenceSeconds });
                    }
                    case "revoke":
                        p.Remove("token"); p.Remove("until_utc");
                        return Ok(new JsonObject { ["revoked"] = true });
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be request, verify or revoke", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/harvest/consent.php", r =>
            {
                var given = Arr(h.Store.Section("harvest_grants"), r.UserId);
                switch (r.S("action"))
                {
                    case "list": return Ok(new JsonObject { ["given"] = given.DeepClone() });
                    case "grant":
                    {
                        if (!HasPresence(h, r)) return NeedPresence();
                        string reader = r.S("reader_user_id").Trim();
                        var u = h.Store.Users.Select(kv => kv.Value as JsonObject).FirstOrDefault(x => x != null && (Str(x, "person_ref") == reader || Str(x, "user_id") == reader));
                        if (u == null) return Err(404, "ERR_READER", "no GalsaTra user with this id");
                        var g = new JsonObject
                        {
                            ["grant_id"] = "grant_" + RandomHex(6), ["reader_user_id"] = reader, ["reader_name"] = AuthEndpoints.Label(u),
                            ["reader_internal_id"] = Str(u, "user_id"), ["documents"] = "inventory", ["granted_utc"] = Now(), ["revoked_utc"] = "",
                        };
                        given.Add(g);
                        return Ok(new JsonObject { ["grant_id"] = Str(g, "grant_id") });
                    }
                    case "revoke":
                    {
                        var g = given.OfType<JsonObject>().FirstOrDefault(x => Str(x, "grant_id") == r.S("grant_id") && Str(x, "revoked_utc").Length == 0);
                        if (g == null) return Err(404, "ERR_NOT_FOUND", "no such grant");
                        g["revoked_utc"] = Now();
                        return Ok(new JsonObject { ["grant_id"] = r.S("grant_id") });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, grant or revoke", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/harvest/share.php", r =>
            {
                var props = Arr(h.Store.Section("harvest_proposals"), r.UserId);
                switch (r.S("action"))
                {
                    case "list": return Ok(new JsonObject { ["proposals"] = props.DeepClone() });
                    case "approve":
                    case "reject":
                    {
                        if (r.S("action") == "approve" && !HasPresence(h, r)) return NeedPresence();
                        var p = props.OfType<JsonObject>().FirstOrDefault(x => Str(x, "proposal_id") == r.S("proposal_id"));
                        if (p == null) return Err(404, "ERR_NOT_FOUND", "no such proposal");
                        p["state"] = r.S("action") == "approve" ? "approved" : "rejected";
                        return Ok(new JsonObject { ["proposal_id"] = r.S("proposal_id"), ["state"] = Str(p, "state") });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, approve or reject", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/harvest/mine.php", r =>
            {
                switch (r.S("action"))
                {
                    case "list":
                    {
                        // Whose inventories the caller may read: their own, and those of owners
                        // with a live grant naming the caller.
                        var owners = new List<string> { r.UserId };
                        foreach (var kv in h.Store.Section("harvest_grants"))
                            if (kv.Value is JsonArray gs && gs.OfType<JsonObject>().Any(g => Str(g, "reader_internal_id") == r.UserId && Str(g, "revoked_utc").Length == 0))
                                owners.Add(kv.Key);
                        var projects = new JsonArray();
                        foreach (var kv in h.Store.Projects)
                        {
                            var p = kv.Value as JsonObject;
                            if (p == null || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                            var entries = new JsonArray();
                            foreach (var owner in owners)
                                foreach (var (id, item, snap) in Items(h, owner))
                                    if (item["project_hints"] is JsonArray hints && hints.OfType<JsonObject>().Any(x => string.Equals(Str(x, "site"), Str(p, "site_name"), StringComparison.OrdinalIgnoreCase)))
                                        entries.Add(new JsonObject
                                        {
                                            ["id"] = id, ["name"] = Path.GetFileName(Str(item, "path").Replace('\\', '/')), ["path"] = Str(item, "path"),
                                            ["pc"] = AuthEndpoints.Label(h.Store.Users[owner] as JsonObject), ["modified_utc"] = Str(item, "mtime_utc"),
                                            ["collected_utc"] = Str(snap, "closed_utc"), ["bytes"] = Num(item, "size"),
                                        });
                            projects.Add(new JsonObject { ["project_id"] = Str(p, "project_id"), ["project_name"] = Str(p, "display_name"), ["member"] = "true", ["entries"] = entries });
                        }
                        return Ok(new JsonObject { ["projects"] = projects, ["unreadable_projects"] = 0 });
                    }
                    case "get":
                        if (!HasPresence(h, r)) return NeedPresence();
                        return Err(404, "ERR_NO_CONTENT", "the local stand-in keeps only the inventory (names, paths, sizes), not the files' contents");
                    case "remove":
                    {
                        int removed = 0;
                        foreach (var (id, item, snap) in Items(h, r.UserId).ToList())
                            if (r.S("scope") == "all" || id == r.S("id")) { item["removed_utc"] = Now(); removed++; }
                        if (Num(r.Body, "expected", -1) >= 0 && Num(r.Body, "expected") != removed)
                            return Err(409, "ERR_EXPECTED", "expected " + Num(r.Body, "expected") + " entries, found " + removed);
                        return Ok(new JsonObject { ["removed"] = removed });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, get or remove", new JsonObject { ["field"] = "action" });
                }
            });
        }

        /// <summary>The file rows of an owner's latest closed inventory, with a stable id each.</summary>
        static IEnumerable<(string, JsonObject, JsonObject)> Items(StandInHost h, string owner)
        {
            string latest = Str(h.Store.Section("harvest_latest"), owner);
            var snap = Obj(Obj(h.Store.Section("harvest_snapshots"), owner), "by_id")[latest] as JsonObject;
            if (snap == null) yield break;
            foreach (var b in Obj(snap, "batches"))
            {
                int i = 0;
                foreach (var n in b.Value as JsonArray ?? new JsonArray())
                {
                    i++;
                    if (n is JsonObject item && string.Equals(Str(item, "kind"), "FILE", StringComparison.OrdinalIgnoreCase) && Str(item, "removed_utc").Length == 0)
                        yield return (latest + "-" + b.Key + "-" + i, item, snap);
                }
            }
        }
    }
}
