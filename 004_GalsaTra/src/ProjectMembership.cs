/*
 * Serves the signed-in user's project memberships either as one synthetic entry for the task
 * channel bound to the current thread, or as a list fetched from /iam/projects.php and cached per
 * user id. TryGet and TryGetWithInbox share one cache guarded by _lk. A fresh hit within 60
 * seconds skips the network, and a successful fetch replaces the list. A failed fetch falls back
 * to the last list for the same user for up to 900 seconds. Parse turns the JSON body into
 * MembershipEntry objects, with ParseSyndication adding optional inbox figures. Find, FindCached
 * and Suggest then look entries up by name or id without fetching.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// Principal's vendor-owned project membership (ADR 0114 slice A). The ability →
    /// project resolution lives in the vendor (iam project), NEVER in a package: the
    /// agent MCP calls GET /iam/projects.php and caches the list for a few minutes.
    ///
    /// Self-healing (§8.6): a new authority never needs agent-toolkit reinstallation
    /// as long as the authority remains usable (package + state in one vendor transaction).
    /// </summary>
    internal static class ProjectMembership
    {
        private const int FRESH_SECONDS = 60;     // normal reuse window
        private const int STALE_OK_SECONDS = 900; // last confirmed list while the vendor is unreachable

        /// <summary>
        /// _list, _atUtc and _forUid form one cache record. They are written together and only
        /// touched under _lk. _forUid ties the record to the user id it was fetched for, so a
        /// different signed-in user never reuses it.
        /// </summary>
        private static List<MembershipEntry> _list;
        private static DateTime _atUtc = DateTime.MinValue;
        private static string _forUid = "";
        private static readonly object _lk = new object();

        /// <summary>Test seam: replaces the vendor fetch (null → real RemoteApi).</summary>
        internal static Func<string> FetchOverrideForTest;

        /// <summary>Test seam: replaces the inbox-bearing vendor fetch (null → real RemoteApi).</summary>
        internal static Func<string> FetchInboxOverrideForTest;

        /// <summary>
        /// Builds the only list a task channel may see: one entry with the channel's project id,
        /// its site name as both Name and SiteName, kind, authority and role fixed to task values,
        /// and the channel caps added to Caps. No vendor data is involved.
        /// </summary>
        private static List<MembershipEntry> TaskList(TaskChannel c)
        {
            MembershipEntry e = new MembershipEntry
            {
                ProjectId = c.ProjectId ?? "",
                Name = c.SiteName ?? "",
                SiteName = c.SiteName ?? "",
                Kind = "task",
                Authority = "task",
                Role = "TASK"
            };
            if (c.Caps != null)
            {
                e.Caps.AddRange(c.Caps);
            }
            return new List<MembershipEntry> { e };
        }

        /// <summary>
        /// The membership list, cached. Returns false + error on NOT_SIGNED_IN /
        /// ERR_CAPABILITY_UNAVAILABLE.
        /// </summary>
        internal static bool TryGet(out List<MembershipEntry> list, out string error)
        {
            list = null;
            error = "";
            // A Coworking task holds exactly its own scope: the memberships of the user's
            // global session never decide for a task.
            TaskChannel tch = TaskChannels.Current;
            // With a task channel on this thread, the synthetic list is returned before the user
            // id is read or the cache is consulted, and the cache stays untouched.
            if (tch != null)
            {
                list = TaskList(tch);
                return true;
            }
            string uid = "";
            try
            {
                // A failing lookup leaves uid empty. The cache is then compared against the empty
                // id, so a list stored under a real id is not reused.
                uid = AgentControlBridge.GetUserId() ?? "";
            }
            catch
            {
            }
            lock (_lk)
            {
                // Fresh hit: same uid and younger than FRESH_SECONDS. A list stored 45 s ago for
                // the same uid is returned. At 60 s, or for a changed uid, the code goes on to
                // fetch.
                if (_list != null && _forUid == uid && (DateTime.UtcNow - _atUtc).TotalSeconds < FRESH_SECONDS)
                {
                    list = _list;
                    return true;
                }
            }
            string raw = null;
            int status = 0;
            // The test override stands in for the network: a non-null body counts as HTTP 200,
            // null counts as a transport failure, and no bearer is required.
            Func<string> ov = FetchOverrideForTest;
            if (ov != null)
            {
                raw = ov();
                status = raw == null ? 0 : 200;
            }
            else
            {
                string bearer = AgentControlBridge.GetBearer();
                // Without a bearer the call fails at once, without looking at even a stale cached
                // list.
                if (string.IsNullOrEmpty(bearer))
                {
                    error = "NOT_SIGNED_IN";
                    return false;
                }
                try
                {
                    // Exceptions are swallowed, so a transport failure or a null response leaves
                    // status 0 and is handled like any other failed fetch below.
                    ApiResponse r = RemoteApi.GetJson("/iam/projects.php", bearer, 8000);
                    if (r != null)
                    {
                        raw = r.RawBody;
                        status = r.HttpStatus;
                    }
                }
                catch
                {
                }
                // Only 401 is reported as NOT_SIGNED_IN, and it skips the stale fallback. Every
                // other status, including 0, reaches the stale path.
                if (status == 401)
                {
                    error = "NOT_SIGNED_IN";
                    return false;
                }
            }
            // Success needs status 200 and the compact text "ok":true somewhere in the body (a
            // plain substring search). A body that passes this check but that Parse rejects also
            // falls through to the stale path.
            if (status == 200 && raw != null && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                List<MembershipEntry> parsed = Parse(raw);
                if (parsed != null)
                {
                    // The new list replaces the cache and restarts both age windows for this uid.
                    lock (_lk)
                    {
                        _list = parsed;
                        _atUtc = DateTime.UtcNow;
                        _forUid = uid;
                    }
                    list = parsed;
                    return true;
                }
            }
            lock (_lk)
            {
                // Stale fallback after a failed fetch: a list for the same uid up to 900 seconds
                // old is still returned. An older list, or one stored for another user, leads to
                // ERR_CAPABILITY_UNAVAILABLE.
                if (_list != null && _forUid == uid && (DateTime.UtcNow - _atUtc).TotalSeconds < STALE_OK_SECONDS)
                {
                    list = _list;
                    return true;
                }
            }
            error = "ERR_CAPABILITY_UNAVAILABLE";
            return false;
        }

        /// <summary>Cache-only lookup by Ref or canonical name (pickers/diagnostics).</summary>
        internal static MembershipEntry FindCached(string nameOrRef)
        {
            // Never fetches. It searches whatever list is cached, without checking its age or uid,
            // and returns null when nothing is cached. A task channel on this thread still takes
            // precedence.
            TaskChannel tch = TaskChannels.Current;
            if (tch != null)
            {
                return Find(TaskList(tch), nameOrRef);
            }
            List<MembershipEntry> l;
            lock (_lk)
            {
                // Only the reference is read under the lock. Stores assign a new list rather than
                // editing the old one, so the search runs on a consistent list.
                l = _list;
            }
            return Find(l, nameOrRef);
        }

        internal static MembershipEntry Find(List<MembershipEntry> list, string nameOrRef)
        {
            // Per entry, SiteName or Name is compared ignoring case, and ProjectId is compared
            // exactly. The first entry in list order wins, and the input is trimmed first, so "
            // Example.org " matches SiteName "example.org".
            if (list == null || string.IsNullOrEmpty(nameOrRef))
            {
                return null;
            }
            string n = nameOrRef.Trim();
            foreach (MembershipEntry e in list)
            {
                if (string.Equals(e.SiteName, n, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(e.ProjectId, n, StringComparison.Ordinal))
                {
                    return e;
                }
            }
            return null;
        }

        /// <summary>
        /// Deterministic "Did you mean". Rules: www-normalized Ref equality,
        /// then suffix/substring match, then unique designation match, then bounded
        /// Levenshtein (&lt;=2) only when unique. Otherwise "".
        /// </summary>
        internal static string Suggest(List<MembershipEntry> list, string name)
        {
            if (list == null || string.IsNullOrEmpty(name))
            {
                return "";
            }
            string q = name.Trim();
            foreach (MembershipEntry e in list)
            {
                string r = e.Ref;
                if (r.Equals("www." + q, StringComparison.OrdinalIgnoreCase)
                    || q.Equals("www." + r, StringComparison.OrdinalIgnoreCase))
                {
                    return r;
                }
            }
            // Step 2 returns the first non-empty Ref that ends with "." plus the query or contains
            // the query anywhere, ignoring case. For example, query shop matches Ref
            // shop.example.com.
            foreach (MembershipEntry e in list)
            {
                string r = e.Ref;
                if (r.Length == 0)
                {
                    continue;
                }
                if (r.EndsWith("." + q, StringComparison.OrdinalIgnoreCase)
                    || r.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return r;
                }
            }
            string qb = DomainBase(q);
            if (qb.Length >= 3)
            {
                string found = null;
                int hits = 0;
                foreach (MembershipEntry e in list)
                {
                    if (e.Ref.Length > 0 && DomainBase(e.Ref) == qb)
                    {
                        found = e.Ref;
                        hits++;
                    }
                }
                if (hits == 1)
                {
                    return found;
                }
            }
            // Step 4 applies only to queries of 6 or more characters and looks for a Ref within
            // edit distance 2, ignoring case. bestD starts at 3 so farther refs never win, and
            // ties counts refs at the best distance, so two equally close refs give no suggestion.
            if (q.Length >= 6)
            {
                string best = null;
                int bestD = 3;
                int ties = 0;
                foreach (MembershipEntry e in list)
                {
                    if (e.Ref.Length == 0)
                    {
                        continue;
                    }
                    // With max 2, Dist returns 3 for anything farther. For example, exampel.com
                    // against example.com gives 2, from two substitutions.
                    int d = Dist(q.ToLowerInvariant(), e.Ref.ToLowerInvariant(), 2);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = e.Ref;
                        ties = 1;
                    }
                    else if (d == bestD)
                    {
                        ties++;
                    }
                }
                if (best != null && bestD <= 2 && ties == 1)
                {
                    return best;
                }
            }
            return "";
        }

        /// <summary>Strip one www. prefix and the last dot-separated extension.</summary>
        internal static string DomainBase(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.StartsWith("www.", StringComparison.Ordinal))
            {
                s = s.Substring(4);
            }
            int dot = s.LastIndexOf('.');
            if (dot <= 0)
            {
                return s;
            }
            return s.Substring(0, dot);
        }

        /// <summary>
        /// Levenshtein with early exit: returns max+1 as soon as row min exceeds max.
        /// </summary>
        internal static int Dist(string a, string b, int max)
        {
            // The length gap alone is a lower bound on the distance, so a gap above max answers
            // max+1 without building any rows.
            if (Math.Abs(a.Length - b.Length) > max)
            {
                return max + 1;
            }
            // Two rolling rows replace the full edit-distance matrix. prev starts as the cost of
            // building each prefix of b from an empty a.
            int[] prev = new int[b.Length + 1];
            int[] cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++)
            {
                prev[j] = j;
            }
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                int rowMin = cur[0];
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // The minimum of deletion, insertion, and substitution-or-match cost.
                    int v = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                    cur[j] = v;
                    if (v < rowMin)
                    {
                        rowMin = v;
                    }
                }
                // Every cell of this row already exceeds max, and later rows only build on these
                // cells, so the final distance must exceed max as well.
                if (rowMin > max)
                {
                    return max + 1;
                }
                // Swaps the rows so prev holds the row just finished. After the loop, prev is the
                // last row.
                int[] tmp = prev; prev = cur; cur = tmp;
            }
            // Clamped so callers see any distance above max as exactly max+1; with max 2, the
            // result is at most 3.
            return Math.Min(prev[b.Length], max + 1);
        }

        /// <summary>Test seam: drops the cached list.</summary>
        internal static void Invalidate()
        {
            // _forUid is kept. With _list null, the next TryGet fetches whatever the uid is.
            lock (_lk)
            {
                _list = null;
                _atUtc = DateTime.MinValue;
            }
        }

        /// <summary>Test seam: full reset back to the production default.</summary>
        internal static void ResetForTest()
        {
            Invalidate();
            FetchOverrideForTest = null;
            FetchInboxOverrideForTest = null;
            lock (_lk)
            {
                _forUid = "";
            }
        }

        /// <summary>
        /// Parses a projects.php success body (envelope tolerant). Null on malformed
        /// JSON or a missing projects array.
        /// </summary>
        internal static List<MembershipEntry> Parse(string raw)
        {
            // The body must be a JSON object. projects is looked for under data first, then at the
            // top level, and it must be an array. Otherwise the result is null, meaning malformed,
            // which is distinct from an empty list.
            Dictionary<string, OtaJson.Val> root = OtaJson.ParseObject((raw ?? "").Trim());
            if (root == null)
            {
                return null;
            }
            // When data cannot be parsed or holds no projects array, the lookup moves to the top
            // level of the body.
            Dictionary<string, OtaJson.Val> d = OtaJson.ParseObject(OtaJson.Obj(root, "data"));
            OtaJson.Val arr = null;
            if (d == null || !d.TryGetValue("projects", out arr) || arr == null || arr.Kind != 'a')
            {
                if (!root.TryGetValue("projects", out arr) || arr == null || arr.Kind != 'a')
                {
                    return null;
                }
            }
            List<MembershipEntry> list = new List<MembershipEntry>();
            // Degraded syndication: an entry may carry syndication_not_counted=true, and
            // with the top-level syndication_partial=true set, an entry that LACKS the
            // syndication member is told "not counted" instead of "unavailable". An
            // entry WITH a syndication member stands exactly on its own fields.
            bool listPartial = false;
            OtaJson.Val pf = null;
            // The flag is read from data when that member exists there, otherwise from the top
            // level. It counts only as a JSON boolean true.
            if ((d != null && d.TryGetValue("syndication_partial", out pf))
                || root.TryGetValue("syndication_partial", out pf))
            {
                listPartial = pf != null && pf.Kind == 'b' && pf.Text == "true";
            }
            // Each array element is split out as raw object text. Elements that fail to parse are
            // skipped rather than failing the whole list.
            foreach (string obj in TopLevelObjects(arr.Text))
            {
                Dictionary<string, OtaJson.Val> e = OtaJson.ParseObject(obj);
                if (e == null)
                {
                    continue;
                }
                MembershipEntry m = new MembershipEntry
                {
                    ProjectId = OtaJson.Str(e, "project_id") ?? "",
                    Name = OtaJson.Str(e, "name") ?? "",
                    SiteName = OtaJson.Str(e, "site_name") ?? "",
                    Kind = OtaJson.Str(e, "kind") ?? "",
                    Authority = OtaJson.Str(e, "authority") ?? "",
                    Role = OtaJson.Str(e, "role") ?? ""
                };
                OtaJson.Val cv;
                // Caps come from a regex over the raw array text: every quoted run of lowercase
                // letters, underscores and dots. So syndication.read is kept, while a value with
                // capitals or digits is not.
                if (e.TryGetValue("caps", out cv) && cv != null && cv.Kind == 'a')
                {
                    foreach (System.Text.RegularExpressions.Match am in System.Text.RegularExpressions.Regex.Matches(
                        cv.Text, "\"([a-z_.]+)\""))
                    {
                        m.Caps.Add(am.Groups[1].Value);
                    }
                }
                ParseSyndication(e, m);
                OtaJson.Val nc;
                bool notCounted = e.TryGetValue("syndication_not_counted", out nc)
                    && nc != null && nc.Kind == 'b' && nc.Text == "true";
                // An entry is marked not_counted only when ParseSyndication set no state. Either
                // the entry says syndication_not_counted, or the list is partial, the entry has no
                // syndication member, and it holds the syndication.read cap.
                if (m.SynState == "" && (notCounted
                    || (listPartial && !e.ContainsKey("syndication") && m.Caps.Contains("syndication.read"))))
                {
                    // Either the entry carries the line marker, or the top-level flag
                    // stands with no syndication member at all.
                    m.SynState = "not_counted";
                }
                // Entries with neither a Ref nor a project id are dropped, so the list can come
                // back empty.
                if (m.Ref != "" || m.ProjectId != "")
                {
                    list.Add(m);
                }
            }
            return list;
        }

        /// <summary>
        /// Parses ONE syndication detail object: absent member stays absent, null →
        /// "unavailable", a valid object → "ok", anything unparseable → "" = no claim.
        /// </summary>
        internal static void ParseSyndication(Dictionary<string, OtaJson.Val> d, MembershipEntry e)
        {
            if (d == null || e == null)
            {
                return;
            }
            OtaJson.Val sv;
            // With no syndication member, SynState stays unset, which leaves Parse free to mark
            // the entry not_counted.
            if (!d.TryGetValue("syndication", out sv) || sv == null)
            {
                return;
            }
            // Kind 'z' is treated as JSON null: the member is present but carries no figures,
            // reported as unavailable.
            if (sv.Kind == 'z')
            {
                e.SynState = "unavailable";
                return;
            }
            if (sv.Kind != 'o')
            {
                return;
            }
            Dictionary<string, OtaJson.Val> s = OtaJson.ParseObject(sv.Text);
            long? nr = OtaJson.Int(s, "needs_reply");
            long? un = OtaJson.Int(s, "unread");
            // Both counts must be present and at most 100000. Otherwise the entry makes no inbox
            // claim at all, and none of the lists below are read.
            if (s == null || !nr.HasValue || !un.HasValue || nr.Value > 100000L || un.Value > 100000L)
            {
                return;
            }
            // The upper bound checked above keeps these casts to int exact.
            e.SynNeedsReply = (int)nr.Value;
            e.SynUnread = (int)un.Value;
            e.SynState = "ok";
            OtaJson.Val wv;
            if (s.TryGetValue("waiting", out wv) && wv != null && wv.Kind == 'a')
            {
                foreach (string obj in TopLevelObjects(wv.Text))
                {
                    // At most 5 waiting items are kept. Each is stored as id, code and title, cut
                    // to 20, 8 and 160 characters.
                    if (e.SynWaiting.Count >= 5)
                    {
                        break;
                    }
                    Dictionary<string, OtaJson.Val> w = OtaJson.ParseObject(obj);
                    if (w != null)
                    {
                        // every server-visible byte made inert (user-editable text)
                        e.SynWaiting.Add(new string[]
                        {
                            SynLine(OtaJson.Str(w, "id"), 20),
                            SynLine(OtaJson.Str(w, "code"), 8),
                            SynLine(OtaJson.Str(w, "title"), 160)
                        });
                    }
                }
            }
            // Unread topics keep up to 30 code/title pairs. waiting_on_others_with_news keeps up
            // to 5 through the shorter overload.
            ParseCodeTitles(s, "unread_topics", e.SynUnreadTopics, 30);
            ParseCodeTitles(s, "waiting_on_others_with_news", e.SynWaitingOnOthersNews);
            long? um = OtaJson.Int(s, "unread_more");
            // unread_more is taken only when it lies in 1..100000. Zero, negative or missing
            // values leave the field at its default.
            if (um.HasValue && um.Value > 0L && um.Value <= 100000L)
            {
                e.SynUnreadMore = (int)um.Value;
            }
            OtaJson.Val oav;
            if (s.TryGetValue("own_agents_only", out oav) && oav != null && oav.Kind == 'o')
            {
                Dictionary<string, OtaJson.Val> oa = OtaJson.ParseObject(oav.Text);
                long? oc = OtaJson.Int(oa, "count");
                // own_agents_only counts only when its count lies in 1..100000. Of its topics,
                // only the codes are kept, at most 5.
                if (oc.HasValue && oc.Value > 0L && oc.Value <= 100000L)
                {
                    e.SynOwnAgentsOnly = (int)oc.Value;
                    List<string[]> oaTop = new List<string[]>();
                    ParseCodeTitles(oa, "topics", oaTop);
                    foreach (string[] oaT in oaTop)
                    {
                        e.SynOwnAgentsCodes.Add(oaT[0]);
                    }
                }
            }
        }
        /// <summary>
        /// Overload with the default cap of 5 items.
        /// </summary>
        private static void ParseCodeTitles(
            Dictionary<string, OtaJson.Val> sd, string key, List<string[]> into)
        {
            ParseCodeTitles(sd, key, into, 5);
        }

        private static void ParseCodeTitles(
            Dictionary<string, OtaJson.Val> sd, string key, List<string[]> into, int max)
        {
            OtaJson.Val av;
            if (sd == null || into == null || !sd.TryGetValue(key, out av)
                || av == null || av.Kind != 'a')
            {
                return;
            }
            // Items are taken in array order until into holds max entries; entries already in into
            // count toward the cap. Items whose cleaned code is empty are skipped.
            foreach (string obj in TopLevelObjects(av.Text))
            {
                if (into.Count >= max)
                {
                    break;
                }
                Dictionary<string, OtaJson.Val> t = OtaJson.ParseObject(obj);
                if (t != null)
                {
                    string c = SynLine(OtaJson.Str(t, "code"), 8);
                    if (c != "")
                    {
                        into.Add(new string[] { c, SynLine(OtaJson.Str(t, "title"), 160) });
                    }
                }
            }
        }

        /// <summary>
        /// One syndication scalar made safe for the report and for the agent context
        /// (user-editable text): control chars → space, bounded, trimmed.
        /// </summary>
        private static string SynLine(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in s)
            {
                // Every control character, including newlines and tabs, becomes a space before
                // trimming, so the value always fits on one line.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            string t = sb.ToString().Trim();
            // Over max, the result keeps max-1 characters plus an ellipsis, giving a length of
            // exactly max. A 10-character code with max 8 becomes its first 7 characters followed
            // by "…".
            return t.Length <= max ? t : t.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// The list fetch with the inbox folded in (?syndication=1). inboxOk false →
        /// the caller reports a list WITHOUT inbox figures (never a fabricated zero,
        /// never a lost list). An inbox-bearing result also REFRESHES the cache.
        /// </summary>
        internal static bool TryGetWithInbox(out List<MembershipEntry> list, out string error, out bool inboxOk)
        {
            list = null;
            error = "";
            inboxOk = false;
            // Coworking task scope: a task holds exactly its one project with its
            // own frozen caps — no syndication fold, no vendor round trip.
            TaskChannel tch = TaskChannels.Current;
            // Same task-channel short cut as TryGet, so inboxOk stays false for a task.
            if (tch != null)
            {
                list = TaskList(tch);
                return true;
            }
            string uid = "";
            try
            {
                uid = AgentControlBridge.GetUserId() ?? "";
            }
            catch
            {
            }
            string raw = null;
            int status = 0;
            // The inbox test override wins. When only FetchOverrideForTest is set, the network is
            // skipped, status stays 0, and the call drops to TryGet, which then uses that
            // override.
            Func<string> ov = FetchInboxOverrideForTest;
            if (ov != null)
            {
                raw = ov();
                status = raw == null ? 0 : 200;
            }
            else if (FetchOverrideForTest == null)
            {
                string bearer = AgentControlBridge.GetBearer();
                if (string.IsNullOrEmpty(bearer))
                {
                    error = "NOT_SIGNED_IN";
                    return false;
                }
                try
                {
                    // 15 s: leaves room for the vendor's syndication fold
                    ApiResponse r = RemoteApi.GetJson("/iam/projects.php?syndication=1", bearer, 15000);
                    if (r != null)
                    {
                        raw = r.RawBody;
                        status = r.HttpStatus;
                    }
                }
                catch
                {
                }
                if (status == 401)
                {
                    error = "NOT_SIGNED_IN";
                    return false;
                }
            }
            // A successful inbox fetch stores its list, inbox fields included, in the same cache
            // TryGet serves. Later plain reads within the age windows therefore return entries
            // carrying those fields.
            if (status == 200 && raw != null && raw.IndexOf("\"ok\":true", StringComparison.Ordinal) >= 0)
            {
                List<MembershipEntry> parsed = Parse(raw);
                if (parsed != null)
                {
                    lock (_lk)
                    {
                        _list = parsed;
                        _atUtc = DateTime.UtcNow;
                        _forUid = uid;
                    }
                    list = parsed;
                    inboxOk = true;
                    return true;
                }
            }
            // inbox data unavailable: keep the control plane whole — plain list, no inbox
            return TryGet(out list, out error);
        }

        /// <summary>
        /// Raw memberships body for ?coworking=1 when a vendor-owned session exists.
        /// Null when there is no session or the vendor is unreachable. status carries
        /// the HTTP status (401 distinct from transport failure).
        /// </summary>
        internal static string TryGetCoworking(out int status)
        {
            status = 0;
            // Nothing here is cached or parsed. The raw body comes back for any HTTP status, and
            // status stays 0 for a task channel, a missing bearer or a transport failure.
            if (TaskChannels.Current != null)
            {
                return null; // scope comes from the bundle in hand, not the user's list
            }
            string bearer = AgentControlBridge.GetBearer();
            if (string.IsNullOrEmpty(bearer))
            {
                return null;
            }
            string raw = null;
            try
            {
                ApiResponse r = RemoteApi.GetJson("/iam/projects.php?coworking=1", bearer, 20000);
                if (r != null)
                {
                    raw = r.RawBody;
                    status = r.HttpStatus;
                }
            }
            catch
            {
            }
            return raw;
        }

        /// <summary>
        /// Copy of the list with identity fields only (no inbox figures).
        /// </summary>
        internal static List<MembershipEntry> WithoutInbox(List<MembershipEntry> l)
        {
            // Null input gives an empty list, and null entries are skipped. Only identity fields
            // and Caps are carried over, so inbox fields keep the MembershipEntry defaults.
            List<MembershipEntry> o = new List<MembershipEntry>();
            if (l != null)
            {
                foreach (MembershipEntry e in l)
                {
                    if (e == null)
                    {
                        continue;
                    }
                    o.Add(new MembershipEntry
                    {
                        ProjectId = e.ProjectId, Name = e.Name, SiteName = e.SiteName,
                        Kind = e.Kind, Authority = e.Authority, Role = e.Role, Caps = e.Caps
                    });
                }
            }
            return o;
        }

        /// <summary>
        /// Splits the immediate objects of a JSON array.
        /// </summary>
        internal static List<string> TopLevelObjects(string arrayText)
        {
            List<string> outp = new List<string>();
            if (string.IsNullOrEmpty(arrayText))
            {
                return outp;
            }
            // Expects the array text including its own brackets: the opening [ raises depth to 1,
            // and an object opening at depth 1 is an element. For example, [{"a":1},{"b":[{}]}]
            // yields {"a":1} and {"b":[{}]}, because the inner {} opens at depth 3 and is not
            // split out.
            int depth = 0;
            int start = -1;
            bool inStr = false;
            bool esc = false;
            for (int i = 0; i < arrayText.Length; i++)
            {
                char c = arrayText[i];
                // Inside a string, only an unescaped quote ends it, so braces and brackets inside
                // keys or values never change depth.
                if (inStr)
                {
                    if (esc) { esc = false; }
                    else if (c == '\\') { esc = true; }
                    else if (c == '"') { inStr = false; }
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                // Brackets and braces share one depth counter, so arrays nested inside an element
                // are tracked too. Scalars and strings at depth 1 are ignored.
                if (c == '{' || c == '[')
                {
                    if (c == '{' && depth == 1)
                    {
                        start = i;
                    }
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    depth--;
                    if (c == '}' && depth == 1 && start >= 0)
                    {
                        outp.Add(arrayText.Substring(start, i - start + 1));
                        start = -1;
                    }
                }
            }
            return outp;
        }
    }
}
