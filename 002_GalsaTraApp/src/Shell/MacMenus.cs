/*
 * The macOS menus the shell builds: the window's menu bar (Edit and Window), the standard items
 * Avalonia adds to the application menu, the status item's status line and its Quit shortcut.
 * The edit helpers act on whatever has the keyboard; only text boxes can be edited.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace GalsaTra.App.Shell;

internal static class MacMenus
{
    /// <summary>⌘Q.</summary>
    internal static readonly KeyGesture QuitGesture = new(Key.Q, KeyModifiers.Meta);

    /// <summary>The edit commands in menu order, with their shortcuts.</summary>
    private static readonly (string What, string Header, KeyGesture Gesture)[] EditItems =
    {
        ("undo", "Undo", new KeyGesture(Key.Z, KeyModifiers.Meta)),
        ("redo", "Redo", new KeyGesture(Key.Z, KeyModifiers.Meta | KeyModifiers.Shift)),
        ("cut", "Cut", new KeyGesture(Key.X, KeyModifiers.Meta)),
        ("copy", "Copy", new KeyGesture(Key.C, KeyModifiers.Meta)),
        ("paste", "Paste", new KeyGesture(Key.V, KeyModifiers.Meta)),
        ("selectAll", "Select All", new KeyGesture(Key.A, KeyModifiers.Meta)),
    };

    /// <summary>The window's menu bar: Edit (undo … select all) and Window (minimize, zoom, close).
    /// The edit items ask <paramref name="canEdit"/> each time the menu opens.</summary>
    internal static NativeMenu BuildWindowMenuBar(Func<string, bool> edit, Func<string, bool> canEdit,
        Action minimize, Action zoom, Action close)
    {
        var editMenu = new NativeMenu();
        var editItems = new List<(string What, NativeMenuItem Item)>();
        foreach (var (what, header, gesture) in EditItems)
        {
            var item = new NativeMenuItem(header) { Gesture = gesture };
            string w = what;
            item.Click += (_, _) => { try { edit(w); } catch { } };
            editMenu.Items.Add(item);
            editItems.Add((w, item));
            // Undo/Redo, then the clipboard group, then Select All.
            if (w == "redo" || w == "paste") editMenu.Items.Add(new NativeMenuItemSeparator());
        }
        editMenu.NeedsUpdate += (_, _) =>
        {
            foreach (var (what, item) in editItems)
            {
                try { item.IsEnabled = canEdit(what); } catch { item.IsEnabled = false; }
            }
        };

        var windowMenu = new NativeMenu();
        var min = new NativeMenuItem("Minimize") { Gesture = new KeyGesture(Key.M, KeyModifiers.Meta) };
        min.Click += (_, _) => minimize();
        var zoomItem = new NativeMenuItem("Zoom");
        zoomItem.Click += (_, _) => zoom();
        var closeItem = new NativeMenuItem("Close Window") { Gesture = new KeyGesture(Key.W, KeyModifiers.Meta) };
        closeItem.Click += (_, _) => close();
        windowMenu.Items.Add(min);
        windowMenu.Items.Add(zoomItem);
        windowMenu.Items.Add(new NativeMenuItemSeparator());
        windowMenu.Items.Add(closeItem);

        var bar = new NativeMenu();
        bar.Items.Add(new NativeMenuItem("Edit") { Menu = editMenu });
        bar.Items.Add(new NativeMenuItem("Window") { Menu = windowMenu });
        return bar;
    }

    /// <summary>Carries out an edit on the focused element. False when it is no text box or the
    /// edit has nothing to act on.</summary>
    internal static bool RunEdit(IInputElement? target, string what)
    {
        if (target is not TextBox tb || !CanEdit(tb, what)) return false;
        switch (what)
        {
            case "undo": tb.Undo(); return true;
            case "redo": tb.Redo(); return true;
            case "cut": tb.Cut(); return true;
            case "copy": tb.Copy(); return true;
            case "paste": tb.Paste(); return true;
            case "selectAll": tb.SelectAll(); return true;
            default: return false;
        }
    }

    /// <summary>Whether the focused element could do the edit now.</summary>
    internal static bool CanEdit(IInputElement? target, string what)
    {
        if (target is not TextBox tb || !tb.IsEffectivelyEnabled) return false;
        return what switch
        {
            "undo" => tb.CanUndo,
            "redo" => tb.CanRedo,
            "cut" => tb.CanCut,
            "copy" => tb.CanCopy,
            "paste" => tb.CanPaste,
            "selectAll" => !string.IsNullOrEmpty(tb.Text),
            _ => false,
        };
    }

    /// <summary>Zoom toggles between filling the screen and the normal size.</summary>
    internal static WindowState ZoomedState(WindowState current)
        => current == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>The status item's disabled middle line: the cloud-reach word, then the unread tail
    /// when there is one, e.g. "Online · 3 unread".</summary>
    internal static string StatusLine(int reach, string? unread)
    {
        string line = StatusBarView.NetLabel(reach);
        return string.IsNullOrEmpty(unread) ? line : line + " · " + unread;
    }

    /// <summary>Names the application menu's standard items after GalsaTra (Avalonia titles them
    /// after itself) and gives Quit its ⌘Q. Walks submenus too.</summary>
    internal static void PolishStandardItems(NativeMenu? menu)
    {
        if (menu == null) return;
        foreach (var entry in menu.Items)
        {
            if (entry is not NativeMenuItem item) continue;
            if (item.Header is string h && h.Contains("Avalonia", StringComparison.Ordinal))
                item.Header = h.Replace("Avalonia", "GalsaTra", StringComparison.Ordinal);
            if (item.Header is string q && q.StartsWith("Quit", StringComparison.Ordinal) && item.Gesture == null)
                item.Gesture = QuitGesture;
            PolishStandardItems(item.Menu);
        }
    }
}
