/*
 * Handles the launch, install and shutdown side of self-updates, with all state held in static
 * fields. OnLaunch reads the lifecycle line left by the previous run to spot a crash or an update
 * restart, then overwrites it with a running line. It may hand off to a probation rollback;
 * otherwise it clears leftover update files and restores or resets the retry backoff. Install lets
 * one thread at a time download, stop any earlier apply batch, apply, and mark an update restart.
 * MarkCleanShutdown and MarkOtaRestart write the line the next OnLaunch reads, and only the first
 * mark in a run takes effect. Helpers space out retries, decide when checks are due with automatic
 * checks off, cache the changelog and wire account preference callbacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace GalsaTra
{
    public static class CoreOtaWin
    {
        /// <summary>
        /// Executable file name that the watched-image check compares against, and that
        /// BatchTextFor refuses to let through in a sandbox or under a filter.
        /// </summary>
        public const string RealImage = "GalsaTra.exe";

        /// <summary>
        /// Filtro usato solo nelle prove: sostituisce il nome dell'eseguibile
        /// sorvegliato e il testo del batch. In produzione e' sempre null.
        /// </summary>
        public static Func<string, string> TestBatchFilter = null;

        /// <summary>
        /// Set by MarkOtaRestart and checked by MarkCleanShutdown, so a later ordinary close cannot
        /// overwrite the update-restart line. OnLaunch and ResetInstallForTests clear it. Being
        /// volatile, a write on one thread is seen by reads on others without a lock.
        /// </summary>
        private static volatile bool _otaRestartMarked = false;
        /// <summary>
        /// Set by the first MarkCleanShutdown in a run, so that repeated close paths write the
        /// lifecycle line and shut the log writers down only once.
        /// </summary>
        private static volatile bool _cleanMarked = false;

        // Primo e successivo controllo periodico.
        public const int NormalCadenceMs = 60_000;
        /// <summary>
        /// Besides timing the first periodic check, this is the floor JitterWith never goes below.
        /// </summary>
        public const int FirstPeriodicMs = 30_000;

        /// <summary>
        /// If any one of these variables is set to a non-empty value, SandboxNow reports a sandbox,
        /// whatever AppPaths says.
        /// </summary>
        private static readonly string[] SandboxVars = new string[] { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };

        /// <summary>
        /// Passes RealImage through TestBatchFilter when one is set. A throwing filter, a null
        /// result or an empty result all fall back to RealImage, so the name returned is never
        /// empty.
        /// </summary>
        public static string WatchedImageName()
        {
            string name = null;
            try
            {
                Func<string, string> filter = TestBatchFilter;
                if (filter != null) name = filter(RealImage);
            }
            catch { name = null; }
            if (!string.IsNullOrEmpty(name)) return name;
            return RealImage;
        }

        /// <summary>
        /// Compares only the file-name part, ignoring letter case, so any folder holding a file
        /// named like watchedImage matches. An empty path, or one that Path.GetFileName rejects,
        /// gives false. A null watchedImage is compared as an empty string.
        /// </summary>
        public static bool WatchSeesExe(string exePath, string watchedImage)
        {
            string file;
            try { file = !string.IsNullOrEmpty(exePath) ? (Path.GetFileName(exePath) ?? "") : ""; }
            catch { file = ""; }
            if (file.Length > 0) return string.Equals(file, watchedImage ?? "", StringComparison.OrdinalIgnoreCase);
            return false;
        }

        /// <summary>
        /// Uses the live sandbox state and the current test filter, so the refusal below applies to
        /// every batch text written through this method.
        /// </summary>
        internal static string BatchText(string text)
        {
            return BatchTextFor(text, SandboxNow(), TestBatchFilter);
        }

        /// <summary>
        /// The filter runs first, and null text or a null filter result becomes an empty string.
        /// The refusal only applies when a sandbox or a filter is active and the filtered text
        /// still names RealImage. Outside both, the text comes back unchanged even if it names
        /// RealImage.
        /// </summary>
        public static string BatchTextFor(string text, bool sandbox, Func<string, string> filter)
        {
            string t = text ?? "";
            if (filter != null) t = filter(t) ?? "";
            if ((sandbox || filter != null) && t.IndexOf(RealImage, StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("OTA_BATCH_REFUSED: a batch that names GalsaTra.exe is never written in a sandbox or in a test: it would close the real GalsaTra on this PC");
            return t;
        }

        /// <summary>
        /// Checks the environment variables before AppPaths. If reading IsSandboxMode throws, the
        /// answer is true, so a failed check makes BatchTextFor refuse rather than allow.
        /// </summary>
        public static bool SandboxNow()
        {
            foreach (string v in SandboxVars)
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(v))) return true;
            }
            try { return AppPaths.IsSandboxMode; }
            catch { return true; }
        }

        public static string ExePath { get { return AppRuntime.ExePath; } }

        /// <summary>
        /// Holds a single line shaped like state|details|UTC timestamp; OnLaunch reads it by its
        /// prefix and overwrites it.
        /// </summary>
        public static string LifecycleFile { get { return Path.Combine(AppPaths.BaseDir, ".sync", "lifecycle.txt"); } }

        internal static string Ver3(string v)
        {
            string[] parts = (v ?? "").Split('.');
            if (parts.Length < 3) return v ?? "?";
            return parts[0] + "." + parts[1] + "." + parts[2];
        }

        /// <summary>
        /// Meant to run once at startup, before anything calls MarkCleanShutdown or MarkOtaRestart,
        /// because it clears both flags. Every failure is caught, so the result always comes back;
        /// Error carries the message of a failure in the first block.
        /// </summary>
        public static LaunchResult OnLaunch(string runningVersion = null)
        {
            LaunchResult r = new LaunchResult();
            string running = string.IsNullOrEmpty(runningVersion) ? SyncProtocol.CURRENT_GATE : runningVersion;
            string baseDir = AppPaths.BaseDir;
            string lifecycle = LifecycleFile;
            _otaRestartMarked = false;
            _cleanMarked = false;
            try
            {
                string syncDir = Path.Combine(baseDir, ".sync");
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                // The previous line is read before it is overwritten below; without this order
                // every launch would look like a crash.
                string previous = File.Exists(lifecycle) ? File.ReadAllText(lifecycle).Trim() : "";
                r.Previous = previous;
                // A line still starting with "running" means the last run never wrote a clean
                // line, so it ended unexpectedly. Its last recorded operation is read and deleted
                // for the report.
                if (previous.StartsWith("running"))
                {
                    r.PreviousUnclean = true;
                    string lastOp = ReadAndClearLastOperation();
                    try { SnLog.Emit("app", "app_crashed_recovered", EventClass.Observed, EventLevel.Warn, null, null, "unclean_shutdown_detected", null, 0, new Dictionary<string, object> { {"previous_state", previous}, {"version", Ver3(running)}, {"last_op", lastOp}, {"last_op_present", !string.IsNullOrEmpty(lastOp)} }); }
                    catch { }
                    try { OtaReport.CountCrash(); } catch { }
                }
                else if (previous.StartsWith("clean_shutdown|ota_restart"))
                {
                    r.PreviousOtaRestart = true;
                    try { SnLog.Emit("app", "app_restarted_after_ota", EventClass.Observed, EventLevel.Info, null, null, null, null, 0, new Dictionary<string, object> { {"previous_state", previous}, {"new_version", Ver3(running)} }); }
                    catch { }
                }
                // Written at once, so that if this run dies before a clean mark, the next launch
                // finds "running|2.4.1|timestamp" and counts a crash.
                File.WriteAllText(lifecycle, "running|" + Ver3(running) + "|" + DateTime.UtcNow.ToString("o"));
                try
                {
                    // Probation gets the crash flag and the backup path beside the executable. If
                    // it asks for a rollback and the rollback starts, the lifecycle line becomes a
                    // clean local-rollback line, so that exiting now is not counted as a crash
                    // next time.
                    OTAState.Dir = OTAState.DefaultDir();
                    try { OtaProbation.WriteGuiPid(Process.GetCurrentProcess().Id); } catch { }
                    if (OtaProbation.OnStartup(previous.StartsWith("running"), running, AppRuntime.ExePath + ".bak", DateTime.UtcNow) == OtaProbation.StartupAction.LaunchRollback
                        && StartupOTA.LaunchProbationRollback(running))
                    {
                        try { File.WriteAllText(lifecycle, "clean_shutdown|ota_local_rollback|" + DateTime.UtcNow.ToString("o")); } catch { }
                        r.RollbackLaunched = true;
                    }
                }
                catch { }
            }
            catch (Exception e)
            {
                r.Error = e.GetType().Name + ": " + e.Message;
            }
            // Read even when the block above failed, so the caller still sees the probation state
            // and crash count.
            try
            {
                OtaProbation.Record p = OtaProbation.Read();
                r.Probation = p.State ?? "";
                r.ProbationCrashes = p.Crashes;
            }
            catch { }
            // Once a rollback is under way, the cleanup below is skipped, so no update files,
            // backup or backoff state are touched by this process.
            if (r.RollbackLaunched) return r;
            try
            {
                OTAState.Dir = OTAState.DefaultDir();
                OTAState.MigrateLegacy(CL.Dir ?? Path.Combine(baseDir, ".sync"));
            }
            catch { }
            try
            {
                // Leftover downloaded installers are removed one by one; a file that cannot be
                // deleted is left without stopping the rest.
                foreach (string old in Directory.GetFiles(baseDir, "_update_*.exe"))
                {
                    try { File.Delete(old); AppLog.OTA("Cleanup: rimosso " + Path.GetFileName(old)); } catch { }
                }
                // The apply batch in the base directory is kept only if three things hold: it is
                // the same file as the batch beside the executable, a trial run is active, and the
                // watched image name matches this executable. In every other case it is deleted.
                bool probation = OtaProbation.IsActive();
                string batNow = ApplyBatchPathNow();
                string batBase = Path.Combine(baseDir, "_ota_apply.bat");
                bool same = SamePath(batNow, batBase);
                r.WatchSeesThisExe = WatchSeesExe(AppRuntime.ExePath, WatchedImageName());
                if (File.Exists(batBase))
                {
                    if (same && probation && r.WatchSeesThisExe)
                    {
                        r.ApplyBatchKept = true;
                    }
                    else
                    {
                        try
                        {
                            File.Delete(batBase);
                            // Counted as a stopped batch only when it was the live batch during a
                            // trial run; deleting a stray copy outside probation is plain cleanup.
                            if (same && probation) r.ApplyBatchStopped = true;
                            AppLog.OTA("Cleanup: rimosso _ota_apply.bat" + (same && probation ? StoppedWhy() : ""));
                        }
                        catch { }
                    }
                }
                // When the executable sits outside the base directory, the batch beside it is
                // handled separately, and only during a trial run. It is kept if the watch targets
                // this executable and deleted otherwise.
                if (!same && probation && File.Exists(batNow))
                {
                    if (r.WatchSeesThisExe)
                    {
                        r.ApplyBatchKept = true;
                    }
                    else
                    {
                        try
                        {
                            File.Delete(batNow);
                            r.ApplyBatchStopped = true;
                            AppLog.OTA("Cleanup: rimosso _ota_apply.bat accanto all'eseguibile" + StoppedWhy());
                        }
                        catch { }
                    }
                }
                // Logs are trimmed only outside a trial run, so the logs of a running trial stay
                // whole.
                try { if (!OtaProbation.IsActive()) OtaApplyTracer.TrimLogs(AppRuntime.ExeDir); } catch { }
                OTAState.Load();
                // The backup is deleted only after the update is VERIFIED and probation allows it;
                // until then it stays available for a rollback.
                if (OTAState.Phase == "VERIFIED" && OtaProbation.CanDeleteBackup())
                {
                    string bak = Path.Combine(baseDir, "GalsaTra.exe.bak");
                    if (File.Exists(bak))
                    {
                        try
                        {
                            File.Delete(bak);
                            r.BackupDeleted = true;
                            AppLog.OTA("Cleanup: rimosso GalsaTra.exe.bak");
                        }
                        catch { }
                    }
                }
                // If the running version is at least the last version that failed, the update has
                // landed and the backoff is reset. For example, running 2.5.0 with last 2.5.0
                // resets it, while running 2.4.9 with last 2.5.0 carries the failure count into
                // the result.
                if (OTAState.ConsecutiveFailures > 0)
                {
                    if (!string.IsNullOrEmpty(OTAState.LastVersion) && OTAUtil.CompareVersions(running, OTAState.LastVersion) >= 0)
                    {
                        FO.Log("LANE9_4 OTA_BACKOFF_RESET_AFTER_UPDATE local=" + running + " last=" + OTAState.LastVersion);
                        OTAState.ResetBackoff();
                    }
                    else
                    {
                        r.ConsecutiveFailures = OTAState.ConsecutiveFailures;
                        FO.Log("LANE9_4 OTA_BACKOFF_RESTORED consecutive_failures=" + r.ConsecutiveFailures + " next_retry_utc=" + OTAState.BackoffNextRetryUtc.ToString("o") + " reason=" + OTAState.LastFailureReason);
                    }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Builds the log suffix that explains a stopped batch, by showing the watched name next to
        /// this process's file name.
        /// </summary>
        private static string StoppedWhy()
        {
            string self = "";
            try { self = Path.GetFileName(AppRuntime.ExePath) ?? ""; } catch { }
            return " durante la prova: la sorveglianza cerca " + WatchedImageName() + ", questo processo e' " + self;
        }

        /// <summary>
        /// Both paths are made absolute and compared ignoring case. An empty or invalid path gives
        /// false, so OnLaunch then treats the two batch locations as different files.
        /// </summary>
        private static bool SamePath(string first, string second)
        {
            if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second)) return false;
            try { return string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Reads the file and deletes it, so the same operation is not reported again after a later
        /// crash. Any failure gives an empty string.
        /// </summary>
        private static string ReadAndClearLastOperation()
        {
            try
            {
                string dir = CL.Dir;
                if (string.IsNullOrEmpty(dir)) return "";
                string path = Path.Combine(dir, "last_operation.json");
                if (!File.Exists(path)) return "";
                string text = File.ReadAllText(path, Encoding.UTF8);
                try { File.Delete(path); } catch { }
                return text;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Returns at once if this run already marked an update restart or a clean close. A null or
        /// empty reason is logged as "user_close", but the lifecycle line then has no reason part:
        /// "clean_shutdown|timestamp". A reason r gives "clean_shutdown|r|timestamp".
        /// </summary>
        public static void MarkCleanShutdown(string reason)
        {
            if (_otaRestartMarked || _cleanMarked) return;
            _cleanMarked = true;
            string source = string.IsNullOrEmpty(reason) ? "user_close" : reason;
            try { SnLog.Emit("app", "app_stopping", EventClass.Observed, EventLevel.Info, null, null, source, null, 0, new Dictionary<string, object> { {"source", source} }); }
            catch { }
            WriteLifecycle("clean_shutdown|" + (string.IsNullOrEmpty(reason) ? "" : reason + "|") + DateTime.UtcNow.ToString("o"));
            try
            {
                // A clean close leaves no last-operation file, so only an unclean end can have one
                // read by ReadAndClearLastOperation.
                string lastOp = CL.Dir == null ? null : Path.Combine(CL.Dir, "last_operation.json");
                if (lastOp != null && File.Exists(lastOp)) File.Delete(lastOp);
            }
            catch { }
            // The log writers are shut down last, after the app_stopping event has been emitted.
            try { SnLogWriter.Shutdown(); } catch { }
            try { SnLogCloudQueue.Shutdown(); } catch { }
        }

        /// <summary>
        /// Not guarded by either flag, so it overwrites any earlier line. It sets its flag before
        /// writing, so that a MarkCleanShutdown after it returns without replacing the ota_restart
        /// line OnLaunch looks for.
        /// </summary>
        public static void MarkOtaRestart()
        {
            _otaRestartMarked = true;
            WriteLifecycle("clean_shutdown|ota_restart|" + DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Creates the folder if needed and swallows every error, so a shutdown mark never throws.
        /// </summary>
        private static void WriteLifecycle(string line)
        {
            try
            {
                string file = LifecycleFile;
                string dir = Path.GetDirectoryName(file);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(file, line);
            }
            catch { }
        }

        /// <summary>
        /// Indexes the schedule and clamps at its last entry: 0 failures gives 60000, 2 gives
        /// 900000, and 7 gives 3600000. Negative counts count as 0.
        /// </summary>
        public static int BackoffMs(int consecutiveFailures)
        {
            if (consecutiveFailures < 0) consecutiveFailures = 0;
            int i = consecutiveFailures;
            if (i >= BackoffScheduleMs.Length) i = BackoffScheduleMs.Length - 1;
            return BackoffScheduleMs[i];
        }

        /// <summary>
        /// The shared Random is not thread-safe, so the draw is made under a lock; the arithmetic
        /// stays in JitterWith.
        /// </summary>
        public static int Jitter(int baseMs)
        {
            double u;
            lock (_rng) { u = _rng.NextDouble(); }
            return JitterWith(baseMs, u);
        }

        /// <summary>
        /// Scales the base by a factor from 0.75 up to almost 1.25 for u in [0,1), then raises the
        /// result to at least FirstPeriodicMs. For example, base 60000 with u 0 gives 45000 and
        /// with u 0.5 gives 60000; base 30000 with u 0 gives 22500, which is raised to 30000. A
        /// base of zero or less comes back unchanged.
        /// </summary>
        public static int JitterWith(int baseMs, double u)
        {
            if (baseMs <= 0) return baseMs;
            int ms = (int)(baseMs * (0.75 + u * 0.5));
            return ms >= FirstPeriodicMs ? ms : FirstPeriodicMs;
        }

        /// <summary>
        /// Still true after a successful Install, because the pass is never handed back once the
        /// restart has begun.
        /// </summary>
        public static bool InstallInProgress { get { return Volatile.Read(ref _installing) != 0; } }

        // Protezione da doppio avvio: due thread nello stesso processo (un click
        // mentre l'automatico sta scaricando, un doppio click): il primo prende
        // il lasciapassare e lavora, gli altri tornano subito senza scaricare un
        // secondo file ne' applicare un secondo aggiornamento.
        private static int _installing = 0;
        /// <summary>
        /// Version, Required and DownloadUrl are filled in before the busy check, so even a "busy"
        /// result names the update. Stage tells where it stopped: busy, download, deferred or
        /// apply. Ok is true only after the apply has succeeded and the restart has been marked.
        /// </summary>
        public static InstallResult Install(StartupOTAInfo info, Action<int> progress)
        {
            InstallResult r = new InstallResult();
            if (info != null)
            {
                r.Required = info.Result == OTAResult.UpdateRequired;
                r.Version = info.CurrentVersion ?? "";
                r.DownloadUrl = info.DownloadUrl ?? "";
            }
            // Atomically takes the pass from 0 to 1. A caller that finds it already at 1 gets
            // "busy" without downloading anything.
            if (Interlocked.CompareExchange(ref _installing, 1, 0) != 0)
            {
                try { FO.Log("STARTUP OTA: aggiornamento gia' in corso -> richiesta ignorata v" + r.Version); }
                catch { }
                r.Stage = "busy";
                return r;
            }
            // Il lasciapassare resta preso SOLO quando il riavvio parte davvero:
            // un'uscita anticipata senza riavvio lo riapre.
            bool restarting = false;
            try
            {
                // A null info still passes through the finally block, so the pass is released.
                if (info == null) { r.Stage = "download"; r.Reason = "no_info"; return r; }
                string tmp = null;
                // An exception from the download is treated the same as a null result.
                try { tmp = StartupOTA.Download(info, progress); }
                catch (Exception de)
                {
                    tmp = null;
                    try { FO.Log("STARTUP OTA: download thread err " + de.GetType().Name + " " + de.Message); } catch { }
                }
                if (tmp == null)
                {
                    r.Stage = "download";
                    // The reason is whatever OTAState.Result holds after the failed download; the
                    // rejected-download event is emitted only for required updates.
                    r.Reason = OTAState.Result ?? "";
                    // PQ1b: Sul download bloccato si registra e non si spegne nulla: Sync resta attivo e operativo.
                    try { FO.Log("STARTUP OTA: download fallito (" + r.Reason + ")"); } catch { }
                    if (r.Required)
                    {
                        try { SnLog.Emit("ota", "ota_download_failed_sync_kept_active", EventClass.Decided, EventLevel.Warn, null, null, "transient_download_failure_no_block", null, 0, new Dictionary<string, object> { {"version", r.Version}, {"reason", r.Reason} }); }
                        catch { }
                    }
                    return r;
                }
                try { FO.Log("STARTUP OTA: download completato -> " + System.IO.Path.GetFileName(tmp)); } catch { }
                // PQ1b: il batch precedente si ferma solo se la sua uscita e' confermata,
                // altrimenti l'installazione si rimanda: mai kill, mai Sync chiuso.
                LastPreviousBatchStop = StopPreviousApplyBatch(ApplyBatchPathNow(), PreviousBatchExitWaitMs, PreviousBatchGraceMs);
                try { AppLog.OTA("OTA_PREVIOUS_APPLY_BATCH result=" + LastPreviousBatchStop.Detail + " ok=" + LastPreviousBatchStop.Ok + " file=" + LastPreviousBatchStop.FileFound + " deleted=" + LastPreviousBatchStop.FileDeleted + " watchers=" + LastPreviousBatchStop.Watchers + " still_alive=" + LastPreviousBatchStop.StillAlive + " unreadable=" + LastPreviousBatchStop.Unreadable); } catch { }
                if (!LastPreviousBatchStop.Ok)
                {
                    r.Stage = "deferred"; r.Reason = "previous_apply_batch_" + LastPreviousBatchStop.Detail;
                    try { FO.Log("STARTUP OTA: installazione rimandata (" + r.Reason + "): riprova al prossimo controllo"); } catch { }
                    // The downloaded file is removed when the install is put off, so the next
                    // check downloads it again.
                    try { System.IO.File.Delete(tmp); } catch { }
                    return r; // restarting resta false: il lasciapassare si riapre
                }
                try { AuthClient.EnsurePersisted("pre_ota_apply"); } catch { }
                // The file is handed over together with the expected SHA-256; on failure the stage
                // is "apply" and the pass is released.
                if (!StartupOTA.Apply(tmp, info.Sha256))
                {
                    r.Stage = "apply"; r.Reason = OTAState.Result ?? "";
                    try { FO.Log("STARTUP OTA: errore applicazione aggiornamento"); } catch { }
                    return r;
                }
                try { FO.Log("STARTUP OTA: riavvio in corso"); } catch { }
                // Set before the bridge is stopped and the restart is marked, so an exception in
                // those steps still leaves the pass taken.
                restarting = true;
                try { CoreMcpBridge.StopControlBridge(); } catch { }
                MarkOtaRestart();
                r.Ok = true;
                return r;
            }
            finally
            {
                // Releases the pass on every return except the restarting path.
                if (!restarting) Interlocked.Exchange(ref _installing, 0);
            }
        }

        public sealed class InstallResult
        {
            public bool Ok; public bool Required; public string Stage = ""; public string Reason = ""; public string Version = ""; public string DownloadUrl = "";
        }

        /// <summary>
        /// Clears the install pass and both lifecycle flags, so a new Install and a new shutdown
        /// mark can run in the same process.
        /// </summary>
        public static void ResetInstallForTests()
        {
            Interlocked.Exchange(ref _installing, 0);
            _otaRestartMarked = false;
            _cleanMarked = false;
        }


        /// <summary>
        /// The batch always lives beside the running executable. A failure gives an empty string,
        /// which StopPreviousApplyBatch treats as "no_path" and Ok.
        /// </summary>
        public static string ApplyBatchPathNow()
        {
            try { return Path.Combine(Path.GetDirectoryName(AppRuntime.ExePath) ?? "", "_ota_apply.bat"); }
            catch { return ""; }
        }

        public static StopBatchResult LastPreviousBatchStop = null;

        /// <summary>
        /// The wait is one shared budget for all watchers together; the grace sleep is only used
        /// when a batch file was deleted but no watcher was found.
        /// </summary>
        public static int PreviousBatchExitWaitMs = 30000;
        public static int PreviousBatchGraceMs = 8000;

        /// <summary>
        /// Exceptions from the check are not caught here and reach the caller. A failed daily
        /// report is ignored.
        /// </summary>
        public static StartupOTAInfo CheckNow()
        {
            StartupOTAInfo info = StartupOTA.Check();
            try { OtaReport.MaybeSendDaily(); } catch { }
            return info;
        }

        /// <summary>
        /// Saves a "manual_check" state before checking. Any exception comes back as an Error
        /// result that carries the local version.
        /// </summary>
        public static StartupOTAInfo CheckFromPageOpen()
        {
            try { OTAState.Save("", "", "manual_check"); }
            catch { }
            try { return StartupOTA.Check(); }
            catch (Exception e) { return new StartupOTAInfo { Result = OTAResult.Error, ErrorMessage = e.Message, LocalVersion = SyncProtocol.CURRENT_GATE }; }
        }


        /// <summary>
        /// Retry delays of 1, 5, 15, 30 and 60 minutes, indexed by the number of consecutive
        /// failures.
        /// </summary>
        private static readonly int[] BackoffScheduleMs = new int[] { 60000, 300000, 900000, 1800000, 3600000 };
        private static readonly Random _rng = new Random();
        /// <summary>
        /// The changelog cache and the time it was filled, both read and written only under
        /// _clLock.
        /// </summary>
        private static DateTime _clAt = DateTime.MinValue;
        private static readonly object _clLock = new object();
        private static string _cl = null;

        public sealed class LaunchResult
        {
            public bool PreviousUnclean; public bool PreviousOtaRestart;
            public string Previous = "";
            public int ProbationCrashes;
            public string Probation = "";
            public bool RollbackLaunched;
            public bool BackupDeleted;
            public bool ApplyBatchKept;
            public bool ApplyBatchStopped;
            public bool WatchSeesThisExe;
            public int ConsecutiveFailures;
            public string Error = "";
        }

        /// <summary>
        /// Decides when to run a safety check while automatic update checks are switched off.
        /// </summary>
        public static class AutoChecksOff
        {
            /// <summary>
            /// Stored as ticks so that Interlocked can read and write them; 0 means not set yet.
            /// </summary>
            private static long _lastAttemptTicks;
            private static long _startTicks;

            public static readonly TimeSpan OffInterval = TimeSpan.FromHours(12);
            public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(5);
            public static readonly TimeSpan Retry = TimeSpan.FromHours(1);

            /// <summary>
            /// With no success so far, the first attempt comes 5 minutes after start and later ones
            /// come hourly. After a success, nothing is due for 12 hours; then a check is due if
            /// none was tried since the success, or else hourly. For example, with success at 00:00
            /// and an attempt at 12:30, 13:00 is not due but 13:30 is.
            /// </summary>
            public static bool DueWhenOff(DateTime nowUtc, DateTime lastSuccessUtc, DateTime lastAttemptUtc, DateTime startUtc)
            {
                if (lastSuccessUtc == DateTime.MinValue)
                {
                    if (lastAttemptUtc == DateTime.MinValue) return nowUtc - startUtc >= FirstRetry;
                    return nowUtc - lastAttemptUtc >= Retry;
                }
                if (nowUtc - lastSuccessUtc < OffInterval) return false;
                return lastAttemptUtc == DateTime.MinValue || lastAttemptUtc <= lastSuccessUtc
                    || nowUtc - lastAttemptUtc >= Retry;
            }
            /// <summary>
            /// Start time comes from the process start, or from now if that cannot be read. A
            /// success time that is missing or unparsable counts as no success. A due answer
            /// records now as the attempt, so the caller is expected to run the check.
            /// </summary>
            public static bool DueNow()
            {
                DateTime nowUtc = DateTime.UtcNow;
                if (_startTicks == 0) { try { _startTicks = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToUniversalTime().Ticks; } catch { _startTicks = nowUtc.Ticks; } }
                DateTime last = DateTime.MinValue;
                try { DateTime d; if (!string.IsNullOrEmpty(StartupOTA.LastSuccessUtc) && DateTime.TryParse(StartupOTA.LastSuccessUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out d)) last = d.ToUniversalTime(); } catch { }
                long a = Interlocked.Read(ref _lastAttemptTicks);
                bool due = DueWhenOff(nowUtc, last, a == 0 ? DateTime.MinValue : new DateTime(a, DateTimeKind.Utc), new DateTime(_startTicks, DateTimeKind.Utc));
                if (due)
                {
                    Interlocked.Exchange(ref _lastAttemptTicks, nowUtc.Ticks);
                    try { FO.Log("OTA PERIODIC: Automatic checks off -> controllo di sicurezza (avvio fallito o 12 ore)"); } catch { }
                }
                return due;
            }
        }

        /// <summary>
        /// Watchers are collected before the file is deleted, because afterwards nothing would
        /// point to the batch. Deleting is retried up to 40 times, 50 ms apart, and a file still
        /// present gives "file_locked" without any wait for watchers. Unreadable command lines are
        /// counted but do not block Ok. Detail is one of no_path, none, file_locked, still_alive,
        /// stopped, file_only or error_ followed by the exception type.
        /// </summary>
        public static StopBatchResult StopPreviousApplyBatch(string batPath, int waitMs, int graceMs)
        {
            StopBatchResult r = new StopBatchResult();
            try
            {
                if (string.IsNullOrEmpty(batPath)) { r.Ok = true; r.Detail = "no_path"; return r; }
                int unreadable;
                List<int> watchers = ApplyBatchWatchers(batPath, out unreadable);
                r.Watchers = watchers.Count;
                r.Unreadable = unreadable;
                r.FileFound = File.Exists(batPath);
                if (!r.FileFound && watchers.Count == 0) { r.Ok = true; r.Detail = "none"; return r; }
                if (r.FileFound)
                {
                    for (int attempt = 0; attempt < 40; attempt++)
                    {
                        try
                        {
                            // Clears attributes such as read-only that would make the delete fail.
                            File.SetAttributes(batPath, FileAttributes.Normal);
                            File.Delete(batPath);
                        }
                        catch { }
                        if (!File.Exists(batPath)) break;
                        Thread.Sleep(50);
                    }
                    r.FileDeleted = !File.Exists(batPath);
                    if (!r.FileDeleted) { r.Detail = "file_locked"; return r; }
                }
                long deadline = Environment.TickCount64 + Math.Max(0, waitMs);
                foreach (int pid in watchers)
                {
                    // Each watcher waits only for what is left of the shared deadline. With 30000
                    // ms in all, a first watcher that takes 25000 ms leaves 5000 ms for the next.
                    int left = (int)Math.Max(0L, deadline - Environment.TickCount64);
                    bool exited;
                    try { exited = Platform.Processes.WaitForExit(pid, left); }
                    catch { exited = false; }
                    if (!exited) r.StillAlive++;
                }
                if (r.StillAlive > 0) { r.Detail = "still_alive"; return r; }
                // Reached with no watchers only when a batch file was found and deleted, because
                // the no-file, no-watcher case returned earlier.
                if (watchers.Count == 0 && graceMs > 0) Thread.Sleep(graceMs);
                r.Ok = true;
                r.Detail = watchers.Count > 0 ? "stopped" : "file_only";
                return r;
            }
            catch (Exception e)
            {
                r.Ok = false;
                r.Detail = "error_" + e.GetType().Name;
                return r;
            }
        }

        /// <summary>
        /// Looks through running "cmd" processes for a command line that contains batPath, ignoring
        /// case. A null command line is counted as unreadable. Each Process object is disposed, and
        /// if the process list cannot be read the list comes back empty.
        /// </summary>
        private static List<int> ApplyBatchWatchers(string batPath, out int unreadable)
        {
            List<int> found = new List<int>();
            unreadable = 0;
            Process[] shells;
            try { shells = Process.GetProcessesByName("cmd"); }
            catch { return found; }
            foreach (Process p in shells)
            {
                try
                {
                    string cmdLine = null;
                    try { cmdLine = Platform.Processes.CommandLine(p.Id); }
                    catch { cmdLine = null; }
                    if (cmdLine == null) { unreadable++; continue; }
                    if (cmdLine.IndexOf(batPath, StringComparison.OrdinalIgnoreCase) >= 0) found.Add(p.Id);
                }
                catch { }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }
            return found;
        }

        public sealed class StopBatchResult
        {
            public bool Ok;
            public bool FileFound;
            public bool FileDeleted;
            public int Watchers;
            public int StillAlive;
            public int Unreadable;
            public string Detail = "";
        }

        // ============================================================
        //  Prova andata male: il nuovo programma non e' riuscito a
        //  partire durante la prova. Il batch precedente si toglie con
        //  la stessa regola dell'installazione, poi il rollback.
        // ============================================================
        public static CoreFailedResult RollbackIfCoreFailedDuringProbation(string runningVersion = null)
        {
            // Acts only on a trial run in the pending or started state whose version equals the
            // running one, and only if the backup exists. Each missing condition returns a Detail
            // with ExitNow false.
            CoreFailedResult r = new CoreFailedResult();
            try
            {
                string running = string.IsNullOrEmpty(runningVersion) ? SyncProtocol.CURRENT_GATE : runningVersion;
                OtaProbation.Record p = OtaProbation.Read();
                if (p.State != "pending" && p.State != "started") { r.Detail = "no_probation"; return r; }
                if (OTAUtil.CompareVersions(p.Version ?? "", running) != 0) { r.Detail = "probation_of_" + p.Version; return r; }
                if (!File.Exists(ExePath + ".bak")) { r.Detail = "no_backup"; return r; }
                StopBatchResult stop = StopPreviousApplyBatch(ApplyBatchPathNow(), PreviousBatchExitWaitMs, PreviousBatchGraceMs);
                r.PreviousBatch = stop;
                // When the earlier batch cannot be confirmed stopped, ExitNow is set without
                // launching the rollback.
                if (!stop.Ok)
                {
                    r.ExitNow = true;
                    r.Detail = "previous_batch_" + stop.Detail;
                    return r;
                }
                if (StartupOTA.LaunchProbationRollback(running))
                {
                    r.RollbackLaunched = true;
                    r.ExitNow = true;
                    r.Detail = "rollback_launched";
                }
                else
                {
                    r.Detail = "rollback_not_launched";
                }
                return r;
            }
            catch (Exception e)
            {
                r.Detail = "error_" + e.GetType().Name;
                return r;
            }
            finally
            {
                // The finally block logs every outcome, including the early returns and the caught
                // exception.
                try { AppLog.OTA("OTA_CORE_NOT_LOADED_DURING_PROBATION result=" + r.Detail + " exit=" + r.ExitNow + " rollback=" + r.RollbackLaunched); } catch { }
                try { FO.Log("STARTUP OTA: nucleo non partito, prova " + r.Detail); } catch { }
            }
        }

        public sealed class CoreFailedResult
        {
            public bool RollbackLaunched;
            public bool ExitNow;
            public StopBatchResult PreviousBatch;
            public string Detail = "";
        }

        public const string ChangelogUrl = "https://changelog-host.example/api/ota/changelog.txt";
        /// <summary>
        /// Returned on any failure, so callers always get text to show and never an exception. A
        /// failed fetch is not cached, so the next call tries again.
        /// </summary>
        public const string ChangelogUnavailable = "Could not download the changelog (offline or server unreachable).";
        /// <summary>
        /// A cached copy younger than 5 minutes is returned. The lock is not held during the
        /// request, so two callers can both fetch, and the later one overwrites the cache. TLS 1.2
        /// is added to the allowed protocols, and the connect and read timeouts are each 6 seconds.
        /// </summary>
        public static string FetchChangelog()
        {
            lock (_clLock)
            {
                if (_cl != null && (DateTime.UtcNow - _clAt).TotalMinutes < 5) return _cl;
            }
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ChangelogUrl);
                req.Timeout = 6000; req.ReadWriteTimeout = 6000;
                req.UserAgent = "GalsaTra/" + SyncProtocol.CURRENT_GATE;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string t = sr.ReadToEnd();
                    lock (_clLock) { _cl = t; _clAt = DateTime.UtcNow; }
                    try { FO.Log("CHANGELOG: scaricato " + t.Length + " bytes"); } catch { }
                    return t;
                }
            }
            catch (Exception e)
            {
                OTAUtil.CloseQuietly(e as WebException);
                try { FO.Log("CHANGELOG: errore fetch — " + e.Message); } catch { }
                return ChangelogUnavailable;
            }
        }

        /// <summary>Per le prove: rimette a zero la memoria del changelog.</summary>
        public static void ResetChangelogCacheForTests()
        {
            // Clears the cache so that the next FetchChangelog downloads again.
            lock (_clLock) { _cl = null; _clAt = DateTime.MinValue; }
        }

        /// <summary>
        /// Gives a time only when the record's version equals the running one, its state is started
        /// or ok, and StartTicks is positive. The ticks are read as UTC, and ticks out of range
        /// give null.
        /// </summary>
        public static DateTime? InstalledUtc(OtaProbation.Record r, string running)
        {
            if (r == null || string.IsNullOrEmpty(running) || r.StartTicks <= 0) return null;
            if (OTAUtil.CompareVersions(r.Version ?? "", running) != 0) return null;
            if (r.State != "started" && r.State != "ok") return null;
            try { return new DateTime(r.StartTicks, DateTimeKind.Utc); }
            catch { return null; }
        }

        /// <summary>
        /// If the trial run for the running version ended "ok", the last accepted serial is used.
        /// Otherwise, a pending serial is used if its version equals the running one. In all other
        /// cases the result is 0; for example, a pending serial for 2.5.0 while 2.4.9 runs gives 0.
        /// </summary>
        public static long SignedSerial(OtaProbation.Record r, OtaTrustState.Snapshot s, string running)
        {
            if (s == null || string.IsNullOrEmpty(running)) return 0;
            if (r != null && r.State == "ok"
                && OTAUtil.CompareVersions(r.Version ?? "", running) == 0
                && s.LastAcceptedSerial > 0) return s.LastAcceptedSerial;
            if (s.PendingSerial > 0
                && OTAUtil.CompareVersions(s.PendingVersion ?? "", running) == 0)
                return s.PendingSerial;
            return 0;
        }

        /// <summary>
        /// I due testimoni: dichiarazioni locali (prova e catena) lette dalla
        /// macchina, non verifiche.
        /// </summary>
        public static void CurrentFacts(out long serial, out DateTime? installedUtc)
        {
            // If reading either record fails, the defaults of 0 and null are what the caller gets.
            serial = 0;
            installedUtc = null;
            string running = SyncProtocol.CURRENT_GATE ?? "";
            try
            {
                OtaProbation.Record r = OtaProbation.Read();
                installedUtc = InstalledUtc(r, running);
                serial = SignedSerial(r, OtaTrustState.Load(), running);
            }
            catch { }
        }

        /// <summary>
        /// Holds the handler that was subscribed last, so that rewiring removes it first and never
        /// leaves two subscribed.
        /// </summary>
        private static Action _prefsChanged;

        /// <summary>
        /// Overwrites all AccountPrefs callbacks. Passing nulls clears them and drops the change
        /// handler.
        /// </summary>
        public static void WireAccountPrefs(Func<string> bearer, Func<string> user, Action<Action> marshal, Func<bool> legacyOff, Action legacyMigrated, Action changed)
        {
            AccountPrefs.Bearer = bearer;
            AccountPrefs.User = user;
            AccountPrefs.Marshal = marshal;
            AccountPrefs.LegacyAutoUpdateOff = legacyOff;
            AccountPrefs.LegacyMigrated = legacyMigrated;
            if (_prefsChanged != null) AccountPrefs.Changed -= _prefsChanged;
            _prefsChanged = changed;
            if (changed != null) AccountPrefs.Changed += changed;
        }

        /// <summary>Senza accesso valido il valore non si sa ancora: null.</summary>
        public static bool? AccountAutoUpdateChecks { get { return AccountPrefs.AutoUpdateChecks; } }

        /// <summary>
        /// Forwards the new value to AccountPrefs.
        /// </summary>
        public static void SetAccountAutoUpdateChecks(bool v) { AccountPrefs.SetAutoUpdateChecks(v); }

        /// <summary>
        /// Removes every callback and the change handler, then clears the stored preferences.
        /// </summary>
        public static void ResetAccountPrefsForTests()
        {
            WireAccountPrefs(null, null, null, null, null, null);
            AccountPrefs.Clear();
        }

        /// <summary>
        /// Hands the token provider to OtaReport; null is passed through unchanged.
        /// </summary>
        public static void WireReportToken(Func<string> token)
        {
            OtaReport.TokenProvider = token;
        }
    }
}
