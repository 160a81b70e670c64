/*
 * Validates and serializes the records a host sends about its work. The static Wo class holds the
 * contract's closed vocabularies, one field whitelist per record type, the regexes that fix each
 * text shape, and helpers that format times, process family names and versions. WoRecord builds a
 * document through one typed method per field. Each method checks the key against its record's
 * whitelist and the value against a vocabulary or regex, and throws InvalidOperationException for
 * anything outside them rather than dropping it. A null is stored with a reason, and ToJson writes
 * those reasons as the unknown_reasons object. The finished JSON string travels in WoOut, while
 * WorkloadProfilerOptions and SystemWorkloadClock supply timing settings and the clock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.Workload;

// The write path of the wo.v1 result. It turns what a host has observed —
// what a task has consumed while it ran, and what the machine can still spare —
// into the records the contract defines, so the requesting system can compare
// how an order is understood with how it was executed.
//
// The record is the contract, not a second view of it. A total that rests on a
// sampled quantity is written as observed with the reason why the raw reading is
// missing, and a quantity this document does not define is never written at all:
// the server validates the document with `additionalProperties: false`, and one
// field it has to ignore would make the whole record invalid.
internal static class Wo
{
    public const string Schema = "wo.v1";
    public const string ProfilerVersion = "1.0";
    public const int RecipeVersion = 1;

    // ---- the vocabulary the contract fixes (wo.v1.schema.json, definitions.vocabulary) ----
    public const string NotObservable = "NOT_OBSERVABLE";
    public const string NotApplicable = "NOT_APPLICABLE";
    public const string NotInV1 = "NOT_IN_V1";
    public const string NotDeclared = "NOT_DECLARED";
    public const string SamplingGap = "SAMPLING_GAP";
    public const string OptOut = "OPT_OUT";
    /// <summary>
    /// The closed set Reason checks every null against: a reason string not in this array makes the
    /// write throw, for every record type except buckets, which keep no reasons.
    /// </summary>
    public static readonly string[] Reasons =
    {
        NotObservable, NotApplicable, NotInV1, NotDeclared, SamplingGap, OptOut,
    };
    /// <summary>
    /// The same strings as KindStart, KindCheckpoint and KindFinal; Enum compares with ordinal
    /// equality, so case must match exactly.
    /// </summary>
    public static readonly string[] Kinds = { "START", "CHECKPOINT", "FINAL" };
    public static readonly string[] Modes =
    {
        "GALSATRA_RECIPE", ModeAgentTool, ModeFootprint, "MANUAL_EXTERNAL", "SERVER_SIDE", "UNKNOWN",
    };
    public static readonly string[] States =
    {
        "CREATED", StatusRunning, StatusSucceeded, StatusFailed, "CANCELLED", StatusAborted, StatusUnknown,
    };
    /// <summary>
    /// A subset of States without CREATED and RUNNING, for a status that closes a unit.
    /// </summary>
    public static readonly string[] FinalStates =
    {
        StatusSucceeded, StatusFailed, "CANCELLED", StatusAborted, StatusUnknown,
    };
    public const string ModeAgentTool = "AGENT_TOOL";
    public const string ModeFootprint = "AGENT_SESSION_FOOTPRINT";
    public const string QualityFull = "FULL";
    public const string QualityPartial = "PARTIAL";
    public const string QualityFootprint = "SESSION_FOOTPRINT";
    public const string StatusRunning = "RUNNING";
    public const string StatusSucceeded = "SUCCEEDED";
    public const string StatusFailed = "FAILED";
    public const string StatusAborted = "ABORTED";
    public const string StatusUnknown = "UNKNOWN";
    public const string KindStart = "START";
    public const string KindCheckpoint = "CHECKPOINT";
    public const string KindFinal = "FINAL";
    public const string RecipeUnknown = "UNKNOWN";
    public const string RecipeFootprint = "AGENT_SESSION_FOOTPRINT";
    public static readonly string[] ClientQualities =
    {
        QualityFull, QualityPartial, QualityFootprint, "METADATA_ONLY", StatusUnknown,
    };
    public static readonly string[] CacheStates = { "COLD", "PARTIAL", "WARM", NotApplicable };
    public static readonly string[] VerificationLevels =
    {
        "NONE", "STRUCTURAL", "SERVER_VALIDATED", "INDEPENDENT_REPEAT", "TRUSTED_EXECUTOR",
    };
    public static readonly string[] ClockSources = { "MONOTONIC", "WALL" };
    public static readonly string[] NetworkTypes =
    {
        "ETHERNET", "WIFI", "CELLULAR", "TUNNEL", "PPP", "LOOPBACK", "OTHER", "NONE",
    };
    public static readonly string[] OsFamilies = { "WINDOWS", "MACOS", "LINUX", "OTHER" };
    public static readonly string[] OsEditions =
    {
        "HOME", "PRO", "ENTERPRISE", "EDUCATION", "SERVER", "OTHER", StatusUnknown,
    };
    public static readonly string[] Architectures = { "X64", "ARM64", "X86", "OTHER" };
    public static readonly string[] DiskTypes = { "SSD", "HDD", StatusUnknown };
    public static readonly string[] GpuVendors = { "NVIDIA", "AMD", "INTEL", "APPLE", "MICROSOFT", "OTHER", "NONE" };

    /// <summary>
    /// The only keys Phase accepts inside the phases object; each is written as a whole
    /// non-negative number, and a null phase gets its reason in unknown_reasons under the phase
    /// name itself.
    /// </summary>
    public static readonly string[] Phases =
    {
        "task_elapsed_ms", "queue_wait_ms", "agent_start_wait_ms", "preparation_ms",
        "source_materialization_ms", "dependency_restore_ms", "execution_ms",
        "remote_wait_ms", "verification_ms", "result_upload_ms", "cleanup_ms",
        "human_wait_ms", "blocked_ms",
    };

    // The fields this document is allowed to carry, one set per record. A key that
    // is not in the set cannot be written (whitelist, not blacklist): a future
    // contract addition must be made here first, deliberately, not by accident.
    public static readonly HashSet<string> UnitFields = new(StringComparer.Ordinal)
    {
        "schema_version", "work_unit_id", "report_seq", "report_kind", "task_id",
        "agent_session_id", "activity_id", "intent_id", "workstream_id", "recipe_id",
        "recipe_version", "unknown_signature_hash", "execution_mode", "source_revision",
        "planning_revision", "environment_revision", "created_at_utc", "queued_at_utc",
        "started_at_utc", "ended_at_utc", "status", "telemetry_quality", "wall_time_ms",
        "phases", "unknown_reasons", "profiler_version",

        "cpu_user_time_ms", "cpu_kernel_time_ms", "cpu_total_time_ms", "cpu_core_seconds",
        "average_cpu_percent_machine", "peak_cpu_percent_machine", "average_active_cores",
        "peak_active_cores", "cpu_samples_count", "cpu_sampling_gap_ms",

        "working_set_start_mb", "working_set_end_mb", "peak_tree_working_set_mb",
        "private_bytes_start_mb", "private_bytes_end_mb", "peak_tree_private_bytes_mb",
        "commit_start_mb", "commit_end_mb", "peak_tree_commit_mb",
        "ram_mb_seconds", "private_mb_seconds", "page_faults", "hard_page_faults",

        "disk_read_bytes", "disk_write_bytes", "disk_read_operations", "disk_write_operations",
        "workspace_peak_bytes", "temporary_files_created", "temporary_files_deleted",
        "cleanup_residual_bytes", "cleanup_residual_files",

        "network_in_bytes", "network_out_bytes", "remote_request_count", "remote_retry_count",
        "remote_failure_count", "rate_limit_wait_ms",
        "source_bundle_bytes", "dependency_download_bytes", "result_upload_bytes",
        "remote_target_classes",

        "root_process_family", "child_process_count_total", "peak_concurrent_processes",
        "process_families", "orphan_child_detected",

        "input_item_count", "input_file_count", "input_total_bytes", "input_type_histogram",
        "input_manifest_hash", "output_item_count", "output_file_count", "output_total_bytes",

        "cache_state", "cache_hit_count", "cache_miss_count", "cache_bytes_reused",
        "source_bundle_cached", "toolchain_ready", "dependencies_cached",
        "workspace_prepare_ms", "cold_start",

        "result_status", "exit_code", "tests_discovered", "tests_executed", "tests_passed",
        "tests_failed", "tests_skipped", "warnings_count", "errors_count",
        "artifact_count", "artifact_total_bytes", "artifact_manifest_hash",
        "output_contract_status", "verification_level",

        "logical_cpu_count", "total_ram_mb", "available_ram_start_mb",
        "minimum_available_ram_mb", "available_ram_end_mb",
        "system_cpu_start_percent", "system_cpu_peak_percent", "system_cpu_average_percent",
        "system_commit_start_mb", "system_commit_peak_mb", "commit_limit_mb",
        "pagefile_used_start_mb", "pagefile_used_peak_mb", "hard_faults_per_second_peak",
        "active_work_units_start", "peak_concurrent_work_units",
        "agent_sessions_open_start", "peak_agent_sessions_open",
        "on_ac_power", "battery_percent_start", "battery_saver_enabled",
        "user_idle_seconds_start", "user_active_overlap_ms",
        "seconds_system_cpu_above_80", "seconds_system_cpu_above_95",
        "seconds_available_ram_below_8gb", "seconds_available_ram_below_4gb",
        "seconds_available_ram_below_2gb", "seconds_pagefile_growing",
        "seconds_user_active_during_pressure", "task_preempted_for_pressure",
        "samples_expected", "samples_collected", "sampling_coverage_percent",
        "largest_sampling_gap_ms", "total_sampling_gap_ms",
        "clock_source", "clock_offset_estimate_ms",
    };

    /// <summary>
    /// Bucket records keep no reasons (see WoRecord.Bucket), so this set has no unknown_reasons
    /// key, unlike the other three.
    /// </summary>
    public static readonly HashSet<string> BucketFields = new(StringComparer.Ordinal)
    {
        "work_unit_id", "bucket_index", "start_offset_ms", "cpu_ms",
        "cpu_avg_percent_machine", "cpu_max_percent_machine",
        "working_set_avg_mb", "working_set_max_mb", "private_max_mb",
        "system_available_ram_min_mb", "system_cpu_max_percent",
        "io_read_bytes", "io_write_bytes", "network_in_bytes", "network_out_bytes",
    };

    /// <summary>
    /// Includes unknown_reasons, which Key refuses to write directly; ToJson adds it at the end.
    /// </summary>
    public static readonly HashSet<string> CapacityFields = new(StringComparer.Ordinal)
    {
        "captured_at_utc", "available_ram_mb", "system_cpu_percent", "estimated_free_cpu_slots",
        "user_idle_seconds", "on_ac_power", "battery_percent", "active_work_units",
        "agent_sessions_open", "network_interface_type", "network_link_speed_mbps",
        "metered_connection", "vpn_interface_present", "latency_to_control_plane_ms",
        "accepting_measurement_only", "unknown_reasons",
    };

    public static readonly HashSet<string> CapabilityFields = new(StringComparer.Ordinal)
    {
        "os_family", "os_version", "os_build", "os_edition", "architecture",
        "physical_cores", "logical_cores", "total_ram_mb", "system_disk_type",
        "workspace_free_disk_mb", "dotnet_versions", "php_versions", "python_versions",
        "node_versions", "git_version", "compiler_fingerprints",
        "wsl_available", "hyper_v_available", "windows_sandbox_available",
        "gpu_present", "gpu_vendor", "gpu_model", "gpu_vram_mb", "unknown_reasons",
    };

    // wu_ + 32 hex. The wire pattern allows 16..40 lowercase alphanumerics; what is
    // produced here is always this one, and the host writes no other.
    public static readonly Regex WorkUnitIdRe = new("^wu_[a-z0-9]{16,40}$", RegexOptions.CultureInvariant);
    // recipe_id ref: `^[A-Za-z0-9_.:-]{1,80}$` (registry/schemas/refs.v1.schema.json#ref).
    public static readonly Regex RefRe = new("^[A-Za-z0-9_.:-]{1,80}$", RegexOptions.CultureInvariant);
    // recipe_id identifier: `^[A-Z][A-Z0-9_]{2,63}$`.
    public static readonly Regex RecipeRe = new("^[A-Z][A-Z0-9_]{2,63}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Exactly 64 lowercase hexadecimal characters; uppercase letters fail.
    /// </summary>
    public static readonly Regex HashRe = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
    // app.family (machine.capability.v1.schema.json#app_family)
    public static readonly Regex FamilyRe = new("^[a-z0-9][a-z0-9_.+-]{0,39}$", RegexOptions.CultureInvariant);
    // version_numeric
    public static readonly Regex VersionRe = new("^[0-9][0-9A-Za-z.+-]{0,31}$", RegexOptions.CultureInvariant);
    // install_id
    public static readonly Regex InstallIdRe = new("^[A-Za-z0-9_.:-]{6,80}$", RegexOptions.CultureInvariant);
    // report_id
    public static readonly Regex ReportIdRe = new("^[A-Za-z0-9_.:-]{8,80}$", RegexOptions.CultureInvariant);
    // site.safe_identifier
    public static readonly Regex SiteRe = new("^[A-Za-z0-9._-]{1,128}$", RegexOptions.CultureInvariant);
    // gpu.model (refs.v1.schema.json#identifier), 1..64
    public static readonly Regex GpuModelRe = new("^[A-Za-z0-9 ()._+-]{1,64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Guid format N gives 32 lowercase hex digits without hyphens, so the id is 35 characters and
    /// always matches WorkUnitIdRe.
    /// </summary>
    public static string NewWorkUnitId() => "wu_" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// rep_ plus 32 hex digits is 36 characters, inside ReportIdRe's 8 to 80.
    /// </summary>
    public static string NewReportId() => "rep_" + Guid.NewGuid().ToString("N");

    // The wire form of a time: `YYYY-MM-DDTHH:MM:SS(.ffffff)Z`, UTC only. Every
    // time this host writes goes through here, so the offset form
    // (`…+00:00`) can never appear.
    public static readonly Regex IsoRe = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,6})?Z$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Always writes exactly three fraction digits, inside the one to six that IsoRe accepts.
    /// </summary>
    public static string Iso(DateTime utc)
    {
        // ToUniversalTime treats an Unspecified kind as local time, so only a value already marked
        // Utc passes unchanged.
        if (utc.Kind != DateTimeKind.Utc) utc = utc.ToUniversalTime();
        return utc.ToString(@"yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Like Iso, but the format has no fraction, so the seconds are truncated, not rounded.
    /// </summary>
    public static string IsoSeconds(DateTime utc)
    {
        if (utc.Kind != DateTimeKind.Utc) utc = utc.ToUniversalTime();
        return utc.ToString(@"yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// FromFileTimeUtc reads a Windows file time and yields a Utc-kind value, so Iso does no
    /// further conversion.
    /// </summary>
    public static string IsoFromFileTime(long ft) => Iso(DateTime.FromFileTimeUtc(ft));

    // The family a process is reported under. The whitelist is closed: anything
    // outside it is `other`, so an application name is never sent to the server.
    public static string Family(string? exeName)
    {
        // A missing name is unknown, which is distinct from other: other means a name was seen but
        // is not reported.
        if (string.IsNullOrWhiteSpace(exeName)) return "unknown";
        string n = exeName.Trim();
        // Keeps only the last path segment whichever separator is used, e.g. C:\Tools\Git.EXE
        // becomes Git.EXE, then Git, then git.
        int slash = Math.Max(n.LastIndexOf('\\'), n.LastIndexOf('/'));
        if (slash >= 0) n = n[(slash + 1)..];
        int dot = n.LastIndexOf('.');
        // dot > 0 leaves a leading-dot name such as .bashrc whole; its first character then fails
        // FamilyRe, so the name becomes other.
        if (dot > 0) n = n[..dot];
        n = n.ToLowerInvariant();
        // The length is capped at 32 here, although FamilyRe alone allows 40.
        if (n.Length == 0 || n.Length > 32 || !FamilyRe.IsMatch(n)) return "other";
        // A line-of-business name is sometimes the database plus the module:
        // a long alphanumeric run with several digits in it. Reporting that
        // verbatim reports who the user works with, so such a name is `other`.
        int run = 0, digits = 0, longest = 0, longestDigits = 0;
        // Scans runs of lowercase letters and digits, resetting at any of _ . + -, and keeps the
        // digit count of the longest run as it stood when that run became the longest.
        foreach (char c in n)
        {
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
            {
                run++;
                if (c <= '9') digits++;
                if (run > longest) { longest = run; longestDigits = digits; }
            }
            else { run = 0; digits = 0; }
        }
        // e.g. abcd1234efgh5678 is one 16-character run with 8 digits, so it becomes other;
        // abcd_1234_efgh_5678 has runs of only 4 and is returned as it stands.
        if (longest >= 16 && longestDigits >= 4) return "other";
        return n;
    }

    public static string? NumericVersion(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        Match m = Regex.Match(v.Trim(), @"^[0-9]+(\.[0-9]+){0,3}", RegexOptions.CultureInvariant);
        // A prefix longer than 32 characters, the VersionRe limit, gives null rather than being
        // cut.
        return m.Success && m.Value.Length <= 32 ? m.Value : null;
    }

    /// <summary>
    /// Binary megabytes: 1048576 bytes give 1.0, and 1572864 give 1.5.
    /// </summary>
    public static double Mb(double bytes) => bytes / (1024.0 * 1024.0);
}

// A host monotonic clock and a UTC clock. The duration of an order is taken
// from the first.
internal sealed class SystemWorkloadClock : IWorkloadClock
{
    public static readonly SystemWorkloadClock Instance = new();
    /// <summary>
    /// The stopwatch starts when the shared instance is created, so MonoMs counts from then and,
    /// unlike UtcNow, does not move when the wall clock is changed.
    /// </summary>
    private readonly Stopwatch _sw = Stopwatch.StartNew();
    public long MonoMs => _sw.ElapsedMilliseconds;
    public DateTime UtcNow => DateTime.UtcNow;
}

// A document being built. Every field is written through a method that names
// its type, so a number cannot become a string and a missing value cannot be
// omitted silently: a null is written as null WITH its contract reason, and the
// reason map is emitted automatically (the server rejects a null without one).
internal sealed class WoRecord
{
    /// <summary>
    /// Fields in write order, which is also the order ToJson emits them; the values are null, long,
    /// bool, string, Num, Raw or the phases list.
    /// </summary>
    private readonly List<KeyValuePair<string, object?>> _f = new();
    /// <summary>
    /// Field or phase name to reason, kept in ordinal order so unknown_reasons comes out sorted
    /// whatever the write order.
    /// </summary>
    private readonly SortedDictionary<string, string> _why = new(StringComparer.Ordinal);
    private readonly HashSet<string> _allowed;
    /// <summary>
    /// Catches a field written twice; phases are not tracked here but in their own list.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// False only for buckets: then reasons are neither required nor stored, and no unknown_reasons
    /// object is written.
    /// </summary>
    private readonly bool _reasons;
    /// <summary>
    /// Created on the first Phase call and added to _f at that moment, so phases appears where its
    /// first phase was written.
    /// </summary>
    private List<KeyValuePair<string, object?>>? _phases;

    private WoRecord(HashSet<string> allowed, bool reasons) { _allowed = allowed; _reasons = reasons; }

    public static WoRecord Unit() => new(Wo.UnitFields, true);
    public static WoRecord Bucket() => new(Wo.BucketFields, false);
    public static WoRecord Capacity() => new(Wo.CapacityFields, true);
    public static WoRecord Capability() => new(Wo.CapabilityFields, true);

    private void Key(string k)
    {
        // unknown_reasons and phases are in the unit whitelist but are refused here, because only
        // ToJson and Phase produce them.
        if (k == null || !_allowed.Contains(k) || k == "unknown_reasons" || k == "phases")
            throw new InvalidOperationException("workload record: field not in the contract whitelist: " + k);
        if (!_seen.Add(k)) throw new InvalidOperationException("workload record: field written twice: " + k);
    }

    /// <summary>
    /// Every null goes through here, so its reason is validated and stored together with it.
    /// </summary>
    private void Null(string k, string reason)
    {
        _f.Add(new KeyValuePair<string, object?>(k, null));
        Reason(k, reason);
    }

    private void Reason(string k, string reason)
    {
        // For buckets a reason is ignored unchecked, even a null or one outside the vocabulary.
        if (!_reasons) return;
        if (reason == null || Array.IndexOf(Wo.Reasons, reason) < 0)
            throw new InvalidOperationException("workload record: a null needs a contract reason: " + k);
        _why[k] = reason;
    }

    public WoRecord Number(string k, double? v, int decimals = 0, string? reasonIfNull = null)
    {
        Key(k);
        // NaN and infinities count as missing, so they need the same reason that a null does.
        if (v == null || double.IsNaN(v.Value) || double.IsInfinity(v.Value)) { Null(k, reasonIfNull!); return this; }
        // Negatives are clamped to zero before rounding, and midpoints round away from zero: -3
        // writes 0, and 2.5 with no decimals writes 3.
        double r = Math.Round(Math.Max(0d, v.Value), decimals, MidpointRounding.AwayFromZero);
        // Num keeps the requested decimals so that WriteValue can decide whether to write an
        // integer.
        _f.Add(new KeyValuePair<string, object?>(k, new Num { V = r, Dec = decimals }));
        return this;
    }

    public WoRecord Integer(string k, long? v, string? reasonIfNull = null)
    {
        Key(k);
        if (v == null) { Null(k, reasonIfNull!); return this; }
        // Unlike Number, a negative integer is not clamped but throws.
        if (v < 0) throw new InvalidOperationException("workload record: negative integer " + k);
        _f.Add(new KeyValuePair<string, object?>(k, v));
        return this;
    }

    // For the signed ones (a clock skew, an offset): a negative value is a
    // valid reading here, not an error the way a negative CPU time is.
    public WoRecord SignedInteger(string k, long? v, string? reasonIfNull)
    {
        Key(k);
        if (v == null) { Null(k, reasonIfNull!); return this; }
        _f.Add(new KeyValuePair<string, object?>(k, v));
        return this;
    }

    public WoRecord Bool(string k, bool? v, string? reasonIfNull = null)
    {
        Key(k);
        if (v == null) { Null(k, reasonIfNull!); return this; }
        _f.Add(new KeyValuePair<string, object?>(k, v));
        return this;
    }

    public WoRecord Enum(string k, string? v, string[] allowed, string? reasonIfNull = null)
    {
        Key(k);
        if (v == null) { Null(k, reasonIfNull!); return this; }
        // Array.IndexOf uses ordinal string equality, so wifi does not match WIFI.
        if (Array.IndexOf(allowed, v) < 0) throw new InvalidOperationException("workload record: " + k + " is not one of the contract values");
        _f.Add(new KeyValuePair<string, object?>(k, v));
        return this;
    }

    public WoRecord Text(string k, string? v, Regex re, string? reasonIfNull = null)
    {
        Key(k);
        if (v == null) { Null(k, reasonIfNull!); return this; }
        // The whole value must match; every pattern used here is anchored at both ends.
        if (!re.IsMatch(v)) throw new InvalidOperationException("workload record: " + k + " has not the contract form");
        _f.Add(new KeyValuePair<string, object?>(k, v));
        return this;
    }

    public WoRecord Time(string k, string? iso, string? reasonIfNull = null)
        => Text(k, iso, Wo.IsoRe, reasonIfNull);

    // An array of stable contract identifiers, de-duplicated and bounded,
    // emitted as JSON. An item outside the shape the contract allows is a
    // programming error rather than a value to be quietly dropped.
    public WoRecord List(string k, IEnumerable<string>? items, Regex re, int max, string? reasonIfNull = null)
    {
        Key(k);
        if (items == null) { Null(k, reasonIfNull!); return this; }
        // Duplicates are skipped before the limit applies, so with max 2 the items a, a, b, c
        // write ["a","b"]: c is the third distinct item and stops the loop.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var sb = new StringBuilder("[");
        foreach (string? raw in items)
        {
            // Each item up to the stop must match, duplicates included; items after the break are
            // neither written nor examined.
            if (raw == null || !re.IsMatch(raw))
                throw new InvalidOperationException("workload record: an item of " + k + " has not the contract form");
            if (!seen.Add(raw)) continue;
            if (seen.Count > max) break;
            if (sb.Length > 1) sb.Append(',');
            // JsonSerializer.Serialize quotes and escapes each item, so the array is already JSON
            // text when it is stored as Raw.
            sb.Append(JsonSerializer.Serialize(raw));
        }
        sb.Append(']');
        // An empty sequence writes [] rather than null, and needs no reason.
        _f.Add(new KeyValuePair<string, object?>(k, new Raw { Json = sb.ToString() }));
        return this;
    }

    // A field whose whole value comes with a reason.
    public WoRecord Absent(string k, string reason)
    {
        // Always null; the reason is still checked, except in a bucket.
        Key(k);
        Null(k, reason);
        return this;
    }

    public WoRecord Phase(string phase, double? ms, string? reasonIfNull)
    {
        // Phases bypass Key, so their names are checked against Wo.Phases rather than the field
        // whitelist, and duplicates are found by scanning the list.
        if (Array.IndexOf(Wo.Phases, phase) < 0) throw new InvalidOperationException("workload record: unknown phase " + phase);
        // Only UnitFields contains phases, so this throws for bucket, capacity and capability
        // records.
        if (!_allowed.Contains("phases")) throw new InvalidOperationException("workload record: no phases in this record");
        if (_phases == null)
        {
            _phases = new List<KeyValuePair<string, object?>>();
            _f.Add(new KeyValuePair<string, object?>("phases", _phases));
        }
        foreach (var kv in _phases) if (kv.Key == phase) throw new InvalidOperationException("workload record: phase written twice: " + phase);
        if (ms == null || double.IsNaN(ms.Value) || double.IsInfinity(ms.Value))
        {
            _phases.Add(new KeyValuePair<string, object?>(phase, null));
            // The reason is keyed by the phase name, not by phases.
            Reason(phase, reasonIfNull!);
        }
        else _phases.Add(new KeyValuePair<string, object?>(phase, (long)Math.Round(Math.Max(0d, ms.Value))));
        return this;
    }

    /// <summary>
    /// Yields keys in write order, phases once at most, and never unknown_reasons.
    /// </summary>
    public IEnumerable<string> Keys { get { foreach (var kv in _f) yield return kv.Key; } }
    public IReadOnlyDictionary<string, string> UnknownReasons => _why;

    public string ToJson()
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            foreach (var kv in _f) Write(w, kv.Key, kv.Value);
            // For records that keep reasons, unknown_reasons is always written and always last, as
            // {} when nothing is missing.
            if (_reasons)
            {
                w.WritePropertyName("unknown_reasons");
                w.WriteStartObject();
                foreach (var kv in _why) w.WriteString(kv.Key, kv.Value);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        // Read only after the inner using has disposed the writer, which flushes what it buffered
        // into the stream.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private sealed class Num { public double V; public int Dec; }
    private sealed class Raw { public string Json; }

    private static void Write(Utf8JsonWriter w, string k, object? v)
    {
        w.WritePropertyName(k);
        WriteValue(w, v);
    }

    private static void WriteValue(Utf8JsonWriter w, object? v)
    {
        switch (v)
        {
            case null: w.WriteNullValue(); break;
            case Num n:
                // A whole value below 1e15 in size is written as an integer even when decimals
                // were asked for, so 12.0 with two decimals writes 12, while 12.5 writes 12.5.
                if (n.Dec == 0 || (Math.Abs(n.V - Math.Round(n.V)) < 1e-12 && Math.Abs(n.V) < 1e15)) w.WriteNumberValue((long)Math.Round(n.V));
                else w.WriteNumberValue(n.V);
                break;
            case long l: w.WriteNumberValue(l); break;
            case bool b: w.WriteBooleanValue(b); break;
            case string s: w.WriteStringValue(s); break;
            // The true argument skips the writer's own check of the raw text; List builds that
            // text from serialized items.
            case Raw r: w.WriteRawValue(r.Json, true); break;
            // The phases list becomes a nested object, its keys in the order they were written.
            case List<KeyValuePair<string, object?>> phases:
                w.WriteStartObject();
                foreach (var kv in phases) Write(w, kv.Key, kv.Value);
                w.WriteEndObject();
                break;
            // Any other value type is refused rather than serialized by reflection.
            default: throw new InvalidOperationException("workload record: unsupported value");
        }
    }
}

internal sealed class WorkloadProfilerOptions
{
    public long TickMs = 1000;
    // Five seconds of grace for a unit that has no process closure yet: a child
    // the process notification has not reported is not yet the unit's. A unit
    // that stays childless this long is a boundary-only record — no usage,
    // every consumption null with a reason.
    public long UnitBirthGraceMs = 5000;
    /// <summary>
    /// With the defaults, one bucket spans ten ticks (10000 / 1000).
    /// </summary>
    public long BucketMs = 10000;
    public long PeakMinIntervalMs = 500;
    public long FinalMachineWaitMs = 3000;
    public long StartObservedMs = 2500;
    public long ShortChildMs = 1000;
    // Whether AGENT_SESSION_FOOTPRINT unit is opened at all — the one that needs
    // the work to be ATTRIBUTED to a session. The deployment-wide opt-out
    // decides AGENT_TOOL; the second forced a client to say which session it
    // was (MCP and the CLI wrapper), which it cannot always do, so until the
    // platforms that need it are built it defaults to not opened rather than to
    // records that are simply never matched.
    public Func<bool> FootprintEnabled = () => false;
}

// One document on its way out — already finished JSON, and where it is to go.
internal sealed class WoOut
{
    public string Site;
    public string UnitId;
    public string Kind;
    public int Seq;
    /// <summary>
    /// IsBucket and BucketIndex describe a bucket document; Json is finished text, and nothing here
    /// validates it again.
    /// </summary>
    public bool IsBucket;
    public int BucketIndex;
    public string Json;
}
