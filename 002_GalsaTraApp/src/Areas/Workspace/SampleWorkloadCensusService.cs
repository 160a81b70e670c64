/*
 * Serves canned workload census results through two GetCensusAsync overloads. Each call records
 * the request, then returns one of four things in order: a task that never completes, a result
 * from the CensusFor hook, parsed built-in JSON for a known project, or a forbidden result. The
 * overload that takes a start time uses the one-day documents from TodayJson, and the other uses
 * the long-range MainJson and LegacyJson documents. All built-in data is built as JSON text in
 * Recipe and TodayRecipe, so every sample goes through WorkloadCensusJson.ParseJson. Tests set
 * Pending or CensusFor before calling, then read Requests and FromRequests afterwards.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// Sample census service: main/legacy/today projects, forbidden otherwise.
/// Requests capture project + from.
/// </summary>
internal sealed class SampleWorkloadCensusService : IWorkloadCensusService
{
    /// <summary>
    /// Project names from both overloads in call order, with a null project stored as an empty
    /// string. This list is also the lock object that guards both lists.
    /// </summary>
    public readonly System.Collections.Generic.List<string> Requests = new();
    /// <summary>
    /// Start times, appended only by the overload that takes one. Its entries match Requests one to
    /// one only when every call uses that overload.
    /// </summary>
    public readonly System.Collections.Generic.List<DateTime> FromRequests = new();
    /// <summary>
    /// Optional hook consulted before the built-in samples; if it returns null for a project, the
    /// call falls through to the built-in data or the forbidden result.
    /// </summary>
    public Func<string, WorkloadCensus>? CensusFor;
    /// <summary>
    /// When true, both overloads return a task that stays pending forever, because its
    /// TaskCompletionSource is dropped at once and nothing can complete it. The request is still
    /// recorded first.
    /// </summary>
    public bool Pending;

    public Task<WorkloadCensus> GetCensusAsync(string project, DateTime fromUtc)
    {
        // Both adds sit inside one lock, so concurrent calls keep the two lists in the same order.
        lock (Requests)
        {
            Requests.Add(project ?? "");
            FromRequests.Add(fromUtc);
        }

        if (Pending)
        {
            return new TaskCompletionSource<WorkloadCensus>().Task;
        }

        // A non-null hook result wins over everything below, including the known sample projects.
        var latest = CensusFor?.Invoke(project);
        if (latest is not null)
        {
            return Task.FromResult(latest);
        }

        // The match ignores case, so any casing of the name gets the sample. A null project
        // matches nothing and ends at Forbidden.
        if (string.Equals(project, "www.example.com", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(WorkloadCensusJson.ParseJson(TodayJson(false)));
        }

        // The second known project gets the small variant: three recipes and MANAGER access
        // instead of eight recipes and OWNER.
        if (string.Equals(project, "shop.example.org", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(WorkloadCensusJson.ParseJson(TodayJson(true)));
        }

        return Task.FromResult(Forbidden());
    }

    /// <summary>
    /// Builds one recipe object for the one-day documents. success_count is derived as runs minus
    /// failed, so 31 runs with 1 failure yields 30 successes, and known_duration_count is set to
    /// runs. p50 and p95 are inserted as raw text, so they must already be JSON numbers.
    /// </summary>
    private static string TodayRecipe(string id, string measuredBy, int runs, int failed, string p50, string p95, int full, int partial, int serverOnly)
    {
        return
            "{\"recipe_id\":\"" + id + "\",\"family\":\"X\",\"measured_by\":\"" + measuredBy + "\",\"execution_count\":" + runs +
            ",\"success_count\":" + (runs - failed) + ",\"failure_count\":" + failed + ",\"cancelled_count\":0,\"known_duration_count\":" + runs +
            ",\"p50_wall_time_ms\":" + p50 + ",\"p95_wall_time_ms\":" + p95 +
            ",\"quality\":{\"FULL\":" + full + ",\"PARTIAL\":" + partial + ",\"SESSION_FOOTPRINT\":0,\"SERVER_ONLY\":" + serverOnly + ",\"METADATA_ONLY\":0,\"UNKNOWN\":0}," +
            "\"resource_confidence\":\"LOW\"}";
    }

    internal static string TodayJson(bool small)
    {
        // Every recipe here has zero CANCELLED and no CPU or RAM fields. Server-call recipes put
        // all runs in SERVER_ONLY, while work-unit recipes split them between FULL and PARTIAL.
        var recipes = small
            ? string.Join(",",
                TodayRecipe("SERVER_TOOL_RETR", "SERVER_CALLS", 64, 0, "92.0", "330.0", 0, 0, 64),
                TodayRecipe("SERVER_TOOL_STOR", "SERVER_CALLS", 31, 1, "560.0", "980.0", 0, 0, 31),
                TodayRecipe("CLIENT_BUILD", "WORK_UNITS", 6, 1, "142000.0", "201000.0", 4, 2, 0))
            : string.Join(",",
                TodayRecipe("SERVER_TOOL_RETR", "SERVER_CALLS", 1204, 2, "90.0", "320.0", 0, 0, 1204),
                TodayRecipe("SERVER_TOOL_STOR", "SERVER_CALLS", 488, 9, "610.0", "3900.0", 0, 0, 488),
                TodayRecipe("SERVER_TOOL_LIST", "SERVER_CALLS", 402, 0, "150.0", "560.0", 0, 0, 402),
                TodayRecipe("SERVER_TOOL_PATCH", "SERVER_CALLS", 260, 4, "220.0", "990.0", 0, 0, 260),
                TodayRecipe("SERVER_TOOL_DB_QUERY", "SERVER_CALLS", 97, 0, "98.0", "270.0", 0, 0, 97),
                TodayRecipe("CLIENT_TEST_SUITE", "WORK_UNITS", 14, 2, "352000.0", "498000.0", 11, 3, 0),
                TodayRecipe("STATIC_PHP_LINT", "WORK_UNITS", 38, 0, "1800.0", "4200.0", 36, 2, 0),
                TodayRecipe("AGENT_SESSION", "WORK_UNITS", 9, 0, "3120000.0", "9800000.0", 0, 0, 9));

        // The envelope reports FRESH with equal last_aggregated_seq and head_seq, and sets access
        // from the same small flag that chose the recipe list.
        return
            "{\"project_id\":\"prj_sample\",\"taxonomy_version\":1,\"schema_version\":\"wo.v1\"," +
            "\"aggregate_status\":\"FRESH\",\"last_aggregated_seq\":10,\"head_seq\":10,\"aggregated_at_utc\":\"2026-11-11T10:29:00Z\"," +
            "\"from_utc\":\"2026-11-11T00:00:00Z\",\"to_utc\":\"2026-11-11T10:30:00Z\",\"access\":\"" + (small ? "MANAGER" : "OWNER") + "\"," +
            "\"recipes\":[" + recipes + "]}";
    }

    /// <summary>
    /// Long-range overload with the same recording, Pending and hook steps as the other. It knows
    /// the legacy sample project instead of the small one-day variant.
    /// </summary>
    public Task<WorkloadCensus> GetCensusAsync(string project)
    {
        lock (Requests)
        {
            Requests.Add(project ?? "");
        }

        if (Pending)
        {
            return new TaskCompletionSource<WorkloadCensus>().Task;
        }

        // As in the other overload, a null hook result continues to the name checks below.
        var latest = CensusFor?.Invoke(project);
        if (latest is not null)
        {
            return Task.FromResult(latest);
        }

        if (string.Equals(project, "www.example.com", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(WorkloadCensusJson.ParseJson(MainJson()));
        }

        if (string.Equals(project, "legacy.example.com", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(WorkloadCensusJson.ParseJson(LegacyJson()));
        }

        return Task.FromResult(Forbidden());
    }

    /// <summary>
    /// Builds a 403 ERR_FORBIDDEN ApiResponse and converts it with WorkloadCensusJson.Parse, the
    /// response-level parser rather than ParseJson. The returned census is therefore whatever that
    /// parser makes of a failed response.
    /// </summary>
    internal static WorkloadCensus Forbidden()
    {
        return WorkloadCensusJson.Parse(new ApiResponse
        {
            Ok = false,
            HttpStatus = 403,
            Code = "ERR_FORBIDDEN",
            Message = "Insufficient capability",
            RawBody = "{\"ok\":false,\"code\":\"ERR_FORBIDDEN\",\"message\":\"Insufficient capability\",\"data\":null}",
        });
    }

    /// <summary>
    /// Concatenates every argument verbatim with no escaping or validation, so string arguments
    /// must already be valid JSON literals. Passing "null" yields JSON null for metrics that were
    /// never measured, as the session recipes do alongside zero CPU and RAM counts. The
    /// shareability block is always UNKNOWN.
    /// </summary>
    private static string Recipe(
        string id, string family, int runs, int ok, int failed, int cancelled, int knownDur,
        string p50, string p95, string totalWall,
        int cpuN, string cpuTotal, string cpuP50, string cpuP95,
        int ramN, string ramP50, string ramP95, string gbMin, string pressure,
        int full, int partial, int serverOnly, int metadataOnly, string confidence)
    {
        return "{"
            + "\"recipe_id\":\"" + id + "\",\"family\":\"" + family + "\","
            + "\"execution_count\":" + runs + ",\"success_count\":" + ok + ",\"failure_count\":" + failed + ",\"cancelled_count\":" + cancelled + ","
            + "\"known_duration_count\":" + knownDur + ",\"p50_wall_time_ms\":" + p50 + ",\"p95_wall_time_ms\":" + p95 + ",\"total_wall_time_ms\":" + totalWall + ","
            + "\"cpu_measured_count\":" + cpuN + ",\"total_cpu_core_seconds\":" + cpuTotal + ",\"p50_cpu_core_seconds\":" + cpuP50 + ",\"p95_cpu_core_seconds\":" + cpuP95 + ","
            + "\"ram_measured_count\":" + ramN + ",\"p50_peak_ram_mb\":" + ramP50 + ",\"p95_peak_ram_mb\":" + ramP95 + ",\"ram_gb_minutes\":" + gbMin + ",\"pressure_seconds_ram_below_4gb\":" + pressure + ","
            + "\"quality\":{\"FULL\":" + full + ",\"PARTIAL\":" + partial + ",\"SESSION_FOOTPRINT\":0,\"SERVER_ONLY\":" + serverOnly + ",\"METADATA_ONLY\":" + metadataOnly + ",\"UNKNOWN\":0},"
            + "\"resource_confidence\":\"" + confidence + "\","
            + "\"shareability\":{\"deterministic\":\"UNKNOWN\",\"requires_secret\":\"UNKNOWN\"}"
            + "}";
    }

    internal static string MainJson()
    {
        // Eight recipes covering test, build, dependency, lint, source, session and unclassified
        // work. The UNKNOWN recipe has an empty family and is the only one with metadata-only
        // units, which matches the 16 in the envelope's work_units.
        var recipes = new[]
        {
            Recipe("PHP_TEST_SUITE", "TEST", 312, 296, 14, 2, 312,
                "182400", "421000", "61203000",
                309, "121480.6", "352.1", "1102.8",
                309, "640.2", "812.6", "9840.5", "1842",
                303, 6, 3, 0, "HIGH"),
            Recipe("DOTNET_BUILD", "BUILD", 86, 81, 5, 0, 86,
                "94200", "188000", "8402100",
                84, "18240.2", "201.4", "455.0",
                84, "1310.4", "1843.0", "2120.7", "622",
                80, 4, 2, 0, "MEDIUM"),
            Recipe("COMPOSER_UPDATE", "DEPENDENCIES", 41, 40, 1, 0, 41,
                "108300", "164000", "4431200",
                40, "1606.4", "37.9", "61.2",
                40, "281.5", "402.0", "201.3", "0",
                39, 1, 1, 0, "MEDIUM"),
            Recipe("PHP_LINT", "LINT", 540, 538, 2, 0, 540,
                "6100", "9800", "3420000",
                538, "3170.4", "5.8", "9.6",
                538, "92.0", "118.4", "48.1", "0",
                536, 2, 2, 0, "HIGH"),
            Recipe("GIT_COMMAND", "SOURCE", 1204, 1201, 3, 0, 1204,
                "420", "2100", "911000",
                1198, "802.3", "0.41", "2.2",
                1198, "38.0", "71.5", "6.2", "0",
                1190, 8, 6, 0, "HIGH"),
            Recipe("SERVER_LOCAL_PROOF", "TEST", 23, 21, 2, 0, 23,
                "128400", "201000", "3011000",
                22, "4810.2", "210.4", "301.9",
                22, "601.3", "655.0", "512.4", "0",
                22, 0, 1, 0, "LOW"),
            Recipe("AGENT_SESSION", "SESSION", 96, 81, 0, 0, 96,
                "2280000", "7920000", "301920000",
                0, "null", "null", "null",
                0, "null", "null", "null", "null",
                0, 0, 96, 0, "LOW"),
            Recipe("UNKNOWN", "", 74, 61, 13, 0, 70,
                "31000", "118000", "2840000",
                58, "512.3", "4.1", "28.7",
                57, "64.0", "402.5", "33.9", "41",
                55, 3, 0, 16, "LOW"),
        };

        // The envelope totals agree with each other. Classified 2172 plus ambiguous 46 plus
        // unclassified 268 makes the 2486 activities. Work units of 2225 full, 24 partial, 111
        // server-only and 16 metadata-only sum to the 2376 total. FRESH status goes with matching
        // sequence numbers.
        return "{"
            + "\"project_id\":\"prj_sample_main_0001\",\"taxonomy_version\":\"wo.tax.1\",\"aggregate_status\":\"FRESH\","
            + "\"last_aggregated_seq\":18240,\"head_seq\":18240,\"aggregated_at_utc\":\"2026-11-11T10:29:12Z\","
            + "\"from_utc\":\"2026-05-17T00:00:00Z\",\"to_utc\":\"2026-11-11T10:30:00Z\","
            + "\"classification\":{"
            + "\"activities_total\":2486,\"activities_classified\":2172,\"activities_ambiguous\":46,\"activities_unclassified\":268,"
            + "\"classification_coverage_percent\":87.4,\"events_excluded_as_noise\":5120,\"top_unclassified_signatures\":["
            + "{\"signature\":\"9c41e0a7b2d35f8e1a6c4b0d92e7f3a15c8d6b2e4f0a9c7d1e3b5a8f6c2d4e0a\",\"count\":74},"
            + "{\"signature\":\"3f9a1c7e5b2d8f4a6c0e9b1d7a3f5c2e8b4d6a0f9c1e7b3d5a2f8c4e6b0d9a1c\",\"count\":41},"
            + "{\"signature\":\"b7d2e9f4a1c6b3e8d5f0a7c2e9b4d1f6a3c8e5b0d7f2a9c4e1b6d3f8a5c0e7b2\",\"count\":12}]},"
            + "\"work_units\":{\"total\":2376,\"full\":2225,\"partial\":24,\"session_footprint\":0,\"server_only\":111,\"metadata_only\":16,\"unknown\":0},"
            + "\"coverage\":{\"duration\":0.9983,\"cpu\":0.9466,\"ram\":0.9461,\"installation\":0.9466,\"user\":1.0},"
            + "\"recipes\":[" + string.Join(",", recipes) + "],"
            + "\"installations\":["
            + "{\"installation\":\"ip:4be1f0c2a9d37e15\",\"work_units\":1688,\"full\":1670,\"total_cpu_core_seconds\":112431.0,\"p95_peak_ram_mb\":1790.0,\"pressure_seconds_ram_below_4gb\":2390},"
            + "{\"installation\":\"ip:91d0c3b7e2a4f608\",\"work_units\":561,\"full\":555,\"total_cpu_core_seconds\":38191.4,\"p95_peak_ram_mb\":820.4,\"pressure_seconds_ram_below_4gb\":115}],"
            + "\"access\":\"OWNER\"}";
    }

    /// <summary>
    /// Smaller three-recipe sample for the legacy project. Every recipe has LOW confidence, and all
    /// unit counts are FULL or SERVER_ONLY.
    /// </summary>
    internal static string LegacyJson()
    {
        var recipes = new[]
        {
            Recipe("PHP_TEST_SUITE", "TEST", 18, 17, 1, 0, 18,
                "201000", "388000", "4102000",
                18, "6120.4", "310.2", "601.0",
                18, "702.1", "844.0", "301.2", "64",
                18, 0, 0, 0, "LOW"),
            Recipe("PHP_LINT", "LINT", 44, 44, 0, 0, 44,
                "5900", "8800", "271000",
                44, "251.0", "5.6", "8.9",
                44, "90.1", "110.0", "3.7", "0",
                44, 0, 0, 0, "LOW"),
            Recipe("AGENT_SESSION", "SESSION", 12, 12, 0, 0, 12,
                "1980000", "5400000", "30120000",
                0, "null", "null", "null",
                0, "null", "null", "null", "null",
                0, 0, 12, 0, "LOW"),
        };

        // Marked STALE, with last_aggregated_seq 9120 trailing head_seq 9188 by 68. Work units of
        // 62 full plus 12 server-only give 74, and 74 classified, 2 ambiguous and 5 unclassified
        // give 81 activities. The single installation carries all 62 full units.
        return "{"
            + "\"project_id\":\"prj_sample_legacy_0001\",\"taxonomy_version\":\"wo.tax.1\",\"aggregate_status\":\"STALE\","
            + "\"last_aggregated_seq\":9120,\"head_seq\":9188,\"aggregated_at_utc\":\"2026-11-11T09:58:00Z\","
            + "\"from_utc\":\"2026-05-17T00:00:00Z\",\"to_utc\":\"2026-11-11T10:30:00Z\","
            + "\"classification\":{\"activities_total\":81,\"activities_classified\":74,\"activities_ambiguous\":2,\"activities_unclassified\":5,"
            + "\"classification_coverage_percent\":91.4,\"events_excluded_as_noise\":310,\"top_unclassified_signatures\":[]},"
            + "\"work_units\":{\"total\":74,\"full\":62,\"partial\":0,\"session_footprint\":0,\"server_only\":12,\"metadata_only\":0,\"unknown\":0},"
            + "\"coverage\":{\"duration\":1.0,\"cpu\":0.8378,\"ram\":0.8378,\"installation\":0.8378,\"user\":1.0},"
            + "\"recipes\":[" + string.Join(",", recipes) + "],"
            + "\"installations\":[{\"installation\":\"ip:91d0c3b7e2a4f608\",\"work_units\":62,\"full\":62,\"total_cpu_core_seconds\":6371.4,\"p95_peak_ram_mb\":844.0,\"pressure_seconds_ram_below_4gb\":64}],"
            + "\"access\":\"OWNER\"}";
    }
}
