using System.Collections.Generic;
using GalsaTra;
using Xunit;
using static GalsaTra.Tests.McpTests;

namespace GalsaTra.Tests;

// The MCP tools inside a session, against the in-process cloud stand-in.
[Collection("GalsaTra environment")]
public class McpSessionTests
{
    [Fact]
    public System.Threading.Tasks.Task Live_ProjectProgramInASession_AddsAndListsAPlanItem_AndFinishIsConfirmedClosed() => OnStandInWithShop(() =>
    {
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
    });
}
