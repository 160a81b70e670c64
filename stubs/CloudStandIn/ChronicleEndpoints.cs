/*
 * STAND-IN, not the real service. /coord/context/chronicle.php as ChronicleService calls it: the
 * project's manual, written by an AI from the project's files. The stand-in has no AI, so the
 * manual itself is never written ("view" says NOT_GENERATED, or NO_SOURCES without files, with
 * the AI switch off and the reason; "refresh" and "ai" answer ERR_AI_NOT_CONFIGURED). What it does
 * keep is the part without AI: the files the manual would be built from, which here are the
 * project's memory-cloud entries stored on this stand-in ("sources", "source" with the full text),
 * their passages cut at the markdown headings ("entries"), and which files and passages are left
 * out ("select", "select_entries", owner and managers only).
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ChronicleEndpoints
    {
        const string NoAi = "the local stand-in has no AI to write the manual";

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/coord/context/chronicle.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var files = Arr(p, "memory_cloud").OfType<JsonObject>().ToList();
                var sel = Obj(p, "chronicle_selection");
                var excludedFiles = Obj(sel, "excluded_files");
                var excludedEntries = Obj(sel, "excluded_entries");
                bool canSelect = ProjectEndpoints.RoleOf(p, r.UserId) is ProjectEndpoints.Owner or ProjectEndpoints.Manager;
                JsonObject File(string id) => files.FirstOrDefault(f => Str(f, "id") == id);
                switch (r.S("action"))
                {
                    case "view":
                    {
                        int excluded = files.Count(f => Bool(excludedFiles, Str(f, "id")));
                        return Ok(new JsonObject
                        {
                            ["state"] = files.Count == 0 ? "NO_SOURCES" : "NOT_GENERATED",
                            ["why_not_updating"] = NoAi, ["automatic"] = false, ["can_refresh"] = false,
                            ["can_select"] = canSelect, ["consult"] = files.Count > 0, ["sources_available"] = files.Count,
                            ["ai"] = new JsonObject { ["on"] = false, ["server_ready"] = false, ["can_switch"] = false, ["reason"] = NoAi },
                            ["coverage"] = new JsonObject { ["available"] = files.Count, ["processed"] = 0, ["waiting"] = 0, ["failed"] = 0, ["not_authorized"] = 0, ["complete"] = false, ["excluded"] = excluded },
                            ["sections"] = new JsonArray(), ["references"] = new JsonArray(),
                        });
                    }
                    case "sources":
                    {
                        var rows = new JsonArray();
                        foreach (var f in files)
                            rows.Add(new JsonObject
                            {
                                ["source_document_id"] = Str(f, "id"), ["name"] = Str(f, "name"), ["author"] = Str(f, "author"),
                                ["document_date"] = Str(f, "updated_utc"), ["source_version_id"] = Version(f), ["state"] = Bool(excludedFiles, Str(f, "id")) ? "EXCLUDED" : "AI_OFF",
                                ["kind"] = Str(f, "kind"), ["versions"] = 1, ["included"] = !Bool(excludedFiles, Str(f, "id")),
                                ["entries_excluded"] = (Obj(excludedEntries, Str(f, "id"))).Count(kv => Bool(Obj(excludedEntries, Str(f, "id")), kv.Key)),
                            });
                        return Ok(new JsonObject { ["sources"] = rows, ["can_select"] = canSelect });
                    }
                    case "source":
                    {
                        var f = File(r.S("source_document_id"));
                        if (f == null) return Err(404, "ERR_NOT_FOUND", "no such file");
                        return Ok(new JsonObject
                        {
                            ["source"] = new JsonObject
                            {
                                ["name"] = Str(f, "name"), ["author"] = Str(f, "author"), ["document_date"] = Str(f, "updated_utc"),
                                ["source_version_id"] = Version(f), ["content"] = Str(f, "content"), ["current_version"] = true,
                            },
                        });
                    }
                    case "entries":
                    {
                        var f = File(r.S("source_document_id"));
                        if (f == null) return Err(404, "ERR_NOT_FOUND", "no such file");
                        var ex = Obj(excludedEntries, Str(f, "id"));
                        var rows = new JsonArray();
                        foreach (var e in Passages(Str(f, "content")))
                        {
                            e["included"] = !Bool(ex, Str(e, "entry_id"));
                            rows.Add(e);
                        }
                        return Ok(new JsonObject { ["source_document_id"] = Str(f, "id"), ["can_select"] = canSelect, ["entries"] = rows });
                    }
                    case "select":
                    case "select_entries":
                    {
                        if (!canSelect) return Err(403, "ERR_CAPABILITY", "only the owner and managers choose the manual's files");
                        bool include = Bool(r.Body, "included");
                        JsonObject target = excludedFiles;
                        JsonArray ids = r.Body["source_document_ids"] as JsonArray ?? new JsonArray();
                        if (r.S("action") == "select_entries")
                        {
                            if (File(r.S("source_document_id")) == null) return Err(404, "ERR_NOT_FOUND", "no such file");
                            target = Obj(excludedEntries, r.S("source_document_id"));
                            ids = r.Body["entry_ids"] as JsonArray ?? new JsonArray();
                        }
                        foreach (var n in ids)
                        {
                            string id = n?.GetValue<string>() ?? "";
                            if (id.Length == 0) continue;
                            if (include) target.Remove(id); else target[id] = true;
                        }
                        return Ok(new JsonObject { ["included"] = include, ["count"] = ids.Count });
                    }
                    case "refresh":
                    case "ai":
                        return Err(503, "ERR_AI_NOT_CONFIGURED", NoAi);
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + r.S("action") + " is not known", new JsonObject { ["field"] = "action" });
                }
            });
        }

        static string Version(JsonObject f) => Str(f, "id") + "@" + Str(f, "updated_utc");

        /// <summary>The file's passages: one per markdown heading, to the line before the next.</summary>
        static List<JsonObject> Passages(string content)
        {
            var lines = (content ?? "").Replace("\r\n", "\n").Split('\n');
            var list = new List<JsonObject>();
            var path = new List<string>();
            JsonObject cur = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string t = lines[i].TrimStart();
                int level = t.TakeWhile(c => c == '#').Count();
                if (level == 0 || level > 6 || t.Length <= level || t[level] != ' ')
                {
                    if (cur == null) { cur = Passage(list.Count + 1, "(start)", "", 1); list.Add(cur); }
                    cur["line_end"] = i + 1;
                    continue;
                }
                string title = t.Substring(level).Trim();
                while (path.Count >= level) path.RemoveAt(path.Count - 1);
                while (path.Count < level - 1) path.Add("");
                path.Add(title);
                cur = Passage(list.Count + 1, title, string.Join(" > ", path.Where(x => x.Length > 0)), i + 1);
                list.Add(cur);
            }
            return list;
        }

        static JsonObject Passage(int n, string title, string heading, int line) => new JsonObject
        {
            ["entry_id"] = "e" + n, ["title"] = title, ["heading"] = heading, ["kind"] = "section", ["line_start"] = line, ["line_end"] = line,
        };
    }
}
