/*
 * Builds the conversations page from services on the hub, and defines in-memory suggestion and
 * file services used in sample mode. The page resolves which project to show, builds its header,
 * creates the view, then either opens a pending question or opens the list and applies a pending
 * filter. The suggestion service moves entries between an open list and a dismissed list held in
 * fields, so its results change from call to call; the file service returns fixed picks and sizes
 * and records written paths.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using static GalsaTra.App.Areas.Syndication.ChatModel;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

internal sealed class ConversationsPage : IPage
{
    public string Area => "Syndication";
    public string Title => ProjectPages.Conversations.Label;

    /// The project the page shows in sample mode when navigation names none.
    public const string SampleProject = "www.example.com";

    public Control Build(Services.IServiceHub hub)
    {
        var nav = hub.TryGet<INavigator>();
        // Only a string parameter counts as a project; anything else leaves the filter null.
        var filter = nav?.CurrentParameter as string;
        // In sample mode an empty or missing project falls back to the sample one; otherwise the
        // view opens with an empty project name.
        if (string.IsNullOrEmpty(filter) && hub.SampleMode) filter = SampleProject;
        // The header is null when no IProjectHeader is registered.
        var header = hub.TryGet<IProjectHeader>()?.Build(hub, filter ?? "", ProjectPages.Conversations.Label);
        // Inline running is on exactly in sample mode.
        var view = new ConversationsView(
                hub.Get<ISyndicationService>(),
                hub.Get<ISuggestionsService>(),
                hub.Get<ISyndicationFiles>(),
                header, hub.TryGet<ConversationDrafts>())
        { RunInline = hub.SampleMode };
        view.Codes = hub.TryGet<IConversationCodes>();
        view.OpenElsewhere = (string site, string id) => ConversationsDestinations.Open(hub, site, "", id);
        // A pending request for this project opens its question, or else
        // applies its filter once the list is open.
        if (hub.TryGet<IConversationsRequests>() is ConversationsRequests req)
        {
            var pending = req.TakeAll(filter ?? "");
            // A question takes precedence: when one is pending, any pending filter is not applied.
            if (pending != null && pending.Question.Length > 0)
                view.OpenQuestion(filter ?? "", pending.Question);
            else
            {
                view.Open(filter ?? "");
                if (pending != null && pending.Filter.Length > 0)
                    view.SetFilter(pending.Filter);
            }
        }
        else view.Open(filter ?? "");
        return view;
    }
}

/// <summary>
/// In-memory suggestions for sample mode: two open suggestions and one
/// dismissed entry, with fixed timestamps so runs read the same.
/// </summary>
public sealed class SampleSuggestionsService : ISuggestionsService
{
    /// <summary>
    /// Counts dismissed entries removed for good, reported as DeletedCount.
    /// </summary>
    private int _deleted;
    /// <summary>
    /// When set, List reports no open suggestions while the dismissed count stays as is.
    /// </summary>
    public bool None { get; set; }
    private readonly List<ChatModel.Suggestion> _items = new();
    private readonly List<ChatModel.DismissedItem> _dismissed = new();
    public SampleSuggestionsService()
    {
        _items.Add(new ChatModel.Suggestion
        {
            Id = "S-31", Kind = "plan_missing_facts", KindLabel = "Missing facts for a plan", Relevance = "high",
            Subject = "Which payment gateway account does the shop use in production?",
            Question = "Which payment gateway account does the shop use in production?",
            Why = "The plan \"Fix the checkout rounding\" changes how totals are sent to the gateway, but the project does not say which account is live.",
            ProposerLabel = "GalsaTra", ProposerType = "GALSATRA", SuggestedUtc = "2026-11-11T08:05:00Z",
            AskToLabel = "Marta", AskToRef = "usr_8e2b7c4d1a9f3e60", AskToRole = "owner",
            AskToReason = "proposed the plan",
            AskQuestion = "Marta, which payment gateway account does www.example.com use in production? The checkout fix changes the totals sent to it."
        });
        _items.Add(new ChatModel.Suggestion
        {
            Id = "S-28", Kind = "session_open_point", KindLabel = "Left open in a work session", Relevance = "medium",
            Subject = "Should the blog keep the old /news/ addresses?",
            Question = "Should the blog keep redirecting the old /news/ addresses, or can the redirects be removed?",
            Why = "A work session on 9 Nov left this open after the robots.txt fix.",
            ProposerLabel = "Ingrid", ProposerType = "USER", SuggestedUtc = "2026-11-09T15:20:00Z"
        });
        _dismissed.Add(new ChatModel.DismissedItem
        {
            Id = "S-12", Section = "syndication", Title = "Is the staging database copied from production every night?",
            KindLabel = "Suggested question", ByLabel = "Tobias", DismissedUtc = "2026-11-02T11:00:00Z",
            Reason = "Not now", RemovesUtc = "2026-12-02T11:00:00Z"
        });
    }

    public ChatModel.SuggestionList List(string site)
    {
        var list = new ChatModel.SuggestionList
        {
            Ok = true,
            DismissedCount = _dismissed.Count,
            GeneratedUtc = "2026-11-11T08:05:00Z"
        };
        // Items are copied into the new list, so later dismissals do not change a list already
        // returned.
        if (!None) list.Items.AddRange(_items);
        return list;
    }

    /// Timestamps are fixed rather than now(), so runs read the same.
    public ChatModel.WriteResult Dismiss(string site, string id, string reason)
    {
        var hit = _items.Find(x => x.Id == id);
        if (hit != null)
        {
            _items.Remove(hit);
            // Inserted at the front, so the dismissed list reads newest first; the suggestion's
            // subject becomes its title.
            _dismissed.Insert(0, new ChatModel.DismissedItem
            {
                Id = hit.Id, Section = "syndication", Title = hit.Subject, KindLabel = hit.KindLabel,
                ByLabel = "Tobias", DismissedUtc = "2026-11-11T09:40:00Z", RemovesUtc = "2026-12-11T09:40:00Z"
            });
        }
        // An unknown id changes nothing yet still reports success with the current remaining
        // count.
        return new ChatModel.WriteResult { Ok = true, Remaining = _items.Count };
    }

    public ChatModel.WriteResult Accept(string site, string id, string questionId)
    {
        // Removes every entry with that id; nothing is added to the dismissed list.
        _items.RemoveAll(x => x.Id == id);
        return new ChatModel.WriteResult { Ok = true, Remaining = _items.Count };
    }

    public ChatModel.DismissedList Dismissed(string site, string section)
    {
        var list = new ChatModel.DismissedList { Ok = true, DeletedCount = _deleted };
        list.Items.AddRange(_dismissed);
        return list;
    }

    public ChatModel.WriteResult Restore(string site, string section, string id)
    {
        // The entry leaves the dismissed list without returning to the open suggestions, and the
        // result says it is not visible.
        _dismissed.RemoveAll(x => x.Id == id);
        return new ChatModel.WriteResult { Ok = true, Visible = false, DismissedCount = _dismissed.Count };
    }

    public ChatModel.WriteResult DeleteDismissed(string site, string section, string id)
    {
        // The counter rises by one per call that removed anything, however many entries shared the
        // id.
        if (_dismissed.RemoveAll(x => x.Id == id) > 0) _deleted++;
        return new ChatModel.WriteResult { Ok = true, DismissedCount = _dismissed.Count };
    }
}

public sealed class SampleSyndicationFiles : ISyndicationFiles
{
    /// The files the sample file picker returns.
    public static readonly string[] Picks = ["sample:/screenshot-checkout.png", "sample:/order-1042.pdf"];

    /// The paths written, in order.
    public readonly List<string> Written = new();

    /// <summary>
    /// Always returns the same shared Picks array, never an empty or cancelled pick.
    /// </summary>
    public Task<IReadOnlyList<string>> PickFiles(Avalonia.Visual owner, string title)
        => Task.FromResult<IReadOnlyList<string>>(Picks);

    /// <summary>
    /// Never cancels: the suggested name is always placed under the sample downloads folder.
    /// </summary>
    public Task<string?> SaveAs(Avalonia.Visual owner, string title, string suggestedName)
        => Task.FromResult<string?>("sample:/Downloads/" + suggestedName);

    /// <summary>
    /// Sizes depend only on the extension: ".png" gives 248,320 bytes, ".pdf" 91,136, anything else
    /// 2,048.
    /// </summary>
    public long SizeOf(string path) => path.EndsWith(".png") ? 248_320 : path.EndsWith(".pdf") ? 91_136 : 2_048;

    /// <summary>
    /// The size passed along is the one SizeOf reports for the same path.
    /// </summary>
    public byte[] Read(string path) => SampleSyndicationService.SampleBytes(path, SizeOf(path));

    /// <summary>
    /// Only the path is recorded; the bytes are not kept.
    /// </summary>
    public void Write(string path, byte[] data) => Written.Add(path);
}
