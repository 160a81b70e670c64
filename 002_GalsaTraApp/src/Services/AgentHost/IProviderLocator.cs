/*
 * Declares how a provider binary is found and how its version is read.
 */
namespace GalsaTra.App.Services.AgentHost;

public interface IProviderLocator
{
    ProviderBinary Locate(string provider, out string reason);
}

public interface IVersionProbe
{
    string Version(ProviderBinary b);
}
