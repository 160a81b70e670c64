/*
 * Tracks whether the window is visible and in front, and raises Changed with a reason string.
 */
namespace GalsaTra.App.Shell;

/// <summary>
/// Saber si la window esta de pie, expuesto a quien necesite frenar algo porque
/// esta de espaldas.
/// </summary>
public interface IShellForeground
{
    /// <summary>Si esta visible y de pie, en este momento.</summary>
    bool IsForeground { get; }

    /// <summary>
    /// Avisa cuando cambia, con el motivo.
    /// </summary>
    event Action<bool, string>? Changed;

    /// <summary>
    /// Reports a new foreground state and its reason.
    /// </summary>
    void Report(bool foreground, string reason);
}
