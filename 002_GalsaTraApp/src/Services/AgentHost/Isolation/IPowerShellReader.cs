/*
 * Declares runners for PowerShell scripts and WSL commands, each with a timeout.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Services.AgentHost.Isolation;

public interface IPowerShellReader
{
    string Read(string script, TimeSpan timeout);
}

public interface IWslCommandRunner
{
    string IdentitySid { get; }
    bool IdentityIsAdmin { get; }
    string WslExe { get; }
    bool Available { get; }
    /// <summary>
    /// Run takes its arguments as a list, so they are passed separately rather than joined into one
    /// string.
    /// </summary>
    WslResult Run(IList<string> args, string stdin, TimeSpan timeout);
}
