/*
 * Keeps the remote state recovery calls, each passing a "RemoteStateRecovery.<member>" label to
 * LegacyRetired.CountLegacyJournalRead before returning. Recovery always reports
 * HEALTHY_NO_ACTION, nothing is ever marked blocked, and the preview, baseline and JSON helpers
 * return null or false. No site or cycle state is kept, so the mark, check and clear calls need no
 * particular order.
 */
using System.Security.Cryptography;

namespace GalsaTra {
public static class RemoteStateRecovery {
    /// <summary>
    /// Returning HEALTHY_NO_ACTION rather than FAILED_FAIL_OPEN lets a caller go on as if no
    /// rebuild were needed; siteName, cfg and cycleId are ignored.
    /// </summary>
    internal static RecoveryStatus AutoRebuildOnCycleStart(string siteName, SC cfg, string cycleId) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.AutoRebuildOnCycleStart"); return RecoveryStatus.HEALTHY_NO_ACTION; }

    internal static void MarkUploadPhaseBlocked(string siteName, string cycleId) {
        LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.MarkUploadPhaseBlocked"); }
    /// <summary>
    /// MarkUploadPhaseBlocked keeps nothing, so this is false even right after a mark for the same
    /// siteName and cycleId.
    /// </summary>
    internal static bool IsUploadPhaseBlocked(string siteName, string cycleId) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.IsUploadPhaseBlocked"); return false; }
    internal static void ClearUploadPhaseBlocked(string siteName) {
        LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.ClearUploadPhaseBlocked"); }

    // ─── Build the classification report (read-only) ───

    internal static RecoveryReport BuildPreview(string siteName, SC cfg) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.BuildPreview"); return null; }

    // ─── Apply safe baseline ───

    internal static bool ApplySafeBaseline(string siteName, SC cfg, RecoveryReport report) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.ApplySafeBaseline"); return false; }

    internal static string JsonEsc(string s) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.JsonEsc"); return null; }

    // ─── Diagnostic persistence ───
    internal static void PersistPreview(string projectFolder, RecoveryReport report) {
        LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.PersistPreview"); }

    internal static void ResetCycleCounter(string siteName, string cycleId) {
        LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.ResetCycleCounter"); }
    /// <summary>
    /// False means the cap is never reported as reached, however many times this is called for one
    /// cycle.
    /// </summary>
    internal static bool RegisterNoBaselineAttemptAndCheckCap(string siteName, string cycleId) { LegacyRetired.CountLegacyJournalRead("RemoteStateRecovery.RegisterNoBaselineAttemptAndCheckCap"); return false; }

    // ─── Types ───
    public enum Classification {
        SAFE_REMOTE_BASELINE,
        LOCAL_EQUALS_REMOTE,
        LOCAL_ONLY_NEEDS_REVIEW,
        LOCAL_DIFFERS_REMOTE_NEEDS_REVIEW,
        REMOTE_ONLY_DOWNLOAD_CANDIDATE,
        CONFLICT_NEEDS_REVIEW,
        UNKNOWN_NO_REMOTE_HASH,
        SKIP_SYNC_INTERNAL,
        SKIP_OUT_OF_SCOPE
    }

    /// <summary>
    /// Within this class only HEALTHY_NO_ACTION is ever returned.
    /// </summary>
    public enum RecoveryStatus {
        HEALTHY_NO_ACTION,
        APPLIED_SAFE_BASELINE,
        PREVIEW_ONLY_BLOCKED,
        FAILED_FAIL_OPEN
    }

    public sealed class ClassifiedEntry {}
    public sealed class RecoveryReport {}

    private static readonly object _legacyRetiredTypeInit = new object();
}
} // namespace GalsaTra
