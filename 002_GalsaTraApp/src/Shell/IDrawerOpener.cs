/*
 * Lets a click handler ask whether pressing a control at a point opens a drawer.
 */
using Avalonia;
using Avalonia.Controls;

namespace GalsaTra.App.Shell;

/// <summary>
/// Para el que deduce un acceso a partir de un clic: dice si eso abre
/// un cajon.
/// </summary>
public interface IDrawerOpener
{
    bool OpensDrawerAt(Control pressed, Point point);
}
