/*
 * Turns OS sleep and wake into one Changed event that carries a PowerChange and a UTC time. On
 * Windows, Start registers a native suspend/resume callback and Stop removes it. On macOS, Start
 * first tries workspace observers. Only if those can't be installed does it run a background
 * thread that samples two clocks every two seconds and reports a suspend/resume pair when their
 * gap jumps. Start and Stop run under a per-instance lock, and a repeated Start returns true.
 * Raise swallows any exception a subscriber throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace GalsaTra
{
    // Shared event plumbing for the platform suspend/resume watchers.
    internal abstract class PowerEventsBase : IPowerEvents
    {
        public event Action<PowerChange, DateTime>? Changed;

        public abstract bool Start(out string why);
        public abstract void Stop();

        /// <summary>Inject a change directly.</summary>
        public void Feed(PowerChange change) => Raise(change, DateTime.UtcNow);

        /// <summary>
        /// The delegate is copied to a local first, so a subscriber removed on another thread
        /// between the null check and the call can't cause a null invocation.
        /// </summary>
        protected void Raise(PowerChange c, DateTime utc)
        {
            var cb = Changed;
            if (cb == null) return;
            try { cb(c, utc); } catch { /* an observer must never break the caller's path */ }
        }
    }

    // Native watcher: never polls. PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK)
    // with a function pointer, unregistered on Stop.
    // ---------------------------------------------------------------------------
    [SupportedOSPlatform("windows")]
    internal sealed class WindowsPowerEvents : PowerEventsBase
    {
        readonly object _lock = new object();
        IntPtr _handle = IntPtr.Zero;
        DeviceNotifyCallback? _cb;                       // held for the registration's lifetime — never collected

        const uint DEVICE_NOTIFY_CALLBACK = 2;
        internal const uint PBT_APMSTANDBY = 1;
        internal const uint PBT_APMSUSPEND = 4;
        internal const uint PBT_APMRESUMECRITICAL = 6;
        internal const uint PBT_APMRESUMESUSPEND = 7;
        internal const uint PBT_APMRESUMESTANDBY = 8;
        internal const uint PBT_APMRESUMEAUTOMATIC = 18; // unattended

        [StructLayout(LayoutKind.Sequential)]
        struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS { public IntPtr Callback; public IntPtr Context; }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint DeviceNotifyCallback(IntPtr context, uint type, IntPtr setting);

        [DllImport("powrprof.dll")]
        static extern uint PowerRegisterSuspendResumeNotification(uint flags,
            ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS recipient, out IntPtr handle);
        [DllImport("powrprof.dll")]
        static extern uint PowerUnregisterSuspendResumeNotification(IntPtr handle);

        /// <summary>
        /// Maps a PBT code to a change. Any code not listed gives null, and then no event is
        /// raised.
        /// </summary>
        internal static PowerChange? Translate(uint pbt) => pbt switch
        {
            PBT_APMSTANDBY or PBT_APMSUSPEND => PowerChange.Suspend,
            PBT_APMRESUMECRITICAL or PBT_APMRESUMESUSPEND or PBT_APMRESUMESTANDBY => PowerChange.Resume,
            _ => null,
        };

        public override bool Start(out string why)
        {
            lock (_lock)
            {
                // A second Start while already registered returns true and leaves why null.
                why = null!;
                if (_handle != IntPtr.Zero) return true;
                try
                {
                    // The delegate is stored in _cb before its pointer is taken, so it stays
                    // reachable for as long as the registration lives.
                    _cb = (ctx, type, setting) =>
                    {
                        var ch = Translate(type);
                        if (ch != null) Raise(ch.Value, DateTime.UtcNow);
                        return 0;                        // ERROR_SUCCESS
                    };
                    var p = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS
                    {
                        Callback = Marshal.GetFunctionPointerForDelegate(_cb),
                        Context = IntPtr.Zero,
                    };
                    uint r = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref p, out var h);
                    // On failure _cb is dropped, so a later Start builds a fresh delegate; why
                    // carries the returned status code.
                    if (r != 0 || h == IntPtr.Zero) { _cb = null; why = $"PowerRegisterSuspendResumeNotification error {r}"; return false; }
                    _handle = h;
                    return true;
                }
                catch (Exception e) { _cb = null; why = $"{e.GetType().Name}: {e.Message}"; return false; }
            }
        }

        public override void Stop()
        {
            lock (_lock)
            {
                if (_handle == IntPtr.Zero) return;
                // Unregistration errors are ignored. The handle and the delegate are cleared
                // either way, so Start can register again.
                try { PowerUnregisterSuspendResumeNotification(_handle); } catch { }
                _handle = IntPtr.Zero;
                _cb = null;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Mac: NSWorkspace sleep/wake observers, with the clock-gap detector below started only
    // when those observers can't be installed.
    // ---------------------------------------------------------------------------
    [SupportedOSPlatform("macos")]
    internal sealed class MacPowerEvents : PowerEventsBase
    {
        // Two detectors behind one event:
        //   (a) NSWorkspace will-sleep/did-wake observers — tried first;
        //   (b) the raw-monotonic-vs-uptime clock-gap detector on a background thread — only when
        //       no observer is available.
        // `Source` reports which one runs.
        System.Threading.Thread? _th;
        /// <summary>
        /// _th and _cts are set only in clocks mode, and _wsOn only in observer mode. Start treats
        /// either one as already running.
        /// </summary>
        System.Threading.CancellationTokenSource? _cts;
        private readonly IMacWorkspaceSleep? _ws;
        private bool _wsOn;
        internal string? Source { get; private set; }   // "clocks" | "nsworkspace" | null

        /// <summary>
        /// BeatMs is the sampling interval. A gap of SleepThresholdS seconds or less within one
        /// beat counts as noise, not as sleep.
        /// </summary>
        internal const int BeatMs = 2_000;
        internal const double SleepThresholdS = 15.0;

        internal MacPowerEvents() : this(new MacWorkspaceSleep()) { }
        /// <summary>
        /// Any IMacWorkspaceSleep can be supplied. With null, Start goes straight to the clock
        /// detector.
        /// </summary>
        internal MacPowerEvents(IMacWorkspaceSleep ws) => _ws = ws;
        readonly object _lock = new();

        [DllImport("/usr/lib/libSystem.dylib")]
        static extern ulong clock_gettime_nsec_np(uint clockId);
        internal const uint CLOCK_MONOTONIC_RAW = 4;
        internal const uint CLOCK_UPTIME_RAW = 8;

        /// <summary>
        /// Returns the seconds slept between two samples, from the deltas of the two clocks.
        /// Example: a beat containing a 600 s sleep gives continuous 602 and uptime 2, so 600 is
        /// returned. An ordinary beat gives about 2 and 2, so 0. A -1 delta from Step, meaning a
        /// clock went backward, also gives 0.
        /// </summary>
        internal static double SleptSeconds(double continuousS, double uptimeS)
        {
            if (continuousS < 0 || uptimeS < 0) return 0;          // non-monotonic — ignore the beat
            double slept = continuousS - uptimeS;
            return slept > SleepThresholdS ? slept : 0;
        }

        public override bool Start(out string why)
        {
            CancellationTokenSource cts;
            why = null!;
            lock (_lock)
            {
                // If either mode is already running, this returns true without installing
                // anything.
                if (_wsOn || _th != null) return true;
                string? wsWhy = null;
                if (_ws != null)
                {
                    bool ok = false;
                    // A failed Install or an exception leaves wsWhy set, so it can be joined into
                    // the final reason if the clocks fail too.
                    try { ok = _ws.Install(OnWorkspace, out wsWhy); }
                    catch (Exception e) { wsWhy = $"{e.GetType().Name}: {e.Message}"; }
                    if (ok) { _wsOn = true; Source = "nsworkspace"; return true; }
                }
                try
                {
                    // Fail fast if the clocks are unusable.
                    if (clock_gettime_nsec_np(CLOCK_MONOTONIC_RAW) == 0 || clock_gettime_nsec_np(CLOCK_UPTIME_RAW) == 0)
                    { why = Join(wsWhy, "clock_gettime_nsec_np returned 0"); return false; }
                }
                catch (Exception e) { why = Join(wsWhy, $"clock_gettime_nsec_np unavailable: {e.GetType().Name}"); return false; }
                cts = new System.Threading.CancellationTokenSource();          // a captured local, so Stop() nulling _cts can't break the loop
                _cts = cts;
                // The thread is a background thread, so it doesn't keep the process alive.
                _th = new System.Threading.Thread(() => Loop(cts.Token)) { IsBackground = true, Name = "GalsaTra power watch" };
                _th.Start();
                Source = "clocks";
                return true;
            }
        }

        /// <summary>
        /// Example: wsWhy "x" with clock reason "y" gives "NSWorkspace: x; y"; with no wsWhy, the
        /// result is only "y".
        /// </summary>
        static string Join(string? wsWhy, string clocksWhy)
        {
            return string.IsNullOrEmpty(wsWhy)
                ? clocksWhy
                : $"NSWorkspace: {wsWhy}; {clocksWhy}";
        }
        void OnWorkspace(PowerChange c) => Raise(c, DateTime.UtcNow);

        public override void Stop()
        {
            lock (_lock)
            {
                // Errors while removing the observer are ignored. The thread isn't joined; it
                // exits at its next wait because the token is cancelled.
                if (_wsOn) { try { _ws!.Remove(); } catch { } _wsOn = false; }
                if (_cts != null) { try { _cts.Cancel(); } catch { } }
                _cts = null; _th = null; Source = null;
            }
        }

        void Loop(CancellationToken stop)
        {
            // The first Step only records a baseline, and each later Step compares against the
            // previous sample.
            var det = new Detector();
            try
            {
                det.Step(clock_gettime_nsec_np(CLOCK_MONOTONIC_RAW), clock_gettime_nsec_np(CLOCK_UPTIME_RAW),
                         DateTime.UtcNow, out _, out _);                 // prime
                while (!stop.IsCancellationRequested)
                {
                    // WaitOne returns true as soon as the token is cancelled, so Stop ends the
                    // loop without waiting out the beat.
                    if (stop.WaitHandle.WaitOne(BeatMs)) break;
                    // Suspend is raised before Resume, with the suspend time set back by the
                    // seconds slept.
                    if (det.Step(clock_gettime_nsec_np(CLOCK_MONOTONIC_RAW), clock_gettime_nsec_np(CLOCK_UPTIME_RAW),
                                 DateTime.UtcNow, out var sus, out var res))
                    { Raise(PowerChange.Suspend, sus); Raise(PowerChange.Resume, res); }
                }
            }
            catch { /* the detector must never take the host down */ }
        }

        // Turns successive clock samples into a suspend/resume pair when the raw clock ran
        // ahead of uptime by more than the threshold.
        internal sealed class Detector
        {
            /// <summary>
            /// _cont and _up hold the previous samples in nanoseconds. _have stays false until the
            /// first sample arrives.
            /// </summary>
            ulong _cont, _up;
            bool _have;

            internal bool Step(ulong contNs, ulong upNs, DateTime nowUtc,
                               out DateTime suspendUtc, out DateTime resumeUtc)
            {
                double dC, dU;
                suspendUtc = resumeUtc = default;
                bool prime = !_have;
                // A sample smaller than the last one gives -1, which SleptSeconds rejects.
                dC = prime ? 0 : (contNs >= _cont ? (contNs - _cont) / 1e9 : -1);   // ns → s
                dU = prime ? 0 : (upNs >= _up ? (upNs - _up) / 1e9 : -1);
                // The baseline moves on every call, so each beat is judged alone and one sleep is
                // reported only once.
                _cont = contNs; _up = upNs; _have = true;
                if (prime) return false;                                    // can't interpret one sample
                double slept = SleptSeconds(dC, dU);
                if (slept <= 0) return false;
                resumeUtc = nowUtc;
                // Example: a sleep of 600 s gives resumeUtc = now and suspendUtc = now minus 600
                // s.
                suspendUtc = nowUtc.AddSeconds(-slept);
                return true;
            }
        }
    }
}
