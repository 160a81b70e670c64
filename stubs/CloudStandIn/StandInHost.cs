/*
 * STAND-IN, not the real service. Hosts the local replacement of the GalsaTra cloud API on
 * 127.0.0.1: one catch-all route hands every request to the endpoint table, which answers in the
 * envelope RemoteApi reads ({"ok":..,"code":..,"message":..,"data":{..}}, compact, first key
 * "ok"). Every endpoint except the sign-in ones needs "Authorization: Bearer <token>" with a token
 * this stand-in issued at login-otp (401 ERR_UNAUTHORIZED otherwise). One lock serialises all
 * handlers; the store is saved after every non-GET request when a data file was given.
 *
 * Start:  dotnet run --project stubs/CloudStandIn -- --port 8787 [--data FILE] [--verbose]
 * Then:   GALSATRA_API_BASE=http://127.0.0.1:8787
 */
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Logging;

namespace GalsaTra.Stubs.CloudStandIn
{
    /// <summary>One request as the handlers see it.</summary>
    public sealed class Req
    {
        public string Method = "GET", Path = "/", RawBody = "";
        public JsonObject Body = new JsonObject();
        public IQueryCollection Query;
        public IHeaderDictionary Headers;
        public IFormCollection Form;
        public string Token = "";
        public JsonObject User;   // the signed-in user's row, null on open endpoints
        public JsonObject Capability;   // the capability record when the bearer is a capability token
        public string UserId => User == null ? "" : (string)User["user_id"];

        /// <summary>True for a user session, or for a capability token that carries this cap.</summary>
        public bool Can(string cap) => Capability == null || (Capability["caps"] is JsonArray a && a.Any(n => n?.GetValue<string>() == cap));

        public string Q(string key) { var v = Query?[key].ToString(); return v ?? ""; }
        public string S(string key) { return StandInStore.Str(Body, key); }
        public string Arg(string key) { string v = S(key); return v.Length > 0 ? v : Q(key); }
    }

    /// <summary>Status plus the JSON answer.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public JsonNode Json;
        public byte[] Bytes;           // raw file answers (chat downloads)
        public string ContentType = "application/json";
    }

    public sealed class StandInHost : IAsyncDisposable
    {
        internal static readonly JsonSerializerOptions JsonOut = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = false,
        };

        public StandInStore Store { get; }
        public string BaseUrl { get; private set; } = "";
        /// <summary>Raised with (email, code) whenever a sign-in code is made; the console prints it too.</summary>
        public event Action<string, string> CodeIssued;
        readonly Dictionary<string, Func<Req, Reply>> _routes = new(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
        readonly object _lk = new object();
        WebApplication _app;
        readonly TextWriter _console;
        /// <summary>When true, every request is printed with its answer's status and code.</summary>
        public bool Verbose { get; set; }

        public StandInHost(string dataFile = null, TextWriter console = null)
        {
            Store = new StandInStore(dataFile);
            _console = console ?? Console.Out;
            AuthEndpoints.Map(this);
            ProjectEndpoints.Map(this);
            ChatEndpoints.Map(this);
            PlanEndpoints.Map(this);
            MiscEndpoints.Map(this);
            AgentEndpoints.Map(this);
            ConnectionsEndpoints.Map(this);
            HarvestEndpoints.Map(this);
            SessionEndpoints.Map(this);
            RevealEndpoints.Map(this);
            WorkUnitEndpoints.Map(this);
            SyndicationEndpoints.Map(this);
            ActivitySummaryEndpoints.Map(this);
            ChronicleEndpoints.Map(this);
            AssignmentEndpoints.Map(this);
            WorkloadEndpoints.Map(this);
            CodeMapEndpoints.Map(this);
            DispatchEndpoints.Map(this);
            CoworkingActivityEndpoints.Map(this);
        }

        internal void Route(string method, string path, Func<Req, Reply> h) { _routes[method + " " + path] = h; }
        internal void Open(string path) { _open.Add(path); }
        internal void Say(string line) { try { _console.WriteLine("[stand-in] " + line); } catch { } }
        internal void IssueCode(string email, string code)
        {
            Say("sign-in code for " + email + ": " + code);
            try { CodeIssued?.Invoke(email, code); } catch { }
        }

        /// <summary>Starts listening on 127.0.0.1 (port 0 picks a free port) and returns the base url.</summary>
        public async Task<string> StartAsync(int port)
        {
            var b = WebApplication.CreateSlimBuilder();
            b.Logging.ClearProviders();
            b.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, port);
                k.Limits.MaxRequestBodySize = 64L * 1024 * 1024;
            });
            _app = b.Build();
            _app.Run(Handle);
            await _app.StartAsync();
            var addr = _app.Services.GetService(typeof(IServer)) is IServer s
                ? s.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() : null;
            BaseUrl = (addr ?? ("http://127.0.0.1:" + port)).Replace("[::1]", "127.0.0.1").TrimEnd('/');
            return BaseUrl;
        }

        public async ValueTask DisposeAsync()
        {
            if (_app != null) { try { await _app.StopAsync(); } catch { } await _app.DisposeAsync(); _app = null; }
        }

        async Task Handle(HttpContext ctx)
        {
            var r = new Req
            {
                Method = ctx.Request.Method.ToUpperInvariant(),
                Path = ctx.Request.Path.Value ?? "/",
                Query = ctx.Request.Query,
                Headers = ctx.Request.Headers,
            };
            // Paths arrive under the base url; an "/api" prefix is tolerated so a base with or
            // without it works.
            if (r.Path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)) r.Path = r.Path.Substring(4);
            if ((ctx.Request.ContentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                r.Form = await ctx.Request.ReadFormAsync();
            }
            else
            {
                using var sr = new StreamReader(ctx.Request.Body, Encoding.UTF8);
                r.RawBody = await sr.ReadToEndAsync();
                if (r.RawBody.Length > 0)
                {
                    try { r.Body = LastWins(JsonDocument.Parse(r.RawBody).RootElement) as JsonObject ?? new JsonObject(); }
                    catch { r.Body = new JsonObject(); }
                }
            }
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) r.Token = auth.Substring(7).Trim();

            Reply rep;
            lock (_lk)
            {
                rep = Dispatch(r);
                if (r.Method != "GET") Store.Save();
            }
            if (Verbose)
                Say(r.Method + " " + r.Path + " -> " + rep.Status + (rep.Json is JsonObject jo ? " " + StandInStore.Str(jo, "code") : ""));
            ctx.Response.StatusCode = rep.Status;
            if (rep.Bytes != null)
            {
                ctx.Response.ContentType = rep.ContentType;
                await ctx.Response.Body.WriteAsync(rep.Bytes);
                return;
            }
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.WriteAsync((rep.Json ?? new JsonObject()).ToJsonString(JsonOut));
        }

        Reply Dispatch(Req r)
        {
            Func<Req, Reply> h;
            if (!_routes.TryGetValue(r.Method + " " + r.Path, out h) && !_routes.TryGetValue("* " + r.Path, out h))
            {
                Say("no such endpoint: " + r.Method + " " + r.Path);
                // No code: the clients read a code-less 404 as "this server does not offer this
                // yet" and degrade as they would against an older server.
                return Err(404, "", "the stand-in has no endpoint " + r.Method + " " + r.Path);
            }
            if (!_open.Contains(r.Path) && r.Token.StartsWith("snc1.", StringComparison.Ordinal))
            {
                // A capability token stands for its user on its one project, until it expires or
                // its session ends.
                var cap = Store.Section("capabilities")[r.Token] as JsonObject;
                bool live = cap != null && StandInStore.Str(cap, "revoked_utc").Length == 0
                    && DateTime.TryParse(StandInStore.Str(cap, "expires_utc"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var until) && until > DateTime.UtcNow;
                if (!live) return Err(401, "ERR_CAPABILITY_INVALID", "this capability token is not valid any more: mint a new one");
                r.Capability = cap;
                r.User = Store.Users[StandInStore.Str(cap, "user_id")] as JsonObject;
                if (r.User == null) return Err(401, "ERR_CAPABILITY_INVALID", "the capability's account no longer exists");
                string named = r.Arg("project_id");
                if (named.Length == 0) named = r.Arg("site_name");
                if (named.Length == 0) named = r.Arg("project");
                var scoped = named.Length == 0 ? null : ProjectEndpoints.Find(this, r.UserId, named);
                if (scoped != null && StandInStore.Str(scoped, "project_id") != StandInStore.Str(cap, "project_id"))
                    return Err(403, "ERR_CAPABILITY", "this capability is for another project");
            }
            else if (!_open.Contains(r.Path))
            {
                r.User = Store.UserForToken(r.Token);
                if (r.User == null)
                    return r.Token.Length == 0
                        ? Err(401, "ERR_UNAUTHORIZED", "sign in first: no bearer token")
                        : Err(401, "ERR_SESSION_EXPIRED", "this session is not valid any more: sign in again");
            }
            try { return h(r); }
            catch (Exception ex)
            {
                Say("handler failed " + r.Path + ": " + ex.Message);
                return Err(500, "ERR_INTERNAL", ex.Message);
            }
        }

        // ---- envelope helpers ----

        /// <summary>A JSON value as a node; a member named twice keeps its last value, as the core
        /// means it when it puts a key last over the caller's (WithKeyLast).</summary>
        static JsonNode LastWins(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Object => e.EnumerateObject().Aggregate(new JsonObject(), (o, m) => { o[m.Name] = LastWins(m.Value); return o; }),
            JsonValueKind.Array => new JsonArray(e.EnumerateArray().Select(LastWins).ToArray()),
            JsonValueKind.Null => null,
            _ => JsonValue.Create(e.Clone()),
        };

        internal static Reply Ok(JsonObject data, string code = "OK", string message = "")
        {
            return new Reply { Json = new JsonObject { ["ok"] = true, ["code"] = code, ["message"] = message, ["data"] = data ?? new JsonObject() } };
        }

        internal static Reply Err(int status, string code, string message, JsonObject data = null)
        {
            var o = new JsonObject { ["ok"] = false, ["code"] = code, ["message"] = message };
            if (data != null) o["data"] = data;
            return new Reply { Status = status, Json = o };
        }

        public static async Task<int> Main(string[] args)
        {
            int port = 8787;
            string data = null;
            bool verbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else if (args[i] == "--verbose") verbose = true;
            }
            await using var host = new StandInHost(data) { Verbose = verbose };
            string url = await host.StartAsync(port);
            host.Say("GalsaTra cloud STAND-IN listening on " + url + (data != null ? " (data file " + data + ")" : " (in memory)"));
            host.Say("point the program at it: GALSATRA_API_BASE=" + url);
            await host._app.WaitForShutdownAsync();
            return 0;
        }
    }
}
