/*
 * Three small controls painted from theme tokens. ActLink is a TextBlock that repaints on hover
 * and focus and runs its action through Fire. ActTabs rebuilds a row of item panels from its list
 * whenever the selection changes, reserving each label's medium-weight width so nothing shifts,
 * and raises Changed only when Choose moves the selection. ActDropdown paints its own bordered box
 * and chevron and, on a press or key, asks MenuFactory for a ContextMenu and opens it below
 * itself.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline;

/// <summary>A text link. Token colour, pointing hand, keyboard focus; Enter, Space or a left click fires it.</summary>
internal sealed class ActLink : TextBlock
{
    private readonly System.Action _click;
    private bool _hov;

    public ActLink(string text, System.Action click, double size = 14)
    {
        _click = click;
        Text = text ?? "";
        FontSize = size;
        FontWeight = ActUi.Medium;
        FontFamily = ActUi.UiFont;
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        Background = Brushes.Transparent;                 // for hit testing
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        TextTrimming = TextTrimming.CharacterEllipsis;
        Paint();
        PointerEntered += (_, _) => { _hov = true; Paint(); };
        PointerExited += (_, _) => { _hov = false; Paint(); };
        // Focus changes repaint because Hot counts keyboard focus as well as hover.
        GotFocus += (_, _) => Paint();
        LostFocus += (_, _) => Paint();
        PointerReleased += (_, e) =>
        {
            if (e.InitialPressMouseButton == MouseButton.Left) { e.Handled = true; Fire(); }
        };
        KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Fire(); } };
        AutomationProperties.SetName(this, Text);
    }

    /// <summary>Whether the link is showing its action colour right now — hover or keyboard focus.</summary>
    public bool Hot => _hov || IsFocused;

    private void Paint()
    {
        Foreground = ActUi.B(Hot ? Tokens.PrimaryHover : Tokens.Primary);
    }

    /// <summary>
    /// Fire is the one path for pointer, keys and callers, and does nothing while the link is
    /// disabled.
    /// </summary>
    public void Fire() { if (IsEnabled) _click?.Invoke(); }
}

/// <summary>Underlined tabs; choosing one raises <see cref="Changed"/>.</summary>
internal sealed class ActTabs : StackPanel
{
    public sealed class Item { public string Key = ""; public string Label = ""; }
    private string _sel;

    public event Action<string>? Changed;

    /// <summary>The tabs, in order.</summary>
    public IReadOnlyList<Item> Items => _items;

    public ActTabs()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 24;
        Height = 34;                                      // a whole handle to take hold of, not the width of the word
    }

    public string SelectedKey
    {
        get => _sel;
        // Setting the key in code rebuilds the items but, unlike Choose, does not raise Changed.
        // The same key is ignored.
        set { if (value != _sel) { _sel = value; Build(); } }
    }

    private readonly List<Item> _items = new();

    /// <summary>Replace the tabs and choose one.</summary>
    public void SetItems(IList<Item> items, string selected)
    {
        // The items are copied into the control's own list, and the new selection is applied
        // without raising Changed.
        _items.Clear();
        _items.AddRange(items);
        _sel = selected;
        Build();
    }

    /// <summary>The width the tabs want with every word left whole. The spacing between them is owed once more
    /// than one tab is shown.</summary>
    public double NaturalWidth
    {
        get
        {
            double w = 0;
            // Each tab counts its label at medium weight, plus 4 for its 2 px margins, plus
            // Spacing from the second tab on. Labels of 40 and 60 px give 44 + 64 + 24 = 132.
            for (int i = 0; i < _items.Count; i++) w += ActUi.TextWidth(_items[i].Label, 14, ActUi.Medium) + 4 + (i > 0 ? Spacing : 0);
            return w;
        }
    }

    private void Build()
    {
        // Every change of selection discards and recreates all item panels, so hover colours and
        // handlers start fresh.
        Children.Clear();
        foreach (var it in _items) Children.Add(BuildItem(it));
    }

    private Control BuildItem(Item it)
    {
        bool on = it.Key == _sel;
        var label = new TextBlock { Text = it.Label, FontSize = 14, FontFamily = ActUi.UiFont,
            FontWeight = on ? ActUi.Medium : FontWeight.Normal,
            Foreground = ActUi.B(on ? Tokens.Heading : Tokens.Muted), VerticalAlignment = VerticalAlignment.Center };
        // Reserve the word at the selected weight, so choosing a tab does not shift the ones after it.
        label.MinWidth = ActUi.TextWidth(it.Label, 14, ActUi.Medium);
        var text = new StackPanel { Orientation = Orientation.Horizontal, Height = 30, Margin = new Thickness(2, 0) };
        text.Children.Add(label);

        // The underline marks the selected tab; the others keep a transparent one so nothing moves.
        var line = new Border { Height = 2, VerticalAlignment = VerticalAlignment.Bottom,
            Background = on ? ActUi.B(Tokens.Primary) : Brushes.Transparent };

        // The transparent background makes the full 34 px height clickable, and Tag holds the
        // item's key.
        var item = new Panel { Height = 34, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true, Tag = it.Key };
        item.Children.Add(text);
        item.Children.Add(line);
        AutomationProperties.SetName(item, it.Label);
        // Hover recolours only unselected labels; the selected one keeps the heading colour.
        item.PointerEntered += (_, _) => { if (it.Key != _sel) label.Foreground = ActUi.B(Tokens.Text); };
        item.PointerExited += (_, _) => { if (it.Key != _sel) label.Foreground = ActUi.B(Tokens.Muted); };
        // A pointer release picks the tab, and Choose ignores the tab already selected.
        item.PointerReleased += (_, _) => Choose(it.Key);
        item.KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; Choose(it.Key); } };
        return item;
    }

    public void Choose(string key)
    {
        // Reselecting the current tab returns early, so nothing is rebuilt and Changed is not
        // raised.
        if (key == _sel) return;
        _sel = key;
        Build();
        // Changed fires after the rebuild, so a handler finds the new tab already drawn as
        // selected.
        Changed?.Invoke(key);
    }
}

/// <summary>A 1 px bordered control with a chevron that opens a menu.</summary>
internal sealed class ActDropdown : Control
{
    private string _text;
    private bool _hov;
    private bool _active;

    /// <summary>
    /// Called on every open, so each open shows whatever menu it returns. A null factory or a null
    /// menu leaves nothing open.
    /// </summary>
    public Func<ContextMenu>? MenuFactory;
    /// <summary>
    /// The menu from the latest open, kept even if opening it failed.
    /// </summary>
    public ContextMenu? LastMenu { get; private set; }

    public ActDropdown(string text)
    {
        _text = text ?? "";
        Height = 40;
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        AutomationProperties.SetName(this, _text);
        PointerEntered += (_, _) => { _hov = true; InvalidateVisual(); };
        PointerExited += (_, _) => { _hov = false; InvalidateVisual(); };
        // The menu opens on the left press itself, not on release.
        PointerPressed += (_, e) => { if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) OpenMenu(); };
        KeyDown += (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down || e.Key == Key.F4) { e.Handled = true; OpenMenu(); } };
        GotFocus += (_, _) => InvalidateVisual();
        LostFocus += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// New text changes NaturalWidth, so layout is measured again as well as repainted.
    /// </summary>
    public string Text { get => _text; set { _text = value ?? ""; InvalidateMeasure(); InvalidateVisual(); } }
    /// <summary>
    /// Active draws the text in the primary colour, as hover does.
    /// </summary>
    public bool Active { get => _active; set { _active = value; InvalidateVisual(); } }

    /// <summary>The width the text and the chevron want on their own, capped at <see cref="Layoutable.MaxWidth"/>.</summary>
    public double NaturalWidth
    {
        get
        {
            // 10 px of padding before the text, 32 for the chevron's column.
            double w = ActUi.TextWidth(_text, 14, FontWeight.Normal) + 10 + 32;
            // An unset or infinite MaxWidth leaves the width uncapped.
            return double.IsNaN(MaxWidth) || double.IsInfinity(MaxWidth) ? w : System.Math.Min(w, MaxWidth);
        }
    }

    protected override Size MeasureOverride(Size available)
    {
        double w = NaturalWidth;
        // The width is also clipped to the space offered when that is finite, and the height is
        // always 40.
        if (!double.IsInfinity(available.Width)) w = System.Math.Min(w, available.Width);
        return new Size(w, 40);
    }

    public void OpenMenu()
    {
        var menu = MenuFactory?.Invoke();
        if (menu == null) return;
        LastMenu = menu;
        menu.PlacementTarget = this;
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        try { menu.Open(this); } catch { /* no interaction backend (headless) */ }
    }

    public override void Render(DrawingContext ctx)
    {
        // 5 px rounding throughout the window and its controls — DO §3.2; the contextual menu is 8, and that
        // stays on the menu style, not here.
        var r = new Rect(0.5, 0.5, Bounds.Width - 1, Bounds.Height - 1);
        // The border turns primary while the control has keyboard focus.
        ctx.DrawRectangle(ActUi.B(Tokens.Bg), new Pen(ActUi.B(IsFocused ? Tokens.Primary : Tokens.Border)), r, 5, 5);
        var ink = _active || _hov ? Tokens.Primary : Tokens.Text;
        var ft = new FormattedText(_text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(ActUi.UiFont), 14, ActUi.B(ink))
        { MaxTextWidth = System.Math.Max(1, Bounds.Width - 10 - 32), Trimming = TextTrimming.CharacterEllipsis, MaxLineCount = 1 };
        ctx.DrawText(ft, new Point(10, (Bounds.Height - ft.Height) / 2));
        // The widget's own chevron (§3).
        ActUi.DrawSelectArrow(ctx, new Rect(Bounds.Size), true);
    }

}
