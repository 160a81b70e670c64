using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The write-safety rule of an agent session through the MCP side, the loopback bridge and the cloud
// stand-in, on the FTP server GALSATRA_TEST_FTP names.
[Collection("GalsaTra environment")]
public class McpBaselineTests
{
    static readonly string[] Vars =
        { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

    [Fact]
    public async System.Threading.Tasks.Task WriteFile_OverAnExistingFileTheSessionHasNotRead_IsRefused_AndWrittenAfterARead()
    {
        var f = (Environment.GetEnvironmentVariable("GALSATRA_TEST_FTP") ?? "").Split(':', 4);
        if (f.Length < 4) Assert.Skip("GALSATRA_TEST_FTP is not set: no FTP server to run the job against");

        var codes = new Dictionary<string, string>();
        var cloud = new GalsaTra.Stubs.CloudStandIn.StandInHost(null, TextWriter.Null);
        cloud.CodeIssued += (e, c) => { lock (codes) codes[e] = c; };
        string url = await cloud.StartAsync(0);
        string oldBase = RemoteApi.BaseUrl;
        var root = Path.Combine(Path.GetTempPath(), "gtb-" + Guid.NewGuid().ToString("N")[..10]);
        var old = new string?[Vars.Length];
        for (int i = 0; i < Vars.Length; i++) { old[i] = Environment.GetEnvironmentVariable(Vars[i]); Environment.SetEnvironmentVariable(Vars[i], Path.Combine(root, Vars[i].ToLowerInvariant())); }
        string dir = "baseline-" + Guid.NewGuid().ToString("N")[..8];
        string pid = "", token = "";
        try
        {
            Directory.CreateDirectory(AppPaths.BaseDir);
            Assert.True(RemoteApi.SetBaseUrl(url));
            Assert.True(AuthClient.Register(new AuthClient.RegisterArgs { FirstName = "Bo", LastName = "T", Phone = "", Email = "bo@example.org", Gender = "" }).Ok);
            Assert.True(AuthClient.VerifyRegistrationOtp("bo@example.org", codes["bo@example.org"], false, "pc", out AuthState st).Ok);
            token = st.Token;
            pid = AuthClient.ProjectsAdd(token, "basesite", "", "Baseline site", f[0], "FTP", "/", "ws-1").DataString("project_id");
            Assert.True(CredentialVaultClient.Store(token, pid, f[0], f[2], int.Parse(f[1]), "/", f[3]).Ok);
            Assert.True(AgentExecutorClient.Mkd(token, pid, dir).Ok);
            Assert.True(AgentExecutorClient.Stor(token, pid, dir + "/news.txt", Encoding.UTF8.GetBytes("as it was\n")).Ok);

            AgentControlBridge.BearerProvider = () => token;
            try
            {
                Assert.True(AgentControlBridge.Start());
                var open = McpTests.Call("open_project", "{\"project_name\":\"basesite\",\"changelog\":\"change the news\",\"policy_ack\":true}");
                string gid = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(open.text, "grant"), "grant"), "grant_id");
                string write = "{\"grant_id\":\"" + gid + "\",\"path\":\"" + dir + "/news.txt\",\"content\":\"changed\\n\"}";

                // Not read in this session: refused, and the file stays as it was.
                var refused = (Dictionary<string, object>)MiniJson.Arr(MiniJson.Obj(McpTests.Call("write_file", write).text, "data"), "results")![0];
                Assert.Equal("BASELINE_REQUIRED", MiniJson.Str(refused, "error"));
                Assert.Equal("as it was\n", Encoding.UTF8.GetString(AgentExecutorClient.Retr(token, pid, dir + "/news.txt").Content));

                // Read whole with the grant: the same write goes through.
                Assert.False(McpTests.Call("read_file", "{\"grant_id\":\"" + gid + "\",\"path\":\"" + dir + "/news.txt\"}").isError);
                var written = (Dictionary<string, object>)MiniJson.Arr(MiniJson.Obj(McpTests.Call("write_file", write).text, "data"), "results")![0];
                Assert.True((bool)written["ok"]);
                Assert.Equal("changed\n", Encoding.UTF8.GetString(AgentExecutorClient.Retr(token, pid, dir + "/news.txt").Content));
            }
            finally { AgentControlBridge.Stop(); AgentControlBridge.BearerProvider = null; AgentCapability.ResetForTest(); ProjectMembership.ResetForTest(); }
        }
        finally
        {
            if (pid != "") { AgentExecutorClient.Delete(token, pid, dir + "/news.txt"); AgentExecutorClient.Rmdir(token, pid, dir); }
            RemoteApi.SetBaseUrl(oldBase);
            await cloud.DisposeAsync();
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], old[i]);
            try { Directory.Delete(root, true); } catch { }
        }
    }
}
