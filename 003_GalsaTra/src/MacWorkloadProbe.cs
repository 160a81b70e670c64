/*
 * Samples processes and machine state on macOS through an injected IMacWorkloadNative and reshapes
 * the results into the shared workload types. Snapshot lists processes, remembering which pids
 * lack a start time so later passes use the cheaper call; Open reads one process and checks its
 * start time again to detect pid reuse. ReadMachine keeps state between calls under _machLock:
 * wrapping CPU tick totals, the previous page-in sample and a cached power reading. Mach absolute
 * time is converted with the timebase captured once in the constructor, and every native call is
 * wrapped so one failing source leaves only its own fields unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GalsaTra;

/// <summary>
/// Reports the same <see cref="WorkloadMachineReading" /> keys the Windows probe
/// produces, just from Darwin sources: load ticks, a derived available-physical
/// figure, swap usage, power sources and idle seconds.
/// </summary>
public sealed class MacWorkloadProbe : IWorkloadProbe, IDisposable
{
    public const int EPERM = 1;
    public const int ESRCH = 3;
    public const uint SZOMB = 5;

    internal const long UnixEpochFileTime = 116_444_736_000_000_000L;

    private readonly IMacWorkloadNative _n;
    private readonly int _logical;
    private readonly uint _numer, _denom;

    // CPU load ticks are accumulated from 32-bit deltas, so the totals keep
    // growing when the kernel counters wrap.
    private bool _cpuPrimed;
    /// <summary>
    /// Last raw 32-bit readings, kept to compute the next delta.
    /// </summary>
    private uint _lu, _ls, _li, _ln;
    /// <summary>
    /// Running 64-bit totals built from those deltas.
    /// </summary>
    private ulong _au, _as, _ai, _an;

    // Page-in rate needs two samples, so the first call reports nothing.
    private bool _pageinsPrimed;
    private ulong _lastPageins;
    private ulong _lastPageinsAbs;

    // Battery state is refreshed at most this often.
    public long PowerRefresh100ns = 100_000_000L;
    /// <summary>
    /// Time of the last power read; zero means never read.
    /// </summary>
    private long _powerAtFt;
    private bool _powerOk;
    private MacPower _power;

    // Enumeration buffers, reused across passes. A pid whose full info came back
    // without a start time is read through the short call on later passes.
    private readonly object _snapLock = new();
    private int[] _pids = new int[2048];
    /// <summary>
    /// Pids that need the short call, from the previous pass; _shortNext collects the current pass,
    /// and the two are swapped at its end.
    /// </summary>
    private HashSet<int> _shortOnly = new HashSet<int>();
    private HashSet<int> _shortNext = new HashSet<int>();

    // Machine sampling is serialised.
    private readonly object _machLock = new();

    public MacWorkloadProbe(IMacWorkloadNative native)
    {
        _n = native ?? throw new ArgumentNullException(nameof(native));
        int lc;
        try { lc = _n.LogicalCpus(); } catch { lc = 0; }
        // A failing or non-positive native count falls back to the runtime's processor count.
        _logical = lc > 0 ? lc : Environment.ProcessorCount;
        uint a, b;
        try { _n.Timebase(out a, out b); } catch { a = 1; b = 1; }
        // SAFETY: a zero denominator left in place would divide by zero on the
        // first non-zero absolute time.
        if (a == 0 || b == 0) { a = 1; b = 1; }
        _numer = a;
        _denom = b;
    }

    public bool Supported => true;
    public int LogicalProcessorCount => _logical;

    internal IMacWorkloadNative Native => _n;

    /// <summary>
    /// <paramref name="usec" /> is validated by hand; an invalid value or a
    /// non-positive <paramref name="sec" /> yields 0.
    /// </summary>
    public static long StartFileTime(long sec, long usec)
    {
        if (sec <= 0 || usec < 0 || usec >= 1_000_000L) return 0;
        // Example: sec 1, usec 500000 gives UnixEpochFileTime plus 10,000,000 plus 5,000,000.
        return UnixEpochFileTime + sec * 10_000_000L + usec * 10L;
    }

    /// <summary>
    /// Converts Mach absolute ticks to 100-nanosecond units through a 128-bit
    /// intermediate, saturating at <see cref="long.MaxValue" />.
    /// </summary>
    public static long AbsTo100ns(ulong abs, uint numer, uint denom)
    {
        if (denom == 0) return 0;
        // The 128-bit product cannot wrap; the quotient is saturated rather
        // than wrapped.
        System.UInt128 v = (System.UInt128)abs * numer / denom / 100;
        return v > (System.UInt128)long.MaxValue ? long.MaxValue : (long)v;
    }

    internal long Abs100ns(ulong abs) => AbsTo100ns(abs, _numer, _denom);

    public static bool ExitCodeOf(uint xstatus, out uint code)
    {
        code = 0;
        // The low seven bits are the terminating signal. A terminating signal
        // reports no exit code rather than its low byte, which is what
        // distinguishes SIGTERM(15) from exit(15).
        if ((xstatus & 0x7f) != 0) return false;
        // Example: xstatus 0x0F00 has no signal bits and yields exit code 15.
        code = (xstatus >> 8) & 0xff;
        return true;
    }

    public int LastShortOnlyCount { get; private set; }

    public bool Snapshot(List<WorkloadProcEntry> into)
    {
        if (into == null) return false;
        into.Clear();

        lock (_snapLock)
        {
            int count;
            // The buffer is passed by ref, so the native side may replace it; a count outside the
            // returned buffer fails the whole pass.
            try { if (!_n.ListPids(ref _pids, out count)) return false; }
            catch { return false; }
            if (count < 0 || count > _pids.Length) return false;

            _shortNext.Clear();
            for (int i = 0; i < count; i++)
            {
                int pid = _pids[i];
                if (pid <= 0) continue;
                try
                {
                    MacBsdInfo fi;
                    fi = default(MacBsdInfo);
                    // A pid recorded without a start time gets the short call
                    // on every later scan.
                    int rc = _shortOnly.Contains(pid) ? 1 : _n.BsdInfo(pid, full: true, out fi);
                    // Only a successful full call carries a start time; a pid read through the
                    // short call gets CreationFileTime 0.
                    bool hasStart = rc == 0;
                    if (rc == 1)
                    {
                        _shortNext.Add(pid);
                        rc = _n.ShortBsdInfo(pid, full: true, out fi);
                    }
                    // Any code other than 0 or 1, or a failing short call, drops the pid from this
                    // pass.
                    if (rc != 0) continue;

                    into.Add(new WorkloadProcEntry
                    {
                        Pid = pid,
                        ParentPid = fi.Ppid > 0 ? fi.Ppid : 0,
                        ExeName = fi.Name ?? "",
                        CreationFileTime = hasStart ? StartFileTime(fi.StartSec, fi.StartUsec) : 0,
                    });
                }
                catch { /* a native failure on one pid drops that pid, not the pass */ }
            }

            // Swapping keeps only pids seen this pass, so pids that vanished stop being
            // remembered, and neither set is reallocated.
            var swap = _shortOnly;
            _shortOnly = _shortNext;
            _shortNext = swap;
            LastShortOnlyCount = _shortOnly.Count;
            return true;
        }
    }

    public IWorkloadProcess Open(int pid)
    {
        if (pid <= 0) return null;
        try
        {
            MacBsdInfo fi;
            int rcInfo = _n.BsdInfo(pid, full: true, out fi);
            if (rcInfo != 0) return null;
            // A start time that cannot be represented leaves the process unopened.
            long ct = StartFileTime(fi.StartSec, fi.StartUsec);
            // Zero covers both a failed conversion and a non-positive start, so the identity check
            // later never compares against 0.
            if (ct <= 0) return null;

            MacRusage ru;
            int rcRu = _n.Rusage(pid, out ru);
            if (rcRu != 0)
            {
                // Only a zombie missing from the usage call is kept; any other failure, including
                // EPERM, returns null.
                if (rcRu == ESRCH && fi.Status == SZOMB)
                {
                    // Exited but not yet reaped (zombie): the pid is adopted as
                    // ended, without counters.
                    var orphan = new MacWorkloadProcess(this, pid, ct, 0);
                    orphan.EndedWithoutCounters(fi);
                    return orphan;
                }
                return null;
            }

            var p = new MacWorkloadProcess(this, pid, ct, ru.StartAbs);
            p.Absorb(fi, ru);

            long faults;
            // A zombie has no living task to ask for faults.
            if (fi.Status != SZOMB && _n.TaskFaults(pid, out faults) == 0) p.Faults(faults);

            // A pid reused between the reads shows a different start time.
            MacBsdInfo fi2;
            // If the second read fails, the process is still returned; only a successful read with
            // a different start time rejects it.
            if (_n.BsdInfo(pid, full: true, out fi2) == 0 && StartFileTime(fi2.StartSec, fi2.StartUsec) != ct) return null;

            return p;
        }
        catch { return null; }
    }

    public bool ReadMachine(out WorkloadMachineReading r)
    {
        r = default;

        // These two flags are always set, whatever the native calls return.
        r.CommitNotObservable = true;
        // No Low Power Mode key exists in v1.
        r.BatterySaverNotInV1 = true;

        lock (_machLock)
        {
            try
            {
                ulong total;
                MacVmStats vm;
                ulong pageSize;
                if (_n.MemSize(out total) && total > 0 && _n.VmStats(out vm, out pageSize) && pageSize > 0)
                {
                    r.MemoryOk = true;
                    r.TotalPhysBytes = total;
                    r.AvailPhysBytes = AvailableBytes(total, vm, pageSize);

                    ulong abs = _n.MachAbsoluteTime();
                    // A rate is produced only after a first sample, with the counter not moving
                    // backwards and time moving forwards.
                    if (_pageinsPrimed && vm.Pageins >= _lastPageins && abs > _lastPageinsAbs)
                    {
                        double dt = Abs100ns(abs - _lastPageinsAbs) / 1e7;
                        // Samples under 0.2 s apart give no rate, but the baseline below still
                        // moves forward. Example: 500 page-ins over 2 s give 250 per second.
                        if (dt >= 0.2)
                        {
                            r.PageReadsOk = true;
                            r.PageReadsPerSec = (vm.Pageins - _lastPageins) / dt;
                        }
                    }
                    // Updated on every successful memory read, including the first, which only
                    // primes the baseline.
                    _lastPageins = vm.Pageins;
                    _lastPageinsAbs = abs;
                    _pageinsPrimed = true;
                }
            }
            catch { }

            try
            {
                // Load ticks come as USER/SYSTEM/IDLE/NICE and are reported in
                // 100-ns units like Windows.
                uint u, s, i, n;
                if (_n.CpuLoad(out u, out s, out i, out n))
                {
                    if (!_cpuPrimed)
                    {
                        _au = u; _as = s; _ai = i; _an = n;
                        _cpuPrimed = true;
                    }
                    else
                    {
                        // Deltas are taken in unchecked uint arithmetic, so a wrap still adds the
                        // true step: last 4,294,967,290 and now 10 add 16.
                        _au += u - _lu; _as += s - _ls; _ai += i - _li; _an += n - _ln;
                    }
                    _lu = u; _ls = s; _li = i; _ln = n;

                    r.CpuTimesOk = true;
                    // Each tick counts as 100,000 units of 100 ns, that is 10 ms; the kernel
                    // figure is system plus idle ticks, so idle is included in it.
                    r.IdleTime100ns = (long)_ai * 100_000L;
                    r.KernelTime100ns = (long)(_as + _ai) * 100_000L;
                    r.UserTime100ns = (long)(_au + _an) * 100_000L;
                }
            }
            catch { }

            try
            {
                ulong tot, used;
                if (_n.Swap(out tot, out used))
                {
                    r.PagefileTotalOk = true;
                    r.PagefileTotalBytes = tot;
                    // In-use is capped at the total unless the total is zero, in which case the
                    // used value is passed through.
                    r.PagefileInUseBytes = Math.Min(used, tot == 0 ? used : tot);
                }
            }
            catch { }

            try
            {
                long now = _n.UtcNowFileTime();
                // Re-read when never read, when at least PowerRefresh100ns has passed (10 s by
                // default), or when the clock has gone backwards.
                if (_powerAtFt == 0 || now - _powerAtFt >= PowerRefresh100ns || now < _powerAtFt)
                {
                    MacPower pw;
                    _powerOk = _n.Power(out pw);
                    // A failed read is cached too, so PowerOk stays false until the next refresh.
                    _power = pw;
                    _powerAtFt = now;
                }
                if (_powerOk)
                {
                    r.PowerOk = true;
                    // An unknown power source is reported as 255.
                    r.AcLineStatus = _power.OnAc switch
                    {
                        true => 1,
                        false => 0,
                        _ => 255,
                    };
                    if (!_power.HasBattery)
                    {
                        // No battery: flagged as such, percentage unknown.
                        r.BatteryFlag = 0x80;
                        r.BatteryLifePercent = 255;
                        r.SystemStatusFlag = 0;
                    }
                    else
                    {
                        // 255 when the percentage is unavailable.
                        r.BatteryFlag = 0;
                        // The percentage is clamped into 0 to 100, so a reading of 104 is reported
                        // as 100.
                        r.BatteryLifePercent = _power.BatteryPercent == null
                            ? (byte)255
                            : (byte)Math.Max(0, Math.Min(100, _power.BatteryPercent.Value));
                        r.SystemStatusFlag = 0;
                    }
                }
            }
            catch { }

            try
            {
                double? idle = _n.IdleSeconds();
                // NaN, infinite and negative readings leave IdleOk false; valid seconds are
                // truncated to milliseconds, so 1.2345 gives 1234.
                if (idle != null && !double.IsNaN(idle.Value) && !double.IsInfinity(idle.Value) && idle.Value >= 0)
                {
                    r.IdleOk = true;
                    r.UserIdleMs = (long)(idle.Value * 1000.0);
                }
            }
            catch { }
        }

        // Power, swap and idle alone do not make the reading succeed; memory or CPU must have been
        // read.
        return r.MemoryOk || r.CpuTimesOk;
    }

    /// <summary>
    /// Derived rather than read: there is no "available" counter on Darwin, so
    /// it is total memory less internal (non-purgeable), wired and compressed
    /// pages.
    /// </summary>
    public static ulong AvailableBytes(ulong total, MacVmStats vm, ulong pageSize)
    {
        // When purgeable pages equal or exceed the internal pages the used
        // internal set is zero rather than negative.
        // Widened because the page product can wrap a 64-bit value and land back
        // below `total`.
        System.UInt128 used =
            (System.UInt128)(vm.Internal > vm.Purgeable ? vm.Internal - vm.Purgeable : 0)
            + (System.UInt128)vm.Wire + (System.UInt128)vm.Compressor;
        // Example: internal 100, purgeable 20, wired 50 and compressed 30 pages give 160 pages; at
        // 4096 bytes that is 655,360 bytes, and a total of 1,000,000 leaves 344,640.
        System.UInt128 bytes = used * pageSize;
        System.UInt128 limit = total;
        // Used bytes at or above the total report 0 available rather than wrapping.
        return bytes >= limit ? 0 : (ulong)(limit - bytes);
    }

    /// <summary>
    /// Each fact is read separately, so a failure leaves only that field at its default.
    /// </summary>
    public WorkloadHostFacts ReadHostFacts(string workspaceDir)
    {
        var f = new WorkloadHostFacts { OsFamily = "MACOS" };
        try { f.OsVersion = _n.SysctlString("kern.osproductversion"); } catch { }
        try { f.OsBuild = _n.SysctlString("kern.osversion"); } catch { }
        try
        {
            // Read from sysctl so a translated (Rosetta) process still reports
            // the hardware's architecture.
            f.Architecture = _n.SysctlInt("hw.optional.arm64") == 1
                ? "Arm64"
                : System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
        }
        catch { }
        f.LogicalCores = _logical;
        try { int pc = _n.PhysicalCpus(); if (pc > 0) f.PhysicalCores = pc; } catch { }
        try
        {
            ulong mem;
            if (_n.MemSize(out mem) && mem > 0) f.TotalRamBytes = mem;
        }
        catch { }
        try
        {
            // With no workspace given, free space is measured on the volume holding the user
            // profile.
            string dir = string.IsNullOrEmpty(workspaceDir) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : workspaceDir;
            string root = string.IsNullOrEmpty(dir) ? null : Path.GetPathRoot(Path.GetFullPath(dir));
            if (!string.IsNullOrEmpty(root))
            {
                var di = new DriveInfo(root);
                if (di.IsReady) f.WorkspaceFreeBytes = di.AvailableFreeSpace;
            }
        }
        catch { }
        return f;
    }

    public void Dispose() { }
}
