/*
 * Supplies a process-wide monotonic millisecond reading from a single stopwatch.
 */
using System.Diagnostics;

namespace GalsaTra;

/// <summary>
/// monotonic 時刻源 (millisecond)。
/// </summary>
internal static class MonoClock
{
    static readonly Stopwatch _sw = Stopwatch.StartNew();
    internal static long NowMs => _sw.ElapsedMilliseconds + 1; // +1 で 0 と区別 (= 未init 判定安全)
}
