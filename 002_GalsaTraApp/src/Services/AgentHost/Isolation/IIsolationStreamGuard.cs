/*
 * Declares a guard that reports a fatal code and text for an isolated stream.
 */
namespace GalsaTra.App.Services.AgentHost.Isolation;

public interface IIsolationStreamGuard
{
    string FatalCode { get; }
    string FatalText { get; }
}
