/*
 * Keeps a stable copy of the running server exe under the data folder and registers it with the
 * installed assistant tools, from the Windows single-file app only. StartForApp applies the gates
 * (AppRefuseReason, then RefuseReason on what FromEnvironment read), then Ensure turns that
 * environment into an engine Env through Build and runs McpAutoRegister.EnsureRegisteredIn. The
 * built Env is stored on WindowsMcpEnv.Built, which RecheckOnce and RetryStableOnce reuse, so they
 * return null or "" until Ensure has run. Two background threads, a 10-minute config watch and a
 * backoff retry for the stable exe, are each limited to one per process by Interlocked flags, and
 * every result is logged through Done.
 */
using System;
using System.IO;
using System.Threading;

namespace GalsaTra
{
    /// <summary>
    /// The app-owned MCP registration on Windows: at boot the app makes sure the STABLE server
    /// binary — AppData\GalsaTra\mcp\galsatra-mcp.exe — is a current copy of the exe it runs from
    /// and points every configured tool at it. Windows locks the exe of a RUNNING process, so a
    /// stale stable exe is rechecked by a background retry loop until it can be replaced.
    /// </summary>
    public static class WindowsMcpRegistration
    {
        /// <summary>The fixed release name of the stable server exe.</summary>
        public const string StableFileName = "galsatra-mcp.exe";

        /// <summary>The stable exe lives inside the data folder: AppData\GalsaTra\mcp\galsatra-mcp.exe.</summary>
        public static string StablePath(string appBaseDir)
        {
            // A null appBaseDir becomes "", which yields the relative path mcp\galsatra-mcp.exe;
            // for example "D:\data" gives "D:\data\mcp\galsatra-mcp.exe".
            return Path.Combine(appBaseDir ?? "", "mcp", StableFileName);
        }

        /// <summary>Hard gate: the registration runs only from the published SINGLE-file app.</summary>
        public static bool RunsAsSingleFile
        {
            // Any exception while reading Location counts as not single-file, so RefuseReason then
            // refuses and nothing is touched.
            get
            {
                // A single-file .NET app embeds its managed assembly: its Location is empty.
                try { return string.IsNullOrEmpty(typeof(WindowsMcpRegistration).Assembly.Location); }
                catch { return false; }
            }
        }

        // ------------------------------------------------- runtime state

        /// <summary>The Connected notice staged by an Ensure — set ONLY when the engine reported one.</summary>
        public static string LastReconnectNotice
        {
            get { return _notice; }
        }
        /// <summary>
        /// Volatile so a reader on another thread sees the value StartForApp wrote; it starts null,
        /// is only assigned a non-null notice, and is never cleared.
        /// </summary>
        private static volatile string _notice;
        private static int _watching;  // an Interlocked guard: one config watch per process
        private static int _retrying;  // an Interlocked guard: one stable-exe retry loop per process

        // ------------------------------------------------------------ the testable core

        /// <summary>Why this environment must not be touched at all ("refused-*"), or null when it may.</summary>
        public static string RefuseReason(WindowsMcpEnv env)
        {
            // Checks run in this order and the first failure wins, so a null env, or one with no
            // data folder and also a non-exe path, reports refused-no-data-folder.
            if (env == null || string.IsNullOrEmpty(env.AppBaseDir))
                return "refused-no-data-folder";
            if (string.IsNullOrEmpty(env.AppExe))
                return "refused-no-exe";
            // The suffix test ignores case, so "App.EXE" passes.
            if (!env.AppExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return "refused-not-exe";
            if (!env.SingleFile)
                return "refused-not-single-file";
            return null;
        }

        /// <summary>
        /// The runtime gate evaluated from the process environment: a refusal — and NOTHING touched — when not on
        /// Windows or under any sandbox (the GALSATRA_* overrides redirect the workspace, build, runtime or data folder).
        /// </summary>
        public static string AppRefuseReason()
        {
            if (!OperatingSystem.IsWindows()) return "refused-not-windows";
            // Any non-empty override refuses before the environment is read at all; all four
            // variables give the same reason.
            foreach (string run in new[] { "GALSATRA_WORKSPACE_DIR", "GALSATRA_BUILD_DIR", "GALSATRA_RUNTIME_DIR", "GALSATRA_USER_DATA_DIR" })
            {
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(run))) return "refused-sandbox";
            }
            // If reading the environment throws, that is reported as a missing data folder instead
            // of escaping to the caller.
            try { return RefuseReason(FromEnvironment()); }
            catch { return "refused-no-data-folder"; }
        }

        /// <summary>The GUI's own environment: which exe runs, the data folder, the profile/agent-home roots, and whether a
        /// Codex CLI is installed.</summary>
        public static WindowsMcpEnv FromEnvironment()
        {
            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            string appBase = null;
            // A failing AppPaths.BaseDir leaves the data folder null, which RefuseReason turns
            // into refused-no-data-folder.
            try { appBase = AppPaths.BaseDir; } catch { appBase = null; }
            // CodexCli records only whether FindCli located a CLI; the path it returns is not
            // kept.
            return new WindowsMcpEnv
            {
                AppExe = AppRuntime.ExePath,
                SingleFile = RunsAsSingleFile,
                AppBaseDir = appBase,
                UserProfile = userProfile,
                ClaudeConfigDir = NullIfEmpty(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR")),
                LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppData = Environment.GetEnvironmentVariable("APPDATA"),
                CodexHome = NullIfEmpty(Environment.GetEnvironmentVariable("CODEX_HOME")),
                CodexCli = CodexMcpConfig.FindCli(Environment.GetEnvironmentVariable("PATH"),
                                                  Environment.GetEnvironmentVariable("APPDATA"),
                                                  userProfile) != null,
            };
        }

        /// <summary>
        /// Empty environment variables become null, so the ?? fallbacks in Build (such as
        /// ClaudeConfigDir ?? profile) also apply when a variable is set but empty.
        /// </summary>
        private static string NullIfEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        /// <summary>
        /// Build the engine environment (McpAutoRegister.Env) from the testable env — the run seam is
        /// INJECTABLE, so the engine part can run with NO real Claude/Codex.
        /// </summary>
        internal static McpAutoRegister.Env Build(WindowsMcpEnv w)
        {
            string guiExe = w.AppExe;
            string profile = w.UserProfile;
            string appDir = w.AppBaseDir;
            // The config dir for the default real runs is CLAUDE_CONFIG_DIR when set, otherwise
            // the user profile folder.
            string def = w.ClaudeConfigDir ?? profile;
            var e = new McpAutoRegister.Env
            {
                GuiExe = guiExe, AppDir = appDir, UserProfile = profile,
                CodexHome = w.CodexHome, CodexCli = w.CodexCli,
                ClaudeConfigDir = w.ClaudeConfigDir, LocalAppData = w.LocalAppData,
                Run = new McpAutoRegister.CfgRun(),
                OpenConversationForTest = w.OpenConversation,
                OptOut = w.OptOut ?? (() => McpAutoRegister.OptOutReasonNow()),
                // Windows Claude tools run from the app folder.
                CliWorkDir = appDir,
            };
            // A non-null w.Run selects the injected runner path; null selects the launchers
            // actually found on this machine.
            ClaudeCliRunner runInDir = w.Run;
            if (runInDir != null)
            {
                // Pluggable run: each candidate launcher is driven with the config dir its own child
                // environment would give it (falling back to CLAUDE_CONFIG_DIR).
                var li = w.ClaudeLaunchers ?? new System.Collections.Generic.List<string>();
                // Resolves the config dir once per call and passes it to runInDir as its third
                // argument. A null dir, a null child environment, or a child environment without
                // CLAUDE_CONFIG_DIR all give w.ClaudeConfigDir.
                Func<string, string> childCfg = dir =>
                {
                    if (dir == null) return w.ClaudeConfigDir;
                    var env = McpAutoRegister.ChildEnvFor(dir, profile);
                    return env != null && env.TryGetValue("CLAUDE_CONFIG_DIR", out var c) ? c : w.ClaudeConfigDir;
                };
                Func<string, string, bool> reg = (exe, dir) =>
                {
                    string cc = childCfg(dir);
                    // With an empty launcher list, && short-circuits to false and the runner is
                    // never called; reg discards the run output, while add passes it back through
                    // the out parameter.
                    return li.Count > 0 && McpAutoRegister.RegisterWithLaunchers(li, (l, a) => runInDir(l, a, cc, out _), exe);
                };
                Func<string, string, bool> add = (exe, dir) =>
                {
                    string cc = childCfg(dir);
                    return li.Count > 0 && McpAutoRegister.AddWithLaunchers(li, (string l, string a, out string o) => runInDir(l, a, cc, out o), exe);
                };
                // The variants without a directory pass null, which childCfg maps to
                // w.ClaudeConfigDir.
                e.RegisterClaude = exe => reg(exe, null);
                e.AddClaude      = exe => add(exe, null);
                e.RegisterClaudeIn = reg;
                e.AddClaudeIn      = add;
            }
            else
            {
                // REAL runs: the launchers found on this machine, run from the app folder.
                string work = w.AppBaseDir;
                // RealLaunchers is evaluated on every call, so a CLI installed after boot is
                // picked up on the next call. Any exception becomes false. The default runs pass
                // def and null as config arguments, while the In variants below pass dir for both.
                e.RegisterClaude = exe => { try { return McpAutoRegister.RegisterViaCliCon(RealLaunchers(w, null), exe, def, null, profile, work); } catch { return false; } };
                e.AddClaude      = exe => { try { return McpAutoRegister.AddViaCliCon(RealLaunchers(w, null), exe, def, null, profile, work); } catch { return false; } };
                e.RegisterClaudeIn = (exe, dir) => { try { return McpAutoRegister.RegisterViaCliCon(RealLaunchers(w, dir), exe, dir, dir, profile, work); } catch { return false; } };
                e.AddClaudeIn      = (exe, dir) => { try { return McpAutoRegister.AddViaCliCon(RealLaunchers(w, dir), exe, dir, dir, profile, work); } catch { return false; } };
            }
            return e;
        }

        private static System.Collections.Generic.List<string> RealLaunchers(WindowsMcpEnv w, string cfgDir)
        {
            // Exit code 0 from "where claude" means the name resolves on PATH. That launcher is
            // listed as a null entry, ahead of the resolved full path, and both may be present.
            bool found = McpAutoRegister.RunProc("cmd.exe", "/c where claude", null, out _) == 0;
            // The profile is derived from cfgDir through ProfileOfConfigDir, and null roots are
            // passed as "".
            string full = McpAutoRegister.ResolveClaudeFullPathIn(
                w.UserProfile ?? "", w.AppData ?? "", w.LocalAppData ?? "",
                McpAutoRegister.ProfileOfConfigDir(cfgDir));
            var l = new System.Collections.Generic.List<string>();
            if (found) l.Add(null);
            if (full != null) l.Add(full);
            return l;
        }

        /// <summary>The engine run: refusal check, then the stable copy and the tool registrations.</summary>
        public static WindowsMcpResult Ensure(WindowsMcpEnv env)
        {
            var r = new WindowsMcpResult();
            try
            {
                // A refusal returns before Build, so nothing on disk or in any tool config is
                // touched; Detail records the exe only when env is non-null.
                string refuse = RefuseReason(env);
                if (refuse != null)
                {
                    r.Outcome = refuse;
                    r.Detail = env == null ? "" : "exe=" + env.AppExe;
                    return Done(r);
                }
                var built = Build(env);
                // Stored on env so the later recheck and retry ticks drive the same engine Env,
                // runners included.
                env.Built = built;
                var sf = McpAutoRegister.EnsureRegisteredIn(built, out var state, out var cExe);
                r.Summary = sf;
                // The enum name stored here is what StartForApp compares against "KeptOlder" and
                // "Unavailable".
                r.Stable = state.ToString();
                r.ClaudeExe = cExe ?? "";
                r.ReconnectNotice = McpAutoRegister.ReconnectNoticeText(built.Reconnect);
                r.Outcome = "done";
            }
            catch (Exception e) { r.Outcome = "failed"; r.Detail = "error " + e.GetType().Name; }
            // Success, refusal and failure are all logged through Done; a failure keeps only the
            // exception type name.
            return Done(r);
        }

        /// <summary>One config watch check: null when there is nothing to check or it failed; the engine's report otherwise.</summary>
        public static string RecheckOnce(WindowsMcpEnv env, string target)
        {
            try
            {
                if (env == null || env.Built == null || string.IsNullOrEmpty(target)) return null;
                return McpAutoRegister.CheckConfigsOnce(env.Built, target);
            }
            catch { return null; }
        }

        /// <summary>One stable-exe retry tick: the resulting state's name, or "" when not possible.</summary>
        public static string RetryStableOnce(WindowsMcpEnv env)
        {
            try
            {
                if (env == null || env.Built == null) return "";
                // StartStableRetry stops on "Current", "Swapped" or "Created"; "" from a missing
                // Env or an exception counts as not yet right and keeps the loop going.
                return McpAutoRegister.RetryStableOnce(env.Built, out _).ToString();
            }
            catch { return ""; }
        }

        /// <summary>App-side driver, called ONCE at boot: engine run + notice + config watch + stable retry.</summary>
        public static WindowsMcpResult StartForApp()
        {
            string refuse = AppRefuseReason();
            // A refused environment returns before diagnostics are pruned or the environment is
            // read.
            if (refuse != null) return Done(new WindowsMcpResult { Outcome = refuse });
            // Pruning failures are swallowed so they cannot block registration.
            try { McpDiag.PruneOld(); } catch { }

            var env = FromEnvironment();
            var res = Ensure(env);
            // On "failed" or any refusal, no notice is staged and neither background loop starts.
            if (res.Outcome != "done") return res;

            // The reconnect notice — ONLY when the engine reported one.
            if (res.ReconnectNotice != null) _notice = res.ReconnectNotice;

            // The stable copy could not be replaced (Windows holds a running process's exe):
            // retry in the background until it is right.
            if (res.Stable == "KeptOlder" || res.Stable == "Unavailable")
                StartStableRetry(env);

            // The config watch — one loop per process, every 10 minutes.
            string target = res.ClaudeExe;
            // Exchange returns the previous value, so only the first caller sees 0 and starts the
            // watch; an empty ClaudeExe starts no watch.
            if (!string.IsNullOrEmpty(target) && Interlocked.Exchange(ref _watching, 1) == 0)
            {
                try
                {
                    var t = new Thread(() =>
                    {
                        while (true)
                        {
                            // The first check comes 10 minutes after boot. A throwing Sleep ends
                            // the loop, while a failing check is ignored and the loop continues;
                            // the check's report is discarded.
                            try { Thread.Sleep(TimeSpan.FromMinutes(10)); } catch { break; }
                            try { RecheckOnce(env, target); } catch { }
                        }
                    }) { IsBackground = true, Name = "mcp-config-watch" };
                    // If creating or starting the thread throws, the flag goes back to 0 so a
                    // later call can try again.
                    t.Start();
                }
                catch { Interlocked.Exchange(ref _watching, 0); }
            }
            return res;
        }

        /// <summary>
        /// Minutes to wait before each attempt. From the fourth attempt on, the wait stays at 30:
        /// attempts 1, 2, 3, 4, 5 wait 1, 5, 15, 30, 30.
        /// </summary>
        private static readonly int[] RetryMinutes = { 1, 5, 15, 30 };

        private static void StartStableRetry(WindowsMcpEnv env)
        {
            // Exchange sets the flag to 1; a previous value of 1 means a loop already exists.
            if (Interlocked.Exchange(ref _retrying, 1) == 1) return;  // one loop per process
            var t = new Thread(() =>
            {
                try
                {
                    int attempt = 0;
                    while (true)
                    {
                        // The sleep comes before the first retry because Ensure has just tried.
                        // Math.Min clamps the index, so attempt 6 uses index 3, which is 30
                        // minutes.
                        Thread.Sleep(TimeSpan.FromMinutes(RetryMinutes[Math.Min(attempt, RetryMinutes.Length - 1)]));
                        string report = RetryStableOnce(env);
                        try { McpDiag.Log("WindowsMcpRegistration: stable exe retry " + (attempt + 1) + ": " + report); } catch { }
                        // Any other report, including "", leads to another attempt; the loop has
                        // no attempt limit.
                        if (report == "Current" || report == "Swapped" || report == "Created")
                            break;  // the stable exe is right now
                        attempt++;
                    }
                }
                catch { }
                finally { Interlocked.Exchange(ref _retrying, 0); }
            }) { IsBackground = true, Name = "mcp-stable-retry" };
            // The finally above clears the flag when the loop ends, so a later StartStableRetry
            // can start a new loop.
            t.Start();
        }

        private static WindowsMcpResult Done(WindowsMcpResult r)
        {
            // The log text comes from WindowsMcpResult's string form; logging failures are
            // swallowed so the result is always returned.
            try { McpDiag.Log("WindowsMcpRegistration: " + r); } catch { }
            return r;
        }
    }
}
