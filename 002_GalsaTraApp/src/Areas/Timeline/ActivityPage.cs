/*
 * Builds the Timeline area's activity page for one project site. The site comes from the
 * navigator's current parameter, or a fixed sample host in sample mode, and with no site the page
 * is a muted placeholder. Otherwise it builds the view on the shared activity model, opens the
 * site, and then applies any queued request for that site.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Shell;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    internal sealed class ActivityPage : IPage
    {
        public string Area   { get { return "Timeline"; } }
        public string Title  { get { return ProjectPages.Activity.Label; } }

        public Control Build(IServiceHub hub)
        {
            var nav = hub.TryGet<INavigator>();
            var site = nav != null ? nav.CurrentParameter as string : null;
            if (string.IsNullOrEmpty(site) && hub.SampleMode) site = "www.example.com";

            // Sidebar entries supply the project; an outside link may instead
            // queue a request through IActivityRequests.
            if (string.IsNullOrEmpty(site))
            {
                return new TextBlock
                {
                    Text = "No project selected.", FontSize = 13,
                    Foreground = new SolidColorBrush(Tokens.Muted),
                    Margin = new Avalonia.Thickness(16, 12), VerticalAlignment = VerticalAlignment.Top
                };
            }

            var model = hub.Get<ActivityModels>().Model;
            // The header is null when no IProjectHeader is registered.
            Control header = hub.TryGet<IProjectHeader>()
                               ?.Build(hub, site, ProjectPages.Activity.Label);
            var view = new ActivityView(model, hub, header);

            // Requests are taken only when the hub's implementation is ActivityRequests. A request
            // is taken before Open and applied after it, so an Open error is logged but the
            // request is still applied.
            var reqs = hub.TryGet<IActivityRequests>() as ActivityRequests;
            var req = reqs != null ? reqs.Take(site) : null;

            try { model.Open(site); }
            catch (System.Exception ex) { try { FO.Log("ACTIVITY_OPEN_ERR site=" + site + " ex=" + ex.Message); } catch { } }
            if (req != null)
            {
                // A failing request is ignored, and the view is returned anyway.
                try { model.ApplyRequest(req); }
                catch { }
            }
            return view;
        }
    }
}
