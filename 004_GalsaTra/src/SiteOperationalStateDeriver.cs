/*
 * Converts one EvidenceBundle into a SiteOperationalState in a single pass. Derive copies counts,
 * ages, flags, scheduling and transport fields. It then runs a fixed-priority cascade for the main
 * state, a separate rule for activity, the anomaly list, and a confidence score. A connection
 * failure counts only while IsTransportRecoveredFromBundle says the transport has not recovered,
 * and both the flags and the cascade use that test. Scheduler health and the non-converging signal
 * are computed from timestamps and counters, with grace for time the machine spent asleep.
 */
using System;
using System.Text.Json;

namespace GalsaTra
{
    /// <summary>
    /// PAC-STO.2 v1.2.4 §3.1 — SiteOperationalStateDeriver. Pure derivation function:
    /// EvidenceBundle → SiteOperationalState V1 G-2026-006 closed.
    /// Single source unique for UserStateDeriver + ModalViewModel + mappers.
    /// </summary>
    public static class SiteOperationalStateDeriver
    {
        /// <summary>
        /// One threshold used twice: a running cycle whose heartbeat is older than 60 s raises
        /// systemic attention, and a heartbeat at most 60 s old with a recorded timestamp makes the
        /// activity Syncing.
        /// </summary>
        public const int CYCLE_STUCK_HEARTBEAT_SECONDS = 60;
        /// <summary>
        /// Lowest confidence DeriveConfidence can report once a bundle exists.
        /// </summary>
        public const double CONFIDENCE_FLOOR = 0.3;

        /// <summary>
        /// Each call builds a new state object, and the bundle is only read. The main state and
        /// activity are computed from the bundle alone, not from the values copied earlier.
        /// </summary>
        public static SiteOperationalState Derive(EvidenceBundle b)
        {
            var s = new SiteOperationalState();
            // A null bundle yields AlignedClean and Idle with confidence 0.0. This path skips
            // DeriveConfidence, so the 0.3 floor does not apply.
            if (b == null)
            {
                s.Site = "";
                s.Primary = PrimaryState.AlignedClean;
                s.Activity = ActivityState.Idle;
                s.Confidence.Value = 0.0;
                s.Confidence.DerivationBasis = "no_evidence_bundle";
                return s;
            }
            s.Site = b.Site ?? "";
            s.DerivedAtUtc = b.CollectedAtUtc;
            s.CurrentOrLastCycleId = b.TriggeringCycleId ?? "";
            s.LastCompletedCycleId = b.LastCompletedCycleId ?? "";
            s.LastAbortedCycleId = b.LastAbortedCycleId ?? "";
            s.LastCorrectionId = b.LastCorrectionId ?? "";
            s.LastCorrectionAction = b.LastCorrectionAction ?? "";
            s.LastSyncCompletedUtc = b.LastSyncCompletedUtc;
            s.LastCycleAttemptUtc = b.LastCycleAttemptUtc;
            // Counts
            s.Counts.OpenIncidentCount = b.IncidentOpenCount;
            s.Counts.PendingPublishCount = b.PendingDeployCount;
            s.Counts.UnverifiedOutboundCount = b.UnverifiedOutboundCount;
            // CTO §7.2: con bootstrap incompleto file-scoped il conteggio mancanti usa il conteggio file incompleti.
            s.Counts.BootstrapMissingCount = b.HasBootstrapIncompleteFileScoped ? b.BootstrapIncompleteFileCount : b.BootstrapMissingCount;
            s.Counts.BootstrapIncompleteFileCount = b.BootstrapIncompleteFileCount;
            // Neither count is derived here, so both are always zero in the result.
            s.Counts.ConfirmedPublishCount = 0;
            s.Counts.ReviewableCount = 0;
            // PAC-STO.2 v1.2.17 CTO 30/0733 §9:
            // copy timestamps persistiti dal bundle — abilita grave_gate revisione categoria
            // su pending_deploy/unverified_outbound/conflict_loop_detected basata su age.
            s.Ages.FirstIncidentSeenUtc = b.FirstIncidentSeenUtc;
            // First-seen timestamps are copied unchanged, so an absent one stays
            // DateTime.MinValue.
            s.Ages.FirstPendingDeployUtc = b.FirstPendingDeployUtc;
            s.Ages.FirstUnverifiedUtc = b.FirstUnverifiedUtc;
            s.Ages.FirstBootstrapBlockedUtc = b.FirstBootstrapBlockedUtc;
            s.Ages.FirstBootstrapUnsafeUtc = b.FirstBootstrapUnsafeUtc;
            s.Ages.FirstBootstrapNeedsReviewUtc = b.FirstBootstrapNeedsReviewUtc;
            s.Ages.FirstConnectionFailureUtc = b.FirstConnectionFailureUtc;
            // Flags
            s.Flags.HasMultiGateConflict = b.HasMultiGateConflict;
            // This flag comes from the count, not from a bundle flag, so it is true exactly when
            // PendingDeployCount is above zero.
            s.Flags.HasPendingDeploy = b.PendingDeployCount > 0;
            s.Flags.HasBootstrapBlocked = b.HasBootstrapBlocked;
            bool transportRecoveredFlag = IsTransportRecoveredFromBundle(b);
            s.Flags.HasConnectionFailure = b.HasConnectionFailure && !transportRecoveredFlag;
            s.Flags.IsProjectUnsafeForAutoBootstrap = b.IsProjectUnsafeForAutoBootstrap;
            s.Flags.IsBootstrapNeedsReview = b.IsBootstrapNeedsReview;
            s.Flags.HasBootstrapIncompleteFileScoped = b.HasBootstrapIncompleteFileScoped;
            s.Flags.ConnectionFailurePhase = transportRecoveredFlag ? "" : (b.ConnectionFailurePhase ?? "");
            s.Flags.BootstrapPreflightReason = b.BootstrapPreflightReason ?? "";
            // F-UX-14 PAC-320 v1.10.23: input derivazione ProjectMode resolver canonico
            s.Flags.ProjectMode = b.ProjectMode ?? "Standard";
            s.Flags.ProjectModeTrigger = b.ProjectModeTrigger ?? "default";
            s.Flags.ProjectModeFromOverride = b.ProjectModeFromOverride;
            // CTO 29/1165 §4.2: Scheduling derivation
            s.Scheduling.Status = DeriveSchedulerStatus(b);
            // True only for Alive. A running cycle gives CycleActive, so it leaves this false.
            s.Scheduling.SchedulerAlive = (s.Scheduling.Status == SchedulerStatus.Alive);
            s.Scheduling.NextDueUtc = b.NextDueUtc;
            s.Scheduling.LastScheduleRequestedUtc = b.LastScheduleRequestedUtc;
            s.Scheduling.LastScheduleAppliedUtc = b.LastScheduleAppliedUtc;
            s.Scheduling.LastScheduleReasonCode = b.LastScheduleReasonCode ?? "";
            s.Scheduling.RetryBackoffUntilUtc = b.RetryBackoffUntilUtc;
            s.Scheduling.LastCorrectionActionId = b.LastCorrectionActionId ?? "";
            s.Scheduling.LastCorrectionActionCode = b.ScheduleCorrectionActionCode ?? "";
            // CTO 29/1165: persist Counts telemetry PAC-STO.5 persistence completion
            s.Counts.FilesScanned = b.FilesScanned;
            s.Counts.FilesToTransfer = b.FilesToTransfer;
            s.Counts.FilesTransferred = b.FilesTransferred;
            s.Counts.FilesSkippedCandidates = b.FilesSkippedCandidates;
            s.Counts.FilesPending = b.FilesPending;
            s.Counts.BytesToTransfer = b.BytesToTransfer;
            s.Counts.BytesTransferred = b.BytesTransferred;
            s.Counts.EstimatedRemainingSeconds = b.EstimatedRemainingSeconds;
            // PAC-DT.2 v1.9.13 CTO: NonConvergingSignal computed da history runtime + cycle counters.
            s.Counts.NonConvergingSignal = ComputeNonConvergingSignal(b);
            // PAC-DT.2: transport (eliminate UserStateContext cross-deriver wire)
            if (s.Transport == null) s.Transport = new SiteTransport();
            s.Transport.LastSuccessUtc = b.TransportLastSuccessUtc;
            s.Transport.LastErrorUtc = b.TransportLastErrorUtc;
            s.Transport.LastErrorCode = b.TransportLastErrorCode ?? "";
            s.Transport.ActiveTransferCount = b.TransportActiveTransferCount;
            s.Transport.IsErrorStale = b.TransportIsErrorStale;
            s.Transport.SuppressConnectionError = b.TransportSuppressConnectionError;
            // Priority cascade: lowest-numeric-first = highest-priority.
            DerivePrimaryState(b, s);
            DeriveActivityState(b, s);
            // UnresolvedAnomalies aggregator.
            if (b.ObservedAnomalyReasonCodes != null)
                foreach (var ras in b.ObservedAnomalyReasonCodes)
                    if (!string.IsNullOrEmpty(ras)) s.UnresolvedAnomalies.Add(ras);
            // Runs last, after the anomaly codes are collected. Empty or null codes are dropped
            // before this.
            DeriveConfidence(b, s);
            return s;
        }

        /// <summary>
        /// The first matching rule sets the state, reason and Italian recommended action, then
        /// returns. For example, a paused site with open incidents is reported as Paused.
        /// </summary>
        private static void DerivePrimaryState(EvidenceBundle b, SiteOperationalState s)
        {
            // Priority 0: paused (highest, governance)
            if (b.IsPausedByUser)
            { s.Primary = PrimaryState.Paused; s.WinningReasonCode = null; s.RecommendedAction = "Premi Play per riprendere la sincronizzazione"; return; }
            // Priority 1: bootstrap unsafe
            if (b.IsProjectUnsafeForAutoBootstrap)
            { s.Primary = PrimaryState.BootstrapUnsafe; s.WinningReasonCode = ReasonCodes.BootstrapUnsafe; s.RecommendedAction = "Verifica i percorsi del progetto prima di sincronizzare"; return; }
            bool transportRecovered = IsTransportRecoveredFromBundle(b);
            // Priority 2: attention systemic — connection failure not recovered by fresh transport signal, or cycle stuck >60s heartbeat
            if ((b.HasConnectionFailure && !transportRecovered) || (b.IsRunning && b.CycleHeartbeatAgeSeconds > CYCLE_STUCK_HEARTBEAT_SECONDS))
            {
                s.Primary = PrimaryState.AttentionRequiredSystemic;
                // When a failure and a stuck heartbeat are both present, the connection reason
                // wins.
                if (b.HasConnectionFailure && !transportRecovered) { s.WinningReasonCode = ReasonCatalogV2.Get("net_ftp_timeout"); s.RecommendedAction = "Server non raggiungibile, verifica connessione"; }
                else { s.WinningReasonCode = ReasonCodes.CycleStuckHeartbeat; s.RecommendedAction = "Sincronizzazione bloccata, riprovo automatico in corso"; }
                return;
            }
            // Priority 3: convergenza anomaly — large_project_non_converging
            if (ComputeNonConvergingSignal(b))
            { s.Primary = PrimaryState.AttentionRequiredSystemic; s.WinningReasonCode = ReasonCatalogV2.Get("large_project_non_converging"); s.RecommendedAction = "Il sync non sta progredendo. Apri i dettagli per le opzioni."; return; }
            // Priority 4: bootstrap needs review
            if (b.IsBootstrapNeedsReview)
            { s.Primary = PrimaryState.BootstrapNeedsReview; s.WinningReasonCode = ReasonCodes.BootstrapNeedsReview; s.RecommendedAction = "Apri il progetto e conferma cosa fare con i file presenti"; return; }
            // Priority 5: operational with reviewable (incidents)
            if (b.IncidentOpenCount > 0)
            {
                // With a multi-gate conflict the message ignores the count. Otherwise 1 gives the
                // singular text and 3 gives "3 file richiedono una decisione".
                s.Primary = PrimaryState.OperationalWithReviewable;
                s.WinningReasonCode = ReasonCodes.IncidentOpened;
                if (b.HasMultiGateConflict) s.RecommendedAction = "Un altro PC ha modificato dei file, scegli quale versione tenere";
                else if (b.IncidentOpenCount == 1) s.RecommendedAction = "1 file richiede una decisione";
                else s.RecommendedAction = b.IncidentOpenCount.ToString() + " file richiedono una decisione";
                return;
            }
            // Priority 6: operational with pending publish
            if (b.PendingDeployCount > 0 || b.UnverifiedOutboundCount > 0)
            {
                s.Primary = PrimaryState.OperationalWithPendingPublish;
                // Pending deploys and unverified outbound changes are added together, e.g. 2 + 1
                // gives "3 modifiche in attesa di conferma dal server".
                int count = b.PendingDeployCount + b.UnverifiedOutboundCount;
                s.WinningReasonCode = ReasonCatalogV2.Get("publish_not_confirmed");
                if (count == 1) s.RecommendedAction = "1 modifica in attesa di conferma dal server";
                else s.RecommendedAction = count.ToString() + " modifiche in attesa di conferma dal server";
                return;
            }
            // Priority 6b: drift false-clean impedito (CTO 29/1294): outbound dirty differito a gate-0
            // -> mai AlignedClean falso; il sito resta in stato revisionabile.
            if (b.DriftSuspectCount > 0)
            {
                // Drift suspects are reached only when there are no incidents, pending deploys or
                // unverified changes. They keep the site reviewable instead of falling through to
                // AlignedClean.
                s.Primary = PrimaryState.OperationalWithReviewable;
                s.WinningReasonCode = ReasonCatalogV2.Get("drift_false_clean_prevented");
                if (b.DriftSuspectCount == 1) s.RecommendedAction = "1 file ha modifiche locali non allineate al server";
                else s.RecommendedAction = b.DriftSuspectCount.ToString() + " file hanno modifiche locali non allineate al server";
                return;
            }
            // Priority 7: operational with pending publish (transfer queued)
            if (b.FilesToTransfer > 0 || b.FilesPending > 0)
            {
                s.Primary = PrimaryState.OperationalWithPendingPublish;
                s.WinningReasonCode = ReasonCatalogV2.Get("large_project_pending_transfer");
                // FilesToTransfer alone can enter this branch. For example, pending 0 with 5 done
                // gives the "completed" text, and pending 0 with 0 done gives "0 file da
                // trasferire (0 già trasferiti)".
                int pending = b.FilesPending, done = b.FilesTransferred;
                if (pending == 0 && done > 0) s.RecommendedAction = "Trasferimento completato, in attesa di chiusura cycle";
                else if (pending == 1) s.RecommendedAction = "1 file da trasferire";
                else s.RecommendedAction = pending.ToString() + " file da trasferire (" + done.ToString() + " già trasferiti)";
                return;
            }
            // Priority 8: aligned clean (default OK)
            s.Primary = PrimaryState.AlignedClean;
            // Only AlignedClean and Paused leave the winning reason code null.
            s.WinningReasonCode = null;
            s.RecommendedAction = "Allineato — niente da fare";
        }

        /// <summary>
        /// True only when a failure is flagged and either the transport suppresses it, or both
        /// timestamps are set, the last success is strictly later than the last error, and that
        /// error is marked stale. Example: error 10:00, success 10:02, stale gives true; the same
        /// without stale gives false.
        /// </summary>
        public static bool IsTransportRecoveredFromBundle(EvidenceBundle b)
        {
            if (b == null) return false;
            if (!b.HasConnectionFailure) return false;
            if (b.TransportSuppressConnectionError) return true;
            if (b.TransportLastErrorUtc == DateTime.MinValue) return false;
            if (b.TransportLastSuccessUtc == DateTime.MinValue) return false;
            if (b.TransportLastSuccessUtc <= b.TransportLastErrorUtc) return false;
            if (!b.TransportIsErrorStale) return false;
            return true;
        }

        /// <summary>PAC-DT.2: convergence signal — true if pending count not descending across 5 cycles or 30+ min.</summary>
        private static bool ComputeNonConvergingSignal(EvidenceBundle b)
        {
            // Every trigger below needs FilesPending above zero, including the stuck-heartbeat
            // one.
            if (b == null) return false;
            // Trigger 1: 5+ cycles con pending count invariato AND >1000
            if (b.FilesPending <= 0) return false;
            // Example: 5 cycles at 1200 pending fires; exactly 1000 pending does not. Trigger 2:
            // previous 800 with growth for 3 cycles fires once pending exceeds 1200.
            if (b.LargeProjectCyclesSamePending >= 5 && b.FilesPending > 1000) return true;
            // Trigger 2: 3+ cycles growing AND > last cycle by 50%
            if (b.LargeProjectCyclesGrowingPending >= 3
                && b.LargeProjectLastFilesPending > 0
                && b.FilesPending > b.LargeProjectLastFilesPending * 1.5) return true;
            // Trigger 3: no pending decrease in 30+ min AND no active transfer
            if (b.LargeProjectLastPendingDecreaseUtc != DateTime.MinValue)
            {
                // Measured against the current clock, not CollectedAtUtc, so deriving the same
                // bundle later can change the result.
                double minSinceDecrease = (DateTime.UtcNow - b.LargeProjectLastPendingDecreaseUtc).TotalMinutes;
                // Example: last decrease 45 minutes ago with no active transfers fires; a single
                // active transfer suppresses this trigger.
                if (minSinceDecrease > 30 && b.TransportActiveTransferCount == 0) return true;
            }
            // Trigger 4: cycle running con heartbeat > 600s, file_pending > 0 e files_transferred == 0 (no progress)
            if (b.IsRunning && b.CycleHeartbeatAgeSeconds > 600 && b.FilesTransferred == 0) return true;
            return false;
        }

        /// <summary>
        /// Pause outranks the OTA block, which outranks a running cycle. Anything else is Idle.
        /// </summary>
        private static void DeriveActivityState(EvidenceBundle b, SiteOperationalState s)
        {
            if (b.IsPausedByUser) { s.Activity = ActivityState.Idle; return; }
            if (b.IsBlockedByOta) { s.Activity = ActivityState.Waiting; return; }
            if (b.IsRunning)
            {
                // A running cycle with no recorded heartbeat counts as Waiting even when its age
                // field is small.
                if (b.CycleHeartbeatAgeSeconds <= CYCLE_STUCK_HEARTBEAT_SECONDS && b.LastCycleHeartbeatUtc != DateTime.MinValue)
                    s.Activity = ActivityState.Syncing;
                else
                    s.Activity = ActivityState.Waiting; // heartbeat fresh missing → tentative
                return;
            }
            s.Activity = ActivityState.Idle;
        }

        // CTO 29/1165 §4.2: scheduler status derivation.
        // CTO-FIX (CTO 29/1210): Dead solo da evidenza positiva, MAI da silenzio.
        public static SchedulerStatus DeriveSchedulerStatus(EvidenceBundle b)
        {
            // Dead is returned only at the end, from positive interval evidence, never from
            // missing data.
            if (b == null) return SchedulerStatus.UnknownOrUnverified;
            // A running cycle wins before any timer or interval evidence is examined.
            if (b.IsRunning) return SchedulerStatus.CycleActive;
            // Evidenza scheduler: timer vivo.
            if (b.HasTimerAliveEvidence && b.IsTimerAlive) return SchedulerStatus.Alive;
            // Grazia standby/sleep: intervallo ancora integro (applied+interval+30s) più il tempo
            // di sleep di sistema (PowerEventTracker.SleptSecondsBetween).
            if (b.HasSchedulingIntervalEvidence && b.LastScheduleAppliedUtc != DateTime.MinValue
                && b.SchedulingIntervalSeconds > 0)
            {
                // Example: applied at 10:00 with a 300 s interval expects the next run by
                // 10:05:30. With 120 s of sleep since then, the scheduler stays Alive until just
                // before 10:07:30.
                var expectedNext = b.LastScheduleAppliedUtc.AddSeconds(b.SchedulingIntervalSeconds).AddSeconds(30);
                var leniency = NotAwakeSeconds(b.LastScheduleAppliedUtc, b.CollectedAtUtc);
                if (b.CollectedAtUtc < expectedNext.AddSeconds(leniency)) return SchedulerStatus.Alive;
            }
            // Ultimo cycle recente (meno di 2 intervalli al netto dello sleep) -> UNVERIFIED
            // ("Non verificabile"), mai Dead.
            if (b.LastSyncCompletedUtc != DateTime.MinValue && b.HasSchedulingIntervalEvidence && b.SchedulingIntervalSeconds > 0)
            {
                // Example: interval 300 s, last completion 480 s ago with no sleep: 480 < 600, so
                // the result is UnknownOrUnverified rather than Dead.
                if ((b.CollectedAtUtc - b.LastSyncCompletedUtc).TotalSeconds - NotAwakeSeconds(b.LastSyncCompletedUtc, b.CollectedAtUtc) < b.SchedulingIntervalSeconds * 2) return SchedulerStatus.UnknownOrUnverified;
            }
            // Dead solo con intervalli trusted + last cycle molto in passato senza grazia spiegabile dallo sleep.
            if (!b.HasSchedulingIntervalEvidence || b.SchedulingIntervalSeconds <= 0) return SchedulerStatus.UnknownOrUnverified;
            // Reached only with interval evidence, after both grace checks have failed.
            return SchedulerStatus.Dead;
        }

        /// <summary>Secondi di sleep di sistema tra due istanti UTC. 0 se intervallo non valido
        /// o in caso di errore. Usato solo per i check di grazia.</summary>
        private static double NotAwakeSeconds(DateTime fromUtc, DateTime toUtc)
        {
            // An unset start or a non-increasing range gives no grace.
            if (fromUtc == DateTime.MinValue || toUtc <= fromUtc) return 0.0;
            // Any exception from the tracker becomes zero, which only removes grace and never adds
            // it.
            try { return PowerEventTracker.SleptSecondsBetween(fromUtc, toUtc); }
            catch { return 0.0; }
        }

        /// <summary>
        /// Score is completeness minus 0.1 per collector error, capped at 0.6, then clamped to
        /// 0.3–1.0. Example: 0.9 with 2 errors gives 0.7; 8 errors give 0.3.
        /// </summary>
        private static void DeriveConfidence(EvidenceBundle b, SiteOperationalState s)
        {
            double baseScore = b.CalcEvidenceCompleteness();
            int collectorErrCount = b.CollectorErrors != null ? b.CollectorErrors.Count : 0;
            double penalty = Math.Min(0.6, 0.1 * collectorErrCount);
            double confidence = baseScore - penalty;
            if (confidence < CONFIDENCE_FLOOR) confidence = CONFIDENCE_FLOOR;
            if (confidence > 1.0) confidence = 1.0;
            s.Confidence.Value = confidence;
            s.Confidence.DerivedAtUtc = b.CollectedAtUtc;
            // The basis text follows the error count first. With no errors, any score below 1.0 is
            // labelled fresh_boot_no_cycle_history, whatever lowered it.
            if (collectorErrCount > 0) s.Confidence.DerivationBasis = "evidence_partial_collector_errors_" + collectorErrCount.ToString();
            else if (confidence < 1.0) s.Confidence.DerivationBasis = "fresh_boot_no_cycle_history";
            else s.Confidence.DerivationBasis = "evidence_complete";
        }
    }
}
