/*
 * Keeps correlation IDs per thread so that log events from one sync cycle or update session can be
 * tied together. IDs combine a process-wide counter with the UTC time, so they are distinct within
 * a process even when created in the same second. Values set on one thread are not visible on any
 * other thread.
 */
using System;
using System.Threading;

namespace GalsaTra
{
    public static class CorrelationContext
    {
        /// <summary>
        /// [ThreadStatic] fields start as null on every thread, so the getters return null until
        /// something sets them on that thread.
        /// </summary>
        [ThreadStatic] private static string _cycleId;
        [ThreadStatic] private static string _site;
        [ThreadStatic] private static string _publishAttemptId;
        [ThreadStatic] private static string _otaSessionId;
        [ThreadStatic] private static string _uiSnapshotId;
        [ThreadStatic] private static string _decisionId;
        [ThreadStatic] private static string _correctionId;

        /// <summary>
        /// Shared by all threads and incremented atomically, which keeps IDs unique across threads.
        /// </summary>
        private static long _counter;

        public static string CycleId => _cycleId;
        public static string Site => _site;
        public static string PublishAttemptId => _publishAttemptId;
        public static string OtaSessionId => _otaSessionId;
        public static string UiSnapshotId => _uiSnapshotId;
        public static string DecisionId => _decisionId;
        public static string CorrectionId => _correctionId;

        private static string GenId(string prefix)
        {
            var c = Interlocked.Increment(ref _counter);
            // With prefix "cy" and counter 7, the result is "cy_<yyyyMMdd_HHmmss>_0007". The
            // counter is zero-padded to 4 digits and simply grows longer after 9999.
            return prefix + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_" + c.ToString("D4");
        }

        // ── Lifecycle methods ──

        public static string BeginCycle(string site)
        {
            // Replaces both the site and the cycle ID for this thread; a null site is stored as
            // "".
            _site = site ?? "";
            _cycleId = GenId("cy");
            return _cycleId;
        }

        public static string BeginOtaSession()
        {
            _otaSessionId = GenId("ota");
            return _otaSessionId;
        }

        /// <summary>New correction ID as root for a new incident chain.</summary>
        public static string NewCorrectionId()
        {
            // The new ID is not stored in thread state, so the caller must keep it.
            return GenId("cor");
        }

        public static void SetSite(string site)
        {
            _site = site ?? "";
        }
    }
}
