/*
 * Copies cloud reachability readings into the status bar. Tick samples three delegates: the reach
 * verdict, the failure reason and the last-success time. It writes only changed values, keeping
 * the previous reading if a source throws. Start creates the dispatcher timer and paints once
 * immediately. Pause and Resume stop and restart it, and Dispose stops it and drops the reference.
 */
using Avalonia.Threading;

namespace GalsaTra.App.Shell;

/// <summary>Cloud reachability. Pumps the status bar's reachability, last failure reason and
/// last success time from live signals every <see cref="Every"/>.</summary>
public sealed class CloudReachPump : System.IDisposable
{
    private readonly IStatusBar _status;
    private readonly System.Func<int> _reach;
    private readonly System.Func<string> _why;
    private readonly System.Func<System.DateTime> _lastOk;
    private DispatcherTimer _timer;

    public static readonly System.TimeSpan Every = System.TimeSpan.FromSeconds(5);

    /// <summary>
    /// Convenience form: failure reason and last success come from RemoteApi's static values, read
    /// on each tick.
    /// </summary>
    public CloudReachPump(IStatusBar status, System.Func<int> reach)
        : this(status, reach, () => RemoteApi.LastFailureWhy, () => RemoteApi.LastOkUtc)
    { }

    /// <summary>Primary ctor. Besides the reachability verdict, pumps the last
    /// failure reason into <see cref="IStatusBar.CloudWhy"/> and LAST GREEN into
    /// <see cref="IStatusBar.CloudLastOkUtc"/> — WHY a failed pull failed and since WHEN
    /// it has been failing are real data; guessing either is forbidden.
    /// The time seams are optional so existing constructions keep their behavior.</summary>
    public CloudReachPump(IStatusBar status, System.Func<int> reach,
        System.Func<string> why, System.Func<System.DateTime> lastOk)
    {
        // Status and reach are mandatory; why and lastOk may be null, in which case Tick skips
        // those fields.
        _status = status ?? throw new System.ArgumentNullException(nameof(status));
        _reach = reach   ?? throw new System.ArgumentNullException(nameof(reach));
        _why = why;
        _lastOk = lastOk;
    }

    /// <summary>Sample one reading. The delegate is invoked defensively so a throwing
    /// source can never crash the UI thread; a throw keeps the previous reading.</summary>
    public void Tick()
    {
        // If reach throws, Tick returns before touching any field, so reason and last-success also
        // keep their old values that tick.
        int r;
        try { r = _reach(); } catch { return; }
        // Collapses any count to a sign: 7 becomes 1, -3 becomes -1, and 0 stays 0.
        if (r > 0) r = 1; else if (r < 0) r = -1;   // INV.3 normalize
        if (_why is not null)
        {
            try
            {
                // A null reason is stored as the empty string, so the comparison below treats null
                // and "" alike.
                var why = _why() ?? "";        // SECRET-HANDLING: gate slugs/HTTP codes, never URLs
                if (_status.CloudWhy != why) _status.CloudWhy = why;
            }
            catch { /* keep the previous reading */ }
        }
        if (_lastOk is not null)
        {
            try
            {
                var t = _lastOk();
                if (_status.CloudLastOkUtc != t) _status.CloudLastOkUtc = t;
            }
            catch { }
        }
        // Written last, after the reason and time, so any listener reacting to the reach change
        // already sees updated reason and timestamp.
        if (_status.CloudReach != r) _status.CloudReach = r;   // only on real change
    }

    public void Start()
    {
        // Idempotent: a second Start while a timer exists does nothing.
        if (_timer is not null) return;
        // The DispatcherTimer raises Tick on the dispatcher thread, where the status-bar writes
        // happen.
        _timer = new DispatcherTimer { Interval = Every };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();                                 // paint the truth immediately, not 5s later
    }

    /// <summary>While the dot cannot be seen (e.g. occluded by the unlock takeover) the
    /// pump pauses, so its ticks draw no pixels nobody could see. Resume repaints the truth
    /// immediately.</summary>
    public bool Paused { get; private set; }
    public void Pause()
    {
        // Does nothing before Start or after Dispose (no timer), and nothing when already paused.
        if (_timer is null || Paused) return;
        Paused = true;
        try { _timer.Stop(); } catch { }
    }
    public void Resume()
    {
        // Mirrors Pause: only a started, currently paused pump restarts.
        if (_timer is null || !Paused) return;
        Paused = false;
        try { _timer.Start(); } catch { }
        Tick();                                 // paint the truth immediately
    }

    public void Dispose()
    {
        // After this Pause and Resume are no-ops, while Start would build a fresh timer since the
        // field is null again.
        try { _timer?.Stop(); } catch { }
        _timer = null;
    }
}
