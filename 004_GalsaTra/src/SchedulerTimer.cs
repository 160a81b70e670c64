/*
 * Runs periodic Tick callbacks on thread-pool threads through a System.Threading.Timer, behind a
 * Start, Stop, Interval and Dispose surface like the WinForms timer's. _enabled, _disposed and
 * _timer are read and changed under _lock, and each callback checks them again before calling
 * subscribers, so a tick already queued when Stop or Dispose runs is dropped. Start creates the
 * underlying timer once and later calls only reschedule it, while Stop parks it with an infinite
 * due time. Dispose is final and turns later Start calls into no-ops. Subscriber exceptions are
 * caught and passed to FO.Log, so one failing handler never stops later ticks.
 */
using System;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// GalsaTra 7.5.34: timer scheduler thread-pool-backed, NON dipendente dallo
    /// UI thread message pump. WinForms `System.Windows.Forms.Timer` invoca il
    /// callback nel thread message pump UI: in tray-only app il pump può
    /// rimanere bloccato da COM/apphost/modal/stall → Tick non arriva più → no
    /// sync.
    ///
    /// Differenza vs WinForms Timer:
    /// - Tick event invocato su thread threadpool, NON sull'UI thread.
    /// - Subscriber che toccano UI controls devono marshalare al UI thread
    ///   (vedi `UiMarshal`).
    /// - Callback delegate invocato come `EventHandler(sender, e)` per
    ///   compat con `tmr.Tick += handler` syntax.
    ///
    /// Backward-compat: subscribe pattern identico (`Tick += handler`),
    /// `Interval` property identica, `Start`/`Stop`/`Dispose` identici.
    /// </summary>
    public sealed class SchedulerTimer : IDisposable
    {
        /// <summary>
        /// Created by the first Start and kept across Stop, so a restart only reschedules it; only
        /// Dispose sets it back to null.
        /// </summary>
        private System.Threading.Timer _timer;
        private int _intervalMs;
        private bool _enabled;
        private bool _disposed;
        private long _tickCount;
        private readonly object _lock = new object();

        /// <summary>
        /// Optional UI marshal hook. Se settato, eventi
        /// `Tick` vengono invocati passando per questo hook (es. Control.BeginInvoke
        /// se subscriber tocca UI controls). Se null, invocazione diretta su
        /// threadpool thread.
        /// </summary>
        public Action<Action> UiMarshal;

        /// <summary>nome site (per log diagnostici).</summary>
        public string SiteName;

        public int Interval
        {
            get { return _intervalMs; }
            // While stopped this only stores the value, which takes effect at the next Start;
            // while running, both due time and period restart from now, so the next tick comes one
            // full new interval later.
            set
            {
                _intervalMs = value;
                lock (_lock)
                {
                    if (_timer != null && _enabled && !_disposed)
                    {
                        // Reschedule live (close to WinForms Timer Interval setter behavior)
                        try { _timer.Change(_intervalMs, _intervalMs); }
                        catch { /* race vs Dispose */ }
                    }
                }
            }
        }

        public bool Enabled
        {
            get { lock (_lock) { return _enabled && !_disposed; } }
        }

        /// <summary>Metric: number of Tick callbacks invocati dalla start.</summary>
        public long TickCount { get { return Interlocked.Read(ref _tickCount); } }

        public event EventHandler Tick;

        public void Start()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _enabled = true;
                // A zero or negative interval falls back to 1000 ms, and that value replaces the
                // one stored in Interval.
                if (_intervalMs <= 0) _intervalMs = 1000;
                if (_timer == null)
                {
                    // The first tick arrives one interval after Start, not at once. The timer does
                    // not wait for a running callback, so a handler slower than the interval can
                    // overlap the next tick.
                    _timer = new System.Threading.Timer(
                        _ => OnTick(),
                        null,
                        _intervalMs,  // first tick after interval
                        _intervalMs); // periodic
                }
                else
                {
                    try { _timer.Change(_intervalMs, _intervalMs); }
                    catch { }
                }
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _enabled = false;
                if (_timer != null)
                {
                    // The timer object stays allocated so a later Start can reuse it through
                    // Change.
                    try { _timer.Change(Timeout.Infinite, Timeout.Infinite); }
                    catch { /* race vs Dispose */ }
                }
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _enabled = false;
                if (_timer != null)
                {
                    try { _timer.Dispose(); } catch { }
                    _timer = null;
                }
            }
        }

        private void OnTick()
        {
            // Operazioni sicure: check disposed via lock rapido
            bool doInvoke;
            // Checked again here because a callback can already be queued on the pool when Stop or
            // Dispose runs.
            lock (_lock) { doInvoke = _enabled && !_disposed; }
            if (!doInvoke) return;
            var h = Tick;
            if (h == null) return;
            // Counted before the handler runs, so TickCount includes ticks whose handler or
            // marshal later failed, but not ticks skipped for being stopped or having no
            // subscriber.
            Interlocked.Increment(ref _tickCount);
            if (UiMarshal != null)
            {
                try
                {
                    // The handler's exceptions are caught inside the marshalled delegate because
                    // it runs on whatever thread UiMarshal chooses, outside this try block.
                    UiMarshal(() => {
                        try
                        { h(this, EventArgs.Empty); }
                        catch (Exception ex)
                        {
                            try { FO.Log("SCHEDULER_TIMER_TICK_HANDLER_FAIL site=" + (SiteName ?? "?") + " ex=" + ex.Message); } catch { }
                        }
                    });
                }
                catch (Exception ex)
                {
                    try { FO.Log("SCHEDULER_TIMER_UI_MARSHAL_FAIL site=" + (SiteName ?? "?") + " ex=" + ex.Message); } catch { }
                }
            }
            else
            {
                try
                { h(this, EventArgs.Empty); }
                catch (Exception ex)
                {
                    try { FO.Log("SCHEDULER_TIMER_TICK_HANDLER_FAIL site=" + (SiteName ?? "?") + " ex=" + ex.Message); } catch { }
                }
            }
        }
    }
}
