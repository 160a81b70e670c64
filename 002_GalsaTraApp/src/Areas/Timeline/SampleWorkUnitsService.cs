/*
 * Serves the performance panel offline for the two worked sessions of the sample activity corpus
 * (SampleActivityService): the finished PHP 8.3 upgrade and the open webhook session. Each answer
 * is written as the server's data object and read back through WorkUnitsJson.ParseJson, so the
 * panel takes the same parsing path as a live answer. Any other session is one the server cannot
 * query, and gets NothingAsked. No request is made and nothing is written.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline;

internal sealed class SampleWorkUnitsService : IWorkUnitsService
{
    // Times are UTC; the sample corpus shows them in its fixed UTC+01:00 zone.
    private static readonly Dictionary<string, string> Units = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["ses_8b3e21f0"] = "{\"session_id\":\"ses_8b3e21f0\",\"units\":["
            + "{\"work_unit_id\":\"wu_7102a\",\"recipe_id\":\"composer.update\",\"recipe_family\":\"dependencies\","
            + "\"execution_mode\":\"local\",\"status\":\"SUCCEEDED\",\"telemetry_quality\":\"FULL\",\"measured_on_this_installation\":true,"
            + "\"started_at_utc\":\"2026-11-12T15:44:10Z\",\"ended_at_utc\":\"2026-11-12T15:46:02Z\",\"wall_time_ms\":112000,"
            + "\"cpu_total_time_ms\":61200,\"cpu_core_seconds\":61.2,\"average_cpu_percent_machine\":14.5,\"peak_cpu_percent_machine\":38,"
            + "\"peak_tree_working_set_mb\":412,\"ram_mb_seconds\":30100,\"disk_read_bytes\":48234496,\"disk_write_bytes\":91750400,"
            + "\"network_in_bytes\":38797312,\"network_out_bytes\":524288,\"minimum_available_ram_mb\":5120,"
            + "\"seconds_available_ram_below_4gb\":0,\"seconds_system_cpu_above_80\":0,\"exit_code\":0,"
            + "\"phases\":{\"execution_ms\":104000,\"remote_wait_ms\":8000,\"human_wait_ms\":0}},"
            + "{\"work_unit_id\":\"wu_7102b\",\"recipe_id\":\"phpunit\",\"recipe_family\":\"tests\","
            + "\"execution_mode\":\"local\",\"status\":\"FAILED\",\"telemetry_quality\":\"PARTIAL\",\"measured_on_this_installation\":true,"
            + "\"started_at_utc\":\"2026-11-12T16:11:30Z\",\"ended_at_utc\":\"2026-11-12T16:14:45Z\",\"wall_time_ms\":195000,"
            + "\"cpu_total_time_ms\":142800,\"cpu_core_seconds\":142.8,\"average_cpu_percent_machine\":22.1,\"peak_cpu_percent_machine\":61,"
            + "\"peak_tree_working_set_mb\":688,\"disk_read_bytes\":12582912,\"disk_write_bytes\":3145728,"
            + "\"network_in_bytes\":0,\"network_out_bytes\":0,\"exit_code\":2,"
            + "\"phases\":{\"execution_ms\":195000,\"remote_wait_ms\":0,\"human_wait_ms\":0},"
            + "\"unknown_reasons\":{\"ram_mb_seconds\":\"SAMPLING_GAP\"}}],"
            + "\"footprint\":{\"work_unit_id\":\"wu_7102f\",\"recipe_id\":\"UNKNOWN\",\"execution_mode\":\"local\","
            + "\"status\":\"SUCCEEDED\",\"telemetry_quality\":\"SESSION_FOOTPRINT\",\"measured_on_this_installation\":true,"
            + "\"started_at_utc\":\"2026-11-12T15:40:00Z\",\"ended_at_utc\":\"2026-11-12T16:25:00Z\",\"wall_time_ms\":2700000,"
            + "\"cpu_core_seconds\":318.4,\"peak_tree_working_set_mb\":1240}}",
        ["ses_4f1a0c7d"] = "{\"session_id\":\"ses_4f1a0c7d\",\"units\":["
            + "{\"work_unit_id\":\"wu_7103a\",\"recipe_id\":\"phpunit\",\"recipe_family\":\"tests\","
            + "\"execution_mode\":\"local\",\"status\":\"RUNNING\",\"telemetry_quality\":\"PARTIAL\",\"measured_on_this_installation\":true,"
            + "\"started_at_utc\":\"2026-11-13T09:22:00Z\",\"cpu_core_seconds\":12.6,\"peak_tree_working_set_mb\":301,"
            + "\"unknown_reasons\":{\"wall_time_ms\":\"NOT_APPLICABLE\"}}]}",
    };

    public Task<WorkUnitsAnswer> GetSessionUnitsAsync(string project, string sessionId)
    {
        string json;
        if (string.IsNullOrEmpty(project) || sessionId == null || !Units.TryGetValue(sessionId, out json))
            return Task.FromResult(WorkUnitsAnswer.NothingAsked(sessionId));
        return Task.FromResult(WorkUnitsJson.ParseJson(json));
    }
}
