/*
 * STAND-IN, not the real service. The agent plane's bookkeeping calls: capacity and agent-session
 * heartbeats are stored per account and workstation and read back by the capacity contributors
 * list. Server-side FTP and database work (/agent/ftp/*, /agent/db-exec.php, credentials db-test)
 * is not carried out by this stand-in: those calls get 501 ERR_NOT_IMPLEMENTED_IN_STANDIN.
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class AgentEndpoints
    {
        internal static void Map(StandInHost h)
        {
            foreach (var path in new[] { "/agent/capacity/heartbeat.php", "/agent/sessions/heartbeat.php" })
            {
                string pth = path;
                h.Route("POST", pth, r =>
                {
                    string ws = r.S("workstation_id");
                    if (ws.Length == 0) ws = r.Headers["X-GalsaTra-Workstation"].ToString();
                    var row = Obj(Obj(Obj(h.Store.Section("agent_heartbeats"), pth), r.UserId), ws.Length > 0 ? ws : "unknown");
                    foreach (var kv in r.Body) row[kv.Key] = kv.Value?.DeepClone();
                    row["received_utc"] = Now();
                    return Ok(new JsonObject { ["received_utc"] = Str(row, "received_utc") });
                });
            }

            h.Route("GET", "/coord/capacity/contributors.php", r =>
            {
                var list = new JsonArray();
                var byUser = Obj(h.Store.Section("agent_heartbeats"), "/agent/capacity/heartbeat.php");
                var p = ProjectEndpoints.Find(h, r.UserId, r.Q("site_name"));
                foreach (var u in byUser)
                {
                    if (p != null && ProjectEndpoints.Member(p, u.Key) == null) continue;
                    if (p == null && u.Key != r.UserId) continue;
                    foreach (var ws in u.Value as JsonObject ?? new JsonObject())
                    {
                        var c = (JsonObject)ws.Value!.DeepClone();
                        c["user_id"] = u.Key;
                        c["workstation_id"] = ws.Key;
                        list.Add(c);
                    }
                }
                return Ok(new JsonObject { ["contributors"] = list });
            });

            foreach (var path in new[] { "/agent/ftp/exec.php", "/agent/ftp/delete.php", "/agent/ftp/observe.php", "/agent/ftp/write-status.php", "/agent/db-exec.php", "/projects/credentials/db-test.php" })
                h.Route("POST", path, r => Err(501, "ERR_NOT_IMPLEMENTED_IN_STANDIN", "the local stand-in does not carry out server-side FTP or database work"));
        }
    }
}
