/*
 * The macOS capacity probe behind the heartbeat. CPU, memory, power and idle come from the same
 * native layer the workload probe uses (MacWorkloadNative): load ticks are accumulated from their
 * 32-bit deltas so a kernel counter wrap never runs the totals backwards, available memory is
 * derived as in MacWorkloadProbe, and pressure is the kernel's VM pressure level. GPUs are read
 * from the IOAccelerator services' PerformanceStatistics and shaped by MacGpuMath.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("macos")]
internal sealed class MacCapacityProbe : ICapacityProbe
{
    private const string IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint kIORegistryIterateRecursively = 1;
    private const uint kIORegistryIterateParents = 2;
    private const int kCFNumberSInt64Type = 4;

    private readonly IMacWorkloadNative _n;
    private readonly object _lk = new();
    // Raw 32-bit tick readings of the last call and the 64-bit totals built from their deltas.
    private bool _primed;
    private uint _lu, _ls, _li, _ln;
    private long _busy, _idle;

    internal MacCapacityProbe() : this(new MacWorkloadNative()) { }
    internal MacCapacityProbe(IMacWorkloadNative native) => _n = native;

    public bool Supported => true;
    public int LogicalCores
    {
        get { try { int c = _n.LogicalCpus(); return c > 0 ? c : Environment.ProcessorCount; } catch { return Environment.ProcessorCount; } }
    }
    public string OsFamily => "MACOS";
    public string? OsVersion
    {
        get { try { return _n.SysctlString("kern.osproductversion") ?? CapacityOs.Version(); } catch { return CapacityOs.Version(); } }
    }
    public string Architecture
    {
        // Asked of sysctl so a translated (Rosetta) process still reports the hardware.
        get { try { if (_n.SysctlInt("hw.optional.arm64") == 1) return "ARM64"; } catch { } return CapacityOs.Arch(); }
    }

    public bool Read(out CapacityReading r)
    {
        r = new CapacityReading();
        lock (_lk)
        {
            try
            {
                if (_n.CpuLoad(out uint u, out uint s, out uint i, out uint n))
                {
                    if (_primed)
                    {
                        // Unsigned deltas: a wrap still adds the true step.
                        _busy += unchecked(u - _lu) + (long)unchecked(s - _ls) + unchecked(n - _ln);
                        _idle += unchecked(i - _li);
                    }
                    else
                    {
                        _busy = (long)u + s + n;
                        _idle = i;
                        _primed = true;
                    }
                    _lu = u; _ls = s; _li = i; _ln = n;
                    r.CpuOk = true;
                    r.CpuBusy = _busy;
                    r.CpuTotal = _busy + _idle;
                }
            }
            catch { }

            try
            {
                if (_n.MemSize(out ulong total) && total > 0 && _n.VmStats(out MacVmStats vm, out ulong pageSize) && pageSize > 0)
                {
                    r.MemoryOk = true;
                    r.TotalBytes = total;
                    r.AvailableBytes = MacWorkloadProbe.AvailableBytes(total, vm, pageSize);
                }
            }
            catch { }

            try
            {
                // kern.memorystatus_vm_pressure_level: 1 normal, 2 warning, 4 critical.
                r.Pressure = _n.SysctlInt("kern.memorystatus_vm_pressure_level") switch
                {
                    1 => 1,
                    2 => 2,
                    4 => 3,
                    _ => 0,
                };
            }
            catch { }

            try
            {
                if (_n.Power(out MacPower p))
                {
                    r.PowerOk = true;
                    r.OnAc = p.OnAc;
                    r.HasBattery = p.HasBattery;
                    r.BatteryPercent = p.HasBattery ? MacBatteryClamp(p.BatteryPercent) : null;
                }
            }
            catch { }

            try
            {
                double? idle = _n.IdleSeconds();
                if (idle != null)
                {
                    r.IdleOk = true;
                    r.IdleMs = (long)(idle.Value * 1000.0);
                }
            }
            catch { }
        }
        return r.CpuOk || r.MemoryOk;
    }

    private static int? MacBatteryClamp(int? pct) => pct == null ? null : Math.Max(0, Math.Min(100, pct.Value));

    [DllImport(IOKit)] private static extern IntPtr IOServiceMatching(string name);
    [DllImport(IOKit)] private static extern int IOServiceGetMatchingServices(uint mainPort, IntPtr matching, out uint iterator);
    [DllImport(IOKit)] private static extern uint IOIteratorNext(uint iterator);
    [DllImport(IOKit)] private static extern int IOObjectRelease(uint obj);
    [DllImport(IOKit)] private static extern IntPtr IORegistryEntryCreateCFProperty(uint entry, IntPtr key, IntPtr allocator, uint options);
    [DllImport(IOKit)] private static extern IntPtr IORegistryEntrySearchCFProperty(uint entry, string plane, IntPtr key, IntPtr allocator, uint options);
    [DllImport(CF)] private static extern nint CFDictionaryGetCount(IntPtr dict);
    [DllImport(CF)] private static extern void CFDictionaryGetKeysAndValues(IntPtr dict, IntPtr[] keys, IntPtr[] values);
    [DllImport(CF)] private static extern nuint CFNumberGetTypeID();
    [DllImport(CF)] private static extern nuint CFDataGetTypeID();
    [DllImport(CF)] private static extern nuint CFDictionaryGetTypeID();
    [DllImport(CF)] [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetValue(IntPtr number, int type, out long value);

    public bool ReadGpus(List<CapacityGpu> into, out string? reason)
    {
        into?.Clear();
        reason = "NOT_OBSERVABLE";
        if (into == null) return false;
        uint it = 0;
        IntPtr statsKey = IntPtr.Zero, modelKey = IntPtr.Zero;
        try
        {
            // IOServiceGetMatchingServices consumes the matching dictionary.
            IntPtr matching = IOServiceMatching("IOAccelerator");
            if (matching == IntPtr.Zero || IOServiceGetMatchingServices(0, matching, out it) != 0 || it == 0) return false;
            statsKey = MacInterop.CFString("PerformanceStatistics");
            modelKey = MacInterop.CFString("model");
            uint svc;
            while ((svc = IOIteratorNext(it)) != 0)
            {
                IntPtr stats = IntPtr.Zero, model = IntPtr.Zero;
                try
                {
                    stats = IORegistryEntryCreateCFProperty(svc, statsKey, IntPtr.Zero, 0);
                    if (stats == IntPtr.Zero || MacInterop.CFGetTypeID(stats) != CFDictionaryGetTypeID()) continue;
                    model = IORegistryEntrySearchCFProperty(svc, "IOService", modelKey, IntPtr.Zero,
                        kIORegistryIterateRecursively | kIORegistryIterateParents);
                    var g = MacGpuMath.FromStats(Numbers(stats), ModelName(model));
                    if (g != null) into.Add(g);
                }
                finally
                {
                    MacInterop.Release(stats);
                    MacInterop.Release(model);
                    IOObjectRelease(svc);
                }
            }
            reason = null;
            return true;
        }
        catch
        {
            into.Clear();
            reason = "NOT_OBSERVABLE";
            return false;
        }
        finally
        {
            MacInterop.Release(statsKey);
            MacInterop.Release(modelKey);
            if (it != 0) IOObjectRelease(it);
        }
    }

    /// <summary>The CFNumber values of a CFDictionary keyed by their CFString keys.</summary>
    private static Dictionary<string, long> Numbers(IntPtr dict)
    {
        var d = new Dictionary<string, long>(StringComparer.Ordinal);
        int n = (int)CFDictionaryGetCount(dict);
        if (n <= 0) return d;
        var keys = new IntPtr[n];
        var vals = new IntPtr[n];
        CFDictionaryGetKeysAndValues(dict, keys, vals);
        for (int i = 0; i < n; i++)
        {
            string? k = MacInterop.ToManagedString(keys[i]);
            if (k == null || vals[i] == IntPtr.Zero || MacInterop.CFGetTypeID(vals[i]) != CFNumberGetTypeID()) continue;
            if (CFNumberGetValue(vals[i], kCFNumberSInt64Type, out long v)) d[k] = v;
        }
        return d;
    }

    /// <summary>"model" is a CFString on Apple silicon and NUL-terminated CFData on PCI GPUs.</summary>
    private static string? ModelName(IntPtr model)
    {
        if (model == IntPtr.Zero) return null;
        if (MacInterop.CFGetTypeID(model) == CFDataGetTypeID())
        {
            var b = MacInterop.ToManagedBytes(model);
            return b == null ? null : System.Text.Encoding.UTF8.GetString(b).TrimEnd('\0');
        }
        return MacInterop.ToManagedString(model);
    }

    public void Dispose() { }
}
