/*
 * Reads the sessions response by plain string search, not a JSON parser, and turns it into the
 * peer list the account panel shows. Parse finds the current session and install ids, then walks
 * the sessions array by brace depth, cutting out each top-level object and filling a
 * SessionDescriptor from it. Peers runs Parse and drops revoked sessions. It renders the remaining
 * list through OtherSessionsView for its counts, then renders each session alone to build
 * SessionPeer rows. Each logging block is wrapped, so a logging failure does not change the
 * returned list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GalsaTra;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// Self-contained JSON reader for the sessions response: the current session and install
    /// ids plus one descriptor per session object, and the peer list the account panel shows.
    /// </summary>
    public static class CoreSessionsReader
    {
        public static void Parse(string rawBody, List<SessionDescriptor> outSessions,
                                 out string currentSessionId, out string currentInstallId)
        {
            // Both ids are set before any early return, so an empty body or a null list gives
            // empty ids and adds no sessions.
            currentSessionId = "";
            currentInstallId = "";
            if (string.IsNullOrEmpty(rawBody) || outSessions == null) return;

            int csidIdx = rawBody.IndexOf("\"current_session_id\":\"", StringComparison.Ordinal);
            if (csidIdx >= 0)
            {
                // 22 is the length of the needle "current_session_id":" including its quotes, so s
                // points at the value's first character. An empty value (e == s) leaves the id
                // empty.
                int s = csidIdx + 22;
                int e = rawBody.IndexOf('"', s);
                if (e > s) currentSessionId = rawBody.Substring(s, e - s);
            }
            int ciidIdx = rawBody.IndexOf("\"current_install_id\":\"", StringComparison.Ordinal);
            if (ciidIdx >= 0)
            {
                // The install-id needle is also 22 characters long, so the same offset applies.
                int s = ciidIdx + 22;
                int e = rawBody.IndexOf('"', s);
                if (e > s) currentInstallId = rawBody.Substring(s, e - s);
            }

            int arrIdx = rawBody.IndexOf("\"sessions\":[", StringComparison.Ordinal);
            if (arrIdx < 0) return;

            // 12 is the length of "sessions":[, so scanning starts right after the opening
            // bracket; if the array is missing, no sessions are added.
            int p = arrIdx + 12;
            int objStart = -1;
            int braceDepth = 0;
            for (; p < rawBody.Length; p++)
            {
                char c = rawBody[p];
                // Between objects only ']' and '{' matter: ']' ends the array, '{' opens an object
                // at depth 1, and commas and whitespace are passed over.
                if (objStart < 0)
                {
                    if (c == ']') break;
                    if (c == '{') { objStart = p; braceDepth = 1; }
                }
                else
                {
                    if (c == '{') braceDepth++;
                    else if (c == '}')
                    {
                        braceDepth--;
                        // Depth back at zero closes a top-level object. Nested objects raised and
                        // lowered the depth on the way, so their fields stay inside this
                        // substring.
                        if (braceDepth == 0)
                        {
                            string obj = rawBody.Substring(objStart, p - objStart + 1);
                            var d = new SessionDescriptor();
                            d.SessionId = ExtractField(obj, "session_id");
                            d.InstallId = ExtractField(obj, "install_id");
                            d.WorkstationDisplayName = ExtractField(obj, "workstation_display_name");
                            // workstation_label is used when the display name is missing or empty.
                            if (string.IsNullOrEmpty(d.WorkstationDisplayName))
                                d.WorkstationDisplayName = ExtractField(obj, "workstation_label");
                            d.WorkstationId = ExtractField(obj, "workstation_id");
                            d.AppVersion = ExtractField(obj, "app_version");
                            // Whether the key is present is recorded apart from its value, because
                            // ExtractBoolField returns false both for false and for a missing key.
                            d.HasServerIsCurrentField = obj.IndexOf("\"is_current\":", StringComparison.Ordinal) >= 0;
                            d.IsCurrentFromServer = ExtractBoolField(obj, "is_current");
                            d.HasServerOnlineFlag = obj.IndexOf("\"online\":", StringComparison.Ordinal) >= 0;
                            d.OnlineFromServer = ExtractBoolField(obj, "online");

                            string revokedStr = ExtractField(obj, "revoked_at_utc");
                            DateTime revokedAt;
                            // Timestamps without a zone are taken as UTC, and all are normalized
                            // to UTC. A missing or unparsable value leaves the descriptor's field
                            // unset.
                            if (!string.IsNullOrEmpty(revokedStr)
                                && DateTime.TryParse(revokedStr, CultureInfo.InvariantCulture,
                                                     DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                                     out revokedAt))
                                d.RevokedAtUtc = revokedAt;

                            DateTime seenAt;
                            if (DateTime.TryParse(ExtractField(obj, "last_seen_utc"), CultureInfo.InvariantCulture,
                                                  DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                                  out seenAt))
                                d.LastSeenUtc = seenAt;
                            if (DateTime.TryParse(ExtractField(obj, "created_utc"), CultureInfo.InvariantCulture,
                                                  DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                                  out seenAt))
                                d.CreatedAtUtc = seenAt;
                            outSessions.Add(d);
                            // Resetting objStart puts the scan back into between-objects mode for
                            // the next element.
                            objStart = -1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first "key":" and reads up to the next unescaped quote, keeping the character
        /// after each backslash as it is, so a\"b comes back as a"b. Only string values with no
        /// space after the colon are found. A missing key gives an empty string, and a value with
        /// no closing quote returns what was read.
        /// </summary>
        private static string ExtractField(string json, string key)
        {
            string needle = "\"" + key + "\":\"";
            int i = json.IndexOf(needle, StringComparison.Ordinal);
            if (i < 0) return "";
            int start = i + needle.Length;
            var sb = new StringBuilder();
            for (int p = start; p < json.Length; p++)
            {
                char c = json[p];
                if (c == '\\' && p + 1 < json.Length) { sb.Append(json[p + 1]); p++; continue; }
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compact true and false are tested first; after that only spaced forms of true are tried,
        /// so any other spelling, and a missing key, gives false.
        /// </summary>
        private static bool ExtractBoolField(string json, string key)
        {
            string trueNeedle = "\"" + key + "\":true";
            string falseNeedle = "\"" + key + "\":false";
            if (json.IndexOf(trueNeedle, StringComparison.Ordinal) >= 0) return true;
            if (json.IndexOf(falseNeedle, StringComparison.Ordinal) >= 0) return false;
            foreach (var variant in new[] { "\"" + key + "\": true", "\"" + key + "\" : true" })
                if (json.IndexOf(variant, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Cuts ids to at most 12 characters for the log lines; null becomes empty.
        /// </summary>
        private static string Short(string s)
        {
            s = s ?? "";
            return s.Substring(0, Math.Min(12, s.Length));
        }

        /// <summary>
        /// Same scan as <see cref="Parse"/>, rendered through the Core OtherSessionsView, with
        /// the result coming back as plain peer strings.
        /// </summary>
        public static List<SessionPeer> Peers(string rawBody, DateTime nowUtc)
        {
            var list = new List<SessionDescriptor>();
            Parse(rawBody, list, out string currentSid, out string currentIid);

            // Sessions load log, one line per session in the response.
            string shortCurSid = Short(currentSid);
            string shortCurIid = Short(currentIid);
            try
            {
                // Peers here are counted by the server's is_current flag alone, before revoked
                // sessions are removed.
                int peerCountLog = 0;
                foreach (SessionDescriptor ss in list)
                    if (ss != null && !ss.IsCurrentFromServer) peerCountLog++;
                FO.Log("ACCOUNT_PANEL_SESSIONS_LOAD count=" + list.Count
                    + " current_sid=" + shortCurSid + " current_iid=" + shortCurIid
                    + " peers=" + peerCountLog);
                for (int li = 0; li < list.Count; li++)
                {
                    SessionDescriptor ss = list[li];
                    if (ss == null) continue;
                    FO.Log("ACCOUNT_PANEL_SESSION[" + li + "] sid=" + Short(ss.SessionId)
                        + " iid=" + Short(ss.InstallId)
                        + " label=" + ss.WorkstationDisplayName
                        + " is_current=" + ss.IsCurrentFromServer
                        + " online=" + (ss.HasServerOnlineFlag
                            ? ss.OnlineFromServer.ToString().ToLowerInvariant() : "client_compute")
                        + " last_seen_age_s=" + (int)(DateTime.UtcNow - ss.LastSeenUtc).TotalSeconds);
                }
            }
            catch { }

            // Self is excluded by the Core view; the revoked are dropped here.
            int beforeFilterCount = list.Count;
            // Null entries and sessions whose IsRevoked returns true are removed before any
            // rendering, so they never reach the view or the peer list.
            list.RemoveAll(s => s == null || s.IsRevoked());
            int afterFilterCount = list.Count;

            // Rendering pipeline through the Core view itself; the stored rows stay raw.
            List<OtherSessionsView.RenderedSession> rendered =
                OtherSessionsView.Render(list, currentSid, currentIid, nowUtc, true);

            // These counts come from rendering the whole list at once; they feed both the log and
            // the final empty check below.
            int renderedOtherCount = 0;
            int renderedSelfCount = 0;
            if (rendered != null)
                foreach (OtherSessionsView.RenderedSession r in rendered)
                {
                    if (r == null) continue;
                    if (r.IsCurrent) renderedSelfCount++; else renderedOtherCount++;
                }

            try
            {
                FO.Log("MULTISESSION_VIEW current_sid=" + shortCurSid
                    + " current_iid=" + shortCurIid
                    + " parsed_count=" + beforeFilterCount
                    + " after_revoked=" + afterFilterCount
                    + " rendered_count=" + (rendered != null ? rendered.Count : 0)
                    + " peers_after_render=" + renderedOtherCount
                    + " self_after_render=" + renderedSelfCount);
                if (rendered != null)
                    for (int ri = 0; ri < rendered.Count; ri++)
                    {
                        OtherSessionsView.RenderedSession r = rendered[ri];
                        if (r == null) continue;
                        FO.Log("MULTISESSION_VIEW[" + ri + "] display=" + r.DisplayName
                            + " is_current=" + r.IsCurrent
                            + " online=" + r.OnlineStatus
                            + " last_seen=" + r.LastSeenRelative
                            + " excluded_reason=" + (r.IsCurrent ? "self" : "peer_shown"));
                    }
            }
            catch { }

            // The panel's Other sessions list: one rendering per peer, current excluded. Each
            // session is rendered in a single-element list with the same current ids passed
            // through, so index 0 is the session itself.
            var peers = new List<SessionPeer>();
            foreach (SessionDescriptor d in list)
            {
                if (d == null) continue;
                // A session the view drops (null or empty result) or marks as current is skipped.
                // The view's IsCurrent decides here, not the server flag.
                var one = new List<SessionDescriptor> { d };
                List<OtherSessionsView.RenderedSession> r1 =
                    OtherSessionsView.Render(one, currentSid, currentIid, nowUtc, true);
                if (r1 == null || r1.Count == 0 || r1[0] == null || r1[0].IsCurrent) continue;
                peers.Add(new SessionPeer
                {
                    SessionId = d.SessionId ?? "",
                    Name = r1[0].DisplayName ?? "",
                    Version = r1[0].AppVersion ?? "",
                    LastSeen = r1[0].LastSeenRelative ?? ""
                });
            }

            // The list is emptied if the whole-list render found no peers or no single-session
            // render produced one. Peers are returned only when both passes find at least one. A
            // response holding just one server-flagged current session is also logged.
            if (renderedOtherCount == 0 || peers.Count == 0)
            {
                try
                {
                    int serverCurFlagCount = 0;
                    foreach (SessionDescriptor d in list)
                        if (d != null && d.IsCurrentFromServer) serverCurFlagCount++;
                    if (list.Count == 1 && serverCurFlagCount == 1)
                        FO.Log("MULTISESSION_SELF_ONLY_DIAG client_side=true sessions_count=1"
                            + " peer_count=0 excluded_reason=server_returned_only_self");
                }
                catch { }
                peers.Clear();
            }

            return peers;
        }
    }
}
