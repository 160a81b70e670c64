/*
 * Decides what kind of launch this is and drives it to its end. One-shot agent subcommands and
 * notification unregistering exit before the core loads. Otherwise the core boots first, so that a
 * second instance can hand off and crash capture can use the data folder. Update hooks, toasts,
 * agent wiring and the macOS observer follow, then the window loop runs, and shutdown retires them
 * with ExitWatchdog.Phase naming each step. Sample mode skips the core and every handler tied to
 * it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using GalsaTra.App.Shell;
using GalsaTra.App.Services;
using GalsaTra.App.Services.Activation;

namespace GalsaTra.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // One-shot MCP subcommands take no UI.
        if (CoreMcpBridge.TryRun(args, out int mcpExit)) return mcpExit;
        CoreMcpBridge.KeychainUiOffForSandbox();

        // Windows toast maintenance.
        if (AppToastLaunch.HasFlag(args, "--unregister-notifications"))
        {
            AppToastLaunch.UnregisterForUser();
            return 0;
        }
        // Read before the core boots because both the second-instance hand-off and the toast start
        // use it.
        string? intent = AppToastLaunch.FromArgs(args);

        App.StartInSampleMode = IsSample(args, Environment.GetEnvironmentVariable("GALSATRA_SAMPLE"));

        if (!App.StartInSampleMode)
        {
            // CoreBoot FIRST (before CrashNet.Install): the crash directory comes from
            // the loaded data dir.
            CoreBootStatus coreStatus = CoreBoot.EnsureLoaded().Status;
            if (coreStatus == CoreBootStatus.SecondInstance)
            {
                return GalsaTra.App.Services.Activation.SecondInstance.OnSecondInstance(intent);
            }
            // A result of zero or more ends the process with that code; a negative result lets the
            // launch continue.
            int bootExit = GalsaTra.App.Areas.Updates.WinOtaStartup.OnCoreFailed(
                false, coreStatus);
            if (bootExit >= 0) return bootExit;
        }
        // Sample mode wires no handlers.
        if (!App.StartInSampleMode)
        {
            // Null is passed when the core did not load, so crash capture still installs without a
            // data folder.
            try { CrashNet.Install(CoreBoot.IsLoaded ? CoreBoot.DataDir : null); }
            catch { }
        }

        // Windows OTA: the app ends here when the launch hook says so.
        if (GalsaTra.App.Areas.Updates.WinOtaStartup.OnLaunch(App.StartInSampleMode)) return 0;

        // Toast notifications (Windows only, with a loaded Core).
        if (!App.StartInSampleMode && CoreBoot.IsLoaded && OperatingSystem.IsWindows())
        {
            AppToastLaunch.StartForApp(intent, GalsaTra.App.Areas.Updates.WinOtaConfig.ForThisProcess(App.StartInSampleMode).Enabled, CoreOtaWin.ExePath);
        }

        // MCP is wired before the UI loop starts.
        if (!App.StartInSampleMode) AppMcpWiring.Start();

        // macOS launch observer, installed once before the UI loop.
        if (OperatingSystem.IsMacOS()) ShellStartup.InstallLaunchObserver();

        int appExit = RunUiLoop(() => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args),
            code => ExitWatchdog.ArmForProduct(code),
            () =>
            {
                ExitWatchdog.Phase = "mcp_stop";
                // Also runs in sample mode, where Stop finds nothing started and does nothing.
                AppMcpWiring.Stop();  // bridge retires with the session
                ExitWatchdog.Phase = "toast_stop";
                AppToastLaunch.StopForApp();
            });
        // Reached only when the loop returned normally; an exception from the loop leaves Main
        // through RunUiLoop's finally and skips these steps.
        ExitWatchdog.Phase = "ota_clean_exit";
        GalsaTra.App.Areas.Updates.WinOtaStartup.OnCleanExit("user_exit");
        ExitWatchdog.Phase = "main_returned";
        return appExit;
    }

    /// <summary>
    /// The loop's one shape for every return and exception path: arm the watchdog against
    /// the actual exit code, then run the retirement sequence. Both delegates are optional.
    /// </summary>
    internal static int RunUiLoop(Func<int> loop, Action<int> armWatchdog, Action afterLoop)
    {
        // Trace: if the loop returns 0, completed is set and the watchdog is armed with 0. If the
        // loop throws, completed stays false, so the watchdog is armed with 1 before the exception
        // continues upward.
        int exit = 1;  // exception already propagating: arm for the conventional failure code
        bool completed = false;
        try { exit = loop(); completed = true; return exit; }
        finally
        {
            // Only the arm call is wrapped, so its failure cannot stop the retirement steps;
            // afterLoop runs unwrapped, and loop itself is not null-checked.
            try { armWatchdog?.Invoke(completed ? exit : 1); } catch { }
            afterLoop?.Invoke();
        }
    }

    /// <summary>
    /// Sample mode: on when the environment value is "1" or the arguments carry --sample.
    /// </summary>
    internal static bool IsSample(string[]? args, string? env)
    {
        // Only the exact value "1" turns it on, so "true" does not; the argument matches in any
        // case, for example "--SAMPLE".
        if (string.Equals(env, "1", StringComparison.Ordinal)) return true;
        if (args != null)
            foreach (var a in args)
                if (string.Equals(a, "--sample", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Public and static under this name because Avalonia's design-time previewer looks it up by
    /// convention.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
