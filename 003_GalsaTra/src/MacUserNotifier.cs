/*
 * Posts macOS notifications by sending Objective-C messages to the shared notification center, and
 * routes clicks on them back into the app. Preparation and the one-time authorization request run
 * under _gate and must come before Show; TryInit does both, and Show refuses until both have
 * happened. The authorization answer and add errors arrive later through the AuthDone and AddDone
 * blocks, which write _authState and _asyncError with volatile writes. Each posted notification
 * registers its click handler in the shared _clicks table under a generated identifier, and
 * DidReceive reads that identifier and the stored launch value back when the user clicks.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;

namespace GalsaTra;

/// <summary>
/// Posts notifications through macOS's own <c>UserNotifications</c>
/// framework. Authorization is requested once and answered asynchronously,
/// and a click is routed back by the notification's identifier and the
/// launch value stored in its user info.
/// <para />
/// It is turned on with <c>GALSATRA_MAC_NOTIFIER=usernotifications</c>.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed unsafe partial class MacUserNotifier : INotifier
{
    /// <summary>
    /// Written into the user info by Show and read back by DidReceive, so both sides must use this
    /// same key.
    /// </summary>
    public const string UserInfoLaunchKey = "galsatra_launch";
    public const int Keep = 32;
    /// <summary>
    /// Checked on both sides: Show leaves an overlong value out of the user info, and DidReceive
    /// drops one read back.
    /// </summary>
    public const int MaxLaunch = 2048;

    private const string UNLib =
        "/System/Library/Frameworks/UserNotifications.framework/UserNotifications";

    private const string SystemLib = "/usr/lib/libSystem.B.dylib";
    private const string DelegateClassName = "GalsaTraUNDelegate1";

    // Alert | Sound.
    private const nuint AuthAlertSound = 6;
    // Banner | List | Sound.
    private const nuint PresentBannerListSound = 26;

    /// <summary>
    /// Guards _prepared, _authRequested and _prepareError; _authState and _asyncError are written
    /// by callbacks outside it and read with Volatile instead.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>
    /// Target of every request, removal and authorization message; used only after PrepareLocked
    /// has succeeded.
    /// </summary>
    private static nint _center;
    private static nint _delegate;

    // The blocks are global blocks that live for the whole process.
    private static nint _authBlock;
    private static nint _addBlock;

    private static nint _clsContent;
    private static nint _clsRequest;
    private static nint _clsSound;

    private static bool _prepared;
    private static bool _authRequested;

    /// <summary>
    /// Static, so every instance and every click callback shares one table of pending click
    /// handlers.
    /// </summary>
    private static readonly NotificationClicks _clicks = new(Keep);

    /// <summary>
    /// <c>-1</c> until the authorization answer arrives, <c>0</c> allowed,
    /// <c>1</c> turned off by the user.
    /// </summary>
    private static int _authState = -1;

    /// <summary>
    /// Sticky: once set, PrepareLocked returns it on every later call without trying again.
    /// </summary>
    private static string? _prepareError;
    /// <summary>
    /// Set by the asynchronous callbacks; AuthDone replaces it with null when permission is granted
    /// without an error.
    /// </summary>
    private static string? _asyncError;

    private string? _lastError;

    public static event Action<string>? LaunchRequested;

    public string Kind => "usernotifications";

    /// <summary>
    /// Exposes the raw authorization state: -1 while unanswered, 0 allowed, 1 turned off.
    /// </summary>
    public int Setting => Volatile.Read(ref _authState);

    /// <summary>
    /// Precedence is the framework's asynchronous error, then this instance's last failure, then
    /// the shared preparation error.
    /// </summary>
    public string? LastError => Volatile.Read(ref _asyncError) ?? _lastError ?? _prepareError;

    /// <summary>
    /// Prepares the framework objects and the delegate once; true when they
    /// are ready.
    /// </summary>
    public static bool PrepareDelegate()
    {
        lock (_gate) return PrepareLocked() == null;
    }

    /// <summary>
    /// <see cref="PrepareDelegate" /> only when this backend is chosen
    /// (<see cref="MacNotifierChoice" />).
    /// </summary>
    public static bool PrepareIfChosen()
    {
        string? executable = null;
        try { executable = Environment.ProcessPath; } catch { }
        var chosen = MacNotifierChoice.Choose(
            executable, Environment.GetEnvironmentVariable("GALSATRA_MAC_NOTIFIER"));
        // Same selection as MacNotifiers.Create, so the delegate is prepared only when this
        // backend is the one that will be built; a failure reading the process path leaves it
        // null.
        return chosen == "usernotifications" && PrepareDelegate();
    }

    /// <summary>
    /// Returns true as soon as the request is sent, before any answer, so Setting can still be -1
    /// right after it.
    /// </summary>
    public bool TryInit(string iconPath)
    {
        lock (_gate)
        {
            var prepareError = PrepareLocked();
            if (prepareError != null) { _lastError = prepareError; return false; }

            if (!_authRequested)
            {
                // Set before the call, so the request is sent once per process, across instances,
                // even if the call throws.
                _authRequested = true;

                // Asked once; the answer arrives in AuthDone.
                var pool = ObjC.objc_autoreleasePoolPush();
                try
                {
                    ObjC.MsgNuintPtr(
                        _center, Sel("requestAuthorizationWithOptions:completionHandler:"),
                        AuthAlertSound, _authBlock);
                }
                finally { ObjC.objc_autoreleasePoolPop(pool); }
            }
            return true;
        }
    }

    /// <summary>
    /// Failure is recorded and repeated rather than retried.
    /// </summary>
    private static string? PrepareLocked()
    {
        // Caller must hold _gate.
        if (_prepared) return null;
        if (_prepareError != null) return _prepareError;

        _prepareError = PrepareCore();
        if (_prepareError == null) _prepared = true;
        return _prepareError;
    }

    /// <summary>
    /// Writes the literal and reserved fields rather than relying on them being
    /// nil, so the contract does not depend on the memory having been
    /// zero-filled.
    /// </summary>
    private static nint NewGlobalBlock(nint isa, nint invoke, string signature)
    {
        // The signature string and descriptor are separate allocations whose addresses are stored
        // in the literal, so all three must outlive the block.
        var utf8 = Marshal.StringToCoTaskMemUTF8(signature);
        var descriptor = (byte*)NativeMemory.AllocZeroed((nuint)ObjCBlockLayout.DescriptorSize);
        var literal = (byte*)NativeMemory.AllocZeroed((nuint)ObjCBlockLayout.LiteralSize);

        ObjCBlockLayout.Write(
            new Span<byte>(literal, ObjCBlockLayout.LiteralSize),
            new Span<byte>(descriptor, ObjCBlockLayout.DescriptorSize),
            (ulong)isa, (ulong)invoke, (ulong)descriptor, (ulong)utf8);

        // The block memory is never freed.
        return (nint)literal;
    }

    /// <summary>
    /// Order: check readiness, build the content, register the click, create the request, then
    /// submit it; any failure after registration takes the click back.
    /// </summary>
    public bool Show(string title, string text, string launch, Action clicked)
    {
        lock (_gate)
        {
            if (!_prepared || !_authRequested)
            {
                _lastError = _prepareError ?? "UserNotifications: TryInit first";
                return false;
            }
        }
        // Only an explicit refusal blocks posting; an unanswered request (-1) still lets the
        // notification go out.
        if (Volatile.Read(ref _authState) == 1)
        {
            _lastError = "notifications are turned off for GalsaTra (System Settings > Notifications)";
            return false;
        }

        // The pool drains objects returned by class factories, such as the request and default
        // sound, when the call ends.
        var pool = ObjC.objc_autoreleasePoolPush();
        nint content = 0, titleStr = 0, bodyStr = 0, idStr = 0, request = 0;
        nint launchKeyStr = 0, launchStr = 0, userInfo = 0;
        string? id = null;
        try
        {
            // Created with alloc and init, so it is owned here and released explicitly in finally.
            content = ObjC.Msg(ObjC.Msg(_clsContent, Sel("alloc")), Sel("init"));
            if (content == 0) { _lastError = "UserNotifications: content not created"; return false; }

            titleStr = MacInterop.CFString(CleanTitle(title));
            bodyStr = MacInterop.CFString(CleanBody(text));
            ObjC.MsgV(content, Sel("setTitle:"), titleStr);
            ObjC.MsgV(content, Sel("setBody:"), bodyStr);

            // Without a sound the banner arrives silent.
            var sound = ObjC.Msg(_clsSound, Sel("defaultSound"));
            if (sound != 0) ObjC.MsgV(content, Sel("setSound:"), sound);

            // An empty or overlong launch value is not an error: the notification is posted
            // without user info and its click carries no launch value.
            if (!string.IsNullOrEmpty(launch) && launch.Length <= MaxLaunch)
            {
                launchKeyStr = MacInterop.CFString(UserInfoLaunchKey);
                launchStr = MacInterop.CFString(launch);
                userInfo = MacInterop.Dictionary(new[] { launchKeyStr }, new[] { launchStr });
                ObjC.MsgV(content, Sel("setUserInfo:"), userInfo);
            }

            // Registered before the request exists, so a click can never arrive for an identifier
            // the table does not know.
            id = _clicks.Add(clicked);
            idStr = MacInterop.CFString(id);

            // The registered click is taken back on every failed exit.
            request = ObjC.Msg(_clsRequest, Sel("requestWithIdentifier:content:trigger:"),
                               idStr, content, 0);
            if (request == 0) { _clicks.Take(id); _lastError = "UserNotifications: request not created"; return false; }

            // True only means submitted; a rejection arrives later in AddDone as _asyncError.
            ObjC.MsgV(_center, Sel("addNotificationRequest:withCompletionHandler:"), request, _addBlock);
            return true;
        }
        catch (Exception exc)
        {
            if (id != null) _clicks.Take(id);
            _lastError = "UserNotifications: " + exc.GetType().Name + " " + exc.Message;
            return false;
        }
        finally
        {
            // The request is not released here; it comes from a class factory rather than
            // alloc/init.
            if (content != 0) ObjC.MsgV(content, Sel("release"));
            MacInterop.Release(titleStr);
            MacInterop.Release(bodyStr);
            MacInterop.Release(idStr);
            MacInterop.Release(launchKeyStr);
            MacInterop.Release(launchStr);
            MacInterop.Release(userInfo);
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }

    public void Clear()
    {
        // The click table is emptied even when preparation never succeeded; removing notifications
        // needs the center, and its failures are ignored.
        _clicks.Clear();
        lock (_gate) if (!_prepared) return;

        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            ObjC.MsgV(_center, Sel("removeAllDeliveredNotifications"));
            ObjC.MsgV(_center, Sel("removeAllPendingNotificationRequests"));
        }
        catch { }
        finally { ObjC.objc_autoreleasePoolPop(pool); }
    }

    /// <returns>control characters removed</returns>
    public static string CleanTitle(string s) => Clean(s, false);

    /// <summary>
    /// Body keeps its line breaks. Title stays single-line.
    /// </summary>
    public static string CleanBody(string s) => Clean(s, true);

    /// <summary>
    /// Example: "a\tb\r\nc" becomes "a b c" as a title and "a b\nc" as a body; other characters
    /// below space and DEL are dropped.
    /// </summary>
    private static string Clean(string s, bool keepNewlines)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch == '\n') sb.Append(keepNewlines ? '\n' : ' ');
            else if (ch == '\r') { }
            else if (ch == '\t') sb.Append(' ');
            else if (ch >= ' ' && ch != '\x7f') sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Records the authorization answer and its error, if any.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void AuthDone(nint block, byte granted, nint error)
    {
        try
        {
            // A zero granted byte maps to state 1, any other value to 0; an error from the
            // framework takes priority over the turned-off message.
            Volatile.Write(ref _authState, granted == 0 ? 1 : 0);
            Volatile.Write(ref _asyncError, error != 0
                ? "UserNotifications authorization: " + Describe(error)
                : granted != 0
                    ? null
                    : "notifications are turned off for GalsaTra (System Settings > Notifications)");
            PlatformLog.Write("notifications",
                granted != 0 ? "macOS notifications allowed" : "macOS notifications not allowed by the user");
        }
        catch { }
    }

    [UnmanagedCallersOnly]
    private static void AddDone(nint block, nint error)
    {
        try
        {
            // Only failures are recorded; a successful add leaves _asyncError as it was.
            if (error != 0)
            {
                var msg = "UserNotifications add: " + Describe(error);
                Volatile.Write(ref _asyncError, msg);
                PlatformLog.Write("notifications", msg);
            }
        }
        catch { }
    }

    /// <summary>
    /// Shows a notification as a banner, in the list and with sound also while
    /// the app is in front.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void WillPresent(nint self, nint cmd, nint center, nint notification, nint completion)
    {
        // Called while the app is frontmost; passing the options to the completion block lets the
        // notification show anyway.
        try { CallBlock(completion, PresentBannerListSound); }
        catch { }
    }

    [UnmanagedCallersOnly]
    private static void DidReceive(nint self, nint cmd, nint center, nint response, nint completion)
    {
        try
        {
            string? id = null, launch = null;
            var pool = ObjC.objc_autoreleasePoolPush();
            try
            {
                // Each step of the response, notification, request and content chain is checked
                // for nil, leaving id or launch null when any is missing.
                var notification = response != 0 ? ObjC.Msg(response, Sel("notification")) : 0;
                var request = notification != 0 ? ObjC.Msg(notification, Sel("request")) : 0;
                if (request != 0)
                {
                    id = Utf8(ObjC.Msg(request, Sel("identifier")));
                    var content = ObjC.Msg(request, Sel("content"));
                    var userInfo = content != 0 ? ObjC.Msg(content, Sel("userInfo")) : 0;
                    if (userInfo != 0)
                    {
                        var key = MacInterop.CFString(UserInfoLaunchKey);
                        try
                        {
                            var obj = ObjC.Msg(userInfo, Sel("objectForKey:"), key);
                            // Only an NSString value is taken as the launch value; anything else
                            // under the key is ignored.
                            if (obj != 0 && IsNSString(obj)) launch = Utf8(obj);
                        }
                        finally { MacInterop.Release(key); }
                    }
                }
            }
            finally { ObjC.objc_autoreleasePoolPop(pool); }

            // An overlong launch value is ignored.
            if (launch != null && launch.Length > MaxLaunch) launch = null;

            // The callback raises LaunchRequested with the launch value; the returned result is
            // only logged.
            var result = NotificationClicks.Route(_clicks, id, launch,
                u => { LaunchRequested?.Invoke(u); });
            PlatformLog.Write("notifications", "click -> " + result);
        }
        catch { }
        finally
        {
            // The completion handler is called exactly once on every path.
            try { CallBlock(completion); } catch { }
        }
    }

    /// <summary>
    /// Returns "code N" with the localized description appended when present, or "error" if reading
    /// the error throws.
    /// </summary>
    private static string Describe(nint nsError)
    {
        var pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            var code = ObjC.Msg(nsError, Sel("code"));
            var s = Utf8(ObjC.Msg(nsError, Sel("localizedDescription")));
            return "code " + code + (string.IsNullOrEmpty(s) ? "" : " " + s);
        }
        catch { return "error"; }
        finally { ObjC.objc_autoreleasePoolPop(pool); }
    }

    private static bool IsNSString(nint obj)
    {
        // Looked up on every call and false when the NSString class cannot be found.
        var cls = ObjC.objc_getClass("NSString");
        return cls != 0 && ObjC.MsgBool(obj, Sel("isKindOfClass:"), cls);
    }

    private static string? Utf8(nint nsString)
    {
        if (nsString == 0) return null;
        // Copied into a managed string before the caller pops its pool, so the returned string
        // does not depend on the native buffer.
        var p = ObjC.Msg(nsString, Sel("UTF8String"));
        return p != 0 ? Marshal.PtrToStringUTF8(p) : null;
    }

    private static bool RespondsClass(nint cls, string selector)
    {
        // Asks the metaclass, so this tests for a class method rather than an instance method.
        var meta = ObjC.object_getClass(cls);
        return meta != 0 && ObjC.class_respondsToSelector(meta, Sel(selector));
    }

    private static readonly System.Collections.Generic.Dictionary<string, nint> _sels =
        new(StringComparer.Ordinal);

    private static nint Sel(string name)
    {
        // Locked because callbacks can arrive on framework threads; the cache saves repeated
        // runtime lookups for the same name.
        lock (_sels)
        {
            if (!_sels.TryGetValue(name, out var s))
            {
                s = ObjC.sel_registerName(name);
                _sels[name] = s;
            }
            return s;
        }
    }
}
