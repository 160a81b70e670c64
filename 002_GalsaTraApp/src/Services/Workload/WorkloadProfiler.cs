/*
 * Follows the process trees that agent sessions start and charges their CPU, I/O and memory either
 * to a per-tree unit or to the owning session's footprint. Each Tick does these steps in order: it
 * rebinds agent PIDs from the live sessions, opens or closes footprints, takes one process
 * listing, admits new descendants breadth-first, reads counters from every open handle, and folds
 * the members' totals into each subject's Acc. Machine runs on its own cadence and spreads each
 * machine-wide sample over every window still open. TakeChanges turns Acc state into START,
 * CHECKPOINT and FINAL records plus finished time buckets, then frees the handles of subjects that
 * are done. All maps and lists are shared by these calls without locking, so only one thread may
 * call them.
 */
using System.Diagnostics;

namespace GalsaTra.App.Services.Workload;

/// <summary>
/// Fuses process-tree observations with a machine timeline, attributing consumption (spec §§5-12).
/// </summary>
/// <remarks>
/// Driven at the platform beat by a single thread. We manage: one Agent <c>executor_command</c> unit per process
/// tree (recipe classification set, §9.4.1), plus one <c>AGENT_SESSION_FOOTPRINT</c> per session for the host,
/// bridge, launcher and MCP-server consumption that is resident on the agent's behalf but is not a tool call.
/// CPU comes from process times; I/O bytes and operations from the latest read; RAM from point samples.
/// </remarks>
internal sealed class WorkloadProfiler : IDisposable
{
  /// <summary>
  /// FILETIME counts 100 ns ticks, so 10,000 ticks make one millisecond; every conversion between
  /// UTC file times and monotonic milliseconds divides by this.
  /// </summary>
  private const double FtPerMs = 10000d;

  public WorkloadProfiler(IWorkloadProbe os, IWorkloadClock clock, WorkloadProfilerOptions? options = null)
  {
    _os = os;
    _clock = clock;
    _o = options ?? new WorkloadProfilerOptions();
    // Clamped to at least 1 because every percent-of-machine figure divides by _cores.
    _cores = Math.Max(1, os.LogicalProcessorCount);
    _machine = new MachineSampler(os, clock);
  }
  private readonly IWorkloadProbe _os;
  private readonly IWorkloadClock _clock;
  private readonly WorkloadProfilerOptions _o;
  private readonly int _cores;
  /// <summary>
  /// Every tracked process, keyed by PID. Each Proc is attached to exactly one unit or one
  /// footprint, and it stays here until Release removes that same instance.
  /// </summary>
  private readonly Dictionary<int, Proc> _procs = new();
  /// <summary>
  /// Children already turned down, with the parent, executable and creation time seen at that
  /// moment, so they are not reopened on every tick.
  /// </summary>
  private readonly Dictionary<int, Rejected> _rejected = new();
  private readonly List<Unit> _units = new();
  private readonly Dictionary<string, Foot> _feet = new(StringComparer.Ordinal);
  /// <summary>
  /// Rebuilt on every tick from the sessions passed in. Only these PIDs can start a new unit or add
  /// a direct child to a footprint.
  /// </summary>
  private readonly Dictionary<int, AgentRef> _agents = new();
  /// <summary>
  /// Holds the newest machine points, at most 64, so that InitContext can find the environment in
  /// force when a window opened.
  /// </summary>
  private readonly List<MachinePoint> _ring = new();
  /// <summary>
  /// The process-listing buffer, reused on every tick. Between a Snapshot call and the next one it
  /// holds the previous listing.
  /// </summary>
  private readonly List<WorkloadProcEntry> _snap = new(512);
  /// <summary>
  /// Together with _next this forms a child index over _snap. _firstChild maps a parent PID to the
  /// index of its first child, and _next[i] gives the next sibling's index, or -1 at the end.
  /// </summary>
  private readonly Dictionary<int, int> _firstChild = new();
  private int[] _next = new int[512];
  private readonly HashSet<int> _present = new();
  private readonly Queue<int> _bfs = new();
  /// <summary>
  /// Set to the first slotMono ever seen. Until then SlotAtOrBefore returns now and Expected
  /// returns 0.
  /// </summary>
  private long _gridOrigin = long.MinValue;
  private readonly MachineSampler _machine;
  private int _sessionsOpen;
  /// <summary>
  /// The footprint flag's value on the previous tick, used to spot the moment it turns on.
  /// </summary>
  private bool _footWasOn;
  private long _tickCount;
  private long _tickFailures;
  private double _lastTickCostMs;

  /// <summary>
  /// Phase timings written by Tick on every call, including calls whose snapshot failed.
  /// </summary>
  public double LastSnapshotMs;
  public double LastDiscoverMs;
  public double LastReadMs;
  public double LastAggregateMs;

  // ---------- diagnostics ----------

  /// <summary>True while any unit, or any session footprint, is still open - the gate for the machine cadence.</summary>
  public bool HasOpenWork
  {
    get
    {
      // A unit that has closed but is still waiting to be emitted counts as open, so machine
      // sampling goes on until its post-end point arrives.
      foreach (var u in _units)
        if (!u.Emitted)
          return true;
      foreach (var f in _feet.Values)
        if (!f.Emitted)
          return true;
      return false;
    }
  }

  public int RunningUnits
  {
    // Leaves out units that are closed and only waiting for their FINAL record.
    get { int n = 0; foreach (var u in _units) if (!u.Emitted && !u.A.Closed) n++; return n; }
  }

  public int TrackedProcesses => _procs.Count;

  public int SessionsOpen => _sessionsOpen;

  public long Ticks => _tickCount;

  public long TickFailures => _tickFailures;

  public double LastTickCostMs => _lastTickCostMs;

  public int LogicalCores => _cores;

  public MachinePoint? LastMachinePoint => _machine.Last;

  // ---------- the tick ----------

  /// <summary>
  /// One collection tick at the platform beat. Per-phase stopwatches feed the profiler's own diagnostics.
  /// </summary>
  /// <param name="slotMono">The slot's nominal instant on the monotonic grid; coverage is measured against it.</param>
  /// <param name="sessions">Live occupancy observed at the slot: sessions, the anchor, and the current agent.</param>
  public void Tick(long slotMono, IReadOnlyList<WorkloadSession> sessions)
  {
    // offset is UTC milliseconds minus monotonic milliseconds, so monotonic = fileTime / FtPerMs -
    // offset. For example, utcFt 10,000,000 (1000 ms) at MonoMs 400 gives offset 600, and a
    // creation time of 9,000,000 then maps to monotonic 300.
    var now = _clock.MonoMs;
    var utcFt = _clock.UtcNow.ToFileTimeUtc();
    var offset = utcFt / FtPerMs - now;
    // The coverage grid is fixed to the first slot and never moves, except that Reset leaves it
    // unchanged.
    if (_gridOrigin == long.MinValue)
      _gridOrigin = slotMono;
    _tickCount++;
    // A null session list counts as zero sessions, and SyncFeet then closes every footprint.
    _sessionsOpen = sessions?.Count ?? 0;

    var footOn = false;
    // A flag callback that throws is treated as off, which closes every open footprint in
    // SyncFeet.
    try { footOn = _o.FootprintEnabled(); } catch { footOn = false; }
    // The footprint flag turning on re-opens the whole discovery window: children rejected while it was off
    // may now belong to a footprint.
    if (footOn && !_footWasOn)
      _rejected.Clear();
    _footWasOn = footOn;

    // Rebuilt from scratch, so an agent whose session has gone adds no new children. Processes
    // already tracked still seed discovery through _procs.
    _agents.Clear();
    if (sessions != null)
      foreach (var s in sessions)
      {
        // A PID shared by several sessions binds to the newest one, so its children are not swallowed into an
        // older session.
        if (!_agents.TryGetValue(s.AgentPid, out var prev) || s.Order > prev.Session.Order)
          _agents[s.AgentPid] = new AgentRef { Pid = s.AgentPid, Creation = s.AgentCreation, Session = s };
      }

    // Runs before the listing is taken, so new footprints exist before Discover attaches children.
    // At this point _snap still holds the previous tick's listing.
    SyncFeet(sessions, footOn, now, offset, utcFt);

    var swPhase = new Stopwatch(); swPhase.Start();
    // A failed listing skips discovery, but ReadAll still reads the existing handles. snapOk=false
    // then marks this beat as a gap in every window.
    bool snapOk = _os.Snapshot(_snap);
    LastSnapshotMs = swPhase.Elapsed.TotalMilliseconds; swPhase.Restart();
    if (!snapOk) _tickFailures++;
    else Discover(now, offset, utcFt, footOn);
    LastDiscoverMs = swPhase.Elapsed.TotalMilliseconds; swPhase.Restart();
    ReadAll(now, offset, utcFt);
    LastReadMs = swPhase.Elapsed.TotalMilliseconds; swPhase.Restart();
    // The running count is taken once, before any unit closes in this tick, so every subject
    // records the same concurrency.
    int running = 0;
    foreach (var u in _units) if (!u.Emitted && !u.A.Closed) running++;
    foreach (var u in _units)
      if (!u.Emitted) AggregateUnit(u, now, slotMono, snapOk, running);
    foreach (var f in _feet.Values)
      if (!f.Emitted) AggregateFoot(f, now, slotMono, snapOk, running);
    LastAggregateMs = swPhase.Elapsed.TotalMilliseconds;
    // Covers the whole tick, including all four phases and the time between them.
    _lastTickCostMs = _clock.MonoMs - now;
  }

  /// <summary>Opens footprints for sessions without one; retires footprints whose session is gone.</summary>
  private void SyncFeet(IReadOnlyList<WorkloadSession>? sessions, bool footOn, long now, double offset, long utcFt)
  {
    // Keys of the sessions present in this tick, compared ordinally just as _feet is keyed.
    var live = new HashSet<string>(StringComparer.Ordinal);
    if (sessions != null)
      foreach (var s in sessions)
        live.Add(s.Key);
    // Close footprints whose session ended before opening any for live sessions.
    foreach (var f in _feet.Values)
      if (!f.Ended && !f.Emitted && (!footOn || !live.Contains(f.Key)))
      {
        f.Ended = true;
        EndAcc(f.A, now, utcFt, offset);
      }
    // No footprint opens while the flag is off or when there are no sessions.
    if (!footOn || sessions == null)
      return;
    foreach (var s in sessions)
    {
      // The session already has a live footprint.
      if (_feet.TryGetValue(s.Key, out var f) && !f.Emitted && !f.Ended)
        continue;
      // An ended footprint whose FINAL has not been taken yet blocks a new one under the same key
      // until TakeChanges removes it.
      if (f != null && !f.Emitted)
        continue;
      f = new Foot { Key = s.Key, Id = Wo.NewWorkUnitId(), Session = s.Info };
      // A footprint's window starts at this tick, not at the session's start.
      f.A.StartMono = now;
      f.A.StartUtcFt = utcFt;
      f.A.StartFileTime = utcFt;
      InitContext(f.A, now);
      // Set after InitContext, whose Math.Max(…, 0) therefore sees the default 0. The value here
      // counts the units running before this tick's discovery.
      f.A.ActiveUnitsStart = RunningUnits;
      f.A.PeakUnits = f.A.ActiveUnitsStart;
      _feet[s.Key] = f;
      // Seed host, bridge and launcher when this tick can see them. The creation time is CHECKED, not trusted:
      // opening from a PID alone could capture a reused PID under the footprint's name.
      foreach (var aux in new[] { s.AgentPid, s.BridgePid, s.LauncherPid })
        if (aux > 0 && !_procs.ContainsKey(aux))
        {
          var ph = _os.Open(aux);
          if (ph == null) continue;
          var expected = aux == s.AgentPid ? s.AgentCreation : aux == s.BridgePid ? s.BridgeCreation : s.LauncherCreation;
          // 10,000,000 FILETIME ticks is one second, the largest allowed difference between the
          // handle's creation time and the creation time the session recorded.
          if (Math.Abs(ph.CreationFileTime - expected) > 10_000_000)
          {
            ph.Dispose();
            continue;
          }
          // Opened with an empty executable name, so the family is taken from a process listing
          // instead.
          var ap = NewProc(aux, "", ph, now, offset, utcFt);
          ap.Family = FamilyOfPid(aux);
          if (aux == s.AgentPid)
            f.AgentFamily = ap.Family;
          AddToFoot(f, ap);
        }
    }
  }

  private string FamilyOfPid(int pid)
  {
    // Searches the list held in _snap, which during SyncFeet is the previous tick's listing.
    foreach (var e in _snap)
      if (e.Pid == pid)
        return Wo.Family(e.ExeName);
    // Not in this tick's listing: resolve its name from a fresh listing.
    var tmp = new List<WorkloadProcEntry>();
    if (_os.Snapshot(tmp))
      foreach (var e in tmp)
        if (e.Pid == pid)
          return Wo.Family(e.ExeName);
    return "unknown";
  }

  /// <summary>
  /// Breadth-first admission of children, starting from the agents and every tracked process. A singly linked
  /// child index over the snapshot enumerates each parent's children; grandchildren follow as admitted
  /// children are queued in turn.
  /// </summary>
  /// <param name="now">Lane monotonic now.</param>
  /// <param name="footOn">Discover for the footprint (host) path as well.</param>
  private void Discover(long now, double offset, long utcFt, bool footOn)
  {
    int n = _snap.Count;
    // Grows by at least doubling and never shrinks, so the array is rarely reallocated.
    if (_next.Length < n)
      _next = new int[Math.Max(n, _next.Length * 2)];
    _firstChild.Clear();
    _present.Clear();
    // Built back to front, so first(parent) is the lowest-index member of its children chain.
    for (int i = n - 1; i >= 0; i--)
    {
      var e = _snap[i];
      _present.Add(e.Pid);
      _next[i] = _firstChild.TryGetValue(e.ParentPid, out int head) ? head : -1;
      _firstChild[e.ParentPid] = i;
    }
    // A cached rejection is stale once the PID is absent from the current listing.
    if (_rejected.Count > 0)
    {
      // Collected first, then removed, because a dictionary cannot be changed while it is being
      // enumerated.
      List<int>? gone = null;
      foreach (var kv in _rejected)
        if (!_present.Contains(kv.Key)) (gone ??= new List<int>()).Add(kv.Key);
      if (gone != null)
        foreach (var pid in gone)
          _rejected.Remove(pid);
    }
    _bfs.Clear();
    // Every tracked process seeds the search too, so a child whose parent joined on an earlier
    // tick is found, even when that parent has exited but has not been released yet.
    foreach (var k in _agents.Keys)
      _bfs.Enqueue(k);
    foreach (var k in _procs.Keys)
      _bfs.Enqueue(k);

    int guard = 0;
    // The guard stops the walk after 100,000 dequeues. The _procs check below also keeps any PID
    // from being admitted twice.
    while (_bfs.Count > 0 && guard++ < 100_000)
    {
      int ppid = _bfs.Dequeue();
      // A parent that has no children in this listing.
      if (!_firstChild.TryGetValue(ppid, out int i))
        continue;
      while (i >= 0)
      {
        var e = _snap[i];
        // An entry that names itself as its own parent is skipped.
        if (e.Pid != ppid && !_procs.ContainsKey(e.Pid))
        {
          // A previously-rejected process is not re-examined unless its parent, name or creation time changed.
          if (!_rejected.TryGetValue(e.Pid, out var rj) || rj.Ppid != e.ParentPid
              || !string.Equals(rj.Exe, e.ExeName, StringComparison.Ordinal)
              || (e.CreationFileTime != 0 && rj.Creation != e.CreationFileTime))
          {
            // Only admitted children are queued, so their own children are visited in this same
            // tick.
            if (Examine(e, ppid, now, offset, utcFt, footOn))
              _bfs.Enqueue(e.Pid);
          }
        }
        i = _next[i];
      }
    }
  }

  /// <summary>
  /// Overwrites any earlier rejection for this PID with the current parent, executable and creation
  /// time.
  /// </summary>
  private void Reject(WorkloadProcEntry e)
      => _rejected[e.Pid] = new Rejected { Ppid = e.ParentPid, Exe = e.ExeName, Creation = e.CreationFileTime };

  /// <summary>
  /// Decides one candidate child's fate. The parent is either an agent or a tracked process; the child's birth
  /// must lie inside the parent's lifetime, checked first on the listed creation time and again on the opened
  /// handle's, so a reused PID is never attached to the wrong tree.
  /// </summary>
  private bool Examine(WorkloadProcEntry e, int parentPid, long now, double offset, long utcFt, bool footOn)
  {
    Proc? discovered = null;
    AgentRef? a = null;
    // When a PID is both an agent and a tracked process, the agent path wins.
    if (!_agents.TryGetValue(parentPid, out a))
    {
      a = null;
      _procs.TryGetValue(parentPid, out discovered);
    }
    // A parent that is neither an agent nor tracked returns false without caching a rejection.
    if (discovered == null && a == null)
      return false;
    // A tracked parent that belongs to no unit and no footprint, or whose unit was already emitted, passes no
    // children on.
    if (discovered is { Unit: null, Foot: null }
        || discovered is { Unit.Emitted: true })
    {
      Reject(e);
      return false;
    }
    // The creation time from the listing, checked before any handle is opened.
    long cheap = e.CreationFileTime;
    if (cheap > 0)
    {
      if (discovered != null)
      {
        // The parent's birth lower-bounds the child's; an exited parent's exit time upper-bounds it. Zero means
        // unknown, which is confirmed by the strict handle check instead.
        if (cheap < discovered.Creation || (discovered.Exited && discovered.ExitFileTime > 0 && cheap > discovered.ExitFileTime))
        {
          Reject(e);
          return false;
        }
      }
      if (a != null)
      {
        var s = a.Session;
        bool isR = e.Pid == s.BridgePid || s.LauncherPid > 0 && e.Pid == s.LauncherPid;
        // A child listed as born before the agent process started cannot be its child, so it is
        // turned down.
        if (cheap < a.Creation)
        {
          Reject(e);
          return false;
        }
        // Without the footprint only recipe units are possible: the bridge, the launcher and anything born
        // inside the grace after registration are left out.
        if (!footOn)
        {
          // The grace is converted to FILETIME ticks by multiplying by 10,000. For example, a
          // grace of 2000 ms is 20,000,000 ticks, so a child born 1.5 s after registration is
          // turned down while footprints are off.
          if (isR || cheap <= s.RegisteredFileTime + _o.UnitBirthGraceMs * 10_000L)
          {
            Reject(e);
            return false;
          }
        }
      }
    }

    // Every path that returns false after this point disposes of the handle, except the one that
    // gives up access to a process that could not be opened.
    var h = _os.Open(e.Pid);
    if (h == null)
    {
      // §8.4: unobtainable is recorded, and the affected unit is TreeIncomplete.
      if (discovered != null && discovered.Unit != null)
        discovered.Unit.TreeIncomplete = true;
      Reject(e);
      return false;
    }
    long ft = h.CreationFileTime;
    // No rejection is cached here, so the new process under this PID is judged fresh when it
    // appears in a listing.
    if (cheap > 0 && ft != cheap)
    {
      h.Dispose();
      return false; // PID reused between enumeration and open - re-evaluated when the new process is enumerated.
    }
    if (discovered != null)
    {
      // Re-check on the handle's creation time: the bounds above could not evaluate a zero listed value.
      if (ft < discovered.Creation
          || (discovered.Exited && discovered.ExitFileTime > 0 && ft > discovered.ExitFileTime))
      {
        h.Dispose();
        Reject(e);
        return false;
      }
      // Creation time, handle and first-seen times are copied from the handle. Any earlier Proc
      // under this PID in _procs is replaced.
      var p = NewProc(e.Pid, e.ExeName, h, now, offset, utcFt);
      // The child attaches to the same unit or footprint as its parent.
      if (discovered.Unit != null)
        AddToUnit(discovered.Unit, p);
      else
        AddToFoot(discovered.Foot!, p);
      return true;
    }
    else
    {
      // The same agent bound as the listing check, applied again to the handle's creation time,
      // which is never zero here.
      if (ft < a!.Creation)
      {
        h.Dispose();
        Reject(e);
        return false;
      }
      var s = a.Session;
      // The launcher is named beside the bridge: neither belongs to a command.
      bool isR = e.Pid == s.BridgePid || (s.LauncherPid > 0 && e.Pid == s.LauncherPid);
      // Recipe unit: any child born after the grace that is neither the bridge/launcher nor an MCP server.
      bool recipeGraceOk = ft > s.RegisteredFileTime + _o.UnitBirthGraceMs * 10_000L;
      if (!isR && recipeGraceOk)
      {
        string? cmd = null;
        // A command line that cannot be read counts as null and is still passed to the MCP test.
        try { cmd = h.ReadCommandLine(); } catch { cmd = null; }
        if (!WorkloadRecipes.IsMcpServer(cmd, e.ExeName))
        {
          var proc = NewProc(e.Pid, e.ExeName, h, now, offset, utcFt);
          // Stored on the Proc so that AddToUnit takes it as the root's evidence without reading
          // it a second time.
          proc.CommandLine = cmd;
          NewUnit(proc, s, now, offset);
          return true;
        }
      }
      // Host footprint: while the session owns a live footprint, every other direct child attaches there.
      if (footOn && _feet.TryGetValue(s.Key, out var foot) && !foot.Ended && !foot.Emitted)
      {
        var fp = NewProc(e.Pid, e.ExeName, h, now, offset, utcFt);
        AddToFoot(foot, fp);
        return true;
      }
      h.Dispose();
      Reject(e);
      return false;
    }
  }

  private Proc NewProc(int pid, string exe, IWorkloadProcess h, long now, double offset, long utcFt)
  {
    // Creation comes from the handle, not from the listing, so a listed time of zero is never
    // stored.
    var p = new Proc { Pid = pid, Creation = h.CreationFileTime, Family = Wo.Family(exe), H = h,
                       FirstSeenMono = now, FirstSeenUtcFt = utcFt, FirstOffset = offset };
    _procs[pid] = p;
    return p;
  }

  private void NewUnit(Proc root, WorkloadSession s, long now, double offset)
  {
    var u = new Unit { Id = Wo.NewWorkUnitId(), Session = s.Info, Root = root };
    root.IsRoot = true;
    u.A.StartFileTime = root.Creation;
    // The root's birth is mapped onto the monotonic line with this tick's offset. With offset 600,
    // a creation of 9,000,000 gives StartMono 300.
    u.A.StartMono = root.Creation / FtPerMs - offset;
    if (u.A.StartMono > now) u.A.StartMono = now; // a birth after now is clamped to now
    u.A.StartUtcFt = root.Creation;
    AddToUnit(u, root);
    // Counts the open units plus this one, which is not in _units yet. Two running units give
    // rc=3.
    int rc = 1; foreach (var x in _units) if (!x.Emitted && !x.A.Closed) rc++;
    _units.Add(u);
    // Called after StartMono is set, so the machine-point search uses the root's birth and not
    // this tick.
    InitContext(u.A, now);
    u.A.ActiveUnitsStart = rc;
    u.A.PeakUnits = rc;
  }

  /// <summary>Machine/occupancy context a fresh accumulator starts from.</summary>
  private void InitContext(Acc a, long now)
  {
    a.SessionsStart = _sessionsOpen;
    a.PeakSessions = _sessionsOpen;
    // Only replaces a negative value with 0. Both callers assign ActiveUnitsStart themselves after
    // this call.
    a.ActiveUnitsStart = Math.Max(a.ActiveUnitsStart, 0);
    // The machine point latest at-or-before the window's start: the environment that was true when it opened.
    MachinePoint? s = null;
    // A linear scan over at most 64 points. MStart stays null when the window began before the
    // oldest point kept, and ApplyMachine later fills it with the first point at or after the
    // start.
    foreach (var p in _ring) if (p.Mono <= a.StartMono && (s == null || p.Mono > s.Mono)) s = p;
    a.MStart = s;
  }

  private void AddToUnit(Unit u, Proc p)
  {
    p.Unit = u;
    u.Members.Add(p);
    // Families are capped at 64 entries, and duplicates are dropped by exact string match.
    if (!u.Families.Contains(p.Family) && u.Families.Count < 64) u.Families.Add(p.Family);
    // The recipe evidence this new member can supply: its command line, read once at attach time.
    if (u.Recipe == null && u.CommandLines.Count < 16)
    {
      // The root's line is retained at creation; every other member's line is fetched here, once.
      var cl = p.CommandLine;
      // A root whose line could not be read in Examine is not read again here.
      if (cl == null && !ReferenceEquals(p, u.Root))
        try { cl = p.H.ReadCommandLine(); } catch { cl = null; }
      if (!string.IsNullOrEmpty(cl)) u.CommandLines.Add(cl);
    }
    // Cleared on every member, so no Proc keeps command-line text after attaching.
    p.CommandLine = null;
  }

  private void AddToFoot(Foot f, Proc p)
  {
    // Footprint members give no command lines, because footprints are never classified.
    p.Foot = f;
    f.Members.Add(p);
    if (!f.Families.Contains(p.Family) && f.Families.Count < 64) f.Families.Add(p.Family);
  }

  private void ReadAll(long now, double offset, long utcFt)
  {
    foreach (var p in _procs.Values)
    {
      // Cleared on every tick, so memory counts only when this tick's read supplied it.
      p.MemThisTick = false;
      // A process whose exit has been seen keeps its last values for good and is never read again.
      if (p.FinalRead)
        continue;
      WorkloadProcCounters c = default;
      bool ok = false;
      // A read that throws is treated as a failed read, and c is reset so no partial values are
      // used.
      try { ok = p.H.Read(out c); } catch { ok = false; c = default; }
      // A failed read on a live member makes the subject's beat a gap in aggregation.
      p.ReadOk = ok;
      if (!ok)
        continue;
      // 100 ns units divided by 10,000 give milliseconds. For example, 25,000,000 becomes 2500 ms.
      if (c.TimesOk) { p.UserMs = c.UserTime100ns / FtPerMs; p.KernelMs = c.KernelTime100ns / FtPerMs; p.TimesEver = true; }
      if (c.MemoryOk)
      {
        p.MemRead = true;
        // These are kept at their maximum, so a lower reading never lowers a recorded peak or
        // fault count.
        p.PageFaults = Math.Max(p.PageFaults, c.PageFaultCount);
        p.PeakWsMb = Math.Max(p.PeakWsMb, Wo.Mb(c.PeakWorkingSet));
        p.PeakCmMb = Math.Max(p.PeakCmMb, Wo.Mb(c.PeakPagefileUsage));
        // Current sizes are taken only when the process is not known to have exited, so an exited
        // process never adds to the live memory sums.
        if (!c.ExitKnown || !c.Exited)
        {
          p.WsMb = Wo.Mb(c.WorkingSet); p.PvMb = Wo.Mb(c.PrivateUsage); p.CmMb = Wo.Mb(c.PagefileUsage);
          p.MemThisTick = true;
          p.MemEverAlive = true;
        }
      }
      if (c.IoOk)
      {
        p.ReadB = c.ReadBytes; p.WriteB = c.WriteBytes; p.ReadOps = c.ReadOperations; p.WriteOps = c.WriteOperations;
        p.IoEver = true;
        // Sticky: once unknown, the operation counts stay unknown for this process.
        if (c.IoOpsUnknown) p.IoOpsUnknown = true;
      }
      // Footprint baseline at first read: every footprint consumption is current-minus-baseline (spec §9.3).
      if (!p.HasBase && p.Foot != null)
      {
        p.HasBase = true;
        p.BaseUserMs = p.UserMs; p.BaseKernelMs = p.KernelMs;
        p.BaseReadB = p.ReadB; p.BaseWriteB = p.WriteB; p.BaseReadOps = p.ReadOps; p.BaseWriteOps = p.WriteOps;
        p.BasePageFaults = p.PageFaults;
      }
      // Handled once per process. FinalRead then freezes its counters.
      if (c.ExitKnown && c.Exited && !p.Exited)
      {
        p.Exited = true;
        // The process's own exit time when its times were readable, else this tick's UTC (spec §5.2).
        p.ExitFileTime = c.TimesOk && c.ExitFileTime > 0 ? c.ExitFileTime : utcFt;
        // Stored so that ExitMono converts the exit time with the offset in force when the exit
        // was seen.
        p.ExitOffset = offset;
        p.FinalRead = true;
        p.FinalTimesOk = c.TimesOk;
        p.FinalIoOk = c.IoOk;
        // Example: with ShortChildMs at 100, a non-root member that lived 500,000 ticks (50 ms) is
        // counted, and any such child keeps the unit's quality from being FULL.
        if (!p.IsRoot && p.Unit != null && p.Creation > 0 && p.ExitFileTime > p.Creation
            && (p.ExitFileTime - p.Creation) / FtPerMs < _o.ShortChildMs)
          p.Unit.ShortChildren++;
        if (p.IsRoot && p.Unit != null && p.H.TryGetExitCode(out uint code))
        {
          p.Unit.RootExitOk = true;
          p.Unit.RootExit = code;
        }
      }
    }
  }

  /// <summary>
  /// Totals are rebuilt from the members' cumulative counters on every tick, so a failed read never
  /// loses data; it only leaves the value from the last good read.
  /// </summary>
  private void AggregateUnit(Unit u, long now, long slotMono, bool snapOk, int running)
  {
    var a = u.A;
    if (a.Closed)
      return;

    // Cumulative values over all members, exited ones included at their final read.
    double ut = 0, kt = 0, rb = 0, wb = 0, ro = 0, wo = 0, pf = 0, ws = 0, pv = 0, cm = 0;
    bool timesAll = true, ioAll = true, pfAll = true, readAll = true, memLive = true;
    int alive = 0;
    foreach (var p in u.Members)
    {
      // One member whose times were never readable makes the whole unit's CPU unknown, while the
      // sum still holds what was read.
      if (p.TimesEver) { ut += p.UserMs; kt += p.KernelMs; }
      else timesAll = false;
      if (p.IoEver) { rb += p.ReadB; wb += p.WriteB; ro += p.ReadOps; wo += p.WriteOps; }
      else ioAll = false;
      if (p.IoOpsUnknown) a.IoOpsUnknown = true;
      if (p.MemRead) pf += p.PageFaults; else pfAll = false;
      // Only live members can fail a read. Exited ones keep their final values.
      if (!p.FinalRead && !p.ReadOk) readAll = false;
      // One live member without memory this tick makes the tree sum incomplete, so no RAM sample
      // is taken.
      if (!p.Exited) { alive++; if (p.MemThisTick) { ws += p.WsMb; pv += p.PvMb; cm += p.CmMb; } else memLive = false; }
      // The floors come from every member's own peak, including exited members, so brief children
      // still count toward the peak fields.
      if (p.PeakWsMb > a.WsFloor) a.WsFloor = p.PeakWsMb;
      if (p.PeakCmMb > a.CmFloor) a.CmFloor = p.PeakCmMb;
    }
    a.UserMs = ut; a.KernelMs = kt; a.CpuMs = ut + kt; a.CpuKnown = timesAll;
    a.ReadB = rb; a.WriteB = wb; a.ReadOps = ro; a.WriteOps = wo; a.IoKnown = ioAll;
    a.PageFaults = pf; a.PfKnown = pfAll;
    // Orphan detect (§8.5): the root exited while members are still alive.
    if (u.Root.Exited && alive > 0) u.Orphan = true;

    if (alive > a.PeakProcs) a.PeakProcs = alive;
    if (running > a.PeakUnits) a.PeakUnits = running;
    if (_sessionsOpen > a.PeakSessions) a.PeakSessions = _sessionsOpen;

    // Retire a fully-exited unit (§8.3): end = the latest member exit time; never the later beat.
    bool justClosed = alive == 0 && !a.Closed;
    double closeT = now;
    if (justClosed)
    {
      double last = double.MinValue; long lastFt = 0;
      foreach (var p in u.Members)
      {
        // Every member has exited when alive is 0, so ExitMono is defined for all of them.
        double e = p.ExitMono;
        if (e > last) last = e;
        if (p.ExitFileTime > lastFt) lastFt = p.ExitFileTime;
      }
      if (last < a.StartMono) last = a.StartMono;
      // Never end before the last CPU point: no negative interval (spec §14.5).
      if (a.HasCpuPoint && last < a.LastCpuT) last = a.LastCpuT;
      a.Closed = true;
      a.EndMono = last;
      a.EndFileTime = Math.Max(lastFt, a.StartFileTime);
      // The time the unit closed, from which TakeChanges measures FinalMachineWaitMs.
      u.ClosedAtMono = now;
      closeT = last;
      // Tries the root's exit code once more if ReadAll could not get it.
      if (!u.RootExitOk && u.Root.H != null && u.Root.H.TryGetExitCode(out uint code)) { u.RootExitOk = true; u.RootExit = code; }
    }

    // Coverage (§5.2–5.3): a missed beat is a gap, and a tick whose full snapshot or any read failed is a gap.
    bool beat = snapOk & readAll;
    // A sample counts only if its slot lies inside the window, so slots before the root's birth or
    // after its end are not counted.
    if (beat && slotMono >= a.StartMono && (!a.Closed || slotMono <= a.EndMono))
    {
      a.SamplesCollected++;
      // On the tick the unit closes, the gap is measured up to the end, not up to this later beat.
      double from = justClosed ? a.EndMono : now;
      Gap(ref a.LastSampleT, ref a.GapTotal, ref a.GapMax, from, a.StartMono);
    }
    else if (justClosed && !double.IsNaN(a.LastSampleT))
    {
      // A gap that ran to retirement is measured up to the end.
      var to = a.LastSampleT;
      Gap(ref to, ref a.GapTotal, ref a.GapMax, a.EndMono, a.StartMono);
    }

    // On the closing tick the point is placed at the end time and added even on a failed beat,
    // because every member's values are now final.
    if (timesAll && (beat || justClosed))
      CpuPoint(a, closeT, a.CpuMs, justClosed);
    if (ioAll && (beat || justClosed))
      IoPoint(a, closeT, rb, wb);
    // RAM is sampled only on a good beat with every live member read.
    if (alive > 0 && memLive && beat)
      MemPoint(a, now, ws, pv, cm);
    if (justClosed && a.MemStarted)
    {
      // The last value is held flat up to the end. For example, 200 MB held for 3 s adds 600 MB·s.
      double dt = Math.Max(0, a.EndMono - a.LastMemT) / 1000;
      a.RamMbS += a.LastWs * dt;
      a.PvMbS += a.LastPv * dt;
      a.LastMemT = a.EndMono;
    }
  }

  private void AggregateFoot(Foot f, long now, long slotMono, bool snapOk, int running)
  {
    var a = f.A;
    if (a.Closed)
      return;

    // A host process contributes its accumulation since it was first read (its baseline); one without a
    // baseline leaves the claim unknown.
    double ut = 0, kt = 0, rb = 0, wb = 0, ro = 0, wo = 0, pf = 0, ws = 0, pv = 0, cm = 0;
    bool timesAll = true, ioAll = true, pfAll = true, readAll = true, memLive = true;
    int alive = 0;
    foreach (var p in f.Members)
    {
      // pfAll depends only on MemRead, but page faults are summed only for members that have a
      // baseline.
      if (!p.MemRead) pfAll = false;
      if (p.TimesEver && p.HasBase) { ut += p.UserMs - p.BaseUserMs; kt += p.KernelMs - p.BaseKernelMs; }
      else timesAll = false;
      if (p.IoOpsUnknown) a.IoOpsUnknown = true;
      if (p.IoEver && p.HasBase) { rb += p.ReadB - p.BaseReadB; wb += p.WriteB - p.BaseWriteB; ro += p.ReadOps - p.BaseReadOps; wo += p.WriteOps - p.BaseWriteOps; }
      else ioAll = false;
      if (p.HasBase) pf += p.PageFaults - p.BasePageFaults;
      if (!p.FinalRead && !p.ReadOk) readAll = false;
      if (!p.Exited) { alive++; if (p.MemThisTick) { ws += p.WsMb; pv += p.PvMb; cm += p.CmMb; } else memLive = false; }
    }
    // Negative sums are clamped to 0, so a counter that goes backwards never produces negative
    // use.
    a.UserMs = Math.Max(0, ut); a.KernelMs = Math.Max(0, kt); a.CpuMs = a.UserMs + a.KernelMs;
    // A footprint with no members reports CPU, I/O and faults as unknown, not as zero.
    a.CpuKnown = timesAll && f.Members.Count > 0;
    a.ReadB = Math.Max(0, rb); a.WriteB = Math.Max(0, wb); a.ReadOps = Math.Max(0, ro); a.WriteOps = Math.Max(0, wo);
    a.IoKnown = ioAll && f.Members.Count > 0;
    a.PageFaults = Math.Max(0, pf); a.PfKnown = pfAll && f.Members.Count > 0;
    if (alive > a.PeakProcs) a.PeakProcs = alive;
    if (running > a.PeakUnits) a.PeakUnits = running;
    if (_sessionsOpen > a.PeakSessions) a.PeakSessions = _sessionsOpen;
    // EndMono was already set by EndAcc in SyncFeet. Here the window is only marked closed.
    if (f.Ended && !a.Closed)
    {
      // The account closes at the ended session.
      a.Closed = true;
    }

    // A closed footprint takes no further samples, so nothing lands after its end.
    bool beat = snapOk && readAll && !a.Closed;
    if (beat && slotMono >= a.StartMono)
    {
      a.SamplesCollected++;
      Gap(ref a.LastSampleT, ref a.GapTotal, ref a.GapMax, now, a.StartMono);
    }
    if (a.CpuKnown && beat)
      CpuPoint(a, now, a.CpuMs, false);
    if (a.IoKnown && beat)
      IoPoint(a, now, a.ReadB, a.WriteB);
    if (alive > 0 && memLive && beat)
      MemPoint(a, now, ws, pv, cm);
  }

  /// <summary>
  /// Used when a footprint ends. Units find their end time from member exits instead.
  /// </summary>
  private void EndAcc(Acc a, long now, long utcFt, double offset)
  {
    a.EndMono = now;
    a.EndFileTime = utcFt;
    if (a.MemStarted)
    {
      // A ram mean covers exactly its interval (spec §14): carry the last sample up to the end.
      double dt = Math.Max(0, now - a.LastMemT) / 1000;
      a.RamMbS += a.LastWs * dt;
      a.PvMbS += a.LastPv * dt;
      a.LastMemT = now;
    }
  }

  /// <summary>
  /// Example with TickMs 1000: a gap of 1400 ms adds nothing, while a gap of 2600 ms adds 1600 ms,
  /// the time beyond one expected tick. While lastT is NaN, the gap is measured from the window's
  /// start.
  /// </summary>
  private void Gap(ref double lastT, ref double total, ref double max, double t, double start)
  {
    double prev = double.IsNaN(lastT) ? start : lastT;
    double gap = t - prev;
    if (gap > 1.5 * _o.TickMs)
    {
      double extra = gap - _o.TickMs;
      total += extra;
      if (extra > max) max = extra;
    }
    lastT = t;
  }

  private int BucketIndex(Acc a, double t)
  {
    double rel = t - a.StartMono;
    // Times at or before the start fall into bucket 0. With BucketMs 60,000, a time of
    // start+125,000 falls into bucket 2.
    return rel <= 0 ? 0 : (int)Math.Floor(rel / _o.BucketMs);
  }

  private Bucket BucketAt(Acc a, int idx)
  {
    // Adds empty buckets so that indices stay dense and every bucket matches its position in the
    // list.
    while (a.Buckets.Count <= idx)
      a.Buckets.Add(new Bucket { Index = a.Buckets.Count });
    return a.Buckets[idx];
  }

  private void CpuPoint(Acc a, double t, double cpuMs, bool final)
  {
    // The window opens at START when no point exists yet (spec §11.2).
    double t0 = a.HasCpuPoint ? a.LastCpuT : a.StartMono;
    // The first point charges all CPU since the window's start, including time used before the
    // process was first seen.
    double v0 = a.HasCpuPoint ? a.LastCpuMs : 0;
    double dt = t - t0;
    // Example: a point of 1000 ms at t=5000 followed by 1800 ms at t=7000 gives dms 800 and dt
    // 2000, which is 0.4 cores if dt reaches PeakMinIntervalMs.
    double dms = Math.Max(0, cpuMs - v0);
    var bk = BucketAt(a, BucketIndex(a, t));
    bk.CpuMs += dms;
    bk.CpuAny = true;
    // The PEAK uses the marginal CONSUMPTION over the window divided by its length; a window shorter than the
    // minimum informs the bucket only (spec §11).
    if (dt >= _o.PeakMinIntervalMs)
    {
      double cores = dms / dt;
      if (cores > a.PeakCores) a.PeakCores = cores;
      if (cores > bk.MaxCores) bk.MaxCores = cores;
    }
    // Never moves backwards, so a later point never gets a negative interval.
    a.LastCpuT = a.HasCpuPoint ? Math.Max(t, a.LastCpuT) : t;
    a.LastCpuMs = cpuMs;
    a.HasCpuPoint = true;
    a.CpuSamples++;
    // CPU coverage is tracked apart from the beat coverage, because CPU points also land on
    // closing ticks that were not good beats.
    Gap(ref a.CpuLastSampleT, ref a.CpuGapTotal, ref a.CpuGapMax, t, a.StartMono);
  }

  private void IoPoint(Acc a, double t, double rb, double wb)
  {
    var bk = BucketAt(a, BucketIndex(a, t));
    // The marginal between consecutive points, counted exactly once (spec §13): the first delta is the
    // accumulation since first observed; a regression is clamped to 0.
    double r = a.HasIoPoint ? rb - a.LastIoRead : rb;
    double w = a.HasIoPoint ? wb - a.LastIoWrite : wb;
    bk.IoRead += Math.Max(0, r);
    bk.IoWrite += Math.Max(0, w);
    bk.IoAny = true;
    a.LastIoRead = rb;
    a.LastIoWrite = wb;
    a.HasIoPoint = true;
  }

  private void MemPoint(Acc a, double t, double ws, double pv, double cm)
  {
    // The first sample is charged over the whole span from the start. For example, 100 MB first
    // seen 2000 ms after the start adds 200 MB·s.
    if (!a.MemStarted)
    {
      a.MemStarted = true;
      a.WsStart = ws; a.PvStart = pv; a.CmStart = cm;
      // The span before the first observation is charged at the first sample's rate from START (spec Q4).
      double dt0 = Math.Max(0, t - a.StartMono) / 1000.0;
      a.RamMbS += ws * dt0;
      a.PvMbS += pv * dt0;
    }
    else
    {
      double dt = Math.Max(0, t - a.LastMemT) / 1000.0;
      // Later samples use the trapezoid rule. For example, 100 MB followed by 300 MB 2 s later
      // adds (100+300)/2×2 = 400 MB·s.
      a.RamMbS += (a.LastWs + ws) / 2 * dt;
      a.PvMbS += (a.LastPv + pv) / 2 * dt;
    }
    a.LastMemT = t;
    a.LastWs = ws; a.LastPv = pv; a.LastCm = cm;
    a.WsEnd = ws; a.PvEnd = pv; a.CmEnd = cm;
    if (ws > a.WsPeak) a.WsPeak = ws;
    if (pv > a.PvPeak) a.PvPeak = pv;
    if (cm > a.CmPeak) a.CmPeak = cm;
    var bk = BucketAt(a, BucketIndex(a, t));
    bk.WsSum += ws;
    bk.WsN++;
    if (ws > bk.WsMax) bk.WsMax = ws;
    if (pv > bk.PvMax) bk.PvMax = pv;
  }

  /// <summary>Group-cadence machine sample; folds the latest point into every open window (spec §11.2).</summary>
  public void Machine()
  {
    // The window OPENS at the latest sample already taken (2 s before this one otherwise): a sample describes
    // the span since the previous one.
    var prev = _machine.Last;
    // A null sample changes nothing: the ring and the windows stay as they were.
    var pt = _machine.Sample();
    if (pt == null)
      return;
    _ring.Add(pt);
    // Only the newest 64 points are kept, so InitContext can find a start point only inside that
    // span.
    if (_ring.Count > 64)
      _ring.RemoveAt(0);
    // Before any previous sample exists, a point is assumed to cover the 2000 ms before it.
    double from = prev?.Mono ?? pt.Mono - 2000;
    foreach (var u in _units)
      if (!u.Emitted)
        ApplyMachine(u.A, pt, from);
    foreach (var f in _feet.Values)
      if (!f.Emitted)
        ApplyMachine(f.A, pt, from);
  }

  private void ApplyMachine(Acc a, MachinePoint pt, double from)
  {
    // Used when InitContext found no ring point at or before the start: the first point at or
    // after the start becomes the start environment.
    if (a.MStart == null && pt.Mono >= a.StartMono)
      a.MStart = pt;
    // An open window's end has no limit.
    double end = a.Closed ? a.EndMono : double.MaxValue;
    // TakeChanges holds a closed unit's FINAL until this flag is set or the final wait has passed.
    if (a.Closed && pt.Mono >= a.EndMono)
      a.PostEndMachine = true; // this sample is at-or-after window end: the close record may now be built
    // The sample's span is cut down to the window. For example, a window starting at 10,000 and a
    // span from 9,000 to 11,000 gives 10,000 to 11,000, so dt is 1000.
    double segFrom = Math.Max(from, a.StartMono), segTo = Math.Min(pt.Mono, end), dt = segTo - segFrom;
    // When the span misses the window, a point still counts if its own timestamp lies inside the
    // window, with dt set to 0 so its extremes apply but no time is added.
    if (dt <= 0)
      if (!(pt.Mono >= a.StartMono && pt.Mono <= end))
        return;
    if (dt < 0)
      dt = 0;
    a.MachineAny = true;
    a.MLast = pt;
    double sec = dt / 1000.0;

    // Extremes
    if (pt.AvailMb is { } avail)
    {
      if (a.MinAvail == null || avail < a.MinAvail.Value) a.MinAvail = avail;
      // Each threshold adds the whole segment's seconds when the sample is below it. The
      // thresholds are in MB.
      if (avail < 8192) a.S8g += sec;
      if (avail < 4096) a.S4g += sec;
      if (avail < 2048) a.S2g += sec;
    }
    if (pt.CpuPercent is { } cpu)
    {
      if (a.PeakCpu == null || cpu > a.PeakCpu.Value) a.PeakCpu = cpu;
      // Weighted by the segment's length, which Finish uses to give a time-weighted average.
      a.CpuW += cpu * dt;
      a.CpuWT += dt;
      if (cpu > 80) a.S80 += sec;
      if (cpu > 95) a.S95 += sec;
    }
    if (pt.CommitMb is { } cm)
      if (a.PeakCommit == null || cm > a.PeakCommit.Value) a.PeakCommit = pt.CommitMb;
    if (pt.PagefileUsedMb is { } pu)
      if (a.PeakPagefile == null || pu > a.PeakPagefile.Value) a.PeakPagefile = pt.PagefileUsedMb;
    if (pt.PageReadsPerSec is { } pr)
      if (a.PeakPageReads == null || pr > a.PeakPageReads.Value) a.PeakPageReads = pt.PageReadsPerSec;
    if (pt.PagefileGrowing) a.SPfGrow += sec;
    if (pt.UserActive)
    {
      // Kept in milliseconds here. Finish converts the pressure overlap to seconds.
      a.UserActiveMs += dt;
      if (pt.Pressure) a.UserActivePressureMs += dt;
    }

    // A point inside the window informs its own bucket only.
    if (pt.Mono >= a.StartMono && pt.Mono <= end)
    {
      var bk = BucketAt(a, BucketIndex(a, pt.Mono));
      if (pt.AvailMb is { } ba) if (bk.SysAvailMin == null || ba < bk.SysAvailMin.Value) bk.SysAvailMin = pt.AvailMb;
      if (pt.CpuPercent is { } bc) if (bk.SysCpuMax == null || bc > bk.SysCpuMax.Value) bk.SysCpuMax = pt.CpuPercent;
    }
  }

  // ---------- output ----------

  /// <summary>Builds one record per open unit and footprint plus every bucket completed since the previous call.</summary>
  public List<WoOut> TakeChanges(bool shutdown = false)
  {
    // A closed unit waits for a machine point at-or-after its end (or the final wait to pass); shutdown drains all.
    long now = _clock.MonoMs;
    // Coverage for open windows is measured only up to the most recent slot of the grid.
    long slot = SlotAtOrBefore(now);
    var outs = new List<WoOut>();

    foreach (var u in _units)
    {
      if (u.Emitted)
        continue;
      // A window closes only once the machine point timestamped inside it has been taken (or the final wait passes).
      bool done = u.A.Closed && (u.A.PostEndMachine || now - u.ClosedAtMono >= _o.FinalMachineWaitMs);
      if (!done && u.A.Closed && !shutdown)
        continue;
      if (shutdown)
        done = true;
      // Classified at the first record. The cleared list and the non-null Recipe stop AddToUnit
      // from collecting any more.
      if (u.Recipe == null)
      {
        // §9.4.2: classify once, from the command lines gathered at attach.
        u.Recipe = WorkloadRecipes.Classify(u.CommandLines, u.Root.Family, u.Families);
        u.CommandLines.Clear();
      }
      u.Seq++;
      // A unit that is already done at its first record gets a single FINAL with seq 1 and no
      // START.
      string kind = done ? "FINAL" : u.Seq == 1 ? "START" : "CHECKPOINT";
      var json = UnitJson(u, kind, now, slot);
      outs.Add(new WoOut { Site = u.Session.SiteName, UnitId = u.Id, Kind = kind, Seq = u.Seq, Json = json });
      outs.AddRange(BucketsOf(u.Session.SiteName, u.Id, u.A, now, done));
      if (done)
      {
        u.Emitted = true;
        // Frees the handles at the moment of emission. The unit itself is removed after both
        // loops.
        Release(u.Members);
      }
    }

    foreach (var f in new List<Foot>(_feet.Values))
    {
      if (f.Emitted)
        continue;
      // Unlike a unit, a footprint finishes as soon as it has ended, without waiting for a machine
      // point.
      bool done = f.Ended | shutdown;
      f.Seq++;
      string kind = done ? "FINAL" : f.Seq == 1 ? "START" : "CHECKPOINT";
      outs.Add(new WoOut { Site = f.Session.SiteName, UnitId = f.Id, Kind = kind, Seq = f.Seq,
                           Json = FootJson(f, kind, now, slot, shutdown) });
      outs.AddRange(BucketsOf(f.Session.SiteName, f.Id, f.A, now, done));
      if (done)
      {
        f.Emitted = true;
        Release(f.Members);
      }
    }
    // Removed only after both loops, so each list is not changed while it is being walked.
    _units.RemoveAll(x => x.Emitted);
    var dead = new List<string>();
    foreach (var kv in _feet) if (kv.Value.Emitted) dead.Add(kv.Key);
    foreach (var k in dead) _feet.Remove(k);
    return outs;
  }

  /// <summary>The newest slot instant not after <paramref name="now"/>, on the same origin grid the coverage uses.</summary>
  private long SlotAtOrBefore(long now)
  {
    if (_gridOrigin == long.MinValue)
      return now;
    // Integer division truncates. With origin 1000, TickMs 500 and now 2300, n is 2 and the slot
    // is 2000.
    long n = (now - _gridOrigin) / _o.TickMs;
    return _gridOrigin + n * _o.TickMs;
  }

  private void Release(List<Proc> members)
  {
    foreach (var p in members)
    {
      // Removed only if the PID still maps to this instance, so a newer process that took over the
      // PID stays tracked.
      if (_procs.TryGetValue(p.Pid, out var ref_) && ref_ == p)
        _procs.Remove(p.Pid);
      // Errors while disposing are ignored, so one failing handle does not stop the rest from
      // being freed.
      try { p.H.Dispose(); } catch { }
      p.CommandLine = null;
    }
  }

  /// <summary>Every collection slot the window covers: the grid is origin + multiples of the tick.</summary>
  private int Expected(Acc a, double end)
  {
    if (_gridOrigin == long.MinValue || end < a.StartMono)
      return 0;
    // Counts the slots from the first one at or after the start to the last one at or before the
    // end. With origin 0, TickMs 1000, start 1500 and end 5200 that is slots 2 to 5, so 4 slots.
    double first = Math.Ceiling((a.StartMono - _gridOrigin) / _o.TickMs);
    double last = Math.Floor((end - _gridOrigin) / _o.TickMs);
    return (int)Math.Max(0, last - first + 1);
  }

  private IEnumerable<WoOut> BucketsOf(string site, string id, Acc a, long now, bool final)
  {
    var res = new List<WoOut>();
    double end = a.Closed ? a.EndMono : now;
    // A window no longer than one bucket produces no bucket records at all, not even on FINAL.
    if (end - a.StartMono <= _o.BucketMs)
      return res;
    int last = BucketIndex(a, end);
    // A final window adds empty buckets up to its end bucket, so idle stretches are still
    // reported.
    if (final)
      while (a.Buckets.Count <= last) BucketAt(a, a.Buckets.Count);
    for (int i = a.BucketsEmitted; i < a.Buckets.Count; i++)
    {
      double s = a.StartMono + i * (double)_o.BucketMs, eEnd = s + _o.BucketMs;
      // An open window's bucket is emitted only once its end plus one tick has passed, which gives
      // the last beat inside it time to land.
      if (!final && eEnd + _o.TickMs > now)
        break;
      if (final && i > last)
        break;
      var bk = a.Buckets[i];
      // The last bucket is cut off at the window's end. The 1 ms floor guards against dividing by
      // zero.
      double dur = Math.Max(1, Math.Min(eEnd, end) - s);
      var r = WoRecord.Bucket();
      r.Text("work_unit_id", id, Wo.WorkUnitIdRe);
      r.Integer("bucket_index", i);
      r.Number("start_offset_ms", i * (double)_o.BucketMs);
      bool cpuBasis = bk.CpuAny && a.CpuKnown;
      r.Number("cpu_ms", cpuBasis ? bk.CpuMs : null);
      // Example: a 60,000 ms bucket on 8 cores with 48,000 CPU ms gives 10%.
      double avgPct = bk.CpuMs / (dur * _cores) * 100;
      r.Number("cpu_avg_percent_machine", cpuBasis ? Math.Min(100, avgPct) : null, 1);
      // The bucket's maximum is never reported below its average, and both are capped at 100.
      r.Number("cpu_max_percent_machine", cpuBasis ? Math.Min(100, Math.Max(avgPct, bk.MaxCores / _cores * 100)) : null, 1);
      r.Number("working_set_avg_mb", bk.WsN > 0 ? bk.WsSum / bk.WsN : null, 1);
      r.Number("working_set_max_mb", bk.WsN > 0 ? bk.WsMax : null, 1);
      r.Number("private_max_mb", bk.WsN > 0 ? bk.PvMax : null, 1);
      r.Number("system_available_ram_min_mb", bk.SysAvailMin, 0);
      r.Number("system_cpu_max_percent", bk.SysCpuMax, 1);
      r.Number("io_read_bytes", bk.IoAny && a.IoKnown ? bk.IoRead : null);
      r.Number("io_write_bytes", bk.IoAny && a.IoKnown ? bk.IoWrite : null);
      r.Number("network_in_bytes", null);
      r.Number("network_out_bytes", null);
      res.Add(new WoOut { Site = site, UnitId = id, IsBucket = true, BucketIndex = i, Json = r.ToJson() });
      // Advanced record by record, so each bucket is emitted exactly once across calls.
      a.BucketsEmitted = i + 1;
    }
    return res;
  }

  private string UnitJson(Unit u, string kind, long now, long slotNow)
  {
    var a = u.A;
    bool final = kind == "FINAL";
    bool complete = final && a.Closed;
    // Uses EndMono whenever the unit is closed, and now otherwise.
    double end = complete ? a.EndMono : (a.Closed ? a.EndMono : now);
    double dur = Math.Max(0, end - a.StartMono);
    int expected = Expected(a, a.Closed ? a.EndMono : Math.Min(now, slotNow));
    // Samples counted on slots outside the grid count never push coverage above 100%. With nothing
    // expected, coverage is 100. For example, 9 of 10 gives 90, which just meets the FULL bar.
    int collected = Math.Min(a.SamplesCollected, Math.Max(expected, 0));
    double coverage = expected <= 0 ? 100 : Math.Min(100, collected * 100.0 / expected);

    // The root counts as seen from its start if it was first seen within StartObservedMs of its
    // creation. The value is multiplied by 10,000 to compare in FILETIME ticks.
    bool observed = u.Root.FirstSeenUtcFt - u.Root.Creation <= _o.StartObservedMs * 10_000;
    bool cpuKnown = a.CpuKnown && a.HasCpuPoint;
    bool ioKnown = a.IoKnown;
    bool ramOk = a.MemStarted;
    bool allOk = true;
    bool allMemAlive = true;
    foreach (var p in u.Members)
    {
      // Every member must have exited with readable final times and I/O, so a FINAL record forced
      // by shutdown while members are still alive cannot be FULL.
      if (!p.FinalRead || !p.FinalTimesOk || !p.FinalIoOk)
        allOk = false;
      if (!p.MemEverAlive)
        allMemAlive = false;
    }
    bool quality = observed && cpuKnown && ioKnown && ramOk && allMemAlive && !u.TreeIncomplete
                   && coverage >= 90 && u.ShortChildren == 0;
    if (final)
      quality = quality && complete && allOk && u.RootExitOk;

    string status = final
      ? (complete && u.RootExitOk ? StatusOfExit(u.RootExit) : "UNKNOWN")
      : "RUNNING";

    var r = WoRecord.Unit();
    // Recipe is never null here, because TakeChanges classifies the unit before building its first
    // record.
    Identity(r, u.Id, u.Seq, kind, u.Session, u.Recipe!.RecipeId, u.Recipe.RecipeVersion,
             u.Recipe.UnknownSignatureHash, "AGENT_TOOL");
    string started = Wo.IsoFromFileTime(a.StartFileTime);
    r.Time("created_at_utc", started);
    r.Time("queued_at_utc", null, "NOT_APPLICABLE");
    r.Time("started_at_utc", started);
    r.Time("ended_at_utc", complete ? Wo.IsoFromFileTime(a.EndFileTime) : null, final ? "SAMPLING_GAP" : "NOT_APPLICABLE");
    r.Enum("status", status, Wo.States);
    r.Enum("telemetry_quality", quality ? "FULL" : "PARTIAL", Wo.ClientQualities);
    // Durations are withheld only on a FINAL record whose window did not close, such as a shutdown
    // while the unit is still running.
    bool dk = !final || complete;
    r.Number("wall_time_ms", dk ? dur : null, 0, "SAMPLING_GAP");
    PhasesAgentTool(r, dk ? dur : null);
    r.Text("profiler_version", "1.0", Wo.VersionRe);
    // The root is left out of the child count.
    Resources(r, a, dur, now, final, complete, expected, collected, coverage, u.Members.Count - 1, u.Root.Family,
              u.Families, u.Orphan);

    if (final)
    {
      r.Enum("result_status", status, Wo.FinalStates);
      // A closed unit whose exit code could not be read gives NOT_OBSERVABLE. A FINAL record
      // without a close gives SAMPLING_GAP.
      r.SignedInteger("exit_code", complete && u.RootExitOk ? (long)u.RootExit : null,
                      complete ? "NOT_OBSERVABLE" : "SAMPLING_GAP");
    }
    else
    {
      r.Enum("result_status", null, Wo.FinalStates, "NOT_APPLICABLE");
      r.SignedInteger("exit_code", null, "NOT_APPLICABLE");
    }
    foreach (var f in new[] { "tests_discovered", "tests_executed", "tests_passed", "tests_failed", "tests_skipped",
                              "warnings_count", "errors_count", "artifact_count" })
      r.Integer(f, null, "NOT_OBSERVABLE");
    r.Number("artifact_total_bytes", null, 0, "NOT_OBSERVABLE");
    r.Text("artifact_manifest_hash", null, Wo.HashRe, "NOT_OBSERVABLE");
    r.Enum("output_contract_status", null, new[] { "PASS", "FAIL", "NOT_EVALUATED" }, "NOT_OBSERVABLE");
    r.Enum("verification_level", "NONE", Wo.VerificationLevels);
    foreach (var f in new[] { "input_item_count", "input_file_count", "input_total_bytes",
                              "output_item_count", "output_file_count", "output_total_bytes" })
      r.Number(f, null, 0, "NOT_OBSERVABLE");
    r.Bool("orphan_child_detected", u.Orphan);

    return Finish(r, a, now, final, expected, collected, coverage, "NOT_OBSERVABLE");
  }

  private string FootJson(Foot f, string kind, long now, long slotNow, bool shutdown)
  {
    var a = f.A;
    bool final = kind == "FINAL";
    // A footprint drained by shutdown is never complete, even if its session had ended.
    bool complete = final && f.Ended && !shutdown;
    double end = a.Closed ? a.EndMono : now;
    double dur = Math.Max(0, end - a.StartMono);
    int expected = Expected(a, a.Closed ? a.EndMono : Math.Min(now, slotNow));
    int collected = Math.Min(a.SamplesCollected, Math.Max(expected, 0));
    double coverage = expected <= 0 ? 100 : Math.Min(100, collected * 100.0 / expected);

    var r = WoRecord.Unit();
    Identity(r, f.Id, f.Seq, kind, f.Session, "AGENT_SESSION_FOOTPRINT", 1, null, "AGENT_SESSION_FOOTPRINT");
    string started = Wo.IsoFromFileTime(a.StartFileTime);
    r.Time("created_at_utc", started);
    r.Time("queued_at_utc", null, "NOT_APPLICABLE");
    r.Time("started_at_utc", started);
    r.Time("ended_at_utc", complete ? Wo.IsoFromFileTime(Math.Max(a.EndFileTime, a.StartFileTime)) : null, final ? "SAMPLING_GAP" : "NOT_APPLICABLE");
    // A footprint has no exit code, so a complete one always reports SUCCEEDED.
    string status = !final ? "RUNNING" : complete ? "SUCCEEDED" : "UNKNOWN";
    r.Enum("status", status, Wo.States);
    // SESSION_FOOTPRINT (§14.1): a distinct level, not a grade on the command scale.
    r.Enum("telemetry_quality", "SESSION_FOOTPRINT", Wo.ClientQualities);
    bool dk = !final || complete;
    r.Number("wall_time_ms", dk ? dur : null, 0, "SAMPLING_GAP");
    foreach (var p in Wo.Phases)
    {
      string why = p == "agent_start_wait_ms" || p == "human_wait_ms" || p == "blocked_ms" ? "NOT_OBSERVABLE"
        : p == "remote_wait_ms" ? "NOT_IN_V1" : "NOT_APPLICABLE";
      r.Phase(p, null, why);
    }
    r.Text("profiler_version", "1.0", Wo.VersionRe);
    // The member count is floored at zero because a footprint may have no members, unlike a unit,
    // which always has its root.
    Resources(r, a, dur, now, final, complete, expected, collected, coverage, Math.Max(0, f.Members.Count - 1),
              f.AgentFamily ?? "unknown", f.Families, false);

    r.Enum("result_status", final ? status : null, Wo.FinalStates, "NOT_APPLICABLE");
    r.SignedInteger("exit_code", null, "NOT_APPLICABLE");
    foreach (var fld in new[] { "tests_discovered", "tests_executed", "tests_passed", "tests_failed", "tests_skipped",
                                "warnings_count", "errors_count", "artifact_count" })
      r.Integer(fld, null, "NOT_APPLICABLE");
    r.Number("artifact_total_bytes", null, 0, "NOT_APPLICABLE");
    r.Text("artifact_manifest_hash", null, Wo.HashRe, "NOT_APPLICABLE");
    r.Enum("output_contract_status", null, new[] { "PASS", "FAIL", "NOT_EVALUATED" }, "NOT_APPLICABLE");
    r.Enum("verification_level", "NONE", Wo.VerificationLevels);
    foreach (var fld in new[] { "input_item_count", "input_file_count", "input_total_bytes",
                                "output_item_count", "output_file_count", "output_total_bytes" })
      r.Number(fld, null, 0, "NOT_APPLICABLE");
    r.Bool("orphan_child_detected", null, "NOT_APPLICABLE");

    return Finish(r, a, now, final, expected, collected, coverage, "NOT_APPLICABLE");
  }

  private static string StatusOfExit(uint code)
  {
    if (code == 0) return "SUCCEEDED";
    // Error-severity status codes (an unhandled exception or similar crash) map to ABORTED (spec §14.9, §18.1).
    if (code >= 0xC0000000u) return "ABORTED";
    // Any other non-zero code below that range counts as FAILED.
    return "FAILED";
  }

  private static void Identity(WoRecord r, string id, int seq, string kind, SessionInfo s, string recipe,
                               int recipeVersion, string? sigHash, string mode)
  {
    r.Enum("schema_version", "wo.v1", new[] { "wo.v1" });
    r.Text("work_unit_id", id, Wo.WorkUnitIdRe);
    r.Integer("report_seq", seq);
    r.Enum("report_kind", kind, Wo.Kinds);
    r.Text("task_id", s.TaskId, Wo.RefRe, "NOT_IN_V1");
    r.Text("agent_session_id", s.AgentSessionId, Wo.RefRe, "NOT_OBSERVABLE");
    r.Text("activity_id", null, Wo.RefRe, "NOT_IN_V1");
    r.Text("intent_id", null, Wo.RefRe, "NOT_IN_V1");
    r.Text("workstream_id", null, Wo.RefRe, "NOT_IN_V1");
    r.Text("recipe_id", recipe, Wo.RecipeRe);
    r.Integer("recipe_version", recipeVersion);
    // The signature hash is written only for the UNKNOWN recipe and is marked NOT_APPLICABLE
    // otherwise.
    r.Text("unknown_signature_hash", recipe == "UNKNOWN" ? sigHash : null, Wo.HashRe, "NOT_APPLICABLE");
    r.Enum("execution_mode", mode, Wo.Modes);
    r.Text("source_revision", null, Wo.RefRe, "NOT_IN_V1");
    r.Text("planning_revision", null, Wo.RefRe, "NOT_IN_V1");
    r.Text("environment_revision", null, Wo.RefRe, "NOT_IN_V1");
  }

  private static void PhasesAgentTool(WoRecord r, double? exec)
  {
    // Only the execution phase is measured for an agent tool call (§14.9).
    foreach (var p in Wo.Phases)
    {
      if (p == "execution_ms") r.Phase(p, exec, "SAMPLING_GAP");
      else r.Phase(p, null, p is "remote_wait_ms" or "agent_start_wait_ms" or "human_wait_ms" or "blocked_ms" ? "NOT_OBSERVABLE" : "NOT_APPLICABLE");
    }
  }

  /// <summary>
  /// CPU, RAM, I/O, sampling and classification fields, common to unit and footprint records.
  /// </summary>
  private void Resources(WoRecord r, Acc a, double dur, long now, bool final, bool ended, int expected, int collected,
                         double coverage, int children, string rootFamily, List<string> families, bool orphan)
  {
    // At least one CPU point is also required, so a window that never got a good beat reports no
    // CPU.
    bool cpuOk = a.CpuKnown && a.HasCpuPoint;
    // Each part is rounded before they are added, so the reported total always equals user plus
    // kernel.
    long ut = (long)Math.Round(a.UserMs), kt = (long)Math.Round(a.KernelMs);
    r.Integer("cpu_user_time_ms", cpuOk ? ut : null, "SAMPLING_GAP");
    r.Integer("cpu_kernel_time_ms", cpuOk ? kt : null, "SAMPLING_GAP");
    r.Integer("cpu_total_time_ms", cpuOk ? ut + kt : null, "SAMPLING_GAP");
    r.Number("cpu_core_seconds", cpuOk ? (ut + kt) / 1000.0 : null, 3, "SAMPLING_GAP");
    // Example: 3000 CPU ms over 2000 ms is 1.5 cores, which on 8 cores is 18.75%.
    double meanCores = dur > 0 ? a.CpuMs / dur : 0;
    // The peak is never reported below the mean, which also covers windows whose points were all
    // shorter than PeakMinIntervalMs.
    double peakCores = Math.Max(a.PeakCores, meanCores);
    bool durOk = dur > 0;
    r.Number("average_cpu_percent_machine", cpuOk && durOk ? Math.Min(100, meanCores / _cores * 100) : null, 2, "SAMPLING_GAP");
    r.Number("peak_cpu_percent_machine", cpuOk && durOk ? Math.Min(100, peakCores / _cores * 100) : null, 2, "SAMPLING_GAP");
    r.Number("average_active_cores", cpuOk && durOk ? meanCores : null, 3, "SAMPLING_GAP");
    r.Number("peak_active_cores", cpuOk && durOk ? peakCores : null, 3, "SAMPLING_GAP");
    r.Integer("cpu_samples_count", a.CpuSamples);
    r.Number("cpu_sampling_gap_ms", a.CpuGapTotal);

    // An open window's RAM integral is carried from the last sample up to now.
    bool ws = a.MemStarted;
    string why = "SAMPLING_GAP";
    double ramMbS = a.RamMbS, pvMbS = a.PvMbS;
    // Only the record's copy is extended. The Acc totals are unchanged, so the next record adds
    // the carry again from LastMemT.
    if (ws && !a.Closed)
    {
      double dt = Math.Max(0, now - a.LastMemT) / 1000;
      ramMbS += a.LastWs * dt;
      pvMbS += a.LastPv * dt;
    }
    r.Number("working_set_start_mb", ws ? a.WsStart : null, 1, why);
    r.Number("working_set_end_mb", ws ? a.WsEnd : null, 1, why);
    // The floor brings in the peaks of exited members that the live samples missed.
    r.Number("peak_tree_working_set_mb", ws ? Math.Max(a.WsPeak, a.WsFloor) : null, 1, why);
    r.Number("private_bytes_start_mb", ws ? a.PvStart : null, 1, why);
    r.Number("private_bytes_end_mb", ws ? a.PvEnd : null, 1, why);
    // The private-bytes peak is floored by the commit floor, since WsFloor and CmFloor are the
    // only floors kept.
    r.Number("peak_tree_private_bytes_mb", ws ? Math.Max(a.PvPeak, a.CmFloor) : null, 1, why);
    r.Number("commit_start_mb", ws ? a.CmStart : null, 1, why);
    r.Number("commit_end_mb", ws ? a.CmEnd : null, 1, why);
    r.Number("peak_tree_commit_mb", ws ? Math.Max(a.CmPeak, a.CmFloor) : null, 1, why);
    r.Number("ram_mb_seconds", ws ? ramMbS : null, 1, why);
    r.Number("private_mb_seconds", ws ? pvMbS : null, 1, why);
    r.Number("page_faults", a.PfKnown ? a.PageFaults : null, 0, "SAMPLING_GAP");
    // The reason for the missing hard fault count depends on which probe type is in use.
    r.Number("hard_page_faults", null, 0, _os is MacWorkloadProbe ? "NOT_IN_V1" : "NOT_OBSERVABLE");
    bool ioOk = a.IoKnown;
    r.Number("disk_read_bytes", ioOk ? a.ReadB : null, 0, "SAMPLING_GAP");
    r.Number("disk_write_bytes", ioOk ? a.WriteB : null, 0, "SAMPLING_GAP");
    bool opsOk = ioOk && !a.IoOpsUnknown;
    // Operation counts that were never observable are marked NOT_OBSERVABLE, not as a sampling
    // gap.
    string whyOps = a.IoOpsUnknown ? "NOT_OBSERVABLE" : "SAMPLING_GAP";
    r.Number("disk_read_operations", opsOk ? a.ReadOps : null, 0, whyOps);
    r.Number("disk_write_operations", opsOk ? a.WriteOps : null, 0, whyOps);
    r.Number("workspace_peak_bytes", null, 0, "NOT_APPLICABLE");
    r.Integer("temporary_files_created", null, "NOT_APPLICABLE");
    r.Integer("temporary_files_deleted", null, "NOT_APPLICABLE");
    r.Number("cleanup_residual_bytes", null, 0, "NOT_APPLICABLE");
    r.Integer("cleanup_residual_files", null, "NOT_APPLICABLE");
    r.Number("network_in_bytes", null, 0, "NOT_OBSERVABLE");
    r.Number("network_out_bytes", null, 0, "NOT_OBSERVABLE");
    r.Integer("remote_request_count", null, "NOT_OBSERVABLE");
    r.Integer("remote_retry_count", null, "NOT_OBSERVABLE");
    r.Integer("remote_failure_count", null, "NOT_OBSERVABLE");
    r.Number("rate_limit_wait_ms", null, 0, "NOT_OBSERVABLE");
    r.Number("source_bundle_bytes", null, 0, "NOT_APPLICABLE");
    r.Number("dependency_download_bytes", null, 0, "NOT_APPLICABLE");
    r.Number("result_upload_bytes", null, 0, "NOT_APPLICABLE");
    r.List("remote_target_classes", null, Wo.RecipeRe, 16, "NOT_OBSERVABLE");

    r.Text("root_process_family", Wo.Family(rootFamily), Wo.FamilyRe);
    r.Integer("child_process_count_total", children);
    // Reported as at least 1, even when no member was ever counted alive.
    r.Integer("peak_concurrent_processes", Math.Max(1, a.PeakProcs));
    // Distinct by CANONICAL FAMILY (spec §14.2, §15): names canonicalizing to one family are emitted once.
    var pf = new List<string>();
    foreach (var path in families)
    {
      string f = Wo.Family(path);
      if (!pf.Contains(f))
        pf.Add(f);
    }
    r.List("process_families", pf, Wo.FamilyRe, 64);
  }

  /// <summary>Machine window and the sampling/clock tail, shared by unit and footprint records.</summary>
  private string Finish(WoRecord r, Acc a, long now, bool final, int expected, int collected, double coverage,
                        string inputWhy)
  {
    r.Absent("input_type_histogram", inputWhy);
    r.Absent("input_manifest_hash", inputWhy);
    r.Enum("cache_state", "NOT_APPLICABLE", Wo.CacheStates);
    foreach (var f in new[] { "cache_hit_count", "cache_miss_count", "cache_bytes_reused", "source_bundle_cached",
                              "toolchain_ready", "dependencies_cached", "workspace_prepare_ms", "cold_start" })
      r.Absent(f, "NOT_APPLICABLE");

    // The window's start point, else the latest point, supplies the machine facts; the time-above-threshold
    // fields need at least one point aligned to the window.
    var ms = a.MStart;
    string mw = "SAMPLING_GAP";
    r.Integer("logical_cpu_count", _cores);
    // Falls back to the latest point when the window has no start point.
    r.Number("total_ram_mb", ms?.TotalRamMb ?? a.MLast?.TotalRamMb, 0, mw);
    r.Number("available_ram_start_mb", ms?.AvailMb, 0, mw);
    r.Number("minimum_available_ram_mb", Min(a.MinAvail, ms?.AvailMb), 0, mw);
    // A FINAL record without any machine point reports null. Other records report the latest
    // point's value, or null if there is none.
    r.Number("available_ram_end_mb", final && a.MLast != null ? a.MLast.AvailMb : (final ? null : a.MLast?.AvailMb), 0, mw);
    r.Number("system_cpu_start_percent", ms?.CpuPercent, 1, mw);
    r.Number("system_cpu_peak_percent", Max(a.PeakCpu, ms?.CpuPercent), 1, mw);
    // The time-weighted mean from ApplyMachine, or the start value when no time was weighted.
    r.Number("system_cpu_average_percent", a.CpuWT > 0 ? a.CpuW / a.CpuWT : ms?.CpuPercent, 1, mw);
    // The commit reason comes from the start point, else the latest point, else the sampling-gap
    // reason.
    var cmReason = (ms ?? a.MLast)?.CommitReason ?? mw;
    r.Number("system_commit_start_mb", ms?.CommitMb, 0, cmReason);
    r.Number("system_commit_peak_mb", Max(a.PeakCommit, ms?.CommitMb), 0, cmReason);
    r.Number("commit_limit_mb", ms?.CommitLimitMb ?? a.MLast?.CommitLimitMb, 0, cmReason);
    r.Number("pagefile_used_start_mb", ms?.PagefileUsedMb, 0, mw);
    r.Number("pagefile_used_peak_mb", Max(a.PeakPagefile, ms?.PagefileUsedMb), 0, mw);
    r.Number("hard_faults_per_second_peak", Max(a.PeakPageReads, ms?.PageReadsPerSec), 1, mw);
    r.Integer("active_work_units_start", a.ActiveUnitsStart);
    // Peaks are reported as at least their start values.
    r.Integer("peak_concurrent_work_units", Math.Max(a.PeakUnits, a.ActiveUnitsStart));
    r.Integer("agent_sessions_open_start", a.SessionsStart);
    r.Integer("peak_agent_sessions_open", Math.Max(a.PeakSessions, a.SessionsStart));
    r.Bool("on_ac_power", ms?.OnAc, ms != null ? ms.OnAcReason : mw);
    r.Number("battery_percent_start", ms?.BatteryPercent, 0, ms != null ? ms.BatteryReason : mw);
    r.Bool("battery_saver_enabled", ms?.BatterySaver, ms != null ? ms.BatterySaverReason : mw);
    r.Number("user_idle_seconds_start", ms?.IdleSec, 0, ms != null ? "NOT_OBSERVABLE" : mw);

    // These totals are null until at least one machine point has been applied to the window.
    r.Number("user_active_overlap_ms", a.MachineAny ? a.UserActiveMs : null, 0, mw);
    r.Number("seconds_system_cpu_above_80", a.MachineAny ? a.S80 : null, 1, mw);
    r.Number("seconds_system_cpu_above_95", a.MachineAny ? a.S95 : null, 1, mw);
    r.Number("seconds_available_ram_below_8gb", a.MachineAny ? a.S8g : null, 1, mw);
    r.Number("seconds_available_ram_below_4gb", a.MachineAny ? a.S4g : null, 1, mw);
    r.Number("seconds_available_ram_below_2gb", a.MachineAny ? a.S2g : null, 1, mw);
    r.Number("seconds_pagefile_growing", a.MachineAny ? a.SPfGrow : null, 1, mw);
    // Converted from the milliseconds stored in UserActivePressureMs.
    r.Number("seconds_user_active_during_pressure", a.MachineAny ? a.UserActivePressureMs / 1000 : null, 1, mw);
    // Priority control is outside v1; hard-coded false would assert a fact nothing evaluated.
    r.Bool("task_preempted_for_pressure", null, "NOT_APPLICABLE");

    r.Integer("samples_expected", expected);
    r.Integer("samples_collected", collected);
    r.Number("sampling_coverage_percent", coverage, 1);
    r.Number("largest_sampling_gap_ms", a.GapMax);
    r.Number("total_sampling_gap_ms", a.GapTotal);
    r.Enum("clock_source", "MONOTONIC", Wo.ClockSources);
    r.SignedInteger("clock_offset_estimate_ms", null, "NOT_IN_V1");
    return r.ToJson();
  }

  /// <summary>
  /// Null-tolerant: the result is null only when both inputs are null.
  /// </summary>
  private static double? Min(double? a, double? b) => a == null ? b : b == null ? a : Math.Min(a.Value, b.Value);
  private static double? Max(double? a, double? b) => a == null ? b : b == null ? a : Math.Max(a.Value, b.Value);

  /// <summary>Discards every handle and all state.</summary>
  public void Reset()
  {
    // Handles are freed and tracking is cleared, but _agents, _snap, the grid origin and the tick
    // counters are kept.
    foreach (var p in _procs.Values)
    {
      try { p.H.Dispose(); } catch { }
      p.CommandLine = null;
    }
    foreach (var u in _units)
      u.CommandLines.Clear();
    _procs.Clear();
    _units.Clear();
    _feet.Clear();
    _rejected.Clear();
    _ring.Clear();
  }

  public void Dispose() => Reset();

  // ---------- tracking structures ----------

  private sealed class Proc
  {
    public int Pid;
    public long Creation;
    public string Family = "";
    /// <summary>
    /// Always set by NewProc before the Proc is stored.
    /// </summary>
    public IWorkloadProcess H = null!;
    public Unit? Unit;
    public Foot? Foot;
    public long FirstSeenMono;
    public long FirstSeenUtcFt;
    public double FirstOffset;
    public bool Exited;
    public long ExitFileTime;
    public double ExitOffset;
    /// <summary>
    /// Set when the exit is first seen. From then on ReadAll skips the process and aggregation uses
    /// its last values.
    /// </summary>
    public bool FinalRead;
    public bool ReadOk;
    public bool TimesEver;
    public bool MemEverAlive;
    public bool MemRead;
    public bool IoEver;
    public bool FinalTimesOk;
    public bool FinalIoOk;
    /// <summary>
    /// True only when this tick's read gave current sizes of a live process.
    /// </summary>
    public bool MemThisTick;
    public bool IoOpsUnknown;
    public double UserMs, KernelMs;
    public double ReadB, WriteB, ReadOps, WriteOps;
    public double PageFaults;
    public double WsMb, PvMb, CmMb, PeakWsMb, PeakCmMb;
    public string? CommandLine;
    // Footprint baseline (§9.3), captured at first read.
    public bool HasBase;
    public double BaseUserMs, BaseKernelMs, BaseReadB, BaseWriteB, BaseReadOps, BaseWriteOps, BasePageFaults;
    public bool IsRoot;

    /// <summary>
    /// Converts the exit time with the offset from the tick that saw it. For example, 20,000,000
    /// ticks is 2000 ms, and with offset 600 that gives ExitMono 1400.
    /// </summary>
    public double ExitMono => ExitFileTime / FtPerMs - ExitOffset;
  }

  private sealed class Rejected
  {
    /// <summary>
    /// The parent PID, executable and creation time at rejection. Any change to them lets the PID
    /// be examined again.
    /// </summary>
    public int Ppid;
    public string Exe = "";
    public long Creation;
  }

  private sealed class Bucket
  {
    /// <summary>
    /// The bucket's position, equal to its index in Acc.Buckets.
    /// </summary>
    public int Index;
    public double CpuMs;
    public double MaxCores;
    public double WsSum;
    public int WsN;
    public double WsMax;
    public double PvMax;
    public double? SysAvailMin, SysCpuMax;
    public double IoRead, IoWrite;
    public bool IoAny;
    public bool CpuAny;
  }

  /// <summary>One accounting subject: a unit (a process tree) or a session footprint (the host).</summary>
  private sealed class Acc
  {
    // ---- interval ----
    public double StartMono;
    /// <summary>
    /// A unit sets both to the root's creation time, and a footprint sets both to the UTC time of
    /// its opening tick.
    /// </summary>
    public long StartFileTime, StartUtcFt;
    public bool Closed;
    public double EndMono;
    public long EndFileTime;

    // ---- CPU ----
    public double CpuMs, UserMs, KernelMs;
    public bool CpuKnown;
    public bool HasCpuPoint;
    /// <summary>
    /// Never moves backwards, and AggregateUnit never sets an end earlier than it.
    /// </summary>
    public double LastCpuT;
    public double LastCpuMs;
    public double PeakCores;

    public int CpuSamples;
    public double CpuGapTotal, CpuGapMax;
    /// <summary>
    /// NaN means no CPU point yet, so Gap measures the first interval from StartMono.
    /// </summary>
    public double CpuLastSampleT = double.NaN;

    // ---- RAM ----
    public bool MemStarted;
    public double WsStart, WsEnd, WsPeak, PvStart, PvEnd, PvPeak, CmStart, CmEnd, CmPeak;
    /// <summary>
    /// Monotone floors under the peaks: the maximum of every member's own peak working set and peak commit
    /// charge, so an exited member's peak still counts. Plain peaks stay the live-only sampled numbers.
    /// </summary>
    public double WsFloor, CmFloor;
    public double RamMbS, PvMbS;
    public double LastMemT;
    public double LastWs, LastPv, LastCm;
    public int PeakProcs;

    // ---- I/O ----
    public double ReadB, WriteB, ReadOps, WriteOps;
    public double PageFaults;
    public bool IoKnown, PfKnown, IoOpsUnknown;
    public bool HasIoPoint;
    public double LastIoRead, LastIoWrite;

    // ---- coverage ----
    public int SamplesCollected;
    public double GapTotal, GapMax;
    /// <summary>
    /// NaN means no beat counted yet, so the first gap is measured from StartMono.
    /// </summary>
    public double LastSampleT = double.NaN;

    // ---- occupancy context (a window's start environment, and its worst observations) ----
    public MachinePoint? MStart, MLast;
    public double? MinAvail, PeakCpu, PeakCommit, PeakPagefile, PeakPageReads;
    public double CpuW, CpuWT;
    public double S80, S95, S8g, S4g, S2g, SPfGrow, UserActiveMs, UserActivePressureMs;
    public bool MachineAny;
    /// <summary>
    /// Set by ApplyMachine once a point at or after a closed window's end has been applied.
    /// </summary>
    public bool PostEndMachine;
    public int ActiveUnitsStart;
    public int PeakUnits;
    public int SessionsStart;
    public int PeakSessions;

    /// <summary>
    /// Index of the next bucket to emit, so earlier buckets are never sent again.
    /// </summary>
    public int BucketsEmitted;
    public readonly List<Bucket> Buckets = new();
  }

  private sealed class Unit
  {
    public string Id = "";
    public SessionInfo Session = null!;
    public Proc Root = null!;
    public bool TreeIncomplete;
    public bool Orphan;
    public bool RootExitOk;
    public uint RootExit;
    public int ShortChildren;
    public int Seq;
    public bool Emitted;
    /// <summary>
    /// Monotonic time of the tick on which the unit closed, used for the final machine wait.
    /// </summary>
    public long ClosedAtMono;
    /// <summary>
    /// Null until the first record, when the command lines are classified once.
    /// </summary>
    public RecipeMatch? Recipe;
    public readonly List<Proc> Members = new();
    public readonly Acc A = new();
    /// <summary>Member command lines, captured at attach, for classification.</summary>
    public readonly List<string> CommandLines = new();
    public readonly List<string> Families = new();
  }

  /// <summary>The host's session footprint: an account of every process the agent drives OUTSIDE a recipe unit.</summary>
  private sealed class Foot
  {
    public string Key = "";
    public string Id = "";
    public SessionInfo Session = null!;
    public int Seq;
    public bool Emitted;
    /// <summary>
    /// Set by SyncFeet. The FINAL record is then emitted on the next TakeChanges call.
    /// </summary>
    public bool Ended;
    /// <summary>The host's classified family, reported as the root family.</summary>
    public string? AgentFamily;
    public readonly List<Proc> Members = new();
    public readonly Acc A = new();
    public readonly List<string> Families = new();

  }

  /// <summary>The agent charged for a tree, and the session that owns the reference.</summary>
  private sealed class AgentRef
  {
    /// <summary>
    /// The agent's PID, which is also its key in _agents.
    /// </summary>
    public int Pid;
    /// <summary>The agent's creation time in the bound session.</summary>
    public long Creation;
    /// <summary>
    /// The newest session by Order among those sharing this PID.
    /// </summary>
    public WorkloadSession Session = null!;
  }
}
