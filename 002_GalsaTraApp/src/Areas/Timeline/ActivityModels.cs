/*
 * Keeps one ActivityModel over the shared activity service, and replaces it whenever the
 * callback's user string differs, by ordinal comparison, from the user that model was built for.
 */

namespace GalsaTra.App.Areas.Timeline;

internal sealed class ActivityModels
{
    private readonly IActivityService _svc;
    private readonly System.Func<string> _user;
    private ActivityModel? _m;
    private string _for = "";

    public ActivityModels(IActivityService svc, System.Func<string>? user = null)
    {
        _svc = svc;
        _user = user;
    }

    public ActivityModel Model
    {
        get
        {
            var user = "";
            // A missing or throwing callback counts as the empty user.
            try { user = _user?.Invoke() ?? ""; } catch { user = ""; }

            if (_m == null || !string.Equals(user, _for, System.StringComparison.Ordinal))
            {
                _m = new ActivityModel(_svc);
                _for = user;
            }
            return _m;
        }
    }

    internal bool Created => _m != null;
}
