/*
 * Builds fixed sample content for the plan screen. Plans returns the plan items, Rules and
 * ShopRules return the constraints, and Dismissed, Retired and Suggestions return the side lists.
 * The small factories V, P and R fill the repetitive fields. InWriteOrder sorts each constraint
 * list in place before it is returned. Every public method builds a new list of new objects on
 * each call, so callers can change what they get without affecting later calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>
///  Mock data for the plan screen: element ids `RDM-` / `ENV-` + compact
///  UTC timestamp + a 4-hex suffix, `short_code` = 6 uppercase
///  letters/digits, `order` = 1-based rank in the plan's natural order,
///  `votes` = `{count, voters[], you_voted, can_vote}`.
/// </summary>
internal static class SampleManifestData
{
    /// <summary>
    /// Fallback project that ManifestPages.Build uses when sample mode is on and the navigator
    /// gives no string project.
    /// </summary>
    public const string Project  = "www.example.com";
    /// <summary>
    /// Label of the sample user, used both as a proposer and as a voter. YouVoted is passed to V
    /// separately and is not derived from the voters, so several items list this label as a voter
    /// while YouVoted is false.
    /// </summary>
    public const string Me       = "Andrea";
    public const string ShopProject = "shop.example.org";

    private static PlanVotes V(int count, bool you, string last, params string[] voters)
    {
        // CanVote is always true here. Count is stored as given, not computed from the voters
        // list; every call shown passes a count equal to the number of voters.
        var v = new PlanVotes { Count = count, YouVoted = you, CanVote = true, LastModifiedUtc = last };
        // Each voter's Ref is "p-" plus the label in invariant lower case, so a label "Ab" gives
        // "p-ab" and equal labels give equal refs.
        foreach (var by in voters) v.Voters.Add(new PlanPerson { Label = by, Ref = "p-" + by.ToLowerInvariant() });
        return v;
    }

    /// <summary>
    /// ProposerType follows the proposer label: the tool's own label maps to its own type code, an
    /// empty label to an empty type, and anything else to "PERSON". Priority is fixed to "MEDIUM"
    /// for every item. Reason, Origin and OriginRef are left unset here; Plans adds them afterwards
    /// with with expressions, which create modified copies.
    /// </summary>
    private static PlanItem P(string id, string code, string status, string cat,
        string applies, string title, string obj, string who, string full, bool agent,
        string published, string updated, PlanVotes votes, int order)
        => new()
        {
            Id = id, ShortCode = code, Status = status, Category = cat, AppliesTo = applies,
            Title = title, Objective = obj,
            ProposerType     = who == "GalsaTra" ? "GALSATRA" : (who.Length == 0 ? "" : "PERSON"),
            ProposerLabel    = who, ProposerFullName = full, ProposerAgent = agent,
            PublishedUtc     = published, UpdatedUtc = updated,
            Votes = votes, Order = order, Priority = "MEDIUM",
        };

    /// <summary>
    ///  A project's plan: a handful of items, both plan places, active and closed, one of
    ///  them proposed by GalsaTra with an origin, and one with an empty `short_code`.
    /// </summary>
    public static List<PlanItem> Plans() => new()
    {
        P("RDM-U20261020093000-1A2B", "K7P2XY", "ACTIVE", "INFRASTRUCTURE", "BOTH",
          "Move sessions to the database",
          "Store the PHP sessions in MySQL instead of files, so that the two web nodes share them.",
          Me, "Andrea Rossi", false, "2026-10-20T09:30:00Z", "2026-11-09T10:30:00Z",
          V(3, true, "2026-11-09T10:30:00Z", Me, "Salvatore", "Giuseppe"), 1)
          with { Reason = "Customers are logged out when the load balancer switches node." },

        P("RDM-U20261028140000-3C4D", "M4QR8T", "BLOCKED", "INFRASTRUCTURE", "PRODUCTION",
          "Upgrade PHP to 8.3 on production",
          "Move the production server from PHP 8.1 to 8.3 after the staging run is green.",
          "Giuseppe", "Giuseppe Rossi", true,
          "2026-10-28T14:00:00Z", "2026-11-06T12:00:00Z",
          V(1, false, "2026-11-06T12:00:00Z", "Salvatore"), 2)
          with { Reason = "Waiting for the hosting provider to enable PHP 8.3 on the production plan." },

        P("RDM-U20261102110000-5E6F", "H9WZ3K", "ACTIVE", "SECURITY", "BOTH",
          "Add two-factor login for managers",
          "Managers sign in with a second factor (an authenticator app) before they can change orders or prices.",
          "Salvatore", "Salvatore Conti", false,
          "2026-11-02T11:00:00Z", "2026-11-04T16:20:00Z",
          V(2, false, "2026-11-04T16:20:00Z", Me, "Salvatore"), 3),

        P("RDM-U20261104090000-7A8B", "T6NV2D", "PLANNED", "PERFORMANCE", "PRODUCTION",
          "Speed up the product search",
          "Add a full-text index on the product names and descriptions: the search page now takes more than three seconds.",
          "GalsaTra", "", false,
          "2026-11-04T09:00:00Z", "2026-11-04T09:00:00Z",
          V(0, false, "2026-11-04T09:00:00Z"), 4)
          with { Origin = "AI_SUGGESTION", OriginRef = "SUG-20261103-01" },

        P("RDM-U20261012100000-9C0D", "", "IDEA", "REFACTORING", "",
          "Retire the old newsletter module",
          "The newsletter is now sent from the mailing service: the old module and its cron job can go.",
          "Salvatore", "Salvatore Conti", false,
          "2026-10-12T10:00:00Z", "2026-10-12T10:00:00Z",
          V(0, false, "2026-10-12T10:00:00Z"), 5),

        P("RDM-U20261105150000-1E2F", "B3JX7P", "ACTIVE", "BUG_FIX", "BOTH",
          "Fix VAT rounding on invoices",
          "Round the VAT per line and not on the total, as the accountant asked: some invoices are off by one cent.",
          Me, "Andrea Rossi", false,
          "2026-11-05T15:00:00Z", "2026-11-05T15:00:00Z",
          V(1, true, "2026-11-05T15:00:00Z", Me), 6),

        P("RDM-U20260915090000-3A4B", "W2CK9M", "COMPLETED", "PERFORMANCE", "BOTH",
          "Serve product images as WebP",
          "Convert the product images to WebP and keep the JPEG as a fallback for old browsers.",
          "Giuseppe", "Giuseppe Rossi", true,
          "2026-09-15T09:00:00Z", "2026-10-02T17:45:00Z",
          V(4, false, "2026-10-02T17:45:00Z", Me, "Salvatore", "Giuseppe", "Marta"), 7),

        P("RDM-U20260920120000-5C6D", "R8FT4H", "COMPLETED", "INFRASTRUCTURE", "PRODUCTION",
          "Move the DNS to the new provider",
          "Move the DNS zone of www.example.com and shop.example.org to the new provider with the same records.",
          Me, "Andrea Rossi", false,
          "2026-09-20T12:00:00Z", "2026-09-29T08:10:00Z",
          V(1, false, "2026-09-29T08:10:00Z", Me), 8),

        P("RDM-U20260901080000-7E8F", "D5LN6Q", "ABANDONED", "FEATURE", "STAGING",
          "Rewrite the cart in React",
          "A new cart page in React on staging, to compare it with the current one.",
          "Marta", "Marta Verdi", false,
          "2026-09-01T08:00:00Z", "2026-09-18T11:00:00Z",
          V(0, false, "2026-09-18T11:00:00Z"), 9),
    };

    /// <summary>One constraint.</summary>
    private static PlanItem R(string id, string code, string title, string text,
        string who, string full, bool agent, string updated)
        => new()
        {
            Id = id, ShortCode = code, Title = title, Description = text,
            ProposerType = "PERSON", ProposerLabel = who, ProposerFullName = full, ProposerAgent = agent,
            UpdatedUtc = updated, PublishedUtc = updated,
        };

    /// <summary>
    ///  Sorted by when it was written, oldest first.
    /// </summary>
    private static List<PlanItem> InWriteOrder(List<PlanItem> l)
    {
        // Joining UpdatedUtc and Id and comparing them ordinally orders by timestamp, because
        // every timestamp has the same fixed-width ISO 8601 form; the Id breaks ties. R sets
        // PublishedUtc equal to UpdatedUtc, so this is also publication order. In Rules, the third
        // constraint written moves ahead of the second because its timestamp is earlier.
        l.Sort((a, b) => string.CompareOrdinal(a.UpdatedUtc + a.Id, b.UpdatedUtc + b.Id));
        // The list is sorted in place and the same list is returned, so Rules and ShopRules can
        // build, sort and return it in one expression.
        return l;
    }

    /// <summary>
    ///  A project's constraints: a handful, both places (staging and
    ///  production), in write order.
    /// </summary>
    public static List<PlanItem> Rules() => InWriteOrder(new()
    {
        R("ENV-U20261016090000-1A2B", "S4KD8W", "Use the staging database only",
          "On staging, connect only to the staging_example database.\nNever copy customer data from production to staging.",
          Me, "Andrea Rossi", false, "2026-10-16T09:00:00Z"),
        R("ENV-U20261018103000-3C4D", "N7PX2R", "Payments in test mode",
          "The payment module on staging stays in the provider's test mode: test keys only.",
          "Salvatore", "Salvatore Conti", false, "2026-10-18T10:30:00Z"),
        R("ENV-U20261016091500-5E6F", "Q3HM9T", "Never change the payment module by hand",
          "The payment module is updated only from its release package.\nAny change to its files goes through staging first and needs the owner's go-ahead.",
          Me, "Andrea Rossi", false, "2026-10-16T09:15:00Z"),
        R("ENV-U20261020140000-7A8B", "J8VB5C", "No deploys on Friday afternoon",
          "Do not deploy to production after 14:00 on Fridays, nor on the day before a public holiday.",
          "Giuseppe", "Giuseppe Rossi", true, "2026-10-20T14:00:00Z"),
        R("ENV-U20261103081000-9C0D", "", "Keep a backup before every database change",
          "Before an ALTER, a migration or a bulk UPDATE, take a dump of the tables it touches and keep it for 30 days.",
          "Marta", "Marta Verdi", false, "2026-11-03T08:10:00Z"),
    });

    /// <summary>
    ///  The constraints of the second demo project, the shop: six with
    ///  codes, then older ones without, in write order.
    /// </summary>
    public static List<PlanItem> ShopRules()
    {
        // The six coded constraints come first in the literal, but the final sort decides the
        // order callers see.
        var l = new List<PlanItem>
        {
            R("ENV-U20261002080000-0A01", "C4XM7Q", "Never change prices by hand in the database",
              "Prices change only from the shop's back office, so that the price history and the cache stay right.",
              Me, "Andrea Rossi", false, "2026-10-02T08:00:00Z"),
            R("ENV-U20261003090000-0A02", "F7KP2W", "Payments only through the provider's hosted page",
              "Card data never passes through our server: keep the redirect to the provider's page.",
              "Salvatore", "Salvatore Conti", false, "2026-10-03T09:00:00Z"),
            R("ENV-U20261005101500-0A03", "H2RT9N", "Deploy from the release branch only",
              "Production gets only what was merged into the release branch and tested on staging.",
              "Giuseppe", "Giuseppe Rossi", true, "2026-10-05T10:15:00Z"),
            R("ENV-U20261008143000-0A04", "K9VD3B", "Keep the order e-mails in the customer's language",
              "The order confirmation follows the language of the shop the customer used: never a fixed language.",
              "Marta", "Marta Verdi", false, "2026-10-08T14:30:00Z"),
            R("ENV-U20261012113000-0A05", "M6QW8Z", "Back up the orders table every night",
              "A dump of the orders table runs at 02:00 and is kept for 30 days.",
              Me, "Andrea Rossi", false, "2026-10-12T11:30:00Z"),
            R("ENV-U20261015160000-0A06", "P3NB6Y", "No new plugins without the owner",
              "A new plugin or module goes on production only after the owner has seen it on staging.",
              "Salvatore", "Salvatore Conti", false, "2026-10-15T16:00:00Z"),
        };
        // Filler, shop-flavoured, no codes (older entries).
        var more = new[]
        {
            ("Use the staging database only", "Staging connects only to the staging_shop database."),
            ("Payments in test mode", "The payment provider stays in test mode on staging."),
            ("No real customer e-mails", "Every e-mail from staging goes to the test mailbox."),
            ("Anonymise imported orders", "Orders copied to staging have names, addresses and phones replaced."),
            ("Keep the robots.txt that blocks everything", "Search engines must never index staging."),
            ("Password-protect the whole site", "Staging stays behind the basic authentication of the hosting."),
            ("Reset the data every Monday", "On Monday at 06:00 staging gets a fresh anonymised copy."),
            ("Test the checkout after every deploy", "Run the checkout test with the test card before saying a deploy is done."),
            ("Same PHP version as production", "Staging runs the PHP version production will run next."),
            ("Log everything at debug level", "Staging keeps debug logs for seven days."),
            ("No scheduled newsletters", "The newsletter cron job is off on staging."),
            ("Feature flags off by default", "A new feature starts switched off on staging too."),
            ("Clear the cache after a deploy", "Run the cache purge after every deploy to staging."),
        };
        // Adds thirteen filler constraints, one per entry in more, with index i running from 0 to
        // 12.
        for (int i = 0; i < more.Length; i++)
        {
            // Two-digit day text from "01" to "13", formatted with the invariant culture so the
            // digits never depend on the user's locale.
            string d = (i + 1).ToString("00", CultureInfo.InvariantCulture);
            // d appears in both the id suffix and the timestamp, so every filler id is distinct
            // and the fillers fall on consecutive days at 09:00. Even indexes use the Me label as
            // a non-agent proposer and odd indexes the other proposer marked as agent. All fillers
            // have an empty short code.
            l.Add(R($"ENV-U202610{d}090000-0B{d}", "", more[i].Item1, more[i].Item2,
                i % 2 == 0 ? Me : "Giuseppe",
                i % 2 == 0 ? "Andrea Rossi" : "Giuseppe Rossi",
                i % 2 != 0, $"2026-10-{d}T09:00:00Z"));
        }
        // After sorting, the fillers interleave with the coded entries by timestamp instead of
        // following them. The first filler sorts before every coded rule. The second shares its
        // day with the first coded rule but is at 09:00 instead of 08:00, so it lands right after
        // that rule. When timestamps tie, as the second coded rule and the third filler do, the id
        // decides and the 0A suffix sorts before 0B.
        return InWriteOrder(l);
    }

    /// <summary>
    ///  Suggestions the user has dismissed.
    /// </summary>
    public static List<DismissedSuggestion> Dismissed() => new()
    {
        new DismissedSuggestion
        {
            // The only dismissed suggestion. Its id uses the same SUG- prefix as the suggestions,
            // and RemovesUtc is set thirty days after DismissedUtc.
            Id = "SUG-3f9a1c2e", Section = "planning",
            Title = "Remove the old FTP accounts of the agency",
            KindLabel = "Left to do in a work session",
            Reason = "Already done",
            DismissedUtc = "2026-11-03T11:20:00Z", ByLabel = "Salvatore",
            RemovesUtc = "2026-12-03T11:20:00Z",
        },
    };

    /// <summary>
    ///  Retired rules: one removed by a person, and two removed by the
    ///  rules reset, one of them without a short code.
    /// </summary>
    public static List<RetiredRule> Retired() => new()
    {
        new RetiredRule
        {
            // The person-removed entry carries a short code and leaves RulesReset at its default.
            // The two reset entries set RulesReset, name the tool as remover, and share one
            // removal time and reason. They differ in Was, "fact" versus "rule", and the fact
            // entry has no ShortCode assigned at all. Each entry has its own JournalId.
            Id = "ENV-U20261020100000-7C1D", ShortCode = "W3K8RT",
            Title = "Deploy only from the release branch",
            Text = "Every deploy starts from the release branch, never from a feature branch.",
            Was = "rule",
            RemovedUtc = "2026-11-02T08:00:00Z", RemovedByType = "PERSON",
            RemovedByLabel = "Giuseppe",
            Why = "We deploy with the pipeline now: it builds from main.",
            JournalId = "AMD-41",
        },
        new RetiredRule
        {
            // The reset kind: no short_code.
            Id = "ENV-OLD-PHP", Title = "PHP runtime", Text = "PHP 8.4.8",
            Was = "fact",
            RemovedUtc = "2026-10-16T16:33:33Z", RemovedByType = "GALSATRA",
            RemovedByLabel = "GalsaTra",
            Why = "Rules reset (13.2.49.74, LE 16/10/2026)",
            RulesReset = true,
            JournalId = "AMD-12",
        },
        new RetiredRule
        {
            Id = "ENV-U20261012090000-2B4F", ShortCode = "H6N9QX",
            Title = "Staging may be reset at any time",
            Text = "Do not keep data on staging: it can be rebuilt from production.",
            Was = "rule",
            RemovedUtc = "2026-10-16T16:33:33Z", RemovedByType = "GALSATRA",
            RemovedByLabel = "GalsaTra",
            Why = "Rules reset (13.2.49.74, LE 16/10/2026)",
            RulesReset = true,
            JournalId = "AMD-11",
        },
    };

    /// <summary>
    ///  Proposals for one project that are not in the plan yet, kept apart
    ///  from it.
    /// </summary>
    public static List<PlanSuggestion> Suggestions() => new()
    {
        new PlanSuggestion
        {
            // Evidence, Areas and Refinements use collection initializers, which call Add on the
            // collections the object already holds. Proposal is a dictionary with the keys title,
            // objective, category and applies_to, whose category and applies_to values are
            // upper-case codes like those passed to P. The second suggestion sets no Benefit,
            // Evidence or Areas, so those keep their defaults.
            Id = "SUG-20261108-01", Section = "planning",
            Label = "INFERRED", Relevance = "high",
            Title = "Add a health check for the two web nodes",
            Reason = "The load balancer switched node 14 times last week; a health check would take a broken node out before customers notice.",
            Benefit = "Fewer lost sessions and failed checkouts.",
            ProposerLabel = "GalsaTra", ProposerType = "GALSATRA", SuggestedUtc = "2026-11-08T07:00:00Z",
            Evidence = { new SuggestionEvidence { Ref = "timeline", Text = "14 node switches between 1 and 7 Nov 2026" } },
            Areas = { "infrastructure" },
            Proposal = new() { { "title", "Add a health check for the two web nodes" }, { "objective", "The load balancer checks /health on each node every 10 seconds and stops sending traffic to a node that fails." }, { "category", "INFRASTRUCTURE" }, { "applies_to", "PRODUCTION" } },
        },
        new PlanSuggestion
        {
            Id = "SUG-20261109-02", Section = "planning",
            Label = "SUGGESTED", Relevance = "medium",
            Title = "Follow up: document the invoice rounding rule",
            Reason = "The VAT rounding fix changes how invoices are computed: the rule should be written where agents read it.",
            ProposerLabel = "Giuseppe", ProposerType = "PERSON", SuggestedUtc = "2026-11-09T16:53:00Z",
            Refinements = { "Refined by Giuseppe (agent): link it to the accountant's email of 4 Nov." },
            Proposal = new() { { "title", "Document the invoice rounding rule" }, { "objective", "Write down that VAT is rounded per line, with an example invoice." }, { "category", "DOCUMENTATION" }, { "applies_to", "BOTH" } },
        },
    };
}
