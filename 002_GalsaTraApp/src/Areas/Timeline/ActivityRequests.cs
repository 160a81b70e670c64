/*
 * Holds the request another part of the app hands to the Activity page (an entry to open, a
 * period, actor, path or search to filter by) for one project at a time. Request keeps it under a
 * lock; ActivityPage takes it once, for its own project, and applies it after opening the feed.
 * A request for another project replaces the pending one.
 */
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Timeline;

internal sealed class ActivityRequests : IActivityRequests
{
    private readonly object _lock = new object();
    // Read and written only under _lock; a null _project means nothing is pending.
    private string _project;
    private ActivityRequest _request;

    public void Request(string project, ActivityRequest request)
    {
        lock (_lock)
        {
            _project = project ?? "";
            _request = request;
        }
    }

    /// <summary>
    /// The pending request when it is for this project (compared case-insensitively), then it is
    /// spent; null otherwise, and a request for another project stays pending.
    /// </summary>
    internal ActivityRequest Take(string project)
    {
        lock (_lock)
        {
            if (_project == null || !string.Equals(_project, project ?? "", System.StringComparison.OrdinalIgnoreCase))
                return null;
            var r = _request;
            _project = null; _request = null;
            return r;
        }
    }
}
