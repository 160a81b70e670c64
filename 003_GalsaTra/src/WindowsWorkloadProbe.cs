/*
 * The Windows workload probe. Snapshot lists processes through a Toolhelp snapshot (pid, parent,
 * exe name; no start time). Open takes a limited-query handle, which pins the pid for as long as
 * the handle lives, and WindowsWorkloadProcess reads times, memory and I/O counters through it.
 * ReadMachine reads memory, commit, system CPU times, power and idle time; host facts come from
 * the runtime, the registry and the logical-processor table. Every native call is wrapped so one
 * failing source leaves only its own fields unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed class WindowsWorkloadProbe : IWorkloadProbe
{
    private const uint TH32CS_SNAPPROCESS = 0x2;
    internal const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    internal const uint SYNCHRONIZE = 0x100000;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize, cntUsage, th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID, cntThreads, th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
            ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PERFORMANCE_INFORMATION
    {
        public uint cb;
        public nuint CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable,
            SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
        public uint HandleCount, ProcessCount, ThreadCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32W e);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);
    [DllImport("kernel32.dll", EntryPoint = "K32GetPerformanceInfo", SetLastError = true)]
    private static extern bool GetPerformanceInfo(ref PERFORMANCE_INFORMATION p, uint cb);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS s);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, IntPtr buffer, ref uint length);

    private readonly WindowsIdleClock _idle = new();

    public bool Supported => true;
    public int LogicalProcessorCount => Environment.ProcessorCount;

    public bool Snapshot(List<WorkloadProcEntry> into)
    {
        if (into == null) return false;
        into.Clear();
        IntPtr snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == INVALID_HANDLE_VALUE || snap == IntPtr.Zero) return false;
        try
        {
            var e = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (!Process32FirstW(snap, ref e)) return false;
            do
            {
                // Pid 0 is the idle process, not a workload.
                if (e.th32ProcessID == 0) continue;
                into.Add(new WorkloadProcEntry
                {
                    Pid = (int)e.th32ProcessID,
                    ParentPid = (int)e.th32ParentProcessID,
                    ExeName = e.szExeFile ?? "",
                    CreationFileTime = 0,
                });
            }
            while (Process32NextW(snap, ref e));
            return true;
        }
        finally { CloseHandle(snap); }
    }

    public IWorkloadProcess? Open(int pid)
    {
        if (pid <= 0) return null;
        IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE, false, pid);
        if (h == IntPtr.Zero) return null;
        if (!GetProcessTimes(h, out long creation, out _, out _, out _) || creation <= 0)
        {
            CloseHandle(h);
            return null;
        }
        return new WindowsWorkloadProcess(pid, h, creation);
    }

    public bool ReadMachine(out WorkloadMachineReading r)
    {
        r = default;
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref m) && m.ullTotalPhys > 0)
            {
                r.MemoryOk = true;
                r.TotalPhysBytes = m.ullTotalPhys;
                r.AvailPhysBytes = m.ullAvailPhys;
            }
        }
        catch { }
        try
        {
            var p = new PERFORMANCE_INFORMATION { cb = (uint)Marshal.SizeOf<PERFORMANCE_INFORMATION>() };
            if (GetPerformanceInfo(ref p, p.cb) && p.PageSize > 0)
            {
                r.PerfOk = true;
                r.CommitTotalBytes = (ulong)p.CommitTotal * (ulong)p.PageSize;
                r.CommitLimitBytes = (ulong)p.CommitLimit * (ulong)p.PageSize;
            }
        }
        catch { }
        try
        {
            if (GetSystemTimes(out long idle, out long kernel, out long user))
            {
                r.CpuTimesOk = true;
                r.IdleTime100ns = idle;
                r.KernelTime100ns = kernel;
                r.UserTime100ns = user;
            }
        }
        catch { }
        try
        {
            if (GetSystemPowerStatus(out var s))
            {
                r.PowerOk = true;
                r.AcLineStatus = s.ACLineStatus;
                r.BatteryFlag = s.BatteryFlag;
                r.BatteryLifePercent = s.BatteryLifePercent;
                r.SystemStatusFlag = s.SystemStatusFlag;
            }
        }
        catch { }
        try
        {
            r.UserIdleMs = _idle.IdleMs();
            r.IdleOk = true;
        }
        catch { }
        return r.MemoryOk || r.CpuTimesOk;
    }

    public WorkloadHostFacts ReadHostFacts(string workspaceDir)
    {
        var f = new WorkloadHostFacts { OsFamily = "WINDOWS" };
        try { f.OsVersion = Environment.OSVersion.Version.ToString(3); } catch { }
        try
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (k != null)
            {
                f.EditionId = k.GetValue("EditionID") as string;
                var major = k.GetValue("CurrentMajorVersionNumber");
                var minor = k.GetValue("CurrentMinorVersionNumber");
                var build = k.GetValue("CurrentBuild") as string;
                var ubr = k.GetValue("UBR");
                if (major != null && minor != null && !string.IsNullOrEmpty(build))
                    f.OsBuild = major + "." + minor + "." + build + (ubr != null ? "." + ubr : "");
            }
        }
        catch { }
        try { f.Architecture = RuntimeInformation.OSArchitecture.ToString(); } catch { }
        f.LogicalCores = Environment.ProcessorCount;
        try { int pc = PhysicalCores(); if (pc > 0) f.PhysicalCores = pc; } catch { }
        try
        {
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (GlobalMemoryStatusEx(ref m) && m.ullTotalPhys > 0) f.TotalRamBytes = m.ullTotalPhys;
        }
        catch { }
        try
        {
            string dir = string.IsNullOrEmpty(workspaceDir) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : workspaceDir;
            string? root = string.IsNullOrEmpty(dir) ? null : Path.GetPathRoot(Path.GetFullPath(dir));
            if (!string.IsNullOrEmpty(root))
            {
                var di = new DriveInfo(root);
                if (di.IsReady) f.WorkspaceFreeBytes = di.AvailableFreeSpace;
            }
        }
        catch { }
        return f;
    }

    /// <summary>One SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX record per core (RelationProcessorCore).</summary>
    private static int PhysicalCores()
    {
        const int RelationProcessorCore = 0;
        uint len = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref len);
        if (len == 0) return 0;
        IntPtr buf = Marshal.AllocHGlobal((int)len);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buf, ref len)) return 0;
            int cores = 0;
            // Each record starts with { int Relationship; uint Size; ... }.
            for (uint off = 0; off < len;)
            {
                uint size = (uint)Marshal.ReadInt32(buf + (int)off + 4);
                if (size == 0) break;
                if (Marshal.ReadInt32(buf + (int)off) == RelationProcessorCore) cores++;
                off += size;
            }
            return cores;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    public void Dispose() { }
}

/// <summary>
/// One opened Windows process. The handle keeps the pid from being reused, so every read is of the
/// process that was opened; Dispose closes it and later calls answer nothing.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsWorkloadProcess : IWorkloadProcess
{
    private const uint WAIT_OBJECT_0 = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_MEMORY_COUNTERS_EX
    {
        public uint cb, PageFaultCount;
        public nuint PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IO_COUNTERS
    {
        public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount,
            ReadTransferCount, WriteTransferCount, OtherTransferCount;
    }

    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo", SetLastError = true)]
    private static extern bool GetProcessMemoryInfo(IntPtr h, ref PROCESS_MEMORY_COUNTERS_EX c, uint cb);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr h, out uint code);

    private readonly int _pid;
    private readonly long _creation;
    private readonly object _lk = new();
    private IntPtr _h;

    internal WindowsWorkloadProcess(int pid, IntPtr handle, long creation)
    {
        _pid = pid; _h = handle; _creation = creation;
    }

    public long CreationFileTime => _creation;

    public bool Read(out WorkloadProcCounters c)
    {
        c = new WorkloadProcCounters();
        lock (_lk)
        {
            if (_h == IntPtr.Zero) return false;
            bool any = false;
            c.ExitKnown = true;
            c.Exited = WaitForSingleObject(_h, 0) == WAIT_OBJECT_0;
            if (WindowsWorkloadProbe.GetProcessTimes(_h, out long cr, out long ex, out long k, out long u))
            {
                c.TimesOk = true;
                c.CreationFileTime = cr;
                c.ExitFileTime = c.Exited ? ex : 0;
                c.KernelTime100ns = k;
                c.UserTime100ns = u;
                any = true;
            }
            var m = new PROCESS_MEMORY_COUNTERS_EX { cb = (uint)Marshal.SizeOf<PROCESS_MEMORY_COUNTERS_EX>() };
            if (GetProcessMemoryInfo(_h, ref m, m.cb))
            {
                c.MemoryOk = true;
                c.PageFaultCount = m.PageFaultCount;
                c.WorkingSet = m.WorkingSetSize;
                c.PeakWorkingSet = m.PeakWorkingSetSize;
                c.PrivateUsage = m.PrivateUsage;
                c.PagefileUsage = m.PagefileUsage;
                c.PeakPagefileUsage = m.PeakPagefileUsage;
                any = true;
            }
            if (GetProcessIoCounters(_h, out var io))
            {
                c.IoOk = true;
                c.ReadBytes = io.ReadTransferCount;
                c.WriteBytes = io.WriteTransferCount;
                c.ReadOperations = io.ReadOperationCount;
                c.WriteOperations = io.WriteOperationCount;
                any = true;
            }
            return any;
        }
    }

    /// <summary>STILL_ACTIVE (0x103) while the process runs, as on macOS.</summary>
    public bool TryGetExitCode(out uint code)
    {
        code = 0;
        lock (_lk)
        {
            if (_h == IntPtr.Zero) return false;
            return GetExitCodeProcess(_h, out code);
        }
    }

    /// <summary>Read through the process tree; dropped when the process ended meanwhile.</summary>
    public string? ReadCommandLine()
    {
        lock (_lk) { if (_h == IntPtr.Zero) return null; }
        try
        {
            string? cmd = Platform.Processes.CommandLine(_pid);
            lock (_lk)
            {
                if (_h == IntPtr.Zero || WaitForSingleObject(_h, 0) == WAIT_OBJECT_0) return null;
            }
            return cmd;
        }
        catch { return null; }
    }

    public void Dispose()
    {
        lock (_lk)
        {
            if (_h != IntPtr.Zero) { WindowsWorkloadProbe.CloseHandle(_h); _h = IntPtr.Zero; }
        }
    }
}
