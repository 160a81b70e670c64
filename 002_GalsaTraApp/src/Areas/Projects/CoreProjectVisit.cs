/*
 * Sends fire-and-forget visit POSTs, at most one per project per interval, and only for a
 * signed-in session and sites present in this install's config. The throttle table, send count and
 * old-server flag share one lock, because Note runs on the caller's thread while the response is
 * handled on whatever the Background delegate uses. Background and NowMs are settable fields, so
 * the dispatcher and the clock can be swapped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra.App.Areas.Projects
{
    // Core project visit signal. Each entry does a presence visit, so it stays per action.
    internal sealed class CoreProjectVisit
    {
        internal const int VisitEveryMs = 60000;   // one visit per project at most this often
        internal const string Endpoint = "/coord/visit.php";
        internal const int TimeoutMs = 15000;

        private readonly object _lk = new object();
        /// <summary>
        /// Last dispatch time per site. Keys compare case-insensitively, so "Example.com" and
        /// "example.com" share one interval.
        /// </summary>
        private readonly Dictionary<string, long> _sentMs =
            new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Once set for a user id, every later visit for that user is skipped; nothing in this
        /// class clears it, and a different user id is not blocked.
        /// </summary>
        private string _offUser;                   // user already known as an old-server case
        private int _sent;                    // visit HTTP dispatch count (guarded by _lk)

        // Runs the visit request off the calling thread.
        internal Action<Action> Background = delegate(Action work)
        {
            // Exceptions from the work are swallowed so that a failing visit does not escape on
            // the pool thread.
            ThreadPool.QueueUserWorkItem(delegate { try { work(); } catch { } });
        };

        // Monotonic clock in milliseconds.
        internal Func<long> NowMs = delegate { return Environment.TickCount64; };

        // Core-owned send count. It counts only actual visit HTTP dispatches.
        internal int Sent { get { lock (_lk) { return _sent; } } }

        // Called on a project interaction. force skips the per-project interval.
        internal void Note(string site, bool force)
        {
            if (string.IsNullOrEmpty(site)) return;
            AuthState a = CoreBoot.Session;
            if (a == null || string.IsNullOrEmpty(a.Token)) return;
            // A site not in this install's config is not sent.
            if (!KnownHere(site)) return;

            // The token and user id are read once here, so the request and any off flag use the
            // session as it was when Note was called.
            string uid = a.UserId ?? "";
            string bearer = a.Token;

            lock (_lk)
            {
                if (_offUser != null && string.Equals(_offUser, uid, System.StringComparison.Ordinal)) return;
                long now = NowMs();
                long last;
                // The time and count are recorded before the request is sent, so a failed request
                // still uses up the interval. Example: a visit sent at 10 000 ms means a call at
                // 69 999 is dropped (59 999 < 60000) and a call at 70 000 is sent.
                if (!force && _sentMs.TryGetValue(site, out last) && now - last < VisitEveryMs) return;
                _sentMs[site] = now;
                _sent++;
            }

            // Value only: no path or remote root.
            string body = "{\"site_name\":\"" + site.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
            Background(delegate
            {
                try
                {
                    ApiResponse r = RemoteApi.PostJson(Endpoint, body, bearer, TimeoutMs);
                    if (r != null && r.Ok) return;
                    // Only an old-server response marks the user off; any other failure just falls
                    // through, and a later Note retries once the interval has passed.
                    if (IsOldServer(r))
                    {
                        lock (_lk) { _offUser = uid; }   // one off state per user
                    }
                }
                catch (System.Exception ex)
                {
                    try { FO.Log("PROJECT_VISIT_FAIL " + ex.Message); } catch { }
                }
            });
        }

        private static bool KnownHere(string site)
        {
            AC c = CoreBoot.Config;
            if (c == null || c.Sites == null) return false;
            // A null config or site table counts as unknown; the key lookup runs under the shared
            // config lock.
            lock (CoreBoot.ConfigLock) { return c.Sites.ContainsKey(site); }
        }

        // Old-server case: no route, or a host 404 that does not come from HTTPAPI.
        internal static bool IsOldServer(ApiResponse r)
        {
            if (r == null) return false;
            if (r.TransportError)
            {
                if (r.TransportKind == "not_control_plane" && r.HostHttpStatus == 404)
                    return (r.HostServer ?? "").IndexOf("HTTPAPI", System.StringComparison.OrdinalIgnoreCase) < 0;
                return false;
            }
            // For a normal HTTP response, a 404 with no API code counts as an old server; a 404
            // that carries a code does not.
            return r.HttpStatus == 404 && string.IsNullOrEmpty(r.Code);
        }
    }
}
