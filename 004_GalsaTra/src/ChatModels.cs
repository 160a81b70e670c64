/*
 * Builds the conversations window's wording and handles its attachments. ChatText turns people,
 * topics, dates and limits into display strings. ChatAttach reuses those sentences as refusals
 * when it checks picked files against a ChatClient.Limits: kind, count, per-file size and room
 * left in the project. UploadAll then sends each pick through a caller-supplied send function as a
 * begin request, base64 chunks and an end request, checking byte counts and SHA-256, and writes
 * each finished upload's id back onto its Pick so a retry sends only the rest. ConvBody splits
 * message text into prose and code parts, and DeletedText words the deleted-conversation lines;
 * none of these classes keeps state of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using GalsaTra;

namespace GalsaTra {
    // The text of the Conversations window: its titles and hints, who or what someone in it is
    // called, and how a date is read ("10:42", "Yesterday", "7 May"), listed here in one place
    // so the window draws no words of its own and so the phrasing can be checked without
    // starting one.
    internal static class ChatText {

        internal const string Title = "Conversations";
        internal const string Subtitle = "Messages between the team and this project's agents.";
        internal const string TitleTip = "Conversations between the project's team and its agents";
        internal const string AddQuestion = "Add question";
        internal const string SearchCue = "Search conversations...";
        internal const string FiltersText = "Filters";
        internal const string AgentMenu = "Agent";
        internal const string DateMenu = "Date";
        internal const string Anyone = "Anyone";
        internal const string ClearFilters = "Clear filters";
        internal const string PageMenuTip = "More";
        internal const string ReplyNeeded = "Waiting for your reply";
        internal const string ReplyNeededTip = "Conversations waiting for a reply from you or your agent";
        internal const string UnreadTip = "Unread";
        internal const string BackToList = "← Conversations";
        internal const string ComposerCue = "Write a message...";
        internal const string SendText = "Send";
        internal const string SaveText = "Save";
        internal const string CancelText = "Cancel";
        internal const string EditText = "Edit";
        internal const string EditedText = "Edited";
        internal const string CopyTip = "Copy";
        internal const string CopiedTip = "Copied";
        internal const string DeleteMessageText = "Delete";
        internal const string DeleteMessageConfirm = "Delete this message? Nobody has read it yet.";
        internal const string EditingText = "Editing your message";
        internal const string OriginalCaption = "Original message";
        internal const string DeleteConversation = "Delete conversation";
        internal const string CopyTopicCode = "Copy topic code";
        /// <summary>
        /// The 30 days in this sentence and in DeletedIntro is typed into the text, not read from
        /// DeletedText.KeepDays, so changing one leaves the other as it was.
        /// </summary>
        internal const string DeleteConfirm = "Delete this conversation? You can restore it from Deleted conversations for 30 days.";
        internal const string DeleteYes = "Delete";
        internal const string DeleteKeep = "Keep";
        internal const string DeletedNotice = "This conversation was deleted.";
        internal const string LoadingConversation = "Loading the conversation…";

        /// Filters button text, with the count of filters in use.
        internal static string FiltersLabel(int n) {
            // Zero or a negative count gives the bare word; 2 gives "Filters · 2", with the number
            // in invariant digits whatever the machine's culture.
            return n <= 0
                ? FiltersText
                : FiltersText + " · " + n.ToString(CultureInfo.InvariantCulture);
        }
        internal const string LoadingList = "Loading conversations…";
        internal const string ListError = "Couldn't load conversations";
        internal const string ConversationError = "Couldn't load this conversation";
        internal const string Retry = "Try again";
        internal const string EmptyTitle = "No conversations yet.";
        internal const string EmptyText = "Ask one of the project's agents something with Add question: the conversation stays with the project.";
        internal const string NoMatch = "No conversations match.";
        internal const string ClearSearch = "Clear search and filters";
        internal const string ReadOnly = "Your role on this project can read these conversations, not write in them.";
        internal const string Delivered = "Delivered";
        internal const string NewTitle = "New conversation";
        internal const string AskLabel = "Ask";
        internal const string SubjectLabel = "Subject (optional)";
        internal const string QuestionCue = "Write your question...";
        internal const string AskPlaceholder = "Choose who should answer";
        internal const string AllAgents = "All agents";
        internal const string ChooseFirst = "Choose who should answer.";
        internal const string SuggestionsTitle = "Suggestions";
        internal const string DeletedTitle = "Deleted conversations";
        internal const string DeletedIntro = "Deleted conversations are no longer listed or sent to the agents. Each one is removed permanently 30 days after it was deleted; until then, who started it can restore it.";
        internal const string DeletedEmpty = "No deleted conversations.";
        internal static string DeletedMenu(int n) {
            // 0 gives "Deleted conversations"; 3 gives "Deleted conversations (3)".
            return DeletedTitle + (n > 0 ? " (" + n.ToString(CultureInfo.InvariantCulture) + ")" : "");
        }
        internal const string Restore = "Restore";
        internal const string Purge = "Delete permanently";
        internal const string PurgeConfirm = "Delete this conversation permanently? Its messages are removed for good.";
        internal const string SecretNote = "Never type passwords or keys.";
        internal const string AgentRuntimeFallback = "Agent";
        internal const string AttachTip = "Attach files";
        internal const string AttachDialogTitle = "Attach files";
        internal const string SaveDialogTitle = "Save attachment";
        internal const string NoAttachmentsServer = "This GalsaTra server has no attachments yet.";
        internal const string Downloading = "Downloading…";

        /// <summary>
        /// Being parallel, the entries are matched by position, so they must keep the same order
        /// and number as the values they label.
        /// </summary>
        internal static readonly string[] FilterLabels = { // parallel to ChatView.Filters
            "All", "Unread", "Waiting"
        };
        internal static readonly string[] DateLabels = { // parallel to ChatView.Dates
            "Any time", "Last 7 days", "Last 30 days"
        };

        /// "Edited · 09:40", or just "Edited" when the date reads unknown.
        internal static string EditedAt(DateTime utc, DateTime nowUtc) {
            // When returns "" only for DateTime.MinValue, which this code uses for an unknown
            // time, so that is the one case that drops the time.
            string w = When(utc, nowUtc, true);
            return w.Length > 0 ? EditedText + " · " + w : EditedText;
        }

        /// What a conversation is waiting on: "Waiting for Cyber Designer (agent)",
        /// "Waiting for the agents" or "Waiting for an agent".
        internal static string Waiting(string toType, string to) {
            // A null name counts as empty, and the type test is exact and case-sensitive: "person"
            // with no name, or any type other than "all", reads "Waiting for an agent".
            if (toType == "person" && (to ?? "").Length > 0) return "Waiting for " + to + " (agent)";
            return toType == "all" ? "Waiting for the agents" : "Waiting for an agent";
        }

        /// Who a person is, in the words the conversations use ("You", "Name (agent)").
        internal static string Name(ChatClient.Person p) {
            // SYSTEM is tested first, so a system participant reads the same whatever its other
            // flags; "You" needs both the USER type and IsYou.
            if (p == null) return "Someone";
            if (p.Type == "SYSTEM") return "GalsaTra";
            if (p.Type == "USER" && p.IsYou) return "You";
            // Unlike PersonLabel, the label is shown even when it reads like a technical id, and
            // an agent gets " (agent)" after it.
            string label = p.Label.Length > 0 ? p.Label : (p.IsAgent ? "An agent" : "Someone");
            return p.IsAgent ? label + " (agent)" : label;
        }

        /// Who a participant is, for the places that keep a single line: the label, or, when it
        /// is missing or reads like a technical id, "An agent" / "Someone". Nothing here echoes
        /// an agt_ id.
        internal static string PersonLabel(ChatClient.Person p) {
            if (p == null) return "Someone";
            if (p.Type == "SYSTEM") return "GalsaTra";
            // An agent labelled "agt_42" (or "AGT_42", since LooksTechnical ignores case) reads
            // "An agent"; a person with no label reads "Someone". No suffix is added here.
            if (p.Label.Length > 0 && !LooksTechnical(p.Label)) return p.Label;
            return p.IsAgent ? "An agent" : "Someone";
        }

        /// A message's sender: the label, and for an agent its runtime beside it ("An agent ·
        /// Agent"); a runtime that reads like an id is just not shown.
        internal static string Sender(ChatClient.Person p) {
            if (p == null) return "Someone";
            if (p.Type == "SYSTEM") return "GalsaTra";
            string label = PersonLabel(p);
            if (!p.IsAgent) return label;
            // Example: label "Cyber Designer" with runtime "" or "wsi_9" gives "Cyber Designer ·
            // Agent"; a readable runtime replaces the fallback word. People get the label alone.
            string runtime = (p.Runtime ?? "").Trim();
            return label + " · " + (runtime.Length > 0 && !LooksTechnical(runtime) ? runtime : AgentRuntimeFallback);
        }

        /// "10:42" for today, "Yesterday", "7 May" for this year, "7 May 2026" for older.
        internal static string When(DateTime utc, DateTime nowUtc, bool withTime) {
            // DateTime.MinValue stands for an unknown time and yields "", which EditedAt, RowWho
            // and AgentsLine test by length to drop their separator.
            if (utc == DateTime.MinValue) return "";
            // Both instants move to the machine's local zone before the day comparisons, so Today
            // and Yesterday follow the local calendar; a value of Unspecified kind is taken as UTC
            // by ToLocalTime.
            DateTime when = utc.ToLocalTime();
            DateTime now = nowUtc.ToLocalTime();
            string clock = when.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Worked example, local now 8 May 2026 15:00: 09:40 that day gives "09:40"; 7 May
            // 09:40 gives "Yesterday 09:40", or "Yesterday" without time; 1 March takes the "d
            // MMM" form; a 2025 date adds the year. A time later than today also falls to the date
            // forms.
            if (when.Date == now.Date) return clock;
            if (when.Date == now.Date.AddDays(-1)) return withTime ? "Yesterday " + clock : "Yesterday";
            string date = when.Year == now.Year
                ? when.ToString("d MMM", Sem.En)
                : when.ToString("d MMM yyyy", Sem.En);
            return withTime ? date + " " + clock : date;
        }

        /// The date a divider names: "Today", "Yesterday", or the date.
        internal static string Day(DateTime utc, DateTime nowUtc) {
            // Same local-day rule as When but without the clock; dates this year carry the weekday
            // ("ddd d MMM"), older ones the year instead.
            DateTime when = utc.ToLocalTime();
            DateTime now = nowUtc.ToLocalTime();
            if (when.Date == now.Date) return "Today";
            if (when.Date == now.Date.AddDays(-1)) return "Yesterday";
            return when.Year == now.Year
                ? when.ToString("ddd d MMM", Sem.En)
                : when.ToString("d MMM yyyy", Sem.En);
        }

        /// "Cyber Designer · 10:42": who last spoke in the conversation, and when; a technical
        /// label is never echoed.
        internal static string RowWho(ChatClient.Topic t, DateTime nowUtc) {
            // A null LastBy reads "Someone" through PersonLabel, and an unknown LastUtc leaves the
            // name without " · ".
            if (t == null) return "";
            string when = When(t.LastUtc, nowUtc, true);
            return PersonLabel(t.LastBy) + (when.Length > 0 ? " · " + when : "");
        }

        /// The conversation's subject in the detail's title row.
        internal static string DrawerTitle(ChatClient.Topic t) {
            if (t == null) return "";
            // An empty title shows "(no title)" rather than a blank title row.
            return t.Title.Length > 0 ? t.Title : "(no title)";
        }

        internal const string LoadingAttachments = "Loading attachments…";

        internal static string Uploading(int files, int percent) {
            // Only the percent is clamped to 0..100 (130 shows 100%, -5 shows 0%); the file count
            // is shown as given, with "file" only for exactly 1.
            return "Uploading " + files.ToString(CultureInfo.InvariantCulture)
                + (files == 1 ? " file" : " files") + "... "
                + Math.Max(0, Math.Min(100, percent)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// One line for the conversations' footer: how many agents this project has working on
        /// it right now — "An agent is working on this project" / "2 agents are working…"; ""
        /// when none. Counts the larger of the server's number and the sessions it listed.
        internal static string AgentsLine(ChatClient.ListResult r, DateTime nowUtc) {
            // A missing or failed list gives "", so the footer shows no agent line at all.
            if (r == null || !r.Ok) return "";
            // Taking the larger number means AgentsActive 1 with 3 listed sessions reads "3 agents
            // are working on this project", and AgentsActive 2 with no sessions still reads 2.
            int count = Math.Max(r.AgentsActive, r.Sessions.Count);
            if (count <= 0) return "";
            if (count >= 2) return count.ToString(CultureInfo.InvariantCulture) + " agents are working on this project";
            // With exactly one, the first listed session's UserLabel names it; if the count came
            // from AgentsActive alone, or the label is blank or technical, the generic sentence is
            // used. The since part is added only when SinceUtc is known.
            SyndicationClient.Session s = r.Sessions.Count > 0 ? r.Sessions[0] : null;
            string runtime = s != null ? (s.UserLabel ?? "").Trim() : "";
            if (runtime.Length == 0 || LooksTechnical(runtime)) return "An agent is working on this project";
            string since = s.SinceUtc != DateTime.MinValue ? " · since " + When(s.SinceUtc, nowUtc, true) : "";
            return runtime + " (agent) is working now" + since;
        }

        /// True for a technical id (wsi_…, agt_…, peer_…, usr_…): such a word is a handle the
        /// machine keeps, not something to show.
        internal static bool LooksTechnical(string s) {
            // Null reads as empty and gives false; the value is trimmed and lowercased first, so "
            // USR_7" counts as technical.
            s = (s ?? "").Trim().ToLowerInvariant();
            return s.StartsWith("wsi_", StringComparison.Ordinal)
                || s.StartsWith("agt_", StringComparison.Ordinal)
                || s.StartsWith("peer_", StringComparison.Ordinal)
                || s.StartsWith("usr_", StringComparison.Ordinal);
        }

        /// The filter counter: "" when nothing is filtered, else the number, so a customised
        /// view is visibly different from the whole set of conversations.
        internal static string FilterCount(int n) {
            // Unlike FiltersLabel this gives no word, only the digits, and "" for zero or less.
            return n <= 0 ? "" : n.ToString(CultureInfo.InvariantCulture);
        }

        /// What Copy puts on the clipboard for a message: its words as they are, with its
        /// attachments named after, never the uploads' ids.
        internal static string CopyText(ChatClient.Message m) {
            // A message without attachments copies its body untouched; with attachments, the body
            // is kept only when it has visible text, otherwise the copy is just the attachments
            // line. Example: "See log" with a.txt and b.png gives "See log", a blank line, then
            // "Attachments: a.txt, b.png".
            if (m == null) return "";
            string body = m.Body ?? "";
            if (m.Attachments.Count == 0) return body;
            string files = AttachmentsLine(m.Attachments);
            return body.Trim().Length > 0 ? body + "\n\n" + files : files;
        }

        internal static string AttachmentsLine(List<ChatClient.Attachment> list) {
            var names = new List<string>();
            // A null list gives "Attachments: " with nothing after it; names are joined in list
            // order, unchanged.
            if (list != null) foreach (var a in list) names.Add(a.Name);
            return "Attachments: " + string.Join(", ", names.ToArray());
        }

        /// The user's message when an upload is refused before anything is sent.
        internal static string TooMany(int max) {
            return "You can attach at most " + max.ToString(CultureInfo.InvariantCulture)
                + " files to a message.";
        }
        internal static string TooLarge(string name, long size, long max) {
            // The actual size goes through Size and the limit through LimitSize, so a limit that
            // is a whole number of megabytes prints as a round figure.
            return name + " is " + Size(size) + ": each file can be at most " + LimitSize(max) + ".";
        }
        internal static string RefusedType(string name, string ext) {
            return name + " can't be attached: GalsaTra does not accept ."
                + ext + " files.";
        }
        internal static string EmptyFile(string name) {
            return name + " is empty: there is nothing to attach.";
        }
        internal static string Unreadable(string name) {
            return "GalsaTra could not read " + name + ": check that the file still exists and is not open in another program.";
        }
        internal static string ProjectFull(long max) {
            return "These files don't fit: a project can keep at most " + LimitSize(max) + " of attachments.";
        }

        /// A transfer that ended without an id.
        internal static string UploadFailed(string name, string why) {
            // A reason not ending in '.', '!' or '?' gets a full stop: "timeout" gives "Couldn't
            // upload a.txt: timeout." and a blank reason gives "Couldn't upload a.txt.", each
            // followed by the same closing sentence.
            string w = (why ?? "").Trim();
            if (w.Length > 0 && ".!?".IndexOf(w[w.Length - 1]) < 0) w += ".";
            return "Couldn't upload " + name + (w.Length > 0 ? ": " + w : ".") + " Nothing was sent; your files are still attached.";
        }
        internal static string Saved(string path) {
            return "Saved: " + path;
        }
        internal static string ShaDiffers(string name) {
            return "The downloaded copy of " + name
                + " is not the file that was sent (its SHA-256 differs), so GalsaTra did not save it. Try again.";
        }
        internal static string CouldNotSave(string name) {
            return "GalsaTra could not save " + name + " there: choose another folder.";
        }
        internal static string RemoveFileTip(string name) {
            return "Remove " + name;
        }

        internal static string Size(long bytes) {
            // Negative byte counts are shown as 0.
            return ActivityClient.SizeText(Math.Max(0L, bytes)); // 2.6 KB, 38 MB
        }
        internal static string LimitSize(long bytes) {
            // Binary megabytes are tried first, then decimal ones: 26214400 (25 × 1048576) and
            // 25000000 both print "25 MB", while 1500 or 26214401 fall back to Size.
            if (bytes >= 1048576 && bytes % 1048576 == 0) return (bytes / 1048576).ToString(CultureInfo.InvariantCulture) + " MB";
            if (bytes >= 1000000 && bytes % 1000000 == 0) return (bytes / 1000000).ToString(CultureInfo.InvariantCulture) + " MB";
            return Size(bytes);
        }
    }

    // What can be checked about a file BEFORE it is sent: that GalsaTra takes its kind (the
    // server's refused list), its size, and that the whole of a message's picks fit together.
    // Pure, so the window's button can show the reason and the rules can be exercised without
    // drawing one.
    internal static class ChatAttach {
        /// One chosen file, as the window keeps it: where it is, what to call it, how big it is,
        /// and — once its upload has ended with the server's id — that id, so an attach that
        /// fails part-way (network down, project full) keeps the files already up and the next
        /// send uploads only what is left.
        internal sealed class Pick {
            /// <summary>
            /// UploadedId stays "" until UploadAll receives the server's confirmed attachment; a
            /// non-empty value makes the next UploadAll reuse it instead of sending the file again.
            /// Size is measured when the file is picked, and UploadAll weights progress by it.
            /// </summary>
            public string Path = "", Name = "", UploadedId = "";
            public long Size;
        }

        /// The refused extension a file name carries: any dot-bounded part after the first,
        /// checked from the last one, compared in lower case; "" when the file is acceptable.
        internal static string RefusedExtension(string name, ChatClient.Limits l) {
            // A null Limits is replaced by a new one, so the default values of ChatClient.Limits
            // apply.
            l = l ?? new ChatClient.Limits();
            // Trailing dots and spaces are cut before splitting, so "x.exe." still ends in "exe".
            // Index 0 is never tested: "exe" alone has no extension, while ".exe" splits into ""
            // and "exe" and is tested. For "report.exe.txt", "txt" is tested before "exe", and the
            // first refused part found is returned.
            string[] parts = DocsFileGlyph.BaseName(name ?? "").Trim().TrimEnd('.', ' ').Split('.');
            for (int i = parts.Length - 1; i >= 1; i--) {
                string ext = parts[i].Trim().ToLowerInvariant();
                if (ext.Length > 0 && l.Refused.Contains(ext)) return ext;
            }
            return "";
        }

        /// Adds the dropped/chosen paths to a message's picks, each checked the way the server
        /// would check it (kind, size, the message's total), returning the reasons files were
        /// refused ("" when all of them fit).
        internal static string Add(List<Pick> chosen, IList<string> paths, Func<string, long> sizeOf,
                ChatClient.Limits l) {
            // chosen is changed in place: accepted files are appended to it, and total starts from
            // what it already holds so the project-room test covers earlier picks too.
            l = l ?? new ChatClient.Limits();
            var refused = new List<string>();
            bool tooMany = false;
            long total = 0;
            foreach (var c in chosen) total += c.Size;
            foreach (string p0 in paths ?? new string[0]) {
                if (string.IsNullOrEmpty(p0)) continue;
                bool dup = false;
                // A path already chosen, compared without case, is skipped with no reason given;
                // this also drops a path repeated in the same call once its first copy was
                // accepted.
                foreach (var c in chosen) if (string.Equals(c.Path, p0, StringComparison.OrdinalIgnoreCase)) dup = true;
                if (dup) continue;
                string name = DocsFileGlyph.BaseName(p0);
                // Once MaxFiles picks are held, each further new path only sets tooMany and is
                // checked no further; a single too-many sentence is reported however many there
                // were.
                if (chosen.Count >= l.MaxFiles) { tooMany = true; continue; }
                string refusedExt = RefusedExtension(name, l);
                if (refusedExt.Length > 0) refused.Add(ChatText.RefusedType(name, refusedExt));
                else {
                    long size;
                    // A sizeOf that throws is treated as size -1, so both read as an unreadable
                    // file.
                    try { size = sizeOf(p0); } catch { size = -1; }
                    // Checks run in a fixed order and only the first failure per file is recorded:
                    // readable, non-empty, within FileBytes, then within the room left, which is
                    // ProjectBytes minus ProjectUsedBytes (negative used counts as 0). Example:
                    // ProjectBytes 100, used 60, already chosen 30: a 15-byte file makes 45 > 40
                    // and is refused, while a 10-byte one fits exactly.
                    if (size < 0) refused.Add(ChatText.Unreadable(name));
                    else if (size == 0) refused.Add(ChatText.EmptyFile(name));
                    else if (size > l.FileBytes) refused.Add(ChatText.TooLarge(name, size, l.FileBytes));
                    else if (total + size > l.ProjectBytes - Math.Max(0L, l.ProjectUsedBytes)) refused.Add(ChatText.ProjectFull(l.ProjectBytes));
                    else { chosen.Add(new Pick { Path = p0, Name = name, Size = size }); total += size; }
                }
            }
            // The too-many sentence goes first so it is the reason shown even when other files
            // were refused too.
            if (tooMany) refused.Insert(0, ChatText.TooMany(l.MaxFiles));
            // At most two reasons are spelled out; with four reasons the result is reason 1,
            // reason 2, then "(and 2 more)".
            return refused.Count == 0 ? "" : refused[0] + (refused.Count > 1 ? " " + refused[1] : "") + (refused.Count > 2 ? " (and " + (refused.Count - 2).ToString(CultureInfo.InvariantCulture) + " more)" : "");
        }

        /// The whole-message check for files already chosen: "" when they fit together.
        internal static string Check(List<Pick> chosen, ChatClient.Limits l) {
            // Unlike Add, this reports only the first problem, checks neither empty nor unreadable
            // files, and relies on the Size recorded in each Pick.
            l = l ?? new ChatClient.Limits();
            if (chosen == null || chosen.Count == 0) return "";
            // The count test is strict (> MaxFiles), matching Add, which never lets chosen grow
            // past MaxFiles.
            if (chosen.Count > l.MaxFiles) return ChatText.TooMany(l.MaxFiles);
            long total = 0;
            foreach (var c in chosen) {
                string refusedExt = RefusedExtension(c.Name, l);
                if (refusedExt.Length > 0) return ChatText.RefusedType(c.Name, refusedExt);
                if (c.Size > l.FileBytes) return ChatText.TooLarge(c.Name, c.Size, l.FileBytes);
                total += c.Size;
            }
            // The same room rule as Add: the total of all picks against ProjectBytes less the
            // non-negative ProjectUsedBytes.
            return total > l.ProjectBytes - Math.Max(0L, l.ProjectUsedBytes) ? ChatText.ProjectFull(l.ProjectBytes) : "";
        }

        /// SHA-256 of the bytes, hex — the digest every attachment carries.
        internal static string Sha256Hex(byte[] data) {
            using (var h = SHA256.Create()) {
                // Null data is hashed as an empty array; the digest is written as 64 lower-case
                // hex characters, two per byte.
                byte[] d = h.ComputeHash(data ?? new byte[0]);
                var sb = new StringBuilder(d.Length * 2);
                foreach (byte b in d) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// Uploads what `picks` still need (begin / chunks / end), in order, appending each new
        /// id to `ids` and reporting the progress 0..100 — so a retry after a failure keeps what
        /// already went up (the picks' UploadedId) and only uploads the rest. "" on success;
        /// else the user's-words refusal.
        internal static string UploadAll(List<Pick> picks, string site, string topic,
                                         Func<string, ChatClient.UploadResult> send,
                                         Func<string, byte[]> read, Action<int> progress,
                                         ChatClient.Limits l, out List<string> ids) {
            // ids is assigned first, so even an early failure returns it, holding the ids gathered
            // so far in the order of picks.
            ids = new List<string>();
            l = l ?? new ChatClient.Limits();
            long all = 0, done = 0;
            // Each pick weighs at least 1, so an empty pick still moves progress and all is never
            // 0 when there are picks; with picks of 1000 and 3000 bytes, finishing the first
            // reports 25.
            foreach (var p in picks) all += Math.Max(1, p.Size);
            Action report = () => {
                // Exceptions from the progress callback are swallowed so a failing display cannot
                // stop the upload; with no picks the report is 100.
                if (progress != null) try { progress(all > 0 ? (int)Math.Min(100, done * 100 / all) : 100); } catch { }
            };
            report();
            foreach (var pick in picks) {
                if (pick.UploadedId.Length > 0) { // already up from a previous, failed attempt
                    ids.Add(pick.UploadedId);
                    done += Math.Max(1, pick.Size);
                    report();
                    continue;
                }
                byte[] data;
                // read is called afresh on every attempt, and the bytes are checked again below
                // because they need not match what was measured at pick time; a read that throws
                // counts as unreadable.
                try { data = read(pick.Path); } catch { data = null; }
                if (data == null) return ChatText.Unreadable(pick.Name);
                if (data.Length == 0) return ChatText.EmptyFile(pick.Name);
                if (data.Length > l.FileBytes) return ChatText.TooLarge(pick.Name, data.Length, l.FileBytes);
                // The digest is taken over the bytes actually sent and used twice: declared in the
                // begin request and compared with the server's confirmed digest at the end.
                string sha = Sha256Hex(data);
                // A null reply from send becomes a failed result with a connection message, here
                // and after each chunk and the end, so a missing reply reads as a failure to reach
                // the server.
                var begun = send(ChatClient.UploadBeginBody(site, topic, pick.Name, data.Length, sha)) ?? new ChatClient.UploadResult { Error = "GalsaTra could not reach the server. Check the connection and try again." };
                // A refusal marked NoAttachments gives the server-wide message instead of a
                // per-file one; an Ok reply without an upload id also fails.
                if (!begun.Ok || begun.UploadId.Length == 0)
                    return begun.NoAttachments ? ChatText.NoAttachmentsServer : ChatText.UploadFailed(pick.Name, begun.Ok ? "the server did not open the upload" : begun.Error);
                // The chunk size comes from the begin reply when positive, else from Limits,
                // capped at 1,500,000 bytes and at least 1. Example: 4,000,000 bytes go as chunks
                // 0, 1 and 2 of 1,500,000, 1,500,000 and 1,000,000 bytes.
                int chunk = Math.Max(1, Math.Min(1500000, begun.ChunkBytes > 0 ? begun.ChunkBytes : l.ChunkBytes));
                // doneBase fixes this pick's starting point, so each chunk's progress is computed
                // from it rather than added onto the last value.
                long doneBase = done;
                int index = 0;
                for (int off = 0; off < data.Length; off += chunk) {
                    int take = Math.Min(chunk, data.Length - off);
                    var part = send(ChatClient.UploadChunkBody(site, begun.UploadId, index,
                        Convert.ToBase64String(data, off, take))) ?? new ChatClient.UploadResult { Error = "GalsaTra could not reach the server. Check the connection and try again." };
                    if (!part.Ok) return part.NoAttachments ? ChatText.NoAttachmentsServer : ChatText.UploadFailed(pick.Name, part.Error);
                    // ReceivedBytes must equal the running total sent so far (off + take); a
                    // negative value skips the check. After chunk 1 above the server must report
                    // 3,000,000.
                    if (part.ReceivedBytes >= 0 && part.ReceivedBytes != off + take)
                        return ChatText.UploadFailed(pick.Name, "the server received " + part.ReceivedBytes.ToString(CultureInfo.InvariantCulture) + " bytes instead of " + (off + take).ToString(CultureInfo.InvariantCulture));
                    // Progress inside a file is scaled to the pick's weight rather than to
                    // data.Length, since the bytes read may differ from the recorded size; halfway
                    // through a 3000-byte pick that started at 1000 of 4000, done is 2500.
                    done = doneBase + (long)((double)(off + take) * Math.Max(1, pick.Size) / data.Length);
                    report();
                    index++;
                }
                var ended = send(ChatClient.UploadEndBody(site, begun.UploadId)) ?? new ChatClient.UploadResult { Error = "GalsaTra could not reach the server. Check the connection and try again." };
                if (!ended.Ok || ended.Attachment == null) return ended.NoAttachments ? ChatText.NoAttachmentsServer : ChatText.UploadFailed(pick.Name, ended.Ok ? "the server did not confirm the file" : ended.Error);
                // The returned digest is compared only when the server sends one, ignoring hex
                // case.
                if (ended.Attachment.Sha256.Length > 0 && !string.Equals(ended.Attachment.Sha256, sha, StringComparison.OrdinalIgnoreCase))
                    return ChatText.UploadFailed(pick.Name, "the file arrived damaged (its SHA-256 differs)");
                pick.UploadedId = ended.Attachment.Id; // remembered, so a later failure keeps it
                ids.Add(ended.Attachment.Id);
                // done is set to the exact end of this pick's weight, removing any rounding left
                // by the chunk arithmetic.
                done = doneBase + Math.Max(1, pick.Size);
                report();
            }
            return "";
        }

        /// A name an attachment can be saved under: its base name with the characters a file
        /// name can't hold replaced by "_", or "attachment" when nothing is left.
        internal static string SafeFileName(string name) {
            // Each character that Path.GetInvalidFileNameChars lists for the current platform, and
            // every control character below space, becomes "_"; trailing dots and spaces are then
            // cut, and a name left empty by this becomes "attachment".
            string baseName = DocsFileGlyph.BaseName(name ?? "").Trim();
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(baseName.Length);
            foreach (char ch in baseName)
                sb.Append(Array.IndexOf(invalid, ch) >= 0 || ch < ' ' ? '_' : ch);
            string safe = sb.ToString().Trim().TrimEnd('.', ' ');
            return safe.Length > 0 ? safe : "attachment";
        }

        /// True when the downloaded bytes are the file that was sent.
        internal static bool ShaMatches(ChatClient.Attachment a, byte[] data) {
            // Passing "" means only the attachment's own digest is checked.
            return ShaMatches(a, data, "");
        }

        /// True when the downloaded bytes match the attachment's digest and, when given, the
        /// digest the download's header named.
        internal static bool ShaMatches(ChatClient.Attachment a, byte[] data, string headerSha) {
            // Each digest is checked only when present: an attachment with no Sha256 and no header
            // digest accepts any non-null data. Both comparisons ignore hex case, and the header
            // value is trimmed.
            if (a == null || data == null) return false;
            string sha = Sha256Hex(data);
            if (a.Sha256.Length > 0 && !string.Equals(a.Sha256, sha, StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.IsNullOrEmpty(headerSha) && !string.Equals(headerSha.Trim(), sha, StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }

    // How a message's text is told apart for reading: prose, fenced ``` code, and an indented
    // block ("    code": four leading spaces or a tab — how agents usually send commands) each as
    // their own part, so the window can set code apart from the prose around it. Pure.
    internal static class ConvBody {
        /// The message's words, split into its prose and its code blocks, in order (blank parts
        /// dropped). The fence lines themselves are not kept.
        internal static List<Part> Split(string text) {
            var parts = new List<Part>();
            // Windows line ends are folded to "\n" first, so "\r\n" never splits into stray
            // characters inside a part; a lone "\r" stays as text.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            var cur = new StringBuilder();
            bool fenced = false, indented = false;
            // close ends the current part: prose is trimmed of newlines at both ends, code only at
            // the end so leading blank lines inside a block survive; a part with no visible text
            // is dropped.
            Action<bool> close = code => {
                string s = cur.ToString();
                s = code ? s.TrimEnd('\n') : s.Trim('\n');
                if (s.Trim().Length > 0) parts.Add(new Part { Code = code, Text = s });
                cur.Clear();
            };
            foreach (string raw in lines) {
                // Any line whose trimmed start is ``` is a fence, even with text after it such as
                // "```bash"; that text is discarded with the line. An opening fence first closes
                // what was being gathered, as code if it was an indented block, else as prose.
                if (raw.TrimStart().StartsWith("```", StringComparison.Ordinal)) {
                    if (fenced) { close(true); fenced = false; }
                    else { if (indented) { close(true); indented = false; } else close(false); fenced = true; }
                    continue;
                }
                // Inside a fence every line is kept raw, indentation included, until the next
                // fence line.
                if (fenced) { cur.Append(raw).Append('\n'); continue; }
                // A blank line never counts as indented, so blank lines neither start nor end an
                // indented block; only a non-blank, non-indented line ends it.
                bool indent = (raw.StartsWith("    ", StringComparison.Ordinal)
                               || raw.StartsWith("\t", StringComparison.Ordinal)) && raw.Trim().Length > 0;
                if (indent && !indented) { close(false); indented = true; }
                else if (!indent && indented && raw.Trim().Length > 0) { close(true); indented = false; }
                // Indented lines inside a block lose exactly one level, a leading tab or four
                // spaces, and deeper indentation stays. Example: "Run:\n    npm test\nthen" gives
                // prose "Run:", code "npm test", prose "then".
                cur.Append(indented && indent
                    ? (raw.StartsWith("\t", StringComparison.Ordinal) ? raw.Substring(1) : raw.Substring(4)) : raw).Append('\n');
            }
            // What is left is closed as code when a fence was never closed or an indented block
            // reaches the end, so an unclosed ``` makes the rest of the message code.
            close(fenced || indented);
            return parts;
        }

        /// True when the message contains a code block — a fenced ``` pair, or an indented block
        /// (4+ leading spaces / a tab) such as a command an agent pasted.
        internal static bool HasCode(string text) {
            // Runs the full split, so its answer always agrees with what Split marks as code.
            foreach (var p in Split(text)) if (p.Code) return true;
            return false;
        }

        /// <summary>
        /// Code is true for both fenced and indented parts; Text has the fence lines and one indent
        /// level removed.
        /// </summary>
        internal sealed class Part {
            public bool Code;
            public string Text = "";
        }
    }

    // The words the window draws around a deleted conversation — pure, so what is said about
    // dates can be checked without starting one.
    internal static class DeletedText {
        /// <summary>
        /// The sentences that mention 30 days (ChatText.DeleteConfirm and DeletedIntro) do not read
        /// this value, so they must be edited alongside it.
        /// </summary>
        internal const int KeepDays = 30;

        /// Who deleted it and when: "Deleted by You · May 13, 2026", "Deleted by a member's
        /// name", "Deleted by a name (agent) · May 22, 2026". The date is left out when it is
        /// unknown; the name reads through Sem like every other one.
        internal static string ByLine(string by, string byType, string utc) {
            // A null name reads as empty, which gives just "Deleted" plus the date.
            string who = Sem.DisplayName(by ?? "");
            // Either signal marks an agent: byType exactly "AGENT" (case-sensitive) or a display
            // name ending in "'s agent" in any case. That ending is cut and " (agent)" appended
            // instead, so "Designer's agent" gives "Deleted by Designer (agent)"; if cutting
            // leaves nothing, only "Deleted" remains.
            bool agent = byType == "AGENT" || who.EndsWith("'s agent", StringComparison.OrdinalIgnoreCase);
            if (who.EndsWith("'s agent", StringComparison.OrdinalIgnoreCase))
                who = who.Substring(0, who.Length - "'s agent".Length).TrimEnd(); // the agent kind is said once
            var parts = new List<string>();
            parts.Add("Deleted" + (who.Length > 0 ? " by " + who + (agent ? " (agent)" : "") : ""));
            // The date is whatever ProjectPlanClient.DateLabel returns; an empty label drops both
            // the " · " and the date.
            string date = ProjectPlanClient.DateLabel(utc);
            if (date.Length > 0) parts.Add(date);
            return string.Join(" · ", parts.ToArray());
        }

        /// When the purge will take it, or "" when that date is unknown to this copy.
        internal static string RemovesLine(string removesUtc) {
            // An empty label from DateLabel leaves the line out rather than showing an unknown
            // date.
            string date = ProjectPlanClient.DateLabel(removesUtc);
            return date.Length > 0 ? "Removed permanently on " + date : "";
        }
    }
}
