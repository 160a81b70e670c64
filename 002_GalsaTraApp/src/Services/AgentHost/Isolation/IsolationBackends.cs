/*
 * Declares network and host access for isolated tasks: resolving and dialling outbound addresses,
 * an egress guard scoped to tasks, per-task credentials, network interfaces, and facts about the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Services.AgentHost.Isolation;

public interface IEgressDialer
{
    Task<System.IO.Stream> ConnectAsync(IPAddress ip, int port, CancellationToken ct);
}

public interface IEgressGuard
{
    string Ready(EgressEndpoint proxy);
    /// <summary>
    /// BeginTask and EndTask go as a pair around one task, and EndTask takes no id.
    /// </summary>
    void BeginTask(string taskId);
    void EndTask();
}

public interface IEgressResolver
{
    Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct);
}

public interface ICoworkingCredentialSource
{
    CoworkingCredential For(string taskId, string projectId);
    bool Configured { get; }
}

public interface IHostInterfaces
{
    List<HostInterface> List();
}

public interface IHostFacts : IDisposable
{
    string OwnerSid { get; }
    /// <summary>
    /// PlaceSentinels takes a nonce and returns a list of paths, and RemoveSentinels removes them
    /// afterwards.
    /// </summary>
    List<string> PlaceSentinels(string nonce);
    List<string> OwnerSecretPaths();
    List<string> LanTargets();
    int OpenLoopbackListener();
    void RemoveSentinels();
}
