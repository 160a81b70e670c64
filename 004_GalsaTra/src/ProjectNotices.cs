/*
 * Turns the coordination feed's JSON into items, dropping rows that lack a known section, a site
 * name or a key. The items are then filtered by site, by the conversations rule and by per-site
 * category. Groups sorts the kept items newest first and buckets them by site, taking each group's
 * true count from the server's totals. GroupTitle, GroupText and ClickOf read a group to word and
 * route its balloon, and TargetOf maps a single item to an overview tab. BalloonQueue holds at
 * most three groups, one of them being the balloon on screen, and merges any overflow into one
 * summary group with an empty site. Callers enqueue new groups and call Next to advance Current.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaTra
{
    // Project balloons: the section wording, the click rule, the group shaping
    // (per project or one summary, never more than three rows), and the
    // balloon queue that coalesces instead of piling up.
    // Client never computes identity or recipients: the server puts a stable
    // per-moment key on every entry and this only remembers what the user has
    // been shown.
    internal static class ProjectNotices
    {
        // Project updates belong under the site screen's Conversations screen.
        // Existing balloons/keys still use the delivered "conversations" value.
        internal static string ConversationsLabel = "Conversations";

        internal const string Endpoint = "/coord/notifications.php";
        internal const int IntervalMs = 30000;
        // The server's hard cap on window_hours and since_days. Bigger asks are
        // clamped at the other end, so nothing else is needed.
        internal const int ServerCap = 1000000;
        // More than three project updates is a summary count, not a pile of
        // rows: the small balloon cannot hold more.
        internal const int MaxRows = 3;
        // At most this many groups are held at once; more coalesce into one
        // summary.
        internal const int MaxBalloons = 3;
        // Close enough to the system's own display time for these balloons.
        internal const int BalloonMs = 6000;
        // Section words: only what the feed names, never invented.
        internal const string Planning = "planning";
        internal const string Rules = "rules";
        internal const string Conversations = "conversations";
        internal const string Activity = "activity";
        internal const string Dot = " · ";

        internal static string StorePath { get { return Path.Combine(AppPaths.BaseDir, "project_notices.txt"); } }

        // Outcome is the shared transport vocabulary; an old server gets one
        // honest "notifications not supported" per session and nothing hides.
        internal static SyndicationNotices.Result Parse(ApiResponse r)
        {
            // Outcome is set only on the old-server path and after a body has been read through.
            // Every other early return hands back the Result exactly as it was constructed.
            var res = new SyndicationNotices.Result();
            if (r == null) return res;
            // Checked before the status test so an old server is recognised whatever its status
            // code.
            if (SyndicationNotices.IsOldServer(r)) { res.Outcome = SyndicationNotices.Outcome.OldServer; return res; }
            if (r.TransportError || r.HttpStatus < 200 || r.HttpStatus >= 300) return res;
            var root = MiniJson.ParseObject(r.RawBody ?? "");
            if (root == null) return res;
            object ok;
            // Only an explicit boolean false rejects the body; a missing or non-boolean ok passes.
            if (root.TryGetValue("ok", out ok) && ok is bool && !(bool)ok) return res;
            // A body with no data object is read as if the root itself held items, now_utc and
            // totals.
            var data = MiniJson.Obj(root, "data") ?? root;
            var items = MiniJson.Arr(data, "items");
            res.NowRaw = MiniJson.Str(data, "now_utc");
            var totals = MiniJson.Obj(data, "totals");
            if (items != null)
                foreach (var v in items)
                {
                    // Delivered counts every array entry, including those ParseItem rejects, so it
                    // can exceed Items.Count.
                    res.Delivered++;
                    var it = ParseItem(v as Dictionary<string, object>, totals);
                    if (it != null) res.Items.Add(it);
                }
            res.Outcome = SyndicationNotices.Outcome.Ok;
            return res;
        }

        // The four sections the feed may name. "environment" is Rules and
        // "syndication" is Conversations. Unknown values drop the row.
        internal static string NormSection(string s)
        {
            // Trims and lowercases before mapping, so " Syndication " becomes "conversations" and
            // "news" becomes "", which ParseItem rejects.
            var v = (s ?? "").Trim().ToLowerInvariant();
            if (v == "environment") v = Rules;
            if (v == "syndication") v = Conversations;
            return v == Planning || v == Rules || v == Conversations || v == Activity ? v : "";
        }

        internal static SyndicationNotices.Item ParseItem(Dictionary<string, object> o, Dictionary<string, object> totals)
        {
            if (o == null) return null;
            var section = NormSection(MiniJson.Str(o, "section"));
            var site = MiniJson.Str(o, "site_name").Trim();
            var key = MiniJson.Str(o, "key").Trim();
            // A missing key falls back to the id. A key still empty, or longer than 300 chars,
            // drops the row, as do an empty section or site.
            if (key.Length == 0) key = MiniJson.Str(o, "id").Trim();
            if (section.Length == 0 || site.Length == 0 || key.Length == 0 || key.Length > 300) return null;
            var it = new SyndicationNotices.Item
            {
                Site = site,
                Section = section,
                ServerKey = key,
                Kind = "",
                ActivityId = MiniJson.Str(o, "id").Trim(),
                ItemId = MiniJson.Str(o, "item_id").Trim(),
                Code = MiniJson.Str(o, "code").Trim(),
                Headline = SyndicationNotices.CleanSubject(MiniJson.Str(o, "title")),
                ByLabel = SyndicationNotices.CleanSubject(MiniJson.Str(o, "by")),
                ByType = MiniJson.Str(o, "by_type").Trim(),
                UtcRaw = MiniJson.Str(o, "utc").Trim()
            };
            it.Utc = WsJson.Utc(it.UtcRaw);
            // Conversations rows reuse item_id and the cleaned title as their question id and
            // subject.
            if (section == Conversations) { it.QuestionId = it.ItemId; it.Subject = it.Headline; }
            // Filter identity for rows outside the named sections.
            it.Category = MiniJson.Str(o, "category").Trim().ToLowerInvariant();
            // The project's true count from the server's totals, clamped; a
            // missing count reads as zero.
            if (totals != null) it.ProjectTotal = (int)Math.Max(0, Math.Min(100000L, MiniJson.Num(totals, site, 0)));
            return it;
        }

        // The balloon filter identity: project rows by delivered section, Teams
        // rows by the delivered category; anything else is Activity.
        internal const string CatCoworking = "coworking";
        internal const string CatPlanning = "planning";
        internal const string CatContext = "context";
        internal const string CatChats = "chats";
        internal const string CatActivity = "activity";

        internal static string CategoryOf(SyndicationNotices.Item it)
        {
            if (it == null) return CatActivity;
            // Non-project rows are always chats, whatever section or category they carry.
            if (!it.IsProject) return CatChats; // Teams rows
            switch (it.Section)
            {
                case Planning: return CatPlanning;
                case Rules: return CatContext;
                case Conversations: return CatChats;
            }
            // Only project rows outside the three named sections reach this point, so coworking is
            // a category split out of activity rows.
            if (string.Equals(it.Category, CatCoworking, StringComparison.OrdinalIgnoreCase)) return CatCoworking;
            return CatActivity;
        }

        // The conversations rule first, then the categories switched off.
        // Identity never lives in an opaque string.
        internal static List<SyndicationNotices.Item> FilterByCategory(
            IEnumerable<SyndicationNotices.Item> items, Func<string, string, bool> categoryOn,
            Func<string, bool> conversationsShown)
        {
            var keep = new List<SyndicationNotices.Item>();
            // Null is passed as the site rule, so here only the conversations rule runs before the
            // category check. A categoryOn that throws keeps the row.
            foreach (var it in Filter(items, null, conversationsShown))
            {
                bool on = true;
                try { on = categoryOn == null || categoryOn(it.Site, CategoryOf(it)); }
                catch { on = true; }
                if (on) keep.Add(it);
            }
            return keep;
        }

        // Off sites out, then conversations rows out when the global rule is
        // off. Null rules mean keep; a rule that throws keeps.
        internal static List<SyndicationNotices.Item> Filter(
            IEnumerable<SyndicationNotices.Item> items,
            Func<string, bool> notificationsOn, Func<string, bool> conversationsShown)
        {
            var keep = new List<SyndicationNotices.Item>();
            if (items == null) return keep;
            foreach (var it in items)
            {
                if (it == null) continue;
                bool site = true;
                try { site = notificationsOn == null || notificationsOn(it.Site); }
                catch { site = true; }
                if (!site) continue;
                // The conversations rule covers both non-project rows and project rows in the
                // conversations section; other project rows skip it.
                if ((!it.IsProject || it.Section == Conversations) && conversationsShown != null)
                {
                    bool conv = true;
                    try { conv = conversationsShown(it.Site); }
                    catch { conv = true; }
                    if (!conv) continue;
                }
                keep.Add(it);
            }
            return keep;
        }

        internal static bool AnyProject(IList<SyndicationNotices.Item> items)
        {
            if (items != null)
                foreach (var it in items) if (it != null && it.IsProject) return true;
            return false;
        }

        // Only the delivered section word names project rows; Teams rows keep
        // their own headline. Word only: the site is always its own line.
        internal static string SectionLabel(string s)
        {
            switch (s ?? "")
            {
                case Planning: return "Planning";
                case Rules: return "Rules";
                case Conversations: return ConversationsLabel;
            }
            return "Activity";
        }

        /// <summary>
        /// 1 reads "1 new update" and 4 reads "4 new updates"; 0 reads "0 new updates". Invariant
        /// culture keeps the digits unlocalised.
        /// </summary>
        internal static string Updates(int n) { return n == 1 ? "1 new update" : n.ToString(CultureInfo.InvariantCulture) + " new updates"; }

        // A project row's two deterministic lines: who and what. Nothing
        // invented: a headline the row genuinely lacks reads as a new update.
        internal static string DetailOf(SyndicationNotices.Item it)
        {
            if (it == null) return "";
            string what = (it.Headline ?? "").Length > 0 ? it.Headline
                : ((it.Code ?? "").Length > 0 ? it.Code : "A new update");
            // For example, ByLabel "Reviewer" with no headline and code "X1" gives "Reviewer: X1";
            // with no label, headline or code the text is just "A new update".
            return (it.ByLabel ?? "").Length > 0 ? it.ByLabel + ": " + what : what;
        }

        // One balloon per project with new rows, the section-specific project
        // rows kept distinct, Teams rows held together; the queue may merge
        // overflow into a summary.
        internal sealed class Group
        {
            public string Site = "";
            public readonly List<SyndicationNotices.Item> Items = new List<SyndicationNotices.Item>();
            // How many updates this balloon stands for. An empty Site is the
            // summary shape; the count never falls below what was fetched.
            public int Total;
            /// <summary>
            /// Matters only for summaries, where BalloonQueue sets it to at least 2.
            /// </summary>
            public int Projects = 1;
            /// <summary>
            /// A single fetched row whose server total is 5 still counts as grouped, so it gets the
            /// count title and the "and 4 more" tail.
            /// </summary>
            internal bool Grouped { get { return Total > 1 || Items.Count > 1; } }
            internal bool Summary { get { return Site.Length == 0; } }
            internal SyndicationNotices.Item Newest { get { return Items.Count > 0 ? Items[0] : null; } }
        }

        internal static List<Group> Groups(IList<SyndicationNotices.Item> items)
        {
            // Site keys ignore case: "Alpha" and "alpha" share one group, named by whichever
            // spelling comes first in newest-first order.
            var by = new Dictionary<string, Group>(StringComparer.OrdinalIgnoreCase);
            var order = new List<Group>();
            if (items == null) return order;
            // Each item is paired with its input index so that rows with equal Utc keep their
            // input order, because List.Sort is not stable.
            var sorted = new List<KeyValuePair<int, SyndicationNotices.Item>>();
            foreach (var it in items) if (it != null) sorted.Add(new KeyValuePair<int, SyndicationNotices.Item>(sorted.Count, it));
            sorted.Sort(delegate(KeyValuePair<int, SyndicationNotices.Item> a, KeyValuePair<int, SyndicationNotices.Item> b)
            {
                // b is compared to a, so the sort is descending. Items[0] is each group's newest
                // row, and groups are listed in the order of their newest row.
                int c = b.Value.Utc.CompareTo(a.Value.Utc);
                return c != 0 ? c : a.Key.CompareTo(b.Key);
            });
            var newest = new List<SyndicationNotices.Item>();
            foreach (var kv in sorted) newest.Add(kv.Value);
            foreach (var it in newest)
            {
                Group g;
                if (!by.TryGetValue(it.Site ?? "", out g)) { g = new Group { Site = it.Site ?? "" }; by[g.Site] = g; order.Add(g); }
                g.Items.Add(it);
            }
            foreach (var g in order)
            {
                // The project's own true count when it beats what was fetched.
                int total = g.Items.Count;
                // Two rows fetched for a site whose total is 7 give Total 7; rows with no total
                // (0) leave the fetched count in place.
                foreach (var it in g.Items) if (it.ProjectTotal > total) total = it.ProjectTotal;
                g.Total = total;
            }
            return order;
        }

        // The balloon header alone: project/count/project for a project group,
        // the count for a summary, the count for the Teams-only balloon (the
        // body repeats the section and site for each row).
        internal static string GroupTitle(Group g)
        {
            if (g == null) return "";
            // A summary with Total 9 over 3 projects reads "9 new updates in 3 projects".
            if (g.Summary) return Updates(g.Total) + " in " + g.Projects.ToString(CultureInfo.InvariantCulture) + " projects";
            if (!AnyProject(g.Items)) return SyndicationNotices.Title(g.Items);
            // A single project row reads "site · Planning"; the detail goes to the body.
            if (!g.Grouped) return g.Site + Dot + SectionLabel(g.Newest != null ? g.Newest.Section : "");
            return Updates(g.Total) + " in " + g.Site;
        }

        // The balloon body: two explicit lines per project row and an overflow
        // word only when there genuinely are more; the Teams row wording stays.
        internal static string GroupText(Group g)
        {
            if (g == null || g.Items.Count == 0) return "";
            if (!g.Summary && !AnyProject(g.Items)) return SyndicationNotices.BalloonText(g.Items);
            // A single row's body is its detail alone, cut to 250 chars.
            if (!g.Grouped) return Cut(DetailOf(g.Newest), 250);
            var sb = new StringBuilder();
            int n = 0;
            // Shows at most MaxRows rows. With Total 7 and three rows shown, the tail reads "and 4
            // more".
            for (int i = 0; i < g.Items.Count && i < MaxRows; i++)
            {
                if (i > 0) sb.Append('\n');
                var it = g.Items[i];
                // Summary rows carry the site prefix because a summary title names no site.
                sb.Append(RowWords(it, g.Summary));
                n++;
            }
            if (g.Total > n) sb.Append('\n').Append("and ").Append((g.Total - n).ToString(CultureInfo.InvariantCulture)).Append(" more");
            return Cut(sb.ToString(), 250);
        }

        private static string RowWords(SyndicationNotices.Item it, bool withSite)
        {
            if (!it.IsProject) return SyndicationNotices.Detail(it);
            return (withSite ? it.Site + Dot : "") + SectionLabel(it.Section) + Dot + DetailOf(it);
        }

        private static string Cut(string t, int max)
        {
            if (t == null || t.Length <= max) return t ?? "";
            // Never split a surrogate pair: the cut char is kept or dropped whole.
            int cut = max - 1;
            // With max 250, 249 chars are kept plus the ellipsis. If index 248 is a high
            // surrogate, the cut drops to 248 so its low half is not orphaned.
            if (cut > 0 && char.IsHighSurrogate(t[cut - 1])) cut--;
            return t.Substring(0, cut).TrimEnd() + "…";
        }

        // The window's state in one word.
        internal static string WindowWord(bool minimized, bool visible, bool active)
        {
            // Visibility is checked first: a hidden window reads "tray" even when it is also
            // minimized.
            if (!visible) return "tray";
            if (minimized) return "min";
            return active ? "front" : "back";
        }

        // What a click on a balloon group means at the next integration
        // point: a summary opens the project list, a Teams group the
        // thread, a project group focuses that project, a single project
        // update opens that project at its own section.
        internal enum Click { Item, Project, Projects, Thread }
        internal static Click ClickOf(Group g)
        {
            // A null group is treated like a summary and opens the project list.
            if (g == null || g.Summary) return Click.Projects;
            if (!AnyProject(g.Items)) return Click.Thread;
            if (!g.Grouped) return Click.Item;
            return Click.Project;
        }

        internal static OverviewBrief.Target TargetOf(SyndicationNotices.Item it)
        {
            // A null item goes to the overview tab with no id.
            if (it == null) return OverviewBrief.Target.Of("overview");
            switch (it.Section)
            {
                case Planning: return new OverviewBrief.Target { Tab = "planning", Id = it.ItemId ?? "" };
                // Rules rows open the "environment" tab, the feed's own word for that section,
                // while conversations rows keep their word as the tab name.
                case Rules: return new OverviewBrief.Target { Tab = "environment", Id = it.ItemId ?? "" };
                case Conversations: return new OverviewBrief.Target { Tab = Conversations, Id = it.ItemId ?? "" };
            }
            // Activity and any other section target the activity tab by the raw id rather than
            // item_id.
            return new OverviewBrief.Target { Tab = Activity, Id = it.ActivityId ?? "" };
        }

        // A bounded queue: new groups wait behind the current balloon, still
        // showing their own project. When more arrive than there is room for,
        // the overflow coalesces into one summary.
        internal sealed class BalloonQueue
        {
            private readonly Queue<Group> _q = new Queue<Group>();
            internal Group Current;
            internal int Pending { get { return _q.Count; } }

            internal void Enqueue(IList<Group> groups)
            {
                if (groups == null) return;
                var held = new List<Group>();
                // Groups already waiting are taken first so they keep their place ahead of new
                // arrivals; new groups with no items are dropped.
                foreach (var g in _q) held.Add(g);
                foreach (var g in groups) if (g != null && g.Items.Count > 0) held.Add(g);
                _q.Clear();
                // While one is showing it keeps its own slot.
                int room = Current == null ? MaxBalloons : Math.Max(1, MaxBalloons - 1);
                if (held.Count <= room) { foreach (var g in held) _q.Enqueue(g); return; }
                // Example: one balloon showing, 2 waiting and 2 new gives 4 held with room 2. The
                // first held group is kept and the other 3 merge into one summary, leaving 2 in
                // the queue.
                for (int i = 0; i < room - 1; i++) _q.Enqueue(held[i]);
                var merged = new Group { Site = "" };
                var sites = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = room - 1; i < held.Count; i++)
                {
                    // A summary already waiting has an empty Site, so its rows' own sites are
                    // counted instead.
                    if (held[i].Summary)
                    {
                        merged.Total += held[i].Total;
                        merged.Items.AddRange(held[i].Items);
                        foreach (var it in held[i].Items) sites.Add(it.Site ?? "");
                    }
                    else
                    {
                        merged.Total += held[i].Total;
                        merged.Items.AddRange(held[i].Items);
                        sites.Add(held[i].Site);
                    }
                }
                // At least 2, so the summary title always names two or more projects, even when
                // the merged groups share one site.
                merged.Projects = Math.Max(2, sites.Count);
                _q.Enqueue(merged);
            }

            internal Group Next()
            {
                // Next sets Current to null when the queue is empty, so the following Enqueue gets
                // the full room of 3.
                Current = _q.Count > 0 ? _q.Dequeue() : null;
                return Current;
            }

            /// <summary>
            /// Drops both the waiting groups and the showing one, so the next Enqueue starts with
            /// full room.
            /// </summary>
            internal void Clear() { _q.Clear(); Current = null; }
        }
    }
}
