/*
 * Holds two independent helpers. LastKnownGoodRegistry turns facts already extracted from a server
 * project-list response (parseability, user id, registry version, site count) into a verdict, so
 * callers can keep their previous list when it is invalid, and it maps verdict codes to Italian
 * warning text. SchedulerLivenessWatchdog runs its own thread-pool timer every 60 seconds and asks
 * the tray for the current site-to-folder pairs. For each site it loads the saved schedule plan
 * and counts consecutive dead checks. After two dead checks it calls SSM.ClearReadOnlySafe and
 * passes a timer-recreate request to _uiMarshal, at most three times and ten minutes apart. Init
 * must run before Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// 7.5.33 Step 7B: Last-Known-Good registry foundation.
    /// GalsaTra attuale rigenera shared folder list dal SERVER RESPONSE: se la
    /// response è parziale/malformata/regressiva, il client SOVRASCRIVE le
    /// project folder assegnate → perceived as data loss.
    /// LKG invariante: NESSUNA mutation shared folder list può avvenire se la
    /// response non è validated VALID (user_id present + raw body parseable +
    /// registry version observed non-regressive vs last seen).
    /// </summary>
    public static class LastKnownGoodRegistry
    {
        /// <summary>
        /// Reason is OK or one of the fixed codes set by Validate; FormatWarningCopyIt switches on
        /// these same strings.
        /// </summary>
        public sealed class ValidationResult
        {
            public bool IsValid;
            public string Reason;          // pubblico (dispatch + log)
            public string DiagnosticContext; // estensibile (HTTP code, body hash, parse error)
        }

        /// <summary>
        /// Valida una registry response. Ritorna IsValid=true se la response è
        /// safe da usare per update shared folder list. Se false, il caller
        /// DEVE preservare lo stato LKG (lista precedente).
        ///
        /// Criteri:
        /// 1. RAW_BODY_NOT_PARSEABLE — body vuoto o non-JSON
        /// 2. MISSING_USER_ID — response senza user_id / canonical_id (auth
        ///    fallito o response in corso)
        /// 3. REGISTRY_VERSION_REGRESSION — registry_version &lt; last_seen
        /// 4. NEGATIVE_SITES_COUNT — sitesCount negativo
        /// </summary>
        public static ValidationResult Validate(
            int receivedRegistryVersion,
            int lastSeenRegistryVersion,
            int sitesCount,
            bool hasUserId,
            bool rawBodyIsParseable)
        {
            // Checks run in a fixed order and the first failure returns, so a response that is
            // both unparseable and missing a user id reports RAW_BODY_NOT_PARSEABLE.
            var res = new ValidationResult();
            if (!rawBodyIsParseable)
            {
                res.IsValid = false;
                res.Reason = "RAW_BODY_NOT_PARSEABLE";
                res.DiagnosticContext = "Response body could not be parsed as JSON with expected schema";
                return res;
            }
            if (!hasUserId)
            {
                res.IsValid = false;
                res.Reason = "MISSING_USER_ID";
                res.DiagnosticContext = "Response missing user_id / canonical_id field (could be unauthenticated or partial)";
                return res;
            }
            // Regression is judged only when both versions are positive; zero or a negative value
            // on either side counts as unknown and passes. Example: received 5 with last seen 7
            // fails, received 5 with last seen 0 passes, and received 7 with last seen 7 passes
            // because equal is not a regression.
            if (lastSeenRegistryVersion > 0 && receivedRegistryVersion > 0
                && receivedRegistryVersion < lastSeenRegistryVersion)
            {
                res.IsValid = false;
                res.Reason = "REGISTRY_VERSION_REGRESSION";
                res.DiagnosticContext = "received_version=" + receivedRegistryVersion
                    + " < last_seen_version=" + lastSeenRegistryVersion
                    + " (possible server rollback / cached stale response / partial reply)";
                return res;
            }
            // sitesCount == 0 non è invalid (user può davvero avere 0 sites).
            if (sitesCount < 0)
            {
                res.IsValid = false;
                res.Reason = "NEGATIVE_SITES_COUNT";
                res.DiagnosticContext = "sitesCount=" + sitesCount + " (parser bug?)";
                return res;
            }
            res.IsValid = true;
            res.Reason = "OK";
            res.DiagnosticContext = "version=" + receivedRegistryVersion + " sites=" + sitesCount + " last_seen=" + lastSeenRegistryVersion;
            return res;
        }

        /// <summary>
        /// Check anti-regressione parametrico (test surface): data received +
        /// last known, ritorna true se questi valori sono sospetti e il client
        /// dovrebbe preservare LKG invece di applicare.
        /// </summary>
        public static bool IsSuspiciouslyEmpty(int receivedSiteCount, int lastKnownSiteCount)
        {
            // Receiving 0 sites quando prima ne avevamo N. Sospetto = partial/cached response.
            if (lastKnownSiteCount == 0) return false; // niente da proteggere, accettiamo
            // Example: 0 received with 12 known returns true, while 3 received with 12 known
            // returns false, so only a drop to exactly zero is treated as suspicious, not a
            // partial shrink.
            if (receivedSiteCount == 0 && lastKnownSiteCount > 0) return true;
            return false;
        }

        /// <summary>
        /// Dispatch text per UI warning (es. MessageBox). Italian copy.
        /// </summary>
        public static string FormatWarningCopyIt(string reason)
        {
            // Validate never produces SUSPICIOUSLY_EMPTY; that code pairs with
            // IsSuspiciouslyEmpty. Any other code, including OK and NEGATIVE_SITES_COUNT, gets the
            // generic deferred message.
            switch (reason)
            {
                case "REGISTRY_VERSION_REGRESSION":
                    return "Sincronizzazione progetti temporaneamente non affidabile (versione registro regressiva). Lista locale preservata.";
                case "MISSING_USER_ID":
                    return "Risposta server incompleta. Riprova tra qualche secondo.";
                case "RAW_BODY_NOT_PARSEABLE":
                    return "Risposta server illeggibile. Lista progetti preservata.";
                case "SUSPICIOUSLY_EMPTY":
                    return "Server ha risposto con 0 progetti ma localmente ne avevi. Sospensione applicazione, riprovo al prossimo ciclo.";
                default:
                    return "Sincronizzazione progetti differita. Riprovo automaticamente.";
            }
        }
    }

    /// <summary>
    /// 7.5.33: SchedulerLivenessWatchdog — fail-safe terminale.
    /// Dopo sleep/wake lo scheduler può smettere di girare. Il watchdog
    /// controlla periodicamente la liveness di ogni sito; dopo aver confermato
    /// la morte, chiama SSM.ClearReadOnlySafe e, se disponibile, ricrea il
    /// timer sul UI thread per recuperare event delivery perso.
    /// </summary>
    public static class SchedulerLivenessWatchdog
    {
        /// <summary>
        /// The check cadence, and also the expected spacing between two of the watchdog's own ticks
        /// in NoteOwnGap.
        /// </summary>
        public const int CHECK_INTERVAL_SECONDS = 60;
        /// <summary>
        /// With 60-second checks, the first recovery attempt comes on the second consecutive dead
        /// check, about a minute after the first.
        /// </summary>
        public const int RECREATE_AFTER_DEAD_TICKS = 2;     // ~2min di dead confermato
        /// <summary>
        /// Attempts per site are capped here and spaced at least RECREATE_BACKOFF_MINUTES apart;
        /// the count resets only when the site is seen alive again.
        /// </summary>
        public const int MAX_RECREATE_ATTEMPTS = 3;
        public const int RECREATE_BACKOFF_MINUTES = 10;

        /// <summary>
        /// When set, this replaces DateTime.UtcNow in Now(); if it throws, the real clock is used.
        /// </summary>
        internal static System.Func<DateTime> TestUtcNow;

        public delegate List<KeyValuePair<string, string>> GetSitesFn();
        public delegate void UiMarshalFn(Action work);
        public delegate void RecreateTimerFn(string siteName);

        /// <summary>
        /// 7.5.34 forensic: recovery counter.
        /// </summary>
        private static int _recoveryAttempts = 0;
        private static GetSitesFn _getSites;
        private static UiMarshalFn _uiMarshal;
        private static RecreateTimerFn _recreateTimer;
        private static System.Threading.Timer _timer;

        /// <summary>
        /// Per-site dead count and recovery attempts. Entries are created on the first check of a
        /// site and are removed only by ResetForTests.
        /// </summary>
        private sealed class SiteWatchState
        {
            public int ConsecutiveDeadTicks;
            public int RecreateAttempts;
            public DateTime LastRecreateUtc;
        }

        /// <summary>
        /// Keys compare case-insensitively, so site names that differ only by case share one state
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, SiteWatchState> _state =
            new Dictionary<string, SiteWatchState>(StringComparer.OrdinalIgnoreCase);
        // 7.5.34 self-gap: conserva timestamp del watchdog
        // tick precedente per calcolare auto-gap.
        private static DateTime _lastTickUtc = DateTime.MinValue;
        private static readonly object _lock = new object();

        private static DateTime Now()
        {
            var fn = TestUtcNow;
            if (fn != null)
            {
                try { return fn(); }
                catch { /* fallback below */ }
            }
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Inizializza watchdog con accesso al stato scheduler del tray. Va
        /// chiamato prima di Start().
        /// </summary>
        public static void Init(GetSitesFn getSites, UiMarshalFn uiMarshal, RecreateTimerFn recreateTimer)
        {
            // Init only stores the callbacks, and calling it again replaces them even while the
            // timer runs. Start refuses to run while getSites is null, but uiMarshal and
            // recreateTimer may stay null; recovery then stops after calling
            // SSM.ClearReadOnlySafe.
            _getSites = getSites;
            _uiMarshal = uiMarshal;
            _recreateTimer = recreateTimer;
        }

        /// <summary>
        /// Avvia timer watchdog. Cadence = CHECK_INTERVAL_SECONDS.
        /// Fail-safe silent-on-error.
        /// Re-arm con reset di _lastTickUtc: il primo tick post-Start non
        /// emette un auto-gap falso vs l'ultimo tick pre-Stop.
        /// </summary>
        public static void Start()
        {
            lock (_lock)
            {
                // A second Start while running is a no-op and does not reset _lastTickUtc.
                if (_timer != null) return;
                if (_getSites == null)
                {
                    try { FO.Log("SCHEDULER_WATCHDOG_INIT_SKIPPED reason=getSites_null"); } catch { }
                    return;
                }
                // Reset re-arm timebases — il primo tick post-Start NON deve
                // attribuire phantom gap a sleep stale.
                _lastTickUtc = DateTime.MinValue;
                // The first check runs one interval after Start, and the timer does not wait for a
                // running Tick.
                _timer = new System.Threading.Timer(_ => Tick(), null,
                    TimeSpan.FromSeconds(CHECK_INTERVAL_SECONDS),
                    TimeSpan.FromSeconds(CHECK_INTERVAL_SECONDS));
                try { FO.Log("SCHEDULER_WATCHDOG_STARTED interval_s=" + CHECK_INTERVAL_SECONDS); } catch { }
            }
        }

        /// <summary>
        /// Stop resetta _lastTickUtc per evitare
        /// auto-gap calculation vs ultimo tick stale post restart.
        /// </summary>
        public static void Stop()
        {
            lock (_lock)
            {
                if (_timer != null)
                {
                    try { _timer.Dispose(); } catch { }
                    _timer = null;
                }
                _lastTickUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Test-only entry point. Esegue un singolo tick (no real timer firing).
        /// </summary>
        internal static void TickForTests() { Tick(); }

        /// <summary>Test-only inspector.</summary>
        internal static int DeadTicksForTests(string siteName)
        {
            lock (_lock) { SiteWatchState st; return _state.TryGetValue(siteName ?? "", out st) ? st.ConsecutiveDeadTicks : 0; }
        }

        /// <summary>Test-only inspector recovery attempts counter.</summary>
        internal static int RecoveryAttemptsForTests { get { return Thread.VolatileRead(ref _recoveryAttempts); } }

        /// <summary>Test-only state reset.</summary>
        internal static void ResetForTests()
        {
            lock (_lock) { _state.Clear(); _lastTickUtc = DateTime.MinValue; }
            Interlocked.Exchange(ref _recoveryAttempts, 0);
        }

        /// <summary>7.5.34: wall-clock gap auto-detect vs _lastTickUtc watchdog.</summary>
        private static void NoteOwnGap(DateTime now)
        {
            DateTime prevTick;
            // Reading and replacing under the lock means two overlapping ticks each compare
            // against a different previous time.
            lock (_lock) { prevTick = _lastTickUtc; _lastTickUtc = now; }
            // The first tick after Start, Stop or a reset only records its time. Example: ticks at
            // T and T+180 s give actual 180 and slept 120, which is over the 30-second tolerance,
            // so a gap from T+60 s to T+180 s is reported. A late tick at T+85 s gives slept 25
            // and is ignored, as is a clock that moved backwards.
            if (prevTick == DateTime.MinValue) return;
            if (now <= prevTick) return;
            double actual = (now - prevTick).TotalSeconds;
            double slept = actual - CHECK_INTERVAL_SECONDS;
            if (slept <= GAP_TOLERANCE_SECONDS) return;
            try { PowerEventTracker.NoteUnobservedGap(now.AddSeconds(-slept), now, "scheduler_liveness_watchdog"); }
            catch { }
        }

        public const int GAP_TOLERANCE_SECONDS = 30;

        private static void Tick()
        {
            try
            {
                if (_getSites == null) return;
                DateTime now = Now();
                // The own-gap note runs once per tick, before the site checks and even when
                // getSites returns null.
                NoteOwnGap(now);
                var sites = _getSites();
                if (sites == null) return;
                foreach (var kv in sites)
                {
                    // Each site is checked in its own try so one failing site does not skip the
                    // rest; the sweep and the orphan scan below run in separate tries for the same
                    // reason.
                    try { CheckSite(kv.Key, kv.Value, now); }
                    catch (Exception ex)
                    {
                        try { FO.Log("SCHEDULER_WATCHDOG_SITE_ERR site=" + kv.Key + " ex=" + ex.Message); } catch { }
                    }
                }
                // 7.5.35: PFQ periodic sweep.
                try { PersistentFailureQuarantine.TryPeriodicSweep(); }
                catch (Exception pfqEx)
                {
                    try { FO.Log("SCHEDULER_WATCHDOG_PFQ_SWEEP_ERR ex=" + pfqEx.Message); } catch { }
                }
                // 7.5.35: Orphan FS Watcher scan periodico sui siti noti.
                try
                {
                    // Only non-empty site names go to the orphan scan, matching CheckSite, which
                    // skips empty names too.
                    var siteNamesForOrphanScan = new System.Collections.Generic.List<string>();
                    foreach (var kv in sites) { if (!string.IsNullOrEmpty(kv.Key)) siteNamesForOrphanScan.Add(kv.Key); }
                    OrphanFsScanner.TryPeriodicScan(siteNamesForOrphanScan);
                }
                catch (Exception orphEx)
                {
                    try { FO.Log("SCHEDULER_WATCHDOG_ORPHAN_FS_SCAN_ERR ex=" + orphEx.Message); } catch { }
                }
            }
            catch (Exception ex)
            {
                try { FO.Log("SCHEDULER_WATCHDOG_TICK_ERR ex=" + ex.Message); } catch { }
            }
        }

        private static void CheckSite(string siteName, string projectFolder, DateTime now)
        {
            // Every early return before the liveness check leaves the site's dead count as it was,
            // neither raised nor reset, so a site whose .sync folder disappears keeps its old
            // count.
            if (string.IsNullOrEmpty(siteName) || string.IsNullOrEmpty(projectFolder)) return;
            // If Directory.Exists itself throws, the check goes on rather than returning.
            try
            {
                string syncDir = Path.Combine(projectFolder, ".sync");
                if (!Directory.Exists(syncDir)) return;
            }
            catch { }

            ScheduleStateStore.SchedulePlan plan = null;
            try { plan = ScheduleStateStore.Load(projectFolder); }
            catch { }
            if (plan == null) return;
            if (!plan.SchedulerAlive) return; // sito non avviato esplicitamente: skip
            if (plan.LastScheduleAppliedUtc == DateTime.MinValue) return; // mai tick: skip
            if (plan.IntervalSeconds <= 0) return;

            // 7.5.34: query PowerEventTracker per il tempo di suspend nella finestra
            // last_apply→now; passato a IsAlive così un "PC dormito" non conta
            // come "scheduler bloccato".
            double slept = 0.0;
            // The value from PowerEventTracker.SleptSecondsBetween for the window from the last
            // applied schedule to now is passed to IsAlive; if that query throws, zero is used.
            try { slept = PowerEventTracker.SleptSecondsBetween(plan.LastScheduleAppliedUtc, now); }
            catch { slept = 0.0; }
            bool alive = ScheduleStateStore.IsAlive(plan, now, slept);

            // 7.5.33: under a single lock, update per-site state. If the
            // updated state crosses the confirm threshold AND the per-cycle
            // guard allows, mark "schedule to recover" — we EXIT the lock,
            // log the confirmation, then ATTEMPT recovery (lock again inside).
            // This split avoids blocking other sites / external queries on
            // the UI marshal.
            SiteWatchState st;
            // Counters change under the lock, but logging, SSM.ClearReadOnlySafe and the marshal
            // call run outside it, so a slow UI thread does not hold up other sites.
            lock (_lock)
            {
                if (!_state.TryGetValue(siteName, out st))
                {
                    st = new SiteWatchState();
                    _state[siteName] = st;
                }

                if (alive)
                {
                    if (st.ConsecutiveDeadTicks > 0)
                    {
                        // Recovery: scheduler ripartito spontaneamente nel
                        // frattempo (raro ma possibile dopo un cycle slow).
                        try { FO.Log("SCHEDULER_WATCHDOG site=" + siteName + " alive again after " + st.ConsecutiveDeadTicks + " dead tick(s)"); } catch { }
                    }
                    // Alive resets both the dead count and the attempt budget but keeps
                    // LastRecreateUtc, so a site that dies again soon after an attempt still waits
                    // out the backoff.
                    st.ConsecutiveDeadTicks = 0;
                    st.RecreateAttempts = 0;
                    return;
                }
                st.ConsecutiveDeadTicks++;
            }

            // Age and slept time are cut to whole seconds, only for logging.
            int ageS = (int)((now - plan.LastScheduleAppliedUtc).TotalSeconds);
            int sleptI = (int)slept;
            try { FO.Log("SCHEDULER_WATCHDOG_DEAD site=" + siteName
                + " consecutive_dead_ticks=" + st.ConsecutiveDeadTicks
                + " last_tick_age_s=" + ageS
                + " slept_s=" + sleptI
                + " interval_s=" + plan.IntervalSeconds); } catch { }

            // 7.5.33 fail-safe terminale: dopo aver confermato la morte
            // scheduler (RECREATE_AFTER_DEAD_TICKS), chiamiamo
            // ClearReadOnlySafe e ricreiamo il timer sul UI thread.
            if (st.ConsecutiveDeadTicks < RECREATE_AFTER_DEAD_TICKS) return;

            // Per-site guard: max N tentativi, backoff dopo il primo.
            lock (_lock)
            {
                // Example: an attempt is granted at T, refused at T+5 min by the backoff, granted
                // at T+10 min and again at T+20 min; after that the fourth is refused until the
                // site is seen alive.
                if (st.RecreateAttempts >= MAX_RECREATE_ATTEMPTS) return;
                if (st.LastRecreateUtc != default(DateTime)
                    && (now - st.LastRecreateUtc).TotalMinutes < RECREATE_BACKOFF_MINUTES)
                {
                    return;
                }
                // The slot is claimed under the lock before any work, so a failed clear or
                // recreate still uses up one attempt.
                st.RecreateAttempts++;
                st.LastRecreateUtc = now;
            }
            Interlocked.Increment(ref _recoveryAttempts);

            try { SnLog.Emit("scheduler", "scheduler_dead_recovery_attempt",
                EventClass.Decided, EventLevel.Error, null, null,
                "winforms_timer_silent_death_recovery", null, 0,
                new Dictionary<string, object>
                {
                    { "site", siteName ?? "" },
                    { "consecutive_dead_ticks", st.ConsecutiveDeadTicks },
                    { "last_tick_age_s", ageS },
                    { "slept_s", sleptI },
                    { "interval_s", plan.IntervalSeconds },
                    { "recreate_attempt", st.RecreateAttempts }
                }); } catch { }

            // Step 1: scrub stale read-only block.
            try { SSM.ClearReadOnlySafe(siteName, "watchdog_scheduler_dead_recovery"); }
            catch { }

            // Step 2: marshal recreate sul UI thread se disponibile.
            if (_uiMarshal != null && _recreateTimer != null)
            {
                try
                {
                    // SSM.ClearReadOnlySafe has already run on this pool thread, while the
                    // recreation is only handed to _uiMarshal and runs later, so the dispatched
                    // log line does not mean the recreation succeeded.
                    string capturedSite = siteName;
                    _uiMarshal(() =>
                    {
                        try { _recreateTimer(capturedSite); }
                        catch (Exception ex)
                        {
                            try { FO.Log("SCHEDULER_WATCHDOG_RECREATE_ERR site=" + capturedSite + " ex=" + ex.Message); } catch { }
                        }
                    });
                    try { FO.Log("SCHEDULER_WATCHDOG_RECREATE_DISPATCHED site=" + siteName); } catch { }
                }
                catch (Exception ex)
                {
                    try { FO.Log("SCHEDULER_WATCHDOG_MARSHAL_FAIL site=" + siteName + " ex=" + ex.Message); } catch { }
                }
            }
        }
    }
}
