/*
 * Holds two on/off preferences and stores each one as the string "1" or "0" under a single
 * settings key. When no store is given, the values are kept in fields in memory instead. Each
 * getter goes through Read, which maps the stored string via Effective, and each setter goes
 * through Write. ForApp chooses the backing: a settings.json store in the core's data directory
 * once the core is loaded, otherwise a memory-only instance whose values are lost with it.
 */
using GalsaTra.App.Areas.Devices;
using GalsaTra.Core.Settings;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// User preference: measure work units (on by default), and optionally the broader
/// agent-session footprint (off by default).
///
/// Stored under the "Workload" settings key as "1" or "0"; without a store the values live in memory.
/// </summary>
public sealed class WorkloadDiagnosticsOption
{
    public const string Title = "Performance diagnostics";
    public const string WorkUnitsTitle = "Measure GalsaTra work units";
    public const string WorkUnitsHelp =
        "Measures how much CPU, memory and disk the commands run by agents in a GalsaTra session" +
        " use, to find work that could later be shared with other computers. Prompts, file" +
        " contents, command lines and passwords are never collected.";
    public const string FootprintTitle = "Measure broader agent-session footprint";
    public const string FootprintHelp = "Also measures the agent app itself and its helper processes" +
        " for the whole session. Off unless you turn it on.";
    public const string NotSupportedHelp = "Not available on this operating system in this version.";

    public const string KeyPath = "Workload";
    public const string WorkUnitsName = "measure_work_units";
    public const string FootprintName = "measure_session_footprint";

    readonly ISettingsStore? _store;
    /// <summary>
    /// Memory-only values, which start at the same defaults the getters use; they are ignored
    /// whenever a store is present.
    /// </summary>
    bool _memWorkUnits = true, _memFootprint;

    public WorkloadDiagnosticsOption(ISettingsStore? store) => _store = store;

    /// <summary>Offered only on Windows and macOS.</summary>
    public static bool Supported => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

    public bool MeasureWorkUnits
    {
        get => Read(WorkUnitsName, byDefault: true, ref _memWorkUnits);
        set => Write(WorkUnitsName, value, ref _memWorkUnits);
    }
    public bool MeasureSessionFootprint
    {
        get => Read(FootprintName, byDefault: false, ref _memFootprint);
        set => Write(FootprintName, value, ref _memFootprint);
    }

    /// <summary>
    /// Only the exact strings "1" and "0" count, so null, "true" or " 1" all give byDefault, and a
    /// missing entry yields the default.
    /// </summary>
    public static bool Effective(string? stored, bool byDefault)
        => string.Equals(stored, "1", StringComparison.Ordinal) ? true
         : string.Equals(stored, "0", StringComparison.Ordinal) ? false : byDefault;

    bool Read(string name, bool byDefault, ref bool mem)
    {
        if (_store is null) return mem;
        // If reading from the store throws, Read returns the default, not the last value written.
        try { return Effective(_store.GetString(KeyPath, name), byDefault); } catch { return byDefault; }
    }
    void Write(string name, bool value, ref bool mem)
    {
        if (_store is null) { mem = value; return; }
        // Write failures are swallowed, so a later read can still return the earlier stored value
        // or the default.
        try { _store.SetString(KeyPath, name, value ? "1" : "0"); } catch { /* best effort */ }
    }

    /// <summary>App-side option bound to the running core's settings file, or memory-only before boot.</summary>
    public static WorkloadDiagnosticsOption ForApp()
    {
        try
        {
            if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
                return new WorkloadDiagnosticsOption(new JsonSettingsStore(
                    System.IO.Path.Combine(CoreBoot.DataDir, "settings.json")));
        }
        catch { /* not booted */ }
        // Reached when the core isn't loaded, has no data directory, or opening the store threw.
        return new WorkloadDiagnosticsOption(null);
    }
}
