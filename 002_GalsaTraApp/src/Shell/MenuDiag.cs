/*
 * Writes timestamped menu diagnostic lines to standard error, but only when the GALSATRA_MENU_DIAG
 * variable is exactly "1". On macOS it also appends a snapshot of AppKit state, read directly
 * through the Objective-C runtime. HookApp subscribes once to the app's activation events, and its
 * handlers call Log with AppKitState. AppKitState sends messages to the shared NSApplication and
 * formats the key and main windows through Win. Every entry point checks On first, so with the
 * variable unset nothing is written and no native call is made.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;

namespace GalsaTra.App.Shell;

/// <summary>Diagnostica della chiusura del menu. Tutto dietro GALSATRA_MENU_DIAG=1, senza effetto altrimenti.
/// Su macOS questi log dicono anche cosa era davvero attivo sullo schermo in ogni misura.</summary>
internal static class MenuDiag
{
    /// <summary>
    /// Read once when the type initializes, so changing the variable later has no effect. The
    /// ordinal comparison accepts only "1", not "true" or " 1".
    /// </summary>
    internal static readonly bool On =
        string.Equals(Environment.GetEnvironmentVariable("GALSATRA_MENU_DIAG"), "1", StringComparison.Ordinal);

    /// <summary>
    /// Keeps the handlers from being subscribed twice when HookApp is called more than once.
    /// </summary>
    private static bool _hooked;

    internal static void Log(string what)
    {
        if (!On) return;
        // Errore, non out: out è buffer a blocchi.
        try { Console.Error.WriteLine($"[menudiag] {Environment.TickCount64} {DateTime.UtcNow:HH:mm:ss.fff} {what}"); Console.Error.Flush(); } catch { }
    }

    /// <summary>
    /// Uses the runtime identity hash rather than any overridden GetHashCode, so the same instance
    /// prints the same hex id on every log line.
    /// </summary>
    internal static string Id(object? o) => o is null ? "null" : $"{o.GetType().Name}#{System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o):x}";

    // Attivazione e disattivazione dell'app, con lo stato di AppKit accanto.
    internal static void HookApp(IActivatableLifetime? lt)
    {
        if (!On || _hooked || lt is null) return;
        _hooked = true;
        lt.Activated += (_, e) => Log($"app activated kind={e.Kind} " + AppKitState());
        lt.Deactivated += (_, e) => Log($"app deactivated kind={e.Kind} " + AppKitState());
    }

    // AppKit dice se GalsaTra è attiva, quali sono le finestre chiave e principale e quante
    // finestre sono visibili, invece di chiederlo ad Avalonia.
    internal static string AppKitState()
    {
        // Returns an empty string off macOS so callers can concatenate the result unconditionally.
        if (!On || !OperatingSystem.IsMacOS()) return "";
        try
        {
            var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
            if (app == IntPtr.Zero) return "appkit: nessuna NSApp";
            var active = SendBool(app, sel_registerName("isActive"));
            var key = Send(app, sel_registerName("keyWindow"));
            var main = Send(app, sel_registerName("mainWindow"));
            var wins = Send(app, sel_registerName("windows"));
            // The count comes back in the pointer-sized return value, hence the cast; a null
            // windows array counts as zero.
            long n = wins == IntPtr.Zero ? 0 : (long)Send(wins, sel_registerName("count"));
            int vis = 0;
            // At most 64 windows are inspected, so vis covers only those while n still reports the
            // full total.
            for (long i = 0; i < n && i < 64; i++)
            {
                var w = SendIndex(wins, sel_registerName("objectAtIndex:"), (IntPtr)i);
                // A failure on one window is swallowed so the remaining windows are still counted.
                try { if (w != IntPtr.Zero && SendBool(w, sel_registerName("isVisible"))) vis++; } catch { }
            }
            return $"appkit: attiva={(active ? "si" : "no")} chiave={Win(key)} principale={Win(main)} finestre visibili={vis}/{n}";
        }
        catch (Exception e) { return $"appkit: {e.GetType().Name}"; }
    }

    private static string Win(IntPtr w)
    {
        if (w == IntPtr.Zero) return "nessuna";
        // The class name comes from the runtime and falls back to "?"; the title is cut to 40
        // characters further down.
        string cls = Marshal.PtrToStringUTF8(object_getClassName(w)) ?? "?";
        string title = "";
        try
        {
            var ns = Send(w, sel_registerName("title"));
            if (ns != IntPtr.Zero) title = Marshal.PtrToStringUTF8(Send(ns, sel_registerName("UTF8String"))) ?? "";
        }
        catch { }
        var visible = false;
        try { visible = SendBool(w, sel_registerName("isVisible")); } catch { }
        return $"{cls} '{(title.Length > 40 ? title[..40] : title)}' visible={visible}";
    }

    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern IntPtr objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern IntPtr sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "object_getClassName")] private static extern IntPtr object_getClassName(IntPtr obj);
    /// <summary>
    /// The same objc_msgSend symbol is imported under three signatures, one per argument and return
    /// shape used here; SendBool marshals a one-byte BOOL.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)] private static extern bool SendBool(IntPtr receiver, IntPtr selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr SendIndex(IntPtr receiver, IntPtr selector, IntPtr index);
}
