/*
 * Carries the inputs and the outcome of macOS agent registration. MacMcpEnv gathers directories,
 * the executable, PATH and replaceable callbacks for file checks, CLI runs and the opt-out.
 * MacMcpResult collects one status string per step.
 */
using System;
using System.Collections.Generic;

namespace GalsaTra;

/// <summary>The environment the macOS MCP registration works against.</summary>
public sealed class MacMcpEnv
{
    public string Home;
    public string AppBaseDir;
    public string AppExe;
    public string ClaudeConfigDir;
    public string CodexHome;
    public string PathEnv;
    public Func<string, bool> FileExists;
    public CliRunner Run;
    public string ClaudeDataParent;
    public ClaudeCliRunner RunIn;
    public Func<string> OptOut;
    public string ClaudeConfigFrom;
    public string CodexHomeFrom;
    public bool SetExecutableBit = true;
    /// <summary>
    /// Keys compare ordinally, so case matters; the dictionary is visible only inside the assembly.
    /// </summary>
    internal readonly Dictionary<string, int> ProfileCalls = new Dictionary<string, int>(StringComparer.Ordinal);
}

/// <summary>The outcome of a macOS MCP registration.</summary>
public sealed class MacMcpResult
{
    /// <summary>
    /// Detail is left out of this summary. Profiles reads "skipped" and the other fields read empty
    /// until they are set.
    /// </summary>
    public override string ToString()
        => "script=" + Script + ";claude=" + Claude + ";codex=" + Codex + ";profiles=" + Profiles + ";stable=" + StablePath;

    public string StablePath = "";
    public string Script = "";
    public string Claude = "";
    public string Codex = "";
    public string Profiles = "skipped";
    public string Detail = "";
}
