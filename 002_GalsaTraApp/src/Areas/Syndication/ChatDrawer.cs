/*
 * The right-aligned drawer of the Chats page: the Activity drawer's shape (Place, Open, Rebuild,
 * Close, HandleEscape, Closed, light dismiss) with what a chat needs on top. Its header holds the
 * title, the chat's code when there is one, an optional menu button and the close button; an
 * optional footer (the composer) stays docked under the scrolling body. BeforeEscape runs first on
 * Escape, so a message being edited is cancelled before anything closes; ScrollToBottom shows the
 * newest message and ScrollToShow brings one bubble into view.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Syndication;

internal sealed class ChatDrawer : Panel
{
    /// <summary>The widest the panel gets; a wider window reflows the body.</summary>
    public const double PanelMax = 480;
    public const double HeaderH = 64;
    public const double ShadowW = 12;
    public const double ScrollBarW = 17;

    /// <summary>The drawer's width: the page when full; otherwise page − gutter − shadow, capped
    /// at PanelMax, plus the shadow, never wider than the page.</summary>
    public static double WidthFor(double pageWidth)
    {
        double page = Math.Max(0, pageWidth);
        if (IsFull(page)) return page;
        double panel = Math.Min(PanelMax, page - SynUi.Gutter(page) - ShadowW);
        return Math.Min(page, Math.Max(0, panel) + ShadowW);
    }

    /// <summary>Too narrow (under 640) → the drawer takes the whole page.</summary>
    public static bool IsFull(double pageWidth) => pageWidth < 640;

    private readonly Border _sheet;
    private readonly TextBlock _title;
    private readonly TextBlock _code;
    private readonly ContentControl _menu;
    private readonly IconButtonSn _close;
    private readonly ScrollViewer _body;
    private readonly ContentControl _footer;
    private readonly DockPanel _head;
    private readonly LightDismiss _dismiss;
    private Func<double, Control>? _build;
    private bool _open;
    private string _key = "";
    /// <summary>Set by an open that starts at the end, until that first scroll has run, so a
    /// refresh that lands before it keeps the end too.</summary>
    private bool _stickBottom;

    /// <summary>Runs before Escape closes the drawer; true means it handled the key itself.</summary>
    public Func<bool>? BeforeEscape;

    public event Action? Closed;

    public bool IsOpen => _open;
    public string Key => _key;
    public string Title => _title.Text ?? "";
    public ScrollViewer Body => _body;
    public LightDismiss Dismiss => _dismiss;
    public DrawerCloseReason LastCloseReason => _dismiss.LastCloseReason;
    public bool Full { get; private set; }

    private double Pad => Full ? 20 : 24;
    private double Edge => Full ? 0 : ShadowW;

    /// <summary>The body's usable width: panel − shadow − edge − scroll bar − both paddings.</summary>
    public double ContentWidth => Math.Max(120,
        (double.IsNaN(Width) ? 492 : Width) - Edge - (Edge > 0 ? 1 : 0) - ScrollBarW - 2 * Pad);

    public ChatDrawer()
    {
        IsVisible = false;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Stretch;
        Focusable = true;
        Background = Brushes.Transparent;

        _title = new TextBlock { FontSize = 18, FontWeight = FontWeight.Bold, FontFamily = SynUi.UiFont,
            Foreground = SynUi.B(Tokens.Heading), VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        AutomationProperties.SetName(_title, "Chat title");
        _code = new TextBlock { FontSize = 13, FontFamily = SynUi.CodeFont, Foreground = SynUi.B(Tokens.CodeText),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsVisible = false };
        AutomationProperties.SetName(_code, "Chat code");
        _menu = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        _close = new IconButtonSn("remove", "Close", 32, 32, 16) { VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_close, "Close");
        _close.Click += () => Close(DrawerCloseReason.Button);

        _head = new DockPanel { Height = HeaderH };
        DockPanel.SetDock(_close, Dock.Right);
        DockPanel.SetDock(_menu, Dock.Right);
        DockPanel.SetDock(_code, Dock.Right);
        _head.Children.Add(_close);
        _head.Children.Add(_menu);
        _head.Children.Add(_code);
        _head.Children.Add(_title);
        var headerBorder = new Border { Child = _head, BorderBrush = SynUi.B(Tokens.Border), BorderThickness = new Thickness(0, 0, 0, 1) };

        _body = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        _footer = new ContentControl();

        // Header on top and footer at the bottom stay put; only the body scrolls.
        var page = new DockPanel();
        DockPanel.SetDock(headerBorder, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        page.Children.Add(headerBorder);
        page.Children.Add(_footer);
        page.Children.Add(_body);

        _sheet = new Border { Background = SynUi.B(Tokens.Bg), BorderBrush = SynUi.B(Tokens.Border), Child = page };
        Children.Add(_sheet);

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape && HandleEscape()) e.Handled = true; };
        AutomationProperties.SetName(this, "Chat");

        _dismiss = new LightDismiss(this, () => _open, () => _key,
            () => Close(DrawerCloseReason.Outside), HandleEscape)
            { CopyTarget = c => c is CodeChip chip && chip.Code.Length > 0 };
    }

    /// <summary>Lays the drawer out again for the page width; full page when too narrow.</summary>
    public void Place(double pageWidth)
    {
        Full = IsFull(pageWidth);
        Width = WidthFor(pageWidth);
        _sheet.Margin = new Thickness(Edge, 0, 0, 0);
        _sheet.BorderThickness = new Thickness(Full ? 0 : 1, 0, 0, 0);
        _sheet.BoxShadow = Full ? default : BoxShadows.Parse("-4 0 35 0 #1F000000");
        _head.Margin = new Thickness(Pad, 0, 20, 0);
    }

    /// <summary>
    /// Opens (or, with the same key, refreshes in place) with a body built for the content width.
    /// A null menu or footer leaves that place empty; atBottom starts the body at its end, where a
    /// chat's newest message is; code shows the chat's code in the header.
    /// </summary>
    public void Open(string title, Func<double, Control> build, Control? menu, Control? footer, string key,
                     bool atBottom = false, string code = "")
    {
        bool refresh = _open && _key == (key ?? "");
        _dismiss.Opening(_open, refresh);
        _open = true;
        _build = build;
        _key = key ?? "";
        _title.Text = (title ?? "").Replace("\r", " ").Replace("\n", " ");
        _code.Text = code ?? "";
        _code.IsVisible = _code.Text.Length > 0;
        _menu.Content = menu;
        _menu.IsVisible = menu != null;
        // A control has one parent: the footer is taken out of wherever it was before it moves in.
        if (!ReferenceEquals(_footer.Content, footer)) _footer.Content = footer;
        _footer.IsVisible = footer != null;
        IsVisible = true;
        if (!refresh) _stickBottom = atBottom;
        Fill(refresh);
        if (atBottom && !refresh) ScrollToBottom();
    }

    /// <summary>Rebuilds the body at the current width, keeping the scroll position.</summary>
    public void Rebuild()
    {
        if (_open && _build != null) Fill(true);
    }

    public void Close() => Close(DrawerCloseReason.Code);

    /// <summary>Every close unloads the drawer; a close by a click outside raises no Closed.</summary>
    public void Close(DrawerCloseReason reason)
    {
        bool wasOpen = _open;
        _dismiss.Close(reason, wasOpen,
            () => { _open = false; _build = null; _key = ""; _body.Content = null; _footer.Content = null; _menu.Content = null; IsVisible = false; },
            () => { if (reason != DrawerCloseReason.Outside) Closed?.Invoke(); });
    }

    /// <summary>Escape: BeforeEscape first (a message edit is cancelled, the drawer stays), then
    /// the drawer closes. False when it was already closed.</summary>
    public bool HandleEscape()
    {
        if (!_open) return false;
        try { if (BeforeEscape != null && BeforeEscape()) return true; } catch { }
        Close(DrawerCloseReason.Escape);
        return true;
    }

    /// <summary>Scrolls to the end once layout has measured the new content.</summary>
    public void ScrollToBottom()
    {
        try { _body.ScrollToEnd(); } catch { }
        Dispatcher.UIThread.Post(() => { try { _body.ScrollToEnd(); } catch { } _stickBottom = false; }, DispatcherPriority.Background);
    }

    /// <summary>Brings a control inside the body into view with margin pixels above it; one
    /// already fully visible is left where it is.</summary>
    public void ScrollToShow(Control c, double margin)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                var host = _body.Content as Visual;
                if (c == null || host == null) return;
                var p = c.TranslatePoint(new Point(0, 0), host);
                if (!p.HasValue) return;
                double top = p.Value.Y, bottom = top + c.Bounds.Height;
                double y = _body.Offset.Y, h = _body.Viewport.Height;
                if (top >= y && bottom <= y + h) return;
                _body.Offset = new Vector(_body.Offset.X, Math.Max(0, top - margin));
            }
            catch { }
        }, DispatcherPriority.Background);
    }

    private void Fill(bool keep)
    {
        var offset = _body.Offset;
        // A reader at the end of the body stays at the end when it is rebuilt, as a chat does
        // when a message arrives; anyone else keeps the place they were reading.
        bool atEnd = _stickBottom || (_body.Extent.Height > _body.Viewport.Height
                                      && offset.Y >= _body.Extent.Height - _body.Viewport.Height - 2);
        var inner = _build?.Invoke(ContentWidth);
        _body.Content = new Border { Padding = new Thickness(Pad, Pad, Pad, 30), Child = inner };
        if (keep && atEnd)
            Dispatcher.UIThread.Post(() => { try { _body.ScrollToEnd(); } catch { } }, DispatcherPriority.Background);
        else if (keep)
            Dispatcher.UIThread.Post(() => { try { _body.Offset = offset; } catch { } }, DispatcherPriority.Background);
        else
            _body.Offset = new Vector(0, 0);
    }
}
