/*
 * Builds the contributors table as a panel holding a head row and one control per person, each
 * wrapping a ContributorRow that draws its own text. The constructor picks one mode for all rows
 * and passes the same time and zone to each; clickable rows sit in a WsLink that calls open with
 * the name, the others in a transparent border. Measure and arrange stack children top to bottom
 * at full width, ask WsText.Stacks whether the header strip takes space, and give each row the
 * height from ContributorRow.HeightFor. Arrange also sets a name tooltip on rows whose name is
 * truncated.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

// The Contributors table: a header strip over one row per person. Clickable contributors sit in a
// link, the rest in a plain border; narrow widths stack each row's values under its name.
internal sealed class ContributorsTable : Panel {
    private readonly ContributorRow _head;
    /// <summary>
    /// _rows and _contents are filled together, so index k of both refers to the same person;
    /// ArrangeOverride relies on that pairing.
    /// </summary>
    private readonly System.Collections.Generic.List<Control> _rows = new();
    private readonly System.Collections.Generic.List<ContributorRow> _contents = new(); // unwrapped, for tests
    private readonly int _mode;

    internal ContributorRow Header { get { return _head; } }
    internal System.Collections.Generic.IReadOnlyList<Control> Rows { get { return _rows; } }
    internal System.Collections.Generic.IReadOnlyList<ContributorRow> RowContents { get { return _contents; } }
    internal int Mode { get { return _mode; } }
    // True when the last layout stacked the table. The header strip then takes no height.
    internal bool Stacked { get; private set; }

    // The header and every row share the mode WsText.ModeOf picks for the people.
    public ContributorsTable(System.Collections.Generic.List<InsightsPerson> people, System.DateTime nowUtc,
        System.TimeZoneInfo z, System.Action<string> open) {
        _mode = WsText.ModeOf(people);
        // The head is a ContributorRow with no person, which makes it draw the column names
        // instead of values.
        _head = new ContributorRow(null, _mode, nowUtc, z) { ClipToBounds = true, Tag = "contributors-head" };
        Children.Add(_head);
        foreach (InsightsPerson c in people) {
            ContributorRow row = new ContributorRow(c, _mode, nowUtc, z);
            string nm = c.Name;
            // Clickable contributors sit in a link that opens them by name and highlights the row on
            // hover or focus. Every row carries its values as the automation name, and the full
            // name as help text when it differs.
            Control rowControl;
            if (row.Clickable) {
                // The name is captured in nm so each link opens its own person; a null open makes
                // the click do nothing.
                WsLink link = new WsLink(nm, () => { if (open != null) open(nm); }, false, 14) {
                    Child = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                };
                link.PointerEntered += (s, e) => { row.Hot = true; };
                link.PointerExited += (s, e) => { row.Hot = false; };
                link.GotFocus += (s, e) => { row.Hot = true; };
                // Losing focus keeps the highlight while the pointer is still over the link.
                link.LostFocus += (s, e) => { row.Hot = link.IsPointerOver; };
                rowControl = link;
            } else {
                rowControl = new Border { Child = row, Background = Brushes.Transparent, Tag = "contributor:" + nm };
            }
            WsUi.AutomationName(rowControl, nm + ": " + string.Join(", ", WsText.StackedParts(c, _mode, nowUtc, z).ToArray()));
            // Help text is added only when the full name differs from the shown name ignoring
            // case.
            if (!string.IsNullOrEmpty(c.FullName) && !string.Equals(c.FullName, nm, System.StringComparison.OrdinalIgnoreCase)) {
                AutomationProperties.SetHelpText(rowControl, c.FullName);
            }
            _rows.Add(rowControl);
            _contents.Add(row);
            Children.Add(rowControl);
        }
    }

    // Every row measures at the available width so separators span the card.
    protected override Size MeasureOverride(Size available) {
        // An infinite width, as inside a horizontal scroller, falls back to the mode's minimum
        // table width.
        double w = double.IsInfinity(available.Width) ? WsText.TableMinWidth(_mode) : available.Width;
        Stacked = WsText.Stacks(w, _mode);
        double h = 0;
        // Head strip at the same width every row measures at, so the column names always sit over
        // the counter columns -- it only reports height while the table is unstacked.
        if (!Stacked) { _head.Measure(new Size(w, 34)); h += 34; }
        else _head.Measure(new Size(0, 0));
        foreach (Control child in _rows) {
            // Each wrapped row reports HeightFor at this width. Unstacked with three people the
            // table asks for 34 + 3 × 48 = 178.
            child.Measure(new Size(w, double.PositiveInfinity));
            h += child.DesiredSize.Height;
        }
        return new Size(w, h);
    }

    protected override Size ArrangeOverride(Size final) {
        double w = final.Width, y = 0;
        // Stacked is recomputed because the final width can differ from the measured one.
        Stacked = WsText.Stacks(w, _mode);
        if (!Stacked) { _head.Arrange(new Rect(0, 0, w, 34)); y = 34; }
        else _head.Arrange(new Rect(0, 0, 0, 0));
        for (int k = 0; k < _rows.Count; k++) {
            Control child = _rows[k];
            // The height comes from the inner row at the arranged width rather than from the
            // earlier measure.
            double h = _contents[k].HeightFor(w);
            child.Arrange(new Rect(0, y, w, h));
            y += h;
            // Tooltip: the full name, only when ContributorRow.Render truncates it.
            WsUi.Tip(child, _contents[k].NameTruncated(w) ? _contents[k].Person.Name : null);
        }
        return new Size(w, y);
    }
}

// One row: the person's name on the left and one right-aligned column per value. When the table
// stacks, the values become lines under the name.
internal sealed class ContributorRow : Control {
    private readonly InsightsPerson _p;
    private readonly int _mode;
    private readonly System.DateTime _now;
    private readonly System.TimeZoneInfo _z;
    private bool _hot;
    private const double StackPad = 12;
    private const double StackLineH = 20;

    internal InsightsPerson Person { get { return _p; } }
    internal int Mode { get { return _mode; } }
    internal bool Hot { get { return _hot; } set { if (_hot != value) { _hot = value; InvalidateVisual(); } } }
    /// <summary>
    /// The head row, an empty name and the "Others" entry are never clickable.
    /// </summary>
    internal bool Clickable { get { return _p != null && _p.Name != "Others" && _p.Name.Length > 0; } }
    internal bool Stacked { get { return _p != null && WsText.Stacks(Bounds.Width, _mode); } }

    public ContributorRow(InsightsPerson p, int mode, System.DateTime nowUtc, System.TimeZoneInfo z) {
        // The mode is clamped to 0 to 2 whatever the caller passes.
        _p = p; _mode = System.Math.Max(0, System.Math.Min(2, mode)); _now = nowUtc; _z = z;
        // Tag names the person so the row can be found.
        if (p != null) Tag = "contributor-row:" + p.Name;
    }

    // The head strip (no person) is a fixed 34px bar; a stacked person row is 36 + 20-per-line + pad.
    internal double HeightFor(double w) {
        if (_p == null) return 34;
        // An unstacked person row is always 48 tall. Stacked with three value lines: 36 + 3 × 20 +
        // 12 = 108, matching Render's 12px top pad, 24px name step and 20px lines, with StackPad
        // again at the bottom.
        if (!WsText.Stacks(w, _mode)) return 48;
        return 36 + StackedLines(w).Count * StackLineH + StackPad;
    }

    // The row's values as lines wrapped to the row width.
    internal System.Collections.Generic.List<string> StackedLines(double w) {
        // Lines wrap at the row width less 4 but never under 60, using the same 14px normal weight
        // Render draws them with.
        return InsightsMeasure.JoinLines(WsText.StackedParts(_p, _mode, _now, _z), 14, FontWeight.Normal,
            System.Math.Max(60, w - 4));
    }

    internal System.Collections.Generic.List<string> Cells() {
        // The head row has no values.
        if (_p == null) return new System.Collections.Generic.List<string>();
        return WsText.Cells(_p, _mode, _now, _z);
    }

    protected override Size MeasureOverride(Size available) {
        // Same infinite-width fallback as the table, so a row measured alone still gets a finite
        // size.
        double w = double.IsInfinity(available.Width) ? WsText.TableMinWidth(_mode) : available.Width;
        return new Size(w, HeightFor(w));
    }

    // Count columns are packed from the right edge (rightmost first); the Name column gets whatever
    // is left of the first one. Under 600px only the first and last columns stay.
    internal System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Rect>> Layout3(
        double width, double height) {
        System.Collections.Generic.List<string> headers = WsText.Columns(_mode);
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Rect>> c =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Rect>>();
        // Example with three columns at width 700: column 2 takes 584 to 700, column 1 takes 456
        // to 584, column 0 takes 328 to 456, leaving the name 318. At 500 column 1 is dropped, so
        // column 2 takes 384 to 500 and column 0 takes 256 to 384. Inserting at the front keeps
        // the list left to right.
        double left = width;
        bool dropPeriod = headers.Count > 1 && width < 600;
        for (int k = headers.Count - 1; k >= 0; k--) {
            if (dropPeriod && k > 0 && k < headers.Count - 1) continue;      // keep the first and last columns
            double w = k == headers.Count - 1 && headers.Count > 1 ? 116 : 128;  // the last column is narrower
            c.Insert(0, new System.Collections.Generic.KeyValuePair<int, Rect>(k, new Rect(left - w, 0, w, height)));
            left -= w;
        }
        return c;
    }
    internal bool NameTruncated(double width) {
        if (_p == null) return false;
        // The name is measured in the same font and weight Render uses, against the same space:
        // the full width when stacked, else the space left of the leftmost column less 10, so the
        // tooltip appears exactly when Render's ellipsis does.
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Rect>> cols = Layout3(width, 48);
        double avail = WsText.Stacks(width, _mode) ? width : (cols.Count > 0 ? cols[0].Value.X - 10 : width);
        return InsightsMeasure.Width(_p.Name, 14, Tokens.MediumWeight) > avail;
    }

    public override void Render(DrawingContext ctx) {
        double width = Bounds.Width, height = Bounds.Height;
        if (width <= 0 || height <= 0) return;
        // The transparent fill makes the whole row, not only its text, respond to the pointer.
        ctx.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));
        System.Collections.Generic.List<string> headers = WsText.Columns(_mode);
        System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, Rect>> cols = Layout3(width, height);
        // With no columns the name may take the whole width.
        double nameW = cols.Count > 0 ? cols[0].Value.X - 10 : width;

        IBrush line = WsUi.B(Tokens.Border);
        if (_p == null) {
            // Head strip: the column names only.
            Draw(ctx, "Contributor", 13, FontWeight.Normal, Tokens.Muted, new Rect(0, 0, nameW, height));
            foreach (System.Collections.Generic.KeyValuePair<int, Rect> kv in cols)
                Draw(ctx, headers[kv.Key], 13, FontWeight.Normal, Tokens.Muted, kv.Value, true);
            ctx.DrawRectangle(line, null, new Rect(0, height - 1, width, 1));
            return;
        }
        // The highlight colour applies only to clickable rows, so hovering a plain row changes
        // nothing.
        Color nameColor = _hot && Clickable ? Tokens.Primary : Tokens.Heading;
        if (WsText.Stacks(width, _mode)) {
            double y = StackPad;
            // A 22px line for the 14px name so its descenders are not cut.
            Draw(ctx, _p.Name, 14, Tokens.MediumWeight, nameColor, new Rect(0, y, width, 22));
            y += 24;
            foreach (string line2 in StackedLines(width)) {
                Draw(ctx, line2, 14, FontWeight.Normal, Tokens.Text, new Rect(0, y, width, StackLineH));
                y += StackLineH;
            }
            ctx.DrawRectangle(line, null, new Rect(0, height - 1, width, 1));
            return;
        }
        // The name keeps at least 10px even if the columns leave less.
        Draw(ctx, _p.Name, 14, Tokens.MediumWeight, nameColor, new Rect(0, 0, System.Math.Max(10, nameW), height));
        // Cells() and the headers share the same mode.
        System.Collections.Generic.List<string> cells = Cells();
        foreach (System.Collections.Generic.KeyValuePair<int, Rect> kv in cols)
            if (kv.Key < cells.Count) Draw(ctx, cells[kv.Key], 14, FontWeight.Normal, Tokens.Text, kv.Value, true);

        // One full-width row separator.
        ctx.DrawRectangle(line, null, new Rect(0, height - 1, width, 1));
    }

    // One line of text, vertically centred in r and trimmed with an ellipsis when it does not fit.
    private static void Draw(DrawingContext ctx, string text, double size, FontWeight weight, Color color, Rect r,
        bool right = false) {
        // Empty text or a zero-width rect draws nothing.
        if (string.IsNullOrEmpty(text) || r.Width <= 0) return;
        FormattedText f = InsightsMeasure.Text(text, size, weight, WsUi.B(color));
        f.MaxTextWidth = r.Width;
        f.MaxLineCount = 1;
        f.Trimming = TextTrimming.CharacterEllipsis;
        if (right) f.TextAlignment = TextAlignment.Right;
        // The text is centred by half the leftover height: 19px of text in a 48px row starts
        // 14.5px down.
        ctx.DrawText(f, new Point(r.X, r.Y + (r.Height - f.Height) / 2));
    }
}
