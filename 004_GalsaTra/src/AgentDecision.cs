/*
 * Holds plain data for the answers given to agent hooks: a decision with verdict, severity, code,
 * reason and hint, and a snapshot of a project's local sync state. AgentProjectState.Build reads
 * mode and phase from SSM and folds them into one InRecovery flag; BuildServerOnly gives a state
 * with no local folder and no recovery.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace GalsaTra
{
    // Pure decision logic for the agent hook answers; no I/O, no Process.Exit.
    internal sealed class AgentDecision
    {
        public AgentVerdict Verdict;
        public AgentSeverity Severity;
        public string Code = "";      // e.g. LOCAL_WRITE_BLOCKED, CLOUD_UNREACHABLE
        public string Reason = "";    // short, shown to the agent
        public string Hint = "";      // concrete next step: how to do what you meant
        public bool BestEffort = false; // true when the answer could not be fully determined (e.g. cloud unreachable)

        /// <summary>
        /// Warn still lets the agent go ahead; only the other verdicts stop it.
        /// </summary>
        public bool Proceed { get { return Verdict == AgentVerdict.Allow || Verdict == AgentVerdict.Warn; } }

        /// <summary>
        /// Verdict and Severity keep their default enum values and the texts stay empty.
        /// </summary>
        internal static AgentDecision OkAllow() { return new AgentDecision(); }

        internal static AgentDecision Make(AgentVerdict v, AgentSeverity s, string code, string reason, string hint)
        {
            return new AgentDecision { Verdict = v, Severity = s, Code = code, Reason = reason, Hint = hint };
        }
    }

    // What is known about a project without doing the cloud read: derived from
    // local sync state. Pure data.
    internal sealed class AgentProjectState
    {
        public bool InRecovery = false;
        public List<string> ExcludePaths;  // null = folder does not participate in the sync
        public string Site = "";
        public string SyncDir = "";
        public bool CloudReachable = true;

        internal static AgentProjectState Build(string site, string localFolder, bool cloudReachable, List<string> excludePaths)
        {
            var state = new AgentProjectState { Site = site ?? "", CloudReachable = cloudReachable, ExcludePaths = excludePaths };
            if (!String.IsNullOrEmpty(localFolder))
            {
                // SyncDir is the .sync subfolder of the local folder; it stays empty when no
                // folder is given.
                try { state.SyncDir = Path.Combine(localFolder, ".sync"); } catch { }
            }
            try
            {
                SyncMode mode = SSM.Mode(site ?? "");
                SyncPhase phase = SSM.Phase(site ?? "");
                // Any of two modes or three phases marks recovery; if SSM throws, InRecovery stays
                // false and the state is still returned.
                state.InRecovery = (mode == SyncMode.Recovery || mode == SyncMode.ReadOnlySafe ||
                                    phase == SyncPhase.Recovering || phase == SyncPhase.Blocked || phase == SyncPhase.Degraded);
            }
            catch { }
            return state;
        }

        // Server-only state: cloud treated as reachable, no sync dir, no recovery.
        internal static AgentProjectState BuildServerOnly(string site)
        {
            // ExcludePaths is null here, which by the field's rule means the folder does not take
            // part in the sync.
            return new AgentProjectState { Site = site ?? "", CloudReachable = true, ExcludePaths = null, SyncDir = "", InRecovery = false };
        }
    }

}
