/*
 * Connects the updater to the main window once. The indicator is mirrored into the nav bar in
 * every case. Only when the hub's updates service is a CoreUpdatesService with OTA enabled does it
 * wire the Core account callbacks. It then builds a WinOtaInstaller whose Start becomes the
 * service's Installer, builds and registers a WinOtaBackground, hooks the shell exit and starts
 * the checks. It returns the background checker, or null when OTA is off.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using GalsaTra.App.Controls;
using GalsaTra.App.Services;
using GalsaTra.App.Shell;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// Wires the Core update machinery into the real app: the update
    /// dot, the checked install and the periodic checks. Kept apart
    /// from UpdatesAreaModule so that the module stays about the page
    /// and this part stays readable.
    /// </summary>
    public static class WinOtaWiring
    {
        /// <summary>Attaches the updater to the window; returns null when OTA is not enabled.</summary>
        public static WinOtaBackground Attach(IServiceHub hub, MainWindow win)
        {
            if (hub == null) return null;

            // The dot reads the app-wide indicator and is switched on
            // the UI thread.
            IUpdateIndicator dot = hub.TryGet<IUpdateIndicator>();
            // The dot is mirrored even when OTA is off. Changes are posted to the UI thread, and
            // the current value is copied once right away.
            if (dot != null && win != null)
            {
                dot.Changed += () => Dispatcher.UIThread.Post(() =>
                {
                    try { win.Nav.UpdateAvailable = dot.UpdateAvailable; } catch { }
                });
                try { win.Nav.UpdateAvailable = dot.UpdateAvailable; } catch { }
            }

            // The as cast gives null for any other IUpdatesService implementation, which leaves
            // OTA unwired.
            var svc = hub.TryGet<IUpdatesService>() as CoreUpdatesService;
            if (svc == null || !svc.OtaEnabled) return null;

            // Reports carry the signed-in token (LANE10 CORE §8).
            CoreOtaWin.WireReportToken(() => CoreBoot.Session?.Token);
            // The callbacks supply the token, the user id and a UI poster. The legacy flag is read
            // under ConfigLock. The flag is cleared under the lock, and the config is saved
            // outside it only when the flag changed. The account's preference is copied into
            // AutoUpdateChecks only when the Core reports one.
            CoreOtaWin.WireAccountPrefs(
                () => CoreBoot.Session?.Token,
                () => CoreBoot.UserId,
                a => Dispatcher.UIThread.Post(a),
                () => { AC cfg = CoreBoot.Config; if (cfg == null) return false; lock (CoreBoot.ConfigLock) return cfg.LegacyAutoUpdateOff; },
                () => { AC cfg = CoreBoot.Config; if (cfg == null) return; bool ch = false; lock (CoreBoot.ConfigLock) { if (cfg.LegacyAutoUpdateOff) { cfg.LegacyAutoUpdateOff = false; ch = true; } } if (ch) CoreBoot.SaveConfigLocal(); },
                () => { bool? want = CoreOtaWin.AccountAutoUpdateChecks; AC cfg = CoreBoot.Config; if (cfg != null && want != null) lock (CoreBoot.ConfigLock) cfg.AutoUpdateChecks = want.Value; });

            // The checked install: a status line while it runs, a warning
            // on failure, and a controlled close once the batch is armed.
            // The hard exit is only the net for a shell that will not
            // close on its own.
            var status = hub.TryGet<IStatusBar>();
            var installer = new WinOtaInstaller(new WinOtaInstaller.Options
            {
                Post = a => Dispatcher.UIThread.Post(a),
                Status = t =>
                {
                    if (status != null) status.Text = t ?? "";
                },
                Warn = (t, b) => StyledDialog.Warn(win, t, b),
                Quit = () => { if (win != null) win.ExitApp(); },
                HardExit = code => Environment.Exit(code)
            });
            // The service's installs now go through installer.Start, which returns false when no
            // install was started.
            svc.Installer = info => installer.Start(info);

            var bg = new WinOtaBackground(svc, new WinOtaBackground.Options
            {
                Store = hub.TryGet<IUpdatePromptStore>(),
                Dot = dot,
                Owner = win,
                Post = a => Dispatcher.UIThread.Post(a),
                AutomaticChecks = () => { var cfg = CoreBoot.Config; if (cfg == null) return true; lock (CoreBoot.ConfigLock) return cfg.AutoUpdateChecks; },
                InitialFailures = WinOtaStartup.Launch != null ? WinOtaStartup.Launch.ConsecutiveFailures : 0
            });
            hub.Register(bg);

            // The periodic checks stop when the shell exits.
            var shell = hub.TryGet<IShellLifecycle>();
            if (shell != null)
            {
                // Handlers run in the order they were added, so the periodic checks stop before
                // the clean-shutdown marker is written.
                shell.Exiting += bg.Stop;
                // The clean-shutdown marker the next launch relies on,
                // written once the shell announces its exit.
                shell.Exiting += () => WinOtaStartup.OnCleanExit(
                    win != null && win.SessionEnding ? "system_shutdown" : "user_exit");
            }

            // Started last, after the installer, the service hook and the exit handlers are all in
            // place.
            bg.Start();
            return bg;
        }
    }
}
