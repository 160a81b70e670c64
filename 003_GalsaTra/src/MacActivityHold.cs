/*
 * Keeps one process-wide NSProcessInfo activity open between Hold and Release so macOS treats the
 * process as busy while agent sessions run. MacActivityHold owns the state: a single token,
 * guarded by one lock, that is either zero or a retained activity. MacActivityNative does the
 * Objective-C messaging. Begin returns a retained activity, and End ends it and releases it. Every
 * Hold that succeeds is matched by at most one End, because Release clears the token before ending
 * it. Any number of Hold calls share the one activity, and a single Release ends it.
 */
using System;
using System.Runtime.Versioning;

namespace GalsaTra;

/// <summary>
/// Holds an NSProcessInfo activity while agent sessions are open.
///
/// macOS: NSProcessInfo.beginActivityWithOptions:reason:.  The activity is
/// owned by the process, not by a socket.  The option mask is
/// NSActivityUserInitiatedAllowingIdleSystemSleep (0x00EFFFFF): a
/// user-initiated activity that still lets the system idle-sleep.  Nothing
/// here can stop a physical lid close.
/// </summary>
[SupportedOSPlatform("macos")]
public sealed class MacActivityHold : IActivityHold
{
    /// <summary>Reason shown for the activity when the caller gives none.</summary>
    public const string DefaultReason = "GalsaTra: an AI agent session is open";

    /// <summary>
    /// Native seam, chosen once in the constructor. The public constructor uses the real
    /// objc_msgSend thunk, and the internal one lets a substitute be passed in.
    /// </summary>
    private readonly IMacActivityNative _native;
    private readonly object _lk = new();
    /// <summary>
    /// Zero means no activity is held. Any other value is the retained NSActivity from Begin, which
    /// only Release hands back to End.
    /// </summary>
    private IntPtr _token;

    public MacActivityHold() : this(new MacActivityNative()) { }

    internal MacActivityHold(IMacActivityNative native)
    {
        _native = native;
    }

    /// <summary>Always true on macOS.</summary>
    public bool Supported => true;

    public bool IsHeld
    {
        get
        {
            lock (_lk)
                return _token != IntPtr.Zero;
        }
    }

    /// <summary>
    /// Idempotent. If an activity is already held it returns true at once, leaves why null and
    /// ignores the new reason.
    /// </summary>
    public bool Hold(string reason, out string why)
    {
        why = null;
        lock (_lk)
        {
            if (_token != IntPtr.Zero)
                return true;
            IntPtr token;
            try
            {
                // NSActivityUserInitiatedAllowingIdleSystemSleep
                token = _native.Begin(0x00EFFFFF,
                    string.IsNullOrEmpty(reason) ? DefaultReason : reason, out why);
            }
            catch (Exception e)
            {
                // A throwing native call is reported through why rather than propagated, and no
                // token is stored.
                why = e.GetType().Name + ": " + e.Message;
                return false;
            }
            if (token == IntPtr.Zero)
            {
                // A nil activity can come back with why already set by Begin; only an empty why
                // gets this generic text.
                if (string.IsNullOrEmpty(why))
                    why = "beginActivityWithOptions:reason: returned nil";
                return false;
            }
            _token = token;
            return true;
        }
    }

    public void Release()
    {
        lock (_lk)
        {
            if (_token == IntPtr.Zero)
                return;
            // The field is cleared before End runs, so a throwing End can never leave a stale
            // token that a later Hold would mistake for a live activity.
            var t = _token;
            _token = IntPtr.Zero;
            try { _native.End(t); } catch { }
        }
    }
}

/// <summary>objc_msgSend thunk behind <see cref="MacActivityHold"/>.  Its own
/// type so the hold logic can run against a substitute.</summary>
[SupportedOSPlatform("macos")]
internal sealed class MacActivityNative : IMacActivityNative
{
    /// <summary>
    /// Returns a +1 retained NSActivity, or zero with why set. Every exit pops the autorelease pool
    /// and releases the CFString reason.
    /// </summary>
    public IntPtr Begin(ulong options, string reason, out string why)
    {
        why = null;
        IntPtr pool = ObjC.objc_autoreleasePoolPush();
        IntPtr reasonCF = IntPtr.Zero;
        try
        {
            IntPtr process = ProcessInfo();
            if (process == IntPtr.Zero)
            {
                why = "NSProcessInfo unavailable";
                return IntPtr.Zero;
            }
            IntPtr sel = ObjC.sel_registerName("beginActivityWithOptions:reason:");
            // Checks that the selector exists before sending it, so an older runtime yields a
            // readable why instead of an unrecognised-selector failure.
            if (!ObjC.class_respondsToSelector(ObjC.object_getClass(process), sel))
            {
                why = "beginActivityWithOptions:reason: missing";
                return IntPtr.Zero;
            }

            // A null reason becomes an empty CFString. Hold never passes null because it
            // substitutes DefaultReason.
            reasonCF = MacInterop.CFString(reason ?? "");

            // The NSActivity is autoreleased: own a reference before the
            // pool drains.
            IntPtr activity = ObjCPower.MsgU64Ptr(process, sel, options, reasonCF);
            if (activity == IntPtr.Zero)
            {
                why = "beginActivityWithOptions:reason: returned nil";
                return IntPtr.Zero;
            }
            return ObjC.Msg(activity, ObjC.sel_registerName("retain"));
        }
        catch (Exception e)
        {
            why = e.GetType().Name + ": " + e.Message;
            return IntPtr.Zero;
        }
        finally
        {
            MacInterop.Release(reasonCF);
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Ends the activity, then releases the retain taken in Begin. The release runs in finally, so
    /// the reference is dropped even when endActivity: throws or NSProcessInfo cannot be found.
    /// </summary>
    public void End(IntPtr token)
    {
        if (token == IntPtr.Zero)
            return;
        IntPtr pool = ObjC.objc_autoreleasePoolPush();
        try
        {
            IntPtr process = ProcessInfo();
            if (process != IntPtr.Zero)
                ObjC.MsgV(process, ObjC.sel_registerName("endActivity:"), token);
        }
        catch { }
        finally
        {
            try { ObjC.MsgV(token, ObjC.sel_registerName("release")); } catch { }
            ObjC.objc_autoreleasePoolPop(pool);
        }
    }

    private static IntPtr ProcessInfo()
    {
        IntPtr cls = ObjC.objc_getClass("NSProcessInfo");
        return cls == IntPtr.Zero ? IntPtr.Zero : ObjC.Msg(cls, ObjC.sel_registerName("processInfo"));
    }
}
