/*
 * STAND-IN, not the real service. The "usage" block of /coord/activity/stats.php, which Insights
 * reads for its figures, contributors and heat map (StatsClient.ParseUsage): the ranges 7d, 30d and
 * all, the days and the sessions by day, all counted from what the project stored here. Days are
 * the caller's local days (tz_offset_min). An activity is any stored activity entry that is not a
 * system one, a change is a code or deployment entry, a session is an agent session the project
 * opened here, and the files are the paths the finished sessions said they changed. The stand-in
 * keeps every entry, so its history is complete since the project was added.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class UsageFigures
    {
        sealed class Entry
        {
            public DateTime Utc;
            public string Day = "", Name = "", PersonRef = "", FullName = "";
            public bool Change;
        }

        sealed class Session
        {
            public DateTime Utc;
            public string Day = "", Name = "";
            public List<string> Files = new List<string>();
        }

        static DateTime Utc(string s) =>
            DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;

        internal static JsonObject Build(StandInHost h, JsonObject p, int tz)
        {
            var now = DateTime.UtcNow;
            string Day(DateTime utc) => utc.AddMinutes(tz).ToString("yyyy-MM-dd");
            var entries = Arr(p, "activity").OfType<JsonObject>()
                .Where(a => Str(a, "type") != "system" && Utc(Str(a, "ts")) != DateTime.MinValue)
                .Select(a => new Entry
                {
                    Utc = Utc(Str(a, "ts")), Day = Day(Utc(Str(a, "ts"))), Name = Str(a, "actor"),
                    PersonRef = Str(a, "person_ref"), FullName = Str(a, "full_name"),
                    Change = Str(a, "type") == "code" || Str(a, "type") == "deployments",
                }).ToList();
            var sessions = h.Store.Section("agent_sessions").Select(kv => kv.Value as JsonObject)
                .Where(s => s != null && Str(s, "project_id") == Str(p, "project_id") && Utc(Str(s, "started_utc")) != DateTime.MinValue)
                .Select(s => new Session
                {
                    Utc = Utc(Str(s, "started_utc")), Day = Day(Utc(Str(s, "started_utc"))),
                    Name = AuthEndpoints.Label(h.Store.Users[Str(s, "user_id")] as JsonObject),
                    Files = (s["changed_paths"] as JsonArray ?? new JsonArray()).Select(n => n?.ToString() ?? "").Where(f => f.Length > 0).ToList(),
                }).ToList();

            var ranges = new JsonObject();
            foreach (var (key, days) in new[] { ("7d", 7), ("30d", 30), ("all", 0) })
            {
                var from = days == 0 ? DateTime.MinValue : now.AddDays(-days);
                ranges[key] = Range(entries.Where(e => e.Utc >= from).ToList(), sessions.Where(s => s.Utc >= from).ToList(), tz);
            }

            var dayRows = new JsonArray();
            foreach (var g in entries.GroupBy(e => e.Day).OrderBy(g => g.Key))
            {
                var started = sessions.Where(s => s.Day == g.Key).ToList();
                dayRows.Add(new JsonObject
                {
                    ["date"] = g.Key,
                    ["count"] = g.Count(),
                    ["files"] = started.SelectMany(s => s.Files).Distinct().Count(),
                    ["changes"] = g.Count(e => e.Change),
                    ["sessions"] = started.Count,
                    ["by"] = new JsonArray(g.GroupBy(e => e.Name).OrderByDescending(n => n.Count())
                        .Select(n => (JsonNode)new JsonObject { ["name"] = n.Key, ["count"] = n.Count() }).ToArray()),
                });
            }
            var sessionDays = new JsonArray(sessions.GroupBy(s => s.Day).OrderBy(g => g.Key)
                .Select(g => (JsonNode)new JsonObject { ["date"] = g.Key, ["sessions"] = g.Count() }).ToArray());

            string since = Str(p, "created_utc");
            return new JsonObject
            {
                ["today"] = Day(now),
                ["complete_since_utc"] = since,
                ["first_utc"] = since,
                ["tz_offset_min"] = tz,
                ["ranges"] = ranges,
                ["days"] = dayRows,
                ["sessions_by_day"] = sessionDays,
            };
        }

        static JsonObject Range(List<Entry> entries, List<Session> sessions, int tz)
        {
            var byDay = entries.GroupBy(e => e.Day).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
            var byHour = entries.GroupBy(e => e.Utc.AddMinutes(tz).Hour).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).ToList();
            var people = new JsonArray();
            foreach (var g in entries.GroupBy(e => e.Name).OrderByDescending(g => g.Count()))
            {
                people.Add(new JsonObject
                {
                    ["name"] = g.Key,
                    ["count"] = g.Count(),
                    ["activity"] = g.Count(),
                    ["changes"] = g.Count(e => e.Change),
                    ["sessions"] = sessions.Count(s => s.Name == g.Key),
                    ["active_days"] = g.Select(e => e.Day).Distinct().Count(),
                    ["last_utc"] = g.Max(e => e.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["person_ref"] = g.First().PersonRef,
                    ["full_name"] = g.First().FullName,
                });
            }
            var range = new JsonObject
            {
                ["sessions"] = sessions.Count,
                ["changes"] = entries.Count(e => e.Change),
                ["activity"] = entries.Count,
                ["active_days"] = byDay.Count,
                ["files"] = sessions.SelectMany(s => s.Files).Distinct().Count(),
                ["top"] = people.Count > 0 ? Str((JsonObject)people[0]!, "name") : "",
                ["people"] = people,
            };
            if (byHour.Count > 0) range["peak_hour"] = byHour[0].Key;
            if (byDay.Count > 0) range["busiest_day"] = new JsonObject { ["date"] = byDay[0].Key, ["count"] = byDay[0].Count() };
            return range;
        }
    }
}
