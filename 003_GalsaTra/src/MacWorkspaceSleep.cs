/*
 * Forwards NSWorkspace will-sleep and did-wake notifications to a single process-wide sink. All
 * state is static and guarded by _gate, so every instance shares one observer registration.
 * Install stores the sink and then registers once. Remove clears the sink and then deregisters.
 * The unmanaged callbacks read the sink only through Volatile.Read and swallow every exception, so
 * a notification that arrives during Remove finds either the old sink or null.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Threading;

namespace GalsaTra;

/// <summary>
/// NSWorkspace willSleep / didWake, delivered to a <see cref="PowerChange"/>
/// sink.
///
/// The observer's two methods take (self, cmd, note) and only read the
/// static sink, so nothing cross-thread dereferences instance state.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed partial class MacWorkspaceSleep : IMacWorkspaceSleep
{
    private const string AppKitLib = "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const string ObserverClassName = "GalsaTraPowerObserver1";
    private const string SelWillSleep = "galsatraWillSleep:";
    private const string SelDidWake = "galsatraDidWake:";

    private static readonly object _gate = new();
    /// <summary>
    /// Written only under _gate with Volatile.Write and read lock-free by Deliver. Null means
    /// notifications are dropped.
    /// </summary>
    private static Action<PowerChange> _sink;   // read from unmanaged callbacks
    private static IntPtr _observer;
    private static IntPtr _center;
    private static bool _installed;

    /// <summary>
    /// A repeat Install after success only swaps the sink and returns true without registering
    /// again.
    /// </summary>
    public bool Install(Action<PowerChange> sink, out string why)
    {
        lock (_gate)
        {
            why = null;
            Volatile.Write(ref _sink, sink);
            if (_installed)
                return true;
            why = InstallCore();
            if (why != null)
            {
                // On failure the sink is cleared so no callback can reach a caller that was told
                // installation failed.
                Volatile.Write(ref _sink, null);
                PlatformLog.Write("power", "NSWorkspace sleep/wake not available: " + why);
                return false;
            }
            _installed = true;
            PlatformLog.Write("power", "NSWorkspace sleep/wake observer installed");
            return true;
        }
    }

    public void Remove()
    {
        lock (_gate)
        {
            Volatile.Write(ref _sink, null);
            if (!_installed)
                return;
            // Cleared before deregistering, so a later Install runs InstallCore again even if
            // removeObserver: threw.
            _installed = false;
            // Deregistering from the workspace centre stops deliveries; the
            // null sink above neutralises anything already in flight.
            IntPtr pool = ObjC.objc_autoreleasePoolPush();
            try { ObjC.MsgV(_center, ObjC.sel_registerName("removeObserver:"), _observer); }
            catch { }
            finally { ObjC.objc_autoreleasePoolPop(pool); }
        }
    }

    // An UnmanagedCallersOnly entry point must fail nowhere: a managed
    // exception unwinding through a notification trampoline is undefined.
    [UnmanagedCallersOnly]
    private static void WillSleep(IntPtr self, IntPtr cmd, IntPtr note)
    {
        Deliver(PowerChange.Suspend);
    }

    [UnmanagedCallersOnly]
    private static void DidWake(IntPtr self, IntPtr cmd, IntPtr note)
    {
        Deliver(PowerChange.Resume);
    }

    /// <summary>
    /// Shared by both callbacks. A throwing sink is swallowed here because nothing may escape an
    /// UnmanagedCallersOnly method.
    /// </summary>
    private static void Deliver(PowerChange c)
    {
        try
        {
            var sink = Volatile.Read(ref _sink);
            if (sink != null)
                sink(c);
        }
        catch { }
    }
}
