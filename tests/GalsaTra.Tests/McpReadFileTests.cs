using System;
using GalsaTra;
using Xunit;
using static GalsaTra.Tests.McpTests;

namespace GalsaTra.Tests;

// read_file through the MCP side and the loopback bridge.
[Collection("GalsaTra environment")]
public class McpReadFileTests
{
    [Fact]
    public void ReadFile_WithALineRange_AsksTheCloudForThoseLines_AndAnswersThemAsARangedRead()
    {
        WithBridgeAndCloud((path, b) => path == "/agent/ftp/exec.php"
            ? "{\"ok\":true,\"data\":{\"slice_mode\":\"lf\",\"results\":[{\"path\":\"notes.txt\",\"ok\":true,\"encoding\":\"utf8\",\"content\":\"two\\n\",\"size\":4,"
              + "\"file_size\":14,\"file_sha256\":\"" + new string('a', 64) + "\",\"range_applied\":{\"start_line\":2,\"end_line\":2,\"total_lines\":3}}]}}"
            : null, sent =>
        {
            var read = Call("read_file", "{\"project_name\":\"www.example.com\",\"path\":\"notes.txt\",\"start_line\":2,\"end_line\":2}");
            Assert.False(read.isError);
            Assert.Contains("\"paths\":[{\"path\":\"notes.txt\",\"start_line\":2,\"end_line\":2}]", sent.Find(s => s.StartsWith("/agent/ftp/exec.php ", StringComparison.Ordinal)));
            var data = MiniJson.Obj(read.text, "data")!;
            Assert.Equal("two\n", MiniJson.Str(data, "content"));
            Assert.Equal(2, MiniJson.Num(data, "end_line", 0));
            Assert.True((bool)data["has_more_after"]);
            Assert.Equal(new string('a', 64), MiniJson.Str(data, "file_sha256"));
        });
    }
}
