/*
 * Declares every call the workspace page makes on the GalsaTra core, each answering with a result
 * object. Members without a body must be implemented. Members with a body are default interface
 * members: an implementation may replace them, and they are reachable only through an
 * IWorkspaceService reference. Among the defaults, ProbeDatabaseAsync and PingDatabaseAsync answer
 * Null = true, which SaveFacts counts as a transport failure, so ClassifySaveTest can only say
 * NotVerifiable. The default SaveDatabaseAsync fails with Ok = false and an Error.
 * DbVaultField.Where carries the values that PasswordFieldCue maps to notes.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Workspace;

using System;

// The workspace's whole link to the GalsaTra core: the page stays presentation
// only, so every remote call and every cached read lives behind this interface.
// UnwiredWorkspaceService (in this folder) answers every call with an honest
// "not wired yet" error. Error is always the user-safe message or empty.
internal interface IWorkspaceService
{
    // The directory this install manages: "" = unset ("no project yet").
    string DefaultProject { get; }

    /// <summary>
    /// These give the clock and zone in the form that DatabaseRules.SubText and When take as nowUtc
    /// and z, so a service, not the machine, can decide them.
    /// </summary>
    DateTime UtcNow { get; }
    TimeZoneInfo Zone { get; }
    Task<ProjectSummary> GetProjectAsync(string project);

    Task<OpResult> MarkAllReadAsync(string project, string[] sections);

    Task<string> GetProjectInfoTextAsync(string project);

    Task<BriefData> GetBriefAsync(string project);

    Task<OpResult> RegisterOnServerAsync(string project);

    Task<InsightsData> GetInsightsAsync(string project);

    Task<MembersResult> GetMembersAsync(string project);

    Task<OpResult> InviteManagerAsync(string project, string email);

    Task<OpResult> RevokeAccessAsync(string project, string userId);

    Task<OpResult> RevokeInviteAsync(string project, string inviteId);

    Task<ConnectionsData> GetConnectionsAsync(string project);

    /// <summary>
    /// The hosting password travels as its own argument beside HostingInfo, for both the test and
    /// the save.
    /// </summary>
    Task<HostingTest> TestHostingAsync(string project, HostingInfo hosting, string password);

    Task<OpResult> SaveHostingAsync(string project, HostingInfo hosting, string password);

    Task<SettingsData> GetSettingsAsync(string project);

    Task<OpResult> SetNotificationsAsync(string project, bool on);

    Task<OpResult> SetNotifyAsync(string project, string category, bool on);

    // Remembers which section the page had open; the default does nothing.
    public void SetOpenSection(string project, string section)
    {
    }

    // A quick insights read ahead of the full one; null by default (nothing known).
    public Task<InsightsData> GetInsightsQuickAsync(string project)
        => Task.FromResult<InsightsData>(null);

    // Whether the user may manage the project. Defaulted true for a service
    // without the management gate.
    public bool ManagesProject(string project) => true;

    // Whether the open project's folder has no site yet. False until known.
    public bool NotRegisteredOnServer(string project) => false;

    // Why the open project's connections cannot be saved right now (null = can).
    public string ConnectionsEditBlockedReason(string project) => null;

    // The state of a database row's saved password in the GalsaTra vault.
    public Task<DbVaultField> DatabasePasswordFieldAsync(string project, DatabaseInfo db)
        => Task.FromResult<DbVaultField>(new DbVaultField());

    // The dialog's "Test the connection" probe.
    public Task<DbProbe> ProbeDatabaseAsync(string project, string host, string user, string password)
        => Task.FromResult<DbProbe>(new DbProbe { Null = true });

    // The agent-side half: a ping of the saved connection.
    public Task<DbPing> PingDatabaseAsync(string project, string connectionId)
        => Task.FromResult<DbPing>(new DbPing { Null = true });

    // Save the connection list. `status` is the page's pulse line, so the caller
    // can say what is happening during a long probe.
    public Task<DbSaveOutcome> SaveDatabaseAsync(string project, DatabaseChange change, Action<string> status)
        => Task.FromResult<DbSaveOutcome>(new DbSaveOutcome
            { Ok = false, Error = "This page is not connected to the GalsaTra core yet (Avalonia port in progress)." });

    /// <summary>
    /// These two have no default, so every implementation must supply them; UnwiredWorkspaceService
    /// answers false.
    /// </summary>
    public Task<bool> RequestRemoveProject(string project, Visual owner);

    public Task<bool> RequestLeaveProject(string project, Visual owner);
}
