using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using GalsaTra.App.Services.Activation;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Services.Coworking;
using GalsaTra.App.Services.Governor;
using GalsaTra.App.Services.Harvest;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Services.Workload;
using Xunit;

namespace GalsaTra.Tests;

[Collection("GalsaTra environment")]
public class ServicesTests
{
    // A live.php reply naming changed sections becomes the app's signals: every section goes out,
    // and the unread one also moves that site's unread badge and the project rows' badges.
    [Fact]
    public void LiveFeedReplyBecomesBadgeSignals()
    {
        var sections = new List<LiveChange>();
        var unread = new List<string>();
        int rows = 0;
        Action<LiveChange> onSection = c => sections.Add(c);
        Action<string> onUnread = s => unread.Add(s);
        Action onRows = () => rows++;
        LiveSignals.SectionChanged += onSection; LiveSignals.UnreadChanged += onUnread; LiveSignals.RowBadgesChanged += onRows;
        string? asked = null;
        RemoteApi.TestTransport = (method, path, body) =>
        {
            asked = path;
            return "{\"ok\":true,\"data\":{\"cursor\":\"c1\",\"changed\":[\"planning\",\"unread\"]," +
                   "\"sections\":{\"planning\":{\"rev\":\"9\",\"meaningful\":false},\"unread\":{\"rev\":\"5\"}}}}";
        };
        try
        {
            var feed = new LiveFeed { Background = false };
            LiveWiring.Connect(feed, () => new LiveFeed.HostState { Visible = true, Foreground = true, Site = "shop.example" },
                () => "token", a => a());
            feed.Tick(1000);

            Assert.Equal("/coord/live.php", asked);
            Assert.Equal(new[] { "planning", "unread" }, sections.ConvertAll(c => c.Section));
            Assert.False(sections[0].Meaningful);
            Assert.Equal("5", sections[1].Revision);
            Assert.Equal(new[] { "shop.example" }, unread);
            Assert.Equal(1, rows);
        }
        finally
        {
            RemoteApi.TestTransport = null;
            LiveSignals.SectionChanged -= onSection; LiveSignals.UnreadChanged -= onUnread; LiveSignals.RowBadgesChanged -= onRows;
        }
    }

    // A second launch with --activate hands its link over the pipe to the first instance's listener,
    // which parses it and gives the attached handler the target.
    [Fact]
    public void SecondInstanceHandsActivateLinkToFirstInstance()
    {
        AppToastLaunch.ResetForTests();
        var got = new List<AppToastLaunch.Target>();
        using var arrived = new ManualResetEventSlim();
        AppToastLaunch.Attach(t => { lock (got) got.Add(t); arrived.Set(); });
        string pipe = "galsatra-test-" + Guid.NewGuid().ToString("N")[..12];
        var first = new AppToastLaunch.Listener(pipe, AppToastLaunch.Deliver);
        first.Start();
        try
        {
            string link = AppToastLaunch.Url(new AppToastLaunch.Target { Kind = "project", Site = "shop.example" });
            string? url = AppToastLaunch.FromArgs(new[] { "--activate", link });
            int rc = SecondInstance.Handle(url!, true, pipe, (p, u) => AppToastLaunch.Send(p, u, 5000), (_, _) => { });

            Assert.Equal(0, rc);
            Assert.True(arrived.Wait(TimeSpan.FromSeconds(10)));
            Assert.Equal("project", got[0].Kind);
            Assert.Equal("shop.example", got[0].Site);
        }
        finally { first.Stop(1000); AppToastLaunch.ResetForTests(); }
    }

    // A plain second launch (no link) sends nothing and only tells the user the app is running.
    [Fact]
    public void SecondInstanceWithoutLinkOnlyTellsTheUser()
    {
        bool sent = false; string? told = null;
        SecondInstance.Handle(null!, true, "unused", (_, _) => sent = true, (text, _) => told = text);
        Assert.False(sent);
        Assert.Equal(SecondInstance.AlreadyRunningText, told);
    }

    // The machine governor admits while memory (less bookings and the reserve) and CPU shares allow,
    // refuses past them, frees a booking on Release or expiry, and admits nothing on an unreadable machine.
    [Fact]
    public void GovernorAdmitsAndRefusesByLimits()
    {
        var now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        var gov = new ResourceGovernor(() => new MachineMemory(16000, 4000), () => now);

        Assert.True(gov.Admit(ResourceNeed.ForTask(2000, 50)).Ok);
        gov.Started("t1", ResourceNeed.ForTask(2000, 50), now.AddMinutes(30));

        var mem = gov.Admit(ResourceNeed.ForTask(1500, 10));        // 4000 - 2000 - 1024 = 976 MB left
        Assert.False(mem.Ok);
        Assert.Equal("RESOURCE_MEMORY", mem.Code);

        var cpu = gov.Admit(ResourceNeed.ForTask(500, 60));         // 50 % + 60 % > 100 %
        Assert.Equal("RESOURCE_CPU", cpu.Code);

        gov.Release("t1");
        Assert.True(gov.Admit(ResourceNeed.ForTask(1500, 60)).Ok);

        gov.Started("t2", ResourceNeed.ForTask(2900, 10), now.AddMinutes(1));
        Assert.False(gov.Admit(ResourceNeed.ForTask(500, 10)).Ok);
        now = now.AddMinutes(2);                                     // the booking expired
        Assert.True(gov.Admit(ResourceNeed.ForTask(500, 10)).Ok);

        var blind = new ResourceGovernor(() => null);
        Assert.Equal("MACHINE_STATE_UNKNOWN", blind.Admit(ResourceNeed.ForTask(1, 1)).Code);
    }

    // Descendants come children after their own children, so a kill never orphans a grandchild first.
    [Fact]
    public void ProcessTreeListsDescendantsDeepestFirst()
    {
        var tree = new List<ProcessTree.Entry>
        {
            new() { Pid = 10, ParentPid = 1 }, new() { Pid = 11, ParentPid = 10 },
            new() { Pid = 12, ParentPid = 11 }, new() { Pid = 13, ParentPid = 10 }, new() { Pid = 20, ParentPid = 1 },
        };
        Assert.Equal(new[] { 12, 11, 13 }, ProcessTree.DescendantsDeepestFirst(10, 0, tree));
    }

    // A contained task that starts more processes than its cap raises the process stop code, and
    // Terminate ends every process the job holds.
    [Fact]
    public void ContainmentStopsTaskPastItsProcessCap()
    {
        if (!OperatingSystem.IsLinux()) return;
        var containment = TaskContainment.ForThisSystem();
        Assert.True(containment.Supported);
        using var job = containment.Create("t-cap", TaskLimits.For(0, 100, TimeSpan.FromMinutes(1), maxProcesses: 1), out _);
        string? hit = null;
        job.LimitExceeded += code => hit = code;
        using var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"sleep 30 & sleep 30 & wait\"") { UseShellExecute = false })!;
        Assert.True(job.Assign(p.Handle, p.Id));

        for (int i = 0; i < 50 && hit == null; i++) { Thread.Sleep(100); ((WatchedJob)job).Check(); }
        Assert.Equal(TaskStopCodes.Processes, hit);

        job.Terminate();
        Assert.True(p.WaitForExit(5000));
    }

    // The system file system, with one temporary folder as the only volume.
    sealed class FolderFs : IHarvestFs
    {
        readonly SystemHarvestFs _fs = new();
        readonly string _root;
        public FolderFs(string root) { _root = root; }
        public IReadOnlyList<HarvestVolume> Volumes() => new[] { new HarvestVolume { Root = _root, DriveType = "FIXED" } };
        public IEnumerable<HarvestEntry> Enumerate(string dir) => _fs.Enumerate(dir);
        public Stream OpenRead(string path) => _fs.OpenRead(path);
        public HarvestEntry Stat(string path) => _fs.Stat(path);
        public string FileId(Stream open) => _fs.FileId(open);
    }

    // The harvest reads only while the user has opted in; then it sends the Markdown files of the
    // folder tree (and no other file) in the inventory and uploads the ones the server asks for.
    [Fact]
    public void HarvestSendsMarkdownFilesOnlyWhenOptedIn()
    {
        string root = Path.Combine(Path.GetTempPath(), "gt-harvest-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(Path.Combine(root, "docs"));
        File.WriteAllText(Path.Combine(root, "README.md"), "# Site\n");
        File.WriteAllText(Path.Combine(root, "docs", "deploy.markdown"), "FTPS only.\n");
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not markdown");
        var calls = new List<JsonObject>();
        var transport = new RecordingTransport(calls);
        bool optedIn = false;
        try
        {
            var svc = new HarvestService(() => optedIn, () => true, () => new FolderFs(root), () => transport, root);
            Assert.False(svc.Check());
            Assert.Empty(calls);

            optedIn = true;
            Assert.True(svc.Check());
            var actions = calls.Select(c => c["action"]!.ToString()).ToList();
            Assert.Equal("open", actions[0]);
            Assert.Equal("close", actions[^1]);
            var paths = calls.Where(c => c["action"]!.ToString() == "inventory")
                .SelectMany(c => c["items"]!.AsArray()).Select(i => Path.GetFileName(i!["path"]!.ToString())).OrderBy(x => x, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "README.md", "deploy.markdown" }, paths);
            Assert.Equal(2, actions.Count(a => a == "chunk"));
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    // A close the server does not answer COMPLETE is repeated once with the same totals, declared
    // final, and the run ends with the result of that second close.
    [Fact]
    public void HarvestRepeatsAnIncompleteCloseAsFinal()
    {
        string root = Path.Combine(Path.GetTempPath(), "gt-harvest-" + Guid.NewGuid().ToString("N")[..10]);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "README.md"), "# Site\n");
        var calls = new List<JsonObject>();
        var transport = new RecordingTransport(calls) { FirstClose = "INCOMPLETE" };
        try
        {
            var svc = new HarvestService(() => true, () => true, () => new FolderFs(root), () => transport, root);
            Assert.Equal("COMPLETE, 1 Markdown files, 1 sent.", svc.RunOnce());
            var closes = calls.Where(c => c["action"]!.ToString() == "close").Select(c => c["declared"]!).ToList();
            Assert.Equal(2, closes.Count);
            Assert.True((bool)closes[1]["final"]!);
            Assert.Equal(1, (int)closes[1]["occurrences"]!);
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    // A stand-in for the harvest endpoint: asks for every file it is told about and stores each chunk.
    // A close not declared final is answered FirstClose.
    sealed class RecordingTransport : IHarvestTransport
    {
        readonly List<JsonObject> _calls;
        public string FirstClose = "COMPLETE";
        public RecordingTransport(List<JsonObject> calls) { _calls = calls; }
        public HarvestHttp Post(string jsonBody, int timeoutMs)
        {
            var req = (JsonObject)JsonNode.Parse(jsonBody)!;
            _calls.Add(req);
            JsonObject data = req["action"]!.ToString() switch
            {
                "open" => new JsonObject { ["snapshot_id"] = "snap1", ["batches"] = new JsonArray() },
                "inventory" => new JsonObject { ["need"] = new JsonArray(req["items"]!.AsArray()
                    .Select(i => (JsonNode)new JsonObject { ["sha256"] = i!["sha256"]?.ToString() }).ToArray()) },
                "chunk" => new JsonObject { ["status"] = "COMPLETE" },
                _ => new JsonObject { ["result"] = (bool)req["declared"]!["final"]! ? "COMPLETE" : FirstClose },
            };
            return new HarvestHttp { Status = 200, Body = new JsonObject { ["ok"] = true, ["data"] = data }.ToJsonString() };
        }
    }

    // The recipe worker claims a run, checks its files and posts the result of each one back.
    [Fact]
    public void RecipeWorkerClaimsRunsAndPostsResults()
    {
        var posted = new List<JsonObject>();
        CoworkingHttpResult Post(string path, string body, string bearer, int timeoutMs)
        {
            var req = (JsonObject)JsonNode.Parse(body)!;
            posted.Add(req);
            if (req["action"]!.ToString() != "claim") return new CoworkingHttpResult { Status = 200, Body = "{\"ok\":true}" };
            var run = new JsonObject
            {
                ["project_id"] = "prj_1", ["recipe_run_id"] = "rr_1", ["claim_id"] = "cl_1", ["recipe"] = "JSON_VALIDATE",
                ["files"] = new JsonArray(new JsonObject { ["path"] = "a.json", ["content"] = "{\"x\":1}" },
                                          new JsonObject { ["path"] = "b.json", ["content"] = "{\"x\":" }),
            };
            return new CoworkingHttpResult { Status = 200, Body = new JsonObject { ["ok"] = true, ["data"] = new JsonObject { ["run"] = run } }.ToJsonString() };
        }
        var loop = new RecipeWorkerLoop(new RecipeEngine { WorkRoot = Path.Combine(Path.GetTempPath(), "gt-rcp-" + Guid.NewGuid().ToString("N")[..8]) },
            Post, () => "token", () => "inst_1");

        Assert.True(loop.Tick(DateTime.UtcNow));
        var result = posted[1];
        Assert.Equal("result", result["action"]!.ToString());
        Assert.Equal("rr_1", result["recipe_run_id"]!.ToString());
        var items = result["result"]!["items"]!.AsArray();
        Assert.True(items[0]!["ok"]!.GetValue<bool>());
        Assert.False(items[1]!["ok"]!.GetValue<bool>());
    }

    // The workload capacity upload backs off on a busy server (30 s, then 60 s), waits out the
    // backoff, and a missing endpoint parks it for an hour.
    [Fact]
    public void WorkloadCapacityUploadBacksOff()
    {
        var now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);
        string dir = Path.Combine(Path.GetTempPath(), "gt-wl-" + Guid.NewGuid().ToString("N")[..8]);
        var q = new WorkloadQueue(new PlainFileQueueStore(dir), () => now);
        q.AddSample("2026-12-01T09:59:00Z", "{\"cpu\":1}");
        int status = 503, posts = 0;
        var s = new WorkloadSender(q, (p, b, br, t) => { posts++; return new WorkloadHttpResult { Status = status }; },
            () => "token", () => "inst_123456", () => now);

        Assert.True(s.SendCapacity(true));
        Assert.Equal(now.AddSeconds(30), s.CapacityRetryAt);
        Assert.False(s.SendCapacity(true));
        Assert.Equal(1, posts);

        now = s.CapacityRetryAt;
        Assert.True(s.SendCapacity(true));
        Assert.Equal(now.AddSeconds(60), s.CapacityRetryAt);

        now = s.CapacityRetryAt; status = 404;
        Assert.True(s.SendCapacity(true));
        Assert.Equal(now.AddHours(1), s.CapacityRetryAt);
    }

    // The capacity heartbeat backs off while the server is busy (30 s, then 60 s), sends nothing
    // during the wait, and returns to the window's cadence once answered.
    [Fact]
    public void CapacityHeartbeatBacksOffAndRecovers()
    {
        long mono = 0; int status = 503, posts = 0;
        using var svc = new GalsaTra.App.Services.Capacity.CapacityHeartbeatService(new GalsaTra.App.Services.Capacity.CapacityHeartbeatOptions
        {
            Sharing = () => true, Bearer = () => "token", InstallationId = () => "inst_123456", WindowVisible = () => true,
            Transport = (p, b, br, t) => { posts++; return new WorkloadHttpResult { Status = status, Body = "{\"ok\":true}" }; },
            MonoMs = () => mono, StartThread = false,
        });
        Assert.Equal(30, svc.Step());
        Assert.Equal(1, posts);
        mono += 10_000;
        Assert.Equal(20, svc.Step());
        Assert.Equal(1, posts);
        mono += 20_000;
        Assert.Equal(60, svc.Step());
        mono += 60_000; status = 200;
        Assert.Equal(GalsaTra.App.Services.Capacity.CapacityHeartbeatService.VisibleS, svc.Step());
        Assert.Equal(3, posts);
    }

    // The apt.v2 prompt names the task's tools as the agent knows them: without the MCP server
    // prefix, and without a leftover underscore.
    [Fact]
    public void TaskPromptListsAllowedToolsByTheirShortNames()
    {
        var e = new AgentTaskEnvelope
        {
            TaskId = "T-1", ProjectId = "p1", ProjectName = "Shop", Mode = "ANALYZE_ONLY",
            RequestedBy = new AgentPerson { Label = "Ana" }, ResponsibleManager = new AgentPerson { Label = "Bo" },
            AllowedTools = { "mcp__galsatra__open_project", "mcp__galsatra__read_file" },
        };
        var pack = AgentContextPack.Parse("{\"schema_version\":\"ctp.v1\",\"sections\":{}}");
        Assert.Contains("Allowed tools: open_project, read_file\n", AgentPromptTemplate.FirstV2(e, pack));
    }

    // An assignment before the command, quoted or not, leaves the command classified by its recipe.
    [Fact]
    public void WorkloadRecipeSeesTheCommandAfterAQuotedAssignment()
    {
        Assert.Equal("GIT_OPERATION", WorkloadRecipes.Classify(new[] { "LANG=C git status" }, null, null).RecipeId);
        Assert.Equal("GIT_OPERATION", WorkloadRecipes.Classify(new[] { "LANG=\"C\" git status" }, null, null).RecipeId);
    }
}
