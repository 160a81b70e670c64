/*
 * Declares the synchronous calls for listing, accepting, dismissing and restoring suggestions, per
 * site.
 */
namespace GalsaTra.App.Areas.Syndication;

public interface ISuggestionsService
{
    ChatModel.SuggestionList List(string site);
    ChatModel.WriteResult Dismiss(string site, string id, string reason);
    /// <summary>
    /// Accepting ties the suggestion to a questionId.
    /// </summary>
    ChatModel.WriteResult Accept(string site, string id, string questionId);
    ChatModel.DismissedList Dismissed(string site, string section);
    ChatModel.WriteResult Restore(string site, string section, string id);
    ChatModel.WriteResult DeleteDismissed(string site, string section, string id);
}
