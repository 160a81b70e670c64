/*
 * Tracks one watched macOS process and turns the native layer's libproc snapshots into
 * WorkloadProcCounters. Read and TryGetExitCode first re-check identity: SameProcess compares the
 * BSD start time with the creation time captured at open. Read also compares the rusage start with
 * the pinned absolute start, so a reused pid marks the object gone instead of reporting another
 * process. Once the process is gone or a zombie, Read makes no more native calls and Fill answers
 * from the last rusage kept. All mutable state sits behind one lock. Dispose only sets a flag that
 * every later call honours.
 */
namespace GalsaTra
{
    using System;

    /// <summary>
    /// Identity is pinned by the BSD process start and the rusage start: a changed or vanished start reads as gone.
    /// The first zombie rusage is the last one taken; its exit time is estimated by walking back from now.
    /// </summary>
    internal sealed class MacWorkloadProcess : IWorkloadProcess, IDisposable
    {
        private readonly MacWorkloadProbe _probe;
        private readonly int _pid;
        /// <summary>
        /// Creation FILETIME derived from the BSD start. SameProcess compares against it, and it is
        /// also the floor for the estimated exit time.
        /// </summary>
        private readonly long _creation;
        /// <summary>
        /// Mach absolute start taken with the first rusage. A later rusage with a different
        /// StartAbs means the pid now belongs to another process.
        /// </summary>
        private readonly ulong _startAbs;
        private readonly object _lk = new object();
        /// <summary>
        /// _gone means the process vanished or was replaced. _zombie means a full BSD info showed
        /// it exited while rusage was still readable. Either flag stops further native reads in
        /// Read.
        /// </summary>
        private bool _closed, _gone, _zombie;
        /// <summary>
        /// _haveRu: at least one rusage has been absorbed. _faultsOk: at least one fault count has
        /// been read. _xKnown: _xstatus is final.
        /// </summary>
        private bool _haveRu, _faultsOk, _xKnown;
        private MacRusage _ru;
        private long _faults;
        /// <summary>
        /// Estimated exit FILETIME. It stays 0 until a zombie rusage carrying an exit timestamp has
        /// been absorbed.
        /// </summary>
        private long _exitFt;
        private uint _xstatus;

        internal MacWorkloadProcess(MacWorkloadProbe probe, int pid, long creation, ulong startAbs)
        {
            _probe = probe; _pid = pid; _creation = creation; _startAbs = startAbs;
        }

        public int Pid { get { return _pid; } }
        public long CreationFileTime { get { return _creation; } }

        internal void Faults(long f)
        {
            // Max keeps the stored count from going backwards when a later read returns less than
            // an earlier one.
            _faults = Math.Max(_faults, f);
            _faultsOk = true;
        }

        /// <summary>The exit status is captured from the first full BSD info that shows a zombie. Once known, an exit
        /// code cannot change, so later updates are skipped.</summary>
        private void Xstatus(MacBsdInfo b)
        {
            // Short infos are ignored because ParseShortBsdInfo never fills XStatus, which would
            // otherwise read as 0.
            if (b.Status == 5 && !b.Short && !_xKnown)
            {
                _xKnown = true;
                _xstatus = b.XStatus;
            }
        }

        internal void EndedWithoutCounters(MacBsdInfo b)
        {
            Xstatus(b);
            // Sets gone without absorbing a rusage, so Fill reports exit-only from here on.
            _gone = true;
        }

        internal void Absorb(MacBsdInfo b, MacRusage ru)
        {
            // Always keeps the newest rusage, so a zombie's final counters replace the live ones.
            _ru = ru; _haveRu = true;
            Xstatus(b);
            if (b.Status == 5 && !b.Short)
            {
                _zombie = true;
                // The _exitFt == 0 test makes the estimate only once; later zombie rusages do not
                // move it.
                if (ru.ExitAbs > 0 && _exitFt == 0)
                {
                    IMacWorkloadNative n = _probe.Native;
                    ulong now = n.MachAbsoluteTime();
                    // If now is not past ExitAbs, the gap is taken as zero and the estimate
                    // becomes simply the current time.
                    long sinceExit = now > ru.ExitAbs ? _probe.Abs100ns(now - ru.ExitAbs) : 0;
                    long exit = n.UtcNowFileTime() - sinceExit;
                    // Clamped to _creation so the estimated exit never precedes the start.
                    _exitFt = Math.Max(exit, _creation);
                }
            }
        }

        private bool? SameProcess(out MacBsdInfo b)
        {
            // findZombie is set so an exited but unreaped process still answers and can be seen as
            // status 5.
            int rc = _probe.Native.BsdInfo(_pid, true, out b);
            // Only ESRCH counts as a definite "no such process". Other errors return null, meaning
            // unknown, so callers report nothing rather than declare the process gone.
            if (rc == Errno.ESRCH) return false;
            if (rc != 0) return null;
            // A different start time for the same pid means the pid was reused.
            return MacWorkloadProbe.StartFileTime(b.StartSec, b.StartUsec) == _creation;
        }

        public bool Read(out WorkloadProcCounters c)
        {
            c = new WorkloadProcCounters();
            lock (_lk)
            {
                if (_closed) return false;
                if (!_gone && !_zombie)
                {
                    try
                    {
                        MacBsdInfo b;
                        bool? same = SameProcess(out b);
                        // false means gone or reused. null means a transient failure, so this read
                        // reports nothing and state is left unchanged.
                        if (same == false) _gone = true;
                        else if (!same.HasValue) return false;
                        else
                        {
                            Xstatus(b);
                            MacRusage ru;
                            int rc = _probe.Native.Rusage(_pid, out ru);
                            // The rusage start is a second identity check and catches a reuse that
                            // happens between the two native calls.
                            if (rc == Errno.ESRCH || (rc == 0 && ru.StartAbs != _startAbs)) _gone = true;
                            else if (rc != 0) return false;
                            else
                            {
                                Absorb(b, ru);
                                long f;
                                // Task info is skipped once the process is a zombie, and the last
                                // fault count read while alive is kept.
                                if (!_zombie && _probe.Native.TaskFaults(_pid, out f) == 0) Faults(f);
                            }
                        }
                    }
                    catch { return false; }
                }
                // Also reached when already gone or a zombie. Fill then answers from stored state
                // without touching the OS.
                return Fill(ref c);
            }
        }

        /// <summary>
        /// Outcomes: live with rusage and faults gives times, memory and I/O. A zombie adds
        /// ExitFileTime. Gone after a rusage but never seen as a zombie gives only ExitKnown and
        /// Exited. No rusage yet and still running returns false.
        /// </summary>
        private bool Fill(ref WorkloadProcCounters c)
        {
            bool exited = _gone || _zombie;
            if (!_haveRu)
            {
                if (!exited) return false;
                c.ExitKnown = true; c.Exited = true;    // exited before one rusage: only the exit is known
                return true;
            }
            c.ExitKnown = true; c.Exited = exited;
            if (_gone && !_zombie) return true;          // gone without confirmation: exited-only
            c.TimesOk = true;
            c.CreationFileTime = _creation;
            c.ExitFileTime = exited ? _exitFt : 0;
            c.UserTime100ns = _probe.Abs100ns(_ru.UserAbs);
            c.KernelTime100ns = _probe.Abs100ns(_ru.SystemAbs);
            if (_faultsOk)
            {
                c.MemoryOk = true;
                // Negative counts clamp to 0 and values above uint.MaxValue saturate, so the cast
                // cannot wrap.
                c.PageFaultCount = (uint)Math.Min(uint.MaxValue, (ulong)Math.Max(0L, _faults));
                c.WorkingSet = _ru.ResidentBytes;
                c.PeakWorkingSet = 0;                    // no per-process analogue
                c.PrivateUsage = _ru.PhysFootprint;      // Activity Monitor "Memory" is the physical footprint
                c.PagefileUsage = _ru.PhysFootprint;
                // Max keeps the reported peak at least as large as the current footprint.
                c.PeakPagefileUsage = Math.Max(_ru.LifetimeMaxFootprint, _ru.PhysFootprint);
            }
            c.IoOk = true;
            c.IoOpsUnknown = true;                       // rusage carries bytes, not operation counts
            c.ReadBytes = _ru.DiskReadBytes;
            c.WriteBytes = _ru.DiskWriteBytes;
            return true;
        }

        public bool TryGetExitCode(out uint code)
        {
            code = 0;
            lock (_lk)
            {
                if (_closed) return false;
                if (_xKnown) return MacWorkloadProbe.ExitCodeOf(_xstatus, out code);    // captured while zombie
                if (_gone || _zombie) return false;      // an exit we never saw a zombie for is unknowable here
                try
                {
                    MacBsdInfo b;
                    bool? same = SameProcess(out b);
                    // An unknown answer returns false but leaves the object live, so a later call
                    // can try again.
                    if (same != true) { if (same == false) _gone = true; return false; }
                    if (b.Status == 5)                   // a zombie still carries its exit status
                    {
                        Xstatus(b);
                        return _xKnown && MacWorkloadProbe.ExitCodeOf(_xstatus, out code);
                    }
                    // Reached only when the BSD info just read matches the pinned start and is not
                    // a zombie.
                    code = 0x103;                        // STILL_ACTIVE: alive and the re-check confirmed it
                    return true;
                }
                catch { return false; }
            }
        }

        public string ReadCommandLine()
        {
            // The lock covers only the flag check. The native calls below run outside it, so Read
            // and TryGetExitCode are not held up.
            lock (_lk) { if (_closed || _gone) return null; }
            try
            {
                MacBsdInfo b;
                // Identity is checked before and after the read. If the pid was recycled in
                // between, the text could belong to another process, so it is dropped.
                if (SameProcess(out b) != true) return null;
                string cmd = _probe.Native.CommandLine(_pid);
                if (SameProcess(out b) != true) return null;
                return cmd;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only sets the flag. Read and TryGetExitCode then return false, and ReadCommandLine
        /// returns null.
        /// </summary>
        public void Dispose() { lock (_lk) _closed = true; }
    }
}
