/*
 * Declares resource governance for tasks. A containment creates a job for each task, processes are
 * assigned to that job, and the job raises LimitExceeded and can be terminated. Around it sit
 * pressure levels, process samples and the stop codes that record why a task ended.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra.App.Services.Governor;

public interface ITaskContainment
{
    bool Supported { get; }
    /// <summary>
    /// When containment fails, the reason comes back in why. TaskStopCodes.Unsupported is the code
    /// for that case.
    /// </summary>
    ITaskJob Create(string taskId, TaskLimits limits, out string why);
}

public interface ITaskJob : IDisposable
{
    string Kind { get; }
    /// <summary>
    /// A process is assigned by handle and pid together, the same handle that IAgentProcess
    /// exposes.
    /// </summary>
    bool Assign(nint processHandle, int pid);
    string LimitHit { get; }
    event Action<string> LimitExceeded;
    int ActiveProcesses { get; }
    IReadOnlyList<int> ProcessIds();
    long PeakMemoryMb { get; }
    void Terminate();
}

public enum PressureLevel
{
    Green,
    Amber,
    Red,
    Critical,
    /// <summary>
    /// Recovering follows Critical in the order of values, but the enum itself shows no ordering of
    /// levels.
    /// </summary>
    Recovering,
}

public struct ProcSample
{
    public int Pid;
    public int ParentPid;
    public long RssKb;
}

public static class TaskStopCodes
{
    public const string Memory = "RESOURCE_MEMORY_LIMIT";
    public const string Processes = "RESOURCE_PROCESS_LIMIT";
    public const string Budget = "BUDGET_EXCEEDED";
    public const string Interrupted = "INTERRUPTED";
    public const string Unsupported = "RESOURCE_LIMIT_UNSUPPORTED";
}
