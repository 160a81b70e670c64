/*
 * Builds the projects screen from the cloud project registry and the shared local config, and runs
 * the project and invitation actions. LoadAsync runs on a worker thread: once per signed-in uid it
 * may hydrate the registry, then it refreshes the invite board from the shell's copy or with its
 * own GET, and finally builds a ProjectList. Invite state sits in _invites and _accepting under
 * _lk. An accepted invite stays as an echo card until a later BuildList sees a registry row with
 * its site name. Each action raises Changed when it finishes, and Dispose removes the static
 * signal handlers the constructor attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalsaTra.App.Shell;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Services.Live;
using GalsaTra.App.Services.Observation;

namespace GalsaTra.App.Areas.Projects;

/// <summary> THE real Projects area service (ported from the WPF Projects code-behind): the cloud
/// sync, hydration, invitation accept/decline, create project, remove/leave, search, code map export
/// and the remote folder walk. </summary>
public sealed class CoreProjectsService : IProjectsService, IDisposable
{
    /// <summary>
    /// SetStatus does nothing while this is null.
    /// </summary>
    private readonly IStatusBar? _status;            // the same myStatus strip the WPF copy set (null in tests)
    /// <summary>
    /// Built with a reference back to this service; both CreateProjectAsync and the invite
    /// propagation in AcceptInviteAsync go through it.
    /// </summary>
    private readonly CoreNewProject _newProject;     // the created-project step
    private readonly CoreInviteAccept _invite;       // the invitation accept step
    /// <summary>
    /// Guards every mutable field below, and also _vaultProbedUtc. The network calls in this class
    /// run outside it; only dictionary checks, list swaps and flag changes happen while it is held.
    /// </summary>
    private readonly object _lk = new object();
    /// <summary>
    /// Always replaced by a new list and never changed in place, so a reader that copies it under
    /// _lk gets a consistent board.
    /// </summary>
    private List<InviteItem> _invites = new List<InviteItem>();
    /// <summary>Accepted echoes (hosting + card) until the cloud listing catches up — the open
    /// SERVES the echo, NEVER the repeat POST.</summary>
    private readonly Dictionary<string, AcceptedInvite> _accepting = new Dictionary<string, AcceptedInvite>(StringComparer.Ordinal);
    /// <summary>
    /// Set under _lk by the LoadAsync that wins the gate, so a concurrent LoadAsync skips the
    /// hydration instead of starting a second one.
    /// </summary>
    private bool _hydrating;
    /// <summary>
    /// Set only when the hydration reached the cloud and the live session still had the same uid
    /// afterwards. An empty value lets the next LoadAsync hydrate again.
    /// </summary>
    private string _hydratedFor = "";                // the uid the boot hydration already ran for (one pass per login)
    private bool _retryScheduled;                    // one pending retry only — never a re-GET-storm
    /// <summary>
    /// CopyShellInvites skips a board whose version equals this value. OnSessionChanged puts it
    /// back to -1.
    /// </summary>
    private int _shellInvitesVersion = -1;           // last shell invite board version copied
    /// <summary>
    /// Set once by Dispose. Background continuations check it before raising Changed or starting
    /// more work.
    /// </summary>
    private bool _disposed;

    /// <summary>How long a dead link waits before the next hydration attempt: the WPF
    /// setBootSyncState("project-retry") this ports waited 30 s and re-ran the hydration.</summary>
    internal TimeSpan HydrateRetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Receives NoteProjectVisit calls. Tests reach it through VisitForTests.
    /// </summary>
    private readonly CoreProjectVisit _visit = new CoreProjectVisit();

    internal CoreNewProject NewProjectForTests => _newProject;
    internal CoreInviteAccept InviteForTests => _invite;
    /// <summary>
    /// Replaced on every accept that gets past local creation, so it always refers to the most
    /// recent accept's vault read.
    /// </summary>
    internal Task? LastVaultProbe { get; private set; }                  // the accepted card's vault read (deterministic wait for the unit tests)
    internal Task<CreateOutcome>? LastPropagation { get; private set; }  // the accepted card's propagation
    /// <summary>
    /// Forwards straight to the invite step, so tests can tune its wait schedule through this
    /// service.
    /// </summary>
    internal int[] AcceptWaitsMs
    {
        get => _invite.WaitsMs;
        set => _invite.WaitsMs = value;
    }

    /// <summary>
    /// Can be raised from worker threads and from the static signal handlers, so subscribers must
    /// not assume they are on the UI thread.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// A service with no status strip; SetStatus then ignores every call.
    /// </summary>
    public CoreProjectsService() : this(null) { }
    public CoreProjectsService(IStatusBar? status)
    {
        _status = status;
        // Both step objects are built before the static subscriptions below, so they exist before
        // any signal can reach this instance.
        _newProject = new CoreNewProject(this);
        _invite = new CoreInviteAccept(this);
        // Login/logout: the old overlay-of-the-last-account invites must NOT survive a switch — the
        // hydrated flag must not survive it either (the new account has its own).
        CoreBoot.SessionChanged += OnSessionChanged;
        // The four static events keep this instance reachable and keep calling RaiseChanged until
        // Dispose removes the same handlers.
        ShellBackgroundSignals.RegistryChanged += RaiseChanged;
        ShellBackgroundSignals.InvitesChanged += RaiseChanged;
        LiveSignals.RowBadgesChanged += RaiseChanged;
        ObservationSignals.RowsChanged += RaiseChanged;
    }
    public void Dispose()
    {
        // A second Dispose returns here, so the handlers are never removed twice.
        if (_disposed) return;
        _disposed = true;
        CoreBoot.SessionChanged -= OnSessionChanged;
        ShellBackgroundSignals.RegistryChanged -= RaiseChanged;
        ShellBackgroundSignals.InvitesChanged -= RaiseChanged;
        LiveSignals.RowBadgesChanged -= RaiseChanged;
        ObservationSignals.RowsChanged -= RaiseChanged;
    }
    internal CoreProjectVisit VisitForTests => _visit;
    /// <summary>
    /// Ignored after Dispose. Any exception from the visit tracker is logged and swallowed, so
    /// noting a visit never throws to the caller.
    /// </summary>
    public void NoteProjectVisit(string site, bool force)
    {
        if (_disposed) return;
        try { _visit.Note(site, force); }
        catch (Exception ex) { try { FO.Log("PROJECT_VISIT_FAIL " + ex.Message); } catch { } }
    }
    private void OnSessionChanged(object? sender, CoreSessionChangedEventArgs e)
    {
        // All per-login state is reset together under _lk. Clearing _hydratedFor lets the next
        // LoadAsync hydrate for the new uid, and the -1 version makes the next shell board count
        // as new.
        lock (_lk)
        {
            _invites = new List<InviteItem>();
            _accepting.Clear();
            _hydratedFor = "";
            _shellInvitesVersion = -1;
        }
        // Raised after the lock is released, so a subscriber that reloads at once does not run
        // while _lk is held.
        RaiseChanged();
    }

    internal void RaiseChanged()
    {
        // The delegate is copied first, so an unsubscribe on another thread between the check and
        // the call cannot lead to invoking null.
        var h = Changed;
        if (h != null) { try { h(); } catch { } }
    }

    internal void SetStatus(string text)
    {
        // Null text is ignored as well as a missing strip.
        var s = _status;
        if (s == null || text == null) return;
        try { s.Text = text; } catch { } // the boot flow owns the strip afterwards; a late status line must not throw
    }

    /// <summary>
    /// All three read the live session each time they are used. LoadAsync compares an early read
    /// with a later one to notice an account switch while a call was running.
    /// </summary>
    private static AuthState? Session => CoreBoot.Session;   // the ONE live session
    private static string Token => Session?.Token ?? "";
    private static string UserId => Session?.UserId ?? "";

    /// <summary>Claims take the EXACT peer label (InstallId.GetWorkstationAlias — the same name the
    /// Device-add PC list shows). Environment.MachineName is the uppercase HOSTNAME and diverges from
    /// it, so it is only the fallback.</summary>
    internal static string WorkstationLabel
    {
        get
        {
            // MachineName is used only when the alias is null, and any exception gives an empty
            // label.
            try { return InstallId.GetWorkstationAlias() ?? Environment.MachineName ?? ""; }
            catch { return ""; }
        }
    }

    /// <summary> The ONE shared config; throws when the core is not loaded yet. </summary>
    private static AC LoadedConfig()
    {
        // Both conditions must hold. A loaded flag with a null config still throws, and so does
        // the reverse.
        var c = CoreBoot.Config;
        if (!CoreBoot.IsLoaded || c == null)
            throw new InvalidOperationException("the GalsaTra core is not loaded (CoreBoot.EnsureLoaded)");
        return c;
    }

    public bool IsSignedIn => CoreBoot.IsSignedIn;
    public string BaseDir => CoreBoot.DataDir ?? "";

    public Task<ProjectList> LoadAsync()
    {
        return Task.Run(() =>
        {
            var cfg = LoadedConfig();
            var uid = UserId;
            var tok = Token;
            bool doHydrate = false;
            // When the shell background service owns hydration, this service never hydrates. It
            // only schedules a retry while the registry is unverified.
            bool byService = ShellBackgroundSignals.HydrationByService;
            lock (_lk)
            {
                // Gate: a signed-in uid and token, not yet verified for this uid, and no hydration
                // already running. _hydrating is set under the same lock, so two concurrent loads
                // cannot both pass.
                if (!byService && uid != "" && tok != "" && _hydratedFor != uid && !_hydrating) { _hydrating = true; doHydrate = true; }
            }
            if (doHydrate)
            {
                CloudProjectRegistryHydrator.HydrateReport? hydrateReport = null;
                try
                {
                    // A blocking call on this worker thread. Any exception leaves hydrateReport
                    // null, which counts as not verified below.
                    hydrateReport = CloudProjectRegistryHydrator.HydrateOnBoot(
                        uid, tok,
                        WorkstationLabel,
                        "session_restored",
                        null, null);
                }
                catch (Exception ex) { try { FO.Log("AVALONIA_PROJECTS HYDRATE_EX " + ex.Message); } catch { } }
                // Only a hydration that reached the cloud counts as done for this uid, so one early
                // hydration on a dead link must not disable cloud recovery for the whole login.
                bool verifiedNow = hydrateReport != null && hydrateReport.CloudReachable;
                // The live uid is read again after the long call. If the account changed
                // meanwhile, this result must not mark the new session as hydrated.
                bool ownsUid = UserId == uid;
                lock (_lk)
                {
                    // Cleared on every outcome, so a failed or stale hydration never blocks the
                    // next attempt.
                    _hydrating = false;
                    if (verifiedNow && ownsUid) _hydratedFor = uid;
                }
                // Example: the load started for uid A, the user switched to B during the
                // hydration. _hydratedFor stays unchanged, no retry is armed, and Changed makes
                // the view load again for B.
                if (!ownsUid)
                    RaiseChanged(); // session left this uid while hydration ran — refresh labels for the live uid
                else if (!verifiedNow)
                    ScheduleHydrateRetry(); // same 30 s retry the WPF code used while the link is dead
            }
            else if (byService && uid != "" && tok != "" && !RegistryVerifiedNow())
                // A live ProjectsService owns the hydration but the registry is not verified:
                // adopt the registry as it stands and schedule one retry.
                ScheduleHydrateRetry();
            // When the shell background reports it provides invites for this same uid, its board
            // is copied with no network call. In every other case, including an empty uid, this
            // service fetches the list itself with the token captured at the start.
            if (uid != "" && string.Equals(ShellBackgroundSignals.InvitesProvider, uid, StringComparison.Ordinal))
                CopyShellInvites(uid);
            else
                FetchInvites(tok);                          // a fresh GET only when this service owns the board
            // Built with the uid captured at the start, not a fresh read.
            return BuildList(cfg, uid);
        });
    }

    /// <summary>True when the last hydration verified the cloud and the registry is not flagged
    /// unverified — otherwise an idle LoadAsync must RETRY instead of trusting that registry.</summary>
    private static bool RegistryVerifiedNow()
    {
        try
        {
            // A MinValue timestamp means no hydration has verified the cloud yet, so the registry
            // counts as unverified even when it is not flagged.
            return CloudProjectRegistryHydrator.LastVerifiedUtc != DateTime.MinValue
                   && !CloudProjectRegistryHydrator.RegistryUnverified;
        }
        catch { return true; } // fail OPEN: a probe fault must never trigger a retry loop
    }

    private ProjectList BuildList(AC cfg, string uid)
    {
        // One timestamp is taken for the whole build and reused below for the UnverifiedLongEnough
        // check.
        var list = new ProjectList { NowUtc = DateTime.UtcNow, TimeZone = TimeZoneInfo.Local };

        // The rows are derived ONCE under the shared config lock, so a reload or a save cannot
        // mutate the Sites dictionary mid-enumeration.
        var rows = new List<KeyValuePair<string, SC>>();
        object cfgLock = CoreBoot.ConfigLock;
        // RowsFor can also write synthesized entries into cfg.Sites and flags into the registry,
        // so the whole derivation runs under the config lock.
        lock (cfgLock) { rows = RowsFor(cfg, uid, BaseDir); }
        foreach (var row in rows)
        {
            var site = row.Key; var sc = row.Value;
            var item = ItemFor(site, sc);
            list.Projects.Add(item);
            // After Dispose the rows are still listed, but no vault probe or favicon fetch is
            // started.
            if (_disposed) continue;
            // Probe the seam-owned vault per card so a card that needs setup can recover its credential.
            MaybeProbeVault(site, sc);
            // Connected cards with no cached icon fetch one ONCE in the background, then repaint.
            if (_disposed) continue;
            // The repaint callback checks _disposed again because it runs later, possibly after
            // Dispose.
            CoreFavicons.Schedule(site, sc, item.FaviconPng != null, () => { if (!_disposed) RaiseChanged(); });
        }

        // Drop invites superseded by a registry row the listing now carries.
        lock (_lk)
        {
            // Loops over a copy because CompleteInviteLocked removes entries from _accepting.
            // Example: an echo for site "Shop" is dropped once RowsFor returns a row keyed "shop",
            // because the match ignores case.
            foreach (var kv in new List<KeyValuePair<string, AcceptedInvite>>(_accepting))
            {
                if (rows.Any(r => string.Equals(r.Key, kv.Value.Card.SiteName, StringComparison.OrdinalIgnoreCase)))
                    CompleteInviteLocked(kv.Key);
            }
            // The echo cleanup runs first, so the board copied here already lacks the completed
            // cards.
            list.Invites.AddRange(_invites);
        }
        // These verification fields are read after the rows were built, so they show the
        // hydrator's state at the end of this build.
        list.LastVerifiedUtc = CloudProjectRegistryHydrator.LastVerifiedUtc;
        list.UnverifiedSinceUtc = CloudProjectRegistryHydrator.UnverifiedSinceUtc;
        list.UnverifiedLongEnough = CloudProjectRegistryHydrator.UnverifiedLongEnough(list.NowUtc);
        list.McpNotice = CoreMcpBridge.ReconnectNotice;
        return list;
    }

    /// <summary>The LOCAL PROJECT LIST for an account — registry truth, thin-cfg tolerant.
    /// Seam-free (reads the registry + cfg.Sites directly) so the derivation is unit-testable:
    /// registry rows join onto cfg.Sites where a config entry exists; a registry row WITHOUT a
    /// config entry gets a SYNTHESIZED entry that is REPAIRED back into cfg.Sites. An empty registry
    /// with config entries is migrated first; when the registry yields no rows, the config entries
    /// that are not marked "not_on_server" are listed instead.</summary>
    internal static List<KeyValuePair<string, SC>> RowsFor(AC cfg, string uid, string baseDir)
    {
        // Stays null when there is no uid or the registry read fails. Both cases fall through to
        // the config-only branch below.
        List<ProjectRegistryStore.ProjectEntry>? entries = null;
        if (!string.IsNullOrEmpty(uid))
        {
            try
            {
                int regCount = ProjectRegistryStore.ActiveCount(uid);
                int cfgCount = cfg.Sites != null ? cfg.Sites.Count : 0;
                // Example: a registry with 0 active rows and 3 config entries first migrates those
                // 3 names. GetVisibleProjects then returns them on this very first read.
                if (regCount == 0 && cfgCount > 0)
                {
                    // Migrate BEFORE the visible snapshot so first Projects read already has rows.
                    string wsBoot = WorkstationLabel;
                    var namesBoot = new List<string>();
                    // Entries with an empty key are not migrated.
                    foreach (var kv in cfg.Sites!) { if (!string.IsNullOrEmpty(kv.Key)) namesBoot.Add(kv.Key); }
                    int migrated = ProjectRegistryStore.BulkMigrateCfgSitesToActive(uid, namesBoot, wsBoot);
                    FO.Log("LANE8.1 BOOTSTRAP: migrated " + migrated + " cfg.Sites entries to ProjectRegistryStore (legacy upgrade path)");
                }
                entries = ProjectRegistryStore.GetVisibleProjects(uid);
            }
            catch (Exception ex) { try { FO.Log("LANE8.1 RegistryRead err: " + ex.Message); } catch { } }
        }
        var rows = new List<KeyValuePair<string, SC>>();
        // In the registry branch the registry decides which projects appear; the config only
        // supplies the per-project details.
        if (entries != null && entries.Count > 0)
        {
            foreach (var r in entries)
            {
                SC? sc = null;
                // An existing config entry is used as is, even if its value is null.
                if (cfg.Sites != null && cfg.Sites.ContainsKey(r.SiteName))
                {
                    sc = cfg.Sites[r.SiteName];
                }
                else
                {
                    // The registry knows a project the local config does not: the normal state of a
                    // SECOND PC right after the cloud hydration wrote its ACTIVE rows. Synthesize a thin
                    // row from the registry entry AND graft it onto cfg so one SC backs the row, its
                    // badges and its click handler. A registry row that carries a host is server-managed:
                    // its credential lives server-side, not in this PC's local FTP config.
                    string synHost = (r.Host ?? "").Trim();
                    string synProto = (r.Protocol ?? "").Trim();
                    string synRoot = (r.RemoteRoot ?? "").Trim();
                    // With an empty registry field, Ro falls back to "/". Fo is always
                    // baseDir/projects/<site>, with a null baseDir treated as empty.
                    sc = new SC
                    {
                        // ?: not ??, because the registry row may carry an EMPTY protocol: ?? keeps
                        // the empty string.
                        Pr = string.IsNullOrEmpty(synProto) ? "FTP" : synProto,
                        En = "None", Ho = synHost, Po = 21, Us = "", Pa = "", PaEnc = "",
                        Ro = string.IsNullOrEmpty(synRoot) ? "/" : synRoot,
                        Fo = System.IO.Path.Combine(baseDir ?? "", "projects", r.SiteName),
                        SL = "Manual", SS = 0, LT = string.IsNullOrEmpty(synHost) ? "Needs setup" : "Server-managed credential", FS = false,
                    };
                    if (!string.IsNullOrEmpty(synHost))
                        sc.CredentialStatus = "ServerManaged"; // registry-only endpoint for a server-managed project: never shows FTP password-required
                    // Grafting the entry into cfg.Sites means later reads, including the next
                    // RowsFor, find a normal config entry. If the write fails, the row is still
                    // listed with the synthesized values.
                    try { if (cfg.Sites != null) cfg.Sites[r.SiteName] = sc; } catch { }
                    // Only flag config_missing when the registry has NO usable FTP host either.
                    if (string.IsNullOrEmpty(synHost))
                    {
                        try { ProjectRegistryStore.MarkConfigMissing(uid, r.SiteName); } catch { }
                    }
                }
                try
                {
                    // Applies only to config-backed rows whose Ho is empty and that are not
                    // ConnectionsFromServer. A synthesized row either already carries the registry
                    // host or the registry has none, so this step changes nothing for it.
                    if (sc != null && !sc.ConnectionsFromServer
                        && string.IsNullOrEmpty(sc.Ho))
                    {
                        string regHost = (r.Host ?? "").Trim();
                        if (!string.IsNullOrEmpty(regHost))
                        {
                            // A row without a host takes the registry's endpoint before the setup check below.
                            string regProto = (r.Protocol ?? "").Trim();
                            string regRoot = (r.RemoteRoot ?? "").Trim();
                            sc.Ho = regHost;
                            // Empty registry fields never overwrite existing Pr or Ro values.
                            if (!string.IsNullOrEmpty(regProto)) sc.Pr = regProto;
                            if (!string.IsNullOrEmpty(regRoot)) sc.Ro = regRoot;
                            // ServerManaged is set only when no status exists and both password
                            // fields are empty, so a locally stored credential is never
                            // relabelled.
                            if (string.IsNullOrEmpty(sc.CredentialStatus)
                                && string.IsNullOrEmpty(sc.PaEnc) && string.IsNullOrEmpty(sc.Pa))
                            {
                                sc.CredentialStatus = "ServerManaged";
                            }
                        }
                    }
                    // Quarantine only projects that genuinely still need connect setup, and never
                    // collaborator (invited-peer) projects.
                    if (sc != null && NeedsSetup(sc)
                        && !CoreProjectRoles.IsCollaboratorOn(r.SiteName))
                    {
                        // A status that reads as healthy (or none at all) is replaced so the card names the missing setup.
                        if (string.IsNullOrEmpty(sc.LT) || sc.LT == "Aligned" || sc.LT == "Allineato"
                            || sc.LT == "Config da completare")
                        {
                            sc.LT = "Needs setup";
                        }
                        // A failure to flag the row is ignored and the row is still listed.
                        try { ProjectRegistryStore.MarkConfigMissing(uid, r.SiteName); } catch { }
                    }
                }
                catch { /* cannot read the flag → keep the row */ }
                rows.Add(new KeyValuePair<string, SC>(r.SiteName, sc));
            }
        }
        else if (cfg.Sites != null)
        {
            foreach (var kv in cfg.Sites)
            {
                // Rows that CoreRowsBridge reports as non-member access are left out before the
                // registry status is even checked.
                if (CoreRowsBridge.IsNonMemberAccess(kv.Key)) continue;
                if (ProjectRegistryStore.StatusOf(uid, kv.Key) != "not_on_server")
                    rows.Add(new KeyValuePair<string, SC>(kv.Key, kv.Value));
            }
        }
        // Both branches are ordered in place just before the list is returned.
        CoreProjectRows.Order(rows);
        return rows;
    }

    /// <summary>True when a visible project cannot start an observation yet: no host, or no usable
    /// credential (a second PC may have the host but no stored password, so Watch would fail while
    /// the overview badge reads Aligned).</summary>
    private static bool NeedsSetup(SC sc) => sc != null && (string.IsNullOrEmpty(sc.Ho) || !sc.HasUsableCredential());

    /// <summary>Cards that still need setup probe the seam-owned vault, so a returning account's
    /// projects can recover their credential. One probe per card per interval — NOT per tick/paint.</summary>
    internal static readonly TimeSpan VaultProbeEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Holds the most recently started row probe only; an earlier one may still be running.
    /// </summary>
    internal Task? LastRowVaultProbe { get; private set; } // a row probe IS in flight (deterministic wait for the unit tests)

    /// <summary>
    /// Keys ignore case, so "Shop" and "shop" share one throttle stamp.
    /// </summary>
    private readonly Dictionary<string, DateTime> _vaultProbedUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

    private void MaybeProbeVault(string site, SC sc)
    {
        try
        {
            // Only cards that already have Ho but no usable credential get past here; cards with
            // no Ho are never probed.
            if (sc == null || string.IsNullOrEmpty(site) || string.IsNullOrEmpty(sc.Ho) || !NeedsSetup(sc)) return; // configured cards cost nothing
            if (CoreProjectRoles.IsCollaboratorOn(site)) return; // the owner coordinates this project over the registry
            string tok = Token; if (string.IsNullOrEmpty(tok)) return; // the probe rides the login token
            string cs = sc.CredentialStatus ?? "";
            // A revoked collaborator has NO usable card — the card body already names the
            // revocation, so the probe stops HERE.
            if (string.Equals(cs, "revoked", StringComparison.OrdinalIgnoreCase)) return;
            // A NeedsReauth card is also probed, but ProbeVault is told so through its third
            // argument, and a different throttle applies.
            bool reauth = cs == "NeedsReauth";
            lock (_lk) // the invite thread runs the SAME pair — gate + refill move together
            {
                // While an accept for the same site is open or running, that flow does its own
                // vault read, so the row probe is skipped.
                foreach (var ac in _accepting.Values) // an open or mid-flight accept owns this vault read
                    if (string.Equals(ac.Card.SiteName, site, StringComparison.OrdinalIgnoreCase)) return;
                if (!reauth)
                {
                    DateTime last;
                    var now = DateTime.UtcNow;
                    // Example: a probe at 10:00:00 stamps the site; a build at 10:00:40 returns
                    // here, and one at 10:01:05 probes again and restamps.
                    if (_vaultProbedUtc.TryGetValue(site, out last) && now - last < VaultProbeEvery) return;
                    _vaultProbedUtc[site] = now; // marked BEFORE the call, so a paint storm spawns one probe
                } // NeedsReauth is NOT marked here: AppLog.ShouldRetryNeedsReauth gates it instead
            }
            // A NeedsReauth card is throttled by AppLog.ShouldRetryNeedsReauth with the argument
            // 5, not by the one-minute stamp.
            if (reauth && !AppLog.ShouldRetryNeedsReauth(site, 5)) return;
            LastRowVaultProbe = Task.Run(() =>
            {
                // Changed is raised only when the probe reports true and the service is still
                // alive.
                if (CoreInviteAccept.ProbeVault(site, tok, reauth) && !_disposed) RaiseChanged();
            });
        }
        catch (Exception ex) { try { FO.Log("VAULT_FETCH_ROW_EX site=" + site + " ex=" + ex.Message); } catch { } }
    }

    /// <summary> One row's fields: the not-connected title/body, the collaborator flag, the exit,
    /// the favicon, the unread badge and the row fill. Search text is EXACTLY name + host. </summary>
    internal static ProjectItem ItemFor(string site, SC sc)
    {
        var item = new ProjectItem { Name = site ?? "" };
        // Name and Ho each end with a newline. Example: site "Shop" with Ho "host1" gives
        // "Shop\nhost1\n"; a null entry gives "Shop\n\n".
        item.SearchText = (site ?? "") + "\n" + (sc == null ? "" : (sc.Ho ?? "")) + "\n";
        // Revoked = an OWNER action the account must NOT heal. Collaborator projects are never
        // "not connected" from a missing FTP host/credential.
        bool revoked = sc != null && string.Equals(sc.CredentialStatus, "revoked", StringComparison.OrdinalIgnoreCase);
        // Collaborator status hides only the missing-setup state; a revoked status still marks a
        // collaborator card as not connected.
        bool collabNotConnected = CoreProjectRoles.IsCollaboratorOn(site);
        bool setupNotConnected = NeedsSetup(sc) && !collabNotConnected;
        // Revoked wins for the body text below when both conditions hold.
        item.NotConnected = revoked || setupNotConnected;
        if (item.NotConnected) item.NotConnectedTitle = "Project not connected";
        if (item.NotConnected) item.NotConnectedBody = revoked
            ? "Your access to this project has been revoked by the account owner.\r\n\r\nGalsaTra can no longer connect to it on your behalf. Ask the owner to re-share the project to restore access."
            : "This project has no usable FTP credentials, so GalsaTra cannot connect to it.\r\n\r\nOpen the project settings and enter (or restore) the FTP server address, username and password. GalsaTra resumes observing once valid credentials are saved.";
        item.IsCollaborator = collabNotConnected;
        // The exit depends on whether the entry's Pid is registered for this site; a null entry is
        // checked with an empty Pid.
        item.Exit = CoreProjectRoles.ExitOn(site, CoreProjectRoles.NotRegisteredOn(site, sc != null ? sc.Pid : ""));
        item.StateLabel = "";
        // Cleared defaults that the badge read and CoreProjectRows.Fill then build on.
        item.SomeoneWorking = false; item.UnreadBadge = "";
        item.FaviconPng = CoreFavicons.Read(site, sc);
        item.HasError = false;
        item.UnreadBadge = CoreUnreadBadge.For(site);
        // Runs last, after every field above has its value.
        CoreProjectRows.Fill(item, site, sc);
        return item;
    }

    // -------------------------------------------------------------------
    // Invitations — the account's PENDING memberships (WPF ProjectInvitesView.parseItems)
    // -------------------------------------------------------------------

    /// <summary>The invite list (ported WPF popolaProgettiInvites). Fail-OPEN: an unreachable cloud
    /// or an unsigned account simply means the badge stays ABSENT — it never blocks anything.</summary>
    private void FetchInvites(string tok)
    {
        // No token clears the board, so a signed-out account shows no invites.
        if (string.IsNullOrEmpty(tok))
        {
            lock (_lk) { _invites = new List<InviteItem>(); }
            return;
        }
        // Token here is the live session. If it no longer equals the token the caller captured,
        // the board is left untouched.
        if (!string.Equals(Token, tok, StringComparison.Ordinal)) return; // a DIFFERENT login owns the app
        try
        {
            var r = AuthClient.InviteList(tok);
            // A failed or refused GET keeps the previous board rather than clearing it.
            if (r == null || !r.Ok) return;
            var items = CoreInviteParser.ParseIncoming(r.RawBody);
            // Same-login check after the round trip: a sign-out landing meanwhile must not be
            // overwritten with this older account's invites
            bool same = string.Equals(Token, tok, StringComparison.Ordinal);
            lock (_lk)
            {
                if (!same) return;
                // A card already accepted keeps showing until the cloud listing carries its
                // registry row — synthesize it from the stored echo.
                foreach (var ac in _accepting.Values)
                    if (!items.Any(x => x != null && x.InviteId == ac.Card.InviteId))
                        items.Add(ac.Card);
                _invites = items;
            }
        }
        catch (Exception ex)
        {
            try { FO.Log("INVITE_LIST_FAIL ex=" + ex.Message); } catch { }
        }
    }

    private void CopyShellInvites(string uid)
    {
        int version;
        // InvitesFor returns the board and its version together, so the version belongs to exactly
        // these rows.
        IReadOnlyList<ShellInvite>? rows = ShellBackgroundSignals.InvitesFor(uid, out version);
        // No board for this uid leaves the current invites unchanged.
        if (rows == null) return;
        var items = new List<InviteItem>();
        foreach (var si in rows)
        {
            if (si == null) continue;
            // Null fields become empty strings, so later InviteId comparisons never compare
            // against null.
            items.Add(new InviteItem
            {
                InviteId = si.InviteId ?? "",
                SiteName = si.SiteName ?? "",
                Inviter = si.InviterEmail ?? "",
                InviterName = si.InviterName ?? "",
                ExpiresUtc = si.ExpiresUtc ?? "",
            });
        }
        lock (_lk)
        {
            // Checked under _lk, so two loads racing with the same version apply the board once.
            if (version == _shellInvitesVersion) return;
            _shellInvitesVersion = version;
            // The same echo merge as FetchInvites, so accepted cards persist whichever source
            // feeds the board.
            foreach (var ac in _accepting.Values)
            {
                if (!items.Any(x => x.InviteId == ac.Card.InviteId))
                    items.Add(ac.Card);
            }
            _invites = items;
        }
    }

    /// <summary>Re-fetch the LIVE registry + invite feeds right now and report whether the cloud
    /// verified them — the empty state's "Refresh now" button answers to THIS outcome, never to a
    /// guess. Any throw reads as Failed.</summary>
    public Task<RefreshOutcome> RefreshFromCloudAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                var cfg = LoadedConfig();
                var uid = UserId;
                // The fallback matters only when a session has a token but an empty uid; with no
                // session the token is empty and the result is NotSignedIn.
                if (uid == "") uid = cfg.LastUserId ?? ""; // the last signed-in account
                var tok = Token;
                if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(tok))
                    return new RefreshOutcome { Result = RefreshOutcome.Kind.NotSignedIn };
                // Runs whether or not this uid was already hydrated or the shell service owns
                // hydration, and it never updates _hydratedFor.
                var report = CloudProjectRegistryHydrator.HydrateOnBoot(
                    uid, tok, WorkstationLabel, "user_empty_state_refresh", null, null);
                // Always this service's own GET, even when the shell is the invite provider for
                // this uid.
                FetchInvites(tok); // ONE GET, inside this already-background task — never sync-over-async
                int inviteCount;
                // Both counts are read after the fetch, each under its own lock.
                lock (_lk) { inviteCount = _invites.Count; }
                int localCount;
                lock (CoreBoot.ConfigLock) { localCount = cfg.Sites != null ? cfg.Sites.Count : 0; }
                if (report != null && report.CloudReachable)
                {
                    RaiseChanged(); // any card the fresh round changed repaints now
                    return new RefreshOutcome
                    {
                        Result = RefreshOutcome.Kind.Reachable,
                        CloudActiveCount = report.CloudActiveCount,
                        InviteCount = inviteCount,
                        LocalCount = localCount,
                    };
                }
                string why = "";
                // The transport's last failure reason is preferred; the report's reason is used
                // only when that is empty, and an error reading it is ignored.
                try { why = RemoteApi.LastFailureWhy ?? ""; } catch { }
                if (why == "" && report != null) why = report.UnverifiedReason ?? "";
                return new RefreshOutcome
                {
                    Result = RefreshOutcome.Kind.Unreachable,
                    Why = why,
                    InviteCount = inviteCount,
                    LocalCount = localCount,
                };
            }
            catch (Exception ex)
            {
                try { FO.Log("LANE91 EMPTY_STATE_REFRESH_EX " + ex.Message); } catch { }
                // Any exception anywhere above ends as Failed, with the exception message as the
                // reason.
                return new RefreshOutcome { Result = RefreshOutcome.Kind.Failed, Why = ex.Message };
            }
        });
    }

    /// <summary>Accept one invitation (ported WPF AcceptProjectInvite). The acceptance is POSTed
    /// first and ONLY THEN is the local project created inside the SAME backgrounded call. Status
    /// and the final message are delivered through normal service progress.</summary>
    public Task<OperationResult> AcceptInviteAsync(string inviteId, string site) => AcceptInviteAsync(inviteId, site, null);

    public Task<OperationResult> AcceptInviteAsync(string inviteId, string site, Action<string>? waiting)
    {
        var tok = Token;
        // The token is checked and captured on the calling thread, before any work is queued.
        if (tok == "") return Task.FromResult(new OperationResult { Message = "You must be signed in to accept an invitation." });
        var id = inviteId ?? "";
        return Task.Run(() =>
        {
            AcceptedInvite? echo;
            // An existing echo means an earlier POST for this id already succeeded, for example
            // when local creation failed afterwards. The retry skips the POST and goes straight to
            // local creation.
            lock (_lk) { _accepting.TryGetValue(id, out echo); }
            if (echo == null)
            {
                ApiResponse? ar = null;
                try { ar = AuthClient.InviteAcceptApi(tok, id); } catch (Exception ex) { try { FO.Log("INVITE_ACCEPT_FAIL ex=" + ex.Message); } catch { } }
                if (ar == null || !ar.Ok)
                {
                    string reason = ar != null ? ar.Describe() : "no answer at all (the call did not even start)";
                    return new OperationResult { Message = "Could not accept the invitation.\n\n" + reason };
                }
                lock (_lk)
                {
                    // The board card is reused when present; otherwise a bare item with only the
                    // id is created, and the site argument fills a missing name.
                    var card = _invites.FirstOrDefault(x => x != null && x.InviteId == id) ?? new InviteItem { InviteId = id };
                    if (string.IsNullOrEmpty(card.SiteName)) card.SiteName = site ?? "";
                    // The hosting parsed from the accept answer is kept with the echo, so a retry
                    // can build the project without a second POST.
                    echo = new AcceptedInvite { Card = card, Hosting = CoreInviteAccept.Parse(ar.RawBody) };
                    _accepting[id] = echo;
                }
                try { FO.Log("INVITE_ACCEPTED invite_id=" + id + " site=" + site + " -> the project is created on this PC (OnWizardComplete)"); } catch { }
            }
            // A non-empty site argument wins over the stored card name.
            var name = !string.IsNullOrEmpty(site) ? site : (echo.Card.SiteName ?? "");
            string err = _invite.CreateLocal(name, echo.Hosting, out var sc);
            // On error the echo stays in _accepting, so the card keeps showing and the next accept
            // retries only the local step.
            if (err.Length > 0) return new OperationResult { Title = "Error", Message = err };
            // CONSUME + PROPAGATE + OPEN.
            lock (_lk) { CompleteInviteLocked(id); }
            RaiseChanged();
            // The invited card becomes launchable off the vault read.
            LastVaultProbe = Task.Run(() =>
            {
                if (CoreInviteAccept.ProbeVault(name, tok) && !_disposed) RaiseChanged();
            });
            Say(waiting, ProjectsText.InviteWaiting(name));
            // Propagation runs alongside the membership wait and is handed back as FollowUp, so
            // the caller can await it separately.
            var propagation = Task.Run(() => _newProject.PropagateInvite(name, sc));
            LastPropagation = propagation;
            Say(waiting, ProjectsText.CreatedStatus(name));
            // Blocks this worker until the step returns. An empty reason means the membership was
            // seen, and only then is its pid stored.
            string why = _invite.WaitForMembership(name, out var pid);
            var result = OperationResult.Done();
            result.FollowUp = propagation;
            // A membership that did not show up yet still returns Done; the reason goes into
            // Failures instead of an error.
            if (why.Length == 0)
            {
                CoreInviteAccept.NotePid(name, pid);
                try { FO.Log("INVITE_OPEN site=" + name + " -> Overview"); } catch { }
            }
            else
            {
                try { FO.Log("INVITE_OPEN_FAILED site=" + name + " why=" + why); } catch { }
                result.Failures.Add(ProjectsText.InviteNotOpenedYet(name, why));
            }
            return result;
        });
    }

    private void Say(Action<string>? waiting, string text)
    {
        // The waiting callback replaces the status strip entirely, and an exception it throws is
        // swallowed.
        if (waiting != null) { try { waiting(text); } catch { } }
        else SetStatus(text);
    }

    /// <summary>
    /// The caller must hold _lk. It removes both the echo and the board card for the same id.
    /// </summary>
    private void CompleteInviteLocked(string inviteId)
    {
        _accepting.Remove(inviteId ?? "");
        _invites = _invites.Where(x => x != null && x.InviteId != inviteId).ToList();
        try { FO.Log("INVITE_ACCEPT_COMPLETE invite_id=" + inviteId + " -> card removed"); } catch { }
    }

    private void ScheduleHydrateRetry()
    {
        lock (_lk)
        {
            // Checked and set under _lk, so concurrent loads arm at most one pending delay.
            if (_retryScheduled || _disposed) return; // at most ONE pending retry — never a storm
            _retryScheduled = true;
        }
        // Delay, then raise Changed so the view reloads (and the hydration runs again).
        Task.Delay(HydrateRetryDelay).ContinueWith(_ =>
        {
            // The flag is cleared before Changed is raised, so the reload this triggers may arm a
            // fresh retry if the link is still dead.
            lock (_lk) { _retryScheduled = false; }
            if (!_disposed) RaiseChanged();
        });
    }

    /// <summary>Decline one invitation (ported WPF DeclineProjectInvite). The card is REMOVED ONLY on a
    /// confirmed cloud success — never on optimism — so a failed round trip leaves it visible to retry.</summary>
    public Task<OperationResult> DeclineInviteAsync(string inviteId)
    {
        var tok = Token;
        if (tok == "") return Task.FromResult(new OperationResult { Message = "You must be signed in to decline an invitation." });
        return Task.Run(() =>
        {
            ApiResponse? ar = null;
            try { ar = AuthClient.InviteDecline(tok, inviteId); } catch (Exception ex) { try { FO.Log("INVITE_DECLINE_FAIL ex=" + ex.Message); } catch { } }
            if (ar == null || !ar.Ok)
            {
                string why = ar != null ? ar.Describe() : "no answer at all (the call did not even start)";
                return new OperationResult { Message = "The invitation was NOT declined and is still pending.\n\n" + why };
            }
            // The card is removed only after a confirmed success, under _lk, by building a new
            // list.
            lock (_lk) { _invites = _invites.Where(x => x != null && x.InviteId != inviteId).ToList(); }
            RaiseChanged();
            return OperationResult.Done();
        });
    }

    /// <summary>DELETE: revoke the cloud scope, purge the site metadata, then one tombstone for the
    /// whole project that publishes the standard project-change pulse.</summary>
    public Task<OperationResult> RemoveProjectAsync(string site, bool asManager, IProgress<int>? progress)
    {
        // An empty site returns at once without touching the progress reporter.
        if (string.IsNullOrEmpty(site)) return Task.FromResult(new OperationResult { Message = "no project" });
        // 20 is reported on the calling thread, before the worker starts, and the session is
        // captured there too.
        Report(progress, 20);
        var auth = Session;
        return Task.Run(() =>
        {
            List<string>? failures = null;
            try
            {
                Report(progress, 50);
                // The revoke runs with the captured session's token, or an empty token when there
                // was no session.
                failures = CoreProjectRemoval.RevokeCloudScopeForDelete(site, auth?.Token ?? "", asManager, out _);
                Report(progress, 80);
                string? folder = null;
                var cfg = CoreBoot.Config;
                lock (CoreBoot.ConfigLock)
                {
                    // The folder is read under the config lock before the purge, while the entry
                    // still exists.
                    if (cfg != null && cfg.Sites != null && cfg.Sites.TryGetValue(site, out var sc) && sc != null)
                        folder = sc.Fo;
                }
                MetadataCleanupService.PurgeSiteMetadata(site, folder);
            }
            catch (Exception ex) { try { FO.Log("DELETE_PROJECT_BG_ERR name=" + site + " ex=" + ex.Message); } catch { } }
            // The tombstone runs in its own try, so it still runs when the revoke or the purge
            // threw.
            try
            {
                CoreProjectTombstone.RemoveAndPublish(site, auth, LoadedConfig(), CoreBoot.ConfigLock,
                    BaseDir, CoreBoot.SaveConfigLocal);
            }
            catch (Exception ex) { try { FO.Log("DELETE_PROJECT_UI_ERR ex=" + ex.Message); } catch { } }
            finally { Report(progress, 100); }
            RaiseChanged();
            var result = OperationResult.Done();
            // Only revoke failures are reported; if the revoke threw, failures stays null and the
            // result is a plain Done.
            if (failures != null) result.Failures.AddRange(failures);
            return result;
        });
    }

    private static void Report(IProgress<int>? p, int v)
    {
        if (p == null) return;
        // A reporter that throws never breaks the operation.
        try { p.Report(v); } catch { }
    }

    /// <summary>Self-revoke from one project: only on confirmed cloud success is the local project
    /// removed; on failure the project stays visible with the server message.</summary>
    public Task<OperationResult> LeaveProjectAsync(string site)
    {
        if (string.IsNullOrEmpty(site)) return Task.FromResult(new OperationResult { Message = "no project" });
        var auth = Session;
        // The session is captured once on the calling thread and used for both the cloud call and
        // the local cleanup.
        if (auth == null || string.IsNullOrEmpty(auth.Token))
            return Task.FromResult(new OperationResult { Message = "You must be signed in to disconnect from a project." });
        return Task.Run(() =>
        {
            bool ok = false;
            string why = "no answer at all (the call did not even start)";
            try
            {
                var ar = AuthClient.SelfRevoke(auth.Token, site);
                ok = ar != null && ar.Ok;
                if (ar != null) why = ar.Describe();
            }
            catch (Exception ex)
            {
                why = ex.Message;
                try { FO.Log("SELF_DISCONNECT_ERR site=" + site + " ex=" + ex.Message); } catch { }
            }
            // Without a confirmed success nothing local changes, and the message carries the
            // server's description or the exception text.
            if (!ok) return new OperationResult { Message = why };
            // Mirror delete cleanup: registry, tombstone, then local config removal.
            try
            {
                CoreProjectTombstone.RemoveAndPublish(site, auth, LoadedConfig(), CoreBoot.ConfigLock,
                    BaseDir, CoreBoot.SaveConfigLocal);
            }
            catch (Exception ex) { try { FO.Log("SELF_DISCONNECT_LOCALRM_ERR ex=" + ex.Message); } catch { } }
            RaiseChanged();
            return OperationResult.Done();
        });
    }

    /// <summary>The user's red close action: the exit this project takes, decided by whether the
    /// registry currently holds the project's PID for this PC. ProjectExit.None for an unknown project.</summary>
    public ProjectExit? ExitNow(string site)
    {
        // An empty or unknown name returns None without reading the registry.
        if (string.IsNullOrEmpty(site) || !ProjectExists(site)) return ProjectExit.None;

        string pidNow = "";
        try
        {
            // A failure to read the Pid falls back to an empty Pid.
            lock (CoreBoot.ConfigLock)
            {
                if (CoreBoot.Config != null && CoreBoot.Config.Sites != null
                    && CoreBoot.Config.Sites.TryGetValue(site, out var sc) && sc != null)
                    pidNow = sc.Pid ?? "";
            }
        }
        catch { pidNow = ""; }
        var exit = CoreProjectRoles.ExitOn(site, CoreProjectRoles.NotRegisteredOn(site, pidNow));

        try { FO.Log("PROJECT_EXIT_NOW site=" + site + " exit=" + exit + " (avalonia)"); } catch { }
        return exit;
    }

    // -------------------------------------------------------------------
    // Card actions the in-scope paint family needs — find / create / test
    // -------------------------------------------------------------------

    /// <summary> "Project with '<name>' already exists." guard (WPF FindExistingProject): a config entry
    /// under the name, compared case-insensitively. </summary>
    public bool ProjectExists(string name)
    {
        var cfg = CoreBoot.Config;
        if (cfg == null || cfg.Sites == null) return false;
        try
        {
            // The name is matched while holding the config lock; any exception during the scan
            // returns false.
            lock (CoreBoot.ConfigLock)
                foreach (var k in cfg.Sites.Keys)
                    if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) return true;
        }
        catch { }
        return false;
    }

    /// <summary> What an existing project looks like — folder, its sync/galsatra metadata counts (WPF
    /// FindExistingProject's message); null when there is no config entry. </summary>
    public ExistingEntry? FindExisting(string name)
    {
        if (!ProjectExists(name)) return null;
        // The folder comes from ProjectsRules.LocalFolderFor, not from the entry's own Fo.
        var folder = ProjectsRules.LocalFolderFor(BaseDir, name);
        // Whether the project exists here but is not registered for this PC.
        bool notRegistered = false;
        try
        {
            string pid = "";
            lock (CoreBoot.ConfigLock)
            {
                if (CoreBoot.Config != null && CoreBoot.Config.Sites != null
                    && CoreBoot.Config.Sites.TryGetValue(name ?? "", out var sc) && sc != null)
                    pid = sc.Pid ?? "";
            }
            // Any failure reading the Pid or asking the workspace counts as registered.
            notRegistered = CoreSeamBridge.Workspace.NotRegisteredNow(name ?? "", pid);
        }
        catch { notRegistered = false; }
        // Example: a .sync folder holding 2 files plus a subfolder with 1 file gives SyncFiles 3,
        // since every subfolder is counted.
        return new ExistingEntry
        {
            NotRegistered = notRegistered,
            Folder = folder,
            SyncFiles = ContaFileMeta(folder, ".sync"),
            GalsatraFiles = ContaFileMeta(folder, ".galsatra"),
        };
    }

    /// <summary> ContaFileMeta (WPF) — number of metadata files, 0 when the folder or the subfolder
    /// does not exist, -1 when it cannot be read. </summary>
    internal static int ContaFileMeta(string folder, string meta)
    {
        try
        {
            if (string.IsNullOrEmpty(folder)) return 0;
            string dir = System.IO.Path.Combine(folder, meta);
            if (!System.IO.Directory.Exists(dir)) return 0;
            // Both 0 outcomes mean "nothing there"; only a read exception gives -1.
            return System.IO.Directory.GetFiles(dir, "*", System.IO.SearchOption.AllDirectories).Length;
        }
        catch { return -1; }
    }

    /// <summary> Test one hosting draft (WPF testConnection routes to the REAL FTP client): list
    /// the remote root over the picked encryption. </summary>
    public Task<string> TestHostingAsync(HostingDraft d)
    {
        // The draft's fields are copied into a fresh entry; an empty RemoteRoot becomes "/".
        // Nothing is written into the shared config.
        var c = new SC { Pr = d.Protocol, En = d.Encryption, Ho = d.Host, Po = d.Port, Us = d.User, Pa = d.Password,
                         Ro = string.IsNullOrEmpty(d.RemoteRoot) ? "/" : d.RemoteRoot };
        // An exception becomes a result string of "ERR|" followed by the message, so the task
        // never faults.
        return Task.Run(() => { try { return FO.Test(c); } catch (Exception ex) { return "ERR|" + ex.Message; } });
    }

    /// <summary> Create one new local project from the New-Project wizard final step (ported WPF
    /// OpenProjectWizardModal.OnWizardComplete), off the UI thread. </summary>
    public Task<CreateOutcome> CreateProjectAsync(HostingDraft draft, bool overwriteConfirmed)
    {
        if (draft == null) return Task.FromResult(new CreateOutcome
            { ErrorTitle = "Error", ErrorText = ProjectsText.CouldNotCreate("no project details") });
        // The draft object passed in is changed here, before it is handed to the worker.
        if (overwriteConfirmed) draft.OverwriteConfirmed = true; // already answered Yes at the prompt
        return Task.Run(() => _newProject.OnWizardComplete(draft, null));
    }

    // -------------------------------------------------------------------
    // FEATURE SEARCH:
    //   POST /coord/project-search.php {q, token}
    // -------------------------------------------------------------------

    /// <summary>The server search round trip, OFF the UI thread. Best-effort and invisible (fail-OPEN):
    /// a transport error or a failed answer returns an EMPTY outcome, so an unreachable server never
    /// surfaces as a user-visible error. A query that does not pass ProjectSearchResult.Worth, or no
    /// sign-in, makes no request at all.</summary>
    public Task<ProjectSearchResult?> SearchAsync(string query)
    {
        string q = (query ?? "").Trim();
        string tok = Token;
        // Returns null, not an empty outcome, when the query is not worth sending or there is no
        // token, so no request is made.
        if (!ProjectSearchResult.Worth(q) || string.IsNullOrEmpty(tok)) return Task.FromResult<ProjectSearchResult?>(null);
        // Tests replace the transport through SearchPost; otherwise RemoteApi.PostJson is used.
        var send = SearchPost ?? ((path, body, token, ms) => RemoteApi.PostJson(path, body, token, ms));
        return Task.Run(() =>
        {
            ApiResponse? resp = null;
            // The last argument, 15000, is passed as the ms parameter of the transport delegate.
            try { resp = send(SearchEndpoint, ProjectSearchResult.Body(q), tok, 15000); } catch { /* empty outcome */ }
            // An empty result still carries the trimmed query.
            if (resp == null || resp.TransportError || !resp.Ok) return new ProjectSearchResult { Query = q };
            return ProjectSearchResult.Parse(q, resp.RawBody);
        });
    }

    /// <summary>The one route the search uses.</summary>
    internal const string SearchEndpoint = "/coord/project-search.php";

    /// <summary>The search transport; replaceable by tests.</summary>
    internal System.Func<string, string, string, int, ApiResponse>? SearchPost;

    // -------------------------------------------------------------------
    // Code Map export + the remote folder walk (WPF ListRemoteFolders{,Async}).
    // -------------------------------------------------------------------

    public bool CanExportCodeMap => true;

    /// <summary>Code Map export for one project path, run off the UI thread with the current
    /// login token.</summary>
    public Task<CodeMapExportOutcome> ExportCodeMapAsync(string site, string path)
    {
        // The token is captured on the calling thread, so a sign-out after the call starts does
        // not change the export's token.
        string tok = Token;
        return Task.Run(() => CoreCodeMapExport.Run(site ?? "", path ?? "", tok, null, DateTime.UtcNow));
    }

    /// <summary>One remote folder listing off the background thread; a failed listing surfaces as a
    /// normal read error, never a container that looks empty.</summary>
    public Task<RemoteFolderListing> ListRemoteFoldersAsync(HostingDraft c, string path)
    {
        // An empty path lists the root "/".
        string p = string.IsNullOrEmpty(path) ? "/" : path;
        return Task.Run(() =>
        {
            var list = CoreFtpFolders.List(c.Encryption, c.Host, c.Port, c.User, c.Password, p);
            // A null listing becomes an error result with Ok left false, never a successful empty
            // folder list.
            if (list == null) return new RemoteFolderListing { Error = "Connection failed. Check credentials." };
            var r = new RemoteFolderListing { Ok = true };
            r.Folders.AddRange(list);
            return r;
        });
    }

    /// <summary>An accepted invitation: the card that keeps showing and the hosting from the accept answer.</summary>
    private sealed class AcceptedInvite
    {
        /// <summary>
        /// The board card that keeps showing until a registry row with the same site name appears;
        /// Hosting is reused when an accept is retried.
        /// </summary>
        public InviteItem Card = null!;
        public CoreInviteAccept.Hosting Hosting;
    }
}
