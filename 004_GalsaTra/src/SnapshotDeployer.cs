/*
 * Holds the retired snapshot-deploy entry points for URLs, tokens, install checks and per-site
 * cooldowns. Each member ignores its arguments, records its own name through
 * LegacyRetired.CountSnapshotPhpCall and returns the neutral value for its type: null strings,
 * false flags, zero minutes, or nothing. No state is kept between calls, so a cooldown set here is
 * never seen by the cooldown queries.
 */
namespace GalsaTra
{
    /// <summary>
    /// Retired snapshot-fetch deploy. Every member only counts the call
    /// and returns an empty result.
    /// </summary>
    public static class SnapshotDeployer
    {
        private static readonly object _legacyRetiredTypeInit = new object();

        /// <summary>
        /// Retired: counts the call and returns null.
        /// </summary>
        internal static string BuildSnapshotUrlFromSite(string siteName, SC cfg)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.BuildSnapshotUrlFromSite");
            return null;
        }

        internal static string BuildSnapshotUrl(SC cfg)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.BuildSnapshotUrl");
            return null;
        }

        internal static void ClearDeployCooldown(string siteName)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.ClearDeployCooldown");
        }

        internal static int DeployCooldownRemainingMin(string siteName)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.DeployCooldownRemainingMin");
            // Zero pairs with IsInDeployCooldown returning false, so a caller reading either one
            // sees no cooldown pending.
            return 0;
        }

        internal static bool EnsureInstalledInternal(string siteName, SC cfg)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.EnsureInstalledInternal");
            // Both install checks report false regardless of site or configuration, so no install
            // is ever reported as done.
            return false;
        }

        internal static bool EnsureInstalled(string siteName, SC cfg)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.EnsureInstalled");
            return false;
        }

        internal static string GenerateToken()
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.GenerateToken");
            // No token is produced; the null matches what SecretStore.GetSnapshotToken returns.
            return null;
        }

        internal static bool IsInDeployCooldown(string siteName)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.IsInDeployCooldown");
            return false;
        }

        internal static string RenderScript(string token)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.RenderScript");
            return null;
        }

        internal static void SetDeployCooldown(string siteName)
        {
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.SetDeployCooldown");
        }

        /// <summary>
        /// Retired: counts the call and returns null.
        /// </summary>
        internal static string BuildFetchUrl(
            string baseUrl,
            string token,
            long sinceUnix,
            bool includeHash)
        {
            // Both overloads record the same name, so the count cannot tell which overload was
            // called.
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.BuildFetchUrl");
            return null;
        }

        internal static string BuildFetchUrl(
            string baseUrl,
            string token,
            long sinceUnix,
            bool includeHash,
            string cursor,
            int limit)
        {
            // The cursor and limit arguments are ignored like the others, and this overload also
            // returns null.
            LegacyRetired.CountSnapshotPhpCall("SnapshotDeployer.BuildFetchUrl");
            return null;
        }
    }
}
