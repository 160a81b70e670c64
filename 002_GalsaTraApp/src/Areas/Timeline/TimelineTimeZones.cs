/*
 * Declares the timeline's data source, which also supplies the clock and time zone, along with the
 * work units and sample scenarios.
 */
namespace GalsaTra.App.Areas.Timeline;

internal enum ActQrEcc { M, L, H, Q }

public enum SampleTimelineScenario
{
    Full,
    Empty,
    Loading,
    Error,
    RateLimited,
    NotGalsaTra,
    ProjectProblem,
    FailsAfterFirst,
}

internal enum SampleActivityScenario
{
    Full,
    Empty,
    Loading,
    Error,
    SignedOut,
    LegacyServer,
}
