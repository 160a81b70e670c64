/*
 * Builds the JSON request bodies for the plan and rule endpoints and turns their envelope answers
 * into result objects, error texts and item lists. Reads go through ListBody and ParseList, or
 * RetiredBody and ParseRetired. Writes build an amend body that carries the program revision the
 * caller passes, and ParseWrite reads the answer. Votes, the duplicate check and suggestions each
 * have their own body builder and parser. Ok and WsData decide success and produce the error text
 * shown to the user, and the remaining helpers validate input, filter and order parsed items,
 * format them for copying, and build signatures that tell the view when to redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>Builds the request bodies of the program.php envelope protocol and reads its answers.</summary>
    internal static class ManifestProtocol
    {
        public const string ProgramPath = "/coord/program.php";
        public const string CheckPath = "/coord/rule-check.php";
        public const string SuggestPath = "/coord/suggest.php";
        public const string TargetId = "ROADMAP-TARGET";
        /// <summary>
        /// Both caps are measured in UTF-8 bytes by ValidateRule and ValidatePlan, so a title of
        /// 150 two-byte letters counts as 300 and is refused, although the message speaks of
        /// characters.
        /// </summary>
        public const int RuleTitleMax = 200;
        public const int RuleTextMax = 8000;
        /// <summary>
        /// These marks open a paragraph in the combined description: ComposeDescription writes
        /// them, and SplitDescription matches them case-insensitively at the start of a paragraph.
        /// </summary>
        public const string WhyMark = "Why:";
        public const string NotesMark = "Notes:";
        public const string RuleHint = "What agents must always do, or never do, here. "
            + "Rules need no approval: they apply from the moment you save them.";
        public const string TransportError = "GalsaTra could not reach the server. Check the connection and try again.";
        public const string VoteChangedText = "This plan changed while you were reading it: the page now shows it as it is.";
        public const string VoteForbiddenText = "You can read this plan, but you cannot vote on it here.";
        /// <summary>
        /// RetiredBody sends this as its limit, and ParseRetired sets More whenever the answer
        /// still carries a next_offset.
        /// </summary>
        public const int RetiredLimit = 500;
        /// <summary>
        /// The position in this array is the first sort key for plans in Parse, so reordering it
        /// reorders the list, and a status not listed here sorts after all of them.
        /// </summary>
        public static readonly string[] PlanStates = { "ACTIVE", "BLOCKED", "PLANNED", "IDEA", "COMPLETED", "SUPERSEDED", "ABANDONED" };
        public static readonly string[] Filters = { "NOW", "ARCHIVE" };
        /// <summary>
        /// ItemsFor lists these states first, in exactly this order, and then appends any other
        /// status that Bucket sends to ARCHIVE.
        /// </summary>
        public static readonly string[] ArchiveStates = { "COMPLETED", "SUPERSEDED", "ABANDONED" };

        /// <summary>
        /// The plan's bucket: NOW while the plan is in progress, ARCHIVE otherwise.
        /// </summary>
        public static string Bucket(string status)
        {
            // Every status that PlanInProgress does not accept lands in ARCHIVE, which is what
            // lets ItemsFor's archive list pick up statuses missing from ArchiveStates.
            return ManifestText.PlanInProgress(status) ? "NOW" : "ARCHIVE";
        }

        // ---- identifiers ----------------------------------------------------

        /// <summary>A client-side id, unique and sortable: RDM-U20260908142233-4F2A.</summary>
        public static string NewId(PlanKind k, DateTime utc, int rnd)
        {
            // Only the low 16 bits of rnd are kept and written as four upper-case hex digits, so
            // 0x12345 gives 2345 and 255 gives 00FF. The timestamp uses the invariant culture, so
            // the id does not depend on the user's locale, and ids made within the same second
            // differ only in these digits.
            return (k == PlanKind.Plan ? "RDM" : "ENV")
                + "-U" + utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                + "-" + (rnd & 0xffff).ToString("X4", CultureInfo.InvariantCulture);
        }

        public static string Txt(string s)
        {
            // Null reads as empty, CRLF and lone CR both become LF, and outer whitespace is
            // dropped. The edit bodies compare Txt of both sides, so a difference in line endings
            // alone never counts as a changed field.
            return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        static int Bytes(string s)
        {
            // The size checks count UTF-8 bytes, so an accented or other multi-byte letter counts
            // more than once against the caps.
            return System.Text.Encoding.UTF8.GetByteCount(s ?? "");
        }

        static string Q(string s)
        {
            // Every free-text value in the hand-built JSON below passes through here. Only fixed
            // keywords and numbers are concatenated raw.
            return ManifestJson.Q(s);
        }

        public static string ErrorText(string code, string serverMessage, int http)
        {
            // Known codes take precedence over the server's own message. Any other code shows that
            // message, and the generic text appears only when the message is empty: a 502 with no
            // code reads The server refused the request (HTTP 502).
            if (code == "ERR_CAPABILITY" || code == "ERR_FORBIDDEN_ROLE")
                return "You can read this page, but only the project's owner and managers can change it. Ask the project owner.";
            if (code == "ERR_UNAUTHORIZED")
                return "Your GalsaTra session has expired: sign in again.";
            if (code == "ERR_PROGRAM_MOVED")
                return "Someone changed the project while you were editing: the page has been refreshed. Check it and try again.";
            if (code == "ERR_NOT_FOUND" || code == "ERR_PROJECT_NOT_FOUND")
                return "This project is not available to your account.";
            if (!String.IsNullOrEmpty(serverMessage)) return serverMessage;
            return "The server refused the request (HTTP " + http
                + (String.IsNullOrEmpty(code) ? "" : ", " + code) + ").";
        }

        /// <summary>The envelope from program.php: (data, code, message, http).</summary>
        public static Dictionary<string, object> Ok(ManifestHttpResponse resp, out string error, out string code)
        {
            // Both outs start empty, so callers can read them on success as well.
            error = "";
            code = "";
            // A null response is treated like a transport failure and gets the fixed code
            // transport.
            if (resp == null || resp.TransportError)
            {
                error = TransportError;
                code = "transport";
                return null;
            }
            // The body is parsed before the status is checked, so a failed answer can still supply
            // its code and message.
            Dictionary<string, object> env = ManifestJson.ParseObject(resp.RawBody ?? "");
            // Success needs all three conditions: a 2xx status, the literal text "ok":true
            // somewhere in the raw body, and a body that parses as an object. The text match is
            // exact, so "ok": true written with a space does not count.
            if (resp.HttpStatus >= 200 && resp.HttpStatus < 300
                && (resp.RawBody ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0 && env != null)
                return env;
            // Without a parsable envelope, the code and message stay empty and ErrorText falls
            // back to the text that quotes the HTTP status.
            code = env != null ? ManifestJson.Str(env, "code") : "";
            string message = env != null ? ManifestJson.Str(env, "message") : "";
            error = ErrorText(code, message, resp.HttpStatus);
            return null;
        }

        // ---- get: planning and environment ----------------------------------

        public static string ListBody(string project, PlanKind k)
        {
            // k picks the section: planning for plans and environment for rules.
            return "{\"action\":\"get\",\"project\":" + Q(project) + ",\"section\":\"" + (k == PlanKind.Plan ? "planning" : "environment") + "\"}";
        }

        public static PlanListResult ParseList(ManifestHttpResponse resp, PlanKind k)
        {
            PlanListResult r = new PlanListResult();
            string err; string code;
            Dictionary<string, object> env = Ok(resp, out err, out code);
            // On failure only Error is set; Ok stays false and Items stays empty.
            if (env == null) { r.Error = err; return r; }
            // Parse returns early on a missing data object, so such an answer still comes back as
            // Ok with no items.
            Parse(ManifestJson.Obj(env, "data"), k, r);
            r.Ok = true;
            return r;
        }

        public static string RetiredBody(string project)
        {
            // The limit and max_bytes values bound the size of the answer, and ParseRetired reads
            // the paging hint from next_offset.
            return "{\"action\":\"get\",\"project\":" + Q(project) + ",\"section\":\"environment\",\"retired\":true,"
                + "\"limit\":" + RetiredLimit + ",\"max_bytes\":200000}";
        }

        public static RetiredRulesList ParseRetired(ManifestHttpResponse resp)
        {
            RetiredRulesList r = new RetiredRulesList();
            string err; string code;
            Dictionary<string, object> env = Ok(resp, out err, out code);
            if (env == null) { r.Error = err; return r; }
            Dictionary<string, object> data = ManifestJson.Obj(env, "data");
            Dictionary<string, object> retired = ManifestJson.Obj(data, "retired_rules");
            // A successful answer without retired_rules marks a server that cannot list removed
            // rules. Ok stays false, so the caller shows Error instead of an empty list.
            if (retired == null)
            {
                r.OldServer = true;
                r.Error = "This GalsaTra server does not list removed rules yet.";
                return r;
            }
            // Missing numbers read as 0.
            r.Total = (int)ManifestJson.Num(retired, "total", 0);
            r.RulesInForce = (int)ManifestJson.Num(retired, "rules_in_force", 0);
            // Only the presence of next_offset matters here; its value is not kept.
            r.More = retired.ContainsKey("next_offset");
            Dictionary<string, object> resetInfo = ManifestJson.Obj(retired, "rules_reset");
            if (resetInfo != null)
            {
                r.ResetRemoved = (int)ManifestJson.Num(resetInfo, "removed", 0);
                r.ResetUtc = ManifestJson.Str(resetInfo, "utc");
            }
            List<object> items = ManifestJson.Arr(retired, "items");
            if (items != null)
            {
                foreach (object o in items)
                {
                    Dictionary<string, object> x = o as Dictionary<string, object>;
                    // Entries that are not objects are skipped without an error.
                    if (x == null) continue;
                    RetiredRule item = new RetiredRule {
                        Id = ManifestJson.Str(x, "id"),
                        ShortCode = ManifestJson.Str(x, "short_code"),
                        Title = ManifestText.OneLine(ManifestJson.Str(x, "title")),
                        Text = Txt(ManifestJson.Str(x, "text")),
                        TextCut = ManifestJson.Bool(x, "text_cut"),
                        Was = ManifestJson.Str(x, "was"),
                        RemovedUtc = ManifestJson.Str(x, "removed_utc"),
                        Why = Txt(ManifestJson.Str(x, "why")),
                        RulesReset = ManifestJson.Bool(x, "rules_reset"),
                        JournalId = ManifestJson.Str(x, "journal_id")
                    };
                    Dictionary<string, object> remover = ManifestJson.Obj(x, "removed_by");
                    if (remover != null)
                    {
                        // The type is trimmed and upper-cased, so a lower-case galsatra still maps
                        // to the GalsaTra label. Any other type keeps the server's label, flattened
                        // to one line.
                        item.RemovedByType = ManifestJson.Str(remover, "type").Trim().ToUpperInvariant();
                        item.RemovedByLabel = item.RemovedByType == "GALSATRA"
                            ? "GalsaTra"
                            : ManifestText.OneLine(ManifestJson.Str(remover, "label"));
                        item.RemovedByAgent = ManifestJson.Bool(remover, "agent");
                    }
                    // An empty title falls back to the id, so the row always has something to
                    // show.
                    if (item.Title.Length == 0) item.Title = item.Id;
                    r.Items.Add(item);
                }
            }
            r.Ok = true;
            return r;
        }

        public static void Parse(Dictionary<string, object> data, PlanKind k, PlanListResult r)
        {
            // A missing data object leaves r untouched, including its revisions.
            if (data == null) return;
            r.Revision = (int)ManifestJson.Num(data, "program_revision", 0);
            r.Exists = ManifestJson.Bool(data, "exists");
            if (k == PlanKind.Plan)
            {
                r.SectionRevision = (int)ManifestJson.Num(data, "planning_revision", 0);
                Dictionary<string, object> planning = ManifestJson.Obj(data, "planning");
                if (planning == null) return;
                // A present target state becomes a pseudo-item with the fixed TargetId and
                // IsTarget set. It is added before the sorted plans, so it heads the list, and
                // NextOrder, HasVotes and ItemsFor skip it.
                Dictionary<string, object> target = ManifestJson.Obj(planning, "target_state");
                if (target != null)
                    r.Items.Add(new PlanItem {
                        Id = TargetId, IsTarget = true, Title = "Target state",
                        Objective = ManifestJson.Str(target, "statement"),
                        Status = "TARGET", Incompatible = ManifestJson.Strs(target, "forbids")
                    });
                List<object> items = ManifestJson.Arr(planning, "items");
                List<PlanItem> plans = new List<PlanItem>();
                if (items != null)
                    foreach (object o in items)
                    {
                        Dictionary<string, object> x = o as Dictionary<string, object>;
                        if (x == null) continue;
                        string objective = ManifestJson.Str(x, "objective");
                        // An item whose objective is empty uses its target_state field instead.
                        if (objective.Length == 0) objective = ManifestJson.Str(x, "target_state");
                        plans.Add(Provenance(x, new PlanItem
                        {
                            Id = ManifestJson.Str(x, "id"),
                            ShortCode = ManifestJson.Str(x, "short_code"),
                            Title = ManifestJson.Str(x, "title"),
                            Category = ManifestJson.Str(x, "category"),
                            Objective = objective,
                            Status = ManifestJson.Str(x, "status"),
                            Priority = ManifestJson.Str(x, "priority"),
                            Reason = ManifestJson.Str(x, "reason"),
                            Description = ManifestJson.Str(x, "description"),
                            Order = (int)ManifestJson.Num(x, "order", 0),
                            Incompatible = ManifestJson.Strs(x, "forbids"),
                            Paths = ManifestJson.Strs(x, "affected_paths"),
                            Dependencies = ManifestJson.Strs(x, "dependencies"),
                            Areas = ManifestJson.Strs(x, "affected_areas"),
                            UpdatedUtc = ManifestJson.Str(x, "updated_utc"),
                            Origin = ManifestJson.Str(x, "origin"),
                            OriginRef = ManifestJson.Str(x, "origin_ref"),
                            AppliesTo = ManifestJson.Str(x, "applies_to"),
                            ImplementationNote = ManifestJson.Str(x, "implementation_note"),
                            DoNot = ManifestJson.Strs(x, "do_not"),
                            Votes = ParseVotes(ManifestJson.Obj(x, "votes"))
                        }));
                    }
                // Plans are sorted by the position of their status in PlanStates, with 99 for
                // unknown statuses, then by Order, then by id in ordinal order. For example, an
                // ACTIVE plan with order 5 comes before a BLOCKED plan with order 1, because
                // ACTIVE is index 0 and BLOCKED is index 1. The id tiebreak gives a fixed result
                // even though List.Sort is unstable.
                plans.Sort(delegate(PlanItem a, PlanItem b)
                {
                    int sa = Array.IndexOf(PlanStates, a.Status); if (sa < 0) sa = 99;
                    int sb = Array.IndexOf(PlanStates, b.Status); if (sb < 0) sb = 99;
                    if (sa != sb) return sa.CompareTo(sb);
                    if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
                    return String.CompareOrdinal(a.Id, b.Id);
                });
                r.Items.AddRange(plans);
            }
            else
            {
                r.SectionRevision = (int)ManifestJson.Num(data, "environment_revision", 0);
                r.RetiredTotal = (int)ManifestJson.Num(ManifestJson.Obj(data, "environment"), "retired_total", 0);
                Dictionary<string, object> scoped = ManifestJson.Obj(ManifestJson.Obj(data, "environment"), "items_by_scope");
                if (scoped == null) return;
                // An id already taken by an earlier scope is skipped, so a rule listed under two
                // scopes appears once, under the first scope in RuleLists order. Rules with an
                // empty id are never deduplicated here.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (string scope in ManifestText.RuleLists)
                {
                    List<object> arr = ManifestJson.Arr(scoped, scope);
                    if (arr == null) continue;
                    foreach (object o in arr)
                    {
                        Dictionary<string, object> x = o as Dictionary<string, object>;
                        if (x == null) continue;
                        string rid = ManifestJson.Str(x, "id");
                        if (rid.Length > 0 && !seen.Add(rid)) continue;
                        string title = ManifestJson.Str(x, "title");
                        // The title falls back to name, and the text falls back to value. text
                        // wins whenever the key exists, even when its value is empty.
                        if (title.Length == 0) title = ManifestJson.Str(x, "name");
                        string text = x.ContainsKey("text") ? ManifestJson.Str(x, "text") : ManifestJson.Str(x, "value");
                        r.Items.Add(Provenance(x, new PlanItem
                        {
                            Id = ManifestJson.Str(x, "id"),
                            ShortCode = ManifestJson.Str(x, "short_code"),
                            Scope = scope,
                            Title = title,
                            Description = text,
                            UpdatedUtc = ManifestJson.Str(x, "updated_utc")
                        }));
                    }
                }
            }
        }

        /// <summary>Fills a plan's provenance from the object's <c>proposed_by</c>:
        /// a labelled person names a contributor, with <c>person_ref</c> as the stable binding;
        /// GALSATRA stays GalsaTra's own, and a type with an empty label stays nobody's work.</summary>
        static PlanItem Provenance(Dictionary<string, object> x, PlanItem it)
        {
            Dictionary<string, object> pb = ManifestJson.Obj(x, "proposed_by");
            if (pb != null)
            {
                string type = ManifestJson.Str(pb, "type").Trim().ToUpperInvariant();
                string label = ManifestText.OneLine(ManifestJson.Str(pb, "label"));
                if (type == "GALSATRA") { it.ProposerType = type; it.ProposerLabel = "GalsaTra"; }
                else if (label.Length > 0)
                {
                    // Every labelled proposer that is not GalsaTra is stored with the type PERSON,
                    // whatever type the server sent.
                    it.ProposerType = "PERSON";
                    it.ProposerLabel = label;
                    it.ProposerRef = ManifestJson.Str(pb, "person_ref").Trim();
                    it.ProposerFullName = ManifestText.OneLine(ManifestJson.Str(pb, "full_name"));
                    it.ProposerAgent = ManifestJson.Bool(pb, "agent");
                }
            }
            // The published time is read even when proposed_by is absent.
            it.PublishedUtc = ManifestJson.Str(x, "published_utc").Trim();
            return it;
        }

        /// <summary>The people listed under <paramref name="key"/>, either objects or plain
        /// names; empty entries and repeats of the same person are left out.</summary>
        static List<PlanPerson> People(Dictionary<string, object> o, string key)
        {
            List<PlanPerson> people = new List<PlanPerson>();
            List<object> arr = ManifestJson.Arr(o, key);
            if (arr == null) return people;
            foreach (object entry in arr)
            {
                PlanPerson p;
                Dictionary<string, object> x = entry as Dictionary<string, object>;
                if (x != null)
                    p = new PlanPerson {
                        Ref = ManifestJson.Str(x, "person_ref").Trim(),
                        Label = ManifestText.OneLine(ManifestJson.Str(x, "label")),
                        Utc = ManifestJson.Str(x, "utc").Trim()
                    };
                else
                {
                    // A plain string entry becomes a person with only a label. An entry that is
                    // neither an object nor a string is skipped.
                    string name = entry as string;
                    if (name == null) continue;
                    p = new PlanPerson { Label = ManifestText.OneLine(name) };
                }
                if (p.Label.Length == 0 && p.Ref.Length == 0) continue;
                // Each new entry is checked with SamePerson against everyone kept so far, so the
                // first occurrence of a person wins.
                if (!people.Exists(y => SamePerson(y, p))) people.Add(p);
            }
            return people;
        }

        /// <summary>Who matches whom: the stable <c>person_ref</c> when both sides have one,
        /// display names otherwise.</summary>
        public static bool SamePerson(PlanPerson a, PlanPerson b)
        {
            if (a == null || b == null) return false;
            // A ref on only one side falls through to the labels, so a plain-name voter still
            // matches a voter with a ref and the same name. Two empty labels never match.
            if (a.Ref.Length > 0 && b.Ref.Length > 0)
                return String.Equals(a.Ref, b.Ref, StringComparison.OrdinalIgnoreCase);
            return a.Label.Length > 0 && String.Equals(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The votes of a plan; null when the plan carries no votes object.</summary>
        public static PlanVotes ParseVotes(Dictionary<string, object> o)
        {
            if (o == null) return null;
            PlanVotes v = new PlanVotes();
            v.YouVoted = ManifestJson.Bool(o, "you_voted");
            v.CanVote = ManifestJson.Bool(o, "can_vote");
            v.LastModifiedUtc = ManifestJson.Str(o, "last_modified_utc").Trim();
            v.Voters = People(o, "voters");
            // The voters must be read first because their number is the default when count is
            // missing. A negative count is clamped to 0: no count with two voters gives 2, and a
            // count of -1 gives 0.
            v.Count = Math.Max(0, (int)ManifestJson.Num(o, "count", v.Voters.Count));
            return v;
        }

        /// <summary>Identity of what the votes box shows: it changes whenever the count,
        /// the last change, your own vote or the voters change.</summary>
        public static string VotesSignature(PlanVotes v)
        {
            if (v == null) return "";
            // For example, three votes with your vote cast and voting allowed give V3/, then the
            // last change, then /YC, followed by one |v:ref:label part per voter. A null votes
            // object yields the empty string, which differs from every real signature.
            StringBuilder sb = new StringBuilder("V")
                .Append(v.Count.ToString(CultureInfo.InvariantCulture))
                .Append('/').Append(v.LastModifiedUtc)
                .Append(v.YouVoted ? "/Y" : "/N").Append(v.CanVote ? "C" : "R");
            foreach (PlanPerson p in v.Voters)
                sb.Append("|v:").Append(p.Ref).Append(':').Append(p.Label);
            return sb.ToString();
        }

        public static bool HasVotes(IEnumerable<PlanItem> items)
        {
            if (items != null)
                foreach (PlanItem it in items)
                    if (it != null && !it.IsTarget && it.Votes != null) return true;
            return false;
        }

        public static int VoteCount(PlanItem it)
        {
            // A null item, or an item without a votes object, counts as zero votes, so in ByVotes
            // it sorts after any plan that has votes.
            return it == null || it.Votes == null ? 0 : it.Votes.Count;
        }

        /// <summary>The votes' last change; the plan's own last update otherwise.</summary>
        public static string LastModifiedUtc(PlanItem it)
        {
            if (it == null) return "";
            string v = it.Votes != null ? it.Votes.LastModifiedUtc : "";
            // An empty votes time falls back to the trimmed UpdatedUtc, and when both are empty
            // the result is the empty string.
            return v.Length > 0 ? v : (it.UpdatedUtc ?? "").Trim();
        }

        /// <summary>The order of the Planning page whenever votes are shown: most voted
        /// first, the most recently changed plan breaking ties (the time the server wrote),
        /// and the caller's order after that.</summary>
        public static List<PlanItem> ByVotes(List<PlanItem> items)
        {
            // The list is copied, so the caller's order is never changed and can serve as the last
            // tiebreaker. A null list gives an empty copy.
            List<PlanItem> ordered = new List<PlanItem>(items ?? new List<PlanItem>());
            // When no plan carries a votes object, the caller's order is returned as it is.
            if (!HasVotes(ordered)) return ordered;
            Dictionary<PlanItem, int> pos = new Dictionary<PlanItem, int>();
            Dictionary<PlanItem, string> when = new Dictionary<PlanItem, string>();
            for (int i = 0; i < ordered.Count; i++)
            {
                pos[ordered[i]] = i;
                // Times are computed once, before sorting. They are normalized through
                // ManifestText.Utc and written in the round-trip format, so the comparer can order
                // them as ordinal text.
                when[ordered[i]] = ManifestText.Utc(LastModifiedUtc(ordered[i])).ToString("o", CultureInfo.InvariantCulture);
            }
            ordered.Sort(delegate(PlanItem a, PlanItem b)
            {
                // Comparing b with a makes the order descending: more votes first, then the later
                // time, then the original position. The position tiebreak also gives the unstable
                // List.Sort a fixed result.
                int c = VoteCount(b).CompareTo(VoteCount(a));
                if (c != 0) return c;
                c = String.CompareOrdinal(when[b], when[a]);
                return c != 0 ? c : pos[a].CompareTo(pos[b]);
            });
            return ordered;
        }

        // ---- vote: program.php action=vote ----------------------------------

        public static string VoteBody(string project, string itemId, bool vote)
        {
            // A null project or item id is sent as an empty string.
            return "{\"action\":\"vote\",\"project\":" + Q(project ?? "")
                + ",\"item_id\":" + Q(itemId ?? "")
                + ",\"vote\":" + (vote ? "true" : "false") + "}";
        }

        public static PlanVoteResult ParseVote(int http, string raw, bool transport)
        {
            PlanVoteResult r = new PlanVoteResult { Http = http };
            // A transport failure takes precedence over any status or body.
            if (transport) { r.Code = "transport"; r.Error = TransportError; return r; }
            Dictionary<string, object> env = ManifestJson.ParseObject(raw ?? "");
            if (http >= 200 && http < 300 && env != null && (raw ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                r.Ok = true;
                Dictionary<string, object> data = ManifestJson.Obj(env, "data");
                // The votes object is accepted under data, at the top level, or as data itself
                // when data carries a count. If none is found, Votes stays null while Ok is still
                // true.
                Dictionary<string, object> votes = ManifestJson.Obj(data, "votes")
                    ?? ManifestJson.Obj(env, "votes");
                if (votes == null && data != null && data.ContainsKey("count")) votes = data;
                r.Votes = ParseVotes(votes);
                return r;
            }
            r.Code = env != null ? ManifestJson.Str(env, "code") : "";
            // Conflict takes precedence over Forbidden, so a 404 or 409 always reads as the plan
            // having changed. For example, a 403 with ERR_NO_ITEM is a conflict, while a 403 with
            // no code is forbidden.
            r.Conflict = r.Code == "ERR_PLAN_COMPLETED" || r.Code == "ERR_NO_ITEM" || http == 409 || http == 404;
            r.Forbidden = !r.Conflict && (r.Code == "ERR_VOTES_PEOPLE_ONLY"
                || r.Code == "ERR_CAPABILITY" || r.Code == "ERR_FORBIDDEN_ROLE" || http == 403);
            r.Error = r.Conflict ? VoteChangedText
                : r.Forbidden ? VoteForbiddenText
                : ErrorText(r.Code, env != null ? ManifestJson.Str(env, "message") : "", http);
            return r;
        }

        public static int NextOrder(IList<PlanItem> items)
        {
            int highest = 0;
            // The target is ignored, and an empty list, or one whose orders are all zero or below,
            // gives 1. For example, orders 2, 7 and 3 give 8.
            foreach (PlanItem i in items) if (!i.IsTarget && i.Order > highest) highest = i.Order;
            return highest + 1;
        }

        // ---- amend bodies ----------------------------------------------------

        static string Amend(string project, string target, string op, string id, string fields, string reason, int revision)
        {
            // target and op are written unquoted, so callers pass only fixed keywords. fields is
            // inserted as raw JSON and left out entirely when null. expected_program_revision
            // carries the revision argument, and an ERR_PROGRAM_MOVED answer is what ParseWrite
            // marks as Moved.
            return "{\"action\":\"amend\",\"project\":" + Q(project) + ",\"target\":\"" + target + "\",\"op\":\"" + op + "\""
                + ",\"item_id\":" + Q(id)
                + (fields != null ? ",\"fields\":" + fields : "")
                + ",\"reason\":" + Q(reason)
                + ",\"expected_program_revision\":" + revision + "}";
        }

        static string QList(IList<string> l)
        {
            StringBuilder sb = new StringBuilder("[");
            // l must not be null. An empty list gives [] and a one-item list gives a one-element
            // array.
            for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(","); sb.Append(Q(l[i])); }
            return sb.Append("]").ToString();
        }

        /// <summary>The ",\"origin\":...,\"origin_ref\":..." pair. An empty origin or USER
        /// leaves both fields out; origin_ref is sent only when it is set.</summary>
        public static string OriginFields(string origin, string originRef)
        {
            // An empty origin, or exactly USER (the check is case-sensitive), leaves out both
            // fields even when originRef is set.
            if (String.IsNullOrEmpty(origin) || origin == "USER") return "";
            return ",\"origin\":" + Q(origin) + (String.IsNullOrEmpty(originRef) ? "" : ",\"origin_ref\":" + Q(originRef));
        }

        public static string PriorityField(string priority)
        {
            // A priority that PriorityKey normalizes to MEDIUM is left out of the body; every
            // other key is sent.
            string key = ManifestText.PriorityKey(priority);
            return key == "MEDIUM" ? "" : ",\"priority\":" + Q(key);
        }

        static string CategoryField(string category)
        {
            // A blank category is left out rather than sent empty.
            string c = (category ?? "").Trim();
            return c.Length == 0 ? "" : ",\"category\":" + Q(c);
        }

        static string AppliesField(string appliesTo)
        {
            string c = (appliesTo ?? "").Trim();
            // A blank applies-to value is left out in the same way.
            return c.Length == 0 ? "" : ",\"applies_to\":" + Q(c);
        }

        public static string PlanFields(PlanInput p, int order, bool withOrder)
        {
            // Text fields are trimmed but keep any inner line endings, unlike the edit bodies,
            // which go through Txt. Dependencies and Areas must not be null. When withOrder is
            // false the order argument is ignored.
            return "{\"title\":" + Q((p.Title ?? "").Trim())
                + CategoryField(p.Category) + AppliesField(p.AppliesTo)
                + ",\"objective\":" + Q((p.Objective ?? "").Trim())
                + ",\"reason\":" + Q((p.Why ?? "").Trim())
                + ",\"description\":" + Q((p.Notes ?? "").Trim())
                + ",\"status\":" + Q(p.Status)
                + PriorityField(p.Priority)
                + ",\"dependencies\":" + QList(p.Dependencies)
                + ",\"affected_areas\":" + QList(p.Areas)
                + (withOrder ? ",\"order\":" + order : "")
                + OriginFields(p.Origin, p.OriginRef)
                + "}";
        }

        public static string PlanAddBody(string project, string id, PlanInput p, int order, int revision)
        {
            // The reason names the suggestion only when the origin is AI_SUGGESTION.
            return Amend(project, "planning", "add", id, PlanFields(p, order, true),
                "Added on the Planning page of the GalsaTra client" + (p.Origin == "AI_SUGGESTION" ? " from suggestion " + p.OriginRef : ""), revision);
        }

        public static string PlanEditFields(PlanItem it, PlanInput p)
        {
            List<string> f = new List<string>();
            // Only fields that differ after Txt normalization are sent, so a form with no changes
            // gives {}.
            if (Txt(p.Title) != Txt(it.Title)) f.Add("\"title\":" + Q(Txt(p.Title)));
            // A category is sent only when it changed to a non-empty value, so clearing it in the
            // form sends nothing. Applies-to follows the same rule below.
            if ((p.Category ?? "").Trim() != (it.Category ?? "").Trim())
            {
                if ((p.Category ?? "").Trim().Length > 0) f.Add("\"category\":" + Q(p.Category.Trim()));
            }
            // Why maps to reason and Notes maps to description, the same pairing PlanFields uses.
            if (Txt(p.Objective) != Txt(it.Objective)) f.Add("\"objective\":" + Q(Txt(p.Objective)));
            if (Txt(p.Why) != Txt(it.Reason)) f.Add("\"reason\":" + Q(Txt(p.Why)));
            if (Txt(p.Notes) != Txt(it.Description)) f.Add("\"description\":" + Q(Txt(p.Notes)));
            string applies = (p.AppliesTo ?? "").Trim();
            if (applies.Length > 0 && applies != (it.AppliesTo ?? "").Trim())
                f.Add("\"applies_to\":" + Q(applies));
            // Status, priority, order, dependencies, areas and origin are never part of an edit
            // body. A body with no changed fields relies on ParseWrite, which treats an
            // ERR_INVALID_FIELD whose text says nothing changes as success.
            return "{" + String.Join(",", f) + "}";
        }

        public static string PlanUpdateBody(string project, PlanItem it, PlanInput p, int revision)
        {
            return Amend(project, "planning", "update", it.Id, PlanEditFields(it, p),
                "Edited on the Planning page of the GalsaTra client", revision);
        }

        public static string RuleFields(RuleInput r)
        {
            // Both fields go through Txt, so line endings are always sent as LF.
            return "{\"title\":" + Q(Txt(r.Title)) + ",\"text\":" + Q(Txt(r.Text)) + "}";
        }

        public static string RuleAddBody(string project, string id, RuleInput r, int revision)
        {
            return Amend(project, "environment", "add", id, RuleFields(r),
                "Added on the Rules page of the GalsaTra client", revision);
        }

        public static string RuleEditFields(PlanItem it, RuleInput r)
        {
            List<string> f = new List<string>();
            if (Txt(r.Title) != Txt(it.Title)) f.Add("\"title\":" + Q(Txt(r.Title)));
            // The new text is compared with the item's Description, which is where Parse stores a
            // rule's text.
            if (Txt(r.Text) != Txt(it.Description)) f.Add("\"text\":" + Q(Txt(r.Text)));
            return "{" + String.Join(",", f) + "}";
        }

        public static string RuleUpdateBody(string project, PlanItem it, RuleInput r, int revision)
        {
            return Amend(project, "environment", "update", it.Id, RuleEditFields(it, r),
                "Edited on the Rules page of the GalsaTra client", revision);
        }

        /// <summary>Requires a title and stays inside the protocol's caps.</summary>
        public static string ValidateRule(RuleInput r)
        {
            // Checks run in order and the first failure is returned; null means the rule is valid.
            // A missing RuleInput reads as a missing title.
            if (r == null || Txt(r.Title).Length == 0) return "Write a title.";
            if (Bytes(Txt(r.Title)) > RuleTitleMax)
                return "The title is too long: keep it under " + RuleTitleMax + " characters.";
            if (Bytes(Txt(r.Text)) > RuleTextMax)
                return "The rule is too long: keep it under " + RuleTextMax.ToString("#,0", CultureInfo.InvariantCulture) + " characters.";
            return null;
        }

        public static string CheckText(RuleInput r)
        {
            // Builds the text sent to the duplicate check: the title, then the rule text on a new
            // line when there is any.
            return (Txt(r.Title) + (Txt(r.Text).Length > 0 ? "\n" + Txt(r.Text) : "")).Trim();
        }

        public static string RetireBody(string project, PlanKind k, PlanItem it, int revision)
        {
            // fields is null, so the retire body carries no fields key at all.
            return Amend(project, k == PlanKind.Plan ? "planning" : "environment", "retire", it.Id, null,
                k == PlanKind.Plan ? "Removed on the Planning page of the GalsaTra client" : "Removed on the Rules page of the GalsaTra client",
                revision);
        }

        public static PlanWriteResult ParseWrite(ManifestHttpResponse resp)
        {
            PlanWriteResult r = new PlanWriteResult();
            string err; string code;
            Dictionary<string, object> env = Ok(resp, out err, out code);
            // The code is copied on success too, where Ok leaves it empty.
            r.Code = code ?? "";
            r.Ok = env != null;
            if (env != null)
                r.Revision = (int)ManifestJson.Num(ManifestJson.Obj(env, "data"), "program_revision_after", -1);
            r.Moved = (code == "ERR_PROGRAM_MOVED");
            // rules/plans already at the desired state count as a success
            if (!r.Ok && code == "ERR_INVALID_FIELD" && (err ?? "").IndexOf("nothing changes", StringComparison.OrdinalIgnoreCase) >= 0)
                r.Ok = true;
            // Error stays unset on every success, including a refusal counted as success.
            if (!r.Ok) r.Error = err;
            return r;
        }

        public static string ExtractItemId(string body)
        {
            // Reads back the item_id of a body built above, for example the id given to
            // PlanAddBody. It gives empty when the body does not parse.
            Dictionary<string, object> o = ManifestJson.ParseObject(body ?? "");
            return o == null ? "" : ManifestJson.Str(o, "item_id");
        }


        // ---- detail editor: description + "Why:" / "Notes:" ----------------

        public static string ComposeDescription(string objective, string why, string notes)
        {
            // Empty parts are skipped and the rest are joined by blank lines, which is the layout
            // SplitDescription reads back. For example, objective Move cache with why faster reads
            // and no notes gives Move cache, a blank line, then Why: faster reads.
            var parts = new List<string>();
            string o = Txt(objective), w = Txt(why), n = Txt(notes);
            if (o.Length > 0) parts.Add(o);
            if (w.Length > 0) parts.Add(WhyMark + " " + w);
            if (n.Length > 0) parts.Add(NotesMark + " " + n);
            return String.Join("\n\n", parts);
        }

        /// <summary>Splits a shown description back into its paragraphs. Text before the first
        /// mark is the objective; a paragraph belongs to the mark that opened it, until the next
        /// mark. A description with neither mark is all objective.</summary>
        public static void SplitDescription(string text, out string objective, out string why, out string notes)
        {
            StringBuilder[] sb = { new StringBuilder(), new StringBuilder(), new StringBuilder() };
            int cur = 0; bool first = true;
            // cur is the part the current paragraph goes to (0 objective, 1 why, 2 notes), and
            // first says whether the next line opens a paragraph. Because only a blank line sets
            // first again, a mark counts only at the start of a paragraph, and an unmarked
            // paragraph after a marked one stays with that mark.
            foreach (string raw in Txt(text).Split('\n'))
            {
                string line = raw;
                // Blank lines are kept inside the current part so that paragraph breaks survive;
                // the final Txt trims the outer ones.
                if (line.Trim().Length == 0) { sb[cur].Append('\n'); first = true; continue; }
                if (first)
                {
                    string l = line.TrimStart();
                    // Text after the mark on the same line is kept, with the space after the mark
                    // removed.
                    if (l.StartsWith(WhyMark, StringComparison.OrdinalIgnoreCase)) { cur = 1; line = l.Substring(WhyMark.Length).TrimStart(); }
                    else if (l.StartsWith(NotesMark, StringComparison.OrdinalIgnoreCase)) { cur = 2; line = l.Substring(NotesMark.Length).TrimStart(); }
                }
                first = false;
                sb[cur].Append(line).Append('\n');
            }
            // A mark used twice appends to the same part, so two Why: paragraphs are merged into
            // one reason.
            objective = Txt(sb[0].ToString());
            why = Txt(sb[1].ToString());
            notes = Txt(sb[2].ToString());
        }

        public static bool HasMarks(string description)
        {
            string o, w, n;
            SplitDescription(description, out o, out w, out n);
            // True when either marked part is non-empty, so a bare Why: with nothing after it does
            // not count.
            return w.Length > 0 || n.Length > 0;
        }

        public static string PlanHint(string shownDescription)
        {
            // The hint switches to explaining the marks once the shown text holds a non-empty Why:
            // or Notes: paragraph.
            return HasMarks(shownDescription)
                ? "The \"Why:\" and \"Notes:\" paragraphs are saved as the reason and the notes of the plan."
                : "What this plan is about and why. Agents read it before every change.";
        }

        /// <summary>The category menu: a plan without one reads as "No category", a category the
        /// menu does not know about stays selectable, and a new plan opens on its first category.</summary>
        public static string[] PlanCategoryChoices(string current, bool isNew)
        {
            var choices = new List<string>(ManifestText.PlanCategories);
            string c = (current ?? "").Trim();
            // An existing plan without a category gets the empty choice first. A new plan without
            // one gets the plain list, so index 0 is the first real category. A value not in the
            // list is appended at the end. Matching here is exact and case-sensitive.
            if (!isNew && c.Length == 0) choices.Insert(0, "");
            else if (c.Length > 0 && !choices.Contains(c)) choices.Add(c);
            return choices.ToArray();
        }

        public static string[] PlanCategoryChoiceLabels(string[] choices)
        {
            string[] labels = new string[choices.Length];
            for (int i = 0; i < choices.Length; i++)
                labels[i] = (choices[i] ?? "").Trim().Length == 0
                    ? "No category" : ManifestText.PlanCategoryLabel(choices[i]);
            return labels;
        }

        /// <summary>The applies-to menu: an existing plan without a value keeps the empty
        /// choice, an unknown value stays selectable, and a new plan starts on its first
        /// regular choice.</summary>
        public static string[] PlanAppliesChoices(string current, bool isNew)
        {
            var choices = new List<string>(ManifestText.PlanAppliesTo);
            // The value is upper-cased before matching, so a lower-case stored value selects the
            // known choice instead of being appended as a new one.
            string c = (current ?? "").Trim().ToUpperInvariant();
            if (!isNew && c.Length == 0) choices.Insert(0, "");
            else if (c.Length > 0 && !choices.Contains(c)) choices.Add(c);
            return choices.ToArray();
        }

        public static string[] PlanAppliesChoiceLabels(string[] choices)
        {
            string[] labels = new string[choices.Length];
            for (int i = 0; i < choices.Length; i++)
                labels[i] = (choices[i] ?? "").Trim().Length == 0
                    ? "Not set" : ManifestText.PlanAppliesLabel(choices[i]);
            return labels;
        }

        /// <summary>One plan's own rules, respecting the protocol's caps. A title and a
        /// description are required, category and applies-to too when asked for; the title,
        /// description, reason and notes are limited in size.</summary>
        public static string ValidatePlan(PlanInput p, bool requireCategory)
        {
            // The order of the checks decides which message the user sees first. Category and
            // applies-to are demanded only when requireCategory is set.
            if (Txt(p.Title).Length == 0) return "Write a title.";
            if (requireCategory && (p.Category ?? "").Trim().Length == 0)
                return "Choose a category.";
            if (requireCategory && (p.AppliesTo ?? "").Trim().Length == 0)
                return "Choose where the plan applies: Staging, Production or both.";
            if (Bytes(Txt(p.Title)) > RuleTitleMax)
                return "The title is too long: keep it under " + RuleTitleMax + " characters.";
            // At least one of objective, why or notes must be non-empty. The limits that follow
            // are 2000 UTF-8 bytes for the objective and 4000 each for why and notes.
            if (Txt(p.Objective).Length + Txt(p.Why).Length + Txt(p.Notes).Length == 0)
                return "Write a short description: what this plan is about.";
            if (Bytes(Txt(p.Objective)) > 2000)
                return "The description is too long: keep it under 2,000 characters (details can go in a \"Notes:\" paragraph).";
            if (Bytes(Txt(p.Why)) > 4000)
                return "The \"Why:\" paragraph is too long: keep it under 4,000 characters.";
            if (Bytes(Txt(p.Notes)) > 4000)
                return "The \"Notes:\" paragraph is too long: keep it under 4,000 characters.";
            return null;
        }

        public static string CheckText(PlanInput p)
        {
            // Unlike the rule version, the title and objective are always joined by a newline,
            // which the final Trim removes when the objective is empty. Notes are never included.
            return ((p.Title ?? "").Trim() + "\n" + (p.Objective ?? "").Trim()
                + ((p.Why ?? "").Trim().Length > 0 ? "\nWhy: " + p.Why.Trim() : "")).Trim();
        }

        // ---- the AI duplicate/conflict check --------------------------------

        public static string CheckBody(string project, PlanKind k, string text, string excludeId, string scope)
        {
            // The section comes from k and is written unquoted. exclude_id and scope are left out
            // when they are empty.
            return "{\"project\":" + Q(project)
                + ",\"section\":\"" + (k == PlanKind.Plan ? "planning" : "environment") + "\""
                + ",\"text\":" + Q((text ?? "").Trim())
                + (String.IsNullOrEmpty(excludeId) ? "" : ",\"exclude_id\":" + Q(excludeId))
                + (String.IsNullOrEmpty(scope) ? "" : ",\"scope\":" + Q(scope))
                + "}";
        }

        public static PlanCheckResult ParseCheck(int http, string raw, bool transport)
        {
            PlanCheckResult r = new PlanCheckResult();
            // A transport failure here gets a shorter text than TransportError.
            if (transport) { r.Code = "transport"; r.Error = "GalsaTra could not reach the server."; return r; }
            Dictionary<string, object> env = ManifestJson.ParseObject(raw ?? "");
            // The success test is the same as in Ok, but on failure the server's message is shown
            // as it is, without ErrorText's mapping.
            if (!(http >= 200 && http < 300 && (raw ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0 && env != null))
            {
                r.Code = env != null ? ManifestJson.Str(env, "code") : "";
                r.Error = env != null ? ManifestJson.Str(env, "message") : "";
                if (r.Error == "") r.Error = "The AI check did not answer (HTTP " + http + ").";
                return r;
            }
            Dictionary<string, object> data = ManifestJson.Obj(env, "data");
            r.Verdict = ManifestJson.Str(data, "verdict");
            r.Explanation = ManifestJson.Str(data, "explanation");
            List<object> related = ManifestJson.Arr(data, "related");
            if (related != null)
                foreach (object o in related)
                {
                    Dictionary<string, object> x = o as Dictionary<string, object>;
                    if (x == null) continue;
                    r.Related.Add(new PlanRelated {
                        Id = ManifestJson.Str(x, "id"),
                        Relation = ManifestJson.Str(x, "relation"),
                        Reason = ManifestJson.Str(x, "reason"),
                        Text = ManifestJson.Str(x, "text")
                    });
                }
            // Ok depends only on the verdict. Any other verdict, including a missing one, turns a
            // 2xx answer into ERR_AI_UNAVAILABLE, while Related stays filled.
            r.Ok = (r.Verdict == "new" || r.Verdict == "duplicate" || r.Verdict == "conflict");
            if (!r.Ok) { r.Code = "ERR_AI_UNAVAILABLE"; r.Error = "The AI check gave no usable verdict."; }
            return r;
        }

        /// <summary>Whether a checked rule may be saved without asking: when there is no usable
        /// check, or the check found it new. A duplicate or conflict asks first.</summary>
        public static bool SaveDirectly(PlanCheckResult c)
        {
            // A failed or missing check never blocks saving.
            return c == null || !c.Ok || c.Verdict == "new";
        }

        public static string CheckBanner(PlanCheckResult c)
        {
            // c must not be null. Every verdict other than duplicate gets the conflict wording.
            bool dup = c.Verdict == "duplicate";
            StringBuilder sb = new StringBuilder(dup ? "This looks already covered by:" : "This conflicts with:");
            foreach (PlanRelated r in c.Related)
                sb.Append("\n• ").Append(Cut(r.Text, 160)).Append(String.IsNullOrEmpty(r.Reason) ? "" : " - " + r.Reason);
            if (!String.IsNullOrEmpty(c.Explanation)) sb.Append("\n").Append(c.Explanation);
            sb.Append(dup ? "\nChange it, or save it anyway." : "\nAgents would receive two things they cannot follow together. Change it, or save it anyway.");
            return sb.ToString();
        }

        static string Cut(string s, int n)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            // Line breaks become spaces first. A shortened string keeps n-3 characters plus three
            // dots, so its length is exactly n: 200 characters with n of 160 give 157 characters
            // and ....
            return s.Length <= n ? s : s.Substring(0, n - 3) + "...";
        }

        // ---- suggestions ----------------------------------------------------

        public static string SuggestBody(string project, string section, string action, string extra)
        {
            // extra is raw JSON that starts with a comma, as DismissExtra and AcceptExtra build
            // it, and is inserted unquoted. Pass an empty string when there is nothing extra.
            return "{\"project\":" + Q(project) + ",\"section\":" + Q(section)
                + ",\"action\":" + Q(action) + extra + ",\"lang\":\"user\"}";
        }

        public static string DismissExtra(string id, string reason)
        {
            // The reason is left out when it is empty.
            return ",\"id\":" + Q(id) + (String.IsNullOrEmpty(reason) ? "" : ",\"reason\":" + Q(reason));
        }

        public static string AcceptExtra(string id, string created)
        {
            // created_item_id is always sent, even when it is empty.
            return ",\"id\":" + Q(id) + ",\"created_item_id\":" + Q(created ?? "");
        }

        public static Dictionary<string, object> WsData(ManifestHttpResponse r, out string error, out string code)
        {
            error = ""; code = "";
            if (r == null || r.TransportError) { error = TransportError; code = "transport"; return null; }
            Dictionary<string, object> env = ManifestJson.ParseObject(r.RawBody ?? "");
            // Unlike Ok, this reads the ok field through the parser instead of searching the raw
            // text. A success without data gives an empty dictionary, so a non-null return always
            // means success.
            if (env != null && ManifestJson.Bool(env, "ok") && r.HttpStatus >= 200 && r.HttpStatus < 300)
                return ManifestJson.Obj(env, "data") ?? (new Dictionary<string, object>());
            code = env != null ? ManifestJson.Str(env, "code") : "";
            string message = env != null ? ManifestJson.Str(env, "message") : "";
            // A 404 with no code means the server lacks this endpoint. Otherwise the server's
            // message is shown, or a generic text with the status and code when the message is
            // empty.
            error = code == "ERR_UNAUTHORIZED" ? "Your GalsaTra session has expired: sign in again."
                : (r.HttpStatus == 404 && code == "") ? "This GalsaTra server does not offer this page yet."
                : (message.Length > 0 ? message : "The server refused the request (HTTP " + r.HttpStatus + (code.Length > 0 ? ", " + code : "") + ").");
            return null;
        }

        public static SuggestionList ParseSuggestions(ManifestHttpResponse resp)
        {
            SuggestionList r = new SuggestionList();
            string err; string code;
            Dictionary<string, object> data = WsData(resp, out err, out code);
            if (data == null)
            {
                r.Code = code;
                // Some codes replace the WsData text with a text specific to suggestions; the code
                // is kept in r.Code in every case.
                r.Error = code == "ERR_AI_NOT_CONFIGURED" ? "AI suggestions are not configured on the GalsaTra server."
                    : code == "ERR_RATE_LIMIT" ? "Suggestions were refreshed a moment ago. Try again later."
                    : code == "ERR_CAPABILITY" ? "Your role on this project lets you read suggestions, not act on them."
                    : err;
                return r;
            }
            List<object> items = ManifestJson.Arr(data, "suggestions");
            if (items != null)
                foreach (object o in items)
                {
                    // Non-object entries reach ParseSuggestion as null and are dropped, and so are
                    // suggestions without an id or a title.
                    PlanSuggestion s = ParseSuggestion(o as Dictionary<string, object>);
                    if (s != null) r.Items.Add(s);
                }
            r.DismissedCount = (int)ManifestJson.Num(data, "dismissed_count", 0);
            Dictionary<string, object> ai = ManifestJson.Obj(data, "ai");
            r.AiGeneratedUtc = ManifestJson.Str(ai, "generated_utc");
            r.AiStale = ManifestJson.Bool(ai, "stale");
            r.AiConfigured = ManifestJson.Bool(ai, "configured");
            r.Model = ManifestJson.Str(ai, "model");
            r.Ok = true;
            return r;
        }

        public static PlanSuggestion ParseSuggestion(Dictionary<string, object> o)
        {
            if (o == null) return null;
            PlanSuggestion s = new PlanSuggestion {
                Id = ManifestJson.Str(o, "id"),
                Section = ManifestJson.Str(o, "section"),
                Label = ManifestJson.Str(o, "label"),
                Title = ManifestJson.Str(o, "title"),
                Reason = ManifestJson.Str(o, "reason"),
                Benefit = ManifestJson.Str(o, "benefit"),
                Relevance = ManifestJson.Str(o, "relevance"),
                PreviouslyDismissed = ManifestJson.Bool(o, "previously_dismissed"),
                Areas = ManifestJson.NonEmptyStrs(o, "areas"),
                Proposal = ManifestJson.Obj(o, "proposal")
            };
            if (s.Proposal != null) s.UpdateOf = ManifestJson.Str(s.Proposal, "update_of");
            // whose idea this was
            s.Kind = ManifestJson.Str(o, "kind").Trim();
            s.KindLabel = ManifestJson.Str(o, "kind_label").Trim();
            // Only the text field of suggested_by is kept.
            s.SuggestedBy = ManifestJson.Str(ManifestJson.Obj(o, "suggested_by"), "text").Trim();
            Dictionary<string, object> by = ManifestJson.Obj(o, "proposer");
            if (by != null)
            {
                s.ProposerLabel = ManifestText.OneLine(ManifestJson.Str(by, "label"));
                s.ProposerType = ManifestJson.Str(by, "type").Trim();
                s.ProposerRef = ManifestJson.Str(by, "person_ref").Trim();
            }
            s.SuggestedUtc = ManifestJson.Str(o, "suggested_utc").Trim();
            List<object> refinements = ManifestJson.Arr(o, "refinements");
            if (refinements != null)
                foreach (object rv in refinements)
                {
                    Dictionary<string, object> ro = rv as Dictionary<string, object>;
                    if (ro == null) continue;
                    // Each refinement is flattened to one line: the by text and a colon, the why,
                    // then the evidence in parentheses joined by semicolons. For example, by Lead,
                    // why needs tests, and evidence ci and logs give Lead: needs tests (ci; logs).
                    // A line that ends up empty is dropped.
                    string why = ManifestJson.Str(ro, "why").Trim();
                    string by2 = ManifestJson.Str(ro, "by_text").Trim();
                    List<string> ev = ManifestJson.NonEmptyStrs(ro, "evidence");
                    string line = (by2.Length > 0 ? by2 + ": " : "") + why
                        + (ev.Count > 0 ? ((why.Length > 0 ? " " : "") + "(" + String.Join("; ", ev) + ")") : "");
                    if (line.Trim().Length > 0) s.Refinements.Add(line.Trim());
                }
            // the proposal's own update_of wins; the suggestion's top-level one fills in when it is missing
            if (s.UpdateOf.Length == 0) s.UpdateOf = ManifestJson.Str(o, "update_of");
            List<object> ev2 = ManifestJson.Arr(o, "evidence");
            if (ev2 != null)
                foreach (object e in ev2)
                {
                    Dictionary<string, object> x = e as Dictionary<string, object>;
                    // Evidence entries that are not objects are skipped.
                    if (x != null) s.Evidence.Add(new SuggestionEvidence { Ref = ManifestJson.Str(x, "ref"), Text = ManifestJson.Str(x, "text") });
                }
            // a suggestion without relevance counts as medium
            if (s.Relevance.Length == 0) s.Relevance = "medium";
            // Id and title are required; every other field may stay empty.
            return (s.Id.Length == 0 || s.Title.Length == 0) ? null : s;
        }

        // ---- search and filtering (naming matches, short codes included) -----

        /// <summary>Keeps each item's joined, lower-cased search text, rebuilt only when its
        /// title, status, date or objective changes.</summary>
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PlanItem, HayBox> Hay
            = new System.Runtime.CompilerServices.ConditionalWeakTable<PlanItem, HayBox>();


        public static bool Matches(PlanKind k, PlanItem it, string query)
        {
            // Every whitespace-separated term must occur somewhere in the item's search text, and
            // an empty query matches everything. For example, the query db PLAN becomes db and
            // plan, and both must be substrings.
            string q = (query ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return true;
            // The weak table lets a cached entry go once the item itself is collected, so the
            // cache never keeps old items alive.
            string hay = Hay.GetValue(it, _ => new HayBox()).Of(k, it);
            foreach (string term in q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                if (hay.IndexOf(term, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        sealed class HayBox
        {
            string _s; PlanKind _k; string _sig;
            public string Of(PlanKind k, PlanItem it)
            {
                string sig = it.Title + "\u0001" + it.Status + "\u0001" + it.UpdatedUtc + "\u0001" + it.Objective;
                if (_s == null || _k != k || _sig != sig) { _s = HayOf(k, it); _k = k; _sig = sig; }
                return _s;
            }
        }

        static string HayOf(PlanKind k, PlanItem it)
        {
            // Plans also get their category, state, applies-to and priority labels, so users can
            // search by the words shown on screen; rules get only the raw values. Everything is
            // lower-cased once here, which is why Matches lower-cases the query.
            return (it.Title + " " + it.Objective + " " + it.Reason + " " + it.Description + " "
                + it.Status + " " + it.Priority + " " + it.Name + " " + it.Value + " " + it.Version
                + " " + it.Category + " " + (k == PlanKind.Plan
                    ? ManifestText.PlanCategoryLabel(it.Category) + " " + ManifestText.PlanStateLabel(it.Status)
                    + " " + ManifestText.PlanAppliesTerms(it.AppliesTo) + " " + ManifestText.PriorityMeta(it.Priority)
                    : "")
                + " " + it.Notes + " " + it.Id + " "
                + String.Join(" ", it.Paths) + " " + String.Join(" ", it.Incompatible) + " " + String.Join(" ", it.Areas)
                + " " + it.ShortCode).ToLowerInvariant();
        }

        // ---- categories and their screen order -----------------------------

        /// <summary>A plan's single category (<c>category</c>), empty when not set;
        /// an empty filter lets every plan through.</summary>
        public static bool InCategory(PlanItem x, string category)
        {
            // The trimmed category must match exactly, case included, so a plan without a category
            // passes only the empty filter.
            return String.IsNullOrEmpty(category) || (x.Category ?? "").Trim() == category;
        }

        /// <summary>Filters on where a plan applies.</summary>
        public static bool InApplies(PlanItem x, string filter)
        {
            return ManifestText.PlanAppliesMatches(x != null ? x.AppliesTo : "", filter);
        }

        /// <summary>The retired approval filters (REVIEW, IN_REVIEW, APPROVED), which now
        /// show the NOW list.</summary>
        public static bool IsOldApprovalFilter(string f)
        {
            // The value is trimmed and upper-cased, so a lower-case approved still counts as a
            // retired filter.
            f = (f ?? "").Trim().ToUpperInvariant();
            return f == "REVIEW" || f == "APPROVED" || f == "IN_REVIEW";
        }

        public static List<PlanItem> ItemsFor(List<PlanItem> items, string filter)
        {
            List<PlanItem> outp = new List<PlanItem>();
            if (items == null) return outp;
            // The filter is upper-cased here but not trimmed.
            string f = (filter ?? "").ToUpperInvariant();
            if (f == "NOW" || IsOldApprovalFilter(f))
            {
                // NOW collects non-target plans state by state in this fixed order, keeping the
                // incoming order within a state. ByVotes then reorders them by votes only when
                // some plan has votes.
                foreach (string state in new[] { "BLOCKED", "ACTIVE", "PLANNED", "IDEA" })
                    foreach (PlanItem x in items)
                        if (x != null && !x.IsTarget && x.Status == state) outp.Add(x);
                return ByVotes(outp);
            }
            if (f == "ARCHIVE")
            {
                foreach (string state in ArchiveStates)
                    foreach (PlanItem x in items)
                        if (x != null && !x.IsTarget && x.Status == state) outp.Add(x);
                // unknown statuses go to the archive
                foreach (PlanItem x in items)
                    if (x != null && !x.IsTarget && Bucket(x.Status) == "ARCHIVE"
                        && Array.IndexOf(ArchiveStates, x.Status) < 0) outp.Add(x);
                // The archive keeps the order of ArchiveStates followed by other archived
                // statuses, and it is never sorted by votes.
                return outp;
            }
            // Any other filter: ALL lists every plan, and any other value must equal a status
            // exactly, so an unknown filter gives an empty list.
            foreach (PlanItem x in items)
                if (x != null && !x.IsTarget && (f == "ALL" || x.Status == f)) outp.Add(x);
            return outp;
        }

        /// <summary>The category menu: the known categories in their own order, then any
        /// other category the plans use.</summary>
        public static List<string> CategoryMenuKeys(List<PlanItem> items)
        {
            // Known categories keep their own order, and any other category is appended in the
            // order in which plans first use it.
            List<string> keys = new List<string>(ManifestText.PlanCategories);
            if (items != null)
                foreach (PlanItem x in items)
                {
                    string c = (x.Category ?? "").Trim();
                    if (c.Length > 0 && !keys.Contains(c)) keys.Add(c);
                }
            return keys;
        }

        // ---- rules (environment items) ----------------------------------------

        public static List<PlanItem> Rules(List<PlanItem> items)
        {
            // Keeps the first item for each id. A null id counts as the empty id, so only one item
            // without an id survives.
            List<PlanItem> outp = new List<PlanItem>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            if (items != null)
                foreach (PlanItem x in items)
                    if (x != null && seen.Add(x.Id ?? "")) outp.Add(x);
            return outp;
        }

        public static int RuleCount(List<PlanItem> items)
        {
            return Rules(items).Count;
        }

        // ---- short codes and name resolution ----------------------------------

        static readonly System.Text.RegularExpressions.Regex CodeRe =
            new System.Text.RegularExpressions.Regex("^[2-9A-HJKMNP-Z]{4}(?:[2-9A-HJKMNP-Z]{2})?$");

        public static bool IsCode(string s)
        {
            // A code is four or six characters drawn from the digits 2 to 9 and the upper-case
            // letters other than I, L and O, so the input must already be upper-case and trimmed.
            return s != null && CodeRe.IsMatch(s);
        }

        /// <summary>Exact match, or the 6-character form when the link carries only the first 4.</summary>
        public static bool Names(string code, string reference)
        {
            // Both sides are trimmed and upper-cased, and a leading # on the reference is dropped.
            // For example, code ABCD23 matches #abcd and ABCD23 but not ABCD2, and a
            // four-character code never matches a six-character reference.
            string a = (code ?? "").Trim().ToUpperInvariant();
            string b = (reference ?? "").Trim().ToUpperInvariant();
            if (b.StartsWith("#", StringComparison.Ordinal)) b = b.Substring(1);
            if (!IsCode(a) || !IsCode(b)) return false;
            return a == b || (a.Length == 6 && b.Length == 4 && a.StartsWith(b, StringComparison.Ordinal));
        }

        // ---- badge words ------------------------------------------------------

        public static string PlanStateWord(PlanItem it)
        {
            return it == null ? "" : ManifestText.PlanStateLabel(it.Status);
        }

        /// <summary>BLOCKED gets a chip of its own wherever it also is not the state's title.</summary>
        public static bool ShowsBlockedBeside(PlanItem it)
        {
            // The extra chip appears only when PlanStateLabel does not already name BLOCKED
            // exactly Blocked.
            return it != null && it.Status == "BLOCKED" && PlanStateWord(it) != "Blocked";
        }

        // ---- copying ---------------------------------------------------------

        public static string PlanDescriptionText(PlanItem it)
        {
            // Rebuilds the marked description from the three stored parts: Reason becomes the Why:
            // paragraph and Description becomes the Notes: paragraph.
            return it == null ? "" : Txt(ComposeDescription(it.Objective, it.Reason, it.Description));
        }

        /// <summary>Joins the non-empty parts with blank lines and ends with a newline.</summary>
        static string Join(params string[] parts)
        {
            List<string> kept = new List<string>();
            foreach (string part in parts)
            {
                string p = (part ?? "").Trim();
                if (p.Length > 0) kept.Add(p);
            }
            // When every part is empty, the result is a single newline.
            return String.Join("\n\n", kept) + "\n";
        }

        static string Heading(string t)
        {
            return "# " + ManifestText.OneLine(t);
        }

        static string Section(string caption, string text)
        {
            string t = Txt(text);
            // An empty section is dropped together with its caption, so Join leaves no caption
            // without text.
            return t.Length == 0 ? "" : "## " + caption + "\n\n" + t;
        }

        public static string PlanCopyText(PlanItem it)
        {
            if (it == null) return "";
            List<string> st = new List<string>();
            // The status line collects the short code, status, category and applies-to, each only
            // when set, joined with a middle dot. A short code that fails IsCode is left out.
            if (IsCode(it.ShortCode)) st.Add(it.ShortCode);
            string word = PlanStateWord(it);
            if (word.Length > 0) st.Add("Status: " + word + (ShowsBlockedBeside(it) ? ", Blocked" : ""));
            string cat = ManifestText.PlanCategoryLabel(it.Category);
            if (cat.Length > 0) st.Add("Category: " + cat);
            string applies = ManifestText.PlanAppliesLabel(it.AppliesTo);
            if (applies.Length > 0) st.Add("Applies to: " + applies);
            // the byline between the heading and the sections names who put the plan forward
            return Join(
                Heading(it.Title),
                String.Join(" · ", st),
                ManifestText.PlanDrawerByLine(it),
                Section("Description", PlanDescriptionText(it)));
        }

        public static string RuleCopyText(PlanItem it)
        {
            if (it == null) return "";
            List<string> st = new List<string>();
            if (IsCode(it.ShortCode)) st.Add(it.ShortCode);
            // Every rule is marked Always applies, followed by the byline and the rule text.
            st.Add("Always applies");
            return Join(
                Heading(it.Title),
                String.Join(" · ", st),
                ManifestText.RuleDrawerByLine(it),
                Section("Rule", it.Description));
        }

        public static string RulesCopyText(List<PlanItem> items, string project)
        {
            // The heading names the project only when one is given.
            StringBuilder sb = new StringBuilder("# Rules" + (String.IsNullOrEmpty(project) ? "" : " - " + project)
                + "\n\nRules always apply, in every environment: agents follow them before every change, with no approval.\n");
            // Rules drops repeated ids before listing, and an empty list prints No rules yet.
            List<PlanItem> list = Rules(items);
            if (list.Count == 0) sb.Append("\nNo rules yet.\n");
            foreach (PlanItem r in list)
            {
                // Each rule becomes a bullet with its code in brackets and its byline in
                // parentheses, and each line of its text is indented by two spaces.
                sb.Append("\n- ").Append(IsCode(r.ShortCode) ? "[" + r.ShortCode + "] " : "").Append(Txt(r.Title));
                string meta = ManifestText.RuleByLine(r);
                if (meta.Length > 0) sb.Append(" (").Append(meta).Append(")");
                string d = Txt(r.Description);
                if (d.Length > 0)
                    foreach (string line in d.Split('\n')) sb.Append("\n  ").Append(line);
                sb.Append("\n");
            }
            // Trailing blank lines are trimmed, so the text ends in exactly one newline.
            return sb.ToString().TrimEnd() + "\n";
        }

        // ---- change detection (conservative: redraw only when state differs) --

        public static string Signature(List<PlanItem> items)
        {
            StringBuilder sb = new StringBuilder();
            // A null list gives the same empty signature as an empty list.
            if (items == null) return "";
            // Each value ends with the unit separator \x1f and each item with the record separator
            // \x1e, so text moving between adjacent fields or items changes the signature. Null
            // values are written as empty.
            Action<string> add = delegate(string s) { sb.Append(s ?? "").Append('\x1f'); };
            foreach (PlanItem it in items)
            {
                if (it == null) continue;
                // Only fields listed here trigger a redraw when they change, so a field the view
                // shows must appear in this list or its changes go unseen.
                foreach (string s in new[] { it.Id, it.Title, it.Objective, it.Status, it.Priority, it.Reason,
                    it.Description, it.Scope, it.Category, it.Name, it.Value, it.Version, it.Notes, it.UpdatedUtc,
                    it.Origin, it.OriginRef, it.ShortCode, it.AppliesTo,
                    it.ProposerType, it.ProposerLabel, it.ProposerFullName, it.PublishedUtc, it.ImplementationNote })
                    add(s);
                add(it.ProposerAgent ? "1" : "0");
                add(it.Order.ToString(CultureInfo.InvariantCulture));
                add(it.IsTarget ? "T" : "");
                foreach (List<string> list in new[] { it.DoNot, it.Incompatible, it.Paths, it.Dependencies, it.Areas })
                {
                    // A | marker before each list stops an entry moved from one list to the next
                    // from producing the same signature; every list must be non-null.
                    add("|");
                    foreach (string s in list) add(s);
                }
                // Vote changes are included through VotesSignature, which is empty for a plan
                // without votes.
                add(VotesSignature(it.Votes));
                sb.Append('\x1e');
            }
            return sb.ToString();
        }
    }
}
