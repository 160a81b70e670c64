/*
 * Runs three client-to-server helpers. The first is a background heartbeat that posts the session
 * token, workstation label and app version on a timer and reacts to the reply. The second is a
 * one-record TSV store that turns connection checks into a phase plus a failure streak. The third
 * is a bug report uploader that builds a payload object and then streams exactly that object as
 * multipart/form-data. In the heartbeat, Start, Stop, the worker loop and the pooled first tick
 * coordinate only through the static _gen counter and _running flag, so every state change
 * re-checks a captured generation first. The store and uploader keep no state beyond the file or
 * payload they are handed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace GalsaTra {
    // ==================================================================
    // Background heartbeat loop.
    //
    // Independent of the sync mechanism - POSTs a heartbeat every
    // interval while GalsaTra is signed in, so the dashboard can show
    // "last seen" / online status without requiring the user to trigger
    // any action.
    //
    // Lifecycle:
    //   - Started with Start(), stopped with Stop().
    //   - Resilient: HTTP errors / network drops are counted and logged,
    //     the next tick fires one interval later.
    //
    // This is intentionally a *thread*, not async/await.
    //
    // Every body carries the session token, the selected workstation's
    // label and the app version.
    //
    // The onAccountDeleted callback is the fast detection path for remote
    // account deletion: the next heartbeat tick that reports
    // account_deleted clears the local session, stops the loop and
    // dispatches the callback so the UI can show the message and route
    // back to the login form.
    public static class HeartbeatLoop {
        /// <summary>
        /// Used when Start receives an interval outside 1..600 seconds; _intervalSeconds also
        /// starts at the same 60.
        /// </summary>
        public const int DEFAULT_INTERVAL_SECONDS = 60;

        /// <summary>
        /// Reference to the current worker. Stop drops it without joining, and because the thread
        /// is marked as background, a worker parked in its wait does not hold the process open.
        /// </summary>
        static Thread _thread;
        /// <summary>
        /// Volatile so the worker, the pool thread and callers of IsRunning see a write from Stop
        /// or from account deletion without caching it. It is only a hint: every decision that
        /// changes state also compares generations.
        /// </summary>
        static volatile bool _running;

        // Generation counter: bumps with every Start() and every Stop().
        // Worker thread captures its start-time gen and checks it before
        // EVERY action; if mismatch, the thread exits without doing
        // anything further. Closes the race where a Stop/Start cycle
        // could let the old worker pick up the new session inside its
        // sleep window. Using "int" rather than "bool" because
        // Interlocked.Increment is the atomic op we want.
        static int _gen;

        // Cancellation signal for the worker's inter-tick sleep. Waiting on
        // `_stopEvent.WaitOne(...)` instead of a bare Sleep makes Stop()
        // wake the worker immediately. Each Start() allocates a fresh
        // ManualResetEvent so a stale signal from a previous Stop can't
        // pre-empt the new worker.
        static ManualResetEvent _stopEvent;

        // Caller-supplied callbacks: this file stays UI-agnostic.
        // tokenProvider returns the current session token (or null/empty).
        // wsLabelProvider returns the currently-selected workstation's
        // user-friendly label, or empty if none chosen yet.
        // appVersionProvider returns the app version.
        // onAccountDeleted: called when the heartbeat detects the server
        //   no longer has this user's account, with the message in
        //   Italian and English.
        public delegate string  TokenProviderFn();
        /// <summary>
        /// The providers are invoked on every tick from the worker thread or a thread-pool thread,
        /// never from the thread that called Start.
        /// </summary>
        public delegate string  WorkstationLabelFn();
        public delegate string  AppVersionFn();
        /// <summary>
        /// Receives the two fixed message strings built in TickCore, Italian first, and runs
        /// synchronously on whichever thread performed the tick.
        /// </summary>
        public delegate void    AccountDeletedFn(string copyIt, string copyEn);
        static TokenProviderFn    _tokenProvider;
        static WorkstationLabelFn _wsLabelProvider;
        static AppVersionFn       _appVersionProvider;
        static AccountDeletedFn   _onAccountDeleted;

        /// <summary>
        /// Counts ticks since the last OK reply or the last Start that either threw inside the
        /// worker loop or got a non-OK, non-deletion reply. An empty token or a null result leaves
        /// it unchanged.
        /// </summary>
        static int _consecutiveErrors = 0;

        /// <summary>
        /// Overwritten by Start with the validated interval; the worker reads it fresh before every
        /// wait.
        /// </summary>
        static int _intervalSeconds = DEFAULT_INTERVAL_SECONDS;

        // Idle mode: the wait between beats is the interval times
        // _idleMultiplier, capped by _maxWaitSeconds when that is set.
        // Defaults (1 and 0) keep the plain interval.
        static volatile int _idleMultiplier = 1;
        /// <summary>
        /// 0 means no cap; any other value has already been limited to 30..600 by
        /// SetMaxWaitSeconds.
        /// </summary>
        static volatile int _maxWaitSeconds;
        /// <summary>
        /// Threshold used by NoteLateBeat: a beat that is late by 5 seconds or less produces no log
        /// line.
        /// </summary>
        public const int LATE_LOG_SECONDS = 5;

        public static void SetIdleMultiplier(int m) {
            // Values outside 1..10 fall back to 1 (no stretching).
            int clamped = (m < 1 || m > 10) ? 1 : m;
            // Takes effect at the worker's next wait, because the WaitOne already in progress
            // keeps the timeout it started with.
            _idleMultiplier = clamped;
        }
        public static void SetMaxWaitSeconds(int s) {
            // Only 30..600 seconds are valid. Anything else = off, so a
            // stale settings file can never enable an arbitrary long wait.
            int clamped = (s >= 30 && s <= 600) ? s : 0;
            // Example: 20 or 900 store 0, which NextWaitSeconds reads as no cap, while 120 is kept
            // as the cap.
            _maxWaitSeconds = clamped;
        }
        public static int MaxWaitSeconds { get { return _maxWaitSeconds; } }
        /// <summary>
        /// Pure and internal so the wait rule can be checked without threads. Example: interval 60
        /// with multiplier 5 and no cap gives 300; the same with cap 120 gives 120; a cap of 600
        /// leaves 300. The cap can only shorten the wait, even below the plain interval, never
        /// lengthen it.
        /// </summary>
        internal static int NextWaitSeconds(int intervalSeconds, int multiplier, int maxWaitSeconds) {
            // Wait = interval * multiplier (a multiplier below 1 counts as 1),
            // capped at maxWaitSeconds when a cap is configured.
            int wait = intervalSeconds * (multiplier >= 1 ? multiplier : 1);
            if (maxWaitSeconds > 0 && wait > maxWaitSeconds) {
                wait = maxWaitSeconds;
            }
            return wait;
        }

        /// <summary>
        /// Reflects the flag, not thread liveness: right after Stop it reads false even though a
        /// worker may still be finishing a tick.
        /// </summary>
        public static bool IsRunning() { return _running; }

        public static void Start(TokenProviderFn tokenProvider,
                                 WorkstationLabelFn workstationLabelProvider,
                                 AppVersionFn appVersionProvider,
                                 AccountDeletedFn onAccountDeleted,
                                 int intervalSeconds) {
            // A second Start while running is ignored, so the earlier providers and interval stay
            // in force; switching sessions needs a Stop first.
            if (_running) return;
            // Without a token provider nothing starts and IsRunning stays false. The other
            // providers may be null and are then read as empty strings.
            if (tokenProvider == null) return;

            _tokenProvider       = tokenProvider;
            _wsLabelProvider     = workstationLabelProvider;
            _appVersionProvider  = appVersionProvider;
            _onAccountDeleted    = onAccountDeleted;
            // Example: 30 is kept, while 0, negative values or 900 fall back to 60.
            _intervalSeconds     = (intervalSeconds > 0 && intervalSeconds <= 600)
                                 ? intervalSeconds : DEFAULT_INTERVAL_SECONDS;

            // Allocate a fresh stop event BEFORE flipping _running so any
            // worker that wakes from a previous Stop's signal sees a new
            // generation id and exits before reading from the new event.
            _stopEvent = new ManualResetEvent(false);
            ManualResetEvent capturedStop = _stopEvent;

            // Reset the failure counter at the start of every NEW
            // heartbeat session, including after a re-login. Without
            // this reset the counter would carry across re-logins.
            _consecutiveErrors = 0;

            // The captured value identifies both this worker and its first pooled tick. Any later
            // Start or Stop increments _gen and retires both without further signalling.
            int myGen = Interlocked.Increment(ref _gen);
            _thread = new Thread(() => LoopBody(myGen, capturedStop));
            _thread.IsBackground = true;
            _thread.Name = "GalsaTra-HeartbeatLoop";
            // Set before the thread starts so the worker's loop condition is already true on its
            // first check.
            _running = true;
            _thread.Start();

            // Fire an immediate tick on a pool thread so the first
            // heartbeat lands right after Start(), regardless of the
            // worker's initial wait. Fire-and-forget - if the tick fails
            // the worker's regular interval will retry.
            try {
                // The immediate tick goes through the same TickCore as regular beats, so a
                // deletion or error reply here updates state like a worker tick would. Its
                // exceptions, however, are swallowed and never added to _consecutiveErrors.
                ThreadPool.QueueUserWorkItem(_ => {
                    try { if (myGen == Thread.VolatileRead(ref _gen)) { TickCore(myGen); } }
                    catch { }
                });
            } catch { }
        }

        public static void Stop() {
            // Clearing the flag alone would let a worker parked in WaitOne sleep out its full
            // wait; the generation bump and event signal below make it exit at once.
            _running = false;
            // Invalidate any worker still parked in its wait. Bump _gen
            // BEFORE signaling _stopEvent, otherwise a woken old worker
            // could read _gen before the bump and treat itself as valid.
            Interlocked.Increment(ref _gen);
            // Wake the worker out of its inter-tick wait. We DON'T join the
            // thread - the worker can finish its current tick and exit on
            // its own. Field references are dropped after the Set so GC
            // can reclaim the old event once the worker is done with it.
            ManualResetEvent stopEv = _stopEvent;
            // When Stop runs before any Start, the event is null and only the flag and generation
            // change, so early or repeated Stop calls have no other effect.
            try { if (stopEv != null) stopEv.Set(); } catch { }
            _thread = null;
            _stopEvent = null;
        }

        /// <summary>
        /// Runs on the dedicated worker: wait, confirm it is still current, log lateness, tick,
        /// repeat. Its first beat lands one full wait after Start; the earlier beat comes from the
        /// pooled tick.
        /// </summary>
        static void LoopBody(int g, ManualResetEvent stopEv) {
            try {
                // Start always passes a live event, but stay defensive for
                // direct calls.
                if (stopEv == null) return;
                // The loop condition checks the generation so this worker
                // exits cleanly when superseded by a new Start(). Waiting on
                // the cancellation event lets Stop() preempt the inter-tick
                // wait: WaitOne returns true on Set, false on timeout.
                DateTime sinceUtc = DateTime.UtcNow;
                // Both conditions are rechecked on every pass. An account deletion inside TickCore
                // clears _running, so the loop ends as soon as that tick returns.
                while (_running && g == Thread.VolatileRead(ref _gen)) {
                    // Recomputed each pass, so changes to the idle multiplier or cap apply from
                    // the next beat.
                    int waitSecs = NextWaitSeconds(_intervalSeconds, _idleMultiplier, _maxWaitSeconds);
                    bool preempted = stopEv.WaitOne(TimeSpan.FromSeconds(waitSecs));
                    // Bail out before TickCore if we were preempted by Stop
                    // OR if our generation is no longer current.
                    if (preempted || !_running || g != Thread.VolatileRead(ref _gen)) {
                        break;
                    }
                    // sinceUtc is reset just before TickCore, so the next lateness measurement
                    // covers that tick's own duration plus the wait. A heartbeat call that hangs
                    // for 10 seconds shows up as about 10 seconds late on the following beat and
                    // gets logged.
                    NoteLateBeat(sinceUtc, waitSecs);
                    sinceUtc = DateTime.UtcNow;
                    try {
                        TickCore(g);
                    } catch (Exception ex) {
                        _consecutiveErrors++;
                        try {
                            FO.Log("HEARTBEAT_TICK_FAIL ex=" + ex.Message
                                + " consec=" + _consecutiveErrors);
                        } catch { }
                    }
                }
            } catch { }
            finally {
                // Only clear _running if we're still the current worker.
                // A superseded worker must NOT stomp the new worker's
                // _running=true.
                if (g == Thread.VolatileRead(ref _gen)) {
                    _running = false;
                }
            }
        }

        // Log a notable delay between consecutive heartbeat beats: the
        // elapsed wall-clock time minus the time the machine slept minus
        // the planned wait. Anything beyond LATE_LOG_SECONDS is the
        // "this workstation looks frozen in the dashboard" signature.
        static void NoteLateBeat(DateTime sinceUtc, int waitSecs) {
            // Example: sinceUtc 400 seconds ago, 300 of them reported as slept, planned wait 60,
            // so late = 400 - 300 - 60 = 40. That is above 5, so a line is logged with
            // whole-second values. A beat that arrives on time yields a value near zero or below
            // and logs nothing.
            try {
                DateTime nowUtc = DateTime.UtcNow;
                double elapsedS = (nowUtc - sinceUtc).TotalSeconds;
                double sleptS = PowerEventTracker.SleptSecondsBetween(sinceUtc, nowUtc);
                double lateS = elapsedS - sleptS - waitSecs;
                if (lateS > LATE_LOG_SECONDS) {
                    FO.Log("HEARTBEAT_LATE wait_s=" + waitSecs
                        + " actual_s=" + (int)elapsedS
                        + " slept_s=" + (int)sleptS
                        + " late_s=" + (int)lateS);
                }
            } catch { }
        }

        // Test-only: run a single tick. Public for tests.
        //
        // TestHttpOverride: when set, replaces the live AuthClient.Heartbeat
        // call with a caller-supplied function. Tests use it to drive the
        // response paths without a network round trip. The per-response
        // side-effects (ContentLanguage.EnsureInitial, AccountPrefs.Tick,
        // ProjectPrefs.Tick) are intentionally skipped under the override.
        public delegate AuthClient.HttpResultLike HeartbeatHttpFn(
            string token, string workstationLabel, string appVersion);
        /// <summary>
        /// Static and public, so once set it applies to every later tick, including the worker's
        /// and the pooled first tick, until it is set back to null.
        /// </summary>
        public static HeartbeatHttpFn TestHttpOverride;

        // Returns the raw heartbeat response, or null if there was no
        // session to heartbeat with (caller knows it's still signed out).
        public static AuthClient.HttpResultLike TickOnce() {
            // Uses the current generation, so a manual tick always counts as live: its reply
            // updates the counters and a deletion reply can stop the loop.
            return TickCore(Thread.VolatileRead(ref _gen));
        }

        // One heartbeat: POST, then the follow-on preference refreshes on
        // success, then the account-deleted / ok / error bookkeeping.
        static AuthClient.HttpResultLike TickCore(int g) {
            // A missing provider or a null or empty token ends the tick before any network call,
            // returning null and leaving the error count untouched.
            string token = _tokenProvider == null ? "" : (_tokenProvider() ?? "");
            if (string.IsNullOrEmpty(token)) return null;
            // Read the label and version once per tick.
            string wsLabel = _wsLabelProvider == null ? "" : (_wsLabelProvider() ?? "");
            string appVer  = _appVersionProvider == null ? "" : (_appVersionProvider() ?? "");

            // r is the normalized reply used for all the bookkeeping below; resp is consulted only
            // for the follow-on refreshes.
            AuthClient.HttpResultLike r;
            if (TestHttpOverride != null) {
                r = TestHttpOverride(token, wsLabel, appVer);
            } else {
                ApiResponse resp = AuthClient.Heartbeat(token, wsLabel, appVer);
                r = AuthClient.HttpResultLike.From(resp);

                // Only fire follow-ons when WE are still the live worker -
                // if we've been superseded by a new Start since the tick
                // began, the new worker has fresh token+state and its
                // own follow-ons will fire.
                bool live = (g == Thread.VolatileRead(ref _gen));
                // The language check runs before the preference refreshes. Each call is wrapped
                // separately, so one throwing never skips the others or fails the beat.
                if (resp != null && resp.Ok && live) {
                    try { ContentLanguage.EnsureInitial(token); } catch { }
                }
                if (resp != null && resp.Ok && live) {
                    try { AccountPrefs.Tick(token); } catch { }
                    try { ProjectPrefs.Tick(token, UnreadTotals.Sites(null)); } catch { }
                }
            }
            // A null result leaves every counter untouched, the same as a missing token.
            if (r == null) return null;

            // A superseded tick reports its result but changes no state.
            if (g != Thread.VolatileRead(ref _gen)) { return r; }
            // Deletion is tested before Ok, so a reply flagged as account_deleted takes this path
            // whatever else it reports.
            if (r.IsAccountDeleted) {
                string titleIt = "Account eliminato. Questa sessione e' stata disconnessa.";
                string titleEn = "Account deleted. This session has been disconnected.";
                // The server has already returned account_deleted, so the
                // session is dead: clear the persisted local session.
                try { FO.Log("HEARTBEAT_ACCOUNT_DELETED → clearing local auth"); } catch { }
                // ClearLocalSession runs before the callback, so the UI is notified only after the
                // local clear has been attempted.
                try { AuthClient.ClearLocalSession(); } catch { }
                // Tell the UI to bounce us to the login form, then stop this
                // worker so we don't fire the same event repeatedly.
                if (_onAccountDeleted != null) {
                    // Runs synchronously on the worker or a pool thread, so a UI handler has to
                    // marshal to its own thread itself; any exception it throws is discarded.
                    try { _onAccountDeleted(titleIt, titleEn); } catch { }
                }
                // Re-check gen before the destructive _running=false flip.
                if (g == Thread.VolatileRead(ref _gen)) _running = false;
            } else if (r.Ok) {
                // A good reply ends the error streak. EnsurePersisted and the probation note run
                // on every OK beat, not only the first one.
                _consecutiveErrors = 0;
                try { AuthClient.EnsurePersisted("heartbeat"); } catch { }
                // Mark the current build as having reached a healthy
                // heartbeat state.
                try { OtaProbation.NoteHealthyHeartbeat(); } catch { }
            } else {
                // A non-OK reply that is not a deletion only grows the streak; the session stays
                // and the loop keeps its schedule.
                _consecutiveErrors++;
            }
            return r;
        }

        /// <summary>
        /// Read without locking. A value of 0 means the last counted outcome was OK or the loop has
        /// just been started.
        /// </summary>
        public static int ConsecutiveErrors { get { return _consecutiveErrors; } }
    }

    // ==================================================================
    // Connection state
    //
    // Per-site record of whether GalsaTra can reach its server, so a
    // workstation's connection health is visible at a glance instead of
    // by grepping logs.
    //
    // Phases (5 + 3 transitional):
    //   Unknown            - never checked or just cleared
    //   CheckingAccess     - in-flight UI feedback ("Checking server access")
    //   AccessOk           - last connection check succeeded
    //   DnsFailure         - DNS / no such host / nameResolution
    //   AuthFailure        - 530 / login incorrect / cannot authenticate
    //   RemotePathFailure  - cloud path doesn't exist / 550
    //   ServerTimeout      - connection refused / timeout
    //   RetryingAccess     - auto-retry in progress
    //   AttentionRequired  - 3+ consecutive failures
    //
    // Persistence is a tiny TSV at <syncDir>\connection_state.tsv. The
    // file disappearing means "Unknown" - zero migration footprint.
    // ==================================================================

    public class ConnectionSnapshot {
        /// <summary>
        /// One record of connection health. All timestamps are round-trip ("o") UTC strings, and an
        /// empty string means never set.
        /// </summary>
        public string Site = "";
        public ConnectionPhase Phase;
        /// <summary>
        /// Reset to 0 by RecordSuccess and raised by one per RecordFailure; reaching
        /// MaxRetriesBeforeAttention forces the phase to AttentionRequired.
        /// </summary>
        public int    ConsecutiveFailures;
        public string LastFailureUtc = "";
        public string FirstFailureUtc = "";
        public string LastOkUtc = "";
        public string LastErrorMessage = "";  // made single-line by Save() at write time
    }

    /// <summary>
    /// Keeps exactly one snapshot per syncDir. The file is rewritten whole on every record, and the
    /// stored Site is replaced by the caller's site rather than used as a key.
    /// </summary>
    public static class ConnectionStateStore {
        // After this many consecutive failures the phase becomes
        // AttentionRequired.
        public const int MaxRetriesBeforeAttention = 3;
        // Timeout per attempt - 8s means: TCP connect up to 5s + dataport
        // up to 3s. If a server takes 15+s, that's classified as a real
        // issue, not a transient blip.
        public const int AttemptTimeoutSeconds = 8;

        static string FilePath(string syncDir) {
            return Path.Combine(syncDir, "connection_state.tsv");
        }

        /// <summary>
        /// Returns the first data line with at least eight tab-separated columns, skipping '#'
        /// header lines and short lines. An unparseable phase or failure count becomes 0. A missing
        /// directory, missing file or read error gives null, which the Record methods treat as a
        /// fresh record.
        /// </summary>
        public static ConnectionSnapshot Load(string syncDir) {
            if (string.IsNullOrEmpty(syncDir)) return null;
            string f = FilePath(syncDir);
            if (!File.Exists(f)) return null;
            try {
                string[] lines = File.ReadAllLines(f, Encoding.UTF8);
                foreach (string l in lines) {
                    if (string.IsNullOrEmpty(l) || l[0] == '#') continue;
                    string[] c = l.Split('\t');
                    if (c.Length < 8) continue;
                    int phase; int.TryParse(c[1], out phase);
                    int fails; int.TryParse(c[2], out fails);
                    return new ConnectionSnapshot {
                        Site = c[0],
                        Phase = (ConnectionPhase)phase,
                        ConsecutiveFailures = fails,
                        LastFailureUtc = c[3],
                        FirstFailureUtc = c[4],
                        LastOkUtc = c[5],
                        LastErrorMessage = c[6]
                    };
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Writes the header and one data row, overwriting the file; the last column is left empty
        /// so that Load's eight-column check passes. The message is flattened because a tab or line
        /// break would shift columns or split the row.
        /// </summary>
        public static void Save(string syncDir, ConnectionSnapshot snap) {
            if (string.IsNullOrEmpty(syncDir) || snap == null) return;
            try {
                if (!Directory.Exists(syncDir)) Directory.CreateDirectory(syncDir);
                string f = FilePath(syncDir);
                var sb = new StringBuilder();
                sb.AppendLine("#ConnectionState v1\tsite\tphase\tconsecutive_failures\tlast_failure_utc\tfirst_failure_utc\tlast_ok_utc\tlast_error_message\treserved");
                sb.Append(snap.Site ?? "").Append('\t');
                sb.Append((int)snap.Phase).Append('\t');
                sb.Append(snap.ConsecutiveFailures).Append('\t');
                sb.Append(snap.LastFailureUtc ?? "").Append('\t');
                sb.Append(snap.FirstFailureUtc ?? "").Append('\t');
                sb.Append(snap.LastOkUtc ?? "").Append('\t');
                sb.Append((snap.LastErrorMessage ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ')).Append('\t');
                sb.Append("").AppendLine();
                File.WriteAllText(f, sb.ToString(), Encoding.UTF8);
            } catch { }
        }

        // RecordSuccess: phase=AccessOk, fails=0, LastOkUtc=now.
        // First-failure timestamp is cleared too (fresh window).
        public static ConnectionSnapshot RecordSuccess(string syncDir, string site) {
            // The loaded record is reused, so LastFailureUtc survives a success; only the streak,
            // the first-failure time and the message are wiped.
            var snap = Load(syncDir) ?? new ConnectionSnapshot { Site = site };
            string now = DateTime.UtcNow.ToString("o");
            snap.Site = site;
            snap.Phase = ConnectionPhase.AccessOk;
            snap.ConsecutiveFailures = 0;
            snap.LastOkUtc = now;
            snap.FirstFailureUtc = "";
            snap.LastErrorMessage = "";
            Save(syncDir, snap);
            return snap;
        }

        // RecordFailure increments fails, sets phase per error classification,
        // and may flip to AttentionRequired once MaxRetriesBeforeAttention is hit.
        public static ConnectionSnapshot RecordFailure(string syncDir, string site, ConnectionPhase phase, string errorMessage) {
            // Example, starting right after a success: failure one stores the classified phase and
            // sets FirstFailureUtc to now; failure two keeps that first time; failure three
            // reaches 3 and stores AttentionRequired whatever phase was passed. LastOkUtc is kept
            // throughout.
            var snap = Load(syncDir) ?? new ConnectionSnapshot { Site = site };
            string now = DateTime.UtcNow.ToString("o");
            snap.Site = site;
            snap.ConsecutiveFailures = snap.ConsecutiveFailures + 1;
            snap.LastFailureUtc = now;
            if (string.IsNullOrEmpty(snap.FirstFailureUtc)) snap.FirstFailureUtc = now;
            snap.LastErrorMessage = errorMessage ?? "";
            if (snap.ConsecutiveFailures >= MaxRetriesBeforeAttention) {
                snap.Phase = ConnectionPhase.AttentionRequired;
            } else {
                snap.Phase = phase;
            }
            Save(syncDir, snap);
            return snap;
        }

        /// <summary>
        /// After a successful Clear, Load returns null, so the next record starts a fresh streak.
        /// </summary>
        public static void Clear(string syncDir) {
            try {
                string f = FilePath(syncDir);
                if (File.Exists(f)) File.Delete(f);
            } catch { }
        }

        // Map an error message into a coarse ConnectionPhase. Matches both
        // English and Italian exception strings since GalsaTra is bilingual.
        // Conservative defaults - only obvious category hits get a
        // non-Unknown phase, so the UI doesn't overstate.
        public static ConnectionPhase ClassifyError(string errorMessage) {
            // Checks run in a fixed order on the lower-cased text, and the first hit wins, so a
            // message naming both DNS and a timeout becomes DnsFailure. Examples: "530 Login
            // incorrect." gives AuthFailure, "The operation has timed out" gives ServerTimeout,
            // and "Connection refused" gives Unknown.
            if (string.IsNullOrEmpty(errorMessage)) return ConnectionPhase.Unknown;
            string m = errorMessage.ToLowerInvariant();
            if (m.Contains("no such host") || m.Contains("host not known")
                || m.Contains("dns") || m.Contains("impossibile risolvere")
                || m.Contains("nameresolution")
                || m.Contains("nome remoto")) {
                return ConnectionPhase.DnsFailure;
            }
            if (m.Contains("530") || m.Contains("login incorrect")
                || m.Contains("authentication") || m.Contains("auth")) {
                return ConnectionPhase.AuthFailure;
            }
            if (m.Contains("550") || m.Contains("directory not")
                || m.Contains("path not") || m.Contains("no such file")) {
                return ConnectionPhase.RemotePathFailure;
            }
            if (m.Contains("timeout") || m.Contains("timed out")
                || m.Contains("timeouterror")) {
                return ConnectionPhase.ServerTimeout;
            }
            return ConnectionPhase.Unknown;
        }

        /// <summary>
        /// Maps each phase to fixed English UI text; Unknown and any value without its own case get
        /// the default label.
        /// </summary>
        public static string PhaseLabel(ConnectionPhase p) {
            switch (p) {
                case ConnectionPhase.CheckingAccess:    return "Checking server access";
                case ConnectionPhase.AccessOk:          return "Connection OK";
                case ConnectionPhase.DnsFailure:        return "Server unreachable";
                case ConnectionPhase.AuthFailure:       return "Invalid credentials";
                case ConnectionPhase.RemotePathFailure: return "Cloud folder not accessible";
                case ConnectionPhase.ServerTimeout:     return "Server timeout";
                case ConnectionPhase.RetryingAccess:    return "Retrying connection";
                case ConnectionPhase.AttentionRequired: return "Connection to server failed";
                default:                                return "Connection state unknown";
            }
        }
    }

    // ==================================================================
    // Bug / feature-request / question upload to the GalsaTra server.
    //
    // Multipart/form-data: any registered screenshots get streamed
    // alongside the form fields.
    //
    // Anonymous when there's no session - we still POST without a
    // bearer token.
    // ==================================================================

    // One multipart field. Fields with a non-null `FilePath` are sent as a
    // file (Content-Type coming from the file extension); the rest are plain
    // text fields.
    public sealed class BugReportField {
        public string Name  = "";   // multipart form field name
        public string Label = "";   // human label shown in the review step
        public string Value = "";   // what is actually sent (plain fields)
        public string Shown = "";   // what the user gets to see ("" = not shown)
        /// <summary>
        /// Derived only from FilePath, so any non-null FilePath, even an empty string, turns the
        /// field into a file part.
        /// </summary>
        public bool   IsFile { get { return FilePath != null; } }
        public string FilePath;     // non-null = a file part instead of a text part
    }

    // The exact body of a bug report, in send order.
    //
    // The consent dialog's "what will be sent" list is built from this
    // object and the POST below writes fields from the same object - so
    // the listed rows and the sent rows cannot diverge.
    public sealed class BugReportPayload {
        /// <summary>
        /// Duplicate names are allowed; Field returns only the first match.
        /// </summary>
        public readonly System.Collections.Generic.List<BugReportField> Fields =
            new System.Collections.Generic.List<BugReportField>();

        // The field names, in send order.
        public System.Collections.Generic.List<string> Names {
            // Builds a new list on every read, so changing the returned list does not affect
            // Fields.
            get {
                var n = new System.Collections.Generic.List<string>();
                foreach (var f in Fields) { n.Add(f.Name); }
                return n;
            }
        }

        // First field with the given multipart name, or null.
        public BugReportField Field(string name) {
            foreach (var f in Fields) { if (f.Name == name) { return f; } }
            return null;
        }

        // The technical-details rows ({key, label, value}) that made it
        // into the 'diagnostics' field.
        public readonly System.Collections.Generic.List<string[]> DiagnosticsRows =
            new System.Collections.Generic.List<string[]>();

        // HTTP User-Agent. Version is opt-data, so the version-free UA is sent
        // when the user opted out of the details.
        public string UserAgent = "GalsaTra BugReport";

        public bool IncludeDetails;   // whether the opt-in detail fields were added
    }

    /// <summary>
    /// BuildPayload produces the payload with no side effects beyond File.Exists checks.
    /// PostMultipart then sends that same payload through WriteBody, so a caller can inspect or
    /// display it in between.
    /// </summary>
    public static class BugReportUpload {

        // ---- pure logic core (unit-tested without any UI / network) ----

        internal const string UserAgentPlain = "GalsaTra BugReport";

        // Built per call. Version is opt-data, so the version-free constant
        // above is the right answer when no version is given.
        internal static string UserAgentFor(string version) {
            // A null or empty version gives the plain constant; otherwise the version is placed
            // between "GalsaTra/" and " BugReport".
            return string.IsNullOrEmpty(version)
                ? UserAgentPlain
                : "GalsaTra/" + version + " BugReport";
        }

        // The details row keys that are sent as their own fields.
        internal static bool IsOwnField(string rowKey) {
            // True for exactly these three keys, the same three that BuildPayload reads from the
            // detail rows into dedicated fields.
            return rowKey == "account" || rowKey == "user_id" || rowKey == "version";
        }

        // The value behind one details row key, or null when there is no
        // such row.
        private static string RowValue(System.Collections.Generic.List<string[]> rows, string key) {
            // Rows are {key, label, value}. Null rows and rows with fewer than three entries are
            // skipped, and the first matching key wins. A null value comes back as an empty
            // string, so only a missing key yields null.
            if (rows != null) {
                foreach (var r in rows) {
                    if (r != null && r.Length >= 3 && r[0] == key) { return r[2] ?? ""; }
                }
            }
            return null;
        }

        // Pure: description + consent flag + the already-collected rows +
        // the attachment paths -> the exact request body. No UI, no network:
        // the caller hands over everything that would otherwise have to be
        // gathered on the spot, which keeps this unit-testable.
        //
        // Attachments are screenshots already written to disk BEFORE this
        // call; missing files are skipped.
        public static BugReportPayload BuildPayload(string desc, string typeKey,
                                                    string typeLabel,
                                                    System.Collections.Generic.List<string[]> detailRows,
                                                    System.Collections.Generic.List<string[]> diagnosticsRows,
                                                    System.Collections.Generic.IList<string> attachments,
                                                    bool includeDetails,
                                                    System.Func<string> installId,
                                                    System.DateTime nowUtc) {
            var p = new BugReportPayload { IncludeDetails = includeDetails };
            string d = desc ?? "";

            // Field order is the consent dialog's "what will be sent" order,
            // top to bottom. The description passes through byte-identical.
            Add(p, "type", "Type", typeKey ?? "bug", string.IsNullOrEmpty(typeLabel) ? (typeKey ?? "bug") : typeLabel);
            Add(p, "description", "Description", d, "The text you write above");
            // ToUniversalTime converts a local time, and treats an unspecified-kind value as
            // local, before applying the round-trip format.
            Add(p, "ts_utc", "Time", nowUtc.ToUniversalTime().ToString("o"), "When you send the report (UTC)");

            string ver = null;
            // With details off, ver stays null, so neither a version field nor a versioned
            // User-Agent can appear.
            if (includeDetails) {
                string acct = RowValue(detailRows, "account");
                string uid  = RowValue(detailRows, "user_id");
                ver = RowValue(detailRows, "version");
                // Each identifying field is added only when its value is non-empty, always in the
                // order email, user_id, install_id, version.
                if (!string.IsNullOrEmpty(acct)) { Add(p, "email", "Account", acct, acct); }
                if (!string.IsNullOrEmpty(uid))  { Add(p, "user_id", "User ID", uid, uid); }
                string iid = null;
                // installId is called only when details are included; a null provider, a throwing
                // provider or an empty result simply drops the field.
                try { iid = installId != null ? installId() : null; } catch { iid = null; }
                if (!string.IsNullOrEmpty(iid)) { Add(p, "install_id", "Install ID", iid, iid); }
                if (!string.IsNullOrEmpty(ver)) { Add(p, "version", "GalsaTra version", ver, ver); }
            }

            // Non-empty diagnostics rows travel as ONE 'diagnostics' JSON
            // field: single place to filter, one line in the consent dialog,
            // and the server stores exactly what arrived.
            if (diagnosticsRows != null) {
                // A row is kept only when it has at least three entries and a non-empty third
                // entry; kept rows are stored as the same array instances.
                foreach (var r in diagnosticsRows) {
                    if (r != null && r.Length >= 3 && !string.IsNullOrEmpty(r[2])) { p.DiagnosticsRows.Add(r); }
                }
            }
            // With no kept rows, the diagnostics field is left out entirely rather than sent
            // empty.
            if (p.DiagnosticsRows.Count > 0) {
                // The name is frozen (server stores the raw field); the label is
                // what the dialog shows instead of the word diagnostics.
                Add(p, "diagnostics", "Details", MainForm.ReportDiagnosticsJson(p.DiagnosticsRows), "");
            }

            // One field per existing screenshot file.
            int imgIdx = 0;
            if (attachments != null) {
                // Numbering counts only files that exist: attachments [missing, a.png, b.jpg]
                // yield image0 = a.png and image1 = b.jpg, with no gap.
                foreach (var path in attachments) {
                    if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                        // Filed as the "Screenshot" group with the FILENAME shown.
                        p.Fields.Add(new BugReportField {
                            Name = "image" + imgIdx.ToString(),
                            Label = "Screenshot",
                            Value = Path.GetFileName(path), Shown = Path.GetFileName(path),
                            FilePath = path
                        });
                        imgIdx += 1;
                    }
                }
            }

            // The version is opt-data riding in the UA; with opt-out it must
            // not leak through a network header any more than through a field.
            p.UserAgent = includeDetails ? UserAgentFor(ver) : UserAgentPlain;
            return p;
        }

        // Appends one plain text field to the payload.
        private static void Add(BugReportPayload p, string name, string label, string value, string shown) {
            p.Fields.Add(new BugReportField { Name = name, Label = label, Value = value ?? "", Shown = shown ?? "" });
        }

        /// <summary>
        /// Returns the server's report_id, "ok" when the reply has none or cannot be parsed, or
        /// null with err set on any failure. The Bearer token is attached only when the state holds
        /// a non-empty one.
        /// </summary>
        public static string PostMultipart(
            AuthState state,
            string desc,
            string reportType,
            List<string> attachments,
            BugReportPayload payload,
            out string err)
        {
            err = null;
            if (payload == null) { err = "nothing to send"; return null; }
            try {
                // The TLS flags are added to the process-wide protocol set rather than replacing
                // it, and a failure to set them is ignored.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; } catch { }
                string url = RemoteApi.BaseUrl + "/bug-report.php";
                // A fresh GUID in 32-digit form makes the boundary unique for each request.
                string boundary = "----galsatra-" + Guid.NewGuid().ToString("N");
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Timeout = 60 * 1000;
                req.ReadWriteTimeout = 60 * 1000;
                req.KeepAlive = false;
                req.UserAgent = payload.UserAgent ?? UserAgentPlain;
                if (state != null && !string.IsNullOrEmpty(state.Token)) {
                    req.Headers.Add("Authorization", "Bearer " + state.Token);
                }

                // The whole body, with every screenshot read fully into memory, is written before
                // GetResponse. A file that cannot be read throws here and ends in the generic
                // catch.
                using (Stream body = req.GetRequestStream()) {
                    WriteBody(body, boundary, payload);
                }

                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream())) {
                        string raw = reader.ReadToEnd();
                        string reportId = null;
                        try {
                            var parsed = MiniJson.ParseObject(raw);
                            if (parsed != null) reportId = MiniJson.Str(parsed, "report_id");
                        } catch { }
                        return string.IsNullOrEmpty(reportId) ? "ok" : reportId;
                    }
                }
            } catch (WebException wex) {
                // HttpWebRequest throws WebException for non-success status codes, so this branch
                // reports the status and, when it can be read, the reply body after "HTTP <code>:
                // ". Without a response, such as on a timeout, the exception message is used.
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) {
                    try {
                        using (StreamReader rdr = new StreamReader(resp.GetResponseStream())) {
                            err = "HTTP " + ((int)resp.StatusCode) + ": " + rdr.ReadToEnd();
                        }
                    } catch {
                        err = "HTTP " + ((int)resp.StatusCode);
                    }
                } else {
                    err = wex.Message;
                }
                return null;
            } catch (Exception ex) {
                err = ex.Message;
                return null;
            }
        }

        // Writes the request body (form fields + image files) to the given
        // stream, in the payload's order and nothing else. A file part sends
        // its bytes under its filename; a text part sends its value.
        internal static void WriteBody(Stream s, string boundary, BugReportPayload payload) {
            // A file part whose file has vanished since BuildPayload is left out of the body; text
            // parts are always written, in list order.
            foreach (BugReportField f in payload.Fields) {
                if (f.IsFile) {
                    if (File.Exists(f.FilePath)) {
                        WriteFile(s, boundary, f.Name, Path.GetFileName(f.FilePath),
                                  GetContentType(Path.GetExtension(f.FilePath)), File.ReadAllBytes(f.FilePath));
                    }
                } else {
                    WriteField(s, boundary, f.Name, f.Value);
                }
            }
            // The trailing "--" after the boundary marks that no more parts follow.
            byte[] endBoundary = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
            s.Write(endBoundary, 0, endBoundary.Length);
        }

        static void WriteField(Stream s, string boundary, string name, string value) {
            // Each part is the boundary line, its headers, a blank line, the UTF-8 value and a
            // CRLF before the next boundary.
            string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n";
            byte[] headB = Encoding.UTF8.GetBytes(head);
            s.Write(headB, 0, headB.Length);
            byte[] valB = Encoding.UTF8.GetBytes(value ?? "");
            s.Write(valB, 0, valB.Length);
            byte[] trail = Encoding.UTF8.GetBytes("\r\n");
            s.Write(trail, 0, trail.Length);
        }

        static void WriteFile(Stream s, string boundary, string name, string filename, string contentType, byte[] data) {
            // Same layout as WriteField plus filename and Content-Type headers; the file bytes are
            // written as they are.
            string head = "--" + boundary + "\r\n" +
                          "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + filename + "\"\r\n" +
                          "Content-Type: " + contentType + "\r\n\r\n";
            byte[] headB = Encoding.UTF8.GetBytes(head);
            s.Write(headB, 0, headB.Length);
            s.Write(data, 0, data.Length);
            byte[] trail = Encoding.UTF8.GetBytes("\r\n");
            s.Write(trail, 0, trail.Length);
        }

        static string GetContentType(string ext) {
            // The extension is matched case-insensitively, so ".JPG" gives image/jpeg; an empty or
            // unknown extension gives application/octet-stream.
            ext = (ext ?? "").ToLowerInvariant();
            switch (ext) {
                case ".png":  return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif":  return "image/gif";
                case ".bmp":  return "image/bmp";
                case ".webp": return "image/webp";
                default:      return "application/octet-stream";
            }
        }
    }
}
