/*
 * Holds host OS and hardware facts as nullable fields, where null means the probe could not tell.
 * Also provides a probe for hosts without workload observation support; it reports itself
 * unsupported and returns only empty or default results.
 */
using System.Collections.Generic;

namespace GalsaTra;

public sealed class WorkloadHostFacts
{
    // Availability of host isolation facilities; null = not known to this probe.
    public bool? WslAvailable, HyperVAvailable, WindowsSandboxAvailable;
    // OsFamily: Windows/Linux/Darwin; OsVersion: the kernel/NT version.
    // OsBuild: Windows' build label where there is one (10.0.22631.5262).
    // EditionId: the Windows edition identifier
    // (Professional / Enterprise / Core / ServerDatacenter).
    public string? OsFamily, OsVersion, OsBuild, EditionId, Architecture;
    public int? PhysicalCores, LogicalCores;
    public ulong? TotalRamBytes;
    public bool? SystemDiskSeekPenalty;
    public long? WorkspaceFreeBytes;
    public bool? GpuPresent;
    public string? GpuName, GpuProvider;
    public long? GpuVramBytes;
}

/// <summary>
/// Probe for hosts without workload observation support.
/// </summary>
internal sealed class UnsupportedWorkloadProbe : IWorkloadProbe
{
    public bool Supported => false;
    public int LogicalProcessorCount => System.Environment.ProcessorCount;
    /// <summary>
    /// Clears the caller's list so stale entries are never read, tolerates a null list, and returns
    /// false.
    /// </summary>
    public bool Snapshot(List<WorkloadProcEntry> into)
    {
        into?.Clear();
        return false;
    }
    public IWorkloadProcess? Open(int pid) => null;
    public bool ReadMachine(out WorkloadMachineReading r)
    {
        r = default;
        return false;
    }
    /// <summary>
    /// Every fact is left null, meaning unknown.
    /// </summary>
    public WorkloadHostFacts ReadHostFacts(string workspaceDir) => new();
    public void Dispose()
    {
    }
}
