/*
 * CapacityModel turns a ContributorsCapacity answer into ready-to-show text for the capacity view.
 * From first picks one of six states, and only for an Ok answer with computers builds one CapRow
 * per computer, person by person. Row formats a single computer's status, score tooltip, CPU, RAM
 * and GPU bars and a facts line. The helpers N, Pct, Gb and Ago format numbers with the invariant
 * culture, so the output is the same on every machine.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Areas.Account;

namespace GalsaTra.App.Areas.Workspace;

internal sealed class CapacityModel
{
    /// <summary>
    /// Stays "loading" with empty titles when From gets a null answer; StateTitle and StateText are
    /// only filled for the non-data states.
    /// </summary>
    public string State = "loading";        // loading | forbidden | notoffered | error | empty | data
    public string StateTitle = "";
    public string StateText = "";
    public string Updated = "";
    public string Without = "";
    public readonly List<CapRow> Rows = new List<CapRow>();

    public const string Title = "Capacity right now";
    public const string Lead = "Who has room for more work: how busy each computer connected to this project is right now. The score ranks the most available computer; graphics card use is shown but never counted.";
    public const string MostAvailableBadge = "Most available";
    public const string NotMeasured = "Not measured";
    public const string UnifiedMemoryText = "unified memory (shares the RAM)";
    public const string SharedMemoryText = "shared memory (integrated graphics)";
    public const string GpuNotMeasured = "The graphics card of this computer is not measured (a GalsaTra version before 13.2.49.93 on a Mac, or the counters are not readable).";
    public const string LoadingText = "Loading the capacity of the contributors...";
    public const string ErrorTitle = "Capacity is not available";
    public const string NotOfferedTitle = "Capacity is not available yet";
    public const string NotOfferedText = "The GalsaTra server does not share the capacity of the contributors yet.";
    public const string ForbiddenText = "You cannot see the capacity of the contributors of this project.";
    public const string EmptyTitle = "No computer connected";
    public const string EmptyText = "Nobody who takes part in this project's coworking has GalsaTra open now. Each person suspends or resumes their own coworking in the project's Coworking tab.";
    public const string ScoreHow = "How the score works: free processor 35, free memory 25 (full at 16 GB), nobody at the computer 20 (full after 10 minutes), plugged in 10, no agent work already running 10. Graphics card use is shown but not counted.";

    public static CapacityModel From(ContributorsCapacity c, System.TimeZoneInfo zone)
    {
        CapacityModel m = new CapacityModel();
        // A null answer yields the default loading model, not an error.
        if (c == null) return m;
        if (!c.Ok)
        {
            // Forbidden is tested before NotOffered, so an answer with both flags shows as
            // forbidden; forbidden reuses ErrorTitle as its heading.
            if (c.Forbidden) { m.State = "forbidden"; m.StateTitle = ErrorTitle; m.StateText = ForbiddenText; }
            else if (c.NotOffered) { m.State = "notoffered"; m.StateTitle = NotOfferedTitle; m.StateText = NotOfferedText; }
            else { m.State = "error"; m.StateTitle = ErrorTitle; m.StateText = string.IsNullOrEmpty(c.Error) ? "No answer from GalsaTra." : c.Error; }
            return m;
        }
        // MinValue means no timestamp, and Updated then stays empty. SpecifyKind marks the value
        // as UTC whatever Kind it arrived with, and a null zone falls back to UTC; 14:05:09 UTC in
        // a UTC+2 zone shows "Updated 16:05:09".
        if (c.GeneratedUtc != System.DateTime.MinValue)
        {
            System.DateTime t = System.TimeZoneInfo.ConvertTimeFromUtc(
                System.DateTime.SpecifyKind(c.GeneratedUtc, System.DateTimeKind.Utc), zone ?? System.TimeZoneInfo.Utc);
            m.Updated = "Updated " + t.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
        // For example, 3 gives "3 more members have no computer connected."; zero or less leaves
        // Without empty.
        if (c.WithoutComputer > 0)
            m.Without = c.WithoutComputer == 1 ? "1 more member has no computer connected." : N(c.WithoutComputer) + " more members have no computer connected.";
        foreach (CapPerson p in c.People)
        {
            // Only a person's first computer gets FirstOfPerson true, so the view can show the
            // person once per group; a person with no computers adds no rows.
            bool first = true;
            foreach (CapPc pc in p.Pcs)
            {
                m.Rows.Add(Row(p, pc, first));
                first = false;
            }
        }
        // Empty depends on rows, not people, so people who have only empty computer lists still
        // give the empty state.
        m.State = m.Rows.Count == 0 ? "empty" : "data";
        if (m.State == "empty") { m.StateTitle = EmptyTitle; m.StateText = EmptyText; }
        return m;
    }

    internal static CapRow Row(CapPerson p, CapPc pc, bool first)
    {
        CapRow r = new CapRow { FirstOfPerson = first, IsYou = p.IsYou, ThisPc = pc.ThisInstallation,
            MostAvailable = pc.MostAvailable, Online = pc.Online, State = pc.State };
        r.Person = p.Label + (p.IsYou ? " (you)" : "");
        // The tooltip is set only when the full name says more than the label.
        r.PersonTip = p.FullName.Length > 0 && p.FullName != p.Label ? p.FullName : "";
        r.AvatarName = p.FullName.Length > 0 ? p.FullName : p.Label;
        r.Initials = AccountTexts.Initials(r.AvatarName);
        // An unnamed computer that is not sharing gets an empty name, any other unnamed one
        // "Unnamed computer"; the suffix then gives "Desk · This PC" or just "This PC".
        r.Computer = pc.WorkstationName.Length > 0 ? pc.WorkstationName
            : pc.State == "NOT_SHARING" ? "" : "Unnamed computer";
        if (pc.ThisInstallation) r.Computer = r.Computer.Length > 0 ? r.Computer + " · This PC" : "This PC";
        switch (pc.State)
        {
            case "ONLINE": r.StateText = "Online"; break;
            // With SecondsSince 4000 this reads "Offline · last seen 1 h 6 min ago".
            case "OFFLINE": r.StateText = "Offline" + (pc.SecondsSince.HasValue ? " · last seen " + Ago(pc.SecondsSince.Value) : ""); break;
            case "NOT_SHARING": r.StateText = "Not sharing"; break;
            default: r.StateText = pc.State.Length > 0 ? pc.State : "Unknown"; break;
        }
        // An offline computer, or one without capacity data, keeps only its name and status: no
        // score, bars or facts.
        if (!(pc.Online && pc.HasCapacity)) return r;
        if (pc.Score.HasValue)
        {
            r.ScoreText = "Score " + pc.Score.Value + " / " + pc.ScoreMax;
            var parts = new List<string>();
            // One tooltip line per score part, such as "Free processor: 17.5 of 35"; a part with a
            // null Value reads "not measured, 0 of 35".
            foreach (CapScorePart sp in pc.ScoreParts)
                parts.Add(PartName(sp.Key) + ": " + (sp.Value == null ? NotMeasured.ToLowerInvariant() + ", 0"
                    : sp.Points.ToString("0.#", CultureInfo.InvariantCulture)) + " of " + sp.Weight);
            parts.Add(ScoreHow);
            r.ScoreTip = string.Join("\n", parts);
        }
        else if (pc.ExcludedReason == "NO_GPU")
        {
            // An excluded computer gets this label instead of a score; any other exclusion reason
            // leaves ScoreText unset.
            r.ScoreText = "No graphics card";
            r.ScoreTip = "This task needs a graphics card and this computer has none that GalsaTra can read.";
        }
        CapBar cpu = new CapBar { Label = "CPU" };
        if (pc.CpuPercent.HasValue)
        {
            cpu.Fill = pc.CpuPercent.Value / 100.0;
            // CpuPercent 42 with 8 logical cores gives "42% in use of 8 cores" and a fill of 0.42.
            cpu.Value = Pct(pc.CpuPercent.Value) + " in use" + (pc.LogicalCores.HasValue ? " of " + N(pc.LogicalCores.Value) + " cores" : "");
        }
        else { cpu.Value = "—"; cpu.Tip = NotMeasured; }
        r.Bars.Add(cpu);
        CapBar ram = new CapBar { Label = "RAM" };
        if (pc.RamAvailableMb.HasValue && pc.RamTotalMb.HasValue && pc.RamTotalMb.Value > 0)
        {
            // The fill is the used share of memory, clamped to 0..1, while the text shows the free
            // amount.
            ram.Fill = System.Math.Max(0, System.Math.Min(1, 1.0 - pc.RamAvailableMb.Value / pc.RamTotalMb.Value));
            ram.Value = Gb(pc.RamAvailableMb.Value) + " free of " + Gb(pc.RamTotalMb.Value)
                + (pc.Pressure == "ELEVATED" ? " · memory pressure" : pc.Pressure == "CRITICAL" ? " · memory pressure critical" : "");
        }
        else { ram.Value = "—"; ram.Tip = NotMeasured; }
        r.Bars.Add(ram);
        CapBar gpu = new CapBar { Label = "GPU", Tip = "Shown for information, not counted in the score." };
        // Picks the busiest graphics card; a card without a measured use sorts as -1, behind every
        // measured one, and an empty list gives null.
        CapGpu g = pc.Gpus.OrderByDescending(x => x.Utilization ?? -1).FirstOrDefault();
        // An unknown card list wins over any entries it contains.
        if (!pc.GpusKnown)
        {
            gpu.Value = "—"; gpu.Tip = GpuNotMeasured;
        }
        else if (g == null)
        {
            gpu.Value = "No graphics card";
        }
        else
        {
            var t = new List<string>();
            if (g.Utilization.HasValue) { gpu.Fill = g.Utilization.Value / 100.0; t.Add(Pct(g.Utilization.Value) + " in use"); }
            else t.Add("use not measured");
            if (g.UnifiedMemory)
                t.Add((g.VramUsedMb.HasValue ? Gb(g.VramUsedMb.Value) + " in use · " : "") + UnifiedMemoryText);
            else if (g.VramTotalMb.HasValue)
                t.Add((g.VramUsedMb.HasValue ? Gb(g.VramUsedMb.Value, g.VramTotalMb.Value < 1000 || g.VramUsedMb.Value < 1000) + " of " : "")
                    + Gb(g.VramTotalMb.Value) + " VRAM" + (g.SharedMemory ? " · " + SharedMemoryText : ""));
            else if (g.SharedMemory) t.Add(SharedMemoryText);
            if (g.Model.Length > 0) t.Add(g.Model);
            // Only the busiest card is described; the rest are counted, as in "+1 more".
            if (pc.Gpus.Count > 1) t.Add("+" + (pc.Gpus.Count - 1) + " more");
            gpu.Value = string.Join(" · ", t);
        }
        r.Bars.Add(gpu);
        var facts = new List<string>();
        // A null OnAc adds no power fact at all.
        if (pc.OnAc == true) facts.Add("Plugged in");
        else if (pc.OnAc == false) facts.Add("On battery" + (pc.BatteryPercent.HasValue ? " " + Pct(pc.BatteryPercent.Value) : ""));
        if (pc.IdleSeconds.HasValue)
            facts.Add(pc.IdleSeconds.Value < 60 ? "In use now" : "Idle " + Ago((int)pc.IdleSeconds.Value, false));
        if (pc.AgentSessions.HasValue || pc.WorkUnits.HasValue)
        {
            // Either count being present is enough; both null-or-zero reads "No agent sessions".
            if ((pc.AgentSessions ?? 0) == 0 && (pc.WorkUnits ?? 0) == 0) facts.Add("No agent sessions");
            else
            {
                var a = new List<string>();
                if ((pc.AgentSessions ?? 0) > 0) a.Add(pc.AgentSessions == 1 ? "1 agent session" : N(pc.AgentSessions.Value) + " agent sessions");
                if ((pc.WorkUnits ?? 0) > 0) a.Add(pc.WorkUnits == 1 ? "1 command running" : N(pc.WorkUnits.Value) + " commands running");
                facts.Add(string.Join(", ", a) + " (all projects)");
                // WorkUnits is only set when some agent work is running.
                r.WorkUnits = pc.WorkUnits ?? 0;
            }
        }
        foreach (CapProvider pr in pc.Providers)
        {
            // An available provider reads like "Name 1.2 (ready)", leaving out the version when it
            // is empty; an unavailable one reads "Name not found".
            string prLine = pr.Available ? (pr.Name + (pr.Version.Length > 0 ? " " + pr.Version : "") + " (" + ProviderText(pr) + ")") : (pr.Name + " not found");
            facts.Add(prLine);
            r.ProviderLines.Add(prLine);
        }
        // All facts, provider lines included, form one line separated by " · ".
        r.Facts = string.Join(" · ", facts);
        return r;
    }

    internal static string ProviderText(CapProvider p)
    {
        // StateReason only refines the AUTHENTICATED, LAUNCHABLE and INSTALLED states; any unknown
        // state reads "installed, not verified".
        switch (p.State)
        {
            case "READY": return "ready";
            case "COMPATIBLE": return "turned off for agents on that computer";
            case "AUTHENTICATED": return p.StateReason == "NOT_COMPATIBLE" ? "signed in, this version does not work with GalsaTra" : "signed in, compatibility not verified";
            case "LAUNCHABLE": return p.StateReason == "NOT_SIGNED_IN" ? "GalsaTra can start it, not signed in" : "GalsaTra can start it, sign-in not verified";
            case "INSTALLED": return (p.StateReason == "STORE_APP" ? "Store app" : "installed") + "; takes assignments when open with GalsaTra; automatic start not in this version";
            default: return "installed, not verified";
        }
    }

    internal static string PartName(string k)
    {
        switch (k)
        {
            case "cpu": return "Free processor";
            case "ram": return "Free memory";
            case "idle": return "Nobody at the computer";
            case "power": return "Plugged in";
            case "work": return "No agent work running";
            // Unknown keys are shown as they are.
            default: return k;
        }
    }

    /// <summary>
    /// Adds group separators, so 12345 gives "12,345".
    /// </summary>
    internal static string N(int n) { return n.ToString("N0", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Math.Round rounds halves to even, so 42.5 gives "42%".
    /// </summary>
    internal static string Pct(double v) { return System.Math.Round(v).ToString("0", CultureInfo.InvariantCulture) + "%"; }

    internal static string Gb(double mb, bool unit = true)
    {
        // The switch to GB is at 1000 MB, but the division is by 1024, so 1000 MB shows "1.0 GB";
        // 10 GB and more show no decimal.
        if (mb < 1000) return System.Math.Round(mb).ToString("0", CultureInfo.InvariantCulture) + " MB";
        double gb = mb / 1024.0;
        string s = gb >= 10 ? gb.ToString("0", CultureInfo.InvariantCulture) : gb.ToString("0.0", CultureInfo.InvariantCulture);
        return unit ? s + " GB" : s;
    }

    internal static string Ago(int s, bool ago = true)
    {
        // Integer division truncates each unit: 3725 gives "1 h 2 min", and anything from a day up
        // shows whole days only, so 90061 gives "1 days".
        string t = s < 60 ? s + " s"
            : s < 3600 ? (s / 60) + " min"
            : s < 86400 ? (s / 3600) + " h " + ((s % 3600) / 60) + " min"
            : (s / 86400) + " days";
        return ago ? t + " ago" : t;
    }
}
