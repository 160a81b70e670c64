/*
 * Adapts the Core's persisted prompt gate to the app's prompt-policy store. Load and Save copy the
 * four persisted fields between the gate's state and the policy's state, and turn null strings
 * into empty ones on the way; Load ends an open-ended snooze saved by an earlier process. Prompt
 * visibility is passed straight to the gate's static calls, while the in-session postponement
 * exists only in this instance.
 */
using System;
using GalsaTra.Core.OTA;

namespace GalsaTra.App.Areas.Updates
{
    /// <summary>
    /// <see cref="IUpdatePromptStore"/> backed by the Core's
    /// <see cref="UpdatePromptGate"/>, so the prompt state is exactly the
    /// same file the startup flow and the test harness read and write.
    /// The <c>PostponedInSession</c> flag has no persisted counterpart and is
    /// kept here in memory.
    /// </summary>
    public sealed class CoreUpdatePromptStore : IUpdatePromptStore
    {
        private readonly string _baseDir;
        private readonly Func<DateTime> _clock;

        /// <summary>
        /// A null baseDir is handed unchanged to UpdatePromptGate.Load and Save. A null clock falls
        /// back to the system UTC time, so a test can inject a fixed clock instead.
        /// </summary>
        public CoreUpdatePromptStore(string baseDir = null, Func<DateTime> clockUtc = null)
        {
            _baseDir = baseDir;
            _clock = clockUtc ?? (() => DateTime.UtcNow);
        }

        public UpdatePromptPolicy.State Load()
        {
            // When the gate returns nothing, a default GateState is mapped instead, so callers
            // always receive a non-null State.
            var g = UpdatePromptGate.Load(_baseDir) ?? new UpdatePromptGate.GateState();
            return new UpdatePromptPolicy.State
            {
                SnoozedVersion = g.SnoozedVersion ?? "",
                LastPromptUtc = g.LastPromptUtc,
                // An open-ended ("until restart") snooze holds only in the process that chose
                // Later; a new process reads it as no snooze.
                SnoozeUntilUtc = g.SnoozeUntilUtc.Year == DateTime.MaxValue.Year && !PostponedInSession
                    ? DateTime.MinValue : g.SnoozeUntilUtc,
                DismissedBy = g.DismissedBy ?? ""
            };
        }

        public void Save(UpdatePromptPolicy.State s)
        {
            // A null state is saved as a default State rather than rejected.
            if (s == null) s = new UpdatePromptPolicy.State();
            UpdatePromptGate.Save(_baseDir, new UpdatePromptGate.GateState
            {
                SnoozedVersion = s.SnoozedVersion ?? "",
                LastPromptUtc = s.LastPromptUtc,
                SnoozeUntilUtc = s.SnoozeUntilUtc,
                DismissedBy = s.DismissedBy ?? ""
            });
        }

        public bool PromptVisible
        {
            get { return UpdatePromptGate.IsPromptVisible(); }
            set { UpdatePromptGate.SetPromptVisible(value); }
        }

        public bool PostponedInSession { get; set; }

        /// <summary>
        /// The injected clock is called on every read, so successive reads can differ.
        /// </summary>
        public DateTime UtcNow { get { return _clock(); } }
    }
}
