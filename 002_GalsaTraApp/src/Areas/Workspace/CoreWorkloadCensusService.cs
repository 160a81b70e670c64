/*
 * Reads a project's workload census from the server on a thread-pool task using the signed-in
 * session's token. A missing session, a failed request or an unparsable answer becomes a Nothing
 * or Failed census rather than an exception.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace
{
    /// <summary>The production census source: the project's workload digests read from the server, OFF the UI thread, under the
    /// signed-in session. Nothing to read yet (not bootstrapped, not signed in) returns <see cref="WorkloadCensus.Nothing"/>.</summary>
    internal sealed class CoreWorkloadCensusService : IWorkloadCensusService
    {
        /// <summary>Request timeout for the census read.</summary>
        public const int TimeoutMs = 20000;

        /// <summary>
        /// Returns null before boot has loaded, without a session, or if reading the session
        /// throws.
        /// </summary>
        private static string Bearer()
        {
            try
            {
                if (!CoreBoot.IsLoaded) return null;
                var s = CoreBoot.Session;
                return s != null ? s.Token : null;
            }
            catch { return null; }
        }

        /// <inheritdoc />
        public Task<WorkloadCensus> GetCensusAsync(string project)
            => Get(project, null);

        /// <inheritdoc />
        public Task<WorkloadCensus> GetCensusAsync(string project, DateTime fromUtc)
            => Get(project, fromUtc);

        /// <summary>Reads the census, from <paramref name="fromUtc"/> when given. A failed request or an unreadable answer
        /// returns a failed census.</summary>
        private Task<WorkloadCensus> Get(string project, DateTime? fromUtc)
        {
            // The token is read on the calling thread, before the work moves to the pool.
            string bearer = Bearer();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(project))
                return Task.FromResult(WorkloadCensus.Nothing());   // signed out or no project: nothing to read
            return Task.Run(() =>
            {
                ApiResponse r = null;
                try
                {
                    // The from-date overload only adds the start time to the URL; both use the
                    // same token and 20000 ms timeout.
                    r = fromUtc.HasValue
                        ? RemoteApi.GetJson(WorkloadCensusJson.Url(project, fromUtc.Value), bearer, TimeoutMs)
                        : RemoteApi.GetJson(WorkloadCensusJson.Url(project), bearer, TimeoutMs);
                }
                catch (Exception ex)
                {
                    // No response exists here, so the HTTP status is reported as 0.
                    return WorkloadCensus.Failed("GalsaTra could not read the workload study: " + ex.Message, "exception", 0);
                }
                try { return WorkloadCensusJson.Parse(r); }
                catch (Exception ex)
                {
                    // A parse failure keeps the HTTP status of the response when there is one,
                    // otherwise 0.
                    return WorkloadCensus.Failed("GalsaTra could not read the workload study: " + ex.Message, "exception", r != null ? r.HttpStatus : 0);
                }
            });
        }
    }
}
