/*
 * Builds the coworking section as a vertical stack of Avalonia controls bound to an
 * AgentCapacityOption: pause, running tasks with cancel buttons, the detected providers and their
 * checkboxes, billing text, the hours and concurrency dropdowns, and an error note. Every control
 * change goes through Save, which writes to the option, reads the value back to confirm it and
 * shows the note on a mismatch. Save then calls Refresh, which re-applies the stored values to the
 * checkboxes. Refresh sets _applying so that the change events it triggers do not loop back into
 * Save. The running list comes from a callback and is rebuilt on demand and after each cancel, and
 * the controls are exposed as properties so tests can inspect them.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Services.AgentHost;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// The Account &gt; General section for coworking, built from code.</summary>
public sealed class AgentCapacityRow : StackPanel
{
    private readonly AgentCapacityOption _o;
    private readonly System.Collections.Generic.IReadOnlyList<DetectedProvider> _providers;
    private readonly System.Func<System.Collections.Generic.IReadOnlyList<RunningCoworkingTask>>? _running;
    private readonly System.Func<string, bool>? _cancel;
    /// <summary>
    /// True only while Refresh pushes stored values into the checkboxes. Save returns early during
    /// that time, so these programmatic updates are not written back.
    /// </summary>
    private bool _applying;

    public SnCheckBox PauseBox { get; }
    public StackPanel RunningPanel { get; }
    public System.Collections.Generic.List<Button> CancelButtons { get; }
        = new System.Collections.Generic.List<Button>();
    public System.Collections.Generic.List<TextBlock> ProviderLines { get; }
        = new System.Collections.Generic.List<TextBlock>();
    public SnCheckBox ClaudeBox { get; }
    public SnCheckBox CodexBox { get; }
    public TextBlock BillingText { get; }
    public FilterDropdown HoursDropdown { get; }
    public FilterDropdown TasksDropdown { get; }
    public TextBlock NoteBlock { get; }

    public AgentCapacityRow(
        AgentCapacityOption option,
        System.Collections.Generic.IReadOnlyList<DetectedProvider> providers,
        System.Func<System.Collections.Generic.IReadOnlyList<RunningCoworkingTask>>? running = null,
        System.Func<string, bool>? cancel = null)
    {
        // A null option gives an in-memory one, and null providers give an empty list, which
        // leaves both provider checkboxes disabled.
        _o = option ?? new AgentCapacityOption(null);
        _providers = providers ?? new System.Collections.Generic.List<DetectedProvider>();
        _running = running;
        _cancel = cancel;
        Orientation = Orientation.Vertical;
        Spacing = 0;
        // The initial state comes from the option. The Refresh at the end of the constructor
        // applies it again, this time together with provider availability.
        PauseBox = new SnCheckBox(AgentCapacityTexts.PauseTitle, _o.Paused);
        PauseBox.CheckedChanged += () => Save(() => _o.Paused = PauseBox.IsChecked,
            () => _o.Paused == PauseBox.IsChecked);
        Children.Add(PauseBox);
        Children.Add(Help(AgentCapacityTexts.PauseHelp, 28));
        Children.Add(Label(AgentCapacityTexts.RunningLabel, 18));
        RunningPanel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6,
            Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        Children.Add(RunningPanel);
        // RunningPanel must exist before this call, because RefreshRunning clears it and fills it.
        RefreshRunning();
        Children.Add(Label(AgentCapacityTexts.ProvidersLabel, 18));
        var claude = System.Linq.Enumerable.FirstOrDefault(_providers, p => p.Provider == "CLAUDE_CODE");
        var codex = System.Linq.Enumerable.FirstOrDefault(_providers, p => p.Provider == "CODEX");
        // There are always two lines in a fixed order, Claude Code then Codex, whatever the order
        // or extra entries of the providers list. The first match for each id wins.
        foreach (var p in new[] { claude, codex })
        {
            // A provider absent from the list shows as "?: not found".
            var row = p ?? new DetectedProvider { DisplayName = "?", Found = false };
            var line = Help(AgentCapacityTexts.ProviderLine(row), 0);
            ProviderLines.Add(line);
            Children.Add(line);
        }
        ClaudeBox = new SnCheckBox(AgentCapacityTexts.UseClaude, _o.ClaudeEnabled)
        { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        CodexBox = new SnCheckBox(AgentCapacityTexts.UseCodex, _o.CodexEnabled)
        { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        ClaudeBox.CheckedChanged += () => Save(() => _o.ClaudeEnabled = ClaudeBox.IsChecked,
            () => _o.ClaudeEnabled == ClaudeBox.IsChecked);
        CodexBox.CheckedChanged += () => Save(() => _o.CodexEnabled = CodexBox.IsChecked,
            () => _o.CodexEnabled == CodexBox.IsChecked);
        Children.Add(ClaudeBox);
        Children.Add(CodexBox);
        Children.Add(Label(AgentCapacityTexts.BillingLabel, 18));
        BillingText = Help(AgentCapacityTexts.BillingText, 0);
        Children.Add(BillingText);
        Children.Add(Label(AgentCapacityTexts.WhenLabel, 18));
        HoursDropdown = new FilterDropdown(AgentCapacityTexts.WhenLabel)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 6, 0, 0)
        };
        HoursDropdown.SetOptions(new[]
        {
            Kv(AgentCapacityOption.HoursAny, AgentCapacityTexts.AnyTime),
            Kv(AgentCapacityOption.HoursWork, AgentCapacityTexts.WorkingHours),
            Kv(AgentCapacityOption.HoursOutside, AgentCapacityTexts.OutsideHours)
        }, _o.HoursKey);
        // The read-back compares against the normalised stored key, so an unknown key shows the
        // save-failed note.
        HoursDropdown.Changed += k => Save(() => _o.HoursKey = k, () => _o.HoursKey == k);
        Children.Add(HoursDropdown);
        Children.Add(Label(AgentCapacityTexts.TasksLabel, 14));
        TasksDropdown = new FilterDropdown(AgentCapacityTexts.TasksLabel)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Avalonia.Thickness(0, 6, 0, 0)
        };
        TasksDropdown.SetOptions(System.Linq.Enumerable
            .Select(AgentCapacityOption.TaskChoices, n => Kv(n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                n.ToString(System.Globalization.CultureInfo.InvariantCulture))),
            _o.MaxConcurrentTasks.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // If int.Parse throws, Save catches it and reports the choice as not stored. The keys are
        // the TaskChoices strings.
        TasksDropdown.Changed += k => Save(() => _o.MaxConcurrentTasks
                = int.Parse(k, System.Globalization.CultureInfo.InvariantCulture),
            () => _o.MaxConcurrentTasks.ToString(System.Globalization.CultureInfo.InvariantCulture) == k);
        Children.Add(TasksDropdown);
        NoteBlock = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Tokens.Danger),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 14, 0, 0),
            IsVisible = false
        };
        Children.Add(NoteBlock);
        // Runs once all controls exist. It also disables the checkbox of any provider that was not
        // found.
        Refresh();
    }

    private static System.Collections.Generic.KeyValuePair<string, string> Kv(string k, string v) => new(k, v);

    private static TextBlock Label(string t, double top) => new()
    {
        Text = t, FontSize = 14, FontWeight = FontWeight.Medium,
        Foreground = new SolidColorBrush(Tokens.Text, 1),
        Margin = new Avalonia.Thickness(0, top, 0, 0)
    };

    private static TextBlock Help(string t, double left) => new()
    {
        Text = t ?? "",
        FontSize = 13,
        Foreground = new SolidColorBrush(Tokens.Muted),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Avalonia.Thickness(left, 4, 0, 0)
    };

    /// <summary>Rebuilds the list of tasks running on this computer.</summary>
    public void RefreshRunning()
    {
        RunningPanel.Children.Clear();
        CancelButtons.Clear();
        System.Collections.Generic.IReadOnlyList<RunningCoworkingTask>? tasks = null;
        // A callback that throws or is missing is treated as an empty list.
        try { tasks = _running?.Invoke(); } catch { /* a screen that cannot read it shows nothing running */ }
        if (tasks is null || tasks.Count == 0)
        {
            RunningPanel.Children.Add(Help(AgentCapacityTexts.NothingRunning, 0));
            return;
        }
        foreach (var t in tasks)
        {
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // Example: a task with title T requested by R shows "T  -  requested by R". With no
            // title, the task id is shown instead.
            var label = new TextBlock
            {
                Text = (t.Title ?? t.TaskId) + (string.IsNullOrEmpty(t.RequestedBy)
                    ? "" : "  -  requested by " + t.RequestedBy),
                FontSize = 14,
                Foreground = new SolidColorBrush(Tokens.Text, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            line.Children.Add(label);
            var cancel = new Button { Content = AgentCapacityTexts.Cancel };
            cancel.Classes.Add("default");
            // The id is captured per iteration so that each button's handler cancels its own task.
            var id = t.TaskId;
            cancel.Click += (_, _) =>
            {
                // Cancel errors are swallowed. The rebuild afterwards shows whatever the callback
                // now reports.
                try { _cancel?.Invoke(id!); }
                catch { /* the list is rebuilt either way */ }
                RefreshRunning();
            };
            CancelButtons.Add(cancel);
            line.Children.Add(cancel);
            RunningPanel.Children.Add(line);
        }
    }

    private void Refresh()
    {
        _applying = true;
        try
        {
            var hasClaude = System.Linq.Enumerable.Any(_providers,
                p => p.Provider == "CLAUDE_CODE" && p.Found);
            var hasCodex = System.Linq.Enumerable.Any(_providers,
                p => p.Provider == "CODEX" && p.Found);
            ClaudeBox.IsEnabled = hasClaude;
            CodexBox.IsEnabled = hasCodex;
            // A provider that was not found shows unchecked even when the option has it enabled.
            // The stored choice itself is left unchanged.
            ClaudeBox.IsChecked = hasClaude && _o.ClaudeEnabled;
            CodexBox.IsChecked = hasCodex && _o.CodexEnabled;
            PauseBox.IsChecked = _o.Paused;
        }
        finally { _applying = false; }
    }

    private void Save(System.Action write, System.Func<bool> readBack)
    {
        if (_applying) { return; }
        bool stored;
        // The read-back catches a write the option swallowed: if the stored value differs from the
        // control, stored is false.
        try { write(); stored = readBack(); }
        catch { stored = false; }
        // The note is cleared on success and shows the failure text otherwise.
        NoteBlock.Text = stored ? "" : AgentCapacityTexts.SaveFailed;
        NoteBlock.IsVisible = !stored;
        // Resets the checkboxes, but not the dropdowns, to what is stored, so a failed checkbox
        // write snaps the box back.
        Refresh();
    }

    /// <summary>
    /// Yields text only from direct children: text blocks, checkbox automation names and dropdown
    /// text. The task lines nested inside RunningPanel are not included.
    /// </summary>
    public System.Collections.Generic.IEnumerable<string> Texts()
    {
        foreach (Control child in Children)
        {
            if (child is TextBlock t) { yield return t.Text; }
            if (child is SnCheckBox c) { yield return Avalonia.Automation.AutomationProperties.GetName(c); }
            if (child is FilterDropdown d) { yield return d.Text; }
        }
    }
}
