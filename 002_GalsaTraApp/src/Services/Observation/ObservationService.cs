/*
 * Runs the core's observation pass (CoreRowsBridge.Observe, the remote file walk of one site) for
 * every project the signed-in account sees. Start arms one timer: the first round comes after
 * AutoStartDelay, later rounds every RoundInterval, which matches the core's own limit of one pass
 * per site per minute. A round runs only while someone is signed in, lets one round run at a time
 * on the background lane, and skips sites that still need setup (no host or no usable credential)
 * and sites whose FTP account an agent is using right now. VisibleSites names the projects an
 * account sees: the registry's visible rows for that account, or, with no registry rows, the
 * configured sites that are neither non-member access nor known to be gone from the server.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GalsaTra.App.Services.Background;

namespace GalsaTra.App.Services.Observation
{
    public sealed class ObservationService : IDisposable
    {
        /// <summary>Wait before the first round, the same settle time the shell gives the
        /// post-boot round.</summary>
        public static readonly TimeSpan AutoStartDelay = TimeSpan.FromSeconds(16);
        /// <summary>The core observes a site at most once a minute, so rounds come no faster.</summary>
        public static readonly TimeSpan RoundInterval = TimeSpan.FromSeconds(60);

        private readonly ObservationOptions _o;
        private readonly IShellClock _clock;
        private readonly Action<Action> _bg;
        private readonly Action<string, SC, string> _observe;
        private readonly object _lk = new object();
        private IShellTimer _timer;
        private bool _started;
        private int _inFlight;
        private int _rounds;

        public ObservationService(ObservationOptions options = null)
        {
            _o = options ?? new ObservationOptions();
            _clock = _o.Clock ?? SystemShellClock.Instance;
            _bg = _o.Background ?? ((Action a) => ThreadPool.QueueUserWorkItem(_ => { try { a(); } catch (Exception e) { Log("OBSERVE work " + e.GetType().Name); } }));
            _observe = _o.Observe ?? CoreRowsBridge.Observe;
        }

        /// <summary>Rounds that went past the sign-in check.</summary>
        public int Rounds { get { return Volatile.Read(ref _rounds); } }

        public void Start()
        {
            IShellTimer t;
            lock (_lk) { if (_started) return; _started = true; }
            t = _clock.Start(_o.AutoStartDelay, RoundInterval, Round);
            bool keep;
            lock (_lk) { keep = _started; if (keep) _timer = t; }
            if (!keep) { try { t.Dispose(); } catch { } }
        }

        public void Stop()
        {
            IShellTimer t;
            lock (_lk) { if (!_started) return; _started = false; t = _timer; _timer = null; }
            try { t?.Dispose(); } catch { }
        }

        public void Dispose() { Stop(); }

        /// <summary>One pass over the visible sites; a round still running makes this one a no-op.</summary>
        internal void Round()
        {
            lock (_lk) { if (!_started) return; }
            AuthState s = CoreBoot.Session;
            if (s == null || string.IsNullOrEmpty(s.Token)) return;
            if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return;
            Interlocked.Increment(ref _rounds);
            List<KeyValuePair<string, SC>> due = new List<KeyValuePair<string, SC>>();
            try
            {
                AC cfg = CoreBoot.Config;
                if (cfg != null && cfg.Sites != null)
                    lock (CoreBoot.ConfigLock)
                    {
                        foreach (string id in VisibleSites(cfg, s.UserId ?? ""))
                        {
                            SC sc;
                            if (!cfg.Sites.TryGetValue(id, out sc) || sc == null) continue;
                            if (string.IsNullOrEmpty(sc.Ho) || !sc.HasUsableCredential()) continue;
                            if (CoreRowsBridge.ObserveYieldsToAgent(id, sc, cfg.Sites)) continue;
                            due.Add(new KeyValuePair<string, SC>(id, sc));
                        }
                    }
            }
            catch (Exception e) { Log("OBSERVE sites " + e.GetType().Name); }
            if (due.Count == 0) { Volatile.Write(ref _inFlight, 0); return; }
            string bearer = s.Token;
            _bg(() =>
            {
                try
                {
                    foreach (var kv in due)
                    {
                        lock (_lk) { if (!_started) break; }
                        try { _observe(kv.Key, kv.Value, bearer); }
                        catch (Exception e) { Log("OBSERVE " + kv.Key + " " + e.GetType().Name); }
                    }
                }
                finally { Volatile.Write(ref _inFlight, 0); }
            });
        }

        /// <summary>The sites the account sees, in the registry's order (callers hold ConfigLock).
        /// An id can be one the config does not hold yet.</summary>
        public static IEnumerable<string> VisibleSites(AC cfg, string user)
        {
            var ids = new List<string>();
            if (!string.IsNullOrEmpty(user))
            {
                try
                {
                    var rows = ProjectRegistryStore.GetVisibleProjects(user);
                    if (rows != null)
                        foreach (var r in rows)
                            if (r != null && !string.IsNullOrEmpty(r.SiteName) && !ids.Contains(r.SiteName)) ids.Add(r.SiteName);
                }
                catch (Exception e) { Log("OBSERVE registry " + e.GetType().Name); }
            }
            if (ids.Count > 0 || cfg == null || cfg.Sites == null) return ids;
            foreach (var kv in cfg.Sites)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                if (CoreRowsBridge.IsNonMemberAccess(kv.Key)) continue;
                if (ProjectRegistryStore.StatusOf(user, kv.Key) == "not_on_server") continue;
                ids.Add(kv.Key);
            }
            return ids;
        }

        static void Log(string s) { try { FO.Log(s); } catch { } }
    }
}
