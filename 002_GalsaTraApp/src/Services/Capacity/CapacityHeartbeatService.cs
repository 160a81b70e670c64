/*
 * Runs a background thread that, while a signed-in user has sharing switched on, builds a capacity
 * beat from the probe, the options' callbacks and provider detection, and posts it through the
 * options' transport. Loop calls Step, which holds a lock and measures its own CPU cost; StepCore
 * first checks the retry window, sign-in and the sharing switch, then Fill gathers the readings.
 * The reply decides what happens next: a 400 may strip provider states or one named field and
 * resend, while outages, 401 and other refusals set a wait that later passes honour. All timing
 * uses one monotonic millisecond clock, Start must run before beats happen on their own, and Stop
 * ends the thread and disposes a probe this class created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Services.Workload;

namespace GalsaTra.App.Services.Capacity;

/// <summary>
/// A running installation keeps announcing what it is and how much is spare.
/// Sharing stops the beat with it.
/// </summary>
public sealed class CapacityHeartbeatService : IDisposable
{
    /// <summary>
    /// Intervals in seconds. MinS is the floor IntervalS applies after any server interval, and
    /// ProvidersEveryS is how long Fill reuses one provider detection.
    /// </summary>
    public const int VisibleS = 10, HiddenS = 30, MacVisibleS = 20, MacHiddenS = 60, NotSharingS = 60,
        ProvidersEveryS = 60, MinS = 5;

    private readonly CapacityHeartbeatOptions _o;
    private readonly ICapacityProbe _probe;
    /// <summary>
    /// Auto-reset, so one Set releases one wait: a Nudge during a pass shortens the next wait, and
    /// Stop's Set ends the current one.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Serialises Step, so a caller driving it directly and the loop thread never change the
    /// counters and windows at the same time.
    /// </summary>
    private readonly object _lk = new();
    /// <summary>
    /// Buffer the probe refills on every pass; Fill hands the beat a copy so a later read cannot
    /// change a beat already built.
    /// </summary>
    private readonly List<CapacityGpu> _gpus = new();
    private Thread? _thr;
    /// <summary>
    /// Volatile so the loop thread sees Stop's write without taking the lock.
    /// </summary>
    private volatile bool _stop;

    /// <summary>
    /// Every *At and *Until field is in this clock's milliseconds; long.MinValue means never set,
    /// so any now compares as past it.
    /// </summary>
    private readonly Func<long> _mono;
    /// <summary>
    /// Time of the last good CPU reading, held in _prev; long.MinValue means there is no baseline.
    /// </summary>
    private long _prevMono = long.MinValue;
    private CapacityReading _prev;
    private long _providersAt = long.MinValue;
    private List<ProviderInfo>? _providers;
    /// <summary>
    /// Passes before this time return the remaining wait and make no request.
    /// </summary>
    private long _retryUntil = long.MinValue;
    /// <summary>
    /// Zero unless the server asked for more than VisibleS; IntervalS takes the larger value.
    /// </summary>
    private int _serverIntervalS;
    /// <summary>
    /// Consecutive outage count that drives back-off and resets on a 200; Failures counts every
    /// failure and never resets.
    /// </summary>
    private int _failures;
    public int Sent { get; private set; }
    public int Failures { get; private set; }
    public string LastResult { get; private set; } = "";
    public string? LastBody { get; private set; }
    public double LastCostMs { get; private set; }
    public int LastIntervalS { get; private set; }

    // A field the server refuses is left out of later beats. The drop is
    // remembered only for an hour, after which the field is tried again.
    private readonly HashSet<string> _dropped = new(StringComparer.Ordinal);
    public string? DroppedField { get; private set; }
    /// <summary>
    /// One expiry for the whole set: each new drop pushes it an hour on, so earlier drops last as
    /// long as the newest.
    /// </summary>
    private long _droppedUntil = long.MinValue;
    /// <summary>
    /// Until this time provider states are left out of beats, after a server refused them.
    /// </summary>
    private long _noStatesUntil = long.MinValue;

    public CapacityHeartbeatService(CapacityHeartbeatOptions o)
    {
        // A probe passed in belongs to the caller; only one created here is disposed by Stop.
        _o = o ?? new();
        _probe = _o.Probe ?? Platform.CreateCapacityProbe();
        if (_o.MonoMs != null) _mono = _o.MonoMs; // the timer tests run on
        else { var sw = Stopwatch.StartNew(); _mono = () => sw.ElapsedMilliseconds; }
    }

    public void Start()
    {
        // A second Start does nothing, and StartThread false leaves Step to be driven by the
        // caller.
        if (_thr != null || !_o.StartThread) return;
        // A background thread, so it never keeps the process alive on exit.
        _thr = new Thread(Loop) { IsBackground = true, Name = "capacity-heartbeat", Priority = ThreadPriority.BelowNormal };
        _thr.Start();
    }

    /// <summary>
    /// Visibility or focus changed: beat now rather than when an old, longer
    /// wait happens to end.
    /// </summary>
    public void Nudge()
    {
        try { _wake.Set(); } catch { }
    }

    private void Loop()
    {
        // Give sign-in a moment to finish before the first beat. Nothing gained
        // by racing it.
        try { _wake.WaitOne(3000); } catch { }
        while (!_stop)
        {
            int next;
            // An exception escaping Step waits the hidden interval instead of spinning.
            try { next = Step(); } catch { next = HiddenS; }
            // Checked again after the pass so a Stop during it skips the wait.
            if (_stop) break;
            // A long wait, but one that a change of visibility can cut short.
            try { _wake.WaitOne(TimeSpan.FromSeconds(Math.Max(1, next))); }
            catch { }
        }
    }

    /// <summary>A callback this class was handed may throw; the default is used then.</summary>
    private static bool Call(Func<bool>? f, bool def)
    { try { return f != null ? f() : def; } catch { return def; } }
    /// <summary>
    /// A null or throwing callback gives default, so a failing Bearer callback reads as signed out.
    /// </summary>
    private static T? Call<T>(Func<T?>? f)
    { try { return f != null ? f() : default; } catch { return default; } }

    /// <summary>The interval actually used. The server's answer can only raise it.</summary>
    public int IntervalS()
    {
        var visible = Call(_o.WindowVisible, true);
        // Visible on Windows gives 10 s, hidden on a Mac 60 s; a server answer of 45 raises the
        // visible case to 45, and the result is never under 5.
        var v = visible ? (_o.IsMac ? MacVisibleS : VisibleS) : (_o.IsMac ? MacHiddenS : HiddenS);
        if (_serverIntervalS > v) v = _serverIntervalS;
        return Math.Max(MinS, v);
    }

    /// <summary>
    /// One pass. Returns how long to wait before the next one. On any failure
    /// other than an authentication loss this is never "beat immediately":
    /// that would turn an outage into a storm.
    /// </summary>
    public int Step()
    {
        lock (_lk)
        {
            // The pass's time is read once; failure branches read the clock again so a back-off
            // counts from when the request ended.
            var now = _mono();
            var cpu0 = SafeThreadCpu();
            // The finally records LastCostMs even when StepCore throws; it is this thread's CPU
            // time on Windows and the whole process's elsewhere, floored at zero.
            try { return StepCore(now); }
            finally { LastCostMs = Math.Max(0, (SafeThreadCpu() - cpu0).TotalMilliseconds); }
        }
    }

    private int StepCore(long now)
    {
        if (now < _retryUntil)
            return (int)Math.Max(1, (_retryUntil - now) / 1000);
        var bearer = Call(_o.Bearer);
        var install = Call(_o.InstallationId);
        // Signed out makes no request and checks again after VisibleS, so a sign-in is picked up
        // within about ten seconds.
        if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(install))
        { LastResult = "signed out"; return VisibleS; }
        // The switch is absolute. No provider, process or file is read past it.
        if (!Call(_o.Sharing, false))
        { LastResult = "suspended"; _prevMono = long.MinValue; LastIntervalS = NotSharingS; return NotSharingS; }

        var interval = IntervalS();
        LastIntervalS = interval;
        var x = new CapacityBeatInput { InstallationId = install!, IntervalS = interval, WindowVisible = Call(_o.WindowVisible, true) };
        Fill(x, now);
        var body = CapacityBeat.Build(x);
        if (body == null) { LastResult = "no installation id"; return interval; }
        // Expiry clears every drop at once, so the next beat carries all fields again.
        if (now >= _droppedUntil) _dropped.Clear();
        if (_dropped.Count > 0) body = WithoutFields(body, _dropped);

        LastBody = body;
        // Without a transport the body is still built and kept in LastBody.
        if (_o.Transport == null) { LastResult = "no transport"; return interval; }
        WorkloadHttpResult res;
        try { res = _o.Transport("/agent/capacity/heartbeat.php", body, bearer!, 15000); }
        catch { res = new() { TransportError = true }; }
        // Sent counts requests, resends included.
        Sent++;

        // A server of the published schema where provider states are closed refuses
        // one of them, or all three together. State drops out - the version and the
        // installation do not - and this server is not sent states within the hour.
        if (res.Status == 400 && x.ProviderStatesOn && x.Providers != null
            && x.Providers.Exists(p => p != null && p.State != null))
        {
            // Fill reads this window through ProviderStatesOn, so later passes leave states out
            // for the hour.
            _noStatesUntil = now + 3600000L;
            x.ProviderStatesOn = false;
            body = CapacityBeat.Build(x);
            LastBody = body;
            try { res = _o.Transport("/agent/capacity/heartbeat.php", body, bearer!, 15000); }
            catch { res = new() { TransportError = true }; }
            Sent++;
        }

        // A server that names the field it will not take gets the beat again
        // without it.
        if (res.Status == 400)
        {
            // This also sees a 400 from the state-less resend, so one pass can send up to three
            // requests.
            var field = RejectedField(res.Body);
            // Add returns false for a field already dropped, so each field causes at most one
            // resend per pass.
            if (field != null && _dropped.Add(field))
            {
                _droppedUntil = now + 3600000L;
                DroppedField = field;
                body = WithoutFields(body, _dropped);
                LastBody = body;
                try { res = _o.Transport("/agent/capacity/heartbeat.php", body, bearer!, 15000); }
                catch { res = new() { TransportError = true }; }
                Sent++;
            }
        }

        // The server says the feature is not offered: wait an hour without touching the outage
        // count.
        if (res.ControlPlaneMissing)
        { Fail("not offered"); _retryUntil = _mono() + 3600000L; return 3600; }
        if (res.NotControlPlane || res.TransportError || res.Status <= 0 || res.Status == 429 || res.Status >= 500)
        {
            _failures++;
            Fail("no answer " + res.Status);
            // 30, 60, 120, 240, then 300.
            int back = (int)Math.Min(300, 30 * Math.Pow(2, Math.Min(4, _failures - 1)));
            _retryUntil = _mono() + back * 1000L;
            return back;
        }
        // A 401 sets its own one-minute window and leaves the outage count alone.
        if (res.Status == 401)
        {
            // Token refresh is owned elsewhere; a stale token raced against it here
            // would be a second client using the same refresh token.
            Fail("401");
            _retryUntil = _mono() + 60000L;
            return 60;
        }
        // Any other status, including a 400 no resend cleared, waits at least a minute without a
        // retry window.
        if (res.Status != 200) { Fail("refused " + res.Status); return Math.Max(interval, 60); }

        _failures = 0;
        string verdict;
        int nextAbs;
        if (CapacityBeat.ParseAnswer(res.Body, out verdict, out nextAbs))
        {
            LastResult = verdict;
            // Only a value above VisibleS is kept; a smaller answer resets it to 0 and undoes an
            // earlier raise.
            _serverIntervalS = nextAbs > VisibleS ? nextAbs : 0;
        }
        else LastResult = "answered";
        // Recomputed so the new server interval applies to this very wait.
        return IntervalS();
    }

    // Fields that are never dropped, whatever the server names.
    private static readonly string[] Identity =
        { "schema_version", "installation_id", "sharing", "interval_s", "window_visible", "unknown_reasons" };

    internal static string? RejectedField(string? body)
    {
        try
        {
            // An empty or non-JSON body throws and gives null; a JSON array or scalar becomes null
            // through the cast.
            var doc = JsonNode.Parse(body ?? "") as JsonObject;
            var code = (string?)doc?["code"] ?? (string?)doc?["error"];
            var msg = (string?)doc?["message"];
            if (code != "ERR_CL_FIELD" || string.IsNullOrEmpty(msg)) return null;
            // "gpus[].rom_mb is not accepted" is a path, not a name. A key is two
            // to forty lower-case letters or underscores; anything else is not one
            // we can act on.
            var cut = msg.IndexOfAny(new[] { '[', '.', ':' });
            // "gpus[].rom_mb is not accepted" is cut at '[' to "gpus"; a message with no marker is
            // kept whole and then fails the pattern because of its spaces.
            var field = (cut > 0 ? msg.Substring(0, cut) : msg).Trim();
            if (!Regex.IsMatch(field, "^[a-z_]{2,40}$")) return null;
            // Identity fields are never returned, so they are never dropped.
            return Array.IndexOf(Identity, field) < 0 ? field : null;
        }
        catch { return null; }
    }

    internal static string WithoutFields(string body, IEnumerable<string> fields)
    {
        try
        {
            var doc = JsonNode.Parse(body) as JsonObject;
            // A body that is not a JSON object is sent back unchanged.
            if (doc == null) return body;
            var reasons = doc["unknown_reasons"] as JsonObject;
            // A missing or non-object unknown_reasons is replaced by a new object.
            if (reasons == null) { reasons = new JsonObject(); doc["unknown_reasons"] = reasons; }
            foreach (var f in fields)
            {
                // The key stays with a JSON null value and gains a matching reason entry.
                doc[f] = null;
                reasons[f] = "NOT_OBSERVABLE";
            }
            return doc.ToJsonString();
        }
        catch { return body; }
    }

    private void Fail(string why) { Failures++; LastResult = why; }

    private void Fill(CapacityBeatInput x, long now)
    {
        x.ProbeSupported = _probe.Supported;
        x.OsFamily = _probe.OsFamily; x.OsVersion = _probe.OsVersion; x.Architecture = _probe.Architecture;
        x.LogicalCores = _probe.LogicalCores;
        x.WorkstationName = Call(_o.WorkstationName);
        // On a reading that failed the CPU baseline is thrown away: a glitch in
        // one reading must not turn into spurious CPU work next time.
        CapacityReading r = default;
        bool ok = false;
        // An unsupported probe is never read and counts as a failed reading.
        try { ok = _probe.Supported && _probe.Read(out r); } catch { ok = false; }
        if (!ok) r = default;
        x.Reading = r; x.ReadingOk = ok;
        // The percentage needs a good reading now and a baseline at most five minutes old; a
        // suspended pass clears the baseline, so the first beat after resuming reports
        // SAMPLING_GAP.
        if (ok && _prevMono != long.MinValue && now - _prevMono <= 300000L) // a gap over five minutes is no sample
        { x.CpuPercent = CapacityBeat.CpuPercent(_prev, r); x.CpuReason = "NOT_OBSERVABLE"; }
        else x.CpuReason = "SAMPLING_GAP";
        // The baseline only advances on a good reading.
        if (ok) { _prev = r; _prevMono = now; }

        string grs;
        bool gok;
        try { gok = _probe.ReadGpus(_gpus, out grs); }
        catch { grs = "NOT_OBSERVABLE"; gok = false; }
        x.Gpus = gok ? new List<CapacityGpu>(_gpus) : null;
        // A probe that gives no reason reports NOT_OBSERVABLE.
        x.GpusReason = grs ?? "NOT_OBSERVABLE";

        x.AgentSessionsOpen = Call(_o.AgentSessionsOpen);
        x.WorkUnitsRunning = Call(_o.WorkUnitsRunning);
        x.WorkReason = Call(_o.WorkReason) ?? "NOT_OBSERVABLE";

        // Detection runs on the first pass and then at most once a minute; a throw leaves null, so
        // the next pass tries again.
        if (_providers == null || now - _providersAt >= ProvidersEveryS * 1000L)
        {
            try { _providers = _o.Providers != null ? _o.Providers() : CapacityProviders.ForThisComputerWithStates(); }
            catch { _providers = null; }
            _providersAt = now;
        }
        x.Providers = _providers;
        x.ProviderStatesOn = now >= _noStatesUntil;
    }

    private static TimeSpan SafeThreadCpu()
    {
        try
        {
            // Thread time on Windows; elsewhere process time, which includes every other thread.
            if (OperatingSystem.IsWindows()) return ThreadCpu.Current();
            return Process.GetCurrentProcess().TotalProcessorTime;
        }
        catch { return TimeSpan.Zero; }
    }

    /// <summary>
    /// Stop runs once: it wakes the loop, waits up to two seconds for it, then disposes only a
    /// probe this class created, ignoring any exception.
    /// </summary>
    public void Stop()
    {
        if (_stop) return;
        _stop = true; Nudge();
        try { _thr?.Join(2000); } catch { }
        try { if (_o.Probe == null) _probe.Dispose(); } catch { }
    }
    public void Dispose() => Stop();
}

/// <summary>
/// Kernel plus user CPU time of the calling thread, read through kernel32.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ThreadCpu
{
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentThread();
    [DllImport("kernel32.dll")]
    private static extern bool GetThreadTimes(IntPtr h, out long c, out long e, out long k, out long u);
    public static TimeSpan Current()
    {
        // GetCurrentThread returns a pseudo-handle for the caller, and a failed call gives zero.
        if (!GetThreadTimes(GetCurrentThread(), out _, out _, out var k, out var u)) return TimeSpan.Zero;
        // Both times are in 100-nanosecond units, the same unit as TimeSpan ticks.
        return TimeSpan.FromTicks(k + u);
    }
}
