/*
 * Caches one fetch per project-and-session key and stores the task itself, so callers that arrive
 * while a fetch runs share it. Get first checks whether the signed-in user changed. It then reuses
 * a running task or an Ok answer younger than MaxAge, or starts a new fetch wrapped by Safe. Peek
 * reads an answer that has already arrived without starting anything, and both methods run under a
 * lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// One request per session per app instance — opening the drawer again
    /// must never refetch. Keeps the task itself, so a concurrent opening
    /// joins the in-flight request instead of duplicating it. Per-session
    /// (never a global state). Forgets when the signed-in developer changes,
    /// and keeps a successful answer at most 60s.
    /// </summary>
    internal sealed class PerformanceStore
    {
        private readonly IWorkUnitsService _svc;
        private readonly Func<string> _user;
        /// <summary>
        /// Keys compare case-insensitively, so a project or session differing only in case shares
        /// an entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The user the entries belong to; it starts empty, so a first call with nobody signed in
        /// keeps the cache.
        /// </summary>
        private string _for = "";
        /// <summary>
        /// Counts every fetch started, including ones that threw synchronously or had no service.
        /// </summary>
        internal int Requests { get; private set; }
        /// <summary>
        /// Replaceable time source used both to stamp entries and to measure their age.
        /// </summary>
        internal System.Func<DateTime> Clock = () => DateTime.UtcNow;

        public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);

        private sealed class Entry
        {
            public Task<WorkUnitsAnswer> Task;
            public DateTime Utc;
        }

        public PerformanceStore(IWorkUnitsService svc, Func<string> user = null)
        {
            _svc = svc;
            _user = user;
        }

        internal IWorkUnitsService Service { get { return _svc; } }

        /// <summary>
        /// A separator character sits between the parts so different project/session splits of the
        /// same text cannot produce the same key.
        /// </summary>
        private static string Key(string project, string session) => project + "\u001E" + session;

        private void FollowUser()
        {
            // null/empty = not signed in.
            string user = "";
            try { user = _user != null ? (_user() ?? "") : ""; } catch { user = ""; }
            // The comparison is ordinal, so a user name differing only in case counts as a new
            // user and clears the cache.
            if (string.Equals(user, _for, StringComparison.Ordinal)) return; // same developer: keep
            _for = user;
            _cache.Clear();
        }

        /// <summary>The cached-or-in-flight task for this session, fetching once.</summary>
        internal Task<WorkUnitsAnswer> Get(string project, string sessionId)
        {
            lock (_cache)
            {
                FollowUser();
                var key = Key(project, sessionId);
                Entry e;
                if (_cache.TryGetValue(key, out e))
                {
                    // A completed success keeps up to MaxAge (re-opening the
                    // drawer never refetches); failures and faults are retried
                    // on the next open.
                    if (!e.Task.IsCompleted) return e.Task;
                    // Example: a fetch started at 0s that returned Ok is reused until 59.9s; from
                    // 60s, or at once if it failed, a new fetch replaces the entry.
                    var prior = e.Task.Status == TaskStatus.RanToCompletion ? e.Task.Result : null;
                    if (prior != null && prior.Ok && Clock() - e.Utc < MaxAge) return e.Task;
                }
                Task<WorkUnitsAnswer> t;
                // A service that throws synchronously becomes a failed answer; a missing service
                // or a null task falls through to NothingAsked on the next line.
                try { t = _svc != null ? _svc.GetSessionUnitsAsync(project, sessionId) : null; }
                catch (Exception ex) { t = Task.FromResult(WorkUnitsAnswer.Failed(ex.Message, "exception", 0)); }
                t = Safe(t ?? Task.FromResult(WorkUnitsAnswer.NothingAsked(sessionId)));
                Requests++;
                // The timestamp is taken when the fetch starts, so MaxAge runs from the request,
                // not from its completion.
                _cache[key] = new Entry { Task = t, Utc = Clock() };
                return t;
            }
        }

        /// <summary>The completed answer if one is already here, else null — reads
        /// WITHOUT starting a request.</summary>
        internal WorkUnitsAnswer Peek(string project, string sessionId)
        {
            lock (_cache)
            {
                FollowUser();
                Entry e;
                if (!_cache.TryGetValue(Key(project, sessionId), out e)
                    || e.Task.Status != TaskStatus.RanToCompletion) return null;
                return e.Task.Result;
            }
        }

        private static Task<WorkUnitsAnswer> Safe(Task<WorkUnitsAnswer> t)
        {
            // An already-successful task is returned unchanged, so the panel can show it
            // synchronously.
            if (t.Status == TaskStatus.RanToCompletion) return t;
            // A faulted or cancelled task, or a null result, becomes a failed answer with the base
            // exception's message, or the fixed fallback text when there is no exception, so the
            // shared task always completes successfully.
            return t.ContinueWith(x => x.Status == TaskStatus.RanToCompletion && x.Result != null
                ? x.Result
                : WorkUnitsAnswer.Failed(x.Exception != null ? x.Exception.GetBaseException().Message : "No answer from GalsaTra.", "exception", 0),
                TaskScheduler.Default);
        }
    }
}
