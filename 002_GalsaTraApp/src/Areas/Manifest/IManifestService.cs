/*
 * Declares the async operations the History screen uses on the shared manifest: listing, writing
 * and voting on plan items, checking a proposal's text, and answering suggestions and dismissed
 * items by project and section. The two members with bodies are defaults an implementation may
 * keep. PeekListAsync answers null, meaning nothing cached, and RetiredRulesAsync answers the way
 * a server without that listing would, with OldServer set.
 */
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

// The contract between the History screen and the shared manifest (plan-47's
// plan.matches) behind plan-46's Core seam. Not UI code - the seam is the
// `coreApi` wire (docs/core/Core-API-Contracts.md, Capability Matrix 2026-07).
internal interface IManifestService
{
    bool SignedIn { get; }
    Task<PlanListResult> ListAsync(string project, PlanKind kind);
    Task<PlanWriteResult> WriteAsync(string body);
    Task<PlanVoteResult> VoteAsync(string body);

    // plan-74: the assistant's non-blocking confirmation for the open
    // proposal (member-visible by contract).
    Task<PlanCheckResult> CheckAsync(string project, PlanKind kind, string text, string excludeId, string scope);

    // plan-85: the project's suggestions, and the ways a person answers one:
    // a new suggestion can arrive between a fetch and the answer, so nobody
    // answers from a list they are looking at (SuggestionService).
    Task<SuggestionList> SuggestionsAsync(string project, string section, bool refresh);
    Task<SuggestionList> DismissSuggestionAsync(string project, string section, string id, string reason);
    /// <summary>
    /// Accepting takes the id of the item created from the suggestion and returns no result.
    /// </summary>
    Task AcceptSuggestionAsync(string project, string section, string id, string createdItemId);
    Task<DismissedList> DismissedAsync(string project, string section);
    Task<DismissedWrite> RestoreDismissedAsync(string project, string section, string id);
    Task<DismissedWrite> DeleteDismissedAsync(string project, string section, string id);

    // plan-91: what the session already holds, for painting before the
    // network answers. The interface default holds nothing, for the services
    // that keep no such cache.
    Task<PlanListResult> PeekListAsync(string project, PlanKind kind)
        => Task.FromResult<PlanListResult>(null);

    // The project's removed rules; a service without the listing answers as
    // an older server would.
    Task<RetiredRulesList> RetiredRulesAsync(string project)
        => Task.FromResult(new RetiredRulesList
        {
            OldServer = true,
            Error = "This GalsaTra server does not list removed rules yet.",
        });
}
