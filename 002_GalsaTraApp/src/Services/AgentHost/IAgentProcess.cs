/*
 * Declares the pieces that run an agent task. A capacity policy decides whether a task may run
 * now. A launcher starts a process whose output lines are fed to a parser that yields events. A
 * workspace file system gives each task its own folder. Three boxes list tasks that are waiting to
 * start, running, or awaiting release, and act on them. A clock and an environment reader are
 * injected rather than read from the system.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Services.AgentHost;

public enum AgentEventKind { Started, Message, ToolCall, Question, Result, Error }

/// <summary>
/// A run ends with exactly one of these statuses, and Refused covers a task that never started.
/// </summary>
public enum AgentRunStatus { Refused, Completed, WaitingHuman, Failed, TimedOut, Cancelled }

public interface IAgentCapacityPolicy
{
    /// <summary>
    /// Paused, the project and provider switches, the concurrency cap and the time window are
    /// separate checks, so a task may run only when all of them allow it.
    /// </summary>
    bool Paused { get; }
    bool ProjectEnabled(string projectId);
    bool ProviderEnabled(string provider);
    int MaxConcurrentTasks { get; }
    /// <summary>
    /// AllowsTime takes local time, unlike the UTC value that IAgentClock supplies.
    /// </summary>
    bool AllowsTime(System.DateTime localNow);
}

public interface IAgentClock
{
    System.DateTime UtcNow { get; }
}

public interface IAgentEnvironment
{
    string Get(string name);
}

public interface IAgentProcess : IDisposable
{
    int Id { get; }
    /// <summary>
    /// Output is read one line at a time, and each line can be passed to IAgentStreamParser.Feed.
    /// </summary>
    Task<string> ReadLineAsync(CancellationToken ct);
    bool HasExited { get; }
    int ExitCode { get; }
    Task WaitForExitAsync(CancellationToken ct);
    void KillTree();
    /// <summary>
    /// Handle is a native-size integer. ITaskJob.Assign in the governor takes a handle of the same
    /// type together with a pid.
    /// </summary>
    nint Handle { get; }
    long StderrBytes { get; }
    bool BelowNormal { get; }
}

public interface IAgentProcessLauncher
{
    IAgentProcess Start(ProcessSpec spec);
}

public interface IAgentStreamParser
{
    /// <summary>
    /// A single line may produce no events or several. Lines that yield nothing can be counted in
    /// Ignored.
    /// </summary>
    IEnumerable<AgentEvent> Feed(string line);
    int Ignored { get; }
    string LastMessage { get; }
}

public interface IAgentWorkspaceFs
{
    /// <summary>
    /// CreateEphemeral returns the path of a new folder under root. DeleteTree reports through its
    /// bool whether removal succeeded.
    /// </summary>
    string CreateEphemeral(string root);
    void CreateDirectory(string path);
    void WriteFile(string path, string content);
    bool DeleteTree(string path);
    bool Exists(string path);
    IEnumerable<string> AllFiles(string path);
    string ReadFile(string path);
}

public interface ICoworkingReleaseBox
{
    IReadOnlyList<AwaitingReleaseInfo> AwaitingRelease { get; }
    /// <summary>
    /// One call covers both choices: the bool selects release or its opposite, and the string
    /// returned describes the result.
    /// </summary>
    string Release(string taskId, bool release);
}

public interface ICoworkingRunningBox
{
    IReadOnlyList<CoworkingRunner.RunningCoworkingInfo> Running { get; }
    bool CancelLocal(string taskId);
}

public interface ICoworkingStartBox
{
    IReadOnlyList<AwaitingStartInfo> Waiting { get; }
    string Start(string taskId);
    string Decline(string taskId);
    /// <summary>
    /// The prompt comes back through the out parameter, next to the returned string.
    /// </summary>
    string ExactInstruction(string taskId, out string prompt);
}
