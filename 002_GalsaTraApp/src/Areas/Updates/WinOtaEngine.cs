/*
 * Holds the update operations as delegate fields that callers invoke and can replace; by default
 * they point at CoreOtaWin and StartupOTA. CheckButton and InstallInProgress wrap their targets in
 * lambdas, so each call runs StartupOTA.Check again or reads the current flag.
 */
using System;
using GalsaTra.App.Services;

namespace GalsaTra.App.Areas.Updates
{
    public sealed class WinOtaEngine
    {
        // Update check when the page opens.
        public Func<StartupOTAInfo> CheckPageOpen = CoreOtaWin.CheckFromPageOpen;

        // Explicit button: the full startup check.
        public Func<StartupOTAInfo> CheckButton = () => StartupOTA.Check();

        // Background timer check.
        public Func<StartupOTAInfo> CheckBackground = CoreOtaWin.CheckNow;

        // Installer with a live percent callback.
        public Func<StartupOTAInfo, Action<int>, CoreOtaWin.InstallResult> Install = CoreOtaWin.Install;

        // The "What's new" text.
        public Func<string> FetchChangelog = CoreOtaWin.FetchChangelog;

        // Whether an install is already running.
        public Func<bool> InstallInProgress = () => CoreOtaWin.InstallInProgress;
    }
}
