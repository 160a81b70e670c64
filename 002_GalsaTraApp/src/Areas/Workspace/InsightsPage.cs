/*
 * Builds the Insights tab for the current project. If the project is not registered, it returns
 * the Overview content instead and counts the redirect.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    internal sealed class InsightsPage : IPage
    {
        public string Area => "Workspace";
        public string Title => ProjectPages.Insights.Label;

        internal int NotRegisteredRedirects { get; private set; }

        public Control Build(IServiceHub hub)
        {
            string p = ProjectPageFrame.ProjectOf(hub);
            var svc = hub.Get<IWorkspaceService>();
            // The redirect returns Overview content, framed under the Overview label and not under
            // the Insights title.
            if (OverviewPage.NotRegistered(svc, p)) { NotRegisteredRedirects++; return OverviewPage.Content(hub, p); }
            var view = new InsightsView(svc, hub.TryGet<INavigator>(), p, hub);
            return ProjectPageFrame.Build(hub, p, Title, view, WsUi.HeaderToContent);
        }
    }
}
