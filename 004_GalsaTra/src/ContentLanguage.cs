/*
 * The account's content language: the language people on the account read, which agents and the
 * suggestion service write in. The server holds it (POST /account/language.php, action get or
 * set). EnsureInitial runs after a good heartbeat: once per account and process it reads the
 * value and, when the account never chose one, proposes this computer's UI language (action
 * init, which the server applies only while nothing is chosen). WithLang adds the known language to
 * an outgoing JSON object as content_language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalsaTra
{
    internal static class ContentLanguage
    {
        internal const string Endpoint = "/account/language.php";

        internal sealed class State
        {
            public bool Ok;
            public bool OldServer;
            public bool Chosen;
            public string Language = "en";
            public string Source = "";
            public string Error = "";
            public string Code = "";
        }

        private static readonly object _lk = new object();
        private static string _language = "";
        private static string _checkedFor = "";

        /// <summary>Test seam: (path, body, bearer) → answer.</summary>
        internal static Func<string, string, string, ApiResponse> Transport = (path, body, bearer) =>
            RemoteApi.PostJson(path, body, bearer, 15000);

        /// <summary>The language last read or set ("" before the first answer).</summary>
        internal static string Current { get { lock (_lk) return _language; } }

        internal static State Get(string bearer)
        {
            return Call(bearer, "{\"action\":\"get\"}");
        }

        /// <summary>The account's choice of language (action set); the answer is the new state.</summary>
        internal static State Set(string bearer, string code)
        {
            return Call(bearer, "{\"action\":\"set\",\"language\":" + MiniJson.Q(code ?? "") + "}");
        }

        /// <summary>
        /// Once per bearer and process: reads the language and, when the account never chose one,
        /// proposes this computer's language. A failed read is retried on the next call.
        /// </summary>
        internal static void EnsureInitial(string bearer)
        {
            if (string.IsNullOrEmpty(bearer)) return;
            lock (_lk) { if (_checkedFor == bearer) return; }
            State s = Get(bearer);
            if (!s.Ok && !s.OldServer) return;
            lock (_lk) { _checkedFor = bearer; }
            if (!s.Ok || s.Chosen) return;
            string mine = Normalize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            if (mine.Length == 0 || mine == s.Language) return;
            Call(bearer, "{\"action\":\"init\",\"language\":" + MiniJson.Q(mine) + "}");
        }

        /// <summary>
        /// The JSON object body with "content_language" first, when a language is known and the body
        /// has none; any other body comes back unchanged.
        /// </summary>
        internal static string WithLang(string body)
        {
            string lang = Current;
            string b = body ?? "";
            string t = b.TrimStart();
            if (lang.Length == 0 || !t.StartsWith("{", StringComparison.Ordinal)) return b;
            var o = MiniJson.ParseObject(b);
            if (o == null || o.ContainsKey("content_language")) return b;
            string rest = t.Substring(1).TrimStart();
            return "{\"content_language\":" + MiniJson.Q(lang) + (rest.StartsWith("}", StringComparison.Ordinal) ? "" : ",") + rest;
        }

        private static State Call(string bearer, string body)
        {
            var s = new State();
            ApiResponse r = null;
            try { r = Transport(Endpoint, body, bearer); } catch { }
            string err, code;
            var d = WsJson.Data(r, out err, out code);
            if (d == null)
            {
                s.Error = err; s.Code = code;
                s.OldServer = r != null && !r.TransportError && r.HttpStatus == 404 && string.IsNullOrEmpty(code);
                return s;
            }
            string lang = Normalize(MiniJson.Str(d, "language"));
            s.Ok = true;
            s.Language = lang.Length > 0 ? lang : "en";
            s.Chosen = WsJson.Bool(d, "chosen");
            s.Source = MiniJson.Str(d, "source");
            lock (_lk) { _language = s.Language; }
            return s;
        }

        // Two lower-case ASCII letters, else "".
        private static string Normalize(string code)
        {
            string c = (code ?? "").Trim().ToLowerInvariant();
            if (c.Length != 2 || c[0] < 'a' || c[0] > 'z' || c[1] < 'a' || c[1] > 'z') return "";
            return c;
        }
    }
}
