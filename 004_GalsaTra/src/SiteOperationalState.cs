/*
 * The derived operational state of one site, as SiteOperationalStateDeriver builds it from an
 * EvidenceBundle: the primary and activity states with the reason and action that won, cycle and
 * correction ids, and grouped counts, ages, flags, scheduling, confidence and transport facts.
 * Every field starts at its neutral value (zero, empty, MinValue, false), so a state derived from
 * no evidence reads as aligned, idle and unconfident.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    public sealed class SiteOperationalState
    {
        public string Site = "";
        public DateTime DerivedAtUtc = DateTime.MinValue;
        public PrimaryState Primary = PrimaryState.AlignedClean;
        public ActivityState Activity = ActivityState.Idle;
        /// <summary>The catalog entry that decided Primary; null when nothing is wrong or the site is paused.</summary>
        public ReasonDef WinningReasonCode;
        public string RecommendedAction = "";
        public string CurrentOrLastCycleId = "";
        public string LastCompletedCycleId = "";
        public string LastAbortedCycleId = "";
        public string LastCorrectionId = "";
        public string LastCorrectionAction = "";
        public DateTime LastSyncCompletedUtc = DateTime.MinValue;
        public DateTime LastCycleAttemptUtc = DateTime.MinValue;
        public SiteCounts Counts = new SiteCounts();
        public SiteAges Ages = new SiteAges();
        public SiteFlags Flags = new SiteFlags();
        public SiteScheduling Scheduling = new SiteScheduling();
        public SiteConfidence Confidence = new SiteConfidence();
        public SiteTransport Transport = new SiteTransport();
        /// <summary>Anomaly reason codes observed and not yet resolved, in the order seen.</summary>
        public List<string> UnresolvedAnomalies = new List<string>();
    }

    public sealed class SiteCounts
    {
        public int OpenIncidentCount, PendingPublishCount, UnverifiedOutboundCount;
        public int BootstrapMissingCount, BootstrapIncompleteFileCount;
        public int ConfirmedPublishCount, ReviewableCount;
        public int FilesScanned, FilesToTransfer, FilesTransferred, FilesSkippedCandidates, FilesPending;
        public long BytesToTransfer, BytesTransferred, EstimatedRemainingSeconds;
        public bool NonConvergingSignal;
    }

    public sealed class SiteAges
    {
        public DateTime FirstIncidentSeenUtc = DateTime.MinValue;
        public DateTime FirstPendingDeployUtc = DateTime.MinValue;
        public DateTime FirstUnverifiedUtc = DateTime.MinValue;
        public DateTime FirstBootstrapBlockedUtc = DateTime.MinValue;
        public DateTime FirstBootstrapUnsafeUtc = DateTime.MinValue;
        public DateTime FirstBootstrapNeedsReviewUtc = DateTime.MinValue;
        public DateTime FirstConnectionFailureUtc = DateTime.MinValue;
    }

    public sealed class SiteFlags
    {
        public bool HasMultiGateConflict, HasPendingDeploy, HasBootstrapBlocked, HasConnectionFailure;
        public bool IsProjectUnsafeForAutoBootstrap, IsBootstrapNeedsReview, HasBootstrapIncompleteFileScoped;
        public string ConnectionFailurePhase = "";
        public string BootstrapPreflightReason = "";
        public string ProjectMode = "Standard";
        public string ProjectModeTrigger = "default";
        public bool ProjectModeFromOverride;
    }

    public sealed class SiteScheduling
    {
        public SchedulerStatus Status;
        public bool SchedulerAlive;
        public DateTime NextDueUtc = DateTime.MinValue;
        public DateTime LastScheduleRequestedUtc = DateTime.MinValue;
        public DateTime LastScheduleAppliedUtc = DateTime.MinValue;
        public string LastScheduleReasonCode = "";
        public DateTime RetryBackoffUntilUtc = DateTime.MinValue;
        public string LastCorrectionActionId = "";
        public string LastCorrectionActionCode = "";
    }

    public sealed class SiteConfidence
    {
        /// <summary>0.0 (no evidence) to 1.0 (complete evidence).</summary>
        public double Value;
        public DateTime DerivedAtUtc = DateTime.MinValue;
        public string DerivationBasis = "";
    }

    /// <summary>The site's FTP transport as last observed.</summary>
    public sealed class SiteTransport
    {
        public DateTime LastSuccessUtc = DateTime.MinValue;
        public DateTime LastErrorUtc = DateTime.MinValue;
        public string LastErrorCode = "";
        public int ActiveTransferCount;
        public bool IsErrorStale;
        public bool SuppressConnectionError;
    }
}
