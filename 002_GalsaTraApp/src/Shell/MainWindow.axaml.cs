/*
 * Builds the shell window around a ShellBootstrap. It puts a NavBar and a StatusBarView into the
 * XAML slots, has the navigator render pages into the page host, and keeps the card's selection
 * and visibility in step with what the navigator shows and whether it is locked. Closing is
 * intercepted: a session end, a Mac quit, a locked gate or a lifecycle that declines to ask all
 * exit at once; otherwise a three-way dialog chooses between hiding, exiting or staying. Work that
 * must wait for the current input or close event is posted through AfterEvent. With a Host set,
 * tray, reopen and exit work goes to the host, and DestroyForHost undoes this window's
 * registrations before closing it; _exiting and _destroyed make most entry points do nothing once
 * teardown has begun.
 */
using System;
using System.Linq;
using System.Reflection;
using Avalonia.Controls;
using GalsaTra.App.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalsaTra.App.Shell;

/// <summary>The main shell window: the navigation card on the left, the status bar across the bottom, and the
/// pages in the content area to the right of the card.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Supplies the hub, navigator and page table; it is never null after the constructor.
    /// </summary>
    readonly ShellBootstrap _boot;
    readonly NavBar _nav;
    readonly StatusBarView _status;
    readonly ContentControl _pageHost;
    /// <summary>
    /// Only ever built in Opened when no Host is set, and cleared by ExitApp; with a host it stays
    /// null and TrayRef reads the host's tray instead.
    /// </summary>
    TrayController? _tray;
    /// <summary>
    /// Kept so the Activated subscription can be removed again in ExitApp or DestroyForHost.
    /// </summary>
    IActivatableLifetime? _activatable;
    /// <summary>
    /// Set once by ExitApp or MarkExiting and never cleared; closing, restoring, editing and
    /// foreground reports all check it.
    /// </summary>
    bool _exiting;
    /// <summary>Set when a close is already being asked about, so a second ⌘W/⌘Q while it is open does not stack another dialog.</summary>
    bool _askingClose;
    /// <summary>Set once this window has been asked to build the menu-bar icon; the first time it is shown.</summary>
    bool _trayTried;
    /// <summary>Set once this window has been closed because its host cleared the current-window role.
    /// Distinct from <see cref="_exiting"/>, which means the whole app is going away.</summary>
    bool _destroyed;
    /// <summary>The sink this window registered as the navigator's host. Destroying the window has to unhook THIS
    /// delegate, not test "the host is null": a newer window may already have replaced the host.</summary>
    Action<Control>? _hostSink;

    /// <summary>True once this window was closed because the host took the current-window role away.</summary>
    internal bool Destroyed => _destroyed;

    /// <summary>The tray built for this window. With a host it is the host's shared tray - there is
    /// no per-window tray then.</summary>
    public bool HasTray => TrayRef != null;

    /// <summary>True when the tray item exists and is shown.</summary>
    public bool TrayVisible { get { var t = TrayRef; return t != null && t.Visible; } }

    /// <summary>The tray in effect right now: the host's tray when there is a host, this window's own one otherwise.</summary>
    internal TrayController? Tray => TrayRef;

    /// <summary>
    /// Worked out on every read, so a Host assigned after construction switches every tray query
    /// over to the host's tray straight away.
    /// </summary>
    TrayController? TrayRef => Host != null ? Host.Tray : _tray;

    /// <summary>The host that owns the shared accounts and tray when more than one window shares a process;
    /// null for the single real window the app creates.</summary>
    internal ShellWindowHost? Host;

    /// <summary>Builds the tray for this window. Null leaves it to <c>TrayController.TryCreate</c>; tests swap in a
    /// fake, because a real <c>TrayIcon</c> needs a platform application to attach to.</summary>
    internal Func<MainWindow, TrayController>? TrayFactory;

    /// <summary>True when the shell runs as the macOS style (✕ matches the tray / menu-bar app, quit happens from
    /// the menu). The real app always runs there on a Mac; tests flip it so the shared code paths are reachable.</summary>
    internal bool MacBehavior = OperatingSystem.IsMacOS();

    /// <summary>Test seam. Where an "after the answering event has finished" callback runs. The real value posts to
    /// the dispatcher at <see cref="DispatcherPriority.Background"/>; tests set it to run the callback inline so
    /// the hide / bring-back flow can be driven without a UI event loop.</summary>
    internal static Action<Action>? AfterEventForTests;

    /// <summary>Remembers which edit command a keystroke already carried out, so the matching menu action does not
    /// run it a second time.</summary>
    readonly EditGuard _editGuard = new(null);

    /// <summary>
    /// Builds its own bootstrap for the window that the real app creates.
    /// </summary>
    public MainWindow() : this(ShellBootstrap.Create(true)) { }

    /// <summary>
    /// The order matters: named XAML controls exist only after InitializeComponent, and the
    /// navigator host and its events must be wired before the first page is opened at the end.
    /// </summary>
    public MainWindow(ShellBootstrap boot)
    {
        // A null bootstrap throws before any control is created.
        _boot = boot ?? throw new ArgumentNullException(nameof(boot));
        InitializeComponent();
        // The build number on the window title so a glance shows which build is actually running.
        Title = "GalsaTra - build " + BuildLabel();
        // The window icon.
        Icon = GalsaTra.App.Theme.Icons.WindowIcon();

        _pageHost = PageHost;
        _nav = new NavBar();
        NavSlot.Child = _nav;
        // The status bar is fed the hub's IStatusBar service, so it shows whatever that service
        // reports.
        _status = new StatusBarView(boot.Hub.Get<IStatusBar>());
        StatusSlot.Child = _status;

        // A card click goes through the navigator rather than setting page content directly, so
        // the gate and the Navigated event run, and the card selection is then settled by
        // OnNavigated.
        _nav.ItemActivated += it =>
        {
            boot.Hub.Get<INavigator>().Open(it.Area, it.PageTitle);
        };

        // The navigator renders pages into our page host. Keep this window's own sink so closing it (after the
        // host clears the current-window role) can detach exactly what it registered.
        _hostSink = c => _pageHost.Content = c;
        // Assigning this replaces any sink an earlier window registered. The same delegate
        // instance is kept in _hostSink so DestroyForHost can compare by reference.
        boot.Navigator.Host = _hostSink;
        boot.Navigator.Navigated += OnNavigated;
        // A refused open still re-checks the gate, so the card is hidden whenever the navigator is
        // locked, even if no page changed.
        boot.Navigator.OpenRefused += SyncNavWithGate;

        Closing += OnClosing;
        // Activation and deactivation report whether the window is in the foreground.
        Activated += (_, _) =>
        {
            MenuDiag.Log("activated " + MenuDiag.Id(this) + " " + MenuDiag.AppKitState());
            ReportForeground(true, "activated");
        };
        Deactivated += (_, _) =>
        {
            MenuDiag.Log("deactivated " + MenuDiag.Id(this) + " " + MenuDiag.AppKitState());
            ReportForeground(false, "deactivated");
        };
        // Diagnostic: log Meta-modified key-downs on the tunnel and bubble routes, so a shortcut that reaches no
        // menu action is visible.
        if (MenuDiag.On)
        {
            // The final true asks for already-handled key-downs too, so shortcuts consumed by a
            // control still get logged.
            AddHandler(InputElement.KeyDownEvent, (_, e2) =>
            {
                if ((e2.KeyModifiers & KeyModifiers.Meta) != 0)
                    MenuDiag.Log("keydown tunnel " + e2.Key + " mods=" + e2.KeyModifiers + " handled=" + e2.Handled
                        + " focus=" + MenuDiag.Id(Focused()) + " win=" + MenuDiag.Id(this));
            }, RoutingStrategies.Tunnel, true);
            AddHandler(InputElement.KeyDownEvent, (_, e2) =>
            {
                if ((e2.KeyModifiers & KeyModifiers.Meta) != 0)
                    MenuDiag.Log("keydown bubble " + e2.Key + " handled=" + e2.Handled + " source=" + MenuDiag.Id(e2.Source));
            }, RoutingStrategies.Bubble, true);
            Closed += (_, _) => MenuDiag.Log("closed " + MenuDiag.Id(this));
        }
        // The tray and the macOS window menu are built once, the first time the window is shown.
        Opened += (_, _) =>
        {
            MenuDiag.Log("opened " + MenuDiag.Id(this) + " mac=" + MacBehavior + " host=" + (Host != null));
            // Opened can fire again after a Hide and Show; the flag keeps tray and menu building
            // to the first showing.
            if (_trayTried) return;
            _trayTried = true;
            // With a host nothing is built here, and TrayRef reads the host's tray.
            if (Host == null)
            {
                // A headless window returns null from the factory; any failure is treated the same way.
                try { _tray = (TrayFactory ?? TrayController.TryCreate)(this); }
                catch { _tray = null; }
            }
            if (MacBehavior)
            {
                // The window's menu bar with the edit, window and close commands.
                try
                {
                    // The edit delegates route to EditFocused, which consults the edit guard
                    // first, and CanEditFocused, which only asks whether the focused element could
                    // do the edit.
                    NativeMenu.SetMenu(this, MacMenus.BuildWindowMenuBar(
                        what => EditFocused(what),
                        what => CanEditFocused(what),
                        // ⌘M: shrink to the dock; zoom: fill the screen and back (MacMenus).
                        () => WindowState = WindowState.Minimized,
                        () => ZoomWindow(),
                        // ⌘W closes this window. The close goes out AFTER the shortcut event has finished answering.
                        () =>
                        {
                            MenuDiag.Log("menu CloseWindow " + MenuDiag.Id(this) + " visible=" + IsVisible + " active=" + IsActive
                                + " destroyed=" + _destroyed + " focus=" + MenuDiag.Id(Focused()));
                            // Posted rather than run directly, so the hide happens only after the
                            // key event that triggered the menu item has returned.
                            AfterEvent(CloseWindowShortcut);
                        }));
                    MenuDiag.Log("window menu set " + MenuDiag.Id(this));
                }
                catch (Exception ex) { MenuDiag.Log("window menu set FAILED " + ex.GetType().Name); }

                // Every key-down is noted, handled or not, so the edit guard knows what a keystroke already did.
                AddHandler(InputElement.KeyDownEvent,
                    (_, e2) => _editGuard.Note(e2.Key, e2.KeyModifiers, e2.Handled),
                    RoutingStrategies.Bubble, true);
                }
        };
        // Null where the platform's lifetime has no activatable feature; then no reopen handler is
        // attached, and a hidden window comes back only through explicit calls such as
        // RestoreFromTray.
        IActivatableLifetime? activatable = Avalonia.Application.Current
            ?.TryGetFeature(typeof(IActivatableLifetime)) as IActivatableLifetime;
        if (activatable != null)
        {
            _activatable = activatable;
            activatable.Activated += OnAppActivated;
        }
        MenuDiag.HookApp(activatable);

        // The first page: a parked navigator shows its page again; otherwise the gate decides.
        if (!boot.Navigator.Parked || !boot.Navigator.Reshow())
        {
        // Reached when the navigator is not parked, or when Reshow returns false. A locked
        // navigator opens the Auth area; otherwise the Projects card item is activated.
        if (boot.Navigator.Locked) boot.Navigator.Open("Auth");
        else _nav.Activate(NavBar.Projects);
        }
    }

    /// <summary>The services hub for this window.</summary>
    public GalsaTra.App.Services.IServiceHub Hub => _boot.Hub;
    /// <summary>Page table: area tag → a page builder.</summary>
    public PageTable Pages => _boot.Pages;
    /// <summary>The navigation card. It lives on the left, outside the page host, and only shows once past the gate.</summary>
    public NavBar Nav => _nav;
    /// <summary>The status bar along the bottom.</summary>
    public StatusBarView StatusBar => _status;
    /// <summary>The currently shown page, for tests that assert which area the shell navigated to.</summary>
    public Control? CurrentPage => _pageHost.Content as Control;
    /// <summary>The window's overlay layer for sheets shown over the whole window.</summary>
    public OverlayHost OverlayLayer => Overlays;
    /// <summary>The build number for the title, from the build-stamped informational version, else the
    /// assembly's own version.</summary>
    static string BuildLabel()
    {
        // Informational version is preferred; the assembly version is only used when that
        // attribute is absent.
        System.Reflection.Assembly a = typeof(MainWindow).Assembly;
        var info = a.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
        string? raw = info != null ? info.InformationalVersion : a.GetName().Version?.ToString();
        // For example "2.1.0+ab12" gives plus = 5 and the label "2.1.0". A '+' at index 0 is not
        // cut, so that string is kept whole.
        int plus = raw != null ? raw.IndexOf('+') : -1;     // a source-link suffix after + is noise here
        // A null raw value yields an empty label, so the title then ends in "build ".
        return (plus > 0 ? raw!.Substring(0, plus) : raw) ?? "";
    }

    /// <summary>Keeps the card's selection in step with the page actually showing, which matters when a redirect
    /// sends someone to a different area, or when they reach a page any other way.</summary>
    void OnNavigated(string area, string title)
    {
        // Runs first so the card's visibility follows the lock state before any selection is
        // changed.
        SyncNavWithGate();

        // Only a project page moves the selection, to the Projects item; any other page leaves the
        // current selection, which the loop below may then correct.
        NavItem sel = NavSelFor(area, title, _nav.Selected);
        if (!ReferenceEquals(sel, _nav.Selected)) _nav.Selected = sel;

        // A project tab's destination belongs to the whole Projects group; its card item is already selected.
        if (IsProjectPage(area, title)) return;

        // An area alone cannot pick a card item: several items can share an area.
        foreach (NavItem it in NavBar.AllItems)
        {
            if (it.Area != area) continue;
            // An item with no PageTitle matches any title in its area that no named item claims. A
            // named item matches its title case-insensitively. Example: items (A, null) and (A,
            // "Keys"): title "keys" selects the second, while title "General" selects the first.
            bool match = it.PageTitle == null ? !IsNamedNavPage(area, title) : string.Equals(it.PageTitle, title, StringComparison.OrdinalIgnoreCase);
            // The first match in AllItems order wins. If nothing matches, the selection stays as
            // it was.
            if (match)
            {
                if (!ReferenceEquals(_nav.Selected, it)) _nav.Selected = it;
                return;
            }
        }
    }

    /// <summary>
    /// True when some card item in this area names this title, which keeps a null-title item from
    /// claiming that page.
    /// </summary>
    static bool IsNamedNavPage(string area, string title)
    {
        foreach (NavItem it in NavBar.AllItems)
            if (it.Area == area && it.PageTitle != null && string.Equals(it.PageTitle, title, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>True for any page the Projects menu opens: the Projects card item stays that page.</summary>
    internal static bool IsProjectPage(string area, string title)
    {
        // The area must match exactly, and the label only case-insensitively.
        foreach (ProjectTab t in ProjectPages.Tabs)
            if (t.Area == area && string.Equals(t.Label, title, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>Pure: which card item should be selected for the page that just showed. A project tab keeps
    /// the ONE Projects item it belongs to, as decided by <see cref="IsProjectPage"/>.</summary>
    internal static NavItem NavSelFor(string area, string title, NavItem current)
        => IsProjectPage(area, title) ? NavBar.Projects : current;

    /// <summary>The rail is only shown once the user is past the access gate. Any overlay already on screen is
    /// closed down too - a card the user could click to leave the gate would defeat it.</summary>
    void SyncNavWithGate()
    {
        // Visibility is only written when it actually changes, so repeated navigations while
        // locked or unlocked do not touch the card.
        bool halfGated = _boot.Navigator.Locked;
        if (_nav.IsVisible == halfGated) _nav.IsVisible = !halfGated;
        // Overlays are dismissed off the re-entrant navigator call, and only when something is on screen.
        if (halfGated && Overlays.HasLayers)
            Dispatcher.UIThread.Post(() => { if (_boot.Navigator.Locked) Overlays.DismissAll(); });
    }

    /// <summary>True once this window is closing because the user ended the Windows session (restart or shutdown).</summary>
    public bool SessionEnding { get; private set; }

    /// <summary>Pure: true when a close on Windows comes from the operating system or application shutdown rather
    /// than from a programmatic close.</summary>
    internal static bool IsWindowsSessionEnd(WindowCloseReason reason, bool isProgrammatic, bool isWindows)
        => isWindows && !isProgrammatic
            && (reason == WindowCloseReason.OSShutdown || reason == WindowCloseReason.ApplicationShutdown);

    /// <summary>
    /// async void handler. e.Cancel is only read up to the first await, so every decision to cancel
    /// has to be made before StyledDialog.Choice3 is awaited. The checks are ordered: guards,
    /// Windows session end, Mac quit, locked gate, then the lifecycle's ask.
    /// </summary>
    async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        MenuDiag.Log("closing " + MenuDiag.Id(this) + " reason=" + e.CloseReason + " programmatic=" + e.IsProgrammatic
            + " exiting=" + _exiting + " destroyed=" + _destroyed);
        // Closes that ExitApp or DestroyForHost started themselves pass straight through here,
        // uncancelled and without a question.
        if (_exiting || _destroyed) return;
        // The user is ending their Windows session (restart / shutdown): exit without asking.
        if (IsWindowsSessionEnd(e.CloseReason, e.IsProgrammatic, OperatingSystem.IsWindows() && !MacBehavior))
        {
            // Set before the exit so that code running in RaiseExiting can already see that the
            // session is ending.
            SessionEnding = true;
            ExitApp(fromClosing: true);
            return;
        }
        // macOS's app quit (Dock right-click Quit, or the menu-bar Quit) is a real exit.
        if (MacShell.IsQuit(e.CloseReason, MacBehavior)) { ExitApp(fromClosing: true); return; }
        // Closing at the access gate has no session to keep running, so it exits.
        if (_boot.Navigator.Locked) { ExitApp(fromClosing: true); return; }
        // Ask unless the lifecycle says not to; a throwing check still asks.
        var life = Hub.Get<IShellLifecycle>();
        bool ask = true;
        // A lifecycle with no AskOnClose delegate also asks.
        try { ask = life.AskOnClose == null || life.AskOnClose(); } catch { ask = true; }
        if (!ask) { ExitApp(fromClosing: true); return; }

        // Cancelling comes before the _askingClose check, so a second close while the dialog is
        // open is also refused instead of slipping through.
        e.Cancel = true;    // we will close for real (Exit) or hide (back to tray) after the question is answered.
        if (_askingClose) return;
        _askingClose = true;
        try
        {
        // While this is awaited the window stays open; further closes only cancel and return.
        Choice3Result choice = await StyledDialog.Choice3(this, "Close GalsaTra?",
            "Closing the app stops GalsaTra from observing your projects and serving agent requests.\n\n"
              + "Choose \"Minimize\" to keep it running in the background.",
            "Minimize",
            "Close",
            "Cancel",
            false);
        // Primary is the first button, "Minimize", and Secondary is "Close". ExitApp as a method
        // group binds the parameterless overload, so fromClosing is false. With no desktop
        // lifetime it calls Close(), which re-enters this handler and returns early because
        // _exiting is already set.
        if (choice == Choice3Result.Primary)
        {
            // Back to the tray or the menu bar, deferred until the close event has finished.
            AfterEvent(MinimizeToTray);
        }
        else if (choice == Choice3Result.Secondary)
        {
            // The real exit, also deferred until the close event has finished.
            AfterEvent(ExitApp);
        }
        // Any other answer is "Cancel": the window stays open.
        }
        finally
        {
            // Reset even when the dialog throws, so later closes can ask again.
            _askingClose = false;
        }
    }

    /// <summary>Defer <paramref name="a"/> until the event currently being processed has finished answering.
    /// Without this the action runs while the window / button still believes a key is going down.</summary>
    internal static void AfterEvent(Action a)
    {
        // A null action is ignored rather than posted.
        if (a == null) return;
        var hook = AfterEventForTests;
        // With the test hook set, the action runs wherever the hook puts it, and nothing is posted
        // to the dispatcher.
        if (hook != null) { hook(a); return; }
        MenuDiag.Log("after-event posted");
        // Background priority puts the action behind pending input handling on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            MenuDiag.Log("after-event run");
            // A failure is logged, but it must not take down the event loop.
            try { a(); }
            catch (Exception ex)
            {
                MenuDiag.Log("after-event threw " + ex.GetType().Name);
                try { FO.Log("SHELL after-event " + ex.GetType().Name + ": " + ex.Message); } catch { }
            }
            MenuDiag.Log("after-event done");
        }, DispatcherPriority.Background);
    }

    /// <summary>Hide the window into the notification area. Without a tray it only minimises, because a vanished
    /// window with no way to reach it again would be lost. With a host the host closes the window to the menu bar.</summary>
    public void MinimizeToTray()
    {
        // With a host, this window's own tray and window state are not touched.
        if (Host != null) { Host.CloseToMenuBar(); return; }
        // The no-tray path still reports the window as gone from the foreground.
        if (_tray == null) { WindowState = WindowState.Minimized; ReportForeground(false, "minimized"); return; }
        // The tray item is made visible before the window hides, so there is always one of the two
        // to reach the app through.
        _tray.Visible = true;
        Hide();
        ReportForeground(false, "tray");
    }

    void ReportForeground(bool foreground, string reason)
    {
        // After exit or destroy nothing is reported. A missing service is skipped, and a throwing
        // reporter is ignored.
        if (_exiting || _destroyed) return;
        try
        {
            var reporter = Hub.TryGet<IShellForeground>();
            reporter?.Report(foreground, reason);
        }
        catch { }
    }

    /// <summary>The platform route back in: when the app is brought back from the background, a minimized or
    /// hidden window is restored; a window already on screen keeps its place.</summary>
    void OnAppActivated(object? sender, ActivatedEventArgs e)
    {
        // With a host, the host handles bringing a window back.
        if (Host != null) return;
        // Only ActivationKind.Background and ActivationKind.Reopen restore the window; every other
        // activation kind is ignored here.
        if (e != null && (e.Kind == ActivationKind.Background || e.Kind == ActivationKind.Reopen)) ReopenFromDock();
    }

    /// <summary>A visible, restored window is left exactly where it is.</summary>
    internal void ReopenFromDock()
    {
        if (_exiting) return;
        // Unlike BringToFront, a window that is visible and not minimized is not activated.
        if (!IsVisible || WindowState == WindowState.Minimized) RestoreFromTray();
    }

    /// <summary>Bring the window forward: restore it when hidden or minimized, otherwise activate it.</summary>
    internal void BringToFront()
    {
        if (_exiting) return;
        // A hidden or minimized window goes through RestoreFromTray, which also activates it and
        // hides the own tray item.
        if (!IsVisible || WindowState == WindowState.Minimized) RestoreFromTray();
        else Activate();
    }

    /// <summary>⌘W / the macOS Close Window item: exits at the access gate, otherwise hides the window back into
    /// the tray or menu bar.</summary>
    internal void CloseWindowShortcut()
    {
        MenuDiag.Log("CloseWindowShortcut " + MenuDiag.Id(this) + " exiting=" + _exiting + " locked=" + _boot.Navigator.Locked
            + " visible=" + IsVisible + " host=" + (Host != null));
        if (_exiting) return;
        // The access window has no session to keep open behind it, so the close is an exit.
        if (_boot.Navigator.Locked) { ExitApp(); return; }
        // An already hidden window is left alone, so a repeated shortcut does nothing.
        if (!IsVisible) return;
        MinimizeToTray();
    }

    Avalonia.Input.IInputElement? Focused()
    {
        // A missing FocusManager or a throwing lookup both give null, which the MacMenus edit
        // helpers receive as the target.
        try { return FocusManager?.GetFocusedElement(); } catch { return null; }
    }

    /// <summary>The edit menu's action, aimed at whatever has the keyboard now. False when it has nothing to edit, or
    /// when the keystroke already did the same job.</summary>
    internal bool EditFocused(string what)
    {
        if (_exiting || _destroyed) return false;
        // When the guard says the keystroke already did this edit, the call returns false and
        // RunEdit is not called.
        if (_editGuard.AlreadyDone(what)) return false;
        return MacMenus.RunEdit(Focused(), what);
    }

    bool CanEditFocused(string what)
        => MacMenus.CanEdit(Focused(), what);

    /// <summary>The window menu's zoom: fill the screen and back.</summary>
    internal void ZoomWindow()
    {
        if (_exiting || _destroyed) return;
        // The next state is worked out from the current one, so repeated calls go back and forth.
        WindowState = MacMenus.ZoomedState(WindowState);
    }

    /// <summary>The window menu's About box.</summary>
    internal System.Threading.Tasks.Task ShowAbout()
    {
        // After exit no dialog is shown, and an already completed task is returned.
        if (_exiting) return System.Threading.Tasks.Task.CompletedTask;
        // Fronted first, so the dialog's parent is on screen.
        BringToFront();
        return StyledDialog.Info(this, "About GalsaTra", MacShell.AboutBody(BuildLabel()));
    }

    /// <summary>Open the window again. A destroyed window asks its host for a fresh one instead.</summary>
    public void RestoreFromTray()
    {
        // A destroyed window never shows itself again; only the host can supply a window.
        if (_destroyed)
        {
            // Without a host there is nothing to fall back to, and the call does nothing.
            if (Host != null) Host.Show();
            return;
        }
        // Show, then Normal, then Activate, so a window that was both hidden and minimized comes
        // back restored and focused.
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Only this window's own tray is hidden; a host's shared tray is left as it is.
        if (TrayRef != null && Host == null) TrayRef.Visible = false;       // the window and its tray item never coexist
        ReportForeground(true, "restored");
    }

    /// <summary>Full exit: tear down the tray icon, then shut down the application or close the window.</summary>
    public void ExitApp() => ExitApp(fromClosing: false);

    /// <summary>The exit. Idempotent (a second Quit while the first is still tearing down is ignored).</summary>
    /// <param name="fromClosing">True when called from the window's own Closing handler, where the window is
    /// already closing and must not be closed again.</param>
    void ExitApp(bool fromClosing)
    {
        // _exiting is set before handing off to the host, so any close or restore that arrives
        // during the host's exit stops here.
        if (_exiting) return;
        if (Host != null) { _exiting = true; Host.ExitFromWindow(fromClosing); return; }
        _exiting = true;
        // Exiting listeners are told before the tray is disposed and before shutdown is posted.
        try { Hub.Get<IShellLifecycle>().RaiseExiting(); } catch { /* swallowed: the one-shot exit must still proceed */ }
        TrayController? tray = _tray; _tray = null;
        // The tray is taken out of the field first, so later code sees no tray, and it is disposed
        // in a later dispatcher turn.
        if (tray != null) Dispatcher.UIThread.Post(() => { try { tray.Dispose(); } catch { } });
        if (_activatable != null) { try { _activatable.Activated -= OnAppActivated; } catch { } _activatable = null; }
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime;
        // With a desktop lifetime the app shutdown is posted. Without one, only a call from
        // outside Closing closes the window, because inside Closing it is already closing.
        if (lifetime is IClassicDesktopStyleApplicationLifetime desktop)
            // The shutdown runs in its OWN event, after the calling handler has returned.
            Dispatcher.UIThread.Post(() => desktop.Shutdown(0));
        else if (!fromClosing) Close();
    }

    /// <summary>Marks the window as exiting, so no further close or restore work runs on it.</summary>
    internal void MarkExiting() => _exiting = true;

    /// <summary>The multi-window host closing this window after it lost the current-window role. Detaches what this
    /// window registered, clears its content and closes it. Idempotent.</summary>
    internal void DestroyForHost()
    {
        // Logged before the idempotence check, so repeated calls show up in the log too.
        MenuDiag.Log("destroy " + MenuDiag.Id(this) + " already=" + _destroyed);
        if (_destroyed) return;
        // Set first, so the Close at the end goes through OnClosing without asking, and
        // ReportForeground and EditFocused do nothing from here on.
        _destroyed = true;
        // Dismiss whatever this window has on screen BEFORE the close.
        try { Overlays.DismissAll(); } catch { }
        try
        {
            // After this the old window no longer reacts to navigation, and the newer window's
            // handlers are the ones left.
            _boot.Navigator.Navigated -= OnNavigated;
            _boot.Navigator.OpenRefused -= SyncNavWithGate;
        }
        catch { }
        // Only the sink THIS window registered is removed; a newer window may already own the host, and
        // clearing that would leave the one that IS current page-less.
        try { if (ReferenceEquals(_boot.Navigator.Host, _hostSink)) _boot.Navigator.Host = null; }
        catch { }
        if (_activatable != null)
        {
            try { _activatable.Activated -= OnAppActivated; } catch { }
            _activatable = null;
        }
        // Removes this window's native menu bar, whose delegates point back into this window.
        try { NativeMenu.SetMenu(this, null); } catch { }
        try { _status.Detach(); } catch { }
        // Dropping the content first, so the closing window holds nothing left to size to.
        try
        {
            // Page, card and status bar are taken out of the window's slots.
            _pageHost.Content = null;
            NavSlot.Child = null;
            StatusSlot.Child = null;
        }
        catch { }
        // OnClosing sees _destroyed and lets this close through without asking.
        try { Close(); }
        catch (Exception ex)
        {
            // The host has already forgotten this window, so a failed close is only logged.
            MenuDiag.Log("destroy Close threw " + ex.GetType().Name);
        }
        MenuDiag.Log("destroy done " + MenuDiag.Id(this) + " visible=" + IsVisible);
    }
}
