/*
 * Defines the contract between the Timeline view-model and its data source. ITimelineService
 * covers the event fetch, local runtime state, the last-seen marker, clock, identity and tracing.
 * TimelineHttpAnswer carries a fetch result as plain fields, and TimelineIdentity carries the user
 * and install details. Each TimelineHttpAnswer factory fills one outcome and leaves the rest at
 * defaults.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>One server HTTP answer, decoupled from WebException/WebResponse so
/// the view-model is unit-testable.  Either <see cref="TransportError"/> is set
/// (the request never got an HTTP answer) or the HTTP answer is set.</summary>
public sealed class TimelineHttpAnswer
{
    public int HttpStatus;          // 0 = no HTTP answer
    public string Body;             // null unless HttpStatus in 2xx
    public string TransportError;   // WebExceptionStatus name, or null
    public string FaultMessage;     // message of a thrown fault, or null
    /// <summary>
    /// Requires no transport error, no fault and a 2xx status. An answer created with new and never
    /// filled has status 0 and is not Ok.
    /// </summary>
    public bool Ok { get { return TransportError == null && FaultMessage == null && HttpStatus >= 200 && HttpStatus < 300; } }

    /// <summary>
    /// Success always records 200 and turns a null body into "", so answers from Success never
    /// carry a null Body.
    /// </summary>
    public static TimelineHttpAnswer Success(string body) { return new TimelineHttpAnswer { HttpStatus = 200, Body = body ?? "" }; }
    public static TimelineHttpAnswer Http(int status) { return new TimelineHttpAnswer { HttpStatus = status }; }
    /// <summary>
    /// A null transport name becomes "UnknownError" and a null fault message becomes "". Either way
    /// the field stays non-null, which keeps Ok false.
    /// </summary>
    public static TimelineHttpAnswer Transport(string status) { return new TimelineHttpAnswer { TransportError = status ?? "UnknownError" }; }
    public static TimelineHttpAnswer Failed(string message) { return new TimelineHttpAnswer { FaultMessage = message ?? "" }; }
}

/// <summary>The seam the Timeline view-model talks through: observation of
/// state GalsaTra.Core already owns.</summary>
public interface ITimelineService
{
    /// <summary>Authenticated GET of ../coord/events/since.php in one of its
    /// two modes: a forward poll above <paramref name="sinceSeq"/>, or an
    /// older page below <paramref name="beforeSeq"/> when that is set.
    /// Runs on a worker thread; never throws for an HTTP or transport
    /// failure.</summary>
    Task<TimelineHttpAnswer> FetchEventsAsync(string project, long sinceSeq, long beforeSeq, int limit, CancellationToken ct);

    /// <summary>The project's .sync/runtime_state.json text, or null if absent
    /// on this machine.</summary>
    string ReadRuntimeStateJson(string project);

    /// <summary>A short summary of the local runtime state for the
    /// diagnostic copy.</summary>
    string LocalStateSummary(string project);

    /// <summary>The Timeline last-seen marker for a project (read-only).</summary>
    DateTime GetLastSeen(string project);
    /// <summary>Advances the marker — opening Timeline proves the user
    /// looked.</summary>
    void MarkSeen(string project);

    /// <summary>"Now" / the machine's local zone, injected for tests.</summary>
    DateTime UtcNow { get; }
    TimeZoneInfo LocalZone { get; }
    TimelineIdentity Identity { get; }

    /// <summary>The product's observability seam: routes known events
    /// through SnLog with their classification, everything else to the
    /// flat FO.Log stream.</summary>
    void Trace(string component, string eventName, string detail);
}

/// <summary>
/// The empty strings and "(unknown)" are what CoreTimelineService leaves in place when Core is not
/// loaded, so the adapter hands out no null fields.
/// </summary>
public sealed class TimelineIdentity
{
    public string UserId = "";
    public string FirstName = "";
    public string Email = "";
    public string Gate = "";
    public string AppVersion = "(unknown)";
}
