/*
 * The password vault while the core did not come up: the vault is not reached, nothing can be
 * revealed and no code can be asked for, each answer carrying the reason.
 */
namespace GalsaTra.App.Areas.Auth;

public sealed class UnwiredVaultSourceFactory : IVaultSourceFactory
{
    public IVaultSecretSource For(string project, string kind, string connection) => new UnwiredVaultSecretSource();
}

internal sealed class UnwiredVaultSecretSource : IVaultSecretSource
{
    public VaultCheck Check() => new() { Reached = false, Error = UnwiredAuthService.Why };

    public RevealAttempt Reveal(string code) => new() { Message = UnwiredAuthService.Why };

    public CodeRequest RequestCode() => new() { Message = UnwiredAuthService.Why };

    public bool HasWindow() => false;
}
