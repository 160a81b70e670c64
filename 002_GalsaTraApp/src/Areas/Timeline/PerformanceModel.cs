using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaTra.App.Areas.Timeline {
    // The Performance view, as SHAPED DATA: ready-made strings plus a few planned cell
    // references. No Avalonia, so it is testable headless.
    internal sealed class PerformanceModel {
        internal struct Agg {
            public double? Value; public int Known; public int Total; public List<string> Reasons;
            internal int Missing { get { return Total - Known; } }
            static Agg Over(List<WorkUnit> us, Func<WorkUnit, double?> f, string field, Func<double, double, double> fold) {
                var a = new Agg { Total = us.Count, Reasons = new List<string>() };
                foreach (var u in us) { var v = f(u);
                    if (v.HasValue) { a.Value = a.Value.HasValue ? fold(a.Value.Value, v.Value) : v.Value; a.Known++; }
                    else { var r = WorkloadText.Reason(u.ReasonCode(field)); if (!a.Reasons.Contains(r)) a.Reasons.Add(r); } }
                return a;
            }
            internal static Agg Sum(List<WorkUnit> us, Func<WorkUnit, double?> f, string field) { return Over(us, f, field, (x, y) => x + y); }
            internal static Agg Max(List<WorkUnit> us, Func<WorkUnit, double?> f, string field) { return Over(us, f, field, Math.Max); }
            internal static Agg Min(List<WorkUnit> us, Func<WorkUnit, double?> f, string field) { return Over(us, f, field, Math.Min); }
            internal string ReasonText { get { return Reasons != null && Reasons.Count > 0 ? string.Join("; ", Reasons) : "Not recorded"; } }
            internal string PartialNote { get { return Missing > 0 && Known > 0 ? "(not measured for " + Missing + " of " + Total + " units)" : ""; } }
            internal string PartialTip {
                get { return Missing > 0 && Known > 0 ? "Not measured for " + Missing + " of " + Total + " units: " + ReasonText + "." : ""; } }
        }

        public const string Title = "Performance";
        public const string LoadingText = "Loading performance data…";
        public const string EmptyText = "Performance data not available for this activity.";
        public const string ErrorText = "Performance data could not be loaded.";
        public const string ThisComputer = "this computer";
        public const string UnitsTitle = "Work units";
        public const string FootprintTitle = "Agent session footprint";
        public const string FootprintTip = "The agent app, the GalsaTra bridge and their helper processes for the whole session. It is never counted in a single work unit.";
        public const string NotOnThisSystem = "GalsaTra measures work units only on Windows in this version.";
        public const string TurnedOff = "Measuring GalsaTra work units is turned off on this computer (Account › Performance diagnostics).";
        public const string NoCommandsText = "No command run by an agent in this session was measured.";
        public const string DiskTip = "Windows counts all the file and device input and output of the measured processes together.";
        public const string RemoteFromFootprintTip = "Time the GalsaTra tools of this session waited for the server, measured by the GalsaTra bridge. Windows does not expose this for single commands.";
        public const int UnitsShown = 25;

        public string State = "loading"; // loading | data | empty | error
        public string Message = "";
        public string MessageDetail = "";
        public readonly List<PerformanceRow> Rows = new List<PerformanceRow>();
        public readonly List<PerformanceUnitLine> Units = new List<PerformanceUnitLine>();
        public int UnitsTotal;
        public PerformanceRow Footprint;
        public readonly List<string> Notes = new List<string>();

        public static readonly string[] Labels = new[] { "Duration", "Active compute", "Remote wait",
            "CPU time", "Peak RAM", "RAM pressure", "Disk I/O", "Network I/O", "Measured on", "Telemetry quality" };

        public PerformanceRow Row(string label) { return Rows.FirstOrDefault(r => r.Label == label); }

        public IEnumerable<string> AllTexts() {
            yield return Title;
            if (Message.Length > 0) yield return Message;
            if (MessageDetail.Length > 0) yield return MessageDetail;
            foreach (var r in Rows) { yield return r.Label; yield return r.Value; if (r.Note.Length > 0) yield return r.Note; if (r.Tip.Length > 0) yield return r.Tip; }
            foreach (var u in Units) { yield return u.Title; yield return u.Meta; if (u.Tip.Length > 0) yield return u.Tip; }
            if (Footprint != null) { yield return Footprint.Label; yield return Footprint.Value; yield return Footprint.Tip; }
            foreach (var d in Notes) yield return d;
        }

        public static PerformanceModel Loading() { return new PerformanceModel { State = "loading", Message = LoadingText }; }
        public static PerformanceModel From(WorkUnitsAnswer a, bool osSupported, bool? measuringOn, TimeZoneInfo zone = null) {
            var m = new PerformanceModel();
            if (a == null) return Loading();
            if (!a.Ok) {
                if (a.HttpStatus == 400 || a.HttpStatus == 403 || a.HttpStatus == 404) { m.State = "empty"; m.Message = EmptyText; m.MessageDetail = a.Error ?? ""; }
                else { m.State = "error"; m.Message = ErrorText; m.MessageDetail = a.Error ?? ""; }
                return m;
            }
            var us = a.Units.Where(u => u != null && !u.IsFootprint).ToList();
            var footprint = a.Footprint ?? a.Units.FirstOrDefault(u => u != null && u.IsFootprint);
            if (us.Count == 0 && footprint == null) {
                m.State = "empty"; m.Message = EmptyText;
                if (!osSupported) m.Notes.Add(NotOnThisSystem);
                else if (measuringOn == false) m.Notes.Add(TurnedOff);
                return m;
            }
            m.State = "data"; m.UnitsTotal = us.Count;
            if (us.Count > 0) SessionRows(m, us, footprint); else m.Notes.Add(NoCommandsText);
            foreach (var u in us.Take(UnitsShown)) m.Units.Add(Line(u, zone));
            if (footprint != null) m.Footprint = FootprintRow(footprint);
            return m;
        }

        static void SessionRows(PerformanceModel m, List<WorkUnit> us, WorkUnit footprint) {
            m.Rows.Add(Simple("Duration", Agg.Sum(us, u => u.WallTimeMs, "wall_time_ms"), WorkloadText.Duration));
            m.Rows.Add(Simple("Active compute", Agg.Sum(us, u => u.CpuCoreSeconds, "cpu_core_seconds"), v => WorkloadText.CoreSeconds(v, false)));
            var remote = Agg.Sum(us, u => u.RemoteWaitMs, "remote_wait_ms");
            if (remote.Known == 0 && footprint != null && footprint.RemoteWaitMs.HasValue) {
                m.Rows.Add(new PerformanceRow { Label = "Remote wait", Value = WorkloadText.Duration(footprint.RemoteWaitMs.Value), Tip = RemoteFromFootprintTip });
            } else m.Rows.Add(Simple("Remote wait", remote, WorkloadText.Duration));
            var t = Agg.Sum(us, u => u.CpuTotalTimeMs, "cpu_total_time_ms");
            var p = Agg.Max(us, u => u.PeakCpuPercentMachine, "peak_cpu_percent_machine");
            var row = Simple("CPU time", t, WorkloadText.Duration);
            if (t.Known > 0 && p.Known > 0) { row.Value = row.Value + " · peak " + WorkloadText.MachinePercent(p.Value.Value);
                row.Tip = Lines(row.Tip, "100% means every processor core of the computer is busy."); }
            m.Rows.Add(row);
            m.Rows.Add(Simple("Peak RAM", Agg.Max(us, u => u.PeakTreeWorkingSetMb, "peak_tree_working_set_mb"), WorkloadText.Megabytes));
            m.Rows.Add(Pressure(us));
            m.Rows.Add(Pair("Disk I/O", Agg.Sum(us, u => u.DiskReadBytes, "disk_read_bytes"), " read", Agg.Sum(us, u => u.DiskWriteBytes, "disk_write_bytes"), " written", DiskTip));
            m.Rows.Add(Pair("Network I/O", Agg.Sum(us, u => u.NetworkInBytes, "network_in_bytes"), " in", Agg.Sum(us, u => u.NetworkOutBytes, "network_out_bytes"), " out", ""));
            m.Rows.Add(MeasuredOn(us));
            m.Rows.Add(QualityRow(us));
        }

        static PerformanceRow Simple(string label, Agg a, Func<double, string> fmt) {
            if (a.Known == 0) return NotMeasuredRow(label, a.ReasonText);
            return new PerformanceRow { Label = label, Value = fmt(a.Value.Value), Note = a.PartialNote, Tip = a.PartialTip };
        }
        static PerformanceRow NotMeasuredRow(string label, string why) {
            return new PerformanceRow { Label = label, Value = "Not measured", Measured = false, Tip = why ?? "Not recorded" };
        }
        static string Lines(string a, string b) { return string.IsNullOrEmpty(a) ? (b ?? "") : (string.IsNullOrEmpty(b) ? a : a + "\n" + b); }

        static PerformanceRow Pressure(List<WorkUnit> us) {
            var below = Agg.Sum(us, u => u.SecondsAvailableRamBelow4Gb, "seconds_available_ram_below_4gb");
            var low = Agg.Min(us, u => u.MinimumAvailableRamMb, "minimum_available_ram_mb");
            if (below.Known == 0 && low.Known == 0) return NotMeasuredRow("RAM pressure", below.ReasonText);
            var parts = new List<string>();
            if (below.Known > 0) parts.Add(WorkloadText.Seconds(below.Value.Value) + " below 4 GB free");
            if (low.Known > 0) parts.Add("lowest free " + WorkloadText.Megabytes(low.Value.Value));
            var tip = "Seconds in which this computer had less than 4 GB of memory free, and the least free memory seen while the work ran.";
            if (below.Known == 0) tip = Lines(tip, "Seconds below 4 GB free: Not measured (" + below.ReasonText + ").");
            if (low.Known == 0) tip = Lines(tip, "Lowest free memory: Not measured (" + low.ReasonText + ").");
            return new PerformanceRow { Label = "RAM pressure", Value = string.Join(" · ", parts), Note = below.Known > 0 ? below.PartialNote : low.PartialNote, Tip = Lines(tip, below.Known > 0 ? below.PartialTip : low.PartialTip) };
        }

        static PerformanceRow Pair(string label, Agg a, string aWord, Agg b, string bWord, string tip) {
            if (a.Known == 0 && b.Known == 0) {
                var both = new List<string>(a.Reasons); foreach (var r in b.Reasons) if (!both.Contains(r)) both.Add(r);
                return NotMeasuredRow(label, both.Count > 0 ? string.Join("; ", both) : "Not recorded");
            }
            var parts = new List<string>();
            parts.Add(a.Known > 0 ? WorkloadText.Bytes(a.Value.Value) + aWord : "Not measured" + aWord);
            parts.Add(b.Known > 0 ? WorkloadText.Bytes(b.Value.Value) + bWord : "Not measured" + bWord);
            var t = tip;
            if (a.Known == 0) t = Lines(t, label + aWord + ": Not measured (" + a.ReasonText + ").");
            if (b.Known == 0) t = Lines(t, label + bWord + ": Not measured (" + b.ReasonText + ").");
            var partial = a.Known > 0 && a.Missing > 0 ? a : b;
            return new PerformanceRow { Label = label, Value = string.Join(" · ", parts), Note = partial.PartialNote, Tip = Lines(t, partial.PartialTip) };
        }

        static PerformanceRow MeasuredOn(List<WorkUnit> us) {
            var names = new List<string>(); var reasons = new List<string>();
            foreach (var u in us) {
                var n = u.MeasuredOnThisInstallation == true ? ThisComputer : (u.MeasuredOn ?? "").Trim();
                if (n.Length == 0) { var r = WorkloadText.Reason(u.ReasonCode("measured_on")); if (!reasons.Contains(r)) reasons.Add(r); }
                else if (!names.Contains(n)) names.Add(n);
            }
            if (names.Count == 0) return NotMeasuredRow("Measured on", reasons.Count > 0 ? string.Join("; ", reasons) : "Not recorded");
            names.Sort((x, y) => x == ThisComputer ? -1 : (y == ThisComputer ? 1 : string.CompareOrdinal(x, y)));
            var s = names.Count <= 3 ? string.Join(", ", names) : string.Join(", ", names.Take(3)) + " and " + (names.Count - 3) + " more";
            var tip = names.Any(x => x != ThisComputer) ? "Other computers appear only as a pseudonym for this project." : "";
            return new PerformanceRow { Label = "Measured on", Value = s, Tip = tip };
        }

        static PerformanceRow QualityRow(List<WorkUnit> us) {
            var parts = new List<string>(); var tips = new List<string>();
            for (var i = 0; i < WorkloadText.QualityOrder.Length; i++) {
                var q = WorkloadText.QualityOrder[i];
                var n = us.Count(u => string.Equals(u.Quality, q, StringComparison.OrdinalIgnoreCase) || (q == "UNKNOWN" && Array.IndexOf(WorkloadText.QualityOrder, (u.Quality ?? "").ToUpperInvariant()) < 0));
                if (n == 0) continue;
                parts.Add(WorkloadText.Quality(q) + (us.Count > 1 ? " " + n : ""));
                tips.Add(WorkloadText.Quality(q) + ": " + WorkloadText.QualityTip(q));
            }
            return new PerformanceRow { Label = "Telemetry quality", Value = string.Join(" · ", parts), Tip = string.Join("\n", tips) };
        }

        internal static PerformanceUnitLine Line(WorkUnit u, TimeZoneInfo zone = null) {
            var l = new PerformanceUnitLine { Unit = u, Title = WorkloadText.Recipe(u.RecipeId), Quality = WorkloadText.Quality(u.Quality), Outcome = WorkloadText.Outcome(u.Status, u.ResultStatus, u.ExitCode) };
            var meta = new List<string>(); var tips = new List<string>();
            Action<string, string> miss = (what, field) => { tips.Add(what + ": Not measured (" + WorkloadText.Reason(u.ReasonCode(field)) + ")"); l.AnyMissing = true; };
            if (u.WallTimeMs.HasValue) meta.Add(WorkloadText.Duration(u.WallTimeMs.Value)); else { meta.Add("duration not measured"); miss("Duration", "wall_time_ms"); }
            if (u.CpuCoreSeconds.HasValue) meta.Add("CPU " + WorkloadText.CoreSeconds(u.CpuCoreSeconds.Value, true)); else { meta.Add("CPU not measured"); miss("CPU", "cpu_core_seconds"); }
            if (u.PeakTreeWorkingSetMb.HasValue) meta.Add("peak RAM " + WorkloadText.Megabytes(u.PeakTreeWorkingSetMb.Value)); else { meta.Add("RAM not measured"); miss("Peak RAM", "peak_tree_working_set_mb"); }
            meta.Add(l.Outcome); meta.Add(l.Quality);
            l.Meta = string.Join(" · ", meta);
            var det = new List<string>();
            if (u.StartedUtc != DateTime.MinValue) det.Add("Started " + (zone != null ? ActivityFeed.Local(u.StartedUtc, zone).ToString("d MMM yyyy, HH:mm:ss", ActivityFeed.En) : u.StartedUtc.ToString("d MMM yyyy, HH:mm:ss", ActivityFeed.En) + " UTC"));
            if (u.PeakCpuPercentMachine.HasValue) det.Add("Peak CPU " + WorkloadText.MachinePercent(u.PeakCpuPercentMachine.Value));
            if (!string.IsNullOrEmpty(u.RecipeFamily)) det.Add("Kind of work: " + u.RecipeFamily);
            l.Tip = string.Join("\n", det.Concat(tips));
            return l;
        }

        static PerformanceRow FootprintRow(WorkUnit f) {
            var v = new List<string>();
            v.Add(f.WallTimeMs.HasValue ? WorkloadText.Duration(f.WallTimeMs.Value) : "duration not measured");
            v.Add(f.CpuCoreSeconds.HasValue ? WorkloadText.CoreSeconds(f.CpuCoreSeconds.Value, false) : "CPU not measured");
            v.Add(f.PeakTreeWorkingSetMb.HasValue ? "peak RAM " + WorkloadText.Megabytes(f.PeakTreeWorkingSetMb.Value) : "RAM not measured");
            if (f.RemoteWaitMs.HasValue) v.Add("remote wait " + WorkloadText.Duration(f.RemoteWaitMs.Value));
            return new PerformanceRow { Label = FootprintTitle, Value = string.Join(" · ", v), Tip = FootprintTip };
        }
    }
}
