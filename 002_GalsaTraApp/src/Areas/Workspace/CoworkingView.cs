/*
 * The live coworking monitor of the Coworking tab. Refresh reads, for the projects the list
 * function gives, each project's capacity pool (with the per-minute history), and for the single
 * project shown its agent activity, today's workload census and the assignments board; it then
 * turns them into a CoworkingModel and redraws. Redraw rebuilds every child from what was last
 * read: the tasks waiting for this member's Start (StartBox), the results held for review
 * (ReleaseBox), the Coworking activity cards of this computer (CoworkingDashboard), the computers
 * with their readiness checks, and the server-call and measured-work tables. While this member's
 * coworking is suspended (Isolated) only this computer's own row is shown. A timer refreshes while
 * the view is attached; every redraw ends by raising Rendered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalsaTra.App.Services.AgentHost;
using Tok = GalsaTra.App.Theme.Tokens;

namespace GalsaTra.App.Areas.Workspace;

/// <summary>The live monitor of the project's coworking network.</summary>
internal sealed class CoworkingView : StackPanel
{
    internal const int RefreshMs = 30000;

    private readonly IContributorsCapacityService _capacity;
    private readonly ICoworkingActivityService? _activity;
    private readonly IWorkloadCensusService? _census;
    private readonly Func<Task<List<string>>> _projects;
    private readonly string _project;
    private readonly Func<DateTime> _clock;
    private readonly TimeZoneInfo _zone;
    private readonly bool _embedded;
    private DispatcherTimer? _timer;
    private bool _started;
    private bool _loading;
    private bool _isolated;
    /// <summary>Per waiting or held task: the note its last Start, Decline, Release or Reject left.</summary>
    private readonly Dictionary<string, string> _notes = new(StringComparer.Ordinal);
    /// <summary>Tasks whose exact instruction is unfolded.</summary>
    private readonly HashSet<string> _shownInstruction = new(StringComparer.Ordinal);
    private string _boardNote = "";
    private string _newTitle = "", _newObjective = "", _newTo = "";

    internal ICoworkingStartBox? StartBox { get; set; }
    internal ICoworkingReleaseBox? ReleaseBox { get; set; }
    internal ICoworkingAssignmentsService? Assignments { get; set; }
    /// <summary>The lines of the tasks running on this computer for this project.</summary>
    internal Func<IReadOnlyList<string>>? TasksHere { get; set; }
    internal event Action? Rendered;

    /// <summary>The last model built by Refresh; null until the first read ends.</summary>
    internal CoworkingModel? Model { get; private set; }
    /// <summary>The last assignments board read; null when none was read.</summary>
    internal CwBoard? Board { get; private set; }
    /// <summary>Completes when the first refresh has been drawn.</summary>
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal int Renders { get; private set; }

    /// <summary>This member suspended coworking here: only this computer's own row is shown.</summary>
    internal bool Isolated
    {
        get => _isolated;
        set { if (_isolated == value) return; _isolated = value; if (_started) Redraw(); }
    }

    public CoworkingView(IContributorsCapacityService capacity, ICoworkingActivityService? activity,
        IWorkloadCensusService? census, Func<Task<List<string>>> projects, string project,
        Func<DateTime> clock, TimeZoneInfo zone, bool embedded)
    {
        _capacity = capacity;
        _activity = activity;
        _census = census;
        _projects = projects;
        _project = project ?? "";
        _clock = clock ?? (() => DateTime.UtcNow);
        _zone = zone ?? TimeZoneInfo.Utc;
        _embedded = embedded;
        Spacing = 0;
        Tag = "coworking-monitor";
    }

    /// <summary>
    /// Reads everything again and redraws. A refresh already running is not doubled unless
    /// <paramref name="force"/> is set.
    /// </summary>
    internal async Task Refresh(bool force = false)
    {
        if (_loading && !force) return;
        _loading = true;
        try
        {
            List<string> projects;
            try { projects = await _projects() ?? new List<string>(); }
            catch { projects = new List<string>(); }
            var per = new List<KeyValuePair<string, ContributorsCapacity>>();
            foreach (var p in projects)
            {
                ContributorsCapacity c;
                try { c = await _capacity.GetAsync(p, true); }
                catch (Exception ex) { c = new ContributorsCapacity { Ok = false, Error = ex.Message }; }
                per.Add(new KeyValuePair<string, ContributorsCapacity>(p, c));
            }
            bool all = projects.Count != 1;
            CoworkingActivity? act = null;
            WorkloadCensus? today = null;
            if (!all)
            {
                if (_activity != null)
                    try { act = await _activity.GetAsync(_project); } catch { act = null; }
                if (_census != null)
                    try { today = await _census.GetCensusAsync(_project, _clock().Date); } catch { today = null; }
            }
            Model = CoworkingModel.From(per, act, today!, _zone, all);
            if (Assignments != null)
            {
                try { Board = await Assignments.BoardAsync(_project); }
                catch (Exception ex) { Board = CwBoard.Failed(ex.Message, "exception", 0); }
            }
        }
        finally { _loading = false; }
        Redraw();
    }

    /// <summary>
    /// Rebuilds the view from the last reads. The first call also starts the first refresh.
    /// </summary>
    internal void Redraw()
    {
        if (!_started)
        {
            _started = true;
            Ready = Refresh(true);
        }
        Renders++;
        Children.Clear();
        if (!_embedded)
        {
            Children.Add(WsUi.SectionHeader(CoworkingModel.Title).M(0, 0, 0, 8));
            Children.Add(WsUi.Para(CoworkingModel.Lead, 14, Tok.Muted).M(0, 0, 0, 16));
        }
        RenderWaiting();
        RenderRelease();
        RenderBoard();
        RenderComputers();
        RenderActivity();
        Rendered?.Invoke();
    }

    private Func<string, string> TimeFmt => iso => CoworkingDashboard.Time(iso, _clock(), _zone);

    private StackPanel Section(string title, string lead, string tag)
    {
        var box = new StackPanel { Spacing = 0, Margin = new Thickness(0, WsUi.SectionGap / 2, 0, 0), Tag = tag };
        box.Children.Add(WsUi.SectionHeader(title).M(0, 0, 0, 8));
        if (!string.IsNullOrEmpty(lead)) box.Children.Add(WsUi.Para(lead, 13, Tok.Muted).M(0, 0, 0, 8));
        Children.Add(box);
        return box;
    }

    private static StackPanel Row() => new() { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };

    // ---- tasks waiting for this member's Start ------------------------------------------------
    private void RenderWaiting()
    {
        var box = StartBox;
        if (box == null) return;
        List<AwaitingStartInfo> here;
        try { here = box.Waiting.Where(w => string.Equals(w.Site, _project, StringComparison.OrdinalIgnoreCase)).ToList(); }
        catch { return; }
        var elsewhere = new List<string>();
        try { elsewhere = box.Waiting.Select(w => w.Site ?? "").Where(s => s.Length > 0 && !string.Equals(s, _project, StringComparison.OrdinalIgnoreCase)).Distinct().ToList(); }
        catch { }
        if (here.Count == 0 && elsewhere.Count == 0 && !_notes.Keys.Any(k => k.StartsWith("start:", StringComparison.Ordinal))) return;
        var sec = Section(CoworkingModel.WaitingTitle, here.Count > 0 ? CoworkingModel.WaitingLead : "", "coworking-waiting");
        foreach (var w in here)
        {
            string id = w.TaskId;
            sec.Children.Add(WsUi.Para(w.Title ?? id, 14, Tok.Heading, Tok.MediumWeight).M(0, 8, 0, 0));
            string deadline = CoworkingDashboard.Time(w.DeadlineUtc, _clock(), _zone);
            sec.Children.Add(WsUi.Para(CoworkingModel.WaitingMeta(w.RequestedBy, w.RequestedVia, w.Mode ?? "", w.Provider ?? "", w.QuotaOwner ?? "", deadline), 13, Tok.Muted));
            sec.Children.Add(WsUi.Para(CoworkingModel.WaitingOrderedBy(w.Accountable ?? "", w.AssigningAgent ?? "", w.AssigningAgentRuntime ?? "", w.SendingComputer ?? ""), 13, Tok.Muted));
            var buttons = Row();
            var start = WsUi.PrimaryButton(CoworkingModel.StartButton, () => Settle(id, true));
            start.Tag = "coworking-start";
            buttons.Children.Add(start);
            var decline = WsUi.DefaultButton(CoworkingModel.DeclineButton, () => Settle(id, false));
            decline.Tag = "coworking-decline";
            buttons.Children.Add(decline);
            bool shown = _shownInstruction.Contains(id);
            buttons.Children.Add(WsUi.DefaultButton(shown ? CoworkingModel.HideInstructionButton : CoworkingModel.ViewInstructionButton, () =>
            {
                if (!_shownInstruction.Remove(id)) _shownInstruction.Add(id);
                Redraw();
            }));
            sec.Children.Add(buttons);
            if (shown)
            {
                string prompt = "", why = "";
                try { why = box.ExactInstruction(id, out prompt) ?? ""; } catch (Exception ex) { why = ex.Message; }
                var text = new SelectableTextBlock { Text = string.IsNullOrEmpty(prompt) ? why : prompt, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = WsUi.B(Tok.Text), Margin = new Thickness(0, 6, 0, 0), Tag = "coworking-instruction" };
                sec.Children.Add(text);
            }
        }
        foreach (var kv in _notes.Where(k => k.Key.StartsWith("start:", StringComparison.Ordinal)))
            sec.Children.Add(WsUi.Para(kv.Value, 13, Tok.Muted).M(0, 6, 0, 0));
        string more = CoworkingModel.WaitingElsewhere(elsewhere);
        if (more.Length > 0) sec.Children.Add(WsUi.Para(more, 13, Tok.Muted).M(0, 8, 0, 0));
    }

    private void Settle(string id, bool start)
    {
        var box = StartBox;
        if (box == null) return;
        string r;
        try { r = start ? box.Start(id) : box.Decline(id); }
        catch (Exception ex) { r = ex.Message; }
        _notes["start:" + id] = !string.IsNullOrEmpty(r) ? r : start ? CoworkingModel.Starting : CoworkingModel.Declined;
        _shownInstruction.Remove(id);
        Redraw();
    }

    // ---- results held for this member's review ------------------------------------------------
    private void RenderRelease()
    {
        var box = ReleaseBox;
        if (box == null) return;
        List<AwaitingReleaseInfo> here;
        try { here = box.AwaitingRelease.Where(w => string.Equals(w.Site, _project, StringComparison.OrdinalIgnoreCase)).ToList(); }
        catch { return; }
        var notes = _notes.Where(k => k.Key.StartsWith("release:", StringComparison.Ordinal)).ToList();
        if (here.Count == 0 && notes.Count == 0) return;
        var sec = Section(CoworkingModel.ReleaseTitle, here.Count > 0 ? CoworkingModel.ReleaseLead : "", "coworking-release");
        foreach (var w in here)
        {
            string id = w.TaskId;
            sec.Children.Add(WsUi.Para(w.Title ?? id, 14, Tok.Heading, Tok.MediumWeight).M(0, 8, 0, 0));
            sec.Children.Add(WsUi.Para(CoworkingModel.ReleaseMeta(w.RequestedBy), 13, Tok.Muted));
            sec.Children.Add(WsUi.Para(CoworkingModel.ReleaseWhy(w.Triggers), 13, Tok.Warning));
            if (!string.IsNullOrEmpty(w.Summary)) sec.Children.Add(WsUi.Para(w.Summary, 13, Tok.Text, FontWeight.Normal, 4));
            var buttons = Row();
            var release = WsUi.PrimaryButton(CoworkingModel.ReleaseButton, () => Release(id, true));
            release.Tag = "coworking-release-button";
            buttons.Children.Add(release);
            var reject = WsUi.DefaultButton(CoworkingModel.RejectButton, () => Release(id, false));
            reject.Tag = "coworking-reject-button";
            buttons.Children.Add(reject);
            sec.Children.Add(buttons);
        }
        foreach (var kv in notes)
            sec.Children.Add(WsUi.Para(kv.Value, 13, Tok.Muted).M(0, 6, 0, 0));
    }

    private void Release(string id, bool release)
    {
        var box = ReleaseBox;
        if (box == null) return;
        string r;
        try { r = box.Release(id, release); }
        catch (Exception ex) { r = ex.Message; }
        _notes["release:" + id] = !string.IsNullOrEmpty(r) ? r : release ? CoworkingModel.ReleasedNote : CoworkingModel.RejectedNote;
        Redraw();
    }

    // ---- the assignments board: this computer's Coworking activity ----------------------------
    private void RenderBoard()
    {
        if (Assignments == null) return;
        var sec = Section(CoworkingDashboard.ActivityTitle, CoworkingDashboard.ActivityLead, "coworking-activity");
        var b = Board;
        if (b == null) { sec.Children.Add(WsUi.Para(CoworkingDashboard.BoardReading, 14, Tok.Muted)); return; }
        if (!b.Ok)
        {
            sec.Children.Add(WsUi.Para(b.Error.Length > 0 ? b.Error : CoworkingDashboard.BoardNotRead, 13, Tok.Danger));
            return;
        }
        var mine = b.Workstations.FirstOrDefault(w => w.ThisDevice);
        List<KeyValuePair<CwAssignment, bool>> cards;
        if (mine != null)
            cards = CoworkingDashboard.For(b, mine.Workstation, mine.PersonRef.Length > 0 ? mine.PersonRef : CoworkingDashboard.PersonOf(b, mine.Workstation));
        else
        {
            if (!b.ThisDeviceKnown) sec.Children.Add(WsUi.Para(CoworkingDashboard.ThisDeviceUnknown, 13, Tok.Muted).M(0, 0, 0, 6));
            cards = b.Activities.Select(a => new KeyValuePair<CwAssignment, bool>(a, false)).ToList();
        }
        if (cards.Count == 0) sec.Children.Add(WsUi.Para(CoworkingDashboard.NoActivity, 14, Tok.Muted));
        foreach (var kv in cards) sec.Children.Add(Card(kv.Key, kv.Value));
        int unplaced = CoworkingDashboard.UnplacedCount(b, b.Workstations.Select(w => new KeyValuePair<string, string>(w.Workstation, w.PersonRef)));
        if (unplaced > 0) sec.Children.Add(WsUi.Para(CoworkingDashboard.Unplaced(unplaced), 13, Tok.Warning).M(0, 8, 0, 0));
        if (_boardNote.Length > 0) sec.Children.Add(WsUi.Para(_boardNote, 13, Tok.Muted).M(0, 8, 0, 0));
        sec.Children.Add(Composer());
    }

    private static Color KindColor(string kind) => kind switch
    {
        "success" or "primary" => Tok.Primary,
        "warning" => Tok.Warning,
        "danger" => Tok.Danger,
        _ => Tok.Muted,
    };

    private Control Card(CwAssignment a, bool viaPerson)
    {
        var c = CoworkingDashboard.Card(a, viaPerson, TimeFmt);
        var col = new StackPanel { Spacing = 2 };
        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        head.Children.Add(WsUi.Line(c.Title, 14, Tok.Heading, Tok.MediumWeight));
        var st = WsUi.Status(c.Status, KindColor(c.StatusKind), 13);
        Grid.SetColumn(st, 1);
        head.Children.Add(st);
        col.Children.Add(head);
        col.Children.Add(WsUi.Para(c.Direction, 13, Tok.Text));
        foreach (var l in c.Lines()) col.Children.Add(WsUi.Para(l, 13, Tok.Muted));
        if (c.NotOnAComputerYet) col.Children.Add(WsUi.Para(CoworkingDashboard.NotOnAComputerYet, 13, Tok.Muted));
        var actions = Row();
        foreach (var step in a.YouCan)
        {
            string s = step;
            var btn = WsUi.DefaultButton(StepLabel(s), () => _ = Act(a.Id, s));
            btn.Tag = "coworking-step:" + s;
            actions.Children.Add(btn);
        }
        if (actions.Children.Count > 0) col.Children.Add(actions);
        return new Border
        {
            Child = col, BorderBrush = WsUi.B(Tok.Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10), Margin = new Thickness(0, 8, 0, 0), Tag = "coworking-card:" + c.Id,
        };
    }

    internal static string StepLabel(string step) => step switch
    {
        "accept" => "Accept",
        "decline" => "Decline",
        "deliver" => "Deliver",
        "give_back" => "Give back",
        "close" => "Close",
        "reopen" => "Reopen",
        "cancel" => "Cancel",
        _ => step.Length > 0 ? char.ToUpperInvariant(step[0]) + step.Substring(1).Replace('_', ' ') : step,
    };

    /// <summary>Takes one step on an assignment, then reads the board again.</summary>
    internal async Task Act(string id, string step)
    {
        var svc = Assignments;
        if (svc == null) return;
        CwResult r;
        try { r = await svc.ActAsync(_project, id, step, ""); }
        catch (Exception ex) { r = CwResult.Failed(ex.Message, "exception"); }
        _boardNote = r.Ok ? "" : r.Error;
        await Refresh(true);
    }

    private Control Composer()
    {
        var col = new StackPanel { Spacing = 6, Margin = new Thickness(0, 16, 0, 0), Tag = "coworking-composer" };
        col.Children.Add(WsUi.Line("Give work to the project", 14, Tok.Heading, Tok.MediumWeight));
        var title = new TextBox { Text = _newTitle, PlaceholderText = "Title", Tag = "coworking-new-title" };
        title.TextChanged += (_, _) => _newTitle = title.Text ?? "";
        var objective = new TextBox { Text = _newObjective, PlaceholderText = "What should be done", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Tag = "coworking-new-objective" };
        objective.TextChanged += (_, _) => _newObjective = objective.Text ?? "";
        var to = new TextBox { Text = _newTo, PlaceholderText = "To (a member, or empty for anyone)", Tag = "coworking-new-to" };
        to.TextChanged += (_, _) => _newTo = to.Text ?? "";
        col.Children.Add(title);
        col.Children.Add(objective);
        col.Children.Add(to);
        var give = WsUi.PrimaryButton("Give work", () => _ = Create());
        give.HorizontalAlignment = HorizontalAlignment.Left;
        give.Tag = "coworking-new-send";
        col.Children.Add(give);
        return col;
    }

    /// <summary>Creates an assignment from the composer's fields; a blank title is refused here.</summary>
    internal async Task Create()
    {
        var svc = Assignments;
        if (svc == null) return;
        if (_newTitle.Trim().Length == 0) { _boardNote = "Enter a title for the work."; Redraw(); return; }
        CwResult r;
        try { r = await svc.CreateAsync(_project, _newTitle.Trim(), _newObjective.Trim(), _newTo, "", ""); }
        catch (Exception ex) { r = CwResult.Failed(ex.Message, "exception"); }
        if (r.Ok) { _newTitle = _newObjective = _newTo = ""; _boardNote = ""; }
        else _boardNote = r.Error;
        await Refresh(true);
    }

    /// <summary>Sets the composer's fields, as typing would.</summary>
    internal void SetDraft(string title, string objective, string to)
    {
        _newTitle = title ?? ""; _newObjective = objective ?? ""; _newTo = to ?? "";
    }

    // ---- the computers ------------------------------------------------------------------------
    private void RenderComputers()
    {
        var m = Model;
        var sec = Section(CoworkingModel.ComputersTitle, "", "coworking-computers");
        if (m == null) { sec.Children.Add(WsUi.Para(CoworkingModel.LoadingText, 14, Tok.Muted)); return; }
        if (m.Updated.Length > 0) sec.Children.Add(WsUi.Para(m.Updated, 12, Tok.Muted).M(0, 0, 0, 6));
        if (m.State != "data")
        {
            if (m.StateTitle.Length > 0) sec.Children.Add(WsUi.Para(m.StateTitle, 14, Tok.Heading, Tok.MediumWeight));
            sec.Children.Add(WsUi.Para(m.StateText, 13, m.State == "error" ? Tok.Danger : Tok.Muted));
            return;
        }
        IEnumerable<CwPcRow> rows = m.Rows;
        if (Isolated)
        {
            sec.Children.Add(WsUi.Para(CoworkingText.OffShort, 13, Tok.Warning).M(0, 0, 0, 6));
            rows = m.Rows.Where(r => r.Base.ThisPc).Select(CoworkingModel.SuspendedMine).ToList();
        }
        else if (!m.Rows.Any(r => !r.Base.IsYou))
            sec.Children.Add(WsUi.Para(CoworkingDashboard.NoColleaguePc, 13, Tok.Muted).M(0, 0, 0, 6));
        foreach (var r in rows) sec.Children.Add(PcRow(r));
        if (m.Without.Length > 0) sec.Children.Add(WsUi.Para(m.Without, 13, Tok.Muted).M(0, 8, 0, 0));
        if (!Isolated) sec.Children.Add(WsUi.Para(CoworkingModel.RankNote, 12, Tok.Muted).M(0, 8, 0, 0));
    }

    private Control PcRow(CwPcRow r)
    {
        var b = r.Base;
        var col = new StackPanel { Spacing = 2, Margin = new Thickness(b.FirstOfPerson ? 0 : 24, b.FirstOfPerson ? 12 : 6, 0, 0), Tag = "coworking-pc:" + r.Key };
        if (b.FirstOfPerson) col.Children.Add(WsUi.Line(b.Person, 14, Tok.Heading, FontWeight.Bold));
        var head = Row();
        head.Margin = new Thickness(0);
        head.Children.Add(WsUi.Status((b.Computer.Length > 0 ? b.Computer : CoworkingDashboard.ComputerLabel) + (b.ThisPc ? " (this computer)" : ""),
            b.Online ? Tok.Primary : Tok.CheckBorder, 13));
        if (b.StateText.Length > 0) head.Children.Add(WsUi.Line(b.StateText, 13, Tok.Muted));
        if (b.MostAvailable) head.Children.Add(WsUi.Pill("Most available"));
        col.Children.Add(head);
        if (r.Platform.Length > 0) col.Children.Add(WsUi.Para(r.Platform, 12, Tok.Muted));
        if (r.ReadyText.Length > 0) col.Children.Add(WsUi.Para(r.ReadyText, 13, r.Ready ? Tok.Primary : Tok.Text));
        if (b.ScoreText.Length > 0) col.Children.Add(WsUi.Para(b.ScoreText, 12, Tok.Muted));
        if (r.CpuSpark.Count > 0)
        {
            var sparks = Row();
            sparks.Children.Add(new Sparkline { Values = r.CpuSpark, Stroke = Tok.Primary });
            sparks.Children.Add(new Sparkline { Values = r.RamSpark, Stroke = Tok.Warning });
            if (r.SparkTip.Length > 0) WsUi.Tip(sparks, r.SparkTip);
            col.Children.Add(sparks);
        }
        if (r.RamSummary.Length > 0) col.Children.Add(WsUi.Para(r.RamSummary, 12, Tok.Muted));
        foreach (var u in r.Units) col.Children.Add(WsUi.Para(u, 12, Tok.Text));
        if (b.ThisPc && TasksHere != null)
        {
            IReadOnlyList<string> lines;
            try { lines = TasksHere(); } catch { lines = Array.Empty<string>(); }
            foreach (var l in lines) col.Children.Add(WsUi.Para(l, 12, Tok.Text));
        }
        foreach (var c in r.Checks)
        {
            var dot = c.Ok == true ? Tok.Primary : c.Ok == false ? Tok.Danger : Tok.CheckBorder;
            col.Children.Add(WsUi.Status(c.Label + (c.Detail.Length > 0 ? ": " + c.Detail : ""), dot, 12, c.Info));
        }
        if (b.Facts.Length > 0) col.Children.Add(WsUi.Para(b.Facts, 12, Tok.Muted));
        return col;
    }

    // ---- server calls and measured work of the project ----------------------------------------
    private void RenderActivity()
    {
        var m = Model;
        if (m == null || !m.ShowActivity || Isolated) return;
        var calls = Section(CoworkingModel.CallsTitle, CoworkingModel.CallsLead, "coworking-calls");
        if (m.CallsTotal.Length > 0) calls.Children.Add(WsUi.Para(m.CallsTotal, 13, Tok.Text));
        if (m.Tools.Count > 0)
            calls.Children.Add(Table(new[] { "Tool", "Last hour", "Today", "p50", "p95", "Errors" },
                m.Tools.Select(t => new[] { t.Tool, t.LastHour, t.Today, t.P50, t.P95, t.Errors })));
        if (m.CallsNote.Length > 0) calls.Children.Add(WsUi.Para(m.CallsNote, 13, Tok.Muted));
        var units = Section(CoworkingModel.UnitsTitle, CoworkingModel.UnitsLead, "coworking-units");
        if (m.Recipes.Count > 0)
            units.Children.Add(Table(new[] { "Work", "Runs", "Failed", "Quality" },
                m.Recipes.Select(r => new[] { r.Recipe, r.Runs, r.Failed, r.Quality })));
        if (m.UnitsNote.Length > 0) units.Children.Add(WsUi.Para(m.UnitsNote, 13, Tok.Muted));
    }

    private static Control Table(string[] head, IEnumerable<string[]> rows)
    {
        var g = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        for (int i = 0; i < head.Length; i++) g.ColumnDefinitions.Add(new ColumnDefinition(i == 0 ? GridLength.Star : GridLength.Auto));
        int r = 0;
        foreach (var cells in new[] { head }.Concat(rows))
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int i = 0; i < head.Length && i < cells.Length; i++)
            {
                var t = WsUi.Line(cells[i], 13, r == 0 ? Tok.Muted : Tok.Text, r == 0 ? Tok.MediumWeight : FontWeight.Normal);
                t.Margin = new Thickness(i == 0 ? 0 : 16, 2, 0, 2);
                Grid.SetRow(t, r);
                Grid.SetColumn(t, i);
                g.Children.Add(t);
            }
            r++;
        }
        return g;
    }

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(RefreshMs), DispatcherPriority.Background, (_, _) => _ = Refresh());
        _timer.Start();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        _timer?.Stop();
    }
}
