/*
 * Reads and writes this computer's coworking choices as strings under one key path: pause, the two
 * providers, the hours window, the number of tasks at once and a list of projects switched off.
 * When a store is given they go through it; otherwise they go into an ordinal in-memory
 * dictionary. Every getter re-reads and validates the stored string, so a missing or unknown value
 * falls back to that setting's default instead of failing. Every setter normalises its value,
 * writes it and then raises the static Changed event. The worker asks the provider, project and
 * time methods before accepting a task, and ForApp builds the store from the app's data folder
 * when the core is loaded.
 */
using System.Linq;
using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// Account &gt; General: what this computer is willing to do for other people's agents.
/// It lets you PAUSE, choose WHICH providers this computer will use, WHEN, and how many
/// tasks at the same time. Choices are kept in the settings store, or in memory when
/// there is none.
/// </summary>
public sealed class AgentCapacityOption : IAgentCapacityPolicy
{
    /// <summary>Raised after any choice is saved.</summary>
    public static event System.Action? Changed;

    /// <summary>
    /// The only allowed concurrency values. Both the getter and the setter of MaxConcurrentTasks
    /// turn anything else into 1, and the row builds its dropdown from this array.
    /// </summary>
    public static readonly int[] TaskChoices = { 1, 2, 3 };

    private readonly ISettingsStore? _store;
    /// <summary>
    /// Used only when _store is null, and keyed ordinally so setting names must match exactly.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, string> _mem
        = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);

    /// <summary>Optional project switch; when set it decides whether a project is enabled.</summary>
    public System.Func<string, bool>? ProjectSwitch;

    public AgentCapacityOption(ISettingsStore? store)
    {
        _store = store;
    }

    private string? Get(string name)
    {
        // Store read errors come back as null, which every caller turns into that setting's
        // default.
        if (_store is null) { return _mem.TryGetValue(name, out var v) ? v : null; }
        try { return _store.GetString(KeyPath, name); }
        catch { return null; }
    }

    private void Set(string name, string? value)
    {
        // A failed store write is ignored here. Callers that need to know read the value back
        // afterwards, as the row's Save does.
        if (_store is null) { _mem[name] = value!; }
        else { try { _store.SetString(KeyPath, name, value); } catch { /* read back below */ } }
        // Changed fires even when the write failed. Because it is static, it reaches the listeners
        // of every instance.
        try { Changed?.Invoke(); } catch { /* a screen that cannot react must not undo the save */ }
    }

    public const string Title = "Coworking";
    public const string KeyPath = "AgentCapacity";
    public const string PausedName = "paused";
    public const string ClaudeName = "claude_code";
    public const string CodexName = "codex";
    public const string HoursName = "hours";
    public const string TasksName = "max_tasks";
    public const string ProjectsOffName = "projects_off";
    public const string HoursAny = "any";
    public const string HoursWork = "working";
    public const string HoursOutside = "outside";

    /// <summary>
    /// Only the exact strings "1" and "0" count. Anything else, including null from a failed read,
    /// gives byDefault.
    /// </summary>
    private static bool Flag(string? stored, bool byDefault)
        => stored == "1" ? true : stored == "0" ? false : byDefault;

    /// <summary>
    /// Example: stored "3" parses to 3, which is in {1,2,3}, so the result is 3; stored "5" or
    /// "abc" gives byDefault.
    /// </summary>
    private static int Pick(string? stored, int[] allowed, int byDefault)
        => int.TryParse(stored, System.Globalization.NumberStyles.Integer,
               System.Globalization.CultureInfo.InvariantCulture, out var n)
           && System.Array.IndexOf(allowed, n) >= 0
            ? n
            : byDefault;

    public bool Paused
    {
        get => Flag(Get(PausedName), false);
        set => Set(PausedName, value ? "1" : "0");
    }

    public bool ClaudeEnabled
    {
        // Both providers default to enabled when nothing is stored, while pause defaults to off.
        get => Flag(Get(ClaudeName), true);
        set => Set(ClaudeName, value ? "1" : "0");
    }

    public bool CodexEnabled
    {
        get => Flag(Get(CodexName), true);
        set => Set(CodexName, value ? "1" : "0");
    }

    public string HoursKey
    {
        get
        {
            var stored = Get(HoursName);
            // Anything other than the two named windows, including null, reads as HoursAny.
            return stored == HoursWork || stored == HoursOutside ? stored : HoursAny;
        }
        // The setter normalises the same way, so an unknown key is stored as HoursAny.
        set => Set(HoursName, value == HoursWork || value == HoursOutside ? value : HoursAny);
    }

    public int MaxConcurrentTasks
    {
        get => Pick(Get(TasksName), TaskChoices, 1);
        // Example: setting 4 stores "1", and setting 2 stores "2".
        set => Set(TasksName, (System.Array.IndexOf(TaskChoices, value) >= 0 ? value : 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>IAgentCapacityPolicy: the worker asks this before accepting a task.</summary>
    public bool ProviderEnabled(string provider)
    {
        // Provider ids are compared case-sensitively. Any other id, including null, is refused.
        if (provider == "CLAUDE_CODE") { return ClaudeEnabled; }
        if (provider == "CODEX") { return CodexEnabled; }
        return false;
    }

    /// <summary>Stored as the project ids whose switch is OFF, comma-joined, so a new
    /// project defaults to "on".</summary>
    public string[] ProjectsOff
        => (Get(ProjectsOffName) ?? "").Split(',')
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

    public void SetProjectEnabled(string projectId, bool on)
    {
        // Every existing copy of the id is dropped first, so repeated calls never duplicate it.
        // Turning a project off then appends it exactly once.
        var rest = ProjectsOff.Where(x => x != projectId).ToList();
        if (!on) { rest.Add(projectId); }
        // An empty list is stored as an empty string, which ProjectsOff reads back as no ids.
        Set(ProjectsOffName, string.Join(",", rest));
    }

    /// <summary>False when this project's switch is off. Without a project switch the
    /// stored list of switched-off projects decides; a switch that fails counts as off.</summary>
    public bool ProjectEnabled(string projectId)
    {
        // A null id is looked up as the empty string, which ProjectsOff never contains, so it
        // counts as enabled.
        if (ProjectSwitch is null) { return System.Array.IndexOf(ProjectsOff, projectId ?? "") < 0; }
        // When a switch is set, the stored off list is ignored entirely.
        try { return ProjectSwitch(projectId); } catch { return false; }
    }

    /// <summary>IAgentCapacityPolicy: working hours are Monday to Friday, 09:00 to 18:00,
    /// on THIS computer's clock. Saturday and Sunday count as outside working hours.</summary>
    public bool AllowsTime(System.DateTime localNow) => HoursAllow(HoursKey, localNow);

    public static bool HoursAllow(string hoursKey, System.DateTime local)
    {
        // Example: Friday 17:59 counts as working hours; Friday 18:00 and Saturday 10:00 do not.
        var work = local.DayOfWeek != System.DayOfWeek.Saturday
                   && local.DayOfWeek != System.DayOfWeek.Sunday
                   && local.Hour >= 9 && local.Hour < 18;
        // HoursWork returns work and HoursOutside returns its negation. Any other key, such as
        // HoursAny, returns true because the first operand of the final expression is already
        // true.
        return hoursKey == HoursWork ? work : hoursKey != HoursOutside || !work;
    }

    public static AgentCapacityOption ForApp()
    {
        try
        {
            // Any failure reaching the data folder or opening the file falls back to an in-memory
            // option, whose choices last only as long as that instance.
            if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
            {
                return new AgentCapacityOption(
                    new JsonSettingsStore(System.IO.Path.Combine(CoreBoot.DataDir, "settings.json")));
            }
        }
        catch { /* display side */ }
        return new AgentCapacityOption(null);
    }
}

/// <summary>The screen rows as plain, testable texts.</summary>
public static class AgentCapacityTexts
{
    public const string SectionText =
        "Colleagues' agents can propose a task of a project to this computer when Coworking "
        + "on this project is on (it is off by default). Nothing starts by itself: it runs only "
        + "when you press Start on the Coworking page. Pause it here at any time.";

    public const string PauseTitle = "Pause coworking";
    public const string PauseHelp =
        "No new task is proposed to this computer until you turn this off. A task already "
        + "running keeps going: cancel it below.";

    public const string RunningLabel = "Running on this computer";
    public const string NothingRunning = "No task is running here.";
    public const string Cancel = "Cancel";

    public const string ProvidersLabel = "Providers on this computer";
    public const string UseClaude = "Use Claude Code";
    public const string UseCodex = "Use Codex";

    public const string BillingLabel = "Billing";
    public const string BillingText =
        "Tasks run with your own Claude Code or Codex sign-in and subscription on this computer. "
        + "GalsaTra never reads, stores or sends your sign-in.";

    public const string WhenLabel = "When";
    public const string AnyTime = "Any time";
    public const string WorkingHours = "Working hours (09:00-18:00, Monday to Friday)";
    public const string OutsideHours = "Outside working hours";
    public const string TasksLabel = "Tasks at the same time";
    public const string SaveFailed =
        "The choice could not be saved: GalsaTra's data folder cannot be written now. Try again.";

    /// <summary>
    /// A null provider gives an empty line. Example: a found provider with no version reads
    /// "&lt;name&gt;: found, version not read"; a missing one adds its reason in parentheses only
    /// when there is one.
    /// </summary>
    public static string ProviderLine(DetectedProvider p) => p is null
        ? ""
        : p.DisplayName + (p.Found
            ? ": found" + (string.IsNullOrEmpty(p.Version) ? ", version not read" : ", " + p.Version)
            : ": not found" + (string.IsNullOrEmpty(p.Reason) ? "" : " (" + p.Reason + ")"));
}

/// <summary>What the pane shows of a task already running HERE. Plain so a test pane can
/// be built from a list.</summary>
public sealed class RunningCoworkingTask
{
    /// <summary>
    /// TaskId is what the cancel callback receives. The pane shows Title, falling back to TaskId
    /// when Title is null.
    /// </summary>
    public string? TaskId;
    public string? Title;
    public string? RequestedBy;
}
