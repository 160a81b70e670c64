/*
 * Wraps the backend's harvest endpoints. Each public method builds a small JSON body with an
 * action field, sends it through Call, and turns the reply envelope into a SharingResult, filling
 * a typed list when the data holds an array. Verify stores a presence token and its expiry under
 * _lock. Methods that pass withPresence true attach that token and refuse locally without it,
 * while the rest send no token. The presence is dropped when EndPresence runs, when the clock
 * reaches the stored expiry, or when a reply reports PresenceRequired.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.Harvest;

/// <summary>GalsaTra's possibilities (v2 of the harvest feature) toward the backend.</summary>
public sealed class HarvestSharingService
{
    public const string PresencePath = "/harvest/presence.php";
    public const string SharePath = "/harvest/share.php";
    public const string ConsentPath = "/harvest/consent.php";
    public const string MinePath = "/harvest/mine.php";
    /// <summary>Proposals and code answers are small; the consent list carries no proposal
    /// content, so the refresh that re-reads it must not wait out MineTimeoutMs.</summary>
    private const int TimeoutMs = 20000;
    /// <summary>Listing and withdrawing shared files waits for the owners' machines.</summary>
    private const int MineTimeoutMs = 60000;

    /// <summary>
    /// Subtracted from the server's lifetime in Verify, so the client stops using the token before
    /// the stated lifetime ends; expires_in 900 gives a local window of 870 seconds.
    /// </summary>
    private static readonly TimeSpan Margin = TimeSpan.FromSeconds(30);

    private readonly ISharingTransport _t;
    private readonly Func<DateTime> _clock;

    /// <summary>
    /// Guards _presence and _presenceUntilUtc together, so a reader never pairs the token of one
    /// window with the expiry of another.
    /// </summary>
    private readonly object _lock = new();
    private string _presence;
    private DateTime _presenceUntilUtc = DateTime.MinValue;

    public HarvestSharingService(ISharingTransport transport, Func<DateTime> utcClock = null)
    {
        _t = transport ?? throw new ArgumentNullException(nameof(transport));
        // Defaults to DateTime.UtcNow; a supplied clock lets the expiry comparisons be driven
        // without waiting.
        _clock = utcClock ?? (() => DateTime.UtcNow);
    }

    public static HarvestSharingService ForApp() => new(new CoreSharingTransport());
    public static HarvestSharingService ForSample() => new(new SampleSharingTransport());

    /// <summary>A live presence → destination changes are allowed.</summary>
    public bool HasPresence
    {
        // Needs both a token and a clock strictly before the expiry, so at the expiry instant
        // itself the presence already counts as gone.
        get { lock (_lock) return _presence != null && _clock() < _presenceUntilUtc; }
    }

    /// <summary>Expiry moment (UTC, with the 30s margin already removed) of the current
    /// presence, or null when there is none. The app menu shows it in local time.</summary>
    public DateTime? PresenceUntilUtc
    {
        // Uses the unlocked helper because _lock is already held, so the check and the returned
        // expiry come from one locked read.
        get { lock (_lock) return HasPresenceUnlocked() ? _presenceUntilUtc : null; }
    }

    /// <summary>
    /// Caller must hold _lock; both fields are read without locking here.
    /// </summary>
    private bool HasPresenceUnlocked() => _presence != null && _clock() < _presenceUntilUtc;

    private string Presence()
    {
        // An expired token comes back as null, which Call treats the same as having none.
        lock (_lock) return HasPresenceUnlocked() ? _presence : null;
    }

    private void ForgetPresence()
    {
        lock (_lock) { _presence = null; _presenceUntilUtc = DateTime.MinValue; }
    }

    // ---------------- Presence: the one real act of consent ----------------

    /// <summary>Asks for a code by email. Works without a session (the login problem).</summary>
    public SharingResult RequestCode() =>
        Call(PresencePath, new JsonObject { ["action"] = "request" }, withPresence: false);

    /// <summary>Verifies the code and opens the rolling window (presence.php responds with the
    /// token inside data.presence and its lifetime in data.expires_in).</summary>
    public SharingResult Verify(string code)
    {
        // Null becomes empty and surrounding whitespace is dropped, so a pasted code with a
        // trailing newline still verifies; an empty code returns ERR_CODE without sending
        // anything.
        code = (code ?? "").Trim();
        if (code.Length == 0)
            return new SharingResult { Code = "ERR_CODE", Message = "Type the code from your email." };

        var r = Call(PresencePath, new JsonObject { ["action"] = "verify", ["code"] = code },
            withPresence: false);
        if (!r.Ok) return r;

        string token = Str(r.Data, "presence");
        // A missing or non-integer expires_in falls back to 900 seconds; a zero or negative value,
        // like an empty token, is rejected below and nothing is stored.
        int window = Int(r.Data, "expires_in", 900);
        if (token == "" || window <= 0)
            return new SharingResult { Status = r.Status, Code = "ERR_PRESENCE", Message = "The server did not confirm the code. Try again." };

        lock (_lock)
        {
            _presence = token;
            // At 12:00:00 with expires_in 900, the presence lasts until 12:14:30.
            _presenceUntilUtc = _clock() + TimeSpan.FromSeconds(window) - Margin;
        }
        r.Data?.Remove("presence"); // lives in the token, never in the UI
        return r;
    }

    public SharingResult EndPresence()
    {
        // Local presence is cleared before the revoke request, so even if that call fails, no
        // later call attaches the token.
        ForgetPresence();
        return Call(PresencePath, new JsonObject { ["action"] = "revoke" }, withPresence: false);
    }

    // ---------------- Proposals ----------------

    public SharingResult Proposals(out List<SharingProposal> list)
    {
        // The list stays empty on failure or when proposals is not an array; non-object entries
        // are skipped and missing fields become empty strings.
        list = new List<SharingProposal>();
        var r = Call(SharePath, new JsonObject { ["action"] = "list" }, withPresence: false);
        if (r.Ok && (r.Data?["proposals"] as JsonArray) is { } arr)
        {
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                list.Add(new SharingProposal
                {
                    Id = Str(o, "proposal_id"), ProjectId = Str(o, "project_id"),
                    ProjectName = Str(o, "project_name"), Title = Str(o, "title"),
                    Content = Str(o, "content"), State = Str(o, "state"),
                    ProposedBy = Str(o, "proposed_by"), ProposedUtc = Str(o, "proposed_utc")
                });
            }
        }
        return r;
    }

    /// <summary>
    /// Approval needs a live presence and fails locally with ERR_PRESENCE_REQUIRED without one,
    /// while Reject below sends without a token; a null id is sent as an empty string.
    /// </summary>
    public SharingResult Approve(string proposalId) =>
        Call(SharePath, new JsonObject { ["action"] = "approve", ["proposal_id"] = proposalId ?? "" }, withPresence: true);

    public SharingResult Reject(string proposalId) =>
        Call(SharePath, new JsonObject { ["action"] = "reject", ["proposal_id"] = proposalId ?? "" }, withPresence: false);

    // ---------------- Grants: the ONLY channel a reader has ----------------

    public SharingResult Consents(out List<SharingConsent> list)
    {
        list = new List<SharingConsent>();
        var r = Call(ConsentPath, new JsonObject { ["action"] = "list" }, withPresence: false);
        if (r.Ok && (r.Data?["given"] as JsonArray) is { } arr)
        {
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                string docs = "";
                // documents is kept as its ToString text whatever its JSON shape, and any
                // exception leaves it empty.
                try { docs = o["documents"]?.ToString() ?? ""; } catch { }
                list.Add(new SharingConsent
                {
                    GrantId = Str(o, "grant_id"), ReaderUserId = Str(o, "reader_user_id"),
                    ReaderName = Str(o, "reader_name"), Documents = docs,
                    GrantedUtc = Str(o, "granted_utc"), RevokedUtc = Str(o, "revoked_utc")
                });
            }
        }
        return r;
    }

    public SharingResult Grant(string readerUserId)
    {
        // The id is trimmed, and an empty one returns ERR_READER before the presence check or any
        // request.
        readerUserId = (readerUserId ?? "").Trim();
        if (readerUserId.Length == 0)
            return new SharingResult { Code = "ERR_READER", Message = "Write the GalsaTra user id of the person (usr_...)." };
        return Call(ConsentPath, new JsonObject { ["action"] = "grant", ["reader_user_id"] = readerUserId }, withPresence: true);
    }

    public SharingResult Revoke(string grantId) =>
        Call(ConsentPath, new JsonObject { ["action"] = "revoke", ["grant_id"] = grantId ?? "" }, withPresence: false);

    // ---------------- Reading (a new channel: reader by grant, shown read-only) ----------------

    /// <summary>Reads every project this account is in. Files live on the owners' machines,
    /// so the server transmits the request to a collecting agent and waits for the answer.</summary>
    public SharingResult Mine(out List<MineProject> list, out int unreadable)
    {
        list = new List<MineProject>();
        // Listing uses MineTimeoutMs because the answer waits on the owners' machines.
        var r = Call(MinePath, new JsonObject { ["action"] = "list" }, withPresence: false, timeoutMs: MineTimeoutMs);
        // Read even when the call failed; it stays 0 when data or the field is absent.
        unreadable = Int(r.Data, "unreadable_projects", 0);
        // A successful reply without a projects array is replaced by a fresh ERR_NO_ANSWER result
        // that keeps only the status, so callers do not get the original reply with an empty list.
        if (r.Ok && (r.Data?["projects"] as JsonArray) is null)
            return new SharingResult { Status = r.Status, Code = "ERR_NO_ANSWER", Message = "Unexpected answer from www.galsatra.example." };
        if (r.Ok && (r.Data?["projects"] as JsonArray) is { } arr)
        {
            foreach (var n in arr)
            {
                if (n is not JsonObject o) continue;
                // Member is true unless the field's text is exactly "false"; a missing field gives
                // an empty string and therefore true.
                var p = new MineProject { ProjectId = Str(o, "project_id"), ProjectName = Str(o, "project_name"), Member = Str(o, "member") != "false" };
                if ((o["entries"] as JsonArray) is { } es)
                    foreach (var e in es)
                    {
                        if (e is not JsonObject f) continue;
                        // Bytes goes through Int, so a missing, fractional or out-of-range size
                        // becomes 0.
                        p.Entries.Add(new MineFile
                        {
                            Id = Str(f, "id"), Name = Str(f, "name"), Path = Str(f, "path"), Pc = Str(f, "pc"),
                            ModifiedUtc = Str(f, "modified_utc"), CollectedUtc = Str(f, "collected_utc"), Bytes = Int(f, "bytes", 0)
                        });
                    }
                list.Add(p);
            }
        }
        return r;
    }

    /// <summary>Full content of one file. Needs a live presence.</summary>
    public SharingResult MineRead(string projectId, string id, out string content)
    {
        var r = Call(MinePath, new JsonObject { ["action"] = "get", ["project_id"] = projectId, ["id"] = id },
            withPresence: true, timeoutMs: TimeoutMs);
        // Content is empty on failure or when entry is missing or not an object.
        content = r.Ok ? Str(r.Data?["entry"] as JsonObject, "content") : "";
        return r;
    }

    /// <summary>Withdraws one file (scope file, everywhere it is) or the whole inventory of
    /// one project (scope project). Withdrawing is access withdrawal, not a project change.</summary>
    public SharingResult MineRemove(string scope, string projectId, string id, int expected)
    {
        // The expected count is passed through as given.
        var body = new JsonObject { ["action"] = "remove", ["scope"] = scope, ["expected"] = expected };
        // An empty projectId or id is left out of the body instead of being sent as an empty
        // string.
        if (projectId != "") body["project_id"] = projectId;
        if (id != "") body["id"] = id;
        return Call(MinePath, body, withPresence: false, timeoutMs: MineTimeoutMs);
    }

    // ---------------- Transport + result mapping ----------------

    private SharingResult Call(string path, JsonObject body, bool withPresence, int timeoutMs = TimeoutMs)
    {
        string tok = withPresence ? Presence() : null;
        // When a token is required but absent or expired, the transport is never called and Status
        // stays 0.
        if (withPresence && tok is null)
            return new SharingResult { Status = 0, Code = "ERR_PRESENCE_REQUIRED", Message = "This needs a code from your email first." };

        SharingHttp http;
        // Any transport exception becomes Status 0 with an empty body, which lands in the
        // no-answer branch below.
        try { http = _t.Post(path, body.ToJsonString(), tok, timeoutMs); }
        catch (Exception) { http = new SharingHttp { Status = 0, Body = "" }; }

        var res = new SharingResult { Status = http?.Status ?? 0 };
        JsonObject env = null;
        // A parse failure or a root that is not an object leaves env null.
        try { env = JsonNode.Parse(http?.Body ?? "") as JsonObject; } catch { }
        if (env is null)
        {
            res.Code = "ERR_NO_ANSWER";
            // Status 0 means nothing usable came back from the transport, so the message speaks of
            // reaching the server rather than of an HTTP code.
            res.Message = res.Status == 0
                ? "GalsaTra could not reach www.galsatra.example. Try again later."
                : "Unexpected answer from www.galsatra.example (HTTP " + res.Status + ").";
            return res;
        }
        bool ok = false;
        try { ok = env["ok"]?.GetValue<bool>() ?? false; } catch { }
        // Ok needs both ok true in the envelope and a 2xx status; a 500 with ok true, or a 200
        // with ok false or a non-boolean ok, is not Ok.
        res.Ok = ok && res.Status >= 200 && res.Status < 300;
        res.Code = Str(env, "code");
        // The error field stands in for code only on failure; reason stands in for an empty
        // message either way.
        if (res.Code == "" && !res.Ok) res.Code = Str(env, "error");
        res.Message = Str(env, "message");
        if (res.Message == "") res.Message = Str(env, "reason");
        res.Data = env["data"] as JsonObject;

        if (res.PresenceRequired) ForgetPresence(); // the server decided; do not wait for the clock
        return res;
    }

    /// <summary>
    /// Missing or null keys give an empty string, string values come back as is, and other nodes
    /// use ToString, so a JSON false becomes "false"; Mine's Member check relies on that.
    /// </summary>
    private static string Str(JsonObject o, string k)
    {
        try
        {
            var n = o?[k];
            if (n is null) return "";
            if (n is JsonValue v && v.TryGetValue<string>(out var s)) return s ?? "";
            return n.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only values stored as a JSON integer that fits an int are accepted; a quoted number, a
    /// fraction or a missing key yields dflt.
    /// </summary>
    internal static int Int(JsonObject o, string k, int dflt)
    {
        try { if (o?[k] is JsonValue v && v.TryGetValue<int>(out int i)) return i; } catch { }
        return dflt;
    }
}
