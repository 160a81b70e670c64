/*
 * Keeps the signed-in account's coordination summary fresh by running rounds from timers and user
 * activity, and separately watches a local row signature so the rows layer wakes only when
 * something visible changed. Start subscribes to session changes, and each sign-in bumps a
 * generation counter and arms background, registry, derive, optional foreground and optional
 * one-shot post-boot timers. Every timer captures that generation, so its callbacks turn into
 * no-ops once StopTimers or a newer session bumps it. Round lets only one summary request run at a
 * time, runs it on the background lane, and posts overview, summary and rows signals through the
 * dispatcher hook. SetForeground, SetHidden, PauseRows and ResumeRows retune or re-arm timers
 * under the shared lock and dispose replaced timers after releasing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Avalonia.Threading;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Observation {
/// <summary>
/// Drives coordination summary rounds for the signed-in session: a calm
/// background timer, a fast foreground timer, a registry refresh timer, an
/// optional post-boot round and debounced reactivity bursts. A cheap,
/// network-free derive timer compares a row signature and signals a rows
/// repaint when anything row-visible changed.
/// </summary>
public sealed class CoordActivityPoller : System.IDisposable {
    /// <summary>
    /// Used as both due time and period, so the first calm round fires one full minute after
    /// session start, and it keeps running in the foreground too.
    /// </summary>
    public static readonly TimeSpan BackgroundInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Runs alongside the background timer while in the foreground; overlapping rounds are dropped
    /// by the in-flight gate in Round rather than queued.
    /// </summary>
    public static readonly TimeSpan ForegroundInterval = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Registry cadence while foreground; SetForeground swaps between this and IdleRegistryInterval
    /// only when the idle state actually flips.
    /// </summary>
    public static readonly TimeSpan RegistryInterval = TimeSpan.FromSeconds(120);
    /// <summary>Registry refresh cadence while idle (not in the foreground).</summary>
    public static readonly TimeSpan IdleRegistryInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Armed as a one-shot (period zero) only when the session begins with origin
    /// "restore_session".
    /// </summary>
    public static readonly TimeSpan PostBootDelay = TimeSpan.FromSeconds(16);

    /// <summary>Minimum spacing between reactivity bursts.</summary>
    public static readonly TimeSpan ReactivityDebounce = TimeSpan.FromSeconds(10);

    // ── state-driven row derive ──────────────────────────────────────────
    // One cheap, network-free derive per tick compares a row signature and
    // signals a rows repaint when anything row-visible changed.

    /// <summary>Visible derive cadence.</summary>
    public static readonly TimeSpan DeriveInterval = TimeSpan.FromMilliseconds(1000);

    /// <summary>Hidden derive cadence. SetForeground / SetHidden switch back to the
    /// 1s cadence on un-hide.</summary>
    public static readonly TimeSpan HiddenDeriveInterval = TimeSpan.FromSeconds(5);

    private readonly ObservationOptions _o;

    private readonly IShellClock _clock;
    /// <summary>
    /// Every signal meant for the UI goes through this hook, never straight to a dispatcher.
    /// </summary>
    private readonly Action<Action> _post;          // dispatcher
    private readonly Action<Action> _bg;             // background lane
    /// <summary>
    /// Read once per round and handed to RefreshSummary as that round's timestamp.
    /// </summary>
    private readonly Func<long> _nowMs;
    private bool _started;
    private bool _active;
    private bool _disposed;
    /// <summary>
    /// Session generation: BeginSession and StopTimers increment it, and every callback carries the
    /// value from when its timer was armed, so Alive rejects callbacks from any earlier session.
    /// </summary>
    private int _gen;
    private bool _idle;
    /// <summary>
    /// Set only in the background (tray/minimized reason) or through SetHidden; any foreground
    /// transition clears it.
    /// </summary>
    private bool _hidden;
    /// <summary>
    /// Survives across sessions: while set, BeginSession arms no derive timer and ResumeRows is the
    /// only way back.
    /// </summary>
    private bool _rowsPaused;          // row derive loop paused
    private string _user = "";
    /// <summary>
    /// Starts true so a session that begins before any SetForeground call gets the fast timer and
    /// an "activated" burst.
    /// </summary>
    private bool _foreground = true;
    private IShellTimer _bgTimer, _fgTimer, _regTimer, _deriveTimer, _postBoot;
    /// <summary>
    /// 0 = idle, 1 = a round is on the background lane; changed only through Interlocked.
    /// </summary>
    private int _inFlight;
    /// <summary>
    /// MinValue makes the first kick always pass the 10 s debounce.
    /// </summary>
    private DateTime _lastKickUtc = DateTime.MinValue;  // debounce origin
    private readonly object _lk = new object();
    private readonly List<string> _reasons = new List<string>();
    private int _rounds;
    private int _rowsChanged;
    /// <summary>
    /// Null means no baseline yet, so the next CheckRows treats any signature, even an empty one,
    /// as a change.
    /// </summary>
    private string _lastSig;

    /// <summary>Injectable so tests observe instead of contacting the core cloud.</summary>
    public CoordActivityPoller(ObservationOptions options = null) {
        _o = options ?? new ObservationOptions();
        _clock = _o.Clock ?? SystemShellClock.Instance;
        _post = _o.Post ?? ((Action a) => Avalonia.Threading.Dispatcher.UIThread.Post(a));
        _bg = _o.Background ?? ((Action a) => System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { a(); } catch (Exception e) { Log("COORD_ACTIVITY work " + e.GetType().Name); } }));
        // Without an injected clock this is a monotonic tick count; with one, it is Unix
        // milliseconds taken from that clock, so a fake clock at UnixEpoch + 2 s yields 2000.
        _nowMs = _o.NowMs ?? (_o.Clock == null
            ? (() => Environment.TickCount64)
            : (() => (long)(_clock.UtcNow - DateTime.UnixEpoch).TotalMilliseconds));
    }

    // ── test observability ───────────────────────────────────────────────
    public bool IsActive { get { lock (_lk) return _active; } }
    /// <summary>
    /// Volatile read because _rounds and _rowsChanged are incremented with Interlocked outside the
    /// lock.
    /// </summary>
    public int Rounds { get { return Volatile.Read(ref _rounds); } }
    public IReadOnlyList<string> Reasons { get { lock (_lk) return _reasons.ToArray(); } }
    /// <summary>How many times the derive tick saw the signature change.</summary>
    public int RowsChangedCount { get { return Volatile.Read(ref _rowsChanged); } }
    public bool IsIdle { get { lock (_lk) return _idle; } }
    public bool IsHidden { get { lock (_lk) return _hidden; } }

    /// <summary>True while the row derive loop is paused.</summary>
    public bool RowsPaused { get { lock (_lk) return _rowsPaused; } }

    /// <summary>Is the derive timer currently scheduled? PauseRows disposes it.</summary>
    public bool RowsLoopOn { get { lock (_lk) return _deriveTimer != null; } }

    public void Start() {
        // Start runs once; a second call, or a call after Dispose, returns at once. After Stop,
        // Start can run again.
        lock (_lk) { if (_started || _disposed) return; _started = true; }
        // Core emits SessionChanged; every signed-in / signed-out transition
        // reconciles through this observer.
        CoreRowsBridge.WireConnectionHealthSites(SitesCopy);
        CoreBoot.SessionChanged += OnSessionChanged;
        // Handles a session that already exists when Start runs; its origin "restore_session" also
        // arms the post-boot round.
        AuthState s = CoreBoot.Session;
        if (s != null && !string.IsNullOrEmpty(s.Token))
            BeginSession(s, "restore_session");
    }

    /// <summary>Idempotent all-timer teardown for app exit.</summary>
    public void Stop() {
        // Clearing _started first makes a racing BeginSession bail out and makes Alive false for
        // every pending callback before any timers are torn down.
        lock (_lk) { if (!_started) return; _started = false; }   // stop new session intake first
        CoreBoot.SessionChanged -= OnSessionChanged;
        StopTimers();
        Log("COORD_ACTIVITY stopped (app exit)");
    }

    /// <summary>
    /// Stop runs before _disposed is set, so a Start after Dispose is refused by the _disposed
    /// check.
    /// </summary>
    public void Dispose() { if (_disposed) return; Stop(); _disposed = true; }

    private void OnSessionChanged(object sender, CoreSessionChangedEventArgs e) {
        if (e == null) return;
        // Sign-out ends any active session; EndSession does nothing when none is active.
        if (!e.SignedIn) { EndSession(); return; }
        // An event for the same still-active account is a no-op; a different
        // account ends the old session before the new one begins.
        string incomingUser = e.Current.UserId ?? "";
        bool sameActive;
        bool hadActive;
        lock (_lk) {
            sameActive = _active
                && string.Equals(_user, incomingUser, StringComparison.Ordinal);
            hadActive = _active;
        }
        // State is read under the lock but acted on outside it, because EndSession and
        // BeginSession take the lock themselves.
        if (sameActive) return;
        if (hadActive) EndSession();
        BeginSession(e.Current, e.Origin);
    }

    /// <summary>
    /// Snapshots the view state under the lock, creates timers without holding it, then installs
    /// them only if this generation is still current.
    /// </summary>
    private void BeginSession(AuthState s, string origin) {
        int gen;
        bool foreground, idle, hidden, rowsPaused;
        lock (_lk) {
            if (!_started || _disposed) return;
            gen = ++_gen;
            _active = true;
            _user = s.UserId ?? "";
            _lastSig = null;           // fresh session: first check always repaints
            foreground = _foreground;
            idle = _idle;
            hidden = _hidden;
            rowsPaused = _rowsPaused;
        }
        // Timers are armed outside the lock and installed only if this generation
        // is still current; a superseded session disposes them.
        bool restoreSession = string.Equals(origin, "restore_session", StringComparison.Ordinal);
        IShellTimer bg = _clock.Start(BackgroundInterval, BackgroundInterval,
            () => Round(gen, "bg_calm"));
        // Registry cadence follows the idle state at session start: 120 s in the foreground, 300 s
        // otherwise.
        IShellTimer reg = _clock.Start(idle ? IdleRegistryInterval : RegistryInterval,
            idle ? IdleRegistryInterval : RegistryInterval,
            () => Round(gen, "registry_refresh_timer"));
        // No derive timer at all while rows are paused; ResumeRows arms one later.
        IShellTimer derive = rowsPaused ? null : _clock.Start(
            hidden ? HiddenDeriveInterval : DeriveInterval,
            hidden ? HiddenDeriveInterval : DeriveInterval,
            () => CheckRows(gen));
        IShellTimer fg = foreground
            ? _clock.Start(ForegroundInterval, ForegroundInterval, () => Round(gen, "fg_fast"))
            : null;
        IShellTimer post = restoreSession ? _clock.Start(PostBootDelay, TimeSpan.Zero, () => Round(gen, "post_boot")) : null;
        IShellTimer orphanedDerive = null;
        bool current;
        lock (_lk) {
            // Fails if StopTimers or another BeginSession bumped _gen while the timers were being
            // created.
            current = gen == _gen && _active;
            if (current && _rowsPaused && derive != null) {
                // PauseRows won between timer creation and ownership install.
                orphanedDerive = derive;
                derive = null;
            }
            if (current) { _bgTimer = bg; _regTimer = reg; _deriveTimer = derive; _fgTimer = fg; _postBoot = post; }
        }
        // Disposed outside the lock, like every timer teardown here.
        try { orphanedDerive?.Dispose(); } catch { }
        if (!current) {
            // Nothing was installed, so every timer created above belongs to no one and is
            // disposed here.
            IShellTimer[] orphans = { bg, reg, derive, fg, post };
            for (int i = 0; i < orphans.Length; i++) {
                IShellTimer t = orphans[i];
                try { t?.Dispose(); } catch { }
            }
            return;
        }
        Log("COORD_ACTIVITY session start gen=" + gen + " origin=" + origin);
        // Still subject to the debounce, so an earlier kick within 10 s suppresses this one.
        if (foreground) KickReactivityBurst("activated");
    }

    private void EndSession() {
        lock (_lk) { if (!_active) return; }
        StopTimers();
        Log("COORD_ACTIVITY session end");
    }

    private void StopTimers() {
        List<IShellTimer> kill = new List<IShellTimer>();
        lock (_lk) {
            // Timers are collected and the fields cleared under the lock, but disposed after it is
            // released, so a callback that needs _lk is never blocked by teardown.
            _gen++;            // supersede anything still running
            _active = false;
            _user = "";
            _lastSig = null;
            foreach (IShellTimer t in new[] { _bgTimer, _fgTimer, _regTimer, _deriveTimer, _postBoot })
                if (t != null) kill.Add(t);
            _bgTimer = _fgTimer = _regTimer = _deriveTimer = null; _postBoot = null;
        }
        foreach (IShellTimer t in kill) { try { t.Dispose(); } catch { } }
    }

    // ── foreground cadence ───────────────────────────────────────────────
    private bool Alive(int gen) {
        // The single liveness test used by every round and derive callback.
        lock (_lk) return _active && _started && !_disposed && gen == _gen;
    }

    /// <summary>Foreground/background transition: switches the fast timer, the registry
    /// cadence and the derive cadence; hidden = tray/minimized or already hidden.
    /// A foreground transition kicks a reactivity burst.</summary>
    public void SetForeground(bool foreground, string reason) {
        int gen;
        bool idleChanged = false, hiddenChanged = false, hidden;
        IShellTimer oldFg = null, reg, derive;
        lock (_lk) {
            bool wasActive = _active;
            gen = _gen;
            // Computed before _idle is overwritten; idle is always the inverse of foreground.
            idleChanged = (_idle != (!foreground));
            _idle = !foreground;
            // Hidden only when going to the background from tray or minimized, or when already
            // hidden; for example, SetForeground(false, "deactivated") while visible gives idle =
            // true and hidden = false.
            hidden = !foreground && (reason == "tray" || reason == "minimized" || _hidden);
            hiddenChanged = _hidden != hidden;
            _hidden = hidden;
            _foreground = foreground;
            reg = _regTimer; derive = _deriveTimer;
            // With no active session only the flags change; BeginSession reads them later when it
            // arms its timers.
            if (wasActive) {
                if (!foreground && _fgTimer != null) { oldFg = _fgTimer; _fgTimer = null; }
                // The new fast timer captures the gen read at the top of this lock block, so it
                // dies with the current session.
                if (foreground && _fgTimer == null)
                    _fgTimer = _clock.Start(ForegroundInterval, ForegroundInterval, () => Round(gen, "fg_fast"));
            }
        }
        try { oldFg?.Dispose(); } catch { }
        if (idleChanged && reg != null) {
            TimeSpan cadence = foreground ? RegistryInterval : IdleRegistryInterval;
            // Change resets both due time and period, so the next registry round is a full cadence
            // away.
            try { reg.Change(cadence, cadence); } catch { }
        }
        if (hiddenChanged && derive != null) {
            // the derive timer slows down while hidden and is restored to the 1s cadence on un-hide.
            TimeSpan hiddenCadence = hidden ? HiddenDeriveInterval : DeriveInterval;
            try { derive.Change(hiddenCadence, hiddenCadence); } catch { }
        }
        // Background transitions never kick a round.
        if (foreground) KickReactivityBurst(reason);   // debounced in KickReactivityBurst
    }

    /// <summary>Hidden fact: switches the derive cadence.</summary>
    public void SetHidden(bool hidden) {
        IShellTimer derive;
        bool changed;
        lock (_lk) {
            changed = _hidden != hidden;
            _hidden = hidden;
            derive = _deriveTimer;
        }
        if (changed && derive != null) {
            TimeSpan cadence = hidden ? HiddenDeriveInterval : DeriveInterval;
            try { derive.Change(cadence, cadence); } catch { }
        }
    }

    /// <summary>Turns the row derive loop off and disposes its timer.</summary>
    public void PauseRows() {
        IShellTimer derive;
        lock (_lk) {
            if (_rowsPaused) return;  // already off
            _rowsPaused = true;
            derive = _deriveTimer; _deriveTimer = null;
        }
        try { derive?.Dispose(); } catch { }
    }

    /// <summary>Re-arms the derive loop if a session is active. No-op otherwise.</summary>
    public void ResumeRows() {
        int gen; bool canStart; TimeSpan cadence;
        lock (_lk) {
            if (!_rowsPaused) return;
            _rowsPaused = false;
            // Clears the flag even when no session is active, so the next BeginSession arms the
            // derive loop normally.
            canStart = _active && _started && !_disposed && _deriveTimer == null;
            gen = _gen;
            cadence = _hidden ? HiddenDeriveInterval : DeriveInterval;
        }
        if (!canStart) return;  // session ended/superseded during the pause
        IShellTimer derive = _clock.Start(cadence, cadence, () => CheckRows(gen));
        bool current;
        lock (_lk) {
            // Re-checked because a session change or another PauseRows may have happened while the
            // timer was created without the lock.
            current = gen == _gen && _active && !_rowsPaused && _deriveTimer == null;
            if (current) _deriveTimer = derive;
        }
        if (!current) { try { derive.Dispose(); } catch { } }
    }

    /// <summary>Runs one round immediately unless another kick happened within
    /// ReactivityDebounce; does nothing without an active session.</summary>
    private void KickReactivityBurst(string reason) {
        // _lastKickUtc is updated before the session check. A kick at t = 0 with no session
        // therefore still blocks the "activated" burst of a foreground sign-in at t = 5 s.
        DateTime now = _clock.UtcNow;
        int gen;
        lock (_lk) {
            if (now - _lastKickUtc < ReactivityDebounce) return; // debounce
            _lastKickUtc = now;                                   // debounce origin
            if (!_active) return;
            gen = _gen;
        }
        Round(gen, "burst:" + reason);
    }

    // ── the round (bg → main apply) ──────────────────────────────────────
    internal void Round(int gen, string reason) {
        // The bearer is read fresh from CoreBoot.Session on every round instead of being captured
        // at session start; any failure while reading it means no bearer, and the round is
        // skipped.
        if (!Alive(gen)) return;
        string bearer = null, uid = "";
        try { AuthState s = CoreBoot.Session; if (s != null) { bearer = s.Token; uid = s.UserId ?? ""; } } catch { }
        if (string.IsNullOrEmpty(bearer)) return;

        // A round that finds another still in flight is dropped: its reason is not recorded and
        // Rounds is not incremented.
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;   // bg gate
        bool foregroundFact;
        lock (_lk) {
            foregroundFact = _foreground;
            _reasons.Add(reason ?? "");
            // Keeps only the 200 most recent reasons.
            if (_reasons.Count > 200) _reasons.RemoveRange(0, _reasons.Count - 200);   // bounded
        }
        Interlocked.Increment(ref _rounds);

        // If the background hook throws before taking the worker, the finally below releases the
        // gate; otherwise the worker's own finally releases it.
        bool handedOff = false;
        try {
            _bg.Invoke(() => {
                try {
                    // Checked again on the worker, because the session can end between queuing and
                    // running.
                    if (!Alive(gen)) return;
                    CoreRowsBridge.SummaryRound result = CoreRowsBridge.RefreshSummary(bearer, uid, foregroundFact, _nowMs(), reason);
                    // Each signal is posted on its own, and the rows check runs on the worker
                    // thread only after a successful summary.
                    if (result.OverviewOk) _post(ObservationSignals.RaiseOverviewApplied);
                    if (result.Ok) _post(ObservationSignals.RaiseSummaryApplied);   // Rows-layer wake (table summary)
                    if (result.Ok) CheckRows(gen);                                  // notification-first local rows
                }
                catch (Exception e) { Log("COORD_ACTIVITY_SUMMARY_EX reason=" + reason + " ex=" + e.GetType().Name); }
                finally { Interlocked.Exchange(ref _inFlight, 0); }              // bg gate release
            });
            handedOff = true;
        }
        finally { if (!handedOff) Interlocked.Exchange(ref _inFlight, 0); }
    }

    // ── state-driven rows repaint (derive) ───────────────────────────────
    // Compares the current row signature with the last one and posts a rows
    // change signal when it differs.
    internal void CheckRows(int gen) {
        // Called both by the derive timer and after successful rounds; Alive is checked before and
        // after building the signature so a session ending mid-build never writes _lastSig.
        if (!Alive(gen)) return;
        string sig = ListSignature();
        bool changed;
        lock (_lk) {
            if (!Alive(gen)) return;          // session ended mid-build — never touch the cache
            // A session's first signature always counts as a change, so "a=x" followed by "a=x"
            // fires once, and "a=y" fires again.
            changed = _lastSig == null || !string.Equals(_lastSig, sig, StringComparison.Ordinal);
            _lastSig = sig;                   // first signature of a session always counts as a change
        }
        if (!changed) return;
        Interlocked.Increment(ref _rowsChanged);
        _post(ObservationSignals.RaiseRowsChanged);   // Rows-layer wake
    }

    /// <summary>State signature for the row derive: per visible site its row signature,
    /// connection problem and recency, plus the cloud-unverified banner state.</summary>
    private string ListSignature() {
        AC cfg = CoreBoot.Config;
        // An empty signature is still compared, so it counts as a change right after session
        // start.
        if (cfg == null || cfg.Sites == null) return "";
        string user;
        lock (_lk) { user = _user; }
        string me = CoreRowsBridge.MeName(CoreBoot.Session);
        int seamCloudReach = 0; try { seamCloudReach = RemoteApi.CloudReach; } catch { }  // a reach flip alone changes the signature
        DateTime now = DateTime.UtcNow;   // shared evaluation clock for the whole signature
        var sb = new StringBuilder();
        List<KeyValuePair<string, SC>> rows;
        // Ids and site lookups are gathered under ConfigLock, and the per-row bridge calls happen
        // after it is released; an id missing from Sites is kept with a null site.
        lock (CoreBoot.ConfigLock) {
            rows = new List<KeyValuePair<string, SC>>();
            foreach (string id in ObservationService.VisibleSites(cfg, user))
            {
                SC site; cfg.Sites.TryGetValue(id, out site);
                rows.Add(new KeyValuePair<string, SC>(id, site));
            }
        }
        // Each visible row becomes "id=signature|c0|t<ticks>" plus a newline, with c1 when the
        // site has a connection problem.
        foreach (var pair in rows)
            sb.Append(pair.Key).Append('=').Append(CoreRowsBridge.Signature(pair.Key, pair.Value, me, seamCloudReach, now))
              .Append("|c").Append(CoreRowsBridge.ConnectionProblem(pair.Key) ? '1' : '0')
              .Append("|t").Append(CoreRowsBridge.Recency(pair.Key).Ticks).Append('\n');
        // Banner input: the unverified-since stamp and whether it has lasted long enough.
        try { sb.Append("v=").Append(CloudProjectRegistryHydrator.UnverifiedSinceUtc.Ticks).Append(CloudProjectRegistryHydrator.UnverifiedLongEnough(now) ? "|banner" : ""); }
        catch { }
        return sb.ToString();
    }

    /// <summary>
    /// Returns a separate list of the site pairs, or null when there is no config or copying
    /// throws.
    /// </summary>
    private static List<KeyValuePair<string, SC>> SitesCopy() {
        try { AC cfg = CoreBoot.Config; return cfg != null && cfg.Sites != null ? new List<KeyValuePair<string, SC>>(cfg.Sites) : null; }
        catch { return null; }
    }
    /// <summary>
    /// Logging failures are swallowed so diagnostics can never break a round or teardown.
    /// </summary>
    private static void Log(string s) { try { FO.Log(s); } catch { } }
}

/// <summary>Test hooks: observe the rounds the poller would make without contacting
/// the core cloud, and steer the dispatcher/clock for deterministic tests.
/// Production leaves every hook null.</summary>
public sealed class ObservationOptions {
    /// <summary>Clock the poller arms its bg/fg/derive/registry timers on.
    /// NULL = SystemShellClock.Instance.</summary>
    public IShellClock Clock;
    /// <summary>Posts a continuation to the owning dispatcher. NULL = Avalonia.Threading.
    /// Dispatcher.UIThread (tests replace).</summary>
    public Action<Action> Post;
    /// <summary>Posts a worker to a background lane. NULL = System.Threading.
    /// ThreadPool.QueueUserWorkItem with the worker-exception guard.</summary>
    public Action<Action> Background;
    public Action<string, SC, string> Observe;
    public IStatusBar Status;
    /// <summary>Millisecond clock handed to summary rounds. NULL =
    /// Environment.TickCount64, or the injected clock's UTC milliseconds.</summary>
    public Func<long> NowMs;
    public bool StartWatchdogs = true;
    public TimeSpan AutoStartDelay = ObservationService.AutoStartDelay;
}
}
