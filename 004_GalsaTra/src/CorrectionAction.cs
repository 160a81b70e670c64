/*
 * Defines the fixed set of correction action ids and a record that follows one correction from
 * plan to outcome. Plan accepts only ids that IsKnown recognizes, fills blanks with empty strings,
 * and stamps a new correction id and the cycle id taken from CorrelationContext. The Mark methods
 * then move the record to Applied, Verified, SkippedAlreadyHealthy or Failed.
 */
using System;

namespace GalsaTra
{
    // Machine-usable IDs: exact strings are part of the JSONL contract.
    public static class CorrectionActions
    {
        public const string RecreateScheduler = "recreate_scheduler";
        public const string PersistRuntimeState = "persist_runtime_state";
        public const string ForceNextCycle = "force_next_cycle";
        public const string PromoteFullScan = "promote_full_scan";
        /// <summary>
        /// The wire value is shorter than the constant's name; only the string value counts for the
        /// contract.
        /// </summary>
        public const string FreezeRetryUntilEvidenceChanges = "freeze_retry_until_evidence";
        public const string ReconcileStaleIncidents = "reconcile_stale_incidents";
        // Re-evaluates whether a blocked publish can now be applied (the remote
        // condition may have cleared since the plan was captured). Distinct from
        // RaiseUserReviewTask: this RETRIES, it does not surface anything.
        public const string ReevaluatePendingPublish = "reevaluate_pending_publish";
        public const string RaiseUserReviewTask = "raise_user_review_task";

        public static bool IsKnown(string actionId)
        {
            // Null or empty ids are never known.
            if (String.IsNullOrEmpty(actionId)) return false;
            // The switch compares exactly and case-sensitively, so "Force_Next_Cycle" or an id
            // with spaces is rejected.
            switch (actionId)
            {
                case RecreateScheduler:
                case PersistRuntimeState:
                case ForceNextCycle:
                case PromoteFullScan:
                case FreezeRetryUntilEvidenceChanges:
                case ReconcileStaleIncidents:
                case ReevaluatePendingPublish:
                case RaiseUserReviewTask:
                    return true;
                default:
                    return false;
            }
        }
    }

    public sealed class CorrectionAction
    {
        public String CorrectionId;
        public String ActionId;
        public CorrectionScope Scope;
        public String Target;
        public String TriggeredByReason;
        public String TriggeredByCycleId;
        public String ExpectedEffect;
        /// <summary>
        /// These initializers match Plan's starting values, so an object built with new also starts
        /// Planned and reversible.
        /// </summary>
        public Boolean Reversible = true;
        public Boolean RequiresUserConfirmation = false;
        public CorrectionLifecycleState State = CorrectionLifecycleState.Planned;
        public DateTime PlannedAtUtc = DateTime.UtcNow;
        public DateTime? AppliedAtUtc;
        public DateTime? VerifiedAtUtc;
        public String FailureReason;

        public static CorrectionAction Plan(
            String actionId,
            CorrectionScope scope,
            String target,
            String triggeredByReason,
            String expectedEffect)
        {
            // An unknown id throws ArgumentException naming the parameter, so Plan never returns a
            // record with an unrecognized action id.
            if (!CorrectionActions.IsKnown(actionId))
                throw new ArgumentException("unknown action_id: " + actionId, "actionId");
            // Null target, reason and effect become empty strings; TriggeredByCycleId is read from
            // CorrelationContext when the correction is planned, not when it is applied.
            return new CorrectionAction
            {
                CorrectionId = CorrelationContext.NewCorrectionId(),
                ActionId = actionId,
                Scope = scope,
                Target = target ?? "",
                TriggeredByReason = triggeredByReason ?? "",
                TriggeredByCycleId = CorrelationContext.CycleId,
                ExpectedEffect = expectedEffect ?? "",
                Reversible = true,
                RequiresUserConfirmation = false,
                State = CorrectionLifecycleState.Planned,
                PlannedAtUtc = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// The Mark methods do not check the current state, so any transition is allowed and the
        /// last call wins; only Applied and Verified record a time.
        /// </summary>
        public void MarkApplied() { State = CorrectionLifecycleState.Applied; AppliedAtUtc = DateTime.UtcNow; }
        public void MarkVerified() { State = CorrectionLifecycleState.Verified; VerifiedAtUtc = DateTime.UtcNow; }
        public void MarkSkipped() { State = CorrectionLifecycleState.SkippedAlreadyHealthy; }
        /// <summary>
        /// A null failure reason is stored as an empty string.
        /// </summary>
        public void MarkFailed(String reason) { State = CorrectionLifecycleState.Failed; FailureReason = reason ?? ""; }
    }
}
