/*
 * Turns the server's session list into display rows for the other-installations list without using
 * any UI type, so it can be tested on plain .NET. The caller supplies the current time, which
 * keeps online status and relative times deterministic. The shorter Render overloads fill in an
 * empty install id and no online-only filter, then call the five-argument one. That overload drops
 * unwanted entries, decides current and online state, and formats the last-seen text with
 * FormatRelative.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Helper puro (testabile senza UI) che prende la lista sessioni
    /// dal server + il session_id / installId correnti del client
    /// e produce un modello "rendered" pronto per essere mostrato nella UI:
    /// - filtra le sessioni revocate e quelle senza nome postazione.
    /// - calcola lo stato online/offline (flag del server se presente, altrimenti da last_seen:
    ///   chi ha fatto ping negli ultimi ONLINE_THRESHOLD_SECONDS secondi e' online).
    /// - calcola il "tempo trascorso" relativo ("3 min fa", "2 ore fa").
    /// - indica la sessione corrente come "Attualmente in uso".
    /// </summary>
    public static class OtherSessionsView
    {
        /// <summary>
        /// Soglia di considerazione "online" basata su last_seen.
        /// </summary>
        public const int ONLINE_THRESHOLD_SECONDS = 120;

        /// <summary>
        /// Modello di un singolo session reso pronto per la UI.
        /// Niente ref a tipi UI (System.Windows.Media.Brushes) -> OtherSessionsView resta testabile su .NET puro.
        /// </summary>
        public sealed class RenderedSession
        {
            public string DisplayName;          // nome della postazione
            public string AppVersion;           // es: "13.2.22.31"
            public string LastSeenRelative;     // es: "2 min fa"
            /// <summary>
            /// OnlineStatus and DotColorHex are always set together from the same online test, so a
            /// row never pairs "online" with the red colour.
            /// </summary>
            public string OnlineStatus;         // "online" | "offline"
            public string DotColorHex;          // "#22C55E" (verde) | "#DC2626" (rosso)
            public bool IsCurrent;              // true = questa sessione e' la nostra corrente
        }

        /// <summary>
        /// Produce la lista "Altre installazioni:" della UI senza
        /// nascondere le sessioni offline: la UI distingue online/offline col
        /// pallino colorato (verde/rosso).
        ///
        /// Le sessioni revocate non si vedono mai.
        /// </summary>
        public static List<RenderedSession> Render(List<SessionDescriptor> sessions, string mySessionId, DateTime nowUtc)
        {
            // An empty install id turns off the install-id fallback, so without a server
            // is_current field only the session id can mark the current row.
            return Render(sessions, mySessionId, "", nowUtc);
        }

        /// <summary>
        /// Overload esplicito con myInstallId, usato per riconoscere la sessione corrente.
        /// </summary>
        public static List<RenderedSession> Render(List<SessionDescriptor> sessions, string mySessionId, string myInstallId, DateTime nowUtc)
        {
            // Offline sessions are kept here; only the five-argument overload called with true
            // drops them.
            return Render(sessions, mySessionId, myInstallId, nowUtc, false);
        }

        /// <summary>
        /// Render parametrizzato.
        /// - <paramref name="filterOnlineOnly"/>: true → mostra SOLO le sessioni online.
        /// </summary>
        public static List<RenderedSession> Render(List<SessionDescriptor> sessions, string mySessionId, string myInstallId, DateTime nowUtc, bool filterOnlineOnly)
        {
            var result = new List<RenderedSession>();
            // A null list yields an empty list, never null, so callers can bind the result
            // directly.
            if (sessions == null) return result;

            foreach (var s in sessions)
            {
                if (s == null) continue;
                // Revoked and nameless entries are dropped before any other check, so they stay
                // hidden even when online-only filtering is off.
                if (s.IsRevoked()) continue;
                if (string.IsNullOrEmpty(s.WorkstationDisplayName)) continue; // meglio non mostrare righe vuote

                if (filterOnlineOnly)
                {
                    // The server's online flag wins when present; otherwise a session is online if
                    // last seen at most 120 seconds ago, inclusive: seen 120 s ago is online, seen
                    // 121 s ago is offline.
                    bool isOnline = s.HasServerOnlineFlag
                        ? s.OnlineFromServer
                        : (nowUtc - s.LastSeenUtc).TotalSeconds <= ONLINE_THRESHOLD_SECONDS;
                    if (!isOnline) continue;
                }

                var rs = new RenderedSession();
                rs.DisplayName = s.WorkstationDisplayName;
                rs.AppVersion = s.AppVersion ?? "";

                // Precedence is the server is_current field (even when false), then a
                // case-insensitive session id match, then an install id match when both ids are
                // non-empty; e.g. no server field and ids "ABC" and "abc" make the row current.
                if (s.HasServerIsCurrentField) rs.IsCurrent = s.IsCurrentFromServer;
                else if (!string.IsNullOrEmpty(mySessionId) && string.Equals(s.SessionId, mySessionId, StringComparison.OrdinalIgnoreCase)) rs.IsCurrent = true;
                else if (!string.IsNullOrEmpty(myInstallId) && !string.IsNullOrEmpty(s.InstallId) && string.Equals(s.InstallId, myInstallId, StringComparison.OrdinalIgnoreCase)) rs.IsCurrent = true;
                else rs.IsCurrent = false;

                // Without a server flag, a LastSeenUtc of DateTime.MinValue gives a huge elapsed
                // time and therefore offline.
                bool isOnlineNow = s.HasServerOnlineFlag ? s.OnlineFromServer : (nowUtc - s.LastSeenUtc).TotalSeconds <= ONLINE_THRESHOLD_SECONDS;
                if (isOnlineNow) { rs.OnlineStatus = "online";  rs.DotColorHex = "#22C55E"; }
                else             { rs.OnlineStatus = "offline"; rs.DotColorHex = "#DC2626"; }

                rs.LastSeenRelative = FormatRelative(s.LastSeenUtc, nowUtc);
                result.Add(rs);
            }
            return result;
        }

        /// <summary>"ora" / "3 min fa" / "2 ore fa" / "2 giorni fa",
        /// in italiano o inglese secondo LocaleDetector.IsItalian().</summary>
        private static string FormatRelative(DateTime past, DateTime now)
        {
            if (past == DateTime.MinValue) return UiText.T("common.unknown");
            var d = now - past;
            bool it = LocaleDetector.IsItalian();
            // A last-seen time in the future gives a negative span, which is under 60 s and prints
            // as now.
            if (d.TotalSeconds < 60) return it ? "ora" : "now";
            // Values are truncated, not rounded: 150 s is 2.5 minutes and prints "2 min"; 23 h 59
            // min prints "23 ore" or "23 hours".
            if (d.TotalMinutes < 60) return ((int)d.TotalMinutes) + (it ? " min fa" : " min ago");
            if (d.TotalHours < 24) return ((int)d.TotalHours) + (it ? " ore fa" : " hours ago");
            return ((int)d.TotalDays) + (it ? " giorni fa" : " days ago");
        }
    }
}
