/*
 * Gathers small shared types: delegates for running a command-line tool and returning its text
 * output, and version strings. It also holds fixed user messages about project connections, plus
 * enums and string-constant code sets for agent verdicts, cloud drive detection, event levels,
 * file status, noise filtering, scheduler and watcher states, and workspace tabs. Meaning comes
 * from member order, which fixes each enum's default, and from the exact text of each code.
 */
namespace GalsaTra;

public static class CL
{
    public static string Dir;
}

/// <summary>
/// The int return and the out text are the only results handed back to the caller; compared with
/// CliRunner, this delegate takes one more argument, a config directory.
/// </summary>
public delegate int ClaudeCliRunner(string launcher, string args, string claudeConfigDir, out string output);

public delegate int CliRunner(string launcher, string args, out string output);

internal static class CoreVersion
{
    /// <summary>
    /// Informational begins with the same number text as Value, so the two must be changed
    /// together. Being constants, they are compiled into their users.
    /// </summary>
    internal const string Value = "13.2.50.10";
    internal const string Informational = "13.2.50.10 - GalsaTra control plane client, Avalonia app (Windows and macOS) on the shared core";
}

internal static class ConnectionsText
{
    /// <summary>
    /// Offline and NotLoaded both tell the user that nothing was changed. The two changed-by-others
    /// messages differ in that the hosting one says the user's edited fields were kept and asks for
    /// Save again.
    /// </summary>
    internal const string Offline = "Offline: the connections of this project are kept on the GalsaTra server, and changing them needs the server. Nothing was changed: try again when GalsaTra is online.";
    internal const string NotLoaded = "GalsaTra has not read the connections of this project from the server yet. Nothing was changed: try again in a moment.";
    internal const string ChangedByOthers = "Someone else changed the connections of this project in the meantime. GalsaTra reloaded them from the server: check the list and make your change again.";
    internal const string HostingChangedByOthers = "Someone else changed the connections of this project in the meantime. GalsaTra reloaded the hosting connection from the server and kept the fields you changed: check them and click Save again.";
    internal const string CannotEdit = "Only the project owner can see and change the connections of this project.";
}

internal enum AgentSeverity
{
    None,
    Light,
    Medium,
    Grave,
}

internal enum AgentVerdict
{
    Allow,
    Warn,
    Deny,
    Revoke,
    Ban,
}

/// <summary>
/// Each member except None has a constant of the same name in CloudDriveReasonCode. Its text is
/// cloud_drive_ followed by the lowercase name, for example GoogleDrive becomes
/// cloud_drive_googledrive.
/// </summary>
public enum CloudDriveProvider
{
    None,
    OneDrive,
    Dropbox,
    GoogleDrive,
    iCloud,
    Other,
}

public static class CloudDriveReasonCode
{
    public const string None = "";
    public const string OneDrive = "cloud_drive_onedrive";
    public const string Dropbox = "cloud_drive_dropbox";
    public const string GoogleDrive = "cloud_drive_googledrive";
    public const string iCloud = "cloud_drive_icloud";
    public const string Other = "cloud_drive_other";
}

/// <summary>
/// Levels rise from Debug (0) to Critical (4), so a threshold check such as level &gt;= Warn keeps
/// Warn, Error and Critical.
/// </summary>
public enum EventLevel
{
    Debug,
    Info,
    Warn,
    Error,
    Critical,
    // Added after Critical so the numbers above stay as documented: Notice is an audit-grade
    // note, Local an event that stays on this machine (SnLogCloudQueue never sends it).
    Notice,
    Local,
}

public enum FileStatus
{
    Synced,
    UpdateRequired,
    Available,
    ReservedByMe,
    ReservedByTeammate,
    Conflict,
    ReadOnlyProtected,
    Error,
}

/// <summary>
/// Keep is the zero value, so an unset action reads as Keep.
/// </summary>
public enum NoiseAction
{
    Keep,
    Ignore,
}

public static class NoisePatternCode
{
    public const string None = "";
    public const string OfficeLock = "office_lock_tilde_dollar";
    public const string OfficeTempWRL = "office_temp_wrl_prefix";
    public const string LibreOfficeLock = "libreoffice_lock";
    public const string VimSwap = "vim_swap";
    public const string EmacsLock = "emacs_lock";
    public const string EmacsAutoSave = "emacs_auto_save";
    public const string EditorBackupTilde = "editor_backup_tilde";
    public const string GeditTemp = "gedit_temp";
    public const string JetBrainsTemp = "jetbrains_temp";
    public const string TempSuffix = "temp_suffix";
    public const string IncompleteDl = "incomplete_download";
    public const string OsMetadata = "os_metadata";
}

internal enum PlanKind
{
    Planning,
    Environment,
}

internal enum QrEcc
{
    /// <summary>
    /// Values follow declaration order, M=0, L=1, H=2, Q=3, which is neither alphabetical nor any
    /// ranking shown here; anything that uses the numbers depends on this order.
    /// </summary>
    M,
    L,
    H,
    Q,
}

public static class ReconcileOutcome
{
    public const string StillBlocking = "still_blocking";
    public const string ResolvedAutoTargetGone = "resolved_auto_target_gone";
    public const string ResolvedAutoHashDiverged = "resolved_auto_hash_diverged";
    public const string DismissedStalePathOutside = "dismissed_stale_path_outside";
    public const string NeedsUserDecision = "needs_user_decision";
}

public enum ResolverMode
{
    FullSafe,
    FullSafePriorityAssist,
    SparseWithAudit,
    SparseAggressive,
}

public enum SchedulerStatus
{
    /// <summary>
    /// UnknownOrUnverified is the zero value, so a status never checked does not read as Alive.
    /// </summary>
    UnknownOrUnverified,
    Alive,
    Dead,
    CycleActive,
}

public enum SyncMode
{
    Normal,
    Conservative,
    Recovery,
    ReadOnlySafe,
}

public enum UserFacingUpdateState
{
    UpToDate,
    UpdateAvailable,
    Downloading,
    Installing,
    RestartRequired,
    UpdateError,
}

public enum WatcherHarvestReason
{
    Clean,
    Dirty,
    OverflowFallback,
    FirstInit,
    PeriodicForce,
    Offline,
}

public static class WatcherReasonCode
{
    /// <summary>
    /// Each constant is watcher_ followed by the snake-case form of the WatcherHarvestReason member
    /// of the same name, for example OverflowFallback becomes watcher_overflow_fallback.
    /// </summary>
    public const string Clean = "watcher_clean";
    public const string Dirty = "watcher_dirty";
    public const string OverflowFallback = "watcher_overflow_fallback";
    public const string FirstInit = "watcher_first_init";
    public const string PeriodicForce = "watcher_periodic_force";
    public const string Offline = "watcher_offline";
}

public enum WatcherState
{
    Clean,
    Degraded,
    Overflow,
    Offline,
}

internal enum WsTab
{
    /// <summary>
    /// Overview is the zero value, so an unset tab reads as Overview.
    /// </summary>
    Overview,
    Planning,
    Environment,
    Activity,
    Statistics,
    Collaborators,
    Connections,
    Settings,
    Syndication,
}
