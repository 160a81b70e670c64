using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The scan tools of the MCP server (GREP and the other exec ops) through the loopback bridge and
// the cloud stand-in, on the FTP server GALSATRA_TEST_FTP names.
[Collection("GalsaTra environment")]
public class McpExecOpsTests
{
    /// <summary>An account signed up on the in-process stand-in, its project `site` on the FTP server
    /// GALSATRA_TEST_FTP names, a folder of its own there holding one file, and the loopback bridge
    /// started; body gets the token, the project id and the folder. The folder is removed after.</summary>
    internal static async System.Threading.Tasks.Task OnFtpSite(string site, string file, string content, Action<string, string, string> body)
    {
        var f = (Environment.GetEnvironmentVariable("GALSATRA_TEST_FTP") ?? "").Split(':', 4);
        if (f.Length < 4) Assert.Skip("GALSATRA_TEST_FTP is not set: no FTP server to run the job against");

        var codes = new Dictionary<string, string>();
        var cloud = new GalsaTra.Stubs.CloudStandIn.StandInHost(null, TextWriter.Null);
        cloud.CodeIssued += (e, c) => { lock (codes) codes[e] = c; };
        string url = await cloud.StartAsync(0);
        string oldBase = RemoteApi.BaseUrl;
        string dir = site + "-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            McpTests.InSandbox(_ =>
            {
                string pid = "", token = "";
                try
                {
                    Assert.True(RemoteApi.SetBaseUrl(url));
                    Assert.True(AuthClient.Register(new AuthClient.RegisterArgs { FirstName = "Gu", LastName = "T", Phone = "", Email = "gu@example.org", Gender = "" }).Ok);
                    Assert.True(AuthClient.VerifyRegistrationOtp("gu@example.org", codes["gu@example.org"], false, "pc", out AuthState st).Ok);
                    token = st.Token;
                    pid = AuthClient.ProjectsAdd(token, site, "", site, f[0], "FTP", "/", "ws-1").DataString("project_id");
                    Assert.True(CredentialVaultClient.Store(token, pid, f[0], f[2], int.Parse(f[1]), "/", f[3]).Ok);
                    Assert.True(AgentExecutorClient.Mkd(token, pid, dir).Ok);
                    Assert.True(AgentExecutorClient.Stor(token, pid, dir + "/" + file, Encoding.UTF8.GetBytes(content)).Ok);

                    AgentControlBridge.BearerProvider = () => token;
                    try
                    {
                        Assert.True(AgentControlBridge.Start());
                        body(token, pid, dir);
                    }
                    finally { AgentControlBridge.Stop(); AgentControlBridge.BearerProvider = null; AgentCapability.ResetForTest(); ProjectMembership.ResetForTest(); }
                }
                finally
                {
                    if (pid != "") { AgentExecutorClient.Delete(token, pid, dir + "/" + file); AgentExecutorClient.Rmdir(token, pid, dir); }
                }
            });
        }
        finally { RemoteApi.SetBaseUrl(oldBase); await cloud.DisposeAsync(); }
    }

    [Fact]
    public System.Threading.Tasks.Task GrepFiles_FindsAWordWrittenToTheSite_WithItsLine() =>
        OnFtpSite("grepsite", "shop.php", "<?php\n// cart\n$total = 'zinnia42';\n", (token, pid, dir) =>
        {
            string rpc = AgentMcpServer.HandleToolCallForTest("{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"tools/call\",\"params\":{\"name\":\"grep_files\",\"arguments\":{\"project_name\":\"grepsite\",\"paths\":[\"" + dir + "\"],\"pattern\":\"zinnia42\"}}}");
            var result = MiniJson.Obj(MiniJson.ParseObject(rpc), "result")!;
            Assert.False(result.ContainsKey("isError") && (bool)result["isError"]);
            string text = MiniJson.Str((Dictionary<string, object>)MiniJson.Arr(result, "content")![0], "text");
            var match = (Dictionary<string, object>)MiniJson.Arr(MiniJson.Obj(MiniJson.ParseObject(text), "data"), "matches")![0];
            Assert.Equal("/" + dir + "/shop.php", MiniJson.Str(match, "path"));
            Assert.Equal(3, MiniJson.Num(match, "line_no", 0));
        });

    [Fact]
    public System.Threading.Tasks.Task List_NamesAFileWithABracket_Whole() =>
        OnFtpSite("listsite", "photo[1].jpg", "x", (token, pid, dir) =>
        {
            var list = AgentExecutorClient.List(token, pid, dir);
            Assert.True(list.Ok);
            Assert.Equal(new[] { "photo[1].jpg" }, list.Entries);
        });
}
