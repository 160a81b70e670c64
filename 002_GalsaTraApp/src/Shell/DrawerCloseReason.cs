/*
 * Separates a drawer closed by code from one closed by user action.
 */
namespace GalsaTra.App.Shell;

/// <summary>
/// Por que se cierra el cajon: por codigo, por un boton, con Escape o con un
/// clic afuera.
/// </summary>
public enum DrawerCloseReason
{
    Code,
    Button,
    Escape,
    Outside,
    Gesture
}
