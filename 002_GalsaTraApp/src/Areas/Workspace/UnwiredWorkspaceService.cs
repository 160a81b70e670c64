/*
 * Implements IWorkspaceService for a build without the core. Every method hands back an already
 * completed task through R, so nothing waits or reaches a server. Reads return Ok = false with
 * Error = NotWired, actions return OpResult.Fail(NotWired), and the remove and leave requests
 * return false. The database members return failure shapes that DatabaseRules reads as unverified,
 * never as a rejection. SetOpenSection and GetInsightsQuickAsync are not overridden, so the
 * interface defaults apply to them.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace GalsaTra.App.Areas.Workspace
{
    // Honest placeholder until the real IWorkspaceService is wired in. Every call
    // answers with Error = NotWired, so the page shows its normal error branches
    // instead of silence.
    internal sealed class UnwiredWorkspaceService : IWorkspaceService
    {
        internal const string NotWired = "This page is not connected to the GalsaTra core yet (Avalonia port in progress).";

        public string DefaultProject => "";
        public DateTime UtcNow => DateTime.UtcNow;
        public TimeZoneInfo Zone => TimeZoneInfo.Local;

        /// <summary>
        /// Wraps a value in a completed task; T is inferred from the argument.
        /// </summary>
        private static Task<T> R<T>(T v) => Task.FromResult(v);

        /// <summary>
        /// Site echoes the requested project, or "" for null, and Conn is set to Checking rather
        /// than a failed state.
        /// </summary>
        public Task<ProjectSummary> GetProjectAsync(string project)
            => R(new ProjectSummary { Ok = false, Error = NotWired, Site = project ?? "", Conn = ConnState.Checking });

        public Task<OpResult> MarkAllReadAsync(string project, string[] sections) => R(OpResult.Fail(NotWired));

        /// <summary>
        /// The one read that does not fail: the info text is the project name itself.
        /// </summary>
        public Task<string> GetProjectInfoTextAsync(string project) => R(project ?? "");
        public Task<BriefData> GetBriefAsync(string project) => R(new BriefData { Ok = false, Error = NotWired });
        public Task<OpResult> RegisterOnServerAsync(string project) => R(OpResult.Fail(NotWired));

        public Task<InsightsData> GetInsightsAsync(string project) => R(new InsightsData { Ok = false, Error = NotWired });
        public Task<MembersResult> GetMembersAsync(string project) => R(new MembersResult { Ok = false, Error = NotWired });
        public Task<OpResult> InviteManagerAsync(string project, string email) => R(OpResult.Fail(NotWired));
        public Task<OpResult> RevokeAccessAsync(string project, string userId) => R(OpResult.Fail(NotWired));
        public Task<OpResult> RevokeInviteAsync(string project, string inviteId) => R(OpResult.Fail(NotWired));

        public Task<ConnectionsData> GetConnectionsAsync(string project) => R(new ConnectionsData { Ok = false, Error = NotWired });
        /// <summary>
        /// HostingTest carries its message in Detail, not in an Error field.
        /// </summary>
        public Task<HostingTest> TestHostingAsync(string project, HostingInfo hosting, string password) => R(new HostingTest { Ok = false, Detail = NotWired });
        public Task<OpResult> SaveHostingAsync(string project, HostingInfo hosting, string password) => R(OpResult.Fail(NotWired));

        public Task<SettingsData> GetSettingsAsync(string project) => R(new SettingsData { Ok = false, Error = NotWired });
        public Task<OpResult> SetNotificationsAsync(string project, bool on) => R(OpResult.Fail(NotWired));
        public Task<OpResult> SetNotifyAsync(string project, string category, bool on) => R(OpResult.Fail(NotWired));
        public Task<bool> RequestRemoveProject(string project, Visual owner) => R(false);
        public Task<bool> RequestLeaveProject(string project, Visual owner) => R(false);

        public bool ManagesProject(string project) => true;
        public bool NotRegisteredOnServer(string project) => false;
        /// <summary>
        /// Unlike the interface default of null, this returns NotWired, which marks connection
        /// edits as blocked.
        /// </summary>
        public string ConnectionsEditBlockedReason(string project) => NotWired;

        /// <summary>
        /// PasswordFieldCue turns "VaultUnreachable" into "Could not check the GalsaTra vault".
        /// </summary>
        public Task<DbVaultField> DatabasePasswordFieldAsync(string project, DatabaseInfo db)
            => R(new DbVaultField { Where = "VaultUnreachable", Error = NotWired });

        /// <summary>
        /// Transport = true makes SaveFacts mark the test as transport, so ClassifySaveTest returns
        /// NotVerifiable, never Rejected.
        /// </summary>
        public Task<DbProbe> ProbeDatabaseAsync(string project, string host, string user, string password)
            => R(new DbProbe { Error = NotWired, Transport = true });

        /// <summary>
        /// The literal "transport" error is what SaveFacts's kept-vault branch reads as a transport
        /// failure.
        /// </summary>
        public Task<DbPing> PingDatabaseAsync(string project, string connectionId)
            => R(new DbPing { Error = "transport" });

        /// <summary>
        /// Reported through Blocked, not through Ok and Error as in the interface default.
        /// </summary>
        public Task<DbSaveOutcome> SaveDatabaseAsync(string project, DatabaseChange change, Action<string> status)
            => R(new DbSaveOutcome { Blocked = NotWired });
    }
}
