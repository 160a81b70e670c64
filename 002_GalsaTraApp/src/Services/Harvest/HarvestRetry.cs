/*
 * Decides which refused harvest calls are repeated and how long each repeat waits. A refusal is
 * repeated when the server was busy or unreachable (no status, 408, 429, 5xx) or asked for a wait;
 * a suspended harvest, an exhausted quota or any other refusal is final. The wait is the schedule's
 * step for that repeat, or the server's retry_after_seconds when it asks for longer.
 */
using System;
using System.Threading;

namespace GalsaTra.App.Services.Harvest;

public sealed class HarvestRetry
{
    /// <summary>The waits between repeats of one call; its length caps the repeats.</summary>
    public static readonly TimeSpan[] Waits =
    {
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60),
    };

    /// <summary>The longest server-requested wait that is honoured.</summary>
    public static readonly TimeSpan MaxServerWait = TimeSpan.FromMinutes(10);

    /// <summary>How a wait is spent; blocks the calling thread unless replaced.</summary>
    public Action<TimeSpan> SleepWith = t => Thread.Sleep(t);

    public static bool MayRepeat(string action, HarvestServerException e)
    {
        if (e == null || e.IsSuspended || e.Code == "ERR_QUOTA") return false;
        if (e.RetryAfterSeconds > 0) return true;
        return e.Status == 0 || e.Status == 408 || e.Status == 429 || e.Status >= 500;
    }

    /// <summary>The wait before repeat number <paramref name="waited"/> (0-based).</summary>
    public TimeSpan WaitFor(int waited, int retryAfterSeconds)
    {
        TimeSpan step = Waits[Math.Max(0, Math.Min(waited, Waits.Length - 1))];
        if (retryAfterSeconds <= 0) return step;
        TimeSpan asked = TimeSpan.FromSeconds(retryAfterSeconds);
        if (asked > MaxServerWait) asked = MaxServerWait;
        return asked > step ? asked : step;
    }

    public void Sleep(TimeSpan t) { if (t > TimeSpan.Zero) SleepWith(t); }
}
