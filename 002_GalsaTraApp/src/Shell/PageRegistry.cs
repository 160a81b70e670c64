/*
 * Composes the shell's page table. Build runs each area's registration in a fixed order, against
 * one shared service hub and one PageTable. Each registration binds that area's interfaces to a
 * sample, Core-backed or unwired implementation, then adds its pages. The choice mostly hinges on
 * hub.SampleMode and CoreBoot.IsLoaded. Updates also consults the OS and a build flag through the
 * pure UpdatesWiring decision. Run wraps each registration, so an exception becomes one error line
 * on the table and later areas still register.
 */
using System;
using GalsaTra.App.Areas.Auth;
using GalsaTra.App.Areas.Projects;
using GalsaTra.App.Areas.Workspace;
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Services;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Areas.Timeline;
using GalsaTra.App.Areas.Updates;

namespace GalsaTra.App.Shell;

public static class PageRegistry
{
    
    /// <summary>Pure decision (view-free, testable): which Updates wiring applies. Mac-OTA is chosen ONLY on live Core + macOS + its own build gate; every other combination keeps CoreUpdatesService (WPF) / Unwired — so shipped behavior is unchanged unless the gate is compiled in.</summary>
    internal static UpdatesWiringKind UpdatesWiring(bool sampleMode, bool coreLoaded) => UpdatesWiring(sampleMode, coreLoaded, false);

    /// <summary>
    /// Sample mode wins over everything, then a missing Core, then the Mac flag. For example,
    /// (false, true, true) gives Mac, (false, false, true) gives Unwired because the flag is never
    /// consulted without Core, and (true, false, false) gives Sample.
    /// </summary>
    internal static UpdatesWiringKind UpdatesWiring(bool sampleMode, bool coreLoaded, bool macOta)
    {
            // Checked first, so a sample run never reaches the Core or Mac branches even when Core
            // happens to be loaded.
            if(sampleMode) return UpdatesWiringKind.Sample;
        if(!coreLoaded) return UpdatesWiringKind.Unwired;
        return macOta ? UpdatesWiringKind.Mac : UpdatesWiringKind.Core;
    }

    /// <summary>
    /// Registers both Auth services unconditionally, each chosen by AuthWiring from the sample
    /// flag, then adds the sign-in page under this area.
    /// </summary>
    private static void RegisterAuth(AreaRegistration area)
    {
        // Every area reads the same hub through its AreaRegistration, so services registered here
        // are visible to the areas that run after it.
        var hub = area.Hub;
        hub.Register<IAuthService>(AuthWiring.AuthService(hub.SampleMode));
        hub.Register<IVaultSourceFactory>(AuthWiring.VaultSources(hub.SampleMode));
        area.Add(new SignInPage());
    }

    /// <summary>
    /// Binds the projects source only if none exists yet, so an earlier area's binding is kept. The
    /// run-mode Core service receives the status bar if one is already registered (TryGet may hand
    /// it null).
    /// </summary>
    private static void RegisterProjects(AreaRegistration area)
    {
        var hub = area.Hub;
        // IProjectsService is the ONE injected projects source (DIP/LSP). Sample mode
        // binds the scripted fake; run mode binds CoreProjectsService — the real domain
        // behind the kernel FacadePort, available once CoreBoot has eagerly opened the vault.
        // Unwired when the Core didn't come up (bad passphrase denied, or shell-only): the
        // shell stays up, mirroring IAuthService.CanSignIn's posture. Registered only when
        // absent, so adopting this area alone (before Auth) is still correct.
        if (!hub.Has<IProjectsService>())
            hub.Register<IProjectsService>(!hub.SampleMode
                ? (CoreBoot.IsLoaded
                    ? new CoreProjectsService(hub.TryGet<IStatusBar>())
                    : new UnwiredProjectsService())
                : new SampleProjectsService());
        // Both project pages are added after the service binding, in both modes.
        area.Add(new ProjectsPage());
        area.Add(new NewProjectPage());
    }

    /// <summary>
    /// Unlike Projects, none of these registrations check hub.Has first; each runs whatever an
    /// earlier area bound.
    /// </summary>
    private static void RegisterWorkspace(AreaRegistration area)
    {
        // CoreWorkspaceService is handed the hub itself, while the census, capacity and coworking
        // Core services below take no arguments.
        var hub = area.Hub;
        // IWorkspaceService is the ONE injected workspace source (DIP/LSP) — same story as
        // IProjectsService above, but the Core backing is asymmetric on purpose: project
        // detail/episodes/files already exist as Core queries (StoredItemQueries.WorkspaceForProject);
        // only per-child staff names are not Core-computable yet (deferred, see the service file).
        hub.Register<IWorkspaceService>(!hub.SampleMode
            ? (CoreBoot.IsLoaded
                ? new CoreWorkspaceService(hub)
                : new UnwiredWorkspaceService())
            : new SampleWorkspaceService());
        // The workspace spine is a CHILD of the project implicitly; guardianship
        // replaces the project selector with a removable child card (a single
        // registered IProjectHeader is the opt-in). Workspace registers its own
        // concrete header up front — the child card.
        hub.Register<IProjectHeader>(new ProjectHeader());
        // Reusable workload-census source (item 7) — injected as the ONE census source
        // (mirrors the IWorkspaceService above). Core-backed in run mode (CoreWorkloadCensusService,
        // protocol-bound; degrades to NotConfigured when the child is no one's manifest), scripted
        // in sample mode.
        hub.Register<IWorkloadCensusService>(!hub.SampleMode
            ? new CoreWorkloadCensusService()
            : new SampleWorkloadCensusService());
        // Cross-employer "Your work today" source (item 11; mirrors the census wiring
        // above). Core-backed in run mode (CoreContributorsCapacityService, protocol-bound,
        // whole census ONCE then in-memory filter/date-scope); scripted in sample mode.
        hub.Register<IContributorsCapacityService>(!hub.SampleMode
            ? new CoreContributorsCapacityService()
            : new SampleContributorsCapacityService());
        // Coworking state — the two-toggle consent hierarchy + observer header
        // visibility (coworking/23 §1/§4). Core-backed in run mode; an in-memory
        // service in sample mode (the BOUND style), sharing ONE instance between
        // the Connect (Workspace) and Lobby (Conversations) halves.
        hub.Register<ICoworkingPrefService>(!hub.SampleMode
            ? new CoreCoworkingPrefService()
            : new SampleCoworkingPrefService());
        // Coworking assignments follow the same sample-or-Core split as the preference service
        // above; run mode does not consult CoreBoot.IsLoaded for it.
        hub.Register<ICoworkingAssignmentsService>(!hub.SampleMode
            ? new CoreCoworkingAssignmentsService()
            : new SampleCoworkingAssignmentsService());
        // Visible history/audit (coworking/47 S4.24–26): the per-child receipt
        // service. Core-backed in run mode (CoreCoworkingActivityService —
        // activities + transition projection + signals); scripted sample so the
        // staging harness renders the receipt without a vault.
        hub.Register<ICoworkingActivityService>(!hub.SampleMode
            ? new CoreCoworkingActivityService()
            : new SampleCoworkingActivityService());
        // The tab gate has a single implementation, registered in both modes.
        hub.Register<IProjectTabGate>(new ProjectTabGate());
        // Five pages are added in this order, all under the Workspace area.
        area.Add(new OverviewPage());
        area.Add(new CoworkingTabPage());
        area.Add(new InsightsPage());
        area.Add(new ConnectionsPage());
        area.Add(new SettingsPage());
    }

    /// <summary>
    /// Run-mode services here are registered as lambdas over the hub h, so the transport lookup
    /// happens inside the lambda rather than when this method runs. When neither the hub nor a
    /// loaded Core supplies a transport, the resolved value is null.
    /// </summary>
    private static void RegisterManifest(AreaRegistration area)
    {
        // Unlike Projects and Account, these registrations carry no Has guard, except the unread
        // badge.
        var hub = area.Hub;
        // IManifestService is the ONE injected manifest source (DIP/LSP) — same story as
        // IProjectsService above. Sample mode binds the fake; run mode binds ManifestService
        // itself over the hub's IManifestTransport, falling back to a local CoreManifestTransport
        // once CoreBoot is loaded (no transport otherwise).
        if(hub.SampleMode)
            hub.Register<IManifestService>(new SampleManifestService());
        else
            hub.Register<IManifestService>(h => new ManifestService(
                h.TryGet<IManifestTransport>() ?? (CoreBoot.IsLoaded ? new CoreManifestTransport() : null)));
        // Core unread-request source (badge) — Core-only by design.
        if(!hub.SampleMode && CoreBoot.IsLoaded && !hub.Has<IManifestUnread>())
            hub.Register<IManifestUnread>(new CoreManifestUnread());
        // The request store has one implementation, registered in both modes.
        hub.Register<IManifestRequests>(new ManifestRequests());
        // Agent memory: scripted in sample mode; in run mode the transport is resolved
        // the same way, on each use.
        if(hub.SampleMode)
            hub.Register<IAgentMemoryService>(new SampleAgentMemoryService());
        else
            hub.Register<IAgentMemoryService>(h => new AgentMemoryService(
                () => h.TryGet<IManifestTransport>() ?? (CoreBoot.IsLoaded ? new CoreManifestTransport() : null)));
        // The cloud service receives two resolvers, one for the transport and one for
        // CoreBoot.UserId, so both are read when the service invokes them rather than captured
        // now.
        if(hub.SampleMode)
            hub.Register<IMemoryCloudService>(new SampleMemoryCloudService());
        else
            hub.Register<IMemoryCloudService>(h => new MemoryCloudService(
                () => h.TryGet<IManifestTransport>() ?? (CoreBoot.IsLoaded ? new CoreManifestTransport() : null),
                () => CoreBoot.UserId));
        // The chronicle exists in run mode only.
        if(!hub.SampleMode)
            hub.Register<IChronicleService>(h => new ChronicleService(
                () => h.TryGet<IManifestTransport>() ?? (CoreBoot.IsLoaded ? new CoreManifestTransport() : null)));
        // In sample mode nothing is registered under IChronicleService; the Planning and Rules
        // pages are still added in both modes.
        area.Add(new PlanningPage());
        // The Rules page — same injected-service route.
        area.Add(new RulesPage());
    }

    /// <summary>
    /// The account and report services and the options are each bound only when absent. Any earlier
    /// binding is the one the sign-out subscription below attaches to.
    /// </summary>
    private static void RegisterAccount(AreaRegistration area)
    {
        var hub = area.Hub;
        // The profile records BEHIND the injected seams — a call site is the same in both
        // worlds; changing world = registering the other service. No `_sampleMode ? sample : core`
        // ternary in any Account page (SOLID), and no lazy Core acquisition in a Core body
        // (neg-25)
        if (!hub.Has<IAccountService>())
            hub.Register<IAccountService>(!hub.SampleMode
                ? new CoreAccountService()
                : new SampleAccountService(SampleAccountService.Scenario.Full));
        // Same guard as the account service: an existing IReportService is left untouched.
        if (!hub.Has<IReportService>())
            hub.Register<IReportService>(!hub.SampleMode
                ? new CoreReportService()
                : new SampleReportService());
        // Environment-dependent options are filled in by WHOEVER boots this area with the
        // requirement unmet (boot-order robust), so the page reads them without ever branching
        // on sample mode:
        //   ForSample — no program to manage (nothing installed; account/entitlement unknown)
        //   ForApp    — the real thing (managed via the shortcut store; account+entitlement from Core)
        if (!hub.Has<AccountOptions>())
            hub.Register<AccountOptions>(h => h.SampleMode
                ? AccountOptions.ForSample()
                : AccountOptions.ForApp());

        // Report action state — the in-app feedback modal for bug/feature/plan-alignment.
        var rep = new ReportContext();
        // The navigator is looked up once here and may be null if no earlier code registered one.
        rep.Attach(hub.TryGet<INavigator>());
        // Registered under its concrete type ReportContext, inferred from the argument.
        hub.Register(rep);

        // Sign-out ends the session there, so it ends here too: the protected pages refuse
        // access and push their assistant route (20.12 5a), which would strand the returning
        // account inside the assistant. Route to the experience's front door instead (19.0).
        hub.Get<IAccountService>().SignedOut += () => hub.TryGet<INavigator>()?.Open("Auth");

        // The account page and the report modal page are added after all Account services are in
        // place.
        area.Add(new AccountPage());
        area.Add(new ReportPage());       // "Report an incident or feature" modal page
    }

    /// <summary>
    /// In both modes the conversation and suggestions roles are filled by one shared object. The
    /// request store and drafts are registered identically after the mode split.
    /// </summary>
    private static void RegisterSyndication(AreaRegistration area)
    {
        // Three new services behind DIP seams — the section files stay NON-authoritative.
        var hub = area.Hub;
        // One SampleSyndicationService instance is passed into SampleConversationCodes, so the
        // codes publisher reads the same scripted conversations the page shows.
        if (hub.SampleMode)
        {
            // The four conversation scenarios (39 §6) — the sample service owns the
            // scripted set so the request-backed contact shortcut and the code
            // publisher stay coherent with each other
            var syndication = new SampleSyndicationService(GalsaTra.App.Areas.Syndication.SampleScenario.Full);
            hub.Register<ISyndicationService>(syndication);
            // The host string is passed verbatim to the sample codes publisher.
            hub.Register<IConversationCodes>(new SampleConversationCodes(syndication, "www.example.com"));
            hub.Register<ISuggestionsService>(new SampleSuggestionsService());
            // Storage-ignorant sample file source: full chip lifecycle without
            // opening dialogs, reading real files, or persisting anything
            hub.Register<ISyndicationFiles>(new SampleSyndicationFiles());
        }
        else
        {
            // CoreSyndicationService.TryCreate FIRST: it opens the shell vault and returns null
            // (typed reason — never a guessed host/contact shape) when the kernel isn't
            // reachable. The Unwired variant then keeps the page on its shipped behavior
            // (host QuickAdd still accepts a typed host; conversation surfaces stay empty),
            // so a kernel-absent environment degrades identically to today instead of
            // crashing the area.
            string coreWhy;
            // coreWhy is filled by the out parameter and read only in the null branch, where it
            // becomes part of the logged line.
            var core = CoreSyndicationService.TryCreate(out coreWhy);
            if (core is not null)
            {
                // The same Core object is registered under both interfaces, so suggestions and
                // conversations share one instance and one vault connection.
                hub.Register<ISyndicationService>(core);
                hub.Register<ISuggestionsService>(core);
            }
            else
            {
                // Not silent: the conversation surfaces stay empty, and the reason must be
                // visible to whoever is looking.
                try { FO.Log("SYNDICATION (app): core not bound, conversations unavailable: " + coreWhy); }
                catch { }
                // A single unwired object also backs both interfaces, mirroring the Core branch so
                // consumers see a consistent pair.
                var unwired = new UnwiredSyndicationService();
                hub.Register<ISyndicationService>(unwired);
                hub.Register<ISuggestionsService>(unwired);
            }
            // Storage-backed files are registered in run mode whether or not the Core service came
            // up.
            hub.Register<ISyndicationFiles>(new StorageSyndicationFiles());
            // Code PUBLISHER: always the real Core seam — CoreConversationCodes guards the
            // one-use code contract at the seam itself.
            hub.Register<IConversationCodes>(new CoreConversationCodes());
        }
        // INVARIANT 5: requests come ONLY from the core candidate read (39 §3.4) —
        // the request store is a thin, storage-ignorant driver over that seam
        hub.Register<IConversationsRequests>(new ConversationsRequests());
        // Drafts are registered under their concrete type in both modes.
        hub.Register(new ConversationDrafts());
        area.Add(new ConversationsPage());  // Conversations (syndication (28 §3.4.2)) — nav.json entry
    }

    /// <summary>
    /// Both custodians, activity and work units, are created once. Each is shared between its own
    /// registration and the model or store built on it, so those wrappers and other consumers
    /// operate on the same instance.
    /// </summary>
    private static void RegisterTimeline(AreaRegistration area)
    {
        // Registration order here puts each custodian before the wrapper that receives it.
        var hub = area.Hub;
        // Items 24/25's custody — activity with IMMUTABLE assessment snapshots (one project
        // identity; same per-project call sites, custodian chosen here)
        IActivityService activity = hub.SampleMode
            ? new SampleActivityService(SampleActivityScenario.Full)
            : new CoreActivityService();
        // Registered under its declared type IActivityService, from the local variable's static
        // type.
        hub.Register(activity);
        // In sample mode the user-id resolver is null. In run mode it reads CoreBoot.UserId on
        // each call, not once at registration.
        hub.Register(new ActivityModels(activity, hub.SampleMode ? null : new Func<string>(() => CoreBoot.UserId)));
        // The request queue has one implementation for both modes.
        hub.Register<IActivityRequests>(new ActivityRequests());
        IWorkUnitsService workUnits = hub.SampleMode
            ? new SampleWorkUnitsService()
            : new CoreWorkUnitsService();
        // Registered as IWorkUnitsService, the local's declared type.
        hub.Register(workUnits);
        // Same null-versus-live user-id resolver pattern as ActivityModels above.
        hub.Register(new PerformanceStore(workUnits, hub.SampleMode ? null : new Func<string>(() => CoreBoot.UserId)));
        // Timeline is the chronological READ projection over items 24/25/26/27's custodians
        // (no table of its own — the read-projection contract, D.TL.2). Sample = the same
        // scenario set the per-item queues carry
        hub.Register<ITimelineService>(hub.SampleMode
            ? new SampleTimelineService(SampleTimelineScenario.Full)
            : new CoreTimelineService());
        // Only the Activity page is added, after all four Timeline services.
        area.Add(new ActivityPage());
    }

    /// <summary>
    /// Chooses one updates service and one matching prompt store per wiring kind. The indicator and
    /// page are registered in every case, and the Mac health check is armed only when a Mac config
    /// exists.
    /// </summary>
    private static void RegisterUpdates(AreaRegistration area)
    {
        var hub = area.Hub;
        // Manual update check + prominent indicator. Sample reproduces the note's pack
        // deterministically (local date = the pack's); Core = real check when configured, else
        // honest not-configured posture (the sidebar F5 indicator tells the truth everywhere).
        bool sample = hub.SampleMode;
        // Read once, so the Mac gate below and the wiring decision see the same Core state.
        bool coreLoaded = CoreBoot.IsLoaded;
        // Mac OTA engine (manifest/46 Mac-OTA P4) — the ONE source of "macOtaOn" for both the
        // service and the page. Non-null ⇒ produce the isolated MacUpdatesService; otherwise
        // the WPF posture below. macOS-guarded: off-Mac the flag reads off. Health-arms only
        // when the engine is on.
        GalsaTra.App.Areas.Updates.MacOtaConfig macOtaCfg = null;
        // Short-circuit order means the build-flag probe runs only for a live-Core run on macOS.
        // FromBuild may still yield null, in which case the wiring falls back to Core.
        if (!sample && coreLoaded && OperatingSystem.IsMacOS()
            && GalsaTra.App.Areas.Updates.MacOtaConfig.BuildFlagOn(typeof(PageRegistry).Assembly))
            macOtaCfg = GalsaTra.App.Areas.Updates.MacOtaConfig.FromBuild(typeof(PageRegistry).Assembly, CoreBoot.DataDir);
        // The Mac decision is just whether a config was produced. For example, macOS with Core
        // loaded and the flag on, but FromBuild returning null, yields Core.
        var updatesWiring = UpdatesWiring(sample, coreLoaded, macOtaCfg != null);
        switch (updatesWiring)
        {
            // Sample pairs the scripted service with an in-memory prompt store whose clock is the
            // sample's local now converted to UTC, so both read the same instant.
            case UpdatesWiringKind.Sample:
                hub.Register<IUpdatesService>(new SampleUpdatesService(UpdatesSampleScenario.UpToDate));
                hub.Register<IUpdatePromptStore>(new MemoryUpdatePromptStore(
                    () => SampleUpdatesService.SampleNowLocal.ToUniversalTime()));   // INV.14
                break;
            // macOtaCfg is non-null here by construction, since Mac is chosen only when it was
            // produced.
            case UpdatesWiringKind.Mac:
                // Prompt store: in memory (no WPF %APPDATA%) — the page convention is
                // deliver-ONCE + stay silent, so a remembered deferral can't re-pop.
                hub.Register<IUpdatesService>(new MacUpdatesService(macOtaCfg));
                // No clock argument here, unlike the sample store above.
                hub.Register<IUpdatePromptStore>(new MemoryUpdatePromptStore());
                break;
            case UpdatesWiringKind.Core:
                // Reaching Core means sample is false, so ForThisProcess always receives false
                // here. A config from WinOtaStartup takes precedence over it.
                var otaCfg = WinOtaStartup.Config ?? WinOtaConfig.ForThisProcess(sample);   // shipped posture
                hub.Register<IUpdatesService>(new CoreUpdatesService(ota: otaCfg));
                // Prompt store: WPF %APPDATA% timestamp when installed (legacy posture, byte-identical);
                // MEMORY default when not (page convention: deliver once, stay silent).
                hub.Register<IUpdatePromptStore>(
                    otaCfg.Enabled
                        ? new CoreUpdatePromptStore()
                        : new MemoryUpdatePromptStore());
                break;
            // Only Unwired reaches default, given the four enum values.
            default:
                hub.Register<IUpdatesService>(new UnwiredUpdatesService());
                hub.Register<IUpdatePromptStore>(new MemoryUpdatePromptStore());   // INV.9 (deliver once, this run only)
                break;
        }
        // Indicator and page are registered whatever the wiring.
        hub.Register<IUpdateIndicator>(new UpdateIndicator());
        area.Add(new UpdatesPage());
        // Armed after the service and page registrations, and only on the Mac path.
        if (macOtaCfg != null) GalsaTra.App.Areas.Updates.MacOtaHealth.Arm(macOtaCfg);
    }
    
    /// <summary>Builds the active-mode PageTable: brings up the services (which registers their pages), then merges each service's own page set. Areas register in a FIXED order (DEFENSIVE REBIND) so a duplicate route ("Auth") always belongs to the first — same winner as the WPF MainWindow registration order. Composition (ServicesShell) runs Timeline before Updates so nav.json's "Timeline"/"Updates" entries find theirs.</summary>
    public static PageTable Build(IServiceHub hub)
    {
            // All Run calls write into this single table; order decides which area's route wins
            // when two register the same one.
            var table = new PageTable();
            // Auth comes first, so its service registrations precede the guarded Has checks in
            // Projects and Account.
            Run(table, hub, "Auth", RegisterAuth);    // before Projects: Projects still guards its own registration (DIP), so reordering earlier/later never desyncs
            Run(table, hub, "Projects", RegisterProjects);
            Run(table, hub, "Workspace", RegisterWorkspace);
            Run(table, hub, "Manifest", RegisterManifest);
            Run(table, hub, "Account", RegisterAccount);
            Run(table, hub, "Syndication", RegisterSyndication);
            Run(table, hub, "Timeline", RegisterTimeline);   // Area 11 (before Updates: nav.json order)
            Run(table, hub, "Updates", RegisterUpdates);
            // Registration errors are not thrown from here; they are on the returned table.
            return table;
    }
    
    /// <summary>Merges each registration into the table one at a time (see the caller). A registration that throws at setup can never take down shell composition: any partial routes it registered first still merge (so its page surfaces), followed by one one-line skip entry on the table's own error channel — never the dev-only FO log.</summary>
    internal static PageTable BuildFrom(IServiceHub hub, System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, System.Action<AreaRegistration>>> registrations)
    {
            // Areas run in the enumeration order of registrations, each key used as the area name
            // in error lines.
            var table = new PageTable();
            foreach(var kv in registrations)
                Run(table, hub, kv.Key, kv.Value);
            return table;
    }
    
    private static void Run(PageTable table, IServiceHub hub,
        string area, System.Action<AreaRegistration> register)
    {
            // Each area gets a fresh AreaRegistration bound to the shared hub and table, so pages
            // it adds before a throw are already in the table.
            var registration = new AreaRegistration(area, hub, table);
            // A throw ends only this area's registration; the caller proceeds to the next area.
            // For example, "Area Manifest: registration threw InvalidOperationException: …" would
            // be recorded.
            try
            {
                register(registration);
            }
            catch(System.Exception ex)
            {
                // Setup threw mid-way: the routes added before the throw survive below
                // (partial-crash resistance), but the area's page population is INCOMPLETE —
                // say so, in one line, where the shell surfaces it.
                table.AddError(string.Concat("Area ", area, ": registration threw ",
                    ex.GetType().Name, ": ", ex.Message));
            }
    }
    
    /// <summary>Which Updates wiring applies (manifest/46 Mac-OTA P4). Machine gates only; the Mac engine path requires the SEPARATE build gate → byte-identical WPF/Unwired (INV.15).</summary>
    internal enum UpdatesWiringKind { Sample, Core, Unwired, Mac }
}
