/*
 * The registration half of MacWorkspaceSleep: InstallCore defines the observer class once per
 * process (two methods that forward to WillSleep and DidWake), creates the one observer object and
 * adds it to NSWorkspace's notification center for the will-sleep and did-wake notifications.
 * Callers hold _gate.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

internal sealed unsafe partial class MacWorkspaceSleep
{
    /// <summary>
    /// Returns null once both observations are registered, else the reason they are not. The class
    /// and the observer object outlive a Remove, so a later Install only registers again.
    /// </summary>
    private static string? InstallCore()
    {
        if (!NativeLibrary.TryLoad(AppKitLib, out _))
            return "AppKit not loadable";
        IntPtr pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            IntPtr wsClass = ObjC.objc_getClass("NSWorkspace");
            if (wsClass == IntPtr.Zero) return "NSWorkspace class not found";
            IntPtr ws = ObjC.Msg(wsClass, ObjC.sel_registerName("sharedWorkspace"));
            if (ws == IntPtr.Zero) return "NSWorkspace.sharedWorkspace is nil";
            IntPtr center = ObjC.Msg(ws, ObjC.sel_registerName("notificationCenter"));
            if (center == IntPtr.Zero) return "NSWorkspace.notificationCenter is nil";

            IntPtr willSel = ObjC.sel_registerName(SelWillSleep);
            IntPtr wakeSel = ObjC.sel_registerName(SelDidWake);
            if (_observer == IntPtr.Zero)
            {
                IntPtr cls = ObjC.objc_getClass(ObserverClassName);
                if (cls == IntPtr.Zero)
                {
                    cls = ObjC.objc_allocateClassPair(ObjC.objc_getClass("NSObject"), ObserverClassName, 0);
                    if (cls == IntPtr.Zero) return "objc_allocateClassPair failed";
                    // (self, _cmd, NSNotification*) -> void
                    ObjC.class_addMethod(cls, willSel,
                        (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, void>)&WillSleep, "v@:@");
                    ObjC.class_addMethod(cls, wakeSel,
                        (IntPtr)(delegate* unmanaged<IntPtr, IntPtr, IntPtr, void>)&DidWake, "v@:@");
                    ObjC.objc_registerClassPair(cls);
                }
                IntPtr obj = ObjC.Msg(ObjC.Msg(cls, ObjC.sel_registerName("alloc")), ObjC.sel_registerName("init"));
                if (obj == IntPtr.Zero) return "observer not created";
                _observer = obj;    // kept for the life of the process
            }

            IntPtr willName = MacInterop.Constant(AppKitLib, "NSWorkspaceWillSleepNotification");
            IntPtr wakeName = MacInterop.Constant(AppKitLib, "NSWorkspaceDidWakeNotification");
            IntPtr add = ObjC.sel_registerName("addObserver:selector:name:object:");
            ObjC.MsgV(center, add, _observer, willSel, willName, IntPtr.Zero);
            ObjC.MsgV(center, add, _observer, wakeSel, wakeName, IntPtr.Zero);
            _center = center;
            return null;
        }
        catch (Exception e)
        {
            return e.GetType().Name + ": " + e.Message;
        }
        finally
        {
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }
}
