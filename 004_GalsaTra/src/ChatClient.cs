/*
 * Builds request URLs and JSON bodies for the conversation endpoint, sends them through RemoteApi
 * or a direct HttpWebRequest for file downloads, and parses the answers into plain result objects.
 * Every parser first passes the response through Envelope. Envelope either returns the payload
 * object or fills a user-facing error, an error code and an old-server flag, so callers always get
 * a result object instead of an exception. Uploads are a sequence of calls: UploadBeginBody, then
 * UploadChunkBody once per chunk, then UploadEndBody, each sent with Upload. The Signature
 * overloads turn parsed results into strings that change whenever a displayed field changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// Stateless helpers only: nothing here is kept between calls apart from the constant tables,
    /// so any method can be called from any thread that RemoteApi allows.
    /// </summary>
    internal static class ChatClient
    {
        /// <summary>
        /// Relative endpoint path: query strings are appended to it for GET calls, it is the POST
        /// target for write calls, and Download prefixes it with RemoteApi.BaseUrl.
        /// </summary>
        internal const string Path = "/coord/syndication/chat.php";
        /// <summary>
        /// Sent as the limit parameter on every list URL, whatever the query asks for.
        /// </summary>
        internal const int ListLimit = 100;
        /// <summary>
        /// Used for uploads and downloads instead of the 20000 ms used by ordinary Get and PostRaw
        /// calls, because these move whole files.
        /// </summary>
        internal const int TransferTimeoutMs = 120000;
        /// <summary>
        /// Download stops reading once the buffered body grows past 64 MiB (67,108,864 bytes) and
        /// returns a too_large result instead of the bytes.
        /// </summary>
        internal const long MaxDownloadBytes = 64L * 1024 * 1024;

        /// <summary>
        /// Author or participant as the server describes it; ParsePerson uppercases the type, so
        /// IsAgent matches "agent" sent in any case.
        /// </summary>
        internal sealed class Person
        {
            public string Type = "USER", Label = "", PersonRef = "", FullName = "", Runtime = "";
            public bool IsYou, IsYourAgent;
            internal bool IsAgent { get { return Type == "AGENT"; } }
        }

        /// <summary>
        /// One message in a conversation, as parsed by ParseMessage; the flags come from the server
        /// and are not computed here.
        /// </summary>
        internal sealed class Message
        {
            public string Id = "", ConversationId = "", Body = "";
            public DateTime CreatedUtc = DateTime.MinValue, EditedUtc = DateTime.MinValue;
            public Person By = new Person();
            public List<SyndicationClient.Edit> Edits = new List<SyndicationClient.Edit>();
            public List<Attachment> Attachments = new List<Attachment>();
            public bool Mine, Asks, CanEdit, CanDelete, ReadByOthers;

            /// <summary>
            /// True either when the server sent an edit time or when any body-type edit record
            /// exists, so a message with edits but no edited_utc still counts.
            /// </summary>
            internal bool Edited
            {
                get { return EditedUtc != DateTime.MinValue || BodyEdit() != null; }
            }

            /// <summary>
            /// Depends only on a body-type edit record; EditedUtc alone does not make this true.
            /// </summary>
            internal bool Translated
            {
                get { return BodyEdit() != null; }
            }

            /// <summary>
            /// Empty string, not null, when there is no body-type edit, so callers can show it
            /// without a null check.
            /// </summary>
            internal string Original
            {
                get { SyndicationClient.Edit e = BodyEdit(); return e == null ? "" : e.Original; }
            }

            /// <summary>
            /// Returns the first edit whose field is empty, "body" or "text"; edits for other
            /// fields are ignored, and the list order decides which one wins when several match.
            /// </summary>
            private SyndicationClient.Edit BodyEdit()
            {
                foreach (SyndicationClient.Edit e in Edits)
                    if (e.Field == "" || e.Field == "body" || e.Field == "text") return e;
                return null;
            }
        }

        /// <summary>
        /// Summary row of a conversation; ParseTopic drops any topic without an id, so Id is never
        /// empty on a parsed topic.
        /// </summary>
        internal sealed class Topic
        {
            public string Id = "", Code = "", Title = "", Preview = "";
            public DateTime LastUtc = DateTime.MinValue, CreatedUtc = DateTime.MinValue;
            public Person LastBy = new Person(), StartedBy = new Person();
            public bool StartedByYou, Unread, NeedsReply, Closed;
            public bool CanDelete;
            public int Messages;
        }

        /// <summary>
        /// Entry of the people list in a ListResult; ParseList keeps only entries with a label and
        /// a ref accepted by SyndicationClient.IsPersonRef.
        /// </summary>
        internal sealed class PersonRef
        {
            public string Label = "", Ref = "", FullName = "";
            public bool IsYou;
        }

        /// <summary>
        /// On failure only HttpStatus, Error, Code and OldServer are filled and Ok stays false; the
        /// other fields keep their defaults. CanRead starts true so a server that sends no caps is
        /// treated as readable.
        /// </summary>
        internal sealed class ListResult
        {
            public bool Ok, OldServer;
            public int HttpStatus, Total, All, Unread, NeedsReply, Deleted, AgentsActive;
            public bool CanAsk, CanAnswer;
            public Limits Limits;
            public string Error = "", Code = "";
            public List<Topic> Topics = new List<Topic>();
            public List<SyndicationClient.Session> Sessions = new List<SyndicationClient.Session>();
            public List<SyndicationClient.Answerer> Answerers = new List<SyndicationClient.Answerer>();
            public List<PersonRef> People = new List<PersonRef>();
            public bool CanRead = true;
            public string Revision = "";
        }

        /// <summary>
        /// Result of opening, posting to or managing one conversation; ParseDetail always sets
        /// Topic, using an empty Topic when the server sends none.
        /// </summary>
        internal sealed class Detail
        {
            public bool Ok, OldServer, CanPost, CanDelete, IsDeleted;
            public int HttpStatus, Total;
            public Limits Limits;
            public string Error = "", Code = "";
            public Topic Topic = new Topic();
            public List<Message> Messages = new List<Message>();
            public string DeliveryState = "", DeliveryTo = "", DeliveryToType = "";
            public List<string> WaitingFor = new List<string>();
            public string DeletedBy = "", DeletedUtc = "", RemovesUtc = "";
            public string Revision = "", MessageId = "", StoredAs = "";
        }

        /// <summary>
        /// Search state for the list view; Key and Narrowed treat a null Q as empty.
        /// </summary>
        internal sealed class Query
        {
            public string Filter = "all";
            public string Q = "";
            public string Agent = "";
            public string AgentLabel = "";
            public int SinceDays;

            /// <summary>
            /// AgentLabel is left out, so two queries differing only in the shown label give the
            /// same key. Example: Filter "unread", Q " Foo ", Agent "", SinceDays 7 gives
            /// "unread|foo||7".
            /// </summary>
            internal string Key
            {
                get { return Filter + "|" + (Q ?? "").Trim().ToLowerInvariant() + "|" + Agent + "|" + SinceDays.ToString(CultureInfo.InvariantCulture); }
            }

            /// <summary>
            /// Counts only the agent and the time range; the filter tab and the search text are not
            /// included.
            /// </summary>
            internal int FilterCount
            {
                get { return (Agent.Length > 0 ? 1 : 0) + (SinceDays > 0 ? 1 : 0); }
            }

            /// <summary>
            /// True when anything differs from the default view: text, agent, time range, or a
            /// filter other than "all".
            /// </summary>
            internal bool Narrowed
            {
                get { return (Q ?? "").Trim().Length > 0 || FilterCount > 0 || Filter != "all"; }
            }
        }

        /// <summary>
        /// Index 0 is the default; ListUrl sends a filter only when its index is above 0, so "all"
        /// and unknown values are never sent.
        /// </summary>
        internal static readonly string[] Filters = { "all", "unread", "needs_reply" };
        /// <summary>
        /// Allowed day ranges, with 0 meaning no time limit.
        /// </summary>
        internal static readonly int[] SinceDays = { 0, 7, 30 };

        /// <summary>
        /// Starts the query string, so every URL builder below appends its own parameters with
        /// "&amp;".
        /// </summary>
        private static string Site(string s) { return "?site_name=" + Uri.EscapeDataString(s ?? ""); }

        /// <summary>
        /// Builds the list URL, adding only the parameters that differ from defaults. Example:
        /// Filter "needs_reply", Q "  build ", SinceDays 30 gives
        /// "...&amp;action=list&amp;filter=needs_reply&amp;q=build&amp;since_days=30&amp;limit=100".
        /// </summary>
        internal static string ListUrl(string site, Query q)
        {
            q = q ?? new Query();
            StringBuilder b = new StringBuilder(Path + Site(site) + "&action=list");
            if (Array.IndexOf(Filters, q.Filter ?? "") > 0) b.Append("&filter=").Append(q.Filter);
            string t = (q.Q ?? "").Trim();
            if (t.Length > 0) b.Append("&q=").Append(Uri.EscapeDataString(t));
            // The agent is appended without escaping, so only values accepted by
            // SyndicationClient.IsPersonRef are sent; anything else is silently dropped.
            if (SyndicationClient.IsPersonRef(q.Agent)) b.Append("&agent=").Append(q.Agent);
            if (q.SinceDays > 0) b.Append("&since_days=").Append(q.SinceDays.ToString(CultureInfo.InvariantCulture));
            b.Append("&limit=").Append(ListLimit.ToString(CultureInfo.InvariantCulture));
            return b.ToString();
        }
        internal static string GetUrl(string site, string topic) { return Path + Site(site) + "&action=get&topic=" + Uri.EscapeDataString(topic ?? ""); }
        internal static string RevUrl(string site) { return Path + Site(site) + "&action=rev"; }
        internal static string DeletedUrl(string site) { return Path + Site(site) + "&action=deleted"; }

        /// <summary>
        /// Any exception becomes null, which Envelope then reports as a transport failure, so
        /// callers never see an exception from here.
        /// </summary>
        private static ApiResponse Get(string url, string bearer)
        {
            try { return RemoteApi.GetJson(url, bearer, 20000); } catch { return null; }
        }

        /// <summary>
        /// Same null-on-exception rule as Get; all write bodies go to the one endpoint path, and
        /// the action field inside the body chooses the operation.
        /// </summary>
        private static ApiResponse PostRaw(string body, string bearer)
        {
            try { return RemoteApi.PostJson(Path, body, bearer, 20000); } catch { return null; }
        }

        internal static ListResult List(string bearer, string site, Query q) { return ParseList(Get(ListUrl(site, q), bearer)); }

        /// <summary>
        /// Parses a response only when ScreenCache.PeekGet gives one for the same URL that List
        /// would request; returns null otherwise, which callers can tell apart from a parsed
        /// failure result.
        /// </summary>
        internal static ListResult PeekList(string bearer, string site, Query q)
        {
            ApiResponse r = ScreenCache.PeekGet(ListUrl(site, q), bearer);
            return r == null ? null : ParseList(r);
        }
        internal static Detail PeekOpen(string bearer, string site, string topic)
        {
            ApiResponse r = ScreenCache.PeekGet(GetUrl(site, topic), bearer);
            return r == null ? null : ParseDetail(r);
        }

        internal static Detail Open(string bearer, string site, string topic) { return ParseDetail(Get(GetUrl(site, topic), bearer)); }

        /// <summary>
        /// Read with write set to false; returns null on any failure and otherwise the revision
        /// string, which may be empty if the server omits it.
        /// </summary>
        internal static string Rev(string bearer, string site)
        {
            string ignored1, ignored2; bool ignored3;
            System.Collections.Generic.Dictionary<string, object> o = Envelope(Get(RevUrl(site), bearer), false, out ignored1, out ignored2, out ignored3);
            return o == null ? null : MiniJson.Str(o, "revision");
        }

        internal static DeletedResult Deleted(string bearer, string site) { return ParseDeleted(Get(DeletedUrl(site), bearer)); }

        internal static Detail Post(string bearer, string body) { return ParseDetail(PostRaw(body, bearer)); }

        internal static string NewRequestId() { return SyndicationClient.NewRequestId(); }

        /// <summary>
        /// Opens a JSON object without closing it; every body builder appends its fields and the
        /// closing brace. The action is inserted unescaped, so it must be a plain action name.
        /// </summary>
        private static string Head(string site, string action)
        {
            return "{\"site_name\":" + MiniJson.Q(site ?? "") + ",\"action\":\"" + action + "\"";
        }

        internal static string PostBody(string site, string topic, string body, string requestId) { return PostBody(site, topic, body, requestId, null); }

        /// <summary>
        /// The body is trimmed before quoting; request_id is sent as given, and NewRequestId can
        /// supply one. The attachments array is added only when at least one id is given.
        /// </summary>
        internal static string PostBody(string site, string topic, string body, string requestId, System.Collections.Generic.IList<string> attachmentIds)
        {
            string at = "";
            if (attachmentIds != null && attachmentIds.Count > 0)
            {
                StringBuilder ab = new StringBuilder(",\"attachments\":[");
                for (int i = 0; i < attachmentIds.Count; i++) { if (i > 0) ab.Append(','); ab.Append(MiniJson.Q(attachmentIds[i] ?? "")); }
                at = ab.Append(']').ToString();
            }
            return Head(site, "post") + ",\"topic\":" + MiniJson.Q(topic ?? "") + ",\"body\":" + MiniJson.Q((body ?? "").Trim()) + at
                + ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
        }

        /// <summary>
        /// An empty or null topic sends new_topic true instead of a topic id, which is how an
        /// upload is begun before its conversation exists.
        /// </summary>
        internal static string UploadBeginBody(string site, string topic, string name, long size, string sha256)
        {
            return Head(site, "upload_begin") + (string.IsNullOrEmpty(topic) ? ",\"new_topic\":true" : ",\"topic\":" + MiniJson.Q(topic))
                + ",\"name\":" + MiniJson.Q(name ?? "") + ",\"size\":" + size.ToString(CultureInfo.InvariantCulture)
                + ",\"sha256\":" + MiniJson.Q(sha256 ?? "") + "}";
        }

        /// <summary>
        /// The base64 data is placed between quotes as given, not passed through MiniJson.Q, so the
        /// caller must pass plain base64 text. The index counts chunks, not bytes.
        /// </summary>
        internal static string UploadChunkBody(string site, string uploadId, int index, string dataB64)
        {
            return Head(site, "upload_chunk") + ",\"upload_id\":" + MiniJson.Q(uploadId ?? "")
                + ",\"index\":" + index.ToString(CultureInfo.InvariantCulture) + ",\"data_b64\":\"" + dataB64 + "\"}";
        }

        internal static string UploadEndBody(string site, string uploadId)
        {
            return Head(site, "upload_end") + ",\"upload_id\":" + MiniJson.Q(uploadId ?? "") + "}";
        }

        /// <summary>
        /// Each value is escaped separately; Download joins this to RemoteApi.BaseUrl.
        /// </summary>
        internal static string FileUrl(string site, string topic, string fileId)
        {
            return Path + Site(site) + "&action=file&topic=" + Uri.EscapeDataString(topic ?? "") + "&file=" + Uri.EscapeDataString(fileId ?? "");
        }

        internal sealed class Attachment
        {
            public string Id = "", Name = "", Mime = "", Sha256 = "";
            public long Size;
        }

        /// <summary>
        /// Server limits with local defaults: 20 MiB per file, 500 MiB per project, 10 files per
        /// message and 1,500,000 bytes per chunk. ProjectUsedBytes stays -1 when the server does
        /// not report usage.
        /// </summary>
        internal sealed class Limits
        {
            internal const long DefaultFileBytes = 20L * 1024 * 1024, DefaultProjectBytes = 500L * 1024 * 1024;
            internal const int DefaultMaxFiles = 10, MaxChunkBytes = 1500000;
            public bool NewTopic;
            public long FileBytes = DefaultFileBytes, ProjectBytes = DefaultProjectBytes, ProjectUsedBytes = -1;
            public int MaxFiles = DefaultMaxFiles, ChunkBytes = MaxChunkBytes;
            /// <summary>
            /// Each instance gets its own case-insensitive copy of DefaultRefused, so changing one
            /// Limits object never changes another or the defaults.
            /// </summary>
            public HashSet<string> Refused = new HashSet<string>(DefaultRefused, StringComparer.OrdinalIgnoreCase);

            internal static readonly string[] DefaultRefused = {
                "exe","dll","com","bat","cmd","msi","scr",
                "ps1","psm1","vbs","vbe","js","jse","wsf","wsh","hta","jar",
                "sh","php","php3","php4","php5","phtml","phar","asp","aspx","ashx","asmx","cer","cgi","pl","py","rb",
                "lnk","reg" };
        }

        /// <summary>
        /// ChunkBytes is 0 when the server gave no positive chunk size, and ReceivedBytes is -1
        /// when it gave none. NoAttachments marks a server that cannot handle uploads at all.
        /// </summary>
        internal sealed class UploadResult
        {
            public bool Ok, OldServer, NoAttachments;
            public int HttpStatus, ChunkBytes;
            public Attachment Attachment;
            public string Error = "", Code = "";
            public string UploadId = "";
            public long ReceivedBytes = -1;
        }

        /// <summary>
        /// Sha256 is the server-declared hash, lowercased, and is set only on success; it is empty
        /// when the header was missing.
        /// </summary>
        internal sealed class DownloadResult
        {
            public bool Ok, NoAttachments;
            public int HttpStatus;
            public byte[] Bytes;
            public string Error = "", Code = "";
            public string Sha256 = "";
        }

        /// <summary>
        /// Sends any upload step body with the longer transfer timeout; like PostRaw, an exception
        /// turns into a null response, which ParseUpload reports as a transport failure.
        /// </summary>
        internal static UploadResult Upload(string bearer, string body)
        {
            ApiResponse r;
            try { r = RemoteApi.PostJson(Path, body, bearer, TransferTimeoutMs); }
            catch { r = null; }
            return ParseUpload(r);
        }

        /// <summary>
        /// Recognises a server that rejected the action name itself: the code must be
        /// ERR_INVALID_FIELD and either the field (top level first, then inside data) is "action"
        /// or the message begins with "action".
        /// </summary>
        private static bool UnknownAction(string code, ApiResponse r)
        {
            if (code != "ERR_INVALID_FIELD" || r == null) return false;
            Dictionary<string, object> o = MiniJson.ParseObject(r.RawBody ?? "");
            string field = o != null ? MiniJson.Str(o, "field") : "";
            if (field.Length == 0) field = MiniJson.Str(MiniJson.Obj(o, "data"), "field");
            string message = o != null ? MiniJson.Str(o, "message") : "";
            return field == "action" || message.StartsWith("action", StringComparison.Ordinal);
        }

        /// <summary>
        /// Failures from old servers or servers that reject the upload action are given
        /// NoAttachments and one shared message, so the caller can hide attachment features instead
        /// of showing a raw error.
        /// </summary>
        internal static UploadResult ParseUpload(ApiResponse r)
        {
            UploadResult u = new UploadResult();
            u.HttpStatus = r != null ? r.HttpStatus : 0;
            string error, code; bool oldServer;
            Dictionary<string, object> d = Envelope(r, true, out error, out code, out oldServer);
            if (d == null)
            {
                u.Error = error; u.Code = code; u.OldServer = oldServer;
                if (oldServer || UnknownAction(code, r)) { u.NoAttachments = true; u.Error = "This GalsaTra server has no attachments yet."; }
                return u;
            }
            u.UploadId = Clean(MiniJson.Str(d, "upload_id"));
            long chunk = MiniJson.Num(d, "chunk_bytes", 0);
            // The chunk size is capped at 1,500,000 bytes; for example, a server value of
            // 4,000,000 gives 1,500,000, and 0 or a missing value gives 0.
            u.ChunkBytes = chunk > 0 ? (int)Math.Min(1500000, chunk) : 0;
            u.ReceivedBytes = MiniJson.Num(d, "received_bytes", -1);
            Dictionary<string, object> att = MiniJson.Obj(d, "attachment");
            if (att != null) u.Attachment = ParseAttachment(att);
            u.Ok = true;
            return u;
        }

        /// <summary>
        /// Streams the file directly instead of using RemoteApi, so binary bodies are not read as
        /// text. Every failure path returns a DownloadResult instead of throwing.
        /// </summary>
        internal static DownloadResult Download(string bearer, string site, string topic, string fileId)
        {
            try
            {
                // Adds TLS 1.2 to the allowed protocols without removing others; failure to set it
                // is ignored and the request still goes ahead.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
                HttpWebRequest w = (HttpWebRequest)WebRequest.Create(RemoteApi.BaseUrl + FileUrl(site, topic, fileId));
                w.Method = "GET"; w.Timeout = TransferTimeoutMs; w.ReadWriteTimeout = TransferTimeoutMs;
                // Redirects are not followed, so a redirect status comes back as a non-success
                // answer and is handled by ParseDownload.
                w.AllowAutoRedirect = false; w.UserAgent = "GalsaTra/" + SyncProtocol.CURRENT_GATE;
                w.Accept = "application/octet-stream, application/json";
                if (!string.IsNullOrEmpty(bearer)) w.Headers["Authorization"] = "Bearer " + bearer;
                try { string ws = Workstation.Id; if (!string.IsNullOrEmpty(ws)) w.Headers["X-GalsaTra-Workstation"] = ws; } catch { }
                HttpWebResponse r;
                // Error statuses raise WebException; when that exception carries a response, its
                // body is still read so the server's error JSON can be turned into a message.
                try { r = (HttpWebResponse)w.GetResponse(); }
                catch (WebException ex)
                {
                    r = ex.Response as HttpWebResponse;
                    if (r == null) return new DownloadResult { Error = "GalsaTra could not reach the server. Check the connection and try again.", Code = "transport" };
                }
                using (r)
                {
                    string contentType = r.ContentType ?? "";
                    string server = "";
                    string declaredSha = "";
                    // The Sha256 header is trimmed and lowercased to match the lowercased hashes
                    // that ParseAttachment keeps.
                    try { server = r.Headers["Server"] ?? ""; declaredSha = (r.Headers["X-GalsaTra-Sha256"] ?? "").Trim().ToLowerInvariant(); } catch { }
                    MemoryStream ms = new MemoryStream();
                    using (Stream s = r.GetResponseStream())
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        // The body is read in 80 KiB blocks, with the size checked after each
                        // block, so at most one block beyond the limit is buffered before giving
                        // up.
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            if (ms.Length > MaxDownloadBytes) return new DownloadResult { Error = "This file is too large to download.", Code = "too_large" };
                        }
                    }
                    DownloadResult got = ParseDownload((int)r.StatusCode, contentType, ms.ToArray(), server);
                    if (got.Ok) got.Sha256 = declaredSha;
                    return got;
                }
            }
            catch { return new DownloadResult { Error = "GalsaTra could not reach the server. Check the connection and try again.", Code = "transport" }; }
        }

        /// <summary>
        /// A 2xx answer that is not JSON is taken as the raw file. Otherwise the body is decoded as
        /// UTF-8 and read as an envelope, either carrying the file as data_b64 or carrying an
        /// error.
        /// </summary>
        internal static DownloadResult ParseDownload(int status, string contentType, byte[] body, string server)
        {
            DownloadResult f = new DownloadResult { HttpStatus = status };
            bool isJson = (contentType ?? "").IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
            if (status >= 200 && status < 300 && !isJson) { f.Ok = true; f.Bytes = body ?? new byte[0]; return f; }
            string text = "";
            try { text = Encoding.UTF8.GetString(body ?? new byte[0]); } catch { }
            ApiResponse fake = new ApiResponse { HttpStatus = status, RawBody = text };
            // A non-success body that does not look like a control-plane answer is marked as a
            // transport failure, with the host status and Server header kept and HttpStatus set to
            // 0, before Envelope reads it.
            if (!RemoteApi.IsControlPlaneAnswer(text))
            {
                if (status < 200 || status >= 300) { fake.TransportError = true; fake.TransportKind = "not_control_plane"; fake.HostHttpStatus = status; fake.HostServer = server ?? ""; fake.HttpStatus = 0; }
            }
            string error, code; bool oldServer;
            Dictionary<string, object> d = Envelope(fake, false, out error, out code, out oldServer);
            if (d != null)
            {
                string b64 = MiniJson.Str(d, "data_b64");
                // Invalid base64 falls through to the bad_answer result instead of throwing.
                if (b64.Length > 0) { try { f.Bytes = Convert.FromBase64String(b64); f.Ok = true; return f; } catch { } }
                f.Error = "The server's answer was not the file."; f.Code = "bad_answer";
                return f;
            }
            f.Code = code; f.Error = error;
            // Checks for a missing attachment feature before the not-found case, so an old server
            // never gets the file-gone message.
            if (oldServer || UnknownAction(code, fake)) { f.NoAttachments = true; f.Error = "This GalsaTra server has no attachments yet."; }
            else if (code == "ERR_NOT_FOUND") f.Error = "This file is no longer available, or you are not part of this conversation.";
            return f;
        }

        /// <summary>
        /// The body is trimmed like in PostBody; the message id names which message the server
        /// should replace.
        /// </summary>
        internal static string EditBody(string site, string topic, string messageId, string body)
        {
            return Head(site, "edit") + ",\"topic\":" + MiniJson.Q(topic ?? "")
                + ",\"message_id\":" + MiniJson.Q(messageId ?? "") + ",\"body\":" + MiniJson.Q((body ?? "").Trim()) + "}";
        }

        internal static string DeleteMessageBody(string site, string topic, string messageId)
        {
            return Head(site, "delete_message") + ",\"topic\":" + MiniJson.Q(topic ?? "")
                + ",\"message_id\":" + MiniJson.Q(messageId ?? "") + "}";
        }

        internal static string OpenBody(string site, SyndicationClient.Target to, string subject, string body, string requestId) { return OpenBody(site, to, subject, body, requestId, null); }

        /// <summary>
        /// The subject is left out entirely when blank and is trimmed otherwise; the target JSON
        /// comes from SyndicationClient.TargetJson.
        /// </summary>
        internal static string OpenBody(string site, SyndicationClient.Target to, string subject, string body, string requestId, System.Collections.Generic.IList<string> attachmentIds)
        {
            return Head(site, "open") + ",\"to\":" + SyndicationClient.TargetJson(to)
                + ((subject ?? "").Trim().Length > 0 ? ",\"subject\":" + MiniJson.Q(subject.Trim()) : "")
                + ",\"body\":" + MiniJson.Q((body ?? "").Trim()) + AttachmentsJson(attachmentIds)
                + ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
        }

        /// <summary>
        /// Returns an empty string when there are no ids, so callers can concatenate the result
        /// without a check.
        /// </summary>
        private static string AttachmentsJson(IList<string> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            StringBuilder b = new StringBuilder(",\"attachments\":[");
            for (int i = 0; i < ids.Count; i++) { if (i > 0) b.Append(','); b.Append(MiniJson.Q(ids[i] ?? "")); }
            return b.Append(']').ToString();
        }

        /// <summary>
        /// Shared body for topic-level actions; the action text goes through Head unescaped.
        /// </summary>
        internal static string ManageBody(string site, string action, string topic, string requestId)
        {
            return Head(site, action) + ",\"topic\":" + MiniJson.Q(topic ?? "") + ",\"request_id\":" + MiniJson.Q(requestId ?? "") + "}";
        }

        /// <summary>
        /// Checks run in a fixed order: old server first, then missing or transport-failed
        /// responses, then success, which needs JSON, a 2xx status and ok true. The data object is
        /// returned when present, otherwise the root. Everything else returns null with a mapped
        /// message.
        /// </summary>
        private static Dictionary<string, object> Envelope(ApiResponse r, bool write, out string error, out string code, out bool oldServer)
        {
            error = ""; code = ""; oldServer = false;
            if (SyndicationClient.IsOldServer(r)) { oldServer = true; error = "Conversations need the latest GalsaTra server."; code = "old_server"; return null; }
            if (r == null || r.TransportError)
            { error = "GalsaTra could not reach the server. Check the connection and try again."; code = "transport"; return null; }
            Dictionary<string, object> root = MiniJson.ParseObject(r.RawBody ?? "");
            if (root != null && r.HttpStatus >= 200 && r.HttpStatus < 300 && WsJson.Bool(root, "ok"))
                return MiniJson.Obj(root, "data") ?? root;

            code = root != null ? MiniJson.Str(root, "code") : "";
            string message = root != null ? MiniJson.Str(root, "message") : "";
            // A 401 without a code also counts as an expired session; a 401 that carries another
            // code uses that code's mapping.
            if (code == "ERR_UNAUTHORIZED" || (r.HttpStatus == 401 && code.Length == 0)) error = "Your GalsaTra session has expired: sign in again.";
            else if (code == "ERR_NOT_FOUND") error = "GalsaTra could not find this on the server, or you no longer have access to it.";
            else if (code == "ERR_CAPABILITY") error = write ? "Your role on this project does not allow writing here." : "Your role on this project does not let you read its conversations.";
            else if (code == "ERR_NOT_ASKER") error = "Only who started this conversation can do this.";
            else if (code == "ERR_NOT_AUTHOR") error = "Only who wrote this message can change it.";
            else if (code == "ERR_ALREADY_READ") error = "Someone has already read this message: it can no longer be changed. Write a new message instead.";
            else if (code == "ERR_ATTACHMENT_TYPE") error = "GalsaTra does not accept this type of file as an attachment.";
            else if (code == "ERR_ATTACHMENTS_FULL") error = "This project has no room left for attachments.";
            else if (message.Length > 0) error = message;
            else error = "The server refused the request (HTTP " + r.HttpStatus.ToString(CultureInfo.InvariantCulture) + (code.Length > 0 ? ", " + code : "") + ").";
            return null;
        }

        /// <summary>
        /// Turns line breaks into spaces, giving single-line values for ids, labels and titles.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }
        /// <summary>
        /// Keeps inner line breaks and only normalises CRLF to LF before trimming; used for message
        /// bodies and edit originals.
        /// </summary>
        private static string Text(string s) { return (s ?? "").Replace("\r\n", "\n").Trim(); }

        /// <summary>
        /// Clamps counts to 0..1,000,000 and gives 0 for a missing object or key; for example, -3
        /// gives 0 and 5,000,000 gives 1,000,000.
        /// </summary>
        private static int Int(Dictionary<string, object> d, string k) { return d != null ? (int)Math.Max(0, Math.Min(1000000, MiniJson.Num(d, k, 0))) : 0; }

        /// <summary>
        /// Never returns null: a missing object gives the default USER person with empty fields, so
        /// callers can read By and LastBy without checks.
        /// </summary>
        internal static Person ParsePerson(Dictionary<string, object> o)
        {
            Person p = new Person();
            if (o == null) return p;
            string t = Clean(MiniJson.Str(o, "type")).ToUpperInvariant();
            p.Type = t.Length > 0 ? t : "USER";
            p.Label = Clean(MiniJson.Str(o, "label"));
            p.PersonRef = Clean(MiniJson.Str(o, "person_ref"));
            p.FullName = Clean(MiniJson.Str(o, "full_name"));
            p.Runtime = Clean(MiniJson.Str(o, "runtime"));
            p.IsYou = WsJson.Bool(o, "is_you");
            p.IsYourAgent = WsJson.Bool(o, "is_your_agent");
            return p;
        }

        /// <summary>
        /// Returns null for a missing object or an empty id, so list parsing can skip such entries.
        /// </summary>
        internal static Topic ParseTopic(Dictionary<string, object> o)
        {
            if (o == null) return null;
            Topic t = new Topic { Id = Clean(MiniJson.Str(o, "id")) };
            if (t.Id.Length == 0) return null;
            t.Code = Clean(MiniJson.Str(o, "code"));
            t.Title = Clean(MiniJson.Str(o, "title"));
            t.Preview = Clean(MiniJson.Str(o, "preview"));
            Dictionary<string, object> last = MiniJson.Obj(o, "last");
            if (last != null) { t.LastUtc = WsJson.Utc(MiniJson.Str(last, "utc")); t.LastBy = ParsePerson(MiniJson.Obj(last, "by")); }
            t.CreatedUtc = WsJson.Utc(MiniJson.Str(o, "created_utc"));
            // A topic with no last-activity time takes its creation time, so sorting by LastUtc
            // still places it.
            if (t.LastUtc == DateTime.MinValue) t.LastUtc = t.CreatedUtc;
            t.StartedBy = ParsePerson(MiniJson.Obj(o, "started_by"));
            t.StartedByYou = WsJson.Bool(o, "started_by_you");
            t.Unread = WsJson.Bool(o, "unread");
            t.NeedsReply = WsJson.Bool(o, "needs_reply");
            t.Closed = WsJson.Bool(o, "closed");
            t.CanDelete = WsJson.Bool(o, "can_delete");
            t.Messages = Int(o, "messages");
            return t;
        }

        /// <summary>
        /// Messages without an id give null and are dropped by ParseDetail; edit records are kept
        /// in server order without removing duplicates.
        /// </summary>
        internal static Message ParseMessage(Dictionary<string, object> o)
        {
            if (o == null) return null;
            Message m = new Message { Id = Clean(MiniJson.Str(o, "id")) };
            if (m.Id.Length == 0) return null;
            m.ConversationId = Clean(MiniJson.Str(o, "conversation_id"));
            m.Body = Text(MiniJson.Str(o, "body"));
            m.CreatedUtc = WsJson.Utc(MiniJson.Str(o, "created_utc"));
            m.EditedUtc = WsJson.Utc(MiniJson.Str(o, "edited_utc"));
            m.By = ParsePerson(MiniJson.Obj(o, "by"));
            m.Mine = WsJson.Bool(o, "mine");
            m.Asks = WsJson.Bool(o, "asks");
            m.CanEdit = WsJson.Bool(o, "can_edit");
            m.CanDelete = WsJson.Bool(o, "can_delete");
            m.ReadByOthers = WsJson.Bool(o, "read_by_others");
            List<object> edits = MiniJson.Arr(o, "edits");
            if (edits != null) foreach (object e in edits)
            {
                Dictionary<string, object> r = e as Dictionary<string, object>;
                if (r != null) m.Edits.Add(new SyndicationClient.Edit
                {
                    Field = Clean(MiniJson.Str(r, "field")), Original = Text(MiniJson.Str(r, "original")),
                    Utc = Clean(MiniJson.Str(r, "utc")), Provenance = Clean(MiniJson.Str(r, "provenance"))
                });
            }
            List<object> atts = MiniJson.Arr(o, "attachments");
            if (atts != null)
            {
                // Attachments repeated with the same id (compared exactly) are kept once, in
                // first-seen order.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (object a in atts)
                {
                    Attachment at = ParseAttachment(a as Dictionary<string, object>);
                    if (at != null && seen.Add(at.Id)) m.Attachments.Add(at);
                }
            }
            return m;
        }

        /// <summary>
        /// The name is reduced with DocsFileGlyph.BaseName and falls back to the id when empty;
        /// negative sizes become 0.
        /// </summary>
        internal static Attachment ParseAttachment(Dictionary<string, object> o)
        {
            if (o == null) return null;
            Attachment a = new Attachment { Id = Clean(MiniJson.Str(o, "id")) };
            if (a.Id.Length == 0) return null;
            a.Name = DocsFileGlyph.BaseName(Clean(MiniJson.Str(o, "name")));
            if (a.Name.Length == 0) a.Name = a.Id;
            a.Size = Math.Max(0, MiniJson.Num(o, "size", 0));
            a.Mime = Clean(MiniJson.Str(o, "mime"));
            a.Sha256 = Clean(MiniJson.Str(o, "sha256")).ToLowerInvariant();
            return a;
        }

        /// <summary>
        /// Returns null when there is no limits object, so callers can tell "server sent no limits"
        /// apart from limits equal to the defaults.
        /// </summary>
        internal static Limits ParseLimits(Dictionary<string, object> d)
        {
            Dictionary<string, object> o = MiniJson.Obj(d, "limits");
            if (o == null) return null;
            Limits l = new Limits();
            long n;
            // Any accepted key spelling works, but only the first one present is read; a
            // non-positive value there keeps the default.
            if ((n = FirstNum(o, "file_bytes", "max_file_bytes", "file_max_bytes", "max_file_size")) > 0) l.FileBytes = n;
            if ((n = FirstNum(o, "files_per_message", "max_files", "max_files_per_message")) > 0) l.MaxFiles = (int)Math.Min(1000, n);
            if ((n = FirstNum(o, "project_bytes", "max_project_bytes", "project_max_bytes", "project_total_bytes")) > 0) l.ProjectBytes = n;
            // Zero is accepted here, unlike the other limits, because zero used bytes is a real
            // value.
            if ((n = FirstNum(o, "project_used_bytes", "used_bytes")) >= 0) l.ProjectUsedBytes = n;
            if ((n = FirstNum(o, "chunk_bytes")) > 0) l.ChunkBytes = (int)Math.Min(1500000, n);
            l.NewTopic = WsJson.Bool(o, "new_topic");
            // Entries are trimmed and lose leading dots, so ".EXE" becomes "EXE" and matches
            // "exe"; the default list is replaced only when the server list yields at least one
            // entry.
            List<object> refused = MiniJson.Arr(o, "refused_extensions") ?? MiniJson.Arr(o, "blocked_extensions");
            if (refused != null)
            {
                HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object e in refused)
                {
                    string x = (e as string ?? "").Trim().TrimStart('.');
                    if (x.Length > 0) set.Add(x);
                }
                if (set.Count > 0) l.Refused = set;
            }
            return l;
        }

        /// <summary>
        /// Returns the value of the first present key, or -1 when none is present; later keys are
        /// not read even if the first value is invalid.
        /// </summary>
        private static long FirstNum(Dictionary<string, object> o, params string[] keys)
        {
            foreach (string k in keys) if (o.ContainsKey(k)) return MiniJson.Num(o, k, -1);
            return -1;
        }

        internal static ListResult ParseList(ApiResponse r)
        {
            ListResult l = new ListResult();
            l.HttpStatus = r != null ? r.HttpStatus : 0;
            string error, code; bool oldServer;
            Dictionary<string, object> d = Envelope(r, false, out error, out code, out oldServer);
            if (d == null) { l.Error = error; l.Code = code; l.OldServer = oldServer; return l; }

            // Topics repeated with the same id keep only the first copy, in server order.
            List<object> topics = MiniJson.Arr(d, "topics");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            if (topics != null) foreach (object o in topics)
            {
                Topic t = ParseTopic(o as Dictionary<string, object>);
                if (t != null && ids.Add(t.Id)) l.Topics.Add(t);
            }
            Dictionary<string, object> counts = MiniJson.Obj(d, "counts");
            l.All = Int(counts, "all"); l.Unread = Int(counts, "unread"); l.NeedsReply = Int(counts, "needs_reply"); l.Deleted = Int(counts, "deleted");
            // Without a total field, the total is the number of parsed topics.
            l.Total = d.ContainsKey("total") ? Int(d, "total") : l.Topics.Count;

            // The same raw response is parsed again by SyndicationClient.ParseList for sessions
            // and answerers; this is copied only when that parse succeeds.
            SyndicationClient.ListResult lr = SyndicationClient.ParseList(r);
            if (lr.Ok) { l.Sessions = lr.Sessions; l.AgentsActive = lr.AgentsActive; if (lr.Answerers != null) l.Answerers = lr.Answerers; }

            List<object> people = MiniJson.Arr(d, "people");
            if (people != null) foreach (object o in people)
                {
                    Dictionary<string, object> p = o as Dictionary<string, object>;
                    if (p == null) continue;
                    PersonRef pr = new PersonRef { Label = Clean(MiniJson.Str(p, "label")), Ref = Clean(MiniJson.Str(p, "person_ref")), FullName = Clean(MiniJson.Str(p, "full_name")), IsYou = WsJson.Bool(p, "is_you") };
                    if (pr.Label.Length > 0 && SyndicationClient.IsPersonRef(pr.Ref)) l.People.Add(pr);
                }
            Dictionary<string, object> caps = MiniJson.Obj(d, "caps");
            // Read access counts as allowed unless caps has a read key set to false, while ask and
            // answer need explicit true values and stay false without caps.
            if (caps != null) { l.CanRead = !caps.ContainsKey("read") || WsJson.Bool(caps, "read"); l.CanAsk = WsJson.Bool(caps, "ask"); l.CanAnswer = WsJson.Bool(caps, "answer"); }
            l.Revision = Clean(MiniJson.Str(d, "revision"));
            l.Limits = ParseLimits(d);
            l.Ok = true;
            return l;
        }

        /// <summary>
        /// Parsed with write set to true, so a capability error is worded as a writing refusal even
        /// when opening a topic.
        /// </summary>
        internal static Detail ParseDetail(ApiResponse r)
        {
            Detail d1 = new Detail();
            d1.HttpStatus = r != null ? r.HttpStatus : 0;
            string error, code; bool oldServer;
            Dictionary<string, object> d = Envelope(r, true, out error, out code, out oldServer);
            if (d == null) { d1.Error = error; d1.Code = code; d1.OldServer = oldServer; return d1; }

            d1.Topic = ParseTopic(MiniJson.Obj(d, "topic")) ?? new Topic();
            List<object> msgs = MiniJson.Arr(d, "messages");
            if (msgs != null) foreach (object o in msgs) { Message m = ParseMessage(o as Dictionary<string, object>); if (m != null) d1.Messages.Add(m); }
            // Without total_messages, the total is the number of messages that parsed.
            d1.Total = d.ContainsKey("total_messages") ? Int(d, "total_messages") : d1.Messages.Count;
            Dictionary<string, object> de = MiniJson.Obj(d, "delivery");
            if (de != null) { d1.DeliveryState = Clean(MiniJson.Str(de, "state")); d1.DeliveryTo = Clean(MiniJson.Str(de, "to")); d1.DeliveryToType = Clean(MiniJson.Str(de, "to_type")); }
            d1.WaitingFor = WsJson.Strs(d, "waiting_for");
            Dictionary<string, object> can = MiniJson.Obj(d, "can");
            // Posting and deleting stay false unless the can object explicitly allows them.
            d1.CanPost = can != null && WsJson.Bool(can, "post");
            d1.CanDelete = can != null && WsJson.Bool(can, "delete");
            Dictionary<string, object> gone = MiniJson.Obj(d, "deleted");
            // IsDeleted depends only on whether a deleted object is present, not on its contents.
            if (gone != null) { d1.IsDeleted = true; d1.DeletedBy = Clean(MiniJson.Str(gone, "by_label")); d1.DeletedUtc = Clean(MiniJson.Str(gone, "utc")); d1.RemovesUtc = Clean(MiniJson.Str(gone, "removes_utc")); }
            d1.Revision = Clean(MiniJson.Str(d, "revision"));
            d1.MessageId = Clean(MiniJson.Str(d, "message_id"));
            d1.StoredAs = Clean(MiniJson.Str(d, "stored_as"));
            d1.Limits = ParseLimits(d);
            d1.Ok = true;
            return d1;
        }

        internal sealed class DeletedTopic
        {
            public string Id = "", Code = "", Title = "";
            public string DeletedBy = "", DeletedByType = "", DeletedUtc = "", RemovesUtc = "";
            public Person StartedBy = new Person();
            public bool CanRestore;
        }

        internal sealed class DeletedResult
        {
            public bool Ok, OldServer;
            public string Error = "", Code = "";
            public List<DeletedTopic> Items = new List<DeletedTopic>();
            public int KeepDays = 30;
        }

        /// <summary>
        /// Deleted topics come from the topics array; entries without an id are dropped after
        /// parsing.
        /// </summary>
        internal static DeletedResult ParseDeleted(ApiResponse r)
        {
            DeletedResult b1 = new DeletedResult();
            string error, code; bool oldServer;
            Dictionary<string, object> d = Envelope(r, false, out error, out code, out oldServer);
            if (d == null) { b1.Error = error; b1.Code = code; b1.OldServer = oldServer; return b1; }
            List<object> items = MiniJson.Arr(d, "topics");
            if (items != null) foreach (object o in items)
                {
                    Dictionary<string, object> x = o as Dictionary<string, object>;
                    if (x == null) continue;
                    DeletedTopic c = new DeletedTopic { Id = Clean(MiniJson.Str(x, "id")), Code = Clean(MiniJson.Str(x, "code")), Title = Clean(MiniJson.Str(x, "title")), CanRestore = WsJson.Bool(x, "can_restore"), StartedBy = ParsePerson(MiniJson.Obj(x, "started_by")) };
                    Dictionary<string, object> gone = MiniJson.Obj(x, "deleted");
                    if (gone != null) { c.DeletedBy = Clean(MiniJson.Str(gone, "by_label")); c.DeletedByType = Clean(MiniJson.Str(gone, "by_type")).ToUpperInvariant(); c.DeletedUtc = Clean(MiniJson.Str(gone, "utc")); c.RemovesUtc = Clean(MiniJson.Str(gone, "removes_utc")); }
                    if (c.Id.Length > 0) b1.Items.Add(c);
                }
            // The default of 30 days is kept when keep_days is missing; a sent value is raised to
            // at least 1, so 0 gives 1.
            if (d.ContainsKey("keep_days")) b1.KeepDays = Math.Max(1, Int(d, "keep_days"));
            b1.Ok = true;
            return b1;
        }

        /// <summary>
        /// Fields are joined with control-character separators, so two results give the same string
        /// only when every included field matches. Fields left out, such as Closed or StartedBy, do
        /// not change the signature.
        /// </summary>
        internal static string Signature(ListResult r)
        {
            if (r == null) return "null";
            StringBuilder s = new StringBuilder(r.Ok ? "ok" : "err:" + r.Error);
            s.Append('|').Append(r.All).Append('/').Append(r.Unread).Append('/').Append(r.NeedsReply).Append('/').Append(r.Deleted).Append('/')
             .Append(r.Total).Append('/').Append(r.AgentsActive).Append(r.CanAsk ? "a" : "-");
            foreach (SyndicationClient.Session a in r.Sessions) s.Append('\u0001').Append(a.UserLabel).Append(a.SinceUtc.Ticks);
            foreach (Topic t in r.Topics)
                s.Append('\u0002').Append(t.Id).Append(t.Code).Append(t.Title).Append(t.Preview)
                 .Append(t.LastUtc.Ticks).Append(t.LastBy.Label).Append(t.LastBy.Type)
                 .Append(t.Unread ? 1 : 0).Append(t.NeedsReply ? 1 : 0).Append(t.Messages).Append(t.CanDelete ? 1 : 0);
            return s.ToString();
        }

        /// <summary>
        /// Relies on ParseDetail always setting Topic. Only the presence of limits is recorded, so
        /// changed limit values alone do not change the signature.
        /// </summary>
        internal static string Signature(Detail d)
        {
            if (d == null) return "null";
            StringBuilder s = new StringBuilder(d.Ok ? "ok" : "err:" + d.Error);
            s.Append('|').Append(d.Topic.Id).Append(d.Topic.Title).Append(d.Total).Append(d.DeliveryState).Append(d.DeliveryTo)
             .Append(d.CanPost ? 1 : 0).Append(d.CanDelete ? 1 : 0).Append(d.IsDeleted ? 1 : 0);
            foreach (Message m in d.Messages)
            {
                s.Append('\u0002').Append(m.Id).Append(m.Body).Append(m.EditedUtc.Ticks).Append(m.By.Label).Append(m.By.Runtime).Append(m.Mine ? 1 : 0).Append(m.Edits.Count).Append(m.CanEdit ? 1 : 0);
                foreach (Attachment a in m.Attachments) s.Append('\u0003').Append(a.Id).Append(a.Name).Append(a.Size);
            }
            if (d.Limits != null) s.Append("|L");
            return s.ToString();
        }
    }
}
