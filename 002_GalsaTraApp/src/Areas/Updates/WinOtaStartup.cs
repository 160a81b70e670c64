/*
 * Keeps the pre-UI update decisions as static state for later calls. OnLaunch stores the config
 * decision and the Core's launch result. OnCleanExit writes the clean-shutdown marker only when
 * that stored config is enabled, so it does nothing unless OnLaunch ran first. OnCoreFailed
 * rebuilds its own decision from live inputs rather than reading Config. Each entry point swallows
 * exceptions and falls back to its neutral answer: false, -1 or nothing.
 */
using System;
using GalsaTra.App.Services;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// The moments of the checked-update flow that happen OUTSIDE the UI:
    ///
    ///   OnLaunch      - first thing Program.Main does.  Decides whether
    ///                   the updater runs, lets the Core record this
    ///                   launch and possibly roll back to the old exe
    ///                   (the Avalonia window does not exist yet).
    ///
    ///   OnCoreFailed  - Program.cs asks us when the Core did not come up:
    ///                   inside the probation window the rollback stands
    ///                   in for the exit.
    ///
    ///   OnCleanExit   - marks a normal shutdown.
    ///
    /// Neither downloads.  Everything that could go wrong is contained here:
    /// the caller is Program.Main, and an exception out of here must never
    /// prevent the app from deciding what to do next.
    /// </summary>
    public static class WinOtaStartup
    {
        /// <summary>The config decision received at launch (for logs and the Settings block).</summary>
        public static WinOtaConfig Config { get; private set; }

        /// <summary>What OnLaunch found.</summary>
        public static CoreOtaWin.LaunchResult Launch { get; private set; }

        /// <summary>
        /// What the first thing does.  On <c>true</c> Avalonia must NOT
        /// be started and the process is about to close (the Core launched
        /// the rollback).
        /// </summary>
        public static bool OnLaunch(bool sampleMode)
        {
            try
            {
                WinOtaConfig cfg = WinOtaConfig.ForThisProcess(sampleMode);
                Config = cfg;
                if (!cfg.Enabled)
                {
                    // Say so once, quietly.
                    if (!sampleMode && CoreBoot.IsLoaded)
                    {
                        try
                        {
                            FO.Log("WIN_OTA off reason=" + cfg.OffReason +
                                   (cfg.DevMarker.Length > 0 ? " marker=" + cfg.DevMarker : "") +
                                   " exe=" + System.IO.Path.GetFileName(cfg.ExePath));
                        }
                        catch { }
                    }
                    return false;
                }

                // Launch is set only when the updater is enabled, and stays null otherwise.
                // WinOtaWiring reads its ConsecutiveFailures from here.
                Launch = CoreOtaWin.OnLaunch(null);
                try
                {
                    AppLog.OTA("WIN_OTA launch version=" + SyncProtocol.CURRENT_GATE +
                               " exe=" + System.IO.Path.GetFileName(cfg.ExePath) +
                               " previous=" + (Launch.PreviousUnclean ? "unclean" : Launch.PreviousOtaRestart ? "ota_restart" : "clean_or_none") +
                               " probation=" + Launch.Probation +
                               " crashes=" + Launch.ProbationCrashes +
                               " apply_batch_kept=" + Launch.ApplyBatchKept +
                               " apply_batch_stopped=" + Launch.ApplyBatchStopped +
                               " watch_sees_exe=" + Launch.WatchSeesThisExe +
                               " rollback=" + Launch.RollbackLaunched);
                }
                catch { }

                // true means the Core started the rollback, and the caller must not start
                // Avalonia.
                return Launch.RollbackLaunched;
            }
            catch
            {
                // On any exception the answer is false, so the app goes on to start normally.
                return false;
            }
        }

        /// <summary>
        /// Program.cs saw the Core not coming up: if this process is in
        /// probation, the rollback IS the exit - so exit.  Returns the
        /// exit code, or -1 for "not for us, carry on".
        /// </summary>
        public static int OnCoreFailed(bool sampleMode, CoreBootStatus status)
        {
            try
            {
                // Sample mode, a loaded Core and a second instance are not probation failures, and
                // the caller carries on.
                if (sampleMode || status == CoreBootStatus.Loaded || status == CoreBootStatus.SecondInstance)
                    return -1;

                string exe = "", dataDir = "";
                bool sandbox = true;
                try { exe = CoreOtaWin.ExePath; } catch { exe = ""; }
                // The data dir comes from AppPaths.BaseDir here, not from CoreBoot.DataDir as in
                // ForThisProcess.
                try { dataDir = AppPaths.BaseDir; } catch { dataDir = ""; }
                try { sandbox = CoreOtaWin.SandboxNow(); } catch { sandbox = true; }
                // sampleMode false and coreLoaded true are passed, so those two reasons cannot
                // turn the updater off here. The platform, sandbox, exe name, dev build and
                // source-tree checks still apply.
                var cfg = WinOtaConfig.Decide(OperatingSystem.IsWindows(), false, true, sandbox, exe, dataDir);
                if (!cfg.Enabled) return -1;

                CoreOtaWin.CoreFailedResult r = CoreOtaWin.RollbackIfCoreFailedDuringProbation(null);
                if (!r.ExitNow) return -1;
                // Example: the Core asks for an exit and launched the rollback, so 0 is returned.
                // It asks for an exit without a rollback, so 3 is returned.
                return r.RollbackLaunched ? 0 : 3;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The shell is closing normally: mark the work state so the
        /// NEXT start is recognised as a clean one (decision table C2).
        /// </summary>
        public static void OnCleanExit(string reason = "user_exit")
        {
            try
            {
                // The marker is written only after an enabled launch. A null or empty reason is
                // recorded as "user_exit".
                if (Config != null && Config.Enabled)
                    CoreOtaWin.MarkCleanShutdown(string.IsNullOrEmpty(reason) ? "user_exit" : reason);
            }
            catch { }
        }
    }
}
