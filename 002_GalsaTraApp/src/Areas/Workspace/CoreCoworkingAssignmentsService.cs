/*
 * Client for the coworking assignments endpoint. Every call is a JSON POST to one path, with an
 * "action" of board, create or update. Post reads the bearer token, or uses the test hook, runs
 * the request on the thread pool and turns any exception into a null response. CwJson turns the
 * raw body into a CwBoard or CwResult. A missing body, a non-200 status or an "ok" that is not
 * JSON true is a failure carrying the server's message and code. Assignment parsing is lenient:
 * absent or mistyped fields become "", false or null. The actions the panel may take on an
 * assignment come only from its you_can list, which Can checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;

namespace GalsaTra.App.Areas.Workspace
{
    // /api/coord/coworking/assignments.php — the assignment boundary.
    // The client never decides who is allowed to do what: the server answers what each actor may
    // do (you_can) and the panel only executes the actions the server offers.
    internal sealed class CwAssignment
    {
        /// <summary>
        /// S fills each of these string fields, so any of them is "" when the key is absent or its
        /// value is not a JSON string.
        /// </summary>
        public string Id = "";
        public string State = "";
        public string Title = "";
        public string TaskClass = "";
        public string Priority = "";
        public string RequestedBy = "";
        public string AssignedTo = "";
        public string Objective = "";
        public string NextStep = "";
        public bool OpenToAnyone;
        public bool AssignedToYou;
        public bool RequestedByYou;
        /// <summary>
        /// Filled only from the string entries of you_can; a missing or non-array you_can leaves it
        /// empty, so Can is false for every action.
        /// </summary>
        public readonly List<string> YouCan = new List<string>();
        public string ExecutorLabel = "";
        public string ExecutorVia = "";
        public string Outcome = "";
        public string ResultSummary = "";
        public string RequestedVia = "";
        public string RequesterRef = "";
        public string RequesterAgent = "";
        public string RequesterWorkstation = "";
        public string AssigneeRef = "";
        public string ExecutorAgent = "";
        public string ExecutorWorkstation = "";
        public string Acceptance = "";
        public string Execution = "";
        public string CreatedAt = "";
        public string UpdatedAt = "";
        public string AcceptedAt = "";
        public string StartedAt = "";
        public string DeliveredAt = "";
        public string DispatchStatus = "";
        public string DispatchReason = "";
        public string AcceptanceMode = "";
        /// <summary>
        /// Read as a number and truncated to int, so 3.7 becomes 3; 0 when progress or updates is
        /// missing.
        /// </summary>
        public int ProgressUpdates;
        public string ProgressLastAt = "";
        public string ProgressLastNote = "";
        public string ImpedimentKind = "";
        public string ImpedimentNote = "";
        public readonly List<string> ImpedimentQuestions = new List<string>();
        public readonly List<string> ResultQuestions = new List<string>();
        public readonly List<string> ResultFiles = new List<string>();
        // An answer without "objective" marks the assignment as a limited record.
        public bool Limited;

        /// <summary>
        /// List.Contains compares strings ordinally and case-sensitively, so "Accept" does not
        /// match "accept".
        /// </summary>
        public bool Can(string action) { return YouCan.Contains(action); }
    }

    internal sealed class CwWorkstation
    {
        public string Person = "";
        public string Name = "";
        public string State = "";
        public string Os = "";
        public string Workstation = "";
        /// <summary>
        /// These stay null when the key is missing or not a JSON number.
        /// </summary>
        public double? CpuPercent;
        public double? RamAvailableGb;
        public double? RamTotalGb;
        public int? Cores;
        public int? AgentSessions;
        public bool IsYou;
        public bool MostAvailable;
        public bool ThisDevice;
        public string PersonRef = "";
        public string LastSeenUtc = "";
        /// <summary>
        /// Board falls back to Os when os_family is missing or empty.
        /// </summary>
        public string OsFamily = "";
    }

    internal sealed class CwBoard
    {
        public bool Ok;
        public int HttpStatus;
        public string Error = "";
        public string Code = "";
        public bool Level1Enabled;
        public bool YourCoworkingOn;
        public string Level1Why = "";
        public string RemoteExecution = "";
        public readonly List<CwAssignment> ForYou = new List<CwAssignment>();
        public readonly List<CwAssignment> SentByYou = new List<CwAssignment>();
        public readonly List<CwAssignment> OpenToAnyone = new List<CwAssignment>();
        public readonly List<CwWorkstation> Workstations = new List<CwWorkstation>();
        // Everything the project's coworking recorded; without it from the server, the union of
        // the three sections.
        public readonly List<CwAssignment> Activities = new List<CwAssignment>();
        public bool ThisDeviceKnown;

        /// <summary>
        /// Null error and code become "", while Ok stays false and the lists stay empty.
        /// </summary>
        internal static CwBoard Failed(string error, string code, int http)
        {
            return new CwBoard { Ok = false, Error = error ?? "", Code = code ?? "", HttpStatus = http };
        }
    }

    // The result of one action. CLOSED is server truth, never client optimism.
    internal sealed class CwResult
    {
        public bool Ok;
        public CwAssignment Assignment;
        public string Error = "";
        public string Code = "";

        internal static CwResult Failed(string error, string code)
        {
            return new CwResult { Ok = false, Error = error ?? "", Code = code ?? "" };
        }
    }

    // The label the panel shows for each state the server sends.
    internal static class CwText
    {
        /// <summary>
        /// Unknown states come back unchanged, so new server states still show as their raw value;
        /// a null state returns null.
        /// </summary>
        public static string StateLabel(string s)
        {
            switch (s)
            {
                case "PROPOSED": return "Proposed";
                case "ACCEPTED": return "Accepted";
                case "IN_PROGRESS": return "In progress";
                case "DELIVERED": return "Delivered";
                case "CLOSED": return "Closed";
                case "DECLINED": return "Declined";
                case "CANCELLED": return "Cancelled";
                default: return s;
            }
        }
    }

    internal static class CwJson
    {
        public const string Path = "/coord/coworking/assignments.php";

        /// <summary>
        /// Only JSON strings count: {"title": 5} or a non-object element yields "", never an
        /// exception.
        /// </summary>
        private static string S(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        }

        /// <summary>
        /// True only for a JSON true literal; the string "true" or the number 1 give false.
        /// </summary>
        private static bool B(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.True;
        }

        /// <summary>
        /// Numbers only: a numeric string such as "4" gives null.
        /// </summary>
        private static double? D(JsonElement o, string k)
        {
            JsonElement v;
            return o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        }

        /// <summary>
        /// The argument must be a JSON object, since TryGetProperty throws on other kinds; the
        /// callers' catch blocks turn that into an "exception" failure.
        /// </summary>
        internal static CwAssignment Assignment(JsonElement a)
        {
            var x = new CwAssignment
            {
                Id = S(a, "assignment_id"),
                State = S(a, "state"),
                Title = S(a, "title"),
                TaskClass = S(a, "task_class"),
                Priority = S(a, "priority"),
                RequestedBy = S(a, "requested_by"),
                AssignedTo = S(a, "assigned_to"),
                Objective = S(a, "objective"),
                NextStep = S(a, "next_step"),
                OpenToAnyone = B(a, "open_to_anyone"),
                AssignedToYou = B(a, "assigned_to_you"),
                RequestedByYou = B(a, "requested_by_you"),
            };
            JsonElement arr, o;
            // Entries of you_can that are not strings are skipped, so the list keeps only string
            // entries.
            if (a.TryGetProperty("you_can", out arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var v in arr.EnumerateArray())
                    if (v.ValueKind == JsonValueKind.String) x.YouCan.Add(v.GetString());
            // The executor object supplies label, via and acceptance_mode; without it these stay
            // "".
            if (a.TryGetProperty("executor", out o) && o.ValueKind == JsonValueKind.Object)
            {
                x.ExecutorLabel = S(o, "label");
                x.ExecutorVia = S(o, "via");
                x.AcceptanceMode = S(o, "acceptance_mode");
            }
            if (a.TryGetProperty("dispatch_status", out o) && o.ValueKind == JsonValueKind.Object)
            {
                x.DispatchStatus = S(o, "status");
                x.DispatchReason = S(o, "reason");
            }
            if (a.TryGetProperty("result", out o) && o.ValueKind == JsonValueKind.Object)
            {
                x.Outcome = S(o, "outcome");
                x.ResultSummary = S(o, "summary");
                Strings(o, "open_questions", x.ResultQuestions);
                Strings(o, "files", x.ResultFiles);
            }
            x.RequestedVia = S(a, "requested_via");
            x.RequesterRef = S(a, "requester_ref");
            x.RequesterAgent = S(a, "requester_agent");
            x.RequesterWorkstation = S(a, "requester_workstation");
            x.AssigneeRef = S(a, "assignee_ref");
            x.ExecutorAgent = S(a, "executor_agent");
            x.ExecutorWorkstation = S(a, "executor_workstation");
            x.Acceptance = S(a, "acceptance");
            x.Execution = S(a, "execution");
            x.CreatedAt = S(a, "created_at");
            x.UpdatedAt = S(a, "updated_at");
            x.AcceptedAt = S(a, "accepted_at");
            x.StartedAt = S(a, "started_at");
            x.DeliveredAt = S(a, "delivered_at");
            // Must run after the executor block: a top-level executor_via is used only when
            // executor.via gave nothing.
            if (x.ExecutorVia.Length == 0) x.ExecutorVia = S(a, "executor_via");
            if (a.TryGetProperty("progress", out o) && o.ValueKind == JsonValueKind.Object)
            {
                // A missing or non-numeric updates value gives 0.
                var n = D(o, "updates"); x.ProgressUpdates = n.HasValue ? (int)n.Value : 0;
                x.ProgressLastAt = S(o, "last_at");
                x.ProgressLastNote = S(o, "last_note");
            }
            if (a.TryGetProperty("impediment", out o) && o.ValueKind == JsonValueKind.Object)
            {
                x.ImpedimentKind = S(o, "kind");
                x.ImpedimentNote = S(o, "note");
                Strings(o, "open_questions", x.ImpedimentQuestions);
            }
            // Checks only that the key exists; the objective value itself was already read by S
            // above.
            x.Limited = !a.TryGetProperty("objective", out o);
            return x;
        }

        /// <summary>
        /// Appends without clearing, and adds nothing when the key is missing or is not an array; a
        /// null string entry is stored as "".
        /// </summary>
        private static void Strings(JsonElement o, string k, List<string> into)
        {
            JsonElement arr;
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out arr) || arr.ValueKind != JsonValueKind.Array) return;
            foreach (var v in arr.EnumerateArray())
                if (v.ValueKind == JsonValueKind.String) into.Add(v.GetString() ?? "");
        }

        /// <summary>
        /// The server's "message" wins; an absent or empty one gives the fallback text.
        /// </summary>
        private static string Err(JsonElement root, string fallback)
        {
            var m = S(root, "message");
            return m.Length > 0 ? m : fallback;
        }

        internal static CwBoard Board(ApiResponse r)
        {
            // A null response or empty body gives "no_answer"; this is also what Post's no-token
            // and exception paths lead to.
            if (r == null || string.IsNullOrEmpty(r.RawBody))
                return CwBoard.Failed("GalsaTra could not reach the server.", "no_answer", r != null ? r.HttpStatus : 0);
            // A body that is not valid JSON makes JsonDocument.Parse throw JsonException, which
            // BoardAsync catches.
            using (var doc = JsonDocument.Parse(r.RawBody))
            {
                var root = doc.RootElement;
                // Status 200 and ok true are both required. A 200 with "ok": false still fails,
                // carrying the server's message and code.
                if (r.HttpStatus != 200 || !B(root, "ok"))
                    return CwBoard.Failed(Err(root, "GalsaTra could not read the assignments."), S(root, "code"), r.HttpStatus);
                JsonElement data;
                // ok without data is reported as "bad_answer" rather than as an empty board.
                if (!root.TryGetProperty("data", out data)) return CwBoard.Failed("GalsaTra could not read the assignments.", "bad_answer", r.HttpStatus);
                var board = new CwBoard { Ok = true, HttpStatus = 200, RemoteExecution = S(data, "remote_execution") };
                JsonElement l1;
                // Without level1 all three values keep their defaults, false and "".
                if (data.TryGetProperty("level1", out l1))
                {
                    board.Level1Enabled = B(l1, "enabled");
                    board.YourCoworkingOn = B(l1, "your_coworking_on");
                    board.Level1Why = S(l1, "why");
                }
                JsonElement arr;
                // The three sections are filled in this fixed order; a missing or non-array
                // section is skipped. An assignment listed in two sections is parsed twice, as two
                // separate objects.
                foreach (var pair in new[] { new Tuple<string, List<CwAssignment>>("assigned_to_you", board.ForYou),
                                              new Tuple<string, List<CwAssignment>>("sent_by_you", board.SentByYou),
                                              new Tuple<string, List<CwAssignment>>("open_to_anyone", board.OpenToAnyone) })
                {
                    if (!data.TryGetProperty(pair.Item1, out arr) || arr.ValueKind != JsonValueKind.Array) continue;
                    foreach (var a in arr.EnumerateArray()) pair.Item2.Add(Assignment(a));
                }
                if (data.TryGetProperty("workstations", out arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var w in arr.EnumerateArray())
                    {
                        // Cores and sessions are read as doubles and truncated to int, so 7.9
                        // cores become 7.
                        var cores = D(w, "cores");
                        var sessions = D(w, "agent_sessions_open");
                        board.Workstations.Add(new CwWorkstation
                        {
                            Person = S(w, "person"),
                            Name = S(w, "name"),
                            State = S(w, "state"),
                            Os = S(w, "os"),
                            Workstation = S(w, "workstation"),
                            CpuPercent = D(w, "cpu_percent"),
                            RamAvailableGb = D(w, "ram_available_gb"),
                            RamTotalGb = D(w, "ram_total_gb"),
                            Cores = cores.HasValue ? (int?)cores.Value : null,
                            AgentSessions = sessions.HasValue ? (int?)sessions.Value : null,
                            IsYou = B(w, "is_you"),
                            MostAvailable = B(w, "most_available"),
                            ThisDevice = B(w, "this_device"),
                            PersonRef = S(w, "person_ref"),
                            LastSeenUtc = S(w, "last_seen_utc"),
                            OsFamily = S(w, "os_family").Length > 0 ? S(w, "os_family") : S(w, "os"),
                        });
                    }
                board.ThisDeviceKnown = B(data, "this_device_known");
                // A server-sent activities list is used as is. Otherwise the sections are merged
                // in ForYou, SentByYou, OpenToAnyone order, deduplicated by Id with ordinal
                // comparison. Example: if "a1" is in ForYou and OpenToAnyone, only the ForYou
                // instance is added once. Assignments with an empty Id collapse to the first one.
                if (data.TryGetProperty("activities", out arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var a in arr.EnumerateArray()) board.Activities.Add(Assignment(a));
                else
                {
                    var seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (var a in board.ForYou.Concat(board.SentByYou).Concat(board.OpenToAnyone))
                        if (seen.Add(a.Id)) board.Activities.Add(a);
                }
                return board;
            }
        }

        /// <summary>
        /// Follows the same failure rules as Board, but a refusal text says nothing changed, and
        /// success needs data.assignment.
        /// </summary>
        internal static CwResult Result(ApiResponse r)
        {
            if (r == null || string.IsNullOrEmpty(r.RawBody))
                return CwResult.Failed("GalsaTra could not reach the server: nothing changed.", "no_answer");
            using (var doc = JsonDocument.Parse(r.RawBody))
            {
                var root = doc.RootElement;
                if (r.HttpStatus != 200 || !B(root, "ok"))
                    return CwResult.Failed(Err(root, "Not done: the server refused it."), S(root, "code"));
                JsonElement data, a;
                if (!root.TryGetProperty("data", out data) || !data.TryGetProperty("assignment", out a))
                    return CwResult.Failed("GalsaTra could not read the answer.", "bad_answer");
                // The assignment returned is the server's state after the action, which the panel
                // shows instead of guessing the new state.
                return new CwResult { Ok = true, Assignment = Assignment(a) };
            }
        }

        /// <summary>
        /// Nested dictionaries, as in create and deliver, serialize as nested JSON objects, since
        /// object-typed values are written by their runtime type.
        /// </summary>
        internal static string Body(Dictionary<string, object> o)
        {
            return System.Text.Json.JsonSerializer.Serialize(o);
        }
    }

    // Through the server's core, like the rest of the server link: the app
    // never builds its own token or requests the server by its own means.
    internal sealed class CoreCoworkingAssignmentsService : ICoworkingAssignmentsService
    {
        /// <summary>
        /// Request timeout of 20 seconds, passed to both RemoteApi.PostJson and the test hook.
        /// </summary>
        public const int TimeoutMs = 20000;

        private string Bearer()
        {
            // Null when the core is not loaded, when there is no session, or when reading them
            // throws.
            try { if (CoreBoot.IsLoaded) return CoreBoot.Session == null ? null : CoreBoot.Session.Token; } catch { }
            return null;
        }

        // The stable installation identifier, so the board can mark which worker is this device.
        public Func<string> InstallationId = () =>
        {
            try { return CoreBoot.IsLoaded ? CoreBoot.InstallIdValue : null; } catch { return null; }
        };

        /// <summary>
        /// When set, it receives path, body, bearer and timeout in place of RemoteApi.PostJson.
        /// With a hook set, calls go out even without a token.
        /// </summary>
        public Func<string, string, string, int, ApiResponse> PostHookForTest;

        private Task<ApiResponse> Post(Dictionary<string, object> body)
        {
            var bearer = Bearer();
            // The hook is copied once, so the delegate checked here is the same one the background
            // task calls.
            var hook = PostHookForTest;
            // No token and no hook gives a null response without a request, which Board and Result
            // report as "no_answer".
            if (hook == null && string.IsNullOrEmpty(bearer))
                return Task.FromResult<ApiResponse>(null);
            return Task.Run(() =>
            {
                // Any exception becomes a null response, so a transport failure also surfaces as
                // "no_answer" instead of throwing.
                try { return hook != null ? hook(CwJson.Path, CwJson.Body(body), bearer, TimeoutMs) : RemoteApi.PostJson(CwJson.Path, CwJson.Body(body), bearer, TimeoutMs); }
                catch { return null; }
            });
        }

        public async Task<CwBoard> BoardAsync(string project)
        {
            // Example body: {"site_name":"p","action":"board","installation_id":"…"}; the id is
            // what lets the server flag this_device.
            var body = new Dictionary<string, object> { { "site_name", (project ?? "") }, { "action", "board" } };
            string id = null;
            // A throwing or null delegate is ignored; only a non-empty id is added.
            try { id = InstallationId != null ? InstallationId() : null; } catch { }
            if (!string.IsNullOrEmpty(id)) body["installation_id"] = id;
            var r = await Post(body);
            // Board throws on malformed JSON; the message is kept and the status is reused when a
            // response exists.
            try { return CwJson.Board(r); }
            catch (Exception ex) { return CwBoard.Failed("GalsaTra could not read the answer: " + ex.Message, "exception", r != null ? r.HttpStatus : 0); }
        }

        public async Task<CwResult> CreateAsync(string project, string title, string objective, string to, string taskClass, string priority)
        {
            // Defaults before sending: a blank "to" becomes "anyone", and other values are
            // trimmed, so "  x " is sent as "x". An empty class becomes "OTHER" and an empty
            // priority becomes "NORMAL".
            var assignment = new Dictionary<string, object>
            {
                { "title", title ?? "" }, { "objective", objective ?? "" },
                { "to", string.IsNullOrWhiteSpace(to) ? "anyone" : to.Trim() },
                { "task_class", string.IsNullOrEmpty(taskClass) ? "OTHER" : taskClass },
                { "priority", string.IsNullOrEmpty(priority) ? "NORMAL" : priority },
            };
            // The assignment travels as a nested object under "assignment", beside site_name and
            // action "create".
            var r = await Post(new Dictionary<string, object> { { "site_name", project ?? "" }, { "action", "create" }, { "assignment", assignment } });
            try { return CwJson.Result(r); } catch (Exception ex) { return CwResult.Failed("GalsaTra could not read the answer: " + ex.Message, "exception"); }
        }

        public async Task<CwResult> ActAsync(string project, string id, string step, string note, string outcome = null, string summary = null)
        {
            // Every step goes through action "update"; the step name is passed as given, and the
            // server decides whether it is allowed.
            var body = new Dictionary<string, object> { { "site_name", project ?? "" }, { "action", "update" }, { "id", id ?? "" }, { "step", step ?? "" } };
            // An empty note is left out of the body rather than sent as "".
            if (!string.IsNullOrEmpty(note)) body["note"] = note;
            // Only the exact step "deliver" carries a result; a missing outcome becomes "DONE",
            // and a null summary becomes "".
            if (step == "deliver") body["result"] = new Dictionary<string, object> { { "outcome", string.IsNullOrEmpty(outcome) ? "DONE" : outcome }, { "summary", summary ?? "" } };
            var r = await Post(body);
            try { return CwJson.Result(r); } catch (Exception ex) { return CwResult.Failed("GalsaTra could not read the answer: " + ex.Message, "exception"); }
        }
    }
}
