using System.Collections.Generic;
using Xunit;

namespace GalsaTra.Tests;

// The seam between the app and the core (CoreSeamBridge).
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
}
