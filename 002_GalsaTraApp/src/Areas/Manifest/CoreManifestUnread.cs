/*
 * Checks and records whether a plan item is unread by passing the project, a section and the item
 * id to CoreSeamBridge.Unread. Any exception counts as "not unread" or "not marked".
 */
namespace GalsaTra.App.Areas.Manifest;

// The "New" dots, per machine (plan-52). The ledger is a local file under
// the GalsaTra data directory - this is UI state, not account truth, so it
// stays with the machine rather than roaming to the cloud. DTOs and
// ITechnicalManifestEntry do not change: the signals arrive in the lists
// the client already fetches for every screen.
sealed class CoreManifestUnread : IManifestUnread
{
    /// <summary>
    /// The default PlanKind maps to "planning"; every other kind maps to "environment".
    /// </summary>
    internal static string SectionOf(PlanKind kind)
        => kind != default(PlanKind) ? "environment" : "planning";

    public bool IsUnread(string project, PlanKind kind, string id)
    {
        try { return CoreSeamBridge.Unread.IsUnread(project ?? "", SectionOf(kind), id); }
        catch { return false; }
    }

    public bool MarkRead(string project, PlanKind kind, string id)
    {
        try { return CoreSeamBridge.Unread.MarkRead(project ?? "", SectionOf(kind), id); }
        catch { return false; }
    }
}
