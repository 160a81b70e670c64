/*
 * Chooses the dock presence for this system: on macOS the app's activation policy (regular, with
 * a dock icon, or accessory, menu bar only) is read and switched through the Objective-C runtime;
 * everywhere else NoMacApp does nothing.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra.App.Shell;

internal static class MacApps
{
    internal static IMacApp ForThisSystem()
        => OperatingSystem.IsMacOS() ? new MacDockApp() : new NoMacApp();
}

/// <summary>NSApplication's activation policy: Regular (0) shows the dock icon, Accessory (1) hides it.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacDockApp : IMacApp
{
    private const long Regular = 0;
    private const long Accessory = 1;

    public bool InDock
    {
        get
        {
            try
            {
                nint app = SharedApp();
                return app != IntPtr.Zero && (long)Send(app, sel_registerName("activationPolicy")) == Regular;
            }
            catch { return true; }
        }
    }

    public bool LeaveDock() => SetPolicy(Accessory);

    public bool ReturnToDock()
    {
        bool ok = SetPolicy(Regular);
        // Back in the dock the app must also come forward, or its window opens behind others.
        if (ok) try { SendBool(SharedApp(), sel_registerName("activateIgnoringOtherApps:"), true); } catch { }
        return ok;
    }

    private static bool SetPolicy(long policy)
    {
        try
        {
            nint app = SharedApp();
            if (app == IntPtr.Zero) return false;
            return SendLong(app, sel_registerName("setActivationPolicy:"), (nint)policy);
        }
        catch { return false; }
    }

    private static nint SharedApp() => Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));

    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    [DllImport(ObjC, EntryPoint = "objc_getClass")] private static extern nint objc_getClass(string name);
    [DllImport(ObjC, EntryPoint = "sel_registerName")] private static extern nint sel_registerName(string name);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint selector);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")][return: MarshalAs(UnmanagedType.I1)]
    private static extern bool SendLong(nint receiver, nint selector, nint arg);
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg);
}
