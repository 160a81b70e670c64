using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The tests that start the bridge or write logs run in a sandboxed data folder, one at a time.
[Collection("GalsaTra environment")]
public class McpTests
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    /// <summary>Runs the body with the data folder in a fresh sandbox, then restores the variables.</summary>
    internal static void InSandbox(Action<string> body)
    {
        var root = Path.Combine(Path.GetTempPath(), "gtm-" + Guid.NewGuid().ToString("N")[..10]);
        var old = new string?[Vars.Length];
        for (int i = 0; i < Vars.Length; i++) old[i] = Environment.GetEnvironmentVariable(Vars[i]);
        try
        {
            foreach (var v in Vars) Environment.SetEnvironmentVariable(v, Path.Combine(root, v.ToLowerInvariant()));
            Directory.CreateDirectory(AppPaths.BaseDir);
            body(AppPaths.BaseDir);
        }
        finally
        {
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], old[i]);
            try { Directory.Delete(root, true); } catch { }
        }
    }

    static Dictionary<string, object> Parse(string json)
    {
        var o = MiniJson.ParseObject(json);
        Assert.NotNull(o);
        return o!;
    }

    static string FirstText(string rpc)
    {
        var content = MiniJson.Arr(MiniJson.Obj(Parse(rpc), "result"), "content");
        Assert.NotNull(content);
        return MiniJson.Str((Dictionary<string, object>)content![0], "text");
    }

    [Fact]
    public void JsonRpc_InitializeListAndUnknownMethod()
    {
        // initialize answers with the protocol version and the same raw id.
        string init = AgentMcpServer.HandleLineForTest("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"clientInfo\":{\"name\":\"test\"}}}");
        var r = MiniJson.Obj(Parse(init), "result");
        Assert.Equal("2024-11-05", MiniJson.Str(r, "protocolVersion"));
        Assert.Equal(1, MiniJson.Num(Parse(init), "id"));

        // tools/list: every tool has a name and an input schema; list_projects is among them.
        string list = AgentMcpServer.HandleLineInitializedForTest("{\"jsonrpc\":\"2.0\",\"id\":\"a\",\"method\":\"tools/list\"}");
        var tools = MiniJson.Arr(MiniJson.Obj(Parse(list), "result"), "tools");
        Assert.NotNull(tools);
        Assert.True(tools!.Count > 50);
        var names = new HashSet<string>();
        foreach (Dictionary<string, object> t in tools) { names.Add(MiniJson.Str(t, "name")); Assert.NotNull(MiniJson.Obj(t, "inputSchema")); }
        Assert.Contains("list_projects", names);
        Assert.Contains("open_project", names);

        // An unknown method is -32601; the same request before initialize is -32600; a
        // notification gets no reply at all.
        string unknown = AgentMcpServer.HandleLineInitializedForTest("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"resources/list\"}");
        Assert.Equal(-32601, MiniJson.Num(MiniJson.Obj(Parse(unknown), "error"), "code"));
        string early = AgentMcpServer.HandleLineForTest("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/list\"}");
        Assert.Equal(-32600, MiniJson.Num(MiniJson.Obj(Parse(early), "error"), "code"));
        Assert.Null(AgentMcpServer.HandleLineInitializedForTest("{\"jsonrpc\":\"2.0\",\"method\":\"resources/list\"}"));
        Assert.Null(AgentMcpServer.HandleLineForTest("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
    }

    [Fact]
    public void SelfTest_PrintsOkWithTheToolCount()
    {
        var err = new StringWriter();
        var old = Console.Error;
        int rc = -1;
        InSandbox(_ =>
        {
            Console.SetError(err);
            try { rc = AgentMcpServer.SelfTest(); } finally { Console.SetError(old); }
        });
        Assert.Equal(0, rc);
        // McpDiag also logs to stderr: the result is the line that starts with the marker.
        string line = Array.Find(err.ToString().Split('\n'), l => l.StartsWith("MCP_SELFTEST_OK", StringComparison.Ordinal))?.Trim() ?? "";
        Assert.StartsWith("MCP_SELFTEST_OK protocol=2024-11-05", line);
        int n = int.Parse(line.Substring(line.IndexOf("tools=", StringComparison.Ordinal) + 6));
        string list = AgentMcpServer.HandleLineInitializedForTest("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}");
        Assert.Equal(System.Text.Json.JsonDocument.Parse(list).RootElement.GetProperty("result").GetProperty("tools").GetArrayLength(), n);
    }

    [Fact]
    public void ToolCall_UnknownToolIsAToolError_NotAProtocolError()
    {
        string r = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"no_such_tool\",\"arguments\":{}}}");
        var o = Parse(r);
        Assert.Null(MiniJson.Obj(o, "error"));
        Assert.True((bool)MiniJson.Obj(o, "result")!["isError"]);
        Assert.Contains("unknown tool: no_such_tool", FirstText(r));
    }

    [Fact]
    public void ToolCall_ReachesTheLoopbackBridge_WhichRefusesAWrongTokenAndAPathOutsideTheProject()
    {
        // The cloud's membership answer (the network seam of ProjectMembership).
        ProjectMembership.FetchOverrideForTest = () =>
            "{\"ok\":true,\"data\":{\"projects\":[{\"project_id\":\"p1\",\"name\":\"www.example.com\",\"site_name\":\"www.example.com\",\"kind\":\"site\",\"role\":\"owner\",\"authority\":\"ftp\",\"caps\":[\"read\",\"write\"]}]}}";
        try
        {
            InSandbox(dataDir =>
            {
                try
                {
                    Assert.True(AgentControlBridge.Start());
                    int port = AgentControlBridge.Port;
                    string token = AgentControlBridge.ControlToken;
                    // The MCP side finds the bridge through the discovery file in the data folder.
                    string ctrl = File.ReadAllText(Path.Combine(dataDir, ".mcp_ctrl.json"));
                    Assert.Equal(port, MiniJson.Num(Parse(ctrl), "port"));

                    string r = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"tools/call\",\"params\":{\"name\":\"list_projects\",\"arguments\":{}}}");
                    Assert.False(MiniJson.Obj(Parse(r), "result")!.ContainsKey("isError"));
                    var projects = MiniJson.Arr(Parse(FirstText(r)), "projects");
                    Assert.Single(projects!);
                    Assert.Equal("www.example.com", MiniJson.Str((Dictionary<string, object>)projects![0], "name"));

                    // A read whose paths leave the project is refused by the bridge before any cloud call.
                    string denied = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"tools/call\",\"params\":{\"name\":\"read_many\",\"arguments\":{\"project_name\":\"www.example.com\",\"paths\":[\"index.php\",\"../../etc/passwd\"]}}}");
                    Assert.True((bool)MiniJson.Obj(Parse(denied), "result")!["isError"]);
                    Assert.Equal("PATH_DENIED", MiniJson.Str(Parse(FirstText(denied)), "error"));

                    using var http = new HttpClient();
                    var bad = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/mcp/ping");
                    bad.Headers.TryAddWithoutValidation("Authorization", "Bearer wrong" + token);
                    Assert.Equal(HttpStatusCode.Unauthorized, http.Send(bad).StatusCode);
                    var none = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/mcp/ping");
                    Assert.Equal(HttpStatusCode.Unauthorized, http.Send(none).StatusCode);
                    var good = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:" + port + "/mcp/ping");
                    good.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                    Assert.Equal(HttpStatusCode.OK, http.Send(good).StatusCode);
                }
                finally { AgentControlBridge.Stop(); }
            });
        }
        finally { ProjectMembership.ResetForTest(); }
    }

    const string OneProject = "{\"ok\":true,\"data\":{\"projects\":[{\"project_id\":\"p1\",\"name\":\"www.example.com\",\"site_name\":\"www.example.com\",\"kind\":\"site\",\"role\":\"owner\",\"authority\":\"ftp\",\"caps\":[\"read\",\"write\"]}]}}";

    /// <summary>Runs the body against a started bridge whose cloud is the given answerer
    /// (path, body) -> JSON; every cloud call is recorded as "path body".</summary>
    internal static void WithBridgeAndCloud(Func<string, string, string> cloud, Action<List<string>> body)
    {
        var sent = new List<string>();
        ProjectMembership.FetchOverrideForTest = () => OneProject;
        AgentControlBridge.BearerProvider = () => "user-jwt";
        RemoteApi.TestTransportStatus = (method, path, b) =>
        {
            lock (sent) sent.Add(path + " " + b);
            if (path == "/iam/capability.php") return new KeyValuePair<int, string>(200, "{\"ok\":true,\"data\":{\"token\":\"snc1.cap\",\"project_id\":\"p1\"}}");
            return new KeyValuePair<int, string>(200, cloud(path, b ?? "") ?? "{\"ok\":true,\"data\":{}}");
        };
        try
        {
            InSandbox(_ =>
            {
                try { Assert.True(AgentControlBridge.Start()); body(sent); }
                finally { AgentControlBridge.Stop(); }
            });
        }
        finally
        {
            RemoteApi.TestTransportStatus = null;
            AgentControlBridge.BearerProvider = null;
            AgentCapability.ResetForTest();
            ProjectMembership.ResetForTest();
        }
    }

    /// <summary>One tools/call through the MCP side: whether it is a tool error, and its text as JSON.</summary>
    internal static (bool isError, Dictionary<string, object> text) Call(string tool, string args)
    {
        string r = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"" + tool + "\",\"arguments\":" + args + "}}");
        var result = MiniJson.Obj(Parse(r), "result")!;
        return (result.ContainsKey("isError") && (bool)result["isError"], MiniJson.ParseObject(FirstText(r)) ?? new Dictionary<string, object>());
    }

    static int Count(List<string> sent, string path) { lock (sent) return sent.FindAll(s => s.StartsWith(path + " ", StringComparison.Ordinal)).Count; }

    [Fact]
    public void OpenProject_GivesTheSessionAWriteNeeds_AWriteOutsideTheProjectIsRefused_AndFinishWaitsForReplies()
    {
        string sid = "agt_" + new string('5', 32);
        int pending = 1;
        WithBridgeAndCloud((path, b) => path switch
        {
            "/agent/sessions/request.php" => "{\"ok\":true,\"data\":{\"grant_id\":\"" + sid + "\",\"expires_at_utc\":\"" + DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}}",
            "/agent/ftp/exec.php" => "{\"ok\":true,\"data\":{\"results\":[{\"path\":\"index.php\",\"ok\":true}]}}",
            "/agent/sessions/needs_reply.php" => "{\"ok\":true,\"data\":{\"needs_reply_pending\":" + pending + ",\"conversations\":[{\"code\":\"Q1\"}]}}",
            "/agent/sessions/finish.php" => "{\"ok\":true,\"data\":{\"cloud_session_closed\":true,\"handoff_recorded\":true,\"handoff_durably_stored\":true,\"status\":\"completed\"}}",
            _ => null,
        }, sent =>
        {
            // No session: a write is refused before the exec plane is called.
            var noGrant = Call("write_file", "{\"path\":\"index.php\",\"content\":\"x\"}");
            Assert.True(noGrant.isError);
            Assert.Equal("SESSION_REQUIRED", MiniJson.Str(noGrant.text, "error"));

            var open = Call("open_project", "{\"project_name\":\"www.example.com\",\"changelog\":\"fix the footer\",\"policy_ack\":true}");
            Assert.False(open.isError);
            var bridgeGrant = MiniJson.Obj(open.text, "grant")!;
            string gid = MiniJson.Str(MiniJson.Obj(bridgeGrant, "grant"), "grant_id");
            Assert.Matches("^agt_[0-9a-f]{32}$", gid);
            Assert.NotEqual(sid, gid);                       // the local grant is not the server's id
            Assert.Equal(sid, MiniJson.Str(bridgeGrant, "server_session_id"));
            string req = sent.Find(s => s.StartsWith("/agent/sessions/request.php ", StringComparison.Ordinal))!;
            Assert.Contains("\"objective\":\"fix the footer\"", req);

            var write = Call("write_file", "{\"grant_id\":\"" + gid + "\",\"path\":\"index.php\",\"content\":\"<?php echo 1;\"}");
            Assert.False(write.isError);
            var exec = MiniJson.ParseObject(sent.FindLast(s => s.StartsWith("/agent/ftp/exec.php ", StringComparison.Ordinal))!.Substring("/agent/ftp/exec.php ".Length))!;
            Assert.Equal("STOR_BATCH", MiniJson.Str(exec, "op"));
            var file = (Dictionary<string, object>)MiniJson.Arr(exec, "files")![0];
            Assert.Equal("index.php", MiniJson.Str(file, "path"));
            Assert.Equal(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<?php echo 1;")), MiniJson.Str(file, "content_b64"));

            int execs = Count(sent, "/agent/ftp/exec.php");
            var outside = Call("write_file", "{\"grant_id\":\"" + gid + "\",\"path\":\"../../etc/passwd\",\"content\":\"x\"}");
            Assert.True(outside.isError);
            Assert.Equal("PATH_OUTSIDE_ROOT", MiniJson.Str(outside.text, "error"));
            Assert.Equal(execs, Count(sent, "/agent/ftp/exec.php"));

            // A coworking order is never sent unsigned: without this computer's signing hooks nothing leaves.
            var propose = Call("coworking_propose_task", "{\"grant_id\":\"" + gid + "\",\"to\":\"anyone\",\"title\":\"t\",\"objective\":\"o\"}");
            Assert.True(propose.isError);
            Assert.Equal(DispatchSigning.NotSignableCode, MiniJson.Str(propose.text, "error"));
            Assert.Equal(0, Count(sent, DispatchSigning.Route));

            // A conversation waits for this side: the session is not closed.
            var early = Call("finish_session", "{\"grant_id\":\"" + gid + "\",\"feedback\":\"none\",\"changelog\":\"done\",\"token_usage\":{\"total\":null,\"source\":\"test\",\"unknown_reason\":\"not reported\"}}");
            Assert.True(early.isError);
            Assert.Equal("NEEDS_REPLY_PENDING", MiniJson.Str(early.text, "error"));
            Assert.Equal(0, Count(sent, "/agent/sessions/finish.php"));
            pending = 0;
            var done = Call("finish_session", "{\"grant_id\":\"" + gid + "\",\"feedback\":\"none\",\"changelog\":\"done\",\"token_usage\":{\"total\":null,\"source\":\"test\",\"unknown_reason\":\"not reported\"}}");
            Assert.False(done.isError);
            Assert.Equal("SUCCESS", MiniJson.Str(done.text, "outcome"));
            Assert.Contains("\"token_usage\":{", sent.Find(s => s.StartsWith("/agent/sessions/finish.php ", StringComparison.Ordinal)));
            Assert.True(Call("write_file", "{\"grant_id\":\"" + gid + "\",\"path\":\"index.php\",\"content\":\"y\"}").isError);
        });
    }

    [Fact]
    public void ChatsProgramAndDatabase_ReadWithTheProjectName_ButChangeOnlyInASession()
    {
        WithBridgeAndCloud((path, b) => path switch
        {
            "/agent/syndication/list.php" => "{\"ok\":true,\"data\":{\"items\":[{\"code\":\"Q7\"}]}}",
            "/coord/program.php" => "{\"ok\":true,\"data\":{\"section\":\"planning\",\"items\":[]}}",
            "/agent/db-exec.php" => "{\"ok\":true,\"data\":{\"rows\":[[1]]}}",
            _ => null,
        }, sent =>
        {
            var list = Call("syndication_list", "{\"project_name\":\"www.example.com\"}");
            Assert.False(list.isError);
            Assert.Contains("\"site_name\":\"www.example.com\"", sent.Find(s => s.StartsWith("/agent/syndication/list.php ", StringComparison.Ordinal)));

            var post = Call("syndication_post", "{\"project_name\":\"www.example.com\",\"code\":\"Q7\",\"body\":\"hello\"}");
            Assert.True(post.isError);
            Assert.Equal("SESSION_REQUIRED", MiniJson.Str(post.text, "error"));
            Assert.Equal(0, Count(sent, "/agent/syndication/post.php"));

            var plan = Call("get_planning", "{\"project_name\":\"www.example.com\"}");
            Assert.False(plan.isError);
            var pb = MiniJson.ParseObject(sent.Find(s => s.StartsWith("/coord/program.php ", StringComparison.Ordinal))!.Substring("/coord/program.php ".Length))!;
            Assert.Equal("get", MiniJson.Str(pb, "action"));
            Assert.Equal("planning", MiniJson.Str(pb, "section"));
            Assert.Equal("www.example.com", MiniJson.Str(pb, "project"));

            var amend = Call("project_program", "{\"project_name\":\"www.example.com\",\"action\":\"amend\"}");
            Assert.True(amend.isError);
            Assert.Equal("SESSION_REQUIRED", MiniJson.Str(amend.text, "error"));

            var query = Call("db_query", "{\"project_name\":\"www.example.com\",\"sql\":\"SELECT 1\"}");
            Assert.False(query.isError);
            var db = MiniJson.ParseObject(sent.Find(s => s.StartsWith("/agent/db-exec.php ", StringComparison.Ordinal))!.Substring("/agent/db-exec.php ".Length))!;
            Assert.Equal("QUERY", MiniJson.Str(db, "op"));
            Assert.Equal("www.example.com", MiniJson.Str(db, "project_id"));
            var exec = Call("db_exec", "{\"project_name\":\"www.example.com\",\"sql\":\"DELETE FROM t\"}");
            Assert.True(exec.isError);
            Assert.Equal("SESSION_REQUIRED", MiniJson.Str(exec.text, "error"));
            Assert.Equal(1, Count(sent, "/agent/db-exec.php"));
        });
    }

    /// <summary>Ed, signed up on an in-process cloud stand-in with his project "shop", and the bridge
    /// started with his token; everything is undone afterwards.</summary>
    internal static async System.Threading.Tasks.Task OnStandInWithShop(Action body)
    {
        var codes = new Dictionary<string, string>();
        var cloud = new GalsaTra.Stubs.CloudStandIn.StandInHost(null, TextWriter.Null);
        cloud.CodeIssued += (e, c) => { lock (codes) codes[e] = c; };
        string url = await cloud.StartAsync(0);
        string oldBase = RemoteApi.BaseUrl;
        try
        {
            InSandbox(_ =>
            {
                Assert.True(RemoteApi.SetBaseUrl(url));
                Assert.True(AuthClient.Register(new AuthClient.RegisterArgs { FirstName = "Ed", LastName = "T", Phone = "", Email = "ed@example.org", Gender = "" }).Ok);
                Assert.True(AuthClient.VerifyRegistrationOtp("ed@example.org", codes["ed@example.org"], false, "pc", out AuthState st).Ok);
                Assert.True(AuthClient.ProjectsAdd(st.Token, "shop", "", "Shop", "127.0.0.1", "FTP", "/", "ws-1").Ok);
                AgentControlBridge.BearerProvider = () => st.Token;
                try
                {
                    Assert.True(AgentControlBridge.Start());
                    body();
                }
                finally { AgentControlBridge.Stop(); AgentControlBridge.BearerProvider = null; AgentCapability.ResetForTest(); ProjectMembership.ResetForTest(); }
            });
        }
        finally { RemoteApi.SetBaseUrl(oldBase); await cloud.DisposeAsync(); }
    }

    [Fact]
    public System.Threading.Tasks.Task Live_OpenProjectOnTheCloudStandIn_NeedsAnObjective_AndFinishEndsTheSession() => OnStandInWithShop(() =>
    {
        var noObjective = Call("open_project", "{\"project_name\":\"shop\",\"policy_ack\":true}");
        Assert.True(noObjective.isError);
        Assert.Equal("CLOUD_SESSION_RESERVE_FAILED", MiniJson.Str(noObjective.text, "error"));
        Assert.Equal("objective", MiniJson.Str(noObjective.text, "field"));

        var open = Call("open_project", "{\"project_name\":\"shop\",\"changelog\":\"tidy the footer\",\"policy_ack\":true}");
        Assert.False(open.isError);
        string gid = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(open.text, "grant"), "grant"), "grant_id");
        Assert.Equal("extended", MiniJson.Str(Call("keep_session_alive", "{\"grant_id\":\"" + gid + "\"}").text, "beat"));

        var done = Call("finish_session", "{\"grant_id\":\"" + gid + "\",\"feedback\":\"none\",\"changelog\":\"done\",\"token_usage\":{\"total\":null,\"source\":\"test\",\"unknown_reason\":\"not reported\"}}");
        Assert.True((bool)done.text["local_session_closed"]);
        Assert.True(Call("keep_session_alive", "{\"grant_id\":\"" + gid + "\"}").isError);
    });

    [Fact]
    public void FinishSession_CopiesTheAgentsMemoryFileAboutTheProject_ToItsMemoryCloud()
    {
        string config = Path.Combine(Path.GetTempPath(), "gtm-claude-" + Guid.NewGuid().ToString("N")[..10]);
        string memory = AgentMemoryShare.MemoryDir("claude-code", Environment.CurrentDirectory, config, null);
        Directory.CreateDirectory(memory);
        File.WriteAllText(Path.Combine(memory, "deploy-notes.md"), "---\nname: deploy\nprojects: [www.example.com]\n---\nDeploy with the staging key.\n");
        File.WriteAllText(Path.Combine(memory, "other.md"), "---\nprojects: [shop.test]\n---\nNot about it.\n");
        string oldConfig = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        string oldClient = AgentMcpServer.SwapClientNameForTest("claude-code");
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", config);
        try
        {
            WithBridgeAndCloud((path, b) => path switch
            {
                "/agent/sessions/request.php" => "{\"ok\":true,\"data\":{\"grant_id\":\"agt_" + new string('6', 32) + "\",\"expires_at_utc\":\"" + DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") + "\"}}",
                "/agent/sessions/finish.php" => "{\"ok\":true,\"data\":{\"cloud_session_closed\":true,\"handoff_recorded\":true,\"handoff_durably_stored\":true,\"status\":\"completed\"}}",
                _ => null,
            }, sent =>
            {
                var open = Call("open_project", "{\"project_name\":\"www.example.com\",\"changelog\":\"deploy\",\"policy_ack\":true}");
                string gid = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(open.text, "grant"), "grant"), "grant_id");
                var done = Call("finish_session", "{\"grant_id\":\"" + gid + "\",\"feedback\":\"none\",\"changelog\":\"done\",\"token_usage\":{\"total\":null,\"source\":\"test\",\"unknown_reason\":\"not reported\"}}");
                Assert.False(done.isError);
                string share = sent.Find(s => s.StartsWith("/coord/context/memory-cloud.php ", StringComparison.Ordinal))!;
                Assert.Contains("\"action\":\"share\"", share);
                Assert.Contains("Deploy with the staging key.", share);
                Assert.DoesNotContain("other.md", share);
                Assert.StartsWith("AGENT MEMORY: 1 memory file about this project copied", MiniJson.Str(done.text, "agent_memory"));
            });
        }
        finally
        {
            AgentMcpServer.SwapClientNameForTest(oldClient);
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", oldConfig);
            try { Directory.Delete(config, true); } catch { }
        }
    }
}
