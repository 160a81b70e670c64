/*
 * Runs the client's one-time start, then owns the shared configuration and the signed-in session
 * for the rest of the process. EnsureLoaded runs Load once under a gate. Load resolves the data
 * folder, takes the single-instance lock, runs cleanup, opens logs, points the remote API at its
 * base address, loads and normalizes the config, and reads the saved session, waiting only a
 * bounded time for it. A read that is late or unreadable is finished later by CompleteLateRestore
 * or RetryRestoreSessionAsync. Every path that adopts a session applies account isolation first
 * and then raises SessionChanged. A boot generation and a session epoch let stale background
 * results be dropped. Also defines the core boot options, the boot result value, and
 * session-change arguments that compare accounts by UserId.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App
{
    public static class CoreBoot
    {
        /// <summary>
        /// Serializes EnsureLoaded and ResetForTests; CompleteLateRestore also takes it briefly to
        /// wait until a running load has published its result.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Guards _cfg and every write of config.txt; exposed through ConfigLock so callers that
        /// change Config can hold the same lock.
        /// </summary>
        private static readonly object _cfgLock = new object();
        /// <summary>
        /// Guards _session so a reader sees either the old or the new state, never a half swap.
        /// </summary>
        private static readonly object _sessLock = new object();
        /// <summary>
        /// Guards _lateRestore and _retry, the two background restore tasks.
        /// </summary>
        private static readonly object _restoreLock = new object();
        /// <summary>
        /// Volatile so the lock-free fast path in EnsureLoaded sees a fully built result; stays
        /// null until the first load attempt finishes, whatever its outcome.
        /// </summary>
        private static volatile CoreBootResult _result;
        private static CoreBootOptions _opts;
        private static AC _cfg;
        private static AuthState _session;
        private static ISingleInstance _instance;
        private static bool _exitHooked;
        private static int _loadCount;
        private static Task<bool> _lateRestore;
        private static Task<bool> _retry;
        /// <summary>
        /// Changed only by ResetForTests; background restore work captures it and discards its
        /// result if it no longer matches.
        /// </summary>
        private static int _bootGen;
        /// <summary>
        /// Bumped by every SetSession and ClearSession; a restore captured under an older epoch is
        /// dropped, so an explicit sign-in or sign-out always wins over a late read.
        /// </summary>
        private static int _sessEpoch;

        /// <summary>
        /// When set, ReadSavedSession calls this instead of AuthClient, so tests can script
        /// outcomes and delays.
        /// </summary>
        internal static Func<RestoreAttempt> RestoreForTests;
        internal sealed class RestoreAttempt
        {
            internal AuthState Session;
            /// <summary>
            /// Outcome strings checked here are "absent", "unreadable" and "exception"; any other
            /// value from AuthClient is only logged.
            /// </summary>
            internal string Outcome = "absent";
        }

        /// <summary>
        /// Handlers get a null sender and may run on a thread-pool thread when the session arrives
        /// from a late restore or a retry.
        /// </summary>
        public static event EventHandler<CoreSessionChangedEventArgs> SessionChanged;

        /// <summary>
        /// Reads the volatile field once, so NotLoaded is reported until the first EnsureLoaded has
        /// finished.
        /// </summary>
        public static CoreBootStatus Status { get { var r = _result; return r == null ? CoreBootStatus.NotLoaded : r.Status; } }
        public static bool IsLoaded { get { return Status == CoreBootStatus.Loaded; } }
        public static CoreBootResult LastResult { get { return _result; } }

        public static AC Config { get { return _cfg; } }
        public static object ConfigLock { get { return _cfgLock; } }
        public static string ConfigFile { get { var r = _result; return r == null ? null : r.ConfigFile; } }
        public static string DataDir { get { return AppPaths.BaseDir; } }
        public static bool SandboxMode { get { return AppPaths.IsSandboxMode; } }

        public static AuthState Session { get { lock (_sessLock) return _session; } }
        /// <summary>
        /// A session object without a token does not count as signed in.
        /// </summary>
        public static bool IsSignedIn { get { var s = Session; return s != null && !string.IsNullOrEmpty(s.Token); } }
        public static string UserId { get { var s = Session; return s == null ? "" : (s.UserId ?? ""); } }

        /// <summary>
        /// Detected again on every read, so a change of LocaleDetector.UserPref takes effect
        /// without caching.
        /// </summary>
        public static string Language { get { return LocaleDetector.Detect(); } }
        public static string LanguagePref { get { var c = _cfg; return (c != null && !string.IsNullOrEmpty(c.Lang)) ? c.Lang : "auto"; } }
        public static string T(string key) { return UiText.T(key); }

        /// <summary>
        /// Any failure to read or create the id yields an empty string instead of an exception.
        /// </summary>
        public static string InstallIdValue { get { try { return InstallId.GetOrCreate(); } catch { return ""; } } }
        public static string WorkstationId { get { try { return InstallId.GetOrCreateWorkstationId(); } catch { return ""; } } }
        public static string WorkstationAlias { get { return InstallId.GetWorkstationAlias(); } }

        public static string AppVersion { get { return SyncProtocol.CURRENT_GATE; } }

        /// <summary>
        /// Double-checked load: the unlocked read answers every call after the first, and the check
        /// inside the lock stops two racing callers from both running Load. A Failed or
        /// SecondInstance result is cached too, so later calls never retry the start.
        /// </summary>
        public static CoreBootResult EnsureLoaded(CoreBootOptions options = null)
        {
            var cur = _result;
            if (cur != null)
            {
                return cur;
            }
            CoreSessionChangedEventArgs restoredEvent = null;
            lock (_gate)
            {
                if (_result != null)
                {
                    return _result;
                }
                // Null options mean the defaults of CoreBootOptions.
                var o = options != null ? options : new CoreBootOptions();
                var r = new CoreBootResult { ConfigSetAside = "" };
                var sw = Stopwatch.StartNew();
                try
                {
                    // Load returns the restored-session event instead of raising it, so handlers
                    // never run while _gate is held.
                    restoredEvent = Load(o, r);
                }
                catch (Exception ex)
                {
                    r.Status = CoreBootStatus.Failed;
                    r.Error = ex.GetType().Name + ": " + ex.Message;
                    try { FO.Log("COREBOOT failed " + r.Error); } catch { }
                }
                r.ElapsedMs = sw.ElapsedMilliseconds;
                _opts = o;
                _loadCount += 1;
                // Published last, after status, timing and counters are set, so a reader of
                // _result never sees a result that is still being filled in.
                _result = r;
            }
            // Raised outside the lock so a handler that calls back into CoreBoot cannot block
            // other threads waiting on _gate.
            if (restoredEvent != null)
            {
                Raise(restoredEvent);
            }
            return _result;
        }

        /// <summary>
        /// Steps run in a fixed order: the data folder must exist before the instance lock and
        /// cleanup, logs must be set up before anything is logged, and config must be loaded before
        /// the session so account isolation has a config to act on. An early return leaves Status
        /// as Failed or SecondInstance; only the last step sets Loaded.
        /// </summary>
        private static CoreSessionChangedEventArgs Load(CoreBootOptions o, CoreBootResult r)
        {
            CoreAppBridge.EnsureCodePages();

            // On macOS, outside a sandbox environment, the base folder comes from the platform's
            // own paths.
            if (OperatingSystem.IsMacOS() && !SandboxEnvPresent())
            {
                AppPaths.OverrideBaseDir(Platform.Current.Paths.BaseDir);
            }

            var sandbox = AppPaths.IsSandboxMode;
            r.SandboxMode = sandbox;
            // A caller that requires sandbox mode fails here, before any folder, lock or file is
            // touched.
            if (o.RequireSandbox && !sandbox)
            {
                r.Status = CoreBootStatus.Failed;
                r.Error = "COREBOOT_SANDBOX_REQUIRED: AppPaths is not in sandbox mode (set GALSATRA_WORKSPACE_DIR, GALSATRA_BUILD_DIR, GALSATRA_RUNTIME_DIR, GALSATRA_USER_DATA_DIR)";
                return null;
            }

            var appData = AppPaths.BaseDir;
            r.DataDir = appData;
            AppPaths.EnsureDir(appData);

            if (o.AcquireSingleInstance)
            {
                // In sandbox mode the instance name is derived from the data folder so separate
                // sandboxes don't block each other; otherwise null is passed.
                var inst = Platform.Current.CreateSingleInstance(InstanceNameFor(sandbox ? appData : null));
                r.InstanceMechanism = inst.Mechanism;
                // A second copy asks the running one to come forward, ignoring any error, then
                // releases its handle and stops the start.
                if (!inst.TryAcquire())
                {
                    try { inst.SignalPrimary("activate", 1500); } catch { }
                    inst.Dispose();
                    r.Status = CoreBootStatus.SecondInstance;
                    return null;
                }
                _instance = inst;
                // The exit hook releases the instance lock when the process ends.
                HookExit();
            }

            if (o.StartupCleanup)
            {
                try
                {
                    // A failing cleanup is swallowed; a null Cleanup just means no summary line is
                    // logged.
                    r.Cleanup = StartupCleanup.Run(appData, o.CleanupTempRoot ?? Path.GetTempPath(), sandbox, DateTime.UtcNow);
                }
                catch { r.Cleanup = null; }
            }

            // Cleanup runs before the log is set up, so its summary is written here; the log file
            // name carries the compact UTC day, giving one sync log per day.
            var logDir = Path.Combine(appData, "logs");
            AppLog.Init(logDir);
            FO.LF = Path.Combine(logDir, "sync_" + DateFmt.NowUtcDayCompact() + ".log");
            var cleanup = r.Cleanup;
            if (cleanup != null)
            {
                try
                {
                    FO.Log("COREBOOT startup cleanup logs=" + cleanup.LogFilesDeleted
                        + " stray_logs=" + cleanup.StrayLogsDeleted
                        + " diagnostics=" + cleanup.DiagnosticsDeleted
                        + " orphan_tmp=" + cleanup.OrphanTmpDeleted
                        + " list_helper=" + cleanup.ListHelperDeleted
                        + (cleanup.TempSkipped.Length > 0 ? " temp_skipped=" + cleanup.TempSkipped : ""));
                    if (cleanup.ListHelperDeleted > 0)
                    {
                        FO.Log("LIST_HELPER_CLEANUP removed=" + cleanup.ListHelperDeleted + " at_startup");
                    }
                }
                catch { }
            }

            CL.Dir = Path.Combine(appData, ".sync");
            BK.Dir = Path.Combine(appData, ".sync", "backup");

            if (o.StartTelemetry)
            {
                try { CloudWorkerHealth.Init(InstallId.GetOrCreate()); } catch { }
                try { SnLogWriter.Init(logDir); } catch { }
                try { SnLogCloudQueue.Init(); } catch { }
                try { CloudWorkerWatchdog.Init(); } catch { }
                try { TelemetryTransportCheck.Init(); } catch { }
            }

            // The option wins over the environment variable; with neither set, RemoteApi keeps its
            // default base address.
            var apiBase = o.ApiBaseOverride ?? Environment.GetEnvironmentVariable("GALSATRA_API_BASE");
            if (!string.IsNullOrEmpty(apiBase))
            {
                RemoteApi.SetBaseUrl(apiBase);
            }
            RemoteApi.SetUserAgent("GalsaTra/" + SyncProtocol.CURRENT_GATE);

            try
            {
                // Global networking settings; a failure here is ignored rather than stopping the
                // start.
                ServicePointManager.DefaultConnectionLimit = 512;
                ServicePointManager.Expect100Continue = false;
            }
            catch { }

            var cfgFile = Path.Combine(appData, "config.txt");
            r.ConfigFile = cfgFile;
            AC cfg = null;
            string setAside;
            try
            {
                // LoadOrSetAside returns null for a file it cannot read and reports through
                // setAside where that file went; an exception is treated the same way, with an
                // empty set-aside value.
                cfg = CoreAppBridge.LoadOrSetAside(cfgFile, out setAside);
            }
            catch
            {
                cfg = null;
                setAside = "";
            }
            r.ConfigSetAside = setAside ?? "";
            r.ConfigUnreadable = (cfg == null);
            // An unreadable config is replaced in memory by a fresh AC so the start can go on, but
            // ConfigUnreadable then blocks every later write, so the defaults never overwrite the
            // file on disk.
            var work = cfg != null ? cfg : new AC();
            // The version passed in is that of the assembly defining AC.
            var normalized = NormalizeConfig(work, typeof(AC).Assembly.GetName().Version);
            lock (_cfgLock)
            {
                _cfg = work;
                // Written back only when normalization changed something, persistence is allowed
                // and the file was readable.
                if (normalized && o.PersistConfigChanges && !r.ConfigUnreadable)
                {
                    WriteConfigLocked();
                }
            }
            LocaleDetector.UserPref = string.IsNullOrEmpty(work.Lang) ? "auto" : work.Lang;
            UiText.EnsureJsonLoaded();

            AuthState restored = null;
            RestoreAttempt attempt = null;
            // Captured before the read starts so a test reset while the read runs makes its result
            // be discarded.
            var gen = _bootGen;
            // A negative wait reads synchronously with no limit; zero or more runs the read on the
            // thread pool and waits at most that many milliseconds. Example: a wait of 1500 and a
            // read taking 4000 ms leaves RestorePending set and hands the result to
            // CompleteLateRestore.
            if (o.RestoreWaitMs < 0)
            {
                attempt = ReadSavedSession();
            }
            else
            {
                var task = Task.Run(() => ReadSavedSession());
                bool done;
                // If Wait throws, the task counts as finished and, not having run to completion,
                // maps to outcome "exception".
                try { done = task.Wait(o.RestoreWaitMs); } catch { done = true; }
                if (done)
                {
                    attempt = (task.Status == TaskStatus.RanToCompletion)
                        ? task.Result
                        : new RestoreAttempt { Outcome = "exception" };
                }
                else
                {
                    r.RestorePending = true;
                    try { FO.Log("COREBOOT restore_pending: auth.dat not read within " + o.RestoreWaitMs + " ms (Keychain prompt?), the start goes on"); } catch { }
                    // Captured before the continuation is set, so a sign-in or sign-out made while
                    // the read is still running makes the late result be dropped.
                    var epoch = Volatile.Read(ref _sessEpoch);
                    lock (_restoreLock)
                    {
                        _lateRestore = task.ContinueWith(
                            t => CompleteLateRestore(t, gen, epoch),
                            TaskScheduler.Default);
                    }
                }
            }
            if (attempt != null)
            {
                restored = attempt.Session;
                // The unreadable file is left in place; the flag lets RetryRestoreSessionAsync try
                // once more later.
                if (attempt.Outcome == "unreadable")
                {
                    r.RestoreUnreadable = true;
                    try { FO.Log("COREBOOT restore_unreadable: auth.dat is there but could not be opened; left intact, one more try after the UI starts"); } catch { }
                }
            }
            if (restored != null)
            {
                try { AuthClient.SetLiveState(restored); } catch { }
            }
            // A session that must sign in again is cleared locally and not adopted, so no event is
            // raised for it.
            if (restored != null && AuthClient.NeedsReloginForAuthSchemaBump(restored))
            {
                try { FO.Log("COREBOOT AUTH_SCHEMA_RELOGIN_REQUIRED required=2026-05-07-multisession"); } catch { }
                try { AuthClient.ClearLocalSession(); } catch { }
                restored = null;
                r.SessionClearedForSchema = true;
            }
            CoreSessionChangedEventArgs restoredEvent = null;
            if (restored != null)
            {
                // Isolation runs before the session is stored, so listeners of the event already
                // see the config filtered for this account.
                ApplyAccountIsolation(restored.UserId, "restore_session", !r.ConfigUnreadable && o.PersistConfigChanges);
                lock (_sessLock) { _session = restored; }
                r.SessionRestored = true;
                restoredEvent = new CoreSessionChangedEventArgs(null, restored, "restore_session");
            }

            // Makes sure both ids exist early; failures are ignored and the getters try again
            // later.
            try { InstallId.GetOrCreate(); } catch { }
            try { InstallId.GetOrCreateWorkstationId(); } catch { }

            if (o.StartTelemetry)
            {
                // Telemetry starts with the restored session, or null when nothing was adopted.
                try { TelemetryClient.Init(InstallId.GetOrCreate(), restored, null); }
                catch (Exception ex) { try { FO.Log("COREBOOT TELEMETRY init " + ex.Message); } catch { } }
            }

            try
            {
                FO.Log("COREBOOT loaded sandbox=" + sandbox + " sites=" + work.Sites.Count + " session=" + (restored != null));
            }
            catch { }
            r.Status = CoreBootStatus.Loaded;
            return restoredEvent;
        }

        internal static bool NormalizeConfig(AC cfg, Version asmVersion)
        {
            if (cfg == null) { return false; }
            // A null site map becomes empty so the loop below and the site count in Load never see
            // null.
            if (cfg.Sites == null) { cfg.Sites = new Dictionary<string, SC>(); }
            var changed = false;
            var v = asmVersion != null ? asmVersion.ToString() : "";
            if (v.EndsWith(".0", StringComparison.Ordinal))
            {
                v = v.Substring(0, v.Length - 2);
            }
            // An empty version string never replaces the stored one.
            if (v.Length > 0 && cfg.V != v)
            {
                cfg.V = v;
                changed = true;
            }
            // A missing gate id is created once and kept from then on.
            if (string.IsNullOrEmpty(cfg.GateId))
            {
                cfg.GateId = Guid.NewGuid().ToString();
                try { FO.Log("CONFIG: gate_id generato -> " + cfg.GateId); } catch { }
                changed = true;
            }
            foreach (var kv in cfg.Sites)
            {
                var si = kv.Value;
                if (si == null) { continue; }
                // A site with Pa set but no PaEnc is passed to SecretStore.MigrateSite and counts
                // as a change.
                if (!string.IsNullOrEmpty(si.Pa) && string.IsNullOrEmpty(si.PaEnc))
                {
                    SecretStore.MigrateSite(si);
                    changed = true;
                }
                // Labels in the first column of each table are replaced by the matching text in
                // the second; a second run then finds nothing to change.
                var en = MapLabel(si.En, EnLabels);
                if (en != si.En) { si.En = en; changed = true; }
                var sl = MapLabel(si.SL, SlLabels);
                if (sl != si.SL) { si.SL = sl; changed = true; }
            }
            return changed;
        }

        /// <summary>
        /// Each row maps a stored encryption label, first column, to the label used now, second
        /// column.
        /// </summary>
        private static readonly string[,] EnLabels = new string[,] {
            { "Nessuna criptazione", "None" },
            { "TLS/SSL Esplicito", "TLS/SSL Explicit" },
            { "TLS/SSL Implicito", "TLS/SSL Implicit" } };
        /// <summary>
        /// Same layout as EnLabels, for the sync interval labels.
        /// </summary>
        private static readonly string[,] SlLabels = new string[,] {
            { "Ogni 30 secondi", "Every 30 seconds" },
            { "Ogni minuto", "Every minute" },
            { "Ogni 5 minuti", "Every 5 minutes" },
            { "Ogni 10 minuti", "Every 10 minutes" },
            { "Ogni 30 minuti", "Every 30 minutes" },
            { "Ogni ora", "Every hour" },
            { "Manuale", "Manual" } };

        /// <summary>
        /// Exact, case-sensitive match on the first column; null or an unlisted value comes back
        /// unchanged. Example: "Ogni ora" becomes "Every hour", while "Every hour" stays as it is.
        /// </summary>
        private static string MapLabel(string v, string[,] map)
        {
            if (v == null) { return v; }
            for (int i = 0; i < map.GetLength(0); i++)
            {
                if (v == map[i, 0]) { return map[i, 1]; }
            }
            return v;
        }

        /// <summary>
        /// Returns false and writes nothing before a successful load or when the config could not
        /// be read; otherwise writes under _cfgLock so isolation cannot change the config
        /// mid-write.
        /// </summary>
        public static bool SaveConfigLocal()
        {
            var r = _result;
            if (r == null || r.Status != CoreBootStatus.Loaded || r.ConfigUnreadable) { return false; }
            lock (_cfgLock)
            {
                return WriteConfigLocked();
            }
        }

        /// <summary>
        /// The caller must hold _cfgLock. A failed write is logged and reported as false, and the
        /// existing config.txt stays as it was.
        /// </summary>
        private static bool WriteConfigLocked()
        {
            try
            {
                CoreAppBridge.WriteAtomic(Path.Combine(AppPaths.BaseDir, "config.txt"), SJ.Ser(_cfg));
                return true;
            }
            catch (Exception ex) { try { FO.Log("COREBOOT config write FAILED (config.txt left intact): " + ex.Message); } catch { } return false; }
        }

        /// <summary>
        /// A null state or one without a token is treated as a sign-out. Any other state needs a
        /// finished load, or the call throws.
        /// </summary>
        public static void SetSession(AuthState state, string origin)
        {
            if (state == null || string.IsNullOrEmpty(state.Token))
            {
                ClearSession(origin); return;
            }
            if (!IsLoaded)
            {
                throw new InvalidOperationException("CoreBoot.EnsureLoaded first");
            }
            // Bumped before anything else, so a late or retried restore already in flight is
            // dropped instead of replacing this sign-in.
            Interlocked.Increment(ref _sessEpoch);
            // Isolation runs before the session is swapped, so the config already belongs to the
            // new account when listeners are told; a missing origin is taken as a fresh sign-in.
            ApplyAccountIsolation(state.UserId, string.IsNullOrEmpty(origin) ? "fresh_otp_login" : origin, CanPersist());
            AuthState oldS;
            lock (_sessLock) { oldS = _session; _session = state; }
            try { AuthClient.SetLiveState(state); } catch { }
            try { TelemetryClient.UpdateAuthState(state); } catch { }
            Raise(new CoreSessionChangedEventArgs(oldS, state, origin));
        }

        /// <summary>
        /// Works even before a load. Listeners hear only when there was a session to clear, so a
        /// repeated sign-out raises one event, with origin "sign_out" if none is given.
        /// </summary>
        public static void ClearSession(string origin)
        {
            Interlocked.Increment(ref _sessEpoch);
            AuthState oldS;
            lock (_sessLock) { oldS = _session; _session = null; }
            try { AuthClient.ClearLocalSession(); } catch { }
            try { TelemetryClient.UpdateAuthState(null); } catch { }
            if (oldS != null)
            {
                Raise(new CoreSessionChangedEventArgs(oldS, null, string.IsNullOrEmpty(origin) ? "sign_out" : origin));
            }
        }

        /// <summary>
        /// False before a load or when the config was unreadable; otherwise follows
        /// PersistConfigChanges, and allows writes when no options are recorded.
        /// </summary>
        private static bool CanPersist()
        {
            var r = _result;
            var o = _opts;
            return r != null && !r.ConfigUnreadable && (o == null || o.PersistConfigChanges);
        }

        /// <summary>
        /// Never throws: a null result from the test hook becomes the default "absent" attempt, and
        /// any exception is logged and becomes outcome "exception", so the task running it always
        /// completes.
        /// </summary>
        private static RestoreAttempt ReadSavedSession()
        {
            var fn = RestoreForTests;
            try
            {
                if (fn != null)
                {
                    return fn() ?? new RestoreAttempt();
                }
                string outcome;
                var s = AuthClient.TryRestoreSession(out outcome);
                return new RestoreAttempt { Session = s, Outcome = outcome ?? "absent" };
            }
            catch (Exception ex)
            {
                try { FO.Log("COREBOOT restore exception " + ex.GetType().Name + ": " + ex.Message); } catch { }
                return new RestoreAttempt { Outcome = "exception" };
            }
        }

        /// <summary>
        /// Tells the UI whether a restore may still sign the user in. False once signed in or when
        /// not loaded; a retry task decides first, then the late read, still running or left
        /// unreadable, then the unreadable flag alone.
        /// </summary>
        public static bool RestoreRetryPending
        {
            get
            {
                lock (_restoreLock)
                {
                    var r = _result;
                    if (r == null || r.Status != CoreBootStatus.Loaded || IsSignedIn) { return false; }
                    if (_retry != null) { return !_retry.IsCompleted; }
                    if (_lateRestore != null) { return !_lateRestore.IsCompleted || r.RestoreUnreadable; }
                    return r.RestoreUnreadable;
                }
            }
        }

        /// <summary>
        /// Once a retry task exists, every later caller gets that same task, finished or not. With
        /// a late read still pending, the retry chains after it and only reads again if that read
        /// left the file unreadable; with no late read, it runs only when the first read was
        /// unreadable.
        /// </summary>
        public static Task<bool> RetryRestoreSessionAsync()
        {
            lock (_restoreLock)
            {
                if (_retry != null) { return _retry; }
                var r0 = _result;
                if (r0 == null || r0.Status != CoreBootStatus.Loaded || IsSignedIn)
                {
                    return Task.FromResult(false);
                }
                var gen = _bootGen;
                var epoch = Volatile.Read(ref _sessEpoch);
                var late = _lateRestore;
                if (late != null)
                {
                    _retry = late.ContinueWith(
                        t =>
                        {
                            // The late read already adopted a session, so no second read is made.
                            if (t.Status == TaskStatus.RanToCompletion && t.Result) { return true; }
                            var r = _result;
                            if (r == null || !r.RestoreUnreadable) { return false; }
                            return RetryOnce(gen, epoch);
                        },
                        TaskScheduler.Default);
                }
                else if (r0.RestoreUnreadable)
                {
                    _retry = Task.Run(() => RetryOnce(gen, epoch));
                }
                else
                {
                    return Task.FromResult(false);
                }
                return _retry;
            }
        }

        /// <summary>
        /// The unreadable flag follows this attempt: it is cleared when the file is now read or
        /// absent, and kept when it still cannot be opened.
        /// </summary>
        private static bool RetryOnce(int gen, int epoch)
        {
            var attempt = ReadSavedSession();
            if (gen != _bootGen) { return false; }  // boot reset (test): scartato
            var r = _result;
            if (r != null) { r.RestoreUnreadable = attempt.Outcome == "unreadable"; }
            if (attempt.Outcome == "unreadable")
            {
                try { FO.Log("COREBOOT restore retry: auth.dat still unreadable (left intact)"); } catch { }
                return false;
            }
            if (attempt.Session == null) { return false; }
            return AdoptRestored(attempt.Session, "restore_session_retry", gen, epoch);
        }

        /// <summary>
        /// A faulted or cancelled read is handled as outcome "exception", with no session.
        /// </summary>
        private static bool CompleteLateRestore(Task<RestoreAttempt> done, int gen, int epoch)
        {
            var attempt = (done.Status == TaskStatus.RanToCompletion)
                ? done.Result
                : new RestoreAttempt { Outcome = "exception" };
            // Empty lock used as a barrier: a fast read can finish while Load still holds _gate,
            // and waiting for the gate makes sure _result is published before its status is
            // checked below.
            lock (_gate)
            {
            }
            var r0 = _result;
            if (gen != _bootGen || r0 == null || r0.Status != CoreBootStatus.Loaded) { return false; }  // altra corsa di boot: scartato
            // The read has finished, so the result no longer reports it as pending, whatever its
            // outcome.
            r0.RestorePending = false;
            if (attempt.Outcome == "unreadable") { r0.RestoreUnreadable = true; }
            try { FO.Log("COREBOOT restore finished late outcome=" + attempt.Outcome); } catch { }
            if (attempt.Session == null) { return false; }
            return AdoptRestored(attempt.Session, "restore_session_late", gen, epoch);
        }

        /// <summary>
        /// Returns true only when the session was stored and the event raised. It checks the
        /// generation, the epoch and the current sign-in, then checks the epoch again under
        /// _sessLock, because isolation runs outside that lock and a SetSession could slip in
        /// between.
        /// </summary>
        private static bool AdoptRestored(AuthState s, string origin, int gen, int epoch)
        {
            if (s == null || string.IsNullOrEmpty(s.Token)) { return false; }
            if (gen != _bootGen || epoch != Volatile.Read(ref _sessEpoch) || IsSignedIn)
            {
                try { FO.Log("COREBOOT " + origin + " dropped: a sign-in or a sign-out happened meanwhile"); } catch { }
                return false;
            }
            var r = _result;
            // Same relogin rule as at start: the stored session is cleared and nothing is adopted.
            if (AuthClient.NeedsReloginForAuthSchemaBump(s))
            {
                try { FO.Log("COREBOOT AUTH_SCHEMA_RELOGIN_REQUIRED required=2026-05-07-multisession (" + origin + ")"); } catch { }
                try { AuthClient.ClearLocalSession(); } catch { }
                if (r != null) { r.SessionClearedForSchema = true; }
                return false;
            }
            ApplyAccountIsolation(s.UserId, origin, CanPersist());
            lock (_sessLock)
            {
                if (epoch != Volatile.Read(ref _sessEpoch) || (_session != null && !string.IsNullOrEmpty(_session.Token))) { return false; }
                _session = s;
            }
            try { AuthClient.SetLiveState(s); } catch { }
            try { TelemetryClient.UpdateAuthState(s); } catch { }
            // Marks the shared result so the UI can tell this session arrived after the start.
            if (r != null) { r.SessionRestored = true; r.SessionRestoredLate = true; }
            try { FO.Log("COREBOOT session restored after the start (" + origin + ")"); } catch { }
            // The old state is always null here, since adoption only happens when no one was
            // signed in.
            Raise(new CoreSessionChangedEventArgs(null, s, origin));
            return true;
        }

        /// <summary>
        /// Does nothing for an empty user id. Every failure is logged and swallowed, so a sign-in
        /// never fails because of isolation.
        /// </summary>
        private static void ApplyAccountIsolation(string userId, string source, bool persist)
        {
            if (string.IsNullOrEmpty(userId)) { return; }
            try
            {
                AccountIsolation.Outcome oc;
                lock (_cfgLock)
                {
                    if (_cfg == null) { return; }
                    oc = AccountIsolation.ApplyOnLogin(_cfg, AppPaths.BaseDir, userId, source);
                    // No outcome, or kind "none", means nothing changed for this account, so
                    // connections, caches and snapshots are left alone.
                    if (oc == null || oc.Kind == "none") { return; }
                    // When hiding fails the method stops before any cache is reset or hidden entry
                    // removed.
                    if (oc.HideFailed)
                    {
                        try { FO.Log("COREBOOT ACCOUNT_ISOLATION_HIDE_FAILED kind=" + oc.Kind + " err=" + oc.Error); } catch { }
                        return;
                    }
                    if (oc.CfgChanged && persist) { WriteConfigLocked(); }
                }
                // Runs outside _cfgLock, after the config changes are in place.
                try { CoreAppBridge.ClearProjectConnections(); } catch { }
                // Hidden entries for restored projects are removed only after config.txt on disk
                // is read back and holds every restored key, so they are never lost while the
                // sites are not yet saved.
                if (oc.Restored != null && oc.Restored.Count > 0 && persist)
                {
                    var confirmed = false;
                    try
                    {
                        var onDisk = SJ.Des(File.ReadAllText(Path.Combine(AppPaths.BaseDir, "config.txt"), Encoding.UTF8));
                        confirmed = onDisk != null && onDisk.Sites != null
                            && oc.Restored.TrueForAll(k => onDisk.Sites.ContainsKey(k));
                    }
                    catch { }
                    if (confirmed)
                    {
                        try { HiddenProjects.Remove(AppPaths.BaseDir, userId, oc.Restored); } catch { }
                    }
                }
                // The registry cache is reset only when the isolation outcome asks for it.
                if (oc.ResetRegistryCache)
                {
                    try { ProjectRegistryStore.ResetForUser(userId); } catch { }
                }
                // A first sign-in on this install keeps the project list snapshot; any other kind
                // resets it.
                if (oc.Kind != "first_login")
                {
                    try { StableProjectListSnapshot.Reset("account_isolation_" + oc.Kind); } catch { }
                }
                try { FO.Log("COREBOOT ACCOUNT_ISOLATION kind=" + oc.Kind + " hidden=" + oc.Hidden + " src=" + source); } catch { }
            }
            catch (Exception e) { try { FO.Log("COREBOOT ACCOUNT_ISOLATION_FAIL " + e.Message); } catch { } }
        }

        /// <summary>
        /// A null event or a change of account clears ScreenCache first. Each handler is called on
        /// its own, so one that throws is logged and the others still run.
        /// </summary>
        private static void Raise(CoreSessionChangedEventArgs e)
        {
            if (e == null || e.AccountChanged)
            {
                ScreenCache.Clear();
            }
            var h = SessionChanged;
            if (h == null) { return; }
            foreach (var d in h.GetInvocationList())
            {
                try { ((EventHandler<CoreSessionChangedEventArgs>)d)(null, e); }
                catch (Exception ex) { try { FO.Log("COREBOOT SessionChanged handler " + ex.GetType().Name + ": " + ex.Message); } catch { } }
            }
        }

        /// <summary>
        /// Returns null for an empty folder. Otherwise the full path, with trailing separators
        /// trimmed and lowercased, is hashed with SHA-256 and the first 6 bytes become 12 hex
        /// characters, so "C:\Work\Sbx\" and "c:\work\sbx" give the same name.
        /// </summary>
        internal static string InstanceNameFor(string sandboxDir)
        {
            if (string.IsNullOrEmpty(sandboxDir)) { return null; }
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var b = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(sandboxDir).TrimEnd('\\', '/').ToLowerInvariant()));
                var sb = new StringBuilder("GalsaTra_SingleInstance_sbx_");
                for (int i = 0; i < 6; i++) { sb.Append(b[i].ToString("x2")); }
                return sb.ToString();
            }
        }

        /// <summary>
        /// True when any of the four sandbox variables is set and non-empty.
        /// </summary>
        private static bool SandboxEnvPresent()
        {
            foreach (var k in new[] { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" })
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(k))) { return true; }
            }
            return false;
        }

        /// <summary>
        /// The flag survives ResetForTests, so later loads add no second handler; the handler reads
        /// _instance at exit and releases whichever instance is current then.
        /// </summary>
        private static void HookExit()
        {
            if (_exitHooked) { return; }
            _exitHooked = true;
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ReleaseInstance();
        }

        /// <summary>
        /// The field is cleared before Dispose, so a second call finds nothing to release.
        /// </summary>
        private static void ReleaseInstance()
        {
            var inst = _instance;
            _instance = null;
            if (inst != null)
            {
                try { inst.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Only the primary copy that holds an instance can listen; no instance, a null callback or
        /// a throwing StartListening all give false.
        /// </summary>
        public static bool ListenToOtherInstances(Action<string> onMessage)
        {
            var inst = _instance;
            if (inst == null || onMessage == null || !inst.IsPrimary) { return false; }
            try { return inst.StartListening(onMessage); }
            catch { return false; }
        }

        internal static int LoadCountForTests { get { return _loadCount; } }

        /// <summary>
        /// Bumping _bootGen makes any late read or retry still running discard its result; the
        /// epoch counter is not reset, and handlers and the test hook are cleared as well.
        /// </summary>
        internal static void ResetForTests()
        {
            lock (_gate)
            {
                ReleaseInstance();
                lock (_cfgLock) { _cfg = null; }
                lock (_sessLock) { _session = null; }
                try { AuthClient.SetLiveState(null); } catch { }
                try { InstallId._ResetCache(); } catch { }
                _result = null;
                _opts = null;
                _loadCount = 0;
                SessionChanged = null;
                Interlocked.Increment(ref _bootGen);
                lock (_restoreLock) { _lateRestore = null; _retry = null; }
                RestoreForTests = null;
            }
        }
    }

    /// <summary>
    /// Counters filled by StartupCleanup.Run; TempSkipped starts empty so Load can check its length
    /// without a null test.
    /// </summary>
    public sealed class StartupCleanupResult
    {
        public int LogFilesDeleted;
        public int LogDirsDeleted;
        public int StrayLogsDeleted;
        public int DiagnosticsDeleted;
        public int OrphanTmpDeleted;
        public int ListHelperDeleted;
        public string TempSkipped = "";
    }

    /// <summary>Options for one boot pass of the core.</summary>
    public sealed class CoreBootOptions
    {
        /// <summary>Use the sandbox API. Default false: the app defaults to live.</summary>
        public bool RequireSandbox = false;
        public string? ApiBaseOverride = null;
        public bool StartTelemetry = true;
        public bool AcquireSingleInstance = true;
        public bool PersistConfigChanges = true;
        public string? CleanupTempRoot = null;
        public bool StartupCleanup = true;
        /// <summary>How long the shell may wait on the core's session restore
        /// (-1: unbounded), bounded to 4 s on macOS.</summary>
        public int RestoreWaitMs = OperatingSystem.IsMacOS() ? 4000 : -1;
    }

    /// <summary>The outcome of one boot pass over the core's startup, exposed as a
    /// value so the shell and its tests read one outcome instead of inferring it.</summary>
    public sealed class CoreBootResult
    {
        /// <summary>Why the engine did or didn't start.</summary>
        public CoreBootStatus Status { get; internal set; }
        public string? Error { get; internal set; }
        public bool SandboxMode { get; internal set; }
        public string? DataDir { get; internal set; }
        public string? ConfigFile { get; internal set; }
        public string? ConfigSetAside { get; internal set; }
        public bool ConfigUnreadable { get; internal set; }
        public bool SessionRestored { get; internal set; }
        public bool SessionClearedForSchema { get; internal set; }
        public bool RestoreUnreadable { get; internal set; }
        public bool RestorePending { get; internal set; }
        public bool SessionRestoredLate { get; internal set; }
        public string? InstanceMechanism { get; internal set; }
        public long ElapsedMs { get; internal set; }
        public StartupCleanupResult? Cleanup { get; internal set; }
    }

    /// <summary>A session verdict with enough context for a subscriber to decide
    /// whether it is an account change or a name refresh of the same signed-in
    /// account. Immutable.</summary>
    public sealed class CoreSessionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// A null origin is stored as an empty string, so Origin is never null.
        /// </summary>
        internal CoreSessionChangedEventArgs(AuthState? previous, AuthState? current, string? origin)
        {
            Previous = previous;
            Current = current;
            Origin = origin ?? "";
        }

        public AuthState? Previous { get; }
        public AuthState? Current { get; }

        /// <summary>True when the verdict is signed-in (a token is present).</summary>
        public bool SignedIn => Current is not null && !string.IsNullOrEmpty(Current.Token);

        public string Origin { get; }

        /// <summary>Compares UserId (not display name), so a name refresh on the
        /// same account is never an account switch.</summary>
        public bool AccountChanged
        {
            get
            {
                // Example: Previous UserId "u1" and Current null give "u1" and "", so the account
                // changed. Two null states give "" and "", so it did not. The comparison is ordinal,
                // so IDs that differ only in case count as a change.
                var before = Previous == null ? "" : Previous.UserId ?? "";
                var after = Current == null ? "" : Current.UserId ?? "";
                return !string.Equals(before, after, StringComparison.Ordinal);
            }
        }
    }
}
