/*
 * The launch of each agent CLI outside an isolation: which arguments, environment and stdin a run
 * of Claude Code (stream-json in and out) or Codex (exec --json, prompt on stdin) gets, and which
 * parser reads its output. ProviderAdapters names the adapter of a provider and the flags no
 * built command may carry. PathProviderLocator finds a provider's binary on the PATH (on Windows a
 * .cmd shim runs through the command interpreter). WinLowPriorityProcess starts a process below
 * normal priority on Windows and puts it in the task's job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using GalsaTra.App.Services.Governor;

namespace GalsaTra.App.Services.AgentHost;

public static class ProviderAdapters
{
    /// <summary>Flags that would switch off the CLI's own permission checks; never built.</summary>
    public static readonly string[] Forbidden =
    {
        "--dangerously-skip-permissions",
        "--dangerously-bypass-approvals-and-sandbox",
        "--yolo",
    };

    /// <summary>The adapter of a provider, or null for one GalsaTra does not run.</summary>
    public static IProviderAdapter? For(string provider) => provider switch
    {
        "CLAUDE_CODE" => new ClaudeCodeAdapter(),
        "CODEX" => new CodexAdapter(),
        _ => null,
    };

    /// <summary>The host variables a CLI needs to find its own configuration and tools.</summary>
    internal static readonly string[] HostVariables =
    {
        "PATH", "HOME", "USER", "LANG", "TMPDIR", "USERPROFILE", "APPDATA", "LOCALAPPDATA", "TEMP", "TMP",
        "SystemRoot", "ComSpec", "PATHEXT", "XDG_CONFIG_HOME",
    };

    internal static Dictionary<string, string> Environment(AgentLaunchContext c, IAgentEnvironment env)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in HostVariables)
        {
            string? v = null;
            try { v = env?.Get(k); } catch { v = null; }
            if (!string.IsNullOrEmpty(v)) d[k] = v;
        }
        if (c.ExtraEnv != null) foreach (var kv in c.ExtraEnv) d[kv.Key] = kv.Value;
        return d;
    }

    internal static string Json(string? s) => System.Text.Json.JsonSerializer.Serialize(s ?? "");
}

public sealed class ClaudeCodeAdapter : IProviderAdapter
{
    public string Provider => "CLAUDE_CODE";
    public IAgentStreamParser NewParser() => new ClaudeStreamParser();
    public bool HostCountsTurns => false;

    public ProcessSpec Build(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs, out string reason)
    {
        reason = null;
        var e = c?.Envelope;
        if (e == null || c.Binary == null || string.IsNullOrEmpty(c.Binary.Path)) { reason = "Claude Code is not installed"; return null; }
        var spec = new ProcessSpec { FileName = c.Binary.Path, WorkingDirectory = c.Workspace, Environment = ProviderAdapters.Environment(c, env) };
        spec.Args.AddRange(c.Binary.PrefixArgs);
        spec.Args.AddRange(new[] { "-p", "--output-format", "stream-json", "--verbose", "--input-format", "stream-json" });
        if (!string.IsNullOrEmpty(c.SessionId)) { spec.Args.Add(c.Resume ? "--resume" : "--session-id"); spec.Args.Add(c.SessionId); }
        spec.Args.Add("--max-turns"); spec.Args.Add(e.MaxTurns.ToString(CultureInfo.InvariantCulture));
        if (e.AllowedTools.Count > 0) { spec.Args.Add("--allowedTools"); spec.Args.Add(string.Join(",", e.AllowedTools)); }
        spec.Args.Add("--permission-mode"); spec.Args.Add("dontAsk");
        if (!string.IsNullOrEmpty(c.McpCommand))
        {
            spec.Args.Add("--mcp-config");
            spec.Args.Add("{\"mcpServers\":{\"galsatra\":{\"type\":\"stdio\",\"command\":" + ProviderAdapters.Json(c.McpCommand) + ",\"args\":[]}}}");
        }
        if (e.MaxCostUsd is double cap && cap > 0) { spec.Args.Add("--max-budget-usd"); spec.Args.Add(cap.ToString("0.##", CultureInfo.InvariantCulture)); }
        spec.StdinText = "{\"type\":\"user\",\"message\":{\"role\":\"user\",\"content\":[{\"type\":\"text\",\"text\":" + ProviderAdapters.Json(c.Prompt) + "}]}}\n";
        return spec;
    }
}

public sealed class CodexAdapter : IProviderAdapter
{
    public string Provider => "CODEX";
    public IAgentStreamParser NewParser() => new CodexJsonParser();
    /// <summary>Codex has no turn cap of its own, so the host counts its tool calls.</summary>
    public bool HostCountsTurns => true;

    public ProcessSpec Build(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs, out string reason)
    {
        reason = null;
        if (c?.Envelope == null || c.Binary == null || string.IsNullOrEmpty(c.Binary.Path)) { reason = "Codex is not installed"; return null; }
        var spec = new ProcessSpec { FileName = c.Binary.Path, WorkingDirectory = c.Workspace, Environment = ProviderAdapters.Environment(c, env) };
        spec.Args.AddRange(c.Binary.PrefixArgs);
        spec.Args.Add("exec");
        if (c.Resume && !string.IsNullOrEmpty(c.SessionId)) { spec.Args.Add("resume"); spec.Args.Add(c.SessionId); }
        spec.Args.AddRange(new[] { "--json", "--skip-git-repo-check", "-C", c.Workspace ?? "", "-" });
        spec.StdinText = c.Prompt ?? "";
        return spec;
    }
}

/// <summary>Finds a provider's CLI on the PATH of the given environment.</summary>
public sealed class PathProviderLocator : IProviderLocator
{
    private readonly IAgentEnvironment _env;

    public PathProviderLocator(IAgentEnvironment env) { _env = env; }

    public static string? CommandOf(string provider) => provider switch
    {
        "CLAUDE_CODE" => "claude",
        "CODEX" => "codex",
        _ => null,
    };

    public ProviderBinary Locate(string provider, out string reason)
    {
        reason = null;
        string? cmd = CommandOf(provider);
        if (cmd == null) { reason = "unknown provider " + provider; return null; }
        string path = "";
        try { path = _env?.Get("PATH") ?? ""; } catch { path = ""; }
        string[] names = OperatingSystem.IsWindows() ? new[] { cmd + ".exe", cmd + ".cmd", cmd + ".bat" } : new[] { cmd };
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var n in names)
            {
                string full;
                try { full = Path.Combine(dir.Trim('"'), n); } catch { continue; }
                if (!File.Exists(full)) continue;
                if (OperatingSystem.IsWindows() && !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    string shell = _env?.Get("ComSpec") ?? "cmd.exe";
                    return new ProviderBinary { Provider = provider, Path = shell, PrefixArgs = new List<string> { "/d", "/c", full } };
                }
                return new ProviderBinary { Provider = provider, Path = full };
            }
        reason = cmd + " was not found on the PATH";
        return null;
    }
}

/// <summary>Windows launch below normal priority, inside the task's job.</summary>
internal static class WinLowPriorityProcess
{
    public static IAgentProcess Start(ProcessSpec spec)
    {
        var plain = new ProcessSpec
        {
            FileName = spec.FileName, Args = spec.Args, WorkingDirectory = spec.WorkingDirectory,
            Environment = spec.Environment, StdinText = spec.StdinText, LowPriority = false, Job = null,
        };
        var p = new SystemProcessLauncher().Start(plain);
        if (spec.LowPriority)
        {
            try { using var proc = Process.GetProcessById(p.Id); proc.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        }
        if (spec.Job != null && !spec.Job.Assign(p.Handle, p.Id))
        {
            try { p.KillTree(); } catch { }
            p.Dispose();
            throw new TaskContainmentException("the task could not be put in its resource container");
        }
        return p;
    }
}
