/*
 * Defines the fixed set of project tabs, each a label paired with a navigator area, and the filter
 * record the Activity tab can receive. Opening a tab passes its area, its label and the project to
 * an INavigator. OpenActivity first hands an ActivityRequest to the hub's IActivityRequests
 * service, when there is one, and only then opens the page.
 */
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// Nine fixed pages per project.
/// </summary>
public static class ProjectPages
{
    /// <summary>Human label for the Rules tab.</summary>
    public const string RulesLabel = "Context";
    /// <summary>The Context tab is not locked to owners.</summary>
    public const bool ContextOwnerOnly = false;

    /// <summary>Human labels for the Coworking and Conversations tabs.</summary>
    public const string CoworkingLabel = "Coworking";
    public const string ConversationsLabel = "Chats";

    /// <summary>
    /// Several tabs share one area and differ only by label, so within an area the label is what
    /// tells them apart, as with Planning and Rules under Manifest.
    /// </summary>
    public static readonly ProjectTab Overview = new("Overview", "Workspace");
    public static readonly ProjectTab Planning = new("Planning", "Manifest");
    public static readonly ProjectTab Rules = new(RulesLabel, "Manifest");
    public static readonly ProjectTab Activity = new("Activity", "Timeline");
    public static readonly ProjectTab Insights = new("Insights", "Workspace");
    public static readonly ProjectTab Coworking = new("Coworking", "Workspace");
    public static readonly ProjectTab Connections = new("Connections", "Workspace");
    public static readonly ProjectTab Settings = new("Settings", "Workspace");
    public static readonly ProjectTab Conversations = new("Chats", "Syndication");

    /// <summary>
    /// Display order: Coworking comes second here although it is declared sixth.
    /// </summary>
    public static readonly ProjectTab[] Tabs =
    {
        Overview, Coworking, Planning, Rules, Activity, Insights, Connections, Settings, Conversations,
    };

    /// <summary>Project-workspace visibility for a profile role. Every page is visible to
    /// every role.</summary>
    public static bool TabVisibleTo(ProjectTab tab, bool owner) => tab != Rules || owner || true;

    /// <summary>Opens a project page.</summary>
    public static void Open(INavigator nav, ProjectTab tab, string project) =>
        nav.Open(tab.Area, tab.Label, project);

    public static void OpenActivity(IServiceHub hub, INavigator nav, string project, ActivityRequest request)
    {
        // With no navigator nothing happens at all, so the request is not delivered either.
        if (nav == null) return;
        // The request is delivered only when both request and hub are non-null and the hub holds
        // an IActivityRequests; otherwise the page opens with no request handed over.
        var requests = request != null && hub != null ? hub.TryGet<IActivityRequests>() : null;
        if (requests != null)
        {
            // An exception from the request service is swallowed, so the page still opens.
            try { requests.Request(project, request); }
            catch { }
        }
        Open(nav, Activity, project);
    }

}

/// <summary>Filter request for the Activity page.</summary>
public sealed class ActivityRequest
{
    /// <summary>
    /// Empty strings and DateTime.MinValue mean "not set"; HasEntry and HasFilter test against
    /// exactly these defaults.
    /// </summary>
    public string EntryId = "";
    public System.DateTime SinceUtc = System.DateTime.MinValue;
    public System.DateTime BeforeUtc = System.DateTime.MinValue;
    public string Actor = "";
    public string Path = "";
    public string Query = "";
    /// <summary>
    /// SystemView is not counted by HasFilter, so a request with only SystemView set reports no
    /// filter.
    /// </summary>
    public bool SystemView;
    public bool HasEntry => !string.IsNullOrEmpty(EntryId);
    /// <summary>
    /// Example: a request with only Actor = "x" set gives HasFilter true and HasEntry false.
    /// </summary>
    public bool HasFilter => SinceUtc != System.DateTime.MinValue || BeforeUtc != System.DateTime.MinValue ||
                              !string.IsNullOrEmpty(Actor) || !string.IsNullOrEmpty(Path) ||
                              !string.IsNullOrEmpty(Query);
}
