/*
 * Wires an observation service and an activity poller into the service hub, and pauses the poller
 * while the shell is in the background or its window is hidden. AttachCore builds and registers
 * both objects, applies the current foreground state, then subscribes to later foreground changes
 * and to the window hook. It registers teardown for shell exit and only then starts the service
 * and the poller. Each window hook syncs the hidden state once, straight away, and returns an
 * action that removes its subscriptions. Teardown runs that action before stopping the poller and
 * then the service.
 */
using System;

namespace GalsaTra.App.Services.Observation
{
    /// <summary>Change hints raised outside the poll loop. A failing handler
    /// never stops the others.</summary>
    public static class ObservationSignals
    {
        public static event Action RowsChanged;
        public static event Action OverviewApplied;
        public static event Action SummaryApplied;

        internal static void RaiseRowsChanged() { Raise(RowsChanged); }
        internal static void RaiseOverviewApplied() { Raise(OverviewApplied); }
        internal static void RaiseSummaryApplied() { Raise(SummaryApplied); }

        /// <summary>
        /// Invokes each delegate in the invocation list separately instead of calling the multicast
        /// delegate, so an exception is swallowed per handler. An event with no subscribers is
        /// null, which makes this a no-op.
        /// </summary>
        static void Raise(Action h)
        {
            if (h == null) return;
            foreach (Action d in h.GetInvocationList())
            {
                try { d(); } catch {
}
            }
        }
    }

    public static class ObservationWiring
    {
        /// <summary>Avalonia window overload (desktop).  Builds the observation
        /// service+activity poller, registers both and start()s them.</summary>
        public static ObservationService Attach(IServiceHub hub,
                                                ObservationOptions? options = null,
                                                Avalonia.Controls.Window? window = null)
        {
            // The lambda delays HookWindow until AttachCore has built the poller, so both
            // overloads share one build-and-start path.
            return AttachCore(hub, options, act => HookWindow(act, window));
        }

        /// <summary>Shell-window overload: follows the shell-owned
        /// <see cref="GalsaTra.App.Shell.IShellWindow"/> instead of an Avalonia
        /// window.  Not public — internal consumers only.</summary>
        internal static ObservationService Attach(IServiceHub hub,
                                                  ObservationOptions options,
                                                  GalsaTra.App.Shell.IShellWindow window)
        {
            return AttachCore(hub, options, act => HookWindow(act, window));
        }

        // The shared core: build + register + background-gate + start both
        // poller and service; the hook's unsubscriber runs on shell exit.
        // `hook` is avalonia or UI-neutral.
        static ObservationService AttachCore(IServiceHub hub,
                                             ObservationOptions options,
                                             Func<CoordActivityPoller, Action> hook)
        {
            // A null hub throws before anything is registered. Null options fall back to defaults.
            if (hub == null) throw new ArgumentNullException(nameof(hub));
            var opts = options ?? new ObservationOptions();
            // Fills the status bar from the hub only when the caller left it unset; the caller's
            // options instance is changed in place.
            if (opts.Status == null) opts.Status = hub.TryGet<GalsaTra.App.Shell.IStatusBar>();

            var obs = new ObservationService(opts);
            var act = new CoordActivityPoller(opts);
            hub.Register(obs);
            hub.Register(act);

            var fg = hub.TryGet<GalsaTra.App.Shell.IShellForeground>();
            // Pushes the current state once, because the Changed subscription below only reacts to
            // later raises. A shell already in the foreground needs no call.
            if (fg != null && !fg.IsForeground) act.SetForeground(false, "attach"); // backgrounded from the start
            // Kept in a variable so the exit handler can remove this exact delegate instance.
            Action<bool, string> onFg = (isFront, why) => act.SetForeground(isFront, why);
            if (fg != null) fg.Changed += onFg;
            Action unhookWindow = hook(act);

            var lc = hub.TryGet<GalsaTra.App.Shell.IShellLifecycle>();
            if (lc != null)
            {
                // Unsubscribes first, so that no late foreground or window event reaches a stopped
                // poller. It then stops the poller and finally the service.
                lc.Exiting += () =>
                {
                    if (fg != null) fg.Changed -= onFg;
                    unhookWindow(); act.Stop(); obs.Stop();
                };
            }

            // Started last, so the initial hidden and foreground state is applied before polling
            // begins.
            obs.Start();
            act.Start();
            return obs;
        }

        // Hidden or minimized window → the poller is marked hidden.  Avalonia
        // observes IsVisible/WindowState; the shell contract is
        // IShellWindow.Changed, which also pauses/resumes the rows.
        // Both sync ONCE at attach, so a window that was never shown does not
        // leave the poller running.  Each returns its unsubscriber.
        internal static Action HookWindow(CoordActivityPoller act, Avalonia.Controls.Window? window)
        {
            // A missing poller or window yields a no-op unsubscriber, so callers can always invoke
            // the result.
            if (act == null || window == null) return () => { };
            Action sync = () =>
            {
                // Hidden means not visible or minimised: a visible but minimised window gives
                // SetHidden(true). Poller exceptions are swallowed so that the property handler
                // never throws back into Avalonia.
                try { act.SetHidden(!window.IsVisible || window.WindowState == Avalonia.Controls.WindowState.Minimized); }
                catch {
}
            };
            EventHandler<Avalonia.AvaloniaPropertyChangedEventArgs> onProp = (_, e) =>
            {
                // Only visibility and window-state changes trigger a resync; every other property
                // change is ignored.
                if (e != null && (e.Property == Avalonia.Visual.IsVisibleProperty || e.Property == Avalonia.Controls.Window.WindowStateProperty)) sync();
            };
            window.PropertyChanged += onProp;
            sync();
            return () =>
            {
                try { window.PropertyChanged -= onProp; } catch {
}
            };
        }

        internal static Action HookWindow(
            CoordActivityPoller act, GalsaTra.App.Shell.IShellWindow? window)
        {
            if (act == null || window == null) return () => { };
            // A local function over the same closure converts to equal delegates, so the later `-=
            // sync` removes the subscription that `+= sync` added.
            void sync()
            {
                try { act.SetHidden(!window.IsShown); }
                catch {
}
            }
            window.Changed += sync;
            sync();
            // Also ties PauseRows and ResumeRows to the shell window through UiRhythms.Follow. The
            // unsubscriber returned from that call runs inside this hook's own unsubscriber.
            var unfollow = GalsaTra.App.Shell.UiRhythms.Follow(
                window, act.PauseRows, act.ResumeRows);
            return () =>
            {
                try { window.Changed -= sync; } catch {
}
                unfollow();
            };
        }
    }
}
