/*
 * Walks a process's ancestry through any IProcessTree, using only ParentPid and StartTimeUtc, so
 * every platform shares the same stopping rules.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    /// <summary>
    /// The platform-independent part of the process tree: the ancestor walk.
    /// </summary>
    static class ProcessTreeCommon
    {
        /// <summary>All NON-self ancestors (at most max deep), climbing parent by parent. An ancestor
        /// that started later than its child is a reused pid → stop. If the caller passed
        /// `max` &lt;= 0, the cap is 64.</summary>
        internal static int[] Ancestors(IProcessTree t, int pid, int max)
        {
            var outP = new List<int>();
            // Because the start pid is already in the set, a parent chain that loops back to it
            // stops instead of repeating.
            var seen = new HashSet<int> { pid };     // loop guard
            int child = pid;
            DateTime childStart = t.StartTimeUtc(child);
            while (outP.Count < (max <= 0 ? 64 : max))
            {
                int parent = t.ParentPid(child);
                // ParentPid returns 0 or less when the parent is unknown, and that ends the walk.
                if (parent <= 0 || !seen.Add(parent)) break;
                // Example: a child started at 10.0 s and a parent at 12.0 s gives 12.0 > 11.0, so
                // the walk stops; a parent at 10.8 s lets it go on. Unknown times skip the check.
                DateTime parStart = t.StartTimeUtc(parent);
                // "Parent must be older than child": a recycled pid whose StartTime is newer than
                // the child's would otherwise become a claimant.
                if (childStart != DateTime.MinValue && parStart != DateTime.MinValue
                                                    && parStart > childStart.AddSeconds(1))
                    break;
                outP.Add(parent);
                child = parent;
                childStart = parStart;
            }
            // The order is nearest parent first, and the start pid is never included.
            return outP.ToArray();
        }
    }
}
