/*
 * Builds the Overview page's workload study from one census read and keeps it rebuildable in
 * place. The constructor starts the read. A read that has already finished renders at once; any
 * other read is awaited in Finish, and both paths end in Apply, which turns the census into a
 * model and calls Render. Render clears the tree, Shown and Values together and refills them from
 * that model, so the three always describe the same render. StudyRow places each label and value
 * in two columns, or stacks them when the row is narrow.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Areas.Timeline;
using GalsaTra.App.Areas.Manifest;
using GalsaTra.App.Areas.Syndication;
using GalsaTra.App.Shell;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>
/// The workload study. Visible only when the census carries the study; otherwise it is absent.
/// A failed read says so plainly.
///
/// Below <see cref="NarrowBelow"/> a count row keeps its label and gives the value its own line
/// below. Every row owns a stable key ("workload-row:&lt;block&gt;/&lt;label&gt;").
/// </summary>
internal sealed class WorkloadStudySection : StackPanel
{
    /// <summary>
    /// Fixed width of the label column; the value gets whatever is left, never less than 40.
    /// </summary>
    public const double LabelW = 240;               // label column width in the wide arrangement
    /// <summary>
    /// For example, a row 500 wide stacks and a row 600 wide stays in two columns.
    /// </summary>
    public const double NarrowBelow = 520;          // below this width the two-column row stacks

    /// <summary>
    /// Passed to WorkloadStudyModel.From on every Apply, so a later rebuild uses the same clock and
    /// zone as the first render.
    /// </summary>
    private readonly DateTime _nowUtc;
    private readonly TimeZoneInfo _zone;

    /// <summary>Completes once the census read has finished and the section is rendered.</summary>
    internal Task Ready { get; private set; }

    /// <summary>
    /// The most recently rendered model. When the census read had not completed at mount, the
    /// section is rebuilt from the new model in place once the read resolves.
    /// </summary>
    internal WorkloadStudyModel Model { get; private set; } = new WorkloadStudyModel();

    /// <summary>Visible text, in render order.</summary>
    internal readonly System.Collections.Generic.List<string> Shown = new();
    /// <summary>Named value cells, keyed "block/label".</summary>
    internal readonly System.Collections.Generic.Dictionary<string, TextBlock> Values = new(StringComparer.Ordinal);

    /// <summary>
    /// Counts Render calls, including renders that leave the section hidden.
    /// </summary>
    internal int Renders { get; private set; }

    public WorkloadStudySection(IWorkloadCensusService? svc, string project,
        DateTime nowUtc, TimeZoneInfo zone)
    {
        _nowUtc = nowUtc;
        _zone = zone;
        Orientation = Orientation.Vertical;
        Tag = "workload-study";
        WsUi.AutomationName(this, "Workload study");
        // Stays hidden until a render sets visibility from the model; with no service, nothing
        // renders and Ready is already complete.
        IsVisible = false;
        if (svc == null) { Ready = Task.CompletedTask; return; }

        Task<WorkloadCensus> calc;
        // A synchronous throw becomes a failed census carrying the exception message, so the
        // section shows its error state instead of the constructor throwing; a null project is
        // sent as "".
        try { calc = svc.GetCensusAsync(project ?? ""); }
        catch (Exception ex) { calc = Task.FromResult(WorkloadCensus.Failed(ex.Message, "exception", 0)); }

        // A read that has already completed paints at once; otherwise the section is rebuilt
        // when the read resolves.
        if (calc.Status == TaskStatus.RanToCompletion) { Apply(calc.Result); Ready = Task.CompletedTask; return; }
        // Faulted and cancelled reads also come here, since only RanToCompletion takes the
        // immediate path.
        Ready = Finish(calc);
    }

    private async Task Finish(Task<WorkloadCensus> t)
    {
        WorkloadCensus c;
        // Awaiting rethrows a fault or cancellation; converting it to a failed census means Apply
        // always runs and Ready never faults.
        try { c = await t; }
        catch (Exception ex) { c = WorkloadCensus.Failed(ex.Message, "exception", 0); }
        Apply(c);
    }

    /// <summary>Rebuild the section from a census — model first, then the tree. Idempotent.</summary>
    internal void Apply(WorkloadCensus c)
    {
        Render(WorkloadStudyModel.From(c, _nowUtc, _zone));
    }

    /// <summary>
    /// Clearing everything first makes repeated renders replace rows rather than append them.
    /// </summary>
    private void Render(WorkloadStudyModel m)
    {
        Renders++;
        Model = m;
        Children.Clear();
        Shown.Clear();
        Values.Clear();
        IsVisible = m.Visible;
        // A hidden model leaves the section empty, with no text and no value cells.
        if (!m.Visible) return;

        var head = WsUi.SectionHeader("Workload study");
        head.Margin = new Thickness(0, 48, 0, 16);
        Children.Add(head);
        Shown.Add("Workload study");

        // The error state shows only the header, a fixed message and an optional detail line: no
        // lead, blocks or peer line.
        if (m.State == "error")
        {
            Children.Add(WsUi.Para("The workload study could not be loaded.", 14, Tokens.Text));
            Shown.Add("The workload study could not be loaded.");
            if (m.Error.Length > 0)
            {
                var err = WsUi.Para(m.Error, 13, Tokens.Muted);
                err.Margin = new Thickness(0, 4, 0, 0);
                Children.Add(err);
                Shown.Add(m.Error);
            }
            return;
        }

        if (m.Lead.Length > 0)
        {
            var lead = WsUi.Para(m.Lead, 14, Tokens.Muted);
            lead.Margin = new Thickness(0, 0, 0, 12);
            lead.Tag = "workload-lead";
            WsUi.Tip(lead, m.LeadTip);
            Children.Add(lead);
            Shown.Add(m.Lead);
        }
        if (m.Stale.Length > 0)
        {
            var st = WsUi.Status(m.Stale, Tokens.Warning);
            st.Margin = new Thickness(0, 0, 0, 12);
            st.Tag = "workload-stale";
            Children.Add(st);
            Shown.Add(m.Stale);
        }

        // Only the first block gets the smaller top margin (8 instead of 28).
        bool first = true;
        foreach (var b in m.Blocks)
        {
            Children.Add(BlockControl(b, first));
            first = false;
        }

        // The peer line always closes a rendered study that is not in the error state.
        var peer = WsUi.Para("Peer capacity overlap: available in the fleet view", 13, Tokens.Muted);
        peer.Margin = new Thickness(0, 24, 0, 0);
        peer.Tag = "workload-peer";
        Children.Add(peer);
        Shown.Add("Peer capacity overlap: available in the fleet view");
    }

    private Control BlockControl(StudyBlock b, bool first)
    {
        var col = new StackPanel { Orientation = Orientation.Vertical,
            Margin = new Thickness(0, first ? 8 : 28, 0, 0), Tag = "workload-block:" + b.Key };
        col.Children.Add(WsUi.Para(b.Title, 14, Tokens.Heading, FontWeight.Bold));
        Shown.Add(b.Title);
        if (b.Lead.Length > 0)
        {
            var bl = WsUi.Para(b.Lead, 13, Tokens.Muted);
            bl.Margin = new Thickness(0, 4, 0, 6);
            col.Children.Add(bl);
            Shown.Add(b.Lead);
        }
        var wrap = new StackPanel { Orientation = Orientation.Vertical };
        foreach (var l in b.Lines) wrap.Children.Add(LineControl(b, l));
        col.Children.Add(wrap);

        if (b.More.Length > 0)
        {
            var more = WsUi.Para(b.More, 13, Tokens.Muted);
            more.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(more);
            Shown.Add(b.More);
        }
        return col;
    }

    private Control LineControl(StudyBlock b, StudyLine l)
    {
        var row = new StudyRow();
        var cap = WsUi.Line(l.Label, 14, Tokens.Text);
        cap.Margin = new Thickness(0, 0, 16, 0);
        WsUi.Tip(cap, l.Label);
        // The shown value goes through KeepUnits while the automation name below uses the raw
        // value; unmeasured values use the muted ink.
        var val = WsUi.Para(WorkloadText.KeepUnits(l.Value), 14,
            l.Measured ? Tokens.Text : Tokens.Muted);
        if (l.Tip.Length > 0)
        {
            WsUi.Tip(val, l.Tip);
            AutomationProperties.SetHelpText(val, l.Tip);
        }
        WsUi.AutomationName(val, l.Label + ": " + l.Value);
        row.Children.Add(cap);
        row.Children.Add(val);
        // Keyed by the block Title, while the row Tag uses the block Key; a repeated title and
        // label pair replaces the earlier cell here, but both rows stay in the tree.
        Values[b.Title + "/" + l.Label] = val;
        Shown.Add(l.Label);
        Shown.Add(l.Value);
        return new Border
        {
            Child = row,
            BorderBrush = WsUi.B(Tokens.BorderXLight),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 7, 0, 7),
            Tag = "workload-row:" + b.Key + "/" + l.Label
        };
    }

    /// <summary>
    /// A count row: label and value side by side in two columns, or stacked with the value on its
    /// own line below the label when narrower than <see cref="NarrowBelow"/>.
    /// </summary>
    internal sealed class StudyRow : Panel
    {
        internal bool Stacked { get; private set; }
        private Control? Cap => Children.Count > 0 ? Children[0] : null;
        private Control? Val => Children.Count > 1 ? Children[1] : null;

        protected override Size MeasureOverride(Size available)
        {
            // Unbounded width, as in a horizontal scroller, is measured as 800, which gives the
            // two-column layout.
            var w = double.IsInfinity(available.Width) ? 800d : available.Width;
            // Arrange reads this flag, so it assumes the last measure ran at the width it
            // arranges.
            Stacked = w < NarrowBelow;
            var c = Cap; var v = Val;
            // Only the first two children are laid out; with fewer than two, the row takes no
            // space.
            if (c == null || v == null) return new Size(0, 0);
            if (Stacked)
            {
                c.Measure(new Size(w, double.PositiveInfinity));
                v.Measure(new Size(w, double.PositiveInfinity));
                // The height is the label, a 2-pixel gap, then the value: a 20-high label and a
                // 20-high value give 42.
                return new Size(w, c.DesiredSize.Height + 2 + v.DesiredSize.Height);
            }
            c.Measure(new Size(LabelW, double.PositiveInfinity));
            // For a width of 600 the value column gets 600 − 240 = 360.
            v.Measure(new Size(Math.Max(40, w - LabelW), double.PositiveInfinity));
            return new Size(w, Math.Max(c.DesiredSize.Height, v.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size final)
        {
            var c = Cap; var v = Val;
            if (c == null || v == null) return final;
            if (Stacked)
            {
                c.Arrange(new Rect(0, 0, final.Width, c.DesiredSize.Height));
                v.Arrange(new Rect(0, c.DesiredSize.Height + 2, final.Width, v.DesiredSize.Height));
            }
            else
            {
                c.Arrange(new Rect(0, 0, LabelW, c.DesiredSize.Height));
                // The value starts right after the label column, at x = 240.
                v.Arrange(new Rect(LabelW, 0, Math.Max(40, final.Width - LabelW), v.DesiredSize.Height));
            }
            return final;
        }
    }
}
