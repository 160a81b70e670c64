/*
 * Reports how long the user has been idle on macOS by asking CoreGraphics for the seconds since
 * the last input event of any kind. IdleMs scales that figure to milliseconds, and any failure
 * reads as zero idle time.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace GalsaTra;

// macOS idle clock - Quartz event-source idle time.
[SupportedOSPlatform("macos")]
internal sealed class MacIdleClock : IIdleClock
{
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const int kCGEventSourceStateHIDSystemState = 1;
    private const uint kCGAnyInputEventType = 0xFFFFFFFF;

    [DllImport(CoreGraphics, EntryPoint = "CGEventSourceSecondsSinceLastEventType")]
    private static extern double CGEventSourceSecondsSinceLastEventType(int stateId, uint eventType);

    public double IdleSeconds()
    {
        try
        {
            // HID system state, any input event type.
            double s = CGEventSourceSecondsSinceLastEventType(
                kCGEventSourceStateHIDSystemState, kCGAnyInputEventType);
            // A NaN or negative reading is treated as no idle time, so callers only ever see a
            // non-negative number.
            if (double.IsNaN(s) || s < 0) return 0;
            return s;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Truncates toward zero, e.g. 2.5999 s gives 2599.9 and then 2599 ms.
    /// </summary>
    public long IdleMs() => (long)(IdleSeconds() * 1000.0);
}
