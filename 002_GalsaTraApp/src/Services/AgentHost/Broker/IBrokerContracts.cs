/*
 * Declares the broker's outside dependencies: HTTP, a persisted elliptic-curve key, and a process
 * runner with stdin and a timeout.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GalsaTra.App.Services.AgentHost.Broker;

public interface IBrokerHttp
{
    BrokerHttpResult Send(string method, string url, IDictionary<string, string> headers, byte[] body);
}

public interface IBrokerKeyStore
{
    /// <summary>
    /// The parameters are System.Security.Cryptography.ECParameters. LoadOrCreate returns a stored
    /// key or makes a new one.
    /// </summary>
    ECParameters LoadOrCreate();
}

public interface IBrokerProcessRunner
{
    BrokerRunResult Run(string exe, IList<string> args, string stdin, TimeSpan timeout);
}
