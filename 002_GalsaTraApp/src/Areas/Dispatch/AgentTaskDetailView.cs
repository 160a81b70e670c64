/*
 * Turns the server's JSON for one agent task into a detail screen. AgentTaskStore fetches the raw
 * JSON through delegates it is given, and caches successful reads for 30 seconds per site and
 * task. AgentTaskPanel starts that fetch and shows a loading note. On the UI thread it then parses
 * the JSON with AgentTaskDetailModel.FromServerJson and replaces the note with an
 * AgentTaskDetailView built from the model's Rows. If the store has an Audit delegate, a second
 * fetch follows, and an AgentTaskAuditView is appended below the detail. Any read or parse failure
 * leaves a short message in place of that content.
 */
using System.Collections.Generic;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Dispatch;

/// <summary>Everything the Detail of an agent task shows.</summary>
public static class AgentTaskTexts
{
    public const string Title = "Agent task";
    public const string RequestedBy = "Requested by";
    public const string Responsible = "Responsible";
    public const string ExecutedOn = "Executed on";
    public const string Provider = "Provider";
    public const string Billing = "Billing";
    /// <summary>
    /// Besides being a caption, this text is how AgentTaskDetailView recognizes the status row so
    /// it can color it. Changing it changes both.
    /// </summary>
    public const string Status = "Status";
    public const string Step = "Current step";
    public const string Limits = "Limits";
    public const string Conversation = "Chat";
    public const string Result = "Result";
    public const string History = "History";
    public const string Mode = "Mode";
    public const string Tokens = "Tokens";
    public const string Typical = "Typical duration";
    public const string Expected = "Expected use";
    public const string NotAssigned = "Not assigned yet";
    /// <summary>
    /// The leading space is needed because this is appended directly after the closing parenthesis
    /// of the computer name.
    /// </summary>
    public const string YourComputer = " (your account)";
    public const string NoStep = "-";

    /// <summary>
    /// A null or empty owner falls back to the executor's subscription. Otherwise the owner name is
    /// prefixed, so "X" becomes "X's own subscription".
    /// </summary>
    public static string BillingName(string quotaOwner)
        => string.IsNullOrEmpty(quotaOwner) ? "Executor's own subscription" : quotaOwner + "'s own subscription";

    /// <summary>
    /// Any code not listed, including null, reads as "Analyze only".
    /// </summary>
    public static string ModeName(string m) => m switch
    {
        "PROPOSE_CHANGES" => "Propose changes",
        "EXECUTE_SCOPED" => "Execute in scope",
        _ => "Analyze only",
    };

    /// <summary>
    /// Unknown codes are shown raw so a new state is still visible, and null becomes an empty
    /// string. History lines use this too.
    /// </summary>
    public static string StatusName(string s) => s switch
    {
        "TASK_CREATED" => "Created",
        "PEER_SELECTION" => "Choosing a computer",
        "LEASE_ISSUED" => "Offered to a computer",
        "LEASE_ACCEPTED" => "Accepted",
        "AGENT_HOST_STARTING" => "Starting",
        "PROVIDER_AUTH_CHECK" => "Checking the provider",
        "SESSION_CREATING" => "Opening the session",
        "CONTEXT_LOADING" => "Loading the context",
        "RUNNING" => "Running",
        "WAITING_APPROVAL" => "Waiting for approval",
        "WAITING_HUMAN" => "Waiting for an answer",
        "VERIFYING" => "Verifying",
        "COMPLETED" => "Completed",
        "FAILED" => "Failed",
        "CANCELLED" => "Cancelled",
        "ORPHANED" => "Lost contact with the computer",
        "REASSIGNING" => "To be assigned again",
        "WAITING_PERMISSION" => "Waiting for a permission decision",
        "BLOCKED_PERMISSION_DENIED" => "Blocked: permission denied",
        _ => s ?? "",
    };

    /// <summary>"2 h · 25 turns · $10.00 max" - the limits that bound the run.</summary>
    public static string LimitsLine(int wall, int turns, double? cost)
    {
        // Whole hours print as hours. Anything else is truncated to whole minutes: 5400 s is not a
        // multiple of 3600, so it prints "90 min".
        var p = new List<string>
        {
            wall >= 3600 && wall % 3600 == 0 ? (wall / 3600) + " h" : (wall / 60) + " min",
            turns + " turns",
        };
        // The cost part is omitted entirely when there is no cost cap. The invariant culture keeps
        // the decimal point a dot on every system.
        if (cost is not null) p.Add("$" + cost.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " max");
        return string.Join(" · ", p);
    }

    /// <summary>The estimate of what the task uses, shown next to the limits so whoever delegates sees what to expect. An
    /// estimate, not a limit: the task runs at low priority and can use all of the computer's CPU.</summary>
    public static string ExpectedLine(int cpu, int ram)
    {
        // RAM is shown in GB only for exact multiples of 1024 MB. For example, 2048 gives "2 GB",
        // while 1536 stays "1536 MB".
        var memory = ram % 1024 == 0 ? (ram / 1024) + " GB" : ram + " MB";
        return memory + " RAM · " + cpu + "% CPU (an estimate only, not a limit: the task runs at low priority and can use this computer up to 100%)";
    }
}

/// <summary>
/// One state change from the task's history array. To holds a state code that is rendered through
/// StatusName, and any field may be null when the JSON lacks it.
/// </summary>
public sealed class AgentTaskHistoryItem
{
    public string To;
    public string Reason;
    public string At;
    public string By;
}

/// <summary>
/// Plain holder for the parsed task. It is filled only by FromServerJson and read by Rows and
/// AgentTaskDetailView.
/// </summary>
public sealed class AgentTaskDetailModel
{
    public string TaskId, Objective, Title, State, Step;
    public string RequestedBy, Responsible, ExecutedOn, ExecutedBy, Provider, Billing, Mode;
    public bool ExecutedOnThisAccount;
    public int MaxWallSeconds, MaxTurns, MaxCpuPercent, MaxRamMb;
    public double? MaxCostUsd;
    public string ConversationCode;
    public string ResultSummary;
    public string QuotaOwner, RequestedVia;
    /// <summary>What the provider declared for this task's tokens, or why that figure is unknown.</summary>
    public string TokensText = "";
    public int? Turns;
    public double? CostUsd;
    /// <summary>How long tasks like this typically take; never a limit.</summary>
    public string TypicalText = "";
    public List<AgentTaskHistoryItem> History = new();

    /// <summary>Rows in people-first order, straight from what GalsaTra persisted.</summary>
    public List<KeyValuePair<string, string>> Rows()
    {
        // With no computer assigned, the placeholder text is used. Otherwise, for example,
        // ExecutedBy "B" and ExecutedOn "host1" give "B's computer (host1)", plus the account
        // suffix when it runs on this account.
        var executed = string.IsNullOrEmpty(ExecutedOn)
            ? AgentTaskTexts.NotAssigned
            : ExecutedBy + "'s computer (" + ExecutedOn + ")" + (ExecutedOnThisAccount ? AgentTaskTexts.YourComputer : "");
        // These ten rows always appear in this order, even when their values are null, which Kv
        // turns into empty text.
        var r = new List<KeyValuePair<string, string>>
        {
            Kv(AgentTaskTexts.RequestedBy, RequestedBy + (RequestedVia == "AGENT" ? " (agent)" : "")),
            Kv(AgentTaskTexts.Responsible, Responsible),
            Kv(AgentTaskTexts.ExecutedOn, executed),
            Kv(AgentTaskTexts.Provider, Services.AgentHost.AgentProviders.DisplayName(Provider)),
            Kv(AgentTaskTexts.Billing, AgentTaskTexts.BillingName(QuotaOwner)),
            Kv(AgentTaskTexts.Mode, AgentTaskTexts.ModeName(Mode)),
            Kv(AgentTaskTexts.Status, AgentTaskTexts.StatusName(State)),
            Kv(AgentTaskTexts.Step, string.IsNullOrEmpty(Step) ? AgentTaskTexts.NoStep : Step),
            Kv(AgentTaskTexts.Limits, AgentTaskTexts.LimitsLine(MaxWallSeconds, MaxTurns, MaxCostUsd)),
            Kv(AgentTaskTexts.Expected, AgentTaskTexts.ExpectedLine(MaxCpuPercent, MaxRamMb)),
        };
        // The optional rows below are appended only when they have content, so the row count
        // varies between 10 and 14.
        if (!string.IsNullOrEmpty(ConversationCode)) r.Add(Kv(AgentTaskTexts.Conversation, ConversationCode));
        // Turns and cost are added only when turns are known, and cost only inside that. Summary
        // "Done", 12 turns and 1.5 USD give "Done (12 turns, $1.50)".
        if (!string.IsNullOrEmpty(ResultSummary))
            r.Add(Kv(AgentTaskTexts.Result,
                ResultSummary + (Turns is null ? "" : " (" + Turns + " turns" + (CostUsd is null ? "" : ", $" + CostUsd.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) + ")")));
        if (!string.IsNullOrEmpty(TokensText)) r.Add(Kv(AgentTaskTexts.Tokens, TokensText));
        if (!string.IsNullOrEmpty(TypicalText)) r.Add(Kv(AgentTaskTexts.Typical, TypicalText));
        return r;
    }

    /// <summary>
    /// Normalizes null values to empty strings so every TextBlock gets non-null text.
    /// </summary>
    private static KeyValuePair<string, string> Kv(string k, string v) => new(k, v ?? "");

    /// <summary>
    /// Invalid JSON makes JsonDocument.Parse throw, so callers must catch. Everything read is
    /// copied into the model before the document is disposed at return.
    /// </summary>
    public static AgentTaskDetailModel FromServerJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement o = doc.RootElement;
        string S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int I(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        double? D(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        var m = new AgentTaskDetailModel
        {
            TaskId = S(o, "task_id"),
            Objective = S(o, "objective"),
            State = S(o, "state"),
            Step = S(o, "step"),
            RequestedBy = S(o, "requested_by"),
            Responsible = S(o, "responsible"),
            ExecutedOn = S(o, "executed_on"),
            ExecutedBy = S(o, "executed_by"),
            Provider = S(o, "provider"),
            Billing = S(o, "billing_owner"),
            Mode = S(o, "mode"),
            ConversationCode = S(o, "conversation_code"),
        };
        // Only a literal JSON true counts. A string "true", null or any other value leaves the
        // flag false.
        if (o.TryGetProperty("executed_on_this_account", out var mine))
            m.ExecutedOnThisAccount = mine.ValueKind == JsonValueKind.True;
        // A missing or non-object limits block leaves all caps at 0 and the cost cap null, so
        // LimitsLine then shows "0 min · 0 turns".
        if (o.TryGetProperty("limits", out var lim) && lim.ValueKind == JsonValueKind.Object)
        {
            m.MaxWallSeconds = I(lim, "max_wall_seconds");
            m.MaxTurns = I(lim, "max_turns");
            m.MaxCpuPercent = I(lim, "max_cpu_percent");
            m.MaxRamMb = I(lim, "max_ram_mb");
            m.MaxCostUsd = D(lim, "max_cost_usd");
        }
        m.QuotaOwner = S(o, "quota_owner");
        m.RequestedVia = S(o, "requested_via");
        if (o.TryGetProperty("task", out var ti) && ti.ValueKind == JsonValueKind.Object)
            m.Title = S(ti, "title");
        if (o.TryGetProperty("result", out var rs) && rs.ValueKind == JsonValueKind.Object)
        {
            // Tokens as the provider declared them; otherwise say plainly that they are unknown, and why.
            if (rs.TryGetProperty("token_usage", out var tu) && tu.ValueKind == JsonValueKind.Object)
            {
                // Token counts are shown only when status is DECLARED and a total object exists.
                // Missing input or output counts print as 0, and fractional counts are truncated.
                if (S(tu, "status") == "DECLARED" && tu.TryGetProperty("total", out var tot) && tot.ValueKind == JsonValueKind.Object)
                {
                    m.TokensText = ((long)(D(tot, "input") ?? 0)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " in / " + ((long)(D(tot, "output") ?? 0)).ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " out, declared by " + (S(tu, "source") ?? "the provider");
                }
                else m.TokensText = "unknown (" + (S(tu, "unknown_reason") ?? "not reported") + ")";
            }
            m.ResultSummary = S(rs, "summary");
            var turns = D(rs, "turns");
            // Turns arrive as any JSON number and are truncated to int, so 12.7 becomes 12.
            m.Turns = turns is null ? null : (int)turns.Value;
            m.CostUsd = D(rs, "cost_usd");
        }
        if (o.TryGetProperty("duration_estimate", out var de) && de.ValueKind == JsonValueKind.Object)
            m.TypicalText = S(de, "text") ?? "";
        if (o.TryGetProperty("history", out var hist) && hist.ValueKind == JsonValueKind.Array)
        {
            // Entries are kept in array order. Each element is read with TryGetProperty, which
            // throws for non-object elements.
            foreach (var h in hist.EnumerateArray())
                m.History.Add(new AgentTaskHistoryItem { To = S(h, "to"), Reason = S(h, "reason"), At = S(h, "at"), By = S(h, "by") });
        }
        return m;
    }
}

/// <summary>The real Detail of an agent task, persisted by GalsaTra: the person who requested it, the one it is given
/// to, the computer it executes on (with the account of that computer), the provider, the state, the limits, the chat,
/// the result and the history. No decorative data.</summary>
public sealed class AgentTaskDetailView : StackPanel
{
    /// <summary>
    /// The model the view was built from. The constructor renders it once, and later changes to it
    /// are not reflected.
    /// </summary>
    public AgentTaskDetailModel Model { get; private set; }
    /// <summary>
    /// Captions and Values are filled in parallel, one entry per row, in the order Rows returns
    /// them.
    /// </summary>
    public List<TextBlock> Captions { get; } = new();
    public List<TextBlock> Values { get; } = new();
    public List<TextBlock> HistoryLines { get; } = new();

    public AgentTaskDetailView(AgentTaskDetailModel m)
    {
        Model = m;
        Orientation = Orientation.Vertical;
        Spacing = 0;
        Margin = new Avalonia.Thickness(40, 30, 40, 30);
        // The header shows the fixed title, then "Title: Objective" (or just the objective when
        // there is no title), then the task id.
        Children.Add(new TextBlock { Text = AgentTaskTexts.Title, FontSize = 27, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Tokens.Heading) });
        Children.Add(new TextBlock
        {
            Text = (string.IsNullOrEmpty(m.Title) ? "" : m.Title + ": ") + m.Objective,
            FontSize = 16, Foreground = new SolidColorBrush(Tokens.Lead), TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 8, 0, 0),
        });
        Children.Add(new TextBlock { Text = m.TaskId ?? "", FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), Margin = new Avalonia.Thickness(0, 4, 0, 18) });
        Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Tokens.Border), Margin = new Avalonia.Thickness(0, 0, 0, 10) });
        foreach (var kv in m.Rows())
        {
            // The fixed 170-pixel caption column keeps values aligned across rows, and long values
            // wrap in the star column.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("170,*"), Margin = new Avalonia.Thickness(0, 6, 0, 6) };
            var cap = new TextBlock { Text = kv.Key, FontSize = 14, Foreground = new SolidColorBrush(Tokens.Muted) };
            var val = new TextBlock
            {
                Text = kv.Value,
                FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.Medium,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Foreground = new SolidColorBrush(kv.Key == AgentTaskTexts.Status ? StatusColor(m.State) : Tokens.Text),
            };
            Grid.SetColumn(val, 1);
            row.Children.Add(cap);
            row.Children.Add(val);
            Captions.Add(cap);
            Values.Add(val);
            Children.Add(row);
        }
        // The History heading is added only when there is at least one entry.
        if (m.History.Count > 0)
        {
            Children.Add(new TextBlock { Text = AgentTaskTexts.History, FontSize = 16, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = new SolidColorBrush(Tokens.Heading), Margin = new Avalonia.Thickness(0, 22, 0, 6) });
            foreach (var h in m.History)
            {
                var tb = new TextBlock
                {
                    Text = h.At + "   " + AgentTaskTexts.StatusName(h.To) + "   " + h.Reason + (string.IsNullOrEmpty(h.By) ? "" : "   by " + h.By),
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Tokens.Lead),
                    Margin = new Avalonia.Thickness(0, 2, 0, 2),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                };
                HistoryLines.Add(tb);
                Children.Add(tb);
            }
        }
    }

    /// <summary>
    /// Completed, terminal failure and waiting states each get their own color. Any other state,
    /// including null, uses normal text.
    /// </summary>
    public static Avalonia.Media.Color StatusColor(string state)
    {
        if (state == "COMPLETED") return Tokens.Primary;
        if (state == "FAILED" || state == "ORPHANED" || state == "CANCELLED" || state == "BLOCKED_PERMISSION_DENIED") return Tokens.Danger;
        if (state == "WAITING_HUMAN" || state == "WAITING_APPROVAL" || state == "WAITING_PERMISSION") return Avalonia.Media.Color.FromRgb(0xB2, 0x86, 0x00);
        return Tokens.Text;
    }
}

/// <summary>Reads the detail of a task from GalsaTra itself, so the Detail always shows persisted data, not canned text.</summary>
public sealed class AgentTaskStore
{
    /// <summary>
    /// Receives (site, taskId) and returns raw JSON or null. It may throw, and GetAsync swallows
    /// that.
    /// </summary>
    private readonly System.Func<string, string, string> _load;
    public System.Func<string, string, string> Audit;
    public System.Func<string, string, string, string[]> Prompt;
    /// <summary>
    /// Key is "site|taskId", and the value pairs the UTC fetch time with the JSON. Entries are
    /// never removed; stale ones are simply refetched and overwritten.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Tuple<System.DateTime, string>> _cache = new(System.StringComparer.Ordinal);

    public AgentTaskStore(System.Func<string, string, string> load) => _load = load;

    /// <summary>
    /// Returns three slots: the rendered prompt, the task envelope, and an error message. On
    /// success the error is null; on failure only the error is set.
    /// </summary>
    public static string[] PromptOf(System.Func<System.Text.Json.Nodes.JsonObject> read)
    {
        try
        {
            var j = read(); if (j == null) return new string[] { null, null, "GalsaTra did not return the instruction." };
            return new string[] { (string)j["rendered_prompt"], (string)j["task_envelope"], null };
        }
        catch (Services.AgentHost.CoworkingException e)
        {
            // Status 403 gets a message about required capability or task membership. Any other
            // failure shows the error code.
            return new string[] { null, null, e.Status == 403
                ? "You cannot read the exact instruction of this task: it needs the capability task.audit.prompt.read (owners and maintainers), or to be part of the task (who ordered it, the responsible person, or the person whose computer runs it)."
                : "The instruction could not be read now (" + e.Code + ")." };
        }
    }

    /// <summary>
    /// With no Audit delegate the result is an already-completed null. Exceptions from the delegate
    /// become null instead of a faulted task.
    /// </summary>
    public System.Threading.Tasks.Task<string> GetAuditAsync(string site, string taskId)
    {
        var a = Audit;
        if (a == null) return System.Threading.Tasks.Task.FromResult<string>(null);
        return System.Threading.Tasks.Task.Run(() => { try { return a(site, taskId); } catch { return null; } });
    }

    /// <summary>
    /// Accepts only "tsk_" followed by exactly 26 digits or uppercase letters. Null, empty or
    /// lowercase input is rejected.
    /// </summary>
    public static bool IsTaskRef(string r) => !string.IsNullOrEmpty(r) && System.Text.RegularExpressions.Regex.IsMatch(r, @"^tsk_[0-9A-Z]{26}$");

    public System.Threading.Tasks.Task<string> GetAsync(string site, string taskId)
    {
        var k = site + "|" + taskId;
        // A hit younger than 30 seconds returns a completed task without touching the thread pool,
        // so continuations run immediately.
        if (_cache.TryGetValue(k, out var hit) && System.DateTime.UtcNow - hit.Item1 < System.TimeSpan.FromSeconds(30))
            return System.Threading.Tasks.Task.FromResult(hit.Item2);
        return System.Threading.Tasks.Task.Run(() =>
        {
            string r = null;
            // A throwing loader is treated like a null result. Nulls are never cached, so the next
            // call retries.
            try { r = _load(site, taskId); } catch { }
            if (r != null) _cache[k] = System.Tuple.Create(System.DateTime.UtcNow, r);
            return r;
        });
    }
}

public sealed class AgentTaskPanel : StackPanel
{
    public const string Loading = "Loading the agent task...";
    public const string NotReadable = "The agent task could not be read now.";

    private readonly AgentTaskStore _store;
    private readonly string _site;
    private readonly string _taskId;

    public TextBlock Note { get; private set; }
    public AgentTaskDetailView View { get; private set; }
    /// <summary>
    /// Completes once the fetch finishes and the display has been queued. Continuations, including
    /// tests, can await it.
    /// </summary>
    public System.Threading.Tasks.Task Loaded { get; private set; }
    public AgentTaskAuditView Audit { get; private set; }
    /// <summary>
    /// Starts as a completed task, so awaiting it is valid even when no audit fetch is made.
    /// </summary>
    public System.Threading.Tasks.Task AuditLoaded { get; private set; } = System.Threading.Tasks.Task.CompletedTask;

    public AgentTaskPanel(AgentTaskStore store, string site, string taskId)
    {
        Orientation = Orientation.Vertical;
        Margin = new Avalonia.Thickness(0, 16, 0, 0);
        _store = store;
        _site = site;
        _taskId = taskId;
        Note = new TextBlock { Text = Loading, FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted) };
        Children.Add(Note);
        // The continuation runs off the UI thread, so it hands the work to the UI thread with
        // Post. A faulted or cancelled fetch is turned into null.
        Loaded = store.GetAsync(site, taskId).ContinueWith(t =>
        {
            string json = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => Show(json));
        });
    }

    private void Show(string json)
    {
        AgentTaskDetailModel m = null;
        // Null JSON and parse errors both leave the model null, which shows the NotReadable text
        // in place of the loading note.
        try { if (json != null) m = AgentTaskDetailModel.FromServerJson(json); } catch { m = null; }
        if (m == null)
        {
            Note.Text = NotReadable;
            return;
        }
        // Clearing removes the loading note before the detail is added.
        Children.Clear();
        View = new AgentTaskDetailView(m) { Margin = new Avalonia.Thickness(0) };
        Children.Add(View);
        if (_store.Audit == null) return;
        // A placeholder until the second fetch lands, so the detail shows without waiting for it.
        var note = new TextBlock { Text = "Loading who ordered this...", FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), Margin = new Avalonia.Thickness(0, 18, 0, 0) };
        Children.Add(note);
        // The audit fetch starts only after the detail is shown. Its result is posted back to the
        // UI thread just like the first fetch.
        AuditLoaded = _store.GetAuditAsync(_site, _taskId).ContinueWith(t =>
        {
            string j = t.Status == System.Threading.Tasks.TaskStatus.RanToCompletion ? t.Result : null;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowAudit(note, j));
        });
    }

    private void ShowAudit(TextBlock note, string json)
    {
        AgentTaskAuditModel a = null;
        try { if (json != null) a = AgentTaskAuditModel.FromServerJson(json); } catch { a = null; }
        // On failure the placeholder stays and its text changes; on success it is removed.
        if (a == null) { note.Text = "Who ordered this could not be read now."; return; }
        Children.Remove(note);
        var pr = _store.Prompt;
        // The three-argument Prompt delegate is narrowed to one argument by capturing this panel's
        // site and task id. A null Prompt stays null.
        Audit = new AgentTaskAuditView(a, pr == null ? null : prm => pr(_site, _taskId, prm));
        Children.Add(Audit);
    }
}
