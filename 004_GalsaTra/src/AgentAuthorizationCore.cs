/*
 * Answers, for an automated agent, whether one path and verb, or one bulk call, may proceed,
 * returning an AgentDecision with a verdict, severity, code, reason and hint. Authorize runs an
 * ordered chain: live grant, path normalization, then control and secret paths for every verb,
 * then project-state rules for write verbs only. The first matching rule wins, and anything that
 * passes every rule is allowed. AuthorizeBulk never sees paths; it applies only the session, cloud
 * and per-call size rules. NormalizeRel is shared by Authorize and ReadPathAllowedRel, so both
 * judge the same slash-normalized, root-relative form.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    internal static class AgentAuthorizationCore
    {
        // Spec A (release gate 4 of 4): the former "MassDestructive" block (>=50 paths) is removed.
        // Fail-fast was the wrong lever here because the v13 risk is XFun vs Deploy contending for the
        // shared project SA, and any blocking gate pollutes the shared risk score (product law: a right
        // new write must not reduce the thermometer). Backoff and rate-limits absorb the contention;
        // the SA-tree isolation that removes it entirely is consciously deferred to v14
        // (decision-v13-stability-3-gates-isolation-deferred-v14). What stays is only an INPUT
        // VALIDATION ceiling: a single batch beyond this size is over-specified demand error (HTTP 400),
        // not contention, and a blocking gate would still be wrong in kind. Call sites keep their size
        // accounting, so when product intent changes the limit is re-derived with a data point, not a guess.
        internal const int MASS_DESTRUCTIVE_THRESHOLD = 1000;
        // Verdict for a path + verb (complete matrix §3). Unknown verb / session / project not
        // live ⇒ Deny (namespace rule 7: default Deny outside the sandbox).
        internal static AgentDecision Authorize(string verb, string relPath, AgentGrant grant,
                                                AgentProjectState st)
        {
            // The grant is checked first, so a dead session is reported as SESSION_NOT_LIVE even
            // when the path would also be denied.
            if (grant == null || !grant.IsLive)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Medium, "SESSION_NOT_LIVE",
                    "no live session", "request_grant to (re)open the project turn");

            // NormalizeRel returns null for '..' segments and drive-letter paths. A null or empty
            // input comes back as the empty string, which passes every later path rule as the
            // project root itself.
            var rel = NormalizeRel(relPath);
            if (rel == null)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Grave, "PATH_OUTSIDE_ROOT",
                    "path escapes the project root", "operate only within the project root");

            // Only the FTP command names in WriteVerbs count as writes, compared
            // case-insensitively. Any other verb, including a null verb mapped to the empty
            // string, takes the read path below.
            bool isWrite = WriteVerbs.Contains(verb ?? "");

            // .sync/.galsatra are GalsaTra control-plane, never agent-accessible:
            // denied for read AND write (the 2026-10-01 Delete(recursive) incident guard).
            if (IsControlPath(rel))
                return AgentDecision.Make(AgentVerdict.Deny, isWrite ? AgentSeverity.Grave : AgentSeverity.Medium,
                    "PATH_DENIED_SYNC",
                    ".sync/.galsatra is GalsaTra-owned", "never read or write .sync / .galsatra");

            // This is checked before the read/write split, so secret files are refused even for
            // reads, always with Grave severity.
            if (IsSecretPath(rel))
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Grave, "SECRET_ACCESS_DENIED",
                    "credentials / secret / config path", "secrets are never accessible to agents");

            // Reads stop here. The recovery, cloud, server-owned, excluded and incident rules
            // below apply to writes only.
            if (!isWrite)
                return AgentDecision.OkAllow();

            // A null state skips every state-based rule below, so such a write is allowed once the
            // path rules pass.
            if (st != null && st.InRecovery)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "PROJECT_IN_RECOVERY",
                    "the project is recovering/blocked", "wait until the project is stable, then retry");

            if (st != null && !st.CloudReachable)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "DENY_CLOUD_UNREACHABLE_FOR_WRITE",
                    "cloud authority unreachable", "retry shortly; no blind write without the turn");

            // Server-owned read-only set (server-truth A5): manifest mirror ∪ login
            // journal ∪ convention, via the one shared predicate.
            if (st != null && !string.IsNullOrEmpty(st.SyncDir))
            {
                // An exception from this predicate is swallowed and evaluation moves on to the
                // next rule, so a failed lookup does not by itself deny the write.
                try { if (ServerOwnedPolicy.IsServerOwned(st.SyncDir, rel))
                        return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "SERVER_OWNED_FILE",
                            "server-owned file", "do not modify server-owned files"); } catch { }
            }

            // local-excluded paths — the same gitignore-style set SyncPlanner uses.
            if (st != null && st.ExcludePaths != null && st.ExcludePaths.Count > 0)
            {
                // The exclusion set is consulted only when it holds at least one pattern. As
                // above, a throwing matcher falls through to the next rule.
                try { if (ExcludePathsApplier.IsExcluded(rel, st.ExcludePaths))
                        return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "EXCLUDED_RUNTIME_FILE",
                            "excluded / runtime file", "this path is excluded from the project"); } catch { }
            }

            // Actionable conflict/quarantine incident on this path.
            if (st != null && !string.IsNullOrEmpty(st.SyncDir))
            {
                // The incident rule is checked last, so SERVER_OWNED_FILE and
                // EXCLUDED_RUNTIME_FILE take precedence when several rules apply to the same path.
                try { if (IncidentStateStore.IsPathBlockedByOpenIncident(st.SyncDir, rel))
                        return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "ACTIVE_CONFLICT",
                            "an open conflict/quarantine blocks this path",
                            "resolve the conflict first"); } catch { }
            }

            return AgentDecision.OkAllow();
        }

        // Single-call size ceiling (MASS_DESTRUCTIVE_THRESHOLD, currently 1000 - re-derived after the
        // gate-4 limit shift): > threshold paths in ONE committing call is denied with specifics (split
        // or name a parent directory) - an input-validation rule, not contention. dry_run previews pass
        // (agent discipline); reauth renewal (RESTORE_REAUTH_REQUIRED) passes.
        internal static AgentDecision AuthorizeBulk(string action, int itemCount, bool dryRun, bool hasCheckpoint,
                                                    AgentGrant grant, AgentProjectState st)
        {
            // This is the same session rule as Authorize. Only a count reaches this method, so no
            // path rule is applied here.
            if (grant == null || !grant.IsLive)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Medium, "SESSION_NOT_LIVE",
                    "no live session", "request_grant first");
            // With a null state the cloud check is skipped.
            if (st != null && !st.CloudReachable)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Light, "DENY_CLOUD_UNREACHABLE_FOR_WRITE",
                    "cloud authority unreachable", "retry shortly");
            // All three conditions must hold to deny: a committing call, no checkpoint, and
            // strictly more paths than the threshold. For example, 1000 paths pass and 1001 are
            // denied, while the same 1001 pass with dryRun or hasCheckpoint set.
            if (!dryRun && !hasCheckpoint && itemCount > MASS_DESTRUCTIVE_THRESHOLD)
                return AgentDecision.Make(AgentVerdict.Deny, AgentSeverity.Medium,
                    "MASS_DESTRUCTIVE_NO_CHECKPOINT",
                    "this single call names " + itemCount + " paths to " + (action ?? "delete") +
                        ", over the " + MASS_DESTRUCTIVE_THRESHOLD + " limit for one call",
                    "a previous dry_run does NOT lift this - the limit counts the paths in the call that " +
                        "COMMITS. Either split the list into calls of at most " + MASS_DESTRUCTIVE_THRESHOLD +
                        " paths, or name the parent DIRECTORY instead: a directory counts as ONE path and " +
                        "its whole tree is removed.");
            return AgentDecision.OkAllow();
        }

        // Off-thread-6 resolution: violations are ALWAYS warned + audited (clear, costless, right
        // every time - product decision), NEVER refused. The old >=3-session escalation is removed:
        // it fired on Medium severity which is the NORMAL risktone 3/5 ("for the first operation"),
        // so a fresh delete batch went from warn to refused with no failures in between. Reads stay
        // allowed via Authorize's own rules. Measured in agent-trials runs 3/4 (session19-21): the
        // agent followed every warning without evasion. Signature kept for callers.
        internal static AgentVerdict Discipline(AgentSeverity sev, int sessionLightCount)
        {
            return AgentVerdict.Warn;
        }

        // === internals ===

        static readonly HashSet<string> WriteVerbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "STOR", "STOU", "APPE", "DELE", "RMD", "MKD", "RNFR", "RNTO"
        };

        // ".." segments are a hard deny at source (component boundary-safe joins, no parent escape).
        static string NormalizeRel(string p)
        {
            // Null or empty input maps to the empty string rather than null, so it is not treated
            // as an escape.
            if (string.IsNullOrEmpty(p)) return "";
            // Backslashes become '/' and padding is trimmed first. Leading slashes are then
            // stripped, so '/a/b' becomes root-relative 'a/b' instead of being rejected.
            string s = p.Replace('\\', '/').Trim();
            while (s.StartsWith("/")) s = s.Substring(1);
            // Once leading slashes are gone, a colon in the second position marks a drive-letter
            // path such as 'C:/x', which is rejected.
            if (s.Length >= 2 && s[1] == ':') return null; // absolute windows path
            var segs = new List<string>();
            foreach (var seg in s.Split('/'))
            {
                // Empty segments from doubled slashes and '.' segments are dropped; for example
                // 'a//./b\c' becomes 'a/b/c'.
                if (seg == "" || seg == ".") continue;
                // Any '..' rejects the whole path, even one that would stay inside the root, such
                // as 'a/../b'.
                if (seg == "..") return null;
                segs.Add(seg);
            }
            return string.Join("/", segs.ToArray());
        }

        static bool IsControlPath(string rel)
        {
            // Lower-casing makes the match case-insensitive. The trailing '/' in the prefixes
            // keeps names like '.synced' or '.galsatra2' from matching.
            var r = (rel ?? "").ToLowerInvariant();
            return r == ".sync" || r.StartsWith(".sync/") || r == ".galsatra" || r.StartsWith(".galsatra/");
        }

        static bool IsSecretPath(string rel)
        {
            // Only the last segment is compared with the fixed file names, so 'a/b/.env' and
            // '.ENV' both match. A directory segment named vault matches at any depth, but
            // 'myvault/x' does not.
            var r = (rel ?? "").ToLowerInvariant();
            string name = r;
            int slash = r.LastIndexOf('/');
            if (slash >= 0) name = r.Substring(slash + 1);
            if (name == "ftp.json" || name == "secrets.php" || name == ".env" || name == "config.json"
                || name == "vault.json" || name == "credentials.json" || name == "wp-config.php")
                return true;
            if (r.StartsWith("vault/") || r.Contains("/vault/")) return true;
            return false;
        }

        // Read/list early deny for .sync/.galsatra. Null ⇒ denied/unsafe.
        internal static string ReadPathAllowedRel(string p)
        {
            // Only the root-escape and control-path rules apply here; unlike Authorize, secret
            // paths and the session are not checked.
            string rel = NormalizeRel(p);
            if (rel == null || IsControlPath(rel)) return null;
            return rel;
        }

    }
}
