/*
 * Builds the Co-working tab for the current project inside the project frame with a 24px header
 * gap. It first applies the same unregistered-project redirect to Overview as the other tabs. The
 * tab view gets a factory in place of a live view, so a CoworkingView and the lookups for its
 * services happen only when the tab view calls the factory.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    // Workspace > Co-working: the co-working tab view for the current project, with a
    // factory for the live co-working view and the agent host boxes.
    internal sealed class CoworkingTabPage : IPage
    {
        public string Area => "Workspace";
        public string Title => ProjectPages.Coworking.Label;

        internal int NotRegisteredRedirects { get; private set; }

        public Control Build(IServiceHub hub)
        {
            string p = ProjectPageFrame.ProjectOf(hub);
            var svc = hub.Get<IWorkspaceService>();
            if (OverviewPage.NotRegistered(svc, p)) { NotRegisteredRedirects++; return OverviewPage.Content(hub, p); }
            // The live co-working view; null when the capacity service is not available.
            Func<CoworkingView> liveFactory = () =>
            {
                // The factory returns null when the capacity service is missing; the other
                // services are passed as found, null included.
                if (hub.TryGet<IContributorsCapacityService>() == null) return null;
                // The project list holds only the current project. The clock is a lambda over
                // svc.UtcNow, so it is read on each call, while svc.Zone is read once when the
                // view is built.
                return new CoworkingView(hub.TryGet<IContributorsCapacityService>(),
                                         hub.TryGet<ICoworkingActivityService>(),
                                         hub.TryGet<IWorkloadCensusService>(),
                                         () => Task.FromResult(new List<string> { p }),
                                         p, () => svc.UtcNow, svc.Zone, true)
                {
                    // Host launch and safe-close.
                    StartBox = hub.TryGet<ICoworkingStartBox>(),
                    ReleaseBox = hub.TryGet<ICoworkingReleaseBox>(),
                };
            };
            // Every service except the workspace service is fetched with TryGet, so the tab view
            // can be handed null for any of them.
            // The owner governs the project and may invite managers; the team listing below the
            // tab is read-only for everyone else.
            var nav = hub.TryGet<INavigator>();
            bool owner = svc.ManagesProject(p);
            var team = new ManagersView(svc, p, nav, true, !owner) { Margin = new Avalonia.Thickness(0, WsUi.SectionGap, 0, 0) };
            var view = new CoworkingTabView(svc, hub.TryGet<ICoworkingPrefService>(), p, nav, liveFactory,
                                     team, owner, hub.TryGet<ICoworkingRunningBox>(), hub.TryGet<ICoworkingAssignmentsService>());
            return ProjectPageFrame.Build(hub, p, Title, new StackPanel { Children = { view, team } }, 24);
        }
    }
}
