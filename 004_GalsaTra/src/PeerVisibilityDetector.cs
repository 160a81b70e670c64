/*
 * Scans a loaded timeline and builds one record for each event that came from another workstation,
 * stating that the calling workstation saw it at nowUtc. The records are returned for the caller
 * to append; nothing is written here. No check is made for events already recorded, so calling
 * again with the same timeline returns the same set with a new time.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// v13.2.1: Detectore patch peer-seen per i test.
    ///
    /// Bug storico fixato: il daemon NON riscriveva mai TimelineRecord.PeerSeen
    /// alla propria Refresh di timeline → i test D+E+F restavano PARTIAL_TIMEOUT
    /// anche dopo v13.1.16 (refresh every 30s, dovrebbe rilevare peer_visible
    /// immediato). Root cause: la write a PeerSeen avveniva solo nel
    /// reporter-side (_broker.RecordPeerSeen) ma il PEER che ha ricevuto il
    /// file NON ha un _broker.Root coordinato con quello del reporter, quindi
    /// la write andava in un broker diverso (root in-memory dello stesso
    /// daemon, ma lo state.json era salvato in MAKE_BACKUPS/.sync/state.json
    /// gestito dallo OperationalBroker IN PROCESSO — singleton agent B).
    ///
    /// Fix v13.2.1: build PEER_SEEN events come entry separate nel
    /// timeline.jsonl. Quando il daemon detecta che un evento del timeline
    /// ha WorkstationId diverso da MyWorkstationId, scrive un PEER_SEEN
    /// event con OriginalEventId=eventId. Il test harness conta
    /// "PEER_SEEN" entries (oltre a "uploaded") come prova di peer_visible.
    /// </summary>
    public static class PeerVisibilityDetector
    {
        /// <summary>
        /// Input: lista di TimelineEvents in formato raw (caricati da
        /// FileTimelineStore.LoadAll). MyWorkstationId del caller.
        /// Output: lista di PeerSeenEvent da appendere al timeline.
        ///
        /// Logica:
        ///   per ogni evento ev in input:
        ///     if ev.WorkstationId != myWorkstationId AND myWorkstationId non vuoto:
        ///       emit PeerSeenEvent{
        ///         Original = ev,
        ///         PeerWorkstationId = myWorkstationId,
        ///         SeenAt = now,
        ///       }
        /// </summary>
        public sealed class PeerSeenEvent
        {
            /// <summary>
            /// Links back to the EventId of the timeline event that was seen.
            /// </summary>
            public string OriginalEventId;
            /// <summary>
            /// Holds the observer, which is the caller's own workstation id, not the id of the
            /// workstation that made the change.
            /// </summary>
            public string PeerWorkstationId;
            public DateTime SeenAtUtc;
        }

        public static List<PeerSeenEvent> RecordSelfSeen(
            IEnumerable<FileTimelineStore.TimelineEvent> timeline,
            string myWorkstationId,
            DateTime nowUtc)
        {
            List<PeerSeenEvent> result = new List<PeerSeenEvent>();
            // Without the caller's id every event would look foreign, so an empty id returns no
            // records.
            if (timeline == null || string.IsNullOrEmpty(myWorkstationId)) return result;
            foreach (FileTimelineStore.TimelineEvent ev in timeline)
            {
                if (ev == null || string.IsNullOrEmpty(ev.WorkstationId)) continue;
                // Ids are compared ignoring case, so the same id with different casing counts as
                // this workstation.
                if (string.Equals(ev.WorkstationId, myWorkstationId, StringComparison.OrdinalIgnoreCase)) continue;
                // Events without an EventId are skipped because a record could not point back to
                // them. Duplicate events in the input produce duplicate records.
                if (string.IsNullOrEmpty(ev.EventId)) continue;
                PeerSeenEvent p = new PeerSeenEvent();
                p.OriginalEventId    = ev.EventId;
                p.PeerWorkstationId  = myWorkstationId;
                p.SeenAtUtc          = nowUtc;
                result.Add(p);
            }
            return result;
        }
    }
}
