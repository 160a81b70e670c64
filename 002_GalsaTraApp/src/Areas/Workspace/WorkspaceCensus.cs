/*
 * Plain data holders for a workload census. WorkloadCensus carries the outcome (Ok, Error, Code,
 * HttpStatus, Forbidden, NotOffered), the aggregate's status, period and sequence numbers,
 * activity and unit counts, coverage figures, and lists of per-installation, per-recipe and top
 * unclassified-signature entries. Counts and measures are nullable, so an absent figure stays null
 * and is told apart from zero. Failed and Nothing build the two kinds of non-OK result, and
 * IsStale is the only computed member.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace GalsaTra.App.Areas.Workspace
{
    // The shapes of a project's workload census: counts, timings and resource use
    // per recipe and per installation.
    internal sealed class CensusRecipe
    {
        public string RecipeId = "", Family = "", Confidence = "", MeasuredBy = "";
        public int? ExecutionCount, SuccessCount, FailureCount, CancelledCount,
                    KnownDurationCount, CpuMeasuredCount, RamMeasuredCount;
        public double? P50WallTimeMs, P95WallTimeMs, TotalWallTimeMs, TotalCpuCoreSeconds,
                       P50CpuCoreSeconds, P95CpuCoreSeconds, P50PeakRamMb, P95PeakRamMb,
                       RamGbMinutes, PressureSecondsRamBelow4Gb;
        /// <summary>
        /// Quality keys ignore case while Shareability keys are ordinal, so "X" and "x" are one
        /// Quality entry but two Shareability entries. readonly fixes only the dictionary
        /// reference; entries can still be added.
        /// </summary>
        public readonly Dictionary<string, int> Quality = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Shareability = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    // Per-installation breakdown: work units and the additive resource figures
    // (CPU time and RAM across several computers).
    internal sealed class CensusInstallation
    {
        public string Installation = "";
        public int? WorkUnits, Full;
        public double? TotalCpuCoreSeconds, P95PeakRamMb, PressureSecondsRamBelow4Gb;
    }

    internal sealed class CensusSignature
    {
        public int? Count;
        public string Signature = "";
    }

    internal sealed class WorkloadCensus
    {
        public bool Ok;
        public string Error = "";
        public string Code = "";
        public int HttpStatus;
        public bool Forbidden;
        public bool NotOffered; // nothing was asked
        public string ProjectId = "", TaxonomyVersion = "", AggregateStatus = "", Access = "";
        /// <summary>
        /// All three times start at DateTime.MinValue.
        /// </summary>
        public DateTime AggregatedUtc = DateTime.MinValue, FromUtc = DateTime.MinValue, ToUtc = DateTime.MinValue;
        public long? LastAggregatedSeq, HeadSeq;
        public int? ActivitiesTotal, ActivitiesClassified, ActivitiesAmbiguous, ActivitiesUnclassified,
                    EventsExcludedAsNoise, UnitsTotal, UnitsFull, UnitsPartial, UnitsSessionFootprint,
                    UnitsServerOnly, UnitsMetadataOnly, UnitsUnknown;
        public double? ClassificationCoveragePercent, CoverageDuration, CoverageCpu, CoverageRam,
                       CoverageInstallation, CoverageUser;
        /// <summary>
        /// Unlike TopUnclassified and Recipes, Installations has no initializer and stays null
        /// until a list is assigned.
        /// </summary>
        public List<CensusInstallation> Installations;
        public readonly List<CensusSignature> TopUnclassified = new List<CensusSignature>();
        public readonly List<CensusRecipe> Recipes = new List<CensusRecipe>();

        // The server reports the aggregate as stale.
        internal bool IsStale => string.Equals(AggregateStatus, "STALE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null error or code becomes "", so neither field is ever left null here.
        /// </summary>
        internal static WorkloadCensus Failed(string error, string code, int http)
            => new WorkloadCensus { Ok = false, Error = error ?? "", Code = code ?? "", HttpStatus = http };
        /// <summary>
        /// Ok is false, NotOffered is true, and Error and Code keep their "" defaults.
        /// </summary>
        internal static WorkloadCensus Nothing() => new WorkloadCensus { Ok = false, NotOffered = true };
    }
}
