/*
 * Turns a project reference into its canonical prj_ id when some known source can supply one, and
 * counts each time a non-empty reference must cross uncanonical. Canonical tries the reference
 * itself, the grant, the cached membership, the authority index and a local provider, in that
 * order. Wire and ForAccount build on Canonical, and HeartbeatJsonFields exposes the counter. The
 * counter is a process-wide long updated through Interlocked, and ResetForTest clears it along
 * with the last seen reference and the provider.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// Wire-reference discipline for the AGENT plane. A project that exists on the
    /// computer as content must be answerable by its canonical project_id on the agent
    /// wire whenever one is known.
    ///
    /// Every crossing that still emits a human site name for a responder-project
    /// boundary goes through Wire(); a non-canonical boundary is COUNTED (heartbeat
    /// field legacy_site_name_refs) so a regression is observable, never silent.
    /// </summary>
    internal static class ProjectRef
    {
        // process counter: how often a boundary could only carry a site name
        private static long _legacySiteNameRefs;
        /// <summary>
        /// Set by Wire on each uncanonical crossing and read only for diagnostics.
        /// </summary>
        private static string _lastLegacy = "";

        /// <summary>Boundaries that crossed with a non-canonical project reference.</summary>
        internal static long LegacySiteNameRefs
        {
            get { return Interlocked.Read(ref _legacySiteNameRefs); }
        }

        /// <summary>The last non-canonical reference seen (diagnostics only).</summary>
        internal static string LastLegacyRef
        {
            get { return _lastLegacy ?? ""; }
        }

        /// <summary>True for a canonical ID (prj_ prefix, ADR 0082).</summary>
        internal static bool IsCanonical(string r)
        {
            // Only the prj_ prefix is checked, case-sensitively, so "PRJ_x" and the empty string
            // are not canonical.
            return !string.IsNullOrEmpty(r) && r.StartsWith("prj_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Canonical ID for a site name or a cached reference, or "" when nothing canonical
        /// is known yet. Canonical input passes through; otherwise the sources are tried in
        /// order: the grant's canonical project id, the loaded membership, the authority
        /// index, and finally the local identity provider. A source that cannot know
        /// returns "" rather than inventing an identity.
        /// </summary>
        internal static string Canonical(string siteOrRef, AgentGrant g = null)
        {
            if (IsCanonical(siteOrRef))
            {
                return siteOrRef;
            }
            try
            {
                // The grant's id wins over the given reference and is consulted even when that
                // reference is empty. Each source sits in its own try, so a throwing source falls
                // through to the next one.
                if (g != null && IsCanonical(g.CanonicalProjectId))
                {
                    return g.CanonicalProjectId;
                }
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(siteOrRef))
            {
                return "";
            }
            try
            {
                // Uses only the cached membership list, or the task channel's entry, and never
                // triggers a fetch. The answer therefore depends on an earlier TryGet having
                // filled the cache.
                MembershipEntry m = ProjectMembership.FindCached(siteOrRef);
                if (m != null && IsCanonical(m.ProjectId))
                {
                    return m.ProjectId;
                }
            }
            catch
            {
            }
            try
            {
                string idx = ProjectAuthorityIndex.CanonicalProjectId(siteOrRef);
                if (IsCanonical(idx))
                {
                    return idx;
                }
            }
            catch
            {
            }
            // Local-first: a designation this computer already binds answers prj_
            // without the vendor list.
            try
            {
                Func<string, string> lp = LocalPidProvider;
                if (lp != null)
                {
                    string lpId = lp(siteOrRef);
                    if (IsCanonical(lpId))
                    {
                        return lpId;
                    }
                }
            }
            catch
            {
            }
            return "";
        }

        internal static string Wire(string siteOrRef, AgentGrant g = null)
        {
            string c = Canonical(siteOrRef, g);
            if (c != "")
            {
                return c;
            }
            if (string.IsNullOrEmpty(siteOrRef))
            {
                return siteOrRef ?? "";
            }
            // Reached only for a non-empty reference that no source could make canonical. It is
            // counted, remembered and passed through unchanged. Empty input is neither counted nor
            // altered, and null becomes "".
            Interlocked.Increment(ref _legacySiteNameRefs);
            _lastLegacy = siteOrRef;
            return siteOrRef;
        }

        /// <summary>
        /// Account key: the canonical ID of the given reference (when canonical) or of
        /// the site; otherwise the given value unless it is a bare 16-hex string.
        /// </summary>
        internal static string ForAccount(string site, string given = null)
        {
            // A canonical given value wins and passes straight through Canonical. Otherwise the
            // site is resolved, and the given value plays no part in resolution.
            string c = Canonical(!string.IsNullOrEmpty(given) && IsCanonical(given) ? given : site, null);
            if (c != "")
            {
                return c;
            }
            // A given value that is not a bare 16-hex string passes through
            if (!string.IsNullOrEmpty(given) && !Regex.IsMatch(given, "^[0-9a-f]{16}$"))
            {
                return given;
            }
            // Nothing usable: EMPTY, so the vendor fails closed instead of opening a
            // wrong-project grant.
            return "";
        }

        /// <summary>JSON fragment every heartbeat appends (fail-loud count visible vendor-side).</summary>
        internal static string HeartbeatJsonFields()
        {
            // Returns a bare member with no braces or commas; the caller places it inside its own
            // heartbeat object.
            return "\"legacy_site_name_refs\":" + LegacySiteNameRefs;
        }

        /// <summary>Test seam: resets every process counter and cache.</summary>
        internal static void ResetForTest()
        {
            Interlocked.Exchange(ref _legacySiteNameRefs, 0);
            _lastLegacy = "";
            LocalPidProvider = null;
        }

        /// <summary>
        /// Local-identity provider for Canonical's last resolution source: maps a site
        /// designation to the project_id this computer already binds. Null → skipped.
        /// </summary>
        internal static Func<string, string> LocalPidProvider;
    }
}
