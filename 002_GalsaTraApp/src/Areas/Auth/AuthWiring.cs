/*
 * Chooses, in one place, which auth service and vault-source factory the app gets. Sample mode
 * gets the sample versions, a loaded core gets the core-backed ones, and otherwise the unwired
 * ones are used.
 */
namespace GalsaTra.App.Areas.Auth;

/// <summary>
/// Pick the real or the design-only collaborator, the way AppProjectsWiring does: a
/// composition-root decision that lives in one place instead of being repeated at every caller.
/// </summary>
internal static class AuthWiring
{
    internal static IAuthService AuthService(bool sampleMode) =>
        sampleMode ? new SampleAuthService() : CoreBoot.IsLoaded ? new CoreAuthService() : new UnwiredAuthService();

    internal static IVaultSourceFactory VaultSources(bool sampleMode) =>
        sampleMode ? new SampleVaultSourceFactory() : CoreBoot.IsLoaded ? new CoreVaultSourceFactory() : new UnwiredVaultSourceFactory();
}
