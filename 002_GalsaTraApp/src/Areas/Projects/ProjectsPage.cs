/*
 * Registers the Projects page in its area; each Build call returns a new ProjectsView for the
 * passed service hub.
 */
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Projects
{
    // Area "Projects" · Page "Projects".
    public sealed class ProjectsPage : IPage
    {
        public string Area { get { return "Projects"; } }
        public string Title { get { return "Projects"; } }
        public Avalonia.Controls.Control Build(IServiceHub hub) { return new ProjectsView(hub); }
    }
}
