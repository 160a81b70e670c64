/*
 * Picks the activity hold for the running OS. macOS gets a new MacActivityHold on every call, and
 * every other system shares one stub that reports itself unsupported and refuses every hold.
 */
using System;
using System.Runtime.Versioning;

namespace GalsaTra
{
    /// <summary>
    /// Activity hold for platforms that need none: unsupported and never held.
    /// </summary>
    public sealed class NoActivityHold : IActivityHold
    {
        public static readonly NoActivityHold Instance = new NoActivityHold();
        public bool Supported => false;
        public bool IsHeld => false;
        public bool Hold(string reason, out string why) { why = "not needed on this system"; return false; }
        public void Release() { }
    }

    public static class PowerActivity
    {
        public static IActivityHold ForThisPlatform()
            => OperatingSystem.IsMacOS() ? new MacActivityHold() : NoActivityHold.Instance;
    }
}
