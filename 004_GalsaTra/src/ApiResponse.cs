/*
 * Holds the outcome of one call to the cloud, whether the cloud answered or the request failed
 * before any answer, and turns it into one sentence through Describe. Describe has two modes:
 * transport failures are worded from TransportKind and TransportStatus, and real answers from the
 * server's Code, Message and HttpStatus. The Data readers pull single values out of RawBody by
 * plain text search, not a JSON parse. Each search starts at the first "data" key, so it matches
 * only key text laid out exactly as the reader expects.
 */
using System;

namespace GalsaTra
{
    public class ApiResponse
    {
        public bool   Ok;
        public int    HttpStatus;
        public string Code    = "";
        public string Message = "";
        public string RawBody = "";
        /// <summary>
        /// When true, Describe uses only the transport fields below and ignores HttpStatus, Code
        /// and Message.
        /// </summary>
        public bool   TransportError;
        public string TransportErrorMessage = "";
        public string TransportKind   = "";
        public string TransportStatus = "";
        /// <summary>
        /// Read only when TransportKind is "not_control_plane"; both are then handed to
        /// RemoteApi.NotControlPlaneWhy.
        /// </summary>
        public int    HostHttpStatus = 0;
        public string HostServer     = "";
        public bool   CutAtWake     = false;
        public bool   NotModified = false;
        public bool   FromCache   = false;
        public string Hash        = "";

        /// <summary>
        /// One sentence describing the outcome. When the request got no answer from the
        /// cloud, it names the kind of failure (bad certificate, unresolved name, nothing
        /// listening, timeout, never sent, or a host that is not the cloud api) rather than
        /// relying on the OS error wording. When the cloud did answer, it returns the
        /// server's message and code, falling back to the HTTP status.
        /// </summary>
        public string Describe()
        {
            if (TransportError)
            {
                // Our URL lands on a server that has no idea what the cloud api is — say THAT,
                // instead of "could not reach the cloud" when plainly something DID answer the
                // ordinary way, just not us.
                if (TransportKind == "not_control_plane")
                {
                    return RemoteApi.NotControlPlaneWhy(HostHttpStatus, HostServer);
                }
                string reason;
                // Statuses are compared as plain strings, so any value not listed here, including
                // an empty one, falls to the last branch, which reads TransportKind instead.
                if (TransportStatus == "TrustFailure" || TransportStatus == "SecureChannelFailure")
                    reason = "the certificate presented for this address is not valid for it (the name is being served by someone else, or the hosting has moved)";
                else if (TransportStatus == "NameResolutionFailure" || TransportStatus == "ProxyNameResolutionFailure")
                    reason = "this address does not resolve (no DNS, or the domain has been moved)";
                else if (TransportStatus == "ConnectFailure")
                    reason = "nothing is listening at this address (no internet, or the server is down)";
                else if (TransportStatus == "Timeout")
                    reason = "the cloud took too long to answer";
                else
                    reason = TransportKind == "not_sent" ? "the request never left this PC" : "the cloud did not answer";
                // A null or blank message adds nothing; otherwise the trimmed text follows the
                // reason in parentheses.
                string msg = (TransportErrorMessage ?? "").Trim();
                return "GalsaTra could not reach the cloud — " + reason + (msg == "" ? "" : " (" + msg + ")");
            }
            // Examples: Code "E42" with Message "quota full" gives "quota full [E42]"; Code alone
            // gives "E42"; neither with HttpStatus 503 gives the HTTP 503 sentence; HttpStatus 0
            // gives "unknown error".
            string c = (Code    ?? "").Trim();
            string m = (Message ?? "").Trim();
            if (c != "" && m != "") return m + " [" + c + "]";
            if (m != "")            return m;
            if (c != "")            return c;
            if (HttpStatus > 0) return "the server answered HTTP " + HttpStatus + " without saying why";
            return "unknown error";
        }

        /// <summary>
        /// A missing key gives "" or false, so it reads the same as an empty string or a real
        /// false.
        /// </summary>
        public string DataString(string key) { return _ExtractDataString(RawBody, key); }
        public bool   DataBool(string key)   { return _ExtractDataBool(RawBody, key); }

        public int DataInt(string key)
        {
            // A number is a bare number in the cloud's JSON, not a quoted string like
            // everything DataString reads, so it needs its own extractor. A value quoted
            // as a string still falls back to DataString.
            int fromNumber = _ExtractDataInt(RawBody, key);
            // int.MinValue is the extractor's signal for no bare number at this key.
            if (fromNumber != int.MinValue) return fromNumber;
            int n;
            // Covers a quoted number: "count":"7" gives 7. Anything that still does not parse
            // gives 0.
            return int.TryParse(DataString(key), out n) ? n : 0;
        }

        private static int _ExtractDataInt(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw)) return int.MinValue;
            int dataStart = 0;
            // When the key is not found after "data", the search below retries from the start of
            // the body, but only when "data" is not at position 0.
            int dataPos = raw.IndexOf("\"data\"", StringComparison.Ordinal);
            if (dataPos >= 0) dataStart = dataPos;
            string search = "\"" + key + "\":";
            int pos = raw.IndexOf(search, dataStart, StringComparison.Ordinal);
            if (pos < 0 && dataPos > 0) pos = raw.IndexOf(search, StringComparison.Ordinal);
            if (pos < 0) return int.MinValue;
            int vs = pos + search.Length;
            while (vs < raw.Length && (raw[vs] == ' ' || raw[vs] == '\t')) vs++;
            if (vs >= raw.Length) return int.MinValue;
            if (raw[vs] == '"') return int.MinValue; // a string, not a number — leave that to DataString
            int digitsStart = vs;
            // Only an optional minus and plain digits are taken, so "size": 12.5 reads as 12.
            if (raw[vs] == '-') vs++;
            while (vs < raw.Length && raw[vs] >= '0' && raw[vs] <= '9') vs++;
            // Rejects a value with no digits, such as null, true or a lone minus sign.
            if (vs == digitsStart || (raw[digitsStart] == '-' && vs == digitsStart + 1)) return int.MinValue;
            int n;
            // TryParse guards overflow: 99999999999 fails here, DataInt then finds no quoted value
            // and returns 0.
            return int.TryParse(raw.Substring(digitsStart, vs - digitsStart), out n) ? n : int.MinValue;
        }

        private static string _ExtractDataString(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            int dataStart = raw.IndexOf("\"data\"");
            if (dataStart < 0) return "";
            // The opening quote must follow the colon directly, so "name": "x" with a space is not
            // found and gives "".
            string search = "\"" + key + "\":\"";
            int pos = raw.IndexOf(search, dataStart, StringComparison.Ordinal);
            if (pos < 0) return "";
            int vs = pos + search.Length;
            // value may contain escaped quotes \" — scan to find the closing unescaped one
            var sb = new System.Text.StringBuilder();
            for (int i = vs; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    char next = raw[i + 1];
                    if (next == '"') { sb.Append('"'); i++; }
                    else if (next == '\\') { sb.Append('\\'); i++; }
                    else if (next == 'n') { sb.Append('\n'); i++; }
                    else if (next == 't') { sb.Append('\t'); i++; }
                    else if (next == 'r') { sb.Append('\r'); i++; }
                    else if (next == '/') { sb.Append('/'); i++; }
                    else if (next == 'u' && MiniJson.Hex4(raw, i + 2, out char hex)) { sb.Append(hex); i += 5; }
                    else sb.Append(c);
                }
                else if (c == '"') return sb.ToString();
                else sb.Append(c);
            }
            // A value with no closing quote gives "" rather than the partial text.
            return "";
        }

        private static bool _ExtractDataBool(string raw, string key)
        {
            if (string.IsNullOrEmpty(raw)) return false;
            int dataStart = raw.IndexOf("\"data\"");
            if (dataStart < 0) return false;
            string search = "\"" + key + "\":";
            int pos = raw.IndexOf(search, dataStart, StringComparison.Ordinal);
            if (pos < 0) return false;
            int vs = pos + search.Length;
            // skip whitespace
            while (vs < raw.Length && (raw[vs] == ' ' || raw[vs] == '\t')) vs++;
            // Only lowercase unquoted true counts: "true" in quotes, True, or 1 all read as false.
            if (vs + 4 <= raw.Length && raw.Substring(vs, 4) == "true") return true;
            return false;
        }
    }
}
