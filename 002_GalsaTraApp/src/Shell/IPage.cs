using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// Una pantalla del contenido: el Dashboard, o el detalle de un proyecto.
/// </summary>
public interface IPage
{
    /// <summary>
    /// El area de la ruta (<c>#dashboard</c>, <c>#projects/...</c>).
    /// </summary>
    string Area { get; }

    /// <summary>
    /// El titulo de la pantalla.
    /// </summary>
    string Title { get; }

    /// <summary>La vista de esa ruta.</summary>
    Avalonia.Controls.Control Build(IServiceHub hub);
}
