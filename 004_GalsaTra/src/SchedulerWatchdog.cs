/*
 * Runs a background loop that wakes every two minutes and, for each site it is given, loads the
 * saved schedule plan and judges whether the site's scheduler is healthy. The host supplies
 * callbacks through Start for the site list, folders, pause state, cycle state, timer liveness and
 * the action that recreates a scheduler; the loop only reads sites and never changes them except
 * through that action. For each unpaused site, EvaluateSiteCore first logs timing deviations, then
 * checks how long the site has gone without applying a schedule, then checks earlier corrections,
 * and finally handles a Dead status. Both correction paths share one per-site memory, so a
 * correction from either path starts a five-minute cooldown for the other. After the per-site
 * checks, each pass also runs pending cleanup verifications and a retention sweep on every site's
 * .sync folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// Watchdog independiente del scanner/cycle timer. Evalúa cada 120s,
    /// por sitio, si el scheduler está muerto o estancado y, si no hubo una
    /// corrección reciente, invoca el CorrectionInvoker para forzar una cycle.
    /// </summary>
    public static class SchedulerWatchdog
    {
        /// <summary>
        /// Time between the end of one pass and the start of the next; NoteOwnGap also uses it as
        /// the expected spacing between passes.
        /// </summary>
        public static readonly TimeSpan SCAN_INTERVAL = TimeSpan.FromSeconds(120);
        /// <summary>
        /// A Dead status is ignored while the plan's last schedule application is newer than this;
        /// for example, an application 40s ago with status Dead triggers nothing.
        /// </summary>
        public static readonly TimeSpan GUARD_WINDOW = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Shared by both correction paths: a site corrected at 10:00:00 gets no new correction at
        /// the 10:04 pass but can get one at 10:06. It also bounds how long TryVerifyCorrection
        /// keeps retrying.
        /// </summary>
        public static readonly TimeSpan CORRECTION_COOLDOWN = TimeSpan.FromMinutes(5);

        // Memoria per-site: última corrección aplicada y última verificación
        // exitosa. Se usa para (a) emitir `correction_verified` después de
        // aplicada la corrección (TryVerifyCorrection), y (b) aplicar el
        // cooldown de 5min por site.
        private sealed class CorrectionMemory
        {
            /// <summary>
            /// LastVerifiedUtc older than LastCorrectionUtc marks the latest correction as still
            /// unconfirmed; all three fields stay at MinValue until the first successful
            /// correction.
            /// </summary>
            public string LastCorrectionId;
            public DateTime LastCorrectionUtc;
            public DateTime LastVerifiedUtc;
        }
        /// <summary>
        /// Keys ignore case, so "SiteA" and "sitea" share one correction memory and one cooldown;
        /// the rate and stall maps below use the same comparer.
        /// </summary>
        private static readonly Dictionary<string, CorrectionMemory> _memBySite =
            new Dictionary<string, CorrectionMemory>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards only the dictionary's lookups and inserts; the CorrectionMemory objects taken
        /// from it are read after the lock has been released.
        /// </summary>
        private static readonly object _memLock = new object();

        // Stall gap memory per-site: emits site_no_cycle_warning at most once per
        // STALL_WARNING_HEARTBEAT while the gap stays above the warning threshold.
        private sealed class StallMemory
        {
            /// <summary>
            /// LastWarningEmittedUtc sets the heartbeat throttle; LastSeenScheduleAppliedUtc is
            /// stored when the entry is created.
            /// </summary>
            public DateTime LastWarningEmittedUtc;
            public DateTime LastSeenScheduleAppliedUtc;
        }
        /// <summary>
        /// An entry exists only while a site's gap stays at or above the warning threshold;
        /// EvaluateSiteStallGap removes it as soon as the gap drops below.
        /// </summary>
        private static readonly Dictionary<string, StallMemory> _stallMemBySite =
            new Dictionary<string, StallMemory>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _stallMemLock = new object();
        /// <summary>
        /// Time between repeated stall warnings for a site that stays stalled; the first warning
        /// after crossing the threshold is never delayed.
        /// </summary>
        public static readonly TimeSpan STALL_WARNING_HEARTBEAT = TimeSpan.FromMinutes(5);

        // Rate-deviation memory per-site: emits telemetry-only
        // `rate_baseline_deviation_detected` when observed timer cadence
        // (schedule_applied_utc delta) deviates from the configured interval.
        // No correction emitted here.
        private sealed class RateMemory
        {
            /// <summary>
            /// LastObservedScheduleAppliedUtc is the baseline for the next delta;
            /// LastEmittedDeviationUtc at MinValue means no deviation has been emitted yet, so the
            /// first one is never throttled.
            /// </summary>
            public DateTime LastObservedScheduleAppliedUtc;
            public DateTime LastEmittedDeviationUtc;
        }
        /// <summary>
        /// The first time a site is seen, its entry only stores a baseline; deviations can be
        /// measured only from the second observed application on.
        /// </summary>
        private static readonly Dictionary<string, RateMemory> _rateMemBySite =
            new Dictionary<string, RateMemory>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _rateMemLock = new object();
        /// <summary>
        /// At most one rate_baseline_deviation_detected event per site in this period; deviations
        /// found inside it still move the baseline forward.
        /// </summary>
        public static readonly TimeSpan RATE_DEVIATION_THROTTLE = TimeSpan.FromMinutes(15);

        // Thread lifecycle guards: Start() is a no-op while already running.
        private static volatile bool _running = false;
        /// <summary>
        /// Serializes Start, Stop and the test configuration, and protects _lastScanUtc.
        /// </summary>
        private static readonly object _lifecycle = new object();
        /// <summary>
        /// Lets Stop end the two-minute wait at once instead of waiting for the next pass.
        /// </summary>
        private static readonly ManualResetEvent _stopEvt = new ManualResetEvent(false);

        /// <summary>
        /// Start the watchdog scan loop in a background thread. Safe to call
        /// from any project setup path: if already running, the call is a
        /// no-op. After Stop(), a new Start() builds a fresh thread.
        /// </summary>
        public static void Start(
            SiteListProvider sites,
            ProjectFolderProvider folders,
            IsCycleRunningProvider cycleRunning,
            IsSitePausedProvider sitePaused,
            IsTimerAliveProvider timerAlive,
            CorrectionInvoker invoker)
        {
            // The callbacks are stored before the thread is created, so the first ScanOnce sees a
            // full set. Calls that arrive while the loop is running keep the old callbacks.
            lock (_lifecycle)
            {
                if (_running) return;
                _siteProvider = sites;
                _folderProvider = folders;
                _cycleRunning = cycleRunning;
                _sitePaused = sitePaused;
                _timerAlive = timerAlive;
                _correctionInvoker = invoker;
                // CRITICAL: ManualResetEvent state persists across Stop()/Start()
                // calls on the same static instance. If previous Stop() left
                // _stopEvt signaled, the new loop would exit on its first
                // WaitOne() check — appearing running but never scanning.
                try { _stopEvt.Reset(); } catch { }
                // _running is set before the thread starts, because ScanLoop exits at once if it
                // reads false.
                _running = true;
                // The thread is a background thread, so it does not keep the process alive. Its
                // first pass runs straight away, not after SCAN_INTERVAL.
                _scanThread = new Thread(ScanLoop) { IsBackground = true, Name = "SchedulerWatchdog", Priority = ThreadPriority.AboveNormal };
                _scanThread.Start();
            }
        }

        /// <summary>Stop the watchdog. Safe to call when already stopped.
        /// The next Start() resets the stop signal before spawning the new thread.</summary>
        public static void Stop()
        {
            // Clearing _running makes the loop and the per-site loop in ScanOnce stop at their
            // next check. Setting _lastScanUtc to MinValue keeps the stopped time from being
            // reported as a gap in the watchdog's own checks after the next Start.
            lock (_lifecycle)
            {
                _running = false;
                // Reset sample-gap memory so the next Start sees a fresh epoch.
                _lastScanUtc = DateTime.MinValue;
            }
            // Wakes the thread from WaitOne so it leaves the loop now; Stop returns without
            // waiting for the thread to finish.
            try { _stopEvt.Set(); } catch { }
        }

        // ---- test seams ----
        // Clears per-site memory, the own-gap sample and the counters.
        internal static void ResetForTests()
        {
            // Each map is cleared under its own lock and the counters are zeroed atomically; the
            // thread and the stored callbacks are left as they are.
            lock (_memLock) _memBySite.Clear();
            lock (_stallMemLock) _stallMemBySite.Clear();
            lock (_rateMemLock) _rateMemBySite.Clear();
            lock (_lifecycle) { _lastScanUtc = DateTime.MinValue; }
            Interlocked.Exchange(ref _stallWarnings, 0);
            Interlocked.Exchange(ref _stallCorrections, 0);
            Interlocked.Exchange(ref _rateDeviations, 0);
        }

        // ---- private state ----
        private static SiteListProvider _siteProvider;
        /// <summary>
        /// Replaced only under _lifecycle, by Start or ConfigureForTests; the scan thread reads
        /// them without that lock, and ScanOnce does nothing while any of them is null.
        /// </summary>
        private static ProjectFolderProvider _folderProvider;
        private static IsCycleRunningProvider _cycleRunning;
        private static IsSitePausedProvider _sitePaused;
        private static IsTimerAliveProvider _timerAlive;
        private static CorrectionInvoker _correctionInvoker;
        private static volatile Thread _scanThread;
        [ThreadStatic] private static bool _isScanThread;

        // True on a loop thread that a later Start has replaced with a new one.
        private static bool IsStaleScanThread()
        {
            return _isScanThread && !ReferenceEquals(Thread.CurrentThread, _scanThread);
        }
        private static int _stallWarnings;
        private static int _stallCorrections;
        private static int _rateDeviations;

        /// <summary>
        /// An exception in a pass is logged and the loop goes on; only Stop, through _running or
        /// _stopEvt, or a newer loop thread from Start ends it.
        /// </summary>
        private static void ScanLoop()
        {
            _isScanThread = true;
            while (_running && !IsStaleScanThread())
            {
                try { ScanOnce(); }
                catch (Exception ex) { try { FO.Log("SCHEDULER_WATCHDOG_LOOP_ERR ex=" + ex.Message); } catch { } }
                // WaitOne returns true when Stop signals the event, which breaks out of the loop;
                // after a full interval it returns false and the next pass starts.
                if (_stopEvt.WaitOne(SCAN_INTERVAL)) break;
            }
        }

        // ---- test seam: overrides the clock used by ScanOnce.
        // Production callers leave this null.
        internal static Func<DateTime> TestUtcNow = null;

        /// <summary>
        /// All timing decisions in one pass use the single value ScanOnce takes from here, so
        /// thresholds and cooldowns are measured against the same instant.
        /// </summary>
        private static DateTime Now()
        {
            var sampler = TestUtcNow;
            // If the test clock throws, the real UTC clock is used instead.
            if (sampler != null) { try { return sampler(); } catch { } }
            return DateTime.UtcNow;
        }

        // Seconds the host verifiably did not run between two wall-clock
        // instants, as recorded by PowerEventTracker. Returns 0 when there
        // is no evidence.
        private static double NotAwakeSeconds(DateTime fromUtc, DateTime toUtc)
        {
            // An unset start or an empty or reversed range counts as zero sleep, and a tracker
            // that throws also gives 0, so the full wall-clock span is then treated as awake time.
            if (fromUtc == DateTime.MinValue || toUtc <= fromUtc) return 0;
            try { return PowerEventTracker.SleptSecondsBetween(fromUtc, toUtc); }
            catch { return 0; }
        }

        // Sample-gap memory for the watchdog's own epoch. Records the
        // wall-clock gap between this ScanOnce and the previous one and reports
        // an unobserved gap when it exceeds SCAN_INTERVAL by more than
        // SCAN_GAP_TOLERANCE.
        private static DateTime _lastScanUtc = DateTime.MinValue;
        /// <summary>
        /// Slack on top of SCAN_INTERVAL before the watchdog reports its own missed time.
        /// </summary>
        public static readonly TimeSpan SCAN_GAP_TOLERANCE = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Called once per pass, before any site is evaluated, so each pass compares its time with
        /// the previous pass even when the site list is empty.
        /// </summary>
        private static void NoteOwnGap(DateTime nowUtc)
        {
            DateTime prev;
            lock (_lifecycle)
            {
                // The previous time is swapped for the new one under the lock, so each pass is
                // compared once with the one just before it.
                prev = _lastScanUtc;
                _lastScanUtc = nowUtc;
            }
            // The first pass after start, Stop or ResetForTests only records its time, and a clock
            // that went backwards reports nothing.
            if (prev == DateTime.MinValue || nowUtc <= prev) return;
            var gap = (nowUtc - prev).TotalSeconds;
            // expected gap is SCAN_INTERVAL; tolerate +30s of jitter
            var unobserved = gap - SCAN_INTERVAL.TotalSeconds;
            // Example: a previous pass at 10:00:00 and this one at 10:03:00 give a gap of 180s and
            // 60s unobserved, which is over 30, so 10:02:00 to 10:03:00 is reported. A gap of 145s
            // leaves 25s and reports nothing.
            if (unobserved <= SCAN_GAP_TOLERANCE.TotalSeconds) return;
            try
            {
                // The reported range is placed at the end of the gap, finishing at the current
                // pass, and is tagged with this watchdog as its source.
                PowerEventTracker.NoteUnobservedGap(
                    nowUtc.AddSeconds(-unobserved), nowUtc, "scheduler_watchdog");
            }
            catch { }
        }

        /// <summary>
        /// Sets the same callbacks as Start but starts no thread and does not touch _running or the
        /// stop event; ScanOnceForTests then drives the passes.
        /// </summary>
        internal static void ConfigureForTests(
            SiteListProvider sites,
            ProjectFolderProvider folders,
            IsCycleRunningProvider cycleRunning,
            IsSitePausedProvider sitePaused,
            IsTimerAliveProvider timerAlive,
            CorrectionInvoker invoker)
        {
            lock (_lifecycle)
            {
                _siteProvider = sites; _folderProvider = folders;
                _cycleRunning = cycleRunning; _sitePaused = sitePaused;
                _timerAlive = timerAlive; _correctionInvoker = invoker;
            }
        }
        /// <summary>
        /// Sets _running to true for the length of one pass, so ScanOnce's per-site loop does not
        /// stop at its _running check when no thread is running, then restores the earlier value.
        /// </summary>
        internal static void ScanOnceForTests()
        {
            // Tests don't want to wait SCAN_INTERVAL; trigger one pass.
            var prev = _running; _running = true;
            try { ScanOnce(); } finally { _running = prev; }
        }

        // Counters observable from tests so they can assert that the
        // watchdog ACTUALLY emitted (or didn't emit) a given side-effect.
        internal static int StallWarningsForTests => Thread.VolatileRead(ref _stallWarnings);
        /// <summary>
        /// Read with VolatileRead to pair with the Interlocked increments on the scan thread. The
        /// stall correction counter counts attempts, including ones whose invoker failed.
        /// </summary>
        internal static int StallCorrectionsForTests => Thread.VolatileRead(ref _stallCorrections);
        internal static int RateDeviationsForTests => Thread.VolatileRead(ref _rateDeviations);

        /// <summary>
        /// Errors for one site are logged and do not stop the other sites. The retention sweep runs
        /// after the per-site loop, over the same sequence enumerated a second time.
        /// </summary>
        private static void ScanOnce()
        {
            // Returns before NoteOwnGap, so a pass without a full set of callbacks leaves the
            // watchdog's own timestamp unchanged.
            if (_siteProvider == null || _folderProvider == null || _cycleRunning == null || _sitePaused == null || _timerAlive == null || _correctionInvoker == null) return;
            var sites = _siteProvider();
            if (sites == null) return;
            var now = Now();
            // Taken once, so every site in this pass is judged against the same moment.
            NoteOwnGap(now);
            foreach (var site in sites)
            {
                // Lets Stop end a pass partway through the sites rather than waiting for the full
                // list.
                if (!_running || IsStaleScanThread()) break;
                if (string.IsNullOrEmpty(site)) continue;
                try { EvaluateSite(site, now); }
                catch (Exception ex) { try { FO.Log("SCHEDULER_WATCHDOG_SITE_ERR site=" + site + " ex=" + ex.Message); } catch { } }
                // Pending cleanup verifications for the site.
                try
                {
                    // Cleanup verification runs even when EvaluateSite threw or returned early for
                    // a paused site; only a null or empty project folder skips it.
                    string projectFolder = _folderProvider != null ? _folderProvider(site) : null;
                    if (!string.IsNullOrEmpty(projectFolder))
                    {
                        string syncFolder = Path.Combine(projectFolder, ".sync");
                        // The sync folder is always the project folder's .sync subfolder, and it
                        // is built the same way for the retention sweep below.
                        CleanupVerifier.RunPendingVerifications(site, syncFolder, null, projectFolder, now);
                    }
                }
                catch (Exception ex2) { try { FO.Log("CLEANUP_VERIFIER_PIGGYBACK_ERR site=" + site + " ex=" + ex2.Message); } catch { } }
            }
            // Retention sweep for cleanup intents.
            try
            {
                // Retention runs once per pass for every site in the list, paused or not, and does
                // not check _running.
                if (_siteProvider != null && _folderProvider != null)
                {
                    foreach (var site in sites)
                    {
                        string pf = _folderProvider(site);
                        if (!string.IsNullOrEmpty(pf))
                        {
                            string sf = Path.Combine(pf, ".sync");
                            CleanupIntentStore.EnforceRetention(sf);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The site is set as the thread's correlation site for the length of the evaluation, and
        /// the earlier value is restored in finally even when evaluation throws.
        /// </summary>
        private static void EvaluateSite(string siteName, DateTime nowUtc)
        {
            // Thread site correlation on the watchdog thread; restore in finally.
            string prev = CorrelationContext.Site;
            CorrelationContext.SetSite(siteName);
            try { EvaluateSiteCore(siteName, nowUtc); }
            finally { CorrelationContext.SetSite(prev); }
        }

        /// <summary>
        /// A paused site, a site without a project folder or a site without a saved plan gets no
        /// telemetry, no stall check and no correction in this pass.
        /// </summary>
        private static void EvaluateSiteCore(string siteName, DateTime nowUtc)
        {
            if (_sitePaused(siteName)) return;
            var projectFolder = _folderProvider(siteName);
            if (string.IsNullOrEmpty(projectFolder)) return;
            var plan = ScheduleStateStore.Load(projectFolder);
            if (plan == null) return;

            // The bundle fills both the last-completion and last-applied times from the plan's
            // LastScheduleAppliedUtc. Timer evidence is marked as present because the liveness
            // callback is always asked, while interval evidence counts only when IntervalSeconds
            // is positive.
            var bundle = new EvidenceBundle
            {
                Site = siteName,
                CollectedAtUtc = nowUtc,
                IsRunning = _cycleRunning(siteName),
                IsTimerAlive = _timerAlive(siteName),
                HasTimerAliveEvidence = true,
                LastSyncCompletedUtc = plan.LastScheduleAppliedUtc,
                LastScheduleAppliedUtc = plan.LastScheduleAppliedUtc,
                NextDueUtc = plan.NextDueUtc,
                SchedulingIntervalSeconds = plan.IntervalSeconds,
                HasSchedulingIntervalEvidence = plan.IntervalSeconds > 0
            };
            // The derived status is computed once and shared by the stall check, the verification
            // and the Dead path, so all three judge the same evidence.
            var status = SiteOperationalStateDeriver.DeriveSchedulerStatus(bundle);

            // Rate-deviation detection (telemetry only, no correction).
            try { EvaluateSiteRateDeviation(siteName, plan, nowUtc); }
            catch { /* telemetría no debe mover estado */ }

            // Stall-gap detection: warns and, past the critical threshold,
            // recreates the scheduler.
            try { EvaluateSiteStallGap(siteName, plan, bundle, nowUtc, status); }
            catch { }

            // Post-correction verification (TryVerifyCorrection).
            // Any correction emitted in the last CORRECTION_COOLDOWN and not yet
            // verified is still "in flight".
            CorrectionMemory mem;
            object readLock = _memLock;
            bool readLockTaken = false;
            // The stall check above may already have stored a correction for this site in this
            // pass, so this lookup sees it. The Dead path below then stops on the cooldown, and
            // verification starts at once with zero age.
            try { System.Threading.Monitor.Enter(readLock, ref readLockTaken);
                _memBySite.TryGetValue(siteName, out mem); }
            finally { if (readLockTaken) System.Threading.Monitor.Exit(readLock); }
            // Verification is tried only while the last correction is unconfirmed and younger than
            // CORRECTION_COOLDOWN. For example, one made at 10:00 is checked at each pass until
            // 10:05, and after that it is no longer checked and no event is emitted.
            if (mem != null && mem.LastCorrectionUtc != DateTime.MinValue
                && mem.LastVerifiedUtc < mem.LastCorrectionUtc
                && (nowUtc - mem.LastCorrectionUtc) < CORRECTION_COOLDOWN)
            {
                TryVerifyCorrection(siteName, mem, plan, nowUtc, status, bundle);
            }

            // Only Dead reaches this correction path; Alive and UnknownOrUnverified can still be
            // corrected through EvaluateSiteStallGap.
            if (status != SchedulerStatus.Dead) return;
            // A plan that has never applied a schedule (MinValue) skips this guard and can be
            // corrected right away.
            if (plan.LastScheduleAppliedUtc != DateTime.MinValue && (nowUtc - plan.LastScheduleAppliedUtc) < GUARD_WINDOW) return;
            // Corrección ya aplicada recientemente para este site (< CORRECTION_COOLDOWN):
            // no apilar una nueva encima.
            if (mem != null && mem.LastCorrectionUtc != DateTime.MinValue
                && (nowUtc - mem.LastCorrectionUtc) < CORRECTION_COOLDOWN) return;
            // The expected effect names a wait of at least 60s: an interval of 30 gives "60s",
            // while an interval of 300 gives "300s".
            var action = CorrectionAction.Plan("recreate_scheduler", CorrectionScope.Site, siteName, "scheduler_watchdog_triggered", "next cycle_started entro " + Math.Max(60, plan.IntervalSeconds).ToString() + "s");
            try
            {
                // Both events are emitted before the invoker runs, and a logging failure is
                // swallowed so it cannot stop the correction.
                SnLog.Emit("scheduler", "scheduler_watchdog_triggered", EventClass.Observed, ReasonCodes.SchedulerWatchdogTriggered, EventLevel.Warn, context: new System.Collections.Generic.Dictionary<string, object>
                {
                    {"site", siteName}, {"last_schedule_applied_utc", plan.LastScheduleAppliedUtc == DateTime.MinValue ? "" : plan.LastScheduleAppliedUtc.ToString("o")},
                    {"next_due_utc", plan.NextDueUtc == DateTime.MinValue ? "" : plan.NextDueUtc.ToString("o")}, {"interval_seconds", plan.IntervalSeconds},
                    {"now_utc", nowUtc.ToString("o")}, {"correction_id", action.CorrectionId}
                });
                SnLog.Emit("correction", "correction_planned", EventClass.Decided, ReasonCodes.CorrectionPlanned, EventLevel.Info, context: new System.Collections.Generic.Dictionary<string, object>
                {
                    {"site", siteName}, {"correction_id", action.CorrectionId}, {"action_id", action.ActionId}, {"expected_effect", action.ExpectedEffect}
                });
            }
            catch { }
            try
            {
                // Runs on the watchdog thread, so a slow invoker delays the remaining sites and
                // the next pass. The arguments are CorrectionId then ActionId.
                _correctionInvoker(siteName, action.CorrectionId, action.ActionId);
                action.MarkApplied();
                SnLog.Emit("correction", "correction_applied", EventClass.Executed, ReasonCodes.CorrectionApplied, EventLevel.Info, context: new System.Collections.Generic.Dictionary<string, object>
                {
                    {"site", siteName}, {"correction_id", action.CorrectionId}, {"action_id", action.ActionId}
                });
            }
            catch (Exception _ex)
            {
                // After a failed invoker call no memory is written, so no cooldown starts, and the
                // next pass can try again if the site is still Dead.
                action.MarkFailed(_ex.Message);
                try { SnLog.Emit("correction", "correction_failed", EventClass.Executed, ReasonCodes.CorrectionFailed, EventLevel.Warn, context: new System.Collections.Generic.Dictionary<string, object>
                    { {"site", siteName}, {"correction_id", action.CorrectionId}, {"failure_reason", _ex.Message} }); } catch { }
                // Returning here keeps a failed correction out of the memory, so verification
                // never waits for it.
                return;
            }
            // Memoria de corrección: anota cuándo se emitió, para que el paso
            // de verificación (arriba) pueda emitir `correction_verified`
            // y que el cooldown se aplique sobre el site.
            object writeLock = _memLock;
            bool writeLockTaken = false;
            try { System.Threading.Monitor.Enter(writeLock, ref writeLockTaken);
                // LastVerifiedUtc keeps its earlier value, so the new, later LastCorrectionUtc
                // makes this correction count as unconfirmed for the verification step.
                if (mem == null) { mem = new CorrectionMemory(); _memBySite[siteName] = mem; }
                mem.LastCorrectionId = action.CorrectionId;
                mem.LastCorrectionUtc = nowUtc; }
            finally { if (writeLockTaken) System.Threading.Monitor.Exit(writeLock); }
        }

        // Verificación post-corrección. Se invoca en cada ScanOnce mientras exista
        // una corrección in-flight (LastCorrectionUtc reciente y sin LastVerifiedUtc
        // posterior). Si se cumplen todos los criterios, emite correction_verified.
        // Si no, el siguiente scan volverá a verificar.
        //
        // Criterios de verificación:
        //   1. timer vivo
        //   2. NextDueUtc >= momento de la corrección - 5s
        //   3. LastScheduleAppliedUtc >= momento de la corrección
        private static void TryVerifyCorrection(
            string siteName,
            CorrectionMemory mem,
            ScheduleStateStore.SchedulePlan plan,
            DateTime nowUtc,
            SchedulerStatus statusNow,
            EvidenceBundle bundle)
        {
            // Confirms a correction only from the plan on disk and the timer callback: the timer
            // must be alive, NextDueUtc must not be more than 5s before the correction, and a
            // schedule must have been applied at or after it.
            if (plan == null || mem == null) return;
            bool schedulerFine = bundle.IsTimerAlive;
            // Example: for a correction at 10:00:00, a NextDueUtc of 09:59:57 passes because it is
            // not earlier than 09:59:55, while 09:59:50 fails.
            bool schedulerAdvancedPastCorrection = plan.NextDueUtc != DateTime.MinValue
                && plan.NextDueUtc >= mem.LastCorrectionUtc.AddSeconds(-5);
            // An application stamped exactly at the correction instant counts. In the same pass
            // that made the correction, this needs an application stamped at or after the current
            // time.
            bool applyHonest = plan.LastScheduleAppliedUtc != DateTime.MinValue
                && plan.LastScheduleAppliedUtc >= mem.LastCorrectionUtc;
            // timerCount is 1 when the timer callback reported alive and 0 otherwise; it is
            // reported in the event.
            int timerCount = bundle.IsTimerAlive ? 1 : 0;
            bool singleCycle = timerCount <= 1;
            if (schedulerFine && schedulerAdvancedPastCorrection && applyHonest && singleCycle)
            {
                // Setting LastVerifiedUtc to the current time ends the retries in later passes. It
                // is set before the event is emitted, so a logging failure still counts as
                // verified.
                mem.LastVerifiedUtc = nowUtc;
                try
                {
                    string nextDueStr = plan.NextDueUtc == DateTime.MinValue ? "" : plan.NextDueUtc.ToString("o");
                    SnLog.Emit("correction", "correction_verified", EventClass.Verified, ReasonCodes.CorrectionVerified, EventLevel.Info,
                        context: new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"site", siteName}, {"correction_id", mem.LastCorrectionId ?? ""}, {"correction_action_code", "recreate_scheduler"},
                            {"scheduler_status", statusNow.ToString()}, {"timer_alive", schedulerFine}, {"timer_count", timerCount},
                            {"next_due_utc", nextDueStr}, {"verified_at_utc", nowUtc.ToString("o")},
                            {"evidence_scheduler_status", statusNow.ToString()}, {"evidence_timer_alive", schedulerFine},
                            {"evidence_timer_count", timerCount}, {"evidence_next_due_utc", nextDueStr},
                            {"schedule_applied_utc", plan.LastScheduleAppliedUtc.ToString("o")},
                            {"evidence_cycle_running", bundle.IsRunning}, {"evidence_interval_seconds", plan.IntervalSeconds}
                        });
                }
                catch { }
            }
        }

        // Stall detection, gap-driven. STALL_WARNING_HEARTBEAT limits
        // site_no_cycle_warning events to one per site per heartbeat; past the
        // critical threshold the scheduler is recreated (subject to cooldown).
        private static void EvaluateSiteStallGap(
            string siteName,
            ScheduleStateStore.SchedulePlan plan,
            EvidenceBundle bundle,
            DateTime nowUtc,
            SchedulerStatus status)
        {
            // With no applied schedule there is nothing to measure the gap from, so such a site is
            // never warned about or corrected here.
            if (plan == null) return;
            if (plan.LastScheduleAppliedUtc == DateTime.MinValue) return;
            // Example thresholds: an interval of 60 gives warn 180s and critical 600s, 300 gives
            // 900s and 1500s, and a missing or zero interval is treated as 30, giving 180s and
            // 600s.
            int expected = plan.IntervalSeconds > 0 ? plan.IntervalSeconds : 30;
            int warnThreshold = Math.Max(3 * expected, 180);
            int criticalThreshold = Math.Max(5 * expected, 600);
            // The gap counts only awake time. Example: an application 1200s ago with 900s of
            // recorded sleep gives a gap of 300, which warns at an interval of 60 but stays below
            // the 600s critical threshold.
            int slept = (int)NotAwakeSeconds(plan.LastScheduleAppliedUtc, nowUtc);
            int gap = (int)(nowUtc - plan.LastScheduleAppliedUtc).TotalSeconds - slept;
            // Going back below the warning threshold removes the stall memory, so the next stall
            // warns at once instead of waiting out an old heartbeat.
            if (gap < warnThreshold)
            {
                object relief = _stallMemLock;
                bool reliefTaken = false;
                try
                {
                    Monitor.Enter(relief, ref reliefTaken);
                    _stallMemBySite.Remove(siteName);
                }
                finally { if (reliefTaken) Monitor.Exit(relief); }
                return;
            }
            StallMemory mem;
            object stallReadLock = _stallMemLock;
            bool stallReadLockTaken = false;
            try { System.Threading.Monitor.Enter(stallReadLock, ref stallReadLockTaken);
                _stallMemBySite.TryGetValue(siteName, out mem); }
            finally { if (stallReadLockTaken) System.Threading.Monitor.Exit(stallReadLock); }
            bool emitWarning = false;
            // The first pass that crosses the threshold always warns and creates the memory. Later
            // passes warn again only after a full heartbeat: a warning at 10:00 means none at
            // 10:02 or 10:04 and another at 10:06.
            if (mem == null)
            {
                mem = new StallMemory { LastWarningEmittedUtc = nowUtc, LastSeenScheduleAppliedUtc = plan.LastScheduleAppliedUtc };
                object stallWriteLock = _stallMemLock;
                bool stallWriteLockTaken = false;
                try { System.Threading.Monitor.Enter(stallWriteLock, ref stallWriteLockTaken);
                    _stallMemBySite[siteName] = mem; }
                finally { if (stallWriteLockTaken) System.Threading.Monitor.Exit(stallWriteLock); }
                emitWarning = true;
            }
            else if ((nowUtc - mem.LastWarningEmittedUtc) >= STALL_WARNING_HEARTBEAT)
            {
                // The memory object was taken from the dictionary under the lock, but its
                // timestamp is updated here without the lock, as only the scan thread reaches this
                // code.
                mem.LastWarningEmittedUtc = nowUtc;
                emitWarning = true;
            }
            if (emitWarning)
            {
                // Counted before logging, so the counter still goes up if the event cannot be
                // written.
                System.Threading.Interlocked.Increment(ref _stallWarnings);
                try
                {
                    SnLog.Emit("cycle", "site_no_cycle_warning", EventClass.Observed, EventLevel.Warn,
                        reasonCode: null, decision: "site_no_cycle_warning",
                        context: new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"site", siteName}, {"last_schedule_applied_utc", plan.LastScheduleAppliedUtc.ToString("o")},
                            {"gap_s", gap}, {"slept_s", slept}, {"interval_s", expected}, {"warn_threshold_s", warnThreshold},
                            {"critical_threshold_s", criticalThreshold},
                            {"scheduler_status", status.ToString()}, {"cycle_active", bundle.IsRunning}
                        });
                }
                catch { }
            }
            // A gap between the warning and critical thresholds only warns.
            if (gap < criticalThreshold) return;
            // For an UnknownOrUnverified status with an interval of exactly 30, the site is logged
            // with the needs-setup marker and left alone, even past the critical threshold.
            if (status == SchedulerStatus.UnknownOrUnverified && plan.LastScheduleAppliedUtc != DateTime.MinValue
                && plan.IntervalSeconds == 30)
            {
                try { FO.Log("SCHEDULER_WATCHDOG_SKIP_NEEDS_SETUP site=" + siteName + " gap_s=" + gap + " status=UnknownOrUnverified — no real schedule ever applied"); } catch { }
                return;
            }
            // Dead is left to the Dead path in EvaluateSiteCore, which runs after this method, so
            // one stalled site is not handled by both paths.
            if (status != SchedulerStatus.Alive && status != SchedulerStatus.UnknownOrUnverified) return;
            // A cycle that is running now blocks the correction, however long the gap is.
            if (bundle.IsRunning) return;
            CorrectionMemory cmem;
            object corrReadLock = _memLock;
            bool corrReadLockTaken = false;
            try { System.Threading.Monitor.Enter(corrReadLock, ref corrReadLockTaken);
                _memBySite.TryGetValue(siteName, out cmem); }
            finally { if (corrReadLockTaken) System.Threading.Monitor.Exit(corrReadLock); }
            // Uses the same correction memory as the Dead path, so a correction from either path
            // blocks this one for CORRECTION_COOLDOWN.
            if (cmem != null && cmem.LastCorrectionUtc != DateTime.MinValue
                && (nowUtc - cmem.LastCorrectionUtc) < CORRECTION_COOLDOWN) return;
            // The expected effect uses the effective interval with a 60s floor, the same rule the
            // Dead path uses.
            var action = CorrectionAction.Plan("recreate_scheduler", CorrectionScope.Site, siteName, "site_stalled_recreate_scheduler", "next cycle_started entro " + Math.Max(60, expected).ToString() + "s post-stall recovery");
            // Counted before the invoker runs, so a failed attempt is counted too.
            System.Threading.Interlocked.Increment(ref _stallCorrections);
            try
            {
                SnLog.Emit("cycle", "site_stalled_recreate_scheduler", EventClass.Decided, EventLevel.Error,
                    reasonCode: null, decision: "site_stalled_recreate_scheduler",
                    context: new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"site", siteName}, {"gap_s", gap}, {"slept_s", slept}, {"critical_threshold_s", criticalThreshold},
                        {"scheduler_status", status.ToString()}, {"interval_s", expected},
                        {"correction_id", action.CorrectionId}, {"action_id", action.ActionId}
                    });
            }
            catch { }
            try
            {
                // Runs on the watchdog thread. The memory update below comes only after a call
                // that did not throw, and it starts the shared cooldown and the verification
                // window.
                _correctionInvoker(siteName, action.CorrectionId, action.ActionId);
                action.MarkApplied();
                try
                {
                    SnLog.Emit("correction", "correction_applied", EventClass.Executed, ReasonCodes.CorrectionApplied, EventLevel.Info,
                        context: new System.Collections.Generic.Dictionary<string, object>
                        {
                            {"site", siteName}, {"correction_id", action.CorrectionId}, {"action_id", action.ActionId}, {"trigger_reason", "site_stalled_recreate_scheduler"}
                        });
                }
                catch { }
                object corrWriteLock = _memLock;
                bool corrWriteLockTaken = false;
                try { System.Threading.Monitor.Enter(corrWriteLock, ref corrWriteLockTaken);
                    // The new correction has a LastCorrectionUtc later than any LastVerifiedUtc,
                    // so EvaluateSiteCore tries to verify it later in this same pass.
                    if (cmem == null) { cmem = new CorrectionMemory(); _memBySite[siteName] = cmem; }
                    cmem.LastCorrectionId = action.CorrectionId;
                    cmem.LastCorrectionUtc = nowUtc; }
                finally { if (corrWriteLockTaken) System.Threading.Monitor.Exit(corrWriteLock); }
            }
            catch (Exception _ex)
            {
                // No memory is written on failure, so no cooldown starts; the site can be
                // corrected again on the next pass if it is still past the critical threshold.
                action.MarkFailed(_ex.Message);
                try { SnLog.Emit("correction", "correction_failed", EventClass.Executed, ReasonCodes.CorrectionFailed, EventLevel.Warn,
                        context: new System.Collections.Generic.Dictionary<string, object>
                        { {"site", siteName}, {"correction_id", action.CorrectionId}, {"failure_reason", _ex.Message}, {"trigger_reason", "site_stalled_recreate_scheduler"} }); } catch { }
            }
        }

        // Rate-deviation telemetry-only layer: observes consecutive
        // schedule_applied_utc deltas and emits `rate_baseline_deviation_detected`
        // on INFO level (non-actionable) when interval/delta falls outside 0.5-1.5.
        // No correction emitted, no scheduler_status consulted.
        private static void EvaluateSiteRateDeviation(string siteName, ScheduleStateStore.SchedulePlan plan, DateTime nowUtc)
        {
            // Needs a positive interval and an applied schedule; without them there is no expected
            // rate and no sample.
            if (plan == null) return;
            if (plan.IntervalSeconds <= 0) return;
            if (plan.LastScheduleAppliedUtc == DateTime.MinValue) return;
            RateMemory mem;
            object rateReadLock = _rateMemLock;
            bool rateReadLockTaken = false;
            try { System.Threading.Monitor.Enter(rateReadLock, ref rateReadLockTaken);
                _rateMemBySite.TryGetValue(siteName, out mem); }
            finally { if (rateReadLockTaken) System.Threading.Monitor.Exit(rateReadLock); }
            // The first observation only stores the baseline and returns, so at least two passes
            // with different applied times are needed before any event.
            if (mem == null)
            {
                mem = new RateMemory { LastObservedScheduleAppliedUtc = plan.LastScheduleAppliedUtc, LastEmittedDeviationUtc = DateTime.MinValue };
                object rateWriteLock = _rateMemLock;
                bool rateWriteLockTaken = false;
                try { System.Threading.Monitor.Enter(rateWriteLock, ref rateWriteLockTaken);
                    _rateMemBySite[siteName] = mem; }
                finally { if (rateWriteLockTaken) System.Threading.Monitor.Exit(rateWriteLock); }
                return;
            }
            // Nothing happens until the plan's applied time moves past the baseline, so repeated
            // passes with no new application take no sample.
            if (plan.LastScheduleAppliedUtc <= mem.LastObservedScheduleAppliedUtc) return;
            // Only real elapsed time: subtract the time the host was asleep.
            long deltaMs = (long)((plan.LastScheduleAppliedUtc - mem.LastObservedScheduleAppliedUtc).TotalMilliseconds
                - NotAwakeSeconds(mem.LastObservedScheduleAppliedUtc, plan.LastScheduleAppliedUtc) * 1000.0);
            // Example: an interval of 300s against an awake delta of 150s gives a ratio of 2.0 and
            // "faster_than_expected"; a delta of 700s gives about 0.43 and "slower_than_expected";
            // a delta of 400s gives 0.75, which is inside the band.
            long intervalMs = plan.IntervalSeconds * 1000L;
            // The baseline moves forward before the checks below, so a sample dropped for a
            // non-positive delta or throttled still becomes the reference for the next one.
            mem.LastObservedScheduleAppliedUtc = plan.LastScheduleAppliedUtc;
            // A delta made up entirely of recorded sleep comes out zero or negative and is
            // dropped, which also keeps the division below from using zero.
            if (deltaMs <= 0 || intervalMs <= 0) return;
            double ratio = (double)intervalMs / deltaMs;
            // Healthy band: ratio of configured interval to observed delta
            // between 0.5 and 1.5.
            if (ratio <= 1.5 && ratio >= 0.5) return;
            // Throttling is based on when the last event was emitted, not on the applied times, so
            // a site that keeps deviating reports at most once per 15 minutes.
            if (mem.LastEmittedDeviationUtc != DateTime.MinValue && (nowUtc - mem.LastEmittedDeviationUtc) < RATE_DEVIATION_THROTTLE) return;
            // The throttle timestamp and the counter change before the event is written, so a
            // failed write still counts and still throttles.
            mem.LastEmittedDeviationUtc = nowUtc;
            System.Threading.Interlocked.Increment(ref _rateDeviations);
            try
            {
                // Sent at info level and tagged telemetry_only; this method never invokes a
                // correction and never consults the scheduler status.
                SnLog.Emit("diagnostic", "rate_baseline_deviation_detected", EventClass.Observed, EventLevel.Info,
                    reasonCode: null,
                    decision: "rate_baseline_deviation_detected",
                    context: new System.Collections.Generic.Dictionary<string, object>
                    {
                        {"site", siteName},
                        {"delta_observed_ms", deltaMs},
                        {"interval_configured_ms", intervalMs},
                        {"ratio", Math.Round(ratio, 3)},
                        {"direction", ratio > 1.5 ? "faster_than_expected" : "slower_than_expected"},
                        {"interval_s_configured", plan.IntervalSeconds},
                        {"telemetry_only", true},
                        {"throttle_min", (int)RATE_DEVIATION_THROTTLE.TotalMinutes}
                    });
            }
            catch { }
        }

        /// <summary>
        /// The site list is enumerated twice per pass, once for evaluation and cleanup and once for
        /// retention; a null list skips the whole pass. All these callbacks run on the watchdog
        /// thread.
        /// </summary>
        public delegate IEnumerable<string> SiteListProvider();
        public delegate bool IsCycleRunningProvider(string siteName);
        public delegate bool IsSitePausedProvider(string siteName);
        public delegate bool IsTimerAliveProvider(string siteName);
        public delegate string ProjectFolderProvider(string siteName);
        /// <summary>
        /// Called with the CorrectionId and then the ActionId from the planned CorrectionAction.
        /// Throwing marks the correction failed and leaves no cooldown behind.
        /// </summary>
        public delegate void CorrectionInvoker(string siteName, string correctionActionId, string correctionActionCode);
    }
}
