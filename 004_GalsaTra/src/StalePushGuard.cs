/*
 * Decides whether one file may be pushed by gathering three hashes. The local base hash comes from
 * the alignment tracker, and the current local and remote hashes come from callbacks supplied by
 * the caller. These go to AlignmentDecisionEngine.Decide, and its PushAllowed and
 * ServerWinsAutomatic flags are mapped onto the guard's own state names. Before any hashing, bad
 * input or a snapshot whose stored state is PROJECT_STALE blocks the push outright.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    public static class StalePushGuard
    {
        public delegate string LocalHashComputeFn(string relativePath);
        public delegate string RemoteHashProbeFn(string relativePath);

        public static GuardResult Check(string projectFolder, string relativePath,
                                        DateTime nowUtc,
                                        RemoteHashProbeFn probeFn,
                                        LocalHashComputeFn localFn)
        {
            GuardResult r = new GuardResult();
            // Invalid input blocks the push instead of throwing, so a caller that leaves out a
            // callback never gets SAFE_TO_PUSH.
            if (string.IsNullOrEmpty(relativePath) || probeFn == null || localFn == null)
            {
                r.State = "PUSH_BLOCKED_REVIEW_REQUIRED";
                r.ReasonCode = "guard_invalid_input";
                r.PushAllowed = false;
                return r;
            }

            WorkstationFreshness.FreshnessSnapshot snap = WorkstationFreshness.Load(projectFolder);
            // Only the stored FreshnessState is read; it is not recomputed from timestamps. A
            // missing snapshot does not block the push.
            if (snap != null && snap.FreshnessState == "PROJECT_STALE")
            {
                r.State = "PUSH_BLOCKED_REVIEW_REQUIRED";
                r.ReasonCode = "push_blocked_stale_local";
                r.Detail = "project_stale";
                r.PushAllowed = false;
                return r;
            }

            List<FileAlignmentTracker.Entry> entries = FileAlignmentTracker.Load(projectFolder);
            FileAlignmentTracker.Entry entry = FileAlignmentTracker.GetEntry(entries, relativePath);
            // A file with no tracker row, or a tracker whose header did not load, has an empty
            // base hash.
            string baseHash = entry != null ? entry.LastLocalBaseHash : "";
            string localHash = "";
            // A callback that throws or returns null leaves its hash empty instead of failing the
            // check.
            try { localHash = localFn(relativePath) ?? ""; } catch { }
            string remoteHash = "";
            try { remoteHash = probeFn(relativePath) ?? ""; } catch { }

            AlignmentDecisionEngine.DecisionInput input = new AlignmentDecisionEngine.DecisionInput
            {
                BaseHash = baseHash,
                LocalHash = localHash,
                RemoteHash = remoteHash,
                LastWriterWorkstationId = entry != null ? entry.LastWriterWorkstationId : "",
                ThisWorkstationId = ""
            };

            AlignmentDecisionEngine.DecisionResult engineResult =
                AlignmentDecisionEngine.Decide(input);

            r.State = engineResult.State;
            r.ReasonCode = engineResult.ReasonCode;
            // For example, this reads base=ab local=ab remote=cd, and an empty hash shows as
            // nothing after its equals sign.
            r.Detail = "base=" + baseHash + " local=" + localHash + " remote=" + remoteHash;
            r.LastWriterWorkstationName = entry != null ? entry.LastWriterWorkstationName : "";
            r.PushAllowed = engineResult.PushAllowed;
            r.ServerWinsAutomatic = engineResult.ServerWinsAutomatic;

            // Server-wins takes precedence over PushAllowed. Its state and reason replace the
            // engine's, while PushAllowed keeps the engine's value.
            if (engineResult.ServerWinsAutomatic)
            {
                r.State = "REMOTE_CHANGED_BY_OTHER_WORKSTATION";
                r.ReasonCode = "server_wins_automatic_local_clean";
                return r;
            }
            // Otherwise, PushAllowed alone picks the state. The engine's own State is replaced,
            // but its ReasonCode is kept.
            if (!engineResult.PushAllowed)
            {
                r.State = "PUSH_BLOCKED_REVIEW_REQUIRED";
            }
            else
            {
                r.State = "SAFE_TO_PUSH";
            }
            return r;
        }

        /// <summary>
        /// PushAllowed is the flag to act on. State is a label derived from it or from
        /// ServerWinsAutomatic.
        /// </summary>
        public sealed class GuardResult
        {
            public string State;
            public string ReasonCode;
            public string Detail;
            public string LastWriterWorkstationName;
            public bool PushAllowed;
            public bool ServerWinsAutomatic;
        }
    }
}
