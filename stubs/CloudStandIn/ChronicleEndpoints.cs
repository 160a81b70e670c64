/*
 * STAND-IN, not the real service. /coord/context/chronicle.php as ChronicleService calls it: the
 * project's manual. The real one is written by an AI from the project's files; the stand-in has
 * no AI and gives a plain stand-in instead. The files are the project's memory-cloud entries
 * stored on this stand-in ("sources", "source" with the full text), their passages cut at the
 * markdown headings ("entries"), and which files and passages are left out ("select",
 * "select_entries", owner and managers only). The owner switches the synthesis on and off ("ai",
 * stored with the project); while it is on, "refresh" (Update now, owner and managers) records its
 * time and rebuilds the manual from the passages of the files and passages left in: one section
 * per file, the heading of each passage and its text as written, each cited to its lines. "view"
 * gives that manual with its coverage, or NOT_GENERATED / NO_SOURCES before the first update.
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
                var manual = Obj(p, "chronicle");
                bool aiOn = Bool(manual, "ai_on");
                var processed = Obj(manual, "processed");
                JsonObject File(string id) => files.FirstOrDefault(f => Str(f, "id") == id);
                switch (r.S("action"))
                {
                    case "view":
                    {
                        int excluded = files.Count(f => Bool(excludedFiles, Str(f, "id")));
                        bool built = Str(manual, "updated_utc").Length > 0;
                        int done = files.Count(f => !Bool(excludedFiles, Str(f, "id")) && Str(processed, Str(f, "id")) == Version(f));
                        int waiting = aiOn ? files.Count - excluded - done : 0;
                        return Ok(new JsonObject
                        {
                            ["state"] = files.Count == 0 ? "NO_SOURCES" : built ? "DONE" : "NOT_GENERATED",
                            ["updated_utc"] = Str(manual, "updated_utc"),
                            ["why_not_updating"] = aiOn ? "" : NoAi, ["automatic"] = aiOn, ["can_refresh"] = canSelect,
                            ["can_select"] = canSelect, ["consult"] = files.Count > 0, ["sources_available"] = files.Count,
                            ["ai"] = new JsonObject { ["on"] = aiOn, ["server_ready"] = true, ["can_switch"] = ProjectEndpoints.RoleOf(p, r.UserId) == ProjectEndpoints.Owner, ["reason"] = aiOn ? "" : NoAi },
                            ["coverage"] = new JsonObject { ["available"] = files.Count, ["processed"] = done, ["waiting"] = waiting, ["failed"] = 0, ["not_authorized"] = 0, ["complete"] = built && waiting == 0, ["excluded"] = excluded },
                            ["sections"] = manual["sections"]?.DeepClone() ?? new JsonArray(),
                            ["references"] = manual["references"]?.DeepClone() ?? new JsonArray(),
                        });
                    }
                    case "sources":
                    {
                        var rows = new JsonArray();
                        foreach (var f in files)
                            rows.Add(new JsonObject
                            {
                                ["source_document_id"] = Str(f, "id"), ["name"] = Str(f, "name"), ["author"] = Str(f, "author"),
                                ["document_date"] = Str(f, "updated_utc"), ["source_version_id"] = Version(f), ["state"] = Bool(excludedFiles, Str(f, "id")) ? "EXCLUDED" : !aiOn ? "AI_OFF" : Str(processed, Str(f, "id")) == Version(f) ? "DONE" : "WAITING",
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
                    case "ai":
                        if (ProjectEndpoints.RoleOf(p, r.UserId) != ProjectEndpoints.Owner) return Err(403, "ERR_CAPABILITY", "only the project owner turns the synthesis on or off");
                        manual["ai_on"] = Bool(r.Body, "enabled");
                        return Ok(new JsonObject { ["on"] = Bool(manual, "ai_on") });
                    case "refresh":
                        if (!canSelect) return Err(403, "ERR_CAPABILITY", "only the owner and managers update the manual");
                        if (!aiOn) return Err(409, "ERR_AI_OFF", "the synthesis is off for this project: the owner turns it on first");
                        Rebuild(manual, files.Where(f => !Bool(excludedFiles, Str(f, "id"))), excludedEntries);
                        return Ok(new JsonObject { ["updated_utc"] = Str(manual, "updated_utc") });
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action " + r.S("action") + " is not known", new JsonObject { ["field"] = "action" });
                }
            });
        }

        /// <summary>The manual from the passages left in: one section per file, each passage's
        /// heading and its text as written, cited to its lines.</summary>
        static void Rebuild(JsonObject manual, IEnumerable<JsonObject> files, JsonObject excludedEntries)
        {
            var sections = new JsonArray();
            var references = new JsonArray();
            var processed = new JsonObject();
            foreach (var f in files)
            {
                var lines = Str(f, "content").Replace("\r\n", "\n").Split('\n');
                var ex = Obj(excludedEntries, Str(f, "id"));
                var blocks = new JsonArray();
                foreach (var e in Passages(Str(f, "content")))
                {
                    if (Bool(ex, Str(e, "entry_id"))) continue;
                    int from = (int)Num(e, "line_start"), to = (int)Num(e, "line_end");
                    bool titled = Str(e, "title") != "(start)";
                    string text = string.Join(" ", lines.Skip(from - 1 + (titled ? 1 : 0)).Take(to - from + (titled ? 0 : 1)).Select(l => l.Trim()).Where(l => l.Length > 0));
                    if (text.Length == 0) continue;
                    int n = references.Count + 1;
                    references.Add(new JsonObject
                    {
                        ["n"] = n, ["line_start"] = from, ["line_end"] = to, ["source_document_id"] = Str(f, "id"),
                        ["source_version_id"] = Version(f), ["heading_path"] = Str(e, "heading"), ["name"] = Str(f, "name"), ["current_version"] = true,
                    });
                    if (titled) blocks.Add(new JsonObject { ["type"] = "label", ["text"] = Str(e, "title") });
                    blocks.Add(new JsonObject { ["type"] = "p", ["sentences"] = new JsonArray(new JsonObject { ["text"] = text, ["refs"] = new JsonArray(n) }) });
                }
                processed[Str(f, "id")] = Version(f);
                if (blocks.Count > 0) sections.Add(new JsonObject { ["id"] = Str(f, "id"), ["title"] = Str(f, "name"), ["blocks"] = blocks });
            }
            manual["sections"] = sections;
            manual["references"] = references;
            manual["processed"] = processed;
            manual["updated_utc"] = Now();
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
