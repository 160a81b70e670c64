using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Services;
using Xunit;

namespace GalsaTra.Tests;

// The app's own PlanKind, not the core's of the enclosing namespace.
using PlanKind = GalsaTra.App.Areas.Manifest.PlanKind;

/// <summary>Planning and Context (Areas/Manifest), through the services as PageRegistry binds them.</summary>
public class ManifestTests
{
    const string Site = SampleManifestData.Project;

    // A transport that answers program.php and suggest-dismissed.php the way the server does, and keeps what it was sent.
    sealed class Wire : IManifestTransport
    {
        public readonly List<(string Path, string Body)> Sent = new();
        public System.Func<string, string, ManifestHttpResponse> Answer = (p, b) => new ManifestHttpResponse { HttpStatus = 200, RawBody = "{\"ok\":true,\"data\":{}}" };
        public bool HasSession => true;
        // Later answers after a turn, as the network does, instead of before the call returns.
        public bool Later;
        public async Task<ManifestHttpResponse> PostJsonAsync(string path, string body, int timeoutMs)
        {
            Sent.Add((path, body));
            if (Later) await Task.Yield();
            return Answer(path, body);
        }
    }

    static ManifestHttpResponse Ok(string data) => new() { HttpStatus = 200, RawBody = "{\"ok\":true,\"data\":" + data + "}" };

    [Fact]
    public async Task Planning_ListsPlansByState_AndTheStatusFilterCategoryAndSearchNarrowThem()
    {
        var r = await new SampleManifestService().ListAsync(Site, PlanKind.Planning);
        Assert.True(r.Ok);
        var now = ManifestProtocol.ItemsFor(r.Items, "NOW");
        var archive = ManifestProtocol.ItemsFor(r.Items, "ARCHIVE");
        Assert.All(now, i => Assert.True(ManifestText.PlanInProgress(i.Status)));
        Assert.All(archive, i => Assert.False(ManifestText.PlanInProgress(i.Status)));
        Assert.Equal(r.Items.Count(i => !i.IsTarget), now.Count + archive.Count);
        Assert.Equal("Add two-factor login for managers", Assert.Single(r.Items, i => ManifestProtocol.InCategory(i, "SECURITY")).Title);
        Assert.Equal("Fix VAT rounding on invoices", Assert.Single(r.Items, i => ManifestProtocol.Matches(PlanKind.Planning, i, "vat INVOICES")).Title);
    }

    [Fact]
    public async Task Planning_AddChecksForDuplicatesFirst_ThenTheNewPlanIsListed()
    {
        var svc = new SampleManifestService();
        var input = new GalsaTra.ProjectPlanClient.PlanInput { Title = "Keep PHP sessions in Redis", Objective = "Share the sessions between the nodes.", Category = "INFRASTRUCTURE", AppliesTo = "BOTH" };
        Assert.Equal("Write a title.", ManifestProtocol.ValidatePlan(new GalsaTra.ProjectPlanClient.PlanInput(), true));
        Assert.Null(ManifestProtocol.ValidatePlan(input, true));
        var check = await svc.CheckAsync(Site, PlanKind.Planning, ManifestProtocol.CheckText(input), null, null);
        Assert.Equal("duplicate", check.Verdict);
        Assert.False(ManifestProtocol.SaveDirectly(check));
        var before = await svc.ListAsync(Site, PlanKind.Planning);
        var id = ManifestProtocol.NewId(PlanKind.Planning, System.DateTime.UtcNow, 7);
        var w = await svc.WriteAsync(ManifestProtocol.PlanAddBody(Site, id, input, ManifestProtocol.NextOrder(before.Items), before.Revision));
        Assert.True(w.Ok);
        Assert.Contains((await svc.ListAsync(Site, PlanKind.Planning)).Items, i => i.Id == id && i.Title == input.Title);
    }

    [Fact]
    public async Task Planning_VoteCountsOnce_AndWithdrawingTakesItBack()
    {
        var svc = new SampleManifestService();
        var plan = (await svc.ListAsync(Site, PlanKind.Planning)).Items.First(i => i.Votes is { CanVote: true, YouVoted: false } && ManifestText.PlanInProgress(i.Status));
        var n = plan.Votes.Count;
        var cast = await svc.VoteAsync(ManifestProtocol.VoteBody(Site, plan.Id, true));
        Assert.True(cast.Ok && cast.Votes.YouVoted);
        Assert.Equal(n + 1, cast.Votes.Count);
        Assert.Equal(n + 1, (await svc.VoteAsync(ManifestProtocol.VoteBody(Site, plan.Id, true))).Votes.Count);
        Assert.Equal(n, (await svc.VoteAsync(ManifestProtocol.VoteBody(Site, plan.Id, false))).Votes.Count);
    }

    [Fact]
    public async Task Rules_RemovingARuleListsItAmongTheRemovedRules()
    {
        var svc = new SampleManifestService();
        var list = await svc.ListAsync(Site, PlanKind.Environment);
        var rule = list.Items[0];
        Assert.True((await svc.WriteAsync(ManifestProtocol.RetireBody(Site, PlanKind.Environment, rule, list.Revision))).Ok);
        var after = await svc.ListAsync(Site, PlanKind.Environment);
        Assert.DoesNotContain(after.Items, i => i.Id == rule.Id);
        Assert.Equal(list.RetiredTotal + 1, after.RetiredTotal);
        Assert.Equal(rule.Id, (await svc.RetiredRulesAsync(Site)).Items[0].Id);
    }

    [Fact]
    public async Task Suggestions_DismissRestoreAndDeleteMoveThemBetweenTheLists()
    {
        var svc = new SampleManifestService();
        var sug = (await svc.SuggestionsAsync(Site, "planning", false)).Items[0];
        var after = await svc.DismissSuggestionAsync(Site, "planning", sug.Id, "Not now");
        Assert.DoesNotContain(after.Items, s => s.Id == sug.Id);
        var dismissed = await svc.DismissedAsync(Site, "planning");
        Assert.Equal("Not now", dismissed.Items.Single(d => d.Id == sug.Id).Reason);
        Assert.True((await svc.RestoreDismissedAsync(Site, "planning", sug.Id)).Visible);
        Assert.Contains((await svc.SuggestionsAsync(Site, "planning", false)).Items, s => s.Id == sug.Id);
        var old = dismissed.Items.First(d => d.Id != sug.Id);
        Assert.True((await svc.DeleteDismissedAsync(Site, "planning", old.Id)).Ok);
        var left = await svc.DismissedAsync(Site, "planning");
        Assert.DoesNotContain(left.Items, d => d.Id == old.Id);
        Assert.Equal(1, left.DeletedCount);
    }

    [Fact]
    public async Task LiveService_ListsThroughProgramPhp_AndReadsTheDismissedPage()
    {
        var wire = new Wire
        {
            Answer = (path, body) => path == "/coord/program.php"
                ? Ok("{\"program_revision\":12,\"planning\":{\"items\":[{\"id\":\"RDM-U20261111090000-0001\",\"title\":\"Move sessions\",\"status\":\"ACTIVE\"}]}}")
                : body.Contains("\"list\"")
                    ? Ok("{\"items\":[{\"id\":\"SUG-1\",\"title\":\"Old idea\",\"by_label\":\"Dana\"}],\"deleted_count\":2}")
                    : new ManifestHttpResponse { HttpStatus = 404, RawBody = "{\"ok\":false,\"code\":\"ERR_NO_SUGGESTION\"}" },
        };
        var svc = new ManifestService(wire);
        var list = await svc.ListAsync(Site, PlanKind.Planning);
        Assert.Equal(12, list.Revision);
        Assert.Equal("Move sessions", Assert.Single(list.Items).Title);
        Assert.Contains("\"lean\":true", wire.Sent[0].Body);
        var dis = await svc.DismissedAsync(Site, "planning");
        Assert.Equal(("SUG-1", "Dana", 2), (dis.Items[0].Id, dis.Items[0].ByLabel, dis.DeletedCount));
        // Restoring what the server no longer holds is not a failure: the row is gone either way.
        var gone = await svc.RestoreDismissedAsync(Site, "planning", "SUG-1");
        Assert.True(gone.Ok);
        Assert.Equal("ERR_NO_SUGGESTION", gone.Code);
    }

    [Fact]
    public async Task Context_FiltersByAgentTypeAndPeriod()
    {
        var rules = (await new SampleManifestService().ListAsync(Site, PlanKind.Environment)).Items;
        var mem = await new SampleAgentMemoryService().ListAsync(Site, false);
        var all = ContextModel.Build(rules, mem);
        var now = new System.DateTime(2026, 11, 18, 12, 0, 0, System.DateTimeKind.Utc);
        ManifestText.Zone = System.TimeZoneInfo.Utc;
        var sam = ContextModel.Filter(all, "", "sam lee", "", 0, now, null);
        Assert.Equal(2, sam.Count);
        Assert.All(sam, e => Assert.Equal("Sam Lee", e.Author));
        Assert.All(ContextModel.Filter(all, "", "", ContextEntry.MemoryType, 0, now, null), e => Assert.True(e.IsMemory));
        var lastDay = ContextModel.Filter(all, "", "", ContextEntry.MemoryType, 1, now, null);
        Assert.Equal("agent.0a1b2c3d4e.feedback_ftp.md", Assert.Single(lastDay).Memory!.Name);
    }

    [Fact]
    public async Task Context_HideAndBulkRestoreChangeWhatTheMemoryListShows()
    {
        var m = new ContextMemory(new SampleAgentMemoryService(), Site);
        m.Start();
        await m.Loaded;
        var first = m.Entries[0];
        await m.Correct(first, "hide");
        Assert.DoesNotContain(m.Entries, e => e.Name == first.Name);
        await m.ToggleHidden();
        Assert.True(m.Entries.Single(e => e.Name == first.Name).Hidden);
        m.SelectOnly(m.Entries.Select(e => e.Name));
        Assert.Equal(new[] { first.Name }, m.SelectedFor("restore").Select(e => e.Name));
        await m.RestoreSelected();
        Assert.All(m.Entries, e => Assert.False(e.Hidden));
    }

    [Fact]
    public async Task KnowledgeBase_AiSwitchAndUpdateNowPostToTheChronicle_AndAFailureSaysWhy()
    {
        var wire = new Wire();
        var svc = new ChronicleService(() => wire);
        Assert.Null(await svc.SwitchAiAsync(Site, false));
        Assert.Equal(ChronicleProtocol.Path, wire.Sent[0].Path);
        Assert.Contains("\"action\":\"ai\",\"enabled\":false", wire.Sent[0].Body);
        wire.Answer = (p, b) => new ManifestHttpResponse { HttpStatus = 429, RawBody = "{\"ok\":false,\"code\":\"ERR_RATE\",\"message\":\"Updated a moment ago.\"}" };
        Assert.Equal("Updated a moment ago.", await svc.RefreshAsync(Site));
    }

    [AvaloniaFact]
    public async Task KnowledgeBase_LeavingAnEntryOut_ShowsTheFilesEntriesAsReadAgain()
    {
        bool included = true;
        var wire = new Wire { Later = true };
        wire.Answer = (p, b) =>
        {
            if (b.Contains("\"action\":\"select_entries\"")) included = b.Contains("\"included\":true");
            return b.Contains("\"action\":\"entries\"")
                ? Ok("{\"source_document_id\":\"d1\",\"can_select\":true,\"entries\":[{\"entry_id\":\"e1\",\"title\":\"Invoices\",\"included\":" + (included ? "true" : "false") + "}]}")
                : Ok("{}");
        };
        var view = new ChronicleView(new ChronicleService(() => wire), Site);
        view.ToggleEntries("d1");
        await view.EntriesLoaded;
        Assert.True(Assert.Single(view.Entries.Items).Included);
        await view.SelectEntries("d1", new[] { "e1" }, false);
        await view.EntriesLoaded;
        Assert.False(Assert.Single(view.Entries.Items).Included);
    }
    sealed class Unread : IManifestUnread
    {
        public readonly HashSet<string> Ids = new();
        public bool IsUnread(string project, PlanKind kind, string id) => Ids.Contains(id);
        public bool MarkRead(string project, PlanKind kind, string id) => Ids.Remove(id);
    }

    // The pages as a project's tabs open them, over the services bound as PageRegistry binds them in sample mode.
    static ManifestView Page(PlanKind kind, IManifestService svc, IManifestUnread? unread = null)
    {
        var hub = new ServiceHub(true);
        hub.Register<IManifestService>(svc);
        hub.Register<IManifestRequests>(new ManifestRequests());
        hub.Register<IAgentMemoryService>(new SampleAgentMemoryService());
        hub.Register<IMemoryCloudService>(new SampleMemoryCloudService());
        if (unread != null) hub.Register<IManifestUnread>(unread);
        GalsaTra.App.Shell.IPage page = kind == PlanKind.Planning ? new PlanningPage() : new RulesPage();
        return Assert.IsType<ManifestView>(page.Build(hub));
    }

    [AvaloniaFact]
    public async Task PlanningPage_AddWithAnEmptyTitleShowsThePagesOwnError()
    {
        var view = Page(PlanKind.Planning, new SampleManifestService());
        await view.FirstLoad;
        Assert.Equal("content", view.StateName);
        view.PrimaryButton.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        await view.LastEditor!.Save();
        Assert.Equal("Write a title.", view.LastEditor.BannerText);
    }

    [AvaloniaFact]
    public async Task PlanningPage_VoteAndDismissChangeWhatItShows_AndOpeningAnItemMarksItRead()
    {
        var unread = new Unread();
        var svc = new SampleManifestService();
        var view = Page(PlanKind.Planning, svc, unread);
        await view.FirstLoad;
        var plan = view.Items.First(i => i.Votes is { CanVote: true, YouVoted: false } && ManifestText.PlanInProgress(i.Status));
        var n = plan.Votes.Count;
        await view.ToggleVote(plan);
        Assert.Equal(n + 1, view.Items.Single(i => i.Id == plan.Id).Votes.Count);
        var sugs = view.DismissedMenuCount;
        view.ToggleSuggestions();
        await view.DismissSuggestion((await svc.SuggestionsAsync(Site, "planning", false)).Items[0], null);
        Assert.Equal(sugs + 1, view.DismissedMenuCount);
        unread.Ids.Add(plan.Id);
        view.OpenItem(plan);
        Assert.Empty(unread.Ids);
    }

    [AvaloniaFact]
    public async Task ContextPage_ShowsRulesAndMemories_TheTypeFilterNarrowsThem_AndHidingTakesOneAway()
    {
        var view = Page(PlanKind.Environment, new SampleManifestService());
        await view.FirstLoad;
        await view.Memory!.Loaded;
        Assert.Contains(view.ContextEntries, e => e.IsRule);
        Assert.Contains(view.ContextEntries, e => e.IsMemory);
        view.PickContextType(ContextEntry.MemoryType);
        Assert.All(view.ContextShown, e => Assert.True(e.IsMemory));
        Assert.NotNull(view.ContextChips);
        var first = view.ContextShown[0].Memory!;
        await view.Memory.Correct(first, "hide");
        Assert.DoesNotContain(view.ContextEntries, e => e.IsMemory && e.Memory!.Name == first.Name);
    }
}
