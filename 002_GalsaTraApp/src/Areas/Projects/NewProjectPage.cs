/*
 * Registers the New project page in the Projects area; each Build call creates a new view bound to
 * the given service hub.
 */
using GalsaTra.App.Services;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Areas.Projects
{
    // Area "Projects" · Page "New project".
    public sealed class NewProjectPage : IPage
    {
        public string Area { get { return "Projects"; } }
        public string Title { get { return "New project"; } }
        public Avalonia.Controls.Control Build(IServiceHub hub) { return new NewProjectView(hub); }
    }
}
