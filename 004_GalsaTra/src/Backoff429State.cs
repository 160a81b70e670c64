/*
 * Keeps one process-wide pause after "too many requests" replies. Every caller shares a single
 * deadline and hit count, guarded by one lock. Callers check ShouldSkip or GetRemainingMs before
 * sending, call Hit429 on each 429 reply, may pass the server's wait to ApplyServerHint, and call
 * Reset on success. Reset clears the deadline and count, so the next 429 starts again at the
 * shortest wait. Times are UTC ticks, so time-zone or daylight-saving changes do not move the
 * deadline.
 */
using System;

namespace GalsaTra
{
    /// <summary>
    /// Circuit breaker shared across all Relay callers. One 429 stops every
    /// subsequent request for progressively longer backoff windows instead of
    /// hammering forever. Reset on any successful request.
    /// </summary>
    public static class Backoff429State
    {
        private static long   _backoffUntilTicks = 0;
        private static int    _consecutive429    = 0;
        private static long   _firstHit429Ticks  = 0;
        private static readonly object _lock     = new object();

        /// <summary>
        /// Returns true if Relay callers should skip this request because we
        /// are within a 429 backoff window.
        /// </summary>
        public static bool ShouldSkip()
        {
            lock (_lock)
            {
                long now = DateTime.UtcNow.Ticks;
                // After Reset the deadline is 0, so any current tick count is later and this
                // returns false.
                return now < _backoffUntilTicks;
            }
        }

        /// <summary>
        /// Milliseconds remaining in the current backoff window, or 0 if not in one.
        /// </summary>
        public static long GetRemainingMs()
        {
            lock (_lock)
            {
                long now  = DateTime.UtcNow.Ticks;
                long rem  = _backoffUntilTicks - now;
                // A tick is 100 ns, so integer division truncates: 15,999 ticks left reports 1 ms.
                return rem > 0 ? rem / TimeSpan.TicksPerMillisecond : 0;
            }
        }

        /// <summary>
        /// Number of consecutive 429s since last success.
        /// </summary>
        public static int ConsecutiveCount { get { lock (_lock) return _consecutive429; } }

        /// <summary>
        /// Record a 429 response. Advances backoff on each subsequent hit:
        ///   1st: 60s   2nd: 120s   3rd: 300s   4th+: 900s (cap)
        /// </summary>
        public static void Hit429()
        {
            lock (_lock)
            {
                if (_consecutive429 == 0)
                    _firstHit429Ticks = DateTime.UtcNow.Ticks;
                _consecutive429++;
                // Worked example: the 3rd hit gives idx 2 and 300 s, and the 7th gives idx 6,
                // capped to 3, so 900 s.
                int idx = _consecutive429 - 1; // 0-based
                if (idx > 3) idx = 3;
                int delaySec = new[] { 60, 120, 300, 900 }[idx];
                // The new deadline counts from this hit and replaces the old one outright,
                // including a longer one set by ApplyServerHint.
                _backoffUntilTicks = DateTime.UtcNow.Ticks + delaySec * TimeSpan.TicksPerSecond;
                // A throwing log call is swallowed, and the deadline above is already stored.
                try { FO.Log("REMOTE_API_429_BACKOFF_ACTIVATE delay=" + delaySec + "s consec=" + _consecutive429); } catch {}
            }
        }

        /// <summary>Called on any successful HTTP response — reset breaker entirely.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                // Logs only when ending a real backoff, so ordinary successes write nothing.
                if (_consecutive429 > 0)
                {
                    try { FO.Log("REMOTE_API_429_BACKOFF_RESET (was consec=" + _consecutive429 + ")"); } catch {}
                }
                _consecutive429    = 0;
                _backoffUntilTicks = 0;
                _firstHit429Ticks  = 0;
            }
        }

        /// <summary>
        /// Respect an explicit Retry-After from the server (seconds) if longer
        /// than our local backoff window.
        /// </summary>
        public static void ApplyServerHint(int seconds)
        {
            // Zero or negative hints return without taking the lock.
            if (seconds <= 0) return;
            lock (_lock)
            {
                long serverUntil = DateTime.UtcNow.Ticks + seconds * TimeSpan.TicksPerSecond;
                // A hint only lengthens the wait: with 60 s left, a 120 s hint gives 120 s and a
                // 30 s hint changes nothing. The hit count is never touched here.
                if (serverUntil > _backoffUntilTicks)
                {
                    _backoffUntilTicks = serverUntil;
                    try { FO.Log("REMOTE_API_429_BACKOFF_SERVER_HINT seconds=" + seconds); } catch {}
                }
            }
        }
    }
}
