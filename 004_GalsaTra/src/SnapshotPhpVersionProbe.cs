/*
 * Keeps the retired snapshot.php version probe. Probe never calls the httpGetter it receives; it
 * only records its name and returns null, and its two nested classes carry no data.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// Retired version probe for snapshot.php. The probe only counts the
    /// call and returns null.
    /// </summary>
    public static class SnapshotPhpVersionProbe
    {
        internal static ProbeResult Probe(string snapshotUrl, Func<string, ProbeResponse> httpGetter)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotPhpVersionProbe.Probe");
            return null;
        }

        public sealed class ProbeResponse
        {
            public ProbeResponse() { }
        }
        public sealed class ProbeResult
        {
            public ProbeResult() { }
        }
    }
}
