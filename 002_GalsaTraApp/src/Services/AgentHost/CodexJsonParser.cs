/*
 * Turns codex exec --json lines into AgentEvents, one line per Feed call, and must be fed in
 * stream order because it keeps state across lines. thread.started sets ThreadId, turn.started
 * raises Turns, and each turn.completed adds its usage into one running total. Item handles item
 * lines by phase, setting LastMessage from completed agent messages and counting tool calls. At
 * each turn.completed the last message is searched for a question marker, and a Result is emitted
 * with Ok true. turn.failed emits an Error and then a Result with Ok false, while non-JSON lines
 * and unknown types only raise Ignored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Parser for <c>codex exec --json</c> (JSONL).
/// <code>
/// {"type":"thread.started","thread_id":"…"}
/// {"type":"turn.started"}
/// {"type":"item.completed","item":{"type":"agent_message","text":"…"}}
/// {"type":"item.started","item":{"type":"mcp_tool_call","server":"galsatra","tool":"publish_status",
///                                "arguments":{…},"status":"in_progress"}}
/// {"type":"item.completed","item":{"type":"mcp_tool_call", …                 ,"status":"completed"}}
/// {"type":"turn.completed","usage":{"input_tokens":…,"output_tokens":…}}
/// </code>
/// Cost is left null: the stream does not report it.
/// </summary>
public sealed class CodexJsonParser : IAgentStreamParser
{
    /// <summary>
    /// Null until the first turn.completed that carries a usage object; after that, one instance
    /// accumulates every turn for this parser.
    /// </summary>
    private AgentTokenUsage? _usage;

    public int Ignored { get; private set; }
    public string? LastMessage { get; private set; }
    public string? ThreadId { get; private set; }
    /// <summary>
    /// Counts tool calls of every kind seen by Item, not only MCP calls.
    /// </summary>
    public int ToolCalls { get; private set; }
    /// <summary>
    /// Counts turn.started lines over the parser's lifetime, so a Result reports the total so far
    /// rather than the count for a single turn.
    /// </summary>
    public int Turns { get; private set; }

    public IEnumerable<AgentEvent> Feed(string line)
    {
        var outl = new List<AgentEvent>();
        if (!AgentMarkers.TryParse(line, out var doc)) { Ignored++; return outl; }
        using (doc!)
        {
            var root = doc!.RootElement;
            // A missing type becomes "" and lands in the default case, where it counts as ignored.
            var type = AgentMarkers.Str(root, "type") ?? "";

            switch (type)
            {
                case "thread.started":
                    // A thread.started without thread_id keeps the earlier id and still emits
                    // Started.
                    ThreadId = AgentMarkers.Str(root, "thread_id") ?? ThreadId;
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Started, SessionId = ThreadId });
                    break;

                case "turn.started":
                    Turns++;
                    break;

                case "turn.completed":
                    var usage = AgentMarkers.Get(root, "usage");
                    if (usage.ValueKind == JsonValueKind.Object)
                    {
                        // WHY summed rather than overwritten: each turn.completed reports that turn's usage, and adding
                        // keeps every turn's tokens.
                        _usage ??= new AgentTokenUsage { Source = "codex --json turn.completed usage" };
                        // Example: turns reporting input 100 and then 50 give Input 150. A field
                        // absent from every turn stays null, and a field absent from one turn adds
                        // 0 for that turn.
                        _usage.Input = AgentTokenUsage.Add(_usage.Input, AgentTokenUsage.Num(usage, "input_tokens"));
                        _usage.Output = AgentTokenUsage.Add(_usage.Output, AgentTokenUsage.Num(usage, "output_tokens"));
                        _usage.CacheRead = AgentTokenUsage.Add(_usage.CacheRead, AgentTokenUsage.Num(usage, "cached_input_tokens"));
                        _usage.CacheWrite = AgentTokenUsage.Add(_usage.CacheWrite, AgentTokenUsage.Num(usage, "cache_write_input_tokens"));
                        _usage.Reasoning = AgentTokenUsage.Add(_usage.Reasoning, AgentTokenUsage.Num(usage, "reasoning_output_tokens"));
                    }
                    // The search runs on whatever LastMessage holds at the end of the turn. If the
                    // turn produced no agent message, the previous message is searched again.
                    var q1 = AgentMarkers.Find(LastMessage, "GALSATRA_QUESTION:");
                    if (q1 != null) outl.Add(new AgentEvent { Kind = AgentEventKind.Question, Text = q1, Via = "marker" });
                    var done = AgentMarkers.Find(LastMessage, "GALSATRA_RESULT:") ?? LastMessage;
                    // Ok is always true for a completed turn. Usage is attached only when some
                    // counter was reported, and is null otherwise.
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Result, Ok = true, SessionId = ThreadId, Text = done, Turns = Turns, Usage = _usage is { Any: true } ? _usage : null });
                    break;

                case "turn.failed":
                    // error.message is read from the nested object; a missing error or message
                    // gives "turn failed", which is used for both events.
                    var em = AgentMarkers.Str(AgentMarkers.Get(root, "error"), "message") ?? "turn failed";
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Error, Code = "TURN_FAILED", Text = em });
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Result, Ok = false, SessionId = ThreadId, Text = em, Turns = Turns });
                    break;

                case "error":
                    // A top-level error emits only an Error, and no Result follows from this line.
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Error, Code = "STREAM_ERROR", Text = AgentMarkers.Str(root, "message") ?? "error" });
                    break;

                case "item.completed":
                case "item.started":
                case "item.updated":
                    Item(type, AgentMarkers.Get(root, "item"), outl);
                    break;

                default:
                    Ignored++;
                    break;
            }
        }
        return outl;
    }

    /// <summary>
    /// The phase picks one line per item kind to report, so an item that is started, updated and
    /// completed yields one event instead of three.
    /// </summary>
    private void Item(string phase, JsonElement it, List<AgentEvent> outl)
    {
        var kind = AgentMarkers.Str(it, "type") ?? "";

        // WHY agent_message is taken only on completion. item.updated fires repeatedly with a growing text field, and
        // reading it then would emit every partial sentence as if it were a separate message.
        if (kind == "agent_message")
        {
            if (phase != "item.completed") return;
            // A completed message without text sets LastMessage to "", which clears the earlier
            // message for later marker searches.
            LastMessage = AgentMarkers.Str(it, "text") ?? "";
            if (LastMessage.Length > 0) outl.Add(new AgentEvent { Kind = AgentEventKind.Message, Text = LastMessage });
        }
        else if (kind == "mcp_tool_call")
        {
            // Counted at start, so the later completed line for the same call adds nothing.
            if (phase != "item.started") return;
            var server = AgentMarkers.Str(it, "server") ?? "";
            var tool = AgentMarkers.Str(it, "tool") ?? "";
            // Builds the same mcp__server__tool form that Claude's tool_use names have, so the
            // AgentToolCatalog checks apply to both. Server galsatra and tool publish_status give
            // mcp__galsatra__publish_status.
            var full = "mcp__" + server + "__" + tool;
            ToolCalls++;
            outl.Add(new AgentEvent { Kind = AgentEventKind.ToolCall, ToolName = full });

            // WHY arguments from an object OR a string: mcp_tool_call.arguments may arrive as either.
            if (AgentToolCatalog.IsGalsaTraTool(full) && AgentToolCatalog.IsAskingTool(full))
            {
                var args = AgentMarkers.Get(it, "arguments");
                if (args.ValueKind == JsonValueKind.String)
                {
                    // Clone copies the element out of d2 so it stays usable after d2 is disposed.
                    // If the string is not JSON, args stays a string element, Get on it returns
                    // Undefined and AskText returns an empty text.
                    try { using var d2 = JsonDocument.Parse(args.GetString()!); args = d2.RootElement.Clone(); }
                    catch (JsonException) { }
                }
                // The bare tool name is compared here, without the mcp__ prefix.
                if (tool == "syndication_ask" || AgentMarkers.Get(args, "needs_reply").ValueKind == JsonValueKind.True)
                    outl.Add(new AgentEvent { Kind = AgentEventKind.Question, Text = AgentMarkers.AskText(args), Via = "tool" });
            }
        }
        else if (kind == "command_execution")
        {
            if (phase != "item.started") return;
            ToolCalls++;
            outl.Add(new AgentEvent { Kind = AgentEventKind.ToolCall, ToolName = "shell" });
        }
        else if (kind == "file_change")
        {
            // File changes are counted on completion, while shell commands and web searches are
            // counted on start.
            if (phase != "item.completed") return;
            ToolCalls++;
            outl.Add(new AgentEvent { Kind = AgentEventKind.ToolCall, ToolName = "file_change" });
        }
        else if (kind == "web_search")
        {
            if (phase != "item.started") return;
            ToolCalls++;
            outl.Add(new AgentEvent { Kind = AgentEventKind.ToolCall, ToolName = "web_search" });
        }
        else if (kind == "error")
        {
            // Error items emit on any phase, so an error item seen on several lines emits once per
            // line.
            outl.Add(new AgentEvent { Kind = AgentEventKind.Error, Code = "ITEM_ERROR", Text = AgentMarkers.Str(it, "message") ?? "error" });
        }
        // "reasoning" is dropped: it is chain-of-thought, and rendering it is both noise and a source of confusion.
    }
}
