/*
 * Defines the HTTP seam that ManifestApi posts through, the plain response it reads back, and a
 * transport that always fails. The response's string fields default to empty, so readers need no
 * null checks.
 */
using System.Threading.Tasks;

namespace GalsaTra.App.Areas.Manifest;

sealed class ManifestHttpResponse
{
    public int HttpStatus;
    public string RawBody = "";
    /// <summary>
    /// TransportError means no HTTP answer arrived; HttpStatus then stays 0 wherever the response
    /// is built in this document without one.
    /// </summary>
    public bool TransportError;
    public string TransportKind = "";
    public int HostHttpStatus;
    public string HostServer = "";
}

// The narrow HTTP seam behind ManifestApi. The Core Area's production impl
// (CoreManifestTransport) sends each request through RemoteApi. PostJsonAsync
// must never throw - a transport failure comes back as TransportError (the
// same shape a refused connection gets).
internal interface IManifestTransport
{
    bool HasSession { get; }
    Task<ManifestHttpResponse> PostJsonAsync(string path, string jsonBody, int timeoutMs);
    // Answering a question must never open one: only what an entry already
    // proved reachable (plan-91). Overridden by the production transports.
    ManifestHttpResponse Peek(string path, string jsonBody) => null;
}

// A transport that never succeeds - for the method factory's fallback when
// no transport is wired. A session is presumed present so a call would reach
// the wire rather than fast-fail locally.
sealed class UnavailableManifestTransport : IManifestTransport
{
    /// <summary>
    /// Because HasSession is true, callers go on to PostJsonAsync and get a TransportError instead
    /// of the 401 a missing session gives.
    /// </summary>
    public bool HasSession => true;
    public Task<ManifestHttpResponse> PostJsonAsync(string path, string jsonBody, int timeoutMs)
        => Task.FromResult(new ManifestHttpResponse { TransportError = true });
}
