/*
 * The Settings tab of a project, a StackPanel that Render rebuilds entirely from three cached
 * results: the project summary, the settings data and, optionally, the coworking preference. The
 * constructor renders once with nothing loaded, so the role reads "Checking…" and the checkboxes
 * show defaults and stay disabled. Load then fetches each result, turns failures into null or
 * failed values, and renders again. A registry change runs Load again on the UI thread and
 * replaces Ready. A width change across 640 pixels, or across the danger row's side-by-side
 * threshold, also rerenders. Each render resets the test-facing properties so they point at the
 * current controls.
 */
namespace GalsaTra.App.Areas.Workspace;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Areas.Projects;
using GalsaTra.App.Controls;
using GalsaTra.App.Shell;

/// <summary>
/// The Settings tab of a project: one screen, grouped, with the danger action at the end.
/// </summary>
internal sealed class SettingsView : StackPanel
{
    internal const double LabelColumn = 180;
    internal const double HintIndent = 28;

    private readonly IWorkspaceService _svc;
    private readonly string _project;
    private readonly ICoworkingPrefService? _cw;
    /// <summary>
    /// Stays null without a coworking service, and until the fetch returns.
    /// </summary>
    private CoworkingPref? _cwPref;
    private readonly INavigator? _nav;
    /// <summary>
    /// Null before loading and after a failed fetch; Render reads null as still checking.
    /// </summary>
    private ProjectSummary? _info;
    /// <summary>
    /// A failed fetch stores Ok = false with the exception message, which the notifications report
    /// then shows.
    /// </summary>
    private SettingsData? _prefs;

    // The test surface.
    internal Control CoworkingPointer { get; private set; } = null!;

    // The notification checkboxes by category, keyed by the category identifier.
    internal System.Collections.Generic.Dictionary<string, WsCheckbox> NotifyBoxes { get; }
        = new System.Collections.Generic.Dictionary<string, WsCheckbox>(System.StringComparer.Ordinal);

    /// <summary>The first category's checkbox.</summary>
    internal WsCheckbox Notifications { get; private set; } = null!;

    /// <summary>The role line the page shows.</summary>
    internal string RoleShown { get; private set; } = "";

    /// <summary>The discreet hint under the role line ("" when there is none).</summary>
    internal string RoleHelpShown { get; private set; } = "";

    internal Button DangerButton { get; private set; } = null!;
    internal Button LeaveButton { get; private set; } = null!;
    /// <summary>
    /// Replaced on every registry reload, so a held reference waits only for the load it came from.
    /// </summary>
    internal System.Threading.Tasks.Task Ready { get; private set; }
    /// <summary>
    /// Set when the danger button is clicked, to the remove or leave request's task.
    /// </summary>
    internal System.Threading.Tasks.Task<bool>? Exit { get; private set; }
    internal const string CoworkingPointerText =
        "Your coworking, the computers of the project and its managers are in the project's Coworking tab.";
    internal const string CoworkingPointerLink = "Open the Coworking tab";

    public SettingsView(IWorkspaceService svc, string project) : this(svc, project, null) { }
    public SettingsView(IWorkspaceService svc, string project, ICoworkingPrefService? coworking) : this(svc, project, coworking, null) { }

    public SettingsView(IWorkspaceService svc, string project, ICoworkingPrefService? coworking, INavigator? nav)
    {
        _svc = svc;
        // A null project becomes "", so texts and service calls always get a string.
        _project = project ?? "";
        _cw = coworking;
        _nav = nav;
        Tag = "settings";
        Render();
        Ready = Load();
        // A registry change refreshes the view.
        AttachedToVisualTree += (s, e) => { GalsaTra.App.Services.Background.ShellBackgroundSignals.RegistryChanged -= OnRegistryChanged; GalsaTra.App.Services.Background.ShellBackgroundSignals.RegistryChanged += OnRegistryChanged; };
        // Attaching unsubscribes before it subscribes, so attaching again adds no second handler.
        // Detaching unsubscribes, so a removed page stops reloading.
        DetachedFromVisualTree += (s, e) => GalsaTra.App.Services.Background.ShellBackgroundSignals.RegistryChanged -= OnRegistryChanged;
    }

    /// <summary>
    /// Load and its Render run through a UI-thread post, whatever thread raises the signal.
    /// </summary>
    private void OnRegistryChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() => Ready = Load());

    private async System.Threading.Tasks.Task Load()
    {
        // Any failure leaves _info null, which Render shows as "Checking…" with no hint and no
        // exit.
        try { _info = await _svc.GetProjectAsync(_project); } catch { _info = null; }
        try { _prefs = await _svc.GetSettingsAsync(_project); }
        catch (System.Exception ex) { _prefs = new SettingsData { Ok = false, Error = ex.Message }; }
        // The coworking preference is fetched only when a service was given.
        if (_cw != null)
        {
            try { _cwPref = await _cw.GetAsync(_project); }
            catch (System.Exception ex) { _cwPref = CoworkingPref.Failed(ex.Message, "exception", 0); }
        }
        Render();
    }

    /// <summary>The exit the page offers, read from the project's role.</summary>
    internal ProjectExit Offered => ProjectExitRules.ExitFor(_info?.Ok == true, _info?.IsOwner == true, _info?.RoleKnown == true, _info != null ? _info.Role : "", _info == null || _info.Registered);

    /// <summary>
    /// Before layout, Bounds.Width is 0, so 800 is used; that width is wide and side by side.
    /// </summary>
    private double W => Bounds.Width > 0 ? Bounds.Width : 800;

    /// <summary>
    /// Rerenders only when a threshold is crossed. For example, 600 to 480 stays narrow for facts
    /// but crosses the danger row's 490, so it rerenders when a danger row exists.
    /// </summary>
    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // the danger row changes side by side <-> vertical across the width threshold
        if ((e.PreviousSize.Width < 640) != (e.NewSize.Width < 640)
            || (DangerButton != null && SideBySide(e.PreviousSize.Width) != SideBySide(e.NewSize.Width)))
            Render();
    }

    // The danger button sits beside its text when the width holds the minimum text column,
    // the minimum button column and the gap between them.
    private const double TextColumnMin = 300, ButtonColumnMin = 160, ColumnGap = 30;
    /// <summary>
    /// With 160 and 30 taken off, the text column needs 300, so this is true for w of 490 or more.
    /// </summary>
    private static bool SideBySide(double w) => w - ButtonColumnMin - ColumnGap >= TextColumnMin;

    private void Render()
    {
        // Everything is rebuilt, so controls from the previous render are dropped.
        Children.Clear();
        double w = W;

        var help = WsUi.Para("How GalsaTra behaves for this project. Connected systems are in Connections; what agents must always follow is in Rules.", 14, GalsaTra.App.Theme.Tokens.Muted);
        help.MinHeight = 40;
        help.VerticalAlignment = VerticalAlignment.Center;
        var helpBox = new Border { MinHeight = 40, Child = help, Margin = new Avalonia.Thickness(0, 0, 0, 36) };
        help.MinHeight = 0; // kept on the Border only, not doubled
        Children.Add(helpBox);

        // ---- Project ----
        Section("Project");
        Fact("Project address", _project, "Used as this project's canonical display address.", w, 16);
        var exit = Offered;
        // An unregistered local folder has no role recorded anywhere, so the page says so.
        var localOnly = _info != null && _info.Ok && !_info.Registered;
        // The local-only flag goes in negated, as the registered argument.
        RoleShown = _info == null ? "Checking…" : WsText.YourRoleText(exit, _info.Role, !localOnly);
        // The hint is empty while loading, the unregistered note for local-only projects, and the
        // no-role note when no exit is offered.
        RoleHelpShown = _info == null ? "" : localOnly ? "This project is not registered on the GalsaTra server."
            : exit == ProjectExit.None ? "The GalsaTra server has not given your account a role in this project yet. Remove project and Leave project appear here once it does." : "";
        Fact("Your role", RoleShown, RoleHelpShown, w, 48);

        // ---- Notifications ----
        Section("Notifications");
        var sub = WsUi.Para("Choose which news from this project shows a notification.", 14, GalsaTra.App.Theme.Tokens.Muted);
        sub.Margin = new Avalonia.Thickness(0, 0, 0, 10);
        Children.Add(sub);
        // Boxes are editable only after a successful load that allows editing; before the load all
        // are disabled.
        bool canEdit = _prefs != null && _prefs.Ok && _prefs.Editable;
        NotifyBoxes.Clear();
        // One checkbox per category, in the contract's order.
        foreach (var cat in SettingsData.NotifyCategories)
        {
            // c is the category that this box's save handler captures.
            var c = cat;
            // Without a successful load each box shows its category default; otherwise it shows
            // the loaded setting.
            bool on = _prefs == null || !_prefs.Ok ? SettingsData.NotifyDefault(c) : _prefs.NotifyOn(c);
            var box = new WsCheckbox(WsText.NotifyLabel(c), on);
            box.IsEnabled = canEdit;
            // A failed save rolls the box back.
            box.Changed += async v => { bool ok; try { var r = await _svc.SetNotifyAsync(_project, c, v); ok = r != null && r.Ok; } catch (System.Exception) { ok = false; } if (!ok) box.IsChecked = !v; };
            // NotifyBoxes was cleared above, so after the loop it holds only this render's boxes.
            NotifyBoxes[c] = box;
            Children.Add(box);
            var note = WsUi.Para(WsText.NotifyHint(c), 13, GalsaTra.App.Theme.Tokens.Muted);
            note.Margin = new Avalonia.Thickness(HintIndent, 0, 0, 10);
            Children.Add(note);
        }
        // Notifications is the first category's box from this render.
        Notifications = NotifyBoxes[SettingsData.NotifyCategories[0]];
        // After a failed load with a message, the report is that message in the danger colour. A
        // failed load with an empty Error shows the usual text, still in the danger colour.
        var report = WsUi.Para(_prefs != null && !_prefs.Ok && !string.IsNullOrEmpty(_prefs.Error)
            ? _prefs.Error
            : "These choices are shared by everyone who manages the project. Only the news you tick counts in the numbers next to the project's tabs, in its number in Projects and on the GalsaTra taskbar icon; with at least one on, a dot shows when someone else is working.",
            13, _prefs != null && !_prefs.Ok ? GalsaTra.App.Theme.Tokens.Danger : GalsaTra.App.Theme.Tokens.Muted);
        report.Margin = new Avalonia.Thickness(HintIndent, 0, 0, 0);
        Children.Add(report);
        // The extra line shows only after a successful load with non-empty WindowsOffLine text.
        if (_prefs != null && _prefs.Ok && _prefs.WindowsOffLine.Length > 0)
        {
            var truncated = WsUi.Para(_prefs.WindowsOffLine, 13, GalsaTra.App.Theme.Tokens.Text);
            truncated.Margin = new Avalonia.Thickness(HintIndent, 4, 0, 0);
            Children.Add(truncated);
        }
        // The last child is the report or the WindowsOffLine line. Its top margin is kept, its
        // left is set to HintIndent and its bottom gets the 48 section gap.
        Children[Children.Count - 1].Margin = new Avalonia.Thickness(HintIndent, Children[Children.Count - 1].Margin.Top, 0, 48);

        // ---- Coworking (the control lives on its own tab) ----
        RenderCoworking();

        // ---- danger action, last ----
        DangerButton = null!;
        // Both are reset so no button from an earlier render stays reachable. Leave sets both
        // properties; Remove leaves LeaveButton null.
        LeaveButton = null!;
        if (exit == ProjectExit.Remove) DangerButton = DangerRow(remove: true, w);
        else if (exit == ProjectExit.Leave) { LeaveButton = DangerRow(remove: false, w); DangerButton = LeaveButton; }
    }

    private void RenderCoworking()
    {
        CoworkingPointer = null!;
        // The section is skipped without a service, or when the preference is NotOffered. While
        // _cwPref is still null the pointer shows.
        if (_cw == null || (_cwPref != null && _cwPref.NotOffered)) return;
        Section("Coworking");
        // The switch lives on the Coworking tab; Settings only points to it.
        var box = new StackPanel { Tag = "coworking-pointer", Margin = new Avalonia.Thickness(0, 0, 0, 48) };
        box.Children.Add(WsUi.Para(CoworkingPointerText, 14, GalsaTra.App.Theme.Tokens.Muted));
        // The link's handler captures these copies; without a navigator, clicking does nothing.
        var nav = _nav; var proj = _project;
        var link = new WsLink(CoworkingPointerLink, () => { if (nav != null) ProjectPages.Open(nav, ProjectPages.Coworking, proj); })
        { Margin = new Avalonia.Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        box.Children.Add(link);
        CoworkingPointer = box;
        Children.Add(box);
    }

    private void Section(string title)
    {
        var header = WsUi.SectionHeader(title);
        header.Margin = new Avalonia.Thickness(0, 0, 0, 16);
        Children.Add(header);
    }

    /// <summary>
    /// Below 640 pixels the grid has one column with label and value in two rows; otherwise the
    /// label sits in a 180-pixel column.
    /// </summary>
    private void Fact(string label, string value, string help, double w, double bottomGap)
    {
        // A fixed label column pushes the value column off screen at the narrow width, so under
        // the narrow threshold the label sits above its value.
        bool narrow = w < 640;
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(narrow ? "*" : LabelColumn + ",*"),
            Margin = new Avalonia.Thickness(0, 0, 0, bottomGap),
            Tag = "fact:" + label,
        };
        var l = WsUi.Line(label, 14, GalsaTra.App.Theme.Tokens.Muted);
        l.MinHeight = 22;
        // The right gap applies only when the label is beside its value.
        l.Margin = new Avalonia.Thickness(0, 0, narrow ? 0 : 10, 0);
        grid.Children.Add(l);
        var valueBox = new StackPanel();
        var v = WsUi.Para(value, 14, GalsaTra.App.Theme.Tokens.Heading, GalsaTra.App.Theme.Tokens.MediumWeight, 3);
        v.MinHeight = 22; // an empty value keeps its line
        valueBox.Children.Add(v);
        // An empty help string adds no line, so a fact with "" shows only its value.
        if (!string.IsNullOrEmpty(help)) valueBox.Children.Add(WsUi.Para(help, 13, GalsaTra.App.Theme.Tokens.Muted));
        if (narrow) { grid.RowDefinitions = new RowDefinitions("Auto,Auto"); Grid.SetRow(valueBox, 1); }
        else Grid.SetColumn(valueBox, 1);
        grid.Children.Add(valueBox);
        Children.Add(grid);
    }

    /// <summary>
    /// Clicking stores the request task in Exit and passes this view along with the project.
    /// </summary>
    private Button DangerRow(bool remove, double w)
    {
        Section(remove ? "Delete project" : "Leave project");
        var btn = WsUi.PrimaryButton(remove ? "Remove project" : "Leave project",
            () => Exit = remove ? _svc.RequestRemoveProject(_project, this) : _svc.RequestLeaveProject(_project, this), danger: true);
        var text = WsUi.Para(remove
                ? "Remove this project from GalsaTra. Remote files, databases and hosting are not deleted."
                : "Leave this project. You lose access through GalsaTra; the owner can invite you again.",
            14, GalsaTra.App.Theme.Tokens.Text);
        // Side by side from 490 pixels up, the threshold OnSizeChanged watches.
        if (SideBySide(w))
        {
            // The button stays at its natural width on the right.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Avalonia.Thickness(0, 0, 30, 0);
            row.Children.Add(text);
            Grid.SetColumn(btn, 1);
            row.Children.Add(btn);
            Children.Add(row);
        }
        else
        {
            var stack = new StackPanel();
            stack.Children.Add(text);
            // The vertical stack is as wide as the viewport, so the button is left-aligned
            // instead of stretched.
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Margin = new Avalonia.Thickness(0, 15, 0, 0);
            stack.Children.Add(btn);
            Children.Add(stack);
        }
        return btn;
    }
}
