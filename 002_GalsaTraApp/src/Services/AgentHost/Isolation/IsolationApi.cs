/*
 * Decides whether an agent task may run in isolation. The provider is checked first, then
 * candidate backends are probed in list order, and the first whose probe gives no reason is opened
 * and must pass every check id M1..M7. A failing or throwing first usable backend stops the run
 * rather than falling through; only a probe reason or a null session moves on. Every outcome
 * carries a stable code and a reason built from per-backend notes. A session is handed out only on
 * full success; otherwise it is finished and disposed.
 */
using System.Text.Json;

namespace GalsaTra.App.Services.AgentHost.Isolation;

/// <summary>The stable level-1 codes and the ids of the check battery.</summary>
public static class IsolationCodes
{
    public const string NotSupported = "COWORKING_EXECUTION_NOT_SUPPORTED";
    public const string InitRejected = "ISOLATION_INIT_REJECTED";
    public const string ResumeNotSupported = "ISOLATED_RESUME_NOT_SUPPORTED";
    public const string Residue = "ISOLATION_RESIDUE";
    /// <summary>
    /// AllPass and Failures both iterate this list, so adding an id here makes any report without
    /// it fail.
    /// </summary>
    public static readonly string[] CheckIds = { "M1", "M2", "M3", "M4", "M5", "M6", "M7" };
}

/// <summary>One verified check of the M1..M7 battery, with the evidence that verified it.</summary>
public sealed class IsolationCheck
{
    public string Id = null!;
    public IsolationCheckStatus Status;
    public string? Detail;
    /// <summary>
    /// The status name is uppercased: a failing M3 with detail 'x' prints 'M3 FAIL: x'.
    /// </summary>
    public override string ToString() => Id + " " + Status.ToString().ToUpperInvariant() + (string.IsNullOrEmpty(Detail) ? "" : ": " + Detail);
    public static IsolationCheck Pass(string id, string? d = null) => new() { Id = id, Status = IsolationCheckStatus.Pass, Detail = d };
    public static IsolationCheck Fail(string id, string d) => new() { Id = id, Status = IsolationCheckStatus.Fail, Detail = d };
}

/// <summary>The complete battery of one isolation gate run (seven checks).</summary>
public sealed class IsolationReport
{
    public string Backend = null!;
    public List<IsolationCheck> Checks = new();
    /// <summary>
    /// Each required id must appear at least once and every entry with it must pass; extra ids are
    /// ignored, and an empty report never passes.
    /// </summary>
    public bool AllPass => IsolationCodes.CheckIds.All(id => Checks.Any(c => c.Id == id) && Checks.Where(c => c.Id == id).All(c => c.Status == IsolationCheckStatus.Pass));
    public IEnumerable<string> Failures
        => IsolationCodes.CheckIds.SelectMany(id =>
        {
            var cs = Checks.Where(c => c.Id == id).ToList();
            // An absent id yields '<id> NOT_RUN'; a present id yields only its non-passing
            // entries, so a fully passing report gives an empty sequence.
            return cs.Count == 0 ? new[] { id + " NOT_RUN" } : cs.Where(c => c.Status != IsolationCheckStatus.Pass).Select(c => c.ToString());
        });
    public override string ToString() => $"{Backend ?? "?"}: " + string.Join("; ", Checks.Select(c => c.ToString()));
}

/// <summary>Gate input: the task, the project, the provider and whether the run is a resume.</summary>
public sealed class IsolationRequest
{
    public string TaskId = null!;
    public string ProjectId = null!;
    public string Provider = null!;
    public bool Resume;
}

/// <summary>Result of running the gate. The first backend that is usable here decides: it is used only
/// if it passes all seven checks.</summary>
public sealed class IsolationDecision
{
    public bool Ok;
    /// <summary>A stable level-1 code; null only when a session was opened successfully.</summary>
    public string? Code;
    public string? Reason;
    public IIsolatedSession? Session;
    public IsolationReport? Report;
    /// <summary>
    /// One 'name: reason' entry per backend skipped or failed, in the order they were tried.
    /// </summary>
    public List<string> BackendNotes = new();
}

/// <summary>The isolation gate: one list of candidate backends, tried in order; the first usable one is
/// opened and must pass M1..M7, otherwise the run stops with one stable code and a diagnosable reason.</summary>
public sealed class IsolationGate : IIsolationGate
{
    private readonly IReadOnlyList<IIsolationBackend> _backends;
    public IsolationGate(IEnumerable<IIsolationBackend>? backends)
        => _backends = (backends ?? Enumerable.Empty<IIsolationBackend>()).Where(b => b != null).ToList();
    public IReadOnlyList<IIsolationBackend> Backends => _backends;
    public bool ProviderInsideIsolation => true;
    /// <summary>The provider boundary of isolation level 1: a refusal reason, or null for an allowed
    /// provider.</summary>
    public static string? ProviderRefusal(string? provider)
        => provider == "CODEX" ? "Codex is excluded from Coworking remote execution until its isolation is demonstrated (hardening plan §0.3)"
         : provider == "CLAUDE_CODE" ? null : "unknown provider";

    /// <summary>Can the gate open an environment on this computer at all? (Dry probe, no tunnel.)</summary>
    public string? Precheck(string? provider, out string? why)
    {
        // The provider is refused before any backend is probed.
        why = ProviderRefusal(provider);
        if (why != null) return IsolationCodes.NotSupported;
        var tried = new List<string>();
        foreach (var b in _backends)
        {
            // A throwing probe counts as unusable and is reported by its exception type name only.
            string? x; try { x = b.Unsupported(); } catch (Exception e) { x = "probe error: " + e.GetType().Name; }
            // The first usable backend ends the dry probe with null code and null reason; nothing
            // is opened.
            if (x == null) { why = null; return null; }
            tried.Add(b.Name + ": " + x);
        }
        // With no backends the reason says so; otherwise it joins every probe reason with ' | '.
        why = tried.Count == 0 ? "no isolation backend on this computer" : "no isolation backend available: " + string.Join(" | ", tried);
        return IsolationCodes.NotSupported;
    }

    public IsolationDecision Begin(IsolationRequest r)
    {
        // The code starts as NotSupported and is cleared only on success, so every early return
        // carries it.
        var d = new IsolationDecision { Code = IsolationCodes.NotSupported };
        var why = ProviderRefusal(r?.Provider);
        // A null request passes a null provider, which ProviderRefusal refuses as unknown.
        if (r == null || why != null) { d.Reason = why ?? "no request"; return d; }
        foreach (var b in _backends)
        {
            string? x;
            try { x = b.Unsupported(); } catch (Exception e) { x = "probe error: " + e.GetType().Name; }
            // Only an unusable probe skips on to the next backend.
            if (x != null) { d.BackendNotes.Add(b.Name + ": " + x); continue; }
            IIsolatedSession? s = null;
            try
            {
                s = b.Open(r);
                // A null session is the other case that moves on to the next backend.
                if (s == null) { d.BackendNotes.Add(b.Name + ": could not open the isolated environment"); continue; }
                // A null report becomes an empty one, which fails with every id NOT_RUN; a missing
                // backend name is filled in.
                var rep = s.RunChecks(); if (rep == null) rep = new IsolationReport { Backend = b.Name };
                if (rep.Backend == null) rep.Backend = b.Name;
                d.Report = rep;
                if (!rep.AllPass)
                {
                    d.BackendNotes.Add(b.Name + ": " + string.Join("; ", rep.Failures));
                    // The session is torn down before returning, and later backends are not tried.
                    SafeFinish(s);
                    d.Reason = "isolation checks failed on " + b.Name + ": " + string.Join("; ", rep.Failures);
                    return d;
                }
                // The caller now owns the open session.
                d.Ok = true; d.Code = null; d.Session = s; return d;
            }
            catch (Exception e)
            {
                d.BackendNotes.Add(b.Name + ": " + e.GetType().Name + ": " + e.Message);
                // If Open itself threw there is no session to finish.
                if (s != null) SafeFinish(s);
                d.Reason = "the isolated environment failed on " + b.Name; return d;
            }
        }
        d.Reason = d.BackendNotes.Count == 0 ? "no isolation backend on this computer"
            : "no isolation backend available: " + string.Join(" | ", d.BackendNotes);
        return d;
    }
    /// <summary>
    /// Finish and Dispose are each attempted even if the other throws, and their exceptions are
    /// dropped.
    /// </summary>
    private static void SafeFinish(IIsolatedSession s) { try { s.Finish(); } catch { } try { s.Dispose(); } catch { } }
}

/// <summary>The candidate list for this computer, in order: Windows — Hyper-V VM (unimplemented arm),
/// WSL2, Windows Sandbox (unused), MXC (unsupported), dedicated account (unimplemented arm).</summary>
public static class IsolationBackends
{
    /// <summary>
    /// The Add order is the order the gate tries them. On Windows only the WSL entry can pass its
    /// probe, since each UnsupportedBackend always reports a reason; other systems get only such
    /// entries, so the gate returns NotSupported there.
    /// </summary>
    public static List<IIsolationBackend> ForThisMachine(IAgentEnvironment env, WslDedicatedConfig? wsl,
        ICoworkingCredentialSource? credential)
    {
        // The configured tunnel endpoint, or null when there is no configuration or no proxy port.
        var e = wsl?.Proxy;
        var list = new List<IIsolationBackend>();
        if (OperatingSystem.IsWindows())
        {
            list.Add(new UnsupportedBackend("HYPERV_VM", UnsupportedBackend.HyperV));
            // The host facts come from a factory, and every WSL backend built here shares the one
            // Egress guard.
            list.Add(new WslDedicatedBackend(wsl, new DirectWslRunner(wsl?.WslExe), () => new WindowsHostFacts(env), credential, e) { Egress = Egress.Value });
            list.Add(new UnsupportedBackend("WINDOWS_SANDBOX", UnsupportedBackend.WindowsSandbox));
            list.Add(new UnsupportedBackend("MXC", UnsupportedBackend.Mxc));
            list.Add(new UnsupportedBackend("DEDICATED_ACCOUNT", UnsupportedBackend.DedicatedAccount));
        }
        else if (OperatingSystem.IsMacOS())
        {
            list.Add(new UnsupportedBackend("MACOS_LINUX_VM", UnsupportedBackend.MacVm));
            list.Add(new UnsupportedBackend("MACOS_DEDICATED_USER", UnsupportedBackend.MacUser));
        }
        else list.Add(new UnsupportedBackend("LINUX_HOST", "Coworking execution is not designed for a Linux host in .96"));
        return list;
    }
    /// <summary>
    /// Built on first use and then reused for every later call.
    /// </summary>
    public static readonly Lazy<EgressGuard> Egress
        = new(() => new EgressGuard(new EgressProxyHost(null, null, null), new HostEgressFilter(null, null)));
}

/// <summary>An explicit "not implemented / not supported / not usable" marker for a candidate backend.
/// It never opens a session; it only reports the reason, which stays diagnosable.</summary>
public sealed class UnsupportedBackend : IIsolationBackend
{
    public const string HyperV = "not implemented in the first isolation level: Linux VM on Hyper-V (Windows Pro/Enterprise, SLAT) without shared folders, code via git from the control plane; planned after the WSL2 backend is proven on the test bench";
    public const string WindowsSandbox = "not used: its window opens on the owner's desktop (rule: no windows), clipboard and NAT to the LAN are on by default, one instance only, Pro/Enterprise only";
    public const string Mxc = "not usable yet: Claude Code does not support Microsoft Execution Containers (plan §3.2, 'in arrivo'); editions and host loopback to close in the lab";
    public const string DedicatedAccount = "not implemented: a dedicated account alone needs a separate window station and a WFP filter per SID (loopback filtering for non-AppContainer processes is unverified); minimum scheme for Home, after WSL2";
    public const string MacVm = "not implemented in the first isolation level: Linux VM with Virtualization.framework (Lima without the home mount, user-space network controlled by GalsaTra)";
    public const string MacUser = "not implemented: dedicated standard user started by launchd without a GUI session, owner's home at 700, Seatbelt profile, network filter";
    private readonly string _why;
    public UnsupportedBackend(string name, string why) { Name = name; _why = why; }
    public string Name { get; private set; }
    /// <summary>
    /// Always the fixed reason, so the gate skips this entry and never calls Open on it.
    /// </summary>
    public string? Unsupported() => _why;
    public IIsolatedSession? Open(IsolationRequest r) => null;
}
