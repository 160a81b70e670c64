/*
 * STAND-IN, not the real service. Work units (what an agent's run cost this PC) as the app's
 * WorkloadSender reports them and the Activity drawer reads them: /agent/work-units/report.php
 * keeps each unit of a project by work_unit_id, with when it arrived, and answers one result per
 * unit (ACCEPTED for a newer report_seq, ALREADY_APPLIED for the same one, STALE_REPORT for an
 * older one), plus the buckets; /agent/work-units/capacity.php keeps the PC's capacity samples;
 * and /coord/workload/units.php lists the units of one agent session (agent_session_id), marking
 * those measured on the caller's installation.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class WorkUnitEndpoints
    {
        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/agent/work-units/report.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                var units = Obj(p, "work_units");
                var results = new JsonArray();
                foreach (var u in (r.Body["units"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string id = Str(u, "work_unit_id");
                    long seq = Num(u, "report_seq", -1);
                    string outcome;
                    if (id.Length == 0 || seq < 0) outcome = "REJECTED";
                    else if (units[id] is JsonObject old && Num(old, "report_seq") == seq) outcome = "ALREADY_APPLIED";
                    else if (units[id] is JsonObject older && Num(older, "report_seq") > seq) outcome = "STALE_REPORT";
                    else
                    {
                        var keep = (JsonObject)u.DeepClone();
                        keep["installation_id"] = r.S("installation_id");
                        keep["reported_by"] = r.UserId;
                        keep["received_utc"] = Now();
                        units[id] = keep;
                        outcome = "ACCEPTED";
                    }
                    results.Add(new JsonObject { ["work_unit_id"] = id, ["report_seq"] = seq, ["result"] = outcome, ["code"] = outcome == "REJECTED" ? "ERR_UNIT_INVALID" : "" });
                }
                foreach (var b in (r.Body["buckets"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    Arr(p, "work_unit_buckets").Add(b.DeepClone());
                return Ok(new JsonObject { ["report_id"] = r.S("report_id"), ["results"] = results, ["buckets_rejected"] = new JsonArray() });
            });

            h.Route("POST", "/agent/work-units/capacity.php", r =>
            {
                var list = Arr(Obj(h.Store.Section("work_capacity"), r.UserId), "samples");
                list.Add(new JsonObject { ["received_utc"] = Now(), ["body"] = r.Body.DeepClone() });
                while (list.Count > 200) list.RemoveAt(0);
                return Ok(new JsonObject { ["accepted"] = true });
            });

            h.Route("GET", "/coord/workload/units.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                if (p == null) return Err(404, "ERR_PROJECT_NOT_FOUND", "no such project for this account");
                string sid = r.Q("session_id");
                string myInstall = r.Headers["X-Install-Id"].ToString();
                var rows = new JsonArray();
                foreach (var kv in Obj(p, "work_units"))
                {
                    if (kv.Value is not JsonObject u || Str(u, "agent_session_id") != sid) continue;
                    var c = (JsonObject)u.DeepClone();
                    c["measured_on_this_installation"] = myInstall.Length > 0 && Str(u, "installation_id") == myInstall;
                    rows.Add(c);
                }
                return Ok(new JsonObject { ["session_id"] = sid, ["units"] = rows });
            });
        }
    }
}
