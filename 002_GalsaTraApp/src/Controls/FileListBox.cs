/*
 * Defines the bordered frame a file list sits in and the single row control drawn inside it. A
 * FileListRow paints itself in Render from its plain properties through FileListLook, placing
 * toggle, icon and text from Level. It reports a left click as either Toggle or Click, depending
 * on whether the click landed on the toggle's hit band. The only state the row keeps for itself is
 * whether the pointer is over the toggle, and that drives the toggle's hover ink.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Controls
{
    /// <summary>A sunken, bordered shell for a file list. Everything inside it is shared: <see cref="FileListLook"/> the look, <see cref="LazyRows"/> the loading.</summary>
    public sealed class FileListBox : Border
    {
        public FileListBox()
        {
            Background = new SolidColorBrush(Tokens.Bg);
            BorderBrush = new SolidColorBrush(Tokens.Border);
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(5);
            Padding = new Thickness(4);
        }
    }

    /// <summary>One row of a <see cref="FileListBox"/>: an optional +/- toggle, an icon - folder or page - and the name, muted when it is only a status line. Toggling and selecting are two different hits: the toggle glyph
    /// raises <see cref="Toggle"/>, anywhere else <see cref="Click"/>.</summary>
    public sealed class FileListRow : Control
    {
        /// <summary>A folder, vs a file - picks the icon. Whether the row can expand is <see cref="CanExpand"/>.</summary>
        public bool IsFolder { get; set; }
        /// <summary>
        /// These are plain auto-properties: setting one calls no InvalidateVisual, so a change
        /// shows only after the row is repainted some other way.
        /// </summary>
        public bool CanExpand { get; set; }
        public bool Expanded { get; set; }
        public bool Selected { get; set; }
        public string Text { get; set; } = "";
        /// <summary>A status line ("Loading...", "Empty") rather than a real row: no icon, muted ink.</summary>
        public bool Placeholder { get; set; }
        /// <summary>Depth - indents the row 21px per level; 0 = a root's own row.</summary>
        public int Level { get; set; }

        /// <summary>An anywhere-but-the-toggle click - selection.</summary>
        public event System.Action<FileListRow> Click;
        /// <summary>The toggle glyph's own click, on a hit slightly wider than the glyph itself.</summary>
        public event System.Action<FileListRow> Toggle;

        public FileListRow()
        {
            Height = 28;
        }

        /// <summary>The toggle glyph's own left edge in the row and the icon's left edge that follows it.</summary>
        private double ToggleX { get { return 4 + Level * 21; } }
        /// <summary>
        /// Folders and expandable rows both reserve 20px for the toggle, even when CanExpand is
        /// false, so a childless folder's icon lines up with its expandable siblings; Level 2 gives
        /// ToggleX 4 + 42 = 46 and IconX 66.
        /// </summary>
        private double IconX { get { return ToggleX + (CanExpand || IsFolder ? 20 : 0); } }

        /// <summary>
        /// True while the pointer is over the toggle's hit band; only the pointer handlers change
        /// it.
        /// </summary>
        private bool _toggleHover;

        public override void Render(DrawingContext ctx)
        {
            Rect b = new Rect(Bounds.Size);
            ctx.FillRectangle(FileListLook.RowBack(Selected), b);
            if (CanExpand)
                FileListLook.PaintToggle(ctx, ToggleX, b, Expanded, _toggleHover);
            // A 16px icon square centred on the row's middle, so at the fixed 28px height it spans
            // y 6 to 22.
            Rect sq = new Rect(IconX, b.Y + b.Height / 2 - 8, 16, 16);
            if (!Placeholder)
            {
                if (IsFolder)
                    FileListLook.PaintFolder(ctx, sq, Selected);
                else
                    FileListLook.PaintFile(ctx, sq, Selected);
            }
            // A placeholder has no icon, so its text starts where the icon would be; otherwise
            // text begins 6px after the icon, at 88 for the Level 2 row.
            double textX = Placeholder ? IconX : sq.Right + 6;
            // The name is one line, cut with an ellipsis 4px short of the row's right edge; the
            // width never drops below 1, even when the row is narrower than the indent.
            var ft = new FormattedText(Text ?? "", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI, Helvetica Neue, $Default")), 14, new SolidColorBrush(Placeholder ? Tokens.Muted : FileListLook.Ink(Selected)))
            { MaxTextWidth = System.Math.Max(1, b.Width - textX - 4), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
            // The text is centred vertically using the height of the laid-out text.
            ctx.DrawText(ft, new Point(textX, (b.Height - ft.Height) / 2));
        }

        /// <summary>
        /// The hit band is 16px wide from the glyph's left edge, 2px more than the 14px glyph, and
        /// exists only when CanExpand is set.
        /// </summary>
        private bool InToggle(Point p) { return CanExpand && p.X >= ToggleX && p.X < ToggleX + 14 + 2; }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            bool hit = InToggle(e.GetPosition(this));
            // The row repaints only when the hover state flips, not on every move.
            if (hit != _toggleHover) { _toggleHover = hit; InvalidateVisual(); }
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Leaving the row clears hover, because no further move events reach it to do so.
            if (_toggleHover) { _toggleHover = false; InvalidateVisual(); }
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // InitialPressMouseButton is the button that began the press, so only a left press and
            // release acts.
            if (e.InitialPressMouseButton != MouseButton.Left)
                return;
            // Each release raises exactly one of the two events, so a click on the toggle band
            // never also selects the row.
            if (InToggle(e.GetPosition(this)))
                Toggle?.Invoke(this);
            else
                Click?.Invoke(this);
        }
    }
}
