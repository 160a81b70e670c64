/*
 * Compares dotted version strings part by part as integers, and decides when the installed build
 * counts as up to date against the offered one. ForcedUpToDate is built on Compare, and Compare on
 * CompareGate.
 */
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// Version comparison and the "reinstall forces up-to-date" rule. Up-to-date when
/// the signed manifest version is the SAME as the running build, or OLDER than it.
/// </summary>
public static class UpdateVersions
{
    /// <summary>Leading-number compare, e.g. "2.9.10" vs "2.9.9" -> 1.</summary>
    public static int Compare(string a, string b)
    {
        // If either side is empty the result is 0, so a missing version never ranks as newer or
        // older.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return 0;
        }
        return CompareGate(a, b);
    }

    /// <summary>The "should offer or install" comparison: -1 / 0 / 1, part by
    /// part. A part that is not a plain number counts as 0.</summary>
    public static int CompareGate(string a, string b)
    {
        var pa = (a ?? "").Split('.');
        var pb = (b ?? "").Split('.');
        // The shorter version is padded with zeros, so "2.9" vs "2.9.0" gives 0.
        var n = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < n; i++)
        {
            int xa = 0;
            int xb = 0;
            if (i < pa.Length)
            {
                // A failed parse leaves 0, so "1.2-beta" vs "1.2" gives 0; a part too large for
                // int also counts as 0.
                int.TryParse(pa[i], out xa);
            }
            if (i < pb.Length)
            {
                int.TryParse(pb[i], out xb);
            }
            if (xa != xb)
            {
                return xa < xb ? -1 : 1;
            }
        }
        return 0;
    }

    // Whether the page should show "up to date" given what the manifest offered
    // and the build on this machine. Equal is the classic repair case; older
    // keeps a deliberate rollback from looking like an outstanding update forever.
    public static bool ForcedUpToDate(string? manifestVersion, string? localVersion)
    {
        if (string.IsNullOrEmpty(manifestVersion) || string.IsNullOrEmpty(localVersion))
        {
            return false;
        }
        // Manifest 2.9.9 against local 2.9.10 gives true through the second test, while manifest
        // 2.9.10 against local 2.9.9 gives false.
        return Compare(manifestVersion!, localVersion!) == 0
            || Compare(localVersion!, manifestVersion!) > 0;
    }
}
