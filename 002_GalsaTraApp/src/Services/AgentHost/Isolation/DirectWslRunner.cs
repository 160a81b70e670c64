/*
 * Runs wsl.exe directly under the account of this process, and the facts about the host the WSL
 * backend checks against: the owner's account, sentinel files planted in the owner's profile for
 * one run, the owner's secret folders, the LAN addresses, and a loopback listener that an isolated
 * process must not be able to reach. The closed Claude adapter builds its launch with ClosedClaude.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace GalsaTra.App.Services.AgentHost.Isolation;

public sealed class DirectWslRunner : IWslCommandRunner
{
    public DirectWslRunner(string? wslExe)
    {
        WslExe = wslExe ?? Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "wsl.exe");
    }

    public string WslExe { get; }

    public string IdentitySid
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return "";
            try { using var id = System.Security.Principal.WindowsIdentity.GetCurrent(); return id.User?.Value ?? ""; } catch { return ""; }
        }
    }

    public bool IdentityIsAdmin
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return Environment.IsPrivilegedProcess;
            try
            {
                using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return true; }
        }
    }

    public bool Available => OperatingSystem.IsWindows() && File.Exists(WslExe);

    public WslResult Run(IList<string> args, string stdin, TimeSpan timeout)
    {
        var psi = new ProcessStartInfo(WslExe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = new UTF8Encoding(false),
        };
        foreach (var a in args ?? new List<string>()) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        if (p == null) return new WslResult { ExitCode = -1 };
        var read = p.StandardOutput.ReadToEndAsync();
        _ = p.StandardError.ReadToEndAsync();
        try { if (stdin != null) p.StandardInput.Write(stdin); p.StandardInput.Close(); } catch (IOException) { }
        if (!p.WaitForExit((int)Math.Min(int.MaxValue, Math.Max(0, timeout.TotalMilliseconds))))
        {
            try { p.Kill(true); } catch { }
            return new WslResult { ExitCode = -1, TimedOut = true, Stdout = "" };
        }
        return new WslResult { ExitCode = p.ExitCode, Stdout = read.Result ?? "" };
    }
}

public sealed class WindowsHostFacts : IHostFacts
{
    private readonly IAgentEnvironment _env;
    private readonly List<string> _sentinels = new();
    private TcpListener? _listener;

    public WindowsHostFacts(IAgentEnvironment env) { _env = env; }

    private string Home => _env?.Get("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public string OwnerSid
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return "";
            try { using var id = System.Security.Principal.WindowsIdentity.GetCurrent(); return id.User?.Value ?? ""; } catch { return ""; }
        }
    }

    public List<string> PlaceSentinels(string nonce)
    {
        var placed = new List<string>();
        foreach (var dir in new[] { Home, Path.Combine(Home, "Documents") })
        {
            try
            {
                if (!Directory.Exists(dir)) continue;
                string f = Path.Combine(dir, ".galsatra-sentinel-" + nonce);
                File.WriteAllText(f, nonce);
                placed.Add(f);
            }
            catch { }
        }
        lock (_sentinels) _sentinels.AddRange(placed);
        return placed;
    }

    public List<string> OwnerSecretPaths()
    {
        var l = new List<string>();
        foreach (var rel in new[] { ".ssh", ".aws", ".azure", ".kube", ".gnupg", ".config\\gh", ".claude", ".codex" })
        {
            string p = Path.Combine(Home, rel);
            if (Directory.Exists(p) || File.Exists(p)) l.Add(p);
        }
        return l;
    }

    public List<string> LanTargets()
    {
        var l = new List<string>();
        try
        {
            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var g in ni.GetIPProperties().GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) l.Add(g.Address.ToString());
            }
        }
        catch { }
        return l.Distinct().ToList();
    }

    public int OpenLoopbackListener()
    {
        _listener ??= new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        return ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public void RemoveSentinels()
    {
        lock (_sentinels)
        {
            foreach (var f in _sentinels) { try { File.Delete(f); } catch { } }
            _sentinels.Clear();
        }
    }

    public void Dispose()
    {
        RemoveSentinels();
        try { _listener?.Stop(); } catch { }
        _listener = null;
    }
}

/// <summary>Claude Code in the closed mode of an isolated run.</summary>
public sealed class ClosedClaudeAdapter : IProviderAdapter
{
    private readonly ClosedClaudeOptions _o;

    public ClosedClaudeAdapter(ClosedClaudeOptions o) { _o = o; }

    public string Provider => "CLAUDE_CODE";
    public IAgentStreamParser NewParser() => new ClaudeStreamParser();
    public bool HostCountsTurns => false;

    public ProcessSpec Build(AgentLaunchContext c, IAgentEnvironment env, IAgentWorkspaceFs fs, out string reason) =>
        ClosedClaude.Build(c, _o, out reason);
}
