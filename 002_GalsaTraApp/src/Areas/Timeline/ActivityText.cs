/*
 * Turns activity-feed items into the strings and small view models the timeline shows: row glyphs,
 * meta lines, day and time labels, status, reader and technical sections, file tables, path-marked
 * text tokens and a Markdown copy. Most builders take an ActivityFeed.Item and convert its UTC
 * timestamps through L into the given time zone. Dates are formatted with the En culture; clock
 * times use the invariant culture. Sections and TechnicalSections produce Section lists that the
 * article view and CopyText both read, and CopyText relies on their Kind keys to choose how each
 * block is written. Signature and PageSig fold every displayed field into one string, so comparing
 * strings tells whether a page changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// Every member is static. The only shared data are the constants and the read-only plan-state
    /// tables at the end of the class.
    /// </summary>
    internal static class ActivityText
    {
        internal const string OlderText = "Load older activity";
        internal const string LoadingOlderText = "Loading...";
        internal const string LastOpenText = "Open this change";
        internal const string SearchCue = "Search activity";
        internal const string FiltersText = "Filters";
        internal const string ClearAllText = "Clear all";
        internal const string LoadingText = "Loading activity...";
        internal const string SignInText = "Sign in to GalsaTra to see the activity.";
        internal const string ErrorTitle = "Couldn't load activity";
        internal const string RetryText = "Retry";
        internal const string ClearFiltersText = "Clear filters";
        internal const string SearchingText = "Searching all the activity of this project...";
        internal const string NoMatchMoreText = "No activity matches these filters in the activity loaded so far.";
        internal const string NoMatchText = "No activity matches these filters.";
        internal const string EmptySystemTitle = "No system activity";
        internal const string EmptySystemText = "Session starts and ends, imported knowledge and other housekeeping recorded by GalsaTra appear here.";
        internal const string EmptyTitle = "No activity yet";
        internal const string EmptyText = "Changes to code, planning and rules, deployments and team updates appear here as the team and its agents work on this project.";
        /// <summary>
        /// ViewKeys and ViewLabels are parallel arrays: the label at index i names the view whose
        /// key is at index i, so both must keep the same order and length.
        /// </summary>
        internal static readonly string[] ViewKeys = new[] { "meaningful", "system" };
        internal static readonly string[] ViewLabels = new[] { "Relevant activity", "System activity" };
        internal const string TypeMenu = "Type";
        internal const string AllTypes = "All types";
        internal const string PeriodMenu = "Period";
        internal const string TechShow = "Technical details ›";
        internal const string TechHide = "Hide technical details";
        internal const string OutsideTitle = "Changes made outside GalsaTra";
        internal const int SummaryMaxLines = 4;
        /// <summary>
        /// BuildFileTable shows at most FileCap rows when collapsed. A list longer than FileCap
        /// shows FileCap - 1 files plus one "+N more" row.
        /// </summary>
        internal const int FileCap = 12;
        internal const string FewerText = "Show fewer";
        /// <summary>
        /// Bulleted prefixes list lines with this text, and CopyBullets strips a leading "•" again
        /// so Markdown bullets are not doubled.
        /// </summary>
        internal const string Bullet = "•  ";
        internal const string CoworkingCaption = "Coworking";
        internal const string PromptCaption = "Original prompt";
        internal const string TokensCaption = "Token usage (declared by the agent)";
        internal const string ToolCallsCaption = "GalsaTra tool calls (exact count by GalsaTra)";
        /// <summary>
        /// These are the sort modes for SortedFiles and FileColumn.Sort. SortFeed, and any value
        /// other than SortName or SortFolder, keeps the feed's own order.
        /// </summary>
        internal const int SortFeed = 0;
        internal const int SortName = 1;
        internal const int SortFolder = 2;
        /// <summary>
        /// En and L forward to ActivityFeed, so all timeline text shares one formatting culture and
        /// one UTC-to-local conversion.
        /// </summary>
        private static CultureInfo En { get { return ActivityFeed.En; } }
        private static DateTime L(DateTime utc, TimeZoneInfo z) { return ActivityFeed.Local(utc, z); }
        /// <summary>
        /// Kind is a stable key that CopyText switches on ("summary", "files", "decisions" and so
        /// on), and Caption is the visible heading. Lines holds the body paragraphs. Files is
        /// filled only by the "files" section.
        /// </summary>
        internal sealed class Section { public string Kind = ""; public string Caption = ""; public List<string> Lines = new List<string>(); public List<string> Files = new List<string>(); }
        /// <summary>
        /// X and W are the column's left edge and width within the table's inner width. Sort is the
        /// mode a header click selects; it stays 0 (SortFeed) on the change, size and time columns.
        /// Right marks right-aligned text.
        /// </summary>
        internal sealed class FileColumn { public double X, W; public int Sort; public bool Right; public string Key = "", Title = ""; }
        /// <summary>
        /// Role 0 is a file row. Role 1 is a "+N more" row standing for rows the collapsed table
        /// hides. Role 2 is a "+N more" row for files the feed counted but did not list. Count
        /// holds N for both. Hit marks a path that matches the highlight query.
        /// </summary>
        internal sealed class FileRow { public int Role; public bool Hit; public int Count; public string Path = "", Name = "", Kind = "", Tip = "", Folder = "", Change = "", Size = "", Time = ""; }
        /// <summary>
        /// Blank holds the keys of detail columns ("change", "size", "time") for which no file has
        /// data. Columns is built with those keys already removed.
        /// </summary>
        internal sealed class FileTable { public bool Sortable, ShowFewer; public List<ActivityText.FileColumn> Columns = new List<ActivityText.FileColumn>(); public List<ActivityText.FileRow> Rows = new List<ActivityText.FileRow>(); public readonly HashSet<string> Blank = new HashSet<string>(StringComparer.Ordinal); }
        /// <summary>
        /// Code marks a backtick span or a path-like word. Space means whitespace came before the
        /// token, and Break means the token is the first on a source line after the first line.
        /// </summary>
        internal sealed class Tok { public bool Code; public bool Space, Break; public string Text = ""; }
        internal static string LastChangeText(ActivityFeed.Item lc, string file, DateTime nowUtc, TimeZoneInfo z)
        {
            // The three parts of the last change are joined with " · " after the file name. The
            // time comes from ActivityFeed.When against nowUtc.
            return "Last change to " + file + ":  " + ActivityFeed.When(lc.TsUtc, nowUtc, z) + " · " + ArticleWho(lc) + " · " + ActivityFeed.DisplayTitle(lc);
        }
        internal static string FiltersLabel(int n)
        {
            // Zero or a negative count gives the bare "Filters" label; 3 gives "Filters (3)".
            return n <= 0 ? FiltersText : "Filters (" + n + ")";
        }
        internal static string GlyphOf(ActivityFeed.Item it)
        {
            // The checks run in a fixed order, so a chat (syndication) item wins over a session,
            // and both win over the outside-changes title. Only after that does the type pick a
            // glyph, and unknown or missing types fall back to "timeline".
            if (it == null) return "timeline";
            if (it.IsSyndication) return "flow";
            if (it.IsSession) return "laptop";
            if ((it.Title ?? "").StartsWith(OutsideTitle, StringComparison.Ordinal)) return "path";
            switch (it.Type ?? "") { case "planning": return "log"; case "environment": return "report"; case "deployments": return "upload"; case "collaboration": return "profile"; case "code": return "pencil"; default: return "timeline"; }
        }
        internal static string RefCodeOf(ActivityFeed.Item it)
        {
            // Items flagged EntryCode show their RefCode, the others their ShortCode. A null code
            // becomes empty, so callers can test Length safely.
            return it == null ? "" : (it.EntryCode ? it.RefCode : it.ShortCode) ?? "";
        }
        internal static string AboutLabel(ActivityFeed.Item it)
        {
            // Any RefKind other than "fact" or "question", including an empty or null one, is
            // labelled as a plan.
            switch (it == null ? "" : it.RefKind ?? "") { case "fact": return "About rule"; case "question": return "About chat"; default: return "About plan"; }
        }
        /// <summary>
        /// Each field is followed by the unit separator 0x1F, so neighbouring values can't run
        /// together: "ab" then "c" differs from "a" then "bc". The "|" markers close each
        /// variable-length list. An element moving from one list to the next therefore also changes
        /// the result.
        /// </summary>
        internal static string Signature(ActivityFeed.Item it)
        {
            if (it == null) return "";
            var sb = new StringBuilder();
            Action<string> w = (s) => sb.Append(s ?? "").Append('\x1F');
            w(it.Id); w(it.Type); w(it.Actor); w(it.ActorType); w(it.Agent); w(it.Title); w(it.Detail); w(it.Result); w(it.Ref); w(it.Kind);
            w(it.Objective); w(it.Why); w(it.SessionStatus); w(it.SessionId); w(it.SyndicationQuestionId); w(it.SyndicationSubject);
            w(it.PersonRef); w(it.FullName); w(it.ShortCode); w(it.RefCode); w(it.RefKind); w(it.RowCode);
            // Timestamps enter as invariant tick counts, so the comparison is exact and
            // independent of culture. An unset DateTime.MinValue contributes "0".
            foreach (var d in new[] { it.TsUtc, it.TsStartUtc, it.TsEndUtc }) w(d.Ticks.ToString(CultureInfo.InvariantCulture));
            w(it.FilesTotal.ToString(CultureInfo.InvariantCulture));
            // Files without detail contribute only their path. A missing size is written as "-",
            // which no formatted number can equal.
            foreach (var f in it.Files) { w(f); var fd = it.DetailOf(f); if (fd != null) { w(fd.Change); w(fd.Size.HasValue ? fd.Size.Value.ToString(CultureInfo.InvariantCulture) : "-"); w(fd.TsUtc.Ticks.ToString(CultureInfo.InvariantCulture)); } }
            w("|"); foreach (var a in it.Areas) w(a);
            w("|"); foreach (var e in it.EventIds) w(e);
            // Tests, Planning and Environment each get their own "|" marker, so the same reference
            // cannot match when it sits in a different list.
            foreach (var refs in new List<ActivityFeed.Ref>[] { it.Tests, it.Planning, it.Environment }) { w("|"); foreach (var r in refs) { w(r.Id); w(r.Title); w(r.Status); w(r.Scope); w(r.Result); } }
            w("|"); foreach (var st in it.Lifecycle) { w(st.TsUtc.Ticks.ToString(CultureInfo.InvariantCulture)); w(st.Title); }
            return sb.ToString();
        }
        /// <summary>
        /// Items are separated by the record separator 0x1E. The page string changes when any
        /// item's signature changes or when items are added, removed or reordered.
        /// </summary>
        internal static string PageSig(List<ActivityFeed.Item> items)
        {
            var sb = new StringBuilder();
            foreach (var it in items) sb.Append(Signature(it)).Append('\x1E');
            return sb.ToString();
        }
        /// <summary>
        /// A session with a known start shows a range: a start of 09:05 and an end of 10:40 give
        /// "09:05–10:40". A missing end, or an end in the same minute, shows only the start. Other
        /// items show the local time of TsUtc, or empty text when it is unset.
        /// </summary>
        internal static string TimeText(ActivityFeed.Item it, TimeZoneInfo z)
        {
            if (it == null) return "";
            if (it.IsSession && it.TsStartUtc != DateTime.MinValue)
            {
                var start = L(it.TsStartUtc, z).ToString("HH:mm", CultureInfo.InvariantCulture);
                if (it.TsEndUtc == DateTime.MinValue) return start;
                var end = L(it.TsEndUtc, z).ToString("HH:mm", CultureInfo.InvariantCulture);
                return start == end ? start : start + "–" + end;
            }
            return it.TsUtc == DateTime.MinValue ? "" : L(it.TsUtc, z).ToString("HH:mm", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// This is the moment an item is dated by: a session's start when known, otherwise TsUtc.
        /// Null or undated items give MinValue, which every caller here treats as "unknown".
        /// </summary>
        internal static DateTime Start(ActivityFeed.Item it)
        {
            return it == null ? DateTime.MinValue : it.IsSession && it.TsStartUtc != DateTime.MinValue ? it.TsStartUtc : it.TsUtc;
        }
        internal static bool InProgress(ActivityFeed.Item it)
        {
            // A session counts as running when its status is "open", or when no status is recorded
            // and no end time exists. Any other explicit status means it has ended.
            return it != null && it.IsSession && (it.SessionStatus == "open" || (it.SessionStatus.Length == 0 && it.TsEndUtc == DateTime.MinValue));
        }
        internal static string StatusText(ActivityFeed.Item it)
        {
            // The result is empty for non-sessions and for sessions that closed normally, so
            // JoinParts and the callers drop the part.
            if (InProgress(it)) return "In progress";
            if (it != null && it.IsSession && it.SessionStatus == "revoked") return "Session revoked";
            if (it != null && it.IsSession && it.SessionStatus == "abandoned") return "Session abandoned";
            return "";
        }
        internal static string FilesText(int n)
        {
            // Digits are invariant and ungrouped: 1 gives "1 file", while 0 and 1200 give "0
            // files" and "1200 files".
            return n.ToString(CultureInfo.InvariantCulture) + (n == 1 ? " file" : " files");
        }
        /// <summary>
        /// The parts are joined with " · ". Each optional part is added only when present, so empty
        /// fields leave no stray separators.
        /// </summary>
        internal static string MetaLine(ActivityFeed.Item it, bool withStatus)
        {
            if (it == null) return "";
            var p = new List<string>();
            if (it.Agent.Length > 0) p.Add(it.Agent);
            var code = RefCodeOf(it);
            if (it.IsSyndication)
            {
                // Chat items have a fixed shape: agent, "Chats", the question id and the code.
                // They get no status, file count or type label.
                p.Add("Chats"); p.Add(it.SyndicationQuestionId); if (code.Length > 0) p.Add(code); return string.Join(" · ", p.ToArray());
            }
            var status = withStatus ? StatusText(it) : "";
            if (status.Length > 0) p.Add(status);
            var files = it.FilesCount;
            if (files > 0) p.Add(FilesText(files));
            // The type label is added only for types listed in ActivityFeed.Types, so unknown raw
            // type strings are never shown.
            if (Array.IndexOf(ActivityFeed.Types, it.Type ?? "") >= 0) p.Add(ActivityFeed.TypeLabel(it.Type));
            if (code.Length > 0) p.Add(code);
            return string.Join(" · ", p.ToArray());
        }
        // --- Dates: "day of the event" ("Today", "Yesterday", "Monday 19 January") ---
        internal static string DayLabel(DateTime localDay, DateTime todayLocal)
        {
            // Only the Date parts are compared, so the time of day on either argument is ignored.
            // Dates in another year than today's get the year appended.
            var d = localDay.Date; var today = todayLocal.Date;
            if (d == today) return "Today";
            if (d == today.AddDays(-1)) return "Yesterday";
            return d.ToString(d.Year == today.Year ? "dddd d MMMM" : "dddd d MMMM yyyy", En);
        }
        internal static string WhenText(ActivityFeed.Item it, DateTime nowLocal, TimeZoneInfo z)
        {
            // This is the short form used in row descriptions: abbreviated weekday, day and month
            // plus the time or session range from TimeText. Other years switch to "d MMM yyyy",
            // with no weekday.
            var t = Start(it); if (t == DateTime.MinValue) return "";
            var local = L(t, z); var d = local.Date; var today = nowLocal.Date;
            var day = d == today ? "Today" : d == today.AddDays(-1) ? "Yesterday" : d.ToString(d.Year == today.Year ? "ddd d MMM" : "d MMM yyyy", En);
            return day + " " + TimeText(it, z);
        }
        internal static string ArticleWhen(ActivityFeed.Item it, DateTime nowLocal, TimeZoneInfo z)
        {
            // This is the long form for the article byline. DayLabel names the day, TimeText adds
            // the time or range, and a session status is appended after " · ", e.g. "Today 09:05 ·
            // In progress".
            var t = Start(it);
            if (t == DateTime.MinValue) return "Date unknown";
            var day = DayLabel(L(t, z).Date, nowLocal.Date);
            var time = TimeText(it, z);
            var status = StatusText(it);
            var when = day + " " + time;
            return status.Length > 0 ? when + " · " + status : when;
        }
        // --- Entry content: result, scope and test wording ---
        internal static string TestLabel(string r)
        {
            // Matching ignores case: "ok", "pass" and "passed" all read "Passed". Unrecognised
            // values pass through unchanged, and null becomes empty.
            switch ((r ?? "").ToLowerInvariant()) { case "ok": case "passed": case "pass": return "Passed"; case "failed": case "fail": return "Failed"; case "partial": return "Partial"; case "unknown": return "Unknown"; default: return r ?? ""; }
        }
        internal static string ResultLabel(string r)
        {
            // ResultLabel differs from TestLabel: "ok" reads "OK" rather than "Passed", and "pass"
            // is not recognised, so it is shown as given.
            switch ((r ?? "").ToLowerInvariant()) { case "ok": return "OK"; case "failed": return "Failed"; case "partial": return "Partial"; case "unknown": return "Unknown"; default: return r ?? ""; }
        }
        internal static string ScopeLabel(string s)
        {
            // Matching ignores case. Scopes outside the four known names are handed to
            // ActivityFeed.DisplayName instead of being shown raw.
            switch ((s ?? "").ToUpperInvariant()) { case "PRODUCTION": return "Production"; case "STAGING": return "Staging"; case "DEVELOPMENT": return "Development"; case "ALL": return "All environments"; default: return ActivityFeed.DisplayName(s ?? ""); }
        }
        // --- Small sentence builders ---
        internal static string JoinParts(params string[] parts)
        {
            // Each part is trimmed, and null, empty and whitespace-only parts are dropped. So "a
            // ", "", null and " b" give "a · b".
            var kept = new List<string>();
            foreach (var p in parts) if (!string.IsNullOrEmpty(p) && p.Trim().Length > 0) kept.Add(p.Trim());
            return string.Join(" · ", kept.ToArray());
        }
        private static string FirstLine(string s)
        {
            // Carriage returns are removed first, so text with CRLF line ends splits on its first
            // line the same way as text using "\n".
            s = (s ?? "").Replace("\r", "").Trim();
            var i = s.IndexOf('\n');
            return i < 0 ? s : s.Substring(0, i).Trim();
        }
        internal static string SubjectText(ActivityFeed.Item it)
        {
            // Only chat items with a subject get text, wrapped in curly quotes. Everything else
            // gets empty text, which callers treat as "no subject".
            return it != null && it.IsSyndication && it.SyndicationSubject.Length != 0 ? "“" + it.SyndicationSubject + "”" : "";
        }
        internal static ActivityFeed.EndNotes EndOf(ActivityFeed.Item it)
        {
            // Null and chat items pass an empty string to ActivityFeed.ParseEnd instead of their
            // Detail, so no closing notes are read from them.
            return ActivityFeed.ParseEnd(it == null || it.IsSyndication ? "" : it.Detail);
        }
        internal static string SummaryText(ActivityFeed.Item it, ActivityFeed.EndNotes end)
        {
            // The summary's first line is dropped when it only repeats the heading, so the article
            // does not show the title twice. With a displayed title "Fix login" and a summary
            // "Summary: Fix login\nMoved token check", the result is "Moved token check".
            var title = ActivityFeed.DisplayTitle(it);
            var lead = (end != null ? end.Summary : "").Trim();
            var first = FirstLine(lead);
            var rest = first;
            // Only the first matching label is stripped, and case is ignored. The stripped text is
            // used just for the repeat test; the returned summary keeps its own wording.
            foreach (var k in new[] { "RESULT:", "RESULTS:", "SUMMARY:", "DONE:", "OUTCOME:", "CHANGELOG:" })
                if (rest.StartsWith(k, StringComparison.OrdinalIgnoreCase)) { rest = rest.Substring(k.Length).Trim(); break; }
            if (first.Length > 0 && (first == title || rest == title || first == (it.Title ?? "").Trim()))
            {
                // When the summary is that single line, nothing remains, and Sections then leaves
                // the summary section out.
                var cut = lead.IndexOf('\n'); lead = cut < 0 ? "" : lead.Substring(cut + 1).Trim();
            }
            return lead;
        }
        private static List<string> Bulleted(List<string> items)
        {
            var r = new List<string>();
            // A single item gets no bullet. Two or more items all get the Bullet prefix, which
            // CopyBullets later removes for Markdown.
            foreach (var t in items) r.Add(items.Count > 1 ? Bullet + t : t);
            return r;
        }
        /// <summary>
        /// These are the reader-facing sections, in display order: summary, decisions, open items,
        /// next action, files, related planning. Chat items get only their question. Sections
        /// without content are never added.
        /// </summary>
        internal static List<Section> Sections(ActivityFeed.Item it)
        {
            var s = new List<Section>();
            if (it == null) return s;
            if (it.IsSyndication)
            {
                if (it.SyndicationSubject.Length > 0) s.Add(new Section { Kind = "question", Caption = "Question", Lines = { it.SyndicationSubject } });
                return s;
            }
            var end = EndOf(it);
            var summary = SummaryText(it, end);
            if (summary.Length > 0) s.Add(new Section { Kind = "summary", Caption = "Summary", Lines = { summary } });
            if (end.Decisions.Count > 0) s.Add(new Section { Kind = "decisions", Caption = "Decisions", Lines = Bulleted(end.Decisions) });
            if (end.OpenItems.Count > 0) s.Add(new Section { Kind = "open", Caption = "Open items", Lines = Bulleted(end.OpenItems) });
            if (end.NextAction.Count > 0) s.Add(new Section { Kind = "next", Caption = "Next action", Lines = Bulleted(end.NextAction) });
            // Lines carries the count text and Files copies the listed paths. FilesCount can
            // exceed Files.Count when the feed listed only some of the files; BuildFileTable and
            // CopyText report that difference.
            if (it.FilesCount > 0) s.Add(new Section { Kind = "files", Caption = "Files changed", Lines = { FilesText(it.FilesCount) }, Files = new List<string>(it.Files) });
            if (it.Planning.Count > 0)
            {
                var sec = new Section { Kind = "planning", Caption = "Related planning" };
                // Each planning reference reads "id · title · state", with blank parts dropped and
                // the state worded by PlanStateLabel.
                foreach (var r in it.Planning) sec.Lines.Add(JoinParts(r.Id, r.Title, PlanStateLabel(r.Status)));
                s.Add(sec);
            }
            return s;
        }
        internal static string ArticleWho(ActivityFeed.Item it)
        {
            if (it == null) return "";
            // When an agent is named, the label comes from ActivityFeed.ActorLabel with the
            // "agent" role. Otherwise the raw ActorKey is shown.
            return (it.Agent ?? "").Length > 0 ? ActivityFeed.ActorLabel(it.ActorKey, "agent", it.Agent) : it.ActorKey;
        }
        internal static string ArticleByline(ActivityFeed.Item it, DateTime nowLocal, TimeZoneInfo z)
        {
            if (it == null) return "";
            var who = ArticleWho(it);
            var agent = (it.Agent ?? "").Trim();
            // The agent is dropped when it equals the who text, ignoring case, so the same name is
            // not printed twice in the byline.
            if (string.Equals(agent, who, StringComparison.OrdinalIgnoreCase)) agent = "";
            return JoinParts(who, agent, ArticleWhen(it, nowLocal, z), string.Join(", ", it.Areas.ToArray()));
        }
        /// <summary>
        /// These sections sit behind the technical-details toggle. In order: session or agent,
        /// prompt and handoff, related rules, why, tests and results, other closing-note blocks,
        /// coworking, token usage and tool calls. Chat items have none.
        /// </summary>
        internal static List<Section> TechnicalSections(ActivityFeed.Item it, TimeZoneInfo z)
        {
            var s = new List<Section>();
            if (it == null || it.IsSyndication) return s;
            var end = EndOf(it);
            if (it.IsSession || it.Lifecycle.Count > 0 || (it.Agent ?? "").Length > 0)
            {
                // The caption says "Session" for sessions and for entries with lifecycle steps. An
                // entry that only names an agent gets "Agent".
                var sec = new Section { Kind = "session", Caption = it.IsSession || it.Lifecycle.Count > 0 ? "Session" : "Agent" };
                // Backticks are removed before the id is wrapped in backticks, so an id cannot
                // close the code span early. Task ids, commands and entry, reference, session and
                // event ids follow the same pattern.
                if (it.SessionId.Length > 0) sec.Lines.Add("Session ID `" + it.SessionId.Replace("`", "") + "`");
                if ((it.Agent ?? "").Length > 0) sec.Lines.Add("Agent runtime: " + it.Agent);
                var heading = ActivityFeed.DisplayTitle(it);
                var body = (it.Detail ?? "").Replace("\r", "").Trim();
                var objective = FirstLine(it.Objective);
                // The objective is shown in full only when its first line adds something: it must
                // differ from the heading and from the detail's first line.
                if (objective.Length > 0 && objective != heading && objective != FirstLine(body))
                    sec.Lines.Add("Objective: " + it.Objective.Replace("\r", "").Trim());
                // Steps on the entry's own local day show only "HH:mm". Steps on other days add
                // day and month, e.g. "20 Jan 08:15". An entry without TsUtc compares against
                // MinValue, so its dated steps take the longer form.
                DateTime day = it.TsUtc != DateTime.MinValue ? L(it.TsUtc, z).Date : DateTime.MinValue;
                foreach (var st in it.Lifecycle)
                {
                    var stTime = st.TsUtc != DateTime.MinValue ? (L(st.TsUtc, z).Date == day ? L(st.TsUtc, z).ToString("HH:mm", CultureInfo.InvariantCulture) : L(st.TsUtc, z).ToString("d MMM HH:mm", En)) : "";
                    sec.Lines.Add((stTime.Length > 0 ? stTime + "   " : "") + st.Title);
                }
                // An "In progress" line is added only when no lifecycle step already reports the
                // session as finished.
                if (InProgress(it) && !it.Lifecycle.Exists((ActivityFeed.Step x) => x.Title.StartsWith("Session finished", StringComparison.Ordinal)))
                    sec.Lines.Add("In progress");
                if (sec.Lines.Count > 0) s.Add(sec);
            }
            if (end.Handoff.Count > 0)
            {
                var sec = new Section { Kind = "handoff", Caption = "Prompt and handoff" };
                // Each handoff line becomes one code span, with inner backticks removed first.
                foreach (var h in end.Handoff) sec.Lines.Add("`" + h.Replace("`", "") + "`");
                s.Add(sec);
            }
            if (it.Environment.Count > 0)
            {
                var sec = new Section { Kind = "environment", Caption = "Related rules" };
                foreach (var r in it.Environment) sec.Lines.Add(JoinParts(r.Id, r.Title, ScopeLabel(r.Scope)));
                s.Add(sec);
            }
            if ((it.Why ?? "").Trim().Length > 0) s.Add(new Section { Kind = "why", Caption = "Why", Lines = { it.Why.Replace("\r", "").Trim() } });
            if (it.Tests.Count > 0 || (it.Result ?? "").Length > 0)
            {
                var sec = new Section { Kind = "tests", Caption = "Tests and results" };
                // A test line shows the worded result and the test title, falling back to the test
                // id when the title is empty.
                foreach (var r in it.Tests) sec.Lines.Add(JoinParts(TestLabel(r.Result), r.Title.Length > 0 ? r.Title : r.Id));
                // Without test references the overall Result is shown instead. When tests exist,
                // Result is not repeated.
                if (it.Tests.Count == 0) sec.Lines.Add("Result: " + ResultLabel(it.Result));
                s.Add(sec);
            }
            // Each remaining closing-note block becomes its own section, captioned by its key,
            // with its lines bulleted when there are several.
            foreach (var kv in end.Other) s.Add(new Section { Kind = "end", Caption = kv.Key, Lines = Bulleted(kv.Value) });
            // The coworking sections follow the closing notes. TokenSection and ToolCallsSection
            // return null when the entry has nothing to show, and are then skipped.
            if (it.Coworking != null) s.AddRange(CoworkingSections(it.Coworking, it.TsUtc, z));
            { var ts = TokenSection(it); if (ts != null) s.Add(ts); }
            { var tcs = ToolCallsSection(it); if (tcs != null) s.Add(tcs); }
            return s;
        }
        // Coworking: the request and its outcome in one compact block, followed by the original
        // prompt when one was recorded.
        internal static List<Section> CoworkingSections(ActivityFeed.CoworkingAudit c, DateTime tsUtc, TimeZoneInfo z)
        {
            var s = new List<Section>();
            var lines = new List<string>();
            // The helper joins person, agent and computer with " · ", prefixing the computer with
            // "on ". Empty parts vanish, so a request naming only a person gives just that name.
            Func<string, string, string, string> who = (p, a, pc) => JoinParts(p, a, pc.Length > 0 ? "on " + pc : "");
            // The "Commissioned by" line and the task id line are always present. The other lines
            // appear only when their field has content.
            lines.Add("Commissioned by: " + who(c.RequestedBy, c.RequesterAgent, c.RequesterPc));
            // The owner note is added only when both the owner and the executor's computer are
            // known, since it qualifies that computer.
            if (c.Executor.Length > 0)
                lines.Add("Executed by: " + who(c.Executor, c.ExecutorAgent, c.ExecutorPc)
                    + (c.ExecutorPcOwner.Length > 0 && c.ExecutorPc.Length > 0 ? " (computer of " + c.ExecutorPcOwner + ")" : ""));
            if (c.Acceptance.Length > 0) lines.Add("Acceptance: " + c.Acceptance);
            lines.Add("Task ID `" + c.TaskId.Replace("`", "") + "`");
            if (c.Completion.Length > 0) lines.Add("Completion: " + c.Completion);
            if (c.NotDone.Count > 0) lines.Add("Not done yet: " + string.Join("; ", c.NotDone.ToArray()));
            if (c.OpenQuestions.Count > 0) lines.Add("Open questions: " + string.Join("; ", c.OpenQuestions.ToArray()));
            if (c.Tests.Count > 0) lines.Add("Tests: " + string.Join("; ", c.Tests.ToArray()));
            if (c.Files.Count > 0) lines.Add("Files: " + c.Files.Count);
            // ReturnedToRequester is text parsed by J0. An empty or unparsable value gives
            // MinValue and reads "not yet".
            var returned = c.ReturnedToRequester.Length > 0 ? J0(c.ReturnedToRequester) : DateTime.MinValue;
            lines.Add("Result returned to the agent that asked: " +
                (returned != DateTime.MinValue ? L(returned, z).ToString("d MMM HH:mm", En) : "not yet"));
            if (c.ConversationCode.Length > 0) lines.Add("Chat " + c.ConversationCode);
            // Coworking timeline steps use the same short or long time form as lifecycle steps,
            // measured against the entry's local day.
            DateTime baseDay = tsUtc == DateTime.MinValue ? DateTime.MinValue : L(tsUtc, z).Date;
            foreach (var st in c.Timeline)
            {
                var t = st.TsUtc == DateTime.MinValue ? ""
                    : (L(st.TsUtc, z).Date == baseDay ? L(st.TsUtc, z).ToString("HH:mm", CultureInfo.InvariantCulture)
                    : L(st.TsUtc, z).ToString("d MMM HH:mm", En));
                lines.Add((t.Length > 0 ? t + "   " : "") + st.Title);
            }
            s.Add(new Section { Kind = "coworking", Caption = CoworkingCaption, Lines = lines });
            // The prompt section appears only when an objective was recorded. Each instruction
            // follows it as a "- " line.
            if (c.PromptObjective.Length > 0)
            {
                var pl = new List<string>();
                pl.Add(c.PromptObjective.Replace("\r", "").Trim());
                foreach (var ins in c.PromptInstructions) pl.Add("- " + ins);
                s.Add(new Section { Kind = "prompt", Caption = PromptCaption, Lines = pl });
            }
            return s;
        }
        private static DateTime J0(string iso)
        {
            // A string without an offset is taken as UTC, and one with an offset is converted to
            // UTC. Failure gives MinValue, the "no date" value used throughout.
            DateTime t;
            return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
                ? t : DateTime.MinValue;
        }
        /// <summary>
        /// The invariant culture groups thousands with commas: 1234567 gives "1,234,567".
        /// </summary>
        private static string Nf(long v) { return v.ToString("#,0", CultureInfo.InvariantCulture); }
        // Token usage as declared by the agent. Returns null when the entry carries no token usage.
        internal static Section TokenSection(ActivityFeed.Item it)
        {
            // "not_declared" yields one explanatory line and stops. "unknown" adds a reason line
            // but continues, so any totals or command rows that are present still show.
            var t = it == null ? null : it.Tokens;
            if (t == null) return null;
            var sec = new Section { Kind = "tokens", Caption = TokensCaption };
            if (t.Status == "not_declared")
            {
                sec.Lines.Add("Not declared by the agent. GalsaTra does not estimate token usage, so no number is shown.");
                return sec;
            }
            if (t.Status == "unknown")
                sec.Lines.Add("The agent did not know its token usage" + (t.UnknownReason.Length > 0 ? ": " + t.UnknownReason : "."));
            // The total line lists only the figures that have values, in the order input, output,
            // cache read, cache write.
            if (t.HasTotal)
            {
                var parts = new List<string>();
                if (t.In.HasValue) parts.Add(Nf(t.In.Value) + " input");
                if (t.Out.HasValue) parts.Add(Nf(t.Out.Value) + " output");
                if (t.CacheRead.HasValue) parts.Add(Nf(t.CacheRead.Value) + " cache read");
                if (t.CacheWrite.HasValue) parts.Add(Nf(t.CacheWrite.Value) + " cache write");
                sec.Lines.Add("Total: " + string.Join(" · ", parts.ToArray()));
            }
            // A command row is shown only when at least one figure is present. A command "build"
            // with Calls 1 and In 2500 gives "`build`   1 call · 2,500 input".
            foreach (var r in t.Rows)
            {
                var p = new List<string>();
                if (r.Calls.HasValue) p.Add(Nf(r.Calls.Value) + (r.Calls.Value == 1 ? " call" : " calls"));
                if (r.In.HasValue) p.Add(Nf(r.In.Value) + " input");
                if (r.Out.HasValue) p.Add(Nf(r.Out.Value) + " output");
                if (r.Total.HasValue) p.Add(Nf(r.Total.Value) + " total");
                if (p.Count > 0) sec.Lines.Add("`" + r.Command.Replace("`", "") + "`   " + string.Join(" · ", p.ToArray()));
            }
            if (t.Source.Length > 0) sec.Lines.Add("Source: " + t.Source);
            return sec;
        }
        // The number of GalsaTra tool calls per command and in total, separate from the token
        // usage above.
        internal static Section ToolCallsSection(ActivityFeed.Item it)
        {
            // The parts follow the dictionary's enumeration order. A negative ToolCallsTotal is
            // replaced by the sum of the per-command counts: {search: 3, read: 1} gives "4 calls:
            // search 3 · read 1".
            if (it == null || it.ToolCalls.Count == 0) return null;
            var parts = new List<string>();
            foreach (var kv in it.ToolCalls) parts.Add(kv.Key + " " + Nf(kv.Value));
            var total = it.ToolCallsTotal;
            if (total < 0) { total = 0; foreach (var kv in it.ToolCalls) total += kv.Value; }
            return new Section { Kind = "toolcalls", Caption = ToolCallsCaption,
                Lines = { Nf(total) + (total == 1 ? " call: " : " calls: ") + string.Join(" · ", parts.ToArray()) } };
        }
        internal static string Footer(ActivityFeed.Item it, TimeZoneInfo z)
        {
            // The footer carries the full recorded date, the entry id and the reference, then
            // session and event ids and the provenance. Empty parts are dropped by JoinParts.
            // Sessions omit Ref, since SessionRefs lists their ids.
            if (it == null) return "";
            var when = it.TsUtc == DateTime.MinValue ? "Date unknown" : "Recorded " + L(it.TsUtc, z).ToString("dddd d MMMM yyyy, HH:mm", En);
            return JoinParts(when, it.Id.Length > 0 ? "Entry `" + it.Id.Replace("`", "") + "`" : "",
                !it.IsSession && it.Ref.Length > 0 ? "Reference `" + it.Ref.Replace("`", "") + "`" : "",
                SessionRefs(it), ProvenanceOf(it));
        }
        internal static string SessionRefs(ActivityFeed.Item it)
        {
            // Only sessions get text. One event id gives "Event `e1`", several give "Events `e1`,
            // `e2`".
            if (it == null || !it.IsSession) return "";
            var parts = new List<string>();
            if (it.SessionId.Length > 0) parts.Add("Session `" + it.SessionId.Replace("`", "") + "`");
            if (it.EventIds.Count > 0)
            {
                var refs = new List<string>();
                foreach (var e in it.EventIds) refs.Add("`" + e.Replace("`", "") + "`");
                parts.Add((it.EventIds.Count == 1 ? "Event " : "Events ") + string.Join(", ", refs.ToArray()));
            }
            return string.Join(" · ", parts.ToArray());
        }
        internal static string ProvenanceOf(ActivityFeed.Item it)
        {
            // Provenance comes only from the id prefix, checked case-sensitively. Unknown prefixes
            // give empty text, which Footer drops.
            var id = it == null ? "" : it.Id ?? "";
            if (id.StartsWith("ses:", StringComparison.Ordinal)) return "From the session's events and closing notes";
            if (id.StartsWith("jrn:", StringComparison.Ordinal)) return "From the project journal";
            if (id.StartsWith("aud:", StringComparison.Ordinal)) return "From the membership log";
            if (id.StartsWith("rec:", StringComparison.Ordinal)) return "From the recovered history";
            if (id.StartsWith("ev:", StringComparison.Ordinal)) return "From the project's event log";
            return "";
        }
        internal static string RowWhenText(ActivityFeed.Item it, DateTime nowUtc, TimeZoneInfo z)
        {
            // The compact row time comes from ChatWhen with the clock included, dated by Start.
            // Undated items give empty text.
            var t = Start(it);
            return t != DateTime.MinValue ? ChatWhen(t, nowUtc, true, z) : "";
        }
        internal static string WhoText(ActivityFeed.Item it, DateTime nowUtc, TimeZoneInfo z)
        {
            // The row's secondary line joins the actor, the compact time and any session status.
            // Empty parts are dropped.
            return it == null ? "" : JoinParts(ArticleWho(it), RowWhenText(it, nowUtc, z), StatusText(it));
        }
        internal static string PreviewText(ActivityFeed.Item it)
        {
            // The preview is the summary, or the subject for chat items, reduced to one line
            // without backticks. When that is empty it falls back to MetaLine without status.
            if (it == null) return "";
            var text = OneLineNoTicks(it.IsSyndication ? SubjectText(it) : SummaryText(it, EndOf(it)));
            return text.Length > 0 ? text : MetaLine(it, false);
        }
        private static string OneLineNoTicks(string t)
        {
            // Every whitespace run, newlines included, becomes one space, and leading and trailing
            // whitespace disappear: "  a\n\n b " gives "a b".
            var sb = new StringBuilder(); bool pending = false;
            foreach (var ch in (t ?? "").Replace("`", ""))
            {
                if (char.IsWhiteSpace(ch)) pending = sb.Length > 0;
                else { if (pending) { sb.Append(' '); pending = false; } sb.Append(ch); }
            }
            return sb.ToString();
        }
        internal static string ChatWhen(DateTime utc, DateTime nowUtc, bool withTime, TimeZoneInfo z)
        {
            // Both times are converted to the zone before dates are compared, so "today" follows
            // the viewer's zone. Today shows only the clock, e.g. "14:30". Yesterday shows
            // "Yesterday 14:30", or "Yesterday" without time. Earlier days this year show "19 Jan
            // 14:30", and other years add the year.
            if (utc == DateTime.MinValue) return "";
            var t = L(utc, z);
            var n = L(nowUtc, z);
            var clock = t.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (t.Date == n.Date) return clock;
            if (t.Date == n.Date.AddDays(-1)) return withTime ? "Yesterday " + clock : "Yesterday";
            var day = t.Year == n.Year ? t.ToString("d MMM", En) : t.ToString("d MMM yyyy", En);
            return withTime ? day + " " + clock : day;
        }
        internal static string RowDescription(ActivityFeed.Item it, DateTime nowLocal, TimeZoneInfo z, bool open, bool linked)
        {
            // The row sentence reads title, actor and time, then whether the row is open. A
            // collapsed chat item also adds its subject and says it opens the question in Chats
            // when linked.
            if (it == null) return "Activity";
            if (it.IsSyndication && !open)
                return ActivityFeed.DisplayTitle(it) + (it.SyndicationSubject.Length > 0 ? ": " + it.SyndicationSubject : "") +
                    ", " + ArticleWho(it) + ", " + WhenText(it, nowLocal, z) + (linked ? ", opens " + it.SyndicationQuestionId + " in Chats" : ", closed");
            return ActivityFeed.DisplayTitle(it) + ", " + ArticleWho(it) + ", " + WhenText(it, nowLocal, z) + (open ? ", open" : ", closed");
        }
        internal static List<FileColumn> Columns(double w, ICollection<string> omit)
        {
            // Detail columns have fixed widths: change 92, size 72 and time 118. Columns listed in
            // omit are removed first.
            var all = new List<FileColumn> { new FileColumn { Key = "change", Title = "Change", W = 92 }, new FileColumn { Key = "size", Title = "Size", W = 72, Right = true }, new FileColumn { Key = "time", Title = "Time", W = 118 } };
            if (omit != null) all.RemoveAll((FileColumn c) => omit.Contains(c.Key));
            double avail = w;
            foreach (var c in all) avail -= c.W;
            // Detail columns are dropped from the right (time, then size, then change) until at
            // least 320 remains for name and folder, or none are left.
            while (all.Count > 0 && avail < 320) { avail += all[all.Count - 1].W; all.RemoveAt(all.Count - 1); }
            var r = new List<FileColumn>();
            bool twoCol = avail >= 240;
            // With 240 or more remaining, name takes 55% (at least 150) and folder the rest. For w
            // = 700 with all three columns, 418 remains, so name is 229 and folder 189. Change
            // then sits at 418, size at 510 and time at 582.
            double name = twoCol ? Math.Max(150, Math.Floor(avail * 55 / 100)) : avail;
            r.Add(new FileColumn { Key = "name", Title = "Name", X = 0, W = name, Sort = ActivityText.SortName });
            double x = name;
            if (twoCol) { r.Add(new FileColumn { Key = "folder", Title = "Folder", X = x, W = avail - name, Sort = ActivityText.SortFolder }); x += avail - name; }
            foreach (var c in all) { c.X = x; x += c.W; r.Add(c); }
            return r;
        }
        internal static List<string> SortedFiles(List<string> files, int sort, bool desc)
        {
            var src = files ?? new List<string>();
            // Feed order returns a copy, so callers can change the result without touching the
            // item's list.
            if (sort != ActivityText.SortName && sort != ActivityText.SortFolder) return new List<string>(src);
            var keys = new List<int>();
            for (int i = 0; i < src.Count; i++) keys.Add(i);
            // Indexes are sorted rather than strings, so ties fall back to the original position;
            // List.Sort alone is not stable. A name sort breaks ties by folder, and a folder sort
            // breaks them by name. desc reverses both keys but not the position fallback.
            Comparison<int> cmp = (x, y) =>
            {
                var ab = DocsFileGlyph.BaseName(src[x]);
                var bb = DocsFileGlyph.BaseName(src[y]);
                var af = ActivityFeed.FolderOf(src[x]);
                var bf = ActivityFeed.FolderOf(src[y]);
                int c = sort == ActivityText.SortName ? string.Compare(ab, bb, StringComparison.OrdinalIgnoreCase) : string.Compare(af, bf, StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = sort == ActivityText.SortName ? string.Compare(af, bf, StringComparison.OrdinalIgnoreCase) : string.Compare(ab, bb, StringComparison.OrdinalIgnoreCase);
                if (desc) c = -c;
                return c == 0 ? x.CompareTo(y) : c;
            };
            keys.Sort(cmp);
            var r = new List<string>();
            foreach (var k in keys) r.Add(src[k]);
            return r;
        }
        internal static bool FileHit(string path, string q)
        {
            // The path is wrapped in a throwaway item so ActivityFeed.MatchedFile can test it. A
            // blank query never counts as a hit.
            return (q ?? "").Trim().Length > 0 && ActivityFeed.MatchedFile(new ActivityFeed.Item { Files = new List<string> { path } }, q).Length > 0;
        }
        internal static ActivityText.FileTable BuildFileTable(ActivityFeed.Item it, double innerW, bool all, string highlight, int sort, bool desc, DateTime nowLocal, TimeZoneInfo z)
        {
            // A detail column is marked blank, and so omitted by Columns, when no file has data
            // for it. Collapsed tables show FileCap - 1 rows and a Role 1 row. The table opens
            // fully when all is set or when a matching file would otherwise be hidden.
            var r = new ActivityText.FileTable();
            if (it == null || it.Files.Count == 0) return r;
            bool anyChange = false, anySize = false, anyTime = false;
            foreach (var f in it.Files)
            {
                var fd = it.DetailOf(f);
                if (fd == null) continue;
                anyChange |= fd.Change.Length > 0;
                anySize |= ActivityFeed.SizeText(fd.Size).Length > 0;
                anyTime |= fd.TsUtc != DateTime.MinValue;
            }
            if (!anyChange) r.Blank.Add("change");
            if (!anySize) r.Blank.Add("size");
            if (!anyTime) r.Blank.Add("time");
            r.Columns = Columns(innerW, r.Blank);
            var sorted = SortedFiles(it.Files, sort, desc);
            int n = sorted.Count;
            int total = it.FilesCount;
            // Sort headers are offered only when there are at least two files to order.
            r.Sortable = n >= 2;
            bool hiddenHit = false;
            // The scan starts at index FileCap - 1, the first row a collapsed table would hide,
            // and stops at the first match.
            if (n > ActivityText.FileCap) for (int k = ActivityText.FileCap - 1; k < n && !hiddenHit; k++) hiddenHit = ActivityText.FileHit(sorted[k], highlight);
            bool expanded = all || hiddenHit || !(n > ActivityText.FileCap);
            // A list of up to FileCap files is always shown whole: 12 files give 12 rows, while 13
            // give 11 rows and a "+2 more" row.
            int shown = expanded ? n : ActivityText.FileCap - 1;
            for (int i = 0; i < shown; i++)
            {
                var path = sorted[i];
                bool hit = ActivityText.FileHit(path, highlight);
                var fd = it.DetailOf(path);
                var row = new ActivityText.FileRow { Role = 0, Path = path, Kind = DocsFileGlyph.KindOf(path), Hit = hit,
                    Name = DocsFileGlyph.BaseName(path), Folder = ActivityFeed.FolderOf(path),
                    Change = fd != null ? fd.Change : "", Size = fd != null ? ActivityFeed.SizeText(fd.Size) : "", Time = fd != null ? ActivityFeed.FileTimeText(fd.TsUtc, nowLocal, z) : "" };
                var other = ActivityText.JoinParts(row.Change, row.Size, row.Time);
                // The tooltip is the full path, followed on a second line by the change, size and
                // time when any of them is known.
                row.Tip = other.Length > 0 ? path + "\n" + other : path;
                r.Rows.Add(row);
            }
            if (!expanded)
            {
                // The visible count includes files the feed counted but did not list. With 20
                // listed of 25 total, 11 rows show, the label reads "+14 more" and the tip offers
                // "Show 9 more files".
                int moreAcross = total - shown; int morePresent = n - shown;
                r.Rows.Add(new ActivityText.FileRow { Role = 1, Count = moreAcross, Name = "+" + moreAcross + " more", Tip = "Show " + morePresent + " more " + (morePresent == 1 ? "file" : "files") });
            }
            else if (total > n)
            {
                // When the table is expanded but the feed listed fewer files than it counted, 20
                // listed of 25 gives "+5 more". Its tip says the activity lists the first 20.
                int extra = total - n;
                r.Rows.Add(new ActivityText.FileRow { Role = 2, Count = extra, Name = "+" + extra + " more", Tip = extra + (extra == 1 ? " more file was" : " more files were") + " changed. The activity lists the first " + n + "." });
            }
            // "Show fewer" is offered only when all was requested for a long list. It is not
            // offered when a hidden match forced the table open, since collapsing would hide that
            // match.
            r.ShowFewer = all && !hiddenHit && n > ActivityText.FileCap;
            return r;
        }
        // One maximal non-whitespace token, classified by whether it designates a project file.
        internal static bool LooksLikePath(string core)
        {
            // Tokens shorter than 3, tokens containing "://" or "@", and tokens without letters
            // are rejected. Without a separator, a token counts only when its last segment has an
            // inner dot and DocsFileGlyph.KindOf does not class it as "generic".
            string c = core ?? "";
            if (c.Length < 3) return false;
            if (c.IndexOf("://", StringComparison.Ordinal) >= 0 || c.IndexOf('@') >= 0) return false;
            bool letter = false;
            foreach (char ch in c) if (char.IsLetter(ch)) { letter = true; break; }
            if (!letter) return false;
            // Trailing separators are trimmed before the last segment is taken, so "src/lib/" is
            // judged by "lib".
            string trimmed = c.TrimEnd('/', '\\');
            int cut = Math.Max(trimmed.LastIndexOf('/'), trimmed.LastIndexOf('\\'));
            string seg = cut >= 0 ? trimmed.Substring(cut + 1) : trimmed;
            int dot = seg.LastIndexOf('.');
            bool dottedFile = dot > 0 && dot < seg.Length - 1 && DocsFileGlyph.KindOf(seg) != "generic";
            int sepCount = 0;
            foreach (char ch in c) if (ch == '/' || ch == '\\') sepCount++;
            if (sepCount == 0) return dottedFile;
            // A token with a separator is rejected when it contains "//". Otherwise a dotted file,
            // two or more separators, a leading "/", a trailing "/" or a leading "./" qualifies.
            // So "a/b/c" and "docs/" count, but "and/or" does not.
            if (c.IndexOf("//", StringComparison.Ordinal) >= 0) return false;
            return dottedFile || sepCount >= 2 || c[0] == '/' || c.EndsWith("/", StringComparison.Ordinal) || c.StartsWith("./", StringComparison.Ordinal);
        }
        internal static List<ActivityText.Tok> Tokens(string text)
        {
            var r = new List<ActivityText.Tok>();
            // Carriage returns are dropped and the text is split on "\n". An empty line yields no
            // token, so blank lines leave no trace beyond the next token's Break flag.
            var lines = (text ?? "").Replace("\r", "").Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                var line = lines[li];
                int i = 0;
                bool space = false;
                bool br = li > 0;
                while (i < line.Length)
                {
                    char c = line[i];
                    if (char.IsWhiteSpace(c)) { space = true; i++; continue; }
                    if (c == '`')
                    {
                        int end = line.IndexOf('`', i + 1);
                        // There must be at least one character between the backticks. An empty
                        // pair "``" or a lone backtick falls through and is read as ordinary text.
                        if (end > i + 1)
                        {
                            r.Add(new ActivityText.Tok { Text = line.Substring(i + 1, end - i - 1).Trim(), Code = true, Space = space, Break = br });
                            i = end + 1; space = false; br = false; continue;
                        }
                    }
                    int stop = i;
                    while (stop < line.Length && !char.IsWhiteSpace(line[stop]) && !(line[stop] == '`' && stop > i)) stop++;
                    var whole = line.Substring(i, stop - i);
                    i = stop;
                    int s = 0, e = whole.Length;
                    while (s < e && "(\"'[{<«“‘".IndexOf(whole[s]) >= 0) s++;
                    while (e > s && ".,;:!?)\"']}>»”’".IndexOf(whole[e - 1]) >= 0) e--;
                    var core = whole.Substring(s, e - s);
                    // A path core becomes a code token between plain prefix and suffix tokens:
                    // "src/app/main.cs)." gives code "src/app/main.cs" then plain ").". The suffix
                    // never carries Space or Break, since it touches the core.
                    if (core.Length > 0 && ActivityText.LooksLikePath(core))
                    {
                        if (s > 0) { r.Add(new ActivityText.Tok { Text = whole.Substring(0, s), Space = space, Break = br }); space = false; br = false; }
                        r.Add(new ActivityText.Tok { Text = core, Code = true, Space = space, Break = br }); space = false; br = false;
                        if (e < whole.Length) r.Add(new ActivityText.Tok { Text = whole.Substring(e), Space = false });
                    }
                    else { r.Add(new ActivityText.Tok { Text = whole, Space = space, Break = br }); space = false; br = false; }
                }
            }
            return r;
        }
        internal static string CopyText(ActivityFeed.Item it, TimeZoneInfo z)
        {
            // This builds a Markdown copy: a "# title" heading, a byline, then one block per
            // reader section. Technical sections are not included. Blocks are separated by blank
            // lines, and CopyJoin drops empty ones.
            if (it == null) return "";
            var who = ArticleWho(it);
            var agent = (it.Agent ?? "").Trim();
            if (string.Equals(agent, who, StringComparison.OrdinalIgnoreCase)) agent = "";
            var start = Start(it);
            string dateTime = start != DateTime.MinValue ? L(start, z).ToString("d MMM yyyy HH:mm", En) : "";
            // This applies to any item whose end is after its start, not only sessions. An end on
            // the same local day appends "–HH:mm". An end on a later day appends " – " and the
            // full end date and time.
            if (it.TsEndUtc != DateTime.MinValue && start != DateTime.MinValue && it.TsEndUtc > start)
                dateTime += L(it.TsEndUtc, z).Date != L(start, z).Date ? " – " + L(it.TsEndUtc, z).ToString("d MMM yyyy HH:mm", En) : "–" + L(it.TsEndUtc, z).ToString("HH:mm", En);
            var status = StatusText(it);
            var parts = new List<string>();
            parts.Add(CopyHeading(ActivityFeed.DisplayTitle(it)));
            parts.Add(JoinParts(who, agent, dateTime, status, string.Join(", ", it.Areas.ToArray())));
            foreach (var sec in Sections(it))
            {
                if (sec.Kind == "files")
                {
                    // Every listed path is copied, followed by "… and N more files" when
                    // FilesCount exceeds the listed ones.
                    var fl = new List<string>(it.Files);
                    int rest = Math.Max(0, it.FilesCount - fl.Count);
                    if (rest > 0) fl.Add("… and " + rest + (rest == 1 ? " more file" : " more files"));
                    parts.Add(CopyBullets(sec.Caption + " (" + ActivityText.FilesText(it.FilesCount) + ")", fl));
                }
                else if (sec.Kind == "decisions" || sec.Kind == "open" || sec.Kind == "next" || sec.Kind == "planning")
                    parts.Add(CopyBullets(sec.Caption, sec.Lines));
                else
                    parts.Add(CopySection(sec.Caption, string.Join("\n", sec.Lines.ToArray())));
            }
            return CopyJoin(parts.ToArray());
        }
        private static string Clean(string s)
        {
            // Line ends are normalised to "\n" and trailing spaces are trimmed per line. Only
            // leading and trailing blank lines are removed, so inner paragraph breaks survive.
            s = (s ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            var lines = s.Split('\n');
            for (int i = 0; i < lines.Length; i++) lines[i] = lines[i].TrimEnd();
            return string.Join("\n", lines).Trim('\n');
        }
        /// <summary>
        /// Every whitespace run, including line breaks, becomes one space, keeping captions and
        /// headings on a single Markdown line.
        /// </summary>
        private static string CopyOneLine(string s) { return Regex.Replace((s ?? "").Replace("\r", " ").Replace("\n", " "), "\\s+", " ").Trim(); }
        internal static string CopyHeading(string title)
        {
            var h = CopyOneLine(title);
            // A title that is empty after collapsing gives no heading, and CopyJoin then drops it.
            return h.Length == 0 ? "" : "# " + h;
        }
        internal static string CopySection(string caption, string text)
        {
            var c = Clean(text);
            // An empty body gives empty text, so a caption is never emitted without content.
            return c.Trim().Length == 0 ? "" : "## " + CopyOneLine(caption) + "\n" + c;
        }
        internal static string CopyBullets(string caption, IEnumerable<string> items)
        {
            var body = new StringBuilder();
            if (items != null)
                foreach (var raw in items)
                {
                    // Items that are blank after cleaning are skipped. A leading bullet added by
                    // Bulleted is removed so it is not doubled.
                    var item = Clean(raw);
                    if (item.Trim().Length == 0) continue;
                    item = item.TrimStart();
                    if (item.StartsWith("•", StringComparison.Ordinal)) item = item.Substring(1).TrimStart();
                    if (body.Length > 0) body.Append('\n');
                    // Continuation lines are indented two spaces so they stay inside the Markdown
                    // list item.
                    body.Append("- ").Append(item.Replace("\n", "\n  "));
                }
            return body.Length == 0 ? "" : "## " + CopyOneLine(caption) + "\n" + body.ToString();
        }
        internal static string CopyJoin(params string[] parts)
        {
            var kept = new List<string>();
            // Only trailing whitespace is trimmed from each block, so a heading's leading "#" or a
            // list's indentation is kept.
            foreach (var p in parts) if (!string.IsNullOrEmpty(p) && p.Trim().Length > 0) kept.Add(p.TrimEnd());
            return string.Join("\n\n", kept.ToArray());
        }
        internal static string PlanStateLabel(string status)
        {
            // Matching ignores case. BLOCKED is checked before the in-progress list, which also
            // contains it, so blocked plans read "Blocked". Closed states map by index into
            // PlanClosedLabels, and anything else is returned as given.
            var s = (status ?? "").Trim().ToUpperInvariant();
            if (s == "BLOCKED") return "Blocked";
            if (Array.IndexOf(ActivityText.PlanInProgressStates, s) >= 0) return "In progress";
            var i = Array.IndexOf(ActivityText.PlanClosedStates, s);
            return i >= 0 ? ActivityText.PlanClosedLabels[i] : status ?? "";
        }
        private static readonly string[] PlanInProgressStates = new[] { "ACTIVE", "PLANNED", "IDEA", "BLOCKED" };
        /// <summary>
        /// PlanClosedStates and PlanClosedLabels are parallel arrays, so their order and length
        /// must stay matched.
        /// </summary>
        private static readonly string[] PlanClosedStates = new[] { "COMPLETED", "SUPERSEDED", "ABANDONED" };
        private static readonly string[] PlanClosedLabels = new[] { "Completed", "Superseded", "Abandoned" };
    }
}
