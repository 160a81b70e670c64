/*
 * Normalises macOS GPU statistics and battery counters into capacity values, and hands out the
 * per-OS platform services. Platform builds the PlatformServices bundle and each OS service
 * lazily, once per process. Internal overrides can swap single services, and the getters consult
 * those overrides first. Capacity, workload and local-conditions probes are also chosen by OS,
 * with a probe that reports nothing on other systems. CapacityOs supplies the architecture and
 * version strings those probes share.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace GalsaTra;

/// <summary>
/// One GPU as reported by a capacity probe: each optional reading keeps a reason string while it is
/// absent, and FromStats sets that reason to null only when it stores the value.
/// </summary>
public sealed class CapacityGpu
{
    public string Name;
    public uint VendorId;
    public string Luid = "";
    public long? VramTotalBytes;
    public double? VramUsedBytes;
    public double? UtilizationPercent;
    public bool UnifiedMemory;
    public bool SharedMemory;
    public string VramUsedReason = "NOT_OBSERVABLE";
    public string UtilizationReason = "NOT_OBSERVABLE";
}

public static class MacGpuMath
{
    public const uint AppleVendorId = 0x106B;

    // Keys read from a parsed GPU statistics sample. Without a VRAM key the
    // GPU is treated as unified memory and only the used bytes are reported.
    public const string UtilKey = "Device Utilization %";
    public const string InUseKey = "In use system memory";
    public const string VramUsedKey = "vramUsedBytes";
    public const string VramTotalMbKey = "VRAM,totalMB";

    // Maps a GPU statistics snapshot onto a CapacityGpu. Returns null only
    // when no snapshot is given; values that are not present keep their
    // NOT_OBSERVABLE reason.
    public static CapacityGpu? FromStats(
        System.Collections.Generic.IDictionary<string, long> stats, string? model)
    {
        if (stats is null) return null;
        var g = new CapacityGpu
        {
            Name = string.IsNullOrWhiteSpace(model) ? "Apple GPU" : model.Trim(),
            VendorId = AppleVendorId,
        };
        // A utilization outside 0..100 is ignored, so the percent stays null and the reason stays
        // NOT_OBSERVABLE.
        if (stats.TryGetValue(UtilKey, out var u) && u >= 0 && u <= 100)
        {
            g.UtilizationPercent = u;
            g.UtilizationReason = null;
        }
        // Either VRAM key marks dedicated memory, so a sample with only the total still leaves
        // UnifiedMemory false and the used bytes unobserved.
        bool hasVram = stats.ContainsKey(VramUsedKey) || stats.ContainsKey(VramTotalMbKey);
        if (hasVram)
        {
            if (stats.TryGetValue(VramUsedKey, out var used) && used >= 0)
            {
                g.VramUsedBytes = used;
                g.VramUsedReason = null;
            }
            // The total arrives in MiB, so 8192 becomes 8192 × 1024 × 1024 = 8589934592 bytes; a
            // total of zero or below is dropped.
            if (stats.TryGetValue(VramTotalMbKey, out var totalMb) && totalMb > 0)
                g.VramTotalBytes = totalMb * 1024L * 1024L;
        }
        else
        {
            g.UnifiedMemory = true;
            if (stats.TryGetValue(InUseKey, out var inUse) && inUse >= 0)
            {
                g.VramUsedBytes = inUse;
                g.VramUsedReason = null;
            }
        }
        return g;
    }
}

public static class MacBatteryMath
{
    // CurrentCapacity/MaxCapacity -> 0..100. Null when the pair is
    // unusable so the caller keeps a NOT_OBSERVABLE reason instead of 0.
    public static int? Percent(long? current, long? max)
    {
        if (!current.HasValue || !max.HasValue) return null;
        // A non-positive maximum would divide by zero and a negative current would give a negative
        // share, so both return null instead.
        if (max.Value <= 0 || current.Value < 0) return null;
        var pct = current.Value * 100d / max.Value;
        // The value is rounded to the nearest integer with ties to even, then clamped: 4321 of
        // 5000 gives 86, 1 of 200 (0.5) gives 0, and 5200 of 5000 (104) gives 100.
        return (int)Math.Max(0, Math.Min(100, Math.Round(pct)));
    }
}

public static class Platform
{
    private static readonly object _platformGate = new();
    /// <summary>
    /// Built on the first read of Current under _platformGate, then reused.
    /// </summary>
    private static PlatformServices? _platform;
    // Optional per-service overrides; when unset the getters below fall
    // through to the lazy singletons.
    private static IProcessTree? _oProcesses;
    private static IPortTable? _oPorts;
    private static IIdleClock? _oIdle;
    private static IPowerEvents? _oPower;
    private static INotifier? _oNotifier;
    private static ILauncher? _oLauncher;
    private static ILocalConditionsProbe? _local;

    // Creates a new capacity probe for the current OS; other systems get a
    // probe that reports nothing.
    public static ICapacityProbe CreateCapacityProbe()
    {
        // Each call returns a fresh probe that this class does not keep, so disposing it falls to
        // the caller.
        if (OperatingSystem.IsWindows())
            return new WindowsCapacityProbe();
        if (OperatingSystem.IsMacOS())
            return new MacCapacityProbe();
        return new UnsupportedCapacityProbe();
    }

    public static IWorkloadProbe CreateWorkloadProbe()
    {
        if (OperatingSystem.IsWindows())
            return new WindowsWorkloadProbe();
        if (OperatingSystem.IsMacOS())
        {
            // If building the macOS native bridge or its probe throws, the caller still gets a
            // working probe that reports nothing.
            try { return new MacWorkloadProbe(new MacWorkloadNative()); }
            catch { /* intentional: fall back to the unsupported probe */ }
        }
        return new UnsupportedWorkloadProbe();
    }

    public static ILocalConditionsProbe LocalConditionsProbe
    {
        get
        {
            // Concurrent first callers may each build a probe, but CompareExchange stores only the
            // first one. Every caller returns that stored instance, and the extra probes are
            // dropped.
            var cur = Volatile.Read(ref _local);
            if (cur is not null) return cur;
            ILocalConditionsProbe created;
            if (OperatingSystem.IsWindows())
                created = new WindowsLocalConditionsProbe();
            else if (OperatingSystem.IsMacOS())
                created = new MacLocalConditionsProbe();
            else
                created = new UnsupportedLocalConditionsProbe();
            return Interlocked.CompareExchange(ref _local, created, null) ?? created;
        }
    }

    /// <summary>
    /// Uses the caller's native bridge directly, skipping the OS check and the fallback in
    /// CreateWorkloadProbe.
    /// </summary>
    public static IWorkloadProbe CreateMacWorkloadProbe(IMacWorkloadNative native)
        => new MacWorkloadProbe(native);

    public static PlatformServices Current
    {
        get
        {
            // Once the bundle exists, this fast path skips the lock; the lock ensures Create runs
            // at most once when several threads arrive first together.
            var current = _platform;
            if (current is not null) return current;
            lock (_platformGate)
            {
                _platform ??= Create();
                return _platform;
            }
        }
    }

    public static bool IsWindows => OperatingSystem.IsWindows();
    public static bool IsMacOS => OperatingSystem.IsMacOS();

    /// <summary>
    /// Any OS other than Windows or macOS gets CreateOther: the data folder the core uses, a
    /// settings.json store and no secret store.
    /// </summary>
    private static PlatformServices Create()
    {
        if (OperatingSystem.IsWindows()) return CreateWindows();
        if (OperatingSystem.IsMacOS()) return CreateMac();
        return CreateOther();
    }

    /// <summary>
    /// Hosts that are neither Windows nor macOS (Linux): paths are the core's AppPaths (so the
    /// instance lock sits in the same data folder CoreBoot uses), settings.json sits in BaseDir as on
    /// macOS, and secrets are refused, as CoreSecrets does on such hosts.
    /// </summary>
    private static PlatformServices CreateOther()
    {
        var paths = new CoreAppPaths();
        var settings = new JsonSettingsStore(System.IO.Path.Combine(paths.BaseDir, "settings.json"));
        return new PlatformServices(PlatformKind.Other, paths, new UnsupportedSecretStore(), settings, new HostWorkstationIdentity());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static PlatformServices CreateWindows()
    {
        // Unlike the macOS bundle, neither the secret store nor the settings store is given the
        // data folder.
        AppPathsResolver pathsW = AppPathsResolver.ForCurrentOS();
        return new PlatformServices(
            PlatformKind.Windows,
            pathsW,
            new WindowsSecretStore(),
            new RegistrySettingsStore(),
            new WindowsWorkstationIdentity());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    private static PlatformServices CreateMac()
    {
        AppPathsResolver pathsM = AppPathsResolver.ForCurrentOS();
        // Both the macOS secret store and settings.json sit in BaseDir, which is the user-data
        // folder in sandbox mode.
        MacSecretStore store = NewMacSecretStore(pathsM.BaseDir);
        string settingsPath = System.IO.Path.Combine(pathsM.BaseDir, "settings.json");
        var settings = new JsonSettingsStore(settingsPath);
        return new PlatformServices(PlatformKind.MacOS, pathsM, store, settings, new MacWorkstationIdentity());
    }

    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    internal static MacSecretStore NewMacSecretStore(string baseDir)
        => new(baseDir, false);

    /// <summary>
    /// ExecutionAndPublication runs each factory only once. A factory that throws on an unsupported
    /// OS has its exception cached, so every later read of that service rethrows it.
    /// </summary>
    private static readonly Lazy<IProcessTree> _processes =
        new(NewProcessTree, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<IPortTable> _ports =
        new(NewPortTable, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<IIdleClock> _idle =
        new(NewIdleClock, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<IPowerEvents> _power =
        new(NewPowerEvents, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<INotifier> _notifier =
        new(NewNotifier, LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<ILauncher> _launcher =
        new(NewLauncher, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// A set override wins without touching the lazy instance, so a swapped-in service never forces
    /// the OS implementation to be built.
    /// </summary>
    public static IProcessTree Processes => _oProcesses ?? _processes.Value;
    public static IPortTable Ports => _oPorts ?? _ports.Value;
    public static IIdleClock Idle => _oIdle ?? _idle.Value;
    public static IPowerEvents Power => _oPower ?? _power.Value;
    public static INotifier Notifier => _oNotifier ?? _notifier.Value;
    public static ILauncher Launcher => _oLauncher ?? _launcher.Value;

    /// <summary>
    /// Passing null removes the override, and the getter falls back to the lazy instance.
    /// </summary>
    internal static void OverrideProcesses(IProcessTree? v) => _oProcesses = v;
    internal static void OverridePorts(IPortTable? v) => _oPorts = v;
    internal static void OverrideIdle(IIdleClock? v) => _oIdle = v;
    internal static void OverridePower(IPowerEvents? v) => _oPower = v;
    internal static void OverrideNotifier(INotifier? v) => _oNotifier = v;
    internal static void OverrideLauncher(ILauncher? v) => _oLauncher = v;

    private static IProcessTree NewProcessTree()
    {
        if (OperatingSystem.IsWindows()) return new WindowsProcessTree();
        if (OperatingSystem.IsMacOS()) return new MacProcessTree();
        throw Unsupported();
    }

    private static IPortTable NewPortTable()
    {
        if (OperatingSystem.IsWindows()) return new WindowsPortTable();
        if (OperatingSystem.IsMacOS()) return new MacPortTable();
        throw Unsupported();
    }

    private static IIdleClock NewIdleClock()
    {
        if (OperatingSystem.IsWindows()) return new WindowsIdleClock();
        if (OperatingSystem.IsMacOS()) return new MacIdleClock();
        throw Unsupported();
    }

    private static IPowerEvents NewPowerEvents()
    {
        if (OperatingSystem.IsWindows()) return new WindowsPowerEvents();
        if (OperatingSystem.IsMacOS()) return new MacPowerEvents();
        throw Unsupported();
    }

    private static INotifier NewNotifier()
    {
        if (OperatingSystem.IsWindows()) return new WindowsNotifier();
        if (OperatingSystem.IsMacOS()) return MacNotifiers.Create();
        throw Unsupported();
    }

    private static ILauncher NewLauncher()
    {
        if (OperatingSystem.IsWindows()) return new WindowsLauncher();
        if (OperatingSystem.IsMacOS()) return new MacLauncher();
        throw Unsupported();
    }

    private static PlatformNotSupportedException Unsupported()
        => new("GalsaTra platform services: only Windows and macOS are supported");
}

internal static class CapacityOs
{
    /// <summary>
    /// Any architecture other than the three listed becomes OTHER.
    /// </summary>
    internal static string Arch()
    {
        switch (RuntimeInformation.OSArchitecture)
        {
            case Architecture.X64: return "X64";
            case Architecture.Arm64: return "ARM64";
            case Architecture.X86: return "X86";
            default: return "OTHER";
        }
    }

    internal static string? Version()
    {
        // A real version string or null.
        try
        {
            var v = Environment.OSVersion.Version;
            // Build is -1 when the version has no build part, so 14.2 with no build gives "14.2"
            // while 14.2.0 gives "14.2.0".
            return v.Build >= 0 ? v.Major + "." + v.Minor + "." + v.Build : v.Major + "." + v.Minor;
        }
        catch { return null; }
    }
}

/// <summary>
/// On hosts other than Windows and macOS, core count, OS family and architecture are still real
/// values, but readings are never available.
/// </summary>
internal sealed class UnsupportedCapacityProbe : ICapacityProbe
{
    public bool Supported => false;
    public int LogicalCores => Environment.ProcessorCount;
    public string OsFamily => OperatingSystem.IsLinux() ? "LINUX" : "OTHER";
    public string? OsVersion => CapacityOs.Version();
    public string Architecture => CapacityOs.Arch();
    public bool Read(out CapacityReading r)
    {
        r = default;
        return false;
    }
    public bool ReadGpus(List<CapacityGpu> into, out string? reason)
    {
        // Clears the caller's list so no entries from an earlier read remain; a null list is
        // tolerated.
        if (into is not null) into.Clear();
        reason = "NOT_OBSERVABLE";
        return false;
    }
    public void Dispose()
    {
    }
}
