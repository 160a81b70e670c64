/*
 * Serves the activity feed offline from a fixed corpus of raw JSON rows, answering feed requests
 * the way the server does. Entries builds the rows with the E builder, and Extra rows are appended
 * to them. FeedJson parses every row with ActivityFeed.ParseItem, then filters, orders and pages
 * the parsed items. Envelope wraps the page's original JSON in an ok:true server body, and
 * ActivityFeed.ParseFeed reads it back exactly as it would a live response. The scenario chosen at
 * construction can replace that path with no answer, a transport failure or an empty page. Unread
 * state and the recording lists are shared mutable state; only _unread and Requests are guarded by
 * locks.
 */
using System.Globalization;
using System.Text;
using static CoreSeamBridge.Json;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>
/// A local stand-in for the Activity service against the fixed sample project
/// <c>www.example.com</c>.
///
/// It filters, orders, pages and totals the sample corpus the way the server
/// answers a feed request, and hands the result to the same parser a live
/// response takes. There is no network call and nothing is written.
///
/// What stays fixed for reproducibility:
/// * <see cref="UtcNow"/> starts at a constant, so relative ages never drift between runs.
/// * The display zone is a fixed UTC+01:00 custom zone, so HH:mm strings do not
///   depend on the machine.
/// * The recovery states are driven by <see cref="Scenario"/>: loading,
///   empty, an unreachable server and a legacy server.
/// </summary>
internal sealed class SampleActivityService : IActivityService
{
    /// <summary>
    /// The project argument of the methods below never selects data: every project sees the same
    /// corpus, and the project only appears in the recorded request URL.
    /// </summary>
    public const string SampleProject = "www.example.com";
    /// <summary>
    /// Caps every page whatever limit the caller asks for. The corpus builder also uses it when it
    /// computes the minutes of old sessions, so changing it moves those timestamps.
    /// </summary>
    public const int PageSize = 20;

    // A Friday, so "Yesterday" is a Thursday in every label that spells out a day.
    public static readonly DateTime SampleNowUtc = new(2026, 11, 13, 10, 30, 0, DateTimeKind.Utc);

    /// <summary>
    /// A custom zone with a constant one-hour offset and no daylight-saving rules, so converted
    /// times are the same on every machine and in every season.
    /// </summary>
    public static readonly TimeZoneInfo SampleZone = TimeZoneInfo.CreateCustomTimeZone(
        "GalsaTra sample (UTC+01:00)", TimeSpan.FromHours(1), "GalsaTra sample", "GalsaTra sample");

    /// <summary>
    /// Fixed for the lifetime of the instance; Feed switches on it for every request.
    /// </summary>
    private readonly SampleActivityScenario _scenario;
    /// <summary>
    /// Ids that start out unread; MarkRead removes them. Ids are compared ordinally, so case
    /// matters.
    /// </summary>
    private readonly HashSet<string> _unread = new(StringComparer.Ordinal)
    {
        "ses:7102", "ev:9031", "ev:9020", "ev:9012",
    };

    /// <summary>
    /// Feed appends the request URL here before it looks at the scenario, so calls that get no
    /// answer or a failure are still recorded.
    /// </summary>
    public readonly List<string> Requests = new();
    /// <summary>Ids that were marked read.</summary>
    public readonly List<string> MarkedRead = new();
    /// <summary>
    /// NoteLatest appends to this list on every call, including repeated timestamps, so callers can
    /// check the order of notes.
    /// </summary>
    public readonly List<DateTime> Latest = new();
    /// <summary>Extra rows appended after the built-in corpus.</summary>
    public readonly List<string> Extra = new();

    /// <summary>
    /// Can be set so tests can move time; the feed never reads it. Corpus timestamps stay anchored
    /// to the fixed sample day, so moving this value ages every row.
    /// </summary>
    public DateTime UtcNow { get; set; } = SampleNowUtc;

    /// <summary>
    /// The Full scenario is the default and serves the whole corpus.
    /// </summary>
    public SampleActivityService(SampleActivityScenario scenario = SampleActivityScenario.Full)
        => _scenario = scenario;

    public SampleActivityScenario Scenario => _scenario;
    /// <summary>
    /// Counts MarkSeen calls; it is never reset.
    /// </summary>
    public int Seen { get; private set; }
    public TimeZoneInfo LocalZone => SampleZone;
    public bool SignedIn => _scenario != SampleActivityScenario.SignedOut;
    public bool RunInline => true;

    /// <summary>
    /// A null id is looked up as the empty string, which is never in the set, so null always reads
    /// as already read.
    /// </summary>
    public bool IsUnread(string project, string id)
        { lock (_unread) return _unread.Contains(id ?? ""); }
    /// <summary>
    /// Returns true only on the call that actually removes the id. A second call, an unknown id or
    /// a null id returns false and adds nothing to MarkedRead.
    /// </summary>
    public bool MarkRead(string project, string id)
    {
        // The removal and the record are made under one lock, so MarkedRead gains each id at most
        // once.
        lock (_unread)
        {
            if (!_unread.Remove(id ?? "")) return false;
            MarkedRead.Add(id);
        }
        return true;
    }
    /// <summary>
    /// Conversations are never hidden, for any project.
    /// </summary>
    public bool ConversationsHidden(string project) => false;
    public void MarkSeen(string project) => Seen++;
    public void NoteLatest(string project, DateTime newestUtc) => Latest.Add(newestUtc);
    /// <summary>
    /// Reads the count under the same lock as MarkRead, so it never sees a half-done removal.
    /// </summary>
    public int UnreadCount { get { lock (_unread) return _unread.Count; } }

    // ── The feed ──────────────────────────────────────────────────────────

    public ActivityFeed.Page? Feed(string project, ActivityFeed.Query q)
    {
        // A missing query is treated as a default query, so the URL and the filters below always
        // have one to work with.
        q ??= new ActivityFeed.Query();
        lock (Requests) Requests.Add(ActivityFeed.FeedUrl(project, q));

        // Only Loading, Error and Empty short-circuit here. Full, SignedOut and LegacyServer all
        // fall through to the corpus, and LegacyServer changes behaviour inside FeedJson.
        switch (_scenario)
        {
            // A null page is how this service reports "no answer yet", so the screen stays in its
            // loading state.
            case SampleActivityScenario.Loading: return null;                 // never answers
            // Goes through the same parser a live failure takes, so the screen gets whatever page
            // ParseFeed builds for a connection that was never sent.
            case SampleActivityScenario.Error:   return ActivityFeed.ParseFeed(
                new ApiResponse { TransportError = true, TransportKind = "not_sent", TransportStatus = "ConnectFailure" });
            // Returns no items and no next cursor. When totals were requested it sends an all-zero
            // totals object, so the totals panel still gets a well-formed answer.
            case SampleActivityScenario.Empty:   return Parse(Envelope(new(), false, "", q.View, q.Totals ? "{\"all\":0,\"capped\":false,\"by_actor\":[]}" : null));
        }
        return Parse(FeedJson(project, q));
    }

    /// <summary>
    /// One page as the server would send it.
    ///
    /// Deterministic: ties on TsUtc fall back to id.
    /// </summary>
    internal string FeedJson(string project, ActivityFeed.Query q)
    {
        // Same null rule as in Feed, because this method is also called directly.
        q ??= new ActivityFeed.Query();
        // A legacy server ignores view, actor, type, path, area and since, but it still honours
        // search and the before cursor. It echoes no view and sends no totals.
        bool legacy = _scenario == SampleActivityScenario.LegacyServer;

        // Copied into a fresh list so Extra rows can be appended without touching the corpus.
        var rows = new List<Entry>(Entries());
        foreach (var extra in Extra) rows.Add(new Entry { Json = extra });
        // Any row that ParseItem rejects (returns null for) is dropped here, so malformed Extra
        // rows never reach a page.
        var parsed = rows.Select(e => (e, it: ActivityFeed.ParseItem(ParseObject(e.Json)))).Where(x => x.it != null).ToList();
        var byId = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each id to the row's original JSON, so the page sends rows exactly as authored and
        // not re-serialized. If two rows share an id, the later one replaces the earlier JSON in
        // this map.
        foreach (var x in parsed) byId[x.it!.Id] = x.e.Json;

        // The whole corpus this filter state ordered, regardless of paging.
        List<ActivityFeed.Item> All(bool withActor)
        {
            // Runs the filters lazily over the parsed items; nothing is evaluated until the final
            // ToList.
            var all = parsed.Select(x => x.it!);
            if (!legacy)
            {
                // The view is trimmed but matched case-sensitively. Any value other than
                // "meaningful" or "system", the empty one included, keeps every row.
                var view = (q.View ?? "").Trim();
                if (view == "meaningful") all = all.Where(x => x.Meaningful);
                if (view == "system")     all = all.Where(x => !x.Meaningful);
                // An actor matches in three ways: the person ref compared exactly, or the display
                // name or actor id with case ignored. For example, "p_sam", "sam lee" and
                // "usr_p_sam" all select Sam Lee's rows.
                if (withActor && q.Actor.Length > 0)
                    all = all.Where(x => string.Equals(x.PersonRef, q.Actor, StringComparison.Ordinal)
                        || string.Equals(x.Actor, q.Actor, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.ActorId, q.Actor, StringComparison.OrdinalIgnoreCase));
                // Types are a comma list, trimmed and lowercased, and each is compared exactly
                // with the item's type. "team" also selects collaboration rows, so
                // "team,deployments" returns questions, answers, joins and the release.
                if (q.Type.Length > 0)
                { var ts = q.Type.Split(',').Select(t => t.Trim().ToLowerInvariant()).ToList();
                  all = all.Where(x => ts.Contains(x.Type) || (ts.Contains("team") && x.Type == "collaboration")); }
                // The path is a case-insensitive substring of any file, so "media/" matches both
                // lib/media/resize.php and lib/media/upload.php.
                if (q.Path.Length > 0)
                    all = all.Where(x => x.Files.Exists(f => f.IndexOf(q.Path, StringComparison.OrdinalIgnoreCase) >= 0));
                // The area must equal one of the item's areas, ignoring case; partial names do not
                // match.
                if (q.Area.Length > 0)
                    all = all.Where(x => x.Areas.Exists(a => string.Equals(a, q.Area, StringComparison.OrdinalIgnoreCase)));
                // Since is inclusive (>=), while the before cursor below is strict.
                if (q.SinceUtc.Length > 0)
                { DateTime s = Utc(q.SinceUtc); all = all.Where(x => x.TsUtc >= s); }
            }
            // Every word must appear somewhere searchable.
            if (q.Search.Length > 0)
            {
                // Repeated spaces yield no empty words. Fields are joined with newlines, so a
                // single word cannot match across two fields. For example, "php staging" matches
                // the PHP 8.3 session through its title.
                var words = q.Search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                all = all.Where(x =>
                {
                    var hay = string.Join("\n", new[] { x.Title, x.Detail, x.Actor, x.Agent,
                        x.SyndicationSubject, x.ShortCode, x.RefCode, x.RowCode }.Concat(x.Files).Concat(x.Areas));
                    return words.All(w => hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);
                });
            }
            // Keyset: strictly older than the row the caller was standing on.
            if (q.BeforeUtc.Length > 0)
            { DateTime b = Utc(q.BeforeUtc); all = all.Where(x => x.TsUtc < b); }
            // Newest first, ties broken by id.
            return all.OrderByDescending(x => x.TsUtc).ThenByDescending(x => x.Id, StringComparer.Ordinal).ToList();
        }

        // The page honours the actor filter, while the totals below are computed without it, so
        // the per-person counts cover everyone the other filters admit.
        var ranked = All(withActor: true);
        // The size is the requested limit clamped into 1..PageSize. A limit of 50 gives 20, 5
        // gives 5, and 0 or a negative limit gives 1.
        int size = Math.Max(1, Math.Min(Math.Min(400, q.Limit), PageSize));
        var page = ranked.Take(size).ToList();
        // There are more rows exactly when the full ranked list is longer than the page taken.
        bool more = ranked.Count > page.Count;
        // The cursor is the last row's timestamp. The next request sends it as BeforeUtc, and the
        // strict less-than filter then starts below that row.
        string next = more && page.Count > 0 ? ActivityFeed.Iso(page[^1].TsUtc) : "";
        // Totals also pass through the search and before filters inside All, so on a later page
        // they count only rows older than the cursor.
        return Envelope(page.Select(x => byId[x.Id]).ToList(), more, next, legacy ? "" : q.View,
            q.Totals && !legacy ? TotalsJson(All(false)) : null);
    }

    /// <summary>Counted per actor, separately from the page.</summary>
    private static string TotalsJson(List<ActivityFeed.Item> items)
    {
        // One tally per person, keyed by display identity; the tuple carries the fields written
        // out for that row.
        var pp = new Dictionary<string, (string pref, string actor, string at, string ag, string full, int n)>(StringComparer.Ordinal);
        foreach (var it in items)
        {
            // A null person ref counts as none.
            var pref = it.PersonRef ?? "";
            // Only a non-system row with no actor name falls back to its agent to tell it apart;
            // in every other case this part of the key is empty.
            var at = it.Actor.Length == 0 && it.ActorType != "system" ? it.Agent : "";
            // The unit separator keeps the parts from running together. A row with a person ref is
            // keyed by that ref alone, so the same person with or without an agent is counted
            // once.
            var key = pref.Length > 0 ? "ref\x1F" + pref : "who\x1F" + it.Actor + "\x1F" + it.ActorType + "\x1F" + at;
            // The first row seen for a key fixes the name written out. Person rows leave actor
            // type and agent empty and keep the full name.
            if (!pp.TryGetValue(key, out var r)) r = pref.Length > 0
                ? (pref, it.Actor, "", "", it.FullName, 0)   // a user always outranks the agent name
                : ("", it.Actor, it.ActorType, at, "", 0);
            // The tuple is a value copy, so it must be stored back after the increment or the
            // count is lost.
            r.n++; pp[key] = r;
        }
        // The busiest actors come first; ties are broken by lowercased name, so equal counts never
        // swap between runs.
        var rows = pp.Values.OrderByDescending(r => r.n).ThenBy(r => r.actor.ToLowerInvariant(), StringComparer.Ordinal);
        // "all" is the number of rows counted, which equals the sum of every n.
        var sb = new StringBuilder("{\"all\":").Append(items.Count.ToString(CultureInfo.InvariantCulture)).Append(",\"capped\":false,\"by_actor\":[");
        int i = 0;
        foreach (var r in rows)
        {
            // A comma goes before every object except the first.
            if (i++ > 0) sb.Append(',');
            sb.Append("{\"person_ref\":").Append(Q(r.pref)).Append(",\"actor\":").Append(Q(r.actor))
              .Append(",\"actor_type\":").Append(Q(r.at)).Append(",\"agent\":").Append(Q(r.ag));
            // full_name is only written for person rows, matching the tuple set up above.
            if (r.pref.Length > 0) sb.Append(",\"full_name\":").Append(Q(r.full));
            sb.Append(",\"n\":").Append(r.n.ToString(CultureInfo.InvariantCulture)).Append('}');
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Wraps the body as a successful HTTP 200 response, so it takes the same parsing path as a
    /// live server answer.
    /// </summary>
    private static ActivityFeed.Page? Parse(string body)
        => ActivityFeed.ParseFeed(new ApiResponse { Ok = true, HttpStatus = 200, RawBody = body });

    /// <summary>A full ok:true envelope, optionally with the server-authoritative view echo.</summary>
    private static string Envelope(List<string> items, bool more, string next, string view, string? totals = null)
    {
        // The project id in the body is constant, whatever project was asked for.
        var sb = new StringBuilder(
            "{\"ok\":true,\"code\":\"OK\",\"message\":\"\",\"data\":{\"project_id\":\"prj_sample0001\",\"items\":[");
        // Items are raw JSON objects joined as they are, so every string in the list must already
        // be a complete object.
        sb.Append(string.Join(",", items)).Append("],\"has_more\":").Append(more ? "true" : "false")
          .Append(",\"next_before_utc\":").Append(Q(next)).Append(",\"admin\":false");
        // The view echo is left out when empty, which is how a legacy answer looks.
        if (!string.IsNullOrEmpty(view)) sb.Append(",\"view\":").Append(Q(view));
        sb.Append(",\"scan_capped\":false");
        // Totals are raw JSON inserted unchanged, so the caller supplies a complete object.
        if (totals != null) sb.Append(",\"totals\":").Append(totals);
        return sb.Append("}}").ToString();
    }

    // A JSON string literal; carriage returns are dropped.
    private static string Q(string? s)
    {
        // Null becomes an empty JSON string.
        var sb = new StringBuilder("\"");
        foreach (var t in s ?? "")
            switch (t) { case '"': sb.Append("\\\""); break; case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break; case '\r': break; case '\t': sb.Append("\\t"); break;
                default: if (t < 0x20) sb.Append("\\u").Append(((int)t).ToString("x4")); else sb.Append(t); break; }
        return sb.Append('"').ToString();
    }

    // ── The corpus: a fake life of www.example.com ───────────────────────

    // An ISO timestamp daysAgo days before the sample day, at h:m UTC.
    private static string T(int daysAgo, int h, int m) =>
        ActivityFeed.Iso(new DateTime(2026, 11, 13, h, m, 0, DateTimeKind.Utc).AddDays(-daysAgo));

    /// <summary>
    /// A JSON array of escaped strings; an empty sequence gives [].
    /// </summary>
    private static string Arr(IEnumerable<string> xs) => "[" + string.Join(",", xs.Select(Q)) + "]";

    private static List<Entry> Entries()
    {
        // Rows are listed in authoring order, not time order; FeedJson does the sorting.
        var r = new List<Entry>();
        // Each row is stored as the builder's finished JSON text.
        void Add(E e, string ts) => r.Add(new Entry { Json = e.Json });

        // Holds the current row's timestamp and is reused row by row.
        string t0;

        // One worked session with everything a kind-specific section can carry.
        t0 = T(0, 10, 05);
        // An open session from today, carrying one of each kind-specific section: file details,
        // plan, session, lifecycle and codes.
        Add(new E("ses:7103", t0, "code", "Checkout: retry the payment webhook")
            .S("kind", "session").B("meaningful", true)
            .Person("Alex Rivera", "p_alex", "Alex Rivera", "Claude Code")
            .S("ts_start", t0).S("objective", "Retry the payment webhook when the gateway answers 502")
            .S("detail", "Work in progress on the webhook retry: `includes/payments/webhook.php` now queues a retry.")
            .Files("includes/payments/webhook.php", "includes/payments/queue.php", "tests/payments/WebhookTest.php")
            .N("files_total", 3).Raw("files_detail",
                "[{\"path\":\"includes/payments/webhook.php\",\"op\":\"modified\",\"ts\":\"" + T(0, 10, 21) + "\",\"size\":18342},"
              + "{\"path\":\"includes/payments/queue.php\",\"op\":\"added\",\"ts\":\"" + T(0, 10, 18) + "\",\"size\":4210}]")
            .Raw("areas", "[\"checkout\"]").S("short_code", "W4ZN6H").S("short_code_kind", "activity")
            .S("ref_short_code", "Q9W8E7").S("ref_kind", "plan")
            .Raw("planning", "[{\"id\":\"RDM-0007\",\"title\":\"Make checkout resilient to gateway errors\",\"status\":\"ACTIVE\"}]")
            .Raw("session", "{\"id\":\"ses_4f1a0c7d\",\"status\":\"open\",\"event_ids\":[\"ev:9040\"]}")
            .Raw("lifecycle", "[{\"ts\":\"" + t0 + "\",\"title\":\"Session started\"},{\"ts\":\"" + T(0, 10, 12) + "\",\"title\":\"Objective changed\"}]"), t0);

        t0 = T(1, 17, 25);
        // The handoff text uses the uppercase headings that the session sections are laid out by.
        const string handoff = "Staging now runs PHP 8.3 with the same extensions as production."
            + "\n\nDECISIONS:\n- Keep the PHP 8.2 container image for one week as a rollback\n- Pin composer to 2.7"
            + "\nOPEN ITEMS:\n- The image resize job still warns about deprecated GD calls in `lib/media/resize.php`"
            + "\nNEXT ACTION: Plan the production switch for Tuesday night"
            + "\nDISCOVERIES:\n- The cron for the sitemap was running twice"
            + "\nPrompt: agent_io/handoff/php83-staging.md";
        string[] phpFiles = { "composer.json", "composer.lock", "docker/php/Dockerfile", "docker/php/php.ini",
            "config/staging.php", "lib/media/resize.php", "lib/media/thumbs.php", "includes/auth/login.php",
            "includes/auth/session.php", "public/index.php", "public/.htaccess", "scripts/deploy-staging.sh",
            "tests/bootstrap.php", "README.md" };
        var detail = new List<string>();
        // Each file gets its own detail entry. Index 11 is marked renamed and index 2 added; the
        // rest are modified. Minutes count down from 17:24, so the last of the 14 files is at
        // 17:11. Every third file carries a size, for example 2048 for the first and 4241 for the
        // fourth.
        for (int i = 0; i < phpFiles.Length; i++)
            detail.Add("{\"path\":" + Q(phpFiles[i]) + ",\"op\":" + Q(i == 11 ? "renamed" : i == 2 ? "added" : "modified")
                + ",\"ts\":" + Q(T(1, 17, 24 - i)) + (i % 3 == 0 ? ",\"size\":" + (2048 + i * 731) : "") + "}");
        // This session is in the starting unread set, together with the question and the release
        // below.
        Add(new E("ses:7102", t0, "code", "Upgrade PHP to 8.3 on staging")
            .S("kind", "session").B("meaningful", true)
            .Person("Sam Lee", "p_sam", "Samuel Lee", "Cursor")
            .S("ts_start", T(1, 16, 40)).S("ts_end", t0)
            .S("objective", "Move staging to PHP 8.3").S("why", "Production must move to a supported PHP version before 31 December.")
            .S("detail", handoff)
            .Files(phpFiles).N("files_total", 16).Raw("files_detail", "[" + string.Join(",", detail) + "]")
            .Raw("areas", "[\"server\",\"deploy\"]").S("short_code", "K7P2XY").S("short_code_kind", "activity")
            .S("ref_short_code", "M3QX").S("ref_kind", "plan")
            .Raw("tests", "[{\"title\":\"PHPUnit suite (412 tests)\",\"result\":\"ok\"},{\"title\":\"Smoke test on staging\",\"result\":\"failed\"}]")
            .Raw("planning", "[{\"id\":\"RDM-0002\",\"title\":\"Upgrade PHP to 8.3 on production\",\"status\":\"ACTIVE\"}]")
            .Raw("environment", "[{\"id\":\"ENV-0001\",\"title\":\"Never edit wp-config.php\",\"scope\":\"PRODUCTION\"}]")
            .Raw("session", "{\"id\":\"ses_8b3e21f0\",\"status\":\"finished\",\"event_ids\":[\"ev:8812\",\"ev:8845\",\"ev:8851\"]}")
            .Raw("lifecycle", "[{\"ts\":\"" + T(1, 16, 40) + "\",\"title\":\"Session started\"},{\"ts\":\"" + T(1, 17, 02)
              + "\",\"title\":\"Objective changed\"},{\"ts\":\"" + t0 + "\",\"title\":\"Session finished\"}]")
            .Raw("token_usage", "{\"status\":\"declared\",\"source\":\"Cursor usage panel\",\"total\":"
              + "{\"input\":182400,\"output\":21950,\"cache_read\":96000},\"by_command\":"
              + "[{\"command\":\"composer update\",\"calls\":3,\"input\":64000,\"output\":5200,\"total\":69200},"
              + "{\"command\":\"phpunit\",\"calls\":2,\"input\":31000,\"output\":2900,\"total\":33900}]}")
            .Raw("galsatra_tool_calls", "{\"counted_by\":\"galsatra_mcp_client\",\"total\":57,"
              + "\"by_tool\":{\"read_file\":31,\"write_file\":14,\"grep_files\":12}}"), t0);

        // Collaboration + a question: written-down knowledge with a code.
        t0 = T(1, 15, 12);
        // The question row carries a row code and the answer row does not, while both point to the
        // same question code.
        Add(new E("ev:9031", t0, "collaboration", "Alex Rivera asked a project question")
            .S("kind", "event").B("meaningful", true)
            .Person("Alex Rivera", "p_alex", "Alex Rivera", "Claude Code")
            .S("syndication_question_id", "Q-12").S("syndication_subject", "Can we drop the legacy /api/v1 endpoints?")
            .S("short_code", "R8TD").S("short_code_kind", "activity")
            .S("ref_short_code", "H6JK").S("ref_kind", "question")
            .S("row_code", "H6JK").S("row_code_kind", "question"), t0);
        t0 = T(1, 15, 48);
        // An empty agent makes Person leave the agent field out altogether.
        Add(new E("ev:9032", t0, "collaboration", "Sam Lee answered")
            .S("kind", "event").B("meaningful", true)
            .Person("Sam Lee", "p_sam", "Samuel Lee", "")
            .S("syndication_question_id", "Q-12").S("syndication_subject", "Can we drop the legacy /api/v1 endpoints?")
            .S("short_code", "T2VB").S("short_code_kind", "activity")
            .S("ref_short_code", "H6JK").S("ref_kind", "question"), t0);

        // Deployments, planning, environment.
        t0 = T(1, 9, 40);
        // Has no short code, so it can only be found through its title, detail or areas.
        Add(new E("ev:9020", t0, "deployments", "Released 2.4.1 to production")
            .S("kind", "event").B("meaningful", true).Person("Sam Lee", "p_sam", "Samuel Lee", "")
            .S("detail", "Release 2.4.1: the new invoice template and the faster product search.")
            .S("ref", "rel_2_4_1").Raw("areas", "[\"deploy\"]").S("result", "ok"), t0);
        t0 = T(2, 14, 5);
        Add(new E("ev:9012", t0, "planning", "Plan added: Move the shop to the canonical repository")
            .S("kind", "event").B("meaningful", true).Person("Alex Rivera", "p_alex", "Alex Rivera", "")
            .S("detail", "So that the hosting becomes a deploy target and every change is explained.")
            .S("short_code", "P5CF").S("short_code_kind", "activity")
            .S("ref_short_code", "Q9W8E7").S("ref_kind", "plan"), t0);
        t0 = T(2, 11, 30);
        Add(new E("ev:9008", t0, "environment", "Rule changed: Never edit wp-config.php")
            .S("kind", "event").B("meaningful", true).Person("Sam Lee", "p_sam", "Samuel Lee", "")
            .S("detail", "Ask the owner before changing the database settings.")
            .S("short_code", "N4MS").S("short_code_kind", "activity")
            .S("ref_short_code", "R2D2").S("ref_kind", "fact"), t0);
        t0 = T(3, 8, 15);
        // The actor here is the person who made the change, not the person who joined.
        Add(new E("aud:310", t0, "collaboration", "Sam Lee joined the project as Manager")
            .S("kind", "event").B("meaningful", true).Person("Alex Rivera", "p_alex", "Alex Rivera", ""), t0);

        // The hourly check: changes made outside GalsaTra.
        t0 = T(3, 7, 50);
        // A system row with an actor name and no person ref, so the totals key it by name and
        // type.
        Add(new E("ev:9001", t0, "code", "Changes made outside GalsaTra: 3 files")
            .S("kind", "event").B("meaningful", true).S("actor_type", "system").S("actor", "GalsaTra")
            .S("detail", "Found on the hosting during the hourly check.")
            .Files("public/robots.txt", "public/sitemap.xml", "wp-content/uploads/.htaccess").N("files_total", 3)
            .Raw("areas", "[\"hosting\"]"), t0);

        // Older finished sessions, two per day.
        string[] oldTitles = { "Faster product search with a trigram index", "Fix the VAT rounding on invoices",
            "Translate the checkout into Italian", "Cache the category pages for 10 minutes", "Remove the unused jQuery plugins",
            "Add the cookie banner text from legal", "Resize the product images on upload", "Log the failed logins",
            "Move the newsletter form to the footer", "Rename the shipping zones", "Add a health check for the queue",
            "Clean up the old coupons", "Rewrite the password reset email", "Fix the broken breadcrumbs on mobile",
            "Add structured data to product pages", "Retry failed emails", "Split the admin menu", "Update the privacy page",
            "Add a sitemap for the blog", "Speed up the order export", "Archive the 2024 orders" };
        string[] oldFiles = { "includes/search/index.php", "includes/invoices/vat.php", "languages/it_IT.po",
            "includes/cache/pages.php", "public/js/vendor.js", "templates/cookie-banner.php", "lib/media/upload.php",
            "includes/auth/login.php", "templates/footer.php", "includes/shipping/zones.php", "scripts/health.php",
            "includes/coupons/cleanup.php", "templates/emails/reset.php", "templates/breadcrumbs.php", "templates/product.php",
            "includes/mail/retry.php", "admin/menu.php", "templates/privacy.php", "includes/sitemap/blog.php",
            "admin/export/orders.php", "scripts/archive-orders.php" };
        // Twenty-one sessions, two per day from four days back. Ids count down from ses:7080.
        // Every third index from 1 goes to Sam Lee, every fourth from 3 is a planning row, and
        // every fifth from 4 has no agent.
        for (int k = 0; k < oldTitles.Length; k++)
        {
            // Pairs of indices share a day. For example, k=3 falls five days back.
            int day = 4 + k / 2;
            // Even indices start at 09:00, odd ones at 14:00.
            int hour = 9 + k % 2 * 5;
            string start = T(day, hour, 0);
            // The end minute is 35 plus k modulo PageSize. For k=3 that is 14:38, and for k=20 it
            // wraps back to 35.
            string end = T(day, hour, 35 + k % PageSize);
            bool alex = k % 3 != 1;
            // The row is stamped with its end time, so the feed orders sessions by when they
            // finished.
            Add(new E("ses:70" + (80 - k).ToString("00", CultureInfo.InvariantCulture), end,
                    k % 4 == 3 ? "planning" : "code", oldTitles[k])
                .S("kind", "session").B("meaningful", true)
                .Person(alex ? "Alex Rivera" : "Sam Lee", alex ? "p_alex" : "p_sam", alex ? "Alex Rivera" : "Samuel Lee",
                    k % 5 == 4 ? "" : alex ? "Claude Code" : "Cursor")
                .S("ts_start", start).S("ts_end", end)
                .S("detail", "RESULT: " + oldTitles[k] + ".\nThe change is in `" + oldFiles[k] + "`.")
                .Files(oldFiles[k]).N("files_total", 1)
                .Raw("areas", k % 2 == 0 ? "[\"shop\"]" : "[\"admin\"]")
                .Raw("session", "{\"id\":\"ses_old" + k.ToString("00", CultureInfo.InvariantCulture) + "\",\"status\":\"finished\"}"), end);
        }

        // Enough system noise that all-admin has to be scrolled to.
        for (int i = 0; i < 6; i++)
        {
            // One row per day from today back five days, at 08:01, 09:01 and so on. These rows are
            // the only ones that the "system" view keeps.
            var ts = T(i, 8 + i, 1);
            // Ids run from ev:8500 to ev:8505. Even rows are session starts with an empty detail;
            // odd rows are knowledge imports.
            Add(new E("ev:85" + i.ToString("00", CultureInfo.InvariantCulture), ts, "system",
                    i % 2 == 0 ? "Work session started" : "Knowledge imported")
                .S("kind", "event").B("meaningful", false).S("actor_type", "system").S("actor", "GalsaTra")
                .S("detail", i % 2 == 0 ? "" : "12 facts from the project memory."), ts);
        }
        // Extra rows are never part of this list; FeedJson appends them itself.
        return r;
    }

    /// <summary>The whole corpus as one feed page, in corpus order.</summary>
    internal static string AllItemsJson() =>
        Envelope(Entries().Select(e => e.Json).ToList(), false, "", "all", null);

    /// <summary>
    /// Builds one row in the corpus shape, stamped at the given time, with a session start twenty
    /// minutes earlier. The string can be appended to Extra so the next feed call shows it.
    /// </summary>
    internal static string NewSessionJson(string id, DateTime tsUtc, string title) =>
        new E(id, ActivityFeed.Iso(tsUtc), "code", title).S("kind", "session").B("meaningful", true)
            .Person("Sam Lee", "p_sam", "Samuel Lee", "Cursor")
            .S("ts_start", ActivityFeed.Iso(tsUtc.AddMinutes(-20))).S("ts_end", ActivityFeed.Iso(tsUtc))
            .S("detail", "RESULT: " + title + ".").Files("includes/live/new.php").N("files_total", 1).Json;

    // One feed row as raw JSON.
    private sealed class Entry { public string Json = ""; }

    /// <summary>A JSON object built field by field.</summary>
    private sealed class E
    {
        /// <summary>
        /// Fields are written in the order they are added, each as a finished key:value pair.
        /// </summary>
        private readonly List<string> _f = new();
        /// <summary>
        /// Every row starts with id, ts, type and title, in that order.
        /// </summary>
        public E(string id, string ts, string type, string title)
        { S("id", id); S("ts", ts); S("type", type); S("title", title); }
        /// <summary>
        /// Both the key and the value are escaped with Q.
        /// </summary>
        public E S(string k, string v) { _f.Add(Q(k) + ":" + Q(v)); return this; }
        /// <summary>
        /// Written with the invariant culture, so the number never gains group separators.
        /// </summary>
        public E N(string k, long v) { _f.Add(Q(k) + ":" + v.ToString(CultureInfo.InvariantCulture)); return this; }
        public E B(string k, bool v) { _f.Add(Q(k) + ":" + (v ? "true" : "false")); return this; }
        /// <summary>
        /// The value is inserted unescaped, so it must already be valid JSON.
        /// </summary>
        public E Raw(string k, string json) { _f.Add(Q(k) + ":" + json); return this; }
        /// <summary>
        /// Sets actor type, an actor id derived from the person ref, the display name, the person
        /// ref and the full name. The agent is written only when it is non-empty.
        /// </summary>
        public E Person(string label, string pref, string full, string agent)
        { S("actor_type", "user"); S("actor_id", "usr_" + pref); S("actor", label);
          S("person_ref", pref); S("full_name", full);
          if (!string.IsNullOrEmpty(agent)) S("agent", agent); return this; }
        /// <summary>
        /// Lists paths only; files_total is a separate field that the caller sets.
        /// </summary>
        public E Files(params string[] paths) { _f.Add(Q("files") + ":" + Arr(paths)); return this; }
        /// <summary>
        /// Built anew on every read, so reading it and adding more fields afterwards gives a longer
        /// object.
        /// </summary>
        public string Json => "{" + string.Join(",", _f) + "}";
    }
}
