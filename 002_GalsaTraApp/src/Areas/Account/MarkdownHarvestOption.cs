/*
 * The Markdown harvest preference and its Account row. The option stores one on/off value as "1"
 * or "0" under the "Harvest" settings key (off until the user turns it on); without a store the
 * value lives in memory. The row is one checkbox that saves at once, reads the value back, and a
 * status line the harvest service supplies.
 */
using Avalonia.Controls;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account;

/// <summary>User preference: may GalsaTra read this computer's Markdown files for the projects' shared memory.</summary>
public sealed class MarkdownHarvestOption
{
    public const string Title = "Read the Markdown files of this computer";
    public const string KeyPath = "Harvest";
    public const string EnabledName = "markdown_harvest";

    readonly ISettingsStore? _store;
    bool _mem;

    public MarkdownHarvestOption(ISettingsStore? store) => _store = store;

    public bool Enabled
    {
        get
        {
            if (_store is null) return _mem;
            try { return WorkloadDiagnosticsOption.Effective(_store.GetString(KeyPath, EnabledName), false); } catch { return false; }
        }
        set
        {
            if (_store is null) { _mem = value; return; }
            try { _store.SetString(KeyPath, EnabledName, value ? "1" : "0"); } catch { /* best effort */ }
        }
    }

    /// <summary>Bound to the running core's settings file, or memory-only before boot.</summary>
    public static MarkdownHarvestOption ForApp()
    {
        try
        {
            if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
                return new MarkdownHarvestOption(new JsonSettingsStore(
                    System.IO.Path.Combine(CoreBoot.DataDir, "settings.json")));
        }
        catch { /* not booted */ }
        return new MarkdownHarvestOption(null);
    }
}

/// <summary>The Account row of the Markdown harvest: one checkbox and the harvest's status line.</summary>
public sealed class MarkdownHarvestRow : StackPanel
{
    private readonly MarkdownHarvestOption _option;
    private readonly System.Func<string>? _status;

    public SnCheckBox EnabledBox { get; }
    public TextBlock StatusBlock { get; }

    public MarkdownHarvestRow(MarkdownHarvestOption option, System.Func<string>? status)
    {
        _option = option;
        _status = status;
        Spacing = 8;
        EnabledBox = new SnCheckBox(MarkdownHarvestOption.Title, option.Enabled);
        StatusBlock = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Tokens.Muted), TextWrapping = TextWrapping.Wrap };
        EnabledBox.CheckedChanged += Save;
        Children.Add(EnabledBox);
        Children.Add(StatusBlock);
        ShowStatus();
    }

    /// <summary>Saves the box, and puts it back to the stored value when the save did not hold.</summary>
    private void Save()
    {
        _option.Enabled = EnabledBox.IsChecked;
        bool stored = _option.Enabled;
        if (stored != EnabledBox.IsChecked) EnabledBox.IsChecked = stored;
        ShowStatus();
    }

    private void ShowStatus()
    {
        string s = "";
        try { s = _status?.Invoke() ?? ""; } catch { }
        StatusBlock.Text = s;
        StatusBlock.IsVisible = s != "";
    }
}
