/*
 * Decides whether a URL may be handed to the system opener. It screens length and characters, then
 * matches the text before the first colon against a fixed scheme list. Finally it lets Uri parsing
 * confirm the scheme and, for web links, a host.
 */
namespace GalsaTra;

// URL contract shared by every desktop host implementation. The schemes
// are intentionally narrow: a server-reachable notification must not be
// able to launch a local executable or an opaque platform-specific URI.
internal static class UrlPolicy
{
    internal static readonly string[] Schemes =
        { "http", "https", "mailto", "galsatra" };

    // Accepted: an absolute URL in one of the schemes above; http/https
    // additionally need a non-empty host.
    // Rejected: control characters (including U+007F), spaces, length over 8 KiB,
    // unknown/missing schemes, malformed URI syntax, and scheme-only http/https.
    internal static bool IsAllowed(string url)
    {
        if (string.IsNullOrEmpty(url) || url.Length > 8192) return false;
        foreach (char c in url) if (c <= 0x20 || c == 0x7F) return false;
        int c0 = url.IndexOf(':');
        // A colon at index 0 or no colon at all means there is no scheme, so ":x" and "example"
        // both fail here.
        if (c0 <= 0) return false;
        string scheme = url.Substring(0, c0);
        bool known = false;
        foreach (string s in Schemes)
            if (string.Equals(s, scheme, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
        if (!known) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? u)) return false;
        // Rejects the URL whenever Uri's own reading of the scheme differs from the prefix matched
        // above.
        if (!string.Equals(u.Scheme, scheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            if (string.IsNullOrEmpty(u.Host)) return false;
        return true;
    }
}
