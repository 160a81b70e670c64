/*
 * Connects the core's agent control bridge to this session and keeps it in step with sign-in
 * changes. Start raises the bridge with delegates that read the current session and configuration
 * on every request. It then subscribes a session handler that passes each change through
 * RevokeReason to a revoke call, and starts agent-config registration on a background thread. Stop
 * undoes the subscription and the bridge, and _started and _onSession are the shared state that
 * tells Stop what Start managed to do.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GalsaTra.App.Services;

/// <summary>
/// App-side MCP wiring: starts the Core's control bridge for this session, revokes MCP
/// coordination when the session is lost, and registers the agents' entry at app launch.
/// Every entry point contains its own exceptions.
/// </summary>
internal static class AppMcpWiring
{
    /// <summary>
    /// Set once the bridge has started; Start returns early while it is set, and Stop clears it.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Kept so that Stop removes the very delegate instance Start added.
    /// </summary>
    private static EventHandler<CoreSessionChangedEventArgs>? _onSession;
    private static readonly object _registerLock = new object();

    /// <summary>
    /// Per-thread flag set while a sign-out is driven from this thread; the revoke
    /// decision skips the session-changed revoke while it is set.
    /// </summary>
    [ThreadStatic] private static bool _signOutInProgress;

    /// <summary>The flag the revoke hook consults for this thread.</summary>
    internal static bool SignOutInProgress { get => _signOutInProgress; set => _signOutInProgress = value; }

    /// <summary>
    /// Which reason (if any) a session-changed event invalidates MCP for. Null = no revoke.
    /// Pure helper, host-free.
    /// </summary>
    internal static string? RevokeReason(bool hadSession, bool signedIn, bool accountChanged,
        bool signOutInProgress, string? origin)
    {
        // Traces: previously signed in, now signed out, flag clear and origin null gives
        // "session_cleared", while origin "expired" gives "expired". Still signed in with
        // accountChanged gives "account_changed:" plus origin, which is just "account_changed:"
        // when origin is null. Signed in with the same account gives null.
        if (!hadSession) return null;                  // a first sign-in is registration-gate work
        if (!signedIn)
            return signOutInProgress ? null            // sign-out in progress on this thread: no revoke here
                : (string.IsNullOrEmpty(origin) ? "session_cleared" : origin);
        return accountChanged ? "account_changed:" + origin : null;
    }

    /// <summary>
    /// Raise the control bridge: coordination mode only, idempotent per process lifetime.
    /// False = nothing to stop; Stop is the symmetric retirement either way.
    /// </summary>
    internal static bool Start()
    {
        if (_started) return true;
        try
        {
            // Start is refused while the core is unloaded or coordination mode is off; a null
            // config does not block it.
            if (!CoreBoot.IsLoaded) return false;
            AC? cfg = CoreBoot.Config;
            if (cfg != null && !cfg.CoordinationMode) return false;
            if (!CoreMcpBridge.StartControlBridge(new CoreMcpBridge.BridgeHost
            {
                // Live provider for every request: a fresh sign-in reaches the bridge
                // without restarting it.
                Bearer = () => CoreBoot.Session?.Token,
                UserId = () => CoreBoot.Session?.UserId,
                Author = () => { var s = CoreBoot.Session;
                    // First and last name are joined and trimmed, so a missing part leaves no
                    // stray space. An empty result, or no session at all, gives null rather than
                    // an empty author.
                    string n = s == null ? "" : (s.FirstName + " " + s.LastName).Trim();
                    return n.Length == 0 ? null : n; },
                // Resolves whatever the client sends (site key OR derived project id) to the
                // stored site key, under ConfigLock.
                SiteName = pid =>
                {
                    try
                    {
                        var c = CoreBoot.Config;
                        // The config is read once into c before the lock. Null sites, an empty id,
                        // no match or any exception all yield null.
                        if (c?.Sites == null || string.IsNullOrEmpty(pid)) return null;
                        lock (CoreBoot.ConfigLock)
                        {
                            // A direct key hit wins. Otherwise each stored key is passed through
                            // DeriveProjectId and compared ignoring case, and the first matching
                            // key is returned.
                            if (c.Sites.ContainsKey(pid)) return pid;
                            foreach (var kv in c.Sites)
                                if (string.Equals(ProjectMetadataStore.DeriveProjectId(kv.Key), pid,
                                        StringComparison.OrdinalIgnoreCase)) return kv.Key;
                        }
                    }
                    catch { /* unresolved */ }
                    return null;
                },
                // Every configured site with its folder, under ConfigLock.
                ProjectFolders = () =>
                {
                    var list = new List<KeyValuePair<string, string>>();
                    try
                    {
                        var c = CoreBoot.Config;
                        if (c?.Sites != null)
                        {
                            lock (CoreBoot.ConfigLock)
                            {
                                // The copy is built under the lock so the bridge can walk it
                                // afterwards without holding the config lock. Sites with a null
                                // entry or an empty folder are left out.
                                foreach (var kv in c.Sites)
                                    if (kv.Value != null && !string.IsNullOrEmpty(kv.Value.Fo))
                                        list.Add(new KeyValuePair<string, string>(kv.Key, kv.Value.Fo));
                            }
                        }
                    }
                    catch { }
                    return list;
                }
            })) return false;
            // Set only after the bridge accepted the host; a refused start returns false with
            // nothing to stop.
            _started = true;

            // MCP coordination revocation on session loss or account change, unless the
            // background service owns the agent sign-out.
            _onSession = (s, e) =>
            {
                try
                {
                    // When the background service owns agent sign-out, this handler does nothing
                    // at all.
                    if (GalsaTra.App.Services.Background.ShellBackgroundService.OwnsAgentSignOut) return;
                    string? reason = RevokeReason(e.Previous != null, e.SignedIn, e.AccountChanged,
                        SignOutInProgress, e.Origin);
                    if (reason != null) CoreMcpBridge.OnAccountSignedOut(reason);
                }
                catch { /* event contract: never crash the raiser */ }
            };
            // Subscribed only after the bridge started, so the handler exists only while a started
            // bridge is wired.
            CoreBoot.SessionChanged += _onSession;

            // Best-effort agent-config registration; skipped outright under the sandbox.
            StartRegistration();
            return true;
        }
        catch { return false; }  // launch safety: never surface
    }

    /// <summary>
    /// Start the agent-config registration worker on one background thread, so it never
    /// runs on the UI thread; overlapping triggers serialize. Skipped outright for the
    /// sandbox and on platforms other than Windows and macOS. False = not started.
    /// </summary>
    internal static bool StartRegistration()
    {
        if (CoreBoot.SandboxMode) return false;
        // The worker is chosen before any thread is made, so unsupported platforms create no
        // thread.
        ThreadStart work;
        if (OperatingSystem.IsWindows())
            work = () => { try { WindowsMcpRegistration.StartForApp(); } catch { } };
        else if (OperatingSystem.IsMacOS())
            work = () => { try { MacMcpRegistration.StartForApp(); } catch { } };
        else
            return false;

        new Thread(() =>
        {
            // Each call starts a new thread; the shared lock makes a later one wait until the
            // running registration ends. IsBackground keeps these threads from holding the process
            // open at exit.
            lock (_registerLock) work();   // overlapping launch triggers serialize
        })
        { IsBackground = true, Name = "mcp-register" }.Start();
        return true;
    }

    /// <summary>
    /// Retire the MCP wiring at app shutdown: unhook the session event and stop the bridge.
    /// </summary>
    internal static void Stop()
    {
        // When Start never subscribed or never started the bridge, these steps are skipped, so
        // Stop can be called unconditionally at shutdown.
        try { if (_onSession != null) CoreBoot.SessionChanged -= _onSession; }
        catch { }
        _onSession = null;
        if (_started) CoreMcpBridge.StopControlBridge();
        // Cleared so that a later Start would raise the bridge again.
        _started = false;
    }
}
