/*
 * Holds the capacity-sharing choice and builds its Account row. The option keeps a share flag
 * under the Capacity key path. It reads as on when nothing is stored, when the store cannot be
 * read, or when there is no store. It also exposes a range-checked refresh interval. The row binds
 * a checkbox to the flag: each toggle writes and reads back; on a mismatch it reverts the box and
 * shows the save-failed note. On success it shows the off note when sharing is off and raises the
 * static Changed event.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Services;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// Whether this computer REPORTS its capacity to the others on its projects.
/// On by default; kept in the settings store, or in memory when there is none.
/// </summary>
public sealed class CapacitySharingOption
{
    public const string Title = "Capacity sharing";
    public const string ShareTitle = "Share this PC's capacity with my projects";

    public const string ShareHelp =
        "While GalsaTra is open and you are signed in, the people in your projects see how busy "
        + "this computer is: processor, memory and graphics card use, whether it is plugged in, "
        + "how long nobody has used it, how many agent sessions are running, whether Claude Code "
        + "or Codex are installed, and its name. Never files, projects, commands or passwords.";

    public const string OffHelp =
        "Off: the people in your projects see only that this computer is not sharing.";

    public const string SaveFailed =
        "The choice could not be saved: GalsaTra's data folder cannot be written now. Try again.";

    public const string KeyPath = "Capacity";
    public const string ShareName = "share_capacity";

    /// <summary>Key of the stored refresh interval, in seconds.</summary>
    public const string IntervalName = "interval_s";

    private readonly ISettingsStore? _store;
    /// <summary>
    /// Backs Share only when there is no store, and starts on.
    /// </summary>
    private bool _memShare = true;

    public CapacitySharingOption(ISettingsStore? store) { _store = store; }

    /// <summary>Fires after a save that went through.</summary>
    public static event System.Action? Changed;
    /// <summary>
    /// Called by the row after a write it has confirmed by reading back.
    /// </summary>
    internal static void RaiseChanged()
    {
        try { Changed?.Invoke(); } catch { /* a listener that cannot publish is not this setting's problem */ }
    }

    /// <summary>Whether this computer reports its workloads at all. On by default; a store
    /// that cannot be read also counts as on.</summary>
    public bool Share
    {
        get
        {
            if (_store is null) { return _memShare; }
            // The raw string is passed to WorkloadDiagnosticsOption.Effective with true as the
            // default, and a read failure also gives true.
            try { return WorkloadDiagnosticsOption.Effective(_store.GetString(KeyPath, ShareName), true); }
            catch { return true; }
        }
        set
        {
            // A failed store write leaves the old value in place, which the row detects by reading
            // Share back.
            if (_store is null) { _memShare = value; }
            else { try { _store.SetString(KeyPath, ShareName, value ? "1" : "0"); } catch { /* read back */ } }
        }
    }

    /// <summary>The stored refresh interval (5 to 120 seconds), or <c>null</c> when none
    /// valid was chosen (the default then applies).</summary>
    public int? IntervalSeconds
    {
        get
        {
            // Without a store no interval is ever chosen, so callers use their own default.
            if (_store is null) { return null; }
            try
            {
                var raw = _store.GetString(KeyPath, IntervalName);
                // Example: "30" gives 30, while "4", "121" or "abc" give null.
                if (!string.IsNullOrEmpty(raw)
                    && int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var n)
                    && n >= 5 && n <= 120)
                {
                    return n;
                }
            }
            catch { /* a setting that cannot be read NARROWS nothing: the default applies */ }
            return null;
        }
    }

    public static CapacitySharingOption ForApp()
    {
        try
        {
            // Any failure here falls back to an in-memory option whose choice lasts only for that
            // instance.
            if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
            {
                return new CapacitySharingOption(new JsonSettingsStore(
                    System.IO.Path.Combine(CoreBoot.DataDir, "settings.json")));
            }
        }
        catch { /* fall through */ }
        return new CapacitySharingOption(null);
    }
}

/// <summary>The Account &gt; General section for capacity sharing, built from code.</summary>
public sealed class CapacitySharingRow : StackPanel
{
    private readonly CapacitySharingOption _option;
    private bool _applying;

    public SnCheckBox ShareBox { get; }
    public TextBlock HelpBlock { get; }
    public TextBlock NoteBlock { get; }

    public CapacitySharingRow(CapacitySharingOption option)
    {
        _option = option;
        Orientation = Orientation.Vertical;
        // A null option shows the box checked, matching the on default, and Save then does
        // nothing.
        ShareBox = new SnCheckBox(CapacitySharingOption.ShareTitle, option is null || option.Share);
        HelpBlock = new TextBlock
        {
            Text = CapacitySharingOption.ShareHelp,
            FontSize = 13,
            Foreground = new SolidColorBrush(Tokens.Muted),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(28, 4, 0, 0)
        };
        NoteBlock = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Tokens.Muted),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(28, 8, 0, 0)
        };
        Children.Add(ShareBox);
        Children.Add(HelpBlock);
        Children.Add(NoteBlock);
        // Subscribed after the box's initial state is set, so building the row never triggers a
        // save.
        ShareBox.CheckedChanged += Save;
        ShowNote(ShareBox.IsChecked ? "" : CapacitySharingOption.OffHelp);
    }

    private void ShowNote(string? t)
    {
        NoteBlock.Text = t ?? "";
        NoteBlock.IsVisible = !string.IsNullOrEmpty(t);
    }

    private void Save()
    {
        if (_applying || _option is null) { return; }
        var want = ShareBox.IsChecked;
        bool stored;
        try
        {
            _option.Share = want;
            stored = _option.Share;
        }
        catch
        {
            // A throwing write counts as not stored, which forces the revert branch below.
            stored = !want;
        }
        if (stored != want)
        {
            // Setting _applying makes any CheckedChanged raised by reverting the box return early
            // instead of saving again.
            _applying = true;
            try { ShareBox.IsChecked = stored; }
            finally { _applying = false; }
            ShowNote(CapacitySharingOption.SaveFailed);
            return;
        }
        // The off note appears only after a confirmed write of false, and the success path is the
        // only place Changed is raised.
        ShowNote(want ? "" : CapacitySharingOption.OffHelp);
        // Let listeners pick up the new choice right away.
        CapacitySharingOption.RaiseChanged();
    }
}
