/*
 * Declares the update flag shared across the app, the outcomes of a check, and the sample
 * scenarios.
 */
namespace GalsaTra.App.Areas.Updates;

public interface IUpdateIndicator
{
    /// <summary>
    /// The setter is public, so any holder of the indicator can change the flag.
    /// </summary>
    bool UpdateAvailable { get; set; }
    /// Raised when the value changes.
    event System.Action Changed;
}

public enum UpdateOutcome
{
    UpToDate,
    UpdateAvailable,
    UpdateRequired,
    Error,
}

public enum UpdatesSampleScenario
{
    UpToDate,
    UpdateAvailable,
    UpdateAvailableNoNotes,
    HeldBack,
    HeldBackRolledBack,
    Paused,
    ErrorTimeout,
    ErrorSaturated,
    ErrorNoDiagnostic,
    CheckThrows,
}
