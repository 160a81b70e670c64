/*
 * Carries the inputs and the outcome of MCP registration on Windows as plain mutable objects, with
 * a null seam meaning the real behaviour, and ToString giving the one-line form used in logs.
 */
using System;

namespace GalsaTra;

/// <summary>
/// Inputs of the Windows MCP registration.
/// </summary>
public sealed class WindowsMcpEnv
{
    public string AppExe;                // app executable
    public bool SingleFile;
    public string AppBaseDir;            // data folder
    public string UserProfile;           // Claude fallback "~"
    public string ClaudeConfigDir;
    public string LocalAppData;
    public string AppData;
    /// <summary>Effective CODEX_HOME; null = default.</summary>
    public string CodexHome;
    /// <summary>Whether the Codex CLI was found.</summary>
    public bool CodexCli;
    public ClaudeCliRunner Run;          // null: the real runner
    /// <summary>Injection seam for the Claude Code CLIs to try.</summary>
    public System.Collections.Generic.List<string> ClaudeLaunchers;
    /// <summary>Hook that opens a conversation.</summary>
    public Func<string, bool> OpenConversation;
    /// <summary>Test seam: a non-null value instead of the opt-out read.</summary>
    public Func<string> OptOut;
    internal McpAutoRegister.Env Built;
}

/// <summary>Outcome of the Windows MCP registration.</summary>
public sealed class WindowsMcpResult
{
    /// <summary>
    /// Fields start as empty strings so ToString can test them against "".
    /// </summary>
    public string Outcome = "";
    public string Summary = "";
    public string Stable = "";
    public string ClaudeExe = "";
    public string Detail = "";
    /// <summary>UI sentence for the changed-registration notice.</summary>
    public string ReconnectNotice;

    /// <summary>
    /// For example, Outcome added, an empty Summary and Detail x give outcome=added (x); empty
    /// parts add nothing, so a blank result prints outcome=.
    /// </summary>
    public override string ToString()
        => "outcome=" + Outcome + (Summary != "" ? ";" + Summary : "") + (Detail != "" ? " (" + Detail + ")" : "");
}
