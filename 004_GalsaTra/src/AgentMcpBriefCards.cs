/*
 * Keeps one cache per process of the brief's short cards (OPEN, WRITE and FINISH). It gives out
 * the WRITE and FINISH cards at most once per project, and it shortens brief answers and file-read
 * answers. StoreFromMemoryAnswer or SetCardsForTest fill the cache, and HaveCards and TryFetchNow
 * decide whether a refresh is due. Card and CardOf cut one card out of the cached section, and the
 * Once methods record which projects have already seen a card. All shared state sits behind one
 * lock, which is held only for field reads and writes and never while parsing. ReadFileCompact is
 * separate: it rewrites a single read answer and falls back to its input whenever the shape does
 * not fit or anything throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static class AgentMcpBriefCards
    {
        internal const int OPEN_TARGET_BYTES = 12000;

        internal const int LIVE_TEXT_MAX_BYTES = 2000;

        internal const int PREWRITE_TEXT_MAX_BYTES = 6000;

        /// <summary>
        /// Guards every static field below; each method takes it only for its own reads and writes.
        /// </summary>
        private static readonly object _lk = new object();

        /// <summary>
        /// Whole cards section text as stored by StoreFromMemoryAnswer; null until something has
        /// been stored.
        /// </summary>
        private static string _cards = null;

        /// <summary>
        /// Number that the cards section has in the brief's index, 0 when it is not known.
        /// </summary>
        private static int _cardsSection = 0;

        /// <summary>
        /// UTC time of the last store; HaveCards treats the cache as stale 6 hours after this.
        /// </summary>
        private static DateTime _cardsAt = DateTime.MinValue;

        /// <summary>
        /// Projects that have already received the WRITE card, compared case-insensitively; a null
        /// project is kept as the empty string.
        /// </summary>
        private static readonly HashSet<string> _writeShown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Projects that have already received the FINISH card, with the same comparison and null
        /// handling as the WRITE set.
        /// </summary>
        private static readonly HashSet<string> _finishShown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// UTC time of the last fetch attempt granted by TryFetchNow.
        /// </summary>
        private static DateTime _tried = DateTime.MinValue;

        internal const int CARD_MAX_BYTES = 4096;

        internal const string CardsTitle = "Short cards";

        internal static bool FetchInTests = false;

        /// <summary>
        /// Clears the cache, the fetch throttle and both shown sets, so each test starts from the
        /// state at process start.
        /// </summary>
        internal static void ResetForTest()
        {
            lock (_lk) {
                _cards = null;
                _cardsSection = 0;
                _cardsAt = DateTime.MinValue;
                _tried = DateTime.MinValue;
                _writeShown.Clear();
                _finishShown.Clear();
            }
        }

        internal static void SetCardsForTest(string section, int n)
        {
            lock (_lk) {
                _cards = section;
                _cardsSection = n;
                _cardsAt = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Reads the section number from an index line, e.g. "\n7. Short cards (3 KB)" gives 7; the
        /// line must follow a newline and the number must have 1 to 3 digits, otherwise 0.
        /// </summary>
        internal static int CardsSectionFromIndex(string brief)
        {
            if (string.IsNullOrEmpty(brief)) {
                return 0;
            }
            Match match = Regex.Match(brief, "\\n(\\d{1,3})\\. Short cards");
            int result;
            if (match.Success && int.TryParse(match.Groups[1].Value, out result)) {
                return result;
            }
            return 0;
        }

        internal static string CardOf(string section, string which)
        {
            if (string.IsNullOrEmpty(section)) {
                return null;
            }
            // For "WRITE" the header is "### WRITE card"; the card runs to the next line that
            // starts with "### ", or to the end of the section.
            string header = "### " + which + " card";
            int start = section.IndexOf(header, StringComparison.Ordinal);
            if (start < 0) {
                return null;
            }
            int end = section.IndexOf("\n### ", start + header.Length, StringComparison.Ordinal);
            string card = ((end < 0) ? section.Substring(start) : section.Substring(start, end - start)).Trim();
            // An empty card or one over 4096 UTF-8 bytes counts as missing, so callers never show
            // an oversized card.
            if (card.Length == 0 || Encoding.UTF8.GetByteCount(card) > CARD_MAX_BYTES) {
                return null;
            }
            return card;
        }

        internal static bool HaveCards()
        {
            lock (_lk) {
                return _cards != null && (DateTime.UtcNow - _cardsAt).TotalHours < 6.0;
            }
        }

        internal static bool TryFetchNow()
        {
            lock (_lk) {
                // Grants at most one fetch per 10 minutes. The time is recorded when the fetch is
                // granted, so a fetch that later fails still waits; after a reset the first call
                // always gets true.
                if ((DateTime.UtcNow - _tried).TotalMinutes < 10.0) {
                    return false;
                }
                _tried = DateTime.UtcNow;
                return true;
            }
        }

        internal static bool AlreadyShown(string which, string project)
        {
            lock (_lk) {
                // Any value of which other than "WRITE" checks the FINISH set.
                return ((which == "WRITE") ? _writeShown : _finishShown).Contains(project ?? "");
            }
        }

        internal static string Card(string which)
        {
            string cards;
            lock (_lk) {
                // Only the reference is copied under the lock; cutting out the card happens after
                // it is released.
                cards = _cards;
            }
            return CardOf(cards, which);
        }

        internal static int Section()
        {
            lock (_lk) {
                return _cardsSection;
            }
        }

        internal static bool StoreFromMemoryAnswer(string answer, int section)
        {
            // The content is taken from the "data" object when the answer has one, otherwise from
            // the root object.
            Dictionary<string, object> root = MiniJson.ParseObject((answer == null) ? "" : answer);
            string content = MiniJson.Str(MiniJson.Obj(root, "data") ?? root, "content");
            // An answer is accepted only if it has the cards heading and a usable OPEN card;
            // otherwise the cache is left as it was and false is returned.
            if (content.IndexOf("## Short cards", StringComparison.Ordinal) < 0 || CardOf(content, "OPEN") == null) {
                return false;
            }
            lock (_lk) {
                _cards = content;
                _cardsSection = section;
                _cardsAt = DateTime.UtcNow;
            }
            return true;
        }

        internal static string WriteCardOnce(string project)
        {
            // The card is looked up first, so a project is marked as shown only when a card can
            // actually be given.
            string card = Card("WRITE");
            if (card == null) {
                return null;
            }
            lock (_lk) {
                // Add returns false for a project already in the set; the test and the mark are
                // one locked step, so only one concurrent caller gets the card.
                if (!_writeShown.Add(project ?? "")) {
                    return null;
                }
            }
            return "GALSATRA WRITE CARD (once in this conversation; the whole brief: project_memory name BRIEF):\n" + card;
        }

        internal static string FinishCardOnce(string project)
        {
            string card = Card("FINISH");
            if (card == null) {
                return null;
            }
            lock (_lk) {
                if (!_finishShown.Add(project ?? "")) {
                    return null;
                }
            }
            return "GALSATRA FINISH CARD (this finish_session did not close; shown once):\n" + card;
        }

        internal static bool FinishNotClosed(bool ok, string fwd)
        {
            // A finish that failed counts as not closed.
            if (!ok) {
                return true;
            }
            string answer = fwd ?? "";
            string[] markers = new string[4] { "TOKEN_USAGE_REQUESTED", "NEEDS_REPLY_PENDING", "FEEDBACK_REQUIRED", "PARTIAL_RETRYABLE" };
            foreach (string marker in markers) {
                // A marker matches either as a quoted JSON string, such as "FEEDBACK_REQUIRED" in
                // quotes, or in text as "NOT CLOSED - FEEDBACK_REQUIRED".
                if (answer.IndexOf("\"" + marker + "\"", StringComparison.Ordinal) >= 0 || answer.IndexOf("NOT CLOSED - " + marker, StringComparison.Ordinal) >= 0) {
                    return true;
                }
            }
            return false;
        }

        internal static string BriefWithOpenCard(string brief, string openCard, int section)
        {
            if (string.IsNullOrEmpty(brief) || string.IsNullOrEmpty(openCard)) {
                return null;
            }
            // Without this heading there is no index to list, so no shortened brief is built.
            int restAt = brief.IndexOf("\n## The rest of this brief", StringComparison.Ordinal);
            if (restAt < 0) {
                return null;
            }
            // When the section number is unknown (0), the section is named by its title instead.
            StringBuilder sb = new StringBuilder("## GalsaTra brief - the OPEN card (the short form of section 1; section ").Append((section > 0) ? section.ToString() : "Short cards").Append(" has it with the WRITE and FINISH cards)\n");
            // TrimStart drops the marker's leading newline so the heading starts its own line
            // after the card.
            sb.Append(openCard).Append("\n").Append("\n## The rest of this brief".TrimStart('\n'))
                .Append(" - not included here\nNothing of it has to be read before you work: the WRITE card comes with your first write, the FINISH card with a finish_session that does not close. Read a whole section only when your task needs it: project_memory name BRIEF section N.\n");
            string[] lines = brief.Substring(restAt).Split('\n');
            foreach (string line in lines) {
                // Keeps only index entries; the lazy match stops at the first size, e.g. "3. Team
                // rules (4 KB) optional" becomes "3. Team rules (4 KB)".
                Match match = Regex.Match(line, "^(\\d{1,3}\\. .*?\\(\\d+ KB\\))");
                if (match.Success) {
                    sb.Append(match.Groups[1].Value).Append("\n");
                }
            }
            return sb.ToString();
        }

        internal static string ReadFileCompact(string fwd, string askedPath)
        {
            try {
                Dictionary<string, object> root = MiniJson.ParseObject(fwd ?? "");
                Dictionary<string, object> data = MiniJson.Obj(root, "data");
                // Only UTF-8 RETR answers that carry content are compacted; every other answer is
                // returned unchanged.
                if (data == null || MiniJson.Str(data, "op") != "RETR" || !data.ContainsKey("content") || MiniJson.Str(data, "encoding") != "utf8") {
                    return fwd;
                }
                bool isRange = data.ContainsKey("is_range") && data["is_range"] is bool && (bool)data["is_range"];
                Dictionary<string, object> compact = new Dictionary<string, object>(StringComparer.Ordinal);
                string sha = MiniJson.Str(data, "sha256");
                string fileSha = MiniJson.Str(data, "file_sha256");
                // The two sizes get different defaults (-1 and -2), so file_size is dropped only
                // when both sizes are present and equal.
                long totalSize = MiniJson.Num(data, "total_size", -1L);
                long fileSize = MiniJson.Num(data, "file_size", -2L);
                long linesTruncated = MiniJson.Num(data, "lines_truncated", 0L);
                bool truncated = data.ContainsKey("truncated") && data["truncated"] is bool && (bool)data["truncated"];
                int dropped = 0;
                foreach (KeyValuePair<string, object> item in data) {
                    string key = item.Key;
                    if (key == "path" && !string.IsNullOrEmpty(askedPath)) {
                        compact[key] = askedPath;
                    }
                    else if (key == "file_sha256" && sha != "" && fileSha == sha) {
                        dropped++;
                    }
                    else if (key == "file_size" && fileSize == totalSize) {
                        dropped++;
                    }
                    else if (!isRange && linesTruncated == 0 && !truncated && (key == "is_range" || key == "has_more_before" || key == "has_more_after" || key == "offset" || key == "start_line" || key == "end_line" || key == "truncated" || key == "lines_truncated")) {
                        dropped++;
                    }
                    else if (isRange && key == "served_via") {
                        dropped++;
                    }
                    else if (isRange && key == "range_note") {
                        // Example: end_line 40 with has_more_after gives "...; next: start_line
                        // 41". Counting this as dropped makes sure the rewritten note is
                        // serialized.
                        long endLine = MiniJson.Num(data, "end_line", 0L);
                        bool hasMoreAfter = data.ContainsKey("has_more_after") && data["has_more_after"] is bool && (bool)data["has_more_after"];
                        compact[key] = "your requested slice, not an error" + ((hasMoreAfter && endLine > 0) ? ("; next: start_line " + (endLine + 1)) : "");
                        dropped++;
                    }
                    else {
                        // One known long observation text is replaced by a shorter one with the
                        // same rule.
                        if (key == "session_observation" && (item.Value as string ?? "").StartsWith("recorded: since GalsaTra server 13.2.49.96 a LINE range", StringComparison.Ordinal)) {
                            compact[key] = "recorded: this LINE range is your baseline for the WHOLE file (if_match_for_write); a change by someone else meanwhile still refuses the write";
                            continue;
                        }
                        compact[key] = item.Value;
                    }
                }
                // When nothing was dropped and the path is unchanged, the original text is
                // returned as it came.
                if (dropped == 0 && (string.IsNullOrEmpty(askedPath) || MiniJson.Str(data, "path") == askedPath)) {
                    return fwd;
                }
                Dictionary<string, object> answer = new Dictionary<string, object>(StringComparer.Ordinal);
                // Rebuilds the top level with every other key kept and only "data" swapped for the
                // compact form.
                foreach (KeyValuePair<string, object> pair in root) {
                    answer[pair.Key] = ((pair.Key == "data") ? compact : pair.Value);
                }
                return AgentMcpServer.JsonText(answer);
            }
            catch {
                return fwd;
            }
        }
    }
}
