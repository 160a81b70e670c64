/*
 * Holds the exit code, timeout flag and captured standard output of one WSL command.
 */
namespace GalsaTra.App.Services.AgentHost.Isolation;

/// <summary>Outcome of one command run in the WSL distribution.</summary>
public sealed class WslResult
{
    public int ExitCode;
    public bool TimedOut;
    public string Stdout = "";
}
