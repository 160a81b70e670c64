/*
 * Reads the user's motion preferences for the UI. On Windows it uses SystemParametersInfo; on
 * macOS it reads NSWorkspace's reduce-motion flag through the Objective-C runtime. Every path
 * allows motion when the setting cannot be read, and every native call is wrapped so its failures
 * never reach the caller.
 */
namespace GalsaTra
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The user's choice to have the UI move at all, read from the OS. Unreadable means motion.
    /// </summary>
    public static class SystemMotion
    {
        public static bool UiEffects()
        {
            // Only Windows is consulted for this setting; macOS and every other OS get true.
            try { if (OperatingSystem.IsWindows()) return WindowsMotion.Read(WindowsMotion.SPI_GETUIEFFECTS); } catch { }
            return true;
        }

        public static bool ClientAreaAnimation()
        {
            try
            {
                if (OperatingSystem.IsWindows()) return WindowsMotion.Read(WindowsMotion.SPI_GETCLIENTAREAANIMATION);
                // On macOS the reduce-motion flag goes through FromReduceMotion, so both null and
                // false allow motion.
                if (OperatingSystem.IsMacOS()) return FromReduceMotion(MacMotion.ReduceMotion());
            }
            catch { }
            return true;
        }

        /// <summary>'Reduce Motion' is a positive preference: ON is the restriction. Unreadable allows motion.</summary>
        public static bool FromReduceMotion(bool? reduceMotion) { return reduceMotion != true; }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static class WindowsMotion
    {
        internal const uint SPI_GETUIEFFECTS = 0x103E;
        internal const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

        [DllImport("user32.dll", SetLastError = true, EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref int pvParam, uint fWinIni);

        internal static bool Read(uint action)
        {
            // v starts at 1, so motion stays allowed unless the call succeeds and writes 0. A
            // failed call falls through to true.
            try { int v = 1; if (SystemParametersInfo(action, 0, ref v, 0)) return v != 0; }
            catch { }
            return true;
        }
    }

    /// <summary>
    /// accessibilityDisplayShouldReduceMotion through objc_msgSend; the selector is probed before it is called.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("macos")]
    internal static class MacMotion
    {
        const string Lib = "/usr/lib/libobjc.A.dylib";

        [DllImport(Lib, EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib, EntryPoint = "sel_registerName")]
        static extern IntPtr sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Lib, EntryPoint = "object_getClass")]
        static extern IntPtr object_getClass(IntPtr obj);
        [DllImport(Lib, EntryPoint = "class_respondsToSelector")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool class_respondsToSelector(IntPtr cls, IntPtr sel);
        /// <summary>
        /// One objc_msgSend entry point with two bindings, one per return type, because the return
        /// handling is fixed by the declared signature.
        /// </summary>
        [DllImport(Lib, EntryPoint = "objc_msgSend")]
        static extern IntPtr MsgPtr(IntPtr self, IntPtr sel);
        [DllImport(Lib, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.U1)]
        static extern bool MsgBool(IntPtr self, IntPtr sel);

        internal static bool? ReduceMotion()
        {
            try
            {
                // Each lookup returns null when its object is missing, so a process where the
                // class is not loaded gets null instead of a crash.
                IntPtr cls = objc_getClass("NSWorkspace");
                if (cls == IntPtr.Zero) return null;
                IntPtr ws = MsgPtr(cls, sel_registerName("sharedWorkspace"));
                if (ws == IntPtr.Zero) return null;
                IntPtr sel = sel_registerName("accessibilityDisplayShouldReduceMotion");
                // Checked first, so a workspace object lacking the selector yields null instead of
                // an unrecognised-selector call.
                if (!class_respondsToSelector(object_getClass(ws), sel)) return null;
                // The bool binding reads the one-byte Objective-C BOOL through the U1 marshalling.
                return MsgBool(ws, sel);
            }
            catch { return null; }
        }
    }
}
