/*
 * STAND-IN, not the real service. The remaining account and project services the program's jobs
 * call: project settings (/coord/settings.php get / set / list / migrate with revisions and the
 * 409 ERR_SETTINGS_CHANGED conflict), account preferences and content language, the activity
 * feed (/coord/activity/feed.php, built from what happened here: chats, plans, projects, and
 * events appended through /coord/events/append.php, which the Timeline reads back numbered from
 * /coord/events/since.php), the live feed (/coord/live.php: per-section
 * revisions and a cursor), bug reports (multipart /bug-report.php, kept with their files), log and
 * telemetry uploads, OTA reports, the agents' memory and the memory cloud (list, get, delete, and
 * "share", the agents' memory files finish_session sends). Nothing here is about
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
                    // The event itself, numbered per project, for the Timeline (events/since.php).
                    var kept = (JsonObject)e.DeepClone();
                    kept["seq"] = Num(p, "event_seq") + 1;
                    p["event_seq"] = Num(p, "event_seq") + 1;
                    kept["received_at"] = Now();
                    kept["user_id"] = r.UserId;
                    kept["user_label"] = AuthEndpoints.Label(r.User);
                    Arr(p, "events").Add(kept);
                    n++;
                }
                return Ok(new JsonObject { ["appended"] = n });
            });

            // The Timeline: the project's appended events, newest first, after since_seq or before
            // before_seq, at most limit; every event is kept, so the window starts at 0.
            h.Route("GET", "/coord/events/since.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                long since = long.TryParse(r.Q("since_seq"), out var sq) ? sq : 0, before = long.TryParse(r.Q("before_seq"), out var bq) ? bq : 0;
                int limit = int.TryParse(r.Q("limit"), out var l) ? Math.Max(1, Math.Min(500, l)) : 50;
                var rows = Arr(p, "events").OfType<JsonObject>()
                    .Where(e => before > 0 ? Num(e, "seq") < before : Num(e, "seq") > since)
                    .OrderByDescending(e => Num(e, "seq")).Take(limit).Select(e => (JsonNode)e.DeepClone()).ToArray();
                return Ok(new JsonObject { ["events"] = new JsonArray(rows), ["window_start_seq"] = 0, ["latest_seq"] = Num(p, "event_seq") });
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
                    ["items"] = new JsonArray(page.Select(x => (JsonNode)SessionEndpoints.FeedRow(h, x)).ToArray()),
                    ["has_more"] = all.Count > page.Count,
                    ["next_before_utc"] = page.Count > 0 && all.Count > page.Count ? Str(page[^1], "ts") : "",
                    ["admin"] = ProjectEndpoints.RoleOf(p, r.UserId) == ProjectEndpoints.Owner,
                    ["view"] = r.Q("view"),
                });
            });

            // ---- insights: figures counted from what this project stored here ----
            h.Route("GET", "/coord/activity/stats.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                int tz = int.TryParse(r.Q("tz_offset_min"), out var t) ? t : 0;
                var now = DateTime.UtcNow;
                var acts = Arr(p, "activity").OfType<JsonObject>()
                    .Select(a => (a, ts: DateTime.TryParse(Str(a, "ts"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue))
                    .Where(x => x.ts > now.AddDays(-30)).ToList();
                string Day(DateTime d) => d.AddMinutes(tz).ToString("yyyy-MM-dd");
                var perDay = new JsonArray(acts.GroupBy(x => Day(x.ts)).OrderBy(g => g.Key)
                    .Select(g => (JsonNode)new JsonObject { ["date"] = g.Key, ["count"] = g.Count() }).ToArray());
                var people = new JsonArray(acts.GroupBy(x => Str(x.a, "actor")).OrderByDescending(g => g.Count())
                    .Select(g => (JsonNode)new JsonObject { ["name"] = g.Key, ["count"] = g.Count() }).ToArray());
                var sessions = h.Store.Section("agent_sessions").Select(kv => kv.Value as JsonObject)
                    .Where(x => x != null && Str(x, "project_id") == Str(p, "project_id")
                        && DateTime.TryParse(Str(x, "started_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var st) && st > now.AddDays(-30)).Count();
                var items = Arr(Obj(Obj(p, "program"), "planning"), "items").OfType<JsonObject>().ToList();
                int Status(string st) => items.Count(i => Str(i, "status") == st);
                int rules = PlanEndpoints.Rules(p).Count;
                var code = acts.Where(x => Str(x.a, "type") == "code").ToList();
                // The chats as the caller's list marks them: waiting for the caller's reply (the last
                // message another's), those waiting over a day, and the answered ones whose last word
                // is the caller's.
                var chats = Obj(Obj(p, "chat"), "topics").Select(kv => kv.Value as JsonObject).Where(c => c != null && Str(c, "deleted_utc").Length == 0)
                    .Select(c => Arr(c, "messages").OfType<JsonObject>().ToList()).Where(m => m.Count > 0).ToList();
                var waiting = chats.Where(m => Str(m[^1], "by") != r.UserId).ToList();
                return Ok(new JsonObject
                {
                    ["generated_utc"] = Now(),
                    ["refreshing"] = false,
                    ["activity"] = new JsonObject
                    {
                        ["changes_7d"] = acts.Count(x => x.ts > now.AddDays(-7)), ["changes_30d"] = acts.Count,
                        ["active_days_30d"] = perDay.Count, ["per_day_30d"] = perDay,
                    },
                    ["collaboration"] = new JsonObject
                    {
                        ["contributors_30d"] = people.Count, ["agent_sessions_30d"] = sessions,
                        ["team_updates_30d"] = acts.Count(x => Str(x.a, "type") == "collaboration"), ["contributors"] = people,
                    },
                    ["development"] = new JsonObject
                    {
                        ["files_changed_30d"] = code.Select(x => Str(x.a, "title")).Distinct().Count(), ["source_updates_30d"] = code.Count, ["stale_writes_rejected_30d"] = 0,
                    },
                    ["planning"] = new JsonObject
                    {
                        ["active"] = Status("ACTIVE"), ["planned"] = Status("PLANNED"), ["ideas"] = Status("IDEA"),
                        ["blocked"] = Status("BLOCKED"), ["completed"] = Status("COMPLETED"),
                    },
                    ["environment"] = new JsonObject { ["known"] = rules, ["declared"] = rules, ["unknown"] = 0, ["measured"] = 0, ["inferred"] = 0, ["not_available"] = 0 },
                    ["usage"] = UsageFigures.Build(h, p, tz),
                    ["conversations"] = new JsonObject
                    {
                        ["need_reply"] = waiting.Count,
                        ["need_reply_over_24h"] = waiting.Count(m => DateTime.TryParse(Str(m[^1], "created_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) && d < now.AddHours(-24)),
                        ["resolved"] = chats.Count(m => Str(m[^1], "by") == r.UserId && m.Any(x => Str(x, "by") != r.UserId)),
                    },
                });
            });

            // ---- overview counters and visits ----
            h.Route("POST", "/coord/visit.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var v = Obj(Obj(p, "visits"), r.UserId);
                // One section (the tab the user has open: presence), or "sections":[...] when
                // several are marked as read at once; only a marked chat section also reads every
                // chat, whose unread count is kept per chat (a chat is read when it is opened).
                var sections = r.Body["sections"] is JsonArray named
                    ? named.Select(n => n?.ToString() ?? "").Where(x => x.Length > 0).ToList()
                    : new List<string> { r.S("section").Length > 0 ? r.S("section") : "project" };
                foreach (string section in sections)
                {
                    v[section] = Now();
                    if (section == "syndication" && r.Body["sections"] is JsonArray)
                        foreach (var t in Obj(Obj(p, "chat"), "topics").Select(x => x.Value).OfType<JsonObject>())
                            Obj(t, "read")[r.UserId] = Arr(t, "messages").Count;
                }
                return Ok(new JsonObject { ["visited_utc"] = Now() });
            });

            h.Route("POST", "/coord/overview.php", r =>
            {
                var rows = new JsonArray();
                foreach (var kv in h.Store.Projects)
                {
                    var p = kv.Value as JsonObject;
                    if (p == null || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                    var v = Obj(Obj(p, "visits"), r.UserId);
                    var acts = Arr(p, "activity").OfType<JsonObject>().Where(a => Str(a, "actor_id") != r.UserId).ToList();
                    int After(string key, Func<JsonObject, bool> which) =>
                        acts.Count(a => which(a) && string.CompareOrdinal(Str(a, "ts"), Str(v, key)) > 0);
                    int chats = Obj(Obj(p, "chat"), "topics").Select(t => t.Value as JsonObject)
                        .Count(t => t != null && Str(t, "deleted_utc").Length == 0 && Num(Obj(t, "read"), r.UserId) < Arr(t, "messages").Count);
                    var sections = new JsonObject
                    {
                        ["planning"] = new JsonObject { ["unread"] = After("planning", a => Str(a, "type") == "planning") },
                        ["environment"] = new JsonObject { ["unread"] = After("environment", a => Str(a, "type") == "environment") },
                        ["syndication"] = new JsonObject { ["unread"] = chats },
                        ["activity"] = new JsonObject { ["unread"] = After("activity", a => true) },
                    };
                    var all = Arr(p, "activity").OfType<JsonObject>().ToList();
                    rows.Add(new JsonObject
                    {
                        ["site_name"] = Str(p, "site_name"),
                        ["updates"] = After("project", a => true),
                        ["updates_basis"] = "unread",
                        ["since_visit"] = true,
                        ["questions_waiting"] = 0,
                        ["latest_update_utc"] = acts.Count > 0 ? Str(acts[^1], "ts") : "",
                        ["last_activity_utc"] = all.Count > 0 ? Str(all[^1], "ts") : "",
                        ["unread_sections"] = sections,
                        // The caller is the project's only member: the client hides its chats.
                        ["solo_project"] = Obj(p, "members").Count == 1,
                    });
                }
                return Ok(new JsonObject { ["projects"] = rows, ["now_utc"] = Now() });
            });

            // Project updates for the shell's balloons: what others did in the caller's projects
            // since the time asked for, from the stored activity, by section (planning, rules,
            // conversations, the rest as activity), with each project's count in totals.
            // /coord/syndication/notifications.php is SyndicationEndpoints'.
            h.Route("GET", "/coord/notifications.php", r =>
            {
                DateTime since = DateTime.TryParse(r.Q("since"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var s) ? s : DateTime.UtcNow.AddDays(-1);
                var items = new JsonArray();
                var totals = new JsonObject();
                foreach (var kv in h.Store.Projects)
                {
                    if (kv.Value is not JsonObject p || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                    int n = 0;
                    foreach (var a in Arr(p, "activity").OfType<JsonObject>())
                    {
                        if (Str(a, "actor_id") == r.UserId) continue;
                        if (!DateTime.TryParse(Str(a, "ts"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var at) || at <= since) continue;
                        string type = Str(a, "type");
                        string section = type == "planning" ? "planning" : type == "environment" ? "environment" : type == "collaboration" && (Str(a, "ref").StartsWith("T-") || Str(a, "ref").StartsWith("Q-")) ? "syndication" : "activity";
                        n++;
                        items.Add(new JsonObject
                        {
                            ["key"] = Str(p, "site_name") + ":" + Str(a, "id"), ["id"] = Str(a, "id"), ["section"] = section, ["category"] = type,
                            ["site_name"] = Str(p, "site_name"), ["item_id"] = Str(a, "ref"), ["code"] = "",
                            ["title"] = Str(a, "title"), ["by"] = Str(a, "actor"), ["by_type"] = Str(a, "actor_type"), ["utc"] = Str(a, "ts"),
                        });
                    }
                    if (n > 0) totals[Str(p, "site_name")] = n;
                }
                return Ok(new JsonObject { ["items"] = items, ["totals"] = totals, ["now_utc"] = Now() });
            });

            // ---- search across the caller's projects: chats, plans, rules and activity ----
            h.Route("POST", "/coord/project-search.php", r =>
            {
                if (r.S("action") == "codes") return ChatEndpoints.Codes(h, r);
                string q = r.S("q").Trim().ToLowerInvariant();
                if (q.Length < 3) return Err(400, "ERR_INVALID_FIELD", "the search needs at least 3 characters", new JsonObject { ["field"] = "q" });
                bool Has(params string[] texts) => texts.Any(t => (t ?? "").ToLowerInvariant().Contains(q));
                var rows = new JsonArray();
                foreach (var kv in h.Store.Projects)
                {
                    var p = kv.Value as JsonObject;
                    if (p == null || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                    var hits = new List<JsonObject>();
                    foreach (var t in Obj(Obj(p, "chat"), "topics").Select(x => x.Value as JsonObject))
                        if (t != null && Str(t, "deleted_utc").Length == 0
                            && (Has(Str(t, "title")) || Arr(t, "messages").OfType<JsonObject>().Any(m => Has(Str(m, "body")))))
                            hits.Add(new JsonObject { ["section"] = "syndication", ["kind"] = "chat", ["code"] = Str(t, "code"), ["id"] = Str(t, "id"), ["title"] = Str(t, "title") });
                    foreach (var it in Arr(Obj(Obj(p, "program"), "planning"), "items").OfType<JsonObject>())
                        if (Has(Str(it, "title"), Str(it, "objective"), Str(it, "description")))
                            hits.Add(new JsonObject { ["section"] = "planning", ["kind"] = "plan", ["code"] = Str(it, "short_code"), ["id"] = Str(it, "id"), ["title"] = Str(it, "title") });
                    foreach (var it in PlanEndpoints.Rules(p))
                            if (Has(Str(it, "title"), Str(it, "text")))
                                hits.Add(new JsonObject { ["section"] = "environment", ["kind"] = "rule", ["code"] = Str(it, "short_code"), ["id"] = Str(it, "id"), ["title"] = Str(it, "title") });
                    foreach (var a in Arr(p, "activity").OfType<JsonObject>())
                        if (Has(Str(a, "title"), Str(a, "detail")))
                            hits.Add(new JsonObject { ["section"] = "activity", ["kind"] = Str(a, "type"), ["code"] = "", ["id"] = Str(a, "id"), ["title"] = Str(a, "title") });
                    if (hits.Count == 0) continue;
                    rows.Add(new JsonObject
                    {
                        ["site_name"] = Str(p, "site_name"),
                        ["matches"] = new JsonArray(hits.Take(10).Select(x => (JsonNode)x).ToArray()),
                        ["total"] = hits.Count,
                    });
                }
                return Ok(new JsonObject { ["projects"] = rows, ["partial"] = false });
            });

            // ---- overview brief: what changed since the caller's last visit, what is waiting ----
            h.Route("GET", "/coord/overview-brief.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var v = Obj(Obj(p, "visits"), r.UserId);
                string since = Str(v, "project");
                var changes = Arr(p, "activity").OfType<JsonObject>()
                    .Where(a => since.Length == 0 || string.CompareOrdinal(Str(a, "ts"), since) > 0)
                    .Reverse().Take(20)
                    .Select(a => (JsonNode)new JsonObject
                    {
                        ["utc"] = Str(a, "ts"), ["kind"] = Str(a, "type"), ["headline"] = Str(a, "title"), ["detail"] = Str(a, "detail"),
                        ["by_label"] = Str(a, "actor"), ["target"] = new JsonObject { ["tab"] = "activity", ["id"] = Str(a, "id") },
                    }).ToArray();
                var items = Arr(Obj(Obj(p, "program"), "planning"), "items").OfType<JsonObject>().ToList();
                int active = items.Count(i => Str(i, "status") == "ACTIVE"), blocked = items.Count(i => Str(i, "status") == "BLOCKED");
                int unread = Obj(Obj(p, "chat"), "topics").Select(t => t.Value as JsonObject)
                    .Count(t => t != null && Str(t, "deleted_utc").Length == 0 && Num(Obj(t, "read"), r.UserId) < Arr(t, "messages").Count);
                var attention = new JsonArray();
                if (unread > 0) attention.Add(new JsonObject { ["kind"] = "unread_chats", ["text"] = unread + " chat" + (unread == 1 ? "" : "s") + " with unread messages", ["count"] = unread, ["target"] = new JsonObject { ["tab"] = "conversations", ["filter"] = "unread" } });
                if (blocked > 0) attention.Add(new JsonObject { ["kind"] = "blocked_plans", ["text"] = blocked + " blocked plan" + (blocked == 1 ? "" : "s"), ["count"] = blocked, ["target"] = new JsonObject { ["tab"] = "planning", ["filter"] = "BLOCKED" } });
                var focus = new JsonArray(items.Where(i => Str(i, "status") == "ACTIVE").Take(2).Select(i => (JsonNode)new JsonObject
                {
                    ["code"] = Str(i, "short_code"), ["title"] = Str(i, "title"), ["line"] = Str(i, "objective"),
                    ["target"] = new JsonObject { ["tab"] = "planning", ["id"] = Str(i, "id") },
                }).ToArray());
                return Ok(new JsonObject
                {
                    ["since_utc"] = since.Length > 0 ? since : Str(p, "created_utc"),
                    ["now_utc"] = Now(),
                    ["since_label_hint"] = since.Length == 0 ? "first_visit" : "",
                    ["attention"] = attention,
                    ["changes"] = new JsonArray(changes),
                    ["focus"] = focus,
                    ["meaningful_count"] = changes.Length,
                    ["plans_summary"] = new JsonObject { ["in_progress"] = active, ["blocked"] = blocked },
                });
            });

            // ---- coworking switch: the caller's preference per project and the project's state ----
            h.Route("POST", "/coord/coworking.php", r =>
            {
                string action = r.S("action");
                var prefs = Obj(h.Store.Section("coworking_prefs"), r.UserId);
                JsonObject State(JsonObject p) => Obj(p, "coworking");
                if (action == "summary" || action == "suspend_unset")
                {
                    bool any = false;
                    foreach (var kv in h.Store.Projects)
                    {
                        var p = kv.Value as JsonObject;
                        if (p == null || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                        var mine = Obj(prefs, Str(p, "project_id"));
                        // A person who never chose keeps coworking on, unless this call opts out.
                        if (action == "suspend_unset" && !Bool(mine, "set")) { mine["coworking"] = false; mine["set"] = true; mine["changed_utc"] = Now(); }
                        if (CoworkingOn(h, p, r.UserId) && CoworkingActive(p)) any = true;
                    }
                    return Ok(new JsonObject { ["active_anywhere"] = any });
                }
                var pr = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (pr == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var pref = Obj(prefs, Str(pr, "project_id"));
                string role = ProjectEndpoints.RoleOf(pr, r.UserId);
                bool changed = false;
                switch (action)
                {
                    case "get": break;
                    case "set":
                        if (r.Body["coworking"] is JsonValue cv && cv.TryGetValue<bool>(out bool on))
                        { changed = !Bool(pref, "set") || Bool(pref, "coworking") != on; pref["coworking"] = on; pref["set"] = true; pref["changed_utc"] = Now(); }
                        if (Bool(r.Body, "explained")) pref["explained"] = true;
                        break;
                    case "set_state":
                    {
                        if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager) return Err(403, "ERR_FORBIDDEN_ROLE", "only the owner and managers can suspend or resume coworking");
                        string st = r.S("state");
                        if (st != "ACTIVE" && st != "SUSPENDED") return Err(400, "ERR_INVALID_FIELD", "state must be ACTIVE or SUSPENDED", new JsonObject { ["field"] = "state" });
                        changed = Str(State(pr), "state") != st;
                        State(pr)["state"] = st; State(pr)["changed_by"] = AuthEndpoints.Label(r.User); State(pr)["changed_utc"] = Now();
                        if (changed) Activity(h, pr, r.User, "collaboration", st == "ACTIVE" ? "Resumed coworking" : "Suspended coworking", "", "");
                        break;
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be get, set, set_state, summary or suspend_unset", new JsonObject { ["field"] = "action" });
                }
                return Ok(new JsonObject
                {
                    ["coworking"] = CoworkingOn(h, pr, r.UserId),
                    ["set"] = Bool(pref, "set"),
                    ["explained"] = Bool(pref, "explained"),
                    ["changed"] = changed,
                    // Tasks reach this member's computers through the dispatch plane (DispatchEndpoints.cs)
                    // while the project's coworking is active and the member's own is on, as on the board.
                    ["remote_execution_ready"] = CoworkingActive(pr) && CoworkingOn(h, pr, r.UserId),
                    ["project"] = new JsonObject
                    {
                        ["state"] = CoworkingActive(pr) ? "ACTIVE" : Str(State(pr), "state"),
                        ["can_change"] = role == ProjectEndpoints.Owner || role == ProjectEndpoints.Manager,
                        ["changed_by"] = Str(State(pr), "changed_by"),
                        ["changed_utc"] = Str(State(pr), "changed_utc"),
                        ["collaborators"] = Math.Max(0, Obj(pr, "members").Count - 1),
                    },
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

            // ---- memory cloud (files the agents copied into the project's collective memory) ----
            h.Route("POST", "/coord/context/memory-cloud.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var files = Arr(p, "memory_cloud");
                var x = files.OfType<JsonObject>().FirstOrDefault(f => Str(f, "id") == r.S("id"));
                switch (r.S("action"))
                {
                    case "list":
                    {
                        string q = r.S("q").ToLowerInvariant(), kind = r.S("kind"), author = r.S("author");
                        var rows = files.OfType<JsonObject>()
                            .Where(f => kind.Length == 0 || Str(f, "kind") == kind)
                            .Where(f => author.Length == 0 || Str(f, "author_user_id") == author)
                            .Where(f => q.Length == 0 || (Str(f, "name") + " " + Str(f, "content")).ToLowerInvariant().Contains(q))
                            .Select(f => { var c = (JsonObject)f.DeepClone(); c.Remove("content"); return (JsonNode)c; }).ToArray();
                        return Ok(new JsonObject { ["state"] = "OK", ["entries"] = new JsonArray(rows) });
                    }
                    case "get":
                        if (x == null) return Err(404, "ERR_NOT_FOUND", "no such entry");
                        return Ok(new JsonObject { ["entry"] = x.DeepClone() });
                    case "share":
                    {
                        // An agent's memory files about the project, sent at finish_session: one
                        // entry per file name and author, its text replaced when sent again.
                        int stored = 0;
                        foreach (var f in (r.Body["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        {
                            string name = Str(f, "name");
                            if (name.Length == 0) continue;
                            var e = files.OfType<JsonObject>().FirstOrDefault(y => Str(y, "kind") == "agent_memory" && Str(y, "author_user_id") == r.UserId && Str(y, "name") == name);
                            if (e == null)
                            {
                                e = new JsonObject { ["id"] = "mc-" + RandomHex(6), ["name"] = name, ["kind"] = "agent_memory", ["author_user_id"] = r.UserId, ["first_seen_utc"] = Now() };
                                files.Add(e);
                            }
                            e["path"] = r.S("scope") + "/memory/" + name;
                            e["author"] = AuthEndpoints.Label(r.User) + (r.S("runtime").Length > 0 ? " (" + r.S("runtime") + ")" : "");
                            e["source"] = r.S("source");
                            e["content"] = Str(f, "content");
                            e["bytes"] = System.Text.Encoding.UTF8.GetByteCount(Str(f, "content"));
                            e["updated_utc"] = Str(f, "mtime_utc").Length > 0 ? Str(f, "mtime_utc") : Now();
                            stored++;
                        }
                        return Ok(new JsonObject { ["stored"] = stored });
                    }
                    case "delete":
                        if (x == null) return Err(404, "ERR_NOT_FOUND", "no such entry");
                        if (Str(x, "author_user_id") != r.UserId) return Err(403, "ERR_CAPABILITY", "only the author can remove this entry");
                        files.Remove(x);
                        return Ok(new JsonObject { ["deleted"] = r.S("id") });
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be list, get, share or delete", new JsonObject { ["field"] = "action" });
                }
            });

            // ---- agents' memory (Memory page: list, get, edit / hide / restore, bulk by names): the
            // memory files the agents shared (memory-cloud entries of kind agent_memory), by name ----
            h.Route("POST", "/coord/context/agent-memory.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var mem = new Dictionary<string, JsonObject>();
                foreach (var f in Arr(p, "memory_cloud").OfType<JsonObject>().Where(f => Str(f, "kind") == "agent_memory")) mem.TryAdd(Str(f, "name"), f);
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
                            ["updated_utc"] = Str(e, "updated_utc"), ["first_line"] = System.Text.RegularExpressions.Regex.Replace(content, @"\A---\r?\n[\s\S]*?\n---\r?\n\s*", "").Split('\n')[0].TrimEnd('\r'),
                            ["edited_by"] = Str(e, "edited_by"), ["hidden"] = Bool(e, "hidden"),
                        };
                        if (!light) row["content"] = content;
                        entries.Add(row);
                    }
                    return Ok(new JsonObject { ["light"] = light, ["can_correct"] = canCorrect, ["entries"] = entries });
                }
                if (action == "get")
                {
                    var e = mem.GetValueOrDefault(r.S("name"));
                    if (e == null) return Err(404, "ERR_NOT_FOUND", "no such entry");
                    return Ok(new JsonObject { ["entry"] = new JsonObject { ["name"] = r.S("name"), ["content"] = Str(e, "content") } });
                }
                if (!canCorrect) return Err(403, "ERR_CAPABILITY", "only the owner and managers can correct the memory");
                var names = r.Body["names"] is JsonArray arr ? arr.Select(n => n?.GetValue<string>() ?? "").ToList() : new List<string> { r.S("name") };
                int changed = 0, unchanged = 0, notFound = 0;
                foreach (var name in names)
                {
                    var e = mem.GetValueOrDefault(name);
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

        /// <summary>The project's coworking runs unless an owner or manager suspended it.</summary>
        internal static bool CoworkingActive(JsonObject p)
        {
            string state = Str(Obj(p, "coworking"), "state");
            return state.Length == 0 || state == "ACTIVE";
        }

        /// <summary>A member's own coworking choice on the project: on until they turn it off.</summary>
        internal static bool CoworkingOn(StandInHost h, JsonObject p, string userId)
        {
            var pref = (h.Store.Section("coworking_prefs")[userId] as JsonObject)?[Str(p, "project_id")] as JsonObject;
            return !Bool(pref, "set") || Bool(pref, "coworking");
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
