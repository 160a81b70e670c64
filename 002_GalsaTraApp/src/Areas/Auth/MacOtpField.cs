/*
 * Hosts a transparent AppKit text field inside an Avalonia view through raw Objective-C runtime
 * calls, so the system can autofill a one-time code while the owning OtpCodeBoxes draws what the
 * user sees. Creating the control builds and configures the field, starts a polling timer, and
 * moves focus to the field if the owner's input already has focus. Destroying it stops the timer
 * and releases the field. Each poll reports native focus and caret to the owner, passes changed
 * text to the owner, and writes the owner's result back when it differs; _lastNative holds the
 * last text synced in either direction.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;

namespace GalsaTra.App.Areas.Auth;

// A native single-line text field that holds all 6 one-time-code digits, so
// macOS can offer one-time-code autofill. The field is transparent and has no
// visible caret; OtpCodeBoxes draws the boxes, digits and caret.
internal sealed class MacOtpField : NativeControlHost
{
    /// <summary>
    /// The runtime library supplies class lookup, selector registration and objc_msgSend; AppKit is
    /// loaded separately only to read the content-type constant.
    /// </summary>
    private const string ObjCLib = "/usr/lib/libobjc.A.dylib";
    private const string AppKitLib = "/System/Library/Frameworks/AppKit.framework/AppKit";

    [StructLayout(LayoutKind.Sequential)]
    private struct NSRect { public double X, Y, W, H; }

    [StructLayout(LayoutKind.Sequential)]
    private struct NSRange { public nuint Location, Length; }

    [DllImport(ObjCLib, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(ObjCLib, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Each Msg overload binds objc_msgSend with a different argument and return shape, and the
    /// managed signature must match the Objective-C method being sent, because the runtime does not
    /// check it.
    /// </summary>
    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint Msg(nint self, nint sel);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgP(nint self, nint sel, nint a);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgS(nint self, nint sel, [MarshalAs(UnmanagedType.LPUTF8Str)] string a);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void MsgB(nint self, nint sel, [MarshalAs(UnmanagedType.U1)] bool a);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern void MsgN(nint self, nint sel, nint a);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgRect(nint self, nint sel, NSRect r);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    private static extern NSRange MsgRange(nint self, nint sel);

    [DllImport(ObjCLib, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool MsgBoolP(nint self, nint sel, nint a);

    private static nint S(string name) => sel_registerName(name);

    /// <summary>
    /// True only between a successful native creation and its destruction; every native call below
    /// checks it first and otherwise does nothing.
    /// </summary>
    internal bool Available { get; private set; }
    private string _lastNative = "";

    internal MacOtpField(OtpCodeBoxes owner) => _owner = owner;

    // Reads AppKit's NSTextContentTypeOneTimeCode constant; 0 when it is unavailable.
    private static nint OneTimeCodeType()
    {
        try
        {
            if (!NativeLibrary.TryLoad(AppKitLib, out var lib)) return 0;
            if (!NativeLibrary.TryGetExport(lib, "NSTextContentTypeOneTimeCode", out var sym) || sym == 0) return 0;
            // The export is the address of the constant's storage, so it is dereferenced to get
            // the string object itself.
            return Marshal.ReadIntPtr(sym);
        }
        catch { return 0; }
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Below macOS 11, without the content-type constant, or when allocation fails, the base
        // host is returned and Available stays false.
        if (!OperatingSystem.IsMacOSVersionAtLeast(11)) return base.CreateNativeControlCore(parent);
        try
        {
            var oneTimeCode = OneTimeCodeType();
            var cls = objc_getClass("NSTextField");
            if (oneTimeCode == 0 || cls == 0) return base.CreateNativeControlCore(parent);
            // Width falls back to OtpCodeBoxes.TotalWidth while the control has not been laid out
            // yet.
            var frame = new NSRect { X = 0, Y = 0, W = Bounds.Width > 0 ? Bounds.Width : OtpCodeBoxes.TotalWidth, H = 72 };
            var field = MsgRect(Msg(cls, S("alloc")), S("initWithFrame:"), frame);
            if (field == 0) return base.CreateNativeControlCore(parent);
            MsgP(field, S("setContentType:"), oneTimeCode);
            MsgB(field, S("setBezeled:"), false);
            MsgB(field, S("setBordered:"), false);
            MsgB(field, S("setDrawsBackground:"), false);
            MsgB(field, S("setEditable:"), true);
            MsgB(field, S("setSelectable:"), true);
            MsgN(field, S("setFocusRingType:"), 1); // NSFocusRingTypeNone
            var nsClear = Msg(objc_getClass("NSColor"), S("clearColor"));
            MsgP(field, S("setTextColor:"), nsClear); // the boxes draw the digits
            MsgP(field, S("setAccessibilityLabel:"), NSString("Verification code, 6 digits"));
            _field = field;
            Available = true;
            StartPolling();
            // Deferred so the field can be in a window by the time it runs; FocusNative needs that
            // window to make the field first responder.
            Dispatcher.UIThread.Post(() => { try { if (_owner.Input.IsFocused) FocusNative(); } catch { } }, DispatcherPriority.Background);
            return new PlatformHandle(field, "NSView");
        }
        catch (Exception ex)
        {
            Log("create " + ex.GetType().Name);
            Available = false;
            return base.CreateNativeControlCore(parent);
        }
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        StopPolling();
        // Only the field this class created is released here; any other handle came from the base
        // host and goes back to it.
        if (Available && control != null && control.Handle == _field)
        {
            try { Msg(_field, S("release")); } catch { }
            _field = 0;
            Available = false;
        }
        else base.DestroyNativeControlCore(control);
    }

    private static nint NSString(string s) =>
        MsgS(Msg(objc_getClass("NSString"), S("alloc")), S("initWithUTF8String:"), s ?? "");

    private static string ToManaged(nint nsString)
    {
        if (nsString == 0) return "";
        var p = Msg(nsString, S("UTF8String"));
        // A null pointer or a failed conversion yields an empty string, so callers always compare
        // non-null text.
        return (p != 0 ? Marshal.PtrToStringUTF8(p) : null) ?? "";
    }

    // Makes the native field the window's first responder and hides its caret.
    internal void FocusNative()
    {
        if (!Available || _field == 0) return;
        try
        {
            var w = Msg(_field, S("window"));
            // The field becomes first responder only when it is already in a window.
            if (w != 0) MsgBoolP(w, S("makeFirstResponder:"), _field);
            HideCaret();
        }
        catch (Exception ex) { Log("focus " + ex.GetType().Name); }
    }

    private void HideCaret()
    {
        // The insertion point belongs to the field editor, which exists only while the field is
        // being edited, so Poll repeats this.
        var editor = Msg(_field, S("currentEditor"));
        if (editor != 0)
            MsgP(editor, S("setInsertionPointColor:"), Msg(objc_getClass("NSColor"), S("clearColor")));
    }

    internal void SetNativeText(string text)
    {
        if (!Available || _field == 0) return;
        // Recording the pushed text stops the next poll from treating it as a native edit.
        try { MsgP(_field, S("setStringValue:"), NSString(text ?? "")); _lastNative = text ?? ""; }
        catch (Exception ex) { Log("set " + ex.GetType().Name); }
    }

    // Native edits (typing and autofill) do not notify Avalonia, so the field's
    // text, focus and selection are polled every 150 ms.
    private DispatcherTimer _poll;

    private void StartPolling()
    {
        if (_poll != null) return;
        _poll = new DispatcherTimer(TimeSpan.FromMilliseconds(150), DispatcherPriority.Input, (_, _) => Poll());
        _poll.Start();
    }

    private void StopPolling()
    {
        try { _poll?.Stop(); } catch { }
        _poll = null;
    }

    private void Poll()
    {
        if (!Available || _field == 0) return;
        try
        {
            var text = ToManaged(Msg(_field, S("stringValue")));
            var editor = Msg(_field, S("currentEditor"));
            // A current field editor counts as native focus; the caret is the selection start,
            // clamped to the int range, or -1 when the field is not focused.
            var focused = editor != 0;
            var caret = -1;
            if (focused)
            {
                HideCaret();
                var sel = MsgRange(editor, S("selectedRange"));
                caret = (int) Math.Min(int.MaxValue, sel.Location);
            }
            _owner.SetNativeFocus(focused, caret);
            if (text == _lastNative) return; // no native edit since the last sync
            _lastNative = text;
            // The owner may return different text; writing it back also updates _lastNative, so
            // the next poll sees no change and does not apply it again.
            var folded = _owner.ApplyNativeText(text);
            if (folded != text) SetNativeText(folded);
        }
        catch (Exception ex) { Log("poll " + ex.GetType().Name); StopPolling(); /* stop rather than log the same fault every 150 ms */ }
    }

    /// <summary>
    /// Logging failures are swallowed so that a diagnostic call never interrupts input handling.
    /// </summary>
    private static void Log(string s) { try { FO.Log("MAC_OTP " + s); } catch { } }

    private readonly OtpCodeBoxes _owner;
    private nint _field;
}
