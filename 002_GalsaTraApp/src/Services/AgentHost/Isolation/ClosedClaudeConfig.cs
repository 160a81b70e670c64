/*
 * Builds the locked-down Claude Code process for an isolated task, together with the startup facts
 * that process must later report. ClosedClaudeOptions carries the workspace, executable, proxy,
 * MCP bridge, task variables and Coworking credential, and CopyTaskEnv is the filtered way to fill
 * TaskEnv. Build checks every precondition in a fixed order and returns null with the first
 * failing reason; otherwise it assembles the environment, arguments and stdin into a ProcessSpec.
 * ExpectationFor derives, from the same envelope and options, the ClaudeInitExpectation that
 * ClaudeInitGuard compares with the session's init event, so the two methods must change together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost.Isolation
{
    /// <summary>The dedicated Coworking credential. The secret is resolved per task and is NEVER an argument:
    /// it travels through the environment of the provider process and nowhere else.</summary>
    public sealed class CoworkingCredential
    {
        public const string KindApiKey = "API_KEY";
        public const string KindGateway = "GATEWAY";
        public string Kind = KindApiKey;
        public string Secret;
        public string BaseUrl;
        /// <summary>
        /// Prints only the kind, so logging the object never shows Secret or BaseUrl.
        /// </summary>
        public override string ToString() { return "CoworkingCredential(" + Kind + ")"; }
    }

    /// <summary>Until a Coworking credential is configured the provider can never be launched: the owner's
    /// subscription must not be the fallback, even silently (fail-closed).</summary>
    public sealed class NoCoworkingCredential : ICoworkingCredentialSource
    {
        /// <summary>
        /// Never configured and never yields a per-task credential, so ProviderReadiness.SignedIn
        /// cannot report signed in through this source.
        /// </summary>
        public bool Configured { get { return false; } }
        public CoworkingCredential For(string taskId, string projectId) { return null; }
    }

    /// <summary>Inputs of one closed-mode session. The launcher remains the only place naming the executable.</summary>
    public sealed class ClosedClaudeOptions
    {
        /// <summary>Isolated workspace of the task. Cwd of the provider.</summary>
        public string Workspace;
        public string ClaudePath = "/usr/local/bin/claude";
        public string PathEnv = "/usr/local/bin:/usr/bin:/bin";
        /// <summary>Where the provider is allowed to write: home/ .claude-config/ tmp/ of the task.</summary>
        public string Home { get { return Join(Workspace, "home"); } }
        public string ConfigDir { get { return Join(Workspace, ".claude-config"); } }
        public string Tmp { get { return Join(Workspace, "tmp"); } }
        /// <summary>
        /// Trailing separators are trimmed from the workspace before appending, so "/w/t1/" and
        /// "/w/t1" both give "/w/t1/home"; a null workspace would give "/home", but Build refuses
        /// an empty Workspace before these paths are used.
        /// </summary>
        private string Join(string a, string b)
        {
            return (a ?? "").TrimEnd(Sep) + Sep + b;
        }
        /// <summary>
        /// Read on every Home, ConfigDir and Tmp access, so changing it after construction changes
        /// those paths too.
        /// </summary>
        public char Sep = '/';
        /// <summary>The GalsaTra MCP bridge and nothing else may cross the boundary.</summary>
        public string McpCommand;
        public List<string> McpArgs = new List<string>();
        /// <summary>
        /// Public and keyed ordinally; because entries can be added here without CopyTaskEnv, Build
        /// checks every key against TaskEnvAllowed again.
        /// </summary>
        public Dictionary<string, string> TaskEnv = new Dictionary<string, string>(StringComparer.Ordinal);
        public CoworkingCredential Credential;
        /// <summary>Egress proxy URL (http://host:port). Mandatory: direct outbound is forbidden.</summary>
        public string ProxyUrl;
    }

    /// <summary>
    /// Constructs the COMPLETE Claude Code command of a closed-mode session (spec/02_SEGUNDA_CAPA.md §4):
    /// the host PATH is cleared and replaced by a controlled one; the provider's own configuration comes
    /// from a per-task CLAUDE_CONFIG_DIR; the Coworking credential (or gateway) is injected for this task
    /// only; the galsatra MCP bridge in the environment is the only server. Every flag is closing: tools to
    /// zero, MCP restricted and strict, slash commands out, session persistence out, budget capped.
    /// </summary>
    public static class ClosedClaude
    {
        /// <summary>Environment hardening that does not depend on credentials (spec §4).</summary>
        public static readonly KeyValuePair<string, string>[] Hardening =
        {
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_CLAUDE_MDS", "1"),
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_AUTO_MEMORY", "1"),
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_FILE_MENTIONS", "1"),
            new KeyValuePair<string, string>("ENABLE_CLAUDEAI_MCP_SERVERS", "false"),
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_BACKGROUND_TASKS", "1"),
            new KeyValuePair<string, string>("CLAUDE_CODE_SKIP_PROMPT_HISTORY", "1"),
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_NONESSENTIAL_TRAFFIC", "1"),
            // QA_C63_7: no automatic marketplace install either — it is a network egress no isolated
            // task requested.
            new KeyValuePair<string, string>("CLAUDE_CODE_DISABLE_OFFICIAL_MARKETPLACE_AUTOINSTALL", "1"),
        };

        /// <summary>Values the task may add to the provider environment; anything else is refused.</summary>
        public static readonly string[] TaskEnvAllowed =
            { "GALSATRA_MCP_CTRL_PORT", "GALSATRA_MCP_CTRL_TOKEN", "GALSATRA_TASK_CHANNEL" };
        /// <summary>Names that may contain a secret: they never appear on the command line nor get logged.</summary>
        public static readonly string[] SecretNames = { "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "GALSATRA_MCP_CTRL_TOKEN" };

        public const string Settings = "{\"disableClaudeAiConnectors\":true,\"disableAllHooks\":true}";
        public const string DisallowedTools = "Agent,Skill";

        /// <summary>Copy ONLY allowed variables from a task environment map (nothing else crosses).</summary>
        public static void CopyTaskEnv(IEnumerable<KeyValuePair<string, string>> src, ClosedClaudeOptions o)
        {
            if (src == null || o == null) return;
            // Keys are compared case-sensitively, null values are skipped and a repeated key keeps
            // its last value.
            foreach (var kv in src)
                if (Array.Exists(TaskEnvAllowed, k => string.Equals(k, kv.Key, StringComparison.Ordinal)) && kv.Value != null)
                    o.TaskEnv[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Build the process of a closed session. Returns null and sets <paramref name="reason"/> when a
        /// condition of spec §4 cannot be satisfied: an isolated run never falls back to the owner's
        /// subscription, owner paths, owner sessions or any unauthorized network egress.
        /// </summary>
        public static ProcessSpec Build(AgentLaunchContext c, ClosedClaudeOptions o, out string reason)
        {
            reason = null;
            AgentTaskEnvelope e = c != null ? c.Envelope : null;
            // The checks run in a fixed order and the first failure wins, so reason always names a
            // single condition and no partial spec is ever returned.
            if (e == null || o == null) { reason = "no task"; return null; }
            // For any other provider the reason is the text from IsolationGate.ProviderRefusal
            // when it returns one, otherwise "not Claude Code".
            if (e.Provider != "CLAUDE_CODE") { reason = IsolationGate.ProviderRefusal(e.Provider) ?? "not Claude Code"; return null; }
            if (c.Resume)   // spec/02_SEGUNDA_CAPA.md §4: no best-effort resume, ever, in this mode
                { reason = "an isolated run is never resumed (--no-session-persistence)"; return null; }
            if (string.IsNullOrEmpty(o.Workspace) || string.IsNullOrEmpty(o.ClaudePath)) { reason = "the isolated workspace is not ready"; return null; }
            CoworkingCredential cred = o.Credential;
            if (cred == null || string.IsNullOrEmpty(cred.Secret)) { reason = "no dedicated Coworking credential (the owner's subscription is never used)"; return null; }
            if (cred.Kind == CoworkingCredential.KindGateway && string.IsNullOrEmpty(cred.BaseUrl))
                { reason = "the Coworking gateway has no address"; return null; }
            // Any kind other than the two constants stops here, so the credential branch below
            // only ever sees API_KEY or GATEWAY, and its else arm always means gateway.
            if (cred.Kind != CoworkingCredential.KindApiKey && cred.Kind != CoworkingCredential.KindGateway)
                { reason = "unknown credential kind"; return null; }
            if (string.IsNullOrEmpty(o.ProxyUrl)) { reason = "no egress proxy"; return null; }
            if (string.IsNullOrEmpty(o.McpCommand)) { reason = "no task channel for the GalsaTra MCP bridge inside the isolated environment"; return null; }
            // A missing cap, zero or a negative value stops the build; the accepted value is
            // passed on later as --max-budget-usd.
            if (!e.MaxCostUsd.HasValue || e.MaxCostUsd.Value <= 0) { reason = "an isolated run needs a cost cap (max_cost_usd)"; return null; }
            foreach (string k in o.TaskEnv.Keys)
                if (!Array.Exists(TaskEnvAllowed, a => string.Equals(a, k, StringComparison.Ordinal)))
                    { reason = "task variable not allowed: " + k; return null; }   // spec/02_SEGUNDA_CAPA.md §4
            // Every allowed tool needs the mcp__galsatra__ prefix, compared ordinally; an empty
            // list passes and becomes an empty --allowedTools value.
            foreach (string t in e.AllowedTools)
                if (!t.StartsWith("mcp__galsatra__", StringComparison.Ordinal))
                    { reason = "only GalsaTra MCP tools are allowed in an isolated run: " + t; return null; }

            // Keys are case-insensitive, so a later write replaces a name that differs only in
            // case instead of adding a second one; NO_PROXY is empty so that no host is exempt
            // from the proxy.
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // A controlled PATH, not the host one: the provider cannot resolve owner tools.
                ["PATH"] = o.PathEnv,
                ["HOME"] = o.Home, ["TMPDIR"] = o.Tmp, ["LANG"] = "C.UTF-8",
                ["CLAUDE_CONFIG_DIR"] = o.ConfigDir,           // isolated provider config
                ["HTTPS_PROXY"] = o.ProxyUrl, ["HTTP_PROXY"] = o.ProxyUrl, ["NO_PROXY"] = "",   // no direct egress
            };
            // Hardening entries are applied after the base entries and before the credential, and
            // none of their names collides with those.
            foreach (var kv in Hardening) env[kv.Key] = kv.Value;   // hardening set; config dir stays isolated
            // QA_C63_6: the credential is injected into THIS process environment only — never a command
            // line argument, never logged. API key for API_KEY mode; base URL + auth token for GATEWAY.
            if (cred.Kind == CoworkingCredential.KindApiKey) env["ANTHROPIC_API_KEY"] = cred.Secret;
            else { env["ANTHROPIC_BASE_URL"] = cred.BaseUrl; env["ANTHROPIC_AUTH_TOKEN"] = cred.Secret; }
            // Task variables are written last; the allowlist names only GALSATRA_ variables, so
            // they cannot replace the PATH, proxy or credential entries set above.
            foreach (var kv in o.TaskEnv) env[kv.Key] = kv.Value;   // allowlisted only (checked above)

            // Each argument is escaped by Json: McpCommand "/opt/bridge" with args ["--task","t1"]
            // gives
            // {"mcpServers":{"galsatra":{"type":"stdio","command":"/opt/bridge","args":["--task","t1"]}}}.
            // The server name galsatra must stay equal to ClaudeInitExpectation.McpServers.
            var mcpSb = new StringBuilder("[");
            for (int i = 0; i < o.McpArgs.Count; i++) { if (i > 0) mcpSb.Append(','); mcpSb.Append(Json(o.McpArgs[i])); }
            mcpSb.Append(']');
            string mcpJson = "{\"mcpServers\":{\"galsatra\":{\"type\":\"stdio\",\"command\":" + Json(o.McpCommand) + ",\"args\":" + mcpSb + "}}}";

            // Environment is a fresh copy of env that keeps the case-insensitive comparer.
            var spec = new ProcessSpec
            {
                FileName = o.ClaudePath,
                WorkingDirectory = o.Workspace,
                Environment = new Dictionary<string, string>(env, StringComparer.OrdinalIgnoreCase),
            };
            spec.Args.AddRange(new[] { "-p", "--output-format", "stream-json", "--verbose", "--input-format", "stream-json" });
            // When the context has no session id, a new GUID is used, so each isolated run gets
            // its own session.
            spec.Args.Add("--session-id"); spec.Args.Add(c.SessionId ?? Guid.NewGuid().ToString());
            // Numbers are formatted with the invariant culture so that the host locale cannot
            // change the argument text.
            spec.Args.Add("--max-turns"); spec.Args.Add(e.MaxTurns.ToString(CultureInfo.InvariantCulture));
            spec.Args.Add("--bare");                 // closed level (spec §4.1)
            spec.Args.Add("--tools"); spec.Args.Add("");                       // no implicit tools
            spec.Args.Add("--disallowedTools"); spec.Args.Add(DisallowedTools);// defense in depth
            spec.Args.Add("--allowedTools"); spec.Args.Add(string.Join(",", e.AllowedTools));
            // "dontAsk" must match ClaudeInitExpectation.PermissionMode, which the init guard
            // compares exactly.
            spec.Args.Add("--permission-mode"); spec.Args.Add("dontAsk"); // nothing pending is auto-approved
            // QA_C63_3: MCP must be restricted AND strict — only the host-owned galsatra server defined
            // here is used.
            spec.Args.Add("--strict-mcp-config"); spec.Args.Add("--mcp-config"); spec.Args.Add(mcpJson);
            // QA_C63_5: setting sources restricted to project. CLAUDE.md-, file-mention and auto-memory
            // injection stay off via the env hardening above (CLAUDE_CODE_DISABLE_CLAUDE_MDS / _FILE_MENTIONS / _AUTO_MEMORY).
            spec.Args.Add("--setting-sources"); spec.Args.Add("project");
            spec.Args.Add("--disable-slash-commands");                         // QA_C63_3: no skill injection
            spec.Args.Add("--no-chrome");
            spec.Args.Add("--no-session-persistence");                          // QA_C63_3: no project memory
            spec.Args.Add("--max-budget-usd");
            // The format "0.##" keeps at most two decimals: 2.5 gives "2.5", 3 gives "3" and 1.239
            // gives "1.24".
            spec.Args.Add(e.MaxCostUsd.Value.ToString("0.##", CultureInfo.InvariantCulture));
            spec.Args.Add("--settings"); spec.Args.Add(Settings);
            // The prompt travels as stdin JSON, never as an argument (spec §3.2).
            spec.StdinText = "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":" + Json(c.Prompt) + "}]}}\n";
            // Stdin holds a single stream-json user message ending in a newline, and a null prompt
            // is sent as empty text.
            return spec;
        }

        /// <summary>
        /// The initialize event this session must match: the prepared workspace, the task tools, and the
        /// API key source that fits the credential kind (spec/02_SEGUNDA_CAPA.md §3.3 anti-race).
        /// </summary>
        public static ClaudeInitExpectation ExpectationFor(AgentTaskEnvelope e, ClosedClaudeOptions o)
        {
            // Cwd, tools and key source mirror what Build puts on the command line and into the
            // environment for the same envelope and options.
            var x = new ClaudeInitExpectation { Cwd = o != null ? o.Workspace : null };
            if (e != null) foreach (string t in e.AllowedTools) x.Tools.Add(t);
            CoworkingCredential cred = o != null ? o.Credential : null;
            // The default set already holds ANTHROPIC_API_KEY, so it is cleared first; exactly one
            // source then remains: the auth token for a gateway credential, and the API key
            // otherwise, including when no credential is set.
            x.ApiKeySources.Clear();
            if (cred != null && cred.Kind == CoworkingCredential.KindGateway) x.ApiKeySources.Add("ANTHROPIC_AUTH_TOKEN");
            else x.ApiKeySources.Add("ANTHROPIC_API_KEY");
            return x;
        }

        internal static string Json(string s)
        {
            var b = new StringBuilder("\"");
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char ch = v[i];
                switch (ch)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (ch < 0x20) b.Append("\\u").Append(((int)ch).ToString("x4"));
                        else b.Append(ch);
                        break;
                }
            }
            return b.Append('"').ToString();
        }
    }
}
