/*
 * Collects, in one mutable set of public fields, everything an agent host needs to start and
 * govern tasks. The reference-typed hooks (locator, policy, governor, containment, isolation gate
 * and the channel-close callbacks) start null. A null hook means a fallback or a skipped step, not
 * an error, unless RequireTaskChannel or RequireContainment turns the missing piece into a
 * refusal. The other fields have working defaults: a wall limit read from each task envelope, a
 * process cap, an interrupt-verify deadline, and the system process, file, environment and clock
 * adapters. Nothing here validates values, so the consumer gets whatever an object initializer
 * sets.
 */
namespace GalsaTra.App.Services.AgentHost;

public sealed class AgentHostOptions
{
    /// <summary>Root directory for task work dirs (created if missing).</summary>
    public string WorkRoot;                            // no ~ contract: the caller resolves the real private root
    /// <summary>sync-mcp entry point; null falls back to the well-known install locations.</summary>
    public string? McpCommand;                         // no ~ contract: config/task paths are absolute
    /// <summary>
    /// Neither Locator nor Policy has an initializer, so both stay null until set, and the fallback
    /// named beside each is chosen by the code that reads them.
    /// </summary>
    public IProviderLocator? Locator;                  // default: TryResolve() == null ? UnavailableLocator : RealProviderLocator
    public IAgentCapacityPolicy? Policy;               // default: DefaultCapacityPolicy
    /// <summary>Extra environment for a single task child (before the task's own env entries);
    /// return null to add none. The App wires in the per-task locale line here.</summary>
    public System.Func<string, IDictionary<string, string>?>? TaskEnv;   // taskId -> env additions
    /// <summary>When true (service deployment), refuse to start without a
    /// per-task data channel: the master secret must never ride the task's
    /// environment as plaintext where any agent tool could read it.</summary>
    public bool RequireTaskChannel;
    /// <summary>The single shared governor (owned by the App's composition root).
    /// When set, every task spawn goes through its background token, the task
    /// tree is grouped into one ResourceBudget, the agent-started gate opens,
    /// and crash re-spawns respect the runtime attempt budget.</summary>
    public GalsaTra.App.Services.Governor.ResourceGovernor? Governor;   // no ~ contract: governor is an object graph, not a path
    /// <summary>Tree owner for one task's process group: Windows Job Object or
    /// macOS per-task scope (technical-spec-governor §III 3.1). The App wires
    /// the platform implementation; null relies on the tree-scoped revoke
    /// notification instead.</summary>
    public GalsaTra.App.Services.Governor.ITaskContainment? Containment;  // no ~ contract: platform container object, not a path
    /// <summary>Fail closed: refuse a task when no tree owner is attached.
    /// Every product host (service, menu bar client agent, dev app) guards a
    /// tree — a null owner means the platform implementation is missing or
    /// defective, not that the host runs without the job.</summary>
    public bool RequireContainment;
    /// <summary>Out-of-band control-plane close for a named task (its MCP UDS
    /// and its MCP port): the App invokes it on revocation/timeout, the only
    /// channel that survives a job-target filter miss or a timeout lost to a
    /// saturated worker.</summary>
    public Action<string>? CloseTaskChannel;           // no ~ contract
    /// <summary>Cuts one task runner's live control-plane TCP connections, found
    /// by the actual peer source port observed in the kernel connection table
    /// (macOS netstat -Ev nstat_pid / Windows GetExtendedTcpTable). MCP over HTTP
    /// is long-lived, so closing only the listener leaves established
    /// connections talking afterwards.</summary>
    public Action<string>? CloseTaskConnections;       // no ~ contract
    /// <summary>The read-only isolation gate folded into startup. Null skips live
    /// Credential Materialization evidence.</summary>
    public GalsaTra.App.Services.AgentHost.Isolation.IIsolationGate? Isolation;   // no ~ contract: gate is an object, not a path
    /// <summary>
    /// The default maps an envelope's MaxWallSeconds straight to a TimeSpan, so a task with
    /// MaxWallSeconds of 90 gets 00:01:30; replace the delegate to derive the limit from other
    /// envelope data.
    /// </summary>
    public System.Func<AgentTaskEnvelope, TimeSpan> WallLimit = e => TimeSpan.FromSeconds(e.MaxWallSeconds);
    public int MaxProcesses = 32;                      // hard-defect guard: managed + descendants
    /// <summary>Deadline to verify an interrupted task has fully wound down
    /// (technical-spec §5.4.1): job object empty on Windows, process group
    /// gone on macOS. Exceeded → recorded as interrupted-but-unverified.</summary>
    public TimeSpan InterruptVerifyWithin = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Each field initializer creates its own adapter for every options instance, so two options
    /// objects never share an adapter unless a caller assigns the same object to both.
    /// </summary>
    public IAgentProcessLauncher Launcher = new SystemProcessLauncher();
    public IAgentWorkspaceFs Fs = new SystemWorkspaceFs();
    public IAgentEnvironment Env = new SystemEnvironment();
    public IAgentClock Clock = new SystemClock();
}
