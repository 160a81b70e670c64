/*
 * Builds the shared performance-impact service. It picks a disk queue store by platform, feeds the
 * service live option and session values through delegates, registers it with the service hub, and
 * ties its stop to shell exit before starting it. CoreTransport and FirstProjectFolder are handed
 * in as delegates, so the service calls them for each request and whenever it locates a workspace.
 */
using System;
using System.Linq;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Workload
{
    /// <summary>
    /// Construct and attach the performance-impact alpha service.
    /// </summary>
    public static class WorkloadWiring
    {
        /// <summary>
        /// THE AUTHORITY RULE, from appendix B: the control-plane transport, the bearer and the installation come from
        /// the core's own plumbing. Builds the one service the whole app shares, registers it with the hub, stops it
        /// when the shell exits and starts it. Returns the service so callers reach it directly.
        /// </summary>
        public static WorkloadService Attach(IServiceHub hub)
        {
            if (hub == null) throw new ArgumentNullException(nameof(hub));
            var opt = WorkloadDiagnosticsOption.ForApp();
            // The queue is disposable POLICY STATE, so on Windows it is sealed under the same DPAPI machine key the rest
            // of the app's policy state uses. On macOS it is a plain file; elsewhere it stays memory-only.
            IWorkloadQueueStore store = null;
            // Any failure while building a store leaves it null, so the service runs with the
            // in-memory queue instead of failing to attach.
            try
            {
                if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(CoreBoot.DataDir))
                    store = new GalsaTra.App.Services.Workload.DpapiQueueStore(CoreBoot.DataDir, Platform.Current.Secrets);
                else if (OperatingSystem.IsMacOS() && !string.IsNullOrEmpty(CoreBoot.DataDir))
                    // No DPAPI off Windows, but a file still survives the exit the in-memory queue would not.
                    store = new PlainFileQueueStore(CoreBoot.DataDir);
            }
            catch { store = null; }
            // The options hold delegates rather than values, so a later change to the measurement
            // settings, sign-in token or installation id is seen on the next read.
            var svc = new WorkloadService(new WorkloadServiceOptions
            {
                MeasureWorkUnits = () => WorkloadDiagnosticsOption.Supported && opt.MeasureWorkUnits,
                MeasureFootprint = () => opt.MeasureSessionFootprint,
                Bearer = () => CoreBoot.Session?.Token,
                InstallationId = () => CoreBoot.InstallIdValue,
                Transport = CoreTransport,
                Store = store,
                WorkspaceDir = FirstProjectFolder,
            });
            hub.Register(svc);
            // Stop the service on exit so no measurement tick or POST fires after the app's last page teardown.
            var life = hub.TryGet<IShellLifecycle>();
            // Without a lifecycle service registered, nothing here stops the service at exit.
            if (life != null) life.Exiting += () => svc.Stop();
            svc.Start();
            return svc;
        }

        /// <summary>One request over the established control-plane authority. A missing response is reported as a
        /// transport error (the retry trigger); the result exposes the HTTP status and a latency measured by a
        /// stopwatch that wraps the single call.
        /// </summary>
        internal static WorkloadHttpResult CoreTransport(string path, string body, string bearer, int timeoutMs)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ApiResponse r = null;
            // Any exception from the call is folded into a null response, so the result reports
            // status 0, an empty body and a transport error instead of throwing.
            try { r = RemoteApi.PostJson(path, body, bearer, timeoutMs); } catch { r = null; }
            // ElapsedMs is read after the call returns or throws, so a request that times out
            // reports roughly its full wait.
            return new WorkloadHttpResult
            {
                Status = r?.HttpStatus ?? 0,
                Body = r?.RawBody ?? "",
                TransportError = r == null || r.TransportError,
                // "not_control_plane" is the typed answer for a host that never reached a handler. Separated from an
                // indeterminate failure so callers can tell the two apart while the retry trigger treats both as
                // unconfirmed.
                NotControlPlane = r != null && r.TransportKind == "not_control_plane",
                // The observed host's own evidence, when present.
                HostStatus = r?.HostHttpStatus ?? 0,
                ElapsedMs = sw.Elapsed.TotalMilliseconds,
            };
        }

        /// <summary>Any configured project folder, for locating the repo root. Falls back to the data folder.</summary>
        static string FirstProjectFolder()
        {
            try
            {
                // Sites are enumerated under ConfigLock, and the first entry with a non-empty Fo
                // in dictionary order wins; a null config, no such entry, or any exception falls
                // back to the data folder.
                var cfg = CoreBoot.Config;
                if (cfg?.Sites != null)
                    lock (CoreBoot.ConfigLock)
                        foreach (var kv in cfg.Sites)
                            if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.Fo)) return kv.Value.Fo;
            }
            catch { }
            return CoreBoot.DataDir;
        }
    }
}
