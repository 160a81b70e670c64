/*
 * Decides whether the update prompt should open, from the saved postponement state, the offered
 * version, the current time and whether the prompt is already open. It also builds the next saved
 * state after the prompt is shown, postponed or applied. Decide runs its checks in a fixed order,
 * stops at the first that matches and names it in a reason code. Snoozed, Shown and Applied return
 * a new State each time. DateTime.MinValue in a State means that moment never happened.
 */
namespace GalsaTra.App.Areas.Updates;

/// <summary>
/// Pure policy — no Avalonia, no online, no clock (the clock is an ARGUMENT).
/// </summary>
public static class UpdatePromptPolicy
{
    public const int DefaultSnoozeMinutes = 60;

    /// <summary>One click of "Later" suppresses that SAME version for a bounded
    /// window AND, whatever the version, rings the global cooldown.</summary>
    public static Decision Decide(State? state, string? availableVersion, DateTime nowUtc, bool promptVisible)
    {
        // The red dot depends only on whether a version is offered, and no later branch changes
        // it.
        var d = new Decision { ShowRedDot = !string.IsNullOrEmpty(availableVersion) };
        // With no saved state, any offered version opens the prompt at once, before the visibility
        // and cooldown checks.
        if (state is null || string.IsNullOrEmpty(availableVersion))
        {
            d.ShouldShowModal = !string.IsNullOrEmpty(availableVersion);
            d.ReasonCode = "no_state_or_no_version";
            return d;
        }
        if (promptVisible) { d.ReasonCode = "modal_already_visible_in_session"; return d; }
        // This check comes before the newer-version rule, so even a newer version waits: a prompt
        // shown at 10:00 blocks every prompt until 11:00.
        if (state.LastPromptUtc != DateTime.MinValue
            && nowUtc < state.LastPromptUtc.AddMinutes(DefaultSnoozeMinutes))
        {
            d.ReasonCode = "global_cooldown_active";
            return d;
        }
        if (!string.IsNullOrEmpty(state.SnoozedVersion)
            && UpdateVersions.CompareGate(availableVersion, state.SnoozedVersion) > 0)
        {
            d.ShouldShowModal = true;   // newer version always re-prompts
            d.ReasonCode = "newer_version_overrides_snooze";
            return d;
        }
        if (state.SnoozeUntilUtc != DateTime.MinValue && nowUtc < state.SnoozeUntilUtc)
        {
            d.ReasonCode = "snooze_active";
            return d;
        }
        d.ShouldShowModal = true;
        d.ReasonCode = "snooze_expired_or_none";
        return d;
    }

    public static State Snoozed(string version, string dismissedBy, DateTime nowUtc, int minutes)
    {
        // Negative minutes snooze with no end (MaxValue) and zero takes the 60-minute default; 15
        // minutes at 10:00 gives 10:15. LastPromptUtc is set too, so the global cooldown also
        // starts.
        var until = minutes < 0
            ? DateTime.MaxValue
            : nowUtc.AddMinutes(minutes == 0 ? DefaultSnoozeMinutes : minutes);
        return new State
        {
            SnoozedVersion = version ?? "",
            LastPromptUtc = nowUtc,
            SnoozeUntilUtc = until,
            DismissedBy = dismissedBy ?? "snooze",
        };
    }

    public static State Shown(State? before, DateTime nowUtc)
    {
        var b = before ?? new State();
        // Keeps the snooze fields as they were and only restarts the cooldown clock.
        return new State
        {
            SnoozedVersion = b.SnoozedVersion,
            LastPromptUtc = nowUtc,
            SnoozeUntilUtc = b.SnoozeUntilUtc,
            DismissedBy = b.DismissedBy,
        };
    }

    public static State Applied(DateTime nowUtc)
        => new State
        {
            SnoozedVersion = "",
            LastPromptUtc = nowUtc,
            SnoozeUntilUtc = DateTime.MinValue,
            DismissedBy = "applied",
        };

    public sealed class State
    {
        public string SnoozedVersion = "";
        public DateTime LastPromptUtc = DateTime.MinValue;
        public DateTime SnoozeUntilUtc = DateTime.MinValue;
        public string DismissedBy = "";
    }

    public sealed class Decision
    {
        public bool ShouldShowModal;
        public bool ShowRedDot;
        public string ReasonCode = "";
    }
}
