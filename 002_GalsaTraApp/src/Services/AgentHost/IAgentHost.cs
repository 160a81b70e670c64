/*
 * Declares the HTTP shape used for coworking calls: a GET delegate, a POST-style delegate and
 * their shared result.
 */
namespace GalsaTra.App.Services.AgentHost;

public delegate CoworkingHttpResult CoworkingGetTransport(string pathAndQuery, string bearer, int timeoutMs);

public struct CoworkingHttpResult
{
    public int Status;          // 0 = no connection at all
    public string Body;
    /// <summary>
    /// A nonzero Status comes with TransportError false when the server answered, even with an
    /// error code.
    /// </summary>
    public bool TransportError; // a network problem, not an HTTP answer
}

/// <summary>
/// This differs from the GET delegate by taking a separate path and a body.
/// </summary>
public delegate CoworkingHttpResult CoworkingTransport(
    string path, string body, string bearer, int timeoutMs);
