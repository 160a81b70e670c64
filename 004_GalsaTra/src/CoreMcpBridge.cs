/*
 * Decides whether a launch is an agent-server invocation and, if it is, runs it to an exit code. A
 * partial sandbox configuration is refused with code 3. Base paths are then prepared once, and the
 * first recognised argument picks the mode: a registration check, a self-test, or the stdio server
 * loop wrapped in the workload-channel client. Any exception during that dispatch is logged and
 * gives code 2. The control bridge runs the same one-time path preparation before wiring the
 * host's providers, so both sides resolve the same base directory. Small helpers build
 * control-file, log and agent_io paths as strings without touching the filesystem.
 */
using System;
using System.IO;
using System.Text.Json;

namespace GalsaTra;

/// <summary>
/// The core-side entry for the agent (MCP) process. The platform shell passes its args here;
/// when they ask for MCP, this runs the invocation to completion and returns the exit code.
///
/// Three modes, chosen by argument:
///   • <c>--mcp</c>                — stdio transport: the agent server runs its loop over stdin/stdout.
///   • <c>--mcp-selftest</c>       — runs the agent server's self-test and exits with its result.
///   • <c>--mcp-register-check</c> — prints whether Windows registration can work here.
///
/// It also starts the control bridge, which hands the running app's auth, site and
/// project folders to the agent side.
/// </summary>
public static class CoreMcpBridge
{
    public const string McpArg = "--mcp";
    public const string SelfTestArg = "--mcp-selftest";
    public const string RegisterCheckArg = "--mcp-register-check";

    /// <summary>True when the process was started for the MCP agent path.</summary>
    public static bool IsMcpInvocation(string[] args)
    {
        // A null array counts as a normal launch. Matching ignores case and position, so "x --MCP"
        // is an agent invocation.
        if (args == null) return false;
        foreach (string a in args)
        {
            if (string.Equals(a, McpArg, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, SelfTestArg, StringComparison.OrdinalIgnoreCase)
                || string.Equals(a, RegisterCheckArg, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Set before the work in PreparePaths, so the body runs at most once per process even if the
    /// override throws.
    /// </summary>
    static bool _pathsDone;

    /// <summary>
    /// Run the MCP invocation to completion. Returns true if `args` asked for MCP (exitCode set),
    /// false if this was a normal app launch (caller continues as before).
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = 0;
        // For a normal launch exitCode stays 0 and the caller carries on with its own startup.
        if (!IsMcpInvocation(args)) return false;

        // Errors from code page setup are swallowed so they cannot stop the agent path.
        try { AppRuntime.EnsureCodePages(); } catch {}

        // Checked before anything else. When any GALSATRA_* variable is set but the base directory
        // cannot be resolved, nothing else runs and the exit code is 3.
        string bad = IncompleteSandboxReason();
        if (bad != null)
        {
            try { Console.Error.WriteLine("GalsaTra MCP: " + bad + " - set all 4 GALSATRA_* variables or none. The MCP server did not start."); } catch {}
            exitCode = 3;
            return true;
        }
        PreparePaths();

        try
        {
            string[] cmdline = Environment.GetCommandLineArgs();
            // Arguments are scanned in order and the first recognised one wins, so "--mcp-selftest
            // --mcp" runs only the self-test.
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], RegisterCheckArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Reports whether Windows registration can work here; the exit code stays 0.
                    string why = OperatingSystem.IsWindows() ? WindowsMcpRegistration.AppRefuseReason() : "refused-not-windows";
                    // Prints "ready" when AppRefuseReason returns null. Off Windows the reason is
                    // always "refused-not-windows".
                    try { Console.Error.WriteLine("register=" + (why ?? "ready") + " singlefile=" + (WindowsMcpRegistration.RunsAsSingleFile ? "1" : "0")); } catch {}
                    exitCode = 0;
                    return true;
                }
                if (string.Equals(args[i], SelfTestArg, StringComparison.OrdinalIgnoreCase))
                {
                    KeychainUiOff();
                    exitCode = AgentMcpServer.SelfTest();
                    return true;
                }
                if (string.Equals(args[i], McpArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Turn off Keychain user interaction before the server starts.
                    KeychainUiOff();

                    // Environment.GetCommandLineArgs, unlike args, includes the executable as its
                    // first element.
                    McpLauncher.BeforeServe(cmdline);

                    // The client is enabled before the loop and stopped in the finally block, so
                    // it shuts down even when Run throws. That exception then reaches the catch
                    // below and gives exit code 2.
                    CoreWorkloadChannel.EnableClient();
                    try
                    {
                        AgentMcpServer.Run();
                    }
                    finally { CoreWorkloadChannel.ClientStop(); }
                    exitCode = 0;
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            // The logging call is wrapped so a failure to log cannot replace exit code 2.
            try { McpDiag.Ex("CoreMcpBridge.TryRun", e); } catch {}
            exitCode = 2;
            return true;
        }

        return true;
    }

    /// <summary>Turns off Keychain user interaction for this process on macOS and logs the result.</summary>
    internal static string KeychainUiOff() => KeychainUiOff(true);

    /// <summary>
    /// Returns "not-macos" off macOS, "off" when the call returns status 0, "osstatus N" for any
    /// other status, or the exception's type name if the call throws. Only the public overload
    /// logs.
    /// </summary>
    static string KeychainUiOff(bool log)
    {
        if (!OperatingSystem.IsMacOS()) return "not-macos";
        string result;
        try
        {
            int st = MacKeychainUi.DisallowUserInteraction();
            result = st == 0 ? "off" : "osstatus " + st;
        }
        catch (Exception e) { result = e.GetType().Name; }
        if (log)
        {
            try { McpDiag.Log("keychain: user interface for this headless process: " + result); } catch {}
        }
        return result;
    }

    /// <summary>The launch-time call: the same thing, but only for a sandbox-configured app, and
    /// without logging.</summary>
    public static string KeychainUiOffForSandbox()
    {
        // Any failure while reading the environment is treated as not sandboxed.
        try { if (!AnySandboxVar()) return "not-sandbox"; }
        catch { return "not-sandbox"; }
        return KeychainUiOff(false);
    }

    internal static void PreparePaths()
    {
        if (_pathsDone) return;
        _pathsDone = true;
        try
        {
            // Only on macOS with no GALSATRA_* variable set is the base directory replaced by the
            // platform's. With any sandbox variable set, or on other systems, AppPaths is left as
            // it is.
            if (OperatingSystem.IsMacOS() && !AnySandboxVar()) AppPaths.OverrideBaseDir(Platform.Current.Paths.BaseDir);
        }
        catch { }
    }

    /// <summary>The agent_io/ root under the given base.</summary>
    public static string AgentIoRootFor(string baseDir)
        => string.IsNullOrEmpty(baseDir) ? null : JoinFor(baseDir, "agent_io");

    /// <summary>
    /// The agent_io/ root, after preparing the paths the same way as TryRun().
    /// </summary>
    public static string AgentIoRoot
    {
        get
        {
            PreparePaths();
            // Returns null instead of throwing when the root cannot be resolved.
            try { return AgentIo.Root(); }
            catch { return null; }
        }
    }

    /// <summary>
    /// Refuses a partially configured MCP server. Returns a reason when the app was launched with
    /// part of the sandbox and cannot be placed there; null when there is no problem.
    /// </summary>
    internal static string IncompleteSandboxReason()
    {
        if (!AnySandboxVar()) return null;
        // Reached only when at least one sandbox variable is set; an empty resolved base directory
        // counts as incomplete.
        try { return string.IsNullOrEmpty(AppPaths.BaseDir) ? "ERR_SANDBOX_INCOMPLETE" : null; }
        catch (Exception e)
        {
            string m = e.Message ?? "";
            // A message "bad dir" becomes "ERR_SANDBOX_INCOMPLETE: bad dir", while a message that
            // already contains the code is returned unchanged.
            return m.IndexOf("ERR_SANDBOX_INCOMPLETE", StringComparison.Ordinal) >= 0 ? m : "ERR_SANDBOX_INCOMPLETE: " + m;
        }
    }

    static bool AnySandboxVar()
    {
        string[] names = { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" };
        // A variable set to the empty string counts as unset.
        foreach (string n in names) { if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(n))) return true; }
        return false;
    }

    public static string ControlFile => CoreMcpPlatform.McpCtrlFile();
    public static string ControlFileFor(string baseDir) => JoinFor(baseDir, ".mcp_ctrl.json");

    /// <summary>The dated MCP log path under the given base.</summary>
    public static string LogFileFor(string baseDir, DateTime utc)
        => JoinFor(JoinFor(baseDir, "logs"), "mcp-" + utc.ToString("yyyyMMdd") + ".log");

    /// <summary>Provide the running app's auth/site/folder and start the file+port bridge.</summary>
    public static bool StartControlBridge(BridgeHost host)
    {
        PreparePaths();
        try
        {
            // With a null host the bridge starts with whatever providers were assigned before.
            if (host != null)
            {
                AgentControlBridge.BearerProvider = host.Bearer;
                AgentControlBridge.UserIdProvider = host.UserId;
                AgentControlBridge.AuthorProvider = host.Author;
                AgentControlBridge.SiteNameResolver = host.SiteName;
                AgentControlBridge.ProjectFoldersProvider = host.ProjectFolders;
            }
            // An exception logs only its type name and reports false, the same as a failed start.
            return AgentControlBridge.Start();
        }
        catch (Exception e) { try { FO.Log("CoreMcpBridge.StartControlBridge: " + e.GetType().Name); } catch {} return false; }
    }
    public static void    StopControlBridge() { try { AgentControlBridge.Stop(); } catch {} }
    public static bool    ControlBridgeRunning => AgentControlBridge.Running;
    public static int     ControlBridgePort => AgentControlBridge.Port;

    /// <summary>
    /// Passes a sign-out on to the control bridge. Returns its count, or 0 on failure.
    /// </summary>
    public static int OnAccountSignedOut(string why)
    {
        // Any exception from the bridge is reported as a count of 0.
        try { return AgentControlBridge.OnAccountSignedOut(why); } catch { return 0; }
    }

    // The Windows registration's reconnect notice, else the auto-registration one.
    public static string ReconnectNotice => WindowsMcpRegistration.LastReconnectNotice ?? McpAutoRegister.ReconnectNotice;

    /// <summary>
    /// Joins two path parts as a plain string. An empty a yields b, or "" when b is null. A
    /// trailing '/' or '\' is kept and b is appended directly. Otherwise a path containing '/' but
    /// no '\' gets '/', even on Windows, and any other path gets the platform separator. For
    /// example, "/a" and "x" give "/a/x".
    /// </summary>
    static string JoinFor(string a, string b)
    {
        if (string.IsNullOrEmpty(a)) return b ?? "";
        char c = a[a.Length - 1]; if (c == '/' || c == '\\') return a + b;
        char s = a.IndexOf('/') >= 0 && a.IndexOf('\\') < 0 ? '/' : Path.DirectorySeparatorChar;
        return a + s + b;
    }

    /// <summary>
    /// Callbacks copied as-is onto the bridge's providers by StartControlBridge, so a null field
    /// replaces any earlier provider with null.
    /// </summary>
    public sealed class BridgeHost
    {
        public Func<string> Bearer;
        public Func<string> UserId;
        public Func<string> Author;
        public Func<string, string> SiteName;
        public Func<System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>> ProjectFolders;
    }
}
