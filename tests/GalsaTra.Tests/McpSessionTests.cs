using System.Collections.Generic;
using System.IO;
using GalsaTra;
using Xunit;
using static GalsaTra.Tests.McpTests;

namespace GalsaTra.Tests;

// The MCP tools inside a session, against the in-process cloud stand-in.
[Collection("GalsaTra environment")]
public class McpSessionTests
{
    [Fact]
    public async System.Threading.Tasks.Task Live_ProjectProgramInASession_AddsAndListsAPlanItem_AndFinishIsConfirmedClosed()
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
                    var open = Call("open_project", "{\"project_name\":\"shop\",\"changelog\":\"plan the move to HTTPS\",\"policy_ack\":true}");
                    Assert.False(open.isError);
                    string gid = MiniJson.Str(MiniJson.Obj(MiniJson.Obj(open.text, "grant"), "grant"), "grant_id");

                    var add = Call("project_program", "{\"grant_id\":\"" + gid + "\",\"action\":\"amend\",\"target\":\"planning\",\"op\":\"add\",\"item_id\":\"https\",\"expected_program_revision\":0,\"fields\":{\"title\":\"move the shop to HTTPS\"}}");
                    Assert.False(add.isError);
                    var get = Call("get_planning", "{\"grant_id\":\"" + gid + "\"}");
                    Assert.False(get.isError);
                    var items = MiniJson.Arr(MiniJson.Obj(MiniJson.Obj(get.text, "data"), "planning"), "items")!;
                    Assert.Equal("move the shop to HTTPS", MiniJson.Str((Dictionary<string, object>)Assert.Single(items), "title"));

                    var done = Call("finish_session", "{\"grant_id\":\"" + gid + "\",\"feedback\":\"none\",\"changelog\":\"planned HTTPS\",\"token_usage\":{\"total\":null,\"source\":\"test\",\"unknown_reason\":\"not reported\"}}");
                    Assert.False(done.isError);
                    Assert.Equal("SUCCESS", MiniJson.Str(done.text, "outcome"));
                }
                finally { AgentControlBridge.Stop(); AgentControlBridge.BearerProvider = null; AgentCapability.ResetForTest(); ProjectMembership.ResetForTest(); }
            });
        }
        finally { RemoteApi.SetBaseUrl(oldBase); await cloud.DisposeAsync(); }
    }
}
