/*
 * Holds the plain data shapes that the messaging area passes between its service layer and its
 * views, plus two pure helpers that work on them. ChatSignature folds a ListResult or a Detail
 * into one string, so a refresh that gives the same string as the previous one can leave the view
 * alone, while a different string causes a redraw. ConvBody splits a message body line by line
 * into alternating prose and code parts. Query produces the Key that identifies an agenda request.
 * Apart from the static lookup tables, nothing here keeps shared state; every type is a mutable
 * holder that callers fill in.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Areas.Syndication
{
    // Plain data. No Avalonia; public fields with safe defaults, so nothing a
    // consumer reads is ever null.
    public static class ChatModel
    {
        // Server ceiling for the list request.
        public const int ListLimit = 100;

        // Closed set of agenda filters.
        public static readonly string[] Filters = { "all", "unread", "needs_reply" };

        // "Last" recency presets shown as pills: Any / Week / Month. Days -> the
        // server's since= window.
        public static readonly int[] SinceDays = { 0, 7, 30 };

        /// <summary>
        /// IsAgent is derived from Type by exact, case-sensitive comparison, so only the upper-case
        /// string AGENT counts as an agent.
        /// </summary>
        public sealed class Person
        {
            public string Type = "USER";       // USER | AGENT | SYSTEM
            public string Label = "";          // display name / @username / runtime
            public string PersonRef = "";
            public string FullName = "";
            public string Runtime = "";
            public bool IsYou;                 // the signed-in human, or an agent acting on their behalf
            public bool IsYourAgent;           // an agent belonging to you (Started By Me)
            public bool IsAgent => Type == "AGENT";
        }

        // One row of a message's edit history.
        public sealed class Edit
        {
            public string Field = "";          // "", "body" or "text"
            public string Original = "";
            public string Utc = "";
            public string Provenance = "";
        }

        public sealed class Attachment
        {
            public string Id = "";
            public string Name = "";
            public long Size;
            public string Mime = "";
            public string Sha256 = "";
        }

        /// <summary>
        /// Edited is true when EditedUtc has moved off MinValue or when Edits holds a body row, so
        /// a translated message counts as edited even without an edit time.
        /// </summary>
        public sealed class Message
        {
            public string Id = "";
            public string ConversationId = "";
            public string Body = "";
            public DateTime CreatedUtc = DateTime.MinValue;
            public DateTime EditedUtc = DateTime.MinValue;   // MinValue until edited
            public Person By = new Person();
            public bool Mine;
            public bool Asks;                  // "needs your answer"
            public bool CanEdit;
            public bool CanDelete;
            public bool ReadByOthers;          // true = no badge (delivered to everyone else)
            public List<Edit> Edits = new List<Edit>();
            public List<Attachment> Attachments = new List<Attachment>();
            public bool Edited => EditedUtc != DateTime.MinValue || BodyEdit() != null;
            public bool Translated => BodyEdit() != null;
            public string Original
            {
                get
                {
                    var e = BodyEdit();
                    return e == null ? "" : e.Original;
                }
            }
            /// <summary>
            /// Returns the first row, in list order, whose Field is empty, body or text, skipping
            /// rows for any other field; null means the body was not changed, which Translated
            /// reads as false and Original reads as an empty string.
            /// </summary>
            Edit BodyEdit()
            {
                foreach (var e in Edits)
                    if (e.Field == "" || e.Field == "body" || e.Field == "text") return e;
                return null;
            }
        }

        // One row of the agenda.
        public sealed class Topic
        {
            public string Id = "";
            public string Code = "";                      // short link code
            public string Title = "";
            public string Preview = "";
            public DateTime LastUtc = DateTime.MinValue;
            public DateTime CreatedUtc = DateTime.MinValue;  // thread start; MinValue if unknown
            public Person LastBy = new Person();
            public Person StartedBy = new Person();
            public bool StartedByYou;
            public bool Unread;                           // server's determination, per reader
            public bool NeedsReply;                       // here you need to ANSWER
            public bool Closed;
            public bool CanDelete;
            public int Messages;
        }

        // One human picker value.
        public sealed class PersonRef
        {
            public string Label = "";
            public string Ref = "";
            public string FullName = "";
            public bool IsYou;
        }

        // A person+agent present on the user's own projects.
        public sealed class Session
        {
            public string Label = "";
            public string UserLabel = "";                 // the canonical Ask target
            public string UserRef = "";
            public string SessionRef = "";
            public string Workstation = "";
            public string Objective = "";
            public string WorkstreamId = "";
            public DateTime SinceUtc = DateTime.MinValue;
            public bool CanAnswer = true;
            public bool CanAnswerKnown;                   // CanAnswer came from the server, not inference
        }

        public sealed class Answerer
        {
            public string Label = "";
            public string UserRef = "";
            public string FullName = "";
            public bool IsYou;
        }

        // The picker value; the fields that do not apply stay empty.
        public sealed class Target
        {
            public bool IsYou;
            public bool IsYouKnown;
            public string Type = "PROJECT";
            public string Label = "";                     // display
            public string UserLabel = "";                 // canonical @login sent to the service
            public string UserRef = "";
            public string WorkstreamId = "";
            public string SessionRef = "";
            public string FullName = "";
        }

        // Attachment rules, with the defaults used until the server sends its own:
        // 20 MB per file / 500 MB per project / 10 files / refused types.
        // `Refused` is a case-insensitive set so each per-file check is a cheap lookup.
        public sealed class Limits
        {
            /// <summary>
            /// Computed in long: 20 * 1024 * 1024 = 20,971,520 bytes, and the project ceiling below
            /// is 524,288,000 bytes.
            /// </summary>
            public const long DefaultFileBytes = 20L * 1024 * 1024;
            public const long DefaultProjectBytes = 500L * 1024 * 1024;
            public const int DefaultMaxFiles = 10;
            /// <summary>
            /// A decimal figure, 1,500,000 bytes, unlike the binary megabytes used for the file and
            /// project limits.
            /// </summary>
            public const int MaxChunkBytes = 1500 * 1000;

            /// <summary>
            /// Extensions are stored without a leading dot, so a lookup has to strip the dot from a
            /// file's extension before checking Refused.
            /// </summary>
            public static readonly string[] DefaultRefused = new string[]
            {
                "exe", "dll", "com", "bat", "cmd", "msi", "scr", "ps1", "psm1", "vbs", "vbe",
                "js", "jse", "wsf", "wsh", "hta", "jar", "sh", "php", "php3", "php4", "php5",
                "phtml", "phar", "asp", "aspx", "ashx", "asmx", "cer", "cgi", "pl", "py",
                "rb", "lnk", "reg",
            };

            public long FileBytes = DefaultFileBytes;
            public long ProjectBytes = DefaultProjectBytes;
            public long ProjectUsedBytes = -1;     // -1 = unknown, do not pre-check
            public int MaxFiles = DefaultMaxFiles;
            public int ChunkBytes = MaxChunkBytes;
            /// <summary>
            /// Built fresh for each instance, so changing one Limits' set does not touch
            /// DefaultRefused or any other Limits.
            /// </summary>
            public HashSet<string> Refused =
                new HashSet<string>(DefaultRefused, StringComparer.OrdinalIgnoreCase);
            public bool NewTopic;
        }

        /// <summary>
        /// Result of one agenda request. When Ok is false, Error and Code carry the reason; Limits
        /// has no initialiser and stays null until it is assigned.
        /// </summary>
        public sealed class ListResult
        {
            public bool Ok;
            public bool OldServer;
            public int HttpStatus;
            public string Error = "";
            public string Code = "";
            public List<Topic> Topics = new List<Topic>();
            public List<Session> Sessions = new List<Session>();
            public List<Answerer> Answerers = new List<Answerer>();
            public List<PersonRef> People = new List<PersonRef>();
            public bool CanRead = true;
            public string Revision = "";
            public int Total;
            public int All;
            public int Unread;
            public int NeedsReply;
            public int Deleted;
            public int AgentsActive;
            public bool CanAsk;
            public bool CanAnswer;
            public Limits Limits;
        }

        /// <summary>
        /// Result of one topic request. Like ListResult, Limits may be null, and ChatSignature only
        /// records whether it is present.
        /// </summary>
        public sealed class Detail
        {
            public bool Ok;
            public bool OldServer;
            public int HttpStatus;
            public string Error = "";
            public string Code = "";
            public Topic Topic = new Topic();
            public List<Message> Messages = new List<Message>();
            public int Total;
            public bool CanPost;
            public bool CanDelete;
            public bool IsDeleted;
            public string DeletedBy = "";
            public string DeletedUtc = "";
            public string RemovesUtc = "";
            public Limits Limits;
            public string Revision = "";
            public string DeliveryState = "";
            public string DeliveryTo = "";
            public string DeliveryToType = "";
            public List<string> WaitingFor = new List<string>();
            public string MessageId = "";
            public string StoredAs = "";
        }

        public sealed class DownloadResult
        {
            public bool Ok;
            public bool NoAttachments;
            public int HttpStatus;
            public string Error = "";
            public string Code = "";
            /// <summary>
            /// Bytes has no initialiser and stays null unless a download filled it.
            /// </summary>
            public byte[] Bytes;
            public string Sha256 = "";
        }

        // A trashed topic.
        public sealed class DeletedTopic
        {
            public string Id = "";
            public string Code = "";
            public string Title = "";
            public Person StartedBy = new Person();
            public string DeletedBy = "";
            public string DeletedByType = "";
            public string DeletedUtc = "";
            public string RemovesUtc = "";
            public bool CanRestore;
        }

        public sealed class DeletedResult
        {
            public bool Ok;
            public bool OldServer;
            /// <summary>
            /// Starts at 30 and holds that value until it is set from elsewhere.
            /// </summary>
            public int KeepDays = 30;
            public string Error = "";
            public string Code = "";
            public List<DeletedTopic> Items = new List<DeletedTopic>();
        }

        /// <summary>
        /// Key covers only the agenda request: Filter, the trimmed lower-cased Q, Agent and
        /// SinceDays; AgentLabel is left out, so relabelling the button alone does not change the
        /// key.
        /// </summary>
        public sealed class Query
        {
            public string Filter = "all";
            public string Q = "";
            public string Agent = "";        // user label; "" = every agent, server default
            public string AgentLabel = "";   // the label rendered into the button, fixed at pick time
            public int SinceDays;            // 0 = no date limit (server default); >0 = last N days
            /// <summary>
            /// Example: Filter all, Q " Foo ", Agent empty and SinceDays 7 give the key all|foo||7.
            /// FilterCount then counts 1, and Narrowed is true because of the search text.
            /// </summary>
            public string Key
                => Filter + "|" + (Q ?? "").Trim().ToLowerInvariant() + "|" + Agent + "|" + SinceDays.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // How many of the secondary filters (agent, recency) are non-default.
            public int FilterCount
                => (Agent.Length > 0 ? 1 : 0) + (SinceDays > 0 ? 1 : 0);

            // True when anything but the defaults is on: filter / agent / recency / search.
            public bool Narrowed
                => (Q ?? "").Trim().Length > 0 || FilterCount > 0 || Filter != "all";

            /// <summary>
            /// Copies all five fields into a new Query, so editing the copy never moves the
            /// original's Key.
            /// </summary>
            public Query Copy() => new Query { Filter = Filter, Q = Q, Agent = Agent, AgentLabel = AgentLabel, SinceDays = SinceDays };
        }

        // One file the user has chosen to attach.
        public sealed class Pick
        {
            public string Path = "";
            public string Name = "";
            public long Size;
            public string UploadedId = "";  // filled once it is on the server
        }

        // A line shown under the attach list.
        public sealed class AttachNote
        {
            public string Text = "";
            public bool Error;
        }

        public sealed class Evidence
        {
            public string Ref = "";
            public string Text = "";
        }

        public sealed class Suggestion
        {
            public string Id = "";
            public string Kind = "";
            public string KindLabel = "";
            public string Subject = "";
            public string Question = "";
            public string Why = "";
            /// <summary>
            /// New suggestions start at medium until a relevance is set.
            /// </summary>
            public string Relevance = "medium";
            public List<Evidence> Evidence = new List<Evidence>();
            public string ToLabel = "";
            public string ToUserRef = "";
            public string AskToLabel = "";
            public string AskToRef = "";
            public string AskToRole = "";
            public string AskToReason = "";
            public string AskQuestion = "";
            public string GeneratedUtc = "";
            public string ProposerLabel = "";
            public string ProposerType = "";
            public string ProposerRef = "";
            public string SuggestedUtc = "";
            public bool PreviouslyDismissed;
            /// <summary>
            /// An ask can be offered only when the target ref, its label and the question are all
            /// non-empty; AskToRole and AskToReason are optional.
            /// </summary>
            public bool HasAsk
                => AskToRef.Length > 0 && AskToLabel.Length > 0 && AskQuestion.Length > 0;
        }

        public sealed class SuggestionList
        {
            public bool Ok;
            public bool OldServer;
            public int HttpStatus;
            public string Error = "";
            public string Code = "";
            public List<Suggestion> Items = new List<Suggestion>();
            public string GeneratedUtc = "";
            public int DismissedCount;
        }

        public sealed class WriteResult
        {
            public bool Ok;
            public bool OldServer;
            public int HttpStatus;
            public string Error = "";
            public string Code = "";
            /// <summary>
            /// Remaining and DismissedCount stay at -1, a value no real count takes, unless a
            /// response sets them.
            /// </summary>
            public int Remaining = -1;
            public int DismissedCount = -1;
            public bool Visible;
        }

        public sealed class DismissedItem
        {
            public string Id = "";
            public string Section = "";
            public string Title = "";
            public string KindLabel = "";
            public string Reason = "";
            public string DismissedUtc = "";
            public string ByLabel = "";
            public string RemovesUtc = "";
        }

        public sealed class DismissedList
        {
            public bool Ok;
            public bool OldServer;
            public int HttpStatus;
            public int DeletedCount;
            public string Error = "";
            public string Code = "";
            public List<DismissedItem> Items = new List<DismissedItem>();
        }
    }

    // What an agenda refresh compares against the last one, to decide whether
    // to swap the body in place or leave it untouched. Kept to the fields the
    // row, header and counts actually show.
    internal static class ChatSignature
    {
        // An unexpected exception (e.g. from a wrong JSON shape) returns a unique
        // sentinel prefixed '!', so it never matches any prior signature and the
        // result is always rendered.
        internal static string SafeOf(ChatModel.ListResult r)
        {
            // The sentinel is '!' followed by the 32 hex digits of a Guid in N format, so it
            // differs on every failure.
            try { return Of(r); }
            catch { return "!" + Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Builds the agenda signature from the header counts, then one record per session and one
        /// per topic; each record starts with a control character, U+0001 for sessions and U+0002
        /// for topics. Fields inside a record are appended with no separator, because the string is
        /// only compared for equality and is never parsed back. Changing a shown field, the list
        /// order or a list's length changes the result.
        /// </summary>
        internal static string Of(ChatModel.ListResult r)
        {
            // A null result gives the fixed string null, so two null results in a row compare
            // equal and nothing is redrawn.
            if (r == null) return "null";
            // On failure only Error is folded in, so two failures with the same text but a
            // different HttpStatus or Code give the same prefix.
            var b = new System.Text.StringBuilder(r.Ok ? "ok" : "err:" + r.Error);
            // Example: All 12, Unread 3, NeedsReply 1, Deleted 0, Total 12, AgentsActive 2 and
            // CanAsk true give ok|12/3/1/0/12/2a before any records.
            b.Append('|').Append(r.All).Append('/').Append(r.Unread).Append('/')
             .Append(r.NeedsReply).Append('/').Append(r.Deleted).Append('/')
             .Append(r.Total).Append('/').Append(r.AgentsActive).Append(r.CanAsk ? "a" : "-");
            // who is around matters to the picker, so it has to move the signature
            foreach (var s in r.Sessions)
                b.Append('\u0001').Append(s.UserLabel).Append(s.SinceUtc.Ticks);
            // Closed, StartedBy, CreatedUtc and StartedByYou are not part of a topic record, so a
            // change to only those fields leaves the signature as it was. Times go in as Ticks so
            // the text does not depend on culture formatting.
            foreach (var t in r.Topics)
                b.Append('\u0002').Append(t.Id).Append(t.Code).Append(t.Title).Append(t.Preview)
                 .Append(t.LastUtc.Ticks).Append(t.LastBy.Label).Append(t.LastBy.Type)
                 .Append(t.Unread ? 1 : 0).Append(t.NeedsReply ? 1 : 0).Append(t.Messages).Append(t.CanDelete ? 1 : 0);
            return b.ToString();
        }

        internal static string SafeOf(ChatModel.Detail d)
        {
            try { return Of(d); }
            catch { return "!" + Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Uses the same scheme for one topic: a header with the id, title, total, delivery state
        /// and permissions, then one U+0002 record per message with a U+0003 record nested for each
        /// attachment. Only the number of Edits is recorded, so a change to an existing edit row
        /// alone does not move the signature. Asks, ReadByOthers, WaitingFor and DeliveryToType are
        /// not recorded either.
        /// </summary>
        internal static string Of(ChatModel.Detail d)
        {
            // As with the list, a null detail gives the fixed string null.
            if (d == null) return "null";
            var b = new System.Text.StringBuilder(d.Ok ? "ok" : "err:" + d.Error);
            b.Append('|').Append(d.Topic.Id).Append(d.Topic.Title).Append(d.Total)
             .Append(d.DeliveryState).Append(d.DeliveryTo)
             .Append(d.CanPost ? 1 : 0).Append(d.CanDelete ? 1 : 0)
             .Append(d.IsDeleted ? 1 : 0);
            foreach (var m in d.Messages)
            {
                b.Append('\u0002').Append(m.Id).Append(m.Body).Append(m.EditedUtc.Ticks)
                 .Append(m.By.Label).Append(m.By.Runtime).Append(m.Mine ? 1 : 0)
                 .Append(m.Edits.Count).Append(m.CanEdit ? 1 : 0);
                foreach (var a in m.Attachments)
                    b.Append('\u0003').Append(a.Id).Append(a.Name).Append(a.Size);
            }
            // Limits rides in through the composer; only its presence is counted,
            // its contents are not string-formatted every time.
            if (d.Limits != null) b.Append("|L");
            return b.ToString();
        }
    }

    // Pure split of a plain-text message body into prose and code, for the detail
    // renderer. Fenced blocks (```) render as code, and so do Markdown indented
    // blocks (four spaces or a tab).
    public static class ConvBody
    {
        /// <summary>
        /// One run of consecutive lines, either prose or code, joined with \n; fence lines are
        /// never kept in Text.
        /// </summary>
        public sealed class Part
        {
            public bool Code;
            public string Text = "";
        }

        /// <summary>
        /// Walks the lines once using two mode flags, collecting lines in cur and emitting a Part
        /// through flush each time the mode changes. Example: "Run:\n```\nx = 1\n```\nDone" gives
        /// prose "Run:", code "x = 1" and prose "Done".
        /// </summary>
        public static List<Part> Split(string text)
        {
            var parts = new List<Part>();
            // Windows line endings are normalised first; a lone \r is not, so it stays inside the
            // line. A null or empty body produces an empty list.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            var cur = new System.Text.StringBuilder();
            bool inFence = false, inIndented = false;

            // flush reads the shared builder and then empties it. A buffer holding only whitespace
            // is discarded, so back-to-back mode changes never add an empty part.
            Action<bool> flush = delegate (bool code)
            {
                string s = cur.ToString();
                // A code block keeps its leading lines exactly; only trailing
                // blank lines are structural. Prose is trimmed at both ends.
                s = code ? s.TrimEnd('\n') : s.Trim('\n');
                if (s.Trim().Length > 0)
                    parts.Add(new Part { Code = code, Text = s });
                cur.Length = 0;
            };

            foreach (string ln in lines)
            {
                // A fence is recognised after leading whitespace by its first three backticks
                // only, so ```csharp also opens a fence and its tag is dropped along with the
                // line.
                bool fence = ln.TrimStart().StartsWith("```", StringComparison.Ordinal);

                if (fence)
                {
                    if (inFence)
                    {
                        flush(true); inFence = false;   // closing fence
                    }
                    else
                    {
                        // Opening a fence first closes an open indented block as code and then
                        // flushes pending prose; after the indented flush, the prose flush finds
                        // an empty buffer and adds nothing.
                        if (inIndented) { flush(true); inIndented = false; }
                        flush(false);
                        inFence = true;                 // out
                    }
                    continue;
                }

                // Inside a fence, lines are kept exactly, indentation and blank lines included,
                // and no indented-block detection runs.
                if (inFence) { cur.Append(ln).Append('\n'); continue; }

                // An indented block runs until the next non-blank line that is not
                // indented; blank lines inside it stay in the block.
                bool indent =
                    (ln.StartsWith("    ", StringComparison.Ordinal)
                     || ln.StartsWith("\t", StringComparison.Ordinal))
                    && ln.Trim().Length > 0;

                // Entering an indented block flushes pending prose. A block ends only at a
                // non-blank line that is not indented, so two indented lines with a blank line
                // between them form one code part.
                if (indent && !inIndented)
                {
                    flush(false); inIndented = true;    // out
                }
                else if (!indent && inIndented && ln.Trim().Length > 0)
                {
                    flush(true); inIndented = false;    // back
                }
                // Only indented lines lose their prefix, either one tab or the first four spaces;
                // blank lines inside a block are kept as they are. Example: "\tfoo" becomes "foo",
                // and six spaces before "bar" leave two.
                cur.Append((inIndented && indent)
                    ? (ln.StartsWith("\t", StringComparison.Ordinal) ? ln.Substring(1) : ln.Substring(4))
                    : ln).Append('\n');
            }
            // Whatever is left at the end is emitted as code if a fence or an indented block is
            // still open, including an unclosed fence, and as prose otherwise.
            flush(inFence || inIndented);
            return parts;
        }

        // True when the text contains any code, the only case the renderer spends
        // code-view work on.
        public static bool HasCode(string text)
        {
            // Runs the full Split, so it costs as much as producing the parts; it stops at the
            // first code part.
            foreach (Part p in Split(text))
                if (p.Code) return true;
            return false;
        }
    }
}
