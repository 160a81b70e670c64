/*
 * Starts the desktop app once Avalonia is ready. On macOS it builds a window host that restores
 * saved bounds, shows a menu-bar icon and dock menu, and wakes on a second launch; on other
 * platforms it shows a main window right away. Both paths produce one IShellWindow, which the
 * background, observation, cloud-reach, live, workload, capacity, harvest and coworking services
 * attach to, each only when not in sample mode and the core is loaded. Shutdown is explicit, so
 * the process outlives its windows. (The core boot options, the boot result value and the
 * session-change arguments live beside CoreBoot, in CoreBoot.cs.)
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GalsaTra.App.Areas.Account;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Background;
using GalsaTra.App.Shell;

namespace GalsaTra.App;

// The app stays alive even with zero windows: closing the tray + popover
// just hides it, it never quits itself.
public partial class App : Application
{
    /// <summary>
    /// Both startup methods read this field, so it must be set before Avalonia starts the app. When
    /// true, the crash hook, the single-instance listener and every core-dependent attach below are
    /// skipped.
    /// </summary>
    public static bool StartInSampleMode = false;
    // Persisted-bounds slot read and written by MacHostForApp.
    internal const string BoundsKeyPath = "Shell";
    /// <summary>
    /// The stored value is WindowBounds.ToString(), and it is read back with WindowBounds.Parse.
    /// </summary>
    internal const string BoundsName = "window_bounds";

    public override void Initialize()
    {
        // The XAML resources and styles load before the macOS hook runs.
        AvaloniaXamlLoader.Load(this);
        if (OperatingSystem.IsMacOS())
            MacShell.OnInitialize(this, StartInSampleMode, CoreBoot.IsLoaded);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // With the default mode, closing the last window would end the app. Explicit shutdown
            // keeps the process running after the tray window hides.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (!StartInSampleMode) CrashNet.HookUiThread();
            var boot = ShellBootstrap.CreateForApp(StartInSampleMode);
            if (!StartInSampleMode && CoreBoot.IsLoaded) ShellBackgroundSignals.ExpectHydrationOwner();
            var isMac = OperatingSystem.IsMacOS();
            MainWindow? win = null;
            ShellWindowHost? host = null;
            IShellWindow sw;
            if (isMac)
            {
                // Tray-first: the window surfaces on demand (tray/dock/shortcut).
                host = MacHostForApp(boot, desktop);
                MacShell.Window = host;
                host.PrepareMenuBarIcon();
                ShellStartup.Begin(host, ShellStartup.LaunchSource, ShellStartup.WaitMs);
                sw = host;
                // The dock menu and menu polishing sit in empty catches, so a failure there never
                // stops startup. The dock menu's callback shows the host window.
                try { Avalonia.Controls.NativeDock.SetMenu(this, MacShell.BuildDockMenu(() => host.Show())); } catch { }
                try { MacMenus.PolishStandardItems(Avalonia.Controls.NativeMenu.GetMenu(this)); } catch { }
            }
            else
            {
                // The window is created and shown at once, then wrapped in FixedShellWindow so the
                // later wiring sees the same IShellWindow type as on macOS.
                win = new MainWindow(boot);
                desktop.MainWindow = win;
                win.Show();
                sw = new FixedShellWindow(win);
            }
            // Single-instance wake: a second launch brings the existing window forward.
            if (isMac && !StartInSampleMode && CoreBoot.IsLoaded) MacShell.ListenToOtherInstances(sw);

            // Attached before observation wiring; its callback goes through sw, so bringing the
            // window forward works on both platforms.
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                ShellBackgroundWiring.Attach(boot.Hub, () => sw.BringToFront());
            // Observation summary — attached after ShellBackgroundWiring.
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.Observation.ObservationWiring.Attach(boot.Hub, null, sw);
            // Cloud-reach pump, paused and resumed with the window's UI rhythm.
            if (!StartInSampleMode && CoreBoot.IsLoaded)
            {
                var reachPump = new CloudReachPump(
                    boot.Hub.Get<IStatusBar>(), () => RemoteApi.CloudReach);
                reachPump.Start();
                // Follow returns an unsubscribe delegate, which is kept so the Exiting handler can
                // release it along with the pump.
                var unfollow = UiRhythms.Follow(sw, reachPump.Pause, reachPump.Resume);
                // Released when the shell exits, not when the window closes
                // (the window can close/reopen many times in a session).
                boot.Hub.Get<IShellLifecycle>().Exiting += () => { unfollow(); reachPump.Dispose(); };
            }
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.Live.LiveWiring.Attach(boot.Hub, sw);
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.Workload.WorkloadWiring.Attach(boot.Hub);
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.Capacity.CapacityWiring.Attach(boot.Hub, sw);
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.Harvest.HarvestService.Attach(boot.Hub);
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Services.AgentHost.CoworkingWiring.Attach(boot.Hub);
            // Windows in-place updater.
            if (!StartInSampleMode && CoreBoot.IsLoaded)
                GalsaTra.App.Areas.Updates.WinOtaWiring.Attach(boot.Hub, win);

            // host is non-null only on macOS, so the update dot is followed only there.
            if (host != null) FollowUpdateDot(boot.Hub, host);
        }

        // Called last, after the desktop wiring, and for every lifetime kind.
        base.OnFrameworkInitializationCompleted();
    }

    // Host with persisted bounds and the dock-icon option, backed by the
    // settings store when the core is loaded.
    private static ShellWindowHost MacHostForApp(ShellBootstrap boot,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        // store stays null when the core isn't loaded, when DataDir is empty, or when building
        // JsonSettingsStore throws. DockIconOption then gets null, and the bounds delegates act as
        // if nothing is saved.
        ISettingsStore? store = null;
        try
        {
            if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
                store = new JsonSettingsStore(System.IO.Path.Combine(CoreBoot.DataDir, "settings.json"));
        }
        catch { store = null; }
        var dock = new DockIconOption(store);
        // LoadBounds returns null when there is no store or when reading or parsing throws.
        // SaveBounds skips null bounds and ignores write failures, so a bad settings file never
        // blocks the window. HideFromDockOnClose reads dock.Enabled on every call, so it sees the
        // option's current value.
        return new ShellWindowHost(boot, new ShellWindowHostOptions
        {
            Desktop = desktop,
            CloudReach = CoreBoot.IsLoaded ? () => RemoteApi.CloudReach : null,
            HideFromDockOnClose = hasIcon => DockIconOption.HideFromDockOnClose(dock.Enabled, hasIcon),
            LoadBounds = () => { try { return store != null ? WindowBounds.Parse(store.GetString(BoundsKeyPath, BoundsName)) : null; } catch { return null; } },
            SaveBounds = b => { try { if (store != null && b != null) store.SetString(BoundsKeyPath, BoundsName, b.ToString()); } catch { } },
        });
    }

    private static void FollowUpdateDot(IServiceHub hub, ShellWindowHost host)
    {
        var dot = hub.TryGet<GalsaTra.App.Areas.Updates.IUpdateIndicator>();
        // With no update indicator registered, nothing is followed.
        if (dot == null) return;
        // Copies the flag onto the current window's Nav, and does nothing while no window exists.
        Action apply = () =>
        {
            var w = host.Current;
            if (w != null) try { w.Nav.UpdateAvailable = dot.UpdateAvailable; } catch { }
        };
        // Changed is posted to the UI thread because apply touches window state.
        dot.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(apply);
        // Each window the host creates gets the current flag; the direct call after this covers a
        // window that is already open.
        host.WindowCreated += _ => apply();
        apply();
    }
}
