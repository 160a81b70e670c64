/*
 * STAND-IN, not the real service. The remaining account and project services the program's jobs
 * call: project settings (/coord/settings.php get / set / list / migrate with revisions and the
 * 409 ERR_SETTINGS_CHANGED conflict), account preferences and content language, the activity
 * feed (/coord/activity/feed.php, built from what happened here: chats, plans, projects, and
 * events appended through /coord/events/append.php), the live feed (/coord/live.php: per-section
 * revisions and a cursor), bug reports (multipart /bug-report.php, kept with their files), log and
 * telemetry uploads, OTA reports and the agents' memory. Nothing here is about
 * licences or payment; any such call gets the stand-in's 404.
 */
using System.Text;
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class MiscEndpoints
    {
        /// <summary>Adds one entry to the project's activity, newest last.</summary>
        internal static void Activity(StandInHost h, JsonObject p, JsonObject actor, string type, string title, string detail, string reference = "")
        {
            var list = Arr(p, "activity");
            list.Add(new JsonObject
            {
                ["id"] = "act-" + h.Store.NextCounter("activity"),
                ["type"] = type,
                ["actor_id"] = Str(actor, "user_id"),
                ["actor_type"] = "USER",
                ["actor"] = AuthEndpoints.Label(actor),
                ["person_ref"] = Str(actor, "person_ref"),
                ["full_name"] = (Str(actor, "first_name") + " " + Str(actor, "last_name")).Trim(),
                ["title"] = title,
                ["detail"] = detail,
                ["ref"] = reference,
                ["ts"] = Now(),
            });
        }


        internal static void Map(StandInHost h)
        {
            // ---- project settings ----
            h.Route("POST", "/coord/settings.php", r =>
            {
                string action = r.S("action");
                if (action == "list")
                {
                    var rows = new JsonArray();
                    foreach (var n in r.Body["sites"] as JsonArray ?? new JsonArray())
                    {
                        string site = n?.GetValue<string>() ?? "";
                        var p = ProjectEndpoints.Find(h, r.UserId, site);
                        if (p == null) continue;
                        var st = SettingsState(h, p, r);
                        st["site_name"] = site;
                        rows.Add(st);
                    }
                    return Ok(new JsonObject { ["projects"] = rows });
                }
                var pr = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (pr == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var s = Obj(pr, "settings");
                bool canChange = ProjectEndpoints.RoleOf(pr, r.UserId) is ProjectEndpoints.Owner or ProjectEndpoints.Manager;
                switch (action)
                {
                    case "get": return Ok(SettingsState(h, pr, r));
                    case "set":
                    {
                        if (!canChange) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can change project settings");
                        if (Num(r.Body, "expected_revision", -1) != Num(s, "revision"))
                            return Err(409, "ERR_SETTINGS_CHANGED", "the settings changed since you read them", new JsonObject { ["current"] = SettingsState(h, pr, r) });
                        foreach (var kv in r.Body["changes"] as JsonObject ?? new JsonObject())
                            Obj(Obj(s, "values"), kv.Key)["value"] = kv.Value?.DeepClone();
                        Touch(s, r);
                        return Ok(SettingsState(h, pr, r));
                    }
                    case "migrate":
                    {
                        // Local values fill only the keys the project never had set.
                        foreach (var kv in r.Body["local"] as JsonObject ?? new JsonObject())
                        {
                            var cur = Obj(Obj(s, "values"), kv.Key);
                            if (cur["value"] != null || kv.Value is not JsonObject lv) continue;
                            cur["value"] = lv["value"]?.DeepClone();
                        }
                        Touch(s, r);
                        return Ok(SettingsState(h, pr, r));
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be get, set, list or migrate", new JsonObject { ["field"] = "action" });
                }
            });

            // ---- account preferences and language ----
            h.Route("POST", "/account/preferences.php", r =>
            {
                var prefs = Obj(r.User, "preferences");
                string action = r.S("action");
                if (action == "set" || action == "migrate")
                    foreach (var kv in r.Body["preferences"] as JsonObject ?? new JsonObject())
                    {
                        if (action == "migrate" && prefs[kv.Key] != null) continue;
                        prefs[kv.Key] = kv.Value?.DeepClone();
                    }
                else if (action != "get") return Err(400, "ERR_INVALID_FIELD", "action must be get, set or migrate", new JsonObject { ["field"] = "action" });
                var outp = new JsonObject();
                foreach (var kv in prefs) outp[kv.Key] = new JsonObject { ["value"] = kv.Value?.DeepClone(), ["set"] = true };
                return Ok(new JsonObject { ["preferences"] = outp });
            });

            h.Route("POST", "/account/language.php", r =>
            {
                string action = r.S("action");
                if (action == "init" && Str(r.User, "language").Length == 0 && r.S("language").Length > 0)
                {
                    r.User["language"] = r.S("language");
                    r.User["language_source"] = "client_init";
                }
                else if (action == "set" && r.S("language").Length > 0)
                {
                    r.User["language"] = r.S("language");
                    r.User["language_source"] = "user";
                }
                return Ok(new JsonObject { ["language"] = Str(r.User, "language"), ["source"] = Str(r.User, "language_source") });
            });

            // ---- activity ----
            h.Route("POST", "/coord/events/append.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                int n = 0;
                foreach (var e in (r.Body["events"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string cat = Str(e, "category");
                    string type = cat == "ftp" || cat == "code" ? "code" : cat == "deploy" ? "deployments" : cat == "planning" ? "planning" : "system";
                    Activity(h, p, r.User, type, Str(e, "event_type").Replace('_', ' '), Str(e, "decision"), Str(e, "event_id"));
                    n++;
                }
                return Ok(new JsonObject { ["appended"] = n });
            });

            h.Route("GET", "/coord/activity/feed.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                if (r.Q("action") == "rev") return Ok(new JsonObject { ["revision"] = "a" + Arr(p, "activity").Count });
                int limit = int.TryParse(r.Q("limit"), out var l) ? Math.Max(1, Math.Min(400, l)) : 50;
                string before = r.Q("before_utc"), since = r.Q("since_utc"), q = r.Q("q").ToLowerInvariant(), type = r.Q("type");
                var all = Arr(p, "activity").OfType<JsonObject>().Reverse()
                    .Where(x => before.Length == 0 || string.CompareOrdinal(Str(x, "ts"), before) < 0)
                    .Where(x => since.Length == 0 || string.CompareOrdinal(Str(x, "ts"), since) >= 0)
                    .Where(x => type.Length == 0 || Str(x, "type") == type)
                    .Where(x => q.Length == 0 || (Str(x, "title") + " " + Str(x, "detail") + " " + Str(x, "actor")).ToLowerInvariant().Contains(q))
                    .ToList();
                var page = all.Take(limit).ToList();
                return Ok(new JsonObject
                {
                    ["items"] = new JsonArray(page.Select(x => x.DeepClone()).ToArray()),
                    ["has_more"] = all.Count > page.Count,
                    ["next_before_utc"] = page.Count > 0 && all.Count > page.Count ? Str(page[^1], "ts") : "",
                    ["admin"] = ProjectEndpoints.RoleOf(p, r.UserId) == ProjectEndpoints.Owner,
                    ["view"] = r.Q("view"),
                });
            });

            // ---- live feed ----
            h.Route("POST", "/coord/live.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var g = Obj(p, "program");
                int unread = 0;
                foreach (var kv in Obj(Obj(p, "chat"), "topics"))
                    if (kv.Value is JsonObject t && Str(t, "deleted_utc").Length == 0
                        && (int)Num(Obj(t, "read"), r.UserId) < Arr(t, "messages").Count) unread++;
                var revs = new[]
                {
                    ("syndication", "r" + Num(Obj(p, "chat"), "revision")),
                    ("planning", "p" + Num(g, "planning_revision")),
                    ("environment", "e" + Num(g, "environment_revision")),
                    ("activity", "a" + Arr(p, "activity").Count),
                    ("unread", "u" + unread),
                };
                string cursor = string.Join(".", revs.Select(x => x.Item2));
                string[] was = r.S("cursor").Split('.');
                var sections = new JsonObject();
                var changed = new JsonArray();
                for (int i = 0; i < revs.Length; i++)
                {
                    sections[revs[i].Item1] = new JsonObject { ["rev"] = revs[i].Item2 };
                    if (r.S("cursor").Length > 0 && (was.Length != revs.Length || was[i] != revs[i].Item2)) changed.Add(revs[i].Item1);
                }
                return Ok(new JsonObject { ["cursor"] = cursor, ["poll_ms"] = 0, ["reset"] = false, ["sections"] = sections, ["changed"] = changed });
            });

            // ---- bug reports, logs, telemetry, OTA reports ----
            h.Open("/bug-report.php");
            h.Route("POST", "/bug-report.php", r =>
            {
                var user = h.Store.UserForToken(r.Token);
                string id = "BR-" + h.Store.NextCounter("bug_reports").ToString("00000");
                var rep = new JsonObject { ["report_id"] = id, ["received_utc"] = Now(), ["user_id"] = Str(user, "user_id") };
                var fields = new JsonObject();
                var files = new JsonArray();
                if (r.Form != null)
                {
                    foreach (var kv in r.Form) fields[kv.Key] = kv.Value.ToString();
                    foreach (var f in r.Form.Files)
                    {
                        using var ms = new MemoryStream();
                        f.CopyTo(ms);
                        files.Add(new JsonObject { ["field"] = f.Name, ["name"] = f.FileName, ["size"] = ms.Length, ["data_b64"] = Convert.ToBase64String(ms.ToArray()) });
                    }
                }
                else foreach (var kv in r.Body) fields[kv.Key] = kv.Value?.DeepClone();
                rep["fields"] = fields;
                rep["files"] = files;
                h.Store.Section("bug_reports")[id] = rep;
                h.Say("bug report " + id + " received (" + files.Count + " files)");
                var ok = Ok(new JsonObject { ["report_id"] = id });
                ((JsonObject)ok.Json)["report_id"] = id;
                return ok;
            });

            foreach (var path in new[] { "/logs/ingest.php", "/logs/push.php", "/ota/report.php", "/agent/feedback.php" })
            {
                string pth = path;
                // Log uploads may come before sign-in or without a token (the log queue sends
                // only its gate header): they are kept under the account when one is known,
                // otherwise under the gate id.
                if (pth.StartsWith("/logs/", StringComparison.Ordinal)) h.Open(pth);
                h.Route("POST", pth, r =>
                {
                    var user = r.User ?? h.Store.UserForToken(r.Token);
                    string who = user != null ? Str(user, "user_id") : "gate:" + r.Headers["X-GalsaTra-Gate"].ToString();
                    var list = Arr(Obj(h.Store.Section("uploads"), pth), who);
                    list.Add(new JsonObject { ["received_utc"] = Now(), ["body"] = r.Body.Count > 0 ? r.Body.DeepClone() : JsonValue.Create(r.RawBody) });
                    return Ok(new JsonObject { ["accepted"] = true, ["stored"] = list.Count });
                });
            }

            // ---- agents' memory (Memory page: list, get, edit / hide / restore, bulk by names) ----
            h.Route("POST", "/coord/context/agent-memory.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var mem = Obj(p, "agent_memory");
                bool canCorrect = ProjectEndpoints.RoleOf(p, r.UserId) is ProjectEndpoints.Owner or ProjectEndpoints.Manager;
                string action = r.S("action");
                if (action == "list")
                {
                    bool light = Bool(r.Body, "light"), hidden = Bool(r.Body, "hidden");
                    string q = r.S("q").ToLowerInvariant();
                    var entries = new JsonArray();
                    foreach (var kv in mem)
                    {
                        var e = kv.Value as JsonObject;
                        if (e == null || (Bool(e, "hidden") && !hidden)) continue;
                        string content = Str(e, "content");
                        if (q.Length > 0 && !(kv.Key + " " + content).ToLowerInvariant().Contains(q)) continue;
                        var row = new JsonObject
                        {
                            ["name"] = kv.Key, ["author"] = Str(e, "author"), ["source"] = Str(e, "source"),
                            ["updated_utc"] = Str(e, "updated_utc"), ["first_line"] = content.Split('\n')[0],
                            ["edited_by"] = Str(e, "edited_by"), ["hidden"] = Bool(e, "hidden"),
                        };
                        if (!light) row["content"] = content;
                        entries.Add(row);
                    }
                    return Ok(new JsonObject { ["light"] = light, ["can_correct"] = canCorrect, ["entries"] = entries });
                }
                if (action == "get")
                {
                    var e = mem[r.S("name")] as JsonObject;
                    if (e == null) return Err(404, "ERR_NOT_FOUND", "no such entry");
                    return Ok(new JsonObject { ["entry"] = new JsonObject { ["name"] = r.S("name"), ["content"] = Str(e, "content") } });
                }
                if (action == "write")
                {
                    // What an agent writes into the project's memory (stand-in entry point).
                    string name = r.S("name").Trim();
                    if (name.Length == 0) return Err(400, "ERR_INVALID_FIELD", "name is required", new JsonObject { ["field"] = "name" });
                    var e = Obj(mem, name);
                    e["content"] = r.S("content"); e["author"] = AuthEndpoints.Label(r.User); e["source"] = r.S("source"); e["updated_utc"] = Now();
                    if (Str(e, "edited_by").Length > 0) e["agent_changed_since_edit"] = true;
                    return Ok(new JsonObject { ["name"] = name });
                }
                if (!canCorrect) return Err(403, "ERR_CAPABILITY", "only the owner and managers can correct the memory");
                var names = r.Body["names"] is JsonArray arr ? arr.Select(n => n?.GetValue<string>() ?? "").ToList() : new List<string> { r.S("name") };
                int changed = 0, unchanged = 0, notFound = 0;
                foreach (var name in names)
                {
                    var e = mem[name] as JsonObject;
                    if (e == null) { notFound++; continue; }
                    switch (action)
                    {
                        case "edit":
                            if (Str(e, "original").Length == 0) e["original"] = Str(e, "content");
                            e["content"] = r.S("content"); e["edited_by"] = AuthEndpoints.Label(r.User); e["updated_utc"] = Now(); changed++; break;
                        case "hide":
                            if (Bool(e, "hidden")) unchanged++; else { e["hidden"] = true; changed++; }
                            break;
                        case "restore":
                            if (!Bool(e, "hidden") && Str(e, "original").Length == 0) { unchanged++; break; }
                            e["hidden"] = false;
                            if (Str(e, "original").Length > 0) { e["content"] = Str(e, "original"); e.Remove("original"); e.Remove("edited_by"); }
                            changed++; break;
                        default:
                            return Err(400, "ERR_INVALID_FIELD", "action " + action + " is not known", new JsonObject { ["field"] = "action" });
                    }
                }
                if (names.Count == 1 && notFound == 1) return Err(404, "ERR_NOT_FOUND", "no such entry");
                return Ok(new JsonObject { ["changed"] = changed, ["unchanged"] = unchanged, ["not_found_count"] = notFound });
            });

        }

        static void Touch(JsonObject s, Req r)
        {
            s["revision"] = Num(s, "revision") + 1;
            s["updated_by"] = AuthEndpoints.Label(r.User);
            s["updated_at_utc"] = Now();
        }

        static JsonObject SettingsState(StandInHost h, JsonObject p, Req r)
        {
            var s = Obj(p, "settings");
            var vals = new JsonObject();
            foreach (var kv in Obj(s, "values"))
                if (kv.Value is JsonObject c && c["value"] != null) vals[kv.Key] = new JsonObject { ["value"] = c["value"]!.DeepClone(), ["set"] = true };
            return new JsonObject
            {
                ["settings"] = vals,
                ["revision"] = Num(s, "revision"),
                ["can_change"] = ProjectEndpoints.RoleOf(p, r.UserId) is ProjectEndpoints.Owner or ProjectEndpoints.Manager,
                ["updated_by"] = Str(s, "updated_by"),
                ["updated_at_utc"] = Str(s, "updated_at_utc"),
            };
        }
    }
}
