/*
 * Holds an optional close prompt and an Exiting event that shared services handle at shutdown.
 */
namespace GalsaTra.App.Shell;

/// <summary>
/// Los extremos de la vida del shell que los servicios compartidos necesitan
/// conocer.
/// </summary>
public interface IShellLifecycle
{
    /// <summary>
    /// Pregunta que hacer al cerrar, <c>null</c> si la app no tiene nada que
    /// decir al respecto.
    /// </summary>
    Func<bool>? AskOnClose { get; set; }

    /// <summary>
    /// Avisa que la app sale, para que cada quien apague lo suyo.
    /// </summary>
    event Action? Exiting;

    /// <summary>
    /// Triggers the Exiting event so each subscriber can shut down its own work.
    /// </summary>
    void RaiseExiting();
}
