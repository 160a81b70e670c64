/*
 * Declares the isolation flow. The gate prechecks a provider and begins a decision. A backend
 * opens a session that runs its checks, builds the launch together with the adapter to use, and
 * finishes with a final check. Sessions are IDisposable, so each one opened must be disposed.
 */
using System;

namespace GalsaTra.App.Services.AgentHost.Isolation;

public interface IIsolationGate
{
    string Precheck(string provider, out string why);
    IsolationDecision Begin(IsolationRequest r);
    bool ProviderInsideIsolation { get; }
}

public interface IIsolationBackend
{
    string Name { get; }
    string Unsupported();
    IIsolatedSession Open(IsolationRequest r);
}

public interface IIsolatedSession : IDisposable
{
    string Backend { get; }
    IsolationReport RunChecks();
    ProcessSpec BuildLaunch(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs,
        out IProviderAdapter adapter, out string reason);
    bool Resumable { get; }
    IsolationCheck Finish();
}

public enum IsolationCheckStatus
{
    /// <summary>
    /// NotRun is the default value, so a check that never ran does not read as Pass.
    /// </summary>
    NotRun,
    Pass,
    Fail,
}
