/*
 * Turns each project's capacity read, the chosen project's activity and today's workload census
 * into the rows, readiness checks and texts of the coworking page, and builds the short texts for
 * tasks waiting for a Start or a release. From is the entry point. It merges every successful
 * project read into one row per person and computer. It builds each row through Pc, which fills
 * platform, sparklines, running units and the RAM summary and then calls Ready for the checks. It
 * then sorts and groups the rows by person, appends members with no computer, and, only when one
 * project is chosen, calls Activity to fill the server-call and measured-work tables. The instance
 * fields are filled only by From and keep nothing between calls; the other static methods only
 * build strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalsaTra.App.Areas.Timeline;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// The display side of the Coworking page: turns the capacity, activity and census reads
/// the app already has into the rows and texts the page shows. Lives apart so it stays
/// checkable without starting Avalonia.</summary>
internal sealed class CoworkingModel
{
    public const string Title = "Coworking";
    public const string Lead =
        "Live monitoring of the computers connected to your projects: how busy each one is, what agent work is running and what the project is doing.";
    public const string StepNote =
        "This page only shows. A task reaches a computer only when an agent of the project proposes it " +
        "(coworking_propose_task), and only to a person who has not suspended their coworking on this project " +
        "(it is on by default). It never starts by itself: that person sees it here and presses Start, then it " +
        "runs with their own Claude Code or Codex, to analyse or propose changes.";
    public const string ScopeAll = "All my projects";
    public const string ComputersTitle = "Computers";
    public const string ActivityTitle = "Project activity";
    public const string ReadyTitle = "Ready for coworking";
    public const string ReadyLead =
        "For information: how free each computer is right now, by the measure of the workload census. " +
        "The agent that proposes a coworking task chooses the computer among those of people who have not " +
        "suspended coworking on this project, with Claude Code or Codex; GalsaTra lists them with the most " +
        "available first, and what the task needs (processor, memory, graphics card, tools, system) only moves " +
        "a computer up or down: a busy computer is never left out. The task starts only when its owner presses Start.";
    public const string MostAvailableNote =
        "\"Most available\" is the computer with the highest availability score right now: a task handed " +
        "to the most available computer goes there first, unless that computer is already running another task of the project.";
    public const string NotSharingFacts =
        "This computer has not sent its figures yet: GalsaTra shows none for it.";
    public const string ProjectOffFacts =
        "This person suspended their coworking on this project: GalsaTra shows no figures of their " +
        "computers here, and no task of this project is proposed to them.";
    public const string MineSuspendedFacts =
        "You suspended coworking on this project: this computer does not take part, and its figures " +
        "are not shown to anyone here.";
    public const string MineSuspendedReady = "This computer does not take part";
    public const string ProjectOffState = "Coworking suspended on this project";
    public const string WaitingTitle = "Waiting for your Start";
    public const string WaitingLead =
        "An agent of your project proposed these tasks to this computer. Nothing runs until you press Start: " +
        "then the task runs here with your own Claude Code or Codex and your own subscription, only to analyse " +
        "or propose changes. Decline, or no answer within 10 minutes, sends it back to whoever asked.";
    public const string StartButton = "Start";
    public const string DeclineButton = "Decline";
    public const string ReleaseTitle = "Results waiting for your review";
    public const string ReleaseLead =
        "A task ran on this computer and its result may carry something that should not leave it. Whoever asked " +
        "sees nothing of it until you press Release result; Reject deletes the result and they do the task " +
        "themselves. The review does not undo what the agent already read.";
    public const string ReleaseButton = "Release result";
    public const string RejectButton = "Reject";
    public const string ReleasedNote = "Released: whoever asked now sees the result.";
    public const string RejectedNote = "Rejected: the result was deleted.";
    public const string Starting = "Starting...";
    public const string Declined = "Declined: whoever asked does it themselves.";
    public const string ViewInstructionButton = "View exact instruction";
    public const string HideInstructionButton = "Hide instruction";
    public const string NoComputerFacts =
        "No computer of this person has shared its capacity with this project in the last 24 hours " +
        "(GalsaTra closed, or a version before 13.2.49.93).";
    public const string CallsTitle = "Server calls by tool";
    public const string CallsLead =
        "The calls of agents to GalsaTra's tools, measured by the server: in the last hour and today (UTC), with the median (p50) and slow (p95) duration and the errors.";
    public const string CallsManagersOnly = "Server calls are visible to the owner and the managers of the project.";
    public const string UnitsTitle = "Work measured today";
    public const string UnitsLead =
        "The work units measured on the computers today (UTC), by kind of work, with how good the measure is.";
    public const string UnitsManagersOnly = "The work measured today is visible to the owner and the managers of the project.";
    public const string StaleText = "Updating — the figures of today may be a little behind.";
    public const string NoCalls = "No server calls today.";
    public const string NoUnits = "No work units measured today.";
    public const string ChooseProjectForActivity = "Choose one project to see its activity.";
    public const string LoadingText = "Loading the computers of your projects...";
    public const string NoProjectTitle = "No project yet";
    public const string NoProjectText = "Coworking shows the computers of the people of your projects. Add a project first.";
    public const string RankNote =
        "Power, memory, processor and use only rank this computer: a task goes to the most available computer with Coworking on, and a busy computer is never left out.";

    public bool AllProjects;
    /// <summary>
    /// From always replaces this: with "noproject", a state taken from CapacityModel, "error",
    /// "empty" or "data".
    /// </summary>
    public string State = "loading";
    public string StateTitle = "";
    public string StateText = "";
    public string Updated = "";
    /// <summary>
    /// Set only when a single project is shown and the reads count more members without a computer
    /// than are listed as rows.
    /// </summary>
    public string Without = "";
    public bool ShowActivity;
    /// <summary>
    /// True only when the activity read answered Ok, even when it carried no running work.
    /// </summary>
    public bool WorkRead;
    /// <summary>
    /// Computer rows come first, grouped by person in sorted order, and members with no computer
    /// follow; SuspendedMine builds a replacement for one of these rows.
    /// </summary>
    public readonly List<CwPcRow> Rows = new List<CwPcRow>();
    public string CallsTotal = "";
    public string CallsNote = "";
    public string UnitsNote = "";
    /// <summary>
    /// Tools and Recipes are filled only by Activity, so they stay empty in the all-projects view.
    /// </summary>
    public readonly List<CwToolRow> Tools = new List<CwToolRow>();
    public readonly List<CwRecipeRow> Recipes = new List<CwRecipeRow>();

    /// <summary>This computer's row as shown while its owner has suspended coworking on the project.</summary>
    internal static CwPcRow SuspendedMine(CwPcRow r)
    {
        // The new row copies only identity from r (key, installation, platform, names and the
        // you/this-PC flags) and is marked NotSharing. Figures such as sparklines, the RAM summary
        // and the score are not carried over. Its new CapRow has no ScoreText, so ScoreOf gives it
        // -1 and it can never be picked as most available.
        var old = r.Base;
        var row = new CwPcRow { Key = r.Key, Installation = r.Installation, Platform = r.Platform, NotSharing = true,
            NoComputer = r.NoComputer, Sharing = ProjectOffState, ReadyText = MineSuspendedReady };
        row.Base = new CapRow
        {
            Person = old.Person, PersonTip = old.PersonTip, AvatarName = old.AvatarName, Initials = old.Initials,
            Computer = old.Computer, State = "NOT_SHARING", StateText = ProjectOffState, Facts = MineSuspendedFacts,
            FirstOfPerson = old.FirstOfPerson, IsYou = old.IsYou, ThisPc = old.ThisPc
        };
        // Running units and the project list survive, so the row still shows what work and which
        // projects the computer belongs to.
        row.Units.AddRange(r.Units);
        row.Projects.AddRange(r.Projects);
        // This is the row's only check and it is false; no other readiness check is added here.
        row.Checks.Add(new CwCheck { Key = "project", Label = "Coworking on this project", Ok = false, Detail = "suspended by you" });
        return row;
    }

    public static string WaitingElsewhere(IReadOnlyList<string> sites)
    {
        // A null or empty list yields an empty string. Two sites "A" and "B" give "Tasks also wait
        // for your Start in A, B: open the Coworking tab of that project."
        if (sites == null || sites.Count == 0) return "";
        return (sites.Count == 1 ? "A task also waits for your Start in " : "Tasks also wait for your Start in ") +
            string.Join(", ", sites) + ": open the Coworking tab of that project.";
    }

    /// <summary>
    /// An unknown code is shown as it stands; only a null or empty code falls back to the generic
    /// wording.
    /// </summary>
    public static string TriggerLabel(string code) => code switch
    {
        "OUTSIDE_READ_PATHS" => "it read files outside the folders the task declared",
        "SCOPE_DENIED" => "GalsaTra refused something the agent tried to reach",
        "SECRET_PATTERN" => "it looks like it contains a password, key or token",
        "PERSONAL_DATA" => "it looks like it contains personal data (IBAN, tax code, card number or email address)",
        "SENSITIVE_PROJECT" => "the project is marked sensitive",
        "REQUESTER_NOT_MANAGER" => "whoever asked is not an Owner or a Manager of the project",
        "BINARY_ATTACHMENTS" => "it has binary attachments",
        _ => !string.IsNullOrEmpty(code) ? code : "a review rule"
    };

    public static string ReleaseWhy(IReadOnlyList<string> triggers)
    {
        // A null list counts as empty. ["SCOPE_DENIED", "X"] gives "Held because GalsaTra refused
        // something the agent tried to reach; X."
        var labels = (triggers ?? Array.Empty<string>()).Select(TriggerLabel).ToList();
        return "Held because " + (labels.Count == 0 ? "a review rule applies" : string.Join("; ", labels)) + ".";
    }

    /// <summary>
    /// An empty or null requester reads as "someone".
    /// </summary>
    public static string ReleaseMeta(string requestedBy) =>
        "Asked by " + (string.IsNullOrEmpty(requestedBy) ? "someone" : requestedBy) + " · it ran on this computer";

    public static string WaitingOrderedBy(string accountable, string agent, string runtime, string computer)
    {
        var who = string.IsNullOrEmpty(accountable) ? "Unknown" : accountable;
        // Empty agent and runtime mean the task came from the app itself. An empty agent with
        // runtime "cli" reads "an agent (cli)", and agent "bot" with no runtime reads just "bot".
        var with = string.IsNullOrEmpty(agent) && string.IsNullOrEmpty(runtime)
            ? "no agent (from the GalsaTra app)"
            : (string.IsNullOrEmpty(agent) ? "an agent" : agent) + (string.IsNullOrEmpty(runtime) ? "" : " (" + runtime + ")");
        // Each of the three parts has its own fallback, so the sentence is always complete.
        return "Ordered by " + who + " · with " + with + " · from " + (string.IsNullOrEmpty(computer) ? "an unknown computer" : computer);
    }

    /// <summary>
    /// Unknown modes are shown raw; empty gives "Mode unknown". ProviderLabel below follows the
    /// same rule.
    /// </summary>
    public static string ModeLabel(string m) => m switch
    {
        "ANALYZE_ONLY" => "Analyse only",
        "PROPOSE_CHANGES" => "Propose changes (as text)",
        _ => !string.IsNullOrEmpty(m) ? m : "Mode unknown"
    };

    public static string ProviderLabel(string p) => p switch
    {
        "CLAUDE_CODE" => "Claude Code",
        "CODEX" => "Codex",
        _ => !string.IsNullOrEmpty(p) ? p : "Provider unknown"
    };

    public static string WaitingMeta(string requestedBy, string via, string mode, string provider, string quotaOwner, string deadlineLocal)
    {
        // Only via "AGENT" adds "(their agent)". The quota owner is appended in parentheses after
        // "Quota: yours", and the Start-by part appears only when a local deadline is given.
        var who = string.IsNullOrEmpty(requestedBy) ? "Someone" : requestedBy;
        return "Asked by " + who + (via == "AGENT" ? " (their agent)" : "") + " · " + ModeLabel(mode) + " · " +
            ProviderLabel(provider) + " · Quota: yours" + (string.IsNullOrEmpty(quotaOwner) ? "" : " (" + quotaOwner + ")") +
            (string.IsNullOrEmpty(deadlineLocal) ? "" : " · Start by " + deadlineLocal);
    }

    /// <summary>
    /// <paramref name="perProject"/> holds the capacity read of each project; <paramref name="activity"/>
    /// and <paramref name="today"/> belong to the chosen project and are used only when not showing all projects.
    /// </summary>
    public static CoworkingModel From(IList<KeyValuePair<string, ContributorsCapacity>> perProject,
        CoworkingActivity? activity, WorkloadCensus today, TimeZoneInfo zone, bool allProjects)
    {
        var model = new CoworkingModel { AllProjects = allProjects };
        // No projects at all: the page shows the no-project state and no rows.
        if (perProject == null || perProject.Count == 0)
        {
            model.State = "noproject";
            model.StateTitle = NoProjectTitle;
            model.StateText = NoProjectText;
            return model;
        }

        // Only reads that exist and answered Ok feed the rows. When none did, the first project's
        // read, run through CapacityModel, decides the shown state and texts.
        var live = perProject.Where(kv => kv.Value != null && kv.Value.Ok).ToList();
        if (live.Count == 0)
        {
            var first = CapacityModel.From(perProject[0].Value, zone);
            model.State = first.State;
            model.StateTitle = first.StateTitle;
            model.StateText = first.StateText;
            // A "loading" or "data" state from that read would not fit, because no read is live,
            // so it is shown as "error".
            if (model.State == "loading" || model.State == "data") model.State = "error";
            return model;
        }

        // The newest generation time across live reads is used. DateTime.MinValue means none was
        // known and leaves Updated empty. The stored value is taken as UTC, and a null zone falls
        // back to UTC: 14:03:07 UTC in a UTC+2 zone shows "Updated 16:03:07".
        var generated = live.Max(kv => kv.Value.GeneratedUtc);
        if (generated != DateTime.MinValue)
            model.Updated = "Updated " + TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(generated, DateTimeKind.Utc),
                zone ?? TimeZoneInfo.Utc).ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        // A failed or missing activity read gives an empty list, not null. In the single-project
        // view, Ram then reports that no agent work was measured, rather than asking to choose a
        // project.
        var activityRunning = activity != null && activity.Ok ? activity.Running : new List<CwRunningUnit>();
        // byKey holds one row per key and order keeps first-seen order. reached keeps the person
        // first seen for each key. without keeps one entry per member with no computer, and the
        // first occurrence wins.
        var byKey = new Dictionary<string, CwPcRow>(StringComparer.Ordinal);
        var order = new List<string>();
        var reached = new Dictionary<string, CapPerson>(StringComparer.Ordinal);
        var without = new Dictionary<string, CapPerson>(StringComparer.Ordinal);
        foreach (var kv in live)
        {
            foreach (var person in kv.Value.People)
            {
                foreach (var pc in person.Pcs)
                {
                    // The key is the person ref (or label when there is none), a "|", then an
                    // identity part. In the single-project view that part is the installation.
                    // Otherwise every not-sharing computer of a person collapses into one
                    // "~not-sharing" row, and the rest merge by workstation name, or by
                    // installation when there is no name. A person "p1" whose workstation "WS1"
                    // appears in projects A and B so gets one row "p1|WS1" listing both projects.
                    var key = (person.PersonRef.Length > 0 ? person.PersonRef : person.Label) + "|" +
                        (!allProjects && pc.Installation.Length > 0 ? pc.Installation :
                         pc.State == "NOT_SHARING" ? "~not-sharing" :
                         pc.WorkstationName.Length > 0 ? pc.WorkstationName : pc.Installation);
                    if (!byKey.TryGetValue(key, out var row))
                    {
                        // In the all-projects view, units is null, so the row lists no running
                        // work and its RAM text asks to choose a project.
                        row = Pc(person, pc, allProjects ? null : activityRunning.Where(u => u.Installation == pc.Installation).ToList());
                        byKey[key] = row;
                        order.Add(key);
                        reached[key] = person;
                    }
                    else if (pc.Online && !row.Base.Online)
                    {
                        // The same installation seen by two of the person's devices: keep the
                        // online reading; the other device's projects are kept too.
                        var projects = row.Projects.ToList();
                        // The project list is copied before the rebuild and added back, so
                        // projects gathered from earlier readings are not lost.
                        row = Pc(person, pc, null);
                        row.Projects.AddRange(projects);
                        byKey[key] = row;
                    }
                    // The identity is the installation, so a PC that moves between workstations
                    // keeps its page; only a row built from another project's reading may carry
                    // no installation.
                    row.Key = row.Installation.Length > 0 ? row.Installation : key;
                    // Each project name is added once per row however many of its readings land on
                    // the same key.
                    if (!row.Projects.Contains(kv.Key)) row.Projects.Add(kv.Key);
                }
            }
            foreach (var no in kv.Value.WithoutPeople)
            {
                // Members without a computer are keyed like computer rows, by ref or else label,
                // so the check against shownPeople matches.
                var key = no.PersonRef.Length > 0 ? no.PersonRef : no.Label;
                if (!without.ContainsKey(key)) without[key] = no;
            }
        }

        // People with at least one computer row; they are not listed again as having no computer.
        var shownPeople = new HashSet<string>(reached.Values.Select(p => p.PersonRef.Length > 0 ? p.PersonRef : p.Label), StringComparer.Ordinal);
        var rows = order.Select(k => byKey[k]).ToList();
        // Online rows sort first (0), then offline sharing rows (1), then not-sharing rows (2).
        // Within a group, a higher score comes first, with -1 for none, then the person's name
        // ignoring case.
        rows = rows.OrderBy(r => r.Base.Online ? 0 : r.NotSharing ? 2 : 1).ThenByDescending(r => ScoreOf(r))
            .ThenBy(r => r.Base.Person, StringComparer.OrdinalIgnoreCase).ToList();
        // Only in the all-projects view: the best row is the online one with the highest
        // non-negative score. The strict comparison lets the earlier row in sort order win a tie,
        // and with no candidate every row gets false.
        if (allProjects)
        {
            CwPcRow? best = null;
            foreach (var r in rows)
                if (r.Base.Online && ScoreOf(r) >= 0 && (best == null || ScoreOf(r) > ScoreOf(best))) best = r;
            foreach (var r in rows) r.Base.MostAvailable = ReferenceEquals(r, best);
        }

        var firstOfPerson = new HashSet<string>(StringComparer.Ordinal);
        var ordered = new List<CwPcRow>();
        // Rows are regrouped by person in the order each person first appears, so a person's
        // computers stay together at the position of their best row. Sorted A1, B1, A2 becomes A1,
        // A2, B1.
        foreach (var who in rows.Select(r => r.Base.Person).Distinct())
            foreach (var row in rows.Where(x => x.Base.Person == who)) ordered.Add(row);
        // HashSet.Add returns true only the first time, so only a person's first row gets
        // FirstOfPerson.
        foreach (var row in ordered) row.Base.FirstOfPerson = firstOfPerson.Add(row.Base.Person);
        model.Rows.AddRange(ordered);

        // Members with no computer are appended after all computer rows, each marked as the first
        // (and only) row of its person.
        foreach (var kv in without)
        {
            if (shownPeople.Contains(kv.Key)) continue;
            var cap = new CapRow
            {
                Person = kv.Value.Label + (kv.Value.IsYou ? " (you)" : ""),
                PersonTip = kv.Value.FullName.Length > 0 && kv.Value.FullName != kv.Value.Label ? kv.Value.FullName : "",
                AvatarName = kv.Value.FullName.Length > 0 ? kv.Value.FullName : kv.Value.Label,
                StateText = "No computer connected", State = "NO_COMPUTER", FirstOfPerson = true, IsYou = kv.Value.IsYou
            };
            cap.Initials = GalsaTra.App.Areas.Account.AccountTexts.Initials(cap.AvatarName);
            cap.Facts = NoComputerFacts;
            var row = new CwPcRow { Base = cap, NoComputer = true, Sharing = "Not sharing" };
            row.Checks.Add(new CwCheck { Key = "sharing", Label = "Coworking on", Ok = false, Detail = "no computer of this person sent its figures" });
            row.ReadyText = "Not ready: no computer shares its capacity";
            model.Rows.Add(row);
        }

        // omitted totals the members without a computer across live reads, and the listed ones are
        // subtracted. With 3 omitted and 1 listed, the text reads "2 more members have no computer
        // connected."
        var omitted = live.Sum(kv => kv.Value.WithoutComputer);
        var shownWithout = without.Count;
        if (!allProjects && omitted > shownWithout)
            model.Without = omitted - shownWithout == 1
                ? "1 more member has no computer connected."
                : CapacityModel.N(omitted - shownWithout) + " more members have no computer connected.";

        // The page is "empty" only when there are neither computer rows nor no-computer rows.
        model.State = model.Rows.Count == 0 ? "empty" : "data";
        if (model.State == "empty")
        {
            model.StateTitle = "No computer connected";
            model.StateText = "Nobody who takes part in this project's coworking has GalsaTra open now. Each person suspends or resumes their own coworking in the project's Coworking tab.";
        }
        model.ShowActivity = !allProjects;
        model.WorkRead = activity != null && activity.Ok;
        if (!allProjects)
            Activity(model, activity, today);
        return model;
    }

    /// <summary>
    /// The score is read back from the shown text: "Score 72 (high)" takes the first word after
    /// "Score " and gives 72. Any other text, including an empty one, gives -1, which sorts last
    /// and never wins most available.
    /// </summary>
    private static int ScoreOf(CwPcRow r)
    {
        if (r.Base.ScoreText.StartsWith("Score ", StringComparison.Ordinal) &&
            int.TryParse(r.Base.ScoreText.Substring(6).Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            return n;
        return -1;
    }

    /// <summary>
    /// Not-sharing rows return early with one false check and never reach Ready. Sharing rows get
    /// platform, sparklines, units and RAM only when online with capacity, and always go through
    /// Ready.
    /// </summary>
    internal static CwPcRow Pc(CapPerson p, CapPc pc, List<CwRunningUnit>? units)
    {
        // CapacityModel.Row carries its facts ("Private, from …, collected …"), which on
        // the relationship pages are follow-able links to other screens; on a page of its
        // own they read as a button that does nothing, so these rows take the plain text.
        var row = new CwPcRow { Base = CapacityModel.Row(p, pc, true), Installation = pc.Installation,
            NotSharing = pc.State == "NOT_SHARING" };
        row.Sharing = row.NotSharing ? "Not sharing" : "Sharing on";
        if (row.NotSharing)
        {
            // Either the project list (coworking off for the whole project) or this PC's own
            // capability on it (local coworking off on its computer). The row's State already
            // names the reason; the check line says who decided it.
            var projectOff = pc.NotSharingReason == "PROJECT_COWORKING_OFF" ||
                             (p.CoworkingOn == false && pc.NotSharingReason != "PC_SHARING_OFF");
            if (projectOff)
            {
                row.Base.StateText = ProjectOffState;
                row.Sharing = ProjectOffState;
                row.Base.Facts = ProjectOffFacts;
                row.Checks.Add(new CwCheck { Key = "project", Label = "Coworking on this project", Ok = false, Detail = "suspended by this person" });
                row.ReadyText = "Not ready: coworking is suspended on this project";
                return row;
            }
            // Any other not-sharing case is treated as the computer not having sent figures yet.
            row.Base.Facts = NotSharingFacts;
            row.Checks.Add(new CwCheck { Key = "sharing", Label = "Coworking on", Ok = false, Detail = "no figures from this computer yet" });
            row.ReadyText = "Not ready: no figures from this computer yet";
            return row;
        }
        // Offline rows, or rows without capacity, keep an empty platform, no sparklines and no RAM
        // summary, and go straight to Ready.
        if (pc.HasCapacity && pc.Online)
        {
            var os = new List<string>();
            // "WINDOWS", "11" and "X64" read "Windows 11 · x64"; a version without a family is not
            // shown.
            if (pc.OsFamily.Length > 0) os.Add(Os(pc.OsFamily) + (pc.OsVersion.Length > 0 ? " " + pc.OsVersion : ""));
            if (pc.Architecture.Length > 0) os.Add(Arch(pc.Architecture));
            row.Platform = string.Join(" · ", os);
            foreach (var h in pc.History)
            {
                // A CPU point is the minute's average over 100, clamped to 0..1. A RAM point is
                // one minus the minute's lowest available RAM over total RAM, clamped the same
                // way. Missing values stay null so the sparkline shows a gap and does not show
                // zero.
                row.CpuSpark.Add(h.CpuAvg == null ? null : Math.Max(0, Math.Min(1, h.CpuAvg.Value / 100.0)));
                row.RamSpark.Add(h.RamAvailableMinMb != null && pc.RamTotalMb != null && pc.RamTotalMb.Value > 0
                    ? Math.Max(0, Math.Min(1, 1 - h.RamAvailableMinMb.Value / pc.RamTotalMb.Value)) : null);
            }
            // The tooltip counts every minute of history, but the average, highest and lowest
            // figures use only minutes that carry a value.
            if (row.CpuSpark.Count > 0)
            {
                var withCpu = pc.History.Where(h => h.CpuAvg != null).Select(h => h.CpuAvg!.Value).ToList();
                var withRam = pc.History.Where(h => h.RamAvailableMinMb != null).Select(h => h.RamAvailableMinMb!.Value).ToList();
                row.SparkTip = "Last hour, one point a minute (" + pc.History.Count + " minutes)." +
                    (withCpu.Count > 0 ? " CPU average " + CapacityModel.Pct(withCpu.Average()) + ", highest minute " + CapacityModel.Pct(withCpu.Max()) + "." : "") +
                    (withRam.Count > 0 ? " Lowest free RAM " + CapacityModel.Gb(withRam.Min(), true) + "." : "");
            }
            if (units != null)
                foreach (var u in units.OrderBy(x => x.StartedUtc))
                    row.Units.Add(Unit(u));
            // The same unit list goes to Ram; null in the all-projects view changes its closing
            // sentence.
            row.RamSummary = Ram(pc, units);
        }
        Ready(row, pc);
        return row;
    }

    internal static string Unit(CwRunningUnit u)
    {
        // Parts run recipe (with process family), running time, CPU, then RAM, joined by " · ".
        var parts = new List<string> { WorkloadText.Recipe(u.RecipeId) + (u.ProcessFamily.Length > 0 ? " (" + u.ProcessFamily + ")" : "") };
        if (u.RunningSeconds.HasValue) parts.Add("running " + WorkloadText.Seconds(u.RunningSeconds.Value));
        if (u.AvgCpuPercent.HasValue) parts.Add("CPU " + CapacityModel.Pct(u.AvgCpuPercent.Value) + " of the machine");
        if (u.PeakRamMb.HasValue) parts.Add("RAM " + CapacityModel.Gb(u.PeakRamMb.Value, true));
        // "partial measure" is added only when at least one of CPU or RAM was measured; with
        // neither, the "not measured yet" note takes its place.
        if (!u.AvgCpuPercent.HasValue && !u.PeakRamMb.HasValue) parts.Add("CPU and RAM not measured yet");
        else if (string.Equals(u.Quality, "PARTIAL", StringComparison.OrdinalIgnoreCase)) parts.Add("partial measure");
        return string.Join(" · ", parts);
    }

    internal static string Ram(CapPc pc, List<CwRunningUnit>? units)
    {
        // A missing or non-positive total, or a missing free figure, gives only "RAM not
        // measured."
        if (pc.RamAvailableMb == null || pc.RamTotalMb == null || pc.RamTotalMb.Value <= 0) return "RAM not measured.";
        // used is total minus free, floored at zero. measured sums the peak RAM of units that have
        // one. With 16384 MB total, 6144 free and one unit peaking at 2048, used is 10240, and
        // 2048 goes to agent work and 8192 to everything else.
        var used = Math.Max(0, pc.RamTotalMb.Value - pc.RamAvailableMb.Value);
        var attributed = units == null ? new List<CwRunningUnit>() : units.Where(u => u.PeakRamMb != null).ToList();
        var measured = attributed.Sum(u => u.PeakRamMb!.Value);
        var s = "RAM: " + CapacityModel.Gb(pc.RamAvailableMb.Value, true) + " free of " + CapacityModel.Gb(pc.RamTotalMb.Value, true) +
            ", " + CapacityModel.Gb(used, true) + " in use";
        if (pc.Pressure == "ELEVATED") s += " (memory pressure)";
        else if (pc.Pressure == "CRITICAL") s += " (memory pressure critical)";
        s += ". ";
        // The share of everything else is floored at zero, because peak figures can exceed what is
        // in use now.
        if (attributed.Count > 0)
            s += CapacityModel.Gb(measured, true) + " by the agent work running here (measured), " +
                 CapacityModel.Gb(Math.Max(0, used - measured), true) + " by everything else on this computer.";
        else if (units == null) s += "Choose one project to see the agent work running here.";
        else if (units.Count > 0) s += "The agent work running here has no RAM measure yet.";
        else s += "None of it by agent work measured by GalsaTra.";
        return s + " GalsaTra does not see which other programs use it: version 1 has no breakdown by kind of program.";
    }

    internal static void Ready(CwPcRow row, CapPc pc)
    {
        // Ready is reached only for sharing rows, so the sharing check added first is always true.
        var checks = row.Checks;
        checks.Add(new CwCheck { Key = "sharing", Label = "Coworking on", Ok = true });
        var measured = pc.Online && pc.HasCapacity;
        checks.Add(new CwCheck { Key = "online", Label = "Online now", Ok = pc.Online,
            Detail = pc.Online ? "" : pc.SecondsSince != null ? "last seen " + CapacityModel.Ago(pc.SecondsSince.Value, true) : "not seen" });
        // Offline or unmeasured: the provider check stays unknown and still counts toward the
        // verdict, while power, RAM, processor and use are informative only. An offline row so
        // gets "Not ready: online now (and 1 not measured)".
        var off = measured ? ""  : "not measured while offline";
        if (!measured)
        {
            checks.Add(new CwCheck { Key = "provider", Label = CheckLabel("provider"), Ok = null, Detail = off });
            foreach (var k in new[] { "power", "ram", "cpu", "idle" })
                checks.Add(new CwCheck { Key = k, Label = CheckLabel(k), Ok = null, Info = true, Detail = off });
        }
        else
        {
            var available = pc.Providers.Where(x => x.Available).ToList();
            var ready = available.Where(x => x.State == "READY").Select(x => x.Name).ToList();
            // A provider with no state yet, a launchable one that is signed in or an authenticated
            // one that is compatible may still run: the check then stays unknown rather than false.
            var runnable = available.Any(x => x.State == "" ||
                (x.State == "LAUNCHABLE" && x.StateReason != "NOT_SIGNED_IN") ||
                (x.State == "AUTHENTICATED" && x.StateReason != "NOT_COMPATIBLE"));
            // No provider reported gives unknown and "not measured". Any READY provider gives true
            // and their names joined by "and". A provider that may still run gives unknown, and
            // otherwise the check is false. Details list each available provider's state, or say
            // that none is installed.
            checks.Add(new CwCheck
            {
                Key = "provider", Label = CheckLabel("provider"),
                Ok = pc.Providers.Count == 0 ? null : ready.Count > 0 ? true : runnable ? null : false,
                Detail = pc.Providers.Count == 0 ? "not measured" : ready.Count > 0 ? string.Join(" and ", ready) :
                    available.Count == 0 ? "neither is installed" : string.Join("; ", available.Select(x => x.Name + ": " + CapacityModel.ProviderText(x)))
            });
            checks.Add(new CwCheck { Key = "power", Label = CheckLabel("power"), Info = true,
                Detail = pc.OnAc == null ? "not measured" : pc.OnAc.Value ? "plugged in" : "on battery" + (pc.BatteryPercent != null ? " " + CapacityModel.Pct(pc.BatteryPercent.Value) : "") });
            checks.Add(new CwCheck { Key = "ram", Label = CheckLabel("ram"), Info = true,
                Detail = pc.RamAvailableMb == null ? "not measured" : CapacityModel.Gb(pc.RamAvailableMb.Value, true) + " free" + (pc.Pressure == "CRITICAL" ? ", memory pressure critical" : "") });
            checks.Add(new CwCheck { Key = "cpu", Label = CheckLabel("cpu"), Info = true,
                Detail = pc.CpuPercent != null ? CapacityModel.Pct(pc.CpuPercent.Value) + " busy" : "not measured" });
            // Under 60 idle seconds counts as in use now; otherwise the idle time is shown as an
            // age.
            checks.Add(new CwCheck { Key = "idle", Label = CheckLabel("idle"), Info = true,
                Detail = pc.IdleSeconds == null ? "not measured" : pc.IdleSeconds.Value < 60 ? "in use now" : "idle " + CapacityModel.Ago((int)pc.IdleSeconds.Value, false) });
        }
        // Processor, power, memory and use only rank the computer (the availability score):
        // the verdict rests on sharing, being online and the provider; the rest are shown, not part of it.
        var conditions = checks.Where(x => !x.Info).ToList();
        row.Ready = conditions.All(x => x.Ok == true);
        // Failing labels are lower-cased at the first letter, so "Online now" reads "online now";
        // the provider gets its own phrase.
        var failing = conditions.Where(x => x.Ok == false).Select(x => x.Key == "provider"
            ? "no Claude Code or Codex ready to run" : char.ToLowerInvariant(x.Label[0]) + x.Label.Substring(1)).ToList();
        var unknown = conditions.Count(x => x.Ok == null);
        if (row.Ready) row.ReadyText = "Ready for coworking: every condition is met";
        else if (failing.Count > 0) row.ReadyText = "Not ready: " + string.Join(", ", failing) + (unknown > 0 ? " (and " + unknown + " not measured)" : "");
        else if (measured && unknown == 1 && pc.Providers.Count > 0) row.ReadyText = "Not verified: " + conditions.First(x => x.Ok == null).Detail;
        else row.ReadyText = "Not known: " + unknown + (unknown == 1 ? " condition is" : " conditions are") + " not measured";
    }

    /// <summary>
    /// Unknown keys are returned as they stand.
    /// </summary>
    internal static string CheckLabel(string k) => k switch
    {
        "provider" => "Claude Code or Codex ready to run",
        "power" => "Power",
        "ram" => "RAM",
        "cpu" => "Processor",
        "idle" => "Use",
        _ => k
    };

    /// <summary>
    /// Any token not listed, including an empty one, reads as a generic system; Arch below does the
    /// same for architectures.
    /// </summary>
    private static string Os(string familyToken) => familyToken switch
    {
        "WINDOWS" => "Windows",
        "MACOS" => "macOS",
        "LINUX" => "Linux",
        _ => "Other system"
    };

    private static string Arch(string architecture) => architecture switch
    {
        "X64" => "x64",
        "ARM64" => "Arm64",
        "X86" => "x86",
        _ => "other architecture"
    };

    /// <summary>"SERVER_TOOL_FIND_TASKS" shown as the tool's own lower-case name.</summary>
    internal static string Tool(string recipe)
    {
        // Null becomes empty, and ids without the prefix are only lower-cased.
        var t = recipe ?? "";
        if (t.StartsWith("SERVER_TOOL_", StringComparison.Ordinal)) t = t.Substring(12);
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// Called only for a single project; activity and today may still be null, and every branch
    /// below checks for that.
    /// </summary>
    private static void Activity(CoworkingModel m, CoworkingActivity activity, WorkloadCensus today)
    {
        var haveCalls = activity != null && activity.Ok && activity.HasCalls;
        var haveToday = today != null && today.Ok;
        // Census entries that count server calls are the ones marked SERVER_CALLS, or unmarked
        // with the server-tool prefix. The filter at the units table is the exact complement, so
        // each census entry lands in exactly one table.
        var todayKinds = haveToday
            ? today!.Recipes.Where(r => r.MeasuredBy == "SERVER_CALLS" || (r.MeasuredBy.Length == 0 && r.RecipeId.StartsWith("SERVER_TOOL_", StringComparison.Ordinal))).ToList()
            : new List<CensusRecipe>();
        if (!haveCalls && !haveToday)
        {
            // && binds tighter than ||: the note shows when the activity read names MANAGER_ONLY
            // or the census was forbidden, and is empty otherwise.
            m.CallsNote = activity != null && activity.Ok && activity.CallsReason == "MANAGER_ONLY" || today != null && today.Forbidden
                ? CallsManagersOnly : "";
        }
        else
        {
            if (haveCalls)
            {
                // With 12 calls, 2 failed and 1 server error, the line starts "Last hour: 12 calls
                // · 2 failed (1 server error)", before the durations and the truncation note. Zero
                // calls omit the errors part.
                var one = activity!.CallsTotal;
                m.CallsTotal = "Last hour: " + WorkloadText.Count(one.Calls) + (one.Calls == 1 ? " call" : " calls") +
                    (one.Calls > 0 ? " · " + (one.Failed == 0 ? "no errors" : WorkloadText.Count(one.Failed) + (one.Failed == 1 ? " failed" : " failed") + (one.Http5xx > 0 ? " (" + WorkloadText.Count(one.Http5xx) + " server " + (one.Http5xx == 1 ? "error" : "errors") + ")" : "")) : "") +
                    (one.P50Ms != null ? " · p50 " + WorkloadText.Duration(one.P50Ms.Value) : "") +
                    (one.P95Ms != null ? " · p95 " + WorkloadText.Duration(one.P95Ms.Value) : "") +
                    (activity.CallsTruncated ? " · only the latest calls of a very busy day are counted" : "");
            }

            // Tool ids come first from last-hour stats in their given order, then from today's
            // kinds by run count descending, with no duplicates.
            var ids = new List<string>();
            if (haveCalls) foreach (var s in activity!.CallsByTool) if (!ids.Contains(s.RecipeId)) ids.Add(s.RecipeId);
            foreach (var r in todayKinds.OrderByDescending(r => r.ExecutionCount ?? 0)) if (!ids.Contains(r.RecipeId)) ids.Add(r.RecipeId);
            foreach (var id in ids)
            {
                // Each row joins both sources: durations prefer the last-hour figures and fall
                // back to today's wall times.
                var s = haveCalls ? activity!.CallsByTool.FirstOrDefault(x => x.RecipeId == id) : null;
                var r = todayKinds.FirstOrDefault(x => x.RecipeId == id);
                var p50 = s != null && s.P50Ms != null ? s.P50Ms : r?.P50WallTimeMs;
                var p95 = s != null && s.P95Ms != null ? s.P95Ms : r?.P95WallTimeMs;
                // Errors show "—" without last-hour stats; today's failure count is appended when
                // known.
                var errors = s != null ? (s.Failed == 0 ? "0" : WorkloadText.Count(s.Failed) + (s.Http5xx > 0 ? " (" + WorkloadText.Count(s.Http5xx) + " 5xx)" : "")) : "—";
                if (r != null && r.FailureCount != null) errors += " · " + WorkloadText.Count(r.FailureCount.Value) + " today";
                m.Tools.Add(new CwToolRow
                {
                    Tool = Tool(id),
                    LastHour = s != null ? WorkloadText.Count(s.Calls) : haveCalls ? "0" : "—",
                    Today = r != null && r.ExecutionCount != null ? WorkloadText.Count(r.ExecutionCount.Value) : haveToday ? "0" : "—",
                    P50 = p50 != null ? WorkloadText.Duration(p50.Value) : "—",
                    P95 = p95 != null ? WorkloadText.Duration(p95.Value) : "—",
                    Errors = errors
                });
            }
            // The later read-error note overrides these when last-hour calls exist but the census
            // failed for a reason other than forbidden or not offered.
            if (m.Tools.Count == 0) m.CallsNote = NoCalls;
            else if (!haveToday && today != null && today.Forbidden) m.CallsNote = "";
            if (!haveToday && haveCalls && today != null && !today.Forbidden && !today.NotOffered)
                m.CallsNote = "The figures of today could not be read: " + (today.Error.Length > 0 ? today.Error : "no answer from GalsaTra.");
        }

        if (haveToday)
        {
            // Measured-work entries run by run count descending, then by id in ordinal order, so
            // ties keep a fixed order.
            foreach (var r in today!.Recipes
                .Where(r => r.MeasuredBy != "SERVER_CALLS" && !(r.MeasuredBy.Length == 0 && r.RecipeId.StartsWith("SERVER_TOOL_", StringComparison.Ordinal)))
                .OrderByDescending(r => r.ExecutionCount ?? 0).ThenBy(r => r.RecipeId, StringComparer.Ordinal).ToList())
            {
                var parts = new List<string>();
                // Quality counts follow WorkloadText.QualityOrder, and zero counts are skipped.
                foreach (var q in WorkloadText.QualityOrder) if (r.Quality.TryGetValue(q, out var n) && n > 0) parts.Add(WorkloadText.Quality(q) + " " + WorkloadText.Count(n));
                m.Recipes.Add(new CwRecipeRow
                {
                    Recipe = WorkloadText.Recipe(r.RecipeId),
                    Runs = r.ExecutionCount != null ? WorkloadText.Count(r.ExecutionCount.Value) : "—",
                    Failed = r.FailureCount != null ? WorkloadText.Count(r.FailureCount.Value) : "—",
                    Quality = parts.Count > 0 ? string.Join(" · ", parts) : "—"
                });
            }
            m.UnitsNote = m.Recipes.Count == 0 ? NoUnits : "";
            // The stale text is added to any note, so an empty table that is also stale shows both
            // sentences.
            if (today!.IsStale)
                m.UnitsNote = (m.UnitsNote.Length > 0 ? m.UnitsNote + " " : "") + StaleText;
            // Returning here keeps the fallback note below from overwriting the note just set.
            return;
        }
        // Without today's census, the note says the measure is for managers only, or reports the
        // read error; a census that is not offered leaves the note empty.
        m.UnitsNote = today != null && today.Forbidden ? UnitsManagersOnly
            : today != null && !today.NotOffered && today.Error.Length > 0 ? "The work measured today could not be read: " + today.Error : "";
    }
}
