/*
 * The Chats page's way into the core. Chat calls go through the core's ChatClient and come back
 * as the app's ChatModel types through ChatCopy; uploads run the core's ChatAttach.UploadAll over
 * core copies of the picks and write each finished upload's id back onto the app's pick, so a
 * retry sends only the rest. Read marks go to the unread ledger (section "syndication"), the
 * needs-reply count to the cached membership entry, and live changes come from the core's live
 * feed. Suggested questions use the core's SuggestClient on the "syndication" section, and the
 * dismissed ones the suggest-dismissed route through the Planning drawer's ManifestDismissed, both
 * read into ChatModel types here. TryGet is the
 * only way to get one, and gives null with the reason while the core is not loaded.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Syndication;

public sealed class CoreSyndicationBridge
{
    internal const string Section = "syndication";

    private CoreSyndicationBridge() { }

    public static CoreSyndicationBridge? TryGet(out string? error)
    {
        try
        {
            if (!CoreBoot.IsLoaded) { error = "the core is not loaded (" + CoreBoot.Status + ")"; return null; }
        }
        catch (Exception ex) { error = "the core could not be reached: " + ex.Message; return null; }
        error = null;
        return new CoreSyndicationBridge();
    }

    /// <summary>The unread ledger asks the server with this token source, unless one is already set.</summary>
    internal void EnsureUnreadBearer(Func<string> bearer)
    {
        if (CoreSeamBridge.Unread.Bearer == null) CoreSeamBridge.Unread.Bearer = bearer;
    }

    // ---- chats ---------------------------------------------------------------------------------

    internal ChatModel.ListResult List(string bearer, string site, ChatModel.Query q) => ChatCopy.Of(ChatClient.List(bearer, site, ChatCopy.ToCore(q)));
    internal ChatModel.Detail Open(string bearer, string site, string topic) => ChatCopy.Of(ChatClient.Open(bearer, site, topic));
    internal ChatModel.ListResult PeekList(string bearer, string site, ChatModel.Query q) => ChatCopy.Of(ChatClient.PeekList(bearer, site, ChatCopy.ToCore(q)));
    internal ChatModel.Detail PeekOpen(string bearer, string site, string topic) => ChatCopy.Of(ChatClient.PeekOpen(bearer, site, topic));
    internal ChatModel.DeletedResult Deleted(string bearer, string site) => ChatCopy.Of(ChatClient.Deleted(bearer, site));
    internal ChatModel.DownloadResult Download(string bearer, string site, string topic, string fileId) => ChatCopy.Of(ChatClient.Download(bearer, site, topic, fileId));

    /// <summary>Every write is one body sent through here; the answer is the chat as it now stands.</summary>
    internal ChatModel.Detail Post(string bearer, string body) => ChatCopy.Of(ChatClient.Post(bearer, body));

    internal string PostBody(string site, string topic, string body, string requestId, IList<string> attachmentIds) => ChatClient.PostBody(site, topic, body, requestId, attachmentIds);
    internal string EditBody(string site, string topic, string messageId, string body) => ChatClient.EditBody(site, topic, messageId, body);
    internal string DeleteMessageBody(string site, string topic, string messageId) => ChatClient.DeleteMessageBody(site, topic, messageId);
    internal string OpenBody(string site, ChatModel.Target to, string subject, string body, string requestId, IList<string> attachmentIds)
        => ChatClient.OpenBody(site, ChatCopy.ToCore(to), subject, body, requestId, attachmentIds);
    internal string ManageBody(string site, string action, string topic, string requestId) => ChatClient.ManageBody(site, action, topic, requestId);
    internal string NewRequestId() => ChatClient.NewRequestId();

    /// <summary>
    /// Uploads the picks not yet on the server and gives their ids in pick order; the answer is ""
    /// or the sentence that stopped it. Ids of finished uploads are kept on the app's picks even
    /// when a later one fails.
    /// </summary>
    internal string UploadAll(string bearer, List<ChatModel.Pick> picks, string site, string topic, Func<string, byte[]> read,
                              Action<int> progress, ChatModel.Limits limits, out List<string> ids)
    {
        var core = new List<global::GalsaTra.ChatAttach.Pick>();
        foreach (var p in picks) core.Add(new global::GalsaTra.ChatAttach.Pick { Path = p.Path, Name = p.Name, Size = p.Size, UploadedId = p.UploadedId ?? "" });
        string why;
        try
        {
            why = global::GalsaTra.ChatAttach.UploadAll(core, site, topic, body => ChatClient.Upload(bearer, body), read, progress,
                                       limits != null ? ChatCopy.ToCore(limits) : null, out ids);
        }
        finally
        {
            for (int i = 0; i < picks.Count; i++) picks[i].UploadedId = core[i].UploadedId;
        }
        return ChatCopy.UploadWords(why, picks);
    }

    // ---- read marks, needs-reply, live changes -------------------------------------------------

    internal void MarkReadNow(string site, string topicId) => CoreSeamBridge.Unread.MarkRead(site ?? "", Section, topicId);

    /// <summary>Keeps the cached project entry's needs-reply count in step with the list just read.</summary>
    internal void SetNeedsReply(string site, int n)
    {
        var e = ProjectMembership.FindCached(site ?? "");
        if (e != null) e.SynNeedsReply = Math.Max(0, n);
    }

    internal void AddLive(Action<string, string> onChange) => LiveFeed.App.SyndicationChanged += onChange;
    internal void RemoveLive(Action<string, string> onChange) => LiveFeed.App.SyndicationChanged -= onChange;

    // ---- suggested questions -------------------------------------------------------------------

    internal ChatModel.SuggestionList SuggestList(string bearer, string site) => ListOf(SuggestClient.List(bearer, site, Section));
    internal ChatModel.WriteResult SuggestDismiss(string bearer, string site, string id, string reason) => WriteOf(SuggestClient.Dismiss(bearer, site, Section, id, reason));
    internal ChatModel.WriteResult SuggestAccept(string bearer, string site, string id, string questionId) => WriteOf(SuggestClient.Accept(bearer, site, Section, id, questionId));

    private static ChatModel.SuggestionList ListOf(SuggestClient.ListResult r)
    {
        var l = new ChatModel.SuggestionList { Ok = r.Ok, Error = ChatCopy.Words(r.Error), Code = r.Code,
                                               GeneratedUtc = r.AiGeneratedUtc, DismissedCount = r.DismissedCount };
        foreach (var s in r.Items) l.Items.Add(Of(s));
        return l;
    }

    private static ChatModel.WriteResult WriteOf(SuggestClient.ListResult r)
    {
        return new ChatModel.WriteResult { Ok = r.Ok, Error = ChatCopy.Words(r.Error), Code = r.Code,
                                           Remaining = r.Ok ? r.Items.Count : -1, DismissedCount = r.Ok ? r.DismissedCount : -1 };
    }

    /// <summary>
    /// A suggested question: its title is the subject, its reason the why; the question to send
    /// and whom to ask come in the proposal the server built ("question", "ask_to").
    /// </summary>
    private static ChatModel.Suggestion Of(SuggestClient.Suggestion s)
    {
        var p = s.Proposal;
        var ask = p != null ? MiniJson.Obj(p, "ask_to") : null;
        var q = p != null ? MiniJson.Str(p, "question") : "";
        var c = new ChatModel.Suggestion
        {
            Id = s.Id, Kind = s.Kind, KindLabel = s.KindLabel, Subject = s.Title,
            Question = q.Length > 0 ? q : s.Title, Why = s.Reason, Relevance = s.Relevance,
            ProposerLabel = s.ProposerLabel, ProposerType = s.ProposerType, ProposerRef = s.ProposerRef,
            SuggestedUtc = s.SuggestedUtc, PreviouslyDismissed = s.PreviouslyDismissed,
        };
        if (ask != null)
        {
            c.AskToLabel = MiniJson.Str(ask, "label"); c.AskToRef = MiniJson.Str(ask, "person_ref");
            c.AskToRole = MiniJson.Str(ask, "role"); c.AskToReason = MiniJson.Str(ask, "reason");
            c.AskQuestion = MiniJson.Str(ask, "question");
        }
        foreach (var e in s.Evidence) c.Evidence.Add(new ChatModel.Evidence { Ref = e.Ref, Text = e.Text });
        return c;
    }

    // ---- dismissed suggestions: the same route, bodies and reading as the Planning drawer's ------

    internal ChatModel.DismissedList DismissedList(string bearer, string site, string section)
    {
        var r = Manifest.ManifestDismissed.Parse(Send(bearer, Manifest.ManifestDismissed.ListRequestBody(site ?? "", section ?? Section)));
        var res = new ChatModel.DismissedList { Ok = r.Ok, OldServer = r.OldServer, HttpStatus = r.HttpStatus,
                                                DeletedCount = r.DeletedCount, Error = ChatCopy.Words(r.Error), Code = r.Code };
        foreach (var x in r.Items)
            res.Items.Add(new ChatModel.DismissedItem
            {
                Id = x.Id, Section = x.Section, Title = x.Title, KindLabel = x.KindLabel, Reason = x.Reason,
                DismissedUtc = x.DismissedUtc, ByLabel = x.ByLabel, RemovesUtc = x.RemovesUtc,
            });
        return res;
    }

    internal ChatModel.WriteResult DismissedRestore(string bearer, string site, string section, string id)
        => WriteOf(Manifest.ManifestDismissed.ParseWrite(Send(bearer, Manifest.ManifestDismissed.RestoreBody(site ?? "", section ?? Section, id))));
    internal ChatModel.WriteResult DismissedDelete(string bearer, string site, string section, string id)
        => WriteOf(Manifest.ManifestDismissed.ParseWrite(Send(bearer, Manifest.ManifestDismissed.DeleteBody(site ?? "", section ?? Section, id))));

    private static ChatModel.WriteResult WriteOf(ChatModel.WriteResult w)
    {
        return new ChatModel.WriteResult { Ok = w.Ok, HttpStatus = w.HttpStatus, Error = ChatCopy.Words(w.Error), Code = w.Code,
                                           Visible = w.Visible, DismissedCount = w.DismissedCount };
    }

    private static Manifest.ManifestHttpResponse Send(string bearer, string body)
    {
        ApiResponse r = null;
        try { r = RemoteApi.PostJson(Manifest.ManifestDismissed.Path, body, bearer, 20000); }
        catch { }
        return Manifest.CoreManifestTransport.From(r);
    }
}
