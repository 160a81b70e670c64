/*
 * STAND-IN, not the real service. Coworking assignments (/coord/coworking/assignments.php) as the
 * Workspace panel (CoreCoworkingAssignmentsService) and the agents' coworking_task_status /
 * coworking_task_update tools call it: "board" (what is assigned to you, what you sent, what is
 * open to anyone in the project; with "id", that one assignment), "create" (an assignment to a
 * member, named by person_ref, e-mail or name, or to "anyone") and "update" with one step. The
 * steps follow one state machine, and each row's you_can lists exactly the steps it allows the
 * caller: the assignee accepts or declines a PROPOSED one (anyone may accept an open one), starts
 * it, notes progress, gives it back or delivers it with a result; the requester closes or reopens
 * a delivered one and cancels an unfinished one; both comment. The board's remote_execution and
 * level1 come from the project's coworking state and the caller's coworking choice (coworking.php).
 */
using System.Text.Json.Nodes;
using static GalsaTra.Stubs.CloudStandIn.StandInHost;
using static GalsaTra.Stubs.CloudStandIn.StandInStore;

namespace GalsaTra.Stubs.CloudStandIn
{
    internal static class AssignmentEndpoints
    {
        static readonly string[] Final = { "CLOSED", "DECLINED", "CANCELLED" };

        internal static void Map(StandInHost h)
        {
            h.Route("POST", "/coord/coworking/assignments.php", r =>
            {
                var p = ProjectEndpoints.Find(h, r.UserId, r.S("site_name"));
                if (p == null) return Err(404, "ERR_NOT_FOUND", "no such project for this account");
                var all = Obj(p, "assignments");
                switch (r.S("action"))
                {
                    case "board":
                    {
                        var computers = WorkloadEndpoints.Workstations(h, p, r.UserId, r.S("installation_id"));
                        var state = Obj(p, "coworking");
                        bool active = MiscEndpoints.CoworkingActive(p), on = MiscEndpoints.CoworkingOn(h, p, r.UserId);
                        var rows = all.Select(kv => kv.Value as JsonObject).Where(a => a != null && (r.S("id").Length == 0 || Str(a, "assignment_id") == r.S("id"))).ToList();
                        JsonArray Of(Func<JsonObject, bool> f) => new JsonArray(rows.Where(f).Select(a => (JsonNode)Row(h, r, a)).ToArray());
                        return Ok(new JsonObject
                        {
                            ["remote_execution"] = active && on ? "ACTIVE" : "NOT_ACTIVE",
                            ["level1"] = new JsonObject { ["enabled"] = active, ["your_coworking_on"] = on, ["why"] = active ? "" : Str(state, "state") + " by " + Str(state, "changed_by") },
                            ["assigned_to_you"] = Of(a => Str(a, "assignee_uid") == r.UserId),
                            ["sent_by_you"] = Of(a => Str(a, "requester_uid") == r.UserId),
                            ["open_to_anyone"] = Of(a => Bool(a, "open_to_anyone") && Str(a, "state") == "PROPOSED" && Str(a, "requester_uid") != r.UserId),
                            ["activities"] = Of(a => true),
                            ["workstations"] = computers,
                            ["this_device_known"] = computers.Any(w => Bool(w as JsonObject, "this_device")),
                        });
                    }
                    case "create":
                    {
                        var x = r.Body["assignment"] as JsonObject ?? new JsonObject();
                        string title = Str(x, "title").Trim(), to = Str(x, "to").Trim();
                        if (title.Length == 0) return Err(400, "ERR_INVALID_FIELD", "title is required", new JsonObject { ["field"] = "title" });
                        string assignee = "";
                        if (to.Length > 0 && !to.Equals("anyone", StringComparison.OrdinalIgnoreCase))
                        {
                            assignee = Obj(p, "members").Select(kv => kv.Key).FirstOrDefault(uid =>
                            {
                                var u = h.Store.Users[uid] as JsonObject;
                                return Str(u, "person_ref") == to || Str(u, "email") == to.ToLowerInvariant() || AuthEndpoints.Label(u).Equals(to, StringComparison.OrdinalIgnoreCase);
                            }) ?? "";
                            if (assignee.Length == 0) return Err(400, "ERR_INVALID_FIELD", "no member of this project is " + to, new JsonObject { ["field"] = "to" });
                        }
                        string id = "asg_" + RandomHex(8);
                        var a = new JsonObject
                        {
                            ["assignment_id"] = id, ["state"] = "PROPOSED", ["title"] = title, ["objective"] = Str(x, "objective").Trim(),
                            ["task_class"] = Str(x, "task_class").Length > 0 ? Str(x, "task_class") : "OTHER",
                            ["priority"] = Str(x, "priority").Length > 0 ? Str(x, "priority") : "NORMAL",
                            ["requester_uid"] = r.UserId, ["assignee_uid"] = assignee, ["open_to_anyone"] = assignee.Length == 0,
                            ["requested_via"] = r.Capability != null ? "AGENT" : "APP", ["created_at"] = Now(), ["updated_at"] = Now(),
                            ["progress"] = new JsonObject { ["updates"] = 0 }, ["log"] = new JsonArray(),
                        };
                        all[id] = a;
                        MiscEndpoints.Activity(h, p, r.User, "coworking", "Assigned " + title + (assignee.Length > 0 ? " to " + AuthEndpoints.Label(h.Store.Users[assignee] as JsonObject) : " to anyone"), Str(a, "objective"), id);
                        return Ok(new JsonObject { ["assignment"] = Row(h, r, a) });
                    }
                    case "update":
                    {
                        var a = all[r.S("id")] as JsonObject;
                        if (a == null) return Err(404, "ERR_NOT_FOUND", "no such assignment in this project");
                        string step = r.S("step"), note = r.S("note").Trim();
                        if (!Steps(a, r.UserId).Contains(step))
                            return Err(409, "ERR_STEP_NOT_ALLOWED", "you cannot " + step + " this assignment while it is " + Str(a, "state"));
                        switch (step)
                        {
                            case "accept": a["state"] = "ACCEPTED"; a["assignee_uid"] = r.UserId; a["accepted_at"] = Now(); break;
                            case "decline": a["state"] = "DECLINED"; break;
                            case "start": a["state"] = "IN_PROGRESS"; a["started_at"] = Now(); break;
                            case "progress":
                                if (note.Length == 0) return Err(400, "ERR_INVALID_FIELD", "a progress step needs a note", new JsonObject { ["field"] = "note" });
                                var pr = Obj(a, "progress");
                                pr["updates"] = Num(pr, "updates") + 1; pr["last_at"] = Now(); pr["last_note"] = note;
                                break;
                            case "give_back":
                                a["state"] = "PROPOSED";
                                if (Bool(a, "open_to_anyone")) a["assignee_uid"] = "";
                                break;
                            case "deliver":
                            {
                                var res = r.Body["result"] as JsonObject ?? new JsonObject();
                                a["state"] = "DELIVERED"; a["delivered_at"] = Now();
                                a["result"] = new JsonObject
                                {
                                    ["outcome"] = Str(res, "outcome").Length > 0 ? Str(res, "outcome") : "DONE", ["summary"] = Str(res, "summary"),
                                    ["files"] = res["files"]?.DeepClone() ?? new JsonArray(), ["open_questions"] = res["open_questions"]?.DeepClone() ?? new JsonArray(),
                                };
                                break;
                            }
                            case "close": a["state"] = "CLOSED"; break;
                            case "reopen": a["state"] = "IN_PROGRESS"; a.Remove("result"); break;
                            case "cancel":
                                a["state"] = "CANCELLED";
                                if (Obj(Obj(p, "dispatch"), "tasks")[Str(a, "assignment_id")] is JsonObject task) DispatchEndpoints.Move(h, p, task, r.User, "CANCELLED", note);
                                break;
                            case "comment":
                                if (note.Length == 0) return Err(400, "ERR_INVALID_FIELD", "a comment needs a note", new JsonObject { ["field"] = "note" });
                                break;
                        }
                        Arr(a, "log").Add(new JsonObject { ["step"] = step, ["by"] = r.UserId, ["note"] = note, ["utc"] = Now() });
                        a["updated_at"] = Now();
                        MiscEndpoints.Activity(h, p, r.User, "coworking", Cap(step) + ": " + Str(a, "title"), note, Str(a, "assignment_id"));
                        return Ok(new JsonObject { ["assignment"] = Row(h, r, a) });
                    }
                    default:
                        return Err(400, "ERR_INVALID_FIELD", "action must be board, create or update", new JsonObject { ["field"] = "action" });
                }
            });
        }

        static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1).Replace('_', ' ');

        /// <summary>The steps the state machine allows this person on this assignment now.</summary>
        static List<string> Steps(JsonObject a, string uid)
        {
            var l = new List<string>();
            string st = Str(a, "state");
            bool assignee = Str(a, "assignee_uid") == uid, requester = Str(a, "requester_uid") == uid;
            if (st == "PROPOSED")
            {
                if (assignee || Bool(a, "open_to_anyone") && !requester) l.Add("accept");
                if (assignee && !Bool(a, "open_to_anyone")) l.Add("decline");
            }
            if (assignee && st == "ACCEPTED") l.Add("start");
            if (assignee && st == "IN_PROGRESS") l.Add("progress");
            if (assignee && (st == "ACCEPTED" || st == "IN_PROGRESS")) { l.Add("give_back"); l.Add("deliver"); }
            if (requester && st == "DELIVERED") { l.Add("close"); l.Add("reopen"); }
            if (requester && (st == "PROPOSED" || st == "ACCEPTED" || st == "IN_PROGRESS")) l.Add("cancel");
            if ((assignee || requester) && !Final.Contains(st)) l.Add("comment");
            return l;
        }

        static JsonObject Row(StandInHost h, Req r, JsonObject a)
        {
            var req = h.Store.Users[Str(a, "requester_uid")] as JsonObject;
            var asg = h.Store.Users[Str(a, "assignee_uid")] as JsonObject;
            var row = new JsonObject
            {
                ["assignment_id"] = Str(a, "assignment_id"), ["state"] = Str(a, "state"), ["title"] = Str(a, "title"),
                ["task_class"] = Str(a, "task_class"), ["priority"] = Str(a, "priority"), ["objective"] = Str(a, "objective"),
                ["requested_by"] = AuthEndpoints.Label(req), ["requester_ref"] = Str(req, "person_ref"), ["requested_via"] = Str(a, "requested_via"),
                ["assigned_to"] = asg == null ? (Bool(a, "open_to_anyone") ? "anyone" : "") : AuthEndpoints.Label(asg), ["assignee_ref"] = Str(asg, "person_ref"),
                ["open_to_anyone"] = Bool(a, "open_to_anyone"), ["assigned_to_you"] = Str(a, "assignee_uid") == r.UserId,
                ["requested_by_you"] = Str(a, "requester_uid") == r.UserId,
                ["you_can"] = new JsonArray(Steps(a, r.UserId).Select(s => (JsonNode)s).ToArray()),
                ["executor"] = new JsonObject { ["label"] = asg == null ? "" : AuthEndpoints.Label(asg), ["via"] = "PERSON", ["acceptance_mode"] = "MANUAL" },
                ["dispatch_status"] = a["dispatch_status"]?.DeepClone() ?? new JsonObject { ["status"] = "NOT_DISPATCHED", ["reason"] = "remote execution is off" },
                ["created_at"] = Str(a, "created_at"), ["updated_at"] = Str(a, "updated_at"), ["accepted_at"] = Str(a, "accepted_at"),
                ["started_at"] = Str(a, "started_at"), ["delivered_at"] = Str(a, "delivered_at"),
                ["progress"] = Obj(a, "progress").DeepClone(),
            };
            if (a["result"] is JsonObject res) row["result"] = res.DeepClone();
            if (a["impediment"] is JsonObject imp) row["impediment"] = imp.DeepClone();
            return row;
        }
    }
}
