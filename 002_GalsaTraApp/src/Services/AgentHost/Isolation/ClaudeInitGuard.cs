/*
 * Checks the first system/init event of an isolated Claude Code session against what Build
 * configured and holds back all provider output until that check passes. ClaudeInitExpectation
 * holds the allowed tools, MCP servers, cwd, permission mode, key sources and slash commands, and
 * ClosedClaude.ExpectationFor fills it. ClaudeInitGuard.Check turns an init object into a list of
 * readable violations, which is empty when the init matches. GuardedClaudeParser sits in front of
 * ClaudeStreamParser: it passes non-JSON lines and other system lines through, runs Check on the
 * init, and after a rejection or output that comes too early it returns no events for the rest of
 * the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost.Isolation
{
    /// <summary>What the initialize event of an isolated session must prove before any task event is parsed.</summary>
    public sealed class ClaudeInitExpectation
    {
        public HashSet<string> Tools = new HashSet<string>(StringComparer.Ordinal);
        public HashSet<string> McpServers = new HashSet<string>(StringComparer.Ordinal) { "galsatra" };
        /// <summary>Prepared workspace; an init cwd, when reported, must be this directory (spec §3.3).</summary>
        public string Cwd;
        public string PermissionMode = "dontAsk";
        public HashSet<string> ApiKeySources = new HashSet<string>(StringComparer.Ordinal) { "ANTHROPIC_API_KEY" };
        /// <summary>
        /// Empty by default, so any slash command the init announces counts as a violation.
        /// </summary>
        public HashSet<string> SlashCommands = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Anti-race guard of the closed mode (spec/02_SEGUNDA_CAPA.md §3.3, C9 + C62). Before the first task
    /// event the initialize event of a Claude Code process configured by us must be observed and accepted;
    /// any fact that would violate the closed configuration (memory loaded, an unexpected tool, MCP server
    /// other than galsatra, plugin, permission mode other than dontAsk, wrong cwd...) is reported as an
    /// enumerated violation.
    /// </summary>
    public static class ClaudeInitGuard
    {
        /// <summary>
        /// Returns the violations found in an initialize/session document. An empty list means the session
        /// matches the expectation. The caller must check the result before executing anything the
        /// provider requests.
        /// </summary>
        public static List<string> Check(JsonElement init, ClaudeInitExpectation x)
        {
            var v = new List<string>();
            // A non-object init yields only this one violation, and no other check runs.
            if (init.ValueKind != JsonValueKind.Object) { v.Add("init is not an object"); return v; }
            // tools
            Strings(init, "tools", out bool toolsPresent);
            if (!toolsPresent) v.Add("tools: missing");
            // Only extra tools are reported, so an expected tool absent from the init is not a
            // violation; object entries count by their name, and entries of neither shape become
            // "?", which never matches an expected tool.
            foreach (string t in Strings(init, "tools", out _)) if (!x.Tools.Contains(t)) v.Add("unexpected tool: " + Short(t));
            // MCP servers: exactly galsatra, connected
            if (init.TryGetProperty("mcp_servers", out var ms) && ms.ValueKind == JsonValueKind.Array)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonElement s in ms.EnumerateArray())
                {
                    string name = s.ValueKind == JsonValueKind.Object && s.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    string status = s.ValueKind == JsonValueKind.Object && s.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.String ? st.GetString() : null;
                    // An unnamed or unknown server is reported and skipped, so its status is never
                    // checked; a known server must report exactly "connected".
                    if (name == null || !x.McpServers.Contains(name)) { v.Add("unexpected MCP server: " + Short(name ?? "?")); continue; }
                    seen.Add(name);
                    if (status != "connected") v.Add("MCP server " + name + " is " + Short(status ?? "?"));
                }
                // Expected servers that never appear are reported too: with the default set, an
                // empty mcp_servers array gives "MCP server missing: galsatra".
                foreach (string m in x.McpServers) if (!seen.Contains(m)) v.Add("MCP server missing: " + m);
            }
            else v.Add("mcp_servers: missing");
            // Memory, instructions and side surfaces must be empty (spec/02_SEGUNDA_CAPA.md §4)
            foreach (string a in MustBeEmpty)
                if (init.TryGetProperty(a, out var p) && p.ValueKind != JsonValueKind.Null)
                {
                    // An absent or null plugins, agents or skills entry passes; any value that is
                    // not an array is a shape violation, and a non-empty array reports its length,
                    // for example "skills: 2 present".
                    if (p.ValueKind != JsonValueKind.Array) { v.Add(a + ": unexpected shape"); continue; }
                    if (p.GetArrayLength() > 0) v.Add(a + ": " + p.GetArrayLength() + " present");
                }
            // Any slash command announced that was not declared by us (skills would be instructions)
            foreach (string sc in Strings(init, "slash_commands", out _))
                if (!x.SlashCommands.Contains(sc)) v.Add("unexpected slash command: " + Short(sc));
            // Any top-level surface that could carry memory/instructions
            foreach (var p in init.EnumerateObject())
            {
                // Any top-level name whose lowercased form contains claude_md, claudemd or memory
                // counts as loaded unless its value is null, false, or an empty array, string or
                // object; "autoMemoryEnabled": true or a number therefore trips it.
                string name = p.Name.ToLowerInvariant();
                if ((name.Contains("claude_md") || name.Contains("claudemd") || name.Contains("memory"))
                    && p.Value.ValueKind != JsonValueKind.Null
                    && p.Value.ValueKind != JsonValueKind.False
                    && !(p.Value.ValueKind == JsonValueKind.Array && p.Value.GetArrayLength() == 0)
                    && !(p.Value.ValueKind == JsonValueKind.String && p.Value.GetString().Length == 0)
                    && !(p.Value.ValueKind == JsonValueKind.Object && !p.Value.EnumerateObject().Any()))
                    v.Add("memory loaded: " + p.Name);
            }
            string mode = Str(init, "permissionMode");
            // permissionMode must equal the expectation exactly, and a missing value is reported
            // as "missing".
            if (mode != x.PermissionMode) v.Add("permissionMode: " + Short(mode ?? "missing"));
            string key = Str(init, "apiKeySource");
            if (key == null || !x.ApiKeySources.Contains(key)) v.Add("apiKeySource: " + Short(key ?? "missing"));
            if (x.Cwd != null)
            {
                string cwd = Str(init, "cwd");
                // A missing cwd is accepted; a reported one is compared ordinally after trailing
                // slashes and backslashes are trimmed, so "/w/t1/" matches "/w/t1" but "/W/t1"
                // does not.
                if (cwd != null && cwd.TrimEnd('/', '\\') != x.Cwd.TrimEnd('/', '\\')) v.Add("cwd differs from the isolated workspace");
            }
            return v;
        }

        private static string Str(JsonElement o, string k)
        {
            if (!o.TryGetProperty(k, out var e) || e.ValueKind != JsonValueKind.String) return null;
            return e.GetString();
        }
        /// <summary>
        /// present is true only when the key holds an array, so a tools value of any other type
        /// reads as missing.
        /// </summary>
        private static List<string> Strings(JsonElement o, string k, out bool present)
        {
            var l = new List<string>(); present = false;
            if (!o.TryGetProperty(k, out var e) || e.ValueKind != JsonValueKind.Array) return l;
            present = true;
            foreach (JsonElement it in e.EnumerateArray())
                l.Add(it.ValueKind == JsonValueKind.String ? it.GetString()
                    : (it.ValueKind == JsonValueKind.Object && it.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "?"));
            return l;
        }
        private static string Short(string s)
        {
            s = s ?? "";
            // Keeps only printable ASCII (0x20 to 0x7E) and at most 60 characters, so names from
            // the provider cannot bring control characters or long text into violation messages.
            s = new string(s.Where(ch => ch >= 0x20 && ch < 0x7F).ToArray());
            return s.Length > 60 ? s.Substring(0, 60) : s;
        }
        private static readonly string[] MustBeEmpty = { "plugins", "agents", "skills" };
    }

    /// <summary>Wraps <see cref="ClaudeStreamParser"/> so the first non-system JSON event it sees must be
    /// preceded by an initialize event that passes <see cref="ClaudeInitGuard"/>. A rejected init or output
    /// before init marks the session fatal, after which no events are produced (anti-race).</summary>
    public sealed class GuardedClaudeParser : IAgentStreamParser, IIsolationStreamGuard
    {
        private readonly ClaudeStreamParser _inner = new ClaudeStreamParser();
        private readonly ClaudeInitExpectation _x;
        /// <summary>
        /// Set once the init passes and never cleared; after that, every line goes straight to the
        /// inner parser without checks.
        /// </summary>
        private bool _initOk;
        public int Ignored { get { return _inner.Ignored; } }
        public string LastMessage { get { return _inner.LastMessage; } }
        public string FatalCode { get; private set; }
        public string FatalText { get; private set; }
        /// <summary>Every violation of the initialize, only when one exists. Empty when accepted.</summary>
        public List<string> Violations { get; private set; } = new List<string>();

        public GuardedClaudeParser(ClaudeInitExpectation x)
        {
            if (x == null) throw new ArgumentNullException("x");
            _x = x;
        }

        public System.Collections.Generic.IEnumerable<AgentEvent> Feed(string line)
        {
            // Once the session is fatal, every later line returns an empty sequence, including a
            // valid init.
            if (FatalCode != null) return new AgentEvent[0];
            if (!_initOk)
            {
                System.Text.Json.JsonDocument doc = null;
                // A line that fails to parse leaves doc null; with MaxDepth 64, a document nested
                // deeper also fails here and is therefore handed to the inner parser as non-JSON.
                try { doc = System.Text.Json.JsonDocument.Parse(line ?? "", new JsonDocumentOptions { MaxDepth = 64 }); }
                catch (System.Text.Json.JsonException) { }
                if (doc == null)
                {
                    // Not JSON: left to the ordinary parser.
                    return _inner.Feed(line);
                }
                using (doc)
                {
                    JsonElement root = doc.RootElement;
                    // A root that is not an object, such as an array or a number, has no type and
                    // falls to the fatal branch below.
                    string type = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                    string subtype = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("subtype", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
                    if (type == "system" && subtype == "init")
                    {
                        Violations = ClaudeInitGuard.Check(root, _x);
                        // Violations keeps the full list, while FatalText joins only the first
                        // eight entries.
                        if (Violations.Count > 0) { Fatal("the Claude Code session is not in the closed configuration: " + string.Join("; ", Violations.Take(8))); return new AgentEvent[0]; }
                        _initOk = true;
                        return _inner.Feed(line);   // the session is ready; the init line goes on to the ordinary parser
                    }
                    if (type == "system")
                        // Other system events (status, rate limits, hook notices, api retries...) are legitimate
                        // without an init and must not be mistaken for provider output.
                        return _inner.Feed(line);
                    // Any other JSON before a passing init, for example a line with
                    // "type":"assistant", makes the session fatal with "the provider produced
                    // assistant before system/init".
                    Fatal("the provider produced " + (type ?? "output") + " before system/init");
                    return new AgentEvent[0];
                }
            }
            return _inner.Feed(line);
        }
        /// <summary>
        /// FatalCode is set only here, and it is what makes Feed return nothing for the rest of the
        /// session.
        /// </summary>
        private void Fatal(string text) { FatalCode = "ISOLATION_INIT_REJECTED"; FatalText = text; }
    }
}
