/*
 * Builds the query path for the work-units endpoint and turns the server's JSON answer into a
 * WorkUnitsAnswer holding a list of WorkUnit records plus an optional footprint unit. Parse takes
 * a full ApiResponse and returns a failed answer when Json.Data yields no data object. ParseJson
 * and ParseData start from raw JSON or an already parsed object. ParseUnit maps one JSON object
 * field by field, and Num and Int turn raw JSON numbers into nullable values, so a missing or
 * unusable figure becomes null rather than zero.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CoreSeamBridge;

namespace GalsaTra.App.Areas.Timeline;

internal static class WorkUnitsJson
{
    public const string Path = "/coord/workload/units.php";
    /// <summary>
    /// Session ids are accepted in only two shapes: agt_ followed by exactly 32 lowercase hex
    /// digits, or peer_ followed by exactly 16; uppercase hex or extra characters fail.
    /// </summary>
    private static readonly Regex AgentSession = new Regex("^agt_[0-9a-f]{32}$");
    private static readonly Regex PublicSession = new Regex("^peer_[0-9a-f]{16}$");
    /// <summary>
    /// Null returns false before either regex runs.
    /// </summary>
    internal static bool IsQueryableSessionId(string id)
    { return id != null && (AgentSession.IsMatch(id) || PublicSession.IsMatch(id)); }
    internal static string Url(string site, string sessionId)
    {
        // Both values are percent-escaped and null becomes an empty string, so a null site still
        // gives a well-formed query with an empty site_name.
        return Path + "?site_name=" + Uri.EscapeDataString(site ?? "")
            + "&session_id=" + Uri.EscapeDataString(sessionId ?? "");
    }
    internal static WorkUnitsAnswer Parse(ApiResponse r, string sessionId)
    {
        string message, code;
        Dictionary<string, object> data = Json.Data(r, out message, out code);
        // With no response at all the status is 0.
        int status = r != null ? r.HttpStatus : 0;
        // When no data came back, a not_control_plane transport failure whose host answered 404 is
        // reported as a plain 404; other transport failures keep HttpStatus.
        if (data == null && r != null && r.TransportError && r.TransportKind == "not_control_plane"
            && r.HostHttpStatus == 404) status = 404;
        if (data == null)
        {
            WorkUnitsAnswer f = WorkUnitsAnswer.Failed(message, code, status);
            // The failed answer still carries the requested session id, so callers can tell which
            // query failed.
            f.SessionId = sessionId ?? "";
            return f;
        }
        WorkUnitsAnswer a = ParseData(data);
        a.HttpStatus = status;
        // The server's session_id wins; the requested id fills in only when the answer's value is
        // empty.
        if (a.SessionId.Length == 0) a.SessionId = sessionId ?? "";
        return a;
    }
    internal static WorkUnitsAnswer ParseJson(string dataJson)
    {
        Dictionary<string, object> d = Json.ParseObject(dataJson ?? "");
        // Unreadable JSON gives a failed answer with code parse and status 200.
        return d != null
            ? ParseData(d)
            : WorkUnitsAnswer.Failed("The answer of the server could not be read.", "parse", 200);
    }
    internal static WorkUnitsAnswer ParseData(Dictionary<string, object> d)
    {
        // Any parsed object counts as success with status 200; Parse then overwrites HttpStatus
        // with the real status.
        WorkUnitsAnswer a = new WorkUnitsAnswer
        {
            Ok = true,
            HttpStatus = 200,
            SessionId = Json.Str(d, "session_id"),
        };
        List<object> units = Json.Arr(d, "units");
        if (units != null)
            foreach (object item in units)
            {
                // Array entries that are not JSON objects reach ParseUnit as null, come back null
                // and are skipped, so Units can be shorter than the array.
                WorkUnit u = ParseUnit(item as Dictionary<string, object>);
                if (u != null) a.Units.Add(u);
            }
        // Footprint has the same shape as a unit and stays null when the footprint object is
        // absent.
        a.Footprint = ParseUnit(Json.Obj(d, "footprint"));
        return a;
    }
    internal static WorkUnit ParseUnit(Dictionary<string, object> o)
    {
        if (o == null) return null;
        WorkUnit w = new WorkUnit
        {
            Id = Json.Str(o, "work_unit_id"),
            RecipeId = Json.Str(o, "recipe_id"),
            RecipeFamily = Json.Str(o, "recipe_family"),
            ExecutionMode = Json.Str(o, "execution_mode"),
            Status = Json.Str(o, "status"),
            Quality = Json.Str(o, "telemetry_quality"),
            ResultStatus = Json.Str(o, "result_status"),
            MeasuredOn = Json.Str(o, "measured_on"),
            StartedUtc = Json.Utc(Json.Str(o, "started_at_utc")),
            EndedUtc = Json.Utc(Json.Str(o, "ended_at_utc")),
            WallTimeMs = Num(o, "wall_time_ms"),
            CpuTotalTimeMs = Num(o, "cpu_total_time_ms"),
            CpuCoreSeconds = Num(o, "cpu_core_seconds"),
            AverageCpuPercentMachine = Num(o, "average_cpu_percent_machine"),
            PeakCpuPercentMachine = Num(o, "peak_cpu_percent_machine"),
            PeakTreeWorkingSetMb = Num(o, "peak_tree_working_set_mb"),
            RamMbSeconds = Num(o, "ram_mb_seconds"),
            DiskReadBytes = Num(o, "disk_read_bytes"),
            DiskWriteBytes = Num(o, "disk_write_bytes"),
            NetworkInBytes = Num(o, "network_in_bytes"),
            NetworkOutBytes = Num(o, "network_out_bytes"),
            MinimumAvailableRamMb = Num(o, "minimum_available_ram_mb"),
            SecondsAvailableRamBelow4Gb = Num(o, "seconds_available_ram_below_4gb"),
            SecondsSystemCpuAbove80 = Num(o, "seconds_system_cpu_above_80"),
            ExitCode = Int(o, "exit_code"),
        };
        // phases is optional: Num accepts a null dictionary, so every phase figure becomes null
        // when the object is missing.
        Dictionary<string, object> ph = Json.Obj(o, "phases");
        w.ExecutionMs = Num(ph, "execution_ms");
        w.RemoteWaitMs = Num(ph, "remote_wait_ms");
        w.HumanWaitMs = Num(ph, "human_wait_ms");
        object mine;
        // Only a real JSON boolean is taken; a string such as "true" leaves the flag at its
        // default.
        if (o.TryGetValue("measured_on_this_installation", out mine) && mine is bool)
            w.MeasuredOnThisInstallation = (bool)mine;
        Dictionary<string, object> un = Json.Obj(o, "unknown_reasons");
        if (un != null)
            foreach (KeyValuePair<string, object> kv in un)
            {
                string reason = kv.Value as string;
                // Entries with an empty key, or with a value that is not a non-empty string, are
                // dropped.
                if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(reason))
                    w.UnknownReasons[kv.Key] = reason;
            }
        return w;
    }
    internal static double? Num(Dictionary<string, object> d, string k)
    {
        object o;
        // Only values boxed as double count; strings, booleans and other types give null.
        if (d == null || !d.TryGetValue(k, out o) || !(o is double)) return null;
        double v = (double)o;
        // NaN, infinities and negative values become null, so 0 stays a real reading while -1
        // reads as unknown.
        return double.IsNaN(v) || double.IsInfinity(v) || v < 0 ? null : v;
    }
    internal static int? Int(Dictionary<string, object> d, string k)
    {
        object o;
        if (d == null || !d.TryGetValue(k, out o) || !(o is double)) return null;
        double v = (double)o;
        // Values from int.MinValue up to uint.MaxValue are kept. Values above int.MaxValue are
        // reinterpreted as unsigned 32-bit and wrap, so 4294967295 gives -1 and 2147483648 gives
        // -2147483648. Fractions are truncated toward zero, so 2.9 gives 2, and infinities fall
        // outside the range and give null.
        return double.IsNaN(v) || v < int.MinValue || v > uint.MaxValue
            ? null : v > int.MaxValue ? unchecked((int)(uint)v) : (int)v;
    }
}
