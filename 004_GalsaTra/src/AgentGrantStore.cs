/*
 * The process-wide store of agent grants (AgentGrant), keyed by grant id. Grants enter through
 * RecreateFromPersisted (a saved grant whose cloud session still answers, or an adopted server
 * session); the store refuses a new grant once MaxLiveGrants are live. Revoke, Finish and
 * SweepExpired end grants without removing them, so a later call can still say why a grant ended;
 * ended grants are dropped EndedKeepHours after they ended. Lookups return the stored instances.
 * ValidatePassword finds the live grant whose salted password hash matches, comparing in constant
 * time; a grant with no password never matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    internal static class AgentGrantStore
    {
        internal const int MaxLiveGrants = 64;
        internal const double EndedKeepHours = 12d;

        private static readonly object _lk = new object();
        private static readonly Dictionary<string, AgentGrant> _byId = new Dictionary<string, AgentGrant>(StringComparer.Ordinal);

        /// <summary>The grant stored under this id, live or not; null when unknown.</summary>
        internal static AgentGrant Get(string grantId)
        {
            if (string.IsNullOrEmpty(grantId)) return null;
            lock (_lk) { AgentGrant g; return _byId.TryGetValue(grantId, out g) ? g : null; }
        }

        /// <summary>A live grant on this project (project ids compare without case), or null.</summary>
        internal static AgentGrant GetLiveGrantForProject(string projectId)
        {
            if (string.IsNullOrEmpty(projectId)) return null;
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                    if (g.IsLive && string.Equals(g.ProjectId, projectId, StringComparison.OrdinalIgnoreCase)) return g;
            }
            return null;
        }

        /// <summary>
        /// Builds and stores an active grant from saved or server-listed fields. The expiry is
        /// expiresAtUtc when it parses, else now plus ttlSeconds. Returns null for a missing id or
        /// project, or when MaxLiveGrants other grants are already live.
        /// </summary>
        internal static AgentGrant RecreateFromPersisted(string grantId, string cloudGrantId, string projectId, string agentLabel,
            string operation, string objective, string ownerUserId, bool isWrite, bool fullSession,
            List<string> allowedPaths, List<string> allowedActions, int ttlSeconds, int maxFiles, long maxUploadBytes,
            string expiresAtUtc)
        {
            if (string.IsNullOrEmpty(grantId) || string.IsNullOrEmpty(projectId)) return null;
            DateTime now = DateTime.UtcNow;
            DateTime exp;
            if (string.IsNullOrEmpty(expiresAtUtc) || !DateTime.TryParse(expiresAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out exp))
                exp = now.AddSeconds(ttlSeconds > 0 ? ttlSeconds : 900);
            var g = new AgentGrant
            {
                GrantId = grantId, CloudGrantId = cloudGrantId ?? "", ProjectId = projectId,
                AgentLabel = string.IsNullOrEmpty(agentLabel) ? "agent" : agentLabel,
                Operation = string.IsNullOrEmpty(operation) ? "read" : operation, Objective = objective ?? "",
                OwnerUserId = ownerUserId ?? "", IsWrite = isWrite, FullSession = fullSession,
                AllowedPaths = allowedPaths != null ? new List<string>(allowedPaths) : new List<string>(),
                AllowedActions = allowedActions != null ? new List<string>(allowedActions) : new List<string>(),
                IssuedUtc = now, ExpiresUtc = DateTime.SpecifyKind(exp, DateTimeKind.Utc), LastAgentTouchUtc = now,
                Status = "active",
            };
            if (ttlSeconds > 0) g.TtlSeconds = ttlSeconds;
            if (maxFiles > 0) g.MaxFiles = maxFiles;
            if (maxUploadBytes > 0) g.MaxUploadBytes = maxUploadBytes;
            lock (_lk)
            {
                DropOldEnded(now);
                int live = 0;
                foreach (var kv in _byId) if (kv.Value.IsLive && kv.Key != grantId) live++;
                if (live >= MaxLiveGrants) return null;
                _byId[grantId] = g;
            }
            return g;
        }

        /// <summary>Ends a grant as revoked with the reason; unknown ids are ignored.</summary>
        internal static void Revoke(string grantId, string reason)
        {
            End(grantId, "revoked", reason, null);
        }

        /// <summary>Ends a grant as completed; summary is the agent's wrap-up (or the cause).</summary>
        internal static void Finish(string grantId, string summary)
        {
            End(grantId, "completed", null, summary);
        }

        /// <summary>Revokes every live grant with the reason and returns their ids.</summary>
        internal static List<string> RevokeAllLive(string reason)
        {
            var ids = new List<string>();
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                    if (g.IsLive) { ids.Add(g.GrantId); Mark(g, "revoked", reason, null); }
            }
            return ids;
        }

        /// <summary>Live grants that carry a cloud session id (copies of the list, not of the grants).</summary>
        internal static List<AgentGrant> SnapshotLiveCloudGrants()
        {
            var list = new List<AgentGrant>();
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                    if (g.IsLive && !string.IsNullOrEmpty(g.CloudGrantId)) list.Add(g);
            }
            return list;
        }

        /// <summary>The distinct project ids of the live grants.</summary>
        internal static List<string> SnapshotLiveProjectIds()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                    if (g.IsLive && !string.IsNullOrEmpty(g.ProjectId) && seen.Add(g.ProjectId)) list.Add(g.ProjectId);
            }
            return list;
        }

        /// <summary>
        /// Marks active grants past their expiry as expired and drops grants that ended more than
        /// EndedKeepHours ago.
        /// </summary>
        internal static void SweepExpired()
        {
            DateTime now = DateTime.UtcNow;
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                    if (g.Status == "active" && now >= g.ExpiresUtc) { g.Status = "expired"; g.EndedUtc = g.ExpiresUtc; }
                DropOldEnded(now);
            }
        }

        /// <summary>The live grant whose one-time password this is, or null.</summary>
        internal static AgentGrant ValidatePassword(string password)
        {
            if (string.IsNullOrEmpty(password)) return null;
            lock (_lk)
            {
                foreach (var g in _byId.Values)
                {
                    if (!g.IsLive || string.IsNullOrEmpty(g.PasswordHash) || g.PasswordSalt == null) continue;
                    byte[] want = Encoding.ASCII.GetBytes(g.PasswordHash.ToLowerInvariant());
                    byte[] got = Encoding.ASCII.GetBytes(HashPassword(g.PasswordSalt, password));
                    if (CryptographicOperations.FixedTimeEquals(want, got)) return g;
                }
            }
            return null;
        }

        /// <summary>Lower-case hex SHA-256 of the salt followed by the password, both UTF-8.</summary>
        internal static string HashPassword(string salt, string password)
        {
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes((salt ?? "") + (password ?? "")));
            return Convert.ToHexString(h).ToLowerInvariant();
        }

        private static void End(string grantId, string status, string reason, string summary)
        {
            if (string.IsNullOrEmpty(grantId)) return;
            lock (_lk) { AgentGrant g; if (_byId.TryGetValue(grantId, out g)) Mark(g, status, reason, summary); }
        }

        private static void Mark(AgentGrant g, string status, string reason, string summary)
        {
            g.Status = status;
            if (reason != null) g.RevokeReason = reason;
            if (summary != null) g.EndSummary = summary;
            g.EndedUtc = DateTime.UtcNow;
        }

        // Callers hold _lk.
        private static void DropOldEnded(DateTime now)
        {
            List<string> drop = null;
            foreach (var kv in _byId)
            {
                var g = kv.Value;
                if (g.IsLive || g.Status == "active") continue;
                DateTime ended = g.EndedUtc != DateTime.MinValue ? g.EndedUtc : g.ExpiresUtc;
                if ((now - ended).TotalHours > EndedKeepHours) (drop ?? (drop = new List<string>())).Add(kv.Key);
            }
            if (drop != null) foreach (var k in drop) _byId.Remove(k);
        }
    }
}
