/*
 * Builds the notifier named by MacNotifierChoice from the process path and GALSATRA_MAC_NOTIFIER;
 * "usernotifications" and "off" are handled specially, and every other choice gets MacNotifier.
 */
using System;
using System.Runtime.Versioning;

namespace GalsaTra;

/// <summary>
/// Creates the macOS notifier chosen by <see cref="MacNotifierChoice" />.
/// </summary>
[SupportedOSPlatform("macos")]
internal static class MacNotifiers
{
    /// <summary>
    /// The choice comes from the process path and <c>GALSATRA_MAC_NOTIFIER</c>.
    /// </summary>
    internal static INotifier Create()
    {
        // A failure reading the process path leaves it null instead of failing notifier creation.
        string? executable = null;
        try
        {
            executable = Environment.ProcessPath;
        }
        catch
        {
        }

        var chosen = MacNotifierChoice.Choose(
            executable, Environment.GetEnvironmentVariable("GALSATRA_MAC_NOTIFIER"));
        if (chosen == "usernotifications")
            return new MacUserNotifier();

        if (chosen == "off")
            return new DisabledNotifier("notifications turned off (GALSATRA_MAC_NOTIFIER=off)");

        return new MacNotifier();
    }
}
