/*
 * Keeps the insights page state outside the view: InsightsModel numbers each read and adopts only
 * an answer for its current project that is newer than the last one applied. InsightsModels hands
 * out one model per signed-in account and is registered on the hub on first use, so rebuilt views
 * share it. InsightsMeasure measures text with the platform text engine and uses those widths to
 * ellipsize tokens and join parts into lines that fit a width.
 */
using System;
using System.Collections.Generic;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace
{
    // The resident page model of Project ▸ Insights. Its read state, selected view, data
    // and scroll live in an object that survives the view - the view is torn down and
    // rebuilt on each visit. Opening another project starts it over.
    internal sealed class InsightsModel
    {
        /// <summary>
        /// Set by Accept, cleared by Open, and edited directly by the view on retry and on a failed
        /// refresh.
        /// </summary>
        internal InsightsData Data { get; set; }
        internal int View { get; set; }
        internal double ScrollY { get; set; }
        /// <summary>
        /// How many read numbers have been handed out so far.
        /// </summary>
        internal int Reads { get { return _reads; } }
        internal void Open(string site)
        {
            site = site ?? "";
            // Reopening the same project (compared case-insensitively) keeps data, tab and scroll.
            if (string.Equals(site, Site, System.StringComparison.OrdinalIgnoreCase))
                return;
            Site = site;
            Data = null;
            // View is not reset, so the chosen tab carries over to another project.
            ScrollY = 0;
            // Every read begun before the switch has a number no higher than _reads. If read 7 was
            // for the old project, _applied becomes 7, its late answer is refused, and the next
            // BeginRead returns 8.
            _applied = _reads;
        }

        internal int BeginRead()
        {
            // Numbers only rise for the model's lifetime, so they order answers regardless of
            // arrival.
            return ++_reads;
        }

        // TRUE and ADOPTS the answer only when it is THIS project and NEWER than whatever
        // was already applied.
        internal bool Accept(string site, int n, InsightsData r)
        {
            // Equal numbers are refused as well, so one read can never be applied twice.
            if (r == null || !string.Equals(site ?? "", Site, System.StringComparison.OrdinalIgnoreCase) || n <= _applied)
                return false;
            _applied = n;
            Data = r;
            return true;
        }

        internal string Site { get; private set; } = "";
        private int _reads;
        private int _applied;
    }

    // The resident insights model, one per account.
    internal sealed class InsightsModels
    {
        /// <summary>
        /// May be null; every account then reads as empty, giving a single model.
        /// </summary>
        private readonly System.Func<string> _user;
        private InsightsModel _m;
        private string _for = "";

        internal InsightsModels(System.Func<string> user)
        {
            _user = user;
        }

        // The model for the current account. An account change replaces it - the previous
        // account's numbers never survive a sign-in change.
        internal InsightsModel Model
        {
            get
            {
                string u;
                // A throwing user lookup counts as the empty account.
                try { u = _user != null ? _user() ?? "" : ""; }
                catch { u = ""; }
                // Account ids are compared exactly; any change, including to or from empty,
                // replaces the model.
                if (_m == null || !string.Equals(u, _for, StringComparison.Ordinal))
                {
                    _m = new InsightsModel();
                    _for = u;
                }
                return _m;
            }
        }

        // Whether a model is resident at all.
        internal bool Created { get { return _m != null; } }

        // The models slot for a hub, created on first use. The real app reads the signed-in
        // account; sample mode (no account) runs one guest model.
        internal static InsightsModels Of(IServiceHub hub)
        {
            if (hub == null) return null;
            var m = hub.TryGet<InsightsModels>();
            if (m == null)
            {
                // Sample mode passes no lookup, so one guest model serves every view.
                m = new InsightsModels(hub.SampleMode ? null : delegate { return CoreBoot.UserId; });
                // Registered so later views given the same hub find this instance.
                hub.Register(m);
            }
            return m;
        }
    }

    // Text measurement with Avalonia's own text engine and one fixed font fallback.
    internal static class InsightsMeasure
    {
        private static readonly FontFamily Family = new FontFamily("Segoe UI, Helvetica Neue, $Default");

        internal static Typeface Face(FontWeight w)
        {
            return new Typeface(Family, FontStyle.Normal, w, FontStretch.Normal);
        }

        internal static FormattedText Text(string s, double size, FontWeight w, IBrush b)
        {
            // Null text becomes empty and a null brush becomes black; measurement does not depend
            // on the brush.
            return new FormattedText(s ?? "", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, Face(w), size, b ?? Brushes.Black);
        }

        internal static double Width(string s, double size, FontWeight w)
        {
            // Trailing spaces count, so a part ending in a space is measured at its full width.
            return Text(s, size, w, null).WidthIncludingTrailingWhitespace;
        }

        internal static double Height(string s, double size, FontWeight w)
        {
            return Text(s, size, w, null).Height;
        }

        // The offset of the first baseline inside one laid-out line.
        internal static double Baseline(double size, FontWeight w)
        {
            // "Ag" has both a tall letter and a descender, giving the baseline of a full line.
            return Text("Ag", size, w, null).Baseline;
        }

        // An unbreakable token must never widen its own column. Cut the token back to what
        // `width` holds, ending in an ellipsis, found by binary search over real widths.
        internal static string Ellipsize(string t, double size, FontWeight w, double width)
        {
            t = t ?? "";
            if (Width(t, size, w) <= width)
                return t;

            // keep is the longest cut known to fit (0 is the lone mark) and hi is an upper bound.
            // Rounding mid up guarantees progress: with length 10, mid is 5, and the loop
            // continues with keep 5 or hi 4.
            int keep = 0, hi = t.Length;
            while (keep < hi)
            {
                int mid = (keep + hi + 1) / 2;
                if (Width(Cut(t, mid), size, w) <= width)
                    keep = mid;
                else
                    hi = mid - 1;
            }
            // When no prefix fits, the lone mark is returned even if it is wider than width.
            return Cut(t, keep);
        }

        // `t` truncated at character `keep` as `<kept>…`, or the lone mark at zero.
        // `keep` counts the characters before the mark; trailing spaces are trimmed.
        private static string Cut(string t, int keep)
        {
            // A keep at or beyond the length returns the whole string without a mark.
            if (keep >= t.Length) return t;
            if (keep <= 0) return "…";
            // Cutting "abc def" at 4 keeps "abc ", which is trimmed to "abc…".
            return t.Substring(0, keep).TrimEnd() + "…";
        }

        // Joins the parts with " · " into lines no wider than `width`. Each part is appended
        // to the current line while the measured text still fits, and a part too wide for a
        // line of its own comes back ellipsized, never overflowing.
        internal static List<string> JoinLines(IList<string> parts, double size, FontWeight w, double width)
        {
            var lines = new List<string>();
            string cur = "";
            foreach (var part in parts)
            {
                // Null or empty parts are skipped, so they never add a stray separator.
                if (string.IsNullOrEmpty(part)) continue;

                // One part too wide for the whole line is truncated rather than allowed to
                // stretch past the width the lines are measured against.
                string p = part;
                if (Width(p, size, w) > width)
                    p = Ellipsize(p, size, w, width);

                if (cur.Length == 0)
                    cur = p;
                else if (Width(cur + " · " + p, size, w) <= width)
                    cur = cur + " · " + p;
                else
                {
                    lines.Add(cur);
                    cur = p;
                }
            }
            // At least one line is always returned; with no usable parts that line is empty.
            if (cur.Length > 0 || lines.Count == 0)
                lines.Add(cur);
            return lines;
        }

    }
}
