/*
 * Serves sample plans, rules, suggestions and removed-rule history from in-memory lists that are
 * seeded once, so the page can run without a server. Every read hands back copies or fresh result
 * objects under one lock. Every accepted write changes the lists and bumps a shared revision, so a
 * later list call on the same instance shows earlier writes. Each request is appended to Bodies.
 * One-shot vote and dismissed-write results, a gate on dismissed loads and list counters let page
 * tests force conflicts, stalls and races. The Mode property is read on every call and decides
 * whether a call stalls, fails or answers normally.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

// An in-memory stand-in for the manifest service, used by the preview and the page tests.
internal sealed class SampleManifestService : IManifestService
{
    // One lock protects the fixtures shared by preview operations and tests.
    private readonly object _lock = new();
    private readonly List<PlanItem> _plans;
    private readonly List<PlanItem> _rules;
    private readonly List<PlanItem> _shopRules;
    private readonly List<PlanSuggestion> _sugs;
    private readonly List<DismissedSuggestion> _dismissedList;
    /// <summary>
    /// Holds each suggestion dismissed through this instance, keyed by id, so RestoreDismissedAsync
    /// can put the same object back; ordinal keys keep ids that differ only in case apart.
    /// </summary>
    private readonly Dictionary<string, PlanSuggestion> _dismissedSugs =
        new(StringComparer.Ordinal);
    private readonly List<RetiredRule> _retired;
    /// <summary>
    /// Handed out in rotation by NextCode as short codes for added items.
    /// </summary>
    private static readonly string[] Codes = { "Z4Q8NB", "Y6H2KV", "X3M9PW", "V7R5TC" };
    private int _seq;
    /// <summary>
    /// Starts at a fixed nonzero value and grows by one per accepted write; ListAsync reports it as
    /// both Revision and SectionRevision.
    /// </summary>
    private int _revision = 41;

    // Recording of what the page sent, for tests.
    public readonly List<string> Bodies = new();

    // --- Seams for the page tests.

    // The result the next vote returns instead of applying the vote, for the
    // conflict tests ("this plan changed while you were
    // reading it"): it is handed over once and then the sample goes back to being
    // a real service again.
    public PlanVoteResult NextVote;

    // A gate the preview dismissed-list load waits on before the service
    // call, so the tests can move the selector while one list load is in flight. Null
    // means "never stall", which is the normal preview behaviour.
    public System.Threading.Tasks.TaskCompletionSource<bool> DismissedGate;

    // The result the next dismissed write returns instead of acting.
    public DismissedWrite NextDismissedWrite;

    // How many dismissed lists the preview has served, for tests.
    public int DismissedLists { get; private set; }
    /// <summary>
    /// Counts dismissed entries deleted outright across all sections; DismissedAsync reports it,
    /// and nothing here lowers it.
    /// </summary>
    private int _deletedCount;

    /// <summary>
    /// Dismissed entries still listed, across every section, so a per-section answer still carries
    /// the overall count.
    /// </summary>
    private int _dismissed => _dismissedList.Count;

    public SampleManifestService() : this(SampleManifestMode.Full)
    {
    }

    /// <summary>
    /// Only Empty starts with empty fixtures. SignedOut, Loading and Error load the full sample
    /// data. Changing Mode later does not reseed the lists.
    /// </summary>
    public SampleManifestService(SampleManifestMode mode)
    {
        Mode = mode;
        bool empty = mode == SampleManifestMode.Empty;
        _plans = empty ? new List<PlanItem>() : SampleManifestData.Plans();
        _rules = empty ? new List<PlanItem>() : SampleManifestData.Rules();
        _shopRules = empty ? new List<PlanItem>() : SampleManifestData.ShopRules();
        _sugs = empty ? new List<PlanSuggestion>() : SampleManifestData.Suggestions();
        _dismissedList = empty ? new List<DismissedSuggestion>() : SampleManifestData.Dismissed();
        _retired = empty ? new List<RetiredRule>() : SampleManifestData.Retired();
    }

    /// <summary>
    /// Only the shop project, matched without regard to case, has its own rule list. Every other
    /// name, null included, shares _rules. The ReferenceEquals checks below rely on this to tell
    /// program rules from shop rules.
    /// </summary>
    private List<PlanItem> RulesOf(string project) =>
        string.Equals(project, "shop.example.org", StringComparison.OrdinalIgnoreCase)
            ? _shopRules
            : _rules;

    public SampleManifestMode Mode { get; set; }
    public bool SignedIn => Mode != SampleManifestMode.SignedOut;

    /// <summary>
    /// Clones every item in the same order, so a caller editing the result cannot change the
    /// fixture.
    /// </summary>
    private static List<PlanItem> Copy(List<PlanItem> l)
    {
        List<PlanItem> o = new();
        foreach (PlanItem it in l) o.Add(it.Clone());
        return o;
    }

    public Task<PlanListResult> ListAsync(string project, PlanKind kind)
    {
        // Returns a task that is never completed, so the page stays in its loading state. It is
        // checked outside the lock because no fixture is read.
        if (Mode == SampleManifestMode.Loading)
            return new TaskCompletionSource<PlanListResult>().Task; // never completes
        if (Mode == SampleManifestMode.Error)
            return Task.FromResult(new PlanListResult
            {
                Error = "GalsaTra could not reach the server. Check the connection and try again.",
            });
        lock (_lock)
        {
            PlanListResult r = new()
            {
                Ok = true, Exists = true, Revision = _revision, SectionRevision = _revision,
                Items = Copy(kind == PlanKind.Plan ? _plans : RulesOf(project)),
            };
            // The shop never has retired rules, so its list carries no count either.
            if (kind != PlanKind.Plan && ReferenceEquals(RulesOf(project), _rules))
                r.RetiredTotal = _retired.Count;
            // Rules keep fixture order, and only plans are sorted.
            if (kind == PlanKind.Plan)
            {
                // Plans come back in state order, then in the user's own order, then by id.
                // The page no longer re-sorts, so the sample must keep that contract.
                List<PlanItem> sorted = new(r.Items);
                sorted.Sort((a, b) =>
                {
                    // The rank is the status's position in ManifestProtocol.PlanStates. An unknown
                    // or null status gets 99, so such a plan sorts after every known state. Two
                    // such plans then fall back to Order and then Id.
                    int r0 = Array.IndexOf(ManifestProtocol.PlanStates, a.Status);
                    int r1 = Array.IndexOf(ManifestProtocol.PlanStates, b.Status);
                    if (r0 < 0) r0 = 99;
                    if (r1 < 0) r1 = 99;
                    if (r0 != r1) return r0.CompareTo(r1);
                    if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
                    // The ordinal id comparison makes ties deterministic, so two loads of the same
                    // data list in the same order.
                    return string.CompareOrdinal(a.Id, b.Id);
                });
                r.Items = sorted;
            }
            return Task.FromResult(r);
        }
    }

    /// <summary>
    /// Parses the JSON body. A target of "planning" selects plans, and any other target selects the
    /// rules of the body's project. Add always appends. Update and retire need an existing item_id,
    /// or the answer is a 404-style error. Any other op on an existing item changes nothing but
    /// still bumps the revision and answers Ok.
    /// </summary>
    public Task<PlanWriteResult> WriteAsync(string body)
    {
        lock (_lock)
        {
            // Recorded before parsing, so even an unparseable body shows up in Bodies.
            Bodies.Add(body);
            Dictionary<string, object> p = ManifestJson.ParseObject(body);
            // An unparseable body leaves the revision untouched.
            if (p == null)
                return Task.FromResult(new PlanWriteResult
                {
                    Error = "The server refused the request (HTTP 400).",
                });
            string target = ManifestJson.Str(p, "target");
            string op = ManifestJson.Str(p, "op");
            string id = ManifestJson.Str(p, "item_id");
            List<PlanItem> o = target == "planning"
                ? _plans
                : RulesOf(ManifestJson.Str(p, "project"));
            Dictionary<string, object> f = ManifestJson.Obj(p, "fields");
            // The lookup runs before the op is checked. For add its result is replaced, so add
            // does not look for an existing id.
            PlanItem? it = o.Find(x => x.Id == id);
            if (op == "add")
            {
                // A new item gets the next rotating short code, a fixed proposer and fixed
                // timestamps. Only planning items start ACTIVE and can be voted on.
                it = new PlanItem
                {
                    Id = id, ShortCode = NextCode(),
                    Status = target == "planning" ? "ACTIVE" : "",
                    ProposerType = "PERSON", ProposerLabel = "Dana", ProposerFullName = "Dana Whitfield",
                    PublishedUtc = "2026-11-11T09:00:00Z", UpdatedUtc = "2026-11-11T09:00:00Z",
                };
                if (target == "planning")
                    it.Votes = new PlanVotes { CanVote = true, LastModifiedUtc = "2026-11-11T09:00:00Z" };
                // Fields are applied after the defaults, so the body can override Status and the
                // other preset values.
                Apply(it, f, target);
                o.Add(it);
            }
            else if (it == null)
            {
                return Task.FromResult(new PlanWriteResult
                {
                    Code = "ERR_NO_ITEM", Error = "The server refused the request (HTTP 404, ERR_NO_ITEM).",
                });
            }
            else if (op == "update")
            {
                // Only the fields present in the body change; absent keys keep their values.
                Apply(it, f, target);
                it.UpdatedUtc = "2026-11-11T09:00:00Z";
                // An edit restarts the votes' clock.
                if (it.Votes != null) it.Votes.LastModifiedUtc = it.UpdatedUtc;
            }
            else if (op == "retire")
            {
                // Retiring removes the item from whichever list holds it. Only program rules go
                // into _retired, at the front so the newest comes first, with the body's "reason"
                // as Why. Plans and shop rules leave no trace.
                o.Remove(it);
                // A removed requirement becomes a history entry; a plan simply retires.
                if (target != "planning"
                    && ReferenceEquals(o, _rules))
                {
                    _retired.Insert(0, new RetiredRule
                    {
                        Id = it.Id, ShortCode = it.ShortCode, Title = it.Title, Text = it.Description,
                        Was = "rule", RemovedUtc = "2026-11-11T09:00:00Z", RemovedByType = "PERSON",
                        RemovedByLabel = "Dana", Why = ManifestJson.Str(p, "reason"),
                    });
                }
            }
            // Every accepted write bumps the shared revision, and the next ListAsync reports the
            // new value.
            _revision++;
            return Task.FromResult(new PlanWriteResult { Ok = true, Revision = _revision });
        }
    }

    /// <summary>
    /// Cycles through Codes by remainder. With four codes, the fifth call returns the same code as
    /// the first.
    /// </summary>
    private string NextCode() => Codes[_seq++ % Codes.Length];

    /// <summary>
    /// A null fields object leaves the item as it is, and unknown keys are ignored.
    /// </summary>
    private static void Apply(PlanItem it, Dictionary<string, object> f, string target)
    {
        if (f == null) return;
        foreach (KeyValuePair<string, object> kv in f)
        {
            // A non-string value, including a number or a bool, becomes the empty string.
            string v = kv.Value as string ?? "";
            switch (kv.Key)
            {
                case "title": it.Title = v; break;
                case "category": it.Category = v; break;
                case "applies_to": it.AppliesTo = v; break;
                case "objective": it.Objective = v; break;
                case "reason": it.Reason = v; break;
                case "description": it.Description = v; break;
                case "status": it.Status = v; break;
                case "origin": it.Origin = v; break;
                case "origin_ref": it.OriginRef = v; break;
                case "scope": it.Scope = v; break;
                // Both "text" and "description" set Description, so when both are sent, whichever
                // comes later in the dictionary wins.
                case "text": it.Description = v; break; // another name for the wording
            }
        }
    }

    // --- Voting.

    public Task<PlanVoteResult> VoteAsync(string body)
    {
        lock (_lock)
        {
            Bodies.Add(body);
            // The one-shot override is returned before the body is parsed, but the body is still
            // recorded first.
            if (NextVote != null)
            {
                PlanVoteResult r = NextVote;
                NextVote = null;
                return Task.FromResult(r);
            }
            Dictionary<string, object> p = ManifestJson.ParseObject(body);
            string id = ManifestJson.Str(p, "item_id");
            bool vote = ManifestJson.Bool(p, "vote");
            PlanItem it = _plans.Find(x => x.Id == id);
            // An unknown id, a plan without votes and a plan no longer in progress all get the
            // same 409 conflict.
            if (it == null || it.Votes == null || !ManifestText.PlanInProgress(it.Status))
                return Task.FromResult(new PlanVoteResult
                {
                    Http = 409, Conflict = true, Code = "ERR_PLAN_COMPLETED",
                    Error = "This plan changed while you were reading it: the page now shows it as it is.",
                });
            PlanVotes v = it.Votes;
            // Voting is idempotent. Repeating the same vote changes neither Count nor Voters, and
            // only the timestamp moves.
            if (vote && !v.YouVoted)
            {
                v.YouVoted = true;
                v.Count++;
                v.Voters.Insert(0, new PlanPerson { Label = "Dana", Ref = "p-dana" });
            }
            else if (!vote && v.YouVoted)
            {
                v.YouVoted = false;
                // Math.Max keeps the count from going below zero if the fixture count was already
                // zero.
                v.Count = Math.Max(0, v.Count - 1);
                v.Voters.RemoveAll(x => x.Label == "Dana");
            }
            v.LastModifiedUtc = "2026-11-11T09:00:00Z";
            // Hands back a clone, so the caller cannot change the fixture's votes.
            return Task.FromResult(new PlanVoteResult { Ok = true, Http = 200, Votes = v.Clone() });
        }
    }

    // --- Duplicate / overlap check.

    public Task<PlanCheckResult> CheckAsync(string project, PlanKind kind, string text, string excludeId, string scope)
    {
        // Only a new plan, with no excludeId, whose text contains "session" in any case is
        // reported as a duplicate. Rules, edits and every other text are "new", and project and
        // scope are ignored.
        if (kind == PlanKind.Plan && string.IsNullOrEmpty(excludeId)
            && (text ?? "").IndexOf("session", StringComparison.OrdinalIgnoreCase) >= 0)
            return Task.FromResult(new PlanCheckResult
            {
                Ok = true, Verdict = "duplicate",
                Explanation = "Both plans move the PHP sessions to the database.",
                Related = { new PlanRelated { Id = "RDM-U20261020093000-1A2B", Relation = "duplicate", Text = "Move sessions to the database", Reason = "same goal" } },
            });
        return Task.FromResult(new PlanCheckResult { Ok = true, Verdict = "new" });
    }

    // --- Suggestions.

    public Task<SuggestionList> SuggestionsAsync(string project, string section, bool refresh)
    {
        // Only Error fails here. Loading and SignedOut answer normally.
        if (Mode == SampleManifestMode.Error)
            return Task.FromResult(new SuggestionList { Error = "GalsaTra could not reach the server. Check the connection and try again." });
        lock (_lock)
        {
            SuggestionList r = new()
            {
                Ok = true, AiConfigured = true, AiGeneratedUtc = "2026-11-10T07:00:00Z",
                DismissedCount = _dismissed,
            };
            // Only the planning section has suggestions. Other sections get an empty list that
            // still carries the overall dismissed count.
            if (section == "planning") r.Items.AddRange(_sugs);
            return Task.FromResult(r);
        }
    }

    /// <summary>
    /// An unknown id changes nothing but is still recorded. Either way the answer is a fresh
    /// suggestion list.
    /// </summary>
    public Task<SuggestionList> DismissSuggestionAsync(string project, string section, string id, string reason)
    {
        lock (_lock)
        {
            Bodies.Add("dismiss:" + id + ":" + reason);
            PlanSuggestion s = _sugs.Find(x => x.Id == id);
            if (s != null)
            {
                _sugs.Remove(s);
                _dismissedSugs[s.Id] = s; // what restoring will want to re-draw
                // The kind the list shows, or the display word for the suggestion's label.
                string kindLabel = !string.IsNullOrEmpty(s.KindLabel)
                    ? s.KindLabel
                    : s.Label == "DETECTED"
                        ? "Detected"
                        : s.Label == "INFERRED"
                            ? "Inferred"
                            : "Suggested";
                // Inserted at the front, so the newest dismissal lists first. The kind label is
                // frozen at dismissal time.
                _dismissedList.Insert(0, new DismissedSuggestion
                {
                    Id = s.Id, Section = section, Title = s.Title, KindLabel = kindLabel,
                    Reason = reason ?? "", DismissedUtc = "2026-11-11T09:00:00Z",
                    ByLabel = "Dana", RemovesUtc = "2026-12-11T09:00:00Z",
                });
            }
        }
        // Called after the lock is released. The answer is what a plain reload would give,
        // including the Error-mode failure.
        return SuggestionsAsync(project, section, false);
    }

    /// <summary>
    /// The counter and recording run before the gate, so a test sees the request as soon as it
    /// starts, even while it is stalled.
    /// </summary>
    public async Task<DismissedList> DismissedAsync(string project, string section)
    {
        lock (_lock)
        {
            DismissedLists++; // counted so a test can tell how many lists were loaded
            Bodies.Add("dismissed:list:" + section);
        }
        // The gate is read once into a local, so replacing DismissedGate mid-call does not affect
        // this call. It is awaited outside the lock, so other calls proceed while this one waits.
        TaskCompletionSource<bool> gate = DismissedGate;
        if (gate != null) await gate.Task;
        if (Mode == SampleManifestMode.Error)
            return new DismissedList
            {
                Error = "GalsaTra could not reach the server. Check the connection and try again.", Code = "transport",
            };
        lock (_lock)
        {
            // Rows are copied field by field and filtered by section. DeletedCount covers every
            // section.
            DismissedList r = new() { Ok = true, HttpStatus = 200, DeletedCount = _deletedCount };
            foreach (DismissedSuggestion d in _dismissedList)
                if (d.Section == section)
                    r.Items.Add(new DismissedSuggestion
                    {
                        Id = d.Id, Section = d.Section, Title = d.Title, KindLabel = d.KindLabel,
                        Reason = d.Reason, DismissedUtc = d.DismissedUtc, ByLabel = d.ByLabel,
                        RemovesUtc = d.RemovesUtc,
                    });
            return r;
        }
    }

    public Task<DismissedWrite> RestoreDismissedAsync(string project, string section, string id)
    {
        lock (_lock)
        {
            Bodies.Add("dismissed:restore:" + id);
            // The one-shot override is returned before any lookup, and the id is still recorded.
            if (NextDismissedWrite != null)
            {
                DismissedWrite r = NextDismissedWrite;
                NextDismissedWrite = null;
                return Task.FromResult(r);
            }
            int i = _dismissedList.FindIndex(d => d.Id == id);
            // An id that is not listed answers Ok with status 404 and ERR_NO_SUGGESTION, and the
            // lists stay unchanged.
            if (i < 0)
                return Task.FromResult(new DismissedWrite
                {
                    Ok = true, Code = "ERR_NO_SUGGESTION",
                    HttpStatus = 404,
                });
            _dismissedList.RemoveAt(i);
            // Visible is true only for a suggestion dismissed through this instance. Entries
            // seeded from fixture data have no stored suggestion, so they leave the list without
            // reappearing among the suggestions.
            bool visible = _dismissedSugs.TryGetValue(id, out PlanSuggestion s);
            if (visible)
            {
                _dismissedSugs.Remove(id);
                // Appended at the end, not at its old position.
                _sugs.Add(s);
            }
            return Task.FromResult(new DismissedWrite
            {
                Ok = true, HttpStatus = 200, Visible = visible, DismissedCount = _dismissed,
            });
        }
    }

    public Task<DismissedWrite> DeleteDismissedAsync(string project, string section, string id)
    {
        lock (_lock)
        {
            Bodies.Add("dismissed:delete:" + id);
            if (NextDismissedWrite != null)
            {
                DismissedWrite r = NextDismissedWrite;
                NextDismissedWrite = null;
                return Task.FromResult(r);
            }
            int i = _dismissedList.FindIndex(d => d.Id == id);
            if (i < 0)
                return Task.FromResult(new DismissedWrite
                {
                    Ok = true, Code = "ERR_NO_SUGGESTION",
                    HttpStatus = 404,
                });
            _dismissedList.RemoveAt(i);
            // Dropping the stored suggestion too means a deleted entry can never be restored.
            _dismissedSugs.Remove(id);
            _deletedCount++;
            return Task.FromResult(new DismissedWrite
            {
                Ok = true, HttpStatus = 200, DismissedCount = _dismissed,
            });
        }
    }

    /// <summary>
    /// Removes every suggestion with that id. An unknown id is a no-op, and createdItemId is only
    /// recorded.
    /// </summary>
    public Task AcceptSuggestionAsync(string project, string section, string id, string createdItemId)
    {
        lock (_lock)
        {
            Bodies.Add("accept:" + id + ":" + createdItemId);
            _sugs.RemoveAll(s => s.Id == id);
        }
        return Task.CompletedTask;
    }

    // --- Removed rules.
    //
    // How many removed-rule lists the preview has served, for tests.
    public int RetiredLists { get; private set; }

    // Copies every row so a caller cannot change the fixture through the result.
    public Task<RetiredRulesList> RetiredRulesAsync(string project)
    {
        lock (_lock)
        {
            // Counted and recorded before the Error check, so failed loads count too.
            RetiredLists++;
            Bodies.Add("retired:list");
        }
        if (Mode == SampleManifestMode.Error)
            return Task.FromResult(new RetiredRulesList
            {
                Error = "GalsaTra could not reach the server. Check the connection and try again.",
            });
        lock (_lock)
        {
            RetiredRulesList r = new() { Ok = true };
            // The program's removed requirements are the only ones there are, and the shop never has any.
            if (ReferenceEquals(RulesOf(project), _rules))
                foreach (RetiredRule x in _retired)
                    r.Items.Add(new RetiredRule
                    {
                        Id = x.Id, ShortCode = x.ShortCode, Title = x.Title, Text = x.Text,
                        Was = x.Was, RemovedUtc = x.RemovedUtc, RemovedByType = x.RemovedByType,
                        RemovedByLabel = x.RemovedByLabel, Why = x.Why,
                        RulesReset = x.RulesReset, JournalId = x.JournalId,
                    });
            // Total is the number of rows returned, so the shop project answers 0.
            r.Total = r.Items.Count;
            // Counts the project's current rules, so it drops as rules are retired.
            r.RulesInForce = RulesOf(project).Count;
            // ResetRemoved counts rows flagged RulesReset. ResetUtc ends up as the removal time of
            // the last flagged row in list order.
            foreach (RetiredRule x in r.Items)
                if (x.RulesReset)
                {
                    r.ResetRemoved++;
                    r.ResetUtc = x.RemovedUtc;
                }
            return Task.FromResult(r);
        }
    }
}
