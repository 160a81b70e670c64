/*
 * Serves the workspace service from per-project dictionaries, each seeded from fixed sample data
 * the first time a project is asked for, with every time measured against a fixed clock and zone.
 * Reads go through Read, which uses State to hang, fail or answer. Writes change the stored
 * per-project state and append a request string to Requests, which callers read back in order. A
 * per-project revision counter links hosting and database saves: successful saves and simulated
 * conflicts advance it, and a hosting save carrying an older revision is refused. Public fields
 * such as NextSaveFailure, SaveDatabaseWait, Blocked and the Insights callbacks set up a scenario
 * before the next call.
 */
using System.Runtime.CompilerServices;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>Fake services for the preview gallery (workspace + wizard).</summary>
internal sealed class SampleWorkspaceService : IWorkspaceService
{
    /// <summary>The synthetic "today" every sample is dated against.</summary>
    internal static readonly DateTime Now = new(2026, 11, 11, 10, 30, 0, DateTimeKind.Utc);

    /// <summary>Fixed +01:00 zone, independent of the machine.</summary>
    internal static readonly TimeZoneInfo SampleZone =
        TimeZoneInfo.CreateCustomTimeZone("GalsaTra-Sample+01", TimeSpan.FromHours(1), "Sample (+01:00)", "Sample (+01:00)");

    internal const string Main = "www.example.com";        // owner, hosting + 2 DBs, unread in 3 areas
    internal const string Shop = "shop.example.org";       // maintainer + solo, hosting credentials rejected
    internal const string Unregistered = "new.example.com"; // in the list, not on the server
    internal const string Legacy = "legacy.example.com";    // long history, hosting credentials rejected
    internal const string Fresh = "fresh.example.com";      // activated on the server, no hosting/DB configured yet
    internal const string SampleError = "The GalsaTra server did not answer (HTTP 503). Try again in a few minutes.";

    /// <summary>
    /// Controls how every read routed through Read answers. The members permission checks in
    /// GetMembersAsync also apply only while it holds its default value.
    /// </summary>
    public SampleState State;
    /// <summary>
    /// When non-null, SaveDatabaseAsync returns this text as the block reason without changing
    /// anything. ConnectionsEditBlockedReason returns it as is.
    /// </summary>
    public string Blocked;
    /// <summary>Next save to fail once with this status: "conflict", "offline" or "refused".
    /// Cleared after one use, so the follow-up save comes back clean on its own.</summary>
    public string NextSaveFailure;
    /// <summary>
    /// Makes GetMembersAsync answer forbidden for every project, but only while State is at its
    /// default.
    /// </summary>
    public bool MembersForbidden;
    /// <summary>Capability project.sites_and_db.manage WITHOUT project.admin:
    /// managing the connections, yet never the project members.</summary>
    public bool MembersForManagers;
    /// <summary>When set, the next SaveDatabaseAsync waits on it, giving the page time to show
    /// log lines before the save resolves.</summary>
    public Task SaveDatabaseWait;

    /// <summary>Each project's revision: a counter this service keeps per project, starting
    /// at 3. A save moves it ahead, a conflict reloads the hosting connection at that new
    /// revision.</summary>
    internal int RevisionOf(string project)
    {
        // A null project maps to the empty key, so it shares one counter with the empty string. A
        // project that was never saved reports 3.
        return _rev.TryGetValue(project ?? "", out var r) ? r : 3;
    }

    /// <summary>
    /// Stores and returns the current revision plus one. For example, a project at the starting 3
    /// moves to 4, and the next call gives 5.
    /// </summary>
    private int NextRevision(string project)
    {
        var next = RevisionOf(project) + 1;
        _rev[project ?? ""] = next;
        return next;
    }

    /// <summary>
    /// Returns a clone, so callers never edit the stored connection. The clone is stamped with the
    /// current counter because a saved connection is stored with revision -1.
    /// </summary>
    private HostingInfo LiveHosting(string project)
    {
        var h = HostingOf(project).Clone();
        h.Revision = RevisionOf(project);
        return h;
    }

    public string DefaultProject => Main;

    public DateTime UtcNow => Now;

    public TimeZoneInfo Zone => SampleZone;

    /// <summary>
    /// The project checks ignore case, so any casing of a sample name picks the same scenario and
    /// shares the same stored state.
    /// </summary>
    private static bool IsMain(string p) => string.Equals(p, Main, StringComparison.OrdinalIgnoreCase);

    private static bool IsShop(string p) => string.Equals(p, Shop, StringComparison.OrdinalIgnoreCase);

    private static bool IsLegacy(string p) => string.Equals(p, Legacy, StringComparison.OrdinalIgnoreCase);

    private static bool IsFresh(string p) => string.Equals(p, Fresh, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the four sample projects count as registered. Any other name, including the
    /// unregistered sample, falls through to the "unknown project" branches below.
    /// </summary>
    private static bool Registered(string p) => IsMain(p) || IsShop(p) || IsLegacy(p) || IsFresh(p);

    /// <summary>Builds a read's reply according to <see cref="State"/>: never answers while
    /// loading, answers with the sample error in the error state.</summary>
    private Task<T> Read<T>(Func<T> make, Func<string, T> fail)
    {
        // The TaskCompletionSource is never completed, so anyone awaiting this task stays pending
        // for as long as State is Loading.
        if (State == SampleState.Loading) return new TaskCompletionSource<T>().Task;
        if (State == SampleState.Error) return Task.FromResult(fail(SampleError));
        return Task.FromResult(make());
    }

    /// <summary>An area's action was sent: recorded on Requests and done.</summary>
    private Task<OpResult> Op(string request)
    {
        // Every action succeeds immediately. Only the order of the strings in Requests shows what
        // was sent.
        Requests.Add(request);
        return Task.FromResult(OpResult.Done());
    }

    /// <summary>Fake server requests, in order, such as markread:, seen:, members: and savedb:.</summary>
    public readonly List<string> Requests = new();

    /// <summary>
    /// Per-project master notification switch. A missing key means on, as GetSettingsAsync reads
    /// it.
    /// </summary>
    private readonly Dictionary<string, bool> _notif = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hosting, members and database lists are filled lazily by HostingOf, MembersOf and
    /// DatabasesOf. After that they are changed in place by the save, invite and revoke calls.
    /// </summary>
    private readonly Dictionary<string, HostingInfo> _hosting = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, MembersResult> _members = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Projects passed to MarkAllReadAsync. While a project is in this set, GetProjectAsync adds no
    /// unread counts for it.
    /// </summary>
    private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<DatabaseInfo>> _dbs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Revision counter per project, read through RevisionOf and advanced only through
    /// NextRevision.
    /// </summary>
    private readonly Dictionary<string, int> _rev = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The sections already opened, recorded per project.</summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per-category notification choices, keyed as project, then a pipe, then category.
    /// </summary>
    private readonly Dictionary<string, bool> _notify = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Called with every project summary this service builds.</summary>
    public Action<string, ProjectSummary> Viewer;
    /// <summary>Fresh reads of the numbers: every Insights call asks once more, so a
    /// reopened Insights shows the project's current activity.</summary>
    public Func<string, InsightsData> InsightsFor;
    /// <summary>Quick counters for the project activity panel.</summary>
    public Func<string, InsightsData> QuickFor;

    /// <summary>The most days a sample history holds.</summary>
    private const int InsightsDaysMax = 400;

    /// <summary>
    /// Builds a new summary on every call from the project's sample profile, then applies recorded
    /// reads. Because nothing is cached, changes to _read and _seen show on the next call.
    /// </summary>
    public System.Threading.Tasks.Task<ProjectSummary> GetProjectAsync(string project)
    {
        return Read(() =>
        {
            // A null project is reported with an empty Site, and Viewer receives the same empty
            // string.
            var resolved = new ProjectSummary { Site = project ?? "" };
            if (IsMain(project))
            {
                resolved.Conn = ConnState.Connected;
                resolved.IsOwner = true;
                resolved.Role = "OWNER";
                // Until the user reads them, the overview badges show this counts.
                if (!_read.Contains(project))
                {
                    resolved.Unread["planning"] = 3;
                    resolved.Unread["syndication"] = 2;
                    resolved.Unread["activity"] = 12;
                }
            }
            else if (IsShop(project))
            {
                resolved.Conn = ConnState.AuthRequired;
                resolved.IsOwner = false;
                resolved.Solo = true;
                resolved.Role = "MAINTAINER";
                if (!_read.Contains(project)) resolved.Unread["activity"] = 140;
            }
            else if (IsLegacy(project))
            {
                resolved.Conn = ConnState.AuthRequired;
                resolved.IsOwner = true;
                resolved.Role = "OWNER";
            }
            else if (IsFresh(project))
            {
                resolved.Conn = ConnState.NotConfigured;
                resolved.IsOwner = true;
                resolved.Role = "OWNER";
            }
            else
            {
                // Any project outside the samples looks like one that is still being checked and
                // is not known to the server. This matches NotRegisteredOnServer.
                resolved.Conn = ConnState.Checking;
                resolved.IsOwner = true;
                resolved.Registered = false;
                resolved.RoleKnown = false;
            }
            // The user's reads already recorded are not shown back as badges.
            lock (_seen)
            {
                foreach (var section in UnreadSections.All)
                    if (_seen.Contains(project + "|" + section)) resolved.Badges[section] = 0;
            }
            // Called only on the success path. Error and loading replies never reach Viewer.
            Viewer?.Invoke(project ?? "", resolved);
            return resolved;
        }, error => new ProjectSummary { Ok = false, Error = error, Site = project ?? "", Conn = ConnState.Offline });
    }

    public System.Threading.Tasks.Task<OpResult> MarkAllReadAsync(string project, string[] sections)
    {
        // Marks the whole project read, whatever sections are passed. The sections list only
        // appears in the recorded request, for example "markread:p:planning,activity", or
        // "markread:p:" when it is null.
        _read.Add(project ?? "");
        return Op("markread:" + project + ":" + string.Join(",", sections ?? Array.Empty<string>()));
    }

    /// <summary>Records the first opening of each section per project on Requests.</summary>
    public void SetOpenSection(string project, string section)
    {
        if (string.IsNullOrEmpty(project) || string.IsNullOrEmpty(section)) return;
        bool first;
        // HashSet.Add returns false for a key already present, so only the first opening of a
        // section is logged. Later openings are ignored.
        lock (_seen) first = _seen.Add(project + "|" + section);
        if (first) Requests.Add("seen:" + project + ":" + section);
    }

    public System.Threading.Tasks.Task<string> GetProjectInfoTextAsync(string project)
    {
        // Returns the same text for every project and ignores State, so it still answers while
        // loading or in the error state.
        return Task.FromResult(
            "Project: " + project + "\r\nStatus: Connected\r\nHosting: ftp.example.com (FTP · Port 21, TLS/SSL Explicit)\r\nPlanning: 4 in progress · 1 blocked");
    }

    public System.Threading.Tasks.Task<BriefData> GetBriefAsync(string project)
    {
        return Read(() =>
        {
            // These three projects get a quiet brief with nothing to act on. Main and any unknown
            // project get the full brief below.
            if (IsShop(project) || IsLegacy(project) || IsFresh(project))
                return new BriefData
                {
                    Ok = true,
                    SinceUtc = At(11, 7, 5),
                    UpToDate = true,
                    InProgress = 0
                };
            // The attention, change and focus entries point at workspace tabs through their
            // targets. Their times all come from At, so they sort against Now.
            return new BriefData
            {
                Ok = true,
                SinceUtc = At(10, 16, 40),
                MeaningfulCount = 7,
                InProgress = 4,
                Blocked = 1,
                Attention =
                {
                    new BriefAttention
                    {
                        Kind = "decisions_waiting",
                        Text = "2 plans are waiting for your review",
                        Count = 2,
                        Target = new BriefTarget { Tab = "planning", Filter = "REVIEW" }
                    },
                    new BriefAttention
                    {
                        Kind = "conversations_need_reply",
                        Text = "1 conversation needs your reply",
                        Count = 1,
                        Target = BriefTarget.Of("conversations")
                    },
                    new BriefAttention
                    {
                        Kind = "connection_failed",
                        Text = "The database connection failed at 08:52",
                        Target = BriefTarget.Of("connections")
                    }
                },
                Changes =
                {
                    new BriefChange
                    {
                        Utc = At(11, 9, 12),
                        Kind = "work_session",
                        Headline = "Checkout page: shipping costs recalculated on address change",
                        Detail = "6 files changed by build-agent · plan P-104",
                        Target = new BriefTarget { Tab = "activity", Id = "a-5521" }
                    },
                    new BriefChange
                    {
                        Utc = At(11, 7, 48),
                        Kind = "release",
                        Headline = "Release 2.4.1 deployed to production",
                        Detail = "By Sam Lee",
                        Target = new BriefTarget { Tab = "activity", Id = "a-5517" }
                    },
                    new BriefChange
                    {
                        Utc = At(10, 18, 3),
                        Kind = "rule",
                        Headline = "New rule: never edit wp-config.php directly",
                        Detail = "Added by Alex Rivera to Rules",
                        Target = BriefTarget.Of("environment")
                    }
                },
                Focus =
                {
                    new BriefFocus
                    {
                        Code = "P-104",
                        Title = "P-104 · Shipping costs in checkout",
                        Line = "In progress · build-agent · 3 of 5 steps done",
                        Target = new BriefTarget { Tab = "planning", Id = "P-104" }
                    },
                    new BriefFocus
                    {
                        Code = "P-099",
                        Title = "P-099 · Newsletter sign-up form",
                        Line = "Blocked · waiting for the mail provider API key",
                        Target = new BriefTarget { Tab = "planning", Id = "P-099" }
                    }
                }
            };
        }, error => new BriefData { Ok = false, Error = error });
    }

    /// <summary>
    /// Builds a UTC time in the same year and month as Now. For example, At(11, 9, 40) is 09:40 on
    /// the same day as Now, 50 minutes earlier.
    /// </summary>
    private static DateTime At(int day, int h, int m)
    {
        return new DateTime(2026, 11, day, h, m, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Only records the request. It does not make the project count as registered.
    /// </summary>
    public System.Threading.Tasks.Task<OpResult> RegisterOnServerAsync(string project) => Op("register:" + project);

    public System.Threading.Tasks.Task<InsightsData> GetInsightsQuickAsync(string project)
    {
        // Answers null when QuickFor is unset and ignores State completely.
        return Task.FromResult(QuickFor?.Invoke(project));
    }

    public System.Threading.Tasks.Task<InsightsData> GetInsightsAsync(string project)
    {
        // The request is logged before Read runs, so it is recorded even while loading or in the
        // error state.
        Requests.Add("insights:" + project);
        return Read(() =>
        {
            // A non-null result from InsightsFor replaces the samples for any project. A null
            // result falls back to the built-in data below.
            var custom = InsightsFor?.Invoke(project);
            if (custom != null) return custom;
            // The calendar day of Now without a kind, compared against the dates of each day
            // entry.
            var today = new DateTime(2026, 11, 11);
            if (IsShop(project))
            {
                // Maintainer with nothing moving and no stored activity yet.
                return new InsightsData
                {
                    Ok = true,
                    Today = today,
                    TzOffsetMin = 60,
                    GeneratedUtc = Now
                };
            }
            if (IsFresh(project))
            {
                // The overview's server-conversations row is backed by Insights: this
                // project's own server (open conversations, none older than a day).
                return new InsightsData
                {
                    Ok = true,
                    Today = today,
                    TzOffsetMin = 60,
                    GeneratedUtc = Now,
                    ServerConversations = true,
                    HasConversations = true,
                    NeedReply = 1,
                    NeedReplyOver24h = 1,
                    Resolved = 0
                };
            }
            if (IsLegacy(project)) return LegacyInsights(today);
            return MainInsights(today);
        }, error => new InsightsData { Ok = false, Error = error });
    }

    /// <summary>A detailed day with the split summing to <paramref name="changes"/>.</summary>
    internal static InsightsDay DetailedDay(DateTime date, int changes, int planning, int decisions, int other,
        int? files)
    {
        // Count and Score are both the sum of the four parts. Files stays nullable, so a day can
        // carry no file count.
        var score = changes + planning + decisions + other;
        return new InsightsDay
        {
            Date = date,
            Count = score,
            Files = files,
            Meaningful = true,
            Detail = true,
            Score = score,
            Changes = changes,
            Planning = planning,
            Decisions = decisions,
            Other = other
        };
    }

    private static InsightsDay SampleDay(DateTime date, int i, int n)
    {
        // Derives each part from n, which the parts always add up to. For example, n=7 on i=3
        // gives files (21+3)%9+1 = 7, decisions 1 because 3%11 is 3, planning 1, changes 3 and
        // other 2, for a score of 7. Idle days (n=0) give 0 files.
        var files = n == 0 ? 0 : (n * 3 + i) % 9 + 1;
        var decisions = n > 0 && i % 11 == 3 ? 1 : 0;
        var planning = n / 4;
        var changes = n / 2;
        return DetailedDay(date, changes, planning, decisions, n - changes - planning - decisions, files);
    }

    /// <summary>A young project's activity, every day detailed.</summary>
    private static InsightsData MainInsights(DateTime today)
    {
        // Every day from this start through today is added, in ascending order, including idle
        // days. So the history has no gaps.
        var since = new DateTime(2026, 7, 14);
        var data = new InsightsData
        {
            Ok = true,
            Today = today,
            SinceDay = since,
            FirstDay = since,
            TzOffsetMin = 60,
            GeneratedUtc = Now,
            // Nothing was purged in this sample: the history is complete.
            CompleteSinceUtc = DateTime.MinValue
        };
        var activity = 0;
        var active = 0;
        var changes = 0;
        for (var date = since; date <= today; date = date.AddDays(1))
        {
            var i = (int)(date - since).TotalDays;
            var weekend = date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
            // Weekdays get (i*37+11)%13 entries, between 0 and 12. For example, i=0 gives 11 and
            // i=1 gives 48%13 = 9. Weekend days get 2 only when i is a multiple of 9.
            var n = weekend ? (i % 9 == 0 ? 2 : 0) : (i * 37 + 11) % 13;
            // Every day whose offset leaves 5 modulo 17 is forced idle, even on a weekday.
            if (i % 17 == 5) n = 0;
            var day = SampleDay(date, i, n);
            data.Days.Add(day);
            activity += n;
            changes += day.Changes;
            if (n > 0) active++;
        }
        data.Activity = activity;
        data.ActiveDays = active;
        data.Changes = changes;
        data.Files = 214;
        data.FileWrites = 1307;
        // The three rows split the totals as 3/10, 1/2 and the remainder, so they always add back
        // to the totals. For example, an activity of 101 splits into 30, 50 and 21.
        data.People.Add(new InsightsPerson
        {
            Name = "Alex Rivera", Activity = activity * 3 / 10, Changes = changes * 3 / 10,
            LastUtc = At(11, 9, 40), Detailed = true, Decisions = 5, CompletedItems = 9,
            FullName = "Alex Rivera"
        });
        data.People.Add(new InsightsPerson
        {
            Name = "build-agent", Activity = activity / 2, Changes = changes / 2,
            LastUtc = At(11, 9, 12), Detailed = true, Decisions = 0, CompletedItems = 21
        });
        data.People.Add(new InsightsPerson
        {
            Name = "Sam Lee", Activity = activity - activity * 3 / 10 - activity / 2,
            Changes = changes - changes * 3 / 10 - changes / 2, LastUtc = At(10, 18, 22),
            Detailed = true, Decisions = 2, CompletedItems = 7, FullName = "Samuel Lee"
        });
        data.Blocked = 1;
        data.BlockedOldestUtc = At(8, 14, 0);
        data.HasDecisions = true;
        data.DecisionsWaiting = 0;
        data.DecisionsSuperseded = 1;
        data.PlanInProgress = 4;
        data.PlanCompleted = 37;
        data.HasTrend = true;
        data.TrendAdded = 9;
        data.TrendCompleted = 7;
        data.TrendReopened = 1;
        data.TrendBacklog = 2;
        data.Releases = 12;
        data.Rollbacks = 1;
        data.Deployments = 0;
        data.LastReleaseUtc = At(11, 7, 48);
        data.OutOfBandFiles = 3;
        data.ServerConversations = true;
        data.HasConversations = true;
        data.NeedReply = 1;
        data.NeedReplyOver24h = 0;
        data.Resolved = 18;
        return data;
    }

    /// <summary>A long history: the days since 1 Sep 2025 are detailed, the older ones
    /// only carry counts per person.</summary>
    private static InsightsData LegacyInsights(DateTime today)
    {
        // Days on or after this date get the full split from SampleDay. Earlier days only carry
        // per-person counts in By.
        var detailedSince = new DateTime(2025, 9, 1);
        var data = new InsightsData
        {
            Ok = true,
            Today = today,
            FirstDay = new DateTime(2024, 3, 3),
            SinceDay = new DateTime(2024, 3, 3),
            TzOffsetMin = 60,
            GeneratedUtc = Now,
            // The file activity history is complete only since Aug 31, 2025.
            CompleteSinceUtc = new DateTime(2025, 8, 31, 23, 0, 0, DateTimeKind.Utc)
        };
        var activity = 0;
        var changes = 0;
        var i = 0;
        // Walks back one day at a time from today. Only active days are kept, so the loop stops
        // once 400 active days are collected, however many calendar days that covers.
        while (data.Days.Count < InsightsDaysMax)
        {
            var date = today.AddDays(-i);
            // Weekday values run from 1 to 13, except where i%17 is 5, which gives 0. Weekends are
            // active only when i is a multiple of 13. For example, i=13 on a Saturday gives
            // (481+11)%13+1 = 11.
            var n = date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday
                    ? (i % 13 == 0 ? (i * 37 + 11) % 13 + 1 : 0)
                    : (i % 17 == 5 ? 0 : (i * 37 + 11) % 13 + 1);
            if (n > 0)
            {
                InsightsDay day;
                if (date >= detailedSince)
                    day = SampleDay(date, i, n);
                else
                {
                    // Older days carry only Count, Score, Files and a per-person split in By. They
                    // have no Detail or Meaningful flags.
                    day = new InsightsDay
                    {
                        Date = date, Count = n, Score = n,
                        Files = (n * 3 + i) % 9 + 1,
                        By = { new KeyValuePair<string, int>("build-agent", n / 2 + 1) }
                    };
                    // The first entry gets n/2+1, and a second entry gets the rest only when n
                    // exceeds 3. For example, n=5 splits as 3 and 2, while n=3 gives the first
                    // entry all 3.
                    if (n > 3) day.By.Add(new KeyValuePair<string, int>("Alex Rivera", n - n / 2 - 1));
                }
                // Inserting at the front keeps Days in ascending date order, even though the walk
                // runs backwards.
                data.Days.Insert(0, day);
                activity += n;
                // Math.Max keeps any negative Changes value on the older days out of the total.
                changes += Math.Max(0, day.Changes);
            }
            i++;
        }
        // The headline totals are scaled to three times the sampled days, and ActiveDays is a
        // fixed figure. So they describe a longer history than the 400 days in Days.
        data.Activity = activity * 3;
        data.ActiveDays = 612;
        data.Changes = changes * 3;
        data.Files = 1902;
        data.FileWrites = 15320;
        // Detailed person rows: "Others" is the remainder server-side, so send it last.
        for (var k = 0; k < LegacyPeople.Length; k++)
            data.People.Add(new InsightsPerson
            {
                Name = LegacyPeople[k], Activity = 40 + k * 23, Changes = 20 + k * 11, Detailed = true,
                Decisions = k % 3 == 1 ? 0 : k + 1, CompletedItems = 3 + k * 2,
                LastUtc = At(11 - k % 4, 8 + k, 5)
            });
        // The loop above gives each named row values that grow with k. For example, k=2 gives
        // activity 86, changes 42, 3 decisions, 7 completed items and a last time on day 9 at
        // 10:05.
        data.People.Add(new InsightsPerson
        {
            Name = "Others", Activity = 31, Changes = 14, Detailed = true, Decisions = 2,
            CompletedItems = 4, LastUtc = At(9, 16, 0)
        });
        data.Blocked = 0;
        data.HasDecisions = true;
        data.DecisionsWaiting = 0;
        data.DecisionsSuperseded = 0;
        data.PlanInProgress = 9;
        data.PlanCompleted = 120;
        data.HasTrend = true;
        data.TrendAdded = 25;
        data.TrendCompleted = 30;
        data.TrendClosedOther = 2;
        data.TrendBacklog = -7; // backlog: more closed than created
        data.Releases = 40;
        data.Rollbacks = 2;
        data.Deployments = 55;
        data.LastReleaseUtc = At(8, 17, 30);
        data.ServerConversations = true;
        data.HasConversations = true;
        data.NeedReply = 2;
        data.NeedReplyOver24h = 1;
        data.Resolved = 41;
        return data;
    }

    private MembersResult MembersOf(string project)
    {
        // Returns the stored object itself, which the invite, revoke and presence calls change in
        // place. The first call for a project stores two members and one pending invite.
        if (_members.TryGetValue(project ?? "", out var saved)) return saved;
        var fresh = new MembersResult { Ok = true };
        fresh.Members.Add(new MemberInfo { UserId = "u1", Name = "Alex Rivera", Email = "alex@example.com",
            Role = "OWNER", Online = true, JoinedUtc = new DateTime(2026, 7, 14, 9, 0, 0, DateTimeKind.Utc), LastActiveUtc = At(11, 9, 40) });
        fresh.Members.Add(new MemberInfo { UserId = "u2", Name = "Sam Lee", Email = "sam@example.com",
            Role = "MAINTAINER", Online = false, LastSeenUtc = At(10, 18, 22), JoinedUtc = new DateTime(2026, 9, 2, 8, 0, 0, DateTimeKind.Utc), LastActiveUtc = At(11, 7, 48) });
        fresh.Invites.Add(new InviteInfo { Id = "inv-7", Email = "taylor@example.org",
            Role = "MAINTAINER", InvitedBy = "Alex Rivera", SentUtc = At(9, 15, 0), ExpiresUtc = At(16, 15, 0) });
        _members[project ?? ""] = fresh;
        return fresh;
    }

    public System.Threading.Tasks.Task<MembersResult> GetMembersAsync(string project)
    {
        Requests.Add("members:" + project);
        // Runs in order: not managing the project (unless MembersForManagers is set), then
        // MembersForbidden. Both checks are skipped when State is not at its default, so Loading
        // and Error behave as in every other read. The request is logged either way.
        if (!ManagesProject(project) && !MembersForManagers && State == default(SampleState))
            return Task.FromResult(new MembersResult() { Ok = false, Forbidden = true,
                Error = "Missing capability: project.admin" });
        if (MembersForbidden && State == default(SampleState))
            return Task.FromResult(new MembersResult() { Ok = false, Forbidden = true,
                Error = "Only the project owner manages its members." });
        // Hands out a copy, so a page that edits its list cannot change what the service stores.
        return Read(() => CopyOf(MembersOf(project)), error => new MembersResult { Ok = false, Error = error });
    }

    private static MembersResult CopyOf(MembersResult m)
    {
        // Copies each member and invite field by field into new objects. Only the top-level flags
        // are shared by value.
        var copy = new MembersResult { Ok = m.Ok, Error = m.Error, Forbidden = m.Forbidden };
        foreach (var x in m.Members)
            copy.Members.Add(new MemberInfo { UserId = x.UserId, Name = x.Name, Email = x.Email,
                Role = x.Role, Status = x.Status, Online = x.Online, LastSeenUtc = x.LastSeenUtc,
                JoinedUtc = x.JoinedUtc, LastActiveUtc = x.LastActiveUtc });
        foreach (var x in m.Invites)
            copy.Invites.Add(new InviteInfo { Id = x.Id, Email = x.Email, Role = x.Role,
                InvitedBy = x.InvitedBy, SentUtc = x.SentUtc, ExpiresUtc = x.ExpiresUtc });
        return copy;
    }

    /// <summary>Test hook: simulates the poller finding another window's presence.</summary>
    public void SetPresence(string project, string userId, bool? online, DateTime lastSeenUtc)
    {
        // Changes the stored members directly, so the next GetMembersAsync returns the new
        // presence. An unknown userId changes nothing.
        foreach (var m in MembersOf(project).Members)
            if (m.UserId == userId) { m.Online = online; m.LastSeenUtc = lastSeenUtc; }
    }

    public System.Threading.Tasks.Task<OpResult> InviteManagerAsync(string project, string email)
    {
        // The id is built before the new invite is added. With only the seeded invite present, the
        // count is 1 and the id is "inv-9".
        MembersOf(project).Invites.Add(new InviteInfo { Id = "inv-" + (MembersOf(project).Invites.Count + 8),
            Email = email ?? "", Role = "MAINTAINER", InvitedBy = "Alex Rivera", SentUtc = Now, ExpiresUtc = Now.AddDays(7) });
        return Op("invite:" + email);
    }

    public System.Threading.Tasks.Task<OpResult> RevokeAccessAsync(string project, string userId)
    {
        // Removes every member with that id. An unknown id removes nothing but is still logged as
        // done.
        MembersOf(project).Members.RemoveAll(x => x.UserId == userId);
        return Op("revoke:" + userId);
    }

    public System.Threading.Tasks.Task<OpResult> RevokeInviteAsync(string project, string inviteId)
    {
        MembersOf(project).Invites.RemoveAll(x => x.Id == inviteId);
        return Op("revokeinvite:" + inviteId);
    }

    private HostingInfo HostingOf(string project)
    {
        // The first call builds and stores the sample connection for the project. Later calls
        // return the stored object, which SaveHostingAsync replaces.
        if (_hosting.TryGetValue(project ?? "", out var saved)) return saved;
        HostingInfo fresh;
        if (IsShop(project))
            fresh = new HostingInfo { Configured = true, Protocol = "FTP", Encryption = "None", Host = "ftp.shop.example.org",
                Port = 21, User = "shop", Folder = "/", PasswordStored = true,
                Problem = "the server rejected the user or the password", LastCheckedUtc = At(11, 10, 2) };
        else if (IsLegacy(project))
            fresh = new HostingInfo { Configured = true, Protocol = "FTP", Encryption = "None", Host = "ftp.legacy.example.com",
                Port = 21, User = "legacy", Folder = "/", PasswordStored = true,
                Problem = "the server rejected the user or the password", LastCheckedUtc = At(11, 10, 2) };
        else if (IsMain(project))
            fresh = new HostingInfo { Configured = true, Protocol = "FTP", Encryption = "TLS/SSL Explicit", Host = "ftp.example.com",
                Port = 21, User = "deploy@example.com", Folder = "/www.example.com/", PasswordStored = true, LastCheckedUtc = At(11, 10, 26) };
        else
            // Every other project: no hosting configured yet.
            fresh = new HostingInfo { Configured = false };
        _hosting[project ?? ""] = fresh;
        return fresh;
    }

    public System.Threading.Tasks.Task<ConnectionsData> GetConnectionsAsync(string project)
    {
        return Read(() =>
        {
            // The hosting entry and each database entry are clones, so the reply can be edited
            // freely. The hosting entry carries the project's current revision.
            var data = new ConnectionsData { Ok = true, Hosting = LiveHosting(project) };
            foreach (var d in DatabasesOf(project)) data.Databases.Add(d.Clone());
            return data;
        }, error => new ConnectionsData { Ok = false, Error = error });
    }

    public System.Threading.Tasks.Task<HostingTest> TestHostingAsync(string project, HostingInfo hosting, string password)
    {
        Requests.Add("test:" + (hosting?.Host ?? ""));
        // Any host ending with one of the two projects whose credentials are rejected fails the
        // test. Every other host passes with a fixed 132 ms.
        if (hosting != null &&
            (hosting.Host.EndsWith(Shop, StringComparison.OrdinalIgnoreCase) ||
             hosting.Host.EndsWith(Legacy, StringComparison.OrdinalIgnoreCase)))
            return Task.FromResult(new HostingTest { Ok = false, Detail = "the server rejected the user or the password" });
        return Task.FromResult(new HostingTest { Ok = true, Ms = 132 });
    }

    public System.Threading.Tasks.Task<OpResult> SaveHostingAsync(string project, HostingInfo hosting, string password)
    {
        // A null hosting or a negative revision skips the conflict check. The sheets stamp
        // revisions from RevisionOf, so a matching value passes.
        var revision = hosting?.Revision ?? -1;
        // For example, a sheet loaded at revision 3 after another save moved the counter to 4 is
        // refused here. The reply carries the connection at revision 4.
        if (revision >= 0 && revision != RevisionOf(project))
        {
            // The server's revision moved (another window, another person): this one's
            // version is stale. Connections unchanged; the edited fields stay on the
            // sheet; the caller's Live is the server's current connection at its
            // current revision, so saving again goes through.
            Requests.Add("savehosting-conflict:" + (hosting?.Host ?? "") + ":rev=" + revision);
            return Task.FromResult(new OpResult
                {
                    Ok = false,
                    Title = "Connections changed by someone else",
                    Message =
                    "Someone else changed the connections of this project in the meantime. " +
                    "GalsaTra reloaded the hosting connection from the server and kept the " +
                    "fields you changed: check them and click Save again.",
                    Live = LiveHosting(project)
                });
        }
        // The server assigns a fresh revision on save: the reply carries the connection that
        // landed, so the next save of this very sheet works without a reload.
        if (hosting != null)
        {
            // Stores a clone marked as configured and problem-free. The password flag stays set
            // once stored, and a non-empty password sets it.
            var saved = hosting.Clone();
            saved.Configured = true;
            saved.PasswordStored = saved.PasswordStored || !string.IsNullOrEmpty(password);
            saved.Problem = null;
            saved.LastCheckedUtc = Now;
            saved.Revision = -1; // the service sets the real one below
            _hosting[project ?? ""] = saved;
            // Advances the counter only when something was stored. A null hosting is recorded but
            // leaves the revision unchanged.
            NextRevision(project);
        }
        // The request carries the revision the caller sent, not the new one.
        return Op("savehosting:" + (hosting?.Host ?? "") + ":rev=" + revision);
    }

    public System.Threading.Tasks.Task<SettingsData> GetSettingsAsync(string project)
    {
        return Read(() =>
        {
            _notif.TryGetValue(project ?? "", out var on);
            // A project with no stored switch reads as on.
            if (!_notif.ContainsKey(project ?? "")) on = true; // notifications default on
            var data = new SettingsData { Ok = true, NotificationsOn = on };
            // A category is on only when the master switch is on and either its stored choice or
            // SettingsData.NotifyDefault says so. Turning the master switch off hides every
            // category without erasing the choices.
            foreach (var c in SettingsData.NotifyCategories)
                data.Notify[c] = on && (_notify.TryGetValue(project + "|" + c, out var v) ? v : SettingsData.NotifyDefault(c));
            return data;
        }, error => new SettingsData { Ok = false, Error = error });
    }

    public System.Threading.Tasks.Task<OpResult> SetNotificationsAsync(string project, bool on)
    {
        _notif[project ?? ""] = on;
        return Op("notifications:" + project + ":" + on);
    }

    public System.Threading.Tasks.Task<OpResult> SetNotifyAsync(string project, string category, bool on)
    {
        _notify[project + "|" + category] = on;
        // Turning a category on also turns the master switch on. Turning one off leaves the master
        // switch alone.
        if (on) _notif[project ?? ""] = true;
        return Op("notify:" + project + ":" + category + ":" + on);
    }

    public System.Threading.Tasks.Task<bool> RequestRemoveProject(string project, Avalonia.Visual owner) // NOSONAR (public preview_confirm_flow)
    {
        // Always reports confirmation without any dialog, and only records the request. The
        // project's stored state stays in place.
        Requests.Add("remove:" + project);
        return Task.FromResult(true);
    }

    public System.Threading.Tasks.Task<bool> RequestLeaveProject(string project, Avalonia.Visual owner) // NOSONAR (public preview_confirm_flow)
    {
        Requests.Add("leave:" + project);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Only the shop sample is not managed. This is the project whose members call is refused
    /// unless MembersForManagers is set.
    /// </summary>
    public bool ManagesProject(string project) => !IsShop(project);

    /// <summary>
    /// Null or empty names count as registered here, so they are never flagged as missing from the
    /// server.
    /// </summary>
    public bool NotRegisteredOnServer(string project) => !string.IsNullOrEmpty(project) && !Registered(project);

    public string ConnectionsEditBlockedReason(string project) => Blocked;

    private List<DatabaseInfo> DatabasesOf(string project)
    {
        // The main project starts with two connections, and every other project with an empty
        // list. The stored list is changed in place by SaveDatabaseAsync.
        if (_dbs.TryGetValue(project ?? "", out var saved)) return saved;
        var fresh = new List<DatabaseInfo>();
        if (IsMain(project))
        {
            fresh.Add(new DatabaseInfo { Name = "Main database", OrigLabel = "Main database", Host = "db.example.com",
                User = "example_wp", DbDef = "example_wp", Database = "example_wp",
                PasswordStored = true, SavedBy = "Alex Rivera", SavedUtc = At(10, 16, 5) });
            fresh.Add(new DatabaseInfo { Name = "analytics", OrigLabel = "analytics", Host = "db2.example.com",
                User = "stats", Db = "stats", Database = "stats", PasswordStored = true,
                SavedBy = "Sam Lee", SavedUtc = At(6, 9, 30) });
        }
        _dbs[project ?? ""] = fresh;
        return fresh;
    }

    /// <summary>The gallery scenarios:
    /// - no stored password: an empty field;
    /// - "analytics": the password must be entered again;
    /// - anything else: a stored password of 12 characters.</summary>
    public System.Threading.Tasks.Task<DbVaultField> DatabasePasswordFieldAsync(string project, DatabaseInfo db) // NOSONAR (preview_sampled)
    {
        // Entries without a stored password return an empty field and log no request.
        if (db == null || !db.PasswordStored) return Task.FromResult(new DbVaultField());
        Requests.Add("vaultdb:" + db.Name);
        // The NeedsEntry scenario: the password is asked for again.
        if (string.Equals(db.Name, "analytics", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new DbVaultField { Where = "NeedsEntry", Answer = "NotStored" });
        return Task.FromResult(new DbVaultField
        {
            Where = "InVault", Answer = "Stored", Length = 12
        });
    }

    /// <summary>Gallery scenarios: a host containing "unreachable" fails on transport, which
    /// must not count as a failure; the password "pw-sbagliata" returns errno 1045.</summary>
    public System.Threading.Tasks.Task<DbProbe> ProbeDatabaseAsync(string project, string host, string user, string password)
    {
        // The request is logged before nulls become empty strings. Concatenating a null host still
        // produces a request string.
        Requests.Add("probedb:" + host + ":" + user);
        host = host ?? "";
        user = user ?? "";
        // The transport check comes first, so an unreachable host fails on transport even when the
        // wrong password is sent.
        if (host.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0)
            return Task.FromResult(new DbProbe { Error = "cloud unreachable", Transport = true });
        // The wrong-password scenario: the cloud answers 1045 exactly like a real run.
        if (password == "pw-sbagliata")
        {
            return Task.FromResult(new DbProbe
            {
                Code = "ERR_DB_CREDENTIAL", Via = "site_gateway", Ms = 214,
                Error = "Access denied for user '" + user + "'@'" + host + "' (using password: YES)"
            });
        }
        // Any other combination, including a missing password, succeeds with fixed version and
        // timing values.
        return Task.FromResult(new DbProbe { Ok = true, ServerVersion = "8.0.36", Via = "cloud_direct", Ms = 87 });
    }

    /// <summary>The wizard's connections step: each scenario answers what a real cloud does
    /// - "Main database" is reachable with the stored password;
    /// - "analytics" is refused with errno 1045;
    /// - anything else has no credential found.</summary>
    public System.Threading.Tasks.Task<DbPing> PingDatabaseAsync(string project, string connectionId) // NOSONAR (preview_sampled)
    {
        // The connection id is compared by name, ignoring case, with the sample names that
        // DatabasesOf seeds for the main project.
        Requests.Add("pingdb:" + connectionId);
        if (string.Equals(connectionId, "Main database", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new DbPing { Ok = true });
        if (string.Equals(connectionId, "analytics", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new DbPing { Error = "ERR_DB_CREDENTIAL", Has1045 = true });
        return Task.FromResult(new DbPing { Error = "ERR_DB_CREDENTIAL_NOT_FOUND" });
    }

    /// <summary>
    /// Steps run in a fixed order. A Blocked state or a missing row returns before anything is
    /// logged and leaves NextSaveFailure unused. Otherwise the request is logged, the status is
    /// reported, the optional wait is awaited, and one simulated failure is taken. Only after that
    /// is the stored list changed. Every reply carries a cloned database list.
    /// </summary>
    public async System.Threading.Tasks.Task<DbSaveOutcome> SaveDatabaseAsync(string project, DatabaseChange change, Action<string> status)
    {
        var list = DatabasesOf(project);
        var o = new DbSaveOutcome();
        if (Blocked != null)
        {
            o.Blocked = Blocked;
            o.Databases = Copy(list);
            return o;
        }

        var row = change?.Row;
        if (row == null)
        {
            o.NothingToDo = true;
            o.Databases = Copy(list);
            return o;
        }

        // Matched by the row's identity, not its name: a rename is one change.
        var id = !string.IsNullOrEmpty(row.OrigLabel) ? row.OrigLabel : row.Name;
        // Logs the lowercased change kind, the row identity and flags for a new password and a
        // forced restore. For example, removing "analytics" logs "savedb:remove:analytics".
        Requests.Add("savedb:" + change.Kind.ToString().ToLowerInvariant() + ":" + id +
                     (change.Password != null ? ":password" : "") + (change.ForceRestore ? ":repair" : ""));
        status?.Invoke("Saving the database change on the GalsaTra server...");
        // Awaited after the status report, so a page sees its progress line before the outcome.
        // The field is not cleared, so the same task is awaited on later saves too.
        var wait = SaveDatabaseWait;
        if (wait != null) await wait;

        var failure = NextSaveFailure;
        // Cleared before it is checked, so each failure affects exactly one save. Values other
        // than the three scenarios fall through to a normal save.
        NextSaveFailure = null;
        // Scenario conflict: another window saved since this one last loaded the
        // connections. The hosting connection reloads at the new revision; the
        // Databases collection stays untouched and the save must be pressed again.
        if (failure == "conflict")
        {
            o.Conflict = true;
            // Advancing the counter here stands in for the other window's save. The returned
            // hosting connection already carries the new revision, so the retry goes through.
            NextRevision(project);
            o.Hosting = LiveHosting(project);
            o.Databases = Copy(list);
            return o;
        }

        // Scenario offline: the server does not answer, nothing changed on either side.
        if (failure == "offline")
        {
            o.Offline = true;
            o.Databases = Copy(list);
            return o;
        }

        // Scenario refused: a server refusal that is not a conflict.
        if (failure == "refused")
        {
            // A refusal leaves the revision and the stored list unchanged, but still returns the
            // live hosting connection.
            o.Error = "The GalsaTra server refused the change (HTTP 422, ERR_VALIDATION).";
            o.Hosting = LiveHosting(project);
            o.Databases = Copy(list);
            return o;
        }

        // Compares each stored entry's identity (OrigLabel, or Name when that is empty) with the
        // request's, ignoring case.
        var found = list.Find(x => string.Equals(!string.IsNullOrEmpty(x.OrigLabel) ? x.OrigLabel : x.Name, id, StringComparison.OrdinalIgnoreCase));
        if (change.Kind == DbChangeKind.Remove)
        {
            // Removing a connection that is not stored succeeds with NothingToDo set, so the
            // revision does not move.
            if (found != null) list.Remove(found);
            else o.NothingToDo = true;
        }
        else
        {
            if (found == null)
            {
                // A new connection gets the identity as both Name and OrigLabel, so later saves
                // find it again.
                found = new DatabaseInfo { Name = id, OrigLabel = id };
                list.Add(found);
            }
            found.Host = row.Host ?? "";
            found.User = row.User ?? "";
            // A missing or non-positive port is stored as 3306.
            found.Port = row.Port > 0 ? row.Port : 3306;
            // Once stored, a password stays recorded. Sending a password, even an empty one, marks
            // it stored.
            found.PasswordStored = found.PasswordStored || change.Password != null;
            found.SavedBy = "Alex Rivera";
            found.SavedUtc = Now;
            var what = DatabaseRules.SavedWhat(id, found.User, found.Host);
            o.Saved.Add(what);
            // A host containing "unverified" goes to NotVerified, and otherwise one containing
            // "gateway" goes to ViaGateway. These two outcomes never both happen, while the
            // connection always lands in Saved.
            if (found.Host.IndexOf("unverified", StringComparison.OrdinalIgnoreCase) >= 0)
                o.NotVerified.Add(what + ": the database did not answer from the cloud or from the site");
            else if (found.Host.IndexOf("gateway", StringComparison.OrdinalIgnoreCase) >= 0)
                o.ViaGateway.Add(id);
        }

        // A save that changed something moves the revision ahead: other windows
        // reload on their next poll instead of sending stale work.
        if (!o.NothingToDo) NextRevision(project);
        o.Ok = true;
        // The hosting connection is returned at the revision after any advance above, so the
        // caller's next hosting save matches.
        o.Hosting = LiveHosting(project);
        o.Databases = Copy(list);
        return o;
    }

    private static List<DatabaseInfo> Copy(List<DatabaseInfo> l)
    {
        // Clones every entry so the reply never shares objects with the stored list.
        var copy = new List<DatabaseInfo>();
        foreach (var x in l) copy.Add(x.Clone());
        return copy;
    }

    /// <summary>A legacy server's roster: a handful of names, detailed rows.</summary>
    internal static readonly string[] LegacyPeople =
    [
        "Alex Rivera", "build-agent", "Chris Park", "Dana Kim",
        "Eli Moreau", "Farah Haddad", "Gus Ortiz", "Sam Lee"
    ];
}
