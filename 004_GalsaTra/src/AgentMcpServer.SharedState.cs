/*
 * Holds the process-wide state and lookup tables that the agent server's tool handlers share,
 * together with the check that explains an unknown tool or parameter name. StaleParamBlock
 * compares the installed release with the version of the running tools. Only when the installed
 * one is newer does it consult the bridge's record of names missing from the running tools. That
 * record is _bridgeMissing with _bridgeDiffKnown, read under one lock. It returns either a
 * definite block, a softer hint or null. The remaining static fields carry per-conversation
 * sessions, reply tracking, alias maps and regex patterns, each guarded by a lock object kept
 * beside it where one is declared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        /// <summary>98: a tool or parameter name this process doesn't know. When the installed release is newer than the running tools, the bridge's tools_diff tells whether the name is missing from the running tools (definite block); otherwise a hint, or null.</summary>
        internal static string StaleParamBlock(string tool, List<string> unknown, out bool definite)
        {
            // Cleared first so that every exit, including the catch, reports a non-definite result
            // unless the blocking branch below is reached.
            definite = false;
            // Any exception from the version or bridge lookups is swallowed and yields null, so a
            // failed check never adds text or blocks the call.
            try {
                string inst = InstalledVersionNow();
                // With no known installed version there is nothing to compare against, so no
                // message is produced.
                if (inst == null) return null;
                // When the hook is set, its result replaces AsmVersion as the running tools'
                // version.
                var vh = RunningVersionHookForTest;
                string tools = vh != null ? vh() : AsmVersion();
                // Only an installed release newer than the running tools can explain an unknown
                // name, so equal or older versions return null at once.
                if (!IsNewerVersion(inst, tools)) return null;
                var diffMissing = new List<string>();
                // A null list means the tool name itself is unknown, so only the bare tool name is
                // checked against the bridge diff.
                bool toolDiffMissing = unknown == null && BridgeSaysMissing(tool);
                // Each parameter is checked as "tool.param"; for example, tool read_file with
                // unknown ["foo"] checks the key "read_file.foo".
                if (unknown != null) foreach (var name in unknown) { if (BridgeSaysMissing(tool + "." + name)) diffMissing.Add(name); }
                // The flag is read under the same lock object as the missing-name set, so the flag
                // and set are seen together.
                bool diffKnown; lock (_bridgeMissing) diffKnown = _bridgeDiffKnown;
                string how = "in Claude Code: /mcp, choose galsatra, Reconnect; in Codex: a new conversation";
                // Any name listed by the bridge as missing from the running tools makes the result
                // definite, and the call is reported as not run.
                if (toolDiffMissing || diffMissing.Count > 0) {
                    definite = true;
                    // Records that a stale-tools notice has already been given in this process.
                    _staleSaid = true;
                    // For tool t with missing ["a","b"] the text is "the parameters t.a, t.b"; a
                    // single name gives "the parameter t.a".
                    string named = toolDiffMissing ? "the tool " + tool : diffMissing.Count == 1 ? "the parameter " + tool + "." + diffMissing[0] : "the parameters " + tool + "." + string.Join(", " + tool + ".", diffMissing.ToArray());
                    return "BLOCKED BY STALE TOOLS: " + named + " exists in GalsaTra " + inst + " (installed on this PC, tools_diff of open_project), but your GalsaTra tools are from " + tools + " and cannot send it, so this call did not run. To use it the user must reconnect GalsaTra (" + how + "): you cannot do it yourself - ask them now, or do the work without it.";
                }
                // When the diff is known but does not list these names, they are not missing from
                // the running tools, so no hint is given.
                if (diffKnown) return null;
                _staleSaid = true;
                // Hint wording: a null list says "this tool", one name is quoted, and any other
                // count says "one of these", including an empty non-null list.
                return "Your GalsaTra tools are from " + tools + " and GalsaTra " + inst + " is installed on this PC: if " + (unknown == null ? "this tool" : unknown.Count == 1 ? "'" + unknown[0] + "'" : "one of these") + " arrived after " + tools + ", your tools cannot send it until the user reconnects GalsaTra (" + how + "); otherwise it is a wrong name.";
            } catch { return null; }
        }

        /// <summary>
        /// Per-process flags about what has already been served or acknowledged; they start false
        /// and are not reset here.
        /// </summary>
        static bool _briefServedAny = false;
        static bool _policyAcked = false;
        static bool _policyServed = false;
        static bool _feedbackGiven = false;
        static string _clientName = "";

        // 10g: one short display code: 4 or 6 characters.
        static readonly Regex _shortCode = new Regex(@"^[2-9A-HJKMNP-Z]{4}(?:[2-9A-HJKMNP-Z]{2})?$");
        /// <summary>
        /// The last four entries match the first column of PlanEnvToolEquivalents.
        /// </summary>
        internal static readonly string[] AliasToolNames = { "syndication_answer", "syndication_comment", "get_planning", "search_planning", "get_environment", "search_environment" };
        internal static readonly string[] AliasTextTools = { "open_project", "preflight", "planning_preflight", "project_program", "team_update", "update_intent", "finish_session", "list_suggestions", "recent_changes", "project_memory", "syndication_get", "syndication_list" };

        /// <summary>
        /// Ping timing in milliseconds; these fields are internal and not readonly, so they can be
        /// set from elsewhere in the program.
        /// </summary>
        internal static int PingEveryMs = 15000;
        internal static int PingTimeoutMs = 5000;
        internal static int PingMissesMax = 3;

        /// <summary>
        /// MaxValue stands for no deadline until one is set.
        /// </summary>
        static DateTime _callDeadlineUtc = DateTime.MaxValue;

        static bool _bridgeSilentThisCall = false;

        static bool _convPersist = false;
        static string _convSaved = null;
        /// <summary>
        /// MinValue makes the first elapsed-time comparison against TouchEvery always exceed ten
        /// minutes.
        /// </summary>
        static DateTime _convTouchedAt = DateTime.MinValue;
        internal static readonly TimeSpan TouchEvery = TimeSpan.FromMinutes(10);

        /// <summary>
        /// MinValue likewise treats the grant as never touched.
        /// </summary>
        static DateTime _grantTouchedAt = DateTime.MinValue;
        /// <summary>
        /// _staleSaid is set by StaleParamBlock whenever it returns a message.
        /// </summary>
        static bool _staleLive = false, _staleSaid = false, _staleSaidOpen = false, _staleSaidTalk = false;
        /// <summary>
        /// Version string and time of a cached stale check; the pair below does the same for
        /// reconnect.
        /// </summary>
        static string _staleCacheVer = null;
        static DateTime _staleCacheAt = DateTime.MinValue;
        static string _reconnCacheVer = null;
        static DateTime _reconnCacheAt = DateTime.MinValue;
        /// <summary>
        /// Sessions keyed by ordinal, case-sensitive string; _sessLock is the lock object kept
        /// beside it.
        /// </summary>
        static readonly Dictionary<string, McpSess> _sessioni = new Dictionary<string, McpSess>(StringComparer.Ordinal);
        static readonly object _sessLock = new object();

        /// <summary>
        /// Per-conversation record: DateTime fields at MinValue and ints at -1 mean "not yet".
        /// </summary>
        sealed class McpSess
        {
            public string LocalGrant = "";
            public string ServerId = "";
            public string Project = "";
            public DateTime Opened;
            public DateTime LastLive = DateTime.MinValue;
            public DateTime LastUse = DateTime.MinValue;
            public DateTime LastExplicit = DateTime.MinValue;
            public DateTime DeclaredWaitUntil = DateTime.MinValue;
            public bool PauseSaid, Talk;
            public int TimeSaid;
            /// <summary>
            /// No initializer, so this stays null until something creates it, unlike PlanIdsSeen,
            /// which always exists.
            /// </summary>
            public HashSet<string> LookedPaths;
            public int TimeLeft = -1;
            public string Objective = "";
            public int EnvRevSeen = -1, PlanRevSeen = -1;
            public DateTime PlanCtxAt = DateTime.MinValue;
            public readonly HashSet<string> PlanIdsSeen = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Tool names in an ordinal, case-sensitive set.
        /// </summary>
        static readonly HashSet<string> _noLive = new HashSet<string>(StringComparer.Ordinal) { "open_project", "finish_session", "list_projects", "why_paced", "write_status" };
        static readonly Dictionary<string, string> _prevByProject = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Condition codes that a write can report; a second list follows with further codes.
        /// </summary>
        internal static readonly string[] WriteSafetyCodes = new string[] { "BASELINE_REQUIRED", "STALE_CONTEXT", "OUT_OF_BAND_DRIFT", "WRITE_IN_PROGRESS", "LIVE_STATE_UNKNOWN" };
        internal static readonly string[] WriteSafetyCodesLater = new string[] { "CHANGED_UNDER_YOU", "PATH_HELD", "PENDING_DEPLOY" };
        /// <summary>
        /// Each pair maps a standalone tool name to the project_program call with the same action
        /// and section.
        /// </summary>
        internal static readonly string[][] PlanEnvToolEquivalents = new[] {
            new[] { "get_planning", "project_program with action:\"get\", section:\"planning\"" },
            new[] { "search_planning", "project_program with action:\"search\", section:\"planning\"" },
            new[] { "get_environment", "project_program with action:\"get\", section:\"environment\"" },
            new[] { "search_environment", "project_program with action:\"search\", section:\"environment\"" }
        };

        /// <summary>
        /// _heldLock is the lock object kept beside the two collections that follow.
        /// </summary>
        static readonly object _heldLock = new object();
        static readonly HashSet<string> _heldOnce = new HashSet<string>(StringComparer.Ordinal);
        static readonly Dictionary<string, string> _knownSaid = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Knowledge classes named as fixed upper-case codes.
        /// </summary>
        static readonly string[] _dryKnowledge = {
            "SUPERSEDED_DECISION", "REFUTED", "FAILED_APPROACH", "CURRENT_DECISION", "FIX_LINEAGE", "REGRESSION_LINEAGE",
            "OPEN_RISK", "OPEN_BLOCKER", "OPEN_QUESTION", "DISCOVERY", "KNOWLEDGE_HISTORY", "KNOWLEDGE_IN_PASSING" };
        /// <summary>
        /// Write tools, and below them the read tools whose use is recorded.
        /// </summary>
        static readonly string[] _pwTools = { "write_file", "write_files", "edit_file", "edit_files" };
        static readonly string[] _lookTools = { "download_path", "stat", "stat_many", "read_file", "read_many" };
        /// <summary>
        /// Case-insensitive set of common English words and PHP, JavaScript and HTML keywords and
        /// tag names.
        /// </summary>
        static readonly HashSet<string> _scrStop = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "the", "and", "for", "not", "with", "from", "that", "this", "self", "true", "false", "null", "none", "function", "return", "echo", "print", "array", "define", "defined", "const", "static", "public", "private", "protected", "class", "new", "var", "let", "else", "elseif", "endif", "foreach", "endforeach", "while", "switch", "case", "break", "continue", "default", "include", "include_once", "require", "require_once", "isset", "empty", "unset", "int", "string", "bool", "float", "void", "mixed", "use", "namespace", "try", "catch", "finally", "throw", "global", "list", "php", "div", "span", "style", "href", "src", "type", "value", "name", "html", "body", "head", "script", "window", "document", "async", "await", "export", "import", "undefined", "typeof", "instanceof", "extends", "implements", "interface", "abstract", "final" };
        /// <summary>
        /// Each pattern captures an identifier in group 1 of 3 to 80 characters: a letter or
        /// underscore plus 2 to 79 more, so "$abc" captures "abc" but "$ab" does not match.
        /// </summary>
        static readonly string[] _scrCodeForms = {
            @"\$([A-Za-z_][A-Za-z0-9_]{2,79})",                                  // $variable
            @"(?:->|::)([A-Za-z_][A-Za-z0-9_]{2,79})",                           // $obj->method / Class::CONST
            @"(?<![A-Za-z0-9_])([A-Za-z_][A-Za-z0-9_]{2,79})\(",                 // name(
            @"[A-Za-z0-9_\)\]]\.([A-Za-z_][A-Za-z0-9_]{2,79})(?![A-Za-z0-9_])",  // obj.prop / obj.fn(
            @"\[\s*['""]([A-Za-z_][A-Za-z0-9_]{2,79})['""]\s*\]",                // ['index'] / ["index"]
            @"['""]([A-Za-z_][A-Za-z0-9_]{2,79})['""]\s*(?:=>|:)",               // 'key' => | "key":
            // define('NAME',..) / define("NAME",..)
            @"(?i)\b(?:define|defined|constant)\s*\(\s*['""]([A-Za-z_][A-Za-z0-9_]{2,79})['""]",
            // declarations: function / class / const / var / let / def ... name
            @"\b(?:function|class|const|interface|trait|enum|new|extends|implements|var|let|def)\s+&?\$?([A-Za-z_][A-Za-z0-9_]{2,79})",
            // Backticks (shell command substitution, JS template literals)
            @"`([A-Za-z_][A-Za-z0-9_]{2,79})`",
            // a bare assignment target (name = ..., name += ...)
            @"(?<![A-Za-z0-9_$>:.'""])([A-Za-z_][A-Za-z0-9_]{2,79})\s*(?:\+=|-=|\.=|=(?![=>]))",
            // CSS class / id selectors
            @"(?m)(?:^|[\s,{}>])[.#]([A-Za-z_][A-Za-z0-9_]{2,79})\s*[{,:]"
        };

        /// <summary>
        /// Tools that can create a file at a path.
        /// </summary>
        internal static readonly string[] ScrCreatingTools = { "write_file", "write_files", "upload_path", "copy_file" };

        /// <summary>
        /// The search filter list is the list filter list without "q".
        /// </summary>
        internal static readonly string[] SynFilterKeysList = { "status", "priority", "asked_by", "period", "since_utc", "until_utc", "q", "addressed_to", "period_by" };
        internal static readonly string[] SynFilterKeysSearch = { "status", "priority", "asked_by", "period", "since_utc", "until_utc", "addressed_to", "period_by" };
        internal static readonly string[] ProjectActivityKeys = { "type", "period", "since_utc", "until_utc", "path", "area", "person", "q", "view", "before_utc", "fields" };
        internal static readonly string[] SyndicationTools = { "syndication_list", "syndication_get", "syndication_search", "syndication_ask", "syndication_claim", "syndication_answer", "syndication_request_clarification", "syndication_cancel", "syndication_comment", "syndication_post", "syndication_edit_message", "syndication_delete_message", "syndication_attachment" };
        internal static readonly string[] SynBoxes = { "assigned_to_me", "assigned_to_my_user", "my_workstream", "unassigned_relevant", "asked_by_me", "answers_received" };
        static readonly string[] SynEvidenceTypes = { "PLANNING", "ENVIRONMENT", "FILE", "JOURNAL", "SOURCE", "SYNDICATION" };
        /// <summary>
        /// Anchored: the whole id must be 1 to 64 letters, digits, underscores or hyphens.
        /// </summary>
        static readonly Regex _synReqId = new Regex("^[A-Za-z0-9_-]{1,64}$");
        /// <summary>
        /// Not anchored, so it finds "agt_" followed by 32 lower-case hex digits anywhere inside a
        /// longer string; upper-case hex does not match.
        /// </summary>
        static readonly Regex _synServerSid = new Regex("agt_[0-9a-f]{32}");
        /// <summary>
        /// Reply state per key, kept beside its own lock object.
        /// </summary>
        static readonly Dictionary<string, ReplyState> _reply = new Dictionary<string, ReplyState>(StringComparer.Ordinal);
        static readonly object _replyLock = new object();
        /// <summary>
        /// Each key maps to a string paired with a time.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, DateTime>> _attUploads = new Dictionary<string, KeyValuePair<string, DateTime>>(StringComparer.Ordinal);
        static readonly object _allowedLock = new object();
        /// <summary>
        /// Maps loose argument names to the canonical ones, for example "file_path" to "path";
        /// lookup is ordinal, so "File_Path" has no entry.
        /// </summary>
        static readonly Dictionary<string, string> _argAlias = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "context", "context_lines" }, { "is_regex", "regex" }, { "query", "pattern" }, { "search", "pattern" },
            { "project", "project_name" }, { "site", "project_name" }, { "site_name", "project_name" },
            { "line_offset", "start_line" }, { "offset_line", "start_line" }, { "start", "start_line" }, { "end", "end_line" },
            { "content_base64", "content_b64" }, { "grant", "grant_id" }, { "grantid", "grant_id" },
            { "file", "path" }, { "file_path", "path" }, { "filepath", "path" }, { "changelog_msg", "changelog" } };
        /// <summary>
        /// Extra argument keys accepted per tool beyond its schema; every write tool shares the
        /// same three acknowledgement keys.
        /// </summary>
        internal static readonly Dictionary<string, string[]> HandlerKeysBeyondSchema = new Dictionary<string, string[]>(StringComparer.Ordinal) {
            { "write_file", new[] { "over_change", "hold_override", "ack_findings" } },
            { "write_files", new[] { "over_change", "hold_override", "ack_findings" } },
            { "edit_file", new[] { "over_change", "hold_override", "ack_findings" } },
            { "edit_files", new[] { "over_change", "hold_override", "ack_findings" } },
            { "upload_path", new[] { "over_change", "hold_override", "ack_findings" } },
            { "delete_path", new[] { "over_change", "hold_override", "ack_findings" } },
            { "move_files", new[] { "over_change", "hold_override", "ack_findings" } },
            { "copy_file", new[] { "over_change", "hold_override", "ack_findings" } },
            { "restore_version", new[] { "over_change", "hold_override", "ack_findings" } },
            { "append_file", new[] { "over_change", "hold_override", "ack_findings" } },
            { "touch_file", new[] { "over_change", "hold_override", "ack_findings" } },
            { "bump_number", new[] { "over_change", "hold_override", "ack_findings" } },
            { "file_versions", new[] { "local_path" } },
            { "db_connections", new[] { "grant_id" } },
            { "db_databases", new[] { "grant_id" } },
            { "db_ping", new[] { "grant_id" } },
            { "db_tables", new[] { "grant_id" } },
            { "db_describe", new[] { "grant_id" } },
            { "db_schema", new[] { "grant_id" } },
            { "db_query", new[] { "grant_id" } },
            { "db_exec", new[] { "grant_id" } },
            { "grep_files", new[] { "max_depth", "show_eol" } },
            { "fetch_url", new[] { "find", "find_ignore_case", "max_bytes", "headers_only", "user_agent", "referer" } },
            { "stat_many", new[] { "compare_project", "compare_continue_from" } },
            { "syndication_get", new[] { "compact" } },
            { "syndication_ask", new[] { "attachments" } },
            { "project_program", new[] { "from_project", "item_ids", "all_or_nothing" } },
            { "syndication_list", new[] { "addressed_to" } },
            { "syndication_search", new[] { "addressed_to" } },
            { "project_activity", new[] { "fields", "compact" } } };
        static readonly Dictionary<string, OpenKeyRec> _openKey = new Dictionary<string, OpenKeyRec>(StringComparer.Ordinal);
        /// <summary>
        /// Read tools, listed by name.
        /// </summary>
        internal static readonly string[] BaselineReadTools = { "read_file", "read_many", "stat", "stat_many", "grep_files", "download_path", "compare_file" };
        static readonly Dictionary<string, LetturaConv> _letture = new Dictionary<string, LetturaConv>(StringComparer.Ordinal);
        internal static readonly string[] ReadWriteTools = { "edit_file", "edit_files", "write_file", "write_files", "upload_path" };
        /// <summary>
        /// Each pair names the key that takes a local file path and the inline key whose content it
        /// supplies.
        /// </summary>
        static readonly string[][] LocalEditKeys = new[] {
            new[] { "new_from_local_path", "new" },
            new[] { "replacement_from_local_path", "replacement" },
            new[] { "text_from_local_path", "text" }
        };
        static readonly HashSet<string> _notAttachedSaid = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly string[] ProxyLoginKeys = { "host", "port", "username", "password" };
        /// <summary>
        /// Matches a JSON "password" string, including escaped characters such as \" inside it, so
        /// the whole value is matched, not just the part up to the first escaped quote.
        /// </summary>
        static readonly Regex _rxPw = new Regex(@"""password""\s*:\s*""(?:[^""\\]|\\.)*""");
        /// <summary>
        /// Matches only the exact username "agent".
        /// </summary>
        static readonly Regex _rxUser = new Regex(@"""username""\s*:\s*""agent""");
        static readonly Regex _rxHost = new Regex(@"""host""\s*:\s*""(?:127\.0\.0\.1|localhost|::1|\[::1\])""");
        static readonly Regex _rxPort = new Regex(@"""port""\s*:\s*[0-9]+");
        /// <summary>
        /// Each pair names a field path and the tool call that can supply the same content.
        /// </summary>
        internal static readonly string[][] OpenServerMovable = new[] {
            new[] { "previous_work", "project_memory name=CHANGELOG, or name=CAPSULE:<session_id>" },
            new[] { "team_brief.project_program", "project_program action brief" },
            new[] { "team_brief.team_updates", "project_memory name=TEAM" },
            new[] { "team_brief.historical_context", "project_memory name=PREFLIGHT:<path>, or name=KNOWLEDGE:<id>" },
            new[] { "team_brief.historical_context_groups", "project_memory name=PREFLIGHT:<path>" },
            new[] { "other_sessions_planned_paths", "preflight with your paths, or project_activity" },
            new[] { "changes.modified", "project_activity, or recent_changes" },
            new[] { "changes.created", "project_activity, or recent_changes" },
            new[] { "changes.deleted", "project_activity, or recent_changes" },
            new[] { "changes.moved", "project_activity, or recent_changes" },
            new[] { "team_brief.what_changed", "project_activity, or recent_changes" },
            new[] { "other_sessions_that_wrote_here", "project_activity" }
        };
        static readonly Dictionary<string, string> _replaced = new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly string[] _deleteKeys = { "if_match_own_writes" };
        internal static readonly string[] FetchUserAgents = { "galsatra", "browser", "mobile", "none", "gptbot", "chatgpt-user", "oai-searchbot", "claudebot", "claude-user", "perplexitybot" };
        internal static readonly string[] FetchHeaderNames = { "Content-Type", "Accept", "Origin" };
        /// <summary>
        /// A list of pairs, not a dictionary, because one key can appear more than once, as "path",
        /// "files" and "items" do.
        /// </summary>
        internal static readonly string[][] ParamAliasPairs = new[] {
            new[] { "remote_path", "path" }, new[] { "path", "remote_path" }, new[] { "project", "project_name" },
            new[] { "src", "from" }, new[] { "dest", "to" }, new[] { "source", "from" }, new[] { "destination", "to" },
            new[] { "path", "paths" }, new[] { "files", "paths" }, new[] { "files", "slices" },
            new[] { "items", "paths" }, new[] { "items", "slices" }, new[] { "id", "file" }, new[] { "attachment_id", "file" },
            new[] { "max_bytes", "max_total_inline_bytes" }, new[] { "query", "pattern" }
        };
        /// <summary>
        /// Only lower-case hex of exactly 64 characters matches; an upper-case digest fails.
        /// </summary>
        static readonly Regex _sha256Lower = new Regex("^[0-9a-f]{64}$");
        internal static readonly string[] WriteAckKeys = { "over_change", "hold_override" };
        /// <summary>
        /// Tools named as idempotent reads.
        /// </summary>
        internal static readonly string[] IdempotentReadTools = { "read_file", "read_many", "stat", "stat_many", "list_dir", "grep_files", "php_symbols", "file_versions", "find_leftovers", "read_error_log", "inspect_data", "compare_file", "download_path", "recent_changes", "project_activity", "code_map" };
        /// <summary>
        /// Result fields kept for each batch item.
        /// </summary>
        static readonly string[] _batchKeepKeys = { "path", "from", "to", "ok", "status", "size", "sha256", "sha256_before", "applied", "drift_warning", "error", "code", "message", "previous_version", "previous_version_kept", "previous_version_note", "previous_version_would_be_kept", "still_executable_warning", "readback", "write_basis", "three_way" };
        /// <summary>
        /// Captures the two numbers from text such as "start_line 10, end_line 20" as groups 1 and
        /// 2.
        /// </summary>
        static readonly Regex _vrFit = new Regex(@"start_line\s+(\d+),\s*end_line\s+(\d+)");
        /// <summary>
        /// Names the bridge reports as missing; the flag beside it stays false until a diff is
        /// known, and StaleParamBlock reads both under this set's lock.
        /// </summary>
        static readonly HashSet<string> _bridgeMissing = new HashSet<string>(StringComparer.Ordinal);
        static bool _bridgeDiffKnown = false;

        /// <summary>
        /// Counters with per-class tallies; the SortedDictionary keys run in ordinal order.
        /// </summary>
        internal sealed class PreWriteConti
        {
            internal int Nuovi;
            internal int NuoviNonFermano;
            internal int Noti;
            internal int Tuoi;
            internal readonly SortedDictionary<string, int> NotiPerClasse = new SortedDictionary<string, int>(StringComparer.Ordinal);
            internal readonly SortedDictionary<string, int> NuoviNonFermanoPerClasse = new SortedDictionary<string, int>(StringComparer.Ordinal);
        }

        internal sealed class ReplyConv
        {
            public string Code = "";
            public string Id = "";
            public string Title = "";
            public string SinceUtc = "";
            public string Outside = "";
        }

        /// <summary>
        /// Total of -1 means not yet known; Declined compares keys case-insensitively.
        /// </summary>
        internal sealed class ReplyState
        {
            public bool FetchNow;
            public string LastKey;
            public bool CouldNotCheckSaid;
            public bool Supported;
            public bool FromOpen;
            public DateTime LastFetch = DateTime.MinValue;
            public int Total = -1;
            public List<ReplyConv> Convs = new List<ReplyConv>();
            public DateTime LastShown = DateTime.MinValue;
            public string Fingerprint = "";
            public HashSet<string> Declined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        sealed class OpenKeyRec
        {
            public DateTime At;
            public string Key = "";
            public string Tuple = "";
        }

        sealed class LetturaConv
        {
            public DateTime At;
            public string Sha = "";
            public string Grant = "";
            public string How = "";
        }

        /// <summary>
        /// SaveWhole is null unless assigned; Include uses the default case-sensitive string
        /// comparison.
        /// </summary>
        internal sealed class OpenShown
        {
            public bool RulesAbove;
            public bool AnswerFirstAbove;
            public bool SynBlockAbove;
            public bool CtxLineAbove;
            public bool LangAbove;
            public bool DomainHeadAbove;
            public string OpenCard;
            public int CardsSection;
            public Func<string, string> SaveWhole;
            public HashSet<string> Include = new HashSet<string>();
        }
    }
}
