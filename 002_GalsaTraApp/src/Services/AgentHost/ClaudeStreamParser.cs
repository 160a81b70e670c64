/*
 * Turns Claude Code's stream-json output into AgentEvents, one line per Feed call. Feed must see
 * lines in stream order because it keeps SessionId and LastMessage between calls. Init and result
 * lines update the session id, and each non-empty assistant text block and the final result text
 * replace the last message. On a result line Feed emits an Error if the run failed, then a marker
 * Question if the run succeeded and the last message holds one, and always a Result carrying
 * turns, cost and usage. Lines that are not JSON objects, and objects of an unrecognised type,
 * only raise Ignored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Parser for Claude Code's <c>--output-format stream-json</c>.
///
/// Event shapes:
/// <code>
/// {"type":"system","subtype":"init","session_id":"…","cwd":"…","permissionMode":"default"}
/// {"type":"assistant","message":{"content":[{"type":"text","text":"…"},{"type":"tool_use","name":"mcp__galsatra__publish_status","input":{…}}]}}
/// {"type":"user","message":{"content":[{"type":"tool_result",…}]}}
/// {"type":"result","subtype":"success","is_error":false,"session_id":"…","result":"…","num_turns":1,"total_cost_usd":0.17}
/// </code>
/// With <c>--include-partial-messages</c> the same text additionally arrives as <c>stream_event</c> deltas, which are
/// not read: the assistant message carries the whole text.
/// </summary>
public sealed class ClaudeStreamParser : IAgentStreamParser
{
    /// <summary>
    /// Counts lines that are not JSON objects plus objects whose type is not handled; known types
    /// that carry nothing useful are not counted.
    /// </summary>
    public int Ignored { get; private set; }

    /// <summary>The last assistant text seen, for the no-marker fallback.</summary>
    public string? LastMessage { get; private set; }

    /// <summary>
    /// Kept across lines so that a result without session_id still reports the id from init.
    /// </summary>
    public string? SessionId { get; private set; }

    public IEnumerable<AgentEvent> Feed(string line)
    {
        var outl = new List<AgentEvent>();
        if (!AgentMarkers.TryParse(line, out var doc)) { Ignored++; return outl; }
        // Disposal frees the document at the end of the line. Events keep only strings and numbers
        // copied out of it, so they stay valid afterwards.
        using (doc!)
        {
            var root = doc!.RootElement;
            var type = AgentMarkers.Str(root, "type");

            // Case order matters: the init guard must come before the plain "system" case below,
            // which takes every other system subtype.
            switch (type)
            {
                case "system" when AgentMarkers.Str(root, "subtype") == "init":
                    SessionId = AgentMarkers.Str(root, "session_id") ?? SessionId;
                    var m = AgentMarkers.Str(root, "model");
                    // A model name is kept only if it is 2 to 80 characters of letters, digits and
                    // _ . : - [ ]. "model-1.5" is kept, a name with a space or slash becomes null,
                    // and the Started event still fires either way.
                    if (m != null && !System.Text.RegularExpressions.Regex.IsMatch(m, @"^[A-Za-z0-9_.:\-\[\]]{2,80}$")) m = null;
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Started, SessionId = SessionId, Model = m });
                    break;

                case "assistant":
                    // Get returns an Undefined element when message or content is missing, so such
                    // an event produces nothing instead of throwing.
                    var content = AgentMarkers.Get(AgentMarkers.Get(root, "message"), "content");
                    if (content.ValueKind == JsonValueKind.Array)
                        foreach (var block in content.EnumerateArray())
                        {
                            var bt = AgentMarkers.Str(block, "type");
                            if (bt == "text")
                            {
                                var text = AgentMarkers.Str(block, "text") ?? "";
                                // Empty text blocks neither produce a message nor clear
                                // LastMessage.
                                if (text.Length == 0) continue;
                                LastMessage = text;
                                outl.Add(new AgentEvent { Kind = AgentEventKind.Message, Text = text });
                            }
                            else if (bt == "tool_use")
                            {
                                var name = AgentMarkers.Str(block, "name") ?? "";
                                // Every tool_use gives a ToolCall, even with a missing name, which
                                // becomes "". Any question from the same block follows it in the
                                // list.
                                outl.Add(new AgentEvent { Kind = AgentEventKind.ToolCall, ToolName = name });

                                // WHY only the tools whose purpose is asking. Other tools also take a "body" and none of
                                // them is a question.
                                if (AgentToolCatalog.IsGalsaTraTool(name) && AgentToolCatalog.IsAskingTool(name))
                                {
                                    var input = AgentMarkers.Get(block, "input");
                                    // syndication_ask is always a question. The other asking tools
                                    // count only when input.needs_reply is the JSON literal true,
                                    // so the string "true" or the number 1 does not count.
                                    if (AgentToolCatalog.Short(name) == "syndication_ask" || AgentMarkers.Get(input, "needs_reply").ValueKind == JsonValueKind.True)
                                        outl.Add(new AgentEvent { Kind = AgentEventKind.Question, Text = AgentMarkers.AskText(input), Via = "tool" });
                                }
                            }
                        }
                    break;

                case "result":
                    SessionId = AgentMarkers.Str(root, "session_id") ?? SessionId;
                    var subtype = AgentMarkers.Str(root, "subtype") ?? "";
                    var isErr = AgentMarkers.Get(root, "is_error").ValueKind == JsonValueKind.True;
                    // Success needs both a subtype of "success" and is_error not set to JSON true;
                    // subtype "success" with is_error true is a failure.
                    var ok = subtype == "success" && !isErr;
                    var result = AgentMarkers.Str(root, "result");
                    // The final result text, when present, replaces the last assistant block, so
                    // the markers are searched in it.
                    if (!string.IsNullOrEmpty(result)) LastMessage = result;

                    int? turns = null;
                    var nt = AgentMarkers.Get(root, "num_turns");
                    // num_turns is kept only if it is a number that fits an int; otherwise Turns
                    // stays null.
                    if (nt.ValueKind == JsonValueKind.Number && nt.TryGetInt32(out var nto)) turns = nto;
                    double? cost = null;
                    var tc = AgentMarkers.Get(root, "total_cost_usd");
                    if (tc.ValueKind == JsonValueKind.Number && tc.TryGetDouble(out var tco)) cost = tco;

                    // result.usage carries Anthropic's own field names — input_tokens, output_tokens,
                    // cache_read_input_tokens, cache_creation_input_tokens.
                    AgentTokenUsage? usage = null;
                    var usageEl = AgentMarkers.Get(root, "usage");
                    if (usageEl.ValueKind == JsonValueKind.Object)
                    {
                        usage = new AgentTokenUsage
                        {
                            Input = AgentTokenUsage.Num(usageEl, "input_tokens"),
                            Output = AgentTokenUsage.Num(usageEl, "output_tokens"),
                            CacheRead = AgentTokenUsage.Num(usageEl, "cache_read_input_tokens"),
                            CacheWrite = AgentTokenUsage.Num(usageEl, "cache_creation_input_tokens"),
                            Source = "claude stream-json result.usage",
                        };
                        // A usage object with none of the four fields is dropped, so the Result
                        // carries null instead of an all-null record.
                        if (!usage.Any) usage = null;
                    }

                    // WHY the raw event is read for a failure: the first string in "errors" is the provider's own reason,
                    // and the result text is the fallback.
                    if (!ok)
                    {
                        string? why = null;
                        var errs = AgentMarkers.Get(root, "errors");
                        // Non-string entries in errors are skipped, and the first string wins.
                        if (errs.ValueKind == JsonValueKind.Array)
                            foreach (var e in errs.EnumerateArray())
                                if (e.ValueKind == JsonValueKind.String) { why = e.GetString(); break; }
                        outl.Add(new AgentEvent { Kind = AgentEventKind.Error, Code = subtype.Length > 0 ? subtype : "error", Text = why ?? result ?? "the provider reported an error" });
                    }

                    // Marker questions are looked for only in a successful result, so a failed run
                    // yields no marker Question event.
                    var q = ok ? AgentMarkers.Find(LastMessage, "GALSATRA_QUESTION:") : null;
                    if (q != null) outl.Add(new AgentEvent { Kind = AgentEventKind.Question, Text = q, Via = "marker" });

                    // Without a GALSATRA_RESULT: line the whole last message becomes the result
                    // text. That text is null if no text was ever seen.
                    var done = AgentMarkers.Find(LastMessage, "GALSATRA_RESULT:") ?? LastMessage;
                    // A Result is emitted for every result line, successful or not, and it always
                    // comes last in the list.
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Result, Ok = ok, SessionId = SessionId, Text = done, Turns = turns, CostUsd = cost, Usage = usage });
                    break;

                case "user":
                case "system":
                case "rate_limit_event":
                case "hook_started":
                case "hook_response":
                    break;                       // carry no information we need

                case "stream_event":
                    // Partial-message deltas repeat text that the assistant message carries in full.
                    break;

                default:
                    // A line whose type is missing or not a string is not counted, while an
                    // unknown type is.
                    if (type != null && !(type == "user" || type == "system")) Ignored++;
                    break;
            }
        }
        return outl;
    }
}
