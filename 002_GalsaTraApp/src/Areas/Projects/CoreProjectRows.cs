/*
 * Fills project list rows from per-site facts computed by CoreRowsBridge and sorts the site list
 * by recency. Fill copies the computed state into a ProjectItem and installs a callback that later
 * rebuilds the state line, falling back to the snapshot taken at fill time. Order sorts the list
 * in place.
 */
using System;
using System.Collections.Generic;
using CoreSeamBridge;

namespace GalsaTra.App.Areas.Projects
{
    // Builds the project list rows' state from the core's per-site facts.
    internal static class CoreProjectRows
    {
        internal static string Me()
        {
            return CoreRowsBridge.MeName(CoreBoot.Session);
        }

        // Fills one ProjectItem's state badge, state line, search text and error flag.
        internal static void Fill(ProjectItem it, string site, SC sc)
        {
            // The current UTC time is the reference for the computed row.
            Fill(it, site, sc, DateTime.UtcNow);
        }

        internal static void Fill(ProjectItem it, string site, SC sc, DateTime nowUtc)
        {
            if (it == null) return;
            var f = CoreRowsBridge.Row(site, sc, Me(), nowUtc);
            it.StateLabel = f.StateLabel ?? "";
            it.StateTip = f.StateTip ?? "";
            // Label and tip are copied into locals so the callback compares against the values
            // from this fill, not whatever the item holds later.
            string label = it.StateLabel, snapshot = it.StateTip;
            it.StateTipNow = () => StateTipAt(site, sc, label, snapshot, DateTime.UtcNow);
            it.SomeoneWorking = f.SomeoneWorking;
            // The search text joins the site name, the entry's Ho (empty when sc is null) and the
            // activity text with newlines.
            it.SearchText = site + "\n" + (sc != null ? (sc.Ho ?? "") : "") + "\n" + f.ActivityText;
            it.HasError = f.DerivedError;
            // A row not yet marked not-connected becomes so on a connection problem or paused writes.
            if (!it.NotConnected && (f.ConnectionProblem || f.WritesPaused))
            {
                string t, b;
                CoreRowsBridge.NotConnectedText(site, sc, false, nowUtc, out t, out b);
                // This method only ever sets NotConnected and never clears it, so a row already
                // marked keeps its earlier title and body.
                it.NotConnected = true;
                it.NotConnectedTitle = t;
                it.NotConnectedBody = b;
            }
        }

        // A freshly built state line while the badge label is unchanged; otherwise, or on
        // failure, the snapshot line.
        internal static string StateTipAt(string site, SC sc, string label, string snapshot, DateTime nowUtc)
        {
            try
            {
                string tip;
                // The comparison is ordinal, so a label that differs only in case counts as
                // changed and returns the snapshot.
                if (string.Equals(CoreRowsBridge.StateLabel(site ?? "", sc, nowUtc, out tip) ?? "",
                                  label ?? "", StringComparison.Ordinal))
                    return tip ?? "";
            }
            catch { }
            return snapshot ?? "";
        }

        // Most recent first, by the core's recency; ties fall back to the site name.
        internal static void Order(List<KeyValuePair<string, SC>> fl)
        {
            if (fl == null || fl.Count < 2) return;
            // Recency is fetched once per distinct site name (case-insensitive), so the comparer
            // does not call the core again for every comparison.
            var rec = new Dictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var kv in fl)
            {
                var s = kv.Key ?? "";
                if (!rec.ContainsKey(s)) rec[s] = CoreRowsBridge.Recency(s);
            }
            fl.Sort(delegate(KeyValuePair<string, SC> a, KeyValuePair<string, SC> b)
            {
                // b is compared against a so the sort is descending. For example, a site at 10:00
                // sorts before one at 09:00, and equal times fall back to name order, so "a" comes
                // before "B".
                var c = DateTime.Compare(rec[b.Key ?? ""], rec[a.Key ?? ""]);
                if (c != 0) return c;
                return string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase);
            });
        }
    }
}
