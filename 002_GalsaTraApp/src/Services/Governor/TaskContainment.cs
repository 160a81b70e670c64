/*
 * The limits of one task and the containment that holds them. TaskLimits carries the memory, CPU,
 * wall time, cost and process caps. TaskContainment.ForThisSystem gives the containment of this
 * computer: a watched job that follows the processes assigned to it and their descendants,
 * sums their resident memory each second, raises LimitExceeded with the stop code when the memory
 * or process cap is passed or the wall time runs out, and on Terminate kills every process it
 * holds. Where the process table cannot be read, the containment is unsupported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace GalsaTra.App.Services.Governor;

public sealed class TaskLimits
{
    public int MemoryMb;
    public int CpuPercent;
    public TimeSpan Wall;
    public double? MaxCostUsd;
    public int MaxProcesses;

    public static TaskLimits For(int memoryMb, int cpuPercent, TimeSpan wall, double? maxCostUsd = null, int maxProcesses = 32) =>
        new() { MemoryMb = Math.Max(0, memoryMb), CpuPercent = Math.Max(0, Math.Min(100, cpuPercent)), Wall = wall, MaxCostUsd = maxCostUsd, MaxProcesses = Math.Max(1, maxProcesses) };
}

/// <summary>A process that could not be put in its task's container.</summary>
public sealed class TaskContainmentException : Exception
{
    public TaskContainmentException(string message) : base(message) { }
}

public static class TaskContainment
{
    public static ITaskContainment ForThisSystem() => new WatchedContainment();
}

/// <summary>Contains a task by watching its process tree.</summary>
public sealed class WatchedContainment : ITaskContainment
{
    private readonly Func<List<ProcessTree.Entry>> _snapshot;
    private readonly TimeSpan _period;

    public WatchedContainment(Func<List<ProcessTree.Entry>>? snapshot = null, TimeSpan? period = null)
    {
        _snapshot = snapshot ?? ProcessTree.Snapshot;
        _period = period ?? TimeSpan.FromSeconds(1);
    }

    public bool Supported
    {
        get { try { return _snapshot().Count > 0; } catch { return false; } }
    }

    public ITaskJob Create(string taskId, TaskLimits limits, out string why)
    {
        why = null!;
        if (!Supported) { why = TaskStopCodes.Unsupported; return null!; }
        return new WatchedJob(limits ?? TaskLimits.For(0, 100, TimeSpan.Zero), _snapshot, _period);
    }
}

internal sealed class WatchedJob : ITaskJob
{
    private readonly TaskLimits _limits;
    private readonly Func<List<ProcessTree.Entry>> _snapshot;
    private readonly DateTime _deadline;
    private readonly object _lk = new();
    private readonly HashSet<int> _roots = new();
    private List<int> _pids = new();
    private Timer? _timer;
    private string _hit = "";
    private long _peakMb;
    private bool _done;

    public WatchedJob(TaskLimits limits, Func<List<ProcessTree.Entry>> snapshot, TimeSpan period)
    {
        _limits = limits; _snapshot = snapshot;
        _deadline = limits.Wall > TimeSpan.Zero ? DateTime.UtcNow + limits.Wall : DateTime.MaxValue;
        _timer = new Timer(_ => Check(), null, period, period);
    }

    public string Kind => "watch";
    public string LimitHit { get { lock (_lk) return _hit; } }
    public event Action<string>? LimitExceeded;
    public long PeakMemoryMb { get { lock (_lk) return _peakMb; } }
    public int ActiveProcesses { get { lock (_lk) return _pids.Count; } }
    public IReadOnlyList<int> ProcessIds() { lock (_lk) return _pids.ToList(); }

    public bool Assign(nint processHandle, int pid)
    {
        if (pid <= 0) return false;
        lock (_lk)
        {
            if (_done) return false;
            _roots.Add(pid);
            if (!_pids.Contains(pid)) _pids.Add(pid);
        }
        return true;
    }

    /// <summary>One look at the held processes: refreshes the set, then applies the caps.</summary>
    internal void Check()
    {
        List<ProcessTree.Entry> tree;
        try { tree = _snapshot(); } catch { return; }
        string? code = null;
        lock (_lk)
        {
            if (_done || _roots.Count == 0) return;
            var live = new HashSet<int>(tree.Select(e => e.Pid));
            var held = new List<int>();
            foreach (int r in _roots)
            {
                if (!live.Contains(r)) continue;
                held.Add(r);
                held.AddRange(ProcessTree.DescendantsDeepestFirst(r, 0, tree));
            }
            // A descendant whose parent already left stays held while it lives.
            foreach (int p in _pids) if (live.Contains(p) && !held.Contains(p)) held.Add(p);
            _pids = held.Distinct().ToList();
            long mb = tree.Where(e => _pids.Contains(e.Pid)).Sum(e => e.RssKb) / 1024;
            if (mb > _peakMb) _peakMb = mb;
            if (_limits.MemoryMb > 0 && mb > _limits.MemoryMb) code = TaskStopCodes.Memory;
            else if (_pids.Count > _limits.MaxProcesses) code = TaskStopCodes.Processes;
            else if (DateTime.UtcNow > _deadline && _pids.Count > 0) code = TaskStopCodes.Budget;
            if (code != null && _hit.Length == 0) _hit = code; else code = null;
        }
        if (code != null) { try { LimitExceeded?.Invoke(code); } catch { } }
    }

    public void Terminate()
    {
        List<int> all;
        List<ProcessTree.Entry> tree;
        try { tree = _snapshot(); } catch { tree = new List<ProcessTree.Entry>(); }
        lock (_lk)
        {
            all = new List<int>();
            foreach (int r in _roots) all.AddRange(ProcessTree.DescendantsDeepestFirst(r, 0, tree));
            all.AddRange(_pids);
            all.AddRange(_roots);
        }
        foreach (int pid in all.Distinct())
        {
            try { using var p = Process.GetProcessById(pid); p.Kill(); } catch { }
        }
    }

    public void Dispose()
    {
        Timer? t;
        lock (_lk) { _done = true; t = _timer; _timer = null; }
        try { t?.Dispose(); } catch { }
    }
}
