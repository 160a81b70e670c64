/*
 * Runs one agent task at a time per task id behind a chain of refusals and then supervises its
 * provider process to a single structured outcome. RunAsync and ResumeCore parse or recover the
 * envelope, call Check for cheap policy refusals and machine admission, open an isolation session,
 * and hand a launch context to Execute on a worker thread. Execute opens the resource job, starts
 * the provider, reads and polices its output stream, and cleans everything up. It then either
 * parks the task for a human answer or deletes its workspace. The _live and _parked maps are the
 * shared state that Cancel, Interrupt, IsTaskProcess and the concurrency limit all read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalsaTra.App.Services.AgentHost.Isolation;
using GalsaTra.App.Services.Governor;

namespace GalsaTra.App.Services.AgentHost
{
    /// <summary>
    /// One instance holds every running and waiting task of this computer, so it is meant to be
    /// shared by all callers, and its two maps are the only record of which tasks exist.
    /// </summary>
    public sealed class AgentHostService
    {
        public const string ProtocolVersion = "ah.v3";
        public const string Version = "13.2.50.10/" + ProtocolVersion;

        private readonly AgentHostOptions _o;
        /// <summary>
        /// Tasks whose provider process is being launched or read, keyed by task id with ordinal
        /// comparison. Execute adds the entry before the process starts and always removes it in
        /// its finally block.
        /// </summary>
        private readonly ConcurrentDictionary<string, Run> _live = new ConcurrentDictionary<string, Run>(StringComparer.Ordinal);
        /// <summary>
        /// Tasks that stopped with a question and a session id, keyed by task id. Each record owns
        /// a workspace that stays on disk until ResumeCore takes it, Cancel drops it, or a resume
        /// refuses and releases it.
        /// </summary>
        private readonly ConcurrentDictionary<string, Parked> _parked = new ConcurrentDictionary<string, Parked>(StringComparer.Ordinal);

        /// <summary>
        /// Options are required and kept by reference. A missing locator is replaced here, so Check
        /// can call _o.Locator without a null test.
        /// </summary>
        public AgentHostService(AgentHostOptions o)
        {
            _o = o ?? throw new ArgumentNullException(nameof(o));
            if (_o.Locator == null) _o.Locator = new PathProviderLocator(_o.Env);
        }

        /// <summary>
        /// A null id is looked up as the empty string, because the concurrent dictionary does not
        /// accept a null key.
        /// </summary>
        public bool IsRunning(string taskId) => _live.ContainsKey(taskId ?? "");
        public bool IsWaiting(string taskId) => _parked.ContainsKey(taskId ?? "");
        /// <summary>
        /// A task id moves between the two maps but is kept in only one at a time. Distinct keeps
        /// the list free of repeats if a read lands while an id is moving.
        /// </summary>
        public IReadOnlyList<string> ActiveTaskIds =>
            _live.Keys.Concat(_parked.Keys).Distinct().ToList();

        /// <summary>
        /// Answers "would this task be admitted now" without creating a workspace or starting a
        /// process. It returns a refusal code, or whatever the isolation's own Precheck returns
        /// when every check passes. Note that Check still asks the governor for admission and so
        /// overwrites LastAdmission.
        /// </summary>
        public string Precheck(string envelopeJson, out string why)
        {
            AgentTaskEnvelope e;
            // The envelope is validated against the current clock, and any envelope error is
            // reported as POLICY_DENIED with the parser's own code placed in front of its message.
            try { e = AgentTaskEnvelope.Parse(envelopeJson, _o.Clock.UtcNow); }
            catch (AgentEnvelopeException x) { why = x.Code + ": " + x.Message; return "POLICY_DENIED"; }
            // Check's provider binary is not needed here, so it is discarded. Only the refusal
            // code and the reason matter.
            var stop = Check(e, out _, out why);
            if (stop != null) return stop;
            // Without an isolation component no task can run, so this refusal comes after the
            // policy checks, which give the more specific reason first.
            if (_o.Isolation == null) { why = "no isolation for Coworking execution on this computer"; return "COWORKING_EXECUTION_NOT_SUPPORTED"; }
            return _o.Isolation.Precheck(e.Provider, out why);
        }

        /// <summary>
        /// Turns every failure to open an isolation session into a refusal decision instead of an
        /// exception: a missing component, a null decision or a thrown error. Callers then only
        /// test Ok, and a refusal never leaves a session to finish.
        /// </summary>
        private IsolationDecision BeginIsolation(AgentTaskEnvelope e, bool resume)
        {
            if (_o.Isolation == null) return new IsolationDecision { Code = "COWORKING_EXECUTION_NOT_SUPPORTED", Reason = "no isolation for Coworking execution on this computer" };
            try
            {
                var d = _o.Isolation.Begin(new IsolationRequest { TaskId = e.TaskId, ProjectId = e.ProjectId, Provider = e.Provider, Resume = resume });
                // A null decision from the isolation is treated as a refusal, never as permission.
                return d ?? new IsolationDecision { Code = "COWORKING_EXECUTION_NOT_SUPPORTED", Reason = "no isolation decision" };
            }
            catch (Exception x) { return new IsolationDecision { Code = "COWORKING_EXECUTION_NOT_SUPPORTED", Reason = "isolation error: " + x.GetType().Name }; }
        }

        /// <summary>Nothing ran: say why, in the structured outcome.</summary>
        private static AgentRunOutcome NotIsolated(string taskId, IsolationDecision d, IAgentWorkspaceFs fs = null, string ws = null)
        {
            // WorkspaceDeleted is true when no workspace was ever made (the RunAsync path passes
            // nulls) or when it is already gone from disk. A resumed task's workspace that Release
            // has just deleted therefore reports true.
            return new AgentRunOutcome
            {
                TaskId = taskId,
                Status = AgentRunStatus.Refused,
                RefusalCode = "COWORKING_EXECUTION_NOT_SUPPORTED",
                Reason = d.Reason,
                Isolation = d.Report,
                WorkspaceDeleted = ws == null || fs == null || !fs.Exists(ws)
            };
        }

        // ============================== run / resume ===========================

        public Task<AgentRunOutcome> RunAsync(string envelopeJson, Action<AgentEvent> onEvent = null, CancellationToken ct = default, string prompt = null)
        {
            // Every refusal returns an already completed task, so nothing is queued. Only the
            // launch path at the end goes to the thread pool.
            AgentTaskEnvelope e;
            try { e = AgentTaskEnvelope.Parse(envelopeJson, _o.Clock.UtcNow); }
            catch (AgentEnvelopeException x)
            {
                return Task.FromResult(new AgentRunOutcome { Status = AgentRunStatus.Refused, RefusalCode = "POLICY_DENIED", Reason = x.Code + ": " + x.Message });
            }

            ProviderBinary bin; string why;
            var stop = Check(e, out bin, out why);
            // The admission is attached only when the governor was asked and said no. A refusal
            // from an earlier check leaves it out even if LastAdmission still holds an old
            // failure, so the caller sees a machine reason only for a machine refusal.
            if (stop != null) return Task.FromResult(new AgentRunOutcome { TaskId = e.TaskId, Status = AgentRunStatus.Refused, RefusalCode = stop, Reason = why, Admission = LastAdmission != null && !LastAdmission.Ok ? LastAdmission : null });
            // The same task id cannot be started twice while it runs or waits for an answer. A
            // second RunAsync is refused instead of replacing the first run's entry in _live.
            if (_live.ContainsKey(e.TaskId) || _parked.ContainsKey(e.TaskId))
                return Task.FromResult(new AgentRunOutcome { TaskId = e.TaskId, Status = AgentRunStatus.Refused, RefusalCode = "SESSION_LIMIT", Reason = "this task is already running or waiting on this computer" });

            // Isolation is set up first; when it refuses, no workspace is created.
            var iso = BeginIsolation(e, false);
            // A refusal here comes before CreateEphemeral, which is why null is passed for the
            // workspace and the outcome reports WorkspaceDeleted as true.
            if (!iso.Ok) return Task.FromResult(NotIsolated(e.TaskId, iso, null, null));

            // Each launch gets a fresh ephemeral directory with a tmp subfolder. From here on,
            // Execute or a parked record owns the directory and must delete it.
            var ws = _o.Fs.CreateEphemeral(_o.WorkRoot);
            _o.Fs.CreateDirectory(System.IO.Path.Combine(ws, "tmp"));
            // Only one provider is given a session id up front. For the others, o.SessionId stays
            // null until the stream reports a SessionStarted or Result event that carries one, and
            // without a session id the task cannot be parked.
            var ctx = new AgentLaunchContext
            {
                Envelope = e, Binary = bin, Workspace = ws, McpCommand = _o.McpCommand,
                SessionId = e.Provider == "CLAUDE_CODE" ? Guid.NewGuid().ToString() : null,
                Resume = false,
                Prompt = prompt ?? AgentPromptTemplate.First(e),
                ExtraEnv = TaskEnvFor(e.TaskId)
            };
            // The MACHINE governor (EA2 condition #4) takes the task's own RAM,
            // from admission through until the worker has really left.
            var machine = MachineReport(e);
            // The governor report is made on the calling thread before Execute starts, so its
            // reservation covers the whole run. Execute releases it on every path it returns by.
            return Task.Run(() => Execute(ctx, onEvent, ct, machine, iso));
        }

        /// <summary>Answer a waiting task. No re-authorisation, no re-pairing
        /// within the wait window; the conditions are rechecked.</summary>
        public Task<AgentRunOutcome> ResumeAsync(string taskId, string answeredBy, string answer, Action<AgentEvent> onEvent = null, CancellationToken ct = default)
        {
            // The template builds the resume prompt from the envelope together with who answered
            // and what they answered.
            return ResumeCore(taskId, e => AgentPromptTemplate.Resume(e, answeredBy, answer), onEvent, ct);
        }

        /// <summary>Answer a waiting task with a COMPLETE prompt (the agent of
        /// the project rewrites the human's answer itself). Same task id, same
        /// envelope conditions, same session: the point is that the agent KEEPS
        /// ITS CONTEXT, so an answer that needs the previous reasoning no longer
        /// loses it.</summary>
        public Task<AgentRunOutcome> ResumeWithPromptAsync(string taskId, string prompt, Action<AgentEvent> onEvent = null, CancellationToken ct = default)
        {
            // The caller's prompt is used exactly as given. The envelope passed to the lambda is
            // ignored.
            return ResumeCore(taskId, e => prompt, onEvent, ct);
        }

        /// <summary>
        /// TryRemove claims the parked record first, so of two concurrent resumes of the same task
        /// only one gets it and the other is refused. Unlike RunAsync, only expiry and pause are
        /// checked again here. Project, provider, hours, concurrency and governor admission are not
        /// rerun before the launch.
        /// </summary>
        private Task<AgentRunOutcome> ResumeCore(string taskId, Func<AgentTaskEnvelope, string> render, Action<AgentEvent> onEvent, CancellationToken ct)
        {
            if (!_parked.TryRemove(taskId ?? "", out var p))
                return Task.FromResult(new AgentRunOutcome { TaskId = taskId, Status = AgentRunStatus.Refused, RefusalCode = "POLICY_DENIED", Reason = "no task waiting for an answer on this computer" });
            // An expired envelope ends the task for good: the workspace is deleted, and since the
            // record was already removed it cannot be answered again.
            if (p.Envelope.ExpiresAtUtc <= _o.Clock.UtcNow)
            {
                Release(p);
                return Task.FromResult(new AgentRunOutcome { TaskId = taskId, Status = AgentRunStatus.Refused, RefusalCode = "POLICY_DENIED", Reason = "the task envelope has expired", WorkspaceDeleted = !_o.Fs.Exists(p.Workspace) });
            }
            // Any refusal after the record is taken must call Release, or the workspace would stay
            // on disk with no record left that points to it.
            if (Policy().Paused)
            {
                Release(p);
                return Task.FromResult(new AgentRunOutcome { TaskId = taskId, Status = AgentRunStatus.Refused, RefusalCode = "PAUSED", Reason = "Coworking is paused on this computer", WorkspaceDeleted = !_o.Fs.Exists(p.Workspace) });
            }
            // Resume is set to true so the isolation can restore whatever it kept between turns. A
            // refusal still deletes the workspace before NotIsolated checks whether it exists.
            var iso = BeginIsolation(p.Envelope, true);
            if (!iso.Ok) { Release(p); return Task.FromResult<AgentRunOutcome>(NotIsolated(taskId, iso, _o.Fs, p.Workspace)); }
            var ctx = new AgentLaunchContext
            {
                Envelope = p.Envelope, Binary = p.Binary, Workspace = p.Workspace, McpCommand = _o.McpCommand,
                SessionId = p.SessionId, Resume = true,
                Prompt = render(p.Envelope),
                ExtraEnv = TaskEnvFor(p.Envelope.TaskId)
            };
            // The resumed run takes a new governor reservation. The first run's reservation was
            // already released in Execute's finally block.
            var machine = MachineReport(p.Envelope);
            return Task.Run(() => Execute(ctx, onEvent, ct, machine, iso));
        }

        /// <summary>The task's own temporary identity (AG2), by value, for the
        /// duration of one launch only. Null when the host has no channel.</summary>
        private IDictionary<string, string> TaskEnvFor(string taskId)
        {
            // The factory gives environment values for one task. Its result is passed into the
            // launch context and is not stored on the host.
            var f = _o.TaskEnv;
            if (f == null) return null;
            // A throwing factory counts as no identity. When RequireTaskChannel is set, Execute
            // then refuses the launch instead of running without one.
            try { return f(taskId); } catch { return null; }
        }

        /// <summary>The bridge may act on a pid ONLY if it is this host's
        /// provider or one of ITS descendants.</summary>
        public bool IsTaskProcess(int pid)
        {
            // Only live tasks count. A parked task has no process, so with nothing live every pid
            // is rejected.
            if (pid <= 0) return false;
            // Reading Id of a process that is not started or already disposed can throw, so it is
            // mapped to 0 and filtered out.
            var own = _live.Values.Select(r => r.Proc).Where(p => p != null).Select(p => { try { return p.Id; } catch { return 0; } }).Where(id => id > 0).ToList();
            if (own.Count == 0) return false;
            if (own.Contains(pid)) return true;
            List<ProcessTree.Entry> tree;
            // If the process table cannot be read, the pid is treated as belonging to a task
            // instead of being refused.
            try { tree = ProcessTree.Snapshot(); }
            catch { return true; }
            // Each live provider root is searched separately. A pid that descends from any of them
            // is accepted.
            foreach (var root in own)
                if (ProcessTree.DescendantsDeepestFirst(root, 0, tree).Contains(pid)) return true;
            return false;
        }

        /// <summary>Stop a task: the cancellation token, killing whatever left
        /// the host, and dropping a parked one. The terminator releases the
        /// worker's job no matter what the wait loop is doing.</summary>
        public bool Cancel(string taskId)
        {
            // A live task is stopped on three levels. The job and the process tree are killed, and
            // the token is cancelled, which breaks Execute's pending ReadLineAsync. Run.Cancelled
            // is set first so Execute reports Cancelled and not Timeout.
            if (_live.TryGetValue(taskId ?? "", out var run))
            {
                run.Cancelled = true;
                // Through the worker's job first, whatever the containment KIND:
                // killing only the provider PROCESS can leave children behind.
                try { run.Job?.Terminate(); } catch { }
                try { run.Proc?.KillTree(); } catch { }
                // The Proc and Job fields may still be null if Cancel lands between registration
                // and Start. The null-conditional calls and the empty catches keep Cancel from
                // throwing in that window.
                try { run.Cts.Cancel(); } catch { }
                return true;
            }
            // A parked task has nothing running, so dropping the record and deleting its workspace
            // is the whole cancellation.
            if (_parked.TryRemove(taskId ?? "", out var p))
            {
                Release(p);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes only the workspace. A parked record holds no process, job, governor reservation
        /// or isolation session, because Execute already closed those before parking.
        /// </summary>
        private void Release(Parked p)
        {
            _o.Fs.DeleteTree(p.Workspace);
        }

        /// <summary>
        /// The supervisor's emergency stop. It HAS to do more than
        /// <see cref="Cancel"/>: close the channel first so a concurrent call
        /// of the same task fails instead of arriving late, then kill the whole
        /// tree and wait for the processes to leave (verified, not assumed),
        /// then release everything the host still owned.
        /// </summary>
        public TaskInterruptReport Interrupt(string taskId)
        {
            // One stopwatch times the whole interrupt: closing the channel, the kill, the wait for
            // processes, and the elapsed value in the report.
            var sw = Stopwatch.StartNew();
            var rep = new TaskInterruptReport { TaskId = taskId };

            if (_o.CloseTaskChannel != null)
            {
                // A throwing rule must not stop the rest of the interrupt:
                // the kill and the drain are exactly what a wedged task needs.
                try { _o.CloseTaskChannel(taskId); rep.ChannelClosed = true; } catch { }
            }

            // Holds every pid that must be seen gone, collected while the run's handles are still
            // usable and before Cancel terminates them.
            var deadline = new List<int>();
            if (_live.TryGetValue(taskId ?? "", out var run))
            {
                rep.Found = true;
                // Found is set before the kill, so the report says the task existed even if a
                // later step throws.
                rep.Containment = run.Job?.Kind;
                // Over the Job, NOT only over the root pid and its current tree:
                // a descendant whose parent already left is still in the Job.
                try { if (run.Job != null) deadline.AddRange(run.Job.ProcessIds()); } catch { }
                try
                {
                    if (run.Proc != null)
                    {
                        deadline.Add(run.Proc.Id);
                        // BEFORE the kill, so the provider's grandchildren are
                        // still reachable through its process handle.
                        deadline.AddRange(ProcessTree.DescendantsDeepestFirst(run.Proc.Id, 0, ProcessTree.Snapshot()));
                    }
                }
                catch { }
                // Cancel runs after the pid collection. It terminates the job, kills the tree and
                // cancels the token, and Execute's finally block then removes the task from _live.
                Cancel(taskId);
            }
            else if (Cancel(taskId))
            {
                // Waiting for an answer: nothing runs, the record is what goes.
                rep.Found = true;
            }

            // Connections are closed after the kill, and this happens even when no task was found,
            // so a stray connection for the id is still closed.
            if (_o.CloseTaskConnections != null)
            {
                try { _o.CloseTaskConnections(taskId); rep.ConnectionsClosed = true; } catch { }
            }

            // The job list and the process tree usually overlap, so duplicates are removed before
            // counting. For example, job pids {10, 11} plus root 10 and descendant 11 count as 2
            // processes seen.
            deadline = deadline.Distinct().ToList();
            rep.ProcessesSeen = deadline.Count;
            var left = deadline;
            // Polls every 50 ms on the calling thread, which is blocked for at most
            // InterruptVerifyWithin plus one sleep. Each pass keeps only the pids still alive.
            while (true)
            {
                left = left.Where(TaskInterruptReport.Alive).ToList();
                if (left.Count == 0 || sw.Elapsed >= _o.InterruptVerifyWithin) break;
                System.Threading.Thread.Sleep(50);
            }
            // A non-empty list means these processes were still alive when the verify window ran
            // out.
            rep.ProcessesLeft = left;
            rep.ElapsedMs = (long)sw.Elapsed.TotalMilliseconds;
            return rep;
        }

        /// <summary>
        /// Checks that the isolation left nothing behind for this call (M5).
        /// A leak is recorded as a residue and does not disturb the run's own
        /// recorded outcome.
        /// </summary>
        private static void FinishIsolation(IsolationDecision iso, AgentRunOutcome o)
        {
            // A refused decision or a run without a session has nothing to finish.
            if (iso?.Session == null) return;
            try
            {
                // Finish reports what the session left behind. Anything but Pass is stored as text
                // on the outcome and leaves Status unchanged.
                var check = iso.Session.Finish();
                if (check != null && check.Status != IsolationCheckStatus.Pass)
                    o.IsolationResidue = check.ToString();
            }
            catch (Exception x) { o.IsolationResidue = "M5 FAIL: " + x.GetType().Name; }
            // Dispose runs even when Finish threw, so a failed check never leaves the session
            // open.
            try { iso.Session.Dispose(); } catch { }
        }

        /// <summary>
        /// With no policy source, every check sees a paused computer, so Check always returns
        /// PAUSED and nothing is admitted.
        /// </summary>
        private IAgentCapacityPolicy Policy() => _o.Policy ?? PausedPolicy.Instance;

        /// <summary>The machine governor's last admission (EA2), for the host,
        /// which writes it into the worker's run record.</summary>
        public GovernorAdmission LastAdmission { get; private set; }

        /// <summary>When the reservation may be reclaimed by any process: the
        /// wall clock plus the timeouts plus the grace.</summary>
        private DateTime ReservationExpiry(AgentTaskEnvelope e)
        {
            // For example, a 30-minute wall limit taken at 10:00 gives an expiry of 10:35, five
            // minutes of grace after the latest moment the run can be killed.
            return _o.Clock.UtcNow + _o.WallLimit(e) + TimeSpan.FromMinutes(5);
        }

        /// <summary>The governor's book of the task for its whole life, or null
        /// when the host was not given one.</summary>
        private GovernorReport MachineReport(AgentTaskEnvelope e)
        {
            // The report is optional. A missing governor or a throwing call gives null, and the
            // run goes ahead without a machine book.
            if (_o.Governor == null) return null;
            // It books the same RAM and CPU need that Check asked the governor to admit.
            try { return _o.Governor.Started(e.TaskId, ResourceNeed.ForTask(e.MaxRamMb, e.MaxCpuPercent), ReservationExpiry(e)); }
            catch { return null; }
        }

        // ================================ checks ===============================

        private string Check(AgentTaskEnvelope e, out ProviderBinary bin, out string why)
        {
            // Both out values are reset so that every early return leaves bin null and a reason
            // set only on refusal.
            bin = null; why = null;
            var pol = Policy();
            // The checks are ordered by cost and scope. Pause, project, provider and hours only
            // read policy, so they run before the counts and the machine probe.
            if (pol.Paused) { why = "Coworking is paused on this computer"; return "PAUSED"; }
            if (!pol.ProjectEnabled(e.ProjectId))
            {
                why = "Coworking is off for this project on this computer";
                return "PROJECT_NOT_ALLOWED";
            }
            if (!pol.ProviderEnabled(e.Provider))
            {
                why = AgentProviders.DisplayName(e.Provider) + " is not used for Coworking on this computer";
                return "PROVIDER_UNAVAILABLE";
            }
            if (!pol.AllowsTime(_o.Clock.UtcNow.ToLocalTime()))
            {
                why = "outside the hours chosen for Coworking";
                return "POLICY_DENIED";
            }
            // Parked tasks count against the limit as well as running ones. For example, a limit
            // of 2 with one live and one parked task gives 2 >= 2, so the task is refused. A
            // negative limit is clamped to 0 and refuses every task.
            if (_live.Count + _parked.Count >= Math.Max(0, pol.MaxConcurrentTasks))
            {
                why = "this computer already runs " + (_live.Count + _parked.Count) + " task(s), the limit is " + pol.MaxConcurrentTasks;
                return "SESSION_LIMIT";
            }
            // Containment is checked here only for support. The actual job is created later, in
            // Execute.
            if (_o.RequireContainment)
            {
                if (_o.Containment == null || !_o.Containment.Supported)
                {
                    why = "this computer cannot put resource limits on a task";
                    return "RESOURCE_LIMIT_UNSUPPORTED";
                }
            }
            // When the provider is supplied inside the isolation, the visible
            // binary need not be locatable here at all.
            bin = _o.Locator.Locate(e.Provider, out var pathWhy);
            if (bin == null && (_o.Isolation == null || !_o.Isolation.ProviderInsideIsolation))
            {
                why = pathWhy;
                return "PROVIDER_UNAVAILABLE";
            }
            // The MACHINE governor, last (after every cheap refusal): when the
            // machine state is unknown the task is refused before any process
            // starts.
            if (_o.Governor != null)
            {
                GovernorAdmission adm;
                // A throwing governor is turned into a refusal, so when the machine state is
                // unknown no process starts.
                try { adm = _o.Governor.Admit(ResourceNeed.ForTask(e.MaxRamMb, e.MaxCpuPercent)); }
                catch { adm = new GovernorAdmission { Ok = false, Code = "MACHINE_STATE_UNKNOWN", Detail = "the governor could not read this computer" }; }
                // LastAdmission is overwritten on every call that reaches the governor, whether it
                // comes from Precheck or RunAsync.
                LastAdmission = adm;
                if (!adm.Ok) { why = adm.Detail; return adm.Code; }
            }
            return null;
        }

        // ============================== execution ==============================

        private AgentRunOutcome Execute(AgentLaunchContext c, Action<AgentEvent> onEvent, CancellationToken outer, GovernorReport machine, IsolationDecision iso)
        {
            // Execute runs on a pool thread and owns the context's workspace. Every return path
            // either deletes that workspace or parks it, and it releases the governor reservation
            // and finishes the isolation session.
            var e = c.Envelope;
            var o = new AgentRunOutcome { TaskId = e.TaskId, Workspace = c.Workspace, SessionId = c.SessionId, Machine = machine, Isolation = iso.Report };
            // Each event is stored in the outcome before it goes to the caller. A throwing
            // listener is ignored, so it cannot end the run or lose the event.
            Action<AgentEvent> emit = ev => { o.Events.Add(ev); try { onEvent?.Invoke(ev); } catch { } };

            // AG2 fail-closed: no temporary identity, no task process.
            if (_o.RequireTaskChannel && c.ExtraEnv == null)
            {
                // Refusals before the launch must undo what RunAsync or ResumeCore set up: the
                // governor reservation, the isolation session and the workspace.
                _o.Governor?.Release(e.TaskId);
                FinishIsolation(iso, o);
                o.Status = AgentRunStatus.Refused;
                o.RefusalCode = "POLICY_DENIED";
                o.ErrorCode = "TASK_IDENTITY_MISSING";
                o.Reason = "the task has no temporary identity on this computer: it does not run with the GalsaTra account of the owner";
                o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                return o;
            }

            // The isolation decides HOW the provider gets launched (M2) and
            // WHAT of the copied home survives between turns (M4).
            string why; IProviderAdapter adapter;
            ProcessSpec spec;
            // The isolation builds the process spec and picks the adapter that parses the output.
            // A throw, or a null for either one, becomes a refusal carrying the isolation's
            // reason.
            try { spec = iso.Session.BuildLaunch(c, _o.Env, _o.Fs, out adapter, out why); }
            catch (Exception x) { spec = null; adapter = null; why = "isolation error: " + x.GetType().Name; }
            if (spec == null || adapter == null)
            {
                _o.Governor?.Release(e.TaskId);
                FinishIsolation(iso, o);
                o.Status = AgentRunStatus.Refused;
                o.RefusalCode = "COWORKING_EXECUTION_NOT_SUPPORTED";
                o.Reason = why;
                o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                return o;
            }
            // A parser is made per launch because it keeps state across lines: the last message,
            // ignored lines and, for one parser type, the tool call count.
            var parser = adapter.NewParser();
            // Low priority is forced here whatever the isolation built. Whether it took effect is
            // read back from the process after the start.
            spec.LowPriority = true;
            // Every built argument is scanned case-insensitively for each forbidden flag as a
            // substring. A match throws instead of launching.
            foreach (var a in spec.Args)
                foreach (var bad in ProviderAdapters.Forbidden)
                    if (a.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new InvalidOperationException("forbidden provider flag built: " + bad);

            // The worker's OWN Job (EA2 condition #1) is opened BEFORE the
            // provider, so the provider is born in it and its memory is part
            // of its cap, not merely watched by it.
            ITaskJob job = null;
            // Without a containment component the run goes ahead with no job. Check has already
            // refused the task if containment is required but missing.
            if (_o.Containment != null)
            {
                string jobWhy = null;
                // The job's limits come from the envelope's RAM, CPU, wall time and cost, plus the
                // host's process cap.
                try { job = _o.Containment.Create(e.TaskId, TaskLimits.For(e.MaxRamMb, e.MaxCpuPercent, _o.WallLimit(e), e.MaxCostUsd, _o.MaxProcesses), out jobWhy); }
                catch (Exception x) { job = null; jobWhy = x.GetType().Name; }
                // Creation can fail even where containment is supported. This refusal applies only
                // when containment is required, and otherwise the run continues without a job.
                if (job == null && _o.RequireContainment)
                {
                    _o.Governor?.Release(e.TaskId);
                    FinishIsolation(iso, o);
                    o.Status = AgentRunStatus.Refused;
                    o.RefusalCode = "RESOURCE_LIMIT_UNSUPPORTED";
                    o.Reason = jobWhy ?? "no resource container";
                    o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                    return o;
                }
            }
            // Passing the job in the spec lets the launcher start the provider inside it, so no
            // early child process escapes the limits.
            spec.Job = job;
            o.Containment = job?.Kind;

            // The token is linked to the caller's, so either an external cancellation or the wall
            // timer set later ends the read loop.
            var run = new Run { Cts = CancellationTokenSource.CreateLinkedTokenSource(outer), Job = job };
            // The handler runs on the job's thread. It records the code first, so the reader can
            // name the cause after the cancel breaks the loop.
            if (job != null)
                job.LimitExceeded += code =>
                {
                    run.LimitCode = code;
                    try { job.Terminate(); } catch { }
                    try { run.Cts.Cancel(); } catch { }
                };
            // Registration comes before the start, so Cancel and Interrupt can reach the task
            // while the launcher is still running.
            if (!_live.TryAdd(e.TaskId, run))
            {
                try { job?.Dispose(); } catch { }
                run.Cts.Dispose();
                FinishIsolation(iso, o);
                o.Status = AgentRunStatus.Refused;
                o.RefusalCode = "SESSION_LIMIT";
                o.Reason = "this task is already running or waiting on this computer";
                o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                return o;
            }
            // These flags are set while the stream is read and decide the final status after the
            // process is gone.
            var timedOut = false; var streamFailed = false; var sawResult = false; var resultOk = false; var wasWaiting = false;
            string stopCode = null;
            long outBytes = 0;
            // Read once and used for both the token timer and the timeout message, so the two
            // always agree.
            var wall = _o.WallLimit(e);
            try
            {
                // A launch failure returns from inside the try, so the finally block still removes
                // the live entry, releases the governor, disposes the job and finishes the
                // isolation.
                try { run.Proc = _o.Launcher.Start(spec); }
                catch (TaskContainmentException x)
                {
                    // The worker could not be contained, so the launch fails
                    // closed rather than running without it (EA2 condition #1).
                    o.Status = AgentRunStatus.Refused;
                    o.RefusalCode = "RESOURCE_LIMIT_UNSUPPORTED";
                    o.Reason = x.Message;
                    o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                    return o;
                }
                catch (Exception x) when (x is System.ComponentModel.Win32Exception || x is InvalidOperationException || x is System.IO.IOException)
                {
                    // Only the listed start errors are mapped to PROVIDER_UNAVAILABLE. Any other
                    // exception leaves Execute after the finally block has run.
                    o.Status = AgentRunStatus.Refused;
                    o.RefusalCode = "PROVIDER_UNAVAILABLE";
                    o.Reason = "the provider could not be started";
                    o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
                    return o;
                }
                // The wall timer starts only once the process exists, so time spent creating the
                // job and starting the launcher is not charged to the task.
                o.LowPriority = run.Proc.BelowNormal;
                // A limit hit kills the tree; the wait then parses what really
                // left instead of mistaking the kill for a timeout.
                run.Cts.CancelAfter(wall);

                // A limit hit STOPS the reading loop at once: nothing says the
                // provider's stdout closes when its tree is killed, and a read
                // that never returns would pin this call and the worker forever.
                Action<string, string> requestStop = (code, text) =>
                {
                    // The first stop code wins. Later causes, such as the kill itself raising an
                    // error, cannot replace it or emit a second host event.
                    if (stopCode != null) return;
                    stopCode = code;
                    emit(new AgentEvent { Kind = AgentEventKind.Error, Code = code, Text = text, FromHost = true });
                    try { run.Proc.KillTree(); } catch { }
                };

                // The loop ends on a stop code, end of stream, a cancelled or closed read, or a
                // break after a policy refusal.
                while (stopCode == null)
                {
                    string line;
                    // The blocking wait keeps the read on this pool thread. Cancelling the token
                    // is what frees a read that is waiting on a silent provider.
                    try { line = run.Proc.ReadLineAsync(run.Cts.Token).GetAwaiter().GetResult(); }
                    catch (OperationCanceledException) { break; }
                    catch (System.IO.IOException) { break; }
                    catch (ObjectDisposedException) { break; }
                    // A null line means the provider closed its output.
                    if (line == null) break;
                    // Each line adds its length plus one for the removed line break. For example,
                    // with a limit of 100, lines of 49 and 50 give 50 + 51 = 101, and the second
                    // line stops the run before it is parsed.
                    outBytes += line.Length + 1;
                    if (outBytes > e.MaxOutputBytes)
                    {
                        requestStop("OUTPUT_LIMIT", "the provider wrote more than " + e.MaxOutputBytes + " bytes");
                        break;
                    }
                    // One line can yield several events. The inner loop re-checks stopCode so no
                    // event after a stop is forwarded.
                    var events = parser.Feed(line);
                    // A stream the classifier does not recognise is FAIL_CLOSED
                    // (M1): the unrecognised event is NEVER forwarded.
                    if (parser is IIsolationStreamGuard guard && guard.FatalCode != null)
                    {
                        streamFailed = true;
                        requestStop(guard.FatalCode, guard.FatalText);
                        break;
                    }
                    foreach (var ev in events)
                    {
                        if (stopCode != null) break;
                        // A tool call outside the envelope's allowed list is emitted first, so the
                        // record shows what was attempted, and the run is then failed.
                        if (ev.Kind == AgentEventKind.ToolCall && !e.AllowedTools.Contains(ev.ToolName))
                        {
                            streamFailed = true;
                            emit(ev);
                            requestStop("POLICY_VIOLATION", "tool not allowed by the task: " + ev.ToolName);
                            break;
                        }
                        // A session id reported by the stream replaces the one generated at
                        // launch, and that reported id is the one a parked record keeps.
                        if (ev.Kind == AgentEventKind.Started && ev.SessionId != null) o.SessionId = ev.SessionId;
                        // A later question overwrites an earlier one. Only the last question asked
                        // can become the waiting question.
                        if (ev.Kind == AgentEventKind.Question) { o.Question = ev.Text; o.QuestionVia = ev.Via; }
                        if (ev.Kind == AgentEventKind.Result)
                        {
                            sawResult = true; resultOk = ev.Ok;
                            o.Summary = ev.Text; o.Turns = ev.Turns; o.CostUsd = ev.CostUsd;
                            if (ev.Usage != null) o.Usage = ev.Usage;
                            // The worker reads the markers of the returned
                            // summary itself.
                            var last = parser.LastMessage;
                            // Each marker list is read from the parser's last message and capped
                            // at a fixed count per marker.
                            o.Done = AgentMarkers.All(last, "GALSATRA_DONE:", 20);
                            o.Files = AgentMarkers.All(last, "GALSATRA_FILES:", 50);
                            o.Tests = AgentMarkers.All(last, "GALSATRA_TESTS:", 20);
                            o.OpenQuestions = AgentMarkers.All(last, "GALSATRA_OPEN:", 10);
                            if (ev.SessionId != null) o.SessionId = ev.SessionId;
                            // When the final message carries the result marker, the task has
                            // delivered its result, so a question seen earlier does not park it.
                            wasWaiting = AgentMarkers.Find(parser.LastMessage, "GALSATRA_RESULT:") != null;
                        }
                        emit(ev);
                        // The cost check runs after the event is emitted, so the event that
                        // crossed the budget is still recorded.
                        if (e.MaxCostUsd.HasValue && ev.CostUsd.HasValue && ev.CostUsd.Value > e.MaxCostUsd.Value)
                        {
                            requestStop("BUDGET_EXCEEDED", "the provider declared " + ev.CostUsd.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " USD, the task allows " + e.MaxCostUsd.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " USD");
                            break;
                        }
                        // Codex exposes no turn or cost limit, so the host counts
                        // what it CAN count (tool executions): the limit is reached
                        // AFTER Max_turns tools have run, so Max_turns=2 lets a
                        // second tool execute and refuses the third.
                        if (adapter.HostCountsTurns && parser is CodexJsonParser cx && cx.ToolCalls > e.MaxTurns)
                        {
                            requestStop("MAX_TURNS", "more than " + e.MaxTurns + " tool calls (Codex has no turn limit: GalsaTra counts them)");
                            break;
                        }
                    }
                }

                // A memory-limit kill can land while nothing is being read; give
                // the watcher a moment so the REFUSAL names the right cause.
                if (stopCode == null && job != null && !resultOk)
                    for (var i = 0; i < 10 && run.LimitCode == null; i++) Thread.Sleep(30);
                // The memory limit gets its own message and every other limit code is reported as
                // the process limit. The wait just above lasts at most 10 × 30 ms = 300 ms.
                if (stopCode == null && run.LimitCode != null)
                    requestStop(run.LimitCode, run.LimitCode == "RESOURCE_MEMORY_LIMIT"
                        ? "the task went over its memory limit (" + e.MaxRamMb + " MB)"
                        : "the task went over its process limit (" + _o.MaxProcesses + ")");
                // A cancelled token with no stop code means either a cancellation or the wall
                // timer. Run.Cancelled or the caller's token tells the two apart, and otherwise it
                // is a timeout.
                if (stopCode == null && run.Cts.IsCancellationRequested)
                {
                    // Cancel sets Run.Cancelled before it cancels the token, so a host
                    // cancellation is never mistaken for a timeout.
                    if (run.Cancelled || outer.IsCancellationRequested)
                        requestStop("CANCELLED", "the task was cancelled on this computer");
                    else
                    {
                        timedOut = true;
                        requestStop("TIMEOUT", "the task ran longer than " + (int)wall.TotalSeconds + " s");
                    }
                }
                // This catches a cancellation whose flag was set but whose token cancellation did
                // not end the loop, for example when the stream ended on its own.
                if (stopCode == null && run.Cancelled) requestStop("CANCELLED", "the task was cancelled on this computer");

                try
                {
                    // The provider gets 10 seconds to exit. After that its tree is killed, so this
                    // call never waits on a process that will not leave.
                    using (var t = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                        run.Proc.WaitForExitAsync(t.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException) { run.Proc.KillTree(); }
                // The exit code is recorded only when the exit was observed.
                if (run.Proc.HasExited) o.ExitCode = run.Proc.ExitCode;
            }
            finally
            {
                // The task leaves _live before its resources are released, so from here on Cancel
                // and IsTaskProcess no longer see it.
                _live.TryRemove(e.TaskId, out _);
                try { _o.Governor?.Release(e.TaskId); } catch { }
                // The tree is killed again unconditionally, which covers the early returns and
                // exceptions that skipped the stop logic.
                try { run.Proc?.KillTree(); } catch { }
                if (job != null)
                {
                    // Peak memory is read before Dispose, while the job can still report it.
                    try { o.PeakMemoryMb = job.PeakMemoryMb; } catch { }
                    try { job.Dispose(); } catch { }
                }
                try { run.Proc?.Dispose(); } catch { }
                run.Cts.Dispose();
                // M5: close the worker's isolation and check what the whole
                // call left, before the outcome is returned.
                FinishIsolation(iso, o);
            }

            // The parser's Ignored count is copied into the outcome's IgnoredLines, so the record
            // shows how much of the output was not used.
            o.IgnoredLines = parser.Ignored;
            // The reason tells a run that finished without usage apart from one that never reached
            // a result event.
            if (o.Usage == null)
                o.UsageUnknownReason = sawResult ? "the provider reported no token usage" : "the run ended before the provider's result";

            // The checks go in order of precedence: cancellation, then timeout, then any stop or
            // stream failure. A limit kill also cancels the token but does not set Run.Cancelled,
            // so it falls through to Failed with the limit's code.
            if (stopCode == "CANCELLED" || run.Cancelled && run.LimitCode == null)
            {
                o.Status = AgentRunStatus.Cancelled;
                o.ErrorCode = "CANCELLED";
            }
            else if (timedOut)
            {
                o.Status = AgentRunStatus.TimedOut;
                o.ErrorCode = "TIMEOUT";
            }
            else if (streamFailed || stopCode != null)
            {
                o.Status = AgentRunStatus.Failed;
                o.ErrorCode = stopCode;
            }
            else if (sawResult && resultOk && o.Question != null && !wasWaiting)
                o.Status = AgentRunStatus.WaitingHuman;          // plain-text question
            else if (sawResult && resultOk)
                o.Status = AgentRunStatus.Completed;
            else
            {
                // With no stop code, the last error event from the stream names the failure.
                // Without one, the code depends on whether a result was seen.
                o.Status = AgentRunStatus.Failed;
                var lastErr = o.Events.LastOrDefault(x => x.Kind == AgentEventKind.Error);
                o.ErrorCode = lastErr != null ? lastErr.Code : (sawResult ? "RESULT_ERROR" : "NO_RESULT");
            }

            // A task whose isolation is declared NOT resumable never waits: its
            // session could not be resumed, so it fails and its working
            // directory is discarded (M4).
            if (o.Status == AgentRunStatus.WaitingHuman && !iso.Session.Resumable)
            {
                o.Status = AgentRunStatus.Failed;
                o.ErrorCode = "ISOLATED_RESUME_NOT_SUPPORTED";
            }

            // Parking keeps the workspace and the launch binary, so ResumeCore can start the same
            // session in the same directory.
            if (o.Status == AgentRunStatus.WaitingHuman && !string.IsNullOrEmpty(o.SessionId))
            {
                _parked[e.TaskId] = new Parked { Envelope = e, Binary = c.Binary, Workspace = c.Workspace, SessionId = o.SessionId };
                o.WorkspaceDeleted = false;
            }
            else
            {
                // A question from a run without a session id cannot be resumed, so it is failed
                // and the workspace is deleted.
                if (o.Status == AgentRunStatus.WaitingHuman) { o.Status = AgentRunStatus.Failed; o.ErrorCode = "NO_SESSION_ID"; }
                o.WorkspaceDeleted = _o.Fs.DeleteTree(c.Workspace);
            }
            return o;
        }

        /// <summary>
        /// State shared between Execute's thread and the threads that call Cancel, Interrupt or the
        /// job's limit handler.
        /// </summary>
        private sealed class Run
        {
            /// <summary>
            /// Linked to the caller's token and owned by Execute, which disposes it in its finally
            /// block.
            /// </summary>
            public CancellationTokenSource Cts;
            public IAgentProcess Proc;
            /// <summary>
            /// Volatile so that a flag set by Cancel on another thread is seen by Execute when it
            /// picks the final status.
            /// </summary>
            public volatile bool Cancelled;
            public ITaskJob Job;
            /// <summary>
            /// Set by the job's limit handler. Execute reads it after the loop to name the cause of
            /// a limit kill.
            /// </summary>
            public volatile string LimitCode;
        }

        /// <summary>
        /// Holds what a resume needs and nothing that must be released except the workspace.
        /// </summary>
        private sealed class Parked
        {
            public AgentTaskEnvelope Envelope;
            public ProviderBinary Binary;
            public string Workspace;
            public string SessionId;
        }

        /// <summary>Used when the host is asked without a policy source, so a
        /// worker that has none can never launch anything.</summary>
        private sealed class PausedPolicy : IAgentCapacityPolicy
        {
            /// <summary>
            /// Stateless, so one shared instance serves every host.
            /// </summary>
            public static readonly PausedPolicy Instance = new PausedPolicy();
            public bool Paused => true;
            public bool ProjectEnabled(string projectId) => false;
            public bool ProviderEnabled(string provider) => false;
            /// <summary>
            /// Zero means that even without the Paused flag, the concurrency check alone would
            /// refuse every task.
            /// </summary>
            public int MaxConcurrentTasks => 0;
            public bool AllowsTime(DateTime localNow) => false;
        }
    }
}
