/*
 * Exposes a launch kind that is resolved late, with an event fired once it is known.
 */
namespace GalsaTra.App.Shell;

// Quien resolvio su LaunchKind despues de la window; Known avisa cuando ya
// se sabe.
internal interface ILaunchKindSource
{
    LaunchKind Kind { get; }
    event Action Known;
}
