/*
 * Each time a project tab is entered, decides whether to let it through, returning null, or to
 * return Overview content to show instead. It also tells the workspace service which section is
 * open. The only state is the project of the current visit, compared without regard to case.
 * Entering tabs of the same project counts as one visit until EnterPage clears it on the Auth page
 * or ends it on the Projects page.
 */
using System;
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Workspace
{
    // Gate run as project tabs and pages are entered:
    //   - remembers the project currently being visited and reports each visit;
    //   - the Rules tab redirects to the overview when the stored role may not see it;
    //   - a tab outside the Workspace area redirects to the overview when the project
    //     is not registered on the server.
    // Every entry records the opened section.
    internal sealed class ProjectTabGate : IProjectTabGate
    {
        string _visitSite; // the site the current project visit is for

        internal string VisitSite => _visitSite;
        internal int NotRegisteredRedirects { get; private set; }
        internal int ContextRedirects { get; private set; }

        /// <summary>
        /// Returns null to let the requested tab show, or the Overview content to show in its
        /// place.
        /// </summary>
        public Control EnterTab(IServiceHub hub, ProjectTab tab, string project)
        {
            // Entering site-a and then SITE-A is not a new visit, while site-a followed by site-b
            // is.
            bool newVisit = !string.Equals(_visitSite, project, StringComparison.OrdinalIgnoreCase);
            _visitSite = project;
            // The visit is reported before any redirect, so an entry that gets redirected still
            // counts as a visit.
            NoteVisit(hub, project, newVisit);
            // A tab the stored role does not map to never shows the page: redirect first,
            // dropping the active section.
            if (ReferenceEquals(tab, ProjectPages.Rules))
            {
                // Only the concrete ProjectHeader offers Last; with any other header, or none, the
                // role check is skipped.
                var hdr = hub?.TryGet<IProjectHeader>() as ProjectHeader;
                var entry = hdr != null ? hdr.Last(project) : null;
                // Redirects only when there is a successful stored entry; with no entry, or a
                // failed one, the Rules tab goes on to the checks below.
                if (entry != null && entry.Ok && !ProjectPages.TabVisibleTo(tab, entry.IsOwner))
                {
                    ContextRedirects++;
                    OpenSection(hub, project, null);
                    return OverviewPage.Content(hub, project);
                }
            }
            // Workspace tabs pass through; everything else redirects to the overview's
            // not-registered state when the live state says so.
            if (tab == null || tab.Area == "Workspace") { OpenSection(hub, project, tab); return null; }
            var svc = hub.TryGet<IWorkspaceService>();
            // NotRegistered returns false when its check fails, so an unreachable service never
            // blocks a tab.
            if (!OverviewPage.NotRegistered(svc, project)) { OpenSection(hub, project, tab); return null; }
            NotRegisteredRedirects++;
            // Redirects record a null section, because the requested tab is not the one being
            // shown.
            OpenSection(hub, project, null);
            return OverviewPage.Content(hub, project);
        }

        static void OpenSection(IServiceHub hub, string project, ProjectTab tab)
        {
            // A null project is sent as an empty string, and any exception from the service is
            // ignored.
            try { var ws = hub?.TryGet<IWorkspaceService>(); ws?.SetOpenSection(project ?? "", UnreadSections.OfTab(tab)); } catch { }
        }

        public void EnterPage(IServiceHub hub, string area, string title)
        {
            // Entering any non-tab page clears the open section before the area checks run.
            OpenSection(hub, "", null); // no project tab now
            // The Auth area drops the visit without reporting it.
            if (string.Equals(area, "Auth", StringComparison.Ordinal)) { _visitSite = null; return; }
            // Only the Projects page in the Projects area ends a visit; the title is matched
            // without regard to case, but the area is matched exactly.
            if (!string.Equals(area, "Projects", StringComparison.Ordinal) || !string.Equals(title, "Projects", StringComparison.OrdinalIgnoreCase)) return;
            // Leaving a project tab for the Projects page ends the current visit.
            string last = _visitSite; _visitSite = null;
            // Passing force reports the visit that is ending even though the project did not
            // change.
            if (last != null) NoteVisit(hub, last, force: true);
        }

        // Reports the visited project to the projects service; every failure is swallowed.
        static void NoteVisit(IServiceHub hub, string site, bool force)
        {
            try
            {
                var svc = hub?.TryGet<GalsaTra.App.Areas.Projects.IProjectsService>();
                svc?.NoteProjectVisit(site, force);
            }
            catch { }
        }
    }
}
