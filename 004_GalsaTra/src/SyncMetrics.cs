/*
 * Keeps process-wide I/O counters for a sync run: FTP calls, bytes down and up, hashes, files
 * touched and the run's start time. Reset zeroes them and restarts the clock, FtpCall counts
 * calls, and the properties and Summary read the values back for diagnostics.
 */
using System;

namespace GalsaTra
{
    // Leggero plumbing di metriche per misurare quanto I/O fa una sincronizzazione:
    // conta chiamate FTP, byte, hash, file toccati.

    public static class SyncMetrics
    {
        private static int _ftpCalls;
        private static long _bytesDown;
        private static long _bytesUp;
        private static int _hashCalc;
        private static int _filesTouched;
        private static long _startTicks;

        public static void Reset()
        {
            _ftpCalls = 0;
            _bytesDown = 0;
            _bytesUp = 0;
            _hashCalc = 0;
            _filesTouched = 0;
            // Start time in DateTime ticks of 100 ns; ElapsedSec and Summary divide by 1e7 to get
            // seconds.
            _startTicks = DateTime.UtcNow.Ticks;
        }

        public static void FtpCall()
        {
            // Interlocked keeps concurrent callers from losing increments.
            System.Threading.Interlocked.Increment(ref _ftpCalls);
        }

        public static long TotalBytes { get { return _bytesDown + _bytesUp; } }
        public static double ElapsedSec { get { return (DateTime.UtcNow.Ticks - _startTicks) / 1e7; } }
        public static int FtpCalls { get { return _ftpCalls; } }
        public static long BytesUpTotal { get { return _bytesUp; } }
        public static long BytesDownTotal { get { return _bytesDown; } }
        // Convenient alias matching the diagnostic summary names.
        public static int FtpCallCount { get { return _ftpCalls; } }

        public static string Summary()
        {
            double elapsed = (DateTime.UtcNow.Ticks - _startTicks) / 1e7;
            // Byte totals are shown in KB by integer division, so 1500 bytes prints as 1 KB;
            // elapsed time is rounded to one decimal.
            return String.Format(
                "METRICHE: {0} FTP calls, DOWN {1} KB, UP {2} KB, {3} hash, {4} file toccati, {5:F1}s",
                _ftpCalls, _bytesDown / 1024, _bytesUp / 1024, _hashCalc, _filesTouched, elapsed);
        }
    }
}
