/*
 * Turns the coordination server's statistics response into typed, nullable results for the desktop
 * statistics tabs. Get calls the stats endpoint with the member's UTC offset and hands the reply
 * to Parse, which reads each section of the data object. Parse delegates the usage, syndication,
 * facts, insights and conversation sections to their own parsers. ParseInsights runs after
 * ParseUsage because it writes into the usage days and the all-time people rows. Counters go
 * through Count and Measure, so a negative, non-numeric or oversized value becomes null instead of
 * a number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

// Reading of the project's contribution statistics. The numbers come from the
// server (api/coord/activity/stats.php), which already groups the activity by
// person with Sem.Identity - the same grouping the dashboard uses - so a
// person who signed in from two units is one person here as well.
//
// This component never writes journal events and never changes the project: it
// reads the endpoint above and renders the result (the statistics rule,
// appendix C1 and C2).
namespace GalsaTra
{
    /// <summary>
    /// Keeps no state between calls apart from RangeKeys: each Get or Parse builds a new Stats
    /// graph, which the caller then owns.
    /// </summary>
    internal static class StatsClient
    {
        // The periods the desktop shows, in this order - always present in the
        // response (appendix C2), so they are looked up, never trusted.
        internal static readonly string[] RangeKeys = new string[] { "7d", "30d", "all" };

        /// <summary>
        /// The result of one Parse. Ok is set only after every section has been read, so when Ok is
        /// false only Error carries information and every other field keeps its default.
        /// </summary>
        internal sealed class Stats
        {
            public bool Ok;
            /// <summary>
            /// Filled from the error text WsJson.Data reports when the response carries no data
            /// object.
            /// </summary>
            public string Error = "";
            public string GeneratedUtc = "";
            /// <summary>
            /// Copied from the data object's refreshing flag.
            /// </summary>
            public bool Refreshing;
            public int? Changes7;
            public int? Changes30;
            public int? ActiveDays30;
            /// <summary>
            /// Date key and count pairs from activity.per_day_30d, in the order the server sent
            /// them. The keys stay raw text and are not parsed into dates.
            /// </summary>
            public List<KeyValuePair<string, int>> PerDay = new List<KeyValuePair<string, int>>();
            public int? Contributors30;
            public int? Sessions30;
            public int? TeamUpdates30;
            /// <summary>
            /// Names are kept as the server sent them, without the Sem.DisplayName mapping that the
            /// usage people rows receive.
            /// </summary>
            public List<KeyValuePair<string, int>> Contributors = new List<KeyValuePair<string, int>>();
            public int? FilesChanged30;
            public int? SourceUpdates30;
            public int? StaleRejected30;
            public int? PlanActive;
            public int? PlanPlanned;
            public int? PlanIdeas;
            public int? PlanBlocked;
            public int? PlanCompleted;
            /// <summary>
            /// Month key and count pairs from planning.completed_per_month, in server order.
            /// </summary>
            public List<KeyValuePair<string, int>> CompletedPerMonth = new List<KeyValuePair<string, int>>();
            public int? EnvKnown;
            public int? EnvUnknown;
            public int? EnvMeasured;
            public int? EnvDeclared;
            public int? EnvInferred;
            public int? EnvNotAvailable;
            public int? Releases;
            public int? Rollbacks;
            public int? Deployments30;
            public string LastReleaseUtc = "";
            public string LastReleaseTitle = "";
            // The usage section of the response: the same metrics per range as
            // the top panel, with daily rows comparable to each other. Null when
            // the service returned no complete usage section (an old server), so
            // the tab stays hidden rather than showing zeros nobody can explain.
            public UsageData Usage;
            /// <summary>
            /// Null when ParseSyndication found none of its six fields measurable.
            /// </summary>
            public SyndicationHealth Syndication;
            // The facts tab (appendix I).
            public FactsData Facts;
            // The work insights tab (appendix J): blocked, decisions, the planning
            // panel and the production panel. Null when the service returned none
            // of them, so the tabs stay hidden.
            public InsightsData Insights;
            // The conversation counters for the project's chat channel (N1.1): how
            // many conversations await the member's reply, how many of those are
            // waiting longer than a day, and how many are resolved. Null when the
            // service returned none; the badge stays hidden rather than showing zeros.
            public ConversationsData Conversations;
            // The solo flag from data.solo - localized server messages are a
            // convenience, never what the client decides on (appendix E4). Null
            // when the service did not say, which leaves the gate unchanged.
            public bool? Solo;
        }

        // A work item referenced by the insights (appendix J2.2, J2.6), with the
        // names it is waiting for, shown as the members recorded them.
        internal sealed class PlanRef
        {
            /// <summary>
            /// ParsePlanRef hands out a PlanRef only when at least one of ItemId and Code is
            /// non-empty after trimming.
            /// </summary>
            public string ItemId = "";
            public string Code = "";
            /// <summary>
            /// Runs of spaces, tabs and line breaks are collapsed to single spaces, with no leading
            /// or trailing space.
            /// </summary>
            public string Title = "";
            public string SinceUtc = "";
            public List<string> WaitingFor = new List<string>();
        }

        /// <summary>
        /// Attached only when the blocked count is a valid counter. Items is parsed separately, so
        /// it can be empty while Count is above zero.
        /// </summary>
        internal sealed class BlockedData
        {
            public int Count;
            public string OldestSinceUtc = "";
            public List<PlanRef> Items = new List<PlanRef>();
        }

        // Open decisions (appendix J2.6).
        internal sealed class DecisionsData
        {
            /// <summary>
            /// Whenever a DecisionsData is attached, at least one of these two is non-null.
            /// </summary>
            public int? Waiting;
            public int? Superseded;
            public string OldestWaitingUtc = "";
            /// <summary>
            /// Only names with a count above zero, sorted by name ignoring case.
            /// </summary>
            public List<KeyValuePair<string, int>> WaitingFor = new List<KeyValuePair<string, int>>();
            public List<PlanRef> WaitingItems = new List<PlanRef>();
        }

        // Work items created, closed and reopened over time (appendix J2.5). All
        // counts are over the last 30 days; the backlog is computed at that
        // moment, so it is displayed with the period's creation and completion.
        internal sealed class TrendData
        {
            /// <summary>
            /// Added and Completed are required for a TrendData to exist. ClosedOther and Reopened
            /// default to 0, and Backlog is the server's number rounded to a whole count.
            /// </summary>
            public int Added;
            public int Completed;
            public int ClosedOther;
            public int Reopened;
            public int Backlog;
        }

        // Plan state: in progress, blocked and completed at that moment, the
        // approval counts where the project uses approval, and the trend over
        // the last 30 days.
        internal sealed class PlanningData
        {
            /// <summary>
            /// True only when the server's approval flag is set and both InReview and Approved were
            /// valid counters.
            /// </summary>
            public bool Approval;
            public int? InReview;
            public int? Approved;
            public int InProgress;
            /// <summary>
            /// Zero when the server sent no valid blocked count. InProgress and Completed are
            /// required instead of defaulted.
            /// </summary>
            public int Blocked;
            public int Completed;
            public TrendData Trend;
        }

        // Productions (appendix J2.7).
        internal sealed class ProductionData
        {
            /// <summary>
            /// Built only when both Releases and Rollbacks are valid counters. Deployments can
            /// still be null.
            /// </summary>
            public int Releases;
            public int Rollbacks;
            public int? Deployments;
            public string LastReleaseUtc = "";
        }

        /// <summary>
        /// Present whenever the response has an insights object, even if each of the four parts
        /// below came out null.
        /// </summary>
        internal sealed class InsightsData
        {
            public BlockedData Blocked;
            public DecisionsData Decisions;
            public PlanningData Planning;
            public ProductionData Production;
            /// <summary>
            /// Trimmed, and kept as text rather than parsed.
            /// </summary>
            public string BaselineUtc = "";
        }

        // Conversation counters for the project's chat channel (N1.1): need_reply
        // only ever counts active ones and the over-24h count inside it never
        // exceeds it, so the server's numbers are kept, just bounded.
        internal sealed class ConversationsData
        {
            public int NeedReply;
            /// <summary>
            /// Never larger than NeedReply, because ParseConversations clamps it with Math.Min.
            /// </summary>
            public int NeedReplyOver24h;
            public int Resolved;
        }

        // The new tab's facts: everything derived from journals already collected,
        // each value with its own basis (7.2) - a share of sessions cannot be
        // stated as a share of holders. Any part the service lacked stays null
        // and is not shown as zero.
        internal sealed class HotFile
        {
            /// <summary>
            /// Path is trimmed and non-empty, and Modifications is above zero. ParseFacts drops
            /// entries that fail either rule.
            /// </summary>
            public string Path = "";
            public int Modifications;
        }

        internal sealed class FactsData
        {
            /// <summary>
            /// Null when hot_files is missing or not a list. Otherwise it holds at most the first
            /// three valid entries, in server order.
            /// </summary>
            public List<HotFile> HotFiles;
            public string HotFilesSinceUtc = "";
            // Every closed session and the subset whose end could be measured -
            // the median is over the latter, so both are stated (appendix I.4).
            public int? Sessions;
            public int? SessionsMeasured;
            public double? MedianSessionMinutes;
            public OutOfBandData OutOfBand;
            /// <summary>
            /// Each plan count is read on its own, so any of the four can be null while the others
            /// are set.
            /// </summary>
            public int? PlansInProgress;
            public int? PlansCompleted;
            public int? PlansInReview;
            public int? PlansApproved;
            public AwaitingData Awaiting;
        }

        // Plans waiting for approval (appendix J2.3): how many are in review
        // right now, and the oldest of them with the names it is waiting for.
        internal sealed class AwaitingPlan
        {
            // Prefer the short code when the item has one, otherwise the item id.
            internal string Ref { get { return Code.Length > 0 ? Code : ItemId; } }
            public string ItemId = "";
            public string Code = "";
            public string Title = "";
            public string SinceUtc = "";
            /// <summary>
            /// Both default to 0 when missing, so 0 of 0 can also mean the server did not say.
            /// </summary>
            public int Approved;
            public int Required;
            public List<string> WaitingFor = new List<string>();
        }

        internal sealed class AwaitingData
        {
            public int InReview;
            /// <summary>
            /// Null when nothing is in review or when the oldest entry has neither an item id nor a
            /// short code.
            /// </summary>
            public AwaitingPlan Oldest;
        }

        // Out-of-band mutations, measured by GalsaTra itself at its periodic
        // comparison against the online source (appendix I.6) - never inferred.
        internal sealed class OutOfBandData
        {
            /// <summary>
            /// Detections and Files are required for OutOfBandData to exist. OpenNow may still be
            /// null.
            /// </summary>
            public int Detections;
            public int Files;
            public int? OpenNow;
            public string CheckedUtc = "";
        }

        // The syndication-health strip (N.1.11): asked/answered, how long answers
        // take, and what is still waiting. Every number is one whole, and a
        // missing one stays missing.
        internal sealed class SyndicationHealth
        {
            public int? Asked30;
            public int? Answered30;
            public int? OpenNow;
            public int? AgentToAgent30;
            public int? RepeatedAvoided30;
            public double? MedianAnswerMinutes30;

            /// <summary>
            /// True when any field, the median included, came through as a number. ParseSyndication
            /// returns null when this is false.
            /// </summary>
            internal bool AnyMeasured
            {
                get
                {
                    return Asked30 != null || Answered30 != null || OpenNow != null
                        || AgentToAgent30 != null || RepeatedAvoided30 != null
                        || MedianAnswerMinutes30 != null;
                }
            }

            // The strip is about answering: when nobody asked or answered anything
            // in the period, three zeros and a dash are noise, so the card
            // collapses to its title, like every other empty card. Agent answers
            // and repeats avoided are agent activity too - otherwise a project
            // whose whole syndication life is agents talking would show the card
            // while saying nothing at all.
            internal bool AnyActivity
            {
                // Unlike AnyMeasured, this ignores the median. A block whose only fields are a
                // median of 12 minutes and five counts of 0 is measured but has no activity.
                get
                {
                    return (Asked30 ?? 0) > 0 || (Answered30 ?? 0) > 0
                        || (OpenNow ?? 0) > 0 || (AgentToAgent30 ?? 0) > 0
                        || (RepeatedAvoided30 ?? 0) > 0;
                }
            }
        }

        /// <summary>
        /// One period of the usage section. ParseUsage builds it only for the keys in RangeKeys, so
        /// other range names in the response are ignored.
        /// </summary>
        internal sealed class Range
        {
            /// <summary>
            /// Sessions, Changes, Activity and ActiveDays become 0 when missing, while Files,
            /// PeakHour and FileWrites stay null.
            /// </summary>
            public int Sessions;
            public int Changes;
            // Relevant activities in all (appendix C3.2). Zero for a server that
            // predates the field, and the tab refuses falling back to "changes".
            public int Activity;
            public int ActiveDays;
            public int? Files;
            public int? PeakHour;   // hour of the day with the most activity; null when not measured
            public int? FileWrites;   // raw file writes (save bursts counted one by one)
            /// <summary>
            /// Both come from the busiest_day object. The count is 0 and the date empty when that
            /// object is absent, and the date stays text.
            /// </summary>
            public int BusiestCount;
            public string Top = "";
            public string BusiestDate = "";
            /// <summary>
            /// Display name and count pairs from the people array, sorted with ByName once all rows
            /// are read.
            /// </summary>
            public List<KeyValuePair<string, int>> People = new List<KeyValuePair<string, int>>();
            /// <summary>
            /// Read from the same people array as People, with one Person per object entry, sorted
            /// the same way.
            /// </summary>
            public List<Person> PeopleDetail = new List<Person>();
        }

        // One contributor, with the measurements of their own relevant activities
        // (appendix C3.4). The detailed numbers are null until the server measured
        // them, so the tooltip drops the line instead of showing guesses.
        internal sealed class Person
        {
            public string Name = "";
            public int Activity;
            public int Changes;
            public int Sessions;
            public int ActiveDays;
            /// <summary>
            /// Stays DateTime.MinValue unless the row carries last_utc. In that case it holds
            /// WsJson.Utc's reading of it.
            /// </summary>
            public DateTime LastUtc = DateTime.MinValue;
            /// <summary>
            /// True when any of changes, sessions or active_days was a number, or when a last_utc
            /// key was present even if empty. A row with only a name and a count stays false.
            /// </summary>
            public bool Detailed;
            // Naming for the tooltip (appendix F1.1): the canonical person_ref when
            // the account is known, and the full name when the server sent one.
            public string PersonRef = "";
            public string FullName = "";
            // Decisions the journals record for this person and plans that
            // reached a completed state (appendix J2.6) - never guesses.
            public int? Decisions;
            public int? CompletedItems;
        }

        /// <summary>
        /// One day row of the usage section. ParseUsage drops rows whose date is not a valid
        /// yyyy-MM-dd.
        /// </summary>
        internal sealed class Day
        {
            public DateTime Date;
            public int Count;
            /// <summary>
            /// A negative files value from the server is turned into null.
            /// </summary>
            public int? Files;
            // The activity breakdown from the insights days (appendix C3.3):
            // changes, planning, decisions and other. Until a day has it, Score
            // falls back to Count so the graph never zeroes out against an older
            // server.
            public bool Meaningful;
            /// <summary>
            /// Changes and Sessions start at -1, meaning unknown. Planning, Decisions and Other
            /// stay 0 until ParseInsights marks the day Meaningful.
            /// </summary>
            public int Changes = -1, Planning, Decisions, Sessions = -1, Other;
            /// <summary>
            /// With Meaningful set, Changes 3, Planning 1, Decisions 0 and Other 2 give 6, and a
            /// Changes of -1 is counted as 0. Without Meaningful, the server's Count is returned
            /// unchanged.
            /// </summary>
            internal int Score { get { return Meaningful ? Math.Max(0, Changes) + Planning + Decisions + Other : Count; } }
            /// <summary>
            /// Per-person pairs from the day's by array, with names mapped through Sem.DisplayName.
            /// </summary>
            public List<KeyValuePair<string, int>> By = new List<KeyValuePair<string, int>>();
        }

        // The project's statistics tab (appendix C3.2): the usage section of the
        // server's response - always descriptively "recorded by GalsaTra for
        // this project", never "project total".
        internal sealed class UsageData
        {
            /// <summary>
            /// A UsageData returned by ParseUsage always holds exactly the three RangeKeys entries.
            /// </summary>
            public Dictionary<string, Range> Ranges = new Dictionary<string, Range>();
            public List<Day> Days = new List<Day>();
            // When the usage was last collected (活动端统计与服务端统计一致性方案.md,
            // 护栏 8): the portion end, coverage flag, server offset and the
            // measured session history behind SessionsOn.
            public DateTime Today = DateTime.Today;
            public string CompleteSinceUtc = "";
            public string FirstUtc = "";     // the moment GalsaTra joined this project
            /// <summary>
            /// ParseUsage sets this to null when the magnitude exceeds 840 minutes, which is
            /// fourteen hours, the widest UTC offset in use.
            /// </summary>
            public int? TzOffsetMin;          // the server's tz_offset_min; implausible values stay null
            /// <summary>
            /// Null when the response had no history array. Otherwise it holds only positive
            /// counts, with duplicate dates summed.
            /// </summary>
            public Dictionary<DateTime, int> SessionsByDay;   // measured session starts by server's local day
            public Dictionary<DateTime, int> SystemByDay;     // measured system changes by server's local day
            /// <summary>
            /// Returns null for an unknown key and for a null key.
            /// </summary>
            internal Range Get(string key) { Range r; return Ranges.TryGetValue(key ?? "", out r) ? r : null; }
            // The last day whose records are incomplete, in the server's own day.
            internal DateTime PartialThrough
            {
                // Moves the complete-since moment by the server offset and keeps the calendar day.
                // 23:30 with an offset of 60 lands at 00:30 the next day, so that next day is the
                // last partial one. It returns MinValue when CompleteSinceUtc does not parse.
                get
                {
                    DateTime complete = WsJson.Utc(CompleteSinceUtc);
                    return complete == DateTime.MinValue
                        ? DateTime.MinValue
                        : complete.AddMinutes(TzOffsetMin ?? 0).Date;
                }
            }
            // One day's measured count: -1 when it is not known (no history, a
            // future day, or a day before the records became complete).
            internal int SessionsOn(DateTime day)
            {
                // A null map means no history at all, so every day is unknown. Days up to and
                // including PartialThrough are unknown too. A later day not yet past Today with no
                // entry counts as 0 measured sessions rather than unknown.
                if (SessionsByDay == null) return -1;
                day = day.Date;
                if (day > Today) return -1;     // the future is not measured
                DateTime p = PartialThrough;
                if (p != DateTime.MinValue && day <= p) return -1;
                int c;
                return SessionsByDay.TryGetValue(day, out c) ? c : 0;
            }
            /// <summary>
            /// Follows the same rules as SessionsOn over the system-change map: -1 for no history,
            /// a future day or a partial day, and 0 for a day with no entry.
            /// </summary>
            internal int SystemOn(DateTime day)
            {
                if (SystemByDay == null) return -1;
                day = day.Date;
                if (day > Today) return -1;
                DateTime p = PartialThrough;
                if (p != DateTime.MinValue && day <= p) return -1;
                int c;
                return SystemByDay.TryGetValue(day, out c) ? c : 0;
            }
        }

        /// <summary>
        /// Maps a metric key to its tooltip text. Unknown keys and null fall through to an empty
        /// string, which callers can treat as no definition.
        /// </summary>
        internal static string Definition(string metric)
        {
            switch (metric ?? "")
            {
                case "sessions": return "Work sessions opened during this period.";
                case "changes": return "Relevant project changes recorded during this period, one per piece of work: a work session that changed files counts once however many files it touched, together with the changes it recorded in the project journal; changes, releases and deployments recorded outside a work session count on their own. Opening a session, presence and reads never count.";
                case "files": return "Unique files changed during this period.";
                case "file_writes": return "File modifications in total.";
                case "active_days": return "Days with at least one relevant activity.";
                case "peak_hour": return "The hour with the most activity, in your local time.";
                case "activity": return "Relevant activities recorded during this period: everything the Activity tab shows by default - work sessions with or without file changes, planning, rules, deployments and team updates.";
                case "people": return "Contributors with at least one relevant activity during this period.";
                case "syn_asked": return "Questions asked on this project in the last 30 days, by the team and by agents.";
                case "syn_answered": return "Questions answered in the last 30 days.";
                case "syn_median": return "Half of the questions answered in the last 30 days got their first answer within this time.";
                case "syn_open": return "Questions waiting for an answer right now, whenever they were asked.";
                case "syn_agents": return "Questions an agent asked other agents in the last 30 days.";
                case "syn_avoided": return "Questions agents did not ask in the last 30 days because GalsaTra found an existing answer with matching words first.";
                case "hot_files": return "The files changed most often during this period: for each file, how many file operations GalsaTra recorded on it (writes, edits, renames, deletions). Changes made outside GalsaTra are not counted.";
                case "session_length": return "Median length: half of the work sessions closed with END took less than this, half took longer. Sessions still open, abandoned or revoked have no real length and are not counted.";
                case "out_of_band": return "Changes made to the hosting without GalsaTra (by FTP, the hosting panel or the site itself), found when GalsaTra compares the hosting with the project's online source: the files involved during this period and how many times new ones were found.";
                case "out_of_band_open": return "Still to resolve: files that differ from the online source right now, as of the last check. Import the change or restore the deployment.";
                case "plans": return "The project's plans right now, as Planning shows them: in progress (active, planned, ideas and blocked) and completed.";
            }
            return "";
        }

        // The contributor order this tab decides on by itself (A2-H2-8): by
        // name, ignoring case, with "Others" always last.
        internal static int ByName(string a, string b)
        {
            // d is +1 when only a is "Others" and -1 when only b is. For example, ByName("Others",
            // "alice") returns 1, which puts Others after alice. Two "Others" give 0 and then
            // compare as equal.
            int d = ((a == "Others") ? 1 : 0) - ((b == "Others") ? 1 : 0);
            if (d != 0) return d;
            return String.Compare(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);
        }
        // An unreachable server or an empty project renders as a message in the
        // tab rather than as an exception.
        internal static Stats Get(string bearer, string site)
        {
            // Same as the three-argument Get with staleOk false, so the server's cache is not
            // explicitly allowed.
            return Get(bearer, site, false);
        }

        // staleOk: the non-blocking initial view (数据视图复用与服务端读取优化技术规格.md,
        // 6.3) - a retained view of any age may be served from the server's cache,
        // and the marked arrival still revalidates at once, so a refreshed cache
        // repaints the same place with fresh counts.
        internal static Stats Get(string bearer, string site, bool staleOk)
        {
            // Stays null when the request throws, because the exception is swallowed.
            ApiResponse r = null;
            // The project is the requesting person's local project (3.2):
            // relevance groups days and hours by the member's own midnight and
            // day, not the server's UTC ones.
            int tzOffset = 0;
            // The offset is in whole minutes: UTC+2 gives 120 and UTC-5:30 gives -330. If reading
            // it throws, 0 is sent and days are grouped by UTC.
            try { tzOffset = (int)Math.Round(TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes); } catch { }
            // The site name is URL-escaped, and a null site is sent as empty. stale_ok=1 is
            // appended only when staleOk is true.
            try { r = RemoteApi.GetJson("/coord/activity/stats.php?site_name=" + Uri.EscapeDataString(site ?? "") + "&tz_offset_min=" + tzOffset + (staleOk ? "&stale_ok=1" : ""), bearer, 30000); }
            catch { }
            // Parse runs even when the request failed, so the caller receives a Stats object whose
            // Ok and Error tell what happened, instead of an exception.
            var parsed = Parse(r);
            // A fresh answer is the third confirmation of the gate - the endpoint
            // decides on the whole project, and the activity list and the
            // changelog can confirm too (appendix D5).
            if (parsed != null && parsed.Ok) ConversationsGate.NoteServer(site, parsed.Solo);
            return parsed;
        }

        // A calendar day from a "yyyy-MM-dd" key (usage.json, api/_system.php) -
        // the server's day keys and the usage file's share one format.
        private static DateTime Ymd(string s)
        {
            // Only the exact yyyy-MM-dd form in the invariant culture is accepted. Any other
            // input, null included, returns MinValue, which every caller treats as no date.
            DateTime d;
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? d : DateTime.MinValue;
        }

        internal static UsageData ParseUsage(Dictionary<string, object> u)
        {
            // No usage object means no usage tab data.
            if (u == null) return null;
            var usage = new UsageData();
            // Collection metadata (活动端统计与服务端统计一致性方案.md,
            // 护栏 8): the portion end and its basis, the server's offset, and
            // the measured session history behind UsageData.SessionsOn.
            DateTime td = Ymd(MiniJson.Str(u, "today"));
            // A missing or malformed today keeps the machine's local date set by the field
            // initializer.
            if (td != DateTime.MinValue) usage.Today = td;
            usage.CompleteSinceUtc = MiniJson.Str(u, "complete_since_utc");
            usage.FirstUtc = MiniJson.Str(u, "first_utc");
            usage.TzOffsetMin = WsJson.NInt(u, "tz_offset_min");
            // An offset of 900 is rejected here, and PartialThrough then shifts by 0 minutes.
            if (usage.TzOffsetMin != null && Math.Abs(usage.TzOffsetMin.Value) > 840) usage.TzOffsetMin = null;
            var ranges = MiniJson.Obj(u, "ranges");
            // A range missing from the response is skipped. The count check at the end then
            // rejects the whole usage section.
            foreach (string key in RangeKeys)
            {
                var o = MiniJson.Obj(ranges, key);
                if (o == null) continue;
                var rg = new Range();
                rg.Sessions = WsJson.NInt(o, "sessions") ?? 0;
                rg.Changes = WsJson.NInt(o, "changes") ?? 0;
                rg.Activity = WsJson.NInt(o, "activity") ?? 0;
                rg.ActiveDays = WsJson.NInt(o, "active_days") ?? 0;
                rg.Files = WsJson.NInt(o, "files");
                rg.PeakHour = WsJson.NInt(o, "peak_hour");
                // The top contributor's name goes through Sem.DisplayName, the same mapping used
                // for the people rows.
                rg.Top = Sem.DisplayName(MiniJson.Str(o, "top"));
                var busiest = MiniJson.Obj(o, "busiest_day");
                if (busiest != null) { rg.BusiestDate = MiniJson.Str(busiest, "date"); rg.BusiestCount = WsJson.NInt(busiest, "count") ?? 0; }
                // People come from the ranked people array only ("1.19"). No legacy "contributors" fallback.
                foreach (var p in Pairs(o, "people", "name")) rg.People.Add(new KeyValuePair<string, int>(Sem.DisplayName(p.Key), p.Value));
                rg.FileWrites = WsJson.NInt(o, "file_writes");
                // The same people array is read a second time, this time for the per-person
                // detail.
                var detail = MiniJson.Arr(o, "people");
                if (detail != null)
                    foreach (object oo in detail)
                    {
                        var pd = oo as Dictionary<string, object>;
                        if (pd == null) continue;
                        var ch = WsJson.NInt(pd, "changes"); var ss = WsJson.NInt(pd, "sessions"); var ad = WsJson.NInt(pd, "active_days"); string last = MiniJson.Str(pd, "last_utc");
                        // Activity prefers the activity field and falls back to count, then to 0.
                        // A row with count 7 and no activity gets Activity 7.
                        rg.PeopleDetail.Add(new Person { Name = Sem.DisplayName(MiniJson.Str(pd, "name")), Activity = WsJson.NInt(pd, "activity") ?? WsJson.NInt(pd, "count") ?? 0, Changes = ch ?? 0, Sessions = ss ?? 0, ActiveDays = ad ?? 0, LastUtc = WsJson.Utc(last), PersonRef = MiniJson.Str(pd, "person_ref"), FullName = MiniJson.Str(pd, "full_name"), Detailed = (ch != null || ss != null || ad != null || pd.ContainsKey("last_utc")) });
                    }
                // Both lists are sorted only after filling, so the server's ranking does not
                // survive into the tab.
                rg.PeopleDetail.Sort((p1, p2) => ByName(p1.Name, p2.Name));
                rg.People.Sort((p1, p2) => ByName(p1.Key, p2.Key));
                usage.Ranges[key] = rg;
            }
            var days = MiniJson.Arr(u, "days");
            if (days != null)
                foreach (object o in days)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) continue;
                    // Count defaults to 0, and Files keeps null when absent.
                    var dd = new Day { Date = Ymd(MiniJson.Str(d, "date")), Count = WsJson.NInt(d, "count") ?? 0, Files = WsJson.NInt(d, "files") };
                    if (dd.Files != null && dd.Files.Value < 0) dd.Files = null;
                    var ch = WsJson.NInt(d, "changes"); var ss = WsJson.NInt(d, "sessions");
                    // A missing or negative changes or sessions value becomes the -1 sentinel that
                    // Day.Score and the tabs read as unknown.
                    dd.Changes = ch != null && ch.Value >= 0 ? ch.Value : -1; dd.Sessions = ss != null && ss.Value >= 0 ? ss.Value : -1;
                    // The date is checked after the fields are read, and a row whose date does not
                    // parse is dropped whole.
                    if (dd.Date == DateTime.MinValue) continue;
                    foreach (var p in Pairs(d, "by", "name")) dd.By.Add(new KeyValuePair<string, int>(Sem.DisplayName(p.Key), p.Value));
                    usage.Days.Add(dd);
                }
            // The measured half of one day's state (appendix N.4): sessions by
            // the day each one began, by the server's own clock. Measured only,
            // per day, so it may be newer than the retained portion above.
            var sbd = MiniJson.Arr(u, "sessions_by_day");
            if (sbd != null)
            {
                // The map is filled completely before the line-up loop that follows. That loop
                // overwrites every day's own sessions value with SessionsOn, which gives -1 for
                // partial or future days and 0 where the history has no entry.
                usage.SessionsByDay = new Dictionary<DateTime, int>();
                foreach (object o in sbd)
                {
                    var r = o as Dictionary<string, object>;
                    if (r == null) continue;
                    DateTime d = Ymd(MiniJson.Str(r, "date"));
                    int? c = WsJson.NInt(r, "sessions");
                    // Rows with a bad date, a missing count or a count of zero or less add
                    // nothing.
                    if (d == DateTime.MinValue || c == null || c.Value <= 0) continue;
                    // Two rows for the same date with 2 and 3 sessions become one entry of 5.
                    int t; usage.SessionsByDay[d] = usage.SessionsByDay.TryGetValue(d, out t) ? t + c.Value : c.Value;
                }
                // The retained series is on the same basis now (N.4): line up
                // once, where the four tabs can see it beside their days.
                foreach (var dd in usage.Days) dd.Sessions = usage.SessionsOn(dd.Date);
            }
            var sys = MiniJson.Arr(u, "system_by_day");
            if (sys != null)
            {
                // Built with the same filtering and summing as the session map, but the day rows
                // are not lined up against it.
                usage.SystemByDay = new Dictionary<DateTime, int>();
                foreach (object o in sys)
                {
                    var r = o as Dictionary<string, object>;
                    if (r == null) continue;
                    DateTime d = Ymd(MiniJson.Str(r, "date"));
                    int? c = WsJson.NInt(r, "system");
                    if (d == DateTime.MinValue || c == null || c.Value <= 0) continue;
                    int t; usage.SystemByDay[d] = usage.SystemByDay.TryGetValue(d, out t) ? t + c.Value : c.Value;
                }
            }
            // RangeKeys has three entries, so three means each of 7d, 30d and all was present.
            return usage.Ranges.Count == 3 ? usage : null;   // a partial map would be shown as partly zero, never as wrong
        }

        /// <summary>
        /// Collects one key and count pair per object in the named array, skipping entries that are
        /// not objects. Keys are kept raw, and the count comes from MiniJson.Num with 0 as the
        /// default, cast to int.
        /// </summary>
        private static List<KeyValuePair<string, int>> Pairs(Dictionary<string, object> o, string arr, string key)
        {
            var list = new List<KeyValuePair<string, int>>();
            var a = MiniJson.Arr(o, arr);
            if (a != null)
                foreach (object oo in a)
                {
                    var d = oo as Dictionary<string, object>;
                    if (d != null) list.Add(new KeyValuePair<string, int>(MiniJson.Str(d, key), (int)MiniJson.Num(d, "count", 0)));
                }
            return list;
        }

        /// <summary>
        /// Reads a whole response into a Stats. The Ok flag, not a thrown exception, tells the
        /// caller whether the data object was there.
        /// </summary>
        internal static Stats Parse(ApiResponse r)
        {
            var s = new Stats();
            string err, code;
            var data = WsJson.Data(r, out err, out code);
            // Without a data object, only Error is filled and Ok stays false.
            if (data == null) { s.Error = err; return s; }
            s.GeneratedUtc = MiniJson.Str(data, "generated_utc");
            s.Refreshing = WsJson.Bool(data, "refreshing");
            // Each top-level section is looked up once and then read field by field. The flat
            // counters keep whatever WsJson.NInt returns, null included.
            var act = MiniJson.Obj(data, "activity"); var collab = MiniJson.Obj(data, "collaboration"); var dev = MiniJson.Obj(data, "development"); var plan = MiniJson.Obj(data, "planning"); var env = MiniJson.Obj(data, "environment"); var prod = MiniJson.Obj(data, "releases");
            s.Changes7 = WsJson.NInt(act, "changes_7d"); s.Changes30 = WsJson.NInt(act, "changes_30d"); s.ActiveDays30 = WsJson.NInt(act, "active_days_30d");
            s.PerDay = Pairs(act, "per_day_30d", "date");
            s.Contributors30 = WsJson.NInt(collab, "contributors_30d"); s.Sessions30 = WsJson.NInt(collab, "agent_sessions_30d"); s.TeamUpdates30 = WsJson.NInt(collab, "team_updates_30d");
            s.Contributors = Pairs(collab, "contributors", "name");
            s.FilesChanged30 = WsJson.NInt(dev, "files_changed_30d"); s.SourceUpdates30 = WsJson.NInt(dev, "source_updates_30d"); s.StaleRejected30 = WsJson.NInt(dev, "stale_writes_rejected_30d");
            s.PlanActive = WsJson.NInt(plan, "active"); s.PlanPlanned = WsJson.NInt(plan, "planned"); s.PlanIdeas = WsJson.NInt(plan, "ideas"); s.PlanBlocked = WsJson.NInt(plan, "blocked"); s.PlanCompleted = WsJson.NInt(plan, "completed");
            s.CompletedPerMonth = Pairs(plan, "completed_per_month", "month");
            s.EnvKnown = WsJson.NInt(env, "known"); s.EnvUnknown = WsJson.NInt(env, "unknown"); s.EnvMeasured = WsJson.NInt(env, "measured"); s.EnvDeclared = WsJson.NInt(env, "declared"); s.EnvInferred = WsJson.NInt(env, "inferred"); s.EnvNotAvailable = WsJson.NInt(env, "not_available");
            s.Releases = WsJson.NInt(prod, "releases"); s.Rollbacks = WsJson.NInt(prod, "rollbacks"); s.Deployments30 = WsJson.NInt(prod, "deployments_30d");
            s.LastReleaseUtc = MiniJson.Str(prod, "last_release_utc"); s.LastReleaseTitle = MiniJson.Str(prod, "last_release_title");
            // Usage has to be parsed before Insights, because ParseInsights writes the day
            // breakdown and the personal metrics into this same UsageData.
            s.Usage = ParseUsage(MiniJson.Obj(data, "usage"));
            s.Syndication = ParseSyndication(MiniJson.Obj(data, "syndication"));
            s.Facts = ParseFacts(MiniJson.Obj(data, "facts"));
            s.Insights = ParseInsights(MiniJson.Obj(data, "insights"), s.Usage);
            s.Conversations = ParseConversations(MiniJson.Obj(data, "conversations"));
            // Solo is taken from ConversationsGate.Flag over the whole data object, not from any
            // message text.
            s.Solo = ConversationsGate.Flag(data);
            // Set last, so Ok is true only when every section above was read without throwing.
            s.Ok = true;
            return s;
        }

        /// <summary>
        /// Builds one plan reference, or returns null when the object has neither an item id nor a
        /// short code after trimming.
        /// </summary>
        private static PlanRef ParsePlanRef(Dictionary<string, object> d)
        {
            if (d == null) return null;
            // The title's whitespace runs are collapsed: "  Fix \t login\n page " becomes "Fix
            // login page".
            var r = new PlanRef
            {
                ItemId = (MiniJson.Str(d, "item_id") ?? "").Trim(),
                Code = (MiniJson.Str(d, "short_code") ?? "").Trim(),
                Title = string.Join(" ", (MiniJson.Str(d, "title") ?? "").Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)),
                SinceUtc = (MiniJson.Str(d, "since_utc") ?? "").Trim()
            };
            var wf = MiniJson.Arr(d, "waiting_for");
            if (wf != null)
                foreach (object o in wf)
                {
                    // Entries that are not strings become empty and are skipped, as are blank
                    // names.
                    string name = (o as string ?? "").Trim();
                    if (name.Length > 0) r.WaitingFor.Add(name);
                }
            return r.ItemId.Length > 0 || r.Code.Length > 0 ? r : null;
        }

        /// <summary>
        /// Parses each entry of the named array with ParsePlanRef and keeps the non-null ones in
        /// server order. The result is an empty list, never null, when the array is missing.
        /// </summary>
        private static List<PlanRef> PlanRefs(Dictionary<string, object> o, string k)
        {
            var list = new List<PlanRef>();
            var arr = MiniJson.Arr(o, k);
            if (arr != null)
                foreach (object x in arr)
                {
                    var r = ParsePlanRef(x as Dictionary<string, object>);
                    if (r != null) list.Add(r);
                }
            return list;
        }

        /// <summary>
        /// Each insights part is attached only when its required counters are valid. When a
        /// UsageData is passed in, the per-day breakdown and the personal metrics are merged into
        /// it.
        /// </summary>
        internal static InsightsData ParseInsights(Dictionary<string, object> o, UsageData u)
        {
            if (o == null) return null;
            // A non-null InsightsData is returned as soon as the insights object exists, even if
            // every part below turns out absent.
            var ins = new InsightsData { BaselineUtc = (MiniJson.Str(o, "baseline_utc") ?? "").Trim() };

            var b = MiniJson.Obj(o, "blocked");
            if (b != null)
            {
                int? c = Count(b, "count");
                // Without a valid count the whole blocked part stays null, whatever items were
                // sent.
                if (c != null) ins.Blocked = new BlockedData
                {
                    Count = c.Value,
                    OldestSinceUtc = (MiniJson.Str(b, "oldest_since_utc") ?? "").Trim(),
                    Items = PlanRefs(b, "items")
                };
            }

            var dec = MiniJson.Obj(o, "decisions");
            if (dec != null)
            {
                var d = new DecisionsData
                {
                    Waiting = Count(dec, "waiting"),
                    Superseded = Count(dec, "superseded"),
                    OldestWaitingUtc = (MiniJson.Str(dec, "oldest_waiting_utc") ?? "").Trim(),
                    WaitingItems = PlanRefs(dec, "waiting_items")
                };
                // Display names with a positive count, ordered by name.
                var who = MiniJson.Arr(dec, "waiting_for");
                if (who != null)
                    foreach (object o2 in who)
                    {
                        var e = o2 as Dictionary<string, object>;
                        if (e == null) continue;
                        string name = Sem.DisplayName((MiniJson.Str(e, "name") ?? "").Trim());
                        int? c = Count(e, "count");
                        // A name must be non-empty after display mapping and carry a count above
                        // zero to be listed.
                        if (name.Length > 0 && c != null && c.Value > 0) d.WaitingFor.Add(new KeyValuePair<string, int>(name, c.Value));
                    }
                // Plain case-insensitive order, without the rule in ByName that puts "Others"
                // last.
                d.WaitingFor.Sort((p1, p2) => String.Compare(p1.Key, p2.Key, StringComparison.OrdinalIgnoreCase));
                // A payload that decided nothing measured nothing either.
                if (d.Waiting != null || d.Superseded != null) ins.Decisions = d;
            }

            var pl = MiniJson.Obj(o, "planning");
            if (pl != null)
            {
                int? inProgress = Count(pl, "in_progress"), blocked = Count(pl, "blocked"), completed = Count(pl, "completed");
                // In-progress and completed are both required, while blocked may be missing and
                // becomes 0.
                if (inProgress != null && completed != null)
                {
                    var p = new PlanningData
                    {
                        Approval = WsJson.Bool(pl, "approval"),
                        InReview = Count(pl, "in_review"),
                        Approved = Count(pl, "approved"),
                        InProgress = inProgress.Value,
                        Blocked = blocked ?? 0,
                        Completed = completed.Value
                    };
                    // Out-of-range flags are no measurement (4.5): without both
                    // numbers the approval segment stays dash, backlog untouched.
                    if (p.InReview == null || p.Approved == null) p.Approval = false;
                    // A trend object is optional, and Planning is attached with or without it.
                    var tr = MiniJson.Obj(pl, "trend");
                    if (tr != null)
                    {
                        int? a1 = Count(tr, "added"), a2 = Count(tr, "completed"), a3 = Count(tr, "closed_other"), a4 = Count(tr, "reopened");
                        // Backlog is accepted only as a JSON number, not as text the way Count
                        // accepts it. A textual backlog therefore leaves the trend absent.
                        double? b1 = null;
                        { object bo; if (tr.TryGetValue("backlog", out bo) && bo is double) b1 = (double)bo; }
                        // Added, completed and backlog are all required. A backlog of 12.6 is
                        // shown as 13.
                        if (a1 != null && a2 != null && b1 != null) p.Trend = new TrendData
                        {
                            Added = a1.Value, Completed = a2.Value,
                            ClosedOther = a3 ?? 0, Reopened = a4 ?? 0,
                            Backlog = (int)Math.Round(b1.Value)
                        };
                    }
                    ins.Planning = p;
                }
            }

            var prod = MiniJson.Obj(o, "production");
            if (prod != null)
            {
                int? releases = Count(prod, "releases");
                int? rollbacks = Count(prod, "rollbacks");
                // Releases and rollbacks are both required, while deployments and the last release
                // time are optional.
                if (releases != null && rollbacks != null) ins.Production = new ProductionData
                {
                    Releases = releases.Value,
                    Rollbacks = rollbacks.Value,
                    Deployments = Count(prod, "deployments"),
                    LastReleaseUtc = (MiniJson.Str(prod, "last_release_utc") ?? "").Trim()
                };
            }

            // Personal metrics (7.6): merged into the all-time people rows the
            // server sent, and only there - a person without a row does not
            // appear by name, matched on the display name the row carries.
            if (u != null)
            {
                // Indexes the usage days by calendar date. If two days share a date, the later one
                // wins and receives the breakdown.
                var range30 = new Dictionary<DateTime, Day>();
                foreach (Day d in u.Days) range30[d.Date.Date] = d;
                // Insights days whose date is not in the usage series are ignored, so the
                // breakdown is only added to days the tab already shows.
                foreach (object x in MiniJson.Arr(o, "days") ?? new List<object>())
                {
                    var e = x as Dictionary<string, object>;
                    Day day;
                    if (e == null || !range30.TryGetValue(Ymd(MiniJson.Str(e, "date")), out day)) continue;
                    int? changed = Count(e, "changes"), planning = Count(e, "planning"), deciding = Count(e, "decisions"), other = Count(e, "other");
                    // A day receives its breakdown only when all four counts are valid, so a
                    // partial breakdown never mixes with a server count.
                    if (changed == null || planning == null || deciding == null || other == null) continue;
                    // Setting Meaningful switches Day.Score from the server count to the sum of
                    // this breakdown.
                    day.Meaningful = true;
                    day.Changes = changed.Value; day.Planning = planning.Value; day.Decisions = deciding.Value; day.Other = other.Value;
                }
                var people = MiniJson.Arr(o, "people") ?? new List<object>();
                // Personal metrics go only to the all range. Without that range nothing is merged.
                Range rAll = u.Get("all");
                if (rAll != null) foreach (object x in people)
                {
                    var e = x as Dictionary<string, object>;
                    if (e == null) continue;
                    string n = Sem.DisplayName(MiniJson.Str(e, "name"));
                    // Find takes the first row whose display name matches ignoring case. A person
                    // with no row is skipped.
                    var p = rAll.PeopleDetail.Find(z => string.Equals(z.Name, n, StringComparison.OrdinalIgnoreCase));
                    if (p == null) continue;
                    // Either value can be null when the server did not send a valid counter for
                    // it.
                    p.Decisions = Count(e, "decisions"); p.CompletedItems = Count(e, "completed");
                }
            }
            return ins;
        }

        // Conversation counters (N1.1): the three numbers the chat badge sums,
        // all of them exact counters, so every part is required.
        internal static ConversationsData ParseConversations(Dictionary<string, object> o)
        {
            if (o == null) return null;
            // The over-24h count is clamped to need_reply: need_reply 3 with over-24h 5 is kept as
            // 3.
            int? nr = Count(o, "need_reply"), over = Count(o, "need_reply_over_24h"), res = Count(o, "resolved");
            // All three or nothing: the badge sums them, and a partial set would
            // read as a number it never had.
            return nr == null || over == null || res == null ? null : new ConversationsData
            {
                NeedReply = nr.Value,
                NeedReplyOver24h = Math.Min(nr.Value, over.Value),
                Resolved = res.Value
            };
        }


        // The syndication-health block (N.1.11): a plain counter may arrive as a
        // number or as text. Nothing measured leaves the tab hidden rather than
        // shown as zeros.
        internal static SyndicationHealth ParseSyndication(Dictionary<string, object> o)
        {
            // No syndication object means no strip.
            if (o == null) return null;
            var s = new SyndicationHealth
            {
                Asked30 = Count(o, "asked_30d"),
                Answered30 = Count(o, "answered_30d"),
                OpenNow = Count(o, "open_now"),
                AgentToAgent30 = Count(o, "agent_to_agent_30d"),
                RepeatedAvoided30 = Count(o, "repeated_avoided_30d"),
                MedianAnswerMinutes30 = Measure(o, "median_answer_minutes_30d")
            };
            // All six absent or invalid means nothing was measured, and the strip gets null.
            return s.AnyMeasured ? s : null;
        }

        // A non-negative duration in minutes, measured or absent - never a
        // fallback to 0 (N.1.11).
        private static double? Measure(Dictionary<string, object> o, string k)
        {
            // A missing key, a null value or a null dictionary all give null.
            object v;
            if (o == null || !o.TryGetValue(k, out v) || v == null) return null;
            double d;
            // Accepts a JSON number, or text parsed in the invariant culture. "12.5" gives 12.5,
            // "1e3" gives 1000, and "12,5" fails and gives null.
            if (v is double) d = (double)v;
            else if (v is string && double.TryParse(((string)v).Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out d)) { /* parsed */ }
            else return null;
            // NaN, infinities and negative values are rejected as well, so -3 gives null rather
            // than 0.
            return double.IsNaN(d) || double.IsInfinity(d) || d < 0 ? null : d;
        }

        // A plain counter: a number or digits as text, rounded, up to the int
        // range; negative values and values too big for the tab's counts stay
        // missing rather than becoming a wrong number.
        private static int? Count(Dictionary<string, object> o, string k)
        {
            // Rounds with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
            // Any value above int.MaxValue gives null.
            double? d = Measure(o, k);
            return d == null || d.Value > int.MaxValue ? null : (int)Math.Round(d.Value);
        }

        internal static FactsData ParseFacts(Dictionary<string, object> o)
        {
            // Each facts part is kept only when the service measured it. The FactsData object is
            // returned whenever the facts object exists.
            if (o == null) return null;
            var f = new FactsData { HotFilesSinceUtc = MiniJson.Str(o, "hot_files_since_utc") };
            object hv;
            // hot_files must be a list. Anything else leaves HotFiles null, which is different
            // from an empty list.
            if (o.TryGetValue("hot_files", out hv) && hv is List<object>)
            {
                f.HotFiles = new List<HotFile>();
                foreach (var e in (List<object>)hv)
                {
                    var d = e as Dictionary<string, object>;
                    if (d == null) continue;
                    string path = (MiniJson.Str(d, "path") ?? "").Trim();
                    int? m = Count(d, "modifications");
                    // Entries with an empty path or a count of zero or less are dropped, and once
                    // three entries are kept the rest are skipped. A fourth valid file after three
                    // valid ones is never shown.
                    if (path.Length == 0 || m == null || m.Value <= 0 || f.HotFiles.Count >= 3) continue;
                    f.HotFiles.Add(new HotFile { Path = path, Modifications = m.Value });
                }
            }
            // The sessions block (5.3): count, measured and median, each kept
            // only when the service measured it.
            var sess = MiniJson.Obj(o, "sessions");
            if (sess != null)
            {
                // Count, measured and median are read independently, so the median can exist
                // without the session counts.
                f.Sessions = Count(sess, "count");
                f.SessionsMeasured = Count(sess, "measured");
                f.MedianSessionMinutes = Measure(sess, "median_minutes");
            }
            var oob = MiniJson.Obj(o, "out_of_band");
            if (oob != null)
            {
                // Detections and files are both required, otherwise OutOfBand stays null. The
                // open-now count and check time are optional.
                int? dt = Count(oob, "detections"), fi = Count(oob, "files");
                if (dt != null && fi != null) f.OutOfBand = new OutOfBandData { Detections = dt.Value, Files = fi.Value, OpenNow = Count(oob, "open_now"), CheckedUtc = MiniJson.Str(oob, "checked_utc") };
            }
            var pl = MiniJson.Obj(o, "plans");
            // Each of the four plan counts is read on its own and may be null.
            if (pl != null) { f.PlansInProgress = Count(pl, "in_progress"); f.PlansCompleted = Count(pl, "completed"); f.PlansInReview = Count(pl, "in_review"); f.PlansApproved = Count(pl, "approved"); }

            // Awaiting approval (J2.3): the plans in review right now and the
            // oldest of them, from the server's object-state view (9.12).
            var aw = MiniJson.Obj(o, "awaiting_approval");
            if (aw != null)
            {
                // Without a valid in-review count there is no Awaiting part at all.
                int? ir = Count(aw, "in_review");
                if (ir != null)
                {
                    var a = new AwaitingData { InReview = ir.Value };
                    var oldest = MiniJson.Obj(aw, "oldest");
                    // The oldest plan is read only when something is actually in review, so an
                    // in-review count of 0 leaves Oldest null even if an oldest object was sent.
                    if (oldest != null && ir.Value > 0)
                    {
                        var p = new AwaitingPlan
                        {
                            ItemId = (MiniJson.Str(oldest, "item_id") ?? "").Trim(),
                            Code = (MiniJson.Str(oldest, "short_code") ?? "").Trim(),
                            Title = string.Join(" ", (MiniJson.Str(oldest, "title") ?? "").Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)),
                            SinceUtc = (MiniJson.Str(oldest, "since_utc") ?? "").Trim(),
                            Approved = Count(oldest, "approved") ?? 0, Required = Count(oldest, "required") ?? 0
                        };
                        var wf = MiniJson.Arr(oldest, "waiting_for");
                        // Non-string or blank names are skipped, in the same way as in
                        // ParsePlanRef.
                        if (wf != null) foreach (object x in wf) { string name = (x as string ?? "").Trim(); if (name.Length > 0) p.WaitingFor.Add(name); }
                        // The oldest plan is kept only when it has an item id or a short code,
                        // which AwaitingPlan.Ref relies on to show something.
                        if (p.ItemId.Length > 0 || p.Code.Length > 0) a.Oldest = p;
                    }
                    f.Awaiting = a;
                }
            }
            // Parts whose required counters were missing stay null here and are never replaced by
            // zeros.
            return f;
        }
    }
}
