/*
 * Re-checks plans waiting in the completed-pending-verify state to see whether their deleted files
 * have reappeared on the remote side. Each call loads every plan, then bumps and saves the cycle
 * counter of each pending plan it reaches. A plan is probed only after two cycles or two minutes
 * since execution. Its Executed paths are probed one by one, and each result is written both to
 * the store and to the in-memory plan, under a budget of five probes per call shared by all plans.
 * A plan with any reappearing path moves to user review; one with no Executed paths left moves to
 * completed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalsaTra;

namespace GalsaTra
{
    /// <summary>
    /// Durable cleanup-verification.
    ///
    /// Once a cleanup plan has actually deleted a path (status=Executed), the
    /// verifier re-probes the remote to confirm the file is still gone. If it
    /// reappears, that's a resurrection signal — the cleanup is no longer
    /// durably effective and the plan flips to requires_user_review (user
    /// must re-confirm).
    ///
    /// Gating: a plan is verified only once at least MIN_CYCLES_BEFORE_VERIFY
    /// cycles have elapsed since completion, or MIN_AGE_BEFORE_VERIFY
    /// wall-clock time has passed since execute_completed_utc.
    ///
    /// MAX_PATHS_PER_SCAN caps how many paths the verifier probes per call,
    /// across all plans.
    /// </summary>
    public static class CleanupVerifier
    {
        public const int MAX_PATHS_PER_SCAN = 5;
        public const int MIN_CYCLES_BEFORE_VERIFY = 2;
        // Minimum wall-clock delay between cleanup execution and
        // verification. Cycle-count gating alone fired the verifier on the
        // FIRST cycle after execute, before the cloud sync daemon had
        // (a) possibly recreated the deleted file or (b) propagated the
        // tombstone to peers. 2 minutes is a conservative buffer that lets
        // cloud sync close the gap.
        public static readonly TimeSpan MIN_AGE_BEFORE_VERIFY = TimeSpan.FromMinutes(2);

        public static void RunPendingVerifications(
            string siteName,
            string syncDir,
            SC siteCfg,
            string projectFolderLocal,
            DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(syncDir)) return;
            try
            {
                var allPlans = CleanupIntentStore.LoadAllPlans(syncDir);
                // Shared across plans, this counts probed paths, not plans. Once it reaches five,
                // the outer check stops the scan before later plans get their cycle counter
                // bumped.
                int pathsChecked = 0;
                foreach (var p in allPlans)
                {
                    if (pathsChecked >= MAX_PATHS_PER_SCAN) break;
                    if (p.Status != CleanupPlanStatus.CompletedPendingVerify) continue;
                    // Bump cycle counter
                    p.IncrementCycleCount();
                    CleanupIntentStore.UpdatePlanStatus(syncDir, p);

                    // Gate verification on either:
                    //   (a) at least MIN_CYCLES_BEFORE_VERIFY cycles
                    //       have elapsed since completion, OR
                    //   (b) at least MIN_AGE_BEFORE_VERIFY wall-clock time
                    //       has passed since execute_completed_utc.
                    bool byCycles = p.CycleCountSinceCompletion >= MIN_CYCLES_BEFORE_VERIFY;
                    // DateTime.MinValue means no completion time was recorded, so such a plan can
                    // pass only by cycle count.
                    bool byAge = p.ExecuteCompletedUtc != DateTime.MinValue &&
                                 (nowUtc - p.ExecuteCompletedUtc) >= MIN_AGE_BEFORE_VERIFY;
                    if (!byCycles && !byAge) continue;

                    int verified = 0, resurrected = 0;
                    var resurrectedRels = new List<string>();
                    for (int i = 0; i < p.Paths.Count; i++)
                    {
                        // The budget can run out partway through a plan. Untouched paths keep
                        // Executed status, which keeps the plan pending so the next call resumes
                        // with them, while paths marked in an earlier call fail the Executed
                        // filter and are skipped.
                        if (pathsChecked >= MAX_PATHS_PER_SCAN) break;
                        var pp = p.Paths[i];
                        if (pp.Status != CleanupPathStatus.Executed) continue;
                        pathsChecked++;

                        // Probe remote existence
                        bool existsRemote = false;
                        // With no site configuration the path counts as absent and is marked
                        // Verified; when the probe throws or cannot tell (Unknown), the path
                        // stays Executed for a later call. Only Missing counts as absent.
                        if (siteCfg != null)
                        {
                            try
                            {
                                string remoteFile = FO.RP(siteCfg.Ro, pp.PathRel);
                                var state = FO.ProbeExistsStrict(siteCfg, remoteFile);
                                if (state == FO.RemoteExistenceState.Unknown) continue;
                                existsRemote = (state == FO.RemoteExistenceState.Exists);
                            }
                            catch { continue; }
                        }
                        if (existsRemote)
                        {
                            // Resurrection: file was deleted but is back on
                            // remote. Mark plan as requires_user_review.
                            CleanupIntentStore.UpdatePathStatus(syncDir, p.PlanId, pp.PathRel,
                                CleanupPathStatus.Resurrected, "verifier_remote_still_exists");
                            // The in-memory status is updated along with the stored one, so the
                            // Executed scan below sees this call's results.
                            pp.Status = CleanupPathStatus.Resurrected;
                            resurrected++;
                            resurrectedRels.Add(pp.PathRel);
                        }
                        else
                        {
                            // Local file ALSO still exists post-cleanup means
                            // the local delete failed; that's a separate
                            // problem. Verify only counts remote-side.
                            string localFile = Path.Combine(projectFolderLocal, pp.PathRel);
                            // The local check only logs. It never changes the path's status or the
                            // plan's outcome.
                            bool localStillThere = File.Exists(localFile);
                            if (localStillThere)
                            {
                                FO.Log("CLEANUP_VERIFIER: local file still exists post-cleanup path=" +
                                       pp.PathRel + " (CleanupGuard suppression failed?)");
                            }
                            CleanupIntentStore.UpdatePathStatus(syncDir, p.PlanId, pp.PathRel,
                                CleanupPathStatus.Verified, "");
                            pp.Status = CleanupPathStatus.Verified;
                            verified++;
                        }
                    }

                    // Resurrection wins over completion: the plan goes to review and the continue
                    // skips the completion check, even if other paths verified.
                    if (resurrected > 0)
                    {
                        try {
                            p.MarkRequiresUserReview("resurrection_detected_count=" + resurrected);
                            CleanupIntentStore.UpdatePlanStatus(syncDir, p);
                            // A failure in this emit is swallowed, so the plan log entry below is
                            // still appended.
                            try { SnLog.Emit("diagnostic", "cleanup_plan_requires_user_review", EventClass.Decided, EventLevel.Error, null, null,
                                "cleanup_plan_requires_user_review", null, 0, new Dictionary<string, object> {
                                    {"site", siteName ?? ""}, {"plan_id", p.PlanId},
                                    {"resurrected_count", resurrected},
                                    {"resurrected_paths", string.Join(",", resurrectedRels.ToArray())},
                                    {"trigger", "verifier_resurrection_detected"}
                                }); } catch {}
                            CleanupIntentStore.AppendLog(syncDir, p.PlanId,
                                "cleanup_plan_requires_user_review",
                                "{\"resurrected_count\":" + resurrected + ",\"trigger\":\"verifier_resurrection_detected\"}");
                        } catch (InvalidOperationException) { /* transition illegal — guard */ }
                        continue;
                    }

                    // All executed paths verified → 'completed'.
                    bool anyExecuted = false;
                    for (int i = 0; i < p.Paths.Count; i++)
                    {
                        if (p.Paths[i].Status == CleanupPathStatus.Executed) { anyExecuted = true; break; }
                    }
                    // The plan completes only when no path remains Executed, which includes a plan
                    // whose paths were all handled in earlier calls or never executed.
                    if (!anyExecuted)
                    {
                        try {
                            // MarkCompleted and the status save share one try. If the transition
                            // throws InvalidOperationException, nothing is saved or logged and the
                            // plan stays pending.
                            p.MarkCompleted();
                            CleanupIntentStore.UpdatePlanStatus(syncDir, p);
                            try { SnLog.Emit("diagnostic", "cleanup_plan_completed", EventClass.Verified, EventLevel.Info, null, null,
                                "cleanup_plan_completed", null, 0, new Dictionary<string, object> {
                                    {"site", siteName ?? ""}, {"plan_id", p.PlanId},
                                    {"verified_count", verified + (p.Paths.Count - resurrected)}
                                }); } catch {}
                            CleanupIntentStore.AppendLog(syncDir, p.PlanId,
                                "cleanup_plan_completed",
                                "{\"verified_count\":" + verified + "}");
                        } catch (InvalidOperationException) { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception not caught above ends the whole call and is only logged. Plans not
                // yet reached wait for the next call.
                FO.Log("CLEANUP_VERIFIER: RunPendingVerifications error site=" + siteName +
                       " ex=" + ex.Message);
            }
        }
    }
}
