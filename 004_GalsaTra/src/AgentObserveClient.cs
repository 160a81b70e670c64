/*
 * Asks the cloud observe endpoint for the server's file listing of a project and turns the JSON
 * reply into a WalkResult without a JSON library. Walk sends the project id and an optional walk
 * id, then sorts transport, HTTP and application errors into an Error code. On success it fills
 * the walk id, completion flag, remaining-directory count, files and unreadable directories.
 * ExtractStr and ExtractLong find the first occurrence of a key anywhere in the text they get, so
 * the parsers first cut the text down to one object. A returned WalkId can be passed back into
 * Walk, which sends it as walk_id.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalsaTra
{
    // Client side: reads the authoritative walk (listed regular files) from the
    // cloud endpoint /agent/ftp/observe.php, which in turn talks to the FTP server.
    internal static class AgentObserveClient
    {
        internal sealed class FileEntry { public string Rel; public long Mtime; }

        /// <summary>
        /// Ok is true only when the reply passed every check in Walk. When it is false, Error holds
        /// the reason and the other fields keep their defaults, except HttpStatus, which is set
        /// once a response has arrived.
        /// </summary>
        internal sealed class WalkResult
        {
            public bool Ok;            // parsed a usable answer
            public bool Complete;      // whole tree walked
            public string WalkId = "";
            public int DirsRemaining;
            public int HttpStatus;
            public List<FileEntry> Files = new List<FileEntry>();
            public string Error = "";   // error code when !Ok
            public List<string> UnreadableDirs = new List<string>();
        }

        /// <summary>
        /// Never throws: a missing bearer or project id gives missing_inputs, and any exception
        /// becomes "ex:" followed by its message.
        /// </summary>
        internal static WalkResult Walk(string bearer, string projectId, string walkId)
        {
            var r = new WalkResult();
            if (string.IsNullOrEmpty(bearer) || string.IsNullOrEmpty(projectId)) { r.Error = "missing_inputs"; return r; }
            try
            {
                var body = new StringBuilder();
                // Values pass through Esc before going into the hand-built JSON body, and walk_id
                // is added only when a walk id was given.
                body.Append("{\"project_id\":\"").Append(Esc(ProjectRef.Wire(projectId, null))).Append("\"");
                if (!string.IsNullOrEmpty(walkId)) body.Append(",\"walk_id\":\"").Append(Esc(walkId)).Append("\"");
                body.Append("}");
                var resp = RemoteApi.PostJson("/agent/ftp/observe.php", body.ToString(), bearer, 45000);
                // A null response or a transport failure is reported as "transport", with
                // HttpStatus left at 0.
                if (resp == null || resp.TransportError) { r.Error = "transport"; return r; }
                r.HttpStatus = resp.HttpStatus;
                var raw = resp.RawBody ?? "";
                // 404 is tested before the generic status check, so it maps to
                // ERR_CREDENTIAL_NOT_FOUND rather than http_404.
                if (resp.HttpStatus == 404) { r.Error = "ERR_CREDENTIAL_NOT_FOUND"; return r; }
                // Success needs a 2xx status and the literal text "ok":true with no space after
                // the colon. Otherwise the reply's "code" string is used, or, when there is none,
                // http_ plus the status; for example, a 502 without a code gives http_502.
                if (resp.HttpStatus < 200 || resp.HttpStatus >= 300 || raw.IndexOf("\"ok\":true", StringComparison.Ordinal) < 0)
                {
                    var code = ExtractStr(raw, "code"); r.Error = string.IsNullOrEmpty(code) ? ("http_" + resp.HttpStatus) : code; return r;
                }
                r.WalkId = ExtractStr(raw, "walk_id");
                // Complete is also a literal substring test, so any other spelling of the value
                // counts as not complete.
                r.Complete = raw.IndexOf("\"complete\":true", StringComparison.Ordinal) >= 0;
                // A missing or non-numeric dirs_remaining reads as 0.
                r.DirsRemaining = (int)ExtractLong(raw, "dirs_remaining");
                r.Files = ParseFiles(raw);
                r.UnreadableDirs = ParseUnreadableDirs(raw); // may be empty
                r.Ok = true;
            }
            catch (Exception ex) { r.Error = "ex:" + ex.Message; }
            return r;
        }

        // Reads "unreadable_dirs":[...]. Elements may be strings or objects with a
        // "path"/"dir" key; returns the paths in order.
        internal static List<string> ParseUnreadableDirs(string json)
        {
            var outp = new List<string>();
            if (string.IsNullOrEmpty(json)) return outp;
            int idx = json.IndexOf("\"unreadable_dirs\"", StringComparison.Ordinal);
            if (idx < 0) return outp;
            int lb = json.IndexOf(':', idx);
            if (lb < 0) return outp;
            int i = lb + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;
            // Only an array value is accepted; a string, null or object value yields an empty
            // list.
            if (i >= json.Length || json[i] != '[') return outp; // not an array: nothing to report
            // Find the matching closing bracket, skipping string contents.
            int depth = 0;
            int end = -1;
            bool inStr = false, esc = false;
            for (int k = i; k < json.Length; k++)
            {
                char c = json[k];
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; continue; }
                if (c == '"') { inStr = true; continue; }
                if (c == '[' || c == '{') depth++;
                else if (c == ']' || c == '}') { depth--; if (depth == 0) { end = k; break; } }
            }
            if (end < 0) return outp;
            // arr is the text between the brackets. The loop below picks out top-level objects and
            // strings and steps over commas and whitespace one character at a time.
            var arr = json.Substring(i + 1, end - i - 1);
            int p = 0;
            while (p < arr.Length)
            {
                char ch = arr[p];
                // An object is cut at its first '}' outside a string, and its "path" value is
                // taken, or "dir" when path is empty; if neither is present the entry is
                // "(unnamed)". Example: [{"dir":"logs"},{}] yields "logs" and "(unnamed)".
                if (ch == '{')
                {
                    // object form, take its "path"/"dir" value.
                    int closing = FindObjEnd(arr, p);
                    if (closing < 0) break;
                    var obj = arr.Substring(p, closing - p + 1);
                    var v = ExtractStr(obj, "path");
                    if (v == "") v = ExtractStr(obj, "dir");
                    outp.Add(v == "" ? "(unnamed)" : v);
                    p = closing + 1;
                    continue;
                }
                if (ch == '"')
                {
                    // string form: collect until the next closing quote.
                    var sb = new StringBuilder();
                    int m = p + 1;
                    while (m < arr.Length)
                    {
                        char c2 = arr[m];
                        // A backslash keeps only the character after it, so \" becomes a quote and
                        // \\ a single backslash; \uXXXX becomes its character.
                        if (c2 == '\\' && MiniJson.Hex4(arr, m + 2, out char hex) && arr[m + 1] == 'u') { sb.Append(hex); m += 6; continue; }
                        if (c2 == '\\' && m + 1 < arr.Length) { sb.Append(arr[m + 1]); m += 2; continue; }
                        if (c2 == '"') break;
                        sb.Append(c2); m++;
                    }
                    outp.Add(sb.ToString());
                    p = m + 1;
                    continue;
                }
                p++;
            }
            return outp;
        }

        // Parse "files":[{"rel":"...","mtime":N},...] -> list. Minimal scanner (no JSON lib
        // dependency, keeps the file self-contained):
        private static List<FileEntry> ParseFiles(string json)
        {
            var outp = new List<FileEntry>();
            if (string.IsNullOrEmpty(json)) return outp;
            int idx = json.IndexOf("\"files\"", StringComparison.Ordinal);
            if (idx < 0) return outp;
            // The array is the first '[' after the "files" key, and its end is found by bracket
            // counting outside strings.
            int lb = json.IndexOf('[', idx);
            if (lb < 0) return outp;
            int depth = 0; int end = -1; bool inS = false, es = false;
            for (int i = lb; i < json.Length; i++) { char c = json[i]; if (inS) { if (es) es = false; else if (c == '\\') es = true; else if (c == '"') inS = false; continue; } if (c == '"') inS = true; else if (c == '[') depth++; else if (c == ']') { depth--; if (depth == 0) { end = i; break; } } }
            if (end < 0) return outp;
            int p = lb + 1;
            while (p < end)
            {
                // Each file is the text from the next '{' to the following '}' outside a string,
                // which must lie inside the array. Objects without a rel are dropped and a missing
                // mtime becomes 0; for example, {"rel":"a/b.php","mtime":1700} gives Rel a/b.php
                // and Mtime 1700.
                int objStart = json.IndexOf('{', p);
                if (objStart < 0 || objStart >= end) break;
                int objEnd = FindObjEnd(json, objStart);
                if (objEnd < 0 || objEnd > end) break;
                string obj = json.Substring(objStart, objEnd - objStart + 1);
                string rel = ExtractStr(obj, "rel");
                long mt = ExtractLong(obj, "mtime");
                if (!string.IsNullOrEmpty(rel)) outp.Add(new FileEntry { Rel = rel, Mtime = mt });
                p = objEnd + 1;
            }
            return outp;
        }

        // First '}' at or after from that is not inside a string, or -1.
        private static int FindObjEnd(string s, int from)
        {
            bool inS = false, es = false;
            for (int k = from; k < s.Length; k++)
            {
                char c = s[k];
                if (inS) { if (es) es = false; else if (c == '\\') es = true; else if (c == '"') inS = false; continue; }
                if (c == '"') inS = true;
                else if (c == '}') return k;
            }
            return -1;
        }

        private static string ExtractStr(string json, string key)
        {
            // The pattern requires the opening quote right after the colon, so a key written as
            // "key": "v" is not found and gives an empty string.
            string pat = "\"" + key + "\":\"";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return "";
            int start = i + pat.Length;
            var sb = new StringBuilder();
            for (int k = start; k < json.Length; k++)
            {
                char c = json[k];
                if (c == '\\' && MiniJson.Hex4(json, k + 2, out char hex) && json[k + 1] == 'u') { sb.Append(hex); k += 5; continue; }
                if (c == '\\' && k + 1 < json.Length) { sb.Append(json[k + 1]); k++; continue; }
                if (c == '"') break;
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static long ExtractLong(string json, string key)
        {
            string pat = "\"" + key + "\":";
            int i = json.IndexOf(pat, StringComparison.Ordinal);
            if (i < 0) return 0;
            int start = i + pat.Length;
            while (start < json.Length && (json[start] == ' ' || json[start] == '\t')) start++;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '-')) end++;
            if (end == start) return 0;
            long v;
            // Text that is not a valid long, such as "1-2" or a value beyond long's range, returns
            // 0.
            if (!long.TryParse(json.Substring(start, end - start), out v)) return 0;
            return v;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        private static string Esc(string s) { return string.IsNullOrEmpty(s) ? "" : s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
    }
}
