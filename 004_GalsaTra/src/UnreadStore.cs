/*
 * Unread counts per project, as the project overview (/coord/overview.php) reports them per
 * section (ProjectOverviewStore keeps those). UnreadTotals keeps, per account, each project's badge
 * total from the latest overview and answers the row badge and the list of known projects.
 * UnreadStore names the sections read, writes a count as a badge, takes a project's total again
 * when a live notice touches it, and drops the cached counts. Both are cleared on an account
 * switch, so one account's counts are never shown to another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra
{
    internal static class UnreadStore
    {
        /// <summary>The unread_sections keys read from the overview, in tab order.</summary>
        internal static readonly string[] Sections = new string[] { "planning", "environment", "syndication", "activity" };

        /// <summary>"" for no unread; the count, with "+" when the server capped it; "99+" past 99.</summary>
        internal static string BadgeText(int count, bool capped)
        {
            if (count <= 0) return "";
            if (count > 99) return "99+";
            return count.ToString(CultureInfo.InvariantCulture) + (capped ? "+" : "");
        }

        /// <summary>
        /// A live notice touched the site: its row total is taken again from the site's fresh
        /// overview entry (which visits and live marks rewrite between overview rounds).
        /// </summary>
        internal static void RefreshLive(string site)
        {
            if (string.IsNullOrEmpty(site)) return;
            var info = ProjectOverviewStore.Get(site, DateTime.UtcNow);
            if (info != null) UnreadTotals.NoteSite(site, info);
        }

        /// <summary>Drops the per-section counts the tabs read (the cached overview).</summary>
        internal static void Clear()
        {
            ProjectOverviewStore.Clear();
        }
    }

    internal static class UnreadTotals
    {
        private sealed class Total { public int Count; public bool Capped; }

        private static readonly object _lk = new object();
        private static string _account = "";
        private static readonly Dictionary<string, Total> _bySite = new Dictionary<string, Total>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Replaces the totals with the overview's: per site, the sum of its section badges
        /// (capped when any section was). A different account starts from empty.
        /// </summary>
        internal static void NoteOverview(string account, Dictionary<string, ProjectOverviewStore.Info> parsed)
        {
            if (parsed == null) return;
            lock (_lk)
            {
                _account = account ?? "";
                _bySite.Clear();
                foreach (var kv in parsed)
                {
                    var i = kv.Value;
                    if (string.IsNullOrEmpty(kv.Key) || i == null || i.Badges == null) continue;
                    _bySite[kv.Key] = Sum(i);
                }
            }
        }

        /// <summary>Replaces one site's total from its overview entry (a live notice between overviews).</summary>
        internal static void NoteSite(string site, ProjectOverviewStore.Info i)
        {
            if (string.IsNullOrEmpty(site) || i == null || i.Badges == null) return;
            lock (_lk) { _bySite[site] = Sum(i); }
        }

        private static Total Sum(ProjectOverviewStore.Info i)
        {
            long sum = 0;
            foreach (var b in i.Badges.Values) if (b > 0) sum += b;
            return new Total { Count = (int)Math.Min(100000, sum), Capped = i.BadgesCapped };
        }

        /// <summary>The site's unread total (0 when unknown); capped tells that the server cut a count.</summary>
        internal static int OfProject(string site, out bool capped)
        {
            capped = false;
            if (string.IsNullOrEmpty(site)) return 0;
            lock (_lk)
            {
                Total t;
                if (!_bySite.TryGetValue(site, out t)) return 0;
                capped = t.Capped;
                return t.Count;
            }
        }

        /// <summary>
        /// The sites the latest overview listed for the account (null: whatever account noted
        /// last); another account's sites are never returned.
        /// </summary>
        internal static List<string> Sites(string account)
        {
            lock (_lk)
            {
                if (account != null && !string.Equals(account, _account, StringComparison.Ordinal)) return new List<string>();
                return new List<string>(_bySite.Keys);
            }
        }

        internal static void Clear()
        {
            lock (_lk) { _bySite.Clear(); _account = ""; }
        }
    }
}
