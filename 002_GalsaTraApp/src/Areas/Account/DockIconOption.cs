/*
 * Stores the macOS hide-from-Dock preference and builds its checkbox row. Enabled reads and writes
 * "1" or "0" under Shell/hide_dock_when_closed in a settings store, or a plain field when there is
 * no store. ForApp picks between the two, and HideFromDockOnClose combines the stored choice with
 * the presence of a menu-bar icon.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalsaTra.App.Theme;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>
    /// The persisted Dock-icon preference. Off (the default) the Dock icon appears at startup
    /// like any other app; on, GalsaTra keeps its Dock icon only WHILE the window is open and
    /// ducks out of the Dock the moment the window closes — the tray/menu-bar keeps it alive —
    /// so reopening must come from the menu bar or the Applications folder. Stored through the
    /// settings store so it survives restarts.
    /// </summary>
    public sealed class DockIconOption
    {
        public const string Title = "Hide from the Dock when the window is closed";
        public const string Help = "GalsaTra keeps running in the menu bar. To open it again, use its "
            + "icon in the menu bar or open GalsaTra from the Applications folder.";
        public const string KeyPath = "Shell";
        public const string ValueName = "hide_dock_when_closed";

        // The settings store, or null for a memory-only option.
        private readonly ISettingsStore _store;
        /// <summary>
        /// Backs Enabled only when _store is null; it starts false and is lost with the object.
        /// </summary>
        private bool _memory;

        public DockIconOption(ISettingsStore store)
        {
            _store = store;
        }

        /// <summary>The option only exists on macOS.</summary>
        public static bool Supported
        {
            get { return OperatingSystem.IsMacOS(); }
        }

        public bool Enabled
        {
            get
            {
                // Only the exact string "1" reads as on; a missing value, "0", anything else or a
                // read failure is off.
                if (_store == null) return _memory;
                try { return string.Equals(_store.GetString(KeyPath, ValueName), "1", StringComparison.Ordinal); }
                catch { return false; }
            }
            set
            {
                if (_store == null) { _memory = value; return; }
                // A failed write is swallowed, so the next read returns whatever the store still
                // holds.
                try { _store.SetString(KeyPath, ValueName, value ? "1" : "0"); }
                catch { }
            }
        }

        /// <summary>
        /// True when the Dock should be hidden at the moment of a window close: the option is on
        /// and a menu-bar icon exists to take over — hiding with no menu-bar icon would strand
        /// the user with no way back in.
        /// </summary>
        public static bool HideFromDockOnClose(bool optionOn, bool hasMenuBarIcon)
        {
            return optionOn && hasMenuBarIcon;
        }

        /// <summary>The option the app uses, built over its settings file; memory-only when the
        /// Core has not booted.</summary>
        public static DockIconOption ForApp()
        {
            try
            {
                // The store file is settings.json in the Core data directory. Before the Core is
                // loaded, without a data directory, or if building the store throws, the option
                // lives in memory only and resets on restart.
                if (CoreBoot.IsLoaded && !string.IsNullOrEmpty(CoreBoot.DataDir))
                    return new DockIconOption(new JsonSettingsStore(
                        System.IO.Path.Combine(CoreBoot.DataDir, "settings.json")));
            }
            catch { }
            return new DockIconOption(null);
        }

        // ---- The options-page row: checkbox + help line. ----
        public static Control CreateRow(DockIconOption option)
        {
            // The checkbox starts from the stored value; with a null option it starts unchecked,
            // and toggling it changes nothing.
            var txt = new SnCheckBox(Title, option != null && option.Enabled);
            // Each toggle writes straight through to the store, with no separate save step.
            txt.CheckedChanged += () => { if (option != null) option.Enabled = txt.IsChecked; };
            var help = new TextBlock
            {
                Text = Help,
                FontSize = 13,
                Foreground = new SolidColorBrush(Tokens.Muted),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                Margin = new Avalonia.Thickness(28, 4, 0, 0)
            };
            var p = new StackPanel { Spacing = 0 };
            p.Children.Add(txt);
            p.Children.Add(help);
            return p;
        }
    }
}
