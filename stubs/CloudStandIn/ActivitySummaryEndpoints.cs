/*
 * STAND-IN, not the real service. /coord/activity/summary.php as CoreRowsBridge.ApplySummary reads
 * it: one flat row per project of the caller, built from what is stored here. busy / busy_by /
 * objective / session_id while an agent work session of another person is live; sessions_* the
 * live sessions ('|'-joined, parallel by position); conn_* the project's members with the time
 * their sign-in was last used (online within the last two minutes); latest_* the newest activity
 * event, latest_other_* the newest one by someone else, last_session_other_* the newest live
 * session of someone else. /coord/activity/agent.php is an agent's narrowed window on the
 * project's stored activity.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class ActivitySummaryEndpoints
    {
        static DateTime Utc(string s) =>
            DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;

        internal static void Map(StandInHost h)
        {
            // An agent's window on the project's history (project_activity): the stored activity,
            // newest first, narrowed by type, time (period like 24h / 7d, since_utc, until_utc,
            // before_utc), person, path and words, at most limit rows.
            h.Route("GET", "/coord/activity/agent.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                int limit = int.TryParse(r.Q("limit"), out var l) && l > 0 ? Math.Min(400, l) : 50;
                DateTime from = Utc(r.Q("since_utc"));
                string period = r.Q("period").Trim().ToLowerInvariant();
                if (period.Length > 1 && int.TryParse(period[..^1], out var pn) && pn > 0)
                {
                    var start = period[^1] switch { 'h' => DateTime.UtcNow.AddHours(-pn), 'd' => DateTime.UtcNow.AddDays(-pn), 'w' => DateTime.UtcNow.AddDays(-7 * pn), _ => DateTime.MinValue };
                    if (start > from) from = start;
                }
                DateTime until = r.Q("until_utc").Length > 0 ? Utc(r.Q("until_utc")) : DateTime.MaxValue;
                DateTime before = r.Q("before_utc").Length > 0 ? Utc(r.Q("before_utc")) : DateTime.MaxValue;
                string type = r.Q("type"), person = r.Q("person").ToLowerInvariant(), q = r.Q("q").ToLowerInvariant(), path = r.Q("path").ToLowerInvariant();
                bool compact = r.Q("compact") == "1";
                var rows = Arr(p, "activity").OfType<JsonObject>().Reverse().Where(a =>
                {
                    var at = Utc(Str(a, "ts"));
                    string text = (Str(a, "title") + " " + Str(a, "detail")).ToLowerInvariant();
                    return at >= from && at <= until && at < before
                        && (type.Length == 0 || Str(a, "type") == type)
                        && (person.Length == 0 || Str(a, "actor").ToLowerInvariant().Contains(person) || Str(a, "person_ref") == r.Q("person"))
                        && (q.Length == 0 || text.Contains(q)) && (path.Length == 0 || text.Contains(path));
                }).ToList();
                var items = new JsonArray();
                foreach (var a in rows.Take(limit))
                    items.Add(compact
                        ? new JsonObject { ["utc"] = Str(a, "ts"), ["type"] = Str(a, "type"), ["who"] = Str(a, "actor"), ["what"] = Str(a, "title") }
                        : new JsonObject { ["id"] = Str(a, "id"), ["utc"] = Str(a, "ts"), ["type"] = Str(a, "type"), ["who"] = Str(a, "actor"), ["person_ref"] = Str(a, "person_ref"), ["title"] = Str(a, "title"), ["detail"] = Str(a, "detail"), ["ref"] = Str(a, "ref") });
                var data = new JsonObject { ["items"] = items, ["total"] = rows.Count, ["now_utc"] = Now() };
                if (rows.Count > limit) data["next_before_utc"] = Str(rows[limit - 1], "ts");
                return Ok(data);
            });

            h.Route("POST", "/coord/activity/summary.php", r =>
            {
                var rows = new JsonArray();
                var now = DateTime.UtcNow;
                foreach (var kv in h.Store.Projects)
                {
                    if (kv.Value is not JsonObject p || Str(p, "status") != "active" || ProjectEndpoints.Member(p, r.UserId) == null) continue;
                    var live = h.Store.Section("agent_sessions")
                        .Select(x => (id: x.Key, s: x.Value as JsonObject))
                        .Where(x => x.s != null && Str(x.s, "project_id") == Str(p, "project_id") && Str(x.s, "ended_utc").Length == 0 && Utc(Str(x.s, "expires_at_utc")) > now)
                        .OrderBy(x => Str(x.s, "started_utc")).ToList();
                    string Who(JsonObject s) => Str(s, "actor_label").Length > 0 ? Str(s, "actor_label") : AuthEndpoints.Label(h.Store.Users[Str(s, "user_id")] as JsonObject);
                    var row = new JsonObject { ["site_name"] = Str(p, "site_name"), ["queue"] = Math.Max(0, live.Count - 1) };
                    var holder = live.FirstOrDefault(x => Str(x.s, "user_id") != r.UserId);
                    row["busy"] = holder.s != null ? 1 : 0;
                    if (holder.s != null)
                    {
                        row["busy_by"] = Who(holder.s); row["busy_since"] = Str(holder.s, "started_utc"); row["objective"] = Str(holder.s, "objective");
                        row["expires_at"] = Str(holder.s, "expires_at_utc"); row["session_id"] = holder.id; row["session_status"] = "ACTIVE";
                        row["last_session_other_obj"] = Str(holder.s, "objective"); row["last_session_other_actor"] = Who(holder.s);
                        row["last_session_other_ts"] = Str(holder.s, "last_beat_utc");
                    }
                    if (live.Count > 0)
                    {
                        row["sessions_tx"] = string.Join("|", live.Select(x => Str(x.s, "last_beat_utc")));
                        row["sessions_start"] = string.Join("|", live.Select(x => Str(x.s, "started_utc")));
                        row["sessions_actor"] = string.Join("|", live.Select(x => Who(x.s).Replace("|", " ")));
                        row["sessions_obj"] = string.Join("|", live.Select(x => Str(x.s, "objective").Replace("|", " ")));
                        row["sessions_user"] = string.Join("|", live.Select(x => AuthEndpoints.Label(h.Store.Users[Str(x.s, "user_id")] as JsonObject).Replace("|", " ")));
                    }
                    // Members and when their sign-in was last used.
                    var users = new List<string>(); var seen = new List<string>(); var online = new List<string>(); var full = new List<string>();
                    foreach (var m in Obj(p, "members"))
                    {
                        var u = h.Store.Users[m.Key] as JsonObject;
                        if (u == null) continue;
                        var last = h.Store.Sessions.Select(x => x.Value as JsonObject)
                            .Where(s => s != null && Str(s, "user_id") == m.Key && Str(s, "revoked_utc").Length == 0)
                            .Select(s => Utc(Str(s, "last_seen_utc"))).DefaultIfEmpty(DateTime.MinValue).Max();
                        users.Add(AuthEndpoints.Label(u).Replace("|", " "));
                        seen.Add(last == DateTime.MinValue ? "" : last.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                        online.Add(last > now.AddMinutes(-2) ? "1" : "0");
                        full.Add((Str(u, "first_name") + " " + Str(u, "last_name")).Trim().Replace("|", " "));
                    }
                    if (users.Count > 0)
                    {
                        row["conn_user"] = string.Join("|", users); row["conn_op"] = string.Join("|", seen);
                        row["conn_seen"] = string.Join("|", seen); row["conn_online"] = string.Join("|", online); row["conn_full"] = string.Join("|", full);
                    }
                    var acts = Arr(p, "activity").OfType<JsonObject>().ToList();
                    if (acts.Count > 0)
                    {
                        row["latest_seq"] = acts.Count; row["latest_type"] = Str(acts[^1], "type"); row["latest_ts"] = Str(acts[^1], "ts");
                        var other = acts.LastOrDefault(a => Str(a, "actor_id") != r.UserId);
                        if (other != null)
                        {
                            row["latest_other_ts"] = Str(other, "ts"); row["latest_other_type"] = Str(other, "type");
                            row["latest_other_actor"] = Str(other, "actor"); row["latest_other_path"] = Str(other, "title");
                        }
                    }
                    rows.Add(row);
                }
                return Ok(new JsonObject { ["projects"] = rows, ["now_utc"] = Now() });
            });
        }
    }
}
