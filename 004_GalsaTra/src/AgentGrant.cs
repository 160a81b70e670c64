/* ================================================================
 * AI Assistant — agent grants.
 * ----------------------------------------------------------------
 * AgentGrant = a session-level authorization for an AI agent on one project.
 * It defines the project, the permitted actions and paths, and the expiry.
 * The cloud-minted grant id (CloudGrantId) is stored but never returned to
 * the LLM client.
 * ================================================================ */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Authorization record for one agent session on one project. IsLive tells whether the grant
    /// still counts, and Permits tells whether an action and path fall inside its scope.
    /// ToClientJson builds the only JSON the class produces, which carries just the grant id and
    /// the expiry figures. Permits does not consult IsLive or Status, so callers need both checks.
    /// </summary>
    internal sealed class AgentGrant
    {
        /// <summary>opaque session id.</summary>
        public string GrantId;

        /// <summary>salted hash of the per-session password.</summary>
        public string PasswordHash;
        /// <summary>
        /// Kept next to PasswordHash; ToClientJson writes neither of them.
        /// </summary>
        public string PasswordSalt;

        /// <summary>project this grant may touch.</summary>
        public string ProjectId;

        /// <summary>operator-entered label for this agent.</summary>
        public string AgentLabel;

        /// <summary>true = this grant may call write tools.</summary>
        public bool IsWrite;

        /// <summary>full-session grant: every action on every path is permitted (see Permits).</summary>
        public bool FullSession;

        public bool Adopted;

        /// <summary>number of light policy violations recorded for this agent.</summary>
        public int LightViolationCount;
        public int Port;
        public DateTime IssuedUtc;

        /// <summary>absolute cutoff; see IsLive.</summary>
        public DateTime ExpiresUtc;
        /// <summary>
        /// Both conditions must hold. Status must be exactly active, case included, so revoked or
        /// any other text ends the grant. The current time must also be strictly before ExpiresUtc.
        /// DateTime comparison uses ticks and ignores Kind, so ExpiresUtc has to be stored as UTC;
        /// if it is left at its default DateTime.MinValue, the grant is never live.
        /// </summary>
        public bool IsLive { get { return Status == "active" && DateTime.UtcNow < ExpiresUtc; } }

        /// <summary>true if this grant may perform the given action on the given (project-relative) path.
        /// A full-session grant is unrestricted; otherwise the paths/actions lists are enforced. Paths are matched as exact
        /// or as a '/'-bounded prefix.</summary>
        public bool Permits(string action, string relPath)
        {
            // This is checked before the action and path lists, so a full-session grant passes
            // even when both lists are empty.
            if (FullSession) return true;                       // full-session grant: no scope
            // List.Contains matches the action with case-sensitive string equality.
            if (!AllowedActions.Contains(action)) return false;
            // A permitted action with a null or empty path is allowed without consulting
            // AllowedPaths.
            if (string.IsNullOrEmpty(relPath)) return true;
            // Normalizes the request the same way as each list entry below, except for trailing
            // slashes: \docs\a.txt and /docs/a.txt both become docs/a.txt.
            string rel = relPath.Replace('\\', '/').TrimStart('/');
            List<string> segs = new List<string>();
            foreach (string s in rel.Split('/'))
            {
                if (s == "..") { if (segs.Count == 0) return false; segs.RemoveAt(segs.Count - 1); }
                else if (s != ".") segs.Add(s);
            }
            rel = string.Join("/", segs.ToArray());
            foreach (string p in AllowedPaths)
            {
                string pre = (p ?? "").Replace('\\', '/').TrimStart('/').TrimEnd('/');
                // An entry that normalizes to nothing, such as null, an empty string or a lone
                // slash, is skipped, so it never opens the whole project.
                if (pre.Length == 0) continue;
                if (rel == pre) return true;
                // The appended slash keeps matches on folder boundaries: the entry docs allows
                // docs/a.txt and docs/sub/b.txt but not docs2/a.txt.
                if (rel.StartsWith(pre + "/", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>JSON handed to the agent client: the grant id and its expiry.</summary>
        public string ToClientJson(string oneTimePassword)
        {
            // The JSON is built by hand from a fixed set of fields; CloudGrantId, the password
            // fields and the scope lists are never written.
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"grant_id\":\"").Append(Esc(GrantId)).Append("\"");
            // Uses a fixed invariant format with a literal Z and does no time zone conversion, so
            // the text is correct only when ExpiresUtc already holds UTC.
            sb.Append(",\"expires_at_utc\":\"").Append(ExpiresUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)).Append("\"");
            try
            {
                // The cast truncates toward zero, so 899.7 seconds left becomes 899. A past expiry
                // gives a negative number, which the next line clamps to 0.
                int secondsLeft = (int)(ExpiresUtc - DateTime.UtcNow).TotalSeconds;
                if (secondsLeft < 0) secondsLeft = 0;
                sb.Append(",\"expires_in_seconds\":").Append(secondsLeft);
                sb.Append(",\"note_expiry\":\"this is the time left NOW, not a hard deadline: while you keep working, every call you make (reads included) keeps the turn alive, up to 12 hours in total; 45 minutes without any call let it run out. A write past expiry fails - then call open_project again for a fresh grant_id, it never blocks.\"");
            }
            catch { }
            // Appended outside the try, so the object is always closed, even when the countdown
            // fields are left out.
            sb.Append("}");
            return sb.ToString();
        }

        /// <summary>
        /// Escapes backslashes before quotes, because the reverse order would double the backslash
        /// just added in front of each quote. A quote becomes a backslash followed by the quote,
        /// and null or empty input yields an empty string.
        /// </summary>
        private static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>Username the human typed in the form (display only).</summary>
        public string Username = "agent";

        /// <summary>Operation chosen in the form: read | write | replicate.</summary>
        public string Operation = "read";

        /// <summary>Agent's task note from the form.</summary>
        public string Objective = "";

        /// <summary>cloud-minted session grant id. Stored locally; NEVER returned to the LLM client.</summary>
        public string CloudGrantId = "";

        /// <summary>the project id the cloud resolved for this GalsaTra project.</summary>
        public string CanonicalProjectId = "";

        /// <summary>display-only account shown in the row caption.</summary>
        public string OwnerUserId = "";
        /// <summary>
        /// Defaults to the loopback address and is paired with Port.
        /// </summary>
        public string Host = "127.0.0.1";
        /// <summary>
        /// Both lists start empty, so a grant that is not FullSession permits nothing until they
        /// are filled.
        /// </summary>
        public List<string> AllowedPaths = new List<string>();
        public List<string> AllowedActions = new List<string>();
        /// <summary>project-relative path -> content hash at open.</summary>
        public Dictionary<string, string> BaselineHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 900 seconds is 15 minutes.
        /// </summary>
        public int TtlSeconds = 900;
        public int MaxFiles = 500;
        /// <summary>
        /// 50 × 1024 × 1024 = 52,428,800 bytes; the L suffix makes the product a long.
        /// </summary>
        public long MaxUploadBytes = 50L * 1024 * 1024;
        /// <summary>'active' | 'revoked'.</summary>
        public string Status = "active";
        public string RevokeReason = "";

        /// <summary>the agent's own wrap-up line.</summary>
        public string EndSummary = "";

        /// <summary>
        /// Stays DateTime.MinValue until it is set.
        /// </summary>
        public DateTime EndedUtc = DateTime.MinValue;

        /// <summary>when the client last read this grant.</summary>
        public DateTime LastAgentTouchUtc = DateTime.UtcNow;
    }
}
