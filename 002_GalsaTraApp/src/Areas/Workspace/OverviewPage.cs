/*
 * Builds the Overview tab, an OverviewView for the hub's current project inside the shared project
 * page frame. Other tabs and the tab gate reuse Content as their redirect target. NotRegistered is
 * the common check for a project the server does not know.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    internal sealed class OverviewPage : IPage
    {
        public string Area => "Workspace";
        public string Title => ProjectPages.Overview.Label;

        public Control Build(IServiceHub hub) => Content(hub, ProjectPageFrame.ProjectOf(hub));

        // Also the "not registered" redirect target for every project tab.
        internal static Control Content(IServiceHub hub, string p)
        {
            var view = new OverviewView(hub.Get<IWorkspaceService>(), hub.TryGet<INavigator>(), p, hub);
            return ProjectPageFrame.Build(hub, p, ProjectPages.Overview.Label, view, WsUi.HeaderToContent);
        }

        /// <summary>
        /// Returns false for a null service or when the check throws, so a failed lookup lets the
        /// tab open instead of redirecting.
        /// </summary>
        internal static bool NotRegistered(IWorkspaceService svc, string p) { try { return svc != null && svc.NotRegisteredOnServer(p); } catch { return false; } }
    }
}
