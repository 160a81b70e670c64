/*
 * Describes the dedicated WSL setup and reads it from coworking/isolation_wsl.json under the data
 * directory. Load maps fields leniently and returns null only for a missing or unparsable file,
 * leaving Invalid to turn a missing distro, user or path into a readable reason.
 */
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GalsaTra.App.Services.AgentHost.Isolation;

/// <summary>Host and port of the egress tunnel endpoint of a backend.</summary>
public sealed class EgressEndpoint
{
    public string Host = null!;
    public int Port;
    public string Url => "http://" + Host + ":" + Port.ToString();
    /// <summary>
    /// Requires a non-empty host and a port from 1 to 65535.
    /// </summary>
    public bool Valid => !string.IsNullOrEmpty(Host) && Port > 0 && Port < 65536;
}

/// <summary>Configuration of the dedicated Coworking WSL distribution, read from the coworking data
/// folder.</summary>
public sealed class WslDedicatedConfig
{
    public string Distro = null!;
    public string User = null!;
    /// <summary>Absolute path of the Claude Code executable inside the distribution.</summary>
    public string ClaudePath = "/usr/local/bin/claude";
    /// <summary>Absolute Linux path of the MCP channel shim that claude must be configured with.</summary>
    public string McpCommand = null!;
    /// <summary>Optional <c>wsl.exe</c> location (tests and non-default layouts).</summary>
    public string? WslExe;
    /// <summary>Egress endpoint configured for the tunnel; null when no port is configured.</summary>
    public EgressEndpoint? Proxy;
    /// <summary>Arguments passed to the MCP shim.</summary>
    public List<string> McpArgs = new();
    /// <summary>Validates the configuration (distro name, non-root account, absolute binary paths).</summary>
    public string? Invalid()
    {
        // Checks run in this order and the first failure is returned; null means the configuration
        // is usable.
        if (string.IsNullOrEmpty(Distro) || !NameRe.IsMatch(Distro)) return "no dedicated Coworking WSL distribution configured";
        if (string.IsNullOrEmpty(User) || !NameRe.IsMatch(User) || User == "root") return "the isolated Linux user is missing or is root";
        if (string.IsNullOrEmpty(ClaudePath) || !ClaudePath.StartsWith("/")) return "the Claude Code path inside the distribution is not absolute";
        if (string.IsNullOrEmpty(McpCommand) || !McpCommand.StartsWith("/")) return "no guest side of the task channel (GalsaTra MCP shim) configured";
        return null;
    }
    /// <summary>
    /// One to 64 characters, starting with a letter or digit, then letters, digits, dots,
    /// underscores or hyphens.
    /// </summary>
    public static readonly Regex NameRe = new(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$");

    /// <summary>Reads <c>coworking/isolation_wsl.json</c> below the data directory; null when the file is
    /// absent or unreadable.</summary>
    public static WslDedicatedConfig? Load(string? dataDir)
    {
        try
        {
            // A null data directory makes the path relative to the working directory.
            var witness = Path.Combine(dataDir ?? "", "coworking", "isolation_wsl.json");
            if (!File.Exists(witness)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(witness));
            var r = doc.RootElement;
            // Absent or non-string fields come back null, so a partial file still loads and
            // Invalid reports what is missing.
            var cfg = new WslDedicatedConfig { Distro = S(r, "distro")!, User = S(r, "user")!, McpCommand = S(r, "mcp_command")!, WslExe = S(r, "wsl_exe") };
            var c = S(r, "claude_path"); if (c != null) cfg.ClaudePath = c;
            // The endpoint is set only when proxy_port is a JSON number that fits an int;
            // proxy_host may still be null, which leaves Valid false.
            if (r.TryGetProperty("proxy_port", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var port))
                cfg.Proxy = new EgressEndpoint { Host = S(r, "proxy_host")!, Port = port };
            // Non-string array entries are skipped silently.
            if (r.TryGetProperty("mcp_args", out var args) && args.ValueKind == JsonValueKind.Array)
                foreach (var a in args.EnumerateArray())
                    if (a.ValueKind == JsonValueKind.String) cfg.McpArgs.Add(a.GetString()!);
            return cfg;
        }
        catch (Exception) { return null; }
    }
    /// <summary>
    /// Returns null both for an absent key and for a value that is not a string.
    /// </summary>
    private static string? S(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
