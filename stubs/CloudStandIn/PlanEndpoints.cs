/*
 * STAND-IN, not the real service. A project's roadmap plans and deployment rules as
 * ProjectPlanClient reads them from /coord/program.php: "get" (program_revision, planning_revision,
 * environment_revision, planning.items, environment.items_by_scope.STAGING/PRODUCTION), "amend"
 * (add / update / retire one item, or a list of them in "operations" made in order, all or nothing
 * when asked; refused with 409 ERR_PROGRAM_MOVED when expected_program_revision is not the current
 * one; a rule added without a scope applies in every scope and is listed under each) and "vote" (cast or withdraw the caller's vote on a plan), the
 * agent's other actions in ProgramActions; "get"
 * with "retired":true adds retired_rules (removed rules with who removed them, when and why). /coord/rule-check.php has no AI here: it compares the text literally with the stored
 * items of the section and answers "duplicate" for the same text, otherwise "new".
 * Suggestions (/coord/suggest.php, /coord/suggest-dismissed.php) are kept per project and
 * section: list, dismiss, accept, and the dismissed list with restore and delete. There is no
 * AI: "refresh" makes suggestions the plain way SuggestionRefresh says.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class PlanEndpoints
    {
        static readonly string[] Scopes = { "STAGING", "PRODUCTION" };

        static JsonObject Program(JsonObject p)
        {
            var g = Obj(p, "program");
            Arr(Obj(g, "planning"), "items");
            var byScope = Obj(Obj(g, "environment"), "items_by_scope");
            foreach (var s in Scopes) Arr(byScope, s);
            return g;
        }

        /// <summary>A plan's or rule's short code in the client's alphabet, unused by any plan or rule.</summary>
        internal static string NewShortCode(StandInHost h) =>
            ChatEndpoints.NewCode(h.Store.Projects.Select(kv => (kv.Value as JsonObject)?["program"]).Where(n => n != null)
                .SelectMany(n => Codes(n!)).ToHashSet());

        static IEnumerable<string> Codes(JsonNode n) =>
            n is JsonObject o ? o.SelectMany(kv => kv.Key == "short_code" ? new[] { kv.Value?.ToString() ?? "" } : kv.Value == null ? Array.Empty<string>() : Codes(kv.Value))
            : n is JsonArray a ? a.Where(x => x != null).SelectMany(x => Codes(x!)) : Array.Empty<string>();

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/coord/program.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var g = Program(p);
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                switch (r.S("action"))
                {
                    case "get": return Get(h, r, g);
                    case "amend":
                    {
                        if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can change the plan");
                        if (r.Body["expected_program_revision"] != null && Num(r.Body, "expected_program_revision", -1) != Num(g, "program_revision"))
                            return Err(409, "ERR_PROGRAM_MOVED", "the project changed since you read it");
                        if (r.Body["operations"] is JsonArray operations) return Batch(h, r, p, operations);
                        string target = r.S("target"), op = r.S("op"), id = r.S("item_id");
                        var refused = Amend(h, r, g, target, op, id, r.Body["fields"] as JsonObject ?? new JsonObject(), r.S("reason"), out JsonObject item);
                        if (refused != null) return refused;
                        Record(h, r, p, g, target, op, id, item, r.S("reason"));
                        var after = Get(h, r, g);
                        ((JsonObject)after.Json!["data"]!)["program_revision_after"] = Num(g, "program_revision");
                        return after;
                    }
                    case "vote":
                    {
                        var item = Arr(Obj(g, "planning"), "items").OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == r.S("item_id"));
                        if (item == null) return Err(404, "ERR_NO_ITEM", "no plan with this id");
                        if (Str(item, "status") == "COMPLETED") return Err(409, "ERR_PLAN_COMPLETED", "this plan is completed");
                        var voters = Arr(Obj(item, "votes"), "voters");
                        var mine = voters.OfType<JsonObject>().FirstOrDefault(v => Str(v, "user_id") == r.UserId);
                        bool vote = Bool(r.Body, "vote");
                        if (vote && mine == null)
                            voters.Add(new JsonObject { ["user_id"] = r.UserId, ["person_ref"] = Str(r.User, "person_ref"), ["label"] = AuthEndpoints.Label(r.User), ["utc"] = Now() });
                        if (!vote && mine != null) voters.Remove(mine);
                        Obj(item, "votes")["last_modified_utc"] = Now();
                        return Ok(new JsonObject { ["votes"] = Votes(item, r.UserId) });
                    }
                    default:
                        return ProgramActions.Answer(h, r, p, g, r.S("action"))
                            ?? Err(400, "ERR_INVALID_FIELD", "action must be get, amend, vote, search, impact, resolve, journal_append, copy or planning_preflight", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/coord/suggest.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string section = r.S("section");
                var all = Arr(Obj(p, "suggestions"), section.Length > 0 ? section : "planning");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                bool canAct = role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager;
                JsonObject Find() => all.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == r.S("id"));
                switch (r.S("action"))
                {
                    case "list" when section != "syndication": break;
                    case "list":
                    case "refresh":
                        SuggestionRefresh.Refresh(p, all, section);
                        break;
                    case "dismiss":
                    {
                        if (!canAct) return Err(403, "ERR_CAPABILITY", "your role does not allow acting on suggestions");
                        var x = Find();
                        if (x == null) return Err(404, "ERR_NO_SUGGESTION", "no such suggestion");
                        x["state"] = "dismissed"; x["reason_dismissed"] = r.S("reason"); x["dismissed_utc"] = Now();
                        x["dismissed_by"] = new JsonObject { ["label"] = AuthEndpoints.Label(r.User) };
                        break;
                    }
                    case "accept":
                    {
                        if (!canAct) return Err(403, "ERR_CAPABILITY", "your role does not allow acting on suggestions");
                        var x = Find();
                        if (x == null) return Err(404, "ERR_NO_SUGGESTION", "no such suggestion");
                        x["state"] = "accepted"; x["created_item_id"] = r.S("created_item_id"); x["accepted_utc"] = Now();
                        break;
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, refresh, dismiss or accept", new JsonObject { ["field"] = "action" });
                }
                var open = all.OfType<JsonObject>().Where(x => Str(x, "state").Length == 0).Select(x => x.DeepClone()).ToArray();
                return Ok(new JsonObject { ["suggestions"] = new JsonArray(open), ["dismissed_count"] = all.OfType<JsonObject>().Count(x => Str(x, "state") == "dismissed") });
            });

            h.Route("POST", "/coord/suggest-dismissed.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var all = Arr(Obj(p, "suggestions"), r.S("section").Length > 0 ? r.S("section") : "planning");
                var x = all.OfType<JsonObject>().FirstOrDefault(y => Str(y, "id") == r.S("id") && Str(y, "state") == "dismissed");
                switch (r.S("action"))
                {
                    case "list":
                        return Ok(new JsonObject
                        {
                            ["items"] = new JsonArray(all.OfType<JsonObject>().Where(y => Str(y, "state") == "dismissed").Select(y => (JsonNode)new JsonObject
                            {
                                ["id"] = Str(y, "id"), ["section"] = r.S("section"), ["title"] = Str(y, "title"), ["kind_label"] = Str(y, "kind_label"),
                                ["reason"] = Str(y, "reason_dismissed"), ["dismissed_utc"] = Str(y, "dismissed_utc"),
                                ["dismissed_by"] = y["dismissed_by"]?.DeepClone(), ["by_label"] = Str(y["dismissed_by"] as JsonObject, "label"),
                                ["removes_utc"] = DateTime.TryParse(Str(y, "dismissed_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ") : "",
                            }).ToArray()),
                            ["deleted_count"] = (int)Num(Obj(p, "suggestions_deleted"), r.S("section").Length > 0 ? r.S("section") : "planning"),
                        });
                    case "restore":
                        if (x == null) return Err(404, "ERR_NO_SUGGESTION", "no such dismissed suggestion");
                        x.Remove("state"); x.Remove("dismissed_utc"); x.Remove("dismissed_by"); x.Remove("reason_dismissed");
                        return Ok(new JsonObject { ["id"] = r.S("id"), ["restored"] = true, ["visible"] = true, ["dismissed_count"] = Dismissed(all) });
                    case "delete":
                        if (x == null) return Err(404, "ERR_NO_SUGGESTION", "no such dismissed suggestion");
                        // Only the fingerprint stays (what it was made from), so refresh never makes it again.
                        foreach (var key in x.Select(kv => kv.Key).Where(k => k != "id" && k != "from_topic" && k != "from_item").ToList()) x.Remove(key);
                        x["state"] = "deleted";
                        string sec = r.S("section").Length > 0 ? r.S("section") : "planning";
                        Obj(p, "suggestions_deleted")[sec] = Num(Obj(p, "suggestions_deleted"), sec) + 1;
                        return Ok(new JsonObject { ["id"] = r.S("id"), ["deleted"] = true, ["visible"] = false, ["dismissed_count"] = Dismissed(all) });
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, restore or delete", new JsonObject { ["field"] = "action" });
                }
            });

            h.Route("POST", "/coord/rule-check.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("project"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var g = Program(p);
                string text = Norm(r.S("text"));
                var related = new JsonArray();
                IEnumerable<JsonObject> items = r.S("section") == "planning"
                    ? Arr(Obj(g, "planning"), "items").OfType<JsonObject>()
                    : Scopes.SelectMany(s => Arr(Obj(Obj(g, "environment"), "items_by_scope"), s).OfType<JsonObject>()).Concat(Everywhere(g).OfType<JsonObject>());
                foreach (var it in items)
                {
                    if (Str(it, "id") == r.S("exclude_id")) continue;
                    string mine = r.S("section") == "planning"
                        ? Norm(Str(it, "title") + "\n" + Str(it, "objective"))
                        : Norm(Str(it, "title") + "\n" + Str(it, "text"));
                    if (text.Length > 0 && (mine == text || mine.StartsWith(text) || text.StartsWith(mine)))
                        related.Add(new JsonObject { ["id"] = Str(it, "id"), ["relation"] = "duplicate", ["reason"] = "same text", ["text"] = Str(it, "title") });
                }
                return Ok(new JsonObject
                {
                    ["verdict"] = related.Count > 0 ? "duplicate" : "new",
                    ["explanation"] = related.Count > 0 ? "The same text is already in this section (literal comparison by the local stand-in)." : "No item in this section has this text (literal comparison by the local stand-in).",
                    ["related"] = related,
                });
            });
        }

        static int Dismissed(JsonArray all) => all.OfType<JsonObject>().Count(x => Str(x, "state") == "dismissed");

        static string Norm(string s) => string.Join(" ", (s ?? "").ToLowerInvariant().Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries));

        static JsonObject Votes(JsonObject item, string uid)
        {
            var voters = Arr(Obj(item, "votes"), "voters");
            var people = new JsonArray();
            foreach (var v in voters.OfType<JsonObject>())
                people.Add(new JsonObject { ["person_ref"] = Str(v, "person_ref"), ["label"] = Str(v, "label"), ["utc"] = Str(v, "utc") });
            return new JsonObject
            {
                ["count"] = voters.Count,
                ["you_voted"] = voters.OfType<JsonObject>().Any(v => Str(v, "user_id") == uid),
                ["can_vote"] = Str(item, "status") != "COMPLETED",
                ["last_modified_utc"] = Str(Obj(item, "votes"), "last_modified_utc"),
                ["voters"] = people,
            };
        }

        /// <summary>One change of "amend" made on the program: add, update or retire the item of the
        /// target; the refusal, or null with the item.</summary>
        static Reply Amend(StandInHost h, Req r, JsonObject g, string target, string op, string id, JsonObject fields, string reason, out JsonObject item)
        {
            item = null;
            if (target != "planning" && target != "environment") return Err(400, "ERR_INVALID_FIELD", "target must be planning or environment", new JsonObject { ["field"] = "target" });
            if (id.Length == 0) return Err(400, "ERR_INVALID_FIELD", "item_id is required", new JsonObject { ["field"] = "item_id" });
            JsonArray list;
            if (target == "planning") list = Arr(Obj(g, "planning"), "items");
            else
            {
                string scope = Str(fields, "scope");
                var byScope = Obj(Obj(g, "environment"), "items_by_scope");
                list = null;
                foreach (var s in Scopes) if (Arr(byScope, s).OfType<JsonObject>().Any(x => Str(x, "id") == id)) list = Arr(byScope, s);
                if (list == null && Everywhere(g).OfType<JsonObject>().Any(x => Str(x, "id") == id)) list = Everywhere(g);
                if (list == null)
                {
                    // A rule added without a scope (the Rules page) applies in every scope.
                    if (scope.Length == 0) list = Everywhere(g);
                    else if (!Scopes.Contains(scope)) return Err(400, "ERR_INVALID_FIELD", "scope must be STAGING or PRODUCTION", new JsonObject { ["field"] = "scope" });
                    else list = Arr(byScope, scope);
                }
            }
            item = list.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
            switch (op)
            {
                case "add":
                    if (item != null) return Err(409, "ERR_DUPLICATE_ID", "an item with this id already exists");
                    item = new JsonObject { ["id"] = id };
                    foreach (var kv in fields) if (kv.Key != "scope") item[kv.Key] = kv.Value?.DeepClone();
                    item["short_code"] = NewShortCode(h);
                    item["proposed_by"] = new JsonObject { ["type"] = "PERSON", ["label"] = AuthEndpoints.Label(r.User), ["person_ref"] = Str(r.User, "person_ref"), ["agent"] = false };
                    item["published_utc"] = Now();
                    item["updated_utc"] = Now();
                    if (target == "planning") item["votes"] = new JsonObject { ["voters"] = new JsonArray() };
                    list.Add(item);
                    break;
                case "update":
                    if (item == null) return Err(404, "ERR_NO_ITEM", "no item with this id");
                    var had = item;
                    if (fields.All(kv => kv.Key == "scope" || JsonNode.DeepEquals(had[kv.Key], kv.Value)))
                        return Err(400, "ERR_INVALID_FIELD", "nothing changes: the item already has these values");
                    foreach (var kv in fields) if (kv.Key != "scope") item[kv.Key] = kv.Value?.DeepClone();
                    item["updated_utc"] = Now();
                    break;
                case "retire":
                    if (item == null) return Err(404, "ERR_NO_ITEM", "no item with this id");
                    list.Remove(item);
                    item["removed_utc"] = Now();
                    item["removed_by"] = new JsonObject { ["type"] = "PERSON", ["label"] = AuthEndpoints.Label(r.User), ["agent"] = false };
                    item["why"] = reason;
                    item["was"] = target == "planning" ? "plan" : "rule";
                    Arr(g, "retired").Add(item);
                    break;
                default:
                    return Err(400, "ERR_INVALID_FIELD", "op must be add, update or retire", new JsonObject { ["field"] = "op" });
            }
            return null;
        }

        /// <summary>A made change written down: history, the project's activity, the revisions.</summary>
        static void Record(StandInHost h, Req r, JsonObject p, JsonObject g, string target, string op, string id, JsonObject item, string reason)
        {
            Arr(g, "history").Add(new JsonObject { ["utc"] = Now(), ["by"] = r.UserId, ["target"] = target, ["op"] = op, ["item_id"] = id, ["reason"] = reason });
            MiscEndpoints.Activity(h, p, r.User, target == "planning" ? "planning" : "environment",
                (op == "add" ? "Added " : op == "update" ? "Changed " : "Removed ") + (target == "planning" ? "the plan " : "the rule ") + Str(item, "title"), reason, id);
            g["program_revision"] = Num(g, "program_revision") + 1;
            g[target + "_revision"] = Num(g, target + "_revision") + 1;
        }

        /// <summary>"amend" with operations: each {target, op, item_id, fields, reason} made in order (the
        /// request's reason for one without its own), a refused one left out; with all_or_nothing one
        /// refusal leaves the program as it was (409 ERR_BATCH_REJECTED). Each row says ok, or its code and message.</summary>
        static Reply Batch(StandInHost h, Req r, JsonObject p, JsonArray operations)
        {
            var g = Program(p);
            var before = g.DeepClone();
            var results = new JsonArray();
            var made = new List<(string Target, string Op, string Id, JsonObject Item, string Reason)>();
            foreach (var o in operations.Select(x => x as JsonObject ?? new JsonObject()))
            {
                string target = Str(o, "target"), op = Str(o, "op"), id = Str(o, "item_id");
                string reason = Str(o, "reason").Length > 0 ? Str(o, "reason") : r.S("reason");
                var refused = Amend(h, r, g, target, op, id, o["fields"] as JsonObject ?? new JsonObject(), reason, out JsonObject item);
                var row = new JsonObject { ["index"] = results.Count, ["target"] = target, ["op"] = op, ["item_id"] = id, ["ok"] = refused == null };
                if (refused != null) { row["code"] = Str((JsonObject)refused.Json, "code"); row["message"] = Str((JsonObject)refused.Json, "message"); }
                else made.Add((target, op, id, item, reason));
                results.Add(row);
            }
            bool allOrNothing = Bool(r.Body, "all_or_nothing");
            int total = results.Count, rejected = total - made.Count;
            JsonObject Counted(JsonObject data, int applied)
            {
                data["batch"] = true; data["all_or_nothing"] = allOrNothing; data["results"] = results;
                data["total"] = total; data["applied"] = applied; data["rejected"] = rejected;
                return data;
            }
            if (allOrNothing && rejected > 0)
            {
                p["program"] = before;
                return Err(409, "ERR_BATCH_REJECTED", rejected + " of the " + total + " operations were refused, so none was made", Counted(new JsonObject(), 0));
            }
            foreach (var m in made) Record(h, r, p, g, m.Target, m.Op, m.Id, m.Item, m.Reason);
            var after = Get(h, r, g);
            Counted((JsonObject)after.Json!["data"]!, made.Count)["program_revision_after"] = Num(g, "program_revision");
            return after;
        }

        static Reply Get(StandInHost h, Req r, JsonObject g)
        {
            var planning = new JsonArray();
            foreach (var it in Arr(Obj(g, "planning"), "items").OfType<JsonObject>())
            {
                var c = (JsonObject)it.DeepClone();
                c["votes"] = Votes(it, r.UserId);
                planning.Add(c);
            }
            var env = (JsonObject)Obj(g, "environment").DeepClone();
            var everywhere = env["items_everywhere"] as JsonArray;
            env.Remove("items_everywhere");
            if (everywhere != null)
                foreach (var s in Scopes)
                    foreach (var it in everywhere) Arr(Obj(env, "items_by_scope"), s).Add(it?.DeepClone());
            var retiredRules = Arr(g, "retired").OfType<JsonObject>().Where(x => Str(x, "was") != "plan").ToList();
            env["retired_total"] = retiredRules.Count;
            var planningObj = new JsonObject { ["items"] = planning };
            if (Obj(g, "planning")["target_state"] is JsonObject ts) planningObj["target_state"] = ts.DeepClone();
            var data = new JsonObject
            {
                ["exists"] = Num(g, "program_revision") > 0,
                ["program_revision"] = Num(g, "program_revision"),
                ["planning_revision"] = Num(g, "planning_revision"),
                ["environment_revision"] = Num(g, "environment_revision"),
                ["planning"] = planningObj,
                ["environment"] = env,
            };
            if (r.S("section") == "journal" || r.S("section") == "all") data["journal"] = ProgramActions.Journal(r, g);
            if (Bool(r.Body, "retired"))
            {
                // Removed rules, newest first, as the Rules page's "removed rules" list reads them.
                int limit = (int)Num(r.Body, "limit", 500);
                var items = new JsonArray();
                foreach (var it in Enumerable.Reverse(retiredRules).Take(limit))
                    items.Add(new JsonObject
                    {
                        ["id"] = Str(it, "id"), ["short_code"] = Str(it, "short_code"), ["title"] = Str(it, "title"), ["text"] = Str(it, "text"),
                        ["was"] = Str(it, "was"), ["removed_utc"] = Str(it, "removed_utc"), ["removed_by"] = it["removed_by"]?.DeepClone(), ["why"] = Str(it, "why"),
                    });
                var retired = new JsonObject
                {
                    ["total"] = retiredRules.Count,
                    ["rules_in_force"] = Scopes.Sum(s => Arr(Obj(Obj(g, "environment"), "items_by_scope"), s).Count) + Everywhere(g).Count,
                    ["items"] = items,
                };
                if (retiredRules.Count > limit) retired["next_offset"] = limit;
                data["retired_rules"] = retired;
            }
            return Ok(data);
        }

        static JsonArray Everywhere(JsonObject g) => Arr(Obj(g, "environment"), "items_everywhere");

        /// <summary>Every rule in force in the project: per scope, then those that apply everywhere.</summary>
        internal static List<JsonObject> Rules(JsonObject p)
        {
            var g = Program(p);
            return Scopes.SelectMany(s => Arr(Obj(Obj(g, "environment"), "items_by_scope"), s).OfType<JsonObject>()).Concat(Everywhere(g).OfType<JsonObject>()).ToList();
        }
    }
}
