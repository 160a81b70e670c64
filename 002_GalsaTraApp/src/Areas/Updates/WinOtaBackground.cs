/*
 * Checks for updates while the app runs, without downloading anything. Start fires one immediate
 * background check through StartupCheck, then arms a one-shot timer. The timer callback runs Tick
 * and re-arms the timer with the delay Tick returns, so only one timer period is ever pending.
 * Each check sets the indicator and passes candidate results to Handle, which defers the dot and
 * the prompt to StartupUpdateFlow. Results raised by the service's RequiredUpdateFound event enter
 * the same path through Dispatch. Failures raise ConsecutiveFailures, which selects and persists
 * the Core backoff delay, and an answer without an error clears it. Stop unhooks the event and
 * disposes the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// The periodic check of a running instance. This is what makes the
    /// update indicator appear while the user has not just asked for a
    /// manual check.
    ///
    /// The probe runs on a background thread, holds an
    /// in-process guard, and never downloads.  When an update is found it
    /// pushes the result through the same
    /// <see cref="StartupUpdateFlow"/> the startup check uses, so the
    /// rules that decide when a dialog may appear are not duplicated
    /// here.  UI work is dispatched to the UI thread.  Everything is
    /// contained: a failure of this background path never reaches the
    /// user and never disturbs the shell.
    /// </summary>
    public sealed class WinOtaBackground : IDisposable
    {
        private readonly CoreUpdatesService _svc;
        private readonly Options _o;
        private Timer _timer;
        /// <summary>
        /// 0 when idle and 1 while a periodic probe runs. It is switched with Interlocked, so
        /// overlapping Tick calls cannot probe at the same time.
        /// </summary>
        private int _guard;
        /// <summary>
        /// Volatile so the timer thread sees a Stop made on another thread.
        /// </summary>
        private volatile bool _stopped;
        /// <summary>
        /// Kept in a field so Stop can unsubscribe the same delegate instance the constructor
        /// subscribed.
        /// </summary>
        private readonly Action<StartupOTAInfo> _onRequired;

        /// <summary>Consecutive failed checks (the input of the Core backoff).</summary>
        public int ConsecutiveFailures { get; private set; }
        /// <summary>How many periodic checks ran since the app launched.</summary>
        public int Ticks { get; private set; }
        /// <summary>The delay chosen for the next check (after jitter), in ms.</summary>
        public int LastNextMs { get; private set; }
        /// <summary>What the last automatic prompt decision did.</summary>
        public StartupUpdateFlow.Result LastHandle { get; private set; }

        public sealed class Options
        {
            public WinOtaEngine Engine;
            public IUpdatePromptStore Store;
            public IUpdateIndicator Dot;
            public Visual Owner;
            /// <summary>
            /// Decides how UI work is dispatched. When it is null, Post runs the action inline on
            /// the calling thread.
            /// </summary>
            public Action<Action> Post;
            /// <summary>
            /// Passed unchanged to StartupUpdateFlow.HandleAsync.
            /// </summary>
            public Func<string, Task<bool>> Ask;
            /// <summary>Failures carried over from the previous session, so the first backoff grows.</summary>
            public int InitialFailures;
            /// <summary>
            /// Tick probes when either of these two returns true. By default automatic checks are
            /// always on, and the Core decides whether a check is due while they are off.
            /// </summary>
            public Func<bool> AutomaticChecks = () => true;
            public Func<bool> DueWhenOff = CoreOtaWin.AutoChecksOff.DueNow;
            public Func<int, int> Jitter = CoreOtaWin.Jitter;
            /// <summary>
            /// Receives the failure count, the UTC time of the next attempt and a reason string.
            /// </summary>
            public Action<int, DateTime, string> SaveBackoff = (n, next, why) =>
                OTAState.SaveBackoffState(n, next, why);
            /// <summary>
            /// The default resets the Core's persisted backoff only when it has failures recorded.
            /// </summary>
            public Action ResetBackoff = () =>
            {
                if (OTAState.ConsecutiveFailures > 0) OTAState.ResetBackoff();
            };
            /// <summary>
            /// Delay before the first timer tick, counted after the immediate startup check. Start
            /// clamps a negative value to zero.
            /// </summary>
            public int FirstPeriodicMs = 30000;
        }

        public WinOtaBackground(CoreUpdatesService svc, Options o)
        {
            _svc = svc ?? throw new ArgumentNullException("svc");
            // Null options become defaults, and a missing engine is created here, so later code
            // calls _o.Engine without null checks.
            _o = o ?? new Options();
            if (_o.Engine == null) _o.Engine = new WinOtaEngine();
            // A negative carried-over count is clamped to 0.
            ConsecutiveFailures = Math.Max(0, _o.InitialFailures);
            _onRequired = info => Dispatch(info);
            _svc.RequiredUpdateFound += _onRequired;
        }

        /// <summary>
        /// Exceptions from the dispatcher or from the action are swallowed, so the background path
        /// does not throw.
        /// </summary>
        private void Post(Action a)
        {
            Action<Action> p = _o.Post;
            if (p != null)
            {
                try { p(a); }
                catch { }
            }
            else
            {
                try { a(); }
                catch { }
            }
        }

        /// <summary>
        /// A required update calls Handle directly on the calling thread. The returned task is
        /// discarded, and the try covers only what Handle throws before its first await. Every
        /// other result is posted through Post.
        /// </summary>
        private void Dispatch(StartupOTAInfo info)
        {
            // A forced update MUST NOT wait for the UI thread: an
            // unattended kiosk would otherwise discover the requirement
            // late, or not at all (LANE9_3 / feedback_e2e_validate).
            if (info != null && info.Result == OTAResult.UpdateRequired)
            {
                try { Handle(info); }
                catch { }
                return;
            }
            Post(() => Handle(info));
        }

        private void SetDot(bool v)
        {
            IUpdateIndicator d = _o.Dot;
            // The indicator is written through Post, so it changes on the dispatching thread.
            if (d != null) Post(() => d.UpdateAvailable = v);
        }

        public void Start()
        {
            // After Stop, Start does nothing.
            if (_stopped) return;
            // The first CHECK is not delayed: a requirement that the launch
            // chooser missed (server unreachable then) would otherwise
            // wait ~30 s.  It runs on a background thread; only a real
            // update reaches the flow.
            StartupCheck();
            // StartupCheck's task is not awaited, so the timer is armed at once. With the default
            // 30000 ms, the first Tick runs about 30 s after Start, whether or not the startup
            // check has finished. The Timeout.Infinite period makes the timer one-shot, and
            // OnTimer re-arms it.
            _timer = new Timer(_ => OnTimer(), null, Math.Max(0, _o.FirstPeriodicMs), Timeout.Infinite);
        }

        private void OnTimer()
        {
            if (_stopped) return;
            int next;
            // A Tick that throws schedules the next check at a jittered 60 s and leaves the
            // failure count untouched.
            try { next = Tick(); }
            catch
            {
                next = _o.Jitter(60 * 1000);
            }
            // Checked again because Stop may have disposed the timer while Tick ran. Change on a
            // disposed timer throws, and that exception is swallowed.
            if (_stopped) return; // Stop() may have run while the probe was in flight
            try { _timer?.Change(next, Timeout.Infinite); } catch { }
        }

        public void Stop()
        {
            // The flag is set before the timer is disposed, so a callback already running sees it
            // and does not re-arm.
            _stopped = true;
            try { _svc.RequiredUpdateFound -= _onRequired; } catch { }
            try { _timer?.Dispose(); } catch { }
            _timer = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// The check at app start (4.1.2): runs once, on a background
        /// thread, and puts the result through the same flow as the
        /// periodic check.  It downloads NOTHING.  Every failure is
        /// contained: no error ever reaches the user from here.
        /// </summary>
        public Task StartupCheck()
        {
            // Takes no _guard and counts no failures. A null result returns without touching the
            // dot. Unlike the periodic check, an Error result also clears the dot here, because
            // offer is false. Only available and required results reach Dispatch.
            return Task.Run(() =>
            {
                try
                {
                    StartupOTAInfo info = _o.Engine.CheckBackground();
                    if (info == null) return;
                    bool offer = info.Result == OTAResult.UpdateAvailable ||
                                 info.Result == OTAResult.UpdateRequired;
                    SetDot(offer);
                    if (info.Result == OTAResult.UpToDate ||
                        info.Result == OTAResult.Error)
                    {
                        if (info.Result == OTAResult.Error)
                            try { FO.Log("STARTUP OTA: errore non bloccante -> " + info.ErrorMessage); } catch { }
                        return;
                    }
                    Dispatch(info);
                }
                catch (Exception ex)
                {
                    try { FO.Log("STARTUP OTA: controllo all'avvio fallito: " + ex.GetType().Name + " " + ex.Message); } catch { }
                }
            });
        }

        /// <summary>
        /// One periodic cycle (4.1.3).  Testable: it does not need the UI
        /// thread or the original Owner, and it does not download - it
        /// only runs the probe and, on a candidate,
        /// re-enters the common handler (gate + dot).  Returns the delay
        /// in milliseconds for the next cycle (with jitter): the normal
        /// interval after a success or while checks are off, the Core
        /// backoff after a failure.
        /// </summary>
        public int Tick()
        {
            // Counts every call, including calls that return early below.
            Ticks++;

            // With automatic checks off, nothing fetches in this session
            // unless the Core says a check is due anyway.  The task still
            // exists so a setting turned back on is noticed.
            if (!_o.AutomaticChecks() && !_o.DueWhenOff())
            {
                LastNextMs = _o.Jitter(60 * 1000);
                return LastNextMs;
            }

            // CompareExchange sets 1 only when the value was 0. A non-zero return means another
            // Tick still holds the guard.
            if (Interlocked.CompareExchange(ref _guard, 1, 0) != 0)
            {
                // A probe is already in flight: ask again soon.
                LastNextMs = _o.Jitter(60 * 1000);
                return LastNextMs;
            }

            bool failed;
            try
            {
                failed = TickCheck();
            }
            catch (Exception ex)
            {
                try { FO.Log("OTA PERIODIC: errore -> " + ex.Message); } catch { }
                failed = true;
            }
            finally
            {
                // Released in finally, so an exception from TickCheck cannot leave the guard set
                // and block every later probe.
                Interlocked.Exchange(ref _guard, 0);
            }

            int next;
            if (failed)
            {
                // The count is raised before BackoffMs is asked. A first failure asks for
                // BackoffMs(1), and with InitialFailures 2 carried over it asks for BackoffMs(3).
                // The time of the next attempt is then persisted.
                ConsecutiveFailures++;
                next = CoreOtaWin.BackoffMs(ConsecutiveFailures);
                try { FO.Log("LANE9_3 OTA_BACKOFF_APPLIED consecutive_failures=" + ConsecutiveFailures + " next_ms=" + next); } catch { }
                try { _o.SaveBackoff(ConsecutiveFailures, DateTime.UtcNow.AddMilliseconds(next), "ota_check_failed"); } catch { }
            }
            else
            {
                // After a success the base interval is a fixed 60 s, and the persisted backoff is
                // reset.
                next = 60 * 1000;
                try { _o.ResetBackoff(); } catch { }
            }
            // Jitter is applied to both the backoff and the normal interval. LastNextMs records
            // the value the timer will actually use.
            LastNextMs = _o.Jitter(next);
            return LastNextMs;
        }

        /// <summary>
        /// True when the cycle ended in failure (the Core drove the
        /// backoff).  An up-to-date answer is a success.
        /// </summary>
        private bool TickCheck()
        {
            // A null result counts as a failure. An Error leaves the dot as it was, so a dot shown
            // by an earlier result stays. NoUpdate clears both the dot and the failure count. Any
            // other result that is not an offer returns false and keeps the count.
            StartupOTAInfo info = _o.Engine.CheckBackground();
            if (info == null) return true;
            bool offer = info.Result == OTAResult.UpdateAvailable ||
                         info.Result == OTAResult.UpdateRequired;
            if (info.Result != OTAResult.Error) SetDot(offer);

            if (info.Result == OTAResult.UpToDate)
            {
                if (ConsecutiveFailures > 0)
                {
                    try { FO.Log("LANE9_3 OTA_BACKOFF_RESET (was=" + ConsecutiveFailures + " consecutive failures)"); } catch { }
                }
                ConsecutiveFailures = 0;
                return false;
            }

            bool failed = info.Result == OTAResult.Error;
            if (offer)
            {
                // 4.1.3: the Core gate decides whether a prompt is shown;
                // on a required version it proceeds to the app's install
                // handler.
                try { FO.Log("OTA PERIODIC: update rilevato -> gate del prompt (auto-install solo se obbligatorio)"); } catch { }
                Dispatch(info);
                // An offer resets the count and returns false, because failed is true only for
                // Error.
                ConsecutiveFailures = 0;
            }
            return failed;
        }

        /// <summary>
        /// Puts a check result through the common prompt flow, which
        /// drives both the dot and the prompt.
        /// </summary>
        public async Task<StartupUpdateFlow.Result> Handle(StartupOTAInfo info)
        {
            // An install already running owns the Restart Later window and the
            // process: prompting here would race it (the "popup during update").
            bool inProgress;
            // If InstallInProgress throws, the install is treated as not running, and the flow
            // continues.
            try { inProgress = _o.Engine.InstallInProgress(); } catch { inProgress = false; }
            if (inProgress)
            {
                try { FO.Log("STARTUP OTA: esito del controllo ignorato (aggiornamento gia' in corso)"); } catch { }
                return LastHandle = StartupUpdateFlow.Result.Ignored;
            }
            // Un errore non arriva al flusso del prompt.
            if (info == null || info.Result == OTAResult.Error)
            {
                return LastHandle = StartupUpdateFlow.Result.Ignored;
            }
            // Converts the engine result into the UpdateCheck that the shared flow and the log
            // line below read.
            UpdateCheck check = _svc.FromEngine(info);
            try
            {
                FO.Log("STARTUP OTA: " +
                    (check.Outcome == UpdateOutcome.UpdateRequired ? "OBBLIGATORIO" : "disponibile") +
                    " v" + check.AvailableVersion);
            }
            catch { }
            StartupUpdateFlow.Result r;
            try
            {
                // Any exception from the flow is recorded as Ignored, so callers always get a
                // result and LastHandle is always set.
                r = await StartupUpdateFlow.HandleAsync(_o.Owner, check, _svc, _o.Store, _o.Dot, _o.Ask);
            }
            catch (Exception ex)
            {
                try { FO.Log("STARTUP OTA: domanda d'aggiornamento non riuscita: " + ex.GetType().Name); } catch { }
                r = StartupUpdateFlow.Result.Ignored;
            }
            return LastHandle = r;
        }
    }
}
