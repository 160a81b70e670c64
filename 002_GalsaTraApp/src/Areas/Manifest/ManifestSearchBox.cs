/*
 * Switches one search field between an expanded text box and a 40px lens button. The owner reports
 * `Room` and `Collapsible`, and the field folds or unfolds itself from those values, the keyboard
 * and the query. Typing raises `QueryChanged`, and every fold or unfold raises `ExpandedChanged`.
 * When focus leaves, the collapse decision is posted to the dispatcher so it is judged only after
 * focus settles. Escape is offered to `EscapeGoesToPage` before the field clears or folds itself.
 * A focused box or a `HoldKeyboard(true)` both count as the user still meaning the field, and
 * either one blocks every automatic collapse.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>
    /// The one expanding search field. It owns the lens, the clear button and the keyboard path;
    /// callers own the query and the filtering. Expanded it reads as the .sn-search field:
    /// the dark lens inside a white box, so the two sit together; collapsed it is a 40px grey
    /// square, a plain point of entry. The box grows, it is not replaced. State, not typography,
    /// tells the two apart. The clear button is always inside the box, never at a page's edge.
    /// Fixed-size surfaces: never pad or re-fit mid-scroll.
    /// </summary>
    internal sealed class ManifestSearchBox : Grid
    {
        /// <summary>
        /// Collapse sets the whole control's `Width` to this, so the folded field is exactly the
        /// lens square.
        /// </summary>
        public const double IconWidth = 40.0;       // the lens's own slot: recessed in a field
        /// <summary>
        /// A `Room` of 200 or more counts as fitting. Below it, a collapsible field that is idle
        /// and empty may fold.
        /// </summary>
        public const double MinReadableWidth = 200; // box width below which the field gives up the label

        private readonly TextBox _box;
        private readonly SearchIcon _boxLens;        // the recessed lens inside the box
        private readonly SearchIcon _lensGlyph;      // the lens on its own, collapsed
        private readonly ClearX _clear;
        private readonly Border _lens;
        private readonly string _cue;
        /// <summary>
        /// Starts false, so a new field never folds until the owner opts in through `Collapsible`.
        /// </summary>
        private bool _collapsible;
        private bool _lensHot;
        /// <summary>
        /// Zero means no room has been reported yet. `Fits` and `MayCollapse` treat that case
        /// specially.
        /// </summary>
        private double _room;

        /// <summary>
        /// How to climb out when Escape meets an empty box. Escape tells you where you are in the
        /// page, it does not take you down (Espace, "Qu'est-ce que Fil d'Ariane"): the page climbs
        /// to its own breadcrumb parent first, and yours is what this answers to. Returning true
        /// means the page took it, and the field stays put.
        /// </summary>
        public Func<bool> EscapeGoesToPage;

        /// <summary>
        /// Put the field into the page's keyboard path. Every surface that has one calls this
        /// (Acceso §10.2): a field that can never take focus is a Tab stop that does not exist.
        /// </summary>
        public void HoldKeyboard(bool hold)
        {
            // This feeds `BoxHasKeyboard`, so while it is true neither a shrinking `Room` nor a
            // focus loss folds the field. Setting it back to false does not collapse anything by
            // itself.
            _hold = hold;
            // Not for anyone opening it: a surface that holds the field open keeps it there
            // exactly as long as its own state remains, and it closes that state itself.
        }
        private bool _hold;

        public event Action<string> QueryChanged;
        public event Action ExpandedChanged;
        /// <summary>
        /// The field starts expanded at 360px. `ExpandedWidth` can change that later.
        /// </summary>
        private bool _expanded = true;
        private double _expandedW = 360;

        public ManifestSearchBox(string cue)
        {
            // A null or empty cue falls back to "Search". The same string becomes the placeholder,
            // the accessible names and the lens tooltip.
            _cue = string.IsNullOrEmpty(cue) ? "Search" : cue;
            Height = 40;
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Center;

            _box = new TextBox
            {
                PlaceholderText = _cue,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            _box.Classes.Add("sn");
            AutomationProperties.SetName(_box, _cue);

            // This lens is drawn inside the box, and it is shown and hidden together with the box.
            _boxLens = SearchFieldLook.PlaceIcon(0);

            _clear = new ClearX
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsVisible = false,
            };
            // The clear button always goes through `ClearQuery`, which puts focus back on the box
            // before emptying it.
            _clear.Clicked += () => ClearQuery();

            _lensGlyph = new SearchIcon { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _lens = new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                BorderBrush = Mx.B(Tokens.Border),
                Background = Mx.B(Tokens.Bg),
                Child = _lensGlyph,
                Focusable = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            ToolTip.SetTip(_lens, _cue);
            AutomationProperties.SetName(_lens, _cue);

            // Grid children added later draw on top, so the clear button sits over the box's text
            // and the lens square covers everything while collapsed.
            Children.Add(_box);
            Children.Add(_boxLens);
            Children.Add(_clear);
            Children.Add(_lens);
            AutomationProperties.SetName(this, _cue);

            _box.TextChanged += (s, e) =>
            {
                // The clear button is synced before handlers run, so anything reacting to
                // `QueryChanged` already sees its visibility matching the new text.
                SyncClear();
                QueryChanged?.Invoke(Query);
            };
            // Letting focus go does not say whether the user is done; a pointer press can move
            // keyboard focus to wherever it landed. So leaving is decided after the interaction
            // has settled - where it settled is the answer.
            _box.LostFocus += (s, e) =>
            {
                // A field that cannot fold, or that still holds text, never needs the deferred
                // check.
                if (!_collapsible || Query.Length > 0) return;
                // `Post` runs after the current input is processed. If the press landed back in
                // the box, `BoxHasKeyboard` is true again and nothing folds.
                Dispatcher.UIThread.Post(CollapseIfIdle);
            };

            // Tunnel routing lets this handler see Escape before the `TextBox` itself acts on it.
            _box.AddHandler(InputElement.KeyDownEvent, OnBoxKey, RoutingStrategies.Tunnel);

            _lens.PointerEntered += (s, e) => { _lensHot = true; SyncLens(); };
            _lens.PointerExited += (s, e) => { _lensHot = false; SyncLens(); };
            _lens.GotFocus += (s, e) => SyncLens();
            _lens.LostFocus += (s, e) => SyncLens();
            _lens.PointerPressed += (s, e) =>
            {
                // Only a left-button press opens the field. Other buttons fall through unhandled.
                if (!e.GetCurrentPoint(_lens).Properties.IsLeftButtonPressed) return;
                e.Handled = true;
                Expand(focus: true);
            };
            _lens.KeyDown += (s, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Space) return;
                e.Handled = true;
                Expand(focus: true);
            };

            // With an empty query the clear button starts hidden, and the right text padding
            // starts at 9.
            Width = _expandedW;
            SyncClear();
        }

        public TextBox Box => _box;
        public Control Lens => _lens;
        public Control ClearButton => _clear;
        public string Cue => _cue;

        public string Query
        {
            // A null `Text` reads as "", so every `Query.Length` check in this class is safe to
            // evaluate.
            get => _box.Text ?? "";
            set
            {
                _box.Text = value ?? "";
                // Setting a non-empty query from code unfolds a collapsed field without taking
                // focus. Setting an empty query leaves the fold state alone.
                if (Query.Length > 0 && !_expanded) Expand(focus: false);
            }
        }

        /// <summary>Shrinks once there is no room left - the owner stops insisting it stays open.</summary>
        public bool Collapsible
        {
            get => _collapsible;
            set
            {
                if (_collapsible == value) return;
                _collapsible = value;
                // Turning collapsing off always unfolds the field. Turning it on tries to fold
                // right away, but `Collapse` still checks the room and the query.
                if (!value) Expand(focus: false);
                else if (!BoxHasKeyboard) Collapse();
            }
        }

        /// <summary>
        /// Free width at the owner's end. Below what the label needs, the field stops insisting and
        /// folds to the lens - the point of entry every page has always had - taking the label back
        /// when the room is back. A field that still has the keyboard, or is held open, stays.
        /// </summary>
        public double Room
        {
            get => _room;
            set
            {
                // Negative values clamp to 0, which means unknown. Repeating the current value
                // does nothing.
                var v = Math.Max(0, value);
                if (v == _room) return;
                _room = v;
                // For example, `Room` = 150 on a collapsible, idle, empty field folds it. `Room` =
                // 240 afterwards calls `Expand(focus: false)` and the label returns.
                if (Fits)
                {
                    if (!_expanded) Expand(focus: false);
                }
                else if (_collapsible && !BoxHasKeyboard) Collapse();
            }
        }

        /// <summary>True when the label is shown, or may be shown.</summary>
        public bool Fits => _room <= 0 ? !_collapsible : _room >= MinReadableWidth;

        /// <summary>Room is unknown or too small to hold the label.</summary>
        private bool MayCollapse => _collapsible && (_room <= 0 || _room < MinReadableWidth);

        public bool Expanded => _expanded;

        public double ExpandedWidth
        {
            get => _expandedW;
            // The width is clamped to at least 40. It applies at once only while expanded; a
            // folded field picks it up on its next `Expand`.
            set { _expandedW = Math.Max(40, value); if (_expanded) Width = _expandedW; }
        }

        /// <summary>Width the box holds right now - what a collapse animates toward and from.</summary>
        public double CurrentWidth => _expanded ? _expandedW : IconWidth;

        /// <summary>
        /// The clear button is hidden while folded, while disabled, or while the query is empty.
        /// </summary>
        public bool ClearVisible => _expanded && IsEnabled && Query.Length > 0;

        /// <summary>
        /// The lens's own name is the label now, so its tooltip is that label - saying the same
        /// thing twice, one on top of the other, is the noise. The clear keeps its own.
        /// </summary>
        public string TooltipText => _expanded ? "" : _cue;

        public bool LensHot => _lensHot;

        public void Expand(bool focus)
        {
            // Unfolding happens only once, but the focus request below still applies when the
            // field is already expanded.
            if (!_expanded)
            {
                _expanded = true;
                _box.IsVisible = true;
                _boxLens.IsVisible = true;
                _lens.IsVisible = false;
                // The pointer was over the lens that is now hidden, so its hover state is dropped
                // to keep a later fold from showing a stale highlight.
                _lensHot = false;
                Width = _expandedW;
                SyncClear();
                SyncLens();
                ExpandedChanged?.Invoke();
            }
            // A focus request with no focus context available is ignored rather than thrown.
            if (focus) { try { _box.Focus(); } catch { /* no focus context */ } }
        }

        public void Collapse()
        {
            // All three conditions must allow the fold, and a non-empty query always keeps the
            // field open.
            if (!MayCollapse || !_expanded || Query.Length > 0) return;
            // Read before hiding the box, because hiding it takes its focus away.
            var hadFocus = _box.IsFocused;
            _expanded = false;
            _lens.IsVisible = true;
            _box.IsVisible = false;
            _boxLens.IsVisible = false;
            _clear.IsVisible = false;
            Width = IconWidth;
            SyncLens();
            // Focus moves to the lens so the user keeps their place in the Tab order.
            if (hadFocus) { try { _lens.Focus(); } catch { /* no focus context */ } }
            ExpandedChanged?.Invoke();
        }

        /// <summary>
        /// Leave when nothing is left to keep it open: the keyboard has moved off the box, and no
        /// surface is holding it open.
        /// </summary>
        private void CollapseIfIdle()
        {
            if (!BoxHasKeyboard) Collapse();
        }

        /// <summary>Anywhere a user still means the field: inside it, or a surface that holds it.</summary>
        private bool BoxHasKeyboard => _box.IsFocused || _hold;

        /// <summary>Empty it, from the clear button or Escape. Returns true when there was something to empty.</summary>
        public bool ClearQuery()
        {
            // On an empty query this returns false without touching focus.
            if (Query.Length == 0) return false;
            // A pointer press on the clear button may have moved keyboard focus off the box;
            // give it back before emptying it.
            try { _box.Focus(); } catch { /* no focus context */ }
            // Clearing `Text` fires `TextChanged`, which hides the clear button and raises
            // `QueryChanged` with "".
            _box.Text = "";
            return true;
        }

        /// <summary>
        /// Names the part holding the keyboard: the box when expanded, the lens when folded,
        /// otherwise null.
        /// </summary>
        public Control KeyboardTarget =>
            _expanded && (_box.IsFocused || _box.IsKeyboardFocusWithin) ? _box
            : !_expanded && _lens.IsFocused ? _lens
            : null;

        private void OnBoxKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Asked first: whoever owns the callers owns what Escape means where it stands.
            if (EscapeGoesToPage is { } climb && climb()) return;
            e.Handled = true;
            // The first Escape empties a query. A second Escape on the empty box folds the field,
            // when folding is allowed.
            if (Query.Length > 0) { _box.Text = ""; return; }
            if (MayCollapse)
            {
                Collapse();
                try { _lens.Focus(); } catch { /* no focus context */ }
            }
        }

        private void SyncClear()
        {
            var show = ClearVisible;
            _clear.IsVisible = show;
            // Text stops short of the x whenever the x is there; otherwise the query scrolls under it.
            _box.Padding = new Thickness(41, 0, (show ? ClearHitWidth : TextRightPad) - 1, 0);
        }

        private void SyncLens()
        {
            var focused = _lens.IsFocused;
            // The glyph turns primary on hover or focus, but the border follows focus only.
            _lensGlyph.Ink = _lensHot || focused ? Tokens.Primary : Tokens.Muted;
            _lens.BorderBrush = Mx.B(focused ? Tokens.Primary : Tokens.Border);
        }

        /// <summary>The field's own clear: no chrome around it, a hit area, and a muted x (search.css).</summary>
        internal sealed class ClearX : Control
        {
            public event Action Clicked;

            public ClearX()
            {
                Width = ClearHitWidth;
                Cursor = new Cursor(StandardCursorType.Hand);
                AutomationProperties.SetName(this, "Clear the search");
                PointerPressed += (s, e) =>
                {
                    if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
                    e.Handled = true;
                    Clicked?.Invoke();
                };
            }

            /// <summary>
            /// Raises the same `Clicked` as a pointer press, for keyboard or code callers.
            /// </summary>
            public void Activate() => Clicked?.Invoke();

            public override void Render(DrawingContext ctx)
            {
                // The hit area is as wide as the row; the glyph sits in its middle.
                ctx.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
                // The 12px glyph is centred: in 40×40 bounds its rect starts at (14, 14).
                AreaIcons.Draw(ctx, "remove",
                    new Rect((Bounds.Width - ClearInk) / 2, (Bounds.Height - ClearInk) / 2, ClearInk, ClearInk),
                    Tokens.Muted);
            }
        }

        public const double ClearHitWidth = 40;     // the whole row: wide enough to reach without precision
        public const double ClearInk = 12;          // the visible x, as search.css
        public const double TextRightPad = 10;      // the box's right text padding when no x is shown
    }
}
