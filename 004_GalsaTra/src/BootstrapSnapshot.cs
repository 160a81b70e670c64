/*
 * Plain data holder for one site's initial-sync snapshot. Its strings default to empty rather than
 * null, so timestamps and the missing-set hash can be tested for emptiness without null checks;
 * the counters start at zero.
 */
namespace GalsaTra
{
    // FACTS ONLY. These carry no diagnosis - the machine classifies them; the emitter never reads them
    // to infer a category, and the server never deserializes the file (unknown JSON keys are ignored).
    public class BootstrapSnapshot
    {
        public string Site = "";
        public BootstrapState State;
        public BootstrapPhaseOrigin PhaseOrigin;
        public int MissingCount;
        public string MissingSetHash = "";   // content hash stands in for the whole missing set
        public int StableCycles;
        public string LastProgressUtc = "";  // empty = "never observed progress this lifetime"
        public int RetryCount;
        public string FirstStallUtc = "";
        public string FirstBlockedUtc = "";
    }
}
