/*
 * Answers coworking-activity requests from fixed JSON fixtures with no worker. Each GetAsync
 * records the project under a lock. It then returns a never-completing task when Pending is set,
 * the AnswerFor result, an owner view for the main project or a manager view for the solo project.
 * Any other project gets a member view with no server-call data and a reason instead. Fixtures are
 * concatenated strings, with the Tool and Calls helpers building the last-hour call table. They
 * are parsed through CoworkingActivityJson.ParseJson.
 */
namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// Hermetic stand-in for the coworking-activity service. It serves owner,
/// manager and member fixtures, so the running-unit and server-call rendering
/// runs without a worker.
/// </summary>
internal sealed class SampleCoworkingActivityService : ICoworkingActivityService
{
    /// <summary>Test hook: when set, it supplies a per-project answer.</summary>
    public Func<string, CoworkingActivity?>? AnswerFor;

    /// <summary>When true, GetAsync returns a task that never completes.</summary>
    public bool Pending;

    /// <summary>Every project asked for, in call order.</summary>
    public readonly List<string> Requests = [];

    /// <inheritdoc />
    public Task<CoworkingActivity> GetAsync(string project)
    {
        // A null project is recorded as "", and recording happens before the Pending check, so
        // even a hung call is counted.
        lock (Requests) Requests.Add(project ?? "");
        if (Pending)
            return new TaskCompletionSource<CoworkingActivity>().Task;

        var answered = AnswerFor?.Invoke(project);
        if (answered is not null)
            return Task.FromResult(answered);

        // Matching is ordinal and case-insensitive.
        if (string.Equals(project, "www.example.com", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(CoworkingActivityJson.ParseJson(MainJson())!);

        if (string.Equals(project, "shop.example.org", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(CoworkingActivityJson.ParseJson(SoloJson())!);

        // Unlike the capacity service, unknown projects get the member view, not an empty answer.
        return Task.FromResult(CoworkingActivityJson.ParseJson(MemberJson())!);
    }

    // -------------------------------------------------------------------
    // Fixtures
    // -------------------------------------------------------------------

    private const string Head =
        "{\"schema_version\":\"cw.v1\",\"generated_at_utc\":\"2026-11-11T10:30:00Z\"," +
        "\"mode\":\"MONITORING_ONLY\",\"online_window_s\":30,";

    /// <summary>One tool row. Succeeded is <paramref name="calls"/> minus
    /// <paramref name="failed"/>.</summary>
    private static string Tool(
        string id,
        int calls,
        int failed,
        int x5,
        string p50,
        string p95) =>
        $$"""{"recipe_id":"{{id}}","family":"SERVER_TOOL","calls":{{calls}},"succeeded":{{calls - failed}},"failed":{{failed}},"http_5xx":{{x5}},"known_duration_count":{{calls}},"p50_wall_time_ms":{{p50}},"p95_wall_time_ms":{{p95}}}""";

    /// <summary>The <c>server_calls_last_hour</c> object: <paramref name="total"/>
    /// plus the tool rows.</summary>
    private static string Calls(string total, params string[] tools) =>
        $",\"server_calls_last_hour\":{{\"window_s\":3600,\"from_utc\":\"2026-11-11T09:30:00Z\",\"to_utc\":\"2026-11-11T10:30:00Z\",\"counted_in_work_units\":false,\"truncated\":false,\"rows_discarded\":0,\"total\":{total},\"tools\":[{string.Join(",", tools)}]}},\"server_calls_reason\":null";

    /// <summary>
    /// The total row matches the tool rows: calls 96+41+38+25+12 = 212, failed 0+2+0+1+0 = 3, and
    /// http_5xx 0+1+0+0+0 = 1.
    /// </summary>
    internal static string MainJson()
    {
        // Ranked by calls: RETR 96, STOR 41, LIST 38, PATCH 25, DB 12.
        return
            "{\"schema_version\":\"cw.v1\"," +
            "\"generated_at_utc\":\"2026-11-11T10:30:00Z\"," +
            "\"mode\":\"MONITORING_ONLY\",\"online_window_s\":30,\"access\":\"OWNER\"," +
            "\"running_units\":[{\"installation\":\"ip:2b3c4d5e6f708192\",\"recipe_id\":\"CLIENT_TEST_SUITE\",\"recipe_family\":\"TEST\",\"execution_mode\":\"AGENT_TOOL\",\"telemetry_quality\":\"PARTIAL\",\"started_at_utc\":\"2026-11-11T10:24:10Z\",\"running_seconds\":350,\"last_report_utc\":\"2026-11-11T10:29:40Z\",\"average_cpu_percent_machine\":41.5,\"peak_cpu_percent_machine\":78.0,\"peak_tree_working_set_mb\":2210.0,\"root_process_family\":\"dotnet\"}," +
            "{\"installation\":\"ip:2b3c4d5e6f708192\",\"recipe_id\":\"STATIC_PHP_LINT\",\"recipe_family\":\"LINT\",\"execution_mode\":\"AGENT_TOOL\",\"telemetry_quality\":\"PARTIAL\",\"started_at_utc\":\"2026-11-11T10:29:48Z\",\"running_seconds\":12,\"last_report_utc\":\"2026-11-11T10:29:48Z\",\"average_cpu_percent_machine\":null,\"peak_cpu_percent_machine\":null,\"peak_tree_working_set_mb\":null,\"root_process_family\":\"php\"}]" +
            Calls("{\"calls\":212,\"succeeded\":209,\"failed\":3,\"http_5xx\":1,\"known_duration_count\":212,\"p50_wall_time_ms\":142.0,\"p95_wall_time_ms\":1180.0}",
                Tool("SERVER_TOOL_RETR", 96, 0, 0, "88.0", "310.0"),
                Tool("SERVER_TOOL_STOR", 41, 2, 1, "620.0", "4200.0"),
                Tool("SERVER_TOOL_LIST", 38, 0, 0, "140.0", "520.0"),
                Tool("SERVER_TOOL_PATCH", 25, 1, 0, "210.0", "940.0"),
                Tool("SERVER_TOOL_DB_QUERY", 12, 0, 0, "95.0", "260.0")) +
            "}";
    }

    /// <summary>
    /// One running build unit, and a total of 18 calls that equals 11 + 7 from its two tool rows.
    /// </summary>
    internal static string SoloJson() =>
        "{\"schema_version\":\"cw.v1\"," +
        "\"generated_at_utc\":\"2026-11-11T10:30:00Z\"," +
        "\"mode\":\"MONITORING_ONLY\",\"online_window_s\":30,\"access\":\"MANAGER\"," +
        "\"running_units\":[{\"installation\":\"ip:5cf2a1b3c4d5e6f7\",\"recipe_id\":\"CLIENT_BUILD\",\"recipe_family\":\"BUILD\",\"execution_mode\":\"AGENT_TOOL\",\"telemetry_quality\":\"PARTIAL\",\"started_at_utc\":\"2026-11-11T10:27:30Z\",\"running_seconds\":150,\"last_report_utc\":\"2026-11-11T10:29:30Z\",\"average_cpu_percent_machine\":22.0,\"peak_cpu_percent_machine\":61.0,\"peak_tree_working_set_mb\":1480.0,\"root_process_family\":\"dotnet\"}]" +
        Calls("{\"calls\":18,\"succeeded\":18,\"failed\":0,\"http_5xx\":0,\"known_duration_count\":18,\"p50_wall_time_ms\":120.0,\"p95_wall_time_ms\":640.0}",
            Tool("SERVER_TOOL_RETR", 11, 0, 0, "90.0", "300.0"),
            Tool("SERVER_TOOL_STOR", 7, 0, 0, "540.0", "900.0")) +
        "}";

    /// <summary>
    /// Server calls are null, and the reason field explains why, for the member access level.
    /// </summary>
    internal static string MemberJson() =>
        "{\"schema_version\":\"cw.v1\"," +
        "\"generated_at_utc\":\"2026-11-11T10:30:00Z\"," +
        "\"mode\":\"MONITORING_ONLY\",\"online_window_s\":30,\"access\":\"MEMBER\"," +
        "\"running_units\":[]," +
        "\"server_calls_last_hour\":null," +
        "\"server_calls_reason\":\"MANAGER_ONLY\"}";
}
