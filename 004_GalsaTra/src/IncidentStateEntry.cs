/*
 * One row of incident_state.tsv (IncidentStateStore): a file on a site that tripped a protection
 * signal, its hashes and sizes, its status (open, acknowledged, resolved, dismissed) with the times
 * it was first seen, last seen, acknowledged and resolved, and the reason, action and detail shown
 * for it. Key() identifies the incident across sightings: the same site, path and signal are the
 * same incident, whatever its hashes.
 */
namespace GalsaTra
{
    public class IncidentStateEntry
    {
        public string Site = "";
        public string RelPath = "";
        public string Signal = "";
        public string NewHash = "";
        public string OldHash = "";
        public long OldSize;
        public long NewSize;
        public string Status = "";
        public string FirstSeenUtc = "";
        public string LastSeenUtc = "";
        public string AckUtc = "";
        public string ResolvedUtc = "";
        public string ReasonCode = "";
        public string RecommendedAction = "";
        public string Detail = "";
        public string DismissReason = "";
        /// <summary>Cycles in a row in which a candidate check did not see the incident again.</summary>
        public int NotSeenCandidateCycles;

        /// <summary>
        /// Site, path and signal joined by '|'. The path compares without regard to case or slash
        /// direction, as the store's path test does.
        /// </summary>
        public string Key()
        {
            return (Site ?? "") + "|" + (RelPath ?? "").Replace('\\', '/').ToLowerInvariant() + "|" + (Signal ?? "");
        }
    }
}
