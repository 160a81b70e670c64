/*
 * Both public actions run the same sequence: check with Allowed that the service offers this exit
 * for the site, anchor dialogs to the owner's top-level window, confirm with a destructive dialog,
 * show a LoadingOverlay during the service call, then update the status bar and move the shell off
 * the site through LeaveWorkspaceOf. The overlay is always closed in a finally block, so a
 * throwing service never leaves it on screen. Exceptions are folded into an OperationResult, so
 * they go through the same result checks as reported failures. Each action returns true only once
 * the shell has left the project.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Projects;

/// <summary>
/// §1 — the shared, <i>confirmed</i> actions for leaving a project for good.
/// </summary>
/// <remarks>
/// <para>
/// <b>Each asks first</b>, then shows one overlay with a progress bar while the service works,
/// and finally moves the shell off the project that is no longer there.
/// </para>
/// </remarks>
public static class ProjectExitFlow
{
    /// <summary>
    /// The warning, then the destructive half. <paramref name="asManager"/> is passed on to the
    /// service, which decides what it means for the removal.
    /// </summary>
    /// <remarks>
    /// <b>It refuses, rather than asks again, when the site is not one it would offer here</b> —
    /// see <see cref="IProjectsService.ExitNow"/>.
    /// </remarks>
    public static async Task<bool> RemoveAsync(Visual owner, IProjectsService svc, IStatusBar status, INavigator nav,
                                               string site, bool asManager)
    {
        // These guards return false before any dialog, so a null service or an empty site never
        // shows a confirmation.
        if (svc == null || string.IsNullOrEmpty(site)) return false;
        if (!Allowed(svc, site, ProjectExit.Remove)) return false;
        // A null owner stays null here, and the dialogs receive it as it is.
        owner = WindowOf(owner);

        if (!await StyledDialog.Confirm(owner,
                ProjectsText.RemoveTitle(site), ProjectsText.DeleteWarningBody(site, asManager),
                "Remove project", "Cancel", danger: true)) return false;

        // The overlay opens only after the user confirms.
        var overlay = LoadingOverlay.Show(owner, ProjectsText.Removing(site));
        overlay.UpdateSecondary("Revoking credentials and managers' access.");
        // The service reports a percent out of 100; for example, p = 40 sets the bar to 40/100 and
        // the text to the same sentence with 40. Progress<T> runs this handler on the context
        // captured when it is constructed.
        var progress = new Progress<int>(p =>
        {
            overlay.UpdateProgress(p, 100);
            overlay.UpdateSecondary(ProjectsText.WithPercent("Revoking credentials and managers' access.", p));
        });

        OperationResult done;
        // A thrown exception becomes the result's Message. The check below then treats it like
        // the service declining: the user sees the message and stays on the project.
        try { done = await svc.RemoveProjectAsync(site, asManager, progress); }
        catch (Exception ex) { done = new OperationResult { Message = ex.Message }; }
        finally { overlay.Close(); }

        // Not Ok with an empty Failures list is the service declining outright. The user gets its
        // Message and stays on the project.
        if (!done.Ok && done.Failures.Count == 0)
        {
            // Nothing was touched.
            await StyledDialog.Warn(owner, "Warning", done.Message);
            return false;
        }

        // Status and navigation change before the warnings dialog, so the shell has already left
        // the project while the warnings are showing.
        if (status != null) status.Text = ProjectsText.Removed(site);
        LeaveWorkspaceOf(nav, site);
        // The project is gone, but some steps reported problems — tell the user which.
        if (done.Failures.Count > 0)
            await StyledDialog.Warn(owner, "Project removed, with warnings",
                ProjectsText.RemovedWithWarnings(site, done.Failures));
        return true;
    }

    /// <summary>
    /// Confirm, then ask the service to take this PC out of the project. Requires being signed in.
    /// </summary>
    public static async Task<bool> LeaveAsync(Visual owner, IProjectsService svc, IStatusBar status, INavigator nav, string site)
    {
        if (svc == null || string.IsNullOrEmpty(site)) return false;
        if (!Allowed(svc, site, ProjectExit.Leave)) return false;
        owner = WindowOf(owner);

        // Sign-in is checked after Allowed but before the confirmation, so a signed-out user is
        // never asked to confirm.
        if (!svc.IsSignedIn)
        {
            await StyledDialog.Warn(owner, "Disconnect", "You must be signed in to disconnect from a project.");
            return false;
        }

        if (!await StyledDialog.Confirm(owner, "Disconnect from project",
            ProjectsText.DisconnectBody(site), "Disconnect", "Cancel", danger: true)) return false;

        var overlay = LoadingOverlay.Show(owner, ProjectsText.Disconnecting(site));
        // LeaveProjectAsync takes no progress callback, so the bar sits at a fixed 30 for the
        // whole call.
        overlay.UpdateProgress(30, 100);
        overlay.UpdateSecondary(ProjectsText.WithPercent("Revoking your access…", 30));
        OperationResult done;
        try { done = await svc.LeaveProjectAsync(site); }
        catch (Exception ex) { done = new OperationResult { Message = ex.Message }; }
        finally { overlay.Close(); }

        if (done.Ok)
        {
            if (status != null) status.Text = ProjectsText.Disconnected(site);
            LeaveWorkspaceOf(nav, site);
            return true;
        }

        await StyledDialog.Warn(owner, "Disconnect", ProjectsText.DisconnectFailed(site, done.Message));
        return false;
    }

    /// <summary>
    /// Whether the left-for-good action may proceed: only when the service offers exactly this
    /// exit, or offers no answer (null) at all. A service that throws is a refusal.
    /// </summary>
    static bool Allowed(IProjectsService svc, string site, ProjectExit wanted)
    {
        // A null answer from ExitNow means the service does not restrict exits, so the action goes
        // ahead. Any other value must equal the wanted exit: a service answering Leave makes
        // RemoveAsync return false with no dialog at all.
        ProjectExit? now;
        try { now = svc.ExitNow(site); }
        catch { now = ProjectExit.None; }   // a service that cannot answer offers nothing, full stop
        return now is null || now == wanted;
    }

    /// <summary>
    /// The dialogs are anchored to the window that holds <paramref name="owner"/>, falling back to
    /// the owner itself.
    /// </summary>
    static Visual WindowOf(Visual owner) => owner == null ? null : TopLevel.GetTopLevel(owner) ?? owner;

    /// <summary>
    /// Moves the shell off a project that is no longer there. If the current page shows that site
    /// on one of its project tabs, the shell goes to "Projects"; either way the project is forgotten.
    /// </summary>
    public static void LeaveWorkspaceOf(INavigator nav, string site)
    {
        if (nav == null || string.IsNullOrEmpty(site)) return;
        // Navigation changes only when the current page's parameter names this site, compared
        // case-insensitively.
        if (string.Equals(nav.CurrentParameter as string, site, StringComparison.OrdinalIgnoreCase))
        {
            bool gone = false;
            // The current page counts as a project page when its area and title match a
            // ProjectTab. A non-tab page showing the same site stays open.
            foreach (ProjectTab tab in ProjectPages.Tabs)
                if (tab.Area == nav.CurrentArea && tab.Label == nav.CurrentTitle) { gone = true; break; }
            if (gone) nav.Open("Projects", null, null);
        }
        // ForgetProject runs whether or not the shell navigated. Its exceptions are swallowed, so
        // the caller's result does not depend on it.
        try { nav.ForgetProject(site); } catch { }
    }
}
