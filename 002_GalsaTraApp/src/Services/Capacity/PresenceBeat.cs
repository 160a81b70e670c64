/*
 * Holds plain data for presence and capacity heartbeats: ProviderInfo describes one probed
 * presence tool, and CapacityBeatInput gathers one sample owned by the caller. Neither type has
 * behavior. Each reason string starts at a fallback code such as NOT_OBSERVABLE or NOT_APPLICABLE,
 * and nullable fields stay null until something fills them.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalsaTra.App.Services.AgentHost;

namespace GalsaTra.App.Services.Capacity;

/// <summary>
/// A presence tool's probed identity.
/// </summary>
public sealed class ProviderInfo
{
    public string Id = "";
    public bool Available;
    public string? Version;
    public string VersionReason = "NOT_APPLICABLE";
    public bool StoreApp;
    public string? State;
    public string? StateReason;
}

/// <summary>
/// The caller-owned sample a capacity heartbeat is built from.
/// </summary>
public sealed class CapacityBeatInput
{
    /// <summary>
    /// A new instance reports nothing observed: the reason codes are NOT_OBSERVABLE, OsFamily is
    /// OTHER and LogicalCores is 0. ProviderStatesOn is the only flag that starts true.
    /// </summary>
    public bool WindowVisible;
    public string InstallationId = "";
    public int IntervalS = 10;
    public string OsFamily = "OTHER";
    public string? WorkstationName;
    public bool ProbeSupported;
    public string? OsVersion;
    public string? Architecture;
    public int LogicalCores;
    public string CpuReason = "NOT_OBSERVABLE";
    public double? CpuPercent;
    public CapacityReading? Reading;
    public bool ReadingOk;
    public string GpusReason = "NOT_OBSERVABLE";
    public List<CapacityGpu>? Gpus;
    public bool ProviderStatesOn = true;
    public int? AgentSessionsOpen;
    public string WorkReason = "NOT_OBSERVABLE";
    public int? WorkUnitsRunning;
    public List<ProviderInfo>? Providers;
}
