/*
 * The preparation half of MacUserNotifier: PrepareCore loads UserNotifications, looks up the
 * center and the content, request and sound classes, defines and installs the center's delegate
 * (WillPresent, DidReceive) and builds the two global completion blocks (AuthDone, AddDone).
 * CallBlock invokes a completion block the framework hands to the delegate.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

public sealed unsafe partial class MacUserNotifier
{
    /// <summary>
    /// Returns null when everything is ready, else the reason; runs under _gate and at most until
    /// it first fails (PrepareLocked keeps the error).
    /// </summary>
    private static string? PrepareCore()
    {
        if (!NativeLibrary.TryLoad(UNLib, out _))
            return "UserNotifications framework not loadable";
        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            var clsCenter = ObjC.objc_getClass("UNUserNotificationCenter");
            if (clsCenter == 0 || !RespondsClass(clsCenter, "currentNotificationCenter"))
                return "UserNotifications: UNUserNotificationCenter unavailable";
            _clsContent = ObjC.objc_getClass("UNMutableNotificationContent");
            _clsRequest = ObjC.objc_getClass("UNNotificationRequest");
            _clsSound = ObjC.objc_getClass("UNNotificationSound");
            if (_clsContent == 0 || _clsRequest == 0 || _clsSound == 0)
                return "UserNotifications: content, request or sound class missing";

            var center = ObjC.Msg(clsCenter, Sel("currentNotificationCenter"));
            if (center == 0) return "UserNotifications: no notification center";

            // The delegate class is defined once per process; (self, _cmd, center, item,
            // completion block) -> void for both methods.
            var cls = ObjC.objc_getClass(DelegateClassName);
            if (cls == 0)
            {
                cls = ObjC.objc_allocateClassPair(ObjC.objc_getClass("NSObject"), DelegateClassName, 0);
                if (cls == 0) return "UserNotifications: delegate class not created";
                ObjC.class_addMethod(cls, Sel("userNotificationCenter:willPresentNotification:withCompletionHandler:"),
                    (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&WillPresent, "v@:@@@?");
                ObjC.class_addMethod(cls, Sel("userNotificationCenter:didReceiveNotificationResponse:withCompletionHandler:"),
                    (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, void>)&DidReceive, "v@:@@@?");
                var proto = ObjC.objc_getProtocol("UNUserNotificationCenterDelegate");
                if (proto != 0) ObjC.class_addProtocol(cls, proto);
                ObjC.objc_registerClassPair(cls);
            }
            var del = ObjC.Msg(ObjC.Msg(cls, Sel("alloc")), Sel("init"));
            if (del == 0) return "UserNotifications: delegate not created";

            // Global blocks: their isa is the runtime's _NSConcreteGlobalBlock class itself.
            var isa = NativeLibrary.GetExport(NativeLibrary.Load(SystemLib), "_NSConcreteGlobalBlock");
            _authBlock = NewGlobalBlock(isa, (nint)(delegate* unmanaged<nint, byte, nint, void>)&AuthDone,
                ObjCBlockLayout.BoolErrorSignature(RuntimeInformation.ProcessArchitecture));
            _addBlock = NewGlobalBlock(isa, (nint)(delegate* unmanaged<nint, nint, void>)&AddDone,
                ObjCBlockLayout.ErrorSignature);

            // The center keeps its delegate weakly, so the +1 from alloc/init is kept in _delegate
            // for the life of the process.
            ObjC.MsgV(center, Sel("setDelegate:"), del);
            _delegate = del;
            _center = center;
            return null;
        }
        catch (Exception e)
        {
            return "UserNotifications: " + e.GetType().Name + " " + e.Message;
        }
        finally { ObjC.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>Calls a completion block that takes no argument besides itself.</summary>
    private static void CallBlock(nint block)
    {
        if (block == 0) return;
        var invoke = *(nint*)((byte*)block + ObjCBlockLayout.OffInvoke);
        if (invoke == 0) return;
        ((delegate* unmanaged<nint, void>)invoke)(block);
    }

    /// <summary>Calls a completion block that takes one NSUInteger (presentation options).</summary>
    private static void CallBlock(nint block, nuint options)
    {
        if (block == 0) return;
        var invoke = *(nint*)((byte*)block + ObjCBlockLayout.OffInvoke);
        if (invoke == 0) return;
        ((delegate* unmanaged<nint, nuint, void>)invoke)(block, options);
    }
}
