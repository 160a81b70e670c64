/*
 * Defines the shared vocabulary the client uses to name states, reasons and steps. Enums cover
 * user-facing, sync, cleanup, verification and update states, and string-constant classes hold
 * closed sets of lower snake-case codes such as reason, outcome and trace-step names. Each enum's
 * meaning depends on its member order: the first member is the default value, and any ordered
 * comparison uses the underlying numbers. The constant classes keep closed code sets without enum
 * plumbing. Because those values are const, their text is copied into every caller at compile
 * time. The only mutable state here is the static provider-weak flag in VerifyStrengthConfig.
 */
namespace GalsaTra;

/// <summary>
/// Story-1 primary user-facing state (R1/R8/UI-FE-05). Precedence, ascending:
/// AlignedClean < OperationalWithPendingPublish < OperationalWithReviewable <
/// Paused < BootstrapNeedsReview < AttentionRequiredSystemic < ReadOnlySafe.
/// </summary>
public enum PrimaryState
{
    /// <summary>
    /// AlignedClean is the zero value, so an unset PrimaryState reads as the lowest-precedence
    /// state. Comparing by underlying value follows the precedence listed above for AlignedClean
    /// (0) through ReadOnlySafe (6).
    /// </summary>
    AlignedClean,
    OperationalWithPendingPublish,
    OperationalWithReviewable,
    Paused,
    BootstrapNeedsReview,
    AttentionRequiredSystemic,
    ReadOnlySafe,
    /// <summary>
    /// BootstrapUnsafe takes value 7 by position and is not in the precedence list; a comparison by
    /// underlying value ranks it above ReadOnlySafe (6).
    /// </summary>
    BootstrapUnsafe,
    /// <summary>
    /// The large-project states are pinned to 10 through 13, so 8 and 9 carry no name. Casting
    /// either number to PrimaryState yields an unnamed value that prints as a number, and a numeric
    /// comparison ranks all four large-project states above every state declared before them.
    /// </summary>
    LargeProjectInitialBootstrap = 10,
    LargeProjectIncrementalSync = 11,
    LargeProjectQuiet = 12,
    LargeProjectAttention = 13,
}

public enum ProjectScaleProfile
{
    /// <summary>
    /// Profiles rise in declaration order, from Small (0) to Extreme (3), so an unset profile is
    /// Small. A check for at least Heavy (2) matches Heavy and Extreme.
    /// </summary>
    Small,
    Medium,
    Heavy,
    Extreme,
}

public enum ReasonAudience
{
    /// <summary>
    /// This is not a flags enum: Both is its own value 2, not Technical (0) combined with
    /// UserFacing (1). A filter for technical reasons must therefore accept Both explicitly.
    /// </summary>
    Technical,
    UserFacing,
    Both,
}

/// <summary>
/// Reason categories for the reason-code taxonomy (Reason Contract). Every
/// reason code belongs to exactly one category.
/// EX-DESIGN-2 (Explanation body v1) adds Cycle and Correction categories.
/// </summary>
public enum ReasonCategory
{
    /// <summary>
    /// Watcher is the zero value, so a category that was never assigned reads as Watcher rather
    /// than Unknown (12).
    /// </summary>
    Watcher,
    Publish,
    Verify,
    Shield,
    Bootstrap,
    Incident,
    Ota,
    Retention,
    Ui,
    Network,
    Config,
    System,
    /// <summary>
    /// Members declared after Unknown continue from 13 (Cycle) to 17 (Diagnostic). Appending keeps
    /// the earlier numbers unchanged, while inserting a member above them would shift every later
    /// value.
    /// </summary>
    Unknown,
    /// <summary>Cycle lifecycle and BOOTSTRAP C phases.</summary>
    Cycle,
    /// <summary>Correction lifecycle, scopes, and scheduler trigger semantics.</summary>
    Correction,
    /// <summary>Central scheduler tick causes (scheduler_tick_cause).</summary>
    Scheduler,
    /// <summary>MANIFEST-SNAPSHOT shadow codes: materialization, probes,
    /// comparison, and the bounded-performance path.</summary>
    Snapshot,
    /// <summary>LOG-15A baseline_delta_summary dominant-reason codes:
    /// the DIAGNOSTIC SANITIZER emits the live-vs-baseline asymmetry
    /// bucket that dominates a bounded delta summary.</summary>
    Diagnostic,
}

/// <summary>
/// BOOTSTRAP-IRREGULARITY-CLASSIFICATION v1 (BIC). The typed verdict an
/// operator acts on. It is a bounded recovery classification, not
/// data loss detection.
/// </summary>
public enum BootstrapState
{
    /// <summary>
    /// Healthy is the zero value, so a verdict that was never assigned reads as Healthy.
    /// </summary>
    Healthy,
    Recovering,
    Stalled,
    Blocked,
}

/// <summary>
/// Origin of the current bootstrap phase. The header subtitle must
/// surface that origin so structural frozen-phase states are never read
/// as a fresh RFL pass.
/// </summary>
public enum BootstrapPhaseOrigin
{
    /// <summary>No bootstrap cycle ever ran in this job, or origin not
    /// surfaced (legacy callers, backup-read-only outage path).</summary>
    Unknown,
    /// <summary>Phase comes from a real Snapshot Mode A/B run.</summary>
    Snapshot,
    /// <summary>Phase is the RFL pass advanced by effective cycles.</summary>
    RflFallback,
    /// <summary>Roster contains both Snapshot and Rfl BootstrapCycleOpened
    /// events in this job (Snapshot B opened after F6 cleared it).</summary>
    Mixed,
}

/// <summary>
/// Outcome vocabulary of a snapshot probe event, pinned by the
/// baseline-preflight-invariant fitness check. skipped/benign/warnings/suspicious
/// are classification results, not failures; failed is a real probe failure
/// and is still reported with a classified reason (the H11 carrier precedent).
/// </summary>
public static class BootstrapProbeOutcome
{
    /// <summary>
    /// As public constants, these texts are copied into each caller when it compiles, so changing a
    /// value also needs callers rebuilt. Failed and Skipped share their text with the
    /// PublishTraceDecision constants of the same names, yet they are separate constants.
    /// </summary>
    public const string Skipped = "skipped";
    public const string Benign = "benign";
    public const string Warnings = "warnings";
    public const string Suspicious = "suspicious";
    public const string Failed = "failed";
}

public static class VerifyReasonCode
{
    public const string HashMatchFull = "hash_match_full";
    /// <summary>
    /// Constant names and their text do not always match: HashMatchCriticalForced holds
    /// strengthened_verify_on_critical_content and ProbeUnknown holds probe_unknown_after_store.
    /// Searching emitted codes therefore needs the text, not the name.
    /// </summary>
    public const string HashMatchCriticalForced = "strengthened_verify_on_critical_content";
    public const string SizeMatchOnly = "size_match_only";
    public const string ExistsConfirmed = "exists_confirmed";
    public const string ProviderWeakEvidence = "provider_weak_evidence";
    /// <summary>
    /// Critical content strengthening was required, but the file is above
    /// VerifyHashCriticalMaxBytes. The hard size cap intentionally wins: the
    /// file ends with a valid size-only VERIFY_OK and Core must emit a
    /// separate VERIFY_SIZE_ONLY_FALLBACK audit event.
    /// </summary>
    public const string CriticalSizeOnlyBeyondCap = "critical_size_only_beyond_cap";
    public const string ProbeUnknown = "probe_unknown_after_store";
    public const string ListingWeakAfterStore = "listing_weak_after_store";
    public const string Stor226OnlyNoProbe = "stor_226_only_no_probe";
    public const string ProviderAnomalyDetected = "provider_anomaly_detected";
    public const string RemoteMissingAfterStore = "remote_missing_after_store";
    public const string HashMismatch = "hash_mismatch";
    public const string RemoteNotVisibleAfterRename = "remote_not_visible_after_rename";
    public const string DownloadFailedForVerify = "download_failed_for_verify";
}

/// <summary>
/// VERIFY STRENGTH POLICY v1 (S1-S7) — the shared threshold and taxonomy.
/// </summary>
/// <remarks>
/// There is ONE VERIFY_HASH_CRITICAL_MAX_BYTES (10 MiB) with no per-purpose
/// fork. A critical artifact above the cap does not fetch an unbounded body; it
/// ends as a weak VERIFY_OK and raises the separate
/// VERIFY_SIZE_ONLY_FALLBACK audit event.
/// </remarks>
public static class VerifyStrengthConfig
{
    /// <summary>
    /// Routine full-verify ceiling (S4): files above this size never posture
    /// through the body-fetch path — they land at Standard. 256 KiB.
    /// </summary>
    public const long StandardSizeThresholdBytes = 262_144L;

    /// <summary>
    /// The single full-body verification ceiling (S2), 10 MiB.
    /// </summary>
    public const long VerifyHashCriticalMaxBytes = 10_485_760L;

    /// <summary>
    /// Configured provider-weak signal (D2, S7). True only when
    /// the remote profile itself is documented weak, never for one occurrence.
    /// </summary>
    public static bool ProviderWeakEvidenceSuspected;
}

/// <summary>Shield incident keys and reason codes (L5-H, L5-I).</summary>
public static class ShieldReasonCode
{
    /// <summary>Rule B (L5-H): same path/artifact new SHA-256, parent Δ negative</summary>
    public const string PossibleHashRollbackSamePath = "possible_hash_rollback_same_path";
    /// <summary>Rule B' (L5-kernel HG2): same critical realm whose delta is present but too weak to emit Rule C</summary>
    public const string PossibleHashRollbackSamePathCritical = "possible_hash_rollback_same_path_critical";
    /// <summary>Rule C (L5-H): same path toggles to previous signature while newer exists</summary>
    public const string PossibleRapidOscillation = "possible_rapid_oscillation";
    /// <summary>L5-REAL-FILES-V1: Log-like reuse — non-critical (P6).</summary>
    public const string RotatedLogLikeReuse = "rotated_log_like_reuse";
    /// <summary>L5-REAL-FILES-V1: Backup-like reuse — non-critical (P6).</summary>
    public const string HistoricalBackupLikeReuse = "historical_backup_like_reuse";
    /// <summary>L5-REAL-FILES-V1: Derived/Temp historical/newer reuse, any path (P6).</summary>
    public const string DerivedTempHistoricalReuse = "derived_temp_historical_reuse";
    /// <summary>L5-REAL-FILES-V1: no prior history for the path, unchanged (P6).</summary>
    public const string BenignHistoricalReuseNoHistory = "benign_no_history_for_path";
    /// <summary>L5-REAL-FILES-V1: explicit operator release (invariant 3) —
    /// the next Shield pass treats the file as reviewed, never mutates
    /// the remote.</summary>
    public const string UserAcceptedRollback = "user_accepted_rollback";
}

/// <summary>
/// L5-REAL-FILES-V1: Site File Classification v1. Shield consumes File_Class
/// exactly as: Source- and Backup-like files are NOT ordinary
/// non-critical noise (old SHA-256 partners are normal release/versioning
/// references); Log-like files suppress the oscillation rule but keep the
/// hash rule and the operator proposal; Derived/Temp is temporary noise.
/// Critical Content wins even when the path also matches a non-critical class.
/// </summary>
public enum FileClass
{
    /// <summary>
    /// Unknown is the zero value, so an unset class reads as Unknown, not Critical.
    /// </summary>
    Unknown,
    SourceLike,
    BackupLike,
    LogLike,
    DerivedOrTemp,
    /// <summary>
    /// Critical is the last value (5); the precedence over other classes described above is not
    /// carried by the numeric order.
    /// </summary>
    Critical,
}

public enum SyncSeverity
{
    /// <summary>
    /// OK is the zero value; the later members carry no stated ranking, so comparing them by number
    /// has no defined meaning here.
    /// </summary>
    OK,
    Warning,
    Blocking,
    Conflict,
    UpdateRequired,
}

public enum ConnectionPhase
{
    /// <summary>
    /// Unknown is the zero value. The failure phases for DNS, authentication, remote path and
    /// timeout sit between AccessOk and RetryingAccess as separate values.
    /// </summary>
    Unknown,
    CheckingAccess,
    AccessOk,
    DnsFailure,
    AuthFailure,
    RemotePathFailure,
    ServerTimeout,
    RetryingAccess,
    AttentionRequired,
}

/// <summary>
/// EVT-04 producer-side log fields, distinct from the classification
/// vocabulary.
/// </summary>
public enum EventClass
{
    /// <summary>
    /// Observed is the zero value and Purged the last (9), so an unset event class reads as
    /// Observed.
    /// </summary>
    Observed,
    Classified,
    Decided,
    Executed,
    Verified,
    Derived,
    Surfaced,
    Suppressed,
    Retained,
    Purged,
    Invariant,
    Failed,
    Audit,
}

public enum CriticalContentClass
{
    /// <summary>
    /// AlwaysDeepVerify is the zero value, so an unset CriticalContentClass selects it.
    /// </summary>
    AlwaysDeepVerify,
    DeepVerifyIfTouched,
    NeverSparse,
}

/// <summary>
/// Verification strength, weakest first, so strength comparisons can use
/// the declaration order.
/// </summary>
public enum VerifyLevel
{
    /// <summary>
    /// Failed is 0, so an unset level reads as Failed. With the weakest-first order, a check such
    /// as level &gt;= Standard passes Standard (2) and Strengthened (3) and rejects Weak (1).
    /// </summary>
    Failed,
    Weak,
    Standard,
    Strengthened,
}

public enum UserFacingSiteState
{
    /// <summary>
    /// Unknown is the zero value, so a site never evaluated reads as Unknown rather than Aligned.
    /// </summary>
    Unknown,
    Aligned,
    Analyzing,
    Syncing,
    SecurityCheck,
    Waiting,
    AttentionRequired,
    Error,
    Paused,
}

/// <summary>
/// EX-DESIGN-2: correction lifecycle stages.
/// </summary>
public enum CorrectionLifecycleState
{
    /// <summary>
    /// Planned is the zero value, so an unset correction state reads as Planned.
    /// </summary>
    Planned,
    Applied,
    Verified,
    SkippedAlreadyHealthy,
    Failed,
}

/// <summary>
/// Activity state for the Transmission UI component.
/// Represents the current desktop activity from the user's perspective.
/// </summary>
public enum ActivityState
{
    /// <summary>
    /// Idle is the zero value. Analyzing and Syncing share names with UserFacingSiteState members,
    /// but the numbers differ: Analyzing is 1 here and 2 there. Converting between the two enums by
    /// number would therefore pick the wrong member.
    /// </summary>
    Idle,
    Analyzing,
    Syncing,
    Waiting,
}

/// <summary>
/// Visual rendering mode for ProgressComponent.
/// </summary>
public enum ProgressMode { None, Indeterminate, Segmented, Linear }

/// <summary>
/// W3 BADGE POLICY v1 (S1/S2) — color is a derived retinal channel over
/// semantics the producer already owns (severity enum, orthogonal condition flags).
/// This taxonomy owns no state: it only names WHICH fixed color role a condition
/// wears, so all color stays centralized in *Colors.
/// </summary>
public enum BadgeColorRole
{
    /// <summary>
    /// Muted is the zero value, so a condition with no assigned role reads as Muted.
    /// </summary>
    Muted,
    Success,
    Brand,
    Warning,
    Danger,
    Info,
}

/// <summary>
/// Closed cleanup operation status alphabet (cleanup operation v1, R4).
/// A row is appliable ONLY at VERIFIED; EXECUTED/RESURRECTED are non-actionable
/// terminal unless explicitly pruned.
/// </summary>
public enum CleanupPathStatus
{
    /// <summary>
    /// Pending is the zero value. The preimage and remote-delete steps each have an in-progress
    /// member followed by its completed member, and LocalDeleteInProgress is followed directly by
    /// Executed.
    /// </summary>
    Pending,
    PreimageInProgress,
    PreimageComplete,
    RemoteDeleteInProgress,
    RemoteDeleteVerified,
    LocalDeleteInProgress,
    Executed,
    /// <summary>
    /// Verified is 7, after Executed (6), but Resurrected (8) and Failed (9) follow it. A numeric
    /// check for at least Verified would also match those two, so testing whether a row is
    /// appliable needs an equality check.
    /// </summary>
    Verified,
    Resurrected,
    Failed,
}

public enum PreimageSource
{
    /// <summary>
    /// This is not a flags enum: LocalAndRemote is its own value 2, not Local (0) combined with
    /// Remote (1). A check for a remote preimage must therefore accept both Remote and
    /// LocalAndRemote.
    /// </summary>
    Local,
    Remote,
    LocalAndRemote,
}

/// <summary>
/// Closed preimage retention state alphabet (cleanup operation v1, R5).
/// </summary>
public enum PreimageRetentionState
{
    /// <summary>
    /// Protected is the zero value, so an unset retention state reads as Protected, not Eligible.
    /// </summary>
    Protected,
    Retained,
    Eligible,
    Degraded,
}

/// <summary>
/// ORTHOGONAL-R1 R5 sync-phase vocabulary.
/// A phase name alone must never change the headline: only the
/// orthogonal flags (MandatoryPublishPending, AttentionRequired, Blocking,
/// DegradedOrRecovering, ReadOnlySafe) may.
/// </summary>
public enum SyncPhase
{
    /// <summary>
    /// Idle is the zero value. PausedRequested and Paused are separate values, so a pause that was
    /// asked for but not yet reached can be told apart from one that was reached.
    /// </summary>
    Idle,
    TickScheduled,
    CheckingRemote,
    LoadingJournal,
    ApplyingInbound,
    ReconcilingLocal,
    PublishingOutbound,
    CommittingBatch,
    PausedRequested,
    Paused,
    Recovering,
    Degraded,
    Blocked,
}

/// <summary>
/// OTA Decision Trace v1: update-decision outcome.
/// </summary>
public enum OtaApplyDecision
{
    /// <summary>
    /// Unknown is the zero value and distinct from Failed (4), so an outcome that was never
    /// recorded does not read as a failure.
    /// </summary>
    Unknown,
    Proceeding,
    Succeeded,
    RolledBack,
    Failed,
}

/// <summary>
/// Closed OTA stage alphabet, written in apply-script order.
/// </summary>
public enum OtaApplyStage
{
    /// <summary>
    /// None is 0 and the stages run from 1 to 12 in script order, so a later stage compares higher.
    /// Rollback (12) also compares higher than ApplySuccess (10), so having reached at least
    /// ApplySuccess by number does not mean the apply succeeded.
    /// </summary>
    None,
    CheckInitiated,
    DownloadStarted,
    DownloadCompleted,
    ApplyBeginning,
    ProcessEnded,
    BackupCreated,
    MovePerformed,
    SizeVerified,
    HashVerified,
    ApplySuccess,
    PostRestartVerify,
    Rollback,
}

/// <summary>
/// Stable OTA reason codes (NO_PROSE invariant: never free text).
/// </summary>
public static class OtaApplyReasonCode
{
    public const string None = "";
    public const string CheckOk = "check_ok";
    public const string CheckFailed = "check_failed";
    public const string DownloadMissing = "download_missing";
    public const string DownloadHashMismatch = "download_hash_mismatch";
    public const string HashParseFailed = "hash_parse_failed";
    public const string BackupFailed = "backup_failed";
    public const string MoveTempToCurrentFailed = "move_temp_to_current_failed";
    public const string ExeMissingAfterApply = "exe_missing_after_apply";
    public const string SizeCheckFailed = "size_check_failed";
    public const string Sha256Mismatch = "sha256_mismatch";
    public const string ApplySuccessful = "apply_successful";
    public const string RestartFailed = "restart_failed";
    public const string RollbackInvoked = "rollback_invoked";
    public const string RollbackNoBackup = "rollback_no_backup_available";
    public const string DefenderSuspected = "defender_or_quarantine_suspected";
    public const string ApplyScriptFailed = "apply_script_failed";
    public const string BatchTruncated = "batch_log_truncated_or_missing";
}

/// <summary>
/// PUB-BUGFIX-PATH-LIFECYCLE v1 — CLOSED set of trace steps a path's
/// publish chain is drilled into. Plain string constants, no enum
/// plumbing, so no switch anywhere can go non-exhaustive.
/// </summary>
public static class PublishTraceStep
{
    /// <summary>
    /// Step codes are plain strings, so any text compiles wherever a step is expected; only these
    /// nine values belong to the closed set.
    /// </summary>
    public const string CandidateDetected = "candidate_detected";
    public const string GateDecision = "gate_decision";
    public const string ShieldDecision = "shield_decision";
    public const string QuarantineAction = "quarantine_action";
    public const string StagingUpload = "staging_upload";
    public const string HashcacheTransition = "hashcache_transition";
    public const string VerifyDecision = "verify_decision";
    public const string PendingTransition = "pending_transition";
    public const string FinalOutcome = "final_outcome";
}

public static class PublishTraceDecision
{
    /// <summary>
    /// Outcome codes kept as a closed set separate from the step names. They cover allow, gate and
    /// shield blocks, quarantine, upload and verify results, pending and confirmed states, and
    /// failures.
    /// </summary>
    public const string Allow = "allow";
    public const string BlockGate = "block_gate";
    public const string BlockShield = "block_shield";
    public const string Quarantined = "quarantined";
    public const string Uploaded = "uploaded";
    public const string VerifyOk = "verify_ok";
    public const string VerifyFailed = "verify_failed";
    public const string Pending = "pending";
    public const string Confirmed = "confirmed";
    public const string Deferred = "deferred";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
    public const string Info = "info";
}
