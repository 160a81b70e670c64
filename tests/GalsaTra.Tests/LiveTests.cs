using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalsaTra;
using GalsaTra.Stubs.CloudStandIn;
using Xunit;

namespace GalsaTra.Tests;

// The program's own cloud clients, through RemoteApi over HTTP, against the cloud stand-in
// (stubs/CloudStandIn) started in-process on a free 127.0.0.1 port. One test per job.
[Collection("GalsaTra environment")]
public class LiveTests : IAsyncLifetime
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };
    const string CloudDefault = "https://www.galsatra.example/api";

    StandInHost _cloud = null!;
    readonly Dictionary<string, string> _codes = new(StringComparer.OrdinalIgnoreCase);
    readonly string?[] _oldVars = new string?[Vars.Length];
    string _oldBase = CloudDefault;

    public async ValueTask InitializeAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "gtl-" + Guid.NewGuid().ToString("N")[..10]);
        for (int i = 0; i < Vars.Length; i++)
        {
            _oldVars[i] = Environment.GetEnvironmentVariable(Vars[i]);
            Environment.SetEnvironmentVariable(Vars[i], Path.Combine(root, Vars[i].ToLowerInvariant()));
        }
        Directory.CreateDirectory(AppPaths.BaseDir);
        _cloud = new StandInHost(null, TextWriter.Null);
        _cloud.CodeIssued += (email, code) => { lock (_codes) _codes[email] = code; };
        string url = await _cloud.StartAsync(0);
        _oldBase = RemoteApi.BaseUrl;
        RemoteApi.TestTransport = null;
        RemoteApi.TestTransportStatus = null;
        Assert.True(RemoteApi.SetBaseUrl(url));
    }

    public async ValueTask DisposeAsync()
    {
        RemoteApi.SetBaseUrl(_oldBase);
        await _cloud.DisposeAsync();
        for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _oldVars[i]);
    }

    string Code(string email) { lock (_codes) return _codes[email]; }

    /// <summary>Registers an account and signs it in with the code the stand-in printed.</summary>
    AuthState SignUp(string email, string first)
    {
        var reg = AuthClient.Register(new AuthClient.RegisterArgs { FirstName = first, LastName = "Test", Phone = "", Email = email, Gender = "" });
        Assert.True(reg.Ok, reg.Describe());
        var ok = AuthClient.VerifyRegistrationOtp(email, Code(email), false, "test-pc", out AuthState st);
        Assert.True(ok.Ok, ok.Describe());
        Assert.NotNull(st);
        return st;
    }

    [Fact]
    public void SignIn_WithThePrintedCode_OpensASessionThatLogoutEnds()
    {
        var first = SignUp("ada@example.org", "Ada");
        Assert.Equal("Ada", first.FirstName);

        // Later sign-in: a wrong code is refused, the printed one gives a fresh token.
        Assert.True(AuthClient.RequestLoginOtp("ada@example.org", false).Ok);
        string code = Code("ada@example.org");
        string wrong = code == "000000" ? "111111" : "000000";
        var refused = AuthClient.LoginOtp("ada@example.org", wrong, false, "test-pc", out AuthState none);
        Assert.False(refused.Ok);
        Assert.Null(none);
        var ok = AuthClient.LoginOtp("ada@example.org", code, false, "test-pc", out AuthState st);
        Assert.True(ok.Ok, ok.Describe());
        Assert.Equal(first.UserId, st.UserId);
        Assert.NotEqual(first.Token, st.Token);

        Assert.True(AuthClient.Me(st.Token).Ok);
        Assert.Equal("ERR_UNAUTHORIZED", AuthClient.Me(null).Code);
        AuthClient.Logout(st.Token);
        var after = AuthClient.Me(st.Token);
        Assert.False(after.Ok);
        Assert.True(AuthClient.IsSessionEndingResponse(after));
    }

    [Fact]
    public void AddedProject_IsListedAndAnnouncedAsAnEvent()
    {
        var st = SignUp("bo@example.org", "Bo");
        var add = AuthClient.ProjectsAdd(st.Token, "alpha", "", "Alpha site", "127.0.0.1", "FTP", "/www", "ws-1");
        Assert.True(add.Ok, add.Describe());
        string pid = add.DataString("project_id");
        Assert.StartsWith("prj_", pid);

        var list = AuthClient.ProjectsList(st.Token);
        Assert.True(list.Ok);
        Assert.Equal(1, list.DataInt("active_count"));
        var active = new Dictionary<string, ProjectRegistryStore.ProjectEntry>();
        var deleted = new Dictionary<string, string>();
        CloudProjectRegistryHydrator.ParseProjectsBlockForTest(list.RawBody, active, deleted);
        Assert.Equal(pid, active["alpha"].ProjectId);
        Assert.Equal("/www", active["alpha"].RemoteRoot);

        var ev = ProjectRegistryPoller._TestParseEventsArray(AuthClient.ProjectsEvents(st.Token, 0).RawBody);
        Assert.Contains(ev, e => e.Type == "project_added" && e.SiteName == "alpha" && e.ProjectId == pid);

        // Deleted, the same name is not re-added silently: the app gets 410 and asks to restore.
        Assert.True(AuthClient.ProjectsDelete(st.Token, "alpha", pid, "ws-1").Ok);
        Assert.Equal(410, AuthClient.ProjectsAdd(st.Token, "alpha", "", "Alpha site", "127.0.0.1", "FTP", "/www", "ws-1").HttpStatus);
        Assert.True(AuthClient.ProjectsRestore(st.Token, "alpha", pid, "ws-1").Ok);
        Assert.Equal(1, AuthClient.ProjectsList(st.Token).DataInt("active_count"));
    }

    [Fact]
    public void ChatMessage_PostedIsReadBackByAnInvitedMember()
    {
        var owner = SignUp("cy@example.org", "Cy");
        Assert.True(AuthClient.ProjectsAdd(owner.Token, "shop", "", "Shop", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var guest = SignUp("di@example.org", "Di");

        // Invitation: the guest sees it, accepts, and the project is in the guest's list.
        Assert.True(AuthClient.InviteSend(owner.Token, "di@example.org", "shop", "", "FTP", null, "127.0.0.1", 21, "web", "/").Ok);
        var listed = MiniJson.Obj(MiniJson.ParseObject(AuthClient.InviteList(guest.Token).RawBody), "data");
        var inv = Assert.IsType<Dictionary<string, object>>(Assert.Single(MiniJson.Arr(listed, "incoming")));
        Assert.Equal("shop", MiniJson.Str(inv, "site_name"));
        Assert.Equal("cy@example.org", MiniJson.Str(inv, "inviter_email"));
        Assert.True(AuthClient.InviteAcceptApi(guest.Token, MiniJson.Str(inv, "invite_id")).Ok);
        Assert.Contains("\"shop\":{", AuthClient.ProjectsList(guest.Token).RawBody);

        var opened = ChatClient.Post(owner.Token, ChatClient.OpenBody("shop", null, "Hosting", "Can we move the site on Friday?", ChatClient.NewRequestId()));
        Assert.True(opened.Ok, opened.Error);
        string topic = opened.Topic.Id;

        var list = ChatClient.List(guest.Token, "shop", new ChatClient.Query());
        var row = Assert.Single(list.Topics);
        Assert.True(row.Unread);
        var read = ChatClient.Open(guest.Token, "shop", topic);
        Assert.Equal("Can we move the site on Friday?", Assert.Single(read.Messages).Body);
        Assert.Equal("Cy Test", read.Messages[0].By.Label);

        var reply = ChatClient.Post(guest.Token, ChatClient.PostBody("shop", topic, "Yes, Friday works.", ChatClient.NewRequestId()));
        Assert.True(reply.Ok, reply.Error);
        var back = ChatClient.Open(owner.Token, "shop", topic);
        Assert.Equal(new[] { "Can we move the site on Friday?", "Yes, Friday works." }, back.Messages.Select(m => m.Body));
        Assert.True(back.Messages[0].ReadByOthers);
        // Read by the guest, the first message can no longer be edited.
        var edit = ChatClient.Post(owner.Token, ChatClient.EditBody("shop", topic, back.Messages[0].Id, "changed"));
        Assert.Equal("ERR_ALREADY_READ", edit.Code);

        // Someone outside the project reads nothing.
        var stranger = SignUp("ed@example.org", "Ed");
        Assert.False(ChatClient.List(stranger.Token, "shop", new ChatClient.Query()).Ok);
    }

    [Fact]
    public void PlanItem_AddedAgainstTheReadRevision_IsListedAndVoted_AndAStaleWriteIsRefused()
    {
        var st = SignUp("fa@example.org", "Fa");
        Assert.True(AuthClient.ProjectsAdd(st.Token, "blog", "", "Blog", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var before = ProjectPlanClient.List(st.Token, "blog", PlanKind.Planning);
        Assert.True(before.Ok, before.Error);
        Assert.Empty(before.Items);

        var input = new ProjectPlanClient.PlanInput { Title = "New checkout", Objective = "Pay with one click", Status = "PLANNED" };
        string id = ProjectPlanClient.NewId(PlanKind.Planning, DateTime.UtcNow, 1234);
        var w = ProjectPlanClient.Write(st.Token, ProjectPlanClient.PlanAddBody("blog", id, input, 1, before.Revision));
        Assert.True(w.Ok, w.Error);
        Assert.Equal(before.Revision + 1, w.Revision);

        var after = ProjectPlanClient.List(st.Token, "blog", PlanKind.Planning);
        var item = Assert.Single(after.Items);
        Assert.Equal("New checkout", item.Title);
        Assert.Equal("PLANNED", item.Status);

        var stale = ProjectPlanClient.Write(st.Token, ProjectPlanClient.PlanAddBody("blog", id + "X", input, 2, before.Revision));
        Assert.False(stale.Ok);
        Assert.True(stale.Moved);

        var vote = ProjectPlanClient.Vote(st.Token, ProjectPlanClient.VoteBody("blog", id, true));
        Assert.True(vote.Ok, vote.Error);
        Assert.Equal(1, ProjectPlanClient.VoteCount(ProjectPlanClient.List(st.Token, "blog", PlanKind.Planning).Items[0]));
    }

    [Fact]
    public void FtpFile_WrittenThroughTheCloud_IsOnTheProjectsFtpServer_AndReadBack()
    {
        // GALSATRA_TEST_FTP=host:port:user:password names a real FTP server (.ci/run starts one
        // with stubs/ftp/start-ftp.sh); without it this job cannot run here.
        string ftp = Environment.GetEnvironmentVariable("GALSATRA_TEST_FTP") ?? "";
        var f = ftp.Split(':', 4);
        if (f.Length < 4) Assert.Skip("GALSATRA_TEST_FTP is not set: no FTP server to run the job against");

        var st = SignUp("gi@example.org", "Gi");
        var add = AuthClient.ProjectsAdd(st.Token, "ftpsite", "", "FTP site", f[0], "FTP", "/", "ws-1");
        string pid = add.DataString("project_id");
        // Before the owner stores the credentials, the cloud has nothing to log in with.
        Assert.False(AgentExecutorClient.List(st.Token, pid, "/").Ok);
        var stored = CredentialVaultClient.Store(st.Token, pid, f[0], f[2], int.Parse(f[1]), "/", f[3]);
        Assert.True(stored.Ok, stored.Error);

        string dir = "live-" + Guid.NewGuid().ToString("N")[..8];
        var bytes = System.Text.Encoding.UTF8.GetBytes("<?php echo 'hello';");
        Assert.True(AgentExecutorClient.Mkd(st.Token, pid, dir).Ok);
        var put = AgentExecutorClient.Stor(st.Token, pid, dir + "/index.php", bytes);
        Assert.True(put.Ok, put.Error);
        Assert.Contains("index.php", AgentExecutorClient.List(st.Token, pid, dir).Entries);
        Assert.Equal(bytes, AgentExecutorClient.Retr(st.Token, pid, dir + "/index.php").Content);

        Assert.True(AgentExecutorClient.Delete(st.Token, pid, dir + "/index.php").Ok);
        Assert.Empty(AgentExecutorClient.List(st.Token, pid, dir).Entries);
        Assert.False(AgentExecutorClient.Retr(st.Token, pid, "../" + dir).Ok);
    }

    [Fact]
    public void DatabaseConnection_SavedInTheSettings_RunsWritesAndQueriesOnThatDatabase()
    {
        // GALSATRA_TEST_DB=host:port:user:password:database names a real MySQL/MariaDB server
        // (.ci/run starts one with stubs/db/start-db.sh); without it this job cannot run here.
        var d = (Environment.GetEnvironmentVariable("GALSATRA_TEST_DB") ?? "").Split(':', 5);
        if (d.Length < 5) Assert.Skip("GALSATRA_TEST_DB is not set: no database to run the job against");

        var st = SignUp("ho@example.org", "Ho");
        Assert.True(AuthClient.ProjectsAdd(st.Token, "dbsite", "", "DB site", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var test = CredentialVaultClient.TestDb(st.Token, d[0], d[2], int.Parse(d[1]), d[4], d[3], "dbsite");
        Assert.True(test.Ok, test.Error);
        Assert.False(CredentialVaultClient.TestDb(st.Token, d[0], d[2], int.Parse(d[1]), d[4], d[3] + "-wrong", "dbsite").Ok);

        var read = ProjectConnectionsClient.Get(st.Token, "dbsite");
        var row = new ProjectConnectionsClient.MySql { ConnectionId = "main", Label = "Main", Host = d[0], Port = int.Parse(d[1]), User = d[2], DbDefault = d[4] };
        row.DbNames.Add(d[4]);
        var saved = ProjectConnectionsClient.UpsertMySql(st.Token, "dbsite", row, d[3], read.State.Revision);
        Assert.True(saved.Ok, saved.Message);
        // A write against the old revision is refused as a conflict.
        Assert.True(ProjectConnectionsClient.UpsertMySql(st.Token, "dbsite", row, d[3], read.State.Revision).Conflict);

        string table = "live_" + Guid.NewGuid().ToString("N")[..8];
        string Body(string op, string sql, string extra = "") =>
            "{\"project_id\":\"dbsite\",\"op\":\"" + op + "\",\"sql\":" + MiniJson.Q(sql) + extra + "}";
        Assert.True(AgentExecutorClient.DbExec(st.Token, Body("EXEC", "CREATE TABLE " + table + " (id INT PRIMARY KEY, name VARCHAR(40))")).Ok);
        Assert.True(AgentExecutorClient.DbExec(st.Token, Body("EXEC", "INSERT INTO " + table + " VALUES (?, ?)", ",\"params\":[1,\"Ada\"]")).Ok);
        var q = AgentExecutorClient.DbExec(st.Token, Body("QUERY", "SELECT name FROM " + table + " WHERE id = ?", ",\"params\":[1]"));
        Assert.True(q.Ok, q.Error);
        Assert.Contains("\"rows\":[{\"name\":\"Ada\"}]", q.RawData);
        // Writes are not taken as queries, and a destructive statement needs its confirmation.
        Assert.Equal("ERR_NOT_READ_ONLY", AgentExecutorClient.DbExec(st.Token, Body("QUERY", "DELETE FROM " + table)).Error);
        Assert.Equal("ERR_DESTRUCTIVE", AgentExecutorClient.DbExec(st.Token, Body("EXEC", "DROP TABLE " + table)).Error);
        Assert.True(AgentExecutorClient.DbExec(st.Token, Body("EXEC", "DROP TABLE " + table, ",\"confirm_destructive\":true")).Ok);
    }

    [Fact]
    public void AgentSession_OpenedBeatAndFinished_IsHandedToTheNextSessionAndShownInActivity()
    {
        var st = SignUp("iv@example.org", "Iv");
        Assert.True(AuthClient.ProjectsAdd(st.Token, "agentsite", "", "Agent site", "127.0.0.1", "FTP", "/", "ws-1").Ok);

        var first = AgentExecutorClient.RequestSession(st.Token, "agentsite", "Fix the contact form", "claude", 3600);
        Assert.True(first.Ok, first.Error);
        Assert.StartsWith("agt_", first.GrantId);
        Assert.True(AgentExecutorClient.HeartbeatSession(st.Token, "agentsite", first.GrantId).Ok);
        Assert.True(AgentExecutorClient.FinishSession(st.Token, "agentsite", first.GrantId, "Form validated server-side", "[\"contact.php\"]", "[]").Ok);
        // An ended session takes no more beats.
        Assert.False(AgentExecutorClient.HeartbeatSession(st.Token, "agentsite", first.GrantId).Ok);

        var next = AgentExecutorClient.RequestSession(st.Token, "agentsite", "Style the form", "codex", 3600);
        Assert.True(next.Ok, next.Error);
        Assert.Contains("Form validated server-side", next.PreviousWorkJson);
        var feed = ActivityClient.Feed(st.Token, "agentsite", null, 10);
        Assert.Contains(feed.Items, i => i.Detail == "Form validated server-side");
    }

    [Fact]
    public void StoredFtpPassword_IsShownAgainOnlyWithTheEmailedCode()
    {
        var st = SignUp("jo@example.org", "Jo");
        string pid = AuthClient.ProjectsAdd(st.Token, "vault", "", "Vault", "127.0.0.1", "FTP", "/", "ws-1").DataString("project_id");
        Assert.True(CredentialVaultClient.Store(st.Token, pid, "127.0.0.1", "web", 21, "/", "s3cret-Pass").Ok);
        var info = CredentialVaultClient.Info(st.Token, "vault");
        Assert.True(info.FtpStored);
        Assert.Equal(11, info.FtpLength);

        CredentialVaultClient.RevealWindow.Clear();
        Assert.True(CredentialVaultClient.RequestRevealCode(st.Token, "vault", "ftp", "").Ok);
        string code = Code("jo@example.org");
        Assert.False(CredentialVaultClient.Reveal(st.Token, "vault", "ftp", "", code == "000000" ? "111111" : "000000").Ok);
        var shown = CredentialVaultClient.Reveal(st.Token, "vault", "ftp", "", code);
        Assert.True(shown.Ok, shown.Message);
        Assert.Equal("s3cret-Pass", shown.Password);
        CredentialVaultClient.RevealWindow.Clear();
    }

    [Fact]
    public void Insights_CountWhatHappenedInTheProject()
    {
        var st = SignUp("ka@example.org", "Ka");
        Assert.True(AuthClient.ProjectsAdd(st.Token, "stats", "", "Stats", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        Assert.True(ChatClient.Post(st.Token, ChatClient.OpenBody("stats", null, "Hello", "First note", ChatClient.NewRequestId())).Ok);
        var input = new ProjectPlanClient.PlanInput { Title = "Faster pages", Objective = "Cache images", Status = "PLANNED" };
        Assert.True(ProjectPlanClient.Write(st.Token, ProjectPlanClient.PlanAddBody("stats", ProjectPlanClient.NewId(PlanKind.Planning, DateTime.UtcNow, 7), input, 1, 0)).Ok);

        var s = StatsClient.Get(st.Token, "stats");
        Assert.True(s.Ok, s.Error);
        Assert.Equal(3, s.Changes30);
        Assert.Equal(1, s.PlanPlanned);
        Assert.Equal("Ka Test", Assert.Single(s.Contributors).Key);
    }

    /// <summary>A second account invited into the owner's project, invitation accepted.</summary>
    AuthState Member(AuthState owner, string site, string email, string first)
    {
        var m = SignUp(email, first);
        Assert.True(AuthClient.InviteSend(owner.Token, email, site, "", "FTP", null, "127.0.0.1", 21, "web", "/").Ok);
        var inv = (Dictionary<string, object>)MiniJson.Arr(MiniJson.Obj(MiniJson.ParseObject(AuthClient.InviteList(m.Token).RawBody), "data"), "incoming")[0];
        Assert.True(AuthClient.InviteAcceptApi(m.Token, MiniJson.Str(inv, "invite_id")).Ok);
        return m;
    }

    [Fact]
    public void RemovedMember_ProjectTheEventDeleted_StaysDeletedThroughTheStartupRecovery()
    {
        var owner = SignUp("sa@example.org", "Sa");
        Assert.True(AuthClient.ProjectsAdd(owner.Token, "crew", "", "Crew", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var guest = Member(owner, "crew", "ta@example.org", "Ta");
        CloudProjectRegistryHydrator.HydrateOnBoot(guest.UserId, guest.Token, "ws-1", "test");
        Assert.Equal("active", ProjectRegistryStore.StatusOf(guest.UserId, "crew"));

        // The owner removes Ta; Ta's app applies the project_deleted event, then starts again.
        Assert.True(AuthClient.RevokeCollaborator(owner.Token, "ta@example.org", "crew").Ok);
        var ev = Assert.Single(ProjectRegistryPoller._TestParseEventsArray(AuthClient.ProjectsEvents(guest.Token, 0).RawBody), e => e.Type == "project_deleted");
        ProjectRegistryStore.MarkDeleted(guest.UserId, "crew", ev.Version);
        var rep = StartupRecoveryFromStuckState.Run(guest.UserId, guest.Token, "ws-1", ev.Version, null);

        // The list still gives Ta the row, with access "revoked": not a project to bring back.
        Assert.True(rep.CloudReachable);
        Assert.Equal("deleted", ProjectRegistryStore.StatusOf(guest.UserId, "crew"));
        Assert.True(ProjectRegistryStore.IsTombstoned(guest.UserId, "crew"));
    }

    [Fact]
    public void Question_AskedIsReceivedAnsweredAndNotified_AndAWithdrawnOneCanBeRestored()
    {
        var owner = SignUp("la@example.org", "La");
        Assert.True(AuthClient.ProjectsAdd(owner.Token, "qa", "", "QA", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var guest = Member(owner, "qa", "mo@example.org", "Mo");
        DateTime before = DateTime.UtcNow.AddSeconds(-5);

        var asked = SyndicationClient.Post(owner.Token, SyndicationClient.AskPath,
            SyndicationClient.AskBody("qa", "PHP version", "Which PHP version runs on the host?", null, SyndicationClient.NewRequestId()));
        Assert.True(asked.Ok, asked.Error);
        string qid = asked.Question.Id;

        var received = SyndicationClient.List(guest.Token, "qa", new SyndicationClient.Query { View = "received" });
        Assert.True(received.Ok, received.Error);
        Assert.Equal(qid, Assert.Single(received.Questions).Id);
        Assert.Empty(SyndicationClient.List(owner.Token, "qa", new SyndicationClient.Query { View = "received" }).Questions);

        Assert.True(SyndicationClient.Post(guest.Token, SyndicationClient.ReplyPath,
            SyndicationClient.ReplyBody("qa", qid, "PHP 8.2", SyndicationClient.NewRequestId())).Ok);
        var thread = SyndicationClient.Get(owner.Token, "qa", qid);
        Assert.True(thread.Ok, thread.Error);
        var q = Assert.Single(thread.Questions);
        Assert.Equal("ANSWERED", q.Status);
        Assert.Equal("PHP 8.2", Assert.Single(q.Answers).Body);
        var notes = SyndicationNotices.Parse(RemoteApi.GetJson(SyndicationNotices.Endpoint + "?since=" + Uri.EscapeDataString(before.ToString("o")), owner.Token, 15000));
        var note = Assert.Single(notes.Items);
        Assert.Equal((qid, SyndicationNotices.KindAnswered, "Mo Test"), (note.QuestionId, note.Kind, note.ByLabel));

        // Only the asker withdraws; the withdrawn question is in the trash and comes back.
        Assert.False(SyndicationClient.Post(guest.Token, SyndicationClient.CancelPath, SyndicationClient.CancelBody("qa", qid, "", SyndicationClient.NewRequestId())).Ok);
        Assert.True(SyndicationClient.Post(owner.Token, SyndicationClient.CancelPath, SyndicationClient.CancelBody("qa", qid, "asked twice", SyndicationClient.NewRequestId())).Ok);
        var trash = SyndicationClient.List(owner.Token, "qa", new SyndicationClient.Query { View = SyndicationClient.DeletedView });
        Assert.True(Assert.Single(trash.Questions).CanRestore);
        Assert.True(SyndicationClient.Act(owner.Token, SyndicationClient.RestoreBody("qa", qid, SyndicationClient.NewRequestId())).Ok);
        Assert.Equal("ANSWERED", SyndicationClient.Get(owner.Token, "qa", qid).Questions[0].Status);
    }

    [Fact]
    public async Task Rule_AddedOnTheRulesPageAppliesEverywhere_AndOnceRemovedIsListedWithWhoAndWhy()
    {
        var st = SignUp("ni@example.org", "Ni");
        Assert.True(AuthClient.ProjectsAdd(st.Token, "rules", "", "Rules", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var svc = new GalsaTra.App.Areas.Manifest.ManifestService(new GalsaTra.App.Areas.Manifest.CoreManifestTransport(() => st.Token));
        var empty = await svc.ListAsync("rules", GalsaTra.App.Areas.Manifest.PlanKind.Rules);
        Assert.True(empty.Ok, empty.Error);

        // The Rules page sends no scope: the rule holds in every scope and is listed once.
        var rule = new ProjectPlanClient.RuleInput { Title = "No uploads at night", Text = "Deploy between 8:00 and 20:00 only." };
        string id = GalsaTra.App.Areas.Manifest.ManifestProtocol.NewId(GalsaTra.App.Areas.Manifest.PlanKind.Rules, DateTime.UtcNow, 5);
        var added = await svc.WriteAsync(GalsaTra.App.Areas.Manifest.ManifestProtocol.RuleAddBody("rules", id, rule, empty.Revision));
        Assert.True(added.Ok, added.Error);
        var list = await svc.ListAsync("rules", GalsaTra.App.Areas.Manifest.PlanKind.Rules);
        var item = Assert.Single(list.Items);
        Assert.Equal("No uploads at night", item.Title);

        var removed = await svc.WriteAsync(GalsaTra.App.Areas.Manifest.ManifestProtocol.RetireBody("rules", GalsaTra.App.Areas.Manifest.PlanKind.Rules, item, list.Revision));
        Assert.True(removed.Ok, removed.Error);
        Assert.Empty((await svc.ListAsync("rules", GalsaTra.App.Areas.Manifest.PlanKind.Rules)).Items);
        var retired = await svc.RetiredRulesAsync("rules");
        Assert.True(retired.Ok, retired.Error);
        var gone = Assert.Single(retired.Items);
        Assert.Equal((id, "Ni Test", "Removed on the Rules page of the GalsaTra client"), (gone.Id, gone.RemovedByLabel, gone.Why));
    }

    [Fact]
    public void ProjectNotices_NameWhatAnotherMemberDid_NotWhatYouDid()
    {
        var owner = SignUp("ol@example.org", "Ol");
        Assert.True(AuthClient.ProjectsAdd(owner.Token, "news", "", "News", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var guest = Member(owner, "news", "pe@example.org", "Pe");
        string since = DateTime.UtcNow.AddSeconds(-5).ToString("o");
        Assert.True(ChatClient.Post(owner.Token, ChatClient.OpenBody("news", null, "Mine", "My own note", ChatClient.NewRequestId())).Ok);
        Assert.True(ChatClient.Post(guest.Token, ChatClient.OpenBody("news", null, "Logo", "New logo uploaded", ChatClient.NewRequestId())).Ok);

        var feed = ProjectNotices.Parse(RemoteApi.GetJson(ProjectNotices.Endpoint + "?since=" + Uri.EscapeDataString(since), owner.Token, 15000));
        Assert.Equal(SyndicationNotices.Outcome.Ok, feed.Outcome);
        // Pe's joining is news too; of the chats, only Pe's is.
        Assert.All(feed.Items, i => Assert.Equal("Pe Test", i.ByLabel));
        var item = Assert.Single(feed.Items, i => i.Section == ProjectNotices.Conversations);
        Assert.Equal(("news", feed.Items.Count), (item.Site, item.ProjectTotal));
        Assert.Contains("Logo", item.Headline);
    }

    [Fact]
    public async Task Assignment_OpenToAnyone_IsTakenDeliveredAndClosed_OnlyThroughTheStepsOffered()
    {
        var owner = SignUp("qu@example.org", "Qu");
        Assert.True(AuthClient.ProjectsAdd(owner.Token, "team", "", "Team", "127.0.0.1", "FTP", "/", "ws-1").Ok);
        var guest = Member(owner, "team", "ro@example.org", "Ro");
        GalsaTra.App.Areas.Workspace.CoreCoworkingAssignmentsService As(AuthState who) =>
            new() { PostHookForTest = (path, body, _, ms) => RemoteApi.PostJson(path, body, who.Token, ms) };

        var made = await As(owner).CreateAsync("team", "Compress the images", "Pages load in under 2 s", "", "", "");
        Assert.True(made.Ok, made.Error);
        string id = made.Assignment.Id;
        var open = Assert.Single((await As(guest).BoardAsync("team")).OpenToAnyone);
        Assert.Equal(new[] { "accept" }, open.YouCan);

        Assert.True((await As(guest).ActAsync("team", id, "accept", null)).Ok);
        Assert.True((await As(guest).ActAsync("team", id, "start", null)).Ok);
        var delivered = await As(guest).ActAsync("team", id, "deliver", null, "DONE", "All images are WebP now");
        Assert.Equal(("DELIVERED", "All images are WebP now"), (delivered.Assignment.State, delivered.Assignment.ResultSummary));
        // Closing is the requester's step, not the assignee's.
        Assert.False((await As(guest).ActAsync("team", id, "close", null)).Ok);
        Assert.Equal("CLOSED", (await As(owner).ActAsync("team", id, "close", null)).Assignment.State);
    }
}
