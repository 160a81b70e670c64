/*
 * Builds the English text of Coworking activity cards from CwAssignment records and decides which
 * of them belong to a given computer. On matches an assignment to a computer, either by
 * workstation key or by person when that end has no workstation yet. For and UnplacedCount use it
 * to collect the cards for one computer and to count open items placed nowhere. Dispatch derives a
 * single dispatch state that Status and DispatchText both branch on, and Card puts every formatted
 * line together through one optional time formatter. The sealed row classes at the end only hold
 * values for the computer, tool and recipe tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// One Coworking activity, as the lines of its card.
/// </summary>
internal sealed class CwActivityCard
{
    public string Id = "";
    public string Title = "";
    public string Direction = "";
    public string Status = "";
    /// <summary>success | primary | warning | danger | neutral: colours the status.</summary>
    public string StatusKind = "";
    public string RequestedBy = "";
    public string AssignedTo = "";
    public string Acceptance = "";
    public string Execution = "";
    public string Started = "";
    public string Progress = "";
    public string ProgressNote = "";
    public string Updated = "";
    public string Result = "";
    public string Impediment = "";
    public string Limited = "";
    /// <summary>
    /// The state of the dispatching, said clearly: FINDING AN AVAILABLE AGENT,
    /// ASSIGNED, QUEUED, RUNNING, COMPLETED, FAILED and why.
    /// </summary>
    public string Dispatch = "";
    /// <summary>
    /// Copied from the viaPerson flag of On by Card: true when the match came through the person
    /// and not through a workstation.
    /// </summary>
    public bool NotOnAComputerYet;
    /// <summary>
    /// Yields the detail lines in a fixed order and drops every empty one, so a builder that
    /// returns "" simply hides its line. Id, Title, Direction, Status and StatusKind are never
    /// among these lines.
    /// </summary>
    public IEnumerable<string> Lines()
    {
        return new[] { RequestedBy, AssignedTo, Acceptance, Execution,
            Started, Progress, ProgressNote, Updated, Dispatch,
            Result, Impediment, Limited }
            .Where(x => !string.IsNullOrEmpty(x));
    }
}

internal static class CoworkingDashboard
{
    /// <summary>The single title of the one activity of Coworking that is shown.</summary>
    public const string ActivityTitle = "Coworking activity";

    /// <summary>What this activity is, in one sentence.</summary>
    public const string ActivityLead = "Work that agents passed to each other "
        + "through GalsaTra, on this computer. The colleague's own sessions are not "
        + "Coworking and are not listed.";

    public const string NoActivity = "No Coworking activity on this computer.";

    public const string BoardNotRead = "GalsaTra could not read the Coworking activity right now.";

    /// <summary>The first reading of the activity is still running: do not say there is no activity yet.</summary>
    public const string BoardReading = "Reading the Coworking activity...";

    public const string NotOnAComputerYet = "Not on a specific computer yet";

    /// <summary>Some activities are not visible details but who is their other end.</summary>
    public const string LimitedNote = "Only the people of this assignment see its details.";

    public const string NoColleaguePc = "No colleague's computer is in this project's coworking network right now.";

    public const string ThisDeviceUnknown = "GalsaTra could not tell which computer is this one: no computer is hidden.";

    public const string OfflineNoFigures = "Offline: no current processor or memory figures.";
    public const string OfflineActivity = "This computer is offline: the activity below is the last GalsaTra knows.";

    /// <summary>
    /// Chooses singular or plural wording: 1 gives "1 Coworking activity is not on a computer…",
    /// and 3 gives "3 Coworking activities are not on a computer…". Zero takes the plural form.
    /// </summary>
    public static string Unplaced(int n)
    {
        return (n == 1
            ? "1 Coworking activity is"
            : n + " Coworking activities are")
            + " not on a computer in the network right now.";
    }

    public const string OwnerLabel = "Owner";
    public const string SystemLabel = "System";
    public const string StateLabel = "State";
    public const string ComputerLabel = "Computer";
    public const string AvailabilityLabel = "Availability";

    /// <summary>
    /// Whether an assignment is on the computer <paramref name="key"/>, or on its
    /// person while no computer of that end is known yet.
    /// </summary>
    public static bool On(CwAssignment? a, string key, string personRef, out bool viaPerson)
    {
        // Cleared first so that every false return, and every direct workstation match, leaves
        // viaPerson false.
        viaPerson = false;
        if (a is null || string.IsNullOrEmpty(key)) return false;
        // A workstation match on either end wins at once, so a computer sees both what it runs and
        // what it asked for.
        if (a.ExecutorWorkstation == key || a.RequesterWorkstation == key) return true;
        if (string.IsNullOrEmpty(personRef)) return false;
        // The person fallback counts an end only while that end has no workstation. With
        // ExecutorWorkstation "" and AssigneeRef equal to personRef, the result is true and
        // viaPerson is true. && binds tighter than ||, so each side pairs one empty workstation
        // with its own person.
        bool asPerson =
            a.ExecutorWorkstation.Length == 0 && a.AssigneeRef == personRef ||
            a.RequesterWorkstation.Length == 0 && a.RequesterRef == personRef;
        viaPerson = asPerson;
        return viaPerson;
    }

    /// <summary>
    /// Each pair holds the assignment and whether it matched only through the person. Final
    /// assignments are not filtered out here. A null or failed board gives an empty list.
    /// </summary>
    public static List<KeyValuePair<CwAssignment, bool>> For(CwBoard b, string key, string personRef)
    {
        var o = new List<KeyValuePair<CwAssignment, bool>>();
        if (b is null || !b.Ok) return o;
        foreach (var a in b.Activities)
        {
            bool vp;
            if (On(a, key, personRef, out vp)) o.Add(new KeyValuePair<CwAssignment, bool>(a, vp));
        }
        return o;
    }

    /// <summary>
    /// How many open Coworking activities are on none of the given computers.
    /// </summary>
    public static int UnplacedCount(CwBoard b, IEnumerable<KeyValuePair<string, string>> computers)
    {
        // A board that is null or not Ok counts as zero unplaced, so no warning appears while the
        // board is unreadable.
        if (b is null || !b.Ok) return 0;
        // Materialised once, because the list is enumerated again for every activity. Each pair is
        // a workstation key and a person reference, passed to On in that order.
        var cs = computers.ToList();
        int n = 0;
        foreach (var a in b.Activities)
        {
            bool vp;
            // Only non-final activities are counted. With no computers given, every open activity
            // counts as unplaced.
            if (!IsFinal(a) && !cs.Any(c => On(a, c.Key, c.Value, out vp))) n++;
        }
        return n;
    }

    /// <summary>
    /// DELIVERED is not final, so a delivered but unclosed item still counts as open in
    /// UnplacedCount.
    /// </summary>
    public static bool IsFinal(CwAssignment a)
    {
        return a.State == "CLOSED" || a.State == "CANCELLED" || a.State == "DECLINED";
    }

    /// <summary>
    /// Returns the person of the first workstation with this key. It returns "" for a null board or
    /// an unknown key, and it does not check b.Ok.
    /// </summary>
    public static string PersonOf(CwBoard? b, string key)
    {
        if (b is null) return "";
        var w = b.Workstations.FirstOrDefault(x => x.Workstation == key);
        return w is null ? "" : w.PersonRef;
    }

    /// <summary>
    /// Matching ignores case for the known runtimes. An unknown runtime is returned as given, with
    /// its original casing, and null becomes "".
    /// </summary>
    public static string Agent(string? runtime)
    {
        switch ((runtime ?? "").ToLowerInvariant())
        {
            case "claude-code":
            case "claude_code":
            case "claude":
                return "Claude Code";
            case "codex":
                return "Codex";
            case "galsatra":
                return "GalsaTra";
            case "": return "";
            default:
                return runtime ?? "";
        }
    }

    /// <summary>
    /// Any non-empty family that is not recognised is shown as "Other". Only null or "" gives "".
    /// </summary>
    public static string Os(string? family)
    {
        switch ((family ?? "").ToUpperInvariant())
        {
            case "WINDOWS": return "Windows";
            case "MACOS": return "macOS";
            case "LINUX": return "Linux";
            case "": return "";
            default: return "Other";
        }
    }

    /// <summary>
    /// With agent "Codex": "your Codex" for you, "Codex of X" for someone else. With no agent:
    /// "your agent", or "the agent of X".
    /// </summary>
    private static string AgentOf(string agent, string who, bool you)
    {
        string a = agent.Length > 0 ? agent : "agent";
        return you ? "your " + a : (agent.Length > 0 ? agent : "the agent") + " of " + who;
    }

    /// <summary>
    /// "you" takes precedence over any label, and a missing label reads "someone".
    /// </summary>
    private static string Who(string? label, bool you)
    {
        if (you) return "you";
        return string.IsNullOrEmpty(label) ? "someone" : label;
    }

    public static string Direction(CwAssignment a)
    {
        // An open item names no person. Otherwise "you" is used when it is assigned to you.
        string to = a.OpenToAnyone ? "anyone in the project" : Who(a.AssignedTo, a.AssignedToYou);
        // Requested-by-you is tested first, so an item you assigned to yourself reads
        // "Commissioned by you to you".
        if (a.RequestedByYou) return "Commissioned by you to " + to;
        if (a.AssignedToYou) return "Received from " + Who(a.RequestedBy, false);
        return "From " + Who(a.RequestedBy, false) + " to " + to;
    }

    public static string RequestedBy(CwAssignment a)
    {
        string who = Who(a.RequestedBy, a.RequestedByYou);
        string agent = Agent(a.RequesterAgent);
        // RequestedVia "AGENT" names the agent. "PERSON" adds the app note. Any other value names
        // only the person. Cap turns "you" into "You".
        if (a.RequestedVia == "AGENT")
            return "Commissioned by: " + AgentOf(agent, who, a.RequestedByYou);
        return "Commissioned by: " + Cap(who) + (a.RequestedVia == "PERSON" ? ", in the GalsaTra app" : "");
    }

    public static string AssignedTo(CwAssignment a)
    {
        // A non-empty ExecutorLabel means a concrete executor is known and takes precedence over
        // OpenToAnyone and AssignedTo.
        if (a.ExecutorLabel.Length > 0)
        {
            string who = Who(a.ExecutorLabel, a.AssignedToYou);
            string agent = Agent(a.ExecutorAgent);
            if (a.ExecutorVia == "AGENT")
                return "Assigned agent: " + AgentOf(agent, who, a.AssignedToYou);
            return "Assigned to: " + Cap(who) + (a.ExecutorVia == "PERSON" ? ", in the GalsaTra app" : "");
        }
        if (a.OpenToAnyone)
            return "Assigned to: anyone in the project (whose agent takes it first)";
        return "Assigned to: " + (a.AssignedToYou ? "your" : Who(a.AssignedTo, false) + "'s")
             + " agent, handed over automatically";
    }

    public static string Dispatch(CwAssignment a)
    {
        // What the core said of the dispatch, word for word.
        if (a.DispatchStatus.Length > 0) return a.DispatchStatus;
        // Otherwise it is derived from the state.
        switch (a.State)
        {
            // Derived only when no verbatim status is given. DELIVERED or CLOSED count as FAILED
            // when the outcome or the execution is BLOCKED. Every unlisted state, including an
            // empty one, falls to FINDING_AGENT. QUEUED never comes from the state: it can only
            // arrive through DispatchStatus.
            case "ACCEPTED": return "ASSIGNED";
            case "IN_PROGRESS": return "RUNNING";
            case "DELIVERED":
            case "CLOSED":
                return a.Outcome == "BLOCKED" || a.Execution == "BLOCKED" ? "FAILED" : "COMPLETED";
            case "DECLINED":
            case "CANCELLED":
                return "FAILED";
            default: return "FINDING_AGENT";
        }
    }

    public static string DispatchText(CwAssignment a)
    {
        // Possessive for the QUEUED texts, either "your" or "<name>'s".
        string who = a.AssignedToYou ? "your" : Who(a.AssignedTo, false) + "'s";
        switch (Dispatch(a))
        {
            case "FINDING_AGENT":
                switch (a.DispatchReason)
                {
                    case "NO_AGENT_SESSION_OPEN":
                        return "No agent of "
                            + (a.AssignedToYou ? "yours" : Who(a.AssignedTo, false))
                            + " is working on this project now: it goes to the first one that does. Nobody has to confirm.";
                    case "COWORKING_OFF":
                        return (a.AssignedToYou ? "You have" : Who(a.AssignedTo, false) + " has")
                            + " Coworking off on this project: it waits.";
                    case "OPEN_TO_ANYONE":
                        return "Waiting for an agent of the project to take it.";
                    default:
                        return "Finding an available agent.";
                }
            case "QUEUED":
                return a.DispatchReason == "AGENTS_BUSY"
                    ? "All of " + who + " agents on this project are busy: it is queued and nothing is interrupted."
                    : "It goes to " + who + " agent at its next step.";
            // Every other dispatch state returns "", so Lines omits the dispatch line for it.
            default:
                return "";
        }
    }

    public static string AcceptanceText(CwAssignment a, Func<string, string> time)
    {
        switch (a.Acceptance)
        {
            case "WAITING": return "Acceptance: waiting";
            case "AUTOMATIC": return "Acceptance: automatic (Coworking is on)";
            // An accepted item says "automatic" when AcceptanceMode was AUTOMATIC, then appends
            // the formatted AcceptedAt if there is one.
            case "ACCEPTED": return "Acceptance: " + (a.AcceptanceMode == "AUTOMATIC" ? "automatic" : "accepted") + At(a.AcceptedAt, time);
            case "DECLINED": return "Acceptance: declined";
            case "NOT_ACCEPTED": return "Acceptance: never accepted";
            default: return "";
        }
    }

    public static string ExecutionText(CwAssignment a)
    {
        switch (a.Execution)
        {
            case "NOT_STARTED": return "Execution: not started";
            case "IN_PROGRESS": return "Execution: in progress";
            case "DELIVERED": return "Execution: delivered" + (a.Outcome == "PARTIAL" ? " (partial)" : "");
            case "BLOCKED": return "Execution: blocked";
            case "CLOSED": return "Execution: done and closed";
            case "CANCELLED": return "Execution: cancelled";
            // An unlisted execution value is still shown, lowercased. An empty one hides the line.
            default: return a.Execution.Length > 0 ? "Execution: " + a.Execution.ToLowerInvariant() : "";
        }
    }

    /// <summary>
    /// Returns the label as Key and the colour kind as Value. A closed completion and a
    /// cancellation use "muted". A partial outcome before closing is shown as a warning.
    /// </summary>
    public static KeyValuePair<string, string> Status(CwAssignment a)
    {
        switch (Dispatch(a))
        {
            case "FINDING_AGENT": return Kv("Finding available agent", "warning");
            case "QUEUED": return Kv("Queued", "warning");
            case "ASSIGNED": return Kv("Assigned", "primary");
            case "RUNNING": return Kv("Running", "primary");
            case "COMPLETED":
                return a.State == "CLOSED"
                    ? Kv("Completed", "muted")
                    : Kv(a.Outcome == "PARTIAL" ? "Completed, partial" : "Completed",
                        a.Outcome == "PARTIAL" ? "warning" : "primary");
            case "FAILED":
                return a.State == "CANCELLED" ? Kv("Cancelled", "muted")
                    : a.State == "DECLINED" ? Kv("Failed: declined", "danger")
                    : Kv("Failed: blocked", "danger");
            // Reached only when a verbatim DispatchStatus is not one of the values above. The raw
            // state is then labelled by CwText.StateLabel.
            default: return Kv(CwText.StateLabel(a.State), "muted");
        }
    }

    private static KeyValuePair<string, string> Kv(string a, string b)
    {
        return new KeyValuePair<string, string>(a, b);
    }

    public static string ProgressText(CwAssignment a, Func<string, string> time)
    {
        // Zero or a negative count hides the line. The time of the last update is appended only
        // when ProgressLastAt is set.
        if (a.ProgressUpdates <= 0) return "";
        return "Progress: "
            + (a.ProgressUpdates == 1 ? "1 update" : a.ProgressUpdates + " updates")
            + (a.ProgressLastAt.Length > 0 ? ", the last" + At(a.ProgressLastAt, time) : "");
    }

    public static string ResultText(CwAssignment a)
    {
        if (a.ResultSummary.Length == 0) return "";
        // The three known outcomes get fixed words. Any other outcome is lowercased, and an empty
        // one gives "Result (): …".
        string outcome = a.Outcome == "DONE" ? "done"
            : a.Outcome == "PARTIAL" ? "partial"
            : a.Outcome == "BLOCKED" ? "blocked"
            : a.Outcome.ToLowerInvariant();
        // At most five file names are listed. With 7 files, the first five are shown, followed by
        // " and 2 more".
        return "Result (" + outcome + "): " + a.ResultSummary
            + (a.ResultFiles.Count > 0
                ? " · Files: " + string.Join(", ", a.ResultFiles.Take(5))
                    + (a.ResultFiles.Count > 5 ? " and " + (a.ResultFiles.Count - 5) + " more" : "")
                : "");
    }

    public static string ImpedimentText(CwAssignment a)
    {
        // Built for every kind, but appended only to BLOCKED and PARTIAL. Declined and given-back
        // texts never show questions.
        string q = a.ImpedimentQuestions.Count > 0
            ? " · Open question" + (a.ImpedimentQuestions.Count > 1 ? "s" : "") + ": "
                + string.Join("; ", a.ImpedimentQuestions)
            : "";
        switch (a.ImpedimentKind)
        {
            case "BLOCKED": return "Blocked: " + (a.ImpedimentNote.Length > 0 ? a.ImpedimentNote : "the agent could not finish") + q;
            case "PARTIAL": return "Not complete: " + (a.ImpedimentNote.Length > 0 ? a.ImpedimentNote : "part of the work is missing") + q;
            case "DECLINED": return "Declined" + (a.ImpedimentNote.Length > 0 ? ": " + a.ImpedimentNote : "");
            case "GIVEN_BACK": return "Given back" + (a.ImpedimentNote.Length > 0 ? ": " + a.ImpedimentNote : "") + " · open to anyone again";
            default: return "";
        }
    }

    public static CwActivityCard Card(CwAssignment a, bool viaPerson, Func<string, string>? time)
    {
        // Status is computed once, and its two halves fill Status and StatusKind.
        var st = Status(a);
        return new CwActivityCard
        {
            Id = a.Id,
            Title = a.Title,
            Direction = Direction(a),
            Status = st.Key,
            StatusKind = st.Value,
            RequestedBy = RequestedBy(a),
            AssignedTo = AssignedTo(a),
            Acceptance = AcceptanceText(a, time!),
            Execution = ExecutionText(a),
            Started = a.StartedAt.Length > 0 ? "Started" + At(a.StartedAt, time!) : "",
            Progress = ProgressText(a, time!),
            ProgressNote = a.ProgressLastNote.Length > 0 ? "Last update: " + a.ProgressLastNote : "",
            Updated = a.UpdatedAt.Length > 0 ? "Updated" + At(a.UpdatedAt, time!) : "",
            // A push-back repeats the answer: do not say it twice.
            Result = (a.ImpedimentKind == "BLOCKED" || a.ImpedimentKind == "PARTIAL")
                && a.ImpedimentNote == a.ResultSummary && a.ResultFiles.Count == 0
                ? "" : ResultText(a),
            Impediment = ImpedimentText(a),
            Limited = a.Limited ? LimitedNote : "",
            NotOnAComputerYet = viaPerson,
            Dispatch = DispatchText(a)
        };
    }

    /// <summary>
    /// A null formatter leaves the raw ISO string in the text. This is why Card can pass time!
    /// through when it received null. A non-empty result gets a leading space so callers can write
    /// "Started" + At(...).
    /// </summary>
    private static string At(string? iso, Func<string, string> time)
    {
        string? s = time is null ? iso : time(iso!);
        return !string.IsNullOrEmpty(s) ? " " + s : "";
    }

    private static string Cap(string s)
    {
        // Only the first character is upper-cased. The rest of the string is left as it is.
        return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>
    /// The time of a publication in the given zone (UTC when none), in English:
    /// "at 14:05" today and "on 12 Jun at 14:05" before.
    /// </summary>
    public static string Time(string? iso, DateTime nowUtc, TimeZoneInfo? zone)
    {
        // A missing or unparseable timestamp gives "", and At then drops it.
        if (string.IsNullOrEmpty(iso)) return "";
        DateTime t;
        // AssumeUniversal treats a string with no offset as UTC, and AdjustToUniversal converts
        // one with an offset to UTC, so t is always UTC.
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return "";
        var z = zone ?? TimeZoneInfo.Utc;
        // SpecifyKind marks both values as UTC before conversion. "today" is taken in the same
        // zone, so the day boundary is the zone's midnight and not UTC's.
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(t, DateTimeKind.Utc), z);
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), z).Date;
        string hm = local.ToString("HH:mm", CultureInfo.InvariantCulture);
        // An instant at 12:05 UTC in a zone two hours ahead gives "at 14:05" when it falls on
        // today's local date. Otherwise it gives "on <day> <month> at 14:05", formatted with the
        // invariant culture.
        return local.Date == today
            ? "at " + hm
            : "on " + local.ToString("d MMM", CultureInfo.InvariantCulture) + " at " + hm;
    }
}

/// <summary>
/// One health check of the Coworking network.
/// </summary>
internal sealed class CwCheck
{
    public string Key = "";
    public string Label = "";
    public string Detail = "";
    public bool? Ok;
    public bool Info;
}

/// <summary>
/// A colleague's computer of the Coworking network: one row per installation,
/// with its figures, its health checks and the projects it is in.
/// </summary>
internal sealed class CwPcRow
{
    public CapRow Base;
    /// <summary>The dispatching to it is enabled.</summary>
    public bool Ready;
    /// <summary>Takes part in coworking, but with the dispatching to it off.</summary>
    public bool NotSharing;
    /// <summary>A computer with no sync identity yet, so nothing is dispatched to it.</summary>
    public bool NoComputer;
    /// <summary>The full paired installation.</summary>
    public string Key = "";
    /// <summary>The installation, shortened: a long identifier is not shown in full.</summary>
    public string Installation = "";
    public string Platform = "";
    /// <summary>Whether it takes part in coworking, and whether it is being dispatched to.</summary>
    public string Sharing = "";
    public string RamSummary = "";
    public string ReadyText = "";
    public string SparkTip = "";
    /// <summary>
    /// Each point is nullable so that a gap can be kept in the series. The lists are readonly
    /// references filled in place.
    /// </summary>
    public readonly List<double?> CpuSpark = new List<double?>();
    public readonly List<double?> RamSpark = new List<double?>();
    public readonly List<string> Units = new List<string>();
    public readonly List<CwCheck> Checks = new List<CwCheck>();
    public readonly List<string> Projects = new List<string>();
}

/// <summary>
/// Holds ready-to-show text for one tool row: counts for the last hour and today, the two
/// percentiles, and errors.
/// </summary>
internal sealed class CwToolRow
{
    public string Tool = "";
    public string LastHour = "";
    public string Today = "";
    public string P50 = "";
    public string P95 = "";
    public string Errors = "";
}

/// <summary>
/// Holds ready-to-show text for one recipe row: runs, failures and quality.
/// </summary>
internal sealed class CwRecipeRow
{
    public string Recipe = "";
    public string Runs = "";
    public string Failed = "";
    public string Quality = "";
}
