/*
 * Answers every backend request with the fixed reason in Why, so the screen shows why nothing
 * works. Loading fails as a faulted task carrying NotSupportedException; every other operation
 * returns a normal result holding the reason, with Ok left false. Changed never fires because its
 * accessors discard handlers, and existence checks find nothing. The optional members keep the
 * interface defaults.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Projects
{
    /// <summary>
    /// The state the app ships in while the Avalonia build is not wired to the GalsaTra core.
    /// It loads nothing and answers every request with the same reason.
    /// </summary>
    public sealed class UnwiredProjectsService : IProjectsService
    {
        public const string Why = "the Avalonia app is not connected to the GalsaTra core yet";

        /// <summary>
        /// A faulted task, so awaiting it throws NotSupportedException with Why as its message.
        /// </summary>
        static Task<T> Fail<T>() { return Task.FromException<T>(new NotSupportedException(Why)); }

        /// <summary>
        /// Handlers are dropped on subscribe, so nothing can ever be raised.
        /// </summary>
        public event Action Changed { add { } remove { } }
        public bool IsSignedIn { get { return false; } }
        public string BaseDir { get { return ""; } }

        /// <summary>
        /// The only member that fails by exception; the screen's error state shows Why.
        /// </summary>
        public Task<ProjectList> LoadAsync() { return Fail<ProjectList>(); }

        public Task<RefreshOutcome> RefreshFromCloudAsync()
        {
            // Answers Unreachable, not NotSignedIn, even though IsSignedIn is false.
            return Task.FromResult(new RefreshOutcome { Result = RefreshOutcome.Kind.Unreachable, Why = Why });
        }

        public Task<OperationResult> AcceptInviteAsync(string inviteId, string site)
        {
            return Task.FromResult(new OperationResult { Message = Why });
        }

        public Task<OperationResult> DeclineInviteAsync(string inviteId)
        {
            return Task.FromResult(new OperationResult { Message = Why });
        }

        public Task<OperationResult> RemoveProjectAsync(string site, bool asManager, IProgress<int> progress)
        {
            return Task.FromResult(new OperationResult { Message = Why });
        }

        public Task<OperationResult> LeaveProjectAsync(string site)
        {
            return Task.FromResult(new OperationResult { Message = Why });
        }

        public bool ProjectExists(string name) { return false; }

        public ExistingEntry FindExisting(string name) { return null; }

        public Task<string> TestHostingAsync(HostingDraft draft)
        {
            // Keeps the "ERR|<reason>" form the interface promises instead of throwing.
            return Task.FromResult("ERR|" + Why);
        }

        public Task<CreateOutcome> CreateProjectAsync(HostingDraft draft, bool overwriteConfirmed)
        {
            // Ok stays false, and the form shows Why under the title "Warning".
            return Task.FromResult(new CreateOutcome { ErrorTitle = "Warning", ErrorText = Why });
        }

        public Task<RemoteFolderListing> ListRemoteFoldersAsync(HostingDraft credentials, string path)
        {
            return Task.FromResult(new RemoteFolderListing { Error = Why });
        }
    }
}
