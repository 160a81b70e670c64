/*
 * Follow turns a window's Changed notifications into pause or resume calls, issued only when the
 * shown state actually flips.
 */
using System;

namespace GalsaTra.App.Shell;

/// <summary>
/// Pause UI-driven work while the window is hidden (tray mode) and resume when
/// it is shown. Windows that do not pause while hidden get a no-op.
/// </summary>
internal static class UiRhythms
{
    /// <summary>Subscribe to <c>w</c> and call <c>pause</c>/<c>resume</c>.
    /// The returned action detaches.</summary>
    public static Action Follow(
        IShellWindow w,
        Action? pause,
        Action? resume)
    {
        if (w == null || !w.PausesUiWhileHidden) return () => { };
        // Starts as true, so the immediate sync below pauses at once if the window is already
        // hidden and does nothing if it is shown.
        bool shown = true;
        void sync()
        {
            bool now;
            // If IsShown throws, the window is treated as shown, which resumes work rather than
            // leaving it paused.
            try { now = w.IsShown; } catch { now = true; }
            // Repeated notifications with no change in the shown state call neither action.
            if (shown == now) return;
            shown = now;
            try
            {
                if (now) resume?.Invoke();
                else pause?.Invoke();
            }
            catch { }
        }
        w.Changed += sync;
        sync();
        return () =>
        {
            // Detaching calls neither action, so the work stays in whatever state it was last set
            // to.
            try { w.Changed -= sync; } catch { }
        };
    }
}
