/*
 * STAND-IN, not the real service. The /coord/program.php actions an agent's project_program sends
 * besides get / amend / vote, answered from the stored plans, rules and journal with no AI:
 * "search" (the items of a section whose text holds q and path literally, with the app's filters),
 * "impact" (the other plans and rules whose text names the item's id, short code or title),
 * "resolve" (a plan's or rule's short code, or a chat's code, in the caller's projects),
 * "journal_append" (the entry kept in the project's journal, which "get" with section journal or
 * all lists), "copy" (plans of another project of the caller added to this one) and
 * "planning_preflight" (the rules, the plans the intent names, and PLANNING_CONFLICT where the intent
 * holds a plan's do_not phrase, else ALIGNED). "brief" stays refused: nothing in the client says
 * what its answer holds.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ProgramActions
    {
        static readonly string[] TextKeys = { "id", "short_code", "title", "objective", "description", "implementation_note", "text", "name", "value" };

        /// <summary>The answer of one of these actions, or null for an action they do not carry out.</summary>
        internal static Reply Answer(StandInHost h, Req r, JsonObject p, JsonObject g, string action)
        {
            switch (action)
            {
                case "search": return Search(r, g);
                case "impact": return Impact(r, g);
                case "resolve": return Resolve(h, r);
                case "journal_append": return JournalAppend(h, r, g);
                case "copy": return CopyPlans(h, r, p, g);
                case "planning_preflight": return Preflight(r, g);
                default: return null;
            }
        }

        /// <summary>Every plan (kind plan) and every rule in force (kind rule, with its scope).</summary>
        static IEnumerable<(string Kind, string Scope, JsonObject Item)> Items(JsonObject g, string section)
        {
            if (section != "environment")
                foreach (var it in Arr(Obj(g, "planning"), "items").OfType<JsonObject>()) yield return ("plan", "", it);
            if (section == "planning") yield break;
            foreach (var kv in Obj(Obj(g, "environment"), "items_by_scope"))
                foreach (var it in (kv.Value as JsonArray ?? new JsonArray()).OfType<JsonObject>()) yield return ("rule", kv.Key, it);
            foreach (var it in Arr(Obj(g, "environment"), "items_everywhere").OfType<JsonObject>()) yield return ("rule", "", it);
        }

        static string Text(JsonObject it) => string.Join("\n", TextKeys.Select(k => Str(it, k)).Where(s => s.Length > 0));

        static bool Holds(string text, string phrase) => phrase.Length > 0 && text.Contains(phrase, StringComparison.OrdinalIgnoreCase);

        static JsonObject Row(string kind, string scope, JsonObject it)
        {
            var row = (JsonObject)it.DeepClone();
            row["kind"] = kind;
            if (kind == "rule") row["scope"] = scope.Length > 0 ? scope : "ALL";
            row.Remove("votes");
            return row;
        }

        static JsonObject Find(JsonObject g, string idOrCode) =>
            Items(g, "all").Select(x => x.Item).FirstOrDefault(it => Str(it, "id") == idOrCode || (Str(it, "short_code").Length > 0 && string.Equals(Str(it, "short_code"), idOrCode, StringComparison.OrdinalIgnoreCase)));

        static Reply Search(Req r, JsonObject g)
        {
            string section = r.S("section").Length > 0 ? r.S("section") : "all";
            string q = r.S("q").Length > 0 ? r.S("q") : r.S("query");
            var found = new List<JsonObject>();
            foreach (var (kind, scope, it) in Items(g, section))
            {
                string text = Text(it);
                if (q.Length > 0 && !Holds(text, q)) continue;
                if (r.S("path").Length > 0 && !Holds(text, r.S("path"))) continue;
                if (r.S("status").Length > 0 && !string.Equals(Str(it, "status"), r.S("status"), StringComparison.OrdinalIgnoreCase)) continue;
                if (r.S("category").Length > 0 && !string.Equals(Str(it, "category"), r.S("category"), StringComparison.OrdinalIgnoreCase)) continue;
                if (r.S("priority").Length > 0 && !string.Equals(Str(it, "priority"), r.S("priority"), StringComparison.OrdinalIgnoreCase)) continue;
                if (r.S("applies_to").Length > 0 && !string.Equals(Str(it, "applies_to"), r.S("applies_to"), StringComparison.OrdinalIgnoreCase)) continue;
                if (r.S("scope").Length > 0 && kind == "rule" && scope.Length > 0 && scope != r.S("scope").ToUpperInvariant()) continue;
                found.Add(Row(kind, scope, it));
            }
            int offset = (int)Num(r.Body, "offset"), limit = (int)Num(r.Body, "limit", 50);
            var data = new JsonObject
            {
                ["section"] = section, ["q"] = q, ["path"] = r.S("path"), ["total"] = found.Count,
                ["items"] = new JsonArray(found.Skip(offset).Take(limit).Select(x => (JsonNode)x).ToArray()),
                ["program_revision"] = Num(g, "program_revision"),
            };
            if (offset + limit < found.Count) data["next_offset"] = offset + limit;
            return Ok(data);
        }

        static Reply Impact(Req r, JsonObject g)
        {
            var item = Find(g, r.S("item_id"));
            if (item == null) return Err(404, "ERR_NO_ITEM", "no plan or rule with this id or code");
            string[] names = { Str(item, "id"), Str(item, "short_code"), Str(item, "title") };
            var related = new JsonArray();
            foreach (var (kind, scope, it) in Items(g, "all"))
            {
                if (ReferenceEquals(it, item)) continue;
                string text = Text(it);
                string named = names.FirstOrDefault(n => Holds(text, n));
                if (named == null) continue;
                var row = new JsonObject { ["kind"] = kind, ["id"] = Str(it, "id"), ["short_code"] = Str(it, "short_code"), ["title"] = Str(it, "title"), ["names"] = named };
                if (kind == "rule") row["scope"] = scope.Length > 0 ? scope : "ALL";
                related.Add(row);
            }
            return Ok(new JsonObject
            {
                ["item_id"] = Str(item, "id"), ["short_code"] = Str(item, "short_code"), ["title"] = Str(item, "title"),
                ["related"] = related, ["method"] = "literal: the plans and rules whose text names this item's id, short code or title",
            });
        }

        static Reply Resolve(StandInHost h, Req r)
        {
            string code = r.S("code");
            if (code.Length == 0) return Err(400, "ERR_INVALID_FIELD", "code is required", new JsonObject { ["field"] = "code" });
            foreach (var p in h.Store.Projects.Select(kv => kv.Value as JsonObject).Where(p => p != null && Str(p, "status") == "active" && ProjectEndpoints.Member(p, r.UserId) != null))
            {
                string site = Str(p, "site_name");
                var program = Obj(p, "program");
                foreach (var (kind, scope, it) in Items(program, "all"))
                    if (string.Equals(Str(it, "short_code"), code, StringComparison.OrdinalIgnoreCase))
                        return Ok(new JsonObject
                        {
                            ["code"] = Str(it, "short_code"), ["kind"] = kind, ["project"] = site, ["id"] = Str(it, "id"), ["title"] = Str(it, "title"),
                            ["read_with"] = "project_program action get, section " + (kind == "plan" ? "planning" : "environment") + ", id " + Str(it, "id") + ", project_name " + site,
                        });
                foreach (var t in Obj(Obj(p, "chat"), "topics").Select(kv => kv.Value as JsonObject).Where(t => t != null && Str(t, "deleted_utc").Length == 0))
                    if (string.Equals(Str(t, "code"), code, StringComparison.OrdinalIgnoreCase))
                        return Ok(new JsonObject
                        {
                            ["code"] = Str(t, "code"), ["kind"] = "chat", ["project"] = site, ["id"] = Str(t, "id"), ["title"] = Str(t, "title"),
                            ["read_with"] = "syndication_get with code " + Str(t, "code") + ", project_name " + site,
                        });
            }
            return Err(404, "ERR_CODE_NOT_FOUND", "no plan, rule or chat with this code in your projects");
        }

        static Reply JournalAppend(StandInHost h, Req r, JsonObject g)
        {
            var entry = r.Body["entry"] as JsonObject;
            if (entry == null || Str(entry, "title").Length == 0)
                return Err(400, "ERR_INVALID_FIELD", "entry needs at least a title: {type, title, what, why, result, source_refs}", new JsonObject { ["field"] = "entry" });
            var kept = (JsonObject)entry.DeepClone();
            int seq = h.Store.NextCounter("journal_seq");
            kept["id"] = "JRN-" + seq;
            kept["seq"] = seq;
            kept["utc"] = Now();
            kept["by"] = new JsonObject { ["label"] = AuthEndpoints.Label(r.User), ["person_ref"] = Str(r.User, "person_ref"), ["session"] = r.S("grant_id") };
            Arr(g, "journal").Add(kept);
            g["journal_revision"] = Num(g, "journal_revision") + 1;
            return Ok(new JsonObject { ["entry"] = kept.DeepClone(), ["journal_revision"] = Num(g, "journal_revision") });
        }

        /// <summary>The journal as "get" lists it: the asked types and paths, oldest first unless order desc.</summary>
        internal static JsonArray Journal(Req r, JsonObject g)
        {
            var filter = r.Body["journal"] as JsonObject ?? new JsonObject();
            var types = (filter["types"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var paths = (filter["paths"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToList();
            var entries = Arr(g, "journal").OfType<JsonObject>()
                .Where(e => types.Count == 0 || types.Contains(Str(e, "type")))
                .Where(e => Str(filter, "since_utc").Length == 0 || string.CompareOrdinal(Str(e, "utc"), Str(filter, "since_utc")) >= 0)
                .Where(e => paths.Count == 0 || paths.Any(pa => Holds(e.ToJsonString(), pa)));
            if (Str(filter, "order") == "desc") entries = entries.Reverse();
            return new JsonArray(entries.Take((int)Num(filter, "limit", 100)).Select(e => (JsonNode)e.DeepClone()).ToArray());
        }

        static Reply CopyPlans(StandInHost h, Req r, JsonObject p, JsonObject g)
        {
            string role = ProjectEndpoints.RoleOf(p, r.UserId);
            if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can change the plan");
            var from = ProjectEndpoints.Find(h, r.UserId, r.S("from_project"));
            if (from == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "from_project is not a project of this account");
            var source = Obj(from, "program");
            var items = Arr(Obj(g, "planning"), "items");
            var asked = (r.Body["item_ids"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").ToList();
            bool allOrNothing = Bool(r.Body, "all_or_nothing");
            var results = new JsonArray();
            var toAdd = new List<JsonObject>();
            foreach (string id in asked)
            {
                var it = Arr(Obj(source, "planning"), "items").OfType<JsonObject>()
                    .FirstOrDefault(x => Str(x, "id") == id || string.Equals(Str(x, "short_code"), id, StringComparison.OrdinalIgnoreCase));
                if (it == null) { results.Add(new JsonObject { ["item_id"] = id, ["ok"] = false, ["error"] = "ERR_NO_ITEM", ["reason"] = "no plan with this id or code in " + Str(from, "site_name") }); continue; }
                if (items.OfType<JsonObject>().Any(x => Str(x, "id") == Str(it, "id")) || toAdd.Any(x => Str(x, "id") == Str(it, "id")))
                { results.Add(new JsonObject { ["item_id"] = id, ["ok"] = false, ["error"] = "ERR_DUPLICATE_ID", ["reason"] = "this project already has a plan with id " + Str(it, "id") }); continue; }
                var copy = (JsonObject)it.DeepClone();
                copy["votes"] = new JsonObject { ["voters"] = new JsonArray() };
                copy["origin"] = "copy";
                copy["origin_ref"] = Str(from, "site_name") + " " + Str(it, "id");
                toAdd.Add(copy);
                results.Add(new JsonObject { ["item_id"] = id, ["ok"] = true, ["new_item_id"] = Str(it, "id") });
            }
            int rejected = results.OfType<JsonObject>().Count(x => !Bool(x, "ok"));
            if (allOrNothing && rejected > 0) toAdd.Clear();
            foreach (var copy in toAdd)
            {
                copy["short_code"] = PlanEndpoints.NewShortCode(h);
                copy["published_utc"] = Now();
                copy["updated_utc"] = Now();
                items.Add(copy);
                foreach (var row in results.OfType<JsonObject>().Where(x => Str(x, "new_item_id") == Str(copy, "id"))) row["short_code"] = Str(copy, "short_code");
            }
            if (toAdd.Count > 0)
            {
                g["program_revision"] = Num(g, "program_revision") + 1;
                g["planning_revision"] = Num(g, "planning_revision") + 1;
                MiscEndpoints.Activity(h, p, r.User, "planning", "Copied " + toAdd.Count + " plan(s) from " + Str(from, "site_name"), r.S("reason"));
            }
            return Ok(new JsonObject
            {
                ["from_project"] = Str(from, "site_name"), ["results"] = results, ["total"] = asked.Count, ["applied"] = toAdd.Count,
                ["rejected"] = allOrNothing && rejected > 0 ? asked.Count : rejected, ["all_or_nothing"] = allOrNothing,
                ["program_revision_after"] = Num(g, "program_revision"),
            });
        }

        static Reply Preflight(Req r, JsonObject g)
        {
            var said = new List<string> { r.S("intent"), r.S("problem"), r.S("planned_solution") };
            foreach (string key in new[] { "planned_areas", "planned_paths", "components" })
                said.AddRange((r.Body[key] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? ""));
            string intent = string.Join("\n", said.Where(s => s.Length > 0));
            var rules = new JsonArray(Items(g, "environment").Select(x => (JsonNode)Row(x.Kind, x.Scope, x.Item)).ToArray());
            var relevant = new JsonArray();
            var results = new JsonArray();
            foreach (var (_, _, it) in Items(g, "planning"))
            {
                bool named = Str(it, "id") == r.S("planning_id") || Holds(intent, Str(it, "id")) || Holds(intent, Str(it, "short_code")) || Holds(intent, Str(it, "title"))
                    || said.Skip(3).Any(s => Holds(Text(it), s));
                var doNot = it["do_not"] is JsonArray list ? list.Select(n => n?.ToString() ?? "").ToList() : new List<string> { Str(it, "do_not") };
                foreach (string phrase in doNot.Where(s => s.Length > 0 && Holds(intent, s)))
                    results.Add(new JsonObject { ["class"] = "PLANNING_CONFLICT", ["item_id"] = Str(it, "id"), ["short_code"] = Str(it, "short_code"), ["title"] = Str(it, "title"), ["phrase"] = phrase, ["why"] = "your intent holds this plan's do_not phrase" });
                if (named || results.OfType<JsonObject>().Any(x => Str(x, "item_id") == Str(it, "id"))) relevant.Add(Row("plan", "", it));
            }
            if (results.Count == 0) results.Add(new JsonObject { ["class"] = "ALIGNED", ["why"] = "no plan's do_not phrase is in your intent (literal comparison by the local stand-in)" });
            return Ok(new JsonObject
            {
                ["rules"] = rules,
                ["results"] = results,
                ["relevant"] = new JsonObject
                {
                    ["planning"] = new JsonObject { ["planning_revision"] = Num(g, "planning_revision"), ["items"] = relevant },
                    ["environment"] = new JsonObject { ["environment_revision"] = Num(g, "environment_revision"), ["environments"] = rules.DeepClone() },
                },
                ["program_revisions"] = new JsonObject { ["program"] = Num(g, "program_revision"), ["planning"] = Num(g, "planning_revision"), ["environment"] = Num(g, "environment_revision") },
            });
        }
    }
}
