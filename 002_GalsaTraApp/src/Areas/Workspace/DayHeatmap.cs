/*
 * Draws the Insights activity map: one square per day, a column per week (Monday on top), from the
 * week of the period start to the week of today, with the month names above the columns. A day's
 * green deepens with its score against the busiest day shown. When the width cannot hold every
 * week, the latest weeks are kept. Hovering a day or a month head shows its tip through HeatTip;
 * clicking a day raises DayClicked with that local day, clicking a month head raises MonthClicked
 * with the first of that month. Layout is worked out in Lay, per width, and kept for hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>The day-by-day activity map of the Insights overview.</summary>
internal sealed class DayHeatmap : Control
{
    internal const double Cell = 11;
    internal const double Gap = 3;
    internal const double HeadHeight = 18;
    internal const double DayLabelWidth = 28;
    private const double Step = Cell + Gap;

    private readonly Dictionary<DateTime, InsightsDay> _byDay = new();
    private readonly DateTime _first;   // Monday of the first week
    private readonly DateTime _today;
    private readonly DateTime _start;   // the period's first day; earlier days of its week stay blank
    private readonly int _weeks;
    private readonly int _maxScore;
    private readonly HeatTip _tip;

    /// <summary>Laid out by Lay: the day cells and the month heads, in control coordinates.</summary>
    private readonly List<KeyValuePair<DateTime, Rect>> _cells = new();
    private readonly List<KeyValuePair<DateTime, Rect>> _heads = new();
    private double _laid = -1;

    internal event Action<DateTime>? DayClicked;
    internal event Action<DateTime>? MonthClicked;

    /// <summary>The days shown, oldest first, after the width cut.</summary>
    internal IReadOnlyList<KeyValuePair<DateTime, Rect>> Cells => _cells;
    /// <summary>The month heads shown, each the first of its month.</summary>
    internal IReadOnlyList<KeyValuePair<DateTime, Rect>> Heads => _heads;
    internal HeatTip Tip => _tip;

    public DayHeatmap(List<InsightsDay> days, DateTime today, DateTime periodStart)
    {
        foreach (var d in days ?? new List<InsightsDay>())
        {
            if (d == null || d.Date == DateTime.MinValue) continue;
            _byDay[d.Date.Date] = d;
            if (d.Score > _maxScore) _maxScore = d.Score;
        }
        // Without a today from the server the latest day it sent stands for it, and the machine's
        // date only when it sent none.
        var last = DateTime.MinValue;
        foreach (var k in _byDay.Keys) if (k > last) last = k;
        _today = today != DateTime.MinValue ? today.Date : last != DateTime.MinValue ? last : DateTime.Today;
        // An empty project (no start) shows only the current week.
        _start = periodStart == DateTime.MinValue || periodStart.Date > _today ? _today : periodStart.Date;
        _first = MondayOf(_start);
        _weeks = (int)((MondayOf(_today) - _first).TotalDays / 7) + 1;
        _tip = new HeatTip(this);
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = false;
        WsUi.AutomationName(this, WsText.HeatmapName);
        Tag = "insights-heatmap";
    }

    internal static DateTime MondayOf(DateTime d)
    {
        int back = ((int)d.DayOfWeek + 6) % 7;
        return d.Date.AddDays(-back);
    }

    /// <summary>0 for no activity, else 1..4 by the day's score against the busiest day.</summary>
    internal int Level(DateTime day)
    {
        if (!_byDay.TryGetValue(day.Date, out var d)) return 0;
        int v = d.Score > 0 ? d.Score : d.Count;
        if (v <= 0) return 0;
        int max = _maxScore > 0 ? _maxScore : v;
        return Math.Max(1, Math.Min(4, (int)Math.Ceiling(4.0 * v / max)));
    }

    internal string DayTipText(DateTime day)
    {
        if (!_byDay.TryGetValue(day.Date, out var d)) return WsText.DayTip(day, 0, null);
        if (d.Detail)
            return WsText.DayDetailTip(day, Math.Max(0, d.Changes), d.Planning, d.Decisions, d.Other);
        return WsText.DayTip(day, d.Count, d.Files, d.By);
    }

    internal string MonthTipText(DateTime month)
    {
        int n = 0;
        var by = new Dictionary<string, int>();
        foreach (var kv in _byDay)
        {
            if (kv.Key.Year != month.Year || kv.Key.Month != month.Month) continue;
            n += Math.Max(0, kv.Value.Count);
            foreach (var p in kv.Value.By)
                by[p.Key] = (by.TryGetValue(p.Key, out var c) ? c : 0) + p.Value;
        }
        return WsText.MonthTip(month, n, new List<KeyValuePair<string, int>>(by));
    }

    protected override Size MeasureOverride(Size available)
    {
        double w = DayLabelWidth + _weeks * Step;
        if (!double.IsInfinity(available.Width)) w = Math.Min(w, available.Width);
        _laid = -1;
        return new Size(w, HeadHeight + 7 * Step);
    }

    protected override Size ArrangeOverride(Size final)
    {
        Lay(final.Width);
        return final;
    }

    private void Lay(double width)
    {
        if (width == _laid) return;
        _laid = width;
        _cells.Clear();
        _heads.Clear();
        int fit = Math.Max(1, (int)Math.Floor((width - DayLabelWidth + Gap) / Step));
        int shown = Math.Min(_weeks, fit);
        int skip = _weeks - shown;
        int lastMonth = -1;
        for (int w = 0; w < shown; w++)
        {
            var monday = _first.AddDays(7 * (w + skip));
            double x = DayLabelWidth + w * Step;
            for (int r = 0; r < 7; r++)
            {
                var day = monday.AddDays(r);
                if (day < _start || day > _today) continue;
                _cells.Add(new KeyValuePair<DateTime, Rect>(day, new Rect(x, HeadHeight + r * Step, Cell, Cell)));
                // A month head sits over the first column holding its first shown day.
                int key = day.Year * 12 + day.Month;
                if (key != lastMonth)
                {
                    lastMonth = key;
                    var name = day.ToString("MMM", CultureInfo.InvariantCulture);
                    double tw = InsightsMeasure.Width(name, 11, FontWeight.Normal);
                    var head = new Rect(x, 0, Math.Max(Cell, tw), HeadHeight - 4);
                    // Two heads never overlap: a month starting right after another keeps its cells
                    // but loses its label.
                    if (_heads.Count == 0 || _heads[^1].Value.Right + 4 <= head.X)
                        _heads.Add(new KeyValuePair<DateTime, Rect>(new DateTime(day.Year, day.Month, 1), head));
                }
            }
        }
    }

    private Color Shade(int level)
    {
        if (level <= 0) return Tokens.BorderXLight;
        // Four steps from the pale primary to the full primary green.
        double t = level / 4.0;
        var a = Tokens.AlertPrimaryBg; var b = Tokens.Primary;
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    public override void Render(DrawingContext ctx)
    {
        Lay(Bounds.Width);
        var muted = WsUi.B(Tokens.Muted);
        foreach (var h in _heads)
        {
            var ft = InsightsMeasure.Text(h.Key.ToString("MMM", CultureInfo.InvariantCulture), 11, FontWeight.Normal, muted);
            ctx.DrawText(ft, h.Value.TopLeft);
        }
        string[] rows = { "Mon", "", "Wed", "", "Fri", "", "" };
        for (int r = 0; r < 7; r++)
            if (rows[r].Length > 0)
                ctx.DrawText(InsightsMeasure.Text(rows[r], 10, FontWeight.Normal, muted), new Point(0, HeadHeight + r * Step - 1));
        foreach (var c in _cells)
            ctx.DrawRectangle(WsUi.B(Shade(Level(c.Key))), null, c.Value, 2, 2);
    }

    /// <summary>The day or month head under the point: (day, false), (month, true) or null.</summary>
    internal (DateTime When, bool Month)? HitAt(Point p)
    {
        Lay(Bounds.Width);
        foreach (var c in _cells)
            if (c.Value.Inflate(Gap / 2).Contains(p)) return (c.Key, false);
        foreach (var h in _heads)
            if (h.Value.Contains(p)) return (h.Key, true);
        return null;
    }

    /// <summary>What a click at the point does: raises DayClicked or MonthClicked.</summary>
    internal bool Activate(Point p)
    {
        var hit = HitAt(p);
        if (hit == null) return false;
        _tip.Dismiss();
        if (hit.Value.Month) MonthClicked?.Invoke(hit.Value.When);
        else DayClicked?.Invoke(hit.Value.When);
        return true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        var p = e.GetPosition(this);
        var hit = HitAt(p);
        if (hit == null) { _tip.Hover(null!, "", default); return; }
        var rect = Rect(hit.Value);
        _tip.Hover(hit.Value, hit.Value.Month ? MonthTipText(hit.Value.When) : DayTipText(hit.Value.When), rect);
    }

    private Rect Rect((DateTime When, bool Month) hit)
    {
        foreach (var kv in hit.Month ? _heads : _cells)
            if (kv.Key == hit.When) return kv.Value;
        return default;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _tip.Leave();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (Activate(e.GetPosition(this))) e.Handled = true;
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _tip.Leave();
    }
}
