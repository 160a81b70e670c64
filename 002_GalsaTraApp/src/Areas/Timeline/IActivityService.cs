/*
 * Declares what the Activity window reads and records per project: the clock and local zone,
 * sign-in state, paged activity feed, per-item unread markers and the project's seen marker.
 * PeekFeed has a default body returning null, so an implementation only has to supply Feed.
 */
using System;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>Seam between the Activity window and its data source so the window
/// can be exercised with a fake implementation.</summary>
internal interface IActivityService
{
    DateTime UtcNow { get; }
    TimeZoneInfo LocalZone { get; }
    bool SignedIn { get; }
    bool RunInline { get; }
    /// <summary>One page of the project's activity feed for the query.</summary>
    ActivityFeed.Page Feed(string project, ActivityFeed.Query query);
    /// <summary>An already available page when one exists, NULL otherwise;
    /// a NULL means ask Feed.</summary>
    ActivityFeed.Page PeekFeed(string project, ActivityFeed.Query query) { return null; }
    bool IsUnread(string project, string id);
    bool MarkRead(string project, string id);
    bool ConversationsHidden(string project);
    void MarkSeen(string project);
    void NoteLatest(string project, DateTime newestUtc);
}
