/*
 * Decides whether work may start by recomputing freshness from the snapshot's last full sync time
 * instead of trusting the stored state. If the result is stale and the caller supplied a scan
 * callback, it runs the scan once. On success it stamps both completion times with nowUtc and
 * saves the snapshot, so later checks pass. The result reports the final state, a reason code and
 * a detail string that tells which path was taken.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// This is the hook that must run before ANY sync / verify / align /
    /// push action in GalsaTra. It checks the freshness snapshot, and if
    /// stale, triggers an auto-refresh via a delegate supplied by the caller.
    /// </summary>
    public static class PreTaskAlignmentCheck
    {
        public delegate bool RemoteScanFn(string projectFolder);

        /// <param name="nowUtc">Current UTC time.</param>
        /// <param name="remoteScan">
        /// Optional callback that, if present, is called when the snapshot is
        /// PROJECT_STALE. It must contact the remote and return true only
        /// when the scan has actually completed; the snapshot is then marked
        /// fresh and saved. If it returns false the caller stays blocked.
        /// </param>
        public static CheckResult Run(string projectFolder, DateTime nowUtc, RemoteScanFn remoteScan)
        {
            CheckResult r = new CheckResult();
            r.DecidedAtUtc = nowUtc;
            WorkstationFreshness.FreshnessSnapshot snap = WorkstationFreshness.Load(projectFolder);
            // With no snapshot on disk, the defaults have MinValue completion times, so the first
            // run is always stale and triggers a scan if a callback is given.
            if (snap == null) snap = new WorkstationFreshness.FreshnessSnapshot();

            // Only LastFullSyncCompletedUtc is compared. A threshold of zero or less, which Load
            // gives for a missing key, falls back to the 10-minute active default.
            string decided = WorkstationFreshness.DetermineFreshness(
                nowUtc, snap.LastFullSyncCompletedUtc,
                snap.StalenessThresholdMinutes > 0 ? snap.StalenessThresholdMinutes :
                    WorkstationFreshness.DEFAULT_STALENESS_MINUTES_ACTIVE);

            r.State = decided;
            r.ReasonCode = decided == "READY_TO_WORK"
                ? "pre_task_alignment_check_passed"
                : "pre_task_alignment_check_failed";

            if (decided == "READY_TO_WORK")
            {
                r.AutoRefreshTriggered = false;
                r.Detail = "freshness_ok";
                return r;
            }

            // This is set whenever a callback exists, even if the scan then fails or throws. With
            // no callback, State stays PROJECT_STALE and Detail is left null.
            r.AutoRefreshTriggered = remoteScan != null;
            if (remoteScan != null)
            {
                bool ok = false;
                // An exception from the callback counts as a failed scan and is not passed on.
                try { ok = remoteScan(projectFolder); } catch { ok = false; }
                if (ok)
                {
                    snap.LastFullRemoteScanCompletedUtc = nowUtc;
                    snap.LastFullSyncCompletedUtc = nowUtc;
                    snap.FreshnessState = "READY_TO_WORK";
                    snap.FreshnessStateDecidedAtUtc = nowUtc;
                    snap.AutoRefreshInProgress = false;
                    WorkstationFreshness.Save(projectFolder, snap);
                    r.State = "READY_TO_WORK";
                    r.ReasonCode = "pre_task_alignment_check_passed";
                    r.Detail = "auto_refresh_succeeded";
                }
                else
                {
                    // On failure, State and ReasonCode keep the stale values set above, so the
                    // caller stays blocked.
                    r.Detail = "auto_refresh_failed";
                }
            }
            return r;
        }

        public sealed class CheckResult
        {
            public string State;
            public string ReasonCode;
            public string Detail;
            public bool AutoRefreshTriggered;
            public DateTime DecidedAtUtc;
        }
    }
}
