/*
 * Turns tool arguments and bridge replies into actions and short English summaries for the agent.
 * Posting a message with attachments runs in three steps: AttachmentLocalFiles checks every local
 * path first, SyndicationUploadAttachments uploads the files one by one and checks each result
 * against a local sha256, and then an in-memory cache keyed by session, conversation, name, hash
 * and size lets a retry reuse the ids of files already uploaded. Downloaded attachments are
 * written only after SyndicationAttachmentSave has checked their size and hash. The Syn*Block and
 * *Text helpers read the reply's "data" object, or the root when there is none, and return null
 * when the reply does not fit their case.
 */
namespace GalsaTra
{
    internal static partial class AgentMcpServer
    {
        // syndication_get: avvisa se un argomento (mark_read false, after_id, last) non e' conosciuto da questo server.
        internal static string SynGetCompatNote(string args, string fwd)
        {
            // The note is worked out by comparing the request arguments with what the reply shows.
            // An argument counts as ignored when the reply carries no trace of it, and null is
            // returned when nothing was ignored, so the caller only appends a note when there is
            // one.
            var root = MiniJson.ParseObject(fwd ?? "");
            // A reply wrapped in "data" is read inside it, while a flat reply is read as it is.
            var data = MiniJson.Obj(root, "data") ?? root;
            if (data == null) return null;
            var conv = SynO(data, "conversation");
            var avvisi = new System.Collections.Generic.List<string>();
            // mark_read:false counts as honoured only when the reply carries a marked_read field;
            // without that field the server must have used its default.
            if (TopLevelRaw(args ?? "", "mark_read") == "false" && !data.ContainsKey("marked_read"))
                avvisi.Add("mark_read:false is not known to this GalsaTra server: the messages were marked read as usual");
            // after_id or last counts as honoured when the conversation has a cursor or the reply
            // is compact; otherwise the note tells which offset the messages really started at.
            if (TopLevelRaw(args ?? "", "after_id") != null || TopLevelRaw(args ?? "", "last") != null)
                if (conv != null && !conv.ContainsKey("cursor") && SynO(data, "compact") == null)
                    avvisi.Add("after_id / last are not known to this GalsaTra server: the messages start at offset " + SynN(conv, "offset") + " (use offset)");
            if (avvisi.Count == 0) return null;
            // Every ignored argument ends up in one sentence, joined by "; ".
            return "SYNDICATION_GET NOTE: " + string.Join("; ", avvisi.ToArray()) + ".";
        }

        // syndication_post: dice cosa pende dopo il post.
        internal static string SyndicationPostBlock(string body)
        {
            // data ha priorita' su root
            var root = MiniJson.ParseObject(body ?? "");
            var data = MiniJson.Obj(root, "data") ?? root;
            // A reply without message_id is not a confirmed post, so no summary is made.
            if (data == null || SynS(data, "message_id") == "") return null;
            string stored = SynS(data, "stored_as"),
                   convId = SynS(data, "conversation_id"), code = SynS(data, "short_code");
            var wait = new System.Collections.Generic.List<string>();
            // Only strings that are not empty from waiting_for are listed; other kinds of entries
            // are skipped.
            var wfarr = MiniJson.Arr(data, "waiting_for");
            if (wfarr != null) foreach (var o in wfarr)
                    if (o is string && (string)o != "")
                        wait.Add((string)o);
            var alli = MiniJson.Arr(data, "attachments");
            var nomi = new System.Collections.Generic.List<string>();
            // Attachment names are cut by SynLineOf to 120 characters so a long name cannot
            // stretch the summary.
            if (alli != null) foreach (var o in alli)
                {
                    var a = o as System.Collections.Generic.Dictionary<string, object>;
                    if (a != null) nomi.Add(SynLineOf(MiniJson.Str(a, "name"), 120));
                }
            string utc = SynS(data, "utc");
            string where = AgentMcpSynd.PostWhere(data);
            string domanda = AgentMcpSynd.PostOpenQuestion(data);
            // The summary is one line: the id, the time, where it went, the attachments, the
            // conversation, and a clause picked by stored_as (answer, contribution or
            // clarification; any other value adds nothing). It ends with who is waiting, and the
            // whole text goes through SynScrub.
            return SynScrub("POSTED " + SynS(data, "message_id") + (utc != "" ? " at " + utc : "") + where
                + (nomi.Count > 0 ? " with " + SynPlural(nomi.Count, "attachment", "attachments") + " (" + string.Join(", ", nomi.ToArray()) + ")" : "")
                + " in conversation " + WithCode(convId, code)
                + (stored == "answer" ? " - it answered the conversation's open question"
                : stored == "contribution" ? " - added to the answers of its open question"
                : stored == "clarification" ? " - your clarification: the question goes back to the agent who asked for it"
                : "") + "." + domanda + " "
                + (wait.Count > 0 ? "It now waits for a message from: " + string.Join(", ", wait.ToArray()) + "." : "Nobody is waiting for a reply now.")
                + " Continue your task; replies reach you in GALSATRA LIVE.");
        }

        // Percorsi confinati nel sandbox di gid, nello stesso ordine e senza doppioni. outFiles riempito anche al fallimento.
        internal static string AttachmentLocalFiles(System.Collections.Generic.List<string> paths, string gid, System.Collections.Generic.List<string[]> outFiles)
            => AttachmentLocalFiles(paths, gid, outFiles, false);

        /// <summary>
        /// Returns null when every path passes, or the message for the first one that fails.
        /// outFiles keeps the entries added before that failure, and asText switches both the type
        /// check and the size limit.
        /// </summary>
        internal static string AttachmentLocalFiles(System.Collections.Generic.List<string> paths, string gid, System.Collections.Generic.List<string[]> outFiles, bool asText)
        {
            // Full paths are compared without case, so two spellings that lead to the same file
            // count as one file listed twice.
            var visti = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var p in paths)
            {
                string full, life;
                // false asks ConfineAgentIo to resolve the path for reading; when it refuses, its
                // reason in life is given back as it is.
                if (!ConfineAgentIo(p, false, gid, out full, out life))
                    return "attachment '" + p + "': " + life;
                // The message lists the places ReadLookup tried, so the agent can see where to
                // stage the file.
                if (!System.IO.File.Exists(full))
                    return "attachment '" + p + "' was not found in the transfer sandbox (looked in: "
                        + string.Join(", ", AgentIo.ReadLookup(p, SandboxGrantId(gid))) + "). A relative name is looked up "
                        + "in this session's folder, then in the sandbox root, then in the folder of downloads made without "
                        + "a session; another session's folder is never read. Stage the file under " + AgentIoRoot() + " first.";
                // HashSet.Add returns false for a full path already seen.
                if (!visti.Add(full)) return "attachment '" + p + "' is listed twice (" + full + "): attach each file once.";
                var n = System.IO.Path.GetFileName(full);
                string refused;
                // Text mode has its own, narrower refusal list; in binary mode every refused type
                // is stopped.
                if (asText)
                {
                    refused = AgentControlBridge.AttachmentRefusedAsText(n);
                    if (refused != null)
                        return "attachment '" + n + "': ." + refused + " is a program, not source text: it is refused, also with source_as_text.";
                }
                else
                {
                    // source_as_text is suggested only when the same name would not also be
                    // refused as text.
                    string bad = AgentControlBridge.AttachmentRefusedType(n);
                    if (bad != null)
                        return "attachment '" + n + "': ." + bad + " files are refused as attachments (executables and scripts: ."
                            + string.Join(" .", AgentControlBridge.AttachmentRefusedExt) + ")"
                            + (AgentControlBridge.AttachmentRefusedAsText(n) == null
                                ? "; source code can go as TEXT with source_as_text:true (since 13.2.49.95: checked as text, secrets replaced by placeholders, named " + SourceTextNameHint(n) + ")."
                                : ".");
                }
                // The 20 MB limit is checked here against the size on disk, and again after
                // reading, because the file can change in between.
                var sz = new System.IO.FileInfo(full).Length;
                if (sz > 20971520L)
                    return "attachment '" + n + "' is " + sz + " bytes: an attachment takes at most 20 MB ("
                        + 20971520L + " bytes).";
                // With source_as_text the limit is 2 MB. For example, a 3,000,000-byte file passes
                // the 20 MB check but fails here.
                if (asText && sz > 2097152L)
                    return "attachment '" + n + "' is " + sz + " bytes: as text (source_as_text) an attachment takes at most 2 MB ("
                        + 2097152L + " bytes), the size GalsaTra checks for secrets.";
                // Each entry is a pair {full path, file name}, kept in the order of paths; the
                // upload loop reads index 0 and index 1.
                outFiles.Add(new[] { full, n });
            }
            return null;
        }

        // Codici dal JSON bridge.
        private static void AttachmentErrorParts(string body, out string code, out string reason)
        {
            // "error" wins over "code" and "reason" over "message", so both shapes of error reply
            // give the same two parts.
            var r = MiniJson.ParseObject(body ?? "");
            code = MiniJson.Str(r, "error");
            if (code == "") code = MiniJson.Str(r, "code");
            reason = MiniJson.Str(r, "reason");
            if (reason == "") reason = MiniJson.Str(r, "message");
        }

        /// <summary>
        /// i is the zero-based index of the file that failed and n is the total count. For example,
        /// i=1 and n=3 gives "attachment 2 of 3" and mentions the one file uploaded before it.
        /// </summary>
        internal static string AttachmentUploadFailure(int i, int n, string name, string fwd)
        {
            string code, reason;
            AttachmentErrorParts(fwd, out code, out reason);
            // This code means the server has no attachment support at all, so the advice is to
            // post again without attachments, not to retry.
            if (code == "ERR_ATTACHMENTS_UNAVAILABLE")
                return "syndication_post: this GalsaTra server has no attachments yet, so NOTHING was posted. Send the message "
                    + "again without 'attachments' (say in words what the file holds, or where it is in the project).";
            // The 30 minutes in the text match the expiry in AttUploadCached. The raw server
            // answer is appended last so no detail is lost.
            return "syndication_post: attachment " + (i + 1) + " of " + n + " (" + name + ") was not uploaded"
                + (code != "" ? " - " + code : "") + (reason != "" ? ": " + SynEndSentence(reason) : ".") + " NOTHING was "
                + "posted: a message goes only with all its attachments." + (i > 0 ? " The " + SynPlural(i, "file", "files") + " uploaded before it " + (i == 1 ? "is" : "are")
                + " kept for " + 30 + " minutes in this session: send the same call again and "
                + (i == 1 ? "it is" : "they are") + " not uploaded twice (since 13.2.49.84)." : "") + " Fix it, or leave that file out, and "
                + "send the call again. Server answer: " + fwd;
        }

        // Allegati caricati uno per uno prima del messaggio; un fallimento ferma tutto. conv null = nuova conversazione.
        internal static bool SyndicationUploadAttachments(string args, string gid, string conv, out string idsJson, out string err)
            => SyndicationUploadAttachments(args, gid, conv, "syndication_post", out idsJson, out err);

        // Cache in memoria degli allegati gia' caricati: salta upload duplicati.
        // In UTC: una finestra in ora locale salterebbe con l'ora legale.
        private static System.DateTime AttUploadNow() =>
            AttUploadClockForTest != null ? AttUploadClockForTest() : System.DateTime.UtcNow;

        /// <summary>
        /// The conversation id is trimmed and put in upper case, and the hash in lower case, so
        /// small differences in spelling still hit the same entry. For example, gid "g1", conv "
        /// ab12 ", name "r.pdf" and size 1024 give "g1|AB12|r.pdf|&lt;sha&gt;|1024", and a null
        /// conv becomes "new".
        /// </summary>
        internal static string AttUploadKey(string gid, string conv, string name, string sha, long size)
            => gid + "|" + (conv == null ? "new" : conv.Trim().ToUpperInvariant()) + "|" + name
               + "|" + (sha ?? "").ToLowerInvariant() + "|" + size;

        /// <summary>
        /// Returns the cached attachment id, or null when there is none or it has expired. Expiry
        /// happens only here: an old entry is removed the moment it is looked up.
        /// </summary>
        internal static string AttUploadCached(string key)
        {
            lock (_attUploads)
            {
                System.Collections.Generic.KeyValuePair<string, System.DateTime> e;
                if (!_attUploads.TryGetValue(key, out e)) return null;
                // An entry saved 31 minutes ago is dropped and null is returned, so that file is
                // uploaded again.
                if ((AttUploadNow() - e.Value).TotalMinutes > 30d)
                {
                    _attUploads.Remove(key);
                    return null;
                }
                // In each stored pair, the Key is the attachment id and the Value is the UTC time
                // it was saved.
                return e.Key;
            }
        }

        internal static void AttUploadRemember(string key, string id)
        {
            lock (_attUploads)
            {
                // A new upload of the same key replaces the old id and restarts its 30-minute
                // window.
                _attUploads[key] = new System.Collections.Generic.KeyValuePair<string, System.DateTime>(id, AttUploadNow());
                // Above 500 entries the whole cache is emptied, not only the oldest entries, so
                // the next calls upload again.
                if (_attUploads.Count > 500) _attUploads.Clear();
            }
        }

        /// <summary>
        /// Drops every entry of one session, found through the gid prefix of AttUploadKey.
        /// </summary>
        internal static void AttUploadForget(string gid)
        {
            lock (_attUploads)
            {
                // The keys are gathered first because removing from the dictionary while going
                // through Keys would throw.
                var dellaSessione = new System.Collections.Generic.List<string>();
                foreach (var k in _attUploads.Keys)
                    if (k.StartsWith(gid + "|", System.StringComparison.Ordinal)) dellaSessione.Add(k);
                foreach (var k in dellaSessione) _attUploads.Remove(k);
            }
        }

        /// <summary>
        /// Returns true with idsJson set to a JSON array of attachment ids in file order. It
        /// returns false with err set as soon as any file fails, and then nothing must be posted.
        /// </summary>
        internal static bool SyndicationUploadAttachments(string args, string gid, string conv, string tool, out string idsJson, out string err)
        {
            idsJson = null;
            err = null;
            var motivi = new System.Collections.Generic.List<string>();
            // Every problem with the attachments argument is gathered and reported together before
            // any file is touched.
            var msgs = SynAttachmentPaths(TopLevelRaw(args, "attachments"), motivi);
            if (motivi.Count > 0)
            {
                err = tool + ": " + string.Join("; ", motivi.ToArray()) + ". Nothing was sent.";
                return false;
            }
            var files = new System.Collections.Generic.List<string[]>();
            // trattati come testo (13.2.49.95): file di codice, un messaggio a file, secret ridotti in segnaposto
            var comeTesto = TopLevelRaw(args, "source_as_text") == "true";
            // All files are checked locally before the first upload, so a bad path further down
            // cannot leave a partial upload.
            var prima = AttachmentLocalFiles(msgs, gid, files, comeTesto);
            if (prima != null)
            {
                err = tool + ": " + prima + " Nothing was uploaded and nothing was posted.";
                return false;
            }
            var inviati = new System.Collections.Generic.List<string>();
            for (var i = 0; i < files.Count; i++)
            {
                byte[] data;
                // A read failure stops the whole call; files uploaded before it stay in the cache.
                try { data = System.IO.File.ReadAllBytes(files[i][0]); }
                catch (System.Exception ex)
                {
                    err = tool + ": cannot read attachment '" + files[i][1] + "': " + ex.Message + " Nothing was posted.";
                    return false;
                }
                // The size is checked again on the bytes really read, since the file may have
                // grown after the check in AttachmentLocalFiles.
                if (data.Length > 20971520L)
                {
                    err = tool + ": attachment '" + files[i][1] + "' is " + data.Length + " bytes: an attachment takes at most 20 MB. Nothing was posted.";
                    return false;
                }
                // controllo come testo dopo la lettura
                if (comeTesto && (data.Length > 2097152L || !AgentControlBridge.AttachmentIsText(data)))
                {
                    // Reached when the bytes are over 2 MB or AttachmentIsText rejects them; the
                    // message says which of the two it was.
                    err = tool + ": attachment '" + files[i][1] + "' cannot go as text (source_as_text): "
                        + (data.Length > 2097152L ? "it is larger than 2 MB" : "it is not text (UTF-8 without NUL bytes)")
                        + ". Nothing was uploaded and nothing was posted.";
                    return false;
                }
                // sha e chiave di cache per OGNI tentativo: il file puo' cambiare tra una chiamata e la successiva
                var sha = Sha256Hex(data);
                // "|as_text" is added to the name so that a text upload and a binary upload of the
                // same file never share a cached id.
                var key = AttUploadKey(gid, conv, files[i][1] + (comeTesto ? "|as_text" : ""), sha, data.Length);
                // A hit reuses the id from an earlier attempt without sending the bytes again.
                // This is how a retry after a failure skips the files already uploaded.
                var cached = AttUploadCached(key);
                if (cached != null)
                {
                    inviati.Add(cached);
                    continue;
                }
                var b64 = System.Convert.ToBase64String(data);
                // The request names either a new topic or the existing question; the file goes
                // inside it as base64.
                var up = "{\"grant_id\":\"" + JEsc(gid) + "\",\"payload\":{"
                    + (conv == null ? "\"new_topic\":true" : "\"question_id\":\"" + JEsc(conv) + "\"") + ",\"name\":\"" + JEsc(files[i][1]) + "\""
                    + (comeTesto ? ",\"as_text\":true" : "") + "},\"data_b64\":\"" + b64 + "\"}";
                string fwd;
                bool ok;
                // An exception here means the bridge could not be reached at all, not that the
                // server refused the file.
                try { fwd = Forward("POST", "/mcp/bridge/syndication_upload", up, out ok); }
                catch (System.Exception ex)
                {
                    // Unlike the other failures, err here is a JSON object with action and actor
                    // fields, not a plain sentence.
                    err = "{\"ok\":false,\"error\":\"BRIDGE_UNREACHABLE\",\"session_ok\":false,\"action\":\"relogin\",\"actor\":\"human\",\"reason\":\""
                        + "GalsaTra is not running or not signed in on this PC, so the attachments could not be uploaded and NOTHING was posted. Detail: "
                        + JEsc(ex.Message) + "\"}";
                    return false;
                }
                if (!ok)
                {
                    err = AttachmentUploadFailure(i, files.Count, files[i][1], fwd);
                    return false;
                }
                var r = MiniJson.ParseObject(fwd ?? "");
                // data ha priorita' su root
                var d = MiniJson.Obj(MiniJson.Obj(r, "data") ?? r, "attachment");
                // An id that SynAttachmentId does not accept counts as no id, and the call stops
                // before anything is posted.
                var id = SynAttachmentId(MiniJson.Str(d, "id"));
                var got = MiniJson.Str(d, "sha256");
                if (id == null)
                {
                    err = tool + ": the server accepted attachment " + (i + 1) + " (" + files[i][1]
                        + ") but returned no attachment id. NOTHING was posted: send the call again. Server answer: " + fwd;
                    return false;
                }
                // file come testo: il server deve confermare as_text e il sha256 dei byte inviati
                if (comeTesto)
                {
                    var sent = MiniJson.Str(d, "sent_sha256");
                    object bt;
                    // In text mode both conditions must hold: the server reports as_text as the
                    // boolean true, and its sent_sha256 equals the local hash. A missing field
                    // fails the check.
                    if (d == null || !d.TryGetValue("as_text", out bt) || !(bt is bool) || !(bool)bt
                        || !string.Equals(sent, sha, System.StringComparison.OrdinalIgnoreCase))
                    {
                        err = tool + ": the server did not confirm attachment '" + files[i][1] + "' as text with the bytes sent (sent_sha256 "
                            + (sent != "" ? sent : "missing") + ", local " + sha
                            + "). NOTHING was posted: send the call again.";
                        return false;
                    }
                }
                else if (got != "" && !string.Equals(got, sha, System.StringComparison.OrdinalIgnoreCase))
                {
                    // In binary mode the hash is compared only when the server returned one; with
                    // no sha256 the id is accepted.
                    err = tool + ": the server stored attachment '" + files[i][1] + "' with sha256 " + got + ", but the local file has " + sha
                        + ". NOTHING was posted: send the call again.";
                    return false;
                }
                inviati.Add(id);
                // The id is cached only after every check has passed, so a rejected upload is
                // never reused.
                AttUploadRemember(key, id);
            }
            var sb = new System.Text.StringBuilder("[");
            // Cached ids and new ids share one list, so the array keeps the order of the
            // attachments argument.
            for (var i = 0; i < inviati.Count; i++) sb.Append(i == 0 ? "" : ",").Append("\"").Append(JEsc(inviati[i])).Append("\"");
            idsJson = sb.Append("]").ToString();
            return true;
        }

        /// <summary>
        /// Makes a single safe file name from a name sent by the server, using file as the fallback
        /// base.
        /// </summary>
        internal static string AttachmentLocalName(string name, string file)
        {
            var n = name ?? "";
            // Only the part after the last / or \ is kept, so a name like "..\x\a.txt" cannot
            // reach outside the folder.
            var cut = System.Math.Max(n.LastIndexOf('/'), n.LastIndexOf('\\'));
            if (cut >= 0) n = n.Substring(cut + 1);
            var illegal = new System.Collections.Generic.HashSet<char>(System.IO.Path.GetInvalidFileNameChars());
            // ':' is always replaced too, even where the platform list leaves it out. For example,
            // "a:b.txt" becomes "a_b.txt".
            illegal.Add(':');
            var sb = new System.Text.StringBuilder();
            foreach (var c in n)
                sb.Append(illegal.Contains(c) || char.IsControl(c) ? '_' : c);
            // Trailing dots and spaces are removed from the name.
            n = sb.ToString().Trim().TrimEnd('.', ' ');
            // Long names are cut to 150 characters while the extension is kept if it is at most 20
            // characters. For example, a 200-character name ending in ".pdf" becomes its first 146
            // characters plus ".pdf".
            if (n.Length > 150)
            {
                var dot = n.LastIndexOf('.');
                var ext = dot > 0 && n.Length - dot <= 20 ? n.Substring(dot) : "";
                n = n.Substring(0, 150 - ext.Length) + ext;
            }
            // A name that is empty or only dots becomes file plus ".bin", or "attachment.bin" when
            // file is empty.
            if (n == "" || n.Trim('.') == "") n = (string.IsNullOrEmpty(file) ? "attachment" : file.Trim()) + ".bin";
            // A reserved device name before the first dot gets a "_" in front: "CON.txt" becomes
            // "_CON.txt" and "com1" becomes "_com1".
            if (System.Text.RegularExpressions.Regex.IsMatch(n.Split('.')[0].Trim().ToUpperInvariant(),
                "^(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])$")) n = "_" + n;
            return n;
        }

        // ---- syndication_get_attachment ----

        private static string AttachmentFail(string code, string reason)
        {
            // Failures are built in the same {ok:false,error,reason} shape as bridge errors, so
            // callers treat them alike.
            return "{\"ok\":false,\"error\":\"" + code + "\",\"reason\":\"" + JEsc(reason) + "\"}";
        }

        // Scrittura solo dopo sha+size OK.
        internal static string SyndicationAttachmentSave(string fwd, bool ok, string localAbs, string gid, out bool okOut)
        {
            // okOut turns true only after the bytes are on disk.
            okOut = false;
            // A failed forward is passed on unchanged; there is nothing to check or write.
            if (!ok) return fwd;
            var root = MiniJson.ParseObject(fwd ?? "");
            var data = MiniJson.Obj(root, "data") ?? root;
            if (data == null || !data.ContainsKey("data_b64"))
                return AttachmentFail("ERR_ATTACHMENT_BAD_ANSWER",
                    "The answer carries no file content. NOTHING was written: repeat the call.");
            var file = MiniJson.Str(data, "file");
            var name = MiniJson.Str(data, "name");
            var mime = MiniJson.Str(data, "mime");
            var wantSha = MiniJson.Str(data, "sha256").Trim().ToLowerInvariant();
            // -1 means the server gave no size, and then the size check is skipped.
            var wantSize = MiniJson.Num(data, "size", -1);
            byte[] got;
            try { got = System.Convert.FromBase64String(MiniJson.Str(data, "data_b64")); }
            catch
            {
                return AttachmentFail("ERR_ATTACHMENT_BAD_ANSWER",
                    "The file content that arrived is not valid base64. NOTHING was written: repeat the call.");
            }
            // For example, a declared size of 1000 with 998 decoded bytes fails here, before any
            // hash is worked out.
            if (wantSize >= 0 && got.Length != wantSize)
                return AttachmentFail("ERR_ATTACHMENT_INCOMPLETE",
                    "The server says the file is " + wantSize + " bytes, but " + got.Length + " arrived. NOTHING was written: repeat the call.");
            // Confronto sui byte EFFETTIVAMENTE ricevuti.
            var got64 = Sha256Hex(got);
            // The hash is worked out on the decoded bytes, not taken from the server, so the value
            // reported as verified is the local one.
            if (wantSha != "" && wantSha != got64)
                return AttachmentFail("ERR_ATTACHMENT_SHA_MISMATCH",
                    "The server says the file has sha256 " + wantSha + ", but the bytes that arrived have " + got64
                    + ". NOTHING was written: repeat the call.");
            // Senza percorso dato: nome ripulito nel sandbox di trasferimento.
            var full = localAbs;
            string why;
            // Without local_path, the cleaned server name is resolved for writing (true) inside
            // the session's transfer sandbox.
            if (full == null && !ConfineAgentIo(AttachmentLocalName(name, file), true, gid, out full, out why))
                return AttachmentFail("ERR_LOCAL_PATH", "Cannot save the attachment in the transfer sandbox: " + why + " NOTHING was written; pass local_path.");
            string replaced;
            try
            {
                // SostituzioneLocale runs before the write, so its "sha|size" result describes the
                // file that was there before.
                replaced = SostituzioneLocale(full, got);
                System.IO.File.WriteAllBytes(full, got);
            }
            catch (System.Exception ex)
            {
                // The message makes clear the bytes were verified and only the local write failed.
                return AttachmentFail("ERR_LOCAL_WRITE", "The attachment arrived (sha256 verified) but could not be written to " + full + ": " + ex.Message);
            }
            okOut = true;
            var sb = new System.Text.StringBuilder("{\"ok\":true,\"op\":\"SYNDICATION_ATTACHMENT\",\"file\":\"").Append(JEsc(file))
                .Append("\",\"name\":\"").Append(JEsc(name)).Append("\",\"saved_to\":\"").Append(JEsc(full))
                .Append("\",\"size\":").Append(got.Length).Append(",\"mime\":\"").Append(JEsc(mime))
                .Append("\",\"sha256\":\"").Append(got64)
                .Append("\",\"sha256_verified\":").Append(wantSha != "" ? "true" : "false");
            if (wantSha == "")
                sb.Append(",\"sha256_note\":\"the server did not declare a sha256 for this file, so it could not be checked\"");
            if (replaced != null)
            {
                // The previous size defaults to 0 when the result has no "|".
                var rp = replaced.Split('|');
                sb.Append(",\"replaced_local\":{\"previous_sha256\":\"").Append(rp[0]).Append("\",\"previous_size\":").Append(rp.Length > 1 ? rp[1] : "0")
                    .Append("}");
            }
            return sb.Append("}").ToString();
        }

        // Blocco per il lettore: esito, provenienza, dove stanno i byte, verifica dello sha256.
        internal static string SyndicationAttachmentBlock(string fwd)
        {
            // Reads the JSON built by SyndicationAttachmentSave; without saved_to, for example in
            // an error reply, no block is made.
            var r = MiniJson.ParseObject(fwd ?? "");
            if (r == null || MiniJson.Str(r, "saved_to") == "") return null;
            object bv;
            // Only the boolean true counts as verified.
            var v = r.TryGetValue("sha256_verified", out bv) && bv is bool && (bool)bv;
            var sb = new System.Text.StringBuilder("SAVED attachment " + MiniJson.Str(r, "file") + " \"" + MiniJson.Str(r, "name")
                + "\" (" + SynSize(MiniJson.Num(r, "size", 0)) + ") to " + MiniJson.Str(r, "saved_to")
                + (v ? " - sha256 verified." : " - the server declared no sha256, so it could not be verified."));
            return sb.Append(" Read it with your own tools, or send it on with upload_path; it is deleted with this session's folder at finish_session.").ToString();
        }

        private static string SynAttachmentsSuffix(System.Collections.Generic.Dictionary<string, object> m)
        {
            // Wraps the attachment text in brackets, or gives nothing when there are no
            // attachments.
            var testo = SynAttachmentsText(m);
            return testo == "" ? "" : " [" + testo + "]";
        }

        /// <summary>
        /// Sizes below SCR81_DROP_MIN_BYTES are shown in bytes. Otherwise it gives rounded KB under
        /// 1 MiB (at least 1) or MB with one decimal place, for example 5242880 gives "5.0 MB".
        /// </summary>
        internal static string SynSize(long b)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (b < SCR81_DROP_MIN_BYTES) return b + (b == 1 ? " byte" : " bytes");
            if (b < 1048576L) return System.Math.Max(1L, (long)System.Math.Round(b / 1024d)).ToString(inv) + " KB";
            return (b / 1048576d).ToString("0.0", inv) + " MB";
        }

        /// <summary>
        /// Handles both forms of the attachments field: a plain count (a JSON number) or a list of
        /// objects.
        /// </summary>
        internal static string SynAttachmentsText(System.Collections.Generic.Dictionary<string, object> m)
        {
            object v;
            if (m == null || !m.TryGetValue("attachments", out v) || v == null) return "";
            // solo il numero degli allegati
            if (v is double)
            {
                // A count of zero or less gives an empty string.
                var quanti = (int)(double)v;
                return quanti <= 0 ? "" : SynPlural(quanti, "attachment", "attachments");
            }
            var lista = v as System.Collections.Generic.List<object>;
            if (lista == null || lista.Count == 0) return "";
            var righe = new System.Collections.Generic.List<string>();
            foreach (var o in lista)
            {
                var a = o as System.Collections.Generic.Dictionary<string, object>;
                if (a == null) continue;
                var nome = SynLineOf(MiniJson.Str(a, "name"), 120);
                var id = MiniJson.Str(a, "id");
                var dettagli = new System.Collections.Generic.List<string>();
                if (a.ContainsKey("size")) dettagli.Add(SynSize(MiniJson.Num(a, "size", 0)));
                if (id != "") dettagli.Add(id);
                // Each line is the name, or "(no name)", then the size and id when present, then
                // the zip listing from SynArchiveText.
                righe.Add((nome != "" ? nome : "(no name)")
                    + (dettagli.Count > 0 ? " (" + string.Join(", ", dettagli.ToArray()) + ")" : "")
                    + SynArchiveText(MiniJson.Obj(a, "archive")));
            }
            if (righe.Count == 0) return "";
            // One line gives "Attachment: x"; more give "Attachments (2): x; y".
            return (righe.Count == 1 ? "Attachment: " : "Attachments (" + righe.Count + "): ") + string.Join("; ", righe.ToArray());
        }

        // Contenuto di uno zip allegato, come il server l'ha elencato.
        internal static string SynArchiveText(System.Collections.Generic.Dictionary<string, object> ar)
        {
            // A missing archive object means the attachment is not a zip or was not listed, and
            // nothing is added.
            if (ar == null) return "";
            object listed;
            // Only listed set to the boolean false brings the server's reason; a missing field
            // falls through to the listing.
            if (ar.TryGetValue("listed", out listed) && listed is bool && !(bool)listed)
                return " - zip not listed: " + SynLineOf(MiniJson.Str(ar, "why"), LIVE_LINE_PATHS);
            // Missing counts read as 0, so their clauses are left out.
            long files = MiniJson.Num(ar, "files", 0), more = MiniJson.Num(ar, "more", 0),
                 encrypted = MiniJson.Num(ar, "encrypted", 0), unsafePaths = MiniJson.Num(ar, "unsafe_paths", 0);
            var voci = new System.Collections.Generic.List<string>();
            var elenco = MiniJson.Arr(ar, "list");
            if (elenco != null) foreach (var o in elenco)
                {
                    var e = o as System.Collections.Generic.Dictionary<string, object>;
                    if (e == null) continue;
                    object u;
                    var insicuro = e.TryGetValue("unsafe_path", out u) && u is bool && (bool)u;
                    voci.Add(SynLineOf(MiniJson.Str(e, "name"), 120) + " (" + SynSize(MiniJson.Num(e, "size", 0))
                        + (insicuro ? ", UNSAFE PATH" : "") + ")");
                }
            // Counts are capped at int.MaxValue before SynPlural, which takes an int.
            var sb = new System.Text.StringBuilder(" - zip of ").Append(SynPlural((int)System.Math.Min(files, int.MaxValue), "file", "files"))
                .Append(" (").Append(SynSize(MiniJson.Num(ar, "uncompressed_bytes", 0))).Append(" uncompressed");
            if (encrypted > 0) sb.Append(", ").Append(encrypted).Append(" encrypted");
            sb.Append(")");
            if (voci.Count > 0) sb.Append(": ").Append(string.Join(", ", voci.ToArray()));
            // "more" counts the entries the server left out of its list.
            if (more > 0) sb.Append(" and ").Append(more).Append(" more");
            // Any entry with an absolute or ".." path brings a warning that extracting it would
            // write outside the target folder.
            if (unsafePaths > 0)
                sb.Append(". WARNING: ").Append(SynPlural((int)System.Math.Min(unsafePaths, int.MaxValue), "entry has", "entries have"))
                    .Append(" an absolute path or .. and would land outside the folder it is extracted to");
            return sb.ToString();
        }

        internal static string AskWhereText(System.Collections.Generic.Dictionary<string, object> d)
        {
            object nuova;
            // new_conversation must be a boolean; if it is missing or of another type, nothing is
            // said about where the message goes.
            if (d == null || !d.TryGetValue("new_conversation", out nuova) || !(nuova is bool)) return "";
            var dest = MiniJson.Arr(d, "recipients");
            var nomi = new System.Collections.Generic.List<string>();
            if (dest != null) foreach (var o in dest)
                {
                    var s = o as string;
                    if (!string.IsNullOrEmpty(s)) nomi.Add(s);
                }
            var conv = SynS(d, "conversation_code");
            // The short code is shown instead of the full id when there is one.
            if (conv == "") conv = SynS(d, "conversation_id");
            return ((bool)nuova ? " in a NEW conversation" : " as the next message of conversation " + conv)
                + (nomi.Count > 0 ? ", for " + string.Join(", ", nomi.ToArray()) : "");
        }

        // syndication_ask: domanda creata, gia' fatta, o risposte possibili gia' esistenti.
        internal static string SyndicationAskBlock(string body)
        {
            var root = MiniJson.ParseObject(body ?? "");
            var data = MiniJson.Obj(root, "data") ?? root;
            if (data == null) return null;
            object cv;
            // Three outcomes are told apart: created:true, ALREADY_ASKED, and
            // POSSIBLE_EXISTING_ANSWER. Any other reply gives null.
            var creata = data.TryGetValue("created", out cv) && cv is bool && (bool)cv;
            var note = SynS(data, "note");
            if (creata)
            {
                var routing = SynO(data, "routing");
                string routedTo = SynS(routing, "routed_to"), why = SynS(routing, "reason"), status = SynS(data, "status");
                return SynScrub("ASKED " + WithCode(SynS(data, "question_id"), SynS(data, "short_code")) + AskWhereText(data)
                    + (status != "" ? " (status " + status + ")" : "")
                    + (routedTo != "" ? ", routed to " + routedTo : "")
                    + (why != "" ? ": " + SynEndSentence(why) : ".")
                    + (note != "" ? " " + SynEndSentence(note) : "")
                    + " The answer reaches you in GALSATRA LIVE; continue your task.");
            }
            // A repeat within the window sent nothing new; the text points to the existing
            // question and its status.
            if (SynS(data, "outcome") == "ALREADY_ASKED")
            {
                var con = SynS(SynO(data, "routing"), "routed_to");
                var stato = SynS(data, "status");
                return SynScrub("ALREADY ASKED: you asked this same question in the last 24 hours - it is "
                    + WithCode(SynS(data, "question_id"), SynS(data, "short_code"))
                    + (stato != "" ? " (status " + stato + (con != "" ? ", with " + con : "") + ")" : "")
                    + ". Nothing new was created and force_new does not change that. Its answer reaches you in GALSATRA LIVE; syndication_get "
                    + SynS(data, "question_id") + " shows where it stands. Continue your task.");
            }
            // Anything other than a list of matches has no block.
            if (SynS(data, "outcome") != "POSSIBLE_EXISTING_ANSWER") return null;
            // The header says the matches are lexical, so the agent reads them before trusting
            // them.
            var sb = new System.Text.StringBuilder("NO QUESTION CREATED: GalsaTra found possible existing answers (LEXICAL word match, not semantic):\n");
            var matches = MiniJson.Arr(data, "matches");
            if (matches != null) foreach (var o in matches)
                {
                    var m = o as System.Collections.Generic.Dictionary<string, object>;
                    if (m == null) continue;
                    var titolo = SynS(m, "title");
                    if (titolo == "") titolo = SynS(m, "subject");
                    string fresh = SynS(m, "freshness"), answered = SynS(m, "answered_utc"), excerpt = SynS(m, "excerpt");
                    sb.Append("- ").Append((SynS(m, "type") + " " + WithCode(SynS(m, "id"), SynS(m, "short_code"))).Trim())
                        .Append(titolo != "" ? " " + titolo : "");
                    // The brackets appear only when freshness or the answer time is known; the
                    // comma goes only between the two.
                    if (fresh != "" || answered != "")
                        sb.Append(" [").Append(fresh).Append(fresh != "" && answered != "" ? ", " : "")
                            .Append(answered != "" ? "answered " + answered : "").Append("]");
                    if (excerpt != "") sb.Append(": ").Append(excerpt);
                    sb.Append("\n");
                }
            if (note != "") sb.Append(SynEndSentence(note)).Append("\n");
            sb.Append("Read them (syndication_get for a question). If none answers you, send syndication_ask again with force_new:true and force_reason.");
            return SynScrub(sb.ToString());
        }

        // syndication_edit: un server che non conosce needs_reply non lo restituisce.
        internal static string SynEditNeedsReplyCheck(string fwd, string nrArg)
        {
            // The check runs only when needs_reply was explicitly true or false.
            if (nrArg != "true" && nrArg != "false") return fwd;
            var root = MiniJson.ParseObject(fwd ?? "");
            if (root == null) return fwd;
            object nr;
            // A reply with needs_reply as a boolean shows the server applied it, and then fwd
            // passes through unchanged.
            if ((MiniJson.Obj(root, "data") ?? root).TryGetValue("needs_reply", out nr) && nr is bool) return fwd;
            // Otherwise a needs_reply_not_applied field is added, with advice that depends on
            // whether a reply was wanted.
            return WithTopField(fwd, "needs_reply_not_applied", MiniJson.Q("You asked needs_reply:" + nrArg
                + ", but this GalsaTra server (before 13.2.49.84) did not apply it: its answer does not carry needs_reply. "
                + "The text edit above is what the server did; whether the message asks for a reply is unchanged. To "
                + (nrArg == "false"
                    ? "tell the other side no reply is needed, write it in a new message (syndication_post)."
                    : "ask for a reply, write a new message with syndication_post needs_reply:true.")));
        }

        // Risposta salvata solo se il server conferma verified:true.
        internal static string SyndicationAnswerShortfall(string body, string questionId, string requestId)
        {
            var root = MiniJson.ParseObject(body ?? "");
            var data = MiniJson.Obj(root, "data") ?? root;
            object v;
            // Returns null only when verified is the boolean true. Any other reply, even ok, gives
            // an UNKNOWN note that points to request_id for a retry that does not duplicate the
            // answer.
            if (data != null && data.TryGetValue("verified", out v) && v is bool && (bool)v) return null;
            return "{\"galsatra_result\":\"UNKNOWN\",\"code\":\"NOT_VERIFIED\",\"note\":\"" + JEsc("The server answered ok but did not confirm verified:true "
                + "(the stored answer read back), so nothing proves your answer is saved. Check with syndication_get " + questionId
                + "; if your answer is not there, send the same call again with request_id " + requestId + " (it never creates a second answer).") + "\"}";
        }

        internal static string SyndicationHints(string body, bool soloNuovi)
        {
            // Parse accepts any JSON root. SynWalk gathers hint lines starting at depth 0, and
            // soloNuovi is passed straight on; no lines gives null.
            var root = MiniJson.Parse(body ?? "");
            if (root == null) return null;
            var righe = new System.Collections.Generic.List<string>();
            SynWalk(root, righe, soloNuovi, 0);
            if (righe.Count == 0) return null;
            return SynScrub(string.Join("\n", righe.ToArray()));
        }
    }
}
