/*
 * Joins the core's live feed (Core/LiveFeed.cs, /coord/live.php) to the app. Attach hands the feed
 * the window state (shown, foreground, minimised, idle time, the project on screen), the signed-in
 * proof and the UI thread, ticks it on a UI timer, and turns each change it raises into the app's
 * LiveSignals: every section change goes out as a LiveChange, and an unread change also names the
 * site whose unread counts moved and tells the project list that its row badges changed. A sign-out
 * resets the feed, and the shell's exit stops the timer and drops the subscriptions. The forwarding
 * of the feed's changes to LiveSignals is in LiveWiring.Feed.cs.
 */
using System;
using Avalonia.Threading;
using GalsaTra.App.Shell;

namespace GalsaTra.App.Services.Live
{
    public static partial class LiveWiring
    {
        /// <summary>How often the feed's Tick runs; the feed itself decides when a request is due.</summary>
        public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(500);

        internal static void Attach(IServiceHub hub, IShellWindow window)
        {
            if (hub == null) throw new ArgumentNullException(nameof(hub));
            var feed = LiveFeed.App;
            var nav = hub.TryGet<INavigator>();
            var fg = hub.TryGet<IShellForeground>();
            Func<LiveFeed.HostState> host = () => HostOf(window, fg, nav);
            Action disconnect = Connect(feed, host, () => { var s = CoreBoot.Session; return s != null ? (s.Token ?? "") : ""; },
                a => Dispatcher.UIThread.Post(a));

            // A sign-out (or a different account) must not keep the old cursor and revisions.
            EventHandler<CoreSessionChangedEventArgs> onSession = (_, e) => { try { if (e == null || !e.SignedIn) feed.Reset(); } catch { } };
            CoreBoot.SessionChanged += onSession;

            var timer = new DispatcherTimer { Interval = TickInterval };
            timer.Tick += (_, _) => { try { feed.Tick(Environment.TickCount64); } catch (Exception ex) { Log("LIVE_TICK " + ex.GetType().Name); } };
            timer.Start();

            var lc = hub.TryGet<IShellLifecycle>();
            if (lc != null)
                lc.Exiting += () =>
                {
                    try { timer.Stop(); } catch { }
                    CoreBoot.SessionChanged -= onSession;
                    disconnect();
                };
        }

        // The window state the feed reads each tick; a project page's parameter is the site on screen.
        static LiveFeed.HostState HostOf(IShellWindow window, IShellForeground fg, INavigator nav)
        {
            var h = new LiveFeed.HostState();
            if (window == null) return h;
            h.Visible = window.IsShown;
            h.Foreground = fg == null || fg.IsForeground;
            var w = window.Current;
            h.Minimized = w != null && w.WindowState == Avalonia.Controls.WindowState.Minimized;
            // The idle clock reads user32; elsewhere 0 reads as active, as LiveFeed expects.
            try { h.IdleMs = OperatingSystem.IsWindows() ? LiveIdle.Ms() : 0; } catch { h.IdleMs = 0; }
            h.Site = nav != null ? (nav.CurrentParameter as string ?? "") : "";
            return h;
        }

        static void Log(string s) { try { FO.Log(s); } catch { } }
    }
}
