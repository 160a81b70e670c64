/*
 * Runs a line-based JSON-RPC server over standard input and output. RunCore reads one request per
 * line, passes it to HandleLine, and writes back one response line; notifications get no reply.
 * HandleLine accepts only initialize, the initialized notification and ping until the initialized
 * flag is set, and the loop carries that flag across lines by reference. Initialize also stores a
 * cleaned client name in shared static state, and a tool call that arrives right after a long one
 * gets a queue note added to the front of its content. The remaining helpers rewrite a call's
 * arguments into a project_program request, check and summarise batched amends, render vote counts
 * as text and build the bridge body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace GalsaTra {
    internal static partial class AgentMcpServer {
    /// <summary>
    /// Set only by an initialize request whose cleaned name is not empty, or by the test hook; it
    /// starts as whatever _clientName holds.
    /// </summary>
    internal static string ClientName { get { return _clientName; } }
    // test hook: swap the MCP client name and hand back the previous one.
    internal static string SwapClientNameForTest(string v) { string old = _clientName; _clientName = v ?? ""; return old; }
    // true when the MCP client names itself Codex.
    internal static bool IsCodexClient(string clientName) { return (clientName ?? "").IndexOf("codex", StringComparison.OrdinalIgnoreCase) >= 0; }
    // Client-provided branding must never become control terminal injection or a log forgery channel.
    internal static string CleanClientName(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        var raw = new System.Text.StringBuilder(s.Length);
        bool pendingSpace = false;
        foreach (char ch in s) {
            var category = char.GetUnicodeCategory(ch);
            // This whitespace test runs before the control test, so tabs and newlines become at
            // most one space rather than being dropped. pendingSpace stays false while nothing has
            // been kept yet, so leading whitespace adds nothing.
            if (char.IsWhiteSpace(ch)) { pendingSpace = raw.Length > 0; continue; }
            // Dropping the Surrogate category removes both halves of a pair, so characters outside
            // the Basic Multilingual Plane, such as emoji, disappear whole instead of leaving half
            // a pair.
            bool removable = char.IsControl(ch)
                || category == UnicodeCategory.Format
                || category == UnicodeCategory.Surrogate
                || category == UnicodeCategory.PrivateUse
                || category == UnicodeCategory.OtherNotAssigned
                || category == UnicodeCategory.LineSeparator
                || category == UnicodeCategory.ParagraphSeparator;
            if (removable) continue;
            if (pendingSpace) { raw.Append(' '); pendingSpace = false; }
            raw.Append(ch);
            // The length is checked after every append, pending spaces included, so the cleaned
            // name never exceeds 40 characters.
            if (raw.Length >= 40) break;
        }
        return raw.ToString().Trim();
    }
    /// <summary>
    /// Any malformed line or missing params/clientInfo piece either yields "" directly or throws
    /// and is caught as "". The caller treats "" as "keep the previous name".
    /// </summary>
    internal static string ReadClientName(string line) { // params.clientInfo.name of the initialize request, cleaned
        try {
            var root = MiniJson.ParseObject(line ?? "");
            var p = MiniJson.Obj(root, "params");
            var info = MiniJson.Obj(p, "clientInfo");
            return info != null ? CleanClientName(MiniJson.Str(info, "name")) : "";
        } catch { return ""; }
    }
    internal static void Run() { RunCore(real: true); }
    // Test-only serve loop: the same stdio handler, without conversation persistence or the stale-live flag.
    internal static void RunChildForTest() { RunCore(real: false); }
    /// <summary>
    /// real=false skips conversation persistence and the _staleLive flag; everything else,
    /// including the parent watch, runs the same way in both modes.
    /// </summary>
    private static void RunCore(bool real) {
        McpDiag.Banner(real ? "--mcp" : "--mcp (test child)");
        try {
            // UTF-8 without a BOM keeps the first bytes on stdout a JSON object. If wrapping
            // fails, the loop still runs on the default streams.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)));
            McpDiag.Log("streams wrapped UTF-8 (no BOM, autoflush)");
        } catch (Exception e) { McpDiag.Ex("stream-wrap", e); }
        if (real) StartConversationPersistence();
        if (real) _staleLive = true;
        // The parent process went away: its conversation is gone, so this server exits too.
        McpLifetime.WatchParent(pid => {
            McpDiag.Log("parent process " + pid + " ended - exiting (its conversation is gone)");
            try { DetachAll(); } catch (Exception e) { McpDiag.Ex("detach", e); }
            Environment.Exit(0);
        });
        // initialized goes by ref into HandleLine, so one initialize enables every later line.
        // count counts only non-empty lines.
        bool initialized = false;
        long count = 0;
        try {
            string line;
            bool first = true;
            // prevEndMs == 0 means no tool call has finished yet. The gap is then -1, which
            // QueuedNote rejects, so the first call never gets a note.
            long prevEndMs = 0, prevDurMs = 0;
            while ((line = Console.In.ReadLine()) != null) {
                long recvMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                if (first) { first = false; McpDiag.Log("first stdin line received"); }
                line = line.Trim();
                if (line.Length == 0) continue;
                count++;
                string method = null;
                // The method is parsed here separately, for logging and the queue note; if parsing
                // throws, it stays null and is logged as "?".
                try { method = JMethod(line); } catch { }
                McpDiag.Log("<< recv #" + count + " method=" + (method ?? "?") + " len=" + line.Length);
                string resp = null;
                // The gap runs from the end of the previous tools/call to the receipt of this
                // line. Example: a call that took 12000 ms ends at t=1000 and the next line
                // arrives at t=1005, so gapMs=5 and prevDurMs=12000.
                long gapMs = prevEndMs == 0 ? -1 : recvMs - prevEndMs;
                try { resp = HandleLine(line, ref initialized); }
                catch (Exception e) { McpDiag.Ex("HandleLine(method=" + (method ?? "?") + ")", e); resp = ErrorMsg(JRawId(line), -32603, "internal error"); }
                if (resp != null && method == "tools/call") {
                    string note = QueuedNote(prevDurMs, gapMs);
                    if (note != null) resp = InjectFirstText(resp, note);
                }
                // Only tool calls move these marks. The measured duration covers handling and note
                // injection but not the write below.
                if (method == "tools/call") {
                    prevEndMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
                    prevDurMs = prevEndMs - recvMs;
                }
                // A null response means a notification or a silently dropped line; every reply is
                // exactly one flushed line.
                if (resp != null) {
                    Console.Out.WriteLine(resp);
                    Console.Out.Flush();
                    McpDiag.Log(">> sent  #" + count + " method=" + (method ?? "?") + " len=" + resp.Length);
                } else McpDiag.Log("-- noreply #" + count + " method=" + (method ?? "?") + " (notification)");
            }
            // Because count skips blank lines, input made only of blank lines also logs as "not
            // connected".
            if (count == 0) McpDiag.Log("stdin not connected (ReadLine returned null before any line) — exiting");
            else McpDiag.Log("stdin EOF after " + count + " line(s), initialized=" + initialized + " — exiting cleanly");
            try { DetachAll(); } catch (Exception e) { McpDiag.Ex("detach", e); }
        } catch (Exception e) { McpDiag.Ex("Run-loop", e); }
    }
    // Queue note: calls are answered one at a time per conversation, so a call that arrives right after a long one has waited behind it.
    internal static string QueuedNote(long prevDurMs, long gapMs) {
        // A note is made only when the previous tool call took at least QueueMinPrevMs and this
        // one arrived within QueueMaxGapMs of its end. Seconds use integer division, so 12999
        // ms reads "12 s".
        if (gapMs < 0 || gapMs > QueueMaxGapMs || prevDurMs < QueueMinPrevMs) return null;
        return "QUEUED: this call waited up to " + (prevDurMs / 1000) + " s behind your previous call - GalsaTra answers one call at a time per conversation, so calls sent in parallel run one after the other. Nothing was blocked or lost.";
    }
    // Puts a text item first in the response's content list.
    internal static string InjectFirstText(string resp, string text) {
        // This is text splicing, not JSON parsing: it uses the first ordinal occurrence of
        // "content":[. Example: "content":[{...}] becomes "content":[{note},{...}], and
        // "content":[] gets the note with no comma. Without the marker, resp is returned
        // unchanged.
        if (string.IsNullOrEmpty(resp) || string.IsNullOrEmpty(text)) return resp;
        const string marker = "\"content\":[";
        int at = resp.IndexOf(marker, StringComparison.Ordinal);
        if (at < 0) return resp;
        int insert = at + marker.Length;
        bool empty = insert < resp.Length && resp[insert] == ']';
        return resp.Substring(0, insert) + "{\"type\":\"text\",\"text\":" + MiniJson.Q(text) + "}" + (empty ? "" : ",") + resp.Substring(insert);
    }
    /// <summary>
    /// Returns 0 on success and 2 on any failure, writing an MCP_SELFTEST_OK or MCP_SELFTEST_FAIL
    /// line to stderr. It uses its own fresh initialized flag, so the stdio loop is untouched.
    /// </summary>
    internal static int SelfTest() { // handshake must answer in-process
        McpDiag.Banner("--mcp-selftest");
        try {
            bool init = false;
            string r1 = HandleLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}", ref init);
            if (!init || string.IsNullOrEmpty(r1) || r1.IndexOf("\"protocolVersion\"", StringComparison.Ordinal) < 0) { throw new Exception("initialize handshake produced no protocolVersion (resp=" + (r1 ?? "null") + ")"); }
            McpDiag.Log("selftest initialize OK len=" + r1.Length);
            string r2 = HandleLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}", ref init);
            if (string.IsNullOrEmpty(r2) || r2.IndexOf("\"tools\"", StringComparison.Ordinal) < 0) { throw new Exception("tools/list produced no tools array (resp=" + (r2 ?? "null") + ")"); }
            // The tools are the entries of result.tools, not every "name": key in the text.
            int tools = System.Text.Json.JsonDocument.Parse(r2).RootElement.GetProperty("result").GetProperty("tools").GetArrayLength();
            McpDiag.Log("selftest tools/list OK tools=" + tools + " len=" + r2.Length);
            string ok = "MCP_SELFTEST_OK protocol=" + "2024-11-05" + " version=" + AsmVersion() + " tools=" + tools;
            McpDiag.Log(ok);
            try { Console.Error.WriteLine(ok); } catch { }
            return 0;
        } catch (Exception e) { McpDiag.Ex("SelfTest", e); try { Console.Error.WriteLine("MCP_SELFTEST_FAIL " + e.Message); } catch { } return 2; }
    }
    /// <summary>
    /// The order matters: initialize, the initialized notification and ping are answered before the
    /// initialized gate. A line without an id counts as a notification.
    /// </summary>
    private static string HandleLine(string line, ref bool initialized) {
        string method = JMethod(line), idRaw = JRawId(line);
        bool isNotification = idRaw == null;
        if (method == "initialize") {
            initialized = true;
            // A later initialize that carries no usable name keeps the earlier name.
            var cn = ReadClientName(line); if (cn.Length > 0) _clientName = cn; // branding only, never control input
            string result = "{\"protocolVersion\":\"" + "2024-11-05" + "\",\"capabilities\":{\"tools\":{}},\"serverInfo\":{\"name\":\"GalsaTra\",\"version\":\"" + JEsc(AsmVersion()) + "\"},\"instructions\":\"" + JEsc(ServerInstructions) + "\"}";
            return ResultMsg(idRaw, result);
        }
        // Returns no reply even if the message carries an id.
        if (method == "notifications/initialized" || method == "initialized") return null;
        if (method == "ping") return ResultMsg(idRaw, "{}");
        if (!initialized) {
            if (isNotification) return null; // notifications never get responses
            return ErrorMsg(idRaw, -32600, "server not initialized"); // JSON-RPC: request before initialize is rejected
        }
        if (method == "tools/list") return ResultMsg(idRaw, "{\"tools\":" + ToolsListJson() + "}");
        if (method == "tools/call") {
            string resp = ToolCallBounded(line, idRaw);
            // Runs after every tools/call, whatever the call's outcome.
            SaveConversationIfChanged(); // persist on change
            return resp;
        }
        // An unknown method is silent for a notification and gets a -32601 error for a request.
        if (isNotification) return null;
        return ErrorMsg(idRaw, -32601, "method not found: " + method);
    }
    internal static string ToolsListJsonForTest() { return ToolsListJson(); }
    /// <summary>
    /// Tool calls in tests always use id "1". The two HandleLine hooks differ only in the starting
    /// initialized state.
    /// </summary>
    internal static string HandleToolCallForTest(string line) { return ToolCallBounded(line, "1"); }
    internal static string HandleLineForTest(string line) { bool init = false; return HandleLine(line, ref init); }
    internal static string HandleLineInitializedForTest(string line) { bool init = true; return HandleLine(line, ref init); }
    // get_planning/search_planning/get_environment/search_environment reuse the project_program handler.
    internal static bool IsPlanEnvTool(string t) { return t == "get_planning" || t == "search_planning" || t == "get_environment" || t == "search_environment"; }
    // Rewrites the caller's own envelope into the program request: the passthrough keys keep their place, action and section ride along. Delegation, not a second implementation.
    internal static string PlanEnvAsProgram(string tool, string line) {
        // Falls back to {} when no arguments come back, when the whole line comes back, or when
        // the arguments are not an object. Example: search_environment with {"query":"x"} becomes
        // project_program with query, then action "search", then section "environment". max_bytes
        // is added only when absent in both string and raw form. A missing id becomes null.
        string args = _argOnly(line);
        if (args == null || args == line || args.Length < 2 || args[0] != '{') args = "{}";
        args = AgentControlBridge.WithoutTopKeys(args, "out_file");
        string envelope = AgentControlBridge.WithKeyLast(AgentControlBridge.WithKeyLast(args, "action", tool.StartsWith("search_", StringComparison.Ordinal) ? "search" : "get"), "section", tool.EndsWith("_planning", StringComparison.Ordinal) ? "planning" : "environment");
        if (AgentControlBridge.TopLevelStr(envelope, "max_bytes") == "" && TopLevelRaw(envelope, "max_bytes") == null) envelope = WithIntLast(envelope, "max_bytes", PLANENV_MAX_BYTES);
        string id = JRawId(line) ?? "null";
        return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"project_program\",\"arguments\":" + envelope + "}}";
    }
    internal static bool IsShortCode(string s) { return s != null && _shortCode.IsMatch(s); }
    /// <summary>
    /// Example: compact {"a":1} with full's status "busy" gives {"a":1,"coworking_status":"busy"};
    /// coworking_note is appended only when full has it. Values are copied as raw JSON text.
    /// </summary>
    internal static string KeepCoworking(string full, string compact) { // carries coworking_status (and coworking_note) from the full answer onto the compact one
        string st = TopLevelRaw(full ?? "", "coworking_status"); if (st == null || string.IsNullOrEmpty(compact) || !compact.EndsWith("}", StringComparison.Ordinal)) return compact;
        string note = TopLevelRaw(full, "coworking_note");
        return compact.Substring(0, compact.Length - 1) + ",\"coworking_status\":" + st + (note != null ? ",\"coworking_note\":" + note : "") + "}";
    }
    /// <summary>
    /// Same envelope rules as PlanEnvAsProgram, with code and then action "resolve" written last
    /// over any caller values.
    /// </summary>
    internal static string ResolveCodeAsProgram(string line, string code) {
        string args = _argOnly(line);
        if (args == null || args == line || args.Length < 2 || args[0] != '{') args = "{}";
        string envelope = AgentControlBridge.WithKeyLast(AgentControlBridge.WithKeyLast(args, "code", code), "action", "resolve");
        string id = JRawId(line) ?? "null";
        return "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"project_program\",\"arguments\":" + envelope + "}}";
    }
    /// <summary>
    /// The code is appended in parentheses only when it matches _shortCode; otherwise the id is
    /// shown alone.
    /// </summary>
    internal static string WithCode(string id, string code) { return IsShortCode(code ?? "") ? id + " (" + code + ")" : id; }
    // Shape check for a batched amend: null = not a batch call, "" = fine, otherwise the refusal text.
    internal static string ProgramBatchShapeError(string args) {
        var a = MiniJson.ParseObject(args ?? "");
        if (a == null || !a.ContainsKey("operations")) return null;
        var ops = MiniJson.Arr(a, "operations");
        if (ops == null || ops.Count == 0) return "project_program amend: 'operations' must be a list of 1 to " + ProgramBatchMax + " changes, each {target, op, item_id, fields, reason}. Nothing was sent.";
        if (ops.Count > ProgramBatchMax) return "project_program amend: " + ops.Count + " operations, at most " + ProgramBatchMax + " in one call. Nothing was sent: split them into several calls (each one is validated and applied in order).";
        foreach (string top in new[] { "target", "op", "item_id", "fields" }) if (a.ContainsKey(top)) return "project_program amend: with 'operations' every change goes inside the list (operations[]." + top + "); the top level takes only reason (for the operations without one), all_or_nothing and expected_program_revision. Nothing was sent.";
        for (int i = 0; i < ops.Count; i++) if (!(ops[i] is Dictionary<string, object>)) return "project_program amend: operations[" + i + "] is not an object {target, op, item_id, fields, reason}. Nothing was sent.";
        if (a.TryGetValue("all_or_nothing", out object aon) && !(aon is bool)) return "project_program amend: all_or_nothing is true or false. Nothing was sent.";
        return ""; // "" = fine (distinct from null: not a batch call at all)
    }
    // Summary of a batched amend answer: the counts, then each refused change with its reason.
    internal static string ProgramBatchText(string body) {
        // Returns null unless data holds both results and batch. total falls back to the number of
        // results. Example: total 3, applied 2, rejected 1, not atomic gives "3 operations: 2
        // applied in order, 1 refused and NOT written (the others were written)."
        // ERR_BATCH_REJECTED or ERR_JOURNAL_FULL overrides the counts.
        var envelope = MiniJson.ParseObject(body ?? "");
        var data = MiniJson.Obj(envelope, "data");
        if (data == null || !data.ContainsKey("results") || !data.ContainsKey("batch")) return null;
        var results = MiniJson.Arr(data, "results") ?? new List<object>();
        long total = MiniJson.Num(data, "total", results.Count), applied = MiniJson.Num(data, "applied", 0), rejected = MiniJson.Num(data, "rejected", 0);
        bool atomic = data.ContainsKey("all_or_nothing") && data["all_or_nothing"] is bool && (bool)data["all_or_nothing"];
        string code = MiniJson.Str(envelope, "code");
        var sb = new StringBuilder("PROJECT PROGRAM AMEND - " + total + (total == 1 ? " operation: " : " operations: "));
        if (code == "ERR_BATCH_REJECTED" || code == "ERR_JOURNAL_FULL") sb.Append(rejected).Append(" refused, so with all_or_nothing NOTHING was written. Fix them and send the whole list again.\n");
        else if (rejected == 0) sb.Append("all ").Append(applied).Append(" applied in order.\n");
        else sb.Append(applied).Append(" applied in order, ").Append(rejected).Append(" refused and NOT written").Append(atomic ? "" : " (the others were written)").Append(".\n"); // the per item reasons follow below; results[] carries the rest
        // Rows are skipped only when ok is literally true, so a row without ok is listed as
        // refused. The 31st refused row becomes the "..." line instead.
        const int cap = 30; int shown = 0;
        foreach (var row in results) if (row is Dictionary<string, object> r) {
                if (r.ContainsKey("ok") && r["ok"] is bool && (bool)r["ok"]) continue;
                if (shown++ >= cap) { sb.Append("- ... (results[] has the rest)\n"); break; }
                sb.Append("- #").Append(MiniJson.Num(r, "index", -1)).Append(" ").Append(SynLineOf(MiniJson.Str(r, "op"), 10)).Append(" ").Append(SynLineOf(MiniJson.Str(r, "item_id"), 60)).Append(": ").Append(SynLineOf(MiniJson.Str(r, "code"), 40)).Append(" - ").Append(SynLineOf(MiniJson.Str(r, "message"), 300)).Append("\n");
            }
        // Removes only the final newline; the headline line always ends in one.
        return sb.ToString().TrimEnd('\n');
    }
    /// <summary>
    /// For example, 1 gives "1 vote" and 0 gives "0 votes".
    /// </summary>
    private static string VotesWord(long n) { return n.ToString() + (n == 1 ? " vote" : " votes"); }
    // One line for a vote answer, or the planning list ordered by votes (items with votes only).
    internal static string ProgramVotesText(string body) {
        // The single-item vote shape is tried first, and the planning list only when it is absent.
        // Voters with an empty label are skipped, and count falls back to the number of labelled
        // voters.
        var vote = MiniJson.Obj(MiniJson.Obj(MiniJson.ParseObject(body ?? ""), "data"), "item"); // program_vote_item wraps item.votes = {count, voters}
        var voteObj = vote == null ? null : MiniJson.Obj(vote, "votes");
        if (voteObj != null) {
            var voters = new List<string>();
            var vs = MiniJson.Arr(voteObj, "voters"); if (vs != null) foreach (var v in vs) if (v is Dictionary<string, object> vr && MiniJson.Str(vr, "label") != "") voters.Add(SynLineOf(MiniJson.Str(vr, "label"), 40));
            long n = MiniJson.Num(voteObj, "count", voters.Count);
            return "PLAN VOTES - " + WithCode(MiniJson.Str(vote, "id"), MiniJson.Str(vote, "short_code")) + ": " + VotesWord(n) + (voters.Count > 0 ? " (" + string.Join(", ", voters.ToArray()) + ")" : "") + ". Votes are the people's preference, never a permission: plans are not approved.";
        }
        var planning = MiniJson.Obj(MiniJson.Obj(MiniJson.ParseObject(body ?? ""), "data"), "planning"); // program_home_snapshot -> planning.items
        var items = planning == null ? null : MiniJson.Arr(planning, "items");
        if (items == null) return null;
        var rows = new List<string>(); int ranked = 0;
        // Items without votes or with a count of 0 or below are skipped. Rows keep the order of
        // planning.items, since nothing is sorted here.
        foreach (var it in items) if (it is Dictionary<string, object> ir) {
                var vv = MiniJson.Obj(ir, "votes"); if (vv == null) continue;
                long n = MiniJson.Num(vv, "count", 0); if (n <= 0) continue;
                ranked++;
                if (rows.Count < 8) rows.Add("- " + WithCode(MiniJson.Str(ir, "id"), MiniJson.Str(ir, "short_code")) + " " + SynLineOf(MiniJson.Str(ir, "title"), 80) + " (" + VotesWord(n) + ")");
            }
        // Null when no item has votes, so callers can fall back to other output.
        if (ranked == 0) return null;
        var sb = new StringBuilder("PLANNING - ordered by votes (the people's preference, never a permission: plans are not approved; most voted first, then the most recent change):\n");
        sb.Append(string.Join("\n", rows.ToArray()));
        // Example: 11 voted items give 8 rows plus "- ... and 3 more voted".
        if (ranked > rows.Count) sb.Append("\n- ... and ").Append(ranked - rows.Count).Append(" more voted");
        return sb.ToString();
    }
    /// <summary>
    /// Keys come out in a fixed order: grant_id, then project_id, then payload, and empty ones are
    /// omitted. Example: ("g1", "", " [1] ") gives {"grant_id":"g1","payload":{}}.
    /// </summary>
    internal static string ProgramBridgeBody(string grantId, string projectName, string payloadObj) {
        // grant and project are optional; the payload is always a JSON object.
        var sb = new StringBuilder("{");
        if (!string.IsNullOrEmpty(grantId)) sb.Append("\"grant_id\":\"").Append(JEsc(grantId)).Append("\",");
        if (!string.IsNullOrEmpty(projectName)) sb.Append("\"project_id\":\"").Append(JEsc(projectName)).Append("\","); // the daemon scopes the call to that project
        string payload = (payloadObj ?? "").Trim(); // payload MUST be an object (daemon contract)
        // Only the outer braces are checked. Anything else, including null or empty, becomes {},
        // and the inside is not validated.
        if (payload.Length < 2 || payload[0] != '{' || payload[payload.Length - 1] != '}') payload = "{}";
        sb.Append("\"payload\":").Append(payload).Append("}");
        return sb.ToString();
    }
}
}
