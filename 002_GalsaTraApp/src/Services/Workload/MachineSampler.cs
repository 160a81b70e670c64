/*
 * Takes point-in-time snapshots of memory, CPU, pagefile, user idle, power and network state from
 * the probe. MachineSampler is meant to be called repeatedly: it keeps the previous raw reading
 * and point, so it can work out CPU load and pagefile growth only when two reads are close
 * together in monotonic time. CapacitySampler keeps its own previous reading with a much wider
 * window and turns each snapshot into a capacity record line that includes the caller's counts and
 * an optional latency. Both use the shared conversion in MachineSampler.From and the CPU delta in
 * SystemCpuPercent. NetworkFacts chooses the interface those records describe.
 */
using System;
using System.Net.NetworkInformation;

namespace GalsaTra.App.Services.Workload
{
/// <summary>One memory/CPU/idle/power point; fields the host does not report
/// stay null.</summary>
internal sealed class MachinePoint
{
    public long Mono;
    public DateTime Utc;
    public double? TotalRamMb, AvailMb, CpuPercent, CommitMb, CommitLimitMb, PagefileUsedMb, PageReadsPerSec, IdleSec, BatteryPercent;
    public bool? OnAc, BatterySaver;
    /// <summary>
    /// The reasons start as NOT_OBSERVABLE and are changed by From only for the no-battery and
    /// battery-saver cases.
    /// </summary>
    public string OnAcReason = WoReason.NOT_OBSERVABLE, BatteryReason = WoReason.NOT_OBSERVABLE, BatterySaverReason = WoReason.NOT_OBSERVABLE;
    public string CommitReason;
    public bool PagefileGrowing;         // pagefile in-use rose over the previous point
    /// <summary>
    /// An unknown idle time counts as not active.
    /// </summary>
    public bool UserActive => IdleSec.HasValue && IdleSec.Value < 60;
    /// <summary>
    /// Any one condition is enough: CPU above 80 %, less than 4096 MB available, or a growing
    /// pagefile. Fields that are null never trigger it.
    /// </summary>
    public bool Pressure =>
        (CpuPercent.HasValue && CpuPercent.Value > 80) ||
        (AvailMb.HasValue && AvailMb.Value < 4096) ||
        PagefileGrowing;
}

/// <summary>Keeps the previous reading and point for the CPU delta.</summary>
internal sealed class MachineSampler
{
    /// <summary>Two reads must be this fresh (monotonic) for a CPU figure to be
    /// computed; further apart and the figure is null.</summary>
    public const long FreshMs = 4500;

    private readonly IWorkloadProbe _os;
    private readonly IWorkloadClock _clock;
    private WorkloadMachineReading _prev;
    private MachinePoint _last;
    private long _prevMono = long.MinValue;

    public MachineSampler(IWorkloadProbe os, IWorkloadClock clock) { _os = os; _clock = clock; }
    /// <summary>The most recent point, or null before the first read.</summary>
    public MachinePoint Last => _last;

    public MachinePoint Sample()
    {
        // A failed read returns null and leaves all previous state untouched, so the next good
        // read still compares against the last good one.
        if (!_os.ReadMachine(out var r)) return null;
        long mono = _clock.MonoMs;
        bool fresh = _prevMono != long.MinValue && (mono - _prevMono) <= FreshMs;
        // The previous reading is passed only when fresh, so From computes CPU only for reads at
        // most 4500 ms apart.
        var point = From(r, fresh ? _prev : null, mono, _clock.UtcNow);
        if (_last != null && fresh && point.PagefileUsedMb.HasValue && _last.PagefileUsedMb.HasValue)
            point.PagefileGrowing = point.PagefileUsedMb.Value > _last.PagefileUsedMb.Value + 1;
        if (!fresh) point.PageReadsPerSec = null; // a rate over a gap is not a rate
        // State moves forward even after a gap, so the read after a stale one can be fresh again.
        _prev = r;
        _prevMono = mono;
        _last = point;
        return point;
    }

    internal static MachinePoint From(WorkloadMachineReading r, WorkloadMachineReading? prev, long mono, DateTime utc)
    {
        var p = new MachinePoint { Mono = mono, Utc = utc };
        if (r.MemoryOk) { p.TotalRamMb = Wo.Mb(r.TotalPhysBytes); p.AvailMb = Wo.Mb(r.AvailPhysBytes); }
        if (r.PerfOk) { p.CommitMb = Wo.Mb(r.CommitTotalBytes); p.CommitLimitMb = Wo.Mb(r.CommitLimitBytes); }
        else if (r.CommitNotObservable) p.CommitReason = WoReason.NOT_OBSERVABLE;
        if (prev.HasValue) p.CpuPercent = SystemCpuPercent(prev.Value, r);
        // When both counters are present the used size is derived: 8 GiB total at 25 % usage gives
        // 2048 MB. When only the total is present, the in-use byte count is used instead.
        if (r.PagefilePercentOk && r.PagefileTotalOk) p.PagefileUsedMb = Wo.Mb(r.PagefileTotalBytes * r.PagefileUsagePercent / 100.0);
        else if (r.PagefileTotalOk) p.PagefileUsedMb = Wo.Mb(r.PagefileInUseBytes);
        if (r.PageReadsOk) p.PageReadsPerSec = r.PageReadsPerSec;
        // Negative idle values are ignored and leave IdleSec null.
        if (r.IdleOk && r.UserIdleMs >= 0) p.IdleSec = r.UserIdleMs / 1000.0;
        if (r.PowerOk)
        {
            // AcLineStatus values other than 0 and 1 leave OnAc null.
            if (r.AcLineStatus == 1) p.OnAc = true;
            else if (r.AcLineStatus == 0) p.OnAc = false;
            // With bit 128 of BatteryFlag set, the battery is reported as not applicable.
            // Otherwise a percentage above 100 is discarded.
            if ((r.BatteryFlag & 128) != 0) { p.BatteryPercent = null; p.BatteryReason = WoReason.NOT_APPLICABLE; }
            else if (r.BatteryLifePercent <= 100) p.BatteryPercent = r.BatteryLifePercent;
            if (!r.BatterySaverNotInV1) p.BatterySaver = (r.SystemStatusFlag == 1);
        }
        // This runs outside the power block, so the battery-saver reason is set even when the
        // power read failed.
        if (r.BatterySaverNotInV1) { p.BatterySaver = null; p.BatterySaverReason = WoReason.NOT_IN_V1; }
        return p;
    }

    /// <summary>System-wide CPU busy percent between two readings; null when a
    /// counter is missing or no time elapsed.</summary>
    internal static double? SystemCpuPercent(WorkloadMachineReading a, WorkloadMachineReading b)
    {
        if (!a.CpuTimesOk || !b.CpuTimesOk) return null;
        long idle = b.IdleTime100ns - a.IdleTime100ns;
        long kernel = b.KernelTime100ns - a.KernelTime100ns;
        long user = b.UserTime100ns - a.UserTime100ns;
        // Kernel time already contains idle time, so total is kernel plus user and busy is total
        // minus idle. Example: idle 600, kernel 800 and user 200 give a total of 1000, busy 400,
        // which is 40 %.
        long total = kernel + user; // kernel INCLUDES idle
        // A counter that goes backwards between readings gives null instead of a negative or
        // misleading load.
        if (total <= 0 || idle < 0 || kernel < 0 || user < 0) return null;
        double busy = total - idle;
        return Math.Max(0, Math.Min(100, busy * 100.0 / total));
    }
}

/// <summary>The capacity record. It deltas total system CPU time itself;
/// latency is supplied by the caller.</summary>
internal sealed class CapacitySampler
{
    private readonly IWorkloadProbe _os;
    private readonly IWorkloadClock _clock;
    private WorkloadMachineReading _prev;
    private bool _hasPrev;
    private long _prevMono;

    public CapacitySampler(IWorkloadProbe os, IWorkloadClock clock) { _os = os; _clock = clock; }

    /// <summary>A full record line, or null when the machine read fails.
    /// <paramref name="latencyMs"/> is invoked at most once.</summary>
    public string? Sample(int activeUnits, int sessionsOpen, Func<double?> latencyMs, out string capturedAt)
    {
        capturedAt = null;
        if (!_os.ReadMachine(out var r)) return null;
        long mono = _clock.MonoMs;
        var utc = _clock.UtcNow;
        double? cpuPct = null;
        // Here two reads count as related for up to 300000 ms, far longer than MachineSampler's
        // 4500 ms window. The first call, or a longer gap, reports SAMPLING_GAP.
        bool cpuOk = _hasPrev && (mono - _prevMono) <= 300000;
        if (cpuOk) cpuPct = MachineSampler.SystemCpuPercent(_prev, r);
        string cpuReason = cpuOk ? WoReason.NOT_OBSERVABLE : WoReason.SAMPLING_GAP;
        // The previous reading is replaced before the record is built, so the next call compares
        // against this read even if building fails.
        _prev = r; _hasPrev = true; _prevMono = mono;
        // No previous reading is passed, because CPU has already been computed above with this
        // sampler's own window.
        var m = MachineSampler.From(r, null, mono, utc);
        capturedAt = Wo.IsoSeconds(utc);
        var b = WoRecord.Capacity();
        b.Time("captured_at_utc", capturedAt);
        b.Number("available_ram_mb", m.AvailMb, 0, WoReason.NOT_OBSERVABLE);
        b.Number("system_cpu_percent", cpuPct, 1, cpuReason);
        int cores = _os.LogicalProcessorCount;
        // Free slots round down. For example, 8 logical cores at 40 % busy give floor(4.8) = 4.
        b.Number("estimated_free_cpu_slots", cpuPct.HasValue ? Math.Floor(cores * (100.0 - cpuPct.Value) / 100.0) : null, 0, cpuReason);
        b.Number("user_idle_seconds", m.IdleSec, 0, WoReason.NOT_OBSERVABLE);
        b.Bool("on_ac_power", m.OnAc, m.OnAcReason);
        b.Number("battery_percent", m.BatteryPercent, 0, m.BatteryReason);
        b.Integer("active_work_units", activeUnits);
        b.Integer("agent_sessions_open", sessionsOpen);
        var net = NetworkFacts.Read();
        b.Enum("network_interface_type", net.Type, Wo.NetworkTypes, net.Type == "NONE" ? WoReason.NOT_APPLICABLE : WoReason.NOT_OBSERVABLE);
        b.Number("network_link_speed_mbps", net.SpeedMbps, 0, net.Type == "NONE" ? WoReason.NOT_APPLICABLE : WoReason.NOT_OBSERVABLE);
        b.Bool("metered_connection", null, WoReason.NOT_IN_V1);
        b.Bool("vpn_interface_present", net.Vpn, WoReason.NOT_OBSERVABLE);
        double? lat = null;
        // Any exception from the callback becomes a null latency instead of losing the whole
        // record.
        try { lat = latencyMs?.Invoke(); } catch { lat = null; }
        b.Number("latency_to_control_plane_ms", lat, 0, WoReason.NOT_OBSERVABLE);
        // This field is always true in every record this method produces.
        b.Bool("accepting_measurement_only", true);
        return b.ToJson();
    }
}

internal sealed class NetworkFacts
{
    /// <summary>Enum value, or null = NOT_OBSERVABLE.</summary>
    public string Type;       // ETHERNET WIFI CELLULAR TUNNEL PPP LOOPBACK OTHER NONE
    public double? SpeedMbps; // null when the interface reports no speed
    public bool? Vpn;

    // The fastest up interface that has a default gateway.
    public static NetworkFacts Read()
    {
        var f = new NetworkFacts();
        try
        {
            NetworkInterface best = null;
            bool vpn = false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                var t = nic.NetworkInterfaceType;
                // Tunnel and PPP interfaces only set the VPN flag and are never candidates, so
                // Read never reports TUNNEL or PPP as the type.
                if (t == NetworkInterfaceType.Tunnel || t == NetworkInterfaceType.Ppp) { vpn = true; continue; }
                if (t == NetworkInterfaceType.Loopback) continue;
                bool hasGw = false;
                try
                {
                    foreach (var g in nic.GetIPProperties().GatewayAddresses)
                        if (g.Address != null && !g.Address.Equals(System.Net.IPAddress.Any) && !g.Address.Equals(System.Net.IPAddress.IPv6Any)) { hasGw = true; break; }
                }
                catch { }
                if (!hasGw) continue;
                // Ties keep the interface listed earlier, because only a strictly higher speed
                // replaces the current best.
                if (best == null || nic.Speed > best.Speed) best = nic;
            }
            f.Vpn = vpn; // vpn_interface_present = a tunnel/PPP interface is operationally up
            // NONE means no candidate was found, and the capacity record then marks the network
            // fields as not applicable.
            if (best == null) { f.Type = "NONE"; return f; }
            f.Type = TypeOf(best.NetworkInterfaceType);
            long sp = best.Speed;
            // Speed is in bits per second, so 1,000,000,000 becomes 1000 Mbps. Zero, negative
            // values and values at or above the upper bound leave the speed null.
            if (sp > 0 && sp < 1000000000000000) f.SpeedMbps = sp / 1e6;
            return f;
        }
        catch { f.Type = null; f.Vpn = null; return f; }
    }

    internal static string TypeOf(NetworkInterfaceType t)
    {
        switch (t)
        {
            case NetworkInterfaceType.Ethernet:
            case NetworkInterfaceType.Ethernet3Megabit:
            case NetworkInterfaceType.FastEthernetT:
            case NetworkInterfaceType.FastEthernetFx:
            case NetworkInterfaceType.GigabitEthernet:
                return "ETHERNET";
            case NetworkInterfaceType.Wireless80211: return "WIFI";
            case NetworkInterfaceType.Wwanpp:
            case NetworkInterfaceType.Wwanpp2: return "CELLULAR";
            case NetworkInterfaceType.Tunnel: return "TUNNEL";
            case NetworkInterfaceType.Ppp: return "PPP";
            case NetworkInterfaceType.Loopback: return "LOOPBACK";
            default: return "OTHER";
        }
    }
}
}
