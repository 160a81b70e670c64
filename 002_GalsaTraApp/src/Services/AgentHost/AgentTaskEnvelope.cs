/*
 * Turns a JSON task description into a fully populated AgentTaskEnvelope, or throws an
 * AgentEnvelopeException carrying an ERR_DX_ code; nothing is returned until every check has
 * passed. Parse first rejects oversized or malformed JSON and unknown top-level keys. It then
 * reads every field in a fixed order through small readers (Str, Line, Match, Enum, Int, Obj, Arr
 * and their variants), each throwing on the first bad value, so the reported error is always the
 * first failing field in that order. After the time window, CheckCoherence cross-checks tools,
 * mode, write rights and database policy, and limits accepted envelopes to the supported modes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>v8.0 ch 5.3 envelope: validado estrictamente, rechazado completo ante
/// cualquier anomalía.</summary>
public sealed class AgentTaskEnvelope
{
    /// <summary>
    /// Parse compares schema_version to this value with ordinal string equality, so only this
    /// exact, case-sensitive text is accepted.
    /// </summary>
    public const string Schema = "ate.v1";
    public const bool ExecuteScopedEnabled = false;

    /// <summary>
    /// Allowed values for the enum fields; Enum looks them up with Array.IndexOf, so matches are
    /// exact and case-sensitive, and its error message lists them in this order.
    /// </summary>
    public static readonly string[] Providers = { "CLAUDE_CODE", "CODEX" };
    public static readonly string[] Billings = { "EXECUTOR_SUBSCRIPTION" };
    public static readonly string[] Vias = { "PERSON", "AGENT" };
    public static readonly string[] Modes = { "ANALYZE_ONLY", "PROPOSE_CHANGES", "EXECUTE_SCOPED" };
    public static readonly string[] Workspaces = { "ONLINE_TOOL_ONLY", "EPHEMERAL_WORKSPACE" };
    public static readonly string[] Networks = { "NONE", "GALSATRA_ONLY" };
    public static readonly string[] Databases = { "NONE", "READ_ONLY" };
    public static readonly string[] WriteModes = { "NONE", "PROPOSE", "SCOPED" };
    public static readonly string[] Classes = { "PUBLIC", "INTERNAL", "CONFIDENTIAL" };
    public static readonly string[] CpuClasses = { "ANY", "STANDARD", "HIGH" };

    /// <summary>
    /// Format patterns anchored with ^ and $; for example, task_id must be tsk_ followed by 26
    /// digits or uppercase letters.
    /// </summary>
    static readonly Regex TaskRe = new("^tsk_[0-9A-Z]{26}$");
    static readonly Regex ProjectRe = new("^prj_[0-9A-Z]{26}$");
    static readonly Regex WsRe = new("^WS-[A-Z0-9][A-Z0-9-]{0,80}$");
    static readonly Regex ConvRe = new("^(Q-[0-9]{1,9}|[A-Z0-9]{4,6})$");
    static readonly Regex UserRefRe = new("^usr_[0-9a-f]{16}$");
    static readonly Regex NameRe = new("^[A-Za-z0-9][A-Za-z0-9.\\-_]{0,127}$");
    static readonly Regex TokRe = new("^[a-z0-9][a-z0-9.+\\-]{0,31}$");
    static readonly Regex DecRe = new("^[A-Z][A-Z0-9\\-]{1,40}$");
    static readonly Regex Hex40 = new("^[0-9a-f]{40}$");
    static readonly Regex Hex64 = new("^[0-9a-f]{64}$");
    static readonly Regex RevRe = new("^[A-Za-z0-9_.:\\-]{1,80}$");
    /// <summary>
    /// Every top-level key an envelope may carry; Parse rejects any other key before reading
    /// values, using ordinal comparison, so Task_Id counts as unknown.
    /// </summary>
    static readonly HashSet<string> Known = new(StringComparer.Ordinal)
    {
        "schema_version", "task_id", "project_id", "project_name", "workstream_id",
        "conversation_code", "objective", "instructions", "requested_by", "requested_via", "task",
        "responsible_manager", "provider", "billing_owner", "required_capabilities",
        "context", "execution", "permissions", "completion", "confidentiality_class",
        "created_at", "expires_at", "retry_policy",
    };

    public string TaskId, ProjectId, ProjectName, WorkstreamId, ConversationCode, Objective;
    public string RequestedVia, TaskRef, TaskTitle, TaskKind, TaskEstimate;
    public AgentPerson RequestedBy, ResponsibleManager;
    public string Provider, BillingOwner, CpuClass;
    public int MinimumFreeRamMb;
    public bool GpuRequired;
    public string SourceRevision, PlanningRevision, BriefHash;
    public long? JournalFromSeq, EnvironmentRevision;
    public AgentRetryPolicy RetryPolicy;
    public string Mode, Workspace;
    public int MaxWallSeconds, MaxTurns, MaxCpuPercent, MaxRamMb, MaxOutputBytes;
    public double? MaxCostUsd;
    public string NetworkPolicy, DatabasePolicy, WriteMode;
    public string ConfidentialityClass;
    public DateTime CreatedAtUtc, ExpiresAtUtc;

    public List<string> TaskPaths = new(), TaskDependsOn = new(), TaskNeeds = new();
    /// <summary>
    /// Every resource starts at none; Needs overwrites only the entries the envelope mentions, so
    /// an omitted resource keeps none.
    /// </summary>
    public Dictionary<string, string> TaskNeedLevels = new(StringComparer.Ordinal) { ["cpu"] = "none", ["ram"] = "none", ["gpu"] = "none" };
    public List<string> Instructions = new(), Os = new(), Runtimes = new(), Toolchains = new();
    public List<string> Decisions = new(), ContextPaths = new(), ReadPaths = new(), WritePaths = new(), AllowedTools = new();
    public List<string> Outputs = new(), Acceptance = new(), Tests = new();

    /// <summary>
    /// Only builds the exception; call sites write throw Bad(...), so every failure carries a
    /// stable code plus a readable message.
    /// </summary>
    private static AgentEnvelopeException Bad(string code, string msg) => new(code, msg);

    public static AgentTaskEnvelope Parse(string json, DateTime nowUtc)
    {
        // 262_144 is 256 × 1024 UTF-16 characters of the input string, checked before any parsing
        // work.
        if (string.IsNullOrEmpty(json) || json.Length > 262_144)
            throw Bad("ERR_DX_ENVELOPE", "envelope missing or larger than 256 KiB");
        JsonDocument doc;
        // MaxDepth 8 caps nesting; a deeper document throws JsonException like a syntax error and
        // is reported as ERR_DX_ENVELOPE.
        try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 }); }
        catch (JsonException) { throw Bad("ERR_DX_ENVELOPE", "envelope is not valid JSON"); }
        // All reads finish inside this block, and only strings, numbers and lists are stored on
        // the envelope, so disposing the document does not touch the returned object.
        using (doc)
        {
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) throw Bad("ERR_DX_ENVELOPE", "envelope must be an object");
            // Unknown keys are rejected up front, before any value is read, so a stray key fails
            // even when all other fields are valid.
            foreach (var p in r.EnumerateObject())
                if (!Known.Contains(p.Name)) throw Bad("ERR_DX_FIELD", $"unknown field: {p.Name}");
            var e = new AgentTaskEnvelope();
            // Str caps the value at 10 characters before the comparison, so a long wrong value
            // fails with the length message rather than the schema message.
            if (Str(r, "schema_version", 1, 10) != Schema) throw Bad("ERR_DX_FIELD", "schema_version must be ate.v1");
            e.TaskId = Match(r, "task_id", TaskRe);
            e.ProjectId = Match(r, "project_id", ProjectRe);
            e.ProjectName = Match(r, "project_name", NameRe);
            // MatchOrNull still requires the key: an explicit null is stored as null, while a
            // missing key fails in Need with ERR_DX_REQUIRED.
            e.WorkstreamId = MatchOrNull(r, "workstream_id", WsRe);
            e.ConversationCode = MatchOrNull(r, "conversation_code", ConvRe);

            // Obj only rejects keys outside this list under task.*; presence of each listed key is
            // enforced by the reader that reads it.
            var tk = Obj(r, "task", new[] { "id", "title", "kind", "paths", "depends_on", "estimate", "needs" });
            e.TaskRef = MatchOrNull(tk, "id", new Regex("^[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}$"));
            e.TaskTitle = Line(tk, "title", 3, 120);
            e.TaskKind = MatchOrNull(tk, "kind", new Regex("^[a-z][a-z0-9_]{1,31}$"));
            e.TaskPaths = Paths(tk, "paths", 50);
            e.TaskDependsOn = Tokens(tk, "depends_on", 20, new Regex("^[A-Za-z0-9][A-Za-z0-9_.:-]{0,63}$"));
            e.TaskEstimate = MatchOrNull(tk, "estimate", new Regex("^[A-Za-z0-9 ._:-]{1,40}$"));
            // Needs writes the resource levels into e.TaskNeedLevels in place and returns the raw
            // words only when needs is given as a list.
            e.TaskNeeds = Needs(tk, e.TaskNeedLevels);

            e.Objective = Line(r, "objective", 3, 300);
            e.Instructions = Texts(r, "instructions", 20, 1000);
            e.RequestedBy = Person(r, "requested_by");
            e.RequestedVia = Enum(r, "requested_via", Vias);
            e.ResponsibleManager = Person(r, "responsible_manager");
            e.Provider = Enum(r, "provider", Providers);
            e.BillingOwner = Enum(r, "billing_owner", Billings);

            var cap = Obj(r, "required_capabilities", new[] { "cpu_class", "minimum_free_ram_mb", "gpu_required", "os", "runtimes", "toolchains" });
            e.CpuClass = Enum(cap, "cpu_class", CpuClasses);
            e.MinimumFreeRamMb = Int(cap, "minimum_free_ram_mb", 0, 262144);
            e.GpuRequired = Bool(cap, "gpu_required");
            e.Os = Tokens(cap, "os", 2, new Regex("^(windows|macos)$"));
            e.Runtimes = Tokens(cap, "runtimes", 16, TokRe);
            e.Toolchains = Tokens(cap, "toolchains", 16, TokRe);

            var ctx = Obj(r, "context", new[] { "source_revision", "planning_revision", "brief_hash", "decisions", "journal_from_seq", "paths", "environment_revision" });
            e.SourceRevision = MatchOrNull(ctx, "source_revision", Hex40);
            e.PlanningRevision = MatchOrNull(ctx, "planning_revision", RevRe);
            e.BriefHash = MatchOrNull(ctx, "brief_hash", Hex64);
            e.Decisions = Tokens(ctx, "decisions", 50, DecRe);
            e.JournalFromSeq = LongOrNull(ctx, "journal_from_seq");
            e.ContextPaths = Paths(ctx, "paths", 100);
            // environment_revision is optional and read only when present, where it may still be
            // null; retry_policy below follows the same rule and stays null when absent.
            if (ctx.TryGetProperty("environment_revision", out _)) e.EnvironmentRevision = LongOrNull(ctx, "environment_revision");
            if (r.TryGetProperty("retry_policy", out _))
            {
                var rp = Obj(r, "retry_policy", new[] { "automatic", "manual_retry_by", "same_prompt", "on_lease_expired" });
                e.RetryPolicy = new AgentRetryPolicy
                {
                    Automatic = Bool(rp, "automatic"),
                    ManualRetryBy = Tokens(rp, "manual_retry_by", 3, new Regex("^(REQUESTER|RESPONSIBLE|MANAGER)$")),
                    SamePrompt = Bool(rp, "same_prompt"),
                    OnLeaseExpired = Enum(rp, "on_lease_expired", AgentRetryPolicy.OnExpired),
                };
            }

            var ex = Obj(r, "execution", new[] { "mode", "workspace", "max_wall_seconds", "max_turns", "max_cost_usd", "max_cpu_percent", "max_ram_mb", "max_output_bytes" });
            e.Mode = Enum(ex, "mode", Modes);
            e.Workspace = Enum(ex, "workspace", Workspaces);
            // All bounds are inclusive, e.g. max_wall_seconds from 60 to 14400 (four hours) and
            // max_output_bytes from 65536 (64 KiB) to 67108864 (64 MiB).
            e.MaxWallSeconds = Int(ex, "max_wall_seconds", 60, 14400);
            e.MaxTurns = Int(ex, "max_turns", 1, 200);
            // max_cost_usd may be null; any number given must lie between 0.01 and 500 inclusive.
            e.MaxCostUsd = NumOrNull(ex, "max_cost_usd", 0.01, 500.0);
            e.MaxCpuPercent = Int(ex, "max_cpu_percent", 5, 100);
            e.MaxRamMb = Int(ex, "max_ram_mb", 256, 65536);
            e.MaxOutputBytes = Int(ex, "max_output_bytes", 65536, 67108864);

            var pr = Obj(r, "permissions", new[] { "read_paths", "write_paths", "allowed_tools", "network_policy", "database_policy", "write_mode" });
            e.ReadPaths = Paths(pr, "read_paths", 100);
            e.WritePaths = Paths(pr, "write_paths", 100);
            // Both the mcp__galsatra__ form and a plain identifier pass this format check;
            // CheckCoherence then requires each tool to pass the catalog checks as well.
            e.AllowedTools = Tokens(pr, "allowed_tools", 60, new Regex("^mcp__galsatra__[a-z_]{2,40}$|^[A-Za-z][A-Za-z0-9_]{1,40}$"));
            e.NetworkPolicy = Enum(pr, "network_policy", Networks);
            e.DatabasePolicy = Enum(pr, "database_policy", Databases);
            e.WriteMode = Enum(pr, "write_mode", WriteModes);

            var co = Obj(r, "completion", new[] { "outputs", "acceptance", "tests" });
            e.Outputs = Texts(co, "outputs", 20, 500);
            e.Acceptance = Texts(co, "acceptance", 20, 500);
            e.Tests = Texts(co, "tests", 20, 500);

            e.ConfidentialityClass = Enum(r, "confidentiality_class", Classes);
            e.CreatedAtUtc = Time(r, "created_at");
            e.ExpiresAtUtc = Time(r, "expires_at");
            // expires_at must be strictly after created_at and at most 7 days later: a 7-day gap
            // passes, 7 days and 1 second fails, and equal times fail.
            if (e.ExpiresAtUtc <= e.CreatedAtUtc || e.ExpiresAtUtc - e.CreatedAtUtc > TimeSpan.FromDays(7))
                throw Bad("ERR_DX_TIME", "expires_at must be after created_at, at most 7 days");
            // DateTime comparison uses ticks and ignores Kind, so nowUtc must already be UTC; an
            // envelope whose expiry equals nowUtc counts as expired.
            if (e.ExpiresAtUtc <= nowUtc) throw Bad("ERR_DX_EXPIRED", "the task envelope has expired");

            // Cross-field rules run last because they need every field parsed.
            CheckCoherence(e);
            return e;
        }
    }

    /// <summary>
    /// Throws on the first violation, checking tools first, then mode against write rights, then
    /// database policy, then the supported phase.
    /// </summary>
    private static void CheckCoherence(AgentTaskEnvelope e)
    {
        var tools = new HashSet<string>(e.AllowedTools, StringComparer.Ordinal);
        // Duplicates show up as a size difference: for ["a", "a"] the set holds 1 item against 2
        // in the list.
        if (tools.Count != e.AllowedTools.Count) throw Bad("ERR_DX_TOOLS", "allowed_tools has duplicates");
        if (tools.Count == 0) throw Bad("ERR_DX_TOOLS", "allowed_tools is empty");
        foreach (var t in tools)
        {
            // Every tool must pass both catalog checks; the name that fails first is quoted in the
            // message.
            if (!AgentToolCatalog.IsGalsaTraTool(t))
                throw Bad("ERR_DX_TOOLS", "only GalsaTra MCP tools are allowed: " + t);
            if (!AgentToolCatalog.IsInCatalog(t))
                throw Bad("ERR_DX_TOOLS", "tool not in the catalog: " + t);
        }
        // Computed once over the deduplicated set and reused by the mode and database rules below.
        bool hasWriteTool = tools.Any(AgentToolCatalog.IsWriteTool);
        bool hasDbTool = tools.Any(AgentToolCatalog.IsDbTool);
        // ANALYZE_ONLY and PROPOSE_CHANGES both forbid write paths and write tools; they differ
        // only in the required write_mode, NONE versus PROPOSE.
        if (e.Mode == "ANALYZE_ONLY" && (e.WriteMode != "NONE" || e.WritePaths.Count > 0 || hasWriteTool))
            throw Bad("ERR_DX_MODE", "ANALYZE_ONLY: write_mode NONE, no write_paths, no write tools");
        if (e.Mode == "PROPOSE_CHANGES" && (e.WriteMode != "PROPOSE" || e.WritePaths.Count > 0 || hasWriteTool))
            throw Bad("ERR_DX_MODE", "PROPOSE_CHANGES: write_mode PROPOSE, changes are proposed as text, no write tools");
        // This branch only decides which error an EXECUTE_SCOPED envelope gets: one that passes
        // here is still rejected by the final phase rule, so Parse never returns EXECUTE_SCOPED.
        if (e.Mode == "EXECUTE_SCOPED")
        {
            if (e.WriteMode != "SCOPED" || e.WritePaths.Count == 0)
                throw Bad("ERR_DX_MODE", "EXECUTE_SCOPED: write_mode SCOPED and at least one write_path");
            // Containment is an ordinal prefix test: write path src/app/x.cs passes with read path
            // src/, and a write path equal to a read path also passes.
            foreach (var w in e.WritePaths)
                if (!e.ReadPaths.Any(rp => w.StartsWith(rp, StringComparison.Ordinal)))
                    throw Bad("ERR_DX_MODE", "every write_path must be inside a read_path: " + w);
        }
        // Only NONE forbids db tools; with READ_ONLY any db tool passes this check.
        if (e.DatabasePolicy == "NONE" && hasDbTool) throw Bad("ERR_DX_DB", "database_policy NONE: no db tools");
        // esta versión no admite dispatch de fases operativas
        if (e.Mode == "EXECUTE_SCOPED" || e.Workspace == "EPHEMERAL_WORKSPACE")
            throw Bad("ERR_DX_NOT_IN_PHASE", "this version runs only ONLINE_TOOL_ONLY tasks in ANALYZE_ONLY or PROPOSE_CHANGES");
    }

    /// <summary>
    /// Shared presence check: a missing key throws ERR_DX_REQUIRED, while a key holding null is
    /// returned for the caller to judge.
    /// </summary>
    static JsonElement Need(JsonElement o, string k) => o.TryGetProperty(k, out var p) ? p : throw Bad("ERR_DX_REQUIRED", "missing field: " + k);
    /// <summary>
    /// Base string reader: checks the JSON type, then the inclusive length bounds, then control
    /// characters. Newline is the only control character kept, so a tab fails.
    /// </summary>
    static string Str(JsonElement o, string k, int min, int max)
    {
        var p = Need(o, k);
        if (p.ValueKind != JsonValueKind.String) throw Bad("ERR_DX_FIELD", k + " must be a string");
        var s = p.GetString();
        if (s.Length < min || s.Length > max) throw Bad("ERR_DX_FIELD", $"{k}: {min} to {max} characters");
        if (s.Any(c => char.IsControl(c) && c != '\n')) throw Bad("ERR_DX_FIELD", k + ": control characters are not allowed");
        return s;
    }
    /// <summary>
    /// Adds a no-newline rule to Str and returns the value with surrounding whitespace trimmed.
    /// </summary>
    static string Line(JsonElement o, string k, int min, int max)
    {
        var s = Str(o, k, min, max);
        if (s.IndexOf('\n') >= 0) throw Bad("ERR_DX_FIELD", k + " must be one line");
        return s.Trim();
    }
    /// <summary>
    /// Str limits every patterned value to 200 characters, so the regex never runs on longer input.
    /// </summary>
    static string Match(JsonElement o, string k, Regex re)
    {
        var s = Str(o, k, 1, 200);
        if (!re.IsMatch(s)) throw Bad("ERR_DX_FIELD", k + " has an invalid format");
        return s;
    }
    static string MatchOrNull(JsonElement o, string k, Regex re) => Need(o, k).ValueKind == JsonValueKind.Null ? null : Match(o, k, re);
    /// <summary>
    /// Enum values are capped at 40 characters before the lookup.
    /// </summary>
    static string Enum(JsonElement o, string k, string[] values)
    {
        var s = Str(o, k, 1, 40);
        if (Array.IndexOf(values, s) < 0) throw Bad("ERR_DX_FIELD", k + ": one of " + string.Join(", ", values));
        return s;
    }
    static int Int(JsonElement o, string k, int min, int max)
    {
        var p = Need(o, k);
        // TryGetInt32 fails for fractions and out-of-range values, so 1.5 and 3000000000 get the
        // same range message as a value below min.
        if (p.ValueKind != JsonValueKind.Number || !p.TryGetInt32(out var n) || n < min || n > max) throw Bad("ERR_DX_FIELD", k + ": an integer from " + min + " to " + max);
        return n;
    }
    static long? LongOrNull(JsonElement o, string k)
    {
        var p = Need(o, k);
        if (p.ValueKind == JsonValueKind.Null) return null;
        // null is allowed, and any number given must be a non-negative integer that fits in a
        // long.
        if (p.ValueKind != JsonValueKind.Number || !p.TryGetInt64(out var n) || n < 0) throw Bad("ERR_DX_FIELD", k + ": a non-negative integer or null");
        return n;
    }
    static double? NumOrNull(JsonElement o, string k, double min, double max)
    {
        var p = Need(o, k);
        if (p.ValueKind == JsonValueKind.Null) return null;
        // Bounds are printed with the invariant culture, so 0.01 appears with a dot whatever the
        // current culture.
        if (p.ValueKind != JsonValueKind.Number || !p.TryGetDouble(out var n) || double.IsNaN(n) || n < min || n > max)
            throw Bad("ERR_DX_FIELD", k + ": a number from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + " or null");
        return n;
    }
    static bool Bool(JsonElement o, string k)
    {
        var p = Need(o, k);
        // Only JSON true or false is accepted; the string "true" or the number 1 fails.
        if (p.ValueKind != JsonValueKind.True && p.ValueKind != JsonValueKind.False) throw Bad("ERR_DX_FIELD", k + " must be true or false");
        return p.GetBoolean();
    }
    static DateTime Time(JsonElement o, string k)
    {
        var s = Str(o, k, 20, 30);
        // The pattern requires a trailing Z and allows an optional fraction of 1 to 3 digits, so
        // valid values run from 20 to 24 characters, and offsets like +01:00 fail. TryParse then
        // rejects impossible values such as month 13.
        if (!Regex.IsMatch(s, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d(\.\d{1,3})?Z$") ||
            !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt))
            throw Bad("ERR_DX_FIELD", k + ": an ISO UTC time like 2026-11-17T10:00:00Z");
        // Marks the result explicitly as UTC so that later comparisons and consumers see Kind Utc.
        return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
    }
    /// <summary>
    /// Rejects child keys not in the list and reports them as parent.child; presence of the listed
    /// keys is checked by the individual readers.
    /// </summary>
    static JsonElement Obj(JsonElement o, string k, string[] keys)
    {
        var p = Need(o, k);
        if (p.ValueKind != JsonValueKind.Object) throw Bad("ERR_DX_FIELD", k + " must be an object");
        foreach (var c in p.EnumerateObject())
            if (Array.IndexOf(keys, c.Name) < 0) throw Bad("ERR_DX_FIELD", "unknown field: " + k + "." + c.Name);
        return p;
    }
    static AgentPerson Person(JsonElement o, string k)
    {
        var p = Obj(o, k, new[] { "user_ref", "label" });
        // user_ref is usr_ followed by 16 lowercase hex digits; label is a single line of 1 to 60
        // characters.
        return new AgentPerson { UserRef = Match(p, "user_ref", UserRefRe), Label = Line(p, "label", 1, 60) };
    }
    static List<string> Arr(JsonElement o, string k, int max)
    {
        var p = Need(o, k);
        if (p.ValueKind != JsonValueKind.Array) throw Bad("ERR_DX_FIELD", k + " must be a list");
        // The item count is checked before any item is read. An empty list passes here, and any
        // non-string item, including null, fails.
        if (p.GetArrayLength() > max) throw Bad("ERR_DX_FIELD", $"{k}: at most {max} items");
        var list = new List<string>();
        foreach (var e in p.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.String) throw Bad("ERR_DX_FIELD", k + " must contain strings");
            list.Add(e.GetString());
        }
        return list;
    }
    static List<string> Texts(JsonElement o, string k, int max, int maxLen)
    {
        var list = Arr(o, k, max);
        // Each item must be 1 to maxLen characters long; newlines are allowed, unlike in Line.
        foreach (var s in list)
            if (s.Length < 1 || s.Length > maxLen || s.Any(c => char.IsControl(c) && c != '\n'))
                throw Bad("ERR_DX_FIELD", $"{k}: each item 1 to {maxLen} characters, no control characters");
        return list;
    }
    // Needs per resource (cpu/ram/gpu, none/normal/high). A short list of plain capability
    // words is still accepted; a word like "gpu" or "cpu-high" maps to the same declaration.
    static List<string> Needs(JsonElement tk, Dictionary<string, string> levels)
    {
        var p = Need(tk, "needs");
        // In the list form, every word must match the token pattern, and only words matched by
        // NeedWordRe set a level. For example, ["gpu", "cpu-high", "docker"] gives gpu normal and
        // cpu high, leaves ram at none, and keeps docker only in the returned list.
        if (p.ValueKind == JsonValueKind.Array)
        {
            var list = Tokens(tk, "needs", 16, new Regex("^[a-z0-9][a-z0-9.+_-]{0,31}$"));
            foreach (var n in list)
            {
                var m = NeedWordRe.Match(n);
                if (m.Success) levels[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : "normal";
            }
            return list;
        }
        // In the object form, only cpu, ram and gpu with none, normal or high are accepted; an
        // empty object leaves every level at none and returns an empty word list.
        if (p.ValueKind != JsonValueKind.Object) throw Bad("ERR_DX_FIELD", "needs must be an object {cpu, ram, gpu}");
        foreach (var c in p.EnumerateObject())
        {
            if (Array.IndexOf(NeedKeys, c.Name) < 0) throw Bad("ERR_DX_FIELD", "unknown field: task.needs." + c.Name + " (cpu, ram, gpu)");
            if (c.Value.ValueKind != JsonValueKind.String || Array.IndexOf(NeedLevels, c.Value.GetString()) < 0)
                throw Bad("ERR_DX_FIELD", "task.needs." + c.Name + ": none, normal or high");
            levels[c.Name] = c.Value.GetString();
        }
        return new List<string>();
    }
    static readonly string[] NeedKeys = { "cpu", "ram", "gpu" };
    static readonly string[] NeedLevels = { "none", "normal", "high" };
    /// <summary>
    /// Group 1 names the resource and group 2 the optional level; a bare word such as ram means
    /// normal.
    /// </summary>
    static readonly Regex NeedWordRe = new("^(cpu|ram|gpu)(?:-(normal|high))?$");
    static List<string> Tokens(JsonElement o, string k, int max, Regex re)
    {
        // Duplicates are not rejected here; the error quotes at most the first 40 characters of a
        // bad item.
        var list = Arr(o, k, max);
        foreach (var s in list)
            if (!re.IsMatch(s)) throw Bad("ERR_DX_FIELD", k + ": invalid item " + (s.Length > 40 ? s.Substring(0, 40) : s));
        return list;
    }
    public static bool IsProjectPath(string s)
    {
        // Only forward-slash relative paths pass. A leading slash, any backslash or colon, a
        // control character, or a . or .. segment fails. For example, src/app passes, while ./src
        // and src/../x fail.
        if (string.IsNullOrEmpty(s) || s.Length > 300) return false;
        if (s.StartsWith("/", StringComparison.Ordinal) || s.IndexOf('\\') >= 0 || s.IndexOf(':') >= 0) return false;
        if (s.Any(char.IsControl)) return false;
        foreach (var part in s.Split('/'))
            if (part == ".." || part == ".") return false;
        return true;
    }
    static List<string> Paths(JsonElement o, string k, int max)
    {
        // Uses its own error code, ERR_DX_PATH, and quotes at most 60 characters of the rejected
        // path.
        var list = Arr(o, k, max);
        foreach (var s in list)
            if (!IsProjectPath(s)) throw Bad("ERR_DX_PATH", k + ": a relative project path without '..': " + (s.Length > 60 ? s.Substring(0, 60) : s));
        return list;
    }
}
