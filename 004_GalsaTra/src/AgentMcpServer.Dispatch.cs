/*
 * The tools/call dispatcher of the agent server. HandleToolCall reads the tool name, refuses a name
 * the catalog does not hold, rewrites the planning/environment tools and resolve_code into the project_program call
 * they stand for, refuses a grant_id that is not this conversation's, splits a long
 * syndication_post, and hands the call to HandleToolCallCore, then adds the stale-tools notice.
 * HandleToolCallCore forwards the call to the running app's control bridge: list_projects reads
 * /mcp/projects (compact:true rebuilt here), every other tool posts its arguments to
 * /mcp/bridge/<route> (a read_file line range goes as a read_many slice, ReadFileLines;
 * finish_session first takes its token_usage step and copies the agent's memory files about
 * the project, whose outcome line its answer carries as agent_memory; code_map goes through
 * AgentMcpCodeMap's body and rendering; download_path, upload_path, compare_file and
 * file_versions' saves through AgentMcpServer.Transfer.cs). A bridge answer that says ok comes back as the tool's text (an opened
 * session is remembered for this conversation, a finished one forgotten), any other
 * answer as a tool error; no bridge at all is a tool error that says GalsaTra is not running.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        /// <summary>The bridge route of each tool whose route is not its own name.</summary>
        private static readonly Dictionary<string, string> _bridgeRouteOf = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "open_project", "request_grant" },
            { "project_program", "program" },
            { "list_suggestions", "suggestions" },
            { "project_activity", "activity" },
            { "update_intent", "intent" },
            { "grep_files", "grep_batch" }, { "read_error_log", "error_log" }, { "find_leftovers", "leftovers" },
            { "read_many", "read_batch" },
            { "stat_many", "stat_batch" },
            { "db_query", "db" }, { "db_exec", "db" }, { "db_ping", "db" }, { "db_tables", "db" },
            { "db_describe", "db" }, { "db_schema", "db" }, { "db_databases", "db" }, { "db_connections", "db" },
        };

        /// <summary>The tool names of the catalog, read once from tools/list.</summary>
        private static HashSet<string> _toolNames;

        private static HashSet<string> ToolNames()
        {
            var names = _toolNames;
            if (names != null) return names;
            names = new HashSet<string>(StringComparer.Ordinal);
            var list = MiniJson.Parse(ToolsListJson()) as List<object>;
            if (list != null) foreach (object o in list) if (o is Dictionary<string, object> t) { string n = MiniJson.Str(t, "name"); if (n != "") names.Add(n); }
            foreach (string a in AliasToolNames) names.Add(a);
            _toolNames = names;
            return names;
        }

        /// <summary>The name of the tool a tools/call line asks for ("" when absent).</summary>
        private static string ToolNameOf(string line)
        {
            string p = BalancedAfter(line ?? "", "params", '{', '}');
            return p == null ? "" : (AgentControlBridge.TopLevelStr(p, "name") ?? "");
        }

        /// <summary>One tools/call: checks, alias rewrites, then the forward.</summary>
        private static string HandleToolCall(string line, string id)
        {
            string tool = ToolNameOf(line);
            if (tool == "") return ErrorMsg(id, -32602, "tools/call needs params.name");
            if (!ToolNames().Contains(tool)) return ToolErr(id, "unknown tool: " + tool + " (tools/list names every tool this GalsaTra offers)");

            // The standalone planning/environment tools are project_program calls.
            if (IsPlanEnvTool(tool)) { line = PlanEnvAsProgram(tool, line); tool = "project_program"; }
            // resolve_code is the program's resolve action on the code.
            if (tool == "resolve_code") { line = ResolveCodeAsProgram(line, JStr(_argOnly(line) ?? "", "code")); tool = "project_program"; }

            string refused = GrantNonDiQuestoAgente(tool, line, id);
            if (refused != null) return refused;
            line = NormalizzaGrantDellAgente(line);

            // files_from: the list in the transfer folder becomes the call's files (or moves).
            string filesFromErr;
            line = AgentMcpRewrites.ExpandFilesFrom(tool, line, out filesFromErr);
            if (line == null) return ToolErr(id, filesFromErr);

            if (tool == "syndication_post")
            {
                string split = SplitPost(line, id);
                if (split != null) return split;
            }
            return WithStaleTools(tool, HandleToolCallCore(line, id));
        }

        /// <summary>read_file with a line range: the one-path read_many slice, turned back into a read_file
        /// answer (AgentMcpDati); a file the slice path does not fit is read by the bridge's read_file.</summary>
        private static string ReadFileLines(string args, out bool ok)
        {
            string path = JStr(args, "path");
            string fwd = Forward("POST", "/mcp/bridge/read_batch", AgentMcpDati.ReadFileSliceBody(JStr(args, "grant_id"), JStr(args, "project_name"), path,
                JInt(args, "start_line", -1), JInt(args, "end_line", -1), JInt(args, "max_line_len", 0), TopLevelRaw(args, "want_sha256") == "false"), out ok);
            bool readAnotherWay;
            string answer = AgentMcpDati.ReadFileFromSlice(fwd, path, out ok, out readAnotherWay);
            return readAnotherWay ? Forward("POST", "/mcp/bridge/read_file", args, out ok) : answer;
        }

        /// <summary>Forwards one tool call to the app's control bridge and wraps its answer.</summary>
        private static string HandleToolCallCore(string line, string id)
        {
            string tool = ToolNameOf(line);
            string args = _argOnly(line);
            if (args == null || args == line || args.Length < 2 || args[0] != '{') args = "{}";
            bool ok;
            string fwd;
            string memoryLine = null;
            try
            {
                if (tool == "list_projects")
                {
                    fwd = Forward("GET", "/mcp/projects" + (TopLevelRaw(args, "coworking") == "true" ? "?coworking=1" : ""), null, out ok);
                    // compact:true is rebuilt here from the full answer; the coworking status rides along.
                    if (ok && TopLevelRaw(args, "compact") == "true")
                    {
                        string compact = AgentMcpSynd.CompactProjects(fwd);
                        if (compact != null) fwd = KeepCoworking(fwd, compact);
                    }
                }
                else if (tool == "download_path" || tool == "upload_path" || tool == "compare_file") fwd = TransferCall(tool, args, out ok);
                else if (tool == "file_versions" && (JStr(args, "local_path") != "" || TopLevelRaw(args, "saves") != null)) fwd = VersionSaves(args, out ok);
                else if (tool == "read_file" && (TopLevelRaw(args, "start_line") != null || TopLevelRaw(args, "end_line") != null)
                    && TopLevelRaw(args, "offset") == null && TopLevelRaw(args, "limit") == null) fwd = ReadFileLines(args, out ok);
                else if (tool == "code_map")
                {
                    string err, note;
                    string mapBody = AgentMcpCodeMap.BridgeBody(args, out err, out note);
                    if (mapBody == null) return ToolErr(id, err);
                    fwd = Forward("POST", AgentMcpCodeMap.Route, mapBody, out ok);
                    string label = JStr(args, "project_name") != "" ? JStr(args, "project_name") : JStr(args, "grant_id");
                    fwd = AgentMcpCodeMap.Render(fwd, _lastForwardStatus, label, note, JInt(mapBody, "max_bytes", 0), out ok);
                }
                else
                {
                    string route;
                    if (!_bridgeRouteOf.TryGetValue(tool, out route)) route = tool;
                    string body = args;
                    if (tool == "finish_session")
                    {
                        // token_usage as the client reports it: asked for once, validated, kept for the session.
                        string frag, msg, sentStatus;
                        if (AgentMcpTokenUsage.FinishStep(JStr(args, "grant_id"), args, out frag, out msg, out sentStatus) != AgentMcpTokenUsage.StepSend)
                            return ToolErr(id, msg);
                        body = AgentControlBridge.WithoutTopKeys(args, "token_usage").Trim();
                        if (frag != "") body = body == "{}" ? "{" + frag.Substring(1) + "}" : body.Substring(0, body.Length - 1) + frag + "}";
                        // The agent's memory files about the project go to its memory cloud while the session still runs.
                        memoryLine = ShareAgentMemory(JStr(args, "grant_id"));
                    }
                    if (route == "db") body = AgentControlBridge.WithKeyLast(args, "op", tool.Substring(3).ToUpperInvariant());
                    fwd = Forward("POST", "/mcp/bridge/" + route, body, out ok);
                }
            }
            catch (Exception e)
            {
                McpDiag.Ex("tools/call " + tool, e);
                return ToolErr(id, tool + ": GalsaTra is not running or not signed in on this PC (" + e.Message + "). Start GalsaTra and sign in, then call " + tool + " again. Nothing was done.");
            }
            if (ok && TopLevelOk(fwd) != false)
            {
                // The sessions of this conversation: an open is remembered, a finish forgets it.
                if (tool == "open_project") RememberSession(JStr(args, "project_name"), fwd);
                else if (tool == "finish_session") ForgetSession(JStr(args, "grant_id"));
                if (memoryLine != null && (fwd ?? "").TrimEnd().EndsWith("}", StringComparison.Ordinal))
                    fwd = fwd.TrimEnd().Substring(0, fwd.TrimEnd().Length - 1) + ",\"agent_memory\":" + MiniJson.Q(memoryLine) + "}";
                return ToolText(id, fwd ?? "");
            }
            string expired = SessionExpiredText(tool, fwd);
            return ToolErr(id, expired ?? fwd ?? (tool + ": no answer"));
        }
    }
}
