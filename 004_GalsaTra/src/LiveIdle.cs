/*
 * Reports how long the user has gone without input, in milliseconds, for LiveFeed's host state. A
 * test hook wins when set; otherwise the last input time from user32's GetLastInputInfo is
 * subtracted from the current tick count.
 */
using System;
using System.Runtime.InteropServices;

namespace GalsaTra
{
    // Milliseconds since the last input, for the live feed's interval choice.

    internal static class LiveIdle
    {
        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        // test override: consulted only when set; the host never sets it
        internal static Func<long> ForTest;

        internal static long Ms()
        {
            Func<long> f = ForTest;
            if (f != null) return f();
            try
            {
                var li = new LASTINPUTINFO();
                // cbSize must hold the structure's size before the call.
                li.cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO));
                // A failed call, or any exception below, reads as 0, the active side.
                if (!GetLastInputInfo(ref li)) return 0;
                // Both values are 32-bit millisecond counters that wrap. Subtracting as int and
                // casting to uint keeps the difference right across a wrap. Example: dwTime
                // 4294967000 reads as -296, and TickCount 100 then gives 396.
                return (uint)(Environment.TickCount - (int)li.dwTime);
            }
            catch { return 0; }
        }
    }
}
