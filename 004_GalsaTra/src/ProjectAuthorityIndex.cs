/*
 * Keeps a process-wide, case-insensitive map from site name to a six-slot string row (authority,
 * canonical project id, access, credential id, recency, status) parsed from the authority's active
 * list body. UpdateFromListBody builds a whole new map and swaps it in under one lock, so the
 * readers below see either the previous list or the new one, never a mix. Every reader uses the
 * same lock and returns an empty string, false or DateTime.MinValue for a null, empty or unlisted
 * site. The sweep asks ShouldWalk, and FirstSkip lets it log each skipped site once.
 */
using System.Collections.Generic;

namespace GalsaTra;

/// <summary>
/// Local mirror of the server authority for the installed user, built from the authority's
/// active member list (<c>?action=list</c>).
///
/// Two roles:
/// 1. Identity — <c>canonical_project_id</c> / <c>access</c> / <c>credential_id</c> per site,
///    cached from the active list.
/// 2. <b>Walk gating</b> — <c>authority</c> per site drives whether the sweep walks this
///    site's roots.
/// </summary>
internal static class ProjectAuthorityIndex
{
    /// <summary>Control-plane authority: suppresses the ordinary per-site project walk.</summary>
    public const string ControlPlane = "galsatra";

    /// <summary>Legacy hosting-path authority.</summary>
    public const string HostingLegacy = "hosting-legacy";

    /// <summary>
    /// Guards _map, _skipLogged, _loaded and _count together; _map is replaced rather than edited,
    /// so the lock only needs to cover a lookup or the swap.
    /// </summary>
    private static readonly object _lk = new object();
    private static Dictionary<string, string[]> _map =
        new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Site names already reported by FirstSkip; only ResetForTest empties it.
    /// </summary>
    private static readonly HashSet<string> _skipLogged = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;
    private static int _count;

    /// <summary>Walk decision from an <b>explicit</b> authority string.
    /// Only the control-plane authority suppresses ordinary per-site roots; legacy and
    /// unknown/empty authorities walk. Pure (no static state) so the decision
    /// table is unit-testable without the site map or network.</summary>
    public static bool ShouldWalkFor(string authority)
    {
        // Null becomes an empty string and the value is trimmed before a case-insensitive compare,
        // so " GalsaTra " returns false while null, "", "hosting-legacy" or any other text returns
        // true.
        return !string.Equals(authority == null ? "" : authority.Trim(), ControlPlane,
                              System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The consumer for the sweep. True ⇒ walk the site's roots; false ⇒ skip the
    /// per-site walk. Unknown site / empty <see cref="Authority"/> ⇒ walks.</summary>
    public static bool ShouldWalk(string siteName)
    {
        // An unknown site gets an empty authority from Authority, which ShouldWalkFor treats as
        // walkable.
        return ShouldWalkFor(Authority(siteName));
    }

    public static string Authority(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return "";
        lock (_lk) { string[] c; return _map.TryGetValue(siteName, out c) ? c[0] : ""; }
    }

    public static string CanonicalProjectId(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return "";
        lock (_lk) { string[] c; return _map.TryGetValue(siteName, out c) ? c[1] : ""; }
    }

    public static string Access(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return "";
        // The length checks here and in VaultCredentialId make a shorter row give "" instead of
        // throwing; rows built by UpdateFromListBody always have six slots.
        lock (_lk) { string[] c; return _map.TryGetValue(siteName, out c) && c.Length > 2 ? c[2] : ""; }
    }

    public static string VaultCredentialId(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return "";
        lock (_lk) { string[] c; return _map.TryGetValue(siteName, out c) && c.Length > 3 ? c[3] : ""; }
    }

    /// <summary>True when this authority lists the site with an empty or 'active' status and an
    /// access that is not a non-member access. False for an empty or unlisted site, a status past
    /// 'active', or a non-member access.</summary>
    public static bool ListsAsActiveMember(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return false;
        string[] c; lock (_lk) { if (!_map.TryGetValue(siteName, out c)) return false; }
        // An empty status counts as active, so a row with no status and a member access returns
        // true, while any other status returns false before access is looked at.
        string status = c.Length > 5 ? (c[5] ?? "") : "";
        if (status != "" && !string.Equals(status, "active", System.StringComparison.OrdinalIgnoreCase)) return false;
        string access = c.Length > 2 ? (c[2] ?? "") : "";
        return !ZeroLocalState.IsNonMemberAccess(access);
    }

    public static bool Knows(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return false;
        lock (_lk) { return _map.ContainsKey(siteName); }
    }

    /// <summary>True once an active list has been loaded successfully.</summary>
    public static bool Loaded { get { lock (_lk) { return _loaded; } } }

    /// <summary>
    /// Tries last_activity, then updated, then updated_at_utc; for each key a non-empty string
    /// wins, then a positive integer in invariant digits, so a missing last_activity with updated
    /// set to 86400 gives "86400". No match gives "", which ServerRecencyUtc turns into
    /// DateTime.MinValue.
    /// </summary>
    private static string RecencyField(Dictionary<string, OtaJson.Val> e)
    {
        foreach (string key in new[] { "last_activity", "updated", "updated_at_utc" })
        {
            string iso = OtaJson.Str(e, key);
            if (!string.IsNullOrEmpty(iso)) return iso;
            long? epoch = OtaJson.Int(e, key);
            if (epoch.HasValue && epoch.Value > 0) return epoch.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return "";
    }

    public static System.DateTime ServerRecencyUtc(string siteName)
    {
        if (string.IsNullOrEmpty(siteName)) return System.DateTime.MinValue;
        string raw;
        lock (_lk) { raw = (_map.TryGetValue(siteName, out var c) && c.Length > 4) ? c[4] : ""; }
        if (string.IsNullOrEmpty(raw)) return System.DateTime.MinValue;
        // NumberStyles.None accepts only plain digits, so "86400" becomes one day after the Unix
        // epoch, while ISO text fails here and falls through to the date parse below.
        if (long.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long epoch))
        {
            // A value too large for AddSeconds throws and is reported as DateTime.MinValue.
            try { return new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(epoch); }
            catch { return System.DateTime.MinValue; }
        }
        // AssumeUniversal plus AdjustToUniversal reads zone-less text as UTC and converts text
        // with an offset to UTC.
        if (System.DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var iso))
            return iso;
        return System.DateTime.MinValue;
    }

    /// <summary>Returns the number of projects in the refetched active list, or &lt; 0 when the
    /// body isn't the expected mapping.</summary>
    public static int UpdateFromListBody(string rawBody)
    {
        // An unparsable body or projects object returns -1 without touching the current map or
        // Loaded, so the last good list stays in use.
        var root = OtaJson.ParseObject((rawBody ?? "").Trim());
        if (root == null) return -1;
        string projects = OtaJson.Obj(root, "projects");
        // The projects object may sit at the top level or under data.
        if (projects == null) projects = OtaJson.Obj(OtaJson.ParseObject(OtaJson.Obj(root, "data")), "projects");
        var map = OtaJson.ParseObject(projects);
        if (map == null) return -1;
        var nm = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var kv in map)
        {
            // Non-object entries are skipped but still counted in map.Count below.
            if (kv.Value == null || kv.Value.Kind != 'o') continue;
            var e = OtaJson.ParseObject(kv.Value.Text);
            if (e == null) continue;
            string site = OtaJson.Str(e, "site_name");
            if (string.IsNullOrEmpty(site)) site = kv.Key;
            // [0]=authority [1]=canonical_project_id [2]=access [3]=credential_id.
            nm[site] = new[] {
                OtaJson.Str(e, "authority") ?? "", OtaJson.Str(e, "canonical_project_id") ?? "",
                OtaJson.Str(e, "access") ?? "", OtaJson.Str(e, "credential_id") ?? "",
                // [4]=list-row recency [5]=status.
                RecencyField(e), OtaJson.Str(e, "status") ?? ""
            };
            // When site_name differs from the key, the same row is stored under both names, so
            // lookups work with either.
            if (!string.Equals(site, kv.Key, System.StringComparison.OrdinalIgnoreCase)) nm[kv.Key] = nm[site];
        }
        // The old map is replaced whole, so sites missing from the new list disappear; _count
        // counts raw entries, skipped ones included and aliases not.
        lock (_lk) { _map = nm; _loaded = true; _count = map.Count; }
        var h = Updated;
        // The handler is copied to a local and run outside the lock; an exception from a
        // subscriber is ignored and cannot fail the refetch.
        if (h != null) { try { h(); } catch { } }
        return map.Count;
    }

    /// <summary>Count of projects in the last successful active-list refetch (0 = never
    /// refetched).</summary>
    public static int Count { get { lock (_lk) { return _count; } } }

    /// <summary>Fired (best-effort) after every successful refetch.</summary>
    internal static event System.Action Updated;

    internal static void ResetForTest()
    {
        lock (_lk) { _map = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase); _skipLogged.Clear(); _loaded = false; _count = 0; }
    }

    /// <summary>True only the first time a site is passed in this process, so the skip is
    /// logged once per site.</summary>
    internal static bool FirstSkip(string siteName)
    {
        // HashSet.Add returns true only for a new name; null maps to "" and case is ignored, so
        // "Site" and "site" share one slot.
        lock (_lk) { return _skipLogged.Add(siteName ?? ""); }
    }
}
