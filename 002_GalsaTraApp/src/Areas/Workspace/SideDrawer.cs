/*
 * Builds a right-aligned detail pane that a page gets through Attach and then fills with Open,
 * passing a title, a build callback and an optional key. Open records the key, shows the pane and
 * calls Rebuild. Rebuild works out the pane width from the parent page's width and hands the
 * remaining inside width to the callback, which produces the body. Every way of closing (the
 * button, Esc, an outside click or a plain Close call) goes through Close(reason). That method
 * gives the hide-and-clear step and the Closed notification to the shared LightDismiss instance.
 * The key string links Open to scroll retention and to LightDismiss.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Border = Avalonia.Controls.Border;
using Control = Avalonia.Controls.Control;
using StackPanel = Avalonia.Controls.StackPanel;
using TextBlock = Avalonia.Controls.TextBlock;

namespace GalsaTra.App.Areas.Workspace;

// SideDrawer — the Workspace's right-side detail drawer. It slides in over
// the page with a header row (title + a round close button), a padded body
// that scrolls independently of the list, and a soft shadow rim. Width is
// WidthFor(pageWidth): a page narrower than 640 takes the whole page. It
// drops into any area's page via Attach. It is a pane, not a modal: no
// scrim, no focus trap — press Esc or the × to close.
internal sealed class SideDrawer : Panel
{
    // The standard panel width, the header height and the shadow rim width.
    internal const double PanelMax = 420;
    internal const double HeaderH = 64;
    internal const double ShadowW = 12;

    private readonly Border _panel;
    private readonly TextBlock _title;
    private readonly Border _close;
    private readonly ScrollViewer _scroll;
    private readonly Border _bodyHost;
    /// <summary>
    /// The caller's body factory, kept so Rebuild can run it again at a new width.
    /// </summary>
    private Func<double, Control> _build;
    // The shared light-dismiss behaviour: an outside click or Esc closes the
    // drawer with a reason. Same-key re-opens (Opening) keep its close memory.
    private readonly LightDismiss _dismiss;
    internal LightDismiss Dismiss => _dismiss;
    internal DrawerCloseReason LastCloseReason => _dismiss.LastCloseReason;
    internal bool Wide;             // WidthFor(page, true) when set
    internal event Action Closed;   // let someone clear selection on close

    internal bool IsOpen => IsVisible;
    internal string Title => _title.Text;
    internal Control Body => _bodyHost.Child;
    internal double LaidWidth { get; private set; }

    // The current viewer's reveal key: a re-open of the same object (a
    // refresh) keeps the scroll position, any other target starts at the
    // top.
    private string _key = "";

    /// <summary>
    /// Private, so the only way to make a drawer is Attach, which also parents it to a page.
    /// </summary>
    private SideDrawer()
    {
        IsVisible = false;
        // Right-aligned, full height — width is governed by WidthFor().
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Stretch;
        Tag = "side-drawer";
        // Focusable so that Open can take focus and the Esc KeyDown handler below receives keys.
        Focusable = true;
        Background = Avalonia.Media.Brushes.Transparent;

        _title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = WsUi.B(Tokens.Heading),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(24, 0, ShadowW, 0),
        };

        // The close affordance: a hand-cursor button that highlights on
        // hover; Space and Enter close as well.
        _close = new Border
        {
            Width = 32, Height = 32, Background = Avalonia.Media.Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = true, Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center, Tag = "drawer-close",
        };
        var closeIcon = WsUi.AreaIcon("remove", Tokens.Muted, 18);
        closeIcon.HorizontalAlignment = HorizontalAlignment.Center;
        closeIcon.VerticalAlignment = VerticalAlignment.Center;
        _close.Child = closeIcon;
        WsUi.AutomationName(_close, "Close");
        WsUi.Tip(_close, "Close (Esc)");
        _close.PointerEntered += (_, _) => WsUi.Recolor(closeIcon, Tokens.Primary);
        _close.PointerExited += (_, _) => WsUi.Recolor(closeIcon, Tokens.Muted);
        _close.PointerReleased += (_, _) => Close(DrawerCloseReason.Button);
        _close.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Space or Key.Enter) { e.Handled = true; Close(DrawerCloseReason.Button); }
        };

        // Header: title flexible, close pinned right.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Height = HeaderH,
        };
        header.Children.Add(_title);
        Grid.SetColumn(_close, 1);
        header.Children.Add(_close);

        // Body scrolls independently of the list; the build gets the inside
        // width.
        _bodyHost = new Border();
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _bodyHost,
        };

        // The header is docked to the top and added first, so the ScrollViewer, added last, fills
        // the remaining height.
        var stack = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        stack.Children.Add(header);
        stack.Children.Add(_scroll);

        _panel = new Border
        {
            Background = WsUi.B(Tokens.Bg),
            Child = stack,
            BoxShadow = Tokens.ShadowLarge,
        };
        Children.Add(_panel);

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && IsOpen) { e.Handled = true; Close(DrawerCloseReason.Escape); }
        };
        // LightDismiss gets read-only views of the open state and the current key, plus the
        // outside-click close and the Escape handler.
        _dismiss = new LightDismiss(this, () => IsOpen, () => _key,
            () => Close(DrawerCloseReason.Outside), () => HandleEscape());
    }

    // Adds the drawer to the using page and returns it.
    internal static SideDrawer Attach(Panel page)
    {
        var d = new SideDrawer();
        page.Children.Add(d);
        return d;
    }

    // The parent page's width, or 960 before it has been measured.
    private double PageWidth =>
        Parent is Control page && page.Bounds.Width > 0 ? page.Bounds.Width : 960;

    // Opens the drawer with `title`. `build` renders the content for the
    // inside width available, and runs again on every Rebuild. Re-opening
    // with the SAME key is a refresh: the body keeps its scroll position;
    // a different key starts at the top.
    internal void Open(string title, Func<double, Control> build, string key = null)
    {
        // The key falls back to the title, then to empty, so a caller that passes no key still
        // gets refresh behaviour when reopening with the same title.
        string k = key ?? title ?? "";
        // A closed drawer never counts as same-key, so reopening after a close always starts at
        // the top.
        bool sameKey = IsOpen && k == _key;
        // Called before _key and IsVisible change, so LightDismiss sees the state from before this
        // open.
        _dismiss.Opening(IsOpen, sameKey);
        _title.Text = title ?? "";
        _build = build;
        _key = k;
        IsVisible = true;
        // The offset is captured before Rebuild swaps in new content, then restored for a refresh
        // or reset to the top otherwise.
        var vector = _scroll.Offset;
        Rebuild();
        if (sameKey) _scroll.Offset = vector; else _scroll.Offset = new Vector(0, 0);
        // Taking focus lets the drawer's own KeyDown handler catch Esc.
        Focus();
    }

    // Recompute width and rebuild in place for the current page width (no
    // close/reopen). On a narrow page the drawer takes the whole width and
    // has no shadow rim.
    internal void Rebuild()
    {
        double W = PageWidth;
        bool full = IsFull(W);
        double width = WidthFor(W, Wide);
        Width = width;
        // In panel mode the left ShadowW strip stays outside the Border, so its BoxShadow has room
        // to show.
        _panel.Margin = new Thickness(full ? 0 : ShadowW, 0, 0, 0);
        double s = PadFor(full);
        // For a 500 page (full, pad 20) the inside width is 500 - 0 - 40 - 17 = 443. For a 432
        // panel (pad 24) it is 432 - 12 - 48 - 17 = 355. It never drops below 120.
        double inner = Math.Max(120, width - (full ? 0 : ShadowW) - 2 * s - 17);
        LaidWidth = inner;
        // With no build callback set, the body becomes null.
        var content = _build?.Invoke(inner);
        _bodyHost.Padding = new Thickness(s, 20, s, 30);
        _bodyHost.Child = content;
    }

    internal void Close() => Close(DrawerCloseReason.Code);

    internal void Close(DrawerCloseReason reason)
    {
        // Closing a drawer that is already hidden does nothing, so a repeated Esc or click raises
        // no second Closed.
        if (!IsOpen) return;
        _dismiss.Close(reason, true, () =>
        {
            IsVisible = false;
            _bodyHost.Child = null;              // a closed viewer holds no state
        }, () => Closed?.Invoke());
    }

    // Escape closes the drawer; true when consumed.
    internal bool HandleEscape()
    {
        // Returning false lets the caller pass Esc on when the drawer is not open.
        if (!IsOpen) return false;
        Close(DrawerCloseReason.Escape);
        return true;
    }

    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
    }

    // A page narrower than 640 takes the drawer at full width. Otherwise the
    // panel is PanelMax wide (wide: up to 55% of the page), kept inside the
    // page's gutters, plus the shadow rim.
    internal static bool IsFull(double pageWidth)
    {
        return pageWidth < 640;
    }

    internal static double WidthFor(double pageWidth, bool wide)
    {
        // At full width the result is the page width, with no shadow rim added.
        if (IsFull(pageWidth)) return pageWidth;
        double cap = Math.Max(240, pageWidth - 2 * WsUi.Gutter(pageWidth));
        // Suppose the gutters leave a cap of 900 on a 1200 page. Wide gives min(900, max(420,
        // 660)) + 12 = 672, and the normal path gives min(420, 900) + 12 = 432. The cap floor of
        // 240 keeps a usable panel when the gutters take most of the page.
        if (wide) return Math.Min(cap, Math.Max(PanelMax, pageWidth * 0.55)) + ShadowW;
        return Math.Min(PanelMax, cap) + ShadowW;
    }

    // The body's side padding: 20 at full width, 24 in a panel.
    internal static double PadFor(bool full) => full ? 20 : 24;
}
