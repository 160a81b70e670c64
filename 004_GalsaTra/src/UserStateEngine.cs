/*
 * Two plain data holders for per-project UI state, with no logic of their own. UserStateContext
 * gathers the raw facts for one project: execution, bootstrap, incidents, queue, connection and
 * live progress. DerivedUserState holds the user-facing result: state, badge, progress mode and
 * value, and texts.
 */
using System;
using System.Collections.Concurrent;

namespace GalsaTra
{
    /// <summary>
    /// All fields are public and mutable. With the defaults (counts 0, flags false, strings "",
    /// CurrentPhase "idle"), an unfilled context reads as an idle project with nothing pending.
    /// </summary>
    public class UserStateContext
    {
        public bool Running;
        public int ProgPercent;
        public int FileTotal;
        public int FileDone;
        public int TotalProjectFiles;
        public int IncidentCount;
        public int ExternalWriteCount;
        public bool HasDivergence;
        public bool WatcherClean;
        /// <summary>
        /// Stays DateTime.MinValue until it is set.
        /// </summary>
        public DateTime LastProgressUtc;
        // If true: engine is idle by user choice (paused).
        public bool PausedManually;
        // Consecutive-retry counter.
        public int ConsecutiveRetries;
        // Stato del bootstrap in corso.
        public bool BootstrapInProgress;
        public int BootstrapDone;
        public int BootstrapTotal;
        public int BootstrapMissing;

        // Official execution/schedule/retry flags.
        public bool IsExecuting;
        public bool IsScheduled;
        public bool IsRetrying;
        public bool HasOpenIncidents;
        // Outbound still unverified by the per-file authority.
        public bool HasUnverifiedOutbound;
        // Stato distinto dei blocchi bootstrap.
        public bool HasBootstrapBlocked;
        // Connection-failure signal, distinct from HasEngineError.
        public bool HasConnectionFailure;
        // Phase of the connection failure.
        public ConnectionPhase ConnectionFailurePhase;
        // Count of currently-open incidents.
        public int OpenIncidentCount;
        // Count of unverified outbound transfers.
        public int UnverifiedOutboundCount;
        public bool QueueBlockedByIncident;
        // First sync of this project completed.
        public bool FirstSyncCompleted;

        // Campi di avanzamento live (file/byte/eta).
        public int LpFilesScanned;
        /// <summary>
        /// The Lp counters use int for file counts and long for bytes and remaining seconds.
        /// </summary>
        public int LpFilesToTransfer;
        public int LpFilesTransferred;
        public int LpFilesPending;
        public int LpFilesSkippedCandidates;
        public long LpBytesToTransfer;
        public long LpBytesTransferred;
        public long LpEstimatedRemainingSeconds;
        public bool LpNonConvergingSignal;
        public DateTime LastProgressTickUtc;
        public int LastProgressPct;
        public int SecondsUntilNextSync;
        public bool HasEngineError;
        public bool IsBlockedByOtaPending;
        // Bootstrap declared structurally unsafe (e.g. empty projectId). Distinct from
        // HasEngineError.
        public bool IsProjectUnsafeForAutoBootstrap;
        // Bootstrap incompleto limitato a file; motivo amichevole in BootstrapPreflightReason.
        public bool HasBootstrapIncompleteFileScoped;
        public int BootstrapIncompleteFileCount;
        public string BootstrapPreflightReason = "";
        // Bootstrap incompleto che richiede revisione.
        public bool IsBootstrapNeedsReview;
        public string FirstBootstrapNeedsReviewUtc = "";
        public bool HasPendingDeploy;
        public int PendingDeployCount;
        /// <summary>
        /// The First*Utc fields are strings, not DateTime, and empty means not set; nothing here
        /// parses them.
        /// </summary>
        public string FirstIncidentUtc = "";
        public string FirstUnverifiedUtc = "";
        public string FirstBootstrapBlockedUtc = "";
        public string FirstConnectionFailureUtc = "";
        public string FirstBootstrapUnsafeUtc = "";
        public string FirstPendingDeployUtc = "";

        // Global queue gate.
        public bool IsQueuedForLock;
        /// <summary>
        /// Empty unless IsQueuedForLock is set and a holder is named.
        /// </summary>
        public string QueueWaitingFor = "";

        // Slow-scan visibility.
        public bool IsInSlowScanPhase;
        public int PhaseProgressDone;
        public int PhaseProgressTotal;
        public int PhaseUploaded;
        public int PhaseDownloaded;

        // Coordinator fields snapshotted before derivation.
        public string CoordLastActivity = "";
        public string CoordLastDecision = "";
        public string StatusRaw = "";
        public string CurrentPhase = "idle";

        /// <summary>
        /// The field initializers supply every default, so this constructor has nothing to do.
        /// </summary>
        public UserStateContext() { }
    }

    /// <summary>
    /// Strings start as "", numbers as 0 and flags as false; the enum fields start at their zero
    /// value.
    /// </summary>
    public class DerivedUserState
    {
        public UserFacingSiteState State;
        public int SecondsUntilNextSync;
        public int ProgressDone;
        public int ProgressTotal;
        public bool ShowProgressBar;
        public bool IsAttentionLevel;
        public BadgeColorRole BadgeColor;
        public ProgressMode ProgressMode;
        /// <summary>
        /// A double with no range check here; it is set alongside ProgressMode.
        /// </summary>
        public double ProgressValue;
        public int StaleSeconds;
        public int RetryAttempt;
        public bool CanPause;

        public string PrimaryText = "";
        public string SecondaryText = "";
        public string BadgeLabel = "";
        public string ReasonCode = "";
        public string ReasonSummary = "";
        public string RecommendedAction = "";
        public string AttentionSince = "";
    }
}
