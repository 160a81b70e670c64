/*
 * Turns saved changelog rows into display-ready strings, giving one RenderedEntry per non-null row
 * in input order. For each row it looks up a label for "file_" plus the operation. It then decides
 * whether the change came from this workstation, from an external or anonymous source, or from a
 * teammate. Finally it formats how long ago the change was detected and how long verification
 * took. Both times are measured against the caller's nowUtc, so the output depends only on the
 * inputs.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// v13.2.1: Pure-logic helper per costruire le entry rich della
    /// Cronologia Modifiche. Estratto da MainWindow.RenderChangelog per
    /// testabilita' unit (niente dipendenza WinForms/Controls — testabile
    /// senza DLL Avalonia).
    ///
    /// Input:
    ///   - List&lt;ChangeEntry&gt; da project_changelog.tsv
    ///   - my_workstation_id (per discriminare me-vs-peer)
    ///   - now (per computing "X min ago")
    ///
    /// Output:
    ///   - List&lt;RenderedEntry&gt; con tutti i campi pronti per la UI
    ///
    /// La UI poi prende ogni RenderedEntry e populate ColumnHeader +
    /// SubItem della ListView. Pure mapping, no side-effects.
    /// </summary>
    public static class TimelineUiBuilder
    {
        public sealed class RenderedEntry
        {
            public string PathDisplay;          // colonna Path
            public string Operation;            // colonna Operation (italiano)
            public string SourceLabel;          // colonna Source (es. "Local (this PC)")
            public string SourceBadge;          // colonna Badge ("self" / "external" / "peer")
            public string WorkstationDisplay;   // colonna Workstation
            public string TimeRelative;         // colonna Time (es. "5 min ago")
            public string LatencyText;          // colonna Latency (es. "663ms")
            public string StatusBadge;          // colonna Status (detected / queued / verified)
            public string ResultLabel;          // colonna Result (verified / pending / etc.)
        }

        public static List<RenderedEntry> RenderEntries(
            List<ProjectChangelogStore.ChangeEntry> entries,
            string myWorkstationId,
            DateTime nowUtc)
        {
            List<RenderedEntry> result = new List<RenderedEntry>();
            if (entries == null) return result;

            foreach (ProjectChangelogStore.ChangeEntry e in entries)
            {
                if (e == null) continue;
                RenderedEntry r = new RenderedEntry();

                r.PathDisplay = e.RelativePath ?? "";
                // A null Operation still produces the lookup key "file_".
                r.Operation   = TimelineEventTaxonomy.DisplayLabelIt("file_" + (e.Operation ?? ""));

                // Discriminator: me / external / peer
                if (string.Equals(e.WorkstationId, myWorkstationId, StringComparison.OrdinalIgnoreCase))
                {
                    // The self test runs first and ignores case. If both workstation ids are null,
                    // string.Equals returns true and the row is treated as local.
                    r.SourceLabel = "Local (this PC)";
                    r.SourceBadge = "self";
                    // ?? replaces only null, so an empty WorkstationName shows as an empty cell
                    // rather than "this PC".
                    r.WorkstationDisplay = e.WorkstationName ?? "this PC";
                }
                else if (string.Equals(e.WorkstationId, "unknown", StringComparison.Ordinal) ||
                         string.Equals(e.SourceType, "ftp_direct_or_external", StringComparison.Ordinal))
                {
                    // Reached when the workstation id is exactly "unknown" (case-sensitive) or the
                    // source type is ftp_direct_or_external, and the id is not this workstation's.
                    r.SourceLabel = "External change (direct FTP / anonymous workstation)";
                    r.SourceBadge = "external";
                    r.WorkstationDisplay = "External change";
                }
                else
                {
                    // Every remaining row is badged as a teammate change, whatever its SourceType.
                    r.SourceLabel = TimelineEventTaxonomy.SourceLabelIt(e.SourceType);
                    r.SourceBadge = "peer";
                    r.WorkstationDisplay = e.WorkstationName ?? "Teammate workstation";
                }

                r.TimeRelative = FormatRelativeTime(e.DetectedUtc, nowUtc);

                // Latency: verified - detected
                if (e.VerifiedUtc != DateTime.MinValue && e.DetectedUtc != DateTime.MinValue)
                {
                    // Example: detected at 09:59:59.337 and verified at 10:00:00.000 gives 663 ms,
                    // shown as "663ms". A zero or negative difference shows a dash.
                    long ms = (long)(e.VerifiedUtc - e.DetectedUtc).TotalMilliseconds;
                    if (ms > 0)
                        r.LatencyText = FormatLatency(ms);
                    else
                        r.LatencyText = "—";
                }
                else
                {
                    r.LatencyText = "—";
                }

                r.StatusBadge = e.Status ?? "";
                r.ResultLabel = e.Result ?? "";

                result.Add(r);
            }
            return result;
        }

        private static string FormatRelativeTime(DateTime past, DateTime now)
        {
            // Units are whole and truncated: 59.9 minutes gives "59 min ago", 90 minutes gives "1
            // hours ago" and 36 hours gives "1 days ago". A past time later than now gives a
            // negative span and shows "now".
            if (past == DateTime.MinValue) return "—";
            TimeSpan d = now - past;
            if (d.TotalMinutes < 1) return "now";
            if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + " min ago";
            if (d.TotalHours < 24) return ((int)d.TotalHours) + " hours ago";
            return ((int)d.TotalDays) + " days ago";
        }

        private static string FormatLatency(long ms)
        {
            // 1500 ms gives "1.5s", using the current culture's decimal separator, and 125000 ms
            // gives "2m 5s".
            if (ms < 1000) return ms + "ms";
            if (ms < 60000) return (ms / 1000.0).ToString("0.0") + "s";
            return ((int)(ms / 60000)) + "m " + ((int)((ms % 60000) / 1000)) + "s";
        }
    }
}
