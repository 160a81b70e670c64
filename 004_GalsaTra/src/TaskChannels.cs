/*
 * Keeps the table of open per-task channels and decides, for each incoming bearer, whether it
 * carries a task channel, a closed or unknown channel, the global control token, or nothing. Open
 * mints a random secret and stores only its SHA-256 hash, under _lk, in two maps kept in step.
 * Close, or reopening the same task, removes the entry and marks the channel closed. Resolve and
 * Decide turn a presented secret back into a channel, RouteAllowed limits a channel to a fixed
 * read-only route table, and ChildEnv packs the secret and port for a spawned process. Current
 * carries the resolved channel per thread for readers such as ProjectMembership.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    /// <summary>
    /// One open channel: the per-process bearer of one Coworking task work unit.
    /// The secret lives ONLY in the spawned subtask process, and the channel dies
    /// when it is closed for its task.
    /// </summary>
    public sealed class TaskChannel
    {
        public string TaskId = "";
        public string ProjectId = "";
        public string SiteName = "";
        /// <summary>The task token this channel was opened with.</summary>
        internal string Token = "";
        public string[] Caps = new string[0];
        internal string SecretSha256 = "";
        /// <summary>
        /// Volatile because Close may flag a channel that another thread already holds through
        /// Current, and that thread must see the flag.
        /// </summary>
        public volatile bool Closed;
        public DateTime OpenedUtc;

        /// <summary>Project test: accepts a project id or a site name.</summary>
        public bool IsProject(string projectRef)
        {
            if (string.IsNullOrEmpty(projectRef))
            {
                return false;
            }
            // Input is trimmed. The project id must match exactly and the site name ignoring case,
            // and an empty SiteName never matches by name.
            string r = projectRef.Trim();
            return string.Equals(r, ProjectId, StringComparison.Ordinal)
                || (SiteName != "" && string.Equals(r, SiteName, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// The set of open task channels. One secret per task (reopen closes the previous
    /// one); the set of reachable read routes is FIXED here and never grows on the
    /// caller's instruction.
    /// </summary>
    public static class TaskChannels
    {
        public const string SecretPrefix = "sntc1_";
        public const string EnvPort = "GALSATRA_MCP_CTRL_PORT";
        public const string EnvToken = "GALSATRA_MCP_CTRL_TOKEN";
        public const string EnvTaskChannel = "GALSATRA_TASK_CHANNEL";

        private static readonly object _lk = new object();
        /// <summary>
        /// Both maps are read and written only under _lk, and they mirror each other: hash to
        /// channel, and task id to that same hash.
        /// </summary>
        private static readonly Dictionary<string, TaskChannel> _bySecretHash = new Dictionary<string, TaskChannel>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> _hashByTask = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// ThreadStatic carrier of the resolved channel for one dispatch, so no other
        /// thread ever sees a task scope through it.
        /// </summary>
        [ThreadStatic] internal static TaskChannel Current;

        /// <summary>
        /// Engine seam: true when the calling OS process is a process we spawned as a
        /// subtask of an open channel. Null where no parentage probe is provided.
        /// Tests replace it directly.
        /// </summary>
        public static Func<int, bool> IsTaskProcess;

        /// <summary>
        /// Engine seam: the local control endpoint port as seen by spawned processes.
        /// </summary>
        public static Func<int> BridgePort = () => 0;

        // integrity decisions
        internal const int AuthGlobal = 0;
        /// <summary>
        /// AuthChannelClosed covers any secret-shaped token that resolves to no open channel,
        /// including one never issued. AuthGlobalFromTask means the global token was refused
        /// because the caller is, or may be, a task process.
        /// </summary>
        internal const int AuthChannel = 1;
        internal const int AuthChannelClosed = 2;
        internal const int AuthGlobalFromTask = 3;
        internal const int AuthNone = 4;

        /// <summary>
        /// Fixed JSON replies for a task caller. The text is constant, so no escaping happens at
        /// use.
        /// </summary>
        internal const string ScopeDeniedJson =
            "{\"ok\":false,\"error\":\"TASK_SCOPE_DENIED\",\"session_ok\":true,\"actor\":\"agent\",\"reason\":\"This Coworking task runs with its own temporary identity and may only READ the project of the task (read_file, read_many, list_dir, grep_files, stat, code_map, project context). Sessions, writes, Syndication, database, fetch and other projects are not available. Nothing was done.\"}";
        internal const string ChannelClosedJson =
            "{\"ok\":false,\"error\":\"TASK_CHANNEL_CLOSED\",\"reason\":\"The Coworking task this channel belonged to has ended or was cancelled. Nothing was done.\"}";
        internal const string GlobalTokenRefusedJson =
            "{\"ok\":false,\"error\":\"TASK_CHANNEL_ONLY\",\"reason\":\"A process of a Coworking task cannot use the GalsaTra identity of the owner of this computer. Nothing was done.\"}";

        private static string Sha256Hex(string s)
        {
            // Lowercase hex of the SHA-256 of the UTF-8 bytes, always 64 characters; null hashes
            // the same as the empty string.
            using (SHA256 h = SHA256.Create())
            {
                byte[] d = h.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in d)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        private static bool IsTaskToken(string t)
        {
            // Accepts only snt1.tkt_ followed by 26 uppercase letters or digits, a dot, and 43
            // URL-safe base64 characters, with nothing before or after.
            return t != null && Regex.IsMatch(t, @"^snt1\.tkt_[0-9A-Z]{26}\.[A-Za-z0-9_-]{43}$");
        }

        /// <summary>
        /// Opens (or replaces) the channel of one task. Returns the secret the
        /// launcher hands to the subtask process, or null when the inputs cannot
        /// form a channel. Reopening the same task closes the previous channel.
        /// </summary>
        public static string Open(string taskId, string projectId, string siteName,
            string taskToken, IEnumerable<string> caps)
        {
            if (string.IsNullOrEmpty(taskId) || !IsTaskToken(taskToken))
            {
                return null;
            }
            // 32 random bytes become 64 lowercase hex characters after sntc1_, so a secret is
            // always 70 characters long.
            byte[] raw = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(raw);
            }
            StringBuilder sb = new StringBuilder(SecretPrefix);
            foreach (byte b in raw)
            {
                sb.Append(b.ToString("x2"));
            }
            string secret = sb.ToString();
            // Only the hash goes into the maps. The plain secret is returned once, and afterwards
            // it can be matched only by hashing a presentation.
            string hash = Sha256Hex(secret);
            TaskChannel ch = new TaskChannel
            {
                TaskId = taskId,
                ProjectId = projectId ?? "",
                SiteName = siteName ?? "",
                Token = taskToken,
                SecretSha256 = hash,
                OpenedUtc = DateTime.UtcNow,
                Caps = caps == null ? new string[0] : new List<string>(caps).ToArray()
            };
            lock (_lk)
            {
                string oldHash;
                // A reopen flags the earlier channel closed and drops its hash. Its secret then
                // resolves to nothing, and Decide answers AuthChannelClosed.
                if (_hashByTask.TryGetValue(taskId, out oldHash))
                {
                    TaskChannel old;
                    if (_bySecretHash.TryGetValue(oldHash, out old))
                    {
                        old.Closed = true;
                    }
                    _bySecretHash.Remove(oldHash);
                }
                _bySecretHash[hash] = ch;
                _hashByTask[taskId] = hash;
            }
            return secret;
        }

        /// <summary>Closes the channel of one task.</summary>
        public static void Close(string taskId)
        {
            lock (_lk)
            {
                string hash;
                // An unknown or null task id is a no-op. Otherwise the channel is flagged closed,
                // its task token is cleared, and both map entries are removed together.
                if (!_hashByTask.TryGetValue(taskId ?? "", out hash))
                {
                    return;
                }
                TaskChannel ch;
                if (_bySecretHash.TryGetValue(hash, out ch))
                {
                    ch.Closed = true;
                    ch.Token = "";
                }
                _bySecretHash.Remove(hash);
                _hashByTask.Remove(taskId);
            }
        }

        public static bool AnyOpen
        {
            // Any open channel makes Decide check the caller process before accepting the global
            // token.
            get { lock (_lk) { return _bySecretHash.Count > 0; } }
        }

        public static bool IsOpen(string taskId)
        {
            lock (_lk) { return _hashByTask.ContainsKey(taskId ?? ""); }
        }

        /// <summary>Channel whose (non-closed) secret matches this presentation.</summary>
        internal static TaskChannel Resolve(string presented, out bool looksLikeChannel)
        {
            // The sntc1_ prefix alone marks a token as a channel secret. Such a token never falls
            // back to the global check in Decide.
            looksLikeChannel = presented != null
                && presented.StartsWith(SecretPrefix, StringComparison.Ordinal);
            if (!looksLikeChannel)
            {
                return null;
            }
            string h = Sha256Hex(presented);
            lock (_lk)
            {
                TaskChannel ch;
                // Returns null for an unknown hash and for a channel already flagged closed.
                return _bySecretHash.TryGetValue(h, out ch) && !ch.Closed ? ch : null;
            }
        }

        /// <summary>
        /// Integrity decision (pure): which identity a bearer may carry. The global
        /// token is accepted freely while no channel exists; once a channel exists, it
        /// is accepted ONLY from a process with no task parentage.
        /// </summary>
        internal static int Decide(string auth, Func<string, bool> isControlToken,
            Func<int> callerPid, out TaskChannel ch)
        {
            ch = null;
            if (auth == null || !auth.StartsWith("Bearer ", StringComparison.Ordinal))
            {
                return AuthNone;
            }
            // Strips the 7 characters of "Bearer "; the scheme must match exactly, including case.
            string tok = auth.Substring(7);
            bool looksLike;
            TaskChannel match = Resolve(tok, out looksLike);
            if (looksLike)
            {
                if (match == null)
                {
                    return AuthChannelClosed;
                }
                ch = match;
                return AuthChannel;
            }
            bool globalOk = false;
            try
            {
                // A throwing token check counts as a non-match.
                globalOk = isControlToken != null && isControlToken(tok);
            }
            catch
            {
                globalOk = false;
            }
            if (!globalOk)
            {
                return AuthNone;
            }
            // With no channel open, the global token is granted outright; with a missing probe it
            // is also granted. Only when both a channel and a probe exist is the caller pid
            // checked.
            if (!AnyOpen)
            {
                return AuthGlobal;
            }
            Func<int, bool> probe = IsTaskProcess;
            if (probe == null)
            {
                return AuthGlobal;
            }
            int pid = -1;
            try { pid = callerPid != null ? callerPid() : -1; } catch { pid = -1; }
            bool isTaskChild;
            try
            {
                // A pid that is missing, zero or negative, or whose lookup threw, is treated as a
                // task process, so the global token is refused. For example, a null callerPid
                // gives pid -1 and AuthGlobalFromTask.
                isTaskChild = pid <= 0 || probe(pid);
            }
            catch
            {
                // when process identity cannot be verified the global token is
                // refused — never granted by default
                isTaskChild = true;
            }
            return isTaskChild ? AuthGlobalFromTask : AuthGlobal;
        }

        /// <summary>
        /// Fixed read-only route table for a task channel. Routes not listed here stay
        /// out of reach by construction.
        /// </summary>
        public static readonly string[] Routes = new string[] {
            "GET /project_check",
            "GET /projects",
            "GET /context",
            "POST /read",
            "POST /read_batch",
            "POST /stat",
            "POST /stat_batch",
            "POST /grep_batch",
            "POST /list",
            "POST /php_symbols",
            "POST /code_map",
            "POST /file_versions",
            "POST /program"
        };

        /// <summary>
        /// Whether a request is permitted on a channel's connection, forward only:
        /// unknown or future routes are refused unless they appear in the fixed table.
        /// </summary>
        public static bool RouteAllowed(string method, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            // /mcp/ping is allowed for any method, but only as the exact path.
            if (path == "/mcp/ping")
            {
                return true;
            }
            foreach (string r in Routes)
            {
                // Each table entry is split at its space into method and path. The method is
                // compared ignoring case, and the request path only has to end with the table
                // path. So POST /mcp/read matches POST /read, while GET /read does not.
                int sp = r.IndexOf(' ');
                if (string.Equals(r.Substring(0, sp), method, StringComparison.OrdinalIgnoreCase)
                    && path.EndsWith(r.Substring(sp + 1), StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Env a spawned subtask receives: its channel secret, the endpoint port and
        /// the task-channel marker. A secret without an endpoint is unusable, so the
        /// result is null — no half channel is ever spawned.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> ChildEnv(string secret)
        {
            int port = 0;
            // A throwing or unset BridgePort counts as port 0. The default delegate returns 0, so
            // no environment is produced until a real port is supplied.
            try { port = BridgePort != null ? BridgePort() : 0; } catch { port = 0; }
            if (string.IsNullOrEmpty(secret) || port <= 0)
            {
                return null;
            }
            // Keys compare ignoring case, and the port is written with the invariant culture so it
            // stays plain digits.
            return new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { EnvPort, port.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { EnvToken, secret },
                { EnvTaskChannel, "1" }
            };
        }

        /// <summary>
        /// Read-only confirmation: project_check reports the binding that is ALREADY
        /// open for this task; answering it never touches the open task session.
        /// </summary>
        internal static string OpenProjectJson(TaskChannel c)
        {
            // ok is false, so the caller acts on nothing, while session_ok stays true. The site
            // name is escaped each of the three times it is embedded.
            return "{\"ok\":false,\"error\":\"TASK_PROJECT_ALREADY_OPEN\",\"session_ok\":true,\"actor\":\"agent\"," +
                "\"project_name\":\"" + Esc(c.SiteName) + "\"," +
                "\"reason\":\"In a Coworking task the project " + Esc(c.SiteName) +
                " is already open, read-only, with the identity of the task: there is no agent session to open. Call read_file, read_many, list_dir, grep_files, stat or code_map with project_name '" + Esc(c.SiteName) +
                "'. Your result goes back with your final answer, not with finish_session.\"}";
        }

        private static string Esc(string s)
        {
            StringBuilder sb = new StringBuilder();
            string v = s ?? "";
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // Quote and backslash get a preceding backslash. Characters below 0x20 become a
                // space rather than a JSON escape, and all other characters pass through
                // unchanged.
                if (c == '"' || c == '\\')
                {
                    sb.Append('\\').Append(c);
                }
                else if (c < 0x20)
                {
                    sb.Append(' ');
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>Test-only full reset (no production caller).</summary>
        internal static void ResetForTest()
        {
            lock (_lk)
            {
                _bySecretHash.Clear();
                _hashByTask.Clear();
            }
            // Current is thread-static, so only the calling thread's value is cleared; other
            // threads keep theirs.
            Current = null;
            IsTaskProcess = null;
        }
    }
}
