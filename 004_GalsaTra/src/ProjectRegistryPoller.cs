/*
 * Keeps a locally persisted project registry in step with the cloud through one self-rearming
 * one-shot timer. Each tick asks for events since the caller's persisted version and hands any
 * parsed batch to the events callback. It then decides whether to also fetch the full list: on
 * truncated history, on a lag that repeats over two ticks, on an unverified registry that still
 * lags, or after repeated failures. All state is static and shared between the timer thread and
 * Start, Stop and TriggerBurst, and Start must run first to wire the provider delegates and create
 * the timer. After each tick, ScheduleNext picks the next delay from the failure backoff, the
 * burst window or the idle interval.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// Every member is static, so there is one poller per process, and its lifetime is bracketed by
    /// Start and Stop.
    /// </summary>
    public static class ProjectRegistryPoller
    {
        // -------- Tunables (D16) --------
        public const int NORMAL_INTERVAL_MS = 120000;   // 2 min steady-state
        /// <summary>
        /// A burst lasts BURST_DURATION_MS from the latest accepted TriggerBurst, and during it
        /// ticks are spaced by BURST_INTERVAL_MS with no jitter.
        /// </summary>
        public const int BURST_INTERVAL_MS = 1000;      // 1 s during active window
        /// <summary>
        /// This value is also the floor in Jitter, so no jittered delay, whether normal or backoff,
        /// is ever shorter than 30000 ms.
        /// </summary>
        public const int BURST_DURATION_MS = 30000;     // burst window after trigger
        /// <summary>
        /// After this many consecutive ticks with a failed events call (3), the tick also fetches
        /// the full list. The count resets on any successful events or list fetch.
        /// </summary>
        public const int FALLBACK_LIST_AFTER_N_FAILS = 3;

        // -------- State --------
        private static Timer _timer;
        /// <summary>
        /// Serialises Start, Stop and TriggerBurst against each other. OnTick does not take it and
        /// relies on _reentrancyGuard to keep ticks from overlapping.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Volatile so the timer thread sees Stop's write without taking the lock. OnTick and
        /// ScheduleNext both check it, and re-arming stops once it is false.
        /// </summary>
        private static volatile bool _running;
        /// <summary>
        /// CompareExchange sets it to 1 on tick entry and the finally block puts it back to 0. A
        /// tick that finds 1 only reschedules.
        /// </summary>
        private static int _reentrancyGuard; // 0 idle / 1 in-tick
        /// <summary>
        /// Counts ticks whose events call failed or threw. It drives the backoff, blocks
        /// TriggerBurst while above zero, and is cleared by a successful events call, a successful
        /// list fetch or the zero-projects hold.
        /// </summary>
        private static int _consecutiveFails;
        /// <summary>
        /// Passed by ref to DeveRiconciliare as the count of consecutive ticks that looked off. It
        /// goes back to zero on a clean tick or right after a reconcile is ordered.
        /// </summary>
        private static int _giriIndietro;
        // il polling normale (120s) e' sempre attivo (rete di
        // sicurezza integrita'). In idle aspettiamo un multiplo del
        // normale. Default 1 = nessun cambiamento.
        private static volatile int _idleNormalMultiplier = 1;
        /// <summary>"Rete di sicurezza" con tappo: imposta il moltiplicatore
        /// del normale in idle (1=2min, 5=10min, 10=20min). Clamp 1..10.</summary>
        public static void SetIdleMultiplier(int m)
        {
            // Values outside 1..10, including 0 and negatives, fall back to 1 rather than to the
            // nearest bound, so 15 becomes 1, not 10.
            int v = (m >= 1 && m <= 10) ? m : 1;
            // Volatile write read by ScheduleNext on the timer thread, so it takes effect at the
            // next reschedule.
            _idleNormalMultiplier = v;
        }
        // ANTI-ONDATA: se il cloud va giu la raffica a 1s martellerebbe
        // l'API finche' il server non si piega.
        // Backoff esponenziale su fallimenti consecutivi + jitter per
        // non far partire in sincrono tutti i PC dopo un blackout.
        // Successo (anche parziale) -> backoff tornato a 0.
        public const int BACKOFF_MAX_MS = 900000; // 15 min
        /// <summary>
        /// One shared instance; Jitter locks on it because a Random instance is not thread-safe.
        /// </summary>
        private static readonly Random _jitterRng = new Random();

        // D6: burst state
        private static DateTime _burstUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Holds the reason of the most recent accepted burst, or empty when null was passed, and
        /// is read only through the test seam.
        /// </summary>
        private static string _lastBurstReason = "";

        // LANE9_3 ZERO-PROJECTS BLOCKER — first-observed timestamp for the
        // local-active>0 && cloud-returns-0 case. We refuse to immediately
        // apply this clear because a transient server glitch (empty list,
        // replica lag, etc.) would otherwise wipe the local registry. We
        // record the FIRST observation, schedule re-check, and only proceed
        // if the cloud is still 0 after ZERO_ACTIVE_DOUBLE_CONFIRM_SEC.
        // We never auto-restore from cache — restoration belongs to backup.
        private static DateTime _zeroActiveFirstObserveUtc = DateTime.MinValue;
        /// <summary>
        /// Counted from the first zero answer. Later ticks re-check it only when they fetch the
        /// full list again, so confirmation needs a later list fetch at least 30 s after the first.
        /// </summary>
        public const int ZERO_ACTIVE_DOUBLE_CONFIRM_SEC = 30;

        // -------- Provider delegates --------
        private static TokenProviderFn _tokenFn;
        /// <summary>
        /// Used only to look up the local active count during the zero-projects hold.
        /// </summary>
        private static UserIdProviderFn _userIdFn;
        /// <summary>
        /// Receives each non-empty parsed batch together with the server version. An exception it
        /// throws is caught, and the tick goes on.
        /// </summary>
        private static EventsAppliedFn _onEvents;
        /// <summary>
        /// Receives only registry_version and active_count from a full-list fetch, not the list
        /// items.
        /// </summary>
        private static FullListAppliedFn _onFullList;
        /// <summary>
        /// Read twice per tick: once before the events call as the since-version, and again after
        /// the events callback. A callback that advances the persisted cursor is therefore seen by
        /// the reconcile decision.
        /// </summary>
        private static LastSeenVersionProviderFn _lastSeenFn;

        // -------- Diagnostic counters (best-effort, not synced) --------
        private static int _ticksTotal;
        /// <summary>
        /// Start resets these counters, OnTick increments them without locks or Interlocked, and
        /// Stop and the test seam report them.
        /// </summary>
        private static int _ticksBurst;
        private static int _eventsBatchesApplied;
        private static int _fullListsApplied;

        // -------- Public delegate types --------
        public delegate string TokenProviderFn();
        public delegate string UserIdProviderFn();
        /// <summary>
        /// Returns the persisted cursor; 0 is also what OnTick uses when no provider is wired.
        /// </summary>
        public delegate int LastSeenVersionProviderFn();
        public delegate void EventsAppliedFn(List<EventItem> events, int newVersion, string source);
        public delegate void FullListAppliedFn(int registryVersion, int activeCount, string source);

        /// <summary>
        /// Filled by ParseEventsArray. Missing string fields become empty strings, and a missing or
        /// non-numeric version becomes 0, so such events sort first.
        /// </summary>
        public sealed class EventItem
        {
            public int Version;
            public string Type;
            public string ProjectId;
            public string SiteName;
            public string Timestamp;
            public string Workstation;
        }

        // ----------------------------------------------------------------
        //  START / STOP
        // ----------------------------------------------------------------

        /// <summary>
        /// Start the polling thread. Idempotent: a second Start() while
        /// already running is a no-op. Caller wires the providers:
        ///   tokenFn   — current Cloud JWT
        ///   userIdFn  — current cloud user id
        ///   lastSeenFn — persisted _lastRegistryVersion for THIS token
        ///   onEvents  — apply a delta batch
        ///   onFullList — apply a full list response
        /// </summary>
        public static void Start(TokenProviderFn tokenFn,
                                 UserIdProviderFn userIdFn,
                                 LastSeenVersionProviderFn lastSeenFn,
                                 EventsAppliedFn onEvents,
                                 FullListAppliedFn onFullList)
        {
            // The whole setup runs under _lock, so a concurrent Stop or TriggerBurst sees either
            // the old state or the fully wired one.
            lock (_lock)
            {
                // A second Start while running returns before touching the delegates, so new
                // providers are ignored until Stop.
                if (_running) return;
                _tokenFn = tokenFn;
                _userIdFn = userIdFn;
                _lastSeenFn = lastSeenFn;
                _onEvents = onEvents;
                _onFullList = onFullList;
                // Clearing failures and the burst window makes a restart begin at normal cadence
                // with no backoff.
                _consecutiveFails = 0;
                _burstUntilUtc = DateTime.MinValue;
                _ticksTotal = 0;
                _ticksBurst = 0;
                _eventsBatchesApplied = 0;
                _fullListsApplied = 0;
                _running = true;
                // A dueTime with period Timeout.Infinite makes the timer one-shot. The first tick
                // waits a full NORMAL_INTERVAL_MS unless TriggerBurst shortens it.
                _timer = new Timer(OnTick, null, NORMAL_INTERVAL_MS, Timeout.Infinite);
                try
                {
                    // Any exception from the FO.Log call is swallowed so it cannot abort start-up
                    // after the timer exists.
                    FO.Log("LANE9_1 POLLER_START"
                        + " normal=" + NORMAL_INTERVAL_MS + "ms"
                        + " burst=" + BURST_INTERVAL_MS + "ms"
                        + " burst_window=" + BURST_DURATION_MS + "ms");
                }
                catch { }
            }
        }

        public static void Stop()
        {
            lock (_lock)
            {
                // With _running cleared first, a tick that has not yet passed its check does no
                // work, and ScheduleNext returns without re-arming.
                _running = false;
                if (_timer != null)
                {
                    // Dispose does not wait for a running callback. A tick in flight can still
                    // finish, but its ScheduleNext then finds _running false or _timer null.
                    try { _timer.Dispose(); } catch { }
                    _timer = null;
                }
                try
                {
                    FO.Log("LANE9_1 POLLER_STOP"
                        + " ticks_total=" + _ticksTotal
                        + " burst_ticks=" + _ticksBurst
                        + " batches=" + _eventsBatchesApplied
                        + " full_lists=" + _fullListsApplied);
                }
                catch { }
            }
        }

        /// <summary>
        /// D6 trigger: caller invokes this on local lifecycle events
        /// (project opened / closed / save / etc.) to open a fast-poll
        /// window for BURST_DURATION_MS. Re-entrant safe.
        /// </summary>
        public static void TriggerBurst(string reason)
        {
            lock (_lock)
            {
                // Ignored when stopped, so no burst window is opened for a later Start.
                if (!_running) return;
                // While failures persist the backoff wins: no window is opened, so an outage is
                // not polled every second.
                if (_consecutiveFails > 0)
                {
                    try
                    {
                        FO.Log("LANE9_1 POLLER_BURST_SKIPPED reason=" + (reason ?? "") + " consecutive_fails=" + _consecutiveFails);
                    }
                    catch { }
                    return;
                }
                // Each accepted trigger sets the end to 30 s from now, replacing any earlier end,
                // so repeated triggers extend the window.
                _burstUntilUtc = DateTime.UtcNow.AddMilliseconds(BURST_DURATION_MS);
                _lastBurstReason = reason ?? "";
                try
                {
                    FO.Log("LANE9_1 POLLER_BURST_TRIGGERED reason=" + _lastBurstReason
                        + " until_utc=" + _burstUntilUtc.ToString("HH:mm:ss"));
                }
                catch { }
                // Reschedule immediately so the next tick happens at
                // BURST_INTERVAL_MS instead of waiting for current
                // NORMAL_INTERVAL_MS to elapse.
                try
                {
                    // Change moves the next tick to 1 s from now. If a tick is running, its own
                    // ScheduleNext re-arms the timer again afterwards.
                    if (_timer != null) _timer.Change(BURST_INTERVAL_MS, Timeout.Infinite);
                }
                catch { }
            }
        }

        private static bool IsBurstActive()
        {
            // _burstUntilUtc starts at MinValue, so no burst is active until TriggerBurst sets it.
            return DateTime.UtcNow < _burstUntilUtc;
        }

        // ANTI-ONDATA: un passaggio completo (elenco completo) e' concesso
        // SOLO se la prova traballante si ripete in due giri consecutivi:
        // un colpo isolato resta senza rete. Se il messaggio torna
        // normale, il contatore si azzera.
        internal static bool DeveRiconciliare(int cursoreDurevole, int versioneServer,
                                              bool eventiFalliti, ref int giri)
        {
            // A tick looks off when the events call failed, or when the cursor is still below a
            // positive server version, for example cursor 10 against server 12.
            bool traballa = eventiFalliti || (versioneServer > 0 && cursoreDurevole < versioneServer);
            if (!traballa) { giri = 0; return false; }
            // Trace: the first off tick raises giri to 1 and returns false. The second raises it
            // to 2, resets it to 0 and returns true. A third off tick starts again at 1.
            giri++;
            if (giri < 2) return false;
            giri = 0;   // consumo: nessuna cascata
            return true;
        }

        // Esito della verifica: -1 eventi falliti, 1 cursore allineato al
        // server, 0 indeterminato (storia troncata o cursore indietro).
        internal static int EsitoVerifica(bool eventiFalliti, bool storiaTroncata, int cursoreDopo, int versioneServer)
        {
            // Order matters: a failure wins over truncation, and truncation gives 0 even when the
            // cursor has caught up. Otherwise cursor 12 against server 12 gives 1, and cursor 11
            // gives 0.
            if (eventiFalliti) return -1;
            if (storiaTroncata) return 0;
            return cursoreDopo >= versioneServer ? 1 : 0;
        }

        /// <summary>
        /// Read-only view of the shared counter; DeveRiconciliare, through its ref parameter, is
        /// the only writer.
        /// </summary>
        internal static int GiriIndietro { get { return _giriIndietro; } }

        // ----------------------------------------------------------------
        //  TICK
        // ----------------------------------------------------------------
        private static void OnTick(object _)
        {
            // Reentrancy guard: drop this tick if previous still running.
            if (Interlocked.CompareExchange(ref _reentrancyGuard, 1, 0) != 0)
            {
                // The dropped tick still re-arms the timer. The running tick calls ScheduleNext
                // again in its finally block, and the later Change decides the delay.
                ScheduleNext();
                return;
            }
            try
            {
                // Returning here still runs the finally block, which releases the guard and calls
                // ScheduleNext.
                if (!_running) return;
                string token = _tokenFn != null ? (_tokenFn() ?? "") : "";
                // With no token, no request is made and no counter changes, but the timer keeps
                // its cadence through the finally block.
                if (string.IsNullOrEmpty(token)) return;

                int sinceVer = _lastSeenFn != null ? _lastSeenFn() : 0;
                bool burst = IsBurstActive();

                // Counted only after the token check, so tokenless ticks do not appear in the
                // totals.
                _ticksTotal++;
                if (burst) _ticksBurst++;

                bool eventsFailed = false;
                bool truncatedHistory = false;
                List<EventItem> events = null;
                // Defaults to the since-version, so a failed events call sets up no lag between
                // cursor and server.
                int newRegistryVersion = sinceVer;

                // --- Try /projects/events ---
                try
                {
                    // Asks for the changes after sinceVer with the current token.
                    ApiResponse eResp = AuthClient.ProjectsEvents(token, sinceVer);
                    if (eResp != null && eResp.Ok)
                    {
                        // Any OK response clears the failure count, even one without events, so
                        // backoff ends at the first success.
                        _consecutiveFails = 0;
                        // Detect truncated_history flag manually from RawBody
                        // because ApiResponse doesn't have a bool accessor yet.
                        string raw = eResp.RawBody ?? "";
                        // A plain substring test on the raw body that matches only the compact
                        // form and the one-space form of the flag.
                        if (raw.IndexOf("\"truncated_history\":true", StringComparison.Ordinal) >= 0
                            || raw.IndexOf("\"truncated_history\": true", StringComparison.Ordinal) >= 0)
                        {
                            truncatedHistory = true;
                        }
                        events = ParseEventsArray(raw);
                        // The version comes from the response envelope, not from the largest event
                        // version in the batch.
                        newRegistryVersion = VersioneDelServer(eResp, sinceVer);
                        if (events != null && events.Count > 0)
                        {
                            if (_onEvents != null)
                            {
                                // Callback exceptions are caught here, so a failing apply neither
                                // counts as a poll failure nor stops the batch from being counted.
                                try { _onEvents(events, newRegistryVersion, "lane9_1_events_poll"); }
                                catch (Exception e)
                                {
                                    try { FO.Log("LANE9_1 POLLER_EVENTS_APPLY_ERR ex=" + e.Message); }
                                    catch { }
                                }
                            }
                            // Counted whether or not a callback is wired or succeeds.
                            _eventsBatchesApplied++;
                            try
                            {
                                FO.Log("LANE9_1 POLLER_EVENTS_APPLIED"
                                    + " count=" + events.Count
                                    + " new_version=" + newRegistryVersion
                                    + " burst=" + (burst ? "y" : "n"));
                            }
                            catch { }
                        }
                        else
                        {
                            // LANE9_3 ZERO-PROJECTS BLOCKER: empty events list
                            // is a NO-OP, NOT a clear signal. The server's
                            // list endpoint is the only authority that can
                            // legitimately report active_count==0. Never
                            // ClearAll, never mark absent, never push an
                            // empty snapshot to cloud.
                            try { FO.Log("LANE9_3 POLLER_EMPTY_EVENTS_NOOP"
                                        + " since_version=" + sinceVer
                                        + " current_version=" + newRegistryVersion
                                        + " (no mutation, no clear)"); }
                            catch { }
                        }
                    }
                    else
                    {
                        // A null or non-OK response counts as a failure, exactly like the
                        // exception path below.
                        eventsFailed = true;
                        _consecutiveFails++;
                        try { FO.Log("LANE9_1 POLLER_EVENTS_FAIL code=" + (eResp == null ? "(null)" : eResp.Code ?? "") + " consecutive_fails=" + _consecutiveFails); }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    eventsFailed = true;
                    _consecutiveFails++;
                    try { FO.Log("LANE9_1 POLLER_EVENTS_EX ex=" + ex.Message + " consecutive_fails=" + _consecutiveFails); }
                    catch { }
                }

                // --- Esito della verifica (per l'allerta cloud) + decisione
                // di riconciliazione a due colpi ---
                int cursoreDopo = _lastSeenFn != null ? _lastSeenFn() : 0;
                try
                {
                    // Uses the cursor re-read after the callback. Only a definite result is passed
                    // on, as true for 1 and false for -1, and any exception from NoteVerification
                    // is swallowed.
                    int esito = EsitoVerifica(eventsFailed, truncatedHistory, cursoreDopo, newRegistryVersion);
                    if (esito != 0)
                        CloudProjectRegistryHydrator.NoteVerification(esito > 0, DateTime.UtcNow);
                }
                catch { }
                // Passing the static field by ref lets DeveRiconciliare keep the two-tick count
                // across ticks.
                bool riconciliare = DeveRiconciliare(cursoreDopo, newRegistryVersion, eventsFailed, ref _giriIndietro);
                if (riconciliare)
                {
                    try { FO.Log("RICONCILIA cursore=" + cursoreDopo + " server=" + newRegistryVersion + " -> elenco completo (preso non applicato)"); }
                    catch { }
                }
                // Asks for the list on this very tick, without the two-tick wait, when the events
                // call worked, CloudProjectRegistryHydrator reports the registry unverified, and
                // the cursor still lags.
                bool stato = !eventsFailed && CloudProjectRegistryHydrator.RegistryUnverified
                    && (cursoreDopo < newRegistryVersion);

                // Example with the threshold at 3: the first two failing ticks skip the list and
                // the third fetches it. Any of the other three conditions fetches it on the
                // current tick.
                bool needList = truncatedHistory || riconciliare || stato
                                || (eventsFailed && _consecutiveFails >= FALLBACK_LIST_AFTER_N_FAILS);

                if (needList)
                {
                    try
                    {
                        // Fetched with the same token; only registry_version and active_count are
                        // read from the response.
                        ApiResponse lResp = AuthClient.ProjectsList(token);
                        if (lResp != null && lResp.Ok)
                        {
                            int regVer = lResp.DataInt("registry_version");
                            int active = lResp.DataInt("active_count");

                            // ZERO-PROJECTS POLLER BLOCKER ----------------
                            // If the cloud says "0 active", refuse to clear
                            // local registry on the FIRST observation. Two
                            // signals must agree before we proceed:
                            //   (1) local has active rows > 0, AND
                            //   (2) cloud says 0 active for >= 30s continuously.
                            // We mark the first-observation timestamp and
                            // skip until the second confirming observation.
                            // Never clear from cache, never push empty.
                            if (active == 0)
                            {
                                // Stays 0 when there is no user id or the store lookup throws, and
                                // then the zero answer passes without a hold.
                                int localActive = 0;
                                try
                                {
                                    string uid = _userIdFn != null ? (_userIdFn() ?? "") : "";
                                    if (!string.IsNullOrEmpty(uid))
                                        localActive = ProjectRegistryStore.ActiveCount(uid);
                                }
                                catch { }
                                if (localActive > 0)
                                {
                                    // Only the first zero answer stamps the time. Later ones keep
                                    // that stamp, so the 30 s is measured from the first.
                                    if (_zeroActiveFirstObserveUtc == DateTime.MinValue)
                                        _zeroActiveFirstObserveUtc = DateTime.UtcNow;
                                    var elapsed = (DateTime.UtcNow - _zeroActiveFirstObserveUtc).TotalSeconds;
                                    // Trace: a first zero at t=0 gives elapsed 0 and returns.
                                    // Another at t=20 gives 20 and returns. One at t=35 gives 35
                                    // and falls through to the callback.
                                    if (elapsed < ZERO_ACTIVE_DOUBLE_CONFIRM_SEC)
                                    {
                                        try { FO.Log("LANE9_3 POLLER_ZERO_PROJECTS_FIRST_OBSERVE"
                                                    + " local_active=" + localActive + " cloud_active=0"
                                                    + " — REFUSE to clear, schedule re-check in "
                                                    + ZERO_ACTIVE_DOUBLE_CONFIRM_SEC + "s"); }
                                        catch { }
                                        // Re-attempt math: skip this tick — DO NOT touch
                                        // _lastSeenFn either, so next tick sees same delta.
                                        _consecutiveFails = 0;
                                        // This return skips the callback and the counters but
                                        // still runs the finally block. With failures cleared, the
                                        // next delay follows the normal or burst cadence.
                                        return;
                                    }
                                    try { FO.Log("LANE9_3 POLLER_ZERO_PROJECTS_CONFIRMED"
                                                + " local_active=" + localActive + " cloud_active=0"
                                                + " SECOND time — proceed with cloud reconcile (UI blocker will protect)"); }
                                    catch { }
                                    // Cleared once confirmed, so a later zero answer needs its own
                                    // 30 s window.
                                    _zeroActiveFirstObserveUtc = DateTime.MinValue;
                                    // Fall through: cloud is authoritative AND confirmed twice.
                                }
                                else
                                {
                                    // With nothing active locally, the zero answer passes at once,
                                    // and any pending stamp is dropped.
                                    _zeroActiveFirstObserveUtc = DateTime.MinValue;
                                }
                            }
                            else
                            {
                                // Healthy non-zero state: clear the first-observe
                                // marker so any future transient 0 starts a fresh
                                // confirmation window.
                                _zeroActiveFirstObserveUtc = DateTime.MinValue;
                            }
                            // --- END ZERO-PROJECTS POLLER BLOCKER ---

                            if (_onFullList != null)
                            {
                                // The source label is truncated_history only for that cause. A
                                // fetch for any other reason passes fallback_after_fails.
                                try { _onFullList(regVer, active, truncatedHistory ? "truncated_history" : "fallback_after_fails"); }
                                catch (Exception e)
                                {
                                    try { FO.Log("LANE9_1 POLLER_FULLLIST_APPLY_ERR ex=" + e.Message); }
                                    catch { }
                                }
                            }
                            // Counted even when no callback is wired or the callback throws.
                            _fullListsApplied++;
                            // A successful full-list fetch resets the
                            // consecutive-fail counter so we do not keep
                            // re-fetching the full list every tick.
                            _consecutiveFails = 0;
                            try
                            {
                                FO.Log("LANE9_1 POLLER_FULLLIST_APPLIED"
                                    + " registry_version=" + regVer
                                    + " active=" + active
                                    + " reason=" + (truncatedHistory ? "truncated_history" : "fallback_after_fails"));
                            }
                            catch { }
                        }
                        else
                        {
                            // LANE9_3: failed full-list fetch → KEEP cache,
                            // do not mark anything absent. We just log and
                            // wait for the next tick or backup restore path.
                            try { FO.Log("LANE9_3 POLLER_FULLLIST_FAIL_KEEP_CACHE"
                                        + " code=" + (lResp == null ? "(null)" : lResp.Code ?? "")
                                        + " — keep previous UI, no mutation"); }
                            catch { }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed or throwing list fetch leaves _consecutiveFails unchanged. A
                        // tick that came here through repeated failures therefore fetches the list
                        // again if the next events call also fails.
                        try { FO.Log("LANE9_3 POLLER_FULLLIST_EX_KEEP_CACHE ex=" + e.Message + " — keep previous UI"); }
                        catch { }
                    }
                }
            }
            finally
            {
                // The guard is released before rescheduling, so a tick fired by the new timer
                // setting can enter.
                Interlocked.Exchange(ref _reentrancyGuard, 0);
                // Every path, including early returns and swallowed exceptions, re-arms the timer
                // here.
                ScheduleNext();
            }
        }

        // Server version from the events envelope: registry_version first,
        // current_version as fallback; if neither is positive, keep the
        // version the request was sent with.
        internal static int VersioneDelServer(ApiResponse resp, int sinceVer)
        {
            int regVer = 0;
            // A throwing DataInt counts as 0 for either key.
            try { regVer = resp.DataInt("registry_version"); }
            catch { regVer = 0; }
            if (regVer <= 0)
            {
                try { regVer = resp.DataInt("current_version"); }
                catch { regVer = 0; }
            }
            // Example: registry_version 0 with current_version 15 gives 15. When both are missing
            // or non-positive, sinceVer comes back unchanged.
            if (regVer <= 0) return sinceVer;
            return regVer;
        }

        // ----------------------------------------------------------------
        //  BACKOFF (anti-ondata)
        // ----------------------------------------------------------------
        /// <summary>
        /// Intervallo di ripresa dopo `consecutiveFails` fallimenti
        /// consecutivi: 0 se nessun fallimento, altrimenti
        /// NORMAL * 2^(fails-1) capped a BACKOFF_MAX_MS. Esposto per
        /// ConnectionTest (matematica senza rete).
        /// </summary>
        internal static int BackoffMs(int consecutiveFails)
        {
            if (consecutiveFails <= 0) return 0;
            long d = NORMAL_INTERVAL_MS;
            // Trace: 1 failure gives 120000, 2 give 240000, 3 give 480000, and 4 give 960000,
            // capped to 900000. Doubling stops once the cap is reached, and the long type keeps
            // the products from overflowing.
            for (int i = 1; i < consecutiveFails && d < BACKOFF_MAX_MS; i++)
                d *= 2;
            if (d > BACKOFF_MAX_MS) d = BACKOFF_MAX_MS;
            return (int)d;
        }

        /// <summary>
        /// Applica jitter +-25% (anti-ondata sincrona) con pavimento
        /// BURST_DURATION_MS.
        /// </summary>
        private static int Jitter(int ms)
        {
            // Zero or a negative value passes through unchanged.
            if (ms <= 0) return ms;
            double f;
            // The factor is uniform in [0.75, 1.25), drawn under the Random's lock.
            lock (_jitterRng) { f = 0.75 + _jitterRng.NextDouble() * 0.5; }
            int r = (int)(ms * f);
            // Example: 120000 lands in 90000..150000, and a 900000 backoff can reach up to
            // 1125000. Any result under 30000 is raised to 30000.
            return r >= BURST_DURATION_MS ? r : BURST_DURATION_MS;
        }

        private static void ScheduleNext()
        {
            try
            {
                // Returning without re-arming once stopped is what ends the tick loop after Stop.
                if (!_running || _timer == null) return;
                int next;
                // The failure backoff outranks an active burst. With no failures, a burst gives an
                // unjittered 1000 ms; otherwise, for example, multiplier 5 gives 600000, jittered
                // to 450000..750000.
                if (_consecutiveFails > 0)
                    next = Jitter(BackoffMs(_consecutiveFails));
                else
                    next = IsBurstActive() ? BURST_INTERVAL_MS
                                           : Jitter(NORMAL_INTERVAL_MS * (_idleNormalMultiplier >= 1 ? _idleNormalMultiplier : 1));
                // dueTime only, with period Infinite, keeps the timer one-shot, so each tick must
                // re-arm it.
                _timer.Change(next, Timeout.Infinite);
            }
            catch { }
        }

        // ----------------------------------------------------------------
        //  JSON EVENTS PARSER (forgiving array-window walker)
        //
        //  Handles shapes:
        //    "events":[{...},{...}]
        //    "events": [ {...}, {...} ]
        //    "events":null  (returns empty list)
        //    fields in any order (key order in a JSON object is unspecified)
        //    nested arrays inside a single event value (consumed verbatim)
        // ----------------------------------------------------------------
        private static List<EventItem> ParseEventsArray(string raw)
        {
            // Always returns a list and never null; every early exit gives an empty one.
            List<EventItem> list = new List<EventItem>();
            if (string.IsNullOrEmpty(raw)) return list;

            // Takes the first quoted events key in the body, then the first '[' after it.
            int keyPos = raw.IndexOf("\"events\"", StringComparison.Ordinal);
            if (keyPos < 0) return list;
            int openPos = raw.IndexOf('[', keyPos);
            if (openPos < 0) return list;
            // closePos bounds the walk, and an object that starts or ends past it stops the loop.
            int closePos = FindMatchingBracket(raw, openPos);
            if (closePos <= openPos) return list;

            int cur = openPos + 1;
            while (cur < closePos)
            {
                // Each '{' found is taken as the start of one event. FindMatchingBrace finds its
                // end, so nested objects stay inside their event's body.
                int objOpen = raw.IndexOf('{', cur);
                if (objOpen < 0 || objOpen >= closePos) break;
                int objClose = FindMatchingBrace(raw, objOpen);
                if (objClose < 0 || objClose > closePos) break;
                // The text between the outer braces is what the field extractors search.
                string body = raw.Substring(objOpen + 1, objClose - objOpen - 1);
                EventItem it = new EventItem
                {
                    Version = ExtractIntField(body, "version"),
                    Type = ExtractStringField(body, "type"),
                    ProjectId = ExtractStringField(body, "project_id"),
                    SiteName = ExtractStringField(body, "site_name"),
                    Timestamp = ExtractStringField(body, "timestamp"),
                    Workstation = ExtractStringField(body, "workstation")
                };
                list.Add(it);
                // Moving past the closing brace lets the next IndexOf skip the commas and
                // whitespace between objects.
                cur = objClose + 1;
            }

            // Sort by version ascending in case the cloud returned newest
            // first or non-monotonic order. Idempotent layers downstream
            // guard against double-apply but a sorted snapshot read is
            // also cheaper to reason about in tests.
            list.Sort((a, b) => a.Version.CompareTo(b.Version));
            return list;
        }

        private static int FindMatchingBracket(string s, int openPos)
        {
            // Returns -1 when openPos is not a '[' or the brackets never balance. The opening
            // bracket itself raises depth from 0 to 1.
            if (openPos < 0 || openPos >= s.Length || s[openPos] != '[') return -1;
            int depth = 0;
            for (int i = openPos; i < s.Length; i++)
            {
                if (s[i] == '[') depth++;
                else if (s[i] == ']')
                {
                    depth--;
                    // Trace for "[[1],2]" from index 0: depth goes 1, 2, back to 1 at index 3,
                    // then 0 at index 6, so 6 is returned.
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        private static int FindMatchingBrace(string s, int openPos)
        {
            // Same depth walk as FindMatchingBracket, for braces; -1 if openPos is not a '{' or
            // the braces never close.
            if (openPos < 0 || openPos >= s.Length || s[openPos] != '{') return -1;
            int depth = 0;
            for (int i = openPos; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}')
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            return -1;
        }

        // Key MATCH must be the full token not a substring of another
        // token. Looking up "version" in `{"registry_version":12,...}`
        // would otherwise hit the "version" inside "registry_version"
        // and return 12.
        private static int KeyColonIndex(string body, string key)
        {
            if (string.IsNullOrEmpty(body) || string.IsNullOrEmpty(key)) return -1;
            string needle = "\"" + key + "\"";
            int after = 0;
            while (true)
            {
                // Each rejected hit resumes the search one character later.
                int kPos = body.IndexOf(needle, after, StringComparison.Ordinal);
                if (kPos < 0) return -1;
                int p = kPos + needle.Length;
                while (p < body.Length && (body[p] == ' ' || body[p] == '\t' || body[p] == '\r' || body[p] == '\n')) p++;
                // A hit counts only when the quoted key is followed, after optional whitespace, by
                // a colon. In "type":"version","version":3, the first match is a value followed by
                // a comma and is skipped.
                if (p < body.Length && body[p] == ':') return p;
                after = kPos + 1;
            }
        }

        private static string ExtractStringField(string body, string key)
        {
            int colon = KeyColonIndex(body, key);
            // A missing key yields an empty string, never null.
            if (colon < 0) return "";
            int p = colon + 1;
            while (p < body.Length && (body[p] == ' ' || body[p] == '\t' || body[p] == '\r' || body[p] == '\n')) p++;
            // A value that is not a string, such as a number, null or an object, also yields an
            // empty string.
            if (p >= body.Length || body[p] != '"') return "";
            int q = p;
            int end = body.IndexOf('"', q + 1);
            while (end > 0 && CloudProjectRegistryHydrator.IsEscapedQuote(body, end, q)) end = body.IndexOf('"', end + 1);
            if (end < 0) return "";
            // Only the escaped quote and the escaped backslash are undone; other escape sequences
            // stay as written.
            return body.Substring(q + 1, end - q - 1).Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static int ExtractIntField(string body, string key)
        {
            int colon = KeyColonIndex(body, key);
            if (colon < 0) return 0;
            int p = colon + 1;
            while (p < body.Length && (body[p] == ' ' || body[p] == '\t')) p++;
            int start = p;
            if (p < body.Length && body[p] == '-') p++;
            while (p < body.Length && body[p] >= '0' && body[p] <= '9') p++;
            // Reads an optional minus sign and then digits. "version": 42 gives 42, while a quoted
            // "42", a missing key, or digits too large for int all give 0.
            if (p == start) return 0;
            int v;
            if (int.TryParse(body.Substring(start, p - start), out v)) return v;
            return 0;
        }

        // ----------------------------------------------------------------
        //  Test seam (ConnectionTest)
        // ----------------------------------------------------------------
        public static bool _TestIsRunning() { return _running; }
        /// <summary>
        /// Test accessors read the shared fields without locking.
        /// </summary>
        public static int _TestTicksTotal() { return _ticksTotal; }
        public static int _TestTicksBurst() { return _ticksBurst; }
        public static int _TestEventsBatchesApplied() { return _eventsBatchesApplied; }
        public static int _TestFullListsApplied() { return _fullListsApplied; }
        public static bool _TestBurstActive() { return IsBurstActive(); }
        public static string _TestLastBurstReason() { return _lastBurstReason; }

        /// <summary>
        /// Exposes the parser so tests can feed raw bodies without a network call.
        /// </summary>
        public static List<EventItem> _TestParseEventsArray(string raw)
        {
            return ParseEventsArray(raw);
        }
    }
}
