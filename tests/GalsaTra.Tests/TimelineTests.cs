// Tests of the Activity (Timeline), agent-task audit (Dispatch) and Chats (Syndication) parts,
// through the services PageRegistry binds in sample mode.
using System.Linq;
using GalsaTra.App.Areas.Dispatch;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Areas.Timeline;
using Xunit;

namespace GalsaTra.Tests;

/// <summary>
/// The facts in this class build a fresh model, store or sample service inside each test, so
/// nothing in those objects carries from one fact to the next. The decision test is the exception:
/// it goes through the static PermissionDecider hook, and it relies on each Audit call rebinding
/// that hook to a new client.
/// </summary>
public class TimelineTests
{
    /// <summary>
    /// Site reuses the sample service's own project constant, so Open and the performance lookup
    /// both address the project the sample data was built for.
    /// </summary>
    private const string Site = SampleActivityService.SampleProject;

    // The Activity page's model over the sample service, opened on the sample project.
    private static (ActivityModel m, SampleActivityService svc) Opened()
    {
        // The tests below rely on the Full scenario holding more than one entry, several actors
        // and types, entries from today and from earlier, and more than one page.
        var svc = new SampleActivityService(SampleActivityScenario.Full);
        // The tuple also returns the service, so a test can inject entries through Extra or read
        // the service's clock. Each test reads the model only after this Open.
        var m = new ActivityModels(svc).Model;
        m.Open(Site);
        return (m, svc);
    }

    [Fact]
    public void Feed_Search_ShowsOnlyTheMatchingEntries()
    {
        var (m, _) = Opened();
        // The unfiltered feed has more than one entry. If every row then matches the search term,
        // filtering happened, rather than the feed simply holding a single entry.
        Assert.True(m.Shown.Count > 1);
        m.SetSearch("php staging");
        Assert.NotEmpty(m.Shown);
        // Title and Detail are joined with a space, so the word counts whether it appears in
        // either field. Only "PHP" is checked, case-insensitively, not both query words.
        Assert.All(m.Shown, it => Assert.Contains("PHP", it.Title + " " + it.Detail, System.StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void Feed_FiltersByAgentTypeAndPeriod_NarrowTheList()
    {
        var (m, _) = Opened();
        // all is the unfiltered count. Each filter below must leave between 1 and all-1 rows, so
        // it has to narrow the list without emptying it.
        int all = m.Shown.Count;
        // ActorChoices derives the selectable actors from the shown rows. The chosen actor's rows
        // are expected to carry PersonRef "p_sam", so filtering goes by person reference, not by
        // the label text.
        var sam = ActivityFeed.ActorChoices(m.Shown).First(c => c.Label.Contains("Sam"));
        m.SetActor(sam);
        Assert.InRange(m.Shown.Count, 1, all - 1);
        Assert.All(m.Shown, it => Assert.Equal("p_sam", it.PersonRef));

        // Each filter gets a freshly opened model, so the actor filter above does not stack with
        // the type or period filter.
        var (t, _) = Opened();
        t.SetType("deployments");
        Assert.InRange(t.Shown.Count, 1, all - 1);
        Assert.All(t.Shown, it => Assert.Equal("deployments", it.Type));

        var (p, _) = Opened();
        p.SetPeriod(1); // today, from local midnight in the service's zone
        // PeriodStart recomputes the boundary from the model's own clock and zone. The test
        // compares against the instant the filter used, not against the machine's local midnight.
        var midnight = ActivityFeed.PeriodStart(1, p.UtcNow, p.Zone);
        Assert.InRange(p.Shown.Count, 1, all - 1);
        Assert.All(p.Shown, it => Assert.True(it.TsUtc >= midnight));
    }

    [Fact]
    public void Feed_OlderPages_AddOlderEntries()
    {
        var (m, _) = Opened();
        // ItemCount, not Shown.Count, is the number loaded so far, and LoadOlder must raise it.
        int first = m.ItemCount;
        // Asserting HasMore first shows that the sample feed has a further page, so a failure
        // below points at LoadOlder itself.
        Assert.True(m.HasMore);
        m.LoadOlder();
        Assert.True(m.ItemCount > first);
    }

    [Fact]
    public void Feed_LiveRefresh_ShowsAnEntryAddedAfterOpening()
    {
        var (m, svc) = Opened();
        // The raw JSON entry is timestamped one minute before the service's clock, formatted by
        // ActivityFeed.Iso. This makes it recent by the service's time, not the test machine's
        // time.
        svc.Extra.Add("{\"id\":\"ev:9999\",\"ts\":\"" + ActivityFeed.Iso(svc.UtcNow.AddMinutes(-1))
            + "\",\"type\":\"code\",\"title\":\"Hotfix for the cart total\",\"actor\":\"Alex Rivera\",\"meaningful\":true}");
        // The refresh must surface the injected entry without reopening the model.
        m.LiveRefresh(true);
        Assert.Contains(m.Shown, it => it.Id == "ev:9999");
    }

    [Fact]
    public void Drawer_EntryShowsItsChangedFiles_AndThePerformancePanelReadsTheSessionsUnits()
    {
        var (m, _) = Opened();
        // Both halves of this test are driven by the first shown entry whose title mentions the
        // word: its Id opens the drawer and its SessionId keys the performance lookup.
        var php = m.Shown.First(it => it.Title.Contains("PHP"));
        m.OpenEntry(php.Id);
        Assert.Equal(php.Id, m.DrawerItem?.Id);
        // DrawerItem carries the entry's changed-file list, which must include the named file from
        // the sample data.
        Assert.Contains("composer.json", m.DrawerItem!.Files);

        // The performance panel gets its own store over the sample work-units service. It is keyed
        // by project and session, which links the drawer entry to its session's units.
        var store = new PerformanceStore(new SampleWorkUnitsService());
        var answer = store.Get(Site, php.SessionId).Result;
        // With OS support and measuring both on, the sample session's answer must map to state
        // "data" with two units.
        var perf = PerformanceModel.From(answer, osSupported: true, measuringOn: true);
        Assert.Equal("data", perf.State);
        Assert.Equal(2, perf.UnitsTotal);
    }

    // ---- Agent-task audit (Dispatch), over a coworking client whose transport answers here ----

    private static (AgentTaskStore store, System.Collections.Generic.List<string> sent) Audit(string postAnswer, string getAnswer, int status = 200)
    {
        // sent records POST bodies and GET path-plus-query strings in call order, so sent[0] is
        // the first request made.
        var sent = new System.Collections.Generic.List<string>();
        // Both transports ignore path, bearer and timeout and return the fixed answer with the
        // given status. The two trailing lambdas supply the bearer token and the instance id.
        var client = new CoworkingClient((path, body, bearer, ms) => { sent.Add(body); return new CoworkingHttpResult { Status = status, Body = postAnswer }; },
                                         () => "token", () => "inst-1")
        { Get = (pq, bearer, ms) => { sent.Add(pq); return new CoworkingHttpResult { Status = status, Body = getAnswer }; } };
        // The store is attached to a fresh ServiceHub built with false.
        return (AgentTaskWiring.Attach(new ServiceHub(false), client), sent);
    }

    [Fact]
    public void Audit_ViewExactPrompt_ReadsTheRecordedPromptOrSaysWhyNot()
    {
        // Prompt only issues a GET, so the POST answer is an empty object. The GET answer nests
        // the rendered prompt under data.prompt.
        var (store, sent) = Audit("{}", "{\"ok\":true,\"data\":{\"prompt\":{\"rendered_prompt\":\"Fix the cart total\",\"task_envelope\":\"{}\"}}}");
        var r = store.Prompt("www.example.com", "tsk_01HZX3K9Q2W8E7R6T5Y4U3I2O1", "pr_7");
        // Prompt returns an array: index 0 is the rendered prompt and index 2 is the reason it
        // could not be read, null on success.
        Assert.Equal("Fix the cart total", r[0]);
        Assert.Null(r[2]);
        // The GET must ask for the prompt action with the record id as a query parameter.
        Assert.Contains("action=prompt&prompt_record_id=pr_7", sent[0]);

        // A 403 with ERR_CAPABILITY leaves the prompt null. The reason text then names the missing
        // capability.
        var (denied, _) = Audit("{}", "{\"ok\":false,\"code\":\"ERR_CAPABILITY\",\"message\":\"no\"}", 403);
        var d = denied.Prompt("www.example.com", "tsk_01HZX3K9Q2W8E7R6T5Y4U3I2O1", "pr_7");
        Assert.Null(d[0]);
        Assert.Contains("task.audit.prompt.read", d[2]);
    }

    [Fact]
    public void Audit_ApproveOrDeny_IsRecordedWithItsReason_AndASecondAnswerIsRefused()
    {
        var (_, sent) = Audit("{\"ok\":true,\"data\":{\"decision\":\"DENY\"}}", "{}");
        // The decider returns an array: index 0 is a confirmation that mentions the decision, and
        // index 1 is an error, null on success.
        var r = AgentTaskAuditView.PermissionDecider!("www.example.com", "tsk_1", "ins_4", "DENY", "not on production");
        Assert.Null(r[1]);
        Assert.Contains("DENY", r[0]);
        // The POST body must carry the decision and the free-text reason as JSON fields.
        Assert.Contains("\"decision\":\"DENY\"", sent[0]);
        Assert.Contains("\"reason\":\"not on production\"", sent[0]);

        // The returned store is discarded. Only the static decider, now bound to a transport that
        // answers 409 ERR_DXI_ALREADY_DECIDED, is used.
        Audit("{\"ok\":false,\"code\":\"ERR_DXI_ALREADY_DECIDED\",\"message\":\"x\"}", "{}", 409);
        var again = AgentTaskAuditView.PermissionDecider!("www.example.com", "tsk_1", "ins_4", "APPROVE", "go ahead");
        // That error code maps to a fixed sentence, and the server's own message is not shown.
        Assert.Equal("This request was already decided.", again[1]);
    }

    // ---- Chats (Syndication), over the sample services PageRegistry binds in sample mode ----

    private const string ChatSite = "www.example.com";

    [Fact]
    public void Chats_ListSearchAndFilter_NarrowTheTopics()
    {
        var svc = new SampleSyndicationService();
        // A default Query gives the unfiltered topic count, which is the upper bound below.
        int all = svc.List(ChatSite, new ChatModel.Query()).Topics.Count;
        var unread = svc.List(ChatSite, new ChatModel.Query { Filter = "unread" });
        Assert.InRange(unread.Topics.Count, 1, all - 1);
        Assert.All(unread.Topics, t => Assert.True(t.Unread));
        // Assert.Single fails if the two-word search matches no topic or more than one.
        var found = svc.List(ChatSite, new ChatModel.Query { Q = "robots blog" });
        Assert.Equal("T-1017", Assert.Single(found.Topics).Id);
    }

    [Fact]
    public void Chats_PostEditDelete_ChangeTheChat()
    {
        var svc = new SampleSyndicationService();
        // Post takes a fresh request id and null attachments. It returns the chat's detail with
        // the new message last.
        var posted = svc.Post(ChatSite, "T-1042", "Yes, apply it on staging.", svc.NewRequestId(), null);
        var mine = posted.Messages[^1];
        Assert.Equal("Yes, apply it on staging.", mine.Body);
        // Posting also rewrites the topic's Preview in the list.
        Assert.Equal("Yes, apply it on staging.", svc.List(ChatSite, new ChatModel.Query()).Topics.First(t => t.Id == "T-1042").Preview);
        // Edit and DeleteMessage address the message by the id Post assigned, and each returns the
        // updated detail.
        var edited = svc.Edit(ChatSite, "T-1042", mine.Id, "Yes, staging first.");
        Assert.Equal("Yes, staging first.", edited.Messages.First(m => m.Id == mine.Id).Body);
        var deleted = svc.DeleteMessage(ChatSite, "T-1042", mine.Id);
        Assert.DoesNotContain(deleted.Messages, m => m.Id == mine.Id);
    }

    [Fact]
    public void Chats_AttachAndDownload_TheFileTravelsWithTheMessage()
    {
        var svc = new SampleSyndicationService();
        var picks = new System.Collections.Generic.List<ChatModel.Pick> { new() { Path = "/tmp/log.txt", Name = "log.txt", Size = 10 } };
        // An empty string means the upload succeeded. The attachment ids come back through out and
        // are passed to Post.
        Assert.Equal("", svc.Upload(ChatSite, "T-1042", picks, null, null, out var ids));
        var d = svc.Post(ChatSite, "T-1042", "The log.", svc.NewRequestId(), ids);
        var att = Assert.Single(d.Messages[^1].Attachments);
        Assert.True(svc.Download(ChatSite, "T-1042", att.Id).Ok);
        // An unknown attachment id yields Ok false rather than an exception.
        Assert.False(svc.Download(ChatSite, "T-1042", "F-none").Ok);
    }

    [Fact]
    public void Chats_AskAQuestion_OpensANewChatWaitingForItsAnswer()
    {
        var svc = new SampleSyndicationService();
        // OpenTopic takes a target, a title, the first message, a request id and no attachments.
        var d = svc.OpenTopic(ChatSite, new ChatModel.Target { Type = "USER_AGENT", Label = "Salvatore" },
                              "Cache headers", "Which cache headers does the CDN honour?", svc.NewRequestId(), null);
        Assert.Equal("Cache headers", d.Topic.Title);
        // A USER_AGENT target is reported as delivered to "person".
        Assert.Equal("person", d.DeliveryToType);
        Assert.Contains(svc.List(ChatSite, new ChatModel.Query()).Topics, t => t.Id == d.Topic.Id);
    }

    [Fact]
    public void Chats_DeleteRestorePurge_MoveTheChatBetweenTheLists()
    {
        var svc = new SampleSyndicationService();
        // Manage takes an action name. Delete moves the chat from the list to Deleted, restore
        // moves it back, and purge removes a chat from Deleted entirely.
        Assert.True(svc.Manage(ChatSite, "delete", "T-1039", svc.NewRequestId()).Ok);
        Assert.DoesNotContain(svc.List(ChatSite, new ChatModel.Query()).Topics, t => t.Id == "T-1039");
        Assert.Contains(svc.Deleted(ChatSite).Items, t => t.Id == "T-1039");
        Assert.True(svc.Manage(ChatSite, "restore", "T-1039", svc.NewRequestId()).Ok);
        Assert.Contains(svc.List(ChatSite, new ChatModel.Query()).Topics, t => t.Id == "T-1039");
        Assert.True(svc.Manage(ChatSite, "purge", "T-0985", svc.NewRequestId()).Ok);
        Assert.DoesNotContain(svc.Deleted(ChatSite).Items, t => t.Id == "T-0985");
    }

    [Fact]
    public void Chats_SuggestedQuestions_DismissMovesOneToTheDismissedList()
    {
        var sug = new SampleSuggestionsService();
        var first = sug.List(ChatSite).Items[0];
        // The first suggestion must offer an ask, so the test starts from an actionable item.
        Assert.True(first.HasAsk);
        sug.Dismiss(ChatSite, first.Id, "Not now");
        Assert.DoesNotContain(sug.List(ChatSite).Items, s => s.Id == first.Id);
        // Dismissed is queried with the "syndication" scope. The dismissed item must appear there
        // and leave the live list.
        Assert.Contains(sug.Dismissed(ChatSite, "syndication").Items, d => d.Id == first.Id);
    }

    // A #CODE is four or six characters from the unambiguous set (no 0, 1, I, L, O, U), with an
    // optional '#', and never part of a longer word; resolved codes become links to their chat.
    [Fact]
    public void Chats_CodeLinks_FindOnlyRealCodesAndResolveThemToTheirChat()
    {
        // The input covers the edge cases. The hash form is accepted. A seven-character run is
        // rejected as a longer word. The version string contains 1, and one four-letter word uses
        // L, O and U, which the set excludes.
        var spans = ConversationCodeText.Find("See #K7P2XY and M3QX7D, not K7P2XY9, v1.2.3, B8WZ or LOUD.");
        Assert.Equal(new[] { "K7P2XY", "M3QX7D", "B8WZ" }, spans.Select(s => s.Code).ToArray());
        // "See " occupies indices 0 to 3 and '#' sits at 4, so Start 5 shows the span begins after
        // the hash.
        Assert.Equal(5, spans[0].Start);

        var codes = new SampleConversationCodes(new SampleSyndicationService(), ChatSite);
        // Only codes that belong to a sample chat resolve. ZZZZ gets no entry, so the map holds
        // one pair.
        var map = codes.Resolve(new[] { "K7P2XY", "ZZZZ" });
        Assert.Equal("T-1042", Assert.Single(map).Value.Id);
    }

    // The 15-bit format words of ISO/IEC 18004 (table C.1) for mask 0 and mask 5: the level's two
    // bits come from the enum's value, so a level order other than M, L, H, Q writes another
    // level's word and a reader decodes the wrong error correction.
    [Theory]
    [InlineData("L", 0, 0x77C4)]
    [InlineData("M", 0, 0x5412)]
    [InlineData("Q", 0, 0x355F)]
    [InlineData("H", 0, 0x1689)]
    [InlineData("M", 5, 0x40CE)]
    public void QrFormatBitsFollowTheStandardForEveryLevel(string level, int mask, int word)
    {
        Assert.Equal(word, ActQrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Timeline.ActQrEcc>(level), mask));
        // The Activity and Chats QR encoders are checked against the same word, so both must agree
        // for every level. Enum.Parse means both enums need members named L, M, Q and H.
        Assert.Equal(word, GalsaTra.App.Areas.Syndication.QrCode.FormatBits(System.Enum.Parse<GalsaTra.App.Areas.Syndication.QrEcc>(level), mask));
    }

    // A fetch that fails with a thrown fault (CoreTimelineService answers any exception other than
    // a WebException this way) leaves the page saying why, not "Loading" for ever.
    [Fact]
    public async System.Threading.Tasks.Task Timeline_AFaultedFetch_IsShownAsUnavailable()
    {
        // FaultingTimeline returns a failed answer carrying a reason, so the model must show that
        // reason.
        var m = new TimelineModel(new FaultingTimeline(), "www.example.com");
        await m.FetchAndMergeAsync(0);
        Assert.False(m.CloudFetchOk);
        // The failure text from the answer must reach the empty-state message.
        Assert.Contains("token store locked", m.EmptyMessage);
    }

    // A second failed fetch, with the first one's alert row held, raises the fallback banner; it
    // is painted in the 28 pixels above the author tabs, not hidden under the tab strip.
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public async System.Threading.Tasks.Task Timeline_TheFallbackBanner_IsPaintedAboveTheTabs()
    {
        var m = new TimelineModel(new FaultingTimeline(), "www.example.com");
        await m.FetchAndMergeAsync(0);
        await m.FetchAndMergeAsync(0);
        // A single failure sets CloudFetchOk false, but the banner needs a second failed fetch
        // while the first alert row is held.
        Assert.True(m.ShowLocalFallbackBanner);
        var body = new TimelineBody(m);
        body.Measure(new Avalonia.Size(600, 300));
        // The body needs a measured and arranged size before Render, so the banner and tabs have
        // real positions.
        body.Arrange(new Avalonia.Rect(0, 0, 600, 300));
        var dg = new Avalonia.Media.DrawingGroup();
        // Rendering into a DrawingGroup captures the fills for inspection without painting a
        // window.
        using (var ctx = dg.Open()) body.Render(ctx);
        // Point (100, 14) is mid-height in the 28-pixel band. The last fill containing it is
        // painted on top, so that fill must be the warning background.
        var top = Fills(dg).Last(d => d.Geometry!.FillContains(new Avalonia.Point(100, 14)));
        Assert.Equal(GalsaTra.App.Theme.Tokens.AlertWarningBg, Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(top.Brush).Color);
    }

    /// <summary>
    /// Fills flattens nested groups depth-first in drawing order and keeps only drawings with a
    /// brush. This is why Last in the banner test is the topmost fill.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Avalonia.Media.GeometryDrawing> Fills(Avalonia.Media.DrawingGroup group)
        => group.Children.SelectMany(c => c is Avalonia.Media.DrawingGroup inner ? Fills(inner)
            : c is Avalonia.Media.GeometryDrawing d && d.Brush != null ? new[] { d } : System.Array.Empty<Avalonia.Media.GeometryDrawing>());

    /// <summary>
    /// Only FetchEventsAsync matters here. The other members return neutral values: empty state, a
    /// never-seen marker, the sample clock and the UTC zone.
    /// </summary>
    private sealed class FaultingTimeline : ITimelineService
    {
        public System.Threading.Tasks.Task<TimelineHttpAnswer> FetchEventsAsync(string project, long sinceSeq, long beforeSeq, int limit, System.Threading.CancellationToken ct)
            => System.Threading.Tasks.Task.FromResult(TimelineHttpAnswer.Failed("token store locked"));
        public string ReadRuntimeStateJson(string project) => "";
        public string LocalStateSummary(string project) => "";
        public System.DateTime GetLastSeen(string project) => System.DateTime.MinValue;
        public void MarkSeen(string project) { }
        public System.DateTime UtcNow => SampleTimelineService.SampleNowUtc;
        public System.TimeZoneInfo LocalZone => System.TimeZoneInfo.Utc;
        public TimelineIdentity Identity => new TimelineIdentity();
        public void Trace(string component, string eventName, string detail) { }
    }
}

// The live Activity path (CoreActivityService over the core's RemoteApi, with its test transport),
// in the data-folder sandbox the core tests use.
[Collection("GalsaTra environment")]
public class TimelineLiveTests
{
    /// <summary>
    /// These directory variables are pointed into a temporary sandbox for the test and restored
    /// afterwards.
    /// </summary>
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    [Fact]
    public void CoreActivity_FeedComesFromFeedPhp_AndTheSeenMarkerIsKept()
    {
        // The root is "gtl-" plus ten hex digits of a new Guid, so repeated runs do not share
        // folders.
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gtl-" + System.Guid.NewGuid().ToString("N")[..10]);
        // old keeps each prior value, null when unset, in Vars order, so finally can restore them
        // index by index.
        var old = Vars.Select(System.Environment.GetEnvironmentVariable).ToArray();
        var asked = new System.Collections.Generic.List<string>();
        try
        {
            // Each variable points to a subfolder named after the lowercased variable under the
            // root.
            foreach (var v in Vars) System.Environment.SetEnvironmentVariable(v, System.IO.Path.Combine(root, v.ToLowerInvariant()));
            // TestTransport is a static hook that replaces the network. It records each method and
            // path and answers with a one-item feed, which is why it is cleared in finally.
            GalsaTra.RemoteApi.TestTransport = (method, path, body) =>
            {
                asked.Add(method + " " + path);
                return "{\"ok\":true,\"code\":\"OK\",\"data\":{\"items\":[{\"id\":\"ev:1\",\"ts\":\"2026-11-13T09:00:00Z\",\"type\":\"code\","
                     + "\"title\":\"Cart total fixed\",\"actor\":\"Alex Rivera\"}],\"has_more\":false,\"next_before_utc\":\"\",\"view\":\"meaningful\"}}";
            };
            var svc = new CoreActivityService();
            // The Search text must travel as the q parameter of the feed request.
            var page = svc.Feed("www.example.com", new ActivityFeed.Query { Search = "cart" });
            Assert.True(page.Ok);
            Assert.Equal("Cart total fixed", Assert.Single(page.Items).Title);
            // Assert.Single shows the feed call made exactly one request.
            Assert.StartsWith("GET /coord/activity/feed.php?site_name=www.example.com", Assert.Single(asked));
            Assert.Contains("&q=cart", asked[0]);

            var timeline = new CoreTimelineService();
            // A separate CoreTimelineService reads the seen marker. This shows that the activity
            // service's MarkSeen writes where the timeline reads, inside the sandboxed folders.
            Assert.Equal(System.DateTime.MinValue, timeline.GetLastSeen("www.example.com"));
            svc.MarkSeen("www.example.com");
            // Before marking, the marker is MinValue. Afterwards it falls within the last minute.
            Assert.True(timeline.GetLastSeen("www.example.com") > System.DateTime.UtcNow.AddMinutes(-1));
        }
        finally
        {
            GalsaTra.RemoteApi.TestTransport = null;
            // The variables are restored even when an assertion fails, so later tests in the
            // collection see the original environment.
            for (int i = 0; i < Vars.Length; i++) System.Environment.SetEnvironmentVariable(Vars[i], old[i]);
        }
    }
}

// The Chats and Activity pages as PageRegistry builds them in sample mode, on the headless platform.
public class TimelineUiTests
{
    private static (Avalonia.Controls.Control view, GalsaTra.App.Services.ServiceHub hub) Page(string area)
    {
        // The hub is built with true. The page and the test share it, so the test can read the
        // page's services.
        var hub = new GalsaTra.App.Services.ServiceHub(true);
        var table = GalsaTra.App.Shell.PageRegistry.Build(hub);
        // PagesOf(area)[0] takes the area's first registered page and builds its control against
        // the same hub.
        return (table.PagesOf(area)[0].Build(hub), hub);
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Chats_AnEmptyMessageIsRefusedByTheComposer_AndAPostedOneShowsInItsChat()
    {
        var (page, _) = Page("Syndication");
        var view = Assert.IsType<ConversationsView>(page);
        // The view is hosted in a shown, fixed-size window so it is attached and laid out before
        // the test drives it.
        var win = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 };
        win.Show();
        view.OpenTopic("T-1042");
        int before = view.ShownDetail.Messages.Count;

        // A whitespace-only draft must be refused, leaving the message count unchanged.
        view.Composer.SetDraft("   ");
        view.Composer.Send();
        Assert.Equal(before, view.ShownDetail.Messages.Count);

        view.Composer.SetDraft("Apply it on staging first.");
        view.Composer.Send();
        Assert.Equal(before + 1, view.ShownDetail.Messages.Count);
        Assert.Equal("Apply it on staging first.", view.ShownDetail.Messages[^1].Body);
        // The posted text must appear both in the chat detail and among the rendered bubbles.
        Assert.Contains(view.Bubbles, b => b.Message.Body == "Apply it on staging first.");
        win.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Chats_ACodeInAMessageIsALinkThatOpensItsChat()
    {
        var (page, _) = Page("Syndication");
        var view = Assert.IsType<ConversationsView>(page);
        var win = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 };
        win.Show();
        view.OpenTopic("T-1042");
        view.Composer.SetDraft("Same cause as #M3QX7D");
        view.Composer.Send();
        // RunJobs drains the dispatcher work queued by Send, so the new bubble's code blocks exist
        // before they are inspected.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // LinkOf returns null for blocks without that code, so the first non-null link is taken.
        var link = view.Bubbles.Last().CodeBlocks.Select(c => c.LinkOf("M3QX7D")).First(l => l != null)!;
        // Before the link is opened, its target must already be resolved to the chat with that
        // title.
        Assert.Equal("Which PHP version runs on staging?", link.Target.Title);
        link.Open();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // After the queued work runs, opening the link switches the view to the linked chat.
        Assert.Equal("T-1039", view.OpenTopicId);
        win.Close();
    }

    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void Activity_PageOpensTheSampleProjectsFeed()
    {
        var (view, hub) = Page("Timeline");
        var win = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 };
        win.Show();
        // The page's state is read through the hub's ActivityModels. The page must already have
        // opened the sample project and loaded it.
        var model = hub.Get<ActivityModels>().Model;
        Assert.Equal(SampleActivityService.SampleProject, model.Site);
        Assert.True(model.Loaded);
        Assert.NotEmpty(model.Shown);
        win.Close();
    }
}
