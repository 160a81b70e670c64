/*
 * Builds a settings control that pairs a checkbox with a note and drives both from an
 * IMcpRegistrationSwitch. The constructor seeds the box, attaches the change handler and calls
 * Refresh, which re-reads the switch to set the box, lock it under an environment override and
 * pick the note. A user toggle goes to Set; a false result or exception flips the box back and
 * prefixes the note with the save failure.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;
using GalsaTra.Core;

namespace GalsaTra.App.Areas.Account;

/// The MCP switch's user-facing label and notes.
public static class McpRegistrationTexts
{
    /// The checkbox label.
    public const string Label = "Register GalsaTra for Claude Code and Codex";

    /// The on-state note: what goes in the two per-user configurations, and the two limits (only GalsaTra's own
    /// entry is ever touched; a removed entry stays removed).
    public const string NoteOn =
        "GalsaTra adds its MCP server to Claude Code and Codex on this computer and keeps its own entry up to date. "
        + "It never changes an entry that is not GalsaTra's, and an entry you remove stays removed.";

    /// The off-state note: the switch removes nothing.
    public const string NoteOff =
        "GalsaTra does not add or change anything in Claude Code or Codex. An entry that is already there stays as it is.";

    /// Put in front of the on/off note when the last change could not be saved.
    public const string SaveFailed =
        "The choice could not be saved: GalsaTra's data folder cannot be written now. Try again.";

    /// The tail added to the on-state note for the configurations the user removed GalsaTra from.
    public static string NoteDeclined(int n) => n == 1
        ? " You removed GalsaTra from one configuration, so it is not added back there: turn this off and on to register it there again."
        : " You removed GalsaTra from " + n + " configurations, so it is not added back there: turn this off and on to register it there again.";

    /// The note when an environment variable turned it off: no in-app control can change that, so the note says
    /// where the setting comes from.
    public static string NoteEnvironmentOff(string why) =>
        "Turned off by " + (why ?? "the environment") + ". Remove the variable and restart GalsaTra to change it here.";
}

/// <summary>The MCP switch: one checkbox (<see cref="McpRegistrationTexts.Label"/>) plus a note. The checkbox
/// state is applied through <see cref="IMcpRegistrationSwitch.Set"/>.</summary>
public sealed class McpRegistrationOption : StackPanel
{
    private readonly IMcpRegistrationSwitch _sw;
    private readonly SnCheckBox _box;
    private readonly TextBlock _note;
    /// <summary>
    /// True while code itself writes IsChecked, so any CheckedChanged raised by that write is
    /// ignored by OnChanged instead of calling Set again.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Set only by OnChanged, so the SaveFailed prefix survives every later Refresh until a toggle
    /// succeeds.
    /// </summary>
    private bool _failed;

    public McpRegistrationOption() : this(new CoreMcpRegistrationSwitch()) { }

    /// Over an injected switch.
    public McpRegistrationOption(IMcpRegistrationSwitch sw)
    {
        _sw = sw ?? new CoreMcpRegistrationSwitch();
        Orientation = Orientation.Vertical;
        Spacing = 4;

        bool on;
        // An environment override forces the box unchecked whatever the stored value is.
        try { on = _sw.EnvironmentOff == null && _sw.On; }
        catch { on = true; } // can't read the state -> default-on

        _box = new SnCheckBox(McpRegistrationTexts.Label, on);
        _note = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Tokens.Muted),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(28, 0, 0, 0), // hang under the checkbox label
        };

        Children.Add(_box);
        Children.Add(_note);
        _box.CheckedChanged += OnChanged;
        // Runs after the handler is attached, but its IsChecked write is guarded by _applying, so
        // constructing the control never calls Set.
        Refresh();
    }

    /// The checkbox itself.
    public SnCheckBox Box => _box;

    /// The current note text.
    public string NoteText => _note.Text;

    private void OnChanged()
    {
        if (_applying) return;
        bool ok = false;
        try { ok = _sw.Set(_box.IsChecked); }
        catch { ok = false; } // treated as failure below
        _failed = !ok;
        if (!ok)
        {
            // The switch cannot change now: snap the box back; the note says why.
            _applying = true;
            // Negating works because the box already holds the rejected value; e.g. a failed
            // turn-on leaves the box unchecked again.
            try { _box.IsChecked = !_box.IsChecked; }
            finally { _applying = false; }
        }
        Refresh();
    }

    /// Re-read the switch and redraw the checkbox and the note.
    public void Refresh()
    {
        string? env = null;
        bool on = true;
        int declined = 0;
        // Reads go in order, so a throw keeps the values read before it and the defaults (no
        // override, on, zero declined) for the rest.
        try { env = _sw.EnvironmentOff; on = _sw.On; declined = _sw.DeclinedCount; }
        catch { }

        _applying = true;
        try { _box.IsChecked = env == null && on; }
        finally { _applying = false; }
        // Disabled only under an environment override, since no in-app change can take effect
        // then.
        _box.IsEnabled = env == null;

        // Override wins, then off, then on with an optional tail; e.g. on with DeclinedCount 2
        // appends the plural sentence, and 0 appends nothing.
        string note = env != null ? McpRegistrationTexts.NoteEnvironmentOff(env)
            : !on ? McpRegistrationTexts.NoteOff
            : McpRegistrationTexts.NoteOn + (declined > 0 ? McpRegistrationTexts.NoteDeclined(declined) : "");
        if (_failed) note = McpRegistrationTexts.SaveFailed + " " + note;
        _note.Text = note;
    }
}
