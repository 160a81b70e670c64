/*
 * Declares how a provider builds its launch spec and its output parser.
 */
namespace GalsaTra.App.Services.AgentHost;

public interface IProviderAdapter
{
    string Provider { get; }
    IAgentStreamParser NewParser();
    /// <summary>
    /// When no spec can be built, the explanation comes back in reason.
    /// </summary>
    ProcessSpec Build(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs, out string reason);
    bool HostCountsTurns { get; }
}
