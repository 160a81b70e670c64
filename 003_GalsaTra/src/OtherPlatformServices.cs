/*
 * The pieces of the PlatformServices bundle for hosts that are neither Windows nor macOS (Linux):
 * the core's data folder as IAppPaths, a secret store that refuses (there is no platform secret
 * store there, so nothing is saved encrypted and the session stays in memory, as CoreSecrets says)
 * and the host name as the workstation name.
 */
using System;

namespace GalsaTra;

/// <summary>IAppPaths over the core's static AppPaths, read on every access.</summary>
internal sealed class CoreAppPaths : IAppPaths
{
    public string BaseDir => AppPaths.BaseDir;
}

/// <summary>No platform secret store on this OS: Protect and Unprotect throw.</summary>
internal sealed class UnsupportedSecretStore : ISecretStore
{
    public string BackendName => "none";

    public byte[] Protect(byte[] plain)
        => throw new PlatformNotSupportedException("no platform secret store on this OS");

    public byte[] Unprotect(byte[] blob)
        => throw new PlatformNotSupportedException("no platform secret store on this OS");
}

/// <summary>The host name, for systems without a separate user-facing computer name.</summary>
internal sealed class HostWorkstationIdentity : IWorkstationIdentity
{
    public string GetMachineName() => Environment.MachineName;
}
