/*
 * Converts chat objects from the core (ChatClient, SyndicationClient) into the app's ChatModel types, and turns a few
 * ChatModel request objects back into core form. Nested objects go through the matching Of
 * overload, lists through L and string sets through H, so the two sides share no list or set
 * instances. Every Of overload maps null to null. Each result's Error text passes through Words,
 * which sends the server text through AppChatWords.FromServer under the "chat_error" key and then
 * ChatText.FromCore. The ToCore overloads expect a non-null argument.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Syndication;

internal static class ChatCopy
{
    // same-length, element-order-preserving projection: map every element or propagate null.
    private static List<TO> L<TI, TO>(List<TI>? src, Func<TI, TO> f)
    {
        if (src is null)
        {
            return null;
        }
        // The list is sized to the source count up front, and f runs once per element in source
        // order, so index i of the result always comes from index i of the source.
        List<TO> b = new(src.Count);
        foreach (TI x in src)
        {
            b.Add(f(x));
        } return b;

    }

    /// <summary>
    /// The new set keeps the source's comparer, so membership tests on the copy match the same way
    /// as on the original. Adding to or removing from one set leaves the other unchanged.
    /// </summary>
    private static HashSet<string> H(HashSet<string> s) => s is null ? null : new HashSet<string>(s, s.Comparer);

    // ---- blob copies: one per target, identical field order ---------------------------------------------------
    internal static ChatModel.Person Of(ChatClient.Person p) => p is null ? null : new ChatModel.Person
    {
        Type = p.Type,
        Label = p.Label,
        PersonRef = p.PersonRef,
        FullName = p.FullName,
        Runtime = p.Runtime,
        IsYou = p.IsYou,
        IsYourAgent = p.IsYourAgent
    };

    internal static ChatModel.Edit Of(SyndicationClient.Edit e) => e is null ? null : new ChatModel.Edit
    {
        Field = e.Field,
        Original = e.Original,
        Utc = e.Utc,
        Provenance = e.Provenance
    };

    internal static ChatModel.Attachment Of(ChatClient.Attachment a) => a is null ? null : new ChatModel.Attachment
    {
        Id = a.Id,
        Name = a.Name,
        Mime = a.Mime,
        Sha256 = a.Sha256,
        Size = a.Size
    };

    /// <summary>
    /// By becomes a Person copy, and the Edits and Attachments lists are rebuilt element by element
    /// with the Edit and Attachment overloads. A null list stays null.
    /// </summary>
    internal static ChatModel.Message Of(ChatClient.Message m) => m is null ? null : new ChatModel.Message
    {
        Id = m.Id,
        ConversationId = m.ConversationId,
        Body = m.Body,
        CreatedUtc = m.CreatedUtc,
        EditedUtc = m.EditedUtc,
        By = Of(m.By),
        Mine = m.Mine,
        Asks = m.Asks,
        CanEdit = m.CanEdit,
        CanDelete = m.CanDelete,
        ReadByOthers = m.ReadByOthers,
        Edits = L(m.Edits, Of),
        Attachments = L(m.Attachments, Of)
    };

    /// <summary>
    /// LastBy and StartedBy are converted to Person copies. Every other field is assigned as it
    /// stands.
    /// </summary>
    internal static ChatModel.Topic Of(ChatClient.Topic t) => t is null ? null : new ChatModel.Topic
    {
        Id = t.Id,
        Code = t.Code,
        Title = t.Title,
        Preview = t.Preview,
        LastUtc = t.LastUtc,
        CreatedUtc = t.CreatedUtc,
        LastBy = Of(t.LastBy),
        StartedBy = Of(t.StartedBy),
        StartedByYou = t.StartedByYou,
        Unread = t.Unread,
        NeedsReply = t.NeedsReply,
        Closed = t.Closed,
        CanDelete = t.CanDelete,
        Messages = t.Messages
    };

    internal static ChatModel.PersonRef Of(ChatClient.PersonRef p) => p is null ? null : new ChatModel.PersonRef
    {
        Label = p.Label,
        Ref = p.Ref,
        FullName = p.FullName,
        IsYou = p.IsYou
    };

    internal static ChatModel.Session Of(SyndicationClient.Session s) => s is null ? null : new ChatModel.Session
    {
        Label = s.Label,
        UserLabel = s.UserLabel,
        UserRef = s.UserRef,
        SessionRef = s.SessionRef,
        Workstation = s.Workstation,
        Objective = s.Objective,
        WorkstreamId = s.WorkstreamId,
        SinceUtc = s.SinceUtc,
        CanAnswer = s.CanAnswer,
        CanAnswerKnown = s.CanAnswerKnown
    };

    internal static ChatModel.Answerer Of(SyndicationClient.Answerer a) => a is null ? null : new ChatModel.Answerer
    {
        Label = a.Label,
        UserRef = a.UserRef,
        FullName = a.FullName,
        IsYou = a.IsYou
    };

    /// <summary>
    /// Refused is rebuilt through H, so later changes to the model's set never reach the core's
    /// set.
    /// </summary>
    internal static ChatModel.Limits Of(ChatClient.Limits l) => l is null ? null : new ChatModel.Limits
    {
        FileBytes = l.FileBytes,
        ProjectBytes = l.ProjectBytes,
        ProjectUsedBytes = l.ProjectUsedBytes,
        MaxFiles = l.MaxFiles,
        ChunkBytes = l.ChunkBytes,
        Refused = H(l.Refused),
        NewTopic = l.NewTopic
    };

    // ---- words tier ------------------------------------------------------------------------------------------
    internal static string Words(string error) => ChatText.FromCore(AppChatWords.FromServer("chat_error", error));

    // upload slot keeps its joined string; only the "Couldn't upload <name>: <chat_error rest>" send-error line is translated, name stays raw.
    internal static string UploadWords(string error, List<ChatModel.Pick> picks)
    {
        // The input is returned unchanged, or "" when it is null, unless it ends with the fixed
        // "Nothing was sent" sentence and there are picks to match against. Only that error shape
        // has a translatable middle part.
        if (string.IsNullOrEmpty(error) || picks is null || !error.EndsWith(" Nothing was sent; your files are still attached.", StringComparison.Ordinal))
        {
            return error ?? "";
        }
        // The first non-null pick whose name forms a matching prefix decides the split. Later
        // picks are not tried.
        foreach (ChatModel.Pick x in picks)
        {
            if (x is null)
            {
                continue;
            }
            string pre = "Couldn't upload " + x.Name + ": ";
            // The length check keeps the prefix and the suffix from overlapping, so the Substring
            // length below can never be negative. For example, with name a.txt and error "Couldn't
            // upload a.txt: too big Nothing was sent; your files are still attached.", the middle
            // "too big" is translated by Words, while the prefix, the raw name and the suffix stay
            // as they are.
            if (error.Length >= pre.Length + " Nothing was sent; your files are still attached.".Length && error.StartsWith(pre, StringComparison.Ordinal))
            {
                return pre + Words(error.Substring(pre.Length, error.Length - pre.Length - " Nothing was sent; your files are still attached.".Length)) + " Nothing was sent; your files are still attached.";
            }
        }
        // None of the pick names formed a matching prefix, so the whole line stays untranslated.
        return error;
    }

    // ---- result projections ----------------------------------------------------------------------------------
    internal static ChatModel.ListResult Of(ChatClient.ListResult r) => r is null ? null : new ChatModel.ListResult
    {
        Ok = r.Ok,
        OldServer = r.OldServer,
        Error = Words(r.Error),
        Code = r.Code,
        HttpStatus = r.HttpStatus,
        Topics = L(r.Topics, Of),
        Total = r.Total,
        All = r.All,
        Unread = r.Unread,
        NeedsReply = r.NeedsReply,
        Deleted = r.Deleted,
        AgentsActive = r.AgentsActive,
        Sessions = L(r.Sessions, Of),
        Answerers = L(r.Answerers, Of),
        People = L(r.People, Of),
        CanRead = r.CanRead,
        CanAsk = r.CanAsk,
        CanAnswer = r.CanAnswer,
        Revision = r.Revision,
        Limits = Of(r.Limits)
    };

    /// <summary>
    /// WaitingFor is copied into a new list, and Messages and Topic go through their projections.
    /// Error is translated even on success, so Words receives whatever r.Error holds.
    /// </summary>
    internal static ChatModel.Detail Of(ChatClient.Detail d) => d is null ? null : new ChatModel.Detail
    {
        Ok = d.Ok,
        OldServer = d.OldServer,
        Error = Words(d.Error),
        Code = d.Code,
        HttpStatus = d.HttpStatus,
        Topic = Of(d.Topic),
        Messages = L(d.Messages, Of),
        Total = d.Total,
        DeliveryState = d.DeliveryState,
        DeliveryTo = d.DeliveryTo,
        DeliveryToType = d.DeliveryToType,
        WaitingFor = d.WaitingFor is null ? null : new List<string>(d.WaitingFor),
        CanPost = d.CanPost,
        CanDelete = d.CanDelete,
        IsDeleted = d.IsDeleted,
        DeletedBy = d.DeletedBy,
        DeletedUtc = d.DeletedUtc,
        RemovesUtc = d.RemovesUtc,
        Revision = d.Revision,
        MessageId = d.MessageId,
        StoredAs = d.StoredAs,
        Limits = Of(d.Limits)
    };

    /// <summary>
    /// Bytes is an array reference, so the model and the core result point to the same byte array.
    /// </summary>
    internal static ChatModel.DownloadResult Of(ChatClient.DownloadResult r) => r is null ? null : new ChatModel.DownloadResult
    {
        Ok = r.Ok,
        NoAttachments = r.NoAttachments,
        Error = Words(r.Error),
        Code = r.Code,
        HttpStatus = r.HttpStatus,
        Bytes = r.Bytes,
        Sha256 = r.Sha256
    };

    internal static ChatModel.DeletedTopic Of(ChatClient.DeletedTopic t) => t is null ? null : new ChatModel.DeletedTopic
    {
        Id = t.Id,
        Code = t.Code,
        Title = t.Title,
        DeletedBy = t.DeletedBy,
        DeletedByType = t.DeletedByType,
        DeletedUtc = t.DeletedUtc,
        RemovesUtc = t.RemovesUtc,
        CanRestore = t.CanRestore,
        StartedBy = Of(t.StartedBy)
    };

    /// <summary>
    /// Items is projected through the DeletedTopic overload, which also converts each StartedBy.
    /// </summary>
    internal static ChatModel.DeletedResult Of(ChatClient.DeletedResult r) => r is null ? null : new ChatModel.DeletedResult
    {
        Ok = r.Ok,
        OldServer = r.OldServer,
        Error = Words(r.Error),
        Code = r.Code,
        Items = L(r.Items, Of),
        KeepDays = r.KeepDays
    };

    // ---- request copies --------------------------------------------------------------------------------------
    internal static ChatClient.Query ToCore(ChatModel.Query q) => new()
    {
        Filter = q.Filter,
        Q = q.Q,
        Agent = q.Agent,
        AgentLabel = q.AgentLabel,
        SinceDays = q.SinceDays
    };

    /// <summary>
    /// This copies the model's target field by field. The IsYou and IsYouKnown flags travel
    /// together.
    /// </summary>
    internal static SyndicationClient.Target ToCore(ChatModel.Target t) => new()
    {
        Type = t.Type,
        Label = t.Label,
        UserLabel = t.UserLabel,
        UserRef = t.UserRef,
        WorkstreamId = t.WorkstreamId,
        SessionRef = t.SessionRef,
        FullName = t.FullName,
        IsYou = t.IsYou,
        IsYouKnown = t.IsYouKnown
    };

    /// <summary>
    /// This mirrors the Limits projection the other way round, with Refused again copied through H.
    /// </summary>
    internal static ChatClient.Limits ToCore(ChatModel.Limits l) => new()
    {
        FileBytes = l.FileBytes,
        ProjectBytes = l.ProjectBytes,
        ProjectUsedBytes = l.ProjectUsedBytes,
        MaxFiles = l.MaxFiles,
        ChunkBytes = l.ChunkBytes,
        Refused = H(l.Refused),
        NewTopic = l.NewTopic
    };
}
