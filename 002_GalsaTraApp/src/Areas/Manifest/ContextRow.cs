/*
 * Builds one row for a list of context entries: a grid with an optional pick-box, then a focusable
 * card holding the name and meta line. Pointer, key and focus handlers on the card update the
 * hover flag and call the pick and move callbacks passed in by the owning list. Style recomputes
 * fill, border and tag from the selected and hover flags and the card's focus, so each of those
 * changes ends with a Style call. Unread state only changes the title weight.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Manifest
{
    /// <summary>One context entry row. It has an optional 28 px reserved pick-box column and a
    /// single-line display name: bold when unread, Muted when hidden, otherwise medium weight.
    /// Below the name is a 13/Muted meta line from ContextModel.RowMeta. Cloud-backed rows put
    /// their type pill in front of the meta line. A selected row gets the pale primary fill and
    /// the alert border. A hovered row gets the muted fill. A focused row gets the default
    /// border. Rows are flat (radius 0). A left click, Enter or Space picks the row, and Up/Down
    /// move the selection.</summary>
    internal sealed class ContextRow : Grid
    {
        public readonly ContextEntry Entry;
        public readonly Border Card;
        public Control? Pill { get; private set; }
        public readonly TextBlock TitleBlock;
        public readonly TextBlock MetaBlock;
        public readonly PickBox? Box;
        /// <summary>
        /// _hot is true while the pointer is over the card, and Style reads it together with
        /// _selected.
        /// </summary>
        private bool _selected, _unread, _hot;

        public ContextRow(ContextEntry e, bool selected, bool unread, PickBox? box, bool reserveBox,
            System.Action<ContextRow>? pick, System.Action<ContextRow, int>? move, System.DateTime nowUtc)
        {
            Entry = e;
            Box = box;
            _selected = selected;
            _unread = unread;
            // If reserveBox is true but box is null, the first column stays empty and the card
            // still goes into column 1.
            ColumnDefinitions = new ColumnDefinitions(reserveBox ? "28,*" : "*");
            // The grid's Tag is keyed by the entry Key, while Style rewrites only the card's Tag.
            Tag = "context-row:" + e.Key;
            // The pick-box occupies its own 28 px column when one is reserved.
            if (box is not null)
            {
                // The box gets no column set, so it lands in column 0 next to the card's column.
                box.VerticalAlignment = VerticalAlignment.Top;
                box.Margin = new Avalonia.Thickness(0, 12, 0, 0);
                Children.Add(box);
            }
            var body = new StackPanel { Spacing = 3 };
            // Hidden entries keep the Muted colour for good: SetUnread later changes only the
            // weight.
            TitleBlock = Mx.Text(e.Title, 14, e.Hidden ? Tokens.Muted : Tokens.Heading,
                unread ? Avalonia.Media.FontWeight.Bold : Tokens.MediumWeight, 2, trim: true);
            body.Children.Add(TitleBlock);
            var meta = ContextModel.RowMeta(e, nowUtc);
            // Cloud-backed rows: the type pill leads a wrapping meta line.
            MetaBlock = Mx.Text(meta, 13, Tokens.Muted, Avalonia.Media.FontWeight.Normal, 1, trim: true);
            if (e.IsCloud)
            {
                var flow = new WrapPanel { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 4 };
                var pill = MetaLabel.Create(ContextModel.TypeLabel(e.Type));
                // The pill carries its own Tag so it is directly addressable.
                pill.Tag = "context-cloud-pill";
                Pill = pill;
                flow.Children.Add(pill);
                MetaBlock.VerticalAlignment = VerticalAlignment.Center;
                flow.Children.Add(MetaBlock);
                body.Children.Add(flow);
            }
            else body.Children.Add(MetaBlock);
            Card = new Border
            {
                Child = body, Padding = new Avalonia.Thickness(10, 8),
                BorderThickness = new Avalonia.Thickness(1), CornerRadius = new Avalonia.CornerRadius(0),
                Cursor = new Cursor(StandardCursorType.Hand), Focusable = true,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            Card.PointerEntered += (_, _) => { _hot = true; Style(); };
            Card.PointerExited += (_, _) => { _hot = false; Style(); };
            Card.PointerReleased += (_, a) =>
            {
                // Only a release of a press that began with the left button picks, and other
                // buttons are left unhandled.
                if (a.InitialPressMouseButton == Avalonia.Input.MouseButton.Left)
                {
                    a.Handled = true;
                    pick?.Invoke(this);
                }
            };
            Card.KeyDown += (_, a) =>
            {
                if (a.Key is Key.Return or Key.Space) { a.Handled = true; pick?.Invoke(this); }
                else if (a.Key is Key.Down or Key.Up) { a.Handled = true; move?.Invoke(this, a.Key == Key.Down ? 1 : -1); }
            };
            // Focus changes only the border, but Style recomputes everything so the states stay
            // consistent.
            Card.GotFocus += (_, _) => Style();
            Card.LostFocus += (_, _) => Style();
            // For a non-cloud entry titled "Notes", the screen-reader name is "Notes, " followed
            // by the meta text.
            AutomationProperties.SetName(Card, e.Title + ", " + (e.IsCloud
                ? ContextModel.TypeLabel(e.Type) + ", " : "") + meta);
            if (reserveBox) SetColumn(Card, 1);
            Children.Add(Card);
            // This first call applies the selected state passed to the constructor before any
            // event fires.
            Style();
        }

        public bool Selected
        {
            get => _selected;
            // An unchanged value returns early, so repeated assignments do not restyle.
            set { if (_selected == value) return; _selected = value; Style(); }
        }

        public bool Unread => _unread;

        public void SetUnread(bool u)
        {
            if (_unread == u) return;
            _unread = u;
            // Style is not called because unread affects only the title weight and has no effect
            // on the card colours.
            TitleBlock.FontWeight = u ? Avalonia.Media.FontWeight.Bold : Tokens.MediumWeight;
        }

        private void Style()
        {
            // Selection wins over hover: a selected, hovered row gets PalePrimary, and a hovered
            // but unselected row gets MutedBg.
            Card.Background = Mx.B(_selected ? Tokens.PalePrimary : _hot ? Tokens.MutedBg : Colors.Transparent);
            Card.BorderBrush = Mx.B(_selected ? Tokens.AlertPrimaryBg
                : Card.IsFocused ? Tokens.Border : Colors.Transparent);
            // The card's Tag marks whether the row is selected.
            Card.Tag = _selected ? "context-entry:selected" : "context-entry";
        }
    }
}
