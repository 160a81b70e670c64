/*
 * Puts the app in the system tray with a small menu and keeps that entry in step with the app's
 * state. Two private constructors build the two shapes: a plain icon with Show and Close, or a
 * template status item. The status item has a disabled middle line, rendered from a reach callback
 * plus an unread tail taken from the last badge tooltip. Both constructors build a hidden icon and
 * register it with the running Application. Callers then set Visible, push badges through
 * SetBadge, and call Dispose, which hides the icon and detaches it only if its set is still the
 * app's current one.
 */
using Avalonia;
using Avalonia.Controls;
using GalsaTra.App.Services.Live;

namespace GalsaTra.App.Shell;

/// <summary>
/// The tray presence. On macOS (ForHost) it is a template-image status item
/// with the GalsaTra menu (Show · status line · Quit). Everywhere else it is a
/// plain tray icon with Show · Close.
/// </summary>
internal sealed class TrayController : IDisposable
{
    public const string ShowText = "Show";
    public const string CloseText = "Close";
    public const string ToolTip = "GalsaTra";

    private readonly TrayIcon _icon;
    private readonly TrayIcons _icons;   // kept only to detach from Application on Dispose
    private readonly bool _template;

    /// <summary>
    /// Builds the plain tray. The icon starts hidden until Visible is set, and _status and _reach
    /// stay null, so RefreshStatus and StatusText do nothing here.
    /// </summary>
    private TrayController(Action show, Action exit)
    {
        var menu = new NativeMenu();

        var show_ = new NativeMenuItem(ShowText);
        show_.Click += (_, _) => show();

        var close = new NativeMenuItem(CloseText);
        close.Click += (_, _) => exit();

        menu.Items.Add(show_);
        menu.Items.Add(close);

        _icon = new TrayIcon
        {
            Icon = Theme.Icons.WindowIcon(),
            ToolTipText = ToolTip,
            Menu = menu,
            IsVisible = false,
        };

        _icon.Clicked += (_, _) => show();   // a left-click restores the main window.

        _icons = new TrayIcons { _icon };
        // When no Application is running, the icon is built but never registered, so it cannot
        // appear.
        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, _icons);
    }

    /// <summary>
    /// The main window's tray. Show restores the window from the tray, and
    /// Close exits the app.
    /// </summary>
    public static TrayController TryCreate(MainWindow w) =>
        new(w.RestoreFromTray, w.ExitApp);

    /// <summary>
    /// The host's tray. It is the template status item, and its status line
    /// reads the host's current cloud reach.
    /// </summary>
    public static TrayController ForHost(ShellWindowHost host) =>
        new(host.Show, host.Exit, host.CloudReachNow);

    /// <summary>
    /// True only for an instance built by the three-argument constructor.
    /// </summary>
    public bool IsTemplate => _template;

    /// <summary>The status line's current header. It is null when there is no
    /// status line.</summary>
    internal string? StatusText => _status?.Header;

    /// <summary>The template glyph for the status item. When the glyph cannot
    /// be rendered, it falls back to the window icon.</summary>
    private static WindowIcon TemplateIcon()
    {
        // Any failure while rendering or encoding the glyph falls back to the window icon, so the
        // tray always gets some image.
        try
        {
            using var bmp = BadgeArt.TemplateIcon(64);
            var png = BadgeArt.Png(bmp);
            if (png is null) return Theme.Icons.WindowIcon();
            using var ms = new System.IO.MemoryStream(png);
            return new WindowIcon(ms);
        }
        catch
        {
            return Theme.Icons.WindowIcon();
        }
    }

    // ---------------------------------------------------------------
    // The status line: a disabled menu line. It is rendered from the cloud
    // reach and from the unread state that rides on the tray tooltip.
    // ---------------------------------------------------------------

    private readonly NativeMenuItem? _status;
    /// <summary>
    /// Supplies the minutes value for the status line. It is null on the plain tray.
    /// </summary>
    private readonly Func<int>? _reach;
    /// <summary>
    /// Holds the text after the "GalsaTra · " prefix of the last badge tooltip, or empty when there
    /// was no such prefix.
    /// </summary>
    private string _unread = "";

    /// <summary>
    /// The menu order is Show, separator, status line, separator, Quit. The status item is
    /// disabled, so it only displays text.
    /// </summary>
    private TrayController(Action show, Action exit, Func<int> reach)
    {
        _template = true;
        _reach = reach;

        var menu = new NativeMenu();

        var showItem = new NativeMenuItem("Show GalsaTra");
        showItem.Click += (_, _) => show();

        // This placeholder header from zero minutes is replaced by the RefreshStatus call at the
        // end of the constructor.
        _status = new NativeMenuItem(MacMenus.StatusLine(0, null)) { IsEnabled = false };

        var quit = new NativeMenuItem("Quit GalsaTra") { Gesture = MacMenus.QuitGesture };
        quit.Click += (_, _) => exit();

        menu.Items.Add(showItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(_status);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(quit);

        // The status line is re-rendered every time the menu opens.
        menu.NeedsUpdate += (_, _) => RefreshStatus();

        _icon = new TrayIcon
        {
            Icon = TemplateIcon(),
            ToolTipText = ToolTip,
            Menu = menu,
            IsVisible = false,
        };
        MacOSProperties.SetIsTemplateIcon(_icon, true);

        _icon.Clicked += (_, _) => show();   // a left-click restores the main window.

        _icons = new TrayIcons { _icon };
        if (Application.Current is { } app)
            TrayIcon.SetIcons(app, _icons);

        // Runs last, after _status and _reach are assigned; earlier, RefreshStatus would find no
        // status line or no reach and render zero.
        RefreshStatus();
    }

    /// <summary>Re-renders the status line from the current reach and the
    /// last unread state. It does nothing when there is no status line.</summary>
    internal void RefreshStatus()
    {
        if (_status is null) return;
        var minutes = 0;
        // A throwing or missing reach callback renders as zero minutes instead of breaking the
        // menu.
        try { minutes = _reach?.Invoke() ?? 0; } catch { minutes = 0; }
        try { _status.Header = MacMenus.StatusLine(minutes, _unread); }
        catch { /* display only */ }
    }

    public string? ToolTipText => _icon.ToolTipText;

    public WindowIcon? CurrentIcon => _icon.Icon;

    internal NativeMenu Menu => _icon.Menu;

    internal bool IsDisposed { get; private set; }

    /// <summary>Shows or hides the tray icon.</summary>
    public bool Visible
    {
        get => _icon.IsVisible;
        set => _icon.IsVisible = value;
    }

    /// <summary>
    /// Applies the current badge to the tray icon: a swapped glyph and an
    /// updated hover caption. `null` falls back to the default icon, so the
    /// tray never blanks.
    /// </summary>
    public void SetBadge(WindowIcon? icon, string? tooltip)
    {
        // A null icon regenerates the template glyph on the status item, or uses the window icon
        // on the plain tray.
        try { _icon.Icon = icon ?? (_template ? TemplateIcon() : Theme.Icons.WindowIcon()); }
        catch { /* display only */ }

        // A null or empty tooltip restores the default ToolTip text.
        try { _icon.ToolTipText = string.IsNullOrEmpty(tooltip) ? ToolTip : tooltip; }
        catch { /* display only */ }

        if (_template)
        {
            // The template marking is declared again on every glyph change.
            try
            {
                MacOSProperties.SetIsTemplateIcon(_icon, false);
                MacOSProperties.SetIsTemplateIcon(_icon, true);
            }
            catch { }

            // For example, the tooltip "GalsaTra · 3 unread" leaves "3 unread" in _unread, while a
            // plain "GalsaTra" or a null tooltip leaves it empty.
            var tip = string.IsNullOrEmpty(tooltip) ? "" : tooltip;
            _unread = tip.StartsWith("GalsaTra · ", StringComparison.Ordinal)
                ? tip["GalsaTra · ".Length..]
                : "";

            // Re-renders right away, so the new unread text shows without waiting for the menu to
            // open.
            RefreshStatus();
        }
    }

    /// <summary>
    /// Repeated calls return at once, because IsDisposed is set before any teardown runs.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed) return;
        IsDisposed = true;

        try
        {
            _icon.IsVisible = false;
            _icon.Dispose();
        }
        catch { }

        try
        {
            // The tray set is cleared only if it is still this controller's set. A newer
            // controller's icons stay registered.
            if (Application.Current is { } app && ReferenceEquals(TrayIcon.GetIcons(app), _icons))
                TrayIcon.SetIcons(app, null!);
        }
        catch { }
    }
}
