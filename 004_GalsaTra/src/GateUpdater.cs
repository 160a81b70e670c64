/*
 * Each GateUpdater entry point only records its call through LegacyRetired.CountRemoteSyncWrite
 * and does nothing else. CheckUpdate and DownloadUpdate always return null, so callers get no
 * update information or result.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace GalsaTra
{
    public static class GateUpdater
    {
        internal static void PublishUpdate(SC cfg, string root, string exePath, string version) { LegacyRetired.CountRemoteSyncWrite("GateUpdater.PublishUpdate"); }
        internal static UpdateInfo CheckUpdate(SC cfg, string root) { LegacyRetired.CountRemoteSyncWrite("GateUpdater.CheckUpdate"); return null; }
        internal static SyncResult DownloadUpdate(SC cfg, string root, UpdateInfo info) { LegacyRetired.CountRemoteSyncWrite("GateUpdater.DownloadUpdate"); return null; }
        internal static void ApplyAndRestart(string tempExePath) { LegacyRetired.CountRemoteSyncWrite("GateUpdater.ApplyAndRestart"); }
    }

}
