/*
 * Decides at startup whether the main window is shown or the app starts hidden in the menu bar,
 * and stores the window frame as a text setting. On macOS, InstallLaunchObserver registers an
 * Objective-C class created at runtime as an observer of the app's launching notifications; its
 * callback reads the current Apple event, classifies it through KindOf and publishes the kind.
 * Begin then applies a kind that is already known, or waits for the observer's Known event or a
 * timer, whichever fires first. Apply shows the window unless a login-item launch can hide it in
 * the menu bar. WindowBounds round-trips the frame through a comma-separated string, and
 * ShellWindowHostOptions carries the hooks a host is built with.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using GalsaTra.App.Services;

namespace GalsaTra.App.Shell;

/// <summary>
/// Menu-bar start for login-item GUI launches. The native observer is
/// installed before the first main-window show; then the process waits
/// briefly for the launch Apple event so a user click never hides the window.
/// </summary>
internal static class ShellStartup
{
    /// <summary>
    /// A wait in milliseconds for Begin's waitMs; Begin clamps a negative wait to 0.
    /// </summary>
    public const int WaitMs = 1500;
    /// <summary>ASCII 'oapp' -- kAEOpenApplication event id.</summary>
    internal const uint KAEOpenApplication = 0x6F617070;
    /// <summary>ASCII 'prdt' -- keyAEPropData parameter keyword on kAEOpenApplication.</summary>
    internal const uint KeyAEPropData = 0x70726474;
    /// <summary>Value of that parameter when the app was launched as a login item.</summary>
    internal const uint KeyAELaunchedAsLogInItem = 0x6C676974;

    internal static ILaunchKindSource? LaunchSource { get; private set; }

    /// <summary>
    /// Both conditions are needed to start hidden; User, Unknown, or a missing menu-bar icon all
    /// mean show.
    /// </summary>
    public static bool StartHidden(LaunchKind kind, bool hasMenuBarIcon)
        => kind == LaunchKind.LoginItem && hasMenuBarIcon;

    /// <summary>
    /// Example: KAEOpenApplication with propData KeyAELaunchedAsLogInItem gives LoginItem; the same
    /// event with null or any other propData gives User; any other event gives Unknown, which
    /// leaves the decision open.
    /// </summary>
    public static LaunchKind KindOf(uint eventId, uint? propData)
    {
        if (eventId != KAEOpenApplication)
            return LaunchKind.Unknown;
        if (propData == null || propData.Value != KeyAELaunchedAsLogInItem)
            return LaunchKind.User;
        return LaunchKind.LoginItem;
    }

    internal static void InstallLaunchObserver()
    {
        // Off macOS, or once a source is installed, this does nothing; LaunchSource stays null
        // when Install returns false or throws.
        if (!OperatingSystem.IsMacOS() || LaunchSource != null)
            return;
        try
        {
            var observer = new NativeLaunchKindSource();
            if (observer.Install())
                LaunchSource = observer;
        }
        catch (Exception ex)
        {
            Log("install " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Main-window activation is deferred until the launch kind is known or
    /// the wait ends, whichever comes first.
    /// Returns true when we hid at launch (no Window.Show).
    /// </summary>
    internal static bool Begin(ShellWindowHost host, ILaunchKindSource? source, int waitMs,
        Action<int, Action>? schedule = null)
    {
        if (host == null)
            return false;
        // With no launch source the window is shown at once and the result is not hidden.
        if (source == null)
        {
            host.Show();
            return false;
        }

        LaunchKind known;
        // A kind that was set before Begin runs is applied directly, and Apply's hidden result is
        // returned.
        try { known = source.Kind; } catch { known = LaunchKind.Unknown; }
        if (known != LaunchKind.Unknown)
            return Apply(host, known);

        // done makes decide run once: the Known callback and the timer both call it, and whichever
        // comes second returns early. With the default scheduler both paths run on the UI thread.
        bool done = false;
        Action decide = () =>
        {
            if (done) return;
            done = true;
            LaunchKind kind;
            // Kind is read again at decision time; when the timer wins with the kind still
            // Unknown, Apply shows the window.
            try { kind = source.Kind; } catch { kind = LaunchKind.Unknown; }
            Apply(host, kind);
        };
        // The callback may arrive on the observer's thread; hop to the UI thread.
        try { source.Known += () => Dispatcher.UIThread.Post(decide); }
        catch { /* leave the delay + fallback to Kind below */ }
        // A negative wait becomes 0; if scheduling throws, decide runs immediately on this thread.
        try { (schedule ?? Later).Invoke(Math.Max(0, waitMs), decide); }
        catch { decide(); }
        // The deferred path always returns false, even if the later decision hides the window,
        // because that happens after Begin has returned.
        return false;
    }

    /// <summary>Apply the startup mode for the launch kind.</summary>
    private static bool Apply(ShellWindowHost host, LaunchKind k)
    {
        Log("launch kind=" + k);
        // StartHiddenInMenuBar may return false, and then the window is shown as for any other
        // launch.
        if (k == LaunchKind.LoginItem && host.StartHiddenInMenuBar())
            return true;
        host.Show();
        return false;
    }

    private static void Later(int ms, Action a)
    {
        // A one-shot timer: the first tick stops it before running the action, so the action runs
        // once.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, __) =>
        {
            t.Stop();
            a();
        };
        t.Start();
    }

    private static void Log(string s)
    {
        // A logging failure is swallowed, so it cannot interrupt startup.
        try { FO.Log("SHELL_STARTUP " + s); } catch { }
    }
}

/// <summary>
/// Observes the NSApplication will/did-finish-launching notifications before
/// the message loop and reads the current Apple event to classify the launch.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class NativeLaunchKindSource : ILaunchKindSource
{
    /// <summary>
    /// volatile so a kind written by the notification callback is seen by readers on other threads,
    /// such as Begin reading Kind.
    /// </summary>
    private volatile LaunchKind _kind = LaunchKind.Unknown;
    public LaunchKind Kind => _kind;
    public event Action? Known;

    internal bool Install()
    {
        // Foundation is loaded up front so that objc_getClass can find NSNotificationCenter,
        // NSString and NSAppleEventManager; the result is ignored, and a failure shows up later as
        // zero handles.
        NativeLibrary.TryLoad(FoundationLib, out _);
        // The installation runs inside an autorelease pool, so the autoreleased objects it
        // creates, such as the NSString names, are released when it returns.
        nint pool = objc_autoreleasePoolPush();
        try
        {
            return InstallCore();
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    private bool InstallCore()
    {
        nint nsObject = objc_getClass("NSObject");
        // The class is looked up first, so a second install in the same process reuses it instead
        // of registering the same name twice; only a newly created class gets the method added and
        // is registered.
        nint cls = objc_getClass(ClassName);
        nint sel = sel_registerName(Selector);
        if (cls == IntPtr.Zero)
        {
            cls = objc_allocateClassPair(nsObject, ClassName, (nuint)0);
            if (cls == IntPtr.Zero)
                return false;
            // The delegate is held in a static field so the garbage collector does not collect it
            // while native code holds the function pointer made from it.
            _imp = OnNote;
            // "v@:@" is the Objective-C type encoding for a void method taking self, _cmd and one
            // object, which matches NoteImp's signature.
            if (!class_addMethod(cls, sel, Marshal.GetFunctionPointerForDelegate(_imp), "v@:@"))
                return false;
            objc_registerClassPair(cls);
        }

        // The native callback is static and reaches its instance through _current, so the most
        // recently installed source receives the notifications.
        _current = this;
        nint observer = MsgPtr(MsgPtr(cls, sel_registerName("alloc")), sel_registerName("init"));
        _observer = observer; // keep the observer object alive for the process
        nint center = MsgPtr(objc_getClass("NSNotificationCenter"), sel_registerName("defaultCenter"));
        // The zero checks run only after the alloc/init chain; if the observer or the default
        // center is zero, nothing is registered and Install reports false.
        if (observer == IntPtr.Zero || center == IntPtr.Zero)
            return false;
        // Observing both will-finish and did-finish gives two chances to read an Apple event;
        // OnNote ignores later calls once a kind is set.
        foreach (string name in new[] { "NSApplicationWillFinishLaunchingNotification", "NSApplicationDidFinishLaunchingNotification" })
        {
            MsgVoid4(center, sel_registerName("addObserver:selector:name:object:"),
                observer, sel, NsString(name), IntPtr.Zero);
        }
        return true;
    }

    private static nint NsString(string s)
    {
        // The string is copied into native UTF-8 memory for stringWithUTF8String:, which copies
        // the bytes into a new NSString, so the buffer can be freed right after the call.
        nint utf8 = Marshal.StringToCoTaskMemUTF8(s);
        try
        {
            return MsgPtrPtr(objc_getClass("NSString"), sel_registerName("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    // Called on the main thread; never throws into ObjC.
    private static void OnNote(nint self, nint cmd, nint note)
    {
        NativeLaunchKindSource? inst = _current;
        // Returns early once a kind is set, so a later notification does not raise Known again.
        if (inst == null || inst._kind != LaunchKind.Unknown)
            return;
        try
        {
            nint am = MsgPtr(objc_getClass("NSAppleEventManager"), sel_registerName("sharedAppleEventManager"));
            nint e = am == IntPtr.Zero ? IntPtr.Zero : MsgPtr(am, sel_registerName("currentAppleEvent"));
            // With no current Apple event the kind stays Unknown, leaving the decision to the next
            // notification or to Begin's timer.
            if (e == IntPtr.Zero)
                return;
            uint ev = MsgUInt(e, sel_registerName("eventID"));
            // A missing keyAEPropData parameter becomes null, which KindOf counts as a user
            // launch.
            nint param = MsgPtrUInt(e, sel_registerName("paramDescriptorForKeyword:"), ShellStartup.KeyAEPropData);
            uint? prop = param == IntPtr.Zero ? null : MsgUInt(param, sel_registerName("enumCodeValue"));
            LaunchKind kind = ShellStartup.KindOf(ev, prop);
            // An event other than open-application leaves the kind Unknown.
            if (kind == LaunchKind.Unknown)
                return;
            // Known is raised on the callback's thread; Begin's handler posts its decision to the
            // UI thread.
            inst._kind = kind;
            inst.Known?.Invoke();
        }
        catch
        {
            // Leave Kind unknown; Avalonia delayed-window fallback still applies.
        }
    }

    private const string Lib = "/usr/lib/libobjc.A.dylib";
    private const string FoundationLib = "/System/Library/Frameworks/Foundation.framework/Foundation";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NoteImp(nint self, nint cmd, nint note);

    private static NoteImp? _imp;
    private static nint _observer;

    /// <summary>
    /// Fixed class name and selector; the class is registered once per process and then reused by
    /// later installs.
    /// </summary>
    private const string ClassName = "GalsaTraLaunchKindObserver";
    private const string Selector = "galsaTraLaunchNote:";
    private static NativeLaunchKindSource? _current;

    [DllImport(Lib, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(Lib, EntryPoint = "objc_allocateClassPair")]
    private static extern nint objc_allocateClassPair(nint superclass, [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        nuint extraBytes);

    [DllImport(Lib, EntryPoint = "objc_registerClassPair")]
    private static extern void objc_registerClassPair(nint cls);

    [DllImport(Lib, EntryPoint = "class_addMethod")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool class_addMethod(nint cls, nint name, nint imp,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string types);

    [DllImport(Lib, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(Lib, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// objc_msgSend is bound once for each argument and return shape used here, because every
    /// managed declaration must match the native signature of the calls made through it.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgPtr(nint self, nint sel);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgPtrPtr(nint self, nint sel, nint a);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern nint MsgPtrUInt(nint self, nint sel, uint a);

    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern uint MsgUInt(nint self, nint sel);

    /// <summary>
    /// The four extra arguments carry the observer, selector, notification name and sender object
    /// for addObserver:selector:name:object:.
    /// </summary>
    [DllImport(Lib, EntryPoint = "objc_msgSend")]
    private static extern void MsgVoid4(nint self, nint sel, nint a, nint b, nint c, nint d);
}

/// <summary>
/// Window frame record persisted as a single setting: screen position,
/// client size and the maximized state. An unparseable value is discarded,
/// never half-applied.
/// </summary>
public sealed class WindowBounds
{
    public int X;
    public int Y;
    public double Width;
    public double Height;
    public bool Maximized;

    /// <summary>"X,Y,W,H,M" with the invariant culture; the exact inverse of
    /// <see cref="Parse"/>. Width/Height are rounded.</summary>
    public override string ToString()
    {
        // The invariant culture keeps another culture's number format out of the comma-separated
        // fields. Example: X -8, Y 0, Width 1280.4, Height 800.6, maximized gives
        // "-8,0,1280,801,1". Math.Round rounds halves to even, so a height of 800.5 is written as
        // 800.
        CultureInfo c = CultureInfo.InvariantCulture;
        return X.ToString(c) + "," + Y.ToString(c) + "," +
            Math.Round(Width).ToString(c) + "," + Math.Round(Height).ToString(c) + "," +
            (Maximized ? "1" : "0");
    }

    /// <summary>The persisted record, or null for anything that is not exactly
    /// five fields / an implausible rect.</summary>
    public static WindowBounds? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return null;
        // Anything other than exactly five comma-separated fields is rejected.
        string[] p = s.Split(',');
        if (p.Length != 5)
            return null;
        CultureInfo c = CultureInfo.InvariantCulture;
        if (!int.TryParse(p[0], NumberStyles.Integer, c, out int x) ||
            !int.TryParse(p[1], NumberStyles.Integer, c, out int y))
            return null;
        if (!double.TryParse(p[2], NumberStyles.Float, c, out double w) ||
            !double.TryParse(p[3], NumberStyles.Float, c, out double h))
            return null;
        // Width must be 800 to 20000 and height 520 to 20000, while the position is not
        // range-checked; for example "0,0,640,480,0" returns null.
        if (w < 800 || h < 520 || w > 20000 || h > 20000)
            return null;
        // Any fifth field other than "1", including "true", reads as not maximized.
        return new WindowBounds { X = x, Y = y, Width = w, Height = h, Maximized = p[4] == "1" };
    }
}

/// <summary>Injected window factory and lifetime policy.</summary>
internal sealed class ShellWindowHostOptions
{
    /// <summary>Builds the window from the finished bootstrap.</summary>
    public Func<ShellBootstrap, MainWindow>? Factory;
    /// <summary>Tray creation hook: returns a tray controller, or null when the
    /// host has no tray surface.</summary>
    public Func<ShellWindowHost, TrayController?>? TrayFactory;
    /// <summary>
    /// These hooks are plain fields and stay null unless the caller sets them.
    /// </summary>
    public IMacApp? MacApp;
    public Func<bool, bool>? HideFromDockOnClose;
    public IClassicDesktopStyleApplicationLifetime? Desktop;
    /// <summary>Read the persisted window rect, or null for no saved rect.</summary>
    public Func<WindowBounds>? LoadBounds;
    /// <summary>Persist the rect the user left the window in.</summary>
    public Action<WindowBounds>? SaveBounds;
    public Action? ReleaseMemory;
    public Func<int>? CloudReach;
}
