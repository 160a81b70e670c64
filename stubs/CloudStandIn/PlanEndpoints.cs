/*
 * STAND-IN, not the real service. A project's roadmap plans and deployment rules as
 * ProjectPlanClient reads them from /coord/program.php: "get" (program_revision, planning_revision,
 * environment_revision, planning.items, environment.items_by_scope.STAGING/PRODUCTION), "amend"
 * (add / update / retire one item, refused with 409 ERR_PROGRAM_MOVED when
 * expected_program_revision is not the current one) and "vote" (cast or withdraw the caller's vote
 * on a plan). /coord/rule-check.php has no AI here: it compares the text literally with the stored
 * items of the section and answers "duplicate" for the same text, otherwise "new".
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
                        if (Num(r.Body, "expected_program_revision", -1) != Num(g, "program_revision"))
                            return Err(409, "ERR_PROGRAM_MOVED", "the project changed since you read it");
                        string target = r.S("target"), op = r.S("op"), id = r.S("item_id");
                        var fields = r.Body["fields"] as JsonObject ?? new JsonObject();
                        if (target != "planning" && target != "environment") return Err(400, "ERR_INVALID_FIELD", "target must be planning or environment", new JsonObject { ["field"] = "target" });
                        if (id.Length == 0) return Err(400, "ERR_INVALID_FIELD", "item_id is required", new JsonObject { ["field"] = "item_id" });
                        JsonArray list; JsonObject item;
                        if (target == "planning") list = Arr(Obj(g, "planning"), "items");
                        else
                        {
                            string scope = Str(fields, "scope");
                            var byScope = Obj(Obj(g, "environment"), "items_by_scope");
                            list = null;
                            foreach (var s in Scopes) if (Arr(byScope, s).OfType<JsonObject>().Any(x => Str(x, "id") == id)) list = Arr(byScope, s);
                            if (list == null)
                            {
                                if (!Scopes.Contains(scope)) return Err(400, "ERR_INVALID_FIELD", "scope must be STAGING or PRODUCTION", new JsonObject { ["field"] = "scope" });
                                list = Arr(byScope, scope);
                            }
                        }
                        item = list.OfType<JsonObject>().FirstOrDefault(x => Str(x, "id") == id);
                        switch (op)
                        {
                            case "add":
                                if (item != null) return Err(409, "ERR_DUPLICATE_ID", "an item with this id already exists");
                                item = new JsonObject { ["id"] = id };
                                foreach (var kv in fields) if (kv.Key != "scope") item[kv.Key] = kv.Value?.DeepClone();
                                item["short_code"] = (target == "planning" ? "P" : "R") + h.Store.NextCounter("plan_codes").ToString("000");
                                item["proposed_by"] = new JsonObject { ["type"] = "PERSON", ["label"] = AuthEndpoints.Label(r.User), ["person_ref"] = Str(r.User, "person_ref"), ["agent"] = false };
                                item["published_utc"] = Now();
                                item["updated_utc"] = Now();
                                if (target == "planning") item["votes"] = new JsonObject { ["voters"] = new JsonArray() };
                                list.Add(item);
                                break;
                            case "update":
                                if (item == null) return Err(404, "ERR_NO_ITEM", "no item with this id");
                                if (fields.All(kv => kv.Key == "scope" || JsonNode.DeepEquals(item[kv.Key], kv.Value)))
                                    return Err(400, "ERR_INVALID_FIELD", "nothing changes: the item already has these values");
                                foreach (var kv in fields) if (kv.Key != "scope") item[kv.Key] = kv.Value?.DeepClone();
                                item["updated_utc"] = Now();
                                break;
                            case "retire":
                                if (item == null) return Err(404, "ERR_NO_ITEM", "no item with this id");
                                list.Remove(item);
                                Arr(g, "retired").Add(item);
                                break;
                            default:
                                return Err(400, "ERR_INVALID_FIELD", "op must be add, update or retire", new JsonObject { ["field"] = "op" });
                        }
                        Arr(g, "history").Add(new JsonObject { ["utc"] = Now(), ["by"] = r.UserId, ["target"] = target, ["op"] = op, ["item_id"] = id, ["reason"] = r.S("reason") });
                        MiscEndpoints.Activity(h, p, r.User, target == "planning" ? "planning" : "environment",
                            (op == "add" ? "Added " : op == "update" ? "Changed " : "Removed ") + (target == "planning" ? "the plan " : "the rule ") + Str(item, "title"), r.S("reason"), id);
                        g["program_revision"] = Num(g, "program_revision") + 1;
                        g[target + "_revision"] = Num(g, target + "_revision") + 1;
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
                        return Err(400, "ERR_INVALID_FIELD", "action must be get, amend or vote", new JsonObject { ["field"] = "action" });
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
                    : Scopes.SelectMany(s => Arr(Obj(Obj(g, "environment"), "items_by_scope"), s).OfType<JsonObject>());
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

        static Reply Get(StandInHost h, Req r, JsonObject g)
        {
            var planning = new JsonArray();
            foreach (var it in Arr(Obj(g, "planning"), "items").OfType<JsonObject>())
            {
                var c = (JsonObject)it.DeepClone();
                c["votes"] = Votes(it, r.UserId);
                planning.Add(c);
            }
            var planningObj = new JsonObject { ["items"] = planning };
            if (Obj(g, "planning")["target_state"] is JsonObject ts) planningObj["target_state"] = ts.DeepClone();
            return Ok(new JsonObject
            {
                ["exists"] = Num(g, "program_revision") > 0,
                ["program_revision"] = Num(g, "program_revision"),
                ["planning_revision"] = Num(g, "planning_revision"),
                ["environment_revision"] = Num(g, "environment_revision"),
                ["planning"] = planningObj,
                ["environment"] = Obj(g, "environment").DeepClone(),
            });
        }
    }
}
