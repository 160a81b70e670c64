/*
 * Turns work-unit values into display text with invariant-culture numbers and fixed English
 * wording. Closed codes from the server (reason, coverage quality, outcome, confidence) are
 * matched regardless of case and surrounding spaces, and each has a catch-all label for anything
 * else. The numeric formatters choose precision by magnitude and clamp NaN or negative input to
 * zero. WorkUnit holds the parsed nullable metrics and per-field reason codes these functions
 * render, and KeepUnits and Join assemble the pieces into one line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>Pure display formatting for work-unit data.  No network, no
/// project/session argument — numbers in, culture-invariant readout out,
/// so the durations/bytes/percent/reason rules are unit-testable.</summary>
internal static class WorkloadText
{
    internal const string NotMeasured = "Not measured";
    internal const string NotRecorded = "Not recorded";

    // ── Unknown = null, with a closed reason around it ───────────────────
    // Machine tokens only — never parsed for display.
    internal const string NotObservable = "NOT_OBSERVABLE";
    internal const string NotApplicable = "NOT_APPLICABLE";
    internal const string NotInV1 = "NOT_IN_V1";
    internal const string OptOut = "OPT_OUT";
    internal const string SamplingGap = "SAMPLING_GAP";
    internal const string NotDeclared = "NOT_DECLARED";
    /// <summary>100% = every logical core of the machine busy — the whole
    /// machine, not one busy process.</summary>
    internal const string MachinePercentTip =
        "100% means every processor core of the computer is busy.";

    /// <summary>A closed reason code as a neutral readout.  Empty means no
    /// reason was recorded for this unknown value, which gets its own wording
    /// rather than the closed set's.</summary>
    internal static string Reason(string code)
    {
        // Matching ignores case and surrounding spaces, so " opt_out " reads "Turned off in
        // Settings". Null and blank codes both land on the empty case.
        switch ((code ?? "").Trim().ToUpperInvariant())
        {
            case NotObservable: return "Windows does not expose this to GalsaTra";
            case NotApplicable: return "Does not apply to this kind of work";
            case NotInV1: return "Not collected in this version";
            case OptOut: return "Turned off in Settings";
            case SamplingGap: return "Measurement was interrupted";
            case NotDeclared: return "Not declared";
            case "": return NotRecorded;
        }
        // An unrecognised code is still shown, trimmed and in its original case: "x" gives "Not
        // recorded (x)".
        return "Not recorded (" + code.Trim() + ")";
    }

    /// <summary>The coverage chip label (see <see cref="QualityOrder"/> for
    /// the order of the values).</summary>
    internal static string Quality(string q)
    {
        // Any value outside the five known codes, null included, reads "Unknown", matching the
        // last QualityOrder entry.
        switch ((q ?? "").Trim().ToUpperInvariant())
        {
            case "FULL": return "Full";
            case "PARTIAL": return "Partial";
            case "SESSION_FOOTPRINT": return "Session footprint";
            case "SERVER_ONLY": return "Server only";
            case "METADATA_ONLY": return "Metadata only";
            default: return "Unknown";
        }
    }

    internal static string QualityTip(string q)
    {
        switch ((q ?? "").Trim().ToUpperInvariant())
        {
            case "FULL": return "Start and end seen, processor, memory and disk measured for nearly all of the run.";
            case "PARTIAL": return "Measured, but part of it is missing: the run was not followed to the end, or not all of its processes.";
            case "SESSION_FOOTPRINT": return "The agent app and its helper processes for the whole session, never counted in a single command.";
            case "SERVER_ONLY": return "Only the times and events the GalsaTra server saw.";
            case "METADATA_ONLY": return "It is known that this work happened and what kind it was; its duration and resources are not.";
            default: return "How well this was measured could not be determined.";
        }
    }

    /// <summary>The plain outcome label.  Exit code is detail for a failure and
    /// is never shown on its own.</summary>
    internal static string Outcome(string status, string resultStatus, int? exitCode)
    {
        // Status wins, and ResultStatus is used only when Status is blank. Example: status "",
        // result "failed", exit 2 gives "Failed (exit 2)". Exit 0 or no exit code gives plain
        // "Failed", and an exit code never changes any other outcome.
        var s = (status ?? "").Trim().ToUpperInvariant();
        if (s.Length == 0) s = (resultStatus ?? "").Trim().ToUpperInvariant();
        switch (s)
        {
            case "SUCCEEDED": return "Succeeded";
            case "FAILED":
                return exitCode.HasValue && exitCode.Value != 0
                    ? "Failed (exit " + exitCode.Value.ToString(Inv) + ")"
                    : "Failed";
            case "CANCELLED": return "Cancelled";
            case "ABORTED": return "Aborted";
            case "RUNNING": return "Running";
            case "CREATED": return "Starting";
            default: return "Outcome unknown";
        }
    }

    /// <summary>A recipe id as a readout; empty or UNKNOWN reads as
    /// unclassified work.</summary>
    internal static string Recipe(string id)
    {
        var t = (id ?? "").Trim();
        // Blank and UNKNOWN in any case read as unclassified; any other id is shown trimmed with
        // no further mapping.
        if (t.Length == 0 || string.Equals(t, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return "Unclassified work";
        return t;
    }

    internal static string Confidence(string c)
    {
        switch ((c ?? "").Trim().ToUpperInvariant())
        {
            case "HIGH": return "High";
            case "MEDIUM": return "Medium";
            case "LOW": return "Low";
            default: return "Unknown";
        }
    }

    // ── Numeric/time formatting ──────────────────────────────────────────

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Count(long n)
    {
        // Groups with commas and never shows decimals: 1234567 gives "1,234,567".
        return n.ToString("#,0", Inv);
    }

    // Rounded to a whole number and grouped on a thousands separator, the
    // same rule as the integer overload.
    internal static string Count(double n)
    {
        // Math.Round uses its default banker's rounding here, so 2.5 gives "2" and 3.5 gives "4".
        return Math.Round(n).ToString("#,0", Inv);
    }

    /// <summary>ms → natural units, never a three-part clock
    /// (<c>3:08:29</c>):</summary>
    /// <remarks>
    /// <c>below 0.5 ms → "0 s"</c>; <c>below 1 s → "N ms"</c>, whole ms;
    /// <c>below 9.95 s → seconds with at most one decimal</c> (<c>1.2 s</c>);
    /// <c>below 60 s → whole seconds</c>, at least <c>10 s</c>;
    /// <c>below 1 h → "M min"</c>, plus seconds when not zero; otherwise
    /// "H h", plus minutes when not zero.
    /// </remarks>
    internal static string Duration(double ms)
    {
        // NaN and negative input are clamped to zero before the thresholds are applied.
        if (double.IsNaN(ms) || ms < 0) ms = 0;
        if (ms < 0.5) return "0 s";
        if (ms < 1000.0) return Math.Round(ms).ToString("0", Inv) + " ms";
        var s = ms / 1000.0;
        // Example: 1,234 ms is 1.234 s and reads "1.2 s". 4,000 ms reads "4 s" because "0.#" drops
        // a zero tenth.
        if (s < 9.95) return Math.Round(s, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv) + " s";
        if (s < 60.0)
        {
            // 9.95..10 s reads as 10 s.
            var ws = Math.Max(10.0, Math.Floor(s));
            return ws.ToString("0", Inv) + " s";
        }
        // From one minute up, fractional seconds are dropped, not rounded. 125,900 ms gives 125 s
        // and "2 min 5 s". 3,725,000 ms gives 1 h with 125 s left and reads "1 h 2 min", since
        // seconds are not shown at the hour scale.
        long total = (long)Math.Floor(s);
        if (total < 3600)
        {
            long m = total / 60;
            long rs = total % 60;
            return m.ToString(Inv) + " min" + (rs > 0 ? " " + rs.ToString(Inv) + " s" : "");
        }
        long h = total / 3600;
        long rm = (total % 3600) / 60;
        return h.ToString("#,0", Inv) + " h" + (rm > 0 ? " " + rm.ToString(Inv) + " min" : "");
    }

    /// <summary>
    /// Scales seconds to milliseconds, so Duration's thresholds apply unchanged.
    /// </summary>
    internal static string Seconds(double seconds)
    {
        return Duration(seconds * 1000.0);
    }

    /// <summary>
    /// Follows Decimal's magnitude rule: 42.25 gives "42.3 core-seconds", or "42.3 core-s" in the
    /// short form.
    /// </summary>
    internal static string CoreSeconds(double cs, bool shortForm = false)
    {
        return Decimal(cs) + (shortForm ? " core-s" : " core-seconds");
    }

    /// <summary>Readout value by magnitude (never a fixed decimal count): &lt;10
    /// up to two decimals, &lt;1000 up to one decimal, ≥1000 whole with grouping.
    /// <c>0.25 → 0.25</c>, <c>1.75 → 1.75</c>, <c>42.25 → 42.3</c>,
    /// <c>1234.5 → 1,235</c>.</summary>
    internal static string Decimal(double v)
    {
        if (double.IsNaN(v) || v < 0) v = 0;
        // The cut-offs 9.995 and 999.95 are where rounding would reach 10 and 1000, so those
        // values move to the next band. For example, 999.96 reads "1,000" with grouping.
        if (v < 9.995) return Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.##", Inv);
        if (v < 999.95) return Math.Round(v, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv);
        return Math.Round(v, MidpointRounding.AwayFromZero).ToString("#,0", Inv);
    }

    internal static string Megabytes(double mb)
    {
        if (double.IsNaN(mb) || mb < 0) mb = 0;
        // From 1023.95 MB the value shows as GB with one decimal: 1023.96 is 0.99996 GB and reads
        // "1.0 GB", and 1536 reads "1.5 GB". Below 9.95 MB one decimal is kept, as in "3.5 MB".
        // From 9.95 the value shows in whole megabytes, so 9.96 reads "10 MB".
        if (mb >= 1023.95) return Math.Round(mb / 1024.0, 1, MidpointRounding.AwayFromZero).ToString("#,0.0", Inv) + " GB";
        if (mb < 9.95) return Math.Round(mb, 1, MidpointRounding.AwayFromZero).ToString("0.#", Inv) + " MB";
        return Math.Round(mb, MidpointRounding.AwayFromZero).ToString("0", Inv) + " MB";
    }

    /// <summary>Disk/network bytes as binary units (KB/MB/GB = 1024-based).
    /// Sub-KB is whole bytes; KB rounds UP to the next whole KB so a small
    /// figure never displays "0"; MB/GB keep one decimal, GB grouped.</summary>
    internal static string Bytes(double b)
    {
        if (double.IsNaN(b) || b < 0) b = 0;
        // Example: 1,000 B reads "1000 B", 1,025 B reads "2 KB" because KB rounds up, and
        // 1,572,864 B reads "1.5 MB".
        if (b < 1024.0) return Math.Round(b).ToString("0", Inv) + " B";
        if (b < 1048576.0) return Math.Ceiling(b / 1024.0).ToString("0", Inv) + " KB";
        if (b < 1073741824.0) return (b / 1048576.0).ToString("0.0", Inv) + " MB";
        return (b / 1073741824.0).ToString("#,0.0", Inv) + " GB";
    }

    /// <summary>A server-supplied percent, at most one decimal place.</summary>
    internal static string Percent(double p)
    {
        if (double.IsNaN(p) || p < 0) p = 0;
        // Rounds to tenths with Math.Round's default banker's rounding, and "0.#" drops a zero
        // tenth: 12.34 gives "12.3%" and 50 gives "50%".
        var rounded = Math.Round(p * 10.0) / 10.0;
        return rounded.ToString("0.#", Inv) + "%";
    }

    internal static string MachinePercent(double p)
    {
        // Labels the figure as a share of all cores, as MachinePercentTip explains: 25 reads "25%
        // of the whole machine".
        return Percent(p) + " of the whole machine";
    }

    /// <summary>Short absolute form: this year → "d MMM, HH:mm";
    /// another year → "d MMM yyyy, HH:mm".</summary>
    internal static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
    {
        // DateTime.MinValue, the default of WorkUnit's StartedUtc and EndedUtc, yields "". The
        // year test compares both times after conversion to the given zone.
        if (utc == DateTime.MinValue) return "";
        DateTime l = ActivityFeed.Local(utc, zone), n = ActivityFeed.Local(nowUtc, zone);
        return l.ToString(l.Year == n.Year ? "d MMM, HH:mm" : "d MMM yyyy, HH:mm", ActivityFeed.En);
    }

    internal static string Day(DateTime utc, TimeZoneInfo zone)
    {
        if (utc == DateTime.MinValue) return "";
        return ActivityFeed.Local(utc, zone).ToString("d MMM yyyy", ActivityFeed.En);
    }

    // Binds a number to its unit with a non-breaking space: "48\u00A0ms".
    private static readonly Regex UnitGlue = new Regex(@"(\d) (?=(ms|s|min|h|B|KB|MB|GB|core-seconds|core-s|runs?|times?|activities|events|work units|full)\b)");

    internal static string KeepUnits(string s)
    {
        return UnitGlue.Replace(s ?? "", "$1\u00A0");
    }

    internal static string Join(IEnumerable<string> parts)
    {
        // Null and empty parts are skipped, so no doubled separators appear: "1 s", "", "2 MB"
        // gives "1 s · 2 MB".
        var kept = new List<string>();
        foreach (var p in parts) if (!string.IsNullOrEmpty(p)) kept.Add(p);
        return string.Join(" · ", kept);
    }

    /// <summary>
    /// Coverage values from FULL down to UNKNOWN. UNKNOWN stands for every code Quality does not
    /// recognise.
    /// </summary>
    internal static readonly string[] QualityOrder = new string[] { "FULL", "PARTIAL", "SESSION_FOOTPRINT", "SERVER_ONLY", "METADATA_ONLY", "UNKNOWN" };
}

/// <summary>One work unit as parsed from the server payload: every metric
/// nullable, null meaning not measured.  Pure data.</summary>
internal sealed class WorkUnit
{
    public string Id = "";
    // What kind of work this is and how it was executed.
    public string RecipeId = "";
    public string RecipeFamily = "";
    public string ExecutionMode = "";
    public System.Nullable<double> WallTimeMs;
    public System.Nullable<double> ExecutionMs;
    public System.Nullable<double> RemoteWaitMs;
    public System.Nullable<double> HumanWaitMs;
    public System.Nullable<double> CpuTotalTimeMs;
    public System.Nullable<double> CpuCoreSeconds;
    public System.Nullable<double> AverageCpuPercentMachine;
    public System.Nullable<double> PeakCpuPercentMachine;
    public System.Nullable<double> PeakTreeWorkingSetMb;
    public System.Nullable<double> RamMbSeconds;
    public System.Nullable<double> DiskReadBytes;
    public System.Nullable<double> DiskWriteBytes;
    public System.Nullable<double> NetworkInBytes;
    public System.Nullable<double> NetworkOutBytes;
    public System.Nullable<double> MinimumAvailableRamMb;
    public System.Nullable<double> SecondsAvailableRamBelow4Gb;
    public System.Nullable<double> SecondsSystemCpuAbove80;
    public System.Nullable<int> ExitCode;
    public System.Nullable<bool> MeasuredOnThisInstallation;
    public string Status = "";
    public string Quality = "";
    public string ResultStatus = "";
    public string MeasuredOn = "";
    /// <summary>
    /// MinValue marks an unset time, which When and Day render as "".
    /// </summary>
    public DateTime StartedUtc = DateTime.MinValue;
    public DateTime EndedUtc = DateTime.MinValue;
    /// <summary>field → closed UNKNOWN reason code, as the producer recorded
    /// it.</summary>
    public readonly Dictionary<string, string> UnknownReasons = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The reason a field is unknown, as the producer recorded it, or
    /// "" when none was recorded.  The bare field name is looked up first,
    /// then "phases.&lt;field&gt;".</summary>
    internal string ReasonCode(string field)
    {
        // The lookup is ordinal and case-sensitive. A null or empty field, or one with no entry,
        // gives "", which Reason shows as "Not recorded". For field "x", an entry under "x" wins
        // over one under "phases.x", and a stored null also comes back as "".
        string raw;
        if (!string.IsNullOrEmpty(field) && UnknownReasons.TryGetValue(field, out raw))
            return raw ?? "";
        if (!string.IsNullOrEmpty(field) && UnknownReasons.TryGetValue("phases." + field, out raw))
            return raw ?? "";
        return "";
    }

    internal bool IsFootprint
    {
        // Either a SESSION_FOOTPRINT quality or an AGENT_SESSION_FOOTPRINT execution mode,
        // compared without case, is enough for a unit to count.
        get { return string.Equals(Quality, "SESSION_FOOTPRINT", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(ExecutionMode, "AGENT_SESSION_FOOTPRINT", StringComparison.OrdinalIgnoreCase); }
    }
}
