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
}

