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
    static void InSandbox(Action<string> body)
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
        Assert.True(n > 50);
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
}
