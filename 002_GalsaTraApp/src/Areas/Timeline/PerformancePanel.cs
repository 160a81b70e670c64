/*
 * Builds the performance section for one session: a bold header and one bordered box whose
 * contents are replaced on every render. The constructor picks the first state. With no store or
 * session it shows the message alone. When the store's task has already succeeded it shows that
 * answer at once. Otherwise it shows a loading model, then Finish awaits the task. Show turns an
 * answer into a PerformanceModel, and Render rebuilds the box while refilling Shown, Values and
 * UnitRows so they describe only the latest render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Timeline
{
    /// <summary>
    /// The render count, the current model and the Shown/Values/UnitRows collections are exposed
    /// internally so callers can inspect exactly what the last render produced.
    /// </summary>
    internal sealed class PerformancePanel : StackPanel
    {
        internal PerformanceModel Model { get; private set; }
        /// <summary>
        /// On the loading path this is the Finish task, which catches exceptions from the store's
        /// task, so a failed fetch shows an error instead of faulting Ready.
        /// </summary>
        internal Task Ready { get; private set; }   // already-complete for the remembered-answer path
        /// <summary>
        /// Incremented once per Render, so the immediate paths end at 1 and the loading path ends
        /// at 2 (loading, then the answer).
        /// </summary>
        internal int Renders { get; private set; }
        /// <summary>
        /// Every string placed in the box, in display order and always starting with "Performance";
        /// it is cleared at the start of each Render.
        /// </summary>
        internal readonly List<string> Shown = new List<string>();
        /// <summary>
        /// Value controls keyed by row label with ordinal comparison; a later row or a footprint
        /// with the same label replaces the earlier entry.
        /// </summary>
        internal readonly Dictionary<string, TextBlock> Values =
            new Dictionary<string, TextBlock>(StringComparer.Ordinal);
        /// <summary>
        /// Only unit lines from the latest data render; it stays empty for message states.
        /// </summary>
        internal readonly List<Control> UnitRows = new List<Control>();

        public const double LabelW = 118d;                                    // label column width
        public const double MetaPx = 12d;                                     // same caption size the unit lines use

        private readonly Border _box;                                         // the bordered surface around every result
        /// <summary>
        /// Passed unchanged into PerformanceModel.From on every answer.
        /// </summary>
        private readonly bool _osSupported;
        /// <summary>
        /// Consulted only for a successful answer with no units and no footprint; see Show.
        /// </summary>
        private readonly Func<bool?> _measuringOn;
        private readonly TimeZoneInfo _zone;

        public PerformancePanel(PerformanceStore store, string project, string sessionId,
            bool osSupported, Func<bool?> measuringOn, TimeZoneInfo zone)
        {
            _osSupported = osSupported;
            _measuringOn = measuringOn;
            _zone = zone;

            Orientation = Orientation.Vertical;
            Tag = "performance";
            AutomationProperties.SetName(this, "Performance");

            // Header: bold Heading-token caption at 14.
            var hdr = new StackPanel { Orientation = Orientation.Horizontal, Height = 22 };
            hdr.Children.Add(new TextBlock
            {
                Text = "Performance", FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.Bold, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Heading), VerticalAlignment = VerticalAlignment.Top
            });
            Children.Add(hdr);

            // The bordered result surface. Loading / remembered / no-answer /
            // error / the answer all render INTO this one box.
            _box = new Border
            {
                BorderBrush = ActUi.B(GalsaTra.App.Theme.Tokens.BorderLight),
                BorderThickness = new Thickness(1),
                Background = ActUi.B(GalsaTra.App.Theme.Tokens.Bg),
                Padding = new Thickness(14, PerformancePanel.MetaPx),
                Margin = new Thickness(0, 4, 0, 0),
                Tag = "performance-box"
            };
            Children.Add(_box);

            // Nothing asked → the message alone BEFORE any request: no
            // loading box, no fetch, and the store is not charged at all.
            if (store == null || string.IsNullOrEmpty(sessionId))
            {
                Show(WorkUnitsAnswer.NothingAsked(sessionId));
                Ready = Task.CompletedTask;
                return;
            }
            // The store returns either a remembered task or a running one; only a task that has
            // already succeeded is shown synchronously.
            var cached = store.Get(project, sessionId);
            if (cached.Status == TaskStatus.RanToCompletion)
            {
                Show(cached.Result);
                Ready = Task.CompletedTask;
                return;
            }
            // Every other status goes through loading first, so Renders counts two renders here.
            Render(PerformanceModel.Loading());
            // Await resumes on the captured synchronization context, so when the panel is built on
            // the UI thread the answer is also rendered there.
            Ready = Finish(cached);
        }

        private async Task Finish(Task<WorkUnitsAnswer> t)
        {
            WorkUnitsAnswer a;
            try { a = await t; }
            catch (Exception ex) { a = WorkUnitsAnswer.Failed(ex.Message, "exception", 0); }
            Show(a);
        }

        // Resolves the measuring flag through the supplied callback; null when
        // there is no callback or it fails.
        private void Show(WorkUnitsAnswer a)
        {
            // A null answer, a failed answer, or one with units or a footprint leaves measuring
            // null without calling the callback.
            bool? measuring = null;
            // Measuring state only ever colours the empty-answer note, so ask
            // only when that path applies.
            if (a != null && a.Ok && a.Units.Count == 0 && a.Footprint == null)
            {
                try { measuring = _measuringOn != null ? _measuringOn() : null; }
                catch { measuring = null; }
            }
            Render(PerformanceModel.From(a, _osSupported, measuring, _zone));
        }

        private void Render(PerformanceModel m)
        {
            Renders++;
            Model = m;
            // Clearing all three first keeps them in step with the box; otherwise a loading
            // render's message would still be listed after the answer arrives.
            Shown.Clear(); Values.Clear(); UnitRows.Clear();
            Shown.Add("Performance");

            var inner = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
            // Assigning a new child drops every control from the previous render in one step.
            _box.Child = inner;

            // Any State other than "data" takes this path and returns before rows, units or the
            // footprint are built.
            if (m.State != "data")
            {
                // Loading / remembered / no-answer / error render alone.
                var message = ActUi.Para(m.Message, 13,
                    m.State == "error" ? GalsaTra.App.Theme.Tokens.Text : GalsaTra.App.Theme.Tokens.Muted);
                message.Tag = "performance-message";
                // The detail is attached as tooltip and help text for every message state, not
                // only errors.
                if (m.MessageDetail.Length > 0) { ToolTip.SetTip(message, m.MessageDetail); AutomationProperties.SetHelpText(message, m.MessageDetail); }
                inner.Children.Add(message);
                Shown.Add(m.Message);
                // Errors also print the detail as its own muted line, so the detail is both the
                // tooltip of the message and visible text below it.
                if (m.State == "error" && m.MessageDetail.Length > 0)
                {
                    var errorDetail = ActUi.Para(m.MessageDetail, 13, GalsaTra.App.Theme.Tokens.Muted);
                    inner.Children.Add(errorDetail);
                    Shown.Add(m.MessageDetail);
                }
                foreach (var note in m.Notes)
                {
                    inner.Children.Add(ActUi.Para(note, 13, GalsaTra.App.Theme.Tokens.Muted));
                    Shown.Add(note);
                }
                return;
            }

            // Data: the label/value rows first …
            foreach (var note in m.Notes)
            {
                inner.Children.Add(ActUi.Para(note, 13, GalsaTra.App.Theme.Tokens.Muted));
                Shown.Add(note);
            }
            foreach (var row in m.Rows) inner.Children.Add(RowControl(row));

            // … then a divider and "Work units (N)", each unit a title with its
            // own meta line beneath, with an "and N more" tail.
            if (m.Units.Count > 0)
            {
                inner.Children.Add(Divider());
                // The header counts UnitsTotal, not the lines shown: with 25 in total and 10 lines
                // it reads "Work units (25)", and the tail below says "and 15 more" (numbers as
                // formatted by WorkloadText.Count).
                var header = "Work units (" + WorkloadText.Count(m.UnitsTotal) + ")";
                inner.Children.Add(new TextBlock
                {
                    Text = header, FontSize = 13,
                    FontWeight = Avalonia.Media.FontWeight.Bold, FontFamily = ActUi.UiFont,
                    Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Heading)
                });
                Shown.Add(header);
                foreach (var ul in m.Units)
                {
                    var unit = UnitControl(ul);
                    UnitRows.Add(unit);
                    inner.Children.Add(unit);
                }
                // No tail is added when every unit is listed.
                if (m.UnitsTotal > m.Units.Count)
                {
                    var more = "and " + WorkloadText.Count(m.UnitsTotal - m.Units.Count) + " more";
                    inner.Children.Add(ActUi.Para(more, MetaPx, GalsaTra.App.Theme.Tokens.Muted));
                    Shown.Add(more);
                }
            }

            // Workload footprint — one named label:value pair of its own,
            // below the units, only when the answer carries one.
            if (m.Footprint != null)
            {
                // The divider only separates the footprint from earlier content; when nothing
                // precedes it, the footprint label is the first child and has no divider.
                if (inner.Children.Count > 0) inner.Children.Add(Divider());
                var fname = new TextBlock
                {
                    Text = m.Footprint.Label, FontSize = 13,
                    FontWeight = Avalonia.Media.FontWeight.Bold, FontFamily = ActUi.UiFont,
                    Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Heading)
                };
                // The control shows the value after WorkloadText.KeepUnits, while Shown records
                // the raw Value, so the two strings may differ.
                var fvalue = ActUi.Para(WorkloadText.KeepUnits(m.Footprint.Value), 13, GalsaTra.App.Theme.Tokens.Text);
                ToolTip.SetTip(fname, m.Footprint.Tip);
                ToolTip.SetTip(fvalue, m.Footprint.Tip);
                AutomationProperties.SetHelpText(fvalue, m.Footprint.Tip);
                // Stored under the footprint label, replacing any row value that has the same
                // label.
                Values[m.Footprint.Label] = fvalue;
                inner.Children.Add(fname);
                inner.Children.Add(fvalue);
                Shown.Add(m.Footprint.Label);
                Shown.Add(m.Footprint.Value);
            }
        }

        // A fixed 118px muted label column beside the value, which is shown in
        // Text when measured and in Muted otherwise.
        private Control RowControl(PerformanceRow r)
        {
            // The width is formatted with the invariant culture so a comma decimal separator
            // cannot corrupt the column definition string; the value column takes the remaining
            // width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(LabelW.ToString(CultureInfo.InvariantCulture) + ",*") };
            grid.Tag = "performance-row:" + r.Label;

            var label = new TextBlock
            {
                Text = r.Label, FontSize = 13, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Muted), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 10, 0)
            };
            var value = new TextBlock
            {
                FontSize = 13, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(r.Measured ? GalsaTra.App.Theme.Tokens.Text : GalsaTra.App.Theme.Tokens.Muted),
                TextWrapping = TextWrapping.Wrap
            };
            var inlines = new InlineCollection();
            // As with the footprint, the displayed value passes through KeepUnits, while the
            // automation name and Shown use the raw Value.
            inlines.Add(new Run(WorkloadText.KeepUnits(r.Value)));
            // The note is a muted run after a space inside the same wrapping TextBlock, so it
            // wraps together with the value.
            if (r.Note.Length > 0)
            {
                inlines.Add(new Run(" "));
                inlines.Add(new Run(r.Note) { Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Muted) });
            }
            value.Inlines = inlines;
            // The tooltip and help text are set only when a tip exists, to avoid an empty tooltip.
            if (r.Tip.Length > 0) { ToolTip.SetTip(value, r.Tip); AutomationProperties.SetHelpText(value, r.Tip); }
            AutomationProperties.SetName(value, r.Label + ": " + r.Value + (r.Note.Length > 0 ? " " + r.Note : ""));
            Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
            Values[r.Label] = value;
            Shown.Add(r.Label); Shown.Add(r.Value);
            if (r.Note.Length > 0) Shown.Add(r.Note);
            return grid;
        }

        // One work-unit line: a medium-weight title over a muted meta line beneath.
        private Control UnitControl(PerformanceUnitLine u)
        {
            var box = new StackPanel { Orientation = Orientation.Vertical };
            // A unit without an Id source still gets a tag, ending in an empty suffix.
            box.Tag = "performance-unit:" + (u.Unit != null ? u.Unit.Id : "");
            // A transparent background makes the whole stack hit-testable, so the tooltip appears
            // over the gaps between the two lines as well as over the text.
            box.Background = Brushes.Transparent;
            box.Children.Add(new TextBlock
            {
                Text = u.Title, FontSize = 13,
                FontWeight = ActUi.Medium, FontFamily = ActUi.UiFont,
                Foreground = ActUi.B(GalsaTra.App.Theme.Tokens.Text), TextTrimming = TextTrimming.CharacterEllipsis
            });
            // The meta line uses MetaPx, the same caption size as the "and N more" tail.
            box.Children.Add(ActUi.Para(WorkloadText.KeepUnits(u.Meta), MetaPx, GalsaTra.App.Theme.Tokens.Muted));
            if (u.Tip.Length > 0) { ToolTip.SetTip(box, u.Tip); AutomationProperties.SetHelpText(box, u.Tip); }
            AutomationProperties.SetName(box, u.Title + ": " + u.Meta);
            Shown.Add(u.Title); Shown.Add(u.Meta);
            return box;
        }

        private static Border Divider()
        {
            return new Border
            {
                Height = 1, Background = ActUi.B(GalsaTra.App.Theme.Tokens.BorderXLight), Margin = new Thickness(0, 4, 0, 2)
            };
        }
    }
}
