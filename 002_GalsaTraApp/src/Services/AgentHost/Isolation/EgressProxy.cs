/*
 * Runs a CONNECT-only forward proxy. The accept loop hands each client to Handle, which reads the
 * request head and checks host and port against the policy. It then resolves the name itself,
 * checks the addresses and answers 200. Next it reads the first TLS record and requires its server
 * name to equal the requested host before dialling the first resolved address. The ClientHello is
 * forwarded, two pumps copy bytes each way until either side ends, and one log entry records each
 * decision. Client and upstream streams sit in one locked list so CloseAll and Dispose can cut
 * live tunnels.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalsaTra.App.Services.AgentHost.Isolation;

/// <summary>The isolation level enforcement proxy: plain HTTP CONNECT on a host port reachable from the
/// guest. TLS is not re-encrypted: the proxy reads just the SNI of the first client record, resolves the
/// name itself and only after <see cref="EgressPolicy.DenyAddresses"/> relays bytes verbatim. A request
/// with no matching SNI, or for a host, port, method or address the policy refuses, is refused and logged
/// with a reason.</summary>
public sealed class EgressProxy : IDisposable
{
    /// <summary>
    /// _p decides which targets and addresses are refused; _dns and _dial are the only paths the
    /// proxy takes to the network.
    /// </summary>
    private readonly EgressPolicy _p; private readonly IEgressResolver _dns; private readonly IEgressDialer _dial;
    private readonly Action<EgressLogEntry> _log;
    private TcpListener? _l;
    /// <summary>
    /// Read at log time, so changing it also affects entries of connections that are still open.
    /// </summary>
    public string? TaskId;
    /// <summary>
    /// Cancelled only by Dispose; it ends the accept loop and is linked into every per-connection
    /// wait and dial.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guarded by locking the list itself; holds client streams, and dialled upstream streams while
    /// a tunnel runs.
    /// </summary>
    private readonly List<Stream> _open = new();
    /// <summary>Time allowed for the request head and for the first TLS record.</summary>
    public TimeSpan HeaderTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Only the policy is required; a missing resolver, dialler or log falls back to the system
    /// ones and a no-op log.
    /// </summary>
    public EgressProxy(EgressPolicy p, IEgressResolver? dns = null, IEgressDialer? dial = null,
        Action<EgressLogEntry>? log = null)
    { _p = p ?? throw new ArgumentNullException(nameof(p)); _dns = dns ?? new SystemEgressResolver();
      _dial = dial ?? new SystemEgressDialer(); _log = log ?? (_ => { }); }
    public IPEndPoint? Endpoint => _l == null ? null : (IPEndPoint)_l.LocalEndpoint;
    /// <summary>
    /// The accept loop runs in the background and Start returns once the listener is bound, so a
    /// port-0 endpoint can then be read back through Endpoint.
    /// </summary>
    public void Start(IPEndPoint at) { _l = new TcpListener(at); _l.Start(); _ = Task.Run(AcceptLoop); }
    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient c;
            // Any failure, including cancellation by Dispose or a stopped listener, ends the loop
            // for good; there is no retry.
            try { c = await _l!.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch { break; }
            // Each connection runs on its own task and is not awaited, so one slow client never
            // blocks accepting.
            _ = Task.Run(() => Handle(c));
        }
    }
    /// <summary>Drops every open connection so no tunnel outlives its task.</summary>
    public void CloseAll()
    { lock (_open) { foreach (var s in _open) { try { s.Dispose(); } catch { } } _open.Clear(); } }
    /// <summary>
    /// Exceptions from the log callback are swallowed so logging can never break a connection.
    /// </summary>
    private void Log(string host, int port, string? addr, string decision, long up = 0, long down = 0)
    { try { _log(new EgressLogEntry { Utc = DateTime.UtcNow, TaskId = TaskId, Host = host, Port = port,
        Address = addr, Decision = decision, BytesUp = up, BytesDown = down }); } catch { } }

    private async Task Handle(TcpClient client)
    {
        using (client)
        {
            var cs = client.GetStream();
            lock (_open) _open.Add(cs);
            string? host = null; int port = 0;
            try
            {
                // Request line: CONNECT host:port HTTP/1.x.
                string req;
                { using var ct = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                  // The linked token lets either the timeout or Dispose cancel the read; a
                  // cancelled read throws and lands in the ERROR branch below.
                  ct.CancelAfter(HeaderTimeout); req = (await ReadHead(cs, ct.Token).ConfigureAwait(false))!; }
                if (req == null) { Log("-", 0, null, "DENY BAD_REQUEST"); await Reply(cs, 400, "BAD_REQUEST"); return; }
                // Only the first line counts and other headers are ignored; 'CONNECT
                // example.com:443 HTTP/1.1' splits into exactly three parts.
                var first = req.Split("\r\n")[0].Split(' ');
                if (first.Length != 3 || first[0] != "CONNECT" || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
                { Log("-", 0, null, "DENY NOT_CONNECT"); await Reply(cs, 405, "ONLY_CONNECT"); return; }
                // The last colon splits host from port, so 'example.com:443' gives host
                // 'example.com' and port 443; a colon at index 0 or a non-numeric port is refused.
                var auth = first[1]; var colon = auth.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(auth[(colon + 1)..], out port))
                { Log(auth, 0, null, "DENY BAD_TARGET"); await Reply(cs, 400, "BAD_TARGET"); return; }
                // Lower-cased before the policy sees it and before the SNI comparison.
                host = auth[..colon].ToLowerInvariant();
                string? why = _p.DenyTarget(host, port);
                if (why != null) { Log(host, port, null, "DENY " + why); await Reply(cs, 403, why); return; }

                // The proxy resolves the name itself; only an address it resolved is dialled.
                IPAddress[] addrs;
                try { addrs = await _dns.ResolveAsync(host, _cts.Token).ConfigureAwait(false); }
                catch { addrs = Array.Empty<IPAddress>(); }
                why = _p.DenyAddresses(addrs);
                if (why != null) { Log(host, port, addrs.Length > 0 ? addrs[0].ToString() : null, "DENY " + why); await Reply(cs, 403, why); return; }
                // Only the first resolved address is ever dialled.
                var ip = addrs[0];

                // After this reply the client starts TLS; its first record must carry a matching SNI.
                await Reply(cs, 200, "Connection Established");
                // What ReadRecord stores here is later written upstream unchanged as the first
                // bytes of the tunnel.
                var buf = new byte[16384];
                int n;
                { using var ct = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                  ct.CancelAfter(HeaderTimeout); n = await ReadRecord(cs, buf, ct.Token).ConfigureAwait(false); }
                var sni = TlsSni.Parse(buf, n);
                // A trailing dot in the SNI is ignored and case does not matter; on a missing or
                // different name no reply is sent, and the connection just closes when Handle
                // returns.
                if (sni == null || !string.Equals(sni.TrimEnd('.'), host, StringComparison.OrdinalIgnoreCase))
                { Log(host, port, ip.ToString(), "DENY SNI_MISMATCH"); return; }

                Stream up;
                try { up = await _dial.ConnectAsync(ip, port, _cts.Token).ConfigureAwait(false); }
                catch { Log(host, port, ip.ToString(), "DENY UPSTREAM_UNREACHABLE"); return; }
                using (up)
                {
                    lock (_open) _open.Add(up);
                    await up.WriteAsync(buf, 0, n, _cts.Token).ConfigureAwait(false); // the ClientHello itself
                    // The forwarded record already counts toward the upload total.
                    long upB = n, downB = 0;
                    var a = Pump(cs, up, x => upB += x);
                    var b = Pump(up, cs, x => downB += x);
                    // The tunnel ends as soon as either direction stops; disposing both streams
                    // then makes the other pump's read fail and end.
                    await Task.WhenAny(a, b).ConfigureAwait(false);
                    try { up.Dispose(); } catch { }
                    try { cs.Dispose(); } catch { }
                    // ALLOW is logged only after the tunnel has closed, so it carries the final
                    // byte counts.
                    Log(host, port, ip.ToString(), "ALLOW", upB, downB);
                }
            }
            catch (Exception) { Log(host ?? "-", port, null, "ERROR"); return; }
            finally { lock (_open) _open.Remove(cs); }
        }
    }

    /// <summary>
    /// Copies until the source reports end of stream or a read or write fails; errors are
    /// swallowed, so completion means only that this direction stopped. The counter is bumped after
    /// each successful write.
    /// </summary>
    private static async Task Pump(Stream from, Stream to, Action<long> count)
    {
        var b = new byte[16384]; try { int n;
            while ((n = await from.ReadAsync(b, 0, b.Length).ConfigureAwait(false)) > 0)
            { await to.WriteAsync(b, 0, n).ConfigureAwait(false); count(n); }
        } catch { }
    }
    /// <summary>
    /// Reads one byte at a time so nothing past the blank line leaves the stream before ReadRecord;
    /// returns null on end of stream or after 8192 bytes without CRLFCRLF.
    /// </summary>
    private static async Task<string?> ReadHead(Stream s, CancellationToken ct)
    {
        var mem = new List<byte>(512); var one = new byte[1];
        while (mem.Count < 8192)
        { if (await s.ReadAsync(one, 0, 1, ct).ConfigureAwait(false) <= 0) return null;
          mem.Add(one[0]); int L = mem.Count;
          if (L >= 4 && mem[L - 4] == '\r' && mem[L - 3] == '\n' && mem[L - 2] == '\r' && mem[L - 1] == '\n')
              return Encoding.ASCII.GetString(mem.ToArray()); }
        return null;
    }
    /// <summary>Reads a whole TLS record (the ClientHello) or up to <c>buf.Length</c>; returns count.</summary>
    private static async Task<int> ReadRecord(Stream s, byte[] buf, CancellationToken ct)
    {
        int got = 0;
        while (got < 5) { int n = await s.ReadAsync(buf, got, 5 - got, ct).ConfigureAwait(false); if (n <= 0) return got; got += n; }
        // The record header is five bytes with the body length big-endian in bytes 3 and 4: 0x01
        // 0x00 gives 256, so reading goes on to 261 bytes. A length above 16379 is cut to fit the
        // buffer, and a stream that ends early returns what arrived.
        int len = Math.Min(buf.Length - 5, (buf[3] << 8) | buf[4]);
        while (got < 5 + len) { int n = await s.ReadAsync(buf, got, 5 + len - got, ct).ConfigureAwait(false); if (n <= 0) break; got += n; }
        return got;
    }
    private static async Task Reply(Stream s, int code, string text)
    {
        // Refusals add Content-Length: 0 and Connection: close; the 200 line has no extra headers.
        // Write failures are ignored.
        var b = Encoding.ASCII.GetBytes($"HTTP/1.1 {code} {text}\r\n" +
            (code == 200 ? "" : "Content-Length: 0\r\nConnection: close\r\n") + "\r\n");
        try { await s.WriteAsync(b, 0, b.Length).ConfigureAwait(false); await s.FlushAsync().ConfigureAwait(false); } catch { }
    }
    /// <summary>
    /// Cancelling first stops the accept loop and pending waits; then the listener stops and every
    /// tracked stream is dropped.
    /// </summary>
    public void Dispose() { _cts.Cancel(); try { _l?.Stop(); } catch { } CloseAll(); }
}
