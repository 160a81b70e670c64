/*
 * Classifies a file by comparing its base, local and remote hashes, ignoring case, and says
 * whether a push is allowed. Decide builds a fresh DecisionResult from one DecisionInput and
 * returns on the first rule that matches, so the order of the checks matters. Null hashes become
 * empty strings, and an empty base means no known baseline. PushAllowed is true only for
 * SAFE_TO_PUSH results. The remote-only change sets ServerWinsAutomatic so the caller can take the
 * server copy without asking.
 */
using System;
using System.Text.Json;

namespace GalsaTra
{
    /// <summary>
    /// Tri-checksum server_wins algorithm.
    ///
    /// Decide lo stato di un file da tre hash (base, locale, remoto):
    ///   - SAFE_TO_PUSH                  base==local==remote (no-op idempotente),
    ///                                   solo il locale e' cambiato, stessa
    ///                                   modifica su entrambi, o file nuovo
    ///                                   non ancora sul server
    ///   - REMOTE_CHANGED_BY_OTHER_WORKSTATION
    ///                                   base==local, base!=remote -> server_wins
    ///   - LOCAL_REMOTE_DIVERGED         entrambi cambiati in modo diverso
    ///   - FILE_STALE_LOCAL              nessuna base conosciuta o input nullo
    /// </summary>
    public static class AlignmentDecisionEngine
    {
        // ---- Canonical operational states ----
        public const string READY_TO_WORK                       = "READY_TO_WORK";
        public const string PROJECT_STALE                       = "PROJECT_STALE";
        public const string FILE_STALE_LOCAL                    = "FILE_STALE_LOCAL";
        public const string REMOTE_CHANGED_BY_OTHER_WORKSTATION = "REMOTE_CHANGED_BY_OTHER_WORKSTATION";
        public const string LOCAL_REMOTE_DIVERGED               = "LOCAL_REMOTE_DIVERGED";
        public const string PUSH_BLOCKED_REVIEW_REQUIRED        = "PUSH_BLOCKED_REVIEW_REQUIRED";
        public const string SAFE_TO_PUSH                        = "SAFE_TO_PUSH";

        public const string SERVER_WINS_AUTOMATIC_REASON
            = "server_wins_automatic_local_clean";

        public static DecisionResult Decide(DecisionInput input)
        {
            DecisionResult r = new DecisionResult();
            // A null input is treated as stale and never allows a push.
            if (input == null) { r.State = FILE_STALE_LOCAL; r.ReasonCode = "null_input"; r.PushAllowed = false; return r; }

            string baseHash   = input.BaseHash   ?? "";
            string localHash  = input.LocalHash  ?? "";
            string remoteHash = input.RemoteHash ?? "";

            // An empty base means no earlier successful sync is known to compare with.
            bool baseAbsent = string.IsNullOrEmpty(baseHash); // sconosciuto/no-baseline

            if (baseAbsent) {
                // Without a base, a push is allowed only for a local file that the server does not
                // have. Any remote hash, or an empty local hash, gives FILE_STALE_LOCAL.
                if (string.IsNullOrEmpty(remoteHash) && !string.IsNullOrEmpty(localHash)) {
                    // nuovo file locale, non ancora su server
                    r.State = SAFE_TO_PUSH; r.ReasonCode = "new_file_no_remote"; r.PushAllowed = true; return r;
                }
                r.State = FILE_STALE_LOCAL; r.ReasonCode = "no_baseline"; r.PushAllowed = false; return r;
            }

            // Trace: base "AB", local "ab", remote "cd" gives localChanged false and serverTouched
            // true, which leads to REMOTE_CHANGED_BY_OTHER_WORKSTATION below.
            bool localChanged  = !string.Equals(localHash,  baseHash,   StringComparison.OrdinalIgnoreCase);
            bool serverTouched = !string.Equals(remoteHash, baseHash,   StringComparison.OrdinalIgnoreCase);
            bool localEqRemote =  string.Equals(localHash,  remoteHash, StringComparison.OrdinalIgnoreCase);

            // These two flags are set only once a base exists; results with no base leave them
            // false.
            r.UserChanged   = localChanged;
            r.ServerTouched = serverTouched;

            // When neither side moved from the base, local and remote are necessarily equal, so
            // this is a no-op that is safe to repeat.
            if (localEqRemote && !localChanged && !serverTouched) {
                r.State = SAFE_TO_PUSH; r.ReasonCode = "no_op_idempotent"; r.PushAllowed = true; return r;
            }
            if (localChanged && !serverTouched) {
                r.State = SAFE_TO_PUSH; r.ReasonCode = "only_mine_changed"; r.PushAllowed = true; return r;
            }
            if (!localChanged && serverTouched) {
                r.State = REMOTE_CHANGED_BY_OTHER_WORKSTATION;
                r.ReasonCode = "remote_changed_by_other_workstation"; r.PushAllowed = false;
                r.ServerWinsAutomatic = true; return r;
            }
            // Both sides moved to the same hash, so pushing repeats an edit the server already
            // has.
            if (localChanged && serverTouched && localEqRemote) {
                r.State = SAFE_TO_PUSH; r.ReasonCode = "idempotent_same_edit"; r.PushAllowed = true; return r;
            }

            // Divergenza reale local/remote: entrambi cambiati in modo diverso.
            r.State = LOCAL_REMOTE_DIVERGED;
            // Only remaining case: both sides changed and differ. For example, base A, local B,
            // remote C.
            r.ReasonCode = "local_remote_diverged"; r.PushAllowed = false;
            return r;
        }

        // ---- DATI DATA-MODEL/PUBLIC API ----

        /// <summary>Tre hash su cui ragiona la decisione; confronto senza distinzione di maiuscole.</summary>
        public sealed class DecisionInput
        {
            public string BaseHash;    // hash del file al momento dell'ultimo sync riuscito
            public string LocalHash;   // hash del file locale corrente
            public string RemoteHash;  // hash del file sul server
            public string LastWriterWorkstationId;
            public string ThisWorkstationId;
        }

        public sealed class DecisionResult
        {
            public string State;
            public string ReasonCode;
            public string Detail;
            public bool PushAllowed;
            public string LastWriterWorkstationName;
            public bool ServerWinsAutomatic; // server_wins applicato in automatico, senza UI
            /// Il file locale rispetto a
            /// <c>BaseHash</c> era cambiato (TRUE = locale modificato).
            public bool UserChanged;
            /// Il file remoto e' diverso da
            /// <c>BaseHash</c>. TRUE = e' stato toccato dopo l'ultima
            /// base nota.
            public bool ServerTouched;
        }
    }
}
