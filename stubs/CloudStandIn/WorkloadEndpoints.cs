/*
 * STAND-IN, not the real service. What a project's computers and their measured work add up to,
 * from what the stand-in stored: /coord/capacity/contributors.php lists the project's members, each
 * with the computers whose capacity heartbeats (/agent/capacity/heartbeat.php, AgentEndpoints)
 * reached the stand-in, in the shape ContributorsCapacityJson reads (person, installations with
 * their state and the figures of their last heartbeat; members without one listed apart). A
 * computer is ONLINE while its last heartbeat is at most online_window_s old. No score is given:
 * nothing here judges which computer is most available.
 * /coord/workload/census.php (WorkloadCensusJson) is the workload study of the project's owner and
 * managers: the work units reported through /agent/work-units/report.php (WorkUnitEndpoints),
 * since "from" when given, counted by telemetry quality, by recipe (runs, outcomes, durations, CPU,
 * memory peak and time below 4 GB free, as measured) and by computer. Nothing is classified here,
 * so the classification block is left out.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class WorkloadEndpoints
    {
        const int OnlineWindowS = 90;
        static readonly string[] CapacityFields =
        {
            "cpu_percent", "logical_cores", "ram_total_mb", "ram_available_mb", "memory_pressure", "on_ac_power",
            "battery_percent", "user_idle_seconds", "agent_sessions_open", "work_units_running", "os_family",
            "os_version", "architecture", "gpus", "providers",
        };

        static DateTime Utc(string s) =>
            DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? d : DateTime.MinValue;

        /// <summary>A number the unit measured, or null when it was not measured.</summary>
        static double? Measured(JsonObject o, string key) =>
            o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;

        /// <summary>The value at the given percentile (nearest rank) of the measured values, null when none.</summary>
        static double? Percentile(List<double> values, double pct)
        {
            if (values.Count == 0) return null;
            var sorted = values.OrderBy(x => x).ToList();
            return sorted[Math.Max(0, (int)Math.Ceiling(pct / 100.0 * sorted.Count) - 1)];
        }

        /// <summary>The assignments board's computers: each member's installations whose capacity
        /// heartbeats arrived, the caller's installation marked this_device.</summary>
        internal static JsonArray Workstations(StandInHost h, JsonObject p, string userId, string installationId)
        {
            var rows = new JsonArray();
            var byUser = Obj(h.Store.Section("agent_heartbeats"), "/agent/capacity/heartbeat.php");
            foreach (var m in Obj(p, "members"))
                foreach (var ws in byUser[m.Key] as JsonObject ?? new JsonObject())
                {
                    if (ws.Value is not JsonObject beat) continue;
                    var u = h.Store.Users[m.Key] as JsonObject;
                    string installation = Str(beat, "installation_id").Length > 0 ? Str(beat, "installation_id") : ws.Key;
                    var row = new JsonObject
                    {
                        ["person"] = AuthEndpoints.Label(u), ["person_ref"] = Str(u, "person_ref"), ["name"] = Str(beat, "workstation_name"),
                        ["workstation"] = installation, ["state"] = (DateTime.UtcNow - Utc(Str(beat, "received_utc"))).TotalSeconds <= OnlineWindowS ? "ONLINE" : "OFFLINE",
                        ["os_family"] = Str(beat, "os_family"), ["is_you"] = m.Key == userId,
                        ["this_device"] = m.Key == userId && installation == installationId, ["last_seen_utc"] = Str(beat, "received_utc"),
                    };
                    foreach (string f in new[] { "cpu_percent", "agent_sessions_open" })
                        if (beat[f] != null) row[f] = beat[f]!.DeepClone();
                    rows.Add(row);
                }
            return rows;
        }

        internal static void Map(StandInHost h)
        {
            h.Route("GET", "/coord/capacity/contributors.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                var byUser = Obj(h.Store.Section("agent_heartbeats"), "/agent/capacity/heartbeat.php");
                var people = p != null ? Obj(p, "members").Select(m => m.Key).ToList() : new List<string> { r.UserId };
                var now = DateTime.UtcNow;
                var contributors = new JsonArray();
                var without = new JsonArray();
                foreach (string uid in people)
                {
                    var u = h.Store.Users[uid] as JsonObject;
                    bool coworking = p == null || MiscEndpoints.CoworkingOn(h, p, uid);
                    var person = new JsonObject { ["label"] = AuthEndpoints.Label(u), ["person_ref"] = Str(u, "person_ref"), ["full_name"] = (Str(u, "first_name") + " " + Str(u, "last_name")).Trim() };
                    var installations = new JsonArray();
                    foreach (var ws in byUser[uid] as JsonObject ?? new JsonObject())
                    {
                        if (ws.Value is not JsonObject beat) continue;
                        string installation = Str(beat, "installation_id").Length > 0 ? Str(beat, "installation_id") : ws.Key;
                        var seen = Utc(Str(beat, "received_utc"));
                        long since = (long)(now - seen).TotalSeconds;
                        var capacity = new JsonObject();
                        foreach (string f in CapacityFields)
                            if (beat[f] != null) capacity[f] = beat[f]!.DeepClone();
                        installations.Add(new JsonObject
                        {
                            ["installation"] = installation,
                            ["state"] = since <= OnlineWindowS ? "ONLINE" : "OFFLINE",
                            ["workstation_name"] = Str(beat, "workstation_name"),
                            ["this_installation"] = installation == r.Q("installation_id"),
                            ["last_seen_utc"] = Str(beat, "received_utc"),
                            ["seconds_since_heartbeat"] = since,
                            ["capacity"] = capacity,
                        });
                    }
                    if (installations.Count > 0)
                    {
                        contributors.Add(new JsonObject { ["person"] = person, ["is_you"] = uid == r.UserId, ["coworking_on"] = coworking, ["installations"] = installations });
                    }
                    else
                    {
                        person["is_you"] = uid == r.UserId;
                        person["coworking_on"] = coworking;
                        without.Add(person);
                    }
                }
                return Ok(new JsonObject
                {
                    ["generated_at_utc"] = Now(),
                    ["online_window_s"] = OnlineWindowS,
                    ["requires_gpu"] = false,
                    ["contributors"] = contributors,
                    ["members_without_connected_computer"] = without.Count,
                    ["people_without_connected_computer"] = without,
                });
            });

            h.Route("GET", "/coord/workload/census.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                if (role != ProjectEndpoints.Owner && role != ProjectEndpoints.Manager)
                    return Err(403, "ERR_FORBIDDEN_ROLE", "the workload study is for the project's owner and managers");
                var from = Utc(r.Q("from"));
                var all = Obj(p, "work_units").Select(kv => kv.Value).OfType<JsonObject>().ToList();
                var units = all.Where(u => Utc(Str(u, "started_at_utc")) >= from).ToList();
                int Quality(IEnumerable<JsonObject> of, string q) => of.Count(u => Str(u, "telemetry_quality") == q);
                double? Share(Func<JsonObject, bool> has) => units.Count == 0 ? null : (double)units.Count(has) / units.Count;

                var recipes = new JsonArray();
                foreach (var g in units.GroupBy(u => Str(u, "recipe_id")).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    var list = g.ToList();
                    List<double> Values(string key) => list.Select(u => Measured(u, key)).Where(v => v != null).Select(v => v!.Value).ToList();
                    var wall = Values("wall_time_ms");
                    var cpu = Values("cpu_core_seconds");
                    var ram = Values("peak_tree_working_set_mb");
                    var ramSeconds = Values("ram_mb_seconds");
                    var below4 = Values("seconds_available_ram_below_4gb");
                    var quality = new JsonObject();
                    foreach (var q in list.GroupBy(u => Str(u, "telemetry_quality"))) quality[q.Key.Length > 0 ? q.Key : "UNKNOWN"] = q.Count();
                    recipes.Add(new JsonObject
                    {
                        ["recipe_id"] = g.Key,
                        ["family"] = Str(list[0], "recipe_family"),
                        ["measured_by"] = "WORK_UNITS",
                        ["execution_count"] = list.Count,
                        ["success_count"] = list.Count(u => Str(u, "result_status") == "SUCCEEDED"),
                        ["failure_count"] = list.Count(u => Str(u, "result_status") == "FAILED"),
                        ["cancelled_count"] = list.Count(u => Str(u, "result_status") == "CANCELLED"),
                        ["known_duration_count"] = wall.Count,
                        ["cpu_measured_count"] = cpu.Count,
                        ["ram_measured_count"] = ram.Count,
                        ["p50_wall_time_ms"] = Percentile(wall, 50),
                        ["p95_wall_time_ms"] = Percentile(wall, 95),
                        ["total_wall_time_ms"] = wall.Count > 0 ? wall.Sum() : null,
                        ["total_cpu_core_seconds"] = cpu.Count > 0 ? cpu.Sum() : null,
                        ["p50_cpu_core_seconds"] = Percentile(cpu, 50),
                        ["p95_cpu_core_seconds"] = Percentile(cpu, 95),
                        ["p50_peak_ram_mb"] = Percentile(ram, 50),
                        ["p95_peak_ram_mb"] = Percentile(ram, 95),
                        ["ram_gb_minutes"] = ramSeconds.Count > 0 ? ramSeconds.Sum() / 1024.0 / 60.0 : null,
                        ["pressure_seconds_ram_below_4gb"] = below4.Count > 0 ? below4.Sum() : null,
                        ["quality"] = quality,
                    });
                }

                var installations = new JsonArray();
                foreach (var g in units.GroupBy(u => Str(u, "installation_id")).Where(g => g.Key.Length > 0))
                {
                    var cpu = g.Select(u => Measured(u, "cpu_core_seconds")).Where(v => v != null).Select(v => v!.Value).ToList();
                    var ram = g.Select(u => Measured(u, "peak_tree_working_set_mb")).Where(v => v != null).Select(v => v!.Value).ToList();
                    var below4 = g.Select(u => Measured(u, "seconds_available_ram_below_4gb")).Where(v => v != null).Select(v => v!.Value).ToList();
                    installations.Add(new JsonObject
                    {
                        ["installation"] = g.Key,
                        ["work_units"] = g.Count(),
                        ["full"] = Quality(g, "FULL"),
                        ["total_cpu_core_seconds"] = cpu.Count > 0 ? cpu.Sum() : null,
                        ["p95_peak_ram_mb"] = Percentile(ram, 95),
                        ["pressure_seconds_ram_below_4gb"] = below4.Count > 0 ? below4.Sum() : null,
                    });
                }

                var starts = units.Select(u => Utc(Str(u, "started_at_utc"))).Where(d => d != DateTime.MinValue).ToList();
                var start = from != DateTime.MinValue ? from : starts.Count > 0 ? starts.Min() : Utc(Str(p, "created_utc"));
                return Ok(new JsonObject
                {
                    ["project_id"] = Str(p, "project_id"),
                    ["aggregate_status"] = "FRESH",
                    ["access"] = role == ProjectEndpoints.Owner ? "OWNER" : "MANAGER",
                    ["last_aggregated_seq"] = all.Count,
                    ["head_seq"] = all.Count,
                    ["aggregated_at_utc"] = Now(),
                    ["from_utc"] = start.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ["to_utc"] = Now(),
                    ["work_units"] = new JsonObject
                    {
                        ["total"] = units.Count, ["full"] = Quality(units, "FULL"), ["partial"] = Quality(units, "PARTIAL"),
                        ["session_footprint"] = Quality(units, "SESSION_FOOTPRINT"), ["server_only"] = Quality(units, "SERVER_ONLY"),
                        ["metadata_only"] = Quality(units, "METADATA_ONLY"), ["unknown"] = Quality(units, "UNKNOWN"),
                    },
                    ["coverage"] = new JsonObject
                    {
                        ["duration"] = Share(u => Measured(u, "wall_time_ms") != null),
                        ["cpu"] = Share(u => Measured(u, "cpu_core_seconds") != null),
                        ["ram"] = Share(u => Measured(u, "peak_tree_working_set_mb") != null),
                        ["installation"] = Share(u => Str(u, "installation_id").Length > 0),
                        ["user"] = Share(u => Str(u, "reported_by").Length > 0),
                    },
                    ["recipes"] = recipes,
                    ["installations"] = installations,
                });
            });
        }
    }
}
