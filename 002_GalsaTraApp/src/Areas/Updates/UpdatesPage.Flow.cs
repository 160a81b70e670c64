/*
 * Holds the report a check produces and the startup path that acts on it. HandleAsync installs a
 * required update at once. Otherwise it asks UpdatePromptPolicy, using the prompt store's state
 * and clock, whether to show the modal. The store also carries two flags shared across calls:
 * PromptVisible while the dialog is up, and PostponedInSession after a Later. UpdateIndicator is
 * the red dot, switched on when the policy asks for it or when the user chooses Later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Updates;

/// <summary>What the Updates page shows, decided only from what the service reported about the last check.</summary>
public sealed class UpdateCheck
{
    public UpdateOutcome Outcome;
    /// <summary>
    /// An Error outcome never counts as an update, whatever versions it carries.
    /// </summary>
    public bool HasUpdate => Outcome is UpdateOutcome.UpdateAvailable or UpdateOutcome.UpdateRequired;

    /// <summary>The primary update server is saturated (HTTP 429), so the page offers the offline package
    /// and the alternate mirror.</summary>
    public bool PrimaryUnavailable;

    /// <summary>The engine's diagnostic line (OTA_DIAG ...) that goes with an error.</summary>
    public string? DiagnosticLine;
    public string AvailableVersion = "";
    public string LocalVersion = "";
    public string ReleaseNotes = "";
    public string? MirrorUrl;

    /// <summary>A version the server offered that this machine holds back, and why (for example
    /// anti_loop:downloading or bad_local).</summary>
    public string HeldBackVersion = "";
    public string HeldBackReason = "";

    public string ErrorMessage = "";
    public string ErrorTitle = "";
    public string ErrorBody = "";
}

/// <summary>
/// What the app does with the check it makes at startup: a required update is installed at once; an available
/// one asks "Update now" or "Later" unless the prompt policy holds the question back, and then only the red dot
/// tells about it.
/// </summary>
public static class StartupUpdateFlow
{
    /// <summary>
    /// Ignored also covers a question skipped because Later was already chosen this session.
    /// DotOnly is returned whenever the policy holds the modal back, even when it asks for no dot.
    /// </summary>
    public enum Result
    {
        Ignored,
        DotOnly,
        Installed,
        Postponed,
    }

    public static async Task<Result> HandleAsync(Visual owner, UpdateCheck check, IUpdatesService svc, IUpdatePromptStore? store, IUpdateIndicator? dot, Func<string, Task<bool>>? ask = null)
    {
        // Errors and up-to-date reports end here, before the store is read or written.
        if (check == null || svc == null || check.Outcome == UpdateOutcome.Error || !check.HasUpdate)
            return Result.Ignored;

        var required = check.Outcome == UpdateOutcome.UpdateRequired;
        var version = check.AvailableVersion ?? "";
        // A required update bypasses the policy, the store and the dialog.
        if (required)
        {
            svc.InstallUpdate(check);
            return Result.Installed;
        }

        // Without a store the policy sees a fresh state and the real clock, and nothing is saved,
        // so every startup can ask again.
        var now = store != null ? store.UtcNow : DateTime.UtcNow;
        var state = store != null ? store.Load() : new UpdatePromptPolicy.State();
        // PromptVisible tells the policy when a dialog from another call is already open.
        var decision = UpdatePromptPolicy.Decide(state, version, now, store != null && store.PromptVisible);
        if (!decision.ShouldShowModal)
        {
            if (decision.ShowRedDot && dot != null) dot.UpdateAvailable = true;
            return Result.DotOnly;
        }

        // The shown state is saved and the visible flag raised before the session check below, so
        // a run that then returns Ignored has still recorded the prompt as shown.
        if (store != null)
        {
            store.PromptVisible = true;
            store.Save(UpdatePromptPolicy.Shown(state, now));
        }

        // A "Later" in this session is not asked again while the app runs.
        if (store != null && store.PostponedInSession)
        {
            store.PromptVisible = false;
            return Result.Ignored;
        }

        bool accepted;
        try
        {
            accepted = ask != null
                ? await ask(version)
                : await GalsaTra.App.Controls.StyledDialog.Confirm(owner, "Update available", UpdatesText.PromptBody(version), "Update now", "Later", false);
        }
        finally
        {
            // Cleared even if the dialog throws, so a failed dialog does not leave the flag set
            // for later decisions.
            if (store != null) store.PromptVisible = false;
        }

        if (accepted)
        {
            // The applied state is stored before InstallUpdate is called.
            store?.Save(UpdatePromptPolicy.Applied(now));
            svc.InstallUpdate(check);
            return Result.Installed;
        }

        if (store != null)
        {
            // Later snoozes this version in the stored state and sets the session flag, so the
            // next HandleAsync records the prompt and returns Ignored.
            store.Save(UpdatePromptPolicy.Snoozed(version, "postpone", now, -1));
            store.PostponedInSession = true;
        }
        // Switched on even without a store, so the user still sees the update after choosing
        // Later.
        if (dot != null) dot.UpdateAvailable = true;
        return Result.Postponed;
    }
}

/// <summary>The red dot that says an update is available; raises Changed only when the state really changes.</summary>
public sealed class UpdateIndicator : IUpdateIndicator
{
    private bool _on;

    public bool UpdateAvailable
    {
        get => _on;
        set
        {
            if (_on == value) return;
            _on = value;
            Changed?.Invoke();
        }
    }

    public event Action? Changed;
}
