/*
 * The machine governor: admits an agent task only when this computer has room for it, books what
 * an admitted task may use until it is released, and reports the machine state a task started in.
 * Room means the free memory, less what running tasks have booked and a reserve kept for the user,
 * covers the task's memory, and the booked CPU shares plus the task's stay within the whole
 * machine. A machine whose memory cannot be read admits nothing. Bookings carry an expiry, after
 * which any later admission reclaims them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaTra.App.Services.Governor;

/// <summary>What one task asks of the machine.</summary>
public sealed class ResourceNeed
{
    public int RamMb;
    public int CpuPercent;

    /// <summary>The need of an agent task from its envelope limits; non-positive values count as 0,
    /// and a CPU share above the whole machine counts as the whole machine.</summary>
    public static ResourceNeed ForTask(int maxRamMb, int maxCpuPercent) =>
        new() { RamMb = Math.Max(0, maxRamMb), CpuPercent = Math.Max(0, Math.Min(100, maxCpuPercent)) };
}

/// <summary>The governor's answer to one admission.</summary>
public sealed class GovernorAdmission
{
    public bool Ok;
    /// <summary>Empty when admitted, else the refusal code.</summary>
    public string Code = "";
    public string Detail = "";
    public long AvailableRamMb;
    public long BookedRamMb;
    public int BookedCpuPercent;
}

/// <summary>The machine as a task found it at its start.</summary>
public sealed class GovernorReport
{
    public string TaskId = "";
    public long TotalRamMb;
    public long AvailableRamMb;
    public long BookedRamMb;
    public int BookedCpuPercent;
    public int Tasks;
    public DateTime ExpiresUtc;

    public override string ToString() =>
        "ram " + AvailableRamMb + "/" + TotalRamMb + " MB free, booked " + BookedRamMb + " MB and " + BookedCpuPercent + "% cpu over " + Tasks + " task(s)";
}

/// <summary>Free and total memory of the machine, in MB.</summary>
public readonly record struct MachineMemory(long TotalMb, long AvailableMb);

public sealed class ResourceGovernor
{
    /// <summary>Memory kept for the user and the system whatever the tasks ask.</summary>
    public const int ReserveRamMb = 1024;

    private sealed class Booking { public ResourceNeed Need = new(); public DateTime ExpiresUtc; }

    private readonly Func<MachineMemory?> _memory;
    private readonly Func<DateTime> _now;
    private readonly object _lk = new();
    private readonly Dictionary<string, Booking> _booked = new(StringComparer.Ordinal);

    public ResourceGovernor(Func<MachineMemory?>? memory = null, Func<DateTime>? utcNow = null)
    {
        _memory = memory ?? ReadMemory;
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    public GovernorAdmission Admit(ResourceNeed need)
    {
        need ??= new ResourceNeed();
        MachineMemory? m;
        try { m = _memory(); } catch { m = null; }
        lock (_lk)
        {
            Reclaim();
            long ram = _booked.Values.Sum(b => (long)b.Need.RamMb);
            int cpu = _booked.Values.Sum(b => b.Need.CpuPercent);
            var a = new GovernorAdmission { BookedRamMb = ram, BookedCpuPercent = cpu };
            if (m is not MachineMemory mm || mm.TotalMb <= 0)
            {
                a.Code = "MACHINE_STATE_UNKNOWN"; a.Detail = "the memory of this computer could not be read";
                return a;
            }
            a.AvailableRamMb = mm.AvailableMb;
            long room = mm.AvailableMb - ram - ReserveRamMb;
            if (need.RamMb > room)
            {
                a.Code = "RESOURCE_MEMORY"; a.Detail = "this computer has " + Math.Max(0, room) + " MB free for tasks, the task asks " + need.RamMb + " MB";
                return a;
            }
            if (cpu + need.CpuPercent > 100)
            {
                a.Code = "RESOURCE_CPU"; a.Detail = "running tasks already hold " + cpu + "% of the processor, the task asks " + need.CpuPercent + "%";
                return a;
            }
            a.Ok = true;
            return a;
        }
    }

    /// <summary>Books the task's need until <paramref name="expiresUtc"/> or Release.</summary>
    public GovernorReport Started(string taskId, ResourceNeed need, DateTime expiresUtc)
    {
        MachineMemory? m;
        try { m = _memory(); } catch { m = null; }
        lock (_lk)
        {
            Reclaim();
            _booked[taskId ?? ""] = new Booking { Need = need ?? new ResourceNeed(), ExpiresUtc = expiresUtc };
            return new GovernorReport
            {
                TaskId = taskId ?? "",
                TotalRamMb = m?.TotalMb ?? 0,
                AvailableRamMb = m?.AvailableMb ?? 0,
                BookedRamMb = _booked.Values.Sum(b => (long)b.Need.RamMb),
                BookedCpuPercent = _booked.Values.Sum(b => b.Need.CpuPercent),
                Tasks = _booked.Count,
                ExpiresUtc = expiresUtc,
            };
        }
    }

    public void Release(string taskId)
    {
        lock (_lk) _booked.Remove(taskId ?? "");
    }

    public int Booked { get { lock (_lk) return _booked.Count; } }

    private void Reclaim()
    {
        DateTime now = _now();
        foreach (var k in _booked.Where(kv => kv.Value.ExpiresUtc <= now).Select(kv => kv.Key).ToList()) _booked.Remove(k);
    }

    /// <summary>The platform's capacity probe where it reads memory, else /proc/meminfo on Linux,
    /// else the runtime's view of the machine at its last collection.</summary>
    public static MachineMemory? ReadMemory()
    {
        try
        {
            using var probe = GalsaTra.Platform.CreateCapacityProbe();
            if (probe.Supported && probe.Read(out var r) && r.MemoryOk && r.TotalBytes > 0)
                return new MachineMemory((long)(r.TotalBytes / 1048576), (long)(r.AvailableBytes / 1048576));
        }
        catch { }
        if (OperatingSystem.IsLinux())
        {
            try
            {
                long tot = 0, avail = -1;
                foreach (var line in System.IO.File.ReadLines("/proc/meminfo"))
                {
                    var p = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length < 2 || !long.TryParse(p[1], out long kb)) continue;
                    if (p[0] == "MemTotal") tot = kb / 1024;
                    else if (p[0] == "MemAvailable") avail = kb / 1024;
                }
                if (tot > 0 && avail >= 0) return new MachineMemory(tot, avail);
            }
            catch { }
        }
        var gc = GC.GetGCMemoryInfo();
        long total = gc.TotalAvailableMemoryBytes;
        if (total <= 0) return null;
        return new MachineMemory(total / 1048576, Math.Max(0, total - gc.MemoryLoadBytes) / 1048576);
    }
}
