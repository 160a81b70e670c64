/*
 * Reports how long the user has been idle on Windows from GetLastInputInfo: the tick of the last
 * input event against the current tick count, the Windows twin of MacIdleClock. Any failure reads
 * as zero idle time.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace GalsaTra;

[SupportedOSPlatform("windows")]
internal sealed class WindowsIdleClock : IIdleClock
{
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    [DllImport("kernel32.dll")]
    private static extern uint GetTickCount();

    public double IdleSeconds() => IdleMs() / 1000.0;

    public long IdleMs()
    {
        try
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref li)) return 0;
            // Both are 32-bit tick counts; unsigned subtraction stays right across the 49.7-day wrap.
            return unchecked(GetTickCount() - li.dwTime);
        }
        catch { return 0; }
    }
}
