/*
 * The macOS-only pieces of the app's start and close: the application menu (About, Settings),
 * the dock menu, the host window other parts of the app quit through, a second launch bringing
 * the window forward, and telling a real Quit apart from closing the window. Off macOS nothing
 * here is called.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace GalsaTra.App.Shell;

internal static class MacShell
{
    /// <summary>The host that owns the main window on macOS; null until App sets it, and always
    /// null elsewhere.</summary>
    internal static ShellWindowHost? Window { get; set; }

    /// <summary>Names the app and gives it its application menu: About GalsaTra and Settings… (⌘,),
    /// both routed through <see cref="Window"/> once it exists.</summary>
    internal static void OnInitialize(Application app, bool sampleMode, bool coreLoaded)
    {
        if (app == null) return;
        MenuDiag.Log("mac init sample=" + sampleMode + " core=" + coreLoaded);
        try { app.Name = "GalsaTra"; } catch { }
        var menu = new NativeMenu();
        var about = new NativeMenuItem("About GalsaTra");
        about.Click += (_, _) => { var w = Window; if (w != null) _ = w.ShowAbout(); };
        var settings = new NativeMenuItem("Settings…") { Gesture = new KeyGesture(Key.OemComma, KeyModifiers.Meta) };
        settings.Click += (_, _) => Window?.ShowSettings();
        menu.Items.Add(about);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(settings);
        try { NativeMenu.SetMenu(app, menu); } catch { }
    }

    /// <summary>The dock icon's menu: one item that shows the window.</summary>
    internal static NativeMenu BuildDockMenu(Action show)
    {
        var menu = new NativeMenu();
        var item = new NativeMenuItem("Show GalsaTra");
        item.Click += (_, _) => show?.Invoke();
        menu.Items.Add(item);
        return menu;
    }

    /// <summary>A second launch hands its message to this copy; the window comes forward on the UI thread.</summary>
    internal static bool ListenToOtherInstances(IShellWindow sw)
    {
        if (sw == null) return false;
        return CoreBoot.ListenToOtherInstances(_ => Dispatcher.UIThread.Post(() =>
        {
            try { sw.BringToFront(); } catch { }
        }));
    }

    /// <summary>True when a close on the Mac comes from quitting the app (Dock Quit, menu Quit, logout)
    /// rather than from closing the window.</summary>
    internal static bool IsQuit(WindowCloseReason reason, bool macBehavior)
        => macBehavior && (reason == WindowCloseReason.ApplicationShutdown || reason == WindowCloseReason.OSShutdown);

    /// <summary>The About box's text.</summary>
    internal static string AboutBody(string build)
        => "GalsaTra" + (string.IsNullOrEmpty(build) ? "" : "\nBuild " + build)
           + "\n\nPeople and coding agents working on websites together.";
}
