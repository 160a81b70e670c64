/*
 * Keeps process-wide sleep and wake state behind one lock. Feed routes each power change to
 * RecordSuspend or RecordResume, which record times and counts, and a resume closes the open
 * suspend into a bounded history of sleep spans. NoteUnobservedGap can add spans to that history
 * too. SleptSecondsBetween clips and merges the spans to measure sleep within a window, and
 * IsRecentResume and DemoteIfRecentResume let callers soften errors logged shortly after waking.
 * Logging and subscriber calls run outside the lock, and failures there are swallowed.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra
{
    public static class PowerEventTracker
    {
        /// <summary>
        /// Seconds after a resume during which IsRecentResume() holds and error levels are demoted.
        /// </summary>
        public const int RESUME_QUIET_WINDOW_S = 120;
        /// <summary>
        /// Only the newest 32 spans are kept, removed from the front, so sleep recorded before them
        /// no longer counts in SleptSecondsBetween.
        /// </summary>
        public const int HISTORY_MAX = 32;
        private static DateTime _lastResumeUtc = DateTime.MinValue;
        private static DateTime _lastSuspendUtc = DateTime.MinValue;
        private static int _resumeCount = 0;
        private static int _suspendCount = 0;
        private static bool _subscribed = false;
        private static readonly object _lock = new object();
        /// <summary>
        /// Set by a suspend and cleared by the next resume, so a resume with no suspend open since
        /// the last resume adds no span.
        /// </summary>
        private static DateTime _openSuspendUtc = DateTime.MinValue;
        private static readonly List<Span> _history = new List<Span>();

        public static event Action<DateTime> Resumed;

        /// <summary>
        /// When set, IsRecentResume reads the clock from here; if it throws, the system clock is
        /// used instead.
        /// </summary>
        public static Func<DateTime> TestUtcNow;

        private static DateTime Now()
        {
            var fn = TestUtcNow;
            if (fn != null) { try { return fn(); } catch { } }
            return DateTime.UtcNow;
        }

        public static void Init()
        {
            lock (_lock)
            {
                if (_subscribed) return;
            }
        }

        public static void Feed(PowerChange change, DateTime utc)
        {
            try
            {
                // Any change other than Suspend is recorded as a resume.
                if (change == PowerChange.Suspend) RecordSuspend(utc);
                else RecordResume(utc);
            }
            catch (Exception exHandler) { try { FO.Log("POWER_EVENT_HANDLER_ERR ex=" + exHandler.Message); } catch { } }
        }

        public static bool AgentSessionLive()
        {
            try
            {
                // A live session means at least one project id in the snapshot; any exception
                // reads as not live.
                var snap = AgentGrantStore.SnapshotLiveProjectIds();
                return snap != null && snap.Count > 0;
            }
            catch { return false; }
        }

        internal static void RecordSuspend(DateTime utc)
        {
            int count;
            // The count is taken inside the lock so the logged count belongs to this event.
            lock (_lock) { _lastSuspendUtc = utc; _openSuspendUtc = utc; count = ++_suspendCount; }
            try { FO.Log("POWER_EVENT suspend utc=" + utc.ToString("o")); } catch { }
            try { SnLog.Emit("system", "power_mode_suspend", EventClass.Observed, EventLevel.Info, null, null, "power_mode_suspend", null, 0, new Dictionary<string,object> { { "utc", utc.ToString("o") }, { "suspend_count", count } }); } catch { }
        }

        internal static void RecordResume(DateTime utc)
        {
            int count;
            DateTime lastSuspend;
            lock (_lock)
            {
                _lastResumeUtc = utc;
                count = ++_resumeCount;
                // An open suspend stamped later than this resume adds no span but is still
                // cleared.
                if (_openSuspendUtc != DateTime.MinValue && _openSuspendUtc <= utc)
                    AddLocked(_openSuspendUtc, utc);
                _openSuspendUtc = DateTime.MinValue;
                lastSuspend = _lastSuspendUtc;
            }
            try { FO.Log("POWER_EVENT resume utc=" + utc.ToString("o") + " quiet_window_s=" + RESUME_QUIET_WINDOW_S); } catch { }
            try
            {
                var f = new Dictionary<string,object> { { "utc", utc.ToString("o") }, { "resume_count", count }, { "quiet_window_s", RESUME_QUIET_WINDOW_S } };
                // Truncated to whole seconds, so a suspend 330.7 s earlier logs 330.
                // _lastSuspendUtc survives resumes, so a second resume with no new suspend
                // measures from the same suspend.
                if (lastSuspend != DateTime.MinValue) f["sleep_duration_s"] = (int)(utc - lastSuspend).TotalSeconds;
                SnLog.Emit("system", "power_mode_resume", EventClass.Observed, EventLevel.Info, null, null, "power_mode_resume", null, 0, f);
            }
            catch { }
            var handler = Resumed;
            // Each subscriber is called on its own, so one that throws does not stop the rest;
            // this runs outside the lock.
            if (handler != null) { foreach (Action<DateTime> d in handler.GetInvocationList()) { try { d(utc); } catch { } } }
        }

        public static void NoteUnobservedGap(DateTime fromUtc, DateTime toUtc, string source)
        {
            // Gaps that are empty or reversed are ignored.
            if (toUtc <= fromUtc) return;
            lock (_lock) { AddLocked(fromUtc, toUtc); }
            try { FO.Log("POWER_GAP source=" + source + " from=" + fromUtc.ToString("o") + " seconds=" + (int)(toUtc - fromUtc).TotalSeconds); } catch { }
        }

        private static void AddLocked(DateTime fromUtc, DateTime toUtc)
        {
            _history.Add(new Span(fromUtc, toUtc));
            while (_history.Count > HISTORY_MAX) _history.RemoveAt(0);
        }

        public static double SleptSecondsBetween(DateTime fromUtc, DateTime toUtc)
        {
            try
            {
                if (toUtc <= fromUtc) return 0;
                var spans = new List<Span>();
                lock (_lock)
                {
                    foreach (var s in _history)
                    {
                        // Each span is clipped to the asked window: a span from 0 to 100 s asked
                        // about from 50 to 200 s counts as 50 to 100.
                        var f = s.From < fromUtc ? fromUtc : s.From;
                        var t = s.To > toUtc ? toUtc : s.To;
                        if (t > f) spans.Add(new Span(f, t));
                    }
                }
                if (spans.Count == 0) return 0;
                // Spans are sorted by start, and overlapping or touching ones are merged so no
                // time counts twice: 0–60 s and 30–90 s give 90 s, not 120.
                spans.Sort(delegate(Span a, Span b) { return a.From.CompareTo(b.From); });
                double total = 0;
                var curFrom = spans[0].From;
                var curTo = spans[0].To;
                for (int i = 1; i < spans.Count; i++)
                {
                    var s = spans[i];
                    if (s.From <= curTo) { if (s.To > curTo) curTo = s.To; }
                    else { total += (curTo - curFrom).TotalSeconds; curFrom = s.From; curTo = s.To; }
                }
                total += (curTo - curFrom).TotalSeconds;
                return total;
            }
            catch { return 0; }
        }

        public static bool IsRecentResume(int withinSeconds)
        {
            try
            {
                DateTime last;
                lock (_lock) { last = _lastResumeUtc; }
                if (last == DateTime.MinValue) return false;
                // A resume stamped later than the current clock gives a negative difference and
                // still counts as recent.
                return (Now() - last).TotalSeconds <= withinSeconds;
            }
            catch { return false; }
        }

        public static bool IsRecentResume() { return IsRecentResume(RESUME_QUIET_WINDOW_S); }

        public static DateTime LastResumeUtc { get { lock (_lock) { return _lastResumeUtc; } } }
        public static DateTime LastSuspendUtc { get { lock (_lock) { return _lastSuspendUtc; } } }
        public static int ResumeCount { get { lock (_lock) { return _resumeCount; } } }
        public static int SuspendCount { get { lock (_lock) { return _suspendCount; } } }

        public static void ResetForTests()
        {
            lock (_lock) { _lastResumeUtc = DateTime.MinValue; _lastSuspendUtc = DateTime.MinValue; _openSuspendUtc = DateTime.MinValue; _resumeCount = 0; _suspendCount = 0; _history.Clear(); }
        }

        private struct Span
        {
            public DateTime From;
            public DateTime To;
            public Span(DateTime f, DateTime t) { From = f; To = t; }
        }

        public static EventLevel DemoteIfRecentResume(EventLevel original, string eventName)
        {
            try
            {
                // Outside the quiet window every level passes through unchanged.
                if (!IsRecentResume()) return original;
                if (!string.IsNullOrEmpty(eventName))
                {
                    string n = eventName.ToLowerInvariant();
                    // Events whose lowercased name contains any of these words keep their level
                    // even right after waking.
                    if (n.Contains("manifest_divergence")) return original;
                    if (n.Contains("safety_guard")) return original;
                    if (n.Contains("blank_persist")) return original;
                    if (n.Contains("auth_530")) return original;
                    if (n.Contains("data_loss")) return original;
                    if (n.Contains("rollback")) return original;
                }
                // Only Critical and Error are demoted, both to Warn; every other level is returned
                // as given.
                if (original == EventLevel.Critical || original == EventLevel.Error) return EventLevel.Warn;
                return original;
            }
            catch { return original; }
        }
    }
}
