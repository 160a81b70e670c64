/*
 * Reads one project's roadmap plans and deployment rules from the coordination server with "get",
 * turns the JSON into Item lists sorted for display, and builds the "amend", "vote" and rule-check
 * bodies by joining strings, with MiniJson.Q quoting the values. Success is decided only in Post
 * and in the vote and check parsers, and each needs a 2xx status, a parsable object and a literal
 * "ok":true in the raw body. Callers read with List first and pass its Revision as
 * expected_program_revision on every write, so the server can refuse a write made against a stale
 * view. The remaining helpers are pure: signatures, labels, splitting and composing descriptions,
 * and validation. They keep no state and run without the network.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra;

/*
ROADMAP AND RULES CLIENT COMMUNICATION

- Every request is a POST to /coord/program.php with the session bearer and
  "action" inside the JSON body. Writes are never retried silently: each user
  action sends one request. "ERR_PROGRAM_MOVED" means the project changed under
  the screen: the page refreshes and the user decides what to do next.
- "get": program_revision, planning_revision / environment_revision,
  planning{target_state?, items[]}, environment{items_by_scope{STAGING[],PRODUCTION[]}}.
  Unknown fields are ignored.
- "amend": project, target (planning|environment), op (add|update|retire),
  item_id, fields, reason and expected_program_revision. New ids are made by this
  client (RDM-Uyyyymmddhhmmss-HHHH / ENV-Uyyyymmddhhmmss-HHHH, in UTC).
- "vote": casts or withdraws the current session's vote on a plan.
- The suggestion check posts project, section, text and optional exclude_id and
  scope to /coord/rule-check.php and accepts only a new, duplicate or conflict
  verdict; any other answer is shown as a failure and the text stays untouched.
*/

internal static class ProjectPlanClient
{
    /// <summary>
    /// Fixed id of the synthetic target-state item that Parse puts first in a roadmap list. It
    /// never comes from the server, so NextOrder and HasVotes skip that item by IsTarget, not by
    /// this id.
    /// </summary>
    internal const string TargetId = "ROADMAP-TARGET";
    /// <summary>
    /// Shown by VotesText when a summary exists but its count is zero or below. A missing summary
    /// shows nothing instead.
    /// </summary>
    internal const string NoVotesText = "No votes yet";
    /// <summary>
    /// Shown for every vote refusal that ParseVote classes as a conflict (HTTP 409 or 404,
    /// ERR_PLAN_COMPLETED or ERR_NO_ITEM), in place of the server's own message.
    /// </summary>
    internal const string VoteChangedText = "This plan changed while you were reading it: the page now shows it as it is.";
    /// <summary>
    /// Shown when ParseVote classes a refusal as forbidden. A conflict is checked first, so a 404
    /// that carries a role code still shows the changed-plan text.
    /// </summary>
    internal const string VoteForbiddenText = "You can read this plan, but you cannot vote on it here.";

    /// <summary>
    /// Per-request timeout for the program.php calls (get, amend, vote). The rule check passes its
    /// own, longer value.
    /// </summary>
    private const int TimeoutMs = 30000;

    // Rules are short: one title line and one short body. This client refuses
    // longer ones before anything is sent.
    internal const int RuleTitleMax = 200;
    /// <summary>
    /// ValidateRule and ValidatePlan measure both limits in UTF-8 bytes after Txt trimming, so
    /// accented letters or emoji reach them sooner than the character count suggests. RuleTitleMax
    /// also caps plan titles.
    /// </summary>
    internal const int RuleTextMax = 8000;
    internal const string RuleHint = "What agents must always do, or never do, here. Rules need no approval: they apply from the moment you save them.";

    // The form shows a roadmap plan's description as ONE text, but it holds up
    // to three paragraphs: the main description (objective), a "Why:" paragraph
    // (reason) and a "Notes:" paragraph (notes), each under its own literal mark.
    // The main description takes no mark: it is the first paragraph, whatever it
    // holds.
    internal const string WhyMark = "Why:";
    /// <summary>
    /// SplitDescription matches both marks case-insensitively and only at the start of a paragraph.
    /// ComposeDescription always writes them as "Why: " and "Notes: ", so splitting what it
    /// composed gives the same parts back. The exception is an objective whose own paragraph starts
    /// with "Why:", which would be split off as a reason.
    /// </summary>
    internal const string NotesMark = "Notes:";

    // Statuses and priorities as stored; Label falls back to the key itself for
    // anything unknown.
    internal static readonly string[] PlanStates = { "ACTIVE", "BLOCKED", "PLANNED", "IDEA", "COMPLETED", "SUPERSEDED", "ABANDONED" };
    /// <summary>
    /// Must stay parallel to PlanStates by index for Label. The order of PlanStates is also the
    /// state order Parse sorts plans by, so reordering it changes the order in which plans are
    /// listed.
    /// </summary>
    internal static readonly string[] PlanStateLabels = { Sem.PlanStateLabel("ACTIVE"), Sem.PlanStateLabel("BLOCKED"), Sem.PlanStateLabel("PLANNED"), Sem.PlanStateLabel("IDEA"), Sem.PlanStateLabel("COMPLETED"), Sem.PlanStateLabel("SUPERSEDED"), Sem.PlanStateLabel("ABANDONED") };
    /// <summary>
    /// Parallel to PriorityLabels by position: Label finds the key's index here and takes the label
    /// at that same index, so both arrays must keep the same length and order.
    /// </summary>
    internal static readonly string[] Priorities = { "HIGH", "MEDIUM", "LOW", "CRITICAL" };
    internal static readonly string[] PriorityLabels = { "High", "Medium", "Low", "Critical" };
    /// <summary>
    /// Parse reads rule arrays only under these two keys, STAGING first, so rules under any other
    /// key in items_by_scope are not listed. ValidateRule refuses any other scope on input.
    /// </summary>
    internal static readonly string[] RuleScopes = { "STAGING", "PRODUCTION" };
    internal static readonly string[] RuleScopeLabels = { "Staging", "Production" };

    /// <summary>Full content signature: any visible change (including the
    /// target and its incompatibility list) changes the string. Wire status
    /// and priority, keys included: the key is the STORED value, and on a
    /// card it is the only honest word when a newer client wrote one this
    /// one does not know.</summary>
    internal static string Signature(List<Item> items)
    {
        // Each field is followed by the unit separator 0x1f and each item by the record separator
        // 0x1e, so neighbouring values cannot merge: "ab" then "c" differs from "a" then "bc".
        // Null items are skipped and null fields count as empty.
        StringBuilder sb = new StringBuilder();
        if (items == null) return "";
        Action<string> f = x => sb.Append(x ?? "").Append('\x1f');
        foreach (Item it in items)
        {
            if (it == null) continue;
            foreach (string s in new[] { it.Id, it.Title, it.Objective, it.Status, it.Priority, it.Reason, it.Description, it.Scope, it.Category, it.Name, it.Value, it.Version, it.Source, it.Availability, it.Notes, it.UpdatedUtc, it.Origin, it.OriginRef, it.ShortCode, it.AppliesTo, it.ProposerType, it.ProposerLabel, it.ProposerFullName, it.PublishedUtc, it.ImplementationNote }) f(s);
            // The flag and order are written as fixed tokens and invariant-culture digits, so the
            // string does not depend on the machine's locale.
            f(it.ProposerAgent ? "1" : "0");
            f(it.Order.ToString(System.Globalization.CultureInfo.InvariantCulture));
            f(it.IsTarget ? "T" : "");
            // A "|" marker opens each list, so a value moved from one list to the next (for
            // example from Paths to Evidence) still changes the signature.
            foreach (var g in new[] { it.DoNot, it.Incompatible, it.Paths, it.Evidence, it.Dependencies, it.Areas }) { f("|"); foreach (string x in g) f(x); }
            // A null vote summary adds an empty field and a present one adds its own signature, so
            // a summary appearing or disappearing counts as a change.
            f(VotesSignature(it.Votes));
            sb.Append('\x1e');
        }
        return sb.ToString();
    }

    /// <summary>Label of a stored key. An unknown key is shown as itself: a
    /// status or priority a newer client wrote must never reach the DDBB renamed.</summary>
    internal static string Label(string[] keys, string[] labels, string key)
    {
        // A null key is looked up as "" and returned as "". For example Label(Priorities,
        // PriorityLabels, "LOW") gives "Low", while an unknown "URGENT" comes back unchanged.
        int i = Array.IndexOf(keys, key ?? "");
        return i < 0 ? (key ?? "") : labels[i];
    }

    /// <summary>Tab bucket from the STORED key (or a legacy one): in progress is
    /// NOW, anything else is ARCHIVE, so a plan this client has never heard of
    /// lands in the archive, never in NOW.</summary>
    internal static string Bucket(string status)
    {
        // The split rests entirely on Sem.PlanInProgress, and the result is always one of the two
        // literal keys.
        return Sem.PlanInProgress(status) ? "NOW" : "ARCHIVE";
    }

    /// <example>NewId(PlanKind.Planning, utc, rnd) gives "RDM-U20260720083100-3FA2"</example>
    internal static string NewId(PlanKind k, DateTime utc, int rnd)
    {
        // Only the low 16 bits of rnd are kept and printed as four uppercase hex digits with
        // leading zeros, so rnd 10 gives "000A" and 0x13FA2 gives "3FA2". utc is formatted as
        // given, not converted, so the caller must pass a UTC time for the id to follow the
        // documented form. Two ids made in the same second collide only when those 16 bits match.
        return (k == PlanKind.Planning ? "RDM-U" : "ENV-U") + utc.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "-" + ((rnd & 0xffff).ToString("X4", System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>Comma/semicolon/newline separated list, deduplicated, trimmed.</summary>
    internal static List<string> SplitList(string s) { List<string> o = new List<string>(); foreach (string p in (s ?? "").Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) { string v = p.Trim(); if (v.Length > 0 && !o.Contains(v)) o.Add(v); } return o; }

    /// <summary>Local date of an ISO UTC time ("" when it cannot be read).</summary>
    internal static string DateLabel(string iso)
    {
        DateTime t;
        // AssumeUniversal reads a time without an offset as UTC, and AdjustToUniversal returns the
        // result in UTC. A time late in the UTC day can therefore show as the next day in a zone
        // ahead of UTC once ToLocalTime runs.
        if (string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out t)) return "";
        // Uses Sem.En and a pattern giving the day without a leading zero, the abbreviated month
        // and the four-digit year.
        return t.ToLocalTime().ToString("d MMM yyyy", Sem.En);
    }

    /// <summary>
    /// Shared by List and Write. It sends one POST to program.php with no retry and returns the
    /// parsed object only on success. On failure it returns null, with error holding the text to
    /// show and code holding the server's code, or "transport" when no answer arrived.
    /// </summary>
    private static Dictionary<string, object> Post(string bearer, string body, out string error, out string code)
    {
        error = ""; code = "";
        ApiResponse r = RemoteApi.PostJson("/coord/program.php", body, bearer, TimeoutMs);
        // A null response is treated as a transport failure too, so this branch never leaves code
        // empty.
        if (r == null || r.TransportError) { error = "GalsaTra could not reach the server. Check the connection and try again."; code = "transport"; return null; }
        Dictionary<string, object> o = MiniJson.ParseObject(r.RawBody ?? "");
        // Success needs all three: a 2xx status, a body MiniJson can parse as an object, and the
        // exact text "ok":true found by an ordinal substring search in the raw body.
        if (r.HttpStatus >= 200 && r.HttpStatus < 300 && (r.RawBody ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) != -1 && o != null) return o;
        // On any failure the code and message are read from the body whenever it parses, even
        // under a 2xx status that lacks "ok":true.
        code = o != null ? MiniJson.Str(o, "code") : "";
        string server = o != null ? MiniJson.Str(o, "message") : "";
        error = ErrorText(code, server, r.HttpStatus);
        return null;
    }

    /// <summary>Human text for a refused request: known codes get their own text,
    /// otherwise the server's own message wins when present, otherwise the status
    /// and the code are shown for support.</summary>
    internal static string ErrorText(string code, string serverMessage, int http)
    {
        // A null code behaves like an empty one and reaches the default branch. The server message
        // is then used if present; otherwise the text is "The server refused the request (HTTP
        // 500)." with no code part.
        string c = code ?? "";
        switch (c)
        {
            case "ERR_CAPABILITY":
            case "ERR_FORBIDDEN_ROLE": return "You can read this page, but only the project's owner and managers can change it. Ask the project owner.";
            case "ERR_UNAUTHORIZED": return "Your GalsaTra session has expired: sign in again.";
            case "ERR_PROGRAM_MOVED": return "Someone changed the project while you were editing: the page has been refreshed. Check it and try again.";
            case "ERR_NOT_FOUND":
            case "ERR_PROJECT_NOT_FOUND": return "This project is not available to your account.";
            default:
                if (!string.IsNullOrEmpty(serverMessage)) return serverMessage;
                break;
        }
        return "The server refused the request (HTTP " + http + (string.IsNullOrEmpty(code) ? "" : ", " + code) + ").";
    }

    // ------------------------- Read -------------------------

    internal sealed record Item
    {
        // A record only so the app's sample data can use `with`; equality stays by reference.
        public bool Equals(Item? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// True only on the item Parse builds from planning.target_state, whose Id is TargetId and
        /// Status "TARGET". That item carries no order and no votes.
        /// </summary>
        public bool IsTarget;
        /// <summary>
        /// Every field starts as "" or an empty list, so Signature, Matches and the body builders
        /// read them without null checks. One class holds both plans and rules, and the fields a
        /// kind does not use stay empty.
        /// </summary>
        public string Id = "";
        public string Title = "";
        public string Objective = "";
        public string Status = "";
        public string Priority = "";
        public string Reason = "";
        public string Description = "";
        /// <summary>
        /// Taken from the server's "order", 0 when absent. Parse sorts by it within a state, and
        /// NextOrder goes one past the highest.
        /// </summary>
        public int Order;
        public List<string> Incompatible = new List<string>(); // forbids (ids/queries)
        public List<string> DoNot = new List<string>();        // do_not (prose constraints)
        public List<string> Paths = new List<string>();
        public List<string> Evidence = new List<string>();
        public List<string> Dependencies = new List<string>();
        public List<string> Areas = new List<string>();
        // environment (deploy rules)
        public string Scope = "";
        public string Category = "";
        public string Name = "";
        public string Value = "";
        public string Version = "";
        public string Source = "";
        public string Availability = "";
        public string Notes = "";
        public string UpdatedUtc = "";
        public string Origin = "";          // USER | AI_SUGGESTION | SYSTEM | UNKNOWN
        public string OriginRef = "";       // suggestion id when Origin == AI_SUGGESTION
        public string ShortCode = "";
        // ALL | STAGING | PRODUCTION
        public string AppliesTo = "";
        /// <summary>
        /// Filled by Provenance in one of three ways: type "GALSATRA" with a fixed label, "PERSON"
        /// with the server's one-line label, or all empty when proposed_by is absent or has
        /// neither.
        /// </summary>
        public string ProposerType = "", ProposerLabel = "", ProposerFullName = "";
        /// <summary>
        /// Set only for a PERSON proposer whose proposed_by.agent is a JSON true.
        /// </summary>
        public bool ProposerAgent;
        public string ProposerRef = "";
        public string PublishedUtc = "";
        public string ImplementationNote = "";
        // Public vote summary. Null whenever the server did not offer it: "not shown",
        // never an empty voters list, which reads as "nobody has voted yet".
        public Votes Votes;
    }

    /// <summary>
    /// Result of List. When the request failed, Ok is false and Error holds the text. Otherwise
    /// Revision is program_revision, SectionRevision is the planning or environment revision for
    /// the kind asked, and Items is the parsed list with the target first for roadmaps.
    /// </summary>
    internal sealed class ListResult
    {
        public bool Ok;
        public int Revision;
        public int SectionRevision;
        /// <summary>
        /// True only when data.exists is a JSON true; a missing or non-boolean value reads as
        /// false.
        /// </summary>
        public bool Exists;
        public string Error = "";
        public List<Item> Items = new List<Item>();
        /// <summary>environment.retired_total: how many rules were removed (the app's Rules page).</summary>
        public int RetiredTotal;
    }

    /// <summary>
    /// Result of Write. Moved marks ERR_PROGRAM_MOVED so the caller can refresh, and Code keeps the
    /// server's code even when Ok was forced to true.
    /// </summary>
    internal sealed class WriteResult
    {
        public bool Ok;
        public bool Moved;
        public string Code = "";
        public string Error = "";
        /// <summary>
        /// program_revision_after from the reply, or -1 when the write failed or the reply did not
        /// carry it.
        /// </summary>
        public int Revision = -1;
    }

    /// <summary>
    /// A voter as sent by the server. People never keeps one whose Label and Ref are both empty.
    /// </summary>
    internal sealed class Person
    {
        public string Ref = "";
        public string Label = "";
        public string Utc = "";
    }

    /// <summary>
    /// Built by ParseVotes. Count comes from the server's count and falls back to the number of
    /// voters only when count is absent, so it can exceed the names listed.
    /// </summary>
    internal sealed class Votes
    {
        public int Count;
        public bool YouVoted;
        public bool CanVote;
        public string LastModifiedUtc = "";
        public List<Person> Voters = new List<Person>();
        internal Votes Clone() { Votes v = (Votes)MemberwiseClone(); v.Voters = new List<Person>(Voters); return v; }
    }

    /// <summary>"get". section planning|environment; k only decides which
    /// key the server returns (and which section_revision we adopt).</summary>
    internal static ListResult List(string bearer, string project, PlanKind k)
    {
        // Only the project is quoted through MiniJson.Q; the section is one of two fixed literals.
        // A reply without a data object still returns Ok true with an empty list and zero
        // revisions, because Parse returns at once on null.
        ListResult res = new ListResult();
        string err, scode;
        Dictionary<string, object> o = Post(bearer, "{\"action\":\"get\",\"project\":" + MiniJson.Q(project) + ",\"section\":\"" + (k == PlanKind.Planning ? "planning" : "environment") + "\"}", out err, out scode);
        if (o == null) { res.Error = err; return res; }
        Parse(MiniJson.Obj(o, "data"), k, res);
        res.Ok = true;
        return res;
    }

    /// <summary>
    /// Keeps only the string elements of the array and drops numbers, nulls and objects. A missing
    /// key gives an empty list, never null, which Item's list fields rely on.
    /// </summary>
    private static List<string> Strs(Dictionary<string, object> o, string k)
    {
        List<string> l = new List<string>();
        List<object> a = MiniJson.Arr(o, k);
        if (a != null) foreach (object v in a) if (v is string) l.Add((string)v);
        return l;
    }

    /// <summary>Planning items arrive as {id, short_code, title, category, objective,
    /// status, priority, reason, description, order, forbids, affected_paths,
    /// dependencies, affected_areas, updated_utc, origin, origin_ref, applies_to,
    /// implementation_note, do_not, votes}. An empty "objective" falls back to the
    /// older target_state key. Rules arrive per scope in items_by_scope, with
    /// title (or name) and text (or value).</summary>
    internal static void Parse(Dictionary<string, object> data, PlanKind k, ListResult r)
    {
        // Fills r in place. Revision and Exists are read for both kinds, then only the branch for
        // k runs, so data for the other section is ignored. Missing numbers read as 0.
        if (data == null) return;
        r.Revision = (int)MiniJson.Num(data, "program_revision", 0);
        object ex;
        r.Exists = data.TryGetValue("exists", out ex) && ex is bool && (bool)ex;
        if (k == PlanKind.Planning)
        {
            r.SectionRevision = (int)MiniJson.Num(data, "planning_revision", 0);
            Dictionary<string, object> planning = MiniJson.Obj(data, "planning");
            if (planning == null) return;
            // When a target state is present it becomes the first item, ahead of the sorted plans.
            // Its statement goes into Objective and its forbids list into Incompatible.
            Dictionary<string, object> t = MiniJson.Obj(planning, "target_state");
            if (t != null)
            {
                r.Items.Add(new Item
                {
                    Id = TargetId,
                    IsTarget = true,
                    Title = "Target state",
                    Objective = MiniJson.Str(t, "statement"),
                    Status = "TARGET",
                    Incompatible = Strs(t, "forbids"),
                });
            }
            List<object> arr = MiniJson.Arr(planning, "items");
            List<Item> ps = new List<Item>();
            if (arr != null) foreach (object v in arr)
                {
                    Dictionary<string, object> it = v as Dictionary<string, object>;
                    // Array entries that are not objects are skipped without notice.
                    if (it == null) continue;
                    string desc = MiniJson.Str(it, "objective");
                    if (desc.Length == 0) desc = MiniJson.Str(it, "target_state");
                    ps.Add(Provenance(it, new Item
                    {
                        Id = MiniJson.Str(it, "id"),
                        ShortCode = MiniJson.Str(it, "short_code"),
                        Title = MiniJson.Str(it, "title"),
                        Category = MiniJson.Str(it, "category"),
                        Objective = desc,
                        Status = MiniJson.Str(it, "status"),
                        Priority = MiniJson.Str(it, "priority"),
                        Reason = MiniJson.Str(it, "reason"),
                        Description = MiniJson.Str(it, "description"),
                        Order = (int)MiniJson.Num(it, "order", 0),
                        Incompatible = Strs(it, "forbids"),
                        Paths = Strs(it, "affected_paths"),
                        Dependencies = Strs(it, "dependencies"),
                        Areas = Strs(it, "affected_areas"),
                        UpdatedUtc = MiniJson.Str(it, "updated_utc"),
                        Origin = MiniJson.Str(it, "origin"),
                        OriginRef = MiniJson.Str(it, "origin_ref"),
                        AppliesTo = MiniJson.Str(it, "applies_to"),
                        ImplementationNote = MiniJson.Str(it, "implementation_note"),
                        DoNot = Strs(it, "do_not"),
                        Votes = ParseVotes(MiniJson.Obj(it, "votes")),
                    }));
                }
            // By state first, in the project's own lifecycle order (PlanStates, unknown
            // states last), then by order, then by id.
            ps.Sort((a, b) =>
            {
                // Unknown statuses map to 99, after all seven known ones. For example, PLANNED
                // (index 2) with order 5 sorts before IDEA (index 3) with order 1. Two different
                // unknown statuses tie on state and are ordered by order and then by ordinal id,
                // so the result does not depend on the input order.
                int x = Array.IndexOf(PlanStates, a.Status), y = Array.IndexOf(PlanStates, b.Status);
                if (x < 0) x = 99;
                if (y < 0) y = 99;
                if (x != y) return x.CompareTo(y);
                if (a.Order != b.Order) return a.Order.CompareTo(b.Order);
                return string.CompareOrdinal(a.Id, b.Id);
            });
            r.Items.AddRange(ps);
            return;
        }
        // Rules carry no state or order: they are listed STAGING first, then PRODUCTION, each in
        // the order the server sent them.
        r.SectionRevision = (int)MiniJson.Num(data, "environment_revision", 0);
        Dictionary<string, object> env = MiniJson.Obj(data, "environment");
        Dictionary<string, object> byScope = env == null ? null : MiniJson.Obj(env, "items_by_scope");
        if (byScope == null) return;
        foreach (string sc in RuleScopes)
        {
            List<object> rs = MiniJson.Arr(byScope, sc);
            if (rs == null) continue;
            foreach (object v in rs)
            {
                Dictionary<string, object> ru = v as Dictionary<string, object>;
                if (ru == null) continue;
                string rt = MiniJson.Str(ru, "title"); if (rt.Length == 0) rt = MiniJson.Str(ru, "name");
                // The title falls back to "name" only when "title" is empty, but the text falls
                // back to "value" only when the "text" key is absent. A rule sent with "text":""
                // therefore stays empty even if value holds something.
                string rx = ru.ContainsKey("text") ? MiniJson.Str(ru, "text") : MiniJson.Str(ru, "value");
                r.Items.Add(Provenance(ru, new Item
                {
                    Id = MiniJson.Str(ru, "id"),
                    ShortCode = MiniJson.Str(ru, "short_code"),
                    Scope = sc,
                    Title = rt,
                    Description = rx,
                    UpdatedUtc = MiniJson.Str(ru, "updated_utc"),
                }));
            }
        }
    }

    /// <summary>Proposer and publication fields, read the same way for plans and rules.</summary>
    internal static Item Provenance(Dictionary<string, object> x, Item it)
    {
        // Changes and returns the same item, so it can wrap an object initializer. The type is
        // matched after trimming and upper-casing. A non-GALSATRA proposer with an empty one-line
        // label leaves every proposer field empty.
        Dictionary<string, object> pb = MiniJson.Obj(x, "proposed_by");
        if (pb != null)
        {
            string typ = MiniJson.Str(pb, "type").Trim().ToUpperInvariant();
            string lab = RowBadges.OneLine(MiniJson.Str(pb, "label"));
            // A GALSATRA proposer gets the fixed label, and any label, ref or agent flag the server
            // sent with it is ignored.
            if (typ == "GALSATRA") { it.ProposerType = typ; it.ProposerLabel = "GalsaTra"; }
            else if (lab.Length > 0)
            {
                it.ProposerType = "PERSON"; it.ProposerLabel = lab;
                it.ProposerRef = MiniJson.Str(pb, "person_ref").Trim();
                it.ProposerFullName = RowBadges.OneLine(MiniJson.Str(pb, "full_name"));
                object ag; it.ProposerAgent = pb.TryGetValue("agent", out ag) && ag is bool && (bool)ag;
            }
        }
        // published_utc is read whether or not proposed_by is present.
        it.PublishedUtc = MiniJson.Str(x, "published_utc").Trim();
        return it;
    }

    /// <summary>
    /// Only a JSON boolean true counts. The string "true", the number 1, a missing key or a null
    /// object all give false.
    /// </summary>
    private static bool Flag(Dictionary<string, object> o, string k) { object v; return o != null && o.TryGetValue(k, out v) && v is bool && (bool)v; }

    /// <summary>The people who voted: objects {person_ref, label, utc}, or bare label strings.
    /// Empty entries are skipped and the same person is kept once.</summary>
    private static List<Person> People(Dictionary<string, object> o, string k)
    {
        // Each entry is either an object or a bare string taken as a label. For example,
        // [{"person_ref":"p1","label":"Reviewer"},"reviewer"] keeps one person, because SamePerson
        // compares labels when one side has no ref.
        List<Person> r = new List<Person>();
        List<object> a = MiniJson.Arr(o, k);
        if (a != null) foreach (object v in a)
            {
                Person p;
                Dictionary<string, object> d = v as Dictionary<string, object>;
                if (d != null) p = new Person { Ref = MiniJson.Str(d, "person_ref").Trim(), Label = RowBadges.OneLine(MiniJson.Str(d, "label")), Utc = MiniJson.Str(d, "utc").Trim() };
                else if (v is string) p = new Person { Label = RowBadges.OneLine((string)v) };
                else continue;
                if (p.Label.Length == 0 && p.Ref.Length == 0) continue;
                // The first occurrence wins and keeps its utc. Later duplicates are dropped even
                // if they carry a ref the first one lacked.
                if (!r.Exists(y => SamePerson(y, p))) r.Add(p);
            }
        return r;
    }

    /// <summary>Same reviewer twice: the same ref, or, when one side lacks it, the same label.</summary>
    internal static bool SamePerson(Person a, Person b)
    {
        if (a == null || b == null) return false;
        // Refs decide whenever both sides have one, so two people with the same label but
        // different refs stay apart. Labels decide only when a ref is missing, and two empty
        // labels never match. Both comparisons ignore case.
        if (a.Ref.Length > 0 && b.Ref.Length > 0) return string.Equals(a.Ref, b.Ref, StringComparison.OrdinalIgnoreCase);
        return a.Label.Length > 0 && string.Equals(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
    }

    internal static Votes ParseVotes(Dictionary<string, object> o)
    {
        // A missing votes object gives null, which the card reads as "not shown", not as zero
        // votes.
        if (o == null) return null;
        Votes v = new Votes { YouVoted = Flag(o, "you_voted"), CanVote = Flag(o, "can_vote"), LastModifiedUtc = MiniJson.Str(o, "last_modified_utc").Trim(), Voters = People(o, "voters") };
        // Voters is already filled by the initializer, so it serves as the default count. No count
        // with two voters gives 2, and a count of -3 gives 0.
        v.Count = Math.Max(0, (int)MiniJson.Num(o, "count", v.Voters.Count));
        return v;
    }

    /// <summary>Everything the user can SEE in one vote summary, so any change is detectable. "|v"
    /// opens each voter entry.</summary>
    internal static string VotesSignature(Votes v)
    {
        if (v == null) return "";
        // Layout is "V", the count, "/", the last-modified time, "/Y" or "/N" for your vote, then
        // "C" or "R" for whether you can vote. Two votes, voted, can vote and no time give
        // "V2//YC", followed by "|v:ref:label" per voter in list order.
        StringBuilder sb = new StringBuilder("V").Append(v.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('/').Append(v.LastModifiedUtc).Append(v.YouVoted ? "/Y" : "/N").Append(v.CanVote ? "C" : "R");
        foreach (Person p in v.Voters) sb.Append("|v:").Append(p.Ref).Append(':').Append(p.Label);
        return sb.ToString();
    }

    internal static bool HasVotes(IEnumerable<Item> items)
    {
        // The target item is ignored. One plan with a non-null summary is enough, even if its
        // count is zero.
        if (items != null) foreach (Item x in items) if (x != null && !x.IsTarget && x.Votes != null) return true;
        return false;
    }

    internal static int VoteCount(Item it)
    {
        // Plans without a summary count as 0, so ByVotes sorts them with the plans that have zero
        // votes.
        return it == null || it.Votes == null ? 0 : it.Votes.Count;
    }

    internal static string VoteCountText(Votes v)
    {
        // Empty for a missing summary, so a card can tell "not shown" apart from "0".
        return v == null ? "" : v.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string Names(List<Person> l)
    {
        List<string> n = new List<string>();
        // A voter without a label is shown by its ref; People keeps only entries that have at
        // least one of the two.
        foreach (Person p in l) n.Add(p.Label.Length > 0 ? p.Label : p.Ref);
        return string.Join(", ", n.ToArray());
    }

    /// <summary>Exactly what the card says: "No votes yet", then the count and the names that
    /// were sent. Never the rest of the project's people.</summary>
    internal static string VotesText(Votes v)
    {
        if (v == null) return "";
        // The count decides, not the voters list. A count of 3 with one name gives "3 votes ·
        // name", a count of 1 gives "1 vote", and a count of 0 gives the no-votes text even if
        // names were sent.
        if (v.Count <= 0) return NoVotesText;
        string n = v.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + (v.Count == 1 ? " vote" : " votes");
        return v.Voters.Count > 0 ? n + " · " + Names(v.Voters) : n;
    }

    /// <summary>"Most voted" ISO time: the last vote's, falling back to when the plan itself was
    /// edited.</summary>
    internal static string LastModifiedUtc(Item it)
    {
        if (it == null) return "";
        // An empty or missing vote time falls back to the plan's own trimmed updated_utc, and a
        // null item gives "".
        string v = it.Votes == null ? "" : it.Votes.LastModifiedUtc;
        return v.Length > 0 ? v : (it.UpdatedUtc ?? "").Trim();
    }

    /// <summary>Most voted first, and when two plans tie, the one whose last interaction is most
    /// recent first; otherwise the given order stays.</summary>
    internal static List<Item> ByVotes(List<Item> items)
    {
        // Works on a copy, so the caller's list keeps its order. When no plan has a summary, the
        // copy comes back unsorted and keeps Parse's order by state, then order.
        List<Item> l = new List<Item>(items == null ? new List<Item>() : items);
        if (!HasVotes(l)) return l;
        Dictionary<Item, int> pos = new Dictionary<Item, int>();
        // List.Sort is not stable, so each item's starting index is recorded and used as the last
        // tie-breaker to keep equal plans in their given order.
        for (int i = 0; i < l.Count; i++) pos[l[i]] = i;
        l.Sort((a, b) =>
        {
            // b is compared with a, not a with b, so higher counts come first.
            int c = VoteCount(b).CompareTo(VoteCount(a));
            if (c != 0) return c;
            // Both times go through RowBadges.Utc and are compared ordinally as round-trip "o"
            // strings, again b before a, so the more recent interaction comes first.
            c = string.CompareOrdinal(RowBadges.Utc(LastModifiedUtc(b)).ToString("o", System.Globalization.CultureInfo.InvariantCulture), RowBadges.Utc(LastModifiedUtc(a)).ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            if (c != 0) return c;
            return pos[a].CompareTo(pos[b]);
        });
        return l;
    }

    /// <summary>{"action":"vote","project":..,"item_id":..,"vote":true|false}: cast or withdraw the
    /// current session's vote on a roadmap plan. The plan's own id, never the aggregate card key.</summary>
    internal static string VoteBody(string project, string itemId, bool vote)
    {
        // Only the project and the item id are quoted. vote is written as a bare JSON boolean:
        // true casts the vote and false withdraws it.
        return "{\"action\":\"vote\",\"project\":" + MiniJson.Q(project ?? "") + ",\"item_id\":" + MiniJson.Q(itemId ?? "") + ",\"vote\":" + (vote ? "true" : "false") + "}";
    }

    internal sealed class VoteResult
    {
        /// <summary>
        /// True only for a 2xx reply that carries "ok":true. Votes can still be null then, if the
        /// reply held no summary.
        /// </summary>
        public bool Ok;
        /// <summary>Request rejected because the plan changed under it: reload before showing.</summary>
        public bool Conflict;
        /// <summary>The session may read the plan but not vote on it.</summary>
        public bool Forbidden;
        public string Code = "";
        public string Error = "";
        /// <summary>
        /// The status as received, or 0 when no response object came back.
        /// </summary>
        public int Http;
        public Votes Votes;
    }

    /// <summary>Pure parser, so the failure handling is testable without a network or a GUI. A
    /// response that does not carry the documented shape is a failure, never a vote nobody
    /// recorded.</summary>
    internal static VoteResult ParseVote(int http, string raw, bool transport)
    {
        // transport is checked first, so a transport failure never looks at http or raw.
        VoteResult r = new VoteResult { Http = http };
        if (transport) { r.Code = "transport"; r.Error = "GalsaTra could not reach the server. Check the connection and try again."; return r; }
        Dictionary<string, object> o = MiniJson.ParseObject(raw ?? "");
        if (http >= 200 && http < 300 && o != null && (raw ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) != -1)
        {
            r.Ok = true;
            Dictionary<string, object> d = MiniJson.Obj(o, "data");
            // The summary is looked for at data.votes, then at a top-level votes, then in data
            // itself when data has a count key. If none is found, Ok stays true and Votes is null.
            Dictionary<string, object> v = MiniJson.Obj(d, "votes") ?? MiniJson.Obj(o, "votes");
            if (v == null && d != null && d.ContainsKey("count")) v = d;
            r.Votes = ParseVotes(v);
            return r;
        }
        r.Code = o != null ? MiniJson.Str(o, "code") : "";
        // The plan changed or left under this screen: the caller reloads.
        r.Conflict = r.Code == "ERR_PLAN_COMPLETED" || r.Code == "ERR_NO_ITEM" || http == 409 || http == 404;
        // Conflict is decided first and rules out Forbidden, so a 404 carrying ERR_CAPABILITY
        // counts as a conflict and the caller reloads.
        r.Forbidden = !r.Conflict && (r.Code == "ERR_VOTES_PEOPLE_ONLY" || r.Code == "ERR_CAPABILITY" || r.Code == "ERR_FORBIDDEN_ROLE" || http == 403);
        // Only refusals that are neither conflict nor forbidden fall back to ErrorText, so
        // ERR_UNAUTHORIZED still asks the user to sign in again.
        r.Error = r.Conflict ? VoteChangedText : (r.Forbidden ? VoteForbiddenText : ErrorText(r.Code, o != null ? MiniJson.Str(o, "message") : "", http));
        return r;
    }

    /// <summary>One request, never silently retried.</summary>
    internal static VoteResult Vote(string bearer, string body)
    {
        // Calls PostJson directly rather than Post so ParseVote can classify the refusal itself. A
        // null response is passed on as transport with status 0.
        ApiResponse r = RemoteApi.PostJson("/coord/program.php", body, bearer, TimeoutMs);
        return ParseVote(r != null ? r.HttpStatus : 0, r != null ? r.RawBody : "", r == null || r.TransportError);
    }

    internal static int NextOrder(IList<Item> items)
    {
        // Starts from 0, so an empty list or one holding only the target gives 1, and orders 1, 4
        // and 2 give 5. The list and its items must not be null.
        int max = 0;
        foreach (Item it in items)
        {
            if (it.IsTarget) continue; // the target carries no order
            if (it.Order > max) max = it.Order;
        }
        return max + 1; // append at the end
    }

    // ------------------------- Amend -------------------------

    /// <summary>{"action":"amend", project, target, op, item_id, fields?, reason,
    /// expected_program_revision}. target is "planning" or "environment".</summary>
    private static string Amend(string project, string target, string op, string id, string fields, string reason, int revision)
    {
        // target and op are inserted unquoted, so only the fixed literals used in this class may
        // be passed. fields is spliced in raw as a ready JSON object and left out entirely when
        // null, which is how retire sends no fields. revision is written as a plain integer.
        return "{\"action\":\"amend\"" + ",\"project\":" + MiniJson.Q(project) + ",\"target\":\"" + target + "\",\"op\":\"" + op + "\",\"item_id\":" + MiniJson.Q(id) + (fields != null ? ",\"fields\":" + fields : "") + ",\"reason\":" + MiniJson.Q(reason) + ",\"expected_program_revision\":" + revision + "}";
    }

    /// <summary>
    /// Builds a JSON array of quoted strings. An empty list gives "[]", so dependencies and
    /// affected_areas are always present on add.
    /// </summary>
    private static string QList(IList<string> l)
    {
        StringBuilder sb = new StringBuilder("[");
        for (int i = 0; i < l.Count; i++) { if (i > 0) sb.Append(","); sb.Append(MiniJson.Q(l[i])); }
        return sb.Append("]").ToString();
    }

    /// <summary>Provenance fields, "" when the origin is empty or plain USER. Each
    /// starts with its own comma; origin_ref only when given.</summary>
    internal static string OriginFields(string origin, string originRef)
    {
        // For example ("AI_SUGGESTION", "S-12") gives
        // ,"origin":"AI_SUGGESTION","origin_ref":"S-12", while ("USER", "x") gives "" and drops
        // the ref with it.
        if (string.IsNullOrEmpty(origin) || origin == "USER") return "";
        return ",\"origin\":" + MiniJson.Q(origin) + (string.IsNullOrEmpty(originRef) ? "" : ",\"origin_ref\":" + MiniJson.Q(originRef));
    }

    internal static string PlanFields(PlanInput p, int order, bool withOrder)
    {
        // The form's Why and Notes go out as reason and description, while Objective keeps its
        // name. Text is trimmed but not line-normalised as in Txt. Status is sent as given,
        // priority is left out when it resolves to MEDIUM, and order is sent only when withOrder
        // is set.
        return "{\"title\":" + MiniJson.Q((p.Title ?? "").Trim()) + CategoryField(p.Category) + AppliesField(p.AppliesTo)
            + ",\"objective\":" + MiniJson.Q((p.Objective ?? "").Trim())
            + ",\"reason\":" + MiniJson.Q((p.Why ?? "").Trim())
            + ",\"description\":" + MiniJson.Q((p.Notes ?? "").Trim())
            + ",\"status\":" + MiniJson.Q(p.Status) + PriorityField(p.Priority)
            + ",\"dependencies\":" + QList(p.Dependencies)
            + ",\"affected_areas\":" + QList(p.Areas)
            + (withOrder ? ",\"order\":" + order : "")
            + OriginFields(p.Origin, p.OriginRef) + "}";
    }

    private static string CategoryField(string category)
    {
        // Returns "" or a field with its own leading comma, so it can be appended directly after
        // the title.
        string c = (category ?? "").Trim();
        return c.Length == 0 ? "" : ",\"category\":" + MiniJson.Q(c);
    }

    private static string AppliesField(string appliesTo)
    {
        string a = (appliesTo ?? "").Trim();
        return a.Length == 0 ? "" : ",\"applies_to\":" + MiniJson.Q(a);
    }

    internal static string PlanAddBody(string project, string id, PlanInput p, int order, int revision)
    {
        // The amend reason names the suggestion id when the plan came from an AI suggestion. Order
        // is always sent on add.
        string reason = p.Origin == "AI_SUGGESTION" ? "Added on the Planning page of the GalsaTra client from suggestion " + p.OriginRef : "Added on the Planning page of the GalsaTra client";
        return Amend(project, "planning", "add", id, PlanFields(p, order, true), reason, revision);
    }

    /// <summary>Only the fields that changed. An emptied category or applies_to is
    /// not sent.</summary>
    internal static string PlanEditFields(Item it, PlanInput p)
    {
        // Text fields are compared after Txt, so changes only in line endings or surrounding
        // spaces send nothing. When nothing differs the result is "{}". Only title, category,
        // objective, reason, description and applies_to can appear in an edit.
        List<string> f = new List<string>();
        if (Txt(p.Title) != Txt(it.Title)) f.Add("\"title\":" + MiniJson.Q(Txt(p.Title)));
        // A category is sent only when it differs and is not empty, so clearing it on the form
        // leaves the stored one in place. The comparison is trimmed but case-sensitive.
        if ((p.Category ?? "").Trim() != (it.Category ?? "").Trim() && (p.Category ?? "").Trim().Length > 0) f.Add("\"category\":" + MiniJson.Q(p.Category.Trim()));
        if (Txt(p.Objective) != Txt(it.Objective)) f.Add("\"objective\":" + MiniJson.Q(Txt(p.Objective)));
        if (Txt(p.Why) != Txt(it.Reason)) f.Add("\"reason\":" + MiniJson.Q(Txt(p.Why)));
        if (Txt(p.Notes) != Txt(it.Description)) f.Add("\"description\":" + MiniJson.Q(Txt(p.Notes)));
        string applies = (p.AppliesTo ?? "").Trim();
        // Same rule as category: an emptied applies_to is not sent, and the comparison is trimmed
        // and case-sensitive.
        if (applies.Length > 0 && applies != (it.AppliesTo ?? "").Trim()) f.Add("\"applies_to\":" + MiniJson.Q(applies));
        return "{" + string.Join(",", f.ToArray()) + "}";
    }

    internal static string PlanUpdateBody(string project, Item it, PlanInput p, int revision)
    {
        // Uses the stored item's id and the diff from PlanEditFields; order is never sent on
        // update.
        return Amend(project, "planning", "update", it.Id, PlanEditFields(it, p), "Edited on the Planning page of the GalsaTra client", revision);
    }

    internal static string RuleScopeLabel(string scope)
    {
        // Matching ignores case, so "staging" gives "Staging". An unknown scope is returned as
        // given, and null as "".
        int i = Array.IndexOf(RuleScopes, (scope ?? "").ToUpperInvariant());
        return i < 0 ? (scope ?? "") : RuleScopeLabels[i];
    }

    internal static string RuleFields(RuleInput r)
    {
        // Scope is sent as given, neither trimmed nor upper-cased; ValidateRule is what holds it
        // to the two keys.
        return "{\"scope\":" + MiniJson.Q(r.Scope) + ",\"title\":" + MiniJson.Q(Txt(r.Title)) + ",\"text\":" + MiniJson.Q(Txt(r.Text)) + "}";
    }

    internal static string RuleAddBody(string project, string id, RuleInput r, int revision)
    {
        return Amend(project, "environment", "add", id, RuleFields(r), "Added on the Rules page of the GalsaTra client", revision);
    }

    /// <summary>Only the fields that changed; the scope always travels with any change.</summary>
    internal static string RuleEditFields(Item it, RuleInput r)
    {
        // Scope is compared exactly, case included. If only the title changes, scope is still
        // appended, giving {"title":"New","scope":"STAGING"}. If nothing changes, the result is
        // "{}" with no scope.
        List<string> f = new List<string>();
        if (Txt(r.Title) != Txt(it.Title)) f.Add("\"title\":" + MiniJson.Q(Txt(r.Title)));
        if (Txt(r.Text) != Txt(it.Description)) f.Add("\"text\":" + MiniJson.Q(Txt(r.Text)));
        if ((r.Scope ?? "") != (it.Scope ?? "")) f.Add("\"scope\":" + MiniJson.Q(r.Scope));
        if (f.Count > 0 && !f.Exists(x => x.StartsWith("\"scope\"", StringComparison.Ordinal))) f.Add("\"scope\":" + MiniJson.Q(r.Scope));
        return "{" + string.Join(",", f.ToArray()) + "}";
    }

    internal static string RuleUpdateBody(string project, Item it, RuleInput r, int revision)
    {
        return Amend(project, "environment", "update", it.Id, RuleEditFields(it, r), "Edited on the Rules page of the GalsaTra client", revision);
    }

    /// <summary>null when the rule can be sent, otherwise the text to show.</summary>
    internal static string ValidateRule(RuleInput r)
    {
        // Checks run in order and the first failure wins: missing title, title over 200 UTF-8
        // bytes, text over 8000 bytes, then scope. An empty text passes, and the scope must match
        // a key exactly, so "staging" is refused.
        if (r == null || Txt(r.Title).Length == 0) return "Write a title.";
        if (Bytes(Txt(r.Title)) > RuleTitleMax) return "The title is too long: keep it under 200 characters.";
        if (Bytes(Txt(r.Text)) > RuleTextMax) return "The rule is too long: keep it under 8,000 characters.";
        if (Array.IndexOf(RuleScopes, r.Scope ?? "") < 0) return "Choose Staging or Production.";
        return null;
    }

    internal static string CheckText(RuleInput r)
    {
        // The checked text starts with the scope in brackets, as in "[PRODUCTION] Title", with the
        // body on the next line when there is one. r must not be null.
        return ("[" + r.Scope + "] " + Txt(r.Title) + (Txt(r.Text).Length > 0 ? "\n" + Txt(r.Text) : "")).Trim();
    }

    /// <summary>MEDIUM is not sent.</summary>
    internal static string PriorityField(string priority)
    {
        // The form value goes through Sem.PriorityKey first, and only a result of exactly "MEDIUM"
        // is left out.
        string k = Sem.PriorityKey(priority);
        return k == "MEDIUM" ? "" : ",\"priority\":" + MiniJson.Q(k);
    }

    internal static string Txt(string s)
    {
        // CRLF and lone CR become LF before trimming, so text with CRLF line ends compares equal
        // to the same text with LF. null gives "".
        return (s ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }

    private static int Bytes(string s)
    {
        // Counts UTF-8 bytes, not characters: "é" counts 2 and most emoji count 4.
        return Encoding.UTF8.GetByteCount(s ?? "");
    }

    /// <summary>The one text the form shows: the description, then the "Why:" and
    /// "Notes:" paragraphs when they have content.</summary>
    internal static string ComposeDescription(string objective, string why, string notes)
    {
        // Empty parts are dropped, so a plan with only notes shows "Notes: …" as its first
        // paragraph. Paragraphs are joined by a blank line and LF becomes CRLF at the end: ("Ship
        // it", "Users asked", "") gives "Ship it\r\n\r\nWhy: Users asked".
        List<string> parts = new List<string>();
        string o = Txt(objective), w = Txt(why), n = Txt(notes);
        if (o.Length > 0) parts.Add(o);
        if (w.Length > 0) parts.Add("Why: " + w);
        if (n.Length > 0) parts.Add("Notes: " + n);
        return string.Join("\n\n", parts.ToArray()).Replace("\n", "\r\n");
    }

    /// <summary>Reverse of ComposeDescription: a mark only counts at the start of a
    /// paragraph, and everything after it belongs to that mark until the next one.</summary>
    internal static void SplitDescription(string text, out string objective, out string why, out string notes)
    {
        // parts holds objective, why and notes, and at is the part being filled. Text before any
        // mark goes to the objective, and at moves to whichever mark starts a paragraph, so a
        // "Why:" after "Notes:" appends to why again.
        StringBuilder[] parts = { new StringBuilder(), new StringBuilder(), new StringBuilder() };
        int at = 0;
        bool paragraphStart = true;
        foreach (string raw in Txt(text).Split('\n'))
        {
            string line = raw;
            // A blank line ends the paragraph and is kept inside the current part, so a part's own
            // paragraph breaks survive. The final Txt trims blank lines left at either end.
            if (line.Trim().Length == 0) { parts[at].Append('\n'); paragraphStart = true; continue; }
            // Only the first line of a paragraph can switch parts. "Fix login\nWhy: slow" stays
            // entirely objective, while "Fix login\n\nWhy: slow" gives objective "Fix login" and
            // why "slow". The colon is required, so "Whyever" stays text.
            if (paragraphStart)
            {
                string t = line.TrimStart();
                if (t.StartsWith(WhyMark, StringComparison.OrdinalIgnoreCase)) { at = 1; line = t.Substring(WhyMark.Length).TrimStart(); }
                else if (t.StartsWith(NotesMark, StringComparison.OrdinalIgnoreCase)) { at = 2; line = t.Substring(NotesMark.Length).TrimStart(); }
            }
            paragraphStart = false;
            parts[at].Append(line).Append('\n');
        }
        objective = Txt(parts[0].ToString());
        why = Txt(parts[1].ToString());
        notes = Txt(parts[2].ToString());
    }

    /// <summary>
    /// True when a Why or Notes paragraph has content; a bare "Why:" with nothing after it does not
    /// count.
    /// </summary>
    internal static bool HasMarks(string description)
    {
        string o, w, n;
        SplitDescription(description, out o, out w, out n);
        return w.Length > 0 || n.Length > 0;
    }

    internal static string PlanHint(string shownDescription)
    {
        // Chooses the hint from the text as currently typed, so it changes as soon as a mark with
        // content appears.
        return HasMarks(shownDescription)
            ? "The \"Why:\" and \"Notes:\" paragraphs are saved as the reason and the notes of the plan."
            : "What this plan is about and why. Agents read it before every change.";
    }

    /// <summary>Known categories; an existing plan without one can keep it empty, and
    /// an unknown current value is kept as a choice.</summary>
    internal static string[] PlanCategoryChoices(string current, bool isNew)
    {
        // Starts from Sem.PlanCategories. An existing plan without a category gets "" inserted
        // first so the empty state can stay selected, which a new plan never gets. A current value
        // outside the list is appended so saving does not lose it, and matching here is
        // case-sensitive.
        List<string> l = new List<string>(Sem.PlanCategories);
        string c = (current ?? "").Trim();
        if (!isNew && c.Length == 0) l.Insert(0, "");
        else if (c.Length > 0 && !l.Contains(c)) l.Add(c);
        return l.ToArray();
    }

    internal static string[] PlanCategoryChoiceLabels(string[] choices)
    {
        string[] l = new string[choices.Length];
        // Parallel to the choices array, with an empty choice shown as "No category".
        for (int i = 0; i < choices.Length; i++) l[i] = (choices[i] ?? "").Trim().Length == 0 ? "No category" : Sem.PlanCategoryLabel(choices[i]);
        return l;
    }

    internal static string[] PlanAppliesChoices(string current, bool isNew)
    {
        List<string> l = new List<string>(Sem.PlanAppliesTo);
        // The current value is upper-cased before lookup, so a lower-case stored value is matched,
        // and if it is unknown it is appended in upper case.
        string c = (current ?? "").Trim().ToUpperInvariant();
        if (!isNew && c.Length == 0) l.Insert(0, "");
        else if (c.Length > 0 && !l.Contains(c)) l.Add(c);
        return l.ToArray();
    }

    internal static string[] PlanAppliesChoiceLabels(string[] choices)
    {
        string[] l = new string[choices.Length];
        // Parallel to the choices array, with an empty choice shown as "Not set".
        for (int i = 0; i < choices.Length; i++) l[i] = (choices[i] ?? "").Trim().Length == 0 ? "Not set" : Sem.PlanAppliesLabel(choices[i]);
        return l;
    }

    internal static string ValidatePlan(PlanInput p)
    {
        // Same checks without requiring a category or applies_to.
        return ValidatePlan(p, false);
    }

    /// <summary>null when the plan can be sent, otherwise the text to show.</summary>
    internal static string ValidatePlan(PlanInput p, bool requireCategory)
    {
        // p must not be null, and the first failure wins. The description test sums the three
        // parts, so a plan with only a Why paragraph passes. Each part then has its own UTF-8 byte
        // limit: 2000 for the objective and 4000 each for why and notes.
        if (Txt(p.Title).Length == 0) return "Write a title.";
        if (requireCategory && (p.Category ?? "").Trim().Length == 0) return "Choose a category.";
        if (requireCategory && (p.AppliesTo ?? "").Trim().Length == 0) return "Choose where the plan applies: Staging, Production or both.";
        if (Bytes(Txt(p.Title)) > RuleTitleMax) return "The title is too long: keep it under 200 characters.";
        if (Txt(p.Objective).Length + Txt(p.Why).Length + Txt(p.Notes).Length == 0) return "Write a short description: what this plan is about.";
        if (Bytes(Txt(p.Objective)) > 2000) return "The description is too long: keep it under 2,000 characters (details can go in a \"Notes:\" paragraph).";
        if (Bytes(Txt(p.Why)) > 4000) return "The \"Why:\" paragraph is too long: keep it under 4,000 characters.";
        if (Bytes(Txt(p.Notes)) > 4000) return "The \"Notes:\" paragraph is too long: keep it under 4,000 characters.";
        return null;
    }

    internal static string RetireBody(string project, PlanKind k, Item it, int revision)
    {
        bool roadmap = k == PlanKind.Planning;
        // Sends no fields, because Amend drops them on null. The kind, the item id and the
        // revision identify what is retired.
        return Amend(project, roadmap ? "planning" : "environment", "retire", it.Id, null, roadmap ? "Removed on the Planning page of the GalsaTra client" : "Removed on the Rules page of the GalsaTra client", revision);
    }

    /// <summary>One amend request. A refusal saying that nothing changes counts as done.</summary>
    internal static WriteResult Write(string bearer, string body)
    {
        // Wraps Post for amend bodies. Revision is read from data.program_revision_after only on
        // success and stays -1 otherwise.
        WriteResult res = new WriteResult();
        string err, code;
        Dictionary<string, object> o = Post(bearer, body, out err, out code);
        res.Code = code ?? "";
        res.Ok = o != null;
        if (o != null) res.Revision = (int)MiniJson.Num(MiniJson.Obj(o, "data"), "program_revision_after", -1);
        // Set from the code whether or not Ok is later forced to true, so the caller can refresh
        // after a move.
        res.Moved = code == "ERR_PROGRAM_MOVED";
        // An ERR_INVALID_FIELD whose shown text contains "nothing changes" counts as done, for
        // example an edit whose fields already match. Revision then stays -1, because no reply
        // object came back.
        if (!res.Ok && code == "ERR_INVALID_FIELD" && (err ?? "").IndexOf("nothing changes", StringComparison.OrdinalIgnoreCase) >= 0) res.Ok = true;
        if (!res.Ok) res.Error = err;
        return res;
    }

    // ------------------------- Check -------------------------

    internal static string CheckText(PlanInput p)
    {
        // Title, objective and, when present, a "Why: " line make up the text; notes are left out.
        // Parts are trimmed but not normalised as in Txt, so CRLF from the form passes through.
        return ((p.Title ?? "").Trim() + "\n" + (p.Objective ?? "").Trim() + ((p.Why ?? "").Trim().Length > 0 ? "\nWhy: " + p.Why.Trim() : "")).Trim();
    }

    internal static string CheckBody(string project, PlanKind k, string text, string excludeId, string scope)
    {
        // section is a fixed literal chosen by k and the text is trimmed before quoting.
        // exclude_id and scope are added only when they are not empty.
        return "{\"project\":" + MiniJson.Q(project) + ",\"section\":\"" + (k == PlanKind.Planning ? "planning" : "environment") + "\",\"text\":" + MiniJson.Q((text ?? "").Trim())
            + (string.IsNullOrEmpty(excludeId) ? "" : ",\"exclude_id\":" + MiniJson.Q(excludeId))
            + (string.IsNullOrEmpty(scope) ? "" : ",\"scope\":" + MiniJson.Q(scope)) + "}";
    }

    /// <summary>Only a new, duplicate or conflict verdict counts; anything else is a
    /// failure the caller shows as such.</summary>
    internal static CheckResult ParseCheck(int http, string raw, bool transport)
    {
        // A failed reply keeps the server's code and message. When no message came, the text shows
        // the status, as in "(HTTP 502)", and Verdict stays empty.
        CheckResult res = new CheckResult();
        if (transport) { res.Code = "transport"; res.Error = "GalsaTra could not reach the server."; return res; }
        Dictionary<string, object> o = MiniJson.ParseObject(raw ?? "");
        bool ok = http >= 200 && http < 300 && (raw ?? "").IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0 && o != null;
        if (!ok)
        {
            res.Code = o != null ? MiniJson.Str(o, "code") : "";
            res.Error = o != null ? MiniJson.Str(o, "message") : "";
            if (res.Error == "") res.Error = "The AI check did not answer (HTTP " + http + ").";
            return res;
        }
        Dictionary<string, object> d = MiniJson.Obj(o, "data");
        res.Verdict = MiniJson.Str(d, "verdict");
        res.Explanation = MiniJson.Str(d, "explanation");
        List<object> rel = MiniJson.Arr(d, "related");
        if (rel != null) foreach (object v in rel)
            {
                Dictionary<string, object> x = v as Dictionary<string, object>;
                if (x == null) continue;
                res.Related.Add(new Related { Id = MiniJson.Str(x, "id"), Relation = MiniJson.Str(x, "relation"), Reason = MiniJson.Str(x, "reason"), Text = MiniJson.Str(x, "text") });
            }
        // Verdicts are compared exactly and in lower case, so "New" or any other word turns an
        // otherwise good reply into ERR_AI_UNAVAILABLE, even if Related was already filled.
        res.Ok = res.Verdict == "new" || res.Verdict == "duplicate" || res.Verdict == "conflict";
        if (!res.Ok) { res.Code = "ERR_AI_UNAVAILABLE"; res.Error = "The AI check gave no usable verdict."; }
        return res;
    }

    internal static CheckResult Check(string bearer, string project, PlanKind k, string text, string excludeId, string scope)
    {
        // Allows 60000 ms, twice the program.php timeout, and calls PostJson directly so
        // ParseCheck can classify the reply.
        ApiResponse r = RemoteApi.PostJson("/coord/rule-check.php", CheckBody(project, k, text, excludeId, scope), bearer, 60000);
        return ParseCheck(r != null ? r.HttpStatus : 0, r != null ? r.RawBody : "", r == null || r.TransportError);
    }

    /// <summary>Search filter: every word of the query must appear somewhere in the item.</summary>
    internal static bool Matches(PlanKind k, Item it, string query)
    {
        // The query is lower-cased and split on spaces and tabs, and each word must be an ordinal
        // substring of one lower-cased haystack. Roadmap items add the category, state, applies
        // and priority texts from Sem, and rules add the scope label. So "login high" matches a
        // plan with "login" in its title and priority HIGH.
        string q = (query ?? "").Trim().ToLowerInvariant();
        if (q.Length == 0) return true;
        string hay = (it.Title + " " + it.Objective + " " + it.Reason + " " + it.Description + " " + it.Status + " " + it.Priority + " " + it.Name + " " + it.Value + " " + it.Version + " " + it.Category + " "
            + (k == PlanKind.Planning ? Sem.PlanCategoryLabel(it.Category) + " " + Sem.PlanStateLabel(it.Status) + " " + Sem.PlanAppliesTerms(it.AppliesTo) + " " + Sem.PriorityMeta(it.Priority) : RuleScopeLabel(it.Scope))
            + " " + it.Scope + " " + it.Notes + " " + it.Id + " " + string.Join(" ", it.Paths.ToArray()) + " " + string.Join(" ", it.Incompatible.ToArray()) + " " + string.Join(" ", it.Areas.ToArray()) + " " + it.ShortCode).ToLowerInvariant();
        foreach (string w in q.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            if (hay.IndexOf(w, StringComparison.Ordinal) < 0) return false;
        return true;
    }

    internal sealed class PlanInput
    {
        public string Title = "";
        public string Objective = "";
        public string Why = "";
        /// <summary>
        /// New plans default to ACTIVE; PlanFields sends the status exactly as it stands.
        /// </summary>
        public string Status = "ACTIVE";
        public string Priority = "";
        /// <summary>
        /// Both lists are sent as JSON arrays on add and never on edit. They must not be null when
        /// PlanFields runs.
        /// </summary>
        public List<string> Dependencies = new List<string>();
        public List<string> Areas = new List<string>();
        /// <summary>
        /// Goes out as the description field, just as Why goes out as reason.
        /// </summary>
        public string Notes = "";
        /// <summary>"", "USER" | "AI_SUGGESTION" | "SYSTEM" | "UNKNOWN": sent
        /// verbatim, and only when not empty and not USER.</summary>
        public string Origin = "";
        public string OriginRef = "";
        /// <summary>Free text; "" is not sent.</summary>
        public string Category = "";
        /// <summary>ALL | STAGING | PRODUCTION; "" is not sent.</summary>
        public string AppliesTo = "";
    }

    internal sealed class RuleInput
    {
        /// <summary>
        /// ValidateRule refuses any value other than the two RuleScopes keys, matched exactly.
        /// </summary>
        public string Scope = "PRODUCTION"; // STAGING | PRODUCTION
        public string Title = "";
        public string Text = "";
    }

    /// <summary>
    /// One existing entry the check linked to the text. Each field is read as a string and left ""
    /// when absent.
    /// </summary>
    internal sealed class Related
    {
        public string Id = "";
        /// <summary>
        /// The relation as the server names it; it is not checked against a fixed set.
        /// </summary>
        public string Relation = "";
        public string Reason = "";
        public string Text = "";
    }

    /// <summary>
    /// Ok is true only for a 2xx reply with "ok":true and one of the three verdicts. On failure,
    /// Code and Error say why.
    /// </summary>
    internal sealed class CheckResult
    {
        public bool Ok;
        public string Verdict = "";
        public string Explanation = "";
        public string Code = "";
        public string Error = "";
        public List<Related> Related = new List<Related>();
    }
}
