/*
 * Wraps a borderless TextBox in a 40 px bordered field, with a search icon on the left and a clear
 * button on the right. Each text change shows or hides the clear button and raises QueryChanged
 * with the text, unless SetQuiet is making the change. Escape with text, or the clear button,
 * empties the box and so raises QueryChanged too.
 */
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace GalsaTra.App.Areas.Timeline;

internal sealed class ActSearchBox : Border
{
    private readonly TextBox _box;
    private readonly ActIconButton _clear;
    /// <summary>
    /// True only while SetQuiet assigns, so that change does not raise QueryChanged.
    /// </summary>
    private bool _quiet;

    public event Action<string>? QueryChanged;

    public ActSearchBox(string cue)
    {
        Height = 40;
        Background = ActUi.B(Tokens.Bg);
        BorderBrush = ActUi.B(Tokens.Border);
        BorderThickness = new Thickness(1);
        // 5 px — the window-wide control rounding (DO §3.2), not the rounding of menus and dialogs (§17/§18).
        CornerRadius = new CornerRadius(5);

        // The icon and the clear button take their own widths, and the text box fills the rest.
        var l = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var icon = SearchFieldLook.LeftColumn(1);

        _box = new TextBox
        {
            FontSize = 16,
            Foreground = ActUi.B(Tokens.Text),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            // No minimum height, so the box takes the height of the row it sits in.
            MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        _box.Classes.Add("actbare");                       // no WPF-style hover/pressed/disabled states
        _box.PlaceholderText = cue;
        AutomationProperties.SetName(_box, cue);

        _clear = new ActIconButton("remove", null, 40, 38, 12) { IsVisible = false };
        AutomationProperties.SetName(_clear, "Clear the search");
        // Emptying the text goes through TextChanged, which hides this button. Focus returns to
        // the box for new typing.
        _clear.Click += () => { _box.Text = ""; _box.Focus(); };

        Grid.SetColumn(icon, 0);
        Grid.SetColumn(_box, 1);
        Grid.SetColumn(_clear, 2);
        l.Children.Add(icon);
        l.Children.Add(_box);
        l.Children.Add(_clear);
        Child = l;

        _box.TextChanged += (_, _) =>
        {
            _clear.IsVisible = (_box.Text ?? "").Length > 0;
            if (!_quiet) QueryChanged?.Invoke(_box.Text ?? "");
        };
        // The whole field's border shows whether the inner box has focus.
        _box.GotFocus += (_, _) => BorderBrush = ActUi.B(Tokens.Primary);
        _box.LostFocus += (_, _) => BorderBrush = ActUi.B(Tokens.Border);
        _box.KeyDown += (_, e) =>
        {
            // Escape clears the typed text: swallow escape only when there is text to clear.
            if (e.Key == Key.Escape && (_box.Text ?? "").Length > 0) { e.Handled = true; _box.Text = ""; }
        };
    }

    public string Query
    {
        get => _box.Text ?? "";
        // Assigning only a different value keeps an unchanged query from raising a change.
        set { if ((_box.Text ?? "") != (value ?? "")) _box.Text = value ?? ""; }
    }

    /// <summary>Set the text without raising QueryChanged — for the page's own restore on navigation.</summary>
    public void SetQuiet(string q)
    {
        _quiet = true;
        // finally resets the flag even if the assignment throws, so later typing still raises
        // QueryChanged.
        try { Query = q; } finally { _quiet = false; }
    }

    public TextBox Box => _box;
}
