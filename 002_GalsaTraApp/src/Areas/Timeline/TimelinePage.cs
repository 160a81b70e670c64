/*
 * Resolves the project from the navigation parameter and builds the timeline view with its model,
 * falling back to a sample site in sample mode or to a no-project message.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// Timeline catalogue entry. Builds the activity view for the project
    /// passed as the navigation parameter.
    /// </summary>
    internal sealed class TimelinePage : IPage
    {
        public string Area { get { return "Timeline"; } }
        public string Title { get { return ProjectPages.Activity.Label; } }

        public Control Build(IServiceHub hub)
        {
            var nav = hub.TryGet<INavigator>();
            // A missing navigator or a parameter that is not a string leaves no project.
            string site = nav != null ? nav.CurrentParameter as string : null;
            if (string.IsNullOrEmpty(site) && hub.SampleMode)
                site = "www.example.com";
            if (string.IsNullOrEmpty(site))
                return new TextBlock { Text = "No project selected.", FontSize = 13, Foreground = new Avalonia.Media.SolidColorBrush(Theme.Tokens.Muted), Margin = new Thickness(16, 12), VerticalAlignment = VerticalAlignment.Top };
            // Each Build makes a new model, so timeline state is not kept between visits.
            var model = new TimelineModel(hub.Get<ITimelineService>(), site);
            Control header = hub.TryGet<IProjectHeader>()?.Build(hub, site, ProjectPages.Activity.Label);
            var view = new TimelineView(model, header, hub.TryGet<IShellLifecycle>());
            // Start is not awaited, so the page returns while the first fetch runs in the
            // background.
            model.Start();
            return view;
        }
    }
}
