using Avalonia.Controls;
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// Contrato para <i>gatear</i> las tabs de una pagina de proyecto.
/// </summary>
public interface IProjectTabGate
{
    /// <summary>
    /// Se paro en una tab del <paramref name="project"/>. Devuelve lo que tenga
    /// que llevarse la tab.
    /// </summary>
    Control? EnterTab(IServiceHub hub, ProjectTab tab, string project);

    /// <summary>
    /// Se paro en una pagina, con su area y su titulo.
    /// </summary>
    void EnterPage(IServiceHub hub, string area, string title);
}
