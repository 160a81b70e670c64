/*
 * Defines what the projects screen needs from a backend, together with the result and form types
 * passed across it. Loading, refresh, invitations, remove and leave, the create flow (existence
 * check, hosting test, remote folder browsing, creation) and search all go through one interface.
 * Default members let an implementation skip the optional features: ExitNow answers null, the
 * three-argument accept drops its callback, code map export reports not available, visits are
 * ignored and search answers null. HostingDraft ties each stored judgment to the project name
 * current when it was made, so renaming the draft quietly discards them.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// What the Projects screen asks, kept behind one interface so the same screen runs on
    /// sample projects or on the real core.
    /// </summary>
    public interface IProjectsService
    {
        /// <summary>
        /// The shown implementations deliver failure as a faulted task rather than as a result
        /// object.
        /// </summary>
        Task<ProjectList> LoadAsync();

        /// <summary>Raised whenever the project list changes.</summary>
        event Action Changed;

        /// <summary>Whether an account is signed in.</summary>
        bool IsSignedIn { get; }

        /// <summary>
        /// The explicit pull-to-refresh: ask the server for the account's projects and
        /// report the counts - or that the server did not answer.
        /// </summary>
        Task<RefreshOutcome> RefreshFromCloudAsync();

        /// <summary>
        /// Both invitation calls report through OperationResult; Ok stays false unless the
        /// implementation sets it.
        /// </summary>
        Task<OperationResult> AcceptInviteAsync(string inviteId, string site);
        Task<OperationResult> DeclineInviteAsync(string inviteId);

        /// <summary>
        /// Ends a project's membership: a manager removes the whole project, a collaborator
        /// leaves it. <paramref name="progress"/> reports the percentage done.
        /// </summary>
        Task<OperationResult> RemoveProjectAsync(string site, bool asManager, IProgress<int> progress);

        /// <summary>What removing or leaving <paramref name="site"/> would do right now; null
        /// when the service cannot tell.</summary>
        ProjectExit? ExitNow(string site) { return null; }

        /// <summary>
        /// Separate from RemoveProjectAsync; the sample service marks the name removed without
        /// reporting progress.
        /// </summary>
        Task<OperationResult> LeaveProjectAsync(string site);

        /// <summary>True when a project of this name is already in the list.</summary>
        bool ProjectExists(string name);

        /// <summary>What is in the folder the name will use, or null when there is nothing
        /// to ask about.</summary>
        ExistingEntry FindExisting(string name);

        /// <summary>The folder every project's local folder lives under.</summary>
        string BaseDir { get; }

        /// <summary>Never throws: the answer is an <c>OK</c>/<c>ERR|&lt;reason&gt;</c> line.</summary>
        Task<string> TestHostingAsync(HostingDraft draft);

        /// <summary>
        /// overwriteConfirmed is passed separately from the draft's own OverwriteConfirmed, which
        /// is empty once the name changes.
        /// </summary>
        Task<CreateOutcome> CreateProjectAsync(HostingDraft draft, bool overwriteConfirmed);

        /// <summary>
        /// Failure comes back as Ok false with Error filled in, not as an exception.
        /// </summary>
        Task<RemoteFolderListing> ListRemoteFoldersAsync(HostingDraft credentials, string path);

        /// <summary>
        /// The default ignores the waiting callback and calls the two-argument overload, so
        /// implementations that do not override it never call waiting.
        /// </summary>
        Task<OperationResult> AcceptInviteAsync(string inviteId, string site, Action<string> waiting)
        {
            return AcceptInviteAsync(inviteId, site);
        }

        /// <summary>
        /// False by default, matching ExportCodeMapAsync's default, which always answers
        /// NotAvailable.
        /// </summary>
        bool CanExportCodeMap { get { return false; } }

        Task<CodeMapExportOutcome> ExportCodeMapAsync(string site, string path)
        {
            return Task.FromResult(CodeMapExportOutcome.NotAvailable(site));
        }

        /// <summary>
        /// A no-op by default; the sample service records each call in Visits.
        /// </summary>
        void NoteProjectVisit(string site, bool force) { }

        /// <summary>
        /// Null by default, the same answer the sample service gives to a query too short or too
        /// long, so callers must treat null as "no search run".
        /// </summary>
        Task<ProjectSearchResult> SearchAsync(string query)
        {
            return Task.FromResult<ProjectSearchResult>(null);
        }
    }

    /// <summary>
    /// Small result of a project operation, shown by the modal.
    /// </summary>
    public sealed class OperationResult
    {
        /// <summary>
        /// False by default, so a result built with only a Message, as UnwiredProjectsService
        /// builds them, reads as a failure.
        /// </summary>
        public bool Ok;
        public string Message = "";
        public string Title = "";

        public System.Collections.Generic.List<string> Failures = new System.Collections.Generic.List<string>();

        public Task<CreateOutcome> FollowUp;

        /// <summary>
        /// Ok with empty Message, Title and Failures.
        /// </summary>
        public static OperationResult Done() { return new OperationResult { Ok = true }; }
    }

    public sealed class CodeMapExportOutcome
    {
        public bool Ok;
        public string Title = "";
        public string Body = "";

        /// <summary>
        /// Ok stays false and the site name is put into the body text.
        /// </summary>
        public static CodeMapExportOutcome NotAvailable(string site)
        {
            return new CodeMapExportOutcome
            {
                Title = "Code map not exported",
                Body = "The code map of " + site + " cannot be exported here. Nothing was saved.",
            };
        }
    }

    /// <summary>
    /// What <see cref="IProjectsService.CreateProjectAsync"/> hands back to the form:
    /// the message to show (if any) and what to do after it.
    /// </summary>
    public sealed class CreateOutcome
    {
        public bool Ok;
        public string ProjectName = "";
        public string ErrorTitle = "";
        public string ErrorText = "";
        public Action AfterMessage;
        /// <summary>
        /// When set, the form asks this question; CreateQuestion.Next produces the outcome of going
        /// on, so questions can follow one another.
        /// </summary>
        public CreateQuestion Ask;

        public Task<string> ConnectionsNotSaved;

        /// <summary>
        /// True unless an implementation clears it.
        /// </summary>
        public bool OpenRules = true;
    }

    public sealed class CreateQuestion
    {
        public string Title = "";
        public string Text = "";
        public string Ok = "", Cancel = "", CancelStatus = "";
        public bool Danger;
        /// <summary>
        /// Returns the next outcome, which may itself carry another question.
        /// </summary>
        public Func<Task<CreateOutcome>> Next;
        public Action Declined;
    }

    /// <summary>What is already in a would-be project's folder.</summary>
    public sealed class ExistingEntry
    {
        public bool NotRegistered;
        public int SyncFiles;
        public int GalsatraFiles;
        public string Folder = "";
    }

    /// <summary>
    /// What the create form gathers.
    /// </summary>
    public sealed class HostingDraft
    {
        /// <summary>
        /// Defaults describe plain FTP on port 21 with the remote root "/".
        /// </summary>
        public string Name = "";
        public string LocalFolder = "";
        public string Protocol = "FTP";
        public string Encryption = "None";
        public string Host = "";
        public string User = "";
        public string Password = "";
        public string RemoteRoot = "/";
        public int Port = 21;

        /// <summary>Belongs to the project whose name was current when it was set; read
        /// under any other name it is empty.</summary>
        public string ServerPid
        {
            // Example: set while Name is "a.example.com", it reads back under "A.EXAMPLE.COM" but
            // reads "" once Name becomes "b.example.com".
            get { return Per(_pidFor) ? _pid : ""; }
            // Records the Name current at the moment of setting; a null value is stored as "".
            set { _pid = value ?? ""; _pidFor = Name ?? ""; }
        }

        string _pid = "";
        /// <summary>
        /// Null until first set, and Per rejects null, so ServerPid reads "" before any value is
        /// stored.
        /// </summary>
        string _pidFor;

        bool _ow;
        bool _rt;

        /// <summary>
        /// Reads true only while Name still equals, ignoring case, the name current when it was
        /// set.
        /// </summary>
        public bool OverwriteConfirmed
        {
            get { return _ow && Per(_owFor); }
            set { _ow = value; _owFor = Name ?? ""; }
        }

        public bool RestoreTried
        {
            get { return _rt && Per(_rtFor); }
            set { _rt = value; _rtFor = Name ?? ""; }
        }

        string _owFor;
        string _rtFor;

        /// <summary>
        /// Null under any name other than the one current when it was stored.
        /// </summary>
        internal ApiResponse ServerAddResponse
        {
            get { return Per(_respFor) ? _resp : null; }
            set { _resp = value; _respFor = Name ?? ""; }
        }

        ApiResponse _resp;
        string _respFor;

        /// <summary>
        /// Every judgment belongs to the project whose name was current when it was made,
        /// and only to it.
        /// </summary>
        bool Per(string n) { return n != null && string.Equals(n, Name ?? "", StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>One invitation as the screen needs it.</summary>
    public sealed class InviteItem
    {
        public string InviteId = "";
        public string SiteName = "";
        public string Inviter = "";
        public string ExpiresUtc = "";

        /// <summary>
        /// The first ten characters, the date part of an ISO timestamp; a shorter string comes back
        /// whole and an empty one stays empty.
        /// </summary>
        public string ExpiresShort
        {
            get { return string.IsNullOrEmpty(ExpiresUtc) ? "" : ExpiresUtc.Substring(0, Math.Min(10, ExpiresUtc.Length)); }
        }

        /// <summary>The inviter's display name; empty = the email is displayed raw.</summary>
        public string InviterName = "";
    }

    public sealed class RefreshOutcome
    {
        /// <summary>
        /// The shown services produce NotSignedIn, Reachable and Unreachable.
        /// </summary>
        public enum Kind
        {
            NotSignedIn,
            Reachable,
            Unreachable,
            Failed,
        }

        public Kind Result;
        public int CloudActiveCount;
        public int InviteCount;
        public int LocalCount;
        public string Why = "";
    }

    public sealed class RemoteFolderListing
    {
        /// <summary>
        /// Ok is false by default, so a listing built with only Error is a failure.
        /// </summary>
        public bool Ok;
        public System.Collections.Generic.List<string> Folders = new System.Collections.Generic.List<string>();
        public string Error = "";
    }
}
