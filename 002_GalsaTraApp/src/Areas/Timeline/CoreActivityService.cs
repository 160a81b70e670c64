/*
 * The live Activity source. Feed sends one authenticated GET of the project's activity feed
 * (ActivityFeed.FeedUrl) through RemoteApi and hands the answer, failures included, to
 * ActivityFeed.ParseFeed, exactly as the sample service does with its corpus. Unread markers go
 * through the core's unread ledger (section "activity"); the seen and newest-entry markers are
 * kept per machine by CoreTimelineLastSeen. Nothing here throws to the caller.
 */
using System;

namespace GalsaTra.App.Areas.Timeline;

internal sealed class CoreActivityService : IActivityService
{
    /// <summary>Request timeout in milliseconds.</summary>
    public const int TimeoutMs = 20000;
    /// <summary>The unread ledger's section for activity entries.</summary>
    internal const string Section = "activity";

    public DateTime UtcNow { get { return DateTime.UtcNow; } }
    public TimeZoneInfo LocalZone { get { return TimeZoneInfo.Local; } }

    public bool SignedIn
    {
        get { try { return CoreBoot.IsLoaded && CoreBoot.IsSignedIn; } catch { return false; } }
    }

    /// <summary>Feed blocks on the network, so the model runs it off the UI thread.</summary>
    public bool RunInline { get { return false; } }

    private static string Bearer()
    {
        try
        {
            if (!CoreBoot.IsLoaded) return null;
            var s = CoreBoot.Session;
            return s != null ? s.Token : null;
        }
        catch { return null; }
    }

    public ActivityFeed.Page Feed(string project, ActivityFeed.Query query)
    {
        ApiResponse r;
        try
        {
            r = RemoteApi.GetJson(ActivityFeed.FeedUrl(project, query ?? new ActivityFeed.Query()),
                                  Bearer(), CoreBoot.InstallIdValue, TimeoutMs);
        }
        catch (Exception ex)
        {
            // A request that threw never got an answer: it reads like any other transport failure.
            r = new ApiResponse { TransportError = true, TransportKind = "not_sent", TransportErrorMessage = ex.Message };
        }
        return ActivityFeed.ParseFeed(r);
    }

    public bool IsUnread(string project, string id)
    {
        try { return CoreSeamBridge.Unread.IsUnread(project ?? "", Section, id); }
        catch { return false; }
    }

    public bool MarkRead(string project, string id)
    {
        try { return CoreSeamBridge.Unread.MarkRead(project ?? "", Section, id); }
        catch { return false; }
    }

    public bool ConversationsHidden(string project)
    {
        try { return CoreBoot.IsLoaded && CoreSeamBridge.Unread.ConversationsHidden(project ?? ""); }
        catch { return false; }
    }

    public void MarkSeen(string project)
    {
        // Same marker and same fallback as the Timeline service's MarkSeen.
        try { CoreTimelineLastSeen.MarkSeenCoordinated(project); }
        catch { try { CoreTimelineLastSeen.Touch(project); } catch { } }
    }

    public void NoteLatest(string project, DateTime newestUtc)
    {
        try { CoreTimelineLastSeen.NoteLatest(project, newestUtc); }
        catch { }
    }
}
