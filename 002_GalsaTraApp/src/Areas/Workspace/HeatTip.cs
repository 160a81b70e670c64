/*
 * Shows one floating text box for whichever heat-grid cell is under the pointer, placed in the
 * window's overlay layer so the grid's clipping cannot cut it off. Hover records the cell's key,
 * text and rect and, unless that cell is muted or already shown, calls ShowNow, which measures the
 * text, maps the cell into window coordinates, positions it with Place and adds or moves the
 * border. Clear, Leave and Dismiss hide it, and Dismiss keeps the key as a mute until Leave or an
 * empty hover lifts it. Shows and Hides count real show and hide transitions.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

// One heat-grid cell popover for the whole grid, rendered OUTSIDE the grid's clip into the host
// window's OverlayLayer, and kept inside its bounds with the same flip/inset rule the context menu
// uses. Muted after a click; the pointer must leave the cell first.
internal sealed class HeatTip {
    internal const double GapPx = 4d;               // space between the hovered cell and the tip
    internal const double MaxWidth = 200d;          // the tip wraps instead of stretching the card
    private readonly Control _host;
    private Border _box;
    private TextBlock _tb;
    private OverlayLayer _layer;
    private object _key;      // hovered cell id; null = no hover
    private string _text = "";
    private object _muted;    // cell the tip was dismissed for; cleared when the pointer leaves it
    private bool _visible;
    private Rect _cell;       // hovered cell in overlay coordinates
    private Rect _at;         // popover rect in overlay coordinates
    internal int Shows;       // test hooks
    internal int Hides;

    public HeatTip(Control host) { _host = host; }

    internal object Key => _key;
    internal string Text => _visible ? _text : "";
    internal bool Visible => _visible;
    internal bool Muted => _muted != null;
    internal Rect Cell => _visible ? _cell : new Rect();
    internal Rect Bounds => _visible ? _at : new Rect();
    internal Border Box => _visible ? _box : null;

    /// <summary>
    /// The text wraps at MaxWidth less 12 for the 6px side padding, then gets that padding back,
    /// capped at MaxWidth; height adds 6 for the 3px top and bottom padding. Text 80.3 wide and 15
    /// high gives 93 by 21.
    /// </summary>
    internal static Size Measure(string text) {
        FormattedText f = InsightsMeasure.Text(text, 12, FontWeight.Normal, null);
        f.MaxTextWidth = MaxWidth - 12;
        return new Size(Math.Min(MaxWidth, Math.Ceiling(f.WidthIncludingTrailingWhitespace) + 12),
            Math.Ceiling(f.Height) + 6);
    }

    // Below the cell when it fits, flipped above when it would overflow the bottom; inset to the
    // right edge first (same rule as the context menu's Place()).
    internal static Point Place(Rect cell, Size tip, Rect area, double gap) {
        double x = cell.X;
        double y = cell.Bottom + gap;
        // With an empty area the tip simply sits under the cell, unclamped.
        if (area.Width <= 0 || area.Height <= 0) return new Point(x, y);
        if (x + tip.Width > area.Right) x = area.Right - tip.Width;
        if (x < area.Left) x = area.Left;
        // Example: cell spans y 100 to 120, gap 4, tip height 30, area bottom 140; below would end
        // at 154, so it tries 100 - 4 - 30 = 66 and uses that if it is not above the area top.
        if (y + tip.Height > area.Bottom) {
            double above = cell.Y - gap - tip.Height;
            if (above >= area.Top) y = above;
            else {
                // Neither side fits vertically, so the tip moves beside the cell: clamped into the
                // area from the cell's top, to the right of the cell, or to its left when the
                // right overflows.
                y = Math.Max(area.Top, Math.Min(area.Bottom - tip.Height, cell.Y));
                x = cell.Right + gap;
                if (x + tip.Width > area.Right) x = Math.Max(area.Left, cell.X - gap - tip.Width);
            }
        }
        return new Point(x, y);
    }

    internal void Hover(object key, string text, Rect cell) {
        text = text ?? "";
        // An empty key, empty text or zero-width cell is treated as leaving: the tip hides and any
        // mute is lifted.
        if (key == null || text.Length == 0 || cell.Width <= 0) { Clear(); _muted = null; return; }
        // Repeated pointer moves over the same cell with the same text change nothing, so the box
        // is not re-measured or re-added.
        if (Equals(key, _key) && text == _text && (_visible || _muted != null)) return;
        // Over the muted cell the state follows the pointer but nothing is shown.
        if (_muted != null && Equals(key, _muted)) {
            _key = key; _text = text; _cell = cell; return;
        }
        // Any other cell lifts the mute before showing.
        _muted = null; _key = key; _text = text; _cell = cell;
        ShowNow();
    }

    private void ShowNow() {
        Size size = Measure(_text);
        OverlayLayer layer = null;
        TopLevel window = null;
        // Lookup failures are swallowed; without both a layer and a window, or when the point
        // cannot be translated, the area stays empty and Place only puts the tip below the cell.
        try { layer = OverlayLayer.GetOverlayLayer(_host); window = TopLevel.GetTopLevel(_host); }
        catch { }
        Rect cell = _cell;
        Rect area = new Rect();
        if (layer != null && window != null) {
            Point? origin = _host.TranslatePoint(_cell.TopLeft, window);
            if (origin != null) {
                cell = new Rect(origin.Value, _cell.Size);
                area = new Rect(window.ClientSize);
            }
        }
        Point at = Place(cell, size, area, GapPx);
        _at = new Rect(at, size);
        _visible = true;
        Shows++;
        // Visible, Bounds and Shows are already updated here, so without an overlay layer only the
        // state changes and nothing is drawn.
        if (layer == null) return;
        // The border and text block are built once and reused for every cell.
        if (_box == null) {
            _tb = new TextBlock { FontSize = 12, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
            _box = new Border {
                Background = WsUi.B(Tokens.TooltipBg), Padding = new Thickness(6, 3),
                Child = _tb, IsHitTestVisible = false, Tag = "heatmap-tip",
            };
        }
        _tb.Text = _text;
        _box.Width = size.Width; _box.Height = size.Height;
        // The box is re-parented only when the layer differs from the one it sits in; otherwise
        // only its text, size and position change.
        if (!ReferenceEquals(_layer, layer)) {
            if (_layer != null) _layer.Children.Remove(_box);
            layer.Children.Add(_box);
            _layer = layer;
        }
        Canvas.SetLeft(_box, at.X);
        Canvas.SetTop(_box, at.Y);
    }
    internal void Clear() {
        _key = null; _text = ""; _cell = new Rect();
        if (!_visible) return;
        _visible = false;
        Hides++;
        if (_layer != null && _box != null) {
            // Forgetting the layer makes the next ShowNow add the box again.
            try { _layer.Children.Remove(_box); } catch { }
            _layer = null;
        }
    }
    internal void Leave() { Clear(); _muted = null; }

    // A click dismisses AND mutes the cell, so the tooltip does not pop back under the pointer.
    internal void Dismiss() { object k = _key; Clear(); _muted = k; }
}
