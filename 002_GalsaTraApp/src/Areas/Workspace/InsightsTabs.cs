/*
 * Builds the insights screen's tab row, header row, metric lines and fact notes as custom Avalonia
 * controls. InsightsTabs keeps a selected index and per-cell hover flags, repaints every cell in
 * one Apply pass whenever pointer, focus or key input changes them, and raises Changed only
 * through Choose. InsightsTopRow, MetricLine and FactsPanel measure their children at unbounded
 * size and compute child rectangles in measure. MetricLine and FactsPanel cache those rectangles
 * per width in Lay, so arrange relies on measure having run first. StatNote turns one fact into a
 * label plus lines, and a caller-supplied callback decides which lines become links.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>View tabs: labels in fixed-width cells, the selected one underlined; chosen by pointer or keys.</summary>
internal sealed class InsightsTabs : StackPanel
{
	private readonly string[] _labels;
	/// <summary>
	/// One hover flag per label, set by pointer enter and exit and read by Apply to pick each
	/// label's colour.
	/// </summary>
	private readonly bool[] _hot;
	private readonly List<TextBlock> _texts = new();
	private readonly List<Border> _marks = new();
	private readonly List<Border> _frames = new();
	private int _sel;
	/// <summary>
	/// True only when focus came by Tab or directional navigation or an arrow-type key moved the
	/// selection; pointer presses clear it, so the focus frame shows only for keyboard use.
	/// </summary>
	private bool _keyFocus;
	internal event System.Action<int>? Changed;
	internal int Selected => _sel;
	internal IReadOnlyList<string> Labels => _labels;
	internal IReadOnlyList<Border> Items { get; }
	internal Border? FrameOf(int i) => i >= 0 && i < _frames.Count ? _frames[i] : null;
	internal bool FocusCue => IsFocused && _keyFocus;

	public InsightsTabs(string[] labels, int selected)
	{
		Orientation = Avalonia.Layout.Orientation.Horizontal;
		Spacing = 24;
		Height = 34;
		Tag = "insights-views";
		Focusable = true;
		FocusAdorner = null;
		Background = Brushes.Transparent;
		ClipToBounds = true;
		// A null label array becomes empty, giving a row with no cells that ignores every key.
		_labels = labels ?? new string[0];
		// Stored unchecked, so a value outside the labels, such as -1, means no tab is selected;
		// Enter or Space then picks the first tab.
		_sel = selected;
		_hot = new bool[_labels.Length];
		WsUi.AutomationName(this, "Insights view");
		var cells = new List<Border>();
		for (var k = 0; k < _labels.Length; k++)
		{
			// Copies the loop index so each handler captures its own cell's index rather than the
			// shared loop variable.
			var idx = k;
			// Measured at Tokens.MediumWeight, the weight Apply gives the selected label, so the
			// fixed cell width holds the text in its selected style.
			var width = System.Math.Ceiling(InsightsMeasure.Width(_labels[k], 14, Tokens.MediumWeight));
			var text = new TextBlock { Text = _labels[k], FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0) };
			// The under line sits at the foot of the whole link cell; the row baseline falls in the gap above it.
			var mark = new Border
			{
				Height = 2,
				VerticalAlignment = VerticalAlignment.Bottom,
				Background = WsUi.B(Tokens.Primary),
				IsHitTestVisible = false,
			};
			var label = new Border { Height = 30, VerticalAlignment = VerticalAlignment.Top, Child = text };
			// Negative margins let the focus frame overhang the cell: the first extends 5 to the
			// right, the others 3 left and 2 right; Apply shows it only on the selected cell while
			// the keyboard cue is on.
			var frame = new Border
			{
				Height = 30,
				VerticalAlignment = VerticalAlignment.Top,
				BorderBrush = WsUi.B(Tokens.Primary),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(4),
				IsHitTestVisible = false,
				IsVisible = false,
				Margin = k == 0 ? new Thickness(0, 0, -5, 0) : new Thickness(-3, 0, -2, 0)
			};
			// Cell width is the measured label plus 6, covering the 2-pixel text margin with a
			// little slack.
			var cell = new Border
			{
				Child = new Panel { Children = { label, mark, frame } },
				Width = width + 6,
				Height = 34,
				Background = Brushes.Transparent,
				Cursor = new Cursor(StandardCursorType.Hand),
				Tag = "view:" + _labels[k]
			};
			WsUi.AutomationName(cell, _labels[k]);
			cell.PointerEntered += (s, e) => { _hot[idx] = true; Apply(); };
			cell.PointerExited += (s, e) => { _hot[idx] = false; Apply(); };
			cell.PointerPressed += (s, e) =>
			{
				// Only left presses select; marking the event handled keeps the row-level handler
				// below from also calling Press(-1).
				if (!e.GetCurrentPoint(cell).Properties.IsLeftButtonPressed) return;
				e.Handled = true; Press(idx);
			};
			_texts.Add(text); _marks.Add(mark); _frames.Add(frame);
			cells.Add(cell);
			Children.Add(cell);
		}
		Items = cells;
		// A press in the spacing between cells takes focus and clears the cue without changing the
		// selection.
		PointerPressed += (s, e) =>
		{
			if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) Press(-1);
		};
		GotFocus += (s, e) =>
		{
			// Pointer or programmatic focus leaves the cue off.
			_keyFocus = e.NavigationMethod == NavigationMethod.Tab || e.NavigationMethod == NavigationMethod.Directional;
			Apply();
		};
		LostFocus += (s, e) => { _keyFocus = false; Apply(); };
		KeyDown += OnKey;
		Apply();
	}

	private void Press(int k)
	{
		// Any exception from Focus is swallowed; the cue is cleared afterwards whatever navigation
		// method the focus event reported.
		if (!IsFocused) { try { Focus(NavigationMethod.Pointer); } catch { } }
		_keyFocus = false;
		if (k >= 0) Choose(k);
		Apply();
	}

	private void OnKey(object? sender, KeyEventArgs e)
	{
		if (e.Handled || _labels.Length == 0) return;
		// Chords with Alt, Control or Meta pass through untouched.
		if ((e.KeyModifiers & (KeyModifiers.Alt | KeyModifiers.Control | KeyModifiers.Meta)) != 0) return;
		var cur = _sel;
		var n = _labels.Length;
		var next = -1;
		switch (e.Key)
		{
			// Left and Right clamp at the ends instead of wrapping, and with no selection both go
			// to the first tab. With three tabs and tab 2 selected, Right yields 2 again; Choose
			// then does nothing, but the cue still turns on below.
			case Key.Left: next = cur <= 0 ? 0 : cur - 1; break;
			case Key.Right: next = cur < 0 ? 0 : System.Math.Min(n - 1, cur + 1); break;
			case Key.Home: next = 0; break;
			case Key.End: next = n - 1; break;
			// No current tab: Enter/Space opens the first one.
			case Key.Enter:
			case Key.Space:
				// Handled is set even when a tab is already selected and nothing changes.
				e.Handled = true;
				if (_sel < 0 && n > 0) Choose(0);
				return;
		}
		// Keys not listed leave next at -1 and stay unhandled.
		if (next < 0) return;
		e.Handled = true;
		_keyFocus = true;
		Choose(next);
		// Needed because Choose skips its own Apply when the index is unchanged, while the cue may
		// just have turned on.
		Apply();
	}

	private void Apply()
	{
		var cue = FocusCue;
		for (var k = 0; k < _texts.Count; k++)
		{
			var sel = k == _sel;
			_texts[k].FontWeight = sel ? Tokens.MediumWeight : FontWeight.Normal;
			_texts[k].Foreground = WsUi.B(WsUi.TabColor(sel, _hot[k]));
			_marks[k].IsVisible = sel;
			_frames[k].IsVisible = sel && cue;
		}
		// Help text carries the selected label, or an empty string when no valid tab is selected;
		// failures are swallowed.
		try { AutomationProperties.SetHelpText(this, _sel >= 0 && _sel < _labels.Length ? _labels[_sel] : ""); } catch { }
	}

	/// <summary>
	/// Ignores the current index and out-of-range values, so Changed fires at most once per real
	/// change and only after the visuals are updated.
	/// </summary>
	internal void Choose(int k)
	{
		if (k == _sel || k < 0 || k >= _labels.Length) return;
		_sel = k;
		Apply();
		Changed?.Invoke(k);
	}

	/// <summary>
	/// Same guards as Choose but raises no Changed, so callers can set the selection without a
	/// notification.
	/// </summary>
	internal void Select(int k)
	{
		if (k == _sel || k < 0 || k >= _labels.Length) return;
		_sel = k;
		Apply();
	}
}

/// <summary>
/// Lays the tabs and the period line on one row, the period right-aligned, when both fit;
/// otherwise the period is placed below the tabs.
/// </summary>
internal sealed class InsightsTopRow : Panel
{
	/// <summary>
	/// Set in measure and read in arrange.
	/// </summary>
	internal bool PeriodBelow { get; private set; }
	/// <summary>
	/// The first child is taken as the tabs and the second as the period line; further children are
	/// never measured or arranged.
	/// </summary>
	private Control? Tabs => Children.Count > 0 ? Children[0] : null;
	private Control? PeriodLine => Children.Count > 1 ? Children[1] : null;

	protected override Size MeasureOverride(Size available)
	{
		// An unbounded width becomes 100000 so the fit test still has a number; the returned width
		// then falls back to the tabs' width.
		var width = double.IsInfinity(available.Width) ? 100000 : available.Width;
		var tabs = Tabs; var line = PeriodLine;
		tabs?.Measure(Size.Infinity);
		var tabH = tabs?.DesiredSize.Height ?? 0;
		var tabW = tabs?.DesiredSize.Width ?? 0;
		var height = tabH;
		if (line != null)
		{
			line.Measure(Size.Infinity);
			// Minimum gap between the tabs and the period line.
			const double extraWidth = 30;
			// Clamped to the available width, the same clamp arrange applies.
			var periodW = System.Math.Min(width, line.DesiredSize.Width);
			var lineH = line.DesiredSize.Height;
			// With 600 available, tabs 420 and period 200: 420 + 30 + 200 = 650 > 600, so the
			// period drops below and height is tabH + 10 + lineH; at 700 it stays on the row and
			// height is the taller of the two.
			PeriodBelow = tabW + extraWidth + periodW > width;
			height = PeriodBelow ? tabH + 10 + lineH : System.Math.Max(tabH, lineH);
		}
		else PeriodBelow = false;
		return new Size(double.IsInfinity(available.Width) ? tabW : width, height);
	}

	protected override Size ArrangeOverride(Size final)
	{
		var tabs = Tabs; var line = PeriodLine;
		var tabH = 0.0;
		if (tabs != null)
		{
			// Tabs keep their desired size at the top left and are never stretched.
			tabs.Arrange(new Rect(0, 0, tabs.DesiredSize.Width, tabs.DesiredSize.Height));
			tabH = tabs.DesiredSize.Height;
		}
		if (line != null)
		{
			var w = System.Math.Min(final.Width, line.DesiredSize.Width);
			var lineH = line.DesiredSize.Height;
			// Below, the period is left-aligned 10 under the tabs; beside, it is right-aligned and
			// vertically centred on the tab row, never above the top.
			if (PeriodBelow) line.Arrange(new Rect(0, tabH + 10, w, lineH));
			else line.Arrange(new Rect(final.Width - w, System.Math.Max(0, (tabH - lineH) / 2), w, lineH));
		}
		return final;
	}
}

/// <summary>Metric value/label pairs that wrap onto lines, separated by dots.</summary>
internal sealed class MetricLine : Panel
{
	private readonly List<WsText.Metric> _m;
	private readonly bool _compact;
	/// <summary>When set and the column is compact, lays the metrics out in a grid.</summary>
	internal bool GridWhenCompact;
	/// <summary>
	/// _v and _l are index-aligned with _m: entry k of each belongs to metric k.
	/// </summary>
	private readonly List<TextBlock> _v = new();
	private readonly List<TextBlock> _l = new();
	private readonly MetricMarks _marks;
	/// <summary>
	/// Rebuilt by Lay, index-aligned with _m; _dots holds the points where separator dots are
	/// drawn.
	/// </summary>
	private readonly List<Avalonia.Rect> _vr = new();
	private readonly List<Avalonia.Rect> _lr = new();
	private readonly List<Avalonia.Rect> _hit = new();
	private readonly List<Avalonia.Point> _dots = new();
	private double _height = 20;
	/// <summary>
	/// Width of the last Lay; -1 forces a recompute. Measure resets it so changed child sizes are
	/// re-laid even at the same width, while arrange reuses the result when the width matches.
	/// </summary>
	private double _laid = -1;
	internal int Lines { get; private set; } = 1;
	internal int GridColumns { get; private set; }
	internal bool Compact => _compact;
	internal IReadOnlyList<WsText.Metric> Items => _m;
	internal TextBlock? ValueBlock(int i) => i >= 0 && i < _v.Count ? _v[i] : null;

	internal TextBlock? LabelBlock(int i) => i >= 0 && i < _l.Count ? _l[i] : null;

	internal Avalonia.Rect MetricBounds(int i) => i >= 0 && i < _hit.Count ? _hit[i] : default;
	internal int DotCount => _dots.Count;
	private double FV => _compact ? 18 : 22;
	private double FL => _compact ? 14 : 16;

	public MetricLine(List<WsText.Metric> metrics, bool compact)
	{
		_m = metrics ?? new List<WsText.Metric>();
		_compact = compact;
		var names = new List<string>();
		foreach (var m in _m)
		{
			var sec = m.Secondary;
			var val = new TextBlock
			{
				Text = m.Value,
				FontSize = sec ? FL : FV,
				// A secondary value is drawn in the label style.
				FontWeight = sec ? FontWeight.Normal : FontWeight.Bold,
				Foreground = WsUi.B(sec ? Tokens.Muted : Tokens.Heading),
				Tag = "metric-value:" + m.Key
			};
			var lab = new TextBlock { Text = m.Label, FontSize = FL, Foreground = WsUi.B(Tokens.Muted), Tag = "metric-label:" + m.Key };
			// The tip goes on both value and label so hovering either shows it; RenderMarks also
			// underlines these labels.
			if (m.Tip.Length > 0) { WsUi.Tip(val, m.Tip); WsUi.Tip(lab, m.Tip); }
			_v.Add(val); _l.Add(lab);
			Children.Add(val); Children.Add(lab);
			names.Add(m.Value + " " + m.Label);
		}
		WsUi.AutomationName(this, string.Join(" · ", names));
		_marks = new MetricMarks(this);
		// Index 0 makes the marks layer draw beneath the text; it is kept out of _v and _l and
		// arranged over the whole panel.
		Children.Insert(0, _marks);
	}

	protected override Size MeasureOverride(Size available)
	{
		foreach (var c in Children) c.Measure(Size.Infinity);
		var width = double.IsInfinity(available.Width) ? 100000 : available.Width;
		_laid = -1;
		Lay(width);
		// Unbounded width reports the right edge of the furthest hit strip instead of the 100000
		// used for layout.
		if (double.IsInfinity(available.Width))
		{
			double w = 0;
			foreach (var r in _hit) w = System.Math.Max(w, r.Right);
			return new Size(w, _height);
		}
		return new Size(width, _height);
	}

	protected override Size ArrangeOverride(Size final)
	{
		Lay(final.Width);
		for (var k = 0; k < _v.Count; k++)
		{
			_v[k].Arrange(_vr[k]);
			_l[k].Arrange(_lr[k]);
		}
		_marks.Arrange(new Avalonia.Rect(0, 0, final.Width, _height));
		_marks.InvalidateVisual();
		return new Size(final.Width, _height);
	}

	private void Lay(double width)
	{
		if (width == _laid) return;
		_laid = width;
		_vr.Clear(); _lr.Clear(); _hit.Clear(); _dots.Clear();
		// Rows are spaced by the height of a bold value digit plus 10.
		var fv = InsightsMeasure.Height("0", FV, FontWeight.Bold);
		var rowH = fv + 10;
		// dy shifts labels, and secondary values, down so their baseline lines up with the bold
		// value's baseline.
		var dy = InsightsMeasure.Baseline(FV, FontWeight.Bold) - InsightsMeasure.Baseline(FL, FontWeight.Normal);
		var gap = 14 + InsightsMeasure.Width("·", FL, FontWeight.Normal) + 14;
		var sp = 5.0;
		GridColumns = 0;
		// Grid layout applies only with GridWhenCompact set, a width InsightsView.IsCompactColumn
		// accepts, and at least two metrics.
		if (GridWhenCompact && InsightsView.IsCompactColumn(width) && _m.Count > 1)
		{
			// Two columns of (width - 20) / 2 when every item fits, else one item per line.
			var inner = width - 20;
			// At width 300: inner 280, singleW 140, columns at x 0 and 160; two columns only if
			// every value + 5 + label is at most 140.
			var singleW = inner / 2;
			var fits = true;
			for (var k = 0; k < _m.Count; k++)
				if (VW(k) + sp + LW(k) > singleW) { fits = false; break; }
			GridColumns = fits ? 2 : 1;
			int last = 0;
			for (var k = 0; k < _m.Count; k++)
			{
				var col = GridColumns == 2 ? k % 2 : 0;
				var row = GridColumns == 2 ? k / 2 : k;
				var x = col * (singleW + 20);
				var top = row * rowH;
				Place(k, x, top, dy, sp, fv, width);
				last = row;
			}
			Lines = last + 1;
			// The last row's trailing 6 is trimmed, with a floor of 20; with rowH 34, two lines
			// give 62.
			_height = System.Math.Max(20, Lines * rowH - 6);
			return;
		}
		double x2 = 0; int line = 0;
		for (var k = 0; k < _m.Count; k++)
		{
			var itemW = VW(k) + sp + LW(k);
			if (k > 0)
			{
				// An item that would overrun starts a new line at x 0 with no dot; the first item
				// on a line never wraps, even if wider than the panel.
				if (x2 + gap + itemW > width)
				{
					line++;
					x2 = 0;
				}
				else
				{
					// The dot sits 14 past the previous item's end, at the row's label baseline
					// offset.
					_dots.Add(new Avalonia.Point(x2 + 14, line * rowH + dy));
					x2 += gap;
				}
			}
			Place(k, x2, line * rowH, dy, sp, fv, width);
			x2 += itemW;
		}
		Lines = line + 1;
		_height = System.Math.Max(20, Lines * rowH - 6);
	}

	private double VW(int i) => _v[i].DesiredSize.Width;

	private double LW(int i) => _l[i].DesiredSize.Width;

	private void Place(int i, double x, double top, double dy, double sp, double vh, double width)
	{
		// Secondary values use the label size, so they get the same dy offset as labels.
		_vr.Add(new Avalonia.Rect(x, top + (_m[i].Secondary ? dy : 0), _v[i].DesiredSize.Width, _v[i].DesiredSize.Height));
		_lr.Add(new Avalonia.Rect(x + _v[i].DesiredSize.Width + sp, top + dy, _l[i].DesiredSize.Width, _l[i].DesiredSize.Height));
		// The hit strip ends where the content ends, clipped to the remaining width.
		_hit.Add(new Avalonia.Rect(x, top, System.Math.Min(_v[i].DesiredSize.Width + sp + _l[i].DesiredSize.Width,
			System.Math.Max(1, width - x)), vh + 4));
	}

	private void RenderMarks(DrawingContext ctx)
	{
		// Separator dots between items and dotted underlines under labels that have a tip.
		var brush = WsUi.B(Tokens.Muted);
		foreach (var p in _dots)
			ctx.DrawText(InsightsMeasure.Text("·", FL, FontWeight.Normal, brush), p);
		var lh = InsightsMeasure.Height("Ag", FL, FontWeight.Normal);
		// The _lr bound guards against rendering before any layout has filled the rectangles.
		for (var k = 0; k < _m.Count && k < _lr.Count; k++)
		{
			if (_m[k].Tip.Length == 0) continue;
			var w = _lr[k].Width;
			var y = System.Math.Round(_lr[k].Y + lh + 1); // one pixel below the label text
			// One-pixel dots every 3 pixels, stopping 3 short of the label end: a 20-wide label
			// gets dots at 0, 3, 6, 9, 12 and 15.
			for (double d = 0; d < w - 3; d += 3)
				ctx.DrawRectangle(brush, null, new Avalonia.Rect(System.Math.Round(_lr[k].X + d), y, 1, 1));
		}
	}

	/// <summary>Non-hit-testable layer that draws the separator dots and underlines.</summary>
	private sealed class MetricMarks : Control
	{
		private readonly MetricLine _owner;
		/// <summary>
		/// Not hit-testable, so pointer input and tooltips reach the text blocks beneath.
		/// </summary>
		public MetricMarks(MetricLine owner) { _owner = owner; IsHitTestVisible = false; }
		public override void Render(DrawingContext ctx) => _owner.RenderMarks(ctx);
	}
}

/// <summary>One labelled group in a view: a small label at the top and one or more lines.</summary>
internal sealed class StatNote : StackPanel
{
	internal string Label { get; }
	internal IReadOnlyList<WsText.FactLine> Lines { get; }
	/// <summary>One control per rendered line: a link for actionable lines, a trimmed
	/// TextBlock otherwise.</summary>
	internal List<Control> LineControls { get; } = new();

	/// <summary>
	/// The callback returns an action for lines that should be links and null for plain lines; a
	/// null callback makes every line plain.
	/// </summary>
	public StatNote(WsText.Fact f, System.Func<WsText.FactLine, System.Action?> action)
	{
		Label = f.Label;
		Lines = f.Lines;
		Tag = "fact:" + f.Label;
		var label = new TextBlock { Text = f.Label, FontSize = 13, Foreground = WsUi.B(Tokens.Muted), Height = 20, TextTrimming = TextTrimming.CharacterEllipsis };
		if (f.Tip.Length > 0) WsUi.Tip(label, f.Tip);
		Children.Add(label);
		for (var k = 0; k < f.Lines.Count; k++)
		{
			var line = f.Lines[k];
			var sec = line.Secondary;
			var cb = action != null ? action(line) : null;
			// Actionable lines are links; the others are plain text.
			Control body;
			if (cb != null)
			{
				var link = new WsLink(line.Text, cb, false, sec ? 14 : 16) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
				if (sec && (link.Child as TextBlock) is { } lt) lt.FontWeight = FontWeight.Normal; // secondary lines never read as primary
				if (line.Hint.Length > 0) { WsUi.Tip(link, line.Hint); AutomationProperties.SetHelpText(link, line.Hint); }
				// A lone line's link is named with the note label prefixed; with several lines
				// each link carries only its own text.
				WsUi.AutomationName(link, f.Lines.Count == 1 ? f.Label + ": " + line.Text : line.Text);
				body = link;
			}
			else
			{
				body = new TextBlock { Text = line.Text, FontSize = sec ? 14 : 16, FontWeight = sec ? FontWeight.Normal : Tokens.MediumWeight, Foreground = WsUi.B(sec ? Tokens.Muted : Tokens.Heading), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Top };
			}
			LineControls.Add(body);
			// The last line gets no bottom gap.
			var last = k == f.Lines.Count - 1;
			// First line gets 2 above; non-final lines get 2 below if secondary, 4 if primary;
			// minimum heights are 20 and 24.
			Children.Add(new Border { Child = body, MinHeight = sec ? 20 : 24, Margin = new Thickness(0, k == 0 ? 2 : 0, 0, last ? 0 : sec ? 2 : 4) });
		}
		// The note's accessible name is its label followed by all line texts joined with commas.
		WsUi.AutomationName(this, f.Label + ": " + string.Join(", ", System.Linq.Enumerable.Select(f.Lines, x => x.Text)));
	}

	/// <summary>Adds a little right padding to the measured width.</summary>
	protected override Size MeasureOverride(Size available)
	{
		var d = base.MeasureOverride(available);
		return new Size(d.Width + 4, d.Height);
	}
}

/// <summary>Lays notes out in one row when they fit, else in a grid of equal-width columns.</summary>
internal sealed class FactsPanel : Panel
{
	/// <summary>
	/// Horizontal space between notes in a row and between grid columns; also passed to
	/// WsText.NoteColumns.
	/// </summary>
	internal const double Gap = 60;
	private readonly List<Avalonia.Rect> _rects = new();
	/// <summary>
	/// Same cache as in MetricLine: measure forces a recompute, arrange reuses it when the width is
	/// unchanged.
	/// </summary>
	private double _laid = -1;
	private double _height;
	internal int Columns { get; private set; }

	internal Avalonia.Rect NoteBounds(int i) => i >= 0 && i < _rects.Count ? _rects[i] : default;

	protected override Size MeasureOverride(Size available)
	{
		foreach (var c in Children) c.Measure(Size.Infinity);
		var w = double.IsInfinity(available.Width) ? 100000 : available.Width;
		_laid = -1; Lay(w);
		if (double.IsInfinity(available.Width))
		{
			double mx = 0; foreach (var r in _rects) mx = System.Math.Max(mx, r.Right);
			return new Size(mx, _height);
		}
		return new Size(w, _height);
	}

	protected override Size ArrangeOverride(Size final)
	{
		Lay(final.Width);
		for (var k = 0; k < Children.Count && k < _rects.Count; k++)
			Children[k].Arrange(_rects[k]);
		return new Size(final.Width, _height);
	}

	private void Lay(double w)
	{
		if (w == _laid) return;
		_laid = w;
		_rects.Clear();
		var n = Children.Count;
		double sum = 0, maxW = 0;
		var itemW = new List<double>();
		foreach (var c in Children)
		{
			// Each note's width is clamped to the available width, and these clamped widths feed
			// the column decision.
			var iw = System.Math.Min(c.DesiredSize.Width, w);
			itemW.Add(iw);
			sum += iw;
			maxW = System.Math.Max(maxW, iw);
		}
		// A result of n or more means all notes go on one row.
		var cols = WsText.NoteColumns(w, sum, maxW, n, Gap);
		Columns = cols;
		double x = 0, top = 0, bottom = 0;
		for (var k = 0; k < n; k++)
		{
			var ih = Children[k].DesiredSize.Height;
			Avalonia.Rect r;
			// One row: notes sit end to end at their own widths, Gap apart.
			if (cols >= n) { r = new Avalonia.Rect(x, top, itemW[k], ih); x = r.Right + Gap; }
			else
			{
				// Grid: each new row starts 16 below the lowest note so far, and columns step by
				// maxW + Gap; with maxW 200 the columns sit at x 0 and 260.
				if (k > 0 && k % cols == 0) top = bottom + 16;
				r = new Avalonia.Rect(k % cols * (maxW + Gap), top, itemW[k], ih);
			}
			bottom = System.Math.Max(bottom, r.Bottom);
			_rects.Add(r);
		}
		// Height is the bottom of the lowest note, or 0 when there are none.
		_height = bottom;
	}
}
