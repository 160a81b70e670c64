/*
 * Decides what a second launch of the app does once another copy already holds the activation
 * pipe. A launch carrying a notification link sends it over the pipe for this user, session and
 * mode, and only logs whether that worked; a plain launch shows one informational message box.
 * Handle contains the logic with the IO passed in, and OnSecondInstance supplies the real pipe
 * send and MessageBoxW.
 */
using System;
using System.Runtime.InteropServices;

namespace GalsaTra.App.Services.Activation
{
    // What a second process does once it knows the first exists.
    public static class SecondInstance
    {
        public const string AlreadyRunningText = "GalsaTra is already running.";
        public const string Caption = "GalsaTra";

        const uint MB_OK = 0x00000000, MB_ICONINFORMATION = 0x00000040;
        const uint MB_SETFOREGROUND = 0x00010000;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);

        // Returns the exit code. A notification click carries its link to the
        // running process; an interactive second launch is told once instead of
        // opening a second tray.
        public static int OnSecondInstance(string activateUrl)
        {
            return Handle(activateUrl, OperatingSystem.IsWindows(), AppToastLaunch.PipeNameForThisProcess(),
                (pipe, url) => AppToastLaunch.Send(pipe, url, AppToastLaunch.SendTimeoutMs),
                (text, caption) => { if (OperatingSystem.IsWindows()) MessageBoxW(IntPtr.Zero, text, caption, MB_OK | MB_ICONINFORMATION | MB_SETFOREGROUND); });
        }

        // The IO is injected so tests can drive this without a real MessageBox.
        public static int Handle(string activateUrl, bool isWindows, string pipeName,
                                 Func<string, string, bool> send, Action<string, string> message)
        {
            if (!isWindows) return 0;
            // Only a null link means an interactive launch; whatever FromArgs found is sent as is
            // and checked by the receiver's Parse.
            if (activateUrl != null)
            {
                bool delivered = false;
                try { delivered = send != null && send(pipeName, activateUrl); } catch (Exception) { delivered = false; }
                try { FO.Log("SECOND_INSTANCE activation handed to the running GalsaTra ok=" + delivered); } catch (Exception) { }
                return 0;
            }
            try { if (message != null) message(AlreadyRunningText, Caption); } catch (Exception) { }
            return 0;
        }
    }
}
