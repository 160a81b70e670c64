/*
 * A right-aligned side panel that stays hidden until Open supplies a title, a width-aware body
 * builder, an optional copy-text source and a key. The body is built by calling the builder with
 * ContentWidth and can be rebuilt on demand while keeping the scroll offset. Every close, by
 * button, Escape, outside click or code, goes through LightDismiss with a reset step that hides
 * the panel and drops the builder, copy source and content, and a step that raises Closed. The
 * copy button appears only when a copy source exists and briefly shows a done state after copying.
 */
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Manifest;

/// <summary>The side panel of the manifest page: a titled header with copy,
/// menu and close buttons above a scrolling body that is rebuilt for the
/// panel's width.</summary>
internal sealed class ManifestDrawer : Border
{
    /// <summary>
    /// Widest the panel gets, on pages 640 or more wide.
    /// </summary>
    public const double PanelMax = 420;
    public const double HeaderH = 64;
    /// <summary>
    /// Used for the header's left margin, the body padding and twice in ContentWidth.
    /// </summary>
    public const double Pad = 24;

    private readonly TextBlock _title;
    private readonly IconButton _close;
    private readonly IconButton _copy;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Both delegates are cleared on close.
    /// </summary>
    private Func<string> _copyText;
    private Func<double, Control> _build;
    private readonly LightDismiss _dismiss;
    private readonly ContentControl _menu;

    public event Action Closed;

    /// <summary>
    /// Identifies what is shown; null when closed, and reopening the same key keeps the scroll
    /// position.
    /// </summary>
    public string Key { get; private set; }
    public string Title => _title.Text;
    public bool IsOpen => IsVisible;
    public Control Content => _scroll.Content as Control;
    public IconButton CopyButton => _copy;
    public IconButton CloseButton => _close;
    public Control Menu => _menu.Content as Control;

    public void SetMenu(Control menu)
    {
        _menu.Content = menu;
        // The menu slot is visible only while it holds a control.
        _menu.IsVisible = menu is not null;
    }

    public LightDismiss Dismiss => _dismiss;
    public DrawerCloseReason LastCloseReason => _dismiss.LastCloseReason;

    public ManifestDrawer()
    {
        _menu = new ContentControl { IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        // Starts hidden; Open is what shows it.
        IsVisible = false;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Stretch;
        Background = Mx.B(Tokens.Bg);
        BorderBrush = Mx.B(Tokens.Border);
        BorderThickness = new Thickness(1, 0, 0, 0);
        BoxShadow = Tokens.ShadowLarge;
        // Focusable so the panel itself can receive the Escape key handled below.
        Focusable = true;
        AutomationProperties.SetName(this, "Drawer");

        _title = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            FontFamily = Mx.Family,
            Foreground = Mx.B(Tokens.Heading),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        _close = new IconButton("remove", "Close", 32, 16);
        _close.Clicked += () => Close(DrawerCloseReason.Button);
        _copy = new IconButton("copy", "Copy", 28, 16) { IsVisible = false };
        // Does nothing while no copy source is set; otherwise records the text in Mx.LastCopied,
        // copies it, and shows the done state for 1500 ms.
        _copy.Clicked += async () =>
        {
            if (_copyText is null) return;
            var text = _copyText();
            Mx.LastCopied = text;
            await Mx.CopyAsync(this, text);
            _copy.Done = true;
            DispatcherTimer.RunOnce(() => _copy.Done = false, TimeSpan.FromMilliseconds(1500));
        };

        var header = new DockPanel { Height = HeaderH, Margin = new Thickness(Pad, 0, 16, 0) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        buttons.Children.Add(_copy);
        buttons.Children.Add(_menu);
        buttons.Children.Add(_close);
        // Buttons dock right and are added before the title, so the title fills the remaining
        // width and is trimmed with an ellipsis.
        DockPanel.SetDock(buttons, Dock.Right);
        header.Children.Add(buttons);
        header.Children.Add(_title);

        var headerBorder = new Border
        {
            Child = header,
            BorderBrush = Mx.B(Tokens.Border),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        // Horizontal scrolling is disabled, so content is laid out to the panel's width.
        _scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(Pad),
        };

        var root = new DockPanel();
        // The header docks to the top and the scroller, added last, fills the rest.
        DockPanel.SetDock(headerBorder, Dock.Top);
        root.Children.Add(headerBorder);
        root.Children.Add(_scroll);
        Child = root;

        // Escape is marked handled only when HandleEscape actually closed the panel.
        KeyDown += (s, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape && HandleEscape()) e.Handled = true;
        };

        // LightDismiss receives the visibility, the key, the outside-close action and the Escape
        // handler; CopyTarget accepts only a CodeBox with non-empty code.
        _dismiss = new LightDismiss(this, () => IsVisible, () => Key,
            () => Close(DrawerCloseReason.Outside), HandleEscape)
        {
            CopyTarget = c => c is CodeBox box && box.Code.Length > 0,
        };
    }

    /// <summary>The panel's width on a page this wide: the whole page below
    /// 640, otherwise capped at PanelMax.</summary>
    public static double WidthFor(double pageWidth)
        => pageWidth < 640
            ? Math.Max(0, pageWidth)
            : Math.Min(PanelMax, Math.Max(0, pageWidth));

    /// <summary>
    /// Example: with Width unset (NaN) this is 420 - 1 - 48 - 12 = 359; a 150-wide panel gives 89,
    /// raised to the 120 floor. The 1 matches the left border thickness.
    /// </summary>
    public double ContentWidth
        => Math.Max(120, (double.IsNaN(Width) ? PanelMax : Width) - 1 - 2 * Pad - 12);

    public void Open(string title, Func<double, Control> build, Func<string> copyText,
        string copyName, string key)
    {
        _title.Text = title ?? "";
        _build = build;
        _copyText = copyText;
        _copy.IsVisible = copyText is not null;
        AutomationProperties.SetName(_copy, copyName ?? "Copy");
        // Reopening the same key keeps the scroll position.
        var offset = key == Key ? _scroll.Offset : default;
        // Tells LightDismiss whether the panel was already open and whether the same key is being
        // reopened; it has to run before Key is replaced.
        _dismiss.Opening(IsVisible, IsVisible && key == Key);
        Key = key;
        // Rebuild runs before showing, and its own offset restore is then overridden by the saved
        // offset, which is zero for a new key.
        Rebuild();
        IsVisible = true;
        _scroll.Offset = offset;
    }

    public void Rebuild()
    {
        if (_build is null) return;
        // The offset is kept across the rebuild so refreshed content does not jump back to the
        // top.
        var offset = _scroll.Offset;
        _scroll.Content = _build(ContentWidth);
        _scroll.Offset = offset;
    }

    public void Close() => Close(DrawerCloseReason.Code);

    public void Close(DrawerCloseReason reason)
    {
        // Closing an already hidden panel does nothing.
        if (!IsVisible) return;
        // The reason, the reset step and the Closed notification are passed to LightDismiss as
        // separate arguments.
        _dismiss.Close(reason, true, () =>
        {
            IsVisible = false;
            Key = null;
            _build = null;
            _copyText = null;
            _scroll.Content = null;
        }, () => Closed?.Invoke());
    }

    public bool HandleEscape()
    {
        // Returns false when hidden, leaving Escape unhandled for others.
        if (!IsVisible) return false;
        Close(DrawerCloseReason.Escape);
        return true;
    }
}
