/*
 * Holds at most one pending launch and decides, on the dispatch thread, when to open it. Attach
 * routes launches from AppToastLaunch through the post action into OnLaunch, which claims the
 * nonce, stores the target, tries once and then starts a one-second timer whose ticks post Try
 * again. Try asks AppToastLaunch.Decide using the sign-in state and site lookup, and on any final
 * step clears the pending target and stops the timer before opening outside the lock. Dispose
 * clears the pending target and detaches from AppToastLaunch.
 */
using System;
using Avalonia.Threading;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Services.Notifications;

namespace GalsaTra.App.Services.Activation
{
    // Turns a well-formed launch into something the user would notice. Its
    // behaviour is injected so tests can drive it.
    public sealed class LaunchOpener : IDisposable
    {
        public static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(1);

        readonly IServiceHub _hub;
        readonly Action _front;
        readonly IShellClock _clock;
        readonly Action<Action> _post;
        readonly Func<bool> _signedIn;
        readonly Func<string, bool> _knownSite;
        readonly Action<AppToastLaunch.Target> _open;
        readonly object _lk = new object();
        AppToastLaunch.Target _pending;
        DateTime _at;
        DateTime _signedAt;
        IShellTimer _timer;
        bool _disposed;
        public int Opened { get; private set; }
        // The last decision taken, so a support bundle shows whether a launch was
        // still waiting when the problem was observed.
        public string LastStep { get; private set; } = "";

        /// <summary>
        /// Each omitted dependency takes its default: the system clock, posting to the Avalonia UI
        /// thread, CoreBoot's sign-in flag, the config lookup in KnownSite, and NoticeTargets.Open
        /// with the hub and the front action.
        /// </summary>
        public LaunchOpener(IServiceHub hub, Action bringToFront, IShellClock clock = null,
                            Action<Action> post = null, Func<bool> signedIn = null,
                            Func<string, bool> knownSite = null, Action<AppToastLaunch.Target> open = null)
        {
            _hub = hub;
            _front = bringToFront;
            _clock = clock ?? SystemShellClock.Instance;
            _post = post ?? (a => Dispatcher.UIThread.Post(a));
            _signedIn = signedIn ?? (() => CoreBoot.IsSignedIn);
            _knownSite = knownSite ?? KnownSite;
            _open = open ?? (t => NoticeTargets.Open(_hub, t, _front));
        }

        // Every launch is posted to the dispatch thread.
        public void Attach()
        {
            // The launch is only posted here; claiming and timing happen later in OnLaunch on the
            // dispatch thread.
            AppToastLaunch.Attach(t => _post(() => OnLaunch(t)));
        }

        // One outstanding launch. The newest wins, which is right: the newest
        // toast is the one the user last saw.
        public void OnLaunch(AppToastLaunch.Target t)
        {
            if (t == null) return;
            // A duplicate nonce is the same launch.
            if (!AppToastLaunch.Claim(t.Nonce)) { LastStep = "claimed"; return; }
            lock (_lk)
            {
                if (_disposed) return;
                _pending = t;
                _at = _clock.UtcNow;
                // A replacing launch restarts both waits, so it gets the full sign-in and site
                // windows from its own click.
                _signedAt = DateTime.MinValue;
            }
            Try();
            lock (_lk)
            {
                if (_pending == null || _disposed) return;
                if (_timer == null)
                    _timer = _clock.Start(RetryEvery, RetryEvery, () => _post(Try));
            }
        }

        // Dispatch thread only. The whole decision and clear run under the lock,
        // which is the same one OnLaunch holds while it replaces _pending.
        void Try()
        {
            AppToastLaunch.Target t;
            AppToastLaunch.Step step;
            lock (_lk)
            {
                t = _pending;
                if (t == null || _disposed) { StopTimer(); return; }
                var now = _clock.UtcNow;
                bool signedIn = false;
                try { signedIn = _signedIn(); } catch (Exception) { }
                // The site-config wait runs from the first observed sign-in rather
                // than starting back at the click, so the whole wait is bounded by
                // SignInWaitMs plus SiteWaitMs.
                if (signedIn && _signedAt == DateTime.MinValue) _signedAt = now;
                bool site = false;
                try { site = _knownSite(t.Site); } catch (Exception) { }
                step = AppToastLaunch.Decide(t, signedIn,
                    site,
                    (long)(now - _at).TotalMilliseconds,
                    signedIn ? (long)(now - _signedAt).TotalMilliseconds : 0);
                LastStep = step.ToString();
                if (step == AppToastLaunch.Step.Wait) return;
                // Clearing inside the lock means a tick already posted finds nothing pending and
                // stops instead of opening twice.
                _pending = null;
                StopTimer();
            }
            try { FO.Log("TOAST_LAUNCH_OPEN step=" + step + " kind=" + t.Kind); } catch (Exception) { }
            if (step == AppToastLaunch.Step.Drop) return;
            // Counts both a direct open and the projects fallback, but not a drop.
            Opened++;
            // The fallback target carries no nonce or site, only the projects kind.
            if (step == AppToastLaunch.Step.Projects) _open(new AppToastLaunch.Target { Kind = AppToastLaunch.KProjects });
            else _open(t);
        }

        void StopTimer()
        {
            var tm = _timer;
            _timer = null;
            if (tm != null) { try { tm.Dispose(); } catch (Exception) { } }
        }

        // A site name is matched case-insensitively.
        static bool KnownSite(string site)
        {
            if (string.IsNullOrEmpty(site)) return false;
            try
            {
                if (!CoreBoot.IsLoaded) return false;
                // The site keys are enumerated under CoreBoot's config lock, and an unloaded
                // config counts as not known.
                lock (CoreBoot.ConfigLock)
                {
                    var cfg = CoreBoot.Config;
                    if (cfg != null && cfg.Sites != null)
                        foreach (var k in cfg.Sites.Keys)
                            if (string.Equals(k, site, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        public void Dispose()
        {
            lock (_lk) { _disposed = true; _pending = null; StopTimer(); }
            // Detaching also discards any launches AppToastLaunch had queued.
            AppToastLaunch.Attach(null);
        }
    }
}
