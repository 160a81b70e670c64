/*
 * Works on the raw JSON text of tool calls and server answers, using regexes and small string
 * helpers instead of an object model. ContinueDeferredWrites repeatedly reads the time-budget
 * deferrals from a forwarded write answer, re-posts only those entries in capped parts, and folds
 * each answer back in. PlanWriteSplit decides before sending whether a batch must be split;
 * SkippedBeforeSendingText and MergeWriteParts then turn the per-part answers into one answer.
 * FileVersionSave pulls a version slice by slice through a caller-supplied fetch, rebuilds and
 * checks the bytes, and only then writes the local file. NoteBridgeDiff fills the shared
 * _bridgeMissing set under its lock, and BridgeSaysMissing reads that set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaTra
{
    // The agent's write continuation and version-save paths. It re-sends the
    // deferred files of a write call that hit the server's time budget, and
    // splits a call too big for one request into several requests, then
    // merges their answers. It saves an archived version into a local file,
    // byte-exact and sha256-checked. It also keeps the tool differences the
    // bridge reported.
    internal static partial class AgentMcpServer
    {
        /// <summary>
        /// Takes the first forwarded answer fwd. Each round it reads the deferred paths, picks the
        /// matching entries from the caller's filesArr and posts them again with the same grant_id
        /// and the ack fields appended. The loop ends when nothing is deferred, when
        /// ContinueRoundRefusal gives a reason, when a part is refused or gets no answer, when a
        /// round writes zero files, or at ContinueMaxRounds. It returns fwd unchanged when nothing
        /// was re-sent and no client stop applies. Otherwise it returns the merged answer with a
        /// continued_after_time_budget summary.
        /// </summary>
        internal static string ContinueDeferredWrites(string path, string gid, string filesArr, string ack, string fwd)
        {
            int rounds = 0;
            int filesResent = 0;
            string stopReason = null;
            string merged = fwd;
            List<string> unknownPaths = new List<string>();
            bool stoppedForClient = false;
            // Elapsed time counts from the call's own start when _callStartUtc was set, so the
            // first forward counts against the budget too. default(DateTime) means unset and falls
            // back to now.
            DateTime started = _callStartUtc == default(DateTime) ? DateTime.UtcNow : _callStartUtc;

            while (rounds < ContinueMaxRounds)
            {
                // Deferrals are read from the merged answer, not from fwd, so files that a re-sent
                // part deferred again are picked up in the next round.
                List<string> deferred = DeferredTimeBudgetPaths(merged);
                if (deferred.Count == 0)
                {
                    break;
                }
                // Asked before every round with the elapsed and remaining milliseconds. A non-null
                // text is the reason to stop.
                string refusal = ContinueRoundRefusal(_clientName, (DateTime.UtcNow - started).TotalMilliseconds, (_callDeadlineUtc - DateTime.UtcNow).TotalMilliseconds);
                if (refusal != null)
                {
                    stopReason = refusal;
                    // Only a Codex client marks the stop as client-driven. That flag alone decides
                    // whether a result with zero rounds still gets an explanatory note.
                    stoppedForClient = IsCodexClient(_clientName);
                    break;
                }
                string files = FilesForPaths(filesArr, deferred);
                // An empty array means no deferred path matched an entry of filesArr, so there is
                // nothing to send.
                if (files == "[]")
                {
                    break;
                }
                bool stop = false;
                int written = 0;
                // No too-big list is collected here (null is passed), and each part stays within
                // WritePartCap.
                foreach (string part in SplitWriteParts(files, WritePartCap, null))
                {
                    // File entries are sent exactly as the caller wrote them, so each keeps its
                    // own fields. Only the grant and ack wrapper is rebuilt for each part.
                    string body = AppendJsonFields("{\"grant_id\":\"" + JEsc(gid) + "\",\"files\":" + part + "}", ack);
                    bool forwarded;
                    string answer = Forward("POST", path, body, out forwarded);
                    // The no-answer case is checked before the plain refusal. The server may have
                    // written some or all of that part, so its paths go to unknownPaths rather
                    // than counting as simply deferred. The remaining parts of this round are not
                    // sent.
                    if (TopLevelOk(answer) != true && IsNoAnswer(answer))
                    {
                        foreach (string item in SplitTopLevelObjects(part))
                        {
                            string itemPath = AgentControlBridge.TopLevelStr(item, "path") ?? "";
                            if (itemPath != "")
                            {
                                unknownPaths.Add(itemPath);
                            }
                        }
                        stopReason = "a re-sent request got no answer (" + Cap(answer, 200) + ")";
                        stop = true;
                        break;
                    }
                    // A refusal stops the round. Parts already merged keep their results.
                    if (TopLevelOk(answer) != true)
                    {
                        stopReason = "a re-sent request was refused (" + Cap(answer, 200) + ")";
                        stop = true;
                        break;
                    }
                    // The written count is read with a regex rather than parsed. A missing or
                    // unparsable value adds nothing, which can trigger the no-progress stop below.
                    Match writtenMatch = Regex.Match(answer, "\"written\"\\s*:\\s*(\\d+)");
                    int writtenNow;
                    if (writtenMatch.Success && int.TryParse(writtenMatch.Groups[1].Value, out writtenNow))
                    {
                        written += writtenNow;
                    }
                    // Counts entries that were sent, not entries the server wrote.
                    filesResent += SplitTopLevelObjects(part).Count;
                    // Only answered, ok parts are merged, so the next round reads its deferrals
                    // from the combined answer.
                    merged = MergeContinuedWrite(merged, answer);
                }
                // A round counts even when it stopped partway. A first part that failed still
                // gives rounds == 1 and the full note.
                rounds++;
                if (stop)
                {
                    break;
                }
                // A round that wrote nothing would only re-send the same deferrals until
                // ContinueMaxRounds, so the loop stops here.
                if (written == 0)
                {
                    stopReason = "a re-sent request wrote nothing (no progress)";
                    break;
                }
            }

            // Zero rounds with no unknown paths means nothing was sent. Either nothing was
            // deferred, no entry matched, or ContinueRoundRefusal stopped before the first round.
            if (rounds == 0 && unknownPaths.Count == 0)
            {
                if (!stoppedForClient)
                {
                    return fwd;
                }
                // Counted from fwd because nothing was merged.
                int leftDeferred = DeferredTimeBudgetPaths(fwd).Count;
                string earlyNote = "The request reached only part of the files in its ~24 s (the GalsaTra hosting stops a request before IIS's ~30 s). " + leftDeferred + " file(s) are NOT written (deferred, in retry_paths) and GalsaTra did NOT re-send them by itself because " + stopReason + ". Send ONLY those again (same if_match), in a new call.";
                return WithTopField(fwd, "continued_after_time_budget", "{\"requests\":0,\"files_resent\":0,\"still_deferred\":" + leftDeferred + ",\"stopped_for_client_timeout\":true,\"note\":" + MiniJson.Q(earlyNote) + "}");
            }

            if (TopLevelOk(merged) == true)
            {
                // _lastForwardStatus is set to 200 only when the merged answer says ok:true.
                // Otherwise it stays as the last Forward left it.
                _lastForwardStatus = 200;
            }
            int stillDeferred = DeferredTimeBudgetPaths(merged).Count;
            // Both sides go through NormWp and are compared ordinally, so a path with an unknown
            // outcome is not also counted as plainly not written.
            HashSet<string> unknownSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (string unknownPath in unknownPaths)
            {
                unknownSet.Add(NormWp(unknownPath));
            }
            // Unanswered parts were never merged, so their paths stay deferred in merged. Example:
            // 5 paths still deferred, 2 of them unknown, gives notWritten = 3.
            int notWritten = 0;
            foreach (string deferredPath in DeferredTimeBudgetPaths(merged))
            {
                if (!unknownSet.Contains(NormWp(deferredPath)))
                {
                    notWritten++;
                }
            }

            string note = "The first request reached only part of the files in its ~24 s (the GalsaTra hosting stops a request before IIS's ~30 s), so GalsaTra re-sent by itself, in " + rounds + " more request(s), the " + filesResent + " file(s) it had not reached (each with its own if_match, exactly as you sent them). ";
            if (stillDeferred == 0)
            {
                note += "Every deferred file was then reached: results[] is the whole outcome.";
            }
            else
            {
                // Unknown outcomes come first in the note because those files must be checked
                // before they are sent again.
                if (unknownPaths.Count > 0)
                {
                    note = note + unknownPaths.Count + " file(s) have an UNKNOWN OUTCOME (outcome_unknown_paths): their re-sent request got no answer, so it may have written them, or some of them. Do NOT send them again blindly: check them first with stat_many want_sha256 (the sha256 of the content you meant to write) and send again ONLY those that do not match. ";
                }
                if (notWritten > 0)
                {
                    // The stop reason is added only when there are no unknown paths. In that case
                    // the missing answer is the reason and has already been described.
                    note = note + notWritten + " file(s) are STILL not written (deferred, in retry_paths)" + (stopReason != null && unknownPaths.Count == 0 ? " because " + stopReason : "") + ": send ONLY those again.";
                }
                else if (unknownPaths.Count == 0 && stopReason != null)
                {
                    note = note + "Stopped because " + stopReason + ".";
                }
            }

            // Built by hand as a JSON array of quoted paths. It is added to the summary only when
            // it is not empty.
            StringBuilder unknownJson = new StringBuilder("[");
            for (int index = 0; index < unknownPaths.Count; index++)
            {
                if (index > 0)
                {
                    unknownJson.Append(",");
                }
                unknownJson.Append(MiniJson.Q(unknownPaths[index]));
            }
            // Every field of the merged answer is kept. WithTopField only places
            // continued_after_time_budget at its top level.
            return WithTopField(merged, "continued_after_time_budget", "{\"requests\":" + rounds + ",\"files_resent\":" + filesResent + ",\"still_deferred\":" + stillDeferred
                + (unknownPaths.Count > 0 ? ",\"outcome_unknown\":" + unknownPaths.Count + ",\"outcome_unknown_paths\":" + unknownJson.Append("]").ToString() : "")
                + (stoppedForClient ? ",\"stopped_for_client_timeout\":true" : "")
                + ",\"note\":" + MiniJson.Q(note) + "}");
        }

        /// <summary>
        /// Returns text only when nothing at all can be sent. Otherwise it returns null and fills
        /// parts and skipped only when a split is really needed; both stay null for a call that
        /// goes as one request. Each skipped entry is a pair of path and encoded size as text, the
        /// shape SkippedBeforeSendingText and MergeWriteParts read.
        /// </summary>
        internal static string PlanWriteSplit(string filesArr, out List<string> parts, out List<string[]> skipped)
        {
            parts = null;
            skipped = null;
            // Quick upper estimate of three times the array length plus two, checked without
            // scanning the entries. Example: a 1000-character array estimates 3002; if that is at
            // or under WritePartCap, no split happens. An empty or null array also needs no split.
            if (string.IsNullOrEmpty(filesArr) || filesArr.Length * 3L + 2L <= WritePartCap)
            {
                return null;
            }
            List<string[]> tooBig = new List<string[]>();
            List<string> planned = SplitWriteParts(filesArr, WritePartCap, tooBig);
            // Every entry was too big for one part, so the text names them all and the caller
            // sends nothing.
            if (planned.Count == 0)
            {
                return SkippedBeforeSendingText(tooBig, false) + " NOTHING was sent.";
            }
            // One part with nothing skipped means the estimate was pessimistic and the call still
            // fits in one request.
            if (planned.Count == 1 && tooBig.Count == 0)
            {
                return null;
            }
            parts = planned;
            skipped = tooBig;
            return null;
        }

        /// <summary>
        /// Reads skipped as pairs of path and encoded byte count. Returns null for a null or empty
        /// list. The wording switches between singular and plural on the count.
        /// </summary>
        internal static string SkippedBeforeSendingText(List<string[]> skipped, bool othersSent)
        {
            if (skipped == null || skipped.Count == 0)
            {
                return null;
            }
            StringBuilder text = new StringBuilder("SKIPPED, NOT SENT - " + skipped.Count + (skipped.Count == 1 ? " file is" : " files are") + " too big for one request to the GalsaTra server, so nothing was written for ");
            text.Append(skipped.Count == 1 ? "it" : "them").Append(": ");
            for (int index = 0; index < skipped.Count; index++)
            {
                long encodedBytes;
                // An unparsable size leaves 0 and shows as 0.0 MB instead of throwing.
                long.TryParse(skipped[index][1], out encodedBytes);
                if (index > 0)
                {
                    text.Append(", ");
                }
                // Dividing by 1048576 gives MiB with one decimal in invariant culture. Example:
                // 26214400 bytes shows as 25.0 MB.
                text.Append(skipped[index][0]).Append(" (").Append((encodedBytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture)).Append(" MB once encoded)");
            }
            text.Append(". The GalsaTra server refuses a request body over 32 MB, and the file travels base64-encoded (a third bigger): about 23.9 MB of file is the most one request carries."
                + (othersSent ? " The other files of the call were sent (see below)." : "")
                + " Split or compress such a file, or ask a person to upload it directly.");
            return text.ToString();
        }

        /// <summary>
        /// answers[i] is the answer to part i, and partFiles[i] is how many entries that part
        /// carried. ok is true when at least one part succeeded. complete turns false as soon as
        /// any part failed, any answer reports complete:false or aborted:true, or any file was
        /// skipped or not sent. The results of all ok parts are concatenated in part order.
        /// </summary>
        internal static string MergeWriteParts(List<string> answers, List<int> partFiles, List<string[]> skipped, List<string> notSent)
        {
            int written = 0;
            int total = 0;
            int okParts = 0;
            bool complete = true;
            StringBuilder results = new StringBuilder("[");
            int resultCount = 0;
            StringBuilder failedParts = new StringBuilder("[");
            int failedCount = 0;

            for (int index = 0; index < answers.Count; index++)
            {
                // A null answer is treated as empty text, so it counts as a failed part.
                string answer = answers[index] ?? "";
                // A part without a matching count adds zero to total.
                total += index < partFiles.Count ? partFiles[index] : 0;
                if (TopLevelOk(answer) != true)
                {
                    complete = false;
                    // Post-increment: a comma goes before every failure after the first.
                    if (failedCount++ > 0)
                    {
                        failedParts.Append(",");
                    }
                    // The failed answer is cut to 1500 characters before quoting, so one large
                    // error page cannot swell the merged answer.
                    failedParts.Append("{\"part\":").Append(index + 1).Append(",\"answer\":").Append(MiniJson.Q(answer.Length > 1500 ? answer.Substring(0, 1500) : answer)).Append("}");
                }
                else
                {
                    okParts++;
                    Match writtenMatch = Regex.Match(answer, "\"written\"\\s*:\\s*(\\d+)");
                    int writtenNow;
                    if (writtenMatch.Success && int.TryParse(writtenMatch.Groups[1].Value, out writtenNow))
                    {
                        written += writtenNow;
                    }
                    // Detected with regexes over the raw answer text, allowing whitespace around
                    // the colon.
                    if (Regex.IsMatch(answer, "\"complete\"\\s*:\\s*false") || Regex.IsMatch(answer, "\"aborted\"\\s*:\\s*true"))
                    {
                        complete = false;
                    }
                    // Result objects are copied verbatim into one results array.
                    foreach (string result in SplitTopLevelObjects(ExtractJsonArray(answer, "results")))
                    {
                        if (resultCount++ > 0)
                        {
                            results.Append(",");
                        }
                        results.Append(result);
                    }
                }
            }

            int skippedCount = skipped != null ? skipped.Count : 0;
            int notSentCount = notSent != null ? notSent.Count : 0;
            // Skipped and not-sent files still count toward total. Example: parts of 10 and 8
            // files, 1 skipped and 4 not sent give total 23.
            total += skippedCount + notSentCount;
            if (skippedCount > 0 || notSentCount > 0)
            {
                complete = false;
            }

            StringBuilder json = new StringBuilder();
            // split_into_requests counts the not-sent files as one more request, while split_note
            // names only the requests that were actually sent.
            json.Append("{\"ok\":").Append(okParts > 0 ? "true" : "false")
                .Append(",\"data\":{\"written\":").Append(written)
                .Append(",\"total\":").Append(total)
                .Append(",\"complete\":").Append(complete ? "true" : "false")
                .Append(",\"split_into_requests\":").Append(answers.Count + (notSentCount > 0 ? 1 : 0))
                .Append(",\"split_note\":").Append(MiniJson.Q("This call was larger than one request to the GalsaTra server can carry (32 MB), so GalsaTra sent it as " + answers.Count + " request(s) in a row, each with its own login; results[] holds every file that was sent."));
            if (skippedCount > 0)
            {
                json.Append(",\"skipped_before_sending\":[");
                for (int index = 0; index < skippedCount; index++)
                {
                    if (index > 0)
                    {
                        json.Append(",");
                    }
                    json.Append("{\"path\":").Append(MiniJson.Q(skipped[index][0])).Append(",\"encoded_bytes\":").Append(skipped[index][1]).Append(",\"reason\":\"too big for one request (32 MB once base64-encoded): not sent, nothing written\"}");
                }
                json.Append("]");
            }
            if (notSentCount > 0)
            {
                json.Append(",\"not_sent\":[");
                for (int index = 0; index < notSentCount; index++)
                {
                    if (index > 0)
                    {
                        json.Append(",");
                    }
                    json.Append(MiniJson.Q(notSent[index]));
                }
                json.Append("],\"not_sent_note\":").Append(MiniJson.Q("An earlier request of this call was refused or got no answer, so GalsaTra stopped there: these files were NOT sent and nothing was written for them. Fix the reason in failed_parts, then send ONLY these again."));
            }
            if (failedCount > 0)
            {
                json.Append(",\"failed_parts\":").Append(failedParts.Append("]").ToString());
            }
            json.Append(",\"results\":").Append(results.Append("]").ToString()).Append("}}");
            return json.ToString();
        }

        /// <summary>
        /// Rebuilds the exact bytes of one slice answer, or returns null with why set. It refuses
        /// when any line was truncated. Otherwise content_b64 is decoded as is and wins over
        /// content. Untranscoded content becomes UTF-8 without a BOM. windows-1252 is encoded back
        /// with exception fallbacks, so a character without an exact mapping fails instead of
        /// turning into '?'. Any other transcoding is refused.
        /// </summary>
        internal static byte[] VersionSliceBytes(Dictionary<string, object> d, out string why)
        {
            why = null;
            if (d == null)
            {
                why = "unreadable answer";
                return null;
            }
            // Truncated lines have lost data, so none of the paths below could rebuild them.
            if (MiniJson.Num(d, "lines_truncated", 0L) > 0L)
            {
                why = "the server cut at least one line over 20000 characters in this version (lines_truncated), so its exact bytes cannot be rebuilt from the answer";
                return null;
            }
            string base64 = MiniJson.Str(d, "content_b64");
            if (base64 != "")
            {
                try
                {
                    return Convert.FromBase64String(base64);
                }
                catch
                {
                    why = "content_b64 is not valid base64";
                    return null;
                }
            }
            string content = MiniJson.Str(d, "content");
            string transcoded = MiniJson.Str(d, "transcoded");
            if (transcoded == "")
            {
                // UTF8Encoding(false) adds no BOM, so the slice is the content's UTF-8 bytes
                // alone.
                return new UTF8Encoding(false).GetBytes(content);
            }
            if (transcoded != "windows-1252")
            {
                why = "the server converted this version from " + transcoded + ", which GalsaTra cannot convert back exactly";
                return null;
            }
            try
            {
                // Called before GetEncoding(1252), which on .NET needs a registered code-pages
                // provider.
                AppRuntime.EnsureCodePages();
                return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback).GetBytes(content);
            }
            catch
            {
                why = "the server converted this version from windows-1252 and some of its characters cannot be converted back exactly";
                return null;
            }
        }

        /// <summary>
        /// True only for a boxed bool true. A null dictionary, a missing key or a string "true" all
        /// give false.
        /// </summary>
        internal static bool VersionFlag(Dictionary<string, object> d, string k)
        {
            object value;
            return d != null && d.TryGetValue(k, out value) && value is bool && (bool)value;
        }

        /// <summary>
        /// Returns the bytes exactly as delivered, without the truncation and transcoding checks of
        /// VersionSliceBytes. content_b64 is used first, then content as UTF-8. Returns null when
        /// neither decodes. FileVersionSave hashes these bytes against a redacted slice's
        /// sha256_delivered.
        /// </summary>
        internal static byte[] VersionDeliveredBytes(Dictionary<string, object> d)
        {
            if (d == null)
            {
                return null;
            }
            string base64 = MiniJson.Str(d, "content_b64");
            if (base64 != "")
            {
                try
                {
                    return Convert.FromBase64String(base64);
                }
                catch
                {
                    return null;
                }
            }
            object content;
            // content must be a string. A missing key or any other type gives null rather than
            // empty bytes.
            if (!d.TryGetValue("content", out content) || !(content is string))
            {
                return null;
            }
            return new UTF8Encoding(false).GetBytes((string)content);
        }

        /// <summary>
        /// Same as the full overload with allowRedacted false, so a redacted version is refused.
        /// </summary>
        internal static string FileVersionSave(Func<int, int, KeyValuePair<bool, string>> fetch, string remotePath, string version, string localAbs, string grantId, out bool okOut)
        {
            return FileVersionSave(fetch, remotePath, version, localAbs, grantId, false, out okOut);
        }

        /// <summary>
        /// fetch(fromLine, end) returns success and answer text. It is called with 0 as the end for
        /// a normal slice, and with an explicit end line when the server reported the content as
        /// omitted. Slices are read until has_more_after is false, joined with '\n', checked, and
        /// then written to localAbs in a single WriteAllBytes. Every failure before that write
        /// returns an AttachmentFail and leaves the disk untouched. okOut becomes true only after
        /// the write and the reply are done.
        /// </summary>
        internal static string FileVersionSave(Func<int, int, KeyValuePair<bool, string>> fetch, string remotePath, string version, string localAbs, string grantId, bool allowRedacted, out bool okOut)
        {
            const int maxSlices = 64;
            okOut = false;
            List<byte[]> slices = new List<byte[]>();
            string storedSha = "";
            string keptUtc = "";
            string replacedBy = "";
            // -1 means the server gave no size, which skips the size check further down.
            long totalSize = -1L;
            int fromLine = 1;
            int rounds = 0;
            int redactedSlices = 0;
            long redactedCount = 0L;
            // keyedSha and keyVersion hold the server's keyed fingerprint, taken from the first
            // slice that carries one.
            string keyedSha = "";
            long keyVersion = -1L;
            bool storedRedacted = false;

            while (true)
            {
                // At most 64 fetch rounds. The 65th fails with nothing written.
                if (++rounds > maxSlices)
                {
                    return AttachmentFail("ERR_VERSION_TOO_LARGE_TO_SAVE", "this version needs more than " + maxSlices + " slices of the server's per-answer cap: NOTHING was written locally. Read it in line ranges with start_line/end_line instead.");
                }
                KeyValuePair<bool, string> reply = fetch(fromLine, 0);
                string replyText = reply.Value ?? "";
                // The ok test is a plain ordinal substring search for "ok":true with no space
                // after the colon.
                if (!reply.Key || replyText.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    // A failure on the first slice returns the server's answer unchanged. A later
                    // failure is wrapped, because earlier slices were already read and are now
                    // dropped.
                    if (slices.Count == 0)
                    {
                        return replyText;
                    }
                    return AttachmentFail("ERR_VERSION_SAVE_INTERRUPTED", "a later slice of the version (from line " + fromLine + ") could not be read: NOTHING was written locally. Repeat the call. Server answer: " + Cap(replyText, ONE_LINE_TEXT));
                }
                Dictionary<string, object> parsed = MiniJson.ParseObject(replyText);
                // Fields may sit under data or at the top level. The top object is used when data
                // is absent.
                Dictionary<string, object> data = MiniJson.Obj(parsed, "data") ?? parsed;
                if (data == null)
                {
                    return AttachmentFail("ERR_VERSION_SAVE_INTERRUPTED", "the server's answer could not be read: NOTHING was written locally.");
                }
                // sha256, total_size, kept_utc and replaced_by come from the first answer.
                // storedSha doubles as the first-time flag, so an answer without sha256 makes
                // these fields be read again next round.
                if (storedSha == "")
                {
                    storedSha = MiniJson.Str(data, "sha256").ToLowerInvariant();
                    totalSize = MiniJson.Num(data, "total_size", -1L);
                    keptUtc = MiniJson.Str(data, "kept_utc");
                    replacedBy = MiniJson.Str(data, "replaced_by");
                }

                // When the server omits content as too large, note_omitted must name a range that
                // starts at fromLine. That range is then fetched explicitly and must come back
                // with content. Example: fromLine 1 and a named range of 1 to 4000 gives fetch(1,
                // 4000).
                if (VersionFlag(data, "content_omitted"))
                {
                    Match fit = _vrFit.Match(MiniJson.Str(data, "note_omitted"));
                    int fitFrom, fitTo;
                    // fitTo < fromLine also rejects a range that would not move forward.
                    if (!fit.Success || !int.TryParse(fit.Groups[1].Value, out fitFrom) || !int.TryParse(fit.Groups[2].Value, out fitTo) || fitFrom != fromLine || fitTo < fromLine)
                    {
                        return AttachmentFail("ERR_VERSION_TOO_LARGE_TO_SAVE", "the server did not say which slice of this version fits in one answer (" + Cap(MiniJson.Str(data, "note_omitted"), 300) + "): NOTHING was written locally. Read it with start_line/end_line instead.");
                    }
                    KeyValuePair<bool, string> fitReply = fetch(fromLine, fitTo);
                    string fitText = fitReply.Value ?? "";
                    if (!fitReply.Key || fitText.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                    {
                        return AttachmentFail("ERR_VERSION_SAVE_INTERRUPTED", "a slice of the version (lines " + fromLine + "-" + fitTo + ") could not be read: NOTHING was written locally. Server answer: " + Cap(fitText, ONE_LINE_TEXT));
                    }
                    Dictionary<string, object> fitParsed = MiniJson.ParseObject(fitText);
                    data = MiniJson.Obj(fitParsed, "data") ?? fitParsed;
                    if (data == null || VersionFlag(data, "content_omitted"))
                    {
                        return AttachmentFail("ERR_VERSION_TOO_LARGE_TO_SAVE", "even the slice the server proposed did not fit in one answer: NOTHING was written locally.");
                    }
                }

                // Sticky: once any slice says stored_redacted, the reply reports it.
                if (VersionFlag(data, "stored_redacted"))
                {
                    storedRedacted = true;
                }
                long redactedHere = MiniJson.Num(data, "content_redacted", 0L);
                // A slice counts as redacted when it is flagged or when content_redacted is above
                // zero.
                if (VersionFlag(data, "redacted") || redactedHere > 0L)
                {
                    if (!allowRedacted)
                    {
                        return AttachmentFail("ERR_VERSION_NOT_EXACT", "this stored version holds secret values, so the server hands it back REDACTED (secret values replaced by __GALSATRA_SECRET_ placeholders"
                            + (redactedHere > 0L ? ", " + redactedHere + " in the slice from line " + fromLine : "")
                            + "): rebuilt from that answer it can never be byte-exact, so NOTHING was written locally. For the exact content put it back with restore_version (the server writes the real values back), or read it as text with file_versions version; or pass allow_redacted:true to save the REDACTED copy anyway (placeholders instead of the secret values; the answer then says redacted:true, and its sha256_delivered is the hash of the copy, never the version's).");
                    }
                    // With allowRedacted, each redacted slice must carry a 64-character
                    // sha256_delivered that equals the SHA-256 of its delivered bytes. The
                    // whole-file hash check below is skipped for redacted copies, so this
                    // per-slice check is their only integrity test.
                    string deliveredSha = MiniJson.Str(data, "sha256_delivered").Trim().ToLowerInvariant();
                    byte[] deliveredBytes = VersionDeliveredBytes(data);
                    if (deliveredSha.Length != 64 || deliveredBytes == null || Sha256Hex(deliveredBytes) != deliveredSha)
                    {
                        return AttachmentFail("ERR_VERSION_NOT_EXACT", "a redacted slice of this version (from line " + fromLine + ") came "
                            + (deliveredSha.Length != 64 ? "without the sha256_delivered of its bytes" : "with bytes that do not match its sha256_delivered")
                            + ", so its integrity cannot be checked: NOTHING was written locally. Repeat the call, or read it as text with file_versions version.");
                    }
                    redactedSlices++;
                    // A flagged slice with no count still adds one, so content_redacted is never
                    // below redacted_slices.
                    redactedCount += Math.Max(1L, redactedHere);
                }

                // Only the first keyed sha256 is kept. It is recognised by sha256_keyed or by an
                // hmac-sha256 fingerprint, and it must be 64 characters long.
                if (keyedSha == "")
                {
                    string sliceSha = MiniJson.Str(data, "sha256").Trim().ToLowerInvariant();
                    Dictionary<string, object> fingerprint = MiniJson.Obj(data, "fingerprint");
                    if ((VersionFlag(data, "sha256_keyed") || fingerprint != null && MiniJson.Str(fingerprint, "alg") == "hmac-sha256") && sliceSha.Length == 64)
                    {
                        keyedSha = sliceSha;
                        keyVersion = fingerprint != null ? MiniJson.Num(fingerprint, "key_version", -1L) : -1L;
                        // A missing or negative key_version is reported as 1.
                        if (keyVersion < 0L)
                        {
                            keyVersion = 1L;
                        }
                    }
                }

                string why;
                byte[] sliceBytes = VersionSliceBytes(data, out why);
                if (sliceBytes == null)
                {
                    return AttachmentFail("ERR_VERSION_NOT_EXACT", why + ": NOTHING was written locally (a copy that is not byte-exact would mislead a later compare or upload). Read it with file_versions version (text) instead.");
                }
                slices.Add(sliceBytes);
                // has_more_after false ends the loop even when end_line is missing.
                bool hasMore = VersionFlag(data, "has_more_after");
                long endLine = MiniJson.Num(data, "end_line", -1L);
                if (!hasMore)
                {
                    break;
                }
                // Stops a server that keeps returning the same range from looping until the slice
                // cap.
                if (endLine < fromLine)
                {
                    return AttachmentFail("ERR_VERSION_SAVE_INTERRUPTED", "the server's slice did not advance (end_line " + endLine + "): NOTHING was written locally.");
                }
                fromLine = (int)endLine + 1;
            }

            // One '\n' goes between each pair of slices and none after the last. Any mismatch with
            // the stored version is caught by the sha256 check below.
            MemoryStream rebuilt = new MemoryStream();
            for (int index = 0; index < slices.Count; index++)
            {
                if (index > 0)
                {
                    rebuilt.WriteByte((byte)'\n');
                }
                rebuilt.Write(slices[index], 0, slices[index].Length);
            }
            byte[] bytes = rebuilt.ToArray();
            string sha = Sha256Hex(bytes);
            bool redacted = redactedSlices > 0;
            if (!redacted)
            {
                // A plain copy must match the first slice's sha256 and, when given, total_size. A
                // missing sha256 also fails, so an unchecked copy is never written.
                if (storedSha == "" || sha != storedSha || totalSize >= 0L && totalSize != bytes.Length)
                {
                    return AttachmentFail("ERR_VERSION_NOT_EXACT", "the bytes rebuilt from the server's answer (" + bytes.Length + " bytes, sha256 " + sha.Substring(0, 12) + ") are not the stored version (" + totalSize + " bytes, sha256 " + (storedSha.Length >= 12 ? storedSha.Substring(0, 12) : storedSha) + "): NOTHING was written locally. Read it with file_versions version (text) instead.");
                }
            }

            try
            {
                // SostituzioneLocale is called with the new bytes before the write. A non-null
                // result is read as the previous sha256 and size, separated by '|'.
                string previous = SostituzioneLocale(localAbs, bytes);
                // WriteAllBytes creates the file or overwrites any existing one at localAbs.
                File.WriteAllBytes(localAbs, bytes);
                if (redacted)
                {
                    // The redacted reply gives the keyed fingerprint as sha256 only when the
                    // server sent one, and never a plain hash of the original. The plain hash it
                    // carries is of the delivered copy, under sha256_delivered.
                    StringBuilder redactedJson = new StringBuilder("{\"ok\":true,\"op\":\"VERSION_SAVED\"");
                    redactedJson.Append(",\"path\":").Append(MiniJson.Q(remotePath)).Append(",\"version\":").Append(MiniJson.Q(version));
                    redactedJson.Append(",\"redacted\":true,\"content_redacted\":").Append(redactedCount).Append(",\"redacted_slices\":").Append(redactedSlices);
                    if (storedRedacted)
                    {
                        redactedJson.Append(",\"stored_redacted\":true");
                    }
                    if (totalSize >= 0L)
                    {
                        redactedJson.Append(",\"size\":").Append(totalSize);
                    }
                    if (keyedSha != "")
                    {
                        redactedJson.Append(",\"sha256\":").Append(MiniJson.Q(keyedSha)).Append(",\"sha256_keyed\":true");
                        redactedJson.Append(",\"fingerprint\":{\"alg\":").Append(MiniJson.Q("hmac-sha256")).Append(",\"scope\":").Append(MiniJson.Q("original")).Append(",\"key_version\":").Append(keyVersion).Append("}");
                    }
                    else
                    {
                        redactedJson.Append(",\"sha256_omitted\":").Append(MiniJson.Q("the server did not give a keyed fingerprint of this version, so no hash of the original is repeated here (a plain SHA-256 of content with secrets is never shown)"));
                    }
                    redactedJson.Append(",\"size_delivered\":").Append(bytes.Length).Append(",\"sha256_delivered\":").Append(MiniJson.Q(sha));
                    redactedJson.Append(",\"fingerprint_delivered\":{\"alg\":\"sha256\",\"scope\":\"redacted\"}");
                    if (keptUtc != "")
                    {
                        redactedJson.Append(",\"kept_utc\":").Append(MiniJson.Q(keptUtc));
                    }
                    if (replacedBy != "")
                    {
                        redactedJson.Append(",\"replaced_by\":").Append(MiniJson.Q(replacedBy));
                    }
                    redactedJson.Append(",\"slices\":").Append(slices.Count);
                    if (previous != null)
                    {
                        string[] previousParts = previous.Split('|', StringSplitOptions.None);
                        redactedJson.Append(",\"replaced_local\":{\"previous_sha256\":\"").Append(previousParts[0]).Append("\",\"previous_size\":").Append(previousParts[1]).Append("}");
                    }
                    redactedJson.Append(",\"note\":").Append(MiniJson.Q("REDACTED COPY (allow_redacted): this stored version holds secret values, so the file on disk has each of them replaced by its __GALSATRA_SECRET_ placeholder (content_redacted = how many) and is NOT byte-exact. sha256_delivered (fingerprint_delivered, scope redacted) is the plain SHA-256 of the file on disk; sha256 (fingerprint, scope original) is the keyed fingerprint of the stored version as the server identifies it, and a hash you compute on this copy will never equal it. Placeholders are the same for the same value in read_file and download_path, so this copy compares fine with other redacted copies. Its content did not enter your context and nothing was put live: for the exact content use restore_version."));
                    redactedJson.Append("}");
                    okOut = true;
                    // The finished JSON goes through SavedToFirst with localAbs and grantId under
                    // the name saved_to.
                    return SavedToFirst(redactedJson.ToString(), localAbs, grantId, "saved_to");
                }

                // size and sha256 here describe the written bytes, which equal the stored version
                // after the check above.
                StringBuilder json = new StringBuilder("{\"ok\":true,\"op\":\"VERSION_SAVED\"");
                json.Append(",\"path\":").Append(MiniJson.Q(remotePath)).Append(",\"version\":").Append(MiniJson.Q(version));
                json.Append(",\"size\":").Append(bytes.Length).Append(",\"sha256\":").Append(MiniJson.Q(sha));
                if (keptUtc != "")
                {
                    json.Append(",\"kept_utc\":").Append(MiniJson.Q(keptUtc));
                }
                if (replacedBy != "")
                {
                    json.Append(",\"replaced_by\":").Append(MiniJson.Q(replacedBy));
                }
                json.Append(",\"slices\":").Append(slices.Count);
                if (storedRedacted)
                {
                    json.Append(",\"stored_redacted\":true");
                }
                if (previous != null)
                {
                    string[] previousParts = previous.Split('|', StringSplitOptions.None);
                    json.Append(",\"replaced_local\":{\"previous_sha256\":\"").Append(previousParts[0]).Append("\",\"previous_size\":").Append(previousParts[1]).Append("}");
                }
                json.Append(",\"note\":").Append(MiniJson.Q("The stored version is on disk, byte-exact (sha256 checked); its content did not enter your context. Nothing was put live: to put it back use restore_version."
                    + (storedRedacted ? " stored_redacted: GalsaTra kept this version with its secret values as placeholders, so the exact copy you have holds the placeholders; restore_version writes the real values back." : "")));
                json.Append("}");
                okOut = true;
                return SavedToFirst(json.ToString(), localAbs, grantId, "saved_to");
            }
            catch (Exception ex)
            {
                // Any exception during the write or the reply deletes localAbs, so a partly
                // written file is not left behind. A failed delete is ignored.
                try
                {
                    File.Delete(localAbs);
                }
                catch
                {
                }
                return AttachmentFail("ERR_LOCAL_WRITE_FAILED", "the version was read but could not be written to " + localAbs + ": " + ex.Message);
            }
        }

        /// <summary>
        /// True only when the text holds an empty missing_tools array, an empty missing_params
        /// object and an empty missing_enum_values object, each written with backslash-escaped
        /// quotes as JSON nested inside a JSON string. A null rpc gives false.
        /// </summary>
        internal static bool NoToolMissing(string rpc)
        {
            string text = rpc ?? "";
            return Regex.IsMatch(text, "\\\\\"missing_tools\\\\\":\\[\\]")
                && Regex.IsMatch(text, "\\\\\"missing_params\\\\\":\\{\\}")
                && Regex.IsMatch(text, "\\\\\"missing_enum_values\\\\\":\\{\\}");
        }

        /// <summary>
        /// Returns null unless installed is newer than running. When a reconnect would start the
        /// running version again, the line says a reconnect will not help. Otherwise it falls back
        /// to the two-argument message.
        /// </summary>
        internal static string StaleToolsOneLine(string running, string installed, string reconnectVer)
        {
            if (!IsNewerVersion(installed, running))
            {
                return null;
            }
            if (ReconnectGivesSame(reconnectVer, running))
            {
                return "STALE TOOLS (nothing missing): your GalsaTra tools are from " + running + ", " + installed + " is installed; no tool is missing from your list. GalsaTra has not yet been able to prepare the MCP program of " + installed + " (it tries again by itself), so a reconnect would start " + reconnectVer + " again: nothing to do.";
            }
            return StaleToolsOneLine(running, installed);
        }

        /// <summary>
        /// The plain stale-tools line, with no reconnect check. Returns null unless installed is
        /// newer than running.
        /// </summary>
        internal static string StaleToolsOneLine(string running, string installed)
        {
            if (!IsNewerVersion(installed, running))
            {
                return null;
            }
            return "STALE TOOLS (nothing missing): your GalsaTra tools are from " + running + ", " + installed + " is installed; no tool is missing from your list. Nothing to do, you can keep working; when convenient the user can reconnect GalsaTra for the newer descriptions. (Said once in this conversation.)";
        }

        /// <summary>
        /// Clears the shared set and the known flag together, under the same lock the readers take.
        /// </summary>
        internal static void ResetBridgeDiffForTest()
        {
            lock (_bridgeMissing)
            {
                _bridgeMissing.Clear();
                _bridgeDiffKnown = false;
            }
        }

        /// <summary>
        /// Reads the escaped tools_diff out of a bridge message. Each missing tool name, and each
        /// missing parameter as tool.param, is added to _bridgeMissing. Names must be 1 to 64
        /// letters, digits or underscores. Entries are only ever added here, so the set grows
        /// across messages until it is cleared. Exceptions are swallowed.
        /// </summary>
        internal static void NoteBridgeDiff(string rpc)
        {
            try
            {
                string text = rpc ?? "";
                // A cheap substring test before any regex runs.
                if (text.IndexOf("tools_diff", StringComparison.Ordinal) < 0)
                {
                    return;
                }
                Match missingTools = Regex.Match(text, "\\\\\"missing_tools\\\\\":\\[([^\\]]*)\\]");
                // Matches missing_params only when it is a run of name-to-array pairs. Example: an
                // escaped pair write with the array [mode] adds the key write.mode.
                Match missingParams = Regex.Match(text, "\\\\\"missing_params\\\\\":\\{((?:\\\\\"[A-Za-z0-9_]{1,64}\\\\\":\\[[^\\]]*\\],?)*)\\}");
                bool computed = Regex.IsMatch(text, "\\\\\"computed\\\\\":true");
                lock (_bridgeMissing)
                {
                    if (missingTools.Success)
                    {
                        foreach (Match tool in Regex.Matches(missingTools.Groups[1].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\""))
                        {
                            _bridgeMissing.Add(tool.Groups[1].Value);
                        }
                    }
                    if (missingParams.Success)
                    {
                        foreach (Match toolParams in Regex.Matches(missingParams.Groups[1].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\":\\[([^\\]]*)\\]"))
                        {
                            foreach (Match param in Regex.Matches(toolParams.Groups[2].Value, "\\\\\"([A-Za-z0-9_]{1,64})\\\\\""))
                            {
                                _bridgeMissing.Add(toolParams.Groups[1].Value + "." + param.Groups[1].Value);
                            }
                        }
                    }
                    // _bridgeDiffKnown becomes true only when the diff says computed:true and at
                    // least one of the two parts matched. It is never set back to false here.
                    if (computed && (missingTools.Success || missingParams.Success))
                    {
                        _bridgeDiffKnown = true;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Membership test under the same lock. The key is a bare tool name or a tool.param pair.
        /// </summary>
        private static bool BridgeSaysMissing(string key)
        {
            lock (_bridgeMissing)
            {
                return _bridgeMissing.Contains(key);
            }
        }
    }
}
