/*
 * Holds one mutable context object per site name and remembers, separately for each thread, which
 * site that thread is working on. Names compare case-insensitively, so "Site" and "site" share one
 * context. SetCurrent creates the context on demand, and Current looks it up through GetOrCreate,
 * so a thread that has set a non-empty site always gets a non-null context.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    // Per-project runtime context, plus a registry of contexts keyed by site name.
    // The current site is tracked per thread.

    public class ProjectRuntimeContext
    {
        public string SiteName;
        public string LocalFolder;
        public string SyncDir;
        public string CycleId;
        public string IncidentId;
        public DateTime StartedUtc;
        public int CycleSeq;
        public string ArtifactQueueDir;
        public int CycleIncidentCount;
        public ProjectRuntimeContext() { }
    }

    public static class ProjectRuntimeContextRegistry
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, ProjectRuntimeContext> _map =
            new Dictionary<string, ProjectRuntimeContext>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Because the field is ThreadStatic, each thread starts with null and sees only the site
        /// it set itself.
        /// </summary>
        [ThreadStatic] private static string _currentSite;

        public static string CurrentSite { get { return _currentSite; } }

        // Sets the current thread's site and makes sure its context exists.
        public static void SetCurrent(string siteName)
        {
            // Null is stored as an empty string, which Current treats as no site, and no context
            // is created for it.
            _currentSite = siteName ?? "";
            if (!string.IsNullOrEmpty(_currentSite)) GetOrCreate(_currentSite);
        }
        public static void ClearCurrent() { _currentSite = null; }

        public static ProjectRuntimeContext GetOrCreate(string siteName)
        {
            if (string.IsNullOrEmpty(siteName)) return null;
            // The lock guards only the dictionary; the returned context is the same shared object
            // for every caller asking for that site.
            lock (_lock)
            {
                ProjectRuntimeContext ctx;
                if (!_map.TryGetValue(siteName, out ctx))
                {
                    ctx = new ProjectRuntimeContext { SiteName = siteName };
                    _map[siteName] = ctx;
                }
                return ctx;
            }
        }

        public static ProjectRuntimeContext Current
        {
            get { var s = _currentSite; if (!string.IsNullOrEmpty(s)) return GetOrCreate(s); return null; }
        }

        public static int SiteCount { get { lock (_lock) return _map.Count; } }
        public static List<string> SiteNames() { lock (_lock) return new List<string>(_map.Keys); }
        /// <summary>
        /// Clears every site but resets only the calling thread's current site, since that field is
        /// per thread.
        /// </summary>
        public static void ResetForTests() { lock (_lock) _map.Clear(); _currentSite = null; }
    }
}
