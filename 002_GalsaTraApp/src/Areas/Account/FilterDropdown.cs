/*
 * Shows a bordered, button-like control holding one label from a key/label option list, and opens
 * a checkable context menu to change it. SetOptions replaces the list and selects a key silently;
 * a menu click goes through Choose, which raises Changed. Each selection sets the label and a
 * fixed Width from the measured label. Apply repaints the background, border, text and chevron
 * from the enabled, focus, hover and open flags.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

// Filter dropdown with a stable chevron.
//
// The control measures its label once per selection, settles its width in one pass, and
// renders the chevron as a path child, so it stays at the right edge of whichever size it has.
public sealed class FilterDropdown : Border
{
    private readonly TextBlock _text;
    private readonly Avalonia.Controls.Shapes.Path _arrow;
    private readonly List<KeyValuePair<string, string>> _options = new();
    /// <summary>
    /// Hover and open flags read only by Apply; _open is true from OpenMenu until the menu's Closed
    /// event.
    /// </summary>
    private bool _hov, _open;

    public IReadOnlyList<KeyValuePair<string, string>> Options => _options;

    /// <summary>
    /// May hold a key that matches no option, in which case the key itself is shown as the label.
    /// </summary>
    public string SelectedKey { get; private set; }
    public string Text => _text.Text;

    // a user choice (keyboard or mouse)
    public event Action<string>? Changed;

    // The last opened menu.
    public ContextMenu? Menu { get; private set; }

    public FilterDropdown(string accessibleName)
    {
        Height = 40;
        CornerRadius = new CornerRadius(5);
        BorderThickness = new Thickness(1);
        Cursor = new Cursor(StandardCursorType.Hand);
        Focusable = true;
        HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(this, accessibleName ?? "");

        _text = new TextBlock { FontSize = 14.0 };
        _text.VerticalAlignment = VerticalAlignment.Center;
        // The 36 right margin keeps text clear of the chevron, and trimming ellipsizes any
        // overflow.
        _text.Margin = new Thickness(9, 0, 36, 0);
        _text.TextTrimming = TextTrimming.CharacterEllipsis;

        // A naked vector path, pinned right inside the fixed height.
        _arrow = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse("M 0,0 L 8,0 L 4,5 Z") };
        _arrow.HorizontalAlignment = HorizontalAlignment.Right;
        _arrow.VerticalAlignment = VerticalAlignment.Center;
        _arrow.Margin = new Thickness(0, 0, 11, 0);

        var host = new Grid();
        host.Children.Add(_text);
        host.Children.Add(_arrow);
        Child = host;

        PointerEntered += (_, _) => { _hov = true; Apply(); };
        PointerExited += (_, _) => { _hov = false; Apply(); };
        PointerPressed += (_, e) =>
        {
            if (!IsEffectivelyEnabled) return;
            // Handling the press keeps it from reaching parents; a disabled control ignores it.
            e.Handled = true;
            OpenMenu();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is Key.Space or Key.Enter or Key.Down)
            {
                if (!IsEffectivelyEnabled) return;
                e.Handled = true;
                OpenMenu();
            }
        };
        GotFocus += (_, _) => Apply();
        LostFocus += (_, _) => Apply();
        PropertyChanged += (_, e) =>
        {
            // Enabling or disabling repaints at once.
            if (e.Property == IsEnabledProperty) Apply();
        };
        Apply();
    }

    public void SetOptions(IEnumerable<KeyValuePair<string, string>> options, string? selected)
    {
        _options.Clear();
        _options.AddRange(options);
        // Passes raise false, so loading options never fires Changed.
        Select(selected, false);
    }

    private void Select(string key, bool raise)
    {
        SelectedKey = key;
        var label = key;
        // The last option with a matching key wins; no match leaves the key as the label, and a
        // null label shows empty.
        foreach (var o in _options) if (o.Key == key) label = o.Value;
        _text.Text = label ?? "";
        // Width is the label (measured with the platform font stack) plus paddings and the
        // chevron slot, set once per selection; nothing measures this control's content
        // during layout, so no resize can loop.
        var ft = new FormattedText(_text.Text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default")), 14.0, Brushes.Black);
        // Example: a label measuring 83.2 wide gives 84 + 10 + 46 = 140; an empty label gives 56.
        Width = Math.Max(40, Math.Ceiling(ft.Width) + 10 + 46);
        if (raise) Changed?.Invoke(key);
    }

    public void Choose(string key) => Select(key, raise: true);

    private void OpenMenu()
    {
        // A new menu is built on every open, so it always reflects the current options and
        // selection.
        var cm = new ContextMenu { Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var o in _options)
        {
            // Copies the key per iteration, so each item's click chooses its own option.
            var k = o.Key;
            var item = new MenuItem
            {
                Header = o.Value,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = k == SelectedKey,
                FontSize = 14.0,
            };
            item.Click += (_, _) => Choose(k);
            cm.Items.Add(item);
        }
        // Clears the open flag whichever way the menu closes, restoring the idle colours.
        cm.Closed += (_, _) => { _open = false; Apply(); };
        Menu = cm;
        _open = true;
        Apply();
        cm.Open(this);
    }

    private void Apply()
    {
        var on = IsEnabled;
        Background = new SolidColorBrush(on ? Tokens.Bg : Tokens.MutedBg);
        // The border turns primary while focused or open, but only when enabled.
        var focus = on && (IsFocused || _open);
        BorderBrush = new SolidColorBrush(focus ? Tokens.Primary : Tokens.Border);
        // Disabled text is muted; otherwise hover or an open menu turns it primary.
        _text.Foreground = new SolidColorBrush(!on ? Tokens.Muted : (_hov || _open) ? Tokens.Primary : Tokens.Text);
        _arrow.Fill = new SolidColorBrush(on ? Tokens.Text : Tokens.Muted);
    }
}
