/*
 * Adapts the loaded Core state for the Timeline view-model behind ITimelineService.
 * FetchEventsAsync runs a blocking HttpWebRequest GET of the project's event history on the thread
 * pool and turns every outcome into one TimelineHttpAnswer, with StatusName naming transport
 * failures. LocalStateSummary prefers the LiveDerived delegate and otherwise scans the project's
 * runtime_state.json on disk. Trace sends known timeline events to SnLog.Emit, using Call for
 * their classification and ParseDetail to split the key=value detail string, and passes any other
 * event to FO.Log. Members that read CoreBoot check CoreBoot.IsLoaded first and return an empty or
 * not-loaded result without it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>Real adapter over the loaded GalsaTra.Core state.  Reads GalsaTra.Core
/// members only.</summary>
public sealed class CoreTimelineService : ITimelineService
{
    /// <summary>
    /// Optional source of a live (primary, activity) pair for a project. LocalStateSummary uses the
    /// file fallback when this is null, returns null, gives an empty Item1 or throws.
    /// </summary>
    public Func<string, Tuple<string, string>> LiveDerived { get; set; }

    public DateTime UtcNow { get { return DateTime.UtcNow; } }
    public TimeZoneInfo LocalZone { get { return TimeZoneInfo.Local; } }

    /// <summary>
    /// Built fresh on each read. AppVersion is always filled, but the user fields and Gate keep
    /// their empty defaults until CoreBoot is loaded. A loaded Core with no session still fills
    /// Gate, and null session fields become empty strings.
    /// </summary>
    public TimelineIdentity Identity
    {
        get
        {
            var id = new TimelineIdentity { AppVersion = CoreAssemblyVersion() };
            if (!CoreBoot.IsLoaded) return id;
            var s = CoreBoot.Session;
            if (s != null)
            {
                id.UserId = s.UserId ?? "";
                id.FirstName = s.FirstName ?? "";
                id.Email = s.Email ?? "";
            }
            id.Gate = CoreBoot.InstallIdValue ?? "";
            return id;
        }
    }

    private static string CoreAssemblyVersion()
    {
        try { var v = typeof(SyncProtocol).Assembly.GetName().Version; return v != null ? v.ToString() : "(unknown)"; }
        catch { return "(unknown)"; }
    }

    // ── cloud fetch ─────────────────────────────────────────────────────

    public Task<TimelineHttpAnswer> FetchEventsAsync(string project, long sinceSeq, long beforeSeq, int limit, CancellationToken ct)
    {
        // The token only goes to Task.Run, so it can stop the work from starting but does not
        // abort a request already under way; that relies on the request's own timeouts.
        return Task.Run(delegate { return Fetch(project, sinceSeq, beforeSeq, limit); }, ct);
    }

    private TimelineHttpAnswer Fetch(string project, long sinceSeq, long beforeSeq, int limit)
    {
        if (!CoreBoot.IsLoaded) return TimelineHttpAnswer.Transport("CoreNotLoaded");
        var s = CoreBoot.Session;
        string token = s != null ? s.Token : null;
        string gate = CoreBoot.InstallIdValue;
        // The outer try turns any exception other than WebException into Failed with its message,
        // such as a malformed URL or a stream read error. As a result, the method returns an
        // answer instead of throwing.
        try
        {
            // A positive beforeSeq selects the older-page mode and sends only before_seq;
            // otherwise only since_seq is sent. Example: project "a b", sinceSeq 40, beforeSeq 0,
            // limit 50 gives site_name=a%20b&since_seq=40&limit=50.
            string url = RemoteApi.BaseUrl + "/coord/events/since.php?site_name=" + Uri.EscapeDataString(project ?? "")
                       + (beforeSeq > 0 ? "&before_seq=" + beforeSeq : "&since_seq=" + sinceSeq)
                       + "&limit=" + limit;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.KeepAlive = false;
            req.UserAgent = "GalsaTra/" + SyncProtocol.CURRENT_GATE + " TimelineCloudFetch";
            // Each header is attached only when its value is non-empty, and a failing Headers.Add
            // is ignored, so the request still goes out without it.
            try { if (!string.IsNullOrEmpty(token)) req.Headers.Add("Authorization", "Bearer " + token); } catch { }
            try { if (!string.IsNullOrEmpty(gate)) req.Headers.Add("X-GalsaTra-Gate", gate); } catch { }
            req.Accept = "application/json";
            try
            {
                // GetResponse throws WebException for error statuses, so a response here is read
                // whole as UTF-8 and reported through Success, which records 200 whatever 2xx code
                // arrived.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return TimelineHttpAnswer.Success(reader.ReadToEnd());
            }
            catch (WebException wex)
            {
                // A WebException that carries a response becomes Http(status) after the response
                // is closed. One without a response keeps status 0 and becomes a transport failure
                // named by StatusName.
                int status = 0;
                var resp = wex.Response as HttpWebResponse;
                if (resp != null) status = (int)resp.StatusCode;
                try { if (resp != null) resp.Close(); } catch { }
                try { FO.Log("TIMELINE_CLOUD_FETCH_HTTP_ERR status=" + status + " msg=" + wex.Message); } catch { }
                return status > 0 ? TimelineHttpAnswer.Http(status) : TimelineHttpAnswer.Transport(StatusName(wex));
            }
        }
        catch (Exception ex) { return TimelineHttpAnswer.Failed(ex.Message); }
    }

    /// <summary>The real failure class, never the generic umbrella name.
    /// WebExceptionStatus.UnknownError hides the underlying class: a platform
    /// HttpWebRequest wraps handler failures in WebException with that
    /// umbrella status and the real cause as InnerException.
    /// Look through the inner exceptions (SocketException.SocketErrorCode,
    /// HttpRequestException.HttpRequestError) and map only to stable
    /// WebExceptionStatus names; every other shape is returned
    /// unchanged.  Pure — it only reads the exception already in hand.</summary>
    internal static string StatusName(WebException wex)
    {
        if (wex == null) return "UnknownError";
        if (wex.Status != WebExceptionStatus.UnknownError) return wex.Status.ToString();
        // Walks the InnerException chain from the outermost inward. The first SocketException
        // decides outright, while an HttpRequestException with an unmapped HttpRequestError lets
        // the walk go deeper. Example: WebException(UnknownError) wrapping
        // HttpRequestException(ConnectionError) gives "ConnectFailure". If nothing matches, the
        // result stays "UnknownError".
        for (Exception inner = wex.InnerException; inner != null; inner = inner.InnerException)
        {
            var sock = inner as System.Net.Sockets.SocketException;
            if (sock != null)
            {
                switch (sock.SocketErrorCode)
                {
                    case System.Net.Sockets.SocketError.TimedOut:
                        return WebExceptionStatus.Timeout.ToString();
                    case System.Net.Sockets.SocketError.HostNotFound:
                    case System.Net.Sockets.SocketError.TryAgain:
                    case System.Net.Sockets.SocketError.NoData:
                        return WebExceptionStatus.NameResolutionFailure.ToString();
                    default:
                        return WebExceptionStatus.ConnectFailure.ToString();
                }
            }
            var httpEx = inner as System.Net.Http.HttpRequestException;
            if (httpEx != null)
            {
                switch (httpEx.HttpRequestError)
                {
                    case System.Net.Http.HttpRequestError.NameResolutionError:
                        return WebExceptionStatus.NameResolutionFailure.ToString();
                    case System.Net.Http.HttpRequestError.ConnectionError:
                        return WebExceptionStatus.ConnectFailure.ToString();
                    case System.Net.Http.HttpRequestError.SecureConnectionError:
                        return WebExceptionStatus.SecureChannelFailure.ToString();
                    case System.Net.Http.HttpRequestError.ProxyTunnelError:
                        return WebExceptionStatus.ProxyNameResolutionFailure.ToString();
                }
            }
        }
        return wex.Status.ToString();
    }

    // ── local runtime state ─────────────────────────────────────────────

    private string RuntimeStatePath(string project)
    {
        // AppPaths.BaseDir is read only once Core is loaded; otherwise the path is null and
        // ReadRuntimeStateJson reports no file. Path.Combine skips the empty segment that a null
        // project becomes, giving projects/.sync/runtime_state.json.
        if (!CoreBoot.IsLoaded) return null;
        return Path.Combine(AppPaths.BaseDir, "projects", project ?? "", ".sync", "runtime_state.json");
    }

    public string ReadRuntimeStateJson(string project)
    {
        var p = RuntimeStatePath(project);
        if (p == null || !File.Exists(p)) return null;
        return File.ReadAllText(p, Encoding.UTF8);
    }

    /// <summary>Display-only derived state — the live derived readout when
    /// available, raw-field fallback from runtime_state.json otherwise.</summary>
    public string LocalStateSummary(string project)
    {
        try
        {
            // The live readout wins only with a non-empty Item1. ("A", "B") gives "A — B" and
            // ("A", "") gives "A". An exception from the delegate is swallowed, so the file
            // fallback still runs.
            var live = LiveDerived;
            var derived = live != null ? live(project) : null;
            if (derived != null)
            {
                var primary = derived.Item1 ?? "";
                var activity = derived.Item2 ?? "";
                if (!string.IsNullOrEmpty(primary)) return string.IsNullOrEmpty(activity) ? primary : primary + " — " + activity;
            }
        }
        catch { }
        try
        {
            var json = ReadRuntimeStateJson(project);
            if (json == null) return "(local state unavailable)";
            // Three fields are read through TimelineText.ExtractStr. scheduler_status is read by
            // hand as the text between the first two double quotes after the colon that follows
            // the key.
            string primaryState = TimelineText.ExtractStr(json, "primary_state");
            string activityState = TimelineText.ExtractStr(json, "activity_state");
            string recommended = TimelineText.ExtractStr(json, "recommended_action");
            string sched = "";
            int ski = json.IndexOf("\"scheduler_status\"", StringComparison.Ordinal);
            if (ski >= 0)
            {
                int col = json.IndexOf(':', ski);
                int q1 = json.IndexOf('"', col);
                if (q1 > 0)
                {
                    int q2 = json.IndexOf('"', q1 + 1);
                    if (q2 > q1) sched = json.Substring(q1 + 1, q2 - q1 - 1);
                }
            }
            // Found parts are chained in a fixed order: P, A, S, R give "P / A / scheduler=S — R".
            // Without a primary the text starts with " / ", and with nothing found it is
            // "(unreadable state)".
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(primaryState)) sb.Append(primaryState);
            if (!string.IsNullOrEmpty(activityState)) sb.Append(" / ").Append(activityState);
            if (!string.IsNullOrEmpty(sched)) sb.Append(" / scheduler=").Append(sched);
            if (!string.IsNullOrEmpty(recommended)) sb.Append(" — ").Append(recommended);
            return sb.Length > 0 ? sb.ToString() : "(unreadable state)";
        }
        catch { return "(error reading local state)"; }
    }

    // ── read-marker (Core TimelineLastSeen) ─────────────────────────────

    public DateTime GetLastSeen(string project) { return CoreTimelineLastSeen.GetLastSeen(project); }

    public void MarkSeen(string project)
    {
        // Any failure of the coordinated update falls back to CoreTimelineLastSeen.Touch. An
        // exception from Touch itself is not caught.
        try { CoreTimelineLastSeen.MarkSeenCoordinated(project); }
        catch { CoreTimelineLastSeen.Touch(project); }
    }

    // ── detail-string parsing (order-preserving forward scan) ───────────

    internal sealed class SnLogCall
    {
        public string Component;
        public EventClass Class;
        public EventLevel Level;
        public string Reason;
        public string[] Keys;
    }

    /// <summary>
    /// Unknown event names return null, which makes Trace pass them to FO.Log as flat text. Only
    /// timeline_opened has a null Reason; the fetch-failed event picks one of two reasons, and the
    /// rest reuse the event name.
    /// </summary>
    internal static SnLogCall Call(string ev, string detail)
    {
        switch (ev)
        {
            case "timeline_opened":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Observed, Level = EventLevel.Info,
                    Reason = null, Keys = new[] { "site" } };
            case "timeline_cloud_fetch_failed":
                // When the feature's own local fallback rendered useful rows,
                // record "unreachable" at INFO instead of WARN: the feature
                // degraded but did not break.  The detail string carries the
                // branch — a plain cloud failure records at WARN with the
                // local-state fallback key.
                bool usable = (detail ?? "").Contains(" fallback_mode=");
                return new SnLogCall
                {
                    Component = "ui",
                    Class = EventClass.Observed,
                    Level = usable ? EventLevel.Info : EventLevel.Warn,
                    Reason = usable ? "timeline_cloud_unreachable_local_fallback_active" : "timeline_cloud_unreachable",
                    Keys = usable ? new[] { "site", "err", "local_events_count", "fallback_mode" } : new[] { "site", "err", "fallback_local_state" } };
            case "timeline_retry_requested":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Decided, Level = EventLevel.Info,
                    Reason = ev, Keys = new[] { "site", "previous_err" } };
            case "timeline_retry_completed":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Executed, Level = EventLevel.Info,
                    Reason = ev, Keys = new[] { "site" } };
            case "timeline_retry_failed":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Executed, Level = EventLevel.Warn,
                    Reason = ev, Keys = new[] { "site", "err" } };
            case "timeline_diagnostic_copied":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Decided, Level = EventLevel.Info,
                    Reason = ev, Keys = new[] { "site", "bytes_copied" } };
            case "timeline_project_alert_synthetic":
                return new SnLogCall { Component = "ui.timeline", Class = EventClass.Observed, Level = EventLevel.Warn,
                    Reason = ev, Keys = new[] { "site", "primary_state", "recommended_action" } };
        }
        return null;
    }

    /// <summary>
    /// Extracts only the requested keys. Each key is found once, either at the start or after a
    /// space. The found keys are sorted by position, and each value runs up to the space before the
    /// next found key, so values may hold spaces. Example: keys site, err on "site=p1 err=Time out"
    /// give "p1" and "Time out". Every requested key that is absent maps to "", so an event always
    /// has the same field set. bytes_copied and local_events_count become ints when their text
    /// parses as a long.
    /// </summary>
    internal static Dictionary<string, object> ParseDetail(string detail, string[] keys)
    {
        var values = new Dictionary<string, object>();
        detail = detail ?? "";
        var spans = new List<KeyValuePair<int, string>>();
        foreach (var k in keys)
        {
            int at = -1;
            if (detail.StartsWith(k + "=", StringComparison.Ordinal)) at = 0;
            else { int j = detail.IndexOf(" " + k + "=", StringComparison.Ordinal); if (j >= 0) at = j + 1; }
            if (at >= 0) spans.Add(new KeyValuePair<int, string>(at, k));
        }
        spans.Sort(delegate (KeyValuePair<int, string> a, KeyValuePair<int, string> b) { return a.Key.CompareTo(b.Key); });
        for (int i = 0; i < spans.Count; i++)
        {
            int vStart = spans[i].Key + spans[i].Value.Length + 1;
            int vEnd = i + 1 < spans.Count ? spans[i + 1].Key - 1 : detail.Length;
            string v = vEnd > vStart ? detail.Substring(vStart, vEnd - vStart) : "";
            long n;
            if ((spans[i].Value == "bytes_copied" || spans[i].Value == "local_events_count") && long.TryParse(v, out n))
                values[spans[i].Value] = (int)n;
            else
                values[spans[i].Value] = v;
        }
        foreach (var k in keys) if (!values.ContainsKey(k)) values[k] = "";
        return values;
    }

    public void Trace(string component, string eventName, string detail)
    {
        // One trace event per poll tick is noise; the fetch-failed event
        // already carries the count and message.
        if (eventName == "TIMELINE_CLOUD_FETCH_HTTP_ERR") return;
        try
        {
            // Known events go to SnLog.Emit with their parsed fields, and any other event is
            // passed to FO.Log as the name plus detail. An exception from either path is
            // swallowed, so tracing cannot fail the caller.
            var call = Call(eventName, detail);
            if (call != null)
                SnLog.Emit(call.Component, eventName, call.Class, call.Level, null, null, call.Reason, null, 0, ParseDetail(detail, call.Keys));
            else
                FO.Log(eventName + (string.IsNullOrEmpty(detail) ? "" : " " + detail));
        }
        catch { }
    }
}
