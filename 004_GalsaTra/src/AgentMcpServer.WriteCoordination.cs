/*
 * Write calls from the agent pass through here on their way to the coordination daemon, with a
 * check first of what the project already knows about the target files. For batch and patch
 * routes, one combined request carries the pre-write check, the live-session feed and the write.
 * The daemon's decision is then read locally by PreWrite. For other routes, or when the daemon
 * lacks the combined route, the check and the write go as separate calls. The live result is
 * cached so the next LiveDeltaOrCached call reuses it instead of polling again. The remaining helpers
 * turn tool arguments into path lists, changed-line terms and short coordination headlines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        /// <summary>
        /// Returns the daemon's reply for the write, or null with ok false and a hold message when
        /// the write must not happen. preNota receives an advisory note to attach to the result.
        /// The route is the last path segment, so "/x/patch_batch" gives "patch_batch"; only
        /// write_batch, patch and patch_batch try the combined route.
        /// </summary>
        private static string ForwardWrite(string tool, string line, string id, string httpMethod, string path, string body, string pw99, out bool ok, out string hold, ref string preNota)
        {
            hold = null;
            string route = path.Substring(path.LastIndexOf('/') + 1);
            if (route != "write_batch" && route != "patch" && route != "patch_batch")
            {
                // PreWriteLate runs the separate check; a non-null hold means nothing is
                // forwarded.
                hold = PreWriteLate(tool, line, id, ref preNota);
                if (hold != null)
                {
                    ok = false;
                    return null;
                }
                return Forward(httpMethod, path, body, out ok);
            }

            string grantId = JStr(_argOnly(line), "grant_id");
            // pw99 and body are spliced in as raw JSON, so both must already be valid JSON values;
            // only grant_id is escaped.
            string request = "{\"grant_id\":\"" + JEsc(grantId) + "\",\"route\":\"" + route + "\",\"prewrite\":" + pw99
                + ",\"live\":{\"max_items\":8,\"max_bytes\":" + LIVE_MAX_BYTES.ToString() + ",\"reply_reminder\":true},\"request\":" + body + "}";
            string reply = Forward("POST", "/mcp/bridge/write99", request, out ok);
            string combined = CombinedOf(reply);

            // daemon without the combined route: fall back to the separate calls for 10 minutes
            if (combined == null || combined.IndexOf("\"unsupported\":true", StringComparison.Ordinal) >= 0)
            {
                // The fallback deadline is stored as UTC ticks ten minutes ahead; Interlocked
                // keeps the write atomic when several calls race.
                Interlocked.Exchange(ref _pwOffTicks, DateTime.UtcNow.AddMinutes(10d).Ticks);
                hold = PreWriteLate(tool, line, id, ref preNota);
                if (hold != null)
                {
                    ok = false;
                    return null;
                }
                return Forward(httpMethod, path, body, out ok);
            }

            // From here the reply is returned with the combined section removed, so the agent sees
            // only the write result.
            reply = StripCombined(reply);
            // No prewrite section means the daemon did no check, so the reply goes back unchanged
            // and preNota is left as it was.
            if (combined.IndexOf("\"prewrite", StringComparison.Ordinal) < 0)
                return reply;

            string prewrite = BalancedAfter(combined, "prewrite", '{', '}');
            if (prewrite == null)
            {
                string error = JStr(combined, "prewrite_error");
                prewrite = "{\"ok\":false,\"error\":\"" + JEsc(error != "" ? error : "no pre-write answer") + "\"}";
            }
            string live = BalancedAfter(combined, "live", '{', '}');
            if (live != null)
                _pwLive = live;

            // held:true is taken to mean the daemon waited for the local decision instead of
            // writing, which is why the write is forwarded again further down when no hold
            // results.
            bool held = combined.IndexOf("\"held\":true", StringComparison.Ordinal) >= 0;
            string note = null;
            string holdMsg = null;
            try
            {
                holdMsg = PreWrite(tool, line, id, out note, prewrite);
            }
            catch (Exception ex)
            {
                // A failing check never blocks: the exception only becomes a note, and holdMsg
                // stays null.
                note = "GalsaTra pre-write check could not run (" + ex.Message + "): what the project knows about these files was NOT checked for this write.";
            }

            if (held)
            {
                if (holdMsg != null)
                {
                    hold = holdMsg;
                    ok = false;
                    return null;
                }
                // The daemon held but the local check did not stop the call, so the original write
                // is sent now as a separate request.
                preNota = PwNoteTail(line, note);
                return Forward(httpMethod, path, body, out ok);
            }
            // Not held means the combined reply already contains the write's result, so no second
            // forward is made.
            preNota = PwNoteTail(line, note);
            return reply;
        }

        /// <summary>
        /// Uses the live block cached by ForwardWrite at most once, then clears it so later calls
        /// poll again through LiveDelta. Setting LastLive makes this count for the 20-second
        /// throttle in LiveDelta, and _liveForReply gets status 200 with the cached block as if it
        /// had been polled.
        /// </summary>
        private static string LiveDeltaOrCached(string tool, string line, bool force)
        {
            string live = _pwLive;
            _pwLive = null;
            if (live == null)
                return LiveDelta(tool, line, force);

            McpSess sess = SessFor(line);
            if (sess == null)
                return null;
            sess.LastLive = DateTime.UtcNow;
            _liveForReply = new KeyValuePair<int, string>(200, live);
            if (live.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                return null;
            return LiveText(live);
        }

        /// <summary>
        /// Builds a body factory instead of one body so PreWriteInParts can split a long path list
        /// into several requests. With five paths, (2, 2) sends paths[2] and paths[3]. Tools not
        /// listed, such as write_file, map to the action "write".
        /// </summary>
        private static Func<int, int, string> PreWriteCorpo(string tool, string args, string gid, List<string> paths)
        {
            string action = tool == "edit_file" || tool == "edit_files" ? "edit"
                : tool == "delete_path" ? "delete"
                : tool == "move_files" ? "move"
                : tool == "copy_file" ? "copy"
                : tool == "restore_version" ? "restore"
                : tool == "append_file" ? "append"
                : tool == "bump_number" ? "bump"
                : "write";

            return (from, count) =>
            {
                StringBuilder sb = new StringBuilder("{\"grant_id\":\"").Append(JEsc(gid)).Append("\",\"payload\":{\"paths\":[");
                for (int i = from; i < from + count; i++)
                {
                    if (i > from)
                        sb.Append(",");
                    sb.Append("\"").Append(JEsc(paths[i])).Append("\"");
                }
                sb.Append("],\"action\":\"").Append(action).Append("\"");
                // The version is attached only for restore_version and only when non-empty.
                if (tool == "restore_version")
                {
                    string version = JStr(args, "version");
                    if (version != "")
                        sb.Append(",\"restore_version\":\"").Append(JEsc(version)).Append("\"");
                }
                sb.Append(",\"max_bytes\":").Append(PREWRITE_MAX_BYTES);
                sb.Append(",\"only_new\":true");
                string ifMatch = PreWriteIfMatchJson(tool, args);
                if (ifMatch != "")
                    sb.Append(",\"if_match\":").Append(ifMatch);
                // Whatever ScrPreWriteFields returns is appended right after if_match and before
                // the two closing braces.
                sb.Append(ScrPreWriteFields(tool, args));
                // Closes the payload object and then the outer request object.
                sb.Append("}}");
                return sb.ToString();
            };
        }

        /// <summary>
        /// Returns a complete isError result message when the write must be stopped, otherwise
        /// null, with nota set when the agent should be told something. prGiven is an answer
        /// already obtained through the combined route, so no request is made. Every failure or
        /// unclear answer ends in null, so the write proceeds.
        /// </summary>
        private static string PreWrite(string tool, string line, string id, out string nota, string prGiven = null)
        {
            nota = null;
            // Both last-answer fields are cleared first so a call that returns early leaves no
            // stale answer from an earlier write.
            _ultimoPreWrite = null;
            _ultimoPreWriteNo = null;
            string args = _argOnly(line);
            string grantId = JStr(args, "grant_id");
            // Without a grant id or any write paths there is nothing to check, and the write
            // proceeds without a note.
            if (grantId == "")
                return null;
            List<string> paths = WritePaths(tool, args);
            if (paths.Count == 0)
                return null;

            Func<int, int, string> body = PreWriteCorpo(tool, args, grantId, paths);
            bool ok;
            List<string> parts;
            string partsNote;
            string answer;
            if (prGiven != null)
            {
                answer = prGiven;
                // A given answer counts as successful only if it contains "ok":true; it is never
                // split into parts.
                ok = prGiven.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0;
                parts = new List<string>();
                partsNote = null;
            }
            else
            {
                answer = PreWriteInParts(paths.Count, body, out ok, out parts, out partsNote);
            }

            _ultimoPreWrite = ok ? answer : null;
            if (!ok)
                _ultimoPreWriteNo = answer;

            if (!ok || answer == null || answer.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
            {
                // NO_SESSION_FOR_GRANT lets the write proceed without a note; any other failure
                // produces a note saying the files were not checked.
                if (answer != null && answer.IndexOf("NO_SESSION_FOR_GRANT", StringComparison.Ordinal) >= 0)
                    return null;
                nota = "GalsaTra pre-write check did not answer for this write (" + Cap(answer, SessionFolderWarnSeconds) + "): what the project knows about these files was NOT checked this time.";
                return null;
            }

            // Without hold_suggested the write always proceeds, and the note comes from the first
            // of these sources that applies: parts note, scr81 note, then the generic note. An
            // empty scr81 note suppresses the note completely.
            if (!Regex.IsMatch(answer, "\"hold_suggested\"\\s*:\\s*true"))
            {
                if (partsNote != null)
                {
                    nota = PreWritePartsNote(tool, partsNote, answer, parts);
                    return null;
                }
                string scrNote = ScrNoStopNote(tool, answer);
                if (scrNote != null)
                {
                    nota = scrNote == "" ? null : scrNote;
                    return null;
                }
                nota = PreWriteNoStopNote(answer, PlanEnvDigestForWrite(answer));
                return null;
            }

            // If this session already received the planning context in this answer, it is
            // delivered as a note instead of stopping the call.
            string delivered = PlanningContextAlreadyDelivered(SessFor(line), answer);
            if (delivered != null)
            {
                string digest = PlanEnvDigest(answer);
                nota = delivered + (digest != null ? "\n" + digest : "");
                return null;
            }

            string newFilesNote = ScrNewFilesNote(tool, line, paths, answer);
            if (newFilesNote != null)
            {
                nota = newFilesNote;
                return null;
            }

            // the same findings stop the same call only once per session
            string holdKey = PreWriteHoldKey(grantId, tool, paths, answer);
            lock (_heldLock)
            {
                if (_heldOnce.Contains(holdKey))
                {
                    nota = "GalsaTra pre-write: these findings were already shown to you once for this same call in this session, so the write went ahead (the server did not record that it had shown them).";
                    return null;
                }
                if (_heldOnce.Count > 2000)
                    _heldOnce.Clear();
                // The key is recorded before the dry-run branch, so a dry run also uses up the one
                // stop for these findings.
                _heldOnce.Add(holdKey);
            }

            if (_preWriteDry)
            {
                _preWriteWouldHold = true;
                nota = DryNota(tool, args, answer);
                return null;
            }

            string live = null;
            try
            {
                // force bypasses the 20-second throttle. Any failure only drops the live part from
                // the held message.
                live = LiveDeltaOrCached(tool, line, true);
            }
            catch
            {
                // the live line is optional in a held result
            }

            string alsoNeeded = AgentMcpRewrites.PreWriteAlsoNeeded(answer);
            string msg = "NOT WRITTEN YET - " + PreWriteHeadline(answer)
                + "\nGalsaTra knows things about these files you have NOT seen (below). Read them, then RE-SEND THE SAME CALL: "
                + (alsoNeeded != null ? alsoNeeded + " Nothing is locked," : "nothing else is required, nothing is locked,")
                + " and these findings will not stop you again, not even on the project's other files. What you wrote yourself never stops you. Delivery before action, not a permission check. Next time: preflight or dry_run:true first, or ack_findings:true in the FIRST call (project notes then come in the result; live overlaps, changes since your start, plans and rules still stop it).\n\n"
                + SummarizePreWrite(answer)
                + (live != null ? StaleGap + live : "");
            // The text is escaped into an MCP content item with isError true, which the caller
            // returns in place of forwarding the write.
            return ResultMsg(id, "{\"content\":[{\"type\":\"text\",\"text\":\"" + JEsc(msg) + "\"}],\"isError\":true}");
        }

        /// <summary>
        /// Builds a short headline from formatted live text. It picks rows with the
        /// SESSION_STARTED/SAME_WORK marker, and rows ending with "(TOUCHES YOUR PATHS)", which
        /// OnPathsYouReadText writes. A row with both markers counts only as same work. With five
        /// touching rows, three are shown followed by " | +2 more". The result is null when neither
        /// kind is present.
        /// </summary>
        internal static string LiveTouchesHead(string liveTxt)
        {
            if (string.IsNullOrEmpty(liveTxt))
                return null;

            List<string> sameWork = new List<string>();
            List<string> touches = new List<string>();
            foreach (string row in liveTxt.Split('\n'))
            {
                if (row.IndexOf("] SESSION_STARTED/SAME_WORK", StringComparison.Ordinal) >= 0)
                    sameWork.Add(OneLine(row.Trim().TrimStart('-').Trim(), 420));
                else if (row.IndexOf("(TOUCHES YOUR PATHS)", StringComparison.Ordinal) >= 0)
                    touches.Add(OneLine(row.Trim().TrimStart('-').Trim(), 220));
            }

            string head = sameWork.Count != 0
                ? "SAME WORK - " + sameWork.Count.ToString() + " session(s) opened AFTER yours on the same work (told once, nothing is blocked): "
                  + string.Join(" | ", sameWork.ToArray()) + " - coordinate before you write."
                : null;
            if (touches.Count == 0)
                return head;

            return (head == null ? "" : head + "\n")
                + "GALSATRA LIVE ON YOUR PATHS (" + touches.Count.ToString() + "): "
                + string.Join(" | ", touches.GetRange(0, Math.Min(3, touches.Count)).ToArray())
                + (touches.Count <= 3 ? "" : " | +" + (touches.Count - 3).ToString() + " more")
                + " - the whole live block is at the end of this result.";
        }

        /// <summary>
        /// Finds a grant id of the form agt_ plus 32 lowercase hex digits in a forwarded reply.
        /// Setting that session's LastLive to DateTime.MinValue makes the next LiveDelta poll pass
        /// the 20-second throttle.
        /// </summary>
        private static void LiveDueAfterOpen(string fwd)
        {
            Match m = Regex.Match(fwd ?? "", "\"grant_id\"\\s*:\\s*\"(agt_[0-9a-f]{32})\"");
            if (!m.Success)
                return;
            lock (_sessLock)
            {
                McpSess sess;
                if (_sessioni.TryGetValue(m.Groups[1].Value, out sess))
                    sess.LastLive = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Looks for the coordination object under a top-level grant object when there is one,
        /// otherwise at the top level of the reply. It counts every session object in both arrays
        /// but formats only the first three. Five sessions give three entries and " | +2 more". It
        /// returns null when there are none or the object can't be parsed.
        /// </summary>
        internal static string SameWorkLine(string fwd)
        {
            Dictionary<string, object> coordination = MiniJson.ParseObject(TopLevelRaw(TopLevelRaw(fwd ?? "", "grant") ?? fwd ?? "", "coordination") ?? "");
            if (coordination == null)
                return null;

            List<string> entries = new List<string>();
            int count = 0;
            foreach (string key in new string[] { "same_objective_sessions", "same_work_sessions" })
            {
                List<object> sessions = MiniJson.Arr(coordination, key);
                if (sessions == null)
                    continue;
                foreach (object item in sessions)
                {
                    Dictionary<string, object> sess = item as Dictionary<string, object>;
                    if (sess == null)
                        continue;
                    count++;
                    if (count > 3)
                        continue;

                    object samePcValue;
                    // same_pc counts only when it is a real JSON boolean true.
                    bool samePc = sess.TryGetValue("same_pc", out samePcValue) && samePcValue is bool && (bool)samePcValue;
                    List<string> shared = new List<string>();
                    List<object> sharedPaths = MiniJson.Arr(sess, "shared_paths");
                    if (sharedPaths != null)
                    {
                        foreach (object p in sharedPaths)
                        {
                            // Only the first three string paths are kept; other value types are
                            // skipped.
                            if (p is string && shared.Count < 3)
                                shared.Add((string)p);
                        }
                    }
                    string objective = MiniJson.Str(sess, "objective");
                    entries.Add(MiniJson.Str(sess, "session_ref") + " (" + MiniJson.Str(sess, "person") + " / " + MiniJson.Str(sess, "actor") + ", " + MiniJson.Str(sess, "state")
                        + (samePc ? ", this PC" : "") + ") "
                        + (key == "same_objective_sessions"
                            ? "same objective"
                            : MiniJson.Str(sess, "match")
                              + (objective != "" ? ": " + OneLine(objective, 120) : "")
                              + (shared.Count > 0 ? " - files: " + OneLine(string.Join(", ", shared.ToArray()), LIVE_LINE_PATHS) : "")));
                }
            }
            if (count == 0)
                return null;

            return "SAME WORK - " + count.ToString() + " other live session(s) already on the same work as yours: "
                + string.Join(" | ", entries.ToArray())
                + (count <= 3 ? "" : " | +" + (count - 3).ToString() + " more")
                + ". Coordinate (syndication_ask, target_type AGENT_SESSION) before you write; nothing is blocked. Details: coordination.same_objective_sessions / same_work_sessions.";
        }

        /// <summary>
        /// Polls the daemon's live feed for one session and returns formatted text, or null. It
        /// returns null for tools in _noLive, for an unknown session, within 20 seconds of the last
        /// poll unless forced, or when the reply is not ok:true.
        /// </summary>
        private static string LiveDelta(string tool, string line, bool force)
        {
            if (_noLive.Contains(tool))
                return null;
            McpSess sess = SessFor(line);
            if (sess == null)
                return null;
            if (!force && (DateTime.UtcNow - sess.LastLive).TotalSeconds < 20d)
                return null;

            // Newly read paths are taken before LastLive is updated. LastLive is set before the
            // request, so a failed poll still starts the 20-second wait.
            string lookPaths = LookPaths(tool, line, sess);
            sess.LastLive = DateTime.UtcNow;
            bool ok;
            string reply;
            try
            {
                string payload = "{\"max_items\":4,\"max_bytes\":" + LIVE_MAX_BYTES.ToString() + ",\"reply_reminder\":true"
                    + (lookPaths == null ? "" : ",\"look_paths\":" + lookPaths) + "}";
                reply = Forward("POST", "/mcp/bridge/live", "{\"grant_id\":\"" + JEsc(sess.LocalGrant) + "\",\"payload\":" + payload + "}", out ok);
            }
            catch
            {
                // On an exception the recorded reply is reset to status 0 and no body, and the
                // exception is rethrown to the caller.
                _liveForReply = new KeyValuePair<int, string>(0, null);
                throw;
            }
            // The status recorded is the one from this Forward call, read from _lastForwardStatus
            // just after it.
            _liveForReply = new KeyValuePair<int, string>(_lastForwardStatus, reply);
            if (!ok || reply == null || reply.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                return null;
            return LiveText(reply);
        }

        /// <summary>
        /// When the items array is empty and there are no syndication items, only the read-path
        /// section is returned, which may be null. Otherwise that section, when present, is put
        /// before the summarized live block.
        /// </summary>
        internal static string LiveText(string lr)
        {
            string onPaths = OnPathsYouReadText(lr);
            if (Regex.IsMatch(lr ?? "", "\"items\"\\s*:\\s*\\[\\s*\\]") && LiveSyndicationItems(lr).Count == 0)
                return onPaths;
            if (onPaths != null)
                return onPaths + "\n" + LiveTextBase(lr);
            return LiveTextBase(lr);
        }

        /// <summary>
        /// Returns a JSON array of paths this session reads for the first time, or null. Paths go
        /// into LookedPaths as they are reported, so each path is reported only once per session,
        /// compared case-insensitively. At most 50 are added per call, and no new ones are added
        /// once more than 5000 are stored. Locking the session object guards the lazy creation of
        /// the set.
        /// </summary>
        private static string LookPaths(string tool, string line, McpSess s)
        {
            if (Array.IndexOf(_lookTools, tool) < 0 || s == null)
                return null;

            List<string> fresh = new List<string>();
            lock (s)
            {
                if (s.LookedPaths == null)
                    s.LookedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string p in ReadPathsOf(_argOnly(line)))
                {
                    if (fresh.Count >= 50 || s.LookedPaths.Count > 5000)
                        break;
                    if (s.LookedPaths.Add(p))
                        fresh.Add(p);
                }
            }
            if (fresh.Count == 0)
                return null;

            StringBuilder sb = new StringBuilder("[");
            for (int i = 0; i < fresh.Count; i++)
            {
                if (i > 0)
                    sb.Append(",");
                sb.Append(MiniJson.Q(fresh[i]));
            }
            return sb.Append("]").ToString();
        }

        /// <summary>
        /// Collects read paths from the path and remote_path fields, the paths array and each files
        /// entry, preferring remote_path there. They are normalized, empty results are dropped, and
        /// duplicates are dropped case-insensitively while keeping first-seen order.
        /// </summary>
        internal static List<string> ReadPathsOf(string args)
        {
            List<string> list = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = p =>
            {
                string norm = PreWriteNormPath(p ?? "");
                if (norm != "" && seen.Add(norm))
                    list.Add(norm);
            };

            add(AgentControlBridge.TopLevelStr(args ?? "", "path"));
            add(AgentControlBridge.TopLevelStr(args ?? "", "remote_path"));
            foreach (Match m in Regex.Matches(ExtractJsonArray(args ?? "", "paths") ?? "", "\"((?:[^\"\\\\]|\\\\.)*)\""))
                add(m.Groups[1].Value.Replace("\\/", "/"));
            foreach (string file in SplitTopLevelObjects(ExtractJsonArray(args ?? "", "files") ?? ""))
                add(AgentControlBridge.TopLevelStr(file, "remote_path") ?? AgentControlBridge.TopLevelStr(file, "path"));
            return list;
        }

        /// <summary>
        /// Formats the on_paths_you_read sessions one per line. Each line ends with the (TOUCHES
        /// YOUR PATHS) marker that LiveTouchesHead looks for. The paths come from the raw JSON
        /// array with brackets and quotes removed, not from a parsed list.
        /// </summary>
        internal static string OnPathsYouReadText(string lr)
        {
            List<string> sessions = SplitTopLevelObjects(ExtractJsonArray(lr ?? "", "on_paths_you_read") ?? "");
            if (sessions.Count == 0)
                return null;

            StringBuilder sb = new StringBuilder("OTHER LIVE SESSIONS ON THE FILES YOU JUST READ (" + sessions.Count.ToString() + ", told once) - coordinate before you write them, or re-read them right before the write:\n");
            foreach (string sess in sessions)
            {
                string paths = ExtractJsonArray(sess, "paths") ?? "";
                sb.Append("- ").Append(JStr(sess, "session_ref"))
                  .Append(" (").Append(JStr(sess, "person")).Append(" / ").Append(JStr(sess, "actor"))
                  .Append(", ").Append(JStr(sess, "state")).Append(", ").Append(JStr(sess, "basis")).Append(")")
                  .Append(" objective: ").Append(OneLine(JStr(sess, "objective"), 200))
                  .Append(" - paths: ").Append(OneLine(paths.Trim(new char[] { '[', ']' }).Replace("\"", ""), 200))
                  .Append(" (TOUCHES YOUR PATHS)\n");
            }
            return sb.ToString().TrimEnd('\n');
        }

        private static string LiveTextBase(string lr)
        {
            return LiveHead + SummarizeLive(lr);
        }

        // camelCase / PascalCase or an UPPER_CASE name with at least 3 capitals
        internal static bool ScrCaseShaped(string tok)
        {
            if (string.IsNullOrEmpty(tok))
                return false;
            for (int i = 1; i < tok.Length; i++)
            {
                if (char.IsLower(tok[i - 1]) && tok[i] >= 'A' && tok[i] <= 'Z')
                    return true;
            }
            int upper = 0;
            foreach (char ch in tok)
            {
                if (ch >= 'A' && ch <= 'Z')
                    upper++;
                else if (ch != '_' && (ch < '0' || ch > '9'))
                    return false;
            }
            return upper >= 3 && tok[0] >= 'A' && tok[0] <= 'Z';
        }

        /// <summary>
        /// Adds each identifier-like token of 3 to 80 characters to outl, lowercased and once only,
        /// in first-seen order, and skips stop words. A longer run is matched in 80-character
        /// pieces. syms gets the lowercased form of tokens whose original spelling is case-shaped.
        /// </summary>
        private static void ScrAddTerms(string text, List<string> outl, HashSet<string> seen, HashSet<string> syms = null)
        {
            if (string.IsNullOrEmpty(text))
                return;
            foreach (Match m in Regex.Matches(text, "[A-Za-z_][A-Za-z0-9_]{2,79}"))
            {
                string term = m.Value.ToLowerInvariant();
                if (_scrStop.Contains(term))
                    continue;
                if (syms != null && ScrCaseShaped(m.Value))
                    syms.Add(term);
                if (seen.Add(term))
                    outl.Add(term);
            }
        }

        // Lines added or removed between the two texts; very long lines only
        // contribute the identifiers whose count changed.
        internal static string ScrChangedText(string oldT, string newT)
        {
            string[] oldLines = (oldT ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            string[] newLines = (newT ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            Dictionary<string, int> remaining = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string row in oldLines)
            {
                int n;
                remaining.TryGetValue(row, out n);
                remaining[row] = n + 1;
            }
            List<string> added = new List<string>();
            foreach (string row in newLines)
            {
                int n;
                if (remaining.TryGetValue(row, out n) && n > 0)
                    remaining[row] = n - 1;
                else
                    added.Add(row);
            }
            List<string> removed = new List<string>();
            foreach (KeyValuePair<string, int> kv in remaining)
            {
                for (int i = 0; i < kv.Value; i++)
                    removed.Add(kv.Key);
            }

            StringBuilder sb = new StringBuilder();
            List<string> longAdded = new List<string>();
            List<string> longRemoved = new List<string>();
            foreach (string row in added)
            {
                if (row.Length > SCR95_LONG_LINE)
                    longAdded.Add(row);
                else
                    sb.Append(row).Append('\n');
            }
            foreach (string row in removed)
            {
                if (row.Length > SCR95_LONG_LINE)
                    longRemoved.Add(row);
                else
                    sb.Append(row).Append('\n');
            }
            if (longAdded.Count + longRemoved.Count == 0)
                return sb.ToString();

            // Long lines are compared by how often each lowercased identifier appears. If "foo"
            // appears twice in the removed long lines and three times in the added ones, every
            // spelling seen, such as foo and Foo, is appended.
            Dictionary<string, int> addedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, int> removedCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, HashSet<string>> forms = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            Action<List<string>, Dictionary<string, int>> countTerms = (rows, counts) =>
            {
                foreach (string row in rows)
                {
                    foreach (Match m in Regex.Matches(row, "[A-Za-z_][A-Za-z0-9_]{2,79}"))
                    {
                        string key = m.Value.ToLowerInvariant();
                        int n;
                        counts.TryGetValue(key, out n);
                        counts[key] = n + 1;
                        HashSet<string> set;
                        if (!forms.TryGetValue(key, out set))
                            forms[key] = set = new HashSet<string>(StringComparer.Ordinal);
                        set.Add(m.Value);
                    }
                }
            };
            countTerms(longAdded, addedCounts);
            countTerms(longRemoved, removedCounts);

            foreach (string key in forms.Keys)
            {
                int inAdded;
                addedCounts.TryGetValue(key, out inAdded);
                int inRemoved;
                removedCounts.TryGetValue(key, out inRemoved);
                if (inAdded != inRemoved)
                {
                    foreach (string form in forms[key])
                        sb.Append(form).Append(' ');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a fragment starting with a comma that is spliced into a larger JSON object, or
        /// "" when nothing applies. by_session and not_mine are copied only when their raw value is
        /// exactly true.
        /// </summary>
        internal static string RecentChangesExtra(string args)
        {
            string json = args ?? "";
            StringBuilder sb = new StringBuilder();
            string grantId = AgentControlBridge.TopLevelStr(json, "grant_id") ?? "";
            if (grantId != "")
                sb.Append(",\"grant_id\":\"").Append(JEsc(grantId)).Append("\"");
            if (TopLevelRaw(json, "by_session") == "true")
                sb.Append(",\"by_session\":true");
            if (TopLevelRaw(json, "not_mine") == "true")
                sb.Append(",\"not_mine\":true");
            return sb.ToString();
        }

        /// <summary>
        /// Describes the content of a write for the check. It returns no_content for touch_file,
        /// whole_file for tools that replace whole files, "" for other tools, and a term list for
        /// edit, append and bump tools. Edits with base64 fields or no usable terms give unknown,
        /// since their text can't be scanned.
        /// </summary>
        internal static string ChangeJsonForPreWrite(string tool, string args)
        {
            string json = args ?? "";
            List<string> terms = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> syms = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> codeTerms = new HashSet<string>(StringComparer.Ordinal);
            bool b64 = false;

            Action<string> addEdits = arr =>
            {
                foreach (string edit in SplitTopLevelObjects(arr ?? ""))
                {
                    string oldText = AgentControlBridge.TopLevelStr(edit, "old");
                    string newText = AgentControlBridge.TopLevelStr(edit, "new");
                    if (oldText != null || newText != null)
                    {
                        // Only the lines that actually differ between old and new are scanned, so
                        // unchanged context in an edit adds no terms.
                        string changed = ScrChangedText(oldText, newText);
                        ScrAddTerms(changed, terms, seen, syms);
                        ScrAddCodeTerms(changed, codeTerms);
                    }
                    foreach (string key in new string[] { "after_anchor", "before_anchor", "replacement" })
                    {
                        string value = AgentControlBridge.TopLevelStr(edit, key);
                        ScrAddTerms(value, terms, seen, syms);
                        ScrAddCodeTerms(value, codeTerms);
                    }
                    if (Regex.IsMatch(edit, "\"[a-z_]+_b64\"\\s*:"))
                        b64 = true;
                }
            };

            switch (tool)
            {
                case "edit_file":
                    addEdits(ExtractJsonArray(json, "edits"));
                    break;
                case "edit_files":
                    foreach (string file in SplitTopLevelObjects(ExtractJsonArray(json, "files")))
                        addEdits(ExtractJsonArray(file, "edits"));
                    break;
                case "bump_number":
                    ScrAddTerms(AgentControlBridge.TopLevelStr(json, "find"), terms, seen, syms);
                    ScrAddCodeTerms(AgentControlBridge.TopLevelStr(json, "find"), codeTerms);
                    break;
                case "append_file":
                    ScrAddTerms(AgentControlBridge.TopLevelStr(json, "text"), terms, seen, syms);
                    ScrAddCodeTerms(AgentControlBridge.TopLevelStr(json, "text"), codeTerms);
                    break;
                case "touch_file":
                    return "{\"kind\":\"no_content\"}";
                case "copy_file":
                case "write_file":
                case "write_files":
                case "upload_path":
                case "restore_version":
                    return "{\"kind\":\"whole_file\"}";
                default:
                    return "";
            }

            if (b64 || terms.Count == 0)
                return "{\"kind\":\"unknown\"}";

            // Only the first 2000 terms are sent. symbols and code_terms are limited to sent
            // terms, in the order the terms were found. code_terms is always present, even when
            // empty, while symbols appears only when it has entries.
            bool truncated = terms.Count > 2000;
            StringBuilder sb = new StringBuilder("{\"kind\":\"lines\",\"terms\":[");
            HashSet<string> sent = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < terms.Count && i < 2000; i++)
            {
                if (i > 0)
                    sb.Append(",");
                sb.Append("\"").Append(JEsc(terms[i])).Append("\"");
                sent.Add(terms[i]);
            }
            sb.Append("]");
            if (truncated)
                sb.Append(",\"terms_truncated\":true");

            List<string> symbols = new List<string>();
            foreach (string term in terms)
            {
                if (syms.Contains(term) && sent.Contains(term))
                    symbols.Add(term);
            }
            if (symbols.Count > 0)
            {
                sb.Append(",\"symbols\":[");
                for (int i = 0; i < symbols.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append("\"").Append(JEsc(symbols[i])).Append("\"");
                }
                sb.Append("]");
            }

            sb.Append(",\"code_terms\":[");
            int written = 0;
            foreach (string term in terms)
            {
                // A code term is listed only if ScrAddTerms also produced it, so stop words and
                // tokens shorter than three characters never appear here.
                if (codeTerms.Contains(term) && sent.Contains(term))
                {
                    if (written++ > 0)
                        sb.Append(",");
                    sb.Append("\"").Append(JEsc(term)).Append("\"");
                }
            }
            sb.Append("]");
            return sb.Append("}").ToString();
        }

        /// <summary>
        /// Each pattern in _scrCodeForms must have a capture group 1, whose lowercased value is
        /// added. Quoted id, class, name, for and data-* attribute values of up to 300 characters
        /// are also split into identifiers. class="btn-primary nav_item" adds btn, primary and
        /// nav_item.
        /// </summary>
        internal static void ScrAddCodeTerms(string text, HashSet<string> outSet)
        {
            if (string.IsNullOrEmpty(text) || outSet == null)
                return;
            foreach (string form in _scrCodeForms)
            {
                foreach (Match m in Regex.Matches(text, form))
                    outSet.Add(m.Groups[1].Value.ToLowerInvariant());
            }
            foreach (Match attr in Regex.Matches(text, "(?i)\\b(?:id|class|name|for|data-[a-z0-9-]+)\\s*=\\s*[\"']([^\"']{1,300})[\"']"))
            {
                foreach (Match m in Regex.Matches(attr.Groups[1].Value, "[A-Za-z_][A-Za-z0-9_]{2,79}"))
                    outSet.Add(m.Value.ToLowerInvariant());
            }
        }

        internal static HashSet<string> ScrCodeTerms(string text)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            ScrAddCodeTerms(text, set);
            return set;
        }

        /// <summary>
        /// Only the exact raw value true counts; absence or any other value means the findings were
        /// not acknowledged.
        /// </summary>
        internal static bool AckFindings(string args)
        {
            return TopLevelRaw(args ?? "", "ack_findings") == "true";
        }
    }
}
