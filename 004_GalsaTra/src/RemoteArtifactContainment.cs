/*
 * Answers every root-helper deploy question with no: the capability is false, no file name is
 * whitelisted, and each member passes a label to LegacyRetired.CountRemoteSyncWrite.
 */
using System;
using System.Security.Cryptography;

namespace GalsaTra {
internal static class RemoteArtifactContainment {
    internal static bool RootHelperDeployCapability => false;
    public sealed class RootHelperDeployScope {
        internal void Dispose() { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactContainment.RootHelperDeployScope.Dispose"); }
    }
    internal static bool IsWhitelistedRootHelper(string fileName) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactContainment.IsWhitelistedRootHelper"); return false; }
    /// <summary>
    /// Returns null, and a C# using statement skips Dispose on a null resource, so using blocks
    /// around this call still run.
    /// </summary>
    internal static IDisposable AllowRootHelperDeploy() { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactContainment.AllowRootHelperDeploy"); return null; }

    private static readonly object _legacyRetiredTypeInit = new object();
}
} // namespace GalsaTra
