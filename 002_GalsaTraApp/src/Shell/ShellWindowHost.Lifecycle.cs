/*
 * Keeps at most one main window alive and moves it between three states: shown, parked in the
 * tray, and exiting. When parked, the window is destroyed, the navigator is parked and memory is
 * released. Show builds a window through Create and ApplyBounds when none exists; otherwise it
 * restores or activates the current one. CloseToMenuBar remembers the bounds, tears the window
 * down and may leave the Dock. ExitCore runs once, guarded by _exiting, and is reached from Exit,
 * from the lifetime's shutdown request and from the window. Each transition ends in NotifyChanged,
 * and platform calls sit in try/catch so a failure falls back to default behavior.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GalsaTra.App.Services;
using System;

namespace GalsaTra.App.Shell;

/// <summary>
/// The main window's whole life: showing it, hiding it to the menu bar, and exiting.
/// </summary>
internal sealed class ShellWindowHost : IShellWindow
{
    private readonly ShellBootstrap _boot;
    private readonly ShellWindowHostOptions _o;
    private readonly IMacApp _mac;
    /// <summary>
    /// Stays null when the app has no classic desktop lifetime; every use is null-checked, and
    /// ExitCore then closes the window directly instead of asking for shutdown.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime _desktop;
    private IActivatableLifetime _activatable;
    private MainWindow _win;
    private TrayController _tray;
    /// <summary>
    /// Set once in ExitCore and never cleared; Show, CloseToMenuBar, StartHiddenInMenuBar,
    /// ShowSettings, ShowAbout and Report all return early once it is true.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Makes tray creation a single attempt: if the factory throws or returns null, _tray stays
    /// null for the rest of the run, and CloseToMenuBar then only minimizes.
    /// </summary>
    private bool _trayTried;
    /// <summary>
    /// True only after LeaveDock reported success; the next Show returns to the Dock and clears it.
    /// </summary>
    private bool _leftDock;
    /// <summary>
    /// Loaded once in the constructor and replaced only by Remember when the window is large enough
    /// to be worth saving.
    /// </summary>
    private WindowBounds _bounds;

    private void NotifyChanged()
    {
        // Copying the delegate to a local means an unsubscribe between the null check and the call
        // cannot cause a null invocation.
        Action h = Changed;
        if (h != null) h.Invoke();
    }
    /// <summary>
    /// Last known scalings, 1.0 until a window has existed, so callers still get a value while the
    /// host is parked without a window.
    /// </summary>
    private double _lastRender = 1.0;
    private double _lastScreen = 1.0;

    public ShellWindowHost(ShellBootstrap boot, ShellWindowHostOptions options = null)
    {
        _boot = boot ?? throw new ArgumentNullException(nameof(boot));
        _o = options ?? new ShellWindowHostOptions();
        _mac = _o.MacApp ?? MacApps.ForThisSystem();
        _desktop = _o.Desktop ?? Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        // A throwing loader counts as "no remembered bounds", so the window opens at default
        // placement.
        try { _bounds = _o.LoadBounds != null ? _o.LoadBounds() : null; } catch { _bounds = null; }
        _activatable = Avalonia.Application.Current?.TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime;
        // Both subscriptions are removed in ExitCore so that no reopen or second shutdown request
        // re-enters the host after exit.
        if (_activatable != null) _activatable.Activated += OnActivated;
        if (_desktop != null) _desktop.ShutdownRequested += OnShutdownRequested;
    }

    public IServiceHub Hub => _boot.Hub;
    public MainWindow Current => _win;
    /// <summary>
    /// False while parked (no window), hidden, or minimized.
    /// </summary>
    public bool IsShown => _win != null && _win.IsVisible && _win.WindowState != WindowState.Minimized;
    public TrayController Tray => _tray;

    /// <summary>The UI is paused while no main window is shown.</summary>
    public bool PausesUiWhileHidden { get { return true; } }

    /// <summary>Raised whenever the main window, its visibility or its dock state changes.</summary>
    public event Action Changed;

    /// <summary>Raised after a fresh main window has been built and first shown by <see cref="Show"/>,
    /// so the tray's menu follows the new window rather than the one that was destroyed.</summary>
    public event Action<MainWindow> WindowCreated;

    /// <summary>
    /// True once the host has started exiting, as opposed to <see cref="CloseToMenuBar"/>,
    /// which hides the window yet leaves the host running.
    /// </summary>
    public bool Exiting => _exiting;

    public bool LeftDock => _leftDock;
    /// <summary>How many main windows this host has ever built.</summary>
    public int Created { get; private set; }
    /// <summary>How many times it destroyed the window behind it.</summary>
    public int Destroyed { get; private set; }
    /// <summary>The remembered size and position, or null if none is worth applying.</summary>
    public WindowBounds Bounds { get { return _bounds; } }

    public double RenderScaling
    {
        get { var w = _win; if (w != null) _lastRender = w.RenderScaling; return _lastRender; }
    }
    public double ScreenScaling
    {
        get
        {
            var w = _win;
            if (w != null)
            {
                try
                {
                    // Prefers the primary screen's scaling and falls back to the window's render
                    // scaling; if the screens throw, the previously cached value is kept.
                    var s = w.Screens != null ? w.Screens.Primary : null;
                    _lastScreen = s != null ? s.Scaling : w.RenderScaling;
                }
                catch { /* screens unavailable */ }
            }
            return _lastScreen;
        }
    }

    // ---- show ---------------------------------------------------------

    public void Show()
    {
        MenuDiag.Log("host show win=" + MenuDiag.Id(_win) + " exiting=" + _exiting + (_win != null ? " visible=" + _win.IsVisible + " state=" + _win.WindowState : ""));
        // After exit has started, nothing is shown or rebuilt.
        if (_exiting) return;
        // The flag is cleared even if ReturnToDock throws, so a failed return is not retried on
        // every Show.
        if (_leftDock) { try { _mac.ReturnToDock(); } catch { /* already gone */ } _leftDock = false; }
        var w = _win;
        if (w == null)
        {
            w = Create();
            // Size and position are applied before the first Show so the window opens in place;
            // maximization is set afterwards, so un-maximizing returns to the remembered normal
            // bounds.
            ApplyBounds(w);
            w.Show();
            if (_bounds != null && _bounds.Maximized) w.WindowState = WindowState.Maximized;
            w.Activate();
            // The tray is built on the first Show rather than at construction.
            EnsureTray();
            Report(true, "restored");
            // Hand the tray's menu follower to the brand-new window, or it keeps following the dead one.
            try { var h = WindowCreated; if (h != null) h.Invoke(w); } catch { /* nothing to follow */ }
        }
        else if (!w.IsVisible || w.WindowState == WindowState.Minimized)
        {
            // An existing window that is hidden or minimized is restored instead of being rebuilt.
            w.RestoreFromTray();
        }
        else
        {
            w.Activate();
        }
        NotifyChanged();
    }

    /// <summary>The second-launch path: shows the window the same way <see cref="Show"/> does.</summary>
    public void BringToFront()
    {
        Show();
    }

    /// <summary>
    /// Make sure the menu-bar affordance exists and is visible, so that closing the window can mean
    /// "hide" rather than "quit".
    /// </summary>
    public void PrepareMenuBarIcon()
    {
        EnsureTray();
    }

    /// <summary>
    /// Boot the app straight into the menu bar: park the UI and build nothing window-shaped.
    /// No-op when there is no tray to offer, since then there would be no way to get at the app
    /// again, and while a main window exists. Returns whether the parked boot happened.
    /// </summary>
    public bool StartHiddenInMenuBar()
    {
        // Refuses while exiting or while a window exists; e.g. calling it after Show returns false
        // and changes nothing.
        if (_exiting || _win != null) return false;
        EnsureTray();
        if (_tray == null) return false;
        _tray.Visible = true;
        _boot.Navigator.Parked = true;
        Report(false, "tray");
        bool hide = false;
        // Passes true because a tray is known to exist at this point; a throwing callback counts
        // as "stay in the Dock".
        try { hide = _o.HideFromDockOnClose != null && _o.HideFromDockOnClose.Invoke(true); }
        catch { hide = false; }
        if (hide)
        {
            try { _leftDock = _mac.LeaveDock(); }
            catch { _leftDock = false; }
        }
        NotifyChanged();
        return true;
    }

    /// <summary>Build a fresh window and make it the current one.</summary>
    private MainWindow Create()
    {
        // An options factory replaces the default construction.
        var w = _o.Factory != null ? _o.Factory(_boot) : new MainWindow(_boot);
        w.MacBehavior = true;
        w.Host = this;
        _win = w;
        Created++;
        // The handler compares against _win, so property changes from a window that is no longer
        // current, such as one being torn down, do not raise Changed.
        w.PropertyChanged += delegate(object s, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == Visual.IsVisibleProperty || e.Property == Window.WindowStateProperty)
                if (_win == s) NotifyChanged();
        };
        // Makes the new window the lifetime's MainWindow; a failure here still leaves the window
        // usable.
        if (_desktop != null) { try { _desktop.MainWindow = w; } catch { /* best effort */ } }
        return w;
    }

    /// <summary>
    /// Build the menu-bar tray on first demand, never at startup. Only one attempt is made.
    /// </summary>
    private void EnsureTray()
    {
        if (_trayTried) return;
        _trayTried = true;
        // A factory exception leaves _tray null, and because _trayTried is already set, no further
        // attempt is made.
        try { _tray = _o.TrayFactory != null ? _o.TrayFactory(this) : TrayController.ForHost(this); }
        catch { _tray = null; }
        if (_tray != null) { try { _tray.Visible = true; } catch { /* best effort */ } }
    }

    /// <summary>
    /// Position and size are recorded only in the Normal state; a maximized window keeps the
    /// earlier normal bounds and updates just the Maximized flag. Bounds are stored only at 800×520
    /// or larger, so a 640×480 window leaves the old bounds in place. A minimized window with no
    /// prior bounds has width 0 and is never saved.
    /// </summary>
    private void Remember(MainWindow w)
    {
        try
        {
            var b = _bounds ?? new WindowBounds();
            var st = w.WindowState;
            if (st == WindowState.Normal) { b.X = w.Position.X; b.Y = w.Position.Y; b.Width = w.Width; b.Height = w.Height; }
            b.Maximized = st == WindowState.Maximized;
            if (b.Width >= 800 && b.Height >= 520) { _bounds = b; if (_o.SaveBounds != null) _o.SaveBounds(b); }
        }
        catch { /* not remembering is acceptable */ }
    }

    /// <summary>
    /// Size is always applied; position only when OnSomeScreen accepts it, otherwise the default
    /// startup location decides placement.
    /// </summary>
    private void ApplyBounds(MainWindow w)
    {
        var b = _bounds;
        if (b == null) return;
        try
        {
            w.Width = b.Width;
            w.Height = b.Height;
            if (OnSomeScreen(w, b))
            {
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Position = new PixelPoint(b.X, b.Y);
            }
        }
        catch { /* default placement beats not opening                  */ }
    }

    private static bool OnSomeScreen(MainWindow w, WindowBounds b)
    {
        try
        {
            var all = w.Screens != null ? w.Screens.All : null;
            // With no screen list to check against, the saved position is accepted.
            if (all == null || all.Count == 0) return true;   // headless: nothing to verify against
            foreach (var s in all)
            {
                var a = s.WorkingArea;
                // The title bar is what grabs the window, so require at least that much plus 100px room.
                if (b.X + 100 > a.X && b.X < a.X + a.Width - 100 && b.Y >= a.Y - 10 && b.Y < a.Y + a.Height - 40) return true;
            }
            return false;
        }
        catch { return true; }
    }

    // ---- hide ---------------------------------------------------------

    public void CloseToMenuBar()
    {
        var w = _win;
        MenuDiag.Log("host close-to-menu-bar win=" + MenuDiag.Id(w) + " exiting=" + _exiting + " tray=" + (_tray != null));
        // Does nothing after exit has started or when no window exists.
        if (_exiting || w == null) return;
        // Without a tray the window must stay reachable, so it is only minimized and kept as
        // current.
        if (_tray == null) { w.WindowState = WindowState.Minimized; Report(false, "minimized"); NotifyChanged(); return; } // no tray to recover from
        Remember(w);                      // before the window is destroyed
        _tray.Visible = true;
        Report(false, "tray");            // nobody is looking
        // Clearing _win before teardown makes IsShown false and causes the PropertyChanged handler
        // to ignore events raised while the window is destroyed.
        _win = null;
        _boot.Navigator.Parked = true;
        // The lifetime's MainWindow is released only if it still points at this window.
        if (_desktop != null) { try { if (_desktop.MainWindow == w) _desktop.MainWindow = null; } catch { /* ordering is best effort */ } }
        // Destroy the window's content, then drop lifecycle handlers of controls that are now detached.
        try { w.DestroyForHost(); }
        catch (Exception ex) { Log("destroy " + ex.GetType().Name); }
        try
        {
            // Only the concrete ShellLifecycle can drop handlers; any other registered
            // implementation is left untouched.
            var sl = _boot.Hub.TryGet<IShellLifecycle>() as Shell.ShellLifecycle;
            if (sl != null) sl.DropHandlersOfDetachedControls();
        }
        catch { /* best effort */ }
        Destroyed++;
        ReleaseMemory();
        // With no window there is no need for Dock presence either: the tray is the affordance now.
        bool hide = false;
        // The argument is always true here, because the no-tray case returned earlier.
        try { hide = _o.HideFromDockOnClose != null && _o.HideFromDockOnClose(_tray != null); }
        catch { hide = false; }
        if (hide)
        {
            try { _leftDock = _mac.LeaveDock(); }
            catch { _leftDock = false; }
        }
        NotifyChanged();
    }

    /// <summary>Reclaims memory after the window has been destroyed.</summary>
    private void ReleaseMemory()
    {
        // An injected release routine replaces the default delayed collection entirely.
        if (_o.ReleaseMemory != null) { try { _o.ReleaseMemory(); } catch { /* best effort */ } return; }
        // Give the detached controls two seconds to finish going away before collecting.
        System.Threading.Tasks.Task.Delay(2000).ContinueWith(delegate { ReleaseUiMemory(); },
            System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>Drops the UI caches and compacts the heap, large object heap included.</summary>
    public static void ReleaseUiMemory()
    {
        try { GalsaTra.App.Theme.Icons.ReleaseCaches(); } catch { /* best effort */ }
        try { GalsaTra.App.Areas.Projects.ProjectsLook.ReleaseCaches(); } catch { /* best effort */ }
        try
        {
            // CompactOnce makes the next full blocking collection also compact the large object
            // heap, after which the runtime resets the setting.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
            // Finalizers that run here can free more objects, and the second collection reclaims
            // them.
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, true);
        }
        catch { /* best effort */ }
    }

    // ---- exit ---------------------------------------------------------

    public void Exit()
    {
        ExitCore(requestShutdown: true);
    }

    /// <summary>
    /// Steps run in this order: remember bounds, mark the window, raise Exiting, retire the tray,
    /// unsubscribe, then request shutdown.
    /// </summary>
    private void ExitCore(bool requestShutdown)
    {
        if (_exiting) return;
        _exiting = true;
        var w = _win;
        // Bounds are remembered before MarkExiting so the last size and position survive the exit.
        if (w != null) { try { Remember(w); } catch { } w.MarkExiting(); }
        try { _boot.Hub.Get<IShellLifecycle>().RaiseExiting(); } catch { /* nobody cared         */ }
        var old = _tray;                              // the tray is disposed later, on the UI thread
        _tray = null;
        // Disposal is posted, so it runs after the current UI work and after _tray is already
        // null.
        if (old != null) Dispatcher.UIThread.Post(delegate { try { old.Dispose(); } catch { } });
        if (_activatable != null) { try { _activatable.Activated -= OnActivated; } catch { } }
        if (_desktop != null) { try { _desktop.ShutdownRequested -= OnShutdownRequested; } catch { } }
        // This is false when the lifetime itself is already shutting down, so shutdown is not
        // requested twice.
        if (requestShutdown)
        {
            var desktop = _desktop;
            if (desktop != null)
                Dispatcher.UIThread.Post(delegate { try { desktop.Shutdown(); } catch { } });
            else if (w != null) { try { w.Close(); } catch { /* last chance gone          */ } }
        }
        NotifyChanged();
    }

    private void OnShutdownRequested(object sender, ShutdownRequestedEventArgs e)
    {
        ExitCore(requestShutdown: false);
    }

    /// <summary>The window lets a user-initiated close escape when no lifetime exists to stop it.</summary>
    internal void ExitFromWindow(bool fromClosing) { ExitCore(requestShutdown: !fromClosing || _desktop != null); }

    /// <summary>Only a reopen activation shows the window.</summary>
    private void OnActivated(object sender, ActivatedEventArgs e)
    {
        // Other activation kinds, and a null argument, are ignored.
        if (e != null && e.Kind == ActivationKind.Reopen) Show();
    }

    internal void OnActivatedForTests(ActivatedEventArgs e) { OnActivated(null, e); }
    internal void OnShutdownRequestedForTests() { ExitCore(requestShutdown: false); }

    // ---- small forwarders so the shell menu and the web-front get to a service ----

    public int CloudReachNow()
    {
        try
        {
            if (_o.CloudReach != null) return _o.CloudReach();
            IStatusBar bar = _boot.Hub.TryGet<IStatusBar>();
            // Returns 0 when no status bar is registered or anything throws; the status bar reads
            // 0 as "Checking…".
            return bar != null ? bar.CloudReach : 0;
        }
        catch { return 0; }
    }

    public void ShowSettings()
    {
        if (_exiting) return;
        Show();
        // Show runs first so that a window exists to navigate in; without a navigator the window
        // still appears.
        try { _boot.Hub.Get<INavigator>().Open("Account", "Account"); } catch { /* no navigator, no page */ }
    }

    public System.Threading.Tasks.Task ShowAbout()
    {
        if (_exiting) return System.Threading.Tasks.Task.CompletedTask;
        Show();
        // _win is read again because Show may just have built a new window.
        MainWindow w = _win;
        if (w == null) return System.Threading.Tasks.Task.CompletedTask;
        return w.ShowAbout();
    }

    // ---- helpers ------------------------------------------------------

    private void Report(bool foreground, string reason)
    {
        // Foreground reports stop once exit has begun.
        if (_exiting) return;
        try { var f = _boot.Hub.TryGet<IShellForeground>(); if (f != null) f.Report(foreground, reason); } catch { }
    }
    private static void Log(string s) { try { FO.Log("SHELL_HOST " + s); } catch { } }
}
