/*
 * Declares how conversations resolve codes to targets and ask the host to open a question or a
 * filter.
 */
namespace GalsaTra.App.Areas.Syndication;

public interface IConversationCodes
{
    /// <summary>
    /// Many codes are resolved in one call, and the result is keyed by code.
    /// </summary>
    System.Collections.Generic.Dictionary<string, CodeTarget> Resolve(System.Collections.Generic.IList<string> codes);
}

internal interface IConversationsRequests
{
    void OpenQuestion(string project, string questionId);
    void ShowFilter(string project, string filter);
}

public enum SampleScenario
{
    Full,
    Empty,
    Error,
    ReadOnly,
    NoAttachments,
}
