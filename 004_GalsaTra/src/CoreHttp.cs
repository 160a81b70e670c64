/*
 * Sends requests described by an HttpWebRequest through one shared HttpClient, copying the method,
 * URI and headers, and returns the status, a few response headers and the body as text. Client
 * hands out the shared instance under _g and builds a new handler when there is none or the last
 * use was over 30 seconds ago. Any failure in Send calls Drop, so the next call starts with a
 * fresh pool. Pools and Connections count the handlers created and the plaintext connections
 * opened.
 */
namespace GalsaTra;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// Shared pooled HTTP sender; the pool is rebuilt after an idle gap or any failure.
internal static class CoreHttp {
  const int IdleSeconds = 30;
  static HttpClient _client;
  static readonly object _g = new();
  static DateTime _lastUse = DateTime.MinValue;
  internal static int Pools;
  internal static int Connections;
  internal static bool Enabled = true;

  static HttpClient Client() {
    lock (_g) {
      DateTime now = DateTime.UtcNow;
      // Math.Abs also treats a clock that moved backwards by more than 30 seconds as an idle gap.
      if (_client != null && Math.Abs((now - _lastUse).TotalSeconds) > IdleSeconds) _client = null;
      _lastUse = now;
      if (_client == null) {
        Interlocked.Increment(ref Pools);
        var handler = new SocketsHttpHandler {
          AllowAutoRedirect = false,
          UseCookies = false,
          AutomaticDecompression = DecompressionMethods.GZip,
          PooledConnectionIdleTimeout = TimeSpan.FromSeconds(IdleSeconds),
          PooledConnectionLifetime = TimeSpan.FromMinutes(5),
          Expect100ContinueTimeout = TimeSpan.Zero,
          PlaintextStreamFilter = (ctx, ct) => {
            // Counts each new connection and passes its stream through unchanged.
            Interlocked.Increment(ref Connections);
            return new ValueTask<Stream>(ctx.PlaintextStream);
          }
        };
        // Timeouts are enforced per call through the cancellation token in Send, not by
        // HttpClient.
        _client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
      }
      return _client;
    }
  }

  internal static void Drop() {
    lock (_g) _client = null;
  }

  /// <summary>
  /// timeoutMs acts as an inactivity limit: it is re-armed after every chunk, so a slow but steady
  /// body may take longer than timeoutMs in total. A value of 0 or less means no limit.
  /// </summary>
  internal static Answer Send(HttpWebRequest like, byte[] payload, int timeoutMs) {
    using (var cts = new CancellationTokenSource()) {
      var client = Client();
      try {
        if (timeoutMs > 0) cts.CancelAfter(timeoutMs);
        using (var req = new HttpRequestMessage(new HttpMethod(like.Method), like.RequestUri)) {
          req.Version = HttpVersion.Version11;
          req.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
          if (payload != null) req.Content = new ByteArrayContent(payload);
          foreach (string name in like.Headers.AllKeys) {
            // Headers that HttpClient manages itself are skipped. A header that the request
            // collection refuses, such as Content-Type, goes onto the content when there is a
            // payload and is dropped otherwise.
            if (Skip(name)) continue;
            string value = like.Headers[name];
            if (!req.Headers.TryAddWithoutValidation(name, value) && req.Content != null)
              req.Content.Headers.TryAddWithoutValidation(name, value);
          }
          using (var r = client.Send(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
            var answer = new Answer {
              Status = (int)r.StatusCode,
              Server = First(r.Headers, "Server"),
              NextPoll = First(r.Headers, "X-SN-Next-Poll-Min-Seconds"),
              Hash = First(r.Headers, "X-GalsaTra-Hash")
            };
            // When cancellation fires, the response is disposed, which ends a synchronous Read
            // that is still waiting for data.
            var reg = cts.Token.Register(() => { try { r.Dispose(); } catch { } });
            try {
              using (var body = r.Content.ReadAsStream(cts.Token))
              using (var buffer = new MemoryStream()) {
                byte[] chunk = new byte[32768];
                int n;
                while ((n = body.Read(chunk, 0, chunk.Length)) > 0) {
                  buffer.Write(chunk, 0, n);
                  if (timeoutMs > 0) cts.CancelAfter(timeoutMs);
                }
                // A cancellation that arrives after the last read still counts as a timeout.
                cts.Token.ThrowIfCancellationRequested();
                buffer.Position = 0;
                using (var reader = new StreamReader(buffer, Encoding.UTF8)) answer.Body = reader.ReadToEnd();
              }
            } finally {
              reg.Dispose();
            }
            return answer;
          }
        }
      } catch (Exception ex) {
        // Every failure discards the shared client so a broken pool is not reused. Errors leave as
        // WebException: a cancellation becomes Timeout, and anything else gets its status from
        // StatusOf.
        Drop();
        if (ex is WebException) throw;
        if (cts.IsCancellationRequested) throw new WebException("The operation has timed out.", ex, WebExceptionStatus.Timeout, null);
        throw new WebException(ex.Message, ex, StatusOf(ex), null);
      }
    }
  }

  static bool Skip(string k) {
    return k.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
        || k.Equals("Connection", StringComparison.OrdinalIgnoreCase)
        || k.Equals("Host", StringComparison.OrdinalIgnoreCase)
        || k.Equals("Accept-Encoding", StringComparison.OrdinalIgnoreCase);
  }

  static string First(HttpResponseHeaders h, string name) {
    if (!h.TryGetValues(name, out IEnumerable<string> values)) return "";
    // Multiple values are joined with spaces, and a missing header gives an empty string.
    return string.Join(" ", values);
  }

  /// <summary>
  /// Walks the inner-exception chain and maps name-resolution and TLS failures; everything else is
  /// UnknownError.
  /// </summary>
  internal static WebExceptionStatus StatusOf(Exception ex) {
    for (var e = ex; e != null; e = e.InnerException) {
      if (e is HttpRequestException hre) {
        if (hre.HttpRequestError == HttpRequestError.NameResolutionError) return WebExceptionStatus.NameResolutionFailure;
        if (hre.HttpRequestError == HttpRequestError.SecureConnectionError) return WebExceptionStatus.SecureChannelFailure;
      }
    }
    return WebExceptionStatus.UnknownError;
  }

  /// <summary>
  /// Status and body of one response, with the Server, next-poll and hash headers as text, each
  /// empty when absent.
  /// </summary>
  internal struct Answer {
    public int Status;
    public string Server;
    public string NextPoll;
    public string Body;
    public string Hash;
  }
}
