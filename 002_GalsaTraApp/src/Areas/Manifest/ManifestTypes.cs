/*
 * Names the Manifest area uses for the core's plan and suggestion types. The plan items, lists,
 * write, vote and check results and the edit inputs are the nested types of ProjectPlanClient; a
 * suggestion, its evidence and the suggestion list those of SuggestClient; a dismissed suggestion,
 * their list and the answer to restoring or deleting one are the Chats page's ChatModel types. The
 * area reads and builds them under its own names, which these aliases give.
 */
global using PlanItem = GalsaTra.ProjectPlanClient.Item;
global using PlanListResult = GalsaTra.ProjectPlanClient.ListResult;
global using PlanWriteResult = GalsaTra.ProjectPlanClient.WriteResult;
global using PlanPerson = GalsaTra.ProjectPlanClient.Person;
global using PlanVotes = GalsaTra.ProjectPlanClient.Votes;
global using PlanVoteResult = GalsaTra.ProjectPlanClient.VoteResult;
global using PlanRelated = GalsaTra.ProjectPlanClient.Related;
global using PlanCheckResult = GalsaTra.ProjectPlanClient.CheckResult;
global using PlanInput = GalsaTra.ProjectPlanClient.PlanInput;
global using RuleInput = GalsaTra.ProjectPlanClient.RuleInput;
global using PlanSuggestion = GalsaTra.SuggestClient.Suggestion;
global using SuggestionEvidence = GalsaTra.SuggestClient.Evidence;
global using SuggestionList = GalsaTra.SuggestClient.ListResult;
global using DismissedSuggestion = GalsaTra.App.Areas.Syndication.ChatModel.DismissedItem;
global using DismissedList = GalsaTra.App.Areas.Syndication.ChatModel.DismissedList;
global using DismissedWrite = GalsaTra.App.Areas.Syndication.ChatModel.WriteResult;

namespace GalsaTra.App.Areas.Manifest
{
    internal static class PlanItemCopy
    {
        /// <summary>A copy whose lists and votes are its own, so a caller can change it without
        /// touching the original. (A record may not declare a member named Clone itself.)</summary>
        internal static PlanItem Clone(this PlanItem it) => it with
        {
            Incompatible = new System.Collections.Generic.List<string>(it.Incompatible),
            DoNot = new System.Collections.Generic.List<string>(it.DoNot),
            Paths = new System.Collections.Generic.List<string>(it.Paths),
            Evidence = new System.Collections.Generic.List<string>(it.Evidence),
            Dependencies = new System.Collections.Generic.List<string>(it.Dependencies),
            Areas = new System.Collections.Generic.List<string>(it.Areas),
            Votes = it.Votes?.Clone(),
        };
    }
}
