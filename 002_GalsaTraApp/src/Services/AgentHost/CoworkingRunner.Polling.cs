/*
 * Polls every site on each Tick: it announces capacity on a throttle, mirrors the results the site
 * holds for review, then fetches leases and either lists a lease as waiting for the owner (Await)
 * or runs it on the thread pool (Handle). VerifiedLease checks every lease before anything else
 * uses it. Start and Decline settle a waiting task, and Start passes the same lease to Handle
 * marked as started. Handle signs an acceptance, opens the task channel with the issued identity
 * and calls Run, which drives the host through the first prompt, questions, answers and
 * instructions under a periodic heartbeat and reports the result. All shared state sits in
 * concurrent dictionaries keyed by task id, which the pollers and the owner-facing methods touch
 * from different threads.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GalsaTra.App.Services.DeviceIdentity;

namespace GalsaTra.App.Services.AgentHost;

/// <summary>
/// Runs the coworking tasks the sites send to this computer. It announces
/// this computer's capacity and lists the tasks waiting for the owner to
/// start or decline them. It verifies and accepts their leases and runs the
/// agent with the task's temporary identity. It relays the agent's questions,
/// the answers and the instructions, and reports the result, which the site
/// may hold for the owner's review.
/// </summary>
public sealed class CoworkingRunner : ICoworkingStartBox, ICoworkingReleaseBox, ICoworkingRunningBox
{
    public const bool AutoStartEnabled = false;

    /// <summary>The runner of this app, set by whoever starts it; the Coworking tab reads its running tasks.</summary>
    public static CoworkingRunner? Shared { get; set; }

    /// <summary>The runner's dependencies and settings.</summary>
    private readonly CoworkingRunnerOptions _o;

    /// <summary>The work started per task.</summary>
    private readonly ConcurrentDictionary<string, Task> _jobs = new(StringComparer.Ordinal);

    /// <summary>The result this computer obtained from the provider, also on a failed run.</summary>
    public readonly ConcurrentDictionary<string, AgentRunOutcome> LastOutcome = new(StringComparer.Ordinal);

    /// <summary>The channel secret of every task running here; it is removed when the task ends.</summary>
    private readonly ConcurrentDictionary<string, string> _secrets = new(StringComparer.Ordinal);

    /// <summary>When this computer last announced its capacity to each site.</summary>
    private readonly ConcurrentDictionary<string, DateTime> _announced = new(StringComparer.Ordinal);

    /// <summary>
    /// Verified leases waiting for the owner's Start or Decline, by task id. Await adds to it, Tick
    /// prunes it against each site's open leases, and Start, Decline and failed site calls remove
    /// from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, AwaitingStartInfo> _waiting = new(StringComparer.Ordinal);
    /// <summary>
    /// Results held for the owner's review, by task id. HeldForReview fills it from this computer's
    /// own reports, SyncHeld mirrors the site's roster into it, and Release removes from it.
    /// </summary>
    private readonly ConcurrentDictionary<string, AwaitingReleaseInfo> _release = new(StringComparer.Ordinal);
    /// <summary>
    /// The _releaseSeq stamp a held result got when HeldForReview added it here. SyncHeld compares
    /// it with its own token so that a result added during a roster fetch is not dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _releaseAddedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// A single increasing counter. SyncHeld draws tokens from it and HeldForReview draws stamps
    /// from it, so the values order the two kinds of event against each other.
    /// </summary>
    private long _releaseSeq;
    /// <summary>
    /// When SyncHeld last fetched the held roster for each site. It is written only after a fetch
    /// succeeds.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _heldSynced = new(StringComparer.Ordinal);

    /// <summary>The dispatch revisions already seen per task.</summary>
    public readonly AgentLeaseRevisions Revisions = new();

    /// <summary>The answer of every task this computer runs, by task, while running and after finishing.</summary>
    public readonly ConcurrentDictionary<string, string> Decisions = new(StringComparer.Ordinal);

    /// <summary>A task currently running on this computer.</summary>
    public sealed class RunningCoworkingInfo
    {
        /// <summary>
        /// Handle fills these from the verified lease and envelope: Title comes from the envelope's
        /// task title and RequestedBy from its requester label.
        /// </summary>
        public string TaskId = "";
        public string Site = "";
        public string LeaseId = "";
        public string? Title;
        public string RequestedBy = "";
        /// <summary>The owner stopped it through <see cref="CoworkingRunner.CancelLocal"/>: whatever answer it gives afterwards must not be recorded as a result.</summary>
        public volatile bool CancelledLocally;
    }

    /// <summary>
    /// A null options object fails at construction, so every later use of _o can assume it is set.
    /// </summary>
    public CoworkingRunner(CoworkingRunnerOptions o) =>
        _o = o ?? throw new ArgumentNullException(nameof(o));

    /// <summary>
    /// Gives the environment variables for the task's child process, built from the channel secret.
    /// The result is null whenever no secret is stored, which is before Handle opens the channel
    /// and after Run ends. A null id is looked up as the empty string.
    /// </summary>
    public IDictionary<string, string>? TaskEnvFor(string taskId) =>
        _secrets.TryGetValue(taskId ?? "", out var secret) ? TaskChannels.ChildEnv(secret) : null;

    /// <summary>The tasks this computer is running now.</summary>
    public IReadOnlyList<RunningCoworkingInfo> Running =>
        [.. _running.Values];
    /// <summary>
    /// Tasks between Handle's acceptance and the end of Handle. The finally block in Handle always
    /// removes the entry, so a task shows here only while its Handle call is live.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunningCoworkingInfo> _running = new(StringComparer.Ordinal);

    /// <summary>A result this computer reported although its owner could not verify it, now waiting for a decision (empty = nobody is waiting).</summary>
    public IReadOnlyList<AwaitingReleaseInfo> AwaitingRelease =>
        [.. _release.Values.OrderBy(static x => x.TaskId, StringComparer.Ordinal)];

    /// <summary>The owner's decision over a result held for review: release it or reject it. Returns an error message, or null.</summary>
    public string? Release(string taskId, bool release)
    {
        // The id must still be in _release; a null id is looked up as the empty string and so is
        // never found.
        if (!_release.TryGetValue(taskId ?? "", out var held)) return "This result is no longer waiting for your review.";
        try
        {
            // The site decides first. The local entry goes only when this call succeeds or the
            // site reports that the task changed state.
            _o.Client.ReleaseDecision(held.Site, taskId!, release);
        }
        catch (CoworkingException ex)
        {
            // A transition error means the site no longer holds the result, so keeping the local
            // entry would show a decision that can no longer be made.
            if (ex.Code == "ERR_DX_TRANSITION")
            {
                // The task closed in the meantime: nothing is left waiting.
                _release.TryRemove(taskId!, out _);
                return "This result is no longer waiting for your review (the task was closed).";
            }
            // Any other site error leaves the result held locally, so the owner can try the same
            // decision again.
            return "GalsaTra could not " + (release ? "release" : "reject") + " the result: " + ex.Message;
        }
        catch (Exception ex)
        {
            // An exception that is not a site error is reported by its type name only, and the
            // entry stays.
            return "GalsaTra could not " + (release ? "release" : "reject") + " the result: " + ex.GetType().Name;
        }
        _release.TryRemove(taskId!, out _);
        return null;
    }

    /// <summary>Mirrors the results the site holds for review, at most once per announcement period per site.</summary>
    private void SyncHeld(string site)
    {
        // Throttle: one roster fetch per site per AnnounceEvery window. For example, with a 60 s
        // window, ticks at 0 s, 20 s and 70 s fetch at 0 s and 70 s only.
        if (_heldSynced.TryGetValue(site, out var at) && _o.UtcNow() - at < _o.AnnounceEvery) return;
        // The token is taken before the fetch. Any result HeldForReview stamps while the fetch is
        // under way gets a larger number, and the pruning below uses that to tell the two apart.
        var token = Interlocked.Increment(ref _releaseSeq);
        List<AwaitingReleaseInfo> held;
        // A failed fetch returns before the timestamp is written, so the next Tick tries again
        // instead of waiting out the window. A null roster counts as empty.
        try { held = _o.Client.Held(site) ?? new(); }
        catch (Exception ex) { _o.Log($"held: {ex.GetType().Name}"); return; }
        // Worked case: the token is 7, HeldForReview adds task X with stamp 8 during the fetch,
        // and the roster lacks X. Because 8 > 7, X survives; a local entry with stamp 7 or less,
        // or with no stamp (one mirrored from an earlier roster), is removed.
        _heldSynced[site] = _o.UtcNow();
        // A result the site no longer holds goes, unless it was added here
        // after this roster was asked for.
        foreach (var r in _release.Values.Where(r => r.Site == site && !held.Any(h => h.TaskId == r.TaskId)).ToList())
            if (!_releaseAddedAt.TryGetValue(r.TaskId, out var t) || t <= token)
                _release.TryRemove(r.TaskId, out _);
        // Entries already present are not overwritten, so a local entry with this computer's
        // summary and files keeps its detail over the site's copy.
        foreach (var h in held) if (!_release.ContainsKey(h.TaskId)) _release[h.TaskId] = h;
    }

    /// <summary>Shows a result as held for review, if the site is really keeping it waiting.</summary>
    private void HeldForReview(string site, string tid, RunningCoworkingInfo info, AgentRunOutcome o, CoworkingClient.ResultReply? rep)
    {
        // Only the site's WAITING_RELEASE reply makes a result reviewable here; any other state,
        // or no reply, adds nothing.
        if (rep is null || rep.State != "WAITING_RELEASE") return;
        // The summary, done items and files come from this computer's outcome, while the triggers
        // come from the site's reply; null lists become empty ones.
        _release[tid] = new AwaitingReleaseInfo
        {
            TaskId = tid,
            Site = site,
            Title = info.Title,
            RequestedBy = info.RequestedBy,
            Summary = o.Summary ?? "",
            Triggers = [.. rep.Triggers],
            Done = [.. (o.Done ?? new())],
            Files = [.. (o.Files ?? new())],
        };
        // The stamp is drawn from the same counter as SyncHeld's tokens, so a roster fetched
        // before this point cannot remove this entry.
        _releaseAddedAt[tid] = Interlocked.Increment(ref _releaseSeq);
        _o.Log("result held for the owner's review: " + string.Join(",", rep.Triggers));
    }

    /// <summary>What the task asked to read (as recorded by the task itself) could not be fetched from the audit site.</summary>
    public const string PromptForbidden = "You cannot read the exact instruction of this task: it needs the capability task.audit.prompt.read (owners and maintainers), or to be part of the task (who ordered it, the responsible person, or the person whose computer runs it).";

    /// <summary>Reads the exact instruction of a task waiting to be started from the site's audit record. Returns an error message, or null.</summary>
    public string? ExactInstruction(string taskId, out string? prompt)
    {
        // The out value is set to null first, so every error path leaves it null.
        prompt = null;
        if (!_waiting.TryGetValue(taskId ?? "", out var w)) return "This task is no longer waiting for you.";
        // Without a prompt record id in the verified lease there is nothing to ask the audit site
        // for.
        if (string.IsNullOrEmpty(w.PromptRecordId)) return "This task has no recorded instruction.";
        try
        {
            var record = _o.Client.AuditPrompt(w.Site, w.TaskId, w.PromptRecordId!);
            // The prompt is read from the record's rendered_prompt field; a missing record or
            // field yields null and an error message instead of an empty prompt.
            prompt = record is null ? null : (string?)record["rendered_prompt"];
            return prompt is null ? "GalsaTra did not return the instruction." : null;
        }
        catch (CoworkingException ex)
        {
            // Only site errors are turned into messages, and a 403 gets the fixed capability
            // explanation. Other exceptions leave this method.
            return ex.Status == 403
                ? PromptForbidden
                : "GalsaTra could not read the instruction: " + ex.Message;
        }
    }

    /// <summary>Tasks waiting for the owner of this computer to start or decline them.</summary>
    public IReadOnlyList<AwaitingStartInfo> Waiting =>
        [.. _waiting.Values.OrderBy(static w => w.DeadlineUtc ?? "", StringComparer.Ordinal)];

    /// <summary>Raised when a task starts waiting for its owner to start it.</summary>
    public event Action<AwaitingStartInfo>? StartRequested;

    /// <summary>A lease the owner has not started yet.</summary>
    private static bool NeedsOwnerStart(CoworkingLease l) => !l.OwnerStarted;

    /// <summary>
    /// For each site, in order: announce, sync held results, fetch leases, prune the waiting list,
    /// then dispatch. A failure in one step for one site is logged, and the other sites still run.
    /// </summary>
    public void Tick()
    {
        // The site list is copied once per tick; a null list means no sites.
        foreach (var site in (_o.Sites() ?? Array.Empty<string>()).ToList())
        {
            try { Announce(site); }
            catch (Exception ex) { _o.Log($"announce: {ex.GetType().Name}"); }

            SyncHeld(site);

            List<CoworkingLease> leases;
            // When leases cannot be fetched, the site is skipped entirely, so nothing is pruned
            // from its waiting list on a failed read.
            try { leases = _o.Client.Leases(site); }
            catch (Exception ex) { _o.Log($"leases: {ex.GetType().Name}"); continue; }

            // A waiting task whose lease is no longer open, or no longer
            // waits for its owner, leaves the list.
            foreach (var gone in _waiting.Values.Where(w => w.Site == site
                && !leases.Any(x => x.TaskId == w.TaskId && NeedsOwnerStart(x))).ToList())
                _waiting.TryRemove(gone.TaskId, out _);

            foreach (var l in leases)
            {
                if (NeedsOwnerStart(l))
                {
                    // A lease that still needs the owner is listed once. It is skipped if it is
                    // already waiting or if Start has already launched a job for the task.
                    if (!_waiting.ContainsKey(l.TaskId) && !_jobs.ContainsKey(l.TaskId)) Await(site, l);
                    continue;
                }
                // A task id stays in _jobs after its job finishes, and nothing here removes it, so
                // a started lease is handed to Handle at most once per task through this runner.
                if (_jobs.ContainsKey(l.TaskId)) continue;

                var s = site; var lease = l;
                // Handle runs on the thread pool, so a long agent run never blocks the polling of
                // the other sites.
                _jobs[l.TaskId] = Task.Run(() => Handle(s, lease));
            }
        }
    }

    /// <summary>Completes when the work started so far has finished.</summary>
    public Task WhenIdle() => Task.WhenAll(_jobs.Values.ToArray());

    /// <summary>Announces this computer's room now (and in the <see cref="CoworkingRunnerOptions.AnnounceEvery"/> window), unless this computer does not take tasks from that site.</summary>
    private void Announce(string site)
    {
        // Same throttle as SyncHeld. A Capacity call that throws leaves the timestamp unwritten,
        // so Tick's catch logs the error and the next tick announces again.
        if (_announced.TryGetValue(site, out var at) && _o.UtcNow() - at < _o.AnnounceEvery) return;
        // A site this computer does not take tasks from is still stamped, so Participates is asked
        // only once per window and nothing is announced to it.
        if (!_o.Participates(site))
        {
            _announced[site] = _o.UtcNow();
            return;
        }
        _o.Client.Capacity(site, _o.Policy, _o.Providers(), _o.Os);
        _announced[site] = _o.UtcNow();
    }

    /// <summary>
    /// Forgets every announcement time, so the next Tick announces to every site at once.
    /// Held-result syncing keeps its own throttle.
    /// </summary>
    public void Nudge() => _announced.Clear();

    /// <summary>Stops the task that is running on this computer. Returns whether there was one.</summary>
    public bool CancelLocal(string taskId) => InterruptLocal(taskId) is not null;

    /// <summary>Interrupts the task running here, now: cuts its channel, reports the cancellation to the site, interrupts the host's run and waits briefly for the report. Returns the interruption's report, or null if this computer is not running that task.</summary>
    public TaskInterruptReport? InterruptLocal(string taskId)
    {
        // Returns null unless the task is between acceptance and the end of Handle on this
        // computer.
        if (!_running.TryGetValue(taskId ?? "", out var info)) return null;
        // The flag is set first. Run's loops and its final report check it, so whatever the agent
        // returns from now on is not sent as a result.
        info.CancelledLocally = true;
        TaskChannels.Close(taskId!);
        // The cancellation report runs alongside the host interrupt, so a slow site does not delay
        // stopping the processes. Its errors are logged inside the task.
        var report = Task.Run(() =>
        {
            try { _o.Client.CancelAsOwner(info.Site, taskId!); }
            catch (Exception ex) { _o.Log($"cancel: {ex.GetType().Name}"); }
        });
        // The host's report lists any processes still alive and the elapsed time; an unclean
        // result is logged but still returned.
        var result = _o.Host.Interrupt(taskId!);
        if (!result.Clean) _o.Log($"interrupt: {result.ProcessesLeft.Count} process(es) still alive after {result.ElapsedMs} ms");
        // A bounded wait for the cancellation report.
        try { report.Wait(TimeSpan.FromSeconds(5)); } catch { }
        return result;
    }

    /// <summary>The lease that tells this computer it may work, verified against the site's pinned lease key, this computer's identity and the dispatch revisions seen so far. A lease that does not verify is refused and null is returned.</summary>
    private AgentLeaseResult? VerifiedLease(string site, CoworkingLease l)
    {
        // The site's lease key goes through the pin first. When the pin rejects it, key is null,
        // verification is skipped and the lease is refused with the pin's reason.
        var key = _o.Pin.Accept(_o.Client.LeaseKey(site), out var reason);
        AgentLeaseResult? result = null;
        // Verification binds the lease to this installation, this user, the current time, the
        // context pack and the dispatch revisions already seen for the task.
        if (key is not null)
            result = new AgentLeaseVerifier(key).Verify(l.LeaseJson, l.EnvelopeJson,
                _o.InstallationId(), _o.UserRef(), _o.UtcNow(), l.ContextPackJson, Revisions.Seen(l.TaskId));
        if (result is { Ok: true })
        {
            // The revision is recorded only after a successful check, so a failed lease never
            // moves the seen revisions forward.
            Revisions.Note(l.TaskId, result.Lease.DispatchRevision);
            return result;
        }
        // A payload mismatch is refused under its own code; anything else is
        // an invalid lease.
        Refuse(site, l.TaskId, LeaseIdOf(l.LeaseJson),
            result is { Code: "ERR_DISPATCH_PAYLOAD_MISMATCH" } ? "ERR_DISPATCH_PAYLOAD_MISMATCH" : "LEASE_INVALID");
        // The logged reason is the pin's when the key failed, and otherwise the verifier's.
        _o.Log($"lease refused: {reason ?? result?.Reason}");
        return null;
    }

    /// <summary>The fingerprint of a prompt as the site records it.</summary>
    public static string PromptSha256(string prompt) => AgentLeaseVerifier.EnvelopeHash(prompt);

    /// <summary>A provider's session identifier never leaves this computer: the site keeps a reference to it, a short hash only.</summary>
    public static string ProviderSessionRef(string sessionId) =>
        "ps:" + AgentLeaseVerifier.Sha256Hex("dx-session|" + sessionId)[..16];

    /// <summary>A payload signed with this computer's device certificate, enrolling the device for the site when it has no certificate yet. Null when the device does not sign or no certificate can be had.</summary>
    private JsonObject? Signed(string site, JsonObject payload)
    {
        // A runner without a signer signs nothing, and Handle then refuses every lease with
        // POLICY_DENIED.
        if (_o.Sign is null) return null;
        string? devcert = null;
        try { devcert = _o.DevcertId(); }
        catch (Exception) { devcert = null; }
        // Enrollment is tried only when no certificate id is found. The id is read again
        // afterwards, and only if EnsureDevice reports success.
        if (devcert is null)
        {
            try { if (_o.EnsureDevice(site)) devcert = _o.DevcertId(); }
            catch (Exception) { devcert = null; }
        }
        // A null or empty certificate id, or any exception on the way, ends in null rather than an
        // unsigned payload.
        if (string.IsNullOrEmpty(devcert)) return null;
        // The signature covers exactly these UTF-8 bytes of the compact JSON, and the same bytes
        // are base64url-encoded into payload, so the signed and the sent forms are identical.
        var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
        string? sig;
        try { sig = _o.Sign(bytes); }
        catch (Exception) { sig = null; }
        if (string.IsNullOrEmpty(sig)) return null;
        return new JsonObject
        {
            ["payload"] = DeviceKey.B64u(bytes),
            ["sig"] = sig,
            ["devcert_id"] = devcert,
        };
    }

    /// <summary>
    /// Converts to UTC and formats to whole seconds with a Z suffix and the invariant culture, so
    /// the stamp does not follow the machine's locale.
    /// </summary>
    private string Now() => _o.UtcNow().ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>The signed report of a prompt this computer really sent: what ran, against which session of which provider, with which prompt.</summary>
    private JsonObject? Submission(string site, AgentLease lease, string kind, string promptSha, string provider, string model, string? sessionId)
    {
        // The session field is the short reference from ProviderSessionRef, or JSON null when no
        // session id is known. The raw provider session id is never placed in the payload.
        var payload = new JsonObject
        {
            ["schema"] = "aps.v1",
            ["task_id"] = lease.TaskId,
            ["lease_id"] = lease.LeaseId,
            ["attempt_id"] = lease.AttemptId,
            ["kind"] = kind,
            ["provider"] = provider,
            ["model"] = model,
            ["provider_session_id"] = string.IsNullOrEmpty(sessionId) ? null : ProviderSessionRef(sessionId!),
            ["rendered_prompt_hash"] = promptSha,
            ["submitted_at"] = Now(),
            ["execution_installation_id"] = lease.TargetInstallationHash,
            ["agent_host_version"] = "13.2.50.10/ah.v3",
        };
        // Null when signing is unavailable, which Run's delivery loop treats as an unrecorded
        // delivery.
        return Signed(site, payload);
    }

    /// <summary>The acceptance of a task, signed: the hashes this computer actually received with the lease, the lease's identifiers and a resource report.</summary>
    private JsonObject? Acceptance(string site, AgentLeaseResult v)
    {
        var lease = v.Lease;
        var env = v.Envelope;
        // The resource report repeats the envelope's RAM and CPU limits as expectations.
        var report = new JsonObject
        {
            ["expected_ram_mb"] = env.MaxRamMb,
            ["expected_cpu_percent"] = env.MaxCpuPercent,
        };
        // The machine state is a reading passed on when available, never a
        // decline in itself.
        if (_o.MachineState is not null)
            try
            {
                // A null, empty or throwing machine-state reading leaves the field out, and the
                // acceptance goes ahead.
                var machine = _o.MachineState();
                if (!string.IsNullOrEmpty(machine)) report["machine_state"] = machine;
            }
            catch (Exception) { }
        var received = new JsonObject();
        // Only these four received hashes are copied from the verification result into the signed
        // acceptance.
        foreach (var name in new[] { "task_envelope_hash", "rendered_prompt_hash", "context_pack_hash", "permission_scope_hash" })
            received[name] = v.Received[name];
        var payload = new JsonObject
        {
            ["schema"] = "dsa.v2",
            ["lease_id"] = lease.LeaseId,
            ["task_id"] = lease.TaskId,
            ["dispatch_id"] = lease.DispatchId,
            ["dispatch_revision"] = lease.DispatchRevision,
            ["attempt_id"] = lease.AttemptId,
            ["received"] = received,
            ["execution_installation_id"] = lease.TargetInstallationHash,
            ["agent_host_version"] = "13.2.50.10/ah.v3",
            ["accepted_at"] = Now(),
            ["resource_report"] = report,
        };
        // A sensitive task carries the special-category confirmation its
        // owner gave on this computer, if any.
        var special = SensitiveStartGate.TakeAck(this, lease.TaskId, lease.PromptSha256);
        // The field appears only when the gate returns a confirmation for this task and prompt.
        if (special is not null) payload["special_category_ack"] = special;
        return Signed(site, payload);
    }

    /// <summary>Verifies a lease the owner has not started and lists it as waiting until they decide; nothing runs before that.</summary>
    private void Await(string site, CoworkingLease l)
    {
        try
        {
            // A lease that fails verification is refused inside VerifiedLease and never listed.
            var result = VerifiedLease(site, l);
            if (result is null) return;
            var lease = result.Lease;
            var leaseId = lease.LeaseId;

            // The task's project is learned for this site, when the envelope
            // names one.
            try
            {
                var parsed = AgentTaskEnvelope.Parse(l.EnvelopeJson, _o.UtcNow());
                // Project learning is best effort: a parse error or an envelope without a project
                // skips it without affecting the listing.
                if (!string.IsNullOrEmpty(parsed.ProjectId)) _o.LearnProject(parsed.ProjectId, site);
            }
            catch (Exception) { }

            // A non-null precheck result is a refusal code sent to the site, and the task never
            // reaches the waiting list.
            var held = _o.Host.Precheck(l.EnvelopeJson, out var refuseMessage);
            if (held is not null)
            {
                Refuse(site, l.TaskId, leaseId, held);
                return;
            }

            var title = l.Title;
            // The title falls back to the envelope's title and then to the task id, so the list
            // never shows an empty title.
            if (string.IsNullOrEmpty(title))
                try { title = AgentTaskEnvelope.Parse(l.EnvelopeJson, _o.UtcNow()).TaskTitle; }
                catch (Exception) { }
            var waiting = new AwaitingStartInfo
            {
                TaskId = l.TaskId,
                Site = site,
                LeaseId = leaseId,
                Title = string.IsNullOrEmpty(title) ? l.TaskId : title!,
                RequestedBy = l.RequestedBy ?? "",
                RequestedVia = l.RequestedVia ?? "",
                Mode = l.Mode ?? "",
                Provider = l.Provider ?? "",
                QuotaOwner = l.QuotaOwner ?? "",
                DeadlineUtc = l.StartDeadlineUtc,
                Lease = l,                      // everything about the task stays available
                Accountable = l.Accountable,
                AssigningAgent = l.AssigningAgent,
                AssigningAgentRuntime = l.AssigningAgentRuntime,
                SendingComputer = l.SendingComputer,
                OriginType = l.OriginType,
                PromptRecordId = lease.PromptRecordId,
            };
            // TryAdd makes the StartRequested event fire once per listing, even if two ticks race
            // on the same lease.
            if (_waiting.TryAdd(l.TaskId, waiting))
            {
                // Exceptions from subscribers are swallowed, so a faulty handler cannot stop the
                // listing or the tick.
                try { StartRequested?.Invoke(waiting); }
                catch (Exception) { }
            }
        }
        catch (Exception ex) { _o.Log($"await: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
    }

    /// <summary>Starts a task that was waiting for its owner to do so; the site decides whether the task is still there to be started.</summary>
    public string? Start(string taskId)
    {
        // Works only on a listed task; the site then decides whether it can still start.
        if (!_waiting.TryGetValue(taskId ?? "", out var w)) return "This task is no longer waiting for you.";
        try
        {
            _o.Client.OwnerDecision(w.Site, w.TaskId, w.LeaseId, true);
        }
        catch (CoworkingException ex)
        {
            // Already started elsewhere or no longer there: either way it has
            // nothing left waiting for this computer.
            if (ex.Code == "ERR_DX_TRANSITION" || ex.Code == "ERR_DX_NOT_FOUND")
                _waiting.TryRemove(w.TaskId, out _);
            // Other site errors keep the listing, so the owner can retry.
            return "GalsaTra could not start it: " + ex.Message;
        }
        // The listing is removed only after the site accepted the start.
        _waiting.TryRemove(w.TaskId, out _);
        // The lease that opened it, marked as started by its owner.
        var l = w.Lease;
        // The stored lease is flagged as owner-started. Without this flag, Handle's first check
        // would stop it as not started.
        l.OwnerStarted = true;
        var s = w.Site;
        // The job is registered under the task id, so Tick's check on _jobs skips this task when
        // the site later returns the same lease as started.
        _jobs[l.TaskId] = Task.Run(() => Handle(s, l));
        return null;
    }

    /// <summary>The owner's decision against a waiting task declined it: it is recorded as declined at the site.</summary>
    public string? Decline(string taskId)
    {
        // Same rules as Start: only listed tasks, and the listing is dropped on success or when
        // the site says the task moved on.
        if (!_waiting.TryGetValue(taskId ?? "", out var w)) return "This task is no longer waiting for you.";
        try
        {
            _o.Client.OwnerDecision(w.Site, w.TaskId, w.LeaseId, false);
        }
        catch (CoworkingException ex)
        {
            if (ex.Code == "ERR_DX_TRANSITION" || ex.Code == "ERR_DX_NOT_FOUND")
                _waiting.TryRemove(w.TaskId, out _);
            return "GalsaTra could not decline it: " + ex.Message;
        }
        _waiting.TryRemove(w.TaskId, out _);
        // DECLINE is recorded only after the site accepted the refusal.
        Decisions[w.TaskId] = "DECLINE";
        return null;
    }

    /// <summary>
    /// Runs one started lease from verification to the final report on a pool thread. Every
    /// exception is logged with the site's error code when there is one, and the finally block
    /// always clears _running.
    /// </summary>
    private void Handle(string site, CoworkingLease l)
    {
        // Stays null until verification, so an error before then can only be logged, never sent as
        // a refusal.
        string? leaseId = null;
        try
        {
            // A lease the owner has not started is not run here.
            if (NeedsOwnerStart(l)) { _o.Log("not started by the owner"); return; }

            // The lease is verified again here, including leases Start brought from the waiting
            // list. The revision seen at listing time is therefore part of this second check.
            var result = VerifiedLease(site, l);
            if (result is null) return;
            var lease = result.Lease;
            leaseId = lease.LeaseId;

            // The task's project is learned for this site, when the envelope
            // names one.
            try
            {
                var parsed = AgentTaskEnvelope.Parse(l.EnvelopeJson, _o.UtcNow());
                if (!string.IsNullOrEmpty(parsed.ProjectId)) _o.LearnProject(parsed.ProjectId, site);
            }
            catch (Exception) { }

            var held = _o.Host.Precheck(l.EnvelopeJson, out var holdMessage);
            if (held is not null)
            {
                Refuse(site, l.TaskId, leaseId, held);
                return;
            }

            var env = result.Envelope;
            // A null acceptance means no device signature could be made, and the lease is refused
            // as POLICY_DENIED before the site is told anything else.
            var acceptance = Acceptance(site, result);
            if (acceptance is null)
            {
                Refuse(site, l.TaskId, leaseId, "POLICY_DENIED");
                _o.Log("no device signature on this computer: not accepted");
                return;
            }
            // The acceptance is what makes the site issue the task identity; ACCEPT is recorded
            // only after this call returns.
            var identity = _o.Client.Decision(site, l.TaskId, leaseId!, true, null, acceptance);
            Decisions[l.TaskId] = "ACCEPT";

            var info = new RunningCoworkingInfo
            {
                TaskId = l.TaskId,
                Site = site,
                LeaseId = leaseId!,
                Title = env.TaskTitle,
                RequestedBy = env.RequestedBy.Label,
            };
            // Registered before the channel opens, so InterruptLocal can stop the task even while
            // it starts.
            _running[l.TaskId] = info;

            // A sealed identity opens no channel here. An unsealed one opens a channel from its
            // token and capabilities, and the channel secret is returned.
            var sealed_ = identity is not null && identity.IsSealed;
            var secret = identity is null || sealed_ ? null : TaskChannels.Open(l.TaskId, env.ProjectId, site, identity.Token, identity.Caps);
            identity = null;            // the token is never used after the channel is open

            // Sealed identity: a failed outcome is recorded and reported, and the provider never
            // starts.
            if (secret is null && sealed_)
            {
                // A sealed identity needs the broker's channel, which this
                // version does not have: nothing runs.
                var outcome = new AgentRunOutcome
                {
                    TaskId = l.TaskId,
                    Status = AgentRunStatus.Failed,
                    ErrorCode = "BROKER_CHANNEL_NOT_AVAILABLE",
                    Reason = "The task identity is sealed to the Coworking broker of this computer, and the task channel through the broker is not available in this version: nothing runs.",
                    UsageUnknownReason = "the provider did not start",
                    WorkspaceDeleted = true,
                };
                LastOutcome[l.TaskId] = outcome;
                try { _o.Client.Result(site, l.TaskId, leaseId!, outcome); }
                catch (Exception ex) { _o.Log($"result: {ex.GetType().Name}"); }
                return;
            }

            // No identity at all: the task also fails before any provider starts, under its own
            // error code.
            if (secret is null)
            {
                // Without a temporary identity the task does not run with the
                // owner's account: it fails and the failure is reported.
                var outcome = new AgentRunOutcome
                {
                    TaskId = l.TaskId,
                    Status = AgentRunStatus.Failed,
                    ErrorCode = "TASK_IDENTITY_MISSING",
                    Reason = "GalsaTra did not issue a temporary identity for this task: it does not run with the GalsaTra account of the owner of this computer.",
                    UsageUnknownReason = "the provider did not start",
                    WorkspaceDeleted = true,
                };
                LastOutcome[l.TaskId] = outcome;
                try { _o.Client.Result(site, l.TaskId, leaseId!, outcome); }
                catch (Exception ex) { _o.Log($"result: {ex.GetType().Name}"); }
                return;
            }
            // The secret is stored only while Run is live; the finally block removes it and closes
            // the channel even when Run throws.
            _secrets[l.TaskId] = secret;
            try { Run(site, env, l.EnvelopeJson, info, lease, result.Prompt); }
            finally { _secrets.TryRemove(l.TaskId, out _); TaskChannels.Close(l.TaskId); }
        }
        catch (Exception ex) { _o.Log($"task: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
        finally { _running.TryRemove(l.TaskId, out _); }
    }

    /// <summary>The lease_id of a lease the host could not verify: only to say <b>which</b> lease to refuse, never to trust anything it says about itself.</summary>
    private static string? LeaseIdOf(string leaseJson)
    {
        try
        {
            // Reads the payload field, decodes it with AgentLeaseVerifier.B64u and then reads
            // lease_id from the decoded JSON.
            var p = AgentLeaseVerifier.B64u(
                (JsonNode.Parse(leaseJson)?["payload"]?.GetValue<string>())!);
            return p is null ? null : (string?)JsonNode.Parse(p)?["lease_id"];
        }
        catch { return null; }
    }

    private void Refuse(string site, string taskId, string? leaseId, string code)
    {
        // The refusal is recorded locally even when it cannot be sent, for example
        // "REFUSE:LEASE_INVALID".
        Decisions[taskId] = "REFUSE:" + code;
        // Without a lease id the site cannot be told which lease is refused, so only the local
        // record remains.
        if (leaseId is null) return;
        try { _o.Client.Decision(site, taskId, leaseId!, false, code, null); }
        catch (Exception ex) { _o.Log($"refuse: {ex.GetType().Name}"); }
    }

    /// <summary>
    /// Drives one accepted task: the first prompt, then each round of question and reply, then the
    /// final result. Every host call is wrapped in WithHeartbeat. Site errors outside the
    /// best-effort blocks leave this method and are logged by Handle.
    /// </summary>
    private void Run(string site, AgentTaskEnvelope env, string envelopeJson, RunningCoworkingInfo info, AgentLease lease, string prompt)
    {
        var tid = env.TaskId;
        var lid = info.LeaseId;

        // Reports that the host is starting before the agent runs; if this call fails, Run throws
        // and nothing starts.
        _o.Client.Heartbeat(site, tid, lid, "AGENT_HOST_STARTING", "starting", null);

        string? sessionRef = null;
        // kind and expected describe the prompt now being delivered; the answer branch switches
        // them to RESUME and the resume hash.
        var kind = "FIRST";
        var expected = lease.PromptSha256;
        var delivered = false;

        // The first event of a run records the prompt's delivery; a delivery
        // the site did not record stops the run.
        void OnEvent(AgentEvent ev)
        {
            // Events the host raises itself are ignored; only the provider's own events count as
            // proof of delivery.
            if (ev.FromHost) return;
            // The session id is remembered from SessionStarted, so later reports can name the
            // session even when their event carries none.
            if (ev.Kind == AgentEventKind.Started && ev.SessionId is not null) sessionRef = ev.SessionId;
            // Only the first provider event of each delivery reports to the site; delivered is
            // reset before each resume.
            if (delivered) return;
            delivered = true;
            var session = ev.SessionId ?? sessionRef;
            try
            {
                // The session-starting report is best effort; the signed submission below decides
                // whether the run goes on.
                _o.Client.Delivery(site, tid, lid, "AGENT_SESSION_STARTING", kind, expected, lease.AttemptId, session, ev.Model, null, null);
            }
            catch (Exception ex) { _o.Log($"session: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
            var adapter = ProviderAdapters.For(env.Provider);
            var submission = Submission(site, lease, kind, expected, adapter is not null ? adapter.Provider : env.Provider, ev.Model, session);
            CoworkingDeliveryResult? recorded = null;
            // At most two attempts, and none at all when no signed submission could be made. For
            // example, with no device signature the loop is skipped, recorded stays null and the
            // run is cancelled.
            for (var attempt = 0; attempt < 2 && recorded is null && submission is not null; attempt++)
            {
                try
                {
                    recorded = _o.Client.Delivery(site, tid, lid, "AGENT_PROMPT_SUBMITTED", kind, expected, lease.AttemptId, session, ev.Model, null, submission);
                }
                catch (CoworkingException ex)
                {
                    _o.Log($"delivery: {ex.Code}");
                    // A positive status means the site answered, so asking again is pointless;
                    // only errors without a status are retried.
                    if (ex.Status > 0) break;
                }
            }
            // The run continues only if the site recorded the delivery and did not ask for
            // cancellation.
            if (recorded is null || recorded.Cancel)
            {
                _o.Log("prompt delivery not recorded: the run stops");
                _o.Host.Cancel(tid);
                return;
            }
            try { _o.Client.Heartbeat(site, tid, lid, "RUNNING", kind == "FIRST" ? "provider started" : "resumed with an answer", session); }
            catch { }
        }

        var outcome = WithHeartbeat(site, tid, lid,
            () => _o.Host.RunAsync(envelopeJson, OnEvent, default, prompt).GetAwaiter().GetResult());
        // The host returned without any provider event, so the prompt was never delivered and the
        // result is reported as a failed start.
        if (!delivered)
        {
            Undelivered(site, tid, lid, lease, kind, expected, outcome, info);
            return;
        }

        // While the agent waits for a human, the question goes to the site and
        // the run resumes with the first verified instruction or the answers.
        while (outcome.Status == AgentRunStatus.WaitingHuman && !info.CancelledLocally)
        {
            // Each round first posts the agent's question, with a default text when the agent gave
            // none.
            _o.Client.Question(site, tid, lid, outcome.Question ?? "The agent needs a decision.");
            CoworkingAnswers? answers = null;
            CoworkingInstruction? instruction = null;
            while (!info.CancelledLocally)
            {
                // Polls every AnswerPoll. A verified instruction is checked before answers, so an
                // instruction wins when both are waiting.
                Thread.Sleep(_o.AnswerPoll);
                instruction = NextInstruction(site, tid, lid, sessionRef);
                if (instruction is not null) break;
                answers = _o.Client.AnswersWithResume(site, tid, lid);
                if (answers.Answers.Count > 0) break;
                var state = _o.Client.State(site, tid);
                // When the site has closed or moved the task, the host is cancelled and Run
                // returns without reporting a result.
                if (state == "CANCELLED" || state == "FAILED" || state == "COMPLETED" || state == "ORPHANED" || state == "REASSIGNING")
                {
                    _o.Host.Cancel(tid);
                    return;
                }
            }
            // Reached after a break or a local cancellation. Because && binds tighter than ||, a
            // local stop always cancels, and so does ending the poll with neither an instruction
            // nor answers.
            if (info.CancelledLocally || answers is null && instruction is null)
            {
                _o.Host.Cancel(tid);
                return;
            }

            if (instruction is not null)
            {
                var previous = outcome;
                var current = instruction;
                // told marks whether the instruction's delivery was reported, so it is reported
                // exactly once: as delivered on the first provider event, or as not delivered
                // afterwards.
                var told = false;
                Action<AgentEvent> onInstruction = ev =>
                {
                    if (ev.FromHost || told) return;
                    told = true;
                    try
                    {
                        _o.Client.InstructionDelivery(site, tid, lid, current.Id, current.PromptSha256, true, ev.SessionId ?? sessionRef);
                    }
                    catch (Exception ex) { _o.Log($"instruction delivery: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
                };
                outcome = WithHeartbeat(site, tid, lid,
                    () => _o.Host.ResumeWithPromptAsync(tid, current.Prompt!, onInstruction, default).GetAwaiter().GetResult());
                // Usage is accumulated across rounds, so the final outcome carries the total of
                // every run.
                outcome.Usage = SumUsage(previous.Usage, outcome.Usage);
                if (!told)
                {
                    try { _o.Client.InstructionDelivery(site, tid, lid, current.Id, current.PromptSha256, false, null); }
                    catch (Exception) { }
                }
            }
            else
            {
                _o.Client.Heartbeat(site, tid, lid, "RUNNING", "resumed with an answer", sessionRef);
                // Distinct authors joined by commas: answers by A, A and B give "A, B". Bodies are
                // joined with blank lines.
                var by = string.Join(", ", answers!.Answers.Select(a => a.By).Distinct());
                var body = string.Join("\n\n", answers.Answers.Select(a => a.Body));
                var before = outcome;
                // This computer renders the resume prompt itself and compares its hash with the
                // one the site recorded; the agent resumes only when they match exactly.
                var resumeSha = PromptSha256(AgentPromptTemplate.Resume(env, by, body));
                if (!string.Equals(answers.ResumePromptSha256, resumeSha, StringComparison.Ordinal))
                {
                    _o.Host.Cancel(tid);
                    _o.Log("resume prompt mismatch: nothing resumes");
                    // The failed outcome keeps the usage so far. The workspace counts as deleted
                    // when the earlier outcome named none or its folder is gone.
                    var mismatch = new AgentRunOutcome
                    {
                        TaskId = tid,
                        Status = AgentRunStatus.Failed,
                        ErrorCode = "ERR_DISPATCH_PAYLOAD_MISMATCH",
                        Reason = "The resume prompt on this computer is not the one GalsaTra recorded: nothing resumed.",
                        UsageUnknownReason = before.Usage is null ? "the run ended before the provider's result" : null,
                        Usage = before.Usage,
                        WorkspaceDeleted = string.IsNullOrEmpty(before.Workspace) || !Directory.Exists(before.Workspace),
                    };
                    LastOutcome[tid] = mismatch;
                    try { _o.Client.Result(site, tid, lid, mismatch); }
                    catch (Exception ex) { _o.Log($"result: {ex.GetType().Name}"); }
                    try { _o.Client.Delivery(site, tid, lid, "AGENT_SESSION_START_FAILED", "RESUME", resumeSha, lease.AttemptId, null, null, "PROMPT_HASH_MISMATCH", null); }
                    catch (Exception ex) { _o.Log($"delivery: {ex.GetType().Name}"); }
                    return;
                }
                kind = "RESUME";
                expected = resumeSha;
                // delivered is reset so that OnEvent reports the resumed prompt's delivery, with
                // kind RESUME and the new hash.
                delivered = false;
                outcome = WithHeartbeat(site, tid, lid,
                    () => _o.Host.ResumeAsync(tid, by, body, OnEvent, default).GetAwaiter().GetResult());
                outcome.Usage = SumUsage(before.Usage, outcome.Usage);
                if (!delivered)
                {
                    Undelivered(site, tid, lid, lease, kind, expected, outcome, info);
                    return;
                }
            }
        }

        // The last outcome is recorded even after a local stop, but then nothing is sent to the
        // site.
        LastOutcome[tid] = outcome;
        if (outcome.Machine is not null) _o.Log("machine at start (report only, never a refusal): " + outcome.Machine);
        if (info.CancelledLocally) return;

        // The site's reply to the result decides whether the owner sees it as held for review.
        HeldForReview(site, tid, info, outcome, _o.Client.Result(site, tid, lid, outcome));
    }

    /// <summary>A run whose prompt was never delivered is reported as a failed session start, with the cause: the provider did not start, or it gave no event.</summary>
    private void Undelivered(string site, string tid, string lid, AgentLease lease,
        string kind, string sha, AgentRunOutcome o, RunningCoworkingInfo info)
    {
        // LastOutcome holds this same object, so the fields rewritten below also show there,
        // unless a local stop returned first.
        LastOutcome[tid] = o;
        if (info.CancelledLocally) return;

        // A Refused outcome means the provider never started; any other status means it ran
        // without giving an event.
        var notStarted = o.Status == AgentRunStatus.Refused;
        var code      = "AGENT_SESSION_START_FAILED";
        var causeCode = notStarted ? "PROVIDER_NOT_STARTED" : "NO_PROVIDER_EVENT";

        o.Status = AgentRunStatus.Failed;
        o.ErrorCode = code;
        o.Summary = null;
        // An existing reason is appended: a reason "x" becomes "The agent did not start on this
        // computer: x.", and an empty one ends the sentence after "computer".
        o.Reason = notStarted
            ? $"The agent did not start on this computer" + (string.IsNullOrEmpty(o.Reason) ? "." : ": " + o.Reason + ".")
            : $"The agent ended before its first event: the prompt was not delivered.";
        _o.Log($"no provider event: {code} {causeCode}");

        // The failure is sent both as the task's result and as a failed session start with the
        // cause code; each send fails on its own.
        try { _o.Client.Result(site, tid, lid, o); }
        catch (Exception ex) { _o.Log($"result: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
        try { _o.Client.Delivery(site, tid, lid, "AGENT_SESSION_START_FAILED", kind, sha, lease.AttemptId, null, null, causeCode, null); }
        catch (Exception ex) { _o.Log($"delivery: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); }
    }

    /// <summary>The first instruction waiting for this task whose text matches its recorded fingerprint, once the site's audit verified the list; a mismatching one is reported as not delivered and skipped.</summary>
    private CoworkingInstruction? NextInstruction(string site, string tid, string lid, string? sessionRef)
    {
        CoworkingInstructions? inst;
        try { inst = _o.Client.Instructions(site, tid, lid); }
        catch (Exception ex) { _o.Log($"instructions: {ex.GetType().Name}{(ex is CoworkingException c ? " " + c.Code : "")}"); return null; }
        // The list is used only when the site's audit marked it VERIFIED; a fetch error or any
        // other audit state yields no instruction.
        if (inst is null || inst.Audit != "VERIFIED") return null;        // an instruction is only one the audit told so
        // Items are tried in sequence order; empty prompts are skipped and the first one whose own
        // hash matches its recorded hash is returned.
        foreach (var i in inst.Items.OrderBy(x => x.Seq))
        {
            if (string.IsNullOrEmpty(i.Prompt)) continue;
            var sha = PromptSha256(i.Prompt!);
            if (string.Equals(sha, i.PromptSha256, StringComparison.Ordinal)) return i;
            // A mismatching item is reported as not delivered, and the search goes on to the next
            // one.
            try { _o.Client.InstructionDelivery(site, tid, lid, i.Id, sha, false, sessionRef); }
            catch (Exception) { }
            _o.Log("instruction fingerprint mismatch: not delivered");
        }
        return null;
    }

    private static AgentTokenUsage? SumUsage(AgentTokenUsage? a, AgentTokenUsage? b)
    {
        // A missing side yields the other side unchanged; otherwise each field is combined with
        // AgentTokenUsage.Add and the newer Source is preferred.
        if (a is null) return b;
        if (b is null) return a;
        return new AgentTokenUsage
        {
            Input = AgentTokenUsage.Add(a.Input, b.Input),
            Output = AgentTokenUsage.Add(a.Output, b.Output),
            CacheRead = AgentTokenUsage.Add(a.CacheRead, b.CacheRead),
            CacheWrite = AgentTokenUsage.Add(a.CacheWrite, b.CacheWrite),
            Reasoning = AgentTokenUsage.Add(a.Reasoning, b.Reasoning),
            Source = b.Source ?? a.Source,
        };
    }

    /// <summary>
    /// Runs the host call synchronously while a background loop sends a RUNNING heartbeat every
    /// HeartbeatEvery. The wait comes before each send, so a 95 s run with a 30 s interval sends
    /// three.
    /// </summary>
    private AgentRunOutcome WithHeartbeat(string site, string tid, string lid, Func<AgentRunOutcome> run)
    {
        using var stop = new CancellationTokenSource();
        var hb = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try { await Task.Delay(_o.HeartbeatEvery, stop.Token); } catch (OperationCanceledException) { break; }
                try
                {
                    // A reply of true asks this computer to stop, so the host is cancelled and the
                    // loop ends; a failed heartbeat is ignored.
                    if (_o.Client.Heartbeat(site, tid, lid, "RUNNING", null, null).Value == true)
                    {
                        _o.Host.Cancel(tid);
                        break;
                    }
                }
                catch { /* the next one tries again */ }
            }
        });
        try
        {
            return run();
        }
        finally
        {
            // The loop is stopped even when the run throws, and is given at most 2 s to finish
            // before the source is disposed.
            stop.Cancel();
            try { hb.Wait(2000); } catch { }
        }
    }
}
