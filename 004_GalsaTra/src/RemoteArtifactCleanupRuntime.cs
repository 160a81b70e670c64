/*
 * Keeps the remote artifact cleanup runtime callable, while every member only passes a
 * "RemoteArtifactCleanupRuntime.<member>" label to LegacyRetired.CountRemoteSyncWrite and returns
 * null, false or nothing. No cleanup runs, no marker is written and no timeline event is sent.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace GalsaTra {
public static class RemoteArtifactCleanupRuntime {
    internal static string ResolveCurrentVersion() { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.ResolveCurrentVersion"); return null; }
    /// <summary>
    /// Neither Schedule nor SafeRun invokes getSites, so the delegate is never evaluated and any
    /// side effects inside it never happen.
    /// </summary>
    internal static void Schedule(Func<List<SiteInfo>> getSites) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.Schedule"); }
    internal static void SafeRun(Func<List<SiteInfo>> getSites) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.SafeRun"); }
    internal static void WriteMarker(string localFolder, string currentVer,
        RemoteArtifactCleanup.CleanupResult r) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.WriteMarker"); }
    internal static void EmitTimelineEvent(string localFolder, string siteName,
        RemoteArtifactCleanup.CleanupResult r) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.EmitTimelineEvent"); }
    internal static string GetMarkerPath(string localFolder) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.GetMarkerPath"); return null; }
    /// <summary>
    /// Always false, and WriteMarker writes nothing, so a caller that checks this before cleaning
    /// up never sees the work as done.
    /// </summary>
    internal static bool IsAlreadyDone(string localFolder, string currentVer) { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.IsAlreadyDone"); return false; }
    internal static void ResetForTests() { LegacyRetired.CountRemoteSyncWrite("RemoteArtifactCleanupRuntime.ResetForTests"); }

    public sealed class SiteInfo {}
    public sealed class RuntimeSummary {}

    private static readonly object _legacyRetiredTypeInit = new object();
}
} // namespace GalsaTra
