/*
 * Tears down the signed-in state and records each step in a SignOutSteps. Run stops the heartbeat
 * and registry poller and clears the Core session with the MCP sign-out flag raised. It then
 * revokes agent grants, wipes the agent I/O directories, and clears project connections and the
 * project list snapshot. ShellBackgroundService's counters are read before and after the session
 * clear, and any steps its own reset ran in between are not repeated here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalsaTra;
using GalsaTra.Core.McpBridge;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Background;

namespace GalsaTra.App.Areas.Account
{
    /// <summary>What a sign-out actually did, step by step. Skipped steps are also written
    /// to the log.</summary>
    public sealed class SignOutSteps
    {
        /// <summary>
        /// Step names in the order they completed; a step whose call threw appears in neither list.
        /// </summary>
        public readonly List<string> Done = new List<string>();
        public readonly List<string> Skipped = new List<string>();
        /// <summary>
        /// Otherwise holds AgentBridgeSignedOut's return value; a value below zero is recorded as
        /// unreachable.
        /// </summary>
        public int RevokedGrants = -1;   // -1 = not attempted
        public int WipedAgentDirs = -1;  // -1 = not attempted
    }

    /// <summary>
    /// Everything that happens when the app loses its authenticated session: the live state is
    /// emptied and the per-session machinery is switched off, so it can never fire against the
    /// wiped state.
    /// </summary>
    public static class CoreSignOut
    {
        /// <summary>Empty the live state and stop the session machinery. Steps the shell's
        /// background service already ran are not run a second time here. What was done and
        /// what was skipped is recorded in the returned SignOutSteps.</summary>
        public static SignOutSteps Run(string why)
        {
            var r = new SignOutSteps();
            // An empty reason becomes sign_out, so every log line and the snapshot reset tag carry
            // a reason.
            why = string.IsNullOrEmpty(why) ? "sign_out" : why;
            try { FO.Log("AUTH: reset state (" + why + ")"); } catch { }

            // Both values are read before anything runs, so the later comparisons catch only shell
            // runs that happened during this call.
            bool shellOwnsSteps = ShellBackgroundService.OwnsAgentSignOut;
            int shellResetRuns = ShellBackgroundService.ResetRuns;

            // Background machinery first, against the still intact session, so nothing is
            // processed against it mid-teardown.
            if (!shellOwnsSteps) StopLoops(r);

            // The session is cleared with the sign-out flag raised.
            bool prevSignOut = AppMcpWiring.SignOutInProgress;
            // The previous value is restored in the finally, so a throwing ClearSession still
            // restores it, and a flag that was already raised stays raised.
            AppMcpWiring.SignOutInProgress = true;
            int agentStepsBefore = ShellBackgroundService.AgentStepRuns;
            try { CoreBoot.ClearSession(why); r.Done.Add("session_cleared"); }
            catch { }
            finally { AppMcpWiring.SignOutInProgress = prevSignOut; }
            // The shell's reset did the agent-side kill itself (ONE set of steps owns it).
            if (ShellBackgroundService.AgentStepRuns != agentStepsBefore)
                r.Done.Add("agent_steps_by_shell_background");
            else
                AgentSteps(why, r);

            // When the shell's reset ran meanwhile, its steps were the whole story, so the
            // ones below must not run a second time.
            if (ShellBackgroundService.ResetRuns != shellResetRuns)
            {
                r.Done.Add("reset_steps_by_shell_background");
            }
            else
            {
                // When the shell owns the steps, the loops are stopped only here, after the
                // session clear, and only if its reset did not run.
                if (shellOwnsSteps) StopLoops(r);

                // Clear the shell-side project connections and the project list snapshot.
                try
                {
                    CoreAppBridge.ClearProjectConnections();
                    r.Done.Add("project_connections_cleared");
                }
                catch { }
                try
                {
                    StableProjectListSnapshot.Reset("auth_state_reset:" + why);
                    r.Done.Add("project_list_snapshot_reset");
                }
                catch { }
            }

            // Skipped entries come only from AgentSteps' sandbox and unreachable branches.
            if (r.Skipped.Count > 0)
                try { FO.Log("AUTH: reset state skipped " + string.Join(",", r.Skipped) + " (" + why + ")"); } catch { }
            return r;
        }

        private static void StopLoops(SignOutSteps r)
        {
            try
            {
                HeartbeatLoop.Stop();
                r.Done.Add("heartbeat_stop");
            }
            catch { }
            try
            {
                ProjectRegistryPoller.Stop();
                r.Done.Add("registry_poller_stop");
            }
            catch { }
        }

        /// <summary>Revoke the installed MCP grants, then wipe the agent I/O directories. In
        /// sandbox mode each step only runs when its files live under the sandbox base
        /// directory. Every step's outcome is recorded in `r`.</summary>
        private static void AgentSteps(string why, SignOutSteps r)
        {
            // If the path settings cannot be read, the code falls back to sandboxed with no base
            // directory. Inside then returns false, and both steps are skipped as sandbox.
            bool sandboxed;
            string dir;
            try { sandboxed = AppPaths.IsSandboxMode; dir = AppPaths.BaseDir; }
            catch { sandboxed = true; dir = null; }

            if (!sandboxed || Inside(CoreInternals.McpCtrlPath(), dir))
            {
                // A negative return is recorded under Skipped as unreachable, while RevokedGrants
                // still keeps that value.
                r.RevokedGrants = CoreInternals.AgentBridgeSignedOut(why);
                if (r.RevokedGrants >= 0) r.Done.Add("agent_grants_revoked");
                else r.Skipped.Add("agent_grants_revoked:unreachable");
            }
            else r.Skipped.Add("agent_grants_revoked:sandbox");

            if (!sandboxed || Inside(CoreInternals.AgentIoRoot(), dir))
            {
                r.WipedAgentDirs = CoreInternals.AgentIoWipeAll();
                if (r.WipedAgentDirs >= 0) r.Done.Add("agent_io_wiped");
                else r.Skipped.Add("agent_io_wiped:unreachable");
            }
            else r.Skipped.Add("agent_io_wiped:sandbox");
        }

        /// <summary>
        /// Compares full paths, with a trailing separator added to the root, so /data/app matches
        /// /data/app/x but not /data/apps. Case is ignored, and an empty input or an unresolvable
        /// path counts as outside.
        /// </summary>
        private static bool Inside(string path, string dir)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(dir)) return false;
            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }
}
