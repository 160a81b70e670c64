/*
 * Turns one JSON request line into one JSON response object against a BrokerCore, so the pipe
 * server only has to frame lines. Handle parses the line and dispatches on the string field op to
 * the core's Info, Open, Close or RunWsl. Each result is shaped into an object whose ok flag
 * signals success, and failures carry an error code built by Err. S is the shared lenient field
 * reader, which the client also uses to read responses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaTra.App.Services.AgentHost.Broker;

/// <summary>
/// The wire shape of the named-pipe protocol — pure functions, no Windows
/// types, so the same code runs behind the pipe server and in tests.
/// One JSON object per line; one request, one response; the connection stays
/// open. (Deliberately not JSON-RPC: a 4-operation private protocol does not
/// need framework overhead.)
/// </summary>
public static class BrokerPipeProtocol
{
    /// <summary>The named pipe the broker listens on. Overridable so tests use
    /// a private name instead of colliding with a production broker.</summary>
    public const string DefaultPipeName = "GalsaTra-Coworking-Broker";

    /// <summary>Largest accepted request/response line. A request past this is
    /// refused before it is fully buffered.</summary>
    public const int MaxLine = 1 << 20;

    /// <summary>
    /// The four op values that Handle's switch answers; any other value, or a missing op, gets
    /// UNKNOWN_OP.
    /// </summary>
    public static readonly string[] Ops =
        { "info", "task_open", "task_close", "wsl_run" };

    /// <summary>Answer one request line against a broker core.</summary>
    public static JsonObject Handle(BrokerCore core, string line)
    {
        JsonObject? req;
        // Input that is not JSON, and JSON whose root is not an object (an array, a number, null),
        // both end as BAD_REQUEST.
        try { req = JsonNode.Parse(line) as JsonObject; }
        catch (Exception) { return Err("BAD_REQUEST"); }
        if (req == null) return Err("BAD_REQUEST");

        var op = S(req, "op");
        switch (op)
        {
            case "info":
            {
                var info = core.Info();
                return new JsonObject
                {
                    ["ok"] = true,
                    ["kid"] = info.Kid,
                    ["public_key_pem"] = info.PublicKeyPem,
                    ["identity_sid"] = info.IdentitySid,
                    ["is_admin"] = info.IsAdmin,
                };
            }

            case "task_open":
            {
                // A missing or non-string tkt_id or sealed reaches the core as null; a null secret
                // back from the core is the only failure signal and maps to SEAL_INVALID.
                var secret = core.Open(S(req, "tkt_id"), S(req, "sealed"));
                return secret == null
                    ? Err("SEAL_INVALID")
                    : new JsonObject { ["ok"] = true, ["channel_secret"] = secret };
            }

            case "task_close":
                // ok here is the core's own answer, so a close the core rejects comes back as ok
                // false with no error code.
                return new JsonObject
                {
                    ["ok"] = core.Close(S(req, "tkt_id")),
                };

            case "wsl_run":
            {
                var args = new List<string>();
                // A missing or non-array args field runs with an empty argument list, but a single
                // non-string element, e.g. ["ls", 3], rejects the whole request.
                if (req["args"] is JsonArray arr)
                    foreach (var n in arr)
                        if (n is JsonValue v && v.TryGetValue<string>(out var s))
                            args.Add(s);
                        else return Err("BAD_REQUEST");
                // timeout_ms falls back to 60 seconds when it is absent or not an int.
                var timeoutMs = req["timeout_ms"] is JsonValue tv &&
                                tv.TryGetValue<int>(out var t) ? t : 60_000;
                var r = core.RunWsl(args, S(req, "stdin"), TimeSpan.FromMilliseconds(timeoutMs));
                return new JsonObject
                {
                    ["ok"] = true,
                    ["exit"] = r.ExitCode,
                    ["stdout"] = r.Stdout ?? "",
                    ["timed_out"] = r.TimedOut,
                };
            }

            default:
                return Err("UNKNOWN_OP");
        }
    }

    private static JsonObject Err(string code) => new() { ["ok"] = false, ["error"] = code };

    /// <summary>
    /// Returns null for a missing key, a JSON null or a value of another type, e.g. {"tkt_id": 5}
    /// reads as null, so callers never see a type error.
    /// </summary>
    internal static string? S(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
