/*
 * Converts a workload census into a flat view model of titled blocks, each holding label, value
 * and tip lines plus an optional lead and an "and N more" note. From is the only builder. It
 * decides visibility and state ("hidden", "error" or "data"), fills the lead and stale texts, then
 * appends the coverage and unclassified blocks, either the five recipe blocks or a single no-work
 * block, and finally the per-computer block. Ranked, Top, Quality and Computers share one ordering
 * rule: absent values sink below measured ones, ties break by ordinal id, and only the first TopN
 * rows are kept. AllTexts walks the same fields in display order, so a test can compare the
 * rendered surface with every string the model produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalsaTra.App.Areas.Timeline;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// WorkloadStudy.v1 read from a project hub, in the words the Study must show: the exact grain
/// declared by the census, what is not on this computer, and never an estimate. No dependency on
/// the operating system so the interface tests link it.
/// </summary>
internal sealed class WorkloadStudyModel
{
    /// <summary>
    /// The titles of the study's blocks, in the order they appear.
    /// </summary>
    public static readonly string[] BlockTitles = { "Telemetry coverage", "Unclassified workloads",
        "Top CPU workloads", "Top RAM workloads", "Top machine-pressure workloads",
        "Most repeated workloads", "Data quality", "By computer" };

    public const string Title = "Workload study";
    public const string StaleText = "Updating — figures may be behind";
    public const string PeerLine = "Peer capacity overlap: available in the fleet view";
    public const string ErrorText = "The workload study could not be loaded.";
    public const string NoWorkText = "No work has been recorded for this project yet.";

    /// <summary>
    /// How many kinds of work each block lists.
    /// </summary>
    public const int TopN = 5;

    /// <summary>
    /// Shown on hover next to every confidence label.
    /// </summary>
    public const string ConfidenceTip = "High: at least 30 full measurements, from at least two computers. Medium: 10 to 29 full measurements, from"
        + " at least two computers. Low: fewer, from one computer only, or mostly partial.";

    /// <summary>
    /// State starts as "hidden" and Visible as false; only From changes them, and AllTexts relies
    /// on both to decide what it yields.
    /// </summary>
    public string State = "hidden";
    public string Lead = "";
    public string LeadTip = "";
    public string Stale = "";
    public string Error = "";
    public string Access = "";
    public readonly List<StudyBlock> Blocks = new();

    /// <summary>Nothing about the study is shown to anyone but its project owner.</summary>
    public bool Visible;

    /// <summary>The block with the given title, or null when there is none.</summary>
    public StudyBlock? Block(string title) =>
        Blocks.FirstOrDefault(b => b.Title == title);

    /// <summary>Every word a person can read: the surface is checked against exactly them.</summary>
    public IEnumerable<string> AllTexts()
    {
        // An invisible model yields nothing, not even Title, so a hidden study exposes no readable
        // text at all.
        if (!Visible) yield break;
        yield return Title;
        // Empty top-level fields are skipped so they add no blank entries; Access is not among the
        // fields yielded here.
        foreach (var f in new[] { Lead, LeadTip, Stale, Error })
            if (f.Length > 0) yield return f;
        foreach (var b in Blocks)
        {
            yield return b.Title;
            if (b.Lead.Length > 0) yield return b.Lead;
            if (b.More.Length > 0) yield return b.More;
            foreach (var l in b.Lines)
            {
                // Label and Value are always yielded, even when empty; only Tip, Lead and More are
                // filtered by length.
                yield return l.Label;
                yield return l.Value;
                if (l.Tip.Length > 0) yield return l.Tip;
            }
        }
        // PeerLine is yielded only in the data state and comes last, after every block.
        if (State == "data") yield return PeerLine;
    }

    /// <summary>The study of a project wherever the signed-in person is its owner.</summary>
    public static WorkloadStudyModel From(WorkloadCensus census, DateTime nowUtc, TimeZoneInfo zone)
    {
        var m = new WorkloadStudyModel();

        // A null, forbidden or not-offered census returns the untouched model: hidden, invisible
        // and with no blocks.
        if (census == null || census.Forbidden || census.NotOffered) return m;
        m.Visible = true;

        // A failed census is visible but carries only the title and error text, with no blocks. A
        // null error becomes empty, and AllTexts then skips it.
        if (!census.Ok) { m.State = "error"; m.Error = census.Error ?? ""; return m; }

        m.State = "data";
        m.Access = census.Access ?? "";
        // DateTime.MinValue marks an absent bound, and the lead is written only when both bounds
        // are present, so a half-open range is never shown.
        if (census.FromUtc != DateTime.MinValue && census.ToUtc != DateTime.MinValue)
            m.Lead = "Measured work from " + WorkloadText.Day(census.FromUtc, zone)
                     + " to " + WorkloadText.Day(census.ToUtc, zone) + ".";
        if (census.TaxonomyVersion.Length > 0)
            m.LeadTip = "Kinds of work as defined by taxonomy " + census.TaxonomyVersion + ".";

        if (census.IsStale)
        {
            // When may return an empty string, in which case the stale text stands alone without
            // the "last updated" suffix.
            var ago = WorkloadText.When(census.AggregatedUtc, nowUtc, zone);
            m.Stale = StaleText + (ago.Length > 0 ? " · last updated " + ago : "");
        }

        // Coverage and Unclassified are added even when there are no recipes, so they always
        // occupy the first two block positions.
        m.Blocks.Add(Coverage(census));
        m.Blocks.Add(Unclassified(census));

        var recipes = census.Recipes;
        // With no recipes, one block keyed "none" replaces the four ranked blocks and the
        // data-quality block, and BlockTitles[2] to [6] never appear.
        if (recipes.Count == 0)
        {
            m.Blocks.Add(new StudyBlock { Key = "none", Title = "Workloads", Lead = NoWorkText });
        }
        else
        {
            // The value formatters use the null-forgiving operator because Top calls them only
            // after sortKey returned a value for that recipe.
            m.Blocks.Add(Top("cpu", BlockTitles[2],
                "The kinds of work that used the most processor time, in core-seconds (one processor core fully busy for one second).",
                recipes, r => r.TotalCpuCoreSeconds,
                r => WorkloadText.CoreSeconds(r.TotalCpuCoreSeconds!.Value),
                CpuTip,
                "No run of this kind has processor measurements yet."));
            m.Blocks.Add(Top("ram", BlockTitles[3],
                "The kinds of work with the highest memory peak (95th percentile of the runs).",
                recipes, r => r.P95PeakRamMb,
                r => "p95 " + WorkloadText.Megabytes(r.P95PeakRamMb!.Value),
                RamTip,
                "No run of this kind has memory measurements yet."));
            // Pressure lines get an empty tip, which AllTexts skips, so only the lead explains the
            // 4 GB threshold.
            m.Blocks.Add(Top("pressure", BlockTitles[4],
                "The kinds of work that ran longest while the computer had less than 4 GB of memory free.",
                recipes, r => r.PressureSecondsRamBelow4Gb,
                r => WorkloadText.Seconds(r.PressureSecondsRamBelow4Gb!.Value) + " below 4 GB free",
                _ => "",
                "The free memory of the computer was not measured during these runs."));
            // The execution count is widened to a nullable double only for sorting, so an
            // unrecorded count stays null and sinks to the bottom, below a count of zero.
            m.Blocks.Add(Top("repeated", BlockTitles[5],
                "The kinds of work that ran most often.",
                recipes, r => r.ExecutionCount.HasValue ? r.ExecutionCount.Value : null,
                r => WorkloadText.Count(r.ExecutionCount!.Value) + (r.ExecutionCount.Value == 1 ? " run" : " runs"),
                RepeatTip,
                "Not recorded"));
            m.Blocks.Add(Quality(recipes));
        }
        // The per-computer block is added only when the census carries an installation list at
        // all. An empty list still adds the block, with an extra lead sentence.
        if (census.Installations != null)
            m.Blocks.Add(Computers(census.Installations));
        return m;
    }

    /// <summary>
    /// The kinds of work that leave a measurement absent sort below those that measured it, so
    /// what is left can never be told from a measured zero.
    /// </summary>
    internal static List<CensusRecipe> Ranked(IEnumerable<CensusRecipe> rs, Func<CensusRecipe, double?> key) =>
        rs.Where(r => r != null)
          .OrderBy(r => key(r) == null ? 1 : 0)
          .ThenByDescending(r => key(r) ?? 0)
          .ThenBy(r => r.RecipeId ?? "", StringComparer.Ordinal)
          .ToList();

    /// <summary>A measurement nothing was reported for, carrying the reason and nothing else.</summary>
    private static StudyLine NotMeasured(string label, string tip) =>
        new() { Label = label, Value = "Not measured", Measured = false, Tip = tip ?? "" };

    /// <summary>
    /// Values up to 1.0 are read as fractions and scaled, while larger values pass through as
    /// percentages. For example, 0.42 becomes 42, 87 stays 87, and 1.0 becomes 100.
    /// </summary>
    internal static string CoverageText(double f) =>
        WorkloadText.Percent(f <= 1.0 ? f * 100.0 : f);

    private static StudyBlock Coverage(WorkloadCensus c)
    {
        var b = new StudyBlock { Key = "coverage", Title = BlockTitles[0],
            Lead = "How many of the project's work units have each measurement." };

        // A null coverage value becomes a Not measured line whose tip blames an empty period,
        // instead of a 0% figure.
        void Add(string label, double? v, string tip) =>
            b.Lines.Add(v == null ? NotMeasured(label, "There are no work units in this period.")
                : new StudyLine { Label = label, Value = CoverageText(v.Value), Tip = tip });

        Add("Duration", c.CoverageDuration, "Work units with a measured duration.");
        Add("CPU", c.CoverageCpu, "Work units with processor measurements (full or partial telemetry only).");
        Add("RAM", c.CoverageRam, "Work units with memory measurements (full or partial telemetry only).");
        Add("Computer", c.CoverageInstallation, "Work units for which it is known which computer ran them.");
        Add("Person", c.CoverageUser, "Work units for which it is known who ran them.");

        // Without a total, no per-quality counts are shown at all, even when some of them are
        // present.
        if (c.UnitsTotal == null)
        {
            b.Lines.Add(NotMeasured("Work units", "Not recorded"));
        }
        else
        {
            // The qualities that were not recorded are left out rather than added as zero, so the
            // six values can never add up to a different total or pretend a quality was measured.
            var parts = new List<string> { WorkloadText.Count(c.UnitsTotal.Value) + " in all" };
            // Only null counts are left out; a recorded zero is still listed, so zero stays
            // distinct from unrecorded.
            void Qty(string name, int? n)
            {
                if (n != null) parts.Add(WorkloadText.Quality(name) + " " + WorkloadText.Count(n.Value));
            }
            Qty("FULL", c.UnitsFull);
            Qty("PARTIAL", c.UnitsPartial);
            Qty("SESSION_FOOTPRINT", c.UnitsSessionFootprint);
            Qty("SERVER_ONLY", c.UnitsServerOnly);
            Qty("METADATA_ONLY", c.UnitsMetadataOnly);
            Qty("UNKNOWN", c.UnitsUnknown);
            // The tip explains every quality in QualityOrder, whether or not that quality's count
            // was listed in the value.
            var tip = string.Join("\n", WorkloadText.QualityOrder.Select(q =>
                WorkloadText.Quality(q) + ": " + WorkloadText.QualityTip(q)));
            b.Lines.Add(new StudyLine { Label = "Work units",
                Value = string.Join(" · ", parts), Tip = tip });
        }
        return b;
    }

    private static StudyBlock Unclassified(WorkloadCensus c)
    {
        var b = new StudyBlock { Key = "unclassified", Title = BlockTitles[1],
            Lead = "Work that GalsaTra does not recognize yet. Only a fingerprint of its shape leaves the computer,"
                + " never what it is." };
        // The classified line needs both counts; the percentage is appended in brackets only when
        // it was reported.
        if (c.ActivitiesClassified != null && c.ActivitiesTotal != null)
        {
            var tip = c.ClassificationCoveragePercent == null ? ""
                : WorkloadText.Percent(c.ClassificationCoveragePercent.Value);
            b.Lines.Add(new StudyLine { Label = "Classified",
                Value = WorkloadText.Count(c.ActivitiesClassified.Value) + " of "
                        + WorkloadText.Count(c.ActivitiesTotal.Value) + " activities"
                        + (c.ClassificationCoveragePercent != null ? " (" + tip + ")" : "") });
        }
        else b.Lines.Add(NotMeasured("Classified", "Not recorded"));

        void Add(string label, int? v, string unit)
        {
            b.Lines.Add(v == null ? NotMeasured(label, "Not recorded")
                : new StudyLine { Label = label, Value = WorkloadText.Count(v.Value) + " " + unit });
        }
        Add("Ambiguous", c.ActivitiesAmbiguous, "activities");
        Add("Unclassified", c.ActivitiesUnclassified, "activities");
        Add("Excluded as noise", c.EventsExcludedAsNoise, "events");

        // A null count sorts as -1, so unmeasured signatures fall below any measured one,
        // including zero. Ties keep census order because OrderByDescending is stable.
        var signatures = c.TopUnclassified.OrderByDescending(s => s.Count.GetValueOrDefault(-1)).ToList();
        foreach (var s in signatures.Take(5))
        {
            // A signature longer than 12 characters is cut to its first 12 plus an ellipsis in the
            // label, while the tip keeps the whole signature.
            var short8 = s.Signature.Length > 12 ? s.Signature.Substring(0, 12) + "…" : s.Signature;
            b.Lines.Add(new StudyLine { Label = "Signature " + short8,
                Value = s.Count == null ? "Not measured"
                    : WorkloadText.Count(s.Count.Value) + (s.Count == 1 ? " time" : " times"),
                Measured = s.Count != null,
                Tip = s.Signature + "\nThe same unrecognized kind of work: GalsaTra knows how often it recurs, not what it is." });
        }
        // The limit of five here is a literal, not TopN. With 8 signatures, five lines are shown
        // and More reads "and 3 more signatures".
        if (signatures.Count > 5) b.More = "and " + WorkloadText.Count(signatures.Count - 5) + " more signatures";
        return b;
    }

    private static StudyBlock Top(string key, string title, string lead, List<CensusRecipe> rs,
                                  Func<CensusRecipe, double?> sortKey,
                                  Func<CensusRecipe, string> value, Func<CensusRecipe, string> tip,
                                  string nullTip)
    {
        var b = new StudyBlock { Key = key, Title = title, Lead = lead };
        // Ranked drops null recipes, puts absent keys last, and orders the rest by key descending,
        // then by ordinal RecipeId. For example, keys 3 (b), null (z), 7 (c) and 3 (a) come out as
        // c, a, b, z.
        var ranked = Ranked(rs, sortKey);
        foreach (var r in ranked.Take(TopN))
        {
            var label = WorkloadText.Recipe(r.RecipeId);
            // When a ranked recipe lacks the key, the block-specific reason becomes its tip and
            // value and tip are never called, so their null-forgiving reads cannot fail there.
            if (sortKey(r) == null) b.Lines.Add(NotMeasured(label, nullTip));
            else b.Lines.Add(new StudyLine { Label = label, Value = value(r), Tip = tip(r) ?? "" });
        }
        // More counts every ranked recipe beyond TopN, including unmeasured ones. With 7 recipes,
        // the note reads "and 2 more".
        if (ranked.Count > TopN) b.More = "and " + WorkloadText.Count(ranked.Count - TopN) + " more";
        return b;
    }

    /// <summary>A count, or a question mark where the recipe did not record it.</summary>
    private static string Runs(int? n) => n == null ? "?" : WorkloadText.Count(n.Value);

    private static string CpuTip(CensusRecipe r)
    {
        // Missing counts render as "?" rather than vanishing. A recipe with 12 measured runs but
        // no execution count reads "Measured in 12 of ? runs".
        var p = new List<string> { "Measured in " + Runs(r.CpuMeasuredCount) + " of " + Runs(r.ExecutionCount) + " runs" };
        if (r.P50CpuCoreSeconds != null) p.Add("median " + WorkloadText.CoreSeconds(r.P50CpuCoreSeconds.Value));
        if (r.P95CpuCoreSeconds != null) p.Add("p95 " + WorkloadText.CoreSeconds(r.P95CpuCoreSeconds.Value));
        return string.Join(" · ", p);
    }

    private static string RamTip(CensusRecipe r)
    {
        var p = new List<string> { "Measured in " + Runs(r.RamMeasuredCount) + " of " + Runs(r.ExecutionCount) + " runs" };
        if (r.P50PeakRamMb != null) p.Add("median peak " + WorkloadText.Megabytes(r.P50PeakRamMb.Value));
        if (r.RamGbMinutes != null) p.Add(WorkloadText.Decimal(r.RamGbMinutes.Value) + " GB-minutes in all");
        return string.Join(" · ", p);
    }

    private static string RepeatTip(CensusRecipe r)
    {
        var p = new List<string>();
        if (r.SuccessCount != null) p.Add("Succeeded " + WorkloadText.Count(r.SuccessCount.Value));
        if (r.FailureCount != null) p.Add("Failed " + WorkloadText.Count(r.FailureCount.Value));
        if (r.CancelledCount != null) p.Add("Cancelled " + WorkloadText.Count(r.CancelledCount.Value));
        // The duration part is always present. When it is absent, it reads "duration not measured"
        // in lowercase to fit the middle of the sentence.
        p.Add(r.P50WallTimeMs != null ? "median duration " + WorkloadText.Duration(r.P50WallTimeMs.Value)
            : "duration " + "Not measured".ToLowerInvariant());
        return string.Join(" · ", p);
    }

    /// <summary>
    /// Confidence next to the quality of the measurements that produced it, for the kinds of work
    /// that ran most often.
    /// </summary>
    private static StudyBlock Quality(List<CensusRecipe> rs)
    {
        var b = new StudyBlock { Key = "quality", Title = BlockTitles[6],
            Lead = "How much the resource figures of each kind of work can be trusted." };
        // Rows are ranked by execution count with the same rule as the most-repeated block, so
        // both blocks list the same recipes in the same order.
        var ranked = Ranked(rs, r => r.ExecutionCount == null ? null : r.ExecutionCount.Value);
        foreach (var r in ranked.Take(TopN))
        {
            var parts = new List<string> { WorkloadText.Confidence(r.Confidence) };
            foreach (var q in WorkloadText.QualityOrder)
                if (r.Quality.TryGetValue(q, out var n) && n > 0) parts.Add(WorkloadText.Quality(q) + " " + WorkloadText.Count(n));
            b.Lines.Add(new StudyLine { Label = WorkloadText.Recipe(r.RecipeId),
                Value = string.Join(" · ", parts), Tip = ConfidenceTip, Measured = r.Confidence.Length > 0 });
        }
        if (ranked.Count > TopN) b.More = "and " + WorkloadText.Count(ranked.Count - TopN) + " more";
        return b;
    }

    /// <summary>Only the owner reads this block, admin or not, and only pseudonyms appear in it.</summary>
    private static StudyBlock Computers(List<CensusInstallation> ins)
    {
        var b = new StudyBlock { Key = "computers", Title = BlockTitles[7],
            Lead = "Each computer appears only as a pseudonym for this project. Only the owner sees this." };
        // The same absent-last, descending, ordinal-tiebreak ordering as Ranked is applied to
        // WorkUnits and the installation pseudonym.
        var ranked = ins.Where(i => i != null)
            .OrderBy(i => i.WorkUnits == null ? 1 : 0)
            .ThenByDescending(i => i.WorkUnits ?? 0)
            .ThenBy(i => i.Installation ?? "", StringComparer.Ordinal).ToList();
        // The list can be empty after null entries are removed; the block is then returned with no
        // lines and an extended lead.
        if (ranked.Count == 0)
        {
            b.Lead += " No computer has measured work yet.";
            return b;
        }
        foreach (var i in ranked.Take(TopN))
        {
            var parts = new List<string>();
            // Each absent metric gets its own wording instead of disappearing, except the
            // full-measurement count, which is simply left out when null.
            parts.Add(i.WorkUnits != null ? WorkloadText.Count(i.WorkUnits.Value) + " work units" : "work units not recorded");
            if (i.Full != null) parts.Add(WorkloadText.Count(i.Full.Value) + " full");
            parts.Add(i.TotalCpuCoreSeconds != null ? WorkloadText.CoreSeconds(i.TotalCpuCoreSeconds.Value) : "CPU not measured");
            parts.Add(i.P95PeakRamMb != null ? "p95 RAM " + WorkloadText.Megabytes(i.P95PeakRamMb.Value) : "RAM not measured");
            parts.Add(i.PressureSecondsRamBelow4Gb != null
                ? WorkloadText.Seconds(i.PressureSecondsRamBelow4Gb.Value) + " below 4 GB free" : "free memory not measured");
            // An empty pseudonym is shown as "Unknown computer" so the row still has a readable
            // label.
            b.Lines.Add(new StudyLine { Label = !string.IsNullOrEmpty(i.Installation) ? i.Installation : "Unknown computer",
                Value = string.Join(" · ", parts) });
        }
        // As in Top, More counts every computer beyond the first TopN, including those whose work
        // units were not recorded.
        if (ranked.Count > TopN) b.More = "and " + WorkloadText.Count(ranked.Count - TopN) + " more";
        return b;
    }
}
