/*
 * Opens the project's Planning or Rules page at a given filter or item, the way
 * ConversationsDestinations opens a chat: the target is handed to the Manifest pages through the
 * hub's IManifestRequests before navigating, so the page finds it when it builds (or applies it in
 * place when it is already showing). Returns false only when there is no navigator or no project.
 */
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace;

internal static class ManifestDestinations
{
    public static bool OpenPlanning(IServiceHub hub, string project, string filter, string id)
    {
        INavigator? nav = hub?.TryGet<INavigator>();
        if (nav == null || string.IsNullOrEmpty(project)) return false;
        var req = hub!.TryGet<IManifestRequests>();
        if (req != null)
        {
            // The filter names the planning sub-tab; an id opens that item on top of it.
            if (!string.IsNullOrWhiteSpace(filter)) req.ShowFilter(project, filter.Trim());
            if (!string.IsNullOrWhiteSpace(id)) req.OpenItem(project, GalsaTra.App.Areas.Manifest.PlanKind.Planning, id.Trim());
        }
        ProjectPages.Open(nav, ProjectPages.Planning, project);
        return true;
    }

    public static bool OpenRules(IServiceHub hub, string project, string id)
    {
        INavigator? nav = hub?.TryGet<INavigator>();
        if (nav == null || string.IsNullOrEmpty(project)) return false;
        var req = hub!.TryGet<IManifestRequests>();
        if (req != null && !string.IsNullOrWhiteSpace(id))
            req.OpenItem(project, GalsaTra.App.Areas.Manifest.PlanKind.Environment, id.Trim());
        ProjectPages.Open(nav, ProjectPages.Rules, project);
        return true;
    }
}
