/*
 * Builds the Connections tab. Two checks can replace it with the Overview content: first an
 * unregistered project, then a project the workspace service says the user does not manage, each
 * with its own counter.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    internal sealed class ConnectionsPage : IPage
    {
        public string Area => "Workspace";
        public string Title => ProjectPages.Connections.Label;

        internal int Redirects { get; private set; }
        internal int NotRegisteredRedirects { get; private set; }

        public Control Build(IServiceHub hub)
        {
            string p = ProjectPageFrame.ProjectOf(hub);
            var svc = hub.Get<IWorkspaceService>();
            if (OverviewPage.NotRegistered(svc, p)) { NotRegisteredRedirects++; return OverviewPage.Content(hub, p); }
            // Runs only after the registration check passes, so an unregistered project is counted
            // under NotRegisteredRedirects and never under Redirects.
            if (!svc.ManagesProject(p)) { Redirects++; return OverviewPage.Content(hub, p); }
            return ProjectPageFrame.Build(hub, p, Title, new ConnectionsView(svc, p, hub.TryGet<IStatusBar>(), hub.TryGet<INavigator>()) { Vaults = hub.TryGet<GalsaTra.App.Areas.Auth.IVaultSourceFactory>() }, 24);
        }
    }
}
