/*
 * Holds the fixed texts, limits and per-call state of the static partial class AgentMcpServer; no
 * method is declared here, so other parts of the class read these values. The texts come in three
 * forms: whole answers or notes, notes that start with a space so they can be appended straight
 * after a sentence, and JSON schema fragments that start with a comma so they can be appended
 * after an element already written. AliasToolsJson is one such fragment and adds five tools that
 * each carry only a name and an inputSchema. Fields marked [ThreadStatic] give each thread its own
 * copy, which starts at the type's default, so state set during a call reaches only later code on
 * that same thread. The *ForTest seams are per thread where marked so, and process-wide otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Collections.Concurrent;

namespace GalsaTra;

/// <summary>
/// The inside of GalsaTra.FileTools: the agent's client runs it as a child process and talks to it
/// over stdin/stdout with newline-delimited JSON-RPC (Model Context Protocol). The FTP/SFTP login
/// stays out of the agent's hands. stdout is the protocol channel and carries nothing but JSON-RPC.
/// </summary>
internal static partial class AgentMcpServer
{
    /// <summary>
    /// Model Context Protocol revisions are named by strings like this one, and the client and
    /// server settle on one when the connection is initialized. Because this is a const, every use
    /// in the assembly is compiled with the literal, so a change takes effect only when those uses
    /// are rebuilt.
    /// </summary>
    private const string ProtocolVersion = "2024-11-05";

    /// <summary>
    /// The sentence put on syndication_ask: a question always opens a new conversation.
    /// </summary>
    internal const string SyndicationAskLead =
        "Opens a NEW conversation. To reply in, or follow up on, an existing conversation use syndication_post on it (or syndication_answer on its question) — never a new question.";

    /// <summary>
    /// A project with only its owner has no Chats, so syndication_ask is refused there with ERR_NO_OTHER_PEOPLE.
    /// </summary>
    internal const string SyndicationAskSolo =
        "A project with only its owner (no other manager) has no Chats (the app's tab; Conversations before 13.2.49.90): there syndication_ask is refused with ERR_NO_OTHER_PEOPLE and nothing is asked - ask the owner directly in your session.";

    /// <summary>Max. length of clientInfo.name as the client sends it.</summary>
    internal const int ClientNameMax = 40;

    /// <summary>The whole of the policy in one string.</summary>
    private const string OperatingPolicy =
        "GalsaTra operating policy (read before starting a session):\n"
        + "1. ACCESS ONLY THROUGH GALSATRA. Reach the project's files and databases ONLY through the GalsaTra tools\n"
        + "   (list_dir/read_many/write_files/edit_file/db_*). NEVER connect to the host by direct FTP/SFTP/SSH/SQL\n"
        + "   and NEVER handle the real credentials - the proxy holds them; you get a one-time local bridge.\n"
        + "2. ONE TURN PER PROJECT. open_project (state your objective) -> do the work -> finish_session. Do not\n"
        + "   try to run raw commands outside the provided tools.\n"
        + "3. WRITE IN BATCHES. Read with read_many, then write back with write_files (N files in ONE login) or\n"
        + "   edit_file for surgical {old,new} changes. NEVER loop per-file writes and NEVER retry on a throttle -\n"
        + "   that trips the host connection-governor (550 / http_429). Respect retry_after_seconds; no tight loops.\n"
        + "4. STAY IN SCOPE. Touch only what your objective needs. The activity timeline is recorded and shared.\n"
        + "5. CLOSE HONESTLY. finish_session REQUIRES a plain-language summary of what you did (changelog) AND one\n"
        + "   CRITICAL line of feedback about GalsaTra itself (the problems, not praise) - INCLUDING any UNCERTAINTY you hit: anything you had to\n"
        + "   guess, a step you were unsure how to do, or an instruction/tool that read ambiguously. Report those (not\n"
        + "   only bugs) so we can make these instructions clearer for the next agent. A session left open is auto-expired.\n"
        + "   Optional at END: propose Planning suggestions nobody made yet (list_suggestions first; the RULES are written only\n"
        + "   by people: never propose or write one), refine open ones and ask the other agents what is still unclear\n"
        + "   (finish_session suggest_planning,\n"
        + "   refine_suggestions, questions).\n"
        + "   finish_session also asks you ONCE for this session's token usage (token_usage) as YOUR client reports it:\n"
        + "   never estimate or invent it; if you do not know it, say so (total null + unknown_reason).\n"
        + "6. SCRIPTS GO IN A FILE. A script you run in your own shell is written to a file with your client's file-writing tool,\n"
        + "   then run: never through a heredoc in the Bash of Git on Windows, where \\\\ arrives as \\ and escapes break silently.\n"
        + "By acknowledging you confirm you have read this and will follow it. Violations can get an actor revoked.\n"
        + "\n--- To START the session, call open_project AGAIN with the SAME project_name + changelog (the schema calls it 'changelog'; 'objective' is accepted as an alias for the same field) and add policy_ack:true (this confirms you have read and will follow the policy above). No session is granted and no proxy bridge is created until you do. You acknowledge ONCE per conversation, not once per project: after that, open_project works normally for every project you open. ---\n";

    /// <summary>The "instructions" the client reads on startup - one string for all clients.</summary>
    internal const string ServerInstructions =
        "GalsaTra is the control plane: open_project, only GalsaTra tools (code_map finds code), finish_session (token_usage as your client reports it). "
        + "Syndication has the project's conversations between people and agents: on EVERY connection, first answer each one waiting for your side "
        + "(open_project lists them; others arrive by themselves in GALSATRA LIVE; GALSATRA REPLY REMINDER repeats them until you reply): read the whole "
        + "conversation with syndication_get, then write the next message with syndication_post (from the project's evidence; say what is missing instead "
        + "of inventing), before finish_session, refusing (NEEDS_REPLY_PENDING) without needs_reply_override. "
        + "To ask: search first (syndication_search), then syndication_ask; never put passwords, keys, tokens or customer credentials. "
        + "At finish_session you may also leave new suggestions, refinements and questions (optional; list_suggestions first).";

    /// <summary>
    /// A millisecond value going by its name: 3000 ms is 3 s, sixty times the 50 of
    /// QueueMaxGapMs below. Both are declared long, so any expression that mixes them with int
    /// values is computed in long.
    /// </summary>
    internal const long QueueMinPrevMs = 3000;
    /// <summary>
    /// The smaller bound of the pair, one sixtieth of the 3000 in QueueMinPrevMs; it is an
    /// independent const, so changing one leaves the other as it is.
    /// </summary>
    internal const long QueueMaxGapMs = 50;

    /// <summary>The coworking argument of the list_projects schema.</summary>
    internal const string CoworkingSchema =
        "\"coworking\":{\"type\":\"boolean\",\"description\":\"true = also each project's Coworking status (enabled, computers online, remote_execution): read only, no session\"}";

    /// <summary>Description of list_projects.</summary>
    internal const string ListProjectsDescription =
        "List the GalsaTra projects you are a member of (the only ones you can open): site names and display names. ONE INBOX ACROSS PROJECTS: each project carries "
        + "syndication {needs_reply, unread, waiting:[{id, code, title}]} for YOUR person's conversations - the periodic check 'has anyone written to me?', with no session "
        + "and nothing marked read; to reply, open_project that project, then syndication_get and syndication_post. syndication null = not readable now; "
        + "syndication_not_counted:true = counts UNKNOWN (call again). compact:true = names and conversations only. coworking:true = also each project's Coworking status "
        + "(enabled, computers online, remote_execution), read only and without opening a session.";

    /// <summary>Description of resolve_code.</summary>
    internal const string ResolveCodeDescription =
        "Resolve a SHORT CODE (6 characters, e.g. K7P2XY; an older 4-character one still works): every plan, rule, Syndication conversation and Activity entry has one, "
        + "unique across projects. Answers what it names (kind, project, id, title, how to read it), only within projects you can see. Tools that take a plan, rule or "
        + "question id accept the code directly.";

    /// <summary>Max. items in one project_program batch.</summary>
    internal const int ProgramBatchMax = 100;

    /// <summary>Answer of project_program's retired action approve.</summary>
    internal const string ApproveRetiredText =
        "project_program has no action approve since 13.2.49.79: plans are not approved any more (a plan is context: read it and stay compatible; the RULES stay binding). "
        + "The thumbs-up in the GalsaTra app is a vote of the PEOPLE of the project, a preference: agents never vote. Nothing was sent.";

    /// <summary>
    /// An item count of 8. Nothing in the code ties it to the "up to 8 tags" written in
    /// TeamLabelsDesc, so each value has to be changed on its own.
    /// </summary>
    internal const int VotesTextMax = 8;

    /// <summary>Max. characters of one team label.</summary>
    internal const int TeamLabelMax = 64;

    /// <summary>
    /// The "1-64" and "up to 8" in this text are literals, not built from TeamLabelMax or any
    /// other constant, so changing those limits leaves this description stating the old ones until
    /// it is edited too. Tracing the rule on its own example: R-27 starts with R, a letter, its
    /// other characters are a hyphen and digits from the allowed set, and its 4 characters fall
    /// within 1-64, so the tag passes.
    /// </summary>
    internal const string TeamLabelsDesc =
        "up to 8 tags (e.g. R-27): each 1-64 characters, letters, digits, _ . - , starting with a letter or digit (else ERR_LABEL)";

    /// <summary>Short reminder of the content language rule.</summary>
    internal const string ContentLangRule = " WRITE FOR PEOPLE (content_language: see open_project).";

    /// <summary>The content language rule as open_project states it.</summary>
    internal const string ContentLangOpen =
        " WRITE FOR PEOPLE: coordination.content_language (e.g. it = Italian) is your person's language: write everything people read (plans, questions, answers, "
        + "team updates, objective, changelog, suggestions) in it, in clear sentences for the PEOPLE who must understand and approve it: what, why and the consequence; "
        + "no bare ids without a short explanation; keep code, paths, ids and quoted text unchanged. GalsaTra's own labels stay in English.";

    /// <summary>Schemas of the alias tools, appended to the tools list.</summary>
    internal const string AliasToolsJson =
        ",{\"name\":\"syndication_answer\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"grant_id\":{\"type\":\"string\"},\"question_id\":{\"type\":\"string\"},\"body\":{\"type\":\"string\"},\"outcome\":{\"type\":\"string\",\"enum\":[\"ANSWERED\",\"INSUFFICIENT_PROJECT_EVIDENCE\"]},\"evidence\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"type\":{\"type\":\"string\",\"enum\":[\"PLANNING\",\"ENVIRONMENT\",\"FILE\",\"JOURNAL\",\"SOURCE\",\"SYNDICATION\"]},\"ref\":{\"type\":\"string\"},\"note\":{\"type\":\"string\"}},\"required\":[\"type\",\"ref\"]}},\"related_paths\":{\"type\":\"array\",\"items\":{\"type\":\"string\"}},\"confidence\":{\"type\":\"string\",\"enum\":[\"HIGH\",\"MEDIUM\",\"LOW\"]},\"limitations\":{\"type\":\"string\"},\"propose_promotion\":{\"type\":\"string\",\"enum\":[\"PLANNING\",\"ENVIRONMENT\"]},\"request_id\":{\"type\":\"string\"}},\"required\":[\"grant_id\",\"question_id\",\"body\"]}}"
        + ",{\"name\":\"syndication_comment\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"grant_id\":{\"type\":\"string\"},\"question_id\":{\"type\":\"string\"},\"body\":{\"type\":\"string\"},\"answer_id\":{\"type\":\"string\"},\"request_id\":{\"type\":\"string\"}},\"required\":[\"grant_id\",\"question_id\",\"body\"]}}"
        + ",{\"name\":\"get_planning\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"project_name\":{\"type\":\"string\"},\"grant_id\":{\"type\":\"string\"},\"id\":{\"type\":\"string\"},\"q\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"},\"status\":{\"type\":\"string\"},\"category\":{\"type\":\"string\"},\"applies_to\":{\"type\":\"string\"},\"scope\":{\"type\":\"string\"},\"priority\":{\"type\":\"string\"},\"person\":{\"type\":\"string\"},\"period\":{\"type\":\"string\",\"enum\":[\"1d\",\"7d\",\"30d\",\"all\"]},\"since_utc\":{\"type\":\"string\"},\"until_utc\":{\"type\":\"string\"},\"offset\":{\"type\":\"integer\"},\"max_bytes\":{\"type\":\"integer\"},\"out_file\":{\"type\":\"boolean\"}},\"required\":[]}}"
        + ",{\"name\":\"search_planning\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"project_name\":{\"type\":\"string\"},\"grant_id\":{\"type\":\"string\"},\"q\":{\"type\":\"string\"},\"path\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"},\"status\":{\"type\":\"string\"},\"category\":{\"type\":\"string\"},\"applies_to\":{\"type\":\"string\"},\"scope\":{\"type\":\"string\"},\"priority\":{\"type\":\"string\"},\"person\":{\"type\":\"string\"},\"period\":{\"type\":\"string\",\"enum\":[\"1d\",\"7d\",\"30d\",\"all\"]},\"since_utc\":{\"type\":\"string\"},\"until_utc\":{\"type\":\"string\"},\"offset\":{\"type\":\"integer\"},\"max_bytes\":{\"type\":\"integer\"}},\"required\":[]}}"
        + ",{\"name\":\"get_environment\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"project_name\":{\"type\":\"string\"},\"grant_id\":{\"type\":\"string\"},\"id\":{\"type\":\"string\"},\"retired\":{\"type\":\"boolean\"},\"q\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"},\"scope\":{\"type\":\"string\"},\"person\":{\"type\":\"string\"},\"period\":{\"type\":\"string\",\"enum\":[\"1d\",\"7d\",\"30d\",\"all\"]},\"since_utc\":{\"type\":\"string\"},\"until_utc\":{\"type\":\"string\"},\"offset\":{\"type\":\"integer\"},\"max_bytes\":{\"type\":\"integer\"}},\"required\":[]}}"
        + ",{\"name\":\"search_environment\",\"inputSchema\":{\"type\":\"object\",\"properties\":{\"project_name\":{\"type\":\"string\"},\"grant_id\":{\"type\":\"string\"},\"q\":{\"type\":\"string\"},\"limit\":{\"type\":\"integer\"},\"scope\":{\"type\":\"string\"},\"person\":{\"type\":\"string\"},\"period\":{\"type\":\"string\",\"enum\":[\"1d\",\"7d\",\"30d\",\"all\"]},\"since_utc\":{\"type\":\"string\"},\"until_utc\":{\"type\":\"string\"},\"offset\":{\"type\":\"integer\"},\"max_bytes\":{\"type\":\"integer\"}},\"required\":[]}}";

    /// <summary>
    /// An int per thread that is 0 until set; with [ThreadStatic], two calls served at the same
    /// time on different threads never share it. Its type matches the int status that Forward and
    /// ForwardHookForTest return, as the seam's summary describes.
    /// </summary>
    [ThreadStatic]
    private static int _lastForwardStatus;
    /// <summary>
    /// Client-side timeout of the write calls (1200 s).
    /// </summary>
    internal const int ForwardTimeoutMs = 1200000;

    /// <summary>The same for the read calls (240 s).</summary>
    internal const int ReadForwardTimeoutMs = 240000;

    /// <summary>
    /// The longest a long call may take in all (retries included): 25 min.
    /// </summary>
    internal const int CallBudgetMs = 1500000;

    /// <summary>
    /// A minimum count of 2, going by its name. As a const int it is compiled into each use, so
    /// code and tests in the assembly read the same fixed value.
    /// </summary>
    internal const int StuckPingsMin = 2;

    /// <summary>
    /// Test seam: a delegate that captures the next Forward (method, path, body) and replies with no network.
    /// The delegate returns {status, json} - the same two outputs as Forward.
    /// </summary>
    [ThreadStatic]
    internal static Func<string, string, string, KeyValuePair<int, string>>? ForwardHookForTest;

    /// <summary>
    /// Test seam: the directory the agent memory of a light session is read and cleared from, so tests use a sandbox directory.
    /// </summary>
    [ThreadStatic]
    internal static string? AgentMemoryDirForTest;

    /// <summary>Test seam: the project of the agent memory a test uses.</summary>
    [ThreadStatic]
    internal static string? AgentMemoryProjectForTest;

    /// <summary>Max. parts per prose line.</summary>
    internal const int SplitPostMaxParts = 5;

    /// <summary>Bytes per part.</summary>
    internal const int SplitPostPartBytes = 3992;

    /// <summary>
    /// First line of every reply without policy_ack:true: "not an error", the order to read
    /// the policy and call open_project again with policy_ack:true.
    /// </summary>
    internal const string PolicyGateFirstLine = "Not an error: read the policy below, then call open_project again with policy_ack:true";

    /// <summary>True in the current call only when policy_code was sent instead of policy_ack.</summary>
    [ThreadStatic]
    private static bool _policyCodeIgnored;

    /// <summary>The note added when policy_code was sent instead of policy_ack:true.</summary>
    internal const string PolicyCodeIgnoredNote =
        " policy_code is not a GalsaTra parameter and was ignored: there is no policy code. policy_ack:true counts only after "
        + "the policy was shown in this conversation, and a restart of the GalsaTra MCP server keeps that for 12 hours from the last call.";

    /// <summary>
    /// True in the current call only when policy_ack:true was sent but did not count.
    /// </summary>
    [ThreadStatic]
    private static bool _policyAckNotCounted;

    /// <summary>Why policy_ack:true does not count (server restart or conversation change).</summary>
    internal const string PolicyAckNotCountedNote =
        " WHY AGAIN: you sent policy_ack:true, but this GalsaTra MCP process never showed the policy in THIS conversation: your client "
        + "was restarted or resumed (claude --resume or --continue, a new Codex window, process or MCP restart) or 12 hours passed without calls, "
        + "so it is a new conversation for GalsaTra even if your chat looks the same. One call with policy_ack:true is enough.";

    /// <summary>
    /// Tests of the staleness rule: the version installed on disk now.
    /// </summary>
    internal static Func<string>? InstalledVersionHookForTest;

    /// <summary>Test-only seam for the loaded version.</summary>
    internal static Func<string>? RunningVersionHookForTest;

    /// <summary>Tests only, same reason as RunningVersionHookForTest.</summary>
    internal static Func<string>? ReconnectVersionHookForTest;

    /// <summary>
    /// The stale notice: the agent asks the user to reconnect when convenient and keeps working.
    /// </summary>
    internal const string StaleAskUser =
        "ask the user to reconnect GalsaTra (or open a new conversation) when convenient; you can keep working";

    /// <summary>
    /// Two line feeds. Placed between two texts, it ends the first line and leaves one empty line
    /// before the next, so the second text reads as a separate paragraph.
    /// </summary>
    private const string StaleGap = "\n\n";

    /// <summary>Compare limits: an oversized text file is not slurped whole.</summary>
    private const int CMP_MAX_BYTES = 4194304; // 4 MB
    /// <summary>
    /// Taken together with CMP_MAX_LINE_CHARS, the two caps allow 40 × 2000 = 80000 characters of
    /// output lines, while the input side has its own limit in CMP_MAX_BYTES (4194304 bytes).
    /// </summary>
    private const int CMP_MAX_LINES_OUT = 40;
    /// <summary>
    /// A C# char is one UTF-16 unit and takes 1 to 3 bytes in UTF-8, so 2000 chars come to between
    /// 2000 and 6000 bytes once encoded.
    /// </summary>
    private const int CMP_MAX_LINE_CHARS = 2000;

    /// <summary>
    /// A per-thread flag that is false on every thread until set. Like the other [ThreadStatic]
    /// fields, the runtime does not clear it when a call ends, so a value set in one call stays on
    /// that thread for the next call served there unless code resets it.
    /// </summary>
    [ThreadStatic]
    private static bool _finishNotMine;

    /// <summary>
    /// A per-thread string that is null on each thread until assigned; the nullable annotation
    /// matches that default.
    /// </summary>
    [ThreadStatic]
    private static string? _tkSent;

    /// <summary>
    /// A per-thread flag kept next to _tkSent and false until set on a thread; two threads can hold
    /// opposite values at the same time.
    /// </summary>
    [ThreadStatic]
    private static bool _tkCallsSent;

    /// <summary>
    /// Maximum characters of the pre_write_check answer.
    /// </summary>
    internal const int PREFLIGHT_MAX_CHARS = 40000;

    /// <summary>
    /// How open_project describes a session of the same account on the same project that is not this session.
    /// </summary>
    internal const string PlannedInValue = "your PREVIOUS session on this project (same account, possibly another PC) - not this session";

    /// <summary>Upper bound on the paths of the note.</summary>
    internal const int PlannedNoteMaxPaths = 5;

    /// <summary>
    /// A key in the same lowercase, underscore-joined style as the argument names the schema texts
    /// use, such as grant_id and project_name.
    /// </summary>
    internal const string SessionBlockKey = "galsatra_session";

    /// <summary>
    /// A process-wide map from a string key to a set of strings, shared by every thread because it
    /// lacks [ThreadStatic]. It is null until assigned, and the explicit = null only repeats the
    /// default a static field already has, so any lookup must first deal with the null.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>? _allowedArgKeys = null;

    /// <summary>
    /// Built like _allowedArgKeys: process-wide, null until assigned, and mapping a string key to a
    /// set of strings. A HashSet&lt;string&gt; with the default comparer uses ordinal,
    /// case-sensitive equality, so entries that differ only in case count as two.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>? _intArgKeys = null;

    /// <summary>
    /// Max. bytes of the LIVE block inside an ordinary call answer.
    /// </summary>
    internal const int LIVE_MAX_BYTES = 7000;

    /// <summary>
    /// pre_write_check limit over the changed paths.
    /// </summary>
    internal const int PREWRITE_MAX_BYTES = 30000;

    /// <summary>
    /// A text length of 400. LIVE_LINE_TEXT (180) and LIVE_LINE_PATHS (160) below are tighter caps
    /// at 45% and 40% of this figure.
    /// </summary>
    private const int ONE_LINE_TEXT = 400;

    /// <summary>
    /// At most this many items of a block, the rest as "... N more".
    /// </summary>
    internal const int LIVE_MAX_ITEMS = 4;

    /// <summary>
    /// 180 characters of text per LIVE line. Taken with LIVE_MAX_ITEMS at 4, that gives 4 × 180 =
    /// 720 characters, at most 2160 bytes in UTF-8, well below the LIVE_MAX_BYTES of 7000.
    /// </summary>
    private const int LIVE_LINE_TEXT = 180;

    /// <summary>
    /// 160 characters for paths, 20 fewer than the text part; at most 480 bytes in UTF-8.
    /// </summary>
    private const int LIVE_LINE_PATHS = 160;

    /// <summary>
    /// The head of a pre_write_check answer that found nothing holding the write.
    /// </summary>
    internal const string NoStopHead =
        "GalsaTra pre-write: nothing new that holds this write, so it went ahead without a stop (";

    /// <summary>
    /// The byte budget of the pre-write evidence the wait notice carries.
    /// </summary>
    internal const int PreWriteFullBudget = 3500;

    /// <summary>Evidence of the last pre_write_check answer.</summary>
    [ThreadStatic]
    private static string _ultimoPreWrite;

    /// <summary>
    /// Declared as string, not string?, yet as a [ThreadStatic] field with no initializer it holds
    /// null on every thread until assigned, just like _ultimoPreWrite. The annotation does not
    /// change that runtime default.
    /// </summary>
    [ThreadStatic]
    private static string _ultimoPreWriteNo;

    /// <summary>
    /// A per-thread flag that is false on each thread until set, so a thread on which nothing has
    /// been recorded reads false.
    /// </summary>
    [ThreadStatic]
    private static bool _preWriteDry;

    /// <summary>
    /// A per-thread flag next to _preWriteDry. It reads false on a thread until code there sets it,
    /// independently of the value _preWriteDry holds.
    /// </summary>
    [ThreadStatic]
    private static bool _preWriteWouldHold;

    /// <summary>
    /// Up to how many bytes of a dry run's findings are kept.
    /// </summary>
    internal const int DryInfoMaxBytes = 2500;

    /// <summary>The "what blocks now" of this message, kept for the write after a wait notice.</summary>
    [ThreadStatic]
    private static string _dryFindings;

    // Max. paths of one batch: the largest batch a GalsaTra client sends is 500 paths.
    internal const int PreWriteMaxPaths = 500;

    /// <summary>
    /// The block "GALSATRA LIVE": what is new on the project since the connection's last look.
    /// </summary>
    [ThreadStatic]
    private static string _pwLive;

    /// <summary>
    /// Unlike its [ThreadStatic] neighbours _pwLive and PwForTest, this long is one value for
    /// the whole process: what one thread writes is what every other thread reads. It starts at 0.
    /// Ten minutes, the PwOffMinutes figure, is 6000000000 .NET ticks of 100 ns, which is beyond
    /// int's range, so a tick count of that size needs a long.
    /// </summary>
    private static long _pwOffTicks;

    /// <summary>The break's length, in minutes.</summary>
    internal const int PwOffMinutes = 10;

    /// <summary>
    /// A per-thread test switch that is false on every thread until a test sets it. Because of
    /// [ThreadStatic], a test that sets it affects only code running on its own thread.
    /// </summary>
    [ThreadStatic]
    internal static bool PwForTest;

    /// <summary>The mark put in front of the block.</summary>
    internal const string LiveHead = "GALSATRA LIVE - new on this project since your last look (delivered once):\n";

    /// <summary>
    /// A limit of 2000 terms, going by its name. CMP_MAX_LINE_CHARS holds the same number, but the
    /// two constants are independent of each other.
    /// </summary>
    internal const int SCR81_MAX_TERMS = 2000;

    /// <summary>Lines longer than this count as long lines.</summary>
    internal const int SCR95_LONG_LINE = 1000;

    /// <summary>
    /// Size guard for the local scan (16 MB).
    /// </summary>
    internal const long NotesCheckMaxBytes = 16777216;

    /// <summary>The 1 KB floor: an empty copy is not a copy that has dropped anything.</summary>
    internal const long SCR81_DROP_MIN_BYTES = 1024;

    /// <summary>
    /// Schema of the keep_all_versions argument of the write tools.
    /// </summary>
    internal const string KeepAllVersionsSchema =
        ",\"keep_all_versions\":{\"type\":\"boolean\",\"description\":\"OPTIONAL (since 13.2.49.95, GalsaTra server and app), for a MIGRATION or any write where every previous version matters: each EXISTING file this call overwrites keeps a copy of its previous content (file_versions, restore_version) - binaries (images, fonts, archives) up to 2 MB included, which are never kept otherwise. A file whose previous content cannot be kept is NOT written (previous_version_not_keepable says why: over 2 MB for a binary or 8 MB for a text file, a credentials file name or a private key, keeping versions switched off): take your own copy first (download_path) and send it again without keep_all_versions. Past the first 12 s of a request an existing file is not written but deferred, and GalsaTra sends it again by itself in a new request, where its copy is kept: a big migration takes more requests. SPACE: the copies stay 30 days on the GalsaTra server, at most 20 per file (5 above 2 MB) and 512 MB / 20000 copies per project; past that the OLDEST copies of the project go first (never the newest of a file), so migrating many big files can push out older versions of other files. They are not in the site's own backup. Without it (the default) a binary is overwritten without a copy, and past 12 s of a request files are written without a copy (previous_versions_past_budget says how many). dry_run with keep_all_versions:true says per file whether its copy would be kept.\"}";

    /// <summary>
    /// edit_file's schema extension: to_eol + include_before_anchor (form 2), the base64 siblings that carry the
    /// exact bytes, the insertion form (form 3), the *_from_local_path sources and cut_as.
    /// </summary>
    internal const string EditItemExtraSchema =
        ",\"to_eol\":{\"type\":\"boolean\",\"description\":\"form 2, since 13.2.49.95: true in place of before_anchor = replace from after_anchor to the END OF THAT LINE (the line break stays)\"},"
        + "\"include_before_anchor\":{\"type\":\"boolean\",\"description\":\"form 2, since 13.2.49.95: true = before_anchor is PART of the replaced span and goes away with the old text (by default it stays in the file after the span): put it in replacement yourself if you still want it\"},"
        + "\"old_b64\":{\"type\":\"string\",\"description\":\"form 1: base64 of the exact bytes of old, in place of old (text with literal backslash-escapes, a regex, a Windows path, a \\\\n you mean literally)\"},"
        + "\"new_b64\":{\"type\":\"string\",\"description\":\"form 1: base64 of the exact bytes of new, in place of new\"},"
        + "\"replacement_b64\":{\"type\":\"string\",\"description\":\"form 2: base64 of the exact bytes of replacement\"},"
        + "\"after_anchor_b64\":{\"type\":\"string\",\"description\":\"form 2: base64 of after_anchor\"},"
        + "\"before_anchor_b64\":{\"type\":\"string\",\"description\":\"form 2: base64 of before_anchor\"},"
        + "\"insert_after\":{\"type\":\"string\",\"description\":\"form 3 (since 13.2.49.95): INSERT text right AFTER this unique text, removing nothing (the text you name stays)\"},"
        + "\"insert_before\":{\"type\":\"string\",\"description\":\"form 3: insert text right BEFORE this unique text\"},"
        + "\"insert_at\":{\"type\":\"string\",\"enum\":[\"start\",\"end\"],\"description\":\"form 3: insert text at the start or at the end of the file - e.g. a line at the head of a 2 MB history file, without downloading it\"},"
        + "\"text\":{\"type\":\"string\",\"description\":\"form 3: what to insert (may hold {{cut:name}})\"},"
        + "\"text_b64\":{\"type\":\"string\",\"description\":\"form 3: base64 of text\"},"
        + "\"new_from_local_path\":{\"type\":\"string\",\"description\":\"since 13.2.49.95 (this app): in place of new / new_b64, a file in your transfer sandbox (agent_io, as upload_path's local_path) whose EXACT bytes are the new text - a long note or patch without pasting it, at most 4 MB. The bytes go in AS THEY ARE, with no unescaping: write the file as the text must appear in the target file (a quote inside a quoted PHP string already carries its backslash) - the PHP lint after the edit is the only check. Since 13.2.50.2 the line endings of this text (like those of any new / replacement / text) follow the file's - all CRLF or all LF, or on a file with mixed endings those of the line where it lands - and the edit says eol_adapted\"},"
        + "\"replacement_from_local_path\":{\"type\":\"string\",\"description\":\"form 2, the same for replacement (inserted as is, like new_from_local_path)\"},"
        + "\"text_from_local_path\":{\"type\":\"string\",\"description\":\"form 3, the same for text\"},"
        + "\"cut_as\":{\"type\":\"string\",\"description\":\"forms 1 and 2 (since 13.2.49.95): keep the text this edit REMOVES under this name (1-40 letters, digits, _ -); a LATER edit of the same call - in this file or in a later file of edit_files - puts it back with {{cut:name}} inside its new / replacement / text. In edit_files a cut makes the whole call ALL-OR-NOTHING: every file is validated first, the files that receive the block are written BEFORE the file that loses it, and if a write fails the files already written are put back - never removing the only copy of the block. The way to move a version note into a history file in one call.\"}";

    /// <summary>
    /// The head of the dry-run answer when nothing would hold the write.
    /// </summary>
    internal const string NoStopDryHead =
        "GalsaTra pre-write (DRY RUN, nothing written): nothing new would hold this write, so the real write would go ahead without a stop (";

    /// <summary>
    /// 4 rounds. DryRunStatMax and PreWriteMaxPaths are both 500 and independent of each other, so
    /// changing one leaves the other at 500.
    /// </summary>
    internal const int DryRunStatRounds = 4;

    /// <summary>
    /// Placeholder marker of the secret redaction.
    /// </summary>
    internal const string SecretPlaceholderMark = "__GALSATRA_SECRET_";

    /// <summary>Beyond this number of changed paths nothing more is stat()ed.</summary>
    internal const int DryRunStatMax = 500;

    /// <summary>Timeout of a create_only first attempt, in seconds.</summary>
    internal const int AonRequestS95 = 24;

    /// <summary>Time the create_only loop keeps free for the first attempt's answer, in seconds.</summary>
    internal const int AonRollbackReserveS95 = 7;

    /// <summary>Maximum size of a line-ending conversion.</summary>
    internal const long EolMax = 8388608L;

    /// <summary>
    /// A count limit of 50; as a const it is compiled into every use in the assembly.
    /// </summary>
    internal const int SummaryShaMax = 50;

    /// <summary>
    /// 48000 bytes, which is four times OPEN_ANSWER_MAX_BYTES (12000) and nearly seven times
    /// LIVE_MAX_BYTES (7000).
    /// </summary>
    internal const int PLANENV_MAX_BYTES = 48000;

    /// <summary>The reserve open_project keeps for the minimal-context line.</summary>
    internal const int OpenMinimalReserveBytes = 3000;

    /// <summary>First line of a context-minimal answer.</summary>
    internal const string MinimalFirstLine =
        "MINIMAL CONTEXT (context \"minimal\"): a normal work session (you can write) with your session, the RULES, the conversations waiting for you and only the "
        + "delta entries that touch your planned_paths. No brief, memory or changelog here: project_memory reads them (without name the list of memory entries; name CHANGELOG; name BRIEF).";

    /// <summary>One-sentence note of a context-minimal answer.</summary>
    internal const string MinimalContextNote =
        "context minimal: no brief, memory or changelog in this answer - project_memory reads them (without name: the memory entries; name CHANGELOG; name BRIEF); open_project with context full gives the whole context";

    /// <summary>Rules always apply - people write them.</summary>
    internal const string RulesAgentNote = "Rules always apply and need no approval. Follow every one of them; you cannot add, change or remove a rule (only people, on the Context tab of the GalsaTra app) - if one looks wrong, ask in Chats (syndication_ask) and follow it meanwhile; in a project with only its owner (no Chats) ask the owner directly.";

    /// <summary>
    /// The pointer to the tools that read a whole section.
    /// </summary>
    internal const string ReadEverythingLine =
        "Read a whole section: get_planning, get_environment, project_activity, syndication_list; everything: open_project with context \"full\".";

    /// <summary>Conversations waiting for the agent's side are answered first.</summary>
    internal const string AnswerFirstRule =
        "They wait for your side (you, your user or your user's other agents). Do this BEFORE any other work: read each conversation, then write the next message IN it - the answer from the project's evidence, or what is missing (INSUFFICIENT_PROJECT_EVIDENCE), or a clarification you need; never a new question. A message takes at most 4000 bytes: say the rest in the next message, or attach a file. finish_session refuses to close (NEEDS_REPLY_PENDING) while one still waits, unless you give needs_reply_override with the reason.";

    /// <summary>A question caps at 4,000 bytes.</summary>
    internal const int SynAskBodyMax = 4000;

    /// <summary>The close refusal tells a client with no mandate to answer for its person what to do.</summary>
    internal const string NeedsReplyReadOnlyNote =
        "A read-only session with no mandate to answer for your person does the same: needs_reply_override \"read-only session, no mandate to answer\" - "
        + "nothing is answered for them and the conversation keeps waiting for your person.";

    /// <summary>Words at the front of the reminder blocks.</summary>
    internal const string ReplyReminderHead = "GALSATRA REPLY REMINDER";

    /// <summary>How long an unanswered conversation waits before the reminder repeats.</summary>
    internal const int ReplyRemindMinutes = 30;

    /// <summary>Max. conversations listed in the reminder.</summary>
    internal const int ReplyListMax = 5;

    /// <summary>Minutes past the conversation's open before the "decline instead" line.</summary>
    internal const int ReplyDeclineMin = 15;

    /// <summary>Test seam: the clock the reminder block reads.</summary>
    internal static Func<DateTime>? ReplyClockForTest;

    /// <summary>"Could not check just now" line of the reminder.</summary>
    internal const string ReplyCouldNotCheck =
        "GALSATRA REPLY REMINDER: could not check just now whether a conversation waits for your reply (the GalsaTra server did not answer), "
        + "so no count is given. syndication_list shows them; finish_session checks again before it closes.";

    /// <summary>
    /// A nullable pair of int and string, the same shape as the {status, json} that
    /// ForwardHookForTest returns. Null means nothing is held, which keeps "no pair" distinct from
    /// a pair whose status is 0. It is per thread, so it starts as null on each one.
    /// </summary>
    [ThreadStatic]
    private static System.Nullable<System.Collections.Generic.KeyValuePair<int, string>> _liveForReply;

    /// <summary>
    /// Size hint for syndication_get answers (~20 KB).
    /// </summary>
    internal const int SynGetLightHintBytes = 20000;

    /// <summary>Before an upload, recent evidence of the same name within this window is reused.</summary>
    internal const int AttUploadReuseMinutes = 30;

    /// <summary>Test seam: the clock the 30-minute window reads.</summary>
    internal static Func<DateTime>? AttUploadClockForTest;

    /// <summary>Refusal of needs_reply:false on syndication_ask: a question always waits, so nothing is asked.</summary>
    internal const string SynAskNeedsReplyFalse =
        "needs_reply:false is not possible on syndication_ask: a question always waits for a reply, so nothing was asked. "
        + "To tell something without asking for a reply, use syndication_post with needs_reply:false in an existing conversation.";

    /// <summary>
    /// A per-thread int, in milliseconds going by its name, that is 0 until set on a thread; being
    /// internal, other code in the assembly can set it. For scale: ForwardTimeoutMs is 1200000 (20
    /// min), ReadForwardTimeoutMs is 240000 (4 min) and CallBudgetMs is 1500000 (25 min).
    /// </summary>
    [ThreadStatic]
    internal static int _fwdCapMs;

    /// <summary>
    /// A window of 10 minutes, going by its name. PwOffMinutes and PauseAfterMinutes are also
    /// 10, but each is its own constant and changes alone.
    /// </summary>
    internal const int OpenKeyWindowMin = 10;

    /// <summary>Refusal of finish_session close_unused_session with a bad session_ref.</summary>
    internal const string CloseUnusedBadRef =
        "finish_session close_unused_session: the session_ref of the session to close, exactly as open_project lists it (peer_ followed by 16 hex characters, "
        + "in same_objective_sessions or your_open_sessions_on_this_pc with usage never_used). Nothing was closed.";

    /// <summary>
    /// A limit of 4000. SynAskBodyMax and the 4000-byte message limit written in AnswerFirstRule
    /// use the same number as separate values.
    /// </summary>
    internal const int LettureMax = 4000;

    /// <summary>Max. size of a local text source file (4 MB).</summary>
    internal const long LocalEditTextMax = 4194304L;

    /// <summary>
    /// Test seam: replaces StripProxyLogin for a test of open_project. Null in production.
    /// </summary>
    internal static Func<string, string>? StripProxyLoginHookForTest;

    /// <summary>
    /// The divider between the most recent part of the brief and the cut one.
    /// </summary>
    internal const string BriefRestMarker = "\n## The rest of this brief";

    /// <summary>
    /// Max. bytes of the open_project answer.
    /// </summary>
    internal const int OPEN_ANSWER_MAX_BYTES = 12000;

    /// <summary>
    /// 600 is 5% of OPEN_ANSWER_MAX_BYTES (12000). Being private, this const is visible only inside
    /// AgentMcpServer, unlike the internal limits around it.
    /// </summary>
    private const int OPEN_ANSWER_MARGIN = 600;

    /// <summary>
    /// How much of a held note stays in open_project's notice.
    /// </summary>
    internal const int OpenNoteKeep = 240;

    /// <summary>
    /// At most 50 slices, going by its name, which is one tenth of the 500 paths in
    /// PreWriteMaxPaths.
    /// </summary>
    internal const int READ_MANY_MAX_SLICES = 50;

    /// <summary>Every time in GalsaTra answers is UTC.</summary>
    internal const string TimesUtcLine = "TIMES: every time in GalsaTra answers is UTC (the Z or \" UTC\" suffix), not the local clock of this PC.";

    /// <summary>
    /// A per-thread reference of type AgentMcpServer.McpSess, nullable and null on each thread
    /// until assigned; only the thread that sets it sees that value.
    /// </summary>
    [ThreadStatic]
    private static AgentMcpServer.McpSess? _contOld;

    /// <summary>fetch_url on a session that is no longer active.</summary>
    internal const string FetchSessionExpired =
        "SESSION_EXPIRED - this agent session is no longer active on the GalsaTra server (it expired after a long time without calls, or it was ended or revoked). " +
        "Nothing was fetched. fetch_url needs an OPEN session even for a GET or a HEAD, and it does NOT take project_name (unlike list_dir / read_many / " +
        "grep_files / stat, which work with project_name alone): call open_project again on the same project for a NEW session (a one-line objective is enough) and pass " +
        "its new grant_id to fetch_url; an ended session cannot be resumed (continue_session:true only continues a session that is still alive). " +
        "Next time, while you wait without making calls, call keep_session_alive at least every 30 minutes.";

    /// <summary>
    /// fetch_url needs an open session even for GET/HEAD; refusing a call without one says so plainly.
    /// </summary>
    internal const string FetchNeedsOpenSession =
        "fetch_url needs an OPEN session, even for a GET or a HEAD: it is a request GalsaTra makes to the customer's live site on your behalf, so it is tied " +
        "to a session that is open on the project and recorded with it. Unlike list_dir / read_many / grep_files / stat, it does not work with project_name " +
        "alone or with a session that has ended. Call open_project on the project (a one-line objective is enough), pass the grant_id it returns to fetch_url, " +
        "and finish_session when you are done. Nothing was fetched.";

    /// <summary>
    /// Schema of the grant_id argument of syndication_get.
    /// </summary>
    internal const string SynGetGrant =
        "\"grant_id\":{\"type\":\"string\",\"description\":\"the grant_id open_project returned to you; or give project_name instead (a read without a session)\"}";

    /// <summary>Schema of the project_name argument of syndication_get.</summary>
    internal const string SynGetProject =
        "\"project_name\":{\"type\":\"string\",\"description\":\"OPTIONAL (since 13.2.49.95), instead of grant_id: the project of the conversation (as list_projects names it) - a READ without a session: nothing is marked read, seen or delivered (as mark_read:false; the answer says without_session). not_replying needs your session.\"}";

    /// <summary>
    /// Starts with a space, like ContentLangRule and PolicyCodeIgnoredNote, so it can be appended
    /// directly after a sentence that ends with a full stop. The grant_id and project_name it
    /// mentions are the two arguments whose schema texts are given in SynGetGrant and
    /// SynGetProject.
    /// </summary>
    internal const string SynGetSessionTail =
        " Pass the grant_id of a session YOU opened on the conversation's project, or (since 13.2.49.95) project_name alone to READ "
        + "without a session (nothing is marked read or seen; to reply, open_project that project - mode talk is enough - and syndication_post with that grant_id).";

    /// <summary>Schema of the source_as_text argument.</summary>
    internal const string SourceAsTextProp =
        ",\"source_as_text\":{\"type\":\"boolean\",\"description\":\"OPTIONAL (since 13.2.49.95): true = send the attachments of this call as TEXT, so that source code that is otherwise refused "
        + "(.php .js .py .sh .ps1 .bat .asp ... - every script or program source) can go: each file must be UTF-8 text without NUL bytes and at most 2 MB; GalsaTra REPLACES every secret in "
        + "it with a __GALSATRA_SECRET_ placeholder before storing it (secrets_redacted counts them) and stores it under a text name (cart.php -> cart_php.txt; source_name keeps "
        + "the original name). It is never executed and never served as a script. Binary programs (.exe .dll .com .msi .scr .jar .phar .cer .lnk) stay refused.\"}";

    /// <summary>syndication_get not_replying needs a session.</summary>
    internal const string SynGetNotReplyingNeedsSession =
        "syndication_get: not_replying is the \"this session will not reply\" of a SESSION, so it needs your grant_id (project_name alone is a "
        + "read without a session). Nothing was sent.";

    /// <summary>Refusal of list_dir count_only when the listing could not be read.</summary>
    internal const string ListDirCountOnlyUnreadable =
        "{\"ok\":false,\"error\":\"COUNT_ONLY_UNREADABLE\",\"reason\":"
        + "\"list_dir count_only: the listing could not be read here, so it is not shown (it could carry names). Retry; without count_only the same "
        + "call lists the names.\"}";

    /// <summary>
    /// A per-thread test seam that takes one int. Set on a test's own thread, it reaches only calls
    /// running there, unlike the version and clock hooks declared without [ThreadStatic], which
    /// every thread of the process sees once they are set.
    /// </summary>
    [ThreadStatic]
    internal static System.Action<int>? ReadRetrySleepForTest;

    /// <summary>Description of keep_session_alive.</summary>
    internal const string KeepAliveDescription =
        "Keep YOUR live session alive while you wait without working (sub-agents, a person, a long build): it renews "
        + "the ~45-minute inactivity window, nothing more - never past the absolute deadline, and an ended session "
        + "cannot come back (SESSION_EXPIRED: open_project again). Call it at least every 30 minutes while waiting. "
        + "minutes (1-120) + reason declare a long wait the server honours without calls (two per session). No FTP login.";

    /// <summary>
    /// open_project: mode is "talk" or "work".
    /// </summary>
    internal const string OpenModeError =
        "open_project: mode is \"talk\" (a light session for conversations and team notes: it cannot change files or databases) or \"work\" (the default, a work session), or leave it out. Nothing was opened.";

    /// <summary>Schema text of the mode argument.</summary>
    internal const string OpenModeDescription =
        "\"talk\" = a light session for conversations, team notes and reads only: it CANNOT write files or databases (TALK_SESSION); \"work\" (default) = a normal session. Not with continue_session.";

    /// <summary>Refusal of the calls a talk session cannot make.</summary>
    internal const string TalkRefusal =
        "TALK_SESSION - this session was opened with mode \"talk\" (conversations and team notes only), so it cannot change files or databases or send a request with a body. "
        + "Nothing was done. For a change: finish_session, then open_project again WITHOUT mode (a work session, with the whole context and the rules).";

    /// <summary>First line of a talk answer.</summary>
    internal const string TalkFirstLine =
        "TALK SESSION (mode \"talk\"): conversations, team_update, update_intent and reads only - it cannot write, upload, move or delete files, change a database or "
        + "send a fetch_url with a body (those calls are refused). For a change: finish_session, then open_project without mode.";

    /// <summary>
    /// A lowercase note in the same pattern as MinimalContextNote, with "mode talk:" paired with
    /// "context minimal:". TalkFirstLine and MinimalFirstLine are the matching first lines of
    /// the two kinds of answer.
    /// </summary>
    internal const string TalkContextNote =
        "mode talk: no brief, memory or changelog in a talk session (open_project without mode gives a work session with the whole context)";

    /// <summary>What happens to the transfer folder of an expired session.</summary>
    internal const string ExpiredFolderSentence =
        "If it EXPIRED, GalsaTra keeps its transfer folder for 60 minutes, and the next open_project on the same project in this conversation moves its files into the new session's folder (the answer says how many); a session that was finished or revoked took its folder with it: download again what you still need.";

    /// <summary>
    /// The same for a session that will expire.
    /// </summary>
    internal const string ExpiringFolderSentence =
        "If instead it EXPIRES, GalsaTra keeps the folder for 60 minutes and the next open_project on the same project in this conversation moves its files into the new session's folder.";

    /// <summary>Schema text of the keep_session_alive.minutes argument.</summary>
    internal const string KeepAliveMinutesDescription =
        "a declared long wait: 1-120 minutes kept alive without calls (two per session; needs reason)";

    /// <summary>Schema text of the keep_session_alive.reason argument.</summary>
    internal const string KeepAliveReasonDescription =
        "with minutes: what you wait for (10-300 characters)";

    /// <summary>
    /// Test seam: replaces the check of the project.
    /// </summary>
    internal static Func<string, KeyValuePair<int, string>>? ProjectCheckHookForTest;

    /// <summary>Below this many seconds left, the session note is written.</summary>
    internal const int SessionNoteBelowSeconds = 600;

    /// <summary>
    /// 300 s is 5 minutes, half of SessionNoteBelowSeconds (600 s, 10 minutes). A session with 450
    /// s left, for example, is under 600 but not under 300.
    /// </summary>
    internal const int SessionFolderWarnSeconds = 300;

    /// <summary>
    /// The absolute session deadline cannot be extended.
    /// </summary>
    internal const string SessionHardCapText =
        "This is the session's absolute deadline: it cannot be extended (no call and no keep_session_alive moves it); finish_session, then open_project for a new session.";

    /// <summary>Seconds left to the session's absolute deadline in the last response, or -1 when unknown.</summary>
    [ThreadStatic]
    private static int _lastSessionSecondsLeft;

    /// <summary>Test seam: replaces the response's seconds-left.</summary>
    [ThreadStatic]
    internal static int SessionSecondsLeftForTest;

    /// <summary>Header of the seconds left to the absolute deadline.</summary>
    internal const string SessionSecondsHeader = "X-GalsaTra-Session-Seconds-Left";

    /// <summary>
    /// Header of the absolute deadline instant.
    /// </summary>
    internal const string SessionHardCapHeader = "X-GalsaTra-Session-Hard-Deadline";

    /// <summary>
    /// A per-thread flag, false until set. Its test counterpart SessionAtHardCapForTest follows it,
    /// just as SessionSecondsLeftForTest pairs with _lastSessionSecondsLeft.
    /// </summary>
    [ThreadStatic]
    private static bool _lastSessionAtHardCap;

    /// <summary>
    /// Internal and per thread, so a test sets it only for calls on its own thread.
    /// SessionSecondsHeader and SessionHardCapHeader are the header names that match the
    /// seconds-left and at-hard-cap pairs.
    /// </summary>
    [ThreadStatic]
    internal static bool SessionAtHardCapForTest;

    /// <summary>
    /// 1800 s is 30 minutes, the interval that KeepAliveDescription and WaitReplyText give for
    /// calling keep_session_alive. Those texts spell out 30 minutes in words, so they do not follow
    /// this constant if it changes.
    /// </summary>
    internal const int IdleWarnSeconds = 1800;

    /// <summary>How an idle session ends.</summary>
    internal const string KeepAliveRuleText =
        "A session stops being extended after 45 minutes without any GalsaTra call and ends about 30 minutes later; an ended session cannot be resumed (open_project then opens a new one).";

    /// <summary>What to do while waiting for a reply.</summary>
    internal const string WaitReplyText =
        "WAITING FOR A REPLY? This session stays alive only while you make GalsaTra calls. A session stops being extended after 45 minutes without any GalsaTra call and ends " +
        "about 30 minutes later; an ended session cannot be resumed (open_project then opens a new one). If you are going to wait without working, call keep_session_alive now " +
        "with minutes (up to 120) and a reason - at most twice per session - or make any GalsaTra call at least every 30 minutes; the reply reaches you in GALSATRA LIVE with " +
        "your next call.";

    /// <summary>
    /// A count of minutes, 10 going by its name; at 60 s a minute that is 600 s, the same span as
    /// SessionNoteBelowSeconds.
    /// </summary>
    internal const int PauseAfterMinutes = 10;

    /// <summary>
    /// At most 5 paths, going by its name. This is the same number as PlannedNoteMaxPaths and
    /// ReplyListMax, each kept separately.
    /// </summary>
    internal const int LeftPathsMax = 5;

    /// <summary>At how many changed paths the answer becomes compact.</summary>
    internal const int BatchCompactAbove = 10;

    /// <summary>Cap of the request body (32 MB).</summary>
    internal const int RequestBodyCapBytes = 33554432;

    /// <summary>Max. bytes of the parts of one write call: the 32 MB request cap less 256 KB.</summary>
    internal const int WritePartCapBytes = 33292288;

    /// <summary>Test seam: shrinks the part size so a test splits without 32 MB of data.</summary>
    internal static int WritePartCapForTest;

    /// <summary>
    /// 12 rounds. At the 50000 ms of ContinueRoundWorstMs each, 12 × 50000 = 600000 ms, or 10
    /// minutes, which is within CallBudgetMs (1500000 ms, 25 minutes).
    /// </summary>
    internal const int ContinueMaxRounds = 12;

    /// <summary>
    /// 45000 ms is 45 s, which is 5000 ms less than ContinueRoundWorstMs.
    /// </summary>
    internal const int ContinueCodexCapMs = 45000;

    /// <summary>
    /// 50000 ms is 50 s. It exceeds ContinueCodexCapMs by 5000 ms, so a single round at this figure
    /// already passes that cap.
    /// </summary>
    internal const int ContinueRoundWorstMs = 50000;

    /// <summary>
    /// A per-thread time, internal. Until set on a thread it is default(DateTime), which is
    /// DateTime.MinValue with Kind Unspecified rather than UTC, so any elapsed time measured from
    /// it before it is set comes out enormous.
    /// </summary>
    [ThreadStatic]
    internal static DateTime _callStartUtc;

    /// <summary>
    /// Limit on the parts of one version save.
    /// </summary>
    internal const int VersionSaveMaxParts = 64;

    /// <summary>
    /// Hint to save the redacted copy of a version.
    /// </summary>
    internal const string VersionRedactedHint =
        "pass allow_redacted:true to save the REDACTED copy anyway (placeholders instead of the secret values; the answer then says redacted:true, "
        + "and its sha256_delivered is the hash of the copy, never the version's)";
}
