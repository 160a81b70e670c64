/*
 * Runs a low-priority background thread that periodically compares the cloud worker's last
 * heartbeat with the current time and reports a stall to CloudWorkerHealth. Init and Shutdown
 * share a lock and a ManualResetEvent. Shutdown clears the running flag and signals the event,
 * which ends both the initial grace wait and the wait between checks without sleeping out the
 * interval. CheckOnce holds the actual test and can also be called directly.
 */
using System;
using System.Threading;

namespace GalsaTra
{
    // Background watchdog for the cloud worker. When the last heartbeat is older than
    // the stall threshold it records a stall on CloudWorkerHealth.

    public static class CloudWorkerWatchdog
    {
        // Stall after 5 minutes without a heartbeat, checked every 30s, after an
        // initial 60s grace period. A stall keeps being recorded on every check
        // until the heartbeat recovers.
        private const int STALL_THRESHOLD_SECONDS = 300;
        private const int CHECK_INTERVAL_MS = 30000;
        private const int GRACE_PERIOD_MS = 60000;

        private static Thread _thread;
        private static volatile bool _running = false;
        private static readonly object _lifecycle = new object();
        private static DateTime _initUtc = DateTime.MinValue;
        private static readonly ManualResetEvent _stopEvt = new ManualResetEvent(false);

        public static bool IsRunning { get { return _running; } }
        public static DateTime InitUtc { get { return _initUtc; } }

        public static void Init()
        {
            lock (_lifecycle)
            {
                // A second Init while running does nothing, so only one watchdog thread is started
                // until Shutdown.
                if (_running) return;
                // Reset the stop event so a restart after Shutdown runs normally.
                try { _stopEvt.Reset(); } catch { }
                _running = true;
                // The init time is the fallback reference for CheckOnce until a first heartbeat
                // arrives.
                _initUtc = DateTime.UtcNow;
                _thread = new Thread(WatchdogLoop);
                _thread.IsBackground = true;
                _thread.Name = "CloudWorkerWatchdog";
                _thread.Priority = System.Threading.ThreadPriority.Lowest;
                _thread.Start();
            }
        }

        public static void Shutdown()
        {
            lock (_lifecycle) { _running = false; }
            // Setting the event outside the lock wakes the loop at once; the thread is not joined.
            try { _stopEvt.Set(); } catch { }
        }

        private static void WatchdogLoop()
        {
            // Grace initial wait: skip first 60s to give pipeline boot time.
            if (_stopEvt.WaitOne(GRACE_PERIOD_MS)) return; // shutdown
            while (_running)
            {
                try { CheckOnce(); }
                catch (Exception ex)
                {
                    // Log and keep running.
                    try { GalsaTra.FO.Log("CLOUD_WORKER_WATCHDOG_ERR ex_type=" + ex.GetType().Name + " ex_msg=" + ex.Message); } catch { }
                }
                // WaitOne returns true when the event is signalled, which ends the loop; a timeout
                // means the interval has passed and the next check runs.
                if (_stopEvt.WaitOne(CHECK_INTERVAL_MS)) break; // shutdown
            }
        }

        // Single check, callable without the background thread.
        public static void CheckOnce()
        {
            var health = CloudWorkerHealth.Snapshot();
            var now = DateTime.UtcNow;
            // Falls back to the init time when no heartbeat has been seen yet.
            DateTime refUtc = health.LastHeartbeatUtc != DateTime.MinValue ? health.LastHeartbeatUtc : _initUtc;
            // Neither a heartbeat nor Init has happened, so there is no time to measure from.
            if (refUtc == DateTime.MinValue) return;
            int ageSeconds = (int)(now - refUtc).TotalSeconds;
            // The test is strictly greater, so a heartbeat exactly 300 seconds old is not a stall,
            // while one 301 seconds old calls RecordStall(301).
            if (ageSeconds > STALL_THRESHOLD_SECONDS)
            {
                CloudWorkerHealth.RecordStall(ageSeconds);
            }
        }
    }
}
