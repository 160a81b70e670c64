/*
 * Hosts the broker on a Windows named pipe with an access list, accepting connections in a
 * background loop and serving each one on its own thread-pool task. Start creates the first
 * instance synchronously, so a name that is already taken fails there rather than in the loop.
 * Loop waits for a client, creates the next instance, hands the connected one to Serve and
 * repeats. Serve reads newline-framed requests with ReadLine, answers each through
 * BrokerPipeProtocol.Handle and writes one response line back. One CancellationTokenSource ends
 * both the accept loop and the per-connection loops once Dispose cancels it.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.AgentHost.Broker;

/// <summary>
/// The broker's named pipe. Network clients are denied outright, the owner
/// SID may read and write, and the current principal has full control.
/// Each connection is served on its own, one request line at a time, through
/// <see cref="BrokerPipeProtocol"/> against the broker core.
/// </summary>
public sealed class BrokerPipeServer : IDisposable
{
    private readonly BrokerCore _core;
    private readonly string _name;
    private readonly SecurityIdentifier _owner;

    private Task? _loop;
    private readonly CancellationTokenSource _cts = new();

    public BrokerPipeServer(BrokerCore core, string pipeName, SecurityIdentifier ownerSid)
    {
        _core = core ?? throw new ArgumentNullException(nameof(core));
        // A null name falls back to the production pipe name; core and owner are required.
        _name = pipeName ?? BrokerPipeProtocol.DefaultPipeName;
        _owner = ownerSid ?? throw new ArgumentNullException(nameof(ownerSid));
    }

    /// <summary>The pipe's DACL: network logons denied; the owner SID read/write;
    /// the current principal full control.</summary>
    public PipeSecurity Security()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var ps = new PipeSecurity();
        // Remote clients are always the wrong client for this pipe — denied outright.
        ps.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
            PipeAccessRights.FullControl, AccessControlType.Deny));
        // The owner may read and write.
        ps.AddAccessRule(new PipeAccessRule(_owner,
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // The current principal gets full control.
        using (var cur = System.Security.Principal.WindowsIdentity.GetCurrent())
            ps.AddAccessRule(new PipeAccessRule(cur.User!,
                PipeAccessRights.FullControl, AccessControlType.Allow));
        return ps;
    }

    private NamedPipeServerStream NewInstance(bool first)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // Message mode would break the framing (the JSON object can arrive in
        // several messages); byte mode + line framing keeps it simple.
        var opts = PipeOptions.Asynchronous;
        // FirstPipeInstance: if something else already owns the name, we refuse
        // rather than attach to it.
        if (first) opts |= PipeOptions.FirstPipeInstance;
        // At most four instances of this name may exist at once, and each instance gets the access
        // list built by Security.
        return NamedPipeServerStreamAcl.Create(
            _name,
            PipeDirection.InOut,
            4,
            PipeTransmissionMode.Byte,
            options: opts,
            inBufferSize: 0, outBufferSize: 0,
            pipeSecurity: Security());
    }

    public void Start()
    {
        var first = NewInstance(first: true);
        _loop = Task.Run(() => Loop(first));
    }

    private async Task Loop(NamedPipeServerStream next)
    {
        while (!_cts.IsCancellationRequested)
        {
            var server = next;
            // Cancellation from Dispose, or any other failure while waiting, disposes the
            // unconnected instance and ends the loop.
            try { await server.WaitForConnectionAsync(_cts.Token).ConfigureAwait(false); }
            catch { server.Dispose(); return; }

            // Serve this one, stand up the next instance — concurrent clients
            // are the normal case.
            try { next = NewInstance(first: false); }
            catch { next = null!; }

            // Serve runs unawaited, so a slow client never blocks accepting the next one; Serve
            // owns the stream and disposes it.
            var serving = Task.Run(() => Serve(server));
            // When the next instance could not be created, the loop waits for the current
            // connection to end, which frees its instance, and tries once more before stopping.
            if (next == null)
            {
                await Task.WhenAny(serving, Task.Delay(Timeout.Infinite, _cts.Token)).ConfigureAwait(false);
                if (_cts.IsCancellationRequested) return;
                try { next = NewInstance(first: false); }
                catch { return; }
            }
        }
    }

    private void Serve(NamedPipeServerStream server)
    {
        using (server)
        {
            try
            {
                // No byte-order mark is written, so the first bytes on the wire are the JSON
                // itself; leaveOpen leaves disposal of the stream to the using block.
                var reader = new StreamReader(server, new UTF8Encoding(false), false, 4096, leaveOpen: true);
                var writer = new StreamWriter(server, new UTF8Encoding(false), 4096, leaveOpen: true)
                { AutoFlush = true, NewLine = "\n" };

                while (server.IsConnected && !_cts.IsCancellationRequested)
                {
                    var line = ReadLine(reader);
                    // ReadLine also returns null for an over-long line, which likewise ends the
                    // connection without sending a response.
                    if (line == null) break;                  // peer closed
                    var resp = BrokerPipeProtocol.Handle(_core, line);
                    writer.WriteLine(resp.ToJsonString());
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Reads one character at a time up to a newline, which is dropped from the result; a carriage
    /// return is kept. Null means either end of stream with nothing read, or a line longer than
    /// MaxLine: with MaxLine at 1,048,576 the check fires on the 1,048,577th character. Text left
    /// at end of stream without a newline is returned as a final line.
    /// </summary>
    internal static string? ReadLine(TextReader rd)
    {
        var sb = new StringBuilder();
        int ch;
        while ((ch = rd.Read()) >= 0)
        {
            if (ch == '\n') return sb.ToString();
            sb.Append((char)ch);
            if (sb.Length > BrokerPipeProtocol.MaxLine) return null; // refuse rather than buffer unbounded
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits at most two seconds for the accept loop; connections already being served check
        // the token only between requests.
        try { _loop?.Wait(2000); } catch { }
    }
}
