/*
 * The Windows capacity probe behind the heartbeat. CPU comes from GetSystemTimes (kernel time
 * includes idle), memory from GlobalMemoryStatusEx, power from GetSystemPowerStatus and idle time
 * from WindowsIdleClock. GPUs are the DXGI hardware adapters; their utilization ("GPU Engine")
 * and dedicated memory in use ("GPU Adapter Memory") come from PDH counters whose instance names
 * carry the adapter LUID, matched through CapacityGpuMath. The PDH query is opened on the first
 * GPU read and kept, since the utilization counter is a rate that needs the previous sample.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed unsafe class WindowsCapacityProbe : ICapacityProbe
{
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);

    private readonly WindowsIdleClock _idle = new();
    private readonly object _lk = new();
    private IntPtr _query, _engineCounter, _memCounter;
    private bool _queryFailed;

    public bool Supported => true;
    public int LogicalCores => Environment.ProcessorCount;
    public string OsFamily => "WINDOWS";
    public string? OsVersion => CapacityOs.Version();
    public string Architecture => CapacityOs.Arch();

    public bool Read(out CapacityReading r)
    {
        r = new CapacityReading();
        try
        {
            if (GetSystemTimes(out long idle, out long kernel, out long user))
            {
                r.CpuOk = true;
                r.CpuTotal = kernel + user;           // kernel includes idle
                r.CpuBusy = kernel + user - idle;
            }
        }
        catch { }
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref m) && m.ullTotalPhys > 0)
            {
                r.MemoryOk = true;
                r.TotalBytes = m.ullTotalPhys;
                r.AvailableBytes = m.ullAvailPhys;
            }
        }
        catch { }
        try
        {
            if (GetSystemPowerStatus(out var s))
            {
                r.PowerOk = true;
                r.OnAc = s.ACLineStatus switch { 1 => true, 0 => false, _ => null };
                // Flag 128 is "no system battery", 255 "unknown status".
                r.HasBattery = (s.BatteryFlag & 128) == 0 && s.BatteryFlag != 255;
                r.BatteryPercent = r.HasBattery && s.BatteryLifePercent <= 100 ? s.BatteryLifePercent : null;
            }
        }
        catch { }
        try
        {
            r.IdleOk = true;
            r.IdleMs = _idle.IdleMs();
        }
        catch { r.IdleOk = false; }
        return r.CpuOk || r.MemoryOk;
    }

    // ---- GPUs: DXGI adapters ----

    private static readonly Guid IID_IDXGIFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private const int DXGI_ERROR_NOT_FOUND = unchecked((int)0x887A0002);
    private const uint DXGI_ADAPTER_FLAG_SOFTWARE = 2;
    private const int SlotEnumAdapters1 = 12, SlotGetDesc1 = 10, SlotRelease = 2;

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    private static IntPtr Slot(IntPtr com, int slot) => (*(IntPtr**)com)[slot];
    private static void ComRelease(IntPtr com)
    {
        if (com != IntPtr.Zero) ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Slot(com, SlotRelease))(com);
    }

    private static List<(string name, uint vendor, long dedicated, string luid)> Adapters()
    {
        var list = new List<(string, uint, long, string)>();
        var iid = IID_IDXGIFactory1;
        if (CreateDXGIFactory1(ref iid, out IntPtr factory) < 0 || factory == IntPtr.Zero) return list;
        try
        {
            for (uint i = 0; ; i++)
            {
                IntPtr adapter;
                int hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(factory, SlotEnumAdapters1))(factory, i, &adapter);
                if (hr == DXGI_ERROR_NOT_FOUND || hr < 0) break;
                try
                {
                    IntPtr buf = Marshal.AllocHGlobal(Marshal.SizeOf<DXGI_ADAPTER_DESC1>());
                    try
                    {
                        if (((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(adapter, SlotGetDesc1))(adapter, buf) < 0) continue;
                        var d = Marshal.PtrToStructure<DXGI_ADAPTER_DESC1>(buf);
                        if ((d.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0) continue;
                        string luid = CapacityGpuMath.LuidKey(d.LuidHigh, d.LuidLow);
                        if (list.Exists(a => a.Item4 == luid)) continue;
                        list.Add(((d.Description ?? "").Trim(), d.VendorId, (long)d.DedicatedVideoMemory, luid));
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                finally { ComRelease(adapter); }
            }
        }
        finally { ComRelease(factory); }
        return list;
    }

    // ---- GPUs: PDH counters ----

    private const uint PDH_FMT_DOUBLE = 0x00000200;
    private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQueryW(string? dataSource, IntPtr userData, out IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);
    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(IntPtr query);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArrayW(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr buffer);
    [DllImport("pdh.dll")]
    private static extern int PdhCloseQuery(IntPtr query);

    /// <summary>Opens the query once; a failure is remembered and GPU counters stay unobserved.</summary>
    private bool EnsureQuery()
    {
        if (_query != IntPtr.Zero) return true;
        if (_queryFailed) return false;
        if (PdhOpenQueryW(null, IntPtr.Zero, out _query) != 0) { _query = IntPtr.Zero; _queryFailed = true; return false; }
        if (PdhAddEnglishCounterW(_query, @"\GPU Engine(*)\Utilization Percentage", IntPtr.Zero, out _engineCounter) != 0) _engineCounter = IntPtr.Zero;
        if (PdhAddEnglishCounterW(_query, @"\GPU Adapter Memory(*)\Dedicated Usage", IntPtr.Zero, out _memCounter) != 0) _memCounter = IntPtr.Zero;
        PdhCollectQueryData(_query);    // the baseline for the rate counter
        return true;
    }

    /// <summary>Instance name and value of every valid item of a wildcard counter.</summary>
    private static List<KeyValuePair<string, double>> Items(IntPtr counter)
    {
        var list = new List<KeyValuePair<string, double>>();
        if (counter == IntPtr.Zero) return list;
        uint size = 0;
        int st = PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE, ref size, out uint count, IntPtr.Zero);
        if (st != PDH_MORE_DATA || size == 0) return list;
        IntPtr buf = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArrayW(counter, PDH_FMT_DOUBLE, ref size, out count, buf) != 0) return list;
            // PDH_FMT_COUNTERVALUE_ITEM_W: name pointer, then the 8-aligned
            // { DWORD CStatus; union { double ... } } at offset 8: 24 bytes per item.
            const int stride = 24;
            for (int i = 0; i < count; i++)
            {
                IntPtr item = buf + i * stride;
                string? name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(item));
                uint cstatus = (uint)Marshal.ReadInt32(item + 8);
                double v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(item + 16));
                // PDH_CSTATUS_VALID_DATA (0) and PDH_CSTATUS_NEW_DATA (1) only.
                if (name == null || cstatus > 1) continue;
                list.Add(new KeyValuePair<string, double>(name, v));
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
        return list;
    }

    public bool ReadGpus(List<CapacityGpu> into, out string? reason)
    {
        into?.Clear();
        reason = "NOT_OBSERVABLE";
        if (into == null) return false;
        try
        {
            var adapters = Adapters();
            Dictionary<string, double> util = new(StringComparer.Ordinal);
            Dictionary<string, double> used = new(StringComparer.Ordinal);
            lock (_lk)
            {
                if (EnsureQuery() && PdhCollectQueryData(_query) == 0)
                {
                    util = CapacityGpuMath.Utilization(Items(_engineCounter));
                    foreach (var kv in Items(_memCounter))
                    {
                        if (!CapacityGpuMath.ParseInstance(kv.Key, out var luid, out _)) continue;
                        used.TryGetValue(luid, out var old);
                        used[luid] = old + kv.Value;
                    }
                }
            }
            foreach (var a in adapters)
            {
                var g = new CapacityGpu
                {
                    Name = a.name,
                    VendorId = a.vendor,
                    Luid = a.luid,
                    VramTotalBytes = a.dedicated > 0 ? a.dedicated : null,
                    SharedMemory = CapacityGpuMath.IsSharedMemory(a.dedicated > 0 ? a.dedicated : null, a.vendor, a.name),
                };
                if (util.TryGetValue(a.luid, out var u)) { g.UtilizationPercent = u; g.UtilizationReason = null; }
                if (used.TryGetValue(a.luid, out var ub) && ub >= 0) { g.VramUsedBytes = ub; g.VramUsedReason = null; }
                into.Add(g);
            }
            reason = null;
            return true;
        }
        catch
        {
            into.Clear();
            return false;
        }
    }

    public void Dispose()
    {
        lock (_lk)
        {
            if (_query != IntPtr.Zero) { try { PdhCloseQuery(_query); } catch { } }
            _query = IntPtr.Zero;
        }
    }
}
