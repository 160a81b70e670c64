/*
 * Client side of the broker protocol, plus an IWslCommandRunner built on it. PipeBrokerClient.Ask
 * opens a fresh pipe connection per request, writes one JSON line and reads one line back, folding
 * every failure into null. Info, OpenTask, CloseTask and RunWsl build the request objects and turn
 * a null or non-ok answer into null, false or exit code -1. BrokerWslRunner wraps one client,
 * caches its Info answer and forwards Run calls through RunWsl, mapping the result onto WslResult.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using GalsaTra.App.Services.AgentHost.Isolation;

namespace GalsaTra.App.Services.AgentHost.Broker;

/// <summary>
/// The agent-side pipe round-trip. One connection per request: the protocol
/// is request/response and a per-request connect keeps reconnection trivial
/// (a broker restart must not require a client restart).
/// </summary>
public sealed class PipeBrokerClient
{
    private readonly string _name;
    private readonly TimeSpan _connect;

    public PipeBrokerClient(string? pipeName = null, TimeSpan? connectTimeout = null)
    {
        _name = pipeName ?? BrokerPipeProtocol.DefaultPipeName;
        _connect = connectTimeout ?? TimeSpan.FromSeconds(2);
    }

    /// <summary>One round trip. Null = unavailable (no broker / refused /
    /// timed out) — indistinguishable from "absent" by design.</summary>
    public JsonObject? Ask(JsonObject req, TimeSpan? wait = null)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", _name, PipeDirection.InOut, PipeOptions.None);
            // The connect timeout is separate from the response wait; an absent broker, or a pipe
            // that refuses this user, fails here, within two seconds by default.
            pipe.Connect((int)_connect.TotalMilliseconds);

            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
            { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine(req.ToJsonString());

            var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            // The read runs on its own task so that a wait limit can be applied; when the limit
            // passes, Ask returns null.
            var read = Task.Run(() => BrokerPipeServer.ReadLine(reader));
            if (!read.Wait(wait ?? TimeSpan.FromSeconds(30))) return null;
            var line = read.Result;
            // An empty stream, or a reply that is not a JSON object, also yields null; malformed
            // JSON throws and is caught below.
            return line == null ? null : JsonNode.Parse(line) as JsonObject;
        }
        catch (Exception) { return null; }
    }

    public BrokerInfo? Info()
    {
        var r = Ask(new JsonObject { ["op"] = "info" });
        // Only an answer with ok true counts; an unreachable broker and a refused request both
        // yield null.
        if (r == null || r["ok"]?.GetValue<bool>() != true) return null;
        // IsAdmin is true only when the broker sent a boolean true; any other value reads as
        // false.
        return new BrokerInfo
        {
            Kid = BrokerPipeProtocol.S(r, "kid"),
            PublicKeyPem = BrokerPipeProtocol.S(r, "public_key_pem"),
            IdentitySid = BrokerPipeProtocol.S(r, "identity_sid"),
            IsAdmin = r["is_admin"] is JsonValue v && v.TryGetValue<bool>(out var a) && a,
        };
    }

    public string? OpenTask(string tktId, string sealedText)
    {
        var r = Ask(new JsonObject { ["op"] = "task_open", ["tkt_id"] = tktId, ["sealed"] = sealedText });
        // A SEAL_INVALID answer and an unreachable broker both return null here.
        return r != null && (r["ok"]?.GetValue<bool>() ?? false)
            ? BrokerPipeProtocol.S(r, "channel_secret") : null;
    }

    public bool CloseTask(string tktId)
    {
        var r = Ask(new JsonObject { ["op"] = "task_close", ["tkt_id"] = tktId });
        return r != null && (r["ok"]?.GetValue<bool>() ?? false);
    }

    /// <summary>
    /// The requested timeout goes to the broker, capped at int.MaxValue milliseconds, and the
    /// client waits ten seconds longer than that, so the broker's own timed_out answer normally
    /// arrives first: a 30-second timeout sends timeout_ms 30000 and waits up to 40 seconds. A null
    /// args list sends an empty array.
    /// </summary>
    public BrokerRunResult RunWsl(IList<string> args, string? stdin, TimeSpan timeout)
    {
        var arr = new JsonArray();
        foreach (var a in args ?? new List<string>()) arr.Add(a);
        var r = Ask(new JsonObject
        {
            ["op"] = "wsl_run",
            ["args"] = arr,
            ["stdin"] = stdin,
            ["timeout_ms"] = (int)Math.Min(int.MaxValue, timeout.TotalMilliseconds),
        }, timeout + TimeSpan.FromSeconds(10));
        // Any transport or broker failure is reported as exit code -1 with TimedOut false.
        if (r == null || r["ok"]?.GetValue<bool>() != true)
            return new BrokerRunResult { ExitCode = -1 };
        return new BrokerRunResult
        {
            ExitCode = r["exit"]?.GetValue<int>() ?? -1,
            Stdout = BrokerPipeProtocol.S(r, "stdout") ?? "",
            TimedOut = r["timed_out"]?.GetValue<bool>() ?? false,
        };
    }
}

/// <summary>
/// An <see cref="IWslCommandRunner"/> that relays WSL commands to the broker
/// over the pipe. The broker's identity answer is cached for 30 seconds;
/// while the broker is unreachable it is asked again on every read.
/// </summary>
public sealed class BrokerWslRunner : IWslCommandRunner
{
    private readonly PipeBrokerClient _client;
    private readonly string _wslExe;
    private BrokerInfo? _info;
    /// <summary>
    /// Records when _info was last fetched, whether or not the fetch succeeded.
    /// </summary>
    private DateTime _at = DateTime.MinValue;

    /// <param name="wslExeAsSeenByTheBroker">
    /// wsl.exe as seen by the broker; defaults to <c>System32\wsl.exe</c>
    /// under the system root.
    /// </param>
    public BrokerWslRunner(PipeBrokerClient client, string? wslExeAsSeenByTheBroker = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // Without an explicit path, the SystemRoot environment variable, or C:\Windows when it is
        // unset, is joined with System32\wsl.exe.
        _wslExe = wslExeAsSeenByTheBroker ??
            System.IO.Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ??
                @"C:\Windows", "System32", "wsl.exe");
    }

    private BrokerInfo? Info()
    {
        // A cached answer is reused for 30 seconds, but a null answer is never reused, so while
        // the broker is down every read asks again and can spend up to the connect timeout doing
        // so. Example: fetched at t=0, a read at t=20 s is served from the cache, and one at t=31
        // s asks again.
        if (_info == null || DateTime.UtcNow - _at > TimeSpan.FromSeconds(30))
        {
            _info = _client.Info();
            _at = DateTime.UtcNow;
        }
        return _info;
    }

    public string? IdentitySid => Info()?.IdentitySid;
    /// <summary>
    /// With no broker answer, the identity is reported as admin.
    /// </summary>
    public bool IdentityIsAdmin => Info()?.IsAdmin ?? true;
    public string WslExe => _wslExe;

    /// <summary>Reachability of the broker.</summary>
    public bool Available => Info() != null;

    public WslResult Run(IList<string> args, string? stdin, TimeSpan timeout)
    {
        // Failures from the client arrive as exit code -1 and pass through unchanged; a null
        // Stdout becomes an empty string.
        var r = _client.RunWsl(args, stdin, timeout);
        return new WslResult
        {
            ExitCode = r.ExitCode,
            Stdout = r.Stdout ?? "",
            TimedOut = r.TimedOut,
        };
    }
}
