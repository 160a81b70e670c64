using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalsaTra.App.Areas.Projects;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Services;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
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

    [Fact]
    public void RowMenu_OwnerRemoves_CollaboratorLeaves()
    {
        Assert.Equal(new List<string> { "Activity", "Connections", "Project settings", "-", "Remove project…" },
            ProjectsRules.RowMenu(false, ProjectExit.Remove));
        Assert.Equal(new List<string> { "Activity", "Project settings", "-", "Leave project…" },
            ProjectsRules.RowMenu(true, ProjectExit.Leave));
    }

    [Fact]
    public void ExportCodeMap_WritesCodemapMd_FromEveryPage()
    {
        var pages = new Queue<string>(new[]
        {
            "{\"ok\":true,\"data\":{\"complete\":true,\"indexed_at\":\"2026-11-10T08:00:00Z\",\"next_cursor\":\"c2\",\"files\":[{\"path\":\"index.php\",\"symbols\":[]}]}}",
            "{\"ok\":true,\"data\":{\"files\":[{\"path\":\"lib/cart.php\",\"symbols\":[]}]}}",
        });
        var bodies = new List<string>();
        string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "codemap-" + Guid.NewGuid().ToString("N") + ".md");
        try
        {
            var r = CoreCodeMapExport.Run("www.example.com", path, "tok", (p, body, tok, ms) =>
            {
                bodies.Add(body);
                return new GalsaTra.ApiResponse { Ok = true, HttpStatus = 200, RawBody = pages.Dequeue() };
            }, new DateTime(2026, 11, 11, 12, 0, 0, DateTimeKind.Utc));
            Assert.True(r.Ok, r.Body);
            Assert.Contains("\"cursor\":\"c2\"", bodies[1]);
            string md = System.IO.File.ReadAllText(path);
            Assert.StartsWith("# CODEMAP - www.example.com", md);
            Assert.Contains("lib/cart.php", md);
            Assert.False(CoreCodeMapExport.Run("www.example.com", path + ".x", "", null, DateTime.UtcNow).Ok);
        }
        finally { System.IO.File.Delete(path); }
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

    // ---- the pages themselves, headless ----

    private static IServiceHub SampleHub(IProjectsService svc)
    {
        var hub = new ServiceHub(true);
        hub.Register<IProjectsService>(svc);
        return hub;
    }

    private static void Pump(int ms = 50)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        do { Dispatcher.UIThread.RunJobs(); } while (DateTime.UtcNow < until);
    }

    [AvaloniaFact]
    public void ProjectsPage_LoadsAndTheSearchBoxFiltersTheRows()
    {
        var view = new ProjectsView(SampleHub(new SampleProjectsService { Latency = TimeSpan.Zero }));
        var w = new Window { Content = view, Width = 900, Height = 700 };
        w.Show();
        Pump();
        Assert.Equal(ProjectsViewState.Full, view.State);
        Assert.Equal(6, view.Rows.Count);
        view.SearchBox.Text = "shop";
        Pump();
        Assert.Equal(new[] { "shop.example.org" }, view.Rows.Where(r => r.IsVisible).Select(r => r.Item.Name));
        view.SearchBox.Text = "nothing-like-this";
        view.SearchTick();               // what Enter (or the debounce timer) does
        view.LastSearch.Wait(2000);
        Pump();
        Assert.NotNull(view.NoMatchText);
        w.Close();
    }

    [AvaloniaFact]
    public async Task ProjectsPage_ShownAgain_StillFollowsProjectChanges()
    {
        var svc = new SampleProjectsService { Latency = TimeSpan.Zero };
        var view = new ProjectsView(SampleHub(svc));
        var w = new Window { Content = view, Width = 900, Height = 700 };
        w.Show();
        Pump();
        w.Content = null;               // the shell shows another page, then this one again
        Pump();
        w.Content = view;
        Pump();
        Assert.True((await svc.RemoveProjectAsync("blog.example.net", false, null)).Ok);
        Pump(300);
        Assert.DoesNotContain("blog.example.net", view.Rows.Select(r => r.Item.Name));
        w.Close();
    }

    [AvaloniaFact]
    public void NewProjectForm_EmptyHostShowsTheFormsOwnError()
    {
        var view = new NewProjectView(SampleHub(new SampleProjectsService { Latency = TimeSpan.Zero }));
        var w = new Window { Content = view, Width = 900, Height = 800 };
        w.Show();
        view.SiteBox.Text = "www.brand-new.com";
        view.UserBox.Text = "me";
        view.PasswordBox.Text = "pw";
        view.HostBox.Text = "";
        Pump();
        Assert.Equal("Still needed: FTP server.", view.MissingText);
        view.HostBox.Text = "ftp.brand-new.com";
        Pump();
        Assert.Equal("", view.MissingText);
        w.Close();
    }

    [AvaloniaFact]
    public void InsightsHeatmap_ClickADayOrAMonthHead()
    {
        var today = new DateTime(2026, 11, 11);
        var days = new List<InsightsDay> { new() { Date = today.AddDays(-3), Count = 4, Score = 4 }, new() { Date = today, Count = 1, Score = 1 } };
        var map = new DayHeatmap(days, today, today.AddDays(-40));
        map.Measure(new Size(600, 200));
        map.Arrange(new Rect(0, 0, 600, 200));
        Assert.Equal(4, map.Level(today.AddDays(-3)));
        Assert.Equal(1, map.Level(today));
        Assert.Equal(0, map.Level(today.AddDays(-1)));
        DateTime? day = null, month = null;
        map.DayClicked += d => day = d;
        map.MonthClicked += m => month = m;
        var cell = map.Cells.First(c => c.Key == today.AddDays(-3)).Value;
        Assert.True(map.Activate(cell.Center));
        Assert.Equal(today.AddDays(-3), day);
        var head = map.Heads.Last();
        Assert.True(map.Activate(head.Value.Center));
        Assert.Equal(new DateTime(2026, 11, 1), month);
    }

    [AvaloniaFact]
    public void SampleMode_EveryProjectsAndWorkspacePageOpens()
    {
        var hub = new ServiceHub(true);
        var table = GalsaTra.App.Shell.PageRegistry.Build(hub);
        Assert.DoesNotContain(table.Errors, e => e.Contains("Projects") || e.Contains("Workspace"));
        var pages = table.PagesOf("Projects").Concat(table.PagesOf("Workspace")).ToList();
        Assert.Equal(new[] { "Projects", "New project" }, table.PagesOf("Projects").Select(p => p.Title));
        Assert.Equal(5, table.PagesOf("Workspace").Count);
        foreach (var page in pages)
        {
            var w = new Window { Content = page.Build(hub), Width = 1000, Height = 800 };
            w.Show();
            Pump();
            Assert.NotNull(w.Content);
            w.Close();
        }
    }

    [AvaloniaFact]
    public void CoworkingTab_ShowsTheLiveMonitorWithTheAssignmentsBoard()
    {
        var hub = new ServiceHub(true);
        var table = GalsaTra.App.Shell.PageRegistry.Build(hub);
        var page = table.PagesOf("Workspace").First(p => p is CoworkingTabPage);
        var w = new Window { Content = page.Build(hub), Width = 1000, Height = 800 };
        w.Show();
        Pump(200);
        var tab = w.GetVisualDescendants().OfType<CoworkingTabView>().Single();
        var monitor = tab.Monitor;
        Assert.NotNull(monitor);
        Assert.Contains(monitor!, w.GetVisualDescendants());
        monitor.Ready.Wait(2000);
        Pump(100);
        Assert.True(monitor.Board!.Ok);
        Assert.NotNull(monitor.Model);
        var card = monitor.Board.Activities.First(a => a.Can("accept"));
        monitor.Act(card.Id, "accept").Wait(2000);
        Pump(100);
        Assert.Equal("ACCEPTED", monitor.Board.Activities.First(a => a.Id == card.Id).State);
        w.Close();
    }

    [Fact]
    public async Task NewProject_TestConnection_DirectFtpThroughTheCore()
    {
        // GALSATRA_TEST_FTP=host:port:user:password names a real FTP server (stubs/ftp/start-ftp.sh).
        var f = (Environment.GetEnvironmentVariable("GALSATRA_TEST_FTP") ?? "").Split(':', 4);
        if (f.Length < 4) Assert.Skip("GALSATRA_TEST_FTP is not set: no FTP server to run the job against");
        var svc = new CoreProjectsService();
        try
        {
            var draft = new HostingDraft { Name = "ftp-test.example.com", Host = f[0], Port = int.Parse(f[1]), User = f[2], Password = f[3] };
            Assert.StartsWith("OK", await svc.TestHostingAsync(draft));
            draft.Password = f[3] + "-wrong";
            Assert.StartsWith("ERR", await svc.TestHostingAsync(draft));
        }
        finally { svc.Dispose(); }
    }
}

// Adding and removing a project live: CoreProjectsService as PageRegistry binds it in live mode,
// the core loaded over a temporary data folder, against the cloud stand-in (stubs/CloudStandIn).
[Collection("GalsaTra environment")]
public class ProjectsLiveTests : IAsyncLifetime
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };
    GalsaTra.Stubs.CloudStandIn.StandInHost _cloud = null!;
    readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
    readonly string?[] _old = new string?[Vars.Length];
    string _oldBase = "";

    public async ValueTask InitializeAsync()
    {
        var root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "gtp-" + Guid.NewGuid().ToString("N")[..10]);
        for (int i = 0; i < Vars.Length; i++)
        {
            _old[i] = Environment.GetEnvironmentVariable(Vars[i]);
            Environment.SetEnvironmentVariable(Vars[i], System.IO.Path.Combine(root, Vars[i].ToLowerInvariant()));
        }
        System.IO.Directory.CreateDirectory(GalsaTra.AppPaths.BaseDir);
        _cloud = new GalsaTra.Stubs.CloudStandIn.StandInHost(null, System.IO.TextWriter.Null);
        _cloud.CodeIssued += (email, code) => { lock (_codes) _codes[email] = code; };
        string url = await _cloud.StartAsync(0);
        _oldBase = GalsaTra.RemoteApi.BaseUrl;
        Assert.True(GalsaTra.RemoteApi.SetBaseUrl(url));
    }

    public async ValueTask DisposeAsync()
    {
        try { GalsaTra.App.CoreBoot.ClearSession("test"); } catch { }
        GalsaTra.App.CoreBoot.ResetForTests();
        GalsaTra.RemoteApi.SetBaseUrl(_oldBase);
        await _cloud.DisposeAsync();
        for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _old[i]);
    }

    static void Boot(GalsaTra.AuthState st)
    {
        GalsaTra.App.CoreBoot.ResetForTests();
        Assert.True(GalsaTra.App.CoreBoot.EnsureLoaded().Status == GalsaTra.App.CoreBootStatus.Loaded);
        GalsaTra.App.CoreBoot.SetSession(st, "test");
    }

    [Fact]
    public async Task AddedProject_IsListedAfterARestart_AndRemovingTakesItAway()
    {
        var f = (Environment.GetEnvironmentVariable("GALSATRA_TEST_FTP") ?? "").Split(':', 4);
        if (f.Length < 4) Assert.Skip("GALSATRA_TEST_FTP is not set: no FTP server to run the job against");
        var reg = GalsaTra.AuthClient.Register(new GalsaTra.AuthClient.RegisterArgs { FirstName = "Pat", LastName = "Test", Phone = "", Email = "pat@example.org", Gender = "" });
        Assert.True(reg.Ok, reg.Describe());
        string code; lock (_codes) code = _codes["pat@example.org"];
        Assert.True(GalsaTra.AuthClient.VerifyRegistrationOtp("pat@example.org", code, false, "test-pc", out GalsaTra.AuthState st).Ok);

        Boot(st);
        var svc = new CoreProjectsService();
        const string site = "live.example.com";
        var draft = new HostingDraft { Name = site, Host = f[0], Port = int.Parse(f[1]), User = f[2], Password = f[3], RemoteRoot = "/" };
        draft.LocalFolder = ProjectsRules.LocalFolderFor(svc.BaseDir, site);
        var made = await svc.CreateProjectAsync(draft, false);
        for (int i = 0; made.Ask != null && i < 5; i++) made = await made.Ask.Next();   // the user answers yes
        Assert.True(made.Ok, made.ErrorTitle + " " + made.ErrorText + (made.Ask != null ? made.Ask.Title + ": " + made.Ask.Text : ""));
        svc.Dispose();

        Boot(st);   // a restart: the core loads config.txt again
        var again = new CoreProjectsService();
        try
        {
            Assert.Contains(site, (await again.LoadAsync()).Projects.Select(p => p.Name));
            var removed = await again.RemoveProjectAsync(site, false, null);
            Assert.True(removed.Ok, removed.Message);
            Assert.DoesNotContain(site, (await again.LoadAsync()).Projects.Select(p => p.Name));
        }
        finally { again.Dispose(); }
    }

    [Fact]
    public void RemovedMember_StartingAgain_IsNotOfferedTheProjectAsNotOnTheServer()
    {
        GalsaTra.AuthState Up(string email)
        {
            Assert.True(GalsaTra.AuthClient.Register(new GalsaTra.AuthClient.RegisterArgs { FirstName = email[..2], LastName = "Test", Phone = "", Email = email, Gender = "" }).Ok);
            string code; lock (_codes) code = _codes[email];
            Assert.True(GalsaTra.AuthClient.VerifyRegistrationOtp(email, code, false, "test-pc", out GalsaTra.AuthState st).Ok);
            return st;
        }
        var owner = Up("ul@example.org");
        var guest = Up("va@example.org");
        const string site = "shared.example.com";
        Assert.True(GalsaTra.AuthClient.ProjectsAdd(owner.Token, site, "", "Shared", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        Assert.True(GalsaTra.AuthClient.InviteSend(owner.Token, "va@example.org", site, "", "FTP", null, "127.0.0.1", 21, "web", "/").Ok);
        var inv = (Dictionary<string, object>)GalsaTra.MiniJson.Arr(GalsaTra.MiniJson.Obj(GalsaTra.MiniJson.ParseObject(GalsaTra.AuthClient.InviteList(guest.Token).RawBody), "data"), "incoming")[0];
        Assert.True(GalsaTra.AuthClient.InviteAcceptApi(guest.Token, GalsaTra.MiniJson.Str(inv, "invite_id")).Ok);
        Assert.True(GalsaTra.AuthClient.RevokeCollaborator(owner.Token, "va@example.org", site).Ok);

        // Va's app starts again with the site still in its config; the shell's first hydration
        // finds the list's row with access "revoked" and the cloud otherwise empty.
        Boot(guest);
        lock (GalsaTra.App.CoreBoot.ConfigLock) GalsaTra.App.CoreBoot.Config.Sites[site] = new GalsaTra.SC();
        int asked = -1;
        using (var bg = new GalsaTra.App.Services.Background.ShellBackgroundService(new GalsaTra.App.Services.Background.ShellBackgroundOptions
            { Post = a => a(), Background = a => a(), StartCoreLoops = false, ConnectionProbe = false }))
        {
            bg.CloudEmptyDetected += (local, _) => asked = local;
            bg.Start();
        }
        Assert.True(GalsaTra.ShellMembership.IsNonMember(site));
        Assert.Equal(-1, asked);
    }
}
