/*
 * Holds per-site state in static dictionaries keyed case-insensitively by site name, each guarded
 * by its own lock so that readers on other threads see whole entries. Null or empty site names are
 * ignored on Set, and reads for them return null or false. Session and presence lists are copied
 * on Get. Presence and write-blocked entries carry a receive time and count only within a window
 * from 5 seconds ahead of the caller's clock to 135 seconds behind it. A separate runtime helper
 * resolves the executable path and registers legacy code pages once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra;

/// <summary>
/// An <c>Online</c> snapshot tier with an owning user: <c>(StartUtc, LastTxUtc, Actor,
/// Objective, User)</c>. When <c>User</c> is present the tier denotes a member using
/// that Applier instance for a session the server knows no <c>session_id</c> for
/// (the §INSTANCE SOFT-CLAIMS safeguard) — the synthetic socket-absent §USER RECORD row.
/// </summary>
internal struct SessSnap
{
    public DateTime StartUtc, LastTxUtc;
    public string Actor, Objective, User;
    public bool Online;

    /// <summary>
    /// Strings default to empty and Online to true, so a snapshot built from times alone is an
    /// online row with no actor, objective or user.
    /// </summary>
    public SessSnap(DateTime startUtc, DateTime lastTxUtc)
    { StartUtc = startUtc; LastTxUtc = lastTxUtc; Actor = ""; Objective = ""; User = ""; Online = true; }

    public SessSnap(DateTime startUtc, DateTime lastTxUtc, string actor, string objective)
    { StartUtc = startUtc; LastTxUtc = lastTxUtc;
      // Null actor or objective become empty strings, so readers can compare against "" without
      // null checks.
      Actor = actor ?? ""; Objective = objective ?? ""; User = ""; Online = true; }

    public SessSnap(DateTime startUtc, DateTime lastTxUtc, string actor, string objective, string user)
    { StartUtc = startUtc; LastTxUtc = lastTxUtc;
      Actor = actor ?? ""; Objective = objective ?? ""; User = user ?? ""; Online = true; }
}

internal static class SessionStripStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, List<SessSnap>> _m = new(StringComparer.OrdinalIgnoreCase);
    public static void Set(string site, List<SessSnap> sessions)
    { if (string.IsNullOrEmpty(site)) return; lock (_lock) _m[site] = sessions ?? new List<SessSnap>(); }
    public static List<SessSnap>? Get(string site)
    { if (string.IsNullOrEmpty(site)) return null; lock (_lock) return _m.TryGetValue(site, out var l) && l is not null ? new List<SessSnap>(l) : null; }
}

/// <summary>
/// The presence panel's last observation, stamped with WHEN it came — site-relative.
/// An old observation may not fill an empty session-table state: the panel
/// reads <see cref="GetFresh"/>, and past the bound the banner falls back to "—".
/// </summary>
internal static class ProjectPresenceStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, List<SessSnap>> _m = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, DateTime> _at = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stamps the observation with the current UTC time, while the other overload lets a caller
    /// pass the actual arrival time.
    /// </summary>
    public static void Set(string site, List<SessSnap> users) => Set(site, users, DateTime.UtcNow);

    public static void Set(string site, List<SessSnap> users, DateTime receivedUtc)
    {
        if (string.IsNullOrEmpty(site)) return;
        // Both dictionaries are written under one lock, so a list and its timestamp always belong
        // to the same observation.
        lock (_lock) { _m[site] = users ?? new List<SessSnap>(); _at[site] = receivedUtc; }
    }

    public static List<SessSnap>? Get(string site)
    { if (string.IsNullOrEmpty(site)) return null; lock (_lock) return _m.TryGetValue(site, out var l) && l is not null ? new List<SessSnap>(l) : null; }

    /// <summary>
    /// The last observation ONLY while its age is sane: received no more than 5 seconds
    /// in the future and no more than 135 seconds in the past.
    /// </summary>
    public static List<SessSnap>? GetFresh(string site, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(site)) return null;
        lock (_lock)
        {
            if (!_m.TryGetValue(site, out var l) || l is null || !_at.TryGetValue(site, out var t)) return null;
            // Example: received at 12:00:00 and now 12:02:00 gives 120 s, so the list is returned;
            // now 12:02:20 gives 140 s, so the result is null. A stamp up to 5 s ahead of now is
            // still accepted.
            var ageSeconds = (nowUtc - t).TotalSeconds;
            if (ageSeconds < -5 || ageSeconds > 135) return null;
            return new List<SessSnap>(l);
        }
    }
}

/// <summary>Recent-activity counts for a local project-tree folder: N transactions from M users.</summary>
internal sealed class RecentInfo { public int Count, Actors, HeadSeq; public string Actor = ""; public DateTime LatestUtc; }

internal static class RecentActivityStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, RecentInfo> _m = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>headSeq = the site's newest log seq.</summary>
    public static void Set(string site, int count, int actors, int headSeq, DateTime latestUtc, string actor)
    { if (string.IsNullOrEmpty(site)) return; lock (_lock) _m[site] = new RecentInfo { Count = count, Actors = actors, HeadSeq = headSeq, LatestUtc = latestUtc, Actor = actor ?? "" }; }
    public static RecentInfo? Get(string site)
    { if (string.IsNullOrEmpty(site)) return null; lock (_lock) return _m.TryGetValue(site, out var i) ? i : null; }
}

/// <summary>
/// The mount's submit-phase notice: phase tag + the server's per-site estimated time to
/// clear in seconds + WHEN the mount reported (restart countdown = retrySeconds − age).
/// </summary>
internal sealed class WriteHealthInfo { public string Phase = ""; public int RetrySeconds; public DateTime ReceivedUtc = DateTime.MinValue; }

internal static class WriteHealthStore
{
    private static readonly object _lock = new();
    private static readonly Dictionary<string, WriteHealthInfo> _m = new(StringComparer.OrdinalIgnoreCase);
    public static void Set(string site, string phase, int retrySeconds)
        => Set(site, phase, retrySeconds, DateTime.UtcNow);

    public static void Set(string site, string phase, int retrySeconds, DateTime receivedUtc)
    {
        if (string.IsNullOrEmpty(site)) return;
        lock (_lock)
        {
            // A null or empty phase removes the site's notice, which is how a caller reports that
            // writes are no longer blocked.
            if (string.IsNullOrEmpty(phase)) { _m.Remove(site); return; }
            _m[site] = new WriteHealthInfo { Phase = phase, RetrySeconds = retrySeconds, ReceivedUtc = receivedUtc };
        }
    }

    public static bool IsBlocked(string site) => IsBlocked(site, DateTime.UtcNow);

    public static bool IsBlocked(string site, DateTime nowUtc)
    {
        if (string.IsNullOrEmpty(site)) return false;
        lock (_lock)
        {
            if (!_m.TryGetValue(site, out var info) || info is null) return false;
            // A long-held notice must age out once a fresh observation can no longer renew it.
            var ageSeconds = (nowUtc - info.ReceivedUtc).TotalSeconds;
            // Uses the same -5 to 135 second window as presence, so an unrenewed notice stops
            // counting as blocked about 135 s after receipt, even when RetrySeconds is longer.
            return ageSeconds >= -5 && ageSeconds <= 135;
        }
    }

    public static string EtaText(WriteHealthInfo? info, DateTime nowUtc)
    {
        // Returns empty text when there is no usable estimate, so callers can append the result
        // unconditionally; the non-empty sentences start with a space for that reason.
        if (info is null || info.RetrySeconds <= 0 || info.ReceivedUtc == DateTime.MinValue) return "";
        var clock = CoordActivityStore.When(info.ReceivedUtc, nowUtc);
        // A receive time in the future counts as age zero, so remaining never exceeds
        // RetrySeconds. Example: RetrySeconds 300 and an age of 130.4 s truncated to 130 give 170
        // remaining.
        var remaining = info.RetrySeconds - (int)Math.Max(0, (nowUtc - info.ReceivedUtc).TotalSeconds);
        if (remaining <= 0) return $" The server's estimate (given at {clock}) has passed: GalsaTra is waiting for the next check.";
        // Minutes are rounded up: 170 remaining gives (170+59)/60 = 3 minute(s), while 45
        // remaining is shown as 45 seconds.
        return $" Estimated time before writes may resume: about {(remaining >= 60 ? ((remaining + 59) / 60) + " minute(s)" : remaining + " seconds")} (server estimate at {clock}).";
    }

    public static WriteHealthInfo? Get(string site)
    { if (string.IsNullOrEmpty(site)) return null; lock (_lock) return _m.TryGetValue(site, out var i) ? i : null; }

    /// <summary>
    /// Keeps only notices for sites in keepSites, and null clears all of them. Matching uses
    /// keepSites.Contains, so that collection's comparer, not the store's case-insensitive one,
    /// decides.
    /// </summary>
    public static void RetainOnly(ICollection<string>? keepSites)
    {
        lock (_lock)
        {
            if (keepSites is null)
            {
                _m.Clear();
                return;
            }

            // Keys are collected first because removing from a Dictionary while enumerating its
            // Keys throws.
            var removals = new List<string>();
            foreach (var site in _m.Keys)
                if (!keepSites.Contains(site)) removals.Add(site);

            foreach (var site in removals)
                _m.Remove(site);
        }
    }
}

/// <summary>
/// The running executable's location and one-time registration of the legacy code-page encodings.
/// </summary>
internal static class AppRuntime
{
    private static bool _codePages;
    public static string ExePath
    {
        get
        {
            var a = "";
            // Any exception is swallowed and leaves an empty path, which then falls through to the
            // process path.
            try { a = System.Reflection.Assembly.GetExecutingAssembly().Location ?? ""; } catch { }
            if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return a; // a real apphost
            var p = "";
            try { p = Environment.ProcessPath ?? ""; } catch { }
            // Under the dotnet host, ProcessPath names dotnet itself, so it is skipped in favour
            // of the assembly path; otherwise the process path is used, which covers an apphost
            // whose assembly is a .dll.
            if (p != "" && !string.Equals(System.IO.Path.GetFileNameWithoutExtension(p), "dotnet",
                    StringComparison.OrdinalIgnoreCase)) return p;
            return a; // run via `dotnet`: the assembly's own path
        }
    }
    public static string ExeDir
    {
        // Falls back to the app domain base directory when no executable path was found.
        get { var p = ExePath; return p != "" ? (System.IO.Path.GetDirectoryName(p) ?? "") : AppDomain.CurrentDomain.BaseDirectory; }
    }

    /// <summary>
    /// Registers the CodePages encoding provider once, so the legacy (ANSI) code pages
    /// can be resolved.
    /// </summary>
    public static void EnsureCodePages()
    {
        // The flag is set even if registration threw, so a failed registration is never retried.
        if (_codePages) return;
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); } catch { }
        _codePages = true;
    }
}
