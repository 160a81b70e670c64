/*
 * Stands in when no core session is available and never talks to a server. Every chat and
 * suggestion call returns a fresh result object holding the same sign-in message. The Detail and
 * write results, and the list result, also carry the code ERR_UNAUTHORIZED. The deleted-topic
 * list, the download result and the suggestion and dismissed lists carry the message only. Read
 * marks, reply counts and live events are accepted and dropped.
 */
namespace GalsaTra.App.Areas.Syndication;

// the inert fallback: every call answers signed-out.
public sealed class UnwiredSyndicationService : ISyndicationService, ISuggestionsService
{
    private const string Signin = "Sign in to GalsaTra to see the chats of this project.";

    /// <summary>
    /// This is shared by every Detail-returning method, so all of them fail in the same way.
    /// </summary>
    private static ChatModel.Detail No()
    {
        return new ChatModel.Detail { Error = Signin, Code = "ERR_UNAUTHORIZED" };
    }

    private static ChatModel.WriteResult NoW()
    {
        return new ChatModel.WriteResult { Error = Signin, Code = "ERR_UNAUTHORIZED" };
    }

    /// <summary>
    /// This is always false, so callers can branch on SignedIn before making any calls.
    /// </summary>
    public bool SignedIn => false;
    public DateTime NowUtc => DateTime.UtcNow;
    public TimeZoneInfo Zone => TimeZoneInfo.Local;

    public ChatModel.ListResult List(string site, ChatModel.Query q)
    {
        return new ChatModel.ListResult { Error = Signin, Code = "ERR_UNAUTHORIZED" };
    }

    public ChatModel.Detail Get(string site, string topic)
    {
        return No();
    }

    public ChatModel.Detail Post(string site, string topic, string body, string requestId, IList<string> attachmentIds)
    {
        return No();
    }

    public ChatModel.Detail Edit(string site, string topic, string messageId, string body)
    {
        return No();
    }

    public ChatModel.Detail DeleteMessage(string site, string topic, string messageId)
    {
        return No();
    }

    public ChatModel.Detail OpenTopic(
        string site, ChatModel.Target to, string subject, string body, string requestId, IList<string> attachmentIds)
    {
        return No();
    }

    public ChatModel.Detail Manage(string site, string action, string topic, string requestId)
    {
        return No();
    }

    public ChatModel.DeletedResult Deleted(string site)
    {
        // Unlike the Detail results, this one has no Code set.
        return new ChatModel.DeletedResult { Error = Signin };
    }

    public string? Upload(
        string site, string topic, List<ChatModel.Pick> picks, ChatModel.Limits limits, Action<int>? progress,
        out List<string> ids)
    {
        // ids is an empty list, never null, and the returned text says why nothing was stored.
        ids = new List<string>();
        return Signin;
    }

    public ChatModel.DownloadResult Download(string site, string topic, string fileId)
    {
        return new ChatModel.DownloadResult { Error = Signin };
    }

    public string NewRequestId()
    {
        // A real unique id is still produced here: 32 hex digits with no hyphens, from Guid format
        // "N".
        return Guid.NewGuid().ToString("N");
    }

    public void SetNeedsReply(string site, int n)
    {
    }
    public void MarkRead(string site, string topicId)
    {
    }

    /// <summary>
    /// Handlers are not stored, so subscribing and unsubscribing both do nothing.
    /// </summary>
    public event Action<string, string>? LiveChanged
    {
        add // inert: no change ever arrives
        {
        }
        remove // inert: no change ever arrives
        {
        }
    }

    // ---- ISuggestionsService ------------------------------------------------------------------------------------
    public ChatModel.SuggestionList List(string site)
    {
        return new ChatModel.SuggestionList { Error = Signin };
    }

    public ChatModel.WriteResult Dismiss(string site, string id, string reason)
    {
        return NoW();
    }

    public ChatModel.WriteResult Accept(string site, string id, string questionId)
    {
        return NoW();
    }

    public ChatModel.DismissedList Dismissed(string site, string section)
    {
        return new ChatModel.DismissedList { Error = Signin };
    }

    public ChatModel.WriteResult Restore(string site, string section, string id)
    {
        return NoW();
    }

    public ChatModel.WriteResult DeleteDismissed(string site, string section, string id)
    {
        return NoW();
    }
}
