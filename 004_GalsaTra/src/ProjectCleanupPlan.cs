/*
 * Models a cleanup plan for a site as a list of relative paths plus a status that moves forward
 * only through the Mark methods. CreateDraft starts the plan in Draft. A caller must then call
 * MarkPreview, MarkUserConfirmed with a signature, MarkExecuting, MarkCompletedPendingVerify and
 * MarkCompleted in that order, with MarkFailed and MarkRequiresUserReview as side exits. Each Mark
 * method checks the current status first and throws without changing anything when the step is not
 * allowed.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Ciclo di vita di un cleanup plan.
    /// Transizioni VALIDE:
    ///   Draft                  -> Preview
    ///   Preview                -> Confirmed                (user firma)
    ///   Confirmed              -> Executing
    ///   Executing              -> CompletedPendingVerify
    ///   CompletedPendingVerify -> Completed
    ///   Confirmed              -> Failed
    ///   Executing              -> Failed
    ///   Completed              -> RequiresUserReview
    ///   CompletedPendingVerify -> RequiresUserReview
    /// </summary>
    public enum CleanupPlanStatus
    {
        /// <summary>
        /// Members take 0 through 7 in declaration order, so inserting or reordering members
        /// changes the numeric value of every later one.
        /// </summary>
        Draft = 0,
        Preview,
        Confirmed,
        Executing,
        CompletedPendingVerify,
        Completed,
        /// <summary>
        /// No Mark method leads out of Failed or RequiresUserReview, so a plan that reaches either
        /// stays there.
        /// </summary>
        Failed,
        RequiresUserReview,
    }

    /// <summary>
    /// Singolo path in un cleanup plan.
    /// </summary>
    public sealed class CleanupPath
    {
        public readonly string PathRel;
        public readonly PreimageSource Source;
        public readonly string PreimageHash;
        public readonly string PreimageBackupPath;
        public readonly long SizeBytes;

        // Mutabile: aggiornato durante esecuzione
        public CleanupPathStatus Status;
        public DateTime LastCheckUtc;
        public string ErrorMsg;

        /// <summary>
        /// A null or empty pathRel throws ArgumentException, and a null hash or backup path becomes
        /// "". The mutable fields start as Pending, DateTime.MinValue and "" until execution code
        /// writes them.
        /// </summary>
        public CleanupPath(string pathRel, PreimageSource source,
            string preimageHash, string preimageBackupPath, long sizeBytes)
        {
            if (string.IsNullOrEmpty(pathRel)) throw new ArgumentException("pathRel required");
            PathRel = pathRel;
            Source = source;
            PreimageHash = preimageHash ?? "";
            PreimageBackupPath = preimageBackupPath ?? "";
            SizeBytes = sizeBytes;
            Status = CleanupPathStatus.Pending;
            LastCheckUtc = DateTime.MinValue;
            ErrorMsg = "";
        }
    }

    /// <summary>
    /// Un cleanup plan.
    ///
    /// Garanzie:
    /// - PlanId immutabile (timestamp + hash breve del site).
    /// - Status progredisce linearmente; transizioni invalide lanciano exception.
    /// </summary>
    public sealed class ProjectCleanupPlan
    {
        public readonly string PlanId;
        public readonly string Site;
        public readonly DateTime CreatedUtc;
        public readonly string CreatedBy;
        /// <summary>
        /// Paths holds the caller's list itself, not a copy. Readonly fixes only the reference, so
        /// entries added or removed afterward still count when MarkPreview checks for an empty
        /// list.
        /// </summary>
        public readonly List<CleanupPath> Paths;

        public CleanupPlanStatus Status { get; private set; }
        public string UserSignature { get; private set; }
        public DateTime LastStatusChangeUtc { get; private set; }
        public string FailureReason { get; private set; }
        public DateTime ExecuteCompletedUtc { get; private set; }  // quando Executing->CompletedPendingVerify
        /// <summary>
        /// Only IncrementCycleCount changes this value; no transition in this class reads it, and
        /// MarkCompleted does not require any count.
        /// </summary>
        public int CycleCountSinceCompletion { get; private set; }  // 3-cycle verify counter

        private ProjectCleanupPlan(string planId, string site, DateTime createdUtc,
            string createdBy, List<CleanupPath> paths)
        {
            PlanId = planId;
            Site = site;
            CreatedUtc = createdUtc;
            CreatedBy = createdBy ?? "user";
            Paths = paths;
            Status = CleanupPlanStatus.Draft;
            UserSignature = "";
            LastStatusChangeUtc = createdUtc;
            FailureReason = "";
            ExecuteCompletedUtc = DateTime.MinValue;
            CycleCountSinceCompletion = 0;
        }

        /// <summary>
        /// Crea un nuovo plan draft con la path list fornita.
        /// </summary>
        public static ProjectCleanupPlan CreateDraft(string site, List<CleanupPath> paths,
            string createdBy = "user")
        {
            if (string.IsNullOrEmpty(site)) throw new ArgumentException("site required");
            // An empty list is accepted here and is rejected only later, by MarkPreview.
            if (paths == null) throw new ArgumentNullException("paths");

            DateTime now = DateTime.UtcNow;
            // The id is "plan_", the UTC date as yyyyMMdd, "_", the time as HHmmss, "_" and eight
            // hex digits; for drafts created in the same second, only the hex part can tell them
            // apart.
            string planId = "plan_" + now.ToString("yyyyMMdd_HHmmss") + "_"
                + GenerateShortHash(site, now);
            return new ProjectCleanupPlan(planId, site, now, createdBy, paths);
        }

        private static string GenerateShortHash(string site, DateTime ts)
        {
            // Pseudo-hash da site+ts: sufficiente per uniqueness 1-day.
            unchecked
            {
                // On .NET, string.GetHashCode is randomized per process, so the same site and time
                // give different suffixes in different runs. The int is reinterpreted as uint, so
                // -1 prints as ffffffff, and x8 pads to eight digits, so 26 prints as 0000001a.
                uint h = (uint)((site?.GetHashCode() ?? 0) ^ ts.GetHashCode());
                return h.ToString("x8");
            }
        }

        /// <summary>
        /// Transizione Draft -> Preview: paths assembled, ready per user review.
        /// </summary>
        public void MarkPreview()
        {
            if (Status != CleanupPlanStatus.Draft)
                throw new InvalidOperationException("Cannot MarkPreview: status=" + Status);
            // The empty check runs at this transition, not in CreateDraft, so paths can still be
            // added to the shared list while the plan is in Draft.
            if (Paths.Count == 0)
                throw new InvalidOperationException("Cannot MarkPreview: empty paths list");
            Status = CleanupPlanStatus.Preview;
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Transizione Preview -> Confirmed: user ha firmato la modifica.
        /// </summary>
        public void MarkUserConfirmed(string userSignature)
        {
            if (Status != CleanupPlanStatus.Preview)
                throw new InvalidOperationException("Cannot MarkUserConfirmed: status=" + Status);
            if (string.IsNullOrEmpty(userSignature))
                throw new ArgumentException("userSignature required for confirmation");
            UserSignature = userSignature;
            Status = CleanupPlanStatus.Confirmed;
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Transizione Confirmed -> Executing.
        /// </summary>
        public void MarkExecuting()
        {
            if (Status != CleanupPlanStatus.Confirmed)
                throw new InvalidOperationException("Cannot MarkExecuting: status=" + Status);
            if (string.IsNullOrEmpty(UserSignature))
                throw new InvalidOperationException("Cannot MarkExecuting: missing UserSignature");
            Status = CleanupPlanStatus.Executing;
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Transizione Executing -> CompletedPendingVerify.
        /// </summary>
        public void MarkCompletedPendingVerify()
        {
            if (Status != CleanupPlanStatus.Executing)
                throw new InvalidOperationException("Cannot MarkCompletedPendingVerify: status=" + Status);
            Status = CleanupPlanStatus.CompletedPendingVerify;
            // Both fields get the same timestamp, so LastStatusChangeUtc equals
            // ExecuteCompletedUtc until the next transition.
            ExecuteCompletedUtc = DateTime.UtcNow;
            LastStatusChangeUtc = ExecuteCompletedUtc;
        }

        /// <summary>
        /// Transizione CompletedPendingVerify -> Completed.
        /// </summary>
        public void MarkCompleted()
        {
            if (Status != CleanupPlanStatus.CompletedPendingVerify)
                throw new InvalidOperationException("Cannot MarkCompleted: status=" + Status);
            Status = CleanupPlanStatus.Completed;
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Failure path da Confirmed o Executing.
        /// </summary>
        public void MarkFailed(string reason)
        {
            if (Status != CleanupPlanStatus.Confirmed && Status != CleanupPlanStatus.Executing)
                throw new InvalidOperationException("Cannot MarkFailed: status=" + Status);
            Status = CleanupPlanStatus.Failed;
            // FailureReason is also written by MarkRequiresUserReview; a null reason is stored as
            // "".
            FailureReason = reason ?? "";
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Transizione CompletedPendingVerify o Completed -> RequiresUserReview.
        /// </summary>
        public void MarkRequiresUserReview(string reason)
        {
            if (Status != CleanupPlanStatus.CompletedPendingVerify && Status != CleanupPlanStatus.Completed)
                throw new InvalidOperationException("Cannot MarkRequiresUserReview: status=" + Status);
            Status = CleanupPlanStatus.RequiresUserReview;
            FailureReason = reason ?? "";
            LastStatusChangeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Increment 3-cycle verify counter (solo in CompletedPendingVerify).
        /// </summary>
        public void IncrementCycleCount()
        {
            // In any other status the call returns without counting, so counting stops once
            // MarkCompleted or MarkRequiresUserReview moves the plan on; no upper limit is
            // applied.
            if (Status != CleanupPlanStatus.CompletedPendingVerify) return;
            CycleCountSinceCompletion++;
        }

        /// <summary>
        /// Verifica se il plan richiede intervento umano.
        /// </summary>
        public bool RequiresUserAttention()
        {
            // True exactly for the two statuses that have no outgoing transition.
            return Status == CleanupPlanStatus.RequiresUserReview ||
                   Status == CleanupPlanStatus.Failed;
        }

        /// <summary>
        /// Verifica se il plan è "in progress" (guard active).
        /// </summary>
        public bool IsGuardActive()
        {
            // Completed still counts as guarded, and only MarkRequiresUserReview leads out of it.
            // A plan drops out of the guard only by failing while Executing or by being sent to
            // user review.
            return Status == CleanupPlanStatus.Executing ||
                   Status == CleanupPlanStatus.CompletedPendingVerify ||
                   Status == CleanupPlanStatus.Completed;
        }
    }
}
