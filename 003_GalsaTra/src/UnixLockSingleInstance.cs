/*
 * Keeps one primary copy per lock directory and name. The primary holds the lock file open with no
 * sharing until Dispose, then binds a Unix domain socket and accepts connections on a background
 * thread. Each connection gets its own thread, which reads one newline-terminated UTF-8 line
 * within a deadline and a byte cap and passes it to the callback under a lock, so deliveries never
 * overlap. A later copy whose TryAcquire reports HeldByOther calls SignalPrimary to connect, write
 * its line and half-close. The primary calls TryAcquire and then StartListening; Dispose sets the
 * shared stopping flag first so that the accept, read and delivery paths all stand down before the
 * lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GalsaTra;

public sealed class UnixLockSingleInstance : ISingleInstance
{
    public const string DefaultName = "instance";
    public const int MaxMessageBytes = 4096;
    /// <summary>
    /// A socket path whose UTF-8 length exceeds this is replaced in the constructor by a hashed
    /// name in the temp directory.
    /// </summary>
    private const int MaxSocketPathBytes = 103;
    /// <summary>
    /// How long Dispose waits for the accept thread before it leaves the listener open instead of
    /// closing it.
    /// </summary>
    internal const int AcceptJoinMs = 1000;
    private readonly string _lockPath;
    private readonly string _sockPath;
    private FileStream? _lockStream;
    private SingleInstanceFailure _failure;
    private string? _failureDetail;
    private Socket? _listener;
    private Thread? _acceptThread;
    private CancellationTokenSource? _acceptCts;
    /// <summary>
    /// Set first by Dispose and read without a lock by the accept and read threads; it is checked
    /// again under _conns and _deliverLock so that no late connection or message slips through.
    /// </summary>
    private volatile bool _stopping;
    private bool _primary;
    /// <summary>
    /// Open connection sockets, guarded by locking the set itself; read threads remove their own,
    /// and Dispose shuts down whatever remains.
    /// </summary>
    private readonly HashSet<Socket> _conns = new();

    /// <summary>
    /// When set, CloseListener calls this instead of Socket.Close on the listener; any exception it
    /// throws is swallowed.
    /// </summary>
    internal Action<Socket>? CloseListenerHook;

    internal Thread? ListenerThread { get; private set; }

    /// <summary>
    /// Total time allowed for one incoming message; zero or negative falls back to 10000 in
    /// ReadOne, which reads the value once per connection.
    /// </summary>
    public int MessageDeadlineMs { get; set; } = 10000;

    public UnixLockSingleInstance(string dir, string name)
    {
        // An empty directory is rejected as well, while an empty name falls back to DefaultName.
        if (string.IsNullOrEmpty(dir)) throw new ArgumentNullException(nameof(dir));
        if (string.IsNullOrEmpty(name)) name = DefaultName;
        _lockPath = Path.Combine(dir, name + ".lock");
        var sock = Path.Combine(dir, name + ".sock");
        // Example: a long directory gives a long ".sock" path, which is hashed with SHA-256; the
        // first 16 hex characters, lowercased, give "galsatra-<16 hex>.sock" in the temp
        // directory. The same input path always maps to the same name, so the primary and later
        // copies agree on it.
        if (Encoding.UTF8.GetByteCount(sock) > MaxSocketPathBytes)
        {
            string digest;
            using (var sha = SHA256.Create())
                digest = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(sock)))[..16].ToLowerInvariant();
            sock = Path.Combine(Path.GetTempPath(), "galsatra-" + digest + ".sock");
        }
        _sockPath = sock;
    }

    public string LockPath => _lockPath;
    public string SocketPath => _sockPath;
    public string Mechanism => "fileshare-none:" + _lockPath + " + unix-socket:" + _sockPath;
    public bool IsPrimary => _primary;
    public SingleInstanceFailure Failure => _failure;
    public string? FailureDetail => _failureDetail;

    public bool TryAcquire()
    {
        // Repeat calls on the primary return at once without reopening the held stream.
        if (_primary) return true;
        _failure = SingleInstanceFailure.None;
        _failureDetail = null;
        try
        {
            // With file locking disabled, the FileShare.None open below would not exclude another
            // process, so this is reported as an error rather than as success.
            if (!OperatingSystem.IsWindows() && FileLockingDisabled())
                return Fail(SingleInstanceFailure.Error,
                    "file locking disabled (System.IO.DisableFileLocking / DOTNET_SYSTEM_IO_DISABLEFILELOCKING)");
            // Creates the directory and its parents, so a first run in a fresh location still
            // succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_lockPath))!);
            var opts = new FileStreamOptions
            {
                Mode = FileMode.OpenOrCreate,
                Access = FileAccess.ReadWrite,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows())
                opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            // The open stream is the lock itself and stays held until Dispose. A second open with
            // FileShare.None fails with an IOException, which IsLockHeld classifies.
            _lockStream = new FileStream(_lockPath, opts);
            _primary = true;
            return true;
        }
        catch (IOException ex) when (IsLockHeld(ex))
        {
            return Fail(SingleInstanceFailure.HeldByOther, null);
        }
        catch (Exception ex)
        {
            // Any other failure, such as a permission or path problem, counts as Error, with the
            // exception type and message as detail.
            return Fail(SingleInstanceFailure.Error, ex.GetType().Name + ": " + ex.Message);
        }
    }

    private bool Fail(SingleInstanceFailure f, string? detail)
    {
        _primary = false;
        _failure = f;
        _failureDetail = detail;
        // Only Error is logged; HeldByOther is the normal outcome of a second launch.
        if (f == SingleInstanceFailure.Error)
            PlatformLog.Write("single-instance", "lock not acquired (error, not another instance): " + _lockPath + " :: " + detail);
        return false;
    }

    /// <summary>
    /// Separates a lock held by another process from other IO failures by the exception's exact
    /// type and the platform error code in HResult. Subclasses such as FileNotFoundException never
    /// count as a held lock.
    /// </summary>
    internal static bool IsLockHeld(IOException ex)
    {
        // On Windows only the low 16 bits of the HResult carry the error code.
        if (ex.GetType() != typeof(IOException)) return false;
        int hResult = ex.HResult;
        if (OperatingSystem.IsWindows())
        {
            int code = hResult & 0xFFFF;
            return code == 32 || code == 33; // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION
        }
        if (OperatingSystem.IsMacOS())
            return hResult == 35; // EAGAIN/EWOULDBLOCK is 35 on Darwin (11 is Linux's)
        // Every system other than Windows and macOS is checked against the Linux value.
        return hResult == 11; // EAGAIN/EWOULDBLOCK
    }

    private static bool FileLockingDisabled()
    {
        // Either the runtime switch or the environment variable ("1", or "true" in any letter
        // case) is enough.
        if (AppContext.TryGetSwitch("System.IO.DisableFileLocking", out var on) && on) return true;
        var env = Environment.GetEnvironmentVariable("DOTNET_SYSTEM_IO_DISABLEFILELOCKING");
        return env == "1" || string.Equals(env, "true", StringComparison.OrdinalIgnoreCase);
    }

    public bool StartListening(Action<string> onMessage)
    {
        // Returns false with no side effects if this copy is not primary, has no callback, or is
        // already listening, so there is at most one listener.
        if (!_primary || onMessage is null || _listener is not null) return false;
        try
        {
            // A socket file still present at the path would make Bind fail; deletion errors are
            // ignored, and Bind then reports the actual problem.
            try { if (File.Exists(_sockPath)) File.Delete(_sockPath); } catch { /* bind below decides */ }
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(_sockPath));
            if (!OperatingSystem.IsWindows())
                try { File.SetUnixFileMode(_sockPath, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
            socket.Listen(8);
            _listener = socket;
            // The thread captures this token, and Dispose cancels it through _acceptCts to end a
            // pending accept.
            var cts = new CancellationTokenSource();
            _acceptCts = cts;
            _acceptThread = new Thread(() => AcceptLoop(socket, onMessage, cts.Token))
            {
                IsBackground = true,
                Name = "GalsaTra.SingleInstance",
            };
            ListenerThread = _acceptThread;
            _acceptThread.Start();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts with AcceptAsync(cancellationToken) so that Dispose can stop the
    /// wait by cancelling the token.
    /// </summary>
    private void AcceptLoop(Socket listener, Action<string> onMessage, CancellationToken ct)
    {
        while (!_stopping)
        {
            Socket client;
            try
            {
                // Blocks this dedicated thread until a client connects or the token is cancelled.
                client = listener.AcceptAsync(ct).AsTask().GetAwaiter().GetResult();
            }
            catch
            {
                // Cancelled by Dispose: OperationCanceledException / ObjectDisposedException.
                if (_stopping || ct.IsCancellationRequested) break;
                // Other accept errors are retried after a 50 ms pause rather than ending the loop.
                Thread.Sleep(50);
                continue;
            }
            // Dispose shuts down _conns under this same lock, so each client is either closed here
            // or seen by Dispose, never missed by both.
            lock (_conns)
            {
                // A connection accepted after the stop is closed instead of tracked.
                if (_stopping)
                {
                    try { client.Dispose(); } catch { }
                    break;
                }
                _conns.Add(client);
            }
            try
            {
                // One thread per connection, so a slow sender cannot hold up the accept loop.
                var conn = new Thread(() => ReadOne(client, onMessage))
                {
                    IsBackground = true,
                    Name = "GalsaTra.SingleInstance.Conn",
                };
                conn.Start();
            }
            catch
            {
                // If the thread cannot start, no reader will ever close the socket, so it is
                // untracked and closed here.
                lock (_conns) _conns.Remove(client);
                try { client.Dispose(); } catch { }
            }
        }
    }

    private void CloseListener(Socket s)
    {
        // The hook is read once into a local, so a concurrent change cannot swap it between the
        // check and the call.
        var hook = CloseListenerHook;
        try
        {
            if (hook is not null) hook(s);
            else s.Close();
        }
        catch
        {
            // ObjectDisposedException is benign; shutdown stays bounded.
        }
    }

    // Reads until '\n', a peer close (a message without its newline is still
    // delivered once the peer has closed), the deadline, or the cap. The
    // remaining budget is set as the receive timeout before each read, so the
    // whole read stays bounded by the deadline.
    private void ReadOne(Socket c, Action<string> onMessage)
    {
        int deadlineMs = MessageDeadlineMs > 0 ? MessageDeadlineMs : 10000;
        var clock = Stopwatch.StartNew();
        var buf = new byte[MaxMessageBytes];
        int n = 0;
        bool complete = false;
        string? drop = null;
        try
        {
            while (n < buf.Length)
            {
                // Example: with a 10000 ms deadline and 9200 ms elapsed, this Receive gets an 800
                // ms timeout.
                int remainingMs = deadlineMs - (int)clock.ElapsedMilliseconds;
                if (remainingMs <= 0) { drop = "no complete line within " + deadlineMs + " ms"; break; }
                c.ReceiveTimeout = remainingMs;
                int r;
                try
                {
                    r = c.Receive(buf, n, buf.Length - n, SocketFlags.None);
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    drop = "no complete line within " + deadlineMs + " ms";
                    break;
                }
                // Zero bytes means the peer closed; any data already read counts as a complete
                // message.
                if (r <= 0) { complete = n > 0; if (!complete) drop = "closed without a message"; break; }
                // Only the newly received bytes are searched. n is then set to the newline's
                // offset, so the newline and anything after it are discarded. Example: one receive
                // of "open a\nxyz" at n=0 gives nl=6, n=6, message "open a".
                int nl = Array.IndexOf(buf, (byte)'\n', n, r);
                n += r;
                if (nl >= 0) { n = nl; complete = true; break; }
            }
            // 4096 bytes without a newline are dropped, so the longest accepted line is 4095 bytes
            // plus its newline.
            if (!complete && n == buf.Length)
                drop = $"line longer than {MaxMessageBytes} bytes";
        }
        catch (Exception ex)
        {
            // ??= keeps a more specific reason that was already set.
            drop ??= ex.GetType().Name + ": " + ex.Message;
            complete = false;
        }
        finally
        {
            // The socket is always untracked and disposed here, whether or not the read succeeded.
            lock (_conns) _conns.Remove(c);
            try { c.Dispose(); } catch { }
        }
        // During shutdown nothing is logged or delivered.
        if (_stopping) return;
        if (!complete)
        {
            PlatformLog.Write("single-instance", "message dropped (" + drop + ", " + n + " bytes after " +
                clock.ElapsedMilliseconds + " ms): " + _sockPath);
            return;
        }
        // Also strips a trailing '\r' from CRLF senders and any stray newline from a message ended
        // by peer close.
        var message = Encoding.UTF8.GetString(buf, 0, n).TrimEnd('\n', '\r');
        // Serialized, and re-checked under the guard so that no message is
        // delivered once the stop has been requested.
        lock (_deliverLock)
        {
            if (_stopping) return;
            // Exceptions from the callback are swallowed; the connection is already closed at this
            // point.
            try { onMessage(message); } catch { }
        }
    }

    /// <summary>
    /// Serializes callback calls across connection threads and orders them against the stopping
    /// flag.
    /// </summary>
    private readonly object _deliverLock = new();

    public bool SignalPrimary(string message, int timeoutMs)
    {
        // A primary never signals itself.
        if (_primary) return false;
        try
        {
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            // A non-positive timeout falls back to 2000 ms for both connect and send.
            client.SendTimeout = timeoutMs > 0 ? timeoutMs : 2000;
            var ar = client.BeginConnect(new UnixDomainSocketEndPoint(_sockPath), null, null);
            // If no primary accepts the connection in time, this returns false instead of
            // blocking.
            if (!ar.AsyncWaitHandle.WaitOne(timeoutMs > 0 ? timeoutMs : 2000))
                return false;
            client.EndConnect(ar);
            var data = Encoding.UTF8.GetBytes(message + "\n");
            // The size is checked after the newline is added: a 4095-byte message becomes 4096
            // bytes and fits, while 4096 bytes would become 4097 and is refused, which matches the
            // reader's cap.
            if (data.Length > MaxMessageBytes) return false;
            client.Send(data);
            // Half-closing the send side signals end of data, so the reader also finishes on peer
            // close.
            client.Shutdown(SocketShutdown.Send);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Set before any socket is touched, so the accept, read and delivery paths see the stop
        // first.
        _stopping = true;
        // Fields are moved into locals and cleared, so a second Dispose finds nothing left to
        // stop.
        var listener = _listener;
        _listener = null;
        var accept = _acceptThread;
        _acceptThread = null;
        var cts = _acceptCts;
        _acceptCts = null;
        if (listener is not null)
        {
            // Cancel the pending accept first and wait a bounded time for the
            // accept thread; the listener is closed only once that thread has
            // ended, otherwise it is left for the exiting process.
            try { if (cts is not null) cts.Cancel(); } catch { }
            bool joined = true;
            if (accept is not null)
            {
                try { joined = accept.Join(AcceptJoinMs); }
                catch { joined = false; }
            }
            if (joined)
            {
                CloseListener(listener);
            }
            else
            {
                PlatformLog.Write("single-instance",
                    "listener thread still running " + AcceptJoinMs +
                    " ms after the stop: socket left open until the process exits " +
                    "(closing it under a pending accept spins on macOS): " + _sockPath);
            }
            // The socket file is removed whether or not the listener was closed, so a later
            // primary can bind.
            try { if (File.Exists(_sockPath)) File.Delete(_sockPath); } catch { }
        }
        lock (_conns)
        {
            foreach (var c in _conns)
                try { c.Shutdown(SocketShutdown.Both); } catch { }
            _conns.Clear();
        }
        // Connection sockets are only shut down here; each read thread disposes
        // its own socket.
        if (cts is not null)
        {
            // The token source is disposed only when the accept thread is no
            // longer running.
            if (accept is null || !accept.IsAlive) { try { cts.Dispose(); } catch { } }
        }
        // The lock is released last, after the socket path has been freed, so the next primary can
        // bind it.
        if (_lockStream is { } fs)
        {
            fs.Dispose();
            _lockStream = null;
        }
        // Resets the flag, so a later TryAcquire tries the lock again instead of returning early.
        _primary = false;
    }
}
