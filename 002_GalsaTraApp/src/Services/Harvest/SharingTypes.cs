/*
 * The results and rows that HarvestSharingService hands to the Account page, the raw HTTP answer
 * its transports return, and the two transports: CoreSharingTransport posts through the core's
 * RemoteApi with the signed-in session and the presence header; SampleSharingTransport answers
 * sample mode from an in-memory list of proposals, consents and shared files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.Harvest;

/// <summary>Status and body of one harvest or sharing POST; Status 0 means no answer.</summary>
public sealed class SharingHttp
{
    public int Status;
    public string Body = "";
}

public sealed class HarvestHttp
{
    public int Status;
    public string Body = "";
}

public sealed class SharingResult
{
    public int Status;
    public bool Ok;
    public string Code = "";
    public string? Message;
    public JsonObject? Data;

    /// <summary>The server (or the local check) wants a fresh code from the email first.</summary>
    public bool PresenceRequired => Code == "ERR_PRESENCE_REQUIRED";
}

public sealed class SharingProposal
{
    public string Id = "", ProjectId = "", ProjectName = "", Title = "", Content = "", State = "", ProposedBy = "", ProposedUtc = "";

    public string ProjectLabel => ProjectName != "" ? ProjectName : ProjectId;
}

public sealed class SharingConsent
{
    public string GrantId = "", ReaderUserId = "", ReaderName = "", Documents = "", GrantedUtc = "", RevokedUtc = "";

    public bool Active => RevokedUtc == "";
    public string ReaderLabel => ReaderName != "" ? ReaderName : ReaderUserId;
}

public sealed class MineProject
{
    public string ProjectId = "", ProjectName = "";
    public bool Member;
    public List<MineFile> Entries = new();

    public string Label => ProjectName != "" ? ProjectName : ProjectId;
}

public sealed class MineFile
{
    public string Id = "", Name = "", Path = "", Pc = "", ModifiedUtc = "", CollectedUtc = "";
    public int Bytes;

    /// <summary>Where the file lives and when it was collected, for the file's second line.</summary>
    public string Details => string.Join(" - ", new[] { Path, Pc, ModifiedUtc, Bytes + " bytes" }.Where(s => s != ""));
}

/// <summary>Posts to {BASE}/harvest/*.php with the session's bearer and the presence header.</summary>
public sealed class CoreSharingTransport : ISharingTransport
{
    public SharingHttp Post(string path, string jsonBody, string presence, int timeoutMs)
    {
        string bearer = CoreBoot.Session?.Token;
        ApiResponse r = presence != null
            ? RemoteApi.PostJsonWithPresence(path, jsonBody, bearer, presence, timeoutMs)
            : RemoteApi.PostJson(path, jsonBody, bearer, timeoutMs);
        return new SharingHttp { Status = r?.HttpStatus ?? 0, Body = r?.RawBody ?? "" };
    }
}

/// <summary>Sample mode: one project's proposals, consents and files kept in memory.</summary>
public sealed class SampleSharingTransport : ISharingTransport
{
    private readonly object _lk = new();
    private readonly List<JsonObject> _proposals = new()
    {
        new JsonObject { ["proposal_id"] = "prp_1", ["project_id"] = "prj_sample", ["project_name"] = "sample-site.example",
            ["title"] = "Deploy notes", ["content"] = "Upload through FTPS only.", ["state"] = "PROPOSED",
            ["proposed_by"] = "Giulia", ["proposed_utc"] = "2026-12-01T09:00:00Z" }
    };
    private readonly List<JsonObject> _given = new();
    private readonly List<JsonObject> _files = new()
    {
        new JsonObject { ["id"] = "f1", ["name"] = "NOTES.md", ["path"] = "docs/NOTES.md", ["pc"] = "studio-pc",
            ["modified_utc"] = "2026-12-01T08:00:00Z", ["collected_utc"] = "2026-12-01T08:05:00Z", ["bytes"] = 42,
            ["content"] = "# Notes\nUpload through FTPS only.\n" }
    };
    private int _next = 1;

    public SharingHttp Post(string path, string jsonBody, string presence, int timeoutMs)
    {
        var req = JsonNode.Parse(jsonBody) as JsonObject ?? new JsonObject();
        string action = req["action"]?.ToString() ?? "";
        lock (_lk)
        {
            JsonObject? data = null;
            switch (path + "#" + action)
            {
                case HarvestSharingService.PresencePath + "#request":
                case HarvestSharingService.PresencePath + "#revoke":
                    break;
                case HarvestSharingService.PresencePath + "#verify":
                    string code = req["code"]?.ToString() ?? "";
                    if (code.Length != 6 || !code.All(char.IsDigit)) return Fail("ERR_CODE", "The code has 6 digits.");
                    data = new JsonObject { ["presence"] = "sample-presence-" + (_next++), ["expires_in"] = 900 };
                    break;
                case HarvestSharingService.SharePath + "#list":
                    data = new JsonObject { ["proposals"] = new JsonArray(_proposals.Select(p => p.DeepClone()).ToArray()) };
                    break;
                case HarvestSharingService.SharePath + "#approve":
                case HarvestSharingService.SharePath + "#reject":
                    var p = _proposals.Find(x => x["proposal_id"]?.ToString() == req["proposal_id"]?.ToString());
                    if (p == null) return Fail("ERR_NOT_FOUND", "No such proposal.");
                    p["state"] = action == "approve" ? "APPROVED" : "REJECTED";
                    break;
                case HarvestSharingService.ConsentPath + "#list":
                    data = new JsonObject { ["given"] = new JsonArray(_given.Select(g => g.DeepClone()).ToArray()) };
                    break;
                case HarvestSharingService.ConsentPath + "#grant":
                    _given.Add(new JsonObject { ["grant_id"] = "grt_" + (_next++), ["reader_user_id"] = req["reader_user_id"]?.ToString(),
                        ["reader_name"] = req["reader_user_id"]?.ToString(), ["documents"] = "all", ["granted_utc"] = DateTime.UtcNow.ToString("o") });
                    break;
                case HarvestSharingService.ConsentPath + "#revoke":
                    var g = _given.Find(x => x["grant_id"]?.ToString() == req["grant_id"]?.ToString());
                    if (g == null) return Fail("ERR_NOT_FOUND", "No such grant.");
                    g["revoked_utc"] = DateTime.UtcNow.ToString("o");
                    break;
                case HarvestSharingService.MinePath + "#list":
                    var entries = new JsonArray(_files.Select(f => { var c = (JsonObject)f.DeepClone(); c.Remove("content"); return (JsonNode)c; }).ToArray());
                    data = new JsonObject { ["projects"] = new JsonArray(new JsonObject { ["project_id"] = "prj_sample",
                        ["project_name"] = "sample-site.example", ["member"] = true, ["entries"] = entries }), ["unreadable_projects"] = 0 };
                    break;
                case HarvestSharingService.MinePath + "#get":
                    var f = _files.Find(x => x["id"]?.ToString() == req["id"]?.ToString());
                    if (f == null) return Fail("ERR_NOT_FOUND", "No such file.");
                    data = new JsonObject { ["entry"] = f.DeepClone() };
                    break;
                case HarvestSharingService.MinePath + "#remove":
                    int removed = req["scope"]?.ToString() == "project" ? _files.Count : _files.RemoveAll(x => x["id"]?.ToString() == req["id"]?.ToString());
                    if (req["scope"]?.ToString() == "project") _files.Clear();
                    data = new JsonObject { ["removed"] = removed, ["files_left"] = _files.Count, ["context_pending"] = 0 };
                    break;
                default:
                    return Fail("ERR_ACTION", "Unknown action.");
            }
            var env = new JsonObject { ["ok"] = true };
            if (data != null) env["data"] = data;
            return new SharingHttp { Status = 200, Body = env.ToJsonString() };
        }
    }

    private static SharingHttp Fail(string code, string message) =>
        new() { Status = 400, Body = new JsonObject { ["ok"] = false, ["code"] = code, ["message"] = message }.ToJsonString() };
}
