/*
 * Contract for fetching a project's WorkloadCensus. The dated overload falls back to the undated
 * one, so an implementation only has to supply GetCensusAsync(project).
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace
{
    // The program page's questions about a project's workload census: counts in,
    // counts out.
    internal interface IWorkloadCensusService
    {
        Task<WorkloadCensus> GetCensusAsync(string project);

        // The census from a given start. By default the start is ignored and the
        // default window is returned, so earlier implementations stay unchanged.
        public Task<WorkloadCensus> GetCensusAsync(string project, DateTime fromUtc)
            => GetCensusAsync(project);
    }
}
