/*
 * Builds a ShellBackgroundService for the running shell and registers it in the hub. It then binds
 * the service's events to the navigator, the notifier, cloud-empty import, launch delivery, macOS
 * app links and window foreground. Every binding is made before Start is called. The Exiting
 * handler undoes them: it unsubscribes from foreground changes, stops the service, disposes the
 * launch opener, clears the link sink if this call set it, and disposes the notifier only when
 * this call created it.
 */
using System;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Background
{
    /// <summary>
    /// Connects <see cref="ShellBackgroundService"/> to the running shell.
    ///
    /// The service itself never touches the window, the navigator, or the
    /// shell's lifecycle — it is constructed and left inert until Start().
    /// This is the one place those facts are stated, so the service stays
    /// testable without a window.
    /// </summary>
    public static class ShellBackgroundWiring
    {
        public static ShellBackgroundService Attach(
            IServiceHub hub,
            Action bringToFront,
            ShellBackgroundOptions options = null,
            ICloudEmptyPrompt cloudEmptyPrompt = null,
            GalsaTra.App.Services.Activation.LaunchOpener launchOpener = null,
            bool? macLinks = null)
        {
            if (hub == null) throw new ArgumentNullException("hub");

            // Brings the window forward; a failing callback is swallowed.
            Action front = delegate { if (bringToFront != null) { try { bringToFront(); } catch { } } };

            if (options == null) options = new ShellBackgroundOptions();
            // Without an injected notifier, construct the platform one here.
            GalsaTra.App.Services.Notifications.ShellNotifier ownNotifier = null;
            // The notifier must exist before the service is built, because the service receives it
            // through options. Its window-raise callback is the guarded front action.
            if (options.Notifier == null)
                options.Notifier = ownNotifier = GalsaTra.App.Services.Notifications.ShellNotifier.ForThisPlatform(front);

            var bg = new ShellBackgroundService(options);
            hub.Register(bg);

            // Navigate the EXISTING shell — never open a second window.
            Action<string, string, object> open = delegate(string area, string title, object p)
            {
                // The navigator is looked up on every call rather than once, so a navigator
                // registered after Attach is still used.
                var nav = hub.TryGet<INavigator>();
                if (nav != null) nav.Open(area, title, p);
            };

            bg.SignedOut += delegate(string why)
            {
                var nav = hub.TryGet<INavigator>();
                // Does not reopen Auth when it is already showing, but still brings the window
                // forward.
                if (nav != null && nav.CurrentArea != "Auth") nav.Open("Auth", null, null);
                front();
            };

            // Invitation notice: opens Projects, which shows pending invites.
            bg.InviteNoticeClicked += delegate { front(); open("Projects", null, null); };
            bg.NoticeClicked += delegate(ShellNotice n) { GalsaTra.App.Services.Notifications.NoticeTargets.Open(hub, n, front); };

            CloudEmptyImport.Attach(bg, cloudEmptyPrompt ?? new StyledCloudEmptyPrompt(null), front);

            // Launch/activation delivery: the caller's opener when supplied,
            // else a default one bound to this hub.
            var launches = launchOpener
                ?? new GalsaTra.App.Services.Activation.LaunchOpener(hub, front, null, null, null, null, null);
            launches.Attach();
            // App links are routed to the toast launch handler on macOS unless
            // the caller decides otherwise.
            bool macLinkSink = macLinks ?? OperatingSystem.IsMacOS();
            // macLinkSink is remembered so that teardown clears only a sink this call installed.
            if (macLinkSink) AppLinkEntry.SetSink(GalsaTra.App.Services.Activation.AppToastLaunch.Deliver);

            // Foreground changes are passed on to the service.
            var fg = hub.TryGet<IShellForeground>();
            Action<bool, string> onFg = delegate(bool isFront, string why) { bg.SetForeground(isFront, why); };
            // Foreground and lifecycle services are optional. Without them, foreground changes are
            // not forwarded and nothing is torn down on exit.
            if (fg != null) fg.Changed += onFg;

            var lifecycle = hub.TryGet<IShellLifecycle>();
            if (lifecycle != null)
            {
                lifecycle.Exiting += delegate
                {
                    if (fg != null) fg.Changed -= onFg;
                    bg.Stop();
                    launches.Dispose();
                    if (macLinkSink) AppLinkEntry.SetSink(null);
                    // Dispose only a notifier this wiring constructed,
                    // never one the caller injected.
                    if (ownNotifier != null) ownNotifier.Dispose();
                };
            }

            bg.Start();
            // fg.Changed was subscribed just above, so the state at attach time is sent here once,
            // and only when the window is in the background.
            if (fg != null && !fg.IsForeground) bg.SetForeground(false, "attach");
            return bg;
        }
    }
}
