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

public interface ITimelineService
{
    /// <summary>
    /// The service provides the current UTC time and local zone, so timeline code has no need to
    /// read the system clock.
    /// </summary>
    System.DateTime UtcNow { get; }
    System.TimeZoneInfo LocalZone { get; }
    TimelineIdentity Identity { get; }
    /// <summary>
    /// Events are fetched by sequence number: sinceSeq and beforeSeq bound the window, and limit
    /// caps how many come back. The CancellationToken lets a pending fetch be dropped.
    /// </summary>
    System.Threading.Tasks.Task<TimelineHttpAnswer> FetchEventsAsync(string project, long sinceSeq, long beforeSeq, int limit, System.Threading.CancellationToken ct);
    string ReadRuntimeStateJson(string project);
    string LocalStateSummary(string project);
    /// <summary>
    /// GetLastSeen and MarkSeen keep a per-project mark of what the user has already viewed.
    /// </summary>
    System.DateTime GetLastSeen(string project);
    void MarkSeen(string project);
    void Trace(string component, string eventName, string detail);
}

internal interface IWorkUnitsService
{
    System.Threading.Tasks.Task<WorkUnitsAnswer> GetSessionUnitsAsync(string project, string sessionId);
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
