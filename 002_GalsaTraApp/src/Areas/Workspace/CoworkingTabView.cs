/*
 * Builds the project's coworking tab from one asynchronous load. Load reads this member's
 * preference into _p, then Render rebuilds the state header, the list of tasks running on this
 * computer and, once, the board. The board's Rendered event calls RenderRunning, so the running
 * list is rechecked on every board redraw. A string key stops that list from being rebuilt when
 * nothing changed. Suspend and Resume go through AskAndSet and SetMine, which save the choice and
 * render again. Cancel clicks go through CancelTask, which shares the _cancelling set with
 * RenderRunning, and Sparkline draws a short usage polyline.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Services.Capacity;
using GalsaTra.App.Shell;
using GalsaTra.App.Theme;
using Tok = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Workspace;

// The Coworking tab is where a member decides whether their computer takes part in this project's coworking and sees the team's availability.
internal sealed class CoworkingTabView : StackPanel
    {
        /// <summary>
        /// When true, AskAndSet asks for confirmation before suspending. It is static, so setting
        /// it to false skips the dialog in every instance of the tab.
        /// </summary>
        internal static bool ConfirmSuspend = true;

        private readonly IWorkspaceService _svc;
        /// <summary>
        /// When it is null, Load reads nothing, _p stays null and SetMine returns at once, but
        /// Render still builds the board.
        /// </summary>
        private readonly ICoworkingPrefService _cw; // null for a read-only watcher
        private readonly string _project;
        private readonly INavigator _nav;
        private readonly Func<CoworkingView> _monitorFactory;
        private readonly StackPanel _state = new() { Spacing = 0 };
        private readonly Border _monitorHost = new();
        /// <summary>
        /// Source of the tasks running on this computer. The constructor falls back to
        /// CoworkingRunner.Shared when none is given.
        /// </summary>
        private readonly ICoworkingRunningBox _running;
        private readonly StackPanel _run = new() { Spacing = 0 };
        /// <summary>
        /// Ids of tasks whose cancel is in flight. CancelTask adds them, and RenderRunning drops
        /// any id that no longer appears among the running tasks.
        /// </summary>
        private readonly HashSet<string> _cancelling = new();
        private readonly ICoworkingAssignmentsService _assignmentsSvc;
        // The cancel buttons currently drawn.
        internal readonly List<Button> CancelButtons = new();
        /// <summary>
        /// The task started by the last Cancel click, so a caller can await the cancel and the
        /// re-render that follows it.
        /// </summary>
        internal Task CancelDone { get; private set; } = Task.CompletedTask;
        /// <summary>
        /// Holds the last preference that was read and, after a save, its updated On and short
        /// texts. It is null until Load finishes.
        /// </summary>
        private CoworkingPref? _p;
        /// <summary>
        /// Extra line shown under the running rows. CancelTask clears it on each new cancel and
        /// sets it when the task was already gone.
        /// </summary>
        private string _runNote = "";
        /// <summary>
        /// Starts empty, so the first RenderRunning always draws, because its key contains at least
        /// the "#" separators.
        /// </summary>
        private string _runKey = "";
        internal bool Owner { get; } // this member governs the project and may invite managers
        internal ManagersView Team { get; }
        // Null when the state is "not available": the board has nothing to show and must not load, so the tab neither opens nor paints a connection error.
        internal CoworkingView? Monitor { get; private set; }
        // The single on/off control, set by RenderState once this member's state is shown.
        internal Button? StateButton { get; private set; }
        // State pill text and help line, as last shown.
        internal string StateShown { get; private set; } = "";
        internal string StateNote { get; private set; } = "";
        /// <summary>The visible "Remote agent execution: Not active yet" line, present only while coworking is
        ///   shown and remote execution is not ready yet.</summary>
        internal Control? RemoteNotActive { get; private set; }

        // Remote work is possible only when the state was read and remote execution is ready.
        private bool RemoteReady => _p is { Ok: true } && _p.RemoteExecutionReady;
        // What this computer says about itself. Other people's settings are never here.
        internal bool MineOn => _p is not { Ok: true } || _p.On;
        // The project reports itself as not available.
        private bool NotAvailable => _p is { Ok: true, HasProjectState: true, NotAvailable: true };

        /// <summary>
        /// Load starts here and is not awaited. Both Ready and CoworkingSaved begin as that load
        /// task.
        /// </summary>
        internal CoworkingTabView(IWorkspaceService svc, ICoworkingPrefService cw, string project, INavigator nav, Func<CoworkingView> monitorFactory,
            ManagersView team, bool owner, ICoworkingRunningBox? running = null, ICoworkingAssignmentsService? assignments = null)
        {
            _svc = svc;
            _cw = cw;
            _project = project;
            _nav = nav;
            _monitorFactory = monitorFactory;
            Team = team;
            Owner = owner;
            _running = running ?? CoworkingRunner.Shared;
            _assignmentsSvc = assignments ?? new CoreCoworkingAssignmentsService();

            Children.Add(_state);
            Children.Add(_run);
            // Beside the running list, not inside it: RenderRunning clears that list on every redraw.
            Children.Add(_monitorHost);
            // If _cw is not null, Load yields at its first await and the constructor returns
            // before anything is rendered. Otherwise Load renders synchronously right here.
            CoworkingSaved = Load();
            Ready = CoworkingSaved;
        }

        /// <summary>Completes once the first load has been rendered.</summary>
        internal Task Ready { get; private set; }
        /// <summary>
        /// Begins as the load task and is replaced by the save task of every Suspend or Resume
        /// click, so awaiting it tracks the latest save.
        /// </summary>
        internal Task CoworkingSaved { get; private set; }

        private async Task Load()
        {
            if (_cw is not null)
            {
                // A thrown read is turned into a failed preference, so RenderState shows the
                // message instead of the exception escaping the unawaited task.
                try { _p = await _cw.GetAsync(_project); }
                catch (Exception ex) { _p = CoworkingPref.Failed(ex.Message, "exception", 0); }
            }
            Render();
        }

        /// <summary>
        /// The order matters: RenderState resets StateButton and the state texts first, then the
        /// running list is drawn, and only then is the board created, dropped or adjusted.
        /// </summary>
        private void Render()
        {
            RenderState();
            RenderRunning();
            if (NotAvailable)
            {
                // No board is built and no repeating refresh runs: the project has nothing to show yet.
                _monitorHost.Child = null;
                Monitor = null;
            }
            else if (Monitor is null && _monitorFactory is not null && (_p is not null || _cw is null))
            {
                Monitor = _monitorFactory();
                if (Monitor is not null)
                {
                    Monitor.Margin = new Thickness(0, 20, 0, 0);
                    _monitorHost.Child = Monitor;
                    // Because the running list is redrawn after each board render, a task that
                    // starts or ends shows up here without a timer of its own.
                    Monitor.Rendered += RenderRunning;
                    // The board reads what is running on this machine locally.
                    Monitor.TasksHere = TasksHere;
                    // The ??= keeps an assignments service the factory may already have set.
                    Monitor.Assignments ??= _assignmentsSvc;
                    Monitor.Redraw();
                }
            }
            if (Monitor is not null) Monitor.Isolated = !MineOn;

            // Without remote execution nothing may be started on or released from this computer.
            if (Monitor is not null && !RemoteReady)
            {
                // Clearing both boxes leaves the board nothing to call for starting or releasing
                // work on this computer.
                Monitor.StartBox = null;
                Monitor.ReleaseBox = null;
            }
        }

        private void RenderState()
        {
            // All published state is reset before anything is drawn, so StateButton, StateShown,
            // StateNote and RemoteNotActive always describe only this render.
            _state.Children.Clear();
            CoworkingPref? p = _p;
            Grid head = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), MinHeight = 40, Tag = "coworking-state-head" };
            TextBlock title = new() { Text = "Coworking", FontSize = 18, FontWeight = FontWeight.Bold, Foreground = WsUi.B(Tok.Heading), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            head.Children.Add(title);
            _state.Children.Add(head);
            StateButton = null;
            StateShown = "";
            StateNote = "";
            RemoteNotActive = null;
            // A null preference means the read has not finished, or there is no preference service
            // at all.
            if (p is null)
            {
                TextBlock reading = WsUi.Para("Reading the coworking of this project...", 14, Tok.Muted, FontWeight.Normal);
                reading.Margin = new Thickness(0, 4, 0, 0);
                _state.Children.Add(reading);
                return;
            }
            if (!p.Ok)
            {
                // A server without this field cannot answer for the manager.  Say nothing
                // rather than an error: the projects and assignments beside it still hold.
                if (p.NotOffered) return;
                // A non-empty server message wins; otherwise a fixed text is shown, and StateNote
                // mirrors whichever text was shown.
                TextBlock err = WsUi.Para(p.Error is { Length: > 0 } e ? e : "GalsaTra could not read the coworking of this project.", 13, Tok.Danger, FontWeight.Normal);
                err.Margin = new Thickness(0, 4, 0, 0);
                err.Tag = "coworking-state-error";
                _state.Children.Add(err);
                StateNote = err.Text ?? "";
                return;
            }
            if (NotAvailable)
            {
                StateShown = "Not available";
                Control pill = WsUi.Status(StateShown, Tok.CheckBorder);
                pill.Tag = "coworking-project-state:NOT_AVAILABLE";
                Grid.SetColumn(pill, 1);
                head.Children.Add(pill);
                // The server's help text is used when it is non-empty, and the built-in invitation
                // hint otherwise.
                string help = p.StateHelp is { Length: > 0 } h ? h : "Coworking is useful when the project has more than one person. Invite someone to work on it with you.";
                TextBlock note = WsUi.Para(help, 14, Tok.Muted, FontWeight.Normal);
                note.Margin = new Thickness(0, 4, 0, 0);
                note.Tag = "coworking-state-help";
                _state.Children.Add(note);
                StateNote = help;
                // Only the owner invites.  The invitation is never sent from here, only opened.
                if (Owner)
                {
                    Button invite = WsUi.PrimaryButton("Invite manager", () => Team.OpenInvite());
                    invite.HorizontalAlignment = HorizontalAlignment.Left;
                    invite.Margin = new Thickness(0, 15, 0, 0);
                    invite.Tag = "coworking-invite";
                    _state.Children.Add(invite);
                }
                return;
            }

            // When on, the button is Suspend, which goes through the confirmation. When off, it is
            // Resume, which saves directly without asking.
            bool on = p.On;
            StateShown = on ? "Active" : "Suspended";
            Control stateControl = WsUi.Status(StateShown, on ? Tok.Primary : Tok.Warning);
            stateControl.Tag = "coworking-my-state:" + (on ? "on" : "off");
            WsUi.Tip(stateControl, on ? p.Help : p.OffHelp);
            Grid.SetColumn(stateControl, 1);
            head.Children.Add(stateControl);
            Button stateButton = on
                ? WsUi.DefaultButton("Suspend", () => CoworkingSaved = AskAndSet(false))
                : WsUi.PrimaryButton("Resume", () => CoworkingSaved = SetMine(true));
            stateButton.Tag = "coworking-state-button";
            stateButton.VerticalAlignment = VerticalAlignment.Center;
            WsUi.AutomationName(stateButton, (on ? "Suspend" : "Resume") + " your coworking on " + _project);
            Grid.SetColumn(stateButton, 2);
            head.Children.Add(stateButton);
            StateButton = stateButton;

            // OnShort and OffShort come from the preference, which SetMine updates after a
            // successful save.
            string changeNote = on ? p.OnShort : p.OffShort;
            TextBlock changeText = WsUi.Para(changeNote, 14, Tok.Muted, FontWeight.Normal);
            changeText.Margin = new Thickness(0, 4, 0, 0);
            changeText.Tag = "coworking-state-help";
            _state.Children.Add(changeText);
            StateNote = changeNote;

            // What the other members see while this one is offered.  Everything about the person's work stays out of it.
            if (on)
                Note("While you take part, the other members who take part see how busy your computers are, their names and system, how long nobody has used them, how many agent sessions are running and whether Claude Code or Codex are installed. Never files, commands or passwords.", "coworking-seen-by-others");
            Note("Tasks run with your own Claude Code or Codex sign-in and subscription. GalsaTra never reads, stores or sends your sign-in.", "coworking-billing");
            // The pill is added whenever remote execution is not ready, whatever the on or off
            // state, and it is exposed through RemoteNotActive.
            if (!p.RemoteExecutionReady)
            {
                Control nok = WsUi.Status("Remote agent execution: Not active yet", Tok.CheckBorder, 13, true);
                nok.Tag = "coworking-remote-not-active";
                nok.Margin = new Thickness(0, 6, 0, 0);
                WsUi.Tip(nok, "Agents of this project cannot run tasks on a colleague's computer yet: GalsaTra will turn it on after it has been tested end to end. Nothing is proposed to this computer and nothing waits for your Start. You can still give work to a colleague under Assignments: they do it with their own agent.");
                _state.Children.Add(nok);
                RemoteNotActive = nok;
            }
        }

        private void Note(string text, string tag)
        {
            TextBlock t = WsUi.Para(text, 13, Tok.Muted, FontWeight.Normal);
            t.Margin = new Thickness(0, 4, 0, 0);
            t.Tag = tag;
            _state.Children.Add(t);
        }

        // Tasks running on this computer for this project, labelled the way the member gave the work, plus who it was given by when that is someone else.
        private IReadOnlyList<string> TasksHere()
        {
            List<string> lines = new();
            if (_running is not null)
                foreach (var x in _running.Running)
                    if (string.Equals(x.Site, _project, StringComparison.OrdinalIgnoreCase))
                        lines.Add(CoworkingText.RunningLine(x.Title, x.RequestedBy));
            return lines;
        }

        // Tasks running on this computer: this project's with a cancel button each, the others only counted.
        // The key covers the rows, which of them are cancelling and the note, so an unchanged view is not rebuilt.
        private void RenderRunning()
        {
            List<CoworkingRunner.RunningCoworkingInfo> allRunning = new();
            // If reading the running tasks throws, the list is treated as empty and nothing is
            // shown.
            try { if (_running is not null) allRunning.AddRange(_running.Running); } catch { }
            var here = allRunning.FindAll(x => string.Equals(x.Site, _project, StringComparison.OrdinalIgnoreCase));
            _cancelling.RemoveWhere(id => !allRunning.Exists(x => x.TaskId == id));
            // For example, tasks a and b here with b cancelling, three tasks of other projects and
            // no note give the key "a|b*#3#".
            string key = string.Join("|", here.ConvertAll(x => x.TaskId + (_cancelling.Contains(x.TaskId) ? "*" : ""))) + "#" + (allRunning.Count - here.Count) + "#" + _runNote;
            if (key == _runKey) return;
            _runKey = key;
            _run.Children.Clear();
            CancelButtons.Clear();
            // The heading is drawn only when some task runs anywhere on this computer or a note is
            // pending.
            if (allRunning.Count == 0 && _runNote.Length == 0) return;

            _run.Children.Add(new TextBlock { Text = "Running on this computer", FontSize = 14, FontWeight = Tok.MediumWeight, Foreground = WsUi.B(Tok.Heading), Margin = new Thickness(0, 14, 0, 0) });
            foreach (var r in here)
            {
                string id = r.TaskId; bool cancelling = _cancelling.Contains(id);
                Grid row = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6, 0, 0), Tag = "coworking-running-task" };
                TextBlock what = WsUi.Para(CoworkingText.RunningLine(r.Title, r.RequestedBy), 14, Tok.Text, FontWeight.Normal);
                what.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(what);
                // The id is captured per row, so each button cancels its own task. While the
                // cancel is in flight the button reads "Cancelling..." and is disabled.
                Button b = WsUi.DefaultButton(cancelling ? "Cancelling..." : "Cancel", () => CancelDone = CancelTask(id));
                b.IsEnabled = !cancelling;
                b.Tag = "coworking-cancel";
                b.Margin = new Thickness(12, 0, 0, 0);
                WsUi.AutomationName(b, "Cancel " + r.Title);
                Grid.SetColumn(b, 1);
                row.Children.Add(b);
                CancelButtons.Add(b);
                _run.Children.Add(row);
            }
            // Two optional lines follow the rows: first the count of tasks from other projects,
            // then _runNote. Empty ones are skipped.
            foreach (string note in new[] { allRunning.Count > here.Count ? CoworkingText.RunningElsewhere(allRunning.Count - here.Count) : "", _runNote })
            {
                if (note.Length == 0) continue;
                TextBlock t = WsUi.Para(note, 13, Tok.Muted, FontWeight.Normal);
                t.Margin = new Thickness(0, 6, 0, 0);
                _run.Children.Add(t);
            }
        }

        private async Task CancelTask(string id)
        {
            // A second click for the same id while its cancel is pending does nothing.
            if (!_cancelling.Add(id)) return;
            _runNote = "";
            // This redraw shows the row as "Cancelling...", because the id is now in _cancelling
            // and the key changes.
            RenderRunning();
            bool ok;
            // CancelLocal runs off the UI thread, and a thrown call is handled like a task that
            // has already ended.
            try { ok = await Task.Run(() => _running.CancelLocal(id)); } catch { ok = false; } // false == no longer running; no error to show
            // On success the id stays in _cancelling until the task leaves the running list, and
            // RenderRunning then removes it.
            if (!ok)
            {
                // Nothing is running any more: drop the "Cancelling..." state and say so rather than silently reverting.
                _cancelling.Remove(id);
                _runNote = "The task is no longer running on this computer.";
            }
            RenderRunning();
            // The task may have owned the machine: refresh right away so the monitor lights up the freed capacity without waiting a tick.
            if (Monitor is not null) Monitor.Redraw();
        }

        /// <summary>
        /// Only suspending asks for confirmation, and only while ConfirmSuspend is true. A refused
        /// or failed dialog returns without saving.
        /// </summary>
        private async Task AskAndSet(bool on)
        {
            if (!on && ConfirmSuspend)
            {
                bool ok;
                try
                {
                    ok = await StyledDialog.Confirm(this, "Suspend your coworking", CoworkingText.MySuspendConfirmText(_project), "Suspend", "Cancel", false);
                }
                catch { ok = false; } // if the dialog cannot host, do not suspend silently
                if (!ok) return;
            }
            await SetMine(on);
        }

        // This member's own choice to take part in coworking on this project.
        internal async Task SetMine(bool on)
        {
            if (_cw is null) return;
            // The button is disabled during the save. Either outcome re-enables it, because
            // RenderState builds a new button.
            if (StateButton is not null) StateButton.IsEnabled = false;
            CoworkingPref? next;
            try { next = await _cw.SetAsync(_project, on); }
            // An unreachable GalsaTra leaves the current choice untouched.
            catch (Exception ex) { next = CoworkingPref.Failed(ex.Message, "exception", 0); }
            // A null or failed answer re-renders from the unchanged _p and then appends the error.
            // StateNote still holds the previous note.
            if (next is null || !next.Ok)
            {
                // Show the current state again rather than the one it did not save, then the error.
                RenderState();
                TextBlock err = WsUi.Para(next?.Error is { Length: > 0 } e ? e : "Not changed: the GalsaTra server kept your current choice.", 13, Tok.Danger, FontWeight.Normal);
                err.Margin = new Thickness(0, 4, 0, 0);
                err.Tag = "coworking-state-error";
                _state.Children.Add(err);
                return;
            }
            // Keep the local copy in step with what was saved.
            if (_p is not null)
            {
                // Only On and the non-empty short texts are taken from the answer. Help, OffHelp
                // and the remote flag stay as first read, and nothing is copied when _p was never
                // read.
                _p.On = next.On;
                if (!string.IsNullOrEmpty(next.OnShort)) _p.OnShort = next.OnShort;
                if (!string.IsNullOrEmpty(next.OffShort)) _p.OffShort = next.OffShort;
            }
            Render();
            // Other listeners are told about the change before the board refreshes. A refresh that
            // throws is ignored, since the choice is already saved.
            CoworkingPresence.RaiseChanged();
            if (Monitor is not null) { try { Monitor.Refresh(true); } catch { } }
        }

        private void HideTeam()
        {
            Team.IsVisible = false;
        }
}

/// <summary>A row of optional values drawn as a polyline; a missing value breaks the line.</summary>
internal sealed class Sparkline : Control
{
    /// <summary>
    /// Values are clamped to 0 through 1 when drawn, and a null value breaks the line.
    /// </summary>
    public IReadOnlyList<double?> Values = new List<double?>();
    public Color Stroke = Tok.Primary;
    /// <summary>
    /// The minimum number of horizontal positions. With fewer values, the line sits against the
    /// right edge.
    /// </summary>
    public int Slots = 60;

    public Sparkline() { Width = 120; Height = 18; }

    public override void Render(DrawingContext ctx)
    {
        var b = Bounds;
        // The background is filled even when there are no values, so an empty chart still shows
        // its strip.
        ctx.FillRectangle(new SolidColorBrush(Tok.BorderXLight), new Rect(0, 0, b.Width, b.Height));
        if (Values == null || Values.Count == 0) return;
        // For example, with a width of 120, 60 slots and 30 values: n is 60, step is 120/59, about
        // 2.03, offset is 30, and the first value is drawn at about x 61.
        int n = Math.Max(Slots, Values.Count);
        // n is 1 only with at most one slot and one value, and that point is then drawn at x 0.
        double step = n > 1 ? b.Width / (n - 1) : b.Width;
        int offset = n - Values.Count;
        var pen = new Pen(new SolidColorBrush(Stroke), 1.5);
        Point? prev = null;
        for (int i = 0; i < Values.Count; i++)
        {
            double? v = Values[i];
            if (!v.HasValue) { prev = null; continue; }
            // The y position keeps a one-pixel margin: with a height of 18, v = 0 maps to y 17 and
            // v = 1 maps to y 1.
            double x = (offset + i) * step, y = b.Height - 1 - Math.Max(0, Math.Min(1, v.Value)) * (b.Height - 2);
            var pt = new Point(x, y);
            // A point with no drawn neighbour before it becomes a dot of radius 1, so a single
            // value between gaps stays visible.
            if (prev is { } p)
                ctx.DrawLine(pen, p, pt);
            else
                ctx.DrawEllipse(new SolidColorBrush(Stroke), null, pt, 1, 1);
            prev = pt;
        }
    }
}
