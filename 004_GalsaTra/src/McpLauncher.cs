/*
 * Decides, before a server running from the stable mcp folder reads anything, whether to hand the
 * conversation to a newer version-stamped copy, and marks the direct server with a named event.
 * BeforeServe runs first. It checks that the running executable is galsatra-mcp.exe in an mcp
 * folder, takes the event through HoldPresence, and stops early on --mcp-direct. Otherwise
 * TargetFor compares the installed full executable's file version with the running assembly
 * version, and accepts the stamped copy only if its version and size match. Relaunch then runs
 * that copy and this process exits with its code. DirectServerRunning lets another process check
 * for the event without creating it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace GalsaTra
{
    // When this process is serving out of the stable mcp folder and GalsaTra has
    // installed something newer, the conversation is relaunched on the new
    // version's copy before anything is read.
    internal static class McpLauncher
    {
        /// <summary>
        /// With this switch BeforeServe still takes the presence but never relaunches, so the
        /// process serves the conversation itself.
        /// </summary>
        internal const string NoLaunchArg = "--mcp-direct";
        /// <summary>
        /// This is the same switch that McpConversation.ClientFromArgs reads, with a
        /// &lt;pid&gt;:&lt;start ticks&gt; value after it.
        /// </summary>
        internal const string ClientArg = "--mcp-client";

        // The event name is derived from the full, upper-cased program path, so every
        // spelling of one path names the same event.
        internal static string PresenceName(string stablePath)
        {
            string s = stablePath ?? "";
            // Each normalising step is best effort; if one throws, the string keeps its previous
            // form instead of aborting the name.
            try { s = Path.GetFullPath(s); } catch { }
            try { s = CoreMcpPlatform.LongPath(s); } catch { }
            // Upper-casing makes paths that differ only in letter case hash to the same value.
            s = s.ToUpperInvariant();
            ulong h = 14695981039346656037UL; // 15.2.28: FNV-1a 64-bit stands in for the
            foreach (char c in s)
            {
                h ^= c;                       // string hash code, which is not stable
                h *= 1099511628211UL;         // across processes.
            }
            // The hash is written as sixteen zero-padded hex digits, so all 64 bits of h take part
            // in the name.
            return "Local\\GalsaTraMcpDirect-" + h.ToString("x16");
        }

        // The machine-wide marker of the direct server: held for as long as this
        // process is serving.
        private static EventWaitHandle _presence;

        internal static bool HoldPresence(string stablePath)
        {
            try
            {
                // Only the first successful call creates the handle; later calls reuse it, so a
                // different stablePath passed later has no effect.
                if (_presence == null)
                {
                    // Constructing a named event also opens one that already exists under that
                    // name. The event is never signalled or waited on; only the existence of an
                    // open handle carries meaning.
                    _presence = new EventWaitHandle(false, EventResetMode.ManualReset, PresenceName(stablePath));
                }
                return true;
            }
            catch (Exception e)
            {
                McpDiag.Ex("mcp-presence", e);
                return false;
            }
        }

        // Gives the presence back so another process can hold it.
        internal static void ReleasePresence()
        {
            // The field is cleared before Close, so a later HoldPresence creates a fresh handle
            // even if Close throws.
            EventWaitHandle w = _presence;
            _presence = null;
            if (w != null)
            {
                try { w.Close(); } catch { }
            }
        }

        // Is there a direct server to relay to. TryOpenExisting rather than creating
        // the event, so a process that merely asks leaves the presence as it found it;
        // an access-denied answer is "there is one".
        internal static bool DirectServerRunning(string stablePath)
        {
            try
            {
                EventWaitHandle w;
                // On any platform other than Windows this always answers false.
                if (OperatingSystem.IsWindows()
                    && EventWaitHandle.TryOpenExisting(PresenceName(stablePath), out w))
                {
                    try { w.Close(); } catch { }
                    return true;
                }
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Only galsatra-mcp.exe in a folder named mcp participates.
        internal static bool IsStablePath(string exe)
        {
            try
            {
                // Example: C:\x\mcp\galsatra-mcp.exe passes, while galsatra-mcp-2.0.exe in the same
                // folder, or galsatra-mcp.exe under a bin folder, fails.
                if (string.IsNullOrEmpty(exe)
                    || !string.Equals(Path.GetFileName(exe), "galsatra-mcp.exe", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return string.Equals(Path.GetFileName(Path.GetDirectoryName(exe) ?? ""), "mcp",
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // The version-stamped copy for the newest installed GalsaTra, or null when
        // there is nothing to be newer about, or that copy does not report the
        // installed version or does not have the installed executable's size.
        internal static string TargetFor(string runningExe, string runningVer, Func<string, string> versionOf, Func<string, long> sizeOf)
        {
            try
            {
                // Every refusal returns null, which BeforeServe takes to mean that this process
                // serves the conversation itself.
                if (!IsStablePath(runningExe) || versionOf == null || sizeOf == null)
                {
                    return null;
                }
                string mcpDir = Path.GetDirectoryName(runningExe);
                // The full executable is expected one folder above the mcp folder.
                string appData = Path.GetDirectoryName(mcpDir);
                if (string.IsNullOrEmpty(appData))
                {
                    return null;
                }
                string full = Path.Combine(appData, "GalsaTra.exe");
                string fullVer = versionOf(full);
                // Unless IsNewerVersion reports the installed version as newer than the running
                // one, there is nothing to hand over.
                if (!AgentMcpServer.IsNewerVersion(fullVer, runningVer))
                {
                    return null;
                }
                string copy = Path.Combine(mcpDir, "galsatra-mcp-" + fullVer + ".exe");
                if (versionOf(copy) != fullVer)
                {
                    return null;
                }
                long fullSize = sizeOf(full);
                // A size of zero or less means the full executable could not be measured (SizeOf
                // gives -1), so no size comparison is trusted.
                if (fullSize <= 0 || sizeOf(copy) != fullSize)
                {
                    return null;
                }
                return copy;
            }
            catch
            {
                return null;
            }
        }

        // -1 when the file cannot be inspected, which no real executable has.
        internal static long SizeOf(string p)
        {
            try { return File.Exists(p) ? new FileInfo(p).Length : -1; } catch { return -1; }
        }

        // May consume the invocation by relaunching.
        internal static void BeforeServe(string[] args)
        {
            try
            {
                string exe = AppRuntime.ExePath;
                if (!IsStablePath(exe))
                {
                    return;
                }
                // The presence is taken before the --mcp-direct check and its result is ignored.
                // Both a direct server and a stable process that goes on to relay hold it.
                HoldPresence(exe);
                if (args != null)
                {
                    foreach (string a in args) { if (string.Equals(a, NoLaunchArg, StringComparison.OrdinalIgnoreCase)) { return; } }
                }
                string ver = null;
                // If the assembly version cannot be read, ver stays null and TargetFor is still
                // asked.
                try { ver = Assembly.GetExecutingAssembly().GetName().Version.ToString(); } catch { }
                string target = TargetFor(exe, ver, AgentMcpServer.FileVersionOf, SizeOf);
                if (target == null)
                {
                    return;
                }
                McpDiag.Log("launcher: " + exe + " is " + ver + "; the installed GalsaTra is newer and its copy is ready - this conversation goes to " + target);
                int relayCode;
                // If the relaunch does not succeed, control falls through and this process serves
                // the conversation itself.
                if (!Relaunch(target, "--mcp", true, out relayCode))
                {
                    return;
                }
                McpDiag.Log("launcher: the server ended (exit code " + relayCode + ")");
                // The relayed server's exit code becomes this process's exit status, so the client
                // sees the result of the copy that actually served.
                CoreMcpPlatform.HardExit(relayCode);
            }
            catch (Exception e)
            {
                McpDiag.Ex("mcp-launcher", e);
            }
        }

        /// <summary>
        /// BeforeServe always passes true for withClient; the choice is handed straight to the
        /// platform layer.
        /// </summary>
        internal static bool Relaunch(string exe, string args, bool withClient, out int exitCode)
        {
            return CoreMcpPlatform.Relaunch(exe, args, withClient, out exitCode);
        }

        private static bool Valid(IntPtr h) { return h != IntPtr.Zero && h != new IntPtr(-1); }
    }
}
