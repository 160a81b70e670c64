/*
 * Keeps the prompt policy's state and the two session flags in memory and reads the time from a
 * supplied delegate, so a test can set the clock the policy decides with.
 */
using System;

namespace GalsaTra.App.Areas.Updates;

/// <summary>In-memory store for tests and for the sample.</summary>
public sealed class MemoryUpdatePromptStore : IUpdatePromptStore
{
    private readonly Func<DateTime> _clock;
    private UpdatePromptPolicy.State _state = new();

    public MemoryUpdatePromptStore(Func<DateTime>? clockUtc = null) => _clock = clockUtc ?? (() => DateTime.UtcNow);

    public UpdatePromptPolicy.State Load() => _state;
    /// <summary>
    /// A null save is stored as a fresh state, so Load never returns null.
    /// </summary>
    public void Save(UpdatePromptPolicy.State state) => _state = state ?? new UpdatePromptPolicy.State();
    public bool PromptVisible { get; set; }
    public bool PostponedInSession { get; set; }
    public DateTime UtcNow => _clock();
}
