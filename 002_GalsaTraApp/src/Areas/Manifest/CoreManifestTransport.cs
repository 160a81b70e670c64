/*
 * Sends signed-in JSON posts through RemoteApi and reads cached answers from ScreenCache,
 * implementing IManifestTransport. The bearer token is fetched through a delegate on every call,
 * by default from the shell's current session, so signing in or out takes effect without
 * rebuilding the transport. Without a token no request is sent and the answer is a local 401
 * shaped like the server's. Each ApiResponse, null included, is copied into a ManifestHttpResponse
 * by From.
 */
using System;
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

// The Core Area's HTTP transport for plan + specifications (plan-46).
// A logged-in session comes from the shell's `CoreBoot.Session`. Without one,
// PostJsonAsync answers the same ERR_UNAUTHORIZED body RemoteApi gives a
// missing session, so ManifestApi.EnsureSession() is unchanged.
sealed class CoreManifestTransport : IManifestTransport
{
    readonly Func<string> _bearer;

    public CoreManifestTransport() : this(() => CoreBoot.Session?.Token) { }

    /// <summary>
    /// A null token source becomes one that always returns null, so the transport acts as signed
    /// out.
    /// </summary>
    internal CoreManifestTransport(Func<string> bearer)
    {
        _bearer = bearer ?? (() => null);
    }

    public bool HasSession => !string.IsNullOrEmpty(Bearer());

    /// <summary>
    /// A token source that throws counts as having no session.
    /// </summary>
    string Bearer()
    {
        try { return _bearer(); } catch { return null; }
    }

    internal const string NoSessionBody =
        "{\"ok\":false,\"code\":\"ERR_UNAUTHORIZED\",\"message\":\"Your GalsaTra session has expired: sign in again.\"}";

    internal static ManifestHttpResponse NoSession()
    {
        return new ManifestHttpResponse { HttpStatus = 401, RawBody = NoSessionBody };
    }

    public Task<ManifestHttpResponse> PostJsonAsync(string path, string jsonBody, int timeoutMs)
    {
        var bearer = Bearer();
        if (string.IsNullOrEmpty(bearer)) return Task.FromResult(NoSession());
        // RemoteApi holds its own push/idle gate off the UI thread; the sync
        // client does blocking socket I/O, so PostJson runs off the caller.
        return Task.Run(() =>
        {
            ApiResponse r = null;
            // Any exception leaves r null, which From turns into a TransportError, so
            // PostJsonAsync never throws.
            try { r = RemoteApi.PostJson(path, jsonBody, bearer, timeoutMs); }
            catch { }   // transport failure: From(null) is the same TransportError shape
            return From(r);
        });
    }

    // Only what an entry already proved reachable (plan-91); the relay never
    // joins this cache, ScreenCache bans it.
    public ManifestHttpResponse Peek(string path, string jsonBody)
    {
        // Without a token this returns null and never looks at the cache.
        var token = Bearer();
        var r = string.IsNullOrEmpty(token)
            ? null
            : ScreenCache.PeekPost(path, jsonBody, token);
        return r == null ? null : From(r);
    }

    internal static ManifestHttpResponse From(ApiResponse r)
    {
        // A missing response becomes a TransportError with status 0 and an empty body.
        if (r == null) return new ManifestHttpResponse { TransportError = true };
        return new ManifestHttpResponse
        {
            HttpStatus = r.HttpStatus,
            RawBody = r.RawBody ?? "",
            TransportError = r.TransportError,
            TransportKind = r.TransportKind ?? "",
            HostHttpStatus = r.HostHttpStatus,
            HostServer = r.HostServer ?? "",
        };
    }
}
