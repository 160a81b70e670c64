/*
 * Maps evidence about a file change to one of six origin labels. Classify uses flags gathered by
 * the caller and ranks a timeline event above inventory and journal evidence; ClassifyFromEvent
 * uses one timeline event's status and workstation id. Both return "unknown" for null input.
 */
using System;

namespace GalsaTra;

/// <summary>
/// Classifies the origin of a change (upstream/peer modification):
/// source_type=gate_local | gate_remote_peer | snapshot_diff | journal_diff |
/// ftp_direct_or_external | unknown.
/// Order of consideration: timeline event first, then inventory/journal evidence.
/// </summary>
public static class SourceTypeClassifier
{
    /// <summary>
    /// Evidence flags filled by the caller; fields default to false or null, which Classify reads
    /// as no evidence.
    /// </summary>
    public sealed class ClassificationInput
    {
        // The timeline event outranks every inventory/journal signal.
        public bool TimelineHasEvent;          // authoritative matching event found
        public string TimelineWorkstationId;   // matched event's workstation_id (local | unknown | remote id)
        public bool JournalHasEvent;           // journal apply event
        public bool InventoryHasEvent;         // per-path upstream-origin evidence
        public bool HashMismatchVsTimeline;    // observed hash does NOT match the timeline hash (snapshot diff)
        public string MyWorkstationId;         // this client's workstation_id
    }

    public static string Classify(ClassificationInput? input)
    {
        if (input == null) return "unknown";

        // 1) Timeline is origin when it has the event.
        //    - gate_remote_peer when the event carries another workstation id.
        //    - snapshot_diff when the observed hash mismatches the timeline hash.
        //    - gate_local otherwise.
        if (input.TimelineHasEvent)
        {
            var tws = input.TimelineWorkstationId ?? "";
            // Workstation ids compare case-insensitively; a null own id counts as "", so any
            // non-empty timeline id then gives gate_remote_peer.
            if (tws.Length > 0 && !string.Equals(tws, input.MyWorkstationId ?? "", StringComparison.OrdinalIgnoreCase))
                return "gate_remote_peer";
            // Checked only after the peer test, so a remote event with a hash mismatch still gives
            // gate_remote_peer.
            if (input.HashMismatchVsTimeline)
                return "snapshot_diff";
            return "gate_local";
        }

        // 2) No timeline event: classify from the other evidence.
        //    Inventory-only (no journal entry, no timeline event) => external FTP apply.
        if (input.InventoryHasEvent)
        {
            // Inventory plus journal evidence gives journal_diff, the same result as journal
            // evidence alone below.
            if (input.JournalHasEvent)
                return "journal_diff";
            return "ftp_direct_or_external";
        }

        if (input.JournalHasEvent)
            return "journal_diff";

        return "unknown";
    }

    /// <summary>
    /// Classify from a timeline event (the actual origin: workstation + status).
    /// </summary>
    public static string ClassifyFromEvent(FileTimelineStore.TimelineEvent? ev, string myWorkstationId)
    {
        if (ev == null) return "unknown";
        // An external_observed status, compared case-sensitively, wins over any workstation id.
        if (string.Equals(ev.Status, "external_observed", StringComparison.Ordinal))
            return "ftp_direct_or_external";
        var ws = ev.WorkstationId ?? "";
        if (string.Equals(ws, "unknown", StringComparison.Ordinal))
            return "ftp_direct_or_external";
        // This peer test needs both ids non-empty, unlike Classify, where an empty own id still
        // allows gate_remote_peer.
        if (ws.Length > 0 && !string.IsNullOrEmpty(myWorkstationId)
            && !string.Equals(ws, myWorkstationId, StringComparison.OrdinalIgnoreCase))
            return "gate_remote_peer";
        return "gate_local";
    }
}
