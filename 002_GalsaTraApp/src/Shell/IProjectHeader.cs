/*
 * Builds a project page header from the hub, the project name and the active tab's label.
 */
using Avalonia.Controls;
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// La cabecera de una pagina de proyecto, que el shell arma con el proyecto
/// y el texto de la tab activa.
/// </summary>
public interface IProjectHeader
{
    Control Build(IServiceHub hub, string project, string activeTabLabel);
}
