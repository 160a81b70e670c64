using System.Collections.Generic;
using System.Text;
using GalsaTra;
using Xunit;

namespace GalsaTra.Tests;

// The write-safety rule of an agent session through the MCP side, the loopback bridge and the cloud
// stand-in, on the FTP server GALSATRA_TEST_FTP names.
[Collection("GalsaTra environment")]
public class McpBaselineTests
{
    [Fact]
    public System.Threading.Tasks.Task WriteFile_OverAnExistingFileTheSessionHasNotRead_IsRefused_AndWrittenAfterARead() =>
        McpExecOpsTests.OnFtpSite("basesite", "news.txt", "as it was\n", (token, pid, dir) =>
        {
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
        });
}
