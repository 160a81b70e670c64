/*
 * Records who started this run, and holds Unknown until that is resolved.
 */
namespace GalsaTra.App.Shell;

/// <summary>
/// Como se inicio esta ejecucion: la abrio el usuario, o macOS como
/// login item.
/// </summary>
public enum LaunchKind
{
    // El arranque recien comienza: todavia no se sabe.
    Unknown,

    /// <summary>
    /// The user opened the app directly.
    /// </summary>
    User,
    // macOS nos abre apenas te loguees.
    LoginItem,
}
