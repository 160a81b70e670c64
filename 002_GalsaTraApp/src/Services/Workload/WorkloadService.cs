/*
 * Runs workload measurement: the constructor wires a probe, clock, session registry, profiler,
 * spool queue, sender and capacity sampler from WorkloadServiceOptions, and Start launches two
 * below-normal background threads. The profiler thread calls Step once per one-second slot under
 * _stepLock. Step checks the opt-in, ticks the profiler, spools changed reports every 30 s and
 * wakes the sender, samples capacity every 50 to 70 s and builds an inventory hourly. The sender
 * thread wakes every 30 s or on that signal, sends, then saves the queue. Stop signals both
 * threads, waits briefly, drains final changes, saves and disposes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>
    /// Injection points. A null Probe or Clock falls back to a platform default, a null
    /// MeasureWorkUnits counts as always on, and a null Transport makes SendOnce do nothing.
    /// </summary>
    internal sealed class WorkloadServiceOptions
    {
        public IWorkloadProbe Probe;
        public IWorkloadClock Clock;
        public Func<bool> MeasureWorkUnits;
        public Func<bool> MeasureFootprint;
        public Func<string> Bearer;
        public Func<string> InstallationId;
        public WorkloadTransport Transport;
        public IWorkloadQueueStore Store;
        public Func<string> WorkspaceDir;
        public Func<int> CapacityJitterMs;
        public WorkloadProfilerOptions Profiler;
        /// <summary>
        /// With StartThreads false, Start loads the queue itself and creates no threads, so Step
        /// and SendOnce must be called directly. With InstallSink false, CoreWorkloadChannel is
        /// never given the sink.
        /// </summary>
        public bool StartThreads = true;
        public bool InstallSink = true;
    }

    /// <summary>
    /// Measures work-unit workload on a background thread and hands reports and capacity
    /// samples to a separate sender thread. Failures here are swallowed so they never stop
    /// or delay workflow execution.
    /// </summary>
    public sealed class WorkloadService : IDisposable
    {
        /// <summary>
        /// Periods in monotonic milliseconds. CapacityEveryMs is used only as the fallback delay
        /// when a custom jitter delegate throws.
        /// </summary>
        public const long TickMs = 1000L;
        public const long ReportEveryMs = 30000L;
        public const long CapacityEveryMs = 60000L;
        public const long InventoryEveryMs = 3600000L;
        public const long SaveEveryMs = 10000L;
        public const long OptionEveryMs = 2000L;

        private readonly WorkloadServiceOptions _o;
        private readonly IWorkloadProbe _os;
        private readonly IWorkloadClock _clock;
        private readonly WorkloadSessions _sessions;
        private readonly WorkloadProfiler _profiler;
        private readonly WorkloadQueue _queue;
        private readonly WorkloadSender _sender;
        private readonly CapacitySampler _capacity;
        private readonly CoreWorkloadChannel.Sink _sink;
        /// <summary>
        /// Serializes Step, the Load in Loop and the final drain in Stop; SendOnce does not take
        /// it.
        /// </summary>
        private readonly object _stepLock = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly AutoResetEvent _senderWake = new AutoResetEvent(false);
        private readonly Random _rnd = new Random();
        private Thread _thr;
        private Thread _send;
        private volatile bool _stop;
        private volatile WorkloadState _state;
        private bool _wasOn;
        private bool _started;
        private long _nextReport, _nextCapacity, _nextInventory, _lastSave;
        /// <summary>
        /// MinValue marks that no opt-in answer has been cached yet.
        /// </summary>
        private long _optAt = long.MinValue;
        private bool _optCached;
        /// <summary>
        /// -1 means unknown (off, stopped or before the first tick) and is surfaced as null by the
        /// properties below.
        /// </summary>
        private volatile int _sessionsNow = -1, _unitsNow = -1;

        internal WorkloadService(WorkloadServiceOptions o)
        {
            _o = o ?? new WorkloadServiceOptions();
            // A probe created here belongs to the service and is disposed in Stop; a supplied
            // probe is left to whoever supplied it.
            _os = _o.Probe ?? Platform.CreateWorkloadProbe();
            _clock = _o.Clock ?? SystemWorkloadClock.Instance;

            var popt = _o.Profiler ?? new WorkloadProfilerOptions();
            // When Profiler options are supplied, this assignment writes into the caller's object.
            if (_o.MeasureFootprint != null) popt.FootprintEnabled = _o.MeasureFootprint;

            // The session registry is given MeasureOn, so it reads the same cached opt-in answer.
            _sessions = new WorkloadSessions(_os, _clock, MeasureOn);
            _profiler = new WorkloadProfiler(_os, _clock, popt);
            _queue = new WorkloadQueue(_o.Store, () => _clock.UtcNow);
            _sender = new WorkloadSender(_queue, _o.Transport, _o.Bearer, _o.InstallationId, () => _clock.UtcNow);
            _capacity = new CapacitySampler(_os, _clock);

            _sink = new CoreWorkloadChannel.Sink
            {
                Register = r => _sessions.Register(r),
                Unregister = (p, t) => _sessions.Unregister(p, t)
            };
            _state = _os.Supported ? WorkloadState.Idle : WorkloadState.NotSupported;
        }

        public WorkloadState State { get { return _state; } }
        public int? AgentSessionsOpen { get { var n = _sessionsNow; return n < 0 ? null : n; } }
        public int? WorkUnitsRunning { get { var n = _unitsNow; return n < 0 ? null : n; } }
        public bool Supported { get { return _os.Supported; } }

        internal WorkloadProfiler Profiler { get { return _profiler; } }
        internal WorkloadQueue Queue { get { return _queue; } }
        internal WorkloadSender Sender { get { return _sender; } }
        internal WorkloadSessions Sessions { get { return _sessions; } }
        internal CoreWorkloadChannel.Sink Sink { get { return _sink; } }

        /// <summary>
        /// Caches the opt-in delegate for OptionEveryMs. After an answer at 1000 ms, a call at 2500
        /// ms reuses it (1500 &lt; 2000), and a call at 3000 ms asks again. A null delegate or one
        /// that throws counts as on.
        /// </summary>
        private bool MeasureOn()
        {
            var now = _clock.MonoMs;
            if (_optAt != long.MinValue && now - _optAt < OptionEveryMs) return _optCached;
            bool v;
            try { v = _o.MeasureWorkUnits == null || _o.MeasureWorkUnits(); }
            catch { v = true; }
            _optCached = v; _optAt = now;
            return v;
        }

        public void Start()
        {
            // Only the first call acts, even after Stop.
            if (_started) return;
            _started = true;
            if (!_os.Supported) { _state = WorkloadState.NotSupported; return; }
            // Without threads the queue is loaded here; with threads, Loop loads it under
            // _stepLock instead.
            if (!_o.StartThreads)
            {
                try { _queue.Load(); } catch { }
            }

            var now = _clock.MonoMs;
            _nextReport = now + ReportEveryMs;
            // The first capacity sample comes one jitter delay after start, inventory after 5 s,
            // and reports after one full period.
            _nextCapacity = now + Jitter();
            _nextInventory = now + 5000;
            _lastSave = now;

            if (_o.InstallSink) CoreWorkloadChannel.InstallSink(_sink);
            if (!_o.StartThreads) return;

            _thr = new Thread(Loop) { IsBackground = true, Name = "workload-profiler", Priority = ThreadPriority.BelowNormal };
            _thr.Start();
            _send = new Thread(SendLoop) { IsBackground = true, Name = "workload-sender", Priority = ThreadPriority.BelowNormal };
            _send.Start();
        }

        /// <summary>
        /// The default delay is 50,000 + Next(20001), so 50,000 to 70,000 ms inclusive. _rnd is
        /// locked because a Random instance must not be used from several threads at once.
        /// </summary>
        private int Jitter()
        {
            if (_o.CapacityJitterMs != null)
            {
                try { return _o.CapacityJitterMs(); } catch { return (int)CapacityEveryMs; }
            }
            lock (_rnd) return 50000 + _rnd.Next(20001);
        }

        /// <summary>
        /// Slots are anchored to the start time as due = start + k * TickMs, so a slow step does
        /// not push later slots back.
        /// </summary>
        private void Loop()
        {
            lock (_stepLock)
            {
                try { _queue.Load(); } catch { }
            }
            var start = _clock.MonoMs;
            long k = 0;
            while (!_stop)
            {
                var due = start + k * TickMs;
                var now = _clock.MonoMs;
                if (due > now)
                {
                    // A wake from Stop, a stray Set, or a wake that lands before the
                    // deadline all fall back through to the !_stop check above, so an
                    // early return is safe.
                    try { _wake.WaitOne((int)Math.Min(int.MaxValue, due - now)); } catch { }
                    continue;
                }

                // Example: with start 0 and k 3, due is 3000. If now is 5400 the lag is 2400, so k
                // becomes 5 and due 5000. Step runs for slot 5000, and the next due time is 6000.
                // An exception from Step is swallowed so that one bad tick does not end the
                // thread.
                if (now - due >= TickMs)
                {
                    // Fell behind by a whole tick or more: re-base once to the current slot
                    // instead of replaying every missed one.
                    k = (now - start) / TickMs;
                    due = start + k * TickMs;
                }

                try
                {
                    Step(due, k);
                }
                catch
                {
                }
                k++;
            }
        }

        /// <summary>
        /// Waits at most ReportEveryMs and returns early when Step spools reports or Stop signals.
        /// The stop flag is checked again after the wait, so the signal from Stop does not cause
        /// one last send.
        /// </summary>
        private void SendLoop()
        {
            while (!_stop)
            {
                try { _senderWake.WaitOne(TimeSpan.FromMilliseconds(ReportEveryMs)); }
                catch { }
                if (_stop) break;
                SendOnce();
            }
        }

        internal void SendOnce()
        {
            try
            {
                // Nothing is sent while measurement is off or no transport was given. Reports go
                // first, then an unforced capacity pass, then a save of whatever queue changes the
                // answers caused.
                if (!_os.Supported || !MeasureOn() || _o.Transport == null) return;
                _sender.SendReports();
                _sender.SendCapacity(false);
                _queue.SaveIfDirty();
            }
            catch
            {
            }
        }

        /// <summary>One scheduler tick. Internal for the harness; callers on live builds
        /// never invoke this directly (Start owns the thread).</summary>
        internal void Step(long slot, long k)
        {
            lock (_stepLock)
            {
                // The whole step runs under _stepLock and returns at once after Stop.
                if (_stop || !_os.Supported) return;

                var now = _clock.MonoMs;
                bool on = MeasureOn();
                // Only the on-to-off edge clears the sessions, profiler and queue; later off ticks
                // just report Off with unknown counts.
                if (!on)
                {
                    if (_wasOn) OptOut();
                    _wasOn = false;
                    _state = WorkloadState.Off;
                    _sessionsNow = -1; _unitsNow = -1;
                    return;
                }
                if (!_wasOn)
                {
                    _wasOn = true;
                    // Catch-up: if Off overlapped the periodic timers, inventory runs
                    // now and the rest self-correct on their next firing.
                    _nextInventory = Math.Min(_nextInventory, now);
                }

                var sessions = _sessions.Snapshot();
                // The profiler keeps ticking after all sessions end, for as long as HasOpenWork is
                // true.
                if (sessions.Count > 0 || _profiler.HasOpenWork)
                {
                    _profiler.Tick(slot, sessions);
                    if ((k & 1) == 0) _profiler.Machine();   // machine every 2 ticks
                    _state = WorkloadState.Measuring;
                }
                else _state = WorkloadState.Idle;

                _sessionsNow = sessions.Count;
                _unitsNow = _profiler.RunningUnits;

                // The sender is woken only when TakeChanges returned something to spool.
                if (now >= _nextReport)
                {
                    _nextReport = now + ReportEveryMs;
                    var changed = _profiler.TakeChanges(false);
                    if (changed.Count > 0)
                    {
                        _queue.Add(changed);
                        try { _senderWake.Set(); } catch { }
                    }
                }

                if (now >= _nextCapacity)
                {
                    _nextCapacity = now + Jitter();
                    string local;
                    // The sampler reads the sender's latency through a callback, which yields null
                    // once the value is more than ten minutes old.
                    var s = _capacity.Sample(_profiler.RunningUnits, sessions.Count, () => _sender.LatencyMs, out local);
                    if (s != null) _queue.AddSample(local, s);
                }

                if (now >= _nextInventory)
                {
                    _nextInventory = now + InventoryEveryMs;
                    string ws = null;
                    // A failure in the workspace lookup or the inventory build just skips this
                    // run; the next attempt is an hour later.
                    try { ws = _o.WorkspaceDir != null ? _o.WorkspaceDir() : null; } catch { }
                    string json = null;
                    try { json = WorkloadInventory.Build(_os, ws, null); } catch { }
                    if (json != null) _queue.SetCapability(json);
                }

                if (now - _lastSave >= SaveEveryMs)
                {
                    _lastSave = now;
                    _queue.SaveIfDirty();
                }
            }
        }

        /// <summary>
        /// Opting out discards everything measured and spooled, including reports that were never
        /// sent.
        /// </summary>
        private void OptOut()
        {
            _sessions.Clear();
            _profiler.Reset();
            _queue.Clear();
        }

        /// <summary>
        /// Only the first call acts.
        /// </summary>
        public void Stop()
        {
            if (_stop) return;
            _stop = true;
            try { _wake.Set(); _senderWake.Set(); } catch { }
            bool joined = true;
            // The profiler thread gets 2 s to end and the sender 1 s. If the profiler thread is
            // still running, the final drain and save below are skipped.
            try { if (_thr != null) joined = _thr.Join(2000); } catch { }
            try { if (_send != null) _send.Join(1000); } catch { }
            try { CoreWorkloadChannel.RemoveSink(_sink); } catch { }

            if (_os.Supported && joined)
                lock (_stepLock)
                {
                    // Interval close: turn-off drains whatever closed since the last
                    // cadence into the spool, then saves.
                    try
                    {
                        // The final drain uses TakeChanges(true), and only while the opt-in still
                        // holds and measurement was on or work is open.
                        if ((_wasOn || _profiler.HasOpenWork) && MeasureOn())
                            _queue.Add(_profiler.TakeChanges(true));
                    }
                    catch { }
                    try { _queue.SaveIfDirty(); } catch { }
                }

            _state = WorkloadState.Stopped;
            _sessionsNow = -1; _unitsNow = -1;
            try { _profiler.Dispose(); } catch { }
            try { _sessions.Dispose(); } catch { }
            try { if (_o.Probe == null) _os.Dispose(); } catch { }
        }

        public void Dispose() { Stop(); }
    }
}
