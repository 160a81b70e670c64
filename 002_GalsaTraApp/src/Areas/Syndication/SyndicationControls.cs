/*
 * Self-drawn controls that keep their own hover and focus flags and repaint from them, either by
 * resetting a brush or by invalidating a custom Render. Pointer release and Enter or Space both
 * lead to one activation path per control, and that path checks IsEnabled first. ChoiceTabs
 * restyles by rebuilding every item from the selected key and then raises Changed. SearchBox
 * reuses IconButtonSn as its clear button and reports each text change through QueryChanged. Every
 * control sets an automation name, so screenshot tests and assistive readers can find it by text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using T = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Syndication;

// The design's recurring controls, drawn here so the Syndication areas come
// out the same on every platform and under the screenshot renderer.

/// <summary>
/// A plain-text link: no button chrome, Primary by default, PrimaryHover
/// on hover. Enter and Space run it when it has keyboard focus.
/// <para>
/// Pointer-driven, not a <see cref="Avalonia.Controls.Button"/>: the shared
/// button template draws a raised chrome and re-colors through its
/// <c>PointerOver</c> pseudo-classes. <see cref="AutomationProperties"/> gives
/// the headless screenshot tool and assistive technology its name.
/// </para>
/// </summary>
internal sealed class TextLink : TextBlock
{
    /// <summary>
    /// Fire uses a null-conditional call on this, so a null action leaves the link focusable but
    /// inert.
    /// </summary>
    private readonly Action _click;
    private readonly LinkKind _kind;
    /// <summary>
    /// Tracks pointer-inside only; keyboard focus comes from IsFocused, and Hot combines the two.
    /// </summary>
    private bool _hov;

    public TextLink(string text, Action click, LinkKind kind = LinkKind.Normal)
    {
        _click = click;
        _kind = kind;
        // A null text becomes empty, so Text and the automation name below are never null.
        Text = text ?? "";
        FontSize = 14;
        // Danger links stay regular weight.
        FontWeight = kind == LinkKind.Danger ? FontWeight.Normal : SynUi.Medium;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        Background = Brushes.Transparent;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        TextTrimming = TextTrimming.CharacterEllipsis;
        // Runs once so the link has its idle colour before any pointer or focus event arrives.
        Paint();
        PointerEntered += (s, e) => { _hov = true; Paint(); };
        PointerExited += (s, e) => { _hov = false; Paint(); };
        // Focus changes must repaint because Hot reads IsFocused.
        GotFocus += (s, e) => Paint();
        LostFocus += (s, e) => Paint();
        // Activates on release, and only when the gesture began with the left button, so a right
        // click never fires it.
        PointerReleased += (s, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left) Fire();
        };
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                // Marking the key handled keeps Enter or Space from also reaching handlers further
                // up the tree.
                e.Handled = true;
                Fire();
            }
        };
        // The name is taken from the constructor text only; setting Text later leaves it
        // unchanged.
        AutomationProperties.SetName(this, Text);
    }

    /// <summary>Whether the link currently draws in its hover colour
    /// — pointer inside or keyboard focused. A test-inspection surface.</summary>
    public bool Hot => _hov || IsFocused;

    private void Paint()
    {
        // Normal draws Primary and turns PrimaryHover when hot; Muted draws Muted and turns
        // Primary; any other kind draws Muted and turns Danger.
        Color idle = _kind == LinkKind.Normal ? T.Primary : T.Muted;
        Color hot = _kind == LinkKind.Normal ? T.PrimaryHover
            : _kind == LinkKind.Muted ? T.Primary : T.Danger;
        Foreground = SynUi.B(Hot ? hot : idle);
    }

    public void Fire()
    {
        // Pointer and keyboard both route here, so this one IsEnabled check disables every
        // activation; tests can also call it directly.
        if (IsEnabled) _click?.Invoke();
    }
}

/// <summary>
/// A transparent button holding one line icon.
/// Used only for icon-only actions; text actions stay <see cref="TextLink"/>.
/// When disabled the icon draws in BorderLight.
/// </summary>
internal sealed class IconButtonSn : Control
{
    /// <summary>
    /// Raised only while enabled, from a left-button release or from Enter or Space.
    /// </summary>
    public event Action Click;
    private readonly string _icon;
    /// <summary>
    /// Side length of the square icon box that Render centres in the bounds.
    /// </summary>
    private readonly double _ink;
    private bool _hov;

    public IconButtonSn(string icon, string tip, double width, double height, double ink)
    {
        _icon = icon;
        _ink = ink;
        Width = width;
        Height = height;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        // With a null or empty tip there is no tooltip and no name, so the caller must name the
        // button; SearchBox's clear button does this.
        if (!string.IsNullOrEmpty(tip))
        {
            ToolTip.SetTip(this, tip);
            AutomationProperties.SetName(this, tip);
        }
        // The handlers only flip flags or invalidate; Render reads _hov and IsFocused to choose
        // the ink.
        PointerEntered += (s, e) => { _hov = true; InvalidateVisual(); };
        PointerExited += (s, e) => { _hov = false; InvalidateVisual(); };
        GotFocus += (s, e) => InvalidateVisual();
        LostFocus += (s, e) => InvalidateVisual();
        PointerReleased += (s, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left && IsEnabled) Click?.Invoke();
        };
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true;
                if (IsEnabled) Click?.Invoke();
            }
        };
    }

    /// <summary>
    /// A 32 by 28 button with a 20px icon; the name set here replaces the tip-based name, while the
    /// tooltip still shows tip.
    /// </summary>
    public static IconButtonSn Menu(string name, string tip)
    {
        var b = new IconButtonSn("menu", tip, 32, 28, 20);
        AutomationProperties.SetName(b, name);
        return b;
    }

    public override void Render(DrawingContext ctx)
    {
        // Full-bounds transparent fill is the hit target.
        ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        // Centres the icon: for the 40 by 38 clear button with ink 12, the icon box sits at (14,
        // 13) and is 12 square.
        var rect = new Rect((Bounds.Width - _ink) / 2, (Bounds.Height - _ink) / 2, _ink, _ink);
        // Disabled is tested first, so a disabled button stays BorderLight even while hovered or
        // focused.
        Color ink = !IsEnabled ? T.BorderLight
            : _hov || IsFocused ? T.Primary
            : T.Muted;
        SynUi.DrawIcon(ctx, _icon, rect, ink);
    }
}

/// <summary>
/// One live-status dot + text. Dot 8px, label 14px by default; the whole row
/// sits within a minimum height of 22px. Dot colour keeps its semantic role
/// at every label tone.
/// </summary>
internal sealed class StatusDot : StackPanel
{
    public StatusDot(string text, string tone, double fontSize = 14, bool mutedText = false)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        MinHeight = 22;
        // The dot's fill depends only on tone, never on mutedText, so dimming the label leaves the
        // dot's colour alone.
        Children.Add(new Ellipse { Width = 8, Height = 8,
            Fill = SynUi.B(SynUi.Tone(tone)), VerticalAlignment = VerticalAlignment.Center });
        Children.Add(new TextBlock { Text = text ?? "", FontSize = fontSize,
            Foreground = SynUi.B(mutedText ? T.Muted : T.Text),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis });
        // Only the text is exposed to automation; the tone is visual only.
        AutomationProperties.SetName(this, text ?? "");
    }
}

/// <summary>
/// A row of tabs: each item a 14px label with an optional 13px medium muted
/// count, a 2px Primary underline under the active label. Inactive labels are
/// Muted, brighten to Text on hover, Heading when active. The row is 34px tall.
/// </summary>
internal sealed class ChoiceTabs : StackPanel
{
    public event Action<string> Changed;
    /// <summary>
    /// May hold a key that no item has, in which case no tab draws as active.
    /// </summary>
    private string _sel;
    private readonly List<Item> _items = [];

    public ChoiceTabs()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 24;
        Height = 34;
    }

    public string SelectedKey => _sel;
    public IReadOnlyList<Item> Items => _items;

    public sealed class Item
    {
        public string Key = "";
        /// <summary>Row label, e.g. "New".</summary>
        public string Label = "";
        /// <summary>Optional neutral count, e.g. "0"; "" hides it.</summary>
        public string Count = "";
        public string Tooltip = "";
    }

    /// <summary>Replaces the items and (re)selects one.</summary>
    public void SetItems(IList<Item> items, string selected)
    {
        // The items are copied into a private list, so later edits to the caller's list do nothing
        // here, though the Item objects themselves are shared.
        _items.Clear();
        _items.AddRange(items);
        // Setting the selection here never raises Changed; only Choose does.
        _sel = selected;
        Children.Clear();
        // Each child is rebuilt from scratch because BuildItem bakes the active styling in from
        // _sel at build time.
        foreach (var it in _items) Children.Add(BuildItem(it));
    }

    Control BuildItem(Item it)
    {
        // Active styling is decided once here and only changes at the next rebuild.
        bool on = it.Key == _sel;
        var label = new TextBlock { Text = it.Label, FontSize = 14,
            FontWeight = on ? SynUi.Medium : FontWeight.Normal,
            Foreground = SynUi.B(on ? T.Heading : T.Muted),
            VerticalAlignment = VerticalAlignment.Center };
        var labelRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Height = 30, Margin = new Thickness(2, 0, 2, 0) };
        labelRow.Children.Add(label);
        // An empty Count adds no count text, while "0" still shows.
        if (!string.IsNullOrEmpty(it.Count))
            labelRow.Children.Add(new TextBlock { Text = it.Count, FontSize = 13,
                FontWeight = SynUi.Medium, Foreground = SynUi.B(T.Muted),
                VerticalAlignment = VerticalAlignment.Center });
        var underline = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom,
            Background = on ? SynUi.B(T.Primary) : Brushes.Transparent };
        // 34px item height lines the underline up with the row bottom edge.
        var item = new Panel { Height = 34, Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand), Focusable = true, Tag = it.Key };
        // Reserve the medium-weight width so selecting a tab doesn't shift the row.
        label.MinWidth = SynUi.TextWidth(it.Label, 14, SynUi.Medium, null);
        item.Children.Add(labelRow);
        item.Children.Add(underline);
        if (!string.IsNullOrEmpty(it.Tooltip)) ToolTip.SetTip(item, it.Tooltip);
        // The name joins label and count, so Label "New" with Count "4" reads "New 4", and an
        // empty Count gives just "New".
        AutomationProperties.SetName(item, it.Label + (string.IsNullOrEmpty(it.Count) ? "" : " " + it.Count));
        // Inactive brighten, active no change, both on pointer enter/leave.
        item.PointerEntered += (s, e) => { if (it.Key != _sel) label.Foreground = SynUi.B(T.Text); };
        item.PointerExited += (s, e) => { if (it.Key != _sel) label.Foreground = SynUi.B(T.Muted); };
        // Any pointer button's release selects the tab.
        item.PointerReleased += (s, e) => Choose(it.Key);
        item.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                e.Handled = true;
                Choose(it.Key);
            }
        };
        return item;
    }

    public void Choose(string key)
    {
        // Choosing the current key does nothing: no rebuild and no Changed.
        if (key == _sel) return;
        _sel = key;
        // A copy is passed because SetItems clears _items before adding; passing _items itself
        // would empty the row.
        SetItems(new List<Item>(_items), key);
        // Raised after the rebuild, so handlers already see the new SelectedKey and styling.
        Changed?.Invoke(key);
    }
}

/// <summary>
/// The roomy outlined Select filter the archive's filters use —
/// a 40px row carrying a neutral 14px label and the down-chevron, clicked to
/// open <see cref="MenuFactory"/>'s ContextMenu below it.
/// </summary>
internal sealed class FilterDropdown : Control
{
    private string _text;
    private bool _hov;
    /// <summary>
    /// Set through Active; it changes only the text colour, not the border.
    /// </summary>
    private bool _active;

    /// <summary>Fresh ContextMenu per open.</summary>
    public Func<ContextMenu> MenuFactory;

    /// <summary>The ContextMenu MenuFactory last returned (test surface).</summary>
    public ContextMenu LastMenu { get; private set; }

    public FilterDropdown(string text)
    {
        _text = text ?? "";
        // 40px tall.
        Height = 40;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(this, _text);
        PointerEntered += (s, e) => { _hov = true; InvalidateVisual(); };
        PointerExited += (s, e) => { _hov = false; InvalidateVisual(); };
        // Opens on press rather than release, with the left button only.
        PointerPressed += (s, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) OpenMenu();
        };
        KeyDown += (s, e) =>
        {
            // Enter, Space, Down and F4 all open the menu, and the key is marked handled so it
            // stops here.
            if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down || e.Key == Key.F4)
            {
                e.Handled = true;
                OpenMenu();
            }
        };
        GotFocus += (s, e) => InvalidateVisual();
        LostFocus += (s, e) => InvalidateVisual();
    }

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            // Measure is invalidated too, because the control's width comes from the label width.
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    /// <summary>Whether the row currently draws in the primary text style
    /// the filter row reserves for a narrowing value.</summary>
    public bool Active
    {
        get => _active;
        set
        {
            _active = value;
            InvalidateVisual();
        }
    }

    /// <summary>Natural width: label width + 10px pad + 32px glyph box.</summary>
    public double NaturalWidth =>
        SynUi.TextWidth(_text, 14, FontWeight.Normal, null) + 10 + 32;

    protected override Size MeasureOverride(Size available)
    {
        // With a 60px label the natural width is 102; an 80px slot gives 80, an infinite slot
        // gives 102, and a MaxWidth of 90 caps it at 90. The height is always 40.
        double w = Math.Min(NaturalWidth, double.IsInfinity(available.Width)
            ? NaturalWidth : available.Width);
        // Honour MaxWidth so a long label never starves the content beside
        // it — an ellipsis keeps its own width either way.
        if (!double.IsNaN(MaxWidth)) w = Math.Min(w, MaxWidth);
        return new Size(w, 40);
    }

    /// <summary>Open the menu the way a press does. Routes through
    /// ContextMenu.Open, which throws without the control being in a
    /// rendered visual tree — swallowed, since MenuFactory has already
    /// published the fresh ContextMenu by then.</summary>
    public void OpenMenu()
    {
        // When there is no factory or it returns null, LastMenu keeps the previous menu and
        // nothing opens.
        var menu = MenuFactory?.Invoke();
        if (menu == null) return;
        LastMenu = menu;
        menu.PlacementTarget = this;
        // The menu opens below the control with their left edges aligned.
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        try { menu.Open(this); }
        catch { }
    }

    public override void Render(DrawingContext ctx)
    {
        // The half-pixel inset centres the 1px pen on whole pixels, which keeps the outline crisp
        // and inside the bounds.
        var r = new Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1);
        // Focus shows only in the outline colour, Primary instead of Border, with 5px corners.
        ctx.DrawRectangle(SynUi.B(T.Bg), new Pen(SynUi.B(IsFocused ? T.Primary : T.Border)), r, 5, 5);

        // Active and hovered share the Primary text colour, so they can't be told apart while the
        // pointer is over the row.
        Color t = _active || _hov ? T.Primary : T.Text;
        // The text box leaves 10px on the left and 32px for the glyph, so a 102px-wide row allows
        // 60px of text; Max keeps the width at least 1 when the row is narrower than 43px.
        var ft = new FormattedText(_text,
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(SynUi.UiFont, FontStyle.Normal, FontWeight.Normal), 14, SynUi.B(t))
        {
            MaxTextWidth = Math.Max(1, Bounds.Width - 10 - 32),
            Trimming = TextTrimming.CharacterEllipsis,
            MaxLineCount = 1,
        };
        // The text starts 10px in and is centred vertically using its measured height.
        ctx.DrawText(ft, new Point(10, (Bounds.Height - ft.Height) / 2));
        SynUi.DrawSelectArrow(ctx, new Rect(Bounds.Size), true);
    }
}

/// <summary>
/// The roomy outlined search input the archive and subscription catalog use:
/// a 40px-tall bordered box with a leading search glyph, a bare TextBox
/// (no chrome of its own), a busy label, and a clear button. The
/// border picks up Primary while the box is focused.
/// </summary>
internal sealed class SearchBox : Border
{
    /// <summary>
    /// QueryChanged fires on every text change, including clears and Query sets; Submitted fires
    /// only on Enter.
    /// </summary>
    public event Action<string> QueryChanged;
    public event Action<string> Submitted;

    private readonly TextBox _box;
    private readonly IconButtonSn _clear;
    private readonly TextBlock _busy;

    public SearchBox(string cue)
    {
        Height = 40;
        Background = SynUi.B(T.Bg);
        BorderBrush = SynUi.B(T.Border);
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(5);

        // The glyph, busy label and clear button take Auto columns and the TextBox takes the rest,
        // so the hidden busy label and clear button leave the input their space.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var search = SearchFieldLook.LeftColumn(1);

        // Zero padding and zero MinHeight let the TextBox fit the 38px inside the 1px border.
        _box = new TextBox
        {
            FontSize = 16,
            Foreground = SynUi.B(T.Text),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // The "synbare" class strips the TextBox's own chrome.
        _box.Classes.Add("synbare");
        _box.PlaceholderText = cue;
        AutomationProperties.SetName(_box, cue);

        // Its 38px height matches the inner height of the 40px box inside the 1px border; it stays
        // hidden until there is text.
        _clear = new IconButtonSn("remove", null, 40, 38, 12) { IsVisible = false };
        AutomationProperties.SetName(_clear, "Clear the search");
        _clear.Click += () =>
        {
            // Clearing the text raises TextChanged, which hides this button and reports an empty
            // query.
            _box.Text = "";
            // Focus goes back to the input so typing can go on straight after a clear.
            _box.Focus();
        };

        _busy = new TextBlock { Text = "Searching…", FontSize = 13, Foreground = SynUi.B(T.Muted),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0),
            IsVisible = false };
        AutomationProperties.SetName(_busy, "Searching…");

        Grid.SetColumn(search, 0);
        Grid.SetColumn(_box, 1);
        Grid.SetColumn(_busy, 2);
        Grid.SetColumn(_clear, 3);
        grid.Children.Add(search);
        grid.Children.Add(_box);
        grid.Children.Add(_busy);
        grid.Children.Add(_clear);
        Child = grid;

        _box.TextChanged += (s, e) =>
        {
            // The clear button is shown exactly when the text is non-empty.
            _clear.IsVisible = (_box.Text ?? "").Length > 0;
            QueryChanged?.Invoke(_box.Text ?? "");
        };
        _box.GotFocus += (s, e) => BorderBrush = SynUi.B(T.Primary);
        _box.LostFocus += (s, e) => BorderBrush = SynUi.B(T.Border);
        _box.KeyDown += (s, e) =>
        {
            // Escape is handled only when there is text to clear, so on an empty box it still
            // reaches handlers further up the tree.
            if (e.Key == Key.Escape && (_box.Text ?? "").Length > 0)
            {
                e.Handled = true; // Escape clears the search
                _box.Text = "";
            }
            else if (e.Key == Key.Enter)
            {
                // Enter is always handled and submits even an empty query as "".
                e.Handled = true;
                Submitted?.Invoke(_box.Text ?? "");
            }
        };
    }

    /// <summary>Whether the busy label draws.</summary>
    public bool Busy
    {
        get => _busy.IsVisible;
        set
        {
            // Only a real change is written to the busy label's visibility.
            if (_busy.IsVisible != value) _busy.IsVisible = value;
        }
    }

    /// <summary>The search text.</summary>
    public string Query
    {
        get => _box.Text ?? "";
        set
        {
            // Null and empty compare as equal, so assigning the current value raises no
            // TextChanged or QueryChanged.
            if ((_box.Text ?? "") != (value ?? "")) _box.Text = value ?? "";
        }
    }

    /// <summary>
    /// Exposes the inner TextBox, for example so a caller can give it focus.
    /// </summary>
    public TextBox Box => _box;
}

/// <summary>
/// An alert box for dashboard-level feedback, painted in the alert tone band.
/// The tone (danger / warning / primary / neutral) picks which band; the text
/// colour switches to Danger for the danger band and stays Text everywhere else.
/// </summary>
internal sealed class AlertBox : Border
{
    public AlertBox(string text, string tone)
    {
        // Tones are matched case-sensitively; "neutral" or any other string, "Danger" included,
        // falls through to MutedBg.
        Background = SynUi.B(tone == "danger" ? T.AlertDangerBg :
            tone == "warning" ? T.AlertWarningBg :
            tone == "primary" ? T.AlertPrimaryBg : T.MutedBg);
        Padding = new Thickness(15, 10);
        // Only the "danger" tone changes the text colour; every other tone keeps Text.
        Child = SynUi.Para(text, 14, tone == "danger" ? T.Danger : T.Text);
        // The block is the message, so a screenshot tool or assistive reader
        // finds it by name rather than only by scraping the wrapped paragraph.
        AutomationProperties.SetName(this, text ?? "");
    }
}
