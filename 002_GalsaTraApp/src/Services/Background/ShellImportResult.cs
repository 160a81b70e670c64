/*
 * Holds the per-outcome counts that an import run reports, together with the names it listed.
 */
using System.Collections.Generic;

namespace GalsaTra.App.Services.Background
{
    /// <summary>Counts reported by an import run.</summary>
    public sealed class ShellImportResult
    {
        public int Requested;
        public int SentOk;
        public int RefusedTombstoned;
        public int Failed;
        public int ServerActive = -1;
        public List<string> Listed = new List<string>();
    }
}
