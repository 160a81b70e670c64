/*
 * Builds the performance section of the account pages in Avalonia: two checkboxes that switch
 * measurement of agent workload, their help lines, a note line and a link to an explanation
 * dialog. PerformanceDiagnosticsModel.Of turns the stored WorkloadDiagnosticsOption and a
 * supported flag into the starting state and texts, and PerformanceDiagnosticsRow builds its
 * controls from that model. Every click writes the option, reads it back and compares the two, and
 * the model is rebuilt after each save. PerformanceDiagnosticsTexts holds the wording that the row
 * and the explanation dialog share.
 */
using GalsaTra.App.Theme;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// Which checkboxes of the performance section are clickable. Off when this executable has no
/// measurement for this operating system: such a client shows them disabled. See
/// <see cref="PerformanceDiagnosticsRow.Model"/>.
/// </summary>
public sealed class PerformanceDiagnosticsModel
{
    /// <summary>True when this build can measure on this operating system. False disables both
    /// boxes and puts a note under them.</summary>
    public bool Supported { get; private set; }

    /// <summary>The value each box starts from. While <see cref="Supported"/> is false these are
    /// fixed off, because a stored <c>true</c> must not appear as if it were in effect.</summary>
    public bool WorkUnitsChecked { get; private set; }
    public bool FootprintChecked { get; private set; }

    /// <summary>Same as <see cref="Supported"/>.</summary>
    public bool BoxesEnabled => Supported;

    public string WorkUnitsTitle => "Measure GalsaTra work units";
    public string FootprintTitle => "Measure broader agent-session footprint";
    public string WorkUnitsHelp =>
        "Measures how much CPU, memory and disk the commands run by agents in a GalsaTra session use, "
        + "to find work that could later be shared with other computers. Prompts, file contents, "
        + "command lines and passwords are never collected.";
    public string FootprintHelp =>
        "Also measures the agent app itself and its helper processes for the whole session. Off unless you turn it on.";

    /// <summary>Under the checkboxes: why this operating system measures nothing, in one
    /// sentence. The status text of the row can replace it. "" for a supported client.</summary>
    public string Note { get; private set; }

    /// <summary>
    /// Unsupported: both boxes are false and the note is set, whatever the option holds. Supported:
    /// the note is empty and the boxes take the option's values, starting at work units on and
    /// footprint off when the option is null.
    /// </summary>
    public static PerformanceDiagnosticsModel Of(WorkloadDiagnosticsOption? option, bool supported)
    {
        var m = new PerformanceDiagnosticsModel { Supported = supported, Note = supported ? "" : "Not available on this operating system in this version." };
        if (supported)
        {
            var work = true;
            var foot = false;
            // If reading the option throws, a value read before the throw is kept and the rest
            // stay at their defaults.
            try { if (option != null) { work = option.MeasureWorkUnits; foot = option.MeasureSessionFootprint; } }
            catch { /* keep the defaults for the boxes (work units on, footprint off) */ }
            m.WorkUnitsChecked = work;
            m.FootprintChecked = foot;
        }
        return m;
    }
}

/// <summary>
/// The checkboxes of the performance section: one for measuring the commands an agent runs in a
/// GalsaTra session, one more for the agent-session footprint, and a link under them that opens
/// <see cref="WorkloadCollectedDialog"/>.
/// <para>Checking or unchecking a box saves it to the diagnostics option at once; when the
/// saved value does not read back, the box returns to it and a note says so.</para>
/// </summary>
public sealed class PerformanceDiagnosticsRow : StackPanel
{
    /// <summary>
    /// May be null; Save then writes nothing, so a supported row's boxes can still be clicked but
    /// no choice is stored.
    /// </summary>
    private readonly WorkloadDiagnosticsOption? _option;
    private readonly bool _supported;
    /// <summary>
    /// True while Save is itself setting a box back, so any CheckedChanged raised by that does not
    /// start a second save.
    /// </summary>
    private bool _applying;

    public SnCheckBox WorkUnitsBox { get; private set; }
    public SnCheckBox FootprintBox { get; private set; }
    public TextBlock WorkUnitsHelpBlock { get; private set; }
    public TextBlock FootprintHelpBlock { get; private set; }
    public TextBlock NoteBlock { get; private set; }
    public TextLink WhatIsCollectedLink { get; private set; }

    /// <summary>
    /// Replaced after each save by a model read fresh from the option.
    /// </summary>
    public PerformanceDiagnosticsModel Model { get; private set; }

    /// <summary>The dialog most recently opened by <see cref="WhatIsCollectedLink"/>, if any, for
    /// tests.</summary>
    public WorkloadCollectedDialog? LastExplanation { get; private set; }

    /// <summary>
    /// supported is kept so that Save and the dialog use the same answer the model was built from.
    /// </summary>
    public PerformanceDiagnosticsRow(WorkloadDiagnosticsOption? option, bool supported)
    {
        _option = option;
        _supported = supported;
        Orientation = Orientation.Vertical;
        Spacing = 0;
        Model = PerformanceDiagnosticsModel.Of(option, supported);

        // Both boxes are enabled or disabled together, by whether this build can measure on this
        // system.
        WorkUnitsBox = new SnCheckBox(Model.WorkUnitsTitle, Model.WorkUnitsChecked) { IsEnabled = Model.BoxesEnabled };
        WorkUnitsHelpBlock = Help(Model.WorkUnitsHelp);
        // Top margins of 14 set the second box, the note and the link apart from what is above
        // them.
        FootprintBox = new SnCheckBox(Model.FootprintTitle, Model.FootprintChecked) { IsEnabled = Model.BoxesEnabled, Margin = new(0, 14, 0, 0) };
        FootprintHelpBlock = Help(Model.FootprintHelp);
        NoteBlock = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 0) };
        WhatIsCollectedLink = new TextLink(PerformanceDiagnosticsTexts.WhatIsCollected) { Margin = new(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Each click opens a new dialog; the returned dialog is ignored here.
        WhatIsCollectedLink.Clicked += () => OpenExplanation();

        Children.Add(WorkUnitsBox);
        Children.Add(WorkUnitsHelpBlock);
        Children.Add(FootprintBox);
        Children.Add(FootprintHelpBlock);
        Children.Add(NoteBlock);
        Children.Add(WhatIsCollectedLink);

        // The handlers are attached only after both boxes exist with their starting values, so
        // setting those values never reaches Save. The lambdas run only after Save's null check on
        // _option has passed.
        WorkUnitsBox.CheckedChanged += () => Save(WorkUnitsBox, v => _option!.MeasureWorkUnits = v, () => _option!.MeasureWorkUnits);
        FootprintBox.CheckedChanged += () => Save(FootprintBox, v => _option!.MeasureSessionFootprint = v, () => _option!.MeasureSessionFootprint);
        // An empty note hides the block, so a supported client shows no note line.
        ShowNote(Model.Note);
    }

    private static TextBlock Help(string t) => new()
    {
        Text = t ?? "", FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted),
        TextWrapping = TextWrapping.Wrap,
        // aligned with the box's own text, below its label
        Margin = new(28, 4, 0, 0),
    };

    /// <summary>
    /// A null or empty text hides the block instead of leaving a blank line.
    /// </summary>
    private void ShowNote(string t) { NoteBlock.Text = t ?? ""; NoteBlock.IsVisible = !string.IsNullOrEmpty(t); }

    /// <summary>
    /// write stores the box's value and read gets the stored value back. Example: a box is checked,
    /// but the value reads back false or the write throws; the box is set back to unchecked and
    /// SaveFailed shows. A matching read restores the model's note, which also clears an earlier
    /// failure note.
    /// </summary>
    private void Save(SnCheckBox box, Action<bool> write, Func<bool> read)
    {
        if (_applying || !_supported || _option == null) return;
        // wasApplied starts equal to want, so only a read-back that differs, or a throw, counts as
        // a failure.
        var want = box.IsChecked;
        var wasApplied = want;
        try { write(want); wasApplied = read(); }
        catch { wasApplied = !want; }
        if (wasApplied != want)
        {
            _applying = true;
            // finally clears the flag even if setting the box throws, so later clicks are saved
            // again.
            try { box.IsChecked = wasApplied; }
            finally { _applying = false; }
            ShowNote(PerformanceDiagnosticsTexts.SaveFailed);
        }
        else ShowNote(Model.Note);
        // Rebuilt from the option rather than from the box, so the model follows what was stored.
        Model = PerformanceDiagnosticsModel.Of(_option, _supported);
    }

    /// <summary>Opens the explanation of what is collected over this row.</summary>
    public WorkloadCollectedDialog OpenExplanation()
    {
        // The dialog is told whether measurement is supported here.
        var dlg = new WorkloadCollectedDialog(_supported);
        LastExplanation = dlg;
        dlg.ShowOver(this);
        return dlg;
    }
}

/// <summary>
/// Wording of the performance section and the explanation dialog it links to. One list here,
/// so the places that show it can never say different things.
/// </summary>
public static class PerformanceDiagnosticsTexts
{
    public const string SectionText =
        "How GalsaTra measures the work that agents run on this computer.";

    /// <summary>The link under both checkboxes; opens <see cref="WorkloadCollectedDialog"/>.</summary>
    public const string WhatIsCollected = "What is collected?";

    /// <summary>Shown under the checkboxes when the choice could not be saved.</summary>
    public const string SaveFailed =
        "The choice could not be saved: GalsaTra's data folder cannot be written now. Try again.";

    public const string DialogTitle = "What is collected";

    public const string Intro =
        "When an agent runs a command in a GalsaTra session, GalsaTra measures how much that "
        + "work costs this computer. It measures numbers, not content.";

    public const string MeasuredTitle = "What is measured";

    public const string FootprintNote =
        "With \"Measure broader agent-session footprint\" on, the same measurements are also taken "
        + "for the agent app, the GalsaTra bridge and their helper processes, for the whole session.";

    public const string NeverTitle = "What never leaves this computer";

    public const string IdentityTitle = "How this computer appears";
    public const string IdentityText =
        "The GalsaTra server keeps only a pseudonym of this computer. People in a project see a "
        + "different pseudonym in each project, never the name of the computer.";

    public const string KeptTitle = "How long it is kept";
    public const string KeptText =
        "The samples taken every second stay in this computer's memory and are never written down. "
        + "Measurements not yet sent wait on this computer, encrypted, for at most 24 hours. On the "
        + "server, measurements every 10 seconds and every minute are kept for 90 days; the summary "
        + "of each run and the totals of each kind of work for at least 24 months.";

    /// <summary>
    /// The one sentence shown when this operating system has no measurement.
    /// </summary>
    public const string NotSupportedNote =
        "On this operating system GalsaTra does not measure anything in this version.";

    /// <summary>
    /// Each entry is a full sentence naming one kind of measurement and what it covers.
    /// </summary>
    public static readonly string[] Measured =
    {
        "Processor (CPU): how much processor time the command and the programs it starts use, and how busy the whole computer is.",
        "Memory: the most memory the command uses, and how much memory the computer has free.",
        "Disk: how much the command reads and writes.",
        "Duration: when the command starts and ends, and how long it takes.",
        "Outcome: whether it succeeds, fails or is cancelled, and its exit code.",
        "State of the computer: total processor load, free memory, whether it is on battery and whether someone is using it.",
        "The kind of work, for example tests or a build, and the names of the programs involved, such as php or git, without their folders.",
        "About this computer, every minute, also when no agent is working: free memory, processor load, whether it is in use or on battery, the type and speed of its network connection, whether a VPN is active, and how quickly the GalsaTra server answers.",
        "Once, and again when they change: the operating system, the number of processor cores, the memory, the type of system disk and its free space, the versions of the development tools found (such as .NET, PHP, Python, Node and Git), whether WSL or Hyper-V are available, and the graphics card.",
    };

    /// <summary>
    /// Short phrases, unlike the full sentences of Measured.
    /// </summary>
    public static readonly string[] Never =
    {
        "Prompts and the agent's answers",
        "File contents",
        "Command lines and their arguments",
        "Passwords, tokens and keys",
        "Environment variables, the clipboard and window titles",
        "Email addresses, and the paths and addresses of your files and sites",
    };
}
