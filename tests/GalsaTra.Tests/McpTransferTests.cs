using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// download_path through the MCP side and the started bridge, the cloud answered in the test.
[Collection("GalsaTra environment")]
public class McpTransferTests
{
    [Fact]
    public void DownloadPath_AFolderIsReadAndItsFilesSaved()
    {
        static string Row(string path, string text) =>
            "{\"path\":\"" + path + "\",\"ok\":true,\"size\":" + text.Length + ",\"content_b64\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) + "\"}";
        McpTests.WithBridgeAndCloud((path, b) => path == "/agent/ftp/exec.php"
            ? "{\"ok\":true,\"data\":{\"results\":[" + Row("/css/a.css", "body{}") + "," + Row("/css/sub/b.css", "p{}") + "]}}"
            : null, sent =>
        {
            var down = McpTests.Call("download_path", "{\"project_name\":\"www.example.com\",\"folder\":\"css\"}");
            Assert.False(down.isError);
            Assert.Equal(1, MiniJson.Num(down.text, "saved"));
            var file = (Dictionary<string, object>)MiniJson.Arr(down.text, "files")![0];
            Assert.Equal("/css/a.css", MiniJson.Str(file, "remote_path"));
            Assert.Equal("body{}", File.ReadAllText(MiniJson.Str(file, "saved_to")));
            Assert.Contains("\"op\":\"RETR_BATCH\",\"paths\":[\"css/\"]", sent.Find(s => s.StartsWith("/agent/ftp/exec.php ", StringComparison.Ordinal)));
        });
    }

    [Fact]
    public void DownloadPath_AnAnswerThatDoesNotDecode_LeavesTheEarlierLocalCopyInPlace()
    {
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("body{}"));
        McpTests.WithBridgeAndCloud((path, b) => path == "/agent/ftp/exec.php"
            ? "{\"ok\":true,\"data\":{\"results\":[{\"path\":\"/css/a.css\",\"ok\":true,\"content_b64\":\"" + b64 + "\"}]}}"
            : null, sent =>
        {
            var first = McpTests.Call("download_path", "{\"project_name\":\"www.example.com\",\"folder\":\"css\"}");
            string local = MiniJson.Str((Dictionary<string, object>)MiniJson.Arr(first.text, "files")![0], "saved_to");
            b64 = "not base64!";
            var again = McpTests.Call("download_path", "{\"project_name\":\"www.example.com\",\"folder\":\"css\"}");
            Assert.Equal(0, MiniJson.Num(again.text, "saved"));
            Assert.Equal("body{}", File.ReadAllText(local));
        });
    }
}
