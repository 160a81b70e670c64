/*
 * Typed readers over parsed JSON dictionaries, plus an unwrapper for server response envelopes.
 * The readers return a neutral value instead of throwing when a key is missing or has the wrong
 * type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra
{
    // Thin access layer over MiniJson for the WebSocket control channel and the grant mirror,
    // whose payloads are authored nested objects that the flat AgentEvent reader cannot express.
    internal static class WsJson
    {
        internal static bool Bool(Dictionary<string, object> d, string k)
        {
            // Only a real bool true counts; a string "true" or a number reads as false.
            object o; return d != null && d.TryGetValue(k, out o) && o is bool && (bool)o;
        }

        internal static int? NInt(Dictionary<string, object> d, string k)
        {
            object o;
            // Numbers arrive as double, and the cast truncates, so 3.9 gives 3.
            if (d == null || !d.TryGetValue(k, out o) || !(o is double)) return null;
            return (int)(double)o;
        }

        internal static List<string> Strs(Dictionary<string, object> o, string k)
        {
            var list = new List<string>();
            var arr = MiniJson.Arr(o, k);
            // Elements that are not strings, or are empty strings, are dropped; a missing array
            // gives an empty list, never null.
            if (arr != null) foreach (var x in arr) { if (x is string && ((string)x).Length > 0) list.Add((string)x); }
            return list;
        }

        internal static DateTime Utc(string iso)
        {
            DateTime d;
            // Input without an offset is taken as UTC, and input with an offset is converted to
            // UTC; failure gives DateTime.MinValue.
            if (!string.IsNullOrEmpty(iso) && DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d)) return d;
            return DateTime.MinValue;
        }

        // Collapse an envelope response to its data object. Returns null when the call failed.
        internal static Dictionary<string, object> Data(ApiResponse r, out string error, out string code)
        {
            error = ""; code = "";
            if (r == null || r.TransportError) { error = "GalsaTra could not reach the server. Check the connection and try again."; code = "transport"; return null; }
            var o = MiniJson.ParseObject(r.RawBody ?? "");
            // Success needs ok true and a 2xx status. A missing data object becomes an empty
            // dictionary, so null means failure only.
            if (o != null && Bool(o, "ok") && r.HttpStatus >= 200 && r.HttpStatus < 300)
                return MiniJson.Obj(o, "data") ?? new Dictionary<string, object>();
            code = o != null ? MiniJson.Str(o, "code") : "";
            string msg = o != null ? MiniJson.Str(o, "message") : "";
            // Order of precedence: an expired session, then a 404 with no code, then the server's
            // message, else generic text such as "(HTTP 500)".
            if (code == "ERR_UNAUTHORIZED") error = "Your GalsaTra session has expired: sign in again.";
            else if (r.HttpStatus == 404 && code == "") error = "This GalsaTra server does not offer this page yet.";
            else error = msg.Length > 0 ? msg : ("The server refused the request (HTTP " + r.HttpStatus + (code.Length > 0 ? ", " + code : "") + ").");
            return null;
        }
    }
}
