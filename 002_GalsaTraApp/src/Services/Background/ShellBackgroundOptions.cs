/*
 * Holds what a host hands to the shell background service: a clock, callbacks for posting work to
 * the UI and to the background, a notifier and a metadata-promotion hook, plus the start-up,
 * reconcile, import and vault delays, each with a default value.
 */
using System;

namespace GalsaTra.App.Services.Background
{
    // What the host wires in.
    public sealed class ShellBackgroundOptions
    {
        public IShellClock? Clock;
        public Action<Action>? Post;
        public Action<Action>? Background;
        public INotifier? Notifier;
        public bool StartCoreLoops = true;
        public TimeSpan RestoreSettleDelay = TimeSpan.FromSeconds(2);
        public TimeSpan PostBootReconcileDelay = TimeSpan.FromSeconds(16);
        public TimeSpan ImportPause = TimeSpan.FromMilliseconds(300);
        public TimeSpan VaultPause = TimeSpan.FromSeconds(5);
        public Func<string, string, bool>? PromoteMetadata;
        public bool ConnectionProbe = true;
        public Action<int>? CoreIdleMultiplier;
        public Action<string>? RegistryBurst;
        // null = DateTime.UtcNow
        public Func<DateTime>? ProbeUtcNow;
    }
}
