/*
 * The contracts the per-OS platform services implement and the plain reading types they hand
 * back. Each interface carries only the members the application calls through it; the Windows,
 * macOS and "neither" implementations live in the files around this one, and Platform
 * (CapacityProbe.cs) picks one per OS.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace GalsaTra;

/// <summary>Which operating system a PlatformServices bundle was built for.</summary>
public enum PlatformKind
{
    Windows,
    MacOS,
    /// <summary>Neither Windows nor macOS (Linux).</summary>
    Other,
}

/// <summary>Where the application keeps its data on this machine.</summary>
public interface IAppPaths
{
    string BaseDir { get; }
}

/// <summary>Encrypts secrets for the current user (DPAPI on Windows, a Keychain key on macOS).</summary>
public interface ISecretStore
{
    string BackendName { get; }
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] blob);
}

/// <summary>Extra state a secret store can report for a support capture.</summary>
public interface ISecretStoreDiagnostics
{
    string CurrentBackend { get; }
    int LastStatus { get; }
    string KeyLocation { get; }
}

/// <summary>
/// The four Keychain item calls MacSecretStore makes; each answers an OSStatus.
/// </summary>
internal interface IKeychainCalls
{
    int Read(string service, string account, bool dataProtection, out byte[] data);
    int Add(string service, string account, bool dataProtection, bool withAccessible, byte[] key);
    int Update(string service, string account, bool dataProtection, byte[] key);
    int Delete(string service, string account, bool dataProtection);
}

/// <summary>String settings grouped by key path (the registry on Windows, a JSON file elsewhere).</summary>
public interface ISettingsStore
{
    string GetString(string keyPath, string name);
    bool SetString(string keyPath, string name, string value);
}

/// <summary>The machine name this workstation reports.</summary>
public interface IWorkstationIdentity
{
    string GetMachineName();
}

/// <summary>Posts desktop notifications.</summary>
public interface INotifier
{
    string? Kind { get; }
    int Setting { get; }
    string? LastError { get; }
    bool TryInit(string iconPath);
    bool Show(string title, string text, string launch, Action? clicked);
    void Clear();
}

/// <summary>
/// COM callback for a Windows toast's Activated event
/// (TypedEventHandler&lt;ToastNotification, object&gt;).
/// </summary>
[ComVisible(true)]
[Guid("AB54DE2D-97D9-5528-B6AD-105AFE156530")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPlatformToastActivated
{
    [PreserveSig]
    int Invoke(nint sender, nint args);
}

/// <summary>Sleep and wake of the machine.</summary>
public enum PowerChange
{
    Suspend,
    Resume,
}

/// <summary>Raises Changed when the machine goes to sleep or wakes.</summary>
public interface IPowerEvents
{
    event Action<PowerChange, DateTime>? Changed;
    bool Start(out string why);
    void Stop();
}

/// <summary>NSWorkspace will-sleep / did-wake observers behind MacPowerEvents.</summary>
internal interface IMacWorkspaceSleep
{
    bool Install(Action<PowerChange> sink, out string why);
    void Remove();
}

/// <summary>Keeps the OS from napping this app while work runs (App Nap on macOS).</summary>
public interface IActivityHold
{
    bool Supported { get; }
    bool IsHeld { get; }
    bool Hold(string reason, out string why);
    void Release();
}

/// <summary>NSProcessInfo begin/end activity calls behind MacActivityHold.</summary>
internal interface IMacActivityNative
{
    IntPtr Begin(ulong options, string reason, out string why);
    void End(IntPtr token);
}

/// <summary>Questions about processes by pid.</summary>
public interface IProcessTree
{
    int CurrentPid { get; }
    int ParentPid(int pid);
    DateTime StartTimeUtc(int pid);
    string? CommandLine(int pid);
    bool WaitForExit(int pid, int timeoutMs);
    bool WatchExit(int pid, DateTime notAfterUtc, Action<string> onGone, out string why);
}

/// <summary>Which local process owns a loopback TCP endpoint.</summary>
public interface IPortTable
{
    int OwnerPidOfLocalEndpoint(IPEndPoint? ep);
}

/// <summary>Opens links and starts or ends processes.</summary>
public interface ILauncher
{
    bool OpenUrl(string url);
    bool RelaunchWithStdio(string exe, string args, int clientPid,
                           Action<int>? onStarted, out int exitCode, out string? why);
    void HardExit(int code);
}

/// <summary>How long the user has been idle. No member of it is called yet.</summary>
public interface IIdleClock
{
}

/// <summary>Why a single-instance lock was not taken.</summary>
public enum SingleInstanceFailure
{
    None,
    HeldByOther,
    Error,
}

/// <summary>One running copy per data folder, and a message line from a later copy to it.</summary>
public interface ISingleInstance : IDisposable
{
    string Mechanism { get; }
    bool IsPrimary { get; }
    bool TryAcquire();
    bool SignalPrimary(string message, int timeoutMs);
    bool StartListening(Action<string> onMessage);
}

/// <summary>Local conditions of this machine. No member of it is called yet.</summary>
public interface ILocalConditionsProbe
{
}

/// <summary>One capacity sample: CPU ticks, memory, power and idle time.</summary>
public sealed class CapacityReading
{
    public bool CpuOk;
    /// <summary>Busy and total CPU time in 100 ns units since boot; callers take deltas.</summary>
    public long CpuBusy, CpuTotal;
    public bool MemoryOk;
    public ulong TotalBytes, AvailableBytes;
    /// <summary>1 normal, 2 elevated, 3 critical, 0 unknown.</summary>
    public int Pressure;
    public bool PowerOk;
    public bool? OnAc;
    public bool HasBattery;
    public int? BatteryPercent;
    public bool IdleOk;
    public long IdleMs;
}

/// <summary>Samples this machine's capacity for the heartbeat.</summary>
public interface ICapacityProbe : IDisposable
{
    bool Supported { get; }
    int LogicalCores { get; }
    string OsFamily { get; }
    string? OsVersion { get; }
    string Architecture { get; }
    bool Read(out CapacityReading r);
    bool ReadGpus(List<CapacityGpu> into, out string? reason);
}

/// <summary>One row of a process listing.</summary>
public sealed class WorkloadProcEntry
{
    public int Pid;
    public int ParentPid;
    public string ExeName = "";
    /// <summary>Process creation as a FILETIME; 0 when the listing did not carry it.</summary>
    public long CreationFileTime;
}

/// <summary>One read of a watched process; each group is valid only when its Ok flag is set.</summary>
public struct WorkloadProcCounters
{
    public bool ExitKnown, Exited;
    public bool TimesOk;
    public long CreationFileTime, ExitFileTime, UserTime100ns, KernelTime100ns;
    public bool MemoryOk;
    public uint PageFaultCount;
    public ulong WorkingSet, PeakWorkingSet, PrivateUsage, PagefileUsage, PeakPagefileUsage;
    public bool IoOk, IoOpsUnknown;
    public ulong ReadBytes, WriteBytes, ReadOperations, WriteOperations;
}

/// <summary>One machine-wide read; each group is valid only when its Ok flag is set.</summary>
public struct WorkloadMachineReading
{
    public bool MemoryOk;
    public ulong TotalPhysBytes, AvailPhysBytes;
    public bool PerfOk;
    public ulong CommitTotalBytes, CommitLimitBytes;
    public bool CommitNotObservable;
    public bool CpuTimesOk;
    /// <summary>System-wide times in 100 ns units; kernel time includes idle time.</summary>
    public long IdleTime100ns, KernelTime100ns, UserTime100ns;
    public bool PagefileTotalOk;
    public ulong PagefileTotalBytes, PagefileInUseBytes;
    public bool PagefilePercentOk;
    public double PagefileUsagePercent;
    public bool PageReadsOk;
    public double PageReadsPerSec;
    public bool PowerOk;
    /// <summary>SYSTEM_POWER_STATUS fields: 0 off, 1 on, 255 unknown; flag 128 = no battery.</summary>
    public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    public bool BatterySaverNotInV1;
    public bool IdleOk;
    public long UserIdleMs;
}

/// <summary>An opened process whose counters can be read until it is disposed.</summary>
public interface IWorkloadProcess : IDisposable
{
    long CreationFileTime { get; }
    bool Read(out WorkloadProcCounters c);
    bool TryGetExitCode(out uint code);
    string? ReadCommandLine();
}

/// <summary>Lists and opens processes and reads machine-wide load for the workload study.</summary>
public interface IWorkloadProbe : IDisposable
{
    bool Supported { get; }
    int LogicalProcessorCount { get; }
    bool Snapshot(List<WorkloadProcEntry> into);
    IWorkloadProcess? Open(int pid);
    bool ReadMachine(out WorkloadMachineReading r);
    WorkloadHostFacts ReadHostFacts(string workspaceDir);
}

/// <summary>errno values the macOS probes test for.</summary>
public static class Errno
{
    public const int ESRCH = 3;
}

/// <summary>proc_bsdinfo / proc_bsdshortinfo fields (Short marks the short form).</summary>
public struct MacBsdInfo
{
    public uint Status, XStatus, Uid;
    public int Pid, Ppid;
    public string Name;
    public long StartSec, StartUsec;
    public bool Short;
}

/// <summary>rusage_info_v4 fields; *Abs values are Mach absolute time.</summary>
public struct MacRusage
{
    public ulong UserAbs, SystemAbs, Pageins, ResidentBytes, PhysFootprint, StartAbs, ExitAbs;
    public ulong DiskReadBytes, DiskWriteBytes, LifetimeMaxFootprint;
}

/// <summary>vm_statistics64 page counts.</summary>
public struct MacVmStats
{
    public uint Free, Active, Inactive, Wire, Purgeable, Speculative, Compressor, External, Internal;
    public ulong Pageins;
}

/// <summary>Power source facts: OnAc null when the providing source is unknown.</summary>
public struct MacPower
{
    public bool? OnAc;
    public bool HasBattery;
    public int? BatteryPercent;
}

/// <summary>The native calls behind MacWorkloadProbe and MacWorkloadProcess.</summary>
public interface IMacWorkloadNative
{
    bool ListPids(ref int[] buffer, out int count);
    int BsdInfo(int pid, bool full, out MacBsdInfo info);
    int ShortBsdInfo(int pid, bool full, out MacBsdInfo info);
    int TaskFaults(int pid, out long faults);
    int Rusage(int pid, out MacRusage ru);
    void Timebase(out uint numer, out uint denom);
    ulong MachAbsoluteTime();
    long UtcNowFileTime();
    bool MemSize(out ulong bytes);
    bool VmStats(out MacVmStats vm, out ulong pageSize);
    bool CpuLoad(out uint user, out uint system, out uint idle, out uint nice);
    bool Swap(out ulong totalBytes, out ulong usedBytes);
    bool Power(out MacPower p);
    double? IdleSeconds();
    int LogicalCpus();
    int PhysicalCpus();
    string SysctlString(string name);
    long? SysctlInt(string name);
    string CommandLine(int pid);
}
