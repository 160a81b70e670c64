/*
 * Builds the coworking side of a live session and attaches it to the hub. The agent host runs the
 * claude/codex CLIs under the operator's choices (AgentCapacityOption), the machine governor, the
 * task containment of this system and the isolation backends of this machine. The runner announces
 * this computer on the projects the account sees, takes the leases the sites send, asks the owner
 * to start them, runs them through the host and posts the outcome back; it is registered as the
 * start, release and running boxes the Coworking page uses. The recipe worker claims small recipe
 * runs (lint, hashes) and posts their results. Both tick on background timers that stop at shell
 * exit. The core's dispatch signing hooks are set here from this computer's device key, so orders
 * and deliveries are signed with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Services.AgentHost.Isolation;
using GalsaTra.App.Services.DeviceIdentity;
using GalsaTra.App.Services.Governor;
using GalsaTra.App.Services.Observation;
using GalsaTra.App.Shell;
using GalsaTra.App.Services.Coworking;

namespace GalsaTra.App.Services.AgentHost;

public static class CoworkingWiring
{
    /// <summary>How often the runner looks for leases and answers.</summary>
    public static readonly TimeSpan RunnerTick = TimeSpan.FromSeconds(10);
    /// <summary>How often the recipe worker is asked whether a claim is due.</summary>
    public static readonly TimeSpan RecipeTick = TimeSpan.FromSeconds(30);

    /// <summary>The person reference of an account: "usr_" and its 16-hex id; null when signed out.</summary>
    public static string? PersonRef(string userId)
    {
        string id = (userId ?? "").Trim().ToLowerInvariant();
        if (id.Length == 0) return null;
        return id.StartsWith("usr_", StringComparison.Ordinal) ? id : "usr_" + id;
    }

    public static CoworkingRunner Attach(IServiceHub hub)
    {
        if (hub == null) throw new ArgumentNullException(nameof(hub));
        string data = CoreBoot.DataDir ?? "";
        var env = new SystemEnvironment();
        var capacity = AgentCapacityOption.ForApp();
        var locator = new PathProviderLocator(env);

        var host = new AgentHostService(new AgentHostOptions
        {
            WorkRoot = Path.Combine(data, "coworking", "work"),
            Locator = locator,
            Policy = capacity,
            Governor = new ResourceGovernor(),
            Containment = TaskContainment.ForThisSystem(),
            Isolation = new IsolationGate(IsolationBackends.ForThisMachine(env, WslDedicatedConfig.Load(data), ProviderReadiness.Credential)),
            Env = env,
        });

        var client = new CoworkingClient(Post, Bearer, () => CoreBoot.InstallIdValue)
        {
            Get = (pathAndQuery, bearer, timeoutMs) => Result(() => RemoteApi.GetJson(pathAndQuery, bearer, timeoutMs)),
        };

        // This computer's device key signs the orders proposed here and the runner's answers,
        // under the certificate the cloud gives its public key.
        string os = OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsWindows() ? "windows" : "linux";
        var device = DeviceKey.Load(Path.Combine(data, "coworking"));
        DispatchSigning.Signer = bytes => new[] { device.CertificateId, device.Sign(bytes) };
        DispatchSigning.DevcertId = () => device.CertificateId;
        DispatchSigning.Register = site => device.Certified(client.Device(site, device.PublicKeySpki, Environment.MachineName, os));

        var runner = new CoworkingRunner(new CoworkingRunnerOptions
        {
            Client = client,
            Host = host,
            Pin = new LeaseKeyPin(Path.Combine(data, "coworking", "lease_key_pin.json")),
            Policy = capacity,
            Sites = Sites,
            Participates = _ => !capacity.Paused,
            Providers = () => AgentProviders.Detect(locator, null),
            InstallationId = () => CoreBoot.InstallIdValue,
            UserRef = () => CoreBoot.IsSignedIn ? PersonRef(CoreBoot.UserId) : null,
            Os = os,
            Log = s => { try { FO.Log("COWORKING " + s); } catch { } },
            Sign = bytes => { var f = DispatchSigning.Signer; var r = f?.Invoke(bytes); return r != null && r.Length > 1 ? r[1] : null; },
            DevcertId = () => DispatchSigning.DevcertId?.Invoke(),
            EnsureDevice = site => DispatchSigning.Register?.Invoke(site) ?? DispatchSigning.Ready,
        });
        hub.Register<ICoworkingStartBox>(runner);
        hub.Register<ICoworkingReleaseBox>(runner);
        hub.Register<ICoworkingRunningBox>(runner);
        hub.Register(runner);
        hub.Register(host);
        GalsaTra.App.Areas.Dispatch.AgentTaskWiring.Attach(hub, client);

        var recipes = new RecipeWorkerLoop(new RecipeEngine { WorkRoot = Path.Combine(data, "coworking", "recipes") },
            (path, body, bearer, timeoutMs) => Post(path, body, bearer, timeoutMs), Bearer, () => CoreBoot.InstallIdValue);

        int ticking = 0;
        var runTimer = new Timer(_ =>
        {
            if (!CoreBoot.IsSignedIn || Interlocked.Exchange(ref ticking, 1) == 1) return;
            try { runner.Tick(); }
            catch (Exception e) { try { FO.Log("COWORKING tick " + e.GetType().Name); } catch { } }
            finally { Volatile.Write(ref ticking, 0); }
        }, null, RunnerTick, RunnerTick);
        var recipeTimer = new Timer(_ => { try { recipes.Tick(DateTime.UtcNow); } catch { } }, null, RecipeTick, RecipeTick);

        var lc = hub.TryGet<IShellLifecycle>();
        if (lc != null)
            lc.Exiting += () =>
            {
                try { runTimer.Dispose(); } catch { }
                try { recipeTimer.Dispose(); } catch { }
            };
        return runner;
    }

    private static string Bearer() => CoreBoot.Session?.Token;

    /// <summary>One POST to the control plane through the core's RemoteApi.</summary>
    internal static CoworkingHttpResult Post(string path, string body, string bearer, int timeoutMs) =>
        Result(() => RemoteApi.PostJson(path, body, bearer, timeoutMs));

    private static CoworkingHttpResult Result(Func<ApiResponse> call)
    {
        ApiResponse r;
        try { r = call(); } catch { r = null; }
        return new CoworkingHttpResult
        {
            Status = r?.HttpStatus ?? 0,
            Body = r?.RawBody ?? "",
            TransportError = r == null || r.TransportError,
        };
    }

    // The projects the signed-in account sees: the runner announces this computer on each.
    private static IEnumerable<string> Sites()
    {
        AC cfg = CoreBoot.Config;
        if (cfg == null) return Array.Empty<string>();
        lock (CoreBoot.ConfigLock) return new List<string>(ObservationService.VisibleSites(cfg, CoreBoot.UserId));
    }
}
