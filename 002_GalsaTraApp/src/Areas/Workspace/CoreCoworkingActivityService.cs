/*
 * Reads a project's coworking activity snapshot from the server and turns it into a
 * CoworkingActivity for the panel. CoreCoworkingActivityService checks for a session token and a
 * project first. Without either it returns a NotOffered snapshot and makes no request. Otherwise
 * it GETs the activity URL on the thread pool and hands the response to
 * CoworkingActivityJson.Parse. Parse turns the standard envelope into either a failure, flagged
 * Forbidden or NotOffered by HTTP status, or a full snapshot built by ParseData. Every request or
 * parsing exception also becomes a failed snapshot, so the caller always receives an object and
 * never an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace
{
    // /api/coord/coworking/activity.php — read-only. It reports which units are running, their
    // execution mode, their CPU/RAM, and the calls to the server (count, result, duration in
    // p50/p95) per tool.
    internal sealed class CwRunningUnit
    {
        /// <summary>
        /// These defaults are only the starting values; ParseData assigns every field from the
        /// unit's JSON object.
        /// </summary>
        public string Installation = "";
        public string RecipeId = "";
        public string Family = "";
        public string Mode = "";
        public string Quality = "";
        public string ProcessFamily = "";
        public DateTime StartedUtc = DateTime.MinValue;
        public DateTime LastReportUtc = DateTime.MinValue;
        /// <summary>
        /// Nullable so that a metric the server did not report stays distinct from a real zero.
        /// </summary>
        public int? RunningSeconds;
        public double? AvgCpuPercent;
        public double? PeakCpuPercent;
        public double? PeakRamMb;
    }

    internal sealed class CwCallStats
    {
        public string RecipeId = "";
        public string Family = "";
        /// <summary>
        /// Stats turns each missing counter into 0, so these are never null.
        /// </summary>
        public int Calls;
        public int Succeeded;
        public int Failed;
        public int Http5xx;
        public int KnownDuration;
        /// <summary>
        /// Unlike the counters, the percentiles stay null when absent, since an unknown duration is
        /// not 0 ms.
        /// </summary>
        public double? P50Ms;
        public double? P95Ms;
    }

    internal sealed class CoworkingActivity
    {
        /// <summary>
        /// True only on snapshots built by ParseData; Failed and Nothing both leave it false.
        /// </summary>
        public bool Ok;
        public int HttpStatus;
        public bool Forbidden;
        // Coworking is not offered here: no session, no project, or the server answered 401/404.
        public bool NotOffered;
        public string Error = "";
        public string Code = "";
        public string Access = "";
        public string Mode = "";
        public DateTime GeneratedUtc = DateTime.MinValue;
        public readonly List<CwRunningUnit> Running = new List<CwRunningUnit>();
        public readonly List<CwCallStats> CallsByTool = new List<CwCallStats>();
        /// <summary>
        /// Null only when the answer had no server_calls_last_hour object; ParseData puts a
        /// zero-filled instance here even when "total" is missing, so HasCalls means the block
        /// existed.
        /// </summary>
        public CwCallStats CallsTotal;
        public bool CallsTruncated;
        // Why server_calls is absent: rather than the panel showing 0, it can explain it.
        public string CallsReason = "";

        internal bool HasCalls { get { return CallsTotal != null; } }

        /// <summary>
        /// Null error and code become "", so the panel can test Length without null checks; Parse
        /// sets Forbidden and NotOffered afterwards.
        /// </summary>
        internal static CoworkingActivity Failed(string error, string code, int http)
        {
            return new CoworkingActivity
            {
                Ok = false,
                Error = error ?? "",
                Code = code ?? "",
                HttpStatus = http,
            };
        }

        /// <summary>
        /// Carries HttpStatus 0 and no error text, because no request was made.
        /// </summary>
        internal static CoworkingActivity Nothing()
        {
            return new CoworkingActivity { Ok = false, NotOffered = true };
        }
    }

    internal static class CoworkingActivityJson
    {
        public const string Path = "/coord/coworking/activity.php";

        // "?site_name=…" from the standard summary. No /api/: SAF-API-NOW.
        internal static string Url(string site)
        {
            // The site is escaped, so "My Site" gives
            // "/coord/coworking/activity.php?site_name=My%20Site"; a null site gives an empty
            // parameter.
            return Path + "?site_name=" + Uri.EscapeDataString(site ?? "");
        }

        // The standard answer {ok,data,error}: ok/error resolve it, data is read by hand.
        internal static CoworkingActivity Parse(ApiResponse r)
        {
            string code, message;
            // A null data object is the failure path, and code and message then carry what the
            // failure is reported with.
            var data = CoreSeamBridge.Json.Data(r, out message, out code);
            // A missing response counts as status 0, which sets neither Forbidden nor NotOffered.
            int http = r != null ? r.HttpStatus : 0;
            if (data == null)
            {
                // A 404 answered by a server that is not the control plane is read as a 404:
                // "this station is not enrolled". A 401 or a 404 means coworking is not offered
                // here; a 403 is a refusal.
                if (r != null && r.TransportError && r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                    http = 404;
                // The status rewrite must come before the flags are computed. A transport error of
                // kind not_control_plane with host status 404 thus becomes http 404, so NotOffered
                // is true and Forbidden false.
                var failed = CoworkingActivity.Failed(message, code, http);
                failed.Forbidden = http == 403;
                failed.NotOffered = http == 401 || http == 404;
                return failed;
            }
            var a = ParseData(data);
            // ParseData always writes 200; the real status of the response replaces it here.
            a.HttpStatus = http;
            return a;
        }

        // The object data of the standard answer, as text.
        internal static CoworkingActivity ParseJson(string dataJson)
        {
            var d = CoreSeamBridge.Json.ParseObject(dataJson ?? "");
            // Text that does not parse to an object is reported with code "parse" and status 200,
            // not thrown.
            return d != null ? ParseData(d) : CoworkingActivity.Failed("The answer of the server could not be read.", "parse", 200);
        }

        // The object data, already parsed.
        internal static CoworkingActivity ParseData(Dictionary<string, object> d)
        {
            // Ok is true as soon as data exists, even if both lists end up empty.
            var a = new CoworkingActivity
            {
                Ok = true,
                HttpStatus = 200,
                Access = CoreSeamBridge.Json.Str(d, "access"),
                Mode = CoreSeamBridge.Json.Str(d, "mode"),
                GeneratedUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(d, "generated_at_utc")),
                CallsReason = CoreSeamBridge.Json.Str(d, "server_calls_reason"),
            };
            var units = CoreSeamBridge.Json.Arr(d, "running_units");
            if (units != null)
            {
                foreach (var u in units)
                {
                    var o = u as Dictionary<string, object>;
                    // Entries of running_units that are not objects are skipped silently.
                    if (o == null) continue;
                    a.Running.Add(new CwRunningUnit
                    {
                        Installation = CoreSeamBridge.Json.Str(o, "installation"),
                        RecipeId = CoreSeamBridge.Json.Str(o, "recipe_id"),
                        Family = CoreSeamBridge.Json.Str(o, "recipe_family"),
                        Mode = CoreSeamBridge.Json.Str(o, "execution_mode"),
                        Quality = CoreSeamBridge.Json.Str(o, "telemetry_quality"),
                        ProcessFamily = CoreSeamBridge.Json.Str(o, "root_process_family"),
                        StartedUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(o, "started_at_utc")),
                        LastReportUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(o, "last_report_utc")),
                        RunningSeconds = ContributorsCapacityJson.Int(o, "running_seconds"),
                        AvgCpuPercent = ContributorsCapacityJson.Num(o, "average_cpu_percent_machine"),
                        PeakCpuPercent = ContributorsCapacityJson.Num(o, "peak_cpu_percent_machine"),
                        PeakRamMb = ContributorsCapacityJson.Num(o, "peak_tree_working_set_mb"),
                    });
                }
            }
            var c = CoreSeamBridge.Json.Obj(d, "server_calls_last_hour");
            if (c != null)
            {
                // A missing or non-object "total" makes Stats return null; the fallback keeps
                // HasCalls true with all counters 0.
                a.CallsTotal = Stats(CoreSeamBridge.Json.Obj(c, "total"), "", "") ?? new CwCallStats();
                a.CallsTruncated = CoreSeamBridge.Json.Bool(c, "truncated");
                var tools = CoreSeamBridge.Json.Arr(c, "tools");
                if (tools != null)
                    foreach (var t in tools)
                    {
                        var o = t as Dictionary<string, object>;
                        var s = Stats(o, CoreSeamBridge.Json.Str(o, "recipe_id"), CoreSeamBridge.Json.Str(o, "family"));
                        // A tool entry is kept only when Stats produced stats and the recipe id is
                        // non-empty, so entries without a recipe_id never reach CallsByTool.
                        if (s != null && s.RecipeId.Length > 0) a.CallsByTool.Add(s);
                    }
            }
            return a;
        }

        // The aggregates of one tool (call count and duration in p50/p95).
        private static CwCallStats Stats(Dictionary<string, object> o, string id, string fam)
        {
            // A null object gives null, which both callers rely on to skip or replace the entry.
            if (o == null) return null;
            return new CwCallStats
            {
                RecipeId = id ?? "",
                Family = fam ?? "",
                Calls = ContributorsCapacityJson.Int(o, "calls") ?? 0,
                Succeeded = ContributorsCapacityJson.Int(o, "succeeded") ?? 0,
                Failed = ContributorsCapacityJson.Int(o, "failed") ?? 0,
                Http5xx = ContributorsCapacityJson.Int(o, "http_5xx") ?? 0,
                KnownDuration = ContributorsCapacityJson.Int(o, "known_duration_count") ?? 0,
                P50Ms = ContributorsCapacityJson.Num(o, "p50_wall_time_ms"),
                P95Ms = ContributorsCapacityJson.Num(o, "p95_wall_time_ms"),
            };
        }
    }

    // Without a session or a project, and on a "not enrolled" answer, the snapshot comes back
    // marked NotOffered, which the panel resolves itself.
    internal sealed class CoreCoworkingActivityService : ICoworkingActivityService
    {
        /// <summary>
        /// Passed to RemoteApi.GetJson as the request timeout: 15 seconds.
        /// </summary>
        public const int TimeoutMs = 15000;

        public Task<CoworkingActivity> GetAsync(string project)
        {
            string bearer = null;
            // Any exception while reading the session is swallowed and treated as having no token.
            try { if (CoreBoot.IsLoaded) bearer = CoreBoot.Session == null ? null : CoreBoot.Session.Token; } catch { }
            // Returns at once with no request and no thread-pool work when the token or the
            // project is empty.
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
                return Task.FromResult(CoworkingActivity.Nothing());
            return Task.Run(() =>
            {
                ApiResponse r = null;
                // Request errors are reported with status 0, because no status exists yet; parsing
                // errors below keep the status the server sent.
                try { r = RemoteApi.GetJson(CoworkingActivityJson.Url(project), bearer, TimeoutMs); }
                catch (Exception ex) { return CoworkingActivity.Failed("GalsaTra could not read the activity of the project: " + ex.Message, "exception", 0); }
                try { return CoworkingActivityJson.Parse(r); }
                catch (Exception ex) { return CoworkingActivity.Failed("GalsaTra could not read the activity of the project: " + ex.Message, "exception", r != null ? r.HttpStatus : 0); }
            });
        }
    }
}
