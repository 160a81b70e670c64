/*
 * Puts the chat and suggestion contracts on top of CoreSyndicationBridge. Each call reads the
 * current bearer token through Bearer and hands it to the bridge, and writes first build a request
 * body with the bridge and then send it through the bridge's single Post. TryCreate is the only
 * way to get an instance and returns null when the bridge cannot be reached. Live change events
 * are counted: the first subscriber attaches OnCoreLive to the core, and the last one to leave
 * detaches it. Peek calls and token reads swallow exceptions so that failures draw nothing rather
 * than throw.
 */

namespace GalsaTra.App.Areas.Syndication;

public sealed class CoreSyndicationService : ISyndicationService, ISuggestionsService
{
    private readonly CoreSyndicationBridge _core;
    /// <summary>
    /// This is the token source, and it is called again on every request.
    /// </summary>
    private readonly Func<string> _bearer;
    /// <summary>
    /// This reader loads a whole file into memory and is handed to the bridge for uploads.
    /// </summary>
    private readonly Func<string, byte[]> _read;

    // null = core probe failed
    public static CoreSyndicationService? TryCreate(out string? error)
    {
        // A null bearer selects SessionToken inside the constructor.
        return TryCreate(null, out error);
    }

    // bearer injection seam; default = the core session
    public static CoreSyndicationService? TryCreate(Func<string?>? bearer, out string? error)
    {
        CoreSyndicationBridge? core = CoreSyndicationBridge.TryGet(out error);
        // error is filled by the bridge probe. A null return means no service could be built.
        return core is null ? null : new CoreSyndicationService(core, bearer);
    }

    private CoreSyndicationService(CoreSyndicationBridge core, Func<string?>? bearer)
    {
        _core = core;
        _bearer = bearer ?? SessionToken;
        _read = path => File.ReadAllBytes(path);

        // wired after _bearer is set; a failure here must not break construction
        try
        {
            // The token source itself is handed over, not its current value.
            _core.EnsureUnreadBearer(_bearer);
        } catch
        {
        }
    }

    private static string? SessionToken()
    {
        AuthState? session = CoreBoot.Session;
        // A missing session and a missing token both give "", which the rest of the class reads as
        // signed out.
        return session?.Token ?? "";
    }

    private string Bearer
    {
        get
        {
            // a null/throwing source reads as signed-out, never crashes the render path
            try
            {
                // The token is never cached, so a sign-in or sign-out shows up on the very next
                // call.
                return _bearer() ?? "";
            } catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// This is a local check on the token's presence only. The server is not asked.
    /// </summary>
    public bool SignedIn => Bearer.Length > 0;

    // core time is UTC; relative words need a zone
    public DateTime NowUtc => DateTime.UtcNow;

    public TimeZoneInfo Zone => TimeZoneInfo.Local;

    public ChatModel.ListResult List(string site, ChatModel.Query q)
    {
        return _core.List(Bearer, site, q);
    }

    public ChatModel.Detail Get(string site, string topic)
    {
        return _core.Open(Bearer, site, topic);
    }

    public ChatModel.ListResult PeekList(string site, ChatModel.Query q)
    {
        try
        {
            // On an exception this returns null, the same as the interface's default peek.
            return _core.PeekList(Bearer, site, q);
        } catch // a peek failure simply draws nothing
        {
            return null;
        }
    }

    public ChatModel.Detail PeekGet(string site, string topic)
    {
        try
        {
            return _core.PeekOpen(Bearer, site, topic);
        } catch // a peek failure simply draws nothing
        {
            return null;
        }
    }

    public ChatModel.Detail Post(string site, string topic, string body, string requestId, IList<string> attachmentIds)
    {
        // Each write is two steps: the bridge builds the request body from the arguments, then
        // posts it with the current token.
        return _core.Post(Bearer, _core.PostBody(site, topic, body, requestId, attachmentIds));
    }

    public ChatModel.Detail Edit(string site, string topic, string messageId, string body)
    {
        return _core.Post(Bearer, _core.EditBody(site, topic, messageId, body));
    }

    public ChatModel.Detail DeleteMessage(string site, string topic, string messageId)
    {
        return _core.Post(Bearer, _core.DeleteMessageBody(site, topic, messageId));
    }

    public ChatModel.Detail OpenTopic(string site, ChatModel.Target to, string subject, string body,
        string requestId, IList<string> attachmentIds)
    {
        return _core.Post(Bearer, _core.OpenBody(site, to, subject, body, requestId, attachmentIds));
    }

    public ChatModel.Detail Manage(string site, string action, string topic, string requestId)
    {
        return _core.Post(Bearer, _core.ManageBody(site, action, topic, requestId));
    }

    public ChatModel.DeletedResult Deleted(string site)
    {
        return _core.Deleted(Bearer, site);
    }

    public string Upload(string site, string topic, List<ChatModel.Pick> picks, ChatModel.Limits limits,
        Action<int> progress, out List<string> ids)
    {
        // The bridge fills ids and returns the stop reason. Files are read through _read when the
        // bridge needs them.
        return _core.UploadAll(Bearer, picks, site, topic, _read, progress, limits, out ids);
    }

    public ChatModel.DownloadResult Download(string site, string topic, string fileId)
    {
        return _core.Download(Bearer, site, topic, fileId);
    }

    public string NewRequestId()
    {
        return _core.NewRequestId();
    }

    public void SetNeedsReply(string site, int n)
    {
        _core.SetNeedsReply(site, n);
    }

    public void MarkRead(string site, string topicId)
    {
        _core.MarkReadNow(site, topicId);
    }

    public event Action<string, string>? LiveChanged
    {
        add
        {
            lock (_liveLk)
            {
                // This records whether there were no subscribers before this add, so the core hook
                // is attached only once.
                bool first = _live is null;
                _live += value;
                // Adding a null handler leaves _live null, so nothing gets attached for it.
                if (first && _live is not null)
                {
                    try
                    {
                        _core.AddLive(OnCoreLive);
                    } // a core build without the hook stays silent
                    catch
                    {
                    }
                }
            }
        }
        remove
        {
            lock (_liveLk)
            {
                _live -= value;
                // Only when the last handler is gone is the core hook detached. Further removals
                // keep trying to detach.
                if (_live is null)
                {
                    try
                    {
                        _core.RemoveLive(OnCoreLive);
                    } catch
                    {
                    }
                }
            }
        }
    }

    private readonly object _liveLk = new();
    private Action<string, string>? _live;

    private void OnCoreLive(string site, string rev)
    {
        // The local copy means a handler removed on another thread between the check and the call
        // cannot null the delegate mid-invoke.
        Action<string, string>? l = _live;
        l?.Invoke(site, rev);
    }

    // ---- ISuggestionsService ------------------------------------------------------------------------------------
    public ChatModel.SuggestionList List(string site)
    {
        // The suggestion methods forward to the bridge with the current token and add nothing of
        // their own.
        return _core.SuggestList(Bearer, site);
    }

    public ChatModel.WriteResult Dismiss(string site, string id, string reason)
    {
        return _core.SuggestDismiss(Bearer, site, id, reason);
    }

    public ChatModel.WriteResult Accept(string site, string id, string questionId)
    {
        return _core.SuggestAccept(Bearer, site, id, questionId);
    }

    public ChatModel.DismissedList Dismissed(string site, string section)
    {
        return _core.DismissedList(Bearer, site, section);
    }

    public ChatModel.WriteResult Restore(string site, string section, string id)
    {
        return _core.DismissedRestore(Bearer, site, section, id);
    }

    public ChatModel.WriteResult DeleteDismissed(string site, string section, string id)
    {
        return _core.DismissedDelete(Bearer, site, section, id);
    }
}
