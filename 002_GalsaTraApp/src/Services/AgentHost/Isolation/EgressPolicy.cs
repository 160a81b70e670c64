/*
 * What the egress proxy lets an isolated task reach, and the pieces it works with. EgressPolicy
 * allows CONNECT only to the listed host names on the listed ports, and only when every address a
 * name resolves to is public (no loopback, private, link-local, shared or multicast range), so a
 * task cannot reach this computer or its LAN through a name. EgressLogEntry is one logged decision.
 * SystemEgressResolver and SystemEgressDialer resolve and dial through the system. TlsSni reads
 * the server name from the first TLS record (a ClientHello). EgressGuard ties the proxy host and
 * the host network filter to the tasks: it is ready only when both are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaTra.App.Services.AgentHost.Isolation;

public sealed class EgressPolicy
{
    public HashSet<string> AllowedHosts = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<int> AllowedPorts = new() { 443 };

    /// <summary>Null when the host and port may be asked for, else the refusal code.</summary>
    public string? DenyTarget(string host, int port)
    {
        if (string.IsNullOrEmpty(host)) return "BAD_TARGET";
        if (IPAddress.TryParse(host.Trim('[', ']'), out _)) return "ADDRESS_LITERAL";
        if (!AllowedPorts.Contains(port)) return "PORT_NOT_ALLOWED";
        if (!AllowedHosts.Contains(host.TrimEnd('.'))) return "HOST_NOT_ALLOWED";
        return null;
    }

    /// <summary>Null when every resolved address is public, else the refusal code.</summary>
    public string? DenyAddresses(IPAddress[] addrs)
    {
        if (addrs == null || addrs.Length == 0) return "NOT_RESOLVED";
        foreach (var a in addrs) if (!IsPublic(a)) return "PRIVATE_ADDRESS";
        return null;
    }

    public static bool IsPublic(IPAddress a)
    {
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (IPAddress.IsLoopback(a)) return false;
        if (a.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = a.GetAddressBytes();
            if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            return true;
        }
        if (a.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast || a.Equals(IPAddress.IPv6Any)) return false;
            var b = a.GetAddressBytes();
            if ((b[0] & 0xFE) == 0xFC) return false;   // unique local fc00::/7
            return true;
        }
        return false;
    }
}

public sealed class EgressLogEntry
{
    public DateTime Utc;
    public string? TaskId;
    public string Host = "";
    public int Port;
    public string? Address;
    public string Decision = "";
    public long BytesUp;
    public long BytesDown;
}

public sealed class SystemEgressResolver : IEgressResolver
{
    public Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct) => Dns.GetHostAddressesAsync(host, ct);
}

public sealed class SystemEgressDialer : IEgressDialer
{
    public async Task<Stream> ConnectAsync(IPAddress ip, int port, CancellationToken ct)
    {
        var c = new TcpClient(ip.AddressFamily);
        try { await c.ConnectAsync(ip, port, ct).ConfigureAwait(false); }
        catch { c.Dispose(); throw; }
        return c.GetStream();
    }
}

public static class TlsSni
{
    /// <summary>The host_name of the server_name extension of a ClientHello record, or null.</summary>
    public static string? Parse(byte[] buf, int n)
    {
        try
        {
            // Record: type 22 (handshake), version (2), length (2); handshake type 1 (ClientHello).
            if (buf == null || n < 5 + 4 || buf[0] != 22 || buf[5] != 1) return null;
            int p = 5 + 4;
            p += 2 + 32;                                  // client version, random
            if (p >= n) return null;
            p += 1 + buf[p];                              // session id
            if (p + 2 > n) return null;
            p += 2 + ((buf[p] << 8) | buf[p + 1]);        // cipher suites
            if (p >= n) return null;
            p += 1 + buf[p];                              // compression methods
            if (p + 2 > n) return null;
            int extEnd = Math.Min(n, p + 2 + ((buf[p] << 8) | buf[p + 1]));
            p += 2;
            while (p + 4 <= extEnd)
            {
                int type = (buf[p] << 8) | buf[p + 1], len = (buf[p + 2] << 8) | buf[p + 3];
                p += 4;
                if (type == 0 && p + 5 <= extEnd)
                {
                    int q = p + 2;                        // server_name_list length
                    if (buf[q] != 0) return null;         // name type host_name
                    int nameLen = (buf[q + 1] << 8) | buf[q + 2];
                    if (q + 3 + nameLen > extEnd) return null;
                    return System.Text.Encoding.ASCII.GetString(buf, q + 3, nameLen);
                }
                p += len;
            }
        }
        catch (IndexOutOfRangeException) { }
        return null;
    }
}

/// <summary>The egress proxy of the isolated tasks, started on demand.</summary>
public sealed class EgressProxyHost : IDisposable
{
    private readonly EgressPolicy _policy;
    private readonly IEgressResolver? _dns;
    private readonly IEgressDialer? _dial;
    private EgressProxy? _proxy;
    public readonly List<EgressLogEntry> Log = new();

    public EgressProxyHost(EgressPolicy? policy, IEgressResolver? dns, IEgressDialer? dial)
    {
        _policy = policy ?? new EgressPolicy(); _dns = dns; _dial = dial;
    }

    /// <summary>Null when the proxy listens at <paramref name="at"/>, else why not.</summary>
    public string? EnsureListening(EgressEndpoint at)
    {
        if (at == null) return "no egress endpoint configured";
        lock (Log)
        {
            if (_proxy?.Endpoint != null) return null;
            if (!IPAddress.TryParse(at.Host, out var ip)) return "the egress endpoint is not an address: " + at.Host;
            try
            {
                var p = new EgressProxy(_policy, _dns, _dial, e => { lock (Log) Log.Add(e); });
                p.Start(new IPEndPoint(ip, at.Port));
                _proxy = p;
                return null;
            }
            catch (Exception e) { return "the egress proxy could not listen: " + e.GetType().Name; }
        }
    }

    public void SetTask(string? taskId) { var p = _proxy; if (p != null) { p.TaskId = taskId; if (taskId == null) p.CloseAll(); } }

    public void Dispose() { try { _proxy?.Dispose(); } catch { } _proxy = null; }
}

/// <summary>The host's network filter for the isolated environment. No filter is installed by
/// this build, so it never reports ready.</summary>
public sealed class HostEgressFilter
{
    private readonly Func<bool>? _installed;
    private readonly string? _name;

    public HostEgressFilter(Func<bool>? installed, string? name) { _installed = installed; _name = name; }

    public string? Ready()
    {
        bool on = false;
        try { on = _installed != null && _installed(); } catch { on = false; }
        return on ? null : "the host network filter" + (_name != null ? " " + _name : "") + " is not installed";
    }
}

public sealed class EgressGuard : IEgressGuard
{
    private readonly EgressProxyHost _proxy;
    private readonly HostEgressFilter _filter;

    public EgressGuard(EgressProxyHost proxy, HostEgressFilter filter) { _proxy = proxy; _filter = filter; }

    public string Ready(EgressEndpoint proxy)
    {
        string? why = _filter.Ready();
        if (why != null) return why;
        return _proxy.EnsureListening(proxy);
    }

    public void BeginTask(string taskId) => _proxy.SetTask(taskId);
    public void EndTask() => _proxy.SetTask(null);
}

/// <summary>One network interface of the host.</summary>
public sealed class HostInterface
{
    public string Name = "";
    public List<IPAddress> Addresses = new();
}
