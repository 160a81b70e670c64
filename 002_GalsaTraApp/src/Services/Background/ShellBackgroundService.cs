/*
 * Runs the background work for one signed-in account and tears it down when that account signs out
 * or another account takes its place. Start subscribes to core session changes and OS power
 * events, then begins a session at once if a token is already restored. Each BeginSession takes a
 * new generation number, and every timer, background job and UI post re-checks Alive(gen), so work
 * queued for an earlier generation does nothing. This object's own state sits under _lk, while
 * hydration, config sync, tombstone draining and pruning share CoreBoot.Config under
 * CoreBoot.ConfigLock. On resume from sleep the core loops stop, a quiet window and an optional
 * network wait follow, and then five catch-up jobs run one step apart before the normal timers
 * take over again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia.Platform;
using Avalonia.Threading;
using SkiaSharp;
using GalsaTra.App.Services.Activation;

namespace GalsaTra.App.Services.Background
{
    /// <summary>
    /// Shell-owned lifecycle for the app background work: heartbeat, registry polling and
    /// re-hydration, the lightweight freshness round-trip (keepalive), pending invites and
    /// notice delivery — all owned by the AUTHENTICATED SESSION, not by how that session was
    /// established. A restored session and a fresh login produce the same loops.
    ///
    /// SESSION = the account identity (a new session = a different user id). This service
    /// only (re)arms a fresh generation when the SESSION changes. Every timer carries the
    /// generation it was created for and ticks drop out the moment that generation is no
    /// longer current, so a stale loop can never write into the next account's cache.
    ///
    /// Clock and work scheduling are injectable (<see cref="ShellBackgroundOptions"/>) so
    /// the lifecycle is testable with a virtual clock.
    /// </summary>
    public sealed class ShellBackgroundService : IDisposable
    {
        /// <summary>Cadence of the lightweight freshness round-trip.</summary>
        public static readonly TimeSpan KeepaliveInterval = TimeSpan.FromMinutes(5);
        /// <summary>Cadence of the pending-invite check.</summary>
        public static readonly TimeSpan InviteInterval = TimeSpan.FromSeconds(60);
        /// <summary>Cadence of the project-registry source-of-truth re-hydration.</summary>
        public static readonly TimeSpan RegistryRefreshInterval = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Backoff between registry re-hydration retries when a hydration round finds the
        /// cloud under-counted or unreachable: 4 retries at +8s/+20s/+45s/+90s.
        /// </summary>
        public static readonly int[] HydrateRetryDelaysMs = new int[] { 8000, 20000, 45000, 90000 };
        /// <summary>Pending-invite cadence while the shell is not in the foreground.</summary>
        public static readonly TimeSpan IdleInviteInterval = TimeSpan.FromMinutes(5);
        /// <summary>Registry re-hydration cadence while the shell is not in the foreground.</summary>
        public static readonly TimeSpan IdleRegistryRefreshInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Cadence multiplier applied to the core heartbeat and registry poller while the shell
        /// is NOT in the foreground (see <see cref="SetIdleMode"/>); back in the foreground the
        /// fast cadence returns.
        /// </summary>
        public const int IdleCoreMultiplier = 2;

        /// <summary>Upper bound for the heartbeat wait on macOS (seconds).</summary>
        public const int MacBeatCapSeconds = 105;

        /// <summary>Reason given to the OS for the activity hold.</summary>
        public const string HoldReason = "GalsaTra: an AI agent session is open on this Mac";

        /// <summary>
        /// Activation debounce: foreground activation is a PULSE, not a session — this guards an
        /// activation storm (fast focus in/out). Within the debounce a kick does nothing at all
        /// (the periodic registry timers carry data freshness); only the first kick of an
        /// episode triggers the one-shot burst + pending-invite round.
        /// </summary>
        public static readonly TimeSpan ReactivityDebounce = TimeSpan.FromSeconds(10);

        // ---- Power-event guard ----
        // A wake can make DEAD sockets look alive, and every timer below fires at once. On a
        // resume event the shell enters a QUIET window of this length before waking anything
        // up again.
        public static readonly TimeSpan ResumeQuiet = TimeSpan.FromSeconds(120);
        /// <summary>How often the round waits for the network after the quiet if it is down.</summary>
        public static readonly TimeSpan NetworkRecheck = TimeSpan.FromSeconds(10);
        /// <summary>
        /// After this long with no network, the round starts anyway; each job then fails
        /// cleanly by itself and the periodic timers resume when the network comes.
        /// </summary>
        public static readonly TimeSpan NetworkWaitMax = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Step between the STAGGERED catch-up jobs (heartbeat, notices, invites, registry,
        /// keepalive) so they never fire all at once.
        /// </summary>
        public static readonly TimeSpan RoundStep = TimeSpan.FromSeconds(5);

        /// <summary>How often the activity hold is re-evaluated.</summary>
        public static readonly TimeSpan GrantCheckInterval = TimeSpan.FromSeconds(20);

        /// <summary>
        /// True while any ShellBackgroundService in this process has been started and not yet
        /// stopped. Evaluated live on every read.
        /// </summary>
        internal static bool OwnsAgentSignOut
        {
            get
            {
                // Start and Stop of every instance change this counter with Interlocked.
                // Volatile.Read lets a reader on any thread see their latest value without taking
                // a lock.
                var followers = Volatile.Read(ref _followers);
                return followers > 0;
            }
        }

        /// <summary>Times the agent sign-out steps ran.</summary>
        internal static int AgentStepRuns { get { return Volatile.Read(ref _agentStepRuns); } }

        /// <summary>Times the session state was reset.</summary>
        internal static int ResetRuns { get { return Volatile.Read(ref _resetRuns); } }

        /// <summary>
        /// Raised on the UI post from EndSession only when raiseSignedOut is true, and it carries
        /// the reason. SignOut and a core sign-out pass true. An account switch passes false, so
        /// the UI sees no sign-out between the two accounts.
        /// </summary>
        public event Action<string> SignedOut;
        /// <summary>
        /// Raised on the UI post when a project notice toast is clicked and AppToastLaunch.Claim
        /// accepts that toast's nonce. The argument is the notice that was shown.
        /// </summary>
        public event Action<ShellNotice> NoticeClicked;
        /// <summary>
        /// Raised on the UI post when an invitation toast is clicked and its nonce claim succeeds.
        /// It carries no data, because the toast may summarise several invites.
        /// </summary>
        public event Action InviteNoticeClicked;
        /// <summary>
        /// Arguments are the local site count (without non-member sites) and the cloud registry
        /// version, in that order.
        /// CloudEmptyDetect raises it at most once per generation, and only while that generation
        /// is alive.
        /// </summary>
        public event Action<int, int> CloudEmptyDetected;
        /// <summary>
        /// Raised on the UI post after an import worker finishes. It is raised only while the
        /// importing generation is still alive.
        /// </summary>
        public event Action<ShellImportResult> ImportCompleted;

        private readonly ShellBackgroundOptions _o;
        private readonly IShellClock _clock;
        /// <summary>
        /// Defaults to Dispatcher.UIThread.Post. Every UI-facing signal and event in this class
        /// goes through it, so handlers run on the UI thread.
        /// </summary>
        private readonly Action<Action> _post;
        /// <summary>
        /// Defaults to a thread-pool item that catches and logs any exception by type name. A
        /// failing job therefore never escapes onto the pool thread.
        /// </summary>
        private readonly Action<Action> _bg;
        /// <summary>
        /// Guards generation, active flag, user, timer handles, quiet state, invite list and the
        /// import and idle flags. Several methods re-enter it through Alive or Every while already
        /// holding it, which works because Monitor locks are reentrant.
        /// </summary>
        private readonly object _lk = new object();
        /// <summary>
        /// RunCloudHydration holds this lock and HydrateGuarded takes it again on the same thread.
        /// Only one hydration runs at a time per instance, whether it comes from boot, a retry, the
        /// poller or a visibility reconcile.
        /// </summary>
        private readonly object _hydrateLock = new object();   // serialises hydration
        /// <summary>
        /// Every handle created through AddTimer for the current generation, one-shots included.
        /// StopLoops swaps the list out and disposes every entry. The notice timer is kept apart,
        /// which is why TimerCount adds it separately.
        /// </summary>
        private readonly List<IShellTimer> _timers = new List<IShellTimer>();

        private INotifier _notifier;
        /// <summary>
        /// Notifier() tries to initialise a notifier only once per instance. A failure is
        /// remembered here, so later calls return null without retrying.
        /// </summary>
        private bool _notifierTried;
        private bool _notifierOk;
        private ShellNoticePoller _notices;
        private IShellTimer _noticeTimer;
        /// <summary>
        /// Interval in milliseconds currently applied to _noticeTimer. NoticeTickCore compares the
        /// poller's IntervalMs against it to decide when to re-phase the timer.
        /// </summary>
        private int _noticeInterval;

        private bool _started;
        private bool _active;
        private bool _ending;          // re-entrancy guard for EndSession
        private bool _disposed;
        /// <summary>
        /// Bumped by BeginSession and again by StopLoops. A generation captured before a teardown
        /// therefore never matches again, even when the same user signs straight back in. Starts at
        /// 0, so the first session is generation 1.
        /// </summary>
        private int _gen;
        private string _user = "";     // account the current generation belongs to ("" ⇔ none)
        /// <summary>
        /// Read and written from pool threads, poller callbacks and UI posts without _lk, hence
        /// volatile. Most writers only raise it. ApplyRemoteConfig, the tombstone drain,
        /// NoteRegistryVersion, SaveConfigToServer (-1) and EndSession (0) assign it directly.
        /// </summary>
        private volatile int _lastSeenRegistryVersion;
        // Highest active_count seen in a reachable cloud hydration round. Used by
        // ReconcileProjectVisibilityIfShort to detect when the local mirror is under-populated
        // vs server. 0 = never populated.
        private volatile int _lastServerActiveCount;
        /// <summary>
        /// Replaced as a whole under _lk and never changed in place. A copy taken by PendingInvites
        /// always reflects one complete poll.
        /// </summary>
        private List<ShellInvite> _pendingInvites = new List<ShellInvite>();
        /// <summary>
        /// CloudEmptyDetect compares this with the current generation and then stores it. Since
        /// generations start at 1, the initial -1 never matches, and the first empty-cloud round of
        /// a sign-in always asks.
        /// </summary>
        private int _cloudEmptyGen = -1; // generation already asked (once per sign-in)
        /// <summary>
        /// DateTime.MinValue lets the first activation kick always pass the debounce check.
        /// </summary>
        private DateTime _lastKickUtc = DateTime.MinValue; // last accepted activation pulse
        /// <summary>
        /// Site keys whose revoked-project knowledge was already wiped, compared
        /// case-insensitively. Nothing here removes entries, so each name is wiped at most once per
        /// instance, across sign-ins too.
        /// </summary>
        private readonly HashSet<string> _revokedWiped =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase); // gone projects already wiped
        /// <summary>
        /// Time the last connections sync was planned. ConnectionsSyncAll skips a new sync within
        /// 10 minutes of it when nothing is legacy and connections are already known.
        /// </summary>
        private DateTime _connSyncLastUtc = DateTime.MinValue;
        /// <summary>
        /// 0 or 1, switched with Interlocked.Exchange. It allows one connections sync in flight,
        /// and every exit path of that sync sets it back to 0.
        /// </summary>
        private int _connSyncBusy;
        /// <summary>
        /// Index into HydrateRetryDelaysMs. A new session or a reachable round that is not
        /// undercounted resets it to 0.
        /// </summary>
        private int _hydrateRetry;    // retries scheduled for the current generation
        /// <summary>
        /// The delegate stored in ShellMembership.Hook. Stop clears the hook only while it still
        /// holds this exact delegate, so a hook set by another instance survives.
        /// </summary>
        private Action<CloudProjectRegistryHydrator.HydrateReport> _membershipHook;
        private readonly ShellConnectionProbe _probe;

        // ---- Retry / backoff after bad hydrates ----
        // UID whose hydration currently runs on THIS thread (null when not hydrating).
        [ThreadStatic]
        private static string _hydratingUid;
        /// <summary>
        /// Reentrancy guard for visibility self-heal forced hydrates: stops storms where multiple
        /// timer ticks observe the same divergence and each trigger their own force-hydrate.
        /// </summary>
        private volatile bool _reconcileInFlight;
        /// <summary>
        /// Visibility-reconcile attempts in this generation since the local visible count last
        /// reached <see cref="_lastServerActiveCount"/>. At the cap further attempts are skipped
        /// (reset on the next login).
        /// </summary>
        private int _reconcileFailStreak;
        /// <summary>True when the last reachable hydration found no active project in the cloud.</summary>
        private volatile bool _explicitEmptyProjectsAllowed;
        /// <summary>
        /// Whether the first invite poll of this session has run, so invitations that already
        /// existed are not notified. Cleared on EndSession.
        /// </summary>
        private bool _inviteInboxSeeded;

        /// <summary>
        /// Checked and set under _lk. ImportLocalProjects refuses a second import while one worker
        /// is running.
        /// </summary>
        private bool _importing;      // one import at a time
        private bool _idle;           // idle cadence active (shell not in the foreground)
        /// <summary>
        /// Kept so SetIdleMode and the resume round can re-phase this timer. Null when no session
        /// is active.
        /// </summary>
        private IShellTimer _inviteTimer;    // current generation's pending-invite timer (period re-set on idle changes)
        private IShellTimer _registryTimer;  // current generation's registry re-hydration timer

        // ---- App Nap hold ----
        private readonly IActivityHold _hold;

        // ---- Power event guard ----
        private readonly IPowerEvents _power;
        /// <summary>
        /// Defaults to NetworkInterface.GetIsNetworkAvailable. QuietOver treats an exception from
        /// it as network up.
        /// </summary>
        private readonly Func<bool> _networkUp;
        /// <summary>
        /// True only when Start on the power source returned true. StopPower detaches and stops
        /// only in that case.
        /// </summary>
        private bool _powerOn;                    // IPowerEvents.Start succeeded
        /// <summary>
        /// The exact delegate attached to power.Changed, kept so StopPower removes the same
        /// instance.
        /// </summary>
        private Action<PowerChange, DateTime> _powerHandler;
        /// <summary>
        /// ArmResume always replaces and disposes the previous handle. Quiet, network recheck and
        /// round steps therefore never overlap.
        /// </summary>
        private IShellTimer _resumeTimer;         // the single quiet/round timer (always one at a time)
        /// <summary>
        /// A firing whose captured sequence no longer matches returns at once. A timer that was
        /// already queued when it was replaced or cancelled does nothing.
        /// </summary>
        private int _resumeSeq;                   // bumps on each arm and on cancel (stale firings drop out)
        /// <summary>
        /// Next entry of the RoundNext switch. EnterResumeQuiet resets it to 0, so a second resume
        /// restarts the round from the heartbeat.
        /// </summary>
        private int _roundStep;
        private int _resumeRounds;                // resume episodes driven through to the end
        private int _quietSkips;                  // periodic ticks skipped INSIDE a quiet
        /// <summary>
        /// Equals the generation being held quiet, or -1. Since it must equal _gen, a teardown or
        /// new session ends the quiet by itself.
        /// </summary>
        private int _quietGen = -1;               // generation currently in the resume quiet (-1 = none)
        /// <summary>
        /// DateTime.MinValue means the network wait has not started. QuietOver stamps it on the
        /// first down check and measures NetworkWaitMax from that moment.
        /// </summary>
        private DateTime _netWaitSinceUtc = DateTime.MinValue;
        /// <summary>
        /// Set after each failed hold and cleared on success. ApplyHold logs a failure again only
        /// when its reason differs from this one.
        /// </summary>
        private string _holdFailWhy;              // last failed-hold reason logged (re-logged only on change)

        // ---- Agent session gate ----
        private readonly Func<bool> _agentLive;
        // Timer handles the resume round re-phases after running each job.
        private IShellTimer _keepaliveTimer;
        /// <summary>
        /// Kept only so a teardown drops the handle. The grant timer itself lives in _timers like
        /// the others.
        /// </summary>
        private IShellTimer _grantTimer;
        // the resume round workload, in order
        private const int RoundBeat = 0;
        private const int RoundNotices = 1;
        private const int RoundInvites = 2;
        private const int RoundRegistry = 3;
        private const int RoundKeepalive = 4;
        private const int RoundSteps = 5;

        /// <summary>Notice icon file name (written into the base dir; Windows toasts take a path).</summary>
        internal const string NoticeIconFile = "notification_icon.png";
        /// <summary>Notice icon edge in pixels.</summary>
        internal const int NoticeIconSize = 64;

        /// <summary>
        /// Path of the written icon PNG, cached after the first successful write.
        /// </summary>
        private string _noticeIcon;

        // Started runners in this process (see OwnsAgentSignOut).
        private static int _followers;
        /// <summary>
        /// Count how often EndSession ran the agent steps and the full reset, across all instances
        /// in the process.
        /// </summary>
        private static int _agentStepRuns;
        private static int _resetRuns;

        /// <summary>
        /// Passes the platform power source and nulls, so network, hold and agent-session checks
        /// take their production defaults.
        /// </summary>
        public ShellBackgroundService(ShellBackgroundOptions options = null)
            : this(options, DefaultPower(), null, null, null) { }

        // Testable constructor: power events, network check, activity hold and agent signal
        // can be injected.
        internal ShellBackgroundService(ShellBackgroundOptions options, IPowerEvents power,
            Func<bool> networkUp, IActivityHold hold, Func<bool> agentLive)
        {
            // Every option is optional. Missing clock, post and background delegates fall back to
            // the system clock, the UI dispatcher and the thread pool.
            _o = options ?? new ShellBackgroundOptions();
            _clock = _o.Clock ?? SystemShellClock.Instance;
            _post = _o.Post ?? (a =>
                Dispatcher.UIThread.Post(a));
            _bg = _o.Background ?? (a =>
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { a(); }
                    catch (Exception bex) { Log("SHELL_BG work " + bex.GetType().Name); }
                }));
            _notifier = _o.Notifier;
            // The probe gets its own optional clock from the options, separate from the scheduling
            // clock.
            _probe = new ShellConnectionProbe(_o.ProbeUtcNow);
            _power = power;
            _networkUp = networkUp ?? (() => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable());
            // SafeHold never throws. If the platform hold cannot be created,
            // NoActivityHold.Instance is used instead.
            _hold = hold ?? SafeHold();
            // Default agent check asks PowerEventTracker, which also receives every power change
            // through OnPowerChanged.
            _agentLive = agentLive ?? (() => PowerEventTracker.AgentSessionLive());
        }

        // Production power wiring on Windows and macOS; null elsewhere.
        private static IPowerEvents DefaultPower()
        {
            try
            {
                // Platform.Power is returned only on Windows or macOS. Elsewhere, or if it throws,
                // null makes StartPower log that no power events exist.
                if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
                    return Platform.Power;
            }
            catch { }
            return null;
        }

        // Production App Nap hold for THIS running app (macOS → NSProcessInfo activity;
        // everything else → NoActivityHold).
        private static IActivityHold SafeHold()
        {
            try { return PowerActivity.ForThisPlatform(); }
            catch { return NoActivityHold.Instance; }
        }

        // ------------------------------------------------------------------ observable state

        /// <summary>True while a session runner is active AND this generation is current.</summary>
        public bool IsActive
        {
            get { lock (_lk) { return _active; } }
        }

        /// <summary>The account whose session is running, or "" when none.</summary>
        public string ActiveUser
        {
            // StopLoops does not clear _user, so the active check is what hides a previous
            // account's id once the session ends.
            get { lock (_lk) { return _active ? _user : ""; } }
        }

        /// <summary>Current generation id — bumps on every session start and every teardown.</summary>
        public int Generation
        {
            get { lock (_lk) { return _gen; } }
        }

        /// <summary>Last registry_version this runner has seen.</summary>
        public int LastSeenRegistryVersion
        {
            get { return _lastSeenRegistryVersion; }
        }

        /// <summary>Pending project invitations as last polled by this runner.</summary>
        public IReadOnlyList<ShellInvite> PendingInvites
        {
            // Returns a copy, so callers can enumerate it while background polls replace the list.
            get { lock (_lk) { return _pendingInvites.ToList(); } }
        }

        /// <summary>How many of this runner's periodic loops are currently scheduled (0 when inactive).</summary>
        public int TimerCount
        {
            get { lock (_lk) { return _timers.Count + (_noticeTimer != null ? 1 : 0); } }
        }

        /// <summary>Whether the idle cadence is active.</summary>
        public bool IsIdle
        {
            get { lock (_lk) { return _idle; } }
        }

        /// <summary>Connection monitor.</summary>
        public ShellConnectionProbe ConnectionProbe
        {
            get { return _probe; }
        }

        /// <summary>True while the quiet after a wake is in effect for the CURRENT generation.</summary>
        public bool IsResumeQuiet
        {
            // Also needs _active, because _quietGen could still match a generation whose session
            // is already over.
            get { lock (_lk) { return _active && _quietGen == _gen; } }
        }

        /// <summary>Resume episodes driven through to the staggered round.</summary>
        public int ResumeRounds
        {
            get { lock (_lk) { return _resumeRounds; } }
        }

        /// <summary>Periodic ticks skipped because they landed inside a quiet window.</summary>
        public int QuietSkips
        {
            get { lock (_lk) { return _quietSkips; } }
        }

        /// <summary>Whether OS power events are actually wired for this runner.</summary>
        public bool PowerEventsOn
        {
            get { lock (_lk) { return _powerOn; } }
        }

        /// <summary>
        /// Returns 0 for non-macOS and MacBeatCapSeconds for macOS. StartHeartbeat passes the
        /// result to HeartbeatLoop.SetMaxWaitSeconds.
        /// </summary>
        internal static int BeatCapFor(bool mac)
        {
            if (!mac)
                return 0;
            return MacBeatCapSeconds;
        }

        /// <summary>
        /// Runs OnPollerFullList for the current generation with source "test", without a poller.
        /// Alive is still checked inside, so an inactive runner does nothing.
        /// </summary>
        internal void TestPollerFullList(int registryVer, int activeCount)
        {
            int gen;
            lock (_lk) { gen = _gen; }
            OnPollerFullList(gen, registryVer, activeCount, "test");
        }

        /// <summary>
        /// Runs DrainPendingTombstoneQueue for the current generation. Its own Alive and token
        /// checks still apply.
        /// </summary>
        internal void TestDrain()
        {
            int gen;
            lock (_lk) { gen = _gen; }
            DrainPendingTombstoneQueue(gen);
        }

        // ------------------------------------------------------------------ lifecycle

        public void Start()
        {
            // A second Start is ignored, and a disposed instance can never start again.
            lock (_lk)
            {
                if (_started || _disposed)
                    return;
                _started = true;
            }
            // Subscribing before reading CoreBoot.Session means a sign-in landing in between still
            // arrives through the event. If both paths carry the same user, OnSessionChanged finds
            // that user already active and returns.
            CoreBoot.SessionChanged += OnSessionChanged;
            ShellBackgroundSignals.BeginConfigOwner(this);
            // Raising _followers is what makes OwnsAgentSignOut true for the whole process until
            // the matching Stop.
            Interlocked.Increment(ref _followers);
            ShellBackgroundSignals.BeginHydrationOwner();
            _membershipHook = OnServerMembershipApplied;
            // Replaces any hook already set. Stop later clears it only if it is still this
            // instance's delegate.
            ShellMembership.Hook = _membershipHook;
            if (_o.ConnectionProbe)
                ShellConnectionProbe.WireSiteNames();
            // Power wiring starts before the restored session begins, so a resume right after
            // launch still enters the quiet for that session.
            StartPower();
            AuthState session = CoreBoot.Session;
            // A session restored at launch takes the "restore_session" origin. BeginSession then
            // delays AfterHydration and the first invite check.
            if (session != null && !string.IsNullOrEmpty(session.Token))
                BeginSession(session, "restore_session");
        }

        /// <summary>
        /// Undoes Start in roughly reverse order. A runner that was never started, or is already
        /// stopped, returns at once.
        /// </summary>
        public void Stop()
        {
            lock (_lk)
            {
                if (!_started)
                    return;
                _started = false;
            }
            CoreBoot.SessionChanged -= OnSessionChanged;
            ShellBackgroundSignals.EndConfigOwner(this);
            Interlocked.Decrement(ref _followers);
            if (ShellMembership.Hook == _membershipHook)
                ShellMembership.Hook = null;
            StopPower();
            // StopLoops bumps the generation, so every timer, queued job and UI post of the
            // running session drops out after this point.
            StopLoops("app_exit");
            ShellBackgroundSignals.EndInvites();
            ShellBackgroundSignals.EndHydrationOwner();
            Log("SHELL_BG stopped (app exit)");
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Stop runs before the flag is set, so teardown still happens on the first Dispose.
            // Any later Start returns at once.
            Stop();
            _disposed = true;
        }

        public void SignOut(string reason)
        {
            // Clears the core session and raises SignedOut. A null or empty reason becomes
            // "sign_out".
            EndSession(string.IsNullOrEmpty(reason) ? "sign_out" : reason, true, true);
        }

        /// <summary>
        /// Sign-out from core ends the session without clearing core, which has already cleared it,
        /// and raises SignedOut. A sign-in for the user already active is ignored, so those loops
        /// keep running. A different user ends the old session quietly and begins a new one.
        /// </summary>
        private void OnSessionChanged(object sender, CoreSessionChangedEventArgs e)
        {
            if (e == null)
                return;
            if (!e.SignedIn)
            {
                EndSession(e.Origin, false, true);
                return;
            }
            string uid = e.Current.UserId ?? "";
            bool same;
            lock (_lk)
            {
                // A session event raised while EndSession runs, for example from
                // CoreBoot.ClearSession, is dropped here instead of starting a session
                // mid-teardown.
                if (_ending)
                    return;
                same = _active && string.Equals(_user, uid, StringComparison.Ordinal);
            }
            if (same)
                return;
            bool wasActive;
            lock (_lk) { wasActive = _active; }
            if (wasActive)
                EndSession("account_changed", false, false);
            BeginSession(e.Current, e.Origin);
        }

        private void BeginSession(AuthState s, string origin)
        {
            int gen;
            // Origin "restore_session" picks the delayed post-hydration path and moves the first
            // invite check into AfterHydration. Every other origin counts as a fresh login.
            bool restore = string.Equals(origin, "restore_session", StringComparison.Ordinal);
            lock (_lk)
            {
                if (!_started || _disposed)
                    return;
                // The new generation is taken and the session marked active under one lock. Any
                // Alive(gen) check made from now on accepts only this generation.
                gen = ++_gen;
                _active = true;
                _user = s.UserId ?? "";
                // These per-sign-in flags are reset, so a previous account's empty-cloud state,
                // retry budget and reconcile streak do not carry over.
                _explicitEmptyProjectsAllowed = false;
                _hydrateRetry = 0;
                _reconcileFailStreak = 0;
                ShellBackgroundSignals.BeginInvites(_user);
            }
            Log("SHELL_BG session start gen=" + gen + " origin=" + origin + " restore=" + restore);
            // The heartbeat starts at once. Notices start even without core loops, because their
            // poller belongs to this class.
            if (_o.StartCoreLoops)
                StartHeartbeat(gen);
            StartNotices(gen);
            // Hydration runs on the background queue. A restore waits RestoreSettleDelay before
            // AfterHydration(restore: true), while a fresh login continues right after hydration
            // returns.
            _bg(() =>
            {
                if (!Alive(gen))
                    return;
                RunCloudHydration(gen, restore ? "session_restored" : "fresh_otp_login");
                if (restore)
                {
                    OnceAfter(gen, _o.RestoreSettleDelay, () => _bg(() => AfterHydration(gen, true)));
                    return;
                }
                AfterHydration(gen, false);
            });
            // A fresh login checks invites at once. A restored session does it later in
            // AfterHydration.
            if (!restore)
                CheckPendingInvites(gen);
            // Every sets the first due time equal to the period, so the first keepalive runs one
            // full interval after sign-in.
            IShellTimer keepalive = Every(gen, KeepaliveInterval, () => RunKeepaliveCheck(gen));
            // Reading _idle and creating both timers under one lock keeps SetIdleMode from
            // switching cadence in between. Handles are stored only if this generation is still
            // current, so a raced teardown never leaves a stale handle.
            lock (_lk)
            {
                bool idle = _idle;
                IShellTimer invites = Every(gen, idle ? IdleInviteInterval : InviteInterval, () => CheckPendingInvites(gen));
                IShellTimer registry = Every(gen, idle ? IdleRegistryRefreshInterval : RegistryRefreshInterval,
                    () => _bg(() => RegistryRefresh(gen, "registry_refresh_timer")));
                if (gen == _gen && _active)
                {
                    _inviteTimer = invites;
                    _registryTimer = registry;
                    _keepaliveTimer = keepalive;
                }
            }
            if (_o.ConnectionProbe)
                Every(gen, ShellConnectionProbe.Interval, () => ProbeTick(gen));
            if (_hold != null && _hold.Supported)
            {
                // AddTimer with quietable false keeps the hold re-evaluated even during a resume
                // quiet. The first check comes 20 seconds after sign-in.
                IShellTimer grant = AddTimer(gen, GrantCheckInterval, GrantCheckInterval, () => GrantTick(gen), false);
                lock (_lk)
                {
                    if (gen == _gen && _active)
                        _grantTimer = grant;
                }
            }
        }

        /// <summary>
        /// Order matters. The remote config updates cfg.Sites and the registry version before the
        /// drain sends that version, and the visibility check runs last on the refreshed state.
        /// </summary>
        private void RegistryRefresh(int gen, string why)
        {
            if (!Alive(gen))
                return;
            LoadRemoteConfig(gen);
            DrainPendingTombstoneQueue(gen);
            ReconcileProjectVisibilityIfShort(gen, why);
        }

        private void ProbeTick(int gen)
        {
            // The token is read before the generation check. The probe receives Alive as its
            // cancel check and _bg to run its network work.
            AuthState s = Live;
            string token = s == null ? "" : (s.Token ?? "");
            string user;
            lock (_lk)
            {
                if (!_active || gen != _gen)
                    return;
                user = _user;
            }
            _probe.Tick(token, user, () => Alive(gen), _bg);
        }

        /// <summary>
        /// Idle mode follows every call. A reactivity burst is attempted only when coming to the
        /// foreground.
        /// </summary>
        public void SetForeground(bool foreground, string reason)
        {
            SetIdleMode(!foreground);
            if (foreground)
                KickReactivityBurst(reason);
        }

        /// <summary>
        /// The core multiplier is applied on every call, even when nothing changed. The invite and
        /// registry timers are re-phased only on an actual change.
        /// </summary>
        private void SetIdleMode(bool idle)
        {
            IShellTimer invites, registry;
            bool changed;
            lock (_lk)
            {
                changed = _idle != idle;
                _idle = idle;
                invites = _inviteTimer;
                registry = _registryTimer;
            }
            try { CoreIdleMultiplier(idle ? IdleCoreMultiplier : 1); }
            catch { }
            if (!changed)
                return;
            TimeSpan inviteEvery = idle ? IdleInviteInterval : InviteInterval;
            TimeSpan registryEvery = idle ? IdleRegistryRefreshInterval : RegistryRefreshInterval;
            // Change restarts the wait from now. Going idle 50 seconds into a 60-second invite
            // wait makes the next check come 5 minutes later, not 10 seconds.
            try { if (invites != null) invites.Change(inviteEvery, inviteEvery); }
            catch { }
            try { if (registry != null) registry.Change(registryEvery, registryEvery); }
            catch { }
            Log("SHELL_BG idle=" + idle);
        }

        /// <summary>
        /// An injected delegate fully replaces the static core calls. Without one, nothing changes
        /// unless core loops are enabled.
        /// </summary>
        private void CoreIdleMultiplier(int m)
        {
            if (_o.CoreIdleMultiplier != null)
            {
                _o.CoreIdleMultiplier(m);
                return;
            }
            if (!_o.StartCoreLoops)
                return;
            HeartbeatLoop.SetIdleMultiplier(m);
            ProjectRegistryPoller.SetIdleMultiplier(m);
        }

        /// <summary>
        /// The debounce stamp is taken before the session and quiet checks, so even a refused or
        /// deferred kick starts a new 10-second window. Example: kicks at 0 s and 4 s, then 12 s —
        /// the second does nothing and the third runs.
        /// </summary>
        private void KickReactivityBurst(string reason)
        {
            DateTime now = _clock.UtcNow;
            int gen;
            lock (_lk)
            {
                if (now - _lastKickUtc < ReactivityDebounce)
                    return;
                _lastKickUtc = now;
                if (!_active)
                    return;
                gen = _gen;
                // Inside a resume quiet the burst is counted as a skipped tick and left to the
                // staggered round, which polls the registry and invites anyway.
                if (_quietGen == gen)
                {
                    _quietSkips++;
                    Log("REACTIVITY_BURST deferred to the resume round reason=" + reason);
                    return;
                }
            }
            if (!Alive(gen))
                return;
            string why = "foreground:" + reason;
            try
            {
                // The registry burst goes to the injected delegate when one is set, otherwise to
                // the static poller. An exception from either is swallowed so the invite check
                // still runs.
                if (_o.RegistryBurst != null)
                    _o.RegistryBurst(why);
                else
                    ProjectRegistryPoller.TriggerBurst(why);
            }
            catch { }
            CheckPendingInvites(gen);
            Log("REACTIVITY_BURST kicked reason=" + reason);
        }

        /// <summary>
        /// Each step is wrapped on its own, so a failing config load still lets recovery, drain and
        /// poller start run. The config goes first so recovery and drain see current cfg.Sites and
        /// registry version.
        /// </summary>
        private void AfterHydration(int gen, bool restore)
        {
            if (!Alive(gen))
                return;
            try { LoadRemoteConfig(gen); }
            catch (Exception ex) { Log("SHELL_BG LoadRemoteConfig err " + ex.GetType().Name); }
            try { RunStartupRecoveryIfNeeded(gen, restore ? "session_restored" : "fresh_otp_login"); }
            catch (Exception ex) { Log("SHELL_BG recovery err " + ex.GetType().Name); }
            try { DrainPendingTombstoneQueue(gen); }
            catch (Exception ex) { Log("SHELL_BG drain err " + ex.GetType().Name); }
            if (_o.StartCoreLoops)
            {
                // fromResumeRound is false, so the poller start is deferred when a resume quiet is
                // active. The round's registry step starts it instead.
                try { StartProjectRegistryPoller(gen, false); }
                catch (Exception ex) { Log("SHELL_BG poller err " + ex.GetType().Name); }
            }
            // Only a restored session schedules the post-boot visibility check after
            // PostBootReconcileDelay and runs its first invite check here.
            if (restore)
            {
                OnceAfter(gen, _o.PostBootReconcileDelay, () => ReconcileProjectVisibilityIfShort(gen, "post_boot_settle"));
                CheckPendingInvites(gen);
            }
        }

        /// <summary>
        /// The _ending flag stops a nested call, for example through a session event raised by
        /// CoreBoot.ClearSession, from running the teardown twice. The finally clears it even if a
        /// step throws.
        /// </summary>
        private void EndSession(string reason, bool clearCore, bool raiseSignedOut)
        {
            lock (_lk)
            {
                if (_ending)
                    return;
                _ending = true;
            }
            try
            {
                Log("AUTH: reset state (" + reason + ")");
                // Loops stop first, so no timer or queued job of this generation runs while the
                // shared state below is being cleared.
                StopLoops(reason);
                if (clearCore)
                {
                    try { CoreBoot.ClearSession(reason); }
                    catch { }
                }
                try { CoreShellBridge.ClearUnreadCounts(); }
                catch { }
                // Not wrapped in try. An exception here skips the remaining clears and the UI
                // posts, but the finally still resets _ending.
                AgentStepsGuarded(reason);
                try { CoreAppBridge.ClearProjectConnections(); }
                catch { }
                try { StableProjectListSnapshot.Reset("auth_state_reset:" + reason); }
                catch { }
                Interlocked.Increment(ref _resetRuns);
                try { CoreShellBridge.ClearRoles(); }
                catch { }
                try
                {
                    // Clear is called only on a notifier that Notifier() initialised successfully,
                    // or one injected through the options.
                    INotifier notifier = _notifier;
                    if (notifier != null && (_notifierOk || _o.Notifier != null))
                        notifier.Clear();
                }
                catch { }
                lock (_lk)
                {
                    // Clearing the seeded flag makes the next session's first invite poll silent
                    // again, so invites that already existed get no toast.
                    _pendingInvites = new List<ShellInvite>();
                    _inviteInboxSeeded = false;
                }
                ShellBackgroundSignals.EndInvites();
                // With the registry version and server active count back at 0, the next session
                // hydrates from scratch, and visibility reconcile stays off until a reachable
                // round reports a count.
                _lastSeenRegistryVersion = 0;
                _lastServerActiveCount = 0;
                // This stays true only until the next BeginSession, which sets it back to false.
                _explicitEmptyProjectsAllowed = true;
                // Invite and registry signals are raised on the UI thread so listeners redraw from
                // the cleared state. SignedOut follows only when asked for, and a throwing handler
                // is swallowed.
                _post(() =>
                {
                    ShellBackgroundSignals.RaiseInvitesChanged();
                    ShellBackgroundSignals.RaiseRegistryChanged();
                    if (raiseSignedOut)
                    {
                        var handler = SignedOut;
                        if (handler != null)
                        {
                            try { handler(reason); }
                            catch { }
                        }
                    }
                });
            }
            finally
            {
                lock (_lk) { _ending = false; }
            }
        }

        /// <summary>
        /// Every handle is swapped out and the generation bumped under one lock. Disposal and
        /// stopping happen afterwards outside it, so _lk is held only for the swap.
        /// </summary>
        private void StopLoops(string why)
        {
            List<IShellTimer> timers;
            ShellNoticePoller notices;
            IShellTimer noticeTimer, resumeTimer;
            bool wasActive;
            lock (_lk)
            {
                wasActive = _active;
                // Bumping the generation together with clearing _active makes every later Alive
                // check fail for the old generation.
                _gen++;
                _active = false;
                timers = _timers.ToList();
                _timers.Clear();
                _inviteTimer = null;
                _registryTimer = null;
                notices = _notices;
                _notices = null;
                noticeTimer = _noticeTimer;
                _noticeTimer = null;
                _quietGen = -1;
                // Bumping the sequence makes an already queued resume firing fail its sequence
                // check, even before its timer is disposed.
                _resumeSeq++;
                resumeTimer = _resumeTimer;
                _resumeTimer = null;
                _netWaitSinceUtc = DateTime.MinValue;
                _keepaliveTimer = null;
                _grantTimer = null;
            }
            foreach (IShellTimer timer in timers)
            {
                try { timer.Dispose(); }
                catch { }
            }
            try { if (noticeTimer != null) noticeTimer.Dispose(); }
            catch { }
            try { if (resumeTimer != null) resumeTimer.Dispose(); }
            catch { }
            try { if (notices != null) notices.Stop(); }
            catch { }
            // Releases any activity hold, because no agent session can be tracked without a
            // signed-in session.
            ApplyHold(false, "loops_stopped:" + why);
            bool beatRunning, pollerRunning;
            // If the running-state query throws, both loops are assumed running, so their Stop
            // calls still happen.
            try
            {
                beatRunning = HeartbeatLoop.IsRunning();
                pollerRunning = ProjectRegistryPoller._TestIsRunning();
            }
            catch
            {
                beatRunning = pollerRunning = true;
            }
            // The heartbeat is stopped when this runner owned an active session or it is still
            // running, which also covers a loop that is running without an active session here.
            if (wasActive || beatRunning)
            {
                try { HeartbeatLoop.Stop(); }
                catch { }
            }
            if (wasActive || pollerRunning)
            {
                try { ProjectRegistryPoller.Stop(); }
                catch { }
            }
            Log("SHELL_BG loops stopped (" + why + ")");
        }

        /// <summary>
        /// In sandbox mode each agent step runs only when its path lies under BaseDir, and outside
        /// sandbox mode both always run. If AppPaths throws, sandbox is assumed and baseDir stays
        /// null, so Inside returns false and both steps are skipped.
        /// </summary>
        private void AgentStepsGuarded(string why)
        {
            Interlocked.Increment(ref _agentStepRuns);
            bool sandbox;
            string baseDir = null;
            try
            {
                sandbox = AppPaths.IsSandboxMode;
                baseDir = AppPaths.BaseDir;
            }
            catch
            {
                sandbox = true;
            }
            if (!sandbox || Inside(CoreShellBridge.McpCtrlPath(), baseDir))
                CoreShellBridge.AgentBridgeSignedOut(why);
            else
                Log("SHELL_BG agent grants revoke skipped (sandbox)");
            if (!sandbox || Inside(CoreShellBridge.AgentIoRoot(), baseDir))
            {
                CoreShellBridge.AgentIoWipeAll();
                return;
            }
            Log("SHELL_BG agent_io wipe skipped (sandbox)");
        }

        /// <summary>
        /// Adding a separator to the prefix keeps "/data/base2/x" from matching dir "/data/base". A
        /// path equal to dir itself also returns false, because it lacks the trailing separator.
        /// The match ignores case, and any path error returns false.
        /// </summary>
        private static bool Inside(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir))
                return false;
            try
            {
                string full = Path.GetFullPath(path);
                string prefix = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Three conditions must hold: this runner is active, gen is current, and the core session
        /// still has a token for the same user id. A core session cleared before its change event
        /// is handled already stops all work.
        /// </summary>
        private bool Alive(int gen)
        {
            lock (_lk)
            {
                if (!_active || gen != _gen)
                    return false;
                AuthState s = CoreBoot.Session;
                return s != null && !string.IsNullOrEmpty(s.Token)
                    && string.Equals(s.UserId ?? "", _user, StringComparison.Ordinal);
            }
        }

        private static AuthState Live
        {
            get { return CoreBoot.Session; }
        }

        /// <summary>
        /// Falls back from the workstation alias to the machine name and then to "". Any exception
        /// also gives "".
        /// </summary>
        private static string Ws
        {
            get
            {
                try { return InstallId.GetWorkstationAlias() ?? Environment.MachineName ?? ""; }
                catch { return ""; }
            }
        }

        // ------------------------------------------------------------------ timers

        private IShellTimer Every(int gen, TimeSpan period, Action tick)
        {
            // Due time equals the period, so the first tick comes one full period after creation.
            // Every tick is skipped during a resume quiet.
            return AddTimer(gen, period, period, tick, true);
        }

        private void OnceAfter(int gen, TimeSpan due, Action tick)
        {
            // A zero period is passed and the timer is not quietable, so the one-shot still fires
            // inside a quiet. Its handle stays in _timers until StopLoops.
            AddTimer(gen, due, TimeSpan.Zero, tick, false);
        }

        /// <summary>
        /// Returns null without starting anything when gen is stale. Each firing re-checks Alive
        /// and, for quietable timers, the resume quiet before running the tick.
        /// </summary>
        private IShellTimer AddTimer(int gen, TimeSpan due, TimeSpan period, Action tick, bool quietable)
        {
            lock (_lk)
            {
                if (gen != _gen || !_active)
                    return null;
                IShellTimer timer = _clock.Start(due, period, () =>
                {
                    if (!Alive(gen))
                        return;
                    if (quietable && SkipInQuiet(gen))
                        return;
                    tick();
                });
                _timers.Add(timer);
                return timer;
            }
        }

        /// <summary>
        /// Same test as QuietFor, but it also counts the skip in _quietSkips, which QuietSkips
        /// reports.
        /// </summary>
        private bool SkipInQuiet(int gen)
        {
            lock (_lk)
            {
                if (!_active || gen != _gen || _quietGen != gen)
                    return false;
                _quietSkips++;
                return true;
            }
        }

        private bool QuietFor(int gen)
        {
            lock (_lk)
            {
                return _active && gen == _gen && _quietGen == gen;
            }
        }

        // ------------------------------------------------------------------ power

        private void StartPower()
        {
            IPowerEvents power = _power;
            if (power == null)
            {
                Log("POWER_EVENTS none on this system");
                return;
            }
            Action<PowerChange, DateTime> handler = OnPowerChanged;
            bool on = false;
            string why = null;
            try
            {
                power.Changed += handler;
                on = power.Start(out why);
                if (!on)
                    power.Changed -= handler;
            }
            catch (Exception ex)
            {
                why = ex.GetType().Name;
                on = false;
                try { power.Changed -= handler; }
                catch { }
            }
            lock (_lk)
            {
                _powerHandler = on ? handler : null;
                _powerOn = on;
            }
            Log("POWER_EVENTS " + (on ? "on" : "off (" + why + ")"));
        }

        /// <summary>
        /// State is cleared under the lock first, so a second Stop finds nothing to detach.
        /// </summary>
        private void StopPower()
        {
            IPowerEvents power = _power;
            Action<PowerChange, DateTime> handler;
            bool on;
            lock (_lk)
            {
                handler = _powerHandler;
                on = _powerOn;
                _powerHandler = null;
                _powerOn = false;
            }
            if (power == null || !on)
                return;
            try { if (handler != null) power.Changed -= handler; }
            catch { }
            try { power.Stop(); }
            catch { }
        }

        /// <summary>
        /// Every change goes to PowerEventTracker, which the default agent check also reads. Only
        /// Resume starts a quiet.
        /// </summary>
        private void OnPowerChanged(PowerChange change, DateTime utc)
        {
            try { PowerEventTracker.Feed(change, utc); }
            catch { }
            if (change == PowerChange.Resume)
                EnterResumeQuiet();
        }

        /// <summary>
        /// A resume while a quiet or round is already running starts over: the step index and
        /// network wait reset, and ArmResume replaces the pending timer. The round then begins
        /// again from the heartbeat after a fresh 120-second quiet.
        /// </summary>
        private void EnterResumeQuiet()
        {
            int gen;
            bool again;
            lock (_lk)
            {
                if (!_started || !_active)
                {
                    Log("POWER resume (no sign-in: nothing to quiet)");
                    return;
                }
                gen = _gen;
                again = _quietGen == gen;
                _quietGen = gen;
                _roundStep = 0;
                _netWaitSinceUtc = DateTime.MinValue;
            }
            // The core loops are stopped right away, so they do not all fire on wake. Round steps
            // 0 and 3 restart them.
            if (_o.StartCoreLoops)
            {
                try { HeartbeatLoop.Stop(); }
                catch { }
                try { ProjectRegistryPoller.Stop(); }
                catch { }
            }
            ArmResume(gen, ResumeQuiet, () => QuietOver(gen));
            Log("POWER resume -> quiet " + (int)ResumeQuiet.TotalSeconds + " s"
                + (again ? " (again: the round starts over)" : "") + " gen=" + gen);
        }

        /// <summary>
        /// Does nothing unless gen is still quiet. The new firing captures a fresh sequence number,
        /// so it alone counts. The replaced timer is disposed after the lock is released.
        /// </summary>
        private void ArmResume(int gen, TimeSpan due, Action step)
        {
            int seq;
            IShellTimer old;
            lock (_lk)
            {
                if (!_active || gen != _gen || _quietGen != gen)
                    return;
                old = _resumeTimer;
                seq = ++_resumeSeq;
                _resumeTimer = _clock.Start(due, TimeSpan.Zero, () =>
                {
                    lock (_lk)
                    {
                        if (seq != _resumeSeq || !_active || gen != _gen || _quietGen != gen)
                            return;
                    }
                    try { step(); }
                    catch (Exception ex) { Log("POWER resume step err " + ex.GetType().Name); }
                });
            }
            try { if (old != null) old.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Example: the network is down when the 120-second quiet ends. The wait starts then and
        /// rechecks every 10 seconds, and after 5 minutes of failed checks the round starts anyway.
        /// Reaching this again during the wait does not move the start time.
        /// </summary>
        private void QuietOver(int gen)
        {
            bool up;
            try { up = _networkUp(); }
            catch { up = true; }
            if (!up)
            {
                DateTime now = _clock.UtcNow;
                bool giveUp;
                lock (_lk)
                {
                    if (_netWaitSinceUtc == DateTime.MinValue)
                        _netWaitSinceUtc = now;
                    giveUp = now - _netWaitSinceUtc >= NetworkWaitMax;
                }
                if (!giveUp)
                {
                    ArmResume(gen, NetworkRecheck, () => QuietOver(gen));
                    return;
                }
                Log("POWER no network for " + (int)NetworkWaitMax.TotalMinutes
                    + " min after the quiet: the round starts anyway gen=" + gen);
            }
            Log("POWER quiet over -> one staggered round (" + RoundSteps + " jobs, one every "
                + (int)RoundStep.TotalSeconds + " s) gen=" + gen);
            RoundNext(gen);
        }

        /// <summary>
        /// Trace with the quiet over at T: heartbeat at T, notices T+5 s, invites T+10 s, registry
        /// T+15 s, keepalive T+20 s, and the next call at T+25 s ends the quiet. Each job runs even
        /// though its periodic tick would have been skipped.
        /// </summary>
        private void RoundNext(int gen)
        {
            int step;
            lock (_lk)
            {
                if (!_active || gen != _gen || _quietGen != gen)
                    return;
                step = _roundStep++;
            }
            IShellTimer timer = null;
            TimeSpan period = TimeSpan.Zero;
            switch (step)
            {
                case RoundBeat:
                    if (_o.StartCoreLoops)
                        StartHeartbeat(gen);
                    break;
                case RoundNotices:
                    NoticeTickCore(gen);
                    lock (_lk)
                    {
                        timer = _noticeTimer;
                        // Notices fall back to 30000 ms when no interval was recorded. The
                        // heartbeat step has no timer to re-phase.
                        period = TimeSpan.FromMilliseconds(_noticeInterval > 0 ? _noticeInterval : 30000);
                    }
                    break;
                case RoundInvites:
                    CheckPendingInvites(gen);
                    lock (_lk)
                    {
                        timer = _inviteTimer;
                        period = _idle ? IdleInviteInterval : InviteInterval;
                    }
                    break;
                case RoundRegistry:
                    _bg(() => RegistryRefresh(gen, "resume_round"));
                    if (_o.StartCoreLoops)
                        StartProjectRegistryPoller(gen, true);
                    lock (_lk)
                    {
                        timer = _registryTimer;
                        period = _idle ? IdleRegistryRefreshInterval : RegistryRefreshInterval;
                    }
                    break;
                case RoundKeepalive:
                    RunKeepaliveCheck(gen);
                    lock (_lk)
                    {
                        timer = _keepaliveTimer;
                        period = KeepaliveInterval;
                    }
                    break;
                default:
                    EndQuiet(gen);
                    return;
            }
            try
            {
                // Re-phasing restarts the periodic timer a full period after the catch-up job, so
                // its next tick does not land just after the job already ran.
                if (timer != null && period > TimeSpan.Zero)
                    timer.Change(period, period);
            }
            catch { }
            ArmResume(gen, RoundStep, () => RoundNext(gen));
        }

        /// <summary>
        /// Gives up when the quiet already moved to another generation or ended. Otherwise it
        /// clears the quiet, counts a completed round, and disposes the round's last timer.
        /// </summary>
        private void EndQuiet(int gen)
        {
            IShellTimer timer;
            int skips;
            lock (_lk)
            {
                if (_quietGen != gen)
                    return;
                _quietGen = -1;
                _resumeSeq++;
                timer = _resumeTimer;
                _resumeTimer = null;
                _resumeRounds++;
                skips = _quietSkips;
            }
            try { if (timer != null) timer.Dispose(); }
            catch { }
            Log("POWER resume round done gen=" + gen + " (timer ticks skipped so far: " + skips + ")");
        }

        /// <summary>
        /// The hold is wanted only while this generation is alive and an agent session is live. An
        /// exception from the agent check counts as not live and releases the hold.
        /// </summary>
        private void GrantTick(int gen)
        {
            bool live = false;
            if (Alive(gen))
            {
                try { live = _agentLive(); }
                catch { live = false; }
            }
            ApplyHold(live, live ? "agent_session_live" : "no_agent_session");
        }

        /// <summary>
        /// Does nothing when the wanted state already matches IsHeld, so repeated ticks in the same
        /// state change nothing. A failure reason repeated every 20 seconds is logged once, and a
        /// later success clears it so the next failure logs again.
        /// </summary>
        private void ApplyHold(bool want, string why)
        {
            IActivityHold hold = _hold;
            if (hold == null || !hold.Supported)
                return;
            bool held;
            try { held = hold.IsHeld; }
            catch { held = false; }
            if (want == held)
                return;
            if (want)
            {
                string err = null;
                bool taken = false;
                try { taken = hold.Hold(HoldReason, out err); }
                catch (Exception ex) { err = ex.GetType().Name; }
                if (taken)
                {
                    _holdFailWhy = null;
                    Log("APP_NAP hold taken (" + why + ")");
                    return;
                }
                if (!string.Equals(_holdFailWhy, err ?? "", StringComparison.Ordinal))
                {
                    _holdFailWhy = err ?? "";
                    Log("APP_NAP hold NOT taken (" + err + ")");
                }
            }
            else
            {
                try { hold.Release(); }
                catch { }
                Log("APP_NAP hold released (" + why + ")");
            }
        }

        // ------------------------------------------------------------------ heartbeat & notices

        private void StartHeartbeat(int gen)
        {
            // The token, machine name and gate are read by lambdas at each beat, so a refreshed
            // token is used without restarting. Any start failure is caught and logged.
            try
            {
                if (!Alive(gen))
                    return;
                try { HeartbeatLoop.SetMaxWaitSeconds(BeatCapFor(OperatingSystem.IsMacOS())); }
                catch { }
                HeartbeatLoop.Start(
                    () =>
                    {
                        AuthState s = Live;
                        return s == null ? "" : (s.Token ?? "");
                    },
                    () =>
                    {
                        try { return WorkstationIdentity.GetMachineName() ?? ""; }
                        catch { return ""; }
                    },
                    () =>
                    {
                        try { return SyncProtocol.CURRENT_GATE ?? ""; }
                        catch { return ""; }
                    },
                    (copyIt, copyEn) =>
                    {
                        // The account-deleted callback posts SignOut to the UI thread, and only
                        // when this generation is still alive.
                        if (Alive(gen))
                            _post(() => SignOut("heartbeat_account_deleted"));
                    },
                    60);
                Log("HEARTBEAT_LOOP: started (interval=60s, first tick immediate)");
            }
            catch (Exception ex)
            {
                Log("HEARTBEAT_LOOP_START_FAIL ex=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Every poller callback re-checks Alive(gen), so a poller outliving its session does
        /// nothing. The timer comes straight from _clock.Start, not AddTimer, which is why
        /// StopLoops handles it on its own and NoticeTick does its own quiet check.
        /// </summary>
        private void StartNotices(int gen)
        {
            ShellNoticePoller poller;
            lock (_lk)
            {
                if (gen != _gen || !_active)
                    return;
                poller = new ShellNoticePoller(
                    () =>
                    {
                        AuthState s = Live;
                        return s == null ? "" : (s.Token ?? "");
                    },
                    () =>
                    {
                        AuthState s = Live;
                        return s == null ? "" : (s.UserId ?? "");
                    },
                    list =>
                    {
                        if (Alive(gen))
                            ShowNotices(list);
                    },
                    work => _post(() =>
                    {
                        if (Alive(gen))
                            work();
                    }),
                    null,
                    work => _bg(() =>
                    {
                        if (Alive(gen))
                            work();
                    }),
                    () => _clock.UtcNow,
                    null, null, null, null);
                _notices = poller;
                _noticeInterval = poller.IntervalMs;
                TimeSpan every = TimeSpan.FromMilliseconds(_noticeInterval);
                _noticeTimer = _clock.Start(every, every, () => NoticeTick(gen));
            }
            // Start is called after the lock is released.
            poller.Start();
        }

        private void NoticeTick(int gen)
        {
            if (SkipInQuiet(gen))
                return;
            NoticeTickCore(gen);
        }

        /// <summary>
        /// After each tick the poller may report a new IntervalMs. When it changes, for example
        /// 30000 to 60000, the timer is re-phased, but only if this timer is still the current one.
        /// </summary>
        private void NoticeTickCore(int gen)
        {
            ShellNoticePoller poller;
            IShellTimer timer;
            lock (_lk)
            {
                if (gen != _gen || !_active)
                    return;
                poller = _notices;
                timer = _noticeTimer;
            }
            if (poller == null)
                return;
            poller.Tick();
            int interval = poller.IntervalMs;
            lock (_lk)
            {
                if (interval != _noticeInterval && timer != null && timer == _noticeTimer)
                {
                    _noticeInterval = interval;
                    timer.Change(TimeSpan.FromMilliseconds(interval), TimeSpan.FromMilliseconds(interval));
                }
            }
        }

        /// <summary>
        /// Every notice gets its own nonce, and only a click whose nonce AppToastLaunch.Claim
        /// accepts raises NoticeClicked. The shown count includes only toasts where Show returned
        /// true.
        /// </summary>
        private void ShowNotices(List<ShellNotice> list)
        {
            if (list == null || list.Count == 0)
                return;
            INotifier notifier = Notifier();
            if (notifier == null)
            {
                Log("PROJECT_NOTICES_SHOWN n=" + list.Count + " windows=0 via=none");
                return;
            }
            int shown = 0;
            foreach (ShellNotice notice in list)
            {
                ShellNotice it = notice;
                string nonce = AppToastLaunch.NewNonce();
                Action clicked = () =>
                {
                    if (!AppToastLaunch.Claim(nonce))
                        return;
                    _post(() =>
                    {
                        var handler = NoticeClicked;
                        if (handler != null)
                        {
                            try { handler(it); }
                            catch { }
                        }
                    });
                };
                try
                {
                    if (notifier.Show(it.Title, it.Text, AppToastLaunch.UrlOf(it, nonce), clicked))
                        shown++;
                }
                catch { }
            }
            Log("PROJECT_NOTICES_SHOWN n=" + list.Count + " windows=" + shown + " via=" + notifier.Kind);
        }

        /// <summary>
        /// Initialisation is tried once, under _lk, with the injected notifier or else
        /// Platform.Notifier. A failed TryInit leaves every later call returning null.
        /// </summary>
        private INotifier Notifier()
        {
            lock (_lk)
            {
                if (_notifierTried)
                    return _notifierOk ? _notifier : null;
                _notifierTried = true;
                try
                {
                    if (_notifier == null)
                        _notifier = Platform.Notifier;
                    _notifierOk = _notifier != null && _notifier.TryInit(NoticeIconPath());
                }
                catch
                {
                    _notifierOk = false;
                }
                if (!_notifierOk)
                    Log("NOTICE_SINK none (" + (_notifier == null ? "no notifier" : (_notifier.LastError ?? "")) + ")");
                return _notifierOk ? _notifier : null;
            }
        }

        /// <summary>
        /// Only Windows writes an icon, as a PNG in BaseDir. Other platforms get null.
        /// </summary>
        private string NoticeIconPath()
        {
            if (_noticeIcon != null)
                return _noticeIcon;
            if (!OperatingSystem.IsWindows())
                return null;
            try
            {
                byte[] png = NoticeIconPng(NoticeIconSize);
                if (png == null || png.Length == 0)
                    return null;
                string path = Path.Combine(AppPaths.BaseDir, NoticeIconFile);
                File.WriteAllBytes(path, png);
                _noticeIcon = path;
                return path;
            }
            catch (Exception ex)
            {
                Log("NOTICE_ICON_FAIL " + ex.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Decodes the embedded window image and draws it into a size-by-size premultiplied BGRA
        /// bitmap with Mitchell cubic sampling, then encodes it as PNG. The source is stretched
        /// into the square, and a failed decode returns null.
        /// </summary>
        internal static byte[] NoticeIconPng(int size)
        {
            using (Stream stream = AssetLoader.Open(new Uri("avares://GalsaTra.App/Assets/app-window.png")))
            using (SKBitmap source = SKBitmap.Decode(stream))
            {
                if (source == null)
                    return null;
                using (var target = new SKBitmap(new SKImageInfo(size, size, SKColorType.Bgra8888, SKAlphaType.Premul)))
                using (var canvas = new SKCanvas(target))
                {
                    canvas.Clear(SKColors.Transparent);
                    using (SKImage image = SKImage.FromBitmap(source))
                    {
                        canvas.DrawImage(image, new SKRect(0f, 0f, size, size),
                            new SKSamplingOptions(SKCubicResampler.Mitchell), null);
                    }
                    canvas.Flush();
                    using (SKImage result = SKImage.FromBitmap(target))
                    using (SKData data = result.Encode(SKEncodedImageFormat.Png, 100))
                    {
                        return data != null ? data.ToArray() : null;
                    }
                }
            }
        }

        // ------------------------------------------------------------------ keepalive & invites

        private void RunKeepaliveCheck(int gen)
        {
            // The token is captured on the calling thread. Alive is checked before and after the
            // network call, so a reply arriving after the session ended is dropped.
            AuthState s = Live;
            if (s == null || string.IsNullOrEmpty(s.Token))
                return;
            string token = s.Token;
            _bg(() =>
            {
                try
                {
                    if (!Alive(gen))
                        return;
                    ApiResponse resp = AuthClient.Me(token);
                    if (!Alive(gen))
                        return;
                    // A transport error leaves the session alone, and the next interval simply
                    // tries again.
                    if (resp.TransportError)
                    {
                        Log("AUTH KEEPALIVE: transport error");
                        return;
                    }
                    if (resp.Ok)
                        return;
                    string code = resp.Code ?? "";
                    // Account deleted, expired session and revoked current session each emit
                    // telemetry and post SignOut. SignOut runs only if the same generation is
                    // still alive on the UI thread.
                    if (AuthClient.IsAccountDeletedResponse(resp))
                    {
                        Log("AUTH KEEPALIVE: ACCOUNT_DELETED esplicito -> clear");
                        try { TelemetryClient.Emit("auth_session_revoked", "info", "ACCOUNT_DELETED", null); }
                        catch { }
                        _post(() =>
                        {
                            if (Alive(gen))
                                SignOut("keepalive ACCOUNT_DELETED");
                        });
                        return;
                    }
                    if (code == "ERR_SESSION_EXPIRED")
                    {
                        Log("AUTH KEEPALIVE: ERR_SESSION_EXPIRED esplicito -> clear");
                        try { TelemetryClient.Emit("auth_session_revoked", "info", code, null); }
                        catch { }
                        _post(() =>
                        {
                            if (Alive(gen))
                                SignOut("keepalive " + code);
                        });
                        return;
                    }
                    if (code == "SESSION_REVOKED_CURRENT")
                    {
                        Log("AUTH KEEPALIVE: SESSION_REVOKED_CURRENT esplicito -> clear");
                        try { TelemetryClient.Emit("auth_session_revoked", "info", "SESSION_REVOKED_CURRENT", null); }
                        catch { }
                        _post(() =>
                        {
                            if (Alive(gen))
                                SignOut("keepalive SESSION_REVOKED_CURRENT");
                        });
                        return;
                    }
                    // These codes are only logged and reported to telemetry. The local session
                    // stays signed in, and the next tick asks again.
                    if (code == "ERR_SESSION_REVOKED" || code == "ERR_UNAUTHORIZED")
                    {
                        Log("AUTH KEEPALIVE: " + code + " generic - NO local clear (multi-session safe). Retry at next tick.");
                        try { TelemetryClient.Emit("auth_keepalive_generic_revoke_observed", "warn", code, null); }
                        catch { }
                        return;
                    }
                    Log("AUTH KEEPALIVE: errore non invalidante " + code);
                }
                catch (Exception ex)
                {
                    Log("AUTH KEEPALIVE: exception " + ex.GetType().Name);
                }
            });
        }

        /// <summary>
        /// Diff example: known [A,B] and polled [B,A] — same count and no new ids, but index 0
        /// differs, so the list is replaced and listeners are told. Polled [A,B,C] adds C as fresh,
        /// and a toast follows only when this is not the first poll of the session.
        /// </summary>
        private void CheckPendingInvites(int gen)
        {
            AuthState s = Live;
            if (s == null || string.IsNullOrEmpty(s.Token))
                return;
            string token = s.Token;
            _bg(() =>
            {
                try
                {
                    if (!Alive(gen))
                        return;
                    ApiResponse resp = AuthClient.InviteList(token);
                    if (!Alive(gen))
                        return;
                    if (resp == null || !resp.Ok)
                        return;
                    List<ShellInvite> list = CoreShellBridge.ParseInvitesIncoming(resp.RawBody) ?? new List<ShellInvite>();
                    bool changed, seeded;
                    var fresh = new List<ShellInvite>();
                    lock (_lk)
                    {
                        // Only the generation is compared here. A teardown after the Alive check
                        // above still stops the update.
                        if (gen != _gen)
                            return;
                        seeded = _inviteInboxSeeded;
                        var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (ShellInvite invite in _pendingInvites)
                        {
                            if (invite != null && invite.InviteId != null)
                                known.Add(invite.InviteId);
                        }
                        foreach (ShellInvite invite in list)
                        {
                            if (invite != null && invite.InviteId != null && !known.Contains(invite.InviteId))
                                fresh.Add(invite);
                        }
                        changed = _pendingInvites.Count != list.Count || fresh.Count > 0;
                        if (!changed)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                if (i >= _pendingInvites.Count || _pendingInvites[i].InviteId != list[i].InviteId)
                                {
                                    changed = true;
                                    break;
                                }
                            }
                        }
                        if (changed)
                            _pendingInvites = new List<ShellInvite>(list);
                        // The first poll of a session always publishes, even with no change, so
                        // the inbox is filled once.
                        if (changed || !seeded)
                            ShellBackgroundSignals.PublishInvites(_user, list);
                        _inviteInboxSeeded = true;
                    }
                    if (changed)
                    {
                        Log("INVITE_INBOX_UPDATED count=" + list.Count + " new=" + fresh.Count);
                        _post(() =>
                        {
                            if (Alive(gen))
                                ShellBackgroundSignals.RaiseInvitesChanged();
                        });
                    }
                    // The first poll only seeds the inbox and never toasts. One fresh invite names
                    // its inviter and site, and several give a count.
                    if (seeded && fresh.Count > 0)
                    {
                        ShellInvite first = fresh[0];
                        string inviter = string.IsNullOrEmpty(first.InviterName) ? "Someone" : first.InviterName;
                        string msg = fresh.Count == 1
                            ? inviter + " invited you to manage \"" + first.SiteName + "\""
                            : fresh.Count + " new project invitations received";
                        _post(() =>
                        {
                            if (!Alive(gen))
                                return;
                            INotifier notifier = Notifier();
                            if (notifier == null)
                                return;
                            string nonce = AppToastLaunch.NewNonce();
                            Action clicked = () =>
                            {
                                if (!AppToastLaunch.Claim(nonce))
                                    return;
                                _post(() =>
                                {
                                    var handler = InviteNoticeClicked;
                                    if (handler != null)
                                    {
                                        try { handler(); }
                                        catch { }
                                    }
                                });
                            };
                            try
                            {
                                notifier.Show("New invitation", msg, AppToastLaunch.UrlProjects(nonce), clicked);
                            }
                            catch (Exception ex)
                            {
                                Log("INVITE_NOTICE_ERR " + ex.GetType().Name);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log("INVITE_LIST_FAIL ex=" + ex.GetType().Name);
                }
            });
        }

        // ------------------------------------------------------------------ hydration

        private void RunCloudHydration(int gen, string trigger)
        {
            lock (_hydrateLock)
            {
                try
                {
                    AuthState s = Live;
                    if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.Token) || string.IsNullOrEmpty(s.UserId))
                    {
                        Log("LANE9_2 hydration skipped (no auth) trigger=" + trigger);
                        return;
                    }
                    string uid = s.UserId;
                    string token = s.Token;
                    string ws = Ws;
                    CloudProjectRegistryHydrator.HydrateReport rpt;
                    if (!HydrateGuarded(gen, uid, token, ws, trigger, out rpt))
                        return;
                    if (rpt != null && rpt.CloudReachable)
                    {
                        if (rpt.CloudRegistryVersion > _lastSeenRegistryVersion)
                            _lastSeenRegistryVersion = rpt.CloudRegistryVersion;
                        if (rpt.ServerActiveCount > 0)
                            _lastServerActiveCount = rpt.ServerActiveCount;
                        CloudEmptyDetect(gen, rpt, uid, trigger);
                        bool empty = rpt.CloudActiveCount == 0;
                        _post(() =>
                        {
                            if (!Alive(gen))
                                return;
                            _explicitEmptyProjectsAllowed = empty;
                            ShellBackgroundSignals.RaiseRegistryChanged();
                            Log("LANE9_2 HYDRATE_UI_REBUILT trigger=" + trigger + " cloud_v=" + rpt.CloudRegistryVersion
                                + " seeded=" + rpt.SeededFromCloud + " restored=" + rpt.RestoredFromPendingDelete
                                + " elapsed_ms=" + rpt.ElapsedMs);
                        });
                        if (rpt.ServerActiveCount > rpt.ParsedActiveCount)
                        {
                            Log("LANE9_2 HYDRATE_UNDERCOUNT server=" + rpt.ServerActiveCount + " parsed=" + rpt.ParsedActiveCount
                                + " trigger=" + trigger + " -> retry full hydration");
                            ScheduleHydrationRetry(gen, trigger, "undercount");
                        }
                        else
                        {
                            lock (_lk) { _hydrateRetry = 0; }
                        }
                    }
                    else
                    {
                        Log("LANE9_2 HYDRATE_CLOUD_UNREACHABLE trigger=" + trigger + " - using local cache fallback");
                        _post(() =>
                        {
                            if (Alive(gen))
                                ShellBackgroundSignals.RaiseRegistryChanged();
                        });
                        // An unreachable cloud still raises a registry change, so the UI redraws
                        // from the local cache while the retry waits.
                        ScheduleHydrationRetry(gen, trigger, "unreachable");
                    }
                }
                catch (Exception ex)
                {
                    Log("LANE9_2 RunCloudHydration EX trigger=" + trigger + " ex=" + ex.GetType().Name);
                }
            }
        }

        /// <summary>
        /// The uid sits in the thread-static for the duration of the hydrator call, so a membership
        /// hook running on this thread can tell whose hydration it is. The earlier value is
        /// restored afterwards. A report for a session that ended meanwhile is discarded, and roles
        /// are cleared if core now holds another user.
        /// </summary>
        private bool HydrateGuarded(int gen, string uid, string tok, string ws, string trigger,
            out CloudProjectRegistryHydrator.HydrateReport rpt)
        {
            rpt = null;
            lock (_hydrateLock)
            {
                if (!Alive(gen))
                    return false;
                string previous = _hydratingUid;
                _hydratingUid = uid ?? "";
                try
                {
                    rpt = CloudProjectRegistryHydrator.HydrateOnBoot(uid, tok, ws, trigger, null, null);
                }
                finally
                {
                    _hydratingUid = previous;
                }
                if (Alive(gen))
                    return true;
                if (!string.Equals(CoreBoot.UserId, uid, StringComparison.Ordinal))
                {
                    try { CoreShellBridge.ClearRoles(); }
                    catch { }
                    Log("SHELL_BG hydration of a closed session discarded (roles cleared) trigger=" + trigger);
                }
                rpt = null;
                return false;
            }
        }

        /// <summary>
        /// Trace: the first failure waits 8000 ms (attempt 1/4), then 20000, 45000 and 90000. A
        /// fifth failure in the same generation only logs exhaustion. A retry's trigger reads like
        /// "hydrate_retry2_unreachable".
        /// </summary>
        private void ScheduleHydrationRetry(int gen, string trigger, string reason)
        {
            int delay, attempt;
            lock (_lk)
            {
                if (_hydrateRetry >= HydrateRetryDelaysMs.Length)
                {
                    Log("LANE9_2 HYDRATE_RETRY_EXHAUSTED reason=" + reason + " - will retry on next boot/login");
                    return;
                }
                delay = HydrateRetryDelaysMs[_hydrateRetry];
                attempt = ++_hydrateRetry;
            }
            Log("LANE9_2 HYDRATE_RETRY_SCHEDULED attempt=" + attempt + "/" + HydrateRetryDelaysMs.Length
                + " delay_ms=" + delay + " reason=" + reason + " trigger=" + trigger);
            OnceAfter(gen, TimeSpan.FromMilliseconds(delay),
                () => _bg(() => RunCloudHydration(gen, "hydrate_retry" + attempt + "_" + reason)));
        }

        /// <summary>
        /// A hook call made during another user's hydration is skipped. Otherwise secrets are
        /// purged, connections synced, membership invalidated and revoked projects wiped, each step
        /// caught on its own so later steps still run.
        /// </summary>
        private void OnServerMembershipApplied(CloudProjectRegistryHydrator.HydrateReport rpt)
        {
            int gen;
            lock (_lk)
            {
                if (!_started || !_active)
                    return;
                gen = _gen;
            }
            string hydrating = _hydratingUid;
            if (hydrating != null && !string.Equals(hydrating, CoreBoot.UserId, StringComparison.Ordinal))
            {
                Log("SHELL_BG membership hook of a closed session skipped");
                return;
            }
            if (!Alive(gen))
                return;
            try { PurgeLocalSecrets(gen, "hydrate"); }
            catch (Exception ex) { Log("SHELL_BG purge err " + ex.GetType().Name); }
            try { ConnectionsSyncAll(gen, "hydrate"); }
            catch (Exception ex) { Log("SHELL_BG connections err " + ex.GetType().Name); }
            ShellMembership.InvalidateMembership();
            try { WipeRevokedProjectKnowledge(gen); }
            catch (Exception ex) { Log("SHELL_BG revoked wipe err " + ex.GetType().Name); }
        }

        /// <summary>
        /// Both vault reconcile passes run only while a token exists and the generation is alive,
        /// and any reconciled entry raises a registry change. The purge then runs under ConfigLock
        /// and saves only when it changed something. PauseMs is clamped so a negative VaultPause
        /// becomes 0.
        /// </summary>
        private void PurgeLocalSecrets(int gen, string why)
        {
            AuthState s = Live;
            string token = s != null ? s.Token : null;
            var host = new ShellMembership.VaultHost
            {
                Cfg = CoreBoot.Config,
                CfgLock = CoreBoot.ConfigLock,
                Save = () => ShellBackgroundSignals.SaveConfig("vault_" + why),
                LiveUserId = () => CoreBoot.UserId,
                PauseMs = (int)Math.Max(0d, _o.VaultPause.TotalMilliseconds),
                Alive = () => this.Alive(gen)
            };
            if (host.Cfg == null)
                return;
            int reconciled = 0;
            if (!string.IsNullOrEmpty(token) && Alive(gen))
                reconciled += ShellMembership.VaultReconcilePending(token, host);
            if (!string.IsNullOrEmpty(token) && Alive(gen))
                reconciled += ShellMembership.VaultReconcileMysqlPending(token, host);
            if (reconciled > 0)
            {
                _post(() =>
                {
                    if (Alive(gen))
                        ShellBackgroundSignals.RaiseRegistryChanged();
                });
            }
            ShellMembership.PurgeResult result;
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null)
                    return;
                result = ShellMembership.Purge(cfg, CoreBoot.ConfigFile ?? Path.Combine(AppPaths.BaseDir, "config.txt"),
                    AppPaths.BaseDir, why);
            }
            if (result == null || !result.Changed)
                return;
            try { ShellBackgroundSignals.SaveConfig("purge_" + why); }
            catch { }
            ShellMembership.LogPurge(why, result);
        }

        /// <summary>
        /// Skips when no entry is legacy, connections are already known, and the last plan was
        /// under 10 minutes ago. The plan is built under ConfigLock, the network work runs on the
        /// background queue, and the busy flag lets only one sync run.
        /// </summary>
        private void ConnectionsSyncAll(int gen, string why)
        {
            AuthState s = Live;
            string bearer = s != null ? s.Token : null;
            string uid = s == null ? "" : (s.UserId ?? "");
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(uid) || !Alive(gen))
                return;
            List<ShellMembership.ConnSync> items;
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null)
                    return;
                if (!ShellMembership.AnyLegacy(cfg) && ShellMembership.ConnectionsKnown > 0
                    && (_clock.UtcNow - _connSyncLastUtc).TotalMinutes < 10d)
                    return;
                if (Interlocked.Exchange(ref _connSyncBusy, 1) == 1)
                    return;
                // The timestamp is taken when planning, so a sync that later fails still counts
                // toward the 10-minute window.
                _connSyncLastUtc = _clock.UtcNow;
                items = ShellMembership.ConnectionsPlan(cfg);
            }
            string cfgFile = CoreBoot.ConfigFile ?? Path.Combine(AppPaths.BaseDir, "config.txt");
            string baseDir = AppPaths.BaseDir;
            _bg(() =>
            {
                try
                {
                    if (!Alive(gen))
                    {
                        Interlocked.Exchange(ref _connSyncBusy, 0);
                        return;
                    }
                    ShellMembership.ConnectionsNetwork(bearer, uid, cfgFile, baseDir, items, () => Alive(gen));
                    FinishConnectionsSync(gen, why, uid, items, cfgFile, baseDir);
                }
                catch
                {
                    Interlocked.Exchange(ref _connSyncBusy, 0);
                }
            });
        }

        /// <summary>
        /// The result is applied only if this generation is alive and core still holds the same
        /// user. Confirmed connections are pushed to the server, and the busy flag is always
        /// released.
        /// </summary>
        private void FinishConnectionsSync(int gen, string why, string uid, List<ShellMembership.ConnSync> items,
            string cfgFile, string baseDir)
        {
            try
            {
                if (!Alive(gen) || !string.Equals(CoreBoot.UserId, uid, StringComparison.Ordinal))
                    return;
                ShellMembership.ConnFinish finish;
                lock (CoreBoot.ConfigLock)
                {
                    finish = ShellMembership.ConnectionsFinish(CoreBoot.Config, () => CoreBoot.SaveConfigLocal(),
                        cfgFile, baseDir, uid, why, items);
                }
                if (finish != null && finish.Confirmed != null && finish.Confirmed.Count > 0 && Alive(gen))
                    SaveConfigToServer("connections_" + why);
            }
            catch (Exception ex)
            {
                Log("CONNECTIONS_SYNC_ERR " + ex.GetType().Name);
            }
            finally
            {
                Interlocked.Exchange(ref _connSyncBusy, 0);
            }
        }

        /// <summary>
        /// Candidates are collected under ConfigLock from a copy of Sites. The actual wipes run
        /// after the lock is released, and each name goes through _revokedWiped so it is wiped only
        /// once.
        /// </summary>
        private void WipeRevokedProjectKnowledge(int gen)
        {
            var gone = new List<KeyValuePair<string, SC>>();
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null || !Alive(gen))
                    return;
                foreach (KeyValuePair<string, SC> site in new List<KeyValuePair<string, SC>>(cfg.Sites))
                {
                    if (!ShellMembership.IsNonMember(site.Key))
                        continue;
                    lock (_revokedWiped)
                    {
                        if (!_revokedWiped.Add(site.Key))
                            continue;
                    }
                    gone.Add(site);
                }
            }
            foreach (KeyValuePair<string, SC> site in gone)
                ShellMembership.WipeRevokedProjectKnowledge(site.Key, site.Value);
        }

        /// <summary>
        /// Acts only when cloud and parsed active counts are both 0 and local sites exist, not
        /// counting the sites the server says the user is no longer a member of
        /// (ShellMembership.IsNonMember), which stay in the config on purpose. It only logs and
        /// asks, hiding nothing. The log uses the first 12 characters of a longer uid.
        /// </summary>
        private void CloudEmptyDetect(int gen, CloudProjectRegistryHydrator.HydrateReport rpt, string uid, string trigger)
        {
            if (rpt.CloudActiveCount != 0 || rpt.ParsedActiveCount != 0)
                return;
            int localSites;
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null || !Alive(gen))
                    return;
                localSites = cfg.Sites.Keys.Count(site => !ShellMembership.IsNonMember(site));
                if (localSites == 0)
                    return;
            }
            string userShort = uid.Length > 12 ? uid.Substring(0, 12) : uid;
            bool ask;
            lock (_lk)
            {
                ask = _cloudEmptyGen != gen;
                _cloudEmptyGen = gen;
            }
            Log("CLOUD_EMPTY user_short=" + userShort + " registry_version=" + rpt.CloudRegistryVersion
                + " local_sites=" + localSites + " trigger=" + trigger + " -> NOT hidden (hiding waits for the LE)"
                + (ask ? " -> ask to import" : " (already asked in this sign-in)"));
            if (!ask)
                return;
            int count = localSites;
            int version = rpt.CloudRegistryVersion;
            _post(() =>
            {
                if (!Alive(gen))
                    return;
                var handler = CloudEmptyDetected;
                if (handler != null)
                {
                    try { handler(count, version); }
                    catch { }
                }
            });
        }

        // ------------------------------------------------------------------ import

        public bool ImportLocalProjects(int forGeneration = -1)
        {
            int gen;
            lock (_lk)
            {
                if (!_active || _importing)
                    return false;
                if (forGeneration >= 0 && forGeneration != _gen)
                {
                    Log("PROJECTS_IMPORT refused: the sign-in that asked is over");
                    return false;
                }
                gen = _gen;
            }
            AuthState s = Live;
            if (!Alive(gen) || s == null)
                return false;
            string token = s.Token ?? "";
            var sites = new List<KeyValuePair<string, string[]>>();
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null)
                    return false;
                foreach (KeyValuePair<string, SC> site in cfg.Sites)
                {
                    if (string.IsNullOrEmpty(site.Key))
                        continue;
                    SC sc = site.Value;
                    // Sites are copied under ConfigLock, so the worker never touches live config.
                    // Missing values take "", "FTP" and "/" as their defaults.
                    sites.Add(new KeyValuePair<string, string[]>(site.Key, new string[]
                    {
                        sc == null ? "" : (sc.Ho ?? ""),
                        sc == null ? "FTP" : (sc.Pr ?? "FTP"),
                        sc == null ? "/" : (sc.Ro ?? "/")
                    }));
                }
            }
            if (sites.Count == 0)
                return false;
            // _importing is checked again because the first check released the lock. Two callers
            // racing past it cannot both start a worker.
            lock (_lk)
            {
                if (_importing)
                    return false;
                _importing = true;
            }
            string ws = Ws;
            try
            {
                SnLog.Emit("auth", "projects_import_confirmed", EventClass.Decided, EventLevel.Info, null, null,
                    "user_confirmed", null, 0L, new Dictionary<string, object> { { "count", sites.Count } });
            }
            catch { }
            Log("PROJECTS_IMPORT confirmed count=" + sites.Count + " (local list, nothing hidden)");
            _bg(() =>
            {
                try
                {
                    var res = new ShellImportResult { Requested = sites.Count };
                    bool ended = false;
                    // Each site is added in turn. An OK reply counts as sent, HTTP 410 as refused,
                    // and anything else or an exception as failed. If the session ends mid-loop,
                    // one failure is counted and the loop stops.
                    foreach (KeyValuePair<string, string[]> site in sites)
                    {
                        if (!Alive(gen))
                        {
                            res.Failed++;
                            ended = true;
                            break;
                        }
                        try
                        {
                            ApiResponse added = AuthClient.ProjectsAdd(token, site.Key,
                                CoreShellBridge.ProjectRefForAccount(site.Key, null), site.Key,
                                site.Value[0], site.Value[1], site.Value[2], ws);
                            if (added != null && added.Ok)
                                res.SentOk++;
                            else if (added != null && added.HttpStatus == 410)
                                res.RefusedTombstoned++;
                            else
                                res.Failed++;
                        }
                        catch
                        {
                            res.Failed++;
                        }
                        // The pause sleeps on the worker thread between add requests.
                        if (_o.ImportPause > TimeSpan.Zero)
                            Thread.Sleep(_o.ImportPause);
                    }
                    // The read-back runs only when the loop finished and the session lives. It
                    // records the server's active_count and which requested sites now list as
                    // active members.
                    if (!ended && Alive(gen))
                    {
                        try
                        {
                            ApiResponse listed = AuthClient.ProjectsList(token);
                            if (listed != null && listed.Ok)
                            {
                                res.ServerActive = listed.DataInt("active_count");
                                foreach (KeyValuePair<string, string[]> site in sites)
                                {
                                    if (CoreShellBridge.ListsAsActiveMember(site.Key))
                                        res.Listed.Add(site.Key);
                                }
                            }
                        }
                        catch { }
                    }
                    try
                    {
                        SnLog.Emit("auth", "projects_import_result",
                            res.Listed.Count > 0 ? EventClass.Verified : EventClass.Observed, EventLevel.Info, null, null,
                            "import_read_back", null, 0L, new Dictionary<string, object>
                            {
                                { "requested", res.Requested },
                                { "sent_ok", res.SentOk },
                                { "refused_tombstoned", res.RefusedTombstoned },
                                { "failed", res.Failed },
                                { "listed_after_read_back", res.Listed.Count },
                                { "server_active_count", res.ServerActive }
                            });
                    }
                    catch { }
                    Log("PROJECTS_IMPORT result requested=" + res.Requested + " sent_ok=" + res.SentOk
                        + " refused=" + res.RefusedTombstoned + " failed=" + res.Failed
                        + " listed=" + res.Listed.Count + " server_active=" + res.ServerActive
                        + (ended ? " (session ended)" : ""));
                    lock (_lk) { _importing = false; }
                    if (!Alive(gen))
                        return;
                    _post(() =>
                    {
                        if (!Alive(gen))
                            return;
                        var handler = ImportCompleted;
                        if (handler != null)
                        {
                            try { handler(res); }
                            catch { }
                        }
                    });
                    // Hydration after the import refreshes the local registry with the projects
                    // just added.
                    RunCloudHydration(gen, "import_read_back");
                }
                catch (Exception ex)
                {
                    Log("PROJECTS_IMPORT worker err " + ex.GetType().Name);
                }
                finally
                {
                    lock (_lk) { _importing = false; }
                }
            });
            return true;
        }

        public void NoteImportDeclined(int localCount)
        {
            try
            {
                SnLog.Emit("auth", "projects_import_declined", EventClass.Decided, EventLevel.Info, null, null,
                    "user_declined", null, 0L, new Dictionary<string, object> { { "hidden_count", localCount } });
            }
            catch { }
            Log("PROJECTS_IMPORT declined local_sites=" + localCount);
        }

        // ------------------------------------------------------------------ registry

        private void ReconcileProjectVisibilityIfShort(int gen, string trigger)
        {
            // Needs a known server count above 0 and the explicit-empty flag off. Example: server
            // 7, visible 4 starts a forced hydration. After 5 such attempts without reaching 7,
            // further attempts stop until visible catches up or a new sign-in resets the streak.
            try
            {
                AuthState s = Live;
                if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.UserId))
                    return;
                int serverActive = _lastServerActiveCount;
                if (serverActive <= 0)
                    return;
                if (_explicitEmptyProjectsAllowed)
                    return;
                int visible;
                try { visible = ProjectRegistryStore.GetVisibleProjects(s.UserId).Count; }
                catch { return; }
                if (visible >= serverActive)
                {
                    lock (_lk) { _reconcileFailStreak = 0; }
                    return;
                }
                // Only one forced hydration at a time. The flag is cleared when that background
                // hydration returns, and also if anything here throws.
                if (_reconcileInFlight)
                    return;
                lock (_lk)
                {
                    if (_reconcileFailStreak >= 5)
                        return;
                    _reconcileFailStreak++;
                }
                _reconcileInFlight = true;
                Log("LANE9_2 VISIBILITY_RECONCILE trigger=" + trigger + " local_visible=" + visible
                    + " < server_active=" + serverActive + " -> force re-hydration (no re-login)");
                _bg(() =>
                {
                    try
                    {
                        RunCloudHydration(gen, "visibility_self_heal:" + trigger);
                    }
                    catch { }
                    finally
                    {
                        _reconcileInFlight = false;
                    }
                });
            }
            catch
            {
                _reconcileInFlight = false;
            }
        }

        /// <summary>
        /// Recovery gets the last seen version and a callback that only raises it while this
        /// generation lives. When it asks for a UI rebuild, the UI thread clears the explicit-empty
        /// flag and raises a registry change.
        /// </summary>
        private void RunStartupRecoveryIfNeeded(int gen, string trigger)
        {
            AuthState s = Live;
            if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.Token) || string.IsNullOrEmpty(s.UserId))
            {
                Log("LANE9_1 startup recovery skipped (no auth) trigger=" + trigger);
                return;
            }
            StartupRecoveryFromStuckState.RecoveryReport report = StartupRecoveryFromStuckState.Run(
                s.UserId, s.Token, Ws, _lastSeenRegistryVersion, newVer =>
                {
                    if (Alive(gen) && newVer > _lastSeenRegistryVersion)
                        _lastSeenRegistryVersion = newVer;
                });
            if (report != null && report.UiRebuildSignaled)
            {
                _post(() =>
                {
                    if (!Alive(gen))
                        return;
                    _explicitEmptyProjectsAllowed = false;
                    ShellBackgroundSignals.RaiseRegistryChanged();
                    Log("LANE9_1 STARTUP_RECOVERY: UI rebuild forced trigger=" + trigger);
                });
                return;
            }
            Log("LANE9_1 startup recovery: no action (stuck=" + (report != null && report.DetectedStuckState)
                + " cloud=" + (report != null && report.CloudReachable) + ") trigger=" + trigger);
        }

        /// <summary>
        /// The config request runs on the caller's thread. Every caller here is already on the
        /// background queue.
        /// </summary>
        private void LoadRemoteConfig(int gen)
        {
            AuthState s = Live;
            if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.Token))
                return;
            ApiResponse resp = AuthClient.LoadConfig(s.Token);
            if (!Alive(gen))
                return;
            ApplyRemoteConfig(gen, resp, s.UserId);
        }

        /// <summary>
        /// Any failure before the config lock leaves cfg.Sites untouched: a non-OK reply, no
        /// "sites" key, no opening brace after it, or an empty extracted block.
        /// </summary>
        private void ApplyRemoteConfig(int gen, ApiResponse resp, string userId)
        {
            if (resp == null)
                return;
            if (!resp.Ok || resp.TransportError)
            {
                Log("CONFIG-SYNC LANE7: response NOT OK or transport err - preserve LastKnownGoodRegistry, no cfg.Sites mutation");
                return;
            }
            string body = resp.RawBody ?? "";
            int key = body.IndexOf("\"sites\"", StringComparison.Ordinal);
            if (key < 0)
            {
                Log("CONFIG-SYNC LANE7: raw body missing \"sites\" - preserve LastKnownGoodRegistry, no cfg.Sites mutation");
                return;
            }
            // Searching from key + 7 skips the seven characters of the quoted key, so the brace
            // found is the one opening its value.
            int open = body.IndexOf("{", key + 7, StringComparison.Ordinal);
            if (open < 0)
            {
                Log("CONFIG-SYNC LANE7: sites block open-brace missing - preserve LastKnownGoodRegistry");
                return;
            }
            string block = SJ.ExtractBlock(body, open);
            if (string.IsNullOrEmpty(block))
            {
                Log("CONFIG-SYNC LANE7: sites block empty extract - preserve LastKnownGoodRegistry");
                return;
            }
            Dictionary<string, SC> remote = SJ.ParseSitesBlock(block);
            int version = 0;
            try { version = resp.DataInt("registry_version"); }
            catch { }
            var added = new List<string>();
            bool changed = false;
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || !Alive(gen))
                    return;
                if (cfg.Sites == null)
                    cfg.Sites = new Dictionary<string, SC>();
                int previous = cfg.Sites.Count;
                int received = remote != null ? remote.Count : 0;
                bool hasUser = false;
                try
                {
                    hasUser = !string.IsNullOrEmpty(resp.DataString("user_id")) || !string.IsNullOrEmpty(userId);
                }
                catch { }
                // Validation compares the received version with the last seen one. A reply with 0
                // sites while local has some counts as suspiciously empty. Both cases leave the
                // config as it is.
                LastKnownGoodRegistry.ValidationResult check =
                    LastKnownGoodRegistry.Validate(version, _lastSeenRegistryVersion, received, hasUser, true);
                if (!check.IsValid)
                {
                    Log("CONFIG-SYNC LANE7: LKG validation FAIL reason=" + check.Reason + " - preserve cfg.Sites, no mutation");
                    return;
                }
                if (LastKnownGoodRegistry.IsSuspiciouslyEmpty(received, previous))
                {
                    Log("CONFIG-SYNC LANE7: suspiciously empty response (received=0 vs previous=" + previous
                        + ") - preserve cfg.Sites, no mutation");
                    return;
                }
                if (version > 0)
                    _lastSeenRegistryVersion = version;
                // A version above 0 is adopted before the empty check, so a valid empty reply
                // still updates the known version.
                if (remote == null || remote.Count == 0)
                {
                    Log("CONFIG-SYNC: server ha 0 siti e neanche locale aveva siti - apply no-op preservato");
                    return;
                }
                string baseDir = AppPaths.BaseDir;
                foreach (KeyValuePair<string, SC> site in remote)
                {
                    if (!string.IsNullOrEmpty(userId))
                    {
                        try
                        {
                            // A site that is tombstoned locally is skipped even when the server
                            // lists it as active.
                            if (ProjectRegistryStore.IsTombstoned(userId, site.Key))
                            {
                                Log("LANE8 REMOTE_ACTIVE_IGNORED_LOCAL_TOMBSTONE site=" + site.Key
                                    + " (sticky tombstone wins over remote active in stale response)");
                                continue;
                            }
                        }
                        catch { }
                    }
                    SC local;
                    if (cfg.Sites.TryGetValue(site.Key, out local) && local != null)
                    {
                        // Existing entries keep their local folder and other fields, and only the
                        // eight server-side values are copied over.
                        local.Ho = site.Value.Ho;
                        local.Po = site.Value.Po;
                        local.Us = site.Value.Us;
                        local.Ro = site.Value.Ro;
                        local.SL = site.Value.SL;
                        local.SS = site.Value.SS;
                        local.Pr = site.Value.Pr;
                        local.En = site.Value.En;
                        changed = true;
                    }
                    else
                    {
                        SC fresh = site.Value;
                        // New sites get a folder under BaseDir/projects named after the site. A
                        // failure creating it is ignored, and the site is still added.
                        fresh.Fo = Path.Combine(baseDir, "projects", site.Key);
                        try
                        {
                            if (!Directory.Exists(fresh.Fo))
                                Directory.CreateDirectory(fresh.Fo);
                        }
                        catch { }
                        cfg.Sites[site.Key] = fresh;
                        changed = true;
                        added.Add(site.Key);
                        Log("CONFIG-SYNC LANE7: nuovo sito dal server -> " + site.Key
                            + " (favicon+project.json fetching in background)");
                    }
                }
            }
            // Metadata for each new site is fetched on the background queue, outside the config
            // lock, through the injected promote delegate or the default store call.
            foreach (string name in added)
            {
                string site = name;
                _bg(() =>
                {
                    if (!Alive(gen))
                        return;
                    try
                    {
                        Func<string, string, bool> promote = _o.PromoteMetadata
                            ?? ((dir, sname) => ProjectMetadataStore.PromoteToProjectMetadata(dir, sname, sname, 5000));
                        bool ok = promote(AppPaths.BaseDir, site);
                        Log("A14 favicon fetch site=" + site + " ok=" + ok);
                    }
                    catch (Exception ex)
                    {
                        Log("A14 favicon fetch err site=" + site + " ex=" + ex.GetType().Name);
                    }
                });
            }
            // The local config is saved only when a site was updated or added.
            if (changed)
            {
                try { CoreBoot.SaveConfigLocal(); }
                catch { }
                Log("CONFIG-SYNC: config locale aggiornata con " + remote.Count + " siti dal server");
                Log("LANE9_3 LRC_FINAL_DECOMMISSION: cfg.txt salvato (credentials only), NO Rebuild() call, NO visibility mutation");
            }
        }

        private void DrainPendingTombstoneQueue(int gen)
        {
            try
            {
                AuthState s = Live;
                if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.Token))
                    return;
                string token = s.Token;
                int lastSeen = _lastSeenRegistryVersion;
                string ownerUid = s.UserId ?? "";
                // An entry is sent only while the local store still marks its site pending_delete
                // for this user. An empty owner id or a lookup error leaves it unsent.
                Func<PendingTombstoneQueue.Entry, bool> stillPending = entry =>
                {
                    try
                    {
                        return ownerUid != "" && ProjectRegistryStore.StatusOf(ownerUid, entry.SiteName) == "pending_delete";
                    }
                    catch
                    {
                        return false;
                    }
                };
                // Each entry tries the primary delete first and the legacy endpoint on failure. A
                // success takes the returned registry_version into the local lastSeen, so later
                // entries in the same drain send the newer value.
                int drained = PendingTombstoneQueue.Drain((PendingTombstoneQueue.Entry entry, out string err) =>
                {
                    err = "";
                    try
                    {
                        if (!Alive(gen))
                        {
                            // When the session is gone, RetryAttempts is lowered by one and the
                            // entry reported as failed with an empty error.
                            entry.RetryAttempts = entry.RetryAttempts - 1;
                            err = "";
                            return false;
                        }
                        if (string.IsNullOrEmpty(entry.SiteName))
                        {
                            err = "empty_site_name_in_queue_entry";
                            return false;
                        }
                        string projectRef = CoreShellBridge.ProjectRefForAccount(entry.SiteName, entry.ProjectId);
                        ApiResponse resp = AuthClient.ProjectsDelete(token, entry.SiteName, projectRef,
                            entry.DeletedByWorkstation ?? "");
                        if (resp == null || !resp.Ok)
                        {
                            Log("LANE9_1 DRAIN_FALLBACK_LEGACY site=" + entry.SiteName
                                + " reason=primary_endpoint_failed code=" + (resp == null ? "(null)" : (resp.Code ?? "")));
                            resp = AuthClient.DeleteProjectConfig(token, entry.SiteName, projectRef,
                                entry.DeletedAtUtc ?? "", entry.DeletedByWorkstation ?? "", lastSeen);
                        }
                        if (resp != null && resp.Ok)
                        {
                            try
                            {
                                int v = resp.DataInt("registry_version");
                                if (v > 0)
                                    lastSeen = v;
                            }
                            catch { }
                            try
                            {
                                if (!string.IsNullOrEmpty(ownerUid))
                                {
                                    int v = resp.DataInt("registry_version");
                                    ProjectRegistryStore.MarkDeleted(ownerUid, entry.SiteName, v);
                                    Log("LANE9 DRAIN: pending_delete -> deleted site=" + entry.SiteName
                                        + " new_registry_version=" + v);
                                }
                            }
                            catch { }
                            return true;
                        }
                        err = resp == null ? "null_response" : (resp.Code ?? "");
                        // A stale-registry rejection adopts the server's version, so the next
                        // entry or the next drain sends a current value.
                        if ((resp != null && (resp.RawBody ?? "").IndexOf("STALE_PROJECT_REGISTRY", StringComparison.Ordinal) >= 0)
                            || err.IndexOf("STALE_PROJECT_REGISTRY", StringComparison.Ordinal) >= 0)
                        {
                            try
                            {
                                int v = resp.DataInt("server_registry_version");
                                if (v > 0)
                                    lastSeen = v;
                            }
                            catch { }
                        }
                        return false;
                    }
                    catch (Exception ex)
                    {
                        err = ex.GetType().Name + ":" + ex.Message;
                        return false;
                    }
                }, ownerUid, stillPending);
                // The field gets the drain's final version only when something was drained and the
                // generation still lives.
                if (drained > 0 && Alive(gen))
                {
                    _lastSeenRegistryVersion = lastSeen;
                    Log("PROJECT_TOMBSTONE_DRAIN site_count=" + drained + " new_registry_version=" + lastSeen
                        + " payload_origin=explicit_delete_project");
                }
            }
            catch (Exception ex)
            {
                Log("DrainPendingTombstoneQueue: ex=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The sites to send are chosen under ConfigLock against the last seen version, and nothing
        /// is sent when none qualify. A stale-registry rejection sets the version to -1 and queues
        /// a config reload, while a tombstone rejection is only logged.
        /// </summary>
        internal void SaveConfigToServer(string reason)
        {
            int gen;
            lock (_lk)
            {
                if (!_active)
                    return;
                gen = _gen;
            }
            AuthState s = Live;
            if (!Alive(gen) || s == null || string.IsNullOrEmpty(s.Token))
                return;
            int lastSeen = _lastSeenRegistryVersion;
            Dictionary<string, SC> sites;
            lock (CoreBoot.ConfigLock)
            {
                AC cfg = CoreBoot.Config;
                if (cfg == null || cfg.Sites == null)
                    return;
                sites = CoreSeamBridge.ConfigSync.SitesToSync(cfg.Sites, lastSeen);
            }
            if (sites == null || sites.Count == 0)
                return;
            string token = s.Token;
            _bg(() =>
            {
                if (!Alive(gen))
                    return;
                try
                {
                    ApiResponse resp = AuthClient.SaveConfig(token, sites, lastSeen);
                    if (!Alive(gen) || resp == null)
                        return;
                    if (!resp.Ok)
                    {
                        string body = resp.RawBody ?? "";
                        if (body.IndexOf("STALE_PROJECT_REGISTRY", StringComparison.Ordinal) >= 0)
                        {
                            Log("CONFIG-SYNC: STALE_PROJECT_REGISTRY detected — refreshing from server");
                            _lastSeenRegistryVersion = -1;
                            _bg(() =>
                            {
                                if (Alive(gen))
                                    LoadRemoteConfig(gen);
                            });
                        }
                        else if (body.IndexOf("PROJECT_TOMBSTONED", StringComparison.Ordinal) >= 0)
                        {
                            Log("CONFIG-SYNC: PROJECT_TOMBSTONED rejected by server (re-add attempt blocked)");
                        }
                    }
                    else
                    {
                        try
                        {
                            int v = resp.DataInt("registry_version");
                            if (v > 0)
                                _lastSeenRegistryVersion = v;
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    Log("CONFIG-SYNC: save failed " + ex.GetType().Name + " (reason=" + reason + ")");
                }
            });
        }

        /// <summary>
        /// Ignored unless the version is above 0 and userId matches the active account. The value
        /// is assigned directly, without comparing it to the current one.
        /// </summary>
        internal void NoteRegistryVersion(string userId, int version)
        {
            if (version <= 0)
                return;
            lock (_lk)
            {
                if (!_active || !string.Equals(_user, userId ?? "", StringComparison.Ordinal))
                    return;
            }
            _lastSeenRegistryVersion = version;
        }

        /// <summary>
        /// The poller is shared by the process, so a second start is skipped while it runs. During
        /// a quiet only the resume round may start it. Its token and user callbacks return "" once
        /// this generation is dead.
        /// </summary>
        private void StartProjectRegistryPoller(int gen, bool fromResumeRound = false)
        {
            if (!Alive(gen))
                return;
            if (!fromResumeRound && QuietFor(gen))
            {
                Log("LANE9_1 ProjectRegistryPoller start deferred to the resume round");
                return;
            }
            if (ProjectRegistryPoller._TestIsRunning())
            {
                Log("LANE9_1 ProjectRegistryPoller already running - skip start");
                return;
            }
            ProjectRegistryPoller.Start(
                () =>
                {
                    AuthState s = Live;
                    if (s == null || !Alive(gen))
                        return "";
                    return s.Token ?? "";
                },
                () =>
                {
                    AuthState s = Live;
                    if (s == null || !Alive(gen))
                        return "";
                    return s.UserId ?? "";
                },
                () => _lastSeenRegistryVersion,
                (events, newVer, source) => OnPollerEvents(gen, events, newVer, source),
                (registryVer, activeCount, source) => OnPollerFullList(gen, registryVer, activeCount, source));
            Log("LANE9_1 ProjectRegistryPoller STARTED normal=120000ms burst=1000ms");
        }

        /// <summary>
        /// Add, already-active and restored events upsert the site, and delete events mark it
        /// deleted and queue it for pruning. Each store call is caught alone, so one bad event does
        /// not stop the rest. Any add event without a ProjectId triggers one full hydration on the
        /// background queue.
        /// </summary>
        private void OnPollerEvents(int gen, List<ProjectRegistryPoller.EventItem> events, int newVer, string source)
        {
            try
            {
                if (!Alive(gen))
                    return;
                if (newVer > _lastSeenRegistryVersion)
                    _lastSeenRegistryVersion = newVer;
                if (events == null)
                    return;
                AuthState s = Live;
                string userId = s == null ? "" : (s.UserId ?? "");
                if (string.IsNullOrEmpty(userId))
                    return;
                bool applied = false;
                bool incomplete = false;
                var deleted = new List<string>();
                string wsLabel = Ws;
                foreach (ProjectRegistryPoller.EventItem ev in events)
                {
                    if (ev == null || string.IsNullOrEmpty(ev.SiteName))
                        continue;
                    string type = ev.Type ?? "";
                    if (type == "project_added" || type == "project_already_active" || type == "project_restored")
                    {
                        bool complete = !string.IsNullOrEmpty(ev.ProjectId);
                        try
                        {
                            ProjectRegistryStore.UpsertActive(userId, ev.SiteName, ev.ProjectId ?? "", ev.SiteName, wsLabel, ev.Version);
                            applied = true;
                            Log("LANE9_2 POLLER_EVENT_UPSERT type=" + type + " site=" + ev.SiteName + " v=" + ev.Version
                                + " payload_complete=" + complete);
                        }
                        catch { }
                        if (!complete)
                            incomplete = true;
                    }
                    else if (type == "project_deleted" || type == "project_already_deleted")
                    {
                        try
                        {
                            ProjectRegistryStore.MarkDeleted(userId, ev.SiteName, ev.Version);
                            applied = true;
                            Log("LANE9_2 POLLER_EVENT_APPLIED type=project_deleted site=" + ev.SiteName + " v=" + ev.Version);
                        }
                        catch { }
                        deleted.Add(ev.SiteName);
                    }
                }
                PruneTombstonedFromLocalConfig(gen, userId, deleted, "poller_events");
                if (applied)
                {
                    _post(() =>
                    {
                        if (Alive(gen))
                            ShellBackgroundSignals.RaiseRegistryChanged();
                    });
                }
                if (incomplete && s != null && !string.IsNullOrEmpty(s.Token))
                {
                    string token = s.Token;
                    _bg(() =>
                    {
                        try
                        {
                            if (!Alive(gen))
                                return;
                            CloudProjectRegistryHydrator.HydrateReport rpt;
                            if (!HydrateGuarded(gen, userId, token, wsLabel, "incomplete_event_payload_fallback", out rpt))
                                return;
                            _post(() =>
                            {
                                if (Alive(gen))
                                    ShellBackgroundSignals.RaiseRegistryChanged();
                            });
                        }
                        catch (Exception ex)
                        {
                            Log("LANE9_2 POLLER_FULL_RESYNC_EX ex=" + ex.GetType().Name);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log("LANE9_2 POLLER_EVENTS_CALLBACK_EX ex=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// The known version is raised first. With a token and user, a full hydration runs and
        /// every config site is checked for pruning. A hydration discarded for a closed session
        /// returns before the UI signal.
        /// </summary>
        private void OnPollerFullList(int gen, int registryVer, int activeCount, string source)
        {
            try
            {
                if (!Alive(gen))
                    return;
                if (registryVer > _lastSeenRegistryVersion)
                    _lastSeenRegistryVersion = registryVer;
                AuthState s = Live;
                string uid = s == null ? "" : (s.UserId ?? "");
                string token = s == null ? "" : (s.Token ?? "");
                if (!string.IsNullOrEmpty(uid) && !string.IsNullOrEmpty(token))
                {
                    CloudProjectRegistryHydrator.HydrateReport rpt;
                    if (!HydrateGuarded(gen, uid, token, Ws, "poller_full_list:" + source, out rpt))
                        return;
                    PruneTombstonedFromLocalConfig(gen, uid, null, "poller_full_list");
                }
                _post(() =>
                {
                    if (Alive(gen))
                        ShellBackgroundSignals.RaiseRegistryChanged();
                });
                Log("LANE9_2 POLLER_FULLLIST_DIRECT_APPLY registry_version=" + registryVer + " active=" + activeCount
                    + " source=" + source);
            }
            catch (Exception ex)
            {
                Log("LANE9_2 POLLER_FULLLIST_CALLBACK_EX ex=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Names are copied under ConfigLock, tombstone lookups run outside it, and removal takes
        /// the lock again with a fresh Alive check. Null candidates mean every config site. A name
        /// already gone is not logged, and the config is saved only when something was removed.
        /// </summary>
        private void PruneTombstonedFromLocalConfig(int gen, string userId, List<string> candidates, string source)
        {
            try
            {
                if (string.IsNullOrEmpty(userId) || !Alive(gen))
                    return;
                var names = new List<string>();
                lock (CoreBoot.ConfigLock)
                {
                    AC cfg = CoreBoot.Config;
                    if (cfg == null || cfg.Sites == null)
                        return;
                    if (candidates != null)
                    {
                        foreach (string candidate in candidates)
                        {
                            if (!string.IsNullOrEmpty(candidate))
                                names.Add(candidate);
                        }
                    }
                    else
                    {
                        names.AddRange(cfg.Sites.Keys);
                    }
                }
                if (names.Count == 0)
                    return;
                var gone = new List<string>();
                foreach (string name in names)
                {
                    try
                    {
                        if (ProjectRegistryStore.IsTombstoned(userId, name))
                            gone.Add(name);
                    }
                    catch { }
                }
                if (gone.Count == 0)
                    return;
                bool removed = false;
                lock (CoreBoot.ConfigLock)
                {
                    AC cfg = CoreBoot.Config;
                    if (cfg == null || cfg.Sites == null || !Alive(gen))
                        return;
                    foreach (string name in gone)
                    {
                        if (cfg.Sites.Remove(name))
                        {
                            removed = true;
                            Log("LANE9_2 TOMBSTONE_APPLIED_LOCALLY site=" + name + " src=" + source
                                + " (card removed, no restart needed)");
                        }
                    }
                }
                if (removed)
                {
                    try { ShellBackgroundSignals.SaveConfig("tombstone_prune_" + source); }
                    catch { }
                    _post(() =>
                    {
                        if (Alive(gen))
                            ShellBackgroundSignals.RaiseRegistryChanged();
                    });
                }
            }
            catch (Exception ex)
            {
                Log("PRUNE_TOMBSTONED_EX src=" + source + " ex=" + ex.GetType().Name);
            }
        }

        private static void Log(string s)
        {
            // Logging errors are swallowed, so a failing log call never breaks its caller.
            try { FO.Log(s); }
            catch { }
        }
    }
}
