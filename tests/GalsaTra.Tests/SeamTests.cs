using System.Collections.Generic;
using System.Linq;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The seam between the app and the core (CoreSeamBridge). Cloud calls go through RemoteApi's test
// transport, which is process-wide: hence the shared, serial collection.
[Collection("GalsaTra environment")]
public class SeamTests
{
    [Fact]
    public void Json_ReadsAnAnswerTheWayTheAppReadsIt()
    {
        var root = CoreSeamBridge.Json.ParseObject("{\"data\":{\"items\":[{\"title\":\"a \\\"b\\\"\",\"n\":3}],\"more\":true}}");
        var data = CoreSeamBridge.Json.Obj(root, "data");
        var first = (Dictionary<string, object>)CoreSeamBridge.Json.Arr(data, "items")![0];
        Assert.Equal("a \"b\"", CoreSeamBridge.Json.Str(first, "title"));
        Assert.Equal(3, CoreSeamBridge.Json.Num(first, "n"));
        Assert.Equal(7, CoreSeamBridge.Json.Num(first, "missing", 7));
        Assert.Equal("", CoreSeamBridge.Json.Str(data, "missing"));
        Assert.Null(CoreSeamBridge.Json.ParseObject("[1,2]"));
        Assert.Equal("\"a \\\"b\\\"\"", CoreSeamBridge.Json.Q("a \"b\""));
    }

    // Members come from the cloud through the seam; a refused list marks the project as denied,
    // which is how the app tells a collaborator from a manager (Roles.MembersDenied).
    [Fact]
    public void Members_AreReadFromTheCloud_AndARefusalMarksTheProjectDenied()
    {
        RemoteApi.TestTransportStatus = (method, path, body) => path.Contains("project=shop")
            ? new KeyValuePair<int, string>(200, "{\"ok\":true,\"data\":{\"members\":[" +
                "{\"user_id\":\"u2\",\"display_name\":\"zed\",\"role\":\"MAINTAINER\",\"online\":true}," +
                "{\"user_id\":\"u1\",\"display_name\":\"ann\",\"role\":\"OWNER\"}]," +
                "\"pending_invites\":[{\"invite_id\":\"i1\",\"email\":\"x@y.z\"}]}}")
            : new KeyValuePair<int, string>(403, "{\"ok\":false,\"code\":\"ERR_CAPABILITY\",\"message\":\"not yours\"}");
        try
        {
            var shop = CoreSeamBridge.Workspace.GetMembers("tok", "shop");
            Assert.True(shop.Ok);
            Assert.Equal(new[] { "u1", "u2" }, shop.List.Select(m => m.UserId));
            Assert.Equal(MembersClient.PresOnline, shop.List[1].Presence);
            Assert.Equal("x@y.z", Assert.Single(shop.PendingInvites).Email);
            Assert.False(CoreSeamBridge.Roles.MembersDenied("shop"));

            var blog = CoreSeamBridge.Workspace.GetMembers("tok", "blog");
            Assert.False(blog.Ok);
            Assert.Equal("not yours", blog.Error);
            Assert.True(CoreSeamBridge.Roles.MembersDenied("blog"));
        }
        finally { RemoteApi.TestTransportStatus = null; }
    }

    // Unread badges: the overview's per-section counts come through the seam; opening an item marks
    // it read and lowers its section at once.
    [Fact]
    public void Unread_CountsFromTheOverview_AndAnOpenedItemIsRead()
    {
        string overview = "{\"ok\":true,\"data\":{\"projects\":[{\"site_name\":\"shop\"," +
            "\"unread_sections\":{\"planning\":{\"unread\":2,\"badge\":1}}}]}}";
        RemoteApi.TestTransportStatus = (method, path, body) => new KeyValuePair<int, string>(200, overview);
        var bearerWas = CoreSeamBridge.Unread.Bearer;
        CoreSeamBridge.Unread.Bearer = () => "tok";
        try
        {
            CoreSeamBridge.Unread.RefreshNow("shop", true);
            bool capped = false;
            Assert.Equal(2, CoreSeamBridge.Unread.Count("shop", "planning"));
            Assert.Equal(1, CoreSeamBridge.Unread.TabBadgeCount("shop", "planning", ref capped));
            Assert.Equal(-1, CoreSeamBridge.Unread.Count("shop", "activity"));

            Assert.True(CoreSeamBridge.Unread.IsUnread("shop", "planning", "P1"));
            Assert.True(CoreSeamBridge.Unread.MarkRead("shop", "planning", "P1"));
            Assert.False(CoreSeamBridge.Unread.IsUnread("shop", "planning", "P1"));
            Assert.False(CoreSeamBridge.Unread.MarkRead("shop", "planning", "P1"));
            Assert.Equal(1, CoreSeamBridge.Unread.Count("shop", "planning"));
        }
        finally { RemoteApi.TestTransportStatus = null; CoreSeamBridge.Unread.Bearer = bearerWas; ProjectOverviewStore.Clear(); }
    }
}
