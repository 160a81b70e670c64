/*
 * Builds the Settings tab for the current project in the project frame. It has no registration
 * redirect, so it opens even for an unregistered project.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    internal sealed class SettingsPage : IPage
    {
        public string Area => "Workspace";
        public string Title => ProjectPages.Settings.Label;

        public Control Build(IServiceHub hub)
        {
            string p = ProjectPageFrame.ProjectOf(hub);
            return ProjectPageFrame.Build(hub, p, Title, new SettingsView(hub.Get<IWorkspaceService>(), p, hub.TryGet<ICoworkingPrefService>(), hub.TryGet<INavigator>()),
                24);
        }
    }
}
