/*
 * Handles per-project coworking on the client. CoworkingPrefJson builds the JSON body for the
 * coworking endpoint and turns the answer into a CoworkingPref. The page reads that CoworkingPref
 * for the user's switch, its wording and the project's shared state. CoreCoworkingPrefService
 * sends those requests on a worker thread with the session's bearer token, and
 * SampleCoworkingPrefService keeps the same answers in memory. SampleCoworkingAssignmentsService
 * serves a fixed assignments board whose steps change in-memory assignments. CoworkingText
 * supplies every default sentence and the three state codes that the parser and the samples
 * compare against, and each sample service records its calls in a Calls list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Workspace;

// Offline stand-in for the assignments board: four people's computers and a
// handful of tasks in every state, so the page can be shown without a server.
internal sealed class SampleCoworkingAssignmentsService : ICoworkingAssignmentsService
{
    /// <summary>
    /// Person and workstation references shared by the seeded assignments and the workstation list,
    /// so the same person or machine lines up in both places.
    /// </summary>
    public const string Me = "usr_a1b2c3d4e5f60718";
    public const string Giuseppe = "usr_77aa88bb99cc0011";
    public const string Sara = "usr_0f1e2d3c4b5a6978";
    public const string ThisPc = "ip:5cf2a1b3c4d5e6f7";
    public const string LaptopGr = "ip:1a2b3c4d5e6f7081";
    public const string WsGiuseppe = "ip:2b3c4d5e6f708192";
    public const string MacSara = "ip:9d0c1b2a39485766";

    /// <summary>
    /// Counter for Make; each new assignment takes the next value as 16 hex digits, so ids are
    /// unique within one instance; the third assignment made gets asg_0000000000000003.
    /// </summary>
    private int _n;
    /// <summary>
    /// When set and it returns a non-null board for the project, BoardAsync returns that board as
    /// is and builds none of its own.
    /// </summary>
    public Func<string, CwBoard>? AnswerFor;
    /// <summary>
    /// Every call is logged as a short string such as board:&lt;project&gt;, appended under a lock
    /// on the list itself, so a reader running alongside calls should take the same lock.
    /// </summary>
    public readonly List<string> Calls = new();
    /// <summary>
    /// All assignments in creation order; BoardAsync sorts them into board sections and ActAsync
    /// searches it by id.
    /// </summary>
    private readonly List<CwAssignment> _all = new();

    public SampleCoworkingAssignmentsService()
    {
        // PROPOSED to the current user with a named assignee, so Refresh gives acceptance
        // AUTOMATIC, the accept and decline steps and, when no dispatch status is set yet,
        // FINDING_AGENT with NO_AGENT_SESSION_OPEN.
        var review = Make("Review the release notes", "Bruno", Giuseppe, "Alex", Me, "PROPOSED", true, false);
        review.RequestedVia = "AGENT";
        review.RequesterAgent = "claude-code";
        review.RequesterWorkstation = LaptopGr;
        review.UpdatedAt = "2026-11-11T10:12:00Z";

        // Sent by the current user and running on another workstation; Refresh gives it ACCEPTED,
        // execution IN_PROGRESS, acceptance mode AUTOMATIC if none is set, and cancel as the only
        // step.
        var lint = Make("Check the PHP lint of server/lib", "Alex", Me, "Bruno", Giuseppe, "IN_PROGRESS", false, true);
        lint.RequestedVia = "AGENT";
        lint.RequesterAgent = "claude-code";
        lint.RequesterWorkstation = ThisPc;
        Exec(lint, "Bruno", "codex", WsGiuseppe, "2026-11-11T09:40:00Z", "2026-11-11T09:42:00Z");
        lint.ProgressUpdates = 2;
        lint.ProgressLastAt = "2026-11-11T10:20:00Z";
        lint.ProgressLastNote = "Linted 80 of 120 files, no errors so far";
        lint.UpdatedAt = "2026-11-11T10:20:00Z";

        var map = Make("Map the dispatch tests", "Alex", Me, "Carla", Sara, "DELIVERED", false, true);
        map.RequestedVia = "AGENT";
        map.RequesterAgent = "claude-code";
        map.RequesterWorkstation = ThisPc;
        Exec(map, "Carla", "claude-code", MacSara, "2026-11-11T08:05:00Z", "2026-11-11T08:06:00Z");
        // Set before the constructor's final Refresh, which keeps BLOCKED only because the state
        // is DELIVERED; in any other state Refresh would overwrite it.
        map.Execution = "BLOCKED";
        map.Outcome = "BLOCKED";
        map.ResultSummary = "Two files are missing from the branch";
        map.DeliveredAt = "2026-11-11T09:58:00Z";
        map.UpdatedAt = map.DeliveredAt;
        map.ImpedimentKind = "BLOCKED";
        map.ImpedimentNote = map.ResultSummary;
        map.ImpedimentQuestions.Add("Which branch should I use?");
        map.ResultQuestions.Add("Which branch should I use?");

        // Neither assigned to nor requested by the current user, and it has an assignee, so
        // BoardAsync lists it only under Activities and Refresh grants no steps.
        var faq = Make("Update the FAQ about Coworking", "Bruno", Giuseppe, "Carla", Sara, "IN_PROGRESS", false, false);
        faq.RequestedVia = "AGENT";
        faq.RequesterAgent = "codex";
        faq.RequesterWorkstation = WsGiuseppe;
        Exec(faq, "Carla", "claude-code", MacSara, "2026-11-11T09:00:00Z", "2026-11-11T09:01:00Z");
        faq.Limited = true;
        // Blanked after Make, which otherwise copies the title into Objective.
        faq.Objective = "";
        faq.ProgressUpdates = 1;
        faq.ProgressLastAt = "2026-11-11T09:30:00Z";
        faq.UpdatedAt = "2026-11-11T09:30:00Z";

        // A delivered task the current user requested, so Refresh offers close, reopen and cancel;
        // requested by a person, it has no requester agent.
        var changelog = Make("Translate the changelog", "Alex", Me, "Bruno", Giuseppe, "DELIVERED", false, true);
        changelog.RequestedVia = "PERSON";
        changelog.RequesterWorkstation = ThisPc;
        Exec(changelog, "Bruno", "claude-code", LaptopGr, "2026-11-11T07:30:00Z", "2026-11-11T07:31:00Z");
        changelog.Execution = "DELIVERED";
        changelog.Outcome = "DONE";
        changelog.ResultSummary = "Changelog translated into Italian and checked";
        changelog.ResultFiles.Add("docs/CHANGELOG.it.md");
        changelog.DeliveredAt = "2026-11-11T08:15:00Z";
        changelog.UpdatedAt = changelog.DeliveredAt;

        // Refresh runs only after every seed is complete, so Acceptance, Execution and YouCan
        // follow each seed's final fields and not the state Make first gave it.
        foreach (var assignment in _all) Refresh(assignment);
    }

    /// <summary>
    /// Records which agent on which workstation took the task and when it was accepted and started;
    /// it does not touch State, which comes from Make.
    /// </summary>
    private static void Exec(CwAssignment a, string who, string agent, string ws, string acceptedAt, string startedAt)
    {
        a.ExecutorLabel = who;
        a.ExecutorVia = "AGENT";
        a.ExecutorAgent = agent;
        a.ExecutorWorkstation = ws;
        a.AcceptedAt = acceptedAt;
        a.StartedAt = startedAt;
    }

    /// <summary>
    /// Builds an assignment with shared defaults (REVIEW class, NORMAL priority, objective equal to
    /// title, requested by a person) and appends it to _all; an empty toRef makes it open to
    /// anyone.
    /// </summary>
    private CwAssignment Make(string title, string from, string fromRef, string to, string toRef, string state,
        bool forYou, bool byYou)
    {
        var a = new CwAssignment
        {
            Id = "asg_" + (++_n).ToString("x16"),
            Title = title,
            RequestedBy = from,
            RequesterRef = fromRef,
            AssignedTo = to,
            AssigneeRef = toRef,
            State = state,
            TaskClass = "REVIEW",
            Priority = "NORMAL",
            AssignedToYou = forYou,
            RequestedByYou = byYou,
            Objective = title,
            RequestedVia = "PERSON",
            CreatedAt = "2026-11-11T07:00:00Z",
            UpdatedAt = "2026-11-11T07:00:00Z",
        };
        // Derived from the assignee ref alone, which is why CreateAsync passes an empty ref for
        // anyone; the flag then drives WAITING acceptance and the OpenToAnyone board section.
        a.OpenToAnyone = toRef.Length == 0;
        _all.Add(a);
        return a;
    }

    // Recomputes what the server would derive: acceptance, dispatch, execution
    // and the steps the current user may take.
    private static void Refresh(CwAssignment a)
    {
        // Steps are rebuilt from scratch on every call, so a step that the new state no longer
        // allows disappears.
        a.YouCan.Clear();
        // PROPOSED gives WAITING when open to anyone and AUTOMATIC otherwise; a CANCELLED task
        // with no executor label was never accepted; every other state, including DELIVERED and
        // CLOSED, counts as ACCEPTED.
        a.Acceptance = a.State == "PROPOSED" ? (a.OpenToAnyone ? "WAITING" : "AUTOMATIC")
            : a.State == "DECLINED" ? "DECLINED"
            : a.State == "CANCELLED" && a.ExecutorLabel.Length == 0 ? "NOT_ACCEPTED"
            : "ACCEPTED";

        // A dispatch status is only invented for a PROPOSED task that has none, so an existing one
        // survives repeated refreshes; for example, give_back on an IN_PROGRESS task, whose status
        // was cleared, yields FINDING_AGENT with OPEN_TO_ANYONE.
        if (a.State == "PROPOSED" && a.DispatchStatus.Length == 0)
        {
            a.DispatchStatus = "FINDING_AGENT";
            a.DispatchReason = a.OpenToAnyone ? "OPEN_TO_ANYONE" : "NO_AGENT_SESSION_OPEN";
        }
        else if (a.State != "PROPOSED")
        {
            a.DispatchStatus = "";
            a.DispatchReason = "";
            // Fills AcceptanceMode only when an agent executes and no mode is set yet; a mode
            // already present is kept.
            if (a.ExecutorVia == "AGENT" && a.AcceptanceMode.Length == 0) a.AcceptanceMode = "AUTOMATIC";
        }

        // A blocked delivery keeps its BLOCKED execution.
        if (a.Execution != "BLOCKED" || (a.State != "DELIVERED" && a.State != "CLOSED"))
        {
            // ACCEPTED, PROPOSED and DECLINED all fall through to NOT_STARTED.
            a.Execution = a.State == "IN_PROGRESS" ? "IN_PROGRESS"
                : a.State == "DELIVERED" ? "DELIVERED"
                : a.State == "CLOSED" ? "CLOSED"
                : a.State == "CANCELLED" ? "CANCELLED"
                : "NOT_STARTED";
        }

        // Assignee steps: accept or decline while PROPOSED, deliver or give back while ACCEPTED or
        // IN_PROGRESS; these branches and the requester branch below are the only places this
        // class grants steps.
        if (a.AssignedToYou)
        {
            if (a.State == "PROPOSED")
            {
                a.YouCan.Add("accept");
                a.YouCan.Add("decline");
            }
            if (a.State == "ACCEPTED" || a.State == "IN_PROGRESS")
            {
                a.YouCan.Add("deliver");
                a.YouCan.Add("give_back");
            }
        }

        // Requester steps end once the task is closed, cancelled or declined; cancel stays
        // available in every other state, while close and reopen appear only after delivery.
        if (a.RequestedByYou && a.State != "CLOSED" && a.State != "CANCELLED" && a.State != "DECLINED")
        {
            if (a.State == "DELIVERED")
            {
                a.YouCan.Add("close");
                a.YouCan.Add("reopen");
            }
            a.YouCan.Add("cancel");
        }
    }

    public Task<CwBoard> BoardAsync(string project)
    {
        lock (Calls) Calls.Add("board:" + project);
        var answer = AnswerFor?.Invoke(project);
        if (answer != null) return Task.FromResult(answer);

        // The default board reports coworking on, level one enabled, this device known and remote
        // execution NOT_ACTIVE.
        var board = new CwBoard
        {
            Ok = true, HttpStatus = 200, Level1Enabled = true, YourCoworkingOn = true,
            RemoteExecution = "NOT_ACTIVE", ThisDeviceKnown = true,
        };
        // Each assignment lands in at most one of ForYou, SentByYou or OpenToAnyone, tested in
        // that order, while Activities lists every one.
        foreach (var assignment in _all)
        {
            if (assignment.AssignedToYou) board.ForYou.Add(assignment);
            else if (assignment.RequestedByYou) board.SentByYou.Add(assignment);
            else if (assignment.OpenToAnyone) board.OpenToAnyone.Add(assignment);
            board.Activities.Add(assignment);
        }

        // Fixed workstations: this device for the current user, two online machines for one
        // colleague, and an offline machine that carries only a last-seen time and no resource
        // figures.
        board.Workstations.Add(new CwWorkstation
        {
            Person = "Alex", PersonRef = Me, Name = "DESKTOP-ALEX", Workstation = ThisPc, State = "ONLINE",
            Os = "WINDOWS", OsFamily = "WINDOWS", CpuPercent = 12, Cores = 16, RamAvailableGb = 18,
            RamTotalGb = 31, AgentSessions = 2, IsYou = true, ThisDevice = true,
        });
        board.Workstations.Add(new CwWorkstation
        {
            Person = "Bruno", PersonRef = Giuseppe, Name = "LAPTOP-BK", Workstation = LaptopGr, State = "ONLINE",
            Os = "WINDOWS", OsFamily = "WINDOWS", CpuPercent = 35, Cores = 8, RamAvailableGb = 6,
            RamTotalGb = 16, AgentSessions = 1,
        });
        board.Workstations.Add(new CwWorkstation
        {
            Person = "Bruno", PersonRef = Giuseppe, Name = "WS-BRUNO", Workstation = WsGiuseppe, State = "ONLINE",
            Os = "WINDOWS", OsFamily = "WINDOWS", CpuPercent = 92, Cores = 32, RamAvailableGb = 4,
            RamTotalGb = 64, AgentSessions = 3,
        });
        board.Workstations.Add(new CwWorkstation
        {
            Person = "Carla", PersonRef = Sara, Name = "MACBOOK-CARLA", Workstation = MacSara, State = "OFFLINE",
            OsFamily = "MACOS", LastSeenUtc = "2026-11-11T10:26:00Z",
        });
        return Task.FromResult(board);
    }

    public Task<CwResult> CreateAsync(string project, string title, string objective, string to, string taskClass,
        string priority)
    {
        lock (Calls) Calls.Add("create:" + project + ":" + title + ":" + to);
        // Only a blank title or objective is rejected here; the message and ERR_CWA_FIELD code
        // take the form of a field error.
        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(objective))
            return Task.FromResult(CwResult.Failed("title: 3-120 characters", "ERR_CWA_FIELD"));

        // A blank target or the word anyone, in any case and with surrounding spaces, opens the
        // task to anyone; otherwise the label is the trimmed name and the ref is usr_ plus its
        // lowercase form, so " QA " gives label QA and ref usr_qa.
        var anyone = string.IsNullOrWhiteSpace(to) || to.Trim().ToLowerInvariant() == "anyone";
        var assignment = Make(title.Trim(), "Alex", Me, anyone ? "" : to.Trim(),
            anyone ? "" : "usr_" + to.Trim().ToLowerInvariant(), "PROPOSED", false, true);
        assignment.Objective = objective;
        // A null task class falls back to OTHER.
        assignment.TaskClass = taskClass ?? "OTHER";
        // Refresh fills in the new PROPOSED task's derived fields: cancel is its only step, and
        // dispatch becomes FINDING_AGENT when none is set.
        Refresh(assignment);
        return Task.FromResult(new CwResult { Ok = true, Assignment = assignment });
    }

    public Task<CwResult> ActAsync(string project, string id, string step, string note, string? outcome = null,
        string? summary = null)
    {
        lock (Calls) Calls.Add("act:" + id + ":" + step);
        // Linear search over all assignments; an unknown id fails with ERR_CWA_NOT_FOUND before
        // any permission check.
        var assignment = _all.Find(x => x.Id == id);
        if (assignment == null)
            return Task.FromResult(CwResult.Failed("No such assignment.", "ERR_CWA_NOT_FOUND"));
        // assignment.Can decides whether the step is allowed; a refused step returns
        // ERR_CWA_FORBIDDEN and leaves the assignment untouched.
        if (!assignment.Can(step))
            return Task.FromResult(CwResult.Failed("You cannot " + step + " this assignment now.", "ERR_CWA_FORBIDDEN"));

        switch (step)
        {
            case "accept":
                assignment.State = "ACCEPTED";
                break;
            case "decline":
                assignment.State = "DECLINED";
                break;
            // The task leaves the current user and becomes open to anyone, so the following
            // Refresh shows acceptance WAITING and no assignee steps.
            case "give_back":
                assignment.State = "PROPOSED";
                assignment.AssignedToYou = false;
                assignment.OpenToAnyone = true;
                break;
            case "deliver":
                assignment.State = "DELIVERED";
                // A missing outcome counts as DONE and a missing summary as empty.
                assignment.Outcome = outcome ?? "DONE";
                assignment.ResultSummary = summary ?? "";
                break;
            case "close":
                assignment.State = "CLOSED";
                break;
            case "reopen":
                // Back to IN_PROGRESS, so Refresh also resets a BLOCKED execution to IN_PROGRESS,
                // because BLOCKED is only kept while DELIVERED or CLOSED.
                assignment.State = "IN_PROGRESS";
                break;
            case "cancel":
                assignment.State = "CANCELLED";
                break;
        }

        // Derived fields and steps are recomputed for the new state before the same instance is
        // returned, so the caller sees it already updated.
        Refresh(assignment);
        return Task.FromResult(new CwResult { Ok = true, Assignment = assignment });
    }
}

// The coworking preference of this account on one project, plus the project's
// shared state when the server reports it.
internal sealed class CoworkingPref
{
    /// <summary>
    /// With Ok false, Error and Code carry the reason and the remaining fields keep their defaults.
    /// </summary>
    public bool Ok;
    public int HttpStatus;
    /// <summary>
    /// In this code NotOffered is only set through Failed, for HTTP 404 or 401, and means there is
    /// no switch to show.
    /// </summary>
    public bool NotOffered;
    /// <summary>
    /// Copied from the server's set, explained and changed flags; each is false unless the answer
    /// holds an explicit true, and Changed tells whether a save really switched a value.
    /// </summary>
    public bool Set;
    public bool Explained;
    public bool Changed;
    /// <summary>
    /// True only when the answer carried one of the three known state codes; ProjectState and the
    /// state fields that follow only mean something then.
    /// </summary>
    public bool HasProjectState;
    /// <summary>
    /// Never true for NOT_AVAILABLE, both in the parser and in the sample service.
    /// </summary>
    public bool CanChangeState;
    /// <summary>
    /// Clamped by the parser to 0 through 100000.
    /// </summary>
    public int Collaborators;
    public bool RemoteExecutionReady;

    /// <summary>
    /// Both compare against the CoworkingText codes, so an empty ProjectState is neither suspended
    /// nor not available.
    /// </summary>
    public bool Suspended => ProjectState == CoworkingText.StateSuspended;
    public bool NotAvailable => ProjectState == CoworkingText.StateNotAvailable;

    // A 404 (server without coworking.php) or 401 marks the switch as not offered.
    internal static CoworkingPref Failed(string? error, string? code, int http) => new()
    {
        Ok = false, Error = error ?? "", Code = code ?? "", HttpStatus = http,
        NotOffered = http == 404 || http == 401,
    };

    public string Error = "";
    public string Code = "";
    /// <summary>
    /// On by default, and the parser keeps it on unless the server sends a boolean false.
    /// </summary>
    public bool On = true;
    /// <summary>
    /// Wording starts from CoworkingText; the parser replaces each line only with a non-empty
    /// server value.
    /// </summary>
    public string Title = CoworkingText.Title;
    public string Help = CoworkingText.Help;
    public string OffHelp = CoworkingText.OffHelp;
    public string OnShort = CoworkingText.OnShort;
    public string OffShort = CoworkingText.OffShort;
    public string ProjectState = "";
    public string StateChangedBy = "";
    public string StateChangedUtc = "";
    public string StateHelp = "";
}

// Every coworking sentence the page puts on screen, in one place: the long
// explanation card uses Help, the compact strip uses the short forms.
internal static class CoworkingText
{
    public const string Section = "Coworking";
    public const string Title = "Coworking on this project";
    public const string Help = "Share your computers' resource measurements (processor, memory, graphics card) with the members of this project, and get suggestions of project tasks that fit you and your computer. While this is on, the agents of this project's members may also propose a task to this computer: nothing starts by itself. GalsaTra shows you the task, who asks, the mode and the provider, and it runs only if you press Start, with your own Claude Code or Codex and your own subscription, only to analyse or propose changes. Decline, or no answer within 10 minutes, sends it back to whoever asked. On by default: Suspend isolates you from this project's coworking.";
    public const string OffHelp = "Suspended: you do not see the other computers of this project and they do not see yours; no task is proposed to your computers and you propose none. Resume to join again.";
    public const string SaveFailed = "Not saved: the GalsaTra server kept your current choice.";

    /// <summary>
    /// The three state codes exchanged with the server; LabelOf and HelpOf treat any other value,
    /// including empty, as ACTIVE.
    /// </summary>
    public const string StateActive = "ACTIVE";
    public const string StateSuspended = "SUSPENDED";
    public const string StateNotAvailable = "NOT_AVAILABLE";
    public const string ActiveLabel = "Active";
    public const string SuspendedLabel = "Suspended";
    public const string NotAvailableLabel = "Not available";
    public const string SuspendAction = "Suspend";
    public const string ResumeAction = "Resume";
    public const string ActiveHelp = "Authorized collaborators can use the project's shared functions.";
    public const string SuspendedHelp = "New coworking activities are stopped on this project. Everyone keeps their own access to the project, and tasks already started can finish.";
    public const string NotAvailableHelp = "Coworking is useful when the project has more than one person. Invite someone to work on it with you.";
    public const string StateLoading = "Reading the coworking of this project...";
    public const string StateSaveFailed = "Not changed: the GalsaTra server kept the current state.";
    public const string SuspendConfirmTitle = "Suspend coworking";

    public const string RemoteNotActiveTitle = "Remote agent execution: Not active yet";
    public const string RemoteNotActiveText = "Agents of this project cannot run tasks on a colleague's computer yet: GalsaTra will turn it on after it has been tested end to end. Nothing is proposed to this computer and nothing waits for your Start. You can still give work to a colleague under Assignments: they do it with their own agent.";

    public const string OnShort = "Your computers are in this project's coworking network.";
    public const string OffShort = "Suspended: you are isolated. You do not see the other computers and they do not see yours.";
    public const string MySuspendConfirmTitle = "Suspend your coworking";

    public const string SeenByOthers = "While you take part, the other members who take part see how busy your computers are, their names and system, how long nobody has used them, how many agent sessions are running and whether Claude Code or Codex are installed. Never files, commands or passwords.";
    public const string Billing = "Tasks run with your own Claude Code or Codex sign-in and subscription. GalsaTra never reads, stores or sends your sign-in.";

    public const string RunningTitle = "Running on this computer";
    public const string CancelTask = "Cancel";
    public const string CancellingTask = "Cancelling...";
    public const string CancelFailed = "The task is no longer running on this computer.";
    public const string MySaveFailed = "Not changed: the GalsaTra server kept your current choice.";

    // The scope sentence, saying what Coworking does and what it does not do.
    public const string ScopeToday = "Today Coworking on this project and the coworking state of the project are used to share resource measurements and for monitoring, not to run agents remotely.";

    /// <summary>
    /// The project name is inserted between double quotes exactly as given.
    /// </summary>
    public static string SuspendConfirmText(string project)
        => "Suspend coworking on \"" + project + "\"? No new coworking task can be proposed or started here until an Owner or a Manager resumes it. Nobody loses access to the project, personal choices and history stay, and tasks already started can finish.";

    public static string LabelOf(string state)
        => state == StateSuspended ? SuspendedLabel
            : state == StateNotAvailable ? NotAvailableLabel
            : ActiveLabel;

    public static string HelpOf(string state)
        => state == StateSuspended ? SuspendedHelp
            : state == StateNotAvailable ? NotAvailableHelp
            : ActiveHelp;

    /// <summary>
    /// One gives "1 collaborator"; every other count, zero included, takes the plural, as in "0
    /// collaborators".
    /// </summary>
    public static string CollaboratorsText(int n) => n + (n == 1 ? " collaborator" : " collaborators");

    public static string MySuspendConfirmText(string project)
        => "Suspend your coworking on \"" + project + "\"? You will not see the other computers of this project and they will not see yours; no task is proposed to your computers and you cannot propose any. Resume whenever you want.";

    /// <summary>
    /// An empty title becomes "A task" and an empty requester drops the requested-by part, so two
    /// empty arguments give just "A task".
    /// </summary>
    public static string RunningLine(string title, string requestedBy)
        => (string.IsNullOrEmpty(title) ? "A task" : title)
           + (string.IsNullOrEmpty(requestedBy) ? "" : " · requested by " + requestedBy);

    /// <summary>
    /// Any count other than 1, zero included, uses the plural sentence.
    /// </summary>
    public static string RunningElsewhere(int n)
        => n == 1
            ? "1 more task of another project is running on this computer."
            : n + " more tasks of other projects are running on this computer.";
}

internal static class CoworkingPrefJson
{
    // `site` is the project's ID, sent as `site_name`.
    public const string Path = "/coord/coworking.php";

    /// <summary>
    /// The four-argument form is a plain preference call with no state field.
    /// </summary>
    internal static string Body(string site, string action, bool? on, bool explained)
        => Body(site, action, on, explained, null);

    // `state` null is a plain preference call.
    internal static string Body(string site, string action, bool? on, bool explained, string? state)
    {
        // Fields go in a fixed order: action, site_name, then state, coworking and explained only
        // when given; action is inserted without quoting, so it must be a plain token such as get,
        // set or set_state.
        var b = "{\"action\":\"" + action + "\",\"site_name\":" + CoreSeamBridge.Json.Q(site ?? "");
        if (state != null) b += ",\"state\":" + CoreSeamBridge.Json.Q(state);
        // A null on leaves the coworking field out entirely, which lets MarkExplainedAsync send
        // only the explained flag without touching the switch.
        if (on.HasValue) b += ",\"coworking\":" + (on.Value ? "true" : "false");
        if (explained) b += ",\"explained\":true";
        return b + "}";
    }

    /// <summary>
    /// Without a data object the result is a failure carrying the response's HTTP status, or 0 when
    /// there is no response at all.
    /// </summary>
    internal static CoworkingPref Parse(ApiResponse r)
    {
        var d = CoreSeamBridge.Json.Data(r, out var error, out var code);
        var http = r?.HttpStatus ?? 0;
        if (d == null)
        {
            // A host that is not the control plane and answers 404 does not
            // offer coworking.php at all.
            if (r != null && r.TransportError && r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                http = 404;
            return CoworkingPref.Failed(error, code, http);
        }

        // ParseData assumes 200; the real HTTP status replaces it here.
        var pref = ParseData(d);
        pref.HttpStatus = http;
        return pref;
    }

    /// <summary>
    /// Reads a bare data object; unreadable input fails with code parse but status 200, so
    /// NotOffered stays false.
    /// </summary>
    internal static CoworkingPref ParseJson(string? dataJson)
    {
        var d = CoreSeamBridge.Json.ParseObject(dataJson ?? "");
        return d == null
            ? CoworkingPref.Failed("The answer of the server could not be read.", "parse", 200)
            : ParseData(d);
    }

    internal static CoworkingPref ParseData(Dictionary<string, object?> d)
    {
        var pref = new CoworkingPref { Ok = true, HttpStatus = 200 };
        // Only an explicit boolean false turns the switch off; a missing key or a non-boolean
        // value leaves it on.
        pref.On = !d.TryGetValue("coworking", out var v) || v is not bool on || on;
        // These flags need an explicit true; a missing key or another type reads as false.
        pref.Set = d.TryGetValue("set", out v) && v is bool wasSet && wasSet;
        pref.Explained = d.TryGetValue("explained", out v) && v is bool wasExplained && wasExplained;
        pref.Changed = d.TryGetValue("changed", out v) && v is bool changed && changed;
        var title = CoreSeamBridge.Json.Str(d, "title");
        var help = CoreSeamBridge.Json.Str(d, "help");
        var offHelp = CoreSeamBridge.Json.Str(d, "off_help");
        if (!string.IsNullOrEmpty(title)) pref.Title = title;
        if (!string.IsNullOrEmpty(help)) pref.Help = help;
        if (!string.IsNullOrEmpty(offHelp)) pref.OffHelp = offHelp;
        // The two short lines of the strip; a server that sends none keeps the known values.
        var onShort = CoreSeamBridge.Json.Str(d, "on_short");
        var offShort = CoreSeamBridge.Json.Str(d, "off_short");
        if (!string.IsNullOrEmpty(onShort)) pref.OnShort = onShort;
        if (!string.IsNullOrEmpty(offShort)) pref.OffShort = offShort;
        pref.RemoteExecutionReady = d.TryGetValue("remote_execution_ready", out v) && v is bool ready && ready;

        var project = CoreSeamBridge.Json.Obj(d, "project");
        if (project != null)
        {
            var state = CoreSeamBridge.Json.Str(project, "state");
            // A missing or unknown state is ignored as a whole, so HasProjectState stays false and
            // no project field is filled.
            if (state is CoworkingText.StateActive or CoworkingText.StateSuspended or CoworkingText.StateNotAvailable)
            {
                pref.HasProjectState = true;
                pref.ProjectState = state;
                // Server permission alone is not enough: a NOT_AVAILABLE project can never be
                // changed here.
                pref.CanChangeState = project.TryGetValue("can_change", out v) && v is bool canChange && canChange
                                      && state != CoworkingText.StateNotAvailable;
                pref.StateChangedBy = CoreSeamBridge.Json.Str(project, "changed_by") ?? "";
                pref.StateChangedUtc = CoreSeamBridge.Json.Str(project, "changed_utc") ?? "";
                var stateHelp = CoreSeamBridge.Json.Str(project, "help");
                // Without help text from the server, the local sentence for the state is used.
                pref.StateHelp = string.IsNullOrEmpty(stateHelp) ? CoworkingText.HelpOf(state) : stateHelp;
                // Clamped as a long before the int cast, so huge or negative counts cannot
                // overflow; -5 becomes 0, and 0 is the default passed for a missing count.
                pref.Collaborators = (int)Math.Clamp(CoreSeamBridge.Json.Num(project, "collaborators", 0L), 0L, 100000L);
            }
        }
        return pref;
    }
}

// POST coworking.php through RemoteApi, with the bearer token and an explicit timeout.
internal sealed class CoreCoworkingPrefService : ICoworkingPrefService
{
    /// <summary>
    /// Timeout in milliseconds passed with every POST, 15 seconds.
    /// </summary>
    public const int TimeoutMs = 15000;

    // Test seam: replaces only the HTTP POST; the request is still built from
    // the live CoreBoot session.
    public Func<string, string, string?, int, ApiResponse>? PostHookForTest;

    /// <summary>
    /// All four calls go through Call: get reads; set with on saves the switch; set with only
    /// explained sends that flag; set_state sends ACTIVE or SUSPENDED.
    /// </summary>
    public Task<CoworkingPref> GetAsync(string project) => Call(project, "get", null, false);
    public Task<CoworkingPref> SetAsync(string project, bool on) => Call(project, "set", on, false);
    public Task<CoworkingPref> MarkExplainedAsync(string project) => Call(project, "set", null, true);
    public Task<CoworkingPref> SetStateAsync(string project, bool active)
        => Call(project, "set_state", null, false,
            active ? CoworkingText.StateActive : CoworkingText.StateSuspended);

    Task<CoworkingPref> Call(string project, string action, bool? on, bool explained, string? state = null)
    {
        string? bearer = null;
        // Any exception while reading the session is swallowed and leaves bearer null.
        try { if (CoreBoot.IsLoaded) bearer = CoreBoot.Session?.Token; } catch { }

        // No bearer or no project means no request at all.
        if (PostHookForTest is null && (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project)))
            return Task.FromResult(CoworkingPref.Failed("", "not_signed_in", 401));

        // The hook is read once, so the worker uses the value set when the call began.
        var post = PostHookForTest;
        // The blocking POST runs on a thread-pool task, so the caller is not held for up to
        // TimeoutMs.
        return Task.Run(() =>
        {
            ApiResponse? r = null;
            var body = CoworkingPrefJson.Body(project, action, on, explained, state);
            try
            {
                // With the hook set, the request is still made when bearer or project is empty,
                // because the early return above is skipped.
                r = post != null
                    ? post(CoworkingPrefJson.Path, body, bearer, TimeoutMs)
                    : RemoteApi.PostJson(CoworkingPrefJson.Path, body, bearer, TimeoutMs);
            }
            catch (Exception ex)
            {
                // A transport exception gives status 0, so NotOffered stays false and the page
                // shows the error.
                return CoworkingPref.Failed(
                    "GalsaTra could not reach the server: " + ex.Message, "exception", 0);
            }

            // Parse errors are caught on their own so that the response's HTTP status, if any, is
            // kept.
            try { return CoworkingPrefJson.Parse(r); }
            catch (Exception ex)
            {
                return CoworkingPref.Failed(
                    "GalsaTra could not read the answer: " + ex.Message, "exception", r?.HttpStatus ?? 0);
            }
        });
    }
}

// Offline stand-in for coworking.php. NotOffered answers 404 like a server
// without the endpoint; OldServer answers without the project state.
internal sealed class SampleCoworkingPrefService : ICoworkingPrefService
{
    /// <summary>
    /// Switches shaping every answer: Fail makes saves answer 503; NotOffered turns every answer
    /// into a 404 failure; OldServer drops project state and remote readiness; RemoteReady sets
    /// remote readiness.
    /// </summary>
    public bool Explained;
    public bool Fail;
    public bool NotOffered;
    public bool OldServer;
    public bool RemoteReady;

    /// <summary>
    /// Checks run in the order Fail, CanChange, Collaborators, so Fail answers 503 even to a caller
    /// without permission, and a one-collaborator project gives 409 only after the permission
    /// check; NotOffered still applies later through Now.
    /// </summary>
    public Task<CoworkingPref> SetStateAsync(string project, bool active)
    {
        lock (Calls) Calls.Add("state:" + project + ":" + (active ? "active" : "suspended"));
        if (Fail) return Task.FromResult(CoworkingPref.Failed("Not changed", "ERR_BUSY", 503));
        if (!CanChange)
            return Task.FromResult(CoworkingPref.Failed(
                "Only the project Owner or a Manager can suspend or resume Coworking on this project.",
                "ERR_OWNER_OR_MANAGER", 403));
        if (Collaborators < 2)
            return Task.FromResult(CoworkingPref.Failed(
                "Coworking is not available on this project: it has only one collaborator.",
                "COWORKING_NOT_AVAILABLE", 409));

        var state = active ? CoworkingText.StateActive : CoworkingText.StateSuspended;
        // Changed is true only when the state really moves, and only then are ChangedBy and
        // ChangedUtc stamped, so saving the same state again keeps the earlier stamp.
        var changed = State != state;
        State = state;
        if (changed) { ChangedBy = "Alex"; ChangedUtc = "2026-11-21T09:30:00Z"; }
        var pref = Now();
        pref.Changed = changed;
        return Task.FromResult(pref);
    }

    /// <summary>
    /// Fail does not affect reads; only NotOffered makes this fail.
    /// </summary>
    public Task<CoworkingPref> GetAsync(string project)
    {
        lock (Calls) Calls.Add("get:" + project);
        return Task.FromResult(Now());
    }

    public Task<CoworkingPref> SetAsync(string project, bool on)
    {
        lock (Calls) Calls.Add("set:" + project + ":" + (on ? "on" : "off"));
        if (Fail) return Task.FromResult(CoworkingPref.Failed("Not saved", "ERR_BUSY", 503));
        // Compared before storing, so setting on when it is already on returns Changed false.
        var changed = On != on;
        On = on;
        var pref = Now();
        pref.Changed = changed;
        return Task.FromResult(pref);
    }

    public Task<CoworkingPref> MarkExplainedAsync(string project)
    {
        lock (Calls) Calls.Add("explained:" + project);
        if (Fail) return Task.FromResult(CoworkingPref.Failed("Not saved", "ERR_BUSY", 503));
        // Explained only goes from false to true; Changed is not reported.
        Explained = true;
        return Task.FromResult(Now());
    }

    /// <summary>
    /// Every successful answer is built from the current fields, so each call reflects the earlier
    /// calls on the same instance.
    /// </summary>
    private CoworkingPref Now()
    {
        if (NotOffered) return CoworkingPref.Failed("", "", 404);
        var pref = new CoworkingPref
        {
            Ok = true, HttpStatus = 200, On = On, Set = true, Explained = Explained,
            RemoteExecutionReady = RemoteReady && !OldServer,
        };
        if (!OldServer)
        {
            // With fewer than two collaborators the reported state is NOT_AVAILABLE whatever State
            // holds: Collaborators 1 with State SUSPENDED reports NOT_AVAILABLE and CanChangeState
            // false, while State itself stays SUSPENDED.
            var state = Collaborators < 2 ? CoworkingText.StateNotAvailable : State;
            pref.HasProjectState = true;
            pref.ProjectState = state;
            pref.Collaborators = Collaborators;
            pref.CanChangeState = CanChange && state != CoworkingText.StateNotAvailable;
            pref.StateChangedBy = ChangedBy;
            pref.StateChangedUtc = ChangedUtc;
            pref.StateHelp = CoworkingText.HelpOf(state);
        }
        return pref;
    }

    /// <summary>
    /// Defaults of switch on, project active, three collaborators and change allowed make a fresh
    /// instance answer like a shared project that the user may manage.
    /// </summary>
    public readonly List<string> Calls = new();
    public bool On = true;
    public string State = CoworkingText.StateActive;
    public string ChangedBy = "";
    public string ChangedUtc = "";
    public int Collaborators = 3;
    public bool CanChange = true;
}

internal sealed class DbTestLine
{
    public DbTone Tone;
    /// <summary>
    /// Nullable, so a line can carry no repair choice at all, apart from true or false.
    /// </summary>
    public bool? RepairOnSave;
    public string Text = "";
}
