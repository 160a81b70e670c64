/*
 * Turns the parsed reply that the remote forwards into short prose and a smaller JSON object.
 * NotCounted gathers the projects the remote skipped, from the top-level list and from per-row
 * flags. PartialLine turns that list into a warning sentence, and CompactProjects reuses
 * NotCounted on the same reply to mark its rebuilt output as partial. UnreadCodes and
 * OwnAgentsOnly render one project's syndication object as capped lists of topic codes, while
 * PostWhere and PostOpenQuestion describe where a post landed and which question it left open.
 * Every method is stateless and reads only the dictionaries or string it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalsaTra
{
    /// <summary>
    /// The syndication reading of the forward's reply, on the agent's side.
    /// Split out because AgentMcpServer.cs sits at its ceiling.
    /// </summary>
    internal static class AgentMcpSynd
    {
        /// <summary>How many unread topic codes the MCP tools and the
        /// connection gate name in their prose; the rest is counted, and
        /// syndication_inbox asks the app in one call.</summary>
        internal const int UnreadListMax = 30;

        /// <summary>The connection gate's compact_projects argument schema.</summary>
        internal const string CompactSchema = "\"compact\":{\"type\":\"boolean\",\"description\":\"true = only names and conversations\"}";

        /// <summary>The projects the remote did NOT count this time (its own
        /// time budget): named bare, and each project row carries
        /// syndication_not_counted. Treating the absence as "no syndication"
        /// is the exact error this prevents.</summary>
        internal static List<string> NotCounted(Dictionary<string, object> d)
        {
            // Names from the explicit list come first, then names from flagged rows; the Contains
            // checks keep each name once, so a project named in both places is listed a single
            // time.
            List<string> o = new List<string>();
            // A null reply gives an empty list rather than null, so callers can test Count
            // directly.
            if (d == null) return o;
            List<object> a = MiniJson.Arr(d, "syndication_not_counted");
            if (a != null)
                foreach (object x in a)
                {
                    string s = x as string;
                    if (!string.IsNullOrEmpty(s) && !o.Contains(s)) o.Add(s);
                }
            List<object> rows = MiniJson.Arr(d, "projects");
            if (rows != null)
                foreach (object x in rows)
                {
                    Dictionary<string, object> row = x as Dictionary<string, object>;
                    object f;
                    if (row == null) continue;
                    // Only a real boolean true marks the row; a missing flag, a false value or a
                    // non-boolean such as the string "true" leaves the row out.
                    if (!row.TryGetValue("syndication_not_counted", out f) || !(f is bool) || !(bool)f) continue;
                    string nm = AgentMcpServer.SynLineOf(MiniJson.Str(row, "name"), 80);
                    // When the trimmed name is empty, site_name is used instead; a flagged row
                    // with both empty is still skipped.
                    if (nm == "") nm = AgentMcpServer.SynLineOf(MiniJson.Str(row, "site_name"), 80);
                    if (nm != "" && !o.Contains(nm)) o.Add(nm);
                }
            return o;
        }

        /// <summary>The sentence both reply layers carry when the remote did
        /// not count some projects: absence is not zero.</summary>
        internal static string PartialLine(List<string> nc)
        {
            // Returns null rather than an empty string when nothing was skipped, so a caller can
            // leave the sentence out entirely.
            if (nc == null || nc.Count == 0) return null;
            // Example: ["a","b"] gives "PARTIAL: 2 projects were not counted ... : a, b. Their
            // counts are UNKNOWN, not zero ..."; a single name switches to "1 project was" and
            // "Its counts are".
            return "PARTIAL: " + (nc.Count == 1 ? "1 project was" : nc.Count + " projects were")
                + " not counted this time (GalsaTra reached its time limit): " + string.Join(", ", nc.ToArray())
                + ". " + (nc.Count == 1 ? "Its counts are" : "Their counts are")
                + " UNKNOWN, not zero - a conversation may be waiting there: call list_projects again in a moment"
                + " (or open_project that project).";
        }

        /// <summary>"unread topics: 11-8, ... (3 more)": the same code lines
        /// the full row object ends with (UnreadCodeLine's shape).</summary>
        internal static string UnreadCodes(Dictionary<string, object> sy, long unread, string prefix)
        {
            List<object> uts = MiniJson.Arr(sy, "unread_topics");
            List<string> codes = new List<string>();
            if (uts != null)
                foreach (object x in uts)
                {
                    Dictionary<string, object> t = x as Dictionary<string, object>;
                    if (t == null) continue;
                    string code = AgentMcpServer.SynLineOf(MiniJson.Str(t, "code"), 8);
                    if (code == "") continue;
                    string ti = AgentMcpServer.SynLineOf(MiniJson.Str(t, "title"), 60);
                    codes.Add(ti == "" ? code : code + " (" + ti + ")");
                    // At most UnreadListMax (30) codes are named; the rest are only counted in the
                    // tail below.
                    if (codes.Count >= UnreadListMax) break;
                }
            // The tail is derived from the caller's unread total, not from the array length: with
            // unread 33 and 30 codes listed it reads ", and 3 more". Topics without a code are not
            // counted in codes, so they fall into that remainder. When unread is not larger than
            // the number listed, no tail is added.
            long more = unread - codes.Count;
            // Returns an empty string when no topic had a code, even if unread is positive, so the
            // prefix is never emitted on its own.
            if (codes.Count == 0) return "";
            return prefix + string.Join(", ", codes.ToArray())
                + (more > 0 ? ", and " + more + " more (the app's Chats page, filter Unread, lists them all)" : "");
        }

        /// <summary>The agent-author totals of a syndication_inbox answer,
        /// for list_projects: the app's own posts (Claude Code sessions)
        /// wait for obligation-scanner, so the unread sum leaves them out;
        /// naming them here is what stops the caller concluding "quiet".</summary>
        internal static string OwnAgentsOnly(Dictionary<string, object> sy)
        {
            Dictionary<string, object> o = MiniJson.Obj(sy, "own_agents_only");
            if (o == null) return "";
            long c = MiniJson.Num(o, "count", 0);
            // A zero or negative count yields an empty string even when topics are listed.
            if (c <= 0) return "";
            List<string> codes = new List<string>();
            List<object> ts = MiniJson.Arr(o, "topics");
            if (ts != null)
                foreach (object x in ts)
                {
                    Dictionary<string, object> t = x as Dictionary<string, object>;
                    if (t == null) continue;
                    string code = AgentMcpServer.SynLineOf(MiniJson.Str(t, "code"), 8);
                    if (code != "") codes.Add(code);
                    // Only the first five codes are named, while the count still reports the full
                    // total: count 8 with eight topics gives "8 written only between ... (c1, c2,
                    // c3, c4, c5)".
                    if (codes.Count >= 5) break;
                }
            return c + " written only between your person's own agent sessions, not counted as unread"
                + (codes.Count > 0 ? " (" + string.Join(", ", codes.ToArray()) + ")" : "");
        }

        /// <summary>compact:true REBUILT as a smaller object rather than
        /// selected from the parsed reply: dropping caps/role/authority saves
        /// nothing when the full answer is already past the channel's 20000-
        /// character bound. What the full row adds is already here: kind from
        /// the name, restricted from site_name. null when the reply carries
        /// no projects.</summary>
        internal static string CompactProjects(string fwd)
        {
            // A null reply is parsed as the empty string, and an unparsable reply returns null
            // just as a reply without projects does.
            Dictionary<string, object> rb = MiniJson.ParseObject(fwd ?? "");
            if (rb == null) return null;
            // Accepts both a reply wrapped as {"data":{...}} and a bare reply object.
            Dictionary<string, object> r = MiniJson.Obj(rb, "data") ?? rb;
            List<object> ps = MiniJson.Arr(r, "projects");
            if (ps == null) return null;
            StringBuilder b = new StringBuilder("{\"ok\":true,\"compact\":true,\"projects\":[");
            bool first = true;
            foreach (object x in ps)
            {
                Dictionary<string, object> p = x as Dictionary<string, object>;
                if (p == null) continue;
                // The first flag places commas only between emitted rows, so skipped non-object
                // entries leave no stray comma.
                if (!first) b.Append(",");
                first = false;
                b.Append("{\"name\":").Append(MiniJson.Q(MiniJson.Str(p, "name")))
                    .Append(",\"site_name\":").Append(MiniJson.Q(MiniJson.Str(p, "site_name")));
                string kind = MiniJson.Str(p, "kind");
                if (kind != "") b.Append(",\"kind\":").Append(MiniJson.Q(kind));
                object sv;
                // A syndication key holding something other than an object is written as an
                // explicit null, which keeps it distinct from a row with no syndication key, for
                // which nothing is written.
                if (p.TryGetValue("syndication", out sv))
                {
                    Dictionary<string, object> s = sv as Dictionary<string, object>;
                    if (s == null) { b.Append(",\"syndication\":null"); }
                    else
                    {
                        // needs_reply and unread pass 0 as the fallback to Num, so the compact row
                        // always carries both numbers.
                        b.Append(",\"syndication\":{\"needs_reply\":").Append(MiniJson.Num(s, "needs_reply", 0))
                            .Append(",\"unread\":").Append(MiniJson.Num(s, "unread", 0));
                        // Only the code and title of each waiting and unread_topics entry are
                        // copied, and a missing or empty list is left out rather than written as
                        // [].
                        foreach (string lk in new string[] { "waiting", "unread_topics" })
                        {
                            List<object> lst = MiniJson.Arr(s, lk);
                            if (lst == null || lst.Count == 0) continue;
                            b.Append(",\"").Append(lk).Append("\":[");
                            bool fl = true;
                            foreach (object y in lst)
                            {
                                Dictionary<string, object> q = y as Dictionary<string, object>;
                                if (q == null) continue;
                                if (!fl) b.Append(",");
                                fl = false;
                                b.Append("{\"code\":").Append(MiniJson.Q(MiniJson.Str(q, "code")))
                                    .Append(",\"title\":").Append(MiniJson.Q(MiniJson.Str(q, "title"))).Append("}");
                            }
                            b.Append("]");
                        }
                        long more = MiniJson.Num(s, "unread_more", 0);
                        if (more > 0) b.Append(",\"unread_more\":").Append(more);
                        b.Append("}");
                    }
                }
                object nv;
                if (p.TryGetValue("syndication_not_counted", out nv) && nv is bool && (bool)nv)
                    b.Append(",\"syndication_not_counted\":true");
                b.Append("}");
            }
            b.Append("]");
            // NotCounted runs on the same inner object r, so the top-level partial list is built
            // from the same flags that the rows above carry.
            List<string> not = NotCounted(r);
            if (not.Count > 0)
            {
                b.Append(",\"syndication_partial\":true,\"syndication_not_counted\":[");
                for (int i = 0; i < not.Count; i++) b.Append(i > 0 ? "," : "").Append(MiniJson.Q(not[i]));
                b.Append("]");
            }
            string inbox = MiniJson.Str(r, "syndication_inbox");
            if (inbox != "") b.Append(",\"syndication_inbox\":").Append(MiniJson.Q(inbox));
            // The note closes the object, so it must stay the last field appended.
            b.Append(",\"note\":\"compact: only names and the conversations waiting (caps, role, authority and project_id left out); list_projects without compact gives them all.\"}");
            return b.ToString();
        }

        /// <summary>Whether, how and against what a post was (or would have been)
        /// posted - the fields in abandoned_posts are named after what the caller
        /// gave, this phrase names what the user chooses.</summary>
        internal static string PostWhere(Dictionary<string, object> d)
        {
            if (d == null) return "";
            object ix;
            string s = "";
            // The index is used only when the parsed value is a double, and it is truncated to a
            // whole number: 3.0 with total_messages 10 gives " as message index 3 of 10".
            if (d.TryGetValue("index", out ix) && ix is double)
            {
                s = " as message index " + ((long)(double)ix).ToString(CultureInfo.InvariantCulture);
                // The -1 fallback means a missing or non-positive total simply drops the " of"
                // part.
                long n = MiniJson.Num(d, "total_messages", -1);
                if (n > 0) s += " of " + n;
            }
            string t = AgentMcpServer.SynLineOf(MiniJson.Str(d, "starts_with"), 120);
            // A comma is added only when the index phrase came first, giving " as message index 3
            // of 10, starting \"Hi\"" or just " starting \"Hi\"".
            if (t != "") s += (s == "" ? "" : ",") + " starting \"" + t + "\"";
            return s;
        }

        /// <summary>What a post that did not close any question said about the
        /// open question it was asked at, if one is at that code.
        /// Naming the code AND its whole id is what makes a hang recoverable:
        /// the id is all syndication_unlock takes.</summary>
        internal static string PostOpenQuestion(Dictionary<string, object> d)
        {
            Dictionary<string, object> oq = MiniJson.Obj(d, "open_question");
            if (oq == null) return "";
            string id = AgentMcpServer.SynS(oq, "id");
            string code = AgentMcpServer.SynS(oq, "short_code");
            string status = AgentMcpServer.SynS(oq, "status");
            object b;
            // The question counts as asked by this side only when asked_by_your_side is boolean
            // true; anything else takes the first wording.
            bool own = oq.TryGetValue("asked_by_your_side", out b) && b is bool && (bool)b;
            string named = AgentMcpServer.WithCode(id, code);
            // Both wordings start with a space so they can be appended directly after an earlier
            // sentence.
            if (!own)
                return " The open question " + named + " stays " + status + ": this message did not answer it.";
            return " The open question " + named + " was asked by your side: this message does not answer it"
                + " (it stays " + status + " until the other side answers; syndication_cancel closes it if no longer needed).";
        }
    }
}
