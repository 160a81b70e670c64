/*
 * Builds every caption, tooltip, count line and table cell the Workspace screens show, from one
 * static class whose only state is read-only constants and tables. Most methods take plain counts
 * or a server payload such as BriefData, InsightsData, InsightsPerson, HostingInfo or DatabaseInfo
 * and return finished strings; some return Fact, FactLine or Metric lists that the views lay out
 * and turn into links. Every stored time passes through Local, which reads it as UTC and converts
 * it into the given zone before any today, yesterday or year comparison against a "now" in that
 * same zone. DateTime.MinValue stands for "no value" throughout and usually yields an empty
 * string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>
    /// Centralised user-visible text for the Workspace modules. Keeping all strings
    /// in one static class makes it easy to review them and to replace any of them
    /// with a localised version later: change a single constant and every screen
    /// that uses it updates together.
    /// </summary>
    internal static class WsText
    {
        /// <summary>
        /// Culture name used by Num and the d MMM yyyy date texts, so thousands separators and
        /// month names do not change with the user's regional settings.
        /// </summary>
        const string En = "en-US";

        /// <summary>
        /// InsightsViews and InsightsViewKeys are parallel: the label at an index pairs with the
        /// key at the same index, so both arrays must be reordered or extended together.
        /// </summary>
        internal static readonly string[] InsightsViews = new[] { "Overview", "Contributors" };
        internal static readonly string[] InsightsViewKeys = new[] { "overview", "contributors" };

        internal const string MoreLabel = "More";
        internal const string MenuSettings = "Project settings";
        internal const string MenuCopy = "Copy project information";
        internal const string MenuMarkAll = "Mark all as read";
        internal const string BackToProjects = "Back to Projects";
        // Status text for a copy.
        internal const string Copied = "Project information copied";
        internal const string CopyFailed = "Couldn't copy: the clipboard is busy. Try again.";

        internal const string ConversationsTabTip = "Chats between the project's team and its agents";

        // Captions and states of the currency blocks.
        internal const string AttentionCaption = "NEEDS YOUR ATTENTION";
        internal const string ChangesCaption = "WHAT CHANGED";
        internal const string FocusCaption = "CURRENT FOCUS";
        internal const string UpToDate = "You're up to date.";
        internal const string UpToDateDetail = "No decisions, blockers or chats need your attention.";
        // Shown instead when the project has no Chats tab.
        internal const string UpToDateDetailSolo = "No decisions or blockers need your attention.";
        internal const string ViewText = "View";
        internal const string ViewActivity = "View activity";
        internal const string ViewPlanning = "View planning";
        internal const string BriefLoading = "Reading what changed since your last visit…";
        internal const string Retry = "Retry";

        // A project that exists on this PC but has no project on the server behind it.
        internal const string NotRegisteredTitle = "This project is not registered on the GalsaTra server";
        internal const string RegisterAction = "Register on the server";
        internal const string RegisteringText = "Registering on the GalsaTra server...";

        // Insights tab: loading and retry states, the in-progress server state, and
        // the never-logged-anything empty state.
        internal const string InsightsLoading = "Loading insights...";
        internal const string InsightsErrorTitle = "Couldn't load insights";
        internal const string InsightsUpdatingTitle = "Insights are being updated";
        internal const string InsightsUpdatingText = "The GalsaTra server does not send these insights yet. Try again in a few minutes.";
        internal const string InsightsEmptyTitle = "Not enough activity yet";
        internal const string InsightsEmptyText = "Insights will appear as the project accumulates activity.";

        internal const string InsightsViewName = "Insights view";
        internal const string PeriodTip = "Insights count the whole project history, from its first recorded activity to today.";

        // The activity map.
        internal const string HeatmapName = "Activity map";
        internal const string HeatmapHint = "Click a day to see its activity";
        internal const string HeatmapMonthHint = "Click a month to see its activity";

        // The Chats tab.
        internal const string ConversationsHeading = "Chats";
        internal const string ConversationsLead = "Your chats on this project with the team and agents.";

        // The aggregated contributor bucket, always listed last.
        internal const string Others = "Others";
        internal const string OutOfBandQuery = "Changes made outside GalsaTra";

        // Overview's fact blocks.
        internal const string BlockedLabel = "Blocked";
        internal const string DecisionsLabel = "Decisions";
        internal const string PlanningLabel = "Planning";
        internal const string ProductionLabel = "Production";
        internal const string NoBlocked = "No blocked work";
        internal const string NoDecisions = "No decisions waiting";
        /// <summary>
        /// Cap on the "waiting for" lines DecisionsFact lists under a decision count; any further
        /// names fold into a single "+N more" line.
        /// </summary>
        internal const int WaitingForMax = 3;

        // Number of map days at which the server's payload is considered clipped.
        internal const int DaysMax = 400;
        /// <summary>
        /// Lists the four kinds that DayDetailTip and MonthDetailTip break a day or month into,
        /// while LegendTip is built from the "activity" definition instead.
        /// </summary>
        internal const string LegendTipDetailed = "Green: how much relevant work happened that day - changes, planning updates, decisions and other updates.";

        // Contributor table modes.
        internal const int ModeActivities = 0;
        /// <summary>
        /// These values are what ModeOf returns (0, 1, 2); Columns, TableMinWidth, Stacks, Cells
        /// and StackedParts branch on the same numbers, testing mode &gt;= 2 for the full table.
        /// </summary>
        internal const int ModeChanges = 1;
        internal const int ModeFull = 2;

        /// <summary>
        /// Used where only digits, HH:mm or short day texts are written; the invariant month
        /// abbreviations are the English ones, so Day's output reads like the en-US dates used
        /// elsewhere.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static string Num(int v)
        {
            // Group separators and no decimals in en-US, e.g. 1234 gives "1,234" and -5 gives
            // "-5"; most counts in insights, fact blocks and tips go through here.
            return v.ToString("N0", CultureInfo.GetCultureInfo(En));
        }

        // Connection states.
        internal const string OnlineText = "Online now";
        internal const string OfflineText = "Offline";

        /// <summary>
        /// Maps a connection state to its status caption; any ConnState value not listed falls to
        /// the default and shows RoleCheckingText, the same "Checking…" text the Settings page uses
        /// for an unresolved role.
        /// </summary>
        internal static string ConnLabel(ConnState c)
        {
            switch (c)
            {
                case ConnState.Connected: return "Connected";
                case ConnState.Offline: return WsText.OfflineText;
                case ConnState.AuthRequired: return "Authentication required";
                case ConnState.NotConfigured: return "Not configured";
                case ConnState.AccessRevoked: return "Access revoked";
                default: return WsText.RoleCheckingText;
            }
        }

        /// <summary>
        /// Tab badge text: zero or a negative count gives an empty string so the badge can be
        /// hidden, anything above 99 gives "99+", and capped appends "+" to mark a count the server
        /// stopped at. Example: (5, true) gives "5+", (150, false) gives "99+".
        /// </summary>
        internal static string Badge(int n, bool capped)
        {
            if (n <= 0) return "";
            if (n > 99) return "99+";
            return n.ToString(Inv) + (capped ? "+" : "");
        }
        /// <summary>
        /// Built on Badge so the two agree: an empty badge means no tip. Only the exact text "1" is
        /// singular, so (1, true) reads "1+ unread updates" while (1, false) reads "1 unread
        /// update".
        /// </summary>
        internal static string UnreadTip(int n, bool capped)
        {
            string b = Badge(n, capped);
            if (b.Length == 0) return "";
            return b + (b == "1" ? " unread update" : " unread updates");
        }
        /// <summary>
        /// Tooltip for a project tab: the unread line and, for the Chats tab only, its description
        /// on a second line. The tab is recognised by comparing its caption with
        /// ConversationsHeading, so renaming one without the other drops the description.
        /// </summary>
        internal static string TabTip(string tab, int n, bool capped)
        {
            string u = UnreadTip(n, capped);
            string m = tab == ConversationsHeading ? ConversationsTabTip : "";
            if (u.Length != 0) return m.Length != 0 ? u + "\n" + m : u;
            return m;
        }
        /// <summary>
        /// Tip for Mark all as read, empty when nothing is unread. On the overview the sentence
        /// names every page the mark clears, with Chats only when the project has that tab;
        /// elsewhere it names the given page, e.g. (3, false, "Planning", false, false) gives "3
        /// unread updates in Planning".
        /// </summary>
        internal static string MarkAllTip(int n, bool capped, string page, bool overview, bool conversations)
        {
            string u = UnreadTip(n, capped);
            if (u.Length == 0) return "";
            if (overview) return u + (conversations ? " in Planning, Rules, Chats and Activity" : " in Planning, Rules and Activity");
            return u + " in " + page;
        }

        internal static string NotRegisteredText(string site)
        {
            // The site name is inserted unchanged at the head of the explanation that accompanies
            // NotRegisteredTitle and RegisterAction.
            return site + " is in your project list on this PC, but the GalsaTra server has no project for it with your account as a member. Until it is registered, its Chats, Activity, Insights, Planning and Rules cannot open, its connections are not saved on the server and its agents cannot work on it. Register it now: GalsaTra creates it on the server with you as its owner.";
        }

        private static string Day(DateTime local, DateTime nowLocal)
        {
            // Short day used by the currency block: a day in the same year as nowLocal gives only
            // day and month, a day in any other year also gets the year.
            return local.ToString(local.Year == nowLocal.Year ? "d MMM" : "d MMM yyyy", Inv);
        }

        // ============ Currency block wording ============
        // Times are shown in the given time zone, the local one by default.
        internal static DateTime Local(DateTime utc, TimeZoneInfo z)
        {
            // SpecifyKind stamps the value as UTC whatever Kind it arrived with, so a Local or
            // Unspecified value is still read as UTC; a null zone falls back to
            // TimeZoneInfo.Local.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), z ?? TimeZoneInfo.Local);
        }

        // The basis line: "since your last visit" with today/yesterday and HH:mm, or "since D MMM yyyy"
        // on the first visit.
        internal static string SinceLine(BriefData b, DateTime nowLocal, TimeZoneInfo z)
        {
            // A null brief or an unknown start gives the generic basis line. nowLocal must already
            // be in zone z, since the calendar comparisons below use it directly.
            if (b == null || b.SinceUtc == DateTime.MinValue) return "Since your last visit";
            DateTime l = Local(b.SinceUtc, z);
            // A first visit shows only the day; return visits go on to add the HH:mm time.
            if (b.FirstVisit) return "Since " + Day(l, nowLocal) + " (first visit)";
            string hm = l.ToString("HH:mm", Inv);
            // The same calendar day in z gives "today at HH:mm", the day before "yesterday at
            // HH:mm", and anything older falls through to the dated form with its time.
            if (l.Date == nowLocal.Date) return "Since your last visit · today at " + hm;
            if (l.Date == nowLocal.Date.AddDays(-1)) return "Since your last visit · yesterday at " + hm;
            return "Since " + Day(l, nowLocal) + ", " + hm;
        }

        // Time stamps for rows: Today / Yesterday in the local time zone with HH:mm, otherwise D MMM with
        // HH:mm, D MMM yyyy with HH:mm for other years.
        internal static string TimeLine(DateTime utc, DateTime nowLocal, TimeZoneInfo z)
        {
            // An unknown time stamp yields an empty row text rather than a formatted sentinel
            // date.
            if (utc == DateTime.MinValue) return "";
            DateTime l = Local(utc, z);
            string hm = l.ToString("HH:mm", Inv);
            if (l.Date == nowLocal.Date) return "Today " + hm;
            if (l.Date == nowLocal.Date.AddDays(-1)) return "Yesterday " + hm;
            return Day(l, nowLocal) + " " + hm;
        }

        // The count line of a non-first visit block ("12 meaningful changes while you were away") and the
        // first-visit frame ("... since D MMM yyyy").
        internal static string ChangesMeta(BriefData b, DateTime nowLocal, TimeZoneInfo z)
        {
            // No brief or no meaningful changes gives an empty line. The count is written as plain
            // digits, without Num's separator, e.g. 12 gives "12 meaningful changes while you were
            // away".
            if (b == null || b.MeaningfulCount <= 0) return "";
            string count = b.MeaningfulCount + (b.MeaningfulCount == 1 ? " meaningful change" : " meaningful changes");
            // The first-visit frame needs a known start date; a first visit with SinceUtc unset
            // falls back to the "while you were away" ending.
            if (b.FirstVisit && b.SinceUtc != DateTime.MinValue) return count + " since " + Day(Local(b.SinceUtc, z), nowLocal);
            return count + " while you were away";
        }

        // "No plans in progress", "3 plans in progress · 1 blocked", "3 plans in progress" and its blocked
        // segment. A missing count means the server did not compute it; the line then shows what it has.
        internal static string PlansLine(int? inProgress, int? blocked)
        {
            // Both counts unknown hides the line. An unknown count is read as zero, so (null, 2)
            // gives "No plans in progress · 2 blocked" and (3, null) gives "3 plans in progress".
            if (inProgress == null && blocked == null) return "";
            int ip = inProgress ?? 0, bl = blocked ?? 0;
            string s = ip == 0 ? "No plans in progress" : ip + (ip == 1 ? " plan " : " plans ") + "in progress";
            if (bl > 0) s += " · " + bl + " blocked";
            return s;
        }

        // The server's text is translated according to its kind.
        internal static string AttentionText(BriefAttention a)
        {
            // A null entry gives an empty text; a null Text is passed on as an empty string
            // together with the entry's Kind.
            return a == null ? "" : AppChatWords.FromServer(a.Kind, a.Text ?? "");
        }

        internal static string ChangeHeadline(BriefChange c)
        {
            return c == null ? "" : AppChatWords.FromServer(c.Kind, c.Headline ?? "");
        }

        // Session rows translate their detail too; other details stay as they arrived.
        internal static string ChangeDetail(BriefChange c)
        {
            if (c == null) return "";
            // Only the "session" kind sends its detail through AppChatWords.FromServer; for every
            // other kind the detail comes back as it is, with null turned into an empty string.
            return c.Kind == "session" ? AppChatWords.FromServer(c.Kind, c.Detail ?? "") : (c.Detail ?? "");
        }

        // Chats are reached through their tab only, so brief entries that target "conversations" or
        // "syndication" are dropped; a brief left with no attention or change entries is up to date.
        internal static BriefData WithoutConversations(BriefData b)
        {
            // Builds a new BriefData instead of editing b: the scalar fields are copied and the
            // three lists rebuilt with FindAll, so the caller's brief keeps its conversation
            // entries.
            if (b == null) return null;
            // An entry with no target is kept; only targets whose Tab is exactly "conversations"
            // or "syndication" are removed.
            Func<BriefTarget, bool> conv = t => t != null && (t.Tab == "conversations" || t.Tab == "syndication");
            var d = new BriefData { Ok = b.Ok, Error = b.Error, SinceUtc = b.SinceUtc, FirstVisit = b.FirstVisit, UpToDate = b.UpToDate, MeaningfulCount = b.MeaningfulCount, InProgress = b.InProgress, Blocked = b.Blocked };
            // Attention, Changes and Focus must be non-null on b, since FindAll is called on each
            // directly.
            d.Attention = b.Attention.FindAll(a => !conv(a.Target));
            d.Changes = b.Changes.FindAll(c => !conv(c.Target));
            d.Focus = b.Focus.FindAll(f => !conv(f.Target));
            // Only Attention and Changes decide the up-to-date state, so leftover Focus entries do
            // not hold it back, and an UpToDate already true is never set back to false.
            if (d.Attention.Count == 0 && d.Changes.Count == 0) d.UpToDate = true;
            return d;
        }

        /// <summary>
        /// Keys in the order the Overview shows its fact blocks; they match the Key values set by
        /// BlockedFact, DecisionsFact, PlanningFact and ProductionFact, and Facts adds the blocks
        /// in this same order.
        /// </summary>
        internal static readonly string[] BlockOrder = new[] { "blocked", "decisions", "planning", "production" };

        internal static string PeriodText(DateTime since)
        {
            // Header period for insights: unlike PeriodPhrase, an unknown start gives an empty
            // string, and the date is formatted as given, with no time zone conversion.
            if (since == DateTime.MinValue) return "";
            return "Since " + since.ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En));
        }

        internal static string PeriodPhrase(DateTime since)
        {
            // The phrase is embedded mid-sentence by ContributorsLead and NoActivityText, so an
            // unknown start still yields a phrase that reads well there.
            if (since == DateTime.MinValue) return "since the project's activity began";
            return "since " + since.ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En));
        }

        internal static string ContributorsLead(int count, string periodPhrase)
        {
            // Zero contributors gives a one-sentence empty state; any other count gets the lead
            // that describes the alphabetical list.
            if (count == 0) return "Nobody worked on this project " + periodPhrase + ".";
            return "What each contributor did " + periodPhrase + ", in alphabetical order. Click a contributor to see their activity.";
        }

        internal static string NoActivityText(DateTime since) { return "No activity " + PeriodPhrase(since) + "."; }
        /// <summary>
        /// Both use Num and take the singular only for exactly 1, so 1 gives "1 relevant activity"
        /// and 1500 gives "1,500 relevant activities".
        /// </summary>
        internal static string Activities(int n) { return Num(n) + (n == 1 ? " relevant activity" : " relevant activities"); }
        internal static string Changes(int n) { return Num(n) + (n == 1 ? " relevant change" : " relevant changes"); }

        // The metric's meaning, shown as its hover tip.
        internal static string Definition(string metric)
        {
            // A null key is treated as empty and, like any unknown key, has no definition. These
            // texts are reused: Metrics takes its tips from here and LegendTip appends the
            // "activity" definition.
            switch (metric ?? "")
            {
                case "changes":
                    return "Relevant project changes recorded during this period, one per piece of work: a work session that changed files counts once however many files it touched, together with the changes it recorded in the project journal; changes, releases and deployments recorded outside a work session count on their own. Opening a session, presence and reads never count.";
                case "files": return "Unique files changed during this period.";
                case "file_writes": return "File modifications in total.";
                case "active_days": return "Days with at least one relevant activity.";
                case "activity": return "Relevant activities recorded during this period: everything the Activity tab shows by default - work sessions with or without file changes, planning, rules, deployments and team updates.";
                case "people": return "Contributors with at least one relevant activity during this period.";
            }
            return "";
        }

        // Alphabetical by label, case-insensitive; the aggregated bucket always goes last.
        internal static int ByName(string a, string b)
        {
            // r is 1 when only a is Others, -1 when only b is and 0 otherwise, which puts the
            // Others bucket after every name; other names compare ordinally ignoring case, with
            // null as empty, and two Others entries compare equal.
            int r = (a == Others ? 1 : 0) - (b == Others ? 1 : 0);
            return r != 0 ? r : string.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }

        // The summary metrics.
        internal sealed class Metric { public string Key = "", Value = "", Label = "", Tip = ""; public bool Secondary; }

        internal static List<Metric> Metrics(InsightsData s)
        {
            var r = new List<Metric>();
            // An absent payload gives no cards. Changes, active days and contributors always
            // appear; the files card only when the server sent a file count, and it is marked
            // Secondary.
            if (s == null) return r;
            r.Add(new Metric { Key = "changes", Value = Num(s.Changes), Label = s.Changes == 1 ? "relevant change" : "relevant changes", Tip = Definition("changes") });
            // When file writes are also known, the files tip gets their definition with its period
            // replaced by the total, ending e.g. "File modifications in total: 1,234."
            if (s.Files != null) { int f = s.Files.Value; r.Add(new Metric { Key = "files", Value = Num(f), Label = f == 1 ? "file touched" : "files touched", Tip = Definition("files") + (s.FileWrites != null ? " " + Definition("file_writes").TrimEnd('.') + ": " + Num(s.FileWrites.Value) + "." : ""), Secondary = true }); }
            r.Add(new Metric { Key = "active_days", Value = Num(s.ActiveDays), Label = s.ActiveDays == 1 ? "active day" : "active days", Tip = Definition("active_days") });
            // The contributor card gets "+" when an Others bucket had activity and stays plural
            // then even for 1, e.g. one named person plus Others gives "2+ contributors".
            bool more; int people = PeopleCount(s.People, out more);
            r.Add(new Metric { Key = "people", Value = Num(people) + (more ? "+" : ""), Label = people == 1 && !more ? "contributor" : "contributors", Tip = Definition("people") });
            return r;
        }

        // Contributors with activity; an aggregated Others row counts as one more and sets more.
        internal static int PeopleCount(List<InsightsPerson> people, out bool more)
        {
            // Only entries with Activity above zero count. An active Others entry sets more and
            // counts once however many people it stands for; an inactive one is ignored. Example:
            // one named person with 3, another with 0 and Others with 5 give n = 1, more = true
            // and a result of 2.
            more = false;
            int n = 0;
            if (people != null)
                foreach (var p in people)
                    if (p != null && p.Activity > 0)
                    {
                        if (p.Name == Others) more = true; else n++;
                    }
            return more ? n + 1 : n;
        }

        internal static List<Metric> ConversationMetrics(InsightsData s)
        {
            var r = new List<Metric>();
            if (s == null) return r;
            // The wording follows the count ("1 needs a reply", "2 need a reply"), and the
            // over-24-hours card is added only when at least one chat needs a reply.
            r.Add(new Metric { Key = "conv_need_reply", Value = Num(s.NeedReply), Label = s.NeedReply == 1 ? "needs a reply" : "need a reply" });
            if (s.NeedReply > 0) r.Add(new Metric { Key = "conv_over_24h", Value = Num(s.NeedReplyOver24h), Label = "older than 24 h" });
            r.Add(new Metric { Key = "conv_resolved", Value = Num(s.Resolved), Label = "resolved" });
            return r;
        }

        /// <summary>
        /// Formats with Num and uses the singular only for exactly 1, so zero takes the plural, as
        /// in "0 rollbacks".
        /// </summary>
        static string Plural(int n, string one, string many) { return Num(n) + " " + (n == 1 ? one : many); }

        // How long something has been waiting, in the largest whole unit the wait reached.
        internal static string WaitingText(DateTime sinceUtc, DateTime nowUtc)
        {
            // An unknown start gives no text. The span is taken between two UTC moments, so the
            // time zone plays no part here.
            if (sinceUtc == DateTime.MinValue) return "";
            var d = nowUtc - sinceUtc;
            if (d.TotalHours < -1) return ""; // clock disagreement, the line stays quiet
            // Differences from -1 up to +1 hour, a clock slightly ahead included, read "less than
            // an hour".
            if (d.TotalHours < 1) return "less than an hour";
            // Below a day the hours are floored, so 90 minutes gives "1 hour"; from one day on
            // whole days are floored, so 47 hours gives "1 day".
            if (d.TotalDays < 1) { int h = (int)Math.Floor(d.TotalHours); return Num(h) + (h == 1 ? " hour" : " hours"); }
            int dy = (int)Math.Floor(d.TotalDays);
            return Num(dy) + (dy == 1 ? " day" : " days");
        }

        // "today" / "yesterday" / "N days ago"
        internal static string AgoText(DateTime utc, DateTime nowUtc, TimeZoneInfo z)
        {
            if (utc == DateTime.MinValue) return "";
            // Counts calendar days between the two moments as seen in zone z, not elapsed 24-hour
            // spans, so 23:50 seen at 00:10 is "yesterday". Round absorbs 23- or 25-hour days at
            // daylight-saving changes, and a future time gives "today".
            int days = (int)Math.Round((Local(nowUtc, z).Date - Local(utc, z).Date).TotalDays);
            if (days <= 0) return "today";
            if (days == 1) return "yesterday";
            return Num(days) + " days ago";
        }

        // One fact block of the Overview: a heading and its lines.
        internal sealed class FactLine
        {
            public string Text = "";
            public bool Secondary;     // the second tone
            public string Path = "";  // /site/ path the whole line opens; empty = informational, not a link
            public string Query = "";  // search-box prefill for the page the line opens
            public string Hint = "";
            public bool Planning;      // opens Planning with a state filter applied (PlanFilter says which)
            public string PlanFilter = "";
            /// <summary>
            /// A line is clickable when it opens a path, prefills a search or opens Planning; a
            /// line with none of these is plain information.
            /// </summary>
            internal bool Link { get { return Path.Length > 0 || Query.Length > 0 || Planning; } }
        }
        internal sealed class Fact
        {
            /// <summary>
            /// Key matches an entry of BlockOrder; Lines holds the block's lines in display order.
            /// </summary>
            public string Key = "";
            public string Label = "";
            public string Tip = "";
            public List<FactLine> Lines = new List<FactLine>();
        }
        internal static Fact BlockedFact(int count, DateTime sinceUtc, DateTime nowUtc)
        {
            // Always returns a block: a count of zero or less shows "No blocked work" in the
            // second tone, so the block keeps its place.
            var f = new Fact { Key = "blocked", Label = BlockedLabel };
            if (count <= 0)
            {
                f.Lines.Add(new FactLine { Text = NoBlocked, Secondary = true });
                return f;
            }
            var w = WaitingText(sinceUtc, nowUtc);
            // One blocked plan shows its own wait, several show the oldest, e.g. 3 plans blocked
            // for 2 days read "3 plans · oldest 2 days"; the line opens Planning filtered to
            // BLOCKED, and a wait WaitingText cannot phrase leaves only the count.
            f.Lines.Add(new FactLine { Text = Plural(count, "plan", "plans") + (w.Length == 0 ? "" : (count == 1 ? " · " + w : " · oldest " + w)), Planning = true, PlanFilter = "BLOCKED" });
            return f;
        }

        internal static Fact DecisionsFact(int? waiting, int? superseded, DateTime oldestUtc, List<KeyValuePair<string, int>> waitingFor, DateTime nowUtc)
        {
            var f = new Fact { Key = "decisions", Label = DecisionsLabel };
            // Unknown counts are read as zero; the block reads "No decisions waiting" only when
            // both are zero.
            int w = waiting ?? 0, sup = superseded ?? 0;
            if (w == 0 && sup == 0)
            {
                f.Lines.Add(new FactLine { Text = NoDecisions, Secondary = true });
                return f;
            }
            var parts = new List<string>();
            // An unknown waiting count adds no part while a known zero shows "0 waiting";
            // superseded shows only above zero. Facts passes waiting as null, so there the line
            // carries the superseded count alone.
            if (waiting != null) parts.Add(Num(w) + " waiting");
            if (superseded != null && sup > 0) parts.Add(Num(sup) + " superseded");
            // Only a positive waiting count makes the line a link, opening Planning filtered to
            // REVIEW.
            f.Lines.Add(new FactLine { Text = string.Join(" · ", parts.ToArray()), Planning = w > 0, PlanFilter = w > 0 ? "REVIEW" : "" });
            if (w > 0)
            {
                var oldest = WaitingText(oldestUtc, nowUtc);
                if (oldest.Length > 0) f.Lines.Add(new FactLine { Text = "Oldest · " + oldest, Secondary = true });
                if (waitingFor != null)
                {
                    int shown = 0;
                    foreach (var p in waitingFor)
                    {
                        // Entries with no name or a count of zero or less are skipped and use up
                        // no slot. Once WaitingForMax lines are shown, the next valid entry
                        // produces the summary line: with five valid entries, three are listed and
                        // "+2 more" follows.
                        if (p.Value <= 0 || string.IsNullOrEmpty(p.Key)) continue;
                        if (shown == WaitingForMax)
                        {
                            // rest counts every valid entry in the whole list and subtracts those
                            // shown; the loop reaches this point only at a fourth valid entry, so
                            // rest is at least 1.
                            int rest = waitingFor.FindAll(x => x.Value > 0 && !string.IsNullOrEmpty(x.Key)).Count - WaitingForMax;
                            f.Lines.Add(new FactLine { Text = "+" + Num(rest) + " more", Secondary = true, Planning = true, PlanFilter = "REVIEW" });
                            break;
                        }
                        f.Lines.Add(new FactLine { Text = Num(p.Value) + " waiting for " + p.Key, Secondary = true, Planning = true, PlanFilter = "REVIEW" });
                        shown++;
                    }
                }
            }
            return f;
        }

        // The four counts ("10 completed · 5 added · 2 closed without completing · backlog unchanged");
        // closed and reopened counts drop when zero.
        internal static string TrendText(int added, int completed, int closedOther, int reopened, int backlog)
        {
            // Completed leads, then added; zero closed or reopened counts are left out and the
            // backlog delta always ends the line, e.g. (5, 10, 0, 0, -5) gives "10 completed · 5
            // added · Backlog −5".
            var parts = new List<string> { Num(completed) + " completed", Num(added) + " added" };
            if (closedOther > 0) parts.Add(Num(closedOther) + " closed without completing");
            if (reopened > 0) parts.Add(Num(reopened) + " reopened");
            // Negative deltas use the typographic minus sign, not a hyphen, with the magnitude
            // from Math.Abs.
            parts.Add(backlog == 0 ? "Backlog unchanged" : "Backlog " + (backlog > 0 ? "+" : "−") + Num(Math.Abs(backlog)));
            return string.Join(" · ", parts.ToArray());
        }

        internal static Fact PlanningFact(string states, string trend)
        {
            var f = new Fact { Key = "planning", Label = PlanningLabel };
            // Both lines open Planning with no PlanFilter; a null trend, as Facts passes when
            // HasTrend is false, leaves a single line.
            f.Lines.Add(new FactLine { Text = states, Planning = true });
            if (trend != null) f.Lines.Add(new FactLine { Text = trend, Secondary = true, Planning = true });
            return f;
        }

        internal static string PlanStatesText(int inProgress, int completed)
        {
            return Num(inProgress) + " in progress · " + Num(completed) + " completed";
        }

        // Releases, deployments and rollbacks, the last release, and files changed outside the program;
        // null when there is nothing to show.
        internal static Fact ProductionFact(int releases, int rollbacks, int? deployments, DateTime lastUtc, int? outsideOpen, DateTime nowUtc, TimeZoneInfo z)
        {
            // Returns null, not an empty block, when there are no releases, rollbacks, deployments
            // or outside changes, and Facts then leaves it out; unknown deployment and outside
            // counts read as zero.
            if (releases + rollbacks + (deployments ?? 0) == 0 && (outsideOpen ?? 0) == 0) return null;
            var l = new Fact { Key = "production", Label = ProductionLabel };
            if (releases + rollbacks + (deployments ?? 0) > 0)
            {
                var parts = new List<string>();
                // Releases show when there are some or when no deployments were counted, so a
                // project with only deployments skips "0 releases"; rollbacks always show.
                // Example: 0 releases, 0 rollbacks and 2 deployments give "2 deployments · 0
                // rollbacks".
                if (releases > 0 || (deployments ?? 0) == 0) parts.Add(Plural(releases, "release", "releases"));
                // A null deployments value is not greater than zero under lifted comparison, so it
                // adds no part.
                if (deployments > 0) parts.Add(Plural(deployments.Value, "deployment", "deployments"));
                parts.Add(Plural(rollbacks, "rollback", "rollbacks"));
                l.Lines.Add(new FactLine { Text = string.Join(" · ", parts.ToArray()) });
                // The last-release line appears only when lastUtc is known, phrased by AgoText in
                // zone z.
                var last = AgoText(lastUtc, nowUtc, z);
                if (last.Length > 0) l.Lines.Add(new FactLine { Text = "Last release · " + last, Secondary = true });
            }
            // Outside changes make the line a link through Query, set to OutOfBandQuery, with no
            // Path.
            if ((outsideOpen ?? 0) > 0) l.Lines.Add(new FactLine { Text = Plural(outsideOpen.Value, "file changed outside GalsaTra", "files changed outside GalsaTra"), Query = OutOfBandQuery });
            return l;
        }

        // The Overview's fact blocks, in block order.
        internal static List<Fact> Facts(InsightsData s, DateTime nowUtc, TimeZoneInfo z)
        {
            var f = new List<Fact>();
            if (s == null) return f;
            // Waiting times are measured against the moment the insights were generated.
            if (s.GeneratedUtc != DateTime.MinValue) nowUtc = s.GeneratedUtc;
            // A block appears only when the server sent its data: blocked with a count, decisions
            // when HasDecisions is set, planning when either plan count is present, production
            // when ProductionFact has something to show.
            if (s.Blocked != null) f.Add(BlockedFact(s.Blocked.Value, s.BlockedOldestUtc, nowUtc));
            // Decisions are built here from the superseded count alone; waiting, oldest time and
            // waiting-for list are passed as unknown.
            if (s.HasDecisions) f.Add(DecisionsFact(null, s.DecisionsSuperseded, DateTime.MinValue, null, nowUtc));
            if (s.PlanInProgress != null || s.PlanCompleted != null)
                f.Add(PlanningFact(PlanStatesText(s.PlanInProgress ?? 0, s.PlanCompleted ?? 0), s.HasTrend ? TrendText(s.TrendAdded, s.TrendCompleted, s.TrendClosedOther, s.TrendReopened, s.TrendBacklog) : null));
            var prod = ProductionFact(s.Releases ?? 0, s.Rollbacks ?? 0, s.Deployments, s.LastReleaseUtc, s.OutOfBandFiles, nowUtc, z);
            if (prod != null) f.Add(prod);
            return f;
        }

        // How many card columns fit the width: all of them when the row fits, otherwise as many of the
        // widest card as fit.
        internal static int NoteColumns(double w, double sum, double maxW, int count, double gap)
        {
            // One card or none always takes a single column.
            if (count <= 1) return 1;
            // All cards side by side, with count - 1 gaps, each get a column when they fit in w.
            // Otherwise, with w 800, maxW 250, gap 16 and four cards totalling 900, the row needs
            // 948 and floor(816 / 266) gives 3 columns; maxW + gap is held at 1 or more so the
            // division cannot be by zero.
            if (sum + (count - 1) * gap <= w) return count;
            // clamp 1..count-1
            return Math.Max(1, Math.Min(count - 1, (int)Math.Floor((w + gap) / Math.Max(1.0, maxW + gap))));
        }

        internal static string CountedSince(DateTime utc, TimeZoneInfo z)
        {
            // Converts to zone z before formatting, unlike PeriodText and MapSince, which format
            // their date as given.
            return utc == DateTime.MinValue ? "" : "Counted since " + Local(utc, z).ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En)) + ".";
        }

        // The earliest day the payload actually carries activity for.
        internal static DateTime EarliestDay(InsightsData s)
        {
            var first = DateTime.MinValue;
            if (s != null) foreach (var d in s.Days)
                {
                    // Null entries and days with a count of zero or less are ignored; with no
                    // active day the result stays MinValue, which PeriodStart reads as an empty
                    // project. s.Days must be non-null whenever s is.
                    if (d == null || d.Count <= 0) continue;
                    if (first == DateTime.MinValue || d.Date < first) first = d.Date;
                }
            return first;
        }

        // The server's first-activity day.
        static DateTime FirstDay(InsightsData s) { return s == null ? DateTime.MinValue : s.FirstDay; }

        // True when the map's days were clipped after the project's first activity.
        static bool DaysCut(InsightsData s)
        {
            var f = FirstDay(s); var e = EarliestDay(s);
            // The days count as clipped only when the payload holds at least DaysMax entries, both
            // dates are known and the earliest active day shown is later than the server's
            // first-activity day.
            return s != null && s.Days.Count >= DaysMax && f != DateTime.MinValue && e != DateTime.MinValue && e > f;
        }

        internal static DateTime PeriodStart(InsightsData s)
        {
            if (s == null) return DateTime.MinValue;
            var f = FirstDay(s); var e = EarliestDay(s);
            if (e == DateTime.MinValue) return f; // empty project
            if (f == DateTime.MinValue) return e; // no first day sent
            // When not clipped, the earlier of the two dates wins, so activity the map holds
            // before the server's first day still falls inside the period.
            if (!DaysCut(s)) return f < e ? f : e;
            return e; // the days are clipped: the period starts at the earliest day shown
        }

        // Shown only when the map's days were clipped.
        internal static string MapSince(InsightsData s)
        {
            // Uses EarliestDay, the same start PeriodStart returns for clipped days, so this note
            // and the period agree.
            return s != null && DaysCut(s) ? "The map shows the activity since " + EarliestDay(s).ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En)) + "." : "";
        }

        /// <summary>
        /// Rebuilt on every read from the "activity" definition, so it follows any change to
        /// Definition.
        /// </summary>
        internal static string LegendTip { get { return "Green: relevant activities per day. " + Definition("activity"); } }

        internal static string DayTip(DateTime day, int n, int? files)
        {
            // Days without activity still get a tip. The files part is added only when the file
            // count is known and the day had activity or files: n 0 with files 0 adds nothing, n 0
            // with files 3 adds "3 files touched".
            string t = day.ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En)) + " · " + (n <= 0 ? "No relevant activity" : Activities(n));
            if (files != null && (n > 0 || files.Value > 0)) t += " · " + (files.Value == 0 ? "No files touched" : Num(files.Value) + (files.Value == 1 ? " file touched" : " files touched"));
            return t;
        }

        // The hover tip also names the contributors of that day.
        internal static string DayTip(DateTime day, int n, int? files, List<KeyValuePair<string, int>> by)
        {
            // The three-argument tip plus, through WithWho, a second line naming the day's
            // contributors.
            return WithWho(DayTip(day, n, files), n, by);
        }

        internal static string MonthTip(DateTime month, int n, List<KeyValuePair<string, int>> by)
        {
            // The month is named in full with its year, and the contributor line is added as in
            // DayTip.
            return WithWho(month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo(En)) + " · " + (n <= 0 ? "No relevant activity" : Activities(n)), n, by);
        }

        static string WithWho(string t, int n, List<KeyValuePair<string, int>> by)
        {
            // Without activity or a breakdown the tip is unchanged. The list is copied before
            // sorting so the caller's order is kept; names sort with ByName, Others last, and
            // counts of zero or less are dropped, e.g. "B 2" and "a 1" read "a 1 · B 2".
            if (n <= 0 || by == null || by.Count == 0) return t;
            var l = new List<KeyValuePair<string, int>>(by);
            l.Sort((x, y) => ByName(x.Key, y.Key));
            var parts = new List<string>();
            foreach (var p in l) if (p.Value > 0) parts.Add(p.Key + " " + Num(p.Value));
            // When every entry was zero the contributor line is left out rather than shown blank.
            return parts.Count == 0 ? t : t + "\n" + string.Join(" · ", parts.ToArray());
        }

        internal static string DayDetailTip(DateTime day, int changes, int planning, int decisions, int other)
        {
            // The heading must be the first entry of l, since DetailLines relies on it.
            var l = new List<string> { day.ToString("d MMM yyyy", CultureInfo.GetCultureInfo(En)) };
            DetailLines(l, changes, planning, decisions, other);
            return string.Join("\n", l.ToArray());
        }

        internal static string MonthDetailTip(DateTime month, int changes, int planning, int decisions, int other)
        {
            var l = new List<string> { month.ToString("MMMM yyyy", CultureInfo.GetCultureInfo(En)) };
            DetailLines(l, changes, planning, decisions, other);
            return string.Join("\n", l.ToArray());
        }

        static void DetailLines(List<string> l, int changes, int planning, int decisions, int other)
        {
            // Each kind is listed only above zero, e.g. 3 changes and 1 decision add "3 relevant
            // changes" and "1 decision" under the heading.
            if (changes > 0) l.Add(Changes(changes));
            if (planning > 0) l.Add(Num(planning) + (planning == 1 ? " planning update" : " planning updates"));
            if (decisions > 0) l.Add(Num(decisions) + (decisions == 1 ? " decision" : " decisions"));
            if (other > 0) l.Add(Num(other) + (other == 1 ? " other update" : " other updates"));
            // l arrived holding only the heading, so a count of 1 here means no kind had anything
            // and the placeholder line is added.
            if (l.Count == 1) l.Add("No relevant activity");
        }

        // The table mode: 2 when decision counts are present, 1 when rows are detailed, else 0.
        internal static int ModeOf(List<InsightsPerson> people)
        {
            if (people == null) return 0;
            // Full mode wins when any single row has a decision count, even if other rows are not
            // detailed; null rows are skipped.
            if (people.Exists(x => x != null && x.Decisions != null)) return 2;
            return people.Exists(x => x != null && x.Detailed) ? 1 : 0;
        }

        internal static readonly string[] FullColumns = new[] { "Relevant changes", "Planning decisions", "Completed items", "Last active" };
        internal static readonly string[] ChangeColumns = new[] { "Relevant changes", "Last active" };

        /// <summary>
        /// Returns a fresh list, so callers may change it without touching FullColumns or
        /// ChangeColumns. Any mode of 2 or more is full; a negative mode falls through to the
        /// single Activities column.
        /// </summary>
        internal static List<string> Columns(int mode)
        {
            if (mode >= 2) return new List<string>(FullColumns);
            if (mode == 1) return new List<string>(ChangeColumns);
            return new List<string> { ActivitiesColumn };
        }

        internal static double TableMinWidth(int mode)
        {
            var c = Columns(mode);
            // Mode 2 gives 170 + 3 × 128 + 116 = 670 and mode 1 gives 170 + 128 + 116 = 414. The
            // literals match ColumnNumW and ColumnLastW but do not read them, so changing a width
            // means editing both.
            return 170 + ((c.Count - 1) * 128) + 116; // person column + numeric columns (nominal 128) + last active 116
        }

        internal static bool Stacks(double width, int mode)
        {
            // mode 0 is a single column and never stacks.
            return mode > 0 && width < TableMinWidth(mode);
        }

        // ---------------- contributor details table ----------------
        internal const string ActivitiesColumn = "Activities"; // mode 0, the summary metric's own label
        internal const string ContributorHeader = "Contributor";

        // Nominal column widths behind TableMinWidth and the stack cut.
        internal const double ColumnNumW = 128.0;
        internal const double ColumnLastW = 116.0;

        // Last active at a glance: "Today", "Yesterday", or the date.
        internal static string LastActive(DateTime utc, DateTime nowUtc, TimeZoneInfo z)
        {
            // An unknown time shows an em dash; StackedParts checks for that exact dash to leave
            // its line out.
            if (utc == DateTime.MinValue) return "—";
            // Both times are converted to zone z before their calendar dates are compared, and the
            // year is dropped for dates in the current year.
            var d = Local(utc, z).Date; var today = Local(nowUtc, z).Date;
            if (d == today) return "Today";
            if (d == today.AddDays(-1)) return "Yesterday";
            return d.ToString(d.Year == today.Year ? "d MMM" : "d MMM yyyy", CultureInfo.GetCultureInfo(En));
        }

        internal static List<string> Cells(InsightsPerson p, int mode, DateTime nowUtc, TimeZoneInfo z)
        {
            var r = new List<string>();
            // Mode 0 ignores Detailed and always shows the activity count.
            if (mode == 0) { r.Add(Num(p.Activity)); return r; }       // mode 0 has exactly the one activity column
            // The dash count follows Columns(mode), which keeps the row as wide as the header.
            if (!p.Detailed) { foreach (var c in Columns(mode)) r.Add("—"); return r; } // no invented zeros
            r.Add(Num(p.Changes));
            // Full mode adds two cells, a dash for each unknown count; the cell order matches
            // FullColumns, and LastActive always ends the row.
            if (mode >= 2) { r.Add(p.Decisions == null ? "—" : Num(p.Decisions.Value)); r.Add(p.CompletedItems == null ? "—" : Num(p.CompletedItems.Value)); }
            r.Add(LastActive(p.LastUtc, nowUtc, z));
            return r;
        }

        // Narrow contributor details: each row keeps only its own count-plus-unit.
        internal static List<string> StackedParts(InsightsPerson p, int mode, DateTime nowUtc, TimeZoneInfo z)
        {
            var r = new List<string>();
            if (p == null) return r;
            // Mode 0, or a row without details, shows only the activity count with its unit.
            if (mode == 0 || !p.Detailed) { r.Add(Activities(p.Activity)); return r; }
            r.Add(Changes(p.Changes));
            if (mode >= 2)
            {
                // Unknown counts are left out here entirely, where Cells shows a dash.
                if (p.Decisions != null) r.Add(Num(p.Decisions.Value) + (p.Decisions.Value == 1 ? " planning decision" : " planning decisions"));
                if (p.CompletedItems != null) r.Add(Num(p.CompletedItems.Value) + (p.CompletedItems.Value == 1 ? " completed item" : " completed items"));
            }
            var last = LastActive(p.LastUtc, nowUtc, z);
            // The dash for an unknown time is skipped; Today and Yesterday are lowercased to read
            // inside the sentence, e.g. "Last active · today", while dates stay as formatted.
            if (last != "—") r.Add("Last active · " + (last == "Today" || last == "Yesterday" ? last.ToLowerInvariant() : last));
            return r;
        }

        // ============ Managers, connections, notifications ============
        internal const string ManagersLead = "Everyone who can manage this project.";
        internal const string InviteAction = "Invite manager";
        internal const string SendAction = "Send invitation";
        internal const string InviteTitle = "Invite a manager";
        internal const string InviteNote = "They need a GalsaTra account. A manager can do everything technical on the project, from agents to connections, deploys and settings, but cannot invite or remove managers. The invitation expires after 7 days.";
        internal const string ManagersEmptyTitle = "Only you have access";
        internal const string ManagersLoading = "Loading managers...";
        internal const string ManagersErrorTitle = "Couldn't load managers";
        internal const string RevokeAccessAction = "Revoke access";
        internal const string RevokeInviteAction = "Revoke invite";
        internal const string InvalidEmailText = "Enter the email address of the manager to invite.";
        internal const string InvitePendingText = "Invitation pending";
        internal const string EmailLabel = "Email";
        internal const string EmailCue = "name@example.com";
        internal const string Cancel = "Cancel";

        internal static string ManagersEmptyText(string site)
        {
            return "Invite a manager to work on " + site + " with you. Managers can do everything technical on the project, but cannot invite or remove other managers.";
        }
        /// <summary>
        /// Only the exact code OWNER gives Owner; every other value, null included, reads Manager.
        /// </summary>
        internal static string RoleLabel(string role) { return role == "OWNER" ? "Owner" : "Manager"; }
        /// <summary>
        /// n is written as plain digits, without Num's separator.
        /// </summary>
        internal static string PendingTitle(int n) { return "Pending invitations (" + n + ")"; }

        // Dates for the people card.
        internal static string ShortDate(DateTime utc, DateTime nowUtc, TimeZoneInfo z)
        {
            if (utc == DateTime.MinValue) return "";
            var l = Local(utc, z);
            // The year is compared in zone z for both moments, so a date near the turn of the year
            // follows the user's calendar.
            return l.ToString(l.Year == Local(nowUtc, z).Year ? "d MMM" : "d MMM yyyy", CultureInfo.GetCultureInfo(En));
        }

        internal static string SeenText(DateTime utc, DateTime nowUtc, TimeZoneInfo z)
        {
            // Expects a real time: PresenceText calls it only when LastSeenUtc is after MinValue.
            var l = Local(utc, z); var n = Local(nowUtc, z);
            string hm = l.ToString("HH:mm", Inv);
            if (l.Date == n.Date) return "today " + hm;
            if (l.Date == n.Date.AddDays(-1)) return "yesterday " + hm;
            return l.ToString(l.Year == n.Year ? "d MMM" : "d MMM yyyy", CultureInfo.GetCultureInfo(En)) + " " + hm;
        }

        // A manager's presence text.
        internal static string PresenceText(MemberInfo m, DateTime nowUtc, TimeZoneInfo z)
        {
            // Unknown presence gives no text at all; offline with no last-seen time gives just
            // "Offline".
            if (m == null || m.Online == null) return "";
            if (m.Online.Value) return OnlineText;
            return m.LastSeenUtc <= DateTime.MinValue ? OfflineText : "Offline · last seen " + SeenText(m.LastSeenUtc, nowUtc, z);
        }

        internal static string ActivityText(DateTime lastUtc, DateTime nowUtc, TimeZoneInfo z)
        {
            if (lastUtc == DateTime.MinValue) return "No recorded project activity";
            var l = Local(lastUtc, z); var n = Local(nowUtc, z);
            // Today and yesterday are judged in zone z; older dates go through ShortDate, which
            // adds the year only for other years.
            if (l.Date == n.Date) return "Last active today";
            if (l.Date == n.Date.AddDays(-1)) return "Last active yesterday";
            return "Last active " + ShortDate(lastUtc, nowUtc, z);
        }

        /// <summary>
        /// Choices offered for hosting; the "None" encryption is one of the values IsUnencrypted
        /// and EncryptionShown treat as no encryption.
        /// </summary>
        internal static readonly string[] Protocols = new[] { "FTP", "SFTP" };
        internal static readonly string[] Encryptions = new[] { "None", "TLS/SSL Explicit", "TLS/SSL Implicit" };

        internal static string InviteMeta(InviteInfo iv, DateTime nowUtc, TimeZoneInfo z)
        {
            // iv must be non-null. An unknown send time gives the generic "Invitation sent" head,
            // and the expiry is appended only when known.
            var sent = ShortDate(iv.SentUtc, nowUtc, z);
            var exp = ShortDate(iv.ExpiresUtc, nowUtc, z);
            var head = sent.Length > 0 ? "Sent " + sent : "Invitation sent";
            return exp.Length > 0 ? head + " · expires " + exp : head;
        }

        internal static bool IsEmail(string s)
        {
            s = (s ?? "").Trim();
            int at = s.IndexOf('@');
            return s.Length >= 5 && s.Length <= 254 && at > 0 && at == s.LastIndexOf('@') && s.IndexOf('.', at) > at + 1 && !s.EndsWith(".") && s.IndexOf(' ') < 0;
        }

        // Connections page.
        internal const string ConnectionsLead = "Connect and manage the external services used by this project.";
        internal const string HostingTitle = "Hosting";
        internal const string DatabasesTitle = "Databases";
        internal const string HostingConnection = "Hosting connection";
        internal const string Edit = "Edit";
        internal const string SetUpHosting = "Set up hosting";
        internal const string SaveHosting = "Save hosting connection";
        internal const string TestConnection = "Test connection";
        internal const string NoHosting = "No hosting connection yet: add the FTP server, user and password.";
        internal const string NotEncryptedLine = "This connection is not encrypted.";
        internal const string NotEncryptedTip = "This connection is not encrypted. Use FTPS (TLS) or SFTP in Connections.";
        internal const string NoDatabases = "No databases connected yet.";
        internal const string AddDatabase = "Add database";
        internal const string StoredSecurely = "Stored securely";
        internal const string Testing = "Testing the connection...";
        internal const string NeedServerUser = "Enter the server and the user first.";
        internal const string NeedPassword = "Enter the password to test the connection.";
        internal const string StatusLabel = "Status";
        internal const string EditHosting = "Edit hosting";
        internal const string PasswordNotSaved = "Not saved";
        internal const string NotEncryptedWhat = "The password and the files travel in clear text. If your hosting supports it, set Encryption to TLS/SSL Explicit, or use SFTP.";
        internal const string NoDatabasesWhat = "Add a MySQL database so the project's agents can work on it through GalsaTra. The password is kept in the GalsaTra vault and is never shown to the agents.";
        internal const string DbHostLabel = "Host";
        internal const string DbUserLabel = "User";
        internal const string DbNoPassword = "No password saved";

        // Connection rows: "FTP · Port 21" on the first line.
        internal static string ProtocolLine(string protocol, int port)
        {
            // An empty protocol reads as FTP and the port is shown as given, e.g. ("SFTP", 22)
            // gives "SFTP · Port 22".
            return (string.IsNullOrEmpty(protocol) ? "FTP" : protocol) + " · Port " + port;
        }
        internal static bool IsUnencrypted(string protocol, string encryption)
        {
            // SFTP always counts as encrypted; otherwise a blank encryption, "None" or "Nessuna",
            // in any letter case, counts as unencrypted and any other value as encrypted.
            if (string.Equals(protocol, "SFTP", StringComparison.OrdinalIgnoreCase)) return false;
            var e = (encryption ?? "").Trim();
            return e.Length == 0 || string.Equals(e, "None", StringComparison.OrdinalIgnoreCase) || string.Equals(e, "Nessuna", StringComparison.OrdinalIgnoreCase);
        }
        static string FormatAgo(TimeSpan d)
        {
            // A negative span is treated as zero. Each unit truncates, e.g. 150 seconds gives "2m
            // ago" and 30 hours "1d ago".
            if (d.TotalSeconds < 0) d = TimeSpan.Zero;
            if (d.TotalSeconds < 60) return (int)d.TotalSeconds + "s ago";
            if (d.TotalMinutes < 60) return (int)d.TotalMinutes + "m ago";
            if (d.TotalHours < 24) return (int)d.TotalHours + "h ago";
            return (int)d.TotalDays + "d ago";
        }
        internal static string CheckedAgo(DateTime lastUtc, DateTime nowUtc)
        {
            if (lastUtc == DateTime.MinValue) return "Not checked yet";
            var d = nowUtc - lastUtc;
            // Spans under a minute, negative ones included, read "just now", so FormatAgo's
            // seconds form is never reached from here.
            return "Last checked " + (d.TotalSeconds < 60 ? "just now" : FormatAgo(d));
        }
        internal static string ConnTestLine(bool ok, long ms, string detail)
        {
            // A negative duration shows as 0 ms; a failure with no detail says "no answer".
            return ok ? "Connected · " + Math.Max(0L, ms) + " ms" + (string.IsNullOrEmpty(detail) ? "" : " · " + detail) : "Not connected · " + (string.IsNullOrEmpty(detail) ? "no answer" : detail);
        }

        // Hosting state mapped from the server's problem: no hosting, reached, rejected credentials
        // (the problem mentions password, credential, user or login) or unreachable.
        internal static ConnState HostingConn(HostingInfo h)
        {
            if (h == null || !h.Configured) return ConnState.NotConfigured;
            if (string.IsNullOrEmpty(h.Problem)) return ConnState.Connected;
            // Any non-empty problem that is not about credentials is treated as the server being
            // unreachable.
            return IsCredentialProblem(h.Problem) ? ConnState.AuthRequired : ConnState.Offline;
        }
        internal static bool IsCredentialProblem(string problem)
        {
            var p = (problem ?? "").ToLowerInvariant();
            // Matching is a case-insensitive substring test, so any word containing "user", such
            // as "username", also counts; "Login failed" maps to AuthRequired.
            return p.Contains("password") || p.Contains("credential") || p.Contains("user") || p.Contains("login");
        }
        internal static string EncryptionShown(string protocol, string encryption)
        {
            // SFTP is recognised here after trimming. Past the IsUnencrypted test, encryption is
            // non-blank, because blank counts as none, so Trim is called on a real value.
            if (string.Equals((protocol ?? "").Trim(), "SFTP", StringComparison.OrdinalIgnoreCase)) return "Built into SFTP";
            return IsUnencrypted(protocol, encryption) ? "None" : encryption.Trim();
        }
        internal static string FolderShown(string folder)
        {
            // A blank or missing folder is shown as the root "/".
            return string.IsNullOrWhiteSpace(folder) ? "/" : folder.Trim();
        }

        // The problem as a sentence: capitalised, with a final period when it ends in a letter or digit.
        internal static string ProblemSentence(string problem)
        {
            var p = (problem ?? "").Trim();
            if (p.Length == 0) return "";
            // Only the first character is uppercased, in the current culture; a final letter or
            // digit gets a period, so "connection refused" becomes "Connection refused." while
            // "timeout!" stays as it is.
            p = char.ToUpper(p[0]) + p.Substring(1);
            return char.IsLetterOrDigit(p[p.Length - 1]) ? p + "." : p;
        }

        internal static string ProblemWhat(bool credential)
        {
            // The first sentence follows IsCredentialProblem's verdict, matching the AuthRequired
            // or Offline state HostingConn derives from the same problem.
            return (credential ? "Check the user and the password." : "Check the server and the port.") + " The status returns to Connected by itself as soon as a connection succeeds.";
        }
        internal static string DbSavedLine(DatabaseInfo d, DateTime nowUtc, TimeZoneInfo z)
        {
            if (d == null) return "";
            // The time phrase comes from DatabaseRules.When; the saver's name is added when known,
            // and with neither a name nor a time the line is empty.
            string when = DatabaseRules.When(d.SavedUtc, nowUtc, z);
            if (!string.IsNullOrEmpty(d.SavedBy)) return "Saved by " + d.SavedBy + (when.Length > 0 ? " " + when : "");
            return when.Length > 0 ? "Saved " + when : "";
        }
        internal static string DbDetails(DatabaseInfo d)
        {
            // Host and User are inserted as given.
            return d == null ? "" : "Host " + d.Host + " · User " + d.User;
        }

        // Settings page.
        internal const string SettingsLead = "How GalsaTra behaves for this project. Connected systems are in Connections; what agents must always follow is in Rules.";
        internal const string SectionProject = "Project";
        internal const string SectionNotifications = "Notifications";
        internal const string SectionDelete = "Delete project";
        internal const string SectionLeave = "Leave project";
        internal const string AddressLabel = "Project address";
        internal const string RoleLabelText = "Your role";
        internal const string AddressHelp = "Used as this project's canonical display address.";
        internal const string NotificationsText = "Show notifications";
        internal const string NotificationsHelp = "New posts notify everyone who manages the project and count on the GalsaTra taskbar icon; a dot shows when someone else is working.";
        internal const string NotifyLead = "Choose which news from this project shows a notification.";
        internal const string NotifyHelp = "These choices are shared by everyone who manages the project. Only the news you tick counts in the numbers next to the project's tabs, in its number in Projects and on the GalsaTra taskbar icon; with at least one on, a dot shows when someone else is working.";

        // Notification categories: labels and descriptions.
        internal static string NotifyLabel(string category)
        {
            switch (category ?? "")
            {
                case "coworking": return "Coworking";
                // Planning and the default use labels from ProjectPages, so they follow those page
                // names; any unknown or null category is labelled as Activity.
                case "planning": return ProjectPages.Planning.Label;
                case "context": return "Context";
                case "chats": return ConversationsHeading;
                default: return ProjectPages.Activity.Label;
            }
        }
        internal static string NotifyHint(string category)
        {
            switch (category ?? "")
            {
                case "coworking": return "Agent tasks proposed, completed, failed or waiting for you, and coworking paused or resumed.";
                case "planning": return "Plans added, changed, approved or withdrawn.";
                case "context": return "Context added, changed or removed.";
                case "chats": return "New chats, messages and answers.";
                // The default hint describes Activity, matching NotifyLabel's default, so label
                // and hint stay paired for unknown categories.
                default: return "Agent sessions, releases and every other entry of the Activity tab. Off by default.";
            }
        }

        internal const string RemoveText = "Remove this project from GalsaTra. Remote files, databases and hosting are not deleted.";
        internal const string RemoveAction = "Remove project";
        internal const string LeaveAction = "Leave project";
        internal const string LeaveText = "Leave this project. You lose access through GalsaTra; the owner can invite you again.";

        // The Settings page's Your role section.
        internal const string RoleUnknownText = "Unknown";
        internal const string RoleUnknownHelp = "The GalsaTra server has not given your account a role in this project yet. Remove project and Leave project appear here once it does.";
        internal const string RoleCheckingText = "Checking…";
        internal const string RoleNotRegisteredHelp = "This project is not registered on the GalsaTra server.";

        internal static string YourRoleText(Areas.Projects.ProjectExit exit, string iamRole, bool registered)
        {
            // An unregistered project, or one with no exit option, shows Unknown before the role
            // code is read; an exit of Remove means Owner whatever iamRole says.
            if (!registered || exit == Areas.Projects.ProjectExit.None) return RoleUnknownText;
            if (exit == Areas.Projects.ProjectExit.Remove) return "Owner";
            switch (NormRole(iamRole))
            {
                // Role codes are compared trimmed and uppercased; an empty or null code counts as
                // Manager.
                case "MAINTAINER": case "CONTRIBUTOR": case "EDITOR": case "": return "Manager";
                case "REVIEWER": return "Reviewer";
                case "VIEWER": case "OBSERVER": return "Observer";
            }
            // Any other role code is shown capitalised ("ROLE_HOD" -> "Role_hod").
            var r = NormRole(iamRole);
            // The empty code is taken by the switch, so r has at least one character when it
            // reaches Substring(0, 1).
            return r.Substring(0, 1) + r.Substring(1).ToLowerInvariant();
        }

        static string NormRole(string r) { return (r ?? "").Trim().ToUpperInvariant(); }

        internal static readonly string[] HostFieldLabels = new[] { "Protocol", "Encryption", "Server", "Port", "User", "Password", "Remote FTP folder" };

    }
}
