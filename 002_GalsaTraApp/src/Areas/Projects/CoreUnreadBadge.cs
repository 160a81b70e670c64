/*
 * Returns a sidebar badge text for a site; empty input, a null badge or any thrown exception all
 * yield an empty string.
 */
namespace GalsaTra.App.Areas.Projects
{
    // Core project unread badge adapter for sidebar rows.
    internal static class CoreUnreadBadge
    {
        internal static string For(string site)
        {
            if (string.IsNullOrEmpty(site)) return "";
            try { return CoreSeamBridge.Unread.ProjectBadge(site) ?? ""; } catch { return ""; }
        }
    }
}
