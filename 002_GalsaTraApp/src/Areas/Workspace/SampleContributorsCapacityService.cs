/*
 * Answers contributor-capacity requests from fixed JSON fixtures with no network. Each GetAsync
 * first records the project and history flag under a lock. It then picks its answer in order: a
 * never-completing task when Pending is set, the AnswerFor override, the main-project fixture, the
 * solo fixture, or an empty roster. Fixtures are JSON strings built by MainJson, SoloJson and
 * EmptyJson with the Score and History helpers. They go through
 * ContributorsCapacityJson.ParseJson, so parsing is exercised the same way as for real data. Live
 * mode uses the running request count to vary one installation's CPU between calls.
 */
namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// Hermetic stand-in for the contributors-capacity service. It serves fixed
/// fixtures for the main and solo projects and an empty roster for any other
/// project.
/// </summary>
internal sealed class SampleContributorsCapacityService : IContributorsCapacityService
{
    /// <summary>Test hook: when set, it supplies a per-project answer.</summary>
    public Func<string, ContributorsCapacity>? AnswerFor;

    /// <summary>When true, GetAsync returns a task that never completes.</summary>
    public bool Pending;

    /// <summary>Every project asked for, in call order.</summary>
    public readonly System.Collections.Generic.List<string> Requests = [];

    /// <summary>Every history flag asked for, in call order.</summary>
    public readonly System.Collections.Generic.List<bool> WithHistory = [];

    /// <summary>When true, each answer for the main project varies its live
    /// values by the request count. When false, it returns the static
    /// fixtures.</summary>
    public bool Live;

    /// <inheritdoc />
    public Task<ContributorsCapacity> GetAsync(string project) =>
        GetAsync(project, false);

    /// <inheritdoc />
    public Task<ContributorsCapacity> GetAsync(string project, bool withHistory)
    {
        // The one-based count of requests, including this one.
        int tick;
        ContributorsCapacity? answered;
        // Under concurrent calls the lock keeps the two lists aligned and gives each call its own
        // tick.
        lock (Requests)
        {
            Requests.Add(project ?? "");
            WithHistory.Add(withHistory);
            tick = Requests.Count;
        }

        // Checked after recording, so a call that never completes still shows up in Requests.
        if (Pending)
            return new TaskCompletionSource<ContributorsCapacity>().Task;

        // The hook receives the raw project, which may be null, even though Requests stored "".
        answered = AnswerFor?.Invoke(project);
        if (answered is not null)
            return Task.FromResult(answered);

        // Matching is ordinal and case-insensitive. In Live mode the first request gets tick 0,
        // the same as the static fixture; the third request gets tick 2, so CPU is 18.
        if (string.Equals(project, "www.example.com", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ContributorsCapacityJson.ParseJson(
                MainJson(Live ? tick - 1 : 0, withHistory))!);

        // The solo fixture ignores Live and always has the same values.
        if (string.Equals(project, "shop.example.org", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(ContributorsCapacityJson.ParseJson(SoloJson(withHistory))!);

        // Every other project, including null, gets a roster with no contributors.
        return Task.FromResult(ContributorsCapacityJson.ParseJson(EmptyJson())!);
    }

    /// <summary>One score object. The component weights are 35/25/20/10/10.</summary>
    private static string Score(int value, double cpu, double ram,
        double idle, double power, double work, string missing = "")
    {
        // Writes a component's value as points divided by weight, to three decimals, and its
        // points to one decimal, in invariant culture so the decimal point never becomes a comma.
        // For example, cpu with 28.7 points gives value 0.82.
        static string Part(string key, int weight, double points) =>
            $"\"{key}\":{{\"weight\":{weight},\"value\":{(points / weight).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)},\"points\":{points.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)},\"why\":\"\"}}";

        // The overall value is passed in, not summed from the parts. The missing text goes into
        // the array as raw JSON, so the caller must supply already-quoted items; the default ""
        // yields an empty array.
        return $"{{\"value\":{value},\"max\":100,\"components\":{{{Part("cpu", 35, cpu)},{Part("ram", 25, ram)},{Part("idle", 20, idle)},{Part("power", 10, power)},{Part("work", 10, work)}}},\"missing\":[{missing}],\"gpu_considered\":false,\"excluded_reason\":null}}";
    }

    /// <summary>
    /// A 60-minute rolling history: a clamped sine around <paramref name="cpu"/>
    /// with amplitude <paramref name="amp"/>, and free RAM around
    /// <paramref name="ramMb"/> that dips by its own wave. Each machine has its
    /// own phase, set by <paramref name="seed"/>.
    /// </summary>
    internal static string History(
        double cpu, double ramMb, double amp, int seed)
    {
        // Starts with a comma so the history field can be appended right after the score object
        // inside an installation.
        var sb = new System.Text.StringBuilder(",\"history\":[");
        // Each entry is one minute after a fixed start, written as an ISO UTC timestamp ending in
        // Z.
        var minute = new DateTime(2026, 11, 11, 9, 30, 0, DateTimeKind.Utc);
        for (var i = 0; i < 60; i++)
        {
            // For example, with cpu 14, amp 5 and seed 0, entry 0 is 14 + 5·sin(0) + (0 % 5) = 14.
            // The modulo term adds a 0–4 jitter, and the result is clamped to 0–100.
            var c = Math.Max(0, Math.Min(100, cpu
                + amp * Math.Sin((i + seed) / 5.0) + (i * 7 + seed) % 5));
            // Free RAM drops by up to 600 MB of wave and by a 0, 40, 80 or 120 MB step, and never
            // goes below zero. For entry 0 with seed 0 it equals ramMb.
            var r = Math.Max(0, ramMb - 600 * Math.Sin((i + seed) / 9.0) - 40 * ((i * 3 + seed) % 4));
            if (i > 0) sb.Append(',');
            sb.Append("{\"minute_utc\":\"").Append(minute.AddMinutes(i).ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture))
                .Append("\",\"heartbeats\":6,\"cpu_percent_avg\":")
                .Append(c.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"ram_available_mb_min\":")
                .Append(r.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                .Append(",\"gpu_utilization_percent_max\":null}");
        }
        // Closes only the array; the caller keeps writing the installation object after it.
        return sb.Append(']').ToString();
    }

    /// <summary>
    /// A $$ raw string, so single braces are literal JSON and only {{ }} interpolate. It holds one
    /// contributor with one installation, plus two people listed without a connected computer.
    /// </summary>
    internal static string SoloJson(bool history = false) => $$"""
        {"schema_version":"cl.v1","generated_at_utc":"2026-11-11T10:30:00Z","online_window_s":30,"requires_gpu":false,"contributors":[{"person":{"label":"Robin","person_ref":"usr_a1b2c3d4e5f60718","full_name":"Robin Example"},"is_you":true,"installations":[{"installation":"ip:5cf2a1b3c4d5e6f7","this_installation":true,"state":"ONLINE","last_seen_utc":"2026-11-11T10:29:56Z","seconds_since_heartbeat":4,"workstation_name":"DESKTOP-ROBIN","capacity":{"os_family":"WINDOWS","os_version":"10.0.26300","architecture":"X64","cpu_percent":31.0,"logical_cores":16,"ram_total_mb":31968,"ram_available_mb":3420,"memory_pressure":"ELEVATED","on_ac_power":true,"battery_percent":null,"user_idle_seconds":8,"agent_sessions_open":2,"work_units_running":1,"gpus":[{"model":"AMD Radeon(TM) Graphics","vendor":"AMD","utilization_percent":11.0,"vram_used_mb":1620,"vram_total_mb":2022}],"providers":[{"provider":"claude","available":true,"state":"READY","version":"2.1.301"},{"provider":"codex","available":true,"state":"READY","version":"0.58.0"}]},"score":{{Score(47, 24.2, 2.6, 0.3, 10, 0)}}{{(history ? History(28, 3600, 9, 3) : "")}},"most_available":true}]}],"members_without_connected_computer":2,"people_without_connected_computer":[{"label":"Casey","person_ref":"usr_77aa88bb99cc0011","full_name":"Casey Sample","is_you":false},{"label":"Jordan","person_ref":"usr_1122334455667788","full_name":"Jordan Demo","is_you":false}]}
        """;

    /// <summary>
    /// The main project's fixture. <paramref name="tick"/> varies this
    /// installation's CPU percent, and its CPU score, in four steps.
    /// </summary>
    internal static string MainJson(int tick = 0, bool history = false)
    {
        // CPU cycles 12, 15, 18, 21 and repeats every four ticks. At tick 2 it is 18, and the CPU
        // score points below become 35 × (1 − 0.18) = 28.7.
        var cpu = 12 + (tick % 4) * 3;
        // anaProviders is used only by this user's installation; defProviders is shared by the
        // other person's two installations.
        const string anaProviders = """[{"provider":"claude","available":true,"state":"READY","version":"2.1.301"},{"provider":"codex","available":false,"state":"NOT_INSTALLED","version":null}]""";
        const string defProviders = """[{"provider":"claude","available":true,"state":"READY","version":"2.1.298"},{"provider":"codex","available":true,"state":"READY","version":"0.58.0"}]""";
        // Only the CPU value and its component points follow the tick. The overall score value
        // stays 94.
        return $$"""
        {"schema_version":"cl.v1","generated_at_utc":"2026-11-11T10:30:00Z","online_window_s":30,"requires_gpu":false,
         "score_formula":{"weights":{"cpu":35,"ram":25,"idle":20,"power":10,"work":10},"ram_full_mb":16384,"idle_full_s":600,"gpu":"information only, never in the score"},
         "contributors":[
         {"person":{"label":"Robin","person_ref":"usr_a1b2c3d4e5f60718","full_name":"Robin Example"},"is_you":true,"installations":[
           {"installation":"ip:4be1f0c2a9d37e15","this_installation":true,"state":"ONLINE","last_seen_utc":"2026-11-11T10:29:56Z","seconds_since_heartbeat":4,
            "workstation_name":"DESKTOP-ROBIN",
            "capacity":{"os_family":"WINDOWS","os_version":"10.0.26300","architecture":"X64","cpu_percent":{{cpu.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}},"logical_cores":16,"ram_total_mb":31968,"ram_available_mb":18636,"memory_pressure":"NORMAL","on_ac_power":true,"battery_percent":null,"user_idle_seconds":742,"agent_sessions_open":0,"work_units_running":0,
              "gpus":[{"model":"AMD Radeon(TM) Graphics","vendor":"AMD","utilization_percent":2.0,"vram_used_mb":1509,"vram_total_mb":2022}],
              "providers":{{anaProviders}}},
            "score":{{Score(94, 35 * (1 - cpu / 100.0), 25, 20, 10, 10)}}{{(history ? History(14, 18200, 5, 0) : "")}},"most_available":true}]},
         {"person":{"label":"Casey","person_ref":"usr_77aa88bb99cc0011","full_name":"Casey Sample"},"is_you":false,"installations":[
           {"installation":"ip:1a2b3c4d5e6f7081","this_installation":false,"state":"ONLINE","last_seen_utc":"2026-11-11T10:29:58Z","seconds_since_heartbeat":2,
            "workstation_name":"LAPTOP-CS",
            "capacity":{"os_family":"WINDOWS","os_version":"10.0.22631","architecture":"X64","cpu_percent":34.0,"logical_cores":8,"ram_total_mb":16192,"ram_available_mb":6120,"memory_pressure":"NORMAL","on_ac_power":false,"battery_percent":64,"user_idle_seconds":95,"agent_sessions_open":0,"work_units_running":0,
              "gpus":[{"model":"Intel(R) Iris(R) Xe Graphics","vendor":"INTEL","utilization_percent":6.0,"vram_used_mb":96,"vram_total_mb":128}],
              "providers":{{defProviders}}},
            "score":{{Score(55, 23.1, 9.3, 3.2, 3.2, 10)}}{{(history ? History(36, 6000, 12, 11) : "")}},"most_available":false},
           {"installation":"ip:2b3c4d5e6f708192","this_installation":false,"state":"ONLINE","last_seen_utc":"2026-11-11T10:29:59Z","seconds_since_heartbeat":1,
            "workstation_name":"WS-CASEY","capacity":{"os_family":"WINDOWS","os_version":"10.0.26100","architecture":"X64","cpu_percent":93.0,"logical_cores":24,"ram_total_mb":65304,"ram_available_mb":3890,"memory_pressure":"ELEVATED","on_ac_power":true,"battery_percent":null,"user_idle_seconds":3,"agent_sessions_open":2,"work_units_running":3,
              "gpus":[{"model":"NVIDIA GeForce RTX 4070","vendor":"NVIDIA","utilization_percent":87.0,"vram_used_mb":10650,"vram_total_mb":12282}],
              "providers":{{defProviders}}},
            "score":{{Score(15, 2.5, 3.0, 0.1, 10, 0)}}{{(history ? History(88, 4200, 6, 23) : "")}},"most_available":false}]},
         {"person":{"label":"Morgan","person_ref":"usr_5566778899aabbcc","full_name":"Morgan Test"},"is_you":false,"installations":[
           {"installation":"ip:3c4d5e6f70819203","this_installation":false,"state":"NOT_SHARING","last_seen_utc":"2026-11-11T10:29:50Z","seconds_since_heartbeat":10,
            "workstation_name":null,"capacity":null,"score":null,"most_available":false}]},
         {"person":{"label":"Taylor","person_ref":"usr_0f1e2d3c4b5a6978","full_name":"Taylor Field"},"is_you":false,"installations":[
           {"installation":"ip:9d0c1b2a39485766","this_installation":false,"state":"OFFLINE","last_seen_utc":"2026-11-11T10:26:00Z","seconds_since_heartbeat":240,
            "workstation_name":"MACBOOK-TAYLOR","capacity":null,"score":null,"most_available":false}]}],
         "members_without_connected_computer":1}
        """;
    }

    /// <summary>
    /// No contributors at all, but it still reports two members without a connected computer.
    /// </summary>
    internal static string EmptyJson()
    {
        return """
        {"schema_version":"cl.v1","generated_at_utc":"2026-11-11T10:30:00Z","online_window_s":30,"requires_gpu":false,"contributors":[],"members_without_connected_computer":2}
        """;
    }
}
