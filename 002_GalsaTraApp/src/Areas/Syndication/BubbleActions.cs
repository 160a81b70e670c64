/*
 * The callbacks and state a chat bubble is built with. ChatBubbleView changes nothing itself: it
 * calls these for edit, delete (ask, confirm, cancel), the original text, downloads, copying and
 * #CODE links, and reads the flags to show the delete confirmation, the original text and the
 * search highlight. Every callback may be null, and then the bubble leaves that action out.
 */
using System;

namespace GalsaTra.App.Areas.Syndication;

public sealed class BubbleActions
{
    public Action<ChatModel.Message>? Edit;
    public Action<ChatModel.Message>? AskDelete;
    public Action<ChatModel.Message>? ConfirmDelete;
    public Action<ChatModel.Message>? CancelDelete;
    public Action? ToggleOriginal;
    /// <summary>The original text of an edited message is shown under it.</summary>
    public bool ShowOriginal;
    /// <summary>This bubble asks whether to delete its message.</summary>
    public bool ConfirmingDelete;
    /// <summary>The message is the one a search or a link led to.</summary>
    public bool Highlight;
    public Action<ChatModel.Message, ChatModel.Attachment>? Download;
    /// <summary>The note under an attachment row (the last download's outcome), or null.</summary>
    public Func<ChatModel.Message, ChatModel.Attachment, ChatModel.AttachNote?>? Note;
    public Action<string>? Copy;
    public Func<string, CodeTarget?>? CodeLookup;
    public Action<CodeTarget>? OpenCode;
}
