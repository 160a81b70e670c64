/*
 * Helpers for the updater: they classify a failed web request as worth retrying, compare dotted
 * version strings as numbers, hash a file with SHA-256, and read single string or boolean values
 * from manifest JSON by plain text search rather than a parser. StartupOTAInfo holds the values
 * gathered by one startup check, with empty strings as defaults.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GalsaTra
{
    public static class OTAUtil
    {
        /// <summary>
        /// Returns true for a timeout, HTTP 429 or any 5xx. A null exception, a failure without an
        /// HTTP response, or any other status returns false.
        /// </summary>
        public static bool IsHttpThrottle(WebException wex)
        {
            if (wex == null) return false;
            if (wex.Status == WebExceptionStatus.Timeout) return true;
            HttpWebResponse resp = wex.Response as HttpWebResponse;
            if (resp == null) return false;
            int code = (int)resp.StatusCode;
            if (code == 429) return true;
            if (code >= 500 && code < 600) return true;
            return false;
        }

        /// <summary>
        /// Closes the response attached to the exception so its connection is released; errors
        /// while closing are ignored.
        /// </summary>
        public static void CloseQuietly(WebException wex)
        {
            try { if (wex != null && wex.Response != null) wex.Response.Close(); } catch { }
        }

        /// <summary>
        /// Compares part by part as integers, padding the shorter version with zeros and reading
        /// non-numeric parts as 0. "1.10" against "1.9" gives 1, and "1.2" against "1.2.0" gives 0.
        /// A null or empty side on either end gives 0, which means equal.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0;
            string[] av = a.Split('.'), bv = b.Split('.');
            for (int i = 0; i < Math.Max(av.Length, bv.Length); i++)
            {
                int aa=0, bb=0;
                if(i<av.Length)int.TryParse(av[i],out aa);
                if(i<bv.Length)int.TryParse(bv[i],out bb);
                if(aa>bb)return 1;if(aa<bb)return -1;
            }return 0;
        }

        /// <summary>
        /// Streams the whole file through the hash and returns 64 lowercase hex characters; a
        /// missing or unreadable file throws to the caller.
        /// </summary>
        public static string ComputeSHA256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] hash = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Takes the first match of the quoted key, ignoring case, then the next colon and the next
        /// double quote. It copies characters up to an unescaped closing quote and decodes JSON
        /// escapes. If any step finds nothing it returns "". For example, {"url":"a\/b"} with key
        /// url gives a/b. An unterminated value runs to the end of the text.
        /// </summary>
        public static string ExtractJsonString(string json, string key)
        {
            string search = "\"" + key + "\"";
            int ki = json.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (ki < 0) return "";
            int ci = json.IndexOf(':', ki + search.Length);
            if (ci < 0) return "";
            int start = json.IndexOf('"', ci + 1);
            if (start < 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = start + 1; i < json.Length; i++)
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    char next = json[i + 1];
                    switch (next)
                    {
                        case 'n': sb.Append('\n'); i++; continue;
                        case 'r': sb.Append('\r'); i++; continue;
                        case 't': sb.Append('\t'); i++; continue;
                        case '"': sb.Append('"'); i++; continue;
                        case '\\': sb.Append('\\'); i++; continue;
                        case '/': sb.Append('/'); i++; continue;
                        case 'b': sb.Append('\b'); i++; continue;
                        case 'f': sb.Append('\f'); i++; continue;
                        case 'u':
                            int code;
                            // Needs four characters after the u that parse as hex; otherwise the u
                            // itself is appended and the digits are read as plain text.
                            if (i + 5 < json.Length &&
                                int.TryParse(json.Substring(i + 2, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out code))
                            {
                                sb.Append((char)code);
                                i += 5;
                                continue;
                            }
                            sb.Append(next); i++; continue;
                        // An unknown escape keeps the escaped character and drops the backslash.
                        default:
                            sb.Append(next); i++; continue;
                    }
                }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Inspects the raw text after the colon. Only an unquoted value starting with true, in any
        /// letter case, gives true. A missing key, false, or "true" in quotes all give false.
        /// </summary>
        public static bool ExtractJsonBool(string json, string key)
        {
            string search = "\"" + key + "\"";
            int ki = json.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (ki < 0) return false;
            int ci = json.IndexOf(':', ki + search.Length);
            if (ci < 0) return false;
            string rest = json.Substring(ci + 1).TrimStart();
            return rest.StartsWith("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Plain data holder: strings default to empty, flags to false, and Priority to Recommended.
    /// </summary>
    public class StartupOTAInfo
    {
        public OTAResult Result;
        public string CurrentVersion = "";
        public string MinimumVersion = "";
        public string DownloadUrl = "";
        public string Sha256 = "";
        public bool JournalFirstEnabled = false;
        public string LocalVersion = "";
        public string ErrorMessage = "";
        public string ReleaseNotes = "";
        public UpdatePriority Priority = UpdatePriority.Recommended;
        public string SidecarUrl = "";
        public string SecondaryUrl = "";
        public string ReleaseMetaUrl = "";
        public string PublishedAtUtc = "";
        public string CacheBust = "";
        public string Kid = "";
        public OtaManifest Manifest;
        public long Serial;
        public long ExpectedSize;
        public bool IsRollback = false;
        public bool ForceUpdate = false;
        // v12.1.28: versione trattenuta dal manifest (HELD_BACK_REASON) e relativo motivo.
        public string HeldBackVersion = "";
        public string HeldBackReason = "";
    }
}
