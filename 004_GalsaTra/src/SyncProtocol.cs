/*
 * Holds protocol version constants and the retired remote write, which counts calls through
 * LegacyRetired.CountRemoteSyncWrite rather than the snapshot counter.
 */
using System;
using System.Linq;

namespace GalsaTra
{
    /// <summary>
    /// Protocol constants for the .galsatra marker and the retired remote
    /// write entry point.
    /// </summary>
    public static class SyncProtocol
    {
        public const int    VERSION      = 1;   // protocol semantics, NOT app version
        // Former server gate floor, kept as historical reference.
        public const string MIN_GATE      = "12.0.1";
        // Read from this assembly's version at type-init time.
        public static readonly string CURRENT_GATE = typeof(SyncProtocol).Assembly.GetName().Version.ToString(4);

        // Retired remote write: only counts the call.
        internal static void WriteRemote(SC cfg, string root)
        {
            LegacyRetired.CountRemoteSyncWrite("SyncProtocol.WriteRemote");
        }
    }
}
