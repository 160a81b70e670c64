using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalsaTra.App.Areas.Projects;
using GalsaTra.App.Areas.Workspace;
using Xunit;

namespace GalsaTra.Tests;

// Projects, New project and the project workspace, through the services and rules the pages use.
public class ProjectsTests
{
    private static SiteCheck GoodSite() => new SiteCheck { State = SiteCheck.Kind.Ok, Value = "www.example.com", CanContinue = true };

    // The New project form's own check, called as NewProjectView.MissingNow calls it.
    private static List<string> Missing(string host, string user = "me", string pass = "pw", string root = "")
        => ProjectsRules.MissingFor(GoodSite(), siteApplies: true, "www.example.com", hosting: true,
            editMode: false, host, user, pass, root);

    [Fact]
    public void NewProject_EmptyOrUnknownHost_IsRefusedByTheFormsOwnCheck()
    {
        Assert.Equal("Still needed: FTP server.", ProjectsRules.MissingText(Missing("")));
        Assert.Equal(new List<string> { "a valid FTP server (e.g. ftp.example.com)" }, Missing("localhost-only"));
        Assert.Equal("Still needed: user and password.", ProjectsRules.MissingText(Missing("ftp.example.com", "", "")));
        Assert.Empty(Missing("ftp.example.com"));
    }

    [Fact]
    public void ProjectSearch_EveryTermMustAppear()
    {
        Assert.True(ProjectsRules.ProjectMatches("shop blog", "My Blog Shop"));
        Assert.False(ProjectsRules.ProjectMatches("shop blog", "My Shop"));
        Assert.True(ProjectsRules.ProjectMatches("  ", "anything"));
    }

    private static List<string> Names(ProjectList l) => l.Projects.Select(p => p.Name).ToList();

    [Fact]
    public async Task SampleProjectsPage_FinishesLoading_AndListsTheProjects()
    {
        // As PageRegistry binds it in sample mode: no scenario set.
        IProjectsService svc = new SampleProjectsService();
        var load = svc.LoadAsync();
        Assert.Same(load, await Task.WhenAny(load, Task.Delay(5000)));
        var list = await load;
        Assert.Contains("www.example.com", Names(list));
        Assert.Equal(6, list.Projects.Count);
    }

    [Fact]
    public async Task SampleProjects_RemoveAndLeave_TakeTheProjectAway()
    {
        var svc = new SampleProjectsService { Latency = TimeSpan.Zero };
        int changed = 0;
        svc.Changed += () => changed++;
        Assert.True((await svc.RemoveProjectAsync("blog.example.net", false, null)).Ok);
        Assert.True((await svc.LeaveProjectAsync("shop.example.org")).Ok);
        var names = Names(await svc.LoadAsync());
        Assert.DoesNotContain("blog.example.net", names);
        Assert.DoesNotContain("shop.example.org", names);
        Assert.False(svc.ProjectExists("blog.example.net"));
        Assert.Equal(2, changed);
    }

    [Fact]
    public async Task SampleProjects_AcceptOrDeclineAnInvitation()
    {
        var svc = new SampleProjectsService { Latency = TimeSpan.Zero, Scenario = SampleScenario.WithInvites };
        var invite = Assert.Single((await svc.LoadAsync()).Invites);
        await svc.AcceptInviteAsync(invite.InviteId, invite.SiteName);
        var after = await svc.LoadAsync();
        Assert.Empty(after.Invites);
        Assert.Equal(invite.SiteName, after.Projects[0].Name);

        var other = new SampleProjectsService { Latency = TimeSpan.Zero, Scenario = SampleScenario.WithInvites };
        await other.DeclineInviteAsync(invite.InviteId);
        var declined = await other.LoadAsync();
        Assert.Empty(declined.Invites);
        Assert.DoesNotContain(invite.SiteName, Names(declined));
    }

    [Fact]
    public async Task SampleProjects_RefreshFromCloud_AndSearchAcrossPlanningChatsRules()
    {
        var svc = new SampleProjectsService { Latency = TimeSpan.Zero };
        Assert.Equal(RefreshOutcome.Kind.Reachable, (await svc.RefreshFromCloudAsync()).Result);
        svc.SignedIn = false;
        Assert.Equal(RefreshOutcome.Kind.NotSignedIn, (await svc.RefreshFromCloudAsync()).Result);

        var hits = await svc.SearchAsync("php staging");
        Assert.True(hits.Has("staging.example.com"));
        Assert.True(hits.Has("www.example.com"));
        Assert.Equal("Found in rules: W9TP3K Staging runs PHP 8.1", hits.Why("staging.example.com"));
        Assert.Null(await svc.SearchAsync("ab"));
    }

    [Fact]
    public async Task SampleNewProject_TestBrowseAndAdd()
    {
        var svc = new SampleProjectsService { Latency = TimeSpan.Zero };
        var draft = new HostingDraft { Name = "new.example.com", Host = "ftp.example.com", User = "me", Password = "pw" };
        Assert.Equal("OK", await svc.TestHostingAsync(draft));
        Assert.StartsWith("ERR|530", await svc.TestHostingAsync(new HostingDraft { Host = "ftp.example.com", User = "wrong" }));
        var folders = await svc.ListRemoteFoldersAsync(draft, "/www.example.com/");
        Assert.Equal(new[] { "wp-admin", "wp-content", "wp-includes" }, folders.Folders);
        Assert.True((await svc.CreateProjectAsync(draft, false)).Ok);
        Assert.Equal("new.example.com", (await svc.LoadAsync()).Projects[0].Name);
        Assert.True(svc.ProjectExists("NEW.example.com"));
    }

    // ---- the project workspace, on the sample services PageRegistry binds in sample mode ----

    private const string Main = "www.example.com";

    [Fact]
    public async Task Overview_BriefRegisterHeaderMenuAndWorkloadStudy()
    {
        var svc = new SampleWorkspaceService();
        Assert.True((await svc.GetBriefAsync(Main)).Ok);
        Assert.True(svc.NotRegisteredOnServer("new.example.com"));
        Assert.True((await svc.RegisterOnServerAsync("new.example.com")).Ok);
        Assert.Contains("register:new.example.com", svc.Requests);
        Assert.Contains(Main, await svc.GetProjectInfoTextAsync(Main));
        Assert.Equal(12, (await svc.GetProjectAsync(Main)).Unread["activity"]);
        await svc.MarkAllReadAsync(Main, new[] { "activity" });
        Assert.False((await svc.GetProjectAsync(Main)).Unread.TryGetValue("activity", out var n) && n > 0);

        var census = await new SampleWorkloadCensusService().GetCensusAsync(Main);
        Assert.True(WorkloadStudyModel.From(census, svc.UtcNow, svc.Zone).Visible);
    }

    [Fact]
    public async Task Coworking_SuspendResume_ManagersAndAssignments()
    {
        var pref = new SampleCoworkingPrefService();
        var off = await pref.SetAsync(Main, false);
        Assert.True(off.Ok && !off.On && off.Changed);
        Assert.True((await pref.SetAsync(Main, true)).On);

        var svc = new SampleWorkspaceService();
        await svc.InviteManagerAsync(Main, "new@example.com");
        var members = await svc.GetMembersAsync(Main);
        var invite = Assert.Single(members.Invites, i => i.Email == "new@example.com");
        await svc.RevokeInviteAsync(Main, invite.Id);
        await svc.RevokeAccessAsync(Main, "u2");
        members = await svc.GetMembersAsync(Main);
        Assert.DoesNotContain(members.Invites, i => i.Email == "new@example.com");
        Assert.DoesNotContain(members.Members, m => m.UserId == "u2");

        var board = new SampleCoworkingAssignmentsService();
        var forYou = (await board.BoardAsync(Main)).ForYou.First(a => a.Can("accept"));
        var accepted = await board.ActAsync(Main, forYou.Id, "accept", "");
        Assert.True(accepted.Ok);
        Assert.Equal("ACCEPTED", accepted.Assignment.State);
        Assert.False((await board.ActAsync(Main, forYou.Id, "accept", "")).Ok);
    }

    [Fact]
    public async Task Coworking_ActivityAndCapacity_BecomeTheMonitorsRows()
    {
        var cap = await new SampleContributorsCapacityService().GetAsync(Main, true);
        var act = await new SampleCoworkingActivityService().GetAsync(Main);
        var census = await new SampleWorkloadCensusService().GetCensusAsync(Main);
        var m = CoworkingModel.From(new List<KeyValuePair<string, ContributorsCapacity>> { new(Main, cap) },
            act, census, TimeZoneInfo.Utc, false);
        Assert.Equal("data", m.State);
        Assert.NotEmpty(m.Rows);
        Assert.True(m.ShowActivity);
        var none = CoworkingModel.From(new List<KeyValuePair<string, ContributorsCapacity>>(), null, null, TimeZoneInfo.Utc, true);
        Assert.Equal("noproject", none.State);
    }

    [Fact]
    public async Task Insights_StatsAndDays()
    {
        var svc = new SampleWorkspaceService();
        var s = await svc.GetInsightsAsync(Main);
        Assert.True(s.Ok);
        Assert.NotEmpty(s.Days);
        Assert.NotEmpty(WsText.Metrics(s));
        Assert.True(WsText.PeriodStart(s) <= s.Today);
    }

    [Fact]
    public async Task Connections_HostingSaveAndDatabasesAddRemove()
    {
        var svc = new SampleWorkspaceService();
        var c = await svc.GetConnectionsAsync(Main);
        var hosting = c.Hosting.Clone();
        hosting.Host = "ftp2.example.com";
        Assert.True((await svc.SaveHostingAsync(Main, hosting, "pw")).Ok);
        Assert.Equal("ftp2.example.com", (await svc.GetConnectionsAsync(Main)).Hosting.Host);
        // The sheet that still holds the old revision is refused.
        Assert.False((await svc.SaveHostingAsync(Main, hosting, "pw")).Ok);

        var add = await svc.SaveDatabaseAsync(Main, new DatabaseChange { Kind = DbChangeKind.Add,
            Row = new DatabaseInfo { Name = "reports", Host = "db.example.com", User = "r" }, Password = "x" }, null);
        Assert.Contains(add.Databases, d => d.Name == "reports");
        var removed = await svc.SaveDatabaseAsync(Main, new DatabaseChange { Kind = DbChangeKind.Remove,
            Row = new DatabaseInfo { Name = "reports" } }, null);
        Assert.DoesNotContain(removed.Databases, d => d.Name == "reports");
    }

    [Fact]
    public async Task Settings_NotificationsAndPerCategory()
    {
        var svc = new SampleWorkspaceService();
        await svc.SetNotifyAsync(Main, "planning", false);
        var s = await svc.GetSettingsAsync(Main);
        Assert.False(s.Notify["planning"]);
        Assert.True(s.NotificationsOn);
        await svc.SetNotificationsAsync(Main, false);
        s = await svc.GetSettingsAsync(Main);
        Assert.False(s.NotificationsOn);
        Assert.All(SettingsData.NotifyCategories, c => Assert.False(s.Notify[c]));
    }
}
