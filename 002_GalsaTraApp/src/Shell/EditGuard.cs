/*
 * Remembers which edit command a keystroke already carried out. On macOS a ⌘C, ⌘X, ⌘V, ⌘A, ⌘Z or
 * ⇧⌘Z reaches the focused text box first and then the window menu's matching item; Note records
 * the handled keystroke, and AlreadyDone answers true once for the menu action that follows it
 * within a short window, so the same edit does not run twice.
 */
using Avalonia.Input;

namespace GalsaTra.App.Shell;

/// <summary>One keystroke's edit, consumed by the first menu action that asks about it.</summary>
internal sealed class EditGuard
{
    /// <summary>How long after the keystroke its menu echo still counts as the same edit.</summary>
    internal const long WindowMs = 400;

    private readonly Func<long> _now;
    private string? _done;
    private long _at;

    /// <summary>A null clock reads Environment.TickCount64.</summary>
    internal EditGuard(Func<long>? now)
    {
        _now = now ?? (() => Environment.TickCount64);
    }

    /// <summary>The edit command a ⌘ shortcut stands for, or null when the key is no edit shortcut.</summary>
    internal static string? EditOf(Key key, KeyModifiers mods)
    {
        if ((mods & KeyModifiers.Meta) == 0) return null;
        bool shift = (mods & KeyModifiers.Shift) != 0;
        return key switch
        {
            Key.C => "copy",
            Key.X => "cut",
            Key.V => "paste",
            Key.A => "selectAll",
            Key.Z => shift ? "redo" : "undo",
            _ => null,
        };
    }

    /// <summary>Records a key-down. Only a handled edit shortcut is remembered: an unhandled one did
    /// nothing, so its menu action must still run.</summary>
    internal void Note(Key key, KeyModifiers mods, bool handled)
    {
        string? what = EditOf(key, mods);
        if (what == null) return;
        if (!handled) { _done = null; return; }
        _done = what;
        _at = _now();
    }

    /// <summary>True once when the last handled keystroke already did <paramref name="what"/> within
    /// <see cref="WindowMs"/>; the record is consumed either way.</summary>
    internal bool AlreadyDone(string what)
    {
        string? done = _done;
        _done = null;
        if (done == null || !string.Equals(done, what, StringComparison.Ordinal)) return false;
        long age = _now() - _at;
        return age >= 0 && age <= WindowMs;
    }
}
