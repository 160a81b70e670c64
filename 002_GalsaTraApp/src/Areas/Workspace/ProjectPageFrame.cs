/*
 * Builds the standard layout of a project page, with an optional header docked on top and the page
 * body in a vertically scrolling column below it. ProjectOf works out which project the page
 * shows.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Tk = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Workspace
{
    // The frame every project page is drawn in: the project header above a scrolled column.
    internal static class ProjectPageFrame
    {
        internal static string ProjectOf(IServiceHub hub)
        {
            // A non-empty string parameter from the navigator wins; otherwise the workspace's
            // default project is used, and "" when neither service is registered.
            var v = hub.TryGet<INavigator>()?.CurrentParameter as string;
            return !string.IsNullOrEmpty(v) ? v : (hub.TryGet<IWorkspaceService>()?.DefaultProject ?? "");
        }

        internal static DockPanel Build(IServiceHub hub, string project, string tab, Control body, double top)
        {
            // The tag combines tab and project, so tab Board in project alpha gives
            // "workspace:Board:alpha".
            var panel = new DockPanel { LastChildFill = true, Tag = "workspace:" + tab + ":" + project };
            var header = hub.TryGet<IProjectHeader>()?.Build(hub, project, tab);
            // The header is left out when the service is missing or returns null, and the body
            // then fills the whole panel.
            if (header != null) { DockPanel.SetDock(header, global::Avalonia.Controls.Dock.Top); panel.Children.Add(header); }
            // Horizontal scrolling is off, so the column is held to the viewport width; top sets
            // the space above the body, and 40 pixels always follow it.
            var scroll = new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new WsColumn { Child = body, Margin = new Avalonia.Thickness(0, top, 0, 40) },
                Tag = "page-scroll" };
            // The scroller is added last, so LastChildFill gives it all the space under the
            // header.
            panel.Children.Add(scroll);
            return panel;
        }
    }
}
