/*
 * Lists the states and choices of the projects page: badge tones, page views, how a project is
 * left, and sample scenarios.
 */
namespace GalsaTra.App.Areas.Projects;

public enum BadgeTone
{
    Primary,
    Success,
    Warning,
    Danger,
    Muted,
    Neutral,
}

public enum ProjectsViewState
{
    Loading,
    Error,
    Empty,
    Full,
}

public enum ProjectExit
{
    /// <summary>
    /// None is the default, meaning no exit was chosen.
    /// </summary>
    None,
    Remove,
    Leave,
}

public enum SampleScenario
{
    Full,
    Empty,
    EmptyUnverified,
    Offline,
    Loading,
    Error,
    WithInvites,
}
