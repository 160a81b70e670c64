/*
 * Holds one flat, mutable snapshot of sync state: cycle identifiers and outcomes, pause and block
 * flags, bootstrap and connection status, watcher, verification and correction results, transport
 * and scheduler liveness, transfer counters and project sizing. Every field is public and is
 * written directly by whatever gathers the evidence. The constructor gives each field a neutral
 * starting value, so an untouched field reads as empty text, zero, false or DateTime.MinValue
 * rather than null. The only behaviour is a completeness score computed from the collector error
 * list and the cycle markers.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra;

/// <summary>
/// Structured evidence snapshot for a STOP decision.
/// Allows remote data-driven diagnosis instead of guesswork.
/// </summary>
public sealed class EvidenceBundle
{
    /// <summary>
    /// These are public fields rather than properties, so callers assign them directly and nothing
    /// here validates or synchronizes the writes.
    /// </summary>
    public string Site;
    public DateTime CollectedAtUtc;
    public string TriggeringCycleId;
    public string LastCompletedCycleId;
    public string LastAbortedCycleId;
    /// <summary>
    /// The completeness score treats DateTime.MinValue here as no cycle attempt having been
    /// recorded.
    /// </summary>
    public DateTime LastCycleAttemptUtc;
    public DateTime LastSyncCompletedUtc;
    public string LastCycleResult;
    public bool IsPausedByUser;
    public bool IsBlockedByOta;
    public bool IsRunning;
    public int IncidentOpenCount;
    public DateTime FirstIncidentSeenUtc;
    public bool HasMultiGateConflict;
    public int PendingDeployCount;
    public DateTime FirstPendingDeployUtc;
    public int UnverifiedOutboundCount;
    public DateTime FirstUnverifiedUtc;
    public bool HasBootstrapBlocked;
    public DateTime FirstBootstrapBlockedUtc;
    public int BootstrapMissingCount;
    public bool IsProjectUnsafeForAutoBootstrap;
    public bool IsBootstrapNeedsReview;
    public bool HasBootstrapIncompleteFileScoped;
    public int BootstrapIncompleteFileCount;
    public string BootstrapPreflightReason;
    public DateTime FirstBootstrapUnsafeUtc;
    public DateTime FirstBootstrapNeedsReviewUtc;
    public bool HasConnectionFailure;
    public DateTime FirstConnectionFailureUtc;
    public string ConnectionFailurePhase;
    public string WatcherPhase;
    public int WatcherEventsLastCycle;            // count of watcher events processed last cycle
    public bool WatcherDegradedTrust;
    public int VerifiedPublishCount;
    public int FailedVerifyCount;
    public string LastVerifyStrength;
    public string LastCorrectionId;
    public string LastCorrectionActionId;
    public string LastCorrectionAction;
    public DateTime LastCorrectionAppliedUtc;
    public bool LastCorrectionVerified;
    public int FileOutcomeRejectedByServerCount;
    public int FileOutcomeQuarantinedCount;
    public int DriftSuspectCount;
    public bool TransportSuppressConnectionError;
    public DateTime TransportLastSuccessUtc;
    public DateTime TransportLastErrorUtc;
    /// <summary>
    /// The field has an empty-string initializer and the constructor sets it again, so it is never
    /// null unless a caller reassigns it.
    /// </summary>
    public string TransportLastErrorCode = "";
    public int TransportActiveTransferCount;
    public bool TransportIsErrorStale;
    public int CycleHeartbeatAgeSeconds;
    public DateTime LastCycleHeartbeatUtc;
    public string LastCycleHeartbeatStage;
    public bool SchedulerAlive;
    public DateTime NextDueUtc;
    public DateTime LastScheduleRequestedUtc;
    public DateTime LastScheduleAppliedUtc;
    public string LastScheduleReasonCode;
    public DateTime RetryBackoffUntilUtc;
    public string ScheduleCorrectionActionCode;
    public int SchedulingIntervalSeconds;
    public bool HasSchedulingIntervalEvidence;
    public bool IsTimerAlive;
    public bool HasTimerAliveEvidence;
    public int FilesScanned;
    public int FilesToTransfer;
    public int FilesTransferred;
    public int FilesSkippedCandidates;
    public int FilesPending;
    public long BytesToTransfer;
    public long BytesTransferred;
    public long EstimatedRemainingSeconds = -1;     // -1 = unknown
    public bool NonConvergingSignal;
    public int LargeProjectLastFilesPending;
    public int LargeProjectCyclesSamePending;
    public int LargeProjectCyclesGrowingPending;
    public DateTime LargeProjectLastPendingDecreaseUtc;
    public DateTime LargeProjectLastObservedUtc;
    public bool FirstSyncCompletedMarkerExists;
    public bool BootstrapStateMarkerValid;
    /// <summary>
    /// Starts as an empty list; callers append entries, and nothing here limits its length.
    /// </summary>
    public List<string> SkipCandidateDirsTopN;
    public string ProjectMode;
    public string ProjectModeTrigger;
    public bool ProjectModeFromOverride;
    public long ProjectFolderBytes;                   // -1 = unknown
    public int BootstrapFilesCount;
    public double ProjectGrowthFactor;
    public List<string> ObservedAnomalyReasonCodes;
    /// <summary>
    /// A non-empty list drops the completeness score to its lowest value, whatever the other fields
    /// hold.
    /// </summary>
    public List<string> CollectorErrors;

    /// <summary>
    /// Sets every default explicitly, though not in declaration order, so a new field needs its own
    /// line here or it keeps the C# default, which is null for strings and lists.
    /// </summary>
    public EvidenceBundle()
    {
        Site = "";
        CollectedAtUtc = DateTime.MinValue;
        TriggeringCycleId = "";
        LastCompletedCycleId = "";
        LastAbortedCycleId = "";
        LastCycleAttemptUtc = DateTime.MinValue;
        LastSyncCompletedUtc = DateTime.MinValue;
        LastCycleResult = "";
        IsPausedByUser = false;
        IsBlockedByOta = false;
        IsRunning = false;
        IncidentOpenCount = 0;
        FirstIncidentSeenUtc = DateTime.MinValue;
        HasMultiGateConflict = false;
        PendingDeployCount = 0;
        TransportLastErrorCode = "";
        FirstPendingDeployUtc = DateTime.MinValue;
        UnverifiedOutboundCount = 0;
        FirstUnverifiedUtc = DateTime.MinValue;
        // bootstrap preflight defaults
        IsProjectUnsafeForAutoBootstrap = false;
        IsBootstrapNeedsReview = false;
        HasBootstrapIncompleteFileScoped = false;
        BootstrapIncompleteFileCount = 0;
        BootstrapPreflightReason = "";
        FirstBootstrapUnsafeUtc = DateTime.MinValue;
        FirstBootstrapNeedsReviewUtc = DateTime.MinValue;
        FirstSyncCompletedMarkerExists = false;
        BootstrapStateMarkerValid = false;
        SkipCandidateDirsTopN = new List<string>();
        // Mode and trigger start as fixed labels instead of empty text, so a bundle with nothing
        // collected still reports a mode.
        ProjectMode = "Standard";
        ProjectModeTrigger = "default";
        ProjectModeFromOverride = false;
        // Starts below zero so an unmeasured folder is not mistaken for an empty folder of zero
        // bytes.
        ProjectFolderBytes = -1;
        BootstrapFilesCount = 0;
        ProjectGrowthFactor = 0.0;
        HasBootstrapBlocked = false;
        FirstBootstrapBlockedUtc = DateTime.MinValue;
        BootstrapMissingCount = 0;
        HasConnectionFailure = false;
        FirstConnectionFailureUtc = DateTime.MinValue;
        ConnectionFailurePhase = "";
        WatcherPhase = "";
        WatcherEventsLastCycle = 0;
        WatcherDegradedTrust = false;
        VerifiedPublishCount = 0;
        FailedVerifyCount = 0;
        LastVerifyStrength = "";
        LastCorrectionId = "";
        LastCorrectionAction = "";
        LastCorrectionAppliedUtc = DateTime.MinValue;
        LastCorrectionVerified = false;
        FileOutcomeRejectedByServerCount = 0;
        FileOutcomeQuarantinedCount = 0;
        DriftSuspectCount = 0;
        TransportSuppressConnectionError = false;
        TransportLastSuccessUtc = DateTime.MinValue;
        TransportLastErrorUtc = DateTime.MinValue;
        TransportActiveTransferCount = 0;
        TransportIsErrorStale = false;
        LastCycleHeartbeatUtc = DateTime.MinValue;
        LastCycleHeartbeatStage = "";
        CycleHeartbeatAgeSeconds = 0;
        SchedulerAlive = false;
        NextDueUtc = DateTime.MinValue;
        LastScheduleRequestedUtc = DateTime.MinValue;
        LastScheduleAppliedUtc = DateTime.MinValue;
        LastScheduleReasonCode = "";
        RetryBackoffUntilUtc = DateTime.MinValue;
        LastCorrectionActionId = "";
        ScheduleCorrectionActionCode = "";
        SchedulingIntervalSeconds = 0;
        HasSchedulingIntervalEvidence = false;
        IsTimerAlive = false;
        HasTimerAliveEvidence = false;
        FilesScanned = 0;
        FilesToTransfer = 0;
        FilesTransferred = 0;
        FilesSkippedCandidates = 0;
        FilesPending = 0;
        BytesToTransfer = 0;
        BytesTransferred = 0;
        // Repeats the field initializer, so the estimate stays unknown until a collector writes
        // one.
        EstimatedRemainingSeconds = -1;
        NonConvergingSignal = false;
        LargeProjectLastFilesPending = 0;
        LargeProjectCyclesSamePending = 0;
        LargeProjectCyclesGrowingPending = 0;
        LargeProjectLastPendingDecreaseUtc = DateTime.MinValue;
        LargeProjectLastObservedUtc = DateTime.MinValue;
        // Both lists start non-null so collectors can Add without a null check; the score method
        // still checks CollectorErrors for null in case it is reassigned.
        ObservedAnomalyReasonCodes = new List<string>();
        CollectorErrors = new List<string>();
    }

    /// <summary>
    /// Returns an evidence-completeness score for GUI state display.
    /// 0.5 = collector failures; 0.6 = no active cycle (boot blind spot);
    /// 1.0 otherwise.
    /// </summary>
    public double CalcEvidenceCompleteness()
    {
        // Collector errors are tested first, so a bundle with one error and no cycle data scores
        // 0.5, not 0.6; a null list counts as having no errors.
        if (CollectorErrors != null && CollectorErrors.Count > 0) return 0.5;
        // Both markers must be missing for this score: a non-empty TriggeringCycleId with
        // LastCycleAttemptUtc still at MinValue, or the reverse, falls through to 1.0.
        if (string.IsNullOrEmpty(TriggeringCycleId) && LastCycleAttemptUtc == DateTime.MinValue) return 0.6;
        return 1.0;
    }
}
