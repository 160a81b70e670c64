/*
 * The coordination summary's busy state per project (CoreRowsBridge.ApplySummary fills it from
 * /coord/activity/summary.php): whether someone holds the project, since when, the queue behind
 * them, the objective and the session. NotePoll records whether the last summary round answered.
 * A record counts (IsFresh) only while it is at most FreshSeconds old; BadgeLabel turns the record,
 * the revoked flag and this PC's own live grant into the row's state label, and NotVerifiedWhy
 * explains a "Not verified" label.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra;

internal sealed class CoordBusy
{
    public bool Busy;
    public string BusyBy = "", BusySince = "", Objective = "", ExpiresAt = "", SessionId = "", SessionStatus = "";
    public int Queue;
    public DateTime ReceivedUtc = DateTime.MinValue;
}

internal static class CoordBusyStore
{
    /// <summary>Two background rounds (60 s apart) plus slack, as the presence window.</summary>
    internal const int FreshSeconds = 135;

    private static readonly object _lock = new();
    private static readonly Dictionary<string, CoordBusy> _m = new(StringComparer.OrdinalIgnoreCase);
    private static bool _pollOk, _pollAsked;
    private static string _pollWhy = "";
    private static DateTime _pollUtc = DateTime.MinValue;

    public static void Set(string site, bool busy, string busyBy, string busySince, int queue,
                           string objective, string expiresAt, string sessionId, string sessionStatus)
    {
        if (string.IsNullOrEmpty(site)) return;
        var b = new CoordBusy
        {
            Busy = busy, BusyBy = busyBy ?? "", BusySince = busySince ?? "", Queue = queue,
            Objective = objective ?? "", ExpiresAt = expiresAt ?? "", SessionId = sessionId ?? "",
            SessionStatus = sessionStatus ?? "", ReceivedUtc = DateTime.UtcNow
        };
        lock (_lock) _m[site] = b;
    }

    public static CoordBusy? Get(string site)
    { if (string.IsNullOrEmpty(site)) return null; lock (_lock) return _m.TryGetValue(site, out var b) ? b : null; }

    /// <summary>The outcome of one summary round; why is the failure text ("" on success).</summary>
    public static void NotePoll(bool ok, string why, DateTime utc)
    {
        lock (_lock) { _pollAsked = true; _pollOk = ok; _pollWhy = ok ? "" : (why ?? ""); _pollUtc = utc; }
    }

    /// <summary>Received no more than 5 s ahead of now and no more than FreshSeconds behind it.</summary>
    public static bool IsFresh(CoordBusy? b, DateTime nowUtc)
    {
        if (b is null) return false;
        double age = (nowUtc - b.ReceivedUtc).TotalSeconds;
        return age >= -5 && age <= FreshSeconds;
    }

    /// <summary>
    /// "Banned" when the owner revoked access; "Workflow" when this PC holds a live grant or a
    /// fresh record says the project is busy; "Free" when a fresh record says it is not, or when
    /// no summary round has run yet; otherwise "Not verified".
    /// </summary>
    public static string BadgeLabel(bool revoked, bool liveGrant, CoordBusy? b, DateTime nowUtc)
    {
        if (revoked) return "Banned";
        if (liveGrant) return "Workflow";
        if (IsFresh(b, nowUtc)) return b!.Busy ? "Workflow" : "Free";
        lock (_lock) { if (!_pollAsked) return "Free"; }
        return "Not verified";
    }

    /// <summary>Why the project's state could not be confirmed, in one sentence.</summary>
    public static string NotVerifiedWhy(CoordBusy? b, DateTime nowUtc)
    {
        bool ok; string why; DateTime at;
        lock (_lock) { ok = _pollOk; why = _pollWhy; at = _pollUtc; }
        if (!ok)
            return "GalsaTra could not check who is working on this project (" + (why.Length > 0 ? why : "no answer")
                + ", at " + CoordActivityStore.When(at, nowUtc) + ").";
        if (b is null) return "GalsaTra's coordination summary did not list this project.";
        return "Who is working on this project was last confirmed at " + CoordActivityStore.When(b.ReceivedUtc, nowUtc) + ".";
    }
}
