/*
 * Turns the app's start at sign-in on or off on macOS, and reads its state, by sending Objective-C
 * messages to the ServiceManagement framework's SMAppService class through libobjc. Load runs once
 * per process: it loads the framework and checks that the class answers mainAppService. Status,
 * Register, Unregister and OpenLoginItemsSettings all call Load first and give up when it fails.
 * Each of them then wraps its messages in an autorelease pool that it pushes and pops in the same
 * call, so objects handed back autoreleased are freed before the method returns.
 */
using System.Runtime.InteropServices;

namespace GalsaTra.App.Areas.Account;

/// <summary>
/// Start at sign-in, on macOS through <c>ServiceManagement.SMAppService</c>. Every objc class and
/// selector is resolved with the runtime API itself, and nothing is loaded until a check is
/// actually made.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("macos13.0")]
internal sealed class MacLoginItemNative : ILoginItemNative
{
    /// <summary>
    /// Guards _tried and _loaded, so concurrent first calls run the load only once.
    /// </summary>
    private static readonly object _gate = new();
    private const string ServiceManagementLib = "/System/Library/Frameworks/ServiceManagement.framework/ServiceManagement";
    private const string ObjCLib = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// _tried is set before any work is done, so a load that fails or throws is never retried and
    /// _loaded stays false for the life of the process.
    /// </summary>
    private static bool _tried;
    private static bool _loaded;

    // libobjc
    [DllImport(ObjCLib)] private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjCLib)] private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(ObjCLib)] private static extern nint object_getClass(nint obj);
    [DllImport(ObjCLib)] [return: MarshalAs(UnmanagedType.U1)] private static extern bool class_respondsToSelector(nint cls, nint sel);
    [DllImport(ObjCLib)] private static extern nint objc_autoreleasePoolPush();
    [DllImport(ObjCLib)] private static extern void objc_autoreleasePoolPop(nint pool);

    // objc_msgSend, one signature per shape of call
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")] private static extern nint Msg(nint self, nint sel);
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")] private static extern nint MsgNInt(nint self, nint sel);
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")] private static extern void MsgV(nint self, nint sel);
    /// <summary>
    /// The out parameter passes the address of a pointer, which the register and unregister
    /// selectors fill with an NSError on failure. The BOOL comes back as one byte, hence U1.
    /// </summary>
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")] [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool MsgBoolErr(nint self, nint sel, out nint error);

    /// <summary>
    /// The first read performs the load; later reads return the cached answer.
    /// </summary>
    public bool Available => Load();

    private static bool Load()
    {
        lock (_gate)
        {
            if (_tried) return _loaded;
            _tried = true;
            try
            {
                if (!NativeLibrary.TryLoad(ServiceManagementLib, out _)) return false;
                var cls = objc_getClass("SMAppService");
                if (cls == nint.Zero) return false;
                // mainAppService is a class method, so the check is made on the metaclass that
                // object_getClass returns for the class object.
                var meta = object_getClass(cls);
                _loaded = meta != nint.Zero && class_respondsToSelector(meta, sel_registerName("mainAppService"));
            }
            catch { _loaded = false; }
            return _loaded;
        }
    }

    /// <summary>
    /// Returns the service object for the running app, or zero when the class is missing.
    /// </summary>
    private static nint MainApp()
    {
        var cls = objc_getClass("SMAppService");
        return cls == nint.Zero ? nint.Zero : Msg(cls, sel_registerName("mainAppService"));
    }

    public LoginItemState Status()
    {
        // Unsupported means only that the framework or class could not be loaded; a missing
        // service object or any exception reads as Off.
        if (!Load()) return LoginItemState.Unsupported;
        var pool = objc_autoreleasePoolPush();
        try
        {
            var svc = MainApp();
            if (svc == nint.Zero) return LoginItemState.Off;

            var status = MsgNInt(svc, sel_registerName("status"));
            return MapStatus(status);
        }
        catch { return LoginItemState.Off; }
        finally { objc_autoreleasePoolPop(pool); }
    }

    /// <summary>
    /// SMAppService.Status values: 0 NotRegistered, 1 Enabled, 2 RequiresApproval, 3 NotFound.
    /// </summary>
    internal static LoginItemState MapStatus(long st) => st switch
    {
        1 => LoginItemState.On,
        2 => LoginItemState.NeedsApproval,
        3 => LoginItemState.NotFound,
        _ => LoginItemState.Off,
    };

    /// <summary>
    /// Both directions share Call and differ only in the selector they send.
    /// </summary>
    public bool Register(out string? why) => Call("registerAndReturnError:", out why);
    public bool Unregister(out string? why) => Call("unregisterAndReturnError:", out why);

    private static bool Call(string selector, out string? why)
    {
        why = null;
        if (!Load()) { why = "ServiceManagement not available"; return false; }
        var pool = objc_autoreleasePoolPush();
        try
        {
            var svc = MainApp();
            if (svc == nint.Zero) { why = "no SMAppService.mainAppService"; return false; }
            // why stays null on success. On failure, Describe turns the returned NSError into text
            // while the pool is still open, so the error object is read before it can be released.
            var ok = MsgBoolErr(svc, sel_registerName(selector), out var err);
            if (!ok) why = Describe(err);
            return ok;
        }
        catch (Exception ex) { why = ex.GetType().Name + ": " + ex.Message; return false; }
        finally { objc_autoreleasePoolPop(pool); }
    }

    public bool OpenLoginItemsSettings()
    {
        if (!Load()) return false;
        var pool = objc_autoreleasePoolPush();
        try
        {
            var cls = objc_getClass("SMAppService");
            var sel = sel_registerName("openSystemSettingsLoginItems");
            // a true class METHOD (+), so the dispatch is on the metaclass
            if (cls == nint.Zero || !class_respondsToSelector(object_getClass(cls), sel)) return false;
            MsgV(cls, sel);
            return true;
        }
        catch { return false; }
        finally { objc_autoreleasePoolPop(pool); }
    }

    private static string Describe(nint nsError)
    {
        // A failure that set no error still yields a text, never a null why.
        if (nsError == nint.Zero) return "no error detail";
        try
        {
            var code = MsgNInt(nsError, sel_registerName("code"));
            var desc = Msg(nsError, sel_registerName("localizedDescription"));
            var cstr = desc == nint.Zero ? nint.Zero : Msg(desc, sel_registerName("UTF8String"));
            var text = cstr == nint.Zero ? null : Marshal.PtrToStringUTF8(cstr);
            // An error with code 3 and a description gives "code 3", a space and the description;
            // with no description text it is just "code 3".
            return "code " + code + (string.IsNullOrEmpty(text) ? "" : " " + text);
        }
        catch { return "error"; }
    }
}
