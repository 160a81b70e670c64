namespace GalsaTra.App.Shell;

/// <summary>
/// La presencia de GalsaTra en el dock de macOS, expuesta a quien necesite
/// bajarla o cargarla.
/// </summary>
public interface IMacApp
{
    /// <summary>
    /// <c>true</c> si esta en el dock, <c>false</c> si no (solo la barra de menu).
    /// </summary>
    bool InDock { get; }

    /// <summary>
    /// Saca la app del dock.
    /// </summary>
    bool LeaveDock();

    /// <summary>
    /// Vuelve a poner la app en el dock.
    /// </summary>
    bool ReturnToDock();
}
