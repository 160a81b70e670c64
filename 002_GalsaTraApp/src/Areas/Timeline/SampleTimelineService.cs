/*
 * Serves the Timeline view-model offline for the fixed sample project. A small fixed set of cloud
 * events (agent sessions, an incident, a grant and a conflict) is answered the way
 * ../coord/events/since.php answers: newest first, bounded by since_seq or before_seq and the
 * limit, inside an ok:true envelope with window_start_seq. The scenario chosen at construction
 * replaces that with an empty list, no answer, a transport failure, a 429, a body that is not a
 * GalsaTra answer, a local runtime state in trouble, or a failure after the first good fetch.
 * The clock and zone are fixed so times never drift between runs; nothing is sent or written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline;

public sealed class SampleTimelineService : ITimelineService
{
    // Same fixed day and zone as the sample Activity service.
    public static readonly DateTime SampleNowUtc = new DateTime(2026, 11, 13, 10, 30, 0, DateTimeKind.Utc);
    public static readonly TimeZoneInfo SampleZone = TimeZoneInfo.CreateCustomTimeZone(
        "GalsaTra sample (UTC+01:00)", TimeSpan.FromHours(1), "GalsaTra sample", "GalsaTra sample");

    private readonly SampleTimelineScenario _scenario;
    private int _fetches;
    private DateTime _lastSeen = DateTime.MinValue;

    /// <summary>Every Trace call, as "component event detail", in order.</summary>
    public readonly List<string> Traces = new List<string>();

    public SampleTimelineService(SampleTimelineScenario scenario = SampleTimelineScenario.Full)
    {
        _scenario = scenario;
    }

    public DateTime UtcNow { get; set; } = SampleNowUtc;
    public TimeZoneInfo LocalZone { get { return SampleZone; } }

    public TimelineIdentity Identity
    {
        get
        {
            return new TimelineIdentity { UserId = "usr_p_alex", FirstName = "Alex", Email = "alex@example.com",
                                          Gate = "gate_sample01", AppVersion = "sample" };
        }
    }

    // (seq, minutes before SampleNowUtc, event, category, path, user label, gate)
    private static readonly (long seq, int ago, string ev, string cat, string path, string who, string gate)[] Events =
    {
        (1048, 12,   "agent_session_started",   "agent",    "",                               "Claude Code", "gate_sample01"),
        (1047, 55,   "grant_authorized",        "grant",    "includes/payments/webhook.php",  "Alex Rivera", "gate_sample01"),
        (1046, 140,  "incident_resolved",       "incident", "",                               "Sam Lee",     "gate_sample02"),
        (1045, 610,  "conflict_resolved_by_user","sync",    "public/index.php",               "Sam Lee",     "gate_sample02"),
        (1044, 1005, "agent_session_ended",     "agent",    "",                               "Cursor",      "gate_sample02"),
        (1043, 1070, "incident_created",        "incident", "",                               "GalsaTra",    "gate_sample02"),
        (1042, 1090, "agent_session_started",   "agent",    "",                               "Cursor",      "gate_sample02"),
        (1041, 2880, "action_skipped",          "sync",     "wp-config.php",                  "GalsaTra",    "gate_sample01"),
    };
    private const long WindowStartSeq = 1040;

    public Task<TimelineHttpAnswer> FetchEventsAsync(string project, long sinceSeq, long beforeSeq, int limit, CancellationToken ct)
    {
        int n = Interlocked.Increment(ref _fetches);
        switch (_scenario)
        {
            // Never answers, so the view stays in its loading state.
            case SampleTimelineScenario.Loading:
                return new TaskCompletionSource<TimelineHttpAnswer>().Task;
            case SampleTimelineScenario.Error:
                return Task.FromResult(TimelineHttpAnswer.Transport("ConnectFailure"));
            case SampleTimelineScenario.RateLimited:
                return Task.FromResult(TimelineHttpAnswer.Http(429));
            case SampleTimelineScenario.NotGalsaTra:
                return Task.FromResult(TimelineHttpAnswer.Success("<html><body>502 Bad Gateway</body></html>"));
            case SampleTimelineScenario.FailsAfterFirst:
                if (n > 1) return Task.FromResult(TimelineHttpAnswer.Transport("Timeout"));
                break;
        }
        return Task.FromResult(TimelineHttpAnswer.Success(Body(sinceSeq, beforeSeq, limit)));
    }

    /// <summary>One answer as the server sends it, newest first.</summary>
    internal string Body(long sinceSeq, long beforeSeq, int limit)
    {
        var sb = new StringBuilder("{\"ok\":true,\"code\":\"OK\",\"data\":{\"window_start_seq\":")
            .Append(_scenario == SampleTimelineScenario.Empty ? 0 : WindowStartSeq).Append(",\"events\":[");
        int taken = 0;
        if (_scenario != SampleTimelineScenario.Empty)
            foreach (var e in Events)
            {
                // before_seq, when set, wins over since_seq, as on the server.
                if (beforeSeq > 0 ? e.seq >= beforeSeq : e.seq <= sinceSeq) continue;
                if (taken >= Math.Max(1, limit)) break;
                if (taken++ > 0) sb.Append(',');
                sb.Append("{\"seq\":").Append(e.seq)
                  .Append(",\"received_at\":\"").Append(SampleNowUtc.AddMinutes(-e.ago).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                  .Append("\",\"event_type\":\"").Append(e.ev).Append("\",\"category\":\"").Append(e.cat)
                  .Append("\",\"component\":\"sync\",\"rel_path\":[").Append(e.path.Length > 0 ? "\"" + e.path + "\"" : "")
                  .Append("],\"user_label\":\"").Append(e.who).Append("\",\"gate_id\":\"").Append(e.gate).Append("\"}");
            }
        return sb.Append("]}}").ToString();
    }

    /// <summary>Only the ProjectProblem scenario has a local runtime state, and it is in trouble.</summary>
    public string ReadRuntimeStateJson(string project)
    {
        if (_scenario != SampleTimelineScenario.ProjectProblem) return null;
        return "{\"primary_state\":\"AttentionRequiredSystemic\",\"activity_state\":\"Idle\","
             + "\"scheduler_status\":\"paused\",\"recommended_action\":\"Check the FTP password in Connections\"}";
    }

    public string LocalStateSummary(string project)
    {
        return _scenario == SampleTimelineScenario.ProjectProblem
            ? "AttentionRequiredSystemic / Idle / scheduler=paused — Check the FTP password in Connections"
            : "(local state unavailable)";
    }

    public DateTime GetLastSeen(string project) { return _lastSeen; }
    public void MarkSeen(string project) { _lastSeen = UtcNow; }

    public void Trace(string component, string eventName, string detail)
    {
        lock (Traces) Traces.Add(component + " " + eventName + " " + (detail ?? ""));
    }
}
