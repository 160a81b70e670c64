/*
 * Builds the request path for a site's workload census and turns the JSON answer into a
 * WorkloadCensus. It also declares the summary, brief and insights read models that the workspace
 * pages fill. Parse takes a full ApiResponse: on failure it returns a census with Forbidden or
 * NotOffered set from the HTTP status, and otherwise it hands the data object to ParseData, which
 * ParseJson also uses for raw text. Every number goes through Num, so a missing section or a bad
 * value leaves that field null instead of throwing. UnreadSections maps project tabs to the
 * section keys that ProjectSummary.BadgeOf looks up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra.App.Areas.Workspace
{
    // The reader of /coord/workload/census.php. ONE envelope carries the
    // workload census (work units per recipe family with CPU-seconds, RAM
    // pressure and data-quality counts) and the data states.
    //
    // Failure tracks: a 403 marks the answer Forbidden; a 401 or a 404
    // (also a 404 from a host that is not the control plane) means the
    // route is not offered.
    internal static class WorkloadCensusJson
    {
        public const string Path = "/coord/workload/census.php";

        /// <summary>
        /// A null site is sent as an empty site_name instead of failing. The value is
        /// percent-escaped, so spaces and ampersands in a site name cannot break the query.
        /// </summary>
        internal static string Url(string site)
        {
            return Path + "?site_name=" + Uri.EscapeDataString(site ?? "");
        }

        /// <summary>
        /// Appends a from bound in whole seconds with a literal Z suffix, so sub-second parts are
        /// dropped. ToUniversalTime converts a value of unspecified kind as if it were local time.
        /// EscapeDataString also escapes the colons of the time as %3A.
        /// </summary>
        internal static string Url(string site, DateTime fromUtc)
        {
            return Url(site) + "&from="
                + Uri.EscapeDataString(fromUtc.ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }

        internal static WorkloadCensus Parse(ApiResponse r)
        {
            string redirect, errorCode;
            Dictionary<string, object> data = CoreSeamBridge.Json.Data(r, out redirect, out errorCode);
            // A null response counts as status 0, which sets neither Forbidden nor NotOffered.
            int status = r != null ? r.HttpStatus : 0;
            if (data == null)
            {
                // A host that answered but is not the control plane is judged by its own 404, so
                // the route shows as not offered. Any other transport error keeps the response
                // status.
                if (r != null && r.TransportError && r.TransportKind == "not_control_plane"
                    && r.HostHttpStatus == 404)
                    status = 404;
                WorkloadCensus f = WorkloadCensus.Failed(redirect, errorCode, status);
                f.Forbidden = status == (int)System.Net.HttpStatusCode.Forbidden;
                // 401 is grouped with 404 here, so an unauthorized answer shows as a missing route
                // and not as Forbidden.
                f.NotOffered = status == (int)System.Net.HttpStatusCode.Unauthorized
                    || status == (int)System.Net.HttpStatusCode.NotFound;
                return f;
            }
            WorkloadCensus w = ParseData(data);
            // ParseData always records 200; the real status of the response replaces it here.
            w.HttpStatus = status;
            return w;
        }

        /// <summary>
        /// Null text is read as empty. Text that is not a JSON object yields a failed census with
        /// error code parse and status 200.
        /// </summary>
        internal static WorkloadCensus ParseJson(string dataJson)
        {
            Dictionary<string, object> d = CoreSeamBridge.Json.ParseObject(dataJson ?? "");
            return d == null ? WorkloadCensus.Failed(
                       "The answer of the server could not be read.", "parse", 200) : ParseData(d);
        }

        /// <summary>
        /// Expects the unwrapped data object, not the full envelope. Ok is set to true even when
        /// every section is missing, so Ok alone cannot tell a sparse answer from a full one.
        /// </summary>
        internal static WorkloadCensus ParseData(Dictionary<string, object> d)
        {
            WorkloadCensus w = new WorkloadCensus();
            w.Ok = true;
            w.HttpStatus = 200;
            w.ProjectId = CoreSeamBridge.Json.Str(d, "project_id");
            // taxonomy_version may arrive as a string or a number; TextOf turns a number into
            // text, so 3 reads as "3" and 2.5 as "2.5".
            w.TaxonomyVersion = TextOf(d, "taxonomy_version");
            w.AggregateStatus = CoreSeamBridge.Json.Str(d, "aggregate_status");
            w.Access = CoreSeamBridge.Json.Str(d, "access");
            // Sequence numbers go through Long, which truncates instead of rounding.
            w.LastAggregatedSeq = Long(d, "last_aggregated_seq");
            w.HeadSeq = Long(d, "head_seq");
            w.AggregatedUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(d, "aggregated_at_utc"));
            w.FromUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(d, "from_utc"));
            w.ToUtc = CoreSeamBridge.Json.Utc(CoreSeamBridge.Json.Str(d, "to_utc"));

            // When the classification object is absent, cls is null and every Int and Num call on
            // it returns null, so these counts read as unknown rather than zero.
            Dictionary<string, object> cls = CoreSeamBridge.Json.Obj(d, "classification");
            w.ActivitiesTotal = Int(cls, "activities_total");
            w.ActivitiesClassified = Int(cls, "activities_classified");
            w.ActivitiesAmbiguous = Int(cls, "activities_ambiguous");
            w.ActivitiesUnclassified = Int(cls, "activities_unclassified");
            w.ClassificationCoveragePercent = Num(cls, "classification_coverage_percent");
            w.EventsExcludedAsNoise = Int(cls, "events_excluded_as_noise");
            List<object> sigs = CoreSeamBridge.Json.Arr(cls, "top_unclassified_signatures");
            if (sigs != null)
            {
                foreach (object o in sigs)
                {
                    Dictionary<string, object> s = o as Dictionary<string, object>;
                    // Entries that are not objects are skipped, and so are signatures that are
                    // blank after trimming, so this list can be shorter than the array.
                    if (s == null) continue;
                    string sig = CoreSeamBridge.Json.Str(s, "signature").Trim();
                    if (sig.Length == 0) continue;
                    // Count is null when the count is missing, negative or not a number, while the
                    // signature is still kept.
                    w.TopUnclassified.Add(
                        new CensusSignature { Signature = sig, Count = Int(s, "count") });
                }
            }

            Dictionary<string, object> units = CoreSeamBridge.Json.Obj(d, "work_units");
            // Each work-unit count is nullable on its own; UnitsTotal is taken as sent and is not
            // summed from the parts here.
            w.UnitsTotal = Int(units, "total");
            w.UnitsFull = Int(units, "full");
            w.UnitsPartial = Int(units, "partial");
            w.UnitsSessionFootprint = Int(units, "session_footprint");
            w.UnitsServerOnly = Int(units, "server_only");
            w.UnitsMetadataOnly = Int(units, "metadata_only");
            w.UnitsUnknown = Int(units, "unknown");

            Dictionary<string, object> cov = CoreSeamBridge.Json.Obj(d, "coverage");
            // Coverage values are only checked to be finite and non-negative; no upper bound is
            // applied.
            w.CoverageDuration = Num(cov, "duration");
            w.CoverageCpu = Num(cov, "cpu");
            w.CoverageRam = Num(cov, "ram");
            w.CoverageInstallation = Num(cov, "installation");
            w.CoverageUser = Num(cov, "user");

            List<object> recipes = CoreSeamBridge.Json.Arr(d, "recipes");
            if (recipes != null)
                foreach (object o in recipes)
                {
                    // A non-object entry makes Recipe return null, and that entry is dropped.
                    CensusRecipe cr = Recipe(o as Dictionary<string, object>);
                    if (cr != null) w.Recipes.Add(cr);
                }

            List<object> installs = CoreSeamBridge.Json.Arr(d, "installations");
            if (installs != null)
            {
                // A new list is created only when the installations array is present; when it is
                // absent, the field keeps the value WorkloadCensus gives it.
                w.Installations = new List<CensusInstallation>();
                foreach (object o in installs)
                {
                    Dictionary<string, object> i = o as Dictionary<string, object>;
                    if (i == null) continue;
                    w.Installations.Add(new CensusInstallation
                    {
                        Installation = CoreSeamBridge.Json.Str(i, "installation"),
                        WorkUnits = Int(i, "work_units"),
                        Full = Int(i, "full"),
                        TotalCpuCoreSeconds = Num(i, "total_cpu_core_seconds"),
                        P95PeakRamMb = Num(i, "p95_peak_ram_mb"),
                        PressureSecondsRamBelow4Gb =
                            Num(i, "pressure_seconds_ram_below_4gb"),
                    });
                }
            }
            return w;
        }

        /// <summary>
        /// Returns null for a non-object entry. Otherwise every metric is nullable and independent,
        /// so a recipe with counts but no measurements keeps its percentiles null.
        /// </summary>
        private static CensusRecipe Recipe(Dictionary<string, object> o)
        {
            if (o == null) return null;
            CensusRecipe r = new CensusRecipe
            {
                RecipeId = CoreSeamBridge.Json.Str(o, "recipe_id"),
                Family = CoreSeamBridge.Json.Str(o, "family"),
                Confidence = CoreSeamBridge.Json.Str(o, "resource_confidence"),
                MeasuredBy = CoreSeamBridge.Json.Str(o, "measured_by"),
                ExecutionCount = Int(o, "execution_count"),
                SuccessCount = Int(o, "success_count"),
                FailureCount = Int(o, "failure_count"),
                CancelledCount = Int(o, "cancelled_count"),
                KnownDurationCount = Int(o, "known_duration_count"),
                CpuMeasuredCount = Int(o, "cpu_measured_count"),
                RamMeasuredCount = Int(o, "ram_measured_count"),
                P50WallTimeMs = Num(o, "p50_wall_time_ms"),
                P95WallTimeMs = Num(o, "p95_wall_time_ms"),
                TotalWallTimeMs = Num(o, "total_wall_time_ms"),
                TotalCpuCoreSeconds = Num(o, "total_cpu_core_seconds"),
                P50CpuCoreSeconds = Num(o, "p50_cpu_core_seconds"),
                P95CpuCoreSeconds = Num(o, "p95_cpu_core_seconds"),
                P50PeakRamMb = Num(o, "p50_peak_ram_mb"),
                P95PeakRamMb = Num(o, "p95_peak_ram_mb"),
                RamGbMinutes = Num(o, "ram_gb_minutes"),
                PressureSecondsRamBelow4Gb =
                    Num(o, "pressure_seconds_ram_below_4gb"),
            };
            // The quality and shareability objects are copied through by key.
            Dictionary<string, object> q = CoreSeamBridge.Json.Obj(o, "quality");
            if (q != null)
                foreach (KeyValuePair<string, object> kv in q)
                {
                    // Each quality value goes through Int, so only finite non-negative numbers up
                    // to Int32.MaxValue are kept, rounded to an integer. A string, a negative
                    // count or a nested object is dropped, not copied.
                    int? n = Int(q, kv.Key);
                    if (n != null) r.Quality[kv.Key] = n.Value;
                }
            Dictionary<string, object> sh = CoreSeamBridge.Json.Obj(o, "shareability");
            if (sh != null)
                foreach (KeyValuePair<string, object> kv in sh)
                {
                    // Only string values are kept; numbers, booleans and nulls under shareability
                    // are left out.
                    string s = kv.Value as string;
                    if (s != null) r.Shareability[kv.Key] = s;
                }
            return r;
        }

        /// <summary>
        /// Returns "" for a missing, null, or non-string non-number value. Numbers keep up to three
        /// decimals in invariant culture, so 1.23456 becomes "1.235" and 4.0 becomes "4".
        /// </summary>
        private static string TextOf(Dictionary<string, object> d, string k)
        {
            object o;
            if (d == null || !d.TryGetValue(k, out o) || o == null) return "";
            if (o is string) return (string)o;
            if (o is double) return ((double)o).ToString(
                "0.###", CultureInfo.InvariantCulture);
            return "";
        }

        // Finite non-negative double, or null.
        internal static double? Num(Dictionary<string, object> d, string k)
        {
            object o;
            // Only a value the parser stored as a double qualifies; a numeric string such as "12"
            // reads as null.
            if (d == null || !d.TryGetValue(k, out o) || !(o is double)) return null;
            double v = (double)o;
            // Negative values are rejected along with NaN and infinities, so -1 reads as absent,
            // the same as a missing key.
            return Double.IsNaN(v) || Double.IsInfinity(v) || v < 0 ? null : v;
        }

        /// <summary>
        /// Uses Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives 4. Values above
        /// Int32.MaxValue read as null instead of overflowing in the cast.
        /// </summary>
        internal static int? Int(Dictionary<string, object> d, string k)
        {
            double? v = Num(d, k);
            return v == null || v.Value > Int32.MaxValue
                ? null : (int)Math.Round(v.Value);
        }

        /// <summary>
        /// Truncates toward zero instead of rounding, so 41.9 gives 41. Values of 9e15 or more read
        /// as null, which keeps the cast to long in range.
        /// </summary>
        private static long? Long(Dictionary<string, object> d, string k)
        {
            double? v = Num(d, k);
            return v == null || v.Value >= 9e15 ? null : (long)v.Value;
        }
    }

    // Section keys of the unread counts, by project tab; a tab without a
    // section maps to an empty key.
    internal static class UnreadSections
    {
        /// <summary>
        /// These strings are the keys of the unread and badge maps. Rules and Conversations use
        /// keys that differ from their tab names.
        /// </summary>
        public const string Planning = "planning";
        public const string Rules = "environment";
        public const string Conversations = "syndication";
        public const string Activity = "activity";
        /// <summary>
        /// Lists the four keys in this order.
        /// </summary>
        public static readonly string[] All = {
            Planning, Rules, Conversations, Activity };

        /// <summary>
        /// Compares with == against the four ProjectPages tabs. A null tab and any other tab give
        /// the empty key, which BadgeOf then looks up like any other key.
        /// </summary>
        public static string OfTab(Shell.ProjectTab tab)
        {
            if (tab == null) return "";
            if (tab == Shell.ProjectPages.Planning) return Planning;
            if (tab == Shell.ProjectPages.Rules) return Rules;
            if (tab == Shell.ProjectPages.Conversations) return Conversations;
            if (tab == Shell.ProjectPages.Activity) return Activity;
            return "";
        }
    }

    // One hub row's facts.
    internal sealed class ProjectSummary
    {
        public bool Ok = true;
        public string Error = "";
        public string Site = "";
        public ConnState Conn = ConnState.Checking;
        public bool RoleKnown = true;
        public string Role = "";
        public bool Registered = true;
        /// <summary>
        /// Ordinal comparers make section keys case-sensitive, so "Planning" would not match the
        /// planning key.
        /// </summary>
        public Dictionary<string, int> Unread =
            new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Capped and BadgeCapped mark sections whose count is capped; BadgeOf only honours the
        /// mark when the count is above zero.
        /// </summary>
        public HashSet<string> Capped = new HashSet<string>(StringComparer.Ordinal);
        public Dictionary<string, int> Badges =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public HashSet<string> BadgeCapped = new HashSet<string>(StringComparer.Ordinal);

        // Per-section attention badge; falls back to the unread counts when
        // no badge is known for the section.
        public int BadgeOf(string section, out bool capped)
        {
            string key = section ?? "";
            int n;
            // A badge entry wins even when it is zero, so the unread count is consulted only when
            // the section has no badge key at all.
            if (Badges.TryGetValue(key, out n))
            {
                capped = BadgeCapped.Contains(key) && n > 0;
                return Math.Max(0, n);
            }
            // When neither map has the key, TryGetValue leaves n at 0, so the result is 0 and not
            // capped. Negative counts are clamped: a badge of -2 returns 0 with capped false.
            Unread.TryGetValue(key, out n);
            capped = Capped.Contains(key) && n > 0;
            return Math.Max(0, n);
        }
        public bool IsOwner;
        public bool Solo;
    }

    // Read model of the brief panel and its click-through targets.
    internal sealed class BriefTarget
    {
        /// <summary>
        /// A null tab becomes the empty tab; Filter and Id stay empty.
        /// </summary>
        public static BriefTarget Of(string tab)
        {
            return new BriefTarget { Tab = tab ?? "" };
        }
        public string Tab = "";
        public string Filter = "";
        public string Id = "";
    }
    internal sealed class BriefAttention
    {
        public string Kind = "";
        public string Text = "";
        public int? Count;
        /// <summary>
        /// Each target starts as an empty BriefTarget, not null.
        /// </summary>
        public BriefTarget Target = new BriefTarget();
    }
    internal sealed class BriefChange
    {
        public DateTime Utc = DateTime.MinValue;
        public string Kind = "";
        public string Headline = "";
        public string Detail = "";
        public string By = "";
        public BriefTarget Target = new BriefTarget();
    }
    internal sealed class BriefFocus
    {
        public string Code = "";
        public string Title = "";
        public string Line = "";
        public BriefTarget Target = new BriefTarget();
    }
    internal sealed class BriefData
    {
        public bool Ok;
        public string Error = "";
        public DateTime SinceUtc = DateTime.MinValue;
        public List<BriefAttention> Attention = new List<BriefAttention>();
        public List<BriefChange> Changes = new List<BriefChange>();
        public List<BriefFocus> Focus = new List<BriefFocus>();
        public bool FirstVisit;
        public bool UpToDate;
        public int MeaningfulCount;
        /// <summary>
        /// InProgress and Blocked start null, so an absent figure can be told apart from a zero
        /// one; MeaningfulCount starts at 0 and cannot.
        /// </summary>
        public int? InProgress;
        public int? Blocked;
    }

    internal sealed class InsightsPerson
    {
        // The optional aggregates are null when absent.
        public string Name = "";
        public string FullName = "";
        public int Activity;
        public int Changes;
        public DateTime LastUtc = DateTime.MinValue;
        public bool Detailed;
        public int? Decisions;
        public int? CompletedItems;
    }

    internal sealed class InsightsDay
    {
        public DateTime Date = DateTime.MinValue;
        public int Count;
        public int? Files;
        /// <summary>
        /// By is a list of pairs and not a dictionary, so its order is kept and a name may appear
        /// more than once.
        /// </summary>
        public List<KeyValuePair<string, int>> By = new List<KeyValuePair<string, int>>();
        public bool Meaningful;
        public int Score;
        public int Planning;
        public int Decisions;
        public int Other;
        public bool Detail;
        public int Changes = -1; // headline-change count; -1 = absent
    }

    internal sealed class InsightsData
    {
        public bool Ok;
        public string Error = "";
        public bool Refreshing;
        public bool HasUsage = true;
        /// <summary>
        /// Every DateTime in this model starts at DateTime.MinValue until it is set.
        /// </summary>
        public DateTime StaleSince = DateTime.MinValue;
        public int Activity;
        public int Changes;
        public int ActiveDays;
        /// <summary>
        /// The int? totals start null, so a page can tell a missing figure from a zero; the plain
        /// int counts start at 0.
        /// </summary>
        public int? Files;
        public int? FileWrites;
        public int? Blocked;
        public bool HasDecisions;
        public int? DecisionsWaiting;
        public int? DecisionsSuperseded;
        public int? PlanInProgress;
        public int? PlanCompleted;
        public int? Releases;
        public int? Rollbacks;
        public int? Deployments;
        public int TrendAdded;
        public int TrendCompleted;
        public int TrendClosedOther;
        public int TrendReopened;
        public int TrendBacklog;
        public bool HasTrend;
        public int OutOfBandFiles;
        public DateTime BlockedOldestUtc = DateTime.MinValue;  // oldest still-blocked question
        public DateTime SinceDay = DateTime.MinValue;           // day the totals start from
        public DateTime CompleteSinceUtc = DateTime.MinValue;   // fully-counted history starts here
        public DateTime LastReleaseUtc = DateTime.MinValue;
        public DateTime FirstDay = DateTime.MinValue;
        public DateTime Today = DateTime.MinValue;
        public DateTime GeneratedUtc = DateTime.MinValue;
        /// <summary>
        /// TzOffsetMin stays null until an offset is set.
        /// </summary>
        public int? TzOffsetMin;
        public bool ServerConversations;
        public bool HasConversations;
        public int NeedReply;
        public int NeedReplyOver24h;
        public int Resolved;
        public List<InsightsPerson> People = new List<InsightsPerson>();
        public List<InsightsDay> Days = new List<InsightsDay>();
    }
}
