/*
 * Declares the chat service contract used by the chat screens, and provides an Avalonia-based
 * helper for picking, saving, sizing, reading and writing local files. The helper finds the window
 * that holds the owner visual and uses its StorageProvider for dialogs, and it returns null when
 * the visual is not in a window.
 */
using Avalonia.Platform.Storage;

namespace GalsaTra.App.Areas.Syndication;

public interface ISyndicationService
{
    bool SignedIn { get; }

    // core time is UTC; relative words need a zone
    DateTime NowUtc { get; }
    TimeZoneInfo Zone { get; }

    ChatModel.ListResult List(string site, ChatModel.Query q);
    ChatModel.Detail Get(string site, string topic);

    ChatModel.Detail Post(string site, string topic, string body, string requestId,
        IList<string> attachmentIds = null);

    ChatModel.Detail Edit(string site, string topic, string messageId, string body);
    ChatModel.Detail DeleteMessage(string site, string topic, string messageId);

    ChatModel.Detail OpenTopic(string site, ChatModel.Target to, string subject, string body,
        string requestId, IList<string> attachmentIds);

    ChatModel.Detail Manage(string site, string action, string topic, string requestId);
    ChatModel.DeletedResult Deleted(string site);

    // fills ids with stored ids; returns why it stopped, if it did
    string Upload(string site, string topic, List<ChatModel.Pick> picks, ChatModel.Limits limits,
        Action<int>? progress, out List<string> ids);

    ChatModel.DownloadResult Download(string site, string topic, string fileId);

    string NewRequestId();

    void SetNeedsReply(string site, int n);

    void MarkRead(string site, string topicId);

    /// <summary>
    /// Handlers receive the site and a revision value as the implementation raises them.
    /// </summary>
    event Action<string, string>? LiveChanged;

    // default: no peek
    ChatModel.ListResult PeekList(string site, ChatModel.Query q) => null;
    /// <summary>
    /// Implementations that do not override the peek methods return null, which callers treat as
    /// nothing to draw.
    /// </summary>
    ChatModel.Detail PeekGet(string site, string topic) => null;
}

// TopLevel.GetTopLevel(visual) returns null off-window.
public sealed class StorageSyndicationFiles : ISyndicationFiles
{
    public async Task<IReadOnlyList<string>?> PickFiles(Avalonia.Visual owner, string title)
    {
        // A visual that is not in a window gives null, which is not the same as an empty list.
        var top = Avalonia.Controls.TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return null;
        }

        // Multi-select is on. A cancelled dialog gives an empty selection, so the method returns
        // an empty list.
        var picked = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = title, AllowMultiple = true
        });
        var paths = new List<string>();
        foreach (var f in picked)
        {
            // Picked items with no local file path are dropped rather than failing the whole pick.
            var p = f.TryGetLocalPath();
            if (!string.IsNullOrEmpty(p))
            {
                paths.Add(p);
            }
        }

        return paths;
    }

    public async Task<string?> SaveAs(Avalonia.Visual owner, string title, string suggestedName)
    {
        var top = Avalonia.Controls.TopLevel.GetTopLevel(owner);
        if (top is null)
        {
            return null;
        }

        var f = await top.StorageProvider.SaveFilePickerAsync(new Avalonia.Platform.Storage.FilePickerSaveOptions
        {
            Title = title, SuggestedFileName = suggestedName, ShowOverwritePrompt = true
        });
        // This is null when the dialog is cancelled or the chosen item has no local path.
        return f?.TryGetLocalPath();
    }

    public long SizeOf(string path)
    {
        try
        {
            // -1 stands for a file that can no longer be sized. Callers must check for it before
            // comparing against limits.
            return new FileInfo(path).Length;
        } catch /* gone since attach */
        {
            return -1L;
        }
    }

    public byte[] Read(string path)
    {
        // Read and Write let I/O exceptions pass to the caller.
        return File.ReadAllBytes(path);
    }

    public void Write(string path, byte[] data)
    {
        File.WriteAllBytes(path, data);
    }
}
