/*
 * Gives the app a view of the main window and the tray, along with display scaling.
 */
using Avalonia.Controls;

namespace GalsaTra.App.Shell;

/// <summary>
/// Lo que la app ve de la window y del tray.
/// </summary>
internal interface IShellWindow
{
    /// <summary>
    /// May be null, so callers must check it before using the window.
    /// </summary>
    MainWindow? Current { get; }
    /// <summary>
    /// Shown state; Changed fires when it flips.
    /// </summary>
    bool IsShown { get; }

    /// <summary>
    /// Se dispara cuando la window se muestra o se esconde.
    /// </summary>
    event Action? Changed;

    TrayController Tray { get; }

    /// <summary>
    /// Si la interfaz se pausa mientras la window esta escondida.
    /// </summary>
    bool PausesUiWhileHidden { get; }

    /// <summary>
    /// Asks to bring the window in front of other windows.
    /// </summary>
    void BringToFront();

    /// <summary>
    /// Factor de escala entre pixeles logicos y fisicos.
    /// </summary>
    double RenderScaling { get; }

    /// <summary>
    /// Factor de escala de la pantalla.
    /// </summary>
    double ScreenScaling { get; }
}
