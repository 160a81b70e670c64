/*
 * Holds settings for the capacity heartbeat loop: the probe, callbacks supplying sharing state,
 * bearer token, installation id, names, visibility, work counts and providers, plus the workload
 * transport, a millisecond clock, and thread and macOS flags.
 */
using GalsaTra.App.Services.Workload;

namespace GalsaTra.App.Services.Capacity;

/// <summary>Optional configuration for the capacity heartbeat loop.</summary>
public sealed class CapacityHeartbeatOptions {
	public ICapacityProbe? Probe;
	public Func<bool>? Sharing;
	public Func<string?>? Bearer;
	public Func<string?>? InstallationId;
	public Func<string?>? WorkstationName;
	public Func<bool>? WindowVisible;
	public Func<int?>? AgentSessionsOpen;
	public Func<int?>? WorkUnitsRunning;
	public Func<string?>? WorkReason;
	public Func<List<ProviderInfo?>?>? Providers;

	/// <summary>Same transport the workload reporter uses.</summary>
	internal WorkloadTransport? Transport;
	public Func<long>? MonoMs;
	public bool StartThread = true, IsMac;
}
