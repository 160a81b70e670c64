/*
 * Builds the shared control behind both plan pages: each IPage below passes its PlanKind to
 * ManifestPages.Build, which resolves the project and services from the hub and hands them all to
 * a new ManifestView, under the project header when one is registered.
 */
using System;
using Avalonia.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Manifest;

// ================================================================
//  The two project-plan pages:
//
//      PlanningPage          kind = PLANNING
//      RulesPage             kind = ENVIRONMENT
//
//  Both open the plan of the project passed by the navigator
//  (the sample project in sample mode).
// ================================================================

internal static class ManifestPages
{
    internal static Control Build(IServiceHub hub, PlanKind kind)
    {
        // The navigator is optional, and its parameter counts only when it is a string; anything
        // else gives null. Outside sample mode a missing project stays null or empty and is passed
        // on as it is.
        string project = hub.TryGet<INavigator>()?.CurrentParameter as string;
        if (string.IsNullOrEmpty(project) && hub.SampleMode)
            project = SampleManifestData.Project;

        var service = hub.Get<IManifestService>();
        // Null when the service is absent or is not this concrete type.
        var requests = hub.TryGet<IManifestRequests>() as ManifestRequests;

        var view = new ManifestView(kind, hub, service, project, requests);
        // The project header and its tab bar above the page, as Chats and Activity have them; the
        // page alone when no IProjectHeader is registered.
        var header = hub.TryGet<IProjectHeader>()?.Build(hub, project ?? "",
            kind == PlanKind.Planning ? ProjectPages.Planning.Label : ProjectPages.Rules.Label);
        if (header == null) return view;
        var frame = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        frame.Children.Add(header);
        frame.Children.Add(view);
        return frame;
    }
}

/// <summary>The plan: what is to be developed.</summary>
internal sealed class PlanningPage : IPage
{
    public string Area  => "Manifest";
    public string Title => ProjectPages.Planning.Label;

    public Control Build(IServiceHub hub)
        => ManifestPages.Build(hub, PlanKind.Planning);
}

/// <summary>The constraints: what must not change.</summary>
internal sealed class RulesPage : IPage
{
    public string Area  => "Manifest";
    public string Title => ProjectPages.Rules.Label;

    public Control Build(IServiceHub hub)
        => ManifestPages.Build(hub, PlanKind.Environment);
}
