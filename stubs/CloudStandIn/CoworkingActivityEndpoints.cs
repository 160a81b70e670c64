/*
 * STAND-IN, not the real service. /coord/coworking/activity.php, the project's coworking activity
 * as CoworkingActivityJson reads it, from what the stand-in stored: the running units are the work
 * units whose latest report (/agent/work-units/report.php) says RUNNING, with the figures that
 * report measured, plus the project's tasks in progress (an agent task accepted or running on a
 * computer, a recipe run claimed by a GalsaTra worker) that no running unit names, with their
 * computer, recipe and start. The caller's access is its role. The stand-in keeps no log of server
 * calls, so server_calls_last_hour is left out, and no coworking mode, so mode is left out too.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class CoworkingActivityEndpoints
    {
        static readonly string[] Measures = { "average_cpu_percent_machine", "peak_cpu_percent_machine", "peak_tree_working_set_mb" };

        static long? SecondsSince(string utc) =>
            DateTime.TryParse(utc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var d) ? (long)(DateTime.UtcNow - d).TotalSeconds : null;

        internal static void Map(StandInHost h)
        {
            h.Route("GET", "/coord/coworking/activity.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string role = ProjectEndpoints.RoleOf(p, r.UserId);
                var running = new JsonArray();
                var unitTasks = new HashSet<string>();
                foreach (var u in Obj(p, "work_units").Select(kv => kv.Value).OfType<JsonObject>().Where(u => Str(u, "status") == "RUNNING"))
                {
                    unitTasks.Add(Str(u, "task_id"));
                    var row = new JsonObject
                    {
                        ["installation"] = Str(u, "installation_id"), ["recipe_id"] = Str(u, "recipe_id"), ["recipe_family"] = Str(u, "recipe_family"),
                        ["execution_mode"] = Str(u, "execution_mode"), ["telemetry_quality"] = Str(u, "telemetry_quality"), ["root_process_family"] = Str(u, "root_process_family"),
                        ["started_at_utc"] = Str(u, "started_at_utc"), ["running_seconds"] = SecondsSince(Str(u, "started_at_utc")), ["last_report_utc"] = Str(u, "received_utc"),
                    };
                    foreach (string m in Measures)
                        if (u[m] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number) row[m] = v.DeepClone();
                    running.Add(row);
                }
                foreach (var t in Obj(Obj(p, "dispatch"), "tasks").Select(kv => kv.Value).OfType<JsonObject>())
                {
                    if (Str(t, "state") is not ("RUNNING" or "LEASE_ACCEPTED") || unitTasks.Contains(Str(t, "task_id"))) continue;
                    string started = Str(Arr(t, "history").OfType<JsonObject>().FirstOrDefault(e => Str(e, "to") is "RUNNING" or "LEASE_ACCEPTED"), "at");
                    running.Add(new JsonObject
                    {
                        ["installation"] = Str(t, "target_installation"), ["recipe_id"] = Str(t, "recipe"),
                        ["started_at_utc"] = started, ["running_seconds"] = SecondsSince(started),
                    });
                }
                return Ok(new JsonObject
                {
                    ["generated_at_utc"] = Now(),
                    ["access"] = role == ProjectEndpoints.Owner ? "OWNER" : role == ProjectEndpoints.Manager ? "MANAGER" : "MEMBER",
                    ["running_units"] = running,
                });
            });
        }
    }
}
