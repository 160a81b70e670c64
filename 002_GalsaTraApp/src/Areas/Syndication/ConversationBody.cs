/*
 * Finds short topic codes in message text and turns them into link targets. ConversationCodeText
 * locates codes, builds the JSON request and parses the reply into a map keyed by code.
 * CoreConversationCodes sends requests to the service in batches of up to 50, and
 * SampleConversationCodes answers from a sample service's own topics. CodeLinkResolver sits in
 * front of either one: Need requests only codes not yet asked, in the background with the result
 * applied on the UI thread, and Lookup returns a cached target only when its site may be opened.
 * The resolver's cache is tied to the signed-in token and a generation counter, so an identity
 * change or a Reset discards earlier answers and any late replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace GalsaTra.App.Areas.Syndication
{
    // One resolved short code: the site it lives on, its id, its code and title.
    public sealed class CodeTarget
    {
        public string Site = "";
        public string Id = "";
        public string Code = "";
        public string Title = "";
    }

    // Pure half of the code linking, so the boundary and the response handling
    // are testable without a network, a renderer or a dispatcher.
    public static class ConversationCodeText
    {
        /// <summary>
        /// Start and Length index the original text and cover the code without its optional '#', so
        /// a renderer can replace exactly that range.
        /// </summary>
        public struct Span { public int Start; public int Length; public string Code; }

        /// <summary>
        /// Codes are exactly four or six characters long. Because the lookarounds reject a
        /// neighbouring letter, digit or underscore, a run of five or seven such characters does
        /// not match at all rather than matching a prefix. There is no IgnoreCase, so lower-case
        /// letters never form part of a code.
        /// </summary>
        static readonly Regex Rx = new Regex(
            @"(?<![A-Za-z0-9_])#?([2-9A-HJKMNP-Z]{6}|[2-9A-HJKMNP-Z]{4})(?![A-Za-z0-9_])",
            RegexOptions.CultureInvariant);

        /// <summary>0, 1, I, L, O and U never name anything. The lookarounds also
        /// keep a version number, a date or a longer alphanumeric from
        /// matching. The returned span covers the code itself, without
        /// the optional '#'.</summary>
        public static List<Span> Find(string text)
        {
            var r = new List<Span>();
            // Null or empty text returns an empty list rather than null, so callers can iterate
            // over the result directly.
            if (string.IsNullOrEmpty(text)) return r;
            foreach (Match m in Rx.Matches(text))
            {
                Group g = m.Groups[1];
                r.Add(new Span { Start = g.Index, Length = g.Length, Code = g.Value });
            }
            return r;
        }

        // The request body for a set of codes. The caller bounds `codes`.
        public static string Body(IList<string> codes)
        {
            // The envelope is written by hand, and each code goes through
            // JsonSerializer.Serialize, which quotes and escapes it; a null code becomes an empty
            // string. Example: ABCD and WXYZ give {"action":"codes","codes":["ABCD","WXYZ"]}, and
            // an empty list gives an empty array.
            var sb = new System.Text.StringBuilder("{\"action\":\"codes\",\"codes\":[");
            for (int i = 0; i < codes.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(System.Text.Json.JsonSerializer.Serialize(codes[i] ?? ""));
            }
            return sb.Append("]}").ToString();
        }

        /// <summary>The codes map; null on any failure. Entries without a
        /// site or an id are dropped.</summary>
        public static Dictionary<string, CodeTarget> Parse(string raw)
        {
            try
            {
                // A null reply is parsed as an empty string, which JsonDocument rejects with an
                // exception; the catch below turns that into null.
                using (System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(raw ?? ""))
                {
                    System.Text.Json.JsonElement root = doc.RootElement;
                    if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
                    // ok must be the JSON literal true; a string "true" or the number 1 is
                    // refused.
                    if (!root.TryGetProperty("ok", out System.Text.Json.JsonElement okEl)
                        || okEl.ValueKind != System.Text.Json.JsonValueKind.True) return null;

                    // Any other shape returns null, which the resolver treats as a failed request
                    // rather than as an answer that resolved nothing.
                    if (!root.TryGetProperty("data", out System.Text.Json.JsonElement data)
                        || data.ValueKind != System.Text.Json.JsonValueKind.Object
                        || !data.TryGetProperty("codes", out System.Text.Json.JsonElement codes)
                        || codes.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

                    // An empty codes object gives an empty map, not null, meaning a successful
                    // answer in which no code resolved.
                    var map = new Dictionary<string, CodeTarget>(StringComparer.Ordinal);
                    foreach (System.Text.Json.JsonProperty p in codes.EnumerateObject())
                    {
                        var t = new CodeTarget
                        {
                            Site = Str(p.Value, "site_name"),
                            Id = Str(p.Value, "id"),
                            Code = Str(p.Value, "code"),
                            Title = Str(p.Value, "title"),
                        };
                        if (t.Site.Length > 0 && t.Id.Length > 0) map[p.Name] = t; // accepted, in or out of the request
                    }
                    return map;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns an empty string when the element is not an object, the key is missing or the
        /// value is not a JSON string; a numeric id therefore comes back empty, and that entry is
        /// then dropped by the site and id check.
        /// </summary>
        static string Str(System.Text.Json.JsonElement o, string k)
            => o.ValueKind == System.Text.Json.JsonValueKind.Object
               && o.TryGetProperty(k, out System.Text.Json.JsonElement p)
               && p.ValueKind == System.Text.Json.JsonValueKind.String ? (p.GetString() ?? "") : "";
    }

    /// <summary>Codes seen in the session: a request is made only for codes
    /// not yet asked, and a failed request is not recorded as an answer.
    /// A change of signed-in identity clears the map.</summary>
    public sealed class CodeLinkResolver
    {
        /// <summary>
        /// Cache of resolved codes, keyed by ordinal comparison, so lookups are case-sensitive like
        /// the pattern.
        /// </summary>
        readonly Dictionary<string, CodeTarget> _hits = new Dictionary<string, CodeTarget>(StringComparer.Ordinal);
        /// <summary>
        /// Codes already requested or still in flight, which keeps Need from asking for them twice.
        /// </summary>
        readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        readonly IConversationCodes _svc;
        /// <summary>
        /// Raised by Reset; a reply captured under an older value is ignored.
        /// </summary>
        int _gen;
        /// <summary>
        /// The token seen at the last check, compared again on each Need and Lookup.
        /// </summary>
        string _who;
        // Resolve synchronously on the calling thread instead of in the background.
        public bool Inline;

        // Whether a resolved code's site may be opened; a refused site renders the
        // code as plain text. Null means no check.
        public System.Func<string, bool> CanOpenSite = ConversationsDestinations.CanOpen;

        /// <summary>Number of resolve requests made over the session.</summary>
        public int Requests { get; private set; }

        /// <summary>
        /// Records the current token at construction, so the first check resets only if the
        /// identity has changed since then. A null service is accepted, and Need then does nothing.
        /// </summary>
        public CodeLinkResolver(IConversationCodes svc) { _svc = svc; _who = WhoIs(); }

        /// <summary>
        /// Any failure while reading the session counts as the empty identity.
        /// </summary>
        static string WhoIs() { try { return CoreBoot.Session?.Token ?? ""; } catch { return ""; } }

        // Re-checked on every Need and Lookup: any change of identity, including to
        // or from empty, drops the session so a stale map is never trusted.
        void CheckWho()
        {
            string now = WhoIs();
            // Reset also raises the generation, so requests started under the previous identity
            // are ignored when they return.
            if (now != _who) { _who = now; Reset(); }
        }

        /// <summary>Forget the session: no resolved id, none of the asked set,
        /// and any request still in flight is ignored when it returns.</summary>
        public void Reset() { _gen++; _hits.Clear(); _asked.Clear(); }

        /// <summary>
        /// Looks only at the cache and never starts a request. An empty or unknown code, a code
        /// still in flight, or an entry without an Id returns null, and a CanOpenSite that throws
        /// counts as a refusal.
        /// </summary>
        public CodeTarget Lookup(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            CheckWho();
            if (!_hits.TryGetValue(code, out CodeTarget t) || t == null || t.Id.Length == 0) return null;
            // A code whose site cannot be opened here is not offered as a link.
            bool can;
            try { can = CanOpenSite == null || CanOpenSite(t.Site); } catch { can = false; }
            return can ? t : null;
        }

        /// <summary>
        /// Example: with ABCD already asked, a call with ABCD, WXYZ and WXYZ requests only WXYZ,
        /// once, and Requests goes up by one.
        /// </summary>
        public void Need(IEnumerable<string> codes, Action changed)
        {
            if (_svc == null || codes == null) return;       // no service: nothing to resolve
            CheckWho();
            // Codes are marked as asked up front; a failed request un-marks them so
            // they are asked again next time.
            var ask = new List<string>();
            foreach (string c in codes)
                if (!string.IsNullOrEmpty(c) && !_asked.Contains(c) && !ask.Contains(c)) ask.Add(c);
            if (ask.Count == 0) return;
            foreach (string c in ask) _asked.Add(c);
            Requests++;
            // The generation is captured before the request, so done can tell whether a Reset
            // happened while the request was out.
            int gen = _gen;

            Action<Dictionary<string, CodeTarget>> done = delegate (Dictionary<string, CodeTarget> r)
            {
                // A request that finished after the session was reset records nothing.
                if (gen != _gen) return;
                // A null reply un-marks the codes so they are asked again. An empty or partial map
                // is kept as an answer, so codes that did not resolve stay in the asked set and
                // are not asked again this session.
                if (r == null) { foreach (string c in ask) _asked.Remove(c); return; }
                foreach (KeyValuePair<string, CodeTarget> p in r) _hits[p.Key] = p.Value;
                // changed fires only when at least one entry arrived, and an exception from it is
                // swallowed so the cache update still stands.
                if (r.Count > 0 && changed != null) { try { changed(); } catch { } }
            };

            // Runs the request on the caller's thread and applies the result at once, without
            // going through the dispatcher.
            if (Inline)
            {
                Dictionary<string, CodeTarget> res = null;
                try { res = _svc.Resolve(ask); } catch { }
                done(res);
                return;
            }
            // Otherwise the request runs on the thread pool, and done is posted to the UI thread,
            // so the cache and the generation are updated there and not on the pool thread.
            Task.Run(delegate ()
            {
                Dictionary<string, CodeTarget> r = null;
                try { r = _svc.Resolve(ask); } catch { }
                Avalonia.Threading.Dispatcher.UIThread.Post(delegate () { done(r); });
            });
        }
    }

    // Transport only: route, request and response handling. A missing token or a
    // failed request returns null (retry later); an accepted response is the map.
    internal sealed class CoreConversationCodes : IConversationCodes
    {
        internal const string Endpoint = "/coord/project-search.php";
        /// <summary>
        /// A replaceable sender taking path, body, token and a timeout in milliseconds; when it is
        /// null, RemoteApi.PostJson is used.
        /// </summary>
        internal Func<string, string, string, int, ApiResponse> Post;

        /// <summary>
        /// A null or empty list returns an empty map without a request, and a missing token returns
        /// null so the resolver asks again later. The first chunk that fails in transport, status
        /// or parsing makes the whole call return null, and chunks already merged are dropped.
        /// Example: 120 codes go out as 0-49, 50-99 and 100-119.
        /// </summary>
        public Dictionary<string, CodeTarget> Resolve(IList<string> codes)
        {
            if (codes == null || codes.Count == 0) return new Dictionary<string, CodeTarget>();
            AuthState st = CoreBoot.Session;
            string tok = st == null ? null : st.Token;
            if (string.IsNullOrEmpty(tok)) return null;
            Func<string, string, string, int, ApiResponse> post = Post;
            if (post == null) post = (path, body, t, ms) => RemoteApi.PostJson(path, body, t, ms);

            var merged = new Dictionary<string, CodeTarget>(StringComparer.Ordinal);
            // At most 50 codes per request.
            for (int i = 0; i < codes.Count; i += 50)
            {
                var chunk = new List<string>();
                for (int j = i; j < Math.Min(codes.Count, i + 50); j++) chunk.Add(codes[j]);
                ApiResponse r = null;
                // Each chunk gets a 15000 ms timeout, and an exception from the sender is handled
                // the same way as no response.
                try { r = post(Endpoint, ConversationCodeText.Body(chunk), tok, 15000); }
                catch { }
                if (r == null || r.TransportError || !r.Ok) return null;
                Dictionary<string, CodeTarget> part = ConversationCodeText.Parse(r.RawBody);
                if (part == null) return null;
                foreach (KeyValuePair<string, CodeTarget> kv in part) merged[kv.Key] = kv.Value;
            }
            return merged;
        }
    }

    // Resolves codes against the sample service's own topics, for the sample site.
    internal sealed class SampleConversationCodes : IConversationCodes
    {
        readonly SampleSyndicationService _svc;
        readonly string _site;
        public int Calls;
        public readonly List<string> Asked = new List<string>();

        public SampleConversationCodes(SampleSyndicationService svc, string site)
        {
            _svc = svc;
            _site = site ?? "";
        }

        public Dictionary<string, CodeTarget> Resolve(IList<string> codes)
        {
            // Calls and Asked record every call and every code requested, duplicates included.
            Calls++;
            var map = new Dictionary<string, CodeTarget>(StringComparer.Ordinal);
            foreach (string c in codes ?? new List<string>())
            {
                Asked.Add(c);
                ChatModel.Topic t = _svc != null ? _svc.TopicByCode(c) : null;
                // Only codes the sample service knows are returned, all on the site given to the
                // constructor; unknown codes are left out of the map.
                if (t != null) map[c] = new CodeTarget { Site = _site, Id = t.Id, Code = t.Code, Title = t.Title };
            }
            return map;
        }
    }
}
