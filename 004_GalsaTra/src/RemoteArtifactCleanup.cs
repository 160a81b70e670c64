/*
 * Declares a plain result record for remote artifact cleanup: the site, counts of inspected,
 * deleted, skipped and review-required items, an error reason, and matching path lists.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace GalsaTra
{
    public static class RemoteArtifactCleanup
    {
        public sealed class CleanupResult
        {
            public string Site;
            public int Inspected;
            public int Deleted;
            public int Skipped;
            public int ReviewRequired;
            public string ErrorReason;
            /// <summary>
            /// The path lists start empty rather than null, so callers can add to them without a
            /// null check.
            /// </summary>
            public List<string> DeletedPaths = new List<string>();
            public List<string> ReviewRequiredPaths = new List<string>();
            public List<string> SkippedPaths = new List<string>();
        }
    }
}
