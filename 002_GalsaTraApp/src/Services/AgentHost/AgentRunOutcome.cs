/*
 * Holds everything recorded about one agent run as plain public fields with no logic of its own.
 * These cover the status and any refusal or error code, the agent's summary and reported lists, an
 * open question, and turn, cost and token figures. They also cover process and containment
 * details, governor and isolation reports, and the collected events. The list fields start empty,
 * so a run that reports nothing still yields empty lists rather than null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GalsaTra.App.Services.Governor;
using GalsaTra.App.Services.AgentHost.Isolation;

namespace GalsaTra.App.Services.AgentHost;

public sealed class AgentRunOutcome
{
    public string? TaskId;
    public AgentRunStatus Status;
    public string? RefusalCode;
    public string? Reason;
    public string? ErrorCode;
    public string? SessionId;

    /// <summary>The agent's final self-declared summary (from <c>GALSATRA_RESULT:</c>), or its last message.</summary>
    public string? Summary;

    public List<string> Done = new();
    public List<string> Files = new();
    public List<string> Tests = new();
    public List<string> OpenQuestions = new();

    public string? Question;
    public string? QuestionVia;
    public int? Turns;
    public double? CostUsd;

    /// <summary>Provider-reported token usage. Null means the provider did not report it, which is distinct from zero.</summary>
    public AgentTokenUsage? Usage;

    /// <summary>Why <see cref="Usage"/> is null, shown instead of a number that was never measured.</summary>
    public string? UsageUnknownReason;

    public int? ExitCode;
    public bool LowPriority;
    public string? Containment;
    public long? PeakMemoryMb;

    public GovernorAdmission? Admission;
    public GovernorReport? Machine;

    public bool WorkspaceDeleted;
    public string? Workspace;
    public int IgnoredLines;
    public List<AgentEvent> Events = new();

    public IsolationReport? Isolation;

    /// <summary>Set by the host after the workspace is removed, reporting what was left behind once the process tree
    /// exited.</summary>
    public string? IsolationResidue;
}
