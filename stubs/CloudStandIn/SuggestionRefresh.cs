/*
 * STAND-IN, not the real service. What /coord/suggest.php "refresh" does here instead of an AI:
 * it turns what the project holds into suggestions in the plainest way. For the planning section,
 * every chat (not deleted) whose opening message asks a question ("?") and that no plan item
 * covers (no plan's title, objective or description names the chat's code or title) becomes one
 * suggested plan item: the chat's title, the question as its objective and as evidence. A chat
 * that already gave a suggestion (open, accepted, dismissed, or deleted: its fingerprint stays)
 * gives none again. For the chats section ("syndication"; the Chats page only lists, so its list
 * refreshes too), every plan in progress that no chat names (no chat's title or message holds the
 * plan's code or title) becomes one suggested question to the member who proposed the plan, once
 * per plan. Other sections get no new suggestions. The list, dismiss, accept, restore and delete
 * steps in PlanEndpoints then work on what refresh stored.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class SuggestionRefresh
    {
        internal static void Refresh(JsonObject p, JsonArray all, string section)
        {
            if (section == "syndication") { Questions(p, all); return; }
            if (section.Length > 0 && section != "planning") return;
            var plans = Arr(Obj(Obj(p, "program"), "planning"), "items").OfType<JsonObject>()
                .Select(it => (Str(it, "title") + "\n" + Str(it, "objective") + "\n" + Str(it, "description")).ToLowerInvariant()).ToList();
            foreach (var t in Obj(Obj(p, "chat"), "topics").Select(kv => kv.Value as JsonObject))
            {
                if (t == null || Str(t, "deleted_utc").Length > 0) continue;
                string question = Str(Arr(t, "messages").OfType<JsonObject>().FirstOrDefault(), "body").Trim();
                string code = Str(t, "code"), title = Str(t, "title");
                if (!question.Contains('?')) continue;
                if (plans.Any(x => x.Contains(code.ToLowerInvariant()) || x.Contains(title.ToLowerInvariant()))) continue;
                if (all.OfType<JsonObject>().Any(s => Str(s, "from_topic") == Str(t, "id"))) continue;
                all.Add(new JsonObject
                {
                    ["id"] = "SUG-" + RandomHex(6), ["section"] = "planning", ["label"] = "SUGGESTED", ["relevance"] = "medium",
                    ["title"] = title,
                    ["reason"] = "Asked in the chat " + code + " and no plan item covers it yet.",
                    ["proposer"] = new JsonObject { ["label"] = "GalsaTra", ["type"] = "GALSATRA" },
                    ["suggested_utc"] = Now(),
                    ["evidence"] = new JsonArray(new JsonObject { ["ref"] = "chat " + code, ["text"] = question }),
                    ["proposal"] = new JsonObject { ["title"] = title, ["objective"] = question },
                    ["from_topic"] = Str(t, "id"),
                });
            }
        }

        static void Questions(JsonObject p, JsonArray all)
        {
            var chats = Obj(Obj(p, "chat"), "topics").Select(kv => kv.Value as JsonObject).Where(t => t != null && Str(t, "deleted_utc").Length == 0)
                .Select(t => (Str(t, "title") + "\n" + string.Join("\n", Arr(t, "messages").OfType<JsonObject>().Select(m => Str(m, "body")))).ToLowerInvariant()).ToList();
            foreach (var it in Arr(Obj(Obj(p, "program"), "planning"), "items").OfType<JsonObject>())
            {
                string code = Str(it, "short_code"), title = Str(it, "title");
                if (!new[] { "ACTIVE", "PLANNED", "IDEA", "BLOCKED" }.Contains(Str(it, "status"))) continue;
                if (chats.Any(x => x.Contains(code.ToLowerInvariant()) || x.Contains(title.ToLowerInvariant()))) continue;
                if (all.OfType<JsonObject>().Any(s => Str(s, "from_item") == Str(it, "id"))) continue;
                var by = it["proposed_by"] as JsonObject;
                string question = "Where does the plan " + code + " \"" + title + "\" stand, and what is left to do?";
                all.Add(new JsonObject
                {
                    ["id"] = "SUG-" + RandomHex(6), ["section"] = "syndication", ["label"] = "SUGGESTED", ["relevance"] = "medium",
                    ["title"] = title,
                    ["reason"] = "The plan " + code + " is in progress and no chat names it yet.",
                    ["proposer"] = new JsonObject { ["label"] = "GalsaTra", ["type"] = "GALSATRA" },
                    ["suggested_utc"] = Now(),
                    ["evidence"] = new JsonArray(new JsonObject { ["ref"] = "plan " + code, ["text"] = Str(it, "objective").Length > 0 ? Str(it, "objective") : title }),
                    ["proposal"] = new JsonObject
                    {
                        ["question"] = question,
                        ["ask_to"] = new JsonObject { ["label"] = Str(by, "label"), ["person_ref"] = Str(by, "person_ref"), ["reason"] = "They proposed this plan.", ["question"] = question },
                    },
                    ["from_item"] = Str(it, "id"),
                });
            }
        }
    }
}
