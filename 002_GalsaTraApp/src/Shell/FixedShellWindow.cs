/*
 * Adapts one MainWindow to IShellWindow, forwarding tray access, restore and scaling to it, and
 * raising Changed whenever the window's visibility or window state changes. PausesUiWhileHidden is
 * false, so UiRhythms.Follow gives this window a no-op.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace GalsaTra.App.Shell;

/// <summary>
/// Fixed-window implementation of <see cref="IShellWindow"/> over the
/// retained MainWindow.
/// </summary>
internal sealed class FixedShellWindow : IShellWindow
{
    private readonly MainWindow _w;

    public FixedShellWindow(MainWindow w)
    {
        _w = w ?? throw new ArgumentNullException(nameof(w));
        _w.PropertyChanged += (_, e) =>
        {
            // Fires on any change of either property, even when IsShown stays the same, so
            // listeners must compare the state themselves.
            if (e.Property == Visual.IsVisibleProperty || e.Property == Window.WindowStateProperty)
                Changed?.Invoke();
        };
    }

    public MainWindow Current => _w;

    /// <summary>
    /// A minimized window counts as hidden even while IsVisible is true.
    /// </summary>
    public bool IsShown => _w.IsVisible && _w.WindowState != WindowState.Minimized;

    public TrayController Tray => _w.Tray;

    public bool PausesUiWhileHidden => false;

    public event Action? Changed;

    public void BringToFront() => _w.RestoreFromTray();

    public double RenderScaling => _w.RenderScaling;

    public double ScreenScaling
    {
        get
        {
            var screen = _w.Screens?.Primary;
            // Without primary-screen information, the window's own render scaling is used instead.
            return screen != null ? screen.Scaling : _w.RenderScaling;
        }
    }
}
