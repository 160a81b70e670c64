/*
 * Confirms a freshly installed macOS update as healthy once the app has run for ten seconds. Arm
 * goes ahead only when the config can signal health and the updater reports a pending install. It
 * then schedules one dispatcher timer that marks the install healthy against the running version.
 * Every failure is logged by exception type and never escapes.
 */
namespace GalsaTra.App.Areas.Updates;

using GalsaTra.MacOta;

/// <summary>
/// The healthy signal a macOS OTA waits for: ten seconds of runtime after <see cref="Arm"/>.
///
/// The timer is not held in a field: MacUpdater.MarkHealthyIfPending
/// already ignores it when there is nothing pending.
/// </summary>
public static class MacOtaHealth
{
    public const int DelaySeconds = 10;

    public static void Arm(MacOtaConfig cfg)
    {
        try
        {
            if (!ShouldArm(cfg)) return;
            var opt = MacUpdatesService.OptionsFor(cfg);
            if (MacUpdater.Pending(opt) is null) return;   // an updater that never started leaves none
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                try { MacUpdater.MarkHealthyIfPending(opt, cfg.AppVersion); }
                catch (System.Exception e) { Log("MAC_OTA_HEALTH mark failed: " + e.GetType().Name); }
            }, System.TimeSpan.FromSeconds(DelaySeconds));
        }
        catch (System.Exception e) { Log("MAC_OTA_HEALTH arm failed: " + e.GetType().Name); }
    }

    // Only a macOS OTA config that can signal health arms the timer.
    public static bool ShouldArm(MacOtaConfig? cfg)
        => cfg is not null && cfg.CanSignalHealth;

    /// <summary>
    /// Logging failures are swallowed so that logging itself can never throw out of Arm or the
    /// timer.
    /// </summary>
    private static void Log(string s) { try { AppLog.OTA(s); } catch { } }
}
