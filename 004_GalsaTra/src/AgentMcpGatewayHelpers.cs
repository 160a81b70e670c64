/*
 * Helpers that shape gateway answers and requests. AgentMcpUpload builds local-path error JSON,
 * extends truncated notes and merges a dry run's final fingerprints into a file list.
 * AgentMcpQueries pulls the queries array out of a grep request, filters each query's paths
 * through the caller's permission check and writes the result back as JSON. AgentMcpOpen parses
 * open_project's include list and shrinks the coordination sections the caller did not ask for in
 * full. Merge edits the caller's file list in place, and Relay edits both the parsed queries and
 * the caller's denied list, so callers see those changes after the call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    internal static class AgentMcpUpload
    {
        /// <summary>
        /// Equals the 8 MB per-call fingerprint budget that Merge names in its over_budget note.
        /// </summary>
        internal const long MaxBytes = 8388608L;

        internal const int SummaryMax = 10;

        /// <summary>
        /// Builds a complete error answer that reports nothing written (written 0) and retryable
        /// false, with the failing file's index and the allowed root.
        /// </summary>
        internal static string LocalPathError(string code, string reason, string localPath, int index, string root)
        {
            // A generic path error whose reason mentions ambiguity gets its own code and its own
            // how_to_fix text.
            if (code == "ERR_LOCAL_PATH" && reason.IndexOf("is ambiguous", StringComparison.Ordinal) >= 0) {
                code = "ERR_LOCAL_PATH_AMBIGUOUS";
            }
            return "{\"ok\":false,\"error\":\"" + code + "\",\"reason\":" + MiniJson.Q(reason) + ",\"local_path\":" + MiniJson.Q(localPath ?? "") + ",\"file_index\":" + index + ",\"allowed_root\":" + MiniJson.Q(root ?? "") + ",\"written\":0,\"retryable\":false,\"how_to_fix\":" + MiniJson.Q((code == "ERR_LOCAL_PATH_AMBIGUOUS") ? "Pass the absolute path of the file you mean, under allowed_root." : "Copy the file under allowed_root and pass that path. NOTHING was sent or written.") + "}";
        }

        internal static string NoteText(string shown, string excerpt, string id)
        {
            // Only text that ends with the " [...]" marker is extended; any other text, including
            // null or empty, is returned as it is.
            if (string.IsNullOrEmpty(shown) || !shown.EndsWith(" [...]", StringComparison.Ordinal)) {
                return shown;
            }
            // Runs of whitespace collapse to one space, e.g. "a\n  b" becomes "a b", so line
            // breaks do not affect the comparison with the shown text.
            string flat = Regex.Replace(excerpt ?? "", "\\s+", " ").Trim();
            // The visible part of the text, without the six-character marker.
            string head = shown.Substring(0, shown.Length - 6);
            // The excerpt is appended only when it is non-empty and not already visible; a pointer
            // to the whole note is appended whenever an id is given.
            return shown + ((!(flat != "") || head.IndexOf(flat, StringComparison.Ordinal) >= 0) ? "" : (" | THE PART YOUR CHANGE TOUCHES: " + flat)) + (string.IsNullOrEmpty(id) ? "" : (" | whole note: project_memory KNOWLEDGE:" + id));
        }

        /// <summary>
        /// Adds final sha256 data to each file row, where index 0 of a row is its path. When list
        /// is true the data is written into the rows, and the return value is a summary fragment
        /// for the answer.
        /// </summary>
        internal static string Merge(List<string[]> files, string resp, HashSet<string> tooBig, bool list)
        {
            Dictionary<string, string> byPath = new Dictionary<string, string>(StringComparer.Ordinal);
            // Results are used only when the response says final_fingerprint is true; otherwise
            // only tooBig entries can produce notes.
            if (resp != null && Regex.IsMatch(resp, "\"final_fingerprint\"\\s*:\\s*true")) {
                var results = AgentMcpServer.SplitTopLevelObjectsForBridge(AgentMcpServer.ExtractJsonArrayForWr(resp, "results"));
                foreach (string item in results) {
                    // Results are keyed by normalized path so they match the normalized file
                    // paths; a repeated path keeps the last result.
                    byPath[AgentMcpServer.PreWriteNormPath(AgentControlBridge.TopLevelStr(item, "path") ?? "")] = item;
                }
            }
            // Returns null when there is nothing to add to the answer.
            if (byPath.Count == 0 && (tooBig == null || tooBig.Count == 0)) {
                return null;
            }
            int hashed = 0;
            int omitted = 0;
            int keyed = 0;
            for (int j = 0; j < files.Count; j++) {
                string path = AgentMcpServer.PreWriteNormPath(files[j][0]);
                string entry;
                string extra = null;
                if (byPath.TryGetValue(path, out entry)) {
                    string sha = AgentControlBridge.TopLevelStr(entry, "final_sha256") ?? "";
                    string omittedReason = AgentControlBridge.TopLevelStr(entry, "final_sha256_omitted") ?? "";
                    // Only 64 lowercase hex characters count as a hash; anything else counts as
                    // omitted, with the server's reason when it gave one.
                    if (Regex.IsMatch(sha, "^[0-9a-f]{64}$")) {
                        hashed++;
                        bool isKeyed = AgentMcpServer.IsKeyed(entry);
                        if (isKeyed) {
                            keyed++;
                        }
                        extra = ",\"final_sha256\":\"" + sha + "\"" + (isKeyed ? ",\"final_sha256_keyed\":true" : "");
                    }
                    else {
                        omitted++;
                        if (omittedReason != "") {
                            extra = ",\"final_sha256_omitted\":" + MiniJson.Q(omittedReason);
                        }
                    }
                }
                else {
                    // A file with no result counts as omitted; it gets the over-budget reason only
                    // when it is listed in tooBig.
                    omitted++;
                    if (tooBig != null && tooBig.Contains(path)) {
                        extra = ",\"final_sha256_omitted\":" + MiniJson.Q("over_budget: a dry run fingerprints at most " + (MaxBytes / 1048576) + " MB of files per call");
                    }
                }
                // Rows are rewritten only when listing. The new five-element row copies the first
                // four entries, pads short rows with "", and holds the fragment at index 4;
                // anything past index 4 is not kept.
                if (extra != null && list) {
                    string[] row = new string[5];
                    for (int i = 0; i < 5; i++) {
                        row[i] = ((i < files[j].Length) ? files[j][i] : "");
                    }
                    row[4] = extra;
                    files[j] = row;
                }
            }
            // Returns a fragment that begins with a comma, to be appended into an object. With 3
            // files, 2 hashed (1 keyed) and 1 over budget, it gives count 2, keyed_count 1 and
            // omitted_count 1; the keyed and omitted counts appear only when they are non-zero.
            return ",\"final_sha256_count\":" + hashed + ((keyed > 0) ? (",\"final_sha256_keyed_count\":" + keyed) : "") + ((omitted > 0) ? (",\"final_sha256_omitted_count\":" + omitted) : "") + ",\"final_sha256_listed\":" + (list ? "true" : "false") + ",\"final_sha256_note\":" + MiniJson.Q(list ? "final_sha256 = the sha256 the real write of these same local bytes returns for that file (keyed: content with secrets, never the plain SHA-256)." : "The server computed the final sha256 of these files; with summary_only they are not listed: list_sha256:true lists them.");
        }
    }
    internal static class AgentMcpQueries
    {
        /// <summary>
        /// Returns the request with the queries value replaced by null and puts the original text
        /// in raw, e.g. {"queries":[...],"pattern":"x"} becomes {"queries":null,"pattern":"x"}.
        /// When queries is absent or already null, raw is null and the json is unchanged.
        /// </summary>
        internal static string Strip(string json, out string raw)
        {
            raw = AgentMcpServer.TopLevelRaw(json ?? "", "queries");
            if (raw != null) {
                raw = raw.Trim();
            }
            if (string.IsNullOrEmpty(raw) || raw == "null") {
                raw = null;
                return json;
            }
            // Replaces the first occurrence of the raw text in the request.
            int at = json.IndexOf(raw, StringComparison.Ordinal);
            if (at >= 0) {
                return json.Substring(0, at) + "null" + json.Substring(at + raw.Length);
            }
            return json;
        }

        /// <summary>
        /// Checks each query's paths against allowed, collects denied paths into the caller's list,
        /// marks failed queries, and returns the queries array as JSON, or null with err set.
        /// </summary>
        internal static string Relay(string raw, List<string> topPaths, Func<string, bool> allowed, List<string> denied, out string err)
        {
            err = null;
            // The input must parse as a non-empty JSON array; anything else sets err and returns
            // null.
            List<object> queries = MiniJson.Parse(raw ?? "") as List<object>;
            if (queries == null || queries.Count == 0) {
                err = "grep_files queries must be a list of 1 to 20 objects, e.g. [{\"pattern\":\"foo\",\"paths\":[\"includes/\"]},{\"pattern\":\"bar\"}]";
                return null;
            }
            for (int i = 0; i < queries.Count; i++) {
                Dictionary<string, object> query = queries[i] as Dictionary<string, object>;
                if (query == null) {
                    // Entries that are not objects are passed through unchanged.
                    continue;
                }
                // A relay_error sent in by the caller is removed, so the only one left is the
                // result of this check.
                query.Remove("relay_error");
                List<object> paths = new List<object>();
                string error = null;
                // A query's own paths take precedence over the top-level paths; a query with
                // neither ends with the "no paths" error.
                if (query.TryGetValue("paths", out var value) && value != null) {
                    if (!(value is List<object> given)) {
                        error = "paths must be a list of strings";
                    }
                    else {
                        paths.AddRange(given);
                    }
                }
                else if (topPaths != null) {
                    foreach (string topPath in topPaths) {
                        paths.Add(topPath);
                    }
                }
                List<object> kept = new List<object>();
                foreach (object item in paths) {
                    // The first non-string item stops the check, and the whole query is then
                    // voided.
                    if (!(item is string path)) {
                        error = "paths must be a list of strings";
                        break;
                    }
                    if (allowed(path)) {
                        kept.Add(path);
                    }
                    else if (!denied.Contains(path)) {
                        denied.Add(path);
                    }
                }
                // Each query needs at least one allowed path to run.
                if (error == null && kept.Count == 0) {
                    error = ((paths.Count == 0) ? "no paths" : "every path of this query is denied (a control/.sync/.galsatra or gateway-secret file, or outside the project root)");
                }
                // A failed query stays in its place with empty paths and a relay_error, so the
                // queries[i] in the message still points to it.
                if (error != null) {
                    query["paths"] = new List<object>();
                    query["relay_error"] = "queries[" + i + "]: " + error + ". This query was not run.";
                }
                else {
                    query["paths"] = kept;
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            Scrivi(stringBuilder, queries);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes the parsed values back as JSON: objects, lists, strings, booleans and doubles.
        /// </summary>
        private static void Scrivi(StringBuilder sb, object v)
        {
            if (v is Dictionary<string, object> map) {
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> item in map) {
                    if (!first) {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append(MiniJson.Q(item.Key)).Append(':');
                    Scrivi(sb, item.Value);
                }
                sb.Append('}');
            }
            else if (v is List<object> items) {
                sb.Append('[');
                for (int i = 0; i < items.Count; i++) {
                    if (i > 0) {
                        sb.Append(',');
                    }
                    Scrivi(sb, items[i]);
                }
                sb.Append(']');
            }
            else if (v is string) {
                sb.Append(MiniJson.Q((string)v));
            }
            else if (v is bool) {
                sb.Append((bool)v ? "true" : "false");
            }
            else if (v is double number) {
                // Whole numbers below 1e15 are written without a fraction, e.g. 20.0 gives "20";
                // other numbers use round-trip format, e.g. 0.5 gives "0.5".
                sb.Append((number == Math.Floor(number) && Math.Abs(number) < 1E+15) ? ((long)number).ToString(CultureInfo.InvariantCulture) : number.ToString("R", CultureInfo.InvariantCulture));
            }
            else {
                // Any other value, including null, is written as null.
                sb.Append("null");
            }
        }

        /// <summary>
        /// Returns a message when the forwarded answer shows that the other side did not understand
        /// queries, and null otherwise.
        /// </summary>
        internal static string OldSide(string fwd)
        {
            if (fwd == null || (fwd.IndexOf("NO_PATTERN", StringComparison.Ordinal) < 0 && fwd.IndexOf("\"pattern required\"", StringComparison.Ordinal) < 0)) {
                return null;
            }
            return "grep_files: the GalsaTra app on this PC or the GalsaTra server is older than these tools and does not know queries. Nothing was searched: run the searches one by one with pattern.";
        }
    }
    internal static class AgentMcpOpen
    {
        /// <summary>
        /// When true, Compact returns at once without changing anything.
        /// </summary>
        internal static bool OffForTest = false;

        /// <summary>
        /// The section names that include accepts; error messages list them in this order.
        /// </summary>
        internal static readonly string[] Sections = new string[10] { "coworking", "open_sessions", "changes", "team", "previous_work", "other_sessions", "notes", "brief", "memory", "changelog" };

        /// <summary>
        /// Returns an empty set when include is absent or null. A non-list, or an unknown name at
        /// the first bad item, sets err; names read before that item stay in the set, so callers
        /// must check err.
        /// </summary>
        internal static HashSet<string> Include(string args, out string err)
        {
            err = null;
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            string raw = AgentMcpServer.TopLevelRaw(args ?? "", "include");
            if (raw == null || raw.Trim() == "null") {
                return result;
            }
            if (!(MiniJson.Parse(raw) is List<object> items)) {
                err = "open_project: 'include' must be a list, e.g. [\"coworking\"]. Values: " + string.Join(", ", Sections) + ". No session was opened.";
                return result;
            }
            foreach (object item in items) {
                if (!(item is string name) || Array.IndexOf<string>(Sections, name) < 0) {
                    err = "open_project: include has '" + (item as string ?? "(not a string)") + "', which is not a section. Values: " + string.Join(", ", Sections) + ". No session was opened.";
                    break;
                }
                result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Maps a field name to its section: "changes.x" to changes, "team_brief.y" to team,
        /// "previous_work" to itself, and every other name to other_sessions.
        /// </summary>
        internal static string SectionOf(string field)
        {
            if (field.StartsWith("changes.", StringComparison.Ordinal)) {
                return "changes";
            }
            if (field.StartsWith("team_brief.", StringComparison.Ordinal)) {
                return "team";
            }
            return (field == "previous_work") ? "previous_work" : "other_sessions";
        }

        /// <summary>
        /// Copies only the listed keys that have non-null values, in the order they are listed; an
        /// objective over 120 characters is cut to 120 followed by "...".
        /// </summary>
        private static Dictionary<string, object> Solo(Dictionary<string, object> d, params string[] chiavi)
        {
            Dictionary<string, object> picked = new Dictionary<string, object>();
            foreach (string key in chiavi) {
                if (d.TryGetValue(key, out var value) && value != null) {
                    if (key == "objective" && value is string text && text.Length > 120) {
                        value = text.Substring(0, 120) + "...";
                    }
                    picked[key] = value;
                }
            }
            return picked;
        }

        /// <summary>
        /// Maps each object item through Solo. Non-object items are kept as they are and still
        /// count toward max, e.g. with max 5, copying stops at the first object that would be the
        /// sixth item.
        /// </summary>
        private static List<object> Ogni(List<object> l, int max, params string[] chiavi)
        {
            List<object> result = new List<object>();
            foreach (object item in l) {
                if (!(item is Dictionary<string, object> d)) {
                    result.Add(item);
                    continue;
                }
                if (result.Count >= max) {
                    break;
                }
                result.Add(Solo(d, chiavi));
            }
            return result;
        }

        /// <summary>
        /// Shrinks coordination sections one by one. sopra is asked before each attempt and stops
        /// further compaction once it returns false; peso weighs a value; segna reports once what
        /// was shortened and how much was saved.
        /// </summary>
        internal static void Compact(Dictionary<string, object> coord, HashSet<string> include, Func<bool> sopra, Func<object, int> peso, Action<string, int, string> segna)
        {
            if (coord == null || OffForTest) {
                return;
            }
            List<string> nomi = new List<string>();
            int tot = 0;
            Action<string, Func<object>> tryCompact = (campo, forma) => {
                if (!sopra()) {
                    return;
                }
                // Missing values, null values and string values are left alone.
                if (!coord.TryGetValue(campo, out var value) || value == null || value is string) {
                    return;
                }
                int before = peso(value);
                object shorter = forma();
                if (shorter != null) {
                    int after = peso(shorter);
                    // A shorter form is kept only if it saves more than 80: with before 500 and
                    // after 400 it is kept and tot grows by 100; with after 430, 510 is not below
                    // 500, so it is discarded.
                    if (after + 80 < before) {
                        coord[campo] = shorter;
                        // A field compacted twice is still named once in the report.
                        if (!nomi.Contains(campo)) {
                            nomi.Add(campo);
                        }
                        tot += before - after;
                    }
                }
            };
            // Sections named in include are left whole.
            if (!include.Contains("coworking")) {
                tryCompact("coworking", () => {
                    Dictionary<string, object> section = MiniJson.Obj(coord, "coworking");
                    if (section == null) {
                        return null;
                    }
                    Dictionary<string, object> result = Solo(section, "enabled", "why", "pcs_online", "suggested_tasks_total", "suggested_tasks_not_pertinent", "remote_execution");
                    List<object> assignments = MiniJson.Arr(section, "assignments_waiting_for_your_person");
                    if (assignments != null && assignments.Count > 0) {
                        result["assignments_waiting_for_your_person"] = Ogni(assignments, 5, "assignment_id", "title", "state", "priority", "from", "next_step");
                    }
                    List<object> suggested = MiniJson.Arr(section, "suggested_tasks");
                    if (suggested != null && suggested.Count > 0) {
                        result["suggested_tasks"] = Ogni(suggested, 5, "id", "title", "kind", "from_session", "from_person", "matched_by");
                        result["how_to_take"] = "declare it in your tasks with the same id and its from_session";
                    }
                    return result;
                });
            }
            if (!include.Contains("changes")) {
                tryCompact("changes", () => {
                    Dictionary<string, object> section = MiniJson.Obj(coord, "changes");
                    if (section == null) {
                        return null;
                    }
                    Dictionary<string, object> result = new Dictionary<string, object>();
                    foreach (KeyValuePair<string, object> item in section) {
                        // Values that are not a non-empty list of objects are copied, except for
                        // the three note keys; lists of objects keep every entry but only the
                        // listed fields.
                        if (!(item.Value is List<object> entries) || entries.Count <= 0 || !(entries[0] is Dictionary<string, object>)) {
                            if (item.Key != "previous_session_planned" && item.Key != "sha256_note" && item.Key != "by_you_note") {
                                result[item.Key] = item.Value;
                            }
                        }
                        else {
                            result[item.Key] = Ogni(entries, entries.Count, "path", "from", "to", "last_actor", "last_ts_utc", "by_you", "conflict", "overlap_type");
                        }
                    }
                    return result;
                });
            }
            if (!include.Contains("open_sessions")) {
                tryCompact("your_open_sessions_on_this_pc", () => {
                    List<object> sessions = MiniJson.Arr(coord, "your_open_sessions_on_this_pc");
                    if (sessions == null) {
                        return null;
                    }
                    List<object> result = new List<object>();
                    foreach (object item in sessions) {
                        if (!(item is Dictionary<string, object> d)) {
                            result.Add(item);
                            continue;
                        }
                        Dictionary<string, object> session = Solo(d, "session_ref", "session", "this_conversation", "objective", "same_objective", "same_work", "state", "idle_minutes", "usage", "files_written_total");
                        List<object> written = MiniJson.Arr(d, "files_written");
                        if (written != null && written.Count > 0) {
                            session["files_written"] = Ogni(written, written.Count, "path", "change", "sha256");
                        }
                        // The closing hint is added to every session and then removed from all but
                        // the first, so it appears once.
                        session["how_to_close"] = "finish_session with that session's grant_id; never used: finish_session close_unused_session with its session_ref";
                        result.Add(session);
                    }
                    for (int i = 1; i < result.Count; i++) {
                        if (result[i] is Dictionary<string, object> later) {
                            later.Remove("how_to_close");
                        }
                    }
                    return result;
                });
            }
            // minimal_context, context_mode and syndication are compacted whatever include says.
            tryCompact("minimal_context", () => {
                Dictionary<string, object> section = MiniJson.Obj(coord, "minimal_context");
                return (section == null) ? null : Solo(section, "context", "delta_on_your_planned_paths", "delta_elsewhere", "delta_elsewhere_by_you", "other_updates");
            });
            tryCompact("context_mode", () => {
                Dictionary<string, object> section = MiniJson.Obj(coord, "context_mode");
                if (section == null) {
                    return null;
                }
                Dictionary<string, object> result = Solo(section, "mode", "reason", "since_utc", "since_basis", "nothing_new");
                Dictionary<string, object> d = MiniJson.Obj(section, "previous_session");
                if (d != null) {
                    result["previous_session"] = Solo(d, "session_ref", "ended_at_utc", "last_op_utc", "status", "objective", "whose");
                }
                return result;
            });
            tryCompact("syndication", () => {
                Dictionary<string, object> section = MiniJson.Obj(coord, "syndication");
                // Syndication is compacted only when needs_reply and waiting_for_you are both
                // present and 0; the default of 1 makes a missing count look pending.
                if (section == null || MiniJson.Num(section, "needs_reply", 1L) != 0L || MiniJson.Num(section, "waiting_for_you", 1L) != 0L) {
                    return null;
                }
                Dictionary<string, object> result = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> item in section) {
                    if (item.Key != "compact" && item.Key != "waiting_fingerprint" && item.Key != "note") {
                        List<object> entries = item.Value as List<object>;
                        // Empty lists are dropped; values that are not lists are kept.
                        if (entries == null || entries.Count != 0) {
                            result[item.Key] = (item.Key == "asked_by_you_awaiting_topics" && entries != null) ? Ogni(entries, entries.Count, "question_id", "short_code", "subject") : item.Value;
                        }
                    }
                }
                return result;
            });
            // A second pass over the open sessions, working on whatever value the first pass left:
            // a session with more than 5 written files keeps its first 5 entries and lists the
            // other paths in also_written, e.g. 8 files give 5 entries and 3 paths.
            if (!include.Contains("open_sessions")) {
                tryCompact("your_open_sessions_on_this_pc", () => {
                    List<object> sessions = MiniJson.Arr(coord, "your_open_sessions_on_this_pc");
                    if (sessions == null) {
                        return null;
                    }
                    List<object> result = new List<object>();
                    foreach (object item in sessions) {
                        if (!(item is Dictionary<string, object> session) || !(MiniJson.Arr(session, "files_written") is List<object> written) || written.Count <= 5) {
                            result.Add(item);
                            continue;
                        }
                        // The session is copied so the current value in coord stays unchanged if
                        // the 80 threshold rejects this form.
                        Dictionary<string, object> copy = new Dictionary<string, object>(session);
                        List<object> alsoWritten = new List<object>();
                        for (int i = 5; i < written.Count; i++) {
                            alsoWritten.Add((written[i] is Dictionary<string, object> d) ? MiniJson.Str(d, "path") : written[i]);
                        }
                        copy["files_written"] = written.GetRange(0, 5);
                        copy["also_written"] = alsoWritten;
                        result.Add(copy);
                    }
                    return result;
                });
            }
            // Reports once with the compacted field names, the total saved, and where to get the
            // full data.
            if (nomi.Count > 0) {
                segna("grant.coordination compact forms: " + string.Join(", ", nomi.ToArray()), tot, "whole_answer_file, or open_project include:[coworking, changes, open_sessions]; recent_changes; stat_many for the sha256");
            }
        }
    }
}
