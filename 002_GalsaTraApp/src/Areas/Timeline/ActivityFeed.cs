/*
 * Builds feed request URLs, turns each page of feed JSON into Item rows with their codes, files,
 * token counts, syndication subjects and coworking audits, and merges pages into one newest-first
 * list. ParseFeed drives the parsing, and ParseItem calls the per-section parsers in a fixed order
 * because later steps read fields that earlier ones set. Filter turns the user's choices into a
 * Query for FeedUrl and also re-applies them locally through Matches, which skips whatever the
 * server already applied. ParseEnd splits free-form end-of-session notes into a summary, fixed
 * sections, captioned extra sections and handoff file chips. The remaining helpers format times,
 * sizes, counts and period labels with one lazily built English culture held in _en.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CoreSeamBridge;

namespace GalsaTra.App.Areas.Timeline
{
    internal static class ActivityFeed
    {
        /// <summary>
        /// Holds the culture that the En property builds on first read; it is null until then.
        /// </summary>
        private static CultureInfo _en;

        // ---- helpers ------------------------------------------------------

        private static long? Whole(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a boxed double counts as a number here; any other boxed type or a missing key
            // yields null.
            if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
            double x = (double)v;
            // Accepts only whole numbers from 0 up to just below 1e15: 12.0 gives 12, while 12.5,
            // -1 or 2e15 give null, so a malformed count never becomes a guessed value.
            return x >= 0 && x < 1e15 && x == Math.Floor(x) ? (long?)x : null;
        }


        private static int? NInt(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
            // Unlike Whole, this truncates toward zero and keeps negatives (3.9 gives 3, -2.5
            // gives -2); callers such as ParseTotals reject out-of-range results themselves.
            return (int)(double)v;
        }

        private static List<string> Strs(Dictionary<string, object> o, string k)
        {
            var outList = new List<string>();
            var arr = Json.Arr(o, k);
            if (arr != null)
                foreach (var x in arr)
                    if (x is string && ((string)x).Length > 0) outList.Add((string)x);
            return outList;
        }

        internal static string DisplayName(string name)
        {
            return CoreSeamBridge.Workspace.DisplayName(name);
        }

        // ---- cooperation card codes -------------------------------------
        // "Copy code": cooperation cards carry one short code in an
        // unambiguous alphabet (four or six characters).

        private static readonly Regex CodeRe = new Regex("^[2-9A-HJKMNP-Z]{4}(?:[2-9A-HJKMNP-Z]{2})?$");

        internal static bool IsCode(string s)
        {
            // A null string is rejected before the regex runs; the pattern takes digits 2-9 and
            // uppercase letters other than I, L and O, so lowercase input never matches.
            return s != null && CodeRe.IsMatch(s);
        }

        internal static void ParseCodes(Dictionary<string, object> o, Item it)
        {
            if (o == null || it == null) return;
            // Both values are trimmed before the check, so spaces around a code on the wire do not
            // reject it.
            string rowCode = Json.Str(o, "row_code").Trim();
            string rowKind = Json.Str(o, "row_code_kind").Trim().ToLowerInvariant();
            // The row code is kept only when it is well formed and its kind is exactly question
            // after lowercasing; any other kind leaves RowCode empty, so RowCodeOf falls back to
            // ShortCode.
            if (IsCode(rowCode) && rowKind == "question")
            {
                it.RowCode = rowCode;
                it.RowCodeKind = rowKind;
            }
            string shortKind = Json.Str(o, "short_code_kind").Trim();
            string refCode = Json.Str(o, "ref_short_code").Trim();
            // Rows that are neither activity entries nor carry a ref_short_code key stop here and
            // keep the short code ParseItem already set; because only the key is tested, even an
            // empty ref_short_code marks the row as an entry.
            if (shortKind != "activity" && !o.ContainsKey("ref_short_code")) return;
            it.EntryCode = true;
            // ParseItem assigns ShortCode before calling this method, so an entry whose kind is
            // not activity has that code cleared here.
            if (shortKind != "activity") it.ShortCode = "";
            if (IsCode(refCode))
            {
                it.RefCode = refCode;
                string refKind = Json.Str(o, "ref_kind").Trim().ToLowerInvariant();
                // Unknown or missing kinds default to plan: ref_kind FACT lowercases to fact,
                // while note becomes plan.
                it.RefKind = refKind == "fact" || refKind == "question" ? refKind : "plan";
            }
        }

        /// The code shown on the row: the question code when present,
        /// else the short code.
        internal static string RowCodeOf(Item it)
        {
            if (it == null) return "";
            if ((it.RowCode ?? "").Length > 0) return it.RowCode;
            return it.ShortCode ?? "";
        }

        internal static bool RowIsRef(Item it)
        {
            // True only when a question row code is present and is the very same code as the
            // reference, compared case-sensitively; an empty RowCode never matches, even when
            // RefCode is empty too.
            return it != null && (it.RowCode ?? "").Length > 0
                && String.Equals(it.RowCode, it.RefCode, StringComparison.Ordinal);
        }

        // -- conversation-state tokens ------------------------------------
        // Connectors hand over {total:{input,output},by_command,
        // galsatra_tool_calls}, every field optional.

        internal sealed class TokenRow
        {
            public string Command = "";
            /// <summary>
            /// Counts stay null when the wire value is absent or not a whole non-negative number,
            /// so unknown stays distinct from zero.
            /// </summary>
            public long? Calls;
            public long? In;
            public long? Out;
            public long? Total;
        }

        internal sealed class TokenUsage
        {
            public string Status = "";
            public string Source = "";
            public string UnknownReason = "";
            public long? In, Out, CacheRead, CacheWrite;
            public List<TokenRow> Rows = new List<TokenRow>();

            /// <summary>
            /// A total exists when either input or output is known; cache counts alone do not make
            /// one.
            /// </summary>
            internal bool HasTotal { get { return In.HasValue || Out.HasValue; } }
        }

        internal static void ParseTokens(Dictionary<string, object> o, Item it)
        {
            if (o == null || it == null) return;

            var usage = Json.Obj(o, "token_usage");
            if (usage != null)
            {
                var u = new TokenUsage
                {
                    Status = Json.Str(usage, "status"),
                    Source = Json.Str(usage, "source"),
                    UnknownReason = Json.Str(usage, "unknown_reason")
                };
                var total = Json.Obj(usage, "total");
                if (total != null)
                {
                    u.In = Whole(total, "input");
                    u.Out = Whole(total, "output");
                    u.CacheRead = Whole(total, "cache_read");
                    u.CacheWrite = Whole(total, "cache_write");
                }
                var by = Json.Arr(usage, "by_command");
                if (by != null)
                    foreach (var raw in by)
                    {
                        var r = raw as Dictionary<string, object>;
                        if (r == null) continue;
                        var row = new TokenRow
                        {
                            Command = Json.Str(r, "command"),
                            Calls = Whole(r, "calls"),
                            In = Whole(r, "input"),
                            Out = Whole(r, "output"),
                            Total = Whole(r, "total")
                        };
                        // Rows without a command name are dropped even when they carry numbers.
                        if (row.Command.Length > 0) u.Rows.Add(row);
                    }
                // The usage block is attached only when it has a status; a block without one is
                // parsed and then discarded.
                if (u.Status.Length > 0) it.Tokens = u;
            }

            var tools = Json.Obj(o, "galsatra_tool_calls");
            var tool = Json.Obj(tools, "by_tool");
            // Tool calls are read only when counted_by names the GalsaTra MCP client; otherwise
            // ToolCalls stays empty and ToolCallsTotal stays -1.
            if (tool != null && Json.Str(tools, "counted_by") == "galsatra_mcp_client")
            {
                foreach (var kv in tool)
                {
                    long? n = Whole(tool, kv.Key);
                    // Entries whose value is not a whole non-negative number are skipped.
                    if (n.HasValue) it.ToolCalls.Add(new KeyValuePair<string, long>(kv.Key, n.Value));
                }
                it.ToolCalls.Sort(delegate (KeyValuePair<string, long> a, KeyValuePair<string, long> b)
                {
                    // Highest count first, equal counts by ordinal name: search 3, read 5, list 3
                    // sorts as read, list, search.
                    return b.Value != a.Value ? b.Value.CompareTo(a.Value) : String.CompareOrdinal(a.Key, b.Key);
                });
                long? t = Whole(tools, "total");
                // -1 marks an absent or invalid total, kept apart from a real 0.
                it.ToolCallsTotal = t.HasValue ? t.Value : -1;
            }
        }

        // ---- wire format & merge ----------------------------------------

        internal const int SubjectMax = 120;

        /// <summary>
        /// Wire-form request parameters; FeedUrl omits every blank string and clamps Limit.
        /// </summary>
        internal sealed class Query
        {
            public bool Totals;
            /// <summary>
            /// These defaults match Filter's, so a default Query asks for the meaningful view with
            /// 200 rows.
            /// </summary>
            public string View = "meaningful";
            public string BeforeUtc = "";
            public string SinceUtc = "";
            public string Search = "";
            public string Actor = "";
            public string Type = "";
            public string Path = "";
            public string Area = "";
            public int Limit = 200;
        }

        internal static string FeedUrl(string site, Query q)
        {
            q = q ?? new Query();
            // Limit is clamped to 1..400, so 0 becomes 1 and 1000 becomes 400; a null site name is
            // sent as an empty value.
            var sb = new StringBuilder("/coord/activity/feed.php?site_name=" + Uri.EscapeDataString(site ?? "")
                + "&limit=" + Math.Max(1, Math.Min(400, q.Limit)));
            Action<string, string> add = delegate (string k, string v)
            {
                // Blank or whitespace-only values add no parameter; kept values are trimmed and
                // percent-escaped, so a search for a b is sent as q=a%20b.
                if (!String.IsNullOrEmpty(v) && v.Trim().Length > 0)
                    sb.Append('&').Append(k).Append('=').Append(Uri.EscapeDataString(v.Trim()));
            };
            add("view", q.View);
            add("before_utc", q.BeforeUtc);
            add("since_utc", q.SinceUtc);
            add("q", q.Search);
            add("actor", q.Actor);
            add("type", q.Type);
            add("path", q.Path);
            add("area", q.Area);
            // The flag is appended only when requested; ParseFeed reads any returned totals block
            // through ParseTotals.
            if (q.Totals) sb.Append("&totals=1");
            return sb.ToString();
        }

        /// Server-side pagination state: has_more/next_before ride in data.
        internal sealed class Page
        {
            /// <summary>
            /// Ok is set only after the data block was read; without one, Error carries the status
            /// text and Items stays empty.
            /// </summary>
            public bool Ok;
            public bool HasMore;
            public string NextBefore = "";
            public string View = "";
            public bool Admin;
            public Totals Totals;
            public string Error = "";
            public List<Item> Items = new List<Item>();
        }

        // ---- Filter-scoped totals ------------------------------------------
        // Absent or malformed totals parse to null, never a guessed number.
        // Capped counts render with a trailing "+".

        internal sealed class ActorTotal
        {
            public string PersonRef = "";
            public string Actor = "";
            public string ActorType = "";
            public string Agent = "";
            public string FullName = "";
            /// <summary>
            /// Always at least 1, since ParseTotals drops rows with a lower or missing count.
            /// </summary>
            public int N;
            /// <summary>
            /// Builds a throwaway Item so that ItemKey, and through it ActorKey, decides the
            /// grouping key; the Id is a synthetic totals key and the title a placeholder.
            /// </summary>
            internal Item AsItem()
            {
                // Item does the normalisation ("GalsaTra" default) so totals
                // can never drift from the row grouping.
                return new Item
                {
                    Id = "totals:" + PersonRef + "/" + Actor + "/" + ActorType + "/" + Agent,
                    Title = "-",
                    PersonRef = PersonRef,
                    Actor = Actor,
                    ActorType = ActorType,
                    Agent = Agent,
                    FullName = FullName
                };
            }
        }

        internal sealed class Totals
        {
            /// <summary>
            /// All is the overall count; Capped marks it as a lower bound, which CountText renders
            /// with a trailing plus.
            /// </summary>
            public int All;
            public bool Capped;
            public List<ActorTotal> ByActor = new List<ActorTotal>();

            /// Summed count for a choice; no match at all = null (never a
            /// guessed 0).
            internal int? CountFor(ActorChoice c)
            {
                if (c == null) return null;
                string key = ChoiceKey(c);
                int sum = 0;
                bool seen = false;
                // Several ByActor rows can share one key, such as one person_ref under two agents,
                // so their counts add up: rows of 3 and 5 give 8. Keys compare ignoring case, as
                // ActorChoices groups them.
                foreach (var t in ByActor)
                    if (String.Equals(ItemKey(t.AsItem()), key, StringComparison.OrdinalIgnoreCase))
                    {
                        sum += t.N;
                        seen = true;
                    }
                return seen ? sum : null;
            }
        }

        internal static Totals ParseTotals(Dictionary<string, object> d)
        {
            var t = Json.Obj(d, "totals");
            if (t == null) return null;
            int? all = NInt(t, "all");
            // A missing or negative all discards the whole block, by-actor rows included.
            if (!all.HasValue || all.Value < 0) return null;
            var outT = new Totals { All = all.Value, Capped = Json.Bool(t, "capped") };
            var arr = Json.Arr(t, "by_actor");
            if (arr != null)
                foreach (var raw in arr)
                {
                    var r = raw as Dictionary<string, object>;
                    if (r == null) continue;
                    int? n = NInt(r, "n");
                    // Rows with a missing, zero or negative count are skipped rather than kept as
                    // zero.
                    if (!n.HasValue || n.Value < 1) continue;
                    outT.ByActor.Add(new ActorTotal
                    {
                        PersonRef = Json.Str(r, "person_ref"),
                        Actor = Json.Str(r, "actor"),
                        ActorType = Json.Str(r, "actor_type"),
                        Agent = Json.Str(r, "agent"),
                        FullName = Json.Str(r, "full_name"),
                        N = n.Value
                    });
                }
            return outT;
        }

        internal static Page ParseFeed(ApiResponse r)
        {
            var page = new Page();
            string status, message;
            var d = Json.Data(r, out status, out message);
            // A missing data object fails the whole page, with the status text as its error.
            if (d == null) { page.Error = status; return page; }
            page.HasMore = Json.Bool(d, "has_more");
            page.NextBefore = Json.Str(d, "next_before_utc");
            page.Admin = Json.Bool(d, "admin");
            page.View = Json.Str(d, "view");
            var arr = Json.Arr(d, "items");
            if (arr != null)
                foreach (var raw in arr)
                {
                    // Items that ParseItem rejects (not an object, or no id or title) are dropped,
                    // so Items may be shorter than the wire list.
                    var it = ParseItem(raw as Dictionary<string, object>);
                    if (it != null) page.Items.Add(it);
                }
            page.Totals = ParseTotals(d);
            page.Ok = true;
            return page;
        }

        /// Grouping key: the person ref when present, else the display name.
        internal static string ItemKey(Item it)
        {
            // person_ref u42 gives ref:u42; with no ref, an actor dev1 gives name: followed by
            // that row's ActorKey. ChoiceKey and ActorChoices build the same two forms, so totals
            // and picker entries line up.
            string ref0 = it.PersonRef ?? "";
            return ref0.Length > 0 ? "ref:" + ref0 : "name:" + it.ActorKey;
        }



        internal static string ChoiceKey(ActorChoice c)
        {
            // Agent choices hold the ActorKey in Actor, while other ref-less choices carry it as
            // Label, so either way the name: form equals ItemKey of the rows the choice came from.
            // c must not be null; CountFor checks that first.
            return c.Ref.Length > 0 ? "ref:" + c.Ref : "name:" + (c.Kind == "agent" ? c.Actor : c.Label);
        }

        internal static string CountText(int n, bool capped)
        {
            // Grouped with commas in invariant form: 12345 with capped set gives 12,345+.
            return n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) + (capped ? "+" : "");
        }

        internal static readonly string[] Types =
        {
            "code", "planning", "environment", "deployments", "collaboration", "system"
        };
        internal static readonly string[] TypeLabels = { "Code", "Planning", "Rules", "Deployments", "Team", "System" };

        internal static string TypeLabel(string t)
        {
            // Types and TypeLabels are parallel arrays, so environment shows as Rules and
            // collaboration as Team; unknown or null types give Other.
            int i = Array.IndexOf(Types, t ?? "");
            return i >= 0 ? TypeLabels[i] : "Other";
        }

        // ---- Feed rows, codes, coworking ------------------------------------

        internal sealed class Step
        {
            /// <summary>
            /// DateTime.MinValue is the no-time marker used across this class; the display helpers
            /// render it as an empty string.
            /// </summary>
            public DateTime TsUtc = DateTime.MinValue;
            public string Title = "";
        }

        internal sealed class Ref
        {
            public string Id = "";
            public string Title = "";
            public string Status = "";
            public string Scope = "";
            public string Result = "";
        }

        internal sealed class Item
        {
            public string Id = "";
            public string Type = "";
            public string ActorId = "";
            public string ActorType = "";
            public string Actor = "";
            public string Agent = "";
            public string Title = "";
            public string Detail = "";
            public string Result = "";
            public string Ref = "";
            public DateTime TsUtc = DateTime.MinValue;
            public List<string> Files = new List<string>();
            public List<string> Areas = new List<string>();
            public int FilesTotal;
            /// <summary>
            /// The larger of the reported total and the listed paths: 3 listed with files_total 10
            /// counts 10, and a missing total still counts the list.
            /// </summary>
            internal int FilesCount { get { return Math.Max(FilesTotal, Files.Count); } }
            // Server-derived work sessions:
            // kind=session rows and the event rows inside them.
            public string Kind = "event";
            /// <summary>
            /// ParseItem overwrites this from the wire flag or, when that is absent, derives it
            /// from the type and LifecycleOnly.
            /// </summary>
            public bool Meaningful = true;
            public DateTime TsStartUtc = DateTime.MinValue;
            public DateTime TsEndUtc = DateTime.MinValue;
            public string Objective = "";
            public string Why = "";
            public string SessionStatus = "";
            public List<Ref> Tests = new List<Ref>();
            public List<Ref> Planning = new List<Ref>();
            public List<Ref> Environment = new List<Ref>();
            public List<Step> Lifecycle = new List<Step>();
            // session.id / session.event_ids from feed items; lets the UI group
            // member events under their header.
            public string SessionId = "";
            public List<string> EventIds = new List<string>();
            // Per-file metadata from files_detail (op, size, ts) for the hover popup;
            // keys are the paths in files[] (filled after the known-file filter).
            public Dictionary<string, FileDetail> FileDetails =
                new Dictionary<string, FileDetail>(StringComparer.Ordinal);
            internal FileDetail DetailOf(string path)
            {
                FileDetail d;
                // A null path, or one without stored detail, gives null, and the file then renders
                // as unknown.
                return path != null && FileDetails.TryGetValue(path, out d) ? d : null;
            }
            /// <summary>
            /// Read from conversation_only; DisplayTitle uses it together with IsSession.
            /// </summary>
            public bool ConversationOnly;
            // Cooperation card code, accepted only when it passes IsCode.
            public string ShortCode = "";
            // Reference code and its kind (plan | fact | question).
            public string RefCode = "";
            public string RefKind = ""; // plan | fact | question
            // The on-row code and its kind; only question codes are taken.
            public string RowCode = "";
            public string RowCodeKind = "";
            // Set when the row carries an activity or reference entry code.
            public bool EntryCode;

            // Syndication: client-side projection of cooperation card
            // rows only.
            public string SyndicationQuestionId = "";
            public string SyndicationSubject = "";
            /// <summary>
            /// A row is a syndication row exactly when ParseSyndication accepted a question id for
            /// it.
            /// </summary>
            internal bool IsSyndication { get { return SyndicationQuestionId.Length > 0; } }
            internal bool IsSession { get { return Kind == "session"; } }
            internal string Who
            {
                get
                {
                    string a = ActorKey;
                    // Actor dev1 with agent helper gives dev1 · helper; only the actor part passes
                    // through DisplayName.
                    return Agent.Length > 0 ? a + " · " + Agent : a;
                }
            }
            internal string ActorKey
            {
                // An empty actor falls back to GalsaTra for system rows and to Someone otherwise,
                // before DisplayName is applied; ItemKey, Matches and ActorChoices all key on this
                // value.
                get { return DisplayName(Actor.Length > 0 ? Actor : (ActorType == "system" ? "GalsaTra" : "Someone")); }
            }
            // Person handle for card actor rows.
            public string PersonRef = "";
            // Declared full name: display/search only; joins stay on
            // person_ref/name/agent, never on this.
            public string FullName = "";

            // Token usage: token_usage.total.{input,output} plus the
            // per-command breakdown (token_usage.by_command), and
            // galsatra_tool_calls, which counts GalsaTra's own MCP
            // tool calls. Every field optional.
            public TokenUsage Tokens;
            /// <summary>
            /// Ordered by count, highest first, once ParseTokens has filled it.
            /// </summary>
            public List<KeyValuePair<string, long>> ToolCalls = new List<KeyValuePair<string, long>>();
            /// <summary>
            /// -1 means no valid total was reported.
            /// </summary>
            public long ToolCallsTotal = -1;
            /// <summary>
            /// Null unless the row carries an assignment audit with a task id.
            /// </summary>
            public CoworkingAudit Coworking;
        }

        // ---- coworking audit section -------------------------------------

        internal sealed class CoworkingAudit
        {
            public string TaskId = "";
            public string RequestedBy = "";
            public string RequesterAgent = "";
            public string RequesterPc = "";
            public string Executor = "";
            public string ExecutorAgent = "";
            public string ExecutorPc = "";
            public string ExecutorPcOwner = "";
            public string Acceptance = "";
            public string State = "";
            public string Completion = "";
            public string Outcome = "";
            public string ReturnedToRequester = "";
            public List<string> NotDone = new List<string>();
            public List<string> OpenQuestions = new List<string>();
            public List<string> Files = new List<string>();
            public List<string> Tests = new List<string>();
            /// <summary>
            /// Steps without an event name are left out; each kept title folds in who acted and
            /// whether it went through an agent.
            /// </summary>
            public List<Step> Timeline = new List<Step>();
            public string ConversationCode = "";
            public string PromptObjective = "";
            public List<string> PromptInstructions = new List<string>();
        }

        internal static CoworkingAudit ParseCoworking(Dictionary<string, object> o)
        {
            var a = Json.Obj(o, "assignment_audit");
            // Without an assignment_audit object the row has no audit.
            if (a == null) return null;
            var c = new CoworkingAudit
            {
                TaskId = Json.Str(a, "task_id"),
                RequestedBy = Json.Str(a, "requested_by"),
                RequesterAgent = Json.Str(a, "requester_agent"),
                RequesterPc = Json.Str(a, "requester_pc"),
                Executor = Json.Str(a, "executor"),
                ExecutorAgent = Json.Str(a, "executor_agent"),
                ExecutorPc = Json.Str(a, "executor_pc"),
                ExecutorPcOwner = Json.Str(a, "executor_pc_owner"),
                Acceptance = Json.Str(a, "acceptance"),
                State = Json.Str(a, "state"),
                Completion = Json.Str(a, "completion"),
                Outcome = Json.Str(a, "outcome"),
                ReturnedToRequester = Json.Str(a, "returned_to_requester"),
                ConversationCode = Json.Str(a, "conversation_code"),
                NotDone = Strs(a, "not_done"),
                OpenQuestions = Strs(a, "open_questions"),
                Files = Strs(a, "files"),
                Tests = Strs(a, "tests")
            };
            var tl = Json.Arr(a, "timeline");
            if (tl != null)
                foreach (var raw in tl)
                {
                    var s = raw as Dictionary<string, object>;
                    if (s == null) continue;
                    string ev = Json.Str(s, "event");
                    string by = Json.Str(s, "by");
                    string via = Json.Str(s, "via");
                    // Event accepted by dev1 via AGENT gives accepted · dev1 (agent); with no by
                    // value only the event name shows, and via is then ignored.
                    if (ev.Length > 0)
                        c.Timeline.Add(new Step
                        {
                            TsUtc = Json.Utc(Json.Str(s, "at")),
                            Title = ev + (by.Length > 0 ? " · " + by + (via == "AGENT" ? " (agent)" : "") : "")
                        });
                }
            var prompt = Json.Obj(a, "prompt");
            if (prompt != null)
            {
                c.PromptObjective = Json.Str(prompt, "objective");
                c.PromptInstructions = Strs(prompt, "instructions");
            }
            // The audit is discarded entirely when task_id is empty, even if other fields were
            // filled.
            return c.TaskId.Length > 0 ? c : null;
        }

        internal static Item ParseItem(Dictionary<string, object> o)
        {
            if (o == null) return null;
            var it = new Item
            {
                Id = Json.Str(o, "id"),
                Type = Json.Str(o, "type"),
                ActorId = Json.Str(o, "actor_id"),
                ActorType = Json.Str(o, "actor_type"),
                Actor = Json.Str(o, "actor"),
                Agent = Json.Str(o, "agent"),
                Title = Json.Str(o, "title"),
                Detail = Json.Str(o, "detail"),
                Result = Json.Str(o, "result"),
                Ref = Json.Str(o, "ref"),
                TsUtc = Json.Utc(Json.Str(o, "ts")),
                Areas = Strs(o, "areas")
            };
            it.PersonRef = Json.Str(o, "person_ref");
            it.FullName = Json.Str(o, "full_name");
            string code = Json.Str(o, "short_code").Trim();
            if (IsCode(code)) it.ShortCode = code; // "-" or garbage = no code
            // Must follow the ShortCode assignment above, since ParseCodes may clear that code for
            // entries whose kind is not activity.
            ParseCodes(o, it);
            ParseFiles(o, it);
            ParseTokens(o, it);
            // Runs after ParseFiles so the list count is known: files_total 2 with 5 listed paths
            // still gives 5.
            it.FilesTotal = Math.Max(it.Files.Count, NInt(o, "files_total") ?? 0);
            // The id and title check comes only after the sub-parsers have run, so a rejected row
            // is fully parsed and then dropped.
            if (it.Id.Length == 0 || it.Title.Length == 0) return null;
            // Unknown types collapse to system here; ParseSyndication below may then set
            // collaboration on syndication rows whose wire type is unknown.
            if (Array.IndexOf(Types, it.Type) < 0) it.Type = "system";
            // Must run before the Meaningful fallback, because it can replace Detail with the
            // subject and LifecycleOnly reads Detail.
            ParseSyndication(it, o);
            string ity = Json.Str(o, "kind");
            if (ity.Length > 0) it.Kind = ity;
            it.ConversationOnly = Json.Bool(o, "conversation_only");
            object m;
            // An explicit boolean meaningful wins; otherwise a row is meaningful unless it is a
            // system row or a bare session start or finish with no files and no detail.
            it.Meaningful = o.TryGetValue("meaningful", out m) && m is bool
                ? (bool)m
                : (it.Type != "system" && !LifecycleOnly(it));
            it.TsStartUtc = Json.Utc(Json.Str(o, "ts_start"));
            it.TsEndUtc = Json.Utc(Json.Str(o, "ts_end"));
            it.Objective = Json.Str(o, "objective");
            it.Why = Json.Str(o, "why");
            it.Tests = Refs(o, "tests");
            it.Planning = Refs(o, "planning");
            it.Environment = Refs(o, "environment");
            var sess = Json.Obj(o, "session");
            if (sess != null)
            {
                it.SessionStatus = Json.Str(sess, "status");
                it.SessionId = Json.Str(sess, "id");
                it.EventIds = Strs(sess, "event_ids");
            }
            var life = Json.Arr(o, "lifecycle");
            if (life != null)
                foreach (var lo in life)
                {
                    var st = lo as Dictionary<string, object>;
                    if (st == null) continue;
                    var s = new Step
                    {
                        TsUtc = Json.Utc(Json.Str(st, "ts")),
                        Title = Json.Str(st, "title")
                    };
                    // Lifecycle steps without a title are skipped even when they carry a
                    // timestamp.
                    if (s.Title.Length > 0) it.Lifecycle.Add(s);
                }
            // This runs after Objective and Why were read above, so the clearing has to stay after
            // those assignments.
            if (it.IsSyndication)
            {
                // The conversation is not a work session. Never inherit
                // its objective or why.
                it.Why = "";
                it.Objective = "";
            }
            it.Coworking = ParseCoworking(o);
            return it;
        }

        // Per-file metadata for the hover popup. ChangeLabel maps the wire's
        // op (plus aliases) to the Git-style Modified/Added/Deleted/Renamed
        // wording the UI shows; anything unrecognised or missing means unknown.
        internal sealed class FileDetail
        {
            public string Change = "";
            public long? Size;
            public DateTime TsUtc = DateTime.MinValue;
            /// <summary>
            /// Detail counts as known when any field is present; an op that ChangeLabel cannot map
            /// leaves Change empty.
            /// </summary>
            internal bool Known { get { return Change.Length > 0 || Size.HasValue || TsUtc != DateTime.MinValue; } }
        }

        internal static void ParseFiles(Dictionary<string, object> o, Item it)
        {
            if (o == null || it == null) return;
            // The list is appended to, not replaced; ParseItem calls this once per Item.
            it.Files.AddRange(Strs(o, "files"));
            var detail = Json.Arr(o, "files_detail");
            if (detail == null) return;
            // Only detail for paths the item actually carries, first entry per
            // path; an entry with no known field is skipped and the file
            // renders as unknown.
            var held = new HashSet<string>(it.Files, StringComparer.Ordinal);
            foreach (var raw in detail)
            {
                var d = raw as Dictionary<string, object>;
                if (d == null) continue;
                string path = Json.Str(d, "path");
                // Skips blank paths, paths not in files[] and paths that already have detail;
                // since unknown entries are never stored, the first entry per path with any known
                // field is the one kept.
                if (path.Length == 0 || !held.Contains(path) || it.FileDetails.ContainsKey(path)) continue;
                var det = new FileDetail
                {
                    Change = ChangeLabel(Json.Str(d, "op")),
                    Size = Bytes(d, "size"),
                    TsUtc = Json.Utc(Json.Str(d, "ts"))
                };
                if (det.Known) it.FileDetails[path] = det;
            }
        }

        private static long? Bytes(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || !(v is double)) return null;
            double x = (double)v;
            // Unlike Whole, fractional sizes are accepted and truncated (10.7 gives 10); negatives
            // and values from 9e15 up give null.
            return x >= 0 && x < 9e15 ? (long?)x : null;
        }

        // Maps past, present and Git spellings of an op to the client's
        // Added/Modified/Deleted/Renamed labels. "moved" joins "renamed":
        // the client draws no Moved state. Anything else is unknown ("").
        internal static string ChangeLabel(string raw)
        {
            // Matching ignores case and surrounding spaces, and null maps to unknown like any
            // unlisted word.
            switch ((raw ?? "").Trim().ToLowerInvariant())
            {
                case "created": case "uploaded": case "added":
                case "add": case "create": case "upload": case "new":
                    return "Added";
                case "modified": case "modification": case "updated": case "edited": case "modify":
                case "changed": case "update": case "edit": case "written": case "write":
                    return "Modified";
                case "deleted": case "remove": case "delete": case "removed":
                    return "Deleted";
                case "renamed": case "rename": case "moved": case "move":
                    return "Renamed";
                default: return "";
            }
        }

        internal static string SizeText(long? bytes)
        {
            // Null or negative sizes render as an empty string.
            if (!bytes.HasValue || bytes.Value < 0) return "";
            long b = bytes.Value, k = 1024, m = k * k, g = m * k;
            if (b < k) return b.ToString(CultureInfo.InvariantCulture) + " B";
            // Kilobytes round up, so 1025 bytes shows as 2 KB and 1024 as 1 KB; megabytes and
            // gigabytes use one decimal, so 5,000,000 bytes gives 4.8 MB.
            if (b < m) return ((b + k - 1) / k).ToString(CultureInfo.InvariantCulture) + " KB";
            return b < g
                ? (b / (double)m).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                : (b / (double)g).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        /// "Today/Yesterday HH:mm", "d MMM HH:mm" this year, else "d MMM yyyy".
        internal static string FileTimeText(DateTime utc, DateTime nowLocal, TimeZoneInfo zone)
        {
            // MinValue means no time and renders empty.
            if (utc == DateTime.MinValue) return "";
            DateTime local = Local(utc, zone);
            // Only dates are compared, so nowLocal must already be in the same zone as the
            // converted time.
            DateTime d = local.Date, today = nowLocal.Date;
            string t = local.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (d == today) return "Today " + t;
            if (d == today.AddDays(-1)) return "Yesterday " + t;
            // Dates in another year drop the time; same-year dates older than yesterday keep
            // HH:mm.
            return d.Year != today.Year
                ? local.ToString("d MMM yyyy", En)
                : local.ToString("d MMM", En) + " " + t;
        }

        /// Last folder of a recorded file path (posix). Malformed defaults to "/".
        internal static string FolderOf(string path)
        {
            // Backslashes become slashes and trailing slashes go first, so src\app\x.cs gives
            // src/app and src/app/ gives src.
            string p = (path ?? "").Trim().Replace('\\', '/').TrimEnd('/');
            int i = p.LastIndexOf('/');
            if (i < 0) return "/"; // no folder: the filename alone
            string head = p.Substring(0, i).TrimEnd('/');
            // "/foo" keeps its folder; a path whose only folder is the root collapses to "/".
            return head.Length > 0 ? head : "/";
        }

        // ---- Syndication card projection ----------------------------------

        // The subject falls back from syndication_subject to
        // syndication.subject, subject, then the detail's first line.
        internal static void ParseSyndication(Item it, Dictionary<string, object> o)
        {
            if (it == null || o == null) return;
            // Session rows never become syndication rows, whatever question id they carry.
            if (Json.Str(o, "kind") == "session") return;

            var syn = Json.Obj(o, "syndication");
            // The top-level id wins; the nested syndication.question_id is only a fallback.
            string qid = Json.Str(o, "syndication_question_id").Trim();
            if (qid.Length == 0)
                qid = Json.Str(syn, "question_id").Trim();
            // An id that fails the character check leaves the row untouched, so it stays an
            // ordinary feed row.
            if (!LooksLikeQuestionId(qid)) return;
            it.SyndicationQuestionId = qid;

            string subject = Json.Str(o, "syndication_subject");
            if (subject.Trim().Length == 0) subject = Json.Str(syn, "subject");
            if (subject.Trim().Length == 0) subject = Json.Str(o, "subject");
            if (subject.Trim().Length == 0) subject = FirstLineOf(it.Detail);
            // Whitespace runs collapse and the subject is cut to SubjectMax characters with an
            // ellipsis; Detail then shows this subject in place of its original text.
            it.SyndicationSubject = CutText(OneLine(subject), SubjectMax);
            it.Detail = it.SyndicationSubject; // display / hay fallback

            string ty = Json.Str(o, "type");
            // Only an unknown wire type becomes collaboration; a known type such as code is kept.
            if (Array.IndexOf(Types, ty) < 0) it.Type = "collaboration";
        }

        internal static bool LooksLikeQuestionId(string id)
        {
            // Accepts 1 to 64 characters of ASCII letters, digits and the marks - _ . :; anything
            // else, including spaces or non-ASCII letters, rejects the id.
            if (String.IsNullOrEmpty(id) || id.Length > 64) return false;
            foreach (char c in id)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.' || c == ':'))
                    return false;
            return true;
        }

        private static string FirstLineOf(string s)
        {
            // Carriage returns are removed before the split, so CRLF text leaves no stray return
            // on the first line.
            s = (s ?? "").Replace("\r", "").Trim();
            int i = s.IndexOf('\n');
            return i < 0 ? s : s.Substring(0, i).Trim();
        }

        private static string OneLine(string s)
        {
            var sb = new StringBuilder();
            bool lastSpace = false;
            foreach (char c in (s ?? "").Trim())
            {
                if (Char.IsWhiteSpace(c))
                {
                    // Any whitespace run, including line breaks and tabs, becomes one space, so a
                    // line break followed by spaces between two words leaves a single space.
                    if (!lastSpace) sb.Append(' ');
                    lastSpace = true;
                }
                else { sb.Append(c); lastSpace = false; }
            }
            return sb.ToString().Trim();
        }

        internal static string CutText(string s, int max)
        {
            s = s ?? "";
            if (s.Length <= max) return s;
            // Never orphan a UTF-16 high surrogate (emoji split tofu).
            int i = Math.Max(1, max - 1);
            if (Char.IsHighSurrogate(s[i - 1])) i--;
            return s.Substring(0, i).TrimEnd() + "…";
        }

        internal static string SyndicationTitle(Item it)
        {
            string t = (it == null ? "" : it.Title ?? "").Trim();
            if (it == null || !it.IsSyndication) return t;
            // The ellipsis added by CutText is removed so that a shortened subject still matches
            // the full text inside the title.
            string body = it.SyndicationSubject.TrimEnd('…');
            if (body.Length == 0) return t;
            // Separators are tried in order and the first match found after position 0 wins: title
            // Question: Deploy plan with subject Deploy plan returns Question.
            foreach (string sep in new[] { ": ", " — ", " - ", " · " })
            {
                int i = t.IndexOf(sep + body, StringComparison.Ordinal);
                if (i > 0) return t.Substring(0, i).Trim();
            }
            // With no separator-plus-subject match, the whole trimmed title is kept.
            return t;
        }

        private static List<Ref> Refs(Dictionary<string, object> o, string k)
        {
            var list = new List<Ref>();
            var arr = Json.Arr(o, k);
            if (arr != null)
                foreach (var x in arr)
                {
                    var d = x as Dictionary<string, object>;
                    if (d == null) continue;
                    var rf = new Ref
                    {
                        Id = Json.Str(d, "id"),
                        Title = Json.Str(d, "title"),
                        Status = Json.Str(d, "status"),
                        Scope = Json.Str(d, "scope"),
                        Result = Json.Str(d, "result")
                    };
                    // An entry needs a title or an id; other fields alone are not enough.
                    if (rf.Title.Length > 0 || rf.Id.Length > 0) list.Add(rf);
                }
            return list;
        }

        // ---- merging one page into the loaded set ---------------------------

        internal static void Merge(List<Item> held, List<Item> incoming)
        {
            var byId = new Dictionary<string, int>(StringComparer.Ordinal);
            // If held already contains a repeated id, only the index of its last copy is recorded.
            for (int i = 0; i < held.Count; i++) byId[held[i].Id] = i;
            foreach (var it in incoming)
            {
                int i;
                // An incoming row with a held id replaces that row in place; a repeated id inside
                // incoming replaces its own earlier copy, since its index is recorded when it is
                // added.
                if (byId.TryGetValue(it.Id, out i)) held[i] = it; // refresh in place
                else { byId[it.Id] = held.Count; held.Add(it); }
            }
            held.Sort(delegate (Item a, Item b)
            {
                // Newest first by TsUtc; equal times fall back to descending ordinal id, so b
                // sorts before a and every merge yields the same order.
                int c = b.TsUtc.CompareTo(a.TsUtc);
                return c != 0 ? c : String.CompareOrdinal(b.Id, a.Id); // id tie-break
            });
        }

        // ---- client-side filtering ------------------------------------------

        internal static string MatchedFile(Item it, string query)
        {
            if (it == null) return "";
            // Terms split on spaces only, and every term must occur in the same path, ignoring
            // case: app test matches src/app/test.cs but not a row whose terms sit in two
            // different paths.
            var terms = (query ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0) return "";
            foreach (string f in it.Files)
            {
                bool all = true;
                foreach (string t in terms)
                    if (f.IndexOf(t, StringComparison.OrdinalIgnoreCase) < 0) { all = false; break; }
                if (all) return f; // first path covering every term
            }
            return "";
        }

        internal static bool LifecycleOnly(Item it)
        {
            if (it == null) return false;
            string t = (it.Title ?? "").Trim();
            // Exact, case-sensitive title match after trimming.
            if (t == "Work session started") return true;
            if (t == FinishedTitle)
                return it.FilesCount == 0 && (it.Detail ?? "").Trim().Length == 0;
            return false;
        }

        /// The Today Done line: for a session finish card, the title
        /// shows what the work WAS, not the generic header.
        private const string FinishedTitle = "Work session finished";

        internal static string DisplayTitle(Item it)
        {
            if (it == null) return "";
            if (it.IsSyndication)
                return AppChatWords.FromServer("chat_event", SyndicationTitle(it));
            string t = (it.Title ?? "").Trim();
            // Chat-created sessions arrive with a generic title; localize only those.
            if (it.IsSession && it.ConversationOnly)
                t = AppChatWords.FromServer("session", t);
            // Finish titles with a suffix show just that suffix, so Work session finished: Fix
            // login gives Fix login; a bare finish shows Work session, or Work session (no
            // changes) when no files were counted.
            if (t.StartsWith(FinishedTitle, StringComparison.Ordinal))
            {
                string rest = t.Substring(FinishedTitle.Length)
                    .TrimStart(new[] { ':', ' ', '-', '—' }).Trim();
                if (rest.Length > 0) return rest;
                return it.FilesCount <= 0 ? "Work session (no changes)" : "Work session";
            }
            return t;
        }

        // ---- markdown end structure (header heading OR one inline label) ----

        private static readonly Dictionary<string, string> EndHeadings =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                {"RESULT", "S"}, {"RESULTS", "S"}, {"SUMMARY", "S"}, {"DONE", "S"}, {"OUTCOME", "S"},
                {"CHANGELOG", "S"}, {"DECISIONS", "D"}, {"DECISION", "D"}, {"KEY DECISIONS", "D"},
                {"OPEN ITEMS", "O"}, {"OPEN ITEM", "O"}, {"OPEN QUESTIONS", "O"}, {"OPEN ISSUES", "O"},
                {"NEXT ACTION", "N"}, {"NEXT ACTIONS", "N"}, {"NEXT STEP", "N"}, {"NEXT STEPS", "N"},
                {"DISCOVERIES", "Discoveries"}, {"DISCOVERY", "Discoveries"}, {"FINDINGS", "Discoveries"},
                {"ABANDONED ATTEMPTS", "Abandoned attempts"}, {"ABANDONED ATTEMPT", "Abandoned attempts"},
                {"DEVIATIONS", "Deviations"}, {"DEVIATION", "Deviations"},
                {"RISKS", "Risks"}, {"RISK", "Risks"}, {"RISKS NOTED", "Risks"},
                // Italian aliases, same fixed sections.
                {"RISULTATO", "S"}, {"RISULTATI", "S"}, {"RIEPILOGO", "S"}, {"SINTESI", "S"},
                {"DECISIONI", "D"}, {"DECISIONE", "D"},
                {"PUNTI APERTI", "O"}, {"PUNTO APERTO", "O"}, {"QUESTIONI APERTE", "O"},
                {"PROSSIMA AZIONE", "N"}, {"PROSSIME AZIONI", "N"}, {"PROSSIMO PASSO", "N"}, {"PROSSIMI PASSI", "N"},
                {"SCOPERTE", "Discoveries"}, {"TENTATIVI ABBANDONATI", "Abandoned attempts"},
                {"DEVIAZIONI", "Deviations"}, {"RISCHI", "Risks"},
                // File machinery: feed metadata already lists the files, so
                // these sections are dropped.
                {"FILES", "-"}, {"FILES CHANGED", "-"}, {"CHANGED FILES", "-"}, {"FILES TOUCHED", "-"},
                {"MODIFIED FILES", "-"}, {"TESTS", "-"}, {"TEST", "-"}, {"TESTS RUN", "-"}, {"TEST RESULTS", "-"},
                {"FILE MODIFICATI", "-"}
            };

        /// True when the line is an end heading (whole-heading style, or a
        /// label at the start of a single-line ending). key is S/D/O/N/the
        /// caption of an Other section/"-" for machinery; rest is any
        /// inline content after the colon. Lead markup (including
        /// emphasis) is stripped first, and counted headings ("Result (3)")
        /// still match.
        internal static bool EndHeading(string line, out string key, out string rest)
        {
            key = "";
            rest = "";
            // A bullet is always body content, even when its first words
            // match a heading (" - Files: x.md").
            string bt = (line ?? "").Trim();
            // Only a marker followed by a space counts as a bullet, so **Summary** is still tested
            // as a heading.
            if (bt.StartsWith("* ", StringComparison.Ordinal) || bt.StartsWith("- ", StringComparison.Ordinal)
                || bt.StartsWith("+ ", StringComparison.Ordinal) || bt.StartsWith("• ", StringComparison.Ordinal))
                return false;
            // Only #-led lines may carry a number prefix; a plain 1. Summary is no heading.
            bool headed = bt.StartsWith("#", StringComparison.Ordinal);
            string h = bt;
            // Leading #, *, _ and > markers are removed in any mix, so > **Decisions becomes
            // Decisions.
            while (h.Length > 0 && (h[0] == '#' || h[0] == '*' || h[0] == '_' || h[0] == '>'))
                h = h.Substring(1).TrimStart();
            if (headed)
            {
                // "1. Summary": a heading marker followed by a number
                // ("# 1. Summary").
                int n = 0;
                while (n < h.Length && n < 3 && Char.IsDigit(h[n])) n++;
                // Up to three digits followed by . or ) and a space: # 12) Risks reduces to Risks,
                // while four digits leave the text as is and the lookup then fails.
                if (n > 0 && n + 1 < h.Length && (h[n] == '.' || h[n] == ')')
                    && h[n + 1] == ' ')
                    h = h.Substring(n + 2).TrimStart().TrimStart('*', '_').TrimStart();
            }
            if (h.Length == 0) return false;
            // Only the first colon splits label from content, so later colons stay part of rest.
            int colon = h.IndexOf(':');
            string head = colon >= 0 ? h.Substring(0, colon) : h;
            head = head.Trim().TrimEnd('*', '_').Trim();
            string suffix;
            head = StripCountSuffix(head, out suffix);
            // Inner spaces and tabs collapse and case is folded before the ordinal lookup, so next
            // Steps finds NEXT STEPS.
            string norm = String.Join(" ", head.ToUpperInvariant().Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries));
            string outKey;
            if (!EndHeadings.TryGetValue(norm, out outKey)) return false;
            // **Decisions:** use A yields key D and rest use A once the closing emphasis is
            // trimmed. Without a colon the line must be the heading alone, with only trailing
            // emphasis allowed, so Summary** matches and Summary of today fails.
            if (colon >= 0) rest = h.Substring(colon + 1).Trim().TrimStart('*', '_').Trim();
            else if (h.Substring(Math.Min(h.Length, head.Length + suffix.Length)).Trim().Trim('*', '_').Trim().Length > 0)
                return false;
            key = outKey;
            return true;
        }

        /// "X (3)": a generated heading's result count ("Files changed (49)").
        /// The recognised name may itself be multi-word, so only a
        /// parenthesised count of up to three digits goes. suffix keeps the
        /// exact source text.
        private static string StripCountSuffix(string head, out string suffix)
        {
            suffix = "";
            string t = head ?? "";
            if (!t.EndsWith(")", StringComparison.Ordinal)) return t;
            int open = t.LastIndexOf('(');
            // A parenthesis at position 0 leaves no name before the count, so nothing is stripped.
            if (open <= 0) return t;
            string digits = t.Substring(open + 1, t.Length - open - 2);
            // One to three digits only: Files changed (49) gives core Files changed with suffix "
            // (49)", while Risks (1234) and Risks (a) stay whole.
            if (digits.Length == 0 || digits.Length > 3) return t;
            foreach (char c in digits) if (!Char.IsDigit(c)) return t;
            string core = t.Substring(0, open).TrimEnd();
            // suffix keeps the space between name and parenthesis, so EndHeading can step over
            // exactly the source characters.
            suffix = t.Substring(core.Length);
            return core;
        }

        /// The file a handoff-pointer line names, or "" when the line is
        /// not that: "- prompt file: X", "* Handoff: X". A colon alone
        /// does not make a label ("Risks: the API is down" is prose), so
        /// the label itself must be on the fixed pointer list.
        internal static string HandoffRef(string line)
        {
            string h = (line ?? "").Trim();
            // Leading bullets, emphasis stars and quote markers are peeled off in any order.
            while (h.Length > 0 && (h[0] == '-' || h[0] == '*' || h[0] == '•' || h[0] == '>'))
                h = h.Substring(1).TrimStart();
            int colon = h.IndexOf(':');
            // No colon, or a colon at the very start, means the line has no label.
            if (colon <= 0) return "";
            // - **Prompt file**: `docs/next.md` gives the label prompt file and, once the
            // backticks are trimmed, the value docs/next.md.
            string label = h.Substring(0, colon).Trim().Trim('*', '_').Trim().ToLowerInvariant();
            if (label != "prompt" && label != "handoff" && label != "handoff prompt"
                && label != "prompt file" && label != "handoff file") return "";
            // The value is not checked here; ParseEnd still requires IsRefPath before treating it
            // as a file.
            return h.Substring(colon + 1).Trim().Trim('`', '*', '_').Trim();
        }

        // A bare or rooted path: ONLY these forms (or an .md/.txt file name)
        // become cards. Prose after a colon stays a line of the summary.
        internal static bool IsRefPath(string v)
        {
            v = (v ?? "").Trim();
            // Any space disqualifies the value, so prose never becomes a path chip.
            if (v.Length == 0 || v.IndexOf(' ') >= 0) return false;
            // docs/a and notes.md qualify; notes alone does not.
            return v.IndexOf('/') >= 0 || v.IndexOf('\\') >= 0
                || v.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                || v.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Longer labels come first in the alternation, so handoff prompt: x is taken whole rather
        /// than as handoff; the path stops at whitespace, a backtick or a parenthesis, and an
        /// optional enclosing pair of parentheses is consumed with it.
        /// </summary>
        private static readonly Regex InlineRef = new Regex(
            @"\(?\s*\b(?:handoff prompt|prompt file|handoff file|prompt|handoff)\s*:\s*`?(?<p>[^\s`()]+)`?(?=[\s)]|$)\s*\)?",
            RegexOptions.IgnoreCase);

        // One single-line ending: handoff/prompt pointers detach into card
        // cells wherever they sit, round parentheses around them collapse
        // to the one space that reads right ("…pass. (Handoff prompt: a.md)
        // The next" -> "…pass. The next"), and what remains keeps its words
        // and sentence order.
        internal static string ExtractInlineRefs(string line, List<string> refs)
        {
            string s = line ?? "";
            // A line without any colon cannot hold a pointer and is returned unchanged.
            if (s.IndexOf(':') < 0) return s;
            string cleaned = InlineRef.Replace(s, delegate (Match m)
            {
                // Sentence punctuation stuck to the path is dropped, so a.md. records a.md.
                string p = m.Groups["p"].Value.TrimEnd('.', ',', ';');
                // A match whose value is not path-like is put back as it was, as in prompt:
                // tomorrow.
                if (!IsRefPath(p)) return m.Value;
                // Each path is recorded once; with a null refs list the pointer is still removed
                // from the text.
                if (refs != null && !refs.Contains(p)) refs.Add(p);
                string whole = m.Value.Trim();
                bool open = whole.StartsWith("(", StringComparison.Ordinal);
                bool close = whole.EndsWith(")", StringComparison.Ordinal);
                // When only one side of the parentheses was consumed, that side is kept so the
                // surrounding text stays balanced.
                if (open && !close) return "(";
                if (close && !open) return ")";
                return " ";
            });
            // Unchanged text skips the cleanup, so its original spacing survives.
            if (cleaned == s) return s;
            cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
            // Runs of spaces left by removals collapse, and a space before punctuation is removed.
            cleaned = Regex.Replace(cleaned, @"\s+([.,;:!?])", "$1").Trim();
            return cleaned;
        }

        // Leading markdown: headings, blockquotes, bold openers
        // ("## Risultato", "**Verifica:"). Strips up to four layers so
        // a sentence that both opens in bold and closes with it still reads.
        internal static string StripMarkdownLead(string line)
        {
            string h = (line ?? "").Trim();
            // Each pass strips heading and quote markers, a bold opener with its first closer, and
            // a bullet; passes stop once nothing changes, after four at most.
            for (int pass = 0; pass < 4; pass++)
            {
                string before = h;
                while (h.StartsWith("#", StringComparison.Ordinal) || h.StartsWith(">", StringComparison.Ordinal))
                    h = h.Substring(1).TrimStart();
                // > **Verifica:** ok loses the >, then the opening ** and the next ** after it,
                // giving Verifica: ok.
                foreach (string mark in new[] { "**", "__" })
                    if (h.StartsWith(mark, StringComparison.Ordinal))
                    {
                        h = h.Substring(2);
                        int close = h.IndexOf(mark, StringComparison.Ordinal);
                        if (close >= 0) h = h.Remove(close, 2);
                        h = h.Trim();
                    }
                bool bullet;
                h = StripBullet(h, out bullet); // returns the content, bullet as a flag
                if (h == before) break;
            }
            return h;
        }

        internal static string StripBullet(string line, out bool bullet)
        {
            string h = (line ?? "").Trim();
            bullet = false;
            // Bullet markers need a following space, so -5 or *bold* stay text.
            if (h.StartsWith("- ", StringComparison.Ordinal) || h.StartsWith("* ", StringComparison.Ordinal)
                || h.StartsWith("• ", StringComparison.Ordinal) || h.StartsWith("+ ", StringComparison.Ordinal))
            {
                bullet = true;
                return h.Substring(2).Trim();
            }
            int n = 0;
            while (n < h.Length && n < 3 && Char.IsDigit(h[n])) n++;
            // Numbered items allow up to three digits: 12) item gives item, while 1234. item is
            // left whole.
            if (n > 0 && n + 1 < h.Length && (h[n] == '.' || h[n] == ')') && h[n + 1] == ' ')
            {
                bullet = true;
                return h.Substring(n + 2).Trim();
            }
            return h;
        }

        // Section lines, clean only: a bullet always starts an item, any
        // other text continues the previous item (re-wraps don't fork
        // items).
        private static List<string> EndItems(List<string> lines)
        {
            var items = new List<string>();
            bool hasBullets = false;
            // This first pass only checks whether any bullet exists, which decides how plain lines
            // are treated below.
            foreach (string ln in lines)
            {
                bool b;
                StripBullet(ln, out b);
                if (b) { hasBullets = true; break; }
            }
            foreach (string ln in lines)
            {
                if (ln.Trim().Length == 0) continue;
                bool bullet;
                string body = StripBullet(ln, out bullet);
                if (body.Length == 0) continue;
                // With bullets present, a plain line joins the previous item with a space; before
                // the first bullet, or when there are no bullets at all, each plain line is its
                // own item. Lines - a, wrapped, - b give the items a wrapped and b.
                if (!bullet && hasBullets && items.Count > 0)
                    items[items.Count - 1] = items[items.Count - 1] + " " + body;
                else
                    items.Add(body);
            }
            return items;
        }

        /// Result-first split: Summary + named Decisions/Open items/Next
        /// action cards. Other carries the remaining session notes,
        /// captioned by their own words. Handoff prompt/file lines become
        /// chips once, in any capitalisation ("Prompt file:",
        /// "**Prompt file**"), wherever they sit.
        internal sealed class EndNotes
        {
            public string Summary = "";
            public List<string> Decisions = new List<string>();
            public List<string> OpenItems = new List<string>();
            public List<string> NextAction = new List<string>();
            /// <summary>
            /// Extra sections in first-seen order, each keyed by its caption from EndHeadings.
            /// </summary>
            public List<KeyValuePair<string, List<string>>> Other =
                new List<KeyValuePair<string, List<string>>>();
            /// <summary>
            /// Handoff paths, each listed once, in the order found.
            /// </summary>
            public List<string> Handoff = new List<string>();
            public bool Structured; // any real section label seen

            /// <summary>
            /// Null when no section has that caption.
            /// </summary>
            internal List<string> OtherOf(string caption)
            {
                foreach (var kv in Other)
                    if (kv.Key == caption) return kv.Value;
                return null;
            }
        }

        internal static EndNotes ParseEnd(string text)
        {
            var e = new EndNotes();
            // Lines before any heading land in the summary, since section starts there.
            string[] lines = (text ?? "").Replace("\r", "").Split('\n');
            var summary = new List<string>();
            var decisions = new List<string>();
            var open = new List<string>();
            var next = new List<string>();
            var other = new List<KeyValuePair<string, List<string>>>();
            // "-" sections land in a discarded sink; other captions are the
            // session's own words for content the fixed sections don't cover.
            var section = summary;
            var sink = new List<string>();
            foreach (string line in lines)
            {
                // Handoff pointer lines are pulled out in every section except Decisions, where
                // such a line stays an item.
                if (!Object.ReferenceEquals(section, decisions))
                {
                    string href = HandoffRef(line);
                    // A pointer whose value is not path-like stays an ordinary line.
                    if (href.Length > 0 && IsRefPath(href))
                    {
                        if (!e.Handoff.Contains(href)) e.Handoff.Add(href);
                        continue;
                    }
                }
                string key, rest;
                if (EndHeading(line, out key, out rest))
                {
                    // Set even for dropped sections, so a note whose only heading is Files still
                    // counts as structured.
                    e.Structured = true;
                    if (key == "-") section = sink;
                    else if (key == "S") section = summary;
                    else if (key == "D") section = decisions;
                    else if (key == "O") section = open;
                    else if (key == "N") section = next;
                    else
                    {
                        // A repeated caption reuses its earlier list, so two Risks headings merge
                        // into one section.
                        section = null;
                        foreach (var kv in other)
                            if (kv.Key == key) { section = kv.Value; break; }
                        if (section == null) { section = new List<string>(); other.Add(new KeyValuePair<string, List<string>>(key, section)); }
                    }
                    // Content after the heading's colon becomes a line of that section; only
                    // summary text has its inline handoff pointers extracted.
                    if (rest.Length > 0)
                        section.Add(Object.ReferenceEquals(section, summary) ? ExtractInlineRefs(rest, e.Handoff) : rest);
                }
                else
                    section.Add(Object.ReferenceEquals(section, summary)
                        ? ExtractInlineRefs(line.TrimEnd(), e.Handoff) : line.TrimEnd());
            }
            // Summary: leading markdown stripped per line; lines join with
            // single line breaks, blank lines never double them.
            var summaryText = new StringBuilder();
            foreach (string ln in summary)
            {
                string h = StripMarkdownLead(ln);
                // A blank line only ends the current line, so several blanks never produce an
                // empty line: A, two blanks, then B gives A and B on consecutive lines.
                if (h.Length == 0) { if (summaryText.Length > 0 && summaryText[summaryText.Length - 1] != '\n') summaryText.Append('\n'); continue; }
                if (summaryText.Length > 0 && summaryText[summaryText.Length - 1] != '\n') summaryText.Append('\n');
                summaryText.Append(h);
            }
            e.Summary = summaryText.ToString().Trim();
            // Each fixed section goes through EndItems and may end up empty; empty extra sections
            // are dropped below.
            e.Decisions = EndItems(decisions);
            e.OpenItems = EndItems(open);
            e.NextAction = EndItems(next);
            foreach (var kv in other)
            {
                var items = EndItems(kv.Value);
                if (items.Count > 0) e.Other.Add(new KeyValuePair<string, List<string>>(kv.Key, items));
            }
            return e;
        }

        // ---- filter state -----------------------------------------------------

        internal sealed class Filter
        {
            public string View = "meaningful"; // meaningful | system | all
            public string Search = "";
            public string Actor = "";    // actor key, id or person ref
            public string Type = "";     // type filter, empty = all
            public string Path = "";
            public string Area = "";
            public string ActorKind = ""; // agent | developer | "" = any kind
            public DateTime SinceUtc = DateTime.MinValue; // event time, inclusive
            public DateTime BeforeUtc = DateTime.MinValue; // exclusive (day-end bound)

            /// True when any dimension narrows below "everything" - a blank
            /// result then reads as "no match", not "no history".
            internal bool Narrowed
            {
                get
                {
                    // View and ActorKind do not count as narrowing, and a Type of all reads as no
                    // type filter.
                    return (Search ?? "").Trim().Length > 0 || (Actor ?? "").Length > 0
                        || ((Type ?? "").Length > 0 && Type != "all")
                        || (Path ?? "").Trim().Length > 0 || (Area ?? "").Length > 0
                        || SinceUtc != DateTime.MinValue || BeforeUtc != DateTime.MinValue;
                }
            }

            /// Wire query carrying every filter dimension. A continuation
            /// cursor older than BeforeUtc takes its place.
            internal Query ToQuery(int limit, string pageBeforeUtc)
            {
                var q = new Query
                {
                    View = View,
                    Search = (Search ?? "").Trim(),
                    Actor = Actor ?? "",
                    Type = Type != "all" ? Type ?? "" : "",
                    Path = (Path ?? "").Trim(),
                    Area = Area ?? "",
                    Limit = limit
                };
                // The lower bound is sent as ISO text with whole seconds.
                if (SinceUtc != DateTime.MinValue) q.SinceUtc = Iso(SinceUtc);
                DateTime pb = Json.Utc(pageBeforeUtc);
                // With BeforeUtc at the midnight ending the chosen day and a page cursor three
                // hours earlier, the cursor is sent; a cursor at or after BeforeUtc, or none at
                // all, sends BeforeUtc instead.
                if (pb != DateTime.MinValue && (BeforeUtc == DateTime.MinValue || pb < BeforeUtc))
                    q.BeforeUtc = pageBeforeUtc; // the page's own (older) cursor
                else if (BeforeUtc != DateTime.MinValue)
                    q.BeforeUtc = Iso(BeforeUtc);
                return q;
            }
        }

        internal static string Iso(DateTime utc)
        {
            // A Utc-kind value is formatted as is; Local or Unspecified kinds are treated as
            // machine-local and converted first. Sub-second parts are dropped.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// UTC bounds of a machine-local day.
        internal static void DayRangeUtc(DateTime localDay, TimeZoneInfo zone, out DateTime sinceUtc, out DateTime beforeUtc)
        {
            // The kind is reset to Unspecified so that ToUtc reads the date in the given zone
            // rather than by its original kind.
            var d = DateTime.SpecifyKind(localDay.Date, DateTimeKind.Unspecified);
            sinceUtc = ToUtc(d, zone);
            // Each bound is converted on its own, so across a daylight-saving change the range
            // spans 23 or 25 hours.
            beforeUtc = ToUtc(d.AddDays(1), zone);
        }

        // Fixed choice set, not timezone state (local-day filter steps).
        internal static readonly string[] PeriodLabels = { "Any time", "Today", "Last 7 days", "Last 30 days" };
        /// <summary>
        /// Parallel to PeriodLabels; index 0 means no lower bound.
        /// </summary>
        internal static readonly int[] PeriodDays = { 0, 1, 7, 30 };

        /// Inclusive UTC lower bound for a fixed period index.
        internal static DateTime PeriodStart(int periodIndex, DateTime nowUtc, TimeZoneInfo zone)
        {
            // Index 0 and any out-of-range index give MinValue, the no-bound marker.
            if (periodIndex <= 0 || periodIndex >= PeriodDays.Length) return DateTime.MinValue;
            int days = PeriodDays[periodIndex];
            // Today starts at local midnight in the zone; the 7 and 30 day options are rolling
            // spans back from now, not aligned to midnight.
            if (days == 1)
                return ToUtc(Local(nowUtc, zone).Date, zone);
            return nowUtc.AddDays(-days);
        }

        /// Day range for a calendar day; with a known UTC offset in minutes
        /// the day is taken in that offset, else in the given zone.
        internal static void DayRangeUtc(DateTime day, int? offsetMin, TimeZoneInfo zone, out DateTime sinceUtc, out DateTime beforeUtc)
        {
            if (!offsetMin.HasValue)
            {
                DayRangeUtc(day, zone, out sinceUtc, out beforeUtc);
                return;
            }
            // An offset of +120 minutes puts local midnight at 22:00 UTC of the previous day, and
            // the range ends exactly 24 hours later, with no daylight-saving shift.
            var start = DateTime.SpecifyKind(day.Date, DateTimeKind.Utc).AddMinutes(-offsetMin.Value);
            sinceUtc = start;
            beforeUtc = start.AddDays(1);
        }

        /// Honest label for the UTC fetch range: a single day only for
        /// local midnight boundaries, otherwise explicit span/since/before.
        internal static string PeriodLabelFor(DateTime sinceUtc, DateTime beforeUtc, TimeZoneInfo zone)
        {
            var en = En;
            bool hasSince = sinceUtc != DateTime.MinValue, hasBefore = beforeUtc != DateTime.MinValue;
            if (!hasSince && !hasBefore) return "Any time";
            DateTime s = hasSince ? Local(sinceUtc, zone) : DateTime.MinValue;
            DateTime e = hasBefore ? Local(beforeUtc, zone) : DateTime.MinValue;
            // A bound within an hour of midnight counts as that boundary
            // for presentation only; the fetched UTC range is untouched.
            if (hasSince) s = NearMidnight(s);
            if (hasBefore) e = NearMidnight(e);
            // Only a range running from one local midnight to the next reads as a single day, in
            // ddd d MMM form.
            if (hasSince && hasBefore && s.TimeOfDay == TimeSpan.Zero && e.TimeOfDay == TimeSpan.Zero)
            {
                if (e.Date == s.Date.AddDays(1))
                    return s.ToString("ddd d MMM", en);
            }
            if (hasSince && !hasBefore) return "Since " + s.ToString("d MMM", en);
            if (!hasSince) return "Before " + e.ToString("d MMM", en);
            // A before bound at midnight is exclusive, so the last day shown is the one before it;
            // any other before bound shows its own day.
            DateTime lastDay = e.TimeOfDay == TimeSpan.Zero ? e.Date.AddDays(-1) : e.Date;
            return s.ToString("d MMM", en) + " – " + lastDay.ToString("d MMM", en);
        }

        private static DateTime NearMidnight(DateTime local)
        {
            TimeSpan t = local.TimeOfDay;
            // 00:40 and 01:00 snap back to that midnight and 23:15 forward to the next; exact
            // midnight and times between 01:00 and 23:00 stay as they are.
            if (t > TimeSpan.Zero && t <= TimeSpan.FromHours(1)) return local.Date;
            if (t >= TimeSpan.FromHours(23)) return local.Date.AddDays(1);
            return local;
        }

        // ---- ordering, local time display, local day bounds -------------------

        // Fixed invariant table: CurrentCulture is OS state, and the UI
        // displays fixed-language dates. Never used to parse facts.
        internal static CultureInfo En
        {
            get
            {
                // Built once on first read and reused after that.
                if (_en == null)
                {
                    // Cloned from en-GB so its day-month order is kept while the abbreviations are
                    // set to fixed English forms; ReadOnly then freezes the copy.
                    var c = (CultureInfo)CultureInfo.GetCultureInfo("en-GB").Clone();
                    // .NET month-name arrays take thirteen entries, and the thirteenth stays empty
                    // for twelve-month calendars.
                    var months = new[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "" };
                    c.DateTimeFormat.AbbreviatedMonthNames = months;
                    c.DateTimeFormat.AbbreviatedMonthGenitiveNames = months;
                    c.DateTimeFormat.AbbreviatedDayNames = new[] { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };
                    _en = CultureInfo.ReadOnly(c);
                }
                return _en;
            }
        }
        // Relative for the last hour, then Today HH:mm / Yesterday HH:mm /
        // "d MMM HH:mm" (this year) / "d MMM yyyy" otherwise.
        internal static string When(DateTime utc, DateTime nowUtc, TimeZoneInfo zone)
        {
            if (utc == DateTime.MinValue) return "";
            DateTime local = Local(utc, zone), now = Local(nowUtc, zone);
            // The relative forms use the raw UTC difference, so a time in the future gives a
            // negative span and reads just now.
            var span = nowUtc - utc;
            if (span.TotalMinutes < 1) return "just now";
            // Minutes are truncated: 59.9 minutes shows as 59 min ago.
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + " min ago";
            if (local.Date == now.Date) return "Today " + local.ToString("HH:mm", CultureInfo.InvariantCulture);
            if (local.Date == now.Date.AddDays(-1))
                return "Yesterday " + local.ToString("HH:mm", CultureInfo.InvariantCulture);
            // Older same-year times keep HH:mm; other years show the year in place of the time.
            return local.ToString(local.Year == now.Year ? "d MMM HH:mm" : "d MMM yyyy", En);
        }

        // ---- actor kind + dynamic picker ---------------------------------------

        /// "agent", "developer", or "" when the item cannot be classified
        /// (system rows). Derived from actor_type/agent.
        internal static string ActorKindOf(Item it)
        {
            if (it == null) return "";
            // Any agent name makes the row an agent row, even for a system actor.
            if ((it.Agent ?? "") != "") return "agent";
            return it.ActorType == "system" ? "" : KindDeveloper;
        }

        internal const string Dropped = "-";
        internal const string KindAgent = "agent";
        internal const string KindDeveloper = "developer";
        internal const string AgentMarker = "agent";

        /// Display label only; the filter itself keys on the raw actor key.
        internal static string ActorLabel(string actor, string kind, string agentName)
        {
            actor = actor ?? "";
            if (kind == "agent")
                return actor.Length == 0 || actor == "Someone" ? (agentName ?? "").Length > 0 ? agentName : "An agent" : actor + " (agent)";
            return actor;
        }

        internal sealed class ActorChoice
        {
            public string Actor = "";
            public string Kind = "";
            public string Label = "";
            public string Ref = "";
            /// Declared full name, tooltip only (never the key).
            public string Tip = "";
        }

        internal const string AllAgents = "All agents";

        /// Unique actors among loaded items, GalsaTra pinned last.
        internal static List<ActorChoice> ActorChoices(List<Item> items)
        {
            // Keys are ref: or name: strings compared ignoring case, the same forms ItemKey
            // builds.
            var byActor = new Dictionary<string, ActorChoice>(StringComparer.OrdinalIgnoreCase);
            // Keeps each choice's ActorKey for sorting, since Label may hold an agent name
            // instead.
            var sortName = new Dictionary<ActorChoice, string>();
            if (items != null)
                foreach (var it in items)
                {
                    if (it == null) continue;
                    string actor = it.ActorKey;
                    string pref = it.PersonRef ?? "";
                    // A row counts as an agent choice only when it has no person ref, no actor
                    // name and is not a system row, which means its ActorKey fell back to Someone.
                    bool agent = pref.Length == 0 && (it.Actor ?? "").Length == 0 && it.ActorType != "system";
                    // Namesakes stay distinct here via ref: keys; absent refs
                    // keep the name-keyed grouping.
                    string key = pref.Length > 0 ? "ref:" + pref : "name:" + actor;
                    ActorChoice ch;
                    if (!byActor.TryGetValue(key, out ch))
                    {
                        ch = agent
                            ? new ActorChoice { Actor = actor, Kind = KindAgent, Label = (it.Agent ?? "").Length > 0 ? it.Agent : "An agent" }
                            : new ActorChoice { Actor = pref.Length > 0 ? pref : actor, Kind = "", Label = actor, Ref = pref };
                        byActor[key] = ch;
                        sortName[ch] = actor;
                    }
                    // The first full name that differs from the label becomes the tooltip; later
                    // rows never replace it.
                    string friendly = DisplayName(it.FullName ?? "");
                    if (ch.Tip.Length == 0 && friendly.Length > 0
                        && !String.Equals(friendly, ch.Label, StringComparison.OrdinalIgnoreCase))
                        ch.Tip = friendly;
                }
            var refLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ch in byActor.Values)
                if (ch.Ref.Length > 0) refLabels.Add(ch.Label);
            var result = new List<ActorChoice>();
            // Rows for dev1 with ref u1 alongside older dev1 rows without a ref leave one dev1
            // entry, the refed one.
            foreach (var ch in byActor.Values)
            {
                // A legacy (ref-less) namesake is not a distinct person:
                // folding it back under the refed name avoids picker twins.
                // Agents keep their own entries.
                if (ch.Ref.Length == 0 && ch.Kind != "agent" && refLabels.Contains(ch.Label)) continue;
                result.Add(ch);
            }
            result.Sort(delegate (ActorChoice a, ActorChoice b)
            {
                string sa = sortName[a], sb = sortName[b];
                // GalsaTra sorts after everyone; the rest go by ActorKey, then Label, both
                // ignoring case.
                int pin = (sa == "GalsaTra" ? 1 : 0) - (sb == "GalsaTra" ? 1 : 0);
                if (pin != 0) return pin;
                int c = StringComparer.OrdinalIgnoreCase.Compare(sa, sb);
                return c != 0 ? c : StringComparer.OrdinalIgnoreCase.Compare(a.Label, b.Label);
            });
            return result;
        }

        /// Unique affected areas among loaded server rows.
        internal static List<string> Areas(List<Item> items)
        {
            // Entries are trimmed and compared ignoring case, so the first spelling seen is the
            // one kept before the sort.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var outList = new List<string>();
            if (items != null)
                foreach (var it in items)
                    foreach (var a in it.Areas)
                        if (a.Trim().Length > 0 && seen.Add(a.Trim())) outList.Add(a.Trim());
            outList.Sort(StringComparer.OrdinalIgnoreCase);
            return outList;
        }

        /// UTC converted to the given zone (the machine's own when null).
        internal static DateTime Local(DateTime utc, TimeZoneInfo zone)
        {
            if (utc == DateTime.MinValue) return DateTime.MinValue;
            // A null zone means the machine's zone; if the conversion throws, the value's own
            // ToLocalTime is used.
            try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone ?? TimeZoneInfo.Local); }
            catch { return utc.ToLocalTime(); }
        }

        internal static DateTime ToUtc(DateTime local, TimeZoneInfo zone)
        {
            // ConvertTimeToUtc throws for a local time inside a skipped daylight-saving hour; the
            // fallback then converts through the machine's zone.
            try { return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone ?? TimeZoneInfo.Local); }
            catch { return DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime(); }
        }
        internal static bool Matches(Item it, Filter f, bool textByServer, bool filtersByServer)
        {
            if (it == null || f == null) return false;
            // meaningful shows only meaningful rows and system only the others; any other view
            // value shows both.
            if (f.View == "meaningful" && !it.Meaningful) return false;
            if (f.View == "system" && it.Meaningful) return false;
            // Key-aware actor filter: a handle may target the actor key,
            // its id, OR the person handle (ref) carried by the row.
            string want = f.Actor ?? "";
            // ActorKey and ActorId compare ignoring case, PersonRef exactly.
            if (want.Length > 0 && !String.Equals(it.ActorKey, want, StringComparison.OrdinalIgnoreCase)
                && !(it.ActorId.Length > 0 && String.Equals(it.ActorId, want, StringComparison.OrdinalIgnoreCase))
                && !(it.PersonRef.Length > 0 && String.Equals(it.PersonRef, want, StringComparison.Ordinal)))
                return false;
            // ActorKind narrows only together with an actor; on its own it filters nothing.
            if (want.Length > 0)
            {
                string k = f.ActorKind ?? "";
                if (k.Length > 0 && ActorKindOf(it) != k) return false;
            }
            // Type may list several comma-separated types, so code, planning accepts either one.
            string ty = f.Type ?? "";
            if (ty.Length > 0 && ty != "all")
            {
                bool hit = false;
                foreach (string t in ty.Split(','))
                    if (t.Trim() == it.Type) { hit = true; break; }
                if (!hit) return false;
            }
            // Since is inclusive and Before exclusive, matching the bounds DayRangeUtc produces.
            if (f.SinceUtc != DateTime.MinValue && it.TsUtc < f.SinceUtc) return false;
            if (f.BeforeUtc != DateTime.MinValue && it.TsUtc >= f.BeforeUtc) return false;
            // Path and area are checked locally only when the server did not apply them: path as a
            // case-insensitive substring of any file, area as an exact match ignoring case.
            if (!filtersByServer)
            {
                string path = (f.Path ?? "").Trim();
                if (path.Length > 0 && !it.Files.Exists(delegate (string x) { return x.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0; })) return false;
                if ((f.Area ?? "").Length > 0 && !it.Areas.Exists(delegate (string a) { return String.Equals(a, f.Area, StringComparison.OrdinalIgnoreCase); })) return false;
            }
            string search = (f.Search ?? "").Trim();
            // When the server ran the text search, the local search lets every row through.
            if (search.Length == 0 || textByServer) return true;
            string hay = Haystack(it);
            // Every space-separated term must occur somewhere in the haystack, not necessarily in
            // the same field.
            foreach (string term in search.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (hay.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private static string Haystack(Item it)
        {
            var sb = new StringBuilder();
            // Includes both the raw and the display title, so either wording finds the row.
            sb.Append(it.Title).Append('\n').Append(DisplayTitle(it)).Append('\n').Append(it.Detail).Append('\n')
              .Append(it.Who).Append('\n').Append(TypeLabel(it.Type)).Append('\n')
              .Append(it.Ref).Append('\n').Append(it.Result).Append('\n')
              .Append(it.Objective).Append('\n').Append(it.Why);
            foreach (string f in it.Files) sb.Append('\n').Append(f);
            foreach (string a in it.Areas) sb.Append('\n').Append(a);
            foreach (var r in it.Planning) sb.Append('\n').Append(r.Id).Append(' ').Append(r.Title);
            foreach (var r in it.Environment) sb.Append('\n').Append(r.Id).Append(' ').Append(r.Title);
            foreach (var r in it.Tests) sb.Append('\n').Append(r.Title);
            if (it.IsSyndication)
            {
                // Syndication rows also carry fixed words, so a search for Chats, Conversations or
                // Syndication lists them.
                sb.Append('\n').Append(it.SyndicationQuestionId).Append('\n').Append(it.SyndicationSubject)
                  .Append("\nChats\nConversations\nSyndication");
            }
            if (it.ShortCode.Length > 0) sb.Append('\n').Append(it.ShortCode);
            if (it.RefCode.Length > 0) sb.Append('\n').Append(it.RefCode);
            if (it.RowCode.Length > 0) sb.Append('\n').Append(it.RowCode);
            return sb.ToString();
        }
    }
}
