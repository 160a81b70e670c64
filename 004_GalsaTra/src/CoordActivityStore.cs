/*
 * The latest coordination event per project as one line for the project row ("Ana · modified
 * /index.php · 14:05"): SetEvent stores the text, its time and sequence number and tells whether
 * the line changed; Touch marks the entry as confirmed by a newer summary without changing it.
 * NextSeq numbers events process-wide, NiceName turns an account name or email into the name a
 * row shows, and When writes a time as the local clock (with the date when it is not today).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace GalsaTra;

internal static class CoordActivityStore
{
    private sealed class Ev { public DateTime Utc; public string Text = ""; public int Seq; public DateTime RxUtc; public string Who = ""; }

    private static readonly object _lock = new();
    private static readonly Dictionary<string, Ev> _m = new(StringComparer.OrdinalIgnoreCase);
    private static int _seq;

    public static int NextSeq() => Interlocked.Increment(ref _seq);

    /// <summary>
    /// Stores the site's latest event. True when the line changed (new text or time); an equal
    /// event only refreshes its receive time.
    /// </summary>
    public static bool SetEvent(string site, DateTime utc, string text, int seq, DateTime rxUtc, string who = "")
    {
        if (string.IsNullOrEmpty(site)) return false;
        lock (_lock)
        {
            _m.TryGetValue(site, out var old);
            bool changed = old == null || old.Utc != utc || !string.Equals(old.Text, text ?? "", StringComparison.Ordinal);
            _m[site] = new Ev { Utc = utc, Text = text ?? "", Seq = seq, RxUtc = rxUtc, Who = who ?? "" };
            return changed;
        }
    }

    /// <summary>A newer summary still reports the same event: only its receive time moves.</summary>
    public static void Touch(string site, DateTime rxUtc)
    {
        if (string.IsNullOrEmpty(site)) return;
        lock (_lock) { if (_m.TryGetValue(site, out var e)) e.RxUtc = rxUtc; }
    }

    /// <summary>"text · time" for the site's latest event, or "" when there is none.</summary>
    public static string RowLine(string site, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(site)) return "";
        Ev e;
        lock (_lock) { if (!_m.TryGetValue(site, out e) || e.Text.Length == 0) return ""; }
        return e.Utc == DateTime.MinValue ? e.Text : e.Text + " · " + When(e.Utc, nowUtc);
    }

    /// <summary>
    /// The name a row shows for an account: the part before '@' of an email, in Sem.DisplayName's
    /// casing. Empty input gives "".
    /// </summary>
    public static string NiceName(string actor)
    {
        string t = (actor ?? "").Trim();
        int at = t.IndexOf('@');
        if (at > 0) t = t.Substring(0, at);
        return Sem.DisplayName(t);
    }

    /// <summary>Local "HH:mm" for a time on the same local day as now, else "dd/MM HH:mm"; "—" for no time.</summary>
    public static string When(DateTime utc, DateTime nowUtc)
    {
        if (utc == DateTime.MinValue) return "—";
        DateTime l = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        DateTime n = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc).ToLocalTime();
        return l.ToString(l.Date == n.Date ? "HH:mm" : "dd/MM HH:mm", CultureInfo.InvariantCulture);
    }
}
